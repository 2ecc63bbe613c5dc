// Stands in for the analytics server: the filter expressions of the repository's list calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace StandIn.Server
{
    /// <summary>
    /// A repository filter such as "(objectType so 'sheet' and app.id eq 1234-...)": comparisons
    /// (eq, ne, so, sw, ew, gt, lt, ge, le) of a dotted property path with a quoted or bare value,
    /// joined with and, or, not and parentheses. Names and text compare without regard to case; a
    /// path through an array matches when any element matches.
    /// </summary>
    public sealed class QrsFilter
    {
        private readonly List<string> _tokens;
        private int _position;

        private QrsFilter(string text)
        {
            _tokens = Tokenize(text);
        }

        /// <summary>
        /// The items that match the filter; all items for an empty filter. A filter that cannot be
        /// read throws an ArgumentException.
        /// </summary>
        public static IEnumerable<JsonObject> Apply(IEnumerable<JsonObject> items, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return items;
            }

            var parsed = new QrsFilter(filter);
            Func<JsonObject, bool> predicate = parsed.Or();
            if (parsed._position != parsed._tokens.Count)
            {
                throw new ArgumentException("Unexpected " + parsed._tokens[parsed._position] + " in filter");
            }

            return items.Where(predicate).ToList();
        }

        private Func<JsonObject, bool> Or()
        {
            Func<JsonObject, bool> left = And();
            while (Accept("or"))
            {
                Func<JsonObject, bool> first = left;
                Func<JsonObject, bool> second = And();
                left = x => first(x) || second(x);
            }

            return left;
        }

        private Func<JsonObject, bool> And()
        {
            Func<JsonObject, bool> left = Term();
            while (Accept("and"))
            {
                Func<JsonObject, bool> first = left;
                Func<JsonObject, bool> second = Term();
                left = x => first(x) && second(x);
            }

            return left;
        }

        private Func<JsonObject, bool> Term()
        {
            if (Accept("not"))
            {
                Func<JsonObject, bool> inner = Term();
                return x => !inner(x);
            }

            if (Accept("("))
            {
                Func<JsonObject, bool> inner = Or();
                Expect(")");
                return inner;
            }

            string path = Next();
            string op = Next().ToLowerInvariant();
            string value = Next();
            bool quoted = value.StartsWith("'");
            if (quoted)
            {
                value = value.Substring(1, value.Length - 2).Replace("''", "'");
            }
            else if (value.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                value = null;
            }

            return x =>
            {
                List<JsonNode> found = Resolve(x, path.Split('.'));
                return op == "ne"
                    ? !found.Any(node => Compare(node, "eq", value))
                    : found.Any(node => Compare(node, op, value));
            };
        }

        private static bool Compare(JsonNode node, string op, string value)
        {
            string text = node == null ? null : node is JsonValue ? node.ToString() : node.ToJsonString();
            if (value == null || text == null)
            {
                return op == "eq" && value == text;
            }

            int order = string.Compare(text, value, StringComparison.OrdinalIgnoreCase);
            if (decimal.TryParse(text, out decimal a) && decimal.TryParse(value, out decimal b))
            {
                order = a.CompareTo(b);
            }

            switch (op)
            {
                case "eq":
                    return order == 0;
                case "so":
                    return text.Contains(value, StringComparison.OrdinalIgnoreCase);
                case "sw":
                    return text.StartsWith(value, StringComparison.OrdinalIgnoreCase);
                case "ew":
                    return text.EndsWith(value, StringComparison.OrdinalIgnoreCase);
                case "gt":
                    return order > 0;
                case "lt":
                    return order < 0;
                case "ge":
                    return order >= 0;
                case "le":
                    return order <= 0;
                default:
                    throw new ArgumentException("Unknown operator " + op + " in filter");
            }
        }

        /// <summary>
        /// The values at the path; arrays on the way are searched element by element.
        /// </summary>
        private static List<JsonNode> Resolve(JsonNode node, IEnumerable<string> path)
        {
            var current = new List<JsonNode> { node };
            foreach (string name in path)
            {
                var next = new List<JsonNode>();
                foreach (JsonNode item in current.SelectMany(x => x is JsonArray array ? array.ToList() : new List<JsonNode> { x }))
                {
                    if (item is JsonObject obj)
                    {
                        KeyValuePair<string, JsonNode> property = obj.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
                        if (property.Key != null)
                        {
                            next.Add(property.Value);
                        }
                    }
                }

                current = next;
            }

            return current.SelectMany(x => x is JsonArray array ? array.ToList() : new List<JsonNode> { x }).ToList();
        }

        private bool Accept(string token)
        {
            if (_position < _tokens.Count && _tokens[_position].Equals(token, StringComparison.OrdinalIgnoreCase))
            {
                _position++;
                return true;
            }

            return false;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
            {
                throw new ArgumentException("Expected " + token + " in filter");
            }
        }

        private string Next()
        {
            if (_position >= _tokens.Count)
            {
                throw new ArgumentException("The filter ends too early");
            }

            return _tokens[_position++];
        }

        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '(' || c == ')')
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else if (c == '\'')
                {
                    int start = i++;
                    while (i < text.Length && !(text[i] == '\'' && (i + 1 >= text.Length || text[i + 1] != '\'')))
                    {
                        i += text[i] == '\'' ? 2 : 1;
                    }

                    i++;
                    tokens.Add(text.Substring(start, Math.Min(i, text.Length) - start));
                }
                else
                {
                    int start = i;
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '(' && text[i] != ')')
                    {
                        i++;
                    }

                    tokens.Add(text.Substring(start, i - start));
                }
            }

            return tokens;
        }
    }
}
