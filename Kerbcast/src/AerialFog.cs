using System;

namespace Kerbcast
{
    // The aerial-perspective fog's viewer terms, as the game's aerial perspective mod works them
    // out for its own camera: the altitude counted in atmosphere depths, and the fog density there,
    // which falls off exponentially with that altitude.
    internal static class AerialFog
    {
        // fromCentre and radius are metres from the sphere's centre. False, with both outputs 0,
        // when the depth is not positive or a result is not finite.
        public static bool TryAt(double fromCentre, double radius, double atmosphereDepth, double heightFalloff,
            out float altitude, out float density)
        {
            altitude = 0f;
            density = 0f;
            if (!(atmosphereDepth > 0.0))
            {
                return false;
            }

            // For example, 7000 m up through a 70 km atmosphere is 0.1 depths, and a falloff of 7
            // gives a density of e^-0.7 = 0.50.
            double depths = (fromCentre - radius) / atmosphereDepth;
            double dens = Math.Exp(-heightFalloff * depths);
            if (!CommandCameraMath.Finite(depths) || !CommandCameraMath.Finite(dens))
            {
                return false;
            }

            altitude = (float)depths;
            density = (float)dens;
            return true;
        }
    }
}
