/*
 * Models data connections with their connection details, owner, tags and custom properties, and
 * converts the full form into a DataConnection whose properties are bound to one server.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace QopsModule
{

    public class QrsDataConnectionFull : QrsDataConnectionInfo
    {
        [JsonProperty(PropertyName = "tags")]
        public List<Tag> Tags { get; set; }

        [JsonProperty(PropertyName = "customProperties")]
        public List<QopsCustomProperty> CustomProperties { get; set; }

        /// <summary>
        /// Copies each field across, including Id, whose internal getter is readable here. Tags and
        /// custom properties are passed with the given server to QrsExtensionFull.ToProperties.
        /// </summary>
        public DataConnection ToQopsDataConnection(string server)
        {
            return new DataConnection
            {
                Name = Name,
                Properties = QrsExtensionFull.ToProperties(Tags, CustomProperties, server),
                Architecture = Architecture,
                ConnectionString = ConnectionString,
                Id = Id,
                LogOn = LogOn,
                SchemaPath = SchemaPath,
                ModifiedDate = ModifiedDate,
                Owner = Owner,
                Type = Type,
                Username = Username
            };
        }

        public string QOpsVersion = QopsVersion.GetMajorVersion();
    }

    public class QrsDataConnectionInfo : QlikSenseBaseOutputNoId, IDataConnection
    {
        /// <summary>
        /// The getter is internal, so Id can be set from outside the assembly but read only inside
        /// it.
        /// </summary>
        public string Id { internal get; set; }

        [JsonProperty(PropertyName = "architecture")]
        [YamlMember(Alias = "architecture")]
        public string Architecture { get; set; }

        [JsonProperty(PropertyName = "connectionstring")]
        [YamlMember(Alias = "connectionstring")]
        public string ConnectionString { get; set; }

        [JsonProperty(PropertyName = "logOn")]
        [YamlMember(Alias = "logOn")]
        public int LogOn { get; set; }

        [JsonProperty(PropertyName = "type")]
        [YamlMember(Alias = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "username")]
        [YamlMember(Alias = "username")]
        public string Username { get; set; }

        /// <summary>
        /// JsonIgnore and YamlIgnore leave the date out of both formats despite the JsonProperty
        /// name, so it keeps its default unless it is set in code.
        /// </summary>
        [JsonIgnore]
        [YamlIgnore]
        [JsonProperty(PropertyName = "modifiedDate")]
        public System.DateTime ModifiedDate { get; set; }

        [JsonProperty(PropertyName = "owner")]
        [YamlMember(Alias = "owner")]
        public QrsOwner Owner { get; set; }

        [JsonProperty(PropertyName = "schemaPath")]
        [YamlMember(Alias = "schemaPath")]
        public string SchemaPath { get; set; }
    }
}
