// Stands in for the analytics server: the users it has seen and the proxy sessions, kept in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace StandIn.Server
{
    /// <summary>
    /// Users in &lt;data&gt;/users.json as [{ id, userId, userDirectory, name,
    /// userDirectoryConnectorName }], added the first time a request names them; proxy sessions in
    /// &lt;data&gt;/sessions.json as [{ SessionId, UserDirectory, UserId, Attributes }].
    /// </summary>
    public sealed class UserStore
    {
        private readonly object _sync = new object();
        private readonly string _usersFile;
        private readonly string _sessionsFile;

        /// <summary>
        /// A store in the given data folder.
        /// </summary>
        public UserStore(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            _usersFile = Path.Combine(dataFolder, "users.json");
            _sessionsFile = Path.Combine(dataFolder, "sessions.json");
        }

        /// <summary>
        /// All users.
        /// </summary>
        public List<JsonObject> Users()
        {
            lock (_sync)
            {
                return JsonFile.ReadArray(_usersFile);
            }
        }

        /// <summary>
        /// The user with this directory and id (without regard to case), added when new.
        /// </summary>
        public JsonObject Ensure(string userDirectory, string userId)
        {
            lock (_sync)
            {
                List<JsonObject> users = JsonFile.ReadArray(_usersFile);
                JsonObject user = users.FirstOrDefault(x => Same(x, userDirectory, userId));
                if (user == null)
                {
                    user = new JsonObject
                    {
                        ["id"] = Guid.NewGuid().ToString(),
                        ["userId"] = userId,
                        ["userDirectory"] = userDirectory,
                        ["name"] = userId,
                        ["userDirectoryConnectorName"] = userDirectory,
                        ["privileges"] = null
                    };
                    users.Add(user);
                    JsonFile.WriteArray(_usersFile, users);
                }

                return user;
            }
        }

        /// <summary>
        /// The user with this id, or null.
        /// </summary>
        public JsonObject ById(string id)
        {
            return Users().FirstOrDefault(x => string.Equals((string)x["id"], id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The full user an owner reference names: by id when it has one, else by directory and
        /// user id (added when new). Null for a null reference.
        /// </summary>
        public JsonObject Resolve(JsonNode owner)
        {
            if (!(owner is JsonObject reference))
            {
                return null;
            }

            JsonObject byId = reference["id"] == null ? null : ById((string)reference["id"]);
            return byId ?? Ensure((string)reference["userDirectory"] ?? "", (string)reference["userId"] ?? "");
        }

        /// <summary>
        /// All proxy sessions.
        /// </summary>
        public List<JsonObject> Sessions()
        {
            lock (_sync)
            {
                return JsonFile.ReadArray(_sessionsFile);
            }
        }

        /// <summary>
        /// Adds a session, replacing one with the same id.
        /// </summary>
        public void AddSession(JsonObject session)
        {
            lock (_sync)
            {
                List<JsonObject> sessions = JsonFile.ReadArray(_sessionsFile);
                sessions.RemoveAll(x => string.Equals((string)x["SessionId"], (string)session["SessionId"], StringComparison.OrdinalIgnoreCase));
                sessions.Add(session);
                JsonFile.WriteArray(_sessionsFile, sessions);
            }
        }

        /// <summary>
        /// Ends a session; false when there is none with this id.
        /// </summary>
        public bool DeleteSession(string sessionId)
        {
            lock (_sync)
            {
                List<JsonObject> sessions = JsonFile.ReadArray(_sessionsFile);
                int removed = sessions.RemoveAll(x => string.Equals((string)x["SessionId"], sessionId, StringComparison.OrdinalIgnoreCase));
                JsonFile.WriteArray(_sessionsFile, sessions);
                return removed > 0;
            }
        }

        private static bool Same(JsonObject user, string userDirectory, string userId)
        {
            return string.Equals((string)user["userDirectory"], userDirectory, StringComparison.OrdinalIgnoreCase)
                && string.Equals((string)user["userId"], userId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
