using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Kerbcast
{
    // The light time a loaded vessel's own extent adds, from the lens to its
    // farthest part. Zero while no light speed is known.
    internal static class LiveLightTime
    {
        // Per-part reach is cached: transform position every frame, renderer
        // bounds measured once and re-measured while the part is moving.
        private static readonly ReachCache s_reach = new ReachCache();
        /// <summary>
        /// Held once so Reach gets the same delegate instead of a new one each frame.
        /// </summary>
        private static readonly System.Func<Part, double> s_measure = Measure;
        /// <summary>
        /// Keyed by instance ID; cleared whole at 4096 entries, so dropped parts do not pile up.
        /// </summary>
        private static readonly Dictionary<int, PartShape> s_shapes = new Dictionary<int, PartShape>();

        // Resolved once per part, so the per-frame check needs no module scan.
        private sealed class PartShape
        {
            public List<IScalarModule> Movers;
            public ModuleParachute Parachute;
        }

        /// <summary>
        /// Reused each call to avoid allocating per frame; not safe across threads or re-entrant
        /// calls.
        /// </summary>
        private static readonly List<DVec3> s_origins = new List<DVec3>();
        private static readonly List<double> s_radii = new List<double>();

        // The same telemetry setting that decides whether the meter records also decides whether
        // this times anything, so a disabled build times nothing here.
        public static double For(Vector3d lens, Vessel craft)
        {
            double? lightSpeed = LightTime.LightSpeed;
            // Zero rather than infinity: no known light speed adds no lag.
            if (lightSpeed == null) return 0;               // no light speed known yet

            if (!KerbcastSettings.EnableTelemetry)
                return CommandCameraMath.LiveLightTimeS(lightSpeed, FarthestPartM(lens, craft));

            long start = Stopwatch.GetTimestamp();
            double lag = CommandCameraMath.LiveLightTimeS(lightSpeed, FarthestPartM(lens, craft));
            Telemetry.LiveLight.Record(Telemetry.Ms(Stopwatch.GetTimestamp() - start));
            return lag;
        }

        // CommandCameraMath's boundary at the current light speed.
        public static double BoundaryM => CommandCameraMath.BoundaryM(LightTime.LightSpeed);

        // The farthest reach of any part from the lens. Per-part reach is cached and the
        // reduction lives in CommandCameraMath.
        internal static double FarthestPartM(Vector3d lens, Vessel craft)
        {
            // An unloaded vessel has no part transforms, so it adds nothing.
            if (craft == null || !craft.loaded || craft.parts == null) return 0;

            s_origins.Clear();
            s_radii.Clear();
            long frame = UnityEngine.Time.frameCount;
            List<Part> parts = craft.parts;
            for (int i = 0; i < parts.Count; i++)
            {
                Part part = parts[i];
                // Skipped parts add no entry, so origins and radii stay aligned index by index.
                if (part == null || part.transform == null) continue;

                Vector3 p = part.transform.position;
                s_origins.Add(new DVec3(p.x, p.y, p.z));
                // Movers (IScalarModule.IsMoving) and a parachute out of its stowed state count as moving.
                s_radii.Add(s_reach.Reach(part.GetInstanceID(), frame, Moving(part), s_measure, part));
            }
            return CommandCameraMath.FarthestPartM(new DVec3(lens.x, lens.y, lens.z), s_origins, s_radii);
        }

        private static bool Moving(Part part)
        {
            int id = part.GetInstanceID();
            if (!s_shapes.TryGetValue(id, out PartShape shape))
            {
                // A cleared cache is rebuilt part by part on the next calls.
                if (s_shapes.Count >= 4096) s_shapes.Clear();
                shape = new PartShape {
                    Movers = part.FindModulesImplementing<IScalarModule>() ?? new List<IScalarModule>(),
                    Parachute = part.FindModuleImplementing<ModuleParachute>() };
                s_shapes[id] = shape;
            }
            // Any state but STOWED counts, since a deployed canopy changes the part's bounds.
            if (shape.Parachute != null && shape.Parachute.deploymentState != ModuleParachute.deploymentStates.STOWED) return true;
            for (int i = 0; i < shape.Movers.Count; i++)
            {
                IScalarModule mod = shape.Movers[i];
                if (mod != null && mod.IsMoving()) return true;
            }
            return false;
        }

        // A part's reach about its own pivot: the distance to the centre of its renderers'
        // combined bounds plus their half-diagonal. Particle renderers, disabled or inactive
        // renderers and empty bounds are skipped; NaN when nothing is left.
        private static double Measure(Part part)
        {
            List<Renderer> renderers = part.FindModelComponents<Renderer>();
            if (renderers == null) return double.NaN;

            bool any = false;
            // Only a seed; the first real bounds replace it, so the origin is never encapsulated.
            Bounds total = new Bounds();
            foreach (Renderer r in renderers)
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                Bounds b = r.bounds;
                // Zero-extent bounds would drag the union towards their centre without adding
                // size.
                if (b.extents == Vector3.zero) continue;
                if (!any) { total = b; any = true; }
                else total.Encapsulate(b);
            }
            if (!any) return double.NaN;
            // Reach about the pivot: centre offset plus half-diagonal bounds any point in the box.
            return (total.center - part.transform.position).magnitude + total.extents.magnitude;
        }
    }
}
