/*
 * Defines the world model publisher that ICommand.AttachWorldModel returns. Begin opens a builder
 * for a sequence, epoch and knowledge time. Publish submits that builder and returns a
 * PublishResult with error text, while Abandon drops it instead. Detach and Dispose end the
 * attachment.
 */
using System;

namespace Kerbcast.Api
{
    public interface IWorldModelPublisher : IDisposable
    {
        WorldModelBuilder Begin(long sequence, long epoch,
            double knowledgeUt);

        PublishResult Publish(WorldModelBuilder builder, out string error);
        void Abandon(WorldModelBuilder builder);
        void Detach(bool returnToTruth);
        long LastAcceptedSequence { get; }
        bool Attached { get; }
    }

    public enum KinematicsKind
    {
        None = 0,
        Conic,
        StateVector,
        Surface,
    }

    /// <summary>
    /// As with the other result enums, the default value is Unknown rather than Accepted.
    /// </summary>
    public enum PublishResult
    {
        Unknown = 0,
        Accepted,
        NotLockHolder,
        SceneChanged,
        OutOfOrder,
        OlderEpoch,
        Invalid,
        NotRunning,
    }
}
