/*
 * Converts an engine measure into an Id, Name and properties snapshot that can be saved as JSON or
 * YAML, and back into GenericMeasureProperties. Create writes the properties once as indented JSON
 * and uses that same text for both the ExpandoObject and PropertiesJson. ToProperties prefers
 * Properties when set and otherwise reads PropertiesJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Qlik.Engine;
using Qlik.Sense.Client;
using QopsModule.Helpers;
using System.Dynamic;
using System.IO;
using System.Text;
using YamlDotNet.Serialization;

namespace QopsModule
{
    public class QsMeasure : ComparableObjectBase, IAppObject
    {
        /// <summary>
        /// Unlike the other object types, this returns a new measure and leaves the current
        /// instance untouched.
        /// </summary>
        public IAppObject CreateInstance(string id, bool shouldProcess)
        {
            return new QsMeasure
            {
                Id = id,
                ShouldProcess = shouldProcess
            };
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public ExpandoObject Properties { get; set; }

        [JsonIgnore]
        [YamlIgnore]
        public string PropertiesJson { get; set; }

        #region Json And Yaml
        public static QsMeasure Create(IGenericMeasure measure)
        {
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);

            var jsonWriter = new JsonTextWriter(sw)
            {
                Formatting = Formatting.Indented
            };

            measure.Properties.WriteJson(jsonWriter);
            var converter = new ExpandoObjectConverter();

            var expandoObject = JsonConvert.DeserializeObject<ExpandoObject>(sb.ToString(), converter);

            return new QsMeasure
            {
                Id = measure.Id,
                Name = measure.Layout.Meta.Name,
                Properties = expandoObject,
                PropertiesJson = Check(sb)
            };
        }

        /// <summary>
        /// Returns the builder's text unchanged.
        /// </summary>
        public static string Check(StringBuilder sb)
        {
            return sb.ToString();
        }

        public GenericMeasureProperties ToProperties()
        {
            if (Properties != null)
            {
                // Edits to Properties override PropertiesJson. If both are null, the StringReader
                // below throws.
                PropertiesJson = JsonConvert.SerializeObject(Properties);
            }

            var properties = new GenericMeasureProperties();
            properties.ReadJson(new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(PropertiesJson)));

            return properties;
        }
        #endregion

        #region IAppObject Members

        public string GetObjectPath(string measDirPath, string fileExtension)
        {
            var filePath = measDirPath.Cd(Id).Cd("measure" + fileExtension);
            // The measure's directory is created so that the returned file path can be written at
            // once.
            Directory.CreateDirectory(measDirPath.Cd(Id));
            return filePath;
        }


        [JsonIgnore]
        [YamlIgnore]
        public bool ShouldProcess { get; set; } = true;
        #endregion
    }

}
