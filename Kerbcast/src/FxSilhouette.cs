using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// A craft's outline as the oncoming air meets it: an ellipse across the wind, with the
    /// standoffs of its leading and trailing ends from the anchor. FxPlacement reads it.
    /// </summary>
    internal struct FxSilhouette
    {
        public float RadiusMajor;       // metres
        public float RadiusMinor;       // metres
        public float ForwardStandoff;   // metres ahead of the anchor, along the wind
        public float AftStandoff;       // metres behind the anchor
        /// <summary>World direction of the ellipse's minor axis.</summary>
        public Vector3 MinorAxisWorld;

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
