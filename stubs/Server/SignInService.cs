// Stands in for the sign-in service the sign-in proxy trusts: authorization codes and tokens, on its own http port.
using System;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

namespace StandIn.Server
{
    /// <summary>
    /// On --signin-port, below any tenant path: GET .../oauth2/v2.0/authorize?client_id=&amp;
    /// response_type=code&amp;redirect_uri=&amp;state= signs the --signin-user in (there is no page
    /// to fill in) and sends the browser back to redirect_uri with ?code=&amp;state=; POST
    /// .../oauth2/v2.0/token (a form, values trimmed of the line breaks the module leaves in them)
    /// trades grant_type=authorization_code (code, client_id, the same redirect_uri) or
    /// grant_type=refresh_token (refresh_token, client_id) for { access_token, refresh_token,
    /// expires_in }, or answers 400 { error, error_description }.
    /// </summary>
    public static class SignInService
    {
        /// <summary>
        /// The client id of the sign-in proxy's registration.
        /// </summary>
        public const string ClientId = "qops-proxy";

        /// <summary>
        /// The authorize address (the sign-in service being on port 80, which the module expects).
        /// </summary>
        public static string AuthorizeUrl(ServerOptions options)
        {
            return $"http://localhost{(options.SignInPort == 80 ? "" : ":" + options.SignInPort)}/qops/oauth2/v2.0/authorize?client_id={ClientId}";
        }

        /// <summary>
        /// Serves the service on its port. Call before UseRouting.
        /// </summary>
        public static void Use(WebApplication app, ServerOptions options)
        {
            if (options.SignInPort == 0)
            {
                return;
            }

            SignInStore store = app.Services.GetRequiredService<SignInStore>();
            app.Use(async (context, next) =>
            {
                if (context.Connection.LocalPort != options.SignInPort)
                {
                    await next(context);
                    return;
                }

                string path = context.Request.Path.Value ?? "";
                if (HttpMethods.IsGet(context.Request.Method) && path.EndsWith("/oauth2/v2.0/authorize", StringComparison.OrdinalIgnoreCase))
                {
                    IQueryCollection query = context.Request.Query;
                    string redirectUri = query["redirect_uri"].ToString();
                    if (query["client_id"] != ClientId || query["response_type"] != "code"
                        || !Uri.TryCreate(redirectUri, UriKind.Absolute, out Uri redirect) || !redirect.IsLoopback)
                    {
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                        await context.Response.WriteAsync($"client_id must be {ClientId}, response_type code and redirect_uri a loopback address");
                        return;
                    }

                    string code = store.NewCode(ClientId, redirectUri, options.SignInUser);
                    context.Response.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(query["state"].ToString()));
                    return;
                }

                if (HttpMethods.IsPost(context.Request.Method) && path.EndsWith("/oauth2/v2.0/token", StringComparison.OrdinalIgnoreCase) && context.Request.HasFormContentType)
                {
                    IFormCollection form = await context.Request.ReadFormAsync();
                    string Value(string name) => form.TryGetValue(name, out StringValues value) ? value.ToString().Trim() : "";
                    string clientId = Value("client_id");
                    string user = null;
                    if (Value("grant_type") == "authorization_code")
                    {
                        user = store.TakeCode(Value("code"), clientId, Value("redirect_uri"));
                    }
                    else if (Value("grant_type") == "refresh_token")
                    {
                        user = store.RefreshUser(Value("refresh_token"), clientId);
                    }

                    if (user == null)
                    {
                        await Results.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "The code or refresh token is not valid for this client and redirect address" },
                            statusCode: StatusCodes.Status400BadRequest).ExecuteAsync(context);
                        return;
                    }

                    (string access, string refresh) = store.NewTokens(clientId, user);
                    await Results.Json(new JsonObject
                    {
                        ["token_type"] = "Bearer",
                        ["scope"] = Value("scope"),
                        ["expires_in"] = SignInStore.AccessSeconds,
                        ["access_token"] = access,
                        ["refresh_token"] = refresh
                    }).ExecuteAsync(context);
                    return;
                }

                context.Response.StatusCode = StatusCodes.Status404NotFound;
            });
        }
    }
}
