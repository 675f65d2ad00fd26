/*
 * Points the sun's lens flare and corona sprites at a custom lens position for a render, then puts
 * them back. Begin first undoes any earlier call through End. It then finds the sun in scaled
 * space, tests whether the lens's own planet blocks it, and moves and enables or disables the
 * shared flare. Unless the sun is blocked, it also turns each corona to face the lens. Original
 * positions, rotations and the enabled flag live in static fields shared by all callers. Each
 * Begin must be paired with End before other code reads those objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    internal static class SunFlareForLens
    {
        private const float FallbackDistance = 20f;
        private const int LogLimit = 1;
        private static readonly List<SunCoronas> s_scratch = new List<SunCoronas>(4);
        private static readonly List<Transform> s_turned = new List<Transform>(4);
        private static readonly List<Quaternion> s_turnedWas = new List<Quaternion>(4);
        private static Transform s_moved;
        private static Vector3 s_was;
        private static LensFlare s_flare;
        private static bool s_enabledWas;
        private static int s_logged;
        private static bool s_failedLogged;

        public static void Begin(Vector3 lens, Vector3 forward, Vector3 lensLocal)
        {
            // Restores anything left by an unmatched Begin first, so its saved originals are not
            // overwritten by already-moved values.
            End();
            try
            {
                var sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
                if (sun == null) return;
                // The lens is a scaled-space position, so the sun is converted into the same
                // space. A lens sitting on the sun gives no direction and is skipped.
                Vector3 sc = ScaledSpace.LocalToScaledSpace(sun.position);
                Vector3 to = new Vector3(sc.x - lens.x, sc.y - lens.y, sc.z - lens.z);
                if (to.sqrMagnitude < 1e-6f) return;
                Vector3 dir = to.normalized;
                bool hidden = HiddenByOwnPlanet(lens, dir, lensLocal);

                var flare = SunFlare.Instance != null ? SunFlare.Instance.sunFlare : null;
                if (flare != null) PlaceFlare(flare, lens, dir, forward, hidden);
                if (!hidden) TurnCoronas(sun, lens);
            }
            catch (System.Exception e)
            {
                // A failure restores whatever was changed so far; only the first failure per
                // session is logged.
                End();
                if (!s_failedLogged)
                {
                    s_failedLogged = true;
                    Debug.Log("[Kerbcast] event=sun-glare failed: " + e.Message);
                }
            }
        }

        private static void PlaceFlare(LensFlare flare, Vector3 lens, Vector3 dir, Vector3 forward, bool hidden)
        {
            Transform t = flare.transform;
            Vector3 was = t.position;
            // Keeps the flare's current distance from the scaled camera, at least 1, but places it
            // along the sun direction from the lens. That distance is 20 when there is no scaled
            // camera.
            float dist = ScaledCamera.Instance != null
                ? Mathf.Max(1f, (was - ScaledCamera.Instance.transform.position).magnitude)
                : FallbackDistance;

            s_moved = t;
            s_was = was;
            s_flare = flare;
            s_enabledWas = flare.enabled;

            t.position = lens + dir * dist;
            // A blocked sun disables the flare; RestoreFlare puts back the saved enabled state.
            flare.enabled = !hidden;

            // s_logged is never reset, so this placement line is logged once per session.
            if (s_logged < LogLimit)
            {
                s_logged++;
                Debug.Log(string.Format(
                    "[Kerbcast] event=sun-glare placed flare='{0}' enabledWas={1} brightness={2:G4} hiddenByPlanet={3} dist={4:G4} offAxisDeg={5:F1}",
                    flare.name, s_enabledWas, flare.brightness, hidden, dist, Vector3.Angle(forward, dir)));
            }
        }

        private static void TurnCoronas(CelestialBody sun, Vector3 lens)
        {
            var scaled = sun.scaledBody;
            if (scaled == null) return;
            // Collects only active corona components into the reused scratch list, which is
            // cleared afterwards.
            scaled.GetComponentsInChildren(false, s_scratch);
            for (int i = 0; i < s_scratch.Count; i++)
            {
                SunCoronas c = s_scratch[i];
                Transform t = c.transform;
                Vector3 to = lens - t.position;
                if (to.sqrMagnitude < 1e-6f) continue;
                s_turned.Add(t);
                s_turnedWas.Add(t.rotation);
                // Faces the lens with world up as reference, then re-applies the corona's own spin
                // about its facing axis.
                t.rotation = Quaternion.LookRotation(to, Vector3.up);
                t.Rotate(new Vector3(0f, 0f, c.Rotation * c.Speed));
            }
            s_scratch.Clear();
        }

        /// <summary>
        /// Ray–sphere test in scaled space against the body found from lensLocal. inside is |m|² −
        /// r², so a lens inside or on the sphere is never hidden. b ≥ 0 means the sphere lies
        /// behind the ray. Example: lens at 2r from the centre looking straight at it gives inside
        /// 3r² and b −2r, so b² − inside = r² &gt; 0: hidden.
        /// </summary>
        private static bool HiddenByOwnPlanet(Vector3 lens, Vector3 dir, Vector3 lensLocal)
        {
            var body = FlightGlobals.getMainBody(lensLocal);
            if (body == null || body.isStar) return false;
            Vector3d cs = ScaledSpace.LocalToScaledSpace(body.position);
            // The radius is scaled into the same units as cs and the lens.
            double r = body.Radius * ScaledSpace.InverseScaleFactor;

            double mx = lens.x - cs.x, my = lens.y - cs.y, mz = lens.z - cs.z;
            double inside = mx * mx + my * my + mz * mz - r * r;
            if (inside <= 0.0) return false;

            double b = mx * dir.x + my * dir.y + mz * dir.z;
            if (b >= 0.0) return false;

            return b * b - inside > 0.0;
        }

        public static void End()
        {
            try
            {
                for (int i = 0; i < s_turned.Count; i++)
                    if (s_turned[i] != null) s_turned[i].rotation = s_turnedWas[i];
            }
            finally
            {
                s_turned.Clear();
                s_turnedWas.Clear();
                RestoreFlare();
            }
        }

        private static void RestoreFlare()
        {
            // Nothing was moved since the last restore.
            if (s_moved == null) return;
            try
            {
                s_moved.position = s_was;
                if (s_flare != null) s_flare.enabled = s_enabledWas;
            }
            finally
            {
                s_moved = null;
                s_flare = null;
            }
        }
    }
}
