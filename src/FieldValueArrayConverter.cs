/*
 * Reads and writes JSON arrays of QOpsFieldValue for Newtonsoft.Json. On read, scalar array items
 * become field values by trying a number, then a date, then plain text, while object items are
 * deserialized as QOpsFieldValue directly. On write, each value becomes a full JSON object, so
 * written lists read back through the object branch.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace QopsModule
{
    public class FieldValueArrayConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            // Any token that is not an array, including null, reads as an empty list rather than
            // failing.
            if (token.Type == JTokenType.Array)
            {
                var array = (JArray)token;
                var result = new List<QOpsFieldValue>();
                foreach (var item in array)
                {
                    if (item.Type == JTokenType.String)
                    {
                        result.Add(CreateQOpsFieldValue(item.ToString()));
                    }
                    else if (item.Type == JTokenType.Float || item.Type == JTokenType.Integer)
                    {
                        result.Add(CreateQOpsFieldValue(item.ToString()));
                    }
                    else if (item.Type == JTokenType.Object)
                    {
                        // Objects are the form WriteJson produces, so their IsNumeric, Number and
                        // Text are taken as stored rather than reclassified.
                        result.Add(item.ToObject<QOpsFieldValue>(serializer));
                    }
                    else
                    {
                        // fallback for e.g. booleans
                        result.Add(CreateQOpsFieldValue(item.ToString()));
                    }
                }

                return result;
            }
            else
            {
                return new List<QOpsFieldValue>();
            }
        }

        private static QOpsFieldValue CreateQOpsFieldValue(string value)
        {
            // Parsing uses the current culture's number format; a string that parses, such as 3.5,
            // becomes IsNumeric with Number 3.5, and Text keeps the original string.
            if (double.TryParse(value, out double number))
            {
                return new QOpsFieldValue { IsNumeric = true, Number = number, Text = value };
            }

            // A non-numeric string that parses as a date is stored as its OLE Automation date,
            // whole days plus the time of day as a fraction, so it compares as a number; anything
            // else stays text only.
            if (DateTime.TryParse(value, out DateTime dateTime))
            {
            }
            else
            {
                return new QOpsFieldValue { Text = value };
            }

            return new QOpsFieldValue { IsNumeric = true, Number = dateTime.ToOADate(), Text = value };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is IEnumerable<QOpsFieldValue> list)
            {
                var array = new JArray();
                foreach (var item in list)
                {
                    JObject jobject = JObject.FromObject(item, serializer);
                    array.Add(jobject);
                }
                array.WriteTo(writer);
                return;
            }

            // Only sequences of QOpsFieldValue are written; any other value throws.
            throw new NotImplementedException();
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(IEnumerable<QOpsFieldValue>).IsAssignableFrom(objectType);
        }
    }
}
