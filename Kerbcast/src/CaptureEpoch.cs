namespace Kerbcast
{
    /// A counter every camera of one session reads, so a grant can remember which
    /// session issued it.
    public sealed class CaptureEpoch
    {
        /// The game-wide counter.
        public static readonly CaptureEpoch Game = new CaptureEpoch();

        /// <summary>
        /// Starts at zero; each Bump gives readers of this instance a new value.
        /// </summary>
        public uint Value { get; private set; }

        public void Bump()
        {
            Value++;
        }
    }
}
