/*
 * Holds the name, type and SHA of a file entry and the source and destination paths of a move,
 * mapped by Newtonsoft.Json to the JSON keys name, type, sha, from and to.
 */
namespace QopsModule
{
    public class FileInfo
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "name")]
        public string Filename { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "sha")]
        public string Sha { get; set; }
    }

    public class MoveInfo
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "from")]
        public string From { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "to")]
        public string To { get; set; }
    }
}
