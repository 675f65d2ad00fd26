/*
 * Implements the public API facade that outside code reaches through KerbcastApi, which is
 * registered and unregistered by the static Start and Stop methods. Most members first confirm,
 * through a shared MainThread guard, that they run on the main thread. Command members also pass
 * through Enter, which throws when KerbcastApi does not report their feature as supported. Camera
 * queries scan KerbcastCore.Instance.Cameras, treat a KerbcastCamera with no Rig as a part camera
 * and one with a CommandCameraRig as a command feed, and copy each into an Api view type.
 * Part-camera setters check their input and then call static *Core helpers that find the camera by
 * flight id. Command calls turn API aims, vantages and options into internal command types, hand
 * them to KerbcastControl, and consult and renew the command lock when they refuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Kerbcast.Api;

namespace Kerbcast
{
    /// <summary>
    /// Kerbcast's implementation of the API facade.
    /// </summary>
    internal sealed class KerbcastApiImpl : IKerbcast, ICameras, ICommand
    {
        /// <summary>
        /// The one instance handed to KerbcastApi. It is created on the first Start and kept after
        /// Stop, so every later Start registers the same object again.
        /// </summary>
        private static KerbcastApiImpl shared;

        /// <summary>
        /// One guard shared by this object and its SaveThrottle, so the throttle's members check
        /// the same main thread as the facade's own members.
        /// </summary>
        private readonly MainThread main = new MainThread();
        private readonly ThrottleSettings throttle;
        private readonly CommandLineOfSight sight = new CommandLineOfSight();

        private KerbcastApiImpl()
        {
            // The throttle is built here, not in a field initializer, because it needs the main
            // field and a C# field initializer cannot read another instance field.
            throttle = new SaveThrottle(main);
        }

        public static void Start()
        {
            // Creation is lazy, but Register runs on every Start, even when the instance already
            // existed.
            if (shared == null) shared = new KerbcastApiImpl();
            KerbcastApi.Register(shared);
        }

        public static void Stop()
        {
            // The instance is unregistered but not cleared, so a Stop before any Start does
            // nothing.
            if (shared != null) KerbcastApi.Unregister(shared);
        }

        /// <summary>
        /// Both sub-facades return this object, since the class implements ICameras and ICommand
        /// itself.
        /// </summary>
        public ICameras Cameras => this;

        public ICommand Command => this;

        // The settings the sidecar was launched with; until it has launched, the saved file.
        private static KerbcastSettings configured;

        /// <summary>Whether the sidecar is up.</summary>
        public bool SidecarAlive => SidecarAliveNow;

        /// <summary>
        /// The address the sidecar serves on.
        /// </summary>
        public string BindAddress => BindAddressNow;

        /// <summary>The port the sidecar serves on.</summary>
        public int Port => PortNow;

        /// <summary>Whether that address is loopback: reachable from this machine only.</summary>
        public bool BindIsLoopback => KerbcastSettings.IsLoopback(BindAddressNow);

        /// <summary>Whether the sidecar is up.</summary>
        internal static bool SidecarAliveNow
        {
            // Comparing to true turns a missing host, which yields null, into false.
            get { return KerbcastSidecarHost.Instance?.SidecarRunning == true; }
        }

        /// <summary>The bind address, read from the running sidecar; what was saved until it ran.</summary>
        internal static string BindAddressNow => BindSettings.BindAddress;

        /// <summary>The port, read from the running sidecar; what was saved until it ran.</summary>
        internal static int PortNow => BindSettings.Port;

        // The running sidecar's own settings when it has launched, otherwise the saved file,
        // loaded once and cached.
        private static KerbcastSettings BindSettings
        {
            get
            {
                // A launched sidecar's own settings win over the file. Once it reports none again,
                // the cached file values are used.
                KerbcastSettings live = KerbcastSidecarHost.Instance?.LaunchSettings;
                if (live != null) return live;
                // The saved file is loaded at most once. Later edits to it are not seen here until
                // the process restarts.
                return configured ?? (configured = KerbcastSettings.Load());
            }
        }

        /// <summary>
        /// Collects part cameras whose vessel has this persistent id. Command feeds and cameras
        /// with no vessel are skipped. An id of zero, or no running core, gives a new empty list
        /// rather than null.
        /// </summary>
        public IReadOnlyList<Api.CameraView> CamerasFor(uint vesselPersistentId)
        {
            main.Check("CamerasFor");
            List<Api.CameraView> views = new List<Api.CameraView>();
            IReadOnlyList<ICamera> cams = KerbcastCore.Instance?.Cameras;
            // Zero is treated as matching nothing, so a camera whose vessel reports persistentId 0
            // is never returned by this overload.
            if (cams == null || vesselPersistentId == 0) return views;
            for (int i = 0; i < cams.Count; i++)
                if (IsPartCamera(cams[i], out KerbcastCamera c)
                    && c.Vessel != null && c.Vessel.persistentId == vesselPersistentId)
                    views.Add(ToView(c));
            return views;
        }

        /// <summary>
        /// The same filter keyed by the vessel's Guid. Guid.Empty matches nothing and answers an
        /// empty list.
        /// </summary>
        public IReadOnlyList<Api.CameraView> CamerasFor(Guid vesselId)
        {
            main.Check("CamerasFor");
            List<Api.CameraView> views = new List<Api.CameraView>();
            IReadOnlyList<ICamera> cams = KerbcastCore.Instance?.Cameras;
            if (cams == null || vesselId == Guid.Empty) return views;
            for (int i = 0; i < cams.Count; i++)
                if (IsPartCamera(cams[i], out KerbcastCamera c)
                    && c.Vessel != null && c.Vessel.id == vesselId)
                    views.Add(ToView(c));
            return views;
        }

        /// <summary>
        /// Unlike the setters, this accepts any KerbcastCamera, command feeds included. An unknown
        /// flight id answers null.
        /// </summary>
        public Api.CameraView View(uint flightId)
        {
            main.Check("View");
            KerbcastCamera c = Find(flightId);
            return c == null ? null : ToView(c);
        }

        /// <summary>
        /// Returns false for a camera that is not a part camera rather than throwing.
        /// </summary>
        public bool SetFov(uint flightId, double fov)
        {
            main.Check("SetFov");
            // The checks short-circuit left to right. A NaN or infinite fov returns false before
            // any lookup, and a command feed's id fails IsPartCamera. The camera is then found a
            // second time inside SetFovCore, and the double is narrowed to float.
            return Finite(fov) && IsPartCamera(flightId) && SetFovCore(flightId, (float)fov);
        }

        public bool SetPan(uint flightId, double yaw, double pitch)
        {
            main.Check("SetPan");
            // Both angles must be finite before the part-camera check. The pan target is passed on
            // as float.
            return Finite(yaw) && Finite(pitch)
                && IsPartCamera(flightId) && SetPanCore(flightId, (float)yaw, (float)pitch);
        }

        public bool AimAt(uint flightId, Api.Vec3d target)
        {
            main.Check("AimAt");
            // The target is narrowed component by component to a float Vector3 and treated as
            // offset from the vessel's centre of mass inside AimAtCore.
            return target.IsFinite && IsPartCamera(flightId)
                && AimAtCore(flightId, new Vector3((float)target.X, (float)target.Y, (float)target.Z));
        }

        public bool SetTrackMode(uint flightId, TrackMode mode)
        {
            main.Check("SetTrackMode");
            // Only the values 0, 1 and 2 pass. For example, (TrackMode)3 or (TrackMode)(-1)
            // returns false without looking up the camera.
            return (int)mode >= 0 && (int)mode <= 2 && IsPartCamera(flightId) && SetTrackModeCore(flightId, (int)mode);
        }

        public TrackMode GetTrackMode(uint flightId)
        {
            main.Check("GetTrackMode");
            // No part-camera check is made here. An unknown flight id reads as (TrackMode)0
            // through GetTrackModeCore.
            return (TrackMode)GetTrackModeCore(flightId);
        }

        /// <summary>
        /// Resolves a vessel's persistent id to its id; never throws.
        /// </summary>
        public bool TryVessel(uint persistentId, out Guid vesselId)
        {
            main.Check("TryVessel");
            return VesselIdentity.TryGet(persistentId, out vesselId);
        }

        /// <summary>
        /// The backward resolution of <see cref="TryVessel"/>.
        /// </summary>
        public bool TryPersistentId(Guid vesselId, out uint persistentId)
        {
            main.Check("TryPersistentId");
            return VesselIdentity.TryGetPersistentId(vesselId, out persistentId);
        }

        public ThrottleSettings Throttle
        {
            // Every read checks the thread and returns the same SaveThrottle built in the
            // constructor.
            get { main.Check("Throttle"); return throttle; }
        }

        public LockResult TakeLock(string owner, LockOptions options, string silentText = null)
        {
            // Enter runs before the owner test, so a worker-thread or unsupported-feature
            // exception wins over the missing-owner exception.
            Enter("TakeLock", ApiFeature.CommandLock);
            if (string.IsNullOrEmpty(owner)) throw new ArgumentException("an owner is required", nameof(owner));
            return KerbcastControl.TakeLockCore(owner, options, silentText);
        }

        public void ReleaseLock(string owner)
        {
            Enter("ReleaseLock", ApiFeature.CommandLock);
            // No owner validation happens here. Whatever owner arrives, null included, goes
            // straight to ReleaseLockCore.
            KerbcastControl.ReleaseLockCore(owner, false);
        }

        // The caller's assembly is the whole point: refusing on the argument alone would just move
        // the spoofing one step outward, to any assembly that passes its own name.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Reserve(string owner, string ownerAssembly)
        {
            // The calling assembly is captured before anything else runs. NoInlining keeps this
            // method a real stack frame, so GetCallingAssembly names the assembly that called
            // Reserve and not one further out.
            string caller = Assembly.GetCallingAssembly().GetName().Name;
            Enter("Reserve", ApiFeature.CommandLock);
            LockReservation reservation = LockReservationStore.Reservation;
            // The argument and reservation checks run before the caller comparison. Any exception
            // from Check is therefore raised ahead of the calling-assembly mismatch.
            ReservedAssemblies.Check(owner, ownerAssembly, reservation.Owner);
            // The bare name from ownerAssembly is compared with the caller's simple name, ignoring
            // case. The reservation is recorded only after both checks pass.
            if (!string.Equals(ReservedAssemblies.Bare(ownerAssembly), caller, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("'" + ownerAssembly + "' is not the calling assembly ('" + caller + "')",
                    nameof(ownerAssembly));
            reservation.Reserve(owner, ownerAssembly);
        }

        public void ClearReservation(string owner)
        {
            Enter("ClearReservation", ApiFeature.CommandLock);
            // Clearing goes through the same shared reservation that Reserve writes to.
            LockReservationStore.Reservation.Clear(owner);
        }

        public bool SetLightSpeed(string owner, double? metresPerSecond)
        {
            Enter("SetLightSpeed", ApiFeature.LightSpeed);
            // A null speed is passed through as is to SetLightSpeedCore.
            return KerbcastControl.SetLightSpeedCore(owner, metresPerSecond);
        }

        public AimResult SetAim(uint flightId, Aim aim, string owner)
        {
            Enter("SetAim", ApiFeature.CommandAim);
            KerbcastCore core = KerbcastCore.Instance;
            // With no running core, this answers NotRunning before any lock check, so even a
            // non-holder hears NotRunning.
            if (core == null) return AimResult.NotRunning;
            CommandAuthority authority = core.CommandAuthority;
            // The lock is checked before the feed is looked up. While a lock is registered, a
            // non-holder hears NotLockHolder even for a flight id that names nothing. With no lock
            // registered, any owner, including null, gets through.
            if (authority.Registered && !authority.Lock.Holds(owner)) return AimResult.NotLockHolder;
            // The feed's existence is settled before the aim is decoded, because 'this is not a
            // command feed' and 'this would fail anyway' are different answers to say to a
            // caller; a consumer guessing aim kinds onto a part camera should hear NotCommandFeed.
            if (!KerbcastControl.IsCommandFeed(flightId))
            {
                // A refusal renews the lock only while one is registered. Reaching this point
                // means the caller already passed the Holds check.
                if (authority.Registered) authority.Heartbeat(UnityEngine.Time.realtimeSinceStartup);
                return AimResult.NotCommandFeed;
            }
            // A null aim is not decoded and reaches SetAimCore as a null command.
            CommandAim command = null;
            if (aim != null)
            {
                AimResult decoded = ToCommandAim(aim, out command);
                if (decoded != AimResult.Ok)
                {
                    // A decode failure, such as UnknownBody or Refused, renews a registered lock
                    // just as the not-a-feed refusal does, and returns the decode's own answer.
                    if (authority.Registered) authority.Heartbeat(UnityEngine.Time.realtimeSinceStartup);
                    return decoded;
                }
            }
            return KerbcastControl.SetAimCore(flightId, command, owner);
        }

        public OpticsResult SetOptics(uint flightId, OpticsSettings optics, string owner)
        {
            Enter("SetOptics", ApiFeature.Optics);
            // A null settings object becomes OpticsKnobs.Unset. Otherwise the five knobs are
            // copied field for field.
            OpticsKnobs knobs = optics == null ? OpticsKnobs.Unset : new OpticsKnobs
            {
                ResolutionArcsec = optics.ResolutionArcsec,
                SeeingArcsec = optics.SeeingArcsec,
                SeeingAirmassPower = optics.SeeingAirmassPower,
                BrightnessHold = optics.BrightnessHold,
                DaySkyStrength = optics.DaySkyStrength
            };
            return KerbcastControl.SetOpticsCore(flightId, knobs, owner);
        }

        public NetworkResult CreateNetworkCamera(IReadOnlyList<NetworkVantage> vantages, string name,
                                                 Aim aim, NetworkOptions options, string owner, out uint flightId)
        {
            Enter("CreateNetworkCamera", ApiFeature.NetworkCameras);
            // Zeroed first, so every early return leaves the caller with flight id 0.
            flightId = 0;
            // NotRunning is returned directly rather than through Refuse, because with no core
            // there is no lock to consult.
            if (KerbcastCore.Instance == null) return NetworkResult.NotRunning;
            List<NetworkVantageSpec> specs = ToSpecs(vantages, out NetworkResult bad);
            // A vantage list that is null, empty, too long or holds an unconvertible entry is
            // refused through Refuse. A non-holder of a registered lock hears NotLockHolder
            // instead of the list's own fault.
            if (bad != NetworkResult.Ok) return Refuse(bad, owner);
            // An aim that could not be decoded is refused whole: a network full of sites
            // slewing to nothing at all is not what a caller who passed an aim asked for.
            CommandAim command = null;
            if (aim != null && ToCommandAim(aim, out command) != AimResult.Ok)
                return Refuse(NetworkResult.BadAim, owner);
            return KerbcastControl.CreateNetworkCore(specs, name, ToTuning(options), command, owner, out flightId);
        }

        public NetworkResult SetNetworkVantages(uint flightId, IReadOnlyList<NetworkVantage> vantages,
                                                NetworkOptions options, string owner)
        {
            Enter("SetNetworkVantages", ApiFeature.NetworkCameras);
            if (KerbcastCore.Instance == null) return NetworkResult.NotRunning;
            List<NetworkVantageSpec> specs = ToSpecs(vantages, out NetworkResult bad);
            if (bad != NetworkResult.Ok) return Refuse(bad, owner);
            // Null options are passed on as a null tuning, unlike CreateNetworkCamera, which
            // substitutes NetworkTuning.Default through ToTuning.
            return KerbcastControl.SetNetworkCore(flightId, specs, options == null ? (NetworkTuning?)null : ToTuning(options), owner);
        }

        public NetworkResult DestroyNetworkCamera(uint flightId, string owner)
        {
            Enter("DestroyNetworkCamera", ApiFeature.NetworkCameras);
            return KerbcastControl.DestroyNetworkCore(flightId, owner);
        }

        public IReadOnlyList<NetworkVantageStatus> NetworkStatus(uint flightId)
        {
            main.Check("NetworkStatus");
            List<NetworkVantageStatus> views = new List<NetworkVantageStatus>();
            // The thread check comes first, then the feature check. An unsupported feature throws
            // NotYet even though the list was already allocated.
            if (!KerbcastApi.Supports(ApiFeature.NetworkCameras)) throw MainThread.NotYet("NetworkStatus");
            KerbcastCamera cam = Find(flightId);
            // A feed that is not a network answers an empty list, which is also what a network
            // with no vantages yet would say.
            CommandCameraNetwork network = (cam?.Rig as CommandCameraRig)?.Network;
            if (network == null) return views;
            List<NetworkVantageReading> read = new List<NetworkVantageReading>();
            // Readings fills the supplied list in place. Each reading is then copied into a public
            // status, with its state translated by NetworkMath.Code.
            network.Readings(read);
            foreach (NetworkVantageReading r in read)
                views.Add(new NetworkVantageStatus
                {
                    SiteKey = r.SiteKey,
                    Label = r.Label,
                    SiteKind = r.Kind,
                    VantagePersistentId = r.VantagePersistentId,
                    Active = r.Active,
                    Fallback = r.Fallback,
                    State = NetworkMath.Code(r.State),
                    Score = r.Score,
                    Occluder = r.Occluder
                });
            return views;
        }

        public LineOfSightResult LineOfSight(NetworkVantage vantage, double ut, int bodyIndex,
                                             Vec3d position, double radiusM = double.NaN)
        {
            Enter("LineOfSight", ApiFeature.LineOfSight);
            // The position is widened into a DVec3. A radius left at its NaN default is forwarded
            // unchanged to the line-of-sight check.
            LineOfSightAnswer a = sight.Check(vantage, ut, bodyIndex,
                new DVec3(position.X, position.Y, position.Z), radiusM);
            // The resolution field is filled only when VantageResolution is also a supported
            // feature. Otherwise it is NaN, even though the check computed it.
            return new LineOfSightResult(a.Known, a.Visible, a.Occluder, a.BelowHorizon, a.RangeM, a.Disabled,
                KerbcastApi.Supports(ApiFeature.VantageResolution) ? a.ResolutionRad : double.NaN);
        }

        public VantageResolution VantageResolution(NetworkVantage vantage)
        {
            Enter("VantageResolution", ApiFeature.VantageResolution);
            LensLimits lens = sight.Lens(vantage);
            // An unknown lens answers a default VantageResolution, whose Known field is false and
            // whose other fields are unset.
            if (!lens.Known) return new VantageResolution();
            return new VantageResolution
            {
                Known = true,
                FovMinDeg = lens.FovMinDeg,
                FrameWidthPx = lens.WidthPx,
                FrameHeightPx = lens.HeightPx,
                PixelRad = lens.PixelArcsec / OpticsModel.ArcsecPerRadian,
                OpticsOn = lens.OpticsOn,
                LensArcsec = lens.LensArcsec,
                BestResolutionRad = lens.ResolutionArcsec(0, 90) / OpticsModel.ArcsecPerRadian,
                LensSource = Source(lens.Lens.Kind),
                LensLevel = lens.Lens.Level,
                LensName = lens.Lens.Name
            };
        }

        /// <summary>
        /// Maps the internal lens kind onto the public enum. Any kind other than the three listed
        /// reports Unknown.
        /// </summary>
        private static LensSource Source(LensKind kind)
        {
            switch (kind)
            {
                case LensKind.TrackingStation: return LensSource.TrackingStation;
                case LensKind.LaunchSite: return LensSource.LaunchSite;
                case LensKind.SpaceLens: return LensSource.SpaceLens;
                default: return LensSource.Unknown;
            }
        }

        public IReadOnlyList<GroundStationInfo> GroundStations()
        {
            Enter("GroundStations", ApiFeature.GroundStations);
            List<GroundStation> found = new List<GroundStation>();
            // GroundStations fills the list it is given. The public list is sized to match, then
            // filled one entry per station in the same order.
            CommandCameraSite.GroundStations(found);
            List<GroundStationInfo> views = new List<GroundStationInfo>(found.Count);
            foreach (GroundStation g in found)
                views.Add(new GroundStationInfo
                {
                    NodeName = g.NodeName,
                    DisplayName = g.DisplayName,
                    BodyIndex = g.BodyIndex,
                    Latitude = g.Latitude,
                    Longitude = g.Longitude,
                    Altitude = g.Altitude,
                    Enabled = g.Enabled,
                    DisabledReason = g.DisabledReason
                });
            return views;
        }

        // A network has no vantage identity, so its claim is its one commandable feed's, and
        // the lock on that feed is what is checked: while a lock is registered, a caller who
        // does not hold it hears NotLockHolder whatever the refusal was. A holder's refusal also
        // renews the lock.
        private static NetworkResult Refuse(NetworkResult why, string owner)
        {
            CommandAuthority authority = KerbcastCore.Instance?.CommandAuthority;
            if (authority == null || !authority.Registered) return why;
            if (!authority.Lock.Holds(owner)) return NetworkResult.NotLockHolder;
            authority.Heartbeat(UnityEngine.Time.realtimeSinceStartup);
            return why;
        }

        private static NetworkTuning ToTuning(NetworkOptions o)
        {
            // Null options fall back to NetworkTuning.Default. Otherwise the three hold and margin
            // values are copied as given.
            return o == null ? NetworkTuning.Default : new NetworkTuning
            {
                MinHoldUt = o.MinHoldUt,
                MinHoldRealSeconds = o.MinHoldRealSeconds,
                MarginStops = o.MarginStops
            };
        }

        /// <summary>
        /// Converts the whole list or nothing. Any failure sets bad and returns null rather than a
        /// partial list.
        /// </summary>
        private static List<NetworkVantageSpec> ToSpecs(IReadOnlyList<NetworkVantage> vantages, out NetworkResult bad)
        {
            bad = NetworkResult.Ok;
            // A null or empty list is NoVantages. More than NetworkMath.MaxVantages entries is
            // BadVantage, decided before any entry is converted.
            if (vantages == null || vantages.Count == 0) { bad = NetworkResult.NoVantages; return null; }
            if (vantages.Count > NetworkMath.MaxVantages) { bad = NetworkResult.BadVantage; return null; }
            List<NetworkVantageSpec> specs = new List<NetworkVantageSpec>(vantages.Count);
            foreach (NetworkVantage v in vantages)
            {
                CommandVantage cv = ToCommandVantage(v);
                // One bad entry fails the whole list. For example, with three vantages whose
                // second has an unhandled Kind, the result is BadVantage and null.
                if (cv == null) { bad = NetworkResult.BadVantage; return null; }
                specs.Add(new NetworkVantageSpec { Vantage = cv, Label = v.Label, Fallback = v.Fallback });
            }
            return specs;
        }

        /// <summary>
        /// Returns null for a null vantage, for a Kind not handled below, and for a Surface vantage
        /// whose body index matches no body.
        /// </summary>
        internal static CommandVantage ToCommandVantage(NetworkVantage v)
        {
            if (v == null) return null;
            switch (v.Kind)
            {
                case SiteKind.Station:
                    return CommandVantage.Station(v.Name, v.Height);
                case SiteKind.LaunchSite:
                    return CommandVantage.LaunchSite(v.Name, v.Distance, v.Bearing, v.Height);
                case SiteKind.Vessel:
                    return CommandVantage.Vessel(v.PersistentId);
                case SiteKind.Surface:
                    CelestialBody body = BodyByIndex(v.BodyIndex);
                    // A surface vantage is recorded by the body's name rather than its index.
                    return body == null ? null : CommandVantage.Surface(body.bodyName, v.Latitude, v.Longitude, v.Height);
                default:
                    return null;
            }
        }

        /// <summary>
        /// A linear search for the body whose flightGlobalsIndex equals the index. Null lists and
        /// null entries are skipped, and the first match wins.
        /// </summary>
        private static CelestialBody BodyByIndex(int index)
        {
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            if (bodies == null) return null;
            for (int i = 0; i < bodies.Count; i++)
                if (bodies[i] != null && bodies[i].flightGlobalsIndex == index) return bodies[i];
            return null;
        }

        private static AimResult ToCommandAim(Aim a, out CommandAim command)
        {
            command = null;
            string bodyName = null;
            // A body is resolved only for the kinds that carry one; Vessel and Direction aims
            // ignore BodyIndex. An unknown index fails as UnknownBody before the kind is looked at.
            if (a.Kind == AimKind.Orbit || a.Kind == AimKind.Surface || a.Kind == AimKind.PositionAt)
            {
                CelestialBody body = null;
                // The same search as BodyByIndex, written inline. The loop condition stops it at
                // the first match.
                List<CelestialBody> bodies = FlightGlobals.Bodies;
                if (bodies != null)
                    for (int i = 0; i < bodies.Count && body == null; i++)
                        if (bodies[i] != null && bodies[i].flightGlobalsIndex == a.BodyIndex) body = bodies[i];
                if (body == null) return AimResult.UnknownBody;
                bodyName = body.bodyName;
            }
            // By this point bodyName is set for Orbit, Surface and PositionAt, and null for the
            // kinds that do not use it.
            switch (a.Kind)
            {
                case AimKind.Vessel:
                    command = CommandAim.Vessel(a.SubjectPersistentId, a.FramingMarginM, a.AllowUncertain);
                    break;
                case AimKind.Orbit:
                    command = CommandAim.Orbit(bodyName, a.Inclination, a.Eccentricity, a.SemiMajorAxis,
                        a.Lan, a.ArgumentOfPeriapsis, a.MeanAnomalyAtEpoch, a.Epoch, a.SubjectPersistentId,
                        a.FramingMarginM);
                    break;
                case AimKind.Surface:
                    command = CommandAim.Surface(bodyName, a.Latitude, a.Longitude, a.Altitude, a.FramingMarginM);
                    break;
                case AimKind.PositionAt:
                    // Position and velocity are copied into double-precision Vector3d values
                    // without narrowing to float.
                    command = CommandAim.PositionAt(bodyName, a.Ut,
                        new Vector3d(a.Position.X, a.Position.Y, a.Position.Z),
                        new Vector3d(a.Velocity.X, a.Velocity.Y, a.Velocity.Z),
                        a.SubjectPersistentId, a.FramingMarginM);
                    break;
                case AimKind.Direction:
                    command = CommandAim.Direction(a.Azimuth, a.Elevation, a.FramingMarginM);
                    break;
                default:
                    // An AimKind value outside the handled cases is reported as Refused rather
                    // than thrown.
                    return AimResult.Refused;
            }
            return AimResult.Ok;
        }

        /// <summary>
        /// The thread check comes first, so a worker-thread call fails there even when the feature
        /// is also unsupported.
        /// </summary>
        private void Enter(string member, ApiFeature feature)
        {
            main.Check(member);
            if (!KerbcastApi.Supports(feature)) throw MainThread.NotYet(member);
        }

        /// <summary>
        /// Lists only command feeds. Part cameras and non-Kerbcast cameras are skipped. A missing
        /// core answers an empty list.
        /// </summary>
        public IReadOnlyList<Api.CommandFeed> Feeds()
        {
            main.Check("Feeds");
            List<Api.CommandFeed> feeds = new List<Api.CommandFeed>();
            KerbcastCore core = KerbcastCore.Instance;
            IReadOnlyList<ICamera> cams = core?.Cameras;
            if (cams == null) return feeds;
            // A non-null camera list implies core is non-null here, so its CommandAuthority can be
            // read.
            SiteBindings bindings = core.CommandAuthority.Sites;
            for (int i = 0; i < cams.Count; i++)
            {
                if (!(cams[i] is KerbcastCamera kc)) continue;
                if (!(kc.Rig is CommandCameraRig rig)) continue;
                CommandCameraSite site = rig.Site;
                feeds.Add(new Api.CommandFeed
                {
                    FlightId = kc.FlightId,
                    DisplayName = rig.SiteLabel,
                    SiteKey = site.NodeName,
                    SiteKind = site.Kind,
                    VantagePersistentId = site.VantagePersistentId,
                    Scope = bindings.ScopeFor(site.NodeName),
                    SubjectPersistentId = rig.SubjectPersistentId,
                    Created = core.CommandProvider?.IsCreated(kc.FlightId) == true,
                    Network = rig.Network != null,
                    Saved = core.IsSavedNetwork(kc.FlightId),
                    FollowsActiveVessel = rig.Aim == null
                });
            }
            return feeds;
        }

        public IReadOnlyList<Api.CommandTarget> Targets(uint flightId)
        {
            main.Check("Targets");
            List<Api.CommandTarget> list = new List<Api.CommandTarget>();
            KerbcastCamera cam = Find(flightId);
            // A flight id that is not a command feed, or names nothing, answers an empty list.
            if (!(cam?.Rig is CommandCameraRig rig)) return list;
            // Universal time is read once, so every target in the list is ranged and stamped at
            // the same instant.
            double ut = Planetarium.GetUniversalTime();
            foreach (CommandTargetView v in CommandCameraTargets.List(rig.Site, ut, rig.FovMax))
                list.Add(new Api.CommandTarget
                {
                    PersistentId = v.PersistentId,
                    Name = v.VesselName,
                    Kind = v.VesselType,
                    RangeM = v.RangeM,
                    Eligibility = v.Eligibility,
                    EligibilityText = v.EligibilityText,
                    RefusalCode = v.RefusalCode,
                    RefusalText = v.RefusalText,
                    Ut = ut
                });
            return list;
        }

        // Only the lock holder may publish; a caller without it gets null.
        public IWorldModelPublisher AttachWorldModel(string owner)
        {
            Enter("AttachWorldModel", ApiFeature.WorldModel);
            CommandAuthority authority = KerbcastCore.Instance?.CommandAuthority;
            // Both a missing core and a caller who is not the holder answer null rather than
            // throwing. A holder's lock is renewed before the publisher is attached.
            if (authority == null || !authority.Lock.Holds(owner)) return null;
            authority.Heartbeat(UnityEngine.Time.realtimeSinceStartup);
            return authority.WorldModel.Attach(owner);
        }

        /// <summary>
        /// Returns the exception for the caller to throw, after main.Check has had the first chance
        /// to throw.
        /// </summary>
        private Exception Unsupported(string member)
        {
            // A worker-thread call fails in main.Check before the member's own complaint.
            main.Check(member);
            return MainThread.NotYet(member);
        }

        /// <summary>
        /// Does no part-camera check of its own; the public setters make it first. It reports false
        /// only when no camera has this flight id.
        /// </summary>
        internal static bool SetFovCore(uint flightId, float fov)
        {
            KerbcastCamera cam = Find(flightId);
            if (cam == null) return false;
            cam.SetFov(fov);
            return true;
        }

        /// <summary>
        /// Sets a pan target for the camera rather than the pan directly, and reports false only
        /// for an unknown id.
        /// </summary>
        internal static bool SetPanCore(uint flightId, float yaw, float pitch)
        {
            KerbcastCamera cam = Find(flightId);
            if (cam == null) return false;
            cam.SetPanTarget(yaw, pitch);
            return true;
        }

        internal static bool AimAtCore(uint flightId, Vector3 target)
        {
            KerbcastCamera cam = Find(flightId);
            if (cam == null) return false;
            // The target is vessel-relative; it is offset by the vessel's centre of mass.
            Vessel vessel = cam.Mount.Vessel;
            // For example, a target of (0, 5, 0) on a vessel whose centre of mass is at (100, 0,
            // 0) aims at world (100, 5, 0). With no vessel, the target is used as a world
            // position.
            Vector3 world = vessel != null ? vessel.CoM + target : target;
            cam.AimAt(world);
            return true;
        }

        internal static bool SetTrackModeCore(uint flightId, int mode)
        {
            KerbcastCamera cam = Find(flightId);
            // A track mode is requested only on a camera that supports both pan and zoom. Either
            // one missing returns false.
            if (cam == null || !cam.SupportsPan || !cam.SupportsZoom) return false;
            cam.RequestTrackMode(mode);
            return true;
        }

        internal static int GetTrackModeCore(uint flightId)
        {
            KerbcastCamera cam = Find(flightId);
            // An unknown id reads as 0, the same value the public getter casts to TrackMode.
            return cam == null ? 0 : cam.GetTrackMode();
        }

        /// <summary>
        /// Finds by flight id, then applies the part-camera test, so an unknown id and a command
        /// feed both answer false.
        /// </summary>
        private static bool IsPartCamera(uint flightId) => IsPartCamera(Find(flightId), out _);

        internal static bool IsPartCamera(ICamera cam, out KerbcastCamera c)
        {
            // Any ICamera that is not a KerbcastCamera gives a null c and a false result.
            c = cam as KerbcastCamera;
            // A command feed (Rig set) is not a part camera.
            return c != null && c.Rig == null;
        }

        /// <summary>
        /// A linear scan of the core's cameras that returns the first KerbcastCamera with a
        /// matching flight id. With no core, it returns null.
        /// </summary>
        internal static KerbcastCamera Find(uint flightId)
        {
            IReadOnlyList<ICamera> cams = KerbcastCore.Instance?.Cameras;
            if (cams == null) return null;
            for (int i = 0; i < cams.Count; i++)
                if (cams[i] is KerbcastCamera c && c.FlightId == flightId) return c;
            return null;
        }

        private static Api.CameraView ToView(KerbcastCamera c)
        {
            bool command = c.Rig is CommandCameraRig;
            // A command feed reports no vessel, so its vessel ids are zero and empty and its
            // position stays in world space.
            Vessel vessel = command ? null : c.Mount.Vessel; // a command feed adopts no hull
            Part part = c.Mount.OwningPart;
            Vector3 bore = c.BoresightWorld;
            Vector3 pos = c.PositionWorld;
            // For example, a part camera at world (10, 0, 0) on a vessel whose centre of mass is
            // at (8, 0, 0) reports Position (2, 0, 0). Boresight is not shifted, since it is a
            // direction.
            if (vessel != null) pos -= vessel.CoM; // vessel-origin, per the CameraView contract
            Api.CameraView view = new Api.CameraView
            {
                FlightId = c.FlightId,
                Kind = command ? CameraKind.Command : CameraId.IsKerbalId(c.FlightId) ? CameraKind.Kerbal : CameraKind.Part,
                Name = c.CameraName,
                VesselPersistentId = vessel != null ? vessel.persistentId : 0,
                VesselId = vessel != null ? vessel.id : Guid.Empty,
                PartFlightId = part != null ? part.flightID : 0,
                PartPersistentId = part != null ? part.persistentId : 0,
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
                Boresight = new Vec3d(bore.x, bore.y, bore.z),
                Position = new Vec3d(pos.x, pos.y, pos.z),
                TrackMode = (TrackMode)c.GetTrackMode()
            };
            // Only a command feed reports occlusion.
            if (c.Rig is CommandCameraRig rig && rig.Occluded)
            {
                view.Occluded = true;
                view.OccludedSinceUt = rig.OccludedSinceUt;
                // An empty blocker name is no name at all; a consumer checks Occluder for null.
                view.Occluder = string.IsNullOrEmpty(rig.Blocker) ? null : rig.Blocker;
            }
            // Docking facts are read last, after occlusion, from the mounting part.
            ReadDocking(part, view);
            return view;
        }

        // Docking facts belong to the part, not to the camera: a docking port's node is the same
        // whoever mounts on it. Nullability distinguishes 'no node' from 'could not read'.
        private static void ReadDocking(Part part, Api.CameraView view)
        {
            // With no part, the docking fields keep their defaults.
            if (part == null) return;
            try
            {
                var node = part.FindModuleImplementing<ModuleDockingNode>();
                view.HasDockingNode = node != null;
                if (node == null) return;
                // Empty node type and state strings are reported as null, in the same way as the
                // blocker name above.
                view.DockingNodeType = string.IsNullOrEmpty(node.nodeType) ? null : node.nodeType;
                view.DockingNodeState = string.IsNullOrEmpty(node.state) ? null : node.state;
            }
            catch (Exception ex)
            {
                // A failed read sets HasDockingNode to null, meaning could not read, as against
                // false for a part with no docking module. The failure is logged with the camera's
                // id.
                view.HasDockingNode = null;
                Debug.LogWarning("[Kerbcast][API] docking facts for cam=" + view.FlightId
                    + " unreadable: " + ex.Message);
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities, so only ordinary finite values reach the narrowing
        /// casts to float.
        /// </summary>
        private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>The throttle settings, stored in the save's game parameters.</summary>
        private sealed class SaveThrottle : ThrottleSettings
        {
            private readonly MainThread main;
            public SaveThrottle(MainThread main) { this.main = main; }
            /// <summary>
            /// Reads null when there is no current game or no Kerbcast parameters node, and
            /// otherwise the stored flag.
            /// </summary>
            public override bool? MainScreen { get { main.Check("Throttle.MainScreen"); return Node()?.ThrottleMainScreen; } }
            public override bool SetMainScreen(bool on)
            {
                main.Check("Throttle.SetMainScreen");
                KerbcastGameParameters node = Node();
                // With no game loaded, nothing is stored and the call reports false.
                if (node == null) return false;
                node.ThrottleMainScreen = on;
                return true;
            }
            /// <summary>
            /// Looks the node up afresh on every call, so it follows whichever game is currently
            /// loaded.
            /// </summary>
            private static KerbcastGameParameters Node() => HighLogic.CurrentGame?.Parameters?.CustomParams<KerbcastGameParameters>();
        }
    }
}
