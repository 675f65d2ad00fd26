using System;
using Kerbcast.Api;

namespace Kerbcast
{
    // Whoever may command the camera. Takeable repeatedly by one owner; a
    // different owner gets HeldByOther.
    internal sealed class CommandLock
    {
        public const float TimeoutSeconds = 5f;

        private readonly WorldModelStore _store;
        private readonly Action<string> _log;
        /// <summary>
        /// Zero until the first heartbeat.
        /// </summary>
        private float _lastCall;

        public CommandLock(WorldModelStore store, Action<string> log)
        {
            _store = store;
            _log = log;
        }

        // Null when free.
        public string Owner { get; private set; }
        public bool Held => Owner != null;
        public LockOptions Options { get; private set; }
        public string SilentText { get; private set; }
        // The owner's transmission speed in m/s, or null for the default.
        public double? LightSpeed { get; private set; }

        public static string LostLine(string owner, LockLossReason reason) =>
            $"[Kerbcast][CMDCAM] command lock lost: {owner} (reason {reason})";

        public bool Holds(string owner) => owner != null
            && string.Equals(Owner, owner, StringComparison.Ordinal);

        /// <summary>
        /// Strictly more than 5 s: a last call at 10.0 times out at 15.01, not at 15.0, and only if
        /// the world model has also been quiet for 5 s.
        /// </summary>
        public bool TimedOut(float realNow) => Held
            && realNow - _lastCall > TimeoutSeconds
            // Recent world-model traffic also counts as the owner being present.
            && !_store.HeardWithin(TimeoutSeconds);
        /// <summary>
        /// Calls is what ReservationWatch compares to tell that the owner spoke again.
        /// </summary>
        public void Heartbeat(float realNow) { _lastCall = realNow; Calls++; }

        // How many heartbeats the lock has seen.
        public int Calls { get; private set; }
        /// <summary>
        /// Resets the timeout clock without counting a call, so a watched reservation does not read
        /// this as the owner answering.
        /// </summary>
        public void RestartSilence(float realNow)
        {
            _lastCall = realNow;
        }
        // True when the world model was heard within the last `seconds`.
        public bool WorldModelHeardWithin(double seconds) => _store.HeardWithin(seconds);

        // Take, or re-take for the same owner.
        public LockResult Take(string owner, LockOptions options, string silentText, float realNow)
        {
            // All checks run before any state changes, so a throw leaves the lock as it was.
            if (string.IsNullOrEmpty(owner)) throw new ArgumentException("an owner is required", nameof(owner));
            ReservedAssemblies.CheckText(owner, nameof(owner));
            ReservedAssemblies.CheckText(silentText, nameof(silentText));
            // A refused owner does not refresh the holder's heartbeat.
            if (Held && !Holds(owner)) return LockResult.HeldByOther;

            bool wasHeld = Held;
            // Read before Options is overwritten below.
            bool hadWorldModel = (Options & LockOptions.WorldModelRequired) != 0;
            Owner = owner;
            Options = options;
            SilentText = silentText;
            Heartbeat(realNow);
            if (!wasHeld)
            {
                // A fresh take ends any earlier tenure before Require below runs.
                _store.EndTenure();
                _log?.Invoke("[Kerbcast][CMDCAM] command lock taken: " + owner
                    + ((options & LockOptions.WorldModelRequired) != 0 ? " (world model required)" : ""));
            }
            // Re-takes keep the existing tenure.
            if ((options & LockOptions.WorldModelRequired) != 0 && (!wasHeld || !hadWorldModel)) _store.Require();
            return wasHeld ? LockResult.Renewed : LockResult.Taken;
        }

        public bool Release(string owner)
        {
            if (!Held || !Holds(owner)) return false;
            _log?.Invoke("[Kerbcast][CMDCAM] command lock released: " + owner);
            // Clear also drops LightSpeed and ends the tenure; Calls is not reset.
            Clear();
            return true;
        }

        // Unconditional.
        public void Clear()
        {
            Owner = null;
            Options = LockOptions.None;
            SilentText = null;
            LightSpeed = null;
            _store.EndTenure();
        }

        // Null restores the default. Returns false when the lock is not held
        // by this owner.
        public bool SetLightSpeed(string owner, double? metresPerSecond, float realNow)
        {
            if (metresPerSecond.HasValue)
            {
                // Checked before ownership, so a bad speed throws even for a caller that does not
                // hold the lock; zero is rejected.
                if (!Vec3d.Finite(metresPerSecond.Value) || metresPerSecond.Value <= 0)
                    throw new ArgumentOutOfRangeException(nameof(metresPerSecond),
                        metresPerSecond, "must be finite and positive, or null");
            }
            if (!Holds(owner)) return false;
            Heartbeat(realNow); // the owner is present
            LightSpeed = metresPerSecond;
            return true;
        }
    }
}
