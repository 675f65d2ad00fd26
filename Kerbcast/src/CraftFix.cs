namespace Kerbcast
{
    // A craft at one instant: whether it is unknown, refused or positioned, and where it is
    // with its radius and the uncertainty of that position.
    internal struct CraftFix
    {
        public CraftFixState State;
        public uint PersistentId;
        public string Name;
        public string Kind;
        public DiscoveryLevels? Discovery;

        public DVec3 World;
        public CelestialBody Body;
        public double RadiusM;
        public double UncertaintyM;

        // Why an advertised craft refused, when it comes back with a reason.
        public string RefusalCode;
        public string RefusalText;
        public bool Live;

        public bool Positioned { get { return State == CraftFixState.Positioned; } }

        public static CraftFix Unknown(uint persistentId)
        {
            // Radius and uncertainty start as NaN, so any arithmetic on an unplaced fix stays NaN.
            // Name and Kind are empty strings rather than null.
            return new CraftFix { State = CraftFixState.Unknown, PersistentId = persistentId, Name = "", Kind = "", RadiusM = double.NaN, UncertaintyM = double.NaN };
        }

        public static CraftFix Refused(uint persistentId, string code, string text)
        {
            // Built from Unknown, so a refusal carries the same empty name and NaN measures. Only
            // the state and the reason differ.
            CraftFix f = Unknown(persistentId);
            f.State = CraftFixState.Refused;
            f.RefusalCode = code;
            f.RefusalText = text;
            return f;
        }
    }
}
