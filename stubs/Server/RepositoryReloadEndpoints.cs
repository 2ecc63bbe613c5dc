// Stands in for the analytics server: the repository's reload endpoints (app reload, reload tasks, script logs).
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    /// <summary>
    /// qrs/app/{id}/reload (runs the app's manually triggered task, made when missing),
    /// qrs/reloadtask (and /full, with filter), qrs/reloadtask/{id}, qrs/reloadtask/{id}/scriptlog,
    /// qrs/download/reloadtask/{token}/{file}, qrs/task/{id}/start and /start/synchronous.
    /// Reloads run to their end before the call answers.
    /// </summary>
    public static class RepositoryReloadEndpoints
    {
        /// <summary>
        /// Maps the endpoints.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapPost("/qrs/app/{id}/reload", (string id, AppStore apps, ReloadTaskStore tasks) =>
            {
                JsonObject document = apps.Read(id);
                if (document == null)
                {
                    return Results.NotFound();
                }

                JsonObject task = tasks.ManualTaskOf(id, (string)document["name"]);
                tasks.Run((string)task["id"], apps);
                return Results.NoContent();
            });

            app.MapGet("/qrs/reloadtask", (string filter, AppStore apps, ReloadTaskStore tasks) =>
                RepositoryEndpoints.FilteredList(tasks.All().Select(x => ToRepository(x, apps)), filter));
            app.MapGet("/qrs/reloadtask/full", (string filter, AppStore apps, ReloadTaskStore tasks) =>
                RepositoryEndpoints.FilteredList(tasks.All().Select(x => ToRepository(x, apps)), filter));

            app.MapGet("/qrs/reloadtask/{id}", (string id, AppStore apps, ReloadTaskStore tasks) =>
            {
                JsonObject task = tasks.Get(id);
                return task == null ? Results.NotFound() : Results.Json(ToRepository(task, apps));
            });

            app.MapGet("/qrs/reloadtask/{id}/scriptlog", (string id, string fileReferenceId, ReloadTaskStore tasks) =>
            {
                if (tasks.Get(id) == null)
                {
                    return Results.NotFound();
                }

                // The value is the token of the download; an execution without a log gives the empty id.
                string token = tasks.Log(fileReferenceId) == null ? Guid.Empty.ToString() : fileReferenceId;
                return Results.Json(new JsonObject { ["value"] = token });
            });

            app.MapGet("/qrs/download/reloadtask/{token}/{file}", (string token, ReloadTaskStore tasks) =>
            {
                string log = tasks.Log(token);
                return log == null ? Results.NotFound() : Results.Text(log, "text/plain", Encoding.UTF8);
            });

            app.MapPost("/qrs/task/{id}/start/synchronous", (string id, AppStore apps, ReloadTaskStore tasks) => Start(id, apps, tasks));
            app.MapPost("/qrs/task/{id}/start", (string id, AppStore apps, ReloadTaskStore tasks) => Start(id, apps, tasks));
        }

        /// <summary>
        /// The repository record of a task: its app with name and stream as they are now.
        /// </summary>
        public static JsonObject ToRepository(JsonObject task, AppStore apps)
        {
            JsonObject result = task.DeepClone().AsObject();
            string appId = (string)task["app"]?["id"];
            JsonObject document = appId == null ? null : apps.Read(appId);
            result["app"] = new JsonObject
            {
                ["id"] = appId,
                ["name"] = document?["name"]?.DeepClone(),
                ["stream"] = document?["stream"] is JsonObject stream ? new JsonObject { ["id"] = stream["id"]?.DeepClone(), ["name"] = stream["name"]?.DeepClone() } : null,
                ["published"] = document?["published"]?.DeepClone() ?? false
            };
            return result;
        }

        private static IResult Start(string id, AppStore apps, ReloadTaskStore tasks)
        {
            JsonObject execution = tasks.Run(id, apps);
            return execution == null ? Results.NotFound() : Results.Json(new JsonObject { ["value"] = execution["id"]?.DeepClone() }, statusCode: StatusCodes.Status201Created);
        }
    }
}
