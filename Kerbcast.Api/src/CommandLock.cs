/*
 * Declares the results of taking a command lock, the reasons a lock can be lost, and the
 * LockOptions flags, where WorldModelRequired is bit 1.
 */
using System;

namespace Kerbcast.Api
{
    public enum LockResult
    {
        Unknown = 0,
        Taken,
        Renewed,
        HeldByOther,
        NotRunning,
    }

    public enum LockLossReason
    {
        Unknown = 0,
        SceneEnded,
        ReleasedByPlayer,
    }

    [Flags]
    public enum LockOptions
    {
        None = 0,
        WorldModelRequired = 1,
    }
}
