/*
 * Pure math that picks a terrain subdivision level for a point on a sphere and compares it with
 * the level a lens needs. StockLevel raises the level while a stretched great-circle distance
 * stays under a threshold that halves with each level; that distance comes from GcDistM, fed by
 * AngleRad and AngularIntervalM. LevelForLens finds the first level whose vertex spacing fits
 * within the horizon distance, and Coarse compares the two levels. RingPoint gives unit directions
 * on a cone around a direction, for sampling points around it.
 */
using System;

namespace Kerbcast
{
    internal static class StationTerrainMath
    {
        public const double GcStretch = 1.3;

        public static double SubdivideThresholdM(double radiusM, double minDetailDistance, double subdivisionThreshold, int level)
        {
            // The threshold halves with each level: with radius 600000, minDetailDistance 1 and
            // subdivisionThreshold 1 it is 600000 at level 0 and 300000 at level 1.
            return radiusM * minDetailDistance / Math.Pow(2.0, level) * subdivisionThreshold;
        }

        public static double AngularIntervalM(double radiusM, int level)
        {
            // Atan(0.5^level / radius) is the angle that length subtends at the radius, and 2πr
            // turns it into an arc. For a large radius this is about 2π·0.5^level, so about 6.28
            // at level 0 and 3.14 at level 1.
            double terrainScaleDs = Math.Pow(0.5, level);
            return 2.0 * Math.PI * radiusM * Math.Atan(terrainScaleDs / radiusM);
        }

        public static double GcDistM(double angleRad, double radiusM, double heightM, double angularIntervalM)
        {
            // The arc along the surface is scaled by GcStretch, then the absolute height is added
            // and the interval subtracted. Very close to the point the result can go negative,
            // which keeps it under the threshold.
            return angleRad * radiusM * GcStretch + Math.Abs(heightM) - angularIntervalM;
        }

        public static double AngleRad(double ax, double ay, double az, double bx, double by, double bz)
        {
            // The inputs are taken as unit vectors. Rounding can push the dot product just past
            // ±1, where Acos returns NaN, so it is clamped.
            double dot = ax * bx + ay * by + az * bz;
            if (dot > 1.0) dot = 1.0;
            if (dot < -1.0) dot = -1.0;
            return Math.Acos(dot);
        }

        public static int StockLevel(double angleRad, double radiusM, double craftHeightM, double minDetailDistance, double subdivisionThreshold, int minLevel, int maxLevel)
        {
            // Starts at minLevel, with a negative minLevel floored to 0. The !(<) test also stops
            // on NaN. If the start is already at or above maxLevel, the loop is skipped and the
            // start is returned.
            int level = Math.Max(0, minLevel);
            while (level < maxLevel)
            {
                double testDist = GcDistM(angleRad, radiusM, craftHeightM, AngularIntervalM(radiusM, level));
                double threshold = SubdivideThresholdM(radiusM, minDetailDistance, subdivisionThreshold, level);
                if (!(testDist < threshold)) break;
                level++;
            }
            return level;
        }

        public static double VertexSpacingM(double radiusM, int level, int sideVerts)
        {
            // A quarter circumference is split by 2^level and by the sideVerts-1 gaps; sideVerts
            // below 2 counts as one gap. For r 600000, level 0 and 17 side verts: 942478 / 16 ≈
            // 58905.
            return (Math.PI / 2.0) * radiusM / Math.Pow(2.0, level) / Math.Max(1, sideVerts - 1);
        }

        public static double HorizonM(double radiusM, double heightM)
        {
            double h = Math.Max(0.0, heightM);
            // This is sqrt((r+h)² − r²), the straight-line distance to the horizon of a sphere
            // seen from height h; a negative height counts as 0.
            return Math.Sqrt(2.0 * radiusM * h + h * h);
        }

        public static int LevelForLens(double radiusM, int sideVerts, double eyeHeightM, int maxLevel)
        {
            // The eye height is floored at 1 so the horizon is never zero; r 600000 at height 1
            // gives about 1095.
            double horizon = HorizonM(radiusM, Math.Max(1.0, eyeHeightM));
            int level = 0;
            // Stops at the first level whose spacing is at or below the horizon distance, capped
            // at maxLevel.
            while (level < maxLevel && VertexSpacingM(radiusM, level, sideVerts) > horizon)
                level++;
            return level;
        }

        public static bool Coarse(int level, bool visible, int levelForLens)
        {
            // A hidden point is always coarse; a visible one is coarse only below the lens level.
            return !visible || level < levelForLens;
        }

        public static void RingPoint(double x, double y, double z, double angleRad, int k, int of, out double rx, out double ry, out double rz)
        {
            // Picks a helper axis that is not near-parallel to the direction, which is taken as a
            // unit vector: X unless |x| is at least 0.9, else Y. a = helper × direction,
            // normalised, and b = direction × a, so a and b span the plane at right angles to the
            // direction.
            double helperX = Math.Abs(x) < 0.9 ? 1 : 0;
            double helperY = helperX != 1 ? 1 : 0;
            double helperZ = 0;
            double aX = helperY * z - helperZ * y;
            double aY = helperZ * x - helperX * z;
            double aZ = helperX * y - helperY * x;
            double aL = Math.Sqrt(aX * aX + aY * aY + aZ * aZ);
            aX /= aL;
            aY /= aL;
            aZ /= aL;
            double bX = y * aZ - z * aY;
            double bY = z * aX - x * aZ;
            double bZ = x * aY - y * aX;
            // The ring angle is k/of of a full turn, with of below 1 counted as 1. The direction
            // is tilted by angleRad toward that ring axis and renormalised; for example k 1 and of
            // 4 give a quarter turn, tilting toward b.
            double ringAngle = 2.0 * Math.PI * k / Math.Max(1, of);
            double ca = Math.Cos(angleRad), sa = Math.Sin(angleRad);
            double cr = Math.Cos(ringAngle), sr = Math.Sin(ringAngle);
            rx = x * ca + (aX * cr + bX * sr) * sa;
            ry = y * ca + (aY * cr + bY * sr) * sa;
            rz = z * ca + (aZ * cr + bZ * sr) * sa;
            double rl = Math.Sqrt(rx * rx + ry * ry + rz * rz);
            rx /= rl; ry /= rl; rz /= rl;
        }
    }
}
