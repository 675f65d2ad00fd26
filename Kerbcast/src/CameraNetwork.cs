using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Kerbcast.Api;
using UnityEngine;

namespace Kerbcast
{
    // One network: the harness around NetworkMath and NetworkSwitch. It resolves each logical vantage to
    // its site, gathers how the subject is seen through each one, then lets the pure core decide.
    //
    // Each vantage resolves through CommandCameraProvider.ResolveVantage and keeps its own
    // CommandCameraOcclusion and CommandCameraForecast over its own geometry.
    //
    // Scoring, occlusion and placement are sampled no faster than PassRealSeconds unless a pass is forced.
    internal sealed class CommandCameraNetwork : IDisposable
    {
        private const string Tag = "[Kerbcast][CMDCAM]";

        // A vantage that does not resolve is retried — a landed craft or a ghost site arrives late —
        // before the network stops asking and names it as unresolved for good.
        private const float RetrySeconds = 1f;
        private const float GiveUpSeconds = 30f;

        private readonly NetworkWiring _w;

        public string Name { get; }

        // Whether the network's view is the empty one: no vantage currently sees its subject.
        public bool NoView => _switch.NoView;

        public int Count => _entries.Count;

        private readonly System.Collections.Generic.List<Entry> _entries = new System.Collections.Generic.List<Entry>();
        private NetworkSwitch _switch = new NetworkSwitch();

        // Per-pass scratch, sized once at the hard limit: the pass itself allocates nothing.
        private readonly VantageState[] _states = new VantageState[NetworkMath.MaxVantages];
        private readonly double[] _scores = new double[NetworkMath.MaxVantages];
        private readonly bool[] _clearAhead = new bool[NetworkMath.MaxVantages];
        private readonly string[] _labels = new string[NetworkMath.MaxVantages];
        private readonly string[] _keys = new string[NetworkMath.MaxVantages];
        private readonly string[] _occluders = new string[NetworkMath.MaxVantages];

        private float _passAt = float.MinValue;
        private float _costLoggedAt = float.MinValue;
        private bool _force = true;
        private bool _relabel;
        private int _fallback = -1;

        private NetworkTuning _tuning;

        private const float CostLogSeconds = 30f;
        private const double CostAlpha = 0.2;

        private double _passMs;
        private double _passMsMax;

        // Whether the pass has waited on the flight this run: one quiet line, then a pass per frame until
        // the flight is loaded.
        private bool _loggedHeld;

        private bool _subscribed;

        public CommandCameraNetwork(
            NetworkWiring wiring, string name, System.Collections.Generic.IList<NetworkVantageSpec> vantages,
            NetworkTuning tuning)
        {
            _w = wiring;
            // A null, empty or whitespace-only name falls back to the default title.
            Name = string.IsNullOrEmpty(name) || name.Trim().Length == 0 ? "Camera network" : name.Trim();
            _tuning = tuning;
            SetVantages(vantages, tuning);
        }

        // Begins the network: nothing retained between runs and a clean slate — the one camera it shares
        // starts fresh.
        public void Attach()
        {
            // A fresh switch forgets the current vantage, so the first pass reports a Start cut
            // and resites the rig.
            _switch = new NetworkSwitch();
            _force = true;
            // The handler is added once however often Attach runs.
            if (_subscribed)
            {
                return;
            }
            GameEvents.onVesselPersistentIdChanged.Add(OnMerged);
            _subscribed = true;
        }

        public void Dispose()
        {
            // Dispose can run more than once; only the first call after Attach removes the
            // handler.
            if (!_subscribed)
            {
                return;
            }
            _subscribed = false;
            GameEvents.onVesselPersistentIdChanged.Remove(OnMerged);
        }

        /// <summary>
        /// Resolves whatever is due, then returns the first resolved site in row order, or null
        /// when there is none.
        /// </summary>
        public CommandCameraSite FirstSite(float now)
        {
            Resolve(now);
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].Site != null)
                {
                    return _entries[i].Site;
                }
            }
            return null;
        }

        // Whether every vantage has stopped being asked for, and whether one is still being
        // retried — lets the session keep its heartbeat armed through the wait.
        public bool AllGaveUp
        {
            get
            {
                // An empty network counts as having given up on everything.
                for (int i = 0; i < _entries.Count; i++)
                {
                    if (!_entries[i].GaveUp)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool RetryPending
        {
            get
            {
                for (int i = 0; i < _entries.Count; i++)
                {
                    // A row is pending while it is unresolved and still inside its retry window.
                    if (_entries[i].Site == null && !_entries[i].GaveUp)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        // Replaces the vantage list in place. A vantage keeps its resolved site when it survives, and the
        // active one keeps its place under its own key.
        public void SetVantages(System.Collections.Generic.IList<NetworkVantageSpec> vantages,
            NetworkTuning tuning)
        {
            _tuning = tuning;
            // The current entry is held by reference before the list is rebuilt, so Renumber can
            // find its new row with IndexOf.
            Entry current = _switch.Current >= 0 && _switch.Current < _entries.Count
                ? _entries[_switch.Current] : null;

            int n = vantages.Count;
            // Vantages past MaxVantages are dropped, because the per-pass arrays are sized to that
            // limit.
            if (n > NetworkMath.MaxVantages)
            {
                n = NetworkMath.MaxVantages;
            }
            var next = new System.Collections.Generic.List<Entry>(n);
            _fallback = -1;
            for (int i = 0; i < n; i++)
            {
                NetworkVantageSpec v = vantages[i];
                string key = v.Key;
                string asked = v.Vantage.ToString();

                Entry entry = null;
                // Entries are matched by the vantage's text form. Each old entry is claimed at
                // most once, so two specs naming the same vantage get two entries instead of
                // sharing one.
                for (int j = 0; j < _entries.Count && entry == null; j++)
                {
                    if (_entries[j].Asked == asked && !next.Contains(_entries[j]))
                    {
                        entry = _entries[j];
                    }
                }
                if (entry == null)
                {
                    entry = NewEntry(v, key);
                }
                else if (entry.GaveUp)
                {
                    // A resubmitted vantage that had given up gets a fresh retry window, starting
                    // from its next attempt.
                    entry.GaveUp = false;
                    entry.Attempts = 0;
                    entry.LoggedPending = false;
                    entry.NextAttemptAt = float.MinValue;
                }
                entry.Spec = v;
                entry.Label = entry.Site != null
                    ? NetworkMath.Label(v.Label, entry.Site.DisplayName, entry.Site.NodeName)
                    : NetworkMath.Label(v.Label, null, key);
                // Only the first spec marked as fallback counts; any later ones are ordinary
                // vantages.
                if (v.Fallback && _fallback < 0)
                {
                    _fallback = next.Count;
                }
                next.Add(entry);
            }
            _entries.Clear();
            _entries.AddRange(next);

            // Rows are reset to Pending and NaN so that Readings before the next pass shows
            // nothing carried over from old row positions.
            for (int i = 0; i < _entries.Count; i++)
            {
                _states[i] = VantageState.Pending;
                _scores[i] = double.NaN;
                _occluders[i] = null;
            }
            // Renumber keeps the active vantage's hold timing. Its label may have changed with the
            // new spec, so the next pass relabels the rig.
            _switch.Renumber(current != null ? _entries.IndexOf(current) : -1);
            if (current != null && _switch.Current >= 0)
            {
                _relabel = true;
            }
            // The next Step runs a pass even inside the rate limit.
            _force = true;

            UnityEngine.Debug.Log($"{Tag} cam={_w.FlightId} network '{Name}' vantages: {Describe()}" +
                                  $" hold={tuning.MinHoldUt:F1}s/{tuning.MinHoldRealSeconds:F1}s real" +
                                  $" margin={tuning.MarginStops:F2} stops");
        }

        private Entry NewEntry(NetworkVantageSpec spec, string key)
        {
            var e = new Entry { Spec = spec, Key = key, Asked = spec.Vantage.ToString() };
            // Each entry owns its occlusion, and its forecast works over that same occlusion.
            e.Occlusion = new CommandCameraOcclusion(_w.TerrainSamples, _w.FlightId);
            e.Forecast = new CommandCameraForecast(e.Occlusion);
            e.NextAttemptAt = float.MinValue;
            WorldModelStore store = _w.Authority.WorldModel;
            // The site is read through a lambda, so the fix source sees it as soon as Resolve
            // fills it in, without being rebuilt.
            e.Known = new FeedFixSource(_w.Truth, new ProviderFixSource(store, _w.Authority.Sites,
                () => e.Site, _w.Selection, _w.FlightId), store);
            return e;
        }

        private string Describe()
        {
            var b = new StringBuilder();
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                if (i > 0)
                {
                    b.Append(", ");
                }
                b.Append('\'').Append(e.Label).Append("' ");
                b.Append(e.Spec.Vantage);
                if (i == _fallback)
                {
                    b.Append(" fallback");
                }
            }
            return b.ToString();
        }

        // Resolves the vantages not yet resolved and due, through the same provider path as a single
        // Command camera. A vantage that does not resolve yet is retried until it does or for a bounded
        // time; after that, or when the provider reports the site unresolvable outright, it stops being
        // asked for.
        private void Resolve(float now)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                // NextAttemptAt starts at float.MinValue, so a new or reset entry is tried at
                // once.
                if (e.Site != null || e.GaveUp || now < e.NextAttemptAt)
                {
                    continue;
                }
                if (e.Attempts == 0)
                {
                    // The give-up window is measured from the first attempt, in the caller's
                    // clock. Step passes real time since startup.
                    e.FirstAttemptAt = now;
                }
                e.Attempts++;

                string transientNote = null;
                string stopNote = null;
                try
                {
                    e.Site = CommandCameraProvider.ResolveVantage(
                        e.Spec.Vantage, _w.LaunchedFrom(e.Spec.Vantage), out transientNote, out stopNote);
                }
                catch (Exception ex)
                {
                    // A throw from the provider counts as a stop, and the vantage is given up on
                    // in this same call.
                    stopNote = ex.Message;
                }

                if (e.Site != null)
                {
                    // Once resolved, the key becomes the site's node name; until then it is the
                    // spec's key.
                    e.Key = e.Site.NodeName;
                    e.Label = NetworkMath.Label(e.Spec.Label, e.Site.DisplayName, e.Site.NodeName);
                    e.FovMin = _w.FovMin(e.Site);
                    e.Lens = _w.Lens(e.Site);
                    UnityEngine.Debug.Log($"{Tag} cam={_w.FlightId} network vantage '{e.Label}' resolved: {e.Site}" +
                                          (e.Attempts > 1 ? $" after {e.Attempts} attempts" : ""));
                    continue;
                }
                // Example: with a first attempt at real 10 s and a retry every second, the attempt
                // at 40 s or later that still fails gives up.
                if (stopNote != null || now - e.FirstAttemptAt >= GiveUpSeconds)
                {
                    e.GaveUp = true;
                    UnityEngine.Debug.LogWarning($"{Tag} cam={_w.FlightId} network vantage '{e.Label}' at" +
                                                 $" {e.Spec.Vantage} unresolved: {stopNote ?? transientNote}");
                    continue;
                }
                if (!e.LoggedPending)
                {
                    e.LoggedPending = true;
                    UnityEngine.Debug.Log($"{Tag} cam={_w.FlightId} network vantage '{e.Label}' at" +
                                          $" {e.Spec.Vantage}: {transientNote}; retrying every" +
                                          $" {RetrySeconds:F0}s for up to {GiveUpSeconds:F0}s");
                }
                e.NextAttemptAt = now + RetrySeconds;
            }
        }

        // Runs one pass: resolve what is due, score and gate every vantage, let the core decide, cut if it
        // decided to — or keep the camera's label current. The pass is rate-limited to PassRealSeconds
        // unless `force` is set or a pass is owed.
        public void Step(CommandCameraRig rig, bool force)
        {
            float real = UnityEngine.Time.realtimeSinceStartup;
            // Since _passAt starts at float.MinValue and _force starts true, the first Step always
            // runs. After that, passes come no closer than 0.5 s real apart.
            if (!force && !_force && real - _passAt < NetworkMath.PassRealSeconds)
            {
                return;
            }

            // While the scene is placing the flight there is nothing to cut to, so no pass runs — the
            // last cut holds — and a quiet line in the log marks where the network waited.
            if (!KerbcastControl.SceneCraftLoaded)
            {
                // A pass is now owed, so the first Step after the flight loads runs at once
                // instead of waiting out the rate limit.
                _force = true;
                if (!_loggedHeld)
                {
                    _loggedHeld = true;
                    UnityEngine.Debug.Log($"{Tag} cam={_w.FlightId} UT={Planetarium.GetUniversalTime():F2} event=network-held reason=scene-placing-craft");
                }
                return;
            }

            // The time is stamped before the work, so spacing is measured from the start of each
            // pass.
            _passAt = real;
            _force = false;
            long t0 = Stopwatch.GetTimestamp();
            Resolve(real);
            double ut = Planetarium.GetUniversalTime();

            int count = _entries.Count;
            Score(ut, count);

            // When the current vantage is about to lose its subject, the alternatives that stay clear
            // through a hold are offered to the switch ahead of the loss.
            int current = _switch.Current;
            bool lossSoon = false;
            // Forecasting runs only while the current vantage sees its subject. A current vantage
            // already not Ok is handled by the switch as a loss.
            if (current >= 0 && current < count && _states[current] == VantageState.Ok)
            {
                // Warp below 1 counts as 1. Example: at 100× the loss window is 1 s × 100 = 100 s
                // UT; at 10 000× it is capped at 3600 s UT.
                double warp = Math.Max(1.0, TimeWarp.CurrentRate);
                double lossWindow = Math.Min(NetworkMath.LossLeadRealSeconds * warp, NetworkMath.ForecastMaxUt);
                lossSoon = LosesSight(_entries[current], ut, lossWindow, NetworkMath.LossSamples);
                if (lossSoon)
                {
                    // With default tuning at 100×, the hold window is max(10, 3 × 100) = 300 s UT.
                    // These flags are filled only on a coming loss; otherwise null is passed and
                    // the old contents go unread.
                    double holdWindow = Math.Min(_tuning.HoldUtAt(warp), NetworkMath.ForecastMaxUt);
                    for (int i = 0; i < count; i++)
                    {
                        // An alternative that would itself lose sight within a hold is not offered.
                        _clearAhead[i] = i != current && _states[i] == VantageState.Ok
                            && !LosesSight(_entries[i], ut, holdWindow, NetworkMath.HoldSamples);
                    }
                }
            }

            NetworkPick pick = _switch.Decide(_states, _scores, count, _fallback, lossSoon,
                lossSoon ? _clearAhead : null, ut, real, _tuning);
            if (pick.Cuts)
            {
                // This is logged before CutTo so that `current` still names the vantage being
                // left.
                UnityEngine.Debug.Log(NetworkMath.CutLine(_w.FlightId, ut, pick, current, _labels, _keys,
                    _states, _scores, count));
                _switch.CutTo(pick.Index, ut, real);
                Entry to = _entries[pick.Index];
                // If the new vantage uses the same site object and this is not a first cut, only
                // the label changes and the rig keeps its placement. A Start cut always resites,
                // so the rig takes up this entry's occlusion, forecast and lens.
                if (ReferenceEquals(to.Site, rig.Site) && pick.Reason != CutReason.Start)
                {
                    rig.Relabel(to.Label);
                }
                else
                {
                    rig.Resite(to.Site, to.Occlusion, to.Forecast, to.FovMin, to.Lens, to.Label);
                }
                _relabel = false;
            }
            else if (_relabel && _switch.Current >= 0)
            {
                _relabel = false;
                rig.Relabel(_entries[_switch.Current].Label);
            }

            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            // This is an exponential average with weight 0.2, seeded by the first sample. Example:
            // an average of 1.0 ms and a 2.0 ms pass give 1.2 ms.
            _passMs = _passMs > 0.0 ? _passMs + CostAlpha * (ms - _passMs) : ms;
            if (ms > _passMsMax)
            {
                _passMsMax = ms;
            }
            if (real - _costLoggedAt >= CostLogSeconds)
            {
                _costLoggedAt = real;
                UnityEngine.Debug.Log($"{Tag} cam={_w.FlightId} UT={ut:F2} event=network-status passMs={_passMs:F3} passMsMax={_passMsMax:F3} vantages={count} " +
                                      $"active='{(_switch.Current >= 0 && _switch.Current < count ? _labels[_switch.Current] : "none")}' view={(NoView ? "none" : "ok")}");
                // The maximum restarts after each status line, so each line reports the peak for
                // one 30 s window.
                _passMsMax = 0.0;
            }
        }

        // Whether no vantage has a place to be — every one unresolved, disabled, gone or without a world
        // position.
        public bool NothingPlaceable => _switch.NothingPlaceable;

        // Scores and gates every vantage at one UT.
        private void Score(double ut, int count)
        {
            var rules = GameStationRules.Now();
            bool gated = CommandCameraTargets.Gated();
            // Outside gated mode, range is unlimited and TooFar never fires.
            double maxRange = gated
                ? GameVariables.Instance.GetDSNRange(CommandCameraTargets.NormLevel())
                : double.PositiveInfinity;
            OpticsKnobs over = _w.Authority.OpticsFor(_w.FlightId);
            double daylight = _w.DaylightStops();
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;

            for (int i = 0; i < count; i++)
            {
                Entry entry = _entries[i];
                _labels[i] = entry.Label;
                _keys[i] = entry.Key;
                VantageInput v = Gather(entry, ut, rules, maxRange, over, sun);
                _states[i] = NetworkMath.Gate(in v);
                // Only Ok vantages carry a score; the rest hold NaN. As a result, Best and the
                // switch compare scores of Ok rows only.
                _scores[i] = _states[i] == VantageState.Ok ? NetworkMath.Score(in v, daylight) : double.NaN;
                _occluders[i] = _states[i] == VantageState.Occluded ? v.Occluder : null;
            }
        }

        private VantageInput Gather(Entry e, double ut, GameStationRules rules, double maxRange,
            OpticsKnobs over, CelestialBody sun)
        {
            var v = default(VantageInput);
            CommandCameraSite site = e.Site;
            v.Resolved = site != null;
            if (site == null)
            {
                return v;
            }
            v.Disabled = !site.StationEnabled(rules);
            v.Gone = site.VantageGone;
            if (v.Disabled || v.Gone)
            {
                return v;
            }

            bool placed = Station(site, ut, out DVec3 station, out CelestialBody body);
            v.Placed = placed;
            if (!placed)
            {
                return v;
            }

            CraftFix fix = e.Known.Subject(ut);
            uint subject = e.Known.SubjectPersistentId;
            // A persistent id of 0 means there is no subject.
            v.IsSubject = site.HasVantage && subject != 0 && site.VantagePersistentId == subject;
            v.HasSubject = subject != 0;
            if (v.IsSubject || !v.HasSubject)
            {
                return v;
            }
            v.Fix = fix.State;
            if (!fix.Positioned)
            {
                return v;
            }

            DVec3 target = fix.World;
            DVec3 delta = target - station;
            v.RangeM = delta.Magnitude;
            v.TooFar = v.RangeM > maxRange;

            // `centre` is the body's centre. `dir` is the station's local vertical, used both for the
            // subject's elevation and for the sun's.
            DVec3 centre = ToD(body.position);
            DVec3 dir = (station - centre).Normalized;
            // A subject of unknown size is treated as 2 m in radius for the blocking test;
            // LosesSight uses the same figure.
            double targetRadius = double.IsNaN(fix.RadiusM) ? 2.0 : fix.RadiusM;

            e.Occlusion.UseSite(site);
            string terrainCause;
            string blocker = e.Occlusion.FindOccluder(station, target, out terrainCause, targetRadius);
            if (blocker != null)
            {
                // A station under its own horizon is not sighted at all — a different event from
                // something else cutting the sight line.
                if (blocker == body.bodyName)
                {
                    // The blocker is matched to the station's body by name.
                    v.BelowHorizon = true;
                }
                else
                {
                    v.Occluded = true;
                    v.Occluder = blocker;
                }
            }

            // This is the distance from the body's centre, not the height above the surface.
            double air = CommandCameraOptics.AirAt(body, (station - centre).Magnitude);
            double sunElevation = double.NaN;
            if (sun != null && sun != body)
            {
                DVec3 toSun              = (ToD(sun.position) - station).Normalized;
                // The clamp keeps rounding past ±1 from making Asin return NaN. Example: a dot
                // product of 0.5 gives a sun elevation of 30°. The elevation stays NaN when there
                // is no sun or the station's body is the sun.
                double sinSun            = Math.Max(-1.0, Math.Min(1.0, DVec3.Dot(toSun, dir)));
                sunElevation = Math.Asin(sinSun) * 180.0 / Math.PI;
            }
            OpticsKnobs knobs = over.Over(_w.ScoreKnobs(site));
            v.Optics = new OpticsSite
            {
                ResolutionArcsec = knobs.ResolutionArcsec,
                ZenithSeeingArcsec = knobs.SeeingArcsec,
                SeeingAirmassPower = knobs.SeeingAirmassPower,
                AirFactor = air,
                ElevationDeg = CommandCameraMath.ElevationDeg(delta, dir),
                SunElevationDeg = sunElevation,
            };
            return v;
        }

        // The station's world position on its own body.
        private static bool Station(CommandCameraSite site, double ut, out DVec3 station, out CelestialBody body)
        {
            station = default(DVec3);
            body = site.StationBody;
            if (site.HasVantage)
            {
                // A vantage vessel's position at the given time.
                if (!site.TryVantagePosition(ut, out Vector3d p, out string note))
                {
                    return false;
                }
                // The body is read again after the position query. A vessel vantage without a body
                // counts as unplaced.
                body = site.StationBody;
                station = ToD(p);
                return body != null;
            }
            if (body == null)
            {
                return false;
            }
            // A surface site is placed from its latitude, longitude and altitude on its body.
            station = ToD(body.GetWorldSurfacePosition(site.Latitude, site.Longitude, site.Altitude));
            return true;
        }

        private static bool LosesSight(Entry e, double ut, double horizonUt, int samples)
        {
            CommandCameraSite site = e.Site;
            // Written as !(x > 0) so that NaN, as well as a zero or negative window, predicts no
            // loss.
            if (site == null || !(horizonUt > 0))
            {
                return false;
            }
            if (!site.TryStationMotion(ut, out BodyMotion station))
            {
                return false;
            }
            if (!e.Known.SubjectMotion(ut, out BodyMotion target, out _, out double reach))
            {
                return false;
            }
            // Forecasting past the subject's own known motion would judge a position it may never take.
            horizonUt = Math.Min(horizonUt, reach - ut);
            if (!(horizonUt > 0))
            {
                return false;
            }
            double targetRadius = e.Known.SubjectRadiusM;
            if (double.IsNaN(targetRadius))
            {
                targetRadius = 2.0;
            }
            e.Occlusion.UseSite(site);
            if (!e.Forecast.Begin(ut, horizonUt, station, target, targetRadius))
            {
                return false;
            }
            // Samples start one step ahead of now and end at the window's edge. Example: a 100 s
            // window over 8 samples checks at +12.5 s, +25 s, and so on to +100 s.
            for (int i = 1; i <= samples; i++)
            {
                CommandTrackEvent track = e.Forecast.StateAt(ut + horizonUt * i / samples);
                // A position that cannot be placed is not treated as a loss.
                if (e.Forecast.Unplaced)
                {
                    return false;
                }
                if (track.Occluded)
                {
                    return true;
                }
            }
            return false;
        }

        // The network's stable vantage identity keys, in row order.
        public void SiteKeys(System.Collections.Generic.List<string> into)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                into.Add(_entries[i].Key);
            }
        }

        // Each vantage's last reading: identity, switch state and score (clarity stops, NaN when not
        // scored this pass).
        public void Readings(System.Collections.Generic.List<NetworkVantageReading> into)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                // Before resolution, the persistent id comes from the spec, and only for vessel
                // vantages.
                into.Add(new NetworkVantageReading
                {
                    SiteKey = e.Key,
                    Label = e.Label,
                    Kind = e.Site != null ? e.Site.Kind : KindOf(e.Spec.Vantage.Kind),
                    VantagePersistentId = e.Site != null ? e.Site.VantagePersistentId
                        : e.Spec.Vantage.Kind == CommandVantageKind.Vessel ? e.Spec.Vantage.PersistentId : 0u,
                    Active = i == _switch.Current,
                    Fallback = i == _fallback,
                    State = _states[i],
                    Score = _scores[i],
                    Occluder = _occluders[i],
                });
            }
        }

        private static SiteKind KindOf(CommandVantageKind kind)
        {
            switch (kind)
            {
                case CommandVantageKind.Vessel:
                    return SiteKind.Vessel;
                case CommandVantageKind.Surface:
                    return SiteKind.Surface;
                case CommandVantageKind.LaunchSite:
                    return SiteKind.LaunchSite;
                // Any other vantage kind reports as a station.
                default:
                    return SiteKind.Station;
            }
        }

        // A merge under a named vessel vantage is that same station's identity moving on — the site
        // objects in this network are the same ones every camera of the authority holds, so their own
        // handlers already followed; this only says the network noticed.
        private void OnMerged(uint oldPid, uint newPid)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                CommandCameraSite s = _entries[i].Site;
                // FollowMerge reports whether this site took the new id; a line is written only
                // then.
                if (s != null && s.HasVantage && s.FollowMerge(oldPid, newPid))
                {
                    UnityEngine.Debug.Log($"{Tag} cam={_w.FlightId} network vantage '{_entries[i].Label}'" +
                                          $" merged: persistentId={oldPid} -> {newPid}");
                }
            }
        }

        private static DVec3 ToD(Vector3d v)
        {
            return new DVec3(v.x, v.y, v.z);
        }

        private sealed class Entry
        {
            public NetworkVantageSpec Spec;
            public CommandCameraSite Site;
            public CommandCameraOcclusion Occlusion;
            public CommandCameraForecast Forecast;
            public IFixSource Known;
            public Func<double> FovMin;
            public Func<OpticsLens> Lens;
            public string Label;
            public string Key;
            public string Asked;

            public int Attempts;
            public float FirstAttemptAt;
            public float NextAttemptAt;
            public bool GaveUp;
            public bool LoggedPending;
        }
    }

    // The network's switch parameters — the authority's settings resolved, one object per camera.
    internal struct NetworkTuning
    {
        public const double DefaultMinHoldUt = 10.0;
        public const double DefaultMinHoldRealSeconds = 3.0;
        public const double DefaultMarginStops = 0.5;

        public double MinHoldUt;
        public double MinHoldRealSeconds;
        public double MarginStops;

        public static NetworkTuning Default
        {
            get
            {
                return new NetworkTuning
                {
                    MinHoldUt = NetworkTuning.DefaultMinHoldUt,
                    MinHoldRealSeconds = NetworkTuning.DefaultMinHoldRealSeconds,
                    MarginStops = NetworkTuning.DefaultMarginStops,
                };
            }
        }

        public bool Valid
        {
            // Each field must be finite and not negative; NaN fails.
            get { return AtLeastZero(MinHoldUt) && AtLeastZero(MinHoldRealSeconds) && AtLeastZero(MarginStops); }
        }

        private static bool AtLeastZero(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0.0;
        }

        // The UT length of a hold at the current warp rate: the larger of the UT hold and the real-time
        // hold scaled by the warp.
        public double HoldUtAt(double warp)
        {
            // Example: a 10 s UT hold and a 3 s real hold at 50× warp give max(10, 150) = 150 s
            // UT.
            return Math.Max(MinHoldUt, MinHoldRealSeconds * Math.Max(1.0, warp));
        }
    }

    // The switch's decision for one pass.
    internal struct NetworkPick
    {
        public int Index;
        public CutReason Reason;

        public static NetworkPick Stay
        {
            get { return new NetworkPick { Index = -1, Reason = CutReason.None }; }
        }

        public bool Cuts
        {
            // Stay carries index −1, so it never cuts.
            get { return Index >= 0; }
        }
    }

    // The network's pass arithmetic — no Unity objects, no I/O.
    internal static class NetworkMath
    {
        public const int MaxVantages = 64;

        // A pass runs at most once per this many real seconds unless forced.
        public const double PassRealSeconds = 0.5;

        // How far ahead, in real seconds at the current warp, a loss of sight counts as coming.
        public const double LossLeadRealSeconds = 1.0;

        // Forecast samples over the loss window and over an alternative's hold window.
        public const int LossSamples = 8;
        public const int HoldSamples = 4;

        // The longest UT span any forecast searches.
        public const double ForecastMaxUt = 3600.0;

        // The title a network is given when none is supplied.
        public const string DefaultName = "Camera network";

        // The longest a track label may be.
        public const int MaxLabelLength = 64;

        // Whether a caller may change a network owned by `owner`; a null or empty owner is free.
        public static bool MayChangeHostNetwork(string owner, string caller)
        {
            // The comparison is ordinal and case-sensitive. A null caller can change only a
            // network with a null or empty owner.
            return string.IsNullOrEmpty(owner) || string.Equals(owner, caller ?? "", StringComparison.Ordinal);
        }

        // Whether a vantage can answer for its subject. Disabled and gone are separate states so
        // the caller can say why there is nothing to show; the order of the rest is fixed because
        // it is what every failure log names.
        public static VantageState Gate(in VantageInput v)
        {
            if (!v.Resolved)
            {
                return VantageState.Unresolved;
            }
            if (v.Disabled)
            {
                return VantageState.Disabled;
            }
            if (v.Gone)
            {
                return VantageState.Gone;
            }
            if (!v.Placed)
            {
                return VantageState.Unplaced;
            }
            // A vantage standing on its own subject sees nothing of it but its own hardware. Judged
            // before fix or range: the subject's position under its own vantage would otherwise score
            // perfect.
            if (v.IsSubject)
            {
                return VantageState.IsSubject;
            }
            if (!v.HasSubject)
            {
                return VantageState.NoSubject;
            }
            if (v.Fix != CraftFixState.Positioned)
            {
                return VantageState.Unknown;
            }
            // TooFar is judged before horizon and blocking, so a far vantage that is also blocked
            // reports TooFar. Gather sets at most one of BelowHorizon and Occluded.
            if (v.TooFar)
            {
                return VantageState.TooFar;
            }
            if (v.BelowHorizon)
            {
                return VantageState.BelowHorizon;
            }
            if (v.Occluded)
            {
                return VantageState.Occluded;
            }
            return VantageState.Ok;
        }

        // The vantage's clarity in stops at its range and the daylight; higher is clearer.
        public static double Score(in VantageInput v, double daylightStops)
        {
            return OpticsModel.Assess(v.Optics, v.RangeM, daylightStops).ClarityStops;
        }

        // Whether a vantage has a place to be: resolved, enabled, present, not the subject itself,
        // placed and evaluated.
        public static bool Placeable(VantageState s)
        {
            // NoSubject, Unknown, TooFar, BelowHorizon, Occluded and Ok all count as placeable:
            // the camera can stand there even without a view.
            return s != VantageState.Unresolved
                && s != VantageState.Disabled
                && s != VantageState.Gone
                && s != VantageState.IsSubject
                && s != VantageState.Unplaced
                && s != VantageState.Pending;
        }

        // Codes for logs and anything that reads like an API.
        public static string Code(VantageState s)
        {
            switch (s)
            {
                case VantageState.Ok:
                    return "ok";
                case VantageState.Unresolved:
                    return "unresolved";
                case VantageState.Disabled:
                    return "disabled";
                case VantageState.Gone:
                    return "gone";
                case VantageState.IsSubject:
                    return "subject";
                case VantageState.NoSubject:
                    return "noSubject";
                case VantageState.Unknown:
                    return "unknown";
                case VantageState.TooFar:
                    return "tooFar";
                case VantageState.BelowHorizon:
                    return "belowHorizon";
                case VantageState.Unplaced:
                    return "unplaced";
                case VantageState.Pending:
                    return "pending";
                default:
                    // Any state not listed above, Occluded included, logs as occluded.
                    return "occluded";
            }
        }

        public static string Code(CutReason r)
        {
            switch (r)
            {
                case CutReason.Start:
                    return "start";
                case CutReason.Better:
                    return "better";
                case CutReason.Lost:
                    return "lost";
                case CutReason.Forecast:
                    return "forecast";
                case CutReason.Regained:
                    return "regained";
                case CutReason.Fallback:
                    return "fallback";
                case CutReason.Removed:
                    return "removed";
                case CutReason.Unplaceable:
                    return "unplaceable";
                default:
                    return "none";
            }
        }

        // A display label: the configured title, trimmed and capped; the site's display name or key when
        // none is given.
        public static string Label(string custom, string siteDisplayName, string siteKey)
        {
            // A title of only whitespace counts as none, and a null key gives an empty label. The
            // result is cut at 64 characters.
            string label = string.IsNullOrEmpty(custom) || custom.Trim().Length == 0
                ? (string.IsNullOrEmpty(siteDisplayName) ? siteKey ?? "" : siteDisplayName)
                : custom.Trim();
            return label.Length <= MaxLabelLength ? label : label.Substring(0, MaxLabelLength);
        }

        // Whether a station can be entered at all: a premise the network applies on top of each
        // vantage's own station rule.
        public static bool StationEnabled(bool extraStationsOn, bool isHome, bool isPermanent, bool otherLaunchSites)
        {
            // Home stations are always enabled. With extra stations on, every station is enabled;
            // otherwise a permanent station also needs other launch sites on.
            return extraStationsOn || isHome || (isPermanent && otherLaunchSites);
        }

        public static string StationOffReason(bool extraStationsOn, bool isHome, bool isPermanent, bool otherLaunchSites)
        {
            return StationEnabled(extraStationsOn, isHome, isPermanent, otherLaunchSites)
                ? null
                : "extraStationsOff";
        }

        // The clearest vantage that sees its subject; ties keep the current one, then the lowest index.
        public static int Best(VantageState[] states, double[] scores, int count, int current, int except = -1)
        {
            int best = -1;
            for (int i = 0; i < count; i++)
            {
                if (i == except || states[i] != VantageState.Ok)
                {
                    continue;
                }
                // On a tie, a later equal score replaces the best only when it is the current
                // vantage; otherwise the earlier index stays. Example: scores 2, 3, 3 pick row 2
                // when row 2 is current, and row 1 when row 0 is current.
                if (best < 0 || scores[i] > scores[best] || (scores[i] == scores[best] && i == current))
                {
                    best = i;
                }
            }
            return best;
        }

        // The one line a cut writes: reason, from and to with their scores, and every vantage's state.
        public static string CutLine(uint flightId, double ut, NetworkPick pick, int from,
            string[] labels, string[] keys, VantageState[] states, double[] scores, int count)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            bool hasFrom = from >= 0 && from < count;
            // The capacity is a rough guess for the line; the builder grows past it as needed.
            var b = new StringBuilder(160 + count * 40);
            b.Append("[Kerbcast][CMDCAM] cam=").Append(flightId.ToString(inv))
                .Append(" UT=").Append(ut.ToString("F2", inv))
                .Append(" event=network-cut reason=").Append(Code(pick.Reason))
                .Append(" from=").Append(hasFrom ? "'" + labels[from] + "' (" + keys[from] + ")" : "none")
                .Append(" to='").Append(labels[pick.Index]).Append("' (").Append(keys[pick.Index]).Append(')');
            if (hasFrom)
            {
                b.Append(" fromScore=").Append(Stops(states[from], scores[from], inv));
            }
            b.Append(" toScore=").Append(Stops(states[pick.Index], scores[pick.Index], inv)).Append(" vantages=[");
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    b.Append(", ");
                }
                b.Append('\'').Append(labels[i]).Append("' ").Append(Code(states[i]));
                if (states[i] == VantageState.Ok)
                {
                    b.Append(' ').Append(scores[i].ToString("F2", inv));
                }
            }
            return b.Append(']').ToString();
        }

        private static string Stops(VantageState s, double score, IFormatProvider inv)
        {
            return s != VantageState.Ok ? Code(s) : score.ToString("F2", inv);
        }
    }

    // The network's switching memory: the current vantage and the timing of the last cut.
    internal sealed class NetworkSwitch
    {
        private bool _removed;
        private double _cutUt = double.NaN;
        private double _cutReal = double.NaN;

        public int Current { get; private set; } = -1;

        // Whether no vantage currently sees the subject.
        public bool NoView { get; private set; }

        // Whether no vantage has a place to be right now — every one unresolved, disabled, gone or without
        // a world position.
        public bool NothingPlaceable { get; private set; }

        // Decides one pass. `clearAhead` marks the alternatives that stay clear through a hold, given only
        // when the current vantage is about to lose its subject. Timing arrives as the caller's UT and
        // real-time read, so the core stays testable off-game.
        public NetworkPick Decide(VantageState[] states, double[] scores, int count, int fallback,
            bool lossSoon, bool[] clearAhead, double ut, double real, NetworkTuning tuning)
        {
            // This is set before the empty check, so an empty list reports nothing placeable.
            NothingPlaceable = FirstPlaceable(states, count) < 0;
            if (count <= 0)
            {
                return NetworkPick.Stay;
            }
            int best = NetworkMath.Best(states, scores, count, Current);

            if (Current < 0 || Current >= count)
            {
                // A pick is a Start only when no vantage has been taken up since this switch was
                // made. After a removal, the same kind of pick is reported as Removed.
                bool start = Current < 0 && !_removed;
                int pick = best >= 0 ? best
                    : (fallback >= 0 && fallback < count && NetworkMath.Placeable(states[fallback]) ? fallback
                       : FirstPlaceable(states, count));
                // NoView records whether any vantage sees the subject, even when the pick is the
                // fallback or merely the first placeable row.
                NoView = best < 0;
                if (pick >= 0)
                {
                    return new NetworkPick { Index = pick, Reason = start ? CutReason.Start : CutReason.Removed };
                }
                return NetworkPick.Stay;
            }

            if (states[Current] != VantageState.Ok)
            {
                if (best >= 0)
                {
                    // The cut is Regained when the previous pass had already found no view. It is
                    // Lost when the current vantage saw its subject until now.
                    CutReason why = NoView ? CutReason.Regained : CutReason.Lost;
                    NoView = false;
                    return new NetworkPick { Index = best, Reason = why };
                }
                NoView = true;
                // The switch cuts to the fallback only when it is not already current and has a
                // place.
                if (fallback >= 0 && fallback < count && fallback != Current && NetworkMath.Placeable(states[fallback]))
                {
                    return new NetworkPick { Index = fallback, Reason = CutReason.Fallback };
                }
                // The current vantage is still placeable but sees nothing: keep it over an unplaceable one.
                if (NetworkMath.Placeable(states[Current]))
                {
                    return NetworkPick.Stay;
                }
                int any = FirstPlaceable(states, count);
                if (any < 0)
                {
                    return NetworkPick.Stay;
                }
                // When neither the current vantage nor the fallback has a place, the first row
                // that does is taken.
                return new NetworkPick { Index = any, Reason = CutReason.Unplaceable };
            }
            NoView = false;

            // A loss ahead: cut to the clearest alternative that stays clear, ahead of the loss.
            if (lossSoon)
            {
                // Forecast cuts ignore both the hold and the margin: a coming loss outranks a
                // recent cut. The strictly clearest alternative wins, and the lowest index wins a
                // tie.
                int soon = -1;
                for (int i = 0; i < count; i++)
                {
                    if (i == Current || states[i] != VantageState.Ok)
                    {
                        continue;
                    }
                    // When clearAhead is null, every Ok alternative is eligible.
                    if (clearAhead != null && !clearAhead[i])
                    {
                        continue;
                    }
                    if (soon < 0 || scores[i] > scores[soon])
                    {
                        soon = i;
                    }
                }
                if (soon >= 0)
                {
                    return new NetworkPick { Index = soon, Reason = CutReason.Forecast };
                }
            }

            // The current vantage holds for the minimum time in both UT and real time; once the hold is
            // over, an alternative clearer by the margin takes over.
            bool holdsOver = !(ut >= _cutUt && ut - _cutUt < tuning.MinHoldUt)
                           && !(real - _cutReal < tuning.MinHoldRealSeconds);
            // `holdsOver` is true once both holds are over, not while one runs. Before any cut,
            // _cutUt and _cutReal are NaN, every comparison is false, and the holds count as over.
            // A UT earlier than the last cut, as when time moves back, also ends the UT hold.
            // Example with defaults: after a cut at UT 100 and real 50 s, a clearer vantage can
            // take over at UT 110 and real 53 s, and only if it beats the current score by 0.5
            // stops.
            if (holdsOver && best >= 0 && best != Current && scores[best] >= scores[Current] + tuning.MarginStops)
            {
                return new NetworkPick { Index = best, Reason = CutReason.Better };
            }
            return NetworkPick.Stay;
        }

        // Takes up a vantage: its hold timing restarted.
        public void CutTo(int index, double ut, double real)
        {
            Current = index;
            // A real cut ends any pending removal and restarts both holds.
            _removed = false;
            _cutUt = ut;
            _cutReal = real;
        }

        // Moves the current vantage to `index` without restarting its hold timing, or to none when the
        // current vantage left the list. A removed vantage is no loss, it is a change of network.
        public void Renumber(int index)
        {
            // A removal is remembered through further renumbers while nothing is current, so the
            // next pick reports Removed rather than Start until CutTo clears it. Hold timing is
            // left untouched.
            _removed = index < 0 && (Current >= 0 || _removed);
            Current = index;
        }

        private static int FirstPlaceable(VantageState[] states, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (NetworkMath.Placeable(states[i]))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
