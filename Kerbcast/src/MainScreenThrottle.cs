using System.Collections.Generic;
using System.Globalization;

namespace Kerbcast
{
    // Throttles the cameras the game drives on the main screen while a feed is
    // shown: each is squeezed to a sliver viewport, and the Local camera's
    // culling mask is cleared as well. Other cameras keep the game's mask.
    //
    // Only captured cameras are touched, and each is restored to exactly what
    // was there. The game rewrites these fields while it runs, so Enforce
    // re-applies the throttle every frame.
    internal sealed class MainScreenThrottle
    {
        private struct Saved
        {
            public UnityEngine.Camera Camera;
            public string Name;
            /// <summary>
            /// True only for the Local role, per ManagesCullingMask.
            /// </summary>
            public bool ManagesMask;   // false when the mask is the game's
            public int Mask;
            public UnityEngine.Rect Rect;
            // Once per camera, on the first re-apply.
            public bool ReapplyLogged;
        }

        private readonly List<Saved> _saved = new List<Saved>();
        private UnityEngine.Rect _cheapRect;

        public bool Applied { get; private set; }

        // A null `log` skips the append.
        public void Apply(
            IEnumerable<KeyValuePair<UnityEngine.Camera, ThrottledCameraRole>> targets,
            System.Text.StringBuilder log)
        {
            // A second Apply would capture the throttled values as the originals, so it is ignored
            // until Restore.
            if (Applied) return;

            MainScreenThrottlePolicy.CheapViewport(
                UnityEngine.Screen.width, UnityEngine.Screen.height,
                out float cheapWidth, out float cheapHeight);
            _cheapRect = new UnityEngine.Rect(0f, 0f, cheapWidth, cheapHeight);

            _saved.Clear();
            foreach (KeyValuePair<UnityEngine.Camera, ThrottledCameraRole> t in targets)
            {
                UnityEngine.Camera cam = t.Key;
                // A camera listed twice is captured once, keeping its first original values.
                if (cam == null || Contains(cam)) continue;

                var s = new Saved {
                    Camera = cam, Name = cam.name,
                    ManagesMask = MainScreenThrottlePolicy.ManagesCullingMask(t.Value),
                    Mask = cam.cullingMask, Rect = cam.rect };
                _saved.Add(s);
                // The log line below reads s.Mask, the original, not the cleared mask.
                Throttle(s);
                log?.Append($" '{s.Name}'(enabled={cam.enabled}"
                    + $" mask=0x{s.Mask:X8}{(s.ManagesMask ? "->0" : " kept")}"
                    + $" rect={FormatRect(s.Rect)}->{FormatRect(_cheapRect)})");
            }
            Applied = true;
        }

        // Re-applies the throttle to any captured camera the game has changed since.
        public void Enforce()
        {
            if (!Applied) return;
            for (int i = 0; i < _saved.Count; i++)
            {
                Saved s = _saved[i];
                // A destroyed camera compares equal to null under Unity and is skipped.
                if (s.Camera == null) continue;
                UnityEngine.Rect now = s.Camera.rect;
                if (MainScreenThrottlePolicy.NeedsReapply(
                    s.ManagesMask, s.Camera.cullingMask, now.x, now.y, now.width, now.height,
                    _cheapRect.width, _cheapRect.height))
                {
                    if (!s.ReapplyLogged)
                    {
                        UnityEngine.Debug.Log("[Kerbcast] throttle: '" + s.Name + "' mask=0x" + s.Camera.cullingMask.ToString("X8") + " rect=" + FormatRect(now) + " was changed while throttled, re-applied (logged once per camera)");
                        s.ReapplyLogged = true;
                        // Saved is a struct; the flag is lost unless the copy is written back.
                        _saved[i] = s;
                    }
                    Throttle(s);
                }
            }
        }

        public int Restore(System.Text.StringBuilder log)
        {
            int restored = 0;
            foreach (Saved s in _saved)
            {
                // Destroyed cameras are logged as gone and not counted as restored.
                if (s.Camera == null) { log?.Append($" '{s.Name}'(gone)"); continue; }
                // An unmanaged mask is left as the game now has it.
                if (s.ManagesMask) s.Camera.cullingMask = s.Mask;
                s.Camera.rect = s.Rect;
                restored++;
                log?.Append($" '{s.Name}'(mask=0x{s.Camera.cullingMask:X8} rect={FormatRect(s.Rect)})");
            }
            // Cleared so the next Apply captures fresh values.
            _saved.Clear();
            Applied = false;
            return restored;
        }

        // A captured camera's own rect and mask, as the throttle found them; false for any other.
        public bool TryGetOriginal(UnityEngine.Camera cam, out UnityEngine.Rect rect, out int mask)
        {
            foreach (Saved s in _saved)
                if (s.Camera == cam) { rect = s.Rect; mask = s.ManagesMask ? s.Mask : cam.cullingMask; return true; }
            rect = default(UnityEngine.Rect);
            mask = 0;
            return false;
        }

        private void Throttle(Saved s)
        {
            if (s.ManagesMask) s.Camera.cullingMask = 0;
            s.Camera.rect = _cheapRect;
        }

        private bool Contains(UnityEngine.Camera cam)
        {
            foreach (Saved s in _saved) if (s.Camera == cam) return true;
            return false;
        }

        // Invariant culture: a locale writing "0,7" would garble the log.
        private static string FormatRect(UnityEngine.Rect r)
            => string.Format(CultureInfo.InvariantCulture, "({0:0.####},{1:0.####},{2:0.####},{3:0.####})",
                r.x, r.y, r.width, r.height);
    }

    // The Unity-free policy of MainScreenThrottle, split out so its comparisons can be tested on
    // their own.
    public static class MainScreenThrottlePolicy
    {
        // The cheap viewport's size in pixels along each axis.
        public const int CheapViewportPixels = 8;

        // Tolerance for comparing viewport fractions.
        private const float RectEpsilon = 1e-06f;

        // Only the Local camera's culling mask is ours to clear; the others keep the game's.
        public static bool ManagesCullingMask(ThrottledCameraRole role)
            => role == ThrottledCameraRole.Local;

        // The cheap viewport as fractions of the screen, a fixed number of pixels in each axis.
        public static void CheapViewport(int screenWidth, int screenHeight, out float width, out float height)
        {
            // Example: 1920x1080 gives 8/1920, about 0.00417, by 8/1080, about 0.00741.
            width = Fraction(screenWidth);
            height = Fraction(screenHeight);
        }

        // Degenerate dimensions fall back to full.
        private static float Fraction(int screenPixels)
            => screenPixels <= CheapViewportPixels ? 1f : (float)CheapViewportPixels / screenPixels;

        // A managed mask that is no longer cleared, or a rect that is no longer the cheap one.
        public static bool NeedsReapply(
            bool managesMask, int currentMask,
            float currentX, float currentY, float currentWidth, float currentHeight,
            float cheapWidth, float cheapHeight)
        {
            // An unmanaged mask is never compared, so the game's changes to it never trigger a
            // re-apply.
            if (managesMask && currentMask != 0) return true;
            return !Near(currentX, 0f) || !Near(currentY, 0f)
                || !Near(currentWidth, cheapWidth) || !Near(currentHeight, cheapHeight);
        }

        /// <summary>
        /// Absolute tolerance of 1e-6: below the width of one pixel at any normal screen size.
        /// </summary>
        private static bool Near(float a, float b) => System.Math.Abs(a - b) <= RectEpsilon;
    }
}
