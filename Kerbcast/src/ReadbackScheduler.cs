using System;

namespace Kerbcast
{
    // Decides, once per rendered frame, how many readback slots MAY proceed through the
    // readback stage.
    public static class ReadbackScheduler
    {
        // captureFps <= 0 is Native (one frame per rendered frame). A game rate at or
        // below the capture rate needs no cap.
        public static int Budget(int count, double captureFps, double gameFps)
        {
            if (count <= 0) return 0;
            if (captureFps <= 0.0) return count;
            if (gameFps <= captureFps) return count;
            // Ceiling rounds partial demand up: 4 slots at 30 capture fps and 60 game fps give 2;
            // 3 slots give ceil(1.5) = 2.
            int n = (int)Math.Ceiling(count * captureFps / gameFps);
            // Never grants zero while count is positive, even if the quotient truncates to zero.
            if (n < 1) n = 1;
            if (n > count) n = count;
            return n;
        }

        // Concurrency may carry one extra waiter over the exact demand rate, never more
        // than count.
        public static int ConcurrencyBudget(int count, double captureFps, double gameFps)
        {
            int exact = Budget(count, captureFps, gameFps);
            if (exact <= 0) return exact;
            // With count 4, an exact budget of 2 becomes 3, while an exact 4 stays 4.
            int n = exact + 1;
            return n <= count ? n : count;
        }

        // Fraction of count kept at each load degradation level; level 0 is normal and
        // keeps every slot. Levels outside the table are clamped to it.
        static readonly double[] DegradeFraction = { 1.0, 0.66, 0.50, 0.33, 0.25, 0.12 };

        public static int DegradeBudget(int count, int level)
        {
            if (count <= 0) return 0;
            if (level < 0) level = 0;
            if (level >= DegradeFraction.Length) level = DegradeFraction.Length - 1;
            // With count 10, level 2 gives 5 and level 5 gives ceil(1.2) = 2.
            int n = (int)Math.Ceiling(count * DegradeFraction[level]);
            if (n < 1) n = 1;
            if (n > count) n = count;
            return n;
        }

        // The smaller of the measured demand and the degradation profile.
        public static int EffectiveBudget(int count, double captureFps, double gameFps, int level)
        {
            int exact = Budget(count, captureFps, gameFps);
            int degraded = DegradeBudget(count, level);
            return exact < degraded ? exact : degraded;
        }

        // Runs slots in ascending order, granting ready ones until `budget` of them have
        // been granted; slots past the budget run ungranted. Slots that are not ready are
        // deferred until after `others` has run, then retried against the remaining
        // budget. Returns the number of granted slots.
        public static int GrantAsReached(int count, int budget, Func<int, bool> ready,
                                         Action<int, bool> run, Action others, int[] deferred)
        {
            int granted = 0;
            // deferred needs room for every unready slot reached before the budget fills, up to
            // count.
            int d = 0;
            for (int i = 0; i < count; i++)
            {
                // Every slot still runs exactly once; past the budget it runs with false.
                if (granted >= budget) { run(i, false); continue; }
                if (ready(i)) { granted++; run(i, true); }
                else deferred[d++] = i;
            }
            // Runs between the passes so deferred slots can become ready; later ready slots may
            // already hold budget ahead of them.
            others();
            for (int k = 0; k < d; k++)
            {
                int i = deferred[k];
                bool g = granted < budget && ready(i);
                if (g) granted++;
                run(i, g);
            }
            return granted;
        }
    }
}
