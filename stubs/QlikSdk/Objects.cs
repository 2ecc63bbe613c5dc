// Stands in for the engine SDK: handles on the objects, bookmarks, variables, dimensions, measures and fields of an open app.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Qlik.Engine
{
    /// <summary>
    /// A generic object of an app.
    /// </summary>
    public interface IGenericObject
    {
        /// <summary>
        /// The object id.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// The properties, read once per handle; change them through SetProperties.
        /// </summary>
        GenericObjectProperties Properties { get; }

        /// <summary>
        /// The current layout.
        /// </summary>
        GenericObjectLayout Layout { get; }

        /// <summary>
        /// Holds back layout updates while the returned object is not disposed.
        /// </summary>
        IDisposable SuspendedLayout { get; }

        /// <summary>
        /// A child by id, or null.
        /// </summary>
        GenericObject GetChild(string id);

        /// <summary>
        /// Id and type of the children.
        /// </summary>
        IEnumerable<NxInfo> GetChildInfos();

        /// <summary>
        /// Creates a child; propForThis, when given, replaces this object's properties first.
        /// </summary>
        T CreateChild<T>(GenericObjectProperties prop, GenericObjectProperties propForThis = null) where T : GenericObject;

        /// <summary>
        /// Applies patches to the properties, or keeps them as soft patches seen in the layout only.
        /// </summary>
        void ApplyPatches(IEnumerable<NxPatch> patches, bool softPatch);

        /// <summary>
        /// Drops the soft patches.
        /// </summary>
        void ClearSoftPatches();
    }

    /// <summary>
    /// A handle on a generic object.
    /// </summary>
    public class GenericObject : IGenericObject
    {
        internal App App;
        internal JObject Node;
        private GenericObjectProperties _properties;

        /// <summary>
        /// Handles are made by the app.
        /// </summary>
        protected GenericObject()
        {
        }

        internal static T Wrap<T>(App app, JObject node) where T : GenericObject
        {
            var handle = (T)Activator.CreateInstance(typeof(T), true);
            handle.App = app;
            handle.Node = node;
            return handle;
        }

        /// <summary>
        /// The object id.
        /// </summary>
        public string Id
        {
            get
            {
                lock (App.Sync)
                {
                    return Nodes.Id(Node);
                }
            }
        }

        /// <summary>
        /// The properties, read once per handle; change them through SetProperties.
        /// </summary>
        public GenericObjectProperties Properties => CachedProperties;

        /// <summary>
        /// The current layout.
        /// </summary>
        public GenericObjectLayout Layout => LayoutAs<GenericObjectLayout>();

        /// <summary>
        /// Holds back layout updates while the returned object is not disposed; the document
        /// has no rendering, so nothing is held back.
        /// </summary>
        public IDisposable SuspendedLayout => new Suspension();

        /// <summary>
        /// The properties type of this kind of object.
        /// </summary>
        internal virtual Type PropertiesType => typeof(GenericObjectProperties);

        internal GenericObjectProperties CachedProperties
        {
            get
            {
                lock (App.Sync)
                {
                    if (_properties == null)
                    {
                        _properties = (GenericObjectProperties)AbstractStructure.View(PropertiesType, (JObject)Nodes.Prop(Node).DeepClone(), new object());
                    }

                    return _properties;
                }
            }
        }

        internal T LayoutAs<T>() where T : AbstractStructure
        {
            lock (App.Sync)
            {
                return AbstractStructure.View<T>(Nodes.Layout(Node), new object());
            }
        }

        /// <summary>
        /// A child by id, or null.
        /// </summary>
        public GenericObject GetChild(string id)
        {
            lock (App.Sync)
            {
                JObject child = Nodes.Children(Node).FirstOrDefault(x => Nodes.Id(x) == id);
                return child == null ? null : App.HandleFor(child);
            }
        }

        /// <summary>
        /// Id and type of the children.
        /// </summary>
        public IEnumerable<NxInfo> GetChildInfos()
        {
            lock (App.Sync)
            {
                return Nodes.Children(Node).Select(App.InfoFor).ToList();
            }
        }

        /// <summary>
        /// Creates a child; propForThis, when given, replaces this object's properties first.
        /// </summary>
        public T CreateChild<T>(GenericObjectProperties prop, GenericObjectProperties propForThis = null) where T : GenericObject
        {
            lock (App.Sync)
            {
                if (propForThis != null)
                {
                    SetProperties(propForThis);
                }

                JObject child = App.NewObjectNode(prop);
                Nodes.Arr(Node, "qChildren").Add(child);
                return Wrap<T>(App, child);
            }
        }

        /// <summary>
        /// Replaces the properties; the object keeps its id.
        /// </summary>
        public void SetProperties(GenericObjectProperties prop)
        {
            JObject json;
            lock (prop.SyncRoot)
            {
                json = (JObject)prop.Json.DeepClone();
            }

            lock (App.Sync)
            {
                Nodes.Obj(json, "qInfo")["qId"] = Id;
                Node["qProperty"] = json;
                _properties = null;
            }
        }

        /// <summary>
        /// Applies patches to the properties, or keeps them as soft patches seen in the layout only.
        /// </summary>
        public void ApplyPatches(IEnumerable<NxPatch> patches, bool softPatch)
        {
            lock (App.Sync)
            {
                foreach (NxPatch patch in patches)
                {
                    JObject json;
                    lock (patch.SyncRoot)
                    {
                        json = (JObject)patch.Json.DeepClone();
                    }

                    if (softPatch)
                    {
                        Nodes.Arr(Node, "qSoftPatches").Add(json);
                    }
                    else
                    {
                        Nodes.ApplyPatch(Nodes.Prop(Node), json);
                    }
                }

                _properties = null;
            }
        }

        /// <summary>
        /// Drops the soft patches.
        /// </summary>
        public void ClearSoftPatches()
        {
            lock (App.Sync)
            {
                Node.Remove("qSoftPatches");
            }
        }

        /// <summary>
        /// Embeds a copy of a snapshot's properties into this object.
        /// </summary>
        public void EmbedSnapshotObject(string snapshotId)
        {
            lock (App.Sync)
            {
                JObject snapshot = App.Find("bookmarks", snapshotId);
                if (snapshot == null)
                {
                    throw new MethodInvocationException($"Snapshot not found [{snapshotId}]");
                }

                Nodes.Prop(Node)["qEmbeddedSnapshot"] = Nodes.Prop(snapshot).DeepClone();
                _properties = null;
            }
        }

        /// <summary>
        /// Makes this object extend a master object.
        /// </summary>
        public void Link(string extendsId)
        {
            lock (App.Sync)
            {
                Nodes.Prop(Node)["qExtendsId"] = extendsId;
                _properties = null;
            }
        }

        /// <summary>
        /// Drops the properties read by this handle, so the next read sees the document.
        /// </summary>
        internal void ResetProperties()
        {
            lock (App.Sync)
            {
                _properties = null;
            }
        }

        /// <summary>
        /// Sets a flag in the object's meta data.
        /// </summary>
        internal void SetMeta(string key, bool value)
        {
            lock (App.Sync)
            {
                Nodes.Obj(Node, "qMeta")[key] = value;
            }
        }

        private sealed class Suspension : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// A handle on a bookmark or snapshot.
    /// </summary>
    public class GenericBookmark
    {
        private readonly App _app;
        private readonly JObject _node;
        private GenericBookmarkProperties _properties;

        internal GenericBookmark(App app, JObject node)
        {
            _app = app;
            _node = node;
        }

        /// <summary>
        /// The bookmark id.
        /// </summary>
        public string Id
        {
            get
            {
                lock (_app.Sync)
                {
                    return Nodes.Id(_node);
                }
            }
        }

        /// <summary>
        /// The properties, read once per handle.
        /// </summary>
        public GenericBookmarkProperties Properties
        {
            get
            {
                lock (_app.Sync)
                {
                    return _properties ??= AbstractStructure.Copy<GenericBookmarkProperties>(Nodes.Prop(_node));
                }
            }
        }

        /// <summary>
        /// The layout: meta data, kept variable values and patches, and the fields with selections.
        /// </summary>
        public GenericBookmarkLayout Layout
        {
            get
            {
                lock (_app.Sync)
                {
                    JObject layout = Nodes.Layout(_node);
                    JObject state = Nodes.Obj(_node, "qState");
                    layout["qBookmark"] = new JObject
                    {
                        ["qVariableItems"] = Nodes.Arr(state, "qVariableItems").DeepClone(),
                        ["qPatches"] = Nodes.Arr(state, "qPatches").DeepClone()
                    };
                    layout["qFieldInfos"] = new JArray(Nodes.Obj(state, "fields").Properties().Select(x => new JObject
                    {
                        ["qFieldName"] = x.Name,
                        ["qValuesCount"] = (x.Value["qSelected"] as JArray)?.Count ?? 0
                    }));
                    return AbstractStructure.View<GenericBookmarkLayout>(layout, new object());
                }
            }
        }

        /// <summary>
        /// Makes the bookmark's selections and variable values current.
        /// </summary>
        public bool Apply()
        {
            lock (_app.Sync)
            {
                JObject fields = Nodes.Obj(_app.Doc, "fields");
                foreach (JProperty field in fields.Properties())
                {
                    if ((bool?)field.Value["qProperties"]?["qOneAndOnlyOne"] != true)
                    {
                        field.Value["qSelected"] = new JArray();
                        field.Value["qSearch"] = null;
                    }
                }

                JObject state = Nodes.Obj(_node, "qState");
                foreach (JProperty field in Nodes.Obj(state, "fields").Properties())
                {
                    JObject entry = Nodes.Obj(fields, field.Name);
                    entry["qSelected"] = field.Value["qSelected"]?.DeepClone() ?? new JArray();
                    entry["qSearch"] = field.Value["qSearch"]?.DeepClone();
                }

                foreach (JObject item in Nodes.Arr(state, "qVariableItems").OfType<JObject>())
                {
                    JObject variable = Nodes.Arr(_app.Doc, "variables").OfType<JObject>()
                        .FirstOrDefault(x => (string)x["qProperty"]?["qName"] == (string)item["qName"]);
                    if (variable != null)
                    {
                        variable["qValue"] = item["qValue"]?.DeepClone();
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Marks the bookmark published.
        /// </summary>
        public void Publish()
        {
            lock (_app.Sync)
            {
                Nodes.Obj(_node, "qMeta")["published"] = true;
            }
        }
    }

    /// <summary>
    /// A handle on a variable.
    /// </summary>
    public class GenericVariable
    {
        private readonly App _app;
        private readonly JObject _node;
        private GenericVariableProperties _properties;

        internal GenericVariable(App app, JObject node)
        {
            _app = app;
            _node = node;
        }

        /// <summary>
        /// Id and type.
        /// </summary>
        public NxInfo Info => Layout.Info;

        /// <summary>
        /// The properties, read once per handle.
        /// </summary>
        public GenericVariableProperties Properties
        {
            get
            {
                lock (_app.Sync)
                {
                    return _properties ??= AbstractStructure.Copy<GenericVariableProperties>(Nodes.Prop(_node));
                }
            }
        }

        /// <summary>
        /// The layout: id, name, whether the script made it, and the current value.
        /// </summary>
        public GenericVariableLayout Layout
        {
            get
            {
                lock (_app.Sync)
                {
                    JObject layout = Nodes.Layout(_node);
                    layout["qIsScriptCreated"] = (bool?)_node["qIsScriptCreated"] ?? false;
                    JObject value = ValueOf(_node);
                    layout["qText"] = value["qText"]?.DeepClone();
                    layout["qNum"] = value["qNumber"]?.DeepClone();
                    return AbstractStructure.View<GenericVariableLayout>(layout, new object());
                }
            }
        }

        /// <summary>
        /// Whether the load script made this variable.
        /// </summary>
        public bool IsScriptCreated
        {
            get
            {
                lock (_app.Sync)
                {
                    return (bool?)_node["qIsScriptCreated"] ?? false;
                }
            }
        }

        /// <summary>
        /// Sets a numeric value.
        /// </summary>
        public void SetNumValue(double value)
        {
            lock (_app.Sync)
            {
                _node["qValue"] = new JObject
                {
                    ["qText"] = value.ToString(CultureInfo.InvariantCulture),
                    ["qIsNumeric"] = true,
                    ["qNumber"] = value
                };
            }
        }

        /// <summary>
        /// Sets a text value.
        /// </summary>
        public void SetStringValue(string value)
        {
            lock (_app.Sync)
            {
                _node["qValue"] = new JObject { ["qText"] = value, ["qIsNumeric"] = false };
            }
        }

        /// <summary>
        /// The current value of a variable node; its definition text when never set.
        /// </summary>
        internal static JObject ValueOf(JObject node)
        {
            if (node["qValue"] is JObject value)
            {
                return (JObject)value.DeepClone();
            }

            FieldValue fromDefinition = Values.FromText((string)node["qProperty"]?["qDefinition"]);
            return (JObject)fromDefinition.Json.DeepClone();
        }
    }

    /// <summary>
    /// A measure of an app.
    /// </summary>
    public interface IGenericMeasure
    {
        /// <summary>
        /// The measure id.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// The properties.
        /// </summary>
        GenericMeasureProperties Properties { get; }

        /// <summary>
        /// The layout.
        /// </summary>
        GenericMeasureLayout Layout { get; }
    }

    /// <summary>
    /// A dimension of an app.
    /// </summary>
    public interface IGenericDimension
    {
        /// <summary>
        /// The dimension id.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// The properties.
        /// </summary>
        GenericDimensionProperties Properties { get; }

        /// <summary>
        /// The layout.
        /// </summary>
        GenericDimensionLayout Layout { get; }
    }

    /// <summary>
    /// A handle on a dimension or measure node.
    /// </summary>
    internal class LibraryItem<TProperties, TLayout>
        where TProperties : AbstractStructure
        where TLayout : AbstractStructure
    {
        private readonly App _app;
        private readonly JObject _node;
        private TProperties _properties;

        internal LibraryItem(App app, JObject node)
        {
            _app = app;
            _node = node;
        }

        public string Id
        {
            get
            {
                lock (_app.Sync)
                {
                    return Nodes.Id(_node);
                }
            }
        }

        public TProperties Properties
        {
            get
            {
                lock (_app.Sync)
                {
                    return _properties ??= AbstractStructure.Copy<TProperties>(Nodes.Prop(_node));
                }
            }
        }

        public TLayout Layout
        {
            get
            {
                lock (_app.Sync)
                {
                    return AbstractStructure.View<TLayout>(Nodes.Layout(_node), new object());
                }
            }
        }
    }

    internal sealed class GenericDimension : LibraryItem<GenericDimensionProperties, GenericDimensionLayout>, IGenericDimension
    {
        internal GenericDimension(App app, JObject node) : base(app, node)
        {
        }
    }

    /// <summary>
    /// A field of an app. Fields hold their selection state in the document: selected values, or
    /// a search text, and their properties.
    /// </summary>
    public class Field
    {
        private readonly App _app;
        private readonly string _name;

        internal Field(App app, string name)
        {
            _app = app;
            _name = name;
        }

        /// <summary>
        /// A copy of the field properties.
        /// </summary>
        public NxFieldProperties GetNxProperties()
        {
            lock (_app.Sync)
            {
                return AbstractStructure.Copy<NxFieldProperties>(Entry()["qProperties"] as JObject);
            }
        }

        /// <summary>
        /// Replaces the field properties.
        /// </summary>
        public void SetNxProperties(NxFieldProperties props)
        {
            JObject json;
            lock (props.SyncRoot)
            {
                json = (JObject)props.Json.DeepClone();
            }

            lock (_app.Sync)
            {
                Entry()["qProperties"] = json;
            }
        }

        /// <summary>
        /// Selects by a search text: an expression ("=...") is kept as a search; any other text
        /// selects that value.
        /// </summary>
        public bool Select(string match, bool softLock, int excludedValuesMode)
        {
            lock (_app.Sync)
            {
                JObject entry = Entry();
                if (match != null && match.StartsWith("="))
                {
                    entry["qSelected"] = new JArray();
                    entry["qSearch"] = match;
                }
                else
                {
                    entry["qSelected"] = new JArray(Values.FromText(match).Json.DeepClone());
                    entry["qSearch"] = null;
                }

                return true;
            }
        }

        /// <summary>
        /// Selects values; in toggle mode each value is added when absent and removed when present.
        /// </summary>
        public bool SelectValues(IEnumerable<FieldValue> values, bool toggleMode, bool softLock)
        {
            lock (_app.Sync)
            {
                JObject entry = Entry();
                JArray selected = toggleMode && entry["qSelected"] is JArray current ? current : new JArray();
                foreach (FieldValue value in values)
                {
                    JToken present = selected.FirstOrDefault(x => (string)x["qText"] == value.Text);
                    if (present != null && toggleMode)
                    {
                        present.Remove();
                    }
                    else if (present == null)
                    {
                        selected.Add(value.Json.DeepClone());
                    }
                }

                entry["qSelected"] = selected;
                entry["qSearch"] = null;
                return true;
            }
        }

        /// <summary>
        /// Clears the selection; a one-and-only-one field keeps its value and returns false.
        /// </summary>
        public bool Clear()
        {
            lock (_app.Sync)
            {
                JObject entry = Entry();
                if ((bool?)entry["qProperties"]?["qOneAndOnlyOne"] == true && HasSelection(entry))
                {
                    return false;
                }

                entry["qSelected"] = new JArray();
                entry["qSearch"] = null;
                return true;
            }
        }

        /// <summary>
        /// The selected values of this field.
        /// </summary>
        internal List<FieldValue> Selected()
        {
            lock (_app.Sync)
            {
                return (Entry()["qSelected"] as JArray ?? new JArray()).OfType<JObject>()
                    .Select(x => AbstractStructure.Copy<FieldValue>(x)).ToList();
            }
        }

        internal static bool HasSelection(JObject entry)
        {
            return (entry["qSelected"] as JArray)?.Count > 0 || entry["qSearch"]?.Type == JTokenType.String;
        }

        private JObject Entry()
        {
            return Nodes.Obj(Nodes.Obj(_app.Doc, "fields"), _name);
        }
    }
}
