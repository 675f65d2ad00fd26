using System;

namespace Kerbcast
{
    // The decisions behind StationDetail and its speed-cap transpiler, host free.
    internal static class StationDetailMath
    {
        // The deepest level whose quads step no coarser than the collider's own, less the short.
        public static int DetailCap(int maxLevel, int colliderFromLevel, int levelsShort)
        {
            // Negative levelsShort counts as 0. With maxLevel 12, colliderFrom 9 and short 1, the
            // cap is min(11, 8) = 8.
            return Math.Min(maxLevel - Math.Max(0, levelsShort), colliderFromLevel - 1);
        }

        // The deepest level whose quad span, times quadLengthsPerStep, still exceeds the step; maxLevel when unlimited.
        public static int StockSpeedCap(double stepRad, int minLevel, int maxLevel, double quadLengthsPerStep)
        {
            // A quad's span at a level is (π/2)/2^lvl. Level 10 is about 0.00153 rad, so with 2
            // lengths per step a step under 0.00307 rad allows level 10.
            if (quadLengthsPerStep <= 0d) return maxLevel;
            for (int lvl = maxLevel; lvl >= minLevel; lvl--)
                if (stepRad < Math.PI / 2d / Math.Pow(2, lvl) * quadLengthsPerStep) return lvl;
            return minLevel;
        }

        // Where the transpiler's max() is called. Only the quad last lowered from a centre may lift the stock
        // speed cap, and only up to the detail cap.
        public static int SpeedCapFor(int stockCap, int detailCap, bool fromCentre)
        {
            // The result is max(stock, detail) and never below the stock cap.
            return fromCentre ? (stockCap > detailCap ? stockCap : detailCap) : stockCap;
        }

        // UpdateTargetRelativity's distance math, out of reflection: gcDist with every centre of
        // the group folded in at once, and the angular coverage for gcd1. Stock's own gcDist comes first.
        // arcM is the great-circle distance from the quad to the nearest centre in the group, scaled by 1.3.
        public static double DetailGcDistM(double stockGcDist, int quadLevel, double qx, double qy, double qz,
            double angularIntervalM, double radiusM, double[] dirs, double[] heights, int count, int capLevel, out double arcM)
        {
            arcM = double.PositiveInfinity;
            double gcDist = stockGcDist;
            for (int i = 0; i < count; i++)
            {
                // For example, 0.01 rad on a 600000 m radius is 6000 m, which scales to 7800 m.
                double arc = StationTerrainMath.AngleRad(qx, qy, qz, dirs[3 * i], dirs[3 * i + 1], dirs[3 * i + 2]) * radiusM * 1.3;
                if (arc < arcM) arcM = arc;
                // Quads at or past the cap keep their gcDist but still shape arcM.
                if (quadLevel >= capLevel) continue;
                // With count 0, arcM stays infinite and stock is returned.
                double dd = arc + Math.Abs(heights[i]) - angularIntervalM;
                if (dd < gcDist) gcDist = dd;
            }
            return gcDist;
        }
    }
}
