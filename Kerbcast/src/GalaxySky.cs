using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    // Galaxy's own sky cube, for skipping what the galaxy camera would draw.
    //
    // The cube's faces are the child renderers of GalaxyCubeControl. Each face has a
    // MaterialPropertyBlock that sets _Color. The colour constants are read from the
    // live instance, not from hard-coded defaults.
    internal static class GalaxySky
    {
        private static MaterialPropertyBlock s_block;
        private static GalaxyCubeControl s_cube;
        private static Vessel s_vessel;
        private static Renderer[] s_faces;

        private static readonly int ColorId = Shader.PropertyToID("_Color");

        // State kept between frames:
        // - s_scannedMask: the layer mask the last scan was done for;
        // - s_scanned, s_alone: whether that scan has run, and what it found;
        // - s_tintFrame: the frame the tint was last read on;
        // - s_tinted, s_tint: whether that read succeeded, and the tint it read.
        private static int s_scannedMask;
        private static int s_tintFrame = -1;
        private static bool s_scanned;
        private static bool s_alone;
        private static bool s_tinted;
        private static Color s_tint;

        // True when the galaxy camera can clear its sky to black instead of rendering
        // the cube. The checks and their costs:
        // - Which layers are used is found once per cube, vessel and culling mask,
        //   because that means searching the scene for every renderer.
        // - The cube's tint is read once per frame.
        // - A tint passed in is used instead of the one read off the faces.
        public static bool CanClear(Camera galaxyCam, Color? tint = null)
        {
            if (!Cube())
            {
                return false;
            }

            // What is in the scene changes with the active vessel.
            var v = FlightGlobals.ready ? FlightGlobals.ActiveVessel : null;
            // Another vessel changes what is in the scene, so the layer scan must run again.
            if (v != s_vessel)
            {
                s_vessel = v;
                s_scanned = false;
            }

            int mask = galaxyCam.cullingMask;
            if (!s_scanned || mask != s_scannedMask)
            {
                s_alone = FacesAloneOn(mask);
                s_scannedMask = mask;
                s_scanned = true;

                // Logged only when a scan runs, not every frame.
                UnityEngine.Debug.Log($"[Kerbcast] galaxy layer: "
                    + $"clear={galaxyCam.clearFlags} background={galaxyCam.backgroundColor}, "
                    + $"{s_faces.Length} cube faces "
                    + $"({FaceTexture()}), "
                    + (s_alone
                        ? "nothing else on the layer, so a black sky is cleared rather than rendered"
                        : "other renderers on the layer, so it always renders"));
            }

            ReadTint();
            var bg = galaxyCam.backgroundColor;

            // A tint passed in counts as read only when there is at least one face. With no faces
            // the clear is always declined.
            var tinted = tint.HasValue ? s_faces.Length > 0 : s_tinted;
            var tintColor = tint.GetValueOrDefault(s_tint);

            return GalaxyBlackout.CanClear(
                galaxyCam.clearFlags == CameraClearFlags.SolidColor,
                bg.r, bg.g, bg.b,
                s_alone,
                tinted, tintColor.r, tintColor.g, tintColor.b);
        }

        // Describes the first face's texture for the log. It gives the name, size, filter
        // mode, mipmap count, anisotropy and whether the texture is readable.
        private static string FaceTexture()
        {
            // The first face may have been destroyed.
            var m = s_faces.Length > 0 && s_faces[0] != null ? s_faces[0].sharedMaterial : null;
            var t = m != null && m.HasProperty("_MainTex") ? m.mainTexture : null;
            if (t == null)
            {
                return "no texture";
            }

            return $"{t.name} {t.width}x{t.height} filter={t.filterMode} "
                + $"mips={(t as Texture2D)?.mipmapCount ?? 0} aniso={t.anisoLevel} readable={t.isReadable}";
        }

        // Finds the live instance, and re-reads the faces when it has been replaced.
        // Returns false when the cube is missing or disabled. That is a decline, not an error.
        private static bool Cube()
        {
            var cube = GalaxyCubeControl.Instance;
            if (cube == null || !cube.isActiveAndEnabled)
            {
                return false;
            }

            // A new instance has other faces, so both the face list and the layer scan go stale.
            if (cube != s_cube)
            {
                s_cube = cube;
                s_faces = cube.GetComponentsInChildren<Renderer>();
                s_scanned = false;
            }

            return true;
        }

        // Each face's colour before PushTint, so that PopTint can put it back.
        // A face that had no property block, or no renderer, is stored as Color.clear.
        private static readonly List<Color> s_pushed = new List<Color>();
        private static MaterialPropertyBlock s_pushBlock;

        // Paints every face of the cube one colour, and remembers what each face had.
        public static void PushTint(Color tint)
        {
            // Cleared first, so that when the cube is missing PopTint has nothing to restore.
            s_pushed.Clear();
            if (!Cube())
            {
                return;
            }

            if (s_pushBlock == null)
            {
                s_pushBlock = new MaterialPropertyBlock();
            }

            for (int i = 0; i < s_faces.Length; i++)
            {
                var r = s_faces[i];
                if (r == null)
                {
                    // The placeholder keeps s_pushed aligned by index with s_faces.
                    s_pushed.Add(Color.clear);
                    continue;
                }

                // Starting from the face's current block keeps its other properties when _Color is
                // overwritten.
                r.GetPropertyBlock(s_pushBlock);
                s_pushed.Add(s_pushBlock.isEmpty ? Color.clear : s_pushBlock.GetColor(ColorId));
                s_pushBlock.SetColor(ColorId, tint);
                r.SetPropertyBlock(s_pushBlock);
            }
        }

        // Puts back the colours that PushTint replaced.
        public static void PopTint()
        {
            if (s_faces == null) return;
            // Bounded by both counts in case the faces were re-read between push and pop. s_pushed
            // has entries only after PushTint created s_pushBlock.
            for (int i = 0; i < s_pushed.Count && i < s_faces.Length; i++)
            {
                var r = s_faces[i];
                if (r == null)
                {
                    continue;
                }

                r.GetPropertyBlock(s_pushBlock);
                s_pushBlock.SetColor(ColorId, s_pushed[i]);
                r.SetPropertyBlock(s_pushBlock);
            }

            // A second PopTint without a push then does nothing.
            s_pushed.Clear();
        }

        // The cube's colour for a given fade, blended from Galaxy's max colour to its
        // min colour. Returns null when the cube is not there.
        public static Color? TintFor(float fade)
        {
            var cube = GalaxyCubeControl.Instance;
            if (cube == null)
            {
                return null;
            }

            // A fade of 0 gives the max colour, and a fade of 1 gives the min colour.
            return Color.Lerp(cube.maxGalaxyColor, cube.minGalaxyColor, fade);
        }

        // Galaxy's fade limits, read from the live instance rather than copied in here.
        // Returns false, with every limit set to zero, when the cube is not there.
        public static bool Limits(out float atmos, out float daytime,
            out float airPressure, out float glare)
        {
            var cube = GalaxyCubeControl.Instance;
            atmos = cube != null ? cube.atmosFadeLimit : 0f;
            daytime = cube != null ? cube.daytimeFadeLimit : 0f;
            airPressure = cube != null ? cube.airPressureFade : 0f;
            glare = cube != null ? cube.glareFadeLimit : 0f;
            return cube != null;
        }

        private static bool FacesAloneOn(int mask)
        {
            // A set, so each renderer in the scene is checked against the faces in constant time.
            var own = new HashSet<Renderer>(s_faces);
            // FindObjectsOfType returns only active objects. One activated later is seen only at
            // the next scan.
            foreach (var renderer in Object.FindObjectsOfType<Renderer>())
            {
                // One bit per layer: layer 10 tests bit 1 << 10 = 1024.
                if ((mask & (1 << renderer.gameObject.layer)) != 0 && !own.Contains(renderer))
                {
                    return false;
                }
            }

            return true;
        }

        private static void ReadTint()
        {
            // Read once per frame. The result is the brightest colour channel found on
            // any face. The read fails, and s_tinted stays false, in two cases:
            // - a face is missing;
            // - a face has no property block.
            int frame = Time.frameCount;
            // Every camera that asks within the same frame gets the same result.
            if (frame == s_tintFrame)
            {
                return;
            }

            s_tintFrame = frame;
            // Reset before the read, so any early return leaves the read marked failed.
            s_tinted = false;

            if (s_block == null)
            {
                s_block = new MaterialPropertyBlock();
            }

            // Per-channel maximum: faces (0.2, 0, 0) and (0, 0.5, 0) give (0.2, 0.5, 0). One face
            // that is not black makes the whole tint not black.
            var color = Color.black;
            for (int i = 0; i < s_faces.Length; i++)
            {
                var r = s_faces[i];
                if (r == null)
                {
                    return;
                }

                r.GetPropertyBlock(s_block);
                if (s_block.isEmpty)
                {
                    return;
                }

                var c = s_block.GetColor(ColorId);
                color.r = Mathf.Max(color.r, c.r);
                color.g = Mathf.Max(color.g, c.g);
                color.b = Mathf.Max(color.b, c.b);
            }

            s_tint = color;
            // With no faces the loop gives black, but that does not count as a read.
            s_tinted = s_faces.Length > 0;
        }
    }
}
