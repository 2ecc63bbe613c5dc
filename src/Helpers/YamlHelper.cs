/*
 * Rewrites YAML with each mapping's keys in order, so equal content produces the same text. It
 * also supplies a YamlDotNet converter for Qlik string expressions. SortYaml loads the text into a
 * node tree, and SortYamlNode rebuilds mappings in sorted order and sequences in their original
 * order. The result is saved back as a single document.
 */
using System;
using System.IO;
using System.Linq;
using YamlDotNet.RepresentationModel;
using Newtonsoft.Json.Converters;
using YamlDotNet.Serialization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace QopsModule.Helpers
{
    public class YamlHelper
    {
        public static string SortYaml(string yaml)
        {
            var yamlStream = new YamlStream();

            // Deserialize YAML string into YamlStream
            using (var reader = new StringReader(yaml))
            {
                // Only the first document is used afterwards; later documents are dropped, and
                // input with no document makes Documents[0] throw.
                yamlStream.Load(reader);
            }

            // Assuming the YAML has only one document
            var rootNode = yamlStream.Documents[0].RootNode;

            // Sort the YAML nodes
            var sortedNode = SortYamlNode(rootNode);

            // Serialize the sorted node into a YAML string
            var writer = new StringWriter();
            var sortedYamlStream = new YamlStream(new YamlDocument(sortedNode));
            sortedYamlStream.Save(writer, false);

            return writer.ToString();
        }

        private static YamlNode SortYamlNode(YamlNode node)
        {
            switch (node.NodeType)
            {
                case YamlNodeType.Mapping:
                    var mappingNode = (YamlMappingNode)node;
                    // Mapping keys must be scalars, or the cast throws. Entries are ordered by key
                    // text with the default string comparer, and both keys and values are sorted
                    // recursively.
                    return new YamlMappingNode(
                        mappingNode.Children
                            .OrderBy(child => ((YamlScalarNode)child.Key).Value)
                            .ToDictionary(child => SortYamlNode(child.Key), child => SortYamlNode(child.Value)));

                case YamlNodeType.Sequence:
                    var sequenceNode = (YamlSequenceNode)node;
                    // Sequences keep their item order; only the mappings inside them are
                    // reordered.
                    return new YamlSequenceNode(sequenceNode.Children.Select(SortYamlNode));

                default:
                    return node;
            }
        }
    }

    /// <summary>
    /// Maps StringExpressionContainer to a plain YAML scalar. Reading consumes exactly one scalar
    /// event and wraps its text; writing emits the value's ToString() text.
    /// </summary>
    public class StringExpressionContainerYamlTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            return type == typeof(Qlik.Engine.StringExpressionContainer);
        }

        public object ReadYaml(IParser parser, Type type)
        {
            var scalar = parser.Consume<Scalar>();
            return new Qlik.Engine.StringExpressionContainer(scalar.Value);
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            var stringExpressionContainer = (Qlik.Engine.StringExpressionContainer)value;
            var valueText = stringExpressionContainer.ToString();
            emitter.Emit(new Scalar(valueText));
        }
    }
}
