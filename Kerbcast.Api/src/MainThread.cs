using System;
using System.Threading;

namespace Kerbcast.Api
{
    /// <summary>
    /// The contract's main-thread rule: a call made from any other thread
    /// throws rather than racing.
    /// </summary>
    internal sealed class MainThread
    {
        /// <summary>
        /// Captured once in the constructor; the instance must be built on the thread that will
        /// call.
        /// </summary>
        private readonly int threadId;

        /// <summary>Constructed on the main thread, so the thread that built the service is the one that may use it.</summary>
        public MainThread()
        {
            threadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Compares managed thread ids, so a thread pool thread is never taken for the main thread.
        /// </summary>
        public bool IsCurrent => Thread.CurrentThread.ManagedThreadId == threadId;

        /// <summary>Throws when called off the main thread.</summary>
        public void Check(string member)
        {
            if (!IsCurrent) {
                throw new InvalidOperationException("Kerbcast.Api: " + member +
                    " must be called on the main thread");
            }
        }

        /// <summary>The throw for a member this version does not support, so every such member says it the same way.</summary>
        public static NotSupportedException NotYet(string member)
        {
            // Returned rather than thrown, so the caller writes "throw MainThread.NotYet(...)".
            return new NotSupportedException("Kerbcast.Api: " + member +
                " is not supported by this Kerbcast; check KerbcastApi.Supports first");
        }
    }
}
