using System;
using System.Collections.Generic;
using System.Text;

namespace Kerbcast
{
    // Edits settings.cfg as text, one top-level node at a time, so every other node, comment and
    // blank line in the file stays as it was written.
    internal static class SettingsLayer
    {
        // The node as text: its name, a brace, the comments as "//" lines, then "key = value" for
        // each pair of keyValues whose value is not null, and the closing brace with its line end.
        // Null when a key or value could end its line or the node, or start a comment.
        public static string Node(string name, string[] comments, string[] keyValues)
        {
            var sb = new StringBuilder();
            sb.Append(name).Append("\n{\n");
            foreach (string c in comments)
            {
                if (Breaks(c)) return null;
                sb.Append("\t// ").Append(c).Append('\n');
            }
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                string key = keyValues[i], value = keyValues[i + 1];
                if (value == null) continue;
                if (Breaks(key) || Breaks(value) || key.IndexOf('=') >= 0) return null;
                sb.Append('\t').Append(key).Append(" = ").Append(value).Append('\n');
            }
            sb.Append("}\n");
            return sb.ToString();
        }

        // The text without its top-level nodes called name, each from its name line to its closing
        // brace; the other lines are kept unchanged.
        public static string WithoutNode(string text, string name)
        {
            string[] lines = text.Split('\n');
            var kept = new List<string>(lines.Length);
            int depth = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string code = Code(lines[i]);
                int open = depth == 0 ? Opens(lines, i, name) : -1;
                if (open < 0)
                {
                    kept.Add(lines[i]);
                    depth = Math.Max(0, depth + Count(code, '{') - Count(code, '}'));
                    continue;
                }
                // Skip from the name line to the line that closes the node's brace.
                int inner = 0;
                for (i = open; i < lines.Length; i++)
                {
                    string c = Code(lines[i]);
                    inner += Count(c, '{') - Count(c, '}');
                    if (inner <= 0) break;
                }
            }
            return string.Join("\n", kept.ToArray());
        }

        // The line that holds the opening brace when line i starts a node called name ("name {"
        // on one line, or "name" then "{" on the next line with code), else -1.
        private static int Opens(string[] lines, int i, string name)
        {
            string code = Code(lines[i]);
            if (code == name)
            {
                for (int j = i + 1; j < lines.Length; j++)
                {
                    string next = Code(lines[j]);
                    if (next.Length == 0) continue;
                    return next.StartsWith("{", StringComparison.Ordinal) ? j : -1;
                }
                return -1;
            }
            return code.StartsWith(name, StringComparison.Ordinal) && code.Substring(name.Length).TrimStart().StartsWith("{", StringComparison.Ordinal) ? i : -1;
        }

        // The line without its comment, trimmed.
        private static string Code(string line)
        {
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            return (comment >= 0 ? line.Substring(0, comment) : line).Trim();
        }

        private static int Count(string s, char c)
        {
            int n = 0;
            foreach (char ch in s) if (ch == c) n++;
            return n;
        }

        private static bool Breaks(string s)
            => s == null || s.IndexOfAny(new[] { '\r', '\n', '{', '}' }) >= 0 || s.IndexOf("//", StringComparison.Ordinal) >= 0;
    }
}
