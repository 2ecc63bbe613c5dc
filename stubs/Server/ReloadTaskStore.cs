// Stands in for the analytics server: the reload tasks, their last execution and script logs, kept in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace StandIn.Server
{
    /// <summary>
    /// Reload tasks in &lt;data&gt;/reloadtasks.json ({ id, name, app: { id }, isManuallyTriggered,
    /// enabled, operational: { lastExecutionResult } ... }); the script log of each execution in
    /// &lt;data&gt;/scriptlogs/&lt;fileReferenceID&gt;.txt.
    /// </summary>
    public sealed class ReloadTaskStore
    {
        /// <summary>
        /// QlikStatus values the executions end in.
        /// </summary>
        public const int NeverStarted = 0, FinishedSuccess = 7, FinishedFail = 8, Error = 11;

        private readonly object _sync = new object();
        private readonly ItemStore _tasks;
        private readonly string _logsFolder;

        /// <summary>
        /// A store in the given data folder.
        /// </summary>
        public ReloadTaskStore(string dataFolder)
        {
            _tasks = new ItemStore(dataFolder, "reloadtasks");
            _logsFolder = Path.Combine(dataFolder, "scriptlogs");
            Directory.CreateDirectory(_logsFolder);
        }

        /// <summary>
        /// All tasks as stored.
        /// </summary>
        public List<JsonObject> All()
        {
            return _tasks.All();
        }

        /// <summary>
        /// The task with this id, or null.
        /// </summary>
        public JsonObject Get(string id)
        {
            return _tasks.Get(id);
        }

        /// <summary>
        /// Adds a task for an app: the given fields over a task that never ran. Returns it.
        /// </summary>
        public JsonObject Add(string name, string appId, bool manuallyTriggered, JsonObject fields = null)
        {
            var task = new JsonObject
            {
                ["name"] = name,
                ["app"] = new JsonObject { ["id"] = appId },
                ["isManuallyTriggered"] = manuallyTriggered,
                ["enabled"] = true,
                ["taskType"] = 0,
                ["maxRetries"] = 0,
                ["taskSessionTimeout"] = 1440,
                ["isPartialReload"] = false,
                ["tags"] = new JsonArray(),
                ["customProperties"] = new JsonArray(),
                ["privileges"] = null,
                ["schemaPath"] = "ReloadTask",
                ["operational"] = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["lastExecutionResult"] = Execution(NeverStarted, Repository.NoDate, Repository.NoDate, Guid.Empty.ToString()),
                    ["nextExecution"] = Repository.NoDate,
                    ["privileges"] = null
                }
            };
            foreach (KeyValuePair<string, JsonNode> field in fields ?? new JsonObject())
            {
                if (field.Key != "id" && field.Key != "operational")
                {
                    task[field.Key] = field.Value?.DeepClone();
                }
            }

            return _tasks.Add(task);
        }

        /// <summary>
        /// Deletes a task; false when there is none with this id.
        /// </summary>
        public bool Delete(string id)
        {
            return _tasks.Delete(id);
        }

        /// <summary>
        /// Replaces the fields of a task with the given ones, keeping its id and operational
        /// record; false when there is none with this id.
        /// </summary>
        public bool Put(string id, JsonObject fields)
        {
            lock (_sync)
            {
                JsonObject task = Get(id);
                if (task == null)
                {
                    return false;
                }

                foreach (KeyValuePair<string, JsonNode> field in fields)
                {
                    if (field.Key != "id" && field.Key != "operational")
                    {
                        task[field.Key] = field.Value?.DeepClone();
                    }
                }

                return _tasks.Put(id, task);
            }
        }

        /// <summary>
        /// The manually triggered task of an app, added ("Manually triggered reload of NAME") when
        /// it has none.
        /// </summary>
        public JsonObject ManualTaskOf(string appId, string appName)
        {
            lock (_sync)
            {
                JsonObject task = All().FirstOrDefault(x => (bool?)x["isManuallyTriggered"] == true
                    && string.Equals((string)x["app"]?["id"], appId, StringComparison.OrdinalIgnoreCase));
                return task ?? Add("Manually triggered reload of " + appName, appId, true);
            }
        }

        /// <summary>
        /// Runs a task: reloads its app's script and records the execution and its script log.
        /// Returns the execution result, or null when there is no such task.
        /// </summary>
        public JsonObject Run(string id, AppStore apps)
        {
            lock (_sync)
            {
                JsonObject task = Get(id);
                if (task == null)
                {
                    return null;
                }

                string start = DateTime.UtcNow.ToString("o");
                string appId = (string)task["app"]?["id"];
                (bool Success, string Log) run = (false, "The app " + appId + " of the task does not exist.\n");
                bool found = apps.Update(appId, document =>
                {
                    JsonObject copy = document.DeepClone().AsObject();
                    run = ScriptRun.Reload(copy);
                    if (run.Success)
                    {
                        foreach (KeyValuePair<string, JsonNode> property in copy.ToList())
                        {
                            document[property.Key] = property.Value?.DeepClone();
                        }
                    }
                }) != null;

                string fileReference = Guid.NewGuid().ToString();
                File.WriteAllText(Path.Combine(_logsFolder, fileReference + ".txt"), run.Log);
                int status = !found ? Error : run.Success ? FinishedSuccess : FinishedFail;
                JsonObject execution = Execution(status, start, DateTime.UtcNow.ToString("o"), fileReference);
                execution["scriptLogSize"] = run.Log.Length;
                task["operational"]["lastExecutionResult"] = execution;
                _tasks.Put(id, task);
                return execution;
            }
        }

        /// <summary>
        /// The script log of an execution, or null.
        /// </summary>
        public string Log(string fileReference)
        {
            if (!Guid.TryParse(fileReference, out Guid parsed))
            {
                return null;
            }

            string path = Path.Combine(_logsFolder, parsed + ".txt");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private static JsonObject Execution(int status, string start, string stop, string fileReference)
        {
            bool ran = fileReference != Guid.Empty.ToString();
            return new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["executingNodeName"] = ran ? "localhost" : "",
                ["status"] = status,
                ["startTime"] = start,
                ["stopTime"] = stop,
                ["duration"] = ran ? (int)(DateTime.Parse(stop).ToUniversalTime() - DateTime.Parse(start).ToUniversalTime()).TotalMilliseconds : 0,
                ["fileReferenceID"] = fileReference,
                ["scriptLogAvailable"] = ran,
                ["scriptLogLocation"] = ran ? fileReference + ".txt" : "",
                ["scriptLogSize"] = 0,
                ["details"] = new JsonArray(),
                ["privileges"] = null
            };
        }
    }
}
