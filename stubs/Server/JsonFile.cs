// Stands in for the analytics server: the JSON files that keep its state in the data folder.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn.Server
{
    /// <summary>
    /// Reads and writes the JSON files of the data folder; a write goes through a temporary file.
    /// </summary>
    public static class JsonFile
    {
        /// <summary>
        /// The objects of a JSON array file, as copies; empty when there is no file.
        /// </summary>
        public static List<JsonObject> ReadArray(string path)
        {
            return File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path)).AsArray().OfType<JsonObject>().Select(x => x.DeepClone().AsObject()).ToList()
                : new List<JsonObject>();
        }

        /// <summary>
        /// Writes copies of the objects as a JSON array file.
        /// </summary>
        public static void WriteArray(string path, IEnumerable<JsonObject> items)
        {
            Write(path, new JsonArray(items.Select(x => (JsonNode)x.DeepClone()).ToArray()));
        }

        /// <summary>
        /// Writes a node, indented, through a temporary file.
        /// </summary>
        public static void Write(string path, JsonNode node)
        {
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, true);
        }
    }
}
