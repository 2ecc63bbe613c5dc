/*
 * Converts repository records for extensions and reload tasks into this module's property,
 * extension and reload-task shapes, and holds the app, owner and custom-property models used
 * alongside them. The static ToProperties is shared by QrsExtensionFull and QrsReloadTaskFull. It
 * groups tags and custom properties into one QlikSenseProperty per server. It also fills in a
 * missing server on the caller's Tag objects. Both Sort helpers read a "field=direction" string
 * and fall back to ordering by Name. QSApp gets its parameter dictionaries from QSAppProperties,
 * and GetClosestAppProperty relies on the internal prjPath having been set on every candidate.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;

namespace QopsModule
{
    /// <summary>
    /// Extension record with its tags, custom properties and file references, convertible into the
    /// QlikSenseExtension and QSExtension shapes.
    /// </summary>
    public class QrsExtensionFull : QopsExtension
    {
        public string Id { get; set; }

        public List<Tag> tags { get; set; }
        public List<QopsCustomProperty> customProperties { get; set; }

        /// <summary>
        /// The getter is internal, so outside callers can only assign this. ToQSExtension
        /// enumerates it, so it must be non-null before that call.
        /// </summary>
        public Reference[] references { internal get; set; }

        /// <summary>
        /// The type marker set here is copied into every object built by ToSenseExtension and
        /// ToQSExtension.
        /// </summary>
        public QrsExtensionFull()
        {
            qopsExtensionType = "QlikSense";
        }

        /// <summary>
        /// Both sequences must be non-null because GroupBy is called on each. Example: custom
        /// properties (s1,Env,Prod), (s1,Env,Dev), (s1,Env,Prod), (s2,Owner,X) with no tags give s1
        /// with Env [Dev, Prod] and s2 with Owner [X], in that server order.
        /// </summary>
        public static IEnumerable<QlikSenseProperty> ToProperties(IEnumerable<Tag> tags, IEnumerable<QopsCustomProperty> customProperties, string currentServer)
        {
            var result = new List<QlikSenseProperty>();

            // Custom properties get no server backfill, unlike tags. One with a null or empty
            // server stays in its own group under that key.
            var groups = customProperties.GroupBy(x => x.server);

            foreach (var group in groups)
            {
                var server = group.Key;
                var groupCustomProperties = group.GroupBy(x => x.name);

                var _customProperties = new List<ExtensionCustomProperty>();

                foreach (var prop in groupCustomProperties)
                {
                    var extensionCustomProperty = new ExtensionCustomProperty
                    {
                        name = prop.Key,
                        values = prop.Select(x => x.value).Distinct().OrderBy(x => x).ToArray(),
                    };

                    _customProperties.Add(extensionCustomProperty);
                }

                result.Add(new QlikSenseProperty
                {
                    server = server,
                    customProperties = _customProperties.OrderBy(x => x.name),
                });
            }


            // GroupBy is deferred and is only evaluated by the foreach over groupTags below, after
            // the loop that follows. So tags whose server was null or empty are grouped under
            // currentServer. Example: tags ("a", server "") and ("b", server "s1") with
            // currentServer "s1" form one group "s1" holding both.
            var groupTags = tags.GroupBy(x => x.server);

            foreach (var tag in tags)
            {
                // This writes to the caller's Tag instances, so the filled-in server stays on them
                // after the call returns.
                if (string.IsNullOrEmpty(tag.server))
                {
                    tag.server = currentServer;
                }
            }

            foreach (var group in groupTags)
            {
                var server = group.Key;

                // Ensure distinct tags by Name
                var _tags = group.Select(x => x).GroupBy(x => x.Name).Select(x => x.First()).OrderBy(x => x.Name).Select(x => x.Name);

                // At most one entry per server can exist here, because custom properties were
                // grouped by server. So FirstOrDefault finds that single entry, and the tag list
                // replaces its null tags.
                if (result.Any(x => x.server == server))
                {
                    result.FirstOrDefault(x => x.server == server).tags = _tags;
                }
                else
                {
                    // A server that has tags but no custom properties gets a new entry of its
                    // own. That entry has tags and no customProperties.
                    result.Add(new QlikSenseProperty
                    {
                        server = server,
                        tags = _tags,
                    });
                }
            }

            // Sorting by server makes the output order independent of input order. A null server
            // key sorts before all other names under the default comparer.
            if (result.Any())
            {
                result = result.OrderBy(x => x.server).ToList();
            }

            return result;
        }

        /// <summary>
        /// Name comes from the inherited base. As with every ToProperties call, tags lacking a
        /// server are stamped with the given server.
        /// </summary>
        public QlikSenseExtension ToSenseExtension(string server)
        {
            return new QlikSenseExtension
            {
                Name = Name,
                Properties = ToProperties(tags, customProperties, server),
                qopsExtensionType = qopsExtensionType
            };
        }

        /// <summary>
        /// References is a lazy Select, so references is read and the paths are built only when
        /// References is enumerated. Example: prjPath "p", Name "Ext", externalPath
        /// "Ext/js/main.js" gives Path.Combine("p","Extensions","Ext","Ext") + "/js/main.js". The
        /// first segment of externalPath is dropped.
        /// </summary>
        public QSExtension ToQSExtension(string prjPath, string server)
        {
            return new QSExtension
            {
                Properties = new QlikSenseExtension
                {
                    Name = Name,
                    Properties = ToProperties(tags, customProperties, server),
                    qopsExtensionType = qopsExtensionType
                },
                References = references.Select(x => new ExtensionReference
                {
                    Content = x.Content as ExtensionStream,
                    Path = Path.Combine(prjPath, "Extensions", Name, Name) + "/" + string.Join("/", x.externalPath.Split('/').Skip(1))
                })
            };
        }
    }

    /// <summary>
    /// One file belonging to an extension, with its storage and external paths. The raw Content
    /// stream is kept out of JSON output.
    /// </summary>
    public class Reference
    {
        [JsonIgnore]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Stream Content { get; set; }

        public string dataLocation { get; set; }
        public string externalPath { get; set; }
        public string logicalPath { get; set; }

        /// <summary>
        /// Backslashes are turned into forward slashes and "/extensions/" is removed before
        /// splitting. Example: "\extensions\MyExt\js\a.js" with extensionName "myext" becomes
        /// "MyExt/js/a.js", then "/js/a.js". The prefix check ignores case. When the first segment
        /// does not match, the original unnormalised externalPath is returned.
        /// </summary>
        public string GetRelativePath(string extensionName)
        {
            string _externalPath = externalPath.Replace("\\", "/").Replace("/extensions/", "");
            string[] extensionPathSplit = _externalPath.Split('/');

            if (extensionPathSplit.Length > 0 && extensionPathSplit[0].Equals(extensionName, StringComparison.OrdinalIgnoreCase))
                return "/" + string.Join("/", extensionPathSplit.Skip(1));

            return externalPath;
        }
    }

    /// <summary>
    /// Extension summary whose Privileges is written as "privileges" in both JSON and YAML output.
    /// </summary>
    public class QrsExtensionInfo : QlikSenseBaseOutput
    {
        [JsonProperty(PropertyName = "privileges")]
        [YamlMember(Alias = "privileges")]
        public string Privileges { get; set; }
    }

    public class QrsOwner
    {
        public string userDirectory { get; set; }
        public string userId { get; set; }
    }

    /// <summary>
    /// Full owner record with value equality over name, id, userDirectoryConnectorName,
    /// userDirectory and userId. privileges takes no part in the comparison.
    /// </summary>
    public class QrsOwnerFull : QrsOwner
    {
        public string name { get; set; }

        public string id { get; set; }

        public string userDirectoryConnectorName { get; set; }
        public object privileges { get; set; }

        /// <summary>
        /// Two nulls are equal and a null is never equal to a non-null. Two non-null operands are
        /// compared with Equals.
        /// </summary>
        public static bool operator ==(QrsOwnerFull left, QrsOwnerFull right)
        {
            if (left is null)
                return right is null;

            return left.Equals(right);
        }

        public static bool operator !=(QrsOwnerFull left, QrsOwnerFull right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as QrsOwnerFull);
        }

        public bool Equals(QrsOwnerFull other)
        {
            // This goes through the overloaded ==. When other is null it returns true at once.
            // When other is non-null it calls other.Equals(null), which returns false. So the
            // check ends without recursing.
            if (other == null)
                return false;

            return name == other.name &&
                id == other.id &&
                userDirectoryConnectorName == other.userDirectoryConnectorName &&
                userDirectory == other.userDirectory &&
                userId == other.userId;
        }

        /// <summary>
        /// The comma-separated order matches the field order used by Equals.
        /// </summary>
        public override string ToString()
        {
            return $"{name}, {id}, {userDirectoryConnectorName}, {userDirectory}, {userId}";
        }
    }

    /// <summary>
    /// Owner as stored on app properties. Sorting apps by owner compares this name.
    /// </summary>
    public class QopsOwner
    {
        public string name { get; set; }
        public string userDirectory { get; set; }
        public string ownerId { get; set; }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// Reload task record whose Id and operational can be set from outside but only read inside
    /// this assembly. It converts to the module's ReloadTask DTO and to a ReloadTaskOutput row.
    /// </summary>
    public class QrsReloadTaskFull : QlikSenseBaseOutputNoId
    {
        public string Id { internal get; set; }

        public ShortcutApp app { get; set; }

        public List<QopsCustomProperty> customProperties { get; set; }

        public bool enabled { get; set; }

        public bool isManuallyTriggered { get; set; }

        public bool isPartialReload { get; set; }

        public int maxRetries { get; set; }

        public Operational operational { internal get; set; }

        public object privileges { get; set; }

        public string schemaPath { get; set; }

        public List<Tag> tags { get; set; }

        public int taskSessionTimeout { get; set; }

        public int taskType { get; set; }

        /// <summary>
        /// Tags and custom properties go through the shared ToProperties. As there, tags without a
        /// server are assigned the given server.
        /// </summary>
        public Dtos.QlikSense.ReloadTask ToQopsReloadTask(string server)
        {
            return new Dtos.QlikSense.ReloadTask
            {
                Name = Name,
                Properties = QrsExtensionFull.ToProperties(tags, customProperties, server),
                app = app,
                enabled = enabled,
                isManuallyTriggered = isManuallyTriggered,
                isPartialReload = isPartialReload,
                maxRetries = maxRetries,
                operational = operational,
                privileges = privileges,
                schemaPath = schemaPath,
                taskSessionTimeout = taskSessionTimeout,
                taskType = taskType,
                Id = Id,
            };
        }

        public ReloadTaskOutput GetOutput()
        {
            // The result is an empty string when operational or its last execution result is null.
            var lastExecution = operational?.lastExecutionResult?.startTime.ToString("yyyy-MM-dd HH:mm") ?? "";
            // A start time that formats to this exact text is shown as blank rather than as a
            // date.
            if (lastExecution == "1753-01-01 00:00")
                lastExecution = "";

            return new ReloadTaskOutput
            {
                Name = Name ?? "",
                Id = Id ?? "",
                AppId = app?.id ?? "",
                LastExecution = lastExecution,
                Status = operational?.lastExecutionResult == null ? "" : Enum.GetName(typeof(QlikStatus), operational.lastExecutionResult.status) ?? "",
            };
        }
    }

    public class ShortcutApp
    {
        public string id { get; set; }
        public string name { get; set; }
        public StreamQ stream { get; set; }

        /// <summary>
        /// "*" matches every app, even one with no stream. Any other pattern needs a stream and is
        /// compared with the helper's wildcard matching, ignoring case.
        /// </summary>
        public bool StreamIsMatch(string pattern)
        {
            if (pattern == "*")
                return true;

            if (stream == null)
                return false;

            return Helpers.StringExtensions.IsMatch(stream.name, pattern, System.Management.Automation.WildcardOptions.IgnoreCase);
        }
    }

    public class App
    {
        public string appId { get; set; }
        public int availabilityStatus { get; set; }
        public string id { get; set; }
        public string migrationHash { get; set; }
        public string name { get; set; }
        public object privileges { get; set; }
        public bool published { get; set; }
        public DateTime publishTime { get; set; }
        public string savedInProductVersion { get; set; }
        public StreamQ stream { get; set; }
    }

    public class StreamQ
    {
        public string name { get; set; }
    }

    /// <summary>
    /// Flat row for listing reload tasks. All its strings are filled by GetOutput, with empty
    /// strings in place of nulls.
    /// </summary>
    public class ReloadTaskOutput : QlikSenseBaseOutput
    {
        public string LastExecution { get; set; }

        public string Status { get; set; }

        public string AppId { get; set; }

        /// <summary>
        /// sortValue has the form "field=direction", and both parts are compared
        /// case-insensitively, so "Name=DESC" sorts by Name descending. A null or empty value, or
        /// one that does not split into exactly two parts (such as "name" or "a=b=c"), sorts by
        /// Name ascending. A known field with any direction other than asc or desc returns the
        /// input order unchanged.
        /// </summary>
        public static IEnumerable<ReloadTaskOutput> Sort(IEnumerable<ReloadTaskOutput> list, string sortValue)
        {
            if (string.IsNullOrEmpty(sortValue))
                return list.OrderBy(o => o.Name).ToList();

            var sorts = sortValue.Split('=');
            if (sorts.Count() == 2)
            {
                if (sorts[0].ToLower() == "id")
                {
                    if (sorts[1].ToLower() == "asc")
                        list = list.OrderBy(o => o.Id).ToList();
                    else if (sorts[1].ToLower() == "desc")
                        list = list.OrderByDescending(o => o.Id).ToList();
                }
                else if (sorts[0].ToLower() == "name")
                {
                    if (sorts[1].ToLower() == "asc")
                        list = list.OrderBy(o => o.Name).ToList();
                    else if (sorts[1].ToLower() == "desc")
                        list = list.OrderByDescending(o => o.Name).ToList();
                }
                else if (sorts[0].ToLower() == "lastexecution")
                {
                    if (sorts[1].ToLower() == "asc")
                        list = list.OrderBy(o => o.LastExecution).ToList();
                    else if (sorts[1].ToLower() == "desc")
                        list = list.OrderByDescending(o => o.LastExecution).ToList();
                }
                else if (sorts[0].ToLower() == "status")
                {
                    if (sorts[1].ToLower() == "asc")
                        list = list.OrderBy(o => o.Status).ToList();
                    else if (sorts[1].ToLower() == "desc")
                        list = list.OrderByDescending(o => o.Status).ToList();
                }
                else if (sorts[0].ToLower() == "appid")
                {
                    if (sorts[1].ToLower() == "asc")
                        list = list.OrderBy(o => o.AppId).ToList();
                    else if (sorts[1].ToLower() == "desc")
                        list = list.OrderByDescending(o => o.AppId).ToList();
                }
                else
                {
                    // For an unknown field only this message is printed, and the list is returned
                    // in its input order.
                    Console.WriteLine("Check field for sorting. Available fields: Id, Name, LastExecution, Status, AppId");
                }
            }
            else
            {
                return list.OrderBy(o => o.Name).ToList();
            }

            return list;
        }
    }

    public class Detail
    {
        public DateTime detailCreatedDate { get; set; }
        public int detailsType { get; set; }
        public string id { get; set; }
        public string message { get; set; }
        public object privileges { get; set; }
    }

    public class Lastexecutionresult
    {
        public Detail[] details { get; set; }
        public int duration { get; set; }
        public string executingNodeName { get; set; }

        public string fileReferenceID { get; set; }

        public string id { get; set; }

        public object privileges { get; set; }

        public bool scriptLogAvailable { get; set; }

        public string scriptLogLocation { get; set; }

        public int scriptLogSize { get; set; }

        public DateTime startTime { get; set; }

        public int status { get; set; }

        public DateTime stopTime { get; set; }
    }

    /// <summary>
    /// lastExecutionResult may be null; GetOutput treats that as no previous run.
    /// </summary>
    public class Operational
    {
        public string id { get; set; }

        public Lastexecutionresult lastExecutionResult { get; set; }
        public DateTime nextExecution { get; set; }
        public object privileges { get; set; }
    }

    public class QrsReloadTaskInfo : QlikSenseBaseOutput
    {
        public bool enabled { get; set; }
        public int maxRetries { get; set; }
        public Operational operational { get; set; }
        public object privileges { get; set; }
        public int taskSessionTimeout { get; set; }
        public int taskType { get; set; }
    }

    /// <summary>
    /// Aggregate of everything exported for one app. Properties starts as an empty instance, so the
    /// parameter methods can read it without a null check, while LocalProperties may stay null.
    /// </summary>
    public class QSApp
    {
        public IEnumerable<QopsModule.Dtos.QlikSense.QSBookmark> Bookmarks { get; set; }

        public IEnumerable<QsDimension> Dimensions { get; set; }

        public IEnumerable<QopsExtension> Extensions { get; set; }

        public IEnumerable<QsGenericObject> GenericObjects { get; set; }

        public Helpers.IQsLibraryContentHelper LibraryContent { get; set; }

        public QSAppProperties LocalProperties { get; set; }

        public IEnumerable<QsMasterObject> MasterObjects { get; set; }

        public IEnumerable<QsMeasure> Measures { get; set; }

        public QSAppProperties Properties { get; set; } = new QSAppProperties();

        public string Script { get; set; }

        public IEnumerable<OneAndOnlyOneSelections> Selections { get; set; }

        public IEnumerable<QSSheetAndWidgets> SheetAndWidgets { get; set; }

        public IEnumerable<QsSnapshot> Snapshots { get; set; }

        public IEnumerable<QsStory> Stories { get; set; }

        public IEnumerable<QSVariable> Variables { get; set; }

        public Dictionary<string, object> GetSenseParameters()
        {
            return GetSenseParameters(Properties, LocalProperties);
        }

        /// <summary>
        /// properties must be non-null; a null localProperties only turns LocalId into an empty
        /// string.
        /// </summary>
        public static Dictionary<string, object> GetSenseParameters(QSAppProperties properties, QSAppProperties localProperties)
        {
            return new Dictionary<string, object>
            {
                { "LocalId", localProperties?.Id ?? "" },
                { "Id", properties.Id },
                { "Name", properties.Name },
                { "Stream", properties.Stream },
                { "Owner", properties.Owner },
            };
        }

        /// <summary>
        /// Same keys as GetSenseParameters, except that Space replaces Stream.
        /// </summary>
        public Dictionary<string, object> GetSaasParameters()
        {
            return new Dictionary<string, object>
            {
                { "LocalId", LocalProperties?.Id ?? "" },
                { "Id", Properties.Id },
                { "Name", Properties.Name },
                { "Space", Properties.Space },
                { "Owner", Properties.Owner }
            };
        }
    }

    /// <summary>
    /// App metadata that can be filtered, compared and sorted. It also records the project path it
    /// was loaded from.
    /// </summary>
    public class QSAppProperties : ComparableObjectBase, Helpers.IAppFilter
    {
        public string Description { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public QopsOwner Owner { get; set; }
        public bool Published { get; set; }
        public string ReleaseId { get; set; }
        public string Stream { get; set; }
        public string Space { get; set; }
        public string ThumbnailUrl { get; set; }
        /// <summary>
        /// Being internal, this is left out of the JSON produced by ToString, which serializes
        /// public properties. GetClosestAppProperty depends on it being set.
        /// </summary>
        internal string prjPath { get; set; }
        /// <summary>
        /// Starts empty, so callers can add per-server properties without creating the list first.
        /// </summary>
        public List<QlikSenseProperty> Properties { get; set; } = new List<QlikSenseProperty>();

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Uses the same "field=direction" rules and fallbacks as ReloadTaskOutput.Sort. Sorting by
        /// owner dereferences Owner, so every item needs a non-null Owner. Ascending on Published
        /// puts false before true.
        /// </summary>
        public static IEnumerable<QSAppProperties> Sort(IEnumerable<QSAppProperties> list, string sortValue)
        {
            if (string.IsNullOrEmpty(sortValue))
                return list.OrderBy(o => o.Name).ToList();

            var sorts = sortValue.Split('=');
            if (sorts.Count() == 2)
            {
                if (sorts[0].ToLower() == "id")
                {
                    if (sorts[1].ToLower() == "asc")
                        list = list.OrderBy(o => o.Id).ToList();
                    else if (sorts[1].ToLower() == "desc")
                        list = list.OrderByDescending(o => o.Id).ToList();
                }
                else if (sorts[0].ToLower() == "name")
                {
                    if (sorts[1].ToLower() == "asc")
                        list = list.OrderBy(o => o.Name).ToList();
                    else if (sorts[1].ToLower() == "desc")
                        list = list.OrderByDescending(o => o.Name).ToList();
                }
                else if (sorts[0].ToLower() == "owner")
                {
                    if (sorts[1].ToLower() == "asc")
                        list = list.OrderBy(o => o.Owner.name).ToList();
                    else if (sorts[1].ToLower() == "desc")
                        list = list.OrderByDescending(o => o.Owner.name).ToList();
                }
                else if (sorts[0].ToLower() == "published")
                {
                    if (sorts[1].ToLower() == "asc")
                        list = list.OrderBy(o => o.Published).ToList();
                    else if (sorts[1].ToLower() == "desc")
                        list = list.OrderByDescending(o => o.Published).ToList();
                }
                else if (sorts[0].ToLower() == "stream")
                {
                    if (sorts[1].ToLower() == "asc")
                        list = list.OrderBy(o => o.Stream).ToList();
                    else if (sorts[1].ToLower() == "desc")
                        list = list.OrderByDescending(o => o.Stream).ToList();
                }
                else
                {
                    Console.WriteLine("Check field for sorting. Available fields: Id, Name, Owner, Published, Stream");
                }
            }
            else
            {
                return list.OrderBy(o => o.Name).ToList();
            }

            return list;
        }

        /// <summary>
        /// rootDir is first turned into an absolute path. An entry matches when the parent
        /// directory of its prjPath equals that path exactly as a string. Example: rootDir
        /// "C:\work" matches prjPath "C:\work\app1". With no match the first entry is returned, and
        /// with an empty sequence the result is null.
        /// </summary>
        public static QSAppProperties GetClosestAppProperty(IEnumerable<QSAppProperties> properties, string rootDir)
        {
            var fullPath = System.IO.Path.GetFullPath(rootDir);

            // Directory.GetParent is called on each entry examined until a match is found, so
            // those entries need a non-null prjPath.
            return properties.FirstOrDefault(x => Directory.GetParent(x.prjPath).FullName == fullPath) ?? properties.FirstOrDefault();
        }
    }

    /// <summary>
    /// Custom property definition as delivered with each value, including the list of allowed
    /// choice values.
    /// </summary>
    public class Definition
    {
        public string[] choiceValues { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public object privileges { get; set; }
        public string valueType { get; set; }
    }

    /// <summary>
    /// Custom property value together with its definition. The id and modifiedDate are left out of
    /// both JSON and YAML output.
    /// </summary>
    public class QsCustomProperty
    {
        public DateTime createdDate { get; set; }
        public Definition definition { get; set; }

        [JsonIgnore]
        [YamlIgnore]
        public string id { get; set; }

        public string modifiedByUserName { get; set; }

        [JsonIgnore]
        [YamlIgnore]
        public DateTime modifiedDate { get; set; }

        public string schemaPath { get; set; }
        public string value { get; set; }
    }
}
