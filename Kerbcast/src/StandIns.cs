/*
 * keeps rebuilt craft models keyed by craft id, each tagged with when it last served. For hands
 * back a model built from the very same Composition instance if one exists. Otherwise it spends
 * the one build allowed per frame on updating a model idle longer than ReuseAfterS, or on building
 * a new one. A failed build blocks retries for that craft for RetryAfterS. Prune runs from For at
 * most once every ReuseAfterS and disposes models unused past DropAfterS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Kerbcast
{
    // the pool of rebuilt craft models shared by every dish: per craft, one model per recorded
    // composition, reused while in use and dropped once unused for a while
    internal static class StandIns
    {
        private const float DropAfterS = 10f;
        private const float ReuseAfterS = 1f;
        private static readonly Dictionary<uint, List<Entry>> s_models = new Dictionary<uint, List<Entry>>();
        private static readonly Dictionary<uint, float> s_failedAt = new Dictionary<uint, float>();
        private static readonly List<uint> s_scratch = new List<uint>();
        private static readonly Camera[] NoLayers = new Camera[0];
        /// <summary>
        /// frame of the last build attempt, shared by every caller.
        /// </summary>
        private static int s_builtFrame = -1;
        private static float s_prunedAt;
        private const float RetryAfterS = 5f;

        private sealed class Entry
        {
            public CommandCameraTargetModel Model;
            public float UsedAt;
        }

        public static CommandCameraTargetModel For(uint pid, Composition record, ref bool mayBuild)
        {
            if (record == null) return null;
            float now = Time.realtimeSinceStartup;
            Prune(now);
            List<Entry> models;
            if (!s_models.TryGetValue(pid, out models)) s_models[pid] = models = new List<Entry>();

            Entry reuse = null;
            // walking backwards keeps RemoveAt from skipping entries, and it leaves reuse on the
            // lowest-index idle model.
            for (int i = models.Count - 1; i >= 0; i--)
            {
                Entry entry = models[i];
                if (entry.Model == null || entry.Model.Gone) { models.RemoveAt(i); continue; }
                // a reference match: a different Composition with equal contents does not count.
                if (object.ReferenceEquals(entry.Model.Parts, record)) { entry.UsedAt = now; return entry.Model; }
                if (now - entry.UsedAt > ReuseAfterS) reuse = entry;
            }
            // at most one build per frame, across the whole pool
            if (!mayBuild || s_builtFrame == Time.frameCount) return null;
            float failed;
            if (s_failedAt.TryGetValue(pid, out failed) && now - failed < RetryAfterS) return null;
            // the build is spent before trying, so a throw or a null build still uses up this
            // frame's build.
            mayBuild = false;
            s_builtFrame = Time.frameCount;

            long t0 = Stopwatch.GetTimestamp();
            try
            {
                int unused;
                int missingBundle;
                // when Update returns false, the idle model stays in the list and a fresh one is
                // built.
                if (reuse != null && reuse.Model.Update(record, out unused, out missingBundle))
                {
                    reuse.UsedAt = now;
                    return reuse.Model;
                }
                CommandCameraTargetModel model = CommandCameraTargetModel.Build(pid, record, 0, NoLayers);
                if (model == null) s_failedAt[pid] = now;
                else models.Add(new Entry { Model = model, UsedAt = now });
                return model;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning(string.Format("[Kerbcast][PICTURE] stand-in for {0} threw: {1}", pid, e));
                s_failedAt[pid] = now;
                return null;
            }
            finally
            {
                StandInCost.Built(Stopwatch.GetTimestamp() - t0);
            }
        }

        private static void Prune(float now)
        {
            if (now - s_prunedAt < ReuseAfterS) return;
            s_prunedAt = now;
            s_scratch.Clear();
            foreach (var pair in s_models)
            {
                List<Entry> models = pair.Value;
                for (int i = models.Count - 1; i >= 0; i--)
                {
                    // e.g. used at 100 s, now 110.5: 10.5 exceeds 10, so it is disposed.
                    if (now - models[i].UsedAt <= DropAfterS) continue;
                    if (models[i].Model != null) models[i].Model.Dispose();
                    models.RemoveAt(i);
                }
                if (models.Count == 0) s_scratch.Add(pair.Key);
            }
            // keys go after the loop, since removing from a Dictionary while enumerating it
            // throws.
            for (int i = 0; i < s_scratch.Count; i++) s_models.Remove(s_scratch[i]);

            s_scratch.Clear();
            // For checks a failure's age itself, so this only stops the map from growing.
            foreach (var pair in s_failedAt) if (now - pair.Value > RetryAfterS) s_scratch.Add(pair.Key);
            for (int i = 0; i < s_scratch.Count; i++) s_failedAt.Remove(s_scratch[i]);
        }
    }
}
