/*
 * Pairs a sheet's metadata and properties with its widgets; only Sheet and SheetProperties are
 * serialized, while the widgets and the processing flag are excluded.
 */
using Newtonsoft.Json;
using YamlDotNet.Serialization;
using QopsModule.Helpers;
using System.Collections.Generic;

namespace QopsModule
{
    public class QSSheetAndWidgets : ComparableObjectBase, IAppObject
    {
        public string GetObjectPath(string dirPath, string fileExtension)
        {
            // Sheet must already be set. Unlike the other object types, no directory is created
            // here.
            return dirPath.Cd(Sheet.Id).Cd("sheet" + fileExtension);
        }

        public IAppObject CreateInstance(string id, bool shouldProcess)
        {
            // The id is ignored, so Sheet.Id stays as it is and only the flag changes.
            ShouldProcess = shouldProcess;

            return this;
        }

        public QSSheet Sheet { get; set; }
        public QsSheetProperties SheetProperties { get; set; }

        [JsonIgnore]
        [YamlIgnore]
        public IEnumerable<QSWidget> Widgets { get; set; }

        [JsonIgnore]
        [YamlIgnore]
        public bool ShouldProcess { get; set; } = true;
    }
}
