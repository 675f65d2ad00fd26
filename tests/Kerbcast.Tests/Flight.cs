using System;
using System.IO;
using System.Reflection;
using KerbcastHost;
using UnityEngine;

namespace Kerbcast.Tests
{
    // The game as the host starts it, in a game folder of its own: the mod loaded as the loader
    // loads it, the small game with the game's own cameras, the scene entered, frames run at the
    // game's pace, and the scene left. No sidecar runs: the folder has none where the settings point.
    internal sealed class Flight : IDisposable
    {
        public const double StartUt = 1000;

        public readonly string Root = Path.Combine(Path.GetTempPath(), "kb-flight-" + Guid.NewGuid().ToString("N"));
        public double Ut = StartUt;
        private readonly string _oldRoot = KSPUtil.ApplicationRootPath;
        private string _ringDir;

        public Flight()
        {
            SmallGame.Reset();
            // The API takes the thread that first starts it for the game's main thread; each test
            // runs on a thread of its own, as a game session would.
            typeof(KerbcastApiImpl).GetField("shared", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Directory.CreateDirectory(Root);
            KSPUtil.ApplicationRootPath = Root + Path.DirectorySeparatorChar;
            LightHistoryHost.History.SetLightSpeed(null);
            LightHistoryHost.History.Clear();
        }

        // The first time, the mod is loaded and the game built; the core of the scene is returned.
        public KerbcastCore Enter(GameScenes scene = GameScenes.FLIGHT)
        {
            if (SmallGame.Craft == null)
            {
                AssemblyLoader.Add(typeof(KerbcastCore).Assembly);
                HighLogic.LoadScene(GameScenes.LOADING);
                SmallGame.Build(Ut);
            }
            HighLogic.LoadScene(scene);
            _ringDir = KerbcastCore.Instance?.RingDir ?? _ringDir;
            return KerbcastCore.Instance;
        }

        // Frames of frameSeconds each (50 a second unless given) for the seconds given.
        public void Run(double seconds, float frameSeconds = 0.02f)
        {
            for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds / frameSeconds)); i++)
            {
                Ut += frameSeconds;
                Planetarium.SetUniversalTime(Ut);
                EngineLoop.Frame(frameSeconds);
            }
        }

        // A viewer subscribes the camera, as the sidecar writes it.
        public void Subscribe(uint id)
            => SidecarFiles.WriteControl(SidecarFiles.ControlPath(KerbcastCore.Instance.RingDir, id), new ControlSnapshot { Subscribed = true, Seq = 1 });

        // To a scene the mod does not run in.
        public void Leave() => HighLogic.LoadScene(GameScenes.TRACKSTATION);

        public void Dispose()
        {
            SmallGame.Reset();
            LightHistoryHost.History.SetLightSpeed(null);
            LightHistoryHost.History.Clear();
            KerbcastSidecarHost.Stop();
            KSPUtil.ApplicationRootPath = _oldRoot;
            KerbcastSettings.Load();
            Directory.Delete(Root, true);
            if (_ringDir != null && Directory.Exists(_ringDir)) Directory.Delete(_ringDir, true);
        }
    }
}
