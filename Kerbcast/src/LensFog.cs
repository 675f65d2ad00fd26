/*
 * Moves the aerial fog shader globals to the lens eye. Apply finds the current main body's aerial
 * perspective mod whose viewer density equals the global now set. It computes altitude and density
 * at the eye through AerialFog.TryAt, saves the current globals and writes the new ones. Restore
 * writes the saved values back only when Apply set them. Restore must follow each successful Apply
 * before the next Apply: otherwise the second Apply saves the lens values as if they were stock.
 */
namespace Kerbcast
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Sets the aerial fog's shader globals to the lens's own position while the lens is set, and restores the stock values afterwards.
    /// </summary>
    internal sealed class LensFog
    {
        private const string Tag = "[Kerbcast][PICTURE]";

        private static readonly int AltitudeId = Shader.PropertyToID("_cameraAltitude");
        private static readonly int DensityId = Shader.PropertyToID("_heightDensityAtViewer");
        private static readonly Dictionary<PQS, PQSMod_AerialPerspectiveMaterial[]> s_mods = new Dictionary<PQS, PQSMod_AerialPerspectiveMaterial[]>();

        /// <summary>
        /// Body index last logged; -2 matches neither the stock state (-1) nor any body index, so
        /// the first call always logs.
        /// </summary>
        private int _logged = -2;
        private bool _set;
        private float _stockAltitude;
        private float _stockDensity;

        public void Apply(Vector3 eye, string view)
        {
            // Cleared up front so that an Apply falling back to stock makes Restore a no-op.
            _set = false;
            CelestialBody body = FlightGlobals.currentMainBody;
            PQS pqs = body != null ? body.pqsController : null;
            // This one read both picks the mod that wrote it and becomes the saved stock density.
            float stockDensity = Shader.GetGlobalFloat(DensityId);
            PQSMod_AerialPerspectiveMaterial mod = pqs != null && pqs.isActive ? Writer(pqs, stockDensity) : null;
            PQS sphere = mod != null ? mod.sphere : null;
            float altitude;
            float density;
            // Without an active sphere, or when TryAt reports no fog at that distance from the
            // sphere's center, the globals stay as they are.
            if (sphere == null || !AerialFog.TryAt(((Vector3d)eye - (Vector3d)sphere.transform.position).magnitude, sphere.radius, mod.atmosphereDepth, mod.heightFalloff, out altitude, out density))
            {
                Note(-1, view, 0f, stockDensity);
                return;
            }

            _stockAltitude = Shader.GetGlobalFloat(AltitudeId);
            _stockDensity = stockDensity;
            Shader.SetGlobalFloat(AltitudeId, altitude);
            Shader.SetGlobalFloat(DensityId, density);
            _set = true;
            Note(body.flightGlobalsIndex, view, altitude, density);
        }

        public void Restore()
        {
            if (!_set)
            {
                return;
            }

            _set = false;
            Shader.SetGlobalFloat(AltitudeId, _stockAltitude);
            Shader.SetGlobalFloat(DensityId, _stockDensity);
        }

        /// <summary>The active aerial perspective mod whose viewer density is the one currently set.</summary>
        private static PQSMod_AerialPerspectiveMaterial Writer(PQS pqs, float density)
        {
            PQSMod_AerialPerspectiveMaterial[] mods;
            // Mods are cached per PQS, inactive children included. The list is fetched again once
            // any cached entry compares equal to null, which is how Unity reports a destroyed
            // object.
            if (!s_mods.TryGetValue(pqs, out mods) || Destroyed(mods))
            {
                s_mods[pqs] = mods = pqs.GetComponentsInChildren<PQSMod_AerialPerspectiveMaterial>(true);
            }

            for (int i = 0; i < mods.Length; i++)
            {
                PQSMod_AerialPerspectiveMaterial mod = mods[i];
                // Matching the exact float held by the global identifies the mod that set it; null
                // when no enabled mod on an active sphere matches.
                if (mod.modEnabled && mod.sphere != null && mod.sphere.isActive && mod.heightDensAtViewer == density)
                {
                    return mod;
                }
            }

            return null;
        }

        private static bool Destroyed(PQSMod_AerialPerspectiveMaterial[] mods)
        {
            for (int i = 0; i < mods.Length; i++)
            {
                if (mods[i] == null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Logs only when the state changes between stock and a body or between bodies, so
        /// per-frame calls do not repeat the same line.
        /// </summary>
        private void Note(int body, string view, float altitude, float density)
        {
            if (body == _logged)
            {
                return;
            }

            _logged = body;
            Debug.Log(
                body < 0
                    ? Tag + " view=" + view + " event=aerial-fog state=stock"
                    : string.Format(
                        "{0} view={1} event=aerial-fog state=lens body={2} altitudeDepths={3:F3} density={4:G4}",
                        Tag,
                        view,
                        FlightGlobals.Bodies[body].bodyName,
                        altitude,
                        density));
        }
    }
}
