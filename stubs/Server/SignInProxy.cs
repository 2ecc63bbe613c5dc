// Stands in for the sign-in proxy in front of the analytics server: its login link, its licence lease and the X-Qops-Authorization login, on its own port.
using System;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace StandIn.Server
{
    /// <summary>
    /// On --signin-proxy-port: GET api/proxy-administration/login-link answers { success, message:
    /// the sign-in service's authorize address }; every other request needs X-Qops-Authorization
    /// with a live access token of the sign-in service (401 otherwise) and reaches the repository
    /// (qrs/...), the sessions (qps/...) and the engine (engine/...) as the token's user. POST
    /// api/proxy-administration/lease-licence asks the licence server, which always refuses: {
    /// success: false, message }.
    /// </summary>
    public static class SignInProxy
    {
        /// <summary>
        /// Serves the proxy's own calls and the login check on its port. Call before
        /// EngineEndpoints.UsePrefixedPaths.
        /// </summary>
        public static void Use(WebApplication app, ServerOptions options)
        {
            if (options.SignInProxyPort == 0)
            {
                return;
            }

            SignInStore store = app.Services.GetRequiredService<SignInStore>();
            app.Use(async (context, next) =>
            {
                if (context.Connection.LocalPort != options.SignInProxyPort)
                {
                    await next(context);
                    return;
                }

                string path = context.Request.Path.Value ?? "";
                if (path.Equals("/api/proxy-administration/login-link", StringComparison.OrdinalIgnoreCase))
                {
                    await Results.Json(options.SignInPort == 0
                        ? new JsonObject { ["success"] = false, ["message"] = "No sign-in service is set up" }
                        : new JsonObject { ["success"] = true, ["message"] = SignInService.AuthorizeUrl(options) }).ExecuteAsync(context);
                    return;
                }

                string user = store.AccessUser(context.Request.Headers["X-Qops-Authorization"].ToString());
                if (user == null)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsync("Unauthorized: X-Qops-Authorization needs a valid access token");
                    return;
                }

                if (path.Equals("/api/proxy-administration/lease-licence", StringComparison.OrdinalIgnoreCase))
                {
                    await Results.Json(new JsonObject { ["success"] = false, ["message"] = "The licence server refuses: no licence key can be leased" }).ExecuteAsync(context);
                    return;
                }

                string[] parts = user.Split('\\', 2);
                app.Services.GetRequiredService<UserStore>().Ensure(parts[0], parts[1]);
                VirtualProxy.ActAs(context, parts[0], parts[1]);
                await next(context);
            });
        }
    }
}
