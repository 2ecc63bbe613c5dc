/*
 * Wraps a cloud tenant's REST API in plain HttpWebRequest calls sent with a bearer API key: it
 * creates apps, reads app owners, lists apps, and lists, downloads and uploads extensions. The
 * server URL and key are set at construction and used by every call. JSON calls go through the
 * byte-array MakeRequest, which buffers the whole response in memory and returns it both as text
 * and as a rewound stream. SendFile does the same for zip uploads. GetExtensionsInfo downloads
 * extension files into such streams, and CreateExtensions uploads only those whose names the
 * tenant lacks.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Net;
using System.Linq;
using System;
using Qlik.Engine;
using Qlik.Sense.JsonRpc;
using IAppIdentifier = Qlik.Engine.IAppIdentifier;
using QcsLocation = Qlik.Engine.QcsLocation;

namespace QopsModule.Helpers
{
    public class LegacyQlikSaasHelper
    {
        private readonly string _apiKey;
        private readonly string _serverUrl;

        public LegacyQlikSaasHelper(string serverUrl, string apiKey)
        {
            _serverUrl = serverUrl;
            _apiKey = apiKey;
        }

        /// <summary>
        /// Posts a body of the form {"attributes":{"name":...}}, with the name JSON-escaped by
        /// SerializeObject, and reads the new app's id from the response attributes. It then sets
        /// the engine location to API-key authentication with this helper's key and opens the app
        /// by that id.
        /// </summary>
        public IAppIdentifier CreateAppWithName(string name, QcsLocation qcsLocation)
        {
            var res = MakeRequest(_serverUrl, "/api/v1/apps", "", "POST", "{\"attributes\":{ \"name\":" + JsonConvert.SerializeObject(name) + "}}");
            var deserializedResponse = JsonConvert.DeserializeObject<LegacySaasAppInfo>(res.Body);
            qcsLocation.AsApiKey(_apiKey);
            var app = qcsLocation.App(deserializedResponse.attributes.id); 

            return app.GetAppIdentifier();
        }

        /// <summary>
        /// Lists the tenant's extensions once, then uploads each given extension's stream as a zip
        /// only when no tenant extension has the same name. Existing names are skipped, not
        /// updated. Every item must be a LegacySaasExtensionWithFile, because the as-cast gives
        /// null for any other type.
        /// </summary>
        public void CreateExtensions(IEnumerable<QopsExtension> extensions)
        {
            var saasExtensions = GetExtensions();

            foreach (var extn in extensions)
            {
                var extension = extn as LegacySaasExtensionWithFile;
                // The using block disposes the stream after the name check, whether or not it was
                // uploaded.
                using (var extensionFile = extension.File)
                {
                    if (!saasExtensions.Any(x => x.name == extension.Extension.name))
                    {
                        Console.WriteLine("Uploading extension: {0}", extension.Extension.name);
                        // Create
                        SendFile(_serverUrl, "/api/v1/extensions", "", new BinaryReader(extension.File).ReadBytes((int)extension.File.Length));
                    }

                    extension.File.Close();
                }
            }
        }

        /// <summary>
        /// Returns the app's ownerId in the owner's name field; no further lookup is made.
        /// </summary>
        public QopsOwner GetAppOwner(string appId)
        {
            var res = MakeRequest(_serverUrl, $"/api/v1/apps/{appId}", "", "GET");
            var deserializedResponse = JsonConvert.DeserializeObject<LegacySaasAppInfo>(res.Body);
            return new QopsOwner {name = deserializedResponse.attributes.ownerId };
        }

        /// <summary>
        /// Makes a single GET, so the result is whatever that one response holds in its data array.
        /// </summary>
        public IEnumerable<LegacySaasExtension> GetExtensions()
        {

            var res = MakeRequest(_serverUrl, "/api/v1/extensions", "", "GET");
            return JsonConvert.DeserializeObject<LegacyGetExtensionsResponse>(res.Body).data;
        }

        /// <summary>
        /// Keeps only listing entries whose name exactly matches a requested one (case-sensitive
        /// string[].Contains), then fetches each match's file with its own GET. The buffered
        /// response stream becomes File, positioned at 0, so the zip stays in memory. Requested
        /// names missing on the tenant are dropped without notice.
        /// </summary>
        public IEnumerable<QopsExtension> GetExtensionsInfo(string[] extensionNames)
        {
            var list = GetExtensions().Where(x => extensionNames.Contains(x.name));
            var extensionsWithFiles = new List<LegacySaasExtensionWithFile>();
            foreach (var extension in list)
            {
                var res = MakeRequest(_serverUrl, $"/api/v1/extensions/{extension.id}/file", "", "GET");
                extensionsWithFiles.Add(new LegacySaasExtensionWithFile {Id= extension.id, Extension = extension ,File = res.Original});
            }

            return extensionsWithFiles;
        }

        /// <summary>
        /// Encodes a text body with Encoding.Default, which is the system code page on .NET
        /// Framework and UTF-8 on .NET Core and later. A null body is passed on as a null array, so
        /// no request body is sent.
        /// </summary>
        public RequestDto MakeRequest(string url, string endpoint, string param = "", string method = "GET", string body = null)
        {
            if (body == null) return MakeRequest(url, endpoint, param, method, (byte[])null);
            return MakeRequest(url, endpoint, param, method, System.Text.Encoding.Default.GetBytes(body));
        }

        public RequestDto MakeRequest(string url, string endpoint, string param, string method, byte[] body)
        {
            // These are process-wide ServicePointManager settings: they force TLS 1.2 and affect
            // every later request in the process, not only this one.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            url = url.TrimEnd('/');
            endpoint = endpoint.TrimStart('/');
            var fullUrl = url + "/" + endpoint + "?" + param;
            var request = (HttpWebRequest)WebRequest.Create(fullUrl);

            request.Method = method;
            request.Accept = "application/json";
            request.Headers.Add("Authorization", "Bearer " + _apiKey);
            // Set before the body is written, while the request still takes headers.
            request.ContentType = "application/json";
            
            // GET and DELETE never send a body, even when one is given. Any method with a null or
            // empty body sends Content-Length 0.
            if (new[] { "GET", "DELETE" }.Contains(method.ToUpper()) || body == null || body.Length == 0)
            {
                request.ContentLength = 0;
            }
            else
            {
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            try
            {
                // GetResponse throws WebException for error statuses, so only successful responses
                // reach the buffering below.
                var response = (HttpWebResponse)request.GetResponse();
                var orgStream = response.GetResponseStream();
                // The response is copied to memory so it can be read twice: once into Body as
                // text, then rewound so callers get Original from its start (GetExtensionsInfo
                // keeps it as the extension file).
                var newStream = new MemoryStream();
                orgStream.CopyTo(newStream);
                orgStream.Close();
                newStream.Position = 0;
                var str = new StreamReader(newStream).ReadToEnd();
                newStream.Position = 0;
                return new RequestDto
                {
                    StatusCode = (int)response.StatusCode,
                    Original = newStream,
                    Body = str
                };

            }
            catch (WebException wex)
            {
                // Details are printed before rethrowing. The new Exception carries only the status
                // and the response text, not the WebException itself.
                Console.WriteLine("Exceptions");
                Console.WriteLine(wex.Message);
                Console.WriteLine(wex.Data);
                // wex.Response is null for failures with no HTTP response (DNS, timeout); their
                // own message is given instead.
                throw new Exception($"Status: {wex.Status}. Response: {(wex.Response == null ? wex.Message : new StreamReader(wex.Response.GetResponseStream()).ReadToEnd())}");
            }
        }

        /// <summary>
        /// Lists items filtered by resourceType=app in one GET and maps each to an engine
        /// AppIdentifier from resourceAttributes id and name. The request has already finished on
        /// return; the Select mapping runs when the caller enumerates.
        /// </summary>
        internal IEnumerable<IAppIdentifier> GetAppIdentifiers()
        {
            var res = MakeRequest(_serverUrl, "/api/v1/items", "resourceType=app");
            var apps = JsonConvert.DeserializeObject<LegacySaasItemsResponse>(res.Body).data;
            return apps.Select(x => new global::Qlik.Engine.AppIdentifier() { AppId = x.resourceAttributes.id, AppName = x.resourceAttributes.name });
        }
        
        /// <summary>
        /// Zip-upload counterpart of MakeRequest: it always POSTs the full byte array as
        /// application/zip. It does not touch ServicePointManager and prints nothing before
        /// rethrowing.
        /// </summary>
        private RequestDto SendFile(string url, string endpoint, string param, byte[] body)
        {
            url = url.TrimEnd('/');
            endpoint = endpoint.TrimStart('/');
            var request = (HttpWebRequest)WebRequest.Create(url + "/" + endpoint + "?" + param);
            request.Method = "POST";
            request.Accept = "application/json";
            request.Headers.Add("Authorization", "Bearer " + _apiKey);
            request.ContentType = "application/zip";
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            try
            {
                var response = (HttpWebResponse)request.GetResponse();
                var orgStream = response.GetResponseStream();
                var newStream = new MemoryStream();
                orgStream.CopyTo(newStream);
                orgStream.Close();
                newStream.Position = 0;
                var str = new StreamReader(newStream).ReadToEnd();
                newStream.Position = 0;
                return new RequestDto
                {
                    StatusCode = (int)response.StatusCode,
                    Original = newStream,
                    Body = str
                };

            }
            catch (WebException wex)
            {
                throw new Exception($"Status: {wex.Status}. Response: {(wex.Response == null ? wex.Message : new StreamReader(wex.Response.GetResponseStream()).ReadToEnd())}");
            }
        }


    }
}
