using UnityEngine;

namespace Kerbcast
{
    // Galaxy's own sky cube, as it would draw from the lens's eye.
    //
    // CommandCameraMath.GalaxyFade does the fade from several inputs:
    // - the static pressure at the eye;
    // - the angle between the body and the sun, seen from the eye;
    // - the angle between the view direction and the sun;
    // - the field of view;
    // - Galaxy's own fade limits, taken from the live instance.
    // The fade is then turned into the cube's colour.
    internal static class GalaxyForLens
    {
        // Closer than this to the flight camera, the eye sees what Galaxy's own fade
        // already gives, so no tint is computed.
        public const double OwnFadeBeyondM = 10000.0;

        /// <summary>
        /// One atmosphere is 101.325 kPa, so this is 1 / 101.325; 101.325 kPa gives 1.0.
        /// </summary>
        private const double KpaToAtm = 0.009869232667160128;

        public static Color? Tint(CelestialBody body, DVec3 eye, DVec3 forward,
            double fovDeg, out double fade)
        {
            // Stays NaN on every early return, so a caller can tell no fade was computed.
            fade = double.NaN;

            var cam = HighLogic.LoadedSceneIsFlight && FlightCamera.fetch != null
                ? FlightCamera.fetch.mainCamera
                : Camera.main;
            var sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (cam == null || body == null || sun == null)
            {
                return null;
            }

            var cp = cam.transform.position;
            // Within 10 km of the flight camera, null tells the caller to keep Galaxy's own fade.
            if ((new DVec3(cp.x, cp.y, cp.z) - eye).Magnitude < OwnFadeBeyondM)
            {
                return null;
            }

            if (!GalaxySky.Limits(out var atmos, out var daytime, out var air, out var glare))
            {
                return null;
            }

            Vector3d sp = body.position;
            var bodyToEye = eye - new DVec3(sp.x, sp.y, sp.z);
            var dir = bodyToEye.Normalized;
            Vector3d lp = sun.position;
            var lightDir = new DVec3(lp.x, lp.y, lp.z) - eye;

            // Radians to degrees (180 / π).
            var daytimeDeg = CommandCameraMath.AngleBetween(dir, lightDir) * 57.29577951308232;
            var sunOffAxisDeg = CommandCameraMath.AngleBetween(forward, lightDir) * 57.29577951308232;
            // dir points from the body's centre to the eye, so under 90° the sun is on the eye's
            // side of the body.
            var lightVis = daytimeDeg < 90.0;
            var altitude = bodyToEye.Magnitude - body.Radius;
            // Outside the atmosphere, or on an airless body, the pressure is zero.
            var atm = body.atmosphere && altitude < body.atmosphereDepth
                ? FlightGlobals.getStaticPressure(altitude, body) * KpaToAtm
                : 0.0;

            fade = CommandCameraMath.GalaxyFade(atm, daytimeDeg, lightVis, sunOffAxisDeg,
                fovDeg, atmos, daytime, air, glare);
            // Color.Lerp clamps the fade to 0..1, so a fade outside that range still gives a
            // colour between the two limits.
            return GalaxySky.TintFor((float)fade);
        }
    }
}
