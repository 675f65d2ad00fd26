/*
 * Declares the action to take on a sidecar and the verdict after it crashes: the attempt against
 * the limit, the restart delay, and whether restarting gave up.
 */
namespace Kerbcast
{
    public enum SidecarAction
    {
        None = 0,
        Spawn = 1,
        Kill = 2,
    }

    public struct SidecarCrashVerdict
    {
        public bool GaveUp;
        public int Attempt;
        public int MaxAttempts;
        public double RestartDelaySeconds;
    }
}
