using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using Kerbcast.Api;

namespace Kerbcast
{
    /// <summary>
    /// The command cameras: ground-fixed or vantage camera stations written into the same
    /// ring-buffer writer the vessel cameras use. There is a default camera resolved from the
    /// configured anchor, plus cameras and networks created on request, each resolved on a
    /// later frame and built once its site and the stock KSP cameras exist.
    /// </summary>
    internal sealed class CommandCameraProvider : ICameraSourceProvider
    {
        /// <summary>
        /// The settle window allows about SiteRetrySeconds / SiteRetryInterval = 30 probes, one per
        /// second.
        /// </summary>
        private const float SiteRetryInterval = 1f;
        private const float SiteRetrySeconds = 30f;
        private const float CameraWaitSeconds = 15f;

        public bool RetryPending => _feeds.Any(f => f.RetryPending);
        public bool RetryDue => _feeds.Any(f => f.RetryDue);

        private readonly KerbcastSettings _settings;
        private readonly string _ringDir;
        private readonly int _ringSlots;
        private readonly bool _spaceCenter;
        private readonly CommandAuthority _authority;
        private readonly List<Feed> _feeds = new List<Feed>();
        private int _nextSerial = 1;

        public CommandCameraProvider(KerbcastSettings settings, string ringDir, int ringSlots,
                                     bool spaceCenter, CommandAuthority authority, bool withDefault = true)
        {
            _authority = authority;
            _settings = settings;
            _ringDir = ringDir;
            _ringSlots = ringSlots;
            _spaceCenter = spaceCenter;
            // The default feed has no vantage and no network, so it is not Created. It starts with
            // no retry pending and flight id 0.
            if (withDefault) _feeds.Add(new Feed(this, null, null, null, 0u, null, default(NetworkTuning)));
        }

        // --- created cameras (the command_create lane) ---

        /// <summary>Adds a camera at a vantage under a freshly minted flight id, kept clear of
        /// `taken` and of every feed this provider holds. The site resolves on a later frame,
        /// retrying within a settle window; a vantage that cannot resolve in the window is
        /// dropped with a log, and the id simply is not served any more. `aim` is parked until
        /// the site resolves. Returns 0 with `error` filled when the vantage itself is invalid;
        /// otherwise the id.</summary>
        public uint Create(CommandVantage vantage, string name, CommandAim aim, Orbit aimOrbit,
                           string token, IReadOnlyCollection<uint> taken, out string error)
        {
            error = vantage == null ? "no vantage" : vantage.Invalid();
            if (error != null) return 0;
            if (vantage.Kind == CommandVantageKind.Surface
                && FlightGlobals.GetBodyByName(vantage.Body) == null)
            {
                error = $"no body named '{vantage.Body}'";
                return 0;
            }
            // A craft that does not exist at all is refused here. A later miss while resolving
            // counts as pending and is retried.
            if (vantage.Kind == CommandVantageKind.Vessel && !CommandCameraSite.VantageExists(vantage.PersistentId))
            {
                error = $"no craft with persistentId={vantage.PersistentId}";
                return 0;
            }
            uint flightId = NextFlightId(taken);
            var feed = new Feed(this, vantage, name, token, flightId);
            if (aim != null) feed.SetAim(aim, aimOrbit);
            _feeds.Add(feed);
            UnityEngine.Debug.Log($"[Kerbcast][CMDCAM] command camera cam={flightId} requested at {vantage}" +
                                  (string.IsNullOrEmpty(name) ? "" : $" name='{name}'") +
                                  (string.IsNullOrEmpty(token) ? "" : $" token={token}"));
            return flightId;
        }

        /// <summary>Adds a network camera: one flight id over an ordered list of vantages. A saved
        /// network goes through CreateSavedNetwork. Returns 0 with `error` filled when the
        /// network itself is invalid. `owner` is the command_id that created it, when a plugin
        /// did.</summary>
        public uint CreateNetwork(IList<NetworkVantageSpec> vantages, string name, NetworkTuning tuning,
                                  CommandAim aim, Orbit aimOrbit, IReadOnlyCollection<uint> taken,
                                  out string error, string owner = null)
        {
            error = NetworkInvalid(vantages, tuning);
            if (error != null) return 0;
            uint flightId = NextFlightId(taken);
            var feed = new Feed(this, null, name, "", flightId,
                                new List<NetworkVantageSpec>(vantages), tuning) { Owner = owner ?? "" };
            if (aim != null) feed.SetAim(aim, aimOrbit);
            _feeds.Add(feed);
            UnityEngine.Debug.Log($"[Kerbcast][CMDCAM] network camera cam={flightId} requested over {vantages.Count} vantage(s)" +
                                  (string.IsNullOrEmpty(name) ? "" : $" name='{name}'"));
            return flightId;
        }

        /// <summary>Restores a saved network at its saved flight id instead of minting a new one.
        /// Refuses with `error` when the network is invalid or the id is already taken or held
        /// by another feed. `shownFov` becomes the rig's starting zoom.</summary>
        public uint CreateSavedNetwork(uint flightId, IList<NetworkVantageSpec> vantages, string name,
                                       NetworkTuning tuning, CommandAim aim, IReadOnlyCollection<uint> taken,
                                       out string error, Orbit aimOrbit = null, double shownFov = double.NaN)
        {
            error = NetworkInvalid(vantages, tuning);
            // The id is checked against both the caller's served ids and every feed here,
            // including pending ones, because a saved id is reused rather than minted.
            if (error == null && (taken.Contains(flightId) || _feeds.Any(f => f.FlightId == flightId)))
                error = $"cam={flightId} is already in use";
            if (error != null) return 0;
            var feed = new Feed(this, null, name, "", flightId,
                                new List<NetworkVantageSpec>(vantages), tuning);
            if (aim != null) feed.SetAim(aim, aimOrbit);
            // SetAim always resets PendingShownFov to NaN, so the saved zoom must be written after
            // the aim is parked. Swapping these two lines would lose the restored zoom.
            feed.PendingShownFov = shownFov;
            _feeds.Add(feed);
            UnityEngine.Debug.Log($"[Kerbcast][CMDCAM] saved network camera cam={flightId} requested over {vantages.Count} vantage(s) name='{name}'");
            return flightId;
        }

        /// <summary>Snapshot of every network camera with an owner, for the network_list query;
        /// into is cleared first so the caller's buffer is reused.</summary>
        public void HostNetworks(List<HostNetwork> into)
        {
            into.Clear();
            // Saved networks have a null Owner and are left out. The vantage list is the feed's
            // own list, not a copy.
            foreach (var f in _feeds)
                if (f.IsNetwork && f.Owner != null)
                    into.Add(new HostNetwork { FlightId = f.FlightId, Name = f.Name, Owner = f.Owner,
                                               Vantages = f.NetworkSpecs, Tuning = f.Tuning });
        }

        public bool SetNetworkVantages(uint flightId, IList<NetworkVantageSpec> vantages,
                                       NetworkTuning? tuning, out string error)
        {
            var feed = _feeds.FirstOrDefault(f => f.IsNetwork && f.FlightId == flightId);
            error = feed == null ? "not a network camera" : NetworkInvalid(vantages, tuning ?? feed.Tuning);
            if (error != null) return false;
            // The list is copied so later edits by the caller do not reach the feed. A null tuning
            // keeps the feed's current tuning.
            feed.SetVantages(new List<NetworkVantageSpec>(vantages), tuning ?? feed.Tuning);
            return true;
        }

        /// <summary>True for a network camera, owned or not.</summary>
        public bool IsNetwork(uint flightId) => _feeds.Any(f => f.IsNetwork && f.FlightId == flightId);

        /// <summary>The node names a network is over right now, resolved or not; null when the id
        /// is not a network camera.</summary>
        public List<string> NetworkSiteKeys(uint flightId)
            => _feeds.FirstOrDefault(f => f.IsNetwork && f.FlightId == flightId)?.NetworkSiteKeys();

        /// <summary>The reason a network spec set is invalid, or null when it is fine. Cheap
        /// field checks only, so plugins can validate before committing a slot.</summary>
        internal static string NetworkInvalid(IList<NetworkVantageSpec> vantages, NetworkTuning tuning)
        {
            if (vantages == null || vantages.Count == 0) return "a network needs at least one vantage";
            // A network may have from 1 to 64 vantages.
            if (vantages.Count > NetworkMath.MaxVantages)
                return $"a network takes at most {NetworkMath.MaxVantages} vantages";
            if (!tuning.Valid) return "hold times and margin must be finite, 0 or more";
            for (int i = 0; i < vantages.Count; i++)
            {
                var v = vantages[i]?.Vantage;
                string why = v == null ? "no vantage" : v.Invalid();
                if (why != null) return $"vantage {i}: {why}";
                // Only surface vantages are checked against a body here. A missing craft or
                // station is left for resolution to retry.
                if (v.Kind == CommandVantageKind.Surface && FlightGlobals.GetBodyByName(v.Body) == null)
                    return $"vantage {i}: no body named '{v.Body}'";
            }
            return null;
        }

        private uint NextFlightId(IReadOnlyCollection<uint> taken)
        {
            uint flightId;
            // The serial moves on at every try, so a colliding id is skipped and a serial is never
            // handed out twice, even after Destroy.
            do { flightId = CameraId.CommandCameraWireId(CameraId.CreatedCommandCameraKey(_nextSerial++)); }
            while (taken.Contains(flightId) || _feeds.Any(f => f.FlightId == flightId));
            return flightId;
        }

        /// <summary>Destroys a created command camera: its flight id is gone and serving ends at once.
        /// False when no created camera holds the id — destroying an unknown id is a no-op.</summary>
        public bool Destroy(uint flightId)
        {
            // Only created cameras match, so the default feed can never be destroyed.
            int i = _feeds.FindIndex(f => f.Created && f.FlightId == flightId);
            if (i < 0) return false;
            // A network that never built is disposed here. Once built, it has been attached to the
            // rig through AttachNetwork, so Forget leaves it alone.
            _feeds[i].Forget();
            _feeds.RemoveAt(i);
            UnityEngine.Debug.Log($"[Kerbcast][CMDCAM] command camera cam={flightId} destroyed");
            return true;
        }

        /// <summary>True when flightId is a command camera this provider created, built or still pending.</summary>
        public bool IsCreated(uint flightId) => _feeds.Any(f => f.Created && f.FlightId == flightId);

        /// <summary>True for a network camera with an owner, the class command_network_update
        /// moves; the default camera and command_create singles are never that class.</summary>
        public bool IsHostNetwork(uint flightId) =>
            _feeds.Any(f => f.IsNetwork && f.Owner != null && f.FlightId == flightId);

        /// <summary>True when flightId is a network owned by someone caller may not change it for,
        /// for the owner-auth refusals.</summary>
        public bool OwnedByOther(uint flightId, string caller)
            => _feeds.Any(f => f.IsNetwork && f.Owner != null && f.FlightId == flightId
                               && !NetworkMath.MayChangeHostNetwork(f.Owner, caller));

        public void ReresolveDefault(CommandAim aim, Orbit aimOrbit)
        {
            // The default feed is the only one that is not Created. Without it nothing is
            // re-resolved.
            var def = _feeds.FirstOrDefault(f => !f.Created);
            def?.Reresolve(aim, aimOrbit);
        }

        /// <summary>True while a created command camera has not been built yet.</summary>
        public bool IsPending(uint flightId)
            => _feeds.Any(f => f.Created && f.FlightId == flightId && !f.Built);

        /// <summary>The site key of a created, still-pending command camera, or null when that
        /// id is not pending (built, default, or unknown).</summary>
        public string PendingSiteKey(uint flightId)
            => _feeds.FirstOrDefault(f => f.Created && f.FlightId == flightId && !f.Built)?.SiteKey;

        /// <summary>True when token was already used for a created command camera.</summary>
        public bool HasToken(string token)
            => !string.IsNullOrEmpty(token) && _feeds.Any(f => f.Token == token);

        /// <summary>Re-applies the authority lock to every feed's subject selection and refreshes it.</summary>
        public void RefreshSubjects()
        {
            foreach (var f in _feeds) f.RefreshSubject();
        }

        /// <summary>Drops the parked aim of every command camera that has not built yet, so the
        /// next build starts them at their defaults.</summary>
        public void ClearPendingAims()
        {
            foreach (var f in _feeds) if (!f.Built) f.SetAim(null, null); // aim null clears the pending orbit
        }

        /// <summary>The parked aim on a still-pending created command camera, or null when the id
        /// is not pending. Shown carries the parked starting zoom (NaN otherwise); once the
        /// device is built the rig is the only place the aim lives.</summary>
        public LiveAim PendingLiveAim(uint flightId)
        {
            var f = _feeds.FirstOrDefault(x => x.Created && x.FlightId == flightId && !x.Built);
            return f == null ? null : new LiveAim { Aim = f.PendingAim, Orbit = f.PendingOrbit, Shown = f.PendingShownFov };
        }

        /// <summary>Replaces the aim on a created camera that has not built yet: the resting set
        /// the device picks up when it builds. False when the id is not created and pending.</summary>
        public bool SetPendingAim(uint flightId, CommandAim aim, Orbit orbit = null)
        {
            var f = _feeds.FirstOrDefault(x => x.Created && x.FlightId == flightId && !x.Built);
            if (f == null) return false;
            f.SetAim(aim, orbit);
            return true;
        }

        public IEnumerable<ICamera> Enumerate(Vessel vessel, IReadOnlyCollection<uint> existingFlightIds)
        {
            var cams = new List<ICamera>();
            // The loop runs over a copy, so dropped feeds can be removed from _feeds while it
            // runs.
            foreach (var f in _feeds.ToList())
            {
                f.Enumerate(vessel, existingFlightIds, cams);
                // A feed that drops while resolving is removed in the same pass, and its id is no
                // longer served.
                if (f.Dropped) { f.Forget(); _feeds.Remove(f); }
            }
            return cams;
        }

        /// <summary>Resolves a created camera's vantage to a site. `pending` names a wait that may
        /// still clear; `fatal` names a vantage that can never resolve.</summary>
        internal static CommandCameraSite ResolveVantage(CommandVantage v, string launchedFrom, out string pending, out string fatal)
        {
            pending = null;
            fatal = null;
            CommandCameraSite site = null;
            switch (v.Kind)
            {
                case CommandVantageKind.LaunchSite:
                    bool named = v.Name.Length > 0;
                    site = CommandCameraSite.ResolveLaunchSite(launchedFrom, v.Distance, v.Bearing, v.Height, out pending, !named);
                    // With no site and no pending reason, the launch site can never resolve, so
                    // the vantage is fatal.
                    if (site == null && pending == null)
                        fatal = named ? $"no launch site named '{v.Name}'" : "no launch site found";
                    break;
                case CommandVantageKind.Station:
                    site = CommandCameraSite.ResolveStation(v.Name, v.Height);
                    // A missing station is always pending, never fatal, since it may still be
                    // placed within the settle window.
                    if (site == null) pending = $"no ground station '{v.Name}' placed yet";
                    break;
                case CommandVantageKind.Surface:
                    var body = FlightGlobals.GetBodyByName(v.Body);
                    if (body == null) fatal = $"no body named '{v.Body}'";
                    else site = CommandCameraSite.ResolveSurface(body, v.Latitude, v.Longitude, v.Height);
                    break;
                case CommandVantageKind.Vessel:
                    site = CommandCameraSite.ResolveVessel(v.PersistentId);
                    if (site == null) pending = $"no craft with persistentId={v.PersistentId}";
                    break;
            }
            return site;
        }

        private CommandCameraNetwork NewNetwork(uint flightId, string name, List<NetworkVantageSpec> specs, NetworkTuning tuning,
                                                SubjectSelection selection, IFixSource truth, Func<CommandVantage, string> launchedFrom)
        {
            var wiring = new NetworkWiring
            {
                FlightId = flightId,
                Selection = selection,
                Truth = truth,
                Authority = _authority,
                LaunchedFrom = launchedFrom,
                FovMin = LensFovMin,
                Lens = LensOptics,
                ScoreKnobs = LensKnobs,
                DaylightStops = () => _settings.NetworkDaylightStops,
                TerrainSamples = 48,
            };
            return new CommandCameraNetwork(wiring, name, specs, tuning);
        }

        /// <summary>
        /// This returns a closure rather than a value, so the minimum is worked out again on each
        /// call and follows tracking upgrades and research.
        /// </summary>
        private Func<double> LensFovMin(CommandCameraSite site) => () => FovMinAt(site);

        internal int FrameRows => _settings.Height;

        /// <summary>The narrowest field of view the site's lens allows right now.</summary>
        private double FovMinAt(CommandCameraSite site, bool? inVacuum = null)
        {
            double fovMin = _settings.CommandCameraFovMin;
            if (_settings.DeepSpaceOptics && CommandCameraOptics.Available())
            {
                var lens = LensAt(site, false, inVacuum);
                // With deep-space optics, only a space lens narrows the minimum. Any other lens
                // keeps the configured base.
                if (lens.Kind != LensKind.SpaceLens) return fovMin;
                return SpaceLens.FovMin(fovMin, lens.Arcsec, FrameRows);
            }
            // The clamps keep fovMin ≤ level2 ≤ level1. For example, fovMin 0.5, level-2 setting
            // 0.2 and level-1 setting 1.0 give level2 0.5 and level1 1.0.
            double level2 = Math.Max(_settings.CommandCameraFovMinLevel2, fovMin);
            double level1 = Math.Max(_settings.CommandCameraFovMinLevel1, level2);
            // Vantage and surface-point sites always get the base minimum, a launch site always
            // gets the level-1 minimum, and only stations follow the tracking level.
            if (site.HasVantage || site.IsSurfacePoint) return fovMin;
            if (site.IsLaunchSite) return level1;
            if (!CommandCameraTargets.Gated()) return fovMin;
            return CommandCameraMath.LensFovMin(CommandCameraTargets.NormLevel(), level1, level2, fovMin);
        }

        /// <summary>The lens a site looks through: the level 1 lens at a launch site, the tracking
        /// station's lens elsewhere, or a researched space lens from a vantage in vacuum when it
        /// resolves finer. `named` fills the player-facing title.</summary>
        internal LensChoice LensAt(CommandCameraSite site, bool named, bool? inVacuum = null)
        {
            double res1 = _settings.OpticsResolutionLevel1;
            double res2 = _settings.OpticsResolutionLevel2;
            double res3 = _settings.OpticsResolutionLevel3;
            if (site.IsLaunchSite)
                return new LensChoice(OpticsModel.ResolutionForLevel(0d, res1, res2, res3), LensKind.LaunchSite, 1,
                                      named ? "Tracking Station level 1" : null, "launch site, level 1 lens");
            bool gated = CommandCameraTargets.Gated();
            int level = gated ? CommandCameraTargets.TrackingLevel() : CommandCameraTargets.TopTrackingLevel();
            // When tracking is not gated, the normalised level is 1, which is the top lens.
            var station = new LensChoice(OpticsModel.ResolutionForLevel(gated ? CommandCameraTargets.NormLevel() : 1f, res1, res2, res3),
                                         LensKind.TrackingStation, level,
                                         named ? $"Tracking Station level {level}" : null,
                                         gated ? $"Tracking Station level {level}" : $"top lens ({TopLensWhy()})");
            // A space lens is only considered from a vantage in vacuum. When inVacuum is given, it
            // overrides the site's own state.
            if (!site.HasVantage || !(inVacuum ?? site.VantageInVacuum)) return station;
            // A negative step means no space lens is researched. Steps are shown to the player
            // counted from 1.
            int step = SpaceLens.BestStep(_settings.SpaceLensSteps, SpaceLensTech.Researched);
            if (step < 0 || !SpaceLens.Beats(_settings.SpaceLensSteps[step].Arcsec, station.Arcsec)) return station;
            string tech = _settings.SpaceLensSteps[step].TechId;
            return new LensChoice(_settings.SpaceLensSteps[step].Arcsec, LensKind.SpaceLens, step + 1,
                                  named ? SpaceLensTech.Title(tech) : null, $"space lens step {step + 1} ({tech})");
        }

        private static string TopLensWhy()
        {
            var game = HighLogic.CurrentGame;
            if (game == null) return "no game";
            if (game.Mode != Game.Modes.CAREER) return game.Mode.ToString().ToLowerInvariant();
            return "tracking rules off";
        }

        private Func<OpticsLens> LensOptics(CommandCameraSite site)
        {
            // This returns null when deep-space optics are off. Unlike FovMinAt and LensLimitsAt,
            // it does not also check CommandCameraOptics.Available().
            if (!_settings.DeepSpaceOptics) return null;
            return () =>
            {
                var lens = LensAt(site, false);
                return new OpticsLens(_settings.OpticsDefaults(lens.Arcsec), lens.Label, lens.Kind == LensKind.SpaceLens);
            };
        }

        internal LensLimits LensLimitsAt(CommandCameraSite site, bool? inVacuum = null)
        {
            if (site == null) return LensLimits.Unknown;
            bool optics = _settings.DeepSpaceOptics && CommandCameraOptics.Available();
            var lens = LensAt(site, true, inVacuum);
            var knobs = optics ? _settings.OpticsDefaults(lens.Arcsec) : OpticsKnobs.Unset;
            double fovMin = FovMinAt(site, inVacuum);
            return new LensLimits
            {
                Known = true,
                FovMinDeg = optics ? OpticsModel.OpticsFovFloor(fovMin, knobs.ResolutionArcsec, FrameRows) : fovMin,
                WidthPx = _settings.Width,
                HeightPx = FrameRows,
                OpticsOn = optics,
                Knobs = knobs,
                Lens = lens,
            };
        }

        private OpticsKnobs LensKnobs(CommandCameraSite site) => _settings.OpticsDefaults(LensAt(site, false).Arcsec);

        /// <summary>The command camera's extra manifest fields, as JSON members without the braces.</summary>
        private static string ManifestFields(CommandCameraSite s, bool created, string token)
        {
            var inv = CultureInfo.InvariantCulture;
            // The "R" format with the invariant culture round-trips each double and always writes
            // a period as the decimal mark, as JSON needs.
            return "  \"site_key\": \"" + Esc(s.NodeName) + "\",\n"
                 + "  \"site_kind\": \"" + SiteKindTag(s.Kind) + "\",\n"
                 + $"  \"vantage_persistent_id\": {s.VantagePersistentId},\n"
                 + "  \"station_id\": \"" + Esc(CameraId.SiteHashKey(s.NodeName)) + "\",\n"
                 + "  \"station_node_name\": \"" + Esc(s.NodeName) + "\",\n"
                 + "  \"station_name\": \"" + Esc(string.IsNullOrEmpty(s.DisplayName) ? s.NodeName : s.DisplayName) + "\",\n"
                 + "  \"station_body\": \"" + Esc(s.Body != null ? s.Body.bodyName : "") + "\",\n"
                 + "  \"station_latitude\": " + s.Latitude.ToString("R", inv) + ",\n"
                 + "  \"station_longitude\": " + s.Longitude.ToString("R", inv) + ",\n"
                 + "  \"station_altitude\": " + s.Altitude.ToString("R", inv)
                 + (created ? ",\n  \"command_created\": true" : "")
                 + (created && !string.IsNullOrEmpty(token) ? ",\n  \"command_token\": \"" + Esc(token) + "\"" : "");
        }

        internal static string SiteKindTag(SiteKind kind)
        {
            switch (kind)
            {
                case SiteKind.LaunchSite: return "launchSite";
                case SiteKind.Surface: return "surface";
                case SiteKind.Vessel: return "vessel";
                default: return "station";
            }
        }

        /// <summary>Escapes a string for a JSON string literal.</summary>
        internal static string Esc(string s)
        {
            // A null or empty input both yield an empty string, so a missing value is written as
            // "".
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length + 8);
            foreach (char ch in s)
            {
                if (ch == '"') sb.Append("\\\"");
                else if (ch == '\\') sb.Append("\\\\");
                else if (ch < ' ') sb.Append(string.Format("\\u{0:X4}", (int)ch));
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        private static readonly string[] SourceCameras = { "Camera 00", "Camera ScaledSpace", "GalaxyCamera" };

        private sealed class Feed
        {
            private readonly CommandCameraProvider _p;
            /// <summary>The command_create vantage; null for the default feed, which resolves through the configured anchor.</summary>
            public readonly CommandVantage Vantage;
            /// <summary>The command_create name, used for the station display name; empty when unnamed.</summary>
            public readonly string Name;
            public readonly string Token;
            private List<NetworkVantageSpec> _networkSpecs;      // null for a single vantage
            private CommandCameraNetwork _network;               // built on the first Enumerate
            private CommandAim _pendingAim;
            private Orbit _pendingOrbit;
            private SubjectSelection _selection;
            private SubjectTrack _track;
            private TruthFixSource _known;
            private CommandCameraSite _site;
            private bool _resolveFailedLogged;
            private int _siteAttempts;
            private float _siteFirstAttemptAt;
            private float _nextSiteAttemptAt;
            private bool _vantageLost;
            public bool Created => Vantage != null || IsNetwork;
            public bool IsNetwork { get; }
            public NetworkTuning Tuning { get; private set; }
            /// <summary>The plugin that asked for this camera as a network (command_id); null for a
            /// saved network.</summary>
            public string Owner { get; set; }
            public List<NetworkVantageSpec> NetworkSpecs => _networkSpecs;
            /// <summary>The node name once a site resolves, else the requested vantage's key for a single
            /// camera, else the first network vantage's key, else null.</summary>
            public string SiteKey => _site != null ? _site.NodeName
                : !IsNetwork ? CommandCameraSite.KeyFor(Vantage)
                : _networkSpecs != null && _networkSpecs.Count > 0 ? _networkSpecs[0].Key : null;
            public uint FlightId { get; private set; }          // 0 for the default feed until it builds; minted for a Created one
            public bool Built { get; private set; }             // true once Enumerate has built this camera
            public bool Dropped { get; private set; }
            public CommandAim PendingAim => _pendingAim;        // parked until the rig builds; see SetAim
            public Orbit PendingOrbit => _pendingOrbit;         // the resting orbit, if one was named
            /// <summary>True while this feed still owes a site resolution. Set at creation for a created
            /// camera and on Reresolve, cleared once a site resolves, the feed gives up, or Enumerate
            /// commits to a build.</summary>
            public bool RetryPending { get; private set; }
            /// <summary>True when the next resolution attempt is due.</summary>
            public bool RetryDue => RetryPending && Time.realtimeSinceStartup >= _nextSiteAttemptAt;

            private KerbcastSettings S => _p._settings;
            /// <summary>The camera's name in log lines.</summary>
            private string Label => Created ? $"command camera cam={FlightId}" : "command camera";
            /// <summary>The starting zoom for the rig as a shown FOV; NaN for the lens default.
            /// Read at rig build, cleared afterwards.</summary>
            public double PendingShownFov { get; set; } = double.NaN;

            private float _cameraWaitStart = -1f;   // first frame this feed is waiting on missing KSP cameras; -1 when not waiting
            public Feed(CommandCameraProvider p, CommandVantage vantage, string name, string token, uint flightId,
                        List<NetworkVantageSpec> network = null, NetworkTuning tuning = default(NetworkTuning))
            {
                _p = p;
                Vantage = vantage;
                Name = name;
                Token = token ?? "";
                FlightId = flightId;
                IsNetwork = network != null;
                _networkSpecs = network;
                Tuning = tuning;
                // Created feeds owe a resolution from the start, and their first probe is due at
                // once.
                if (Created) { RetryPending = true; _nextSiteAttemptAt = Time.realtimeSinceStartup; }
            }
            /// <summary>Parks the aim a built rig will honour, replacing the one pending. The aim's
            /// subject is chosen on the selection at once when it differs; orbit is the resting
            /// set, and null clears it.</summary>
            public void SetAim(CommandAim aim, Orbit orbit)
            {
                _pendingAim = aim;
                _pendingOrbit = orbit;
                PendingShownFov = double.NaN;   // a fresh aim starts the zoom at the lens default
                // A null aim chooses subject 0 on a live selection, which clears the earlier
                // choice.
                var subject = aim?.SubjectPersistentId ?? 0u;
                if (_selection != null && subject != _selection.ChosenPersistentId)
                    _selection.Choose(subject);
            }

            /// <summary>True when the pending aim names no subject or its subject can still be aimed
            /// at from the resolved site; otherwise logs that the aim is dropped.</summary>
            private bool PendingAimStands(string siteKey)
            {
                var id = _pendingAim.SubjectPersistentId;
                // Callers only ask this with an aim parked. A zero subject id always stands.
                if (id == 0) return true;                    // nothing named, nothing to check
                var r = CommandCameraTargets.AimSubject(siteKey, _site, id,
                                                        _pendingAim.Kind == CommandAimKind.Vessel,
                                                        _pendingAim.AllowUncertain,
                                                        _pendingAim.FramingMarginM,
                                                        _p._settings.CommandCameraFovMax);
                if (r == AimResult.Ok) return true;
                UnityEngine.Debug.LogWarning($"[Kerbcast][CMDCAM] {Label}: aim {_pendingAim} dropped once its site resolved ({r}); the camera starts at its default");
                return false;
            }

            /// <summary>The node names the network is over right now, resolved or not; the resting
            /// vantage list before the network is built.</summary>
            public List<string> NetworkSiteKeys()
            {
                var keys = new List<string>();
                if (_network != null) _network.SiteKeys(keys);
                else if (_networkSpecs != null)
                    foreach (var spec in _networkSpecs) keys.Add(spec.Key);
                return keys;
            }


            /// <summary>Replaces the vantages and the tuning (command_network_update), passing them on
            /// to the network when it is built.</summary>
            public void SetVantages(List<NetworkVantageSpec> specs, NetworkTuning tuning)
            {
                Tuning = tuning;
                _networkSpecs = specs;
                _network?.SetVantages(specs, tuning);
            }

            public void Forget()
            {
                if (!Built) _network?.Dispose();
            }
            /// <summary>Re-applies the authority lock to the subject selection and refreshes it.</summary>
            public void RefreshSubject()
            {
                if (_selection == null) return;
                _selection.Locked = _p._authority.Registered;
                _known.LockChanged();
                _selection.Refresh();
            }

            /// <summary>Forgets the resolved site so the next Enumerate resolves and builds this camera
            /// again, under the given aim.</summary>
            public void Reresolve(CommandAim aim, Orbit orbit)
            {
                _site = null;
                Built = false;
                // Resetting the attempt count restarts the settle window. The next attempt stamps
                // a fresh first-attempt time.
                _siteAttempts = 0;
                _resolveFailedLogged = false;
                _cameraWaitStart = -1f;
                // This is set on every Reresolve, so a later vessel-anchor miss skips the settle
                // window and falls to the home station at once. ResolveCreated never reads it.
                _vantageLost = true;         // the default feed only: a vantage that resolved and now fails
                                             // is gone, not merely slow, and must not buy 30s of latency again
                SetAim(aim, orbit);
                RetryPending = true;
                _nextSiteAttemptAt = Time.realtimeSinceStartup;
            }

            /// <summary>Schedules the next resolution probe one interval out.</summary>
            private void Retry(float now) { RetryPending = true; _nextSiteAttemptAt = now + SiteRetryInterval; }

            public void Enumerate(Vessel vessel, IReadOnlyCollection<uint> existingFlightIds, List<ICamera> result)
            {
                if (_selection == null)
                {
                    // The subject is a fixed, chosen one at the space center, or for the default
                    // feed anchored at a vessel with a target name set. Otherwise the selection
                    // follows the active vessel.
                    bool chosen = _p._spaceCenter || (!Created && S.CommandCameraAnchor == "vessel" && S.CommandCameraTargetName.Length > 0);
                    _selection = chosen
                        ? SubjectSelection.Chosen(S.CommandCameraTargetName, UnityEngine.Debug.Log)
                        : SubjectSelection.ActiveVessel(UnityEngine.Debug.Log);
                    _track = new SubjectTrack();
                    var store = _p._authority.WorldModel;
                    _selection.Locked = _p._authority.Registered;
                    _known = new TruthFixSource(_selection, _track,
                                                () => !store.Governed);
                    // An aim parked before the selection existed could not be applied by SetAim,
                    // so its subject is chosen here when the selection is first made.
                    var pendingSubject = _pendingAim?.SubjectPersistentId ?? 0u;
                    if (pendingSubject != 0) _selection.Choose(pendingSubject);
                }

            // The network needs the selection and fix source above, so it is made only after them,
            // and only once per feed.
            if (IsNetwork && _network == null)
                _network = _p.NewNetwork(FlightId, Name, _networkSpecs, Tuning, _selection, _known, NetworkLaunchedFrom);
            if (_site == null && !(IsNetwork ? ResolveNetwork()
                    : Created ? ResolveCreated(vessel)
                    : ResolveDefault(vessel)))
                return;

            // a created camera's flight id is minted and held to it; the default feed's is the name hash
            uint wireId = Created ? FlightId : CameraId.CommandCameraWireId(_site.NodeName);
            // The default feed holds id 0 until this point. Here it takes the hash of its site's
            // node name, so after a Reresolve to another site its id can change.
            FlightId = wireId;
            // Once built, _site stays set, so every later call reaches this check. When the
            // camera's id is already among the served ids, the call ends here instead of building
            // a second camera.
            if (existingFlightIds.Contains(wireId))
                return;                 // the id is already served by another camera

            // Wait a bounded time for the stock KSP cameras the writer renders from; once the
            // wait runs out, build anyway with a warning.
            var missing = CommandCameraProvider.SourceCameras.Where(n => KerbcastCamera.FindKspCamerasByName(n).Count == 0).ToList();
            if (missing.Count > 0)
            {
                float now = Time.realtimeSinceStartup;
                if (_cameraWaitStart < 0f)
                {
                    _cameraWaitStart = now;
                    UnityEngine.Debug.Log($"[Kerbcast][CMDCAM] waiting for KSP camera(s) {string.Join(", ", missing)} before building the {Label}");
                }

                // While the stock cameras are missing the feed stays retry-pending, so it is
                // polled again. After CameraWaitSeconds (15 s) it builds without them.
                if (now - _cameraWaitStart < CameraWaitSeconds)
                {
                    Retry(now);
                    return;
                }

                UnityEngine.Debug.LogWarning($"[Kerbcast][CMDCAM] KSP camera(s) {string.Join(", ", missing)} still missing after {CameraWaitSeconds:F0}s; building anyway");
            }
            else if (_cameraWaitStart >= 0f)
            {
                UnityEngine.Debug.Log($"[Kerbcast][CMDCAM] KSP cameras present after {Time.realtimeSinceStartup - _cameraWaitStart:F1}s");
            }

            // Retrying stops before the build is tried. A build that throws below is logged and
            // leaves Built false, but it does not schedule another resolution.
            RetryPending = false;       // committed: the mount goes ahead
            string name = IsNetwork ? _network.Name
                : Created ? CommandCameraNaming.FeedName(Name, Vantage.Kind, _site.NodeName, _site.DisplayName, _site.Body?.bodyName)
                : null;
            CommandCameraMount mount = null;
            try
            {
                mount = new CommandCameraMount(_site, wireId, (float)S.CommandCameraFovMax,
                    name, (float)CommandCameraMath.CarriedFov(PendingShownFov));

                var cam = new KerbcastCamera(mount, wireId, _p._ringDir, _p._ringSlots, S.Width, _p.FrameRows,
                    S.Width, _p.FrameRows, CameraLayers.All, false, AtmoFxLayers.None, "command",
                    CommandCameraProvider.ManifestFields(_site, Created, Token));
                try
                {
                    // DrawnSubject reads cam.Picture, so it can only be made after the
                    // KerbcastCamera exists.
                    var drawn = new DrawnSubject(_selection, _track, cam.Picture);
                    _known.MeasureWith(drawn);

                    var store = _p._authority.WorldModel;
                    var samples = new FeedFixSource(_known,
                        new ProviderFixSource(store, _p._authority.Sites, () => mount.Site, _selection, wireId),
                        store);
                    var rig = new CommandCameraRig(cam, mount, _selection, samples, drawn, _p._authority,
                        S.CommandCameraFrameFraction, _p.LensFovMin(_site), S.CommandCameraFovMax,
                        S.CommandCameraTargetMarker, S.CommandCameraTargetModel, S.CommandCameraDebugUtStripe,
                        _p.LensOptics(_site));
                    cam.Rig = rig;

                    if (IsNetwork) rig.AttachNetwork(_network);
                    // A governed world model checks a single camera's pending aim against the resolved
                    // site first; an aim that does not stand is dropped and the camera starts at its default.
                    if (_pendingAim != null && store.Governed && !IsNetwork && !PendingAimStands(_site.NodeName)) SetAim(null, null);
                    if (_pendingAim != null) rig.SetAim(_pendingAim, _pendingOrbit);
                    // The parked aim, orbit and zoom are cleared after every successful wiring,
                    // whether or not an aim was handed to the rig.
                    _pendingAim = null;
                    _pendingOrbit = null;                // consumed by this build
                    PendingShownFov = double.NaN;
                    // Written again with the rig attached, so the manifest carries the feed's own limits.
                    cam.WriteManifest(false);
                }
                catch { cam.Dispose(); throw; }

                result.Add(cam);
                Built = true;
                UnityEngine.Debug.Log(IsNetwork ? $"[Kerbcast][CMDCAM] network camera cam={wireId} created as '{name}' over {_network.Count} vantage(s), first at {_site}"
                    : Created ? $"[Kerbcast][CMDCAM] command camera cam={wireId} created at {Vantage} as '{name}' ({_site})"
                    : $"[Kerbcast][CMDCAM] command camera cam={wireId} created for site {_site.NodeName}");
            }
            catch (Exception ex)
            {
                mount?.DestroyAnchor();
                UnityEngine.Debug.LogWarning($"[Kerbcast][CMDCAM] command camera cam={wireId} not created: {ex}");
            }
            }

            /// <summary>True when the home body's PQS is not active, so its surface has not been built
            /// in this scene.</summary>
            private static bool HomeSurroundingsUnbuilt()
            {
                var b = FlightGlobals.GetHomeBody();
                // This is false when there is no home body or no PQS, so those cases still log as
                // warnings.
                return b != null && b.pqsController != null && !b.pqsController.isActive;
            }

            /// <summary>Resolves the vantage vessel, launch site or home station per the configured anchor;
            /// true once Enumerate has a site, false to retry later or give up.</summary>
            private bool ResolveDefault(Vessel vessel)
            {
                if (S.CommandCameraAnchor == "vessel")
                {
                    var now = Time.realtimeSinceStartup;
                    if (_siteAttempts == 0) _siteFirstAttemptAt = now;
                    _siteAttempts++;
                    _site = CommandCameraSite.ResolveVessel(S.CommandCameraVantageName);
                    if (_site != null)
                    {
                        RetryPending = false;
                        UnityEngine.Debug.Log($"[Kerbcast][CMDCAM] vantage vessel resolved: {_site}");
                    }
                    else
                    {
                        if (!_vantageLost && now - _siteFirstAttemptAt < SiteRetrySeconds)
                        {
                            if (_siteAttempts == 1)
                                UnityEngine.Debug.LogWarning($"[Kerbcast][CMDCAM] vantage vessel '{S.CommandCameraVantageName}' not found; retrying every {SiteRetryInterval:F0}s for up to {SiteRetrySeconds:F0}s");
                            Retry(now);
                            return false;
                        }

                        RetryPending = false;
                        UnityEngine.Debug.LogWarning($"[Kerbcast][CMDCAM] vantage vessel '{S.CommandCameraVantageName}' {(_vantageLost ? "gone" : "still not found")}; using the home station");
                    }
                }
                if (_site == null)
                {
                    if (S.CommandCameraAnchor == "launchsite")
                    {
                        // At the space center there is no active vessel to ask, so the tracked
                        // subject's launch site is used.
                        var ln = !_p._spaceCenter ? (FlightGlobals.ActiveVessel ?? vessel)?.launchedFrom : _track.LaunchedFrom;
                        var now = Time.realtimeSinceStartup;
                        if (_siteAttempts == 0) _siteFirstAttemptAt = now;
                        _siteAttempts++;
                        _site = CommandCameraSite.ResolveLaunchSite(ln, S.CommandCameraPadDistance, S.CommandCameraPadBearing, S.CommandCameraPadHeight, out var why, true);
                        if (_site != null)
                        {
                            RetryPending = false;                          // resolved: stop retrying
                            UnityEngine.Debug.Log($"[Kerbcast][CMDCAM] launch site resolved: {_site} " +
                                $"distance={S.CommandCameraPadDistance:F0} bearing={S.CommandCameraPadBearing:F0} height={S.CommandCameraPadHeight:F1}" +
                                (_siteAttempts > 1 ? $" after {_siteAttempts} attempts ({now - _siteFirstAttemptAt:F1}s)" : ""));
                        }
                        else
                        {
                            // A null reason means the launch site cannot appear at all, so there
                            // is no retry and the home station is used at once.
                            if (why != null && now - _siteFirstAttemptAt < SiteRetrySeconds)
                            {
                                if (_siteAttempts == 1)
                                {
                                    var msg = $"[Kerbcast][CMDCAM] launch site unresolved: {why}; retrying every {SiteRetryInterval:F0}s for up to {SiteRetrySeconds:F0}s";
                                    // While the home surroundings are not built the wait is expected,
                                    // so the first attempt logs without a warning.
                                    if (HomeSurroundingsUnbuilt()) UnityEngine.Debug.Log(msg);
                                    else UnityEngine.Debug.LogWarning(msg);
                                }
                                Retry(now);
                                return false;
                            }

                            RetryPending = false;                          // the window is spent
                            // In a far scene the PQS never built this body's surface, so the
                            // site never appears: say so instead of warning.
                            bool farScene = why != null && HomeSurroundingsUnbuilt();
                            var msg2 = why != null
                                ? $"[Kerbcast][CMDCAM] launch site still unresolved after {_siteAttempts} attempts ({now - _siteFirstAttemptAt:F1}s): {why}; using the home station"
                                : "[Kerbcast][CMDCAM] no launch site found; using the home station";
                            if (farScene)
                                UnityEngine.Debug.Log(msg2 + " (the scene is far from the launch site, so stock has not placed it)");
                            else
                                UnityEngine.Debug.LogWarning(msg2);
                        }
                    }
                    if (_site == null)
                    {
                        _site = CommandCameraSite.ResolveHome(S.CommandCameraAltitudeOffset);
                        if (_site == null)
                        {
                            // The warning is logged once per resolution cycle, and each later
                            // Enumerate tries the home station again without scheduling a retry.
                            if (!_resolveFailedLogged) UnityEngine.Debug.LogWarning("[Kerbcast][CMDCAM] no home station or home body found; command camera not created");
                            _resolveFailedLogged = true;
                            return false;
                        }
                        UnityEngine.Debug.Log($"[Kerbcast][CMDCAM] home station resolved: {_site}");
                    }
                }
                return true;
            }

            /// <summary>Resolves a created camera from its command_create vantage; true once Enumerate has a site,
            /// false to retry later. A vantage that may still resolve (a craft not loaded yet, a station not
            /// placed yet) is retried for up to the settle window; one that is wrong for good is dropped after
            /// a single attempt.</summary>
            private bool ResolveCreated(Vessel vessel)
            {
                var now = Time.realtimeSinceStartup;
                if (_siteAttempts == 0) _siteFirstAttemptAt = now;
                _siteAttempts++;
                // An unnamed launch-site vantage stands at the launch site of the active vessel,
                // or of the tracked subject at the space center.
                string launchedFrom = Vantage.Kind == CommandVantageKind.LaunchSite && Vantage.Name.Length <= 0
                    ? (!_p._spaceCenter ? (FlightGlobals.ActiveVessel ?? vessel)?.launchedFrom : _track.LaunchedFrom) : Vantage.Name;
                _site = CommandCameraProvider.ResolveVantage(Vantage, launchedFrom, out var why, out var fatal);
                // A fatal result drops the feed on the first attempt, so a wrong body or an
                // unknown launch site never uses the 30 s window.
                if (fatal != null) return Drop(fatal);                   // wrong for good: stop retrying at once
                if (_site != null)
                {
                    RetryPending = false;
                    UnityEngine.Debug.Log($"[Kerbcast][CMDCAM] {Label} site resolved: {_site}" + (_siteAttempts > 1 ? $" after {_siteAttempts} attempts ({now - _siteFirstAttemptAt:F1}s)" : ""));
                    return true;
                }
                // transient (craft not loaded yet, site not placed yet): retry within the settle window
                if (now - _siteFirstAttemptAt >= SiteRetrySeconds) return Drop($"{why} after {SiteRetrySeconds:F0}s");
                if (_siteAttempts == 1) UnityEngine.Debug.LogWarning($"[Kerbcast][CMDCAM] {Label} at {Vantage}: {why}; retrying every {SiteRetryInterval:F0}s for up to {SiteRetrySeconds:F0}s");
                Retry(now);
                return false;
            }

            /// <summary>The launch site a network's vantages resolve from: the vantage's own name when
            /// given, else the active vessel's launch site, or the tracked subject's at the space center.</summary>
            private string NetworkLaunchedFrom(CommandVantage v)
                => v.Name.Length > 0 ? v.Name : (!_p._spaceCenter ? FlightGlobals.ActiveVessel?.launchedFrom : _track.LaunchedFrom);

            /// <summary>First site any vantage of the network resolves. True once a site exists, false
            /// to retry; drops the network once every vantage has given up.</summary>
            private bool ResolveNetwork()
            {
                var now = Time.realtimeSinceStartup;
                _site = _network.FirstSite(now);
                if (_site != null) { RetryPending = false; return true; }
                // Each vantage gives up inside the network itself. The feed is dropped only when
                // all of them have given up, and until then it keeps probing every second.
                if (_network.AllGaveUp) return Drop("no vantage resolved");
                Retry(now);
                return false;
            }

            private bool Drop(string why)
            {
                // Dropped feeds are never retried. The provider's Enumerate removes them right
                // after this call.
                RetryPending = false;
                Dropped = true;                                          // abandon this camera; it is never retried,
                UnityEngine.Debug.LogWarning($"[Kerbcast][CMDCAM] {Label} at {(IsNetwork ? "its vantages" : (object)Vantage)} not created: {why}");
                return false;                                            //   and the id is simply not served.
            }
        }
        /// <summary>One network_list row: the network camera plus who owns it.</summary>
        internal struct HostNetwork
        {
            public uint FlightId;
            public string Name;                                     // the camera's display name
            public string Owner;                                    // the owning command_id
            public List<NetworkVantageSpec> Vantages;               // the resting vantage list
            public NetworkTuning Tuning;
        }
    }
}
