using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// The game's own loose objects: everything the physics keeps that no vessel owns - spent parts, debris from a
    /// blown-up boat, EVA kerbals, dropped tools - and the explosions, debris effects and fireworks the effects
    /// system keeps. Our own craft are LoadedCraft's; these are the rest.
    /// </summary>
    internal static class LooseWorld
    {
        /// <summary>
        /// Both instance and static, public and non-public, so the same flags reach the static
        /// fetch field and the instance lists behind it.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Static |
                                    BindingFlags.Public | BindingFlags.NonPublic;
        static readonly FieldInfo s_fetch = typeof(FXMonger).GetField("fetch", Fields);
        static readonly FieldInfo s_explosions = typeof(FXMonger).GetField("explosionObjects", Fields);
        static readonly FieldInfo s_debris = typeof(FXMonger).GetField("debrisExplosions", Fields);
        static readonly FieldInfo s_fireworks = typeof(FXMonger).GetField("fireworks", Fields);
        /// <summary>
        /// Looked up from the first element whose type is not a GameObject or component, and reused
        /// for every later element of any list.
        /// </summary>
        static FieldInfo s_effectObj;
        /// <summary>
        /// Keeps the warning to once per session, since this runs every frame.
        /// </summary>
        static bool s_warned;

        static readonly List<GameObject> s_objects = new List<GameObject>();
        static int s_frame = -1;

        /// <summary>
        /// Every loose object in the world, listed at most once per frame; later calls in the same frame get the
        /// same list.
        /// </summary>
        public static List<GameObject> Objects()
        {
            // A second call in the same frame returns the list already built, so callers must not
            // change it.
            if (s_frame == Time.frameCount) return s_objects;
            s_frame = Time.frameCount;
            s_objects.Clear();

            // Physics objects that are null are skipped, not added as null entries.
            List<physicalObject> physics = FlightGlobals.physicalObjects;
            if (physics != null)
                for (int i = 0; i < physics.Count; i++)
                    if (physics[i] != null) s_objects.Add(physics[i].gameObject);
            // A failure reading the effects lists leaves the physics objects already listed in
            // place.
            try
            {
                // The field is static, so it is read with no instance; a missing field or a null
                // value adds no effects.
                object fx = s_fetch?.GetValue(null);
                if (fx != null)
                {
                    AddAll(s_explosions?.GetValue(fx));
                    AddAll(s_debris?.GetValue(fx));
                    AddAll(s_fireworks?.GetValue(fx));
                }
            }
            catch (Exception e)
            {
                if (!s_warned) Debug.LogWarning("[Kerbcast][PICTURE] cannot read the game's effects to hide (logged once): " +
                                                e.GetType().Name + ": " + e.Message);
                s_warned = true;
            }
            // The cache is only swept while it holds more than 256 entries, so one sweep per frame
            // at most and none while it stays small.
            if (s_parts.Count > 256) Prune();
            return s_objects;
        }

        // An element is a GameObject, a component, or an object that holds its GameObject in an effectObj field.
        static void AddAll(object list)
        {
            // Anything that is not enumerable, including null, adds nothing.
            if (!(list is System.Collections.IEnumerable all)) return;
            foreach (object o in all)
            {
                GameObject go = null;
                if (o is GameObject g) go = g;
                else if (o is Component c) go = c != null ? c.gameObject : null;
                else if (o != null)
                {
                    if (s_effectObj == null) s_effectObj = o.GetType().GetField("effectObj", Fields);
                    go = s_effectObj?.GetValue(o) as GameObject;
                }
                if (go != null) s_objects.Add(go);
            }
        }

        public sealed class Parts
        {
            public readonly List<Renderer> Renderers = new List<Renderer>();
            public readonly List<Light> Lights = new List<Light>();
            public int Frame = -1;
        }

        // The renderers and lights under each loose object, re-fetched at most once a frame; entries whose object
        // has been destroyed are pruned once the cache grows large.
        static readonly Dictionary<GameObject, Parts> s_parts = new Dictionary<GameObject, Parts>();
        static readonly List<GameObject> s_dead = new List<GameObject>();

        /// <summary>The object's renderers and lights, searched once per frame - whoever asks second gets the same answer.</summary>
        public static Parts Of(GameObject o)
        {
            // A new entry starts at frame -1, so it is always filled on its first request.
            if (!s_parts.TryGetValue(o, out Parts p)) s_parts[o] = p = new Parts();
            if (p.Frame != Time.frameCount)
            {
                p.Frame = Time.frameCount;
                // The list overloads clear and refill the same lists, and include inactive
                // children so hidden parts are found too.
                o.GetComponentsInChildren(true, p.Renderers);
                o.GetComponentsInChildren(true, p.Lights);
            }
            return p;
        }

        /// <summary>
        /// Distance from the point to the object; near the boundary it is widened to the far edge of the object's
        /// renderer bounds.
        /// </summary>
        public static double Reach(GameObject o, DVec3 from, double boundaryM)
        {
            Vector3 p = o.transform.position;
            double d = (new DVec3(p.x, p.y, p.z) - from).Magnitude;
            // Objects clearly inside or beyond the boundary keep their centre distance; only those
            // in the band near it pay for the renderer search.
            if (d < LoadedCraft.QuickBelow(boundaryM) || d > boundaryM) return d;
            List<Renderer> ren = Of(o).Renderers;
            for (int r = 0; r < ren.Count; r++)
            {
                Renderer p2 = ren[r];
                if (p2 == null) continue;
                Bounds b = p2.bounds;
                // Centre distance plus the bounds' half-diagonal, e.g. centre 95 m away with
                // extents giving 7 m reach 102 m.
                double far = (new DVec3(b.center.x, b.center.y, b.center.z) - from).Magnitude + b.extents.magnitude;
                if (far > d) d = far;
            }
            return d;
        }

        static void Prune()
        {
            s_dead.Clear();
            // Destroyed objects compare equal to null through Unity's overload, so only their keys
            // are gathered, and removal waits until the loop ends.
            foreach (var kv in s_parts) if (kv.Key == null) s_dead.Add(kv.Key);
            for (int i = 0; i < s_dead.Count; i++) s_parts.Remove(s_dead[i]);
        }
    }
}
