/*
 * Reads and writes YAML sequences of QOpsFieldValue for YamlDotNet. Reading accepts plain scalars,
 * classified as number, then date, then text as the JSON converter does, and also mappings with
 * Number, IsNumeric and Text keys. Writing emits only each value's Text as a plain scalar, so a
 * round trip rebuilds IsNumeric and Number by parsing the text again.
 */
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
            // Scalars must come before any mappings in a sequence: each loop runs only until the
            // first event of the other kind, and SequenceEnd is expected right after the mappings.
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
            // Values as the plain serializer writes them, a mapping each; the JSON converter reads
            // both forms too.
            while (parser.TryConsume<MappingStart>(out _))
            {
                var value = new QOpsFieldValue();
                while (parser.TryConsume<Scalar>(out var key))
                {
                    if (key.Value == "Number")
                    {
                        // The nested converter is expected to consume the value event itself, so
                        // continue skips the Consume below and the next scalar is read as a key.
                        value.Number = (double)new Helpers.Serialization.NaNToDefaultYamlConverter().ReadYaml(parser, typeof(double));
                        continue;
                    }
                    // Every other key takes the next scalar as its value; keys other than
                    // IsNumeric and Text are read and ignored.
                    var text = parser.Consume<Scalar>().Value;
                    if (key.Value == "IsNumeric")
                    {
                        value.IsNumeric = bool.Parse(text);
                    }
                    else if (key.Value == "Text")
                    {
                        value.Text = text;
                    }
                }
                parser.Consume<MappingEnd>();
                result.Add(value);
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
                    // Only Text is written, in plain style; Number and IsNumeric are recovered by
                    // parsing when the YAML is read back.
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
