// Stands in for the analytics server: the app documents and streams, kept as files in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn.Server
{
    /// <summary>
    /// Every app is one JSON document in &lt;data&gt;/apps/&lt;id&gt;.json; streams are listed in
    /// &lt;data&gt;/streams.json as [{ "id", "name" }]. All parts of the server share this store.
    /// </summary>
    public sealed class AppStore
    {
        private readonly object _sync = new object();
        private readonly string _appsFolder;
        private readonly string _streamsFile;

        /// <summary>
        /// A store in the given data folder.
        /// </summary>
        public AppStore(string dataFolder)
        {
            _appsFolder = Path.Combine(dataFolder, "apps");
            _streamsFile = Path.Combine(dataFolder, "streams.json");
            Directory.CreateDirectory(_appsFolder);
        }

        /// <summary>
        /// The identifiers of all apps.
        /// </summary>
        public IEnumerable<JsonObject> List()
        {
            lock (_sync)
            {
                return Directory.GetFiles(_appsFolder, "*.json")
                    .Select(x => Identifier(Path.GetFileNameWithoutExtension(x)))
                    .Where(x => x != null)
                    .ToList();
            }
        }

        /// <summary>
        /// The identifier of an app ({ id, name, meta, fileSize, lastReloadTime }), or null.
        /// </summary>
        public JsonObject Identifier(string id)
        {
            lock (_sync)
            {
                JsonObject document = Read(id);
                if (document == null)
                {
                    return null;
                }

                var meta = new JsonObject
                {
                    ["published"] = document["published"]?.DeepClone() ?? false,
                    ["publishTime"] = document["publishTime"]?.DeepClone(),
                    ["stream"] = document["stream"]?.DeepClone(),
                    ["owner"] = document["owner"]?.DeepClone()
                };
                return new JsonObject
                {
                    ["id"] = id,
                    ["name"] = document["name"]?.DeepClone(),
                    ["meta"] = meta,
                    ["fileSize"] = new FileInfo(PathOf(id)).Length,
                    ["lastReloadTime"] = document["lastReloadTime"]?.DeepClone()
                };
            }
        }

        /// <summary>
        /// The document of an app, or null.
        /// </summary>
        public JsonObject Read(string id)
        {
            lock (_sync)
            {
                string path = PathOf(id);
                return path != null && File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : null;
            }
        }

        /// <summary>
        /// Creates an empty app owned by the given user; returns its identifier.
        /// </summary>
        public JsonObject Create(string name, JsonObject owner)
        {
            string id = Guid.NewGuid().ToString();
            var document = new JsonObject
            {
                ["id"] = id,
                ["name"] = name,
                ["owner"] = owner,
                ["createdDate"] = DateTime.UtcNow.ToString("o"),
                ["published"] = false,
                ["publishTime"] = null,
                ["stream"] = null,
                ["lastReloadTime"] = null,
                ["script"] = "",
                ["appProperties"] = new JsonObject { ["qTitle"] = name, ["description"] = "", ["qThumbnail"] = new JsonObject { ["qUrl"] = "" } },
                ["stateNames"] = new JsonArray(),
                ["objects"] = new JsonArray(),
                ["dimensions"] = new JsonArray(),
                ["measures"] = new JsonArray(),
                ["variables"] = new JsonArray(),
                ["bookmarks"] = new JsonArray(),
                ["fields"] = new JsonObject(),
                ["contentLibraries"] = new JsonArray()
            };
            lock (_sync)
            {
                Write(id, document);
                return Identifier(id);
            }
        }

        /// <summary>
        /// Replaces the document of an existing app; the id stays. False when there is no such app.
        /// </summary>
        public bool Save(string id, JsonObject document)
        {
            lock (_sync)
            {
                if (Read(id) == null)
                {
                    return false;
                }

                document["id"] = id;
                Write(id, document);
                return true;
            }
        }

        /// <summary>
        /// Publishes an app to a stream under a name: the app and its sheets become published, and
        /// its sheets approved. Returns the document, or null when the app or stream is unknown.
        /// </summary>
        public JsonObject Publish(string id, string streamId, string name)
        {
            lock (_sync)
            {
                JsonObject document = Read(id);
                JsonObject stream = Streams().FirstOrDefault(x => (string)x["id"] == streamId);
                if (document == null || stream == null)
                {
                    return null;
                }

                document["published"] = true;
                document["publishTime"] = DateTime.UtcNow.ToString("o");
                document["stream"] = stream.DeepClone();
                if (!string.IsNullOrEmpty(name))
                {
                    document["name"] = name;
                }

                foreach (JsonObject node in (document["objects"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    if ((string)node["qProperty"]?["qInfo"]?["qType"] == "sheet")
                    {
                        JsonObject meta = node["qMeta"] as JsonObject ?? new JsonObject();
                        meta["published"] = true;
                        meta["approved"] = true;
                        node["qMeta"] = meta;
                    }
                }

                Write(id, document);
                return document;
            }
        }

        /// <summary>
        /// The streams.
        /// </summary>
        public IEnumerable<JsonObject> Streams()
        {
            lock (_sync)
            {
                return File.Exists(_streamsFile)
                    ? JsonNode.Parse(File.ReadAllText(_streamsFile)).AsArray().OfType<JsonObject>().ToList()
                    : new List<JsonObject>();
            }
        }

        private void Write(string id, JsonObject document)
        {
            string path = PathOf(id);
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, true);
        }

        /// <summary>
        /// The file of an app; null for ids that are not plain file names.
        /// </summary>
        private string PathOf(string id)
        {
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains(".."))
            {
                return null;
            }

            return Path.Combine(_appsFolder, id + ".json");
        }
    }
}
