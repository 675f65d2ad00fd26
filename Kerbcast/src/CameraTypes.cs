using System;
using System.Collections.Generic;
using Kerbcast.Api;
using UnityEngine;

namespace Kerbcast
{
    public enum CameraDisposal
    {
        Destroyed = 0,
        Normal = 1,
    }

    [Flags]
    internal enum CameraLayers
    {
        None = 0,
        Near = 1,
        Scaled = 2,
        Galaxy = 4,
        Far = 8,
        /// <summary>
        /// 15 = Near | Scaled | Galaxy | Far. It must grow if a layer is added.
        /// </summary>
        All = 15,
    }

    /// <summary>
    /// Each value names why a frame was not captured.
    /// </summary>
    public enum CaptureMiss
    {
        NotDue = 0,
        SameUt = 1,
        NoPermit = 2,
        ReadbackPending = 3,
    }

    public struct FrameMeta
    {
        public float FovDeg;
        public byte[] Json;
        public int Length;
        public double LiveLightTimeS;
    }

    public struct FrameProjection
    {
        public double X;
        public double Y;
        public bool InFrame;
        public bool Behind;
        public double AngleOffAxisDeg;
        public double Distance;
    }

    /// <summary>Another camera mod hooked into the layers this camera renders.</summary>
    internal interface ICameraModIntegration
    {
        string Name { get; }
        bool IsAvailable { get; }
        bool ForcesNoMsaa { get; }
        bool NeedsPerFrame { get; }
        CameraLayers AppliesToLayers { get; }
        void ApplyToLayer(Camera cam, CameraLayers layer);
        void RemoveFromLayer(Camera cam, CameraLayers layer);
        void PerFrame(Camera cam, CameraLayers layer, in IntegrationFrameState state);
    }

    internal interface ICameraRig
    {
        RigFrame PrepareRender(KerbcastCamera cam);
        void RenderBetweenFarAndNear(KerbcastCamera cam);
        void AfterLayersRender(KerbcastCamera cam);
        void BeforeScaledRender(KerbcastCamera cam);
        void AfterScaledRender(KerbcastCamera cam);
        void OnScaledProbe(KerbcastCamera cam, Color centre);
        Vessel LensCraft { get; }
        void Dispose();
    }

    internal interface ICameraSourceProvider
    {
        IEnumerable<ICamera> Enumerate(Vessel vessel, IReadOnlyCollection<uint> existingFlightIds);
    }

    /// <summary>
    /// A served camera as the core holds it. Each frame the core calls Update, then grants
    /// capture through ReadbackScheduler.GrantAsReached: CaptureReady is the readiness, Capture
    /// the run (once for every camera, granted or not) and LandReadbacks what runs between the
    /// passes. A camera that is no longer IsAlive has lost its source and is disposed with
    /// CameraTeardown.LostCameraDisposal.
    /// </summary>
    internal interface ICamera
    {
        uint FlightId { get; }
        bool IsAlive { get; }
        /// <summary>Reads the viewer's controls, steers pan, zoom and tracking, lands finished readbacks.</summary>
        void Update(float now);
        /// <summary>The shed scale (QualityClamp.ViewerScales of the ShedController's level) the render size follows.</summary>
        void SetShedScale(float scale);
        bool CaptureReady(float now, double ut, bool gameRunning, float primaryFps, float backgroundCeilingFps);
        /// <summary>Renders and reads back a frame when granted; counts why not otherwise. timings may be null.</summary>
        void Capture(bool granted, float now, double ut, PhaseTimings timings);
        void LandReadbacks();
        void Dispose(CameraDisposal disposal);
    }

    /// <summary>
    /// What a camera is mounted on: a part's camera module, a kerbal, or a command camera's site
    /// anchor. The camera hangs from the transform CameraTransformName names, or else from
    /// PartTransform at CameraPosition, looking along CameraForward.
    /// </summary>
    internal interface ICameraMountSource
    {
        Transform PartTransform { get; }
        Transform FindModelTransform(string name);
        string CameraTransformName { get; }
        Vector3 CameraPosition { get; }
        Vector3 CameraForward { get; }
        Vector3 CameraUp { get; }
        float DefaultFieldOfView { get; }
        float NearClip { get; }
        int FilterMode { get; }
        IZoomCapability Zoom { get; }
        IPanCapability Pan { get; }
        Vessel Vessel { get; }
        string PartName { get; }
        string PartTitle { get; }
        string CameraName { get; }
        string VesselDisplayName { get; }
        bool IsAlive { get; }
        bool OwnsPart(Part part);
        Part OwningPart { get; }
    }

    public interface IPanCapability
    {
        float YawMin { get; }
        float YawMax { get; }
        float PitchMin { get; }
        float PitchMax { get; }
        float Yaw { get; }
        float Pitch { get; }
        void Steer(float yaw, float pitch);
        float SlewDegPerSec { get; }
        float PanRateDegPerSec { get; }
        bool YawInvert { get; }
        /// <summary>
        /// Null when there is no mount offset.
        /// </summary>
        Vector3? CameraMountLocal { get; }
        Transform YawJoint { get; }
        Quaternion YawJointRestRot { get; }
    }

    public interface IZoomCapability
    {
        float FovMin { get; }
        float FovMax { get; }
        float Fov { get; }
        void SetFov(float fov);
    }

    public enum PlaceholderAim
    {
        None = 0,
        LaunchSite = 1,
        Horizon = 2,
        MountForward = 3,
    }

    /// <summary>
    /// Values rise with quality, from Low = 0 to FullHd = 3.
    /// </summary>
    public enum QualityTier
    {
        Low = 0,
        Sd = 1,
        Hd = 2,
        FullHd = 3,
    }

    internal enum RenderPhase
    {
        Galaxy = 0,
        Scaled = 1,
        Far = 2,
        Near = 3,
        Blit = 4,
        Readback = 5,
        /// <summary>
        /// Count is not a phase: it equals the number of phases above it (0 to 5), so it stays
        /// last.
        /// </summary>
        Count = 6,
    }

    /// <summary>
    /// Skip = 0 is the default, so an unset RigFrame never renders.
    /// </summary>
    internal enum RigFrame
    {
        Skip = 0,
        Render = 1,
        Blank = 2,
    }

    /// <summary>
    /// Subject = 0 is the default aim mode.
    /// </summary>
    public enum SubjectAimMode
    {
        Subject = 0,
        Placeholder = 1,
        Hold = 2,
    }

    public enum ThrottledCameraRole
    {
        Local = 0,
        Scaled = 1,
    }

    /// <summary>
    /// Each value names where a truth aim was taken from.
    /// </summary>
    public enum TruthAimPlace
    {
        Source = 0,
        Drawn = 1,
        NoFix = 2,
        Kept = 3,
    }
}
