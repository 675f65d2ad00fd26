/*
 * Begin saves the rim color and reflection intensity before scaling them, and End restores from
 * those saved copies.
 */
using UnityEngine;

namespace Kerbcast
{
    // For one render of the station's ground, dims the ground material's _RimColor and the
    // scene's reflection intensity by the daylight factor (0..1); End puts both back.
    // Logs once per change of the rounded daylight or of whether a rim was found.
    internal sealed class ScaledGroundDaylight
    {
        private static readonly int RimColorId = UnityEngine.Shader.PropertyToID("_RimColor");

        private UnityEngine.Material _material;
        private UnityEngine.Color _rim;
        private bool _reflectionSet;
        private float _reflection;
        private string _logged;

        public void Begin(UnityEngine.Renderer mesh, double daylight, double sunElevationDeg, string tag)
        {
            // Undoes any earlier Begin left without an End, so a second dim starts from restored
            // values rather than stacking.
            End();
            // Daylight outside 0..1 is clamped: 1.4 becomes 1 (no change) and -0.2 becomes 0 (rim
            // fully dark).
            float k = UnityEngine.Mathf.Clamp01((float)daylight);
            var mat = mesh != null ? mesh.sharedMaterial : null;
            bool rim = mat != null && mat.HasProperty(RimColorId);
            Log(tag, k, sunElevationDeg, rim);
            // Full daylight saves nothing, so End has nothing to restore.
            if (k >= 1f) return;
            if (rim)
            {
                _material = mat;
                _rim = mat.GetColor(RimColorId);
                // Only RGB is scaled; alpha stays, e.g. a rim of (0.8,0.6,0.4,1) at k=0.5 becomes
                // (0.4,0.3,0.2,1).
                mat.SetColor(RimColorId, new UnityEngine.Color(_rim.r * k, _rim.g * k, _rim.b * k, _rim.a));
            }
            _reflection = UnityEngine.RenderSettings.reflectionIntensity;
            _reflectionSet = true;
            UnityEngine.RenderSettings.reflectionIntensity = _reflection * k;
        }

        public void End()
        {
            try { if (_material != null) _material.SetColor(RimColorId, _rim); }
            finally
            {
                _material = null;
                if (_reflectionSet) UnityEngine.RenderSettings.reflectionIntensity = _reflection;
                _reflectionSet = false;
            }
        }

        private void Log(string tag, float k, double sunElevationDeg, bool rim)
        {
            // Rounding to tenths groups nearby values, e.g. 0.41 and 0.44 both key as 0.4, so only
            // a change of a tenth or of rim state logs again.
            string key = string.Format("daylight={0:F1} rim={1}", UnityEngine.Mathf.Round(k * 10f) / 10f,
                rim ? "found" : "none");
            if (key == _logged) return;
            _logged = key;
            UnityEngine.Debug.Log(tag + " event=station-ground-daylight " + key
                + string.Format(" sunElev={0:F1} ", sunElevationDeg)
                + string.Format("reflectionIntensity={0:F2} defaultReflection={1}",
                    UnityEngine.RenderSettings.reflectionIntensity,
                    UnityEngine.RenderSettings.defaultReflectionMode));
        }
    }
}
