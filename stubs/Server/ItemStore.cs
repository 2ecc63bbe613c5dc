// Stands in for the analytics server: a list of repository items of one kind, kept as a file in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace StandIn.Server
{
    /// <summary>
    /// Items of one kind (tags, custom property definitions, extensions ...) in
    /// &lt;data&gt;/&lt;kind&gt;.json as [{ id, name, ... }].
    /// </summary>
    public sealed class ItemStore
    {
        private readonly object _sync = new object();
        private readonly string _file;

        /// <summary>
        /// The store of one kind in the given data folder.
        /// </summary>
        public ItemStore(string dataFolder, string kind)
        {
            Kind = kind;
            _file = Path.Combine(dataFolder, kind + ".json");
        }

        /// <summary>
        /// The kind, which names the file.
        /// </summary>
        public string Kind { get; }

        /// <summary>
        /// All items.
        /// </summary>
        public List<JsonObject> All()
        {
            lock (_sync)
            {
                return JsonFile.ReadArray(_file);
            }
        }

        /// <summary>
        /// The item with this id, or null.
        /// </summary>
        public JsonObject Get(string id)
        {
            return All().FirstOrDefault(x => string.Equals((string)x["id"], id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds an item under a new id; returns it.
        /// </summary>
        public JsonObject Add(JsonObject item)
        {
            lock (_sync)
            {
                item = item.DeepClone().AsObject();
                item["id"] = Guid.NewGuid().ToString();
                List<JsonObject> items = All();
                items.Add(item);
                JsonFile.WriteArray(_file, items);
                return item;
            }
        }

        /// <summary>
        /// Replaces the item with this id, keeping the id; false when there is none.
        /// </summary>
        public bool Put(string id, JsonObject item)
        {
            lock (_sync)
            {
                List<JsonObject> items = All();
                int index = items.FindIndex(x => string.Equals((string)x["id"], id, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    return false;
                }

                item = item.DeepClone().AsObject();
                item["id"] = items[index]["id"]?.DeepClone();
                items[index] = item;
                JsonFile.WriteArray(_file, items);
                return true;
            }
        }

        /// <summary>
        /// Deletes the item with this id; false when there is none.
        /// </summary>
        public bool Delete(string id)
        {
            lock (_sync)
            {
                List<JsonObject> items = All();
                int removed = items.RemoveAll(x => string.Equals((string)x["id"], id, StringComparison.OrdinalIgnoreCase));
                JsonFile.WriteArray(_file, items);
                return removed > 0;
            }
        }
    }
}
