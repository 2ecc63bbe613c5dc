// Stands in for the engine SDK: the JSON-backed base of every property and layout structure.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Qlik.Engine.Communication;

namespace Qlik.Engine
{
    /// <summary>
    /// A structure that wraps one JSON object. Typed properties of derived classes read and write
    /// the same object, so Get/Set and the typed properties always agree.
    /// </summary>
    [JsonConverter(typeof(AbstractStructureJsonConverter))]
    public class AbstractStructure
    {
        internal JObject Json;
        internal object SyncRoot;

        /// <summary>
        /// Creates an empty structure.
        /// </summary>
        public AbstractStructure()
        {
            Json = new JObject();
            SyncRoot = new object();
        }

        internal static AbstractStructure View(Type type, JObject json, object syncRoot)
        {
            var structure = (AbstractStructure)Activator.CreateInstance(type, true);
            structure.Json = json;
            structure.SyncRoot = syncRoot;
            return structure;
        }

        internal static T View<T>(JObject json, object syncRoot) where T : AbstractStructure
        {
            return (T)View(typeof(T), json, syncRoot);
        }

        /// <summary>
        /// A standalone structure of type T holding a deep copy of the given JSON.
        /// </summary>
        internal static T Copy<T>(JObject json) where T : AbstractStructure
        {
            return View<T>(json == null ? new JObject() : (JObject)json.DeepClone(), new object());
        }

        /// <summary>
        /// Reads the value at a dotted path (for example "a.b.c"); the default of T when absent.
        /// </summary>
        public T Get<T>(string path)
        {
            return Get(path, default(T));
        }

        /// <summary>
        /// Reads the value at a dotted path, or defaultValue when the path is absent or null.
        /// </summary>
        public T Get<T>(string path, T defaultValue)
        {
            lock (SyncRoot)
            {
                JToken token = Find(path);
                if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                {
                    return defaultValue;
                }

                return Convert<T>(token);
            }
        }

        /// <summary>
        /// Writes a value at a dotted path, creating the objects on the way.
        /// </summary>
        public void Set<T>(string path, T value)
        {
            lock (SyncRoot)
            {
                string[] parts = path.Split('.');
                JObject current = Json;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (!(current[parts[i]] is JObject next))
                    {
                        next = new JObject();
                        current[parts[i]] = next;
                    }

                    current = next;
                }

                current[parts[parts.Length - 1]] = ToToken(value);
            }
        }

        /// <summary>
        /// The same JSON seen as another structure type.
        /// </summary>
        public T As<T>() where T : AbstractStructure, new()
        {
            return View<T>(Json, SyncRoot);
        }

        /// <summary>
        /// Replaces the content of this structure with the JSON object the reader is at.
        /// </summary>
        public void ReadJson(JsonReader reader, QlikConnection connection = null)
        {
            JObject loaded = JObject.Load(reader);
            lock (SyncRoot)
            {
                Json.RemoveAll();
                foreach (JProperty property in loaded.Properties().ToList())
                {
                    property.Remove();
                    Json.Add(property);
                }
            }
        }

        /// <summary>
        /// Writes the JSON of this structure.
        /// </summary>
        public void WriteJson(JsonWriter writer)
        {
            lock (SyncRoot)
            {
                Json.WriteTo(writer);
            }

            writer.Flush();
        }

        /// <summary>
        /// The JSON of this structure.
        /// </summary>
        public override string ToString()
        {
            lock (SyncRoot)
            {
                return Json.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// The child object under key seen as TS; the object is created when absent.
        /// </summary>
        internal TS Structure<TS>(string key) where TS : AbstractStructure
        {
            lock (SyncRoot)
            {
                if (!(Json[key] is JObject child))
                {
                    child = new JObject();
                    Json[key] = child;
                }

                return View<TS>(child, SyncRoot);
            }
        }

        /// <summary>
        /// The objects of the array under key, each seen as TS; empty when absent.
        /// </summary>
        internal IEnumerable<TS> Structures<TS>(string key) where TS : AbstractStructure
        {
            lock (SyncRoot)
            {
                if (!(Json[key] is JArray array))
                {
                    return new List<TS>();
                }

                return array.OfType<JObject>().Select(x => View<TS>(x, SyncRoot)).ToList();
            }
        }

        /// <summary>
        /// Writes a list of structures as the array under key; null writes a JSON null.
        /// </summary>
        internal void SetStructures<TS>(string key, IEnumerable<TS> items) where TS : AbstractStructure
        {
            lock (SyncRoot)
            {
                Json[key] = items == null ? JValue.CreateNull() : new JArray(items.Select(x => ToToken(x)));
            }
        }

        private JToken Find(string path)
        {
            JToken current = Json;
            foreach (string part in path.Split('.'))
            {
                if (!(current is JObject obj))
                {
                    return null;
                }

                current = obj[part];
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        private T Convert<T>(JToken token)
        {
            if (typeof(AbstractStructure).IsAssignableFrom(typeof(T)))
            {
                return token is JObject obj ? (T)(object)View(typeof(T), obj, SyncRoot) : default(T);
            }

            if (typeof(T) == typeof(string) && !(token is JValue))
            {
                return (T)(object)token.ToString(Formatting.None);
            }

            return token.ToObject<T>();
        }

        private JToken ToToken(object value)
        {
            switch (value)
            {
                case null:
                    return JValue.CreateNull();
                case AbstractStructure structure:
                    return Attach(structure);
                case JToken token:
                    return token.Parent == null ? token : token.DeepClone();
                default:
                    return JToken.FromObject(value);
            }
        }

        /// <summary>
        /// Puts a structure's JSON into this one. A structure that is not yet part of another
        /// document becomes a view into this one; otherwise its JSON is copied.
        /// </summary>
        private JToken Attach(AbstractStructure structure)
        {
            lock (structure.SyncRoot)
            {
                if (structure.Json.Parent != null)
                {
                    return structure.Json.DeepClone();
                }

                structure.SyncRoot = SyncRoot;
                return structure.Json;
            }
        }
    }

    /// <summary>
    /// Lets Newtonsoft.Json read and write any structure as its own JSON.
    /// </summary>
    public class AbstractStructureJsonConverter : JsonConverter
    {
        /// <summary>
        /// True for every structure type.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(AbstractStructure).IsAssignableFrom(objectType);
        }

        /// <summary>
        /// Reads a structure of the requested type from its JSON.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var structure = (AbstractStructure)Activator.CreateInstance(objectType, true);
            structure.ReadJson(reader);
            return structure;
        }

        /// <summary>
        /// Writes a structure as its JSON.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is AbstractStructure structure)
            {
                structure.WriteJson(writer);
            }
            else
            {
                writer.WriteNull();
            }
        }
    }
}
