/*
 * Describes a custom property definition with its name, choice values, object types and value
 * type, serialized to JSON and YAML under lowercase keys.
 */
using Newtonsoft.Json;
using YamlDotNet.Serialization;

namespace QopsModule
{
    public class QrsCustomProperty : QlikSenseBaseOutputNoId
    {
        public string Id { internal get; set; }

        [JsonProperty(PropertyName = "choiceValues")]
        [YamlMember(Alias = "choiceValues")]
        public string[] ChoiceValues { get; set; }

        public string description { get; set; }

        [JsonProperty(PropertyName = "objectTypes")]
        [YamlMember(Alias = "objectTypes")]
        public string[] ObjectTypes { get; set; }

        public object privileges { get; set; }

        [JsonProperty(PropertyName = "valueType")]
        [YamlMember(Alias = "valueType")]
        public string ValueType { get; set; }

        public string QOpsVersion = QopsVersion.GetMajorVersion();
    }

    public class QrsCustomPropertyFull : QrsCustomProperty
    {
        /// <summary>
        /// Hides the base Id with a public getter; a value set through a QrsCustomProperty
        /// reference lands in the base property instead.
        /// </summary>
        public string Id { get; set; }
    }
}
