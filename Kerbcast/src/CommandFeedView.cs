using Kerbcast.Api;

namespace Kerbcast
{
    /// <summary>
    /// Snapshot of a command feed: whether it was created, its site and vantage, the current aim,
    /// the subject and range, the tracking level, and whether the subject fits the framing margin.
    /// </summary>
    public sealed class CommandFeedView
    {
        public uint        FlightId;
        public bool        Created;
        public string      DisplayName;
        public string      StationNodeName;
        /// <summary>
        /// Kept for existing readers; new code reads SiteKey and SiteKind, which together replace
        /// this single id.
        /// </summary>
        [System.Obsolete("Use SiteKey and SiteKind")] public string  StationId;
        public string      SiteKey;
        public SiteKind    SiteKind;
        public uint        VantagePersistentId;
        public CommandAim  Aim;
        public uint        SubjectPersistentId;
        public double      RangeM;
        public int         TrackingLevel;
        /// <summary>
        /// False when the subject, with FramingMarginM around it, does not fit the frame.
        /// </summary>
        public bool        FramingFits;
    }
}
