/*
 * Writes a diagnostic line about the terrain under a craft and works out the station's place on
 * its sphere. StationInSphere gives the station's direction and eye height, and LeafAt descends
 * the quad tree to the leaf under a direction. Log combines that leaf with ring probes, a
 * reproduction of stock's level decision, per-level quad counts, cache counts and frame times.
 * NoteFrame gathers frame times, which Log reports and then resets. DetailedGround re-reads its
 * setting at most once a frame.
 */
using System;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

// SPH detail change: trace craft PQS leaf level, lens detail and stock speed cap.
namespace Kerbcast
{
    // One key=value line for a craft's PQS leaf at the report tick, with a small ring of probe points around
    // the craft for direction (RingLevels=A..B shows whether the lens logic raises the whole patch or just the
    // leaf the craft is over).
    internal static class StationTerrain
    {
        private const string Tag = "[Kerbcast][TERRAIN]";

        /// <summary>
        /// default(Leaf) means no leaf was found.
        /// </summary>
        public struct Leaf { public bool Found; public int Level; public bool Visible; public double GcDist; }

        /// <summary>
        /// At each level takes the child whose centre points most along dir, stopping at a quad
        /// that isn't subdivided or has no children.
        /// </summary>
        public static Leaf LeafAt(PQS pqs, Vector3d dir)
        {
            PQ[] quads = pqs != null ? pqs.quads : null;
            if (quads == null) return default(Leaf);
            PQ q = Nearest(quads, dir);
            if (q == null) return default(Leaf);
            while (q.isSubdivided && q.subNodes != null)
            {
                PQ next = Nearest(q.subNodes, dir);
                if (next == null) break;
                q = next;
            }
            return new Leaf { Found = true, Level = q.subdivision, Visible = q.isVisible, GcDist = q.gcDist };
        }

        /// <summary>
        /// Picks the largest dot product of quad position with dir, and returns null for an empty
        /// or all-null array.
        /// </summary>
        private static PQ Nearest(PQ[] quads, Vector3d dir)
        {
            PQ best = null;
            double bestDot = double.NegativeInfinity;
            for (int i = 0; i < quads.Length; i++)
            {
                PQ q = quads[i]; if (q == null) continue;
                double d = Vector3d.Dot(q.positionPlanetRelative, dir);
                if (d > bestDot) { bestDot = d; best = q; }
            }
            return best;
        }

        // Station state for the gates and the writer. dir is the craft's unit direction in the sphere's frame.
        public static bool StationInSphere(PQS pqs, CelestialBody body, Vector3d world, out Vector3d dir, out double eyeHeightM)
        {
            dir = default(Vector3d); eyeHeightM = 0d;
            if (pqs == null || body == null) return false;
            dir = ((Vector3d)pqs.transform.InverseTransformPoint(world)).normalized;
            double surface = pqs.GetSurfaceHeight(dir);
            if (body.ocean) surface = Math.Max(surface, body.Radius);
            eyeHeightM = (world - body.position).magnitude - surface;
            return true;
        }

        public static bool DetailedGround
        {
            get { ReadSettings(); return s_detailedGround; }
        }

        private static int s_settingsFrame = -1;
        private static bool s_settingsLogged;
        private static bool s_detailedGround;

        // The value rides the save's KerbcastGameParameters, which the game loads when a save opens and
        // binds to the singleton. It is read once a frame. A save that never edited it keeps the CFG
        // SeedStationDetailedGround.
        private static void ReadSettings()
        {
            if (Time.frameCount == s_settingsFrame) return;
            s_settingsFrame = Time.frameCount;
            bool state = KerbcastSettings.SeedStationDetailedGround;
            Game game = HighLogic.CurrentGame;
            try
            {
                // Without a game or its parameters, the CFG seed stands; the empty catch also
                // leaves the seed in place if reading the custom parameters throws.
                KerbcastGameParameters kp = game != null && game.Parameters != null ? game.Parameters.CustomParams<KerbcastGameParameters>() : null;
                if (kp != null) state = kp.StationDetailedGround;
            }
            catch (Exception) { }
            // Logs on the first read and after that only when the value changes.
            if (state != s_detailedGround || !s_settingsLogged)
                Debug.Log(Tag + " event=setting name=StationDetailedGround state=" + (state ? "on" : "off"));
            s_settingsLogged = true;
            s_detailedGround = state;
        }

        // Frame time, updated every Update off the game loop.
        private static int s_frame = -1;
        private static int s_frames;
        private static double s_frameSum;
        private static double s_frameMax;

        public static void NoteFrame()
        {
            // Counts each frame once even when called several times in it.
            if (Time.frameCount == s_frame) return;
            s_frame = Time.frameCount;
            double ms = Time.unscaledDeltaTime * 1000.0;
            s_frames++; s_frameSum += ms; if (ms > s_frameMax) s_frameMax = ms;
        }

        private static readonly TerrainLinePace s_pace = new TerrainLinePace(1d, 30d, 2d);

        public static bool LogDue(uint cam, float now, int signature)
        {
            return s_pace.Due(cam, now, signature, KerbcastSettings.StationTerrainLogEverySecond);
        }

        public static void Forget(uint cam)
        {
            s_pace.Forget(cam);
        }

        private static readonly StringBuilder s_sb = new StringBuilder(512);
        private static int[] s_built = new int[0];
        private const double RingM = 20000d;
        private const int RingPoints = 8;

        /// <summary>
        /// body and pqs are dereferenced directly, so both must be non-null. The shared builder is
        /// reused, and the frame totals reset after each line.
        /// </summary>
        public static void Log(uint cam, string site, CelestialBody body, PQS pqs, Vector3d world, Vector3d dir, double eyeHeightM, Leaf leaf, string extra)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = s_sb; sb.Length = 0;
            sb.Append(Tag).Append(" event=station-terrain cam=").Append(cam)
              .Append(" site=").Append(string.IsNullOrEmpty(site) ? "-" : site.Replace(' ', '_'))
              .Append(" body=").Append(body.bodyName);
            sb.Append(" level=").Append(leaf.Found ? leaf.Level.ToString(inv) : "-")
              .Append(" visible=").Append(leaf.Found && leaf.Visible ? "true" : "false")
              .Append(" gcDistKm=").Append(leaf.Found ? (leaf.GcDist / 1000d).ToString("F1", inv) : "-");

            // Ring probes at 20 km from the craft's surface point.
            int rMin = int.MaxValue, rMax = int.MinValue;
            // Turns the 20 km ring into an angle at the body centre; a 600 km radius gives 20000 /
            // 600000 ≈ 0.0333 rad.
            double radians = RingM / body.Radius;
            for (int k = 0; k < RingPoints; k++)
            {
                double px, py, pz;
                StationTerrainMath.RingPoint(dir.x, dir.y, dir.z, radians, k, RingPoints, out px, out py, out pz);
                Leaf probe = LeafAt(pqs, new Vector3d(px, py, pz));
                // Only probes that found a leaf count; if none did, rMin stays above rMax and the
                // field prints "-".
                if (probe.Found) { if (probe.Level < rMin) rMin = probe.Level; if (probe.Level > rMax) rMax = probe.Level; }
            }
            sb.Append(" ringLevels=").Append(rMin <= rMax ? rMin + ".." + rMax : "-");

            // Every term of the stock decision, reproduced from public fields.
            Vector3d craftDir = pqs.relativeTargetPositionNormalized;
            // Angle between the station and the sphere's target direction, which StockLevel
            // combines with the target height to predict stock's level.
            double angleRad = StationTerrainMath.AngleRad(dir.x, dir.y, dir.z, craftDir.x, craftDir.y, craftDir.z);
            int predicted = StationTerrainMath.StockLevel(angleRad, pqs.radius, pqs.targetHeight, pqs.minDetailDistance,
                pqs.subdivisionThreshold, pqs.minLevel, pqs.maxLevelAtCurrentTgtSpeed);
            int lensLevel = StationTerrainMath.LevelForLens(pqs.radius, PQS.cacheSideVertCount, eyeHeightM, pqs.maxLevel);
            sb.Append(" predicted=").Append(predicted)
              .Append(" lensLevel=").Append(lensLevel)
              .Append(" eyeHeightM=").Append(eyeHeightM.ToString("F1", inv));

            Transform tgt = pqs.target;
            sb.Append(" craftKm=").Append(tgt != null ? (((Vector3d)tgt.position - world).magnitude / 1000d).ToString("F1", inv) : "-")
              .Append(" craftAngleDeg=").Append((angleRad * 180d / Math.PI).ToString("F2", inv))
              .Append(" craftHeightKm=").Append((pqs.targetHeight / 1000d).ToString("F1", inv));
            Leaf craftLeaf = LeafAt(pqs, craftDir); // where stock would put the detail
            sb.Append(" craftLevel=").Append(craftLeaf.Found ? craftLeaf.Level.ToString(inv) : "-")
              .Append(" speedCap=").Append(pqs.maxLevelAtCurrentTgtSpeed)
              .Append(" minLevel=").Append(pqs.minLevel)
              .Append(" maxLevel=").Append(pqs.maxLevel)
              .Append(" minDetail=").Append(pqs.minDetailDistance.ToString("G4", inv));

            // What the planet actually built: quadCounts per level, and the live tree under quads[].
            sb.Append(" quadCount=").Append(pqs.quadCount).Append(" quadCounts=");
            AppendLevels(sb, pqs.quadCounts, pqs.quadCounts != null ? pqs.quadCounts.Length : 0);
            // maxLevel + 2 slots count levels 0 to maxLevel + 1, and Walk skips any level outside
            // them. The array grows but never shrinks, so it is cleared whole each call.
            int built = pqs.maxLevel + 2;
            if (s_built.Length < built) s_built = new int[built];
            Array.Clear(s_built, 0, s_built.Length);
            int leaves = 0, shown = 0;
            if (pqs.quads != null) for (int i = 0; i < pqs.quads.Length; i++) Walk(pqs.quads[i], ref leaves, ref shown);
            sb.Append(" built=");
            AppendLevels(sb, s_built, built);
            sb.Append(" leaves=").Append(leaves).Append(" leavesVisible=").Append(shown);

            PQSCache cache = PQSCache.Instance;
            if (cache != null) sb.Append(" cacheAssigned=").Append(cache.cachePQAssignedCount)
                .Append(" cacheFree=").Append(cache.cachePQUnassignedCount)
                .Append(" cacheTotal=").Append(cache.cachePQTotalCount);

            // Average and maximum since the previous line, reset right after.
            double avg = s_frames > 0 ? s_frameSum / s_frames : 0d;
            sb.Append(" frameMs=").Append(avg.ToString("F2", inv))
              .Append(" frameMsMax=").Append(s_frameMax.ToString("F2", inv));
            s_frames = 0; s_frameSum = 0; s_frameMax = 0;

            if (!String.IsNullOrEmpty(extra)) sb.Append(' ').Append(extra);
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Depth first: every quad adds to its level's count, and each leaf, meaning a quad that
        /// isn't subdivided or has no children, adds to leaves and, when visible, to shown.
        /// </summary>
        private static void Walk(PQ q, ref int leaves, ref int shown)
        {
            if (q == null) return;
            int lv = q.subdivision;
            if (lv >= 0 && lv < s_built.Length) s_built[lv]++;
            if (!q.isSubdivided || q.subNodes == null) { leaves++; if (q.isVisible) shown++; return; }
            for (int i = 0; i < q.subNodes.Length; i++) Walk(q.subNodes[i], ref leaves, ref shown);
        }

        /// <summary>
        /// Comma-separated list of the first n counts, bounded by the array length, or "-" when
        /// counts is null or n is zero or less.
        /// </summary>
        private static void AppendLevels(StringBuilder sb, int[] counts, int n)
        {
            if (counts == null || n <= 0) { sb.Append('-'); return; }
            for (int i = 0; i < n && i < counts.Length; i++) { if (i > 0) sb.Append(','); sb.Append(counts[i]); }
        }
    }
}
