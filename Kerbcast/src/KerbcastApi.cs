/*
 * Static legacy and command-camera front over the KerbcastCore singleton; nearly every entry point
 * returns false, 0, null or an empty list when no core exists. Camera views and FOV, pan, aim and
 * track calls forward to KerbcastApiImpl. The command lock lives on core.CommandAuthority: a
 * granted take or any release runs ResetFeeds, which clears every command rig's aim and the
 * provider's pending aims. Holder-gated calls go through HeldBy, which also renews the lock's
 * heartbeat. Aims are checked by TryResolveAim before they reach a live CommandCameraRig or a
 * pending camera held by the CommandCameraProvider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Snapshot of one camera for legacy consumers.
    /// </summary>
    [System.Obsolete("Use Kerbcast.Api.CameraView from Kerbcast.API.dll")]
    public sealed class KerbcastCameraView
    {
        public uint FlightId;
        /// <summary>
        /// Set by ToView to "command" when the camera's rig is a CommandCameraRig, otherwise
        /// "part".
        /// </summary>
        public string Kind;
        /// <summary>
        /// Zero when the camera's mount has no owning part.
        /// </summary>
        public uint PartFlightId;
        public string CameraName;
        public string PartName;
        public string PartTitle;
        public bool SupportsZoom;
        public bool SupportsPan;
        public float Fov;
        public float FovMin;
        public float FovMax;
        public float PanYaw;
        public float PanPitch;
        public float PanYawMin;
        public float PanYawMax;
        public float PanPitchMin;
        public float PanPitchMax;
        /// <summary>
        /// Copied from the camera's world-space boresight vector.
        /// </summary>
        public float BoresightX;
        public float BoresightY;
        public float BoresightZ;
        /// <summary>
        /// World-space position, with the vessel's centre of mass subtracted when the mount has a
        /// vessel; a mount without a vessel keeps the raw world position.
        /// </summary>
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        /// <summary>
        /// Whatever the camera's GetTrackMode returns when the snapshot is built.
        /// </summary>
        public int TrackMode;
        /// <summary>
        /// The mount's owning part; null for mounts without one.
        /// </summary>
        public Part Part;
    }

    public static class KerbcastControl
    {
        [System.Obsolete("Use Kerbcast.Api.KerbcastApi.Instance != null from Kerbcast.API.dll")]
        public static bool IsActive
        {
            // Reports only whether the newer API singleton exists; it does not check
            // KerbcastCore.Instance.
            get { return Kerbcast.Api.KerbcastApi.Instance != null; }
        }
        [System.Obsolete("Use Kerbcast.Api.KerbcastApi.Instance.SidecarAlive from Kerbcast.API.dll")]
        public static bool SidecarAlive { get { return KerbcastApiImpl.SidecarAliveNow; } }
        [System.Obsolete("Use Kerbcast.Api.KerbcastApi.Instance.BindAddress from Kerbcast.API.dll")]
        public static string BindAddress { get { return KerbcastApiImpl.BindAddressNow; } }
        [System.Obsolete("Use Kerbcast.Api.KerbcastApi.Instance.Port from Kerbcast.API.dll")]
        public static int Port { get { return KerbcastApiImpl.PortNow; } }
        [System.Obsolete("Use Kerbcast.Api.KerbcastApi.Instance.BindIsLoopback from Kerbcast.API.dll")]
        public static bool BindIsLoopback { get { return KerbcastSettings.IsLoopback(KerbcastApiImpl.BindAddressNow); } }

        [System.Obsolete("Use Kerbcast.Api.ICameras.CamerasFor(uint vesselPersistentId) from Kerbcast.API.dll")]
        public static IReadOnlyList<KerbcastCameraView> CamerasFor(Vessel vessel)
        {
            // Always returns a fresh list, never null: empty when there is no core or the vessel
            // is null.
            List<KerbcastCameraView> list = new List<KerbcastCameraView>();

            IReadOnlyList<ICamera> cameras = KerbcastCore.Instance?.Cameras;
            if (cameras == null || vessel == null)
            {
                return list;
            }

            for (int i = 0; i < cameras.Count; i++)
            {
                KerbcastCamera camera;
                // Only cameras that IsPartCamera accepts and whose Vessel equals the given vessel
                // are included; each becomes an independent snapshot.
                if (KerbcastApiImpl.IsPartCamera(cameras[i], out camera) && camera.Vessel == vessel)
                {
                    list.Add(ToView(camera));
                }
            }

            return list;
        }

        [System.Obsolete("Use Kerbcast.Api.ICameras.View from Kerbcast.API.dll")]
        public static KerbcastCameraView ViewOf(uint flightId)
        {
            KerbcastCamera camera = Find(flightId);
            // Null when no camera has this flight id.
            return (camera == null) ? null : ToView(camera);
        }

        [System.Obsolete("Use Kerbcast.Api.ICameras.SetFov from Kerbcast.API.dll")]
        public static bool SetFov(uint flightId, float fov)
        {
            // These forwarders run no owner or lock check of their own; any checks live in the
            // KerbcastApiImpl core methods.
            return KerbcastApiImpl.SetFovCore(flightId, fov);
        }

        [System.Obsolete("Use Kerbcast.Api.ICameras.SetPan from Kerbcast.API.dll")]
        public static bool SetPan(uint flightId, float yaw, float pitch)
        {
            return KerbcastApiImpl.SetPanCore(flightId, yaw, pitch);
        }

        [System.Obsolete("Use Kerbcast.Api.ICameras.AimAt from Kerbcast.API.dll")]
        public static bool AimAt(uint flightId, Vector3 aimPoint)
        {
            return KerbcastApiImpl.AimAtCore(flightId, aimPoint);
        }

        [System.Obsolete("Use Kerbcast.Api.ICameras.SetTrackMode from Kerbcast.API.dll")]
        public static bool SetTrackMode(uint flightId, int mode)
        {
            return KerbcastApiImpl.SetTrackModeCore(flightId, mode);
        }

        [System.Obsolete("Use Kerbcast.Api.ICameras.GetTrackMode from Kerbcast.API.dll")]
        public static int GetTrackMode(uint flightId)
        {
            return KerbcastApiImpl.GetTrackModeCore(flightId);
        }

        /// <summary>
        /// Takes or renews the shared command lock for the owner; refused
        /// when another owner holds it.
        /// </summary>
        public static bool SetCommandAuthority(string owner)
        {
            CommandAuthority authority = KerbcastCore.Instance?.CommandAuthority;
            // Refused without a core, with a null or empty owner, or when
            // ReservedAssemblies.SafeValue rejects the owner string.
            if (authority == null || string.IsNullOrEmpty(owner) ||
                !Kerbcast.Api.ReservedAssemblies.SafeValue(owner))
            {
                return false;
            }

            // Renewal path: an existing holder only gets its heartbeat refreshed, so its feed
            // configuration is kept rather than reset.
            if (authority.Lock.Holds(owner))
            {
                authority.Heartbeat(Time.realtimeSinceStartup);
                return true;
            }

            // A plain take with no options and no silent text; AlreadyHeld also counts as success
            // for this boolean front.
            Kerbcast.Api.LockResult result = TakeLockCore(owner, Kerbcast.Api.LockOptions.None, null);
            return result == Kerbcast.Api.LockResult.Granted ||
                   result == Kerbcast.Api.LockResult.AlreadyHeld;
        }

        /// <summary>
        /// Lock taking itself: a granted take resets the feed configuration.
        /// </summary>
        internal static Kerbcast.Api.LockResult TakeLockCore(string owner, Kerbcast.Api.LockOptions options, string silentText)
        {
            KerbcastCore core = KerbcastCore.Instance;
            // SceneEnding is checked before touching the lock so a teardown in progress refuses
            // new holders.
            if (core == null || core.SceneEnding)
            {
                // The singleton is being destroyed: a take now would survive
                // its own unregister.
                return Kerbcast.Api.LockResult.SceneEnding;
            }

            // The take is timestamped with real time since startup, the same clock the heartbeat
            // calls use.
            Kerbcast.Api.LockResult result = core.CommandAuthority.Lock.Take(
                owner, options, silentText, Time.realtimeSinceStartup);
            // Returning here, before NoteSilentText, is what leaves the current holder's silent
            // text untouched on a conflict.
            if (result == Kerbcast.Api.LockResult.Conflict)
            {
                return result;
            }

            // A refused take must not clear the holder's own silent text.
            LockReservationStore.Reservation.NoteSilentText(owner, silentText);
            // AlreadyHeld and any other non-conflict result fall through without resetting, so
            // only a new grant wipes aims.
            if (result == Kerbcast.Api.LockResult.Granted)
            {
                // A fresh hold never inherits the previous configuration.
                ResetFeeds(core);
            }

            return result;
        }

        /// <summary>
        /// Releasing itself: the configuration resets with the lock.
        /// </summary>
        internal static bool ReleaseLockCore(string owner, bool byPlayer = false)
        {
            KerbcastCore core = KerbcastCore.Instance;
            CommandAuthority authority = core?.CommandAuthority;
            // Only the current holder can release; anyone else gets false and the lock stays as it
            // is.
            if (authority == null || !authority.Lock.Holds(owner))
            {
                return false;
            }

            // byPlayer only suppresses the log line; the reset below runs either way.
            if (!byPlayer)
            {
                UnityEngine.Debug.Log("[Kerbcast][CMDCAM] command lock released: " + owner);
            }

            // Authority state is reset first, then every command feed loses its aim, so the next
            // holder starts from defaults.
            authority.Reset();
            ResetFeeds(core);
            return true;
        }

        /// <summary>
        /// Light speed for the light-history delays: the command-lock holder
        /// publishes it.  Owner-gated like every command front.
        /// </summary>
        internal static bool SetLightSpeedCore(string owner, double? metresPerSecond)
        {
            CommandAuthority authority = KerbcastCore.Instance?.CommandAuthority;
            // The lock decides first; the light history is updated only after the lock accepts the
            // owner, and a null speed is passed through unchanged.
            if (authority == null ||
                !authority.Lock.SetLightSpeed(owner, metresPerSecond, Time.realtimeSinceStartup))
            {
                return false;
            }

            LightHistoryHost.History.SetLightSpeed(metresPerSecond);
            return true;
        }

        /// <summary>
        /// Clears the aim of every live command rig and all pending aims, then lets the provider
        /// refresh its subjects; cameras with other rig types are left alone.
        /// </summary>
        private static void ResetFeeds(KerbcastCore core)
        {
            IReadOnlyList<ICamera> cameras = core.Cameras;
            for (int i = 0; i < cameras.Count; i++)
            {
                KerbcastCamera c = cameras[i] as KerbcastCamera;
                if (c != null)
                {
                    CommandCameraRig rig = c.Rig as CommandCameraRig;
                    if (rig != null)
                    {
                        // A null aim with a null orbit is the clearing form also accepted by
                        // SetAimCore.
                        rig.SetAim(null, null);
                    }
                }
            }

            core.CommandProvider?.ClearPendingAims();
            core.CommandProvider?.RefreshSubjects();
        }

        public static void ClearCommandAuthority(string owner)
        {
            // The release result is discarded: a non-holder calling this does nothing and gets no
            // signal.
            ReleaseLockCore(owner);
        }

        /// <summary>
        /// Lists live command cameras only; pending cameras without a rig are not reported, and the
        /// list is empty but never null without a core.
        /// </summary>
        public static IReadOnlyList<CommandFeedView> CommandFeeds()
        {
            List<CommandFeedView> feeds = new List<CommandFeedView>();
            IReadOnlyList<ICamera> cameras = KerbcastCore.Instance?.Cameras;
            if (cameras == null)
            {
                return feeds;
            }

            // UT and tracking level are read once so every view in one call shares the same
            // instant and level.
            double ut = Planetarium.GetUniversalTime();
            int level = CommandCameraTargets.TrackingLevel();
            for (int i = 0; i < cameras.Count; i++)
            {
                KerbcastCamera camera = cameras[i] as KerbcastCamera;
                if (camera == null)
                {
                    continue;
                }

                CommandCameraRig rig = camera.Rig as CommandCameraRig;
                if (rig == null)
                {
                    continue;
                }

                feeds.Add(new CommandFeedView
                {
                    FlightId = camera.FlightId,
                    StationNodeName = rig.StationNodeName,
                    StationId = CameraId.SiteHashKey(rig.StationNodeName),
                    SiteKey = rig.Site.NodeName,
                    SiteKind = rig.Site.Kind,
                    VantagePersistentId = rig.Site.VantagePersistentId,
                    DisplayName = rig.StationDisplayName,
                    Aim = rig.Aim,
                    SubjectPersistentId = rig.SubjectPersistentId,
                    RangeM = CommandCameraTargets.RangeTo(rig.Site, rig.SubjectPersistentId, ut),
                    TrackingLevel = level,
                    FramingFits = rig.FramingFits,
                    Created = KerbcastCore.Instance.CommandProvider?.IsCreated(camera.FlightId) ?? false
                });
            }

            return feeds;
        }

        public static IReadOnlyList<CommandTargetView> CommandTargets(uint flightId)
        {
            KerbcastCamera camera = Find(flightId);
            CommandCameraRig rig = camera?.Rig as CommandCameraRig;
            // Empty list for unknown flight ids and for cameras that are not command feeds;
            // otherwise targets are listed for the rig's site at the current UT, passing the rig's
            // maximum FOV.
            return (rig == null)
                ? new List<CommandTargetView>()
                : CommandCameraTargets.List(rig.Site, Planetarium.GetUniversalTime(), rig.FovMax);
        }

        public static bool SetCommandAim(
            uint flightId,
            CommandAim aim,
            string owner = null)
        {
            // Collapses the detailed result: only Applied becomes true.
            return SetAimCore(flightId, aim, owner) == Kerbcast.Api.AimResult.Applied;
        }

        internal static Kerbcast.Api.AimResult SetAimCore(uint flightId, CommandAim aim, string owner)
        {
            KerbcastCore core = KerbcastCore.Instance;
            if (core == null)
            {
                return Kerbcast.Api.AimResult.Unavailable;
            }

            CommandAuthority authority = core.CommandAuthority;
            // Ownership is enforced only while a lock is registered; with no lock, any caller,
            // including a null owner, may aim.
            if (authority != null && authority.Registered)
            {
                // string.Equals here is an ordinal comparison, so owner names must match exactly,
                // including case.
                if (!string.Equals(owner, authority.Owner))
                {
                    return Kerbcast.Api.AimResult.NotOwner;
                }

                // A successful owner check also renews the lock's heartbeat.
                authority.Heartbeat(Time.realtimeSinceStartup);
            }

            CommandCameraRig rig = Find(flightId)?.Rig as CommandCameraRig;
            CommandCameraProvider provider = core.CommandProvider;
            // The target is either a live command rig or a camera still pending in the provider;
            // anything else is NoCamera.
            if (rig == null && (provider == null || !provider.IsPending(flightId)))
            {
                return Kerbcast.Api.AimResult.NoCamera;
            }

            Orbit orbit = null;
            // A null aim skips validation entirely and is applied as the clearing form with a null
            // orbit.
            if (aim != null)
            {
                // provider is non-null here when rig is null, because the check above required a
                // pending entry; the site key comes from the rig when it exists, else from the
                // pending record.
                string siteKey = rig != null ? rig.Site.NodeName : provider.PendingSiteKey(flightId);
                Kerbcast.Api.AimResult resolved = TryResolveAim(flightId, siteKey, rig, aim, out orbit);
                if (resolved != Kerbcast.Api.AimResult.Applied)
                {
                    return resolved;
                }
            }

            // Live rigs take the aim directly; a pending camera stores it with the provider to
            // apply once created.
            if (rig != null)
            {
                rig.SetAim(aim, orbit);
            }
            else
            {
                provider.SetPendingAim(flightId, aim, orbit);
            }
            return Kerbcast.Api.AimResult.Applied;
        }

        public static bool SetAnchors(
            uint flightId,
            IList<AnchorSpec> anchors,
            string owner,
            out string error)
        {
            KerbcastCore core = KerbcastCore.Instance;
            if (core == null)
            {
                error = "Kerbcast is not running in this scene";
                return false;
            }

            // The camera-existence check is skipped for a null or empty list, so clearing anchors
            // works even for a camera that no longer exists.
            if (anchors != null && anchors.Count > 0 && Find(flightId) == null)
            {
                error = string.Format("no camera with flightId {0}", flightId);
                return false;
            }

            // Owner rules and anchor validation are left to the anchor store, which fills error on
            // refusal.
            return core.Anchors.Set(owner, flightId, anchors, out error);
        }

        public static bool SetAnchors(uint flightId, IList<AnchorSpec> anchors, string owner)
        {
            string error;
            // Same checks as the four-argument overload; a refusal is logged with its reason
            // instead of returned.
            bool ok = SetAnchors(flightId, anchors, owner, out error);
            if (!ok)
            {
                Debug.LogWarning(string.Format(
                    "[Kerbcast][ANCHOR] anchors from {0} for cam={1} refused: {2}",
                    owner, flightId, error));
            }

            return ok;
        }

        public static bool SetSubjectAnchor(bool visible, string owner)
        {
            CommandAuthority authority = HeldBy(owner);
            if (authority == null)
            {
                return false;
            }

            // Holder-only: no camera is involved, the flag lives on the authority.
            authority.SubjectAnchorVisible = visible;
            return true;
        }

        public static bool SetAnchorPolicy(AnchorPolicy policy, string owner)
        {
            CommandAuthority authority = HeldBy(owner);
            if (authority == null)
            {
                return false;
            }

            authority.SetAnchorPolicy(policy);
            return true;
        }

        public static bool SetAnchorPolicy(uint flightId, AnchorPolicy policy, string owner)
        {
            CommandAuthority authority = HeldBy(owner);
            if (authority == null)
            {
                return false;
            }

            // Per-feed variant: the flight id is stored as given, without checking that such a
            // camera exists.
            authority.SetAnchorPolicy(flightId, policy);
            return true;
        }

        /// <summary>
        /// Returns the authority only when a lock is registered and held by exactly this owner; as
        /// a side effect each successful check renews the heartbeat.
        /// </summary>
        private static CommandAuthority HeldBy(string owner)
        {
            CommandAuthority authority = KerbcastCore.Instance?.CommandAuthority;
            if (authority == null || !authority.Registered || !string.Equals(authority.Owner, owner))
            {
                return null;
            }

            authority.Heartbeat(Time.realtimeSinceStartup);
            return authority;
        }

        public static void ClearAnchors(string owner)
        {
            // No-op without a core; which anchors are removed for the owner is decided by the
            // anchor store.
            KerbcastCore.Instance?.Anchors.Clear(owner);
        }

        /// <summary>
        /// Non-null while the command lock is held.
        /// </summary>
        internal static string CommandAuthorityOwner
        {
            // Reads the owner straight from the authority; null without a core or authority.
            get { return KerbcastCore.Instance?.CommandAuthority?.Owner; }
        }

        public static uint CreateCommandCamera(
            CommandVantage vantage,
            string name = null,
            CommandAim aim = null)
        {
            // The ownerless overload is refused whenever anyone holds the lock, even with no aim,
            // and returns 0.
            string holder = CommandAuthorityOwner;
            if (holder != null)
            {
                UnityEngine.Debug.LogWarning(
                    "[Kerbcast][CMDCAM] command camera at " +
                    (vantage?.ToString() ?? "null") + " refused: " + holder +
                    " holds the command lock; it creates cameras with its owner");
                return 0;
            }

            string error;
            // holderCall is false and there is no token, so Create would also drop the aim if a
            // lock were registered.
            uint id = Create(vantage, name, aim, null, out error, false);
            if (id == 0)
            {
                UnityEngine.Debug.LogWarning(
                    "[Kerbcast][CMDCAM] command camera at " +
                    (vantage?.ToString() ?? "null") + " refused: " + error);
            }

            return id;
        }

        public static uint CreateCommandCamera(
            CommandVantage vantage,
            string name,
            CommandAim aim,
            string owner)
        {
            CommandAuthority authority = KerbcastCore.Instance?.CommandAuthority;
            // With no registered lock anyone may create; with one, only the holder, whose
            // heartbeat HeldBy renews.
            if (authority != null && authority.Registered && HeldBy(owner) == null)
            {
                UnityEngine.Debug.LogWarning(
                    "[Kerbcast][CMDCAM] command camera at " +
                    (vantage?.ToString() ?? "null") + " refused: " + authority.Owner +
                    " holds the command lock");
                return 0;
            }

            string error;
            // holderCall true keeps the caller's aim on the new camera.
            uint id = Create(vantage, name, aim, null, out error, true);
            if (id == 0)
            {
                UnityEngine.Debug.LogWarning(
                    "[Kerbcast][CMDCAM] command camera at " +
                    (vantage?.ToString() ?? "null") + " refused: " + error);
            }

            return id;
        }

        internal static uint Create(CommandVantage vantage, string name, CommandAim aim, string token, out string error, bool holderCall = false)
        {
            KerbcastCore core = KerbcastCore.Instance;
            CommandCameraProvider provider = core?.CommandProvider;
            if (provider == null)
            {
                error = "Kerbcast is not running in this scene";
                return 0;
            }

            Orbit orbit = null;
            // The aim is validated before the holder check below, so an unusable aim refuses
            // creation outright; flight id 0 and a null rig are passed because the camera does not
            // exist yet, and the site key comes from the vantage.
            if (aim != null && TryResolveAim(0, CommandCameraSite.KeyFor(vantage), null, aim, out orbit) != Kerbcast.Api.AimResult.Applied)
            {
                error = string.Format("aim {0} is unusable", aim);
                return 0;
            }

            CommandAuthority owner = core.CommandAuthority;
            // A non-holder's camera is still created, only its aim is dropped in favour of the
            // default.
            if (aim != null && owner != null && owner.Registered && !holderCall)
            {
                // Only the lock holder may aim a new camera while the lock is held.
                UnityEngine.Debug.LogWarning(string.Format(
                    "[Kerbcast][CMDCAM] {0} holds the command lock; new camera starts at its default, not {1}",
                    owner.Owner, aim));
                aim = null;
                orbit = null;
            }

            // The core's current camera flight ids are passed in with the token; the provider
            // returns 0 and fills error on refusal.
            return provider.Create(vantage, name, aim, orbit, token, core.CameraFlightIds(), out error);
        }

        public static bool DestroyCommandCamera(uint flightId)
        {
            // While the command lock is held, destruction is the holder's call.
            if (CommandAuthorityOwner != null)
            {
                return false;
            }

            // Comparing to true turns a missing core into false.
            return KerbcastCore.Instance?.DestroyCommandCamera(flightId) == true;
        }

        public static bool DestroyCommandCamera(uint flightId, string owner)
        {
            CommandAuthority authority = KerbcastCore.Instance?.CommandAuthority;
            // Same gate as the owner-taking create: free when no lock is registered, otherwise
            // only for the holder.
            if (authority != null && authority.Registered && HeldBy(owner) == null)
            {
                return false;
            }

            return KerbcastCore.Instance?.DestroyCommandCamera(flightId) == true;
        }

        internal static CommandAim AimOf(CommandAimSpec spec)
        {
            // Kind strings are matched case-sensitively; an unknown or null kind returns null.
            switch (spec.Kind)
            {
                case "vessel":
                    return CommandAim.Vessel(
                        spec.PersistentId,
                        spec.FramingMarginM,
                        spec.AllowUncertain);
                case "orbit":
                    return CommandAim.Orbit(
                        spec.Body,
                        spec.Inclination,
                        spec.Eccentricity,
                        spec.SemiMajorAxis,
                        spec.Lan,
                        spec.ArgumentOfPeriapsis,
                        spec.MeanAnomalyAtEpoch,
                        spec.Epoch,
                        spec.SubjectPersistentId,
                        spec.FramingMarginM);
                case "surface":
                    return CommandAim.Surface(
                        spec.Body,
                        spec.Latitude,
                        spec.Longitude,
                        spec.Altitude,
                        spec.FramingMarginM);
                // Position and Velocity must each hold at least three elements; only the first
                // three are read as x, y, z.
                case "positionAt":
                    return CommandAim.PositionAt(
                        spec.Body,
                        spec.Ut,
                        new Vector3d(spec.Position[0], spec.Position[1], spec.Position[2]),
                        new Vector3d(spec.Velocity[0], spec.Velocity[1], spec.Velocity[2]),
                        spec.SubjectPersistentId,
                        spec.FramingMarginM);
                case "direction":
                    return CommandAim.Direction(
                        spec.Azimuth,
                        spec.Elevation,
                        spec.FramingMarginM);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Checks run in order: framing margin, subject presence and reachability, per-kind field
        /// checks, body lookup, then kind-specific construction; orbit is only set to non-null for
        /// a valid Orbit aim.
        /// </summary>
        private static Kerbcast.Api.AimResult TryResolveAim(
            uint flightId,
            string siteKey,
            CommandCameraRig rig,
            CommandAim aim,
            out Orbit orbit)
        {
            orbit = null;
            // NaN and infinities fail Finite; a margin of 0 is accepted, any negative value is
            // InvalidAim.
            if (!Finite(aim.FramingMarginM) || aim.FramingMarginM < 0.0)
            {
                return Kerbcast.Api.AimResult.InvalidAim;
            }

            uint subjectId = aim.SubjectPersistentId;
            // A Vessel aim is meaningless without a subject, so subject id 0 is rejected before
            // any lookup.
            if (aim.Kind == CommandAimKind.Vessel && subjectId == 0)
            {
                return Kerbcast.Api.AimResult.MissingSubject;
            }

            // Any kind that names a subject is checked against the site; a pending or new camera
            // passes a null site and an FOV limit of 0.
            if (subjectId != 0)
            {
                // The declared subject must resolve from this site.
                Kerbcast.Api.AimResult resolved = CommandCameraTargets.AimSubject(
                    siteKey, rig?.Site, subjectId, aim.Kind == CommandAimKind.Vessel, aim.AllowUncertain,
                    aim.FramingMarginM, rig?.FovMax ?? 0.0);
                if (resolved != Kerbcast.Api.AimResult.Applied)
                {
                    return resolved;
                }
            }

            switch (aim.Kind)
            {
                case CommandAimKind.Vessel:
                    // Vessel aims return before the body lookup, so their Body is never checked.
                    return Kerbcast.Api.AimResult.Applied;
                case CommandAimKind.Direction:
                    // Direction aims also skip the body lookup; any finite azimuth passes, and
                    // elevation must lie in the inclusive range -90 to 90, so 90.0 passes and 90.5
                    // fails.
                    return !Finite(aim.Azimuth) || !Finite(aim.Elevation) ||
                        !(aim.Elevation >= -90.0) || !(aim.Elevation <= 90.0)
                            ? Kerbcast.Api.AimResult.InvalidAim
                            : Kerbcast.Api.AimResult.Applied;
                case CommandAimKind.PositionAt:
                    if (!Finite(aim.Ut) || !Finite(aim.BodyRelativePosition) ||
                        !Finite(aim.BodyRelativeVelocity))
                    {
                        return Kerbcast.Api.AimResult.InvalidAim;
                    }

                    break;
                case CommandAimKind.Surface:
                    if (!Finite(aim.Latitude) || !Finite(aim.Longitude) || !Finite(aim.Altitude))
                    {
                        return Kerbcast.Api.AimResult.InvalidAim;
                    }

                    break;
                case CommandAimKind.Orbit:
                    // Orbit elements get no field checks here; the Orbit constructor below is
                    // their only validation.
                    break;
            }

            // Surface, PositionAt and Orbit aims all need the named body to exist.
            CelestialBody body = FlightGlobals.GetBodyByName(aim.Body);
            if (body == null)
            {
                return Kerbcast.Api.AimResult.UnknownBody;
            }

            if (aim.Kind == CommandAimKind.PositionAt)
            {
                Vector3d p = aim.BodyRelativePosition;
                Vector3d v = aim.BodyRelativeVelocity;
                KeplerPath path;
                // The state vector must yield a Kepler path under the body's gravitational
                // parameter; the path itself is discarded and orbit stays null for this kind.
                if (!KeplerPath.TryFromState(
                    new DVec3(p.x, p.y, p.z), new DVec3(v.x, v.y, v.z),
                    aim.Ut, body.gravParameter, out path, 0.0))
                {
                    return Kerbcast.Api.AimResult.InvalidAim;
                }

                return Kerbcast.Api.AimResult.Applied;
            }

            // Only Surface aims reach this return.
            if (aim.Kind != CommandAimKind.Orbit)
            {
                return Kerbcast.Api.AimResult.Applied;
            }

            // Exceptions from the Orbit constructor are caught, logged with the flight id, and
            // turned into InvalidAim, with orbit still null.
            try
            {
                orbit = new Orbit(
                    aim.Inclination,
                    aim.Eccentricity,
                    aim.SemiMajorAxis,
                    aim.Lan,
                    aim.ArgumentOfPeriapsis,
                    aim.MeanAnomalyAtEpoch,
                    aim.Epoch,
                    body);
                return Kerbcast.Api.AimResult.Applied;
            }
            catch (System.Exception x)
            {
                UnityEngine.Debug.LogWarning(string.Format(
                    "[Kerbcast][CMDCAM] cam={0} aim {1} rejected: {2}", flightId, aim, x.Message));
                return Kerbcast.Api.AimResult.InvalidAim;
            }
        }

        /// <summary>
        /// Declared down-time of a command feed.  An empty reason clears it.
        /// The owner must hold the command lock.
        /// </summary>
        public static bool SetCommandBlank(uint flightId, string reason, string owner)
        {
            CommandAuthority authority = HeldBy(owner);
            // Holder-only, and the flight id must be a live or pending command feed.
            if (authority == null || !IsCommandFeed(flightId))
            {
                return false;
            }

            authority.OrdersFor(flightId).Blank =
                string.IsNullOrEmpty(reason) ? null : reason;
            return true;
        }

        [Obsolete("Pass the lock holder's owner: SetCommandBlank(flightId, reason, owner)")]
        public static bool SetCommandBlank(uint flightId, string reason)
        {
            // A caller who cannot name itself cannot blank.
            if (!_ownerlessBlankWarned)
            {
                _ownerlessBlankWarned = true;
                UnityEngine.Debug.LogWarning(
                    "[Kerbcast][CMDCAM] SetCommandBlank without an owner is refused; "
                    + "call SetCommandBlank(flightId, reason, owner) as the lock holder");
            }

            return false;
        }

        /// <summary>
        /// Set once and never reset, so later ownerless calls fail silently.
        /// </summary>
        private static bool _ownerlessBlankWarned;

        private static bool Finite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        private static bool Finite(Vector3d v)
        {
            // A vector is finite only if all three components are.
            return Finite(v.x) && Finite(v.y) && Finite(v.z);
        }

        /// <summary>
        /// True for a live camera with a command rig or for a flight id the provider still holds as
        /// pending.
        /// </summary>
        internal static bool IsCommandFeed(uint flightId)
        {
            KerbcastCamera camera = Find(flightId);
            if (camera != null && camera.Rig is CommandCameraRig)
            {
                return true;
            }

            return KerbcastCore.Instance?.CommandProvider?.IsPending(flightId) == true;
        }

        private static KerbcastCamera Find(uint flightId)
        {
            return KerbcastApiImpl.Find(flightId);
        }

        [System.Obsolete("Builds the obsolete KerbcastCameraView")]
        private static KerbcastCameraView ToView(KerbcastCamera c)
        {
            // Both vectors are read in world space; only the position is made vessel-relative
            // below.
            Vector3 boresight = c.BoresightWorld;
            Vector3 position = c.PositionWorld;
            Vessel vessel = c.Mount.Vessel;
            if (vessel != null)
            {
                // World-space position relative to the vessel's centre of mass.
                position -= vessel.CoM;
            }

            Part part = c.Mount.OwningPart;
            return new KerbcastCameraView
            {
                FlightId = c.FlightId,
                Kind = c.Rig is CommandCameraRig ? "command" : "part",
                PartFlightId = (uint)(part != null ? part.flightID : 0),
                CameraName = c.CameraName,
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
                BoresightX = boresight.x,
                BoresightY = boresight.y,
                BoresightZ = boresight.z,
                PositionX = position.x,
                PositionY = position.y,
                PositionZ = position.z,
                TrackMode = c.GetTrackMode(),
                Part = part
            };
        }
    }
}
