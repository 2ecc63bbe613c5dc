// Stands in for the analytics server: the repository's writes of reload tasks.
using System;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    /// <summary>
    /// POST qrs/reloadtask (a task of an app of the store, with its tags and custom properties),
    /// PUT and DELETE qrs/reloadtask/{id}.
    /// </summary>
    public static class RepositoryReloadTaskWriteEndpoints
    {
        /// <summary>
        /// Maps the endpoints.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapPost("/qrs/reloadtask", async (HttpContext context, AppStore apps, ReloadTaskStore tasks) =>
            {
                if (!(await Repository.ReadJson(context) is JsonObject body) || string.IsNullOrEmpty((string)body["name"]))
                {
                    return Results.BadRequest("A task with a name is required");
                }

                string error = Check(context, body, apps, null);
                if (error != null)
                {
                    return Results.BadRequest(error);
                }

                JsonObject task = tasks.Add((string)body["name"], (string)body["app"]["id"], (bool?)body["isManuallyTriggered"] ?? false, body);
                return Results.Json(RepositoryReloadEndpoints.ToRepository(task, apps), statusCode: StatusCodes.Status201Created);
            });

            app.MapPut("/qrs/reloadtask/{id:guid}", async (string id, HttpContext context, AppStore apps, ReloadTaskStore tasks) =>
            {
                if (tasks.Get(id) == null)
                {
                    return Results.NotFound();
                }

                if (!(await Repository.ReadJson(context) is JsonObject body))
                {
                    return Results.BadRequest("A task is required");
                }

                string error = Check(context, body, apps, tasks.Get(id));
                if (error != null)
                {
                    return Results.BadRequest(error);
                }

                tasks.Put(id, body);
                return Results.Json(RepositoryReloadEndpoints.ToRepository(tasks.Get(id), apps));
            });

            app.MapDelete("/qrs/reloadtask/{id:guid}", (string id, ReloadTaskStore tasks) =>
                tasks.Delete(id) ? Results.NoContent() : Results.NotFound());
        }

        /// <summary>
        /// Null when the task's app exists and its tags and custom properties resolve (they are
        /// then kept as the repository keeps them); else the error. existing is the task a PUT
        /// changes.
        /// </summary>
        private static string Check(HttpContext context, JsonObject body, AppStore apps, JsonObject existing)
        {
            string appId = (string)body["app"]?["id"];
            if (string.IsNullOrEmpty(appId) || apps.Read(appId) == null)
            {
                return "App " + appId + " not found";
            }

            body["app"] = new JsonObject { ["id"] = appId };
            return RepositoryItemWriteEndpoints.Prepare(context, body, existing);
        }
    }
}
