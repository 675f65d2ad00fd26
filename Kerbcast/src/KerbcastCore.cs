using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Kerbcast.Api;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// The mod in a scene. In flight and at the space centre it starts the mod's parts (the API,
    /// the command lock and its world model, the camera sources, the saved networks, the sidecar),
    /// drives them every frame, and takes them down when the scene ends. Outside those scenes, or
    /// when the frame readback cannot work, there is none and Instance is null.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    internal sealed class KerbcastCore : MonoBehaviour
    {
        private const string Tag = "[Kerbcast]";
        /// <summary>Frames each camera's ring holds.</summary>
        internal const int RingSlots = 4;
        /// <summary>The rate a camera captures at unless its viewer asks for less.</summary>
        private const float PrimaryFps = 30f;
        /// <summary>The most a camera whose viewer asked for less than the primary rate gets.</summary>
        private const float BackgroundCeilingFps = 15f;
        private const float SitesSeconds = 1f;
        private const float TelemetrySeconds = 10f;

        // The game's own cameras on the main screen: the local ones, then the scaled-space ones.
        private static readonly string[] LocalCameras = { "Camera 00", "Camera 01" };
        private static readonly string[] ScaledCameras = { "Camera ScaledSpace", "GalaxyCamera" };

        /// <summary>The running core, null outside its scenes.</summary>
        public static KerbcastCore Instance { get; private set; }

        private readonly List<ICamera> _cameras = new List<ICamera>();
        private readonly CameraTeardown _teardown = new CameraTeardown();
        private readonly MainScreenThrottle _throttle = new MainScreenThrottle();
        private readonly ReservationWatch _watch = new ReservationWatch();
        private readonly ShedController _shed = new ShedController(QualityClamp.MaxViewerLevel);
        private readonly PhaseTimings _timings = new PhaseTimings();
        private GcTracker _gc;
        private KerbcastSettings _settings;
        private PartCameraProvider _partCameras;
        private NetworkStore _networks;
        private int[] _deferred = new int[0];
        private bool _silent;
        private float _fps;
        private float _sitesDue, _telemetryDue;
        private string _sitesJson;

        public IReadOnlyList<ICamera> Cameras => _cameras;
        internal MainScreenThrottle Throttle => _throttle;
        public CommandAuthority CommandAuthority { get; private set; }
        public CommandCameraProvider CommandProvider { get; private set; }
        public AnchorRegistry Anchors { get; private set; }
        /// <summary>The folder of the frame rings and the files the sidecar shares with the mod.</summary>
        public string RingDir { get; private set; }
        /// <summary>True from the scene's end being asked for until the core is gone.</summary>
        public bool SceneEnding => _teardown.SceneUnloading;

        private void Awake()
        {
            GameScenes scene = HighLogic.LoadedScene;
            // The readback check logs why it refuses; the mod then stays off for the session.
            if ((scene != GameScenes.FLIGHT && scene != GameScenes.SPACECENTER) || !ReadbackGate.EnsureReady())
            {
                Destroy(gameObject);
                return;
            }
            float now = Time.realtimeSinceStartup;
            _settings = KerbcastSettings.Load();
            RingDir = RingFolder();
            Directory.CreateDirectory(RingDir);
            int swept = CameraTeardown.SweepStaleCameraFiles(RingDir, out int skipped);
            if (swept > 0 || skipped > 0)
                Debug.Log(Tag + " swept " + swept + " stale camera file(s) from " + RingDir
                    + (skipped > 0 ? ", " + skipped + " could not be deleted" : ""));

            Instance = this;
            KerbcastApi.OverrideFeatures(Implemented);
            KerbcastApiImpl.Start();
            VesselIdentity.EnsureHooked();
            CommandAuthority = new CommandAuthority();
            Anchors = new AnchorRegistry();
            CommandProvider = new CommandCameraProvider(_settings, RingDir, RingSlots,
                scene == GameScenes.SPACECENTER, CommandAuthority);
            _partCameras = new PartCameraProvider(_settings, RingDir, RingSlots);
            GameEvents.onGameSceneLoadRequested.Add(OnSceneLoadRequested);
            GameEvents.onGameStatePostLoad.Add(OnGameStatePostLoad);
            GameEvents.onVesselPersistentIdChanged.Add(Anchors.Merged);
            TakeReservedLock(now);
            _networks = new NetworkStore(RingDir);
            _networks.Load();
            _networks.StartCameras();
            KerbcastSidecarHost.Start(_settings, RingDir, now);
            Debug.Log(Tag + " up in " + scene + "; frame rings in " + RingDir);
        }

        // Every feature of the API: this build implements them all.
        private static bool Implemented(ApiFeature feature)
            => feature >= ApiFeature.CameraControl && feature <= ApiFeature.VantageResolution;

        // The rings live in shared memory where the system has it, else in the temp folder; one
        // folder per game folder, so two games never share one.
        private static string RingFolder()
        {
            string shared = Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath();
            return Path.Combine(shared, "kerbcast-" + CameraId.SiteHashKey(Path.GetFullPath(KSPUtil.ApplicationRootPath)));
        }

        // A reservation starts the scene locked for its owner; an owner silent for
        // ReservationWatch.LapseSeconds loses it again.
        private void TakeReservedLock(float now)
        {
            LockReservationStore.CheckLapse();
            LockReservation r = LockReservationStore.Reservation;
            if (!r.Held) return;
            CommandAuthority.Lock.Take(r.Owner, LockOptions.None, r.SilentText, now);
            _watch.Watch(r.Owner, CommandAuthority.Lock);
            _watch.Start(now);
            Debug.Log(Tag + "[CMDCAM] the scene starts locked for " + r.Owner + ", reserved while '" + r.Assembly + "' is loaded");
        }

        private void Update()
        {
            // An unusable readback found late stops the mod as one found at the start does.
            if (ReadbackGate.GlUnusable())
            {
                Destroy(gameObject);
                return;
            }
            float now = Time.realtimeSinceStartup;
            KerbcastSidecarHost.Instance?.Tick(now);
            WatchLock(now);
            ReadInbox();
            _networks.Tick(this);
            AddCameras();
            for (int i = _cameras.Count - 1; i >= 0; i--)
            {
                if (_cameras[i].IsAlive) continue;
                // A camera that lost its source leaves a tombstone while the scene runs.
                Dispose(_cameras[i], _teardown.LostCameraDisposal);
                _cameras.RemoveAt(i);
            }
            for (int i = 0; i < _cameras.Count; i++)
                if (_cameras[i] is KerbcastCamera k && k.Rig is CommandCameraRig rig) rig.Poll();
            WriteSites(now);
        }

        // The cameras render after the game has moved everything for the frame.
        private void LateUpdate()
        {
            float now = Time.realtimeSinceStartup;
            double ut = Planetarium.GetUniversalTime();
            bool telemetry = KerbcastSettings.EnableTelemetry;
            if (telemetry) _timings.BeginFrame();
            ApplyThrottle();
            float dt = Time.unscaledDeltaTime;
            if (dt > 0f) _fps = _fps <= 0f ? 1f / dt : _fps + 0.1f * (1f / dt - _fps);
            int level = _shed.Evaluate(_fps, now);
            float scale = QualityClamp.ViewerScales[level];
            int count = _cameras.Count;
            for (int i = 0; i < count; i++)
            {
                _cameras[i].Update(now);
                _cameras[i].SetShedScale(scale);
            }
            if (_deferred.Length < count) _deferred = new int[count];
            bool running = Time.timeScale > 0f;
            PhaseTimings timings = telemetry ? _timings : null;
            ReadbackScheduler.GrantAsReached(count, ReadbackScheduler.EffectiveBudget(count, PrimaryFps, _fps, level),
                i => _cameras[i].CaptureReady(now, ut, running, PrimaryFps, BackgroundCeilingFps),
                (i, granted) => _cameras[i].Capture(granted, now, ut, timings),
                () => { for (int i = 0; i < count; i++) _cameras[i].LandReadbacks(); },
                _deferred);
            if (telemetry) Report(now, level);
        }

        // ---- the lock

        private void WatchLock(float now)
        {
            CommandLock commandLock = CommandAuthority.Lock;
            string lapsed = _watch.Lapse(commandLock, now);
            if (lapsed != null)
            {
                Debug.LogWarning(Tag + "[CMDCAM] " + lapsed + " reserved the command lock but has not answered for "
                    + ReservationWatch.LapseSeconds.ToString("F0", CultureInfo.InvariantCulture) + " s; released");
                KerbcastControl.ReleaseLockCore(lapsed, true);
            }
            // A silent holder's feeds blank (the rigs read TimedOut); the log says when it starts and ends.
            bool silent = CommandAuthority.TimedOut(now);
            if (silent != _silent && commandLock.Held)
                Debug.Log(Tag + "[CMDCAM] command lock holder " + commandLock.Owner
                    + (silent ? " silent; its feeds blank" : " answering again"));
            _silent = silent;
        }

        /// <summary>Tells a holder that it lost the lock, and why.</summary>
        internal static void Lost(string owner, LockLossReason reason)
        {
            Debug.Log(CommandLock.LostLine(owner, reason));
            KerbcastApi.RaiseLockLost(new LockLostEvent(owner, reason), Debug.LogException);
        }

        // ---- the viewers' inputs, through the sidecar's inbox

        private void ReadInbox()
        {
            foreach (SidecarFiles.InboxRecord record in SidecarFiles.TakeInbox(RingDir))
            {
                if (record.Kind == SidecarFiles.AnchorsKind)
                {
                    var skipped = new List<string>();
                    Anchors.ReplaceRemote(AnchorRegistry.ParseRemote(record.Json, skipped), skipped);
                    foreach (string s in skipped) Debug.LogWarning(Tag + "[ANCHOR] peer " + s + "; skipped");
                }
                else if (record.Kind == SidecarFiles.RequestKind)
                {
                    Request(record.Json);
                }
            }
        }

        // A viewer's request: a saved network made, edited or deleted, or a network camera aimed.
        // A token already handled is answered again instead of applied twice.
        private void Request(string json)
        {
            CommandCameraRequest r = ReadRequest(json);
            if (!NetworkStore.Claim(r.Token))
            {
                _networks.Replay(r, this);
                return;
            }
            if (r.Op != CommandRequestOp.Aim || r.RefusalCode != null)
            {
                _networks.Apply(r, this);
                return;
            }
            string bad = r.Aim?.Invalid();
            AimResult aimed = bad != null ? AimResult.BadNumber
                : KerbcastControl.SetAimCore(r.FlightId, r.Aim != null ? KerbcastControl.AimOf(r.Aim) : null, null);
            if (aimed == AimResult.Ok) _networks.ViewerAimed(r.FlightId, r.Aim, r.Token, this);
            else Debug.LogWarning(Tag + "[NETWORK] request " + r.Id + ": cam=" + r.FlightId + " not aimed: " + (bad ?? aimed.ToString()));
        }

        // The request's JSON, with the names the viewers read in global.networks.json: "op"
        // (create, destroy or aim), "id", "token", "networkId", "baseRevision", "name", "vantages",
        // "watch" (or, to aim, "aim": a vessel aim or null), "flightId" and "options". Text that
        // does not read is a request refused as such.
        private static CommandCameraRequest ReadRequest(string json)
        {
            var r = new CommandCameraRequest();
            try
            {
                if (!(MiniJson.Parse(json) is Dictionary<string, object> o)) throw new FormatException("not an object");
                // Read first, so a refusal reaches the viewer under its token.
                r.Id = Str(o, "id") ?? "";
                r.Token = Str(o, "token");
                string op = Str(o, "op") ?? "create";
                if (op == "destroy") r.Op = CommandRequestOp.Destroy;
                else if (op == "aim") r.Op = CommandRequestOp.Aim;
                else if (op != "create") throw new FormatException("unknown op '" + op + "'");
                r.NetworkId = Str(o, "networkId") ?? "";
                r.BaseRevision = (long)AnchorSpec.Num(o, "baseRevision", -1);
                r.Name = Str(o, "name");
                r.FlightId = AnchorSpec.U32(o, "flightId");
                if (o.TryGetValue("vantages", out object list) && list is List<object> vantages)
                    foreach (object item in vantages)
                    {
                        var v = item as Dictionary<string, object>;
                        if (v == null) throw new FormatException("a vantage is not an object");
                        r.Vantages.Add(new NetworkVantageSpec
                        {
                            Vantage = Vantage(v.TryGetValue("vantage", out object at) ? at as Dictionary<string, object> : null),
                            Label = Str(v, "label"),
                            Fallback = AnchorSpec.Bool(v, "fallback"),
                        });
                    }
                if (o.TryGetValue(r.Op == CommandRequestOp.Aim ? "aim" : "watch", out object aim) && aim is Dictionary<string, object> a)
                    r.Aim = new CommandAimSpec { Kind = Str(a, "kind") ?? "", PersistentId = AnchorSpec.U32(a, "persistentId"), FramingMarginM = AnchorSpec.Num(a, "framingMarginM", 0) };
                if (o.TryGetValue("options", out object opts) && opts is Dictionary<string, object> t)
                {
                    r.MinHoldUt = AnchorSpec.Num(t, "minHoldUt", double.NaN);
                    r.MinHoldRealSeconds = AnchorSpec.Num(t, "minHoldRealSeconds", double.NaN);
                    r.MarginStops = AnchorSpec.Num(t, "marginStops", double.NaN);
                }
            }
            catch (FormatException e)
            {
                r.RefusalCode = "badRequest";
                r.RefusalText = "the request does not read: " + e.Message;
            }
            return r;
        }

        // A vantage as global.networks.json writes it; null for an unknown kind.
        private static CommandVantage Vantage(Dictionary<string, object> v)
        {
            if (v == null) return null;
            switch (Str(v, "kind"))
            {
                case "launchSite": return CommandVantage.LaunchSite(Str(v, "site"), AnchorSpec.Num(v, "distance", 500), AnchorSpec.Num(v, "bearing", 180), AnchorSpec.Num(v, "height", 5));
                case "station": return CommandVantage.Station(Str(v, "station"), AnchorSpec.Num(v, "height", 30));
                case "surface": return CommandVantage.Surface(Str(v, "body"), AnchorSpec.Num(v, "latitude", double.NaN), AnchorSpec.Num(v, "longitude", double.NaN), AnchorSpec.Num(v, "height", 5));
                case "vessel": return CommandVantage.Vessel(AnchorSpec.U32(v, "persistentId"));
                default: return null;
            }
        }

        private static string Str(Dictionary<string, object> o, string key) => o.TryGetValue(key, out object v) ? v as string : null;


        // ---- the cameras

        /// <summary>The flight ids of the cameras served now.</summary>
        public HashSet<uint> CameraFlightIds()
        {
            var ids = new HashSet<uint>();
            for (int i = 0; i < _cameras.Count; i++) ids.Add(_cameras[i].FlightId);
            return ids;
        }

        // New cameras from the sources: the command feeds, and the part and kerbal cameras of every
        // loaded craft.
        private void AddCameras()
        {
            HashSet<uint> ids = CameraFlightIds();
            Add(CommandProvider.Enumerate(FlightGlobals.ActiveVessel, ids), ids);
            if (!HighLogic.LoadedSceneIsFlight) return;
            for (int i = 0; i < FlightGlobals.Vessels.Count; i++)
            {
                Vessel v = FlightGlobals.Vessels[i];
                if (v == null || !v.loaded) continue;
                Add(_partCameras.Enumerate(v, ids), ids);
            }
        }

        private void Add(IEnumerable<ICamera> cameras, HashSet<uint> ids)
        {
            foreach (ICamera c in cameras)
            {
                _cameras.Add(c);
                ids.Add(c.FlightId);
            }
        }

        /// <summary>Destroys a created command camera and its feed at once; false for any other id.</summary>
        public bool DestroyCommandCamera(uint flightId)
        {
            if (CommandProvider == null || !CommandProvider.Destroy(flightId)) return false;
            for (int i = _cameras.Count - 1; i >= 0; i--)
            {
                if (_cameras[i].FlightId != flightId) continue;
                Dispose(_cameras[i], _teardown.LostCameraDisposal);
                _cameras.RemoveAt(i);
            }
            return true;
        }

        public bool IsSavedNetwork(uint flightId) => _networks != null && _networks.IsSaved(flightId);

        public void ReapplySavedWatches() => _networks?.ReapplyWatches();

        private static void Dispose(ICamera camera, CameraDisposal disposal)
        {
            try { camera.Dispose(disposal); }
            catch (Exception e) { Debug.LogWarning(Tag + " cam=" + camera.FlightId + " teardown failed: " + e); }
        }

        /// <summary>The aim kind as the frame metadata and the viewers' requests name it.</summary>
        public static string AimKindTag(CommandAimKind kind)
        {
            switch (kind)
            {
                case CommandAimKind.Orbit: return "orbit";
                case CommandAimKind.Surface: return "surface";
                case CommandAimKind.PositionAt: return "positionAt";
                case CommandAimKind.Direction: return "direction";
                default: return "vessel";
            }
        }

        // ---- the main screen, the sites, telemetry

        // The save's switch shrinks the game's own cameras to a sliver while a viewer has a camera
        // subscribed; off, or with none subscribed, puts them back.
        private void ApplyThrottle()
        {
            bool on = HighLogic.CurrentGame?.Parameters?.CustomParams<KerbcastGameParameters>()?.ThrottleMainScreen == true
                && _cameras.Exists(c => c is KerbcastCamera k && k.Subscribed);
            if (on == _throttle.Applied)
            {
                _throttle.Enforce();
                return;
            }
            var log = new StringBuilder();
            if (on) _throttle.Apply(GameCameras(), log);
            else _throttle.Restore(log);
            Debug.Log(Tag + " main screen " + (on ? "throttled:" : "restored:") + log);
        }

        private static IEnumerable<KeyValuePair<Camera, ThrottledCameraRole>> GameCameras()
        {
            foreach (string name in LocalCameras)
                foreach (Camera c in KerbcastCamera.FindKspCamerasByName(name))
                    yield return new KeyValuePair<Camera, ThrottledCameraRole>(c, ThrottledCameraRole.Local);
            foreach (string name in ScaledCameras)
                foreach (Camera c in KerbcastCamera.FindKspCamerasByName(name))
                    yield return new KeyValuePair<Camera, ThrottledCameraRole>(c, ThrottledCameraRole.Scaled);
        }

        // The ground stations and the craft, for the viewers, once a second when they changed.
        private void WriteSites(float now)
        {
            if (now < _sitesDue) return;
            _sitesDue = now + SitesSeconds;
            var stations = new List<GroundStation>();
            CommandCameraSite.GroundStations(stations);
            var vessels = new List<CatalogVessel>();
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v == null) continue;
                vessels.Add(new CatalogVessel
                {
                    PersistentId = v.persistentId, Name = v.vesselName, VesselType = v.vesselType.ToString(),
                    Body = v.mainBody != null ? v.mainBody.bodyName : "", Situation = v.situation.ToString(),
                    Loaded = v.loaded, Active = v == FlightGlobals.ActiveVessel
                });
            }
            // The lens levels the settings give ride along, for the viewers' lens graph.
            string json = GroundStationList.Json(stations, vessels, LensLevelsStatus.Json(_settings));
            if (json == _sitesJson) return;
            string path = Path.Combine(RingDir, GroundStationList.FileName);
            try
            {
                SidecarFiles.WriteWhole(path, json);
                _sitesJson = json;
            }
            catch (IOException e)
            {
                Debug.LogWarning(Tag + " " + path + " not written: " + e.Message);
            }
        }

        private void Report(float now, int level)
        {
            _gc.Sample(GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2), Time.unscaledDeltaTime);
            _timings.FrameComplete();
            if (now < _telemetryDue) return;
            _telemetryDue = now + TelemetrySeconds;
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(Tag + "[TELEMETRY] fps=" + _fps.ToString("F1", inv) + " shed=" + level + " cams=" + _cameras.Count);
            for (int p = 0; p < (int)RenderPhase.Count; p++)
                sb.Append(' ').Append(((RenderPhase)p).ToString().ToLowerInvariant()).Append('=')
                  .Append(_timings.Ema((RenderPhase)p).ToString("F2", inv)).Append('/').Append(_timings.Max((RenderPhase)p).ToString("F2", inv));
            sb.Append(" gc=").Append(_gc.IntervalGen0).Append('/').Append(_gc.IntervalGen1).Append('/').Append(_gc.IntervalGen2)
              .Append(" worst=").Append(_gc.WorstFrameMs.ToString("F1", inv)).Append(_gc.WorstFrameWasGc ? "ms(gc)" : "ms");
            Meter(sb, "picture", Telemetry.Picture);
            Meter(sb, "bodies", Telemetry.BodySolve);
            Meter(sb, "meta", Telemetry.MetaEncode);
            Meter(sb, "world", Telemetry.WorldModelFill);
            Meter(sb, "light", Telemetry.LiveLight);
            Meter(sb, "history", Telemetry.RingTick);
            Meter(sb, "save", Telemetry.Save);
            Meter(sb, "load", Telemetry.Load);
            Meter(sb, "framecopy", Telemetry.FrameCopy);
            Meter(sb, "readbackissue", Telemetry.ReadbackIssue);
            Meter(sb, "metabytes", Telemetry.MetaBytes, "B");
            Rate(sb, "carries", Telemetry.BodyCarries, Telemetry.BodyCarriesTotal, now);
            Rate(sb, "hides", Telemetry.BodyHides, Telemetry.BodyHidesTotal, now);
            Rate(sb, "entries", Telemetry.RingEntries, LightHistoryHost.History.EntriesWritten, now);
            Rate(sb, "galaxyskips", Telemetry.GalaxySkips, Telemetry.GalaxySkipsTotal, now);
            Debug.Log(sb.ToString());
            _gc.ResetInterval();
            _timings.ResetMax();
        }

        private static void Meter(StringBuilder sb, string name, CostMeter meter, string unit = "ms")
        {
            CostReading r = meter.TakeInterval();
            if (!r.Seen) return;
            sb.Append(' ').Append(name).Append('=').Append(r.Ema.ToString("F2", CultureInfo.InvariantCulture))
              .Append('/').Append(r.Max.ToString("F2", CultureInfo.InvariantCulture)).Append(unit);
        }

        private static void Rate(StringBuilder sb, string name, RateMeter meter, long total, float now)
            => sb.Append(' ').Append(name).Append('=')
                 .Append(meter.TakeInterval(total, now).ToString("F1", CultureInfo.InvariantCulture)).Append("/s");

        // ---- the game's events, and the end

        private void OnSceneLoadRequested(GameScenes scene)
        {
            _teardown.OnSceneLoadRequested();
        }

        // A load may roll the game back: the world model's snapshot is stale until a newer one.
        private void OnGameStatePostLoad(ConfigNode game) => CommandAuthority.WorldModel.InvalidateForLoad();

        private void OnDestroy()
        {
            if (Instance != this) return;
            _teardown.OnSceneLoadRequested();
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);
            GameEvents.onGameStatePostLoad.Remove(OnGameStatePostLoad);
            GameEvents.onVesselPersistentIdChanged.Remove(Anchors.Merged);
            if (_throttle.Applied)
            {
                var log = new StringBuilder();
                _throttle.Restore(log);
                Debug.Log(Tag + " main screen restored:" + log);
            }
            if (CommandAuthority.Owner != null) Lost(CommandAuthority.Owner, LockLossReason.SceneEnded);
            foreach (ICamera c in _cameras) Dispose(c, _teardown.LostCameraDisposal);
            _cameras.Clear();
            _networks.Stop();
            CommandAuthority.Reset();
            CommandAuthority.WorldModel.Close();
            KerbcastApiImpl.Stop();
            KerbcastApi.OverrideFeatures(null);
            Instance = null;
            Debug.Log(Tag + " down");
        }
    }
}
