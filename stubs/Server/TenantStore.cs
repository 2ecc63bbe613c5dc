// Stands in for the cloud tenant: its users, spaces, app attributes, media files, extensions, data connections and reloads, kept as files in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn.Server
{
    /// <summary>
    /// The tenant's state in &lt;data&gt;/tenant: users.json, spaces.json, apps.json (the tenant
    /// attributes of each app, by app id; the app documents stay in the AppStore), extensions.json
    /// with extensions/&lt;id&gt;.zip, data-connections.json, reloads.json and
    /// media/&lt;app id&gt;/&lt;path&gt;. Each API key names a user, a tenant admin; further users have
    /// no role.
    /// </summary>
    public sealed class TenantStore
    {
        /// <summary>
        /// The tenant id every record carries.
        /// </summary>
        public const string TenantId = "standin-tenant";

        private readonly object _sync = new object();
        private readonly string _folder;
        private readonly string _appsFolder;
        private readonly Dictionary<string, string> _keys = new Dictionary<string, string>();

        /// <summary>
        /// A tenant in the given data folder. Keys are "key=e-mail"; the users they name and the
        /// further users are added when missing.
        /// </summary>
        public TenantStore(string dataFolder, AppStore apps, IEnumerable<string> keys, IEnumerable<string> users)
        {
            Apps = apps;
            _folder = Path.Combine(dataFolder, "tenant");
            _appsFolder = Path.Combine(dataFolder, "apps");
            Directory.CreateDirectory(_folder);
            foreach (string key in keys)
            {
                string[] pair = key.Split('=', 2);
                if (pair.Length != 2 || pair[0] == "" || pair[1] == "")
                {
                    throw new ArgumentException($"--api-key wants key=e-mail, not {key}");
                }

                _keys[pair[0]] = AddUser(pair[1], true);
            }

            foreach (string email in users)
            {
                AddUser(email, false);
            }
        }

        /// <summary>
        /// The app documents.
        /// </summary>
        public AppStore Apps { get; }

        /// <summary>
        /// The user an API key names, or null for an unknown key.
        /// </summary>
        public JsonObject UserOfKey(string key)
        {
            return key != null && _keys.TryGetValue(key, out string id) ? Find("users", id) : null;
        }

        /// <summary>
        /// The records of one list file (users, spaces, extensions, data-connections, reloads).
        /// </summary>
        public List<JsonObject> All(string list)
        {
            lock (_sync)
            {
                return JsonFile.ReadArray(Path.Combine(_folder, list + ".json"));
            }
        }

        /// <summary>
        /// One record of a list by id, or null.
        /// </summary>
        public JsonObject Find(string list, string id)
        {
            return All(list).FirstOrDefault(x => (string)x["id"] == id);
        }

        /// <summary>
        /// Adds a record with a new id and its creation dates; returns it.
        /// </summary>
        public JsonObject Add(string list, JsonObject record)
        {
            lock (_sync)
            {
                List<JsonObject> records = All(list);
                record["id"] = record["id"]?.DeepClone() ?? NewId();
                string now = Now();
                foreach (string field in new[] { "createdAt", "updatedAt", "created", "updated" })
                {
                    record[field] = now;
                }

                records.Add(record);
                WriteList(list, records);
                return record;
            }
        }

        /// <summary>
        /// Removes a record by id; false when there is none.
        /// </summary>
        public bool Remove(string list, string id)
        {
            lock (_sync)
            {
                List<JsonObject> records = All(list);
                int removed = records.RemoveAll(x => (string)x["id"] == id);
                WriteList(list, records);
                return removed > 0;
            }
        }

        /// <summary>
        /// The tenant attributes of every tenant app, by id.
        /// </summary>
        public JsonObject AppAttributes()
        {
            lock (_sync)
            {
                string path = Path.Combine(_folder, "apps.json");
                return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
            }
        }

        /// <summary>
        /// The app in the form the tenant's REST API answers ({ attributes, privileges, create }),
        /// or null when the tenant has no such app.
        /// </summary>
        public JsonObject App(string id)
        {
            lock (_sync)
            {
                JsonObject tenant = AppAttributes()[id ?? ""] as JsonObject;
                JsonObject document = tenant == null ? null : Apps.Read(id);
                if (document == null)
                {
                    return null;
                }

                var attributes = new JsonObject
                {
                    ["id"] = id,
                    ["name"] = document["name"]?.DeepClone(),
                    ["description"] = tenant["description"]?.DeepClone() ?? "",
                    ["thumbnail"] = "",
                    ["lastReloadTime"] = document["lastReloadTime"]?.DeepClone() ?? "",
                    ["createdDate"] = tenant["createdDate"]?.DeepClone(),
                    ["modifiedDate"] = tenant["modifiedDate"]?.DeepClone(),
                    ["owner"] = (string)Find("users", (string)tenant["ownerId"])?["email"] ?? "",
                    ["ownerId"] = tenant["ownerId"]?.DeepClone(),
                    ["dynamicColor"] = "",
                    ["published"] = !string.IsNullOrEmpty((string)tenant["publishTime"]),
                    ["publishTime"] = tenant["publishTime"]?.DeepClone() ?? "",
                    ["custom"] = new JsonObject(),
                    ["hasSectionAccess"] = false,
                    ["encrypted"] = false,
                    ["originAppId"] = tenant["originAppId"]?.DeepClone() ?? "",
                    ["isDirectQueryMode"] = false,
                    ["usage"] = "ANALYTICS",
                    ["_resourcetype"] = "app",
                    ["spaceId"] = tenant["spaceId"]?.DeepClone() ?? ""
                };
                return new JsonObject
                {
                    ["attributes"] = attributes,
                    ["privileges"] = new JsonArray("read", "update", "delete", "change_owner", "change_space", "publish", "duplicate"),
                    ["create"] = new JsonArray()
                };
            }
        }

        /// <summary>
        /// The apps of the tenant, oldest first.
        /// </summary>
        public List<JsonObject> AllApps()
        {
            lock (_sync)
            {
                return AppAttributes()
                    .OrderBy(x => (string)x.Value?["createdDate"], StringComparer.Ordinal)
                    .Select(x => App(x.Key))
                    .Where(x => x != null)
                    .ToList();
            }
        }

        /// <summary>
        /// Creates an app document owned by the user, with its tenant attributes; returns its id.
        /// A source app's document and media files are copied when given.
        /// </summary>
        public string CreateApp(string name, JsonObject user, string spaceId, string sourceId = null, string publishTime = null)
        {
            lock (_sync)
            {
                var owner = new JsonObject { ["userDirectory"] = "", ["userId"] = user["id"]?.DeepClone() };
                string id = (string)Apps.Create(name, (JsonObject)owner.DeepClone())["id"];
                if (sourceId != null)
                {
                    JsonObject document = Apps.Read(sourceId);
                    document["name"] = name;
                    document["owner"] = owner.DeepClone();
                    Apps.Save(id, document);
                    CopyMedia(sourceId, id);
                }

                string now = Now();
                JsonObject all = AppAttributes();
                all[id] = new JsonObject
                {
                    ["ownerId"] = user["id"]?.DeepClone(),
                    ["spaceId"] = spaceId ?? "",
                    ["publishTime"] = publishTime ?? "",
                    ["originAppId"] = publishTime == null ? "" : sourceId,
                    ["description"] = "",
                    ["createdDate"] = now,
                    ["modifiedDate"] = now
                };
                WriteAttributes(all);
                return id;
            }
        }

        /// <summary>
        /// Sets tenant attributes of an app (ownerId, spaceId, publishTime ...).
        /// </summary>
        public void SetApp(string id, string field, string value)
        {
            lock (_sync)
            {
                JsonObject all = AppAttributes();
                all[id][field] = value;
                all[id]["modifiedDate"] = Now();
                WriteAttributes(all);
            }
        }

        /// <summary>
        /// Replaces the document and media files of a target app by those of a source app; the
        /// target keeps its id, space and owner, and takes the given name.
        /// </summary>
        public void ReplaceApp(string sourceId, string targetId, string name)
        {
            lock (_sync)
            {
                JsonObject target = Apps.Read(targetId);
                JsonObject document = Apps.Read(sourceId);
                document["name"] = name ?? target["name"]?.DeepClone();
                document["owner"] = target["owner"]?.DeepClone();
                Apps.Save(targetId, document);
                Directory.Delete(MediaFolder(targetId), true);
                CopyMedia(sourceId, targetId);
            }
        }

        /// <summary>
        /// Deletes an app: its document, tenant attributes and media files.
        /// </summary>
        public void DeleteApp(string id)
        {
            lock (_sync)
            {
                // The app store has no delete of its own; its documents are &lt;data&gt;/apps/&lt;id&gt;.json.
                File.Delete(Path.Combine(_appsFolder, id + ".json"));
                JsonObject all = AppAttributes();
                all.Remove(id);
                WriteAttributes(all);
                Directory.Delete(MediaFolder(id), true);
            }
        }

        /// <summary>
        /// The media folder of an app (made when missing).
        /// </summary>
        public string MediaFolder(string appId)
        {
            return Directory.CreateDirectory(Path.Combine(_folder, "media", appId)).FullName;
        }

        /// <summary>
        /// The file of a media path of an app; null for a path that leaves the app's folder.
        /// </summary>
        public string MediaFile(string appId, string path)
        {
            string folder = MediaFolder(appId);
            string file = Path.GetFullPath(Path.Combine(folder, path ?? ""));
            return file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? file : null;
        }

        /// <summary>
        /// Writes the app's media files into its document as one app-specific content library,
        /// so the engine lists them.
        /// </summary>
        public void ListMediaInDocument(string appId)
        {
            lock (_sync)
            {
                JsonObject document = AppAttributes()[appId] == null ? null : Apps.Read(appId);
                if (document == null)
                {
                    return;
                }

                string folder = MediaFolder(appId);
                var items = new JsonArray();
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                {
                    string relative = Path.GetRelativePath(folder, file).Replace('\\', '/');
                    items.Add(new JsonObject
                    {
                        ["qName"] = Path.GetFileName(file),
                        ["qUrlDef"] = "/api/v1/apps/" + appId + "/media/files/" + relative,
                        ["qUrl"] = "/api/v1/apps/" + appId + "/media/files/" + relative
                    });
                }

                document["contentLibraries"] = new JsonArray(new JsonObject
                {
                    ["qName"] = "media",
                    ["qAppSpecific"] = true,
                    ["qType"] = "app",
                    ["qItems"] = items
                });
                Apps.Save(appId, document);
            }
        }

        /// <summary>
        /// The zip file of an extension.
        /// </summary>
        public string ExtensionFile(string id)
        {
            string folder = Directory.CreateDirectory(Path.Combine(_folder, "extensions")).FullName;
            return Path.Combine(folder, Path.GetFileName(id ?? "") + ".zip");
        }

        /// <summary>
        /// A new record id (24 hex digits).
        /// </summary>
        public static string NewId()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        }

        /// <summary>
        /// The current time as the tenant writes dates.
        /// </summary>
        public static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        private string AddUser(string email, bool admin)
        {
            string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email))).Substring(0, 24).ToLowerInvariant();
            if (Find("users", id) == null)
            {
                string local = email.Split('@')[0];
                Add("users", new JsonObject
                {
                    ["id"] = id,
                    ["tenantId"] = TenantId,
                    ["status"] = "active",
                    ["subject"] = "idp|" + local,
                    ["name"] = local,
                    ["email"] = email,
                    ["roles"] = admin ? new JsonArray("TenantAdmin") : new JsonArray(),
                    ["assignedRoles"] = new JsonArray(),
                    ["assignedGroups"] = new JsonArray(),
                    ["createdAt"] = Now(),
                    ["lastUpdatedAt"] = Now(),
                    ["lastUpdated"] = Now(),
                    ["preferredLocale"] = "en",
                    ["preferredZoneinfo"] = "UTC"
                });
            }

            return id;
        }

        private void CopyMedia(string sourceId, string targetId)
        {
            string source = MediaFolder(sourceId);
            string target = MediaFolder(targetId);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
        }

        private void WriteAttributes(JsonObject all)
        {
            JsonFile.Write(Path.Combine(_folder, "apps.json"), all);
        }

        private void WriteList(string list, List<JsonObject> records)
        {
            JsonFile.WriteArray(Path.Combine(_folder, list + ".json"), records);
        }
    }
}
