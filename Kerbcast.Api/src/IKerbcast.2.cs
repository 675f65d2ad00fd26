/*
 * Defines the plugin's public entry surface. IKerbcast exposes a camera service, a command
 * service, and the sidecar's liveness, bind address, port and loopback flag. ICameras works on
 * cameras by flight id and on vessels by either a uint persistent id or a Guid. ICommand gates its
 * actions on a lock keyed by an owner string: TakeLock reports a LockResult, SetAim reports an
 * AimResult, and AttachWorldModel hands back a publisher.
 */
using System;
using System.Collections.Generic;

namespace Kerbcast.Api
{
    public interface IKerbcast
    {
        ICameras Cameras { get; }
        ICommand Command { get; }
        bool SidecarAlive { get; }
        string BindAddress { get; }
        int Port { get; }
        bool BindIsLoopback { get; }
    }

    public interface ICameras
    {
        IReadOnlyList<CameraView> CamerasFor(uint vesselPersistentId);
        /// <summary>
        /// TryVessel and TryPersistentId convert between the two vessel identifiers these overloads
        /// accept.
        /// </summary>
        IReadOnlyList<CameraView> CamerasFor(Guid vesselId);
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

    public interface ICommand
    {
        LockResult TakeLock(string owner, LockOptions options,
            string silentText = null);

        void ReleaseLock(string owner);
        void Reserve(string owner, string ownerAssembly);
        void ClearReservation(string owner);

        bool SetLightSpeed(string owner, double? metresPerSecond);

        AimResult SetAim(uint flightId, Aim aim, string owner);
        IReadOnlyList<CommandFeed> Feeds();
        IReadOnlyList<CommandTarget> Targets(uint flightId);
        IWorldModelPublisher AttachWorldModel(string owner);
    }

    public enum AimKind
    {
        Vessel = 0,
        Orbit,
        Surface,
        PositionAt,
        Direction,
    }

    /// <summary>
    /// Unknown is 0, so a default AimResult never reads as Ok.
    /// </summary>
    public enum AimResult
    {
        Unknown = 0,
        Ok,
        NotLockHolder,
        NotCommandFeed,
        UnknownCraft,
        NotPositioned,
        Refused,
        Stale,
        TooUncertain,
        UnknownBody,
        BadNumber,
        NotRunning,
    }
}
