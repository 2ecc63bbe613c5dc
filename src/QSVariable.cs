/*
 * Converts app variables into a serializable QSVariable and back into engine VariableProperties.
 * GetVariablesFromApp gathers variables from the app's variable list, optionally leaving out
 * script-created ones, then adds variables named in bookmarks that are not yet collected;
 * GetQSVariablesFromApp wraps each in a QSVariable. The number format travels as a QixName string:
 * QSFieldAttributes.GetQixName produces it and GetFieldAttrTypeFromQixName here turns it back into
 * the enum value.
 */
using Newtonsoft.Json;
using Qlik.Engine;
using Qlik.Sense.Client;
using Qlik.Sense.Client.Visualizations;
using QopsModule.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace QopsModule
{
    public class QSVariable : ComparableObjectBase, IAppObject
    {
        [JsonIgnore]
        [YamlDotNet.Serialization.YamlIgnore]
        public bool ShouldProcess { get; set; } = true;

        public QSVariable()
        {
        }

        /// <summary>
        /// Copies the engine values, mapping Comment to Description and the layout's script-created
        /// flag to IsScript; tags are read by the "tags" key, and Type is always "variable".
        /// </summary>
        public QSVariable(GenericVariable variable)
        {
            this.Name = variable.Properties.Name;
            this.Description = variable.Properties.Comment;
            this.Definition = variable.Properties.Definition;
            this.IsScript = variable.Layout.IsScriptCreated;
            this.NumberPresentation = new QSFieldAttributes(variable.Properties.NumberPresentation);
            this.IncludeInBookmark = variable.Properties.IncludeInBookmark;
            this.Tags = variable.Properties.Get<IEnumerable<string>>("tags");
            this.Type = "variable";
        }

        /// <summary>
        /// Builds a new object holding only Name and ShouldProcess; every other property keeps its
        /// default.
        /// </summary>
        public IAppObject CreateInstance(string name, bool shouldProcess)
        {
            return new QSVariable { Name = name, ShouldProcess = shouldProcess };
        }

        public string GetObjectPath(string varsDirPath, string fileExtension)
        {
            // The name goes through GetSafeFilename before the extension is added, so the file
            // name may differ from the variable name.
            return varsDirPath.Cd(QsFileAdapter.GetSafeFilename(this.Name) + fileExtension);
        }

        public string Definition { get; set; }
        public string Description { get; set; }
        public bool IsScript { get; set; }
        public string Name { get; set; }
        public QSFieldAttributes NumberPresentation { get; set; }
        public bool IncludeInBookmark { get; set; }
        public IEnumerable<string> Tags { get; set; }
        public string Type { get; set; }

        public VariableProperties GetVariableProperties()
        {
            // Both branches tag Info as "variable"; only the branch with a number format also
            // copies the format, Tags and IncludeInBookmark.
            if (this.NumberPresentation == null)
            {
                return new VariableProperties
                {
                    Info = new NxInfo { Type = "variable" },
                    Name = this.Name,
                    Definition = this.Definition,
                    Comment = this.Description,
                };
            }

            return new VariableProperties
            {
                Info = new NxInfo { Type = "variable" },
                Name = this.Name,
                Definition = this.Definition,
                Comment = this.Description,
                NumberPresentation = new Qlik.Engine.FieldAttributes
                {
                    Dec = this.NumberPresentation.Dec,
                    nDec = this.NumberPresentation.nDec,
                    Fmt = this.NumberPresentation.Fmt,
                    Thou = this.NumberPresentation.Thou,
                    Type = GetFieldAttrTypeFromQixName(this.NumberPresentation.Type),
                    UseThou = this.NumberPresentation.UseThou
                },
                Tags = this.Tags,
                IncludeInBookmark = this.IncludeInBookmark
            };
        }

        /// <summary>
        /// Scans the enum's public static fields, which are its members, for a QixName attribute
        /// whose Name equals the string exactly; a null or unmatched name yields Undef.
        /// </summary>
        private static FieldAttrType GetFieldAttrTypeFromQixName(string qixName)
        {
            foreach (var fieldInfo in typeof(FieldAttrType).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                QixNameAttribute attribute = fieldInfo.GetCustomAttribute<QixNameAttribute>();
                if (attribute != null && attribute.Name == qixName)
                {
                    return (FieldAttrType)fieldInfo.GetValue(null);
                }
            }
            return FieldAttrType.Undef;
        }

        public static IEnumerable<QSVariable> GetQSVariablesFromApp(Qlik.Engine.IApp app, bool allVariables)
        {
            var list = new List<QSVariable>();

            var variables = GetVariablesFromApp(app, allVariables);

            foreach (var variable in variables)
            {
                list.Add(new QSVariable(variable));
            }

            return list;
        }

        /// <summary>
        /// With allVariables false only variables whose IsScriptCreated is false are kept; each
        /// kept item is fetched again by its id.
        /// </summary>
        public static IEnumerable<GenericVariable> GetVariablesFromApp(IApp app, bool allVariables)
        {
            var variableList = app.GetVariableList().Layout.VariableList.Items;
            List<GenericVariable> list = new List<GenericVariable>();

            foreach (var item in variableList)
            {
                if (allVariables == true || item.IsScriptCreated == false)
                {
                    var variable = app.GetVariableById(item.Info.Id);
                    list.Add(variable);
                }
            }

            // GetBookmarkVariables also
            var bookmarkList = app.GetBookmarkList().Layout.BookmarkList.Items;

            if (bookmarkList.Any())
            {
                var bookmarks = bookmarkList.Select(x => app.GetGenericBookmark(x.Info.Id));
                var bookmarkVariables = bookmarks.SelectMany(x => x.Layout.Bookmark?.VariableItems?.Select(y => y.Name) ?? Enumerable.Empty<string>()).Distinct();
                foreach (var variableName in bookmarkVariables)
                {
                    // The check is by name only, so with allVariables false a script-created
                    // variable referenced by a bookmark is still added here.
                    if (!list.Any(x => x.Properties.Name == variableName))
                    {
                        var bookmarkVariable = app?.GetVariableByName(variableName);

                        // A bookmark name that resolves to no variable is skipped.
                        if (bookmarkVariable != null)
                        {
                            list.Add(bookmarkVariable);
                        }
                    }
                }
            }
            return list;
        }
    }
}
