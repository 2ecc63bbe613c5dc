// Stands in for the analytics server: a virtual proxy with the JWT login, under its prefix, on its own port.
using System;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace StandIn.Server
{
    /// <summary>
    /// On --jwt-port every request goes to /&lt;prefix&gt;/... and reaches the same repository,
    /// proxy and engine endpoints with the prefix taken off. A request carrying the session
    /// cookie X-Qlik-Session-&lt;prefix&gt; of a live session is made as the session's user; else
    /// one with "Authorization: Bearer &lt;token&gt;" for the token the server was started with
    /// opens a session for the token's user and answers with its cookie in Set-Cookie; anything
    /// else is refused with 401.
    /// </summary>
    public static class VirtualProxy
    {
        /// <summary>
        /// The login check of the virtual proxy's port. Call before EngineEndpoints.UsePrefixedPaths.
        /// </summary>
        public static void Use(WebApplication app, ServerOptions options)
        {
            if (options.JwtPort == 0)
            {
                return;
            }

            UserStore users = app.Services.GetRequiredService<UserStore>();
            var prefix = new PathString("/" + options.JwtPrefix.Trim('/'));
            string cookieName = "X-Qlik-Session-" + options.JwtPrefix.Trim('/');
            app.Use(async (context, next) =>
            {
                if (context.Connection.LocalPort != options.JwtPort)
                {
                    await next(context);
                    return;
                }

                if (!context.Request.Path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase, out PathString rest))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    await context.Response.WriteAsync($"No virtual proxy serves this path; its prefix is {prefix}");
                    return;
                }

                context.Request.PathBase = context.Request.PathBase.Add(prefix);
                context.Request.Path = rest;

                string sessionId = context.Request.Cookies[cookieName];
                JsonObject session = string.IsNullOrEmpty(sessionId) ? null
                    : users.Sessions().Find(x => string.Equals((string)x["SessionId"], sessionId, StringComparison.OrdinalIgnoreCase));
                if (session == null)
                {
                    string header = context.Request.Headers.Authorization.ToString();
                    if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || header.Substring(7).Trim() != options.JwtToken)
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        await context.Response.WriteAsync("Unauthorized: no valid session cookie and no valid JWT");
                        return;
                    }

                    string[] user = options.JwtUser.Split('\\', 2);
                    users.Ensure(user[0], user[1]);
                    session = new JsonObject
                    {
                        ["UserDirectory"] = user[0],
                        ["UserId"] = user[1],
                        ["Attributes"] = new JsonArray(),
                        ["SessionId"] = Repository.NewId()
                    };
                    users.AddSession(session);
                    context.Response.Headers.Append("Set-Cookie", $"{cookieName}={session["SessionId"]}; Path={prefix}; HttpOnly; Secure");
                }

                ActAs(context, (string)session["UserDirectory"], (string)session["UserId"]);
                await next(context);
            });
        }

        /// <summary>
        /// Makes the request, on to the repository, proxy and engine endpoints, as this user.
        /// </summary>
        public static void ActAs(HttpContext context, string userDirectory, string userId)
        {
            context.Request.Headers["X-Qlik-User"] = $"UserDirectory={userDirectory};UserId={userId}";
            context.Request.Headers["X-Engine-User"] = $"UserDirectory={userDirectory}; UserId={userId}";
        }
    }
}
