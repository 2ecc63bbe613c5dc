/*
 * Lenient conversion helpers: each parses a value's ToString text and returns a default
 * (Guid.Empty, 0, the given value) instead of throwing when parsing fails. The array helpers split
 * comma lists and convert each trimmed item the same way.
 */
using System;

namespace QopsModule.Helpers.License
{
    internal class PrimitiveConvert
    {
        public static Guid ToGuid(object val)
        {
            return ToGuid(val, Guid.Empty);
        }

        /// <summary>
        /// A null val throws on ToString inside the try, so it also returns the default.
        /// </summary>
        public static Guid ToGuid(object val, Guid defaultValue)
        {
            Guid g = defaultValue;

            try
            {
                g = new Guid(val.ToString());
            }
            catch { }

            return g;
        }

        public static int ToInt(object val)
        {
            return ToInt(val, 0);
        }

        /// <summary>
        /// Parsing follows the current culture and accepts whole numbers only; for example "12.5",
        /// "abc" or a value past int range all return the default.
        /// </summary>
        public static int ToInt(object val, int defaultValue)
        {
            int i = defaultValue;

            if (val != null)
            {
                try
                {
                    i = int.Parse(val.ToString());
                }
                catch { }
            }

            return i;
        }

        public static long ToLong(object val)
        {
            return ToLong(val, 0);
        }

        public static long ToLong(object val, long defaultValue)
        {
            long l = defaultValue;

            if (val != null)
            {
                try
                {
                    l = long.Parse(val.ToString());
                }
                catch { }
            }

            return l;
        }

        public static decimal ToDecimal(object val)
        {
            return ToDecimal(val, decimal.Zero);
        }

        public static decimal ToDecimal(object val, decimal defaultValue)
        {
            decimal d = defaultValue;

            if (val != null)
            {
                try
                {
                    d = decimal.Parse(val.ToString());
                }
                catch { }
            }

            return d;
        }

        public static double ToDouble(object val)
        {
            return ToDouble(val, 0);
        }

        public static double ToDouble(object val, double defaultValue)
        {
            double d = defaultValue;

            if (val != null)
            {
                try
                {
                    d = double.Parse(val.ToString());
                }
                catch { }
            }

            return d;
        }

        public static string ToString(object val)
        {
            return ToString(val, string.Empty);
        }

        /// <summary>
        /// This is a cast, not a conversion: a non-string value returns the default, but null
        /// returns null and not the default.
        /// </summary>
        public static string ToString(object val, string defaultValue)
        {
            try
            {
                return (string)val;
            }
            catch
            {
                return defaultValue;
            }
        }

        public static DateTime ToDateTime(object val, DateTime defaultValue)
        {
            try
            {
                return DateTime.Parse(val.ToString());
            }
            catch
            {
                return defaultValue;
            }
        }

        public static bool ToBool(object val, bool defaultValue)
        {
            try
            {
                return bool.Parse(val.ToString());
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Splits on commas and trims each item; for example "a, , b" gives three entries, with any
        /// unparsable item as Guid.Empty. Null or empty input returns null, not an empty array.
        /// </summary>
        public static Guid[] ToGuidArray(string parseValue)
        {
            if (string.IsNullOrEmpty(parseValue))
            {
                return null;
            }

            string[] values = parseValue.Split(",".ToCharArray());
            Guid[] guids = new Guid[values.Length];

            int x = 0;
            foreach (string value in values)
            {
                guids[x] = ToGuid(value.Trim());
                x++;
            }

            return guids;
        }

        /// <summary>
        /// For example "1, x,3" gives [1,0,3], since failed items become 0.
        /// </summary>
        public static int[] ToIntArray(string parseValue)
        {
            if (string.IsNullOrEmpty(parseValue))
            {
                return null;
            }

            string[] values = parseValue.Split(",".ToCharArray());
            int[] ints = new int[values.Length];

            int x = 0;
            foreach (string value in values)
            {
                ints[x] = ToInt(value.Trim());
                x++;
            }

            return ints;
        }

        public static byte ToByte(object parseValue)
        {
            return ToByte(parseValue, Convert.ToByte(0));
        }

        /// <summary>
        /// Text outside 0 to 255, such as "300", returns the default.
        /// </summary>
        public static byte ToByte(object parseValue, byte defaultValue)
        {
            try
            {
                return byte.Parse(parseValue.ToString());
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
