/*
 * Decides whether the galaxy camera can clear to black instead of rendering the skybox cube, then
 * hands the final test to GalaxyBlackout.CanClear. It caches the cube's renderers and whether they
 * are the only renderers on the camera's culling layers. That cache is rebuilt when the cube
 * instance, the active vessel or the culling mask changes. The tint is re-read at most once per
 * frame, and this read relies on s_faces having been filled by CanClear first.
 */
using System.Collections.Generic;

namespace Kerbcast
{
    internal static class GalaxySky
    {
        private static readonly int ColorId = UnityEngine.Shader.PropertyToID("_Color");

        private static UnityEngine.MaterialPropertyBlock s_block;
        private static GalaxyCubeControl s_cube;
        private static Vessel s_vessel;
        private static UnityEngine.Renderer[] s_faces;
        private static int s_scannedMask;
        private static bool s_scanned;
        private static bool s_alone;
        /// <summary>
        /// Starts at -1 so the first ReadTint call never matches the current frame and always
        /// reads.
        /// </summary>
        private static int s_tintFrame = -1;
        private static bool s_tinted;
        private static UnityEngine.Color s_tint;

        public static bool CanClear(UnityEngine.Camera galaxyCam)
        {
            var cube = GalaxyCubeControl.Instance;
            if (cube == null || !cube.isActiveAndEnabled)
                return false;

            // A new cube instance means a new face list, so the layer check must run again.
            if (cube != s_cube)
            {
                s_cube = cube;
                s_faces = cube.GetComponentsInChildren<UnityEngine.Renderer>();
                s_scanned = false;
            }

            var vessel = FlightGlobals.ready ? FlightGlobals.ActiveVessel : null;
            // Null while FlightGlobals is not ready; any change, including to or from null, forces
            // a rescan.
            if (vessel != s_vessel)
            {
                s_vessel = vessel;
                s_scanned = false;
            }

            var mask = galaxyCam.cullingMask;
            if (!s_scanned || mask != s_scannedMask)
            {
                s_alone = FacesAloneOn(mask);
                s_scannedMask = mask;
                s_scanned = true;
                UnityEngine.Debug.Log("[Kerbcast] galaxy layer: clear="
                    + galaxyCam.clearFlags + " background=" + galaxyCam.backgroundColor + ", "
                    + s_faces.Length + " cube faces, "
                    + (s_alone ? "nothing else on the layer, so a black sky is cleared rather than rendered"
                               : "other renderers on the layer, so it always renders"));
            }

            ReadTint();

            var bg = galaxyCam.backgroundColor;
            return GalaxyBlackout.CanClear(
                galaxyCam.clearFlags == UnityEngine.CameraClearFlags.SolidColor,
                bg.r, bg.g, bg.b,
                s_alone, s_tinted, s_tint.r, s_tint.g, s_tint.b);
        }

        private static bool FacesAloneOn(int mask)
        {
            // A set gives quick membership tests during the whole-scene scan.
            var faces = new HashSet<UnityEngine.Renderer>(s_faces);
            // Rare (once per vessel change), so the whole-scene scan is acceptable.
            foreach (var r in UnityEngine.Object.FindObjectsOfType<UnityEngine.Renderer>())
            {
                // Layer 5 tests bit 32 of the mask; one non-face renderer on any culled-in layer
                // makes the cube not alone.
                if ((mask & (1 << r.gameObject.layer)) != 0 && !faces.Contains(r))
                    return false;
            }
            return true;
        }

        // Reads _Color from each face's MaterialPropertyBlock, at most once per frame.
        private static void ReadTint()
        {
            int frame = UnityEngine.Time.frameCount;
            if (frame == s_tintFrame)
                return;
            s_tintFrame = frame;
            s_tinted = false;

            if (s_block == null)
                s_block = new UnityEngine.MaterialPropertyBlock();

            var t = UnityEngine.Color.black;
            for (int i = 0; i < s_faces.Length; i++)
            {
                var r = s_faces[i];
                // A missing face or an empty property block returns with s_tinted still false, so
                // clearing is refused.
                if (r == null)
                    return;
                r.GetPropertyBlock(s_block);
                if (s_block.isEmpty)
                    return;
                var c = s_block.GetColor(ColorId);
                // Per-channel maximum: the tint is black only if every face's colour is zero, e.g.
                // faces (0,0,0) and (0,0.1,0) give g 0.1.
                t.r = UnityEngine.Mathf.Max(t.r, c.r);
                t.g = UnityEngine.Mathf.Max(t.g, c.g);
                t.b = UnityEngine.Mathf.Max(t.b, c.b);
            }
            s_tint = t;
            // With no faces the tint is not trusted, so the sky is rendered.
            s_tinted = s_faces.Length != 0;
        }
    }

}
