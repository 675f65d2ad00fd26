using System.Reflection;

namespace Kerbcast
{
    // The save's own settings, under Difficulty Settings, Kerbcast. The game saves and loads the
    // fields with the save.
    public sealed class KerbcastGameParameters : GameParameters.CustomParameterNode
    {
        public override string Title => "Kerbcast";
        public override string Section => "Kerbcast";
        public override string DisplaySection => "Kerbcast";
        public override int SectionOrder => 1;
        public override GameParameters.GameMode GameMode => GameParameters.GameMode.ANY;
        public override bool HasPresets => false;

        [GameParameters.CustomParameterUI("Throttle the main screen",
            toolTip = "Shrink the game's own view to a sliver while a feed is shown")]
        public bool ThrottleMainScreen = false;

        [GameParameters.CustomParameterUI("Command camera tracking rules",
            toolTip = "In career, the tracking station's level limits what command cameras can follow")]
        public bool CommandCameraTrackingRules = true;

        [GameParameters.CustomParameterUI("Detailed ground at stations",
            toolTip = "Ground stations see the terrain around them at full detail")]
        public bool StationDetailedGround = KerbcastSettings.SeedStationDetailedGround;

        [GameParameters.CustomParameterUI("Release command lock",
            toolTip = "Clear the mod that reserved the command lock for every scene")]
        public bool ReleaseCommandLock = false;

        // The dialog asks this of every field while it is shown, so a switch turned on is seen
        // here: the reservation is cleared and the switch is off again.
        public override bool Interactible(MemberInfo member, GameParameters parameters)
        {
            if (member.Name == nameof(ReleaseCommandLock) && ReleaseCommandLock)
            {
                ReleaseCommandLock = false;
                LockReservationStore.Reservation.ClearForPlayer();
            }
            return true;
        }
    }
}
