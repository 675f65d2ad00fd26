using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Alpha ramps on Mach and dynamic pressure. Mach gates the head shock and the wake; dynamic
    /// pressure gates both. The two combine multiplicatively.
    /// </summary>
    internal static class FxRamps
    {
        private const float _qLow = 0.1f;
        private const float _qHigh = 1.5f;

        private static float QRamp(float dynamicPressure) =>
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.InverseLerp(_qLow, _qHigh, dynamicPressure)));

        public static float Bowshock(float mach, float dynamicPressure)
        {
            // Mach 1 gives 0, 2.5 gives 1, and 1.75 gives 0.5.
            float machRamp = Mathf.Clamp01(Mathf.InverseLerp(1f, 2.5f, mach));
            return machRamp * QRamp(dynamicPressure);
        }

        public static float Trail(float mach, float dynamicPressure)
        {
            // The wake begins slightly subsonic at Mach 0.9 and is full at 3.
            float machRamp = Mathf.Clamp01(Mathf.InverseLerp(0.9f, 3.0f, mach));
            return machRamp * QRamp(dynamicPressure);
        }
    }
}
