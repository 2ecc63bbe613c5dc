// Stands in for the engine SDK: the client-side helpers on sheets, master items, lists, fields and selections.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Qlik.Engine;

namespace Qlik.Sense.Client
{
    /// <summary>
    /// A cell of a sheet grid.
    /// </summary>
    public interface ISheetCell
    {
        /// <summary>Row of the top edge.</summary>
        int Row { get; }

        /// <summary>Column of the left edge.</summary>
        int Col { get; }

        /// <summary>Width in columns.</summary>
        int Colspan { get; }

        /// <summary>Height in rows.</summary>
        int Rowspan { get; }

        /// <summary>Moves the cell.</summary>
        void SetPosition(int col, int row);

        /// <summary>Resizes the cell.</summary>
        void SetSize(int colspan, int rowspan);
    }

    /// <summary>
    /// A cell of a sheet grid, naming the object shown in it.
    /// </summary>
    public class SheetCell : AbstractStructure, ISheetCell
    {
        /// <summary>Id of the object shown.</summary>
        public string Name
        {
            get => Get<string>("name");
            set => Set("name", value);
        }

        /// <summary>Row of the top edge.</summary>
        public int Row
        {
            get => Get<int>("row");
            set => Set("row", value);
        }

        /// <summary>Column of the left edge.</summary>
        public int Col
        {
            get => Get<int>("col");
            set => Set("col", value);
        }

        /// <summary>Width in columns.</summary>
        public int Colspan
        {
            get => Get<int>("colspan");
            set => Set("colspan", value);
        }

        /// <summary>Height in rows.</summary>
        public int Rowspan
        {
            get => Get<int>("rowspan");
            set => Set("rowspan", value);
        }

        /// <summary>Moves the cell.</summary>
        public void SetPosition(int col, int row)
        {
            Col = col;
            Row = row;
        }

        /// <summary>Resizes the cell.</summary>
        public void SetSize(int colspan, int rowspan)
        {
            Colspan = colspan;
            Rowspan = rowspan;
        }
    }

    /// <summary>
    /// Properties of a sheet.
    /// </summary>
    public class SheetProperties : GenericObjectProperties
    {
        /// <summary>The grid cells; empty when none.</summary>
        public IEnumerable<SheetCell> Cells
        {
            get => Structures<SheetCell>("cells");
            set => SetStructures("cells", value);
        }

        /// <summary>Grid rows.</summary>
        public int Rows
        {
            get => Get<int>("rows");
            set => Set("rows", value);
        }

        /// <summary>Grid columns.</summary>
        public int Columns
        {
            get => Get<int>("columns");
            set => Set("columns", value);
        }

        /// <summary>The thumbnail.</summary>
        public StaticContentUrlContainerDef Thumbnail
        {
            get => Structure<StaticContentUrlContainerDef>("thumbnail");
            set => Set("thumbnail", value);
        }
    }

    /// <summary>
    /// Layout of a sheet.
    /// </summary>
    public class SheetLayout : GenericObjectLayout
    {
    }

    /// <summary>
    /// A sheet.
    /// </summary>
    public interface ISheet : IGenericObject
    {
        /// <summary>The sheet properties, read once per handle.</summary>
        new SheetProperties Properties { get; }

        /// <summary>The current layout.</summary>
        new SheetLayout Layout { get; }

        /// <summary>The cell showing an object; one is added at 0,0 when there is none.</summary>
        ISheetCell CellFor(IGenericObject obj);

        /// <summary>Marks the sheet approved.</summary>
        void Approve();

        /// <summary>Marks the sheet not approved.</summary>
        void UnApprove();

        /// <summary>Marks the sheet published.</summary>
        void Publish();

        /// <summary>Marks the sheet not published.</summary>
        void UnPublish();
    }

    /// <summary>
    /// A handle on a sheet.
    /// </summary>
    public class Sheet : GenericObject, ISheet
    {
        /// <summary>
        /// Handles are made by the app.
        /// </summary>
        protected Sheet()
        {
        }

        internal override Type PropertiesType => typeof(SheetProperties);

        /// <summary>The sheet properties, read once per handle.</summary>
        public new SheetProperties Properties => (SheetProperties)CachedProperties;

        /// <summary>The current layout.</summary>
        public new SheetLayout Layout => LayoutAs<SheetLayout>();

        /// <summary>The cell showing an object; one is added at 0,0 when there is none.</summary>
        public ISheetCell CellFor(IGenericObject obj)
        {
            string id = obj.Id;
            lock (App.Sync)
            {
                JObject props = Nodes.Prop(Node);
                if (!(props["cells"] is JArray cells))
                {
                    cells = new JArray();
                    props["cells"] = cells;
                }

                JObject cell = cells.OfType<JObject>().FirstOrDefault(x => (string)x["name"] == id);
                if (cell == null)
                {
                    JObject child = Nodes.Children(Node).FirstOrDefault(x => Nodes.Id(x) == id);
                    cell = new JObject
                    {
                        ["name"] = id,
                        ["type"] = child == null ? null : Nodes.Type(child),
                        ["col"] = 0,
                        ["row"] = 0,
                        ["colspan"] = 0,
                        ["rowspan"] = 0
                    };
                    cells.Add(cell);
                }

                ResetProperties();
                return View<SheetCell>(cell, App.Sync);
            }
        }

        /// <summary>Marks the sheet approved.</summary>
        public void Approve()
        {
            SetMeta("approved", true);
        }

        /// <summary>Marks the sheet not approved.</summary>
        public void UnApprove()
        {
            SetMeta("approved", false);
        }

        /// <summary>Marks the sheet published.</summary>
        public void Publish()
        {
            SetMeta("published", true);
        }

        /// <summary>Marks the sheet not published.</summary>
        public void UnPublish()
        {
            SetMeta("published", false);
        }

        private static T View<T>(JObject json, object sync) where T : AbstractStructure
        {
            return (T)AbstractStructure.View(typeof(T), json, sync);
        }
    }

    /// <summary>
    /// A master object.
    /// </summary>
    public interface IMasterObject : IGenericObject
    {
    }

    /// <summary>
    /// A handle on a master object.
    /// </summary>
    public class MasterObject : GenericObject, IMasterObject
    {
        /// <summary>
        /// Handles are made by the app.
        /// </summary>
        protected MasterObject()
        {
        }

        internal override Type PropertiesType => typeof(MasterObjectProperties);
    }

    /// <summary>
    /// A master measure.
    /// </summary>
    public interface IMeasure : IGenericMeasure
    {
    }

    internal sealed class Measure : LibraryItem<GenericMeasureProperties, GenericMeasureLayout>, IMeasure
    {
        internal Measure(App app, JObject node) : base(app, node)
        {
        }
    }

    /// <summary>
    /// Properties of a master dimension.
    /// </summary>
    public class DimensionProperties : GenericDimensionProperties
    {
    }

    /// <summary>
    /// Properties of a variable.
    /// </summary>
    public class VariableProperties : GenericVariableProperties
    {
    }

    /// <summary>
    /// A dimension in the dimension list.
    /// </summary>
    public class DimensionObjectViewListContainer : AbstractStructure
    {
        /// <summary>Id and type.</summary>
        public NxInfo Info => Structure<NxInfo>("qInfo");
    }

    /// <summary>
    /// A measure in the measure list.
    /// </summary>
    public class MeasureObjectViewListContainer : AbstractStructure
    {
        /// <summary>Id and type.</summary>
        public NxInfo Info => Structure<NxInfo>("qInfo");
    }

    /// <summary>
    /// A master object in the master object list.
    /// </summary>
    public class MasterObjectObjectViewListContainer : AbstractStructure
    {
        /// <summary>Id and type.</summary>
        public NxInfo Info => Structure<NxInfo>("qInfo");
    }

    /// <summary>
    /// A variable in the variable list.
    /// </summary>
    public class VariableObjectViewListContainer : AbstractStructure
    {
        /// <summary>Id and type.</summary>
        public NxInfo Info => Structure<NxInfo>("qInfo");

        /// <summary>Whether the load script made it.</summary>
        public bool IsScriptCreated => Get<bool>("qIsScriptCreated");
    }

    /// <summary>
    /// A bookmark in the bookmark list.
    /// </summary>
    public class BookmarkObjectViewListContainer : AbstractStructure
    {
        /// <summary>Id and type.</summary>
        public NxInfo Info => Structure<NxInfo>("qInfo");
    }

    /// <summary>
    /// A list of items.
    /// </summary>
    public class ObjectViewList<T> : AbstractStructure where T : AbstractStructure
    {
        /// <summary>The items.</summary>
        public IEnumerable<T> Items => Structures<T>("qItems");
    }

    /// <summary>Layout of the dimension list.</summary>
    public class DimensionListLayout : AbstractStructure
    {
        /// <summary>The dimensions.</summary>
        public ObjectViewList<DimensionObjectViewListContainer> DimensionList => Structure<ObjectViewList<DimensionObjectViewListContainer>>("qDimensionList");
    }

    /// <summary>Layout of the measure list.</summary>
    public class MeasureListLayout : AbstractStructure
    {
        /// <summary>The measures.</summary>
        public ObjectViewList<MeasureObjectViewListContainer> MeasureList => Structure<ObjectViewList<MeasureObjectViewListContainer>>("qMeasureList");
    }

    /// <summary>Layout of the master object list.</summary>
    public class MasterObjectListLayout : AbstractStructure
    {
        /// <summary>The master objects.</summary>
        public ObjectViewList<MasterObjectObjectViewListContainer> AppObjectList => Structure<ObjectViewList<MasterObjectObjectViewListContainer>>("qAppObjectList");
    }

    /// <summary>Layout of the variable list.</summary>
    public class VariableListLayout : AbstractStructure
    {
        /// <summary>The variables.</summary>
        public ObjectViewList<VariableObjectViewListContainer> VariableList => Structure<ObjectViewList<VariableObjectViewListContainer>>("qVariableList");
    }

    /// <summary>Layout of the bookmark list.</summary>
    public class BookmarkListLayout : AbstractStructure
    {
        /// <summary>The bookmarks.</summary>
        public ObjectViewList<BookmarkObjectViewListContainer> BookmarkList => Structure<ObjectViewList<BookmarkObjectViewListContainer>>("qBookmarkList");
    }

    /// <summary>The dimension list of an app.</summary>
    public interface IDimensionList
    {
        /// <summary>The list layout.</summary>
        DimensionListLayout Layout { get; }

        /// <summary>The dimensions.</summary>
        IEnumerable<DimensionObjectViewListContainer> Items { get; }
    }

    /// <summary>The measure list of an app.</summary>
    public interface IMeasureList
    {
        /// <summary>The list layout.</summary>
        MeasureListLayout Layout { get; }

        /// <summary>The measures.</summary>
        IEnumerable<MeasureObjectViewListContainer> Items { get; }
    }

    /// <summary>The master object list of an app.</summary>
    public interface IMasterObjectList
    {
        /// <summary>The list layout.</summary>
        MasterObjectListLayout Layout { get; }

        /// <summary>The master objects.</summary>
        IEnumerable<MasterObjectObjectViewListContainer> Items { get; }
    }

    /// <summary>The variable list of an app.</summary>
    public interface IVariableList
    {
        /// <summary>The list layout.</summary>
        VariableListLayout Layout { get; }
    }

    /// <summary>The bookmark list of an app.</summary>
    public interface IBookmarkList
    {
        /// <summary>The list layout.</summary>
        BookmarkListLayout Layout { get; }
    }

    /// <summary>
    /// A list taken when asked for: its layout holds one item ({qInfo, qMeta, ...}) per node.
    /// </summary>
    internal sealed class ItemList : IDimensionList, IMeasureList, IMasterObjectList, IVariableList, IBookmarkList
    {
        private readonly AbstractStructure _layout;
        private readonly string _key;

        internal ItemList(string key, IEnumerable<JObject> items)
        {
            _key = key;
            _layout = AbstractStructure.Copy<AbstractStructure>(new JObject { [key] = new JObject { ["qItems"] = new JArray(items) } });
        }

        private TL LayoutAs<TL>() where TL : AbstractStructure, new()
        {
            return _layout.As<TL>();
        }

        private IEnumerable<T> ItemsAs<T>() where T : AbstractStructure, new()
        {
            return _layout.Get<ObjectViewList<T>>(_key).Items;
        }

        DimensionListLayout IDimensionList.Layout => LayoutAs<DimensionListLayout>();

        IEnumerable<DimensionObjectViewListContainer> IDimensionList.Items => ItemsAs<DimensionObjectViewListContainer>();

        MeasureListLayout IMeasureList.Layout => LayoutAs<MeasureListLayout>();

        IEnumerable<MeasureObjectViewListContainer> IMeasureList.Items => ItemsAs<MeasureObjectViewListContainer>();

        MasterObjectListLayout IMasterObjectList.Layout => LayoutAs<MasterObjectListLayout>();

        IEnumerable<MasterObjectObjectViewListContainer> IMasterObjectList.Items => ItemsAs<MasterObjectObjectViewListContainer>();

        VariableListLayout IVariableList.Layout => LayoutAs<VariableListLayout>();

        BookmarkListLayout IBookmarkList.Layout => LayoutAs<BookmarkListLayout>();
    }

    /// <summary>
    /// A field in the current selection.
    /// </summary>
    public class NxCurrentSelectionItem : AbstractStructure
    {
        /// <summary>The field name.</summary>
        public string Field
        {
            get => Get<string>("qField");
            set => Set("qField", value);
        }

        /// <summary>Whether the field is one-and-only-one.</summary>
        public bool OneAndOnlyOne
        {
            get => Get<bool>("qOneAndOnlyOne");
            set => Set("qOneAndOnlyOne", value);
        }
    }

    /// <summary>
    /// The fields that have selections, taken when asked for.
    /// </summary>
    public interface ICurrentSelection : IEnumerable<NxCurrentSelectionItem>
    {
    }

    internal sealed class CurrentSelection : List<NxCurrentSelectionItem>, ICurrentSelection
    {
    }

    /// <summary>
    /// A size; cy is the number of rows.
    /// </summary>
    public interface ISize
    {
        /// <summary>Number of rows.</summary>
        int cy { get; }
    }

    internal sealed class Size : ISize
    {
        public int cy { get; set; }
    }

    /// <summary>
    /// A field seen as a list of its selected values.
    /// </summary>
    public interface IAppField
    {
        /// <summary>How many values are selected.</summary>
        ISize GetSelectedSize();

        /// <summary>How many selected values are excluded by other selections.</summary>
        ISize GetExcludedSelectedSize();

        /// <summary>The selected values, one per row.</summary>
        IEnumerable<NxDataPage> GetSelected(IEnumerable<NxPage> pages);

        /// <summary>The selected values excluded by other selections, one per row.</summary>
        IEnumerable<NxDataPage> GetExcludedSelected(IEnumerable<NxPage> pages);
    }

    /// <summary>
    /// The document keeps no table data, so no selected value is ever excluded by another field.
    /// </summary>
    internal sealed class AppField : IAppField
    {
        private readonly Field _field;

        internal AppField(Field field)
        {
            _field = field;
        }

        public ISize GetSelectedSize()
        {
            return new Size { cy = _field.Selected().Count };
        }

        public ISize GetExcludedSelectedSize()
        {
            return new Size { cy = 0 };
        }

        public IEnumerable<NxDataPage> GetSelected(IEnumerable<NxPage> pages)
        {
            List<FieldValue> values = _field.Selected();
            return pages.Select(page => new NxDataPage
            {
                Matrix = values.Take(page.Height).Select(v =>
                {
                    var row = new NxCellRows();
                    row.Add(new NxCell { Text = v.Text, Num = v.IsNumeric ? v.Number : double.NaN });
                    return row;
                }).ToList()
            }).ToList();
        }

        public IEnumerable<NxDataPage> GetExcludedSelected(IEnumerable<NxPage> pages)
        {
            return pages.Select(page => new NxDataPage { Matrix = new List<NxCellRows>() }).ToList();
        }
    }

    /// <summary>
    /// Client helpers on an open app.
    /// </summary>
    public static class AppExtensions
    {
        /// <summary>A field seen as a list of its selected values.</summary>
        public static IAppField GetAppField(this IApp app, string name)
        {
            return new AppField(app.GetField(name));
        }

        /// <summary>The sheets.</summary>
        public static IEnumerable<ISheet> GetSheets(this IApp app)
        {
            App doc = (App)app;
            lock (doc.Sync)
            {
                return doc.TopObjectNodes("sheet").Select(x => (ISheet)doc.HandleFor(x)).ToList();
            }
        }

        /// <summary>A sheet by id, or null.</summary>
        public static ISheet GetSheet(this IApp app, string id)
        {
            return app.GetSheets().FirstOrDefault(x => x.Id == id);
        }

        /// <summary>Creates a sheet with the given id.</summary>
        public static ISheet CreateSheet(this IApp app, string id, SheetProperties props)
        {
            SheetProperties copy = AbstractStructure.Copy<SheetProperties>(JObject.Parse(props.ToString()));
            copy.Info.Id = id;
            copy.Info.Type = "sheet";
            return (ISheet)app.CreateGenericObject(copy).Return;
        }

        /// <summary>Removes a sheet.</summary>
        public static bool RemoveSheet(this IApp app, string id)
        {
            return app.GetSheet(id) != null && app.DestroyGenericObject(id);
        }

        /// <summary>The dimensions.</summary>
        public static IDimensionList GetDimensionList(this IApp app)
        {
            return List(app, "qDimensionList", "dimensions", null);
        }

        /// <summary>The measures.</summary>
        public static IMeasureList GetMeasureList(this IApp app)
        {
            return List(app, "qMeasureList", "measures", null);
        }

        /// <summary>The master objects.</summary>
        public static IMasterObjectList GetMasterObjectList(this IApp app)
        {
            return List(app, "qAppObjectList", "objects", "masterobject");
        }

        /// <summary>The variables.</summary>
        public static IVariableList GetVariableList(this IApp app)
        {
            return List(app, "qVariableList", "variables", null);
        }

        /// <summary>The bookmarks (snapshots are not listed).</summary>
        public static IBookmarkList GetBookmarkList(this IApp app)
        {
            return List(app, "qBookmarkList", "bookmarks", "bookmark");
        }

        /// <summary>A master measure by id, or null.</summary>
        public static IMeasure GetMeasure(this IApp app, string id)
        {
            return (IMeasure)app.GetGenericMeasure(id);
        }

        /// <summary>A master object by id, or null.</summary>
        public static IMasterObject GetMasterObject(this IApp app, string id)
        {
            return app.GetGenericObject(id) as IMasterObject;
        }

        /// <summary>The fields that have selections.</summary>
        public static ICurrentSelection GetCurrentSelection(this IApp app)
        {
            App doc = (App)app;
            lock (doc.Sync)
            {
                var selection = new CurrentSelection();
                foreach (JProperty field in Nodes.Obj(doc.Doc, "fields").Properties())
                {
                    if (Field.HasSelection((JObject)field.Value))
                    {
                        selection.Add(new NxCurrentSelectionItem
                        {
                            Field = field.Name,
                            OneAndOnlyOne = (bool?)field.Value["qProperties"]?["qOneAndOnlyOne"] ?? false
                        });
                    }
                }

                return selection;
            }
        }

        private static ItemList List(IApp app, string key, string collection, string type)
        {
            App doc = (App)app;
            lock (doc.Sync)
            {
                IEnumerable<JObject> nodes = Nodes.Arr(doc.Doc, collection).OfType<JObject>()
                    .Where(x => type == null || Nodes.Type(x) == type);
                return new ItemList(key, nodes.Select(x =>
                {
                    JObject item = Nodes.Layout(x);
                    item["qIsScriptCreated"] = x["qIsScriptCreated"]?.DeepClone();
                    return item;
                }).ToList());
            }
        }
    }
}

namespace Qlik.Sense.Client.Visualizations
{
    /// <summary>
    /// Properties common to visualizations.
    /// </summary>
    public class VisualizationBaseProperties : GenericObjectProperties
    {
        /// <summary>The title; an expression title is given as its JSON.</summary>
        public string Title
        {
            get => Get<string>("title");
            set => Set("title", value);
        }
    }
}
