using System;
using System.Collections.Generic;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace QopsModule
{
    public class FieldValueArrayYamlConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            return typeof(IEnumerable<QOpsFieldValue>).IsAssignableFrom(type);
        }

        public object ReadYaml(IParser parser, Type type)
        {
            var result = new List<QOpsFieldValue>();
            parser.Consume<SequenceStart>();
            while (parser.TryConsume<Scalar>(out var item))
            {
                var str = item.Value;
                double resultValue = 0.0;
                if (double.TryParse(str, out resultValue))
                {
                    result.Add(new QOpsFieldValue { IsNumeric = true, Number = resultValue, Text = str  });
                }
                else if (DateTime.TryParse(str, out DateTime dateTime))
                {
                    result.Add(new QOpsFieldValue { IsNumeric = true, Number = dateTime.ToOADate(), Text = str  });
                }
                else
                {
                    result.Add(new QOpsFieldValue { Text = str  });
                }
            }
            parser.Consume<SequenceEnd>();
            return result;
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            if (value is IEnumerable<QOpsFieldValue> array)
            {
                emitter.Emit(new SequenceStart(null, null, false, SequenceStyle.Block));
                foreach (var item in array)
                {
                    emitter.Emit(new Scalar(null, null, item.Text, ScalarStyle.Plain, true, false));
                }
                emitter.Emit(new SequenceEnd());
            }
            else
            {
                throw new InvalidOperationException("The provided value is not a valid IEnumerable<QOpsFieldValue>.");
            }
        }
    }
}
