using System;
using System.Collections.Generic;
using KSP.Localization;

namespace Kerbcast
{
    // Research state of the space-lens ladder's techs, for gating an unresearched step's own
    // lens FLOOR until the player gets there. Outside a KSP game or in a sandbox (every tech
    // is already open there), a step is treated as researched.
    internal static class SpaceLensTech
    {
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>();
        /// <summary>
        /// Compared by reference, so loading or starting any game object flushes the title cache.
        /// </summary>
        private static Game _titlesFor;

        // True inside a game that gates part availability behind R&D: career or science mode.
        public static bool Researches()
        {
            Game g = HighLogic.CurrentGame;
            // Plain sandbox is left out, so its techs count as researched.
            return g != null && (g.Mode == Game.Modes.CAREER || g.Mode == Game.Modes.SCIENCE_SANDBOX);
        }

        public static bool Researched(string techId)
        {
            if (!Researches()) return true; // sandbox and no game: every tech counts
            try
            {
                // In a research mode with no R&D instance yet, the step stays locked.
                return ResearchAndDevelopment.Instance != null
                    && ResearchAndDevelopment.GetTechnologyState(techId) == RDTech.State.Available;
            }
            catch (Exception)
            {
                return false; // an error must not unlock anything
            }
        }

        // The tech's display name, localized once per tech per game.
        public static string Title(string techId)
        {
            if (string.IsNullOrEmpty(techId)) return "";
            if (!ReferenceEquals(HighLogic.CurrentGame, _titlesFor))
            {
                Titles.Clear();
                _titlesFor = HighLogic.CurrentGame;
            }

            string title;
            if (Titles.TryGetValue(techId, out title)) return title;

            // The tech id is the fallback for an empty title or a failed lookup; it is cached too,
            // so a failure is not retried within the same game.
            string result = techId;
            try
            {
                string internalTitle = ResearchAndDevelopment.GetTechnologyTitle(techId);
                if (!string.IsNullOrEmpty(internalTitle))
                {
                    // Titles beginning with '#' are localization keys; any other title is shown as
                    // is.
                    result = internalTitle.StartsWith("#") ? Localizer.Format(internalTitle) : internalTitle;
                }
            }
            catch (Exception)
            {
            }

            Titles[techId] = result;
            return result;
        }

        public static string ModeName()
        {
            Game g = HighLogic.CurrentGame;
            if (g == null) return "";
            switch (g.Mode)
            {
                case Game.Modes.CAREER: return "career";
                case Game.Modes.SCIENCE_SANDBOX: return "science";
                case Game.Modes.SANDBOX: return "sandbox";
                // Modes not named above report their enum name in lower case.
                default: return g.Mode.ToString().ToLowerInvariant();
            }
        }
    }
}
