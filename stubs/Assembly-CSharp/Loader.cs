// Stand-in for the game's Assembly-CSharp.dll, for building and running the mod here, not the game.
// The game's loader and scenes: every assembly under GameData is loaded; each [KSPAddon] class is made
// at its scene and goes with the scene unless kept with DontDestroyOnLoad; each [KSPScenario] module is
// made in its scenes and loaded from, and saved into, the current game's save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    // A scene's startup has the scene's number.
    public enum Startup { Instantly = -2, EveryScene = -1, Flight = 7 }

    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum ScenarioCreationOptions { None = 0, AddToAllGames = 63 }

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.createOptions = createOptions; this.tgtScenes = tgtScenes; }
}

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

// A scenario module as the game holds it: its saved node, and the live module while its scene runs.
public class ProtoScenarioModule
{
    public string moduleName;
    public List<GameScenes> targetScenes;
    public ConfigNode moduleValues;
    public ScenarioModule moduleRef;

    // The live module's state, written into the node the save keeps.
    internal ConfigNode Save()
    {
        if (moduleRef != null)
        {
            var node = new ConfigNode("SCENARIO");
            node.AddValue("name", moduleName);
            node.AddValue("scene", string.Join(", ", targetScenes.ConvertAll(s => ((int)s).ToString()).ToArray()));
            moduleRef.OnSave(node);
            moduleValues = node;
        }
        return moduleValues;
    }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name;
        public LoadedAssembly(Assembly assembly)
        {
            this.assembly = assembly;
            name = assembly.GetName().Name;
        }
    }

    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    // Loads every assembly under GameData, as the game does at start.
    public static void LoadPlugins()
    {
        string gameData = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        if (!Directory.Exists(gameData)) return;
        string[] files = Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        foreach (string file in files)
        {
            if (loadedAssemblies.Exists(a => a.name == Path.GetFileNameWithoutExtension(file))) continue;
            try
            {
                Assembly a = Assembly.LoadFrom(file);
                string url = file.Substring(gameData.Length + 1).Replace('\\', '/');
                loadedAssemblies.Add(new LoadedAssembly(a));
                Debug.Log("[AssemblyLoader] loaded " + url);
                EngineLoop.RunInitializers(a);
            }
            catch (Exception e) { Debug.LogError("[AssemblyLoader] failed to load " + file + ": " + e.Message); }
        }
    }

    // An assembly already loaded (a test's reference), taken as if found under GameData.
    public static void Add(Assembly assembly)
    {
        if (loadedAssemblies.Exists(a => a.assembly == assembly)) return;
        loadedAssemblies.Add(new LoadedAssembly(assembly));
        EngineLoop.RunInitializers(assembly);
    }

    internal static IEnumerable<Type> Types()
    {
        foreach (LoadedAssembly a in loadedAssemblies.ToArray())
        {
            Type[] types;
            try { types = a.assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
            foreach (Type t in types) yield return t;
        }
    }

    private static readonly HashSet<Type> createdOnce = new HashSet<Type>();

    // Makes the addons whose startup is this one (or every scene), each on its own object.
    internal static void StartAddons(KSPAddon.Startup startup, bool everyScene)
    {
        foreach (Type t in Types())
        {
            var addon = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
            if (addon == null || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
            if (addon.startup != startup && !(everyScene && addon.startup == KSPAddon.Startup.EveryScene)) continue;
            if (addon.once && !createdOnce.Add(t)) continue;
            try { new GameObject(t.Name).AddComponent(t); }
            catch (Exception e) { Debug.LogError("[AddonLoader] " + t.FullName + ": " + e); }
        }
    }

    // Host: forgets every loaded assembly and which once-only addons were made.
    public static void Reset()
    {
        loadedAssemblies.Clear();
        createdOnce.Clear();
    }
}

public static partial class HighLogic
{
    // Leaves the current scene and enters another: the old scene's objects go (those kept with
    // DontDestroyOnLoad stay), then the new scene's addons and scenario modules are made.
    public static void LoadScene(GameScenes scene)
    {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        if (CurrentGame != null) foreach (ProtoScenarioModule p in CurrentGame.scenarios) { p.Save(); p.moduleRef = null; }
        FlightGlobals.ready = false;
        EngineLoop.UnloadScene();
        LoadedScene = scene;
        if (scene == GameScenes.LOADING) AssemblyLoader.StartAddons(KSPAddon.Startup.Instantly, false);
        else AssemblyLoader.StartAddons((KSPAddon.Startup)(int)scene, true);
        if (CurrentGame != null) StartScenarios(CurrentGame, scene);
        FlightGlobals.ready = scene == GameScenes.FLIGHT && FlightGlobals.ActiveVessel != null;
        GameEvents.onLevelWasLoadedGUIReady.Fire(scene);
    }

    private static void StartScenarios(Game game, GameScenes scene)
    {
        foreach (Type t in AssemblyLoader.Types())
        {
            var sc = (KSPScenario)Attribute.GetCustomAttribute(t, typeof(KSPScenario));
            if (sc == null || sc.createOptions == ScenarioCreationOptions.None || !typeof(ScenarioModule).IsAssignableFrom(t)) continue;
            if (!game.scenarios.Exists(p => p.moduleName == t.Name))
                game.scenarios.Add(new ProtoScenarioModule { moduleName = t.Name, targetScenes = new List<GameScenes>(sc.tgtScenes) });
        }
        GameObject runner = null;
        foreach (ProtoScenarioModule p in game.scenarios)
        {
            Type t = null;
            foreach (Type c in AssemblyLoader.Types()) if (c.Name == p.moduleName && typeof(ScenarioModule).IsAssignableFrom(c)) { t = c; break; }
            if (t == null || !p.targetScenes.Contains(scene)) continue;
            if (runner == null) runner = new GameObject("ScenarioRunner");
            p.moduleRef = (ScenarioModule)runner.AddComponent(t);
            try { p.moduleRef.OnLoad(p.moduleValues ?? new ConfigNode("SCENARIO")); }
            catch (Exception e) { Debug.LogError("[ScenarioRunner] " + p.moduleName + " OnLoad: " + e); }
        }
    }
}

public static class GamePersistence
{
    public enum SaveMode { OVERWRITE = 0 }

    // Writes the current game to saves/<saveFolder>/<saveFileName>.sfs in the game folder.
    public static string SaveGame(string saveFileName, string saveFolder, SaveMode saveMode)
    {
        Game game = HighLogic.CurrentGame;
        if (game == null) return null;
        var root = new ConfigNode();
        ConfigNode g = root.AddNode("GAME");
        g.AddValue("Title", game.Title);
        g.AddValue("Seed", game.Seed);
        g.AddValue("Mode", game.Mode);
        g.AddValue("scene", (int)HighLogic.LoadedScene);
        game.Parameters.Save(g.AddNode("PARAMETERS"));
        foreach (ProtoScenarioModule p in game.scenarios) { ConfigNode n = p.Save(); if (n != null) g.AddNode(n); }
        g.AddNode("FLIGHTSTATE").AddValue("UT", game.flightState.universalTime);
        root.Save(SavePath(saveFileName, saveFolder));
        GameEvents.onGameStateSaved.Fire(game);
        return saveFileName;
    }

    private static string SavePath(string name, string saveFolder) => Path.Combine(KSPUtil.ApplicationRootPath, "saves", saveFolder, name + ".sfs");

    // Reads a save written by SaveGame; null when there is none.
    public static Game LoadGame(string filename, string saveFolder, bool nullIfIncompatible, bool suppressIncompatibleMessage)
    {
        ConfigNode g = ConfigNode.Load(SavePath(filename, saveFolder))?.GetNode("GAME");
        if (g == null) return null;
        var game = new Game { Title = g.GetValue("Title") ?? "" };
        int seed = 0; if (g.TryGetValue("Seed", ref seed)) game.Seed = seed;
        if (g.HasValue("Mode")) game.Mode = (Game.Modes)Enum.Parse(typeof(Game.Modes), g.GetValue("Mode"));
        if (g.HasNode("PARAMETERS")) game.Parameters.Load(g.GetNode("PARAMETERS"));
        foreach (ConfigNode n in g.GetNodes("SCENARIO"))
        {
            var scenes = new List<GameScenes>();
            foreach (string s in (n.GetValue("scene") ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)) scenes.Add((GameScenes)int.Parse(s));
            game.scenarios.Add(new ProtoScenarioModule { moduleName = n.GetValue("name"), targetScenes = scenes, moduleValues = n });
        }
        double ut = 0;
        if (g.GetNode("FLIGHTSTATE")?.TryGetValue("UT", ref ut) == true) game.UniversalTime = game.flightState.universalTime = ut;
        GameEvents.onGameStatePostLoad.Fire(g);
        return game;
    }
}
