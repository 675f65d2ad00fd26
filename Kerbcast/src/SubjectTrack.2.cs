using System;
using UnityEngine;

namespace Kerbcast
{
    // Where the chosen subject is.
    //
    // A loaded vessel answers for itself. An unloaded one still has a place: an orbit when it is
    // flying, a spot on a body when it is landed, splashed or waiting at launch. Both are kept
    // here, so the subject keeps a place after it leaves physics range.
    sealed class SubjectTrack
    {
        /// <summary>
        /// Name, Situation and LaunchedFrom start empty rather than null, so callers can read
        /// Length or compare without a null check; Forget puts them back to empty.
        /// </summary>
        public string Name { get; private set; } = "";
        public string Situation { get; private set; } = "";
        public string LaunchedFrom { get; private set; } = "";
        /// <summary>
        /// Zero means no identity: Forget sets it, and TruthFixSource reports a subject with a zero
        /// id as Unknown rather than Identified.
        /// </summary>
        public uint PersistentId { get; private set; }
        public Vessel Loaded { get; private set; }
        public ProtoVessel Proto { get; private set; }

        bool _following;

        Vessel _live;              // loaded: GetWorldPos3D / CoMD / orbit are the place
        Orbit _orbit;              // unloaded in flight: the place, out of its own orbit
        CelestialBody _surfaceBody; // unloaded on the ground: a spot on a body
        double _lat, _lon, _alt;
        /// <summary>
        /// When set, _surfaceBody and the latitude, longitude and altitude hold the place and
        /// _orbit is not read; Adopt only ever sets one of the two.
        /// </summary>
        bool _onSurface;
        Vessel.Situations _situation;

        public bool Following => _following;
        /// <summary>
        /// A loaded vessel alone does not count: Adopt(Vessel) always fills a spot or an orbit as
        /// well, which is what lets the subject keep a place after it unloads.
        /// </summary>
        public bool HasPosition => _orbit != null || _onSurface;
        public bool OnSurface => _onSurface;

        void SetSituation(Vessel.Situations s)
        {
            // The situation string is rebuilt only when the situation changes, not every frame.
            if (s == _situation && Situation.Length > 0) return;
            _situation = s;
            Situation = s.ToString();
        }

        // The saved attitude as a world rotation. A saved rotation is relative to its body's
        // transform, so it is turned into the world at the moment of use. Without a saved record
        // or a body this is the identity.
        public Quaternion SavedRotation(CelestialBody body)
        {
            if (Proto == null || body == null || body.bodyTransform == null) return Quaternion.identity;
            return body.bodyTransform.rotation * Proto.rotation;
        }

        // Let go of the place, and set whether the active vessel is followed.
        public void Clear(bool follow) { _following = follow; Release(); Loaded = null; }
        public void Follow(bool follow) { _following = follow; }
        public void Forget() { Clear(false); PersistentId = 0; Name = ""; Situation = ""; LaunchedFrom = ""; }

        // Drops the place and the saved record but not the identity.
        public void Release()
        {
            _live = null;
            _orbit = null;
            _onSurface = false;
            Proto = null;
        }

        public void DropPosition()
        {
            _orbit = null;
            _onSurface = false;
        }

        public void Adopt(Vessel v)
        {
            _live = v;
            Proto = v.protoVessel;
            PersistentId = v.persistentId;
            Name = v.vesselName;
            SetSituation(v.situation);
            LaunchedFrom = v.launchedFrom;

            if (IsSurface(v.situation))
            {
                // A spot on the vessel's current body.
                _onSurface = true;
                _surfaceBody = v.mainBody;
                _lat = v.latitude;
                _lon = v.longitude;
                _alt = v.altitude;
                // With no body the spot cannot be placed, so the vessel is left with no place at
                // all; it does not fall back to the orbit.
                if (_surfaceBody == null) _onSurface = false;
                return;
            }

            _orbit = v.orbit;
        }

        public void Adopt(ProtoVessel pv)
        {
            Proto = pv;
            PersistentId = pv.persistentId;
            Name = pv.vesselName;
            SetSituation(pv.situation);
            LaunchedFrom = pv.launchedFrom;

            var so = pv.orbitSnapShot;
            // The orbit is loaded before the situation is tested, so a snapshot that cannot load
            // throws even for a landed craft; the callers catch that and drop the place.
            var orbit = so != null ? so.Load() : null;

            if (IsSurface(pv.situation))
            {
                var bodies = FlightGlobals.Bodies;
                int idx = so != null ? so.ReferenceBodyIndex : -1;
                // An index out of range, or no body list, falls back to the home body, so a landed
                // record still gets a spot.
                _surfaceBody = (idx >= 0 && bodies != null && idx < bodies.Count) ? bodies[idx] : FlightGlobals.GetHomeBody();
                _lat = pv.latitude;
                _lon = pv.longitude;
                _alt = pv.altitude;
                // The spot counts only when a body was found.
                _onSurface = _surfaceBody != null;
                return;
            }

            _orbit = orbit;
        }

        // Rebinds the subject by persistentId: a live vessel first, then a saved record. An
        // unknown id clears the track and answers false.
        public bool AdoptById(uint persistentId)
        {
            Vessel live = null;
            ProtoVessel proto = null;

            var living = FlightGlobals.fetch != null ? FlightGlobals.Vessels : null;
            if (living != null)
                foreach (var v in living)
                    if (v != null && v.persistentId == persistentId) { live = v; break; }

            // The saved records are searched only when no live vessel matched, so a loaded craft
            // always wins over its own record.
            if (live == null)
            {
                var protos = HighLogic.CurrentGame?.flightState?.protoVessels;
                if (protos != null)
                    foreach (var pv in protos)
                        if (RecordCounts(pv) && pv.persistentId == persistentId) { proto = pv; break; }
            }

            // An unknown id clears the track and stops following, but it keeps the old id and
            // name; only Forget resets those.
            if (live == null && proto == null) { Clear(false); return false; }
            _following = false;
            Release();
            try
            {
                if (live != null) Adopt(live);
                else Adopt(proto);
            }
            catch (Exception) { DropPosition(); }
            return true;
        }

        // Where the subject is at `ut`.
        //
        // `live` says whether the answer is read from the craft itself or predicted out of its
        // orbit.
        public bool TryLocate(double ut, out DVec3 world, out CelestialBody body)
            => TryLocate(ut, out world, out body, out _);
        public bool TryLocate(double ut, out DVec3 world, out CelestialBody body, out bool live)
        {
            world = default;
            body = null;
            live = true;

            if (_following)
            {
                // The active vessel's identity is taken over every frame.
                var av = FlightGlobals.fetch != null ? FlightGlobals.ActiveVessel : null;
                // Loaded is overwritten on every call, including with null, so it always reflects
                // the last lookup.
                Loaded = av;
                if (av == null) return false;
                PersistentId = av.persistentId;
                Name = av.vesselName;
                SetSituation(av.situation);
                // A packed vessel is placed with GetWorldPos3D and an unpacked one with its centre
                // of mass, CoMD.
                world = ToD(av.packed ? av.GetWorldPos3D() : av.CoMD);
                body = av.mainBody;
                return true;
            }

            // Only a loaded vessel is read directly; otherwise the kept spot or orbit answers.
            if (!HasPosition) return false;
            // A held vessel that has since unloaded is not read; the kept spot or orbit answers
            // for it instead.
            Loaded = _live != null && _live.loaded ? _live : null;
            if (Loaded != null && Loaded.mainBody != null)
            {
                SetSituation(Loaded.situation);
                world = ToD(Loaded.packed ? Loaded.GetWorldPos3D() : Loaded.CoMD);
                body = Loaded.mainBody;
                return true;
            }

            if (_onSurface)
            {
                body = _surfaceBody;
                // The spot is recomputed from the body on every call, so it turns with the body.
                world = ToD(body.GetWorldSurfacePosition(_lat, _lon, _alt));
            }
            else
            {
                body = _orbit.referenceBody;
                world = ToD(_orbit.getPositionAtUT(ut));
                // Only the orbit branch is a prediction; the surface spot still counts as live.
                live = false;
            }
            return body != null;
        }

        // Orbit or surface state for a consumer that predicts rather than looking one point up.
        public bool TryMotion(out Orbit orbit, out bool onSurface)
        {
            orbit = null;
            onSurface = false;

            if (_following)
            {
                var av = FlightGlobals.fetch != null ? FlightGlobals.ActiveVessel : null;
                if (av == null || av.mainBody == null) return false;
                if (IsSurface(av.situation)) onSurface = true;
                else orbit = av.orbit;
                return onSurface || orbit != null;
            }

            if (_live != null && _live.loaded && _live.mainBody != null)
            {
                if (IsSurface(_live.situation)) onSurface = true;
                else orbit = _live.orbit;
                return onSurface || orbit != null;
            }

            // An unloaded subject answers from what was kept when it was adopted.
            onSurface = _onSurface;
            // When the surface flag is set, any leftover orbit is ignored.
            orbit = _onSurface ? null : _orbit;
            return onSurface || orbit != null;
        }

        // The held vessel's own position; null when no vessel is held.
        public DVec3? StockWorldPosition()
        {
            if (_live == null) return null;
            // Unlike TryLocate, this does not check whether the held vessel is still loaded.
            return ToD(_live.GetWorldPos3D());
        }

        // Whether a saved record stands for a craft. CommandCameraMath decides it from whether a
        // flight scene has live vessels, whether the record references a vessel at all, and
        // whether that vessel has since been destroyed.
        public static bool RecordCounts(ProtoVessel pv)
        {
            if (pv == null) return false;
            var living = FlightGlobals.fetch != null ? FlightGlobals.Vessels : null;
            bool overlapping = HighLogic.LoadedSceneIsFlight && living != null && living.Count > 0;
            // The cast to object tests the C# reference and gets round Unity's overloaded ==, so
            // hasRef true with vesselRef == null true means the reference points at a destroyed
            // object.
            bool hasRef = (object)pv.vesselRef != null;
            return CommandCameraMath.SavedRecordCounts(overlapping, hasRef, hasRef && pv.vesselRef == null);
        }

        public static bool IsSurface(Vessel.Situations s)
        {
            // PRELAUNCH counts as on the ground, so a craft waiting on the pad is placed as a spot
            // rather than by its orbit.
            return s == Vessel.Situations.LANDED || s == Vessel.Situations.SPLASHED || s == Vessel.Situations.PRELAUNCH;
        }

        static DVec3 ToD(Vector3d v) => new DVec3(v.x, v.y, v.z);
    }

}
