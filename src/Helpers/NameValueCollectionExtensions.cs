/*
 * Turns a NameValueCollection into a URL query string that starts with "?". Each key and value is
 * percent-encoded with Uri.EscapeDataString, and a key repeats once per value: a=1,2 and b="x y"
 * give "?a=1&a=2&b=x%20y". A null collection and keys that are null or whitespace produce nothing.
 */
using System;
using System.Collections.Specialized;
using System.Text;

namespace QopsModule.Helpers
{
    public static class NameValueCollectionExtensions
    {
        public static string ToQueryString(this NameValueCollection nvc)
        {
            if (nvc == null)
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            foreach (string key in nvc.Keys)
            {
                if (!string.IsNullOrWhiteSpace(key))
                {
                    string[] values = nvc.GetValues(key);
                    if (values != null)
                    {
                        foreach (string value in values)
                        {
                            // The builder is empty only before the first pair, so that pair gets
                            // "?" and every later one gets "&".
                            sb.Append(sb.Length == 0 ? "?" : "&");
                            sb.AppendFormat("{0}={1}", Uri.EscapeDataString(key), Uri.EscapeDataString(value));
                        }
                    }
                }
            }

            return sb.ToString();
        }
    }
}
