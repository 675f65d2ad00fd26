// Stand-in for the engine's UnityEngine.dll, for building and running the mod here; not the engine.
// Clocks, the log, platform values, and EngineLoop: the host's frame loop that drives them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Clocks set by EngineLoop.Frame (deterministic: they advance by each frame's dt).</summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float fixedDeltaTime { get; } = 0.02f;
        public static float timeScale { get; } = 1f;
        public static int frameCount { get; set; }
    }

    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    /// <summary>Writes to stdout with a level prefix; LogSink sees every line.</summary>
    public static class Debug
    {
        /// <summary>Called with each log line's level and text (host-facing).</summary>
        public static Action<LogType, string> LogSink;

        private static void Write(LogType type, string text)
        {
            string prefix = type == LogType.Log ? "[LOG] " : type == LogType.Warning ? "[WRN] " : type == LogType.Exception ? "[EXC] " : "[ERR] ";
            Console.WriteLine(prefix + text);
            LogSink?.Invoke(type, text);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
    }

    public enum RuntimePlatform { LinuxPlayer = 13 }

    public static class Application
    {
        public static RuntimePlatform platform { get; } = RuntimePlatform.LinuxPlayer;
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    /// <summary>
    /// The host's side of the engine (not called by the mod): runs frames, unloads the scene,
    /// and resets between tests.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static float s_fixedAccumulator;
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// One frame of dt seconds: clocks advance; new behaviours get Start; FixedUpdate runs for
        /// each whole fixed step; Update; LateUpdate; end of frame (pending GPU readbacks complete,
        /// Destroy takes effect).
        /// </summary>
        public static void Frame(float deltaTime)
        {
            // What was destroyed outside a frame (a scene load's Awake) is gone before this one starts.
            RunDestroys();
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;

            foreach (MonoBehaviour b in Running())
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Send(b, "Start"); }

            s_fixedAccumulator += deltaTime * Time.timeScale;
            while (s_fixedAccumulator >= Time.fixedDeltaTime)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                foreach (MonoBehaviour b in Running()) if (Live(b)) Send(b, "FixedUpdate");
            }

            foreach (MonoBehaviour b in Running()) if (Live(b)) Send(b, "Update");
            foreach (MonoBehaviour b in Running()) if (Live(b)) Send(b, "LateUpdate");

            UnityEngine.Rendering.AsyncGPUReadback.Complete();
            RunDestroys();
        }

        /// <summary>Destroys every GameObject not kept with DontDestroyOnLoad (OnDestroy runs).</summary>
        public static void UnloadScene()
        {
            RunDestroys();
            foreach (Object o in Object.s_live.ToArray())
                if (o is GameObject g && g.transform.parent == null && !g.m_keep)
                    g.DestroyNow();
        }

        /// <summary>Destroys every object, zeroes the clocks, and drops pending readbacks and engine state.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.s_live.ToArray())
                if (o is GameObject g && g.transform.parent == null) g.DestroyNow();
            foreach (Object o in Object.s_live.ToArray()) o.DestroyNow();
            s_pendingDestroy.Clear();
            s_fixedAccumulator = 0f;
            Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            UnityEngine.Rendering.AsyncGPUReadback.Clear();
            Shader.ResetAll();
            RenderTexture.ResetAll();
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] static methods of an assembly, as the engine does on load.</summary>
        public static void RunInitializers(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
            foreach (Type t in types)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null && m.GetParameters().Length == 0)
                        m.Invoke(null, null);
        }

        private static bool Live(MonoBehaviour b) => !b.m_destroyed && b.m_started && b.isActiveAndEnabled;

        private static List<MonoBehaviour> Running()
        {
            var l = new List<MonoBehaviour>();
            foreach (Object o in Object.s_live)
                if (o is MonoBehaviour b && b.m_awoken) l.Add(b);
            return l;
        }

        private static void RunDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object[] now = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in now) o.DestroyNow();
            }
        }

        /// <summary>Calls a message method (any visibility, no parameters) by name, as the engine does.</summary>
        internal static void Send(Object target, string method)
        {
            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Sends a message to every enabled MonoBehaviour on a GameObject (camera hooks).</summary>
        internal static void SendToObject(GameObject go, string method)
        {
            foreach (Component c in go.m_components.ToArray())
                if (c is MonoBehaviour b && b.isActiveAndEnabled) Send(b, method);
        }
    }
}
