/*
 * Lets YamlDotNet read and write System.Uri values as single scalars: reading consumes one scalar
 * and accepts relative or absolute text, and writing emits the Uri's string form.
 */
using System;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace QopsModule.Helpers
{
    public class UriYamlTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            return type == typeof(Uri);
        }

        public object ReadYaml(IParser parser, Type type)
        {
            Scalar value = parser.Consume<Scalar>();
            return new Uri(value.Value, UriKind.RelativeOrAbsolute);
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            Uri uri = (Uri)value;
            emitter.Emit(new Scalar(uri.ToString()));
        }
    }
}
