using System;
using System.Collections.Generic;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Kerbcast
{
    /// <summary>
    /// Decides whether a body, its terrain or nearby scenery lies between the command
    /// camera's station and its target.
    ///
    /// Vectors come in already in the camera workspace as doubles and the outcome is
    /// a bool plus the name of the offending body. A surface site without a vantage
    /// is answered from a horizon mask built around the site; every other body is
    /// tested against its scaled-space mesh, falling back to a sphere, and then
    /// against its terrain where the PQS is active.
    /// </summary>
    internal sealed class CommandCameraOcclusion
    {
        private const string Tag = "[Kerbcast][CMDCAM]";
        private const double MaskBinDeg = 0.25;
        public const int MaskBudgetPerCall = 4;
        private const double UnbuiltMeshPad = 1.05;
        public const string SourceScaled = "scaled";
        public const string SourceTerrain = "terrain";
        public const string SourceSphere = "sphere";
        public const string SourceScenery = "scenery";

        private const double SceneryReachM = 5000.0;
        private const double SceneryCeilingM = 300.0;
        /// <summary>
        /// Only layer 15 is cast against.
        /// </summary>
        private const int SceneryLayers = 1 << 15;

        private readonly int _terrainSamples;
        private readonly uint _flightId;

        private HorizonMask _mask;
        private CelestialBody _maskBody;
        private double _maskLat, _maskLon, _maskAlt;
        private bool _maskWanted;

        // The vantage's own body gets the soft minimum range; every other body does not.
        private CelestialBody _vantageBody;

        public CommandCameraOcclusion(int terrainSamples, uint flightId)
        {
            _terrainSamples = terrainSamples;
            _flightId = flightId;
        }

        public CelestialBody MaskBody
        {
            get { return _maskWanted ? _maskBody : null; }
        }

        public void UseSite(CommandCameraSite site)
        {
            CelestialBody body = site.Body;
            _vantageBody = site.HasVantage ? body : null;
            // A mask is made only for a site with no vantage on a body that has a PQS; every other
            // site clears _maskWanted, so MaskBody reads null.
            _maskWanted = !site.HasVantage && body != null && body.pqsController != null;
            if (!_maskWanted) return;

            // The mask is rebuilt only when the body or the exact latitude, longitude or altitude
            // changes; any other call reuses it, with the bins already built.
            if (_mask == null || body != _maskBody || site.Latitude != _maskLat || site.Longitude != _maskLon || site.Altitude != _maskAlt)
            {
                _maskBody = body;
                _maskLat = site.Latitude;
                _maskLon = site.Longitude;
                _maskAlt = site.Altitude;
                double seaR = body.Radius;
                // Terrain below sea level is only reported on bodies without an ocean.
                bool allowNegative = !body.ocean;
                // With MaskBinDeg at 0.25 the mask holds 360 / 0.25 = 1440 bins around the site.
                _mask = new HorizonMask(seaR + site.Altitude, seaR, body.pqsController.radiusMax, MaskBinDeg,
                    delegate(DVec3 dir)
                    {
                        // The mask hands back a unit direction, scaled here to a point at sea
                        // radius so the body can turn it into a latitude and longitude.
                        Vector3d p = body.position + new Vector3d(dir.X, dir.Y, dir.Z) * seaR;
                        return seaR + body.TerrainAltitude(body.GetLatitude(p), body.GetLongitude(p), allowNegative);
                    });
                Debug.Log(Tag + " cam=" + _flightId + " event=horizon-mask body=" + body.bodyName +
                          " lat=" + site.Latitude.ToString("F5") + " lon=" + site.Longitude.ToString("F5") +
                          " alt=" + site.Altitude.ToString("F1") + " bins=" + (360.0 / MaskBinDeg).ToString("F0") +
                          " samplesPerBin=" + _mask.SampleCount +
                          " reach=" + (_mask.ArcLimitRad * seaR / 1000.0).ToString("F1") + "km" +
                          " (built per bin on first need)");
            }
            // The budget is refilled to MaskBudgetPerCall on every UseSite call, whether or not
            // the mask was just rebuilt.
            _mask.Budget = MaskBudgetPerCall;
        }

        /// <summary>Mask bins built so far. Test and diagnostic use.</summary>
        public int MaskBinsBuilt { get { return _mask != null ? _mask.BinsBuilt : 0; } }
        /// <summary>Mask answers that had to fall back to the global sphere. Test use.</summary>
        public int MaskFallbacks { get { return _mask != null ? _mask.Fallbacks : 0; } }

        /// <summary>
        /// Body that blocks the line, or null. Returns at the FIRST offender: for "is it
        /// occluded", not diagnostics.
        /// </summary>
        public string FindOccluder(DVec3 station, DVec3 target, out string source, double targetRadius = 0.0)
        {
            source = null;
            var bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody b = bodies[i];
                if (b == null) continue;
                DVec3 centre = ToD(b.position);
                // The first body in FlightGlobals.Bodies order that blocks is the one named, and
                // source then holds how it blocked.
                if (Blocks(b, station, target, centre, centre, Spin(b), 0.0, out source, targetRadius)) return b.bodyName;
            }
            return null;
        }

        /// <summary>
        /// Same question for the pass that knows how each body was DRAWN this frame.
        /// Bodies the picture hides are skipped; a body the picture drew elsewhere is
        /// tested at its drawn centre, with its drawn time gap passed on as the time offset.
        /// </summary>
        public string FindDrawnOccluder(PicturePass picture, DVec3 station, DVec3 target, out string source, double targetRadius = 0.0)
        {
            source = null;
            var bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody b = bodies[i];
                if (b == null || picture.HidesBody(b)) continue;
                DVec3 centre = ToD(b.position);
                DVec3 drawnCentre;
                double drawnDt;
                DVec3 useCentre = picture.TryDrawnBody(b, out drawnCentre, out drawnDt) ? drawnCentre : centre;
                if (Blocks(b, station, target, useCentre, centre, Spin(b), drawnDt, out source, targetRadius)) return b.bodyName;
            }
            return null;
        }

        /// <summary>A body's rotation rate about its own axis; zero for a body that does not rotate.</summary>
        public static DVec3 Spin(CelestialBody b)
        {
            // A body that does not rotate answers a zero vector.
            if (!b.rotates) return default(DVec3);
            return ToD(b.angularVelocity);
        }

        /// <summary>
        /// Radius of a body's whole mesh about its centre. A body whose scaled mesh has
        /// been built answers the larger of its stock radius and the mesh's RMax; one
        /// that has not falls back to the stock radius padded by UnbuiltMeshPad.
        /// </summary>
        public static double BoundRadius(CelestialBody b)
        {
            PQS pqs = b.pqsController;
            double stock = Math.Max(b.Radius, pqs != null ? pqs.radiusMax : 0.0);
            MeshEntry entry;
            // Meshes is static, so a mesh built by one camera serves all of them. A body with no
            // entry or a null occluder answers the padded stock radius: Radius 600000 m and
            // radiusMax 606000 m give 636300 m.
            return Meshes.TryGetValue(b, out entry) && entry.Occluder != null
                ? Math.Max(stock, entry.Occluder.RMax)
                : stock * UnbuiltMeshPad;
        }

        public bool Blocks(CelestialBody b, DVec3 station, DVec3 target, DVec3 centreAtT, DVec3 centreNow, DVec3 spin, double dt, out string source, double targetRadius = 0.0)
        {
            source = null;
            // For the mask body the horizon mask and the scenery cast replace every other test, so
            // its bounding sphere, scaled mesh and sphere fallback are never consulted.
            if (_maskWanted && b == _maskBody && _mask != null)
            {
                // `BodyFrame.Z` is the body's north; Unity is Y-up, so Y and Z swap.
                Vector3d m = b.BodyFrame.Z;
                if (LineOfSightMath.SkylineBlocks(_mask, station, target, centreAtT, centreNow, spin, dt, new DVec3(m.x, m.z, m.y), targetRadius)) { source = SourceTerrain; return true; }
                if (!SceneryBlocks(station, target, centreAtT, centreNow, spin, dt)) return false;
                source = SourceScenery;
                return true;
            }
            // The cheap bound test runs first; a segment clear of the bound radius needs no mesh,
            // sphere or terrain work.
            if (CommandCameraMath.SegmentClearOfSphere(station, target, centreAtT, BoundRadius(b))) return false;
            PQS pqs = b.pqsController;
            // The vantage's own body skips the scaled mesh and sphere tests and goes straight to
            // terrain, which it gets even when its PQS is not active.
            if (b != _vantageBody)
            {
                ScaledMeshOccluder o = MeshFor(b);
                if (o != null)
                {
                    DVec3 ax, ay, az;
                    MeshAxes(b, out ax, out ay, out az);
                    DVec3 l0 = CommandCameraMath.ToBodyLocal(station, centreAtT, spin, dt, ax, ay, az);
                    DVec3 l1 = CommandCameraMath.ToBodyLocal(target, centreAtT, spin, dt, ax, ay, az);
                    // A target inside the mesh's outer radius gets a depth allowance of
                    // twice the mesh's displacement range.
                    double depth = l1.Magnitude < o.RMax ? 2.0 * (o.RMax - o.RMin) : 0.0;
                    if (o.Blocks(l0, l1, depth)) { source = SourceScaled; return true; }
                }
                // No usable mesh: the body's sphere stands in.
                else if (!CommandCameraMath.SegmentClearOfSphere(station,
                    CommandCameraMath.SurfaceSightEnd(station, target, centreAtT, b.Radius, b.Radius), centreAtT, b.Radius))
                {
                    source = SourceSphere; return true;
                }
                // A body other than the vantage's that passed the mesh or sphere test is checked
                // against terrain only while its PQS is active.
                if (pqs == null || !pqs.isActive) return false;
            }

            if (pqs == null)
            {
                DVec3 free = CommandCameraMath.SurfaceSightEnd(station, target, centreAtT, b.Radius, b.Radius);
                if (CommandCameraMath.SegmentClearOfSphere(station, free, centreAtT, b.Radius)) return false;
                source = SourceSphere;
                return true;
            }
            if (TerrainClear(b, station, target, centreAtT, centreNow, spin, dt, targetRadius)) return false;
            source = SourceTerrain;
            return true;
        }

        /// <summary>
        /// Whether a scenery collider stands on the segment, cast in the body's current
        /// frame over a reach limited by SceneryReachM and SceneryCeilingM. Body terrain
        /// (PQ) and any part of a vessel do not count.
        /// </summary>
        private static bool SceneryBlocks(DVec3 station, DVec3 target, DVec3 centreAtT, DVec3 centreNow, DVec3 spin, double dt)
        {
            DVec3 from = CommandCameraMath.ToBodyFrameNow(station, centreAtT, centreNow, spin, dt);
            DVec3 to = CommandCameraMath.ToBodyFrameNow(target, centreAtT, centreNow, spin, dt);
            DVec3 along = to - from;
            double length = along.Magnitude;
            // The negated test also rejects a NaN length, not just zero.
            if (!(length > 0.0)) return false;
            DVec3 dir = along * (1.0 / length);
            // Rise is the cosine between the ray and the local up at its start; SceneryRayM uses
            // it with length to give the cast distance.
            double rise = DVec3.Dot(dir, (from - centreNow).Normalized);
            double reach = CommandCameraMath.SceneryRayM(length, rise, SceneryReachM, SceneryCeilingM);
            if (reach <= 0.0) return false;

            // The cast runs in Unity single precision, so both ends are rounded to float.
            int count = Physics.RaycastNonAlloc(new Vector3((float)from.X, (float)from.Y, (float)from.Z),
                new Vector3((float)dir.X, (float)dir.Y, (float)dir.Z), SceneryHits, (float)reach, SceneryLayers,
                QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc fills at most the eight slots of SceneryHits, so at most eight hits
            // are examined; PQ terrain and vessel parts are passed over and any other collider
            // counts as scenery.
            for (int i = 0; i < count; i++)
            {
                Collider hit = SceneryHits[i].collider;
                if (hit == null) continue;
                if (hit.GetComponent<PQ>() != null) continue;
                if (hit.GetComponentInParent<Part>() != null) continue;
                return true;
            }
            return false;
        }

        private bool TerrainClear(CelestialBody b, DVec3 station, DVec3 target, DVec3 centreAtT, DVec3 centreNow, DVec3 spin, double dt, double targetRadius)
        {
            Func<DVec3, double> surface = delegate(DVec3 p)
            {
                DVec3 local = CommandCameraMath.ToBodyFrameNow(p, centreAtT, centreNow, spin, dt);
                Vector3d world = new Vector3d(local.X, local.Y, local.Z);
                return b.Radius + b.TerrainAltitude(b.GetLatitude(world), b.GetLongitude(world), !b.ocean);
            };
            double radiusMax = b.pqsController.radiusMax;
            // With a target radius the segment runs to the target itself; otherwise it is cut
            // short by SurfaceSightEnd.
            DVec3 end = targetRadius > 0.0 ? target : CommandCameraMath.SurfaceSightEnd(station, target, centreAtT, b.Radius, radiusMax);
            // Only the vantage's own body gets a minimum range of 2.0; all other bodies get zero.
            double minRange = b == _vantageBody ? 2.0 : 0.0;
            return CommandCameraMath.SegmentClearOfTerrain(station, end, centreAtT, b.Radius, radiusMax, surface, _terrainSamples, targetRadius, minRange);
        }

        /// <summary>The scaled mesh's axes: the scene root's rotation composed with the body's.</summary>
        private static void MeshAxes(CelestialBody b, out DVec3 ax, out DVec3 ay, out DVec3 az)
        {
            Transform parent = b.scaledBody.transform.parent;
            // A scaled body with no parent is treated as sitting under an identity rotation.
            Quaternion rotation = (parent != null ? parent.rotation : Quaternion.identity) * b.bodyTransform.rotation;
            ax = ToD(rotation * Vector3.right);
            ay = ToD(rotation * Vector3.up);
            az = ToD(rotation * Vector3.forward);
        }

        /// <summary>
        /// The occluder built from a body's scaled mesh, cached per body and rebuilt when
        /// the mesh changes. Null when there is no readable mesh or the build fails.
        /// </summary>
        private ScaledMeshOccluder MeshFor(CelestialBody b)
        {
            GameObject scaled = b.scaledBody;
            MeshFilter filter = scaled != null ? scaled.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            MeshEntry entry;
            if (Meshes.TryGetValue(b, out entry) && entry.Mesh == mesh) return entry.Occluder;

            entry = new MeshEntry { Mesh = mesh };
            // The entry is stored before the build, so a missing, unreadable or failed mesh stays
            // cached as a null occluder and is neither retried nor logged again until the body's
            // shared mesh changes.
            Meshes[b] = entry;
            if (mesh == null || !mesh.isReadable)
            {
                Debug.Log(string.Format("{0} cam={1} event=scaled-occluder body={2} unavailable ", Tag, _flightId, b.bodyName) +
                          string.Format("({0}), sphere at {1:F0}m stands in", mesh == null ? "no mesh" : "mesh not readable", b.Radius));
                return null;
            }

            long start = Stopwatch.GetTimestamp();
            try
            {
                Vector3[] vertices = mesh.vertices;
                int[] triangles = mesh.triangles;
                Vector3 scale = scaled.transform.lossyScale;
                double factor = ScaledSpace.ScaleFactor;
                DVec3[] points = new DVec3[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    // Vertices are scaled to full size by the transform's lossy scale and
                    // ScaledSpace.ScaleFactor; rotation is not baked in and is applied through
                    // MeshAxes at test time.
                    points[i] = new DVec3(vertices[i].x * scale.x * factor, vertices[i].y * scale.y * factor, vertices[i].z * scale.z * factor);
                }
                entry.Occluder = new ScaledMeshOccluder(points, triangles);
            }
            catch (Exception e)
            {
                Debug.LogWarning(string.Format("{0} cam={1} event=scaled-occluder body={2} build threw, sphere stands in: {3}", Tag, _flightId, b.bodyName, e));
                entry.Occluder = null;
                return null;
            }
            // The timing covers only the copy and occluder build, not the mesh reads before the
            // try.
            double buildMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;

            DVec3 ax, ay, az;
            MeshAxes(b, out ax, out ay, out az);
            Vector3 meshRight = scaled.transform.rotation * Vector3.right;
            // The skew is only logged; it compares the axes used for testing with the scaled
            // transform's own right vector.
            double skewDeg = CommandCameraMath.AngleBetween(ax, ToD(meshRight)) * 180.0 / Math.PI;
            ScaledMeshOccluder occluder = entry.Occluder;
            Vector3 lossy = scaled.transform.lossyScale;
            PQS pqs = b.pqsController;
            Debug.Log(string.Format("{0} cam={1} event=scaled-occluder body={2} triangles={3} ", Tag, _flightId, b.bodyName, occluder.TriangleCount) +
                      string.Format("rMin={0:F0}m rMax={1:F0}m rInner={2:F0}m radius={3:F0}m ", occluder.RMin, occluder.RMax, occluder.RInner, b.Radius) +
                      string.Format("radiusMax={0}m scale={1:G6},{2:G6},{3:G6} ", pqs != null ? pqs.radiusMax.ToString("F0") : "-", lossy.x, lossy.y, lossy.z) +
                      string.Format("scaleFactor={0:F0} axisSkewDeg={1:G3} buildMs={2:F1}", ScaledSpace.ScaleFactor, skewDeg, buildMs));
            return occluder;
        }

        private static DVec3 ToD(Vector3d v)
        {
            return new DVec3(v.x, v.y, v.z);
        }

        private static DVec3 ToD(Vector3 v)
        {
            return new DVec3(v.x, v.y, v.z);
        }

        private static readonly RaycastHit[] SceneryHits = new RaycastHit[8];

        private static readonly Dictionary<CelestialBody, MeshEntry> Meshes = new Dictionary<CelestialBody, MeshEntry>();

        private sealed class MeshEntry
        {
            public Mesh Mesh;
            public ScaledMeshOccluder Occluder;
        }
    }
}
