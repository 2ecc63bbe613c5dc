using System;
using System.Collections.Generic;
using System.Linq;

namespace QopsModule.YamlCommentMerger
{
    /// <summary>
    /// Carries comments across a YAML regeneration. GetComments records each comment with the key
    /// it belongs to, and AddCommentsToYaml re-attaches them to the new text by matching that key.
    /// </summary>
    public static class YamlMerger
    {
        /// <summary>
        /// Returns comments in file order. Lines inside block scalars (opened by a line ending in
        /// |, |-, &gt; or &gt;-) are skipped so a '#' in their text is not taken as a comment.
        /// Input with no comments yields an empty list.
        /// </summary>
        public static List<YamlComment> GetComments(string yaml)
            {
            string[] lines = yaml.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None); // splits on \r\n or \n
            List<YamlComment> comments = [];
            
            bool multiline = false;
            int multilineTab = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];

                // multiline string
                if ((multiline == false && !line.Trim().StartsWith("#") && (line.TrimEnd().EndsWith("|") || line.TrimEnd().EndsWith("|-") || line.TrimEnd().EndsWith(">") || line.TrimEnd().EndsWith(">-"))))
                {
                    multiline = true;
                    // Indentation of the line that opened the block scalar. The block ends at the
                    // first blank line or the first line indented no deeper than this. That line
                    // is then checked for comments like any other.
                    multilineTab = line.TakeWhile(char.IsWhiteSpace).Count();
                    continue;
                }

                if (multiline)
                {
                    int tab = line.TakeWhile(char.IsWhiteSpace).Count();
                    if (!string.IsNullOrWhiteSpace(line) && tab > multilineTab)
                        continue;

                    multiline = false;
                }
                //comments
                if (line.Contains('#'))
                {
                    int commentIndex = FindCommentIndex(line);
                    if (commentIndex != -1)
                    {
                        // full comment line
                        if (line.Trim().StartsWith("#"))
                        {
                            string fullComment = line;
                            // Consecutive comment and blank lines are folded into one block
                            // comment. i advances past them so the outer loop does not visit them
                            // again.
                            for (int y = i + 1; y < lines.Length; y++)
                            {
                                string nextLine = lines[y];
                                if (!string.IsNullOrWhiteSpace(nextLine) && !nextLine.Trim().StartsWith("#"))
                                    break;
                                fullComment += "\r\n" + nextLine;
                                i++;
                            }
                            // A block comment is kept only when a non-comment line follows it, so
                            // a comment block at the end of the file is dropped.
                            if (i + 1 < lines.Length)
                            {
                                string next = lines[i + 1];
                                if (!next.Trim().StartsWith("#"))
                                {
                                    // The block comment is keyed to the line that follows it.
                                    Stack<string> path = GetPath(next, i + 1, lines);
                                    comments.Add(new YamlComment(fullComment, path, false));
                                }
                            }
                        }
                        else
                        {
                            // Inline comment: the text from '#' on is kept, and the key comes from
                            // the content before it.
                            string comment = line.Substring(commentIndex);
                            string node = line.Substring(0, commentIndex).Trim();
                            Stack<string> path = GetPath(node, i, lines);
                            comments.Add(new YamlComment(comment, path, true));
                        }
                    }
                }
            }
            return comments;
        }

        /// <summary>
        /// Matches each comment to the first line whose trimmed text starts with its key. A comment
        /// whose key is not found is dropped. The output always uses \r\n line endings.
        /// </summary>
        public static string AddCommentsToYaml(string yaml, List<YamlComment> comments)
        {
            List<string> lines = [.. yaml.Split(["\r\n", "\n"], StringSplitOptions.None)];
            HashSet<string> selectedLines = [.. lines.Select(l => l.Trim())];
            foreach (YamlComment comment in comments)
            {
                Stack<string> path = new(comment.Path.Reverse());
                string node = path.Pop();
                List<int> candidates = [.. lines.Select((line, lineIdx) => new { line, lineIdx })
                                                .Where(l => l.line.Trim().StartsWith(node.Trim()))
                                                .Select(l => l.lineIdx)];
                if (candidates.Any())
                {
                    // Only the first match is used, so a key repeated under different parents gets
                    // the comment on its earliest occurrence.
                    int idx = candidates.First();

                    // try to find the remaining nodes in path
                    // ignore the node for the commented line -- since path is created by walking up tree, it's the node we popped earlier
                    bool failed = false;
                    while (path.Count > 0)
                    {
                        node = path.Pop();
                        int lastIdx = idx;
                        string found = lines.Skip(idx).FirstOrDefault(l => l.Trim().StartsWith(node.Trim()));
                        if (found == null)
                        {
                            failed = true;
                            break;
                        }
                        idx = lines.Skip(idx).ToList().IndexOf(found);
                        // IndexOf ran on the skipped list, so lastIdx is added back to get an
                        // index into lines.
                        idx += lastIdx;
                    }

                    if (comment.Inline)
                    {
                        // for inline comments, we already have the commented line
                        if (!failed && !lines[idx].Contains('#'))
                            lines[idx] += " " + comment.Comment;
                    }
                    else if (!failed)
                    {
                        // for block comments, we add our comment right before the line, at its indentation level
                        int commentTab = lines[idx].TakeWhile(s => s == ' ').Count();
                        // Inserting shifts later lines down one. Candidates are recomputed for
                        // each comment, so later comments see the new positions.
                        lines.Insert(idx, new string(' ',commentTab) + comment.Comment);
                    }
                }
            }
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Index of the first '#' outside quotes that starts the line or follows whitespace, so
        /// "a#b" is not a comment. Example: "key: v # note" gives 7. A quote preceded by a
        /// backslash does not toggle quoting, and a quote opens quoting only where a value starts
        /// (the line start or after whitespace), so the apostrophe of "don't" does not.
        /// </summary>
        private static int FindCommentIndex(string line)
        {
            bool inDoubleQ = false, inSingleQ = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (c == '"')
                {
                    // toggle only if not escaped
                    if ((i == 0 || line[i - 1] != '\\') && (inDoubleQ || i == 0 || char.IsWhiteSpace(line[i - 1])))
                        inDoubleQ = !inDoubleQ;
                }

                if (c == '\'')
                {
                    // '' inside a single-quoted value closes and opens it again
                    if ((i == 0 || line[i - 1] != '\\') && (inSingleQ || i == 0 || char.IsWhiteSpace(line[i - 1]) || line[i - 1] == '\''))
                        inSingleQ = !inSingleQ;
                }

                if (c == '#' && !inDoubleQ && !inSingleQ)
                {
                    if (i == 0 || char.IsWhiteSpace(line[i - 1]))
                        return i;
                }
            }
            // no comment found
            return -1;
        }

        /// <summary>
        /// One-element stack holding the trimmed text before the first ':'. For example, "  name:
        /// app" gives "name".
        /// </summary>
        private static Stack<string> GetPath(string node, int i, string[] lines)
        {
            Stack<string> path = new();

            if (node.Contains(':'))
                node = node.Substring(0, node.IndexOf(':')).TrimEnd();

            path.Push(node.Trim());
            return path;
        }
    }
}
