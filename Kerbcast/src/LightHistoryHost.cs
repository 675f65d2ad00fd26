/*
 * Records where craft and celestial bodies were over game time into the shared static History, and
 * saves and restores it with the game. FixedUpdate drives Tick, which runs in a fixed order: it
 * rewinds the history if game time went back, rebuilds the body table when the body count changes,
 * and applies queued recoveries and post-load reconciliation. Only then does it observe bodies,
 * spins and every vessel, and re-read dirty compositions. KSP game events add event entries,
 * merges, splits and end records between ticks. Destructions wait in a queue for a later frame's
 * Update, and part changes wait in a dirty set for the next tick. Static SaveTo and LoadFrom stamp
 * the save with a per-load timeline id and the history's generation, so a reload of a history
 * already held is skipped. Scene changes clear the per-scene sampler state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Kerbcast
{
    // Keeps the history of craft and body states that command cameras draw
    // distant craft from: sampled every fixed update, trimmed, and saved
    // and loaded with the game.
    [KSPAddon(KSPAddon.Startup.Instantly, once: true)]
    internal sealed class LightHistoryHost : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Prefix of every log line this host writes.
        /// </summary>
        const string Tag = "[Kerbcast][HISTORY]";
        /// <summary>
        /// Seconds of unscaled real time between History.Trim calls made from Update.
        /// </summary>
        const float TrimIntervalS = 5f;
        /// <summary>
        /// Real seconds between status log lines; _logCooldown starts at this value, so the first
        /// status line waits a full interval.
        /// </summary>
        const float LogIntervalS = 60f;
        /// <summary>
        /// Warn prints at most one warning per this many real seconds and counts the ones it
        /// swallows.
        /// </summary>
        const float WarnIntervalS = 60f;
        /// <summary>
        /// A packed craft already in the history is sampled again once this much real time or
        /// PackedCheckIntervalUt of game time has passed, whichever comes first.
        /// </summary>
        const float PackedCheckIntervalS = 0.1f;
        /// <summary>
        /// The game-time limit: at 1000x warp, 0.1 real seconds is 100 s of UT, so this 60 s limit
        /// comes due first.
        /// </summary>
        const double PackedCheckIntervalUt = 60.0;
        const int SaveCapChars = 4_194_304;   // 4 MB of text
        /// <summary>
        /// Saved text is cut into "d" values of at most this many characters; 40,000 characters
        /// give slices of 16,384, 16,384 and 7,232.
        /// </summary>
        const int SaveSliceChars = 16_384;
        /// <summary>
        /// How far game time may pass a restored history's UT, while the history is still inactive,
        /// before FixedTick drops it.
        /// </summary>
        const double RestoredGraceUt = 1.0;

        /// <summary>
        /// Static, so the instance sampler and the static SaveTo and LoadFrom share one history
        /// that outlives scene changes.
        /// </summary>
        internal static LightHistory History { get; } = new LightHistory();

        /// <summary>
        /// The Vessel object last sampled or recorded for each persistent id; Lingering compares
        /// against it by reference.
        /// </summary>
        readonly Dictionary<uint, Vessel> _lastSeen = new Dictionary<uint, Vessel>();
        /// <summary>
        /// Per packed craft: the real time and the UT after which it is sampled again.
        /// </summary>
        readonly Dictionary<uint, PackedDue> _nextPackedCheck = new Dictionary<uint, PackedDue>();
        /// <summary>
        /// Per body index: the last two observed positions, used to derive a velocity.
        /// </summary>
        readonly Dictionary<int, BodyTicks> _bodyTicks = new Dictionary<int, BodyTicks>();
        /// <summary>
        /// Per body index: a copy of the body's orbit, made on first observation or when its parent
        /// changes, and used as the Keplerian prediction; EnsureBodies clears it.
        /// </summary>
        readonly Dictionary<int, Orbit> _firstOrbit = new Dictionary<int, Orbit>();
        /// <summary>
        /// Scratch list that BodyUpdateOrder.Walk refills with body indices in update order.
        /// </summary>
        readonly List<int> _updateOrder = new List<int>();
        /// <summary>
        /// Per body index: the rotation its position was written under; WrittenUnder grows it to
        /// the highest index plus one.
        /// </summary>
        DQuat[] _writtenUnder = new DQuat[0];
        /// <summary>
        /// Recoveries seen while sampling was not ready; Tick applies them with the generation
        /// captured when they were queued.
        /// </summary>
        readonly List<PendingEnd> _pendingRecover = new List<PendingEnd>();
        /// <summary>
        /// Spreads the first check of packed craft so that many craft do not come due on the same
        /// tick.
        /// </summary>
        readonly System.Random _stagger = new System.Random();
        /// <summary>
        /// Ids of craft whose parts changed; a set, so several events on one craft in one tick give
        /// one re-read.
        /// </summary>
        readonly HashSet<uint> _dirtyComposition = new HashSet<uint>();
        /// <summary>
        /// Destructions waiting for a frame later than the one their event fired in.
        /// </summary>
        readonly List<PendingEnd> _pendingDestroy = new List<PendingEnd>();
        /// <summary>
        /// Bound radius per part name, filled by PartRadius.
        /// </summary>
        readonly Dictionary<string, float> _partRadius = new Dictionary<string, float>();
        /// <summary>
        /// Scratch set of the ids present in the loaded game, reused by Reconcile.
        /// </summary>
        readonly HashSet<uint> _present = new HashSet<uint>();
        /// <summary>
        /// -1 never equals a list count, so the first EnsureBodies builds the table.
        /// </summary>
        int _bodyCount = -1;
        /// <summary>
        /// Planetarium.Rotation as left at the end of the previous fixed update; valid only while
        /// _haveLastRotation is set.
        /// </summary>
        DQuat _lastRotation;
        bool _haveLastRotation;
        float _logCooldown = LogIntervalS;
        /// <summary>
        /// Starts at zero, so the first ready Update trims at once.
        /// </summary>
        float _trimCooldown;
        /// <summary>
        /// realtimeSinceStartup before which Warn only counts warnings.
        /// </summary>
        float _nextWarn;
        int _suppressedWarnings;
        /// <summary>
        /// Count of samples emitted for packed craft already in the history; only logged.
        /// </summary>
        long _packedDepartures;
        /// <summary>
        /// Set from the scene load request until the level is ready; Ready is false and the
        /// remembered rotation is dropped meanwhile.
        /// </summary>
        bool _sceneLoading;
        /// <summary>
        /// Set after a game-state load or a new level; Tick runs Reconcile once and Reconcile
        /// clears it.
        /// </summary>
        bool _reconcilePending;
        /// <summary>
        /// Save folder and seed of the game the history belongs to; static so that it survives
        /// scenes.
        /// </summary>
        static string s_gameIdentity;
        /// <summary>
        /// LoadFrom compares a save's timeline with this value and then replaces it.
        /// </summary>
        static string s_timeline = NewTimeline();
        // A new timeline at every load: a fresh load of the same save must
        // not be taken for a save written later. The save is stamped with
        // the timeline that saved it.

        void Awake()
        {
            // Kept across scene loads so that one host samples every scene of the session.
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            // Each subscription here has a matching removal in OnDestroy.
            History.Rewound += OnRewound;
            GameEvents.onGameSceneLoadRequested.Add(OnSceneLoadRequested);
            GameEvents.onLevelWasLoadedGUIReady.Add(OnLevelReady);
            GameEvents.onGameStatePostLoad.Add(OnGameStatePostLoad);
            GameEvents.onVesselGoOnRails.Add(OnGoOnRails);
            GameEvents.onVesselGoOffRails.Add(OnGoOffRails);
            GameEvents.onVesselLoaded.Add(OnLoaded);
            GameEvents.onVesselUnloaded.Add(OnUnloaded);
            GameEvents.onVesselWasModified.Add(OnModified);
            GameEvents.onVesselPersistentIdChanged.Add(OnPersistentIdChanged);
            GameEvents.onCrewBoardVessel.Add(OnBoard);
            GameEvents.onCrewOnEva.Add(OnEva);
            GameEvents.onVesselsUndocking.Add(OnUndocking);
            GameEvents.onPartDeCoupleNewVesselComplete.Add(OnDecoupled);
            GameEvents.onPartDie.Add(OnPartDie);
            GameEvents.onVesselWillDestroy.Add(OnWillDestroy);
            GameEvents.onVesselRecovered.Add(OnRecovered);
            GameEvents.onVesselTerminated.Add(OnTerminated);
            // Runs once, since Awake runs once for this host.
            ApplyDevLightSpeed();
        }

        // Dev/test marker: <kspRoot>/GameData/Kerbcast/PluginData/dev. The
        // configured light speed only applies with the marker.
        static void ApplyDevLightSpeed()
        {
            // The marker's existence is all that matters; its content is never read.
            string marker = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "Kerbcast", "PluginData", "dev");
            if (!File.Exists(marker))
                return;
            double mps = KerbcastSettings.Load().DevLightSpeedMps;
            // The negated comparison also turns away NaN, zero and negative values, since NaN > 0
            // is false; infinity is turned away separately.
            if (!(mps > 0.0) || double.IsInfinity(mps))
            {
                UnityEngine.Debug.Log($"{Tag} dev marker {marker} present, devLightSpeedMps not set: no light speed");
                return;
            }
            // Set only here, from the settings value; without the marker the history's light speed
            // is left as it is.
            History.SetLightSpeed(mps);
            UnityEngine.Debug.LogWarning($"{Tag} DEV LIGHT SPEED ON: {mps} m/s from devLightSpeedMps, because {marker} exists. " +
                "Command cameras draw distant unloaded craft where their arriving light left them. Delete the marker for normal play.");
        }

        /// <summary>
        /// Unsubscribes everything Awake added, so game events no longer call into a destroyed
        /// object.
        /// </summary>
        void OnDestroy()
        {
            History.Rewound -= OnRewound;
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);
            GameEvents.onLevelWasLoadedGUIReady.Remove(OnLevelReady);
            GameEvents.onGameStatePostLoad.Remove(OnGameStatePostLoad);
            GameEvents.onVesselGoOnRails.Remove(OnGoOnRails);
            GameEvents.onVesselGoOffRails.Remove(OnGoOffRails);
            GameEvents.onVesselLoaded.Remove(OnLoaded);
            GameEvents.onVesselUnloaded.Remove(OnUnloaded);
            GameEvents.onVesselWasModified.Remove(OnModified);
            GameEvents.onVesselPersistentIdChanged.Remove(OnPersistentIdChanged);
            GameEvents.onCrewBoardVessel.Remove(OnBoard);
            GameEvents.onCrewOnEva.Remove(OnEva);
            GameEvents.onVesselsUndocking.Remove(OnUndocking);
            GameEvents.onPartDeCoupleNewVesselComplete.Remove(OnDecoupled);
            GameEvents.onPartDie.Remove(OnPartDie);
            GameEvents.onVesselWillDestroy.Remove(OnWillDestroy);
            GameEvents.onVesselRecovered.Remove(OnRecovered);
            GameEvents.onVesselTerminated.Remove(OnTerminated);
        }

        // Sampling needs a ready flight scene, or the space center or the
        // tracking station with their bodies present.
        bool Ready()
        {
            // Nothing is sampled while the history is inactive, a scene is loading, or the
            // planetarium or FlightGlobals is absent.
            if (!History.Active || _sceneLoading || Planetarium.fetch == null || FlightGlobals.fetch == null)
                return false;
            // Only the flight scene, the tracking station and the space center sample; the editor,
            // the main menu and any other scene return false.
            return HighLogic.LoadedScene switch
            {
                GameScenes.FLIGHT => FlightGlobals.ready,
                GameScenes.TRACKSTATION or GameScenes.SPACECENTER
                    => FlightGlobals.Bodies != null && FlightGlobals.Bodies.Count > 0,
                _ => false
            };
        }

        /// <summary>
        /// Current universal time in game seconds.
        /// </summary>
        static double Ut => Planetarium.GetUniversalTime();

        /// <summary>
        /// The conjugate of a unit quaternion is its inverse, so vectors rotated by this are stored
        /// with the current Planetarium.Rotation taken out.
        /// </summary>
        static DQuat DeRotation()
        {
            UnityEngine.QuaternionD q = Planetarium.Rotation;
            return new DQuat(q.x, q.y, q.z, q.w).Conjugate;
        }

        /// <summary>
        /// Converts KSP's double vector to the history's DVec3.
        /// </summary>
        static DVec3 D(Vector3d v) => new(v.x, v.y, v.z);
        /// <summary>
        /// Converts a Unity quaternion to the history's DQuat.
        /// </summary>
        static DQuat Q(UnityEngine.Quaternion q) => new(q.x, q.y, q.z, q.w);

        /// <summary>
        /// The finally block remembers the rotation even when the tick returns early or throws, so
        /// the next WrittenUnder always compares against the last fixed update.
        /// </summary>
        void FixedUpdate()
        {
            try
            {
                FixedTick();
            }
            finally
            {
                RememberRotation();
            }
        }

        /// <summary>
        /// Runs one sampling step; times it into the telemetry ring only when telemetry is enabled.
        /// </summary>
        void FixedTick()
        {
            // A restored history that stays off while game time moves on no
            // longer matches the game.
            if (History.RestoredUt.HasValue && !History.Active && Planetarium.fetch != null
                && Ut > History.RestoredUt.Value + RestoredGraceUt)
            {
                // A history restored at UT 1000 is dropped once UT passes 1001 while it is still
                // inactive.
                UnityEngine.Debug.Log($"{Tag} game time passed with the history off:" +
                    " the save's history dropped");
                History.DropRestored();
            }
            if (!Ready())
                return;
            // Without telemetry the tick runs without reading the stopwatch.
            if (!KerbcastSettings.EnableTelemetry)
            {
                Tick();
                return;
            }
            long mark = Stopwatch.GetTimestamp();
            Tick();
            // The tick's duration goes into the telemetry ring in milliseconds.
            Telemetry.RingTick.Record(Telemetry.Ms(Stopwatch.GetTimestamp() - mark));
        }

        void Tick()
        {
            // One UT read per tick; every sample in this tick carries the same instant.
            double ut = Ut;
            // Must come before any append, so nothing is written after entries that lie in the
            // future of the current time.
            CatchUp(ut);
            // Rebuilds the body table before bodies or craft are used.
            EnsureBodies();
            if (_pendingRecover.Count > 0)
            {
                // Each queued recovery is applied with the generation captured when it was queued.
                foreach (var p in _pendingRecover)
                    History.Recovered(p.Pid, p.Ut, p.Generation);
                _pendingRecover.Clear();
            }
            // Reconcile runs once per load, after CatchUp and the body table are current.
            if (_reconcilePending)
                Reconcile(ut);

            // One de-rotation per tick, shared by bodies, spins and craft.
            DQuat deRot = DeRotation();
            float realNow = UnityEngine.Time.realtimeSinceStartup;
            ObserveBodies(ut, deRot);
            TakeSpins(deRot);

            var vessels = FlightGlobals.Vessels;
            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel v = vessels[i];
                // Dead craft and craft with no main body are skipped.
                if (v == null || v.state == Vessel.State.DEAD || v.mainBody == null)
                    continue;
                // A failing craft is only warned about, and the loop goes on to the others.
                try
                {
                    SampleVessel(v, ut, deRot, realNow);
                }
                catch (Exception ex)
                {
                    Warn($"sample of '{v.vesselName}' failed: {ex.Message}");
                }
            }

            // Compositions dirtied by events, re-read at the current UT.
            if (_dirtyComposition.Count > 0)
            {
                // Ids whose vessel is gone are skipped; the set is cleared after the loop either
                // way.
                foreach (uint pid in _dirtyComposition)
                {
                    if (!FlightGlobals.PersistentVesselIds.TryGetValue(pid, out Vessel v) || v == null)
                        continue;
                    TakeComposition(v, ut);
                }
                _dirtyComposition.Clear();
            }
        }

        // ---- Cadence --------------------------------------------------------

        void Warn(string message)
        {
            // With warnings at 0 s, 10 s and 70 s, the first is logged, the second is counted, and
            // the third is logged with "(1 more since the last)".
            if (UnityEngine.Time.realtimeSinceStartup < _nextWarn)
            {
                _suppressedWarnings++;
                return;
            }
            _nextWarn = UnityEngine.Time.realtimeSinceStartup + WarnIntervalS;
            string suffix = _suppressedWarnings > 0
                ? $" ({_suppressedWarnings} more since the last)" : "";
            _suppressedWarnings = 0;
            UnityEngine.Debug.LogWarning($"{Tag} {message}{suffix}");
        }

        /// <summary>
        /// Runs every frame: deferred destructions, periodic trims and the periodic status log.
        /// </summary>
        void Update()
        {
            // Destructions end one frame after their event.
            if (_pendingDestroy.Count > 0 && Ready())
            {
                // Rewinds before ending tracks, so an end is not written after entries from a
                // later instant.
                CatchUp(Ut);
                int frame = UnityEngine.Time.frameCount;
                // Walks backward so that RemoveAt does not shift entries still to be visited.
                for (int i = _pendingDestroy.Count - 1; i >= 0; i--)
                {
                    PendingEnd p = _pendingDestroy[i];
                    // A destruction queued in frame 100 ends in frame 101 or later; entries also
                    // wait while sampling is not ready.
                    if (p.Frame < frame)
                    {
                        History.Destroyed(p.Pid, p.Ut, p.Generation);
                        _pendingDestroy.RemoveAt(i);
                    }
                }
            }

            // Unscaled time, so warp and pause do not change how often trims run.
            _trimCooldown -= UnityEngine.Time.unscaledDeltaTime;
            if (_trimCooldown <= 0f && Ready())
            {
                _trimCooldown = TrimIntervalS;
                History.Trim(Ut);
            }

            _logCooldown -= UnityEngine.Time.unscaledDeltaTime;
            // Logged only while the history is active and holds at least one track.
            if (_logCooldown <= 0f && History.Active && History.TrackCount > 0)
            {
                _logCooldown = LogIntervalS;
                UnityEngine.Debug.Log(
                    $"{Tag} tracks={History.TrackCount} entries={History.EntryTotal} bytes={History.Bytes} " +
                    $"horizon={History.HorizonS:F0}s floor={History.FloorUt:F1} bodiesOffKepler={History.BodiesOffKepler} " +
                    $"onRailsDepartures={_packedDepartures}");
            }
        }

        // ---- History time ---------------------------------------------------

        static void CatchUp(double ut)
        {
            // Tolerates 1e-6 s: with latest 500.0, a UT of 499.9 rewinds, while 499.9999995 does
            // not.
            if (ut >= History.LatestUt - 1e-6)
                return;
            UnityEngine.Debug.Log($"{Tag} time went back from {History.LatestUt:F2} to {ut:F2}: history after it dropped");
            History.Rewind(ut);
        }

        // ---- Craft ----------------------------------------------------------

        bool Lingering(Vessel v)
        {
            // True when the craft's track has ended and this Vessel is the very object last seen
            // for the id, so an ended track stays ended; a new Vessel object with the same id is
            // sampled again.
            HistoryTrack t = History.Track(LightHistory.CraftKey(v.persistentId));
            if (t == null || !t.Ended || !_lastSeen.TryGetValue(v.persistentId, out Vessel seen) || !ReferenceEquals(seen, v))
                return false;
            return true;
        }

        /// <summary>
        /// Samples one craft: a packed body change, a request decision, the CoM of a loaded craft,
        /// and a first composition.
        /// </summary>
        void SampleVessel(Vessel v, double ut, DQuat deRot, float now)
        {
            // An ended track is not extended by the same vessel object.
            if (Lingering(v))
                return;
            uint pid = v.persistentId;
            long key = LightHistory.CraftKey(pid);
            // Remembered before any return below, so Lingering can match this object later.
            _lastSeen[pid] = v;

            // False when the craft has no track yet; lastBody is the body of its last entry.
            bool inHistory = History.LastBody(key, out int lastBody);
            // Body index of the current main body.
            int currentBody = v.mainBody.flightGlobalsIndex;

            // Body change while packed: recorded at the computed change
            // instant.
            if (inHistory && lastBody != currentBody && v.packed)
            {
                // The instant comes from LightHistoryMath.SoiChangeUt, given the new orbit's
                // StartUT and epoch, the track's last entry time and now; the state is evaluated
                // on the new orbit at that instant.
                double changeUt = LightHistoryMath.SoiChangeUt(v.orbit.StartUT, v.orbit.epoch,
                    History.Track(key).Last.Ut, ut);
                // The body change is the only sample this tick for this craft.
                History.BodyChanged(key, StateOf(v, changeUt, deRot), ut);
                return;
            }

            // Unpacked craft request a sample every tick; packed craft only when their check comes
            // due.
            bool requested = !v.packed;
            if (!requested && inHistory)
            {
                // A packed craft is checked at a staggered interval of real
                // time or game time, whichever comes first.
                if (!_nextPackedCheck.TryGetValue(pid, out PackedDue due))
                {
                    // First sighting schedules a check and skips this tick; a stagger of 0.05 s
                    // puts the real deadline at now + 0.05 and the UT deadline at ut + 0.05 / 0.1
                    // × 60 = ut + 30.
                    float stagger = (float)_stagger.NextDouble() * PackedCheckIntervalS;
                    _nextPackedCheck[pid] = new PackedDue { Real = now + stagger, Ut = ut + stagger / PackedCheckIntervalS * PackedCheckIntervalUt };
                    return;
                }
                // Neither deadline reached: no sample this tick.
                if (now < due.Real && ut < due.Ut)
                    return;
                // Later checks use the full intervals, so each craft keeps its own staggered
                // phase.
                _nextPackedCheck[pid] = new PackedDue { Real = now + PackedCheckIntervalS, Ut = ut + PackedCheckIntervalUt };
                requested = true;
            }

            // History.Sample decides whether an entry is written; the last argument tells it
            // whether the craft is unpacked.
            bool emit = History.Sample(key, StateOf(v, ut, deRot), requested, !v.packed);

            // A loaded vessel's CoM in its parts frame at this UT.
            if (emit && v.loaded && !v.packed)
            {
                // Stored under the same UT as the emitted entry.
                UnityEngine.Vector3 lc = v.localCoM;
                History.MoveCom(pid, ut, lc.x, lc.y, lc.z);
            }

            // Counts only emitted samples of packed craft that already had a track.
            if (emit && v.packed && inHistory)
                _packedDepartures++;

            // Part composition: once per track; docking, undocking,
            // decoupling and destruction re-record it through the event
            // handlers.
            HistoryTrack t = History.Track(key);
            // First composition of a new track; later changes come through _dirtyComposition.
            if (t != null && t.Compositions.Count == 0)
                TakeComposition(v, ut);
        }

        /// <summary>
        /// Stores each body's angular velocity in the de-rotated frame; a non-rotating body gets a
        /// zero vector.
        /// </summary>
        void TakeSpins(DQuat deRot)
        {
            var bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody b = bodies[i];
                if (b == null)
                    continue;
                // Indexed by flightGlobalsIndex, the same index the body table uses.
                History.SetSpin(b.flightGlobalsIndex, b.rotates ? deRot.Rotate(D(b.angularVelocity)) : default);
            }
        }

        /// <summary>
        /// An unloaded craft's CoM offset from its snapshot when one exists, otherwise from the
        /// vessel.
        /// </summary>
        static UnityEngine.Vector3 PackedCoM(Vessel v)
            => v.protoVessel != null ? v.protoVessel.CoM : v.localCoM;

        // A landed craft is at its CoM's surface point and turns with its
        // body; any other craft is on its orbit at the given UT.
        static HistoryState StateOf(Vessel v, double ut, DQuat deRot)
        {
            // Every state carries the instant and the main body's index.
            CelestialBody body = v.mainBody;
            var s = new HistoryState { Ut = ut, Body = body.flightGlobalsIndex };
            UnityEngine.Quaternion rot;
            // Landed or splashed craft are stored as surface points; all others as conic states.
            if (v.LandedOrSplashed)
            {
                // A loaded craft uses its live transform; an unloaded one rebuilds its attitude
                // from the body's rotation and the stored surface-relative rotation.
                rot = v.loaded ? v.transform.rotation
                    : body.bodyTransform.rotation * v.srfRelRotation;
                // Position relative to the body's centre: a loaded craft uses its CoM, an unloaded
                // one uses the surface point at its latitude, longitude and altitude plus its CoM
                // offset turned by its attitude.
                Vector3d at = v.loaded
                    ? v.CoMD - body.position
                    : body.GetWorldSurfacePosition(v.latitude, v.longitude, v.altitude)
                      + (Vector3d)(rot * PackedCoM(v)) - body.position;
                s.Kind = HistoryKind.Surface;
                s.Position = deRot.Rotate(D(at));
                s.AngularVelocity = deRot.Rotate(D(body.angularVelocity));
                // A point turning with its body moves at ω × r; with ω = (0, 0, 1e-4) rad/s and r
                // = (600,000, 0, 0) m this gives (0, 60, 0) m/s.
                s.Velocity = DVec3.Cross(s.AngularVelocity, s.Position);
            }
            else
            {
                Orbit o = v.orbit;
                s.Kind = HistoryKind.Conic;
                // Orbit vectors have y and z swapped relative to world axes; .xzy swaps them back
                // before the de-rotation.
                s.Position = deRot.Rotate(D(o.getRelativePositionAtUT(ut).xzy));
                s.Velocity = deRot.Rotate(D(o.getOrbitalVelocityAtUT(ut).xzy));
                rot = v.transform.rotation;
                // Packed craft, or craft without a reference transform, keep the default zero
                // angular velocity.
                if (!v.packed && v.ReferenceTransform != null)
                {
                    // The craft's angular velocity, turned into world axes by its reference
                    // transform's rotation.
                    Vector3d av = (Vector3d)(v.ReferenceTransform.rotation * (UnityEngine.Vector3)v.angularVelocityD);
                    var mb = FlightGlobals.currentMainBody;
                    // While the current main body's frame turns with the body (inverseRotation),
                    // the body's angular velocity is added to the craft's.
                    if (mb != null && mb.inverseRotation)
                        av += mb.angularVelocity;
                    s.AngularVelocity = deRot.Rotate(D(av));
                }
            }
            // Attitude in the de-rotated frame, renormalised after the product.
            s.Attitude = (deRot * Q(rot)).Normalized;
            return s;
        }

        // Every body's position relative to its parent, under the rotation
        // it was written with, compared with its Keplerian orbit.
        void ObserveBodies(double ut, DQuat deRot)
        {
            // Passes the current Planetarium.Rotation; if the walk cannot be made, no body is
            // observed this tick.
            if (!WrittenUnder(deRot.Conjugate))
                return;
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                // The sun and any body without an orbit or parent have no parent-relative
                // position.
                if (b == null || b.orbit == null || b.referenceBody == null || b.referenceBody == b)
                    continue;
                int i = b.flightGlobalsIndex;
                // Indices past the array fall back to the current de-rotation.
                DQuat writtenUnder = i < _writtenUnder.Length ? _writtenUnder[i].Conjugate : deRot;
                DVec3 p = writtenUnder.Rotate(D(b.position - b.referenceBody.position));
                // The copy is remade when the body's parent changes, so the prediction stays about
                // the same parent.
                if (!_firstOrbit.TryGetValue(i, out Orbit o) || o.referenceBody != b.referenceBody)
                    _firstOrbit[i] = o = new Orbit(b.orbit);
                o.UpdateFromUT(ut);
                // Distance in metres between the observed position and the Keplerian prediction at
                // this UT.
                double off = (p - deRot.Rotate(D(o.pos.xzy))).Magnitude;

                // Two observations across some game time give a velocity; a
                // tick whose time did not advance is skipped.
                BodyTicks bt = _bodyTicks.TryGetValue(i, out BodyTicks b0) ? b0 : default;
                // A tick whose UT did not advance, such as while paused, neither reports nor
                // shifts the window.
                if (bt.Count > 0 && !(ut > bt.Ut1))
                    continue;
                // A central difference: with P0 at UT 10, P1 at UT 11 and p at UT 12, the velocity
                // (p − P0) / 2 is reported for UT 11 at position P1, with the larger of the two
                // offsets.
                if (bt.Count >= 2)
                {
                    var earlier = new HistoryState { Ut = bt.Ut1, Body = b.referenceBody.flightGlobalsIndex, Kind = HistoryKind.Conic, Position = bt.P1, Velocity = (p - bt.P0) * (1.0 / (ut - bt.Ut0)), Attitude = DQuat.Identity };
                    History.ObserveBody(i, earlier, Math.Max(off, bt.OffM));
                }
                // Shifts the window forward; Count stops at 2.
                _bodyTicks[i] = new BodyTicks { Count = Math.Min(bt.Count + 1, 2), Ut0 = bt.Ut1, P0 = bt.P1, Ut1 = ut, P1 = p, OffM = off };
            }
        }

        // The rotation each body's position was written under, walked in
        // the bodies' update order from the sun.
        bool WrittenUnder(DQuat deRot)
        {
            // Fills _writtenUnder by walking bodies from the sun; returns false without a body
            // list or a sun.
            var bodies = FlightGlobals.Bodies;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (bodies == null || sun == null)
                return false;
            // Index of the last body in the list whose frame turns with it, or -1 when none does.
            int reversal = -1;
            int n = 0;
            foreach (var m in bodies)
            {
                if (m == null)
                    continue;
                // The array is sized by the highest index plus one, not by the list count.
                n = Math.Max(n, m.flightGlobalsIndex + 1);
                if (m.inverseRotation)
                    reversal = m.flightGlobalsIndex;
            }
            // The array only grows.
            if (_writtenUnder.Length < n)
                _writtenUnder = new DQuat[n];
            var src = new PlanetariumWalk(bodies);
            // Fills _updateOrder with body indices in update order, starting at the sun.
            BodyUpdateOrder.Walk(ref src, sun.flightGlobalsIndex, _updateOrder);
            // Passes the previous fixed update's rotation and whether it is valid; the result
            // tells ObserveBodies whether to go on.
            return BodyUpdateOrder.Rotations(_updateOrder, reversal, _lastRotation, _haveLastRotation, deRot, _writtenUnder);
        }

        // Kept every fixed update; forgotten while no planetarium is up or a
        // scene is loading.
        void RememberRotation()
        {
            // No planetarium or a loading scene: the rotation is marked unknown instead of kept
            // stale.
            if (Planetarium.fetch == null || _sceneLoading)
            {
                _haveLastRotation = false;
                return;
            }
            UnityEngine.QuaternionD q = Planetarium.Rotation;
            _lastRotation = new DQuat(q.x, q.y, q.z, q.w);
            _haveLastRotation = true;
        }

        // The bodies' fixed parameters, rebuilt whenever the body count
        // changes.
        void EnsureBodies()
        {
            // Rebuilds the body table and the system size that History works from.
            var bodies = FlightGlobals.Bodies;
            // Only the count is compared; a change in bodies that keeps the count does not
            // rebuild.
            if (bodies.Count == _bodyCount)
                return;
            _bodyCount = bodies.Count;
            int n = 0;
            foreach (var b in bodies)
                if (b != null)
                    n = Math.Max(n, b.flightGlobalsIndex + 1);
            // Table indexed by flightGlobalsIndex; unused slots keep Index -1.
            var table = new HistoryBody[n];
            for (int i = 0; i < n; i++)
                table[i].Index = -1;
            double diameter = 0;

            foreach (CelestialBody b in bodies)
            {
                if (b == null)
                    continue;
                // A body with no orbit or no other parent is a root with Parent -1 and an infinite
                // SOI.
                bool root = b.orbit == null || b.referenceBody == null || b.referenceBody == b;
                var hb = new HistoryBody
                {
                    Index = b.flightGlobalsIndex,
                    Parent = root ? -1 : b.referenceBody.flightGlobalsIndex,
                    Mu = b.gravParameter,
                    Radius = b.Radius,
                    RotThresholdM = b.inverseRotThresholdAltitude,
                    SoiRadius = root || double.IsNaN(b.sphereOfInfluence) ? double.PositiveInfinity : b.sphereOfInfluence
                };
                // Only bodies with a parent get orbital figures.
                if (!root)
                {
                    // At periapsis v² = μ(1 + e) / r_p; μ = 4e12, e = 0.5 and r_p = 1e7 m give
                    // √600,000 ≈ 774.6 m/s. With PeR ≤ 0 the orbit's current speed is used.
                    Orbit o = b.orbit;
                    // Fastest at periapsis, by energy.
                    hb.MaxOrbitalSpeed = o.PeR > 0
                        ? Math.Sqrt(b.referenceBody.gravParameter * (1 + o.eccentricity) / o.PeR)
                        : o.orbitalSpeed;
                    hb.PeriapsisM = o.PeR > 0 ? o.PeR : 0;
                    // Only elliptic orbits of bodies whose parent has no orbit count: apoapsis
                    // 9e10 m plus SOI 8e7 m gives 9.008e10, logged as a 180.2 Gm diameter.
                    if (b.referenceBody.orbit == null && o.eccentricity < 1)
                        diameter = Math.Max(diameter, o.ApR + hb.SoiRadius);
                }
                table[b.flightGlobalsIndex] = hb;
            }
            // The table goes to History before the system diameter is set.
            History.SetBodies(table);
            History.SystemDiameterM = 2 * diameter;
            // The orbit copies are remade against the new table.
            _firstOrbit.Clear();
            UnityEngine.Debug.Log($"{Tag} {bodies.Count} bodies, system diameter {2 * diameter / 1e9:F1} Gm, horizon {History.HorizonS:F0} s, " +
                $"memory cap {History.MemoryCapBytes / 1048576} MB, bodiesOffKepler={History.BodiesOffKepler}");
        }

        // ---- Save -----------------------------------------------------------

        static string NewTimeline() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// Writes the header first, then, when there is a history to save, the size-capped data as
        /// sliced text with its byte count and CRC.
        /// </summary>
        internal static void SaveTo(ConfigNode node)
        {
            try
            {
                // Rewinds first if time went back, so no entry after the saved UT is written.
                if (Planetarium.fetch != null)
                    CatchUp(Ut);

                CultureInfo inv = CultureInfo.InvariantCulture;
                // The header is written even when no history data follows.
                node.AddValue("format", 1);
                node.AddValue("timeline", s_timeline);
                double? slowest = History.SlowestLightSpeed;
                if (slowest.HasValue)
                    node.AddValue("slowestLightSpeed", slowest.Value.ToString("R", inv));
                node.AddValue("generation", History.Generation);
                // Reads as (inactive and never restored) or no planetarium; a restored history
                // that is still inactive is saved.
                if (!History.Active && History.RestoredUt == null || Planetarium.fetch == null)
                    return;

                double ut = Ut;
                long mark = Stopwatch.GetTimestamp();
                // The budget is the cap less 1,048,576, i.e. 3,145,728 characters; null means not
                // even one track fits.
                byte[] data = History.Save(ut, SaveCapChars - 1_048_576, out double floor, out int omitted);
                if (data == null)
                {
                    UnityEngine.Debug.LogWarning($"{Tag} history not saved: no single track fits in {SaveCapChars / 1024} KB");
                    return;
                }
                if (omitted > 0)
                    UnityEngine.Debug.LogWarning($"{Tag} history saved in part: {omitted} tracks left out to fit {SaveCapChars / 1024} KB, " +
                        "those craft are drawn once their light after the load arrives");

                // Text form of the binary data.
                string text = LightHistory.ToSaveText(data);
                node.AddValue("ut", ut.ToString("R", inv));
                node.AddValue("floor", floor.ToString("R", inv));
                node.AddValue("bytes", data.Length);
                // LoadFrom checks this CRC of the binary data together with the byte count.
                node.AddValue("crc", LightHistory.Crc32(data));
                // Consecutive slices; LoadFrom joins the "d" values back in order.
                for (int at = 0; at < text.Length; at += SaveSliceChars)
                    node.AddValue("d", text.Substring(at, Math.Min(SaveSliceChars, text.Length - at)));

                // Stopwatch ticks converted to milliseconds.
                double ms = (Stopwatch.GetTimestamp() - mark) * 1000.0 / Stopwatch.Frequency;
                UnityEngine.Debug.Log($"{Tag} saved {History.TrackCount} tracks, {text.Length / 1024} KB of text, from UT {floor:F1} to {ut:F1} in {ms:F1} ms");
            }
            catch (Exception ex)
            {
                // Values added before the throw stay in the node.
                UnityEngine.Debug.LogWarning($"{Tag} history save threw, no history saved: {ex}");
            }
        }

        // ---- Load -----------------------------------------------------------

        // flightState's universal time: the moment KSP restores the game
        // from, so the history's instant and the game's agree.
        internal static void LoadFrom(ConfigNode node)
        {
            // Falls back to the saved "ut" when there is no flight state, and to NaN when that
            // does not parse.
            Game game = HighLogic.CurrentGame;
            double ut = game?.flightState != null ? game.flightState.universalTime : double.NaN;
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                if (double.IsNaN(ut)
                    && !double.TryParse(node.GetValue("ut"), NumberStyles.Float, inv, out ut))
                    ut = double.NaN;

                string timeline = node.GetValue("timeline");
                // True only when this save was written under the current timeline, i.e. during the
                // run since the last load.
                bool forwardGame = timeline != null && timeline == s_timeline;
                // Every load starts a new timeline, so loading this same save a second time no
                // longer matches.
                s_timeline = NewTimeline();

                // A missing or unreadable floor becomes +∞.
                double floor = double.TryParse(node.GetValue("floor"), NumberStyles.Float, inv, out double f)
                    ? f : double.PositiveInfinity;
                // A save written by this timeline that the history already
                // holds: nothing to restore.
                if (forwardGame && long.TryParse(node.GetValue("generation"), NumberStyles.Integer, inv, out long generation)
                    && History.HoldsSave(generation, floor))
                    return;

                // A different game clears the history before anything of this save is restored.
                if (game != null && GameIdentity(game) != s_gameIdentity)
                {
                    History.Clear();
                    s_gameIdentity = GameIdentity(game);
                }
                // Restored even when the save has no history data.
                if (double.TryParse(node.GetValue("slowestLightSpeed"), NumberStyles.Float, inv, out double slow))
                    History.RestoreSlowest(slow);

                long mark = Stopwatch.GetTimestamp();
                byte[] data = null;
                string failure = null;
                // No "d" values leave data null: the load starts empty.
                string[] slices = node.GetValues("d");
                if (slices.Length > 0)
                {
                    data = LightHistory.FromSaveText(string.Concat(slices));
                    // The byte count is checked first, then the CRC; either mismatch loads an
                    // empty history.
                    if (!int.TryParse(node.GetValue("bytes"), NumberStyles.Integer, inv, out int bytes) || bytes != data.Length)
                        failure = $"{data.Length} bytes where the save says {node.GetValue("bytes")}";
                    else if (!uint.TryParse(node.GetValue("crc"), NumberStyles.Integer, inv, out uint crc) || crc != LightHistory.Crc32(data))
                        failure = "checksum does not match";
                }

                // A mismatch loads empty at ut; otherwise History.Load reports its own failure.
                if (failure != null)
                    History.Load(null, ut, out _);
                else
                    History.Load(data, ut, out failure);

                double ms = (Stopwatch.GetTimestamp() - mark) * 1000.0 / Stopwatch.Frequency;
                if (failure != null)
                    UnityEngine.Debug.LogWarning($"{Tag} the save's history could not be read ({failure}): starting empty at UT {ut:F1}");
                else if (data == null)
                    UnityEngine.Debug.Log($"{Tag} the save has no history: craft show from their past instants after UT {ut:F1}");
                else
                    UnityEngine.Debug.Log($"{Tag} loaded {History.TrackCount} tracks, {data.Length / 1024} KB, as of UT {ut:F1} in {ms:F1} ms");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"{Tag} history load threw, starting empty: {ex}");
                // Any throw also leaves an empty history at ut.
                History.Load(null, ut, out _);
            }
            // Recorded after every load, including failed ones, so CheckGameIdentity compares
            // against this game.
            if (game != null)
                s_gameIdentity = GameIdentity(game);
        }

        /// <summary>
        /// Adapts the FlightGlobals body list to IBodyWalk for BodyUpdateOrder.Walk, which takes it
        /// by ref.
        /// </summary>
        struct PlanetariumWalk : IBodyWalk
        {
            readonly List<CelestialBody> _bodies;
            public PlanetariumWalk(List<CelestialBody> bodies) => _bodies = bodies;
            /// <summary>
            /// Out-of-range indices give null.
            /// </summary>
            CelestialBody At(int index) => index >= 0 && index < _bodies.Count ? _bodies[index] : null;
            /// <summary>
            /// A missing body or a missing child list counts as no children.
            /// </summary>
            public int ChildCount(int body) => At(body)?.orbitingBodies?.Count ?? 0;
            public int Child(int body, int i) => At(body).orbitingBodies[i].flightGlobalsIndex;
            /// <summary>
            /// -1 for a body that has no parent or is its own parent.
            /// </summary>
            public int Parent(int body) => At(body)?.referenceBody != null && At(body).referenceBody != At(body)
                ? At(body).referenceBody.flightGlobalsIndex : -1;
            /// <summary>
            /// Reports the orbit driver's reverse flag.
            /// </summary>
            public bool Reversed(int body) => At(body)?.orbitDriver != null && At(body).orbitDriver.reverse;
        }

        // Taken from the loaded parts, or from the snapshot of an unloaded
        // craft.
        void TakeComposition(Vessel v, double ut)
        {
            // Reads parts from a loaded craft, or else from its snapshot; with neither, nothing is
            // recorded.
            PartRecord[] parts;
            UnityEngine.Vector3 com;
            if (v.loaded && v.parts != null && v.parts.Count > 0)
            {
                parts = new PartRecord[v.parts.Count];
                for (int i = 0; i < parts.Length; i++)
                {
                    Part p = v.parts[i];
                    // Parts of a loaded craft use their original positions and rotations within
                    // the craft.
                    parts[i] = Record(p.persistentId, p.partInfo, p.orgPos, p.orgRot);
                }
                com = v.localCoM;
            }
            else if (v.protoVessel?.protoPartSnapshots != null)
            {
                List<ProtoPartSnapshot> snaps = v.protoVessel.protoPartSnapshots;
                parts = new PartRecord[snaps.Count];
                for (int i = 0; i < parts.Length; i++)
                {
                    ProtoPartSnapshot s = snaps[i];
                    parts[i] = Record(s.persistentId, s.partInfo, s.position, s.rotation);
                }
                // The snapshot's CoM goes with snapshot parts.
                com = v.protoVessel.CoM;
            }
            else
                return;
            // Stored under the craft's id at this UT, together with the CoM.
            History.SetComposition(v.persistentId, ut, parts, com.x, com.y, com.z);
        }

        /// <summary>
        /// One part's record: id, part name, pose and bound radius.
        /// </summary>
        PartRecord Record(uint pid, AvailablePart info, UnityEngine.Vector3 pos, UnityEngine.Quaternion rot)
            => new()
            {
                Pid = pid,
                Name = info != null ? info.name : null,
                Px = pos.x, Py = pos.y, Pz = pos.z,
                Qx = rot.x, Qy = rot.y, Qz = rot.z, Qw = rot.w,
                RadiusM = PartRadius(info),
            };

        // The part's bound radius from its prefab meshes, floored at half a
        // metre so a collider-only part is still seen; cached per part name.
        float PartRadius(AvailablePart info)
        {
            // No prefab gives 1 m, which is not cached.
            if (info?.partPrefab == null)
                return 1f;
            // Cached by part name, so every prefab is measured once per session.
            if (_partRadius.TryGetValue(info.name, out float cached))
                return cached;

            UnityEngine.Transform root = info.partPrefab.transform;
            // The largest axis of the root's scale, the unit that child scales are measured
            // against.
            float rootScale = UnityEngine.Mathf.Max(root.lossyScale.x,
                UnityEngine.Mathf.Max(root.lossyScale.y, root.lossyScale.z));
            double reach = 0;
            // Inactive children are included, so meshes that are switched off still count.
            foreach (UnityEngine.MeshFilter f in info.partPrefab.GetComponentsInChildren<UnityEngine.MeshFilter>(true))
                if (f != null)
                    reach = Math.Max(reach, MeshReach(root, rootScale, f.transform, f.sharedMesh));
            foreach (UnityEngine.SkinnedMeshRenderer s in info.partPrefab.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>(true))
                if (s != null)
                    reach = Math.Max(reach, MeshReach(root, rootScale, s.transform, s.sharedMesh));

            // A prefab whose meshes reach 0.2 m is stored as 0.5 m.
            var r = (float)Math.Max(reach, 0.5);
            _partRadius[info.name] = r;
            return r;
        }

        /// <summary>
        /// Distance from the root to the mesh's bounds centre, plus the bounds' half-diagonal
        /// scaled by the mesh's scale relative to the root.
        /// </summary>
        static double MeshReach(UnityEngine.Transform root, float rootScale,
            UnityEngine.Transform t, UnityEngine.Mesh mesh)
        {
            if (mesh == null)
                return 0;
            // Absolute components: a mirrored subtree's negative lossyScale
            // must not flip the relative scale's sign.
            UnityEngine.Vector3 s = t.lossyScale;
            float rel = UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(s.x),
                UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(s.y), UnityEngine.Mathf.Abs(s.z)))
                / UnityEngine.Mathf.Max(rootScale, 1e-6f);
            // Centre at 2 m, extents (1, 1, 1) and rel 2 give 2 + 1.732 × 2 ≈ 5.46 m.
            return root.InverseTransformPoint(t.TransformPoint(mesh.bounds.center)).magnitude
                + mesh.bounds.extents.magnitude * rel;
        }

        // ---- Positional events ---------------------------------------------

        void RecordEvent(Vessel v, HistoryReason reason)
        {
            // Writes an event entry for a craft; skipped when not ready or when this vessel
            // object's track has ended.
            if (v == null || v.mainBody == null || !Ready() || Lingering(v))
                return;
            try
            {
                double ut = Ut;
                long key = LightHistory.CraftKey(v.persistentId);
                // Remembered so Lingering can match this object later.
                _lastSeen[v.persistentId] = v;
                History.Record(key, StateOf(v, ut, DeRotation()), reason);
                // An event may be a craft's first entry; it then gets its composition at once.
                if (History.Track(key).Compositions.Count == 0)
                    TakeComposition(v, ut);
            }
            catch (Exception ex)
            {
                // Failures are throttled through Warn.
                Warn($"{reason} entry for '{v.vesselName}' failed: {ex.Message}");
            }
        }

        void OnGoOnRails(Vessel v) => RecordEvent(v, HistoryReason.OnRails);
        void OnGoOffRails(Vessel v) => RecordEvent(v, HistoryReason.OffRails);
        void OnLoaded(Vessel v) => RecordEvent(v, HistoryReason.Load);
        void OnUnloaded(Vessel v) => RecordEvent(v, HistoryReason.Unload);

        /// <summary>
        /// Only queues the id; the parts are read in Tick.
        /// </summary>
        void OnModified(Vessel v)
        {
            // Part lists change between ticks (docking, undocking, a part
            // destruction); the composition is re-read on the next tick.
            if (v != null && History.Active)
                _dirtyComposition.Add(v.persistentId);
        }

        // A craft whose persistent id changes keeps its track under the new
        // number.
        void OnPersistentIdChanged(uint from, uint to)
        {
            // Changes that VesselIdentity reports as a clash are ignored.
            if (VesselIdentity.IsClash(from, to))
                return;

            // PicturePass hears of the change even when sampling is not ready.
            PicturePass.CraftMerged(from, to);

            if (!Ready())
                return;
            // Merges only into a live track under the new id.
            HistoryTrack surviving = History.Track(LightHistory.CraftKey(to));
            if (surviving == null || surviving.Ended)
                return;
            History.Merge(from, to, Ut);
            _dirtyComposition.Add(to);
        }

        // ---- Combination and separation -------------------------------------

        void OnBoard(GameEvents.FromToAction<Part, Part> a)
        {
            // The kerbal's track is merged into the craft boarded, whose composition is re-read.
            Vessel kerbal = a.from?.vessel;
            Vessel into = a.to?.vessel;
            if (kerbal == null || into == null || !Ready())
                return;
            History.Merge(kerbal.persistentId, into.persistentId, Ut);
            _dirtyComposition.Add(into.persistentId);
        }

        /// <summary>
        /// EVA splits the kerbal, the event's target, off the craft it left.
        /// </summary>
        void OnEva(GameEvents.FromToAction<Part, Part> a) => Split(a.from?.vessel, a.to?.vessel);
        void OnUndocking(Vessel from, Vessel to) => Split(from, to);
        void OnDecoupled(Vessel from, Vessel to) => Split(from, to);

        /// <summary>
        /// Splits a child track off a parent track at this UT and re-reads both compositions.
        /// </summary>
        void Split(Vessel parent, Vessel child)
        {
            if (parent == null || child == null || !Ready())
                return;
            History.Split(parent.persistentId, child.persistentId, Ut);
            // Remembered so Lingering matches the child's object.
            _lastSeen[child.persistentId] = child;
            _dirtyComposition.Add(parent.persistentId);
            _dirtyComposition.Add(child.persistentId);
        }

        // ---- End events ----------------------------------------------------

        void OnPartDie(Part p)
        {
            // Records the lost part at once; the composition is re-read next tick.
            Vessel v = p?.vessel;
            if (v == null || !Ready())
                return;
            // A destroyed part re-records the composition of the craft that
            // stays; the event precedes the part's removal, so the record is
            // taken on the next tick from what remains.
            History.PartLost(v.persistentId, p.persistentId, Ut);
            _dirtyComposition.Add(v.persistentId);
        }

        /// <summary>
        /// Queues the end with its UT and frame; Update ends it once a later frame is ready.
        /// </summary>
        void OnWillDestroy(Vessel v)
        {
            if (v == null || !Ready())
                return;
            double ut = Ut;
            CatchUp(ut);
            // The generation is captured now and passed with the end.
            _pendingDestroy.Add(new PendingEnd { Pid = v.persistentId, Ut = ut, Frame = UnityEngine.Time.frameCount, Generation = History.Generation });
        }

        /// <summary>
        /// Needs only an active history, not a ready scene; with no planetarium the recovery is not
        /// recorded.
        /// </summary>
        void OnRecovered(ProtoVessel pv, bool quick)
        {
            if (pv == null || !History.Active)
                return;
            // A recovery while sampling is not ready is answered on the next
            // tick.
            if (Ready())
            {
                History.Recovered(pv.persistentId, Ut);
                return;
            }
            // Queued with the UT of the event, applied in Tick.
            if (Planetarium.fetch != null)
                _pendingRecover.Add(new PendingEnd
                {
                    Pid = pv.persistentId,
                    Ut = Ut,
                    Frame = UnityEngine.Time.frameCount,
                    Generation = History.Generation
                });
        }

        /// <summary>
        /// Termination ends the track at once, after a rewind check.
        /// </summary>
        void OnTerminated(ProtoVessel pv)
        {
            if (pv == null || !Ready())
                return;
            CatchUp(Ut);
            History.Destroyed(pv.persistentId, Ut, History.Generation);
        }

        /// <summary>
        /// Velocity windows restart from two new observations, and packed craft are scheduled again
        /// with a fresh stagger.
        /// </summary>
        void OnRewound(double ut)
        {
            // Every derived sampler value is for the instant KSP left.
            _bodyTicks.Clear();
            _nextPackedCheck.Clear();
        }

        // ---- Scene changes and reconciliation -------------------------------

        void OnGameStatePostLoad(ConfigNode node) => _reconcilePending = true;

        /// <summary>
        /// Blocks sampling until the level is ready.
        /// </summary>
        void OnSceneLoadRequested(GameScenes scene)
        {
            _sceneLoading = true;
            // State gathered in the dying scene does not carry over.
            _pendingDestroy.Clear();
            _dirtyComposition.Clear();
            _lastSeen.Clear();
            _nextPackedCheck.Clear();
            _bodyTicks.Clear();
        }

        /// <summary>
        /// Re-enables sampling, forces a body rebuild and schedules reconciliation.
        /// </summary>
        void OnLevelReady(GameScenes scene)
        {
            _sceneLoading = false;
            _bodyCount = -1;
            _reconcilePending = true;
            CheckGameIdentity();
            try
            {
                // A throw here is only logged and does not stop the level setup.
                LockReservationStore.CheckLapse();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning(Tag + " reservation read threw: " + ex.Message);
            }
        }

        // A different game in this session: the old history must not carry
        // over into it.
        static void CheckGameIdentity()
        {
            // The first game seen is only recorded; later games are compared.
            Game game = HighLogic.CurrentGame;
            if (game == null)
                return;
            string id = GameIdentity(game);
            if (s_gameIdentity != null && id != s_gameIdentity)
            {
                UnityEngine.Debug.Log($"{Tag} a different game: history cleared");
                History.Clear();
            }
            s_gameIdentity = id;
        }

        /// <summary>
        /// Save folder and seed together.
        /// </summary>
        static string GameIdentity(Game game) => HighLogic.SaveFolder + "/" + game.Seed;

        // After a load, craft in the history that the loaded game does not
        // hold end at the reconciliation instant.
        void Reconcile(double ut)
        {
            // Cleared first, so a return below does not retry next tick.
            _reconcilePending = false;

            CheckGameIdentity();
            Game game = HighLogic.CurrentGame;
            if (game == null)
                return;

            // Ids present in the loaded game: loaded vessels plus every stored proto vessel.
            _present.Clear();
            foreach (Vessel v in FlightGlobals.Vessels)
                if (v != null)
                    _present.Add(v.persistentId);
            if (game.flightState?.protoVessels != null)
                foreach (ProtoVessel pv in game.flightState.protoVessels)
                    if (pv != null)
                        _present.Add(pv.persistentId);

            // Tracks whose ids are not present end at ut; the count is logged.
            int ended = History.EndMissing(_present, ut);
            if (ended > 0)
                UnityEngine.Debug.Log($"{Tag} {ended} craft not in the loaded game ended at UT {ut:F1}");
        }

        /// <summary>
        /// A two-observation sliding window per body.
        /// </summary>
        struct BodyTicks
        {
            /// <summary>
            /// Number of observations held, from 0 to 2.
            /// </summary>
            public int Count;
            public double Ut0;
            public double Ut1;
            public DVec3 P0;
            public DVec3 P1;
            /// <summary>
            /// Distance from the Keplerian prediction at the later observation.
            /// </summary>
            public double OffM;
        }

        /// <summary>
        /// Next check deadlines for a packed craft, in real seconds and in UT.
        /// </summary>
        struct PackedDue
        {
            public float Real;
            public double Ut;
        }

        /// <summary>
        /// A deferred end; Frame is used only for destructions.
        /// </summary>
        struct PendingEnd
        {
            public uint Pid;
            public double Ut;
            public int Frame;
            /// <summary>
            /// History.Generation when the end was queued.
            /// </summary>
            public long Generation;
        }
    }
}
