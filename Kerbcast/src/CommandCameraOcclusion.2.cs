using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Kerbcast
{
    // Whether the link to the command site is blocked. Owns the two per-site
    // resources that are built once and asked many times: the site's own
    // horizon mask, and the scaled meshes the occlusion test uses.

    internal sealed class CommandCameraOcclusion
    {
        // Tag so Player.log lines from the callers filter together.
        private const string Tag = "[Kerbcast][CMDCAM]";

        // The mask's bin width in degrees.
        private const double MaskBinDeg = 0.25;

        // How many fresh bins one occlusion call may build, so the mask's
        // build cost is spread over several frames.
        public const int MaskBudgetPerCall = 4;

        // A body with no built scaled-space mesh is bounded by a sphere padded
        // by this factor.
        private const double UnbuiltMeshPad = 1.05;

        // Session cache: scaled-mesh occluder per body, shared by every
        // instance.
        private static readonly Dictionary<CelestialBody, MeshEntry> Meshes
            = new Dictionary<CelestialBody, MeshEntry>();

        // What FindOccluder blocked with, so the panel's explanation says which
        // model made the call.
        public const string SourceScaled = "scaled";
        public const string SourceTerrain = "terrain";
        public const string SourceSphere = "sphere";

        private readonly uint _flightId;
        private readonly int _terrainSamples;

        private HorizonMask _mask;
        private CelestialBody _maskBody;
        private double _maskLat, _maskLon, _maskAlt;
        // Whether the current site answers its own body from the horizon mask:
        // the site has no vantage and its body has PQS terrain.
        private bool _maskWanted;
        // The site's body when the site has a vantage; that body skips the
        // scaled-mesh and sphere tests and goes straight to its terrain.
        private CelestialBody _vantageBody;

        public CommandCameraOcclusion(int terrainSamples, uint flightId)
        {
            _terrainSamples = terrainSamples;
            _flightId = flightId;
        }

        // The body whose answer comes from the horizon mask, or null when none.
        public CelestialBody MaskBody => _maskWanted ? _maskBody : null;
        public void UseSite(CommandCameraSite site)
        {
            CelestialBody body = site.Body;
            _vantageBody = site.HasVantage ? body : null;
            // A site with a vantage never uses the mask. Neither does a site on a body without PQS
            // terrain or with no body at all. In those cases the old mask is kept but ignored.
            _maskWanted = !site.HasVantage && body != null && body.pqsController != null;
            if (!_maskWanted)
                return;
            // One horizon mask per site, rebuilt when the site moves or the body
            // changes.
            if (_mask == null || body != _maskBody
                || site.Latitude != _maskLat || site.Longitude != _maskLon
                || site.Altitude != _maskAlt)
            {
                _maskBody = body;
                _maskLat = site.Latitude;
                _maskLon = site.Longitude;
                _maskAlt = site.Altitude;
                CelestialBody mb = body;
                double R = mb.Radius;
                // Ocean bodies ask for terrain height without negative altitudes. Bodies without
                // oceans pass true, so basins below the datum count as they are.
                bool allowNegative = !mb.ocean;

                // `built` gives the terrain radius below a direction from the
                // body's centre; it runs once per fresh bin.
                _mask = new HorizonMask(
                    maskRadius: mb.Radius + site.Altitude,
                    floorRadius: R,
                    unloadedClearance: mb.pqsController.radiusMax,
                    binDeg: MaskBinDeg,
                    built: dir =>
                    {
                        // `dir` is a direction from the centre. Scaling it by R gives a point on
                        // the reference sphere, whose latitude and longitude pick the terrain
                        // height. The returned value is a radius, so R is added back.
                        Vector3d surface = mb.position + new Vector3d(dir.X, dir.Y, dir.Z) * R;
                        return R + mb.TerrainAltitude(mb.GetLatitude(surface),
                            mb.GetLongitude(surface), allowNegative);
                    });
                Debug.Log($"{Tag} cam={_flightId} event=horizon-mask body={mb.bodyName} "
                    + $"lat={site.Latitude:F5} lon={site.Longitude:F5} "
                    + $"alt={site.Altitude:F1} bins={360.0 / MaskBinDeg:F0} "
                    + $"samplesPerBin={_mask.SampleCount} "
                    + $"reach={_mask.ArcLimitRad * R / 1000.0:F1}km (built per bin on first need)");
            }
            // Set on every call, not only on rebuild.
            _mask.Budget = MaskBudgetPerCall;
        }

        /// <summary>
        /// This counts bins built for the current mask and resets to zero when the mask is rebuilt.
        /// </summary>
        public int MaskBinsBuilt => _mask?.BinsBuilt ?? 0;

        // How many rays the mask answered by its fallback.
        public int MaskFallbacks => _mask?.Fallbacks ?? 0;

        // Which body, if any, blocks the link from station to target, and which
        // model made the call.
        public string FindOccluder(DVec3 station, DVec3 target, out string source,
            double targetRadius = 0)
        {
            source = null;
            var bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody b = bodies[i];
                if (b == null) continue;
                DVec3 centre = ToD(b.position);
                // With dt = 0 and both centres the same, the body frame is taken as it is now,
                // with no spin correction.
                if (Blocks(b, station, target, centre, centre, Spin(b), 0, out source,
                    targetRadius))
                    return b.bodyName;
            }
            return null;
        }

        // FindOccluder against the picture: each body is tested where the
        // picture drew it, and bodies the picture hides are skipped.
        public string FindDrawnOccluder(PicturePass picture, DVec3 station, DVec3 target,
            out string source, double targetRadius = 0)
        {
            source = null;
            var bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody b = bodies[i];
                if (b == null) continue;
                // A body the picture hides can never block here, even if it sits on the segment.
                if (picture.HidesBody(b)) continue;
                DVec3 centre = ToD(b.position);
                DVec3 drawn;
                double dt;
                // The picture's drawn position stands in for the sample-time centre, while the
                // true centre stays as "now". The rotation into the body-fixed frame therefore
                // still uses the real body.
                DVec3 at = picture.TryDrawnBody(b, out drawn, out dt) ? drawn : centre;
                if (Blocks(b, station, target, at, centre, Spin(b), dt,
                    out source, targetRadius))
                    return b.bodyName;
            }
            return null;
        }

        // A body's rotation rate. Zero for a body that does not rotate.
        public static DVec3 Spin(CelestialBody b)
        {
            // default is the zero vector, so converting to the body frame then applies no
            // rotation.
            return b.rotates ? ToD(b.angularVelocity) : default;
        }

        // An upper bound on how far a body's surface reaches from its centre:
        // the larger of its radius and its PQS maximum, widened to the built
        // mesh's reach, or padded when no mesh has been built.
        public static double BoundRadius(CelestialBody b)
        {
            PQS pqs = b.pqsController;
            double radius = Math.Max(b.Radius,
                pqs != null ? pqs.radiusMax : 0);
            if (Meshes.TryGetValue(b, out MeshEntry entry) && entry.Occluder != null)
                return Math.Max(radius, entry.Occluder.RMax);
            // With no mesh yet, the bound is padded: a 600000 m radius gives 630000 m. Once a mesh
            // is built, its RMax widens the bound instead.
            return radius * UnbuiltMeshPad;
        }

        // The occlusion test for one body. `centreAtT` and `centreNow` are the
        // body's centre at the sample time and now, `spin` its angular
        // velocity, `dt` the time between them. `targetRadius` is passed to the
        // horizon mask.
        public bool Blocks(CelestialBody b, DVec3 station, DVec3 target,
            DVec3 centreAtT, DVec3 centreNow, DVec3 spin, double dt, out string source,
            double targetRadius = 0)
        {
            source = null;
            PQS pqs;

            // The site's own body: body-fixed positions relative to the centre,
            // tested against the horizon mask.
            if (_maskWanted && b == _maskBody && _mask != null)
            {
                // Both ends are put in the body-fixed frame as it is now, then made relative to
                // the current centre, because the mask was built around that centre.
                DVec3 station2 = CommandCameraMath.ToBodyFrameNow(
                    station, centreAtT, centreNow, spin, dt) - centreNow;
                DVec3 player2 = CommandCameraMath.ToBodyFrameNow(
                    target, centreAtT, centreNow, spin, dt) - centreNow;
                Vector3d pole = b.BodyFrame.Z;
                // The pole's y and z are swapped into the mask's frame.
                if (!_mask.Blocks(station2, player2, new DVec3(pole.x, pole.z, pole.y),
                    targetRadius))
                    return false;
                source = SourceTerrain;
                return true;
            }

            // A segment clear of the body's bound can be blocked by nothing on it.
            if (CommandCameraMath.SegmentClearOfSphere(station, target, centreAtT,
                BoundRadius(b)))
                return false;

            pqs = b.pqsController;
            double R = b.Radius;

            // The vantage body skips the scaled-mesh and sphere tests, so only its terrain can
            // block. If it has no PQS, the ball test below answers instead.
            if (b != _vantageBody)
            {
                ScaledMeshOccluder occluder = MeshFor(b);
                if (occluder != null)
                {
                    // Positions in the scaled mesh's own frame.
                    Basis(b, out DVec3 sx, out DVec3 sy, out DVec3 sz);
                    DVec3 station2 = CommandCameraMath.ToBodyLocal(
                        station, centreAtT, spin, dt, sx, sy, sz);
                    DVec3 player2 = CommandCameraMath.ToBodyLocal(
                        target, centreAtT, spin, dt, sx, sy, sz);

                    // A target inside the mesh's outer radius gets a margin of
                    // twice the mesh's relief.
                    if (occluder.Blocks(station2, player2,
                        player2.Magnitude < occluder.RMax
                            ? 2.0 * (occluder.RMax - occluder.RMin) : 0))
                    {
                        source = SourceScaled;
                        return true;
                    }
                }
                else if (!CommandCameraMath.SegmentClearOfSphere(station, target,
                    centreAtT, R))
                {
                    source = SourceSphere;
                    return true;
                }

                // For any other body the scaled mesh or sphere has already answered. Sampled
                // terrain is only worth asking when the body's PQS is active.
                if (pqs == null || !pqs.isActive)
                    return false;
            }

            // Only the vantage body reaches here with no PQS. Every other body without one has
            // returned above.
            if (pqs == null)
            {
                // No terrain to ask (the sun, a gas giant); the ball is the
                // answer.
                if (CommandCameraMath.SegmentClearOfSphere(station, target, centreAtT,
                    R))
                    return false;
                source = SourceSphere;
                return true;
            }

            if (TerrainClear(b, station, target, centreAtT, centreNow, spin, dt))
                return false;
            source = SourceTerrain;
            return true;
        }


        // Samples the segment against the body's terrain height, taken in
        // body-fixed coordinates.
        private bool TerrainClear(CelestialBody b, DVec3 station, DVec3 target,
            DVec3 centreAtT, DVec3 centreNow, DVec3 spin, double dt)
        {
            // Heights are read in the body-fixed frame as it is now. This makes a sample at time t
            // and a sample at the present agree on the ground below.
            Func<DVec3, double> altitude = p =>
            {
                DVec3 bodyFixed = CommandCameraMath.ToBodyFrameNow(
                    p, centreAtT, centreNow, spin, dt);
                Vector3d v = new Vector3d(bodyFixed.X, bodyFixed.Y, bodyFixed.Z);
                return b.Radius + b.TerrainAltitude(
                    b.GetLatitude(v), b.GetLongitude(v), !b.ocean);
            };

            // radiusMax bounds the terrain, so the sampler can skip stretches that lie above it.
            return CommandCameraMath.SegmentClearOfTerrain(station, target, centreAtT,
                b.Radius, b.pqsController.radiusMax, altitude, _terrainSamples);
        }

        // Axes of the scaled mesh's frame: the scaled body's parent rotation
        // times the body transform's rotation.
        private static void Basis(CelestialBody b, out DVec3 bodyX, out DVec3 bodyY, out DVec3 bodyZ)
        {
            Transform container = b.scaledBody.transform.parent;
            // A scaled body with no parent uses its body transform's rotation alone.
            Quaternion q = (container != null ? container.rotation : Quaternion.identity)
                * b.bodyTransform.rotation;
            bodyX = ToD(q * Vector3.right);
            bodyY = ToD(q * Vector3.up);
            bodyZ = ToD(q * Vector3.forward);
        }


        // Builds a body's mesh occluder once per mesh. Returns null where the
        // scaled body has no readable mesh; a sphere at radius then stands in.
        private ScaledMeshOccluder MeshFor(CelestialBody b)
        {
            GameObject go = b.scaledBody;
            MeshFilter filter = go != null ? go.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter != null ? filter.sharedMesh : null;

            // Entries match by mesh reference, not by body alone. A body whose scaled mesh was
            // swapped gets a fresh occluder, and a body with no mesh keeps matching its null
            // entry.
            if (Meshes.TryGetValue(b, out MeshEntry known) && known.Mesh == mesh)
                return known.Occluder;

            MeshEntry entry = new MeshEntry { Mesh = mesh };
            // The entry is stored before the build, so an unreadable mesh or a build that throws
            // stays cached as a null occluder. It is not retried on every call, only when the
            // scaled body's mesh reference changes.
            Meshes[b] = entry;

            if (mesh == null || !mesh.isReadable)
            {
                Debug.Log($"{Tag} cam={_flightId} event=scaled-occluder body={b.bodyName} "
                    + $"unavailable ({(mesh == null ? "no mesh" : "mesh not readable")}), "
                    + $"sphere at {b.Radius:F0}m stands in");
                return null;
            }

            long t0 = Stopwatch.GetTimestamp();
            try
            {
                Vector3[] v = mesh.vertices;
                int[] tri = mesh.triangles;
                Vector3 k = go.transform.lossyScale;
                double factor = ScaledSpace.ScaleFactor;
                DVec3[] scaled = new DVec3[v.Length];
                // Vertices are turned from mesh-local units into metres: local coordinate ×
                // lossyScale × ScaledSpace.ScaleFactor, taken per axis.
                for (int i = 0; i < v.Length; i++)
                    scaled[i] = new DVec3(v[i].x * k.x * factor, v[i].y * k.y * factor,
                        v[i].z * k.z * factor);
                entry.Occluder = new ScaledMeshOccluder(scaled, tri);
            }
            catch (Exception x)
            {
                // A failed build must never fail the camera.
                Debug.LogWarning($"{Tag} cam={_flightId} event=scaled-occluder body={b.bodyName} "
                    + $"build threw, sphere stands in: {x}");
                entry.Occluder = null;
                return null;
            }
            // The timing covers only the vertex copy and occluder build, not the diagnostic below.
            double buildMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;


            // Angle between the mesh axes and the scaled body's own right
            // vector, logged as a diagnostic.
            Basis(b, out DVec3 ax, out DVec3 ay, out DVec3 az);
            // The scaled body's own right vector, compared with the basis X axis. A large angle
            // means the basis and the transform disagree.
            Vector3 m = go.transform.rotation * Vector3.right;
            double skew = CommandCameraMath.AngleBetween(ax, ToD(m)) * 180.0 / Math.PI;

            ScaledMeshOccluder occluder = entry.Occluder;
            Vector3 s = go.transform.lossyScale;
            PQS pqs = b.pqsController;
            Debug.Log($"{Tag} cam={_flightId} event=scaled-occluder body={b.bodyName} "
                + $"triangles={occluder.TriangleCount} "
                + $"rMin={occluder.RMin:F0}m rMax={occluder.RMax:F0}m "
                + $"rInner={occluder.RInner:F0}m radius={b.Radius:F0}m "
                + $"radiusMax={(pqs != null ? pqs.radiusMax.ToString("F0") : "-")}m "
                + $"scale={s.x:G6},{s.y:G6},{s.z:G6} "
                + $"scaleFactor={ScaledSpace.ScaleFactor:F0} axisSkewDeg={skew:G3} "
                + $"buildMs={buildMs:F1}");
            return occluder;
        }

        private static DVec3 ToD(Vector3d v) => new DVec3(v.x, v.y, v.z);
        private static DVec3 ToD(Vector3 v) => new DVec3(v.x, v.y, v.z);

        // A body's occluder and the mesh it was built from; a changed mesh
        // rebuilds the entry.
        private sealed class MeshEntry
        {
            public Mesh Mesh;
            public ScaledMeshOccluder Occluder;
        }
    }
}
