// Stand-in for the game's Assembly-CSharp.dll, for building and running the mod here, not the game.
// A game's difficulty settings: the stock ones the mod reads and each mod's custom parameter nodes,
// one instance per game, whose marked fields are saved and loaded with the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

public class GameParameters
{
    public enum GameMode { ANY = 0 }

    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }
        public abstract string Section { get; }
        public abstract string DisplaySection { get; }
        public abstract int SectionOrder { get; }
        public abstract GameMode GameMode { get; }
        public abstract bool HasPresets { get; }
        public virtual bool Interactible(MemberInfo member, GameParameters parameters) => true;
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CustomParameterUI : Attribute
    {
        public string title;
        public string toolTip = "";
        public CustomParameterUI(string title) { this.title = title; }
    }

    public class DifficultyParams
    {
        public bool AllowOtherLaunchSites = true;
    }

    public DifficultyParams Difficulty = new DifficultyParams();

    private readonly Dictionary<Type, CustomParameterNode> custom = new Dictionary<Type, CustomParameterNode>();
    private ConfigNode saved;

    // The game's one instance of the node, made on first use with the values the save held for it.
    public T CustomParams<T>() where T : CustomParameterNode
    {
        CustomParameterNode node;
        if (!custom.TryGetValue(typeof(T), out node))
        {
            custom[typeof(T)] = node = (CustomParameterNode)Activator.CreateInstance(typeof(T), true);
            ConfigNode values = saved?.GetNode(typeof(T).Name);
            if (values != null)
                foreach (FieldInfo f in Persisted(typeof(T)))
                    if (values.HasValue(f.Name))
                        f.SetValue(node, f.FieldType.IsEnum ? Enum.Parse(f.FieldType, values.GetValue(f.Name))
                            : Convert.ChangeType(values.GetValue(f.Name), f.FieldType, CultureInfo.InvariantCulture));
        }
        return (T)node;
    }

    private static IEnumerable<FieldInfo> Persisted(Type t)
    {
        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
            if (Attribute.IsDefined(f, typeof(CustomParameterUI))) yield return f;
    }

    public void Save(ConfigNode node)
    {
        node.AddNode("Difficulty").AddValue("AllowOtherLaunchSites", Difficulty.AllowOtherLaunchSites);
        // Nodes never asked for this session keep what the save held.
        if (saved != null)
            foreach (ConfigNode n in saved.nodes)
                if (n.name != "Difficulty" && !HasType(n.name)) node.AddNode(n);
        foreach (var kv in custom)
        {
            ConfigNode n = node.AddNode(kv.Key.Name);
            foreach (FieldInfo f in Persisted(kv.Key)) n.AddValue(f.Name, f.GetValue(kv.Value));
        }
    }

    private bool HasType(string name)
    {
        foreach (Type t in custom.Keys) if (t.Name == name) return true;
        return false;
    }

    public void Load(ConfigNode node)
    {
        saved = node;
        custom.Clear();
        bool b = true;
        if (node.GetNode("Difficulty")?.TryGetValue("AllowOtherLaunchSites", ref b) == true) Difficulty.AllowOtherLaunchSites = b;
    }
}

namespace CommNet
{
    public class CommNetParams : GameParameters.CustomParameterNode
    {
        public override string Title => "CommNet";
        public override string Section => "General";
        public override string DisplaySection => "General";
        public override int SectionOrder => 0;
        public override GameParameters.GameMode GameMode => GameParameters.GameMode.ANY;
        public override bool HasPresets => true;

        [GameParameters.CustomParameterUI("Enable Extra Groundstations")]
        public bool enableGroundStations = true;
    }
}
