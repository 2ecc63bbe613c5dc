// Stands in for the analytics server: the app documents and streams, kept as files in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        /// Changes the document of an app and writes it back; returns it, or null when there is
        /// no such app.
        /// </summary>
        public JsonObject Update(string id, Action<JsonObject> change)
        {
            lock (_sync)
            {
                JsonObject document = Read(id);
                if (document == null)
                {
                    return null;
                }

                change(document);
                document["id"] = id;
                Write(id, document);
                return document;
            }
        }

        /// <summary>
        /// Deletes an app; false when there is no such app.
        /// </summary>
        public bool Delete(string id)
        {
            lock (_sync)
            {
                string path = PathOf(id);
                if (path == null || !File.Exists(path))
                {
                    return false;
                }

                File.Delete(path);
                return true;
            }
        }

        /// <summary>
        /// Adds a document as a new, unpublished app with the given name and owner; returns its
        /// document.
        /// </summary>
        public JsonObject Add(JsonObject document, string name, JsonObject owner)
        {
            string id = Guid.NewGuid().ToString();
            document = document.DeepClone().AsObject();
            document["id"] = id;
            document["name"] = name;
            document["owner"] = owner;
            document["createdDate"] = DateTime.UtcNow.ToString("o");
            document["published"] = false;
            document["publishTime"] = null;
            document["stream"] = null;
            lock (_sync)
            {
                Write(id, document);
                return document;
            }
        }

        /// <summary>
        /// Puts the content of the source app (script, objects, data and the rest) into the
        /// target app, which keeps its id, name, owner, stream, publishing, tags and custom
        /// properties; a published target gets its new sheets published and approved. Returns the
        /// target document, or null when either app is unknown.
        /// </summary>
        public JsonObject Replace(string sourceId, string targetId)
        {
            string[] kept = { "id", "name", "owner", "createdDate", "published", "publishTime", "stream", "tags", "customProperties" };
            lock (_sync)
            {
                JsonObject source = Read(sourceId);
                JsonObject target = Read(targetId);
                if (source == null || target == null)
                {
                    return null;
                }

                JsonObject replaced = source.DeepClone().AsObject();
                foreach (string name in kept)
                {
                    replaced[name] = target[name]?.DeepClone();
                }

                if ((bool?)replaced["published"] == true)
                {
                    foreach (JsonObject node in (replaced["objects"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        if ((string)node["qProperty"]?["qInfo"]?["qType"] == "sheet")
                        {
                            JsonObject meta = node["qMeta"] as JsonObject ?? new JsonObject();
                            meta["published"] = true;
                            meta["approved"] = true;
                            node["qMeta"] = meta;
                        }
                    }
                }

                Write(targetId, replaced);
                return replaced;
            }
        }

        /// <summary>
        /// Adds a stream; returns it.
        /// </summary>
        public JsonObject AddStream(string name)
        {
            lock (_sync)
            {
                List<JsonObject> streams = Streams().ToList();
                var stream = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = name };
                streams.Add(stream);
                JsonFile.WriteArray(_streamsFile, streams);
                return stream;
            }
        }

        /// <summary>
        /// The streams.
        /// </summary>
        public IEnumerable<JsonObject> Streams()
        {
            lock (_sync)
            {
                return JsonFile.ReadArray(_streamsFile);
            }
        }

        private void Write(string id, JsonObject document)
        {
            JsonFile.Write(PathOf(id), document);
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
