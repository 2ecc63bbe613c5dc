/*
 * Defines tag models: a named tag with privileges, a tag bound to a server, and a tag with an id.
 */
using Newtonsoft.Json;
using YamlDotNet.Serialization;

namespace QopsModule
{
    public class Tag : QlikSenseTag
    {
        public string server { internal get; set; }
    }

    public class TagWithId : QlikSenseBaseOutput
    {
        public object privileges { get; set; }
    }

    public class QlikSenseTag : QlikSenseBaseOutputNoId
    {
        public string Id { internal get; set; }
        [JsonProperty(PropertyName = "privileges")]
        [YamlMember(Alias = "privileges")]
        public string Privileges { get; set; }

        /// <summary>
        /// Copies name and privileges into a server-bound Tag; Id is not carried over.
        /// </summary>
        public Tag ToTag(string server)
        {
            return new Tag
            {
                Name = Name,
                Privileges = Privileges,
                server = server
            };
        }

        public string QOpsVersion = QopsVersion.GetMajorVersion();
    }
}
