using System;
using System.Collections.Generic;

namespace Kerbcast
{
    /// <summary>
    /// A loaded vessel's bounding sphere and which parts' renderers and lights it
    /// has. Both answers serve a pass that asks about the same frame many times, and
    /// every rebuild of either is Unity work on the render thread.
    /// </summary>
    internal static class LoadedCraft
    {
        private const double NearFraction = 0.5;
        private const double NearGapM = 50.0;
        private const int PruneEvery = 300;

        /// <summary>
        /// The bounding sphere's far reach from <paramref name="from"/>. Only between
        /// <see cref="QuickBelow"/> and the boundary are the parts measured one by one.
        /// </summary>
        public static double Reach(Vessel v, DVec3 from, double boundaryM)
        {
            Parts p = Of(v);
            if (p.SphereFrame != UnityEngine.Time.frameCount)
            {
                p.SphereFrame = UnityEngine.Time.frameCount;
                Sphere(v, out p.Centre, out p.Radius);
            }
            // The far edge of the sphere as seen from the point: the distance to its centre plus
            // its radius.
            double farReach = (p.Centre - from).Magnitude + p.Radius;

            // Well inside or beyond the boundary, the sphere alone settles it.
            if (farReach < QuickBelow(boundaryM) || farReach > boundaryM)
            {
                return farReach;
            }

            // Near the boundary the farthest part decides.
            return Math.Max(farReach, LiveLightTime.FarthestPartM(new Vector3d(from.X, from.Y, from.Z), v));
        }

        /// <summary>Below this far reach the sphere alone settles the answer.</summary>
        internal static double QuickBelow(double boundaryM)
        {
            // The smaller of half the boundary and 50 m short of it. For 1000 m that is min(500,
            // 950) = 500. For 80 m it is 30, since 80 - 50 < 40.
            return Math.Min(NearFraction * boundaryM, boundaryM - NearGapM);
        }

        public static Parts Collect(Vessel v)
        {
            Parts entry = Of(v);
            // Repeated calls in one frame return the same lists without walking the parts again.
            if (entry.CollectFrame == UnityEngine.Time.frameCount)
            {
                return entry;
            }
            try
            {
                entry.Renderers.Clear();
                entry.Lights.Clear();
                // Shared across the parts of one craft, so a component reached from two parts is
                // listed once.
                s_ids.Clear();
                System.Collections.Generic.List<Part> parts = v.parts;
                // Null means the parts could not be read, and the caller treats it as a failure.
                // CollectFrame stays unset, so the next call tries again.
                if (parts == null) { return null; }
                for (int i = 0; i < parts.Count; i++)
                {
                    Part part = parts[i];
                    // Nested parts are skipped, because their parent's GetComponentsInChildren
                    // already reaches them.
                    if (part == null || part.transform == null || Nested(part)) { continue; }
                    // The true flag includes inactive children, so parts switched off now are
                    // still collected.
                    part.GetComponentsInChildren<UnityEngine.Renderer>(true, s_renderers);
                    for (int j = 0; j < s_renderers.Count; j++)
                    {
                        if (s_renderers[j] != null && s_ids.Add(s_renderers[j].GetInstanceID()))
                        {
                            entry.Renderers.Add(s_renderers[j]);
                        }
                    }
                    part.GetComponentsInChildren<UnityEngine.Light>(true, s_lights);
                    for (int j = 0; j < s_lights.Count; j++)
                    {
                        if (s_lights[j] != null && s_ids.Add(s_lights[j].GetInstanceID()))
                        {
                            entry.Lights.Add(s_lights[j]);
                        }
                    }
                }
                entry.CollectFrame = UnityEngine.Time.frameCount;
                return entry;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Kerbcast][PICTURE] cannot read the parts of a craft to hide: "
                    + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }

        private static Parts Of(Vessel v)
        {
            Prune();
            Parts entry;
            if (!s_craft.TryGetValue(v, out entry))
            {
                s_craft[v] = entry = new Parts();
            }
            return entry;
        }

        /// <summary>Craft entries of vessels gone or no longer loaded, swept every few hundred frames.</summary>
        private static void Prune()
        {
            int frame = UnityEngine.Time.frameCount;
            // Runs only on frames that are multiples of 300, and only once in such a frame.
            if (frame == s_prunedFrame || frame % PruneEvery != 0)
            {
                return;
            }
            s_prunedFrame = frame;
            s_dead.Clear();
            foreach (System.Collections.Generic.KeyValuePair<Vessel, Parts> pair in s_craft)
            {
                // A Unity-destroyed key compares equal to null, so destroyed vessels are swept
                // here.
                if (pair.Key == null || !pair.Key.loaded)
                {
                    s_dead.Add(pair.Key);
                }
            }
            for (int i = 0; i < s_dead.Count; i++)
            {
                s_craft.Remove(s_dead[i]);
            }
        }

        /// <summary>
        /// A part whose transform hangs directly under its parent part's: its
        /// renderers are already reached through that parent.
        /// </summary>
        private static bool Nested(Part part)
        {
            Part parent = part.parent;
            return parent != null && parent.transform != null && part.transform.parent == parent.transform;
        }

        private static readonly System.Collections.Generic.Dictionary<Vessel, Parts> s_craft
            = new System.Collections.Generic.Dictionary<Vessel, Parts>();
        private static readonly System.Collections.Generic.HashSet<int> s_ids = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.List<UnityEngine.Renderer> s_renderers
            = new System.Collections.Generic.List<UnityEngine.Renderer>();
        private static readonly System.Collections.Generic.List<UnityEngine.Light> s_lights
            = new System.Collections.Generic.List<UnityEngine.Light>();
        private static readonly System.Collections.Generic.List<Vessel> s_dead = new System.Collections.Generic.List<Vessel>();
        private static readonly System.Collections.Generic.Dictionary<string, float> s_partRadius
            = new System.Collections.Generic.Dictionary<string, float>();
        private static int s_prunedFrame = -1;

        /// <summary>The vessel's bounding sphere's radius about the root part's position, measured as far out as its parts reach.</summary>
        private static void Sphere(Vessel v, out DVec3 centre, out double radius)
        {
            System.Collections.Generic.List<Part> parts = v.parts;
            UnityEngine.Transform root = v.rootPart != null ? v.rootPart.transform : null;
            // The root part's position is used, or the vessel's transform when there is no root.
            // This is not the mass centre, so the radius covers every part from that point.
            UnityEngine.Vector3 origin = root != null ? root.position : v.transform.position;
            centre = new DVec3(origin.x, origin.y, origin.z);
            radius = 0.0;
            if (parts == null || parts.Count == 0)
            {
                // A vessel with no parts gets a NaN radius, which makes its reach NaN as well.
                radius = double.NaN;
                return;
            }
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                if (p == null || p.transform == null)
                {
                    continue;
                }
                UnityEngine.Vector3 abs = p.transform.position;
                double reach = (new DVec3(abs.x, abs.y, abs.z) - centre).Magnitude + PartRadius(p.partInfo);
                if (reach > radius)
                {
                    radius = reach;
                }
            }
        }

        /// <summary>
        /// The part's own model's reach about its own origin, measured once from
        /// its prefab's meshes and then held, in metres; 2 m when there is no prefab,
        /// and never under half a metre.
        /// </summary>
        private static float PartRadius(AvailablePart info)
        {
            if (info == null || info.partPrefab == null)
            {
                return 2.0f;
            }
            float held;
            // Cached by part name, so every part of the same kind shares one measurement.
            if (s_partRadius.TryGetValue(info.name, out held))
            {
                return held;
            }
            UnityEngine.Transform prefab = info.partPrefab.transform;
            float scale = UnityEngine.Mathf.Max(prefab.lossyScale.x,
                UnityEngine.Mathf.Max(prefab.lossyScale.y, prefab.lossyScale.z));
            double reach = 0.0;
            UnityEngine.MeshFilter[] filters = info.partPrefab.GetComponentsInChildren<UnityEngine.MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i] != null)
                {
                    reach = Math.Max(reach, MeshReach(prefab, scale, filters[i].transform, filters[i].sharedMesh));
                }
            }
            UnityEngine.SkinnedMeshRenderer[] skins = info.partPrefab.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>(true);
            for (int i = 0; i < skins.Length; i++)
            {
                if (skins[i] != null)
                {
                    reach = Math.Max(reach, MeshReach(prefab, scale, skins[i].transform, skins[i].sharedMesh));
                }
            }
            // Never under half a metre, so a part with no meshes still has some size.
            float radius = (float)Math.Max(reach, 0.5);
            s_partRadius[info.name] = radius;
            return radius;
        }

        /// <summary>One mesh's reach about the part root's origin: its bounds' centre and extent, measured and mapped to the root's own units.</summary>
        private static double MeshReach(UnityEngine.Transform root, float rootScale,
            UnityEngine.Transform t, UnityEngine.Mesh mesh)
        {
            if (mesh == null)
            {
                return 0.0;
            }
            UnityEngine.Vector3 local = t.lossyScale;
            float unit = UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(local.x),
                UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(local.y), UnityEngine.Mathf.Abs(local.z)))
                / UnityEngine.Mathf.Max(rootScale, 1e-6f);
            // The distance from the root to the centre of the bounds, plus the half-diagonal of
            // the bounds, gives a sphere about the root's origin that holds the whole mesh.
            return root.InverseTransformPoint(t.TransformPoint(mesh.bounds.center)).magnitude
                + mesh.bounds.extents.magnitude * unit;
        }

        /// <summary>A craft's parts, for hiding.</summary>
        public sealed class Parts
        {
            /// <summary>A vessel's bounding sphere, measured once a frame and kept between them.</summary>
            public DVec3 Centre;
            public double Radius;
            public int SphereFrame = -1;
            public int CollectFrame = -1;
            public readonly System.Collections.Generic.List<UnityEngine.Renderer> Renderers
                = new System.Collections.Generic.List<UnityEngine.Renderer>();
            public readonly System.Collections.Generic.List<UnityEngine.Light> Lights
                = new System.Collections.Generic.List<UnityEngine.Light>();
        }
    }
}
