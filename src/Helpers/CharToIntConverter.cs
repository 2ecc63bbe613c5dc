/*
 * Lets YamlDotNet store a char as its integer code: 'A' is written as the scalar "65" and read
 * back as 'A'.
 */
using System;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace QopsModule.Helpers
{
    internal class CharToIntConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            return type == typeof(char);
        }

        public object ReadYaml(IParser parser, Type type)
        {
            Scalar charAsInt = parser.Consume<Scalar>();
            // A scalar that is not an integer makes int.Parse throw.
            return (char)(int.Parse(charAsInt.Value));
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            int charAsInt = (char)value;
            emitter.Emit(new Scalar(charAsInt.ToString())); 
        }
    }
}
