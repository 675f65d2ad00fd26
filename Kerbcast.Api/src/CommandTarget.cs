namespace Kerbcast.Api
{
    /// <summary>
    /// One craft offered as a command target, with whether a command may be
    /// sent to it and, when it may not, why.
    /// </summary>
    public sealed class CommandTarget
    {
        /// <summary>The craft's persistentId.</summary>
        public uint PersistentId { get; set; }

        /// <summary>Its name.</summary>
        public string Name { get; set; }

        /// <summary>What kind of craft it is, or null.</summary>
        public string Kind { get; set; }

        /// <summary>Its distance from the given vantage, in metres.</summary>
        public double RangeM { get; set; }

        /// <summary>Whether a command may be sent to it, and the same in words.</summary>
        public string Eligibility { get; set; }

        /// <summary>
        /// The eligibility in words, beside the Eligibility value above.
        /// </summary>
        public string EligibilityText { get; set; }

        /// <summary>Why it is refused, as a code and in words.</summary>
        public string RefusalCode { get; set; }

        /// <summary>
        /// Meaningful only when the craft is refused.
        /// </summary>
        public string RefusalText { get; set; }

        /// <summary>When this judgement and the range were taken, on the flight clock.</summary>
        public double Ut { get; set; }
    }
}
