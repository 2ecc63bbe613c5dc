/*
 * Models a sheet object with its grid position and properties, built recursively from the engine's
 * child objects, and turns it back into GenericObjectProperties for a given app. At capture the
 * source app id in the JSON is replaced by "_self", and ToProperties replaces it with the target
 * app id, so a saved widget is not bound to one app. Children live in one list shown in two ways:
 * ChildrenFull gives whole objects, and Children, the serialized form, gives only ids, so after
 * deserialization each child is a stub holding just its Id. GetObjectPath places each child's
 * folder inside its parent's folder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Qlik.Engine;
using Qlik.Sense.Client;
using Qlik.Sense.Client.Visualizations;
using QopsModule.Helpers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;
using IApp = Qlik.Engine.IApp;

namespace QopsModule
{
    public class QSWidget : ComparableObjectBase, IHierarchyAppObject
    {
        [JsonIgnore]
        [YamlIgnore]
        private IEnumerable<QSWidget> _children = null;
        [JsonIgnore]
        [YamlIgnore]
        public IEnumerable<IHierarchyAppObject> ChildrenFull
        {
            // Cast is lazy, so a setter value holding non-QSWidget items fails only when it is
            // enumerated.
            get { return _children?.Cast<IHierarchyAppObject>(); }
            set { _children = value?.Cast<QSWidget>(); }
        }
        public int Column { get; set; }
        public int Height { get; set; }
        public string Id { get; set; }
        [JsonProperty(PropertyName = "Children")]
        [YamlMember(Alias = "Children")]
        public IEnumerable<string> Children
        {
            // The getter yields ids only; the setter ignores null and keeps any children already
            // present.
            get { return _children?.Select(x => x.Id).ToList(); }
            set { if (value != null) _children = value.Select(id => new QSWidget { Id = id }).ToList(); }
        }
        public ExpandoObject Properties { get; set; }
        public int Row { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }

        [JsonIgnore]
        [YamlIgnore]
        public string WidgetJson { get; set; }
        public int Width { get; set; }

        /// <summary>
        /// Any exception turns into null, and CreateWidget drops null children, so a child that
        /// fails to load is left out of its parent.
        /// </summary>
        public static QSWidget Create(GenericObject genericObject, ISheet sheet, IApp app)
        {
            try
            {
                return CreateWidget(genericObject, sheet, app);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// With null Properties an empty GenericObjectProperties is returned. Otherwise the
        /// thumbnail is first adjusted for the mode, then the app id is set, and every literal
        /// "_self" anywhere in the JSON becomes appId.
        /// </summary>
        public GenericObjectProperties ToProperties(string appId, QopsMode mode)
        {
            var properties = new GenericObjectProperties();
            if (Properties != null)
            {
                WidgetJson = JsonConvert.SerializeObject(Properties).ChangeThumbnail(mode);
                WidgetJson = JsonHelper.ReplaceAppIdInJson(WidgetJson, appId).Replace("_self", appId);
                properties.ReadJson(new JsonTextReader(new StringReader(WidgetJson)));
            }

            return properties;
        }

        public void ChangeType(string newType)
        {
            var converter = new ExpandoObjectConverter();
            // Text replacement covers every JSON string exactly equal to the old type, e.g. Type
            // "barchart" to "linechart" changes each "barchart" value in the properties, not just
            // the type field.
            var json = JsonConvert.SerializeObject(Properties).Replace($"\"{Type}\"", $"\"{newType}\"");
            Type = newType;
            Properties = JsonConvert.DeserializeObject<ExpandoObject>(json, converter);
        }

        private static QSWidget CreateWidget(GenericObject genericObject, ISheet sheet, IApp app)
        {
            ISheetCell cell = null;

            // The last cell whose Name matches the object id is used; with no match, Row, Column,
            // Width and Height fall back to 0.
            foreach (var sheetCell in sheet.Properties.Cells)
            {
                if (sheetCell.Name == genericObject.Id)
                {
                    cell = sheetCell;
                }
            }

            var sb = new System.Text.StringBuilder();
            var sw = new StringWriter(sb);
            var writer = new JsonTextWriter(sw)
            {
                Formatting = Formatting.Indented
            };

            // Get JSON and Title of WidgetProperties.
            genericObject.Properties.WriteJson(writer);
            var childInfo = genericObject.GetChildInfos();
            // Children are fetched by id and converted recursively before the parent widget is
            // built.
            var children = childInfo.Select(x => genericObject.GetChild(x.Id)).ToList();
            var childrenWidgets = children.Select(x => Create(x, sheet, app)).Where(x => x != null).ToList();

            var widgetProperties = genericObject.Properties.As<VisualizationBaseProperties>();
            var converter = new ExpandoObjectConverter();

            return new QSWidget
            {
                Row = cell?.Row ?? 0,
                Column = cell?.Col ?? 0,
                Width = cell?.Colspan ?? 0,
                Height = cell?.Rowspan ?? 0,
                Id = genericObject.Properties.Info.Id,
                Title = widgetProperties.Title,
                Type = genericObject.Properties.Info.Type,
                ChildrenFull = childrenWidgets,
                Properties = JsonConvert.DeserializeObject<ExpandoObject>(JsonHelper.ReplaceAppIdInJson(sb.ToString(), "_self").Replace(app.GetAppIdentifier().AppId, "_self"), converter),
            };
        }

        public string GetObjectPath(string widgetsDir, string fileExtension, string parentFilePath = null)
        {
            // With no parent the widget goes under widgetsDir; otherwise beside the parent's file,
            // e.g. parent widgetsDir/A/widget.yml gives child widgetsDir/A/B/widget.yml for id B.
            string dirPath = parentFilePath == null ? widgetsDir : Path.GetDirectoryName(parentFilePath);
            var widgetPath = dirPath.Cd(this.Id).Cd("widget" + fileExtension);
            var widgetDir = dirPath.Cd(this.Id);

            // Creating the folder is a side effect of computing the path, so the caller can write
            // the file right away.
            Directory.CreateDirectory(widgetDir);
            return widgetPath;
        }

        public IHierarchyAppObject CreateInstance(string id, bool shouldProcess)
        {
            this.Id = id;
            return this;
        }
    }
}
