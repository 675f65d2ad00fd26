using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// One selected record as a thing that can be drawn: located live, or at its
    /// light-delayed past instant, and measured so the frame above can size its view.
    /// </summary>
    internal sealed class DrawnSubject
    {
        private readonly SubjectSelection _selection;
        private readonly SubjectTrack _truth;
        private readonly PicturePass _picture;
        private uint _missingPid;
        private int _missingVersion;
        private uint _lineage;

        public DrawnSubject(SubjectSelection selection, SubjectTrack truth, PicturePass picture)
        {
            _selection = selection;
            _truth = truth;
            _picture = picture;
        }

        /// <summary>The identity this record names.</summary>
        public uint PersistentId => _truth.PersistentId;

        /// <summary>The record's situation.</summary>
        public string Situation => _truth.Situation;

        /// <summary>The loaded vessel, or null when the record is not loaded.</summary>
        public Vessel Loaded => _truth.Loaded;

        /// <summary>The protovessel behind this record.</summary>
        public ProtoVessel Proto => _truth.Proto;

        /// <summary>The saved attitude of this record relative to the given body.</summary>
        public Quaternion SavedRotation(CelestialBody body) => _truth.SavedRotation(body);

        /// <summary>
        /// Where the record is at the lens's instant — world, or about its body. Under light
        /// time a past picture is used, or the orbit when its status allows; false when the
        /// record cannot be placed.
        /// </summary>
        public bool TryLocate(PictureLens lens, out DVec3 world, out CelestialBody body)
        {
            // locked, but the lock names no vessel: nothing to locate.
            uint locked = _selection.ResolvedPersistentId;
            // An unset lock always returns false and leaves Hidden, LightGone and ShownParts as
            // the previous call set them.
            if (locked == 0 && _selection.Locked)
            {
                ShownUt = lens.Ut;
                ShownPast = false;
                ShownOnConic = false;
                world = default;
                body = null;
                return false;
            }
            // adoption of the locked identity is attempted once per change of the selection.
            bool sameUnmatched = locked == _missingPid
                && _selection.Version == _missingVersion;
            // Adoption is skipped while following, and when the record already carries the locked
            // id.
            if (locked != 0 && !_truth.Following && locked != _truth.PersistentId
                && !sameUnmatched && !_truth.AdoptById(locked))
            {
                // A failed adoption stores the id with the selection version, so only a new id or
                // a new version tries again.
                _missingPid = locked;
                _missingVersion = _selection.Version;
            }
            ShownUt = lens.Ut;
            ShownPast = false;
            ShownOnConic = false;
            // walked parts are only handed on by a past picture below.
            ShownParts = null;
            Hidden = false;
            LightGone = false;
            // The live lookup always runs first, and its body stands as ShownAbout unless a past
            // picture replaces it.
            bool live = _truth.TryLocate(lens.Ut, out world, out body);
            ShownAbout = body;
            bool lightOn = LightTime.LightSpeed.HasValue;
            // Hidden is only tested under light time; otherwise it stays false from the reset
            // above.
            if (lightOn && Loaded != null)
                Hidden = _picture.Hides(Loaded);
            // Under light time, a loaded vessel that is visible and located live is still drawn
            // live. Taking the live answer resets the lineage to the record's own id.
            if (!lightOn || (live && Loaded != null && !Hidden))
            {
                _lineage = _truth.PersistentId;
                return live;
            }
            PastPicture p;
            // _lineage is passed by reference so the picture pass can carry the identity it
            // settled on from call to call.
            bool seen = _picture.TrySeeSubject(_truth.PersistentId, ref _lineage, lens, out p);
            if (!seen)
            {
                // LightGone follows the status even when the orbit fallback below succeeds.
                LightGone = p.Status == PastStatus.Gone;
                // The orbit fallback needs a status that allows it, an unloaded or packed vessel
                // as the status test's input, and a non-null orbit.
                if (PastInstant.DrawnOnConic(p.Status, Loaded == null || Loaded.packed)
                    && _truth.TryMotion(out var orbit, out bool _)
                    && orbit != null && _picture.TrySeeOnConic(orbit, lens, out p))
                {
                    // a picture taken from the orbit is this record's own.
                    p.Pid = _truth.PersistentId;
                    ShownOnConic = true;
                }
                else
                {
                    // Returning false here leaves world and body as the live lookup set them.
                    return false;
                }
            }
            // From here on, the past picture overrides every shown field, ShownAbout included.
            world = p.World;
            body = p.Body;
            ShownAbout = p.About;
            ShownUt = p.Ut;
            ShownPast = true;
            // ShownRotation, ShownPid and PastSizeM are only written on this path, so on live
            // frames they still hold the last past picture's values. Read them only when ShownPast
            // is true.
            ShownRotation = p.Rotation;
            ShownPid = p.Pid;
            ShownParts = p.Parts;
            PastSizeM = p.SizeM;
            return true;
        }

        /// <summary>True when the loaded vessel is hidden from the picture.</summary>
        public bool Hidden { get; private set; }

        /// <summary>The attitude of the past picture last located.</summary>
        public Quaternion ShownRotation { get; private set; }

        /// <summary>The identity the past picture was settled under.</summary>
        public uint ShownPid { get; private set; }

        /// <summary>The walked parts behind this frame's drawing, or null when it takes none.</summary>
        public Composition ShownParts { get; private set; }

        /// <summary>The instant this record was located at.</summary>
        public double ShownUt { get; private set; }

        /// <summary>True when this frame's record was drawn from a past picture.</summary>
        public bool ShownPast { get; private set; }

        /// <summary>True when this frame's past picture was taken from the orbit.</summary>
        public bool ShownOnConic { get; private set; }

        /// <summary>The body this record's location is framed about, or null for a world location.</summary>
        public CelestialBody ShownAbout { get; private set; }

        /// <summary>A light-time shot whose past picture is gone.</summary>
        public bool LightGone { get; private set; }

        /// <summary>The size of the past picture last located.</summary>
        private double PastSizeM { get; set; }

        /// <summary>The radius the last measurement settled.</summary>
        public double Radius { get; set; } = MinRadius;

        /// <summary>
        /// The radius the body frame sizes about: the past picture's size when there is one,
        /// at least the minimum radius, else the measured radius.
        /// </summary>
        public double AnchorRadius => ShownPast && PastSizeM > 0 ? Math.Max(MinRadius, PastSizeM) : Radius;

        /// <summary>The record's stock world position, when known.</summary>
        public DVec3? StockWorldPosition() { return _truth.StockWorldPosition(); }

        /// <summary>
        /// The centre and half-size enclosing the measured parts and canopies, capped at the
        /// radius. False when the vessel is not loaded, hidden, drawn from the past, or not
        /// yet measured.
        /// </summary>
        public bool FramingShape(out DVec3 centre, out double half)
        {
            centre = default;
            half = 0;
            Vessel v = Loaded;
            // Needs a measurement of this same vessel, so a vessel change that Measure has not yet
            // seen returns false.
            if (v == null || Hidden || ShownPast || v.persistentId != _radiusVesselId
                || v.transform == null)
                return false;
            // Nothing has been measured yet: no parts walked and no canopy open.
            if (_partsLocal.Count + _canopyExtent.Count == 0) return false;
            // evaluated once per frame and shared by every caller.
            if (_framingFrame != UnityEngine.Time.frameCount)
            {
                _framingFrame = UnityEngine.Time.frameCount;
                _framing.Clear();
                if (_partsLocal.Count > 0)
                {
                    // The parts centre is an offset from the centre of mass in the vessel's basis.
                    // Rotating it by the current attitude keeps it right as the vessel turns
                    // between walks.
                    UnityEngine.Vector3 wc = v.transform.rotation * new UnityEngine.Vector3(
                        (float)_partsCentreLocal.X, (float)_partsCentreLocal.Y, (float)_partsCentreLocal.Z);
                    _framing.Add(new DVec3(wc.x, wc.y, wc.z), _partsHalf);
                }
                _framing.AddFrom(_canopyExtent);
                _framing.Enclose(MinRadius, out _framingCentre, out _framingHalf);
                // Capping also drops the centre, so the shape becomes the radius sphere about the
                // centre of mass.
                if (_framingHalf > Radius)
                {
                    // never frame wider than the radius.
                    _framingCentre = default;
                    _framingHalf = Radius;
                }
            }
            centre = _framingCentre;
            half = _framingHalf;
            return true;
        }

        /// <summary>
        /// Measure the vessel's extent about its centre of mass. The part walk rebuilds on a
        /// different vessel or after the refresh interval; open canopies are re-measured
        /// more often.
        /// </summary>
        public void Measure(bool located, DVec3 com, float now)
        {
            // a hidden vessel is measured about its own centre of mass.
            Vessel v = located ? Loaded : null;
            if (v != null && Hidden)
                com = new DVec3(v.CoMD.x, v.CoMD.y, v.CoMD.z);
            // Not located or not loaded: everything resets and the vessel is forgotten, so the
            // next loaded vessel gets a full walk and a fresh log line.
            if (v == null)
            {
                Radius = MinRadius;
                _partsLocal.Clear();
                _canopyExtent.Clear();
                _radiusVesselId = 0;
                _canopiesLogged = 0;
                _unfoldingLogged = false;
                return;
            }
            // _radiusAt starts at -float.MaxValue, so the first call is always due for a walk.
            bool full = v.persistentId != _radiusVesselId
                || now - _radiusAt >= RadiusRefreshSeconds;
            if (!full)
            {
                // between rebuilds only open canopies are polled.
                if (_canopies.Open <= 0
                    || !(now - _canopyAt >= CanopyRefreshSeconds))
                    return;
            }
            // the part walk: offsets kept in the vessel's own basis.
            if (full)
            {
                _radiusVesselId = v.persistentId;
                _radiusAt = now;
                _partScratch.Clear();
                _partsLocal.Clear();
                // Undoing the vessel's rotation stores the offsets in its own basis. Without a
                // transform they stay in world orientation.
                Quaternion toLocal = v.transform != null
                    ? Quaternion.Inverse(v.transform.rotation) : Quaternion.identity;
                var parts = v.parts;
                if (parts != null)
                    for (int i = 0; i < parts.Count; i++)
                    {
                        Part pt = parts[i];
                        if (pt == null || pt.transform == null) continue;
                        var pp = pt.transform.position;
                        DVec3 wp = new DVec3(pp.x, pp.y, pp.z);
                        // World positions feed the bounding radius; the centre-of-mass offsets
                        // feed the framing shape.
                        _partScratch.Add(wp);
                        var lp = toLocal * new UnityEngine.Vector3(
                            (float)(wp.X - com.X), (float)(wp.Y - com.Y), (float)(wp.Z - com.Z));
                        _partsLocal.Add(new DVec3(lp.x, lp.y, lp.z), PartPad);
                    }
                _partsRadius = CommandCameraMath.BoundingRadius(
                    _partScratch, com, PartPad,
                    MinRadius);
                _partsLocal.Enclose(0, out _partsCentreLocal, out _partsHalf);
            }
            // A full walk also restarts the canopy interval.
            _canopyAt = now;
            // the canopies, measured into their own extent.
            double reach = _canopies.Reach(v, com, _canopyExtent);
            // The larger reach wins. For example, parts at 6.2 m and open canopies reaching 14 m
            // give a radius of 14 m.
            Radius = Math.Max(_partsRadius, reach);
            _framingFrame = -1;   // the extents changed; the framing re-reads
            // Logs only when the open count or the unfolding state changes, not on every poll.
            if (_canopies.Open != _canopiesLogged || _canopies.Unfolding != _unfoldingLogged)
            {
                _canopiesLogged = _canopies.Open;
                _unfoldingLogged = _canopies.Unfolding;
                UnityEngine.Debug.Log($"{Tag} drawn pid={v.persistentId} open canopies={_canopies.Open}{(_canopies.Unfolding ? " (unfolding)" : "")} " +
                    $"reach={reach:F1}m parts={_partsRadius:F1}m radius={Radius:F1}m");
            }
        }
        private const string Tag = "[Kerbcast][CMDCAM]";
        private const float RadiusRefreshSeconds = 0.5f;
        private const float CanopyRefreshSeconds = 0.1f;
        private const double PartPad = 1.5;
        /// <summary>
        /// Also the starting Radius and the floor for the framing shape.
        /// </summary>
        public const double MinRadius = 2.0;
        private readonly List<DVec3> _partScratch = new List<DVec3>();
        private readonly CommandCameraCanopies _canopies = new CommandCameraCanopies();
        private double _partsRadius = MinRadius;
        private uint _radiusVesselId;
        private float _radiusAt = -float.MaxValue;
        private DVec3 _partsCentreLocal;
        private double _partsHalf;
        private DVec3 _framingCentre;
        private double _framingHalf;
        private int _canopiesLogged;
        private bool _unfoldingLogged;

        // the part walk's offsets and the canopies' extent, each in the vessel's own basis.
        private readonly CraftExtent _partsLocal = new CraftExtent();
        private readonly CraftExtent _canopyExtent = new CraftExtent();

        // the framing shape, computed once a frame.
        private readonly CraftExtent _framing = new CraftExtent();
        private int _framingFrame = -1;
        private float _canopyAt = -float.MaxValue;
    }
}
