using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Kerbcast
{
    internal sealed class CommandCameraRig : ICameraRig, IAnchorRig
    {
        /// <summary>
        /// Ids given to the two reusable anchor specs that AddOwnAnchors hands out: one follows the
        /// drawn subject craft and the other carries the aim vector.
        /// </summary>
        public const string SubjectAnchorId = "subject";
        public const string AimAnchorId = "aim";
        private const string Tag = "[Kerbcast][CMDCAM]";
        /// <summary>
        /// Time constant and snap threshold for every field-of-view and view-offset ease in
        /// PrepareRender. The frame step is measured in the same seconds that FrameStep returns.
        /// </summary>
        private const double FovTau = 0.4;
        private const double FovSnapAfter = 1.0;
        const float StatusLogSeconds = 1f;
        const float SkyProbeSeconds = 10f;
        private const double ModelProxyDistance = 50000.0;
        private const double ModelProxyMinUlps = 4.0;
        /// <summary>
        /// Terrain sample count handed to each CommandCameraOcclusion. The internal alias lets
        /// other code build matching occlusion objects.
        /// </summary>
        private const int TerrainSamples = 48;
        internal const int TerrainSampleCount = TerrainSamples;
        private const double SubpixelBelowPx = 6.0;
        private const double SubpixelFloorPx = 0.02;
        /// <summary>
        /// Cap on origin-shift log lines per one-second window. LogTransitions resets the window,
        /// so the cap only moves on while frames render.
        /// </summary>
        private const int MaxOriginShiftLogsPerSecond = 4;
        /// <summary>
        /// Range in metres used for Direction aims with no positioned subject, for placeholder
        /// points and for any range of one metre or less.
        /// </summary>
        const double DirectionDefaultRangeM = 10000.0;
        /// <summary>
        /// Poll does nothing when the last solve is younger than this in unscaled seconds, so Poll
        /// and PrepareRender do not both solve in one frame.
        /// </summary>
        private const float PollStaleSeconds = 0.1f;
        private const int EventCapacity = 32;
        /// <summary>
        /// The forecast looks ahead four real seconds scaled by time warp, capped at an hour of UT.
        /// It samples 32 points and bisects each state edge 10 times, down to a millisecond of UT.
        /// </summary>
        private const double ForecastRealSeconds = 4.0;
        private const double ForecastMaxUt = 3600.0;
        private const int ForecastSamples = 32;
        private const int ForecastBisectSteps = 10;
        private const double ForecastToleranceUt = 0.001;
        private readonly KerbcastCamera _cam;
        private readonly CommandCameraMount _mount;
        private readonly SubjectSelection _selection;
        private readonly IFixSource _known;
        /// <summary>
        /// Bound once in the constructor to KeptToFrame, which reads _keptFrame. KnownSubject sets
        /// _keptFrame before handing this delegate to the fix source.
        /// </summary>
        private readonly Func<double, int, double> _keptToFrame;
        private CelestialBody _keptFrame;
        private readonly DrawnSubject _drawn;
        private readonly CommandAuthority _authority;
        private CommandCameraOcclusion _occlusion;
        private CommandCameraForecast _forecast;
        /// <summary>
        /// Smoothed cost of the occlusion and drawn pass in milliseconds. Each new sample moves it
        /// by OcclusionMsAlpha of the difference (see SolveGeometry).
        /// </summary>
        private double _occlusionMs;
        private const double OcclusionMsAlpha = 0.10;
        private string _occluderSource;
        private double _forecastMs;
        private int _forecastCount;
        private bool _forecastFailLogged;
        private readonly uint _flightId;
        private readonly double _frameFraction;
        /// <summary>
        /// The lens field-of-view floor comes from a callback that LensFovMinNow re-reads at most
        /// once per real second. _fovMin holds the last value read.
        /// </summary>
        private Func<double> _fovMinSource;
        private double _fovMin;
        private float _fovMinCheckedAt;
        private readonly double _fovMax;
        /// <summary>
        /// Clip planes of the near and far layers as built. PlanClips works from these each frame,
        /// and LogTransitions compares the planned far plane with them to report extension.
        /// </summary>
        private readonly float _nearNativeNear;
        private readonly float _nearNativeFar;
        private readonly bool _hasFar;
        private readonly float _farNativeNear;
        private readonly float _farNativeFar;
        /// <summary>
        /// Clone of the far layer, rendered by hand between far and near when the clip plan splits
        /// the far range.
        /// </summary>
        private Camera _midCam;
        private CommandCameraSubpixel _subpixel;
        private bool _subpixelActive;
        private bool _subpixelLogged;
        private bool _subpixelWas;
        private float _subpixelNear;
        private float _subpixelFar;
        private double _subpixelAcross;
        private Func<OpticsLens> _opticsLens;
        private readonly CommandCameraOptics _optics;
        private readonly SeeingNoise _seeingNoise;
        private OpticsLens _lens;
        private OpticsFrame _opticsFrame;
        private OpticsReading _opticsReading;
        private double _opticsBlurPx;
        private bool _opticsBegun;
        private bool _opticsLogged;
        private bool _opticsWasActive;
        private string _opticsLoggedLens;
        private OpticsKnobs _opticsLoggedOver;
        private int _opticsLoggedBucket;
        private bool _opticsLoggedAir;
        /// <summary>
        /// Clip plan from FinishDrawn, read by ApplyPlan, RenderBetweenFarAndNear, the sky probe
        /// and the transition logs.
        /// </summary>
        private CommandClipPlan _plan;
        /// <summary>
        /// Current field of view in degrees, as shown. It is set on the camera and the mid layer,
        /// and is converted to radians wherever angles are worked out.
        /// </summary>
        private double _fov;
        /// <summary>
        /// Key of the last framed subject. A change of aim, subject, vantage or site generation
        /// resets the SubjectFraming smoother.
        /// </summary>
        private CommandAim _framingAim;
        private uint _framingSubject;
        private uint _framingVantage;
        private int _framingSite;
        /// <summary>
        /// Previous values of the logged conditions. LogTransitions writes a line only when one of
        /// them flips.
        /// </summary>
        private bool _wasSplit;
        private bool _wasOccluded;
        private bool _wasFarExtended;
        private bool _wasFovFloor;
        private bool _wasFovCeiling;
        private bool _wasContinuousOrigin;
        private bool _wasKrakensbane;
        private string _occluderName;
        private uint _targetPid;
        private bool _targetLogged;
        private bool _stockCheckLogged;
        private string _targetBody;
        private double _lastDistance;
        private bool _stationMeshStock;
        private bool _modelModeLogged;
        private bool _modelProxied;
        private bool _stationMeshLogged;
        private int _originShifts;
        private double _scaledSkewMaxPx;
        private string _vantageSource;
        private double _stationFromOrigin;
        private int _scaledSkewFrames;
        private int _originShiftLogsThisSecond;
        private float _originShiftWindowAt;
        private bool _sunlitLogged;
        private bool _drawnOk;
        private DVec3 _drawnPos;
        private CelestialBody _drawnBody;
        private CelestialBody _drawnAbout;
        private double _drawnDistance;
        private bool _drawnOccluded;
        private bool _drawnSunlit;
        private bool _poseValid;
        private DVec3 _poseEye;
        private DVec3 _poseForward;
        private DVec3 _poseUp;
        private DVec3 _poseAimToward;
        private DVec3 _solveEye;
        private DVec3 _solveForward;
        private DVec3 _solveUp;
        /// <summary>
        /// Set by SolveGeometry each solve. _placeholder is non-None while a craft aim waits with
        /// no target, and _mode says whether the rig follows the subject, holds its last place or
        /// waits.
        /// </summary>
        private PlaceholderAim _placeholder;
        private SubjectAimMode _mode;
        private AimKey _waitKey;
        /// <summary>
        /// Last surface position of the subject, kept as latitude, longitude and altitude on a
        /// body. Hold mode aims there so the point turns with the body.
        /// </summary>
        private CelestialBody _heldBody;
        private double _heldLat;
        private double _heldLon;
        private double _heldAlt;
        /// <summary>
        /// Where the subject was placed when the fix source knows what is drawn: from the source,
        /// the drawn picture, the kept offset or no fix. _placeKey resets the filter when the aim
        /// key changes.
        /// </summary>
        private TruthAimPlace _placed;
        private AimKey _placeKey;
        /// <summary>
        /// Last drawn subject kept as an up-frame offset from its reference body, together with the
        /// picture time. Re-adding it to the body's current position lets a kept place ride with
        /// that body.
        /// </summary>
        private CelestialBody _keptAbout;
        private CelestialBody _keptBody;
        private DVec3 _keptOffset;
        private double _keptUt;
        private CelestialBody _holdAbout;
        private bool _waitingLogged;
        /// <summary>
        /// Bumped by Resite. It is part of every change key, so a new site counts as a new aim even
        /// when the aim and craft are unchanged.
        /// </summary>
        private int _siteGeneration;
        /// <summary>
        /// Makes the next PrepareRender use an unbounded step, so the field of view and view offset
        /// jump to their targets instead of easing.
        /// </summary>
        private bool _snapNext;
        private string _siteLabel;
        private bool _subjectRead;
        private CraftFixState _subjectState;
        private string _subjectRefusalCode;
        private string _subjectRefusalText;
        private bool _galaxyLogged;
        private bool _galaxyOwn;
        private CommandAim _aim;
        private Orbit _aimOrbit;
        private DVec3 _lastAimPoint;
        private const double OpticsFloorTau = 1.0;
        private double _knownUncertainty;
        private DVec3 _viewOffset;
        private Shape _shape;

        // Governance announcements: edges only.
        private bool _blankLogged;
        /// <summary>
        /// Last blank reason and aim text written to the log. NoteGovernance compares against them.
        /// </summary>
        private string _loggedBlank;
        private string _loggedAim;

        private CommandCameraMarker _marker;
        private CommandCameraUtStripe _utStripe;
        private double _frameUt;

        private readonly bool _wantModel;
        private CommandCameraTargetModel _standIn;
        private bool _modelShown;
        private uint _modelFailedPid;
        private Composition _modelFailedParts;
        /// <summary>
        /// _frameBody is the body whose scaled mesh is checked for skew. _aimedBody, _aimedAbout
        /// and _aimedAt record the current craft fix relative to its body. The _handover fields
        /// keep the previous solve's copy for EaseHandover.
        /// </summary>
        private CelestialBody _frameBody;
        private CelestialBody _aimedBody;
        private DVec3 _aimedAbout;
        private CelestialBody _handoverBody;
        private DVec3 _handoverAbout;
        private double _handoverUt;
        private double _aimedAt;
        private double _handoverAt;
        /// <summary>
        /// Angular slew of the look direction. The log fields batch slew starts and ends that fall
        /// within SlewLogSeconds of the last slew log line.
        /// </summary>
        private readonly AimSlew _slew;
        private bool _slewLogged;
        private const float SlewLogSeconds = 5f;
        private bool _slewPending;
        private int _slewQuiet;
        private double _slewQuietMaxDeg;
        /// <summary>
        /// Key of the previous solve, used by AimJumped. The world-model generation is kept apart
        /// because a new generation alone is a jump but not a change.
        /// </summary>
        private CommandAim _jumpAim;
        private uint _jumpSubject;
        private uint _jumpVantage;
        private int _jumpSite;
        private long _jumpGeneration;
        private SubjectAimMode _jumpMode;
        private bool _drawnOnConic;
        private const float LightLogSeconds = 5f;
        private CommandAim _aimLightFor;
        /// <summary>
        /// UT step taken before the start of the known path when HistoryBody is checked against the
        /// path's body.
        /// </summary>
        private const double PathStartBeforeUt = 0.001;
        /// <summary>
        /// _knownHold stops the shown instant of a known subject from stepping back. It is reset
        /// whenever the subject's persistent id changes or a fix is taken from elsewhere.
        /// </summary>
        private double _knownDrawnAt;
        private InstantHold _knownHold;
        private uint _knownHoldPid;
        private BodySpin _lensSpin;
        private CommandAim _aimPathFor;
        private KeplerPath _aimPath;
        private bool _aimPathOk;

        /// <summary>
        /// Terrain direction and eye height, worked out once per site object by
        /// StationTerrain.StationInSphere and reused each frame.
        /// </summary>
        private CommandCameraSite _terrainSite;
        private Vector3d _terrainDir;
        private double _terrainEyeHeight;

        /// <summary>
        /// State for overriding the station body's atmosphere-from-ground shader inputs in the
        /// scaled pass. Stock inputs are kept so RestoreAfg can put them back.
        /// </summary>
        private Renderer _afgRenderer;
        private AtmosphereFromGround _afgOverridden;
        private AfgInputs _afgOurs;
        private AfgInputs _afgStock;

        private CommandCameraStationGround _ground;
        private bool _groundDrawn;
        private string _groundState;

        private bool _lensOnScaledGround;
        /// <summary>
        /// Sky-probe settings: a near plane pushed to 3 units, the skybox layer removed from the
        /// scaled mask in the constructor, a mask of local layers hidden in one probe render, and a
        /// 20-unit ray for listing renderers.
        /// </summary>
        private const float ProbeNearPushed = 3f;
        private const int SkyboxLayer = 18;
        private const int LocalLayersMask = 32784;
        private int _scaledMaskSource;
        private const float ProbeRayLength = 20f;

        public bool HasFix { get; private set; }
        public bool Occluded { get; private set; }
        public double RangeM { get; private set; }
        public double ElevationDeg { get; private set; }
        public uint SubjectPersistentId { get { return _known.SubjectPersistentId; } }
        public string SubjectName { get { return _known.SubjectName; } }
        public bool Sunlit { get; private set; }
        public double TrackUt { get; private set; }
        public double BracketHalfPx { get; private set; }
        public int FrameHeightPx { get { return FrameRows(); } }
        public double? TrueOffsetPx { get; private set; }
        public bool TrueVisible { get; private set; }
        /// <summary>
        /// When a registered authority governs the camera, the true offset is reported only while
        /// the true position is visible in frame. Otherwise it is always passed through.
        /// </summary>
        public double? ReportedTrueOffsetPx
        {
            get
            {
                if (_authority == null || !_authority.Registered || TrueVisible)
                    return TrueOffsetPx;
                return null;
            }
        }
        public string Blank { get; private set; }
        public bool WaitingForTarget { get { return _placeholder != PlaceholderAim.None; } }
        public CommandTrackEventRing Events { get { return _events; } }
        public string AuthorityOwner { get { return _authority == null ? null : _authority.Owner; } }
        /// <summary>
        /// Orders for this camera, or null when no authority is registered.
        /// </summary>
        internal CommandFeedOrders CurrentOrders
        {
            get
            {
                if (_authority == null || !_authority.Registered)
                    return null;
                return _authority.Orders(_flightId);
            }
        }
        public string StationNodeName { get { return _mount.Site.NodeName; } }
        public string SiteLabel { get { return _siteLabel ?? StationDisplayName; } }
        internal CommandCameraNetwork Network { get; private set; }
        internal CommandCameraSite Site { get { return _mount.Site; } }
        internal double FovMax { get { return _fovMax; } }
        public string StationDisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(_mount.Site.DisplayName))
                    return _mount.Site.DisplayName;
                return _mount.Site.NodeName;
            }
        }
        public CommandAim Aim { get { return _aim; } }
        internal Orbit AimOrbit { get { return _aimOrbit; } }
        internal double ShownFov { get { return _fov; } }
        public bool VantageLost { get { return _mount.Site.VantageGone; } }
        public Vessel LensCraft { get { return _mount.Site.HasVantage ? _mount.Site.Vantage : null; } }

        /// <summary>
        /// Converts wall-clock gaps into the per-frame step used by smoothing. Poll teaches it the
        /// solve interval while no frames render.
        /// </summary>
        private readonly FrameStep _frames = new FrameStep(1.0);
        private readonly CommandTrackEventRing _events = new CommandTrackEventRing(EventCapacity);
        private readonly List<CommandTrackEvent> _trackEvents = new List<CommandTrackEvent>();
        private readonly List<KeyValuePair<double, CommandTrackEvent>> _edges = new List<KeyValuePair<double, CommandTrackEvent>>();
        /// <summary>
        /// Capture window in pixels for subpixel rendering. UpdateSubpixel widens it for larger
        /// craft while optics are active.
        /// </summary>
        private int _subpixelWindow = 16;
        private float _lensCheckedAt = float.MinValue;
        private float _opticsLoggedAt = float.MinValue;
        private readonly SubjectFraming _framing = new SubjectFraming();
        /// <summary>
        /// Unscaled time of the last PrepareRender. Below zero means none yet, and UpdateBracket
        /// counts the camera as rendering only within one second of it.
        /// </summary>
        private float _lastPrepare = -1f;
        private bool _first = true;
        /// <summary>
        /// Last logged terrain-controller state: 0 absent, 1 inactive, 2 active. The -1 start lets
        /// LogTransitions skip the line when the first state seen is active.
        /// </summary>
        private int _pqsState = -1;
        private float _solvedAt = float.MinValue;
        private float _statusAt = float.MinValue;
        private float _skyProbeAt = float.MinValue;

        public string Blocker { get; private set; } = "";
        /// <summary>
        /// UT at which the current occlusion began, or NaN while clear.
        /// CommandCameraMath.OccludedSince updates it after every solve.
        /// </summary>
        public double OccludedSinceUt { get; private set; } = double.NaN;

        /// <summary>
        /// Reused on every AddOwnAnchors call. Their vessel, margin and vector fields are
        /// overwritten each time before being handed out.
        /// </summary>
        private readonly AnchorSpec _subjectAnchor = new AnchorSpec { Id = SubjectAnchorId, Kind = AnchorKind.Vessel, Occlusion = true };
        private readonly AnchorSpec _aimAnchor = new AnchorSpec { Id = AimAnchorId, Kind = AnchorKind.Direction, HasVector = true, NeverObserved = true };
        public bool FramingFits { get; private set; } = true;
        private readonly SubjectWait _wait = new SubjectWait();
        private readonly TruthPlaceFilter _truthPlace = new TruthPlaceFilter();
        public CommandFrameState FrameState { get; private set; } = CommandFrameState.Empty;

        /// <summary>
        /// UT at which the subject is shown and UT of its placement. Both default to the solve UT
        /// and move back when light time or the picture places the subject in the past.
        /// </summary>
        private double _subjectUt = double.NaN;
        private double _subjectPlacedUt = double.NaN;
        private double _opticsFloor = double.NaN;
        private float _opticsFloorAt = -1f;
        private readonly AimHandover _handover = new AimHandover();
        /// <summary>
        /// Stopwatch clock and UT of the previous slew step. NaN before the first solve and after
        /// Resite makes the next step treat the gap as unbounded.
        /// </summary>
        double _slewAt = double.NaN;
        double _slewUt = double.NaN;
        float _slewLogAt = float.NegativeInfinity;
        /// <summary>
        /// Last logged light state for the drawn subject and for a point aim. -1 means light time
        /// is off or nothing is logged yet.
        /// </summary>
        private int _drawnLight = -1;
        private float _lightLoggedAt = float.MinValue;
        private int _aimLight = -1;
        private float _aimLightLoggedAt = float.MinValue;
        private readonly MaterialPropertyBlock _afgBlock = new MaterialPropertyBlock();
        /// <summary>
        /// Cleared only while the sky probe renders the stock sky, so BeforeScaledRender computes
        /// the override but leaves the shader block alone.
        /// </summary>
        private bool _afgOverride = true;
        private readonly ScaledSunForLens _sun = new ScaledSunForLens();
        private readonly ScaledGroundDaylight _groundDaylight = new ScaledGroundDaylight();

        /// <summary>
        /// The fovMin callback is read at once, so it must not be null. opticsLens may be null, and
        /// then no optics pass, seeing noise or optics floor is built.
        /// </summary>
        public CommandCameraRig(KerbcastCamera cam, CommandCameraMount mount, SubjectSelection selection, IFixSource known, DrawnSubject drawn, CommandAuthority authority, double frameFraction, Func<double> fovMin, double fovMax, bool targetMarker, bool targetModel, bool utStripe, Func<OpticsLens> opticsLens = null)
        {
            _cam = cam;
            _slew = new AimSlew(_frames);
            _mount = mount;
            _selection = selection;
            _known = known;
            _keptToFrame = KeptToFrame;
            _drawn = drawn;
            _authority = authority;
            _wantModel = targetModel;
            _flightId = cam.FlightId;
            _frameFraction = frameFraction;
            _fovMinSource = fovMin;
            _fovMin = fovMin();
            _fovMinCheckedAt = Time.realtimeSinceStartup;
            _fovMax = fovMax;
            _fov = cam.Fov;
            _occlusion = new CommandCameraOcclusion(TerrainSamples, _flightId);
            _forecast = new CommandCameraForecast(_occlusion);
            Camera near = cam.NearLayer;
            // Falls back to a 1 m to 750 km range when there is no near layer. PlanClips always
            // gets native near numbers.
            _nearNativeNear = near != null ? near.nearClipPlane : 1f;
            _nearNativeFar = near != null ? near.farClipPlane : 750000f;
            Camera far = cam.FarLayer;
            _hasFar = far != null;
            if (_hasFar)
            {
                _farNativeNear = far.nearClipPlane;
                _farNativeFar = far.farClipPlane;
                // The mid layer exists only next to a far layer. Without a far layer, the near
                // camera alone covers the local range.
                _midCam = BuildMidLayer(far);
            }
            if (targetModel)
                _subpixel = CommandCameraSubpixel.Create(far != null ? far : near, cam.FlightId);
            if (targetMarker && !targetModel)
                _marker = CommandCameraMarker.Create(new[] { cam.NearLayer, cam.FarLayer, _midCam }, cam.FlightId);
            if (utStripe)
                _utStripe = CommandCameraUtStripe.Create(cam.FlightId);
            _opticsLens = opticsLens;
            if (opticsLens != null)
            {
                _optics = CommandCameraOptics.Create(cam.FlightId);
                // Seeing noise is seeded from the camera id, so each camera gets its own jitter
                // pattern.
                _seeingNoise = new SeeingNoise((int)cam.FlightId);
            }
            Camera scaled = cam.ScaledLayer;
            if (scaled != null)
            {
                // Keeps the scaled layer's original mask for the log, then clears the skybox layer
                // bit from the live mask. LogSkyBlockers turns that bit back on for one probe
                // render.
                _scaledMaskSource = scaled.cullingMask;
                scaled.cullingMask &= ~(1 << SkyboxLayer);
                Debug.Log(string.Format("{0} cam={1} scaled layer: hdr={2} clear={3} ", Tag, _flightId, scaled.allowHDR, scaled.clearFlags)
                    + string.Format("clip=[{0:G4},{1:G4}] mask=0x{2:X8} (source 0x{3:X8}, skybox layer {4} removed) ", scaled.nearClipPlane, scaled.farClipPlane, scaled.cullingMask, _scaledMaskSource, SkyboxLayer)
                    + "renders whatever the split (far skipped only while occluded)");
            }
            // Both handlers are removed in Dispose. Until then the game keeps this rig alive
            // through them.
            GameEvents.onFloatingOriginShift.Add(OnOriginShift);
            GameEvents.onVesselPersistentIdChanged.Add(OnMerged);
            Debug.Log(string.Format("{0} cam={1} rig up: station {2} ", Tag, _flightId, mount.Site)
                + string.Format("near=[{0:F2},{1:F0}] ", _nearNativeNear, _nearNativeFar)
                + (_hasFar ? string.Format("far=[{0:F0},{1:F0}] mid layer ready", _farNativeNear, _farNativeFar) : "no far layer (single local camera)")
                + string.Format(" nearMask=0x{0:X8} farMask=0x{1:X8}", near != null ? near.cullingMask : 0, far != null ? far.cullingMask : 0)
                + string.Format(" frameFraction={0:F2} fov=[{1:F3},{2:F1}]", _frameFraction, _fovMin, _fovMax));
        }

        public float LocalFarNativeM { get { return Mathf.Max(_nearNativeFar, _hasFar ? _farNativeFar : 0f); } }
        /// <summary>
        /// Zero unless the current clip plan uses the mid layer.
        /// </summary>
        public float MidFarNowM { get { return _midCam != null && _plan.MidActive ? _midCam.farClipPlane : 0f; } }

        private void TakeFrameState()
        {
            FrameState = StateNow();
        }

        /// <summary>
        /// Snapshot of the rig's public state for the current UT. Range and bracket are filled only
        /// with a fix, refusal code and text only for a refused subject, and subject UT only when
        /// the last read subject was positioned.
        /// </summary>
        public CommandFrameState StateNow()
        {
            double ut = Planetarium.GetUniversalTime();
            CommandFrameState state = CommandFrameState.Empty;
            state.HasFix = HasFix;
            if (HasFix)
            {
                state.RangeM = RangeM;
                state.BracketHalfPx = BracketHalfPx;
            }
            state.FrameHeightPx = FrameHeightPx;
            state.FramingFits = FramingFits;
            double? trueOffset = ReportedTrueOffsetPx;
            if (trueOffset.HasValue)
                state.TrueOffsetPx = trueOffset.Value;
            state.Occluded = Occluded;
            state.Occluder = Blocker ?? "";
            state.Sunlit = Sunlit;
            state.Blank = Blank;
            state.WaitingForTarget = WaitingForTarget;
            state.SiteKey = _mount.Site.NodeName;
            state.SiteLabel = SiteLabel;
            if (Network != null)
                state.NetworkState = Network.NoView ? "noView" : "ok";
            state.AuthorityOwner = AuthorityOwner;
            state.SubjectPersistentId = SubjectPersistentId;
            if (_aim != null)
                state.AimKind = KerbcastCore.AimKindTag(_aim.Kind);
            if (_subjectRead)
            {
                state.Refusal = CommandFrameState.RefusalFor(SubjectPersistentId, _subjectState, _subjectRefusalCode);
                if (state.Refusal == "refused")
                {
                    state.RefusalCode = _subjectRefusalCode;
                    state.RefusalText = _subjectRefusalText;
                }
                if (_subjectState == CraftFixState.Positioned)
                    state.SubjectUt = _subjectUt;
            }
            // With no authority or world-model store, the state reports the truth mode and has no
            // snapshot fields.
            WorldModelStore store = _authority != null ? _authority.WorldModel : null;
            WorldModelView view = store != null ? store.Capture(Time.frameCount, ut) : new WorldModelView { Mode = WorldModelMode.Truth };
            state.WorldModel = WorldModelTag(view.Mode);
            if (view.Snapshot != null)
            {
                state.WorldModelSeq = view.Snapshot.Sequence;
                state.KnowledgeUt = view.Snapshot.KnowledgeUt;
                state.Scope = view.Snapshot.ScopeForSite(_mount.Site.NodeName);
            }
            return state;
        }

        /// <summary>
        /// Maps a world-model mode to its state tag. Any mode not listed, including truth, maps to
        /// "truth".
        /// </summary>
        private static string WorldModelTag(WorldModelMode mode)
        {
            switch (mode)
            {
                case WorldModelMode.Waiting:
                    return "waiting";
                case WorldModelMode.Model:
                    return "model";
                case WorldModelMode.Stale:
                    return "stale";
                default:
                    return "truth";
            }
        }

        /// <summary>
        /// Runs when the game merges vessels. The subject choice follows the merge only when the
        /// fix source uses the game's own identities, while the site always gets the chance to
        /// follow its vantage craft.
        /// </summary>
        private void OnMerged(uint oldPid, uint newPid)
        {
            if (_known.IdentityIsKsp)
                _selection.Merged(oldPid, newPid);
            if (_mount.Site.FollowMerge(oldPid, newPid))
                Debug.Log(string.Format("{0} cam={1} vantage merged: persistentId={2} -> {3} ('{4}')", Tag, _flightId, oldPid, newPid, _mount.Site.VantageName));
        }

        /// <summary>
        /// Stores the aim and, for Orbit aims, its orbit. The subject selection is switched only
        /// when the aim's craft id differs from the chosen one, and a null aim chooses id 0.
        /// </summary>
        public void SetAim(CommandAim aim, Orbit orbit = null)
        {
            _aim = aim;
            _aimOrbit = orbit;
            uint pid = aim?.SubjectPersistentId ?? 0u;
            if (pid != _selection.ChosenPersistentId)
                _selection.Choose(pid);
            Debug.Log(string.Format("{0} cam={1} aim {2}", Tag, _flightId, aim == null ? "default (the default craft)" : aim.ToString()));
        }

        /// <summary>
        /// Galaxy tint for the current pose, or null before the first posed frame or when the lens
        /// is close enough to the main camera for the stock tint. Only switches between the two
        /// cases are logged.
        /// </summary>
        public Color? GalaxyTint()
        {
            if (!_poseValid)
                return null;
            double fade;
            Color? tint = GalaxyForLens.Tint(_mount.Site.Body, _poseEye, _poseForward, _fov, out fade);
            bool own = tint.HasValue;
            if (!_galaxyLogged || own != _galaxyOwn)
            {
                _galaxyLogged = true;
                _galaxyOwn = own;
                Debug.Log(string.Format("{0} cam={1} event=galaxy-fade {2}", Tag, _flightId, own ? string.Format("at the lens fade={0:F2}", fade) : "as stock (the lens is near the main camera)"));
            }
            return tint;
        }

        public float FovFloor { get { return (float)FovMinNow(); } }

        /// <summary>
        /// True for Direction and Surface aims. These are framed with PointFov rather than the
        /// subject framing smoother.
        /// </summary>
        private bool AimIsPoint
        {
            get { return _aim != null && (_aim.Kind == CommandAimKind.Direction || _aim.Kind == CommandAimKind.Surface); }
        }

        /// <summary>
        /// The effective field-of-view floor is the larger of the lens limit and the optics blur
        /// floor. For example, a 0.01° lens limit with a 0.05° optics floor gives 0.05°.
        /// </summary>
        private double FovMinNow()
        {
            double lens = LensFovMinNow();
            if (!double.IsNaN(_opticsFloor))
                return Math.Max(lens, _opticsFloor);
            return lens;
        }

        private int FullRows { get { return _cam.MaxHeight; } }

        /// <summary>
        /// Turns the optics blur into a field-of-view floor at full frame height and eases it with
        /// OpticsFloorTau. A zero, negative or NaN floor clears it. The first sample, or the first
        /// after Resite, is taken as it is.
        /// </summary>
        private void UpdateOpticsFloor(double blurArcsec, float now)
        {
            double floor = OpticsModel.OpticsFovFloor(0.0, blurArcsec, FullRows);
            if (!(floor > 0.0))
            {
                _opticsFloor = double.NaN;
                return;
            }
            // No earlier sample gives a gap of double.MaxValue, which makes SmoothFov snap.
            double dt = _opticsFloorAt < 0f ? double.MaxValue : now - _opticsFloorAt;
            _opticsFloorAt = now;
            _opticsFloor = double.IsNaN(_opticsFloor) ? floor : CommandCameraMath.SmoothFov(_opticsFloor, floor, dt, OpticsFloorTau, FovSnapAfter);
        }

        /// <summary>
        /// Re-reads the lens limit at most once per real second and logs any change. Between reads
        /// the cached value is returned.
        /// </summary>
        private double LensFovMinNow()
        {
            float now = Time.realtimeSinceStartup;
            if (now - _fovMinCheckedAt < 1f)
                return _fovMin;
            _fovMinCheckedAt = now;
            double fovMin = _fovMinSource();
            if (fovMin != _fovMin)
            {
                Debug.Log(string.Format("{0} cam={1} lens limit {2:G4} -> {3:G4} deg", Tag, _flightId, _fovMin, fovMin));
                _fovMin = fovMin;
            }
            return _fovMin;
        }

        private double FramingMargin { get { return _aim?.FramingMarginM ?? 0.0; } }

        /// <summary>
        /// A subject radius that the fix source cannot supply counts as 2 m.
        /// </summary>
        private double KnownRadius
        {
            get
            {
                double radius = _known.SubjectRadiusM;
                return !double.IsNaN(radius) ? radius : 2.0;
            }
        }

        /// <summary>
        /// Framing radius = subject radius + position uncertainty (craft aims only) + aim margin.
        /// For example, 2 m + 30 m uncertainty + 5 m margin frames a 37 m sphere.
        /// </summary>
        private double FramingRadius
        {
            get { return KnownRadius + (AimIsCraft ? _knownUncertainty : 0.0) + FramingMargin; }
        }

        /// <summary>
        /// Added to the aim point so the camera centres on the craft's shape rather than its
        /// reference point, plus any eased handover offset. It is zero unless the rig follows a
        /// craft subject.
        /// </summary>
        private DVec3 ViewOffset
        {
            get
            {
                if (_mode != SubjectAimMode.Subject || !AimIsCraft)
                    return default(DVec3);
                return _viewOffset + HandoverOffset;
            }
        }

        /// <summary>
        /// Shape known only when following a craft subject and the source returns a finite centre
        /// and half-size. Otherwise Known stays false.
        /// </summary>
        private Shape SubjectShape()
        {
            Shape shape = default(Shape);
            if (_mode == SubjectAimMode.Subject && AimIsCraft)
                shape.Known = _known.SubjectShape(out shape.Centre, out shape.Half) && CommandCameraMath.Finite(shape.Centre) && CommandCameraMath.Finite(shape.Half);
            return shape;
        }

        /// <summary>
        /// With a known shape, the radius is its half-size plus uncertainty and margin, and the
        /// range moves by the shape centre along the view axis. For example, 1000 m with a centre
        /// 20 m ahead gives 1020 m.
        /// </summary>
        private void Framed(double distance, Shape shape, out double radius, out double range)
        {
            radius = shape.Known ? shape.Half + _knownUncertainty + FramingMargin : FramingRadius;
            range = shape.Known ? distance + DVec3.Dot(shape.Centre, _solveForward) : distance;
        }

        /// <summary>
        /// Builds a disabled copy of the far camera in the same parent and local pose, so it
        /// follows the rig. RenderBetweenFarAndNear renders it by hand.
        /// </summary>
        private Camera BuildMidLayer(Camera far)
        {
            GameObject go = new GameObject(string.Format("Kerbcast_{0}_Mid", _flightId));
            Camera mid = go.AddComponent<Camera>();
            mid.CopyFrom(far);
            mid.name = string.Format("Kerbcast_{0}_Mid", _flightId);
            go.transform.parent = far.transform.parent;
            go.transform.localPosition = far.transform.localPosition;
            go.transform.localRotation = far.transform.localRotation;
            mid.enabled = false;
            go.AddComponent<CanvasHack>();
            return mid;
        }

        /// <summary>
        /// Solves the geometry, then sets the fix, slewed view basis, framing fit, blank reason,
        /// bracket and a new track event. Both Poll and PrepareRender call it, and both later read
        /// _solveForward, _solveUp and _solveEye.
        /// </summary>
        private bool Solve(double ut, float now, out DVec3 station, out DVec3 aim, out DVec3 localUp, out DVec3 north, out string occluder)
        {
            TrackUt = ut;
            _solvedAt = now;
            _subjectRead = false;
            // Governance is read before solving so the blank reason and the aim log use the same
            // orders as this solve.
            bool governed = _authority != null && _authority.Registered;
            bool timedOut = governed && _authority.TimedOut(Time.realtimeSinceStartup);
            CommandFeedOrders orders = governed ? _authority.Orders(_flightId) : null;
            bool solved = SolveGeometry(ut, out station, out aim, out localUp, out north, out occluder);
            // Comes after SolveGeometry because SolveGeometry decides whether a placeholder is in
            // use.
            NoteWaiting(ut);
            if (!solved)
                ForgetHandover();
            // SolveGeometry returns success in Hold and Wait modes without setting a fix, so the
            // fix and its flags are cleared here for those modes as well as for a failed solve.
            if (!solved || _mode != SubjectAimMode.Subject)
            {
                HasFix = false;
                Occluded = false;
                Blocker = "";
                Sunlit = false;
            }
            if (solved)
            {
                bool changed;
                // A jump without a change means only the world-model generation moved. Only that
                // case is offered to EaseHandover, which can absorb the step as an eased offset.
                bool jumped = AimJumped(ut, out changed);
                double clock = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
                bool dropped;
                bool handedOver = EaseHandover(jumped && !changed, changed, double.IsNaN(_slewAt) ? double.MaxValue : clock - _slewAt, double.IsNaN(_slewUt) ? double.NaN : ut - _slewUt, out dropped);
                // A new aim, subject, site or mode drops any eased view offset and moves straight
                // to the new shape centre.
                if (changed)
                {
                    Shape shape = SubjectShape();
                    _viewOffset = shape.Known ? shape.Centre : default(DVec3);
                }
                // The unit look direction goes through AimSlew. It snaps when a jump was not
                // absorbed by a handover or an easing handover was dropped. A zero distance leaves
                // the zero vector unslewed.
                DVec3 toward = aim + ViewOffset - station;
                double distance = toward.Magnitude;
                DVec3 look = distance > 0.0
                    ? _slew.Step(toward * (1.0 / distance), double.IsNaN(_slewAt) ? double.MaxValue : clock - _slewAt, double.IsNaN(_slewUt) ? 0.0 : ut - _slewUt, (jumped && !handedOver) || dropped, _fov)
                    : toward;
                // The timestamps are stored after the step so the next solve measures its gap from
                // this one.
                _slewAt = clock;
                _slewUt = ut;
                NoteSlew(ut, now);
                // Rebuilds forward and up looking from the station along the slewed direction,
                // with local up and north as references.
                CommandCameraMath.AimBasis(station, station + look * distance, localUp, north, out _solveForward, out _solveUp);
                _solveEye = station;
            }
            double radius, range;
            // Uses RangeM from the previous fix when this solve had none. FramingFits is forced
            // true while there is no fix.
            Framed(RangeM, SubjectShape(), out radius, out range);
            FramingFits = !HasFix || CommandCameraMath.FramingFits(radius, range, _fovMax);
            Blank = CommandCameraMath.BlankReason(governed, timedOut, orders != null ? orders.Blank : null, VantageLost, _authority?.SilentText);
            // With no other reason to blank, a network that can place nothing blanks the picture
            // as "no vantage".
            if (Blank == null && Network != null && Network.NothingPlaceable)
                Blank = "no vantage";
            UpdateBracket(now);
            NoteGovernance(ut, governed);
            OccludedSinceUt = CommandCameraMath.OccludedSince(Occluded, OccludedSinceUt, ut);
            _events.Record(new CommandTrackEvent(ut, Occluded, Blocker, Sunlit, Blank, false));
            return solved;
        }

        /// <summary>
        /// Places the station, reads the subject, picks the aim point for the current mode and aim
        /// kind, and then runs occlusion, sunlight and drawn checks from the station. It returns
        /// false when the vantage or body cannot be placed or a point aim cannot be resolved.
        /// </summary>
        private bool SolveGeometry(double ut, out DVec3 station, out DVec3 aim, out DVec3 localUp, out DVec3 north, out string occluder)
        {
            station = default(DVec3);
            aim = default(DVec3);
            localUp = default(DVec3);
            north = default(DVec3);
            occluder = null;
            _aimedBody = null;
            _placeholder = PlaceholderAim.None;
            _mode = SubjectAimMode.Subject;
            ForgetDrawn();
            CommandCameraSite site = _mount.Site;
            Vector3d vantage = default(Vector3d);
            string vantageSource = null;
            // A vantage that cannot be placed this UT fails the solve. A site with no vantage sits
            // on its body's surface instead.
            if (site.HasVantage && !site.TryVantagePosition(ut, out vantage, out vantageSource))
            {
                _truthPlace.Reset();
                return false;
            }
            CelestialBody body = site.Body;
            if (body == null)
            {
                _truthPlace.Reset();
                return false;
            }
            Planetarium.CelestialFrame frame = body.BodyFrame;
            DVec3 centre = ToD(body.position);
            // A placed vantage gives the station directly. Otherwise the site's latitude,
            // longitude and altitude are turned into a world position from the body frame axes and
            // radius.
            station = vantageSource != null
                ? ToD(vantage)
                : CommandCameraMath.SurfacePosition(centre, ToD(frame.X), ToD(frame.Y), ToD(frame.Z), body.Radius, site.Latitude, site.Longitude, site.Altitude);
            _vantageSource = vantageSource;
            _stationFromOrigin = station.Magnitude;
            localUp = (station - centre).Normalized;
            DVec3 axis = ToD(frame.Z);
            // North is the body frame's Z axis with its Y and Z parts exchanged, the same axis
            // swap used for the anchor vector in AddOwnAnchors.
            north = new DVec3(axis.X, axis.Z, axis.Y);
            CraftFix fix = PlacedSubject(ut, station, body);
            // Uncertainty counts only for a positioned fix with a positive value, so a listed
            // subject frames at its bare radius.
            _knownUncertainty = fix.Positioned && fix.UncertaintyM > 0.0 ? fix.UncertaintyM : 0.0;
            _subjectRead = true;
            _subjectState = fix.State;
            _subjectRefusalCode = fix.RefusalCode;
            _subjectRefusalText = fix.RefusalText;
            bool pointAim = !AimIsCraft;
            CelestialBody aimBody;
            if (!pointAim)
            {
                // SubjectWait steps between following, holding and waiting, using whether the wait
                // key changed and whether the fix is positioned.
                _mode = _wait.Step(WaitKeyChanged(), fix.Positioned);
                if (_mode != SubjectAimMode.Subject)
                {
                    ForgetDrawn();
                    if (_mode == SubjectAimMode.Hold)
                    {
                        // Hold needs a surface place recorded by an earlier positioned fix.
                        // Without one the solve fails.
                        if (_heldBody == null)
                            return false;
                        aim = ToD(_heldBody.GetWorldSurfacePosition(_heldLat, _heldLon, _heldAlt));
                    }
                    else
                    {
                        _placeholder = CommandCameraMath.PlaceholderFor(site.HasVantage, site.HasLaunchPoint);
                        aim = PlaceholderPoint(_placeholder, body, station, localUp);
                    }
                    // Hold and Wait return here. They skip occlusion and sunlight, so Solve clears
                    // those flags.
                    _lastAimPoint = aim;
                    _lastDistance = (aim - station).Magnitude;
                    _frameBody = body;
                    return true;
                }
                aim = fix.World;
                aimBody = fix.Body;
                if (aimBody != null)
                {
                    // Records the fix as an up-frame offset from its body for the next handover.
                    // It also stores the fix's latitude, longitude and altitude on the pictured
                    // reference body, or on the fix body, so Hold can go back to it.
                    _aimedBody = aimBody;
                    _aimedAbout = KinematicsWorld.Now().Zup.FromWorld(aim - ToD(aimBody.position));
                    _aimedAt = _knownDrawnAt;
                    Vector3d world = new Vector3d(aim.X, aim.Y, aim.Z);
                    _heldBody = _holdAbout ?? aimBody;
                    _heldLat = _heldBody.GetLatitude(world, false);
                    _heldLon = _heldBody.GetLongitude(world, false);
                    _heldAlt = _heldBody.GetAltitude(world);
                }
            }
            else if (_aim.Kind == CommandAimKind.Direction)
            {
                // Direction aims use the subject's current range when it is positioned, so the
                // aimed point lies at the subject's distance.
                double range = fix.Positioned ? (fix.World - station).Magnitude : DirectionDefaultRangeM;
                aim = DirectionPoint(body, station, localUp, _aim.Azimuth, _aim.Elevation, range);
                aimBody = body;
            }
            else
            {
                double lightS;
                bool placed = ResolveAim(_aim, _aimOrbit, ut, station, body, out aim, out aimBody, out lightS);
                NoteAimLight(ut, placed, lightS);
                if (!placed)
                {
                    ForgetDrawn();
                    return false;
                }
            }
            _lastAimPoint = aim;
            long started = Stopwatch.GetTimestamp();
            _occlusion.UseSite(site);
            // The drawn picture is used for occlusion when a point aim other than Direction runs
            // with finite light speed, or when a craft aim was placed from the picture.
            bool readDrawn = pointAim ? _aim.Kind != CommandAimKind.Direction && LightTime.LightSpeed.HasValue : AimFromPicture;
            string source;
            // The subject's radius counts in the occlusion test only for craft aims. Points are
            // treated as having no size.
            occluder = readDrawn
                ? _occlusion.FindDrawnOccluder(_cam.Picture, station, aim, out source, pointAim ? 0.0 : KnownRadius)
                : _occlusion.FindOccluder(station, aim, out source, pointAim ? 0.0 : KnownRadius);
            double distance = (aim - station).Magnitude;
            _lastDistance = distance;
            HasFix = true;
            RangeM = distance;
            ElevationDeg = CommandCameraMath.ElevationDeg(aim - station, localUp);
            Occluded = occluder != null;
            Blocker = occluder ?? "";
            UpdateSunlit(ut, distance, aim, readDrawn);
            SolveDrawn(station, aim, distance, !pointAim && _known.KnowsWhatIsDrawn, readDrawn, aimBody);
            double ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            // Exponential average. For example, a 2.0 ms average and a 3.0 ms sample give 2.1 ms.
            _occlusionMs = _occlusionMs > 0.0 ? _occlusionMs + OcclusionMsAlpha * (ms - _occlusionMs) : ms;
            NoteTargetAndOcclusion(ut, distance, aimBody, DrawnOrAim(aim), occluder, source);
            return true;
        }

        /// <summary>
        /// The eased handover offset, turned from the up frame into world axes, or zero while no
        /// handover eases.
        /// </summary>
        private DVec3 HandoverOffset
        {
            get
            {
                if (!_handover.Easing)
                    return default(DVec3);
                return KinematicsWorld.Now().Zup.ToWorld(_handover.Offset);
            }
        }

        /// <summary>
        /// Absorbs a world-model step in the subject's position as an offset that eases to zero,
        /// instead of a jump in the aim. It resets when not following a craft, when the aim
        /// changed, or when the craft's body changed since the last solve. It returns whether a new
        /// handover started.
        /// </summary>
        private bool EaseHandover(bool published, bool changed, double dt, double utStep, out bool dropped)
        {
            bool eligible = _mode == SubjectAimMode.Subject && AimIsCraft && _aimedBody != null;
            bool handedOver = false;
            bool wasEasing = _handover.Easing;
            if (!eligible || changed || _handoverBody != _aimedBody)
            {
                _handover.Reset();
            }
            else if (published)
            {
                // Widest is worked out from the field of view in radians with π/4 as the other
                // argument to WidestRad, and is passed on as the handover limit.
                double widest = AimHandover.WidestRad(_fov * Math.PI / 180.0, Math.PI / 4.0);
                // If the placement UT stepped as far as the solve UT, the previous and current
                // body-relative offsets are compared directly. Otherwise the subject is re-read
                // along its path at the previous placement UT, turned with the lens body's spin,
                // and compared from there.
                if (AimHandover.InstantStepped(_subjectPlacedUt - _handoverUt, utStep))
                {
                    handedOver = _handover.Handover(_handoverAbout, _aimedAbout, _lastDistance, widest);
                }
                else
                {
                    CraftFix then = Turned(_known.SubjectAlong(_handoverUt), in _lensSpin, _handoverUt, _handoverAt);
                    if (then.Positioned && then.Body == _aimedBody)
                    {
                        DVec3 about = KinematicsWorld.Now().Zup.FromWorld(then.World - ToD(_aimedBody.position));
                        handedOver = _handover.Handover(_handoverAbout, about, _lastDistance, widest);
                    }
                }
            }
            // An easing handover ended without an aim change. Solve then snaps the slew.
            dropped = wasEasing && !_handover.Easing && !changed;
            // The settle floor scales with range and field of view. For example, 100 km at 1°
            // gives 100000 × 0.01745 / 4320 ≈ 0.40 m.
            double floor = _lastDistance * (1.0 / 4320.0) * _fov * Math.PI / 180.0;
            _handover.Step(_frames.Clip(dt), AimHandover.TauS, 1.0, floor);
            // Stores this solve's placement for the next call. The body is kept only when
            // eligible, so a skipped solve forces a reset.
            _handoverBody = eligible ? _aimedBody : null;
            _handoverAbout = _aimedAbout;
            _handoverAt = _aimedAt;
            _handoverUt = _subjectPlacedUt;
            return handedOver;
        }

        private void ForgetHandover()
        {
            _handover.Reset();
            _handoverBody = null;
        }

        private bool WaitKeyChanged()
        {
            return _waitKey.Changed(_aim, _known.SubjectPersistentId, _mount.Site.VantagePersistentId, _siteGeneration);
        }

        /// <summary>
        /// Compares the current aim key and world-model generation with the previous solve's and
        /// stores the new ones. changed covers aim, subject, vantage, site and mode, and jumped
        /// also covers a new generation.
        /// </summary>
        private bool AimJumped(double ut, out bool changed)
        {
            uint subject = _known.SubjectPersistentId;
            uint vantage = _mount.Site.VantagePersistentId;
            WorldModelStore store = _authority != null ? _authority.WorldModel : null;
            WorldModelSnapshot snapshot = store != null ? store.Capture(Time.frameCount, ut).Snapshot : null;
            long generation = snapshot != null ? snapshot.Generation : 0L;
            changed = !CommandAim.SameAs(_aim, _jumpAim) || subject != _jumpSubject || vantage != _jumpVantage || _siteGeneration != _jumpSite || _mode != _jumpMode;
            bool jumped = changed || generation != _jumpGeneration;
            _jumpMode = _mode;
            _jumpAim = _aim;
            _jumpSubject = subject;
            _jumpVantage = vantage;
            _jumpSite = _siteGeneration;
            _jumpGeneration = generation;
            return jumped;
        }

        /// <summary>
        /// Logs slew starts and ends at most once per SlewLogSeconds. Edges inside the window are
        /// held back and counted, and the next due log carries the count and the largest offset
        /// seen in the window.
        /// </summary>
        private void NoteSlew(double ut, float now)
        {
            bool slewing = _slew.Slewing;
            bool edge = slewing != _slewLogged;
            _slewLogged = slewing;
            double offsetDeg = _slew.OffsetRad * 180.0 / Math.PI;
            bool due = now - _slewLogAt >= SlewLogSeconds;
            if (edge && !due)
            {
                _slewPending = true;
                if (slewing)
                {
                    _slewQuiet++;
                    _slewQuietMaxDeg = Math.Max(_slewQuietMaxDeg, offsetDeg);
                }
                return;
            }
            // With no edge, a line is written only when the window has elapsed and an edge was
            // held back.
            if (!edge && (!due || !_slewPending))
                return;
            _slewLogAt = now;
            _slewPending = false;
            string quiet = _slewQuiet > 0 ? string.Format(" unloggedStarts={0} unloggedMaxOffsetDeg={1:F3}", _slewQuiet, _slewQuietMaxDeg) : "";
            _slewQuiet = 0;
            _slewQuietMaxDeg = 0.0;
            if (edge)
            {
                Debug.Log(string.Format("{0} cam={1} UT={2} event={3}", Tag, _flightId, F(ut), slewing ? "slew-start" : "slew-end")
                    + (slewing ? string.Format(" offsetDeg={0:F3}", offsetDeg) : "") + quiet);
                return;
            }
            Debug.Log(string.Format("{0} cam={1} UT={2} event=slews slewing={3}{4}", Tag, _flightId, F(ut), slewing, quiet));
        }

        /// <summary>
        /// Logs only on entering or leaving the waiting state.
        /// </summary>
        private void NoteWaiting(double ut)
        {
            bool waiting = WaitingForTarget;
            if (waiting == _waitingLogged)
                return;
            _waitingLogged = waiting;
            Debug.Log(string.Format("{0} cam={1} UT={2} event={3}", Tag, _flightId, F(ut), waiting ? string.Format("waiting-for-target placeholder={0}", _placeholder) : "waiting-end"));
        }

        private void ForgetDrawn()
        {
            _drawnOk = false;
        }

        /// <summary>
        /// Places this lens in the shared picture and asks the drawn subject where it is shown. It
        /// then logs the drawn light state: 0 not located, 1 shown now, 2 shown in the past. Lines
        /// are limited to one per LightLogSeconds.
        /// </summary>
        private void LocateDrawn(double ut, DVec3 station, CelestialBody lensBody)
        {
            PictureLens lens = LensAt(ut, station, lensBody);
            _cam.Picture.Place(lens);
            _drawnOk = _drawn.TryLocate(lens, out _drawnPos, out _drawnBody);
            _drawnAbout = _drawn.ShownAbout;
            // Without light speed the state is -1. The off line is written only when leaving a
            // logged state.
            if (!LightTime.LightSpeed.HasValue)
            {
                if (_drawnLight != -1)
                    Debug.Log(string.Format("{0} cam={1} UT={2} event=drawn-light state=off", Tag, _flightId, F(ut)));
                _drawnLight = -1;
                return;
            }
            int state = !_drawnOk ? 0 : _drawn.ShownPast ? 2 : 1;
            bool onConic = state == 2 && _drawn.ShownOnConic;
            float now = Time.unscaledTime;
            if ((state == _drawnLight && onConic == _drawnOnConic) || now - _lightLoggedAt < LightLogSeconds)
                return;
            _drawnLight = state;
            _drawnOnConic = onConic;
            _lightLoggedAt = now;
            Debug.Log(string.Format("{0} cam={1} UT={2} event=drawn-light state={3} ", Tag, _flightId, F(ut), CommandCameraMath.DrawnLightName(state))
                + "lightTimeS=" + (state == 2 ? (ut - _drawn.ShownUt).ToString("F3", CultureInfo.InvariantCulture) : "0")
                + (state == 2 ? " source=" + (onConic ? "orbit" : "history") : ""));
        }

        /// <summary>
        /// Logs a point aim's light state. A new aim object logs at once. Otherwise the line waits
        /// for the state rule in AimLightLogDue and the LightLogSeconds spacing.
        /// </summary>
        private void NoteAimLight(double ut, bool placed, double lightS)
        {
            int state = CommandCameraMath.DrawnLightState(LightTime.LightSpeed.HasValue, placed, lightS);
            bool newAim = !ReferenceEquals(_aim, _aimLightFor);
            if (!CommandCameraMath.AimLightLogDue(state, _aimLight, newAim))
                return;
            float now = Time.unscaledTime;
            if (!newAim && now - _aimLightLoggedAt < LightLogSeconds)
                return;
            _aimLight = state;
            _aimLightFor = _aim;
            _aimLightLoggedAt = now;
            Debug.Log(string.Format("{0} cam={1} UT={2} event=drawn-light state={3} ", Tag, _flightId, F(ut), CommandCameraMath.DrawnLightName(state))
                + string.Format("lightTimeS={0} aim={1}", state == 2 ? lightS.ToString("F3", CultureInfo.InvariantCulture) : "0", _aim.Kind));
        }

        /// <summary>
        /// The lens key is this camera's own, and the vantage id records which craft the lens rides
        /// on.
        /// </summary>
        private PictureLens LensAt(double ut, DVec3 station, CelestialBody lensBody)
        {
            return new PictureLens { Key = PictureLens.OwnKey(_flightId), Ut = ut, Point = station, Body = lensBody, Rides = _mount.Site.VantagePersistentId };
        }

        /// <summary>
        /// Speed bound between a body and the kept frame, used by the fix source for its kept
        /// history. NaN when either body is unknown.
        /// </summary>
        private double KeptToFrame(double ownSpeed, int bodyIndex)
        {
            CelestialBody body = KinematicsWorld.Now().Body(bodyIndex);
            if (body == null || _keptFrame == null)
                return double.NaN;
            return CommandCameraForecast.SpeedBound(ownSpeed, body, _keptFrame);
        }

        /// <summary>
        /// Finds where the subject is seen from the station once light delay is counted. It solves
        /// for the past instant whose light reaches the station now, in the frame shared by the
        /// lens body and the subject's body, and holds that instant from stepping back. Without
        /// light speed or a lens body the fix is taken at the solve UT.
        /// </summary>
        private CraftFix KnownSubject(double ut, DVec3 station, CelestialBody lensBody)
        {
            _subjectUt = ut;
            _subjectPlacedUt = ut;
            double? lightSpeed = LightTime.LightSpeed;
            if (!lightSpeed.HasValue || lensBody == null)
            {
                _knownHold.Reset();
                return _known.Subject(ut);
            }
            CraftFix fix = _known.Subject(ut);
            if (!fix.Positioned || fix.Body == null)
                return fix;
            // A new subject id drops the hold, because the last shown instant belonged to another
            // craft.
            if (fix.PersistentId != _knownHoldPid)
            {
                _knownHold.Reset();
                _knownHoldPid = fix.PersistentId;
            }
            KeplerBodyTree tree = KeplerBodyTree.World;
            int lensIndex = lensBody.flightGlobalsIndex;
            _lensSpin = SpinOf(lensBody);
            _knownDrawnAt = LensBodyDrawnAt(ut, station, lensBody);
            BodyMotion motion;
            double motionSinceUt;
            double motionUntilUt;
            bool hasMotion = _known.SubjectMotion(ut, out motion, out motionSinceUt, out motionUntilUt) && motion.Body != null;
            // A craft fixed to the lens body's surface keeps the same place relative to the lens.
            // Only its light delay changes the shown instant, so the body-fixed shortcut replaces
            // the path search.
            if (hasMotion && motion.Kind == BodyMotionKind.Surface && motion.Body == lensBody && !double.IsInfinity(motionSinceUt))
            {
                _knownHold.Reset();
                // Only the uncertainty and the shown UT come from the past fix. The world position
                // stays the current one, because the craft does not move against the lens.
                double pastUt = PastInstant.BodyFixedInstant((station - fix.World).Magnitude, ut, lightSpeed.Value, motionSinceUt);
                CraftFix then = _known.Subject(pastUt);
                if (then.Positioned)
                    fix.UncertaintyM = then.UncertaintyM;
                _subjectUt = pastUt;
                DVec3 onDrawn;
                if (!_known.KnowsWhatIsDrawn && AimOnDrawnBody(lensBody, fix.World, out onDrawn))
                    fix.World = onDrawn;
                return fix;
            }
            // The search runs in the frame of the nearest common ancestor of the lens body and the
            // subject's body in the body tree.
            int frame = PastInstant.CommonAncestor(ref tree, lensIndex, fix.Body.flightGlobalsIndex);
            double firstUt = double.NaN;
            int firstFrame = -1;
            // Two passes at most. If the instant found in the first frame puts the subject under a
            // different common ancestor, the search repeats once in that frame. When the second
            // pass fails, the first result is used.
            for (int pass = 0; pass < 2; pass++)
            {
                CelestialBody frameBody = tree.Body(frame);
                if (frameBody == null)
                    break;
                // along reads the subject along its path and listed reads its listed fix. Both go
                // to SolveAlong.
                KnownPath along = new KnownPath { Source = _known, Tree = tree, Frame = frame, Along = true, Spin = _lensSpin, T = ut };
                KnownPath listed = along;
                listed.Along = false;
                double keptFrom = _known.SubjectKeptFromUt;
                double earliest = keptFrom < motionSinceUt ? keptFrom : motionSinceUt;
                // The search floor is the later of the history read-back floor and the earlier of
                // the motion start and ut − 2·distance/c. For example, 3×10⁸ m at 3×10⁸ m/s allows
                // looking back to ut − 2 s.
                double floor = Math.Max(PastInstant.ReadBackFloor(earliest), Math.Min(motionSinceUt, ut - 2.0 * (station - fix.World).Magnitude / lightSpeed.Value));
                double fromUt = double.IsInfinity(floor) ? motionSinceUt : floor;
                double speed = hasMotion ? CommandCameraForecast.SpeedBound(motion, frameBody, fromUt, ut) : 0.0;
                // When the search reaches back before the current motion segment, the kept
                // history's speed bound against this frame is also counted, and the larger bound
                // is used.
                if (hasMotion && fromUt < motionSinceUt)
                {
                    _keptFrame = frameBody;
                    double keptSpeed = _known.SubjectKeptSpeedBound(PastInstant.ReadBackFloor(earliest), motionSinceUt, _keptToFrame);
                    if (keptSpeed > speed)
                        speed = keptSpeed;
                }
                // A subject moving with the lens body but not live also gets a bound for the
                // body's turning over the search span.
                if (hasMotion && motion.Body == lensBody && !fix.Live)
                {
                    double span = ut - fromUt;
                    double lensFromCentre = (station - ToD(lensBody.position)).Magnitude;
                    speed += PastInstant.TurnSpeedBoundAbout(in _lensSpin, lensIndex, speed, span, (fix.World - ToD(lensBody.position)).Magnitude + speed * span, lensFromCentre, lightSpeed.Value, CommandCameraForecast.BodySpeedBound(lensBody, frameBody));
                }
                DVec3 lens = station - ToD(frameBody.position);
                double shownUt;
                // A non-default result from SolveAlong leaves no usable instant. On the first pass
                // the loop ends in a listed fix. On the second, the first pass's instant and frame
                // are used.
                if (PastInstant.SolveAlong(ref along, ref listed, lens, ut, lightSpeed.Value, speed, motionSinceUt, ut, out shownUt, earliest) != default)
                {
                    if (pass == 0)
                        break;
                    shownUt = firstUt;
                    frame = firstFrame;
                    frameBody = tree.Body(frame);
                    along.Frame = frame;
                    lens = station - ToD(frameBody.position);
                    return HeldKnown(ref along, lens, station, ut, lightSpeed.Value, lensIndex, shownUt);
                }
                CraftFix shown = _known.SubjectAlong(shownUt);
                int shownFrame = shown.Body != null ? PastInstant.CommonAncestor(ref tree, lensIndex, shown.Body.flightGlobalsIndex) : frame;
                if (shownFrame != frame && pass != 1)
                {
                    firstUt = shownUt;
                    firstFrame = frame;
                    frame = shownFrame;
                }
                else
                {
                    // On the second pass, if the frames still disagree and the first instant is
                    // earlier, the first instant and frame are kept.
                    if (shownFrame != frame && firstUt < shownUt)
                    {
                        shownUt = firstUt;
                        frameBody = tree.Body(firstFrame);
                        along.Frame = firstFrame;
                        lens = station - ToD(frameBody.position);
                    }
                    return HeldKnown(ref along, lens, station, ut, lightSpeed.Value, lensIndex, shownUt);
                }
            }
            // No frame or solution gives a listed fix, which has no position for the camera to
            // use.
            _knownHold.Reset();
            fix.State = CraftFixState.Listed;
            return fix;
        }

        /// <summary>
        /// Decides where the subject is placed for this solve. If the fix source cannot say what is
        /// drawn, or light time is off, it uses the rig's own light-time solution. Otherwise it
        /// steps a filter choosing the drawn picture, a kept earlier picture place, no fix, or the
        /// source's fix.
        /// </summary>
        private CraftFix PlacedSubject(double ut, DVec3 station, CelestialBody body)
        {
            _placed = TruthAimPlace.Source;
            _holdAbout = null;
            _knownDrawnAt = ut;
            if (!_known.KnowsWhatIsDrawn || !LightTime.LightSpeed.HasValue)
            {
                _truthPlace.Reset();
                CraftFix known = KnownSubject(ut, station, body);
                LocateDrawn(ut, station, body);
                return known;
            }
            // A change of aim, subject, vantage or site restarts the placement filter.
            if (_placeKey.Changed(_aim, _known.SubjectPersistentId, _mount.Site.VantagePersistentId, _siteGeneration))
                _truthPlace.Reset();
            CraftFix fix = _known.Subject(ut);
            LocateDrawn(ut, station, body);
            TruthAimPlace wanted = CommandCameraMath.TruthAimPlaceFor(AimIsCraft, fix.PersistentId != 0u && _drawn.PersistentId == fix.PersistentId, _drawnOk, _drawn.ShownPast, _drawn.LightGone);
            _placed = _truthPlace.Step(wanted, _drawnOk);
            switch (_placed)
            {
                case TruthAimPlace.Drawn:
                    // Stores the drawn place relative to the body it is shown about, or its own
                    // body, so the Kept case can rebuild it as that body moves.
                    _keptAbout = _drawnAbout ?? _drawnBody;
                    _keptBody = _drawnBody;
                    _keptOffset = KinematicsWorld.Now().Zup.FromWorld(_drawnPos - ToD(_keptAbout.position));
                    _keptUt = _drawn.ShownUt;
                    return AsPictured(fix, _drawnPos, _drawnBody, _keptAbout, _drawn.ShownUt);
                case TruthAimPlace.Kept:
                    return AsPictured(fix, ToD(_keptAbout.position) + KinematicsWorld.Now().Zup.ToWorld(_keptOffset), _keptBody, _keptAbout, _keptUt);
                case TruthAimPlace.NoFix:
                    _knownHold.Reset();
                    fix.State = CraftFixState.Listed;
                    fix.Body = null;
                    return fix;
                default:
                    {
                        CraftFix known = KnownSubject(ut, station, body);
                        double pathFrom = _known.SubjectPathFromUt;
                        // A fix shown before the start of the known path is refused unless
                        // TruthPathHolds accepts the bodies the history records at that instant
                        // and just before the path begins.
                        if (known.Positioned && known.Body != null && _subjectUt < pathFrom
                            && !CommandCameraMath.TruthPathHolds(_subjectUt, pathFrom, known.Body.flightGlobalsIndex, HistoryBody(known.PersistentId, _subjectUt), HistoryBody(known.PersistentId, pathFrom - PathStartBeforeUt)))
                        {
                            _knownHold.Reset();
                            known.State = CraftFixState.Listed;
                            known.Body = null;
                            return known;
                        }
                        // When the picture shows this craft at the present, the shown picture time
                        // becomes the subject's UT.
                        if (_drawnOk && !_drawn.ShownPast && _drawn.PersistentId == known.PersistentId)
                        {
                            _subjectUt = _drawn.ShownUt;
                            _subjectPlacedUt = _drawn.ShownUt;
                        }
                        return known;
                    }
            }
        }

        /// <summary>
        /// Marks the fix as positioned at the pictured place and time, and clears any refusal. The
        /// hold is reset because the instant now comes from the picture.
        /// </summary>
        private CraftFix AsPictured(CraftFix fix, DVec3 world, CelestialBody body, CelestialBody about, double placedUt)
        {
            _knownHold.Reset();
            fix.State = CraftFixState.Positioned;
            fix.RefusalCode = null;
            fix.RefusalText = null;
            fix.World = world;
            fix.Body = body;
            fix.Live = false;
            _holdAbout = about;
            _subjectUt = placedUt;
            _subjectPlacedUt = placedUt;
            return fix;
        }

        /// <summary>
        /// Index of the body the light history records for the craft at that UT, or -1 when the
        /// history has no state for it.
        /// </summary>
        private static int HistoryBody(uint pid, double ut)
        {
            HistoryState state;
            if (!LightHistoryHost.History.TryStateAt(pid, ut, out state))
                return -1;
            return state.Body;
        }

        private bool AimFromPicture
        {
            get { return _placed == TruthAimPlace.Drawn || _placed == TruthAimPlace.Kept; }
        }

        /// <summary>
        /// Keeps the shown instant from going back before what the hold allows. If the hold's
        /// instant is later and the path reaches it, the hold's frame and instant replace the
        /// solved ones. Then the hold and the subject UTs are updated, and the fix is read along
        /// its path turned by the lens spin.
        /// </summary>
        private CraftFix HeldKnown(ref KnownPath path, DVec3 lens, DVec3 station, double ut, double lightSpeed, int lensIndex, double shownUt)
        {
            double heldFrom = _knownHold.NotBefore(ut, 0L, lightSpeed, lensIndex);
            if (heldFrom > shownUt)
            {
                KnownPath held = path;
                CelestialBody heldBody = path.Tree.Body(_knownHold.Frame);
                if (heldBody != null)
                    held.Frame = _knownHold.Frame;
                DVec3 heldLens = heldBody != null ? station - ToD(heldBody.position) : lens;
                if (PastInstant.Arrived(ref held, heldLens, ut, lightSpeed, heldFrom))
                {
                    path = held;
                    shownUt = heldFrom;
                }
            }
            _knownHold.Shown(ut, shownUt, 0L, lightSpeed, lensIndex, path.Frame);
            _subjectUt = shownUt;
            _subjectPlacedUt = shownUt;
            return Turned(_known.SubjectAlong(shownUt), in path.Spin, shownUt, _knownDrawnAt);
        }

        /// <summary>
        /// UT at which the lens body is drawn. When the picture cannot place the lens body, the
        /// delay it returns is added to the solve UT. Sources that know what is drawn use the solve
        /// UT.
        /// </summary>
        private double LensBodyDrawnAt(double ut, DVec3 station, CelestialBody lensBody)
        {
            if (_known.KnowsWhatIsDrawn)
                return ut;
            _cam.Picture.Place(LensAt(ut, station, lensBody));
            double dt;
            DVec3 drawnAt;
            if (!_cam.Picture.TryDrawnBody(lensBody, out drawnAt, out dt))
                return ut + dt;
            return ut;
        }

        /// <summary>
        /// Spin data for a body. A root body, or one with a NaN sphere of influence, is given an
        /// infinite sphere.
        /// </summary>
        internal static BodySpin SpinOf(CelestialBody body)
        {
            if (body == null)
                return default(BodySpin);
            bool root = body.referenceBody == null || body.referenceBody == body;
            double soi = root || double.IsNaN(body.sphereOfInfluence) ? double.PositiveInfinity : body.sphereOfInfluence;
            return BodySpin.Of(body.flightGlobalsIndex, CommandCameraOcclusion.Spin(body), body.Radius, body.inverseRotThresholdAltitude, soi);
        }

        /// <summary>
        /// Turns a fix's body-relative offset from its own UT to time t with the given spin.
        /// Unpositioned or bodiless fixes pass through unchanged.
        /// </summary>
        private static CraftFix Turned(CraftFix fix, in BodySpin spin, double ut, double t)
        {
            if (!fix.Positioned || fix.Body == null)
                return fix;
            DVec3 centre = ToD(fix.Body.position);
            fix.World = centre + PastInstant.KnownTurned(in spin, fix.Body.flightGlobalsIndex, fix.World - centre, fix.Live, ut, t);
            return fix;
        }

        /// <summary>
        /// Works out distance, occlusion and sunlight for the drawn subject. When the drawn place
        /// is the aim, the aim's results are reused unless the picture moves bodies and the aim was
        /// not read from the picture. A drawn place elsewhere is tested by itself.
        /// </summary>
        private void SolveDrawn(DVec3 station, DVec3 aim, double distance, bool aimIsDrawn, bool readDrawn, CelestialBody aimBody)
        {
            if (_drawnOk)
            {
                string source;
                if (aimIsDrawn || (aim - _drawnPos).Magnitude < 0.001)
                {
                    _drawnDistance = distance;
                    bool moves = !readDrawn && _cam.Picture.MovesBodies();
                    _drawnOccluded = moves ? _occlusion.FindDrawnOccluder(_cam.Picture, station, _drawnPos, out source, _drawn.Radius) != null : Occluded;
                    _drawnSunlit = moves ? IsDrawnSunlit(_drawnPos) : Sunlit;
                }
                else
                {
                    _drawnDistance = (_drawnPos - station).Magnitude;
                    _drawnOccluded = _occlusion.FindDrawnOccluder(_cam.Picture, station, _drawnPos, out source, _drawn.Radius) != null;
                    _drawnSunlit = IsDrawnSunlit(_drawnPos);
                }
            }
            // The frame body, checked for scaled-mesh skew, is the drawn subject's body when it is
            // located, and the aim's body otherwise.
            _frameBody = _drawnOk ? _drawnBody : aimBody;
        }

        private DVec3 DrawnOrAim(DVec3 aim)
        {
            return _drawnOk ? _drawnPos : aim;
        }

        /// <summary>
        /// Local north and east come from finite steps of 0.01° in latitude and longitude. Above
        /// 89° latitude the step goes south and is negated, so it stays northward without stepping
        /// past the pole.
        /// </summary>
        private DVec3 DirectionPoint(CelestialBody body, DVec3 station, DVec3 localUp, double azimuth, double elevation, double range)
        {
            Vector3d at = new Vector3d(station.X, station.Y, station.Z);
            double lat = body.GetLatitude(at, false);
            double lon = body.GetLongitude(at, false);
            double alt = body.GetAltitude(at);
            double sign = lat > 89.0 ? -1.0 : 1.0;
            DVec3 here = ToD(body.GetWorldSurfacePosition(lat, lon, alt));
            DVec3 northward = (ToD(body.GetWorldSurfacePosition(lat + sign * 0.01, lon, alt)) - here) * sign;
            DVec3 eastward = ToD(body.GetWorldSurfacePosition(lat, lon + 0.01, alt)) - here;
            DVec3 direction = CommandCameraMath.DirectionVector(localUp, northward, eastward, azimuth, elevation);
            // A range of one metre or less, or NaN, falls back to the default range.
            if (!(range > 1.0))
                range = DirectionDefaultRangeM;
            return station + direction * range;
        }

        /// <summary>
        /// Launch-site placeholders aim 10 m above the launch point. Mount-forward aims 10 km along
        /// the vantage's forward when it has one. Anything else aims at azimuth 90°, elevation 0 at
        /// 10 km.
        /// </summary>
        private DVec3 PlaceholderPoint(PlaceholderAim placeholder, CelestialBody body, DVec3 station, DVec3 localUp)
        {
            CommandCameraSite site = _mount.Site;
            if (placeholder == PlaceholderAim.LaunchSite)
                return ToD(body.GetWorldSurfacePosition(site.LaunchLatitude, site.LaunchLongitude, site.LaunchAltitude + 10.0));
            Vector3d forward;
            if (placeholder == PlaceholderAim.MountForward && site.TryVantageForward(out forward))
                return station + ToD(forward).Normalized * DirectionDefaultRangeM;
            return DirectionPoint(body, station, localUp, 90.0, 0.0, DirectionDefaultRangeM);
        }

        /// <summary>
        /// Places an Orbit, Surface or PositionAt aim. With light speed, Orbit and PositionAt aims
        /// move to where light leaving them now reaches the station. Surface aims ride with their
        /// body as drawn in the picture. Other kinds fail.
        /// </summary>
        private bool ResolveAim(CommandAim aim, Orbit aimOrbit, double ut, DVec3 station, CelestialBody lensBody, out DVec3 world, out CelestialBody body, out double lightS)
        {
            world = default(DVec3);
            body = null;
            lightS = 0.0;
            switch (aim.Kind)
            {
                case CommandAimKind.Orbit:
                    {
                        if (aimOrbit == null || aimOrbit.referenceBody == null)
                            return false;
                        body = aimOrbit.referenceBody;
                        world = ToD(aimOrbit.getPositionAtUT(ut));
                        double? lightSpeed = LightTime.LightSpeed;
                        if (lightSpeed.HasValue)
                            return PastAimPlace(new AimLightPath { Orbit = aimOrbit, OnOrbit = true }, BodyMotion.OnOrbit(aimOrbit), body, ut, station, lensBody, lightSpeed.Value, out world, out lightS);
                        return true;
                    }
                case CommandAimKind.Surface:
                    {
                        body = FlightGlobals.GetBodyByName(aim.Body);
                        if (body == null)
                            return false;
                        world = ToD(body.GetWorldSurfacePosition(aim.Latitude, aim.Longitude, aim.Altitude));
                        double dt;
                        // A body hidden from the picture fails the aim. lightS holds the picture's
                        // delay, sign reversed.
                        if (!AimOnDrawnBody(body, world, out world, out dt))
                            return false;
                        lightS = -dt;
                        return true;
                    }
                case CommandAimKind.PositionAt:
                    {
                        body = FlightGlobals.GetBodyByName(aim.Body);
                        KeplerPath path;
                        DVec3 position;
                        DVec3 velocity;
                        if (body == null || !AimPath(aim, body, out path) || !path.TryAt(ut, out position, out velocity))
                            return false;
                        world = KinematicsWorld.Now().ToWorld(body, position);
                        double? lightSpeed = LightTime.LightSpeed;
                        if (lightSpeed.HasValue)
                            return PastAimPlace(new AimLightPath { Kepler = path, Zup = KinematicsWorld.Now().Zup }, BodyMotion.OnPath(body, path, KinematicsWorld.Now().Zup), body, ut, station, lensBody, lightSpeed.Value, out world, out lightS);
                        return true;
                    }
                default:
                    return false;
            }
        }

        private bool AimOnDrawnBody(CelestialBody body, DVec3 live, out DVec3 world)
        {
            double dt;
            return AimOnDrawnBody(body, live, out world, out dt);
        }

        /// <summary>
        /// Moves a live body-relative point to where its body is drawn, turning it with the body's
        /// spin over the picture delay. It returns false only when the picture hides the body.
        /// </summary>
        private bool AimOnDrawnBody(CelestialBody body, DVec3 live, out DVec3 world, out double dt)
        {
            world = live;
            dt = 0.0;
            if (_cam.Picture.HidesBody(body))
                return false;
            DVec3 drawnAt;
            bool drawn = _cam.Picture.TryDrawnBody(body, out drawnAt, out dt);
            if (drawn || dt != 0.0)
                world = CommandCameraMath.CarriedByBody(live - ToD(body.position), drawn ? drawnAt : ToD(body.position), CommandCameraOcclusion.Spin(body), dt);
            return true;
        }

        /// <summary>
        /// Solves the light-time instant for an aim path in the nearest common frame of the lens
        /// body and the aim's body, with speed bounds for the path and the lens body's turning. If
        /// the picture draws or hides the aim's body, the point is taken in the frame directly.
        /// Otherwise it is re-hung on the body as drawn.
        /// </summary>
        private bool PastAimPlace(AimLightPath path, BodyMotion motion, CelestialBody body, double ut, DVec3 station, CelestialBody lensBody, double lightSpeed, out DVec3 world, out double lightS)
        {
            world = default(DVec3);
            lightS = 0.0;
            KeplerBodyTree tree = KeplerBodyTree.World;
            int bodyIndex = body.flightGlobalsIndex;
            int frame = PastInstant.CommonAncestor(ref tree, lensBody.flightGlobalsIndex, bodyIndex);
            CelestialBody frameBody = tree.Body(frame);
            if (frameBody == null)
                return false;
            BodySpin spin = SpinOf(lensBody);
            path.Tree = tree;
            path.BodyIndex = bodyIndex;
            path.Frame = frame;
            path.Spin = spin;
            path.T = ut;
            double speed = CommandCameraForecast.SpeedBound(motion, frameBody, double.NaN, double.NaN);
            speed += PastInstant.TurnSpeedBoundAbout(in spin, bodyIndex, speed, double.PositiveInfinity, double.NaN, (station - ToD(lensBody.position)).Magnitude, lightSpeed, 0.0);
            double shownUt;
            // A non-default result from PastInstant.Solve leaves the aim unplaced.
            if (PastInstant.Solve(ref path, station - ToD(frameBody.position), ut, lightSpeed, speed, double.NegativeInfinity, ut, out shownUt) != default)
                return false;
            lightS = ut - shownUt;
            DVec3 drawnAt;
            double drawnDt;
            if (_cam.Picture.HidesBody(body) || _cam.Picture.TryDrawnBody(body, out drawnAt, out drawnDt))
            {
                DVec3 position;
                if (!path.TryAt(shownUt, out position))
                    return false;
                world = ToD(frameBody.position) + position;
                return true;
            }
            DVec3 offset;
            if (!path.Offset(shownUt, out offset))
                return false;
            return AimOnDrawnBody(body, ToD(body.position) + PastInstant.Turned(in spin, bodyIndex, offset, false, shownUt, ut), out world);
        }

        /// <summary>
        /// The Kepler path is built once per aim object, keyed by reference, so a new CommandAim
        /// instance rebuilds it even with equal values.
        /// </summary>
        private bool AimPath(CommandAim aim, CelestialBody body, out KeplerPath path)
        {
            if (!ReferenceEquals(_aimPathFor, aim))
            {
                _aimPathFor = aim;
                KinematicsBody kinematics = KinematicsWorld.Now().Of(body);
                _aimPathOk = kinematics.Known && KeplerPath.TryFromState(ToD(aim.BodyRelativePosition), ToD(aim.BodyRelativeVelocity), aim.Ut, kinematics.Mu, out _aimPath, kinematics.Radius);
            }
            path = _aimPath;
            return _aimPathOk;
        }

        /// <summary>
        /// Bracket half-size and true offset in pixels. While frames render (a PrepareRender within
        /// the last second) it uses the shown field of view and the framing smoother's bracket.
        /// Otherwise it works out the field of view the framing would pick.
        /// </summary>
        private void UpdateBracket(float now)
        {
            if (!HasFix)
            {
                BracketHalfPx = 0.0;
                TrueOffsetPx = null;
                return;
            }
            double radius, range;
            Framed(RangeM, SubjectShape(), out radius, out range);
            bool rendering = _lastPrepare >= 0f && now - _lastPrepare <= 1.0;
            double fov = rendering ? _fov : CommandCameraMath.FovForFraction(radius, range, _frameFraction, FovMinNow(), _fovMax);
            int rows = FrameRows();
            BracketHalfPx = rendering && _framing.Started ? _framing.BracketHalfPx(fov, rows) : CommandCameraMath.BracketHalfPx(radius, range, fov, rows);
            UpdateDrawnOffset(fov, rows);
        }

        /// <summary>
        /// Angle from the view axis to the drawn subject, in pixels. It counts as visible only when
        /// located, not occluded, and inside the frame.
        /// </summary>
        private void UpdateDrawnOffset(double fov, int rows)
        {
            TrueOffsetPx = _drawnOk
                ? CommandCameraMath.AngleInPixels(CommandCameraMath.AngleBetween(_solveForward, _drawnPos - _solveEye), fov, rows)
                : (double?)null;
            TrueVisible = _drawnOk && !_drawnOccluded && TrueInFrame(fov, rows);
        }

        /// <summary>
        /// Projects the drawn place with the solved basis into a frame of the render target's size.
        /// A zero or negative size counts as out of frame.
        /// </summary>
        private bool TrueInFrame(double fov, int rows)
        {
            RenderTexture target = _cam.NearLayer != null ? _cam.NearLayer.targetTexture : null;
            int width = target != null ? target.width : _cam.RenderWidth;
            if (width <= 0 || rows <= 0)
                return false;
            double xScale, yScale;
            CommandCameraMath.PerspectiveTerms(fov, (double)width / rows, out xScale, out yScale);
            return CommandCameraMath.Project(_solveEye, _solveForward, _solveUp, xScale, yScale, 0.0, 0.0, width, rows, _drawnPos).InFrame;
        }

        private int FrameRows()
        {
            RenderTexture target = _cam.NearLayer != null ? _cam.NearLayer.targetTexture : null;
            return target != null ? target.height : _cam.RenderHeight;
        }

        /// <summary>
        /// Logs a blank line when the reason changes. On the first call, a line is written only if
        /// the picture starts blank. It also logs the aim text, with the lock owner when governed,
        /// whenever it changes.
        /// </summary>
        private void NoteGovernance(double ut, bool governed)
        {
            string prefix = string.Format("{0} cam={1} UT={2} d={3:F0}", Tag, _flightId, F(ut), _lastDistance);
            if (!_blankLogged || Blank != _loggedBlank)
            {
                if (_blankLogged || Blank != null)
                    Debug.Log(Blank != null ? prefix + " event=blank reason='" + Blank + "'" : prefix + " event=blank-off");
                _blankLogged = true;
                _loggedBlank = Blank;
            }
            string aim = (_aim != null ? _aim.ToString() : "default") + (governed ? " lock=" + _authority.Owner : "");
            if (aim != _loggedAim)
            {
                Debug.Log(prefix + " event=aim aim=" + aim);
                _loggedAim = aim;
            }
        }

        /// <summary>
        /// Lit when the segment from the point to the sun misses every other body's sphere at its
        /// live position. With no sun the point counts as dark.
        /// </summary>
        private static bool IsSunlit(DVec3 point)
        {
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun == null)
                return false;
            DVec3 sunPos = ToD(sun.position);
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];
                if (body != null && body != sun && !CommandCameraMath.SegmentClearOfSphere(point, sunPos, ToD(body.position), body.Radius))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Like IsSunlit, but bodies hidden from the picture are skipped and shown bodies are
        /// tested where the picture draws them.
        /// </summary>
        private bool IsDrawnSunlit(DVec3 point)
        {
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun == null)
                return false;
            DVec3 sunPos = ToD(sun.position);
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];
                if (body == null || body == sun || _cam.Picture.HidesBody(body))
                    continue;
                DVec3 drawnAt;
                double dt;
                DVec3 centre = _cam.Picture.TryDrawnBody(body, out drawnAt, out dt) ? drawnAt : ToD(body.position);
                if (!CommandCameraMath.SegmentClearOfSphere(point, sunPos, centre, body.Radius))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The first result, and each flip between sunlit and eclipsed, are logged.
        /// </summary>
        private void UpdateSunlit(double ut, double d, DVec3 target, bool drawn)
        {
            bool sunlit = drawn ? IsDrawnSunlit(target) : IsSunlit(target);
            if (!_sunlitLogged || sunlit != Sunlit)
            {
                _sunlitLogged = true;
                Debug.Log(string.Format("{0} cam={1} UT={2} d={3:F0} event={4} target='{5}'", Tag, _flightId, F(ut), d, sunlit ? "sunlit" : "eclipsed", _known.SubjectName));
            }
            Sunlit = sunlit;
        }

        /// <summary>
        /// Keeps _standIn matching what is drawn. A past view with no parts removes it. The same
        /// craft and parts keep it. A previously failed build is not retried. The same craft with
        /// new parts is updated in place. Otherwise it is rebuilt, and build exceptions are logged.
        /// </summary>
        private void EnsureModel(KerbcastCamera cam)
        {
            Composition parts = _drawn.ShownParts;
            if (_drawn.ShownPast && parts == null)
            {
                _standIn?.Dispose();
                _standIn = null;
                return;
            }
            uint pid = parts != null ? _drawn.ShownPid : _drawn.PersistentId;
            // Parts are compared by reference, so a new Composition object counts as a change even
            // with the same contents.
            if (_standIn != null && _standIn.PersistentId == pid && ReferenceEquals(_standIn.Parts, parts))
                return;
            if (_modelFailedPid == pid && ReferenceEquals(_modelFailedParts, parts) && pid != 0u)
            {
                _standIn?.Dispose();
                _standIn = null;
                return;
            }
            int added, removed;
            if (_standIn != null && parts != null && _standIn.PersistentId == pid && _standIn.Update(parts, out added, out removed))
            {
                if (added > 0 || removed > 0)
                    Debug.Log(string.Format("{0} cam={1} target model parts changed: pid={2} partsUt={3:F1} added={4} removed={5} radius={6:F1}m", Tag, _flightId, pid, parts.Ut, added, removed, _standIn.Radius));
                return;
            }
            _standIn?.Dispose();
            _standIn = null;
            try
            {
                Camera[] layers = { cam.NearLayer, cam.FarLayer, _midCam };
                _standIn = parts != null ? CommandCameraTargetModel.Build(pid, parts, _flightId, layers) : CommandCameraTargetModel.Build(_drawn.Proto, _flightId, layers);
            }
            catch (Exception e)
            {
                Debug.LogWarning(string.Format("{0} cam={1} target model build threw: {2}", Tag, _flightId, e));
            }
            // The failed id and parts are remembered so the next frames skip the rebuild until
            // either changes.
            if (_standIn == null)
            {
                _modelFailedPid = pid;
                _modelFailedParts = parts;
                return;
            }
            if (_subpixel != null)
                _standIn.AttachSubpixel(_subpixel.Camera);
        }

        /// <summary>
        /// Stepped once with the second argument true right after attaching. Later steps come from
        /// Poll and PrepareRender.
        /// </summary>
        internal void AttachNetwork(CommandCameraNetwork network)
        {
            Network = network;
            network.Attach();
            network.Step(this, true);
        }

        /// <summary>
        /// Moves the camera to another site and restarts everything tied to the old one: slew,
        /// handover, framing, placement filter, hold, terrain ground, and the first-frame and
        /// staleness state. The site generation goes up so every change key sees a new site.
        /// </summary>
        internal void Resite(CommandCameraSite site, CommandCameraOcclusion occlusion, CommandCameraForecast forecast, Func<double> fovMin, Func<OpticsLens> opticsLens, string label)
        {
            _mount.Site = site;
            _siteLabel = label;
            _siteGeneration++;
            _occlusion = occlusion;
            _forecast = forecast;
            _fovMinSource = fovMin;
            _fovMin = fovMin();
            _fovMinCheckedAt = Time.realtimeSinceStartup;
            _opticsFloor = double.NaN;
            if (_optics != null && opticsLens != null)
            {
                _opticsLens = opticsLens;
                _lensCheckedAt = float.MinValue;
            }
            _slew.Reset();
            _slewAt = double.NaN;
            _slewUt = double.NaN;
            ForgetHandover();
            _framing.Reset();
            _truthPlace.Reset();
            _knownHold.Reset();
            _snapNext = true;
            _first = true;
            OccludedSinceUt = double.NaN;
            _groundDrawn = false;
            _solvedAt = float.MinValue;
        }

        internal void Relabel(string label)
        {
            _siteLabel = label;
        }

        /// <summary>
        /// Keeps the solve fresh when no frames render. It solves only when the last solve is older
        /// than PollStaleSeconds, and teaches the frame stepper the gap only while rendering has
        /// stopped for over a second.
        /// </summary>
        public void Poll()
        {
            _optics?.Idle();
            float now = Time.unscaledTime;
            Network?.Step(this, false);
            if (now - _solvedAt < PollStaleSeconds)
                return;
            if (_lastPrepare < 0f || now - _lastPrepare > 1.0)
                _frames.Learn(now - _solvedAt);
            DVec3 station, aim, localUp, north;
            string occluder;
            Solve(Planetarium.GetUniversalTime(), now, out station, out aim, out localUp, out north, out occluder);
        }

        /// <summary>
        /// Recorded events, followed by predicted edges over the forecast span. Nothing is
        /// predicted without a fix or recorded events, and a forecast exception is logged once and
        /// leaves only the recorded events.
        /// </summary>
        public IReadOnlyList<CommandTrackEvent> TrackEvents()
        {
            _trackEvents.Clear();
            for (int i = 0; i < _events.Count; i++)
                _trackEvents.Add(_events[i]);
            _forecastCount = 0;
            if (!HasFix || _events.Count == 0)
                return _trackEvents;
            long started = Stopwatch.GetTimestamp();
            try
            {
                double ut = Planetarium.GetUniversalTime();
                // For example, at 100× warp the span is 400 UT, while at 10000× it would be 40000
                // UT and is capped at 3600.
                double span = Math.Min(ForecastRealSeconds * Math.Max(1.0, (double)TimeWarp.CurrentRate), ForecastMaxUt);
                // A craft placed from the picture lags by its light time. When that lag and span
                // make ForecastHoldsAtLightTime false, no edges are predicted.
                if (AimIsCraft && AimFromPicture && !CommandCameraMath.ForecastHoldsAtLightTime(TrackUt - _subjectUt, span, ForecastSamples))
                    return _trackEvents;
                _occlusion.UseSite(_mount.Site);
                BodyMotion station, aim;
                double validUntilUt;
                bool known = TryMotions(ut, out station, out aim, out validUntilUt);
                // Known motions can be valid for only part of the span, so the span is cut to end
                // when they stop being valid.
                if (known)
                    span = Math.Min(span, validUntilUt - ut);
                if (known && span > 0.0 && _forecast.Begin(ut, span, station, aim, AimIsCraft ? KnownRadius : 0.0))
                {
                    CommandCameraMath.FindEdges<CommandTrackEvent>(ut, ut + span, ForecastSamples, ForecastBisectSteps, ForecastToleranceUt, _forecast.StateAt, (a, b) => a.SameCameraAxisAs(b), _edges);
                    // Edges are dropped when the forecast could not place its points.
                    if (_forecast.Unplaced)
                        _edges.Clear();
                    CommandTrackEvent last = _events[_events.Count - 1];
                    int before = _trackEvents.Count;
                    CommandTrackEvent.AppendPredicted(_trackEvents, _edges, TrackUt, last.Blank);
                    _forecastCount = _trackEvents.Count - before;
                }
            }
            catch (Exception e)
            {
                if (!_forecastFailLogged)
                {
                    _forecastFailLogged = true;
                    Debug.LogWarning(string.Format("{0} cam={1} forecast threw (logged once): {2}", Tag, _flightId, e));
                }
            }
            _forecastMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            return _trackEvents;
        }

        /// <summary>
        /// Motions of the station and aim for the forecast. Craft aims use the subject's motion and
        /// its valid-until UT. Direction aims fix the last aim point to the station's body.
        /// Surface, Orbit and PositionAt aims use their body point, orbit or path. Anything unknown
        /// fails.
        /// </summary>
        private bool TryMotions(double ut, out BodyMotion station, out BodyMotion aim, out double validUntilUt)
        {
            aim = default(BodyMotion);
            validUntilUt = double.PositiveInfinity;
            CommandCameraSite site = _mount.Site;
            if (!site.TryStationMotion(ut, out station))
                return false;
            CommandAim commandAim = _aim;
            if (commandAim == null || commandAim.Kind == CommandAimKind.Vessel)
            {
                double sinceUt;
                return _known.SubjectMotion(ut, out aim, out sinceUt, out validUntilUt);
            }
            switch (commandAim.Kind)
            {
                case CommandAimKind.Direction:
                    {
                        CelestialBody body = site.StationBody;
                        if (body == null)
                            return false;
                        aim = BodyMotion.OnSurface(body, new Vector3d(_lastAimPoint.X, _lastAimPoint.Y, _lastAimPoint.Z));
                        return true;
                    }
                case CommandAimKind.Orbit:
                    {
                        Orbit orbit = _aimOrbit;
                        if (orbit == null || orbit.referenceBody == null)
                            return false;
                        aim = BodyMotion.OnOrbit(orbit);
                        return true;
                    }
                case CommandAimKind.Surface:
                    {
                        CelestialBody body = FlightGlobals.GetBodyByName(commandAim.Body);
                        if (body == null)
                            return false;
                        aim = BodyMotion.OnSurface(body, body.GetWorldSurfacePosition(commandAim.Latitude, commandAim.Longitude, commandAim.Altitude));
                        return true;
                    }
                case CommandAimKind.PositionAt:
                    {
                        CelestialBody body = FlightGlobals.GetBodyByName(commandAim.Body);
                        KeplerPath path;
                        if (body == null || !AimPath(commandAim, body, out path))
                            return false;
                        aim = BodyMotion.OnPath(body, path, KinematicsWorld.Now().Zup);
                        return true;
                    }
                default:
                    return false;
            }
        }

        public RigFrame PrepareRender(KerbcastCamera cam)
        {
            CommandCameraSite site = _mount.Site;
            Transform part = _mount.PartTransform;
            if (part == null)
                return RigFrame.Skip;
            float now = Time.unscaledTime;
            Network?.Step(this, false);
            // The site is read again because the network step can resite the camera.
            site = _mount.Site;
            UpdateStationTerrain(site, now);
            double dt = _lastPrepare < 0f ? double.MaxValue : now - _lastPrepare;
            _lastPrepare = now;
            double ut = Planetarium.GetUniversalTime();
            _frameUt = ut;
            _poseValid = false;
            DVec3 station, aim, localUp, north;
            string occluder;
            bool solved = Solve(ut, now, out station, out aim, out localUp, out north, out occluder);
            if (Blank != null)
            {
                TakeFrameState();
                return RigFrame.Blank;
            }
            if (!solved)
                return RigFrame.Skip;
            DVec3 forward = _solveForward;
            DVec3 up = _solveUp;
            part.position = new Vector3((float)station.X, (float)station.Y, (float)station.Z);
            double qx, qy, qz, qw;
            CommandCameraMath.LookRotation(forward, up, out qx, out qy, out qz, out qw);
            part.rotation = new Quaternion((float)qx, (float)qy, (float)qz, (float)qw);
            _poseValid = true;
            _poseEye = station;
            Vessel lensCraft = KerbcastSettings.DebugShowOwnCraft ? null : LensCraft;
            if (lensCraft != null && lensCraft.loaded)
                cam.Picture.HideOwn(lensCraft);
            _poseForward = forward;
            _poseAimToward = aim + ViewOffset - station;
            _poseUp = up;
            // Scaled bodies are moved to their current positions before the scaled camera is posed
            // to match the near layer.
            SyncScaledBodies(cam, part.position);
            SyncScaledPose(cam);
            UpdateStationBodyMesh(cam, station, ut, _lastDistance);
            double distance = _lastDistance;
            DrawnPlan plan = PlaceDrawn(cam, ut, now, station, aim, occluder, distance);
            // The optics floor is seeded before framing when it is unset, at the first frame and
            // after Resite, so the first field of view already respects the blur. UpdateOptics
            // refreshes it later in the frame.
            if (_optics != null && double.IsNaN(_opticsFloor))
            {
                OpticsKnobs over, knobs;
                double air;
                UpdateOpticsFloor(AssessOptics(station, localUp, distance, out over, out knobs, out air).BlurArcsec, now);
            }
            Shape shape = SubjectShape();
            double radius, range;
            Framed(distance, shape, out radius, out range);
            double step = _frames.Next(dt);
            if (_snapNext)
            {
                _snapNext = false;
                step = double.MaxValue;
            }
            // Craft subjects use the framing smoother, which resets on a new aim key. Hold keeps
            // the current field of view but not below the floor. Launch-site placeholders frame a
            // 20 m radius at half the frame. Point aims use PointFov. Other placeholders open to
            // the widest field.
            if (_mode != SubjectAimMode.Hold && _placeholder == PlaceholderAim.None && !AimIsPoint)
            {
                uint subject = _known.SubjectPersistentId;
                uint vantage = site.VantagePersistentId;
                if (!CommandAim.SameAs(_aim, _framingAim) || subject != _framingSubject || vantage != _framingVantage || _siteGeneration != _framingSite)
                    _framing.Reset();
                _framingAim = _aim;
                _framingSubject = subject;
                _framingVantage = vantage;
                _framingSite = _siteGeneration;
                // The sure radius leaves out the position uncertainty and is passed to the
                // smoother next to the full framing radius.
                double sureRadius = radius - (AimIsCraft ? _knownUncertainty : 0.0);
                _fov = _framing.Step(CommandCameraMath.FramingTan(radius, range), CommandCameraMath.FramingTan(sureRadius, range), _fov, _frameFraction, FovMinNow(), _fovMax, step, FovTau, FovSnapAfter);
            }
            else
            {
                _framing.Reset();
                double target = _mode == SubjectAimMode.Hold
                    ? Math.Max(_fov, FovMinNow())
                    : _placeholder == PlaceholderAim.LaunchSite
                        ? CommandCameraMath.FovForFraction(20.0, distance, 0.5, FovMinNow(), _fovMax)
                        : AimIsPoint
                            ? CommandCameraMath.PointFov(_aim.Kind == CommandAimKind.Direction, FramingMargin, distance, _frameFraction, FovMinNow(), _fovMax)
                            : _fovMax;
                _fov = CommandCameraMath.SmoothFov(_fov, target, step, FovTau, FovSnapAfter);
            }
            // The view offset eases toward the shape centre with the same step, and drops to zero
            // when not following a craft subject.
            _viewOffset = _mode != SubjectAimMode.Subject || !AimIsCraft
                ? default(DVec3)
                : CommandCameraMath.EaseToward(_viewOffset, shape.Known ? shape.Centre : default(DVec3), step, FovTau, FovSnapAfter);
            _shape = shape;
            cam.SetRigFov((float)_fov);
            UpdateBracket(now);
            UpdateOptics(ut, station, localUp, distance, now);
            FinishDrawn(cam, ut, station, part.rotation, plan);
            // The first frame logs how far the station lies from the game's own surface position
            // for the site, as a check on the station placement.
            if (_first)
            {
                _first = false;
                Vector3d surface = site.Body.GetWorldSurfacePosition(site.Latitude, site.Longitude, site.Altitude);
                double checkErr = (ToD(surface) - station).Magnitude;
                Debug.Log(string.Format("{0} cam={1} UT={2} d={3:F0} event=first-frame ", Tag, _flightId, F(ut), distance)
                    + string.Format("station={0} aim={1} kspSurfaceCheckErr={2:F4}m craftRadius={3:F1} fov={4:G4}", station, aim, checkErr, KnownRadius, _fov));
            }
            // The debug sky probe is requested at most once per SkyProbeSeconds.
            if (KerbcastSettings.DebugSkyProbe && now - _skyProbeAt >= SkyProbeSeconds)
            {
                _skyProbeAt = now;
                cam.RigScaledProbe = true;
            }
            TakeFrameState();
            LogTransitions(ut, distance, aim, forward, localUp, now);
            return RigFrame.Render;
        }

        private DrawnPlan PlaceDrawn(KerbcastCamera cam, double ut, float now, DVec3 station, DVec3 aim, string occluder, double distance)
        {
            bool drawn = _drawnOk;
            DrawnPlan plan = new DrawnPlan
            {
                Distance = drawn ? _drawnDistance : distance,
                Blocked = drawn ? _drawnOccluded : occluder != null,
                Lit = drawn ? _drawnSunlit : Sunlit
            };
            _drawn.Measure(drawn, _drawnPos, now);
            plan.StandIn = drawn && (_drawn.Loaded == null || _drawn.Hidden);
            plan.Toward = ((drawn ? _drawnPos : aim) - station).Normalized;
            plan.PlanDistance = plan.Distance;
            plan.PlanScale = 1.0;
            if (plan.StandIn && (_wantModel || _modelShown))
            {
                EnsureModel(cam);
                if (ModelMatches())
                    _drawn.Radius = _standIn.Radius;
            }
            return plan;
        }

        private void DecideStandIn(KerbcastCamera cam, double ut, DVec3 station, ref DrawnPlan p)
        {
            bool guessed;
            double size = SubjectSizeM(out guessed);
            p.Model = p.StandIn && CommandCameraMath.SubjectAsModel(_wantModel, _marker != null, _modelShown, size, p.Distance, _fov, RenderRows(cam));
            if (p.Model)
                EnsureModel(cam);
            _modelShown = CommandCameraMath.ShowsModel(p.Model, ModelMatches(), _wantModel, guessed);
            // When no model is wanted, one still shown is kept as the plan's model until
            // ShowsModel lets it go.
            if (!_wantModel)
                p.Model = _modelShown;
            if (!_modelShown && _standIn != null)
                _standIn.Place(false, default(DVec3), Quaternion.identity, 1f);
            if (_modelShown)
            {
                _drawn.Radius = _standIn.Radius;
                // Beyond the proxy distance the model is drawn closer and scaled by plan/actual.
                // For example, a craft 200 km out is drawn at 50 km at scale 0.25.
                p.PlanDistance = _optics != null && _lens.Space
                    ? CommandCameraMath.ImpostorDistance(p.Distance, ModelProxyDistance, CommandCameraMath.PixelSizeAtUnit(_fov, RenderRows(cam)), station.Magnitude, ModelProxyMinUlps)
                    : Math.Min(p.Distance, ModelProxyDistance);
                p.PlanScale = p.PlanDistance / p.Distance;
                DVec3 place = station + p.Toward * p.PlanDistance;
                Quaternion rotation = _drawn.SavedRotation(_drawnBody);
                Composition parts = _standIn.Parts;
                if (parts != null)
                {
                    // With a parts composition, the shown rotation is used, and the scaled centre
                    // of mass is subtracted so it lands on the view line.
                    rotation = _drawn.ShownRotation;
                    Vector3 com = rotation * new Vector3(parts.ComX, parts.ComY, parts.ComZ) * (float)p.PlanScale;
                    place -= new DVec3(com.x, com.y, com.z);
                }
                _standIn.Place(p.Lit && !p.Blocked, place, rotation, (float)p.PlanScale);
                NoteModelMode(ut, p.Distance, p.PlanDistance, p.PlanScale);
            }
            if (p.StandIn && (p.Model ? _modelShown : _marker != null))
                _cam.Picture.RigDraws(new RigDrawn(_drawn.PersistentId, _drawn.ShownPast ? _drawn.ShownPid : 0u));
        }

        /// <summary>
        /// Size for the model decision, from the built model when it matches, else from the parts
        /// composition. Guessed when neither gives a positive size.
        /// </summary>
        private double SubjectSizeM(out bool guessed)
        {
            Composition parts = _drawn.ShownParts;
            double modelRadius = ModelMatches() ? _standIn.Radius : 0.0;
            double partsSize = parts != null ? parts.SizeM : 0f;
            guessed = !(modelRadius > 0.0) && !(partsSize > 0.0);
            return CommandCameraMath.SubjectSizeM(modelRadius, partsSize, 100.0);
        }

        private bool ModelMatches()
        {
            Composition parts = _drawn.ShownParts;
            uint pid = parts != null ? _drawn.ShownPid : _drawn.PersistentId;
            return _standIn != null && _standIn.PersistentId == pid && ReferenceEquals(_standIn.Parts, parts);
        }

        private static int RenderRows(KerbcastCamera cam)
        {
            RenderTexture target = cam.NearLayer != null ? cam.NearLayer.targetTexture : null;
            return target != null ? target.height : cam.RenderHeight;
        }

        private void FinishDrawn(KerbcastCamera cam, double ut, DVec3 station, Quaternion lensRotation, DrawnPlan p)
        {
            DecideStandIn(cam, ut, station, ref p);
            UpdateSubpixel(cam, ut, p.Distance, p.PlanDistance, p.PlanScale, p.Blocked, p.Lit, p.Model);
            _plan = CommandCameraMath.PlanClips(p.PlanDistance, _drawn.Radius * p.PlanScale, p.Blocked, _hasFar, _wasSplit, _nearNativeNear, _nearNativeFar, _farNativeNear, _farNativeFar);
            ApplyPlan(cam);
            if (_marker != null)
            {
                RenderTexture target = cam.NearLayer != null ? cam.NearLayer.targetTexture : null;
                MarkerOptics optics = _optics == null || !_opticsFrame.Active ? default(MarkerOptics) : _optics.Marker(_opticsFrame, 3f);
                _marker.Place(p.Lit && p.StandIn && !p.Model && !p.Blocked, station, p.Toward, p.Distance, lensRotation, (float)_fov, target != null ? target.height : cam.RenderHeight, optics);
            }
        }

        public bool TryRenderPose(out DVec3 eye, out DVec3 forward, out DVec3 up)
        {
            eye = _poseEye;
            forward = _poseForward;
            up = _poseUp;
            return _poseValid;
        }

        /// <summary>
        /// The aim anchor's vector swaps Y and Z of the aim direction. It is added only with a
        /// valid pose. The subject anchor needs a drawn subject. An authority hiding the subject
        /// anchor suppresses both.
        /// </summary>
        public void AddOwnAnchors(List<KeyValuePair<string, AnchorSpec>> into)
        {
            bool hidden = _authority != null && _authority.Registered && !_authority.SubjectAnchorVisible;
            if (_poseValid && !hidden)
            {
                _aimAnchor.VectorX = _poseAimToward.X;
                _aimAnchor.VectorY = _poseAimToward.Z;
                _aimAnchor.VectorZ = _poseAimToward.Y;
                into.Add(new KeyValuePair<string, AnchorSpec>("kerbcast", _aimAnchor));
            }
            uint pid = _drawn.PersistentId;
            if (pid == 0u || !_drawnOk || hidden)
                return;
            _subjectAnchor.Vessel = pid;
            _subjectAnchor.MarginM = FramingMargin;
            into.Add(new KeyValuePair<string, AnchorSpec>("kerbcast", _subjectAnchor));
        }

        private bool AimIsCraft
        {
            get { return _aim == null || _aim.Kind == CommandAimKind.Vessel; }
        }

        /// <summary>
        /// The drawn subject answers from the solve. Other craft are looked up in the picture after
        /// a pose exists, and past sightings get an occlusion test from the pose eye. Unseen craft
        /// return false with unseen set.
        /// </summary>
        public bool TryLocateVessel(uint pid, out DVec3 world, out double radius, out bool occluded, out bool unseen)
        {
            unseen = false;
            if (_drawnOk && pid != 0u && pid == _drawn.PersistentId)
            {
                world = _drawnPos;
                radius = _drawn.AnchorRadius;
                occluded = _drawnOccluded;
                return true;
            }
            world = default(DVec3);
            radius = 0.0;
            occluded = false;
            if (pid == 0u || !_poseValid)
                return false;
            switch (_cam.Picture.Locate(pid, out world, out radius))
            {
                case OtherSight.Past:
                    string source;
                    occluded = _occlusion.FindDrawnOccluder(_cam.Picture, _poseEye, world, out source, radius) != null;
                    return true;
                case OtherSight.Unseen:
                    unseen = true;
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Logs only on the first placement and when the model switches between proxied and true
        /// distance.
        /// </summary>
        private void NoteModelMode(double ut, double d, double proxy, double scale)
        {
            bool proxied = scale < 1.0;
            if (_modelModeLogged && proxied == _modelProxied)
                return;
            _modelModeLogged = true;
            _modelProxied = proxied;
            Debug.Log(string.Format("{0} cam={1} UT={2} d={3:F0} event=model-{4} ", Tag, _flightId, F(ut), d, proxied ? "proxy" : "true-distance")
                + string.Format("proxyDistance={0:F0}m scale={1:G4} threshold={2:F0}m", proxy, scale, ModelProxyDistance));
        }

        /// <summary>
        /// Moves every body's scaled mesh to its current position. For the frame body it also
        /// measures the angle, in pixels, between the old and new position seen from the camera.
        /// Steps over 0.05 px are counted, and the largest is kept until the next status line.
        /// </summary>
        private void SyncScaledBodies(KerbcastCamera cam, Vector3 cameraLocal)
        {
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            if (bodies == null)
                return;
            Vector3 camera = (Vector3)ScaledSpace.LocalToScaledSpace((Vector3d)cameraLocal);
            RenderTexture target = cam.NearLayer != null ? cam.NearLayer.targetTexture : null;
            int rows = target != null ? target.height : cam.RenderHeight;
            double pixel = CommandCameraMath.PixelSizeAtUnit(_fov, rows);
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];
                Transform scaled = body != null && body.scaledBody != null ? body.scaledBody.transform : null;
                if (scaled == null)
                    continue;
                Vector3 was = scaled.position;
                Vector3 now = (Vector3)ScaledSpace.LocalToScaledSpace(body.position);
                if (body == _frameBody && pixel > 0.0)
                {
                    Vector3d toWas = new Vector3d(was.x - camera.x, was.y - camera.y, was.z - camera.z);
                    Vector3d toNow = new Vector3d(now.x - camera.x, now.y - camera.y, now.z - camera.z);
                    double skewPx = Math.Atan2(Vector3d.Cross(toWas, toNow).magnitude, Vector3d.Dot(toWas, toNow)) / pixel;
                    if (skewPx > 0.05)
                        _scaledSkewFrames++;
                    if (skewPx > _scaledSkewMaxPx)
                        _scaledSkewMaxPx = skewPx;
                }
                scaled.position = now;
            }
        }

        /// <summary>
        /// Puts the scaled camera at the near layer's position in scaled space, with the near
        /// layer's rotation.
        /// </summary>
        private static void SyncScaledPose(KerbcastCamera cam)
        {
            Camera scaled = cam.ScaledLayer;
            Camera near = cam.NearLayer;
            if (scaled == null || near == null)
                return;
            Transform pose = scaled.transform;
            pose.position = (Vector3)ScaledSpace.LocalToScaledSpace((Vector3d)near.transform.position);
            pose.rotation = near.transform.rotation;
        }

        /// <summary>
        /// When the picture has local terrain around the station, the station body's stock scaled
        /// renderer is handed to the fader. Otherwise none is, and the state is logged when it
        /// changes.
        /// </summary>
        private void UpdateStationBodyMesh(KerbcastCamera cam, DVec3 station, double ut, double d)
        {
            CelestialBody body = _mount.Site.Body;
            bool local = cam.Picture.TerrainLocal(body, station);
            Renderer stock = local && body.scaledBody != null ? body.scaledBody.GetComponent<Renderer>() : null;
            cam.RigStockFaderRenderer = stock;
            bool isStock = stock != null;
            if (isStock != _stationMeshStock || !_stationMeshLogged)
            {
                _stationMeshLogged = true;
                _stationMeshStock = isStock;
                Debug.Log(string.Format("{0} cam={1} UT={2} d={3:F0} event=station-body-mesh ", Tag, _flightId, F(ut), d)
                    + (isStock ? "stock (left to the fader, terrain is local)" : "forced on (no local terrain seen as stock)"));
            }
        }

        /// <summary>
        /// Only surface stations on a body with an active terrain controller take part. It keeps
        /// the station's terrain cell touched when detailed ground is on and logs the terrain leaf
        /// state.
        /// </summary>
        private void UpdateStationTerrain(CommandCameraSite site, float now)
        {
            CelestialBody body = site != null && !site.HasVantage ? site.Body : null;
            PQS pqs = body != null ? body.pqsController : null;
            if (pqs == null || !pqs.isActive)
                return;
            StationTerrain.NoteFrame();
            Vector3d surface = body.GetWorldSurfacePosition(site.Latitude, site.Longitude, site.Altitude);
            // The direction and eye height are worked out once per site object. If StationInSphere
            // fails, the frame stops here and tries again next frame.
            if (!ReferenceEquals(site, _terrainSite))
            {
                if (!StationTerrain.StationInSphere(pqs, body, surface, out _terrainDir, out _terrainEyeHeight))
                    return;
                _terrainSite = site;
            }
            if (StationTerrain.DetailedGround)
                StationDetail.Touch(_flightId, pqs, _terrainDir, surface, _terrainEyeHeight, now);
            StationTerrain.Leaf leaf = StationTerrain.LeafAt(pqs, _terrainDir);
            int level = StationTerrainMath.LevelForLens(pqs.radius, PQS.cacheSideVertCount, _terrainEyeHeight, pqs.maxLevel);
            bool coarse = leaf.Found && StationTerrainMath.Coarse(leaf.Level, leaf.Visible, level);
            // Log key bits: leaf level + 1 in the low byte (0 without a leaf), 256 for visible,
            // 512 for coarse, 2048 for detailed ground, and the wanted level from bit 12 up.
            int key = (leaf.Found ? leaf.Level + 1 : 0) | (leaf.Visible ? 256 : 0) | (coarse ? 512 : 0) | (StationTerrain.DetailedGround ? 2048 : 0) | level << 12;
            if (!StationTerrain.LogDue(_flightId, now, key))
                return;
            StationTerrain.Log(_flightId, site.NodeName, body, pqs, surface, _terrainDir, _terrainEyeHeight, leaf,
                "coarse=" + (coarse ? "true" : "false") + " detailedGround=" + (StationTerrain.DetailedGround ? "on" : "off") + " " + StationDetail.LogFields(pqs));
        }

        /// <summary>
        /// Atmosphere shader inputs as the stock shader would use them for a camera at camPos in
        /// scaled space. Height is in scaled units, depth below the shader radius is turned into
        /// metres, and the underwater fraction is capped at 1.
        /// </summary>
        private static AfgInputs AfgInputsFor(AtmosphereFromGround afg, Vector3 camPos)
        {
            Vector3 toCentre = afg.planet.scaledBody.transform.position - camPos;
            float height = toCentre.magnitude;
            float depth = (afg.pRadius - height) * ScaledSpace.ScaleFactor;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            float lightDot = sun != null ? Mathf.Clamp01(Vector3.Dot(toCentre, camPos - sun.scaledBody.transform.position) * afg.dawnFactor) : afg.lightDot;
            return new AfgInputs
            {
                CameraPos = camPos,
                Height = height,
                Underwater = depth >= 0f ? Mathf.Min(depth * afg.oceanDepthRecip, 1f) : 0f,
                LightDot = lightDot,
                LightDir = afg.sunLightDirection
            };
        }

        /// <summary>
        /// The same inputs for the rig's lens. The lens offset from the body centre is divided by
        /// the scale factor so the shader sees the lens where it really is. Depth comes from the
        /// double-precision distance.
        /// </summary>
        private static AfgInputs AfgInputsForLens(AtmosphereFromGround afg, DVec3 centreToLens)
        {
            double scale = ScaledSpace.ScaleFactor;
            Vector3 centre = afg.planet.scaledBody.transform.position;
            DVec3 scaledOffset = centreToLens * (1.0 / scale);
            Vector3 camPos = centre + ToF(scaledOffset);
            double height = scaledOffset.Magnitude;
            double depth = CommandCameraMath.LensDepthM(centreToLens.Magnitude, afg.pRadius, scale);
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            float lightDot = sun != null ? Mathf.Clamp01(Vector3.Dot(ToF(scaledOffset * -1.0), camPos - sun.scaledBody.transform.position) * afg.dawnFactor) : afg.lightDot;
            return new AfgInputs
            {
                CameraPos = camPos,
                Height = (float)height,
                Underwater = depth >= 0.0 ? Mathf.Min((float)depth * afg.oceanDepthRecip, 1f) : 0f,
                LightDot = lightDot,
                LightDir = afg.sunLightDirection
            };
        }

        /// <summary>
        /// Writes all six inputs, with the height squared as the shader expects, into the block.
        /// </summary>
        private static void ApplyAfg(MaterialPropertyBlock mpb, AfgInputs v)
        {
            mpb.SetVector(CameraPosId, new Vector4(v.CameraPos.x, v.CameraPos.y, v.CameraPos.z, 0f));
            mpb.SetFloat(CameraHeightId, v.Height);
            mpb.SetFloat(CameraHeight2Id, v.Height * v.Height);
            mpb.SetFloat(CamHeightUnderwaterId, v.Underwater);
            mpb.SetFloat(LightDotId, v.LightDot);
            mpb.SetVector(LightDirId, new Vector4(v.LightDir.x, v.LightDir.y, v.LightDir.z, 0f));
        }

        /// <summary>
        /// Shows a ground sphere in the scaled pass when the station has no stock local terrain and
        /// the view reaches below the horizon. It marks whether the lens is on magnified scaled
        /// ground, for DimScaledGround. Each state is logged once on entry.
        /// </summary>
        private void DrawStationGround(KerbcastCamera cam)
        {
            Camera scaled = cam.ScaledLayer;
            CelestialBody body = _mount.Site.Body;
            _lensOnScaledGround = false;
            if (scaled == null || body == null || !_poseValid)
                return;
            DVec3 toCentre = ToD(body.position) - _poseEye;
            bool wasDrawn = _groundDrawn;
            _groundDrawn = false;
            StationGroundPlan plan = CommandCameraMath.PlanStationGround(toCentre.Magnitude, body.Radius, ScaledSpace.ScaleFactor, _poseForward, _poseUp, toCentre.Normalized * -1.0, scaled.fieldOfView, scaled.aspect, wasDrawn);
            _lensOnScaledGround = !_stationMeshStock && plan.Magnify > 1.0;
            string state = _stationMeshStock ? "off (terrain is local)" : "off (no ground in view, or the lens is clear of the near plane)";
            if (plan.Draw && !_stationMeshStock)
            {
                if (_ground == null)
                    _ground = new CommandCameraStationGround(_flightId);
                string failure = _ground.Show(body, scaled.transform.position, ToF(toCentre * plan.EyeToCentreScale), plan.SphereRadiusUnits);
                _groundDrawn = failure == null;
                state = failure == null ? "on (no local terrain, view reaches below the horizon)" : "unavailable (" + failure + ")";
            }
            if (state == _groundState)
                return;
            _groundState = state;
            Debug.Log(string.Format("{0} cam={1} UT={2} d={3:F0} event=station-ground {4} ", Tag, _flightId, F(_frameUt), _lastDistance, state)
                + string.Format("body={0} elev={1:F2} lowest={2:F2} dip={3:F2} ", body.bodyName, ElevationDeg, plan.LowestDeg, plan.HorizonDipDeg)
                + string.Format("eyeHeight={0:F0}m groundRadius={1:F0}m ", toCentre.Magnitude - plan.GroundRadiusM, plan.GroundRadiusM)
                + string.Format("magnify={0:G4} sphere={1:G6}", plan.Magnify, plan.SphereRadiusUnits));
        }

        /// <summary>
        /// Dims the scaled ground for the sun's elevation at the lens, worked out from the sun
        /// light's backward direction. It runs only when DrawStationGround put the lens on
        /// magnified ground.
        /// </summary>
        private void DimScaledGround()
        {
            CelestialBody body = _mount.Site.Body;
            Transform sun = Sun.Instance != null ? Sun.Instance.transform : null;
            if (!_lensOnScaledGround || body == null || body.scaledBody == null || sun == null)
                return;
            Vector3 toSun = sun.forward * -1f;
            double sunElevation = CommandCameraMath.ElevationDeg(new DVec3(toSun.x, toSun.y, toSun.z), _poseEye - ToD(body.position));
            _groundDaylight.Begin(body.scaledBody.GetComponent<Renderer>(), CommandCameraMath.DaylightAtLens(sunElevation), sunElevation, string.Format("{0} cam={1}", Tag, _flightId));
        }

        /// <summary>
        /// Prepares the scaled pass: begins optics once per frame, lights bodies when the picture
        /// does not, draws the station ground, and overrides the atmosphere shader with inputs for
        /// the lens. Each step is undone in AfterScaledRender.
        /// </summary>
        public void BeforeScaledRender(KerbcastCamera cam)
        {
            if (_optics != null && _opticsFrame.Active && !_opticsBegun)
            {
                RenderTexture target = cam.NearLayer != null ? cam.NearLayer.targetTexture : null;
                if (target != null)
                {
                    _opticsBegun = true;
                    _optics.BeginScaled(cam.ScaledLayer, target.width, target.height);
                }
            }
            if (!cam.Picture.BodiesLit)
                _sun.Begin(cam.ScaledLayer, string.Format("{0} cam={1}", Tag, _flightId));
            DrawStationGround(cam);
            DimScaledGround();
            _afgOverridden = null;
            CelestialBody body = _mount.Site.Body;
            AtmosphereFromGround afg = body != null ? body.afg : null;
            Camera scaled = cam.ScaledLayer;
            if (afg == null || afg.planet == null || afg.planet.scaledBody == null || afg.mainCamera == null || scaled == null)
                return;
            if (_afgRenderer == null || _afgRenderer.gameObject != afg.gameObject)
                _afgRenderer = afg.GetComponent<Renderer>();
            if (_afgRenderer == null)
                return;
            // Stock inputs from the main camera are kept for restoring. The override uses the lens
            // pose when one exists and the scaled camera otherwise.
            _afgStock = AfgInputsFor(afg, afg.mainCamera.position);
            _afgOurs = _poseValid ? AfgInputsForLens(afg, _poseEye - ToD(body.position)) : AfgInputsFor(afg, scaled.transform.position);
            _afgRenderer.GetPropertyBlock(_afgBlock);
            // When the picture lights bodies, the light direction already in the block is kept.
            // Otherwise the stock direction is turned by the sun override.
            _afgOurs.LightDir = cam.Picture.BodiesLit ? (Vector3)_afgBlock.GetVector(LightDirId) : _sun.Turn * _afgOurs.LightDir;
            if (!_afgOverride)
                return;
            ApplyAfg(_afgBlock, _afgOurs);
            _afgRenderer.SetPropertyBlock(_afgBlock);
            _afgOverridden = afg;
        }

        /// <summary>
        /// Each undo runs in its own finally, so optics, ground, daylight, sun and atmosphere are
        /// all restored even if an earlier one throws.
        /// </summary>
        public void AfterScaledRender(KerbcastCamera cam)
        {
            try
            {
                EndOpticsLayer(cam);
            }
            finally
            {
                try
                {
                    _ground?.Hide();
                }
                finally
                {
                    try
                    {
                        _groundDaylight.End();
                    }
                    finally
                    {
                        try
                        {
                            _sun.End();
                        }
                        finally
                        {
                            RestoreAfg();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends the optics scaled pass only if it began this frame. The station body and its offset
        /// are passed only with a valid pose.
        /// </summary>
        private void EndOpticsLayer(KerbcastCamera cam)
        {
            if (!_opticsBegun)
                return;
            _opticsBegun = false;
            CelestialBody body = _poseValid ? _mount.Site.StationBody : null;
            DVec3 toCentre = body != null ? ToD(body.position) - _poseEye : default(DVec3);
            _optics.EndScaled(cam.ScaledLayer, cam.NearLayer != null ? cam.NearLayer.targetTexture : null, _opticsFrame, body, toCentre, cam.Picture);
        }

        /// <summary>
        /// Puts back the stock atmosphere inputs only when this frame overrode them.
        /// </summary>
        private void RestoreAfg()
        {
            if (_afgOverridden == null || _afgRenderer == null)
                return;
            _afgRenderer.GetPropertyBlock(_afgBlock);
            ApplyAfg(_afgBlock, _afgStock);
            _afgRenderer.SetPropertyBlock(_afgBlock);
            _afgOverridden = null;
        }

        /// <summary>
        /// Logs the sky colour as rendered, with stock shader inputs, and without the atmosphere.
        /// The finally puts the override and the atmosphere renderer back and renders once more, so
        /// the backdrop ends in its normal state.
        /// </summary>
        public void OnScaledProbe(KerbcastCamera cam, Color asRendered)
        {
            CelestialBody body = _mount.Site.Body;
            Renderer afg = body != null && body.afg != null ? body.afg.GetComponent<Renderer>() : null;
            string stockInputs = "n/a";
            string noAtmosphere = "n/a";
            bool afgEnabled = afg != null && afg.enabled;
            try
            {
                _afgOverride = false;
                stockInputs = Rgb(cam.RenderBackdropForProbe());
                _afgOverride = true;
                if (afgEnabled)
                {
                    afg.enabled = false;
                    noAtmosphere = Rgb(cam.RenderBackdropForProbe());
                    afg.enabled = true;
                }
            }
            finally
            {
                _afgOverride = true;
                if (afg != null)
                    afg.enabled = afgEnabled;
                cam.RenderBackdropForProbe();
            }
            Debug.Log(string.Format("{0} cam={1} UT={2} d={3:F0} event=sky-probe ", Tag, _flightId, F(Planetarium.GetUniversalTime()), _lastDistance)
                + string.Format("elev={0:F2} asRendered={1} stockInputs={2} noAtmosphere={3} ", ElevationDeg, Rgb(asRendered), stockInputs, noAtmosphere)
                + "far=" + (_plan.FarRender ? "rendered" : "skipped") + " mid=" + (_plan.MidActive ? "on" : "off") + " "
                + string.Format("occluded={0} sunlit={1}", Occluded, Sunlit));
            LogSkyInputs(cam, body);
            LogSkyBlockers(cam, body);
        }

        /// <summary>
        /// Renders the backdrop with the station body off, with the near plane pushed out, with the
        /// skybox layer on, and with the local layers masked off. It restores each change in the
        /// finally, then lists enabled renderers on the scaled mask whose bounds hold the camera or
        /// meet its forward ray within ProbeRayLength.
        /// </summary>
        private void LogSkyBlockers(KerbcastCamera cam, CelestialBody body)
        {
            Camera scaled = cam.ScaledLayer;
            if (scaled == null)
                return;
            Renderer stationBody = body != null && body.scaledBody != null ? body.scaledBody.GetComponent<Renderer>() : null;
            string noBody = "n/a";
            string nearPushed = "n/a";
            string stationState = "none";
            string withSkybox = "n/a";
            string noLocal = "n/a";
            if (stationBody != null)
            {
                Material material = stationBody.sharedMaterial;
                string fadeAltitude = material != null && material.HasProperty(FadeAltitudeId) ? material.GetFloat(FadeAltitudeId).ToString("F3", CultureInfo.InvariantCulture) : "-";
                string opacity = material != null && material.HasProperty(OpacityId) ? material.GetFloat(OpacityId).ToString("F3", CultureInfo.InvariantCulture) : "-";
                stationState = string.Format("enabled={0} active={1} shader={2} ", stationBody.enabled, stationBody.gameObject.activeInHierarchy, material != null ? material.shader.name : "-")
                    + string.Format("queue={0} fadeAltitude={1} opacity={2} riggedOut={3}", material != null ? material.renderQueue : -1, fadeAltitude, opacity, cam.RigStockFaderRenderer == stationBody);
            }
            float near = scaled.nearClipPlane;
            int mask = scaled.cullingMask;
            bool bodyEnabled = stationBody != null && stationBody.enabled;
            try
            {
                if (bodyEnabled)
                {
                    stationBody.enabled = false;
                    noBody = Rgb(cam.RenderBackdropForProbe());
                    stationBody.enabled = true;
                }
                scaled.nearClipPlane = ProbeNearPushed;
                nearPushed = Rgb(cam.RenderBackdropForProbe());
                scaled.nearClipPlane = near;
                scaled.cullingMask = mask | 1 << SkyboxLayer;
                withSkybox = Rgb(cam.RenderBackdropForProbe());
                scaled.cullingMask = mask & ~LocalLayersMask;
                noLocal = Rgb(cam.RenderBackdropForProbe());
            }
            finally
            {
                scaled.nearClipPlane = near;
                scaled.cullingMask = mask;
                if (stationBody != null)
                    stationBody.enabled = bodyEnabled;
                cam.RenderBackdropForProbe();
            }
            Ray ray = new Ray(scaled.transform.position, scaled.transform.forward);
            List<string> onRay = new List<string>();
            int cullingMask = scaled.cullingMask;
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || (cullingMask & 1 << renderer.gameObject.layer) == 0)
                    continue;
                Bounds bounds = renderer.bounds;
                bool inside = bounds.Contains(ray.origin);
                float hit;
                if (inside || (bounds.IntersectRay(ray, out hit) && !(hit > ProbeRayLength)))
                {
                    Material material = renderer.sharedMaterial;
                    onRay.Add(string.Format("{0}[layer={1} {2} ", renderer.name, renderer.gameObject.layer, inside ? "lensInside" : "hit")
                        + string.Format("shader={0} queue={1}]", material != null ? material.shader.name : "-", material != null ? material.renderQueue : -1));
                }
            }
            Debug.Log(string.Format("{0} cam={1} event=sky-blockers elev={2:F2} noBody={3} nearPushed={4} withSkybox={5} noLocal={6} ", Tag, _flightId, ElevationDeg, noBody, nearPushed, withSkybox, noLocal)
                + string.Format("stationBody: {0} | onRay({1}): {2}", stationState, onRay.Count, string.Join(", ", onRay)));
        }

        /// <summary>
        /// Logs the shader inputs this rig uses next to the stock ones. It covers their altitudes,
        /// the gap between the two camera positions in metres, the atmosphere shell radii, and the
        /// view and sun elevations against the lens's up.
        /// </summary>
        private void LogSkyInputs(KerbcastCamera cam, CelestialBody body)
        {
            AtmosphereFromGround afg = body != null ? body.afg : null;
            Camera scaled = cam.ScaledLayer;
            if (afg == null || scaled == null || body.scaledBody == null)
                return;
            Transform pose = scaled.transform;
            Vector3 centre = body.scaledBody.transform.position;
            DVec3 lensFromCentre = _poseEye - ToD(body.position);
            Vector3 up = _poseValid ? ToF(lensFromCentre.Normalized) : (pose.position - centre).normalized;
            double camAlt = _poseValid ? lensFromCentre.Magnitude - body.Radius : ((pose.position - centre).magnitude - afg.pRadius) * ScaledSpace.ScaleFactor;
            float scaledCamAlt = ((pose.position - centre).magnitude - afg.pRadius) * ScaledSpace.ScaleFactor;
            float forwardElevation = Mathf.Asin(Mathf.Clamp(Vector3.Dot(pose.forward, up), -1f, 1f)) * Mathf.Rad2Deg;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            Vector3 toSun = sun != null ? (sun.scaledBody.transform.position - pose.position).normalized : Vector3.zero;
            float sunElevation = Mathf.Asin(Mathf.Clamp(Vector3.Dot(toSun, up), -1f, 1f)) * Mathf.Rad2Deg;
            float sunToView = Vector3.Angle(pose.forward, toSun);
            float stockAlt = (_afgStock.Height - afg.pRadius) * ScaledSpace.ScaleFactor;
            Debug.Log(string.Format("{0} cam={1} event=sky-inputs ours: camAlt={2:F0}m scaledCamAlt={3:F0}m height={4:F4} lightDot={5:F3} ", Tag, _flightId, camAlt, scaledCamAlt, _afgOurs.Height, _afgOurs.LightDot)
                + string.Format("underwater={0:F3} | stock: camAlt={1:F0}m height={2:F4} lightDot={3:F3} ", _afgOurs.Underwater, stockAlt, _afgStock.Height, _afgStock.LightDot)
                + string.Format("camGap={0:F0}m | ", (_afgOurs.CameraPos - _afgStock.CameraPos).magnitude * ScaledSpace.ScaleFactor)
                + string.Format("shell outer={0:F3} inner={1:F3} pRadius={2:F3} bodyCentre={3} | ", afg.outerRadius, afg.innerRadius, afg.pRadius, centre)
                + string.Format("pose: fwdElev={0:F2} (rig elev={1:F2}) sunElev={2:F1} sunToView={3:F1}deg ", forwardElevation, ElevationDeg, sunElevation, sunToView)
                + string.Format("near={0:G3} far={1:G3}", scaled.nearClipPlane, scaled.farClipPlane));
        }

        private static string Rgb(Color color)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F3},{1:F3},{2:F3})", color.r, color.g, color.b);
        }

        /// <summary>
        /// Far clip planes are set only when the far layer renders. RigSkipFar tells the camera to
        /// skip it otherwise. The mid planes are set only when the plan uses the mid layer.
        /// </summary>
        private void ApplyPlan(KerbcastCamera cam)
        {
            cam.RigSkipFar = _hasFar && !_plan.FarRender;
            Camera far = cam.FarLayer;
            if (far != null && _plan.FarRender)
            {
                far.nearClipPlane = _plan.FarNear;
                far.farClipPlane = _plan.FarFar;
            }
            Camera near = cam.NearLayer;
            if (near != null)
                near.farClipPlane = _plan.NearFar;
            if (_midCam != null && _plan.MidActive)
            {
                _midCam.nearClipPlane = _plan.MidNear;
                _midCam.farClipPlane = _plan.MidFar;
            }
        }

        /// <summary>
        /// The mid layer renders into the near layer's target with the shown field of view, and
        /// only in a pass that includes the far layer. Subpixel craft render next: with active
        /// optics their light goes through the optics craft drawing, otherwise they are composited
        /// straight onto the target.
        /// </summary>
        public void RenderBetweenFarAndNear(KerbcastCamera cam)
        {
            Camera near = cam.NearLayer;
            if (near == null)
                return;
            if (_midCam != null && _plan.MidActive && (cam.Layers & CameraLayers.Far) != 0)
            {
                _midCam.targetTexture = near.targetTexture;
                _midCam.fieldOfView = (float)_fov;
                _midCam.Render();
            }
            if (_subpixelActive && _subpixel != null)
            {
                RenderTexture target = near.targetTexture;
                Transform pose = cam.FarLayer != null ? cam.FarLayer.transform : near.transform;
                _subpixel.Render(pose, (float)_fov, target != null ? target.height : cam.RenderHeight, _subpixelNear, _subpixelFar, _subpixelWindow);
                if (_optics != null && _opticsFrame.Active)
                {
                    if (_subpixel.HasLight)
                        _optics.DrawCraft(target, _subpixel.LastLight, _subpixel.LastCoverage, _subpixelAcross, _opticsFrame);
                }
                else
                {
                    _subpixel.Composite(target);
                }
            }
        }

        /// <summary>
        /// Draws the UT stripe over the finished near target, using the UT of the current frame.
        /// </summary>
        public void AfterLayersRender(KerbcastCamera cam)
        {
            if (_utStripe == null)
                return;
            Camera near = cam.NearLayer;
            _utStripe.Draw(near != null ? near.targetTexture : null, _frameUt);
        }

        /// <summary>
        /// Decides whether the model is drawn as a subpixel source. Width across = 2·radius /
        /// (distance · pixel size). With a pixel of 1e-5 rad, a 10 m craft is 20 px across at 100
        /// km and 2 px at 1000 km, so only the second is under 6 px.
        /// </summary>
        private void UpdateSubpixel(KerbcastCamera cam, double ut, double distance, double planDistance, double planScale, bool occluded, bool lit, bool model)
        {
            _subpixelActive = false;
            if (_standIn == null || _subpixel == null || !model)
            {
                if (_standIn != null)
                    _standIn.SubpixelMode = false;
                return;
            }
            RenderTexture target = cam.NearLayer != null ? cam.NearLayer.targetTexture : null;
            int rows = target != null ? target.height : cam.RenderHeight;
            double pixel = CommandCameraMath.PixelSizeAtUnit(_fov, rows);
            double across = pixel > 0.0 && distance > 0.0 ? 2.0 * _standIn.Radius / (distance * pixel) : 0.0;
            double below = SubpixelBelowPx;
            int window = 16;
            // With optics active, the threshold rises to the blur width, capped at 48 px. Craft at
            // least 6 px across get a window of ceil(1.3·across) + 4, capped at 64. For example,
            // 20 px gives 30.
            if (_opticsFrame.Active)
            {
                below = Math.Max(SubpixelBelowPx, Math.Min(_opticsFrame.BlurFwhmPx, 48.0));
                if (across >= SubpixelBelowPx)
                    window = Math.Min(64, (int)Math.Ceiling(across * 1.3) + 4);
            }
            _subpixelWindow = window;
            _subpixelAcross = across;
            bool subpixel = across < below;
            _standIn.SubpixelMode = subpixel;
            // Subpixel mode is set whenever the craft is small enough, but it renders only when at
            // least SubpixelFloorPx across, lit and not occluded.
            _subpixelActive = subpixel && across >= SubpixelFloorPx && lit && !occluded;
            double span = CommandCameraMath.ClipSpan(_standIn.Radius * planScale);
            _subpixelNear = (float)Math.Max(0.05, planDistance - span);
            _subpixelFar = (float)(planDistance + span);
            if (!_subpixelActive)
                _subpixel.Reset();
            if (!_subpixelLogged || subpixel != _subpixelWas)
            {
                _subpixelLogged = true;
                _subpixelWas = subpixel;
                Debug.Log(string.Format("{0} cam={1} UT={2} d={3:F0} event=model-{4} ", Tag, _flightId, F(ut), distance, subpixel ? "subpixel" : "direct")
                    + string.Format("across={0:G3}px fov={1:F4} rows={2} clip=[{3:F1},{4:F1}]", across, _fov, rows, _subpixelNear, _subpixelFar)
                    + (_opticsFrame.Active ? string.Format(" opticsBlurPx={0:F2} window={1}px", _opticsFrame.BlurFwhmPx, window) : ""));
            }
        }

        /// <summary>
        /// Logs the first target and each new subject, with a one-time stock position check. It
        /// also logs changes of the target's body, and occlusion starts, ends and changes of
        /// occluder or source.
        /// </summary>
        private void NoteTargetAndOcclusion(double ut, double d, CelestialBody targetBody, DVec3 target, string occluder, string source)
        {
            string prefix = string.Format("{0} cam={1} UT={2} d={3:F0}", Tag, _flightId, F(ut), d);
            if (!_targetLogged || _known.SubjectPersistentId != _targetPid)
            {
                _targetLogged = true;
                _targetPid = _known.SubjectPersistentId;
                Debug.Log(string.Format("{0} event=target vessel='{1}' persistentId={2} ", prefix, _known.SubjectName, _known.SubjectPersistentId)
                    + string.Format("{0} elev={1:F2}", DrawnLogFields(), ElevationDeg));
                NoteStockCheck(prefix, target);
            }
            string bodyName = targetBody != null ? targetBody.bodyName : "?";
            if (bodyName != _targetBody)
            {
                if (_targetBody != null)
                    Debug.Log(prefix + " event=target-soi " + _targetBody + "->" + bodyName);
                _targetBody = bodyName;
            }
            bool occluded = occluder != null;
            if (occluded != _wasOccluded || (occluded && (occluder != _occluderName || source != _occluderSource)))
            {
                Debug.Log(occluded
                    ? string.Format("{0} event=occluded-on by={1} occluderSource={2} elev={3:F2} target='{4}' occlusionMs={5:F3}", prefix, occluder, source, ElevationDeg, _known.SubjectName, _occlusionMs)
                    : string.Format("{0} event=occluded-off was={1} occluderSource={2} elev={3:F2} target='{4}' occlusionMs={5:F3}", prefix, _occluderName, _occluderSource, ElevationDeg, _known.SubjectName, _occlusionMs));
                _wasOccluded = occluded;
                _occluderName = occluder;
                _occluderSource = source;
            }
        }

        private string DrawnLogFields()
        {
            return string.Format("situation={0} loaded={1}", _drawn.Situation, _drawn.Loaded != null);
        }

        /// <summary>
        /// Logs once how far the solved target lies from the game's own position for the craft, and
        /// only while the drawn craft is not loaded.
        /// </summary>
        private void NoteStockCheck(string at, DVec3 target)
        {
            if (_stockCheckLogged || _drawn.Loaded != null)
                return;
            DVec3? stock = _drawn.StockWorldPosition();
            if (!stock.HasValue)
                return;
            _stockCheckLogged = true;
            Debug.Log(string.Format("{0} event=target-position-check orbit={1} stock={2} err={3:F1}m", at, target, stock.Value, (stock.Value - target).Magnitude));
        }

        /// <summary>
        /// Logs changes in the clip split, far-plane extension, field-of-view floor and ceiling,
        /// continuous origin, frame velocity and terrain-controller state. Once per
        /// StatusLogSeconds it writes a status line and resets the counters that line reports.
        /// </summary>
        private void LogTransitions(double ut, double d, DVec3 target, DVec3 fwd, DVec3 localUp, float now)
        {
            string prefix = string.Format("{0} cam={1} UT={2} d={3:F0}", Tag, _flightId, F(ut), d);
            if (_plan.Split != _wasSplit)
            {
                _wasSplit = _plan.Split;
                Debug.Log(_plan.Split
                    ? string.Format("{0} event=split-on mid=[{1:F0},{2:F0}] far=[{3:F0},{4:F0}]", prefix, _plan.MidNear, _plan.MidFar, _plan.FarNear, _plan.FarFar)
                    : string.Format("{0} event=split-off far=[{1:F0},{2:F0}]", prefix, _plan.FarNear, _plan.FarFar));
            }
            bool farExtended = _hasFar ? _plan.FarFar > _farNativeFar : _plan.NearFar > _nearNativeFar;
            if (farExtended != _wasFarExtended)
            {
                _wasFarExtended = farExtended;
                Debug.Log(prefix + " event=" + (farExtended ? "far-plane-extended" : "far-plane-native") + " "
                    + (_hasFar ? string.Format("far=[{0:F0},{1:F0}]", _plan.FarNear, _plan.FarFar) : string.Format("nearFar={0:F0}", _plan.NearFar)));
            }
            // The floor and ceiling tests allow one part in ten thousand, so a smoothed value that
            // stops just short still counts as reached.
            bool atFloor = _fov <= FovMinNow() * 1.0001;
            if (atFloor != _wasFovFloor)
            {
                _wasFovFloor = atFloor;
                Debug.Log(string.Format("{0} event={1} fov={2:F4} floor={3:F4} opticsFloor={4:F4} craftRadius={5:F1}", prefix, atFloor ? "fov-floor-reached" : "fov-floor-left", _fov, FovMinNow(), _opticsFloor, KnownRadius));
            }
            bool atCeiling = _fov >= _fovMax * 0.9999;
            if (atCeiling != _wasFovCeiling)
            {
                _wasFovCeiling = atCeiling;
                Debug.Log(string.Format("{0} event={1} fov={2:F3}", prefix, atCeiling ? "fov-ceiling-reached" : "fov-ceiling-left", _fov));
            }
            FloatingOrigin origin = FloatingOrigin.fetch;
            bool continuous = origin != null && origin.continuous;
            if (continuous != _wasContinuousOrigin)
            {
                _wasContinuousOrigin = continuous;
                Debug.Log(prefix + " event=" + (continuous ? "origin-continuous-on" : "origin-continuous-off"));
            }
            double frameSpeed = KrakensbaneFrameSpeed();
            bool krakensbane = frameSpeed > 0.0;
            if (krakensbane != _wasKrakensbane)
            {
                _wasKrakensbane = krakensbane;
                Debug.Log(string.Format("{0} event={1} frameVel={2:F1}", prefix, krakensbane ? "krakensbane-on" : "krakensbane-off", frameSpeed));
            }
            PQS pqs = _mount.Site.Body.pqsController;
            int pqsState = pqs == null ? 0 : pqs.isActive ? 2 : 1;
            if (pqsState != _pqsState)
            {
                if (_pqsState >= 0 || pqsState != 2)
                    Debug.Log(prefix + " event=station-pqs-" + (pqsState == 2 ? "active" : pqsState == 1 ? "inactive" : "absent") + " (inactive means the station's surroundings draw from scaled space only)");
                _pqsState = pqsState;
            }
            // Opens a new one-second window for the origin-shift log cap. OnOriginShift only
            // counts against it.
            if (now - _originShiftWindowAt >= 1f)
            {
                _originShiftWindowAt = now;
                _originShiftLogsThisSecond = 0;
            }
            if (now - _statusAt >= StatusLogSeconds)
            {
                _statusAt = now;
                double elevation = CommandCameraMath.ElevationDeg(fwd, localUp);
                Debug.Log(string.Format("{0} event=status elev={1:F2} fov={2:F4} craftRadius={3:F1} ", prefix, elevation, _fov, KnownRadius)
                    + (_shape.Known ? string.Format("shapeHalf={0:F1} shapeCentreM={1:F1} viewOffsetM={2:F1} ", _shape.Half, _shape.Centre.Magnitude, _viewOffset.Magnitude) : "shape=none ")
                    + string.Format("handoverM={0:F2} split={1} occluded={2} ", _handover.Offset.Magnitude, _plan.Split, Occluded)
                    + (_hasFar
                        ? "far=" + (_plan.FarRender ? string.Format("[{0:F0},{1:F0}]", _plan.FarNear, _plan.FarFar) : "skipped")
                          + " mid=" + (_plan.MidActive ? string.Format("[{0:F0},{1:F0}]", _plan.MidNear, _plan.MidFar) : "off") + " "
                        : "")
                    + (_subpixelActive && _subpixel != null ? string.Format("subpixelEnergy={0:G3} subpixelCoverPx={1:G3} subpixelPeak={2:G3} ", _subpixel.LastEnergy, _subpixel.LastCoverage, _subpixel.LastPeak) : "")
                    + (_optics != null
                        ? string.Format("optics={0} opticsBlurPx={1:F2} opticsLevel={2} ", _opticsFrame.Active ? "on" : "off", _opticsBlurPx, _optics.LastLevel)
                          + string.Format("opticsBodies={0} opticsCraftGain={1:F2} opticsMs={2:F3} ", _optics.LastBodies, _optics.LastCraftGain, _optics.CpuMs)
                        : "")
                    + string.Format("nearFar={0:F0} originShifts={1} scaledSkewMaxPx={2:F2} scaledSkewFrames={3} ", _plan.NearFar, _originShifts, _scaledSkewMaxPx, _scaledSkewFrames)
                    + "trueOffsetPx=" + (TrueOffsetPx.HasValue ? TrueOffsetPx.Value.ToString("F2", CultureInfo.InvariantCulture) : "none") + " "
                    + string.Format("forecast={0} forecastMs={1:F2} forecastSamples={2} ", _forecastCount, _forecastMs, _forecast.LastSamples)
                    + string.Format("occlusionMs={0:F3} maskBins={1} maskFallbacks={2} ", _occlusionMs, _occlusion.MaskBinsBuilt, _occlusion.MaskFallbacks)
                    + (_vantageSource != null ? "vantageSource=" + _vantageSource + " " : "")
                    + string.Format("stationFromOriginM={0:F0} ", _stationFromOrigin)
                    + string.Format("alt={0:F0} body={1}", TargetAltitude(target), _targetBody));
                _originShifts = 0;
                _scaledSkewMaxPx = 0.0;
                _scaledSkewFrames = 0;
            }
        }

        /// <summary>
        /// Altitude above the body last logged as the target's. NaN when that name does not match a
        /// body.
        /// </summary>
        private double TargetAltitude(DVec3 target)
        {
            CelestialBody body = FlightGlobals.GetBodyByName(_targetBody ?? "");
            if (body == null)
                return double.NaN;
            return (target - ToD(body.position)).Magnitude - body.Radius;
        }

        /// <summary>
        /// Reports zero when the frame velocity lookup throws a null reference, so the flag reads
        /// as off.
        /// </summary>
        private static double KrakensbaneFrameSpeed()
        {
            try
            {
                return Krakensbane.GetFrameVelocity().magnitude;
            }
            catch (NullReferenceException)
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Counts every origin shift for the status line. Logs only discrete shifts of at least
        /// 0.05, up to the per-second cap.
        /// </summary>
        private void OnOriginShift(Vector3d offset, Vector3d nonFrame)
        {
            _originShifts++;
            FloatingOrigin origin = FloatingOrigin.fetch;
            if (origin != null && origin.continuous)
                return;
            if (offset.magnitude < 0.05)
                return;
            if (_originShiftLogsThisSecond >= MaxOriginShiftLogsPerSecond)
                return;
            _originShiftLogsThisSecond++;
            Debug.Log(string.Format("{0} cam={1} UT={2} d={3:F0} ", Tag, _flightId, F(Planetarium.GetUniversalTime()), _lastDistance)
                + string.Format("event=origin-shift offset={0:F1}", offset.magnitude));
        }

        /// <summary>
        /// Unhooks the game events and disposes every object the rig built, including the mid
        /// camera's object, the network and the mount anchor. It also releases the station terrain
        /// state kept under this camera's id.
        /// </summary>
        public void Dispose()
        {
            GameEvents.onFloatingOriginShift.Remove(OnOriginShift);
            GameEvents.onVesselPersistentIdChanged.Remove(OnMerged);
            _marker?.Dispose();
            _marker = null;
            _utStripe?.Dispose();
            _utStripe = null;
            _standIn?.Dispose();
            _standIn = null;
            _ground?.Dispose();
            _ground = null;
            if (_midCam != null)
                UnityEngine.Object.Destroy(_midCam.gameObject);
            _midCam = null;
            _subpixel?.Dispose();
            _subpixel = null;
            _optics?.Dispose();
            Network?.Dispose();
            Network = null;
            _mount.DestroyAnchor();
            StationTerrain.Forget(_flightId);
            StationDetail.Release(_flightId, "camera-gone");
            Debug.Log(string.Format("{0} cam={1} rig down", Tag, _flightId));
        }

        /// <summary>
        /// Works out this frame's optics: blur, seeing jitter, twinkle, colour and day sky in
        /// pixels. It refreshes the optics floor, and leaves the frame inactive when the blur is
        /// too small to be worth drawing.
        /// </summary>
        private void UpdateOptics(double ut, DVec3 station, DVec3 localUp, double rangeM, float now)
        {
            _opticsFrame = default(OpticsFrame);
            if (_optics == null)
                return;
            float clock = Time.realtimeSinceStartup;
            OpticsKnobs over, knobs;
            double air;
            OpticsReading reading = AssessOptics(station, localUp, rangeM, out over, out knobs, out air);
            _opticsReading = reading;
            UpdateOpticsFloor(reading.BlurArcsec, now);
            int rows = FrameRows();
            double pixelArcsec = OpticsModel.PixelArcsec(_fov, rows);
            double blurPx = reading.BlurArcsec / pixelArcsec;
            _opticsBlurPx = double.IsNaN(blurPx) ? 0.0 : blurPx;
            double lookPx = OpticsModel.BlurSpanPx(reading.BlurArcsec, _fov, FullRows);
            bool active = OpticsModel.Worthwhile(lookPx);
            if (active)
            {
                RenderTexture target = _cam.NearLayer != null ? _cam.NearLayer.targetTexture : null;
                int width = target != null ? target.width : _cam.RenderWidth;
                double maxFwhm = OpticsModel.PyramidSigma(OpticsModel.MaxLevelFor(width, rows)) * OpticsModel.FwhmPerSigma;
                // Blur is capped at the widest the blur pyramid can make for this target size, and
                // seeing is scaled by the same factor. For example, a 40 px blur against a 20 px
                // limit gives a squeeze of 0.5.
                double squeeze = blurPx > maxFwhm ? maxFwhm / blurPx : 1.0;
                double fwhm = blurPx * squeeze;
                double ramp = OpticsModel.Ramp(lookPx);
                double seeingPx = reading.SeeingArcsec / pixelArcsec * squeeze;
                double tilt, wander, scintillation;
                OpticsModel.SeeingMotion(reading.ResolutionArcsec, out tilt, out wander, out scintillation);
                // Image jitter and twinkle apply only in air. Jitter = 0.5 · seeing px · √(tilt² +
                // 0.31·wander²) · ramp, driven by per-axis seeing noise over real time.
                double jitter = air > 0.0 ? 0.5 * seeingPx * Math.Sqrt(tilt * tilt + 0.31 * wander * wander) * ramp : 0.0;
                _opticsFrame = new OpticsFrame
                {
                    Active = true,
                    SigmaPx = fwhm / OpticsModel.FwhmPerSigma,
                    BlurFwhmPx = fwhm,
                    DiffFwhmPx = reading.ResolutionArcsec / pixelArcsec * squeeze,
                    SeeingFwhmPx = seeingPx,
                    OffsetX = (float)(jitter * _seeingNoise.At(clock, 0)),
                    OffsetY = (float)(jitter * _seeingNoise.At(clock, 1)),
                    Twinkle = air > 0.0 ? Mathf.Max(0f, (float)(1.0 + scintillation * ramp * _seeingNoise.At(clock, 2))) : 1f,
                    Tint = new Color(
                        Faded(OpticsModel.Transmission(reading.Airmass, air, 0), ramp),
                        Faded(OpticsModel.Transmission(reading.Airmass, air, 1), ramp),
                        Faded(OpticsModel.Transmission(reading.Airmass, air, 2), ramp),
                        1f),
                    BrightnessHold = knobs.BrightnessHold,
                    DaySky = reading.DaySky,
                    DaySkyStrength = knobs.DaySkyStrength * ramp,
                    PixelRad = pixelArcsec / 206264.80624709636,
                    Ramp = ramp
                };
            }
            else
            {
                _optics.Idle();
            }
            NoteOptics(ut, active, lookPx, over, air, now);
        }

        /// <summary>
        /// Reads the lens at most once per real second, or when it has no label yet, and applies
        /// any authority override to its defaults. It then assesses blur from the air at the
        /// station, the subject's elevation, and the sun's elevation (NaN without a sun or when the
        /// station is on the sun).
        /// </summary>
        private OpticsReading AssessOptics(DVec3 station, DVec3 localUp, double rangeM, out OpticsKnobs over, out OpticsKnobs knobs, out double air)
        {
            float clock = Time.realtimeSinceStartup;
            if (clock - _lensCheckedAt >= 1f || _lens.Label == null)
            {
                _lensCheckedAt = clock;
                _lens = _opticsLens();
            }
            over = _authority != null ? _authority.OpticsFor(_flightId) : OpticsKnobs.Unset;
            knobs = over.Over(_lens.Defaults);
            CelestialBody body = _mount.Site.StationBody;
            air = body != null ? CommandCameraOptics.AirAt(body, (station - ToD(body.position)).Magnitude) : 0.0;
            double sunElevation = double.NaN;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun != null && sun != body)
            {
                DVec3 toSun = (ToD(sun.position) - station).Normalized;
                sunElevation = Math.Asin(Math.Max(-1.0, Math.Min(1.0, DVec3.Dot(toSun, localUp)))) * 180.0 / Math.PI;
            }
            return OpticsModel.Assess(new OpticsSite
            {
                ResolutionArcsec = knobs.ResolutionArcsec,
                ZenithSeeingArcsec = knobs.SeeingArcsec,
                SeeingAirmassPower = knobs.SeeingAirmassPower,
                AirFactor = air,
                ElevationDeg = ElevationDeg,
                SunElevationDeg = sunElevation
            }, rangeM, 1.5);
        }

        /// <summary>
        /// Blends transmission toward 1 as the ramp falls. For example, 0.8 at ramp 0.5 gives 0.9,
        /// and ramp 0 gives 1.
        /// </summary>
        private static float Faded(double transmission, double ramp)
        {
            return (float)(1.0 + (transmission - 1.0) * ramp);
        }

        /// <summary>
        /// Logs optics when the state, lens, override, air presence or blur bucket changes. Buckets
        /// are half octaves of the blur (round(2·log2 px)), so 4 px is bucket 4 and 5.7 px is
        /// bucket 5. Changes other than on/off are spaced at least one second apart.
        /// </summary>
        private void NoteOptics(double ut, bool active, double lookPx, OpticsKnobs over, double air, float now)
        {
            int bucket = active ? (int)Math.Round(Math.Log(lookPx, 2.0) * 2.0) : 0;
            if (_opticsLogged && active == _opticsWasActive && _lens.Label == _opticsLoggedLens && over.SameAs(_opticsLoggedOver) && bucket == _opticsLoggedBucket && (air > 0.0) == _opticsLoggedAir)
                return;
            bool edge = !_opticsLogged || active != _opticsWasActive;
            if (!edge && now - _opticsLoggedAt < 1f)
                return;
            _opticsLogged = true;
            _opticsWasActive = active;
            _opticsLoggedLens = _lens.Label;
            _opticsLoggedOver = over;
            _opticsLoggedBucket = bucket;
            _opticsLoggedAir = air > 0.0;
            _opticsLoggedAt = now;
            OpticsReading reading = _opticsReading;
            Debug.Log(string.Format("{0} cam={1} UT={2} d={3:F0} event=optics state={4} lens='{5}' ", Tag, _flightId, F(ut), _lastDistance, active ? "on" : "off", _lens.Label)
                + string.Format("res={0:F2}arcsec seeing={1:F2}arcsec air={2:F2} airmass={3:F2} elev={4:F1} ", reading.ResolutionArcsec, reading.SeeingArcsec, air, reading.Airmass, ElevationDeg)
                + string.Format("blur={0:F2}arcsec lookPx={1:F2} onTargetM={2:G3} day={3:F2} fov={4:F4} ", reading.BlurArcsec, lookPx, reading.BlurOnTargetM, reading.DaySky, _fov)
                + "override=" + (over.IsUnset ? "none" : over.ToString()));
        }

        /// <summary>
        /// UT with two decimals in the invariant culture, so log lines do not depend on the locale.
        /// </summary>
        private static string F(double ut)
        {
            return ut.ToString("F2", CultureInfo.InvariantCulture);
        }

        private static DVec3 ToD(Vector3d v)
        {
            return new DVec3(v.x, v.y, v.z);
        }

        private static DVec3 ToD(Vector3 v)
        {
            return new DVec3(v.x, v.y, v.z);
        }

        private static Vector3 ToF(DVec3 v)
        {
            return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
        }

        /// <summary>
        /// Shader property ids for the atmosphere inputs written by ApplyAfg and for the station
        /// body material values read by the sky probe.
        /// </summary>
        private static readonly int CameraPosId = Shader.PropertyToID("_v4CameraPos");
        private static readonly int CameraHeightId = Shader.PropertyToID("_fCameraHeight");
        private static readonly int CameraHeight2Id = Shader.PropertyToID("_fCameraHeight2");
        private static readonly int CamHeightUnderwaterId = Shader.PropertyToID("_fCamHeightUnderwater");
        private static readonly int LightDotId = Shader.PropertyToID("_lightDot");
        private static readonly int LightDirId = Shader.PropertyToID("_v4LightDir");
        private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        private static readonly int FadeAltitudeId = Shader.PropertyToID("_FadeAltitude");

        /// <summary>
        /// Remembers an aim key. Changed compares the arguments with the values stored by the
        /// previous call, stores the new ones, and reports any difference.
        /// </summary>
        private struct AimKey
        {
            private CommandAim _aim;
            private uint _subject;
            private uint _vantage;
            private int _site;

            public bool Changed(CommandAim aim, uint subject, uint vantage, int site)
            {
                bool changed = !CommandAim.SameAs(aim, _aim) || subject != _subject || vantage != _vantage || site != _site;
                _aim = aim;
                _subject = subject;
                _vantage = vantage;
                _site = site;
                return changed;
            }
        }

        /// <summary>
        /// Path of the known subject for the light-time solver. It reads either its path or its
        /// listed fix at a UT, places it in the common frame, and turns its body offset from that
        /// UT to T with the lens spin.
        /// </summary>
        private struct KnownPath : IPastPath
        {
            public IFixSource Source;
            public KeplerBodyTree Tree;
            public int Frame;
            public bool Along;
            public BodySpin Spin;
            public double T;

            public bool TryAt(double ut, out DVec3 position)
            {
                position = default(DVec3);
                CraftFix fix = Along ? Source.SubjectAlong(ut) : Source.Subject(ut);
                if (!fix.Positioned || fix.Body == null)
                    return false;
                int bodyIndex = fix.Body.flightGlobalsIndex;
                DVec3 about;
                if (!PastInstant.TryAbout(ref Tree, bodyIndex, Frame, ut, out about))
                    return false;
                position = about + PastInstant.KnownTurned(in Spin, bodyIndex, fix.World - ToD(fix.Body.position), fix.Live, ut, T);
                return true;
            }
        }

        /// <summary>
        /// Aim path for the light-time solver, from an orbit or a Kepler path. Offset gives the
        /// position relative to the aim's body, and TryAt places it in the common frame, turned to
        /// T with the lens spin.
        /// </summary>
        private struct AimLightPath : IPastPath
        {
            public Orbit Orbit;
            public bool OnOrbit;
            public KeplerPath Kepler;
            public ZupFrame Zup;
            public KeplerBodyTree Tree;
            public int BodyIndex;
            public int Frame;
            public BodySpin Spin;
            public double T;

            public bool Offset(double ut, out DVec3 offset)
            {
                offset = default(DVec3);
                if (OnOrbit)
                {
                    // The orbit's relative position has its Y and Z swapped to match the world
                    // axes the rest of the rig uses.
                    Vector3d relative = Orbit.getRelativePositionAtUT(ut).xzy;
                    offset = new DVec3(relative.x, relative.y, relative.z);
                    return true;
                }
                DVec3 position, velocity;
                if (!Kepler.TryAt(ut, out position, out velocity))
                    return false;
                offset = Zup.ToWorld(position);
                return true;
            }

            public bool TryAt(double ut, out DVec3 position)
            {
                position = default(DVec3);
                DVec3 offset, about;
                if (!Offset(ut, out offset) || !PastInstant.TryAbout(ref Tree, BodyIndex, Frame, ut, out about))
                    return false;
                position = about + PastInstant.Turned(in Spin, BodyIndex, offset, false, ut, T);
                return true;
            }
        }

        private struct AfgInputs
        {
            public Vector3 CameraPos;
            public float Height;
            public float Underwater;
            public float LightDot;
            public Vector3 LightDir;
        }

        private struct DrawnPlan
        {
            public double Distance;
            public bool Blocked;
            public bool Lit;
            public bool StandIn;
            public bool Model;
            public DVec3 Toward;
            public double PlanDistance;
            public double PlanScale;
        }

        private struct Shape
        {
            public bool Known;
            public DVec3 Centre;
            public double Half;
        }
    }
}
