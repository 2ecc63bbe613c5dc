// Stands in for the engine SDK: an open app, working in memory on the JSON document read from the stand-in server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Qlik.Engine.Communication;

namespace Qlik.Engine
{
    /// <summary>
    /// An open app.
    /// </summary>
    public interface IApp : IDisposable
    {
        /// <summary>
        /// The connection the app is open on.
        /// </summary>
        QlikConnection Session { get; }

        /// <summary>
        /// Runs the load script: records the reload time and the variables the script sets. A
        /// script with an unclosed quote, bracket or parenthesis fails (false) and changes nothing.
        /// </summary>
        bool DoReload(int mode = 0, bool partial = false, bool debug = false);

        /// <summary>
        /// Writes the app back to the server.
        /// </summary>
        void DoSave();

        /// <summary>
        /// Publishes the app to a stream under a name.
        /// </summary>
        void Publish(string streamId, string name);

        /// <summary>
        /// A copy of the app properties.
        /// </summary>
        NxAppProperties GetAppProperties();

        /// <summary>
        /// Replaces the app properties.
        /// </summary>
        void SetAppProperties(NxAppProperties props);

        /// <summary>
        /// The app layout.
        /// </summary>
        NxAppLayout GetAppLayout();

        /// <summary>
        /// Adds an alternate state; false when it exists.
        /// </summary>
        bool AddAlternateState(string stateName);

        /// <summary>
        /// Replaces the load script.
        /// </summary>
        void SetScript(string script);

        /// <summary>
        /// The load script.
        /// </summary>
        string GetScript();

        /// <summary>
        /// Id and type of every object, dimension, measure, variable and bookmark.
        /// </summary>
        IEnumerable<NxInfo> GetAllInfos();

        /// <summary>
        /// A field by name.
        /// </summary>
        Field GetField(string fieldName);

        /// <summary>
        /// Creates a top-level generic object.
        /// </summary>
        CreateGenericObjectResult CreateGenericObject(GenericObjectProperties prop);

        /// <summary>
        /// Any generic object by id (children included), or null.
        /// </summary>
        GenericObject GetGenericObject(string id);

        /// <summary>
        /// Removes a generic object and its children.
        /// </summary>
        bool DestroyGenericObject(string id);

        /// <summary>
        /// A bookmark or snapshot by id, or null.
        /// </summary>
        GenericBookmark GetGenericBookmark(string id);

        /// <summary>
        /// Creates a bookmark of the current selections and variable values.
        /// </summary>
        GenericBookmark CreateGenericBookmark(GenericBookmarkProperties prop);

        /// <summary>
        /// Creates a bookmark that also keeps the soft patches of the sheets.
        /// </summary>
        GenericBookmark CreateBookmarkEx(GenericBookmarkProperties prop);

        /// <summary>
        /// Removes a bookmark or snapshot.
        /// </summary>
        bool DestroyGenericBookmark(string id);

        /// <summary>
        /// Creates a dimension.
        /// </summary>
        IGenericDimension CreateGenericDimension(GenericDimensionProperties prop);

        /// <summary>
        /// Removes a dimension.
        /// </summary>
        bool DestroyGenericDimension(string id);

        /// <summary>
        /// Creates a measure.
        /// </summary>
        IGenericMeasure CreateGenericMeasure(GenericMeasureProperties prop);

        /// <summary>
        /// Removes a measure.
        /// </summary>
        bool DestroyGenericMeasure(string id);

        /// <summary>
        /// A variable by id, or null.
        /// </summary>
        GenericVariable GetVariableById(string id);

        /// <summary>
        /// A variable by name, or null.
        /// </summary>
        GenericVariable GetVariableByName(string name);

        /// <summary>
        /// Creates a variable; fails when the name is taken.
        /// </summary>
        GenericVariable CreateVariableEx(GenericVariableProperties prop);

        /// <summary>
        /// Removes a variable that the script did not make.
        /// </summary>
        bool DestroyVariableById(string id);

        /// <summary>
        /// Removes a variable that the script did not make.
        /// </summary>
        bool DestroyVariableByName(string name);

        /// <summary>
        /// The content libraries of the app.
        /// </summary>
        ContentLibraryList GetContentLibraries();

        /// <summary>
        /// The files of a content library, or null.
        /// </summary>
        StaticContentList GetLibraryContent(string name);

        /// <summary>
        /// The search selections as a set modifier, for example &lt;[A]={"=x"}&gt;.
        /// </summary>
        string GetSetAnalysis();

        /// <summary>
        /// Clears all selections but those of one-and-only-one fields.
        /// </summary>
        void ClearAll();

        /// <summary>
        /// A dimension by id, or null.
        /// </summary>
        IGenericDimension GetGenericDimension(string id);

        /// <summary>
        /// A measure by id, or null.
        /// </summary>
        IGenericMeasure GetGenericMeasure(string id);

        /// <summary>
        /// Writes the app back to the server.
        /// </summary>
        void SaveObjects();
    }

    /// <summary>
    /// Result of creating a generic object.
    /// </summary>
    public class CreateGenericObjectResult
    {
        /// <summary>
        /// The new object.
        /// </summary>
        public GenericObject Return { get; internal set; }
    }

    /// <summary>
    /// The app document and the operations on it. Every call locks the document.
    /// </summary>
    internal sealed class App : IApp
    {
        internal readonly object Sync = new object();
        internal readonly JObject Doc;
        private readonly Location _location;

        internal App(Location location, JObject document)
        {
            _location = location;
            Doc = document;
            Session = new QlikConnection { Session = new Session { AppIdentifier = Identifier() } };
        }

        public QlikConnection Session { get; }

        internal string Id => (string)Doc["id"];

        public bool DoReload(int mode = 0, bool partial = false, bool debug = false)
        {
            lock (Sync)
            {
                // DoReload in this stub neither runs the script nor loads any data; its only check
                // is for an unclosed quote, bracket or parenthesis. The engine parses the whole
                // script, so a script with other errors still returns true here, where the engine
                // would fail the reload.
                if (HasSyntaxError(GetScript() ?? ""))
                {
                    return false;
                }

                Doc["lastReloadTime"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                JArray variables = Nodes.Arr(Doc, "variables");
                foreach (JObject old in variables.OfType<JObject>().Where(x => (bool?)x["qIsScriptCreated"] == true).ToList())
                {
                    old.Remove();
                }

                // Variables come only from lines that begin with SET or LET. A LET is kept as
                // unevaluated text, just like a SET, unlike the engine, which evaluates the
                // expression of a LET. A statement must end on its own line, and it ends at the
                // first semicolon. For example, SET x = 'a;b'; is read as the text 'a.
                var statements = new Regex(@"^\s*(SET|LET)\s+([^\s=]+)\s*=\s*(.*?)\s*;", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                foreach (Match match in statements.Matches(GetScript() ?? ""))
                {
                    string name = match.Groups[2].Value;
                    string definition = match.Groups[3].Value;
                    JObject existing = FindVariable(name, null);
                    if (existing != null)
                    {
                        existing["qValue"] = JObject.FromObject(Values.FromText(definition.Trim('\'')));
                        continue;
                    }

                    var props = new JObject
                    {
                        ["qInfo"] = new JObject { ["qId"] = NewId(), ["qType"] = "variable" },
                        ["qName"] = name,
                        ["qDefinition"] = definition
                    };
                    variables.Add(new JObject
                    {
                        ["qProperty"] = props,
                        ["qMeta"] = new JObject(),
                        ["qIsScriptCreated"] = true,
                        ["qValue"] = JObject.FromObject(Values.FromText(definition.Trim('\'')))
                    });
                }

                return true;
            }
        }

        /// <summary>
        /// Whether a script leaves a quote, bracket or parenthesis open (comments left aside).
        /// </summary>
        private static bool HasSyntaxError(string script)
        {
            var open = new Stack<char>();
            for (int i = 0; i < script.Length; i++)
            {
                char c = script[i];
                char top = open.Count > 0 ? open.Peek() : '\0';
                bool quoted = top == '\'' || top == '"' || top == '[';
                if (!quoted && c == '/' && i + 1 < script.Length && (script[i + 1] == '/' || script[i + 1] == '*'))
                {
                    int end = script[i + 1] == '/' ? script.IndexOf('\n', i) : script.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? script.Length : end + (script[i + 1] == '/' ? 0 : 1);
                    continue;
                }

                if (quoted && c == (top == '[' ? ']' : top))
                {
                    open.Pop();
                }
                else if (!quoted && (c == '\'' || c == '"' || c == '[' || c == '('))
                {
                    open.Push(c);
                }
                else if (!quoted && c == ')' && top == '(')
                {
                    open.Pop();
                }
            }

            return open.Count > 0;
        }

        public void DoSave()
        {
            lock (Sync)
            {
                _location.SaveDocument(Id, Doc);
            }
        }

        /// <summary>
        /// Same as DoSave in this stub: the whole document is written. The engine's SaveObjects
        /// saves the modified objects and not the data model, but no data model exists here apart
        /// from the document.
        /// </summary>
        public void SaveObjects()
        {
            DoSave();
        }

        public void Publish(string streamId, string name)
        {
            lock (Sync)
            {
                DoSave();
                JObject published = _location.PublishDocument(Id, streamId, name);
                Doc.RemoveAll();
                foreach (JProperty property in published.Properties().ToList())
                {
                    property.Remove();
                    Doc.Add(property);
                }

                Session.Session.AppIdentifier = Identifier();
            }
        }

        public NxAppProperties GetAppProperties()
        {
            lock (Sync)
            {
                return AbstractStructure.Copy<NxAppProperties>(Nodes.Obj(Doc, "appProperties"));
            }
        }

        public void SetAppProperties(NxAppProperties props)
        {
            JObject json;
            lock (props.SyncRoot)
            {
                json = (JObject)props.Json.DeepClone();
            }

            lock (Sync)
            {
                Doc["appProperties"] = json;
            }
        }

        public NxAppLayout GetAppLayout()
        {
            lock (Sync)
            {
                // The layout holds only the title, the alternate state names and the last reload
                // time. The engine's app layout also carries other members, such as qFileName and
                // qHasScript, and those are absent here.
                var layout = new JObject
                {
                    ["qTitle"] = Doc["name"]?.DeepClone(),
                    ["qStateNames"] = Nodes.Arr(Doc, "stateNames").DeepClone(),
                    ["qLastReloadTime"] = Doc["lastReloadTime"]?.DeepClone()
                };
                return AbstractStructure.View<NxAppLayout>(layout, new object());
            }
        }

        public bool AddAlternateState(string stateName)
        {
            lock (Sync)
            {
                JArray states = Nodes.Arr(Doc, "stateNames");
                if (states.Any(x => (string)x == stateName))
                {
                    return false;
                }

                states.Add(stateName);
                return true;
            }
        }

        public void SetScript(string script)
        {
            lock (Sync)
            {
                Doc["script"] = script;
            }
        }

        public string GetScript()
        {
            lock (Sync)
            {
                return (string)Doc["script"];
            }
        }

        public IEnumerable<NxInfo> GetAllInfos()
        {
            lock (Sync)
            {
                var infos = AllObjectNodes().Select(InfoFor).ToList();
                foreach (string key in new[] { "dimensions", "measures", "variables", "bookmarks" })
                {
                    infos.AddRange(Nodes.Arr(Doc, key).OfType<JObject>().Select(x => AbstractStructure.Copy<NxInfo>(Nodes.Info(x))));
                }

                return infos;
            }
        }

        public Field GetField(string fieldName)
        {
            return new Field(this, fieldName);
        }

        public CreateGenericObjectResult CreateGenericObject(GenericObjectProperties prop)
        {
            lock (Sync)
            {
                JObject node = NewObjectNode(prop);
                Nodes.Arr(Doc, "objects").Add(node);
                return new CreateGenericObjectResult { Return = HandleFor(node) };
            }
        }

        public GenericObject GetGenericObject(string id)
        {
            lock (Sync)
            {
                JObject node = AllObjectNodes().FirstOrDefault(x => Nodes.Id(x) == id);
                return node == null ? null : HandleFor(node);
            }
        }

        public bool DestroyGenericObject(string id)
        {
            lock (Sync)
            {
                JObject node = AllObjectNodes().FirstOrDefault(x => Nodes.Id(x) == id);
                node?.Remove();
                return node != null;
            }
        }

        public GenericBookmark GetGenericBookmark(string id)
        {
            lock (Sync)
            {
                JObject node = Find("bookmarks", id);
                return node == null ? null : new GenericBookmark(this, node);
            }
        }

        public GenericBookmark CreateGenericBookmark(GenericBookmarkProperties prop)
        {
            return CreateBookmark(prop, false);
        }

        public GenericBookmark CreateBookmarkEx(GenericBookmarkProperties prop)
        {
            return CreateBookmark(prop, true);
        }

        public bool DestroyGenericBookmark(string id)
        {
            return Destroy("bookmarks", id);
        }

        public IGenericDimension CreateGenericDimension(GenericDimensionProperties prop)
        {
            lock (Sync)
            {
                JObject node = NewNode(prop, "dimension", "dimensions");
                Nodes.Arr(Doc, "dimensions").Add(node);
                return new GenericDimension(this, node);
            }
        }

        public bool DestroyGenericDimension(string id)
        {
            return Destroy("dimensions", id);
        }

        public IGenericMeasure CreateGenericMeasure(GenericMeasureProperties prop)
        {
            lock (Sync)
            {
                JObject node = NewNode(prop, "measure", "measures");
                Nodes.Arr(Doc, "measures").Add(node);
                return new Qlik.Sense.Client.Measure(this, node);
            }
        }

        public bool DestroyGenericMeasure(string id)
        {
            return Destroy("measures", id);
        }

        public IGenericDimension GetGenericDimension(string id)
        {
            lock (Sync)
            {
                JObject node = Find("dimensions", id);
                return node == null ? null : new GenericDimension(this, node);
            }
        }

        public IGenericMeasure GetGenericMeasure(string id)
        {
            lock (Sync)
            {
                JObject node = Find("measures", id);
                return node == null ? null : new Qlik.Sense.Client.Measure(this, node);
            }
        }

        public GenericVariable GetVariableById(string id)
        {
            lock (Sync)
            {
                JObject node = FindVariable(null, id);
                return node == null ? null : new GenericVariable(this, node);
            }
        }

        public GenericVariable GetVariableByName(string name)
        {
            lock (Sync)
            {
                JObject node = FindVariable(name, null);
                return node == null ? null : new GenericVariable(this, node);
            }
        }

        public GenericVariable CreateVariableEx(GenericVariableProperties prop)
        {
            lock (Sync)
            {
                string name = prop.Name;
                if (FindVariable(name, null) != null)
                {
                    throw new MethodInvocationException($"Variable already exists [{name}]");
                }

                JObject node = NewNode(prop, "variable", "variables");
                node["qIsScriptCreated"] = false;
                Nodes.Arr(Doc, "variables").Add(node);
                return new GenericVariable(this, node);
            }
        }

        public bool DestroyVariableById(string id)
        {
            lock (Sync)
            {
                return DestroyVariable(FindVariable(null, id));
            }
        }

        public bool DestroyVariableByName(string name)
        {
            lock (Sync)
            {
                return DestroyVariable(FindVariable(name, null));
            }
        }

        public ContentLibraryList GetContentLibraries()
        {
            lock (Sync)
            {
                return AbstractStructure.Copy<ContentLibraryList>(new JObject { ["qItems"] = Nodes.Arr(Doc, "contentLibraries") });
            }
        }

        public StaticContentList GetLibraryContent(string name)
        {
            lock (Sync)
            {
                JObject library = Nodes.Arr(Doc, "contentLibraries").OfType<JObject>().FirstOrDefault(x => (string)x["qName"] == name);
                return library == null ? null : AbstractStructure.Copy<StaticContentList>(new JObject { ["qItems"] = Nodes.Arr(library, "qItems") });
            }
        }

        public string GetSetAnalysis()
        {
            lock (Sync)
            {
                // Only fields selected by search text appear, each as its search string. A field
                // whose selection is held only as selected values is left out. The engine builds
                // the expression from all current selections. For example, a search "=x" on field
                // A gives <[A]={"=x"}>.
                var parts = Nodes.Obj(Doc, "fields").Properties()
                    .Where(x => x.Value["qSearch"]?.Type == JTokenType.String)
                    .Select(x => $"[{x.Name}]={{\"{(string)x.Value["qSearch"]}\"}}")
                    .ToList();
                return parts.Any() ? "<" + string.Join(",", parts) + ">" : "";
            }
        }

        public void ClearAll()
        {
            lock (Sync)
            {
                foreach (JProperty field in Nodes.Obj(Doc, "fields").Properties())
                {
                    new Field(this, field.Name).Clear();
                }
            }
        }

        public void Dispose()
        {
        }

        internal IEnumerable<JObject> AllObjectNodes()
        {
            return Nodes.Arr(Doc, "objects").OfType<JObject>().SelectMany(Nodes.WithDescendants).ToList();
        }

        internal IEnumerable<JObject> TopObjectNodes(string type)
        {
            return Nodes.Arr(Doc, "objects").OfType<JObject>().Where(x => Nodes.Type(x) == type).ToList();
        }

        internal JObject Find(string collection, string id)
        {
            return Nodes.Arr(Doc, collection).OfType<JObject>().FirstOrDefault(x => Nodes.Id(x) == id);
        }

        /// <summary>
        /// The handle type for an object node: sheets, master objects, or plain generic objects.
        /// </summary>
        internal GenericObject HandleFor(JObject node)
        {
            switch (Nodes.Type(node))
            {
                case "sheet":
                    return GenericObject.Wrap<Qlik.Sense.Client.Sheet>(this, node);
                case "masterobject":
                    return GenericObject.Wrap<Qlik.Sense.Client.MasterObject>(this, node);
                default:
                    return GenericObject.Wrap<GenericObject>(this, node);
            }
        }

        internal NxInfo InfoFor(JObject node)
        {
            var info = AbstractStructure.Copy<NxInfo>(Nodes.Info(node));
            info.Resolve = () =>
            {
                lock (Sync)
                {
                    return HandleFor(node);
                }
            };
            return info;
        }

        /// <summary>
        /// A new object node from properties: an id is made when the properties have none; an id
        /// that is taken fails.
        /// </summary>
        internal JObject NewObjectNode(AbstractStructure prop)
        {
            JObject node = NewNode(prop, null, null);
            if (AllObjectNodes().Any(x => Nodes.Id(x) == Nodes.Id(node)))
            {
                throw new MethodInvocationException($"Object already exists [{Nodes.Id(node)}]");
            }

            node["qChildren"] = new JArray();
            return node;
        }

        /// <summary>
        /// The meta data of a new object: owner is the connected user.
        /// </summary>
        internal JObject NewMeta()
        {
            JObject user = _location.User();
            return new JObject
            {
                ["createdDate"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ["published"] = false,
                ["approved"] = false,
                ["owner"] = new JObject { ["userDirectory"] = user["userDirectory"]?.DeepClone(), ["userId"] = user["userId"]?.DeepClone() },
                ["ownerId"] = user["userId"]?.DeepClone()
            };
        }

        internal static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        private JObject NewNode(AbstractStructure prop, string type, string collection)
        {
            JObject props;
            lock (prop.SyncRoot)
            {
                props = (JObject)prop.Json.DeepClone();
            }

            JObject info = Nodes.Obj(props, "qInfo");
            if (string.IsNullOrEmpty((string)info["qId"]))
            {
                info["qId"] = NewId();
            }

            if (type != null && string.IsNullOrEmpty((string)info["qType"]))
            {
                info["qType"] = type;
            }

            if (collection != null && Find(collection, (string)info["qId"]) != null)
            {
                throw new MethodInvocationException($"Object already exists [{(string)info["qId"]}]");
            }

            return new JObject { ["qProperty"] = props, ["qMeta"] = NewMeta() };
        }

        private bool Destroy(string collection, string id)
        {
            lock (Sync)
            {
                JObject node = Find(collection, id);
                node?.Remove();
                return node != null;
            }
        }

        private JObject FindVariable(string name, string id)
        {
            return Nodes.Arr(Doc, "variables").OfType<JObject>().FirstOrDefault(x =>
                (name != null && (string)x["qProperty"]?["qName"] == name) || (id != null && Nodes.Id(x) == id));
        }

        private static bool DestroyVariable(JObject node)
        {
            if (node == null || (bool?)node["qIsScriptCreated"] == true)
            {
                return false;
            }

            node.Remove();
            return true;
        }

        private GenericBookmark CreateBookmark(GenericBookmarkProperties prop, bool withPatches)
        {
            lock (Sync)
            {
                JObject node = NewNode(prop, "bookmark", "bookmarks");
                var fields = new JObject();
                foreach (JProperty field in Nodes.Obj(Doc, "fields").Properties())
                {
                    if (Field.HasSelection((JObject)field.Value))
                    {
                        fields[field.Name] = new JObject { ["qSelected"] = field.Value["qSelected"]?.DeepClone(), ["qSearch"] = field.Value["qSearch"]?.DeepClone() };
                    }
                }

                var variableItems = new JArray(Nodes.Arr(Doc, "variables").OfType<JObject>()
                    .Where(x => (bool?)x["qProperty"]?["qIncludeInBookmark"] == true)
                    .Select(x => new JObject { ["qName"] = x["qProperty"]["qName"]?.DeepClone(), ["qValue"] = GenericVariable.ValueOf(x) }));
                var patches = new JArray();
                if (withPatches)
                {
                    foreach (JObject top in Nodes.Arr(Doc, "objects").OfType<JObject>())
                    {
                        JObject patch = Nodes.CollectPatches(top);
                        if (patch != null)
                        {
                            patches.Add(patch);
                        }
                    }
                }

                node["qState"] = new JObject { ["fields"] = fields, ["qVariableItems"] = variableItems, ["qPatches"] = patches };
                Nodes.Arr(Doc, "bookmarks").Add(node);
                return new GenericBookmark(this, node);
            }
        }

        private AppIdentifier Identifier()
        {
            var meta = new JObject
            {
                ["published"] = Doc["published"]?.DeepClone() ?? false,
                ["publishTime"] = Doc["publishTime"]?.DeepClone(),
                ["stream"] = Doc["stream"]?.DeepClone(),
                ["owner"] = Doc["owner"]?.DeepClone()
            };
            return AppIdentifier.FromJson(new JObject
            {
                ["id"] = Doc["id"]?.DeepClone(),
                ["name"] = Doc["name"]?.DeepClone(),
                ["meta"] = meta,
                ["lastReloadTime"] = Doc["lastReloadTime"]?.DeepClone()
            });
        }
    }

    /// <summary>
    /// Helpers on the nodes of an app document. An object node is
    /// { qProperty, qMeta, qChildren, qSoftPatches }; other nodes have qProperty and qMeta.
    /// </summary>
    internal static class Nodes
    {
        internal static JObject Obj(JObject parent, string key)
        {
            if (!(parent[key] is JObject child))
            {
                child = new JObject();
                parent[key] = child;
            }

            return child;
        }

        internal static JArray Arr(JObject parent, string key)
        {
            if (!(parent[key] is JArray child))
            {
                child = new JArray();
                parent[key] = child;
            }

            return child;
        }

        internal static JObject Prop(JObject node)
        {
            return Obj(node, "qProperty");
        }

        internal static JObject Info(JObject node)
        {
            return Obj(Prop(node), "qInfo");
        }

        internal static string Id(JObject node)
        {
            return (string)node["qProperty"]?["qInfo"]?["qId"];
        }

        internal static string Type(JObject node)
        {
            return (string)node["qProperty"]?["qInfo"]?["qType"];
        }

        internal static IEnumerable<JObject> Children(JObject node)
        {
            return Arr(node, "qChildren").OfType<JObject>().ToList();
        }

        internal static IEnumerable<JObject> WithDescendants(JObject node)
        {
            return new[] { node }.Concat(Children(node).SelectMany(WithDescendants));
        }

        /// <summary>
        /// A layout: the properties with their soft patches applied, and meta data whose name
        /// falls back to the title.
        /// </summary>
        internal static JObject Layout(JObject node)
        {
            var layout = (JObject)Prop(node).DeepClone();
            if (node["qSoftPatches"] is JArray patches)
            {
                foreach (JObject patch in patches.OfType<JObject>())
                {
                    ApplyPatch(layout, patch);
                }
            }

            var meta = (JObject)Obj(node, "qMeta").DeepClone();
            if (meta["name"] == null)
            {
                meta["name"] = layout["qMetaDef"]?["title"]?.DeepClone();
            }

            layout["qMeta"] = meta;
            return layout;
        }

        /// <summary>
        /// Applies one patch (qOp add, replace or remove; qPath a slash path; qValue JSON text).
        /// </summary>
        internal static void ApplyPatch(JObject target, JObject patch)
        {
            string op = ((string)patch["qOp"] ?? "replace").ToLowerInvariant();
            string[] parts = ((string)patch["qPath"] ?? "").Trim('/').Split('/');
            JToken current = target;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                JToken next = current is JArray array ? array[int.Parse(parts[i], CultureInfo.InvariantCulture)] : current[parts[i]];
                if (next == null && current is JObject obj)
                {
                    next = new JObject();
                    obj[parts[i]] = next;
                }

                current = next;
            }

            string last = parts[parts.Length - 1];
            if (op == "remove")
            {
                if (current is JObject obj)
                {
                    obj.Remove(last);
                }
                else if (current is JArray array)
                {
                    array.RemoveAt(int.Parse(last, CultureInfo.InvariantCulture));
                }

                return;
            }

            string text = (string)patch["qValue"];
            JToken value;
            try
            {
                value = text == null ? JValue.CreateNull() : JToken.Parse(text);
            }
            catch (JsonReaderException)
            {
                value = new JValue(text);
            }

            if (current is JArray list)
            {
                int index = int.Parse(last, CultureInfo.InvariantCulture);
                if (op == "add")
                {
                    list.Insert(index, value);
                }
                else
                {
                    list[index] = value;
                }
            }
            else
            {
                current[last] = value;
            }
        }

        /// <summary>
        /// The soft patches of an object and its children as an NxPatches tree; null when none.
        /// </summary>
        internal static JObject CollectPatches(JObject node)
        {
            var children = new JArray(Children(node).Select(CollectPatches).Where(x => x != null));
            var patches = node["qSoftPatches"] as JArray;
            if ((patches == null || !patches.Any()) && !children.Any())
            {
                return null;
            }

            return new JObject
            {
                ["qInfo"] = Info(node).DeepClone(),
                ["qPatches"] = patches?.DeepClone() ?? new JArray(),
                ["qChildren"] = children
            };
        }
    }
}
