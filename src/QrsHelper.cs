/*
 * Drives the server's repository and proxy REST endpoints through HttpWebRequest. It creates,
 * updates, exports, uploads and removes apps, streams, tags, custom properties, data connections,
 * extensions and reload tasks, and it reads task status and logs. Connect must run first: it
 * stores the config and cmdlet, derives QrsUrl, QpsUrl and ServerUrl from the auth mode, and
 * obtains the session cookie that CreateRequest later attaches. Most calls go through the private
 * MakeRequest, which builds the request in CreateRequest and buffers the whole response; file
 * uploads go through SendFile instead. The collection-based Create methods share one pattern: look
 * up what exists, then delete, update or reject it, post the new object, and for each item run the
 * before hook, add one Done or Failed result and run the after hook. Dispose deletes the session
 * that Connect opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Qlik.Engine;
using Qlik.Sense.Client;
using QopsModule.Dtos;
using QopsModule.Helpers;
using QopsModule.Helpers.Serialization;

namespace QopsModule
{
    /// <summary>
    /// Keeps the state for one connection: base URLs, user, certificate, session cookie and an
    /// app-owner cache. Connect registers the instance in QopsCmdlet.ActiveHelpers, and Dispose
    /// ends the server session.
    /// </summary>
    public class QrsHelper : IDisposable, IQopsHelper
    {
        /// <summary>
        /// Used only for deserializing tags in GetTagsInfo and GetTagsWithId, and handed to
        /// QsFileAdapter when CreateExtensions saves local JSON.
        /// </summary>
        private readonly ISerializationService _serializationService;
        /// <summary>
        /// Decrypts the certificate password once in Connect, and decrypts the JWT again for every
        /// request built in JWT mode.
        /// </summary>
        private readonly ISecureStringEncryptionHelper _encryptionHelper = new SecureStringEncryptionHelper();
        /// <summary>
        /// Holds the decrypted certificate password set in Certificate mode; Connect uses it
        /// together with CertificatePath to load authCert.
        /// </summary>
        private string CertificateKey { get; set; }
        private string CertificatePath { get; set; }
        /// <summary>
        /// Supplies HookHelper for the before/after scripts run per item, so it must be set by
        /// Connect before any Create, export or trigger method runs.
        /// </summary>
        private QopsCmdlet Cmdlet { get; set; }
        public QopsConfig Config { get; private set; }
        public Helpers.Logger Logger { get; set; }
        /// <summary>
        /// The cmdlet's type name, sent as the X-Qops-Command header by CreateRequest and SendFile.
        /// </summary>
        public string QopsCommand { get; private set; }
        /// <summary>
        /// Base for the session endpoints only: GetCookie, CleanSessions and DeleteSession build
        /// their URLs from it.
        /// </summary>
        private string QpsUrl { get; set; }
        /// <summary>
        /// Base for almost every request. In Certificate mode it carries port 4242; in JWT mode it
        /// carries the configured prefix as a path segment.
        /// </summary>
        private string QrsUrl { get; set; }
        /// <summary>
        /// Scheme and host with any port removed, as produced by GetQrsUriFromSense, except in
        /// QopsProxyViaAzureAD mode where it is SenseUrl unchanged. GetFileContent sends requests
        /// to it, and GetAppFullById and GetReloadTasksFull derive a server tag from it.
        /// </summary>
        private string ServerUrl { get; set; }

        /// <summary>
        /// The setter turns null into "" and strips curly braces, so "{abc}" is stored as "abc".
        /// The backing field therefore stays null only until the first assignment, and Dispose
        /// relies on that.
        /// </summary>
        private string SessionCookie
        {
            get => sessionCookie;
            set => sessionCookie = (value ?? "").Replace("{", "").Replace("}", "");
        }

        private string User { get; set; }

        /// <summary>
        /// Filled lazily by GetAppOwner and only ever appended to in this class. Once it holds any
        /// app, the full app list is not fetched again.
        /// </summary>
        private List<AppInfo> _qrsAppsCache = new List<AppInfo>();
        private bool _disposed;
        /// <summary>
        /// Non-null only in Certificate mode. Several methods test it to choose between attaching
        /// the client certificate plus X-Qlik-User and sending the X-QOps-Authorization token
        /// header.
        /// </summary>
        private X509Certificate2 authCert;
        /// <summary>
        /// Dispose reads this field directly rather than the property, because null here means no
        /// cookie was ever assigned.
        /// </summary>
        private string sessionCookie;

        /// <summary>
        /// Converted to milliseconds for both Timeout and ReadWriteTimeout, so the default 3600
        /// becomes 3,600,000 ms. Values above about 2,147,483 overflow int.
        /// </summary>
        public int TimeoutSeconds { get; set; }

        /// <summary>
        /// Sets only the logger, the serializer and the default timeout. Config, URLs and user stay
        /// null until Connect, so requests made before Connect fail.
        /// </summary>
        public QrsHelper(Helpers.Logger logger, ISerializationService serializationService)
        {
            Logger = logger;
            TimeoutSeconds = 3600;
            _serializationService = serializationService;
        }

        /// <summary>
        /// Builds the single library entry that UploadStaticContent sends. There, the name
        /// "\appcontent\AppHash.txt" becomes "/appcontent/AppHash.txt", and because Location is
        /// "_self" the "appcontent/" part is removed, leaving "/AppHash.txt".
        /// </summary>
        public IEnumerable<QsContentLibraryEntry> GetAppHashContentEntries(AppHash appHash)
        {
            return new List<QsContentLibraryEntry>
            {
                new QsContentLibraryEntry
                {
                    Content = GitHelper.ObjToStream(appHash),
                    Location = "_self",
                    Name = "\\appcontent\\AppHash.txt"
                }
            };
        }

        public string GetAppHashFromQlik(string appId)
        {
            // Turns the path into "/appcontent/{appId}/AppHash.txt". GetStaticContentFromUrl
            // returns null on any request failure, and a using block accepts null, so a missing
            // hash yields an empty string rather than an exception.
            using (var stream = GetStaticContentFromUrl(@"/appcontent/_self/AppHash.txt".Replace("_self", appId)))
            {
                if (stream != null)
                {
                    return GetAppHashFromStream(stream);
                }

                return string.Empty;
            }
        }

        public string GetAppHashFromStream(Stream stream)
        {
            // Reads the whole stream as UTF-8 text; disposing the reader also disposes the stream
            // passed in.
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Prints three header lines followed by one line per result. GetTasksWithStatus clears
        /// Count + 3 lines before redrawing, so changing the number of header lines breaks that
        /// redraw. With noConsole set, each detail is written through ToString instead of its own
        /// Print.
        /// </summary>
        public static void PrintReloadResult(IEnumerable<QopsActionResult> reloadResult, bool noConsole)
        {
            // An empty sequence prints nothing at all, not even the timestamp header.
            if (!reloadResult.Any())
            {
                return;
            }
            Console.WriteLine("Last table update: " + DateTime.Now.ToString("HH:mm:ss"));
            Console.WriteLine("Id                                   Status");
            Console.WriteLine("--                                   ------");
            var details = reloadResult.Select(x=> x.GetDetachedReloadResult());
            foreach (var result in details)
            {
                if (noConsole)
                {
                    Console.WriteLine(result);
                }
                else
                {
                    result.Print();
                }
            }
        }

        public string AddProperties(string json, IEnumerable<QopsCustomProperty> customProperties, IEnumerable<Tag> tags)
        {
            // Returns the server object JSON with customProperties and tags resolved against the
            // current host, then bumps modifiedDate. A field is replaced only when its input list
            // is non-empty. If every entry drops out during resolution, the field becomes an empty
            // array, which clears it on the object. A null or empty input leaves the field as it
            // was.
            var jObject = JsonConvert.DeserializeObject<JObject>(json);
            if (customProperties != null && customProperties.Any())
            {
                // Each property is converted for Config.GetHost(), and entries whose definition
                // comes back null are dropped. A name with no matching definition on the server
                // therefore silently disappears from the payload.
                var qrsProperties = customProperties
                    .Where(x => x != null)
                    .Select(x => x?.ToQrsCustomProperty(this, Config.GetHost()))
                    .Where(x => x?.definition != null)
                    ?.ToArray();
                if (qrsProperties != null && qrsProperties.Any())
                {
                    jObject["customProperties"] = JToken.FromObject(qrsProperties);
                }
                else
                {
                    jObject["customProperties"] = JToken.FromObject(Array.Empty<object>());
                }
            }
            if (tags != null && tags.Any())
            {
                // Keeps tags meant for this host or for no host, and resolves each one with
                // GetTagWithId, which fetches the whole tag list on every call. The query is
                // deferred: Any() runs lookups until it finds the first non-null result, and
                // FromObject then runs them all again.
                var qrsTags = tags
                    .Where(x => x.server == Config.GetHost() || string.IsNullOrEmpty(x.server)).Select(x => GetTagWithId(x.Name)).Where(x => x != null);
                if (qrsTags.Any())
                {
                    jObject["tags"] = JToken.FromObject(qrsTags);
                }
                else
                {
                    jObject["tags"] = JToken.FromObject(Array.Empty<object>());
                }
            }

            // Runs even when neither list was supplied, so every object passed through here goes
            // out with a fresh modifiedDate.
            SetNewModifiedDate(jObject);

            return JsonConvert.SerializeObject(jObject, Formatting.Indented);
        }

        /// <summary>
        /// Adds a modifiedDate of DateTime.Now when the field is absent, then replaces the value
        /// with one from GetActualModifiedDate. Both steps are needed because the cast on the
        /// following line requires the field to exist.
        /// </summary>
        private static void SetNewModifiedDate(JObject jObject)
        {
            if (jObject?["modifiedDate"] == null)
            {
                jObject.Add("modifiedDate", DateTime.Now);
            }
            var oldModifiedDate = (DateTime)jObject?["modifiedDate"];
            jObject["modifiedDate"] = GetActualModifiedDate(oldModifiedDate);
        }

        /// <summary>
        /// Produces a timestamp later than the stored one. For example, a stored 12:00:00 with
        /// UtcNow at 12:05:00 gives 12:05:03. A stored 12:10:00, which is ahead of UtcNow, gives
        /// 12:11:00 instead of a value that would fall behind it.
        /// </summary>
        private static DateTime GetActualModifiedDate(DateTime oldDateTime)
        {
            var modifiedDate = DateTime.UtcNow.AddSeconds(3);
            if (oldDateTime >= DateTime.UtcNow)
            {
                modifiedDate = oldDateTime.AddMinutes(1);
            }
            return modifiedDate;
        }
        public void ChangeAppOwner(string appId, string owner)
        {
            // GetOwnerFullByName returns null for a missing, malformed or unknown user, and in
            // that case the app is left unchanged.
            var ownerFull = GetOwnerFullByName(owner);
            if (ownerFull == null)
            {
                return;
            }

            var appFull = GetAppFullById(appId);
            var currentUserId = appFull.owner.userId;

            // The PUT happens only when the owner actually changes. The raw app JSON is re-fetched
            // and edited rather than rebuilt from QrsAppFull, so fields the DTO does not model
            // survive. PutApp logs failures instead of throwing them.
            if (ownerFull.userId != currentUserId)
            {
                var appJson = MakeRequest(QrsUrl, "/qrs/app/" + appId, "", "Get").Body;
                var jObject = JsonConvert.DeserializeObject<JObject>(appJson);
                jObject["owner"] = JToken.FromObject(ownerFull);
                SetNewModifiedDate(jObject);
                var json = JsonConvert.SerializeObject(jObject, Formatting.Indented);
                PutApp(json, appId);
            }
        }

        public void ChangeAppStream(string appId, NxStreamListEntry stream)
        {
            // Edits the existing "stream" object in place, so the app JSON must already contain a
            // non-null stream token. Indexing a null token throws before any PUT is sent.
            var appJson = MakeRequest(QrsUrl, "/qrs/app/" + appId, "", "Get").Body;
            var jObject = JsonConvert.DeserializeObject<JObject>(appJson);
            jObject["stream"]["name"] = JToken.FromObject(stream.Name);
            jObject["stream"]["id"] = JToken.FromObject(stream.Id);
            SetNewModifiedDate(jObject);
            var json = JsonConvert.SerializeObject(jObject, Formatting.Indented);
            PutApp(json, appId);
        }

        /// <summary>
        /// Lists all proxy sessions and deletes each one whose UserDirectory and UserId equal the
        /// configured user, ignoring case. For example, User "DIR\\svc" sends the header
        /// "UserDirectory=DIR;UserId=svc" and removes every session of that pair.
        /// </summary>
        public void CleanSessions()
        {
            Logger.LogDebug("Cleaning sessions");
            var xrfkey = "0123456789abcdef";
            // Builds the request by hand instead of through CreateRequest because it targets
            // QpsUrl. The same key goes in the query string and in the X-Qlik-Xrfkey header.
            var request = (HttpWebRequest)WebRequest.Create(QpsUrl + @"/qps/session" + "?Xrfkey=" + xrfkey);
            request.Method = "GET";
            request.Timeout = TimeoutSeconds * 1000;
            request.ReadWriteTimeout = TimeoutSeconds * 1000;
            request.Accept = "application/json";
            request.Headers.Add("X-Qlik-Xrfkey", xrfkey);
            if (authCert != null)
            {
                request.ClientCertificates.Add(authCert);
            }
            else
            {
                request.Headers.Add("X-QOps-Authorization", Config.QlikSenseOAuthAccessToken);
            }

            var sessionUser = User.Split('\\')[0];
            var sessionUserId = User.Split('\\')[1];
            request.Headers.Add("X-Qlik-User", "UserDirectory=" + sessionUser + ";UserId=" + sessionUserId);

            using (var response = (HttpWebResponse) request.GetResponse())
            {
                var stream = response.GetResponseStream();
                var output = new StreamReader(stream).ReadToEnd();
                Logger.LogDebug(output);
                // The response must be a JSON array. If it is anything else, the "as" cast yields
                // null and the foreach throws.
                var responseParsed = JsonConvert.DeserializeObject(output) as JArray;
                var ids = new List<string>();
                foreach (var cookie in responseParsed)
                {
                    Logger.LogInformation(cookie.ToString());
                    if (((string) cookie["UserDirectory"]).ToLower() == sessionUser.ToLower() &&
                        ((string) cookie["UserId"]).ToLower() == sessionUserId.ToLower())
                    {
                        ids.Add(((string)cookie["SessionId"]).ToString());
                    }
                }

                // Session ids are collected first and deleted in a separate loop. A failing
                // DeleteSession throws out of this method and leaves the remaining sessions in
                // place.
                foreach (var id in ids)
                {
                    Logger.LogDebug(id);
                    DeleteSession(id);
                }
            }
        }

        public void ClearCache()
        {
            Logger.LogInformation("Clearing cache....");
            // The customUser argument replaces the X-Qlik-User header only when a certificate is
            // in use. In token mode, CreateRequest ignores it and sends the access token instead.
            MakeRequest(QrsUrl, "qrs/internal/management/cache", "", "GET", null, "internal\\sa_repository");
        }

        /// <summary>
        /// Must be called before any other request method. Order matters: URLs and authCert are set
        /// per auth mode, GetCookie then needs QpsUrl and the certificate or token, and only then
        /// can ClearCache or SetActualJWTCookie send requests carrying the cookie.
        /// </summary>
        public void Connect(QopsConfig config, QopsCmdlet cmdlet)
        {
            QopsCmdlet.ActiveHelpers.Add(this);
            QopsCommand = cmdlet.GetType().Name;
            Config = config;
            QrsUrl = ServerUrl = GetQrsUriFromSense(config.SenseUrl);
            User = config.SenseUser;
            Cmdlet = cmdlet;
            switch (config.QlikSenseAuthMode)
            {
                case QlikSenseAuthMode.Certificate:
                    CertificatePath = config.SenseCertificate;
                    // The certificate file is opened with the decrypted password. A wrong password
                    // or path makes this constructor throw and aborts Connect before any request
                    // is sent.
                    CertificateKey = _encryptionHelper.DecryptEncryptedString(config.SensePassword);
                    authCert = new X509Certificate2(CertificatePath, CertificateKey);
                    ServicePointManager.ServerCertificateValidationCallback = (o, c, ch, er) => { return true; };

                    // ServicePointManager settings are static, so this line and the one above
                    // apply to every HttpWebRequest in the process, not just to this helper.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    QrsUrl = ServerUrl + ":4242";
                    QpsUrl = ServerUrl + ":4243";
                    break;
                case QlikSenseAuthMode.QopsProxyViaAzureAD:
                    // In this mode both endpoints use SenseUrl unchanged, with no port rewriting.
                    // The refreshed tokens are copied back into config so that later requests send
                    // the new access token.
                    QrsUrl = ServerUrl = config.SenseUrl;
                    QpsUrl = ServerUrl.TrimEnd('/');
                    var senseActions = new QlikSenseActions(Cmdlet, config, Logger);
                    senseActions.RefreshTokens(true);
                    config.QlikSenseOAuthAccessToken = senseActions.Config.QlikSenseOAuthAccessToken;
                    config.QlikSenseOAuthRefreshToken = senseActions.Config.QlikSenseOAuthRefreshToken;
                    break;
                case QlikSenseAuthMode.JWT:
                    QrsUrl = ServerUrl + "/" + Config.Prefix;
                    QpsUrl = ServerUrl + "/" + Config.Prefix;
                    break;
            }

            // In JWT mode GetCookie only copies SenseSessionCookie from config. In the other modes
            // it creates a new proxy session for User.
            GetCookie();
            if (config.QlikSenseAuthMode == QlikSenseAuthMode.JWT)
            {
                // JWT mode fetches a fresh cookie from qrs/about, with up to two attempts, and
                // returns without clearing the cache.
                SetActualJWTCookie();
                return;
            }
            ClearCache();
        }

        /// <summary>
        /// Posts to the copy endpoint with the URL-encoded name in the query string, and returns
        /// the id of the new app read from the response.
        /// </summary>
        public string CopyApp(string id, string name)
        {
            var res = MakeRequest(QrsUrl, "qrs/app/" + id + "/copy", "name=" + System.Net.WebUtility.UrlEncode(name), "POST");
            var qrsApp = JsonConvert.DeserializeObject<QrsAppFull>(res.Body);
            return qrsApp.id;
        }
        /// <summary>
        /// Returns null, not an empty list, when no definitions are given. The server list is
        /// fetched once; IsMatch narrows it to candidate names, and the exact Equals below decides
        /// whether an item is updated or created. Every item yields exactly one Done or Failed
        /// result and one after-hook call.
        /// </summary>
        public IEnumerable<ExtensionResult> CreateCustomProperties(IEnumerable<QrsCustomProperty> qrsCustomProperties)
        {

            if (qrsCustomProperties.Count() == 0)
            {
                return null;
            }

            var existingCustomProperties = GetCustomProperties().Where(x => qrsCustomProperties.Any(f => x.Name.IsMatch(f.Name)));
            Logger.LogInformation($"Creating {qrsCustomProperties.Count()} custom property");

            var result = new List<ExtensionResult>();
            foreach (var customProperty in qrsCustomProperties)
            {
                Cmdlet.HookHelper.StartBeforeScriptInLoop(customProperty.GetDictionary());
                var exist = existingCustomProperties.Where(x => x.Name.Equals(customProperty.Name));
                Logger.LogInformation($"Custom property {customProperty.Name}");


                // Existing definitions are updated in place with PUT to their id, unlike data
                // connections, reload tasks and extensions, which are deleted and re-created. On
                // success the after hook receives the existing definition's dictionary; on failure
                // it receives the input's.
                if (exist.Count() > 0)
                {
                    var qrsObject = JObject.FromObject(customProperty);
                    SetNewModifiedDate(qrsObject);

                    var body = qrsObject.ToString();
                    try
                    {

                        MakeRequest(QrsUrl, "/qrs/CustomPropertyDefinition/" + exist.First().Id, "", "PUT", body);
                        Logger.LogInformation($"{customProperty.Name} was updated");
                        result.Add(exist.First().GetActionResult("Done"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(exist.First().GetDictionary(null, "Done"));
                    }
                    catch (WebException ex)
                    {
                        Logger.LogDebug(ex);
                        Logger.LogError(ex.Message);
                        // MakeRequest rethrows HTTP failures as WebException with the original
                        // Response attached, which is why the status code can be read here. A
                        // transport error with no response gives null and skips the rights hint.
                        if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                        {
                            Logger.LogError($"Check if you have rights to update custom properties");
                        }
                        Logger.LogInformation($"Can't update: {customProperty.Name}");
                        result.Add(customProperty.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(customProperty.GetDictionary(null, "Failed"));
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex.Message);
                        Logger.LogDebug(ex);
                        Logger.LogInformation($"Can't update: {customProperty.Name}");
                        result.Add(customProperty.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(customProperty.GetDictionary(null, "Failed"));
                        continue;
                    }
                    continue;
                }
                // Definitions not found on the server are posted as new; the JSON is sent
                // unchanged, without a modifiedDate bump.
                try
                {
                    var body = JsonConvert.SerializeObject(customProperty);
                    MakeRequest(QrsUrl, "qrs/CustomPropertyDefinition", "", "POST", body);
                    result.Add(customProperty.GetActionResult("Done"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(customProperty.GetDictionary(null, "Done"));
                }
                catch (WebException ex)
                {
                    Logger.LogDebug(ex);
                    Logger.LogError(ex.Message);
                    if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                    {
                        Logger.LogError($"Check if you have rights to create properties");
                    }
                    Logger.LogInformation($"Can't create: {customProperty.Name}");
                    result.Add(customProperty.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(customProperty.GetDictionary(null, "Failed"));
                    continue;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                    Logger.LogDebug(ex);
                    Logger.LogInformation($"Can't create: {customProperty.Name}");
                    result.Add(customProperty.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(customProperty.GetDictionary(null, "Failed"));
                    continue;
                }

                Logger.LogInformation($"{customProperty.Name} was created");
            }
            return result;
        }

        public List<ExtensionResult> CreateDataConnections(IEnumerable<QrsDataConnectionFull> qrsDataConnections, string sortFilter)
        {
            // Returns null for an empty input. Otherwise each connection, in sortFilter order,
            // gets a new id, replaces any connection with exactly the same name by
            // delete-then-create, and yields one Done or Failed result.
            if (qrsDataConnections.Count() == 0)
            {
                return null;
            }

            Logger.LogInformation($"Creating {qrsDataConnections.Count()} data connection");

            var sortedDataConnections = QlikSenseBaseOutputNoId.Sort(qrsDataConnections, sortFilter, Logger).Select(x => (QrsDataConnectionFull)x);

            var result = new List<ExtensionResult>();
            foreach (var dataConnection in sortedDataConnections)
            {
                // A fresh Guid is assigned before the before hook runs, so the hook and the POST
                // body both see the new id rather than the source id.
                dataConnection.Id = Guid.NewGuid().ToString();
                Cmdlet.HookHelper.StartBeforeScriptInLoop(dataConnection.GetDictionary());

                // The full connection list is fetched once per item, so connections created
                // earlier in this loop are visible to later items with the same name.
                var res = MakeRequest(QrsUrl, "qrs/dataconnection/", "", "GET");
                var existingDataConnections = JsonConvert.DeserializeObject<QrsDataConnectionInfo[]>(res.Body);
                // Name comparison is exact and case-sensitive. Only the first match is deleted.
                var exist = existingDataConnections.Where(x => x.Name.Equals(dataConnection.Name));
                Logger.LogInformation($"Data connection {dataConnection.Name}");
                if (exist.Any())
                {
                    try
                    {
                        Logger.LogDebug($"/qrs/dataconnection/{exist.First().Id}");
                        MakeRequest(QrsUrl, $"/qrs/dataconnection/{exist.First().Id}", "", "DELETE");
                    }
                    catch (WebException ex)
                    {
                        Logger.LogDebug(ex);
                        Logger.LogError(ex.Message);
                        if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                        {
                            Logger.LogError($"Check if you have rights to delete data connections");
                        }

                        Logger.LogInformation($"Can't delete: {dataConnection.Name}");
                        result.Add(dataConnection.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(dataConnection.GetDictionary(null, "Failed"));
                        // If the old connection cannot be deleted, the new one is not posted and
                        // the item counts as Failed.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex.Message);
                        Logger.LogDebug(ex);
                        Logger.LogInformation($"Can't delete: {dataConnection.Name}");
                        result.Add(dataConnection.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(dataConnection.GetDictionary(null, "Failed"));
                        continue;
                    }
                }

                var json = JsonConvert.SerializeObject(dataConnection);
                // Resolves custom properties and tags against this host and bumps modifiedDate
                // before posting.
                json = AddProperties(json, dataConnection.CustomProperties, dataConnection.Tags);
                try
                {
                    MakeRequest(QrsUrl, "qrs/dataconnection", "", "POST", json);
                    result.Add(dataConnection.GetActionResult("Done"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(dataConnection.GetDictionary(null, "Done"));
                }
                catch (WebException ex)
                {
                    Logger.LogDebug(ex);
                    Logger.LogError(ex.Message);
                    if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                    {
                        Logger.LogError($"Check if you have rights to create data connections");
                    }
                    Logger.LogInformation($"Can't create: {dataConnection.Name}");
                    result.Add(dataConnection.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(dataConnection.GetDictionary(null, "Failed"));
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                    Logger.LogDebug(ex);
                    Logger.LogInformation($"Can't create: {dataConnection.Name}");
                    result.Add(dataConnection.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(dataConnection.GetDictionary(null, "Failed"));
                }
            }
            return result;
        }
        public List<ExtensionResult> CreateExtensions(IEnumerable<QSExtension> extensions, string rootDir, bool skipCustomProperties, bool publish, string sortFilter = null)
        {
            // Returns null for an empty input. The existing extension list is read once, before
            // the loop, so deletions made inside the loop are not reflected in it.
            if (!extensions.Any())
            {
                return null;
            }

            var result = new List<ExtensionResult>();

            var existingExtensions = GetExtensionsFull();

            Logger.LogInformation($"Creating {extensions.Count()} extension");

            foreach (var extension in extensions)
            {
                // The same publish flag and SenseUser are used to build both the descriptor and
                // the zip below, so the two stay consistent.
                var senseExtension = extension.GetSenseExtension(publish, Config.SenseUser);

                Cmdlet.HookHelper.StartBeforeScriptInLoop(senseExtension.GetDictionary());
                Logger.LogInformation($"Extension {senseExtension.Name}. Files: {extension.References.Count()}");

                // Exact name match. An existing extension is deleted first, and a failed delete
                // skips the upload.
                var exist = existingExtensions.FirstOrDefault(x => x.Name.Equals(senseExtension.Name));

                if (exist != null)
                {
                    try
                    {
                        MakeRequest(QrsUrl, $"/qrs/extension/{exist.Id}", "", "DELETE");
                    }
                    catch (WebException ex)
                    {
                        Logger.LogDebug(ex);
                        Logger.LogError(ex.Message);
                        if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                        {
                            Logger.LogError($"Check if you have rights to delete extension");
                        }
                        Logger.LogInformation($"Can't delete: {senseExtension.Name}");
                        result.Add(senseExtension.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(senseExtension.GetDictionary(null, "Failed"));
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex.Message);
                        Logger.LogDebug(ex);
                        Logger.LogInformation($"Can't delete: {senseExtension.Name}");
                        result.Add(senseExtension.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(senseExtension.GetDictionary(null, "Failed"));
                        continue;
                    }
                }


                var zip = extension.GetExtensionZip(publish, Config.SenseUser);
                string json;
                try
                {
                    // The upload endpoint answers with a one-element JSON array; trimming the
                    // brackets turns "[{...}]" into "{...}" so that the later code can read "id"
                    // from a plain object. SendFile waits about 30 seconds and retries once before
                    // throwing.
                    json = SendFile(QrsUrl, "qrs/extension/upload", "", zip, "application/zip").Body.TrimStart('[').TrimEnd(']');
                }
                catch (WebException ex)
                {
                    Logger.LogDebug(ex);
                    Logger.LogError(ex.Message);
                    if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                    {
                        Logger.LogError($"Check if you have rights to create extension");
                    }
                    Logger.LogInformation($"Can't create: {senseExtension.Name}");
                    result.Add(senseExtension.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(senseExtension.GetDictionary(null, "Failed"));
                    continue;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                    Logger.LogDebug(ex);
                    Logger.LogInformation($"Can't create: {senseExtension.Name}");
                    result.Add(senseExtension.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(senseExtension.GetDictionary(null, "Failed"));
                    continue;
                }

                // Outside publish mode, the uploaded descriptor is also written under the
                // "Extensions" folder of rootDir.
                if (!publish)
                {
                    var qsFileRepo = new QsFileAdapter(rootDir, Logger, _serializationService);
                    qsFileRepo.SaveExtensionLocalJson(senseExtension, rootDir.Cd("Extensions"),extension.Properties.Name);
                }

                // Properties and tags are applied only when the extension carries an entry for the
                // current host. Without such an entry the upload still counts as Done but no PUT
                // is sent.
                var prop = senseExtension.Properties?.FirstOrDefault(x => x.server == Config.GetHost());
                if (prop != null)
                {
                    try
                    {
                        QopsCustomProperty[] properties = Array.Empty<QopsCustomProperty>();
                        // With skipCustomProperties set, the custom properties of the extension
                        // that was just deleted are re-tagged with this host and reapplied, so
                        // they survive the re-creation. Without that set, the properties declared
                        // in the extension are used.
                        if (!skipCustomProperties)
                        {
                            properties = QlikSenseProperty.GetQopsCustomProperties(senseExtension.Properties).ToArray();
                        }
                        else if (exist?.customProperties?.Any() == true)
                        {
                            exist.customProperties.ForEach(c => c.server = Config.GetHost());
                            properties = exist?.customProperties?.ToArray() ?? Array.Empty<QopsCustomProperty>();
                        }
                        json = AddProperties(json, properties, QlikSenseProperty.GetTags(senseExtension.Properties));
                        // The id of the freshly uploaded extension comes from the trimmed upload
                        // response. A failure here or in the PUT marks the item Failed even though
                        // the upload itself succeeded.
                        var id = ((string)JsonConvert.DeserializeObject<JObject>(json)["id"]);
                        MakeRequest(QrsUrl, "/qrs/extension/" + id, "", "PUT", json);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex.Message);
                        Logger.LogDebug(ex);
                        result.Add(senseExtension.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(senseExtension.GetDictionary(null, "Failed"));
                        continue;
                    }

                }

                result.Add(senseExtension.GetActionResult("Done"));
                Cmdlet.HookHelper.StartAfterScriptInLoop(senseExtension.GetDictionary(null, "Done"));
            }




            return result;
        }

        public List<ExtensionResult> CreateReloadTasks(IEnumerable<QrsReloadTaskFull> qrsReloadTasks, string sortFilter)
        {
            // Returns null for an empty input. Existing tasks are loaded once, filtered to the
            // incoming names: one list request plus one request per match.
            if (qrsReloadTasks.Count() == 0)
            {
                return null;
            }

            var existingReloadTasks = GetReloadTasksInfo(qrsReloadTasks.Select(x => x.Name).ToArray());
            Logger.LogInformation($"Creating {qrsReloadTasks.Count()} reload task");

            var sortedReloadTasks = QlikSenseBaseOutputNoId.Sort(qrsReloadTasks, sortFilter, Logger).Select(x => (QrsReloadTaskFull)x);

            var result = new List<ExtensionResult>();
            foreach (var reloadTask in sortedReloadTasks)
            {
                Cmdlet.HookHelper.StartBeforeScriptInLoop(reloadTask.GetDictionary());

                // A task is treated as existing only when both the name and the app id match. The
                // app id here is still the one from the input, because it is replaced from the
                // server by name only further down.
                var exist = existingReloadTasks.Where(x => x.Name.Equals(reloadTask.Name) && x.app.id == reloadTask.app.id);
                Logger.LogInformation($"Reload Task {reloadTask.Name}");
                if (exist.Count() > 0)
                {
                    try
                    {
                        MakeRequest(QrsUrl, "/qrs/reloadtask/" + exist.First().Id, "", "DELETE");
                    }
                    catch (WebException ex)
                    {
                        Logger.LogDebug(ex);
                        Logger.LogError(ex.Message);
                        if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                        {
                            Logger.LogError($"Check if you have rights to delete tasks");
                        }
                        Logger.LogInformation($"Can't delete: {reloadTask.Name}");
                        result.Add(reloadTask.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(reloadTask.GetDictionary(null, "Failed"));
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex.Message);
                        Logger.LogDebug(ex);
                        Logger.LogInformation($"Can't delete: {reloadTask.Name}");
                        result.Add(reloadTask.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(reloadTask.GetDictionary(null, "Failed"));
                        continue;
                    }
                }

                // Resolves the target app by name, filtered by stream name when given, and takes
                // the first match; GetAppId downloads the whole app list on every call. If no app
                // is found, the task is not created and counts as Failed.
                var appId = GetAppId(reloadTask.app.name, reloadTask.app.stream);
                if (!string.IsNullOrEmpty(appId))
                {
                    reloadTask.app.id = appId;
                }
                else
                {
                    Logger.LogInformation($"Can't create: {reloadTask.Name}");
                    Logger.LogInformation($"There is no app named '{reloadTask.app.name}'.");
                    result.Add(reloadTask.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(reloadTask.GetDictionary(null, "Failed"));
                    continue;
                }

                // Null lists become empty ones, so the serialized JSON carries empty arrays.
                // AddProperties then leaves those fields untouched, because it only rewrites
                // non-empty inputs.
                if (reloadTask?.tags == null)
                {
                    reloadTask.tags = new List<Tag>();
                }
                if (reloadTask?.customProperties == null)
                {
                    reloadTask.customProperties = new List<QopsCustomProperty>();
                }

                var json = JsonConvert.SerializeObject(reloadTask);
                json = AddProperties(json, reloadTask.customProperties, reloadTask.tags);
                try
                {
                    MakeRequest(QrsUrl, "qrs/reloadtask", "", "POST", json);
                    result.Add(reloadTask.GetActionResult("Done"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(reloadTask.GetDictionary(null, "Done"));
                }
                catch (WebException ex)
                {
                    Logger.LogDebug(ex);
                    Logger.LogError(ex.Message);
                    if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                    {
                        Logger.LogError($"Check if you have rights to create tasks");
                    }
                    Logger.LogInformation($"Can't create: {reloadTask.Name}");
                    result.Add(reloadTask.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(reloadTask.GetDictionary(null, "Failed"));
                    continue;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                    Logger.LogDebug(ex);
                    Logger.LogInformation($"Can't create: {reloadTask.Name}");
                    result.Add(reloadTask.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(reloadTask.GetDictionary(null, "Failed"));
                    continue;
                }

                Logger.LogInformation($"{reloadTask.Name} was created");
            }
            return result;
        }


        public void CreateStream(string name)
        {
            try
            {
                // The anonymous object serializes as {"name":"..."}. Any failure, including an
                // HTTP error response, is logged at debug level only, so the caller never learns
                // whether the stream was created.
                MakeRequest(QrsUrl, "qrs/stream", "", "POST", JsonConvert.SerializeObject(new { name }));
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex);
            }
        }

        public List<ExtensionResult> CreateTags(IEnumerable<QlikSenseTag> qrsTags, string sortFilter)
        {
            // Returns null for an empty input. Tags are never updated: a name already present on
            // the server (exact match) is reported as Failed and skipped.
            if (!qrsTags.Any())
            {
                return null;
            }

            // One request fetches all tags. IsMatch pre-filters them to names resembling the
            // input, and the exact Equals below makes the final decision.
            var existingTags = GetTagsInfo().Where(x => qrsTags.Any(f => x.Name.IsMatch(f.Name)));
            Logger.LogInformation($"Creating {qrsTags.Count()} tags");

            var sortedTags = QlikSenseBaseOutputNoId.Sort(qrsTags, sortFilter, Logger).Select(x => (QlikSenseTag)x);

            var result = new List<ExtensionResult>();
            foreach (var tag in sortedTags)
            {
                Cmdlet.HookHelper.StartBeforeScriptInLoop(tag.GetDictionary());

                var exist = existingTags.Where(x => x.Name.Equals(tag.Name));
                Logger.LogInformation($"Tag {tag.Name}");
                if (exist.Any())
                {
                    Logger.LogError($"Tag with name {tag.Name} already exists.");
                    result.Add(tag.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(tag.GetDictionary(null, "Failed"));
                    continue;
                }
                try
                {
                    var json = JsonConvert.SerializeObject(tag);
                    MakeRequest(QrsUrl, "qrs/tag", "", "POST", json);
                    result.Add(tag.GetActionResult("Done"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(tag.GetDictionary(null, "Done"));
                }
                catch (WebException ex)
                {
                    Logger.LogDebug(ex);
                    Logger.LogError(ex.Message);
                    if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                    {
                        Logger.LogError($"Check if you have rights to create tags");
                    }
                    Logger.LogInformation($"Can't create: {tag.Name}");
                    result.Add(tag.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(tag.GetDictionary(null, "Failed"));
                    continue;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                    Logger.LogDebug(ex);
                    Logger.LogInformation($"Can't create: {tag.Name}");
                    result.Add(tag.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(tag.GetDictionary(null, "Failed"));
                    continue;
                }

                Logger.LogInformation($"{tag.Name} was created");
            }
            return result;
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first completed disposal.
            if (_disposed)
            {
                Logger.LogDebug($"{nameof(QrsHelper)} already disposed");
                return;
            }
            Logger.LogDebug($"Disposing {nameof(QrsHelper)}");
            // When no session cookie was ever assigned, this returns without setting _disposed, so
            // a later call logs and checks again.
            if (sessionCookie == null)
            {
                return;
            }
            try
            {
                // Errors from deleting the session are swallowed, and _disposed is set in finally
                // whether or not the delete succeeded. In JWT mode DeleteSession returns without
                // sending anything.
                DeleteSession(sessionCookie);
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex);
                //Don`t need to do anything
            }
            finally
            {
                _disposed = true;
            }
        }

        public IEnumerable<QrsOwnerFull> GetAllUsers()
        {
            // Any failure, whether the request or the parse, yields an empty array rather than an
            // exception.
            try
            {
                var res = MakeRequest(QrsUrl, "qrs/user", "", "GET");
                return JsonConvert.DeserializeObject<IEnumerable<QrsOwnerFull>>(res.Body);
            }
            catch
            {
                return Array.Empty<QrsOwnerFull>();
            }
        }

        public IEnumerable<SheetObj> GetAppObjectsById(string appId, string objectType)
        {

            // Table request body listing the columns to return for each app object.
            // AppObjResponse.GetSheets reads the result.
            var payload = @"{
    ""entity"": ""App.Object"",
    ""columns"": [
        {
            ""name"": ""engineObjectId"",
            ""columnType"": ""Property"",
            ""definition"": ""engineObjectId""
        },
        {
            ""name"": ""id"",
            ""columnType"": ""Property"",
            ""definition"": ""id""
        },
        {
            ""name"": ""app.id"",
            ""columnType"": ""Property"",
            ""definition"": ""app.id""
        },
        {
            ""name"": ""name"",
            ""columnType"": ""Property"",
            ""definition"": ""name""
        },
        {
            ""name"": ""objectType"",
            ""columnType"": ""Property"",
            ""definition"": ""objectType""
        },
        {
            ""name"": ""owner"",
            ""columnType"": ""Property"",
            ""definition"": ""owner""
        },
        {
            ""name"": ""approved"",
            ""columnType"": ""Property"",
            ""definition"": ""approved""
        },
        {
            ""name"": ""published"",
            ""columnType"": ""Property"",
            ""definition"": ""published""
        }
    ]
}";
            // The filter is placed in the query string as given. For example, objectType "sheet"
            // and appId "abc" produce "filter=(objectType so 'sheet' and app.id eq abc)", and
            // CreateRequest then appends "&xrfkey=...".
            var res = MakeRequest(QrsUrl, $"qrs/App/Object/table", $"filter=(objectType so '{objectType}' and app.id eq {appId})", "POST", payload).Body;
            var appsWithObjects = JsonConvert.DeserializeObject<AppObjResponse>(res);
            return appsWithObjects.GetSheets();
        }

        public void PublishApp(string appId, string streamId, string appName)
        {
            // The name is URL-encoded but the stream id is inserted as is.
            MakeRequest(QrsUrl, $"qrs/app/{appId}/publish", $"stream={streamId}&name={System.Net.WebUtility.UrlEncode(appName)}", "PUT");
        }
        /// <summary>
        /// Change owner for a sheet
        /// </summary>
        public void ChangeSheetOwner(QrsOwnerFull owner, string id)
        {
            // Reads the object's current JSON so that ConvertResponse can carry every field over
            // unchanged except the owner.
            var jsonResponse = MakeRequest(QrsUrl, $"qrs/App/Object/{id}", "", "GET").Body;

            var modified = ConvertResponse(jsonResponse, owner);

            // A selection holding just this object is created. Its id is needed for the synthetic
            // PUT, and the selection is deleted afterwards.
            var payload = @"{
  ""items"": [
    {
      ""type"": ""App.Object"",
      ""objectID"": """ + id + @"""
    }
  ]
}";


            var selection = MakeRequest(QrsUrl, $"qrs/Selection", "", "POST", payload).Body;
            // The id is a JToken. Interpolating a string token inserts its raw value without
            // quotes.
            var selectionId = JsonConvert.DeserializeObject<JObject>(selection).GetValue("id");
            // If this PUT throws, the exception propagates and the DELETE on the next line is
            // skipped, leaving the selection on the server.
            MakeRequest(QrsUrl, $"qrs/Selection/{selectionId}/App/Object/synthetic", "", "PUT", modified);
            MakeRequest(QrsUrl, $"qrs/Selection/{selectionId}", "", "DELETE");
        }

        /// <summary>
        /// Builds the synthetic-update body. Each field listed below is copied with isModified
        /// false, the owner is set to the new owner's id with valueIsModified true, and an empty
        /// refList_Tag entry keeps tags as they are.
        /// </summary>
        public static string ConvertResponse(string jsonResponse, QrsOwnerFull owner)
        {
            var jsonObject = JObject.Parse(jsonResponse);
            var syntheticProperties = new List<object>
            {
                CreateProperty("name", jsonObject["name"]),
                CreateProperty("engineObjectId", jsonObject["engineObjectId"]),
                CreateProperty("app", jsonObject["app"]?["id"]),
                CreateProperty("contentHash", jsonObject["contentHash"]),
                CreateProperty("size", jsonObject["size"]),
                CreateProperty("engineObjectType", jsonObject["engineObjectType"]),
                CreateProperty("description", jsonObject["description"]),
                CreateProperty("attributes", jsonObject["attributes"]),
                CreateProperty("objectType", jsonObject["objectType"]),
                CreateProperty("publishTime", jsonObject["publishTime"]),
                CreateProperty("published", jsonObject["published"]),
                CreateProperty("approved", jsonObject["approved"]),
                CreateProperty("sourceObject", jsonObject["sourceObject"]),
                CreateProperty("draftObject", jsonObject["draftObject"]),
                CreateProperty("appObjectBlobId", jsonObject["appObjectBlobId"]),

                CreateProperty("owner", owner.id, true),
                new
                {
                    name = "refList_Tag",
                    SyntheticItems = new { AddedItems = new List<string>(), RemovedItems = new List<string>() },
                    isConverted = false,
                    isModified = false
                }
            };

            // A missing schemaPath falls back to "Unknown". The timestamp uses the round-trip "o"
            // format of UtcNow, for example "2020-01-01T00:00:00.0000000Z".
            var modified = new
            {
                SyntheticProperties = syntheticProperties,
                SchemaPath = jsonObject["schemaPath"]?.ToString() ?? "Unknown",
                ChangeTimestamp = DateTime.UtcNow.ToString("o") // ISO 8601
            };

            return JsonConvert.SerializeObject(modified, Formatting.Indented);
        }

        /// <summary>
        /// A missing token becomes an empty string value. isModified is always false here, and only
        /// valueIsModified varies between properties.
        /// </summary>
        private static object CreateProperty(string name, JToken value, bool valueIsModified = false)
        {
            return new { name, value = value?.ToObject<object>() ?? "", isModified = false, valueIsModified };
        }

        /// <summary>
        /// Exports each app to a .qvf file in folderPath, creating the folder when needed and
        /// overwriting any existing file. Each app yields one Done or Failed result, and a failure
        /// does not stop the loop.
        /// </summary>
        public IEnumerable<QopsActionResult> GetAndSaveQVFFile(IEnumerable<IAppIdentifier> apps, bool noData, string folderPath)
        {
            var exportList = new List<QopsActionResult>();
            foreach (var app in apps)
            {
                var qlikSenseBaseOutput = new QlikSenseBaseOutput { Name = app.AppName, Id = app.AppId };
                Cmdlet.HookHelper.StartBeforeScriptInLoop(qlikSenseBaseOutput.GetDictionary());
                try
                {
                    // A random Guid is used as the export token in the URL, so each export request
                    // is distinct.
                    var tempId = Guid.NewGuid().ToString();
                    // noData is inserted as "True" or "False", the C# bool format.
                    var response = MakeRequest(QrsUrl, $"/qrs/app/{app.AppId}/export/{tempId}", $"skipData={noData}", "POST", null).Body;
                    var path = JObject.Parse(response)["downloadPath"].ToString();
                    // Takes the last path segment before any query and URL-decodes it. For
                    // example, "/x/y/My%20App.qvf?a=b" gives "My App.qvf".
                    var qvfName = WebUtility.UrlDecode(path.Split('/').Last().Split('?')[0]);
                    Logger.LogInformation("Writing " + qvfName);
                    // Splits the download path into its query ("a=b") and path
                    // ("/x/y/My%20App.qvf") so that CreateRequest can append the xrfkey. A path
                    // without '?' throws here and the app is reported as Failed.
                    var param = path.Split('?')[1];
                    path = path.Split('?')[0];
                    // CreateRequest is used directly, rather than MakeRequest, so the response can
                    // be streamed to disk instead of being buffered in memory.
                    HttpWebRequest request = CreateRequest(QrsUrl, path, param, "GET", null, null);
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }
                    var filePath = folderPath.Cd(qvfName);
                    Logger.LogInformation("Writing " + qvfName + " into " + filePath);
                    using (HttpWebResponse resp = (HttpWebResponse) request.GetResponse())
                    {
                        using (Stream stream = resp.GetResponseStream())
                        {
                            // FileMode.Create truncates an existing file of the same name, and
                            // FileShare.Read lets readers open the file while it is being written.
                            using (FileStream writeStream = File.Open(filePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                            {
                                stream.CopyTo(writeStream);
                            }
                        }
                    }
                    exportList.Add(qlikSenseBaseOutput.GetActionResult("Done"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(qlikSenseBaseOutput.GetDictionary(null, "Done"));
                }
                catch (WebException e)
                {
                    Logger.LogDebug(e);
                    Logger.LogError(e.Message);
                    if ((int?)((HttpWebResponse)e.Response)?.StatusCode == 403)
                        Logger.LogError("Check if you have rights to export application");
                    Logger.LogInformation($"Can't export app with id: {app.AppId}");
                    exportList.Add(qlikSenseBaseOutput.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(qlikSenseBaseOutput.GetDictionary(null, "Failed"));
                }
                catch (Exception e)
                {
                    Logger.LogError(e.Message);
                    Logger.LogDebug(e);
                    Logger.LogInformation($"Can't export app with id: {app.AppId}");
                    exportList.Add(qlikSenseBaseOutput.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(qlikSenseBaseOutput.GetDictionary(null, "Failed"));
                }
            }
            return exportList;
        }

        public QrsAppFull GetAppFullById(string id)
        {
            var res = MakeRequest(QrsUrl, "qrs/app/" + id, "", "GET");
            var fullApp = JsonConvert.DeserializeObject<QrsAppFull>(res.Body);
            fullApp.customProperties.ToList().ForEach(c => c.server = ServerUrl.Replace("https://", ""));
            return fullApp;
        }


        public IEnumerable<QlikSenseBaseOutput> GetStreamList()
        {
            var res = MakeRequest(QrsUrl, "qrs/stream", "", "GET");
            return JsonConvert.DeserializeObject<IEnumerable<QlikSenseBaseOutput>>(res.Body);
        }

        /// <summary>
        /// Get app by name
        /// </summary>
        /// <param name="appName">Name of app (Wildcards supported)</param>
        /// <param name="stream">Filter by stream (Optional)</param>
        public string GetAppId(string appName, StreamQ stream)
        {
            // Downloads the full app list on every call. The first app whose name matches wins.
            var appNames = GetAppNames();
            App app;
            if (stream != null)
            {
                // When a stream is given, its name must equal the app's stream name exactly. Apps
                // without a stream never match in that case.
                app = appNames.FirstOrDefault(x => x.name.IsMatch(appName) && x?.stream?.name == stream.name);
            }
            else
            {
                app = appNames.FirstOrDefault(x => x.name.IsMatch(appName));
            }

            if (app != null)
            {
                return app.id;
            }
            return null;
        }


        public IEnumerable<App> GetAppNames()
        {
            var res = MakeRequest(QrsUrl, "qrs/app", "", "GET");
            return JsonConvert.DeserializeObject<App[]>(res.Body);
        }

        /// <summary>
        /// Returns the owner's name and directory, served from _qrsAppsCache when possible. The
        /// first call loads every app; a later cache miss fetches only that app and appends it. A
        /// non-200 status yields an owner with empty name and directory.
        /// </summary>
        public QopsOwner GetAppOwner(string appId)
        {
            if (!_qrsAppsCache.Any())
            {
                var res1 = MakeRequest(QrsUrl, "qrs/app/full", "", "GET");
                Logger.LogDebug(res1);
                // MakeRequest throws on HTTP error statuses, so this check only catches other
                // non-200 success codes. When it triggers, the cache stays empty and the next call
                // retries the full load.
                if (res1.StatusCode != 200)
                {
                    return new QopsOwner { name = "", userDirectory = "" };
                }
                else
                {
                    var appsWithOwner = JsonConvert.DeserializeObject<AppInfo[]>(res1.Body);
                    _qrsAppsCache.AddRange(appsWithOwner);
                }

            }
            var cachedApp = _qrsAppsCache.FirstOrDefault(x => x.id == appId);
            if (cachedApp != null)
            {

                return new QopsOwner { name = cachedApp.owner.name, userDirectory = cachedApp.owner.userDirectory };
            }
            // Apps created after the cache was filled are fetched individually and added to the
            // cache.
            var res = MakeRequest(QrsUrl, "qrs/app/" + appId, "", "GET");

            if (res.StatusCode != 200)
            {
                return new QopsOwner { name = "", userDirectory = "" };
            }

            var app = JsonConvert.DeserializeObject<AppInfo>(res.Body);
            _qrsAppsCache.Add(app);
            return new QopsOwner { name = app.owner.name, userDirectory = app.owner.userDirectory };
        }

        /// <summary>
        /// Finds the display name of the configured user among the owners of all apps. It returns
        /// null when that user owns no app.
        /// </summary>
        public string GetCurrentOwner()
        {
            var res = MakeRequest(QrsUrl, "qrs/app/full", "", "GET");
            var apps = JsonConvert.DeserializeObject<List<AppInfo>>(res.Body);
            // Keeps one owner entry per userId, so an owner of many apps is listed once.
            var owners = apps.Select(x => x.owner).GroupBy(p => p.userId).Select(g => g.First()).ToList();
            var currentuser = Config.SenseUser.Replace("/", "\\").Replace("\\\\", "\\").Split('\\')[1];
            var appWithOwner = owners.Where(x => x.userId.IsMatch(currentuser))
                .FirstOrDefault();
            return appWithOwner?.name;
        }

        /// <summary>
        /// Same endpoint as GetCustomPropertiesWithId; only the target DTO differs.
        /// </summary>
        public IEnumerable<QrsCustomProperty> GetCustomProperties()
        {
            var res = MakeRequest(QrsUrl, "qrs/CustomPropertyDefinition/full", "", "GET");
            return JsonConvert.DeserializeObject<QrsCustomProperty[]>(res.Body);
        }

        public IEnumerable<QrsCustomPropertyFull> GetCustomPropertiesWithId()
        {
            var res = MakeRequest(QrsUrl, "qrs/CustomPropertyDefinition/full", "", "GET");
            return JsonConvert.DeserializeObject<QrsCustomPropertyFull[]>(res.Body);
        }

        /// <summary>
        /// Matches the definition name exactly. The value is used only in the warning, and null is
        /// returned when no definition has that name.
        /// </summary>
        public Definition GetCustomPropertyDefinition(string name, string value)
        {
            var json = MakeRequest(QrsUrl, "/qrs/CustomPropertyDefinition", "", "Get").Body;
            var definition = JsonConvert.DeserializeObject<Definition[]>(json).FirstOrDefault(x => x.name == name);
            if (definition == null)
            {
                Logger.LogInformation($"Warning: Can`t find custom property {name} with value {value}");
            }
            return definition;
        }

        public TagWithId GetTagWithId(string name)
        {
            // Downloads the full tag list on each call; the match is exact and case-sensitive, and
            // null is returned when nothing matches.
            var json = MakeRequest(QrsUrl, "/qrs/Tag", "", "Get").Body;
            var tag = JsonConvert.DeserializeObject<TagWithId[]>(json).FirstOrDefault(x => x.Name == name);
            if (tag == null)
            {
                Logger.LogInformation($"Warning: Can`t find tag {name}");
            }
            return tag;
        }

        /// <summary>
        /// A null names array returns every connection. An empty array, for example from a call
        /// with no names, returns none, because Contains finds nothing.
        /// </summary>
        public IEnumerable<QrsDataConnectionFull> GetDataConnectionsInfo(string sortFilter, params string[] dataConnectionNames)
        {
            Logger.LogInformation("Getting data connections...");
            Logger.LogInformation("Searching for: " + string.Join(", ", dataConnectionNames ?? Array.Empty<string>()));
            var res = MakeRequest(QrsUrl, "qrs/dataconnection/", "", "GET");
            var infos = JsonConvert.DeserializeObject<QrsDataConnectionInfo[]>(res.Body);
            Logger.LogInformation("Found: " + string.Join(", ", infos.Select(x => x.Name)));
            // Filtering happens on the list already fetched; the full details of each connection
            // are requested one by one in the loop below.
            var filteredInfos = infos
                .Where(x => dataConnectionNames == null || dataConnectionNames.Contains(x.Name))
                .Distinct();
            Logger.LogInformation($"Found {filteredInfos.Count()} data connections");

            var fullDataConnections = new List<QrsDataConnectionFull>(filteredInfos.Count());
            var count = 0;

            // Sorting only reorders the requests and the result list; the progress counter still
            // uses the unsorted count, which is the same number.
            var sortedInfos = QlikSenseBaseOutputNoId.Sort(filteredInfos, sortFilter, Logger);
            foreach (var info in sortedInfos)
            {
                Logger.LogInformation($"[{++count}/{filteredInfos.Count()}] Getting data connection {info.Name}");
                // Looks the id up again by name in the filtered list. Two connections with the
                // same name would both resolve to the first one's id.
                res = MakeRequest(QrsUrl, "qrs/dataconnection/" + filteredInfos.First(x => x.Name == info.Name).Id, "", "GET");
                var fullDataConnection = JsonConvert.DeserializeObject<QrsDataConnectionFull>(res.Body);

                // Marks each custom property with the current host so that AddProperties keeps it
                // when the connection is later re-created.
                fullDataConnection.CustomProperties.ToList().ForEach(y => y.server = Config.GetHost());

                fullDataConnections.Add(fullDataConnection);
            }

            return fullDataConnections;
        }

        public IEnumerable<QrsDataConnectionInfo> GetDataConnectionsNames()
        {
            var res = MakeRequest(QrsUrl, "qrs/dataconnection/", "", "GET");
            return JsonConvert.DeserializeObject<QrsDataConnectionInfo[]>(res.Body);
        }
        public IEnumerable<QlikSenseBaseOutput> GetDataConnectionsWithId()
        {
            var res = MakeRequest(QrsUrl, "qrs/dataconnection/", "", "GET");
            return JsonConvert.DeserializeObject<QlikSenseBaseOutput[]>(res.Body);
        }

        public IEnumerable<QrsExtensionInfo> GetExtensionsInfo()
        {
            var res = MakeRequest(QrsUrl, "qrs/extension/", "", "GET");
            return JsonConvert.DeserializeObject<QrsExtensionInfo[]>(res.Body);
        }

        public IEnumerable<QrsExtensionFull> GetExtensionsFull()
        {
            var response = MakeRequest(QrsUrl, "/qrs/extension/full", "", "Get").Body;
            return JsonConvert.DeserializeObject<List<QrsExtensionFull>>(response);
        }
        /// <summary>
        /// Returns full extensions with their file contents loaded. As with the other name filters,
        /// a null array means all extensions and an empty array means none.
        /// </summary>
        public IEnumerable<QrsExtensionFull> GetExtensions(string sortFilter, bool skipCustomProperties, params string[] extensionNames)
        {
            Logger.LogInformation("Getting extensions...");
            Logger.LogInformation("Searching for: " + string.Join(", ", extensionNames ?? Array.Empty<string>()));
            var infos = GetExtensionsInfo();
            Logger.LogInformation("Found: " + string.Join(", ", infos.Select(x => x.Name)));
            var filteredInfos = infos
                .Where(x => extensionNames == null || extensionNames.Contains(x.Name))
                .Distinct();
            Logger.LogInformation($"Found {filteredInfos.Count()} extensions");

            var fullExtensions = new List<QrsExtensionFull>(filteredInfos.Count());
            var count = 0;
            var sortedInfos = QlikSenseBaseOutput.Sort(filteredInfos, sortFilter, Logger).Select(x => (QrsExtensionInfo)x);
            foreach (var info in sortedInfos)
            {
                Logger.LogInformation($"[{++count}/{filteredInfos.Count()}] Getting extension {info.Name}");
                var res = MakeRequest(QrsUrl, "qrs/extension/" + info.Id, "", "GET");
                var fullExtension = JsonConvert.DeserializeObject<QrsExtensionFull>(res.Body);
                foreach (var reference in fullExtension.references)
                {
                    // Files under a "/.git/" path are skipped and end up without content, so the
                    // filter below removes them.
                    if (reference.externalPath.Contains("/.git/"))
                    {
                        Logger.LogInformation($"[Warning] Skipping file {reference.externalPath} because its path not supported");
                        continue;
                    }

                    try
                    {
                        // Each file is fetched relative to QrsUrl after trimming slashes. Its
                        // buffered stream is kept as Content, and a failure leaves Content null.
                        var r = MakeRequest(QrsUrl, reference.externalPath.Trim('/'), "", "GET");
                        reference.Content = r.Original;
                    }
                    catch (Exception e)
                    {
                        Logger.LogDebug(e);
                        Logger.LogInformation($"[Warning] Skipping file {reference.externalPath} because its path not supported");
                    }

                }

                // Only references whose content was loaded are kept.
                fullExtension.references = fullExtension
                    .references.Where(x => x.Content != null)
                    .ToArray();
                // With skipCustomProperties set, the list is emptied; otherwise each property is
                // tagged with this host. Tags are tagged with the host in both cases.
                if (skipCustomProperties)
                {
                    fullExtension.customProperties = new List<QopsCustomProperty>(Array.Empty<QopsCustomProperty>());
                }
                else
                {
                    fullExtension.customProperties.ToList().ForEach(c => c.server = Config.GetHost());
                }
                fullExtension.tags.ToList().ForEach(c => c.server = Config.GetHost());

                fullExtensions.Add(fullExtension);
            }

            return fullExtensions;
        }

        public string GetFileContent(string path)
        {
            try
            {
                // Uses ServerUrl rather than QrsUrl, so the request goes to the host without the
                // port or prefix added in Connect. Errors are logged with the path and rethrown.
                return MakeRequest(ServerUrl, path, "", "GET").Body;
            }
            catch (Exception e)
            {
                Logger.LogInformation("Error in file: " + path);
                throw e;
            }
        }

        public QrsOwnerFull GetOwnerFullByName(string ownerFull)
        {
            if (ownerFull == null)
            {
                return null;
            }
            string userDirectory;
            string name;
            if (ownerFull.Contains("\\"))
            {
                name = ownerFull.Replace("\\\\", "\\").Split('\\')[1];
                userDirectory = ownerFull.Replace("\\\\", "\\").Split('\\')[0];
            }
            else
            {
                Logger.LogInformation("Warning: Incorrect format of user. Example: userDirecory\\userId");
                return null;
            }

            var res = MakeRequest(QrsUrl, "qrs/user", "", "GET");
            var owners = JsonConvert.DeserializeObject<IEnumerable<QrsOwnerFull>>(res.Body).ToList();
            // Directory and user id are compared case-insensitively against the full user list,
            // which is fetched on every call.
            var owner = owners.FirstOrDefault(x => x.userDirectory.ToLower() == userDirectory?.ToLower() && x.userId.ToLower() == name.ToLower());

            if (owners.Count() <= 1)
            {
                return null;
            }

            if (owner == null)
            {
                var p = userDirectory == null ? name : userDirectory + "\\" + name;
                Logger.LogInformation($"Can`t find user {p}");
            }

            return owner;
        }

        public IEnumerable<QrsReloadTaskFull> GetReloadTasksFull()
        {
            var res = MakeRequest(QrsUrl, "qrs/reloadtask/full", "", "GET");
            var reloadTasks = JsonConvert.DeserializeObject<QrsReloadTaskFull[]>(res.Body);
            foreach (var reloadTask in reloadTasks)
            {
                reloadTask.customProperties.ToList().ForEach(y => y.server = ServerUrl.Replace("https://", ""));
            }

            return reloadTasks;
        }

        /// <summary>
        /// A null names array returns all tasks and an empty array returns none. A bare
        /// GetReloadTasksInfo() call binds to the parameterless overload below, not to this one.
        /// </summary>
        public IEnumerable<QrsReloadTaskFull> GetReloadTasksInfo(params string[] reloadTaskNames)
        {
            Logger.LogInformation("Getting reload tasks...");
            Logger.LogInformation("Searching for: " + string.Join(", ", reloadTaskNames ?? Array.Empty<string>()));
            var res = MakeRequest(QrsUrl, "qrs/reloadtask/full", "", "GET");
            var infos = JsonConvert.DeserializeObject<QrsReloadTaskFull[]>(res.Body);
            Logger.LogDebug("Found: " + string.Join(", ", infos.Select(x => x.Name)));
            // Names are matched exactly against the full list. Each match then costs one more
            // request for its details.
            var filteredInfos = infos
                .Where(x => reloadTaskNames == null || reloadTaskNames.Contains(x.Name))
                .Distinct();
            Logger.LogInformation($"Found {filteredInfos.Count()} reload task");

            var fullReloadTasks = new List<QrsReloadTaskFull>(filteredInfos.Count());
            var count = 0;
            foreach (var info in filteredInfos)
            {
                Logger.LogInformation($"[{++count}/{filteredInfos.Count()}] Getting reload task {info.Name}");
                res = MakeRequest(QrsUrl, "qrs/reloadtask/" + info.Id, "", "GET");
                var fullReloadTask = JsonConvert.DeserializeObject<QrsReloadTaskFull>(res.Body);
                
                fullReloadTasks.Add(fullReloadTask);
            }

            return fullReloadTasks;
        }

        /// <summary>
        /// Returns the lighter task records that carry operational.lastExecutionResult, which the
        /// status and log methods read.
        /// </summary>
        public IEnumerable<QrsReloadTaskInfo> GetReloadTasksInfo()
        {
            var res = MakeRequest(QrsUrl, "qrs/reloadtask", "", "GET");
            return JsonConvert.DeserializeObject<QrsReloadTaskInfo[]>(res.Body);
        }

        public string GetSessionCookie()
        {
            return SessionCookie;
        }

        public Stream GetStaticContentFromUrl(string url)
        {
            try
            {
                // Returns the buffered response stream, rewound to 0. Any failure gives null, and
                // the caller owns and disposes the stream.
                return MakeRequest(QrsUrl, url, "", "GET").Original;
            }
            catch (Exception e)
            {
                Logger.LogDebug(e);
                return null;
            }
        }

        /// <summary>
        /// Uses the injected serialization service instead of JsonConvert, unlike the other readers
        /// in this class.
        /// </summary>
        public QlikSenseTag[] GetTagsInfo()
        {
            var res = MakeRequest(QrsUrl, "qrs/tag/", "", "GET");
            return _serializationService.Deserialize<QlikSenseTag[]>(res.Body);
        }
        public IEnumerable<QlikSenseBaseOutput> GetTagsWithId()
        {
            var res = MakeRequest(QrsUrl, "qrs/tag/", "", "GET");
            return _serializationService.Deserialize<QlikSenseBaseOutput[]>(res.Body);
        }

        /// <summary>
        /// Returns the first reload task bound to the app, or "" when there is none.
        /// </summary>
        public string GetTaskId(string appId)
        {
            var reloadTask = GetReloadTasksFull().FirstOrDefault(x => x.app.id == appId);
            return reloadTask?.Id ?? "";
        }


        /// <summary>
        /// Reports the last execution status of the reload tasks that match any filter on app id,
        /// app name and stream. Only manually triggered tasks are included unless
        /// onlyManuallyTriggered is false. With wait set, it polls until no task is in an active
        /// state.
        /// </summary>
        public List<QopsActionResult> GetTasksWithStatus(IEnumerable<QlikSenseTaskAppFilter> filters, bool wait, bool onlyManuallyTriggered = true)
        {
            var isOutputRedirected = Console.IsOutputRedirected;

            IEnumerable<QrsReloadTaskFull> reloadTasks = GetReloadTasksFull();
            // A task is kept if any single filter matches all three of id, name and stream.
            reloadTasks = reloadTasks.Where(x => filters.Any(f => x.app.id.IsMatch(f.Id) && x.app.name.IsMatch(f.Name) && x.app.StreamIsMatch(f.Stream)));
            if (onlyManuallyTriggered)
            {
                reloadTasks = reloadTasks.Where(x => x.isManuallyTriggered);
            }
            var ids = reloadTasks.Select(x => x.Id);
            // Status comes from the lightweight task list, re-filtered by the ids of the full
            // tasks selected above.
            var taskInfos = GetReloadTasksInfo()
                .Where(x => ids.Any(f => x.Id.IsMatch(f)));

            // Each status is turned into its QlikStatus name, and the wait loop parses it back. A
            // status value with no enum name would make Enum.Parse throw.
            var reloadResult = taskInfos
                .Select(x => x.GetActionResult(Enum.GetName(typeof(QlikStatus), x.operational.lastExecutionResult.status))).ToList();

            if (wait)
            {
                // Waits while a task is triggered, started, queued or aborting; one that never
                // started is not waited for.
                while (reloadResult.Any(x => (QlikStatus)Enum.Parse(typeof(QlikStatus), x.Status) is > QlikStatus.NeverStarted and < QlikStatus.Aborted))
                {
                    // Live redraw happens only on an interactive console. With redirected output
                    // nothing is printed until the loop ends.
                    if (!isOutputRedirected)
                    {
                        PrintReloadResult(reloadResult, isOutputRedirected);
                    }

                    // Polls every 10 seconds with no upper limit; the loop ends only when every
                    // task leaves the waiting range.
                    Thread.Sleep(10 * 1000);
                    if (!isOutputRedirected)
                    {
                        // Removes the three header lines plus one line per task that
                        // PrintReloadResult just wrote, so the next table is drawn in the same
                        // place.
                        ClearLastLines(reloadResult.Count + 3);
                    }
                    var refreshedTaskInfos = GetReloadTasksInfo()
                        .Where(x => ids.Any(f => x.Id.IsMatch(f)));

                    reloadResult = refreshedTaskInfos
                        .Select(x => x.GetActionResult(Enum.GetName(typeof(QlikStatus), x.operational.lastExecutionResult.status))).ToList();
                }
            }

            PrintReloadResult(reloadResult, isOutputRedirected);
            Logger.LogDebug(reloadResult);
            return reloadResult;
        }


        /// <summary>
        /// A string body is encoded as UTF-8. A null body is passed on as null, so no content is
        /// written; an empty string becomes zero bytes and is treated the same way.
        /// </summary>
        public RequestDto MakeRequest(string url, string endpoint, string param = "", string method = "GET", string body = null)
        {
            Logger.LogDebug($"Executing {method} request: Url: {url}, Endpoint: {endpoint}, Param: {param}. Body length: {body?.Length ?? 0}");
            if (body == null)
            {
                return MakeRequest(url, endpoint, param, method, null, null);
            }
            return MakeRequest(url, endpoint, param, method, Encoding.UTF8.GetBytes(body));
        }
        public Dictionary<string, string> GetTasksLog(IEnumerable<string> taskIds, int tail, bool printLogs)
        {
            var result = new Dictionary<string, string>();
            // A tail of 0 returns an empty dictionary without any request.
            if (tail == 0)
            {
                return result;
            }

            // The try wraps the whole loop, so the first failing task stops the remaining ones,
            // but logs already collected are returned.
            try
            {
                foreach (var taskId in taskIds)
                {
                    var logs = GetTaskLog(taskId, tail, printLogs);
                    if (!string.IsNullOrEmpty(logs))
                    {
                        result[taskId] = logs;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogDebug(e);
            }



            return result;
        }

        /// <summary>
        /// Returns the last lines of the task's latest script log, prefixed with a "Logs for task"
        /// line. An empty task id returns "".
        /// </summary>
        public string GetTaskLog(string taskId, int tail, bool printLog)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return "";
            }
            var res = MakeRequest(QrsUrl, "qrs/reloadtask/" + taskId, "", "GET");
            // The task's last execution supplies the file reference used to request the script
            // log.
            var fileId = JsonConvert.DeserializeObject<QrsReloadTaskInfo>(res.Body).operational.lastExecutionResult.fileReferenceID;
            // The scriptlog call returns JSON with a "value" field that holds the download id used
            // below.
            var res2 = MakeRequest(QrsUrl, $"qrs/reloadtask/{taskId}" + "/scriptlog", "fileReferenceId=" + fileId, "GET").Body;
            var json = JObject.Parse(res2);
            string val = (string)json["value"];
            // A value equal to Guid.Empty's string form skips the download, and the method returns
            // "".
            if (val != Guid.Empty.ToString())
            {
                var resFile = MakeRequest(QrsUrl, $"qrs/download/reloadtask/{val}/qops.txt", "", "GET").Body;
                var result = $"Logs for task {taskId}:{Environment.NewLine}" + GetLastLines(resFile, tail) + Environment.NewLine;
                if (printLog)
                {
                    Logger.LogInformation(result);
                }
                return result;
            }
            return "";
        }

        /// <summary>
        /// Sends the JSON as the full app body. Failures are logged, not thrown, so callers such as
        /// ChangeAppOwner cannot tell whether the update succeeded.
        /// </summary>
        public void PutApp(string appString, string id)
        {
            try
            {
                MakeRequest(QrsUrl, "qrs/app/" + id, "", "PUT", appString);
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex); Logger.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Fetches the app's current JSON, merges in the given custom properties and tags via
        /// AddProperties (which also bumps modifiedDate), and writes it back.
        /// </summary>
        public void PutApp(string id, IEnumerable<QlikSenseProperty> properties)
        {
            var appJson = MakeRequest(QrsUrl, "/qrs/app/" + id, "", "Get").Body;
            appJson = AddProperties(appJson, QlikSenseProperty.GetQopsCustomProperties(properties), QlikSenseProperty.GetTags(properties));
            PutApp(appJson, id);
        }

        public void ReloadApp(string id)
        {
            // Any failure, including an HTTP error, is logged at debug level only.
            try
            {
                MakeRequest(QrsUrl, "/qrs/app/" + id + "/reload", "", "POST");
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex);
                //Doesn`t matter if script succeeded or not
            }
        }

        public void RemoveApp(string appId)
        {
            try
            {
                MakeRequest(QrsUrl,
                    "qrs/app/" + appId + "/", "", "DELETE");
            }
            catch (WebException ex)
            {
                Logger.LogDebug(ex);
                // A 403 is replaced by an exception with a message about rights; any other web
                // failure is rethrown.
                if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                    throw new Exception($"Can`t remove app {appId}. Check if you have rights to remove it.");
                throw ex;
            }
        }

        /// <summary>
        /// Without force, nothing is deleted: the names found are logged and null is returned. With
        /// force, each found extension is deleted and reported. Filter names match exactly, and
        /// names not found are only logged.
        /// </summary>
        public IEnumerable<QopsActionResult> RemoveExtensions(IEnumerable<QlikSenseRemoveExtensionFilter> filters, bool force)
        {
            var extensions = GetExtensionsInfo();
            var removedExtensionsActionResult = new List<QopsActionResult>();
            var names = "";
            foreach (var filter in filters)
            {
                var extension = extensions.FirstOrDefault(x => x.Name == filter.Name);

                if (extension == null)
                {
                    Logger.LogInformation($"Can`t find extension {filter.Name}");
                    continue;
                }
                    
                if (force)
                {
                    Cmdlet.HookHelper.StartBeforeScriptInLoop(extension.GetDictionary());

                    Logger.LogInformation($"Removing {extension.Name}");
                    var res = MakeRequest(QrsUrl, "qrs/extension/" + extension.Id, "", "DELETE");
                    // MakeRequest throws on HTTP error statuses, so the Failed branch covers only
                    // success codes other than 204; a thrown error ends the whole method.
                    if (res.StatusCode == 204)
                    {
                        removedExtensionsActionResult.Add(extension.GetActionResult("Done"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(extension.GetDictionary(null, "Done"));
                    }
                    else
                    {
                        removedExtensionsActionResult.Add(extension.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(extension.GetDictionary(null, "Failed"));
                    }
                }
                else
                {
                    // Collects names as "a, b, " so that the log below can cut off the trailing ",
                    // ".
                    names = names + extension.Name + ", ";
                }
            }
            // The length check is false when nothing was found. In that case an empty list is
            // returned even without force.
            if (!force && names.Length > 2)
            {
                Logger.LogInformation($"Founded extensions by mention names: {(names.Substring(0, names.Length - 2))}." +
                    "To remove extensions use force key");
                return null;
            }
            return removedExtensionsActionResult;
        }

        public void ReplaceApp(string sourceApp, string targetApp, bool removeArtefacts)
        {
            try
            {
                // Replaces targetApp with the content of sourceApp: the source is in the path and
                // the target in the query.
                var response = MakeRequest(QrsUrl, $"qrs/app/{sourceApp}/replace", $"app={targetApp}", "PUT");
                //If you use default stream to replace you need to remove artefacts that was created in default stream
                if (removeArtefacts)
                {
                    RemoveApp(sourceApp);
                }
            }
            catch (WebException ex)
            {
                Logger.LogDebug(ex);
                if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                    throw new Exception($"Can`t replace apps. Check if you have rights to replace them.");
                throw ex;
            }
        }

        /// <summary>
        /// Starts each task with the synchronous start endpoint and records one result per task. A
        /// 403 returns the results gathered so far and skips the remaining tasks; other failures
        /// move on to the next task.
        /// </summary>
        public IEnumerable<ExtensionResult> TriggerTasks(IEnumerable<QrsReloadTaskFull> tasks)
        {
            var result = new List<ExtensionResult>();
            foreach (var task in tasks)
            {
                try
                {
                    Cmdlet.HookHelper.StartBeforeScriptInLoop(task.GetDictionary());
                    // The before hook runs inside the try, so an exception from the hook is
                    // reported as a failed start.
                    MakeRequest(QrsUrl, $"/qrs/task/{task.Id}/start/synchronous", "", "POST");
                    Logger.LogInformation($"Task {task.Name} sucsesfully started");
                    result.Add(task.GetActionResult("Done"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(task.GetDictionary(null, "Done"));

                }
                catch (WebException ex)
                {
                    Logger.LogDebug(ex);
                    Logger.LogError(ex.Message);
                    result.Add(task.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(task.GetDictionary(null, "Faild"));
                    if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                    {
                        Logger.LogError($"Check if you have rights to start tasks");
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                    Logger.LogDebug(ex);
                    Logger.LogInformation($"Can't start task {task.Name}");
                    Cmdlet.HookHelper.StartAfterScriptInLoop(task.GetDictionary(null, "Failed"));
                    result.Add(task.GetActionResult("Failed"));

                }
            }
            return result;
        }

        public QopsActionResult UploadQVF(byte[] bytes, string name, bool noData)
        {
            try
            {
                // keepdata is the inverse of noData, written as "True" or "False", and the name is
                // URL-encoded. SendFile retries once after about 30 seconds on a web error.
                var response = SendFile(QrsUrl, "/qrs/app/upload", $"name={System.Net.WebUtility.UrlEncode(name)}&keepdata={!noData}", bytes, "application/vnd.qlik.sense.app");
                var app = JsonConvert.DeserializeObject<QlikSenseBaseOutput>(response.Body);
                return app.GetActionResult("Done");
            }
            catch (WebException ex)
            {
                Logger.LogDebug(ex);
                Logger.LogError(ex.Message);
                if ((int?)((HttpWebResponse)ex.Response)?.StatusCode == 403)
                {
                    Logger.LogError($"Check if you have rights to upload application");
                }
                Logger.LogInformation($"Can't upload: {name}");
                return new QopsActionResult { Name = name, Status = "Failed" };
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                Logger.LogDebug(ex);
                Logger.LogInformation($"Can't upload: {name}");
                return new QopsActionResult { Name = name, Status = "Failed" };
            }
        }

        /// <summary>
        /// Replaces one file in the app's content library by deleting the old file and uploading
        /// the new one. Any failure is logged generically, and the source stream is closed in every
        /// case.
        /// </summary>
        public void UploadStaticContent(string appid, QsContentLibraryEntry content)
        {
            var zipStream = new MemoryStream();
            content.Content.CopyTo(zipStream);
            // Backslashes become slashes, and for "_self" entries the "appcontent/" segment is
            // dropped; "\appcontent\AppHash.txt" becomes "/AppHash.txt".
            var path = content.Name.Replace('\\', '/');
            if (content.Location == "_self")
                path = path.Replace("appcontent/", "");

            Logger.LogInformation("Sending appcontent to: " + path);
            try
            {
                // A failed delete, such as when no file exists yet, throws into the catch and
                // skips the upload.
                MakeRequest(QrsUrl, $@"/qrs/appcontent/{appid}/deletecontent", $@"externalpath={path}",
                    "DELETE");
                SendFile(QrsUrl, $@"/qrs/appcontent/{appid}/uploadfile",
                    $@"externalpath={path}", zipStream.ToArray());
            }
            catch
            {
                Logger.LogInformation("Cant write library content");
            }
            finally
            {
                // Closing here means the entry's stream cannot be read again after this call.
                content.Content.Close();
            }
        }

        /// <summary>
        /// Moves the cursor up numLines rows, blanks numLines + 1 rows across the full window
        /// width, and leaves the cursor at the top of the blanked area. With CursorTop 20 and
        /// numLines 5, rows 15 through 20 are cleared and the cursor ends on row 15.
        /// </summary>
        private static void ClearLastLines(int numLines)
        {
            int currentLine = Console.CursorTop;
            int lineToDelete = currentLine - numLines;
            // Throws ArgumentOutOfRangeException when numLines exceeds CursorTop.
            Console.SetCursorPosition(0, lineToDelete);
            for (int i = lineToDelete; i <= currentLine; i++)
            {
                Console.Write(new string(' ', Console.WindowWidth));
            }
            Console.SetCursorPosition(0, currentLine - numLines);
        }

        /// <summary>
        /// Counts down from seconds to 0 inclusive, one second per step, so 30 prints 31 values and
        /// takes about 31 seconds; the "\r" overwrites the same console line.
        /// </summary>
        private static void Countdown(int seconds)
        {
            for (int i = seconds; i >= 0; i--)
            {
                Console.Write($"\rTime left: {i} seconds ");
                Thread.Sleep(1000);
            }

            Console.WriteLine();
        }

        /// <summary>
        /// Builds and sends the body of an HTTP request with auth headers for the current mode; the
        /// caller obtains the response. For a non-GET/DELETE request with a body, the body is
        /// written here, before the caller calls GetResponse.
        /// </summary>
        private HttpWebRequest CreateRequest(string url, string endpoint, string param, string method, byte[] body, string customUser = null)
        {
            url = url.TrimEnd('/');
            endpoint = endpoint.TrimStart('/');
            var xrfkey = "0123456789abcdef";
            var requestUrl = url + "/" + endpoint + "?" + param + (param.Contains('=') ? "&" : "") + "xrfkey=" + xrfkey;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUrl);
            request.Method = method;
            request.Timeout = TimeoutSeconds * 1000;
            request.ReadWriteTimeout = TimeoutSeconds * 1000;
            request.Headers.Add("X-Qlik-xrfkey", xrfkey);
            request.Headers.Add("X-Qops-Command", QopsCommand);
            // Each request opens its own connection instead of reusing a pooled one.
            request.KeepAlive = false;
            // In JWT mode the stored cookie is sent verbatim, as the "name=value" pair saved by
            // SetActualJWTCookie, and the token is decrypted again for every request.
            if (Config.QlikSenseAuthMode == QlikSenseAuthMode.JWT)
            {
                var jwtToken = _encryptionHelper.DecryptEncryptedString(Config.JwtToken);
                request.Headers.Add("Cookie", SessionCookie);
                request.Headers.Add("Authorization", "Bearer " + jwtToken);
            }
            else
            {
                // Other modes send the proxy session id under the X-Qlik-Session cookie name, then
                // authenticate with the certificate or with the access-token header.
                request.Headers.Add("Cookie", "X-Qlik-Session=" + SessionCookie);
                if (authCert != null)
                {
                    // customUser, used by ClearCache, overrides the session user only on the
                    // certificate path.
                    var user = customUser ?? User;
                    request.ClientCertificates.Add(authCert);
                    request.Headers.Add("X-Qlik-User", "UserDirectory=" + user.Split('\\')[0] + ";UserId=" + user.Split('\\')[1]);
                }
                else
                {
                    request.Headers.Add("X-Qops-Authorization", Config.QlikSenseOAuthAccessToken);
                }
            }

            // A body is written only for methods other than GET and DELETE, and only when it is
            // non-empty. It is always labelled application/json, so binary uploads go through
            // SendFile instead.
            if (!(new[] { "GET", "DELETE" }.Contains(method.ToUpper())) && body != null && body.Length > 0)
            {
                request.ContentLength = body.Length;
                request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            else
                request.ContentLength = 0;
            return request;
        }

        /// <summary>
        /// Deletes one proxy session by id. In JWT mode it returns without any request.
        /// </summary>
        private void DeleteSession(string sessionId)
        {
            if (Config.QlikSenseAuthMode == QlikSenseAuthMode.JWT)
            {
                return;
            }
            var xrfkey = "0123456789abcdef";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                QpsUrl + @"/qps/session/" + sessionId + "?Xrfkey=" + xrfkey);
            request.Method = "DELETE";
            request.Timeout = TimeoutSeconds * 1000;
            request.ReadWriteTimeout = TimeoutSeconds * 1000;
            request.Accept = "application/json";
            request.Headers.Add("X-Qlik-Xrfkey", xrfkey);
            if (Config.QlikSenseAuthMode == QlikSenseAuthMode.JWT)
            {
                var jwt = _encryptionHelper.DecryptEncryptedString(Config.JwtToken);

                request.Headers.Add("Cookie", "X-Qlik-Session-" + Config.Prefix + "=" + SessionCookie);
                request.Headers.Add("Authorization", "Bearer " + jwt);
            }
            else if (authCert != null)
            {
                request.ClientCertificates.Add(authCert);
            }
            else
            {
                request.Headers.Add("X-QOps-Authorization", Config.QlikSenseOAuthAccessToken);
            }

            if (Config.QlikSenseAuthMode != QlikSenseAuthMode.JWT)
            {
                request.Headers.Add("X-Qlik-User", "UserDirectory=" + User.Split('\\')[0] + ";UserId=" + User.Split('\\')[1]);
            }

            // The response body is not read; the response and its stream are disposed at once. An
            // error status surfaces as a WebException from GetResponse.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var stream = response.GetResponseStream())
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Sets SessionCookie. JWT mode copies it from config, with null becoming "". Other modes
        /// create a new proxy session for User and store the id the server returns.
        /// </summary>
        private void GetCookie()
        {
            if (Config.QlikSenseAuthMode == QlikSenseAuthMode.JWT)
            {
                SessionCookie = Config.SenseSessionCookie ?? "";
                return;
            }
            var xrfkey = "0123456789abcdef";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                QpsUrl + @"/qps/session?Xrfkey=" + xrfkey);
            request.Method = "POST";
            request.Timeout = TimeoutSeconds * 1000;
            request.ReadWriteTimeout = TimeoutSeconds * 1000;
            request.Accept = "application/json";
            request.Headers.Add("X-Qlik-Xrfkey", xrfkey);
            if (authCert != null)
            {
                request.ClientCertificates.Add(authCert);
            }
            else
            {
                request.Headers.Add("X-QOps-Authorization", Config.QlikSenseOAuthAccessToken);
            }
            request.Headers.Add("X-Qlik-User", "UserDirectory=" + User.Split('\\')[0] + ";UserId=" + User.Split('\\')[1]);
            // The session id is generated on the client and sent in the body; the SessionId in the
            // response is what gets stored.
            var sessionId = Guid.NewGuid();
            var jsonString = $"{{ 'UserId':'{User.Split('\\')[1]}','UserDirectory':'{User.Split('\\')[0]}','Attributes': [],'SessionId':'{sessionId}'}}";

            var data = Encoding.UTF8.GetBytes(jsonString);
            request.ContentType = "application/json";
            request.ContentLength = data.Length;

            Stream os = request.GetRequestStream();
            os.Write(data, 0, data.Length);
            os.Close();

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var stream = response.GetResponseStream();
                var output = new StreamReader(stream).ReadToEnd();
                var parsedOutput = JsonConvert.DeserializeObject(output) as JObject;
                // Only a status below 400 stores the session id, and the SessionCookie setter
                // strips any braces from it.
                if ((int)response.StatusCode < 400)
                {
                    SessionCookie = parsedOutput.GetValue("SessionId").Value<string>();
                }
                else
                {
                    throw new Exception($"Cannot get cookie for {ServerUrl}");
                }
            }
        }

        private string GetLastLines(string text, int tail)
        {
            if (tail == -1)
            {
                return text;
            }
            var lines = text.Trim().Split('\n');
            if (lines.Length > tail)
            {
                var newLines = lines.Skip(lines.Length - tail).ToArray();
                return string.Join("\n", newLines);
            }
            return text;
        }

        private string GetQrsUriFromSense(string uri)
        {
            var isHttps = uri.StartsWith("https");
            var result = uri.Replace("https://", "").Replace("http://", "").TrimEnd('/');
            if (result.Contains(':'))
            {
                result = result.Substring(0, result.LastIndexOf(":"));
            }
            result = $"http{(isHttps ? "s" : "")}://" + result;
            return result;
        }

        /// <summary>
        /// Sends the request and buffers the whole response, so Body (text) and Original (the
        /// stream rewound to position 0) describe the same bytes. HTTP errors are logged with their
        /// body and rethrown as a WebException that keeps Status and Response, which lets callers
        /// read the status code.
        /// </summary>
        private RequestDto MakeRequest(string url, string endpoint, string param, string method, byte[] body, string customUser = null)
        {
            var request = CreateRequest(url, endpoint, param, method, body, customUser);
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        // The copy to memory lets the connection close right away while callers
                        // read Body or Original later.
                        var memoryStream = new MemoryStream();
                        stream.CopyTo(memoryStream);
                        stream.Close();
                        memoryStream.Position = 0;
                        // The reader is not disposed, because disposing it would also close
                        // memoryStream, which Original must keep open.
                        var output = new StreamReader(memoryStream).ReadToEnd();
                        if (response.ContentType.StartsWith("application/json"))
                        {
                            Logger.LogDebug($"Response: Status: {response.StatusCode} Body:{output}");
                        }

                        // Rewinds after reading Body so that consumers of Original start at the
                        // first byte.
                        memoryStream.Position = 0;
                        return new RequestDto { StatusCode = (int)response.StatusCode, Original = memoryStream, Body = output };
                    }
                }
            }
            catch (System.Net.WebException e)
            {
                // Reading the error body here consumes the response stream; callers that catch the
                // new exception can still read its StatusCode but not its body.
                Logger.LogDebug("Response: " + new StreamReader(e.Response?.GetResponseStream() ?? Stream.Null).ReadToEnd());
                throw new WebException($"Status: {e.Status}.", e, e.Status, e.Response);
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Posts raw bytes with the given content type and buffers the response like MakeRequest. A
        /// WebException on the first attempt leads to a countdown of about 31 seconds and one more
        /// attempt, and the second failure is rethrown. Exceptions of other types are not retried.
        /// </summary>
        private RequestDto SendFile(string url, string endpoint, string param, byte[] body, string contentType = "application/zip")
        {
            var numRetries = 2;
            RequestDto resdto = new RequestDto();
            // With numRetries 2 there are at most two attempts. The final failure throws, so
            // resdto is returned only after a successful break.
            for (var attempt = 1; attempt <= numRetries; attempt++)
            {
                try
                {
                    url = url.TrimEnd('/');
                    endpoint = endpoint.TrimStart('/');
                    var xrfkey = "0123456789abcdef";
                    var requestUrl = url + "/" + endpoint + "?" + param + (param.Contains('=') ? "&" : "") + "xrfkey=" + xrfkey;
                    var request = (HttpWebRequest)WebRequest.Create(requestUrl);
                    request.Method = "POST";
                    request.Timeout = TimeoutSeconds * 1000;
                    request.ReadWriteTimeout = TimeoutSeconds * 1000;
                    request.Accept = "application/json";
                    request.Headers.Add("X-Qlik-xrfkey", xrfkey);
                    request.Headers.Add("X-Qops-Command", QopsCommand);
                    // In JWT mode the cookie sent is "X-Qlik-Session-{Prefix}=" followed by the
                    // stored cookie value.
                    if (Config.QlikSenseAuthMode == QlikSenseAuthMode.JWT)
                    {
                        var jwtToken = _encryptionHelper.DecryptEncryptedString(Config.JwtToken);
                        request.Headers.Add("Cookie", "X-Qlik-Session-" + Config.Prefix + "=" + SessionCookie);
                        request.Headers.Add("Authorization", "Bearer " + jwtToken);
                    }
                    else
                    {
                        if (authCert != null)
                        {
                            request.ClientCertificates.Add(authCert);
                        }
                        else
                        {
                            request.Headers.Add("X-Qops-Authorization", Config.QlikSenseOAuthAccessToken);
                        }
                        // Outside JWT mode no session cookie is sent; the certificate or the
                        // access-token header plus X-Qlik-User authenticate the upload.
                        request.Headers.Add("X-Qlik-User", "UserDirectory=" + User.Split('\\')[0] + ";UserId=" + User.Split('\\')[1]);
                    }
                    request.ContentType = contentType;
                    request.ContentLength = body.Length;

                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        var stream = response.GetResponseStream();

                        var memoryStream = new MemoryStream();
                        stream.CopyTo(memoryStream);
                        stream.Close();
                        memoryStream.Position = 0;
                        var output = new StreamReader(memoryStream).ReadToEnd();
                        memoryStream.Position = 0;
                        resdto = new RequestDto { StatusCode = (int)response.StatusCode, Original = memoryStream, Body = output };
                    }
                    break;
                }
                catch (WebException e)
                {
                    // Handle the exception and retry if necessary
                    if (attempt == numRetries)
                    {
                        throw e;
                    }
                    // If not yet max tries, wait for 30 seconds and try again.
                    Logger.LogInformation("Please, wait 30 seconds due to max upload limit");
                    // Blocks the thread and writes the countdown to the console before the next
                    // attempt.
                    Countdown(30); //30 seconds of wait should be sufficient for rate limiting to disengage.
                }
            }
            return resdto;
        }

        /// <summary>
        /// Replaces SessionCookie with the cookie the server sets on a JWT-authenticated GET of
        /// qrs/about, trying up to twice, 10 seconds apart. It throws with the last error when both
        /// attempts fail.
        /// </summary>
        private void SetActualJWTCookie()
        {
            var success = false;
            Exception caughtException = null;

            // Each failed attempt sleeps 10 seconds, including the second, so a total failure
            // takes at least 20 seconds before the exception.
            for (var i = 0; i < 2; i++)
            {
                try
                {
                    var request = CreateRequest(QrsUrl, "qrs/about", "", "GET", null);
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        WebHeaderCollection myWebHeaderCollection = response.Headers;

                        // For "X-Qlik-Session-p=abc; Path=/; HttpOnly", the first segment
                        // "X-Qlik-Session-p=abc" is stored, ready for CreateRequest to send
                        // verbatim.
                        string cookie = myWebHeaderCollection.Get("Set-Cookie");
                        if (!string.IsNullOrEmpty(cookie))
                        {
                            Logger.LogDebug(cookie);
                            string[] sessionCookieDetails = cookie.Split(';');
                            SessionCookie = sessionCookieDetails[0].Trim();
                        }
                    }
                    // A response without Set-Cookie still counts as success, and the cookie taken
                    // from config in GetCookie stays in use.
                    success = true;
                }
                catch (WebException e)
                {
                    caughtException = e;
                    Logger.LogInformation(e.Message);
                    if (e.Response != null)
                    {
                        using (var stream = e.Response.GetResponseStream())
                            if (stream != null)
                                using (var reader = new StreamReader(stream))
                                {
                                    var text = reader.ReadToEnd();
                                    Logger.LogInformation("Response: " + text);
                                }
                    }

                    Logger.LogInformation($"Can't get cookie ({e.Status}). Trying again...");
                    Thread.Sleep(10000);
                    continue;
                }
                catch (Exception e)
                {
                    caughtException = e;
                    Logger.LogInformation("Can't get cookie. Trying again...");
                    Thread.Sleep(10000);
                    continue;
                }
                break;
            }

            // The last caught exception becomes the inner exception, so the cause of the final
            // failure is kept.
            if (!success)
            {
                throw new Exception("Can't get cookie", caughtException);
            }
        }
    }
}
