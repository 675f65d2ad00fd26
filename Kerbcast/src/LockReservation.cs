using System;
using Kerbcast.Api;

namespace Kerbcast
{
    // The command lock booked by a tenant, known without a running mission.
    internal sealed class LockReservation
    {
        // Null when unreserved.
        public string Owner { get; private set; }
        // The name of the assembly `Owner` belongs to, so the reservation can
        // be lapsed once that assembly is gone.
        public string Assembly { get; private set; }
        public bool Held => Owner != null;
        // The line the owner announced for the lock.
        public string SilentText { get; private set; }

        // Invoked when the reservation is taken or relinquished.
        public Action Changed { get; set; }

        public void Reserve(string owner, string ownerAssembly)
        {
            // Runs before any field changes, so a throw leaves the reservation as it was.
            ReservedAssemblies.Check(owner, ownerAssembly, Owner);
            // A different owner must not inherit the previous message.
            if (!Holds(owner)) SilentText = null;
            Owner = owner;
            Assembly = ownerAssembly;
            // Fires even when the same owner re-reserves with nothing changed.
            Changed?.Invoke();
        }

        // Only the holding tenant clears its reservation.
        public void Clear(string owner)
        {
            // Another owner, or a null one, is ignored without notification.
            if (!Holds(owner)) return;
            Owner = null;
            Assembly = null;
            SilentText = null;
            Changed?.Invoke();
        }

        // Clears whoever holds the reservation.
        public void ClearForPlayer()
        {
            if (!Held) return;
            Owner = null; Assembly = null; SilentText = null; Changed?.Invoke();
        }

        // Drops the reservation unless its assembly is named, not reserved and
        // still loaded.
        public bool LapseUnless(Func<string, bool> assemblyLoaded)
        {
            if (!Held) return false;
            // An empty assembly, as Load leaves when given none, lapses at the next check without
            // calling assemblyLoaded.
            if (!string.IsNullOrEmpty(Assembly) && !ReservedAssemblies.IsReserved(Assembly)
                && assemblyLoaded(Assembly)) return false;
            Owner = null;
            Assembly = null;
            SilentText = null;
            Changed?.Invoke();
            return true;
        }

        private bool Holds(string owner) => owner != null
            && string.Equals(Owner, owner, StringComparison.Ordinal);

        public void NoteSilentText(string owner, string silentText)
        {
            // No notification when the text is unchanged.
            if (!Holds(owner) || string.Equals(SilentText, silentText, StringComparison.Ordinal)) return;
            SilentText = silentText;
            Changed?.Invoke();
        }

        // Restore across a reload. No change notification.
        public void Load(string owner, string ownerAssembly, string silentText)
        {
            // An empty owner loads as unreserved.
            Owner = string.IsNullOrEmpty(owner) ? null : owner;
            // A reservation with no owner has no assembly either.
            Assembly = Owner == null ? null : ownerAssembly;
            SilentText = Owner == null || string.IsNullOrEmpty(silentText) ? null : silentText;
        }
    }

    // How long the holder may stay silent before the reservation is presumed
    // withdrawn.
    internal sealed class ReservationWatch
    {
        public const float LapseSeconds = 30f;

        private string _owner;
        private bool _started;
        private bool _lapsed;
        // When the watched silence began.
        private float _from;
        // The lock's call count when watching began.
        private int _calls;

        public void Watch(string owner, CommandLock commandLock)
        {
            _owner = owner;
            _started = false;
            _lapsed = false;
            // Snapshot of the call count; any later heartbeat counts as the holder answering.
            _calls = commandLock.Calls;
        }

        // Starts the silence clock once.
        public void Start(float realNow)
        {
            // Does nothing before Watch, and a second Start keeps the first time.
            if (_owner == null || _started) return;
            _started = true;
            _from = realNow;
        }

        // Returns the owner on the first false-to-true transition only.
        public string Lapse(CommandLock commandLock, float realNow)
        {
            if (_owner == null || !_started || _lapsed) return null;
            // An answer ends the watch; later calls return null until Watch is called again.
            if (Answered(commandLock)) { _owner = null; return null; }
            // Started at 100, this returns null at 129.9 and the owner at 130.
            if (realNow - _from < LapseSeconds) return null;
            _lapsed = true;
            return _owner;
        }

        public bool Lapsed(CommandLock commandLock)
        {
            if (!_lapsed) return false;
            // The holder came back, or a different holder took the lock.
            if (!Answered(commandLock)) return true;
            _lapsed = false;
            _owner = null;
            return false;
        }

        /// <summary>
        /// Answered when the owner no longer holds the lock, has called since Watch, or the world
        /// model was heard within 30 s.
        /// </summary>
        private bool Answered(CommandLock commandLock)
            => !commandLock.Holds(_owner) || commandLock.Calls != _calls
               || commandLock.WorldModelHeardWithin(LapseSeconds);
    }
}
