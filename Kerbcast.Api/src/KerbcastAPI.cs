using System;
using System.Threading;

namespace Kerbcast.Api
{
    /// <summary>
    /// The static service point and the one holder of the service reference.
    /// A consumer references Kerbcast.API, calls <see cref="Supports"/>, and
    /// reads <see cref="Instance"/>.
    /// </summary>
    public static class KerbcastApi
    {
        /// <summary>
        /// Read and written only through Volatile and Interlocked, so a thread reading Instance
        /// sees a fully registered service.
        /// </summary>
        private static IKerbcast instance;

        /// <summary>
        /// The currently registered service, or <c>null</c> while none is
        /// registered.
        /// </summary>
        public static IKerbcast Instance => Volatile.Read(ref instance);

        /// <summary>
        /// The version of the contract this assembly compiled against; a
        /// consumer feature-tests with <see cref="Supports"/>.
        /// </summary>
        public static int ApiMinor => 2;

        /// <summary>
        /// Which features the running instance implements.
        /// </summary>
        public static bool Supports(ApiFeature feature) => Volatile.Read(ref supported)(feature);

        /// <summary>Raised for each <see cref="IdentityEvent"/>.</summary>
        public static event Action<IdentityEvent> Identity;

        /// <summary>Raised for each <see cref="LockLostEvent"/>.</summary>
        public static event Action<LockLostEvent> LockLost;

        /// <summary>
        /// The features the v1 manifest names: the conservative answer until a
        /// feature test is injected.
        /// </summary>
        private static bool Shipped(ApiFeature feature)
        {
            // Relies on the range CameraControl..WorldModel being contiguous in ApiFeature; a
            // shipped feature placed outside it would read as unsupported.
            return feature >= ApiFeature.CameraControl && feature <= ApiFeature.WorldModel;
        }

        /// <summary>Registers the service. The last registered instance wins.</summary>
        internal static void Register(IKerbcast kerbcast)
        {
            // Unconditional, so a second registration replaces the first without notice.
            Volatile.Write(ref instance, kerbcast);
        }

        /// <summary>
        /// Compare-exchange on the captured instance, so a newer service that
        /// already re-registered is never cleared by an older one's teardown.
        /// </summary>
        internal static void Unregister(IKerbcast kerbcast)
        {
            // Clears the field only while it still holds this same instance.
            Interlocked.CompareExchange(ref instance, null, kerbcast);
        }

        /// <summary>
        /// Injects the feature test; <c>null</c> restores the conservative
        /// test above.
        /// </summary>
        internal static void OverrideFeatures(Func<ApiFeature, bool> features)
        {
            // Never stores null, so Supports can always invoke the delegate.
            Volatile.Write(ref supported, features ?? Shipped);
        }

        internal static void RaiseIdentity(IdentityEvent change, Action<Exception> onError)
        {
            Raise(Identity, change, onError);
        }

        internal static void RaiseLockLost(LockLostEvent lost, Action<Exception> onError)
        {
            Raise(LockLost, lost, onError);
        }

        private static void Raise<T>(Action<T> handlers, T e, Action<Exception> onError)
            where T : class
        {
            // Nothing is raised for a null event or while there are no subscribers.
            if (e == null || handlers == null) {
                return;
            }
            // One subscriber's failure neither skips the rest nor silences the
            // service.
            foreach (Action<T> handler in handlers.GetInvocationList()) {
                try {
                    handler(e);
                } catch (Exception ex) when (onError != null) {
                    onError(ex);
                }
            }
        }

        /// <summary>
        /// Initialised to the conservative test, so Supports answers before any override.
        /// </summary>
        private static Func<ApiFeature, bool> supported = Shipped;
    }
}
