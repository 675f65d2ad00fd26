using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Regime-intensity ramps shared between effects. The Mach ramps differ
    /// (Mach 1–2.5 for the bowshock, 0.9–3 for the trail); both are scaled by
    /// the same smoothstepped dynamic-pressure ramp.
    /// </summary>
    internal static class FxRamps
    {
        private const float _qLow = 0.1f;     // kPa
        private const float _qHigh = 1.5f;    // kPa

        /// <summary>
        /// 0 at or below 0.1 kPa, 1 at or above 1.5 kPa, smoothstepped between; 0.8 kPa is the
        /// midpoint and gives 0.5.
        /// </summary>
        private static float QRamp(float dynamicPressure) =>
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.InverseLerp(_qLow, _qHigh, dynamicPressure)));

        public static float Bowshock(float mach, float dynamicPressure)
        {
            // Mach 1.75 sits halfway and gives 0.5 before the pressure factor.
            float machRamp = Mathf.Clamp01(Mathf.InverseLerp(1f, 2.5f, mach));
            return machRamp * QRamp(dynamicPressure);
        }

        public static float Trail(float mach, float dynamicPressure)
        {
            float machRamp = Mathf.Clamp01(Mathf.InverseLerp(0.9f, 3f, mach));
            return machRamp * QRamp(dynamicPressure);
        }
    }
}
