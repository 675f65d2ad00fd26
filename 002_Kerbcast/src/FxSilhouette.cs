using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// A craft's outline as the oncoming air meets it: an ellipse across the wind, with the
    /// standoffs of its leading and trailing ends from the anchor. FxPlacement reads it.
    /// </summary>
    internal readonly struct FxSilhouette
    {
        public readonly float RadiusMajor;       // metres
        public readonly float RadiusMinor;       // metres
        public readonly float ForwardStandoff;   // metres ahead of the anchor, along the wind
        public readonly float AftStandoff;       // metres behind the anchor
        /// <summary>World direction of the ellipse's minor axis.</summary>
        public readonly Vector3 MinorAxisWorld;

        public FxSilhouette(float radiusMajor, float radiusMinor, float forwardStandoff, float aftStandoff, Vector3 minorAxisWorld)
        {
            RadiusMajor = radiusMajor;
            RadiusMinor = radiusMinor;
            ForwardStandoff = forwardStandoff;
            AftStandoff = aftStandoff;
            MinorAxisWorld = minorAxisWorld;
        }

        /// <summary>
        /// The minor axis made square to the wind, as the up of a mesh that looks along it. An axis
        /// along the wind has no such part, and any direction square to the wind stands in.
        /// </summary>
        public Vector3 MinorAxis(Vector3 windDir)
        {
            Vector3 across = Vector3.ProjectOnPlane(MinorAxisWorld, windDir);
            if (across.sqrMagnitude < 1e-8f)
                across = Vector3.ProjectOnPlane(Mathf.Abs(windDir.y) < 0.9f ? Vector3.up : Vector3.right, windDir);
            return across.normalized;
        }
    }
}
