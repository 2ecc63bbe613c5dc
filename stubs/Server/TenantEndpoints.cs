// Stands in for the cloud tenant: its REST API under /api/v1 and the API-key login, on the tenant's own port.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace StandIn.Server
{
    /// <summary>
    /// The tenant's REST API on its port: apps (list, get, create, copy, owner, space, publish,
    /// delete, media files, object owner), items, users (and users/me), spaces, extensions,
    /// data-connections and reloads. Every request on the port needs "Authorization: Bearer
    /// &lt;key&gt;" with a key given on the command line; the engine documents under /engine-api
    /// are reached on the port as the key's user. Lists answer { data, links } in pages, with
    /// links.next.href an absolute url while there is more; a request whose path ends in "/" is
    /// answered 308 to the path without it (which keeps the method and the body).
    /// </summary>
    public static class TenantEndpoints
    {
        /// <summary>
        /// Records a list page holds unless the request asks for another limit.
        /// </summary>
        public const int PageSize = 5;

        private const string UserItem = "tenant-user";

        /// <summary>
        /// Checks the API key of every request on the tenant port and passes the key's user on to
        /// the engine documents; lists an app's media files in its document before it is read.
        /// Call before UseRouting.
        /// </summary>
        public static void UseApiKeys(WebApplication app, int port)
        {
            TenantStore tenant = app.Services.GetRequiredService<TenantStore>();
            app.Use(async (context, next) =>
            {
                if (context.Connection.LocalPort != port)
                {
                    await next(context);
                    return;
                }

                string header = context.Request.Headers.Authorization.ToString();
                // Any key given with --api-key is accepted exactly as written, and nothing else is
                // checked. The tenant issues API keys as signed JWTs and checks their signature
                // and expiry.
                JsonObject user = header.StartsWith("Bearer ", StringComparison.Ordinal) ? tenant.UserOfKey(header.Substring(7).Trim()) : null;
                if (user == null)
                {
                    await Error(StatusCodes.Status401Unauthorized, "Unauthorized: no valid API key").ExecuteAsync(context);
                    return;
                }

                context.Items[UserItem] = user;
                context.Request.Headers["X-Engine-User"] = "UserDirectory=; UserId=" + (string)user["id"];
                string path = context.Request.Path.Value ?? "";
                if (path.StartsWith("/api/v1/", StringComparison.Ordinal) && path.EndsWith("/", StringComparison.Ordinal))
                {
                    context.Response.StatusCode = StatusCodes.Status308PermanentRedirect;
                    context.Response.Headers.Location = Absolute(context, path.TrimEnd('/')) + context.Request.QueryString;
                    return;
                }

                int engine = path.IndexOf("/engine-api/apps/", StringComparison.Ordinal);
                if (HttpMethods.IsGet(context.Request.Method) && engine >= 0 && path.EndsWith("/document", StringComparison.Ordinal))
                {
                    string id = path.Substring(engine + "/engine-api/apps/".Length).Split('/')[0];
                    tenant.ListMediaInDocument(Uri.UnescapeDataString(id));
                }

                await next(context);
            });
        }

        /// <summary>
        /// Maps the REST API on the tenant port.
        /// </summary>
        public static void Map(WebApplication app, int port)
        {
            RouteGroupBuilder api = app.MapGroup("/api/v1");
            api.RequireHost("*:" + port);
            MapApps(api);
            MapMedia(api);
            MapLists(api);
        }

        private static void MapApps(RouteGroupBuilder api)
        {
            api.MapGet("/apps", (HttpContext context, TenantStore tenant) => Page(context, tenant.AllApps()));

            api.MapGet("/apps/{id}", (string id, TenantStore tenant) => Found(tenant.App(id), "app"));

            api.MapPost("/apps", async (HttpContext context, TenantStore tenant) =>
            {
                JsonObject attributes = (await Body(context))["attributes"] as JsonObject ?? new JsonObject();
                string name = (string)attributes["name"];
                string spaceId = (string)attributes["spaceId"];
                if (string.IsNullOrEmpty(name))
                {
                    return Error(StatusCodes.Status400BadRequest, "attributes.name is required");
                }

                if (!string.IsNullOrEmpty(spaceId) && tenant.Find("spaces", spaceId) == null)
                {
                    return Error(StatusCodes.Status404NotFound, "space not found");
                }

                string id = tenant.CreateApp(name, User(context), spaceId);
                return Results.Json(tenant.App(id), statusCode: StatusCodes.Status201Created);
            });

            api.MapPost("/apps/{id}/copy", async (string id, HttpContext context, TenantStore tenant) =>
            {
                JsonObject source = tenant.App(id);
                if (source == null)
                {
                    return Error(StatusCodes.Status404NotFound, "app not found");
                }

                JsonObject attributes = (await Body(context))["attributes"] as JsonObject ?? new JsonObject();
                string name = (string)attributes["name"] ?? (string)source["attributes"]["name"];
                string copy = tenant.CreateApp(name, User(context), (string)attributes["spaceId"], id);
                return Results.Json(tenant.App(copy), statusCode: StatusCodes.Status201Created);
            });

            api.MapPut("/apps/{id}/owner", async (string id, HttpContext context, TenantStore tenant) =>
            {
                JsonObject app = tenant.App(id);
                string ownerId = (string)(await Body(context))["ownerId"];
                if (app == null || tenant.Find("users", ownerId) == null)
                {
                    return Error(StatusCodes.Status404NotFound, app == null ? "app not found" : "user not found");
                }

                if ((string)app["attributes"]["ownerId"] != (string)User(context)["id"] && !IsAdmin(User(context)))
                {
                    return Error(StatusCodes.Status403Forbidden, "only the owner or a tenant admin can change the owner");
                }

                tenant.SetApp(id, "ownerId", ownerId);
                return Results.Json(tenant.App(id));
            });

            api.MapPut("/apps/{id}/space", async (string id, HttpContext context, TenantStore tenant) =>
            {
                string spaceId = (string)(await Body(context))["spaceId"];
                if (tenant.App(id) == null || tenant.Find("spaces", spaceId) == null)
                {
                    return Error(StatusCodes.Status404NotFound, tenant.App(id) == null ? "app not found" : "space not found");
                }

                tenant.SetApp(id, "spaceId", spaceId);
                return Results.Json(tenant.App(id));
            });

            api.MapPost("/apps/{id}/publish", async (string id, HttpContext context, TenantStore tenant) =>
            {
                JsonObject body = await Body(context);
                JsonObject source = tenant.App(id);
                JsonObject space = tenant.Find("spaces", (string)body["spaceId"]);
                if (source == null || space == null)
                {
                    return Error(StatusCodes.Status404NotFound, source == null ? "app not found" : "space not found");
                }

                if ((string)space["type"] != "managed" || (bool)source["attributes"]["published"])
                {
                    return Error(StatusCodes.Status400BadRequest, "only an unpublished app is published, and only into a managed space");
                }

                string name = (string)body["attributes"]?["name"] ?? (string)source["attributes"]["name"];
                string published = tenant.CreateApp(name, User(context), (string)space["id"], id, TenantStore.Now());
                ApproveSheets(tenant, published);
                return Results.Json(tenant.App(published), statusCode: StatusCodes.Status201Created);
            });

            api.MapPut("/apps/{id}/publish", async (string id, HttpContext context, TenantStore tenant) =>
            {
                JsonObject body = await Body(context);
                string targetId = (string)body["targetId"];
                JsonObject target = tenant.App(targetId);
                if (tenant.App(id) == null || target == null)
                {
                    return Error(StatusCodes.Status404NotFound, target == null ? "target app not found" : "app not found");
                }

                if (!(bool)target["attributes"]["published"])
                {
                    return Error(StatusCodes.Status400BadRequest, "the target is not a published app");
                }

                tenant.ReplaceApp(id, targetId, (string)body["attributes"]?["name"]);
                tenant.SetApp(targetId, "publishTime", TenantStore.Now());
                ApproveSheets(tenant, targetId);
                return Results.Json(tenant.App(targetId));
            });

            api.MapDelete("/apps/{id}", (string id, HttpContext context, TenantStore tenant) =>
            {
                JsonObject app = tenant.App(id);
                if (app == null)
                {
                    return Error(StatusCodes.Status404NotFound, "app not found");
                }

                if ((string)app["attributes"]["ownerId"] != (string)User(context)["id"])
                {
                    return Error(StatusCodes.Status403Forbidden, "only the owner can delete the app");
                }

                tenant.DeleteApp(id);
                return Results.NoContent();
            });

            api.MapPost("/apps/{id}/objects/{objectId}/actions/change-owner", async (string id, string objectId, HttpContext context, TenantStore tenant) =>
            {
                string ownerId = (string)(await Body(context))["ownerId"];
                JsonObject document = tenant.App(id) == null ? null : tenant.Apps.Read(id);
                JsonObject node = document == null ? null : Nodes(document["objects"]).FirstOrDefault(x => (string)x["qProperty"]?["qInfo"]?["qId"] == objectId);
                if (node == null || tenant.Find("users", ownerId) == null)
                {
                    return Error(StatusCodes.Status404NotFound, node == null ? "object not found" : "user not found");
                }

                JsonObject meta = node["qMeta"] as JsonObject ?? new JsonObject();
                meta["owner"] = new JsonObject { ["userDirectory"] = "", ["userId"] = ownerId };
                meta["ownerId"] = ownerId;
                node["qMeta"] = meta;
                tenant.Apps.Save(id, document);
                return Results.Json(new JsonObject { ["objectId"] = objectId, ["ownerId"] = ownerId });
            });
        }

        private static void MapMedia(RouteGroupBuilder api)
        {
            api.MapGet("/apps/{id}/media/files/{**path}", (string id, string path, TenantStore tenant) =>
            {
                string file = tenant.App(id) == null ? null : tenant.MediaFile(id, path);
                if (file == null || !File.Exists(file))
                {
                    return Error(StatusCodes.Status404NotFound, "file not found");
                }

                string type = Path.GetExtension(file).ToLowerInvariant() switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".png" => "image/png",
                    _ => "application/octet-stream"
                };
                return Results.File(File.ReadAllBytes(file), type);
            });

            api.MapPut("/apps/{id}/media/files/{**path}", async (string id, string path, HttpContext context, TenantStore tenant) =>
            {
                string file = tenant.App(id) == null ? null : tenant.MediaFile(id, path);
                if (file == null)
                {
                    return Error(StatusCodes.Status404NotFound, "app not found");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var stream = File.Create(file))
                {
                    await context.Request.Body.CopyToAsync(stream);
                }

                return Results.Json(new JsonObject { ["name"] = Path.GetFileName(file), ["path"] = path }, statusCode: StatusCodes.Status201Created);
            });

            api.MapDelete("/apps/{id}/media/files/{**path}", (string id, string path, TenantStore tenant) =>
            {
                string file = tenant.App(id) == null ? null : tenant.MediaFile(id, path);
                if (file == null || !File.Exists(file))
                {
                    return Error(StatusCodes.Status404NotFound, "file not found");
                }

                File.Delete(file);
                return Results.NoContent();
            });
        }

        private static void MapLists(RouteGroupBuilder api)
        {
            api.MapGet("/items", (HttpContext context, TenantStore tenant) => Page(context, tenant.AllApps().Select(x => Item(tenant, x)).ToList()));

            api.MapGet("/users", (HttpContext context, TenantStore tenant) => Page(context, tenant.All("users")));

            api.MapGet("/users/me", (HttpContext context) =>
            {
                context.Response.Headers.Location = Absolute(context, "/api/v1/users/" + (string)User(context)["id"]);
                return Results.StatusCode(StatusCodes.Status302Found);
            });

            api.MapGet("/users/{id}", (string id, TenantStore tenant) => Found(tenant.Find("users", id), "user"));

            api.MapGet("/spaces", (HttpContext context, TenantStore tenant) => Page(context, tenant.All("spaces")));

            api.MapGet("/spaces/{id}", (string id, TenantStore tenant) => Found(tenant.Find("spaces", id), "space"));

            api.MapPost("/spaces", async (HttpContext context, TenantStore tenant) =>
            {
                JsonObject body = await Body(context);
                string name = (string)body["name"];
                string type = (string)body["type"];
                if (string.IsNullOrEmpty(name) || !new[] { "shared", "managed", "data" }.Contains(type))
                {
                    return Error(StatusCodes.Status400BadRequest, "name and type (shared, managed or data) are required");
                }

                if (tenant.All("spaces").Any(x => (string)x["name"] == name))
                {
                    return Error(StatusCodes.Status409Conflict, "a space with this name exists");
                }

                JsonObject space = tenant.Add("spaces", new JsonObject
                {
                    ["name"] = name,
                    ["type"] = type,
                    ["description"] = (string)body["description"] ?? "",
                    ["ownerId"] = User(context)["id"]?.DeepClone(),
                    ["tenantId"] = TenantStore.TenantId
                });
                return Results.Json(space, statusCode: StatusCodes.Status201Created);
            });

            api.MapGet("/extensions", (HttpContext context, TenantStore tenant) => Page(context, tenant.All("extensions")));

            api.MapPost("/extensions", async (HttpContext context, TenantStore tenant) => await AddExtension(context, tenant));

            api.MapGet("/extensions/{id}/file", (string id, TenantStore tenant) =>
            {
                string file = tenant.ExtensionFile(id);
                return tenant.Find("extensions", id) == null || !File.Exists(file)
                    ? Error(StatusCodes.Status404NotFound, "extension not found")
                    : Results.File(File.ReadAllBytes(file), "application/zip");
            });

            api.MapGet("/data-connections", (HttpContext context, TenantStore tenant) => Page(context, tenant.All("data-connections")));

            api.MapGet("/data-connections/{id}", (string id, TenantStore tenant) => Found(tenant.Find("data-connections", id), "data connection"));

            api.MapPost("/data-connections", async (HttpContext context, TenantStore tenant) =>
            {
                JsonObject body = await Body(context);
                string name = (string)body["qName"];
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty((string)body["qConnectStatement"]))
                {
                    return Error(StatusCodes.Status400BadRequest, "qName and qConnectStatement are required");
                }

                if (tenant.All("data-connections").Any(x => (string)x["qName"] == name))
                {
                    return Error(StatusCodes.Status409Conflict, "a data connection with this name exists");
                }

                body.Remove("id");
                body["tenant"] = TenantStore.TenantId;
                body["user"] = User(context)["id"]?.DeepClone();
                return Results.Json(tenant.Add("data-connections", body), statusCode: StatusCodes.Status201Created);
            });

            api.MapDelete("/data-connections/{id}", (string id, TenantStore tenant) =>
                tenant.Remove("data-connections", id) ? Results.NoContent() : Error(StatusCodes.Status404NotFound, "data connection not found"));

            api.MapGet("/reloads", (HttpContext context, TenantStore tenant) => Page(context, tenant.All("reloads")));

            api.MapGet("/reloads/{id}", (string id, TenantStore tenant) => Found(tenant.Find("reloads", id), "reload"));

            // Here a reload is stored straight away as SUCCEEDED with an empty log, and its only
            // effect is to stamp lastReloadTime on the document. No load script runs. The tenant
            // this stands in for queues a new reload, runs the app's load script, and changes the
            // reload's status as it goes.
            api.MapPost("/reloads", async (HttpContext context, TenantStore tenant) =>
            {
                JsonObject body = await Body(context);
                string appId = (string)body["appId"];
                JsonObject document = tenant.App(appId) == null ? null : tenant.Apps.Read(appId);
                if (document == null)
                {
                    return Error(StatusCodes.Status404NotFound, "app not found");
                }

                string now = TenantStore.Now();
                document["lastReloadTime"] = now;
                tenant.Apps.Save(appId, document);
                JsonObject reload = tenant.Add("reloads", new JsonObject
                {
                    ["appId"] = appId,
                    ["tenantId"] = TenantStore.TenantId,
                    ["userId"] = User(context)["id"]?.DeepClone(),
                    ["type"] = "hub",
                    ["status"] = "SUCCEEDED",
                    ["partial"] = (bool?)body["partial"] ?? false,
                    ["creationTime"] = now,
                    ["startTime"] = now,
                    ["endTime"] = now,
                    ["log"] = ""
                });
                return Results.Json(reload, statusCode: StatusCodes.Status201Created);
            });
        }

        /// <summary>
        /// Stores an uploaded extension zip; its name, type, version, author and description come
        /// from the .qext file inside.
        /// </summary>
        private static async Task<IResult> AddExtension(HttpContext context, TenantStore tenant)
        {
            // This reads the raw request body as the zip itself. The tenant's extensions endpoint
            // instead takes a multipart form with the zip in a file part.
            var upload = new MemoryStream();
            await context.Request.Body.CopyToAsync(upload);
            JsonObject qext;
            string qextName;
            try
            {
                using var zip = new ZipArchive(new MemoryStream(upload.ToArray()), ZipArchiveMode.Read);
                ZipArchiveEntry entry = zip.Entries.First(x => x.Name.EndsWith(".qext", StringComparison.OrdinalIgnoreCase));
                using var reader = new StreamReader(entry.Open());
                qext = JsonNode.Parse(reader.ReadToEnd()).AsObject();
                qextName = Path.GetFileNameWithoutExtension(entry.Name);
            }
            catch (Exception e) when (e is InvalidDataException || e is InvalidOperationException || e is JsonException)
            {
                return Error(StatusCodes.Status400BadRequest, "a zip with a .qext file is required");
            }

            if (tenant.All("extensions").Any(x => (string)x["name"] == qextName))
            {
                return Error(StatusCodes.Status409Conflict, "an extension with this name exists");
            }

            JsonObject extension = tenant.Add("extensions", new JsonObject
            {
                ["name"] = qextName,
                ["type"] = (string)qext["type"] ?? "visualization",
                ["version"] = (string)qext["version"] ?? "",
                ["author"] = (string)qext["author"] ?? "",
                ["description"] = (string)qext["description"] ?? "",
                ["qextFilename"] = qextName,
                ["qextVersion"] = (string)qext["version"] ?? "",
                ["keywords"] = "",
                ["tags"] = new JsonArray(),
                ["bundled"] = false,
                ["supernova"] = false,
                ["tenantId"] = TenantStore.TenantId,
                ["userId"] = User(context)["id"]?.DeepClone(),
                ["file"] = new JsonObject { ["contentType"] = "application/zip" }
            });
            extension["updateAt"] = extension["updatedAt"]?.DeepClone();
            await File.WriteAllBytesAsync(tenant.ExtensionFile((string)extension["id"]), upload.ToArray());
            return Results.Json(extension, statusCode: StatusCodes.Status201Created);
        }

        /// <summary>
        /// The item of an app, as the items list shows it.
        /// </summary>
        private static JsonObject Item(TenantStore tenant, JsonObject app)
        {
            JsonObject attributes = (JsonObject)app["attributes"];
            string id = (string)attributes["id"];
            return new JsonObject
            {
                ["id"] = id + "-item",
                ["name"] = attributes["name"]?.DeepClone(),
                ["description"] = attributes["description"]?.DeepClone(),
                ["thumbnailId"] = "",
                ["resourceAttributes"] = attributes.DeepClone(),
                ["resourceCustomAttributes"] = null,
                ["resourceUpdatedAt"] = attributes["modifiedDate"]?.DeepClone(),
                ["resourceType"] = "app",
                ["resourceId"] = id,
                ["resourceCreatedAt"] = attributes["createdDate"]?.DeepClone(),
                ["createdAt"] = attributes["createdDate"]?.DeepClone(),
                ["updatedAt"] = attributes["modifiedDate"]?.DeepClone(),
                ["creatorId"] = attributes["ownerId"]?.DeepClone(),
                ["updaterId"] = attributes["ownerId"]?.DeepClone(),
                ["tenantId"] = TenantStore.TenantId,
                ["isFavorited"] = false,
                ["ownerId"] = attributes["ownerId"]?.DeepClone(),
                ["spaceId"] = attributes["spaceId"]?.DeepClone(),
                ["resourceSize"] = new JsonObject
                {
                    ["appFile"] = tenant.Apps.Identifier(id)?["fileSize"]?.DeepClone() ?? 0,
                    ["appMemory"] = 0
                }
            };
        }

        /// <summary>
        /// Marks the sheets of a published app published and approved, as publishing does.
        /// </summary>
        private static void ApproveSheets(TenantStore tenant, string appId)
        {
            JsonObject document = tenant.Apps.Read(appId);
            foreach (JsonObject node in Nodes(document["objects"]).Where(x => (string)x["qProperty"]?["qInfo"]?["qType"] == "sheet"))
            {
                JsonObject meta = node["qMeta"] as JsonObject ?? new JsonObject();
                meta["published"] = true;
                meta["approved"] = true;
                node["qMeta"] = meta;
            }

            tenant.Apps.Save(appId, document);
        }

        private static IEnumerable<JsonObject> Nodes(JsonNode objects)
        {
            return (objects as JsonArray ?? new JsonArray()).OfType<JsonObject>();
        }

        /// <summary>
        /// One page of a list: ?next=&lt;offset&gt;&amp;limit=&lt;n&gt;.
        /// </summary>
        private static IResult Page(HttpContext context, List<JsonObject> records)
        {
            int offset = int.TryParse(context.Request.Query["next"], out int next) ? Math.Max(0, next) : 0;
            int limit = int.TryParse(context.Request.Query["limit"], out int asked) && asked > 0 ? asked : PageSize;
            string self = Absolute(context, context.Request.Path.Value);
            var links = new JsonObject { ["self"] = new JsonObject { ["href"] = self + context.Request.QueryString } };
            if (offset + limit < records.Count)
            {
                links["next"] = new JsonObject { ["href"] = $"{self}?next={offset + limit}&limit={limit}" };
            }

            return Results.Json(new JsonObject
            {
                ["data"] = new JsonArray(records.Skip(offset).Take(limit).Select(x => (JsonNode)x.DeepClone()).ToArray()),
                ["links"] = links
            });
        }

        private static IResult Found(JsonObject record, string what)
        {
            return record == null ? Error(StatusCodes.Status404NotFound, what + " not found") : Results.Json(record);
        }

        private static IResult Error(int status, string title)
        {
            return Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["status"] = status, ["title"] = title }) }, statusCode: status);
        }

        private static bool IsAdmin(JsonObject user)
        {
            return (user["roles"] as JsonArray ?? new JsonArray()).Any(x => (string)x == "TenantAdmin");
        }

        private static JsonObject User(HttpContext context)
        {
            return (JsonObject)context.Items[UserItem];
        }

        private static string Absolute(HttpContext context, string path)
        {
            return $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}{path}";
        }

        /// <summary>
        /// The JSON object of the request body; an empty object for an empty or other body.
        /// </summary>
        private static async Task<JsonObject> Body(HttpContext context)
        {
            string text = await new StreamReader(context.Request.Body).ReadToEndAsync();
            try
            {
                return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                return new JsonObject();
            }
        }
    }
}
