using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace Kerbcast
{
    // what the stand-in pass costs a rendered frame, summed per frame and logged every LogSeconds
    internal static class StandInCost
    {
        private const float LogSeconds = 10f;
        private static long s_cull, s_solve, s_show, s_build;
        private static int s_walked, s_culled, s_drawn, s_models, s_points;
        private static int s_frames;
        private static float s_loggedAt;
        private static double s_sumMs, s_maxMs, s_cullMs, s_solveMs, s_showMs, s_buildMs;
        private static long s_sumWalked, s_sumCulled, s_sumDrawn, s_sumModels, s_sumPoints;
        /// <summary>
        /// -1 means no frame yet, so the first Frame call has nothing to fold.
        /// </summary>
        private static int s_frame = -1;

        public static void Prepared(long cull, long solve, int walked, int culled, int drawn)
        {
            Frame();
            s_cull += cull;
            s_solve += solve;
            s_walked += walked;
            s_culled += culled;
            s_drawn += drawn;
        }

        public static void Shown(long ticks, int models, int points)
        {
            Frame();
            s_show += ticks;
            s_models += models;
            s_points += points;
        }

        public static void Built(long ticks)
        {
            Frame();
            s_build += ticks;
        }

        /// <summary>
        /// Stopwatch ticks to milliseconds: with a Frequency of 10,000,000, 25,000 ticks give 2.5.
        /// </summary>
        private static double Ms(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }

        private static void Frame()
        {
            int f = Time.frameCount;
            if (f == s_frame) return;
            if (s_frame >= 0)
            {
                // a frame's total covers cull, solve and show; build time is summed apart and
                // logged as a window total, not a mean.
                double total = Ms(s_cull + s_solve + s_show);
                s_frames++;
                s_sumMs += total;
                if (total > s_maxMs) s_maxMs = total;
                s_cullMs += Ms(s_cull);
                s_solveMs += Ms(s_solve);
                s_showMs += Ms(s_show);
                s_buildMs += Ms(s_build);
                s_sumWalked += s_walked;
                s_sumCulled += s_culled;
                s_sumDrawn += s_drawn;
                s_sumModels += s_models;
                s_sumPoints += s_points;
            }
            s_frame = f;
            s_cull = s_solve = s_show = s_build = 0;
            s_walked = s_culled = s_drawn = s_models = s_points = 0;

            float now = Time.realtimeSinceStartup;
            // s_loggedAt starts at 0, so the first line comes once LogSeconds have passed since
            // startup and at least one frame has been folded.
            if (s_frames == 0 || now - s_loggedAt < LogSeconds) return;

            var inv = CultureInfo.InvariantCulture;
            string Per(double x) { return (x / s_frames).ToString("F2", inv); }
            // walked is logged as walked plus culled, adding the culled count back onto the count
            // Prepared reported.
            UnityEngine.Debug.Log(string.Format("[Kerbcast][PICTURE] stand-in cost over {0} frames: meanMs={1} ",
                s_frames, (s_sumMs / s_frames).ToString("F4", inv))
                + "maxMs=" + s_maxMs.ToString("F4", inv)
                + " cullMs/frame=" + (s_cullMs / s_frames).ToString("F4", inv)
                + " solveMs/frame=" + (s_solveMs / s_frames).ToString("F4", inv)
                + " drawMs/frame=" + (s_showMs / s_frames).ToString("F4", inv)
                + " walked/frame=" + Per(s_sumWalked + s_sumCulled)
                + " culled/frame=" + Per(s_sumCulled)
                + " drawn/frame=" + Per(s_sumDrawn)
                + " models/frame=" + Per(s_sumModels)
                + " points/frame=" + Per(s_sumPoints)
                + " buildMs=" + s_buildMs.ToString("F1", inv));
            s_loggedAt = now;
            s_frames = 0;
            s_buildMs = s_showMs = s_solveMs = s_cullMs = s_maxMs = s_sumMs = 0;
            s_sumPoints = s_sumModels = s_sumDrawn = s_sumCulled = s_sumWalked = 0;
        }
    }
}
