/*
 * Captures an engine generic object and its whole child tree in a form that can be written as JSON
 * or YAML, and rebuilds engine properties from it. Create writes the properties as indented JSON
 * and also parses them into an ExpandoObject, then calls itself for each child. ToProperties
 * reverses this: Properties, when set, is reserialized into PropertiesJson, and that text is read
 * into GenericObjectProperties. Objects of type "appprops" also get their state names, a fixed Id,
 * and a thumbnail URL whose app id is swapped for "_self" on capture and back on rebuild. Only
 * child ids are serialized; full children are excluded from output.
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
    public class QsGenericObject : ComparableObjectBase, IHierarchyAppObject
    {

        /// <summary>
        /// This single list backs both ChildrenFull and Children.
        /// </summary>
        [JsonIgnore]
        [YamlIgnore]
        private IEnumerable<QsGenericObject> _children;

        #region Json And Yaml
        public static QsGenericObject Create(IGenericObject value, IApp app)
        {
            IEnumerable<string> stateNames = null;
            if (value.Properties.Info.Type == "appprops")
            {
                stateNames = app.GetAppLayout().StateNames;
                // App-properties objects get the fixed Id "appprops" instead of their engine id.
                // The returned object takes its Id from this value.
                value.Properties.Info.Id = "appprops";

                var thumbnail = value.Properties.Get<string>("sheetLogoThumbnail.qStaticContentUrlDef.qUrl");

                if (thumbnail != null)
                {
                    value.Properties.Set<string>("sheetLogoThumbnail.qStaticContentUrlDef.qUrl", null);
                    // The nested Set writes the rewritten URL. For example, a URL containing this
                    // app's id has that id replaced with "_self".
                    value.Properties.Get<AbstractStructure>("sheetLogoThumbnail")
                        .Get<AbstractStructure>("qStaticContentUrlDef")
                        .Set<string>("qUrl", thumbnail.Replace(app.GetAppIdentifier().AppId, "_self"));
                }
            }

            var sb = new StringBuilder();
            var sw = new StringWriter(sb);

            var jsonWriter = new JsonTextWriter(sw)
            {
                Formatting = Formatting.Indented
            };

            // PropertiesJson comes from this indented writer, while the ExpandoObject is parsed
            // from Properties.ToString().
            value.Properties.WriteJson(jsonWriter);
            // Children are fetched lazily. ToList in the initializer below fetches them and calls
            // Create for each, with the same app.
            var children = value.GetChildInfos().Select(x => value.GetChild(x.Id));

            var converter = new ExpandoObjectConverter();
            var expandoObject = JsonConvert.DeserializeObject<ExpandoObject>(value.Properties.ToString(), converter);

            return new QsGenericObject()
            {
                Id = value.Properties.Info.Id,
                Name = value.Layout.Meta.Name,
                PropertiesJson = sb.ToString(),
                Properties = expandoObject,
                ChildrenFull = children.Select(x => Create(x, app)).ToList(),
                StateNames = stateNames
            };
        }

        public IEnumerable<string> StateNames { get; set; }

        public GenericObjectProperties ToProperties(IApp app, QopsMode mode)
        {
            if (Properties != null)
            {
                // Properties overrides PropertiesJson when set. If Properties is null,
                // PropertiesJson must already hold text, because StringReader throws
                // ArgumentNullException on null.
                PropertiesJson = JsonConvert.SerializeObject(Properties);
            }

            var properties = new GenericObjectProperties();
            properties.ReadJson(new Newtonsoft.Json.JsonTextReader(new StringReader(PropertiesJson)));

            if (properties.Info.Type == "appprops")
            {
                var url = properties.Get<string>("sheetLogoThumbnail.qStaticContentUrlDef.qUrl");
                if (url != null)
                {
                    properties.Set<string>("sheetLogoThumbnail.qStaticContentUrlDef.qUrl", null);
                    properties.Get<AbstractStructure>("sheetLogoThumbnail")
                        .Get<AbstractStructure>("qStaticContentUrlDef")
                        .Set<string>("qUrl", url.ChangeThumbnail(mode).Replace("_self", app.GetAppIdentifier().AppId));
                }
            }

            return properties;
        }

        [JsonIgnore]
        [YamlIgnore]
        public IEnumerable<IHierarchyAppObject> ChildrenFull
        {
            get => _children?.Cast<IHierarchyAppObject>();
            // Cast is lazy, so an element that is not a QsGenericObject fails only when the list
            // is enumerated.
            set => _children = value?.Cast<QsGenericObject>();
        }

        public IEnumerable<string> Children
        {
            get => _children?.Select(x => x.Id).ToList();
            set
            {
                // Deserialized ids become stub objects with only Id set. A null value leaves the
                // existing children unchanged.
                if (value != null) _children = value.Select(id => new QsGenericObject { Id = id }).ToList();
            }
        }
        public string Id { get; set; }
        public string Name { get; set; }
        public ExpandoObject Properties { get; set; }

        [JsonIgnore]
        [YamlIgnore]
        public string PropertiesJson { get; set; }

        #endregion

        #region IHierarchyAppObject Members

        public string GetObjectPath(string genericObjDir, string fileExtension, string parentFilePath = null)
        {
            // Top-level objects go under genericObjDir. Children go under the directory that holds
            // their parent's file.
            var genObjdir = parentFilePath == null ? genericObjDir : Path.GetDirectoryName(parentFilePath);
            var genObjPath = genObjdir.Cd(Id).Cd("genericObject" + fileExtension);
            // The directory is created before the path is returned, so callers can write the file
            // straight away.
            Directory.CreateDirectory(genObjdir.Cd(Id));
            return genObjPath;
        }

        public IHierarchyAppObject CreateInstance(string id, bool shouldProcess)
        {
            // The instance is changed in place and returned; no new object is made.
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
