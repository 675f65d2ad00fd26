using System;


namespace Kerbcast
{
    /// <summary>
    /// The binding's arbitration, stated once.
    /// <para>
    /// Three decisions kept together: which anchors are the received peer's ("peer:"), whether an
    /// anchor is transmitted as observed, and whether its pose is withheld.
    /// </para>
    /// </summary>
    internal static class AnchorRules
    {
        /// <summary>
        /// Whether an anchor is transmitted as observed. A kinematic anchor never is.
        /// </summary>
        public static bool Observed(
            string owner, bool lockHeld, AnchorPolicy policy, AnchorKind kind)
        {
            if (kind == AnchorKind.Kinematic)
            {
                return false;
            }
            return Observed(owner, lockHeld, policy);
        }

        /// <summary>
        /// Whether an anchor's pose is withheld: a kinematic anchor whose owner the rules would
        /// otherwise treat as observed.
        /// </summary>
        public static bool PoseWithheld(
            string owner, bool lockHeld, AnchorPolicy policy, AnchorKind kind)
        {
            // Only kinematic anchors can be withheld, which is exactly the case where Observed
            // returns false for them.
            return kind == AnchorKind.Kinematic
                && Observed(owner, lockHeld, policy);
        }

        /// <summary>
        /// Whether an anchor places its body at the instant the light left it rather than wherever
        /// the body has gone since. A surface anchor does not: it moves with the ground the frame
        /// draws.
        /// </summary>
        public static bool PlacedAtLightInstant(AnchorMotion motion)
        {
            return motion != AnchorMotion.Surface;
        }

        /// <summary>
        /// "kerbcast" is always observed. A "peer:" owner is observed only under a held lock with
        /// the ObservedOnly policy. A null or other owner never is.
        /// </summary>
        public static bool Observed(string owner, bool lockHeld, AnchorPolicy policy)
        {
            if (string.Equals(owner, "kerbcast", StringComparison.Ordinal))
            {
                return true;
            }
            return owner != null
                && owner.StartsWith("peer:", StringComparison.Ordinal)
                && lockHeld
                && policy == AnchorPolicy.ObservedOnly;
        }
    }
}
