// Stands in for the engine SDK: locations, app identifiers and the HTTPS link to the stand-in server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Qlik.Engine.Communication;

namespace Qlik.Engine
{
    /// <summary>
    /// Identifies an app on a server.
    /// </summary>
    public interface IAppIdentifier
    {
        /// <summary>
        /// The app id.
        /// </summary>
        string AppId { get; }

        /// <summary>
        /// The app name.
        /// </summary>
        string AppName { get; }

        /// <summary>
        /// Meta data: published, publishTime, stream (id, name), owner.
        /// </summary>
        AbstractStructure Meta { get; }

        /// <summary>
        /// Size of the stored app in bytes.
        /// </summary>
        double FileSize { get; }

        /// <summary>
        /// Last reload time as MM/dd/yyyy HH:mm:ss, empty when never reloaded.
        /// </summary>
        string LastReloadTime { get; }
    }

    /// <summary>
    /// An app identifier.
    /// </summary>
    public class AppIdentifier : IAppIdentifier
    {
        /// <summary>
        /// The app id.
        /// </summary>
        public string AppId { get; set; }

        /// <summary>
        /// The app name.
        /// </summary>
        public string AppName { get; set; }

        /// <summary>
        /// Meta data: published, publishTime, stream (id, name), owner.
        /// </summary>
        public AbstractStructure Meta { get; set; }

        /// <summary>
        /// Size of the stored app in bytes.
        /// </summary>
        public double FileSize { get; set; }

        /// <summary>
        /// Last reload time as MM/dd/yyyy HH:mm:ss, empty when never reloaded.
        /// </summary>
        public string LastReloadTime { get; set; }

        /// <summary>
        /// Reads an identifier as the stand-in server sends it.
        /// </summary>
        internal static AppIdentifier FromJson(JObject json)
        {
            string reload = (string)json["lastReloadTime"];
            return new AppIdentifier
            {
                AppId = (string)json["id"],
                AppName = (string)json["name"],
                Meta = AbstractStructure.Copy<AbstractStructure>(json["meta"] as JObject),
                FileSize = (double?)json["fileSize"] ?? 0,
                LastReloadTime = DateTime.TryParse(reload, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out DateTime time)
                    ? time.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                    : ""
            };
        }
    }

    /// <summary>
    /// An engine session on one app.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// The app the session is open on.
        /// </summary>
        public IAppIdentifier AppIdentifier { get; internal set; }
    }

    /// <summary>
    /// A server that hosts apps.
    /// </summary>
    public interface ILocation : IDisposable
    {
        /// <summary>
        /// The virtual proxy prefix put before every path.
        /// </summary>
        string VirtualProxyPath { get; set; }

        /// <summary>
        /// Headers sent with every request.
        /// </summary>
        Dictionary<string, string> CustomUserHeaders { get; }

        /// <summary>
        /// The session cookie in use ("name=value"), when connected through a session.
        /// </summary>
        string SessionCookie { get; }

        /// <summary>
        /// Whether the server answers.
        /// </summary>
        bool IsAlive();

        /// <summary>
        /// Connects directly as the given user.
        /// </summary>
        void AsDirectConnection(string userDirectory, string userId, X509Certificate2Collection certificates, bool certificateValidation);

        /// <summary>
        /// Connects through an existing session cookie.
        /// </summary>
        void AsExistingSessionViaProxy(string sessionId, string sessionCookieName, bool certificateValidation);

        /// <summary>
        /// Connects with a user header.
        /// </summary>
        void AsStaticHeaderUserViaProxy(string userId, string headerName);

        /// <summary>
        /// Connects with an API key.
        /// </summary>
        void AsApiKey(string apiKey);

        /// <summary>
        /// Lists the apps.
        /// </summary>
        IEnumerable<IAppIdentifier> GetAppIdentifiers();

        /// <summary>
        /// Whether an app with this id exists.
        /// </summary>
        bool HasAppWithId(string appId);

        /// <summary>
        /// The identifier of the app with this id, or null.
        /// </summary>
        IAppIdentifier AppWithId(string appId);

        /// <summary>
        /// Creates an empty app.
        /// </summary>
        IAppIdentifier CreateAppWithName(string name);

        /// <summary>
        /// Opens an app.
        /// </summary>
        IApp App(IAppIdentifier appIdentifier, Session session = null, bool noData = false);

        /// <summary>
        /// Opens an app by id.
        /// </summary>
        IApp App(string appId, Session session = null, bool noData = false);
    }

    /// <summary>
    /// A cloud tenant.
    /// </summary>
    public interface IQcsLocation : ILocation
    {
    }

    /// <summary>
    /// A server reached over HTTPS at a url. The engine document endpoints live under
    /// "engine-api/" below the url (and below the virtual proxy prefix when one is set).
    /// </summary>
    public class Location : ILocation
    {
        private Uri _baseUri;
        private readonly Dictionary<string, string> _authHeaders = new Dictionary<string, string>();
        private readonly X509Certificate2Collection _clientCertificates = new X509Certificate2Collection();
        private bool _certificateValidation = true;
        private HttpClient _client;
        private JObject _user;

        /// <summary>
        /// A location at the given url.
        /// </summary>
        protected Location(Uri baseUri)
        {
            _baseUri = baseUri;
        }

        /// <summary>
        /// A location at the given url.
        /// </summary>
        public static ILocation FromUri(string uri)
        {
            return new Location(new Uri(uri));
        }

        /// <summary>
        /// The virtual proxy prefix put before every path.
        /// </summary>
        public string VirtualProxyPath { get; set; }

        /// <summary>
        /// Headers sent with every request.
        /// </summary>
        public Dictionary<string, string> CustomUserHeaders { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The session cookie in use ("name=value"), when connected through a session.
        /// </summary>
        public string SessionCookie { get; private set; }

        /// <summary>
        /// Whether the server answers.
        /// </summary>
        public bool IsAlive()
        {
            try
            {
                Send(HttpMethod.Get, "alive", null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Connects directly as the given user, with the given client certificates.
        /// </summary>
        public void AsDirectConnection(string userDirectory, string userId, X509Certificate2Collection certificates, bool certificateValidation)
        {
            _authHeaders.Clear();
            _authHeaders["X-Engine-User"] = $"UserDirectory={userDirectory}; UserId={userId}";
            // A direct connection goes to the engine's own port unless the url names one.
            if (_baseUri.IsDefaultPort)
            {
                _baseUri = new UriBuilder(_baseUri) { Port = 4747 }.Uri;
            }

            if (certificates != null)
            {
                _clientCertificates.AddRange(certificates);
            }

            _certificateValidation = certificateValidation;
            ResetClient();
        }

        /// <summary>
        /// Connects through an existing session cookie.
        /// </summary>
        public void AsExistingSessionViaProxy(string sessionId, string sessionCookieName, bool certificateValidation)
        {
            _authHeaders.Clear();
            SessionCookie = $"{sessionCookieName}={sessionId}";
            _authHeaders["Cookie"] = SessionCookie;
            _certificateValidation = certificateValidation;
            ResetClient();
        }

        /// <summary>
        /// Connects with a user header.
        /// </summary>
        public void AsStaticHeaderUserViaProxy(string userId, string headerName)
        {
            _authHeaders.Clear();
            _authHeaders[headerName] = userId;
            ResetClient();
        }

        /// <summary>
        /// Connects with an API key.
        /// </summary>
        public void AsApiKey(string apiKey)
        {
            _authHeaders.Clear();
            _authHeaders["Authorization"] = "Bearer " + apiKey;
            ResetClient();
        }

        /// <summary>
        /// Lists the apps.
        /// </summary>
        public IEnumerable<IAppIdentifier> GetAppIdentifiers()
        {
            var list = JArray.Parse(Send(HttpMethod.Get, "apps", null));
            return list.OfType<JObject>().Select(AppIdentifier.FromJson).ToList();
        }

        /// <summary>
        /// Whether an app with this id exists.
        /// </summary>
        public bool HasAppWithId(string appId)
        {
            return AppWithId(appId) != null;
        }

        /// <summary>
        /// The identifier of the app with this id, or null.
        /// </summary>
        public IAppIdentifier AppWithId(string appId)
        {
            string body = TrySend(HttpMethod.Get, "apps/" + Uri.EscapeDataString(appId ?? ""), null);
            return body == null ? null : AppIdentifier.FromJson(JObject.Parse(body));
        }

        /// <summary>
        /// Creates an empty app. The new app is looked up again before it is returned; when the
        /// server does not list it yet the call fails with the engine's "app not found" error.
        /// </summary>
        public IAppIdentifier CreateAppWithName(string name)
        {
            var created = JObject.Parse(Send(HttpMethod.Post, "apps", new JObject { ["name"] = name }.ToString()));
            IAppIdentifier identifier = AppWithId((string)created["id"]);
            if (identifier == null)
            {
                throw new MethodInvocationException("Application could not be created [1006]:app not found()");
            }

            return identifier;
        }

        /// <summary>
        /// Opens an app: its document is read from the server.
        /// </summary>
        public IApp App(IAppIdentifier appIdentifier, Session session = null, bool noData = false)
        {
            return App(appIdentifier.AppId, session, noData);
        }

        /// <summary>
        /// Opens an app by id: its document is read from the server.
        /// </summary>
        public IApp App(string appId, Session session = null, bool noData = false)
        {
            string body = TrySend(HttpMethod.Get, "apps/" + Uri.EscapeDataString(appId) + "/document", null);
            if (body == null)
            {
                throw new MethodInvocationException($"App not found [1006]:{appId}");
            }

            return new App(this, JObject.Parse(body));
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }

        /// <summary>
        /// The user the server sees on this connection ({userDirectory, userId}), asked once.
        /// </summary>
        internal JObject User()
        {
            if (_user == null)
            {
                string body = TrySend(HttpMethod.Get, "alive", null);
                _user = body == null ? new JObject() : JObject.Parse(body);
            }

            return _user;
        }

        /// <summary>
        /// Writes an app document back.
        /// </summary>
        internal void SaveDocument(string appId, JObject document)
        {
            Send(HttpMethod.Put, "apps/" + Uri.EscapeDataString(appId) + "/document", document.ToString(Formatting.None));
        }

        /// <summary>
        /// Publishes an app to a stream; the server answers with the published document.
        /// </summary>
        internal JObject PublishDocument(string appId, string streamId, string name)
        {
            string path = "apps/" + Uri.EscapeDataString(appId) + "/publish?stream=" + Uri.EscapeDataString(streamId ?? "") + "&name=" + name;
            return JObject.Parse(Send(HttpMethod.Post, path, null));
        }

        private string TrySend(HttpMethod method, string path, string body)
        {
            return Send(method, path, body, true);
        }

        private string Send(HttpMethod method, string path, string body, bool notFoundIsNull = false)
        {
            string prefix = string.IsNullOrEmpty(VirtualProxyPath) ? "" : VirtualProxyPath.Trim('/') + "/";
            string root = _baseUri.ToString().TrimEnd('/') + "/";
            using var request = new HttpRequestMessage(method, new Uri(root + prefix + "engine-api/" + path));
            foreach (KeyValuePair<string, string> header in _authHeaders.Concat(CustomUserHeaders))
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            using HttpResponseMessage response = Client().Send(request);
            using var reader = new StreamReader(response.Content.ReadAsStream());
            string text = reader.ReadToEnd();
            if (notFoundIsNull && response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new MethodInvocationException($"{text} [{(int)response.StatusCode}]:{method} {path}");
            }

            return text;
        }

        private HttpClient Client()
        {
            if (_client == null)
            {
                var handler = new HttpClientHandler { UseCookies = false };
                handler.ClientCertificates.AddRange(_clientCertificates);
                bool validate = _certificateValidation;
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None || !validate || message.RequestUri.IsLoopback;
                _client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(Qlik.Sense.JsonRpc.RpcConnection.Timeout) };
            }

            return _client;
        }

        private void ResetClient()
        {
            _user = null;
            _client?.Dispose();
            _client = null;
        }
    }

    /// <summary>
    /// A cloud tenant; its engine documents are served under the tenant url.
    /// </summary>
    public class QcsLocation : Location, IQcsLocation
    {
        private QcsLocation(Uri baseUri) : base(baseUri)
        {
        }

        /// <summary>
        /// A tenant location at the given url.
        /// </summary>
        public static new QcsLocation FromUri(string uri)
        {
            return new QcsLocation(new Uri(uri));
        }
    }
}

namespace Qlik.Engine.Communication
{
    /// <summary>
    /// The connection an app is open on.
    /// </summary>
    public class QlikConnection
    {
        /// <summary>
        /// The session.
        /// </summary>
        public Session Session { get; internal set; }
    }
}

namespace Qlik.Sense.JsonRpc
{
    /// <summary>
    /// Connection settings shared by all locations.
    /// </summary>
    public class RpcConnection
    {
        /// <summary>
        /// Request timeout in milliseconds, taken by connections made afterwards.
        /// </summary>
        public static int Timeout { get; set; } = 100000;
    }
}
