// Stands in for the analytics server: the reload of an app's script that the repository runs for a task.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn.Server
{
    /// <summary>
    /// Runs an app's load script on its document as the engine stand-in does on a reload: the
    /// statements are read one by one into a script log, SET and LET statements become the app's
    /// script variables and the reload time is set. A statement with an unclosed quote, bracket or
    /// parenthesis is a syntax error: the reload fails and the document keeps its old state.
    /// </summary>
    public static class ScriptRun
    {
        private static readonly Regex Assignment = new Regex(@"^\s*(SET|LET)\s+([^\s=]+)\s*=\s*(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Reloads the document in place; returns whether it succeeded and the script log.
        /// </summary>
        public static (bool Success, string Log) Reload(JsonObject document)
        {
            var log = new StringBuilder();
            Line(log, "Execution started.");
            string error;
            List<string> statements = Statements((string)document["script"] ?? "", out error);
            var variables = new List<JsonObject>();
            foreach (string statement in statements)
            {
                Line(log, "      " + statement.Replace("\r", "").Replace("\n", " "));
                Match match = Assignment.Match(statement);
                if (match.Success)
                {
                    variables.Add(Variable(match.Groups[2].Value, match.Groups[3].Value));
                }
            }

            if (error != null)
            {
                Line(log, "      Error: " + error);
                Line(log, "Execution Failed");
                return (false, log.ToString());
            }

            JsonArray kept = document["variables"] as JsonArray ?? new JsonArray();
            var result = new JsonArray();
            foreach (JsonObject variable in kept.OfType<JsonObject>().Where(x => (bool?)x["qIsScriptCreated"] != true))
            {
                result.Add(variable.DeepClone());
            }

            foreach (JsonObject variable in variables)
            {
                JsonObject existing = result.OfType<JsonObject>().FirstOrDefault(x => (string)x["qProperty"]?["qName"] == (string)variable["qProperty"]["qName"]);
                if (existing != null)
                {
                    existing["qValue"] = variable["qValue"].DeepClone();
                }
                else
                {
                    result.Add(variable);
                }
            }

            document["variables"] = result;
            document["lastReloadTime"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            Line(log, "      Execution finished.");
            return (true, log.ToString());
        }

        /// <summary>
        /// The statements of a script, without comments; error names the first unclosed quote,
        /// bracket or parenthesis (null when there is none).
        /// </summary>
        private static List<string> Statements(string script, out string error)
        {
            var statements = new List<string>();
            var current = new StringBuilder();
            var open = new Stack<char>();
            error = null;
            for (int i = 0; i < script.Length; i++)
            {
                char c = script[i];
                char top = open.Count > 0 ? open.Peek() : '\0';
                bool quoted = top == '\'' || top == '"' || top == '[';
                if (!quoted && c == '/' && i + 1 < script.Length && script[i + 1] == '/')
                {
                    while (i < script.Length && script[i] != '\n')
                    {
                        i++;
                    }

                    continue;
                }

                if (!quoted && c == '/' && i + 1 < script.Length && script[i + 1] == '*')
                {
                    int end = script.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? script.Length : end + 1;
                    continue;
                }

                if (quoted && c == (top == '[' ? ']' : top))
                {
                    open.Pop();
                }
                else if (!quoted && (c == '\'' || c == '"' || c == '[' || c == '('))
                {
                    open.Push(c);
                }
                else if (!quoted && c == ')' && top == '(')
                {
                    open.Pop();
                }
                else if (!quoted && c == ';' && open.Count == 0)
                {
                    Add(statements, current);
                    continue;
                }

                current.Append(c);
            }

            if (open.Count > 0)
            {
                error = $"Syntax error: unclosed {open.Peek()}";
            }

            Add(statements, current);
            return statements;
        }

        private static void Add(List<string> statements, StringBuilder current)
        {
            string statement = current.ToString().Trim();
            if (statement.Length > 0)
            {
                statements.Add(statement);
            }

            current.Clear();
        }

        private static JsonObject Variable(string name, string definition)
        {
            string text = definition.Trim('\'');
            var value = new JsonObject { ["qText"] = text, ["qIsNumeric"] = false };
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                value["qIsNumeric"] = true;
                value["qNumber"] = number;
            }

            return new JsonObject
            {
                ["qProperty"] = new JsonObject
                {
                    ["qInfo"] = new JsonObject { ["qId"] = Guid.NewGuid().ToString(), ["qType"] = "variable" },
                    ["qName"] = name,
                    ["qDefinition"] = definition
                },
                ["qMeta"] = new JsonObject(),
                ["qIsScriptCreated"] = true,
                ["qValue"] = value
            };
        }

        private static void Line(StringBuilder log, string text)
        {
            log.Append(DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss.fff'+0000'", CultureInfo.InvariantCulture)).Append(' ').Append(text).Append('\n');
        }
    }
}
