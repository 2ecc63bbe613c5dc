// Stands in for the analytics server: the repository's writes of tags, custom property definitions, data connections and extensions.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    /// <summary>
    /// POST qrs/{kind}, PUT and DELETE qrs/{kind}/{id} for tag, CustomPropertyDefinition,
    /// dataconnection and extension (names unique within a kind); qrs/extension/upload (a zip whose
    /// .qext names the extension, unpacked into &lt;data&gt;/extensions/&lt;name&gt;) and the files
    /// under /extensions/&lt;name&gt;/. Tags and custom properties sent with an object are kept as
    /// the repository keeps them: tags { id, name }, custom properties { id, value, definition }.
    /// </summary>
    public static class RepositoryItemWriteEndpoints
    {
        /// <summary>
        /// The kinds written here.
        /// </summary>
        public static readonly string[] Kinds = { "tag", "CustomPropertyDefinition", "dataconnection", "extension" };

        /// <summary>
        /// Maps the endpoints.
        /// </summary>
        public static void Map(WebApplication app, string dataFolder)
        {
            string extensionsFolder = Path.Combine(dataFolder, "extensions");

            foreach (string kind in Kinds)
            {
                app.MapPost("/qrs/" + kind, async (HttpContext context) =>
                {
                    if (!(await Repository.ReadJson(context) is JsonObject body) || string.IsNullOrEmpty((string)body["name"]))
                    {
                        return Results.BadRequest("An object with a name is required");
                    }

                    ItemStore store = RepositoryItemEndpoints.Store(context, kind);
                    if (Named(store, (string)body["name"]) != null)
                    {
                        return Results.BadRequest($"A {kind} named {body["name"]} already exists");
                    }

                    string error = Prepare(context, body, null);
                    return error != null ? Results.BadRequest(error) : Results.Json(store.Add(body), statusCode: StatusCodes.Status201Created);
                });

                app.MapPut("/qrs/" + kind + "/{id:guid}", async (string id, HttpContext context) =>
                {
                    ItemStore store = RepositoryItemEndpoints.Store(context, kind);
                    JsonObject existing = store.Get(id);
                    if (existing == null)
                    {
                        return Results.NotFound();
                    }

                    if (!(await Repository.ReadJson(context) is JsonObject body))
                    {
                        return Results.BadRequest("An object is required");
                    }

                    JsonObject other = Named(store, (string)body["name"]);
                    if (other != null && (string)other["id"] != (string)existing["id"])
                    {
                        return Results.BadRequest($"A {kind} named {body["name"]} already exists");
                    }

                    string error = Prepare(context, body, existing);
                    if (error != null)
                    {
                        return Results.BadRequest(error);
                    }

                    store.Put(id, body);
                    return Results.Json(store.Get(id));
                });

                app.MapDelete("/qrs/" + kind + "/{id:guid}", (string id, HttpContext context) =>
                {
                    ItemStore store = RepositoryItemEndpoints.Store(context, kind);
                    JsonObject existing = store.Get(id);
                    if (existing == null || !store.Delete(id))
                    {
                        return Results.NotFound();
                    }

                    if (kind == "extension")
                    {
                        string folder = Path.Combine(extensionsFolder, Path.GetFileName((string)existing["name"]));
                        if (Directory.Exists(folder))
                        {
                            Directory.Delete(folder, true);
                        }
                    }

                    return Results.NoContent();
                });
            }

            app.MapPost("/qrs/extension/upload", async (HttpContext context) =>
            {
                byte[] zip = await Repository.ReadBytes(context);
                List<(string Path, byte[] Content)> files;
                try
                {
                    files = Unzip(zip);
                }
                catch (InvalidDataException e)
                {
                    return Results.BadRequest("The upload is not a zip: " + e.Message);
                }

                string qext = files.Select(x => x.Path).FirstOrDefault(x => x.EndsWith(".qext", StringComparison.OrdinalIgnoreCase));
                if (qext == null)
                {
                    return Results.BadRequest("The zip holds no .qext file");
                }

                string name = Path.GetFileNameWithoutExtension(qext);
                ItemStore store = RepositoryItemEndpoints.Store(context, "extension");
                if (Named(store, name) != null)
                {
                    return Results.BadRequest($"An extension named {name} already exists");
                }

                // The files are kept relative to the folder that holds the .qext.
                string root = qext.Contains('/') ? qext.Substring(0, qext.LastIndexOf('/') + 1) : "";
                string folder = Path.Combine(extensionsFolder, name);
                var references = new JsonArray();
                foreach ((string path, byte[] content) in files.Where(x => x.Path.StartsWith(root, StringComparison.Ordinal)))
                {
                    string relative = path.Substring(root.Length);
                    string target = Path.GetFullPath(Path.Combine(folder, relative));
                    if (!target.StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target, content);
                    references.Add(new JsonObject
                    {
                        ["id"] = Repository.NewId(),
                        ["dataLocation"] = "Extensions",
                        ["logicalPath"] = name + "/" + relative,
                        ["externalPath"] = "/extensions/" + name + "/" + relative,
                        ["serveInline"] = false,
                        ["privileges"] = null
                    });
                }

                var extension = new JsonObject
                {
                    ["name"] = name,
                    ["owner"] = QlikUser.Reference(QlikUser.Current(context)),
                    ["tags"] = new JsonArray(),
                    ["customProperties"] = new JsonArray(),
                    ["references"] = references,
                    ["whitelist"] = "",
                    ["schemaPath"] = "Extension",
                    ["privileges"] = null
                };
                Stamp(extension, null);
                return Results.Json(new JsonArray(store.Add(extension).DeepClone()), statusCode: StatusCodes.Status201Created);
            });

            app.MapGet("/extensions/{name}/{**path}", (string name, string path) =>
            {
                string folder = Path.GetFullPath(Path.Combine(extensionsFolder, Path.GetFileName(name)));
                string file = Path.GetFullPath(Path.Combine(folder, path ?? ""));
                return file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file)
                    ? Results.File(File.ReadAllBytes(file), "application/octet-stream")
                    : Results.NotFound();
            });
        }

        /// <summary>
        /// The item of the store with this name (without regard to case), or null.
        /// </summary>
        private static JsonObject Named(ItemStore store, string name)
        {
            return store.All().FirstOrDefault(x => string.Equals((string)x["name"], name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Readies a body for the store: its tags and custom properties resolved against the
        /// server's (an error text for one that does not exist or a value the definition does not
        /// allow), the dates and, for an object that has them, owner and references kept.
        /// </summary>
        public static string Prepare(HttpContext context, JsonObject body, JsonObject existing)
        {
            // The module's own version field is no field of the repository's objects.
            body.Remove("QOpsVersion");
            if (body["tags"] is JsonArray tags)
            {
                ItemStore tagStore = RepositoryItemEndpoints.Store(context, "tag");
                var resolved = new JsonArray();
                foreach (JsonNode tag in tags)
                {
                    JsonObject found = tagStore.Get((string)tag?["id"] ?? "");
                    if (found == null)
                    {
                        return "Tag " + Repository.Text(tag?["id"]) + " not found";
                    }

                    resolved.Add(new JsonObject { ["id"] = found["id"]?.DeepClone(), ["name"] = found["name"]?.DeepClone(), ["privileges"] = null });
                }

                body["tags"] = resolved;
            }

            if (body["customProperties"] is JsonArray properties)
            {
                ItemStore definitions = RepositoryItemEndpoints.Store(context, "CustomPropertyDefinition");
                var resolved = new JsonArray();
                foreach (JsonNode property in properties)
                {
                    JsonObject definition = definitions.Get((string)property?["definition"]?["id"] ?? "");
                    if (definition == null)
                    {
                        return "Custom property definition " + Repository.Text(property?["definition"]?["id"]) + " not found";
                    }

                    string value = (string)property["value"];
                    if (!(definition["choiceValues"] as JsonArray ?? new JsonArray()).Any(x => (string)x == value))
                    {
                        return $"{value} is not a value of the custom property {definition["name"]}";
                    }

                    resolved.Add(new JsonObject
                    {
                        ["id"] = Repository.NewId(),
                        ["value"] = value,
                        ["definition"] = new JsonObject
                        {
                            ["id"] = definition["id"]?.DeepClone(),
                            ["name"] = definition["name"]?.DeepClone(),
                            ["valueType"] = definition["valueType"]?.DeepClone(),
                            ["choiceValues"] = definition["choiceValues"]?.DeepClone(),
                            ["privileges"] = null
                        },
                        ["schemaPath"] = "CustomPropertyValue"
                    });
                }

                body["customProperties"] = resolved;
            }

            if (existing != null)
            {
                foreach (string kept in new[] { "owner", "references" })
                {
                    if (existing[kept] != null && body[kept] == null)
                    {
                        body[kept] = existing[kept].DeepClone();
                    }
                }
            }
            else if (body["owner"] is JsonObject owner)
            {
                var users = (UserStore)context.RequestServices.GetService(typeof(UserStore));
                body["owner"] = QlikUser.Reference(users.Resolve(owner));
            }

            Stamp(body, existing);
            return null;
        }

        private static void Stamp(JsonObject body, JsonObject existing)
        {
            body["createdDate"] = existing?["createdDate"]?.DeepClone() ?? DateTime.UtcNow.ToString("o");
            body["modifiedDate"] = DateTime.UtcNow.ToString("o");
        }

        private static List<(string Path, byte[] Content)> Unzip(byte[] zip)
        {
            var files = new List<(string, byte[])>();
            using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            foreach (ZipArchiveEntry entry in archive.Entries.Where(x => !x.FullName.EndsWith("/")))
            {
                using var content = new MemoryStream();
                using (Stream stream = entry.Open())
                {
                    stream.CopyTo(content);
                }

                files.Add((entry.FullName.Replace('\\', '/').TrimStart('/'), content.ToArray()));
            }

            return files;
        }
    }
}
