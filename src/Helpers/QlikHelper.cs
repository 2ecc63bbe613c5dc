/*
 * Turns Qlik app identifiers into SenseAppInfo records for listing, and sorts app lists by a
 * user-chosen field. Three GetSenseAppInfo overloads fill the record from the identifier alone,
 * add the owner from a QrsHelper, or take owner, space and publish state from a QlikSaasHelper
 * lookup; all of them format the reload time through ParseDate. Sort methods on SenseAppInfo and
 * ViewAppInfo read a "field=direction" string and order the list accordingly. The Legacy classes
 * are plain data shapes with lower-case property names.
 */
using Newtonsoft.Json;
using Qlik.Engine;
using Qlik.Engine.Communication;
using Qlik.Sense.Client;
using QmsApi;
using QopsModule.Dtos;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;

namespace QopsModule.Helpers
{
    /// <summary>
    /// Extension methods that read app metadata from an IAppIdentifier or IApp.
    /// </summary>
    public static class IAppIdExtensions
    {
        public static IAppIdentifier GetAppIdentifier(this IApp app)
        {
            // returns AppId without establishing an engine connection
            return app.Session.Session.AppIdentifier;
        }

        /// <summary>
        /// Same fields as the overload without helpers plus Owner, which costs one QrsHelper call
        /// per app.
        /// </summary>
        public static SenseAppInfo GetSenseAppInfo(this IAppIdentifier id, QrsHelper qrsHelper)
        {
            // Meta data from APP service
            return new SenseAppInfo()
            {
                AppId = id,
                Id = id.AppId,
                Name = id.AppName,
                Owner = qrsHelper.GetAppOwner(id.AppId),
                Stream = ExtractStreamFromId(id),
                Published = id.Meta.Get<bool>("published"),
                FileSize = id.FileSize,
                LastReloadTime = ParseDate(id.LastReloadTime),
            };
        }   
        
        /// <summary>
        /// Reads "MM/dd/yyyy HH:mm:ss" with the invariant culture and rewrites it as "yyyy-MM-dd
        /// HH:mm", dropping the seconds; any other format, null or empty input gives an empty
        /// string instead of an error.
        /// </summary>
        public static string ParseDate(string time)
        {
            var parsedTime = "";
            var timeFormat = "MM/dd/yyyy HH:mm:ss";
            if (DateTime.TryParseExact(time, timeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
            {
                parsedTime = result.ToString("yyyy-MM-dd HH:mm");
            }
            return parsedTime;
        }

        /// <summary>
        /// Leaves Owner null, which the owner sort below has to tolerate.
        /// </summary>
        public static SenseAppInfo GetSenseAppInfo(this IAppIdentifier id)
        {
            // Meta data from APP service
            return new SenseAppInfo()
            {
                AppId = id,
                Id = id.AppId,
                Name = id.AppName,
                Stream = ExtractStreamFromId(id),
                Published = id.Meta.Get<bool>("published"),
                FileSize = id.FileSize,
                LastReloadTime = ParseDate(id.LastReloadTime),
            };
        }

        /// <summary>
        /// Makes one GetAppById call per app, plus one GetSpace call when the app has a space, so
        /// listing many apps means many lookups.
        /// </summary>
        public static SenseAppInfo GetSenseAppInfo(this IAppIdentifier id, QlikSaasHelper qlikSaasHelper)
        {
            // Meta data from APP service
            QlikSaasApp app = qlikSaasHelper.GetAppById(id.AppId);
            // AppId stays unset in this overload, unlike the other two.
            return new SenseAppInfo()
            {
                Id = id.AppId,
                Name= id.AppName,
                Owner = new QopsOwner(){ name = app.attributes.owner, ownerId = app.attributes.ownerId},
                Stream = string.IsNullOrEmpty(app.attributes?.spaceId)?"":qlikSaasHelper.GetSpace(app.attributes.spaceId).name,
                Published = !string.IsNullOrEmpty(app.attributes.publishTime),
                FileSize = id.FileSize,
                LastReloadTime = ParseDate(id.LastReloadTime),
            };
        }


        /// <summary>
        /// Reads the nested "stream" structure from the identifier's meta and returns its name, or
        /// an empty string when meta has no stream.
        /// </summary>
        private static string ExtractStreamFromId(IAppIdentifier appId)
        {
            AbstractStructure stream = appId.Meta.Get<AbstractStructure>("stream");
            if (stream != null)
            {
                return stream.Get<string>("name");
            }

            return "";
        }
    }

    /// <summary>
    /// App summary whose Owner is a plain string, unlike the QopsOwner record in SenseAppInfo.
    /// </summary>
    public class SaasAppInfo : IAppInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
        public string Usage { get; set; }
    }

    /// <summary>
    /// One app row as listed, implementing both IAppInfo and IAppFilter.
    /// </summary>
    public class SenseAppInfo : IAppInfo, IAppFilter
    {
        public QopsOwner Owner { get; set; }
        public IAppIdentifier AppId { get; internal set; }
        public string LastReloadTime { get; set; }
        public double FileSize { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Published { get; set; }
        public string Stream { get; set; }

        /// <summary>
        /// sortValue is "field=direction", both case-insensitive; "FileSize=desc" puts the largest
        /// file first. Empty input or a value without exactly one '=' sorts by Name ascending; a
        /// known field with a direction other than asc or desc returns the list in its input order.
        /// </summary>
        public static IEnumerable<SenseAppInfo> Sort(IEnumerable<SenseAppInfo> list, string sortValue)
        {

            if (string.IsNullOrEmpty(sortValue))
            {
                return list.OrderBy(o => o.Name).ToList();
            }

            // "name" alone or "a=b=c" split into one or three parts and take the Name fallback
            // below.
            var sort = sortValue.Split('=');

            if (sort.Length == 2)
            {
                if (sort[0].ToLower() == "id")
                {

                    if (sort[1].ToLower() == "asc")
                    {
                        list = list.OrderBy(o => o.Id).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.Id).ToList();
                    }
                }
                else if (sort[0].ToLower() == "name")
                {

                    if (sort[1].ToLower() == "asc")
                    {
                        list = list.OrderBy(o => o.Name).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.Name).ToList();
                    }
                }
                else if (sort[0].ToLower() == "owner")
                {

                    if (sort[1].ToLower() == "asc")
                    {
                        // An app with no owner (listed without the repository) sorts below every
                        // owner name.
                        list = list.OrderBy(o => o.Owner?.name).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.Owner?.name).ToList();
                    }
                }
                else if (sort[0].ToLower() == "filesize")
                {

                    if (sort[1].ToLower() == "asc")
                    {
                        list = list.OrderBy(o => o.FileSize).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.FileSize).ToList();
                    }
                }
                else if (sort[0].ToLower() == "lastreloadtime")
                {

                    if (sort[1].ToLower() == "asc")
                    {
                        // LastReloadTime holds "yyyy-MM-dd HH:mm" text from ParseDate, so ordinal
                        // string order is time order, and unparsed times (empty strings) come
                        // first ascending.
                        list = list.OrderBy(o => o.LastReloadTime).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.LastReloadTime).ToList();
                    }
                }
                else if (sort[0].ToLower() == "published")
                {

                    if (sort[1].ToLower() == "asc")
                    {
                        // false orders before true, so ascending lists unpublished apps first.
                        list = list.OrderBy(o => o.Published).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.Published).ToList();
                    }
                }
                else if (sort[0].ToLower() == "stream")
                {

                    if (sort[1].ToLower() == "asc")
                    {
                        list = list.OrderBy(o => o.Stream).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.Stream).ToList();
                    }
                }
                else
                {
                    // An unknown field only prints this message; the list comes back in its input
                    // order.
                    Console.WriteLine("Check field for sorting. Available fields: Id, Name, Owner, Published, Stream");
                }
            }
            else
            {
                return list.OrderBy(o => o.Name).ToList();
            }

            return list;
        }
    }

    /// <summary>
    /// A sortable row with a Path and a Name.
    /// </summary>
    public class ViewAppInfo : IAppInfo
    {
        public string Path { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Same "field=direction" rules as SenseAppInfo.Sort, with Path and Name as the only
        /// fields.
        /// </summary>
        public static IEnumerable<ViewAppInfo> Sort(IEnumerable<ViewAppInfo> list, string sortValue)
        {

            if (string.IsNullOrEmpty(sortValue))
            {
                return list.OrderBy(o => o.Name).ToList();
            }

            var sort = sortValue.Split('=');

            if (sort.Length == 2)
            {
                if (sort[0].ToLower() == "path")
                {

                    if (sort[1].ToLower() == "asc")
                    {
                        list = list.OrderBy(o => o.Path).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.Path).ToList();
                    }
                }
                else if (sort[0].ToLower() == "name")
                {

                    if (sort[1].ToLower() == "asc")
                    {
                        list = list.OrderBy(o => o.Name).ToList();
                    }
                    else if (sort[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.Name).ToList();
                    }
                }
                else
                {
                    // An unknown field leaves the list in its input order after this message.
                    Console.WriteLine("Check field for sorting. Available fields: Name, Path");
                }
            }
            else
            {
                return list.OrderBy(o => o.Name).ToList();
            }

            return list;
        }
    }

    /*
     * Support for Legacy mode, minimize amount of code needing change
    */

    public class LegacyAttributes
    {
        /// <summary>
        /// Property names keep the lower-case spelling that the SaaS app attributes use elsewhere
        /// in this file, such as owner, ownerId, spaceId and publishTime.
        /// </summary>
        public string _resourcetype { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays null instead of becoming DateTime.MinValue.
        /// </summary>
        public DateTime? createdDate { get; set; }
        public string description { get; set; }
        public string dynamicColor { get; set; }
        public bool encrypted { get; set; }
        public bool hasSectionAccess { get; set; }
        public string id { get; set; }
        public DateTime? lastReloadTime { get; set; }
        public DateTime? modifiedDate { get; set; }
        public string name { get; set; }
        public string originAppId { get; set; }
        public string owner { get; set; }
        public string ownerId { get; set; }
        public bool published { get; set; }
        public string publishTime { get; set; }
        public string thumbnail { get; set; }
        public string spaceId { get; set; }
    }



    public class LegacyBundle
    {
        public string description { get; set; }
        public string id { get; set; }
        public string name { get; set; }
    }

    public class LegacyDependencies
    {
    }

    public class LegacyGetExtensionsResponse
    {
        /// <summary>
        /// Wraps an array of LegacySaasExtension items under the name data.
        /// </summary>
        public LegacySaasExtension[] data { get; set; }
    }

    public class LegacyLinks
    {
        public LegacySelf self { get; set; }
    }

    public class LegacyItemLinks
    {
        /// <summary>
        /// Each link slot holds a LegacySelf value.
        /// </summary>
        public LegacySelf collections { get; set; }
        public LegacySelf open { get; set; }
        public LegacySelf self { get; set; }
    }
    public class LegacyMeta
    {
        /// <summary>
        /// Tags and collections are typed as object arrays, so their items carry no fixed shape
        /// here.
        /// </summary>
        public string[] actions { get; set; }
        public object[] collections { get; set; }
        public bool isFavorited { get; set; }
        public object[] tags { get; set; }
    }

}
