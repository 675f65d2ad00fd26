/*
 * Answers craft queries for a camera from the game's live vessels and saved proto-vessel records.
 * Subject and SubjectMotion call the gate's BeforeRead first; the gate was built with Resolve as
 * its callback and installed as the selection's Changed hook. They then locate the tracked craft
 * through SubjectTrack. When nothing is followed or held, Pick chooses a craft, at most once per
 * RepickSeconds. Knows, Find and List look up any craft by persistentId, checking live vessels
 * before proto records. Selection, track and gate are shared state that the subject methods read
 * and update, including the selection's ResolvedPersistentId.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    // Command-camera subject taken from the game's own vessel records: a chosen persistentId, else a craft
    // by name, else the most recently launched craft.
    internal sealed class TruthFixSource : IFixSource
    {
        private const string Tag = "[Kerbcast][CMDCAM]";
        private const float RepickSeconds = 5f;
        /// <summary>
        /// Discovery value given when no level can be read.
        /// </summary>
        private const DiscoveryLevels NoDiscovery = unchecked((DiscoveryLevels)(-1));

        /// <summary>
        /// Instance without a selection: subject queries return Unknown or defaults, while Knows,
        /// Find and List still work because they only read game data.
        /// </summary>
        public static readonly TruthFixSource Scope = new TruthFixSource(null, null, null);
        /// <summary>
        /// Static and shared: List clears it on entry, so List calls on any instances must not
        /// overlap.
        /// </summary>
        private static readonly HashSet<uint> Seen = new HashSet<uint>();

        private readonly SubjectSelection _selection;
        private readonly SubjectTrack _track;
        private readonly TruthResolveGate _gate;
        private DrawnSubject _drawn;
        /// <summary>
        /// float.MinValue lets a pick run immediately; Pick moves it RepickSeconds ahead.
        /// </summary>
        private float _repickAt = float.MinValue;

        public TruthFixSource(SubjectSelection selection, SubjectTrack track, Func<bool> truthActive = null)
        {
            _selection = selection;
            _track = track;
            // Without a selection no gate is built, and each subject member checks _selection or
            // _track before using them. A selection given without a track would fail on the next
            // line.
            if (_selection == null) return;
            _gate = new TruthResolveGate(truthActive, Resolve);
            _selection.Changed = _gate.Changed;
            _track.Clear(_selection.FollowActive);
            _gate.Changed();
            LockChanged();
        }

        /// <summary>
        /// When the selection is locked with no choice, the subject is dropped at once rather than
        /// on the next read.
        /// </summary>
        public void LockChanged()
        {
            if (_selection == null || !NoDefault()) return;
            _track.Forget();
            _selection.ResolvedPersistentId = 0u;
        }

        public bool KnowsWhatIsDrawn
        {
            get { return true; }
        }

        public bool ListsUnplacedByCareerRules
        {
            get { return true; }
        }

        public bool IdentityIsKsp
        {
            get { return true; }
        }

        public uint SubjectPersistentId
        {
            get { return _track == null ? 0u : _track.PersistentId; }
        }

        public string SubjectName
        {
            get { return _track == null ? "" : _track.Name ?? ""; }
        }

        public CraftFix Subject(double ut)
        {
            if (_selection == null) return CraftFix.Unknown(0u);
            _gate.BeforeRead();
            CraftFix fix = CraftFix.Unknown(0u);
            bool located = LocateSubject(ut, out fix.World, out fix.Body, out fix.Live);
            fix.PersistentId = _track.PersistentId;
            fix.Name = _track.Name ?? "";
            // Positioned when located; Listed when a craft is tracked but cannot be placed now;
            // Unknown when nothing is tracked.
            fix.State = located ? CraftFixState.Positioned
                : fix.PersistentId != 0u ? CraftFixState.Listed
                : CraftFixState.Unknown;
            // Body is cleared when the craft is not located, so an unpositioned fix never carries
            // a body.
            if (!located) fix.Body = null;
            return fix;
        }

        public CraftFix SubjectAlong(double ut)
        {
            return Subject(ut);
        }

        public double SubjectKeptFromUt
        {
            get { return double.NaN; }
        }

        public double SubjectPathFromUt
        {
            get
            {
                Orbit orbit;
                bool onSurface;
                // A path start is reported only for a craft that is not loaded and moves on an
                // orbit, and it is that orbit's epoch; every other case gives negative infinity.
                if (_track == null || _track.Loaded != null || !_track.TryMotion(out orbit, out onSurface) || orbit == null)
                    return double.NegativeInfinity;
                return orbit.epoch;
            }
        }

        public double SubjectKeptSpeedBound(double fromUt, double toUt, Func<double, int, double> toFrame)
        {
            return double.NaN;
        }

        public bool SubjectMotion(double ut, out BodyMotion motion, out double validFromUt, out double validUntilUt)
        {
            motion = default(BodyMotion);
            validFromUt = double.NegativeInfinity;
            // The validity window is unbounded in every case.
            validUntilUt = double.PositiveInfinity;
            if (_selection == null) return false;
            _gate.BeforeRead();

            Orbit orbit;
            bool onSurface;
            if (!_track.TryMotion(out orbit, out onSurface)) return false;
            // An orbit takes precedence over the surface flag; a surface craft is pinned to its
            // body at the located position.
            if (orbit != null)
            {
                if (orbit.referenceBody == null) return false;
                motion = BodyMotion.OnOrbit(orbit);
                return true;
            }

            DVec3 world;
            CelestialBody body;
            bool live;
            if (!onSurface || !LocateSubject(ut, out world, out body, out live) || body == null) return false;
            motion = BodyMotion.OnSurface(body, new Vector3d(world.X, world.Y, world.Z));
            return true;
        }

        public double SubjectRadiusM
        {
            get { return _drawn == null ? double.NaN : _drawn.Radius; }
        }

        public bool SubjectShape(out DVec3 centreOffset, out double radiusM)
        {
            centreOffset = default(DVec3);
            radiusM = double.NaN;
            // Without a DrawnSubject from MeasureWith, there is no shape and the radius stays NaN.
            return _drawn != null && _drawn.FramingShape(out centreOffset, out radiusM);
        }

        public void MeasureWith(DrawnSubject drawn)
        {
            _drawn = drawn;
        }

        public bool Knows(uint persistentId)
        {
            if (persistentId == 0u) return false;
            Vessel vessel;
            // A dead live vessel does not count, but a proto record with the same id can still
            // make this true.
            if (FlightGlobals.FindVessel(persistentId, out vessel) && vessel != null && vessel.state != Vessel.State.DEAD)
                return true;
            List<ProtoVessel> protos = HighLogic.CurrentGame?.flightState?.protoVessels;
            if (protos == null) return false;
            for (int i = 0; i < protos.Count; i++)
            {
                if (SubjectTrack.RecordCounts(protos[i]) && protos[i].persistentId == persistentId) return true;
            }
            return false;
        }

        public CraftFix Find(uint persistentId, double ut)
        {
            if (persistentId == 0u) return CraftFix.Unknown(0u);
            Vessel vessel;
            // Unlike Knows, Find accepts a live vessel in any state, and it always tries to place
            // the craft.
            if (FlightGlobals.FindVessel(persistentId, out vessel) && vessel != null) return Fix(vessel, ut, true);
            List<ProtoVessel> protos = HighLogic.CurrentGame?.flightState?.protoVessels;
            if (protos != null)
            {
                foreach (ProtoVessel pv in protos)
                {
                    if (SubjectTrack.RecordCounts(pv) && pv.persistentId == persistentId) return Fix(pv, ut, true);
                }
            }
            // Unknown, but carrying the requested id, unlike the 0 id returned when no id is
            // given.
            return CraftFix.Unknown(persistentId);
        }

        /// <summary>
        /// Appends to into without clearing it. Each craft is listed once, live vessels first and
        /// then proto records with unseen ids, and exceptPersistentId is left out. With place
        /// false, every entry stays Listed.
        /// </summary>
        public void List(double ut, uint exceptPersistentId, bool place, List<CraftFix> into)
        {
            Seen.Clear();
            List<Vessel> vessels = FlightGlobals.Vessels;
            if (vessels != null)
            {
                foreach (Vessel v in vessels)
                {
                    // Seen.Add also drops duplicate ids among live vessels.
                    if (v != null && v.persistentId != exceptPersistentId && Listed(v.vesselType) && Seen.Add(v.persistentId))
                        into.Add(Fix(v, ut, place));
                }
            }
            List<ProtoVessel> protos = HighLogic.CurrentGame?.flightState?.protoVessels;
            if (protos != null)
            {
                foreach (ProtoVessel pv in protos)
                {
                    if (SubjectTrack.RecordCounts(pv) && Listed(pv.vesselType) && !Seen.Contains(pv.persistentId) && pv.persistentId != exceptPersistentId)
                    {
                        Seen.Add(pv.persistentId);
                        into.Add(Fix(pv, ut, place));
                    }
                }
            }
        }

        /// <summary>
        /// Called through the gate. With no default, the track is forgotten. Otherwise the track
        /// restarts from the follow setting, the repick delay is lifted, and a fixed target is
        /// picked immediately.
        /// </summary>
        private void Resolve()
        {
            if (NoDefault())
            {
                _track.Forget();
                _selection.ResolvedPersistentId = 0u;
                return;
            }
            _track.Clear(_selection.FollowActive);
            _repickAt = float.MinValue;
            if (!_selection.FollowActive) Pick();
            _selection.ResolvedPersistentId = _track.PersistentId;
        }

        // Locked with nothing chosen: the camera has no subject at all.
        private bool NoDefault()
        {
            return _selection.Locked && _selection.ChosenPersistentId == 0u;
        }

        private bool LocateSubject(double ut, out DVec3 world, out CelestialBody body, out bool live)
        {
            world = default(DVec3);
            body = null;
            live = false;
            // Rechecked on every read, so a lock set between resolves still empties the subject.
            if (NoDefault())
            {
                if (_track.PersistentId != 0u || _track.Following) _track.Forget();
                _selection.ResolvedPersistentId = 0u;
                return false;
            }
            bool located;
            // Nothing is followed or held, so a new pick is tried once the repick delay has
            // passed; a missing craft costs one scan per RepickSeconds rather than one per read.
            if (!_track.Following && !_track.HasPosition)
            {
                if (Time.unscaledTime < _repickAt)
                {
                    located = false;
                }
                else
                {
                    Pick();
                    // TryLocate is attempted only if the pick produced a position.
                    located = _track.HasPosition && _track.TryLocate(ut, out world, out body, out live);
                }
            }
            else
            {
                located = _track.TryLocate(ut, out world, out body, out live);
            }
            // Published on every read, failures included, so the selection shows what is tracked
            // now.
            _selection.ResolvedPersistentId = _track.PersistentId;
            return located;
        }

        private void Pick()
        {
            // The delay is set before searching, so even a failed pick waits RepickSeconds before
            // the next one.
            _repickAt = Time.unscaledTime + RepickSeconds;
            _track.Release();
            // PickById returns false only when the chosen id is gone and the selection does not
            // follow the active vessel; that case falls through to the name or latest-launch
            // search.
            if (_selection.ChosenPersistentId != 0u && PickById()) return;

            Vessel bestLive = null;
            ProtoVessel bestProto = null;
            double bestLaunch = double.MinValue;
            string wanted = _selection.WantedName;
            // An empty WantedName means no name filter; a null one would throw here.
            bool named = wanted.Length > 0;
            bool nameFound = false;

            List<Vessel> vessels = FlightGlobals.Vessels;
            if (vessels != null)
            {
                foreach (Vessel v in vessels)
                {
                    if (v == null || !Eligible(v.vesselType)) continue;
                    Consider(v.vesselName, v.launchTime, wanted, named, ref nameFound, ref bestLaunch, () =>
                    {
                        bestLive = v;
                        bestProto = null;
                    });
                }
            }
            // Proto records are searched only when no live vessel was taken, so any eligible live
            // craft wins over saved records, even a record whose name matches.
            if (bestLive == null)
            {
                List<ProtoVessel> protos = HighLogic.CurrentGame?.flightState?.protoVessels;
                if (protos != null)
                {
                    foreach (ProtoVessel pv in protos)
                    {
                        if (!SubjectTrack.RecordCounts(pv) || !Eligible(pv.vesselType)) continue;
                        Consider(pv.vesselName, pv.launchTime, wanted, named, ref nameFound, ref bestLaunch, () =>
                        {
                            bestProto = pv;
                            bestLive = null;
                        });
                    }
                }
            }

            if (named && !nameFound)
                Debug.LogWarning(Tag + " no craft named '" + wanted + "' (CommandCameraTargetName); falling back to the most recently launched craft");

            // If Adopt throws, the track loses its position, the check below logs it, and the
            // repick delay governs the retry.
            try
            {
                if (bestLive != null) _track.Adopt(bestLive);
                else if (bestProto != null) _track.Adopt(bestProto);
            }
            catch (Exception e)
            {
                Debug.LogWarning(Tag + " target could not be located: " + e.Message);
                _track.DropPosition();
            }

            if (!_track.HasPosition)
            {
                Debug.LogWarning(string.Format("{0} no launched craft to watch; retrying every {1:F0}s", Tag, RepickSeconds));
                return;
            }
            Debug.Log(string.Format("{0} target chosen: vessel='{1}' persistentId={2} situation={3} ", Tag, _track.Name, _track.PersistentId, _track.Situation)
                      + "source=" + (bestLive != null ? "vessel" : "protovessel")
                      + " position=" + (_track.OnSurface ? "surface" : "orbit")
                      + " launchedFrom=" + (string.IsNullOrEmpty(_track.LaunchedFrom) ? "?" : _track.LaunchedFrom)
                      + " " + (named ? "by name '" + wanted + "'" : "most recently launched"));
        }

        private bool PickById()
        {
            uint id = _selection.ChosenPersistentId;
            Vessel live = null;
            ProtoVessel proto = null;

            List<Vessel> vessels = FlightGlobals.Vessels;
            if (vessels != null)
            {
                foreach (Vessel v in vessels)
                {
                    if (v != null && v.persistentId == id)
                    {
                        live = v;
                        break;
                    }
                }
            }
            if (live == null)
            {
                List<ProtoVessel> protos = HighLogic.CurrentGame?.flightState?.protoVessels;
                if (protos != null)
                {
                    foreach (ProtoVessel pv in protos)
                    {
                        if (SubjectTrack.RecordCounts(pv) && pv.persistentId == id)
                        {
                            proto = pv;
                            break;
                        }
                    }
                }
            }

            // When the id is not found, the choice is dropped. The method returns true when the
            // outcome is settled, either no default or following the active vessel, and returns
            // false so Pick falls back to searching.
            if (live == null && proto == null)
            {
                Debug.LogWarning(string.Format("{0} no craft with persistentId={1}; back to the default target", Tag, id));
                _selection.DropChoice();
                if (NoDefault())
                {
                    _track.Forget();
                    return true;
                }
                _track.Follow(_selection.FollowActive);
                return _selection.FollowActive;
            }

            try
            {
                if (live != null) _track.Adopt(live);
                else _track.Adopt(proto);
            }
            catch (Exception e)
            {
                Debug.LogWarning(Tag + " chosen target could not be located: " + e.Message);
                _track.DropPosition();
                // Returns true, so Pick does not fall back to another craft; the next attempt
                // waits for the repick delay.
                return true;
            }
            Debug.Log(string.Format("{0} target chosen: vessel='{1}' persistentId={2} situation={3} ", Tag, _track.Name, _track.PersistentId, _track.Situation)
                      + "source=" + (live != null ? "vessel" : "protovessel")
                      + " position=" + (_track.OnSurface ? "surface" : "orbit")
                      + " by persistentId");
            return true;
        }

        // A name match, once found, outranks every unnamed craft; among equals the latest launch wins.
        private static void Consider(string name, double launchTime, string wantedName, bool named, ref bool nameFound, ref double bestLaunch, Action take)
        {
            // Craft names are trimmed and compared ignoring case; wantedName itself is not trimmed
            // here.
            bool matches = named && string.Equals((name ?? "").Trim(), wantedName, StringComparison.OrdinalIgnoreCase);
            if (matches && !nameFound)
            {
                nameFound = true;
                // The first match resets the bar, so it wins over a later-launched unnamed craft.
                // For example, unnamed at 500 then a match at 200: bestLaunch resets and 200 is
                // taken.
                bestLaunch = double.MinValue;
            }
            if (nameFound && !matches) return;
            // Ties keep the craft seen first.
            if (launchTime <= bestLaunch) return;
            bestLaunch = launchTime;
            take();
        }

        private static bool Eligible(VesselType t)
        {
            return t != VesselType.Debris && t != VesselType.SpaceObject && t != VesselType.Unknown
                   && t != VesselType.Flag && t != VesselType.EVA && t != VesselType.DroppedPart
                   && t != VesselType.DeployedScienceController && t != VesselType.DeployedSciencePart
                   && t != VesselType.DeployedGroundPart;
        }

        /// <summary>
        /// Looser than Eligible: debris, space objects, EVA and the deployed science controller can
        /// be listed but never picked.
        /// </summary>
        private static bool Listed(VesselType t)
        {
            return t != VesselType.Flag && t != VesselType.Unknown && t != VesselType.DroppedPart
                   && t != VesselType.DeployedSciencePart && t != VesselType.DeployedGroundPart;
        }

        private static CraftFix Fix(Vessel v, double ut, bool place)
        {
            CraftFix fix = CraftFix.Unknown(v.persistentId);
            fix.Name = v.GetDisplayName() ?? "";
            fix.Kind = v.vesselType.ToString();
            fix.Discovery = v.DiscoveryInfo != null ? v.DiscoveryInfo.Level : NoDiscovery;
            // Starts as Listed and becomes Positioned only when placing was asked for and a
            // position was found.
            fix.State = CraftFixState.Listed;
            Vector3d world;
            if (place && TryPosition(v, ut, out world))
            {
                fix.State = CraftFixState.Positioned;
                fix.World = new DVec3(world.x, world.y, world.z);
                fix.Body = v.mainBody;
            }
            return fix;
        }

        private static CraftFix Fix(ProtoVessel pv, double ut, bool place)
        {
            CraftFix fix = CraftFix.Unknown(pv.persistentId);
            fix.Name = Localised(pv.vesselName);
            fix.Kind = pv.vesselType.ToString();
            fix.Discovery = ProtoLevel(pv);
            fix.State = CraftFixState.Listed;
            Vector3d world;
            CelestialBody body;
            if (place && TryPosition(pv, ut, out world, out body))
            {
                fix.State = CraftFixState.Positioned;
                fix.World = new DVec3(world.x, world.y, world.z);
                fix.Body = body;
            }
            return fix;
        }

        private static bool TryPosition(Vessel v, double ut, out Vector3d world)
        {
            world = default(Vector3d);
            if (v.mainBody == null) return false;
            // Loaded vessels use their live position: GetWorldPos3D when packed, otherwise the
            // centre of mass. Unloaded vessels use surface coordinates or their orbit at ut.
            if (v.loaded)
                world = v.packed ? v.GetWorldPos3D() : v.CoMD;
            else if (SubjectTrack.IsSurface(v.situation))
                world = v.mainBody.GetWorldSurfacePosition(v.latitude, v.longitude, v.altitude);
            else if (v.orbit != null)
                world = v.orbit.getPositionAtUT(ut);
            else
                return false;
            return true;
        }

        private static bool TryPosition(ProtoVessel pv, double ut, out Vector3d world, out CelestialBody body)
        {
            world = default(Vector3d);
            body = null;
            OrbitSnapshot snapshot = pv.orbitSnapShot;
            if (snapshot == null) return false;
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            int index = snapshot.ReferenceBodyIndex;
            // The snapshot's body index must fall within FlightGlobals.Bodies and point at a body.
            if (bodies == null || index < 0 || index >= bodies.Count || bodies[index] == null) return false;
            // Any exception while placing on the surface or rebuilding the orbit gives false, and
            // the fix stays Listed.
            try
            {
                if (SubjectTrack.IsSurface(pv.situation))
                    world = bodies[index].GetWorldSurfacePosition(pv.latitude, pv.longitude, pv.altitude);
                else
                    world = snapshot.Load().getPositionAtUT(ut);
                body = bodies[index];
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static DiscoveryLevels ProtoLevel(ProtoVessel pv)
        {
            string state = pv.discoveryInfo?.GetValue("state");
            int level;
            // A missing discoveryInfo or a state that is not an integer gives NoDiscovery.
            if (!int.TryParse(state, out level)) return NoDiscovery;
            return (DiscoveryLevels)level;
        }

        internal static string Localised(string name)
        {
            // Only names starting with '#' go through the localiser. Null becomes empty, other
            // names pass through unchanged, and a failed lookup returns the key itself.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("#", StringComparison.Ordinal)) return name ?? "";
            try
            {
                return KSP.Localization.Localizer.Format(name);
            }
            catch (Exception)
            {
                return name;
            }
        }
    }
}
