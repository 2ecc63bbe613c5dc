// Stands in for the sign-in service: the codes and tokens it has given, kept in the data folder.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace StandIn.Server
{
    /// <summary>
    /// &lt;data&gt;/signin.json: { codes: [{ code, clientId, redirectUri, user }], access: [{ token,
    /// user, expires }], refresh: [{ token, clientId, user }] }. A code is taken once; an access
    /// token lives an hour; a refresh token lives on.
    /// </summary>
    public sealed class SignInStore
    {
        /// <summary>
        /// How long an access token lives, in seconds.
        /// </summary>
        public const int AccessSeconds = 3600;

        private readonly object _sync = new object();
        private readonly string _file;

        /// <summary>
        /// A store in the given data folder.
        /// </summary>
        public SignInStore(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            _file = Path.Combine(dataFolder, "signin.json");
        }

        /// <summary>
        /// A new code for the user, to be traded by this client with this redirect address.
        /// </summary>
        public string NewCode(string clientId, string redirectUri, string user)
        {
            string code = Guid.NewGuid().ToString("N");
            Change(state => state["codes"].AsArray().Add(new JsonObject { ["code"] = code, ["clientId"] = clientId, ["redirectUri"] = redirectUri, ["user"] = user }));
            return code;
        }

        /// <summary>
        /// Takes the code (it cannot be used again) and returns its user, or null when the code,
        /// the client or the redirect address is not the one it was given for.
        /// </summary>
        public string TakeCode(string code, string clientId, string redirectUri)
        {
            string user = null;
            Change(state =>
            {
                JsonArray codes = state["codes"].AsArray();
                JsonNode found = codes.FirstOrDefault(x => (string)x["code"] == code);
                if (found != null)
                {
                    codes.Remove(found);
                    if ((string)found["clientId"] == clientId && (string)found["redirectUri"] == redirectUri)
                    {
                        user = (string)found["user"];
                    }
                }
            });
            return user;
        }

        /// <summary>
        /// The user of a refresh token given to this client, or null.
        /// </summary>
        public string RefreshUser(string refreshToken, string clientId)
        {
            lock (_sync)
            {
                return (string)Read()["refresh"].AsArray().FirstOrDefault(x => (string)x["token"] == refreshToken && (string)x["clientId"] == clientId)?["user"];
            }
        }

        /// <summary>
        /// New access and refresh tokens for the user.
        /// </summary>
        public (string Access, string Refresh) NewTokens(string clientId, string user)
        {
            string access = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string refresh = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            Change(state =>
            {
                state["access"].AsArray().Add(new JsonObject { ["token"] = access, ["user"] = user, ["expires"] = DateTime.UtcNow.AddSeconds(AccessSeconds).ToString("o") });
                state["refresh"].AsArray().Add(new JsonObject { ["token"] = refresh, ["clientId"] = clientId, ["user"] = user });
            });
            return (access, refresh);
        }

        /// <summary>
        /// The user (DIRECTORY\user) of a live access token, or null.
        /// </summary>
        public string AccessUser(string accessToken)
        {
            lock (_sync)
            {
                JsonNode found = Read()["access"].AsArray().FirstOrDefault(x => (string)x["token"] == accessToken);
                return found != null && DateTime.Parse((string)found["expires"], null, System.Globalization.DateTimeStyles.RoundtripKind) > DateTime.UtcNow
                    ? (string)found["user"]
                    : null;
            }
        }

        private void Change(Action<JsonObject> change)
        {
            lock (_sync)
            {
                JsonObject state = Read();
                change(state);
                JsonFile.Write(_file, state);
            }
        }

        private JsonObject Read()
        {
            JsonObject state = File.Exists(_file) ? JsonNode.Parse(File.ReadAllText(_file)).AsObject() : new JsonObject();
            foreach (string list in new[] { "codes", "access", "refresh" })
            {
                state[list] ??= new JsonArray();
            }

            return state;
        }
    }
}
