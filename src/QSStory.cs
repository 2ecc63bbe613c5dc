/*
 * Captures a story, its slides and their nested items as a tree of ExpandoObject property bags
 * parsed from the engine's JSON, and turns a story's stored properties back into engine
 * properties. Create goes down the engine's child infos: the story builds its slides, each slide
 * builds its items, and each item builds its own children recursively. ToProperties rebuilds
 * GenericObjectProperties from Properties when set, else from the JSON kept at capture time.
 * CreateInstance changes the current instance rather than building a new one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Qlik.Engine;
using Qlik.Sense.Client.Visualizations;
using QopsModule.Helpers;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;

namespace QopsModule
{
    public class QsStory : ComparableObjectBase, IAppObject
    {
        /// <summary>
        /// Runtime flag kept out of both JSON and YAML output; it defaults to true.
        /// </summary>
        [JsonIgnore]
        [YamlIgnore]
        public bool ShouldProcess { get; set; } = true;

        public string Id { get; set; }
        public ExpandoObject Properties { get; set; }

        /// <summary>
        /// Indented JSON captured in Create; ToProperties overwrites it from Properties whenever
        /// Properties is non-null.
        /// </summary>
        [JsonIgnore]
        [YamlIgnore]
        public string PropertiesJson { get; set; }

        public IEnumerable<QsStorySlide> Slides { get; set; }

        /// <summary>
        /// The file name is the story Id plus the extension, appended to the stories directory with
        /// the Cd helper.
        /// </summary>
        public string GetObjectPath(string storiesDirPath, string fileExtension)
        {
            return storiesDirPath.Cd(Id + fileExtension);
        }

        /// <summary>
        /// Properties and PropertiesJson are filled from two separate writes of the same engine
        /// properties: an indented copy through the writer, and a parse of ToString. Slides are
        /// materialized with ToList, so the engine is queried once, at capture time.
        /// </summary>
        public static QsStory Create(Qlik.Engine.IGenericObject story)
        {
            var sb = new System.Text.StringBuilder();
            var sw = new StringWriter(sb);
            var writer = new JsonTextWriter(sw)
            {
                Formatting = Formatting.Indented
            };

            story.Properties.WriteJson(writer);
            ExpandoObjectConverter converter = new ExpandoObjectConverter();
            return new QsStory
            {
                Id = story.Layout.Info.Id,
                PropertiesJson = sb.ToString(),
                Properties = JsonConvert.DeserializeObject<ExpandoObject>(story.Properties.ToString(), converter),
                Slides = story.GetChildInfos().Select(x => QsStorySlide.Create(x.AsObject<GenericObject>())).ToList()
            };
        }

        public Qlik.Engine.GenericObjectProperties ToProperties()
        {
            // Properties takes precedence, so edits made to the ExpandoObject after loading reach
            // the engine object.
            if (Properties != null)
            {
                PropertiesJson = JsonConvert.SerializeObject(Properties);
            }
            var sr = new JsonTextReader(new System.IO.StringReader(PropertiesJson));
            var storyProperties = new GenericObjectProperties();

            storyProperties.ReadJson(sr);
            return storyProperties;
        }

        /// <summary>
        /// Sets Id and ShouldProcess on this instance and returns it, so the caller receives the
        /// same object, not a copy.
        /// </summary>
        public IAppObject CreateInstance(string id, bool shouldProcess)
        {
            Id = id;
            ShouldProcess = shouldProcess;
            return this;
        }
    }

    public class QsStorySlide
    {
        public IEnumerable<QsStorySlideItem> Items { get; set; }
        public ExpandoObject Properties { get; set; }

        public static QsStorySlide Create(GenericObject slide)
        {
            // Child items are built before the slide itself, each through the recursive
            // QsStorySlideItem.Create.
            var items = slide.GetChildInfos().Select(x => QsStorySlideItem.Create(x.AsObject<GenericObject>())).ToList();
            return new QsStorySlide
            {
                Items = items,
                Properties = JsonConvert.DeserializeObject<ExpandoObject>(slide.Properties.ToString(), new ExpandoObjectConverter()),
            };
        }
    }

    public class QsStorySlideItem
    {
        public IEnumerable<QsStorySlideItem> Items { get; set; }
        public ExpandoObject Properties { get; set; }

        internal static QsStorySlideItem Create(GenericObject slideItem)
        {
            // Recursion follows the engine's child hierarchy to any depth; an item with no
            // children ends with an empty Items list.
            var items = slideItem.GetChildInfos().Select(x => Create(x.AsObject<GenericObject>())).ToList();
            return new QsStorySlideItem
            {
                Items = items,
                Properties = JsonConvert.DeserializeObject<ExpandoObject>(slideItem.Properties.ToString(), new ExpandoObjectConverter()),
            };
        }
    }
}
