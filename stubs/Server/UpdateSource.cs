// Stands in for the module's update source: the published repository's raw files and contents listing.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    /// <summary>
    /// Serves the folder updates/&lt;branch&gt;/&lt;architecture&gt;/&lt;module&gt;/ of the data
    /// folder on its own http port: GET raw/{branch}/{architecture}/{module}/{file} (the files and
    /// the &lt;module&gt;.version file) and GET api/contents/{architecture}/{module}?ref={branch}
    /// (the folder's entries with name, path, type and the git blob SHA-1 of each file).
    /// </summary>
    public static class UpdateSource
    {
        /// <summary>
        /// Maps the endpoints on the update port alone.
        /// </summary>
        public static void Map(WebApplication app, ServerOptions options)
        {
            string root = Path.Combine(options.DataFolder, "updates");
            string host = $"*:{options.UpdatePort}";

            app.MapGet("/raw/{branch}/{architecture}/{module}/{file}", (string branch, string architecture, string module, string file) =>
            {
                string path = Path.Combine(root, branch, architecture, module, file);
                return File.Exists(path) ? Results.File(File.ReadAllBytes(path), "application/octet-stream") : Results.NotFound();
            }).RequireHost(host);

            app.MapGet("/api/contents/{architecture}/{module}", (string architecture, string module, HttpContext context) =>
            {
                string branch = context.Request.Query["ref"].FirstOrDefault() ?? "main";
                string folder = Path.Combine(root, branch, architecture, module);
                if (!Directory.Exists(folder))
                {
                    return Results.Json(new { message = "Not Found" }, statusCode: StatusCodes.Status404NotFound);
                }

                var files = Directory.GetFiles(folder).Select(x => new
                {
                    name = Path.GetFileName(x),
                    path = $"{architecture}/{module}/{Path.GetFileName(x)}",
                    type = "file",
                    sha = BlobSha(File.ReadAllBytes(x))
                });
                var folders = Directory.GetDirectories(folder).Select(x => new
                {
                    name = Path.GetFileName(x),
                    path = $"{architecture}/{module}/{Path.GetFileName(x)}",
                    type = "dir",
                    sha = (string)null
                });
                return Results.Json(folders.Concat(files).OrderBy(x => x.name, StringComparer.Ordinal).ToList());
            }).RequireHost(host);
        }

        /// <summary>
        /// The name git gives a blob: SHA-1 over "blob &lt;length&gt;\0" and the content, lowercase hex.
        /// </summary>
        private static string BlobSha(byte[] content)
        {
            byte[] header = Encoding.ASCII.GetBytes($"blob {content.Length}\0");
            return Convert.ToHexStringLower(SHA1.HashData(header.Concat(content).ToArray()));
        }
    }
}
