/*
 * Converts an engine dimension into an Id, Name and properties snapshot that can be saved as JSON
 * or YAML, and back into DimensionProperties. Create parses the engine's property text into an
 * ExpandoObject, and builds PropertiesJson by serializing that object. ToProperties uses
 * Properties when set, otherwise PropertiesJson. CreateInstance changes the current object and
 * returns it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Qlik.Engine;
using Qlik.Sense.Client;
using QopsModule.Helpers;
using System.Dynamic;
using System.IO;
using YamlDotNet.Serialization;

namespace QopsModule
{
    public class QsDimension : ComparableObjectBase, IAppObject
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public ExpandoObject Properties { get; set; }

        [JsonIgnore]
        [YamlIgnore]
        public string PropertiesJson { get; set; }

        #region Json And Yaml

        public static QsDimension Create(IGenericDimension dimension)
        {
            var converter = new ExpandoObjectConverter();
            var expandoObject = JsonConvert.DeserializeObject<ExpandoObject>(dimension.Properties.ToString(), converter);
            return new QsDimension
            {
                Id = dimension.Id,
                Name = dimension.Layout.Meta.Name,
                Properties = expandoObject,
                PropertiesJson = JsonConvert.SerializeObject(expandoObject)
            };
        }

        public DimensionProperties ToProperties()
        {
            if (Properties != null)
            {
                // Properties overrides PropertiesJson; if both are null, the StringReader below
                // throws.
                PropertiesJson = JsonConvert.SerializeObject(Properties);
            }

            var properties = new DimensionProperties();
            properties.ReadJson(new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(PropertiesJson)));
            return properties;
        }
        #endregion

        #region IAppObject Members

        public string GetObjectPath(string dimsDirPath, string fileExtension)
        {
            var filePath = dimsDirPath.Cd(Id).Cd("dimension" + fileExtension);
            // The directory is created before the path is returned, so the file can be written at
            // once.
            Directory.CreateDirectory(dimsDirPath.Cd(Id));
            return filePath;
        }

        public IAppObject CreateInstance(string id, bool shouldProcess)
        {
            // Changes this instance in place and returns it.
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
