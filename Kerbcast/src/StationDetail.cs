/*
 * Lowers the distance that drives stock planet quad subdivision near tracked craft, so the terrain
 * under each craft refines further than stock would. Touch stores a chain of centres for each
 * camera id, one on the body sphere and one on each child sphere. Rebuild regroups those centres
 * per sphere. A postfix on PQ.UpdateTargetRelativity reads the groups after stock has measured a
 * quad, lowers gcDist and gcd1, and remembers the quad it lowered. The transpiled
 * UpdateSubdivision asks SpeedCap, which lifts the stock cap only for that remembered quad. Tick
 * and ReleaseAll drop the centres of cameras that stopped touching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

// SPH detail change: lower PQ.gcDist near tracked craft after stock distance measurement.
namespace Kerbcast
{
    // Keeps the tracked craft centres per sphere and lowers each quad's gcDist towards the nearest of them, so the
    // ground under a station subdivides up to the detail cap. A transpiler on UpdateSubdivision lets the quad last
    // lowered from a centre pass the stock speed cap, up to that same cap.
    internal static class StationDetail
    {
        /// <summary>
        /// One tracked point: the sphere, the craft's unit direction in that sphere's frame, and
        /// the height in metres.
        /// </summary>
        private struct Centre { public PQS Sphere; public Vector3d Dir; public double Height; }

        private const string Tag = "[Kerbcast][TERRAIN]";
        /// <summary>
        /// Keyed by camera id, the chain from the latest Touch: index 0 is the body sphere, and the
        /// rest are its non-null child spheres.
        /// </summary>
        private static readonly Dictionary<uint, Centre[]> s_centres = new Dictionary<uint, Centre[]>();
        /// <summary>
        /// Decides when a camera's centres lapse: a camera not touched for HoldSeconds is released
        /// by Tick.
        /// </summary>
        private static readonly DetailCentreHold<uint> s_hold = new DetailCentreHold<uint>(HoldSeconds);
        private static readonly List<uint> s_released = new List<uint>();
        /// <summary>
        /// Keyed by sphere and its maxLevel, so a changed maxLevel looks the colliders up again
        /// instead of reusing an old result.
        /// </summary>
        private static readonly Dictionary<ValueTuple<PQS, int>, int> s_colliderFrom = new Dictionary<ValueTuple<PQS, int>, int>();
        /// <summary>
        /// Built whole by Rebuild and replaced in one assignment; the postfix reads it through a
        /// local copy.
        /// </summary>
        private static Group[] s_groups = new Group[0];

        /// <summary>
        /// Centres for one sphere in flat arrays, with Dirs holding x, y and z per centre, so
        /// centre i starts at 3*i. Cap and MaxLevel are taken when the group is built, and Tick
        /// rebuilds once the sphere's maxLevel no longer matches.
        /// </summary>
        private sealed class Group
        {
            public PQS Sphere;
            public double[] Dirs = new double[0];
            public double[] Heights = new double[0];
            public int Count;
            public int Cap;
            public int MaxLevel;
        }

        private const string HarmonyId = "kerbcast.stationdetail";
        public const double HoldSeconds = 5d;

        private static Harmony s_harmony;
        private static bool s_patchFailed;
        /// <summary>
        /// Set by the transpiler when it rewrote the cap read; it is only reported in logs.
        /// </summary>
        private static bool s_speedLift;
        /// <summary>
        /// The quad the postfix most recently lowered and the cap of its group. The postfix clears
        /// it at the start of every call, so SpeedCap never lifts a quad that wasn't lowered in its
        /// latest measurement.
        /// </summary>
        private static PQ s_fromCentre;
        private static int s_fromCentreCap;
        /// <summary>
        /// Counters since the last LogFields call, which resets them.
        /// </summary>
        private static long s_calls;
        private static long s_lowered;
        private static int s_drawnOnly;

        public static int Count { get { return s_centres.Count; } }

        /// <summary>
        /// A camera already held whose first centre has the same sphere, direction and height only
        /// refreshes its hold and skips the rebuild. Otherwise a new chain is built: dir on pqs,
        /// then world re-expressed as a unit direction in each non-null child sphere's frame, all
        /// sharing heightM.
        /// </summary>
        public static void Touch(uint cam, PQS pqs, Vector3d dir, Vector3d world, double heightM, double now)
        {
            // Nothing is tracked without the patch; once patching fails, EnsurePatched keeps
            // returning false.
            if (pqs == null || !EnsurePatched()) return;
            bool fresh = s_hold.Touch(cam, now);
            Centre[] existing;
            if (!fresh && s_centres.TryGetValue(cam, out existing) && existing.Length > 0 && existing[0].Sphere == pqs)
            {
                Vector3d d = existing[0].Dir - dir;
                if (d.sqrMagnitude == 0d && existing[0].Height == heightM) return;
            }
            PQS[] children = pqs.ChildSpheres;
            // Sizes the chain exactly: the body plus its non-null children, so children [a, null,
            // b] give n = 3.
            int n = 1;
            if (children != null) for (int i = 0; i < children.Length; i++) if (children[i] != null) n++;
            Centre[] chain = new Centre[n];
            chain[0] = new Centre { Sphere = pqs, Dir = dir, Height = heightM };
            System.Text.StringBuilder chainText = new System.Text.StringBuilder();
            chainText.Append(pqs.name).Append(":cap").Append(CapFor(pqs));
            // n is reused as the write index, starting after the body's own centre.
            n = 1;
            if (children != null)
            {
                for (int i = 0; i < children.Length; i++)
                {
                    PQS child = children[i];
                    if (child == null) continue;
                    Vector3d cdir = ((Vector3d)child.transform.InverseTransformPoint(world)).normalized;
                    chain[n++] = new Centre { Sphere = child, Dir = cdir, Height = heightM };
                    chainText.Append(',').Append(child.name).Append(":cap").Append(CapFor(child));
                }
            }
            s_centres[cam] = chain;
            Rebuild();
            Debug.Log(Tag + string.Format(" event=station-detail state={0} cam={1} body={2} cap={3} maxLevel={4} ",
                fresh ? "on" : "moved", cam, pqs.name, CapFor(pqs), pqs.maxLevel) +
                string.Format("collidersFrom={0} levelsShort={1} spheres={2} ",
                ColliderFrom(pqs), KerbcastSettings.StationDetailLevelsShort, chainText.ToString().Replace(' ', '_')) +
                string.Format("centres={0}", s_centres.Count));
        }

        /// <summary>
        /// The hold is released first in every case; the rebuild and the log happen only when the
        /// camera had centres.
        /// </summary>
        public static void Release(uint cam, string reason)
        {
            s_hold.Release(cam);
            if (!s_centres.Remove(cam)) return;
            Rebuild();
            Debug.Log(Tag + string.Format(" event=station-detail state=off cam={0} reason={1} centres={2}", cam, reason, s_centres.Count));
        }

        /// <summary>
        /// Before expiring, any group whose sphere changed maxLevel forces a rebuild, because Cap
        /// and the collider cache depend on maxLevel. With the setting on, only cameras untouched
        /// for HoldSeconds are released. With it off, every held camera is released.
        /// </summary>
        public static void Tick(double now, bool on)
        {
            // s_released is shared with ReleaseAll, so it is emptied before being refilled.
            s_released.Clear();
            for (int g = 0; g < s_groups.Length; g++)
                if (s_groups[g].Sphere != null && s_groups[g].Sphere.maxLevel != s_groups[g].MaxLevel) { Rebuild(); break; }
            if (on) s_hold.Expire(now, s_released);
            else s_hold.Clear(s_released);
            for (int i = 0; i < s_released.Count; i++)
                Release(s_released[i], on ? "no-viewer" : "setting-off");
        }

        /// <summary>
        /// Empties the hold into the list and releases each camera it held, removing every centre.
        /// </summary>
        public static void ReleaseAll(string reason)
        {
            s_released.Clear();
            s_hold.Clear(s_released);
            for (int i = 0; i < s_released.Count; i++) Release(s_released[i], reason);
        }

        /// <summary>
        /// Each log line reports the call, lowered and over-cap counts accumulated since the
        /// previous line, because those counters reset here. The drawn-only count is shown only if
        /// it was counted in the current frame, and as 0 otherwise.
        /// </summary>
        public static string LogFields(PQS pqs)
        {
            string fields = string.Format("centres={0} detailCap={1} ", s_centres.Count,
                (pqs != null ? CapFor(pqs).ToString() : "-")) +
                string.Format("detailCalls={0} detailLowered={1} detailDrawnOnly={2} ", s_calls, s_lowered,
                (s_drawnOnlyFrame == Time.frameCount ? s_drawnOnly : 0)) +
                string.Format("detailOverSpeedCap={0} speedLift={1}", s_overSpeedCap, (s_speedLift ? "on" : "off"));
            s_calls = 0; s_lowered = 0; s_overSpeedCap = 0;
            return fields;
        }

        // The deepest level whose quads step no coarser than the collider's own, so the detail level renders relief
        // the collider can already hold. Each QuadMeshColliders instance carries the colliders of the sphere its
        // PQSMod.sphere points at; the cap is taken off those whose sphere is this body.
        private static int CapFor(PQS pqs)
        {
            return StationDetailMath.DetailCap(pqs.maxLevel, ColliderFrom(pqs), KerbcastSettings.StationDetailLevelsShort);
        }

        /// <summary>
        /// The shallowest level at which this body's own colliders begin. It is maxLevel minus the
        /// largest absolute maxLevelOffset among QuadMeshColliders mods whose sphere is pqs,
        /// including inactive ones. For example, maxLevel 12 with offsets 3 and -5 gives min(13, 9,
        /// 7) = 7, so CapFor allows at most level 6.
        /// </summary>
        private static int ColliderFrom(PQS pqs)
        {
            ValueTuple<PQS, int> key = new ValueTuple<PQS, int>(pqs, pqs.maxLevel);
            int v;
            if (s_colliderFrom.TryGetValue(key, out v)) return v;
            v = pqs.maxLevel + 1; // a body whose sphere carries no colliders
            PQSMod_QuadMeshColliders[] mods = pqs.GetComponentsInChildren<PQSMod_QuadMeshColliders>(true);
            for (int i = 0; i < mods.Length; i++)
                if (mods[i] != null && ((PQSMod)mods[i]).sphere == pqs)
                    v = Math.Min(v, pqs.maxLevel - Math.Abs(mods[i].maxLevelOffset));
            s_colliderFrom[key] = v;
            return v;
        }

        // Regroup the centres by their body.
        private static void Rebuild()
        {
            // Two passes: the first counts centres per sphere so each group's arrays can be sized
            // exactly, and the second fills them. Count is reset to 0 between the passes and
            // serves as the write index. Centres with a null sphere are skipped in both passes, so
            // the counts agree.
            Dictionary<PQS, Group> by = new Dictionary<PQS, Group>();
            foreach (Centre[] chain in s_centres.Values)
                for (int i = 0; i < chain.Length; i++)
                {
                    Centre c = chain[i];
                    if (c.Sphere == null) continue;
                    Group g;
                    if (!by.TryGetValue(c.Sphere, out g)) by[c.Sphere] = g = new Group { Sphere = c.Sphere, Cap = CapFor(c.Sphere), MaxLevel = c.Sphere.maxLevel };
                    g.Count++;
                }
            Group[] groups = new Group[by.Count];
            int n = 0;
            foreach (Group g in by.Values) { g.Dirs = new double[3 * g.Count]; g.Heights = new double[g.Count]; g.Count = 0; groups[n++] = g; }
            foreach (Centre[] chain in s_centres.Values)
                foreach (Centre c in chain)
                {
                    if (c.Sphere == null) continue;
                    Group g = by[c.Sphere];
                    g.Dirs[3 * g.Count] = c.Dir.x; g.Dirs[3 * g.Count + 1] = c.Dir.y; g.Dirs[3 * g.Count + 2] = c.Dir.z;
                    g.Heights[g.Count] = c.Height;
                    g.Count++;
                }
            // Assigned only once filled, so s_groups never holds a partly filled array.
            s_groups = groups;
        }

        private static int s_drawnOnlyFrame = -1;

        /// <summary>
        /// The counter resets whenever a new frame starts, so it only ever holds the current
        /// frame's count.
        /// </summary>
        private static void CountDrawnOnly()
        {
            int f = Time.frameCount;
            if (f != s_drawnOnlyFrame) { s_drawnOnly = 0; s_drawnOnlyFrame = f; }
            s_drawnOnly++;
        }
        private static long s_overSpeedCap; // lowered leaves that would subdivide past the sphere's speed cap

        /// <summary>
        /// The postfix patch is required: if it fails, the failure sticks and detail stays off. The
        /// transpiler is optional: if it fails, the postfix still lowers distances and only the
        /// speed cap lift is lost.
        /// </summary>
        private static bool EnsurePatched()
        {
            if (s_harmony != null) return true;
            if (s_patchFailed) return false;
            try
            {
                MethodInfo target = AccessTools.Method(typeof(PQ), "UpdateTargetRelativity");
                if (target == null) throw new MissingMethodException("PQ.UpdateTargetRelativity");
                Harmony h = new Harmony(HarmonyId);
                h.Patch(target, postfix: new HarmonyMethod(typeof(StationDetail), "UpdateTargetRelativityPostfix"));
                // Assigned only after the postfix is in place, so a non-null s_harmony also means
                // patched.
                s_harmony = h;
                Debug.Log(Tag + " event=station-detail patched PQ.UpdateTargetRelativity");
            }
            catch (Exception e)
            {
                s_patchFailed = true;
                Debug.LogError(Tag + " event=station-detail patch failed, detailed ground stays off: " + e);
                return false;
            }
            try
            {
                MethodInfo target = AccessTools.Method(typeof(PQ), "UpdateSubdivision");
                if (target == null) throw new MissingMethodException("PQ.UpdateSubdivision");
                s_harmony.Patch(target, transpiler: new HarmonyMethod(typeof(StationDetail), "UpdateSubdivisionTranspiler"));
                Debug.Log(Tag + " event=station-detail patched PQ.UpdateSubdivision speedLift=" + (s_speedLift ? "on" : "off"));
            }
            catch (Exception e) { s_speedLift = false; Debug.LogError(Tag + " event=station-detail speed cap patch failed, detail stays under the craft's speed cap: " + e); }
            return true;
        }

        // Swaps the single read of PQS.maxLevelAtCurrentTgtSpeed for SpeedCap(sphere, this).
        private static IEnumerable<CodeInstruction> UpdateSubdivisionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Only a single ldfld of the cap is rewritten. With zero matches or more than one, the
            // method is returned unchanged and the lift stays off.
            FieldInfo capField = AccessTools.Field(typeof(PQS), "maxLevelAtCurrentTgtSpeed");
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int at = -1, found = 0;
            for (int i = 0; i < code.Count; i++)
                if (code[i].opcode == OpCodes.Ldfld && object.Equals(code[i].operand, capField)) { at = i; found++; }
            if (found != 1)
            {
                s_speedLift = false;
                Debug.LogWarning(Tag + string.Format(" event=station-detail speed cap read found {0} times in PQ.UpdateSubdivision, left as stock", found));
                return code;
            }
            CodeInstruction read = code[at];
            // The ldfld consumed the PQS reference and pushed an int. Pushing this quad and
            // calling SpeedCap consumes both and pushes an int, so the stack stays as before.
            // Labels and exception blocks move to the new first instruction so branches still land
            // there.
            code[at] = new CodeInstruction(OpCodes.Ldarg_0) { labels = read.labels, blocks = read.blocks };
            code.Insert(at + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(StationDetail), "SpeedCap")));
            s_speedLift = true;
            return code;
        }

        /// <summary>
        /// For example, with stock cap 8 and detail cap 10, the quad last lowered gets 10 and every
        /// other quad gets 8. With stock cap 11, the lowered quad keeps 11.
        /// </summary>
        private static int SpeedCap(PQS sphere, PQ quad)
        {
            int stockCap = sphere.maxLevelAtCurrentTgtSpeed;
            return StationDetailMath.SpeedCapFor(stockCap, s_fromCentreCap, ReferenceEquals(quad, s_fromCentre));
        }

        // After stock measures a quad's gcDist, lower it to the nearest tracked centre on that quad's sphere,
        // and pull gcd1 in to the arc so the quad counts as near.
        private static void UpdateTargetRelativityPostfix(PQ __instance, double ___angularinterval)
        {
            // Read once into a local so a Rebuild cannot swap the array in the middle of the loop.
            Group[] groups = s_groups;
            s_fromCentre = null;
            if (groups.Length == 0) return;
            s_calls++;
            PQS sphere = __instance.sphereRoot;
            for (int g = 0; g < groups.Length; g++)
            {
                Group group = groups[g];
                // Groups are keyed by sphere, so at most one matches, and the loop returns after
                // it.
                if (!ReferenceEquals(group.Sphere, sphere)) continue;
                Vector3d pos = __instance.positionPlanetRelative;
                double stock = __instance.gcDist;
                double arcM;
                // Returns the stock value unless some centre's arc plus absolute height minus the
                // angular interval is smaller, and a quad at or beyond the cap is never lowered.
                // arcM is the nearest arc times 1.3 whatever the level.
                double gcDist = StationDetailMath.DetailGcDistM(stock, __instance.subdivision, pos.x, pos.y, pos.z, ___angularinterval,
                    sphere.radius, group.Dirs, group.Heights, group.Count, group.Cap, out arcM);
                if (gcDist < stock)
                {
                    __instance.gcDist = gcDist;
                    s_lowered++;
                    s_fromCentre = __instance;
                    s_fromCentreCap = group.Cap;
                    int level = __instance.subdivision;
                    // Counts leaves at or past the speed cap whose lowered gcDist now falls under
                    // their level's subdivide threshold. These are the leaves that could subdivide
                    // only through the lift, and the length check keeps the threshold index in
                    // range.
                    if (!__instance.isSubdivided && level >= sphere.maxLevelAtCurrentTgtSpeed && sphere.subdivisionThresholds != null
                        && level < sphere.subdivisionThresholds.Length && gcDist < sphere.subdivisionThresholds[level] * __instance.subdivideThresholdFactor)
                        s_overSpeedCap++;
                }
                if (arcM < __instance.gcd1)
                {
                    // Counts leaves that the tighter gcd1 brings inside visibleRadius where
                    // stock's value left them outside.
                    if (!__instance.isSubdivided && arcM < sphere.visibleRadius && __instance.gcd1 >= sphere.visibleRadius) CountDrawnOnly();
                    __instance.gcd1 = arcM;
                }
                return;
            }
        }
    }
}
