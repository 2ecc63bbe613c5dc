// Stands in for the analytics server: who a repository or proxy request is made for.
using System;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    /// <summary>
    /// The user of the X-Qlik-User header ("UserDirectory=D;UserId=U"), which the certificate
    /// login sends with each repository and proxy request.
    /// </summary>
    public static class QlikUser
    {
        /// <summary>
        /// The header's directory and user id; nulls when the header is absent or incomplete.
        /// </summary>
        public static (string UserDirectory, string UserId) Parse(string header)
        {
            string userDirectory = null;
            string userId = null;
            foreach (string part in (header ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] pair = part.Split('=', 2, StringSplitOptions.TrimEntries);
                if (pair.Length == 2 && pair[0].Equals("UserDirectory", StringComparison.OrdinalIgnoreCase))
                {
                    userDirectory = pair[1];
                }
                else if (pair.Length == 2 && pair[0].Equals("UserId", StringComparison.OrdinalIgnoreCase))
                {
                    userId = pair[1];
                }
            }

            return userDirectory == null || userId == null ? (null, null) : (userDirectory, userId);
        }

        /// <summary>
        /// The full user record of the request (added to the users when new), or null when the
        /// request names no user.
        /// </summary>
        public static JsonObject Current(HttpContext context)
        {
            (string userDirectory, string userId) = Parse(context.Request.Headers["X-Qlik-User"].ToString());
            if (userId == null)
            {
                return null;
            }

            var users = (UserStore)context.RequestServices.GetService(typeof(UserStore));
            return users.Ensure(userDirectory, userId);
        }

        /// <summary>
        /// The owner reference kept in an app document ({ id, userDirectory, userId }).
        /// </summary>
        public static JsonObject Reference(JsonObject user)
        {
            return user == null ? null : new JsonObject
            {
                ["id"] = user["id"]?.DeepClone(),
                ["userDirectory"] = user["userDirectory"]?.DeepClone(),
                ["userId"] = user["userId"]?.DeepClone()
            };
        }
    }
}
