using System;
using System.Collections.Generic;
using Kerbcast.Api;

namespace Kerbcast
{
    /// <summary>
    /// What the target dialog shows: world-model fixes for the site, filtered by the
    /// career tracking rules, and whether a chosen subject can be aimed at.
    /// </summary>
    internal static class CommandCameraTargets
    {
        /// <summary>
        /// Significant figures of the displayed range.
        /// </summary>
        private const int RangeSignificantFigures = 3;

        /// <summary>True on a career save; false when the carrier cleared the setting.</summary>
        public static bool Gated()
        {
            Game game = HighLogic.CurrentGame;
            // A null GameVariables also ungates, because List reads the DSN range and
            // tracked-object limit from it only when gated.
            if (game == null || game.Mode != Game.Modes.CAREER || GameVariables.Instance == null) return false;
            try
            {
                // A save without the parameter block, or one that throws while reading it, stays
                // gated; only an explicit false clears the rules.
                KerbcastGameParameters p = game.Parameters?.CustomParams<KerbcastGameParameters>();
                return p == null || p.CommandCameraTrackingRules;
            }
            catch (Exception) { return true; }
        }

        /// <summary>The tracking station's normalised level; 1 off career or when unreachable.</summary>
        public static float NormLevel()
        {
            Game game = HighLogic.CurrentGame;
            if (game == null || game.Mode != Game.Modes.CAREER) return 1f;
            // Off career this is 1, the top level, so ungated callers see the full tracking count.
            try { return ScenarioUpgradeableFacilities.GetFacilityLevel(SpaceCenterFacility.TrackingStation); }
            catch (Exception) { return 1f; }
        }

        /// <summary>The tracking count at the current facility level.</summary>
        public static int TrackingLevel()
        {
            // LevelIndexCount passes -1 when the facility level count cannot be read.
            return CommandCameraMath.TrackingLevel(NormLevel(), LevelIndexCount());
        }

        /// <summary>
        /// The tracking count at the top facility level.
        /// </summary>
        public static int TopTrackingLevel()
        {
            // 1.0 is the normalised top level, whatever the current upgrade.
            return CommandCameraMath.TrackingLevel(1.0, LevelIndexCount());
        }

        /// <summary>Facility level count, or -1 when unreachable.</summary>
        private static int LevelIndexCount()
        {
            try { return ScenarioUpgradeableFacilities.GetFacilityLevelCount(SpaceCenterFacility.TrackingStation); }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// The dialog's display rounding: significant-round, never stored range truth,
        /// never a comparison.
        /// </summary>
        public static double RoundRange(double rangeM)
        {
            return CommandCameraMath.RoundSignificant(rangeM, RangeSignificantFigures);
        }

        /// <summary>
        /// The site's fixes filtered to the list rules: discovered, tracking-limited and
        /// DSN-range on a gated career game.
        /// </summary>
        /// <param name="ut">The valuation instant (frame UT / step start).</param>
        public static List<CommandTargetView> List(
            CommandCameraSite site, double ut, double fovMaxDeg)
        {
            var result = new List<CommandTargetView>();
            if (site == null) return result;
            Vector3d station;
            // An unplaceable vantage still lists every fix; only the ranges become NaN.
            bool stationOk = TryStation(site, ut, out station);

            bool gated = Gated();
            float norm = NormLevel();
            // Ungated defaults are an infinite range and int.MaxValue as the limit. The facility
            // values are read only when gated, which also means GameVariables.Instance is
            // non-null.
            double dsnRange = double.PositiveInfinity;
            int trackedLimit = int.MaxValue;
            if (gated)
            {
                dsnRange = GameVariables.Instance.GetDSNRange(norm);
                trackedLimit = GameVariables.Instance.GetTrackedObjectLimit(norm);
            }

            IFixSource fixes = FixSources.For(site);
            // Craft is shared static scratch. It is cleared before filling so no earlier fix is
            // listed, and after use so it holds no references between calls.
            Craft.Clear();
            fixes.List(ut, site.VantagePersistentId, stationOk, Craft);
            foreach (CraftFix craft in Craft)
            {
                // Range honesty: only a positioned subject gets a range.
                double range = stationOk ? RangeFrom(station, craft) : double.NaN;
                Add(result, craft, range, fixes.ListsUnplacedByCareerRules, gated, trackedLimit, dsnRange, fovMaxDeg);
            }
            Craft.Clear();

            // Sort: usable targets first (they are the pickable list), nearest first (range
            // NaN last, name as the stable tiebreak). "ok" is the one usable eligibility;
            // every other view sorts after.
            result.Sort((a, b) =>
            {
                bool aOk = a.Eligibility == "ok";
                bool bOk = b.Eligibility == "ok";
                if (aOk != bOk) return aOk ? -1 : 1;
                bool aNaN = double.IsNaN(a.RangeM);
                bool bNaN = double.IsNaN(b.RangeM);
                if (aNaN != bNaN) return aNaN ? 1 : -1;
                // Two NaN ranges compare equal, so the ordinal name decides; two unplaced craft
                // "Beta" and "Alpha" sort Alpha, then Beta.
                int byRange = aNaN ? 0 : a.RangeM.CompareTo(b.RangeM);
                return byRange != 0 ? byRange : string.CompareOrdinal(a.VesselName, b.VesselName);
            });
            return result;
        }

        /// <summary>
        /// The vantage's range to one fix: NaN when the craft has no known world position.
        /// </summary>
        public static double RangeTo(CommandCameraSite site, uint persistentId, double ut)
        {
            Vector3d station;
            // Persistent id 0 means no subject and gives NaN without a lookup.
            if (site == null || persistentId == 0 || !TryStation(site, ut, out station)) return double.NaN;
            return RangeFrom(station, FixSources.For(site).Find(persistentId, ut));
        }

        /// <summary>
        /// Whether the subject can be aimed at: an unknown, unpositioned, stale, refused or
        /// too uncertain subject is named; everything else is ok.
        /// </summary>
        public static AimResult AimSubject(
            string siteKey, CommandCameraSite site, uint persistentId,
            bool vesselAim, bool allowUncertain, double marginM, double fovMaxDeg)
        {
            IFixSource fixes = FixSources.ForKey(siteKey);
            // An unknown id is answered before the vessel-aim check, so UnknownCraft wins even
            // without vessel aim.
            if (!fixes.Knows(persistentId)) return AimResult.UnknownCraft;
            // Without vessel aim the fix is not inspected here.
            if (!vesselAim || fixes.ListsUnplacedByCareerRules) return AimResult.Ok;

            // Aim checks use the live UT, not a frame or step instant.
            double ut = Planetarium.GetUniversalTime();
            CraftFix craft = fixes.Find(persistentId, ut);
            switch (craft.State)
            {
                // Only the refusal code "stale" maps to Stale; every other refusal is Refused.
                case CraftFixState.Refused: return craft.RefusalCode == "stale" ? AimResult.Stale : AimResult.Refused;
                case CraftFixState.Listed: return AimResult.NotPositioned;
            }

            // The uncertainty pre-refusal needs the station.
            Vector3d station;
            // With allowUncertain set, no site, or an unplaceable station, the uncertainty check
            // is skipped and the subject is Ok.
            if (!allowUncertain && site != null && TryStation(site, ut, out station)
                && TooUncertain(craft, RangeFrom(station, craft), marginM, fovMaxDeg))
                return AimResult.TooUncertain;
            return AimResult.Ok;
        }

        /// <summary>
        /// The predictive pre-refusal over the fix (Kinematics.TooUncertain):
        /// an unpositioned fix is never too uncertain.
        /// </summary>
        private static bool TooUncertain(CraftFix craft, double range, double marginM, double fovMaxDeg)
        {
            // A fix with a NaN radius is given a radius of 2.0 for the uncertainty test.
            return craft.Positioned && Kinematics.TooUncertain(
                craft.UncertaintyM, double.IsNaN(craft.RadiusM) ? 2.0 : craft.RadiusM, marginM, range, fovMaxDeg);
        }

        /// <summary>NaN when the craft has no known world position.</summary>
        private static double RangeFrom(Vector3d station, CraftFix craft)
        {
            if (!craft.Positioned) return double.NaN;
            return (craft.World - new DVec3(station.x, station.y, station.z)).Magnitude;
        }

        // ---- internals -------------------------------------------------------

        /// <summary>Scratch list, rebuilt per call.</summary>
        private static readonly List<CraftFix> Craft = new List<CraftFix>();

        /// <summary>One fix -> one row, or none for a craft not yet discovered.</summary>
        private static void Add(
            List<CommandTargetView> into, CraftFix craft, double range,
            bool truthListing, bool gated, int trackedLimit, double maxRange, double fovMaxDeg)
        {
            // A null discovery level counts as Owned, so the craft is a pre-target.
            DiscoveryLevels level = craft.Discovery ?? DiscoveryLevels.Owned;
            // Only a level exactly equal to Owned is pre-target; any other combination goes
            // through the Presence and StateVectors checks.
            bool pretarget = level == DiscoveryLevels.Owned;
            // Not-yet-encountered craft are omitted, NOT refusals: a stock tracking
            // station lists the entire simulation, far debris included.
            if (!pretarget && (level & DiscoveryLevels.Presence) == DiscoveryLevels.None) return;

            bool observed = !pretarget;
            // An observed craft can be a target only once its state vectors are known.
            bool canBeTarget = pretarget || (level & DiscoveryLevels.StateVectors) != DiscoveryLevels.None;
            string eligibility = CommandCameraMath.Eligibility(
                gated, canBeTarget, observed, trackedLimit, range, maxRange);

            // The scope sentence, from the model's own state.
            string scope = CommandCameraMath.TargetEligibility(
                craft.State, craft.RefusalCode, truthListing, eligibility,
                TooUncertain(craft, range, 0.0, fovMaxDeg));
            // A null scope drops the row instead of listing it.
            if (scope == null) return;

            // Refusal code and text are set only on refused rows, where the craft's own refusal
            // text replaces the generic eligibility text.
            into.Add(new CommandTargetView
            {
                PersistentId = craft.PersistentId,
                VesselName = craft.Name ?? "",
                VesselType = craft.Kind ?? "",
                RangeM = range,
                Eligibility = scope,
                EligibilityText = scope == "refused" && !string.IsNullOrEmpty(craft.RefusalText)
                    ? craft.RefusalText : CommandCameraMath.EligibilityText(scope),
                RefusalCode = scope == "refused" ? craft.RefusalCode : null,
                RefusalText = scope == "refused" ? craft.RefusalText : null,
            });
        }

        /// <summary>
        /// The vantage's world position at ut; false when it cannot be placed.
        /// </summary>
        private static bool TryStation(CommandCameraSite site, double ut, out Vector3d world)
        {
            // Assigned first so the out value is defined on every false return.
            world = default(Vector3d);
            // A flight vantage measures from the (possibly moving) vessel itself, not a
            // surface point.
            if (site.HasVantage)
            {
                string reason;
                return site.TryVantagePosition(ut, out world, out reason);
            }
            // A surface site without a body cannot be placed.
            if (site.Body == null) return false;
            world = site.Body.GetWorldSurfacePosition(site.Latitude, site.Longitude, site.Altitude);
            return true;
        }
    }
}
