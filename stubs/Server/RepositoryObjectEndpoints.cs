// Stands in for the analytics server: the repository's app objects (sheets and the rest of an app's objects) and selections on them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    /// <summary>
    /// qrs/App/Object (and /full, with filter), qrs/App/Object/{id}, qrs/App/Object/table POST (the
    /// columns asked for, with filter), qrs/Selection POST { items: [{ type, objectID }] },
    /// qrs/Selection/{id}/App/Object/synthetic PUT (the modified properties: owner, name,
    /// published, approved) and qrs/Selection/{id} DELETE. An app object is an object of an app
    /// document (objects, dimensions, measures, bookmarks); its repository id is made from the app
    /// id and the engine id, so it stays the same.
    /// </summary>
    public static class RepositoryObjectEndpoints
    {
        private static readonly string[] Collections = { "objects", "dimensions", "measures", "bookmarks" };
        private static readonly ConcurrentDictionary<string, List<string>> Selections = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps the endpoints.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // This route and /full below return the same full records; on the real server, the
            // list without /full returns condensed records with fewer fields.
            app.MapGet("/qrs/App/Object", (string filter, AppStore apps, UserStore users) => RepositoryEndpoints.FilteredList(All(apps, users), filter));
            app.MapGet("/qrs/App/Object/full", (string filter, AppStore apps, UserStore users) => RepositoryEndpoints.FilteredList(All(apps, users), filter));

            app.MapGet("/qrs/App/Object/{id:guid}", (string id, AppStore apps, UserStore users) =>
            {
                JsonObject item = All(apps, users).FirstOrDefault(x => string.Equals((string)x["id"], id, StringComparison.OrdinalIgnoreCase));
                return item == null ? Results.NotFound() : Results.Json(item);
            });

            app.MapPost("/qrs/App/Object/table", async (string filter, HttpContext context, AppStore apps, UserStore users) =>
            {
                JsonArray columns = (await Repository.ReadJson(context))?["columns"] as JsonArray ?? new JsonArray();
                List<JsonObject> items;
                try
                {
                    items = QrsFilter.Apply(All(apps, users), filter).ToList();
                }
                catch (ArgumentException e)
                {
                    return Results.BadRequest(e.Message);
                }

                var names = columns.OfType<JsonObject>().Select(x => (string)x["name"]).ToList();
                var definitions = columns.OfType<JsonObject>().Select(x => (string)x["definition"] ?? (string)x["name"]).ToList();
                var rows = new JsonArray();
                foreach (JsonObject item in items)
                {
                    rows.Add(new JsonArray(definitions.Select(x => Value(item, x)?.DeepClone()).ToArray()));
                }

                return Results.Json(new JsonObject
                {
                    ["columnNames"] = new JsonArray(names.Select(x => (JsonNode)x).ToArray()),
                    ["rows"] = rows
                }, statusCode: StatusCodes.Status201Created);
            });

            app.MapPost("/qrs/Selection", async (HttpContext context) =>
            {
                JsonArray items = (await Repository.ReadJson(context))?["items"] as JsonArray ?? new JsonArray();
                string id = Repository.NewId();
                Selections[id] = items.OfType<JsonObject>().Select(x => (string)x["objectID"]).Where(x => x != null).ToList();
                return Results.Json(new JsonObject { ["id"] = id, ["items"] = items.DeepClone() }, statusCode: StatusCodes.Status201Created);
            });

            app.MapPut("/qrs/Selection/{id}/App/Object/synthetic", async (string id, HttpContext context, AppStore apps, UserStore users) =>
            {
                if (!Selections.TryGetValue(id, out List<string> objectIds))
                {
                    return Results.NotFound();
                }

                JsonArray properties = (await Repository.ReadJson(context))?["SyntheticProperties"] as JsonArray ?? new JsonArray();
                var modified = properties.OfType<JsonObject>().Where(x => (bool?)x["valueIsModified"] == true).ToList();
                foreach (string objectId in objectIds)
                {
                    JsonObject item = All(apps, users).FirstOrDefault(x => string.Equals((string)x["id"], objectId, StringComparison.OrdinalIgnoreCase));
                    if (item == null)
                    {
                        continue;
                    }

                    apps.Update((string)item["app"]["id"], document => Modify(Find(document, (string)item["engineObjectId"]), modified, users));
                }

                return Results.NoContent();
            });

            app.MapDelete("/qrs/Selection/{id}", (string id) =>
                Selections.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());
        }

        /// <summary>
        /// The repository records of the objects of all apps.
        /// </summary>
        private static List<JsonObject> All(AppStore apps, UserStore users)
        {
            var result = new List<JsonObject>();
            foreach (JsonObject identifier in apps.List())
            {
                JsonObject document = apps.Read((string)identifier["id"]);
                foreach (JsonObject node in Collections.SelectMany(x => (document?[x] as JsonArray ?? new JsonArray()).OfType<JsonObject>()))
                {
                    result.Add(ToRepository(document, node, users));
                }
            }

            return result;
        }

        private static JsonObject ToRepository(JsonObject document, JsonObject node, UserStore users)
        {
            string appId = (string)document["id"];
            string engineId = (string)node["qProperty"]?["qInfo"]?["qId"];
            string type = (string)node["qProperty"]?["qInfo"]?["qType"];
            JsonNode meta = node["qMeta"];
            JsonNode metaDef = node["qProperty"]?["qMetaDef"];
            JsonObject owner = meta?["owner"] is JsonObject reference ? users.Resolve(reference) : users.Resolve(document["owner"]);
            // Tags always come out as an empty array here, whatever the object holds, while the
            // real server returns the tags attached to each app object.
            return new JsonObject
            {
                ["id"] = IdOf(appId, engineId),
                ["createdDate"] = meta?["createdDate"]?.DeepClone() ?? Repository.NoDate,
                ["modifiedDate"] = meta?["modifiedDate"]?.DeepClone() ?? meta?["createdDate"]?.DeepClone() ?? Repository.NoDate,
                ["owner"] = owner?.DeepClone(),
                ["name"] = metaDef?["title"]?.DeepClone() ?? engineId,
                ["engineObjectType"] = type,
                ["description"] = metaDef?["description"]?.DeepClone() ?? "",
                ["objectType"] = type,
                ["publishTime"] = meta?["publishTime"]?.DeepClone() ?? Repository.NoDate,
                ["published"] = meta?["published"]?.DeepClone() ?? false,
                ["approved"] = meta?["approved"]?.DeepClone() ?? false,
                ["tags"] = new JsonArray(),
                ["engineObjectId"] = engineId,
                ["contentHash"] = "",
                ["size"] = node.ToJsonString().Length,
                ["attributes"] = "",
                ["sourceObject"] = "",
                ["draftObject"] = "",
                ["appObjectBlobId"] = Guid.Empty.ToString(),
                ["app"] = new JsonObject { ["id"] = appId, ["name"] = document["name"]?.DeepClone() },
                ["privileges"] = null,
                ["schemaPath"] = "App.Object"
            };
        }

        /// <summary>
        /// Takes the modified synthetic properties into an object node: owner (a user id), name,
        /// published and approved.
        /// </summary>
        private static void Modify(JsonObject node, List<JsonObject> modified, UserStore users)
        {
            if (node == null)
            {
                return;
            }

            JsonObject meta = node["qMeta"] as JsonObject ?? new JsonObject();
            node["qMeta"] = meta;
            foreach (JsonObject property in modified)
            {
                string name = (string)property["name"];
                JsonNode value = property["value"];
                if (name == "owner")
                {
                    JsonObject user = users.ById(Repository.Text(value));
                    if (user != null)
                    {
                        meta["owner"] = new JsonObject { ["userDirectory"] = user["userDirectory"]?.DeepClone(), ["userId"] = user["userId"]?.DeepClone() };
                        meta["ownerId"] = user["userId"]?.DeepClone();
                    }
                }
                else if (name == "published" || name == "approved")
                {
                    meta[name] = value?.DeepClone();
                }
                else if (name == "name")
                {
                    JsonObject metaDef = node["qProperty"]?["qMetaDef"] as JsonObject;
                    if (metaDef != null)
                    {
                        metaDef["title"] = value?.DeepClone();
                    }
                }
            }
        }

        private static JsonObject Find(JsonObject document, string engineId)
        {
            return Collections.SelectMany(x => (document[x] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                .FirstOrDefault(x => (string)x["qProperty"]?["qInfo"]?["qId"] == engineId);
        }

        /// <summary>
        /// The value at a dotted path of a record, or null.
        /// </summary>
        private static JsonNode Value(JsonObject item, string path)
        {
            JsonNode node = item;
            foreach (string name in path.Split('.'))
            {
                node = node is JsonObject obj ? obj.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value : null;
            }

            return node;
        }

        /// <summary>
        /// The repository id of an object, the same for the same app and engine id.
        /// </summary>
        private static string IdOf(string appId, string engineId)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(appId + "/" + engineId));
            return new Guid(hash).ToString();
        }
    }
}
