/*
 * Declares a flat record of flags and measurements for one vantage, and an enum of the states a
 * vantage can be in.
 */
using HVC;
namespace Kerbcast
{
    struct VantageInput
    {
        public bool Resolved;
        public bool Disabled;
        public bool Gone;
        public bool IsSubject;
        public bool Placed;
        public bool HasSubject;
        public CraftFixState Fix;
        public bool TooFar;
        public bool BelowHorizon;
        public bool Occluded;
        /// <summary>
        /// In a default record Occluder is null, and nothing here ties it to the Occluded flag.
        /// </summary>
        public string Occluder;
        public OpticsSite Optics;
        public double RangeM;
    }

    /// <summary>
    /// Ok is declared first, so a default VantageState reads as Ok.
    /// </summary>
    enum VantageState
    {
        Ok, Unresolved, Disabled, Gone, IsSubject, NoSubject, Unknown,
        TooFar, BelowHorizon, Occluded, Unplaced, Pending,
    }
}
