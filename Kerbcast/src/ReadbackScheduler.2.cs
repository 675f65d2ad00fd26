using System;

namespace Kerbcast {
    /// <summary>
    /// Decides which due extras render and submit their readback this game frame.
    /// </summary>
    public static class ReadbackScheduler {
        /// <summary>
        /// The grant budget: readbacks capped at the capture-to-game rate ratio of the
        /// count, at least one. With no capture rate declared, or a game rate at or below
        /// the capture rate, everything passes.
        /// </summary>
        public static int Budget(int count, double captureFps, double gameFps) {
            if (count <= 0) return 0;
            if (captureFps <= 0) return count;     // no budget declared
            if (gameFps <= captureFps) return count; // ratio met or improved
            // E.g. 10 extras, capture 30, game 60: ceiling(5.0) = 5 readbacks.
            int cap = (int)Math.Ceiling(count * captureFps / gameFps);
            // Clamped to at least one, so some extra always progresses, and never past the count.
            return cap < 1 ? 1 : (cap > count ? count : cap);
        }

        /// <summary>
        /// The concurrency budget: <see cref="Budget"/> plus one slot of slack, never
        /// more than the count.
        /// </summary>
        public static int ConcurrencyBudget(int count, double captureFps, double gameFps) {
            int cap = Budget(count, captureFps, gameFps);
            if (cap <= 0) return cap;
            // The slack slot is added only when something is granted at all.
            ++cap; // one slot of slack
            return cap > count ? count : cap;
        }

        /// <summary>
        /// The degrade ceiling for a level index (0 unstepped): the level's fraction of
        /// the count, at least one and at most the count. Levels past the table clamp to
        /// its last entry.
        /// </summary>
        public static int DegradeBudget(int count, int level) {
            if (count <= 0) return 0;
            if (level < 0) level = 0;
            if (level >= DegradeFraction.Length) level = DegradeFraction.Length - 1;
            // E.g. 10 extras at level 3: ceiling(3.3) = 4.
            int cap = (int)Math.Ceiling(count * DegradeFraction[level]);
            return cap < 1 ? 1 : (cap > count ? count : cap);
        }

        /// <summary>
        /// The round's effective budget: the lower of <see cref="Budget"/> and the degrade
        /// ceiling.
        /// </summary>
        public static int EffectiveBudget(int count, double captureFps, double gameFps, int level) {
            int cap = Budget(count, captureFps, gameFps);
            int ceiling = DegradeBudget(count, level);
            return cap < ceiling ? cap : ceiling;
        }

        /// <summary>
        /// The ceiling table: the full grant at index 0, then shrinking fractions of the
        /// count.
        /// </summary>
        private static readonly double[] DegradeFraction = { 1.0, 0.66, 0.5, 0.33, 0.25, 0.12 };

        /// <summary>
        /// Grants readbacks as extras report ready. In index order, each ready extra is
        /// granted until the budget is met. Extras past the budget run ungranted, and extras
        /// not yet ready are deferred. Then <paramref name="others"/> runs once. Then each
        /// deferred extra is asked again in order and granted while the budget allows.
        /// </summary>
        /// <param name="ready">readiness probe for an index, asked once per index in the
        /// first pass and once more for a deferred index while the budget allows.</param>
        /// <param name="run">executes the extra's render; the flag is whether it
        /// was granted.</param>
        /// <param name="others">runs once, after the first pass and before the
        /// deferrals.</param>
        /// <param name="deferred">caller-owned scratch, length >= count.</param>
        /// <returns>The number of readbacks granted this round.</returns>
        public static int GrantAsReached(int count, int budget, Func<int, bool> ready,
            Action<int, bool> run, Action others, int[] deferred) {
            int committed = 0, deferredCount = 0;
            for (int i = 0; i < count; i++) {
                // Once the budget is met, later extras run ungranted at once and are never probed.
                if (committed >= budget) // cap already met: every later extra defers
                    run(i, false);
                else if (ready(i)) { committed++; run(i, true); }
                else deferred[deferredCount++] = i;
            }
            // Runs between the passes so its work may make deferred extras ready.
            others();
            for (int d = 0; d < deferredCount; d++) {
                int i = deferred[d];
                // The budget is checked first, so a deferred extra past the budget is not probed
                // again.
                bool grant = committed < budget && ready(i);
                if (grant) committed++;
                run(i, grant);
            }
            return committed;
        }
    }
}
