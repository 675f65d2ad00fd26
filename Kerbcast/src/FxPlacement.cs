using UnityEngine;

namespace Kerbcast
{
    internal static class FxPlacement
    {
        /// <summary>
        /// Where and how large an effect mesh is drawn.
        /// </summary>
        public struct MeshPose
        {
            public Vector3 Position;     // world-space base of the local axis
            public Quaternion Rotation;  // local +Z axis points along this direction
            public Vector3 Scale;        // mesh units to world meters
        }

        /// <summary>
        /// Hemispheric bowshock ahead of the anchor along the wind.
        /// Mesh convention: radius 1, dome on +Z.
        /// </summary>
        public static MeshPose Bowshock(in FxSilhouette s, Vector3 windDir, Vector3 anchor)
        {
            // For example, radii of 2 and 1 give sx 3, sy 1.5 and sz sqrt(4.5) * 0.55, about 1.17.
            float sx = s.RadiusMajor * 1.5f;
            float sy = s.RadiusMinor * 1.5f;
            // Z is sqrt(sx*sy) rather than RadiusMajor to keep strong elongation off the dome.
            float sz = Mathf.Sqrt(sx * sy) * 0.55f;
            return new MeshPose
            {
                Position = anchor + windDir * s.ForwardStandoff,
                Rotation = Quaternion.LookRotation(windDir, s.MinorAxis(windDir)),
                Scale = new Vector3(sx, sy, sz),
            };
        }

        /// <summary>
        /// Tapered trail tube behind the anchor, pointing against the wind.
        /// Mesh convention: radiusStart=1 (cross-section radius at ray origin), height=1 (length along +Z).
        /// </summary>
        public static MeshPose Trail(in FxSilhouette s, Vector3 windDir, Vector3 anchor, float naturalRadius)
        {
            // The clamps keep the tube visible, and bounded at 4 m, however small or large the
            // silhouette is.
            float sx = Mathf.Clamp(s.RadiusMajor, 0.5f, 4f);
            float sy = Mathf.Clamp(s.RadiusMinor, 0.4f, 4f);
            return new MeshPose
            {
                Position = anchor - windDir * Mathf.Max(s.AftStandoff - 0.5f, 0f),
                Rotation = Quaternion.LookRotation(-windDir, s.MinorAxis(windDir)),
                Scale = new Vector3(sx / naturalRadius, sy / naturalRadius, 1f),
            };
        }
    }
}
