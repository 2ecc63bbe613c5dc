// Stands in for the analytics server: the engine document endpoints the engine SDK stand-in calls.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    /// <summary>
    /// Endpoints under /engine-api (also below any path prefix, such as a virtual proxy prefix):
    /// GET alive, GET apps, POST apps {name}, GET apps/{id}, GET and PUT apps/{id}/document,
    /// POST apps/{id}/publish?stream=&amp;name=.
    /// </summary>
    public static class EngineEndpoints
    {
        private const string Root = "/engine-api/";

        /// <summary>
        /// Moves whatever comes before /engine-api/ into the path base, so prefixed urls reach the
        /// same endpoints. Call before UseRouting.
        /// </summary>
        public static void UsePrefixedPaths(WebApplication app)
        {
            app.Use((context, next) =>
            {
                string path = context.Request.Path.Value ?? "";
                int index = path.IndexOf(Root, StringComparison.Ordinal);
                if (index > 0)
                {
                    context.Request.PathBase = context.Request.PathBase.Add(new PathString(path.Substring(0, index)));
                    context.Request.Path = new PathString(path.Substring(index));
                }

                return next(context);
            });
        }

        /// <summary>
        /// Maps the endpoints.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapGet(Root + "alive", (HttpContext context) => Results.Json(User(context)));

            app.MapGet(Root + "apps", (AppStore store) => Results.Json(store.List()));

            app.MapPost(Root + "apps", async (HttpContext context, AppStore store) =>
            {
                JsonNode body = await JsonNode.ParseAsync(context.Request.Body);
                string name = (string)body?["name"];
                if (string.IsNullOrEmpty(name))
                {
                    return Results.BadRequest("name is required");
                }

                return Results.Json(store.Create(name, User(context)), statusCode: StatusCodes.Status201Created);
            });

            app.MapGet(Root + "apps/{id}", (string id, AppStore store) =>
            {
                JsonObject identifier = store.Identifier(id);
                return identifier == null ? Results.NotFound() : Results.Json(identifier);
            });

            app.MapGet(Root + "apps/{id}/document", (string id, AppStore store) =>
            {
                JsonObject document = store.Read(id);
                return document == null ? Results.NotFound() : Results.Json(document);
            });

            app.MapPut(Root + "apps/{id}/document", async (string id, HttpContext context, AppStore store) =>
            {
                JsonNode body = await JsonNode.ParseAsync(context.Request.Body);
                if (!(body is JsonObject document))
                {
                    return Results.BadRequest("a JSON object is required");
                }

                return store.Save(id, document) ? Results.Json(store.Identifier(id)) : Results.NotFound();
            });

            app.MapPost(Root + "apps/{id}/publish", (string id, string stream, string name, AppStore store) =>
            {
                JsonObject document = store.Publish(id, stream, name);
                return document == null ? Results.NotFound("app or stream not found") : Results.Json(document);
            });
        }

        /// <summary>
        /// The connecting user from the X-Engine-User header ("UserDirectory=D; UserId=U");
        /// empty when the header is absent.
        /// </summary>
        public static JsonObject User(HttpContext context)
        {
            var user = new JsonObject();
            string header = context.Request.Headers["X-Engine-User"].ToString();
            foreach (string part in header.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] pair = part.Split('=', 2);
                if (pair.Length == 2 && pair[0] == "UserDirectory")
                {
                    user["userDirectory"] = pair[1];
                }
                else if (pair.Length == 2 && pair[0] == "UserId")
                {
                    user["userId"] = pair[1];
                }
            }

            return user;
        }
    }
}
