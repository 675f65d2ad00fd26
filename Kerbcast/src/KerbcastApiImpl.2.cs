/*
 * A single shared object serves as the camera, command and throttle API and is handed to
 * KerbcastApi by Start. Every public member first runs the main-thread check, and the gated ones
 * go through Enter, which also asks KerbcastApi whether the feature is supported. Camera reads
 * walk KerbcastCore.Instance.Cameras and turn each match into a CameraView. Control calls check
 * their inputs, require a camera with no rig, and then reach the static Core helpers, which look
 * the camera up again by flight id. Lock, reservation, aim and world-model calls pass through to
 * KerbcastControl, the core's CommandAuthority and LockReservationStore.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Kerbcast.Api;

namespace Kerbcast
{
    /// <summary>
    /// The implementation the public types delegate to, registered by
    /// <see cref="Start"/> and unregistered by <see cref="Stop"/>.
    /// </summary>
    internal sealed class KerbcastApiImpl : IKerbcast, ICameras, ICommand
    {
        /// <summary>
        /// Created on the first Start and then kept. Stop unregisters it but does not clear it, so
        /// a later Start registers the same object again.
        /// </summary>
        private static KerbcastApiImpl shared;

        /// <summary>This implementation's main-thread rule, shared with
        /// <see cref="Throttle"/>.</summary>
        private readonly MainThread main = new MainThread();

        /// <summary>Built at construction, after the main-thread rule exists
        /// for it to capture.</summary>
        private readonly ThrottleSettings throttle;

        /// <summary>The settings loaded here, used while no sidecar has been
        /// launched.</summary>
        private static KerbcastSettings configured;

        private KerbcastApiImpl()
        {
            // Field initializers run before the constructor body, so main is already set here and
            // the throttle checks the same MainThread instance as the rest of this class.
            throttle = new SaveThrottle(main);
        }

        public static void Start()
        {
            // Register is called on every Start, whether or not the instance was just created.
            if (shared == null) shared = new KerbcastApiImpl();
            KerbcastApi.Register(shared);
        }

        public static void Stop()
        {
            // Stop without an earlier Start does nothing.
            if (shared != null) KerbcastApi.Unregister(shared);
        }

        /// <summary>
        /// One object implements all three interfaces, so both facets return this and share its
        /// state.
        /// </summary>
        public ICameras Cameras { get { return this; } }

        public ICommand Command { get { return this; } }

        public bool SidecarAlive { get { return SidecarAliveNow; } }

        public string BindAddress { get { return BindAddressNow; } }

        public int Port { get { return PortNow; } }

        /// <summary>False when the bind address is not a loopback address.</summary>
        public bool BindIsLoopback { get { return KerbcastSettings.IsLoopback(BindAddressNow); } }

        internal static bool SidecarAliveNow
        {
            // The null-conditional gives a bool?, and the comparison with true turns a missing
            // host into false.
            get { return KerbcastSidecarHost.Instance?.SidecarRunning == true; }
        }

        /// <summary>The running sidecar's settings, falling back to the loaded
        /// settings until one has been launched.</summary>
        internal static string BindAddressNow { get { return BindSettings.BindAddress; } }

        /// <summary>
        /// Uses the same fallback as BindAddressNow, so the port and the address always come from
        /// the same settings object.
        /// </summary>
        internal static int PortNow { get { return BindSettings.Port; } }

        private static KerbcastSettings BindSettings
        {
            get
            {
                // A launched sidecar's settings win over everything else.
                var live = KerbcastSidecarHost.Instance?.LaunchSettings;
                // The loaded settings are read once and cached in a static field. After a
                // sidecar's settings go back to null, the cached copy is used again and is not
                // reloaded.
                return live ?? (configured ?? (configured = KerbcastSettings.Load()));
            }
        }

        // ---- ICameras: reads ------------------------------------------------

        public IReadOnlyList<CameraView> CamerasFor(uint vesselPersistentId)
        {
            // The thread check comes before any state is read, so a call from the wrong thread
            // fails even when nothing is streaming.
            main.Check("CamerasFor");
            var result = new List<CameraView>();
            var cameras = KerbcastCore.Instance?.Cameras;
            // Persistent id 0 is what ToView reports for "no vessel", so it matches nothing and
            // returns an empty list. The result is a new list and never null.
            if (cameras == null || vesselPersistentId == 0U) return result;
            for (int i = 0; i < cameras.Count; i++)
            {
                // Entries that are not KerbcastCamera, and cameras that have a rig, are skipped,
                // so command cameras never appear here.
                if (!IsPartCamera(cameras[i], out KerbcastCamera c)) continue;
                var v = c.Vessel;
                // Cameras with no vessel are left out.
                if (v != null && v.persistentId == vesselPersistentId) result.Add(ToView(c));
            }
            return result;
        }

        public IReadOnlyList<CameraView> CamerasFor(Guid vesselId)
        {
            main.Check("CamerasFor");
            var result = new List<CameraView>();
            var cameras = KerbcastCore.Instance?.Cameras;
            // Works like the uint overload but matches on v.id. Guid.Empty stands for "no vessel"
            // in ToView, so it matches nothing.
            if (cameras == null || vesselId == Guid.Empty) return result;
            for (int i = 0; i < cameras.Count; i++)
            {
                if (!IsPartCamera(cameras[i], out KerbcastCamera c)) continue;
                var v = c.Vessel;
                if (v != null && v.id == vesselId) result.Add(ToView(c));
            }
            return result;
        }

        public CameraView View(uint flightId)
        {
            main.Check("View");
            // Unlike CamerasFor, View does not filter out rigged cameras. A command camera's
            // flight id therefore returns a view of Kind Command with no vessel.
            KerbcastCamera c = Find(flightId);
            return c == null ? null : ToView(c);
        }

        // ---- Control --------------------------------------------------------

        public bool SetFov(uint flightId, double fov)
        {
            main.Check("SetFov");
            // The checks short-circuit from left to right. NaN or infinite input is refused before
            // the cast to float, and the camera is looked up twice: once for the rig check and
            // once in SetFovCore.
            return Finite(fov) && IsPartCamera(flightId) && SetFovCore(flightId, (float)fov);
        }

        public bool SetPan(uint flightId, double yaw, double pitch)
        {
            main.Check("SetPan");
            return Finite(yaw) && Finite(pitch) && IsPartCamera(flightId)
                && SetPanCore(flightId, (float)yaw, (float)pitch);
        }

        public bool AimAt(uint flightId, Vec3d target)
        {
            main.Check("AimAt");
            // The target is relative to the camera vessel's centre of mass and is narrowed to
            // float before AimAtCore makes it world-space.
            return target.IsFinite && IsPartCamera(flightId)
                && AimAtCore(flightId, new Vector3((float)target.X, (float)target.Y, (float)target.Z));
        }

        public bool SetTrackMode(uint flightId, TrackMode mode)
        {
            main.Check("SetTrackMode");
            // A plain cast can produce any int as a TrackMode, so values outside Off to
            // MaintainLock are refused before the camera is looked up.
            return (int)mode >= (int)TrackMode.Off
                && (int)mode <= (int)TrackMode.MaintainLock
                && IsPartCamera(flightId)
                && SetTrackModeCore(flightId, (int)mode);
        }

        public TrackMode GetTrackMode(uint flightId)
        {
            main.Check("GetTrackMode");
            // There is no rig check here. An unknown flight id gives the value 0 cast to
            // TrackMode.
            return (TrackMode)GetTrackModeCore(flightId);
        }

        // ---- Vessel ids -----------------------------------------------------

        public bool TryVessel(uint persistentId, out Guid vesselId)
        {
            main.Check("TryVessel");
            // Forwards to VesselIdentity after the thread check. The out value and the result come
            // from there.
            return VesselIdentity.TryGet(persistentId, out vesselId);
        }

        public bool TryPersistentId(Guid vesselId, out uint persistentId)
        {
            main.Check("TryPersistentId");
            return VesselIdentity.TryGetPersistentId(vesselId, out persistentId);
        }

        // ---- Throttle, lock, reservation ------------------------------------

        /// <summary>The throttle is persisted in the game's parameters, so it
        /// is read and written on the game thread.</summary>
        public ThrottleSettings Throttle
        {
            get
            {
                // The getter checks the thread, and each SaveThrottle member checks it again on
                // every access.
                main.Check("Throttle");
                return throttle;
            }
        }

        public LockResult TakeLock(string owner, LockOptions options, string silentText = null)
        {
            // Because Enter runs first, thread and feature errors take precedence over the owner
            // argument error below.
            Enter(nameof(TakeLock), ApiFeature.Command);
            // Both null and empty owners are refused with ArgumentException.
            if (string.IsNullOrEmpty(owner)) throw new ArgumentException("an owner is required", nameof(owner));
            return KerbcastControl.TakeLockCore(owner, options, silentText);
        }

        public void ReleaseLock(string owner)
        {
            Enter(nameof(ReleaseLock), ApiFeature.Command);
            // The owner is passed on without the empty check that TakeLock makes.
            KerbcastControl.ReleaseLockCore(owner, false);
        }

        /// <summary>Read the caller's assembly at the caller's depth, never deeper:
        /// <see cref="Assembly.GetCallingAssembly"/> resolves a frame up the stack, and a
        /// helper between the caller and this method would be claimed instead.
        /// <c>NoInlining</c> keeps the frame count this depends on from changing
        /// under it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reserve(string owner, string ownerAssembly)
        {
            string called = Assembly.GetCallingAssembly().GetName().Name;
            Enter(nameof(Reserve), ApiFeature.Command);
            // The current reservation is fetched once. Both the owner check and the final Reserve
            // call act on this same object.
            LockReservation r = LockReservationStore.Reservation;
            ReservedAssemblies.Check(owner, ownerAssembly, r.Owner);
            // ownerAssembly is reduced by Bare and then compared, ignoring case, with the caller's
            // simple assembly name. A caller can therefore only reserve under its own assembly.
            if (!string.Equals(ReservedAssemblies.Bare(ownerAssembly), called, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(
                    "'" + ownerAssembly + "' is not the calling assembly ('" + called + "')", nameof(ownerAssembly));
            // Reached only after ReservedAssemblies.Check and the assembly match have both passed
            // without throwing.
            r.Reserve(owner, ownerAssembly);
        }

        public void ClearReservation(string owner)
        {
            Enter(nameof(ClearReservation), ApiFeature.Command);
            // The owner is forwarded unchecked; Clear decides what to do with it.
            LockReservationStore.Reservation.Clear(owner);
        }

        // ---- Preview speed and the aim vocabulary ---------------------------

        public bool SetLightSpeed(string owner, double? metresPerSecond)
        {
            // Gated on the Throttle feature rather than Command, so hosts without that feature
            // refuse this call.
            Enter(nameof(SetLightSpeed), ApiFeature.Throttle);
            return KerbcastControl.SetLightSpeedCore(owner, metresPerSecond);
        }

        public AimResult SetAim(uint flightId, Aim aim, string owner)
        {
            Enter(nameof(SetAim), ApiFeature.Aim);
            KerbcastCore core = KerbcastCore.Instance;
            // With no core there is nothing to aim, so this is reported as NotStreaming before any
            // lock logic runs.
            if (core == null) return AimResult.NotStreaming;

            CommandAuthority authority = core.CommandAuthority;
            // When no authority is registered, no lock is needed. When one is registered, only the
            // current holder gets past this point.
            if (authority.Registered && !authority.Lock.Holds(owner)) return AimResult.NoLock;

            if (!KerbcastControl.IsCommandFeed(flightId))
            {
                if (authority.Registered) authority.Heartbeat(Time.realtimeSinceStartup);
                return AimResult.NotCommandFeed;
            }

            CommandAim command = null;
            // A null aim is passed through as a null command without being converted.
            if (aim != null)
            {
                AimResult built = ToCommandAim(aim, out command);
                if (built != AimResult.Applied)
                {
                    if (authority.Registered) authority.Heartbeat(Time.realtimeSinceStartup);
                    return built;
                }
            }
            // Success is decided by SetAimCore; this method sends no heartbeat on that path.
            return KerbcastControl.SetAimCore(flightId, command, owner);
        }

        /// <summary>The named fields of an <see cref="Aim"/> carry the values;
        /// the rest keep their defaults.</summary>
        private static AimResult ToCommandAim(Aim a, out CommandAim command)
        {
            // Every early return leaves command null, so callers use it only when the result is
            // Applied.
            command = null;

            // A body-referenced aim carries the host's flightGlobalsIndex; an
            // index that resolves to no body is answered as unresolved rather
            // than guessed.
            string bodyName = null;
            // Only these three kinds name a body. Vessel and Direction skip the lookup and never
            // return Unresolved.
            if (a.Kind == AimKind.Orbit || a.Kind == AimKind.Surface || a.Kind == AimKind.PositionAt)
            {
                var bodies = FlightGlobals.Bodies;
                CelestialBody body = null;
                if (bodies != null)
                    for (int b = 0; b < bodies.Count && body == null; b++)
                        if (bodies[b] != null && bodies[b].flightGlobalsIndex == a.BodyIndex) body = bodies[b];
                // No bodies list, or no matching index, returns Unresolved before the switch runs.
                if (body == null) return AimResult.Unresolved;
                bodyName = body.bodyName;
            }

            switch (a.Kind)
            {
                case AimKind.Vessel:
                    command = CommandAim.Vessel(a.SubjectPersistentId, a.FramingMarginM, a.AllowUncertain);
                    break;
                case AimKind.Orbit:
                    command = CommandAim.Orbit(bodyName, a.Inclination, a.Eccentricity, a.SemiMajorAxis,
                        a.Lan, a.ArgumentOfPeriapsis, a.MeanAnomalyAtEpoch, a.Epoch,
                        a.SubjectPersistentId, a.FramingMarginM);
                    break;
                case AimKind.Surface:
                    command = CommandAim.Surface(bodyName, a.Latitude, a.Longitude, a.Altitude,
                        a.FramingMarginM);
                    break;
                case AimKind.PositionAt:
                    // Position and velocity are copied into double-precision Vector3d, unlike
                    // AimAt, which narrows to float.
                    command = CommandAim.PositionAt(bodyName, a.Ut,
                        new Vector3d(a.Position.X, a.Position.Y, a.Position.Z),
                        new Vector3d(a.Velocity.X, a.Velocity.Y, a.Velocity.Z),
                        a.SubjectPersistentId, a.FramingMarginM);
                    break;
                case AimKind.Direction:
                    command = CommandAim.Direction(a.Azimuth, a.Elevation, a.FramingMarginM);
                    break;
                default:
                    // Any kind outside the five handled ones returns UnsupportedKind, with command
                    // still null.
                    return AimResult.UnsupportedKind;
            }
            return AimResult.Applied;
        }

        /// <summary>Takes the main-thread rule before the feature gate, so an
        /// API the host does not support still refuses on a background thread
        /// - the check precedes the gate.</summary>
        private void Enter(string member, ApiFeature feature)
        {
            main.Check(member);
            // The exception is built by NotYet and thrown here with the member's name.
            if (!KerbcastApi.Supports(feature)) throw MainThread.NotYet(member);
        }

        // ---- The command producer -------------------------------------------

        /// <summary>Lists the Command cameras with their sites, and whether a
        /// feed has been created for each.</summary>
        public IReadOnlyList<CommandFeed> Feeds()
        {
            // Feeds is not feature-gated and needs only the thread check.
            main.Check(nameof(Feeds));
            var result = new List<CommandFeed>();
            KerbcastCore core = KerbcastCore.Instance;
            IReadOnlyList<ICamera> cameras = core?.Cameras;
            if (cameras == null) return result;
            // core cannot be null here, because cameras was read through it and was non-null.
            SiteBindings sites = core.CommandAuthority.Sites;
            for (int i = 0; i < cameras.Count; i++)
            {
                if (!(cameras[i] is KerbcastCamera c)) continue;
                // Only rigged command cameras are listed, which is the exact opposite of what
                // IsPartCamera accepts.
                if (!(c.Rig is CommandCameraRig rig)) continue;
                CommandCameraSite site = rig.Site;
                result.Add(new CommandFeed
                {
                    FlightId = c.FlightId,
                    DisplayName = rig.StationDisplayName,
                    SiteKey = site.NodeName,
                    SiteKind = site.Kind,
                    VantagePersistentId = site.VantagePersistentId,
                    Scope = sites.ScopeFor(site.NodeName),
                    SubjectPersistentId = rig.SubjectPersistentId,
                    Created = core.CommandProvider?.IsCreated(c.FlightId) ?? false,
                });
            }
            return result;
        }

        /// <summary>Lists the vessels the Command camera's site can target, as
        /// of the current universal time.</summary>
        public IReadOnlyList<CommandTarget> Targets(uint flightId)
        {
            main.Check(nameof(Targets));
            var result = new List<CommandTarget>();
            KerbcastCamera c = Find(flightId);
            // An unknown flight id, or a camera without a CommandCameraRig, gives an empty list.
            if (!(c?.Rig is CommandCameraRig rig)) return result;
            // Universal time is read once, so every target is computed and stamped with the same
            // Ut.
            double now = Planetarium.GetUniversalTime();
            foreach (CommandTargetView v in
                CommandCameraTargets.List(rig.Site, now, rig.FovMax))
            {
                result.Add(new CommandTarget
                {
                    PersistentId = v.PersistentId,
                    Name = v.VesselName,
                    Kind = v.VesselType,
                    RangeM = v.RangeM,
                    Eligibility = v.Eligibility,
                    EligibilityText = v.EligibilityText,
                    RefusalCode = v.RefusalCode,
                    RefusalText = v.RefusalText,
                    Ut = now,
                });
            }
            return result;
        }

        /// <summary>The attachment is refused unless the presented owner holds
        /// the lock right now. Calling this is the attachment's heartbeat.</summary>
        public IWorldModelPublisher AttachWorldModel(string owner)
        {
            Enter(nameof(AttachWorldModel), ApiFeature.WorldModel);
            CommandAuthority a = KerbcastCore.Instance?.CommandAuthority;
            // No core, or an owner that is not the holder, returns null rather than throwing.
            if (a == null || !a.Lock.Holds(owner)) return null;
            // The heartbeat is sent before Attach, so it is recorded even if Attach fails.
            a.Heartbeat(Time.realtimeSinceStartup);
            return a.WorldModel.Attach(owner);
        }

        // ---- Helpers --------------------------------------------------------

        /// <summary>A remaining command refuses with its own name rather than
        /// silently doing nothing.</summary>
        private Exception Unsupported(string member)
        {
            // Checks the thread, then returns the exception rather than throwing it, so the caller
            // writes the throw.
            main.Check(member);
            return MainThread.NotYet(member);
        }

        /// <summary>
        /// Internal callers reach this without the thread check or the rig filter. A true result
        /// means the camera was found and called, not that the value was accepted.
        /// </summary>
        internal static bool SetFovCore(uint flightId, float fov)
        {
            KerbcastCamera c = Find(flightId);
            if (c == null) return false;
            c.SetFov(fov);
            return true;
        }

        internal static bool SetPanCore(uint flightId, float yaw, float pitch)
        {
            KerbcastCamera c = Find(flightId);
            if (c == null) return false;
            // As with SetFov, true means only that the camera exists.
            c.SetPanTarget(yaw, pitch);
            return true;
        }

        /// <summary>The target is relative to the camera vessel's centre of
        /// mass and is made world-space before the call.</summary>
        internal static bool AimAtCore(uint flightId, Vector3 target)
        {
            KerbcastCamera c = Find(flightId);
            if (c == null) return false;
            Vessel v = c.Mount.Vessel;
            // With a vessel, CoM (10,0,0) and target (0,5,0) give world (10,5,0). Without a
            // vessel, the target is used unchanged as world-space.
            Vector3 world = v != null ? v.CoM + target : target;
            c.AimAt(world);
            return true;
        }

        internal static bool SetTrackModeCore(uint flightId, int mode)
        {
            KerbcastCamera c = Find(flightId);
            // Track mode needs both pan and zoom. A camera missing either one returns false
            // without a request.
            if (c == null || !c.SupportsPan || !c.SupportsZoom) return false;
            c.RequestTrackMode(mode);
            return true;
        }

        internal static int GetTrackModeCore(uint flightId)
        {
            KerbcastCamera c = Find(flightId);
            // A missing camera reads as 0, which is the same value GetTrackMode returns through
            // the public API.
            return c == null ? 0 : c.GetTrackMode();
        }

        private static bool IsPartCamera(uint flightId)
        {
            KerbcastCamera c;
            // Only the result is needed, so the camera found is discarded.
            return IsPartCamera(Find(flightId), out c);
        }

        /// <summary>The Part-mounted handle, or false for anything else,
        /// including a camera that has a rig.</summary>
        internal static bool IsPartCamera(ICamera cam, out KerbcastCamera c)
        {
            c = cam as KerbcastCamera;
            // A null or foreign camera fails the as-cast and gives false, and so does any camera
            // with a rig.
            return c != null && c.Rig == null;
        }

        internal static KerbcastCamera Find(uint flightId)
        {
            // A linear scan in list order. The first KerbcastCamera with the flight id wins, and
            // entries of other types are skipped.
            IReadOnlyList<ICamera> cams = KerbcastCore.Instance?.Cameras;
            if (cams == null) return null;
            for (int i = 0; i < cams.Count; i++)
            {
                KerbcastCamera c = cams[i] as KerbcastCamera;
                if (c != null && c.FlightId == flightId) return c;
            }
            return null;
        }

        /// <summary>The <see cref="CameraKind.Command"/> producer's cameras
        /// report no vessel.</summary>
        private static CameraView ToView(KerbcastCamera c)
        {
            bool commandKind = c.Rig is CommandCameraRig;
            // Command cameras get no vessel, so their ids stay 0 and Guid.Empty and their position
            // stays in world space.
            Vessel v = commandKind ? null : c.Mount.Vessel;
            Part p = c.Mount.OwningPart;
            Vector3 bw = c.BoresightWorld;
            Vector3 pw = c.PositionWorld;
            // World position (100,0,0) with CoM (98,0,0) becomes (2,0,0). The boresight is not
            // shifted.
            if (v != null) pw -= v.CoM;  // camera-vessel local
            CameraView view = new CameraView
            {
                FlightId = c.FlightId,
                Kind = commandKind ? CameraKind.Command : CameraKind.Ordinary,
                Name = c.CameraName,
                VesselPersistentId = v != null ? v.persistentId : 0U,
                VesselId = v != null ? v.id : Guid.Empty,
                PartFlightId = p != null ? p.flightID : 0U,
                PartPersistentId = p != null ? p.persistentId : 0U,
                PartName = c.PartName,
                PartTitle = c.PartTitle,
                SupportsZoom = c.SupportsZoom,
                SupportsPan = c.SupportsPan,
                Fov = c.Fov,
                FovMin = c.FovMin,
                FovMax = c.FovMax,
                PanYaw = c.PanYaw,
                PanPitch = c.PanPitch,
                PanYawMin = c.PanYawMin,
                PanYawMax = c.PanYawMax,
                PanPitchMin = c.PanPitchMin,
                PanPitchMax = c.PanPitchMax,
                Boresight = new Vec3d(bw.x, bw.y, bw.z),
                Position = new Vec3d(pw.x, pw.y, pw.z),
                TrackMode = (TrackMode)c.GetTrackMode(),
            };
            // The occlusion fields are set only for an occluded command rig, and an empty blocker
            // is reported as null.
            if (c.Rig is CommandCameraRig crig && crig.Occluded)
            {
                view.Occluded = true;
                view.OccludedSinceUt = crig.OccludedSinceUt;
                view.Occluder = string.IsNullOrEmpty(crig.Blocker) ? null : crig.Blocker;
            }
            // Docking facts are added last, into the view that has just been filled.
            ReadDocking(p, view);
            return view;
        }

        /// <summary>The docking facts of the camera's part: whether it carries
        /// a docking node, and that node's type and state. Best-effort and
        /// never fatal.</summary>
        private static void ReadDocking(Part part, CameraView view)
        {
            // Without a part, HasDockingNode is left as it is.
            if (part == null) return;
            try
            {
                ModuleDockingNode node = part.FindModuleImplementing<ModuleDockingNode>();
                view.HasDockingNode = node != null;
                if (node == null) return;
                // Empty strings are reported as null, the same way as in the occluder handling.
                view.DockingNodeType = string.IsNullOrEmpty(node.nodeType) ? null : node.nodeType;
                view.DockingNodeState = string.IsNullOrEmpty(node.state) ? null : node.state;
            }
            catch (Exception e)
            {
                // Indeterminate, not "no".
                view.HasDockingNode = null;
                Debug.LogWarning("[Kerbcast][API] docking facts for cam=" + view.FlightId
                    + " unreadable: " + e.Message);
            }
        }

        private static bool Finite(double v)
        {
            // Only NaN and the two infinities are refused; every other double passes.
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>The throttle values, persisted in the save game on the
        /// game's own <see cref="GameParameters"/> node.</summary>
        private sealed class SaveThrottle : ThrottleSettings
        {
            /// <summary>
            /// This is the outer class's instance, passed in by the constructor.
            /// </summary>
            private readonly MainThread main;

            public SaveThrottle(MainThread main) { this.main = main; }

            public override bool? MainScreen
            {
                get
                {
                    main.Check("Throttle.MainScreen");
                    KerbcastGameParameters node = Node();
                    // Null means there is no running game to read from, which is distinct from a
                    // stored false.
                    return node == null ? (bool?)null : node.ThrottleMainScreen;
                }
            }

            public override bool SetMainScreen(bool on)
            {
                main.Check("Throttle.SetMainScreen");
                KerbcastGameParameters node = Node();
                // With no game, nothing is stored and false is returned.
                if (node == null) return false;
                node.ThrottleMainScreen = on;
                return true;
            }

            /// <summary>The node is attached to the running game's own
            /// parameters, so this is read fresh on every access and never
            /// cached.</summary>
            private static KerbcastGameParameters Node()
            {
                // Any null along the chain (game, parameters, or the custom node) yields null.
                return HighLogic.CurrentGame?.Parameters?.CustomParams<KerbcastGameParameters>();
            }
        }
    }
}
