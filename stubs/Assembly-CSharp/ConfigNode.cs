// Stand-in for the game's Assembly-CSharp.dll, for building and running the mod here, not the game.
// The game's config node, read from and written to its text format:
//   NAME
//   {
//       key = value
//       CHILD
//       {
//       }
//   }
// A file holds the values and nodes of one root. "//" starts a comment. Text whose braces do not
// pair does not parse (null).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public bool HasValue(string name) => values.Exists(v => v.name == name);
    public bool HasNode(string name) => nodes.Exists(n => n.name == name);

    public string GetValue(string name)
    {
        Value v = values.Find(x => x.name == name);
        return v?.value;
    }

    public string[] GetValues(string name) => values.FindAll(v => v.name == name).ConvertAll(v => v.value).ToArray();

    public ConfigNode GetNode(string name) => nodes.Find(n => n.name == name);
    public ConfigNode[] GetNodes(string name) => nodes.FindAll(n => n.name == name).ToArray();

    public ConfigNode AddNode(string name) { ConfigNode n = new ConfigNode(name); nodes.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }

    public void AddValue(string name, object value) { values.Add(new Value(name, Text(value))); }

    public bool TryGetValue(string name, ref double value)
    {
        double d;
        if (!double.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return false;
        value = d;
        return true;
    }

    public bool TryGetValue(string name, ref int value)
    {
        int i;
        if (!int.TryParse(GetValue(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return false;
        value = i;
        return true;
    }

    public bool TryGetValue(string name, ref bool value)
    {
        bool b;
        if (!bool.TryParse(GetValue(name), out b)) return false;
        value = b;
        return true;
    }

    private static string Text(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

    // A file's content as the values and nodes of one root; null when the file is missing.
    public static ConfigNode Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;

    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        ConfigNode at = root;
        string pendingName = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            // Braces may share a line with a name or with each other: walk the line piece by piece.
            while (line.Length > 0)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string before = (brace >= 0 ? line.Substring(0, brace) : line).Trim();
                if (before.Length > 0)
                {
                    int eq = before.IndexOf('=');
                    if (eq >= 0) { at.values.Add(new Value(before.Substring(0, eq).Trim(), before.Substring(eq + 1).Trim())); pendingName = null; }
                    else pendingName = before;
                }
                if (brace < 0) break;
                if (line[brace] == '{')
                {
                    ConfigNode child = new ConfigNode(pendingName ?? "");
                    at.nodes.Add(child);
                    open.Push(at);
                    at = child;
                    pendingName = null;
                }
                else if (open.Count > 0) at = open.Pop();
                else return null;
                line = line.Substring(brace + 1);
            }
        }
        // A node left open does not parse either.
        return open.Count == 0 ? root : null;
    }

    // Writes this node's values and nodes, as Load reads them back.
    public void Save(string path)
    {
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        StringBuilder sb = new StringBuilder();
        WriteBody(sb, 0);
        File.WriteAllText(path, sb.ToString());
    }

    private void Write(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        sb.Append(pad).Append(name).Append('\n').Append(pad).Append("{\n");
        WriteBody(sb, depth + 1);
        sb.Append(pad).Append("}\n");
    }

    private void WriteBody(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        foreach (Value v in values) sb.Append(pad).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes) n.Write(sb, depth);
    }
}
