// Stands in for the analytics server: the repository's app endpoints.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    /// <summary>
    /// qrs/app (and /full, with filter), qrs/app/{id} GET/PUT/DELETE (DELETE takes its reload
    /// tasks along), qrs/app/{id}/copy, qrs/app/{id}/replace, qrs/app/{id}/publish,
    /// qrs/app/{id}/export/{token} with the download under tempcontent, qrs/app/upload,
    /// qrs/appcontent/{id}/uploadfile|deletecontent and the content under appcontent. An app is
    /// the same document the engine part keeps.
    /// </summary>
    public static class RepositoryAppEndpoints
    {
        /// <summary>
        /// Maps the endpoints.
        /// </summary>
        public static void Map(WebApplication app, string dataFolder)
        {
            app.MapGet("/qrs/app", (string filter, AppStore store, UserStore users) => List(store, users, filter));
            app.MapGet("/qrs/app/full", (string filter, AppStore store, UserStore users) => List(store, users, filter));

            app.MapGet("/qrs/app/{id}", (string id, AppStore store, UserStore users) =>
            {
                JsonObject document = store.Read(id);
                return document == null ? Results.NotFound() : Results.Json(ToRepository(document, users, store));
            });

            app.MapPut("/qrs/app/{id}", async (string id, HttpContext context, AppStore store, UserStore users) =>
            {
                if (!(await Repository.ReadJson(context) is JsonObject body))
                {
                    return Results.BadRequest("An app object is required");
                }

                JsonObject stream = null;
                if (body["stream"] is JsonObject streamReference)
                {
                    stream = store.Streams().FirstOrDefault(x => string.Equals((string)x["id"], (string)streamReference["id"], StringComparison.OrdinalIgnoreCase));
                    if (stream == null)
                    {
                        return Results.BadRequest("Stream not found");
                    }
                }

                JsonObject owner = body["owner"] == null ? null : users.Resolve(body["owner"]);
                JsonObject document = store.Update(id, x => Apply(x, body, owner, stream, QlikUser.Current(context)));
                return document == null ? Results.NotFound() : Results.Json(ToRepository(document, users, store));
            });

            app.MapDelete("/qrs/app/{id}", (string id, AppStore store, ReloadTaskStore tasks) =>
            {
                if (!store.Delete(id))
                {
                    return Results.NotFound();
                }

                // The app's reload tasks go with it.
                foreach (JsonObject task in tasks.All().Where(x => string.Equals((string)x["app"]?["id"], id, StringComparison.OrdinalIgnoreCase)))
                {
                    tasks.Delete((string)task["id"]);
                }

                return Results.NoContent();
            });

            app.MapPost("/qrs/app/{id}/copy", (string id, string name, HttpContext context, AppStore store, UserStore users) =>
            {
                JsonObject source = store.Read(id);
                if (source == null)
                {
                    return Results.NotFound();
                }

                JsonObject copy = store.Add(source, string.IsNullOrEmpty(name) ? (string)source["name"] : name, QlikUser.Reference(QlikUser.Current(context)));
                return Results.Json(ToRepository(copy, users, store), statusCode: StatusCodes.Status201Created);
            });

            app.MapPut("/qrs/app/{id}/replace", (string id, HttpContext context, AppStore store, UserStore users) =>
            {
                JsonObject target = store.Replace(id, context.Request.Query["app"].ToString());
                return target == null ? Results.NotFound("Source or target app not found") : Results.Json(ToRepository(target, users, store));
            });

            app.MapPut("/qrs/app/{id}/publish", (string id, string stream, string name, AppStore store, UserStore users) =>
            {
                JsonObject document = store.Read(id);
                if (document == null)
                {
                    return Results.NotFound();
                }

                if ((bool?)document["published"] == true)
                {
                    return Results.BadRequest("The app is already published");
                }

                document = store.Publish(id, stream, name);
                return document == null ? Results.BadRequest("Stream not found") : Results.Json(ToRepository(document, users, store));
            });

            app.MapPost("/qrs/app/{id}/export/{token}", (string id, string token, bool? skipData, AppStore store) =>
            {
                JsonObject document = store.Read(id);
                if (document == null)
                {
                    return Results.NotFound();
                }

                if (skipData == true)
                {
                    DropData(document);
                }

                string folder = Path.Combine(dataFolder, "tempcontent", Path.GetFileName(token));
                Directory.CreateDirectory(folder);
                string file = FileName((string)document["name"]) + ".qvf";
                // The export writes the app document as indented JSON text under a .qvf name,
                // whereas a .qvf exported by the real server is a binary app file.
                File.WriteAllText(Path.Combine(folder, file), document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                return Results.Json(new JsonObject
                {
                    ["exportToken"] = token,
                    ["appId"] = id,
                    ["downloadPath"] = $"/tempcontent/{token}/{Uri.EscapeDataString(file)}?serverNodeId={Guid.Empty}",
                    ["schemaPath"] = "AppExport"
                }, statusCode: StatusCodes.Status201Created);
            });

            app.MapGet("/tempcontent/{token}/{file}", (string token, string file) =>
            {
                string path = Path.Combine(dataFolder, "tempcontent", Path.GetFileName(token), Path.GetFileName(file));
                return File.Exists(path) ? Results.File(File.ReadAllBytes(path), "application/vnd.qlik.sense.app", file) : Results.NotFound();
            });

            app.MapPost("/qrs/app/upload", async (string name, bool? keepdata, HttpContext context, AppStore store, UserStore users) =>
            {
                JsonObject document;
                try
                {
                    // An upload is read only as a JSON app document, and anything else gets 400,
                    // whereas the real server takes a binary .qvf file here.
                    document = JsonNode.Parse(await Repository.ReadBytes(context)) as JsonObject;
                }
                catch (JsonException)
                {
                    document = null;
                }

                if (document == null || string.IsNullOrEmpty(name))
                {
                    return Results.BadRequest("A name and an app file are required");
                }

                if (keepdata == false)
                {
                    DropData(document);
                }

                JsonObject added = store.Add(document, name, QlikUser.Reference(QlikUser.Current(context)));
                return Results.Json(ToRepository(added, users, store), statusCode: StatusCodes.Status201Created);
            });

            app.MapPost("/qrs/appcontent/{id}/uploadfile", async (string id, string externalpath, HttpContext context, AppStore store) =>
            {
                string path = ContentPath(dataFolder, id, externalpath);
                if (store.Read(id) == null || path == null)
                {
                    return Results.NotFound();
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                await File.WriteAllBytesAsync(path, await Repository.ReadBytes(context));
                return Results.Created((string)null, null);
            });

            app.MapDelete("/qrs/appcontent/{id}/deletecontent", (string id, string externalpath) =>
            {
                string path = ContentPath(dataFolder, id, externalpath);
                if (path == null)
                {
                    return Results.NotFound();
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                return Results.NoContent();
            });

            app.MapGet("/appcontent/{id}/{**path}", (string id, string path) =>
            {
                string file = ContentPath(dataFolder, id, path);
                return file != null && File.Exists(file) ? Results.File(File.ReadAllBytes(file), "application/octet-stream") : Results.NotFound();
            });
        }

        /// <summary>
        /// The repository record of an app document: name, owner (the full user), stream,
        /// publishing, description, tags, custom properties, dates and size.
        /// </summary>
        public static JsonObject ToRepository(JsonObject document, UserStore users, AppStore store)
        {
            string id = (string)document["id"];
            JsonObject owner = users.Resolve(document["owner"]);
            JsonObject stream = document["stream"] is JsonObject reference
                ? new JsonObject { ["id"] = reference["id"]?.DeepClone(), ["name"] = reference["name"]?.DeepClone(), ["privileges"] = null }
                : null;
            // In this stub savedInProductVersion and migrationHash are always empty strings,
            // whereas the real repository fills them for the apps it holds.
            return new JsonObject
            {
                ["id"] = id,
                ["createdDate"] = document["createdDate"]?.DeepClone() ?? Repository.NoDate,
                ["modifiedDate"] = document["modifiedDate"]?.DeepClone() ?? document["createdDate"]?.DeepClone() ?? Repository.NoDate,
                ["modifiedByUserName"] = document["modifiedByUserName"]?.DeepClone() ?? "",
                ["customProperties"] = document["customProperties"]?.DeepClone() ?? new JsonArray(),
                ["owner"] = owner?.DeepClone(),
                ["name"] = document["name"]?.DeepClone(),
                ["appId"] = "",
                ["sourceAppId"] = document["sourceAppId"]?.DeepClone() ?? Guid.Empty.ToString(),
                ["targetAppId"] = document["targetAppId"]?.DeepClone() ?? Guid.Empty.ToString(),
                ["publishTime"] = document["publishTime"]?.DeepClone() ?? Repository.NoDate,
                ["published"] = document["published"]?.DeepClone() ?? false,
                ["tags"] = document["tags"]?.DeepClone() ?? new JsonArray(),
                ["description"] = document["appProperties"]?["description"]?.DeepClone() ?? "",
                ["stream"] = stream,
                ["fileSize"] = store.Identifier(id)?["fileSize"]?.DeepClone() ?? 0,
                ["lastReloadTime"] = document["lastReloadTime"]?.DeepClone() ?? Repository.NoDate,
                ["thumbnail"] = document["appProperties"]?["qThumbnail"]?["qUrl"]?.DeepClone() ?? "",
                ["savedInProductVersion"] = "",
                ["migrationHash"] = "",
                ["dynamicColor"] = "",
                ["availabilityStatus"] = 0,
                ["lastDataDistribution"] = Repository.NoDate,
                ["privileges"] = null,
                ["schemaPath"] = "App"
            };
        }

        private static IResult List(AppStore store, UserStore users, string filter)
        {
            return RepositoryEndpoints.FilteredList(store.List().Select(x => ToRepository(store.Read((string)x["id"]), users, store)), filter);
        }

        /// <summary>
        /// Takes the changes of a repository PUT into the document: name, description, owner,
        /// stream (the app moves), tags, custom properties and the modification stamp.
        /// </summary>
        private static void Apply(JsonObject document, JsonObject body, JsonObject owner, JsonObject stream, JsonObject user)
        {
            JsonObject properties = document["appProperties"] as JsonObject ?? new JsonObject();
            document["appProperties"] = properties;
            if (body["name"] != null)
            {
                document["name"] = body["name"].DeepClone();
                properties["qTitle"] = body["name"].DeepClone();
            }

            if (body["description"] != null)
            {
                properties["description"] = body["description"].DeepClone();
            }

            if (owner != null)
            {
                document["owner"] = QlikUser.Reference(owner);
            }

            if (stream != null && (bool?)document["published"] == true)
            {
                document["stream"] = stream.DeepClone();
            }

            foreach (string name in new[] { "tags", "customProperties" })
            {
                if (body[name] is JsonArray items)
                {
                    document[name] = items.DeepClone();
                }
            }

            document["modifiedDate"] = DateTime.UtcNow.ToString("o");
            document["modifiedByUserName"] = user == null ? "" : $"{user["userDirectory"]}\\{user["userId"]}";
        }

        /// <summary>
        /// Leaves out the loaded data of an app: its fields and their selections, and the reload time.
        /// </summary>
        private static void DropData(JsonObject document)
        {
            document["fields"] = new JsonObject();
            document["lastReloadTime"] = null;
        }

        /// <summary>
        /// A file name made of an app name.
        /// </summary>
        private static string FileName(string name)
        {
            var result = new StringBuilder();
            foreach (char c in name ?? "app")
            {
                result.Append(Path.GetInvalidFileNameChars().Contains(c) ? '_' : c);
            }

            return result.ToString();
        }

        /// <summary>
        /// The file of an app's content under &lt;data&gt;/appcontent/&lt;id&gt;; null for paths
        /// that leave it.
        /// </summary>
        private static string ContentPath(string dataFolder, string id, string externalPath)
        {
            if (string.IsNullOrEmpty(externalPath) || string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return null;
            }

            string root = Path.GetFullPath(Path.Combine(dataFolder, "appcontent", id));
            string path = Path.GetFullPath(Path.Combine(root, externalPath.Replace('\\', '/').TrimStart('/')));
            return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? path : null;
        }
    }
}
