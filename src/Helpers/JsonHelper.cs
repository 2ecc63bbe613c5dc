/*
 * Produces JSON text with a fixed property order: any "server" property comes first, the rest
 * follow by name, and array elements keep their order. String, JToken and object inputs all lead
 * into SortJToken, which rebuilds the tree, optionally putting "_self" in place of string appid
 * values. The rebuilt tree is then serialized with the requested formatting. Separately, appid
 * values can be rewritten in place in a parsed tree, or in raw text with a regular expression.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace QopsModule.Helpers
{
    public class JsonHelper
    {
        public static string SortJson(string json, bool shouldReplaceAppId = false, Formatting formatting = Formatting.Indented, params JsonConverter[] jsonConverters)
        {
            var jToken = JToken.Parse(json);
            return SortJson(jToken, shouldReplaceAppId, formatting);
        }

        public static string SortJson(JToken root, bool shouldReplaceAppId = false, Formatting formatting = Formatting.Indented, params JsonConverter[] jsonConverters)
        {
            var serializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = formatting
            };
            var sortedJToken = SortJToken(root, shouldReplaceAppId);
            return JsonConvert.SerializeObject(sortedJToken, serializerSettings);
        }

        /// <summary>
        /// Serializes the object with the given converters and without null-valued properties, then
        /// reparses that text and sorts it. The round trip lets plain objects, anonymous types and
        /// collections use the same JToken sorting path.
        /// </summary>
        public static string SortJson(Object json, bool shouldReplaceAppId = false, Formatting formatting = Formatting.Indented, params JsonConverter[] jsonConverters)
        {
            var serializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Converters = jsonConverters
            };
            var jsonString = JsonConvert.SerializeObject(json, serializerSettings);
            return SortJson(jsonString, shouldReplaceAppId, formatting, jsonConverters);
        }

        /// <summary>
        /// For an object, returns the value of its first property. For an array of two or more
        /// elements, returns the sorting key of the second element; a shorter array recurses into
        /// its first element. Null, other tokens and empty containers yield null. Example:
        /// [{"a":1},{"b":2}] gives "b", while [{"a":1}] gives 1.
        /// </summary>
        private static object ExtractSecondaryKey(JToken root)
        {
            if (root == null)
                return null;

            if (root.Type == JTokenType.Object)
                return (root as JObject).Properties().FirstOrDefault()?.Value;

            if (root.Type == JTokenType.Array)
            {
                var jarray = root as JArray;
                if (jarray.Count > 1)
                {
                    return ExtractSortingKey(jarray[1]);
                }
                return ExtractSecondaryKey(jarray.FirstOrDefault());
            }
            return null;
        }

        /// <summary>
        /// Follows first elements of arrays down to an object, whose first property name it
        /// returns, or to a primitive, which it returns itself. Example: [[{"id":5}]] yields "id"
        /// and [3,4] yields 3. Null, an empty object and an empty array yield null.
        /// </summary>
        private static JToken ExtractSortingKey(JToken root)
        {
            if (root == null)
                return null;

            if (root.Type == JTokenType.Object)
                return (root as JObject).Properties().FirstOrDefault()?.Name;
            if (root.Type == JTokenType.Array)
                return ExtractSortingKey((root as JArray).FirstOrDefault());
            return root;
        }

        private static JToken SortJToken(JToken root, bool shouldReplaceAppId)
        {
            if (root.Type == JTokenType.Object)
            {
                var jobject = new JObject();
                // OrderBy is a stable sort, so the second pass moves a property named exactly
                // "server" to the front. The rest keep the by-name order of the first pass, which
                // uses the default string comparer. Example: {"b":1,"server":2,"a":3} becomes
                // {"server":2,"a":3,"b":1}.
                var properties = (root as JObject).Properties().OrderBy(x => x.Name).OrderBy(p => p.Name == "server" ? 0 : 1);
                foreach (var child in properties)
                {
                    // Check if the property name is "appid" and the value is a string
                    if (child.Name.Equals("appid", StringComparison.OrdinalIgnoreCase) && child.Value.Type == JTokenType.String && shouldReplaceAppId)
                    {
                        {
                            // Replace the appid with "_self"
                            jobject[child.Name] = "_self";
                        }
                    }
                    else
                    {
                        // Every other property is rebuilt recursively, so nested objects are
                        // sorted too. This includes an appid whose value is not a string, and any
                        // appid when replacement is off.
                        jobject[child.Name] = SortJToken(child.Value, shouldReplaceAppId);
                    }
                }
                return jobject;
            }
            else if (root.Type == JTokenType.Array)
            {
                // Elements are rebuilt recursively but never reordered, so only the property order
                // inside objects changes.
                var sortedList = root.Select(x => SortJToken(x, shouldReplaceAppId));
                var jarray = new JArray();
                foreach (var item in sortedList)
                {
                    jarray.Add(item);
                }
                return jarray;
            }
            return root;
        }

        /// <summary>
        /// Changes the tree in place instead of returning a copy. Every string-valued property
        /// named appid, in any letter case and at any depth, gets newAppId. Array elements are
        /// processed concurrently by Parallel.ForEach, and the call returns only after all of them
        /// finish. A primitive root is left as it is.
        /// </summary>
        public static void ReplaceAppIdRecursive(JToken token, string newAppId)
        {
            if (token.Type == JTokenType.Object)
            {
                // Iterate over the properties of the object
                JObject obj = (JObject)token;
                foreach (JProperty property in obj.Properties())
                {
                    // Check if the property name is "appid" and the value is a string
                    if (property.Name.Equals("appid", StringComparison.OrdinalIgnoreCase) && property.Value.Type == JTokenType.String)
                    {
                        {
                            // Replace the appid with the new value
                            property.Value = newAppId;
                        }
                    }
                    else
                    {
                        // Recursively process the child tokens
                        ReplaceAppIdRecursive(property.Value, newAppId);
                    }
                }
            }
            else if (token.Type == JTokenType.Array)
            {
                // Iterate over the items of the array
                Parallel.ForEach(token.Children(), item =>
                {
                    // Recursively process the child tokens
                    ReplaceAppIdRecursive(item, newAppId);
                });
            }
        }

        /// <summary>
        /// Works on raw text without parsing, so it reaches appid keys at any depth and in any
        /// letter case, but only when the value is a quoted string. The replacement always writes a
        /// lowercase key with one space after the colon. Example: "AppId" :  "x1" becomes "appid":
        /// "new" when newAppId is new.
        /// </summary>
        public static string ReplaceAppIdInJson(string json, string newAppId)
        {
            // Define a regex pattern to match "appid": "some_value"
            string pattern = "\"appid\"\\s*:\\s*\"(.*?)\"";
            string replacement = $"\"appid\": \"{newAppId}\"";

            // Replace all occurrences of the pattern with the new appid
            return Regex.Replace(json, pattern, replacement, RegexOptions.IgnoreCase);
        }
    }

    public static class JsonExtensions
    {
        /// <summary>
        /// The object as sorted, indented JSON (JsonHelper.SortJson).
        /// </summary>
        public static string SortJson(this object obj)
        {
            // obj is typed object here, so the object overload is always chosen: obj is serialized
            // first, appid replacement is off and the output is indented.
            return JsonHelper.SortJson(obj);
        }

        /// <summary>
        /// Sets every "appid" string value in the JSON text to newAppId (JsonHelper.ReplaceAppIdInJson).
        /// </summary>
        public static string ReplaceAppIdInJson(this string json, string newAppId)
        {
            return JsonHelper.ReplaceAppIdInJson(json, newAppId);
        }
    }
}
