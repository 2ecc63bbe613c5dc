/*
 * Defines two base output models, one with an id and a name and one with a name only, each
 * serialized to JSON and YAML under lowercase keys. Each has a static Sort that orders a list from
 * a "field=direction" string. Each can also wrap the item with a status into an action result, or
 * build a dictionary holding only the values that were passed in. Sorted lists and dictionaries
 * are built fresh on each call.
 */
using Newtonsoft.Json;
using QopsModule.Helpers;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace QopsModule
{
    public class QlikSenseBaseOutput : IQlikSenseBaseOutput
    {
        [JsonProperty(PropertyName = "id")]
        [YamlMember(Alias = "id")]
        public string Id { get; set; }

        /// <summary>
        /// JSON output drops the name key when Name is null, while Id is written even when it is
        /// null.
        /// </summary>
        [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
        [YamlMember(Alias = "name", SerializeAs = typeof(string))]
        public string Name { get; set; }

        /// <summary>
        /// Sorts by a case-insensitive "field=direction" string. For example, "Id=DESC" orders by
        /// Id descending. Null, empty, or any string without exactly one '=' (such as "name" or
        /// "a=b=c") falls back to Name ascending. An unknown direction such as "name=up" returns
        /// the input unchanged, and so does an unknown field, after logging an error.
        /// </summary>
        public static IEnumerable<IQlikSenseBaseOutput> Sort(IEnumerable<IQlikSenseBaseOutput> list, string sortValue, Logger logger)
        {
            //List IEnumerable for handling tags, different structure.
            if (string.IsNullOrEmpty(sortValue))
            {
                return list.OrderBy(o => o.Name).ToList();
            }

            var sortArr = sortValue.Split('=');

            if (sortArr.Length == 2)
            {
                if (sortArr[0].ToLower() == "id")
                {
                    if (sortArr[1].ToLower() == "asc")
                    {
                        list = list.OrderBy(o => o.Id).ToList();
                    }
                    else if (sortArr[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.Id).ToList();
                    }
                }
                else if (sortArr[0].ToLower() == "name")
                {
                    if (sortArr[1].ToLower() == "asc")
                    {
                        list = list.OrderBy(o => o.Name).ToList();
                    }
                    else if (sortArr[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.Name).ToList();
                    }
                }
                else
                {
                    logger.LogError("Check field for sorting. Available fields: Name, Id");
                }
            }
            else
            {
                return list.OrderBy(o => o.Name).ToList();
            }

            // Reached after a sort or when nothing matched; in the no-match case the sequence is
            // returned without being materialized.
            return list;
        }

        public QopsActionResult GetActionResult(string status)
        {
            return new QopsActionResult { Id = Id, Name = Name, Status = status };
        }

        /// <summary>
        /// Id and Name are always present, even when null. Path, Status and LocalId are added only
        /// for non-null arguments, so an empty string still adds its key.
        /// </summary>
        public Dictionary<string, object> GetDictionary(string directory = null, string status = null, string localId = null)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>
            {
                { "Id", Id },
                { "Name", Name }
            };

            if (directory != null)
            {
                dic.Add("Path", directory);
            }

            if (status != null)
            {
                dic.Add("Status", status);
            }

            if (localId != null)
            {
                dic.Add("LocalId", localId);
            }

            return dic;
        }
    }

    public class QlikSenseBaseOutputNoId : IQlikSenseBaseOutputNoId
    {
        [JsonProperty(PropertyName = "name")]
        [YamlMember(Alias = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Follows the same rules as the other Sort, but accepts only the name field, so "id=asc"
        /// here logs an error and returns the list unchanged.
        /// </summary>
        public static IEnumerable<IQlikSenseBaseOutputNoId> Sort(IEnumerable<IQlikSenseBaseOutputNoId> list, string sortValue, Logger logger)
        {
            //List IEnumerable for handling tags, different structure.
            if (string.IsNullOrEmpty(sortValue))
            {
                return list.OrderBy(o => o.Name).ToList();
            }

            var sortArr = sortValue.Split('=');

            if (sortArr.Length == 2)
            {
                if (sortArr[0].ToLower() == "name")
                {
                    if (sortArr[1].ToLower() == "asc")
                    {
                        list = list.OrderBy(o => o.Name).ToList();
                    }
                    else if (sortArr[1].ToLower() == "desc")
                    {
                        list = list.OrderByDescending(o => o.Name).ToList();
                    }
                }
                else
                {
                    logger.LogError("Check field for sorting. Available fields: NAme");
                }
            }
            else
            {
                return list.OrderBy(o => o.Name).ToList();
            }

            return list;
        }

        public ExtensionResult GetActionResult(string status)
        {
            return new ExtensionResult { Name = Name, Status = status };
        }

        /// <summary>
        /// Name is always present; Path and Status are added only when their arguments are
        /// non-null.
        /// </summary>
        public Dictionary<string, object> GetDictionary(string directory = null, string status = null)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>
            {
                { "Name", Name }
            };

            if (directory != null)
            {
                dic.Add("Path", directory);
            }

            if (status != null)
            {
                dic.Add("Status", status);
            }

            return dic;
        }
    }
}
