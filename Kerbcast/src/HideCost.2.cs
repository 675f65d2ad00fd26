using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// What the hides cost, from inside the game: the time spent collecting what to hide and toggling it each
    /// frame, with the craft and renderers touched, logged as per-frame averages every ten seconds.
    /// </summary>
    internal static class HideCost
    {
        const float LogSeconds = 10f;

        static long s_collect, s_toggle;             // ticks inside the frame's two halves
        static int s_toggles, s_renderers;           // the work those two halves did, counted
        static int s_frame = -1;

        static int s_frames;
        static double s_sumMs, s_maxMs, s_collectMs, s_toggleMs;
        static long s_sumToggles, s_sumRenderers;
        static float s_loggedAt;

        /// <summary>Adds the ticks spent collecting what to hide this frame.</summary>
        public static void Prepared(long collect) { Frame(); s_collect += collect; }

        /// <summary>Adds the ticks spent toggling this frame, with the craft and renderers toggled.</summary>
        public static void Toggled(long ticks, int craft, int renderers)
        {
            Frame();
            s_toggle += ticks;
            s_toggles += craft; s_renderers += renderers;
        }

        /// <summary>
        /// Stopwatch ticks to milliseconds, e.g. 20,000 ticks at 10,000,000 per second is 2 ms.
        /// </summary>
        static double Ms(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }

        static void Frame()
        {
            int f = Time.frameCount;
            // The first call in a new frame closes the previous frame; later calls in the same
            // frame only add.
            if (f == s_frame) return;
            // Skipped on the very first call, when no frame has been collected yet.
            if (s_frame >= 0)
            {
                double ms = Ms(s_collect + s_toggle);
                s_frames++;
                s_sumMs += ms; if (ms > s_maxMs) s_maxMs = ms;
                s_collectMs += Ms(s_collect); s_toggleMs += Ms(s_toggle);
                s_sumToggles += s_toggles; s_sumRenderers += s_renderers;
            }
            s_frame = f; s_collect = s_toggle = 0; s_toggles = s_renderers = 0;

            float now = Time.realtimeSinceStartup;
            // Logs at most once per ten seconds of real time, and never with no finished frames,
            // which keeps the averages below from dividing by zero.
            if (s_frames == 0 || now - s_loggedAt < LogSeconds) return;
            // Invariant culture keeps a dot as the decimal mark in the log whatever the player's
            // locale.
            var inv = CultureInfo.InvariantCulture;
            // Zero when no craft were toggled, rather than dividing by zero.
            double perToggle = s_sumToggles > 0 ? s_toggleMs / s_sumToggles : 0.0;
            UnityEngine.Debug.Log(string.Format("[Kerbcast][PICTURE] hide cost over {0} frames: meanMs={1} ", s_frames, (s_sumMs / s_frames).ToString("F4", inv)) +
                "maxMs=" + s_maxMs.ToString("F4", inv) +
                " collectMs/frame=" + (s_collectMs / s_frames).ToString("F4", inv) +
                " toggleMs/frame=" + (s_toggleMs / s_frames).ToString("F4", inv) +
                " msPerCraftToggle=" + perToggle.ToString("F4", inv) +
                " craftToggles/frame=" + ((double)s_sumToggles / s_frames).ToString("F2", inv) +
                " renderers/frame=" + ((double)s_sumRenderers / s_frames).ToString("F0", inv));
            s_loggedAt = now;
            // All totals are zeroed so each log line covers only its own window.
            s_frames = 0;
            s_sumMs = s_maxMs = s_collectMs = s_toggleMs = 0;
            s_sumToggles = s_sumRenderers = 0;
        }
    }
}
