/*
 * Holds one YAML comment: its trimmed text, a stack of keys that locates it, and whether it is
 * inline.
 */
using System.Collections.Generic;

namespace QopsModule.YamlCommentMerger
{
    public class YamlComment
    {
        public string Comment { get; set; }
        public Stack<string> Path { get; set; }
        public bool Inline { get; set; }

        public YamlComment(string comment, Stack<string> path, bool inline = false)
        {
            // Trim throws if comment is null.
            Comment = comment.Trim();
            Path = path;
            Inline = inline;
        }
    }
}
