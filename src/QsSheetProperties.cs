/*
 * Captures a sheet's properties, without its layout cells, as an ExpandoObject plus indented JSON,
 * and rebuilds SheetProperties from them. The app id in the thumbnail URL becomes "_self" on
 * capture and is replaced by the target app's id on restore, after the thumbnail is adjusted for
 * the mode.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Qlik.Engine;
using Qlik.Sense.Client;
using QopsModule.Helpers;
using System;
using System.Dynamic;
using System.IO;
using System.Text;
using YamlDotNet.Serialization;

namespace QopsModule
{
    public class QsSheetProperties
    {
        public string Id { get; set; }
        public ExpandoObject Properties { get; set; }

        [JsonIgnore]
        [YamlIgnore]
        public string PropertiesJson { get; set; }

        public static QsSheetProperties Create(Qlik.Sense.Client.ISheet sheet, Qlik.Engine.IApp app)
        {
            // Clearing Cells changes the caller's sheet object too; it keeps the cell layout out
            // of both captured forms.
            sheet.Properties.Cells = null;

            if (sheet != null)
            {
                if (sheet?.Properties?.Thumbnail?.StaticContentUrlDef?.Url != null)
                {
                    // Only the thumbnail URL gets the app-id replacement here; other properties
                    // keep the source id.
                    sheet.Properties.Thumbnail.StaticContentUrlDef.Url = sheet.Properties.Thumbnail.StaticContentUrlDef.Url.Replace(app.GetAppIdentifier().AppId, "_self");
                }
            }

            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb))
            using (JsonTextWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                sheet.Properties.WriteJson(writer);

                ExpandoObjectConverter converter = new ExpandoObjectConverter();
                return new QsSheetProperties
                {
                    Id = sheet.Id,
                    Properties = JsonConvert.DeserializeObject<ExpandoObject>(sheet.Properties.ToString(), converter),
                    PropertiesJson = sb.ToString()
                };
            }
        }

        /// <summary>
        /// Properties takes precedence over PropertiesJson when set. With a null app the thumbnail
        /// URL is returned unchanged, still holding "_self".
        /// </summary>
        public SheetProperties ToProperties(Qlik.Engine.IApp app, QopsMode mode)
        {
            if (Properties != null)
            {
                PropertiesJson = JsonConvert.SerializeObject(Properties);
            }

            var properties = new Qlik.Sense.Client.SheetProperties();

            properties.ReadJson(new JsonTextReader(new System.IO.StringReader(PropertiesJson)));
            if (app != null && properties != null)
            {
                if (properties.Thumbnail?.StaticContentUrlDef?.Url != null)
                {
                    properties.Thumbnail.StaticContentUrlDef.Url = properties?.Thumbnail?.StaticContentUrlDef?.Url?.ChangeThumbnail(mode).Replace("_self", app.GetAppIdentifier().AppId);
                }
            }

            return properties;
        }
    }
}
