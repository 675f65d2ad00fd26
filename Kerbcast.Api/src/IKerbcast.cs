using System;
using System.Collections.Generic;

namespace Kerbcast.Api
{
    /// <summary>The public shape of Kerbcast's interface for other mods.</summary>
    public interface IKerbcast
    {
        /// <summary>The camera interface; see <see cref="ICameras"/>.</summary>
        ICameras Cameras { get; }

        /// <summary>The command interface: the lock, aims, optics, network cameras and the world model.</summary>
        ICommand Command { get; }
        bool SidecarAlive { get; }
        /// <summary>Where a <b>joining</b> client connects.</summary>
        string BindAddress { get; }
        int Port { get; }
        /// <summary>Whether the sidecar is listening on loopback rather than the LAN.</summary>
        bool BindIsLoopback { get; }
    }

    /// <summary>The cameras on a vessel, and control over them.</summary>
    public interface ICameras
    {
        /// <summary>
        /// The two overloads name the same vessel by persistent id or by Guid; TryVessel and
        /// TryPersistentId convert between them.
        /// </summary>
        IReadOnlyList<CameraView> CamerasFor(uint vesselPersistentId);
        IReadOnlyList<CameraView> CamerasFor(Guid vesselId);
        /// <summary>
        /// A flightId identifies one camera, and every per-camera call below is keyed by it.
        /// </summary>
        CameraView View(uint flightId);
        bool SetFov(uint flightId, double fov);
        bool SetPan(uint flightId, double yaw, double pitch);
        bool AimAt(uint flightId, Vec3d target);
        bool SetTrackMode(uint flightId, TrackMode mode);
        TrackMode GetTrackMode(uint flightId);
        bool TryVessel(uint persistentId, out Guid vesselId);
        bool TryPersistentId(Guid vesselId, out uint persistentId);
        ThrottleSettings Throttle { get; }
    }

    /// <summary>The command lock and everything that is driven under it.</summary>
    public interface ICommand
    {
        /// <summary>
        /// The same owner calling again gets Renewed, not Taken. With WorldModelRequired the lock
        /// is tied to the world model.
        /// </summary>
        LockResult TakeLock(string owner, LockOptions options, string silentText = null);
        void ReleaseLock(string owner);
        void Reserve(string owner, string ownerAssembly);
        void ClearReservation(string owner);
        bool SetLightSpeed(string owner, double? metresPerSecond);
        AimResult SetAim(uint flightId, Aim aim, string owner);
        IReadOnlyList<CommandFeed> Feeds();
        OpticsResult SetOptics(uint flightId, OpticsSettings optics, string owner);
        NetworkResult CreateNetworkCamera(IReadOnlyList<NetworkVantage> vantages, string name, Aim aim, NetworkOptions options, string owner, out uint flightId);
        NetworkResult SetNetworkVantages(uint flightId, IReadOnlyList<NetworkVantage> vantages, NetworkOptions options, string owner);
        NetworkResult DestroyNetworkCamera(uint flightId, string owner);
        IReadOnlyList<NetworkVantageStatus> NetworkStatus(uint flightId);
        IReadOnlyList<GroundStationInfo> GroundStations();
        LineOfSightResult LineOfSight(NetworkVantage vantage, double ut, int bodyIndex, Vec3d position, double radiusM = double.NaN);
        VantageResolution VantageResolution(NetworkVantage vantage);
        IReadOnlyList<CommandTarget> Targets(uint flightId);
        /// <summary>
        /// Returns the publisher through which world model snapshots are published under the
        /// command lock.
        /// </summary>
        IWorldModelPublisher AttachWorldModel(string owner);
    }

    /// <summary>
    /// Publishes world model snapshots: <see cref="Begin"/> makes a builder, and
    /// <see cref="Publish"/> or <see cref="Abandon"/> ends it.
    /// </summary>
    public interface IWorldModelPublisher : IDisposable
    {
        /// <summary>
        /// Each builder returned here ends in exactly one Publish or Abandon.
        /// </summary>
        WorldModelBuilder Begin(long sequence, long epoch, double knowledgeUt);
        PublishResult Publish(WorldModelBuilder builder, out string error);
        void Abandon(WorldModelBuilder builder);
        void Detach(bool returnToTruth);
        long LastAcceptedSequence { get; }
        bool Attached { get; }
    }

    /// <summary>The API's minor version.</summary>
    internal static class ApiVersion
    {
        internal const int Minor = 5;
    }
}
