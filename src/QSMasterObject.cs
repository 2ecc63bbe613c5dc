/*
 * Captures an engine master object and its child tree, replacing this app's id with "_self" so
 * that the saved properties hold no app id, and rebuilds properties for a given app id. Create
 * rewrites the hyphen-escaped id inside "markdown", then replaces the id throughout the properties
 * JSON and recursively captures the children. ToProperties reverses this: it restores the id in
 * the JSON and re-escapes it inside markdown. Unlike the generic object, Create leaves
 * PropertiesJson unset, and ToProperties returns empty properties when Properties is null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Qlik.Engine;
using QopsModule.Helpers;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using YamlDotNet.Serialization;

namespace QopsModule
{
    public class QsMasterObject : ComparableObjectBase, IHierarchyAppObject
    {
        #region Json And Yaml
        [JsonIgnore]
        [YamlIgnore]
        private IEnumerable<QsMasterObject> _children;

        [JsonIgnore]
        [YamlIgnore]
        public IEnumerable<IHierarchyAppObject> ChildrenFull
        {
            get => _children?.Cast<IHierarchyAppObject>();
            // Elements are cast to QsMasterObject lazily, when the list is enumerated.
            set => _children = value?.Cast<QsMasterObject>();
        }

        public IEnumerable<string> Children
        {
            get => _children?.Select(x => x.Id).ToList();
            set
            {
                // A null value keeps the current children; ids otherwise become stubs with only Id
                // set.
                if (value != null) _children = value.Select(id => new QsMasterObject { Id = id }).ToList();
            }
        }

        public static QsMasterObject Create(IGenericObject value, IApp app)
        {
            var appId = app.GetAppIdentifier().AppId;
            // Each hyphen gets a backslash before it, for example "ab-cd" becomes "ab\-cd". This
            // escaped form is the one searched for in markdown.
            var appIdWithEscape = appId.Replace("-", "\\-");
            var markdown = value.Properties?.Get<string>("markdown");
            if (!string.IsNullOrEmpty(markdown))
            {
                var withSelf = markdown.Replace(appIdWithEscape, "_self");

                // The change is made on value.Properties itself, which is then serialized below.
                value.Properties.Set<string>("markdown", withSelf);
            }

            var sb = new StringBuilder();
            var sw = new StringWriter(sb);

            var jsonWriter = new JsonTextWriter(sw)
            {
                Formatting = Formatting.Indented
            };

            value.Properties.WriteJson(jsonWriter);
            // Children are captured by recursive calls to Create with the same app.
            var children = value.GetChildInfos().Select(x => value.GetChild(x.Id));

            var converter = new ExpandoObjectConverter();

            return new QsMasterObject()
            {
                Id = value.Id,
                Name = value.Layout.Meta.Name,
                Properties = JsonConvert.DeserializeObject<ExpandoObject>(sb.ToString().ReplaceAppIdInJson("_self").Replace(appId, "_self"), converter),
                ChildrenFull = children.Select(x => Create(x, app)).ToList()
            };
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public ExpandoObject Properties { get; set; }

        [JsonIgnore]
        [YamlIgnore]
        public string PropertiesJson { get; set; }

        public MasterObjectProperties ToProperties(string appId, QopsMode mode)
        {
            var prop = new MasterObjectProperties();
            // With Properties null, nothing is read and a blank MasterObjectProperties is
            // returned; PropertiesJson is left as it was.
            if (Properties != null)
            {
                PropertiesJson = JsonConvert.SerializeObject(Properties);
                PropertiesJson = PropertiesJson.ReplaceAppIdInJson(appId).Replace("_self", appId);

                prop.ReadJson(new Newtonsoft.Json.JsonTextReader(new StringReader(PropertiesJson)));

                var markdown = prop?.Get<string>("markdown");

                if (!string.IsNullOrEmpty(markdown))
                {
                    // The replacement above has already turned "_self" into appId here.
                    var appIdWithEscape = appId.Replace("-", "\\-");
                    // For example, with appId "ab-cd", markdown text "ab-cd" becomes "ab\-cd", the
                    // form Create searched for.
                    var withAppId = markdown.Replace(appId, appIdWithEscape);

                    prop.Set<string>("markdown", withAppId);
                }
            }

            return prop;
        }
        #endregion

        #region IHierarchyAppObject Members

        public string GetObjectPath(string masterObjDir, string fileExtension, string parentFilePath = null)
        {
            // Top-level objects go under masterObjDir, children under their parent file's
            // directory.
            var masObjDir = parentFilePath == null ? masterObjDir : Path.GetDirectoryName(parentFilePath);
            var masObjPath = masObjDir.Cd(Id).Cd("masterObject" + fileExtension);
            Directory.CreateDirectory(masObjDir.Cd(Id));
            return masObjPath;
        }

        public IHierarchyAppObject CreateInstance(string id, bool shouldProcess)
        {
            // The instance is changed in place and returned.
            Id = id;
            ShouldProcess = shouldProcess;

            return this;
        }

        [JsonIgnore]
        [YamlIgnore]
        public bool ShouldProcess { get; set; } = true;
        #endregion
    }

}
