// Stands in for the analytics server: the repository's reads of tags, custom property definitions and extensions that the app jobs make.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace StandIn.Server
{
    /// <summary>
    /// GET qrs/{kind}, qrs/{kind}/full (with filter) and qrs/{kind}/{id} for tag,
    /// CustomPropertyDefinition, extension and dataconnection, each kept in an ItemStore of the data folder.
    /// </summary>
    public static class RepositoryItemEndpoints
    {
        /// <summary>
        /// The kinds served, which name both the path and the store's file.
        /// </summary>
        public static readonly string[] Kinds = { "tag", "CustomPropertyDefinition", "extension", "dataconnection" };

        /// <summary>
        /// The store of a kind (one of Kinds).
        /// </summary>
        public static ItemStore Store(HttpContext context, string kind)
        {
            return context.RequestServices.GetServices<ItemStore>().FirstOrDefault(x => x.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps the endpoints.
        /// </summary>
        public static void Map(WebApplication app)
        {
            foreach (string kind in Kinds)
            {
                app.MapGet("/qrs/" + kind, (string filter, HttpContext context) => RepositoryEndpoints.FilteredList(Store(context, kind).All(), filter));
                app.MapGet("/qrs/" + kind + "/full", (string filter, HttpContext context) => RepositoryEndpoints.FilteredList(Store(context, kind).All(), filter));
                app.MapGet("/qrs/" + kind + "/{id:guid}", (string id, HttpContext context) =>
                {
                    var item = Store(context, kind).Get(id);
                    return item == null ? Results.NotFound() : Results.Json(item);
                });
            }
        }
    }
}
