using System;
using System.Collections.Generic;
using UnityEngine;
using Vessel = global::Vessel;

namespace Kerbcast
{
    // The subject source backed by the game itself.
    //
    // A subject is a Vessel or a ProtoVessel, so a craft keeps a place whether or not it is
    // loaded. What a craft is called and what kind it is also come from the game:
    // Vessel.GetDisplayName(), VesselType and DiscoveryInfo.
    sealed class TruthFixSource : IFixSource
    {
        const string Tag = "[Kerbcast][CMDCAM]";

        // Craft that can be picked as a subject: no debris, space objects, unknowns, flags,
        // kerbals on EVA, dropped parts or deployed science.
        static bool Eligible(VesselType t) =>
            t != VesselType.Debris &&
            t != VesselType.SpaceObject &&
            t != VesselType.Unknown &&
            t != VesselType.Flag &&
            t != VesselType.EVA &&
            t != VesselType.DroppedPart &&
            t != VesselType.DeployedScienceController &&
            t != VesselType.DeployedSciencePart &&
            t != VesselType.DeployedGroundPart;

        // Kinds left out of lists.
        static bool Listed(VesselType t) =>
            t != VesselType.Flag &&
            t != VesselType.Unknown &&
            t != VesselType.DroppedPart &&
            t != VesselType.DeployedSciencePart &&
            t != VesselType.DeployedGroundPart;

        readonly SubjectSelection _selection;
        readonly SubjectTrack _track;
        readonly TruthResolveGate _gate;

        public TruthFixSource(SubjectSelection selection, SubjectTrack track, Func<bool> truthActive = null)
        {
            _selection = selection;
            _track = track;
            // The inert Scope instance takes this path; _gate stays null, and every member guards
            // on _selection before it uses it.
            if (_selection == null) return;      // Scope: nothing is wired, Subject answers Unknown
            _gate = new TruthResolveGate(truthActive, Resolve);
            // Every later change to the selection goes through the gate rather than resolving
            // straight away.
            _selection.Changed = _gate.Changed;
            _track.Clear(_selection.FollowActive);
            _gate.Changed();       // mode/name may have been restored before the reference existed
            LockChanged();         // the reference may attach after the persisted lock is restored
        }

        // No default target is a resolved state: drop the subject and empty the published id.
        public void LockChanged()
        {
            // With no default target, Forget empties the identity, and the published id is zeroed
            // to match it.
            if (_selection == null || !NoDefault()) return;
            _track.Forget();
            _selection.ResolvedPersistentId = 0;
        }

        public bool KnowsWhatIsDrawn => true;

        public bool ListsUnplacedByCareerRules => true;

        public bool IdentityIsKsp => true;

        public uint SubjectPersistentId => _track == null ? 0u : _track.PersistentId;
        public string SubjectName => (_track == null ? null : _track.Name) ?? "";

        public CraftFix Subject(double ut)
        {
            // Unwired: there is no subject to report.
            if (_selection == null) return CraftFix.Unknown(0u);
            _gate.BeforeRead();
            var fix = CraftFix.Unknown(0u);
            bool located = LocateSubject(ut, out fix.World, out fix.Body, out fix.Live);
            fix.PersistentId = _track.PersistentId;
            fix.Name = _track.Name ?? "";
            // Positioned when placed, Identified when only the id is known, Unknown otherwise.
            fix.State = located ? CraftFixState.Positioned
                      : fix.PersistentId != 0 ? CraftFixState.Identified
                      : CraftFixState.Unknown;
            // No body is reported without a place, even when the track found a body but failed to
            // place the subject.
            if (!located) fix.Body = null;
            return fix;
        }

        public CraftFix SubjectAlong(double ut) => Subject(ut);

        public double SubjectKeptFromUt => double.NaN;

        // The epoch of an unloaded subject's orbit; negative infinity for a loaded subject, a
        // surface subject, or none.
        public double SubjectPathFromUt
        {
            get
            {
                // Only an unloaded subject in orbit has a path epoch; a loaded vessel's orbit
                // changes under thrust.
                if (_track == null || _track.Loaded != null
                    || !_track.TryMotion(out var o, out bool surface) || o == null)
                    return double.NegativeInfinity;
                return o.epoch;
            }
        }

        public double SubjectKeptSpeedBound(double fromUt, double toUt, Func<double, int, double> toFrame) => double.NaN;

        public bool SubjectMotion(double ut, out BodyMotion motion, out double validFromUt, out double validUntilUt)
        {
            motion = default;
            validFromUt = double.NegativeInfinity;
            validUntilUt = double.PositiveInfinity;
            if (_selection == null) return false;
            _gate.BeforeRead();
            if (!_track.TryMotion(out var o, out bool surface)) return false;
            if (o != null)
            {
                if (o.referenceBody == null) return false;
                motion = BodyMotion.OnOrbit(o);
                return true;
            }
            // A vessel on a body holds one point in the body's frame: that is its whole motion.
            if (!surface || !LocateSubject(ut, out var world, out var body, out bool liveNow) || body == null) return false;
            motion = BodyMotion.OnSurface(body, new Vector3d(world.X, world.Y, world.Z));
            return true;
        }

        // The drawn subject's size; NaN until something is drawn.
        public double SubjectRadiusM => _drawn == null ? double.NaN : _drawn.Radius;

        public bool SubjectShape(out DVec3 centreOffset, out double radiusM)
        {
            centreOffset = default;
            radiusM = double.NaN;
            return _drawn != null && _drawn.FramingShape(out centreOffset, out radiusM);
        }

        // ---- What is actually drawn ------------------------------------------------------------

        DrawnSubject _drawn;
        public void MeasureWith(DrawnSubject drawn) => _drawn = drawn;

        // ---- FOV and list reports: any craft KSP knows -----------------------------------------

        // These resolve any craft, loaded or unloaded, not only the current subject.
        public bool Knows(uint persistentId)
        {
            if (persistentId == 0) return false;
            // A live vessel counts only while it is not DEAD, whereas Find below accepts it in any
            // state.
            if (FlightGlobals.FindVessel(persistentId, out var live) && live != null && live.state != Vessel.State.DEAD)
                return true;
            var protos = HighLogic.CurrentGame?.flightState?.protoVessels;
            if (protos == null) return false;
            for (int i = 0; i < protos.Count; i++)
                if (SubjectTrack.RecordCounts(protos[i]) && protos[i].persistentId == persistentId) return true;
            return false;
        }

        public CraftFix Find(uint persistentId, double ut)
        {
            if (persistentId == 0) return CraftFix.Unknown(0u);
            if (FlightGlobals.FindVessel(persistentId, out var live) && live != null)
                return Fix(live, ut, true);
            var protos = HighLogic.CurrentGame?.flightState?.protoVessels;
            if (protos != null)
                foreach (var pv in protos)
                    if (SubjectTrack.RecordCounts(pv) && pv.persistentId == persistentId) return Fix(pv, ut, true);
            return CraftFix.Unknown(persistentId);
        }

        static readonly HashSet<uint> Seen = new HashSet<uint>();

        public void List(double ut, uint exceptPersistentId, bool place, List<CraftFix> into)
        {
            // Seen is static, so List and its caller's buffer must only be used from one thread at
            // a time.
            Seen.Clear();

            // Loaded first, then saved records the loaded list does not already carry, so no
            // craft is listed twice.
            var living = FlightGlobals.Vessels;
            if (living != null)
                foreach (var v in living)
                {
                    // The excluded id is still not added to Seen here, so the record check below
                    // has to skip it separately.
                    if (v == null || v.persistentId == exceptPersistentId || !Listed(v.vesselType)) continue;
                    if (!Seen.Add(v.persistentId)) continue;
                    into.Add(Fix(v, ut, place));
                }

            var protos = HighLogic.CurrentGame?.flightState?.protoVessels;
            if (protos != null)
                foreach (var pv in protos)
                {
                    if (!SubjectTrack.RecordCounts(pv) || !Listed(pv.vesselType)) continue;
                    if (Seen.Contains(pv.persistentId)) continue;
                    if (pv.persistentId == exceptPersistentId) continue;
                    Seen.Add(pv.persistentId);
                    into.Add(Fix(pv, ut, place));
                }
        }

        // ---------------------------------------------------------------------------------------
        // Picking a target: the craft chosen by persistentId while it still exists; otherwise the
        // most recently launched craft by name, falling back to the most recently launched at
        // all. A subject may be a craft that is not loaded.
        // ---------------------------------------------------------------------------------------

        void Resolve()
        {
            if (NoDefault()) { _track.Forget(); _selection.ResolvedPersistentId = 0; return; }
            _track.Clear(_selection.FollowActive);
            // Resetting the timer lets the next LocateSubject pick again at once, instead of
            // waiting out RepickSeconds.
            _repickAt = float.MinValue;
            if (!_selection.FollowActive) Pick();
            _selection.ResolvedPersistentId = _track.PersistentId;
        }

        bool NoDefault() => _selection.Locked && _selection.ChosenPersistentId == 0;

        bool LocateSubject(double ut, out DVec3 world, out CelestialBody body, out bool live)
        {
            world = default;
            body = null;
            live = false;

            if (NoDefault())
            {
                // Mode cycled to 0 (or Clear): forget before any fix this frame reads identity.
                if (_track.PersistentId != 0 || _track.Following) _track.Forget();
                _selection.ResolvedPersistentId = 0;
                return false;
            }

            // Without a place, a new pick is tried at most once every RepickSeconds.
            bool ok;
            if (!_track.Following && !_track.HasPosition)
            {
                // Unscaled time keeps the retry interval in real seconds, unaffected by time warp
                // or pause.
                if (Time.unscaledTime < _repickAt) ok = false;
                else
                {
                    Pick();
                    ok = _track.HasPosition && _track.TryLocate(ut, out world, out body, out live);
                }
            }
            else
                ok = _track.TryLocate(ut, out world, out body, out live);

            _selection.ResolvedPersistentId = _track.PersistentId;
            return ok;
        }

        void Pick()
        {
            // The timer is armed before the search, so even a pick that throws waits RepickSeconds
            // before the next try.
            _repickAt = Time.unscaledTime + RepickSeconds;
            _track.Release();
            // A chosen id that still exists, or a follow fallback, ends the pick here; otherwise
            // the default rules below apply.
            if (_selection.ChosenPersistentId != 0 && PickById()) return;

            Vessel bestLive = null;
            ProtoVessel bestProto = null;
            double bestLaunch = double.MinValue;

            string wantedName = _selection.WantedName;
            // The wanted name is used as it stands; only the candidate's name is trimmed before
            // the comparison.
            bool named = wantedName.Length > 0;
            bool nameFound = false;

            // Loaded craft first; saved records are only searched when no loaded craft qualified.
            var living = FlightGlobals.Vessels;
            if (living != null)
                foreach (var v in living)
                {
                    if (v == null || !Eligible(v.vesselType)) continue;
                    Consider(v.vesselName, v.launchTime, wantedName, named, ref nameFound, ref bestLaunch,
                        () => { bestLive = v; bestProto = null; });
                }

            // Only when no loaded craft qualified are the saved records searched, so a loaded
            // craft always beats a newer unloaded one.
            if (bestLive == null)
            {
                var protos = HighLogic.CurrentGame?.flightState?.protoVessels;
                if (protos != null)
                    foreach (var pv in protos)
                    {
                        if (!SubjectTrack.RecordCounts(pv) || !Eligible(pv.vesselType)) continue;
                        Consider(pv.vesselName, pv.launchTime, wantedName, named, ref nameFound, ref bestLaunch,
                            () => { bestProto = pv; bestLive = null; });
                    }
            }

            if (named && !nameFound)
                Debug.LogWarning(Tag + " no craft named '" + wantedName
                    + "' (CommandCameraTargetName); falling back to the most recently launched craft");

            try
            {
                if (bestLive != null) _track.Adopt(bestLive);
                else if (bestProto != null) _track.Adopt(bestProto);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(Tag + " target could not be located: " + ex.Message);
                _track.DropPosition();
            }

            if (!_track.HasPosition)
            {
                Debug.LogWarning(string.Format("{0} no launched craft to watch; retrying every {1:F0}s",
                    Tag, RepickSeconds));
                return;
            }

            Debug.Log(Tag + string.Format(" target chosen: vessel='{0}' persistentId={1} situation={2} ",
                _track.Name, _track.PersistentId, _track.Situation)
                + "source=" + (bestLive != null ? "vessel" : "protovessel")
                + " position=" + (_track.OnSurface ? "surface" : "orbit")
                + " launchedFrom=" + (string.IsNullOrEmpty(_track.LaunchedFrom) ? "?" : _track.LaunchedFrom)
                + " " + (named ? "by name '" + wantedName + "'" : "most recently launched"));
        }

        // Follow a pick made by persistentId. When no craft has that id any more, the choice is
        // dropped and the default target applies again.
        bool PickById()
        {
            uint id = _selection.ChosenPersistentId;
            Vessel bestLive = null;
            ProtoVessel bestProto = null;

            var living = FlightGlobals.Vessels;
            if (living != null)
                foreach (var v in living)
                    if (v != null && v.persistentId == id) { bestLive = v; break; }
            if (bestLive == null)
            {
                var protos = HighLogic.CurrentGame?.flightState?.protoVessels;
                if (protos != null)
                    foreach (var pv in protos)
                        if (SubjectTrack.RecordCounts(pv) && pv.persistentId == id) { bestProto = pv; break; }
            }
            if (bestLive == null && bestProto == null)
            {
                Debug.LogWarning(string.Format("{0} no craft with persistentId={1}; back to the default target",
                    Tag, id));
                _selection.DropChoice();
                // True here stops Pick from choosing a default when the lock says there should be
                // none.
                if (NoDefault()) { _track.Forget(); return true; }
                _track.Follow(_selection.FollowActive);
                // When following, the active vessel is the answer; otherwise false lets Pick fall
                // through to the default rules.
                return _selection.FollowActive;
            }

            try
            {
                if (bestLive != null) _track.Adopt(bestLive);
                else _track.Adopt(bestProto);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(Tag + " chosen target could not be located: " + ex.Message);
                _track.DropPosition();
                // True keeps the chosen craft even without a place, so Pick does not swap it for a
                // default.
                return true;
            }

            Debug.Log(Tag + string.Format(" target chosen: vessel='{0}' persistentId={1} situation={2} ",
                _track.Name, _track.PersistentId, _track.Situation)
                + "source=" + (bestLive != null ? "vessel" : "protovessel")
                + " position=" + (_track.OnSurface ? "surface" : "orbit") + " by persistentId"); return true;
        }

        static void Consider(string name, double launchTime, string wantedName, bool named,
            ref bool nameFound, ref double bestLaunch, Action take)
        {
            bool nameMatch = named && string.Equals((name ?? "").Trim(), wantedName, StringComparison.OrdinalIgnoreCase);
            if (nameMatch && !nameFound)
            {
                nameFound = true;
                // The first name match resets the best launch time, so any matching craft beats
                // every unnamed one picked earlier.
                bestLaunch = double.MinValue;
            }
            // Once any name has matched, only matching names can replace the best.
            if (nameFound && !nameMatch) return;
            // On equal launch times the craft seen first is kept.
            if (launchTime <= bestLaunch) return;
            bestLaunch = launchTime;
            take();
        }

        // ---------------------------------------------------------------------------------------

        static CraftFix Fix(Vessel v, double ut, bool place)
        {
            var fix = CraftFix.Unknown(v.persistentId);
            fix.Name = v.GetDisplayName() ?? "";
            fix.Kind = v.vesselType.ToString();
            // A loaded vessel without discovery info is treated as owned.
            fix.Discovery = v.DiscoveryInfo != null ? v.DiscoveryInfo.Level : DiscoveryLevels.Owned;
            fix.State = CraftFixState.Listed;
            if (place && TryPosition(v, ut, out var p))
            {
                fix.State = CraftFixState.Positioned;
                fix.World = new DVec3(p.x, p.y, p.z);
                fix.Body = v.mainBody;
            }
            return fix;
        }

        static CraftFix Fix(ProtoVessel pv, double ut, bool place)
        {
            var fix = CraftFix.Unknown(pv.persistentId);
            fix.Name = Localised(pv.vesselName);
            fix.Kind = pv.vesselType.ToString();
            fix.Discovery = ProtoLevel(pv);
            fix.State = CraftFixState.Listed;
            if (place && TryPosition(pv, ut, out var p, out var body))
            {
                fix.State = CraftFixState.Positioned;
                fix.World = new DVec3(p.x, p.y, p.z);
                fix.Body = body;
            }
            return fix;
        }

        // Where a vessel is. Loaded: GetWorldPos3D for a packed vessel, CoMD otherwise.
        // Unloaded: its orbit at ut, or a spot on its body for a surface situation.
        static bool TryPosition(Vessel v, double ut, out Vector3d world)
        {
            world = default;
            if (v.mainBody == null) return false;
            if (v.loaded)
            {
                world = v.packed ? v.GetWorldPos3D() : v.CoMD;
                return true;
            }
            if (SubjectTrack.IsSurface(v.situation))
            {
                world = v.mainBody.GetWorldSurfacePosition(v.latitude, v.longitude, v.altitude);
                return true;
            }
            if (v.orbit == null) return false;
            world = v.orbit.getPositionAtUT(ut);
            return true;
        }

        static bool TryPosition(ProtoVessel pv, double ut, out Vector3d world, out CelestialBody body)
        {
            world = default;
            body = null;
            var so = pv.orbitSnapShot;
            if (so == null) return false;
            var bodies = FlightGlobals.Bodies;
            int i = so.ReferenceBodyIndex;
            // A record whose body index is out of range gets no place, unlike SubjectTrack, which
            // falls back to the home body.
            if (bodies == null || i < 0 || i >= bodies.Count || bodies[i] == null) return false;
            try
            {
                if (SubjectTrack.IsSurface(pv.situation))
                    world = bodies[i].GetWorldSurfacePosition(pv.latitude, pv.longitude, pv.altitude);
                else
                    world = so.Load().getPositionAtUT(ut);
                body = bodies[i];
                return true;
            }
            catch (Exception) { return false; }
        }

        static DiscoveryLevels ProtoLevel(ProtoVessel pv)
        {
            string s = pv.discoveryInfo?.GetValue("state");
            // A missing or unreadable state counts as owned.
            return int.TryParse(s, out int v) ? (DiscoveryLevels)v : DiscoveryLevels.Owned;
        }

        // Names saved as localisation keys are shown as the game's own text for them.
        static string Localised(string name)
        {
            // Only names that start with '#' go through the localiser; a failed lookup shows the
            // raw key.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("#", StringComparison.Ordinal)) return name ?? "";
            try { return KSP.Localization.Localizer.Format(name); }
            catch (Exception) { return name; }
        }

        const float RepickSeconds = 5f;
        float _repickAt = float.MinValue;

        // Inert: no selection, no track, nothing reads.
        public static readonly TruthFixSource Scope = new TruthFixSource(null, null);
    }
}
