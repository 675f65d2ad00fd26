namespace Kerbcast.Api
{
    /// <summary>
    /// A camera feed a command may name: its id, its site, and the vantage
    /// that carries it.
    /// </summary>
    public sealed class CommandFeed
    {
        /// <summary>What a command names.</summary>
        public uint FlightId { get; set; }

        /// <summary>What Kerbcast calls it in its own surfaces.</summary>
        public string DisplayName { get; set; }

        /// <summary>The site's key.</summary>
        public string SiteKey { get; set; }

        /// <summary>What kind of site this is.</summary>
        public SiteKind SiteKind { get; set; }

        /// <summary>The persistentId of the vessel carrying the feed's vantage.</summary>
        public uint VantagePersistentId { get; set; }

        /// <summary>The scope the feed is bound to.</summary>
        public string Scope { get; set; }

        /// <summary>The subject, named by persistentId.</summary>
        public uint SubjectPersistentId { get; set; }

        /// <summary>Whether this feed was created by the call that returned it.</summary>
        public bool Created { get; set; }

        /// <summary>Whether the feed is a network camera over several vantages.</summary>
        public bool Network { get; set; }

        /// <summary>Whether the feed is a network saved with the game.</summary>
        public bool Saved { get; set; }

        /// <summary>Whether the feed, with no aim set, follows the active vessel.</summary>
        public bool FollowsActiveVessel { get; set; }
    }
}
