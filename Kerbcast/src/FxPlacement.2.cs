using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Pure placement maths, unit-testable: the bowshock sits ahead of the anchor along the wind
    /// direction by the silhouette's forward standoff, and the trail behind it by the aft standoff,
    /// each oriented along the wind with the silhouette's minor axis as up.
    /// </summary>
    internal static class FxPlacement
    {
        public struct MeshPose
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        /// <summary>
        /// Bowshock: the silhouette's major and minor radii scaled by 1.5, with a depth from their
        /// geometric mean. Positioned the forward standoff ahead along the wind from the anchor.
        /// </summary>
        public static MeshPose Bowshock(in FxSilhouette s, Vector3 windDir, Vector3 anchor)
        {
            const float area = 1.5f;
            float major = s.RadiusMajor * area;
            float minor = s.RadiusMinor * area;
            // Radii of 2 and 1 m scale to 3 and 1.5; depth is sqrt(4.5) × 0.55 ≈ 1.17 m.
            float depth = Mathf.Sqrt(major * minor) * 0.55f;

            MeshPose pose;
            pose.Position = anchor + windDir * s.ForwardStandoff;
            // Local Y is the minor axis, matching the minor radius placed in the Y scale.
            pose.Rotation = Quaternion.LookRotation(windDir, s.MinorAxis(windDir));
            pose.Scale = new Vector3(major, minor, depth);
            return pose;
        }

        /// <summary>
        /// Trail: the silhouette's clamped radii relative to the mesh's natural radius, placed behind the
        /// anchor by the aft standoff less half a metre and facing against the wind.
        /// </summary>
        public static MeshPose Trail(
            in FxSilhouette s,
            Vector3 windDir,
            Vector3 anchor,
            float naturalRadius)
        {
            // Clamped to 0.5–4 m span and 0.4–4 m width whatever the silhouette size.
            float spanRadius = Mathf.Clamp(s.RadiusMajor, 0.5f, 4.0f);
            float widthRadius = Mathf.Clamp(s.RadiusMinor, 0.4f, 4.0f);

            MeshPose pose;
            // The Max keeps the trail from moving ahead of the anchor when the aft standoff is
            // under 0.5 m.
            pose.Position = anchor - windDir * Mathf.Max(s.AftStandoff - 0.5f, 0f);
            pose.Rotation = Quaternion.LookRotation(-windDir, s.MinorAxis(windDir));
            // The mesh was built at naturalRadius, so a 2 m span on a 1 m mesh scales by 2. A Z
            // scale of 1 keeps the built length.
            pose.Scale = new Vector3(spanRadius / naturalRadius, widthRadius / naturalRadius, 1f);
            return pose;
        }
    }
}
