using System;

namespace Kerbcast
{
    /// <summary>
    /// Which recorded spheres block a path, as the picture draws it.
    /// </summary>
    internal static class DrawnSpheres
    {
        /// <summary>Whether any sphere from the first <paramref name="count"/> is in the path's way, barring <paramref name="skip"/>.</summary>
        public static bool Blocked(DVec3 a, DVec3 b, DVec3[] centres, double[] radii, int count, int skip = -1)
        {
            if (centres == null || radii == null)
            {
                return false;
            }
            // Only entries present in both arrays and within count are read.
            int n = Math.Min(count, Math.Min(centres.Length, radii.Length));
            for (int i = 0; i < n; i++)
            {
                // The skipped index, and spheres with no known centre (NaN X), never block.
                if (i == skip || double.IsNaN(centres[i].X))
                {
                    continue;
                }
                if (!CommandCameraMath.SegmentClearOfSphere(a, b, centres[i], radii[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a point is shown: hidden while any recorded sphere blocks the
        /// eye->point path, and, when the sun's centre is known, while any other
        /// sphere blocks the path from the point to the sun.
        /// </summary>
        public static bool Shown(DVec3 eye, DVec3 at, DVec3[] centres, double[] radii, int count, int sun)
        {
            if (Blocked(eye, at, centres, radii, count))
            {
                return false;
            }
            // When the sun is out of range or has no known centre, only the view path is tested.
            if (sun < 0 || sun >= count || double.IsNaN(centres[sun].X))
            {
                return true;
            }
            // The sun's own sphere is skipped, or it would always block the path to its own
            // centre.
            return !Blocked(at, centres[sun], centres, radii, count, sun);
        }
    }
}
