/*
 * Reads the loaded game's CommNet ground-station switch and its rule on other launch sites into
 * two flags, which start true and keep that default when no game is loaded or a read throws.
 */
using CommNet;
using KSP.UI.Screens;

namespace Kerbcast
{
    internal struct GameStationRules
    {
        public bool ExtraStationsOn;
        public bool OtherLaunchSites;

        public static GameStationRules Now()
        {
            var rules = new GameStationRules
            {
                ExtraStationsOn = true,
                OtherLaunchSites = true,
            };

            var gameParameters = HighLogic.CurrentGame?.Parameters;
            if (gameParameters == null)
            {
                return rules;
            }

            try
            {
                // Reads run in order, so if the launch-site read throws, the ground-station flag
                // still keeps its loaded value.
                rules.ExtraStationsOn = gameParameters.CustomParams<CommNetParams>().enableGroundStations;
                rules.OtherLaunchSites = gameParameters.Difficulty.AllowOtherLaunchSites;
            }
            catch (System.Exception)
            {
            }

            return rules;
        }
    }
}
