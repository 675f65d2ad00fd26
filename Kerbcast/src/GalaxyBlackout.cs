using UnityEngine;

namespace Kerbcast
{
    // Whether a camera can clear its sky to a solid colour instead of rendering its
    // sky cube. This holds only when all of the following are true:
    // - the camera clears to a solid colour, and that colour is black;
    // - nothing but the cube's own faces is drawn on its layer;
    // - the cube's tint could be read and is black too.
    // In that case the cube would draw nothing but black, and the clear gives the same frame.
    internal static class GalaxyBlackout
    {
        public static bool CanClear(
            bool solidClear,
            float bgR, float bgG, float bgB,
            bool cubeAloneOnLayer,
            bool tinted, float tintR, float tintG, float tintB)
        {
            // Any one of these failing means the cube might draw more than black, or its colour is
            // unknown, so the clear is declined.
            if (!solidClear || !cubeAloneOnLayer || !tinted)
            {
                return false;
            }

            return IsBlack(bgR, bgG, bgB) && IsBlack(tintR, tintG, tintB);
        }

        private static bool IsBlack(float r, float g, float b)
        {
            // Exact zero only: a channel of 0.001 counts as not black. Alpha is ignored.
            return r == 0f && g == 0f && b == 0f;
        }
    }
}
