/*
 * True only for a solid-colour clear with the cube tinted and alone on its layer, and both
 * background and tint exactly black.
 */
namespace Kerbcast
{
    internal static class GalaxyBlackout
    {
        public static bool CanClear(bool solidClear, float bgR, float bgG, float bgB,
                                    bool cubeAloneOnLayer, bool tinted,
                                    float tintR, float tintG, float tintB)
        {
            if (!solidClear || !cubeAloneOnLayer || !tinted)
                return false;
            return IsBlack(bgR, bgG, bgB) && IsBlack(tintR, tintG, tintB);
        }

        private static bool IsBlack(float r, float g, float b)
        {
            // Exact equality: any nonzero channel fails.
            return r == 0f && g == 0f && b == 0f;
        }
    }
}
