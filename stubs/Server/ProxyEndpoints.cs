// Stands in for the analytics server: the proxy's session API.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    /// <summary>
    /// qps/session POST { UserDirectory, UserId, Attributes, SessionId } (a session for the user),
    /// qps/session GET (all sessions), qps/session/{id} GET and DELETE.
    /// </summary>
    public static class ProxyEndpoints
    {
        /// <summary>
        /// Maps the endpoints.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapPost("/qps/session", async (HttpContext context, UserStore users) =>
            {
                if (!(await Repository.ReadJson(context) is JsonObject body) || string.IsNullOrEmpty((string)body["UserId"]) || string.IsNullOrEmpty((string)body["UserDirectory"]))
                {
                    return Results.BadRequest("UserDirectory and UserId are required");
                }

                users.Ensure((string)body["UserDirectory"], (string)body["UserId"]);
                var session = new JsonObject
                {
                    ["UserDirectory"] = body["UserDirectory"].DeepClone(),
                    ["UserId"] = body["UserId"].DeepClone(),
                    ["Attributes"] = body["Attributes"]?.DeepClone() ?? new JsonArray(),
                    ["SessionId"] = string.IsNullOrEmpty((string)body["SessionId"]) ? Repository.NewId() : body["SessionId"].DeepClone()
                };
                users.AddSession(session);
                return Results.Json(session, statusCode: StatusCodes.Status201Created);
            });

            app.MapGet("/qps/session", (UserStore users) => Results.Json(users.Sessions()));

            app.MapGet("/qps/session/{id}", (string id, UserStore users) =>
            {
                JsonObject session = users.Sessions().Find(x => string.Equals((string)x["SessionId"], id, System.StringComparison.OrdinalIgnoreCase));
                return session == null ? Results.NotFound() : Results.Json(session);
            });

            app.MapDelete("/qps/session/{id}", (string id, UserStore users) =>
                users.DeleteSession(id) ? Results.Json(new JsonObject { ["SessionId"] = id }) : Results.NotFound());
        }
    }
}
