// Stands in for the analytics server: what the repository endpoints share.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    /// <summary>
    /// The cross-site key check of the repository and proxy, the request body reader and the
    /// repository's "never" date.
    /// </summary>
    public static class Repository
    {
        /// <summary>
        /// The date the repository gives for a time that has not happened.
        /// </summary>
        public const string NoDate = "1753-01-01T00:00:00.000Z";

        /// <summary>
        /// On the repository and proxy ports: a request needs the xrfkey query value and an equal
        /// X-Qlik-Xrfkey header (403 otherwise); the user it names is recorded.
        /// </summary>
        public static void UseRequestChecks(WebApplication app, params int[] ports)
        {
            app.Use(async (context, next) =>
            {
                if (ports.Contains(context.Connection.LocalPort))
                {
                    string key = context.Request.Query["xrfkey"].ToString();
                    if (string.IsNullOrEmpty(key) || key != context.Request.Headers["X-Qlik-Xrfkey"].ToString())
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        await context.Response.WriteAsync("The xrfkey query value and X-Qlik-Xrfkey header must be sent and equal");
                        return;
                    }

                    QlikUser.Current(context);
                }

                await next(context);
            });
        }

        /// <summary>
        /// The request body as JSON (single quotes and bare names allowed); null when empty.
        /// </summary>
        public static async Task<JsonNode> ReadJson(HttpContext context)
        {
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
            return LenientJson.Parse(await reader.ReadToEndAsync());
        }

        /// <summary>
        /// The request body as bytes.
        /// </summary>
        public static async Task<byte[]> ReadBytes(HttpContext context)
        {
            using var memory = new MemoryStream();
            await context.Request.Body.CopyToAsync(memory);
            return memory.ToArray();
        }

        /// <summary>
        /// A text value of a node, or the fallback when it is absent or null.
        /// </summary>
        public static string Text(JsonNode node, string fallback = "")
        {
            return node == null ? fallback : node is JsonValue ? node.ToString() : node.ToJsonString();
        }

        /// <summary>
        /// A new id.
        /// </summary>
        public static string NewId()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
