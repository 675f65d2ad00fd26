using System;

namespace Kerbcast.Api
{
    /// <summary>
    /// What Kerbcast can do, so a consumer can ask without probing with a call and catching an
    /// exception.
    /// </summary>
    public enum ApiFeature
    {
        /// <summary><c>SetFov</c>, <c>SetPan</c>, <c>AimAt</c> and the track mode on <c>ICameras</c>.</summary>
        CameraControl,
        /// <summary><c>ICameras.TryVessel</c> and <c>ICameras.TryPersistentId</c>.</summary>
        CraftIdentity,
        /// <summary>Throttle settings: <c>ICameras.Throttle</c> and <c>ThrottleSettings</c>.</summary>
        Throttle,
        /// <summary>Light-speed transmission delay: <c>ICommand.SetLightSpeed</c>.</summary>
        LightSpeed,
        /// <summary>The command lock and the nameplates it governs: <c>IKerbcast.Command</c> and <c>LockResult</c>.</summary>
        CommandLock,
        /// <summary>
        /// <c>ICommand.SetAim</c>, <c>Aim</c>, <c>AimKind</c> and <c>AimResult</c>, together with
        /// <c>TakeLock</c>, <c>ReleaseLock</c> and <c>Reserve</c> on that interface.
        /// </summary>
        CommandAim,
        /// <summary><c>ICommand.Feeds</c> and <c>CommandFeed</c>: the command sources that are free to drive.</summary>
        CommandFeeds,
        /// <summary>
        /// The shared world model, published under the command lock. <c>ICommand.
        /// AttachWorldModel</c>, <c>IWorldModelPublisher</c>, <c>WorldModelBuilder</c>,
        /// <c>PublishResult</c>, the kinematics kinds, the identity kinds and
        /// <c>LockOptions.WorldModelRequired</c>.
        /// <para>
        /// Additive only. A consumer that does not use this interface sees no behaviour change.
        /// </para>
        /// </summary>
        WorldModel,
        /// <summary>
        /// Optical properties of a lens. <c>ICommand.SetOptics</c>, <c>OpticsSettings</c> and
        /// <c>OpticsResult</c>.
        /// </summary>
        Optics,
        /// <summary>
        /// One lens composed over several vantage points. <c>ICommand.CreateNetworkCamera</c>,
        /// <c>SetNetworkVantages</c>, <c>DestroyNetworkCamera</c>, <c>NetworkStatus</c>,
        /// <c>NetworkOptions</c>, <c>NetworkVantage</c>, <c>NetworkVantageStatus</c> and
        /// <c>NetworkResult</c>.
        /// </summary>
        NetworkCameras,
        /// <summary>
        /// Network sites that are not vessels.
        /// <c>ICommand.GroundStations</c> and <c>GroundStationInfo</c>.
        /// </summary>
        GroundStations,
        /// <summary>
        /// Whether a point on a body is visible from a network vantage.
        /// <c>ICommand.LineOfSight</c> and <c>LineOfSightResult</c>.
        /// </summary>
        LineOfSight,
        /// <summary>
        /// Why a vantage could not stand where it was asked. <c>ICommand.VantageResolution</c>.
        /// </summary>
        VantageResolution,
    }

    /// <summary>
    /// The kind of a camera view.
    /// </summary>
    public enum CameraKind
    {
        Part,
        Kerbal,
        /// <summary>Not a camera at all but Kerbcast's own control point.</summary>
        Command,
    }

    /// <summary>
    /// How a camera tracks. Setting it back to None lets the default take over again.
    /// </summary>
    public enum TrackMode
    {
        /// <summary>
        /// Clears the mode so that the default tracking applies again.
        /// </summary>
        None,
        /// <summary>The player's active vessel.</summary>
        ActiveVessel,
        /// <summary>A navigation target.</summary>
        Target,
    }

    /// <summary>What kind of planet frame a site lives in.</summary>
    public enum SiteKind
    {
        Station,
        LaunchSite,
        Surface,
        Vessel,
    }

    /// <summary>
    /// Which pass-through lens a network camera routes.
    /// </summary>
    public enum LensSource
    {
        Unknown,
        TrackingStation,
        LaunchSite,
        SpaceLens,
    }

    /// <summary>
    /// Why a nameplate disappeared, reported once at the moment the lock is lost.
    /// </summary>
    public enum LockLossReason
    {
        /// <summary>
        /// The first member is 0, so an unset value reads as Unknown rather than as a real reason.
        /// </summary>
        Unknown,
        /// <summary>Flight ended.</summary>
        SceneEnded,
        /// <summary>The holder called <c>ICommand.ReleaseLock</c>, or let the lock lapse.</summary>
        ReleasedByPlayer,
    }

    /// <summary>Options for <c>ICommand.TakeLock</c>.</summary>
    [Flags]
    public enum LockOptions
    {
        /// <summary>
        /// Flags values combine bitwise. None is 0, so a default LockOptions asks for nothing.
        /// </summary>
        None = 0,
        /// <summary>
        /// Each further option needs its own bit, the next being 2.
        /// </summary>
        WorldModelRequired = 1,
    }

    /// <summary>What <c>ICommand.TakeLock</c> did.</summary>
    public enum LockResult
    {
        /// <summary>
        /// 0, so an uninitialised result never reads as Taken.
        /// </summary>
        Unknown,
        /// <summary>The lock is now held by this owner.</summary>
        Taken,
        /// <summary>Already held by this owner: lifetime extended.</summary>
        Renewed,
        /// <summary>Another owner holds it. Their name is on the nameplates for as long as they do.</summary>
        HeldByOther,
        /// <summary>Not in flight. A lock taken now would be immediately void.</summary>
        NotRunning,
    }

    /// <summary>
    /// Why an aim was refused. <see cref="Ok"/> means a command was directed — never that the
    /// mount has turned.
    /// </summary>
    public enum AimResult
    {
        /// <summary>
        /// 0, so an uninitialised result never reads as Ok.
        /// </summary>
        Unknown,
        /// <summary>Directed.</summary>
        Ok,
        /// <summary>Holds no lock.</summary>
        NotLockHolder,
        /// <summary>The camera is not a command feed.</summary>
        NotCommandFeed,
        /// <summary>No registered vessel has that PersistentId.</summary>
        UnknownCraft,
        NotPositioned,
        /// <summary>
        /// The coordinator refused the aim.
        /// </summary>
        Refused,
        /// <summary>
        /// A moving target's prediction is too old. Nothing is directed until the source
        /// publishes again.
        /// </summary>
        Stale,
        /// <summary>The uncertainty can carry the predicted point off the target.</summary>
        TooUncertain,
        /// <summary>A by-name body with no unambiguous reference body.</summary>
        UnknownBody,
        /// <summary>Non-finite or non-positive input.</summary>
        BadNumber,
        /// <summary>Not in a guarded flight scene.</summary>
        NotRunning,
    }

    /// <summary>What an aim points at.</summary>
    public enum AimKind
    {
        Vessel,
        Orbit,
        Surface,
        PositionAt,
        Direction,
    }

    /// <summary>What <see cref="ICommand.NetworkStatus"/> says about one vantage.</summary>
    public enum NetworkResult
    {
        /// <summary>
        /// 0, so an uninitialised result never reads as Ok.
        /// </summary>
        Unknown,
        Ok,
        NotLockHolder,
        /// <summary>
        /// At least one of the network's vantages is a vessel that is not a command feed.
        /// </summary>
        NotCommandFeed,
        /// <summary>Empty, or more vantages than the sidecar decodes.</summary>
        NoVantages,
        NotRunning,
        /// <summary>
        /// A vantage's site could not be resolved.
        /// </summary>
        BadVantage,
        /// <summary>
        /// The aim is not usable.
        /// </summary>
        BadAim,
        /// <summary>Non-finite or non-positive scale, near, or far.</summary>
        BadNumber,
    }

    /// <summary>What <see cref="ICommand.SetOptics"/> says about one feed.</summary>
    public enum OpticsResult
    {
        /// <summary>
        /// 0, so an uninitialised result never reads as Ok.
        /// </summary>
        Unknown,
        Ok,
        NotLockHolder,
        NotCommandFeed,
        /// <summary>
        /// The FOV / near / far must be finite and plausible.
        /// </summary>
        BadNumber,
        NotRunning,
    }

    /// <summary>Which publish attempt was rejected, for a developer log only.</summary>
    public enum PublishResult
    {
        /// <summary>
        /// 0, so an uninitialised result never reads as Accepted.
        /// </summary>
        Unknown,
        Accepted,
        NotLockHolder,
        /// <summary>
        /// The scene's epoch is no longer the one the snapshot was built under, or the attachment is
        /// gone — a session boundary passed between Begin and Publish.
        /// </summary>
        SceneChanged,
        OutOfOrder,
        OlderEpoch,
        /// <summary>Non-finite epoch/time, or far too many craft.</summary>
        Invalid,
        /// <summary>
        /// No longer in a guarded flight scene.
        /// </summary>
        NotRunning,
    }

    /// <summary>
    /// How a craft's identity changed.
    /// </summary>
    public enum IdentityChange
    {
        /// <summary>Several reported vessels became one. The absorbed ids follow as <see cref="WorldModelBuilder.Alias"/>.</summary>
        Merge,
        /// <summary>One reported vessel became several.</summary>
        Split,
        /// <summary>Gone for good, not recovered.</summary>
        Destroy,
        /// <summary>Recovered.</summary>
        Recover,
        /// <summary>
        /// The craft's persistent id changed; the old id follows as a
        /// <see cref="WorldModelBuilder.Alias"/> call.
        /// </summary>
        Renumber,
    }

    /// <summary>
    /// How a positioned record's kinematics are expressed.
    /// </summary>
    public enum KinematicsKind
    {
        /// <summary>No kinematics.</summary>
        None,
        /// <summary>Classical elements in the orbited body's inertial frame.</summary>
        Conic,
        /// <summary>
        /// Position and velocity at a given instant, relative to the orbited body's centre, as set
        /// by WorldModelBuilder.StateVector.
        /// </summary>
        StateVector,
        /// <summary>Body-fixed latitude, longitude and altitude.</summary>
        Surface,
    }

    /// <summary>
    /// A craft's state within one scope.
    /// </summary>
    public enum CraftFixState : byte
    {
        /// <summary>Not reported this scope.</summary>
        Unknown = 0,
        /// <summary>Known, but refused with a reason code.</summary>
        Refused = 1,
        /// <summary>Carrying a window and one kinematics case.</summary>
        Positioned = 2,
        /// <summary>Known to exist, carrying nothing.</summary>
        Listed = 3,
    }
}
