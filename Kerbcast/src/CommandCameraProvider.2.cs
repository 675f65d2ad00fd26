/*
 * Each requested camera is kept as a Feed: an optional default station feed with no vantage, plus
 * created feeds that Create adds under a fresh wire id. Every Enumerate call moves each feed along
 * its own steps: it picks a subject selection once, resolves the site, waits a bounded time for
 * the source cameras, and then builds a KerbcastCamera with its mount and rig, applying any
 * pending aim. A failed site attempt reschedules itself on a one-second interval until a
 * thirty-second deadline, after which a created feed is dropped and removed from the list.
 * Destroy, the aim setters and RefreshSubject find feeds by FlightId and by their Created and
 * Built flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kerbcast.Api;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Kerbcast
{
    internal sealed class CommandCameraProvider : ICameraSourceProvider
    {
        private readonly KerbcastSettings _settings;
        private readonly string _ringDir;
        private readonly int _ringSlots;
        private readonly bool _spaceCenter;
        private readonly CommandAuthority _authority;

        /// <summary>
        /// The default feed, when present, is added first; ReresolveDefault relies on it being the
        /// only feed with no vantage.
        /// </summary>
        private readonly List<Feed> _feeds = new List<Feed>();
        /// <summary>
        /// The serial advances on every candidate Create tries, including rejected ones, so a
        /// serial is never reused by this provider.
        /// </summary>
        private int _nextSerial = 1;

        // One site re-resolve per this interval while retrying.
        private const float SiteRetryInterval = 1f;

        // Give up resolving a site after this long and leave the camera out.
        private const float SiteRetrySeconds = 30f;

        // How long to wait for KSP's cameras before building anyway.
        private const float CameraWaitSeconds = 15f;

        /// <summary>
        /// RetryPending says some feed still wants another Enumerate; RetryDue narrows that to
        /// feeds whose next attempt time has already come.
        /// </summary>
        public bool RetryPending => _feeds.Any(f => f.RetryPending);

        public bool RetryDue => _feeds.Any(f => f.RetryDue);

        // withDefault false leaves out the default station camera.
        public CommandCameraProvider(KerbcastSettings settings, string ringDir, int ringSlots, bool spaceCenter,
            CommandAuthority authority, bool withDefault = true)
        {
            _authority = authority;
            _settings = settings;
            _ringDir = ringDir;
            _ringSlots = ringSlots;
            _spaceCenter = spaceCenter;
            // The default feed starts with FlightId 0 and only takes its wire id from the site
            // node name once its site resolves.
            if (withDefault)
            {
                _feeds.Add(new Feed(this, vantage: null, name: null, token: null, flightId: 0));
            }
        }

        public uint Create(CommandVantage vantage, string name, CommandAim aim, Orbit aimOrbit, string token,
            IReadOnlyCollection<uint> taken, out string error)
        {
            // The vantage's own shape is checked first, so the world lookups below only see a
            // well-formed vantage.
            error = vantage == null ? "no vantage" : vantage.Invalid();
            if (error != null)
            {
                return 0;
            }
            // Surface and vessel vantages fail the call at once when their body or craft is
            // absent; launch-site and station vantages are only checked during resolution, where
            // they can retry and then drop.
            if (vantage.Kind == CommandVantageKind.Surface && FlightGlobals.GetBodyByName(vantage.Body) == null)
            {
                error = "no body named '" + vantage.Body + "'";
                return 0;
            }
            if (vantage.Kind == CommandVantageKind.Vessel && !CommandCameraSite.VantageExists(vantage.PersistentId))
            {
                error = string.Format("no craft with persistentId={0}", vantage.PersistentId);
                return 0;
            }
            uint flightId;
            // The loop skips ids listed in taken and ids already held by any feed. For example, if
            // serial 1 maps to a taken id, serial 2 is tried next, and _nextSerial ends at 3.
            do
            {
                flightId = CameraId.CommandCameraWireId(CameraId.CreatedCommandCameraKey(_nextSerial++));
            } while (taken.Contains(flightId) || _feeds.Any(f => f.FlightId == flightId));

            var feed = new Feed(this, vantage, name, token, flightId);
            // The aim is only stored as pending here; it reaches the rig when the camera is built.
            if (aim != null)
            {
                feed.SetAim(aim, aimOrbit);
            }
            _feeds.Add(feed);

            // The camera registers when the site resolves, which can be a few frames from now.
            Debug.Log("[Kerbcast][CMDCAM] command camera cam=" + flightId + " requested at " + vantage
                + (string.IsNullOrEmpty(name) ? "" : " name='" + name + "'")
                + (string.IsNullOrEmpty(token) ? "" : " token=" + token));
            // The id is returned before anything is built; IsPending and PendingSiteKey report
            // this feed until it builds, and a later drop removes it.
            return flightId;
        }

        public bool Destroy(uint flightId)
        {
            // Only created feeds match, so the default feed cannot be destroyed this way.
            int index = _feeds.FindIndex(f => f.Created && f.FlightId == flightId);
            if (index < 0)
            {
                return false;
            }
            _feeds.RemoveAt(index);
            Debug.Log("[Kerbcast][CMDCAM] command camera cam=" + flightId + " destroyed");
            return true;
        }

        public bool IsCreated(uint flightId)
        {
            return _feeds.Any(f => f.Created && f.FlightId == flightId);
        }

        // Re-resolves the default station's site and rebuilds the camera around it.
        public void ReresolveDefault(CommandAim aim, Orbit aimOrbit)
        {
            var feed = _feeds.FirstOrDefault(f => !f.Created);
            // Does nothing when the provider was made without the default feed.
            feed?.Reresolve(aim, aimOrbit);
        }

        public bool IsPending(uint flightId)
        {
            // False both for an unknown id and for a camera that has already been built.
            return _feeds.Any(f => f.Created && f.FlightId == flightId && !f.Built);
        }

        // The site key of a created camera not yet built, or null.
        public string PendingSiteKey(uint flightId)
        {
            return _feeds.FirstOrDefault(f => f.Created && f.FlightId == flightId && !f.Built)?.SiteKey;
        }

        public bool HasToken(string token)
        {
            // An empty token never matches, and feeds created without a token store "", so those
            // feeds can never be found by token.
            return !string.IsNullOrEmpty(token) && _feeds.Any(f => f.Token == token);
        }

        // Run just before the registry's doCameraSwitch, so a camera whose subject despawned mid-scene falls back that same frame.
        public void RefreshSubjects()
        {
            foreach (Feed feed in _feeds)
            {
                // A feed that has not been enumerated yet has no selection, and returns without
                // doing anything.
                feed.RefreshSubject();
            }
        }

        // Clears the aim of every camera not yet built.
        public void ClearPendingAims()
        {
            foreach (Feed feed in _feeds)
            {
                // Built feeds are skipped, because their aim has already been handed to the rig.
                // Clearing also re-chooses subject 0 on any feed whose selection had another
                // subject.
                if (!feed.Built)
                {
                    feed.SetAim(null, null);
                }
            }
        }

        /// <summary>
        /// Succeeds only for a created feed that is not yet built; any other id returns false and
        /// nothing changes.
        /// </summary>
        public bool SetPendingAim(uint flightId, CommandAim aim, Orbit orbit)
        {
            Feed feed = _feeds.FirstOrDefault(f => f.Created && f.FlightId == flightId && !f.Built);
            if (feed == null)
            {
                return false;
            }
            feed.SetAim(aim, orbit);
            return true;
        }

        public IEnumerable<ICamera> Enumerate(Vessel vessel, IReadOnlyCollection<uint> existingFlightIds)
        {
            var result = new List<ICamera>();
            // Iterating a copy lets dropped feeds be removed from _feeds during the same pass.
            foreach (Feed feed in _feeds.ToList())
            {
                // Each feed appends at most one camera, and only on the call where it builds.
                feed.Enumerate(vessel, existingFlightIds, result);
                if (feed.Dropped)
                {
                    _feeds.Remove(feed);
                }
            }
            return result;
        }

        // Vantage and surface sites use the top floor, launch sites the lowest; otherwise the floor follows the gated level.
        private Func<double> LensFovMin(CommandCameraSite site)
        {
            double top = _settings.CommandCameraFovMin;
            double middle = Math.Max(_settings.CommandCameraFovMinLevel2, top);
            double lowest = Math.Max(_settings.CommandCameraFovMinLevel1, middle);
            if (site.HasVantage || site.IsSurfacePoint)
            {
                return () => top;
            }
            if (site.IsLaunchSite)
            {
                return () => lowest;
            }
            // The gate and the level are read on each call of the returned function, so the floor
            // follows them after the camera is built.
            return () => CommandCameraTargets.Gated()
                ? CommandCameraMath.LensFovMin(CommandCameraTargets.NormLevel(), lowest, middle, top)
                : top;
        }

        // The site fields added to the camera's manifest.
        private static string ManifestFields(CommandCameraSite s, bool created, string token)
        {
            // Produces indented JSON members with no leading or trailing comma, ready to be
            // spliced into the manifest. Doubles use "R" with the invariant culture so they
            // round-trip and always use '.' as the decimal separator.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // site_key and station_node_name both carry NodeName, and station_name falls back to
            // NodeName when there is no display name.
            return
                "  \"site_key\": \"" + Esc(s.NodeName) + "\",\n" +
                "  \"site_kind\": \"" + SiteKindTag(s.Kind) + "\",\n" +
                string.Format("  \"vantage_persistent_id\": {0},\n", s.VantagePersistentId) +
                "  \"station_id\": \"" + Esc(CameraId.SiteHashKey(s.NodeName)) + "\",\n" +
                "  \"station_node_name\": \"" + Esc(s.NodeName) + "\",\n" +
                "  \"station_name\": \"" + Esc(string.IsNullOrEmpty(s.DisplayName) ? s.NodeName : s.DisplayName) + "\",\n" +
                "  \"station_body\": \"" + Esc(s.Body != null ? s.Body.bodyName : "") + "\",\n" +
                "  \"station_latitude\": " + s.Latitude.ToString("R", inv) + ",\n" +
                "  \"station_longitude\": " + s.Longitude.ToString("R", inv) + ",\n" +
                "  \"station_altitude\": " + s.Altitude.ToString("R", inv) +
                (created ? ",\n  \"command_created\": true" : "") +
                (created && !string.IsNullOrEmpty(token) ? ",\n  \"command_token\": \"" + Esc(token) + "\"" : "");
        }

        private static string SiteKindTag(Kerbcast.Api.SiteKind kind)
        {
            switch (kind)
            {
                case Kerbcast.Api.SiteKind.LaunchSite:
                    return "launchSite";
                case Kerbcast.Api.SiteKind.Surface:
                    return "surface";
                case Kerbcast.Api.SiteKind.Vessel:
                    return "vessel";
                // Every other site kind, including any not listed, is tagged "station".
                default:
                    return "station";
            }
        }

        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            var sb = new System.Text.StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.AppendFormat("\\u{0:X4}", (int)c);
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A build waits until each of these names finds at least one camera, or until
        /// CameraWaitSeconds runs out.
        /// </summary>
        private static readonly string[] SourceCameras = { "Camera 00", "Camera ScaledSpace", "GalaxyCamera" };

        /// <summary>
        /// Carries one camera request through its steps: selection setup, site resolution with
        /// retries, the camera wait, and the build; Dropped makes the provider remove it.
        /// </summary>
        private sealed class Feed
        {
            private readonly CommandCameraProvider _p;
            public readonly CommandVantage Vantage; // null = the default station
            public readonly string Name;
            public readonly string Token;
            /// <summary>
            /// Held until the build hands it to the rig, then cleared.
            /// </summary>
            private CommandAim _pendingAim;
            private Orbit _pendingOrbit;

            /// <summary>
            /// These four are created together on the first Enumerate, so RefreshSubject does
            /// nothing until then.
            /// </summary>
            private SubjectSelection _selection;
            private SubjectTrack _track;
            private TruthFixSource _known;
            private CommandCameraSite _site;
            private bool _resolveFailedLogged;

            /// <summary>
            /// The retry bookkeeping below is shared by the default and created resolve paths; a
            /// _cameraWaitStart of -1 means no camera wait has started yet.
            /// </summary>
            private int _siteAttempts;
            private float _siteFirstAttemptAt;
            private float _nextSiteAttemptAt;
            private float _cameraWaitStart = -1f;
            private bool _vantageLost; // a re-resolve after its vessel was gone, so a miss means lost, not missing

            public bool Created => Vantage != null;

            public string SiteKey => _site == null ? CommandCameraSite.KeyFor(Vantage) : _site.NodeName;

            private KerbcastSettings S => _p._settings;

            private string Label => Created ? "command camera cam=" + FlightId : "command camera";

            public uint FlightId { get; private set; }
            public bool Built { get; private set; }
            public bool Dropped { get; private set; }

            public bool RetryPending { get; private set; }

            /// <summary>
            /// Uses real time, so the interval keeps running whether or not the game is paused.
            /// </summary>
            public bool RetryDue => RetryPending && Time.realtimeSinceStartup >= _nextSiteAttemptAt;

            public Feed(CommandCameraProvider p, CommandVantage vantage, string name, string token, uint flightId)
            {
                _p = p;
                Vantage = vantage;
                Name = name;
                Token = token ?? "";
                FlightId = flightId;
                // A default feed starts with no retry pending, while a created one is made due at
                // once so its first Enumerate tries to resolve.
                if (Created)
                {
                    // resolve on the retry path, which logs the failure if it never resolves
                    RetryPending = true;
                    _nextSiteAttemptAt = Time.realtimeSinceStartup;
                }
            }

            public void SetAim(CommandAim aim, Orbit orbit)
            {
                _pendingAim = aim;
                _pendingOrbit = orbit;
                // A null aim maps to subject 0.
                uint id = aim?.SubjectPersistentId ?? 0;
                // Choose only on change.
                if (_selection != null && id != _selection.ChosenPersistentId)
                {
                    _selection.Choose(id);
                }
            }

            // Checks the pending aim's subject against the resolved site; only an aim that is set stands.
            private bool PendingAimStands(string siteKey)
            {
                uint id = _pendingAim.SubjectPersistentId;
                // An aim without a subject has nothing to check against the site.
                if (id == 0)
                {
                    return true;
                }
                // Only a vessel-kind aim passes true for the vessel flag; the aim's own
                // uncertainty and margin settings, and the widest FOV setting, go along with it.
                AimResult result = CommandCameraTargets.AimSubject(siteKey, _site, id, _pendingAim.Kind == CommandAimKind.Vessel,
                    _pendingAim.AllowUncertain, _pendingAim.FramingMarginM, S.CommandCameraFovMax);
                // Any result other than Set discards the whole aim, not just its subject.
                if (result == AimResult.Set)
                {
                    return true;
                }
                Debug.LogWarning("[Kerbcast][CMDCAM] " + Label + ": aim " + _pendingAim + " dropped once its site resolved ("
                    + result + "); the camera starts at its default");
                return false;
            }

            // locked flips once the authority registers, after the camera (and selection) already exist.
            public void RefreshSubject()
            {
                if (_selection == null)
                {
                    return;
                }
                // The lock is updated first, then the fix source is told, and only then is the
                // selection refreshed, so the refresh sees the current lock.
                _selection.Locked = _p._authority.Registered;
                _known.LockChanged();
                _selection.Refresh();
            }

            public void Reresolve(CommandAim aim, Orbit orbit)
            {
                // Clearing the site and Built makes the next Enumerate resolve and build again
                // from scratch.
                _site = null;
                Built = false;
                _siteAttempts = 0;
                _resolveFailedLogged = false;
                _cameraWaitStart = -1f;
                // This makes ResolveDefault stop retrying a missing vantage vessel and fall back
                // at once.
                _vantageLost = true;
                SetAim(aim, orbit);
                RetryPending = true;
                // Resolve to the new site this frame rather than waiting out the retry interval.
                _nextSiteAttemptAt = Time.realtimeSinceStartup;
            }

            private void Retry(float now)
            {
                RetryPending = true;
                // The next attempt comes one interval after now, not one interval after the
                // previous due time.
                _nextSiteAttemptAt = now + SiteRetryInterval;
            }

            public void Enumerate(Vessel vessel, IReadOnlyCollection<uint> existingFlightIds, List<ICamera> result)
            {
                if (_selection == null)
                {
                    // At the space center there is no vessel orbit, so only chosen mode has anything to follow.
                    bool chosen = _p._spaceCenter || (!Created && S.CommandCameraAnchor == "vessel"
                        && S.CommandCameraTargetName.Length > 0);
                    _selection = chosen
                        ? SubjectSelection.Chosen(S.CommandCameraTargetName, Debug.Log)
                        : SubjectSelection.ActiveVessel(Debug.Log);
                    _track = new SubjectTrack();
                    WorldModelStore store = _p._authority.WorldModel;
                    _selection.Locked = _p._authority.Registered;
                    // Governed is read through the callback each time, not captured once.
                    _known = new TruthFixSource(_selection, _track, () => !store.Governed);
                    // An aim's subject is chosen before the site resolves.
                    uint aimed = _pendingAim?.SubjectPersistentId ?? 0;
                    if (aimed != 0)
                    {
                        _selection.Choose(aimed);
                    }
                }
                // Resolve the site first; a failed attempt schedules its own retry.
                if (_site == null && !(Created ? ResolveCreated(vessel) : ResolveDefault(vessel)))
                {
                    return;
                }

                // A default feed's id comes from the site node name, so a re-resolve to a
                // different site gives it a different id.
                uint flightId = Created ? FlightId : CameraId.CommandCameraWireId(_site.NodeName);
                FlightId = flightId;
                // An id already in the registry builds nothing and leaves Built false; after a
                // re-resolve to a site with the same id this return is taken.
                if (existingFlightIds.Contains(flightId))
                {
                    return;
                }

                // Wait for the KSP cameras before building.
                var missingSources = SourceCameras.Where(n => KerbcastCamera.FindKspCamerasByName(n).Count == 0).ToList();
                if (missingSources.Count > 0)
                {
                    float now = Time.realtimeSinceStartup;
                    // The wait clock starts once and is logged once, not on every retry.
                    if (_cameraWaitStart < 0)
                    {
                        _cameraWaitStart = now;
                        Debug.Log("[Kerbcast][CMDCAM] waiting for KSP camera(s) " + string.Join(", ", missingSources)
                            + " before building the " + Label);
                    }
                    // Waiting retries each interval until 15 seconds pass. For example, if the
                    // wait started at t=10 and cameras are still missing at t=25.2, the build goes
                    // ahead with a warning.
                    if (now - _cameraWaitStart < CameraWaitSeconds)
                    {
                        Retry(now);
                        return;
                    }
                    Debug.LogWarning(string.Format("[Kerbcast][CMDCAM] KSP camera(s) {0} still missing after {1:F0}s; building anyway",
                        string.Join(", ", missingSources), CameraWaitSeconds));
                }
                else if (_cameraWaitStart >= 0)
                {
                    Debug.Log(string.Format("[Kerbcast][CMDCAM] KSP cameras present after {0:F1}s", Time.realtimeSinceStartup - _cameraWaitStart));
                }

                // Cleared before the build; a build that throws leaves the feed neither built nor
                // pending, and the next Enumerate reaches the build again because the site is
                // still set.
                RetryPending = false;

                // Only created feeds get a feed name; the default feed passes null.
                string feedName = Created
                    ? CommandCameraNaming.FeedName(Name, Vantage.Kind, _site.NodeName, _site.DisplayName, _site.Body?.bodyName)
                    : null;

                // Declared outside the try so the catch can destroy its anchor.
                CommandCameraMount mount = null;
                try
                {
                    mount = new CommandCameraMount(_site, flightId, (float)S.CommandCameraFovMax, feedName);
                    var camera = new KerbcastCamera(
                        mount, flightId, _p._ringDir, _p._ringSlots,
                        S.Width, S.Height, S.Width, S.Height,
                        CameraLayers.All, skyRen: false, atmoFx: AtmoFxLayers.None,
                        cameraRole: "command", extraManifestFields: ManifestFields(_site, Created, Token));
                    // If wiring the rig fails, the camera is disposed and the error rethrown, so
                    // the outer catch also destroys the anchor and nothing is added.
                    try
                    {
                        var drawn = new DrawnSubject(_selection, _track, camera.Picture);
                        _known.MeasureWith(drawn);
                        WorldModelStore store = _p._authority.WorldModel;
                        // The provider fix source reads mount.Site through a lambda each time, so
                        // it sees the mount's site as it is now.
                        FeedFixSource fix = new FeedFixSource(
                            _known, new ProviderFixSource(store, _p._authority.Sites, () => mount.Site, _selection, flightId),
                            store);
                        var rig = new CommandCameraRig(camera, mount, _selection, fix, drawn, _p._authority,
                            S.CommandCameraFrameFraction, _p.LensFovMin(_site), S.CommandCameraFovMax,
                            S.CommandCameraTargetMarker, S.CommandCameraTargetModel, S.CommandCameraDebugUtStripe);
                        camera.Rig = rig;
                        // The aim is checked against the site only while the store is governed; if
                        // it fails, clearing it also re-chooses subject 0.
                        if (_pendingAim != null && store.Governed && !PendingAimStands(_site.NodeName))
                        {
                            SetAim(null, null);
                        }
                        if (_pendingAim != null)
                        {
                            rig.SetAim(_pendingAim, _pendingOrbit);
                        }
                        // Cleared once handed over, so a later build does not apply the same aim
                        // again.
                        _pendingAim = null;
                        _pendingOrbit = null;
                    }
                    catch
                    {
                        camera.Dispose();
                        throw;
                    }
                    // The camera is added and marked built only after all wiring has succeeded.
                    result.Add(camera);
                    Built = true;
                    Debug.Log(Created
                        ? "[Kerbcast][CMDCAM] command camera cam=" + flightId + " created at " + Vantage + " as '"
                          + feedName + "' (" + _site + ")"
                        : "[Kerbcast][CMDCAM] command camera cam=" + flightId + " created for site " + _site.NodeName);
                }
                catch (Exception e)
                {
                    mount?.DestroyAnchor();
                    Debug.LogWarning("[Kerbcast][CMDCAM] command camera cam=" + flightId + " not created: " + e);
                }
            }

            // A stock scene (tracking station, alternate map view) builds the home PQS only while its camera is near the home body.
            private static bool HomeSurroundingsUnbuilt()
            {
                CelestialBody home = FlightGlobals.GetHomeBody();
                // A missing home body or a missing PQS controller counts as built, which returns
                // false.
                return home != null && home.pqsController != null && !home.pqsController.isActive;
            }

            private bool ResolveDefault(Vessel vessel)
            {
                // Only the vessel anchor looks up a named vantage vessel; on failure it goes to
                // the home station, never to the launch-site branch.
                if (S.CommandCameraAnchor == "vessel")
                {
                    float now = Time.realtimeSinceStartup;
                    if (_siteAttempts == 0)
                    {
                        _siteFirstAttemptAt = now;
                    }
                    _siteAttempts++;

                    _site = CommandCameraSite.ResolveVessel(S.CommandCameraVantageName);
                    if (_site != null)
                    {
                        RetryPending = false;
                        Debug.Log("[Kerbcast][CMDCAM] vantage vessel resolved: " + _site);
                        if (_site.Vantage.loaded)
                        {
                            Debug.LogWarning("[Kerbcast][CMDCAM] vantage vessel is loaded, so the camera sits inside its parts; keep it unloaded"
                                + " (over 2.5 km from the active vessel)");
                        }
                    }
                    else
                    {
                        // A vessel can be away from the map when the scene first enumerates, so keep trying until it is findable.
                        if (!_vantageLost && now - _siteFirstAttemptAt < SiteRetrySeconds)
                        {
                            // Only the first miss warns, so a 30-second wait logs a single line.
                            if (_siteAttempts == 1)
                            {
                                Debug.LogWarning(string.Format(
                                    "[Kerbcast][CMDCAM] vantage vessel '{0}' not found; retrying every {1:F0}s for up to {2:F0}s",
                                    S.CommandCameraVantageName, SiteRetryInterval, SiteRetrySeconds));
                            }
                            Retry(now);
                            return false;
                        }
                        // Past the deadline, or after a re-resolve, retrying stops and the home
                        // station below is used.
                        RetryPending = false;
                        Debug.LogWarning("[Kerbcast][CMDCAM] vantage vessel '" + S.CommandCameraVantageName + "' "
                            + (_vantageLost ? "gone" : "still not found") + "; using the home station");
                    }
                }
                if (_site == null)
                {
                    if (S.CommandCameraAnchor == "launchsite")
                    {
                        // At the space center use the track's latched site instead of the active vessel.
                        string launchedFrom = _p._spaceCenter ? _track.LaunchedFrom : (FlightGlobals.ActiveVessel ?? vessel)?.launchedFrom;
                        float now = Time.realtimeSinceStartup;
                        if (_siteAttempts == 0)
                        {
                            _siteFirstAttemptAt = now;
                        }
                        _siteAttempts++;

                        string awaiting;
                        _site = CommandCameraSite.ResolveLaunchSite(launchedFrom,
                            S.CommandCameraPadDistance, S.CommandCameraPadBearing, S.CommandCameraPadHeight, out awaiting, latch: true);
                        if (_site != null)
                        {
                            RetryPending = false;
                            Debug.Log("[Kerbcast][CMDCAM] launch site resolved: " + _site
                                + " distance=" + S.CommandCameraPadDistance.ToString("F0")
                                + " bearing=" + S.CommandCameraPadBearing.ToString("F0")
                                + " height=" + S.CommandCameraPadHeight.ToString("F1")
                                + (_siteAttempts > 1 ? string.Format(" after {0} attempts ({1:F1}s)",
                                    _siteAttempts, now - _siteFirstAttemptAt) : ""));
                        }
                        else
                        {
                            // A null awaiting means there is no site to wait for, so it falls to
                            // the home station at once instead of retrying.
                            if (awaiting != null && now - _siteFirstAttemptAt < SiteRetrySeconds)
                            {
                                if (_siteAttempts == 1)
                                {
                                    // Only a debug line while the home surroundings are unbuilt.
                                    string message = string.Format(
                                        "[Kerbcast][CMDCAM] launch site unresolved: {0}; retrying every {1:F0}s for up to {2:F0}s",
                                        awaiting, SiteRetryInterval, SiteRetrySeconds);
                                    if (HomeSurroundingsUnbuilt())
                                    {
                                        Debug.Log(message);
                                    }
                                    else
                                    {
                                        Debug.LogWarning(message);
                                    }
                                }
                                Retry(now);
                                return false;
                            }
                            RetryPending = false;
                            // When the home surroundings are unbuilt the launch site may simply
                            // not be placed yet, so this is logged at debug level rather than as a
                            // warning.
                            bool siteMayExist = awaiting != null && HomeSurroundingsUnbuilt();
                            string message2 = awaiting != null
                                ? string.Format("[Kerbcast][CMDCAM] launch site still unresolved after {0} attempts ({1:F1}s): {2}; using the home station",
                                    _siteAttempts, now - _siteFirstAttemptAt, awaiting)
                                : "[Kerbcast][CMDCAM] no launch site found; using the home station";
                            if (siteMayExist)
                            {
                                Debug.Log(message2 + " (the scene is far from the launch site, so stock has not placed it)");
                            }
                            else
                            {
                                Debug.LogWarning(message2);
                            }
                        }
                    }

                    if (_site == null)
                    {
                        // The home station is the last fallback.
                        _site = CommandCameraSite.ResolveHome(S.CommandCameraAltitudeOffset);
                        if (_site == null)
                        {
                            // If it fails, no retry is scheduled; each later Enumerate tries
                            // again, and only the first failure is logged.
                            if (!_resolveFailedLogged)
                            {
                                Debug.LogWarning("[Kerbcast][CMDCAM] no home station or home body found; command camera not created");
                            }
                            _resolveFailedLogged = true;
                            return false;
                        }
                        Debug.Log("[Kerbcast][CMDCAM] home station resolved: " + _site);
                    }
                }
                return true;
            }

            private bool ResolveCreated(Vessel vessel)
            {
                // Attempts and the first-attempt time are counted across calls, so the deadline
                // measures from the first try, not the latest one.
                float now = Time.realtimeSinceStartup;
                if (_siteAttempts == 0)
                {
                    _siteFirstAttemptAt = now;
                }
                _siteAttempts++;

                CommandVantage v = Vantage;
                string why = null;
                switch (v.Kind)
                {
                    case CommandVantageKind.LaunchSite:
                        // Only the unnamed variant latches the launch site.
                        bool explicitSite = v.Name.Length > 0;
                        string launchedFrom = explicitSite
                            ? v.Name
                            : (_p._spaceCenter ? _track.LaunchedFrom : (FlightGlobals.ActiveVessel ?? vessel)?.launchedFrom);
                        _site = CommandCameraSite.ResolveLaunchSite(launchedFrom, v.Distance, v.Bearing, v.Height,
                            out why, latch: !explicitSite);
                        // A null site with no reason to wait means retrying cannot help, so the
                        // feed is dropped at once.
                        if (_site == null && why == null)
                        {
                            return Drop(explicitSite ? "no launch site named '" + v.Name + "'" : "no launch site found");
                        }
                        break;
                    case CommandVantageKind.Station:
                        _site = CommandCameraSite.ResolveStation(v.Name, v.Height);
                        if (_site == null)
                        {
                            // A station that is not placed yet is retried rather than dropped.
                            why = "no ground station '" + v.Name + "' placed yet";
                        }
                        break;
                    case CommandVantageKind.Surface:
                        CelestialBody body = FlightGlobals.GetBodyByName(v.Body);
                        if (body == null)
                        {
                            // A body that has gone missing since Create drops the feed without
                            // retrying.
                            return Drop("no body named '" + v.Body + "'");
                        }
                        _site = CommandCameraSite.ResolveSurface(body, v.Latitude, v.Longitude, v.Height);
                        break;
                    case CommandVantageKind.Vessel:
                        _site = CommandCameraSite.ResolveVessel(v.PersistentId);
                        if (_site == null)
                        {
                            why = string.Format("no craft with persistentId={0}", v.PersistentId);
                        }
                        break;
                }

                if (_site != null)
                {
                    RetryPending = false;
                    Debug.Log("[Kerbcast][CMDCAM] " + Label + " site resolved: " + _site
                        + (_siteAttempts > 1 ? string.Format(" after {0} attempts ({1:F1}s)", _siteAttempts, now - _siteFirstAttemptAt) : ""));
                    // Only vessel vantages can be loaded; a loaded vantage puts the camera inside
                    // the craft's parts.
                    if (_site.HasVantage && _site.Vantage.loaded)
                    {
                        Debug.LogWarning("[Kerbcast][CMDCAM] " + Label + ": vantage vessel is loaded, so the camera sits inside its parts; keep it unloaded"
                            + " (over 2.5 km from the active vessel)");
                    }
                    return true;
                }

                // After 30 seconds the feed drops with the last reason; for example, a first
                // attempt at t=100 and another at t=130.2 ends the feed here.
                if (now - _siteFirstAttemptAt >= SiteRetrySeconds)
                {
                    return Drop(string.Format("{0} after {1:F0}s", why, SiteRetrySeconds));
                }
                // Warns only on the first miss; later misses just reschedule.
                if (_siteAttempts == 1)
                {
                    Debug.LogWarning(string.Format("[Kerbcast][CMDCAM] {0} at {1}: {2}; retrying every {3:F0}s for up to {4:F0}s",
                        Label, v, why, SiteRetryInterval, SiteRetrySeconds));
                }
                Retry(now);
                return false;
            }

            /// <summary>
            /// Dropped makes the provider remove this feed after the current Enumerate call;
            /// returning false stops that call.
            /// </summary>
            private bool Drop(string why)
            {
                RetryPending = false;
                Dropped = true;
                Debug.LogWarning("[Kerbcast][CMDCAM] " + Label + " at " + Vantage + " not created: " + why);
                return false;
            }
        }
    }
}
