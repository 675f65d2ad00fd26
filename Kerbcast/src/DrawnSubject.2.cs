using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// The camera's subject as the frame is drawn — where it is, over which body, whether occlusion
    /// hides it, and its size — resolved at the lens's moment. With a light speed set, a hidden or
    /// unlocated subject is seen as its past; otherwise it is the true present from
    /// <see cref="SubjectTrack"/>.
    /// </summary>
    internal sealed class DrawnSubject
    {
        /// <summary>
        /// Prefix for every log line from this class.
        /// </summary>
        const string Tag = "[Kerbcast][CMDCAM]";

        /// <summary>Refreshed half a second apart at most. Seconds-scale, so staleness is invisible.</summary>
        const float RadiusRefreshSeconds = 0.5f;

        /// <summary>Canopy chutes are opt-in and few, so they refresh briskly while open.</summary>
        const float CanopyRefreshSeconds = 0.1f;

        /// <summary>Metres added around each part's sphere.</summary>
        const double PartPad = 1.5;

        /// <summary>The smallest radius the subject is given.</summary>
        public const double MinRadius = 2.0;

        readonly SubjectSelection _selection;
        readonly SubjectTrack _truth;
        readonly PicturePass _picture;

        /// <summary>
        /// Remembers a pid that could not be adopted under one selection version, so adoption is
        /// not retried every frame until the selection changes.
        /// </summary>
        uint _missingPid;
        int _missingVersion;

        /// <summary>
        /// The radius is cached per vessel and refreshed no faster than
        /// <see cref="RadiusRefreshSeconds"/>: its parts drift as the craft deforms while breaking up, so
        /// a value held from selection eventually loses a part, shrinks, and over-zooms.
        /// </summary>
        uint _radiusVesselId;

        DVec3 _partsCentreLocal;
        double _partsHalf;
        DVec3 _framingCentre;
        double _framingHalf;
        int _canopiesLogged;
        bool _unfoldingLogged;
        uint _lineage;

        float _radiusAt = float.MinValue;

        readonly List<DVec3> _partScratch = new List<DVec3>();

        /// <summary>
        /// Open parachute canopies, which the parts list omits. A deployed chute spans metres, so the
        /// craft's size must reach the canopy's leading edge too.
        /// </summary>
        readonly CommandCameraCanopies _canopies = new CommandCameraCanopies();
        double _partsRadius = MinRadius;

        /// <summary>Part spheres about the centre of mass, in the vessel's own frame.</summary>
        readonly CraftExtent _partsLocal = new CraftExtent();

        /// <summary>
        /// The canopy discs alone. Kept apart because they are rebuilt on every canopy refresh, the
        /// part spheres only when the radius is refreshed.
        /// </summary>
        readonly CraftExtent _canopyExtent = new CraftExtent();

        /// <summary>
        /// The part and canopy shapes turned into the world, recomputed at most once per frame.
        /// </summary>
        readonly CraftExtent _framing = new CraftExtent();

        int _framingFrame = -1;

        float _canopyAt = float.MinValue;

        public double Radius { get; set; } = MinRadius;

        public DrawnSubject(SubjectSelection selection, SubjectTrack truth, PicturePass picture)
        {
            _selection = selection;
            _truth = truth;
            _picture = picture;
        }

        public uint PersistentId => _truth.PersistentId;

        public string Situation => _truth.Situation;

        public Vessel Loaded => _truth.Loaded;

        public ProtoVessel Proto => _truth.Proto;

        public Quaternion SavedRotation(CelestialBody body) => _truth.SavedRotation(body);

        public bool TryLocate(PictureLens lens, out DVec3 world, out CelestialBody body)
        {
            uint pid = _selection.ResolvedPersistentId;
            // A locked selection that resolves to no pid locates nothing, but ShownUt and
            // ShownPast are still set for this frame.
            if (pid == 0 && _selection.Locked)
            {
                ShownUt = lens.Ut;
                ShownPast = false;
                world = default;
                body = null;
                return false;
            }
            bool knownMissing = pid == _missingPid && _selection.Version == _missingVersion;
            // Adoption is tried only when not following, the pid differs from the tracked one, and
            // it has not already failed for this selection version.
            if (pid != 0 && !_truth.Following && pid != _truth.PersistentId && !knownMissing && !_truth.AdoptById(pid))
            {
                _missingPid = pid;
                _missingVersion = _selection.Version;
            }
            // Per-frame shown state is reset before locating. ShownRotation, ShownPid and
            // PastSizeM keep their old values, but with ShownPast false nothing reads PastSizeM.
            ShownUt = lens.Ut;
            ShownPast = false;
            ShownParts = null;
            Hidden = false;
            LightGone = false;
            bool located = _truth.TryLocate(lens.Ut, out world, out body);
            ShownAbout = body;
            // Hidden is only evaluated with a light speed set; otherwise it stays false.
            if (LightTime.LightSpeed.HasValue && Loaded != null)
                Hidden = _picture.Hides(Loaded);
            // The present is shown when there is no light speed, or when the subject is located,
            // loaded and not hidden. The lineage then restarts from the tracked pid.
            if (!LightTime.LightSpeed.HasValue || located && Loaded != null && !Hidden)
            {
                _lineage = _truth.PersistentId;
                return located;
            }
            if (!_picture.TrySeeSubject(_truth.PersistentId, ref _lineage, lens, out PastPicture past))
            {
                // A failed past lookup reports LightGone only for the Gone status.
                LightGone = past.Status == PastStatus.Gone;
                return false;
            }
            world = past.World;
            body = past.Body;
            ShownAbout = past.About;
            ShownUt = past.Ut;
            ShownPast = true;
            ShownRotation = past.Rotation;
            ShownPid = past.Pid;
            ShownParts = past.Parts;
            PastSizeM = past.SizeM;
            return true;
        }

        public bool Hidden { get; private set; }

        public Quaternion ShownRotation { get; private set; }

        public uint ShownPid { get; private set; }

        public Composition ShownParts { get; private set; }

        public double ShownUt { get; private set; }

        public bool ShownPast { get; private set; }

        /// <summary>The body the subject is seen about, valid after a frame's locate.</summary>
        public CelestialBody ShownAbout { get; private set; }

        public bool LightGone { get; private set; }

        double PastSizeM { get; set; }

        /// <summary>The radius framing reads: the past subject's own size when the picture is of its past
        /// and that size is known, <see cref="Radius"/> otherwise.</summary>
        public double AnchorRadius => ShownPast && PastSizeM > 0 ? Math.Max(MinRadius, PastSizeM) : Radius;

        public DVec3? StockWorldPosition() => _truth.StockWorldPosition();

        public bool FramingShape(out DVec3 centre, out double half)
        {
            centre = default;
            half = 0.0;
            Vessel loaded = Loaded;
            // Only a live, visible, present subject whose parts were measured for this same vessel
            // has a shape; the cached parts otherwise describe another craft.
            if (loaded == null || Hidden || ShownPast || loaded.persistentId != _radiusVesselId || loaded.transform == null)
                return false;
            if (_partsLocal.Count + _canopyExtent.Count == 0)
                return false;
            // Built at most once per frame. Measure sets _framingFrame to -1 to force a rebuild
            // after new measurements.
            if (_framingFrame != Time.frameCount)
            {
                _framingFrame = Time.frameCount;
                _framing.Clear();
                if (_partsLocal.Count > 0)
                {
                    // The parts centre is kept in the vessel's frame and turned by its current
                    // rotation, so framing follows the attitude between measurements.
                    DVec3 local = _partsCentreLocal;
                    Vector3 w = loaded.transform.rotation * new Vector3((float)local.X, (float)local.Y, (float)local.Z);
                    _framing.Add(new DVec3(w.x, w.y, w.z), _partsHalf);
                }
                _framing.AddFrom(_canopyExtent);
                _framing.Enclose(MinRadius, out _framingCentre, out _framingHalf);
                // The shape never exceeds Radius. If it would, it falls back to a sphere of Radius
                // about the centre of mass: a 12 m enclosure with a 9 m radius gives a 9 m half
                // about zero.
                if (_framingHalf > Radius)
                {
                    _framingCentre = default;
                    _framingHalf = Radius;
                }
            }
            centre = _framingCentre;
            half = _framingHalf;
            return true;
        }

        public void Measure(bool located, DVec3 com, float now)
        {
            Vessel loaded = located ? Loaded : null;
            // When hidden, the located point is the past picture's, but the parts are measured
            // live, so they are centred on the vessel's current centre of mass.
            if (loaded != null && Hidden) com = new DVec3(loaded.CoMD.x, loaded.CoMD.y, loaded.CoMD.z);
            // Clearing _radiusVesselId forces a full remeasure when a vessel is next located.
            if (loaded == null)
            {
                Radius = MinRadius;
                _partsLocal.Clear();
                _canopyExtent.Clear();
                _radiusVesselId = 0;
                _canopiesLogged = 0;
                _unfoldingLogged = false;
                return;
            }
            // Parts are remeasured on a vessel change or every 0.5 s. Between those, only open
            // canopies refresh, every 0.1 s. A chute that just opened is noticed by the next 0.5 s
            // refresh at the latest.
            bool cacheStale = loaded.persistentId != _radiusVesselId || now - _radiusAt >= RadiusRefreshSeconds;
            if (!cacheStale && !(_canopies.Open > 0 && now - _canopyAt >= CanopyRefreshSeconds)) return;
            if (cacheStale)
            {
                _radiusVesselId = loaded.persistentId;
                _radiusAt = now;
                _partScratch.Clear();
                // Parts in the vessel's own frame: one rotation per frame rather than one per part.
                _partsLocal.Clear();
                Quaternion toLocal = loaded.transform != null ? Quaternion.Inverse(loaded.transform.rotation) : Quaternion.identity;
                var parts = loaded.parts;
                if (parts != null) for (int i = 0; i < parts.Count; i++)
                {
                    Part pt = parts[i];
                    if (pt == null || pt.transform == null) continue;
                    Vector3 wp = pt.transform.position;
                    var world = new DVec3(wp.x, wp.y, wp.z);
                    _partScratch.Add(world);
                    // The offset from the centre of mass is taken in double before narrowing to
                    // float, which keeps its precision far from the world origin.
                    Vector3 d = toLocal * new Vector3((float)(world.X - com.X), (float)(world.Y - com.Y), (float)(world.Z - com.Z));
                    _partsLocal.Add(new DVec3(d.x, d.y, d.z), PartPad);
                }
                _partsRadius = CommandCameraMath.BoundingRadius(_partScratch, com, PartPad, MinRadius);
                // No floor here; FramingShape applies MinRadius when it encloses parts and
                // canopies together.
                _partsLocal.Enclose(0.0, out _partsCentreLocal, out _partsHalf);
            }
            _canopyAt = now;
            double canopyReach = _canopies.Reach(loaded, com, _canopyExtent);
            // Parts at 6 m and a canopy reaching 9 m give a radius of 9 m.
            Radius = Math.Max(_partsRadius, canopyReach);
            _framingFrame = -1;
            // Logs only when the open count or the unfolding state changes, not on every refresh.
            if (_canopies.Open != _canopiesLogged || _canopies.Unfolding != _unfoldingLogged)
            {
                _canopiesLogged = _canopies.Open;
                _unfoldingLogged = _canopies.Unfolding;
                Debug.Log($"{Tag} drawn pid={loaded.persistentId} open canopies={_canopies.Open}{(_canopies.Unfolding ? " (unfolding)" : "")} " +
                    $"reach={canopyReach:F1}m parts={_partsRadius:F1}m radius={Radius:F1}m");
            }
        }
    }
}
