using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Per-frame shock/wake state: one sample per frame for the placement kernels and the ramps.
    /// </summary>
    internal readonly struct FxFrameState
    {
        public readonly Vessel Vessel;
        public readonly Camera NearCam;

        /// <summary>Surface velocity in world space (m/s).</summary>
        public readonly Vector3 VelocityWorld;

        public readonly float Mach;
        public readonly float DynamicPressure;
        public readonly float Dt;
        public readonly float Time;

        /// <summary>
        /// Every field is fixed at construction. A new value is built for each frame, so placement
        /// and ramps read one consistent sample.
        /// </summary>
        public FxFrameState(Vessel vessel, Camera nearCam, Vector3 velocityWorld, float mach, float dynamicPressure, float dt, float time)
        {
            Vessel = vessel;
            NearCam = nearCam;
            VelocityWorld = velocityWorld;
            Mach = mach;
            DynamicPressure = dynamicPressure;
            Dt = dt;
            Time = time;
        }
    }
}
