// Stands in for the analytics server: reads request bodies written with single quotes or bare names.
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn.Server
{
    /// <summary>
    /// Parses JSON as the server accepts it: strings may be in single quotes and property names
    /// may be bare ({name:'x'}), as some callers write them.
    /// </summary>
    public static class LenientJson
    {
        /// <summary>
        /// The parsed node; null for an empty text.
        /// </summary>
        public static JsonNode Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            var result = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '"' || c == '\'')
                {
                    i = CopyString(text, i, result);
                }
                else if (char.IsLetter(c) || c == '_' || c == '$')
                {
                    int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '$'))
                    {
                        i++;
                    }

                    string word = text.Substring(start, i - start);
                    int next = i;
                    while (next < text.Length && char.IsWhiteSpace(text[next]))
                    {
                        next++;
                    }

                    result.Append(next < text.Length && text[next] == ':' ? "\"" + word + "\"" : word);
                }
                else
                {
                    result.Append(c);
                    i++;
                }
            }

            return JsonNode.Parse(result.ToString());
        }

        /// <summary>
        /// Copies the string starting at start as a double-quoted string; returns the index after it.
        /// </summary>
        private static int CopyString(string text, int start, StringBuilder result)
        {
            char quote = text[start];
            result.Append('"');
            int i = start + 1;
            while (i < text.Length && text[i] != quote)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    if (text[i + 1] == '\'')
                    {
                        result.Append('\'');
                    }
                    else
                    {
                        result.Append(text, i, 2);
                    }

                    i += 2;
                    continue;
                }

                result.Append(text[i] == '"' ? "\\\"" : text[i].ToString());
                i++;
            }

            result.Append('"');
            return i + 1;
        }
    }
}
