/*
 * Keeps position state for one camera subject, from a loaded Vessel or a saved ProtoVessel record.
 * AdoptById looks for the id first among live vessels, then among saved records that RecordCounts
 * accepts. It caches either a surface fix (body, latitude, longitude, altitude) or an orbit.
 * TryLocate then yields a world position each frame: the active vessel while following, else the
 * loaded vessel, else the cached fix or the orbit at the given time. TryMotion reports the same
 * sources as an orbit or a surface flag. Release and DropPosition drop cached state, and Forget
 * also drops identity.
 */
using UnityEngine;

namespace Kerbcast
{
    internal sealed class SubjectTrack
    {
        private bool _following;
        private Vessel _live;
        private Orbit _orbit;
        private CelestialBody _surfaceBody;
        private double _lat;
        private double _lon;
        private double _alt;
        private bool _onSurface;
        /// <summary>
        /// Last situation written to Situation; SetSituation compares against it so it can skip
        /// rebuilding the string.
        /// </summary>
        private Vessel.Situations _situation;

        public uint PersistentId { get; private set; }
        public string Name { get; private set; } = "";
        public string Situation { get; private set; } = "";
        public string LaunchedFrom { get; private set; } = "";
        public Vessel Loaded { get; private set; }
        public ProtoVessel Proto { get; private set; }
        public bool Following { get { return _following; } }
        public bool HasPosition { get { return _orbit != null || _onSurface; } }
        public bool OnSurface { get { return _onSurface; } }

        private void SetSituation(Vessel.Situations s)
        {
            // The Length check forces the first write, since _situation starts at the enum's zero
            // value while Situation starts empty.
            if (s == _situation && Situation.Length > 0) return;
            _situation = s;
            Situation = s.ToString();
        }

        public Quaternion SavedRotation(CelestialBody body)
        {
            if (Proto == null || body == null || body.bodyTransform == null) return Quaternion.identity;
            // The saved rotation is relative to the body, so composing it with the body's rotation
            // gives a world rotation. Identity is returned when there is no record, body or
            // transform.
            return body.bodyTransform.rotation * Proto.rotation;
        }

        /// <summary>
        /// Identity fields (PersistentId, Name, LaunchedFrom) survive this; only Forget resets
        /// them.
        /// </summary>
        public void Clear(bool follow)
        {
            _following = follow;
            Release();
            Loaded = null;
        }

        public void Follow(bool follow)
        {
            _following = follow;
        }

        public void Forget()
        {
            Clear(false);
            PersistentId = 0;
            Name = "";
            Situation = "";
            LaunchedFrom = "";
        }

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
            // Prefers the display name and falls back to the raw vessel name when it is null.
            Name = v.GetDisplayName() ?? v.vesselName;
            SetSituation(v.situation);
            LaunchedFrom = v.launchedFrom;

            // Landed, splashed or prelaunch vessels are pinned by latitude, longitude and altitude
            // on their main body. Other vessels keep a reference to their live orbit. With no main
            // body the surface fix is dropped.
            if (IsSurface(v.situation))
            {
                _onSurface = true;
                _surfaceBody = v.mainBody;
                _lat = v.latitude;
                _lon = v.longitude;
                _alt = v.altitude;
                if (_surfaceBody == null) _onSurface = false;
            }
            else
            {
                _orbit = v.orbit;
            }
        }

        public void Adopt(ProtoVessel pv)
        {
            Proto = pv;
            PersistentId = pv.persistentId;
            Name = TruthFixSource.Localised(pv.vesselName);
            SetSituation(pv.situation);
            LaunchedFrom = pv.launchedFrom;

            var snap = pv.orbitSnapShot;
            // The snapshot is loaded even for surface records. A throw here reaches the catch in
            // AdoptById.
            var orb = (snap != null) ? snap.Load() : null;

            if (IsSurface(pv.situation))
            {
                var all = FlightGlobals.Bodies;
                int refIdx = (snap != null) ? snap.ReferenceBodyIndex : -1;
                // With no snapshot, or an index outside the body list, the home body is used. The
                // fix counts only if that body is non-null.
                _surfaceBody = (refIdx >= 0 && all != null && refIdx < all.Count)
                    ? all[refIdx] : FlightGlobals.GetHomeBody();
                _lat = pv.latitude;
                _lon = pv.longitude;
                _alt = pv.altitude;
                _onSurface = _surfaceBody != null;
            }
            else
            {
                // orb may be null, which leaves HasPosition false.
                _orbit = orb;
            }
        }

        public bool AdoptById(uint persistentId)
        {
            Vessel live = null;
            ProtoVessel pvPick = null;

            // Live vessels win. The record scan runs only with no live match, and it skips records
            // that RecordCounts rejects.
            var vessels = FlightGlobals.fetch != null ? FlightGlobals.Vessels : null;
            if (vessels != null)
                for (int i = 0; i < vessels.Count; i++)
                    if (vessels[i] != null && vessels[i].persistentId == persistentId)
                    { live = vessels[i]; break; }

            if (live == null)
            {
                var all = HighLogic.CurrentGame?.flightState?.protoVessels;
                if (all != null)
                    for (int i = 0; i < all.Count; i++)
                    {
                        var pv = all[i];
                        if (!RecordCounts(pv)) continue;
                        if (pv.persistentId == persistentId) { pvPick = pv; break; }
                    }
            }

            // Nothing found: cached state is cleared and following is turned off, but identity is
            // kept.
            if (live == null && pvPick == null)
            {
                Clear(false);
                return false;
            }

            _following = false;
            Release();
            // If adopting throws midway, the identity fields already set stay, but position is
            // dropped. The method then returns true while HasPosition is false.
            try
            {
                if (live != null) Adopt(live);
                else Adopt(pvPick);
            }
            catch (System.Exception)
            {
                DropPosition();
            }
            return true;
        }

        public bool TryLocate(double ut, out DVec3 world, out CelestialBody body)
        {
            bool live;
            return TryLocate(ut, out world, out body, out live);
        }

        public bool TryLocate(double ut, out DVec3 world, out CelestialBody body, out bool live)
        {
            world = default(DVec3);
            body = null;
            live = true;

            // Following reads the active vessel on every call and overwrites identity from it.
            // Packed vessels give GetWorldPos3D and unpacked ones their centre of mass.
            if (_following)
            {
                var active = FlightGlobals.fetch != null ? FlightGlobals.ActiveVessel : null;
                Loaded = active;
                if (active == null) return false;
                PersistentId = active.persistentId;
                Name = active.GetDisplayName() ?? active.vesselName;
                SetSituation(active.situation);
                world = ToD(active.packed ? active.GetWorldPos3D() : active.CoMD);
                body = active.mainBody;
                return true;
            }

            if (!HasPosition) return false;

            // A live reference counts only while the vessel is loaded; otherwise Loaded resets to
            // null and cached data is used.
            Loaded = (_live != null && _live.loaded) ? _live : null;
            if (Loaded != null && Loaded.mainBody != null)
            {
                SetSituation(Loaded.situation);
                world = ToD(Loaded.packed ? Loaded.GetWorldPos3D() : Loaded.CoMD);
                body = Loaded.mainBody;
                return true;
            }

            // The live output stays true for loaded vessels and surface fixes. It turns false only
            // for an orbit propagated to ut.
            if (_onSurface)
            {
                body = _surfaceBody;
                world = ToD(body.GetWorldSurfacePosition(_lat, _lon, _alt));
            }
            else
            {
                body = _orbit.referenceBody;
                world = ToD(_orbit.getPositionAtUT(ut));
                live = false;
            }
            return body != null;
        }

        public bool TryMotion(out Orbit orbit, out bool onSurface)
        {
            orbit = null;
            onSurface = false;

            if (_following)
            {
                var active = FlightGlobals.fetch != null ? FlightGlobals.ActiveVessel : null;
                if (active == null || active.mainBody == null) return false;
                if (IsSurface(active.situation)) onSurface = true;
                else orbit = active.orbit;
                return onSurface || orbit != null;
            }

            // Same priority as TryLocate, but a loaded vessel's situation is read now rather than
            // taken from the cache.
            if (_live != null && _live.loaded && _live.mainBody != null)
            {
                if (IsSurface(_live.situation)) onSurface = true;
                else orbit = _live.orbit;
                return onSurface || orbit != null;
            }

            onSurface = _onSurface;
            orbit = _onSurface ? null : _orbit;
            return onSurface || orbit != null;
        }

        public DVec3? StockWorldPosition()
        {
            // Uses the reference kept by Adopt(Vessel) even when that vessel is unloaded;
            // record-based subjects give null.
            if (_live == null) return null;
            return ToD(_live.GetWorldPos3D());
        }

        public static bool RecordCounts(ProtoVessel pv)
        {
            if (pv == null) return false;
            var vessels = FlightGlobals.fetch != null ? FlightGlobals.Vessels : null;
            // Vessels count as live only in the flight scene with at least one vessel present.
            bool liveSceneVessels = HighLogic.LoadedSceneIsFlight && vessels != null && vessels.Count > 0;
            // The reference itself, past Unity's ==, so a destroyed vessel reads as built and destroyed.
            bool hasRef = (object)pv.vesselRef != null;
            // The third argument is true only when a reference was set but Unity's == reports it
            // destroyed.
            return CommandCameraMath.SavedRecordCounts(liveSceneVessels, hasRef, hasRef && pv.vesselRef == null);
        }

        public static bool IsSurface(Vessel.Situations s)
        {
            return s == Vessel.Situations.LANDED || s == Vessel.Situations.SPLASHED || s == Vessel.Situations.PRELAUNCH;
        }

        private static DVec3 ToD(Vector3d v)
        {
            return new DVec3(v.x, v.y, v.z);
        }
    }
}
