using System;

namespace Kerbcast.Api
{
    /// <summary>
    /// One moment in a craft's continuity, reckoned at <see cref="Ut"/> (the
    /// flight clock's).
    /// </summary>
    public sealed class IdentityEvent
    {
        /// <summary>
        /// The other side's ids default to 0 and an empty Guid for a change that involves one craft
        /// only.
        /// </summary>
        public IdentityEvent(IdentityChange change, double ut, uint persistentId,
            Guid vesselId, uint otherPersistentId = 0, Guid otherVesselId = default(Guid))
        {
            Change = change;
            Ut = ut;
            PersistentId = persistentId;
            VesselId = vesselId;
            OtherPersistentId = otherPersistentId;
            OtherVesselId = otherVesselId;
        }

        /// <summary>What happened.</summary>
        public IdentityChange Change { get; }

        /// <summary>The flight clock at which it happened.</summary>
        public double Ut { get; }

        /// <summary>The craft, as it was known immediately before the change.</summary>
        public uint PersistentId { get; }

        /// <summary>Its vessel.</summary>
        public Guid VesselId { get; }

        /// <summary>The other craft involved in the change, or 0 when there is none.</summary>
        public uint OtherPersistentId { get; }

        /// <summary>The other side's vessel.</summary>
        public Guid OtherVesselId { get; }

        /// <summary>
        /// A zero OtherPersistentId chooses the one-craft form, for example "Change 42 at 1000";
        /// otherwise "Change 42 / 7 at 1000".
        /// </summary>
        public override string ToString()
        {
            return OtherPersistentId == 0
                ? string.Format("{0} {1} at {2}", Change, PersistentId, Ut)
                : string.Format("{0} {1} / {2} at {3}", Change, PersistentId,
                    OtherPersistentId, Ut);
        }
    }
}
