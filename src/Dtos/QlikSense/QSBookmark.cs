/*
 * Turns a Qlik Sense engine bookmark into a serializable object and back into engine properties.
 * Create writes the bookmark properties to JSON and reads its selections by applying it to the
 * app, reading each selected field, then parsing whatever set analysis the app still reports after
 * those fields are cleared. The process changes the app's live selection state and ends with
 * ClearAll. GetAppBookmarks turns off one-and-only-one on selected fields before applying
 * bookmarks and restores it afterwards, because such a field cannot be cleared.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Qlik.Engine;
using Qlik.Sense.Client;
using QopsModule.Helpers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QopsModule.Dtos.QlikSense {
    public class QSBookmark : ComparableObjectBase, IAppObject {
        /// <summary>
        /// Sets only Id and ShouldProcess on this instance and returns it, leaving every other
        /// member unchanged.
        /// </summary>
        public IAppObject CreateInstance(string id, bool shouldProcess) {
            Id = id;
            ShouldProcess = shouldProcess;
            return this;
        }

        [JsonIgnore]
        [YamlDotNet.Serialization.YamlIgnore]
        public bool ShouldProcess { get; set; } = true;
        public QSBookmark() { }
        /// <summary>
        /// Patches go through a JSON round trip so they become ExpandoObject trees that serialize
        /// without engine types.
        /// </summary>
        public QSBookmark(Qlik.Engine.GenericBookmark bookmark, string properties, IEnumerable<BookmarkSelections> selections) {
            var converter = new ExpandoObjectConverter();
            string patchesJson = JsonConvert.SerializeObject(bookmark.Layout.Bookmark.Patches, Formatting.Indented);
            var patches = JsonConvert.DeserializeObject<ICollection<ExpandoObject>>(patchesJson);

            Published = bookmark.Layout.Meta.Get<bool>("published");
            Id = bookmark.Id;
            Name = bookmark.Properties.MetaDef.Get<string>("title");
            Properties = JsonConvert.DeserializeObject<ExpandoObject>(properties, converter);
            // Selections are sorted by field name so the stored order is stable between exports.
            Selections = selections.OrderBy(x => x.Field).ToList();
            Patches = patches;
            VariableItems = bookmark.Layout.Bookmark.VariableItems.ToList();
        }

        /// <summary>
        /// Returns &lt;dir&gt;/&lt;Id&gt;/bookmark&lt;ext&gt; and creates the
        /// &lt;dir&gt;/&lt;Id&gt; folder if it does not exist.
        /// </summary>
        public string GetObjectPath(string bookmarkDirPath, string fileExtension) {
            var path = bookmarkDirPath.Cd(Id).Cd("bookmark" + fileExtension);
            Directory.CreateDirectory(bookmarkDirPath.Cd(Id));
            return path;
        }

        public bool Published { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public ExpandoObject Properties { get; set; }

        /// <summary>
        /// Holds JSON for ToProperties, which overwrites it from Properties when Properties is set;
        /// it is left out of JSON and YAML output.
        /// </summary>
        [JsonIgnore]
        [YamlDotNet.Serialization.YamlIgnore]
        public string PropertiesJson { get; set; }
        public IEnumerable<ExpandoObject> Patches { get; set; }
        public IEnumerable<BookmarkSelections> Selections { get; set; }
        public IEnumerable<BookmarkVariableItem> VariableItems { get; set; }

        public static QSBookmark Create(GenericBookmark bookmark, IApp app) {
            var strbuilder = new StringBuilder();
            var sw = new StringWriter(strbuilder);
            var writer = new JsonTextWriter(sw) {
                Formatting = Formatting.Indented
            };

            bookmark.Properties.WriteJson(writer);

            var selections = GetBookmarkSelections(bookmark, app);

            return new QSBookmark(bookmark, strbuilder.ToString(), selections);
        }

        /// <summary>
        /// Applies the bookmark to the app, then reads each field the bookmark selects. Each
        /// recorded field is cleared, so GetSetAnalysis afterwards covers only the selections that
        /// were not captured as plain field values.
        /// </summary>
        private static IEnumerable<BookmarkSelections> GetBookmarkSelections(GenericBookmark bookmark, IApp app) {
            bookmark.Apply();

            var selections = new List<BookmarkSelections>();

            foreach (var state in bookmark.Layout.FieldInfos) {

                if (state.ValuesCount > 0) {
                    var nxSelections = BookmarkSelections.GetAppFieldSelections(app, state.FieldName);

                    // A field with one stored value but a different live selected count is skipped
                    // and not cleared, so it is left to the set analysis text.
                    if ((state.ValuesCount == 1 && nxSelections.Selected.Count() != state.ValuesCount)) {
                        continue;
                    }

                    selections.Add(nxSelections);
                    app.GetField(state.FieldName)?.Clear();
                }
            }

            var setAnalysis = app.GetSetAnalysis();

            if (!string.IsNullOrEmpty(setAnalysis)) {
                // Fields already captured are passed along so ParseQlikSyntax does not add them
                // twice.
                var setAnalysisSelections = ParseQlikSyntax(setAnalysis, selections.Select(x => x.Field));
                selections.AddRange(setAnalysisSelections);
            }

            app.ClearAll();

            return selections;
        }

        /// <summary>
        /// Parses set analysis text into expression selections. For example
        /// &lt;[Year]={'2020'},[Region]={"EU"}&gt; loses its angle brackets, is split where "},"
        /// follows a quote into [Year]={'2020' and [Region]={"EU"}, and yields Year with text 2020
        /// and Region with text EU. Only the first '=' separates field from value; later ones are
        /// joined back into the value.
        /// </summary>
        private static List<BookmarkSelections> ParseQlikSyntax(string input, IEnumerable<string> selectionsToSkip) {
            var selections = new List<BookmarkSelections>();
            input = input.TrimStart('<').TrimEnd('>');
            var splitted = Regex.Split(input, "(?<=[\\\"'])},");

            if (splitted.Length == 1) {
                var spl = input.Split('=');
                // The skip check compares the field text before its square brackets are trimmed,
                // so it matches a captured name only when that text is written the same way.
                if (selectionsToSkip.Any(x=>x==spl[0])) {
                    return selections;
                }
                selections.Add(new BookmarkSelections() {
                    Field = spl[0].TrimStart('[').TrimEnd(']'),
                    Selected = new List<QOpsFieldValue>() {
                        new QOpsFieldValue() {
                            IsNumeric = false,
                            Text = string.Join("=", spl.Skip(1)).TrimStart('{').TrimEnd('}').TrimStart('"', '\'').TrimEnd('"', '\'').Replace(" or alt($qops_Temp_Var,0)","")
                        }
                    },
                    IsExpression = true
                });

                return selections;
            }

            foreach (var item in splitted) {
                var spl = item.Split('=');
                if (selectionsToSkip.Any(x => x == spl[0])) {
                    continue;
                }
                selections.Add(new BookmarkSelections() {
                    Field = spl[0].TrimStart('[').TrimEnd(']'),
                    Selected = new List<QOpsFieldValue>() {
                        new QOpsFieldValue() {
                            IsNumeric = false,
                            Text = string.Join("=", spl.Skip(1)).TrimStart('{').TrimStart('"', '\'').TrimEnd('}').TrimEnd('"', '\'').Replace(" or alt($qops_Temp_Var,0)","")
                        }
                    },
                    IsExpression = true
                });
            }

            return selections;
        }

        /// <summary>
        /// When Properties is null, the existing PropertiesJson is parsed instead; one of the two
        /// has to be set before the call.
        /// </summary>
        public GenericBookmarkProperties ToProperties() {
            if (Properties != null) {
                PropertiesJson = JsonConvert.SerializeObject(this.Properties);
            }

            var bProps = new GenericBookmarkProperties();
            bProps.ReadJson(new JsonTextReader(new StringReader(PropertiesJson)));

            return bProps;
        }

        /// <summary>
        /// Returns an empty list unless one flag is set. With allBookmarks every bookmark is kept;
        /// with only includeBookmarks, unpublished ones are kept.
        /// </summary>
        public static IEnumerable<QSBookmark> GetAppBookmarks(IApp app, bool includeBookmarks, bool allBookmarks) {
            var bookmarks = new List<QSBookmark>();

            // The single | evaluates both flags; the result is the same as with ||.
            if (includeBookmarks | allBookmarks) {
                // Set ONEANDONLY to FALSE for all current selections
                var currentOneAndOnlyFieldsInitial = app.GetCurrentSelection().Where(x => x.OneAndOnlyOne).Select(x => app.GetField(x.Field)).Select(y => (y, y.GetNxProperties())).ToList();

                foreach (var field in currentOneAndOnlyFieldsInitial) {
                    var nxProps = field.y.GetNxProperties();
                    nxProps.OneAndOnlyOne = false;
                    field.y.SetNxProperties(nxProps);
                }

                var appBookmarkInfos = app.GetAllInfos().Where(x => x.Type == "bookmark");
                var appBookmarks = appBookmarkInfos.Select(x => app.GetGenericBookmark(x.Id));
                foreach(var bookmark in appBookmarks) {
                    // Create applies each bookmark in turn and ends with ClearAll, so selections
                    // do not carry from one bookmark to the next.
                    var wrappedBookmark = Create(bookmark, app);
                    if (!wrappedBookmark.Published | allBookmarks) {
                        bookmarks.Add(wrappedBookmark);
                    }
                }

                // Restore previous field properties
                foreach (var field in currentOneAndOnlyFieldsInitial) {
                    field.y.SetNxProperties(field.Item2);
                }
            }

            return bookmarks;

        }
    }
}
