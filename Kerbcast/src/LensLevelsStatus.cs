/*
 * Builds a fresh JSON status string of the camera's tracking ladder and space-lens ladder from the
 * settings and the current game on every call. Json first clamps the per-level minimum fields of
 * view so level 1 ≥ level 2 ≥ the floor. It then walks levels 1 to the top, interpolating a
 * resolution and choosing an optics-based or lens-based floor for each. The entry for the current
 * tracking level is also copied into top-level fields. Num and Esc keep numbers
 * culture-independent and strings valid inside JSON.
 */
using System.Globalization;
using System.Text;

namespace Kerbcast
{
    // Status document for the lens graph: the CURRENT values of the resolution ladder and
    // the tracking ladder, plus the space-lens ladder, built fresh from the settings on
    // every call.
    internal static class LensLevelsStatus
    {
        // The current level ladders as JSON: the resolution ladder, the space-lens ladder
        // with each step's unlock state, and the game's active mode.
        public static string Json(KerbcastSettings s)
        {
            // No settings or no game yields null instead of a JSON document.
            if (s == null || HighLogic.CurrentGame == null) return null;

            bool opticsOn = s.DeepSpaceOptics && CommandCameraOptics.Available();
            double floor = s.CommandCameraFovMin;
            // Clamping chain: with floor 0.5, level-2 setting 0.3 and level-1 setting 2, fovMin2
            // becomes 0.5 and fovMin1 stays 2.
            double fovMin2 = System.Math.Max(s.CommandCameraFovMinLevel2, floor);
            double fovMin1 = System.Math.Max(s.CommandCameraFovMinLevel1, fovMin2);

            double resolution1 = s.OpticsResolutionLevel1;
            double resolution2 = s.OpticsResolutionLevel2;
            double resolution3 = s.OpticsResolutionLevel3;

            bool gated = CommandCameraTargets.Gated();
            int topLevel = CommandCameraTargets.TopTrackingLevel();
            // Without gating, the current level is the top one, so the tracking fields describe
            // the best lens.
            int currentLevel = gated ? CommandCameraTargets.TrackingLevel() : topLevel;

            StringBuilder sb = new StringBuilder(512);
            sb.Append("{\"gameMode\":\"").Append(Esc(SpaceLensTech.ModeName())).Append('"');
            sb.Append(",\"opticsOn\":").Append(opticsOn ? "true" : "false");
            sb.Append(",\"trackingGated\":").Append(gated ? "true" : "false");
            sb.Append(",\"trackingLevel\":").Append(currentLevel);
            sb.Append(",\"trackingLevels\":[");
            // NaN stays here if no loop level matches currentLevel (for example when topLevel is
            // 0), and Num then writes it as 0.
            double currentResolution = double.NaN;
            double currentFovMin = double.NaN;
            for (int level = 1; level <= topLevel; level++)
            {
                // Spreads levels evenly from 0 to 1: with topLevel 3, levels 1, 2 and 3 get 0, 0.5
                // and 1. A single level gets 1.0, the top of the range.
                double fraction = topLevel > 1 ? (double)(level - 1) / (double)(topLevel - 1) : 1.0;
                double resolution = OpticsModel.ResolutionForLevel(fraction, resolution1, resolution2, resolution3);
                double levelFloor = opticsOn
                    ? OpticsModel.OpticsFovFloor(floor, resolution, s.Height)
                    : CommandCameraMath.LensFovMin(fraction, fovMin1, fovMin2, floor);
                if (level == currentLevel)
                {
                    currentResolution = resolution;
                    currentFovMin = levelFloor;
                }

                if (level > 1) sb.Append(',');
                sb.Append("{\"level\":").Append(level);
                sb.Append(",\"lensArcsec\":").Append(Num(resolution));
                sb.Append(",\"fovMinDeg\":").Append(Num(levelFloor)).Append('}');
            }

            sb.Append(']');
            sb.Append(",\"trackingLensArcsec\":").Append(Num(currentResolution));
            sb.Append(",\"trackingFovMinDeg\":").Append(Num(currentFovMin));

            // The space-lens ladder, in configured order with each step's unlock state, looked
            // up fresh on every call. fovMinDeg is the step's floor while optics are on, the
            // plain floor otherwise.
            sb.Append(",\"spaceSteps\":[");
            // A flag instead of an index, because skipped invalid steps would otherwise leave a
            // leading comma.
            bool first = true;
            foreach (SpaceLensStep step in s.SpaceLensSteps)
            {
                if (!step.Valid) continue;
                if (!first) sb.Append(',');
                first = false;
                double stepFovMin = opticsOn
                    ? SpaceLens.ShownFovMin(floor, step.Arcsec, s.Height)
                    : floor;
                sb.Append("{\"techId\":\"").Append(Esc(step.TechId)).Append('"');
                sb.Append(",\"techTitle\":\"").Append(Esc(SpaceLensTech.Title(step.TechId))).Append('"');
                sb.Append(",\"unlocked\":").Append(SpaceLensTech.Researched(step.TechId) ? "true" : "false");
                sb.Append(",\"lensArcsec\":").Append(Num(step.Arcsec));
                sb.Append(",\"fovMinDeg\":").Append(Num(stepFovMin)).Append('}');
            }

            sb.Append("]}");

            return sb.ToString();
        }

        /// <summary>
        /// NaN and infinity are not legal JSON numbers, so they become 0. G4 keeps four significant
        /// digits (12.3456 gives 12.35), and the invariant culture forces a dot as the decimal
        /// separator.
        /// </summary>
        private static string Num(double v)
        {
            return double.IsNaN(v) || double.IsInfinity(v)
                ? "0"
                : v.ToString("G4", CultureInfo.InvariantCulture);
        }

        private static string Esc(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            StringBuilder sb = new StringBuilder(v.Length + 4);
            foreach (char ch in v)
            {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch < 32) sb.Append("\\u").Append(((int)ch).ToString("X4"));
                else sb.Append(ch);
            }

            return sb.ToString();
        }
    }
}
