/*
 * Wraps a tenant's /api/v1 REST endpoints for apps, spaces, extensions, data connections, users,
 * items, reloads and app media files, with every request authenticated by a bearer key decrypted
 * once in the constructor. Most calls go through the string MakeRequest overload, which encodes
 * the body and passes it to the byte overload. That overload builds the request with
 * CreateRequest, follows 308 redirects itself, unwraps a data envelope and merges every next page
 * into one JSON array, so callers can deserialize Body directly as a list. File uploads use
 * SendFile instead, which retries once after a 30-second wait, and space lookups by id share the
 * _spacesCache list across calls. An app hash travels inside JPEG images: GetAppHashContentEntries
 * splits it into EXIF descriptions, UploadStaticContent stores them as app media, and
 * GetAppHashFromQlik reads them back in order.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Qlik.Engine;
using QopsModule.Dtos;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace QopsModule.Helpers
{
    public class QlikSaasHelper : IQopsHelper
    {
        /// <summary>
        /// Plain bearer key, added to the Authorization header of every request built in this
        /// class.
        /// </summary>
        private readonly string _apiKey;
        private readonly string _serverUrl;
        /// <summary>
        /// Used only by GetSpace: filled with the full space list on first use and appended to on
        /// misses, and never cleared for the life of the instance.
        /// </summary>
        private List<Space> _spacesCache = new List<Space>();

        /// <summary>
        /// The key is decrypted with SecureStringEncryptionHelper here, once. The URL is stored as
        /// given; CreateRequest trims trailing slashes on each request.
        /// </summary>
        public QlikSaasHelper(QopsConfig config, Logger logger, QopsCmdlet cmdlet)
        {
            var decryptor = new SecureStringEncryptionHelper();
            Logger = logger;
            _serverUrl = config.SenseUrl;
            _apiKey = decryptor.DecryptEncryptedString(config.ApiKey);
            Cmdlet = cmdlet;
        }

        public Logger Logger { get; set; }

        private QopsCmdlet Cmdlet { get; set; }

        public IAppIdentifier CreateAppWithName(string name, QcsLocation qcsLocation)
        {
            // The POST carries only a name. The response body is the new app object, and its
            // attributes give the id and name returned.
            var response = MakeRequest(_serverUrl, "/api/v1/apps", "", "POST", "{\"attributes\":{ \"name\":\"" + name + "\"}}");

            //Getting result app id and name
            var appResult = JsonConvert.DeserializeObject<QlikSaasApp>(response.Body);

            return new AppIdentifier { AppId = appResult.attributes.id, AppName = appResult.attributes.name };
        }

        public List<ExtensionResult> CreateExtensions(IEnumerable<QopsExtension> extensions)
        {
            // Empty input returns null rather than an empty list, and the server's extensions are
            // not fetched.
            if (!extensions.Any())
            {
                return null;
            }
            // The server's extensions are fetched once before the loop, so names uploaded during
            // this call are not re-checked; two inputs with the same name are both uploaded.
            var qlikSaasExtensions = GetExtensions();
            Logger.LogInformation($"Creating {extensions.Count()} extension");

            List<ExtensionResult> results = new List<ExtensionResult>();
            foreach (var extension in extensions)
            {
                // Each item must be a QlikSaasExtensionWithFile, because its File stream and
                // Extension are used below.
                var baseExtension = extension as QlikSaasExtensionWithFile;

                // The before-hook runs for every item, and each path below runs exactly one
                // after-hook, with Done or Failed.
                Cmdlet.HookHelper.StartBeforeScriptInLoop(baseExtension.GetDictionary(null, null));

                try
                {
                    // The using disposes the file stream even when the upload throws.
                    using (baseExtension.File)
                    {
                        // The name match is exact and case-sensitive. An extension that already
                        // exists on the server is not uploaded again, yet it is still reported as
                        // Done.
                        if (!qlikSaasExtensions.Any(x => x.Name == baseExtension.Extension.Name))
                        {
                            Logger.LogInformation($"Uploading extension: {baseExtension.Extension.Name}");
                            // Reads the stream from its current position into memory. SendFile
                            // posts it as application/zip and waits 30 seconds before its single
                            // retry.
                            SendFile(_serverUrl, "/api/v1/extensions", "", new BinaryReader(baseExtension.File).ReadBytes((int)baseExtension.File.Length), "POST");
                        }

                        baseExtension.File.Close();
                    }
                }
                catch (WebException e)
                {
                    Logger.LogDebug(e);
                    Logger.LogError(e.Message);
                    // A network failure carries no HTTP response, and so no status.
                    var statusCode = (int?)((HttpWebResponse)e.Response)?.StatusCode;
                    // Only a 403 gets the extra hint about rights; other statuses and network
                    // failures just log the message.
                    if (statusCode == 403)
                    {
                        Logger.LogError("Check if you have rights to create extension");
                    }

                    Logger.LogInformation($"Can't create: {baseExtension.Name}");
                    // The failure is recorded and the loop moves on, so one failing extension does
                    // not stop the rest.
                    results.Add(baseExtension.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(baseExtension.GetDictionary(null, "Failed"));
                    continue;
                }
                catch (Exception e)
                {
                    Logger.LogError(e.Message);
                    Logger.LogDebug(e);
                    Logger.LogInformation($"Can't create: {baseExtension.Name}");
                    results.Add(baseExtension.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(baseExtension.GetDictionary(null, "Failed"));
                    continue;
                }

                results.Add(baseExtension.GetActionResult("Done"));
                Cmdlet.HookHelper.StartAfterScriptInLoop(baseExtension.GetDictionary(null, "Done"));
            }
            return results;
        }

        public QlikSaasApp GetAppById(string appId)
        {
            var response =
                MakeRequest(_serverUrl, "/api/v1/apps/" + appId, "", "GET");
            return JsonConvert.DeserializeObject<QlikSaasApp>(response.Body);
        }

        /// <summary>
        /// An unknown space name gives a null id, and string concatenation turns that into an empty
        /// spaceId in the body.
        /// </summary>
        public void SetAppSpace(string appId, string spaceName)
        {
            var spaceId = GetSpaceId(spaceName);
            MakeRequest(_serverUrl, $"/api/v1/apps/{appId}/space", "", "PUT", "{ \"spaceId\": \"" + spaceId + "\" }");
        }

        /// <summary>
        /// Publishes the app into the space; returns the id of the published app.
        /// </summary>
        public string Publish(string appId, string spaceName, string appName, bool removeArtefacts)
        {
            // As in SetAppSpace, an unmatched space name ends up as an empty spaceId string.
            var spaceId = GetSpaceId(spaceName);

            var body = "{\r\n  \"data\": \"source\",\r\n  \"moveApp\": false,\r\n  \"spaceId\": \"" + spaceId + "\",\r\n  \"attributes\": {\r\n    \"name\": \"" + appName + "\",\r\n    \"description\": \"\"\r\n  },\r\n \"originAppId\": \"" + appId + "\"\r\n}";
            var response = MakeRequest(_serverUrl, $"/api/v1/apps/{appId}/publish", "", "POST", body);
            // The delete runs only after the publish request returns. A failed publish throws
            // first, so the source app is not deleted.
            if (removeArtefacts)
            {
                DeleteApp(appId);
            }

            return JsonConvert.DeserializeObject<QlikSaasApp>(response.Body).attributes.id;
        }

        /// <summary>
        /// Uses PUT to send the source app's content to the already published targetAppId instead
        /// of creating a new app. Nothing is returned, and the source is deleted afterwards when
        /// removeArtefacts is set.
        /// </summary>
        public void PublishWithReplace(string appId, string appName, bool removeArtefacts, string targetAppId)
        {
            var body = "{\"targetId\":\"" + targetAppId + "\",\"checkOriginAppId\":false,\"attributes\":{\"name\":\"" + appName + "\",\"description\":\"desc\"},\"data\":\"target\"}";
            MakeRequest(_serverUrl, $"/api/v1/apps/{appId}/publish", "", "PUT", body);
            if (removeArtefacts)
            {
                DeleteApp(appId);
            }
        }

        public string GetCurrentUserId()
        {
            var webRequest = (HttpWebRequest)WebRequest.Create($"{_serverUrl.TrimEnd('/')}/api/v1/users/me");
            webRequest.Method = "GET";
            webRequest.Headers.Add("Authorization", "Bearer " + _apiKey);
            webRequest.AllowAutoRedirect = false;
            using (WebResponse response = webRequest.GetResponse())
            {
                return response.Headers["Location"].Split('/').Last();
            }
        }

        public List<ExtensionResult> CreateDataConnections(IEnumerable<QlikSaasDataConnection> qrsDataConnections, string sortFilter)
        {
            if (!qrsDataConnections.Any())
            {
                return null;
            }
            Logger.LogInformation($"Creating {qrsDataConnections.Count()} data connection");
            // Sorting goes through QlikSenseBaseOutputNoId.Sort. Every input must then cast to
            // QrsDataConnectionFull, which is the object serialized as the POST body.
            var dataConnections = QlikSenseBaseOutputNoId.Sort(qrsDataConnections, sortFilter, Logger).Select(x => (QrsDataConnectionFull)x);
            var dataConnectionList = new List<ExtensionResult>();
            foreach (var dataConnection in dataConnections)
            {
                Cmdlet.HookHelper.StartBeforeScriptInLoop(dataConnection.GetDictionary(null, null));
                // The name list is fetched again for each item, so deletes and creates from
                // earlier iterations are visible. Names are compared with case-sensitive Equals.
                var items = GetDataConnectionsNames();
                var itemToRemove = items.Where(x => x.Name.Equals(dataConnection.Name));
                Logger.LogInformation($"Data connection {dataConnection.Name}");
                // type records which step is running, for the messages. A failure during the
                // delete reports delete; a failure after it reports create. For example, a 403 on
                // the POST logs 'Check if you have rights to create data connections'.
                var type = "delete";

                try
                {
                    if (itemToRemove.Any())
                    {
                        Logger.LogDebug("/qrs/dataconnection/" + itemToRemove.First().Id);
                        // Only the first connection with the name is deleted; any others with the
                        // same name remain.
                        MakeRequest(_serverUrl, $"/api/v1/data-connections/{itemToRemove.First().Id}", "", "DELETE");
                    }
                    type = "create";
                    MakeRequest(
                        _serverUrl,
                        "/api/v1/data-connections", "", "POST", JsonConvert.SerializeObject(dataConnection));
                    dataConnectionList.Add(dataConnection.GetActionResult("Done"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(dataConnection.GetDictionary(null, "Done"));
                }
                catch (WebException e)
                {
                    Logger.LogDebug(e);
                    Logger.LogError(e.Message);
                    var statusCode = (int?)((HttpWebResponse)e.Response)?.StatusCode;
                    if (statusCode == 403)
                    {
                        Logger.LogError($"Check if you have rights to {type} data connections");
                    }

                    Logger.LogInformation($"Can't {type}: {dataConnection.Name}");
                    dataConnectionList.Add(dataConnection.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(dataConnection.GetDictionary(null, "Failed"));
                }
                catch (Exception e)
                {
                    Logger.LogError(e.Message);
                    Logger.LogDebug(e);
                    Logger.LogInformation($"Can't {type}: {dataConnection.Name}");
                    dataConnectionList.Add(dataConnection.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(dataConnection.GetDictionary(null, "Failed"));
                }
            }

            return dataConnectionList;
        }

        public void ChangeAppOwner(string appId, string appOwnerId, string currentUserId)
        {
            try
            {
                // No request is made when appOwnerId is empty or already equals the current user.
                // Any failure is only logged, so callers never get an exception from here.
                if (!String.IsNullOrEmpty(appOwnerId) && appOwnerId != currentUserId)
                {
                    MakeRequest(
                        _serverUrl,
                        $"/api/v1/apps/{appId}/owner", "", "PUT",
                        "{\r\n  \"ownerId\": \"" + appOwnerId + "\"\r\n}");
                }
            }
            catch
            {
                Logger.LogInformation($"Can`t change app owner. Please, check if you have rights to do it.");
            }
        }

        /// <summary>
        /// Any failure returns null instead of throwing, so callers must handle null;
        /// GetAllSenseAppsInfo replaces it with an empty list.
        /// </summary>
        public IEnumerable<QlikSaasUser> GetUsers()
        {
            try
            {
                const string path = "/api/v1/users";

                var response = MakeRequest(_serverUrl, path);
                return JsonConvert.DeserializeObject<IEnumerable<QlikSaasUser>>(response.Body);
            }
            catch
            {
                Logger.LogInformation($"Can`t get users");
                return null;
            }
        }

        /// <summary>
        /// Unlike RemoveApp, failures propagate as the wrapped WebException from MakeRequest.
        /// </summary>
        public void DeleteApp(string appId)
        {
            MakeRequest(_serverUrl, $"/api/v1/apps/{appId}", "", "DELETE");
        }

        public IEnumerable<QlikSaasApp> GetApps()
        {
            const string path = "/api/v1/apps/";

            // MakeRequest resolves paging, so the body deserializes as one array of all apps.
            var response = MakeRequest(_serverUrl, path);
            return JsonConvert.DeserializeObject<IEnumerable<QlikSaasApp>>(response.Body);
        }

        public IEnumerable<SenseAppInfo> GetAllSenseAppsInfo(QcsLocation location)
        {
            // Apps, items and users are each fetched once, up front. Spaces come through
            // GetSpace's cache, so after the first full fetch each unknown space id costs at most
            // one more request.
            List<QlikSaasApp> apps = GetApps().ToList();
            List<QlikSaasItem> items = GetItems().ToList();
            // GetUsers returns null on any failure; owners are then not looked up by user.
            List<QlikSaasUser> users = GetUsers()?.ToList() ?? new List<QlikSaasUser>();

            List<SenseAppInfo> senseApps = new List<SenseAppInfo> { };
            foreach (QlikSaasApp app in apps)
            {
                // Only apps without an owner name get one from the users list, email first and
                // subject otherwise. The value is written into the app object itself.
                if (string.IsNullOrEmpty(app.attributes.owner))
                {
                    QlikSaasUser owner = users.FirstOrDefault(x => x.id == app.attributes.ownerId);
                    if (owner != null)
                    {
                        app.attributes.owner = owner.email ?? owner.subject;
                    }
                }
                // Stream is the space's name, or empty when the app has no space. FileSize comes
                // from the item whose resource type is app and whose resource id equals the app
                // id, and is 0 when no item matches.
                senseApps.Add(new SenseAppInfo()
                {
                    Id = app.attributes.id,
                    Name = app.attributes.name,
                    Owner = new QopsOwner()
                    {
                        name = app.attributes.owner,
                        ownerId = app.attributes.ownerId
                    },
                    AppId = new AppIdentifier { AppId = app.attributes.id, AppName = app.attributes.name },
                    Stream = String.IsNullOrEmpty(app.attributes.spaceId) ? "" : GetSpace(app.attributes.spaceId).name,
                    Published = !string.IsNullOrEmpty(app.attributes.publishTime),
                    FileSize = items.FirstOrDefault(x => (x.resourceAttributes?._resourcetype == "app" && x?.resourceAttributes.id == app.attributes.id))?.resourceSize.appFile ?? 0
                });
            }

            return senseApps;
        }

        public string GetSpaceId(string spaceName)
        {
            // Fetches all spaces on every call, with no cache. The name match is exact and
            // case-sensitive; the result is null when nothing matches and the first match when
            // several do.
            var spaces = GetSpaces();
            var space = spaces.FirstOrDefault(x => x.name == spaceName);
            return space?.id;
        }

        public IEnumerable<Space> GetSpaces()
        {
            var response = MakeRequest(_serverUrl, $"/api/v1/spaces", "", "GET");
            return JsonConvert.DeserializeObject<IEnumerable<Space>>(response.Body);
        }

        public IEnumerable<QlikSaasItem> GetItems()
        {
            var response = MakeRequest(_serverUrl, $"/api/v1/items", "", "GET");
            return JsonConvert.DeserializeObject<IEnumerable<QlikSaasItem>>(response.Body);
        }

        public IEnumerable<Space> GetManagedSpaces()
        {
            var spaces = GetSpaces();
            // Type is lowercased before the comparison, so Managed and managed both match;
            // GetSharedSpaces does the same.
            return spaces.Where(x => x.type.ToLower() == "managed");
        }

        public IEnumerable<Space> GetSharedSpaces()
        {
            var spaces = GetSpaces();
            return spaces.Where(x => x.type.ToLower() == "shared");
        }

        public Space GetSpace(string id)
        {
            // An empty cache triggers one full fetch. If the server returns no spaces, the cache
            // stays empty and every call fetches again.
            if (_spacesCache.Count == 0)
            {
                var spaces = GetSpaces();
                this.Logger.LogDebug(spaces);
                _spacesCache.AddRange(spaces);
            }

            var s = _spacesCache.FirstOrDefault(x => x.id == id);
            if (s != null)
            {
                return s;
            }

            // A cache miss requests that single space by id and caches it, so a repeated unknown
            // id costs one request at most.
            var response = MakeRequest(_serverUrl, $"/api/v1/spaces/{id}", "", "GET");
            var space = JsonConvert.DeserializeObject<Space>(response.Body);
            _spacesCache.Add(space);
            return space;
        }

        public void RemoveApp(string appId)
        {
            try
            {
                MakeRequest(_serverUrl, $"/api/v1/apps/{appId}", "", "DELETE");
            }
            catch (WebException e)
            {
                this.Logger.LogDebug(e);
                var statusCode = (int?)((HttpWebResponse)e.Response)?.StatusCode;
                // A 403 becomes a plain Exception with a hint about rights; any other WebException
                // is rethrown.
                if (statusCode == 403)
                {
                    throw new Exception($"Can`t remove app {appId}. Check if you have rights to remove it.");
                }
                throw e;
            }
        }

        public void CreateSpace(string name)
        {
            try
            {
                // Creates a managed space with an empty description. Any failure is only logged at
                // debug level and never reaches the caller.
                MakeRequest(_serverUrl, $"/api/v1/spaces/", "", "POST", "{\r\n  \"name\": \"" + name + "\",\r\n  \"type\": \"managed\",\r\n  \"description\": \"\"\r\n}");
            }
            catch (Exception e)
            {
                this.Logger.LogDebug(e);
            }
        }

        public IEnumerable<QlikSaasExtension> GetExtensions()
        {
            var response = MakeRequest(_serverUrl, "/api/v1/extensions", "", "GET");
            return JsonConvert.DeserializeObject<IEnumerable<QlikSaasExtension>>(response.Body);
        }

        public IEnumerable<QopsExtension> GetExtensionsInfo(string[] extensionNames)
        {
            // Keeps only extensions whose names appear exactly in extensionNames, then downloads
            // each one's file.
            var extensions = GetExtensions().Where(x => extensionNames.Contains(x.Name));
            var result = new List<QlikSaasExtensionWithFile>();
            foreach (var extension in extensions)
            {
                var response =
                    MakeRequest(_serverUrl, $"/api/v1/extensions/{extension.id}/file", "", "GET");
                result.Add(
                    new QlikSaasExtensionWithFile()
                    {
                        Extension = extension,
                        File = response.Original
                    });
            }

            return result;
        }

        public RequestDto MakeRequest(string url, string endpoint, string param = "", string method = "GET", string body = null)
        {
            // The whole request is logged at debug level, body included, before it is sent.
            this.Logger.LogDebug("Executing " + method + " request: Url: " + url + ", Endpoint: " + endpoint + ", Param: " + param + ". Body: " + body);
            // A null body passes on as a null byte array, which CreateRequest sends with
            // ContentLength 0. Any other string is encoded with Encoding.Default.
            if (body == null)
            {
                return this.MakeRequest(url, endpoint, param, method, (byte[])null);
            }
            return this.MakeRequest(url, endpoint, param, method, Encoding.Default.GetBytes(body));
        }

        private HttpWebRequest CreateRequest(string url, string endpoint, string param, string method, byte[] body)
        {
            // These ServicePointManager settings apply to the whole process and are set again on
            // every request.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            url = url.TrimEnd('/');
            endpoint = endpoint.TrimStart('/');
            var urlWithParam = url + "/" + endpoint + "?" + param;
            // An empty endpoint is used for full URLs taken from redirects and next-page links,
            // which already contain the path.
            if (endpoint == "")
            {
                urlWithParam = url + "?" + param;
            }

            urlWithParam = urlWithParam.TrimEnd('?');
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(urlWithParam);
            httpWebRequest.Method = method;
            // Automatic redirects are off so MakeRequest can resend the same method and body
            // itself when it gets a 308.
            httpWebRequest.AllowAutoRedirect = false;
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Headers.Add("Authorization", "Bearer " + _apiKey);
            httpWebRequest.ContentType = "application/json";
            // GET and DELETE never carry a body, and neither does a null or empty one; those
            // requests send ContentLength 0.
            if (!(new[] { "GET", "DELETE" }).Contains(method.ToUpper()) && body != null && body.Length != 0)
            {
                httpWebRequest.ContentLength = body.Length;
                using (var stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            else
            {
                httpWebRequest.ContentLength = 0;
            }
            return httpWebRequest;
        }

        public RequestDto MakeRequest(string url, string endpoint, string param, string method, byte[] body)
        {
            var httpWebRequest = this.CreateRequest(url, endpoint, param, method, body);
            try
            {
                using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        // The response is copied into memory so it remains usable after the using
                        // blocks close. This MemoryStream becomes Original and is not disposed
                        // here.
                        var memstream = new MemoryStream();
                        stream.CopyTo(memstream);
                        stream.Close();
                        memstream.Position = 0;
                        string value;
                        RequestDto redirected = null;
                        // Requests are sent with auto-redirect disabled, so a 308 is followed here
                        // by repeating the same method with the same body at the Location URL. The
                        // Body and Original of that second call are kept. StatusCode still
                        // describes the 308 response.
                        if (response.StatusCode == HttpStatusCode.PermanentRedirect)
                        {
                            redirected = MakeRequest(response.Headers["Location"], "", param, method, body);
                            value = redirected.Body;
                        }
                        else
                        {
                            value = new StreamReader(memstream).ReadToEnd();
                        }
                        this.Logger.LogDebug($"Response: Status: {response.StatusCode} Body:{value}");
                        // Rewinds after the text has been read, so Original starts at its first
                        // byte.
                        memstream.Position = 0;
                        string resultString;
                        // Only JSON responses with a non-empty body are unwrapped. Anything else,
                        // such as a file download, is returned as text unchanged.
                        if (response.ContentType.StartsWith("application/json") && !String.IsNullOrEmpty(value))
                        {
                            var data = JObject.Parse(value)?["data"];
                            var links = JObject.Parse(value)?["links"];

                            // A body with both data and links is a page of a list. Its data array
                            // is kept, and if links.next exists, the following pages are fetched
                            // and appended. Each recursive call merges its own later pages, so the
                            // first call returns all of them; pages of 100, 100 and 40 items
                            // become one array of 240.
                            if (links != null && links.Type != JTokenType.Null && data != null && data.Type != JTokenType.Null)
                            {
                                JToken next = links?["next"];
                                resultString = data.ToString();
                                if (next != null && next.Type != JTokenType.Null)
                                {
                                    // The href has its surrounding quotes trimmed and is split at
                                    // ? into base URL and query. The href must contain a query
                                    // string. The recursive call rebuilds base?query through
                                    // CreateRequest with an empty endpoint.
                                    string nextUrl = JsonConvert.SerializeObject(next?["href"]).Trim(new char[] { '\"' });
                                    var responseBody = MakeRequest(nextUrl.Split('?')[0], "", nextUrl.Split('?')[1], "GET").Body;
                                    var nextPage = JArray.Parse(responseBody);
                                    JArray jarray = JArray.Parse(resultString);
                                    // JArray.Merge with default settings appends the next page's
                                    // items after the current ones.
                                    jarray.Merge(nextPage);
                                    resultString = jarray.ToString();
                                }
                            }
                            else
                            {
                                // With data but no links, only the data part is returned; with no
                                // data, the whole body is returned.
                                resultString = data?.ToString() ?? value;
                            }
                        }
                        else
                        {
                            resultString = value;
                        }

                        return new RequestDto()
                        {
                            StatusCode = (int)response.StatusCode,
                            Original = redirected?.Original ?? memstream,
                            Body = resultString
                        };


                    }
                }

            }
            catch (WebException e)
            {
                // Every HTTP failure is rethrown as a WebException carrying the server's response
                // text and the response, whose status the callers read. A failure without a
                // response (no connection, timeout) carries its own message instead.
                throw new WebException($"Status: {e.Status}. Response: {(e.Response == null ? e.Message : new StreamReader(e.Response.GetResponseStream()).ReadToEnd())}", e, e.Status, e.Response);
            }
        }

        internal IEnumerable<IAppIdentifier> GetAppIdentifiers()
        {
            const string path = "/api/v1/apps";

            // Paging is resolved by MakeRequest, so every app is present before the projection.
            var response = MakeRequest(_serverUrl, path);
            var basicArray = JsonConvert.DeserializeObject<IEnumerable<QlikSaasApp>>(response.Body);
            // The Select is lazy, so identifiers are built when the caller enumerates, although
            // the request has already run.
            return basicArray.Select(x => new AppIdentifier()
            {
                AppId = x.attributes.id,
                AppName = x.attributes.name
            });
        }

        internal bool HasAppWithId(string appId)
        {
            // Any exception, whether from an error status or a network failure, returns false, so
            // an unreachable server also reads as no such app.
            try
            {
                var response = MakeRequest(_serverUrl, $"/api/v1/apps/{appId}");
                if (response.StatusCode == 404)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public IEnumerable<QlikSaasDataConnection> GetDataConnectionsNames()
        {
            const string path = "/api/v1/data-connections";
            // The list entries are used directly; CreateDataConnections reads only their Name and
            // Id.
            var response = MakeRequest(_serverUrl, path);
            return JsonConvert.DeserializeObject<QlikSaasDataConnection[]>(response.Body);
        }

        public IEnumerable<QlikSenseBaseOutput> GetExtensionsNames()
        {
            const string path = "/api/v1/extensions";
            var response = MakeRequest(_serverUrl, path);
            return JsonConvert.DeserializeObject<IEnumerable<QlikSenseBaseOutput>>(response.Body);
        }

        public IEnumerable<QlikSaasDataConnection> GetDataConnectionsInfo(string sortFilter,
            params string[] dataConnectionNames)
        {
            const string path = "/api/v1/data-connections";
            this.Logger.LogInformation($"Getting data connections...");
            // A null name list is logged as empty here but means all connections in the filter
            // below.
            this.Logger.LogInformation($"Searching for: {string.Join(", ", dataConnectionNames ?? Array.Empty<string>())}");

            var response = MakeRequest(_serverUrl, path);
            var basicArray = JsonConvert.DeserializeObject<QlikSaasDataConnection[]>(response.Body);
            this.Logger.LogInformation($"Found: {string.Join(", ", basicArray.Select(x => x.Name))}");
            // A null name list keeps every connection; otherwise names must match exactly.
            // Distinct uses the type's default equality.
            var basics = basicArray.Where(x =>
                dataConnectionNames == null || dataConnectionNames.Contains(x.Name)).Distinct();
            this.Logger.LogInformation($"Found {basics.Count()} data connections");
            var result = new List<QlikSaasDataConnection>(basics.Count());

            var i = 0;
            // Details are fetched in sorted order. With A and B requested and A, B and C on the
            // server, two detail requests run, logged as [1/2] and [2/2].
            var basicInfos = QlikSenseBaseOutputNoId.Sort(basics, sortFilter, this.Logger);
            foreach (var info in basicInfos)
            {
                this.Logger.LogInformation($"[{++i}/{basics.Count()}] Getting data connection {info.Name}");
                // The id is looked up by name among the unsorted matches, taking the first with
                // that name.
                var response1 = MakeRequest(_serverUrl,
                    path + "/" + basics.First(x => x.Name == info.Name).Id, "", "GET");
                var dataConnection = JsonConvert.DeserializeObject<QlikSaasDataConnection>(response1.Body);
                result.Add(dataConnection);
            }

            return result;
        }

        public Stream GetStaticContentFromUrl(string url)
        {
            // url is an endpoint relative to the server URL. Any failure returns null instead of
            // throwing, and GetAppHashFromQlik relies on this to detect the last part.
            try
            {
                var response = MakeRequest(_serverUrl, url);
                return response.Original;
            }
            catch (Exception e)
            {
                this.Logger.LogDebug(e);
                return null;
            }
        }

        public void ReloadApp(string id)
        {
            try
            {
                // Requests a full, non-partial reload of the app. Failures are only logged at
                // debug level and never reach the caller.
                MakeRequest(
                _serverUrl,
                $"/api/v1/reloads", "", "POST",
                $"{{\r\n  \"appId\": \"{id}\",\r\n  \"partial\": false\r\n}}");
            }
            catch (Exception e)
            {
                this.Logger.LogDebug(e);
            }
        }

        public void ChangeSheetOwner(string ownerId, string appId, string sheetId)
        {
            try
            {
                // Failures are only logged at debug level, as in ReloadApp.
                MakeRequest(
                _serverUrl,
                $"/api/v1/apps/{appId}/objects/{sheetId}/actions/change-owner", "", "POST",
                $"{{\r\n  \"ownerId\": \"{ownerId}\"\r\n}}");
            }
            catch (Exception e)
            {
                this.Logger.LogDebug(e);
            }
        }

        public void UploadStaticContent(string appid, QsContentLibraryEntry content)
        {
            // The content is buffered because SendFile needs the byte array and its length before
            // sending.
            var ms = new MemoryStream();
            content.Content.CopyTo(ms);
            // Example: name \appcontent\LOGO0.jpg becomes /appcontent/LOGO0.jpg, and with location
            // _self becomes /LOGO0.jpg, so the endpoint ends in media/files/LOGO0.jpg.
            var destination = content.Name.Replace('\\', '/');
            if (content.Location == "_self")
            {
                destination = destination.Replace("appcontent/", "");
            }
            this.Logger.LogInformation($"Sending appcontent to: {destination}");

            // Any existing file at the destination is deleted first, and every error from the
            // delete is ignored.
            try
            {
                MakeRequest(_serverUrl,
                    $"/api/v1/apps/{appid}/media/files{destination}", "", "DELETE");
            }
            catch
            {
            }

            try
            {
                // An upload failure is logged but not thrown. The content stream is closed in
                // finally whether the upload succeeds or fails.
                SendFile(_serverUrl,
                    $"/api/v1/apps/{appid}/media/files{destination}", "",
                    ms.ToArray(),"PUT");
            }
            catch
            {
                this.Logger.LogInformation("Cant write library content");
            }
            finally
            {
                content.Content.Close();
            }
        }

        public IEnumerable<QsContentLibraryEntry>
            GetAppHashContentEntries(AppHash appHash)
        {

            var folder = Path.GetTempPath().Cd($"QOps_{Environment.UserName}");
            // The folder is created only when missing; stale part files inside it are removed one
            // by one below.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var qsContentLibraryEntries = new List<QsContentLibraryEntry>();

            var jsonString = JsonConvert.SerializeObject(appHash);

            // LOGO.jpg is read from the directory of the running module and serves as the carrier
            // image for every part.
            var module = Cmdlet.MyInvocation.MyCommand.Module.Path;
            var dir = Path.GetDirectoryName(module);
            var logo = ExifLibrary.ImageFile.FromFile(Path.Combine(dir, "LOGO.jpg"));

            var chunkSize = 64512;


            // Example: a 130000-character hash gives ceil(130000 / 64512) = 3 parts, of 64512,
            // 64512 and 976 characters.
            int numberOfParts = (int)Math.Ceiling(jsonString.Length / (double)chunkSize);


            for (int i = 0; i < numberOfParts; i++)
            {

                int startIndex = i * chunkSize;
                int length = Math.Min(chunkSize, jsonString.Length - startIndex);
                string substring = jsonString.Substring(startIndex, length);
                // Part i is named LOGO{i}.jpg, the same names GetAppHashFromQlik reads back in
                // order.
                var fileName = String.Format("LOGO{0}.jpg", i);
                var tmpPath = folder.Cd(fileName);
                if (File.Exists(tmpPath))
                {
                    File.Delete(tmpPath);
                }

                // The same image object is reused for every part, so each part replaces the
                // previous part's ImageDescription value rather than adding another tag.
                var property = logo.Properties.FirstOrDefault(p => p.Name == "ImageDescription");
                if (property == null)
                {
                    logo.Properties.Add(ExifLibrary.ExifTag.ImageDescription, substring);
                }
                else
                {
                    property.Value = substring;
                }


                logo.Save(tmpPath);



                // The saved file is read fully into memory, so the temp file is not held open. The
                // backslash name and the _self location make UploadStaticContent store the part as
                // /LOGO{i}.jpg among the app's media files.
                qsContentLibraryEntries.Add(new QsContentLibraryEntry()
                {
                    Content = new MemoryStream(File.ReadAllBytes(tmpPath)),
                    Location = "_self",
                    Name = String.Format(@"\appcontent\LOGO{0}.jpg", i)
                });


            }

            return qsContentLibraryEntries;

        }

        public string GetAppHashFromStream(Stream stream)
        {
            var img = ExifLibrary.ImageFile.FromStream(stream);
            // Returns the ImageDescription value as a string, or null when the image has no such
            // tag.
            var description = img.Properties.FirstOrDefault(p => p.Name == "ImageDescription")?.Value;
            return description?.ToString();
        }

        public string GetAppHashFromQlik(string appId)
        {
            StringBuilder all = new StringBuilder();
            // Reads LOGO0.jpg through LOGO9.jpg in order and stops at the first part that can't be
            // fetched. At most ten parts are joined, which is 645120 characters at 64512 per part.
            for (int i = 0; i < 10; i++)
            {
                var p = $"/api/v1/apps/_self/media/files/LOGO{i}.jpg";
                // using accepts a null stream, so a failed fetch falls through to the break.
                using (var response = this.GetStaticContentFromUrl(p.Replace("_self", appId)))
                {
                    if (response != null)
                    {
                        all.Append(this.GetAppHashFromStream(response));
                        continue;
                    }
                }

                break;
            }

            return all.ToString();
        }

        /// <summary>
        /// Unlike CreateRequest, this keeps default redirect handling, always labels the body
        /// application/zip and leaves the URL's trailing ? in place. Failures come out as plain
        /// WebExceptions, without the server's response text.
        /// </summary>
        private RequestDto SendFile(string url, string endpoint, string param, byte[] body, string method = "POST")
        {
            url = url.TrimEnd('/');
            endpoint = endpoint.TrimStart('/');
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url + "/" + endpoint + "?" + param);
            httpWebRequest.Method = method;
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Headers.Add("Authorization", "Bearer " + _apiKey);
            httpWebRequest.ContentType = "application/zip";
            httpWebRequest.ContentLength = body.Length;
            using (var requestStream = httpWebRequest.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            // Two attempts: the first WebException starts a 30-second countdown before another
            // GetResponse, and a second one is rethrown to the caller.
            var maxAttempts = 2;
                var result = new RequestDto();
            for (var attempts = 1; attempts <= maxAttempts; attempts++)
            {
                try
                {

                    using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
                    {

                        var stream = response.GetResponseStream();
                        var memstream = new MemoryStream();
                        stream.CopyTo(memstream);
                        stream.Close();

                        memstream.Position = 0;
                        string resultString = new StreamReader(memstream).ReadToEnd();
                        memstream.Position = 0;
                        result = new RequestDto()
                        {
                            StatusCode = (int)response.StatusCode,
                            Original = memstream,
                            Body = resultString
                        };

                        break;
                    }
                    
                }
                catch (WebException e)
                {
                    if (attempts == maxAttempts)
                    {
                        throw e;
                    }

                    this.Logger.LogInformation("Please, wait 30 seconds due to max upload limit");
                    Countdown(30);
                }
            }
            return result;
        }
        /// <summary>
        /// Counts from seconds down to 0 inclusive, so 30 means 31 one-second sleeps; the \r
        /// rewrites the same console line each time.
        /// </summary>
        static void Countdown(int seconds)
        {
            for (int i = seconds; i >= 0; i--)
            {
                Console.Write($"\rTime left: {i} seconds ");
                System.Threading.Thread.Sleep(1000);
            }
        }

        public string CopyApp(string id)
        {
            // The response is the copy; its id is returned.
            var response = MakeRequest(_serverUrl, $"api/v1/apps/{id}/copy", "", "POST");
            var result = JsonConvert.DeserializeObject<QlikSaasApp>(response.Body);
            // Returns null when the body deserializes to null or has no attributes.
            return result?.attributes?.id;
        }
    }
}
