using UnityEngine;

namespace Kerbcast
{
    /// <summary>Per-frame state handed to the effects. Cheap to read; not a per-mesh walk.</summary>
    internal readonly struct FxFrameState
    {
        /// <summary>
        /// A readonly struct: fields are fixed at construction, so no effect can alter the state
        /// another effect reads.
        /// </summary>
        public readonly Vessel Vessel;
        public readonly Camera NearCam;
        public readonly Vector3 VelocityWorld;           // world space
        /// <summary>
        /// Mach at or below 0.9, or pressure at or below 0.1 kPa, gives zero intensity in both
        /// FxRamps ramps.
        /// </summary>
        public readonly float Mach;
        public readonly float DynamicPressure;           // kPa — FxRamps compares against the kPa thresholds
        public readonly float Dt;
        public readonly float Time;

        public FxFrameState(Vessel vessel, Camera nearCam, Vector3 velocityWorld,
            float mach, float dynamicPressure, float dt, float time)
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
