using System.Collections.Generic;
using System.Text;

namespace Kerbcast
{
    // Reader/writer for the KSP .cfg format: a tree of named nodes holding `key = value`
    // lines. Values and children keep the order they were read or added in.
    internal sealed class CfgNode
    {
        /// <summary>
        /// Child returns the first node with the name, or null when there is none; Children yields
        /// every match in order.
        /// </summary>
        public readonly string Name;
        private readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();
        private readonly List<CfgNode> _children = new List<CfgNode>();

        private CfgNode(string name) { Name = name; }

        // Returns "" when the key is absent (KSP's own convention); the first value with the key wins.
        public string Value(string key)
        {
            foreach (var kv in _values)
                if (kv.Key == key) return kv.Value;
            return "";
        }

        public CfgNode Child(string name)
        {
            foreach (var c in _children)
                if (c.Name == name) return c;
            return null;
        }

        public IEnumerable<CfgNode> Children(string name)
        {
            foreach (var c in _children)
                if (c.Name == name) yield return c;
        }

        public IReadOnlyList<CfgNode> ChildNodes { get { return _children; } }

        public void Write(StringBuilder sb, int depth)
        {
            // The name and the opening brace go on separate lines; Parse accepts both this form
            // and "Name {" on one line.
            sb.Append('\t', depth).Append(Name).Append('\n');
            sb.Append('\t', depth).Append("{\n");
            foreach (var kv in _values)
                sb.Append('\t', depth + 1).Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
            foreach (var child in _children)
                child.Write(sb, depth + 1);
            sb.Append('\t', depth).Append("}\n");
        }

        // balanced=false when the braces do not pair: a '}' with no open node, or a node still
        // open at the end of the text. The nodes read so far are returned either way.
        public static CfgNode Parse(string text, out bool balanced)
        {
            balanced = true;
            var root = new CfgNode("");
            var stack = new Stack<CfgNode>();
            stack.Push(root);
            string pending = null;
            // Splitting on '\n' and trimming each line also drops the '\r' of CRLF files.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // A lone "{" opens a node named by the bare line before it, or an unnamed node
                // when there was none.
                if (line == "{") { var child = new CfgNode(pending ?? ""); stack.Peek()._children.Add(child); stack.Push(child); pending = null; continue; }
                // A bare line left pending before "}" is discarded.
                if (line == "}") { pending = null; if (stack.Count > 1) stack.Pop(); else balanced = false; continue; }
                // Only the first '=' splits, so a value may itself contain '='.
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    string label = line.EndsWith("{") ? line.Substring(0, line.Length - 1).Trim() : line;
                    if (line.EndsWith("{")) { var child = new CfgNode(label); stack.Peek()._children.Add(child); stack.Push(child); pending = null; }
                    else pending = label;
                    continue;
                }
                pending = null;
                stack.Peek()._values.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
            if (stack.Count != 1) balanced = false;
            return root;
        }
    }
}
