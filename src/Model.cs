/*
 * Models Qlik Sense extensions with per-server tags and custom properties, and reads field
 * selections from a Qlik app through the engine API. A current extension flattens its properties
 * into a QrsExtensionFull. A legacy extension, whose tags are objects, is first converted into the
 * current shape and then flattened the same way. For selections,
 * BaseSelection.GetAppFieldSelections fetches a field's selected and excluded-selected values in
 * one page each and builds either a one-and-only-one or a bookmark selection, and the subclasses
 * call it and cast the result back to their own type.
 */
using Qlik.Engine;
using Qlik.Sense.Client;
using System.Collections.Generic;
using System.Linq;
using System;
using YamlDotNet.Serialization;
using Newtonsoft.Json;
using Qlik.Engine.Extensions;

namespace QopsModule
{
    public class QlikSenseExtension : QopsExtension
    {
        /// <summary>
        /// The type marker is set in the constructor, so an object initializer that assigns
        /// qopsExtensionType afterwards overrides it.
        /// </summary>
        public QlikSenseExtension()
        {
            qopsExtensionType = "QlikSense";
        }

        /// <summary>
        /// Set when the object is created, from QopsVersion.GetMajorVersion, independent of any
        /// input.
        /// </summary>
        public string QOpsVersion = QopsVersion.GetMajorVersion();

        public IEnumerable<QlikSenseProperty> Properties { get; set; }

        /// <summary>
        /// Flattens per-server properties into one list: each custom property value becomes its own
        /// entry tagged with that server. Two values on one property give two entries with the same
        /// name. A null Properties (an extension without tags or custom properties) gives empty
        /// lists; a null values array throws.
        /// </summary>
        public QrsExtensionFull ToQrsExtension()
        {
            List<QopsCustomProperty> customProperties = new List<QopsCustomProperty>();
            List<Tag> tags = new List<Tag>();
            foreach (var property in Properties ?? Enumerable.Empty<QlikSenseProperty>())
            {
                foreach (var customProperty in property.customProperties)
                {
                    foreach (var value in customProperty.values)
                    {
                        customProperties.Add(new QopsCustomProperty { name = customProperty.name, value = value, server = property.server });
                    }
                }
                foreach (var tag in property.tags)
                {
                    tags.Add(new Tag { Name = tag, server = property.server });
                }
            }

            return new QrsExtensionFull
            {
                Name = Name,
                customProperties = customProperties,
                qopsExtensionType = qopsExtensionType,
                tags = tags
            };
        }
    }

    /// <summary>
    /// Older extension shape in which tags are full tag objects; references has no counterpart in
    /// the current model, so the conversion does not carry it over.
    /// </summary>
    public class LegacyQlikSenseExtension : QopsExtension
    {
        public LegacyQlikSenseExtension()
        {
            qopsExtensionType = "QlikSense";
        }

        public Reference[] references { get; set; }
        public IEnumerable<LegacyProperty> Properties { get; set; }

        public QrsExtensionFull ToQrsExtension()
        {
            return ToQlikSenseExtension().ToQrsExtension();
        }

        /// <summary>
        /// Properties are mapped with a deferred Select, so each enumeration of the result rebuilds
        /// the QlikSenseProperty objects from the legacy list.
        /// </summary>
        public QlikSenseExtension ToQlikSenseExtension()
        {
            return new QlikSenseExtension
            {
                Name = Name,
                qopsExtensionType = qopsExtensionType,
                Properties = Properties.Select(x => x.ToProperty())
            };
        }
    }

    public class LegacyProperty
    {
        public string server { get; set; }

        /// <summary>
        /// Keeps only each tag's name, dropping its privileges and id; the custom property sequence
        /// is handed over as the same reference rather than copied.
        /// </summary>
        public QlikSenseProperty ToProperty() {
            return new QlikSenseProperty {
                server = server,
                customProperties = customProperties,
                tags = tags.Select( x => x.Name).ToArray()
            };
        }
        /// <summary>
        /// Defaults to empty, so an object that never sets this list flattens to no entries.
        /// </summary>
        public IEnumerable<ExtensionCustomProperty> customProperties { get; set; } = Array.Empty<ExtensionCustomProperty>();

        public IEnumerable<QlikSenseTag> tags { get; set; } = Array.Empty<QlikSenseTag>();
    }

    public class QlikSenseProperty
    {
        /// <summary>
        /// Flattens like QlikSenseExtension.ToQrsExtension but without the tags. For example,
        /// server "s1" with property "env" holding ["dev", "test"] yields two entries: env/dev/s1
        /// and env/test/s1. A null sequence or a null values array throws.
        /// </summary>
        public static IEnumerable<QopsCustomProperty> GetQopsCustomProperties(IEnumerable<QlikSenseProperty> properties)
        {
            List<QopsCustomProperty> customProperties = new List<QopsCustomProperty>();
            foreach (var property in properties)
            {
                foreach (var customProperty in property.customProperties)
                {
                    foreach (var value in customProperty.values)
                    {
                        customProperties.Add(new QopsCustomProperty { name = customProperty.name, value = value, server = property.server } );
                    }
                }
            }
            return customProperties;
        }

        public string server { get; set; }
        /// <summary>
        /// Produces one Tag per tag string per server, so the same tag name on two servers appears
        /// twice; duplicates are not merged.
        /// </summary>
        public static IEnumerable<Tag> GetTags(IEnumerable<QlikSenseProperty> properties)
        {
            List<Tag> tags = new List<Tag>();
            foreach (var property in properties)
            {
                foreach (var tag in property.tags)
                {
                    tags.Add(new Tag { Name = tag, server = property.server });
                }
            }
            return tags;
        }

        public IEnumerable<ExtensionCustomProperty> customProperties { get; set; } = Array.Empty<ExtensionCustomProperty>();
        public IEnumerable<string> tags { get; set; } = Array.Empty<string>();
    }

    public class ExtensionCustomProperty
    {
        public string name { get; set; }
        /// <summary>
        /// Each value becomes its own entry when flattened; a null array throws there.
        /// </summary>
        public string[] values { get; set; }
    }

    public class CustomProperty
    {
        public Definition definition { get; set; }
        public string value { get; set; }
    }

    // Qix object that represents a single selection
    public class OneAndOnlyOneSelections : BaseSelection, ISelection
    {
        public string QOpsVersion = QopsVersion.GetMajorVersion();

        public OneAndOnlyOneSelections()
        {
            OneAndOnlyOne = true;
        }

        public OneAndOnlyOneSelections(string fieldName, IEnumerable<QOpsFieldValue> values)
        {
            Field = fieldName;
            IsExpression = false;
            OneAndOnlyOne = true;
            Selected = values;
        }

        /// <summary>
        /// Reads the app's current selections, keeps the one-and-only-one fields, then queries each
        /// of those fields again through GetAppFieldSelections, so every such field costs further
        /// engine calls. The result is a materialized list in current-selection order.
        /// </summary>
        public static IEnumerable<OneAndOnlyOneSelections> GetCurrentSelections(IApp app)
        {
            var oneAndOnlyOnes = app.GetCurrentSelection().Where(x => x.OneAndOnlyOne);

            var selections = new List<OneAndOnlyOneSelections>();
            foreach (var selection in oneAndOnlyOnes)
            {
                selections.Add(GetAppFieldSelections(app, selection.Field));
            }
            return selections;
        }

        public static OneAndOnlyOneSelections GetAppFieldSelections(IApp app, string fieldName)
        {
            // The cast holds because the base method builds a OneAndOnlyOneSelections when passed
            // true.
            return (OneAndOnlyOneSelections)BaseSelection.GetAppFieldSelections(app, fieldName, true);
        }
    }

    // Qix object that represents a bookmark selections 
    public class BookmarkSelections : BaseSelection, ISelection
    {
        public BookmarkSelections()
        {
            OneAndOnlyOne = false;
        }

        public BookmarkSelections(string fieldName, IEnumerable<QOpsFieldValue> values, bool isExpression)
        {
            Field = fieldName;
            IsExpression = isExpression;
            OneAndOnlyOne = false;
            Selected = values;
        }

        public static BookmarkSelections GetAppFieldSelections(IApp app, string fieldName)
        {
            // Passing false makes the base method build a BookmarkSelections, which the cast
            // requires; IsExpression always comes back false from this path.
            return (BookmarkSelections)BaseSelection.GetAppFieldSelections(app, fieldName, false);
        }
    }

    // Base selection class
    public class BaseSelection : ISelection
    {
        public bool IsExpression { get; set; }

        // Gets or sets the name of the appfield
        public string Field { get; set; }

        // Returns true if this selection is a one and only one selection
        public bool OneAndOnlyOne { internal get; set; }

        /// <summary>
        /// Defines how to convert a generic <see cref="IEnumerable{QOpsFieldValue}"/> into a property type.
        /// </summary>
        [JsonConverter(typeof(FieldValueArrayConverter))]
        public IEnumerable<QOpsFieldValue> Selected { get; set; }

        /// <summary>
        /// Retrieves the selections evaluated into a string array of their values. Does not return numerical values.
        /// </summary>
        /// <returns>String </returns>
        public IEnumerable<string> GetStringValues()
        {
            // Text is read lazily when the result is enumerated; a null Selected throws at once.
            return Selected.Select(x => x.Text);
        }

        /// <summary>
        /// Gets the selections evaluated into a comma seperated string.
        /// </summary>
        /// <returns> String </returns>
        public string GetSelectionsString()
        {
            // Joins without escaping, so Text values "A" and "B,C" give "A,B,C", the same as three
            // values would; no selections give an empty string.
            return string.Join(",", GetStringValues());
        }

        /// <summary>
        /// Returns all selected values for an app field (Does not return detailed information like table etc).
        /// </summary>
        /// <param name="app">The app</param>
        /// <param name="fieldName">The name of the field</param>
        /// <param name="isOneAndOnlyOne">Get one or more selections</param>
        public static ISelection GetAppFieldSelections(IApp app, string fieldName, bool isOneAndOnlyOne)
        {
            var field = app.GetAppField(fieldName);
            // Page heights come from the selected and excluded-selected counts, so each set is
            // fetched in a single page.
            var selectedPage = new NxPage { Height = field.GetSelectedSize().cy };
            var excludedPage = new NxPage { Height = field.GetExcludedSelectedSize().cy };

            var selectedSet = field.GetSelected(new[] { selectedPage })
                .SelectMany(x => x.Matrix
                    .SelectMany(y => y.Select(z => new QOpsFieldValue { IsNumeric = z.IsNumeric(), Number = z.Num, Text = z.Text })));

            var excludedSet = field.GetExcludedSelected(new[] { excludedPage })
                .SelectMany(x => x.Matrix
                    .SelectMany(y => y.Select(z => new QOpsFieldValue { IsNumeric = z.IsNumeric(), Number = z.Num, Text = z.Text })));

            // The second OrderBy is the primary key, and because LINQ ordering is stable, Text
            // only breaks ties. For example, (2, "b"), (1, "z"), (2, "a") come out as (1, "z"),
            // (2, "a"), (2, "b"). Selected and excluded-selected values end up in one list, and no
            // field set here marks which set each came from.
            var outSet = selectedSet.Concat(excludedSet).OrderBy(x => x.Text).OrderBy(x => x.Number).ToList();

            if (isOneAndOnlyOne)
            {
                return new OneAndOnlyOneSelections(fieldName, outSet);
            }
            else
            {
                return new BookmarkSelections(fieldName, outSet, false);
            }
        }
    }
}
