// Stands in for the analytics server: the repository's general endpoints (about, cache, users, streams).
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    /// <summary>
    /// qrs/about, qrs/internal/management/cache, qrs/user (and /full), qrs/stream (and /full) GET,
    /// qrs/stream POST { name }.
    /// </summary>
    public static class RepositoryEndpoints
    {
        /// <summary>
        /// Maps the endpoints.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapGet("/qrs/about", () => Results.Json(new JsonObject
            {
                ["buildVersion"] = "stand-in",
                ["buildDate"] = DateTime.UtcNow.ToString("o"),
                ["databaseProvider"] = "files",
                ["nodeType"] = 1,
                ["sharedPersistence"] = false,
                ["requiresBootstrap"] = false,
                ["singleNodeOnly"] = true,
                ["schemaPath"] = "About"
            }));

            app.MapGet("/qrs/internal/management/cache", () => Results.Json(new JsonObject { ["cleared"] = true }));

            // Plain and /full lists give the same full records here, while the server's plain list
            // gives condensed ones.
            app.MapGet("/qrs/user", (string filter, UserStore users) => FilteredList(users.Users(), filter));
            app.MapGet("/qrs/user/full", (string filter, UserStore users) => FilteredList(users.Users(), filter));

            app.MapGet("/qrs/stream", (string filter, AppStore store) => FilteredList(store.Streams().Select(ToRepository), filter));
            app.MapGet("/qrs/stream/full", (string filter, AppStore store) => FilteredList(store.Streams().Select(ToRepository), filter));

            app.MapPost("/qrs/stream", async (HttpContext context, AppStore store) =>
            {
                string name = (string)(await Repository.ReadJson(context))?["name"];
                if (string.IsNullOrEmpty(name))
                {
                    return Results.BadRequest("name is required");
                }

                return Results.Json(ToRepository(store.AddStream(name)), statusCode: StatusCodes.Status201Created);
            });
        }

        /// <summary>
        /// The items that match a repository filter, or 400 for a filter that cannot be read.
        /// </summary>
        public static IResult FilteredList(System.Collections.Generic.IEnumerable<JsonObject> items, string filter)
        {
            try
            {
                return Results.Json(QrsFilter.Apply(items, filter).ToList());
            }
            catch (ArgumentException e)
            {
                return Results.BadRequest(e.Message);
            }
        }

        private static JsonObject ToRepository(JsonObject stream)
        {
            return new JsonObject { ["id"] = stream["id"]?.DeepClone(), ["name"] = stream["name"]?.DeepClone(), ["privileges"] = null, ["schemaPath"] = "Stream" };
        }
    }
}
