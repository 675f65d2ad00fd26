namespace Kerbcast.Api
{
    /// <summary>
    /// What Kerbcast reports losing, so a subscriber learns why rather than
    /// polling for it.
    /// </summary>
    public sealed class LockLostEvent
    {
        /// <summary>
        /// Owner is kept exactly as given, so a subscriber can compare it ordinally with the name
        /// it reserved under.
        /// </summary>
        public LockLostEvent(string owner, LockLossReason reason)
        {
            Owner = owner;
            Reason = reason;
        }

        /// <summary>Who held it, exactly as the reservation named it.</summary>
        public string Owner { get; }

        /// <summary>A <see cref="LockLossReason"/> value.</summary>
        public LockLossReason Reason { get; }

        public override string ToString()
        {
            return string.Format("{0} lost the command lock: {1}", Owner, Reason);
        }
    }
}
