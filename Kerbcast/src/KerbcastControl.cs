using System;
using System.Collections.Generic;
using System.Globalization;
using Kerbcast.Api;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Kerbcast's internal control surface: the <see cref="KerbcastApiImpl"/>
    /// calls behind its public <c>ICameras</c> members come down to here, a
    /// core for in-assembly callers. The obsolete members point external code
    /// at KerbcastApi.
    /// </summary>
    public static class KerbcastControl
    {
        [Obsolete("Use Kerbcast.Api.KerbcastApi.Instance != null from Kerbcast.API.dll")]
        public static bool IsActive => KerbcastApi.Instance != null;

        [Obsolete("Use Kerbcast.Api.KerbcastApi.Instance.SidecarAlive from Kerbcast.API.dll")]
        public static bool SidecarAlive => KerbcastApiImpl.SidecarAliveNow;

        [Obsolete("Use Kerbcast.Api.KerbcastApi.Instance.BindAddress from Kerbcast.API.dll")]
        public static string BindAddress => KerbcastApiImpl.BindAddressNow;

        [Obsolete("Use Kerbcast.Api.KerbcastApi.Instance.Port from Kerbcast.API.dll")]
        public static int Port => KerbcastApiImpl.PortNow;

        [Obsolete("Use Kerbcast.Api.KerbcastApi.Instance.BindIsLoopback from Kerbcast.API.dll")]
        public static bool BindIsLoopback => KerbcastSettings.IsLoopback(KerbcastApiImpl.BindAddressNow);

        [Obsolete("Use Kerbcast.Api.ICameras.CamerasFor(uint vesselPersistentId) from Kerbcast.API.dll")]
        public static IReadOnlyList<KerbcastCameraView> CamerasFor(Vessel vessel)
        {
            var result = new List<KerbcastCameraView>();
            var cams = KerbcastCore.Instance?.Cameras;
            // A null vessel or no running core gives an empty list, never null.
            if (cams == null || vessel == null) return result;
            for (int i = 0; i < cams.Count; i++)
                if (KerbcastApiImpl.IsPartCamera(cams[i], out var c) && c.Vessel == vessel) result.Add(ToView(c));
            return result;
        }

        [Obsolete("Use Kerbcast.Api.ICameras.View from Kerbcast.API.dll")]
        public static KerbcastCameraView ViewOf(uint flightId)
        {
            var c = Find(flightId);
            // An unknown id gives null.
            return c == null ? null : ToView(c);
        }
        [Obsolete("Use Kerbcast.Api.ICameras.SetFov from Kerbcast.API.dll")]
        public static bool SetFov(uint flightId, float fov) => KerbcastApiImpl.SetFovCore(flightId, fov);
        [Obsolete("Use Kerbcast.Api.ICameras.SetPan from Kerbcast.API.dll")]
        public static bool SetPan(uint flightId, float yaw, float pitch) => KerbcastApiImpl.SetPanCore(flightId, yaw, pitch);
        [Obsolete("Use Kerbcast.Api.ICameras.AimAt from Kerbcast.API.dll")]
        public static bool AimAt(uint flightId, Vector3 aimPoint) => KerbcastApiImpl.AimAtCore(flightId, aimPoint);
        [Obsolete("Use Kerbcast.Api.ICameras.SetTrackMode from Kerbcast.API.dll")]
        public static bool SetTrackMode(uint flightId, int mode) => KerbcastApiImpl.SetTrackModeCore(flightId, mode);
        [Obsolete("Use Kerbcast.Api.ICameras.GetTrackMode from Kerbcast.API.dll")]
        public static int GetTrackMode(uint flightId) => KerbcastApiImpl.GetTrackModeCore(flightId);

        /// <summary>
        /// Take the arbitration lock for <paramref name="owner"/>, or
        /// heartbeat it when <paramref name="owner"/> already holds it.
        /// </summary>
        public static bool SetCommandAuthority(string owner)
        {
            var authority = KerbcastCore.Instance?.CommandAuthority;
            if (authority == null || string.IsNullOrEmpty(owner) || !ReservedAssemblies.SafeValue(owner)) return false;
            // A current holder only heartbeats; Take is not called again and the feeds are not
            // reset.
            if (authority.Lock.Holds(owner))
            {
                authority.Heartbeat(Time.realtimeSinceStartup);
                return true;
            }
            var r = TakeLockCore(owner, LockOptions.None, null);
            // HeldByOther, and any outcome other than these two, report false.
            return r == LockResult.Taken || r == LockResult.Renewed;
        }

        /// <summary>
        /// The arbitration transaction behind <c>ICommandLock.Take</c>: reset
        /// the feeds when the lock is granted, and record the silent text.
        /// <c>HeldByOther</c> leaves the feeds alone.
        /// </summary>
        internal static LockResult TakeLockCore(string owner, LockOptions options, string silentText)
        {
            var core = KerbcastCore.Instance;
            // A scene that is ending refuses before the lock is consulted.
            if (core == null || core.SceneEnding) return LockResult.NotRunning;
            var outcome = core.CommandAuthority.Lock.Take(owner, options, silentText, Time.realtimeSinceStartup);
            // HeldByOther returns before the silent text is noted and before the feeds are touched.
            if (outcome == LockResult.HeldByOther) return outcome;
            // Every other outcome Take returns records the silent text.
            LockReservationStore.Reservation.NoteSilentText(owner, silentText);
            // Only Taken resets the feeds; Renewed leaves them as they are.
            if (outcome == LockResult.Taken) ResetFeeds(core);
            return outcome;
        }

        /// <summary>Release <paramref name="owner"/>'s hold and reset the feeds; false: it held nothing.</summary>
        internal static bool ReleaseLockCore(string owner, bool byPlayer = false)
        {
            var core = KerbcastCore.Instance;
            var authority = core?.CommandAuthority;
            if (authority == null || !authority.Lock.Holds(owner)) return false;
            // byPlayer only suppresses the log line; the lock reset and the feed reset run either
            // way.
            if (!byPlayer) Debug.Log("[Kerbcast][CMDCAM] command lock released: " + owner);
            // The authority is reset before ResetFeeds, so the saved watches replay with the hold
            // already gone.
            authority.Reset();
            ResetFeeds(core);
            KerbcastCore.Lost(owner, LockLossReason.ReleasedByPlayer);
            return true;
        }

        /// <summary>Set the light speed for <paramref name="owner"/>'s hold; a change is logged once.</summary>
        internal static bool SetLightSpeedCore(string owner, double? metresPerSecond)
        {
            var authority = KerbcastCore.Instance?.CommandAuthority;
            if (authority == null) return false;
            // A refused call leaves the light history untouched.
            if (!authority.Lock.SetLightSpeed(owner, metresPerSecond, Time.realtimeSinceStartup)) return false;
            // The history is updated on every accepted call, even for an unchanged value; only the
            // log line is deduplicated.
            LightHistoryHost.History.SetLightSpeed(metresPerSecond);
            // The last logged value is static, starts null and is shared by all owners. A first
            // call with null logs nothing. For example, 3e8 logs, 3e8 again is silent, and then
            // null logs "none".
            if (metresPerSecond != s_loggedLightSpeed)
            {
                s_loggedLightSpeed = metresPerSecond;
                Debug.Log("[Kerbcast] light speed set by '" + owner + "': "
                    + (metresPerSecond.HasValue
                        ? metresPerSecond.Value.ToString("R", CultureInfo.InvariantCulture) + " m/s"
                        : "none"));
            }
            return true;
        }
        static double? s_loggedLightSpeed;

        /// <summary>The handoff reset: optics, targeting, pending aims, subjects, and saved watches.</summary>
        static void ResetFeeds(KerbcastCore core)
        {
            // Every clear runs before the saved watches replay; in the other order the clears
            // would wipe the watches just re-applied.
            core.CommandAuthority?.ClearOptics();
            var cams = core.Cameras;
            for (int i = 0; i < cams.Count; i++)
                if (cams[i] is KerbcastCamera c && c.Rig is CommandCameraRig r) r.SetAim(null);
            // Pending aims are cleared too, so a camera still waiting to spawn does not carry the
            // previous holder's aim.
            core.CommandProvider?.ClearPendingAims();
            core.CommandProvider?.RefreshSubjects();
            // Replay the saved networks' targeting: a still-held watch re-applies now.
            core.ReapplySavedWatches();
        }

        public static void ClearCommandAuthority(string owner) => ReleaseLockCore(owner);

        public static IReadOnlyList<CommandFeedView> CommandFeeds()
        {
            var outList = new List<CommandFeedView>();
            var cams = KerbcastCore.Instance?.Cameras;
            if (cams == null) return outList;
            // Time and tracking level are read once, so every row shares the same ut and level.
            double ut = Planetarium.GetUniversalTime();
            int level = CommandCameraTargets.TrackingLevel();
            for (int i = 0; i < cams.Count; i++)
            {
                if (!(cams[i] is KerbcastCamera c) || !(c.Rig is CommandCameraRig r)) continue;
                outList.Add(new CommandFeedView
                {
                    FlightId = c.FlightId,
                    StationNodeName = r.StationNodeName,
                    StationId = CameraId.SiteHashKey(r.StationNodeName),
                    SiteKey = r.Site.NodeName,
                    SiteKind = r.Site.Kind,
                    VantagePersistentId = r.Site.VantagePersistentId,
                    DisplayName = r.StationDisplayName,
                    Aim = r.Aim,
                    SubjectPersistentId = r.SubjectPersistentId,
                    RangeM = CommandCameraTargets.RangeTo(r.Site, r.SubjectPersistentId, ut),
                    TrackingLevel = level,
                    FramingFits = r.FramingFits,
                    Created = KerbcastCore.Instance.CommandProvider?.IsCreated(c.FlightId) ?? false
                });
            }
            return outList;
        }

        public static IReadOnlyList<CommandTargetView> CommandTargets(uint flightId)
        {
            var cam = Find(flightId);
            // An unknown id or a non-command camera gives an empty list, not null.
            if (!(cam?.Rig is CommandCameraRig r)) return new List<CommandTargetView>();
            return CommandCameraTargets.List(r.Site, Planetarium.GetUniversalTime(), r.FovMax);
        }

        public static bool SetCommandAim(uint flightId, CommandAim aim, string owner = null)
            => SetAimCore(flightId, aim, owner) == AimResult.Ok;

        /// <summary>
        /// The resolve-then-apply aim set, for both feed kinds: a live
        /// command camera applies directly, a pending one keeps the aim for
        /// its spawn. A network resolves along its site chain. With no
        /// registered authority any caller passes the owner gate.
        /// </summary>
        internal static AimResult SetAimCore(uint flightId, CommandAim aim, string owner)
        {
            var core = KerbcastCore.Instance;
            if (core == null) return AimResult.NotLockHolder;
            var authority = core.CommandAuthority;
            // The owner is compared only while a lock is registered. A matching call also
            // heartbeats the hold, so steering keeps it alive.
            if (authority != null && authority.Registered)
            {
                if (!string.Equals(owner, authority.Owner, StringComparison.Ordinal)) return AimResult.NotLockHolder;
                authority.Heartbeat(Time.realtimeSinceStartup);
            }
            var cam = Find(flightId);
            var rig = cam?.Rig as CommandCameraRig;
            var provider = core.CommandProvider;
            if (rig == null && (provider == null || !provider.IsPending(flightId))) return AimResult.NotCommandFeed;
            Orbit resolved = null;
            // A null aim skips resolution and clears the aim on the rig or on the pending record.
            if (aim != null)
            {
                // When rig is null, the check above has already shown that provider is non-null
                // and the id is pending, so PendingSiteKey is reached only for a pending feed.
                string siteKey = rig != null ? rig.Site.NodeName : provider.PendingSiteKey(flightId);
                // A network resolves along its chain of site keys. A single camera, or any feed
                // when provider is null, resolves at siteKey alone.
                var siteKeys = provider?.NetworkSiteKeys(flightId);
                var resolve = siteKeys != null
                    ? TryResolveNetworkAim(flightId, siteKeys, rig, aim, out resolved)
                    : TryResolveAim(flightId, siteKey, rig, aim, out resolved);
                if (resolve != AimResult.Ok) return resolve;
            }
            if (rig != null) rig.SetAim(aim, resolved);
            else provider.SetPendingAim(flightId, aim, resolved);
            return AimResult.Ok;
        }

        public static bool SetCommandOptics(uint flightId, double resolutionArcsec = double.NaN,
            double seeingArcsec = double.NaN, double seeingAirmassPower = double.NaN,
            double brightnessHold = double.NaN, double daySkyStrength = double.NaN, string owner = null)
            => SetOpticsCore(flightId, new OpticsKnobs
            {
                ResolutionArcsec = resolutionArcsec,
                SeeingArcsec = seeingArcsec,
                SeeingAirmassPower = seeingAirmassPower,
                BrightnessHold = brightnessHold,
                DaySkyStrength = daySkyStrength
            }, owner) == OpticsResult.Ok;

        /// <summary>
        /// Set or clear the per-flight optics knobs for either feed kind; with
        /// no registered authority any caller passes the owner gate.
        /// </summary>
        internal static OpticsResult SetOpticsCore(uint flightId, OpticsKnobs knobs, string owner)
        {
            var core = KerbcastCore.Instance;
            if (core == null) return OpticsResult.NotRunning;
            var authority = core.CommandAuthority;
            if (authority != null && authority.Registered)
            {
                if (!string.Equals(owner, authority.Owner, StringComparison.Ordinal)) return OpticsResult.NotLockHolder;
                authority.Heartbeat(Time.realtimeSinceStartup);
            }
            // The checks run in this order, so a caller learns NotCommandFeed or BadNumber before
            // NotRunning. With no authority the owner gate has nothing to compare against and passes.
            if (!IsCommandFeed(flightId)) return OpticsResult.NotCommandFeed;
            if (!knobs.Valid) return OpticsResult.BadNumber;
            if (authority == null) return OpticsResult.NotRunning;
            authority.SetOptics(flightId, knobs);
            Debug.Log(string.Format("[Kerbcast][CMDCAM] cam={0} optics {1}", flightId,
                knobs.IsUnset ? "back to defaults" : "set: " + knobs) + (string.IsNullOrEmpty(owner) ? "" : " by " + owner));
            return OpticsResult.Ok;
        }

        public static bool SetAnchors(uint flightId, IList<AnchorSpec> anchors, string owner, out string error)
        {
            var core = KerbcastCore.Instance;
            if (core == null) { error = "Kerbcast is not running in this scene"; return false; }
            // The camera must exist only when anchors are given. A null or empty list goes to
            // Anchors.Set without that check.
            if (anchors != null && anchors.Count > 0 && Find(flightId) == null)
            { error = string.Format("no camera with flightId {0}", flightId); return false; }
            return core.Anchors.Set(owner, flightId, anchors, out error);
        }

        public static bool SetAnchors(uint flightId, IList<AnchorSpec> anchors, string owner)
        {
            bool ok = SetAnchors(flightId, anchors, owner, out string e);
            // This overload turns the refusal into a warning carrying the error text.
            if (!ok) Debug.LogWarning(string.Format("[Kerbcast][ANCHOR] anchors from {0} for cam={1} refused: {2}", owner, flightId, e));
            return ok;
        }

        public static bool SetSubjectAnchor(bool visible, string owner)
        {
            var authority = HeldBy(owner);
            if (authority == null) return false;
            authority.SubjectAnchorVisible = visible;
            return true;
        }

        public static bool SetAnchorPolicy(AnchorPolicy policy, string owner)
        {
            var authority = HeldBy(owner);
            if (authority == null) return false;
            authority.SetAnchorPolicy(policy);
            return true;
        }

        public static bool SetAnchorPolicy(uint flightId, AnchorPolicy policy, string owner)
        {
            var authority = HeldBy(owner);
            if (authority == null) return false;
            authority.SetAnchorPolicy(flightId, policy);
            return true;
        }

        static CommandAuthority HeldBy(string owner)
        {
            var authority = KerbcastCore.Instance?.CommandAuthority;
            // Null also when no lock is registered. SetSubjectAnchor, SetAnchorPolicy and
            // SetCommandBlank therefore refuse without a registered holder, unlike the aim and
            // optics calls.
            if (authority == null || !authority.Registered || !string.Equals(authority.Owner, owner, StringComparison.Ordinal))
                return null;
            // A successful check heartbeats the hold.
            authority.Heartbeat(Time.realtimeSinceStartup);
            return authority;
        }

        public static void ClearAnchors(string owner) => KerbcastCore.Instance?.Anchors.Clear(owner);

        internal static string CommandAuthorityOwner => KerbcastCore.Instance?.CommandAuthority?.Owner;

        /// <summary>The one-owner create: refused while any owner holds the lock.</summary>
        public static uint CreateCommandCamera(CommandVantage vantage, string name = null, CommandAim aim = null)
        {
            var owner = CommandAuthorityOwner;
            // Any non-null owner refuses, whether or not the lock is registered. 0 means no camera
            // was made.
            if (owner != null)
            {
                Debug.LogWarning("[Kerbcast][CMDCAM] command camera at " + (vantage?.ToString() ?? "null")
                    + " refused: " + owner + " holds the command lock; it creates cameras with its owner");
                return 0;
            }
            string error;
            uint flightId = Create(vantage, name, aim, null, out error);
            if (flightId == 0) Debug.LogWarning("[Kerbcast][CMDCAM] command camera at " + (vantage?.ToString() ?? "null") + " refused: " + error);
            return flightId;
        }

        public static uint CreateCommandCamera(CommandVantage vantage, string name, CommandAim aim, string owner)
        {
            var authority = KerbcastCore.Instance?.CommandAuthority;
            // HeldBy runs only while a lock is registered, and heartbeats the holder as a side
            // effect.
            if (authority != null && authority.Registered && HeldBy(owner) == null)
            {
                Debug.LogWarning("[Kerbcast][CMDCAM] command camera at " + (vantage?.ToString() ?? "null")
                    + " refused: " + authority.Owner + " holds the command lock");
                return 0;
            }
            string error;
            // holderCall is passed even with no registered lock. Create drops the aim only while a
            // lock is registered, so it changes nothing then.
            uint flightId = Create(vantage, name, aim, null, out error, holderCall: true);
            if (flightId == 0) Debug.LogWarning("[Kerbcast][CMDCAM] command camera at " + (vantage?.ToString() ?? "null") + " refused: " + error);
            return flightId;
        }

        /// <summary>
        /// The create around <see cref="CommandCameraProvider.Create"/>: an
        /// unusable start aim refuses (0) before anything is spawned. While a
        /// registered lock is held, only a <paramref name="holderCall"/> keeps
        /// its start aim; any other caller's camera starts at its default.
        /// </summary>
        internal static uint Create(CommandVantage vantage, string name, CommandAim aim, string token,
            out string error, bool holderCall = false)
        {
            var core = KerbcastCore.Instance;
            var provider = core?.CommandProvider;
            if (provider == null) { error = "Kerbcast is not running in this scene"; return 0; }
            Orbit resolved = null;
            // Resolve at the requested site as-is: an unusable aim refuses the create.
            if (aim != null && TryResolveAim(0, CommandCameraSite.KeyFor(vantage), null, aim, out resolved) != AimResult.Ok)
            {
                error = "aim " + aim + " is unusable";
                return 0;
            }
            CommandAuthority authority = core.CommandAuthority;
            // aim and resolved are dropped together, so the provider never gets an orbit without
            // its aim.
            if (aim != null && authority != null && authority.Registered && !holderCall)
            {
                Debug.LogWarning("[Kerbcast][CMDCAM] " + authority.Owner
                    + " holds the command lock; new camera starts at its default, not " + aim);
                aim = null;
                resolved = null;
            }
            return provider.Create(vantage, name, aim, resolved, token, core.CameraFlightIds(), out error);
        }

        /// <summary>
        /// The checks around the provider's network create: the owner's
        /// lock, the list validation, and the aim resolution.
        /// </summary>
        internal static NetworkResult CreateNetworkCore(IList<NetworkVantageSpec> vantages, string name,
            NetworkTuning tuning, CommandAim aim, string owner, out uint flightId)
        {
            flightId = 0;
            var core = KerbcastCore.Instance;
            var provider = core?.CommandProvider;
            if (core == null || provider == null) return NetworkResult.NotRunning;
            // Ok means proceed: either no registered lock, or the caller holds it.
            NetworkResult lockCheck = NetworkLock(core, owner);
            if (lockCheck != NetworkResult.Ok) return lockCheck;
            NetworkResult listCheck = NetworkListResult(vantages, tuning);
            // Ok here means the list passed validation.
            if (listCheck != NetworkResult.Ok) return listCheck;
            Orbit resolved = null;
            if (aim != null)
            {
                var keys = new List<string>(vantages.Count);
                for (int i = 0; i < vantages.Count; i++) keys.Add(vantages[i].Key);
                // Any resolve refusal becomes BadAim, and the specific reason is not passed on.
                if (TryResolveNetworkAim(0, keys, null, aim, out resolved) != AimResult.Ok) return NetworkResult.BadAim;
            }
            // A null owner is passed on as an empty string.
            flightId = provider.CreateNetwork(vantages, name, tuning, aim, resolved, core.CameraFlightIds(), out string error, owner ?? "");
            if (flightId != 0) return NetworkResult.Ok;
            Debug.LogWarning("[Kerbcast][CMDCAM] network camera refused: " + error);
            // A provider refusal is logged and reported as BadVantage.
            return NetworkResult.BadVantage;
        }

        /// <summary>
        /// The owner gate, the list validation, and the provider's re-point
        /// of a managed network's sites.
        /// </summary>
        internal static NetworkResult SetNetworkCore(uint flightId, IList<NetworkVantageSpec> vantages,
            NetworkTuning? tuning, string owner)
        {
            var core = KerbcastCore.Instance;
            var provider = core?.CommandProvider;
            if (core == null || provider == null) return NetworkResult.NotRunning;
            NetworkResult lockCheck = NetworkLock(core, owner);
            if (lockCheck != NetworkResult.Ok) return lockCheck;
            // Saved networks, another owner's networks and non-network ids are all NotLockHolder.
            if (!provider.IsNetwork(flightId) || core.IsSavedNetwork(flightId) || provider.OwnedByOther(flightId, owner))
                return NetworkResult.NotLockHolder;
            // A null tuning is validated against NetworkTuning.Default, but null is what reaches
            // the provider.
            NetworkResult listResult = NetworkListResult(vantages, tuning ?? NetworkTuning.Default);
            if (listResult != NetworkResult.Ok) return listResult;
            // The provider's error text is not logged on this path.
            if (!provider.SetNetworkVantages(flightId, vantages, tuning, out string error)) return NetworkResult.BadVantage;
            return NetworkResult.Ok;
        }

        /// <summary>
        /// The owner gate and the provider's destroy for a managed
        /// (owner-created or pending) feed; <c>NotLockHolder</c> for everything
        /// else (save-owned, fixed per-part, unknown id).
        /// </summary>
        internal static NetworkResult DestroyNetworkCore(uint flightId, string owner)
        {
            var core = KerbcastCore.Instance;
            var provider = core?.CommandProvider;
            if (core == null || provider == null) return NetworkResult.NotRunning;
            NetworkResult lockCheck = NetworkLock(core, owner);
            if (lockCheck != NetworkResult.Ok) return lockCheck;
            if (!provider.IsNetwork(flightId) || core.IsSavedNetwork(flightId) || provider.OwnedByOther(flightId, owner))
                return NetworkResult.NotLockHolder;
            // Ok is the success value for a destroy.
            return core.DestroyCommandCamera(flightId) ? NetworkResult.Ok : NetworkResult.NotLockHolder;
        }

        /// <summary>
        /// Bring a saved network up under its fixed id: a carried live aim
        /// wins; otherwise the stored watch aims at its craft, warns when the
        /// craft is gone, or waits for the scene's craft.
        /// </summary>
        internal static uint StartSavedNetwork(SavedNetwork n, out string error,
            out bool waitsForCraft, LiveAim carried = null)
        {
            error = null;
            waitsForCraft = false;
            var core = KerbcastCore.Instance;
            CommandCameraProvider provider = core?.CommandProvider;
            if (provider == null) { error = "Kerbcast is not running in this scene"; return 0; }
            var vantages = new List<NetworkVantageSpec>(n.Vantages.Count);
            foreach (SavedVantage v in n.Vantages)
                vantages.Add(new NetworkVantageSpec { Vantage = v.Vantage, Label = v.Label, Fallback = v.Fallback });
            // A carried LiveAim wins even when its Aim is null: the stored watch is then not
            // consulted.
            CommandAim aim = carried != null ? carried.Aim : null;
            if (carried == null)
                switch (SavedNetwork.WatchAtStart(n.WatchPersistentId,
                    CommandCameraSite.VantageExists(n.WatchPersistentId), SceneCraftLoaded))
                {
                    // The saved watch aims at the craft with a framing margin of 0.
                    case SavedWatchStart.Aim: aim = CommandAim.Vessel(n.WatchPersistentId, 0); break;
                    // A missing craft warns, and the network starts with no aim.
                    case SavedWatchStart.Missing: WarnWatchGone(n); break;
                    // Wait starts with no aim; waitsForCraft tells the caller to settle the watch
                    // later.
                    case SavedWatchStart.Wait: waitsForCraft = true; break;
                }
            // Shown is NaN when nothing was carried.
            return provider.CreateSavedNetwork(n.FlightId, vantages, n.Name, n.Tuning, aim,
                core.CameraFlightIds(), out error, carried != null ? carried.Orbit : null,
                carried != null ? carried.Shown : double.NaN);
        }

        /// <summary>
        /// The scene can tell whether a craft exists: outside flight there is
        /// no craft to ask after, and in flight FlightGlobals must be ready.
        /// </summary>
        internal static bool SceneCraftLoaded
            => !HighLogic.LoadedSceneIsFlight || FlightGlobals.ready;

        static void WarnWatchGone(SavedNetwork n)
            => Debug.LogWarning($"[Kerbcast][CMDCAM] saved network '{n.Name}' watches craft {n.WatchPersistentId}, which no longer exists; "
                + "it watches the active vessel until edited");

        /// <summary>
        /// Settle a saved network's stored watch: warn when its craft is
        /// gone, and apply the watch when the network has no live aim.
        /// </summary>
        internal static void SettleSavedWatch(SavedNetwork n)
        {
            // A gone craft only warns; the current aim is left as it is.
            if (!CommandCameraSite.VantageExists(n.WatchPersistentId))
            {
                WarnWatchGone(n);
                return;
            }
            // The watch is applied only when there is no live aim, so a carried or steered aim
            // survives.
            if (LiveAimOf(n.FlightId)?.Aim == null) ApplySavedWatch(n);
        }

        /// <summary>
        /// A network's live aim, wherever it currently lives: the rig for an
        /// adopted live feed, or the provider's pending record for one still
        /// parked on a fresh site.
        /// </summary>
        internal static LiveAim LiveAimOf(uint flightId)
        {
            if (Find(flightId)?.Rig is CommandCameraRig rig)
                return new LiveAim { Aim = rig.Aim, Orbit = rig.AimOrbit, Shown = rig.ShownFov };
            return KerbcastCore.Instance?.CommandProvider?.PendingLiveAim(flightId);
        }

        /// <summary>
        /// Re-save an existing network: rebind its site list, and re-aim on
        /// a watch change.
        /// </summary>
        internal static bool UpdateSavedNetwork(SavedNetwork n, bool watchChanged)
        {
            var core = KerbcastCore.Instance;
            CommandCameraProvider provider = core?.CommandProvider;
            // A flight id that is not a network returns false with nothing changed.
            if (provider == null || !provider.IsNetwork(n.FlightId)) return false;
            var vantages = new List<NetworkVantageSpec>(n.Vantages.Count);
            foreach (SavedVantage v in n.Vantages)
                vantages.Add(new NetworkVantageSpec { Vantage = v.Vantage, Label = v.Label, Fallback = v.Fallback });
            if (!provider.SetNetworkVantages(n.FlightId, vantages, n.Tuning, out string error))
            {
                Debug.LogWarning($"[Kerbcast][CMDCAM] saved network '{n.Name}' cam={n.FlightId}: {error}");
                return false;
            }
            // Only a watch change re-aims, so rebinding the sites keeps the live aim.
            if (watchChanged) ApplySavedWatch(n);
            return true;
        }

        /// <summary>Re-point a saved network's watch on its live (or still-parked) rig: a craft, or nothing when missing or gone.</summary>
        internal static void ApplySavedWatch(SavedNetwork n)
        {
            // A watch of 0, or a craft that no longer exists, gives null, which clears the aim.
            CommandAim aim = n.WatchPersistentId != 0 && CommandCameraSite.VantageExists(n.WatchPersistentId)
                ? CommandAim.Vessel(n.WatchPersistentId, 0) : null;
            // With no live rig the aim goes to the pending record instead.
            if (Find(n.FlightId)?.Rig is CommandCameraRig rig) rig.SetAim(aim);
            else KerbcastCore.Instance?.CommandProvider?.SetPendingAim(n.FlightId, aim);
        }

        /// <summary>The owner gate of the network calls: Ok means no objection (no registered lock, or the caller holds it).</summary>
        static NetworkResult NetworkLock(KerbcastCore core, string owner)
        {
            CommandAuthority authority = core.CommandAuthority;
            if (authority == null || !authority.Registered) return NetworkResult.Ok;
            if (!string.Equals(owner, authority.Owner, StringComparison.Ordinal)) return NetworkResult.NotLockHolder;
            authority.Heartbeat(Time.realtimeSinceStartup);
            return NetworkResult.Ok;
        }

        static NetworkResult NetworkListResult(IList<NetworkVantageSpec> vantages, NetworkTuning tuning)
        {
            if (vantages == null || vantages.Count == 0) return NetworkResult.NoVantages;
            if (!tuning.Valid) return NetworkResult.BadNumber;
            if (CommandCameraProvider.NetworkInvalid(vantages, tuning) != null) return NetworkResult.BadVantage;
            return NetworkResult.Ok;
        }

        public static bool DestroyCommandCamera(uint flightId)
        {
            // Any lock owner refuses. MayDestroy then runs with a null caller.
            if (CommandAuthorityOwner != null || !MayDestroy(flightId, null)) return false;
            return KerbcastCore.Instance?.DestroyCommandCamera(flightId) ?? false;
        }

        /// <summary>Destroy a command camera as <paramref name="owner"/>. Refused while another owner holds a registered lock, for save-owned networks, and for another owner's camera.</summary>
        public static bool DestroyCommandCamera(uint flightId, string owner)
        {
            var authority = KerbcastCore.Instance?.CommandAuthority;
            if (authority != null && authority.Registered && HeldBy(owner) == null) return false;
            if (!MayDestroy(flightId, owner)) return false;
            return KerbcastCore.Instance?.DestroyCommandCamera(flightId) ?? false;
        }

        static bool MayDestroy(uint flightId, string caller)
        {
            var core = KerbcastCore.Instance;
            // Saved networks are never destroyed through this path.
            if (core == null || core.IsSavedNetwork(flightId)) return false;
            // With no provider, the camera counts as not owned by another caller.
            return !(core.CommandProvider?.OwnedByOther(flightId, caller) ?? false);
        }

        /// <summary>Packet spec to aim: null for an unknown kind (treated as an error).</summary>
        internal static CommandAim AimOf(CommandAimSpec spec)
        {
            // Kind strings are matched exactly and are case-sensitive.
            switch (spec.Kind)
            {
                case "vessel":
                    // Only the vessel kind carries AllowUncertain.
                    return CommandAim.Vessel(spec.PersistentId, spec.FramingMarginM, spec.AllowUncertain);
                case "orbit":
                    return CommandAim.Orbit(spec.Body, spec.Inclination, spec.Eccentricity,
                        spec.SemiMajorAxis, spec.Lan, spec.ArgumentOfPeriapsis, spec.MeanAnomalyAtEpoch,
                        spec.Epoch, spec.SubjectPersistentId, spec.FramingMarginM);
                case "surface":
                    return CommandAim.Surface(spec.Body, spec.Latitude, spec.Longitude, spec.Altitude, spec.FramingMarginM);
                case "positionAt":
                    // Position and Velocity must each hold at least three elements.
                    return CommandAim.PositionAt(spec.Body, spec.Ut,
                        new Vector3d(spec.Position[0], spec.Position[1], spec.Position[2]),
                        new Vector3d(spec.Velocity[0], spec.Velocity[1], spec.Velocity[2]),
                        spec.SubjectPersistentId, spec.FramingMarginM);
                case "direction":
                    return CommandAim.Direction(spec.Azimuth, spec.Elevation, spec.FramingMarginM);
                default:
                    return null;
            }
        }

        /// <summary>The shared rig-then-sites chain resolver for a network: the live rig's site first, then each site key in turn; the first refusal is reported when none resolves.</summary>
        static AimResult TryResolveNetworkAim(uint flightId, IList<string> siteKeys, CommandCameraRig rig, CommandAim aim, out Orbit orbit)
        {
            orbit = null;
            // Starts as Unknown, meaning nothing reported yet. The rig's own site is tried first,
            // then each key in order. Only the first refusal other than Unknown is kept, so a
            // later site cannot hide why an earlier one failed. With no rig and no keys, or when
            // every site answers Unknown, the result is Refused.
            AimResult firstRefusal = AimResult.Unknown;
            if (rig != null)
            {
                firstRefusal = TryResolveAim(flightId, rig.Site.NodeName, rig, aim, out orbit);
                if (firstRefusal == AimResult.Ok) return firstRefusal;
            }
            for (int i = 0; i < siteKeys.Count; i++)
            {
                // orbit is overwritten by each attempt, so after a success it holds that site's
                // resolution.
                AimResult r = TryResolveAim(flightId, siteKeys[i], null, aim, out orbit);
                if (r == AimResult.Ok) return r;
                if (firstRefusal == AimResult.Unknown) firstRefusal = r;
            }
            return firstRefusal != AimResult.Unknown ? firstRefusal : AimResult.Refused;
        }

        static AimResult TryResolveAim(uint flightId, string siteKey, CommandCameraRig rig, CommandAim aim, out Orbit orbit)
        {
            orbit = null;
            // The margin must be finite and not negative; 0 is allowed.
            if (!Finite(aim.FramingMarginM) || aim.FramingMarginM < 0) return AimResult.BadNumber;
            // A craft subject must pass the subject check at the site before
            // any kind-specific validation; a craft aim without one refuses.
            uint subject = aim.SubjectPersistentId;
            if (aim.Kind == CommandAimKind.Vessel && subject == 0) return AimResult.UnknownCraft;
            // The subject check applies to every kind that carries a subject, such as an orbit or
            // positionAt aim with SubjectPersistentId set.
            if (subject != 0)
            {
                AimResult a = CommandCameraTargets.AimSubject(siteKey, rig?.Site, subject,
                    aim.Kind == CommandAimKind.Vessel, aim.AllowUncertain, aim.FramingMarginM, rig?.FovMax ?? 0);
                if (a != AimResult.Ok) return a;
            }
            switch (aim.Kind)
            {
                // Vessel and Direction return before the body lookup, so they need no body name.
                case CommandAimKind.Vessel:
                    return AimResult.Ok;
                case CommandAimKind.Direction:
                    // Azimuth may be any finite value. Elevation must lie within -90 to 90
                    // inclusive.
                    if (!Finite(aim.Azimuth) || !Finite(aim.Elevation)
                        || aim.Elevation < -90 || aim.Elevation > 90) return AimResult.BadNumber;
                    return AimResult.Ok;
                case CommandAimKind.PositionAt:
                    if (!Finite(aim.Ut) || !Finite(aim.BodyRelativePosition) || !Finite(aim.BodyRelativeVelocity))
                        return AimResult.BadNumber;
                    break;
                case CommandAimKind.Surface:
                    if (!Finite(aim.Latitude) || !Finite(aim.Longitude) || !Finite(aim.Altitude)) return AimResult.BadNumber;
                    break;
            }
            // Every remaining kind names a body; an unknown one refuses here.
            var body = FlightGlobals.GetBodyByName(aim.Body);
            if (body == null) return AimResult.UnknownBody;
            if (aim.Kind == CommandAimKind.PositionAt)
            {
                // A state vector must give a usable Kepler path around the body.
                Vector3d rp = aim.BodyRelativePosition, rv = aim.BodyRelativeVelocity;
                // This only validates the state vector; orbit stays null for PositionAt.
                if (!KeplerPath.TryFromState(new DVec3(rp.x, rp.y, rp.z), new DVec3(rv.x, rv.y, rv.z),
                    aim.Ut, body.gravParameter, out _))
                    return AimResult.BadNumber;
                return AimResult.Ok;
            }
            // Surface returns Ok here with orbit null; only the Orbit kind builds one.
            if (aim.Kind != CommandAimKind.Orbit) return AimResult.Ok;
            try
            {
                // A constructor failure becomes BadNumber with a warning. For creates, the logged
                // cam id is 0.
                orbit = new Orbit(aim.Inclination, aim.Eccentricity, aim.SemiMajorAxis,
                    aim.Lan, aim.ArgumentOfPeriapsis, aim.MeanAnomalyAtEpoch, aim.Epoch, body);
                return AimResult.Ok;
            }
            catch (Exception e)
            {
                Debug.LogWarning(string.Format("[Kerbcast][CMDCAM] cam={0} aim {1} rejected: {2}", flightId, aim, e.Message));
                return AimResult.BadNumber;
            }
        }

        /// <summary>Blank or unblank a command feed: the lock holder only.</summary>
        public static bool SetCommandBlank(uint flightId, string reason, string owner)
        {
            var authority = HeldBy(owner);
            if (authority == null || !IsCommandFeed(flightId)) return false;
            // A null or empty reason unblanks; any other text blanks the feed.
            authority.OrdersFor(flightId).Blank = string.IsNullOrEmpty(reason) ? null : reason;
            return true;
        }

        [Obsolete("Pass the lock holder's owner: SetCommandBlank(flightId, reason, owner)")]
        public static bool SetCommandBlank(uint flightId, string reason)
        {
            // The flag is static, so the warning appears once per process, while the call always
            // returns false.
            if (!_ownerlessBlankWarned)
            {
                _ownerlessBlankWarned = true;
                Debug.LogWarning("[Kerbcast][CMDCAM] SetCommandBlank without an owner is refused; call SetCommandBlank(flightId, reason, owner) as the lock holder");
            }
            return false;
        }
        static bool _ownerlessBlankWarned;

        static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
        static bool Finite(Vector3d v) => Finite(v.x) && Finite(v.y) && Finite(v.z);

        /// <summary>A command feed: a live command camera or a pending one.</summary>
        internal static bool IsCommandFeed(uint flightId)
        {
            var cam = Find(flightId);
            // A command feed is either a live camera with a command rig, or an id the provider
            // still has pending.
            if (cam is KerbcastCamera k && k.Rig is CommandCameraRig) return true;
            return KerbcastCore.Instance?.CommandProvider?.IsPending(flightId) ?? false;
        }

        internal static KerbcastCamera Find(uint flightId) => KerbcastApiImpl.Find(flightId);

        [Obsolete("Builds the obsolete KerbcastCameraView")]
        static KerbcastCameraView ToView(KerbcastCamera c)
        {
            Vector3 b = c.BoresightWorld;
            Vector3 p = c.PositionWorld;
            var v = c.Mount.Vessel;
            // The position is made relative to the vessel's centre of mass. With no vessel it
            // stays in world coordinates.
            if (v != null) p -= v.CoM;
            var part = c.Mount.OwningPart;
            // PartFlightId is 0 when the mount has no owning part.
            return new KerbcastCameraView
            {
                FlightId = c.FlightId,
                Kind = c.Rig is CommandCameraRig ? "command" : "part",
                PartFlightId = part != null ? part.flightID : 0,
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
                BoresightX = b.x,
                BoresightY = b.y,
                BoresightZ = b.z,
                PositionX = p.x,
                PositionY = p.y,
                PositionZ = p.z,
                TrackMode = c.GetTrackMode(),
                Part = part
            };
        }
    }
}
