// Stands in for the engine SDK: the property, layout and value structures that src/ reads and writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Qlik.Engine
{
    /// <summary>
    /// Identity of an object: its id and type.
    /// </summary>
    public class NxInfo : AbstractStructure
    {
        internal Func<object> Resolve;

        /// <summary>
        /// The object id.
        /// </summary>
        public string Id
        {
            get => Get<string>("qId");
            set => Set("qId", value);
        }

        /// <summary>
        /// The object type, for example "sheet" or "bookmark".
        /// </summary>
        public string Type
        {
            get => Get<string>("qType");
            set => Set("qType", value);
        }

        /// <summary>
        /// Opens the object this info was listed for.
        /// </summary>
        public T AsObject<T>()
        {
            if (Resolve == null)
            {
                throw new InvalidOperationException("This info was not listed from an open app.");
            }

            return (T)Resolve();
        }
    }

    /// <summary>
    /// Meta data of an object layout (name, publish and approve flags, owner).
    /// </summary>
    public class NxMeta : AbstractStructure
    {
        /// <summary>
        /// The display name.
        /// </summary>
        public string Name
        {
            get => Get<string>("name");
            set => Set("name", value);
        }
    }

    /// <summary>
    /// Meta attributes kept in an object's properties.
    /// </summary>
    public class MetaAttributesDef : AbstractStructure
    {
        /// <summary>
        /// The title.
        /// </summary>
        public string Title
        {
            get => Get<string>("title");
            set => Set("title", value);
        }

        /// <summary>
        /// The description.
        /// </summary>
        public string Description
        {
            get => Get<string>("description");
            set => Set("description", value);
        }
    }

    /// <summary>
    /// A link to static content.
    /// </summary>
    public class StaticContentUrlDef : AbstractStructure
    {
        /// <summary>
        /// The content url.
        /// </summary>
        public string Url
        {
            get => Get<string>("qUrl");
            set => Set("qUrl", value);
        }
    }

    /// <summary>
    /// Holds a static content link.
    /// </summary>
    public class StaticContentUrlContainerDef : AbstractStructure
    {
        /// <summary>
        /// The content link.
        /// </summary>
        public StaticContentUrlDef StaticContentUrlDef
        {
            get => Structure<StaticContentUrlDef>("qStaticContentUrlDef");
            set => Set("qStaticContentUrlDef", value);
        }
    }

    /// <summary>
    /// One patch: qOp (add, replace, remove), qPath (a slash path) and qValue (JSON text).
    /// </summary>
    public class NxPatch : AbstractStructure
    {
    }

    /// <summary>
    /// Patches of one object and of its children.
    /// </summary>
    public class NxPatches : AbstractStructure
    {
        /// <summary>
        /// The patched object.
        /// </summary>
        public NxInfo Info
        {
            get => Structure<NxInfo>("qInfo");
            set => Set("qInfo", value);
        }

        /// <summary>
        /// The patches of this object.
        /// </summary>
        public IEnumerable<NxPatch> Patches
        {
            get => Structures<NxPatch>("qPatches");
            set => SetStructures("qPatches", value);
        }

        /// <summary>
        /// The patches of the children.
        /// </summary>
        public IEnumerable<NxPatches> Children
        {
            get => Structures<NxPatches>("qChildren");
            set => SetStructures("qChildren", value);
        }
    }

    /// <summary>
    /// Properties of a generic object.
    /// </summary>
    public class GenericObjectProperties : AbstractStructure
    {
        /// <summary>
        /// Id and type.
        /// </summary>
        public NxInfo Info
        {
            get => Structure<NxInfo>("qInfo");
            set => Set("qInfo", value);
        }

        /// <summary>
        /// Id of the master object this object extends, if any.
        /// </summary>
        public string ExtendsId
        {
            get => Get<string>("qExtendsId");
            set => Set("qExtendsId", value);
        }

        /// <summary>
        /// Title and description.
        /// </summary>
        public MetaAttributesDef MetaDef
        {
            get => Structure<MetaAttributesDef>("qMetaDef");
            set => Set("qMetaDef", value);
        }
    }

    /// <summary>
    /// Properties of a master object.
    /// </summary>
    public class MasterObjectProperties : GenericObjectProperties
    {
    }

    /// <summary>
    /// Layout of a generic object: its properties as evaluated, plus meta data.
    /// </summary>
    public class GenericObjectLayout : AbstractStructure
    {
        /// <summary>
        /// Id and type.
        /// </summary>
        public NxInfo Info => Structure<NxInfo>("qInfo");

        /// <summary>
        /// Meta data (name, published, approved, owner).
        /// </summary>
        public NxMeta Meta => Structure<NxMeta>("qMeta");
    }

    /// <summary>
    /// Properties of a bookmark or snapshot.
    /// </summary>
    public class GenericBookmarkProperties : AbstractStructure
    {
        /// <summary>
        /// Id and type.
        /// </summary>
        public NxInfo Info
        {
            get => Structure<NxInfo>("qInfo");
            set => Set("qInfo", value);
        }

        /// <summary>
        /// Title and description.
        /// </summary>
        public MetaAttributesDef MetaDef
        {
            get => Structure<MetaAttributesDef>("qMetaDef");
            set => Set("qMetaDef", value);
        }
    }

    /// <summary>
    /// The state a bookmark keeps besides selections.
    /// </summary>
    public class NxBookmark : AbstractStructure
    {
        /// <summary>
        /// Variable values kept by the bookmark.
        /// </summary>
        public IEnumerable<BookmarkVariableItem> VariableItems
        {
            get => Structures<BookmarkVariableItem>("qVariableItems");
            set => SetStructures("qVariableItems", value);
        }

        /// <summary>
        /// Soft patches kept by the bookmark.
        /// </summary>
        public IEnumerable<NxPatches> Patches
        {
            get => Structures<NxPatches>("qPatches");
            set => SetStructures("qPatches", value);
        }
    }

    /// <summary>
    /// A field a bookmark has selections in.
    /// </summary>
    public class NxBookmarkFieldInfo : AbstractStructure
    {
        /// <summary>
        /// The field name.
        /// </summary>
        public string FieldName
        {
            get => Get<string>("qFieldName");
            set => Set("qFieldName", value);
        }

        /// <summary>
        /// How many values are selected in it.
        /// </summary>
        public int ValuesCount
        {
            get => Get<int>("qValuesCount");
            set => Set("qValuesCount", value);
        }
    }

    /// <summary>
    /// Layout of a bookmark.
    /// </summary>
    public class GenericBookmarkLayout : AbstractStructure
    {
        /// <summary>
        /// Meta data.
        /// </summary>
        public NxMeta Meta => Structure<NxMeta>("qMeta");

        /// <summary>
        /// Variable values and patches.
        /// </summary>
        public NxBookmark Bookmark => Structure<NxBookmark>("qBookmark");

        /// <summary>
        /// The fields with selections.
        /// </summary>
        public IEnumerable<NxBookmarkFieldInfo> FieldInfos => Structures<NxBookmarkFieldInfo>("qFieldInfos");
    }

    /// <summary>
    /// A variable value kept in a bookmark.
    /// </summary>
    public class BookmarkVariableItem : AbstractStructure
    {
        /// <summary>
        /// The variable name.
        /// </summary>
        public string Name
        {
            get => Get<string>("qName");
            set => Set("qName", value);
        }

        /// <summary>
        /// The value.
        /// </summary>
        public FieldValue Value
        {
            get => Get<FieldValue>("qValue");
            set => Set("qValue", value);
        }
    }

    /// <summary>
    /// Properties of a variable.
    /// </summary>
    public class GenericVariableProperties : AbstractStructure
    {
        /// <summary>
        /// Id and type.
        /// </summary>
        public NxInfo Info
        {
            get => Structure<NxInfo>("qInfo");
            set => Set("qInfo", value);
        }

        /// <summary>
        /// The variable name.
        /// </summary>
        public string Name
        {
            get => Get<string>("qName");
            set => Set("qName", value);
        }

        /// <summary>
        /// The comment.
        /// </summary>
        public string Comment
        {
            get => Get<string>("qComment");
            set => Set("qComment", value);
        }

        /// <summary>
        /// The definition.
        /// </summary>
        public string Definition
        {
            get => Get<string>("qDefinition");
            set => Set("qDefinition", value);
        }

        /// <summary>
        /// The number format.
        /// </summary>
        public FieldAttributes NumberPresentation
        {
            get => Structure<FieldAttributes>("qNumberPresentation");
            set => Set("qNumberPresentation", value);
        }

        /// <summary>
        /// Whether bookmarks keep the value of this variable.
        /// </summary>
        public bool IncludeInBookmark
        {
            get => Get<bool>("qIncludeInBookmark");
            set => Set("qIncludeInBookmark", value);
        }

        /// <summary>
        /// The tags.
        /// </summary>
        public IEnumerable<string> Tags
        {
            get => Get<List<string>>("tags");
            set => Set("tags", value?.ToList());
        }
    }

    /// <summary>
    /// Layout of a variable.
    /// </summary>
    public class GenericVariableLayout : AbstractStructure
    {
        /// <summary>
        /// Id and type.
        /// </summary>
        public NxInfo Info => Structure<NxInfo>("qInfo");

        /// <summary>
        /// Whether the load script made this variable.
        /// </summary>
        public bool IsScriptCreated => Get<bool>("qIsScriptCreated");
    }

    /// <summary>
    /// Properties of a measure.
    /// </summary>
    public class GenericMeasureProperties : AbstractStructure
    {
    }

    /// <summary>
    /// Properties of a dimension.
    /// </summary>
    public class GenericDimensionProperties : AbstractStructure
    {
    }

    /// <summary>
    /// Layout of a measure.
    /// </summary>
    public class GenericMeasureLayout : AbstractStructure
    {
        /// <summary>
        /// Meta data.
        /// </summary>
        public NxMeta Meta => Structure<NxMeta>("qMeta");
    }

    /// <summary>
    /// Layout of a dimension.
    /// </summary>
    public class GenericDimensionLayout : AbstractStructure
    {
        /// <summary>
        /// Meta data.
        /// </summary>
        public NxMeta Meta => Structure<NxMeta>("qMeta");
    }

    /// <summary>
    /// Properties of the app itself (description, thumbnail).
    /// </summary>
    public class NxAppProperties : AbstractStructure
    {
        /// <summary>
        /// The thumbnail link.
        /// </summary>
        public StaticContentUrlDef Thumbnail
        {
            get => Structure<StaticContentUrlDef>("qThumbnail");
            set => Set("qThumbnail", value);
        }
    }

    /// <summary>
    /// Layout of the app itself.
    /// </summary>
    public class NxAppLayout : AbstractStructure
    {
        /// <summary>
        /// The alternate states.
        /// </summary>
        public IEnumerable<string> StateNames => Get("qStateNames", new List<string>());
    }

    /// <summary>
    /// Properties of a field.
    /// </summary>
    public class NxFieldProperties : AbstractStructure
    {
        /// <summary>
        /// Whether exactly one value must always be selected.
        /// </summary>
        public bool OneAndOnlyOne
        {
            get => Get<bool>("qOneAndOnlyOne");
            set => Set("qOneAndOnlyOne", value);
        }
    }

    /// <summary>
    /// A stream.
    /// </summary>
    public class NxStreamListEntry : AbstractStructure
    {
        /// <summary>
        /// The stream id.
        /// </summary>
        public string Id
        {
            get => Get<string>("qId");
            set => Set("qId", value);
        }

        /// <summary>
        /// The stream name.
        /// </summary>
        public string Name
        {
            get => Get<string>("qName");
            set => Set("qName", value);
        }
    }

    /// <summary>
    /// A content library.
    /// </summary>
    public class ContentLibraryListItem : AbstractStructure
    {
        /// <summary>
        /// The library name.
        /// </summary>
        public string Name
        {
            get => Get<string>("qName");
            set => Set("qName", value);
        }

        /// <summary>
        /// Whether the library belongs to this app only.
        /// </summary>
        public bool AppSpecific
        {
            get => Get<bool>("qAppSpecific");
            set => Set("qAppSpecific", value);
        }
    }

    /// <summary>
    /// The content libraries an app sees.
    /// </summary>
    public class ContentLibraryList : AbstractStructure
    {
        /// <summary>
        /// The libraries.
        /// </summary>
        public IEnumerable<ContentLibraryListItem> Items => Structures<ContentLibraryListItem>("qItems");
    }

    /// <summary>
    /// One file in a content library.
    /// </summary>
    public class StaticContentListItem : AbstractStructure
    {
        /// <summary>
        /// The file url.
        /// </summary>
        public string Url
        {
            get => Get<string>("qUrl");
            set => Set("qUrl", value);
        }
    }

    /// <summary>
    /// The files of a content library.
    /// </summary>
    public class StaticContentList : AbstractStructure
    {
        /// <summary>
        /// The files.
        /// </summary>
        public IEnumerable<StaticContentListItem> Items => Structures<StaticContentListItem>("qItems");
    }

    /// <summary>
    /// A sort criterion of a dimension or measure.
    /// </summary>
    public class SortCriteria : AbstractStructure
    {
    }

    /// <summary>
    /// A field or variable value: text, and a number when numeric.
    /// </summary>
    public class FieldValue : AbstractStructure
    {
        /// <summary>
        /// The text.
        /// </summary>
        public string Text
        {
            get => Get<string>("qText");
            set => Set("qText", value);
        }

        /// <summary>
        /// Whether the value is numeric.
        /// </summary>
        public bool IsNumeric
        {
            get => Get<bool>("qIsNumeric");
            set => Set("qIsNumeric", value);
        }

        /// <summary>
        /// The number; NaN when there is none.
        /// </summary>
        public double Number
        {
            get => Get("qNumber", double.NaN);
            set => Set("qNumber", value);
        }
    }

    /// <summary>
    /// A number format.
    /// </summary>
    public class FieldAttributes : AbstractStructure
    {
        /// <summary>
        /// The format type, kept in JSON by its engine name.
        /// </summary>
        public FieldAttrType Type
        {
            get => QixNameAttribute.Parse<FieldAttrType>(Get<string>("qType"), FieldAttrType.Undef);
            set => Set("qType", QixNameAttribute.NameOf(value));
        }

        /// <summary>
        /// Number of decimals.
        /// </summary>
        public int nDec
        {
            get => Get<int>("qnDec");
            set => Set("qnDec", value);
        }

        /// <summary>
        /// Whether to use a thousands separator.
        /// </summary>
        public int UseThou
        {
            get => Get<int>("qUseThou");
            set => Set("qUseThou", value);
        }

        /// <summary>
        /// The format pattern.
        /// </summary>
        public string Fmt
        {
            get => Get<string>("qFmt");
            set => Set("qFmt", value);
        }

        /// <summary>
        /// The decimal separator.
        /// </summary>
        public string Dec
        {
            get => Get<string>("qDec");
            set => Set("qDec", value);
        }

        /// <summary>
        /// The thousands separator.
        /// </summary>
        public string Thou
        {
            get => Get<string>("qThou");
            set => Set("qThou", value);
        }
    }

    /// <summary>
    /// Number format types; each member carries its engine name.
    /// </summary>
    public enum FieldAttrType
    {
        /// <summary>Unknown.</summary>
        [QixName("U")] Undef,
        /// <summary>Text.</summary>
        [QixName("A")] Ascii,
        /// <summary>Integer.</summary>
        [QixName("I")] Integer,
        /// <summary>Real number.</summary>
        [QixName("R")] Real,
        /// <summary>Fixed decimals.</summary>
        [QixName("F")] Fix,
        /// <summary>Money.</summary>
        [QixName("M")] Money,
        /// <summary>Date.</summary>
        [QixName("D")] Date,
        /// <summary>Time.</summary>
        [QixName("T")] Time,
        /// <summary>Timestamp.</summary>
        [QixName("TS")] Timestamp,
        /// <summary>Interval.</summary>
        [QixName("IV")] Interval
    }

    /// <summary>
    /// The engine name of an enum member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class QixNameAttribute : Attribute
    {
        /// <summary>
        /// Names an enum member.
        /// </summary>
        public QixNameAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The engine name.
        /// </summary>
        public string Name { get; }

        internal static string NameOf<TEnum>(TEnum value) where TEnum : struct, Enum
        {
            FieldInfo field = typeof(TEnum).GetField(value.ToString());
            return field?.GetCustomAttribute<QixNameAttribute>()?.Name ?? value.ToString();
        }

        internal static TEnum Parse<TEnum>(string name, TEnum fallback) where TEnum : struct, Enum
        {
            foreach (FieldInfo field in typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.GetCustomAttribute<QixNameAttribute>()?.Name == name || field.Name == name)
                {
                    return (TEnum)field.GetValue(null);
                }
            }

            return fallback;
        }
    }

    /// <summary>
    /// A string expression; its string form is the expression itself.
    /// </summary>
    public class StringExpressionContainer : AbstractStructure
    {
        /// <summary>
        /// Creates an empty expression.
        /// </summary>
        public StringExpressionContainer()
        {
        }

        /// <summary>
        /// Wraps an expression.
        /// </summary>
        public StringExpressionContainer(string expr)
        {
            Set("qStringExpression.qExpr", expr);
        }

        /// <summary>
        /// The expression.
        /// </summary>
        public override string ToString()
        {
            return Get<string>("qStringExpression.qExpr");
        }
    }

    /// <summary>
    /// The error an engine call reports.
    /// </summary>
    public class MethodInvocationException : Exception
    {
        /// <summary>
        /// Creates the error with its message.
        /// </summary>
        public MethodInvocationException(string message) : base(message)
        {
        }
    }

    internal static class Values
    {
        /// <summary>
        /// A field value for a text; numeric when the text reads as a number.
        /// </summary>
        internal static FieldValue FromText(string text)
        {
            var value = new FieldValue { Text = text, IsNumeric = false };
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                value.IsNumeric = true;
                value.Number = number;
            }

            return value;
        }
    }
}
