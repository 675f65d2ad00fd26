namespace Kerbcast
{
    // A CommNet station node as the station list and the API report it: where it stands (the
    // standing height as Altitude) and whether the game's rules let a camera use it.
    internal sealed class GroundStation
    {
        public string NodeName;
        public string DisplayName;
        public string Body;
        public int BodyIndex;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public bool Enabled;

        // Why the station is off; null while it is enabled.
        public string DisabledReason;
    }
}
