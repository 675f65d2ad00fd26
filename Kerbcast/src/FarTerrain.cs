using System.Collections.Generic;

namespace Kerbcast
{
    /// <summary>
    /// Pure decisions about far terrain: whether stock terrain already draws a body at a
    /// given distance, whether it is left out under the configured reach, and how far the
    /// stock terrain sphere draws for a shader quality level.
    /// </summary>
    internal static class FarTerrain
    {
        /// <summary>
        /// Did stock terrain already draw a body at this distance?
        /// </summary>
        /// <param name="distanceM">Distance from the frame root to the body's centre.</param>
        /// <param name="terrainRadiusM">The body's terrain radius.</param>
        /// <param name="nativeFarM">The authored stock far plane.</param>
        /// <param name="altitudeM">Distance along the root's outward ray to the camera.</param>
        /// <param name="stockTerrainToM">The stock sphere's own far term per shaderQuality.</param>
        public static bool SeenAsStock(double distanceM, double terrainRadiusM, double nativeFarM, double altitudeM, double stockTerrainToM)
            => PictureBoundary.TerrainInReach(distanceM, terrainRadiusM, nativeFarM) && !(altitudeM > stockTerrainToM);

        /// <summary>
        /// Is a body at this distance within the configured reach but not drawn by stock?
        /// </summary>
        /// <param name="distanceM">Distance from the frame's source point.</param>
        /// <param name="terrainRadiusM">The body's terrain radius.</param>
        /// <param name="nativeFarM">The authored stock far plane.</param>
        /// <param name="reachFarM">The configured far bound.</param>
        /// <param name="altitudeM">Stock's useAltForTerrainSphere input.</param>
        /// <param name="stockTerrainToM">The stock sphere's own far term per shaderQuality.</param>
        public static bool LeftOut(double distanceM, double terrainRadiusM, double nativeFarM, double reachFarM, double altitudeM, double stockTerrainToM)
            => PictureBoundary.TerrainInReach(distanceM, terrainRadiusM, reachFarM)
                && !SeenAsStock(distanceM, terrainRadiusM, nativeFarM, altitudeM, stockTerrainToM);

        /// <summary>
        /// The furthest distance (m) stock's terrain sphere draws: the deactivate range below
        /// shaderQuality 2 or when no high-quality range is known, the high-quality range
        /// when it is positive, and unbounded when it is zero.
        /// </summary>
        public static double StockTerrainTo(double deactivateM, double highQualityM, int shaderQuality)
            => shaderQuality < 2 || !(highQualityM >= 0) ? deactivateM
             : highQualityM > 0 ? highQualityM
             : System.Double.PositiveInfinity;

        /// <summary>
        /// The quads owned by one sphere out of shared storage. Pure for the headless tests.
        /// </summary>
        public static void OwnedQuads<TQuad, TSphere>(List<TQuad> storage, TSphere sphere, System.Func<TQuad, TSphere> rootOf, List<TQuad> into) where TSphere : class
        {
            // into is cleared first, so one list can be reused sphere after sphere; an empty
            // storage yields an empty list.
            into.Clear();
            // Ownership is tested by reference identity, not Equals, which is why TSphere must be
            // a class. Storage order is kept.
            for (int i = 0; i < storage.Count; i++)
                if (ReferenceEquals(rootOf(storage[i]), sphere)) into.Add(storage[i]);
        }
    }
}
