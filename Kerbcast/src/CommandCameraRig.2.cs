using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Kerbcast {
    /// <summary>
    /// Poses a CommandCameraMount's part for the layered render. One solving
    /// function, two callers: Poll re-solves when the last solve went stale,
    /// PrepareRender solves again on the render's own time and poses the part.
    /// The rig owns FOV, aiming and clip planes from there.
    /// </summary>
    internal sealed class CommandCameraRig : ICameraRig, IAnchorRig {
        /// <summary>
        /// Ids of the two AnchorSpec instances below; AddOwnAnchors hands both out under the key
        /// "kerbcast".
        /// </summary>
        public const string SubjectAnchorId = "subject";
        public const string AimAnchorId = "aim";
        const string Tag = "[Kerbcast][CMDCAM]";
        /// <summary>
        /// Time constant for the FOV filter, SmoothFov and the view-offset EaseToward; it is passed
        /// with FovSnapAfter and a smoothDt from the FrameStep.
        /// </summary>
        const double FovTau = 0.4;
        const double FovSnapAfter = 1.0;
        /// <summary>
        /// Seconds of unscaled time between status lines and between requests for a sky probe.
        /// </summary>
        const float StatusLogSeconds = 1f;
        const float SkyProbeSeconds = 10f;
        // Past this distance the model is drawn scaled down at this distance along the
        // true direction, so its angular size stays true.
        const double ModelProxyDistance = 50e3;
        /// <summary>
        /// Number of terrain samples that CommandCameraOcclusion is built with.
        /// </summary>
        const int TerrainSamples = 48;
        const double SubpixelBelowPx = 6.0;
        const double SubpixelFloorPx = 0.02;
        /// <summary>
        /// Cap on origin-shift log lines in each one-second window; LogTransitions restarts the
        /// window and OnOriginShift counts against it.
        /// </summary>
        const int MaxOriginShiftLogsPerSecond = 4;
        /// <summary>
        /// Range in metres used for a direction aim with no positioned fix, for placeholder points,
        /// and whenever DirectionPoint gets a range that is not above 1.
        /// </summary>
        const double DirectionDefaultRangeM = 10000;
        const float PollStaleSeconds = 0.1f;   // re-solve from Poll past this
        /// <summary>
        /// Number of recorded track events the ring keeps for TrackEvents.
        /// </summary>
        const int EventCapacity = 32;
        // Forecast window for TrackEvents: a few real seconds of warp, capped.
        const double ForecastRealSeconds = 4.0;
        /// <summary>
        /// Cap on the forecast span in UT seconds. At 1000x warp the raw span is 4 × 1000 = 4000 s,
        /// which this cuts to 3600 s.
        /// </summary>
        const double ForecastMaxUt = 3600.0;
        /// <summary>
        /// Sample count, bisection steps and UT tolerance that FindEdges uses to find and then
        /// narrow each forecast edge.
        /// </summary>
        const int ForecastSamples = 32;
        const int ForecastBisectSteps = 10;
        const double ForecastToleranceUt = 0.001;

        readonly KerbcastCamera _cam;
        readonly CommandCameraMount _mount;
        readonly SubjectSelection _selection;
        readonly IFixSource _known;
        /// <summary>
        /// Bound once to KeptToFrame in the constructor, so each solve passes the same delegate to
        /// SubjectKeptSpeedBound.
        /// </summary>
        readonly Func<double, int, double> _keptToFrame;
        /// <summary>
        /// Frame body read by KeptToFrame; KnownSubject sets it just before asking for a kept-track
        /// speed bound.
        /// </summary>
        CelestialBody _keptFrame;
        readonly DrawnSubject _drawn;
        readonly CommandAuthority _authority;
        readonly CommandCameraOcclusion _occlusion;
        /// <summary>
        /// Built on the same CommandCameraOcclusion instance as the live occlusion checks, so both
        /// share its site and mask state.
        /// </summary>
        readonly CommandCameraForecast _forecast;
        /// <summary>
        /// Moving average of occlusion-solve time, with OcclusionMsAlpha as its weight; the first
        /// sample is taken as is.
        /// </summary>
        double _occlusionMs;
        const double OcclusionMsAlpha = 0.1;
        string _occluderSource;
        double _forecastMs;               // 0 until a forecast has run
        /// <summary>
        /// Count of predicted events the last TrackEvents appended, for the status line.
        /// </summary>
        int _forecastCount;
        /// <summary>
        /// Set after the first forecast exception is logged, so later ones are silent.
        /// </summary>
        bool _forecastFailLogged;
        readonly uint _flightId;
        readonly double _frameFraction;
        /// <summary>
        /// Source of the narrowest allowed FOV; FovMinNow reads it at most once per real second and
        /// caches it in _fovMin.
        /// </summary>
        readonly Func<double> _fovMinSource;
        double _fovMin;
        float _fovMinCheckedAt;
        readonly double _fovMax;
        /// <summary>
        /// Clip planes of the near and far layers as built, read before any plan changes them;
        /// PlanClips takes them as bounds and LogTransitions compares against them to report
        /// extended far planes.
        /// </summary>
        readonly float _nearNativeNear, _nearNativeFar;
        readonly bool _hasFar;
        readonly float _farNativeNear, _farNativeFar;
        /// <summary>
        /// Copy of the far layer, rendered by hand into the near layer's target when the plan has a
        /// mid range.
        /// </summary>
        Camera _midCam;
        /// <summary>
        /// Subpixel pass state: _subpixelActive says whether RenderBetweenFarAndNear draws it this
        /// frame, and the near and far values are its clip planes around the model.
        /// </summary>
        CommandCameraSubpixel _subpixel;
        bool _subpixelActive;
        bool _subpixelLogged;
        bool _subpixelWas;
        float _subpixelNear, _subpixelFar;

        /// <summary>
        /// Clip plan from the last FinishDrawn; ApplyPlan writes it onto the cameras and the logs
        /// read its split and range fields.
        /// </summary>
        CommandClipPlan _plan;
        /// <summary>
        /// Current smoothed FOV in degrees; it starts at the widest lens and is only changed in
        /// PrepareRender.
        /// </summary>
        double _fov;
        // What the framing filter was last fed for; any change restarts it.
        CommandAim _framingAim;
        uint _framingSubject;
        uint _framingVantage;
        /// <summary>
        /// Last-logged states that LogTransitions and the note methods compare against, so each
        /// change is logged once.
        /// </summary>
        bool _wasSplit;
        bool _wasOccluded;
        bool _wasFarExtended;
        bool _wasFovFloor;
        bool _wasFovCeiling;
        bool _wasContinuousOrigin;
        bool _wasKrakensbane;
        string _occluderName;
        /// <summary>
        /// Last-logged target and first-time flags; _targetBody is also the body name
        /// TargetAltitude looks up.
        /// </summary>
        uint _targetPid;
        bool _targetLogged;
        bool _stockCheckLogged;
        string _targetBody;
        double _lastDistance;
        bool _stationMeshStock;
        bool _modelModeLogged;
        bool _modelProxied;
        bool _stationMeshLogged;
        /// <summary>
        /// Status-window counters: origin shifts, the worst scaled-body skew in pixels and frames
        /// over 0.05 px; each status line reports and then zeroes them.
        /// </summary>
        int _originShifts;
        double _scaledSkewMaxPx;
        string _vantageSource;
        double _stationFromOrigin;
        int _scaledSkewFrames;
        int _originShiftLogsThisSecond;
        float _originShiftWindowAt;
        bool _sunlitLogged;
        /// <summary>
        /// The drawn subject as LocateDrawn and SolveDrawn read it this pass; _drawnOk gates all of
        /// it and ForgetDrawn clears it at the start of each geometry solve.
        /// </summary>
        bool _drawnOk;
        DVec3 _drawnPos;
        CelestialBody _drawnBody, _drawnAbout;
        double _drawnDistance;
        bool _drawnOccluded, _drawnSunlit;
        // The pose the render used, and the solve's own basis.
        bool _poseValid;
        DVec3 _poseEye;
        DVec3 _poseForward;
        DVec3 _poseUp;
        DVec3 _poseAimToward;
        /// <summary>
        /// The solve basis is written by every Solve, Poll's included, while the _pose fields above
        /// are written only by PrepareRender; TryRenderPose gives the last rendered pose, the
        /// bracket and offset use the latest solve.
        /// </summary>
        DVec3 _solveEye;
        DVec3 _solveForward;
        DVec3 _solveUp;
        /// <summary>
        /// Placeholder kind chosen this pass; None except when the wait filter is in a waiting mode
        /// other than Hold.
        /// </summary>
        PlaceholderAim _placeholder;
        SubjectAimMode _mode;
        AimKey _waitKey;
        /// <summary>
        /// The last bound fix as latitude, longitude and altitude on the held body; Hold mode turns
        /// these back into a world point each pass, so the aim stays on the same ground point as
        /// the body turns.
        /// </summary>
        CelestialBody _heldBody;
        double _heldLat;
        double _heldLon;
        double _heldAlt;
        /// <summary>
        /// How this pass placed the subject (picture, kept picture position, no fix, or the
        /// source); AimFromPicture reads it.
        /// </summary>
        TruthAimPlace _placed;
        AimKey _placeKey;
        /// <summary>
        /// The last drawn placement kept as an offset about a body in the Z-up frame, with its
        /// instant, so the Kept case can place it again after the body has moved.
        /// </summary>
        CelestialBody _keptAbout;
        CelestialBody _keptBody;
        DVec3 _keptOffset;
        double _keptUt;
        /// <summary>
        /// Body the picture placed the subject about; AsPictured sets it, each PlacedSubject clears
        /// it, and when set it is the held body.
        /// </summary>
        CelestialBody _holdAbout;
        bool _waitingLogged;
        /// <summary>
        /// Subject fix state and refusal from the last SolveGeometry; StateNow reports them only
        /// while _subjectRead is set.
        /// </summary>
        bool _subjectRead;
        CraftFixState _subjectState;
        string _subjectRefusalCode;
        string _subjectRefusalText;
        CommandAim _aim;
        Orbit _aimOrbit;
        /// <summary>
        /// Last aim point; TryMotions uses it as the fixed surface point for a direction aim's
        /// forecast.
        /// </summary>
        DVec3 _lastAimPoint;
        /// <summary>
        /// Fix uncertainty in metres, zero unless the fix is positioned with a positive value; it
        /// widens the framing radius for craft aims.
        /// </summary>
        double _knownUncertainty;
        /// <summary>
        /// Eased offset from the subject's point to its shape centre; ViewOffset applies it only
        /// for a craft aim in Subject mode.
        /// </summary>
        DVec3 _viewOffset;
        Shape _shape;
        bool _blankLogged;
        string _loggedBlank;
        string _loggedAim;
        CommandCameraMarker _marker;
        CommandCameraUtStripe _utStripe;
        double _frameUt;
        readonly bool _wantModel;
        CommandCameraTargetModel _standIn;
        bool _modelShown;
        uint _modelFailedPid;
        Composition _modelFailedParts;
        /// <summary>
        /// Body whose scaled transform SyncScaledBodies measures for skew: the drawn body, else the
        /// aim's body, or the station body while waiting.
        /// </summary>
        CelestialBody _frameBody;
        /// <summary>
        /// The subject's body and its Z-up offset about it this pass, with their instant; the
        /// _handover fields keep the previous pass's values for EaseHandover.
        /// </summary>
        CelestialBody _aimedBody;
        DVec3 _aimedAbout;
        CelestialBody _handoverBody;
        DVec3 _handoverAbout;
        double _handoverUt;
        double _aimedAt;
        double _handoverAt;
        /// <summary>
        /// Slews the view direction toward the aim; it shares _frames with the other filters.
        /// </summary>
        readonly AimSlew _slew;
        bool _slewLogged;
        const float SlewLogSeconds = 5f;
        bool _slewPending;      // an edge whose log was deferred
        int _slewQuiet;         // edges since the last emitted slew line
        double _slewQuietMaxDeg;
        // The aim's identity across frames: a change restarts the slew instead of jumping.
        CommandAim _jumpAim;
        uint _jumpSubject, _jumpVantage;
        long _jumpGeneration;
        SubjectAimMode _jumpMode;
        const float LightLogSeconds = 5f;
        const double PathStartBeforeUt = 0.001;
        /// <summary>
        /// Keeps read-back instants from going backwards; reset whenever the subject is placed
        /// another way or a new persistent id arrives.
        /// </summary>
        InstantHold _knownHold;
        uint _knownHoldPid;
        /// <summary>
        /// Spin of the lens body from the last KnownSubject, used to turn earlier fixes into the
        /// current instant.
        /// </summary>
        BodySpin _lensSpin;
        // The order's path, rebuilt only when the order changes.
        CommandAim _aimPathFor;
        KeplerPath _aimPath;
        bool _aimPathOk;
        // Atmosphere from ground: our pose's inputs are written into the renderer's
        // property block before the scaled pass, the stock values back after it.
        Renderer _afgRenderer;
        AtmosphereFromGround _afgOverridden;
        AfgInputs _afgOurs, _afgStock;
        /// <summary>
        /// Probe settings: the near plane pushed to 3, layer 18 (the layer the constructor removes
        /// from the scaled mask), the bits of layers 4 and 15, and the forward-ray length for
        /// finding renderers.
        /// </summary>
        const float ProbeNearPushed = 3f;
        const int SkyboxLayer = 18;
        const int LocalLayersMask = (1 << 4) | (1 << 15);
        /// <summary>
        /// The scaled layer's culling mask before the skybox bit was removed, kept for the
        /// construction log.
        /// </summary>
        int _scaledMaskSource;
        const float ProbeRayLength = 20f;

        public bool HasFix { get; private set; }
        public bool Occluded { get; private set; }
        public double RangeM { get; private set; }
        public double ElevationDeg { get; private set; }
        public uint SubjectPersistentId => _known.SubjectPersistentId;
        public string SubjectName => _known.SubjectName;
        public bool Sunlit { get; private set; }
        public double TrackUt { get; private set; }
        /// <summary>
        /// Half-size of the subject bracket in pixels; zero with no fix.
        /// </summary>
        public double BracketHalfPx { get; private set; }
        public int FrameHeightPx => FrameRows();
        /// <summary>
        /// Pixel angle between the solved view axis and the drawn position; null when nothing is
        /// drawn.
        /// </summary>
        public double? TrueOffsetPx { get; private set; }
        public bool TrueVisible { get; private set; }

        // Under a registered authority an offset is only reported while the true position is visible.
        public double? ReportedTrueOffsetPx =>
            _authority == null || !_authority.Registered || TrueVisible ? TrueOffsetPx : null;

        public string Blank { get; private set; }
        /// <summary>
        /// True while a placeholder point is being aimed at instead of a subject.
        /// </summary>
        public bool WaitingForTarget => _placeholder != PlaceholderAim.None;
        public CommandTrackEventRing Events => _events;
        public string AuthorityOwner => _authority?.Owner;

        /// <summary>
        /// Orders for this camera's flight id, or null when no authority is registered.
        /// </summary>
        internal CommandFeedOrders CurrentOrders =>
            _authority == null || !_authority.Registered ? null : _authority.Orders(_flightId);

        public string StationNodeName => _mount.Site.NodeName;
        internal CommandCameraSite Site => _mount.Site;
        internal double FovMax => _fovMax;

        /// <summary>
        /// Display name of the site, falling back to its node name when the display name is null or
        /// empty.
        /// </summary>
        public string StationDisplayName =>
            !string.IsNullOrEmpty(_mount.Site.DisplayName) ? _mount.Site.DisplayName : _mount.Site.NodeName;

        public CommandAim Aim => _aim;
        internal Orbit AimOrbit => _aimOrbit;
        public bool VantageLost => _mount.Site.VantageGone;
        /// <summary>
        /// The vantage craft the lens rides, or null for a ground station.
        /// </summary>
        public Vessel LensCraft => _mount.Site.HasVantage ? _mount.Site.Vantage : null;

        /// <summary>
        /// Snapshot of the current state, taken at the end of PrepareRender and when it returns
        /// Blank.
        /// </summary>
        void TakeFrameState() { FrameState = StateNow(); }

        /// <summary>
        /// Builds the public state record from the current properties. Range and bracket are filled
        /// only with a fix, and the subject's refusal and UT only when this solve read the subject.
        /// The world-model fields come from the authority's store captured for this frame, or a
        /// plain truth view without a store.
        /// </summary>
        public CommandFrameState StateNow() {
            double ut = Planetarium.GetUniversalTime();
            var state = CommandFrameState.Empty;
            state.HasFix = HasFix;
            if (HasFix) {
                state.RangeM = RangeM;
                state.BracketHalfPx = BracketHalfPx;
            }
            state.FrameHeightPx = FrameHeightPx;
            state.FramingFits = FramingFits;
            var reported = ReportedTrueOffsetPx;
            if (reported.HasValue) state.TrueOffsetPx = reported.Value;
            state.Occluded = Occluded;
            state.Occluder = Blocker ?? "";
            state.Sunlit = Sunlit;
            state.Blank = Blank;
            state.WaitingForTarget = WaitingForTarget;
            state.AuthorityOwner = AuthorityOwner;
            state.SubjectPersistentId = SubjectPersistentId;
            if (_aim != null) state.AimKind = KerbcastCore.AimKindTag(_aim.Kind);
            // Solve clears _subjectRead and SolveGeometry sets it after PlacedSubject, so a solve
            // that failed before the subject was read reports no refusal.
            if (_subjectRead) {
                state.Refusal = CommandFrameState.RefusalFor(SubjectPersistentId, _subjectState, _subjectRefusalCode);
                if (state.Refusal == "refused") {
                    state.RefusalCode = _subjectRefusalCode;
                    state.RefusalText = _subjectRefusalText;
                }
                // A subject UT only means something for a positioned fix; other states leave it at
                // the record's default.
                if (_subjectState == CraftFixState.Positioned) state.SubjectUt = _subjectUt;
            }
            var store = _authority != null ? _authority.WorldModel : null;
            var view = store != null ? store.Capture(Time.frameCount, ut)
                : new WorldModelView { Mode = WorldModelMode.Truth };
            state.WorldModel = WorldModelTag(view.Mode);
            if (view.Snapshot != null) {
                state.WorldModelSeq = view.Snapshot.Sequence;
                state.KnowledgeUt = view.Snapshot.KnowledgeUt;
                state.Scope = view.Snapshot.ScopeForSite(_mount.Site.NodeName);
            }
            return state;
        }

        /// <summary>
        /// Maps world-model modes to their tags; any mode not listed reports "truth".
        /// </summary>
        static string WorldModelTag(WorldModelMode mode) {
            switch (mode) {
                case WorldModelMode.Waiting: return "waiting";
                case WorldModelMode.Model: return "model";
                case WorldModelMode.Stale: return "stale";
                default: return "truth";
            }
        }

        /// <summary>
        /// Handler for persistent-id changes, subscribed in the constructor. The selection follows
        /// the merge only when the source's identity is the game's own, and the site is asked to
        /// follow it as the vantage; a log line is written only when the site did.
        /// </summary>
        void OnMerged(uint oldPid, uint newPid) {
            if (_known.IdentityIsKsp) _selection.Merged(oldPid, newPid);
            if (_mount.Site.FollowMerge(oldPid, newPid))
                Debug.Log($"{Tag} cam={_flightId} vantage merged: persistentId={oldPid} -> {newPid} ('{_mount.Site.VantageName}')");
        }

        /// <summary>
        /// Stores the order and its orbit. A null aim means the default craft, with persistent id
        /// 0, and the selection is only asked to choose when that id differs from its current
        /// choice.
        /// </summary>
        public void SetAim(CommandAim aim, Orbit orbit) {
            _aim = aim;
            _aimOrbit = orbit;
            uint pid = aim?.SubjectPersistentId ?? 0u;
            if (pid != _selection.ChosenPersistentId) _selection.Choose(pid);
            Debug.Log($"{Tag} cam={_flightId} aim {(aim == null ? "default (the default craft)" : aim.ToString())}");
        }

        /// <summary>
        /// Reads the FOV floor source at most once per real second. Checked at 10.2 s, a call at
        /// 10.9 s returns the cached value and one at 11.2 s reads the source again; a new value is
        /// logged and kept.
        /// </summary>
        double FovMinNow() {
            float now = Time.realtimeSinceStartup;
            if (now - _fovMinCheckedAt < 1f) return _fovMin;
            _fovMinCheckedAt = now;
            double fovMin = _fovMinSource();
            if (fovMin != _fovMin) {
                Debug.Log($"{Tag} cam={_flightId} lens limit {_fovMin:F3} -> {fovMin:F3} deg");
                _fovMin = fovMin;
            }
            return _fovMin;
        }

        /// <summary>
        /// Extra framing margin from the order, zero with no order.
        /// </summary>
        double FramingMargin => _aim?.FramingMarginM ?? 0d;

        /// <summary>
        /// Subject radius from the fix source, or 2 m when it reports NaN.
        /// </summary>
        double KnownRadius {
            get {
                double r = _known.SubjectRadiusM;
                return !double.IsNaN(r) ? r : 2d;
            }
        }

        /// <summary>
        /// Radius to frame: subject radius, plus the fix uncertainty for craft aims, plus the
        /// margin. A 5 m craft with 20 m uncertainty and a 10 m margin frames 35 m.
        /// </summary>
        double FramingRadius => KnownRadius + (AimIsCraft ? _knownUncertainty : 0d) + FramingMargin;

        /// <summary>
        /// Zero unless a craft aim is in Subject mode; then the eased shape offset plus any
        /// handover offset still easing.
        /// </summary>
        DVec3 ViewOffset =>
            _mode != SubjectAimMode.Subject || !AimIsCraft ? default(DVec3) : _viewOffset + HandoverOffset;

        /// <summary>
        /// Reads the craft's measured shape only for a craft aim in Subject mode; it counts as
        /// known only when the source gives it and both centre and half-size are finite.
        /// </summary>
        Shape SubjectShape() {
            var shape = default(Shape);
            if (_mode == SubjectAimMode.Subject && AimIsCraft)
                shape.Known = _known.SubjectShape(out shape.Centre, out shape.Half)
                    && CommandCameraMath.Finite(shape.Centre) && CommandCameraMath.Finite(shape.Half);
            return shape;
        }

        /// <summary>
        /// With a known shape the radius is its half-size plus uncertainty and margin, and the
        /// range moves by the centre's part along the solved forward: distance 1000 m with the
        /// centre 10 m ahead frames at 1010 m. Otherwise FramingRadius at the raw distance.
        /// </summary>
        void Framed(double distance, Shape shape, out double radius, out double range) {
            radius = shape.Known ? shape.Half + _knownUncertainty + FramingMargin : FramingRadius;
            range = shape.Known ? distance + DVec3.Dot(shape.Centre, _solveForward) : distance;
        }

        /// <summary>
        /// Frame-interval model shared by the slew, the handover clip and PrepareRender's smoothDt;
        /// Poll feeds it intervals while no renders run.
        /// </summary>
        readonly FrameStep _frames = new FrameStep(1d);
        /// <summary>
        /// Reusable buffers for TrackEvents and the forecast's edges, cleared or refilled on each
        /// call.
        /// </summary>
        readonly CommandTrackEventRing _events = new CommandTrackEventRing(EventCapacity);
        readonly List<CommandTrackEvent> _trackEvents = new List<CommandTrackEvent>();
        readonly List<KeyValuePair<double, CommandTrackEvent>> _edges = new List<KeyValuePair<double, CommandTrackEvent>>();
        readonly SubjectFraming _framing = new SubjectFraming();
        /// <summary>
        /// Time of the last PrepareRender, -1 before the first; Poll and UpdateBracket use it to
        /// tell whether renders are running.
        /// </summary>
        float _lastPrepare = -1f;
        bool _first = true;
        /// <summary>
        /// Last station PQS state logged, -1 before any; LogTransitions skips logging an active
        /// state seen first.
        /// </summary>
        int _pqsState = -1;
        /// <summary>
        /// Starts at float.MinValue so the first Poll always solves.
        /// </summary>
        float _solvedAt = float.MinValue;
        float _statusAt = float.MinValue;
        float _skyProbeAt = float.MinValue;
        public string Blocker { get; private set; } = "";
        /// <summary>
        /// UT since which the subject has been occluded, NaN while it is not.
        /// </summary>
        public double OccludedSinceUt { get; private set; } = double.NaN;
        /// <summary>
        /// Anchor specs built once and reused; AddOwnAnchors only rewrites the vector, vessel and
        /// margin fields before adding them.
        /// </summary>
        readonly AnchorSpec _subjectAnchor = new AnchorSpec { Id = SubjectAnchorId, Kind = AnchorKind.Vessel, Occlusion = true };
        readonly AnchorSpec _aimAnchor = new AnchorSpec { Id = AimAnchorId, Kind = AnchorKind.Direction, HasVector = true, NeverObserved = true };
        /// <summary>
        /// True until a fix shows the framed radius does not fit even the widest lens.
        /// </summary>
        public bool FramingFits { get; private set; } = true;
        readonly SubjectWait _wait = new SubjectWait();
        readonly TruthPlaceFilter _truthPlace = new TruthPlaceFilter();
        public CommandFrameState FrameState { get; private set; } = CommandFrameState.Empty;
        /// <summary>
        /// _subjectUt is the instant the subject's position was read at; _subjectPlacedUt is the
        /// instant the placement stands for, and EaseHandover compares successive placed instants.
        /// </summary>
        double _subjectUt = double.NaN;
        double _subjectPlacedUt = double.NaN;
        readonly AimHandover _handover = new AimHandover();
        double _slewAt = double.NaN, _slewUt = double.NaN;  // previous frame's time, for slew/handover rate limits
        float _slewLogAt = float.NegativeInfinity;
        int _drawnLight = -1;        // -1 unset, else 0 none, 1 live, 2 past
        float _lightLoggedAt = float.MinValue;
        readonly MaterialPropertyBlock _afgBlock = new MaterialPropertyBlock();
        bool _afgOverride = true;   // off = stock sky through our stack

        /// <summary>
        /// Takes the layers' native clip planes before any plan changes them, builds the mid layer
        /// when there is a far layer, creates the subpixel pass only when a target model is wanted
        /// and the marker only when a marker is wanted without a model. It also removes the skybox
        /// layer from the scaled camera and subscribes to origin-shift and merge events, which
        /// Dispose unsubscribes.
        /// </summary>
        public CommandCameraRig(KerbcastCamera cam, CommandCameraMount mount,
            SubjectSelection selection, IFixSource known, DrawnSubject drawn, CommandAuthority authority,
            double frameFraction, Func<double> fovMin, double fovMax, bool targetMarker, bool targetModel, bool utStripe) {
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
            // The FOV floor is read once here and after that through FovMinNow's one-second cache.
            _fovMin = fovMin();
            _fovMinCheckedAt = Time.realtimeSinceStartup;
            _fovMax = fovMax;
            // The lens starts at its widest and narrows as the framing filter settles.
            _fov = fovMax;
            _occlusion = new CommandCameraOcclusion(TerrainSamples, _flightId);
            _forecast = new CommandCameraForecast(_occlusion);
            var nearCam = cam.NearLayer;
            // Fallback clip planes of 1 and 750000 when there is no near layer.
            _nearNativeNear = nearCam != null ? nearCam.nearClipPlane : 1f;
            _nearNativeFar = nearCam != null ? nearCam.farClipPlane : 750000f;
            var farCam = cam.FarLayer;
            _hasFar = farCam != null;
            if (_hasFar) {
                _farNativeNear = farCam.nearClipPlane;
                _farNativeFar = farCam.farClipPlane;
                _midCam = BuildMidLayer(farCam);
            }
            // The subpixel pass is built against the far layer when there is one, else the near
            // layer.
            if (targetModel)
                _subpixel = CommandCameraSubpixel.Create(
                    farCam != null ? farCam : nearCam, cam.FlightId);
            if (targetMarker && !targetModel)
                _marker = CommandCameraMarker.Create(
                    new[] { cam.NearLayer, cam.FarLayer, _midCam }, cam.FlightId);
            if (utStripe) _utStripe = CommandCameraUtStripe.Create(cam.FlightId);
            var scaled = cam.ScaledLayer;
            if (scaled != null) {
                _scaledMaskSource = scaled.cullingMask;
                // The skybox layer's bit is cleared from the scaled camera's mask here; the
                // unchanged mask is kept above.
                scaled.cullingMask &= ~(1 << SkyboxLayer);
                Debug.Log($"{Tag} cam={_flightId} scaled layer: hdr={scaled.allowHDR} clear={scaled.clearFlags} "
                    + $"clip=[{scaled.nearClipPlane:G4},{scaled.farClipPlane:G4}] mask=0x{scaled.cullingMask:X8} (source 0x{_scaledMaskSource:X8}, "
                    + $"skybox layer {SkyboxLayer} removed) "
                    + "renders whatever the split (far skipped only while occluded)");
            }
            GameEvents.onFloatingOriginShift.Add(OnOriginShift);
            GameEvents.onVesselPersistentIdChanged.Add(OnMerged);
            Debug.Log($"{Tag} cam={_flightId} rig up: station {mount.Site} "
                + $"near=[{_nearNativeNear:F2},{_nearNativeFar:F0}] "
                + (_hasFar ? $"far=[{_farNativeNear:F0},{_farNativeFar:F0}] mid layer ready" : "no far layer (single local camera)")
                + $" nearMask=0x{(nearCam != null ? nearCam.cullingMask : 0):X8} farMask=0x{(farCam != null ? farCam.cullingMask : 0):X8}"
                + $" frameFraction={_frameFraction:F2} fov=[{_fovMin:F3},{_fovMax:F1}]");
        }

        /// <summary>
        /// Clones the far camera into a disabled sibling with the same parent and local pose, so it
        /// follows the far layer's transform; RenderBetweenFarAndNear renders it by hand with the
        /// current FOV.
        /// </summary>
        Camera BuildMidLayer(Camera far) {
            var go = new GameObject($"Kerbcast_{_flightId}_Mid");
            var mcam = go.AddComponent<Camera>();
            mcam.CopyFrom(far);
            mcam.name = $"Kerbcast_{_flightId}_Mid";
            go.transform.parent = far.transform.parent;
            go.transform.localPosition = far.transform.localPosition;
            go.transform.localRotation = far.transform.localRotation;
            mcam.enabled = false;   // rendered on demand into the near layer's target
            go.AddComponent<CanvasHack>();
            return mcam;
        }

        // One solving function, two callers: Poll and PrepareRender.
        bool Solve(double ut, float now, out DVec3 station, out DVec3 aim, out DVec3 localUp, out DVec3 north, out string occluder) {
            // TrackUt and _solvedAt are stamped first, so Poll's staleness check counts from the
            // start of this solve even if it fails.
            TrackUt = ut;
            _solvedAt = now;
            _subjectRead = false;
            var governed = _authority != null && _authority.Registered;
            // An authority time-out only counts while the authority is registered.
            var expired = governed && _authority.TimedOut(Time.realtimeSinceStartup);
            var orders = governed ? _authority.Orders(_flightId) : null;
            var solved = SolveGeometry(ut, out station, out aim, out localUp, out north, out occluder);
            // NoteWaiting runs after SolveGeometry because that is where the placeholder for this
            // pass is chosen.
            NoteWaiting(ut);
            // A failed solve drops any handover, so the next successful one starts without a stale
            // offset.
            if (!solved) ForgetHandover();
            // Hold and placeholder passes return true from SolveGeometry without a fix, so the
            // fix, occlusion and light are cleared here for them as well.
            if (!solved || _mode != SubjectAimMode.Subject) {
                HasFix = false;
                Occluded = false;
                Blocker = "";
                Sunlit = false;
            }
            if (solved) {
                var jumped = AimJumped(ut, out bool changed);
                // Real time in seconds from the stopwatch; slew and handover rates use it instead
                // of game time, and dt is double.MaxValue on the first solve.
                double dtNow = (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
                // A jump without a change of what is aimed is a new world-model generation, which
                // EaseHandover treats as a published position update and may smooth over.
                var easeCut = EaseHandover(jumped && !changed, changed,
                    double.IsNaN(_slewAt) ? double.MaxValue : dtNow - _slewAt,
                    double.IsNaN(_slewUt) ? double.NaN : ut - _slewUt, out bool aimEaseEnded);
                // A change of what is aimed puts the view offset straight onto the new shape
                // centre instead of easing it.
                if (changed) {
                    var shape = SubjectShape();
                    _viewOffset = shape.Known ? shape.Centre : default(DVec3);
                }
                // Direction from the station to the aim plus the view offset; a zero-length step
                // skips the slew and is used as is.
                var step = aim + ViewOffset - station;
                double stepDist = step.Magnitude;
                // The slew gets the unit direction, real and UT steps, the FOV, and true when the
                // aim jumped and the handover did not take over, or when a handover ease just
                // ended.
                var az = stepDist > 0 ? _slew.Step(
                    step * (1.0 / stepDist),
                    double.IsNaN(_slewAt) ? double.MaxValue : dtNow - _slewAt,
                    double.IsNaN(_slewUt) ? 0 : ut - _slewUt,
                    (jumped && !easeCut) || aimEaseEnded, _fov) : step;
                // Previous-frame times are stored after the slew so the next solve measures its
                // steps from this one.
                _slewAt = dtNow;
                _slewUt = ut;
                NoteSlew(ut, now);
                // The basis is built from the slewed direction scaled back to the real step
                // length, so the look point sits at the aim's distance.
                CommandCameraMath.AimBasis(station, station + az * stepDist, localUp, north,
                    out _solveForward, out _solveUp);
                _solveEye = station;
            }
            // Framing fit uses RangeM from this solve's fix; without a fix it is reported as
            // fitting.
            Framed(RangeM, SubjectShape(), out double radius, out double range);
            FramingFits = !HasFix || CommandCameraMath.FramingFits(radius, range, _fovMax);
            Blank = CommandCameraMath.BlankReason(governed, expired,
                orders != null ? orders.Blank : null, VantageLost, _authority?.SilentText);
            UpdateBracket(now);
            NoteGovernance(ut, governed);
            OccludedSinceUt = CommandCameraMath.OccludedSince(Occluded, OccludedSinceUt, ut);
            // Every solve records an event, Poll's included, so the ring samples at the poll rate
            // between renders.
            _events.Record(new CommandTrackEvent(ut, Occluded, Blocker, Sunlit, Blank, false));
            return solved;
        }

        // The geometry this pass is about: the station, the point in hand, its truth,
        // and what stands between them.
        bool SolveGeometry(double ut, out DVec3 station, out DVec3 aim, out DVec3 localUp,
            out DVec3 north, out string occluder) {
            // All outputs start at zero and the per-pass state is cleared, so an early return
            // leaves no value from the previous pass.
            north = localUp = aim = (station = default);
            occluder = null;
            _aimedBody = null;
            _placeholder = PlaceholderAim.None;
            _mode = SubjectAimMode.Subject;
            ForgetDrawn();
            var site = _mount.Site;
            Vector3d vpos = default;
            string vantageSource = null;
            // With a vantage craft the station is where the vantage is; if that can't be read the
            // truth-place filter is reset and the pass fails.
            if (site.HasVantage && !site.TryVantagePosition(ut, out vpos, out vantageSource)) {
                _truthPlace.Reset(); return false;
            }
            var body = site.Body;
            if (body == null) {
                _truthPlace.Reset(); return false;
            }
            var f = body.BodyFrame;
            var bpos = ToD(body.position);
            // A vantage position when one was read, else the site's latitude, longitude and
            // altitude turned into a point through the body's frame axes.
            station = vantageSource != null ? ToD(vpos) : CommandCameraMath.SurfacePosition(
                bpos, ToD(f.X), ToD(f.Y), ToD(f.Z),
                body.Radius, site.Latitude, site.Longitude, site.Altitude);
            _vantageSource = vantageSource;
            _stationFromOrigin = station.Magnitude;
            localUp = (station - bpos).Normalized;
            var worldNorth = ToD(f.Z);
            // North is the body frame's Z axis with its Y and Z components swapped.
            north = new DVec3(worldNorth.X, worldNorth.Z, worldNorth.Y);
            var fix = PlacedSubject(ut, station, body);
            // Uncertainty counts only for a positioned fix with a positive value; anything else
            // frames with zero.
            _knownUncertainty = fix.Positioned && fix.UncertaintyM > 0 ? fix.UncertaintyM : 0;
            _subjectRead = true; _subjectState = fix.State;
            _subjectRefusalCode = fix.RefusalCode;
            _subjectRefusalText = fix.RefusalText;
            // Non-craft aims (direction, orbit, surface, path) aim at a point of their own instead
            // of the subject's fix.
            bool naming = !AimIsCraft;
            CelestialBody bound;
            if (!naming) {
                // The wait filter turns the key change and whether the fix is positioned into a
                // mode: Subject, Hold or a waiting mode with a placeholder.
                _mode = _wait.Step(WaitKeyChanged(), fix.Positioned);
                if (_mode != SubjectAimMode.Subject) {
                    ForgetDrawn();
                    // Hold aims at the held ground point on its body as it now stands; with
                    // nothing ever held the pass fails.
                    if (_mode == SubjectAimMode.Hold) {
                        if (_heldBody == null) return false;
                        aim = ToD(_heldBody.GetWorldSurfacePosition(_heldLat, _heldLon,
                            _heldAlt));
                    } else {
                        _placeholder = CommandCameraMath.PlaceholderFor(
                            site.HasVantage, site.HasLaunchPoint);
                        aim = PlaceholderPoint(_placeholder, body, station, localUp);
                    }
                    // Waiting passes set the aim, distance and frame body but skip occlusion,
                    // light and the fix, which Solve clears.
                    _lastAimPoint = aim;
                    _lastDistance = (aim - station).Magnitude;
                    _frameBody = body;
                    return true;
                }
                aim = fix.World;
                bound = fix.Body;
                if (bound != null) {
                    _aimedBody = bound;
                    // The bound point is kept as a Z-up offset from its body's centre for the
                    // handover, and as latitude, longitude and altitude on the held body for Hold.
                    _aimedAbout = KinematicsWorld.Now().Zup.FromWorld(aim - ToD(bound.position));
                    _aimedAt = ut;
                    var unity = new Vector3d(aim.X, aim.Y, aim.Z);
                    _heldBody = _holdAbout ?? bound;
                    _heldLat = _heldBody.GetLatitude(unity, false);
                    _heldLon = _heldBody.GetLongitude(unity, false);
                    _heldAlt = _heldBody.GetAltitude(unity);
                }
            } else if (_aim.Kind == CommandAimKind.Direction) {
                // Direction aims through the order's heading, pitch and range, on the
                // body's own surface tangent.
                double range = fix.Positioned
                    ? (fix.World - station).Magnitude : DirectionDefaultRangeM;
                aim = DirectionPoint(body, station, localUp, _aim.Azimuth, _aim.Elevation, range);
                bound = body;
            } else if (!ResolveAim(_aim, _aimOrbit, ut, out aim, out bound)) {
                ForgetDrawn();
                return false;
            }
            _lastAimPoint = aim;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            _occlusion.UseSite(site);
            // Occlusion and light come from the picture only for a craft aim placed from the
            // picture, drawn or kept.
            bool fromPicture = !naming && AimFromPicture;
            string source;
            occluder = fromPicture
                ? _occlusion.FindDrawnOccluder(_cam.Picture, station, aim, out source, KnownRadius)
                : _occlusion.FindOccluder(station, aim, out source, naming ? 0 : KnownRadius);
            _lastDistance = (aim - station).Magnitude;
            HasFix = true;
            RangeM = _lastDistance;
            ElevationDeg = CommandCameraMath.ElevationDeg(aim - station, localUp);
            Occluded = occluder != null;
            Blocker = occluder ?? "";
            UpdateSunlit(ut, _lastDistance, aim, fromPicture);
            SolveDrawn(station, aim, _lastDistance, !naming && _known.KnowsWhatIsDrawn,
                fromPicture, bound);
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency;
            // Moving average with weight 0.1: an average of 2.0 ms and a new 3.0 ms give 2.1 ms.
            _occlusionMs = _occlusionMs > 0 ? _occlusionMs + OcclusionMsAlpha * (ms - _occlusionMs) : ms;
            // Logs the drawn position when one was located, so target and position checks describe
            // what the picture shows.
            NoteTargetAndOcclusion(ut, _lastDistance, bound, DrawnOrAim(aim), occluder, source);
            return true;
        }

        /// <summary>
        /// The handover's remaining offset in world space while it eases, else zero.
        /// </summary>
        DVec3 HandoverOffset =>
            _handover.Easing ? KinematicsWorld.Now().Zup.ToWorld(_handover.Offset) : default(DVec3);

        // The view offset easing across a subject's position handover.
        // Returns true when the handover asks for the slew to be recomputed.
        bool EaseHandover(bool published, bool changed, double dt,
                double utStep, out bool dropped) {
            // A handover only applies when a craft subject is tracked on a known body; it is reset
            // on any change of what is aimed and when the body differs from last pass.
            bool tracking = _mode == SubjectAimMode.Subject && AimIsCraft
                && _aimedBody != null;
            bool recompute = false;
            bool wasEasing = _handover.Easing;
            if (!tracking || changed || _handoverBody != _aimedBody) {
                _handover.Reset();
            } else if (published) {
                // On a published update the jump is measured between the previous and new
                // placements. When the placed instant stepped the way InstantStepped accepts, the
                // two stored offsets are compared directly; otherwise the subject is read again at
                // the previous placed instant, turned to the previous aim instant, and compared on
                // the same body.
                double widest = AimHandover.WidestRad(_fov * Math.PI / 180, Math.PI / 4);
                if (AimHandover.InstantStepped(_subjectPlacedUt - _handoverUt, utStep)) {
                    recompute = _handover.Handover(_handoverAbout, _aimedAbout, _lastDistance, widest);
                } else {
                    var earlier = Turned(_known.SubjectAlong(_handoverUt), in _lensSpin,
                        _handoverUt, _handoverAt);
                    if (earlier.Positioned && earlier.Body == _aimedBody) {
                        var p = KinematicsWorld.Now().Zup.FromWorld(
                            earlier.World - ToD(_aimedBody.position));
                        recompute = _handover.Handover(_handoverAbout, p, _lastDistance, widest);
                    }
                }
            }
            // True when an ease ran last pass, has now finished, and nothing aimed changed; Solve
            // passes it on to the slew.
            dropped = wasEasing && !_handover.Easing && !changed;
            // Ease rate scales with distance and FOV: at 10 km and 10° it is 10000 × 0.1745 / 4320
            // ≈ 0.40 per time unit of the step.
            double rate = _lastDistance * (1.0 / 4320) * _fov * Math.PI / 180;
            _handover.Step(_frames.Clip(dt), 0.25, 1d, rate);
            // The body is stored only while tracking, so the first tracked pass after a gap resets
            // the handover.
            _handoverBody = tracking ? _aimedBody : null;
            _handoverAbout = _aimedAbout;
            _handoverAt = _aimedAt;
            _handoverUt = _subjectPlacedUt;
            return recompute;
        }

        void ForgetHandover() { _handover.Reset(); _handoverBody = null; }

        /// <summary>
        /// AimKey stores what it compares against on every call, so this must be called once per
        /// pass to report a change just once.
        /// </summary>
        bool WaitKeyChanged() =>
            _waitKey.Changed(_aim, _known.SubjectPersistentId, _mount.Site.VantagePersistentId);

        // A changed aim, subject, vantage or mode is a change of what is aimed; a new
        // world-model generation is a jump without one.
        bool AimJumped(double ut, out bool changed) {
            uint pid = _known.SubjectPersistentId;
            uint ride = _mount.Site.VantagePersistentId;
            var store = _authority != null ? _authority.WorldModel : null;
            var snapshot = store != null ? store.Capture(Time.frameCount, ut).Snapshot : null;
            long generation = snapshot != null ? snapshot.Generation : 0L;
            changed = !CommandAim.SameAs(_aim, _jumpAim) || pid != _jumpSubject
                || ride != _jumpVantage || _mode != _jumpMode;
            bool jump = changed || generation != _jumpGeneration;
            _jumpMode = _mode; _jumpAim = _aim;
            _jumpSubject = pid; _jumpVantage = ride;
            _jumpGeneration = generation;
            return jump;
        }

        /// <summary>
        /// Logs slew starts and ends at most once per SlewLogSeconds. An edge inside that window is
        /// counted and deferred, starts add to an unlogged count and their largest offset, and the
        /// next allowed line carries those totals. A deferred edge gets a summary line once the
        /// window passes even with no new edge; edges at 0 s and 1 s with one logged at -6 s give
        /// one line now and a summary after that.
        /// </summary>
        void NoteSlew(double ut, float now) {
            bool on = _slew.Slewing;
            bool edge = on != _slewLogged; _slewLogged = on;
            double deg = _slew.OffsetRad * 180.0 / Math.PI;
            bool rateLimited = now - _slewLogAt >= SlewLogSeconds;
            if (edge && !rateLimited) {   // noted, deferred: the next line says how many
                _slewPending = true;
                if (on) { _slewQuiet++; _slewQuietMaxDeg = Math.Max(_slewQuietMaxDeg, deg); }
                return;
            }
            if (!edge && !(rateLimited && _slewPending)) return;
            _slewLogAt = now; _slewPending = false;
            string quiet = _slewQuiet > 0
                ? $" unloggedStarts={_slewQuiet} unloggedMaxOffsetDeg={_slewQuietMaxDeg:F3}" : "";
            _slewQuiet = 0; _slewQuietMaxDeg = 0;
            if (edge)
                Debug.Log($"{Tag} cam={_flightId} UT={F(ut)} event={(on ? "slew-start" : "slew-end")}"
                    + (on ? $" offsetDeg={deg:F3}" : "") + quiet);
            else
                Debug.Log($"{Tag} cam={_flightId} UT={F(ut)} event=slews slewing={on}{quiet}");
        }

        // The waiting span's edges, narrated with the placeholder being aimed at.
        void NoteWaiting(double ut) {
            // Logs only when waiting turns on or off, naming the placeholder on the way in.
            bool waiting = WaitingForTarget;
            if (waiting == _waitingLogged) return;
            _waitingLogged = waiting;
            Debug.Log($"{Tag} cam={_flightId} UT={F(ut)} event="
                + (waiting ? $"waiting-for-target placeholder={_placeholder}"
                           : "waiting-end"));
        }

        void ForgetDrawn() { _drawnOk = false; }

        // Places this camera's lens in the picture and reads where the drawn subject is.
        void LocateDrawn(double ut, DVec3 station, CelestialBody lensBody) {
            var lens = new PictureLens {
                Key = PictureLens.OwnKey(_flightId), Ut = ut, Point = station, Body = lensBody,
                Rides = _mount.Site.VantagePersistentId,
            };
            _cam.Picture.Place(lens);
            _drawnOk = _drawn.TryLocate(lens, out _drawnPos, out _drawnBody);
            _drawnAbout = _drawn.ShownAbout;
            if (!LightTime.LightSpeed.HasValue) {
                _drawnLight = -1;
                return;
            }
            // 0 with no drawn position, 2 when the picture shows a past instant, 1 when it shows
            // the present.
            int light = !_drawnOk ? 0 : _drawn.ShownPast ? 2 : 1;
            float now = Time.unscaledTime;
            if (light == _drawnLight || now - _lightLoggedAt < LightLogSeconds) return;
            _drawnLight = light;
            _lightLoggedAt = now;
            Debug.Log($"{Tag} cam={_flightId} UT={F(ut)} event=drawn-light state={(light == 2 ? "past" : light == 1 ? "live" : "none")} "
                + "lightTimeS=" + (light == 2 ? (ut - _drawn.ShownUt).ToString("F3", CultureInfo.InvariantCulture) : "0"));
        }

        /// <summary>
        /// Speed bound of a moved body relative to the kept frame, NaN when either is unknown; used
        /// by the kept-track bound in KnownSubject.
        /// </summary>
        double KeptToFrame(double ownSpeed, int bodyIndex) {
            var moved = KinematicsWorld.Now().Body(bodyIndex);
            return moved != null && _keptFrame != null
                ? CommandCameraForecast.SpeedBound(ownSpeed, moved, _keptFrame) : double.NaN;
        }

        // The known subject as seen from the station: with a finite light speed, the
        // position its light left at, solved in the common frame of lens and subject.
        CraftFix KnownSubject(double ut, DVec3 station, CelestialBody lensBody) {
            // Both instants start at the present; read-back branches below move them to the
            // instant the light left.
            _subjectUt = ut;
            _subjectPlacedUt = ut;
            var propLight = LightTime.LightSpeed;
            // Without a light speed or a lens body the subject is taken at the present and the
            // read-back hold is dropped.
            if (!propLight.HasValue || lensBody == null) {
                _knownHold.Reset();
                return _known.Subject(ut);
            }
            CraftFix know = _known.Subject(ut);
            if (!know.Positioned || know.Body == null) return know;
            // A new persistent id resets the hold, so one craft's last instant cannot hold back
            // another's.
            if (know.PersistentId != _knownHoldPid) {
                _knownHold.Reset();
                _knownHoldPid = know.PersistentId;
            }
            var tree = KeplerBodyTree.World;
            int lensIndex = lensBody.flightGlobalsIndex;
            _lensSpin = SpinOf(lensBody);
            bool moving = _known.SubjectMotion(ut, out BodyMotion motion, out double pathFromUt, out _)
                && motion.Body != null;
            // A subject fixed to the lens's own body: the delay is the only correction.
            if (moving && motion.Kind == BodyMotionKind.Surface && motion.Body == lensBody
                && !double.IsInfinity(pathFromUt)) {
                _knownHold.Reset();
                double at = PastInstant.BodyFixedInstant((station - know.World).Magnitude, ut,
                    propLight.Value, pathFromUt);
                CraftFix past = _known.Subject(at);
                if (past.Positioned) know.UncertaintyM = past.UncertaintyM;
                _subjectUt = at;
                return know;
            }
            // The solve works about the common ancestor of the lens's and subject's bodies, and
            // may run a second pass in another frame.
            int frame = PastInstant.CommonAncestor(ref tree, lensIndex, know.Body.flightGlobalsIndex);
            double keepGeom = double.NaN; int stallK = -1;
            for (int chain = 0; chain < 2; chain++) {
                var sun = tree.Body(frame);
                if (sun == null) break;
                var displayed = new KnownPath { Source = _known, Tree = tree, Frame = frame, Along = true,
                    Spin = _lensSpin, T = ut };
                var request = displayed;
                request.Along = false;
                var held = _known.SubjectKeptFromUt;
                var card = held < pathFromUt ? held : pathFromUt;
                // Earliest read-back instant: the later of the read-back floor and the earlier of
                // the path start and the present minus twice the light time. At 3e8 m and c = 1e8
                // m/s the second term is ut − 6.
                double earliest = Math.Max(
                    PastInstant.ReadBackFloor(card),
                    Math.Min(pathFromUt,
                        ut - 2 * (station - know.World).Magnitude / propLight.Value));
                double bridge = double.IsInfinity(earliest) ? pathFromUt : earliest;
                // Bound on the subject's speed in the frame over the read-back span, raised below
                // by the kept-track bound when the span starts before the current path.
                double bound = moving
                    ? CommandCameraForecast.SpeedBound(motion, sun, bridge, ut) : 0d;
                if (moving && bridge < pathFromUt) {
                    _keptFrame = sun;
                    double keptBound = _known.SubjectKeptSpeedBound(
                        PastInstant.ReadBackFloor(card), pathFromUt, _keptToFrame);
                    if (keptBound > bound) bound = keptBound;
                }
                // A subject riding the lens's own body turns with it.
                if (moving && motion.Body == lensBody && !know.Live) {
                    // With a subject on the lens body that is not live, a term for the body's
                    // turning over the read-back span is added to the speed bound.
                    double cardUt = ut - bridge;
                    double lensR = (station - ToD(lensBody.position)).Magnitude;
                    bound += PastInstant.TurnSpeedBoundAbout(in _lensSpin, lensIndex, bound,
                        cardUt, (know.World - ToD(lensBody.position)).Magnitude
                            + bound * cardUt, lensR, propLight.Value,
                        CommandCameraForecast.BodySpeedBound(lensBody, sun));
                }
                var lensXz = station - ToD(sun.position);
                // Solves along the displayed track for the instant tr whose light reaches the lens
                // now.
                var hit = PastInstant.SolveAlong(ref displayed, ref request, lensXz, ut, propLight.Value,
                    bound, pathFromUt, ut, out double tr, card);
                // A failed first pass falls through to Listed; a failed second pass goes back to
                // the first pass's instant and frame.
                if (hit != PastSolve.Solved) {
                    if (chain == 0) break;
                    tr = keepGeom; frame = stallK;
                    sun = tree.Body(frame); displayed.Frame = frame;
                    lensXz = station - ToD(sun.position);
                    return HeldKnown(ref displayed, lensXz, station, ut, propLight.Value,
                        lensIndex, tr);
                }
                var keptPoint = _known.SubjectAlong(tr);
                // If the subject was about a body in another frame at tr, a second pass is solved
                // in that frame.
                int young = keptPoint.Body != null
                    ? PastInstant.CommonAncestor(ref tree, lensIndex, keptPoint.Body.flightGlobalsIndex) : frame;
                bool done = young == frame || chain == 1;
                if (!done) {
                    keepGeom = tr;
                    stallK = frame;
                    frame = young;
                } else {
                    // Only on the second pass: if the frames still disagree and the first pass's
                    // instant is earlier, that earlier instant and its frame are used.
                    if (young != frame && keepGeom < tr) {
                        tr = keepGeom;
                        sun = tree.Body(stallK);
                        displayed.Frame = stallK;
                        lensXz = station - ToD(sun.position);
                    }
                    return HeldKnown(ref displayed, lensXz, station, ut, propLight.Value,
                        lensIndex, tr);
                }
            }
            // No solved instant: the subject is reported listed, not positioned.
            _knownHold.Reset();
            know.State = CraftFixState.Listed;
            return know;
        }

        // The placed subject: the drawn position when the picture shows this craft,
        // the kept one after it, else the known-traffic answer.
        CraftFix PlacedSubject(double ut, DVec3 station, CelestialBody body) {
            // Each pass starts from the source placement and no about body; AsPictured sets the
            // latter for picture placements.
            _placed = TruthAimPlace.Source; _holdAbout = null;
            // Without a picture-aware source or a light speed, the known subject is used and the
            // drawn position is still read for anchors and offsets.
            if (!_known.KnowsWhatIsDrawn || !LightTime.LightSpeed.HasValue) {
                _truthPlace.Reset();
                var known = KnownSubject(ut, station, body);
                LocateDrawn(ut, station, body);
                return known;
            }
            // A change of aim, subject or vantage restarts the truth-place filter.
            if (_placeKey.Changed(_aim, _known.SubjectPersistentId,
                _mount.Site.VantagePersistentId)) _truthPlace.Reset();
            var kept = _known.Subject(ut);
            LocateDrawn(ut, station, body);
            var req = CommandCameraMath.TruthAimPlaceFor(
                AimIsCraft,
                kept.PersistentId != 0 && _drawn.PersistentId == kept.PersistentId,
                _drawnOk, _drawn.ShownPast,
                _drawn.LightGone);
            // The filter turns the request and whether a drawn position was found into where to
            // place the subject.
            _placed = _truthPlace.Step(req, _drawnOk);
            switch (_placed) {
                case TruthAimPlace.Drawn:
                    _keptAbout = _drawnAbout ?? _drawnBody;
                    _keptBody = _drawnBody;
                    // Kept as an offset in the Z-up frame from the about body, with the shown
                    // instant, so the Kept case can follow the body.
                    _keptOffset = KinematicsWorld.Now().Zup.FromWorld(
                        _drawnPos - ToD(_keptAbout.position));
                    _keptUt = _drawn.ShownUt;
                    return AsPictured(kept, _drawnPos, _drawnBody, _keptAbout,
                        _drawn.ShownUt);
                case TruthAimPlace.Kept:
                    return AsPictured(kept, ToD(_keptAbout.position)
                        + KinematicsWorld.Now().Zup.ToWorld(_keptOffset),
                        _keptBody, _keptAbout, _keptUt);
                // No fix: the subject is listed with no body and the read-back hold is dropped.
                case TruthAimPlace.NoFix:
                    _knownHold.Reset();
                    kept.State = CraftFixState.Listed;
                    kept.Body = null;
                    return kept;
                default:
                    var aimed = KnownSubject(ut, station, body);
                    double pathFrom = _known.SubjectPathFromUt;
                    // A read-back earlier than the current path is rejected when the recorded
                    // history says the subject's body at that instant does not fit the path.
                    if (aimed.Positioned && aimed.Body != null && _subjectUt < pathFrom
                        && !CommandCameraMath.TruthPathHolds(_subjectUt, pathFrom,
                            aimed.Body.flightGlobalsIndex, HistoryBody(aimed.PersistentId, _subjectUt),
                            HistoryBody(aimed.PersistentId, pathFrom - PathStartBeforeUt)))
                    {
                        _knownHold.Reset();
                        aimed.State = CraftFixState.Listed;
                        aimed.Body = null;
                        return aimed;
                    }
                    // When the picture shows this craft live, the subject's instants follow the
                    // picture's shown instant.
                    if (_drawnOk && !_drawn.ShownPast
                        && _drawn.PersistentId == aimed.PersistentId) {
                        _subjectUt = _drawn.ShownUt;
                        _subjectPlacedUt = _drawn.ShownUt;
                    }
                    return aimed;
            }
        }

        // The fix as the picture places it: positioned, about the given body.
        CraftFix AsPictured(CraftFix fix, DVec3 world, CelestialBody body, CelestialBody about,
                            double placedUt) {
            // A picture placement is no read-back, so the hold is dropped; refusal fields are
            // cleared and the fix is marked not live.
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

        // The body a vessel's recorded history places it about at `ut`, -1 when unknown.
        static int HistoryBody(uint pid, double ut) =>
            LightHistoryHost.History.TryStateAt(pid, ut, out HistoryState state) ? state.Body : -1;

        /// <summary>
        /// True when this pass placed the subject from the picture, either as drawn or kept from an
        /// earlier drawing.
        /// </summary>
        bool AimFromPicture => _placed == TruthAimPlace.Drawn || _placed == TruthAimPlace.Kept;

        // Holds the read-back instant from going backwards: a solve earlier than the
        // last shown instant is pushed forward if the path arrives there.
        CraftFix HeldKnown(ref KnownPath path, DVec3 lens, DVec3 station, double ut,
                double c, int lensIndex, double tr) {
            double notBefore = _knownHold.NotBefore(ut, 0L, c, lensIndex);
            if (notBefore > tr) {
                var inertial = path;
                var holdFrame = path.Tree.Body(_knownHold.Frame);
                if (holdFrame != null) inertial.Frame = _knownHold.Frame;
                var held = holdFrame != null ? station - ToD(holdFrame.position) : lens;
                if (PastInstant.Arrived(ref inertial, held, ut, c, notBefore))
                    { path = inertial; tr = notBefore; }
            }
            _knownHold.Shown(ut, tr, 0L, c, lensIndex, path.Frame);
            _subjectUt = tr; _subjectPlacedUt = tr;
            return Turned(_known.SubjectAlong(tr), in path.Spin, tr, ut);
        }

        // A body's spin for read-backs; a root body has no sphere of influence limit.
        internal static BodySpin SpinOf(CelestialBody b) {
            if (b == null) return default;
            // A body with no parent, or that is its own parent, counts as the root; it and a NaN
            // sphere of influence get an infinite limit.
            bool root = b.referenceBody == null || b.referenceBody == b;
            double soi = root || double.IsNaN(b.sphereOfInfluence)
                ? double.PositiveInfinity : b.sphereOfInfluence;
            return BodySpin.Of(b.flightGlobalsIndex, CommandCameraOcclusion.Spin(b), b.Radius,
                b.inverseRotThresholdAltitude, soi);
        }

        // Turn a read-back fix through its body's spin between the two instants.
        static CraftFix Turned(CraftFix fix, in BodySpin spin, double ut, double t) {
            // Unpositioned or unbound fixes are returned as they are; otherwise the offset from
            // the body centre is turned through the spin between the two instants.
            if (!fix.Positioned || fix.Body == null) return fix;
            var parent = ToD(fix.Body.position);
            fix.World = parent + PastInstant.KnownTurned(in spin,
                fix.Body.flightGlobalsIndex, fix.World - parent, fix.Live, ut, t);
            return fix;
        }

        // The drawn subject's distance, occlusion and light, reusing the aim's reads
        // when the aim is the drawn position.
        void SolveDrawn(DVec3 station, DVec3 aim, double distance, bool aimIsDrawn, bool readDrawn,
            CelestialBody aimBody) {
            // With no drawn position only the frame body is set, to the aim's body.
            if (_drawnOk) {
                // When the aim is the drawn position (to within 1 mm), its distance is reused.
                // Occlusion and light are read again against the picture only when the aim was not
                // already from it and the picture moves bodies; otherwise the aim's results are
                // copied.
                if (aimIsDrawn || (aim - _drawnPos).Magnitude < 0.001) {
                    _drawnDistance = distance;
                    bool drawnReads = !readDrawn && _cam.Picture.MovesBodies();
                    _drawnOccluded = drawnReads
                        ? _occlusion.FindDrawnOccluder(_cam.Picture, station, _drawnPos, out _, _drawn.Radius) != null
                        : Occluded;
                    _drawnSunlit = drawnReads ? IsDrawnSunlit(_drawnPos) : Sunlit;
                } else {
                    _drawnDistance = (_drawnPos - station).Magnitude;
                    _drawnOccluded = _occlusion.FindDrawnOccluder(_cam.Picture, station, _drawnPos, out _,
                        _drawn.Radius) != null;
                    _drawnSunlit = IsDrawnSunlit(_drawnPos);
                }
            }
            _frameBody = _drawnOk ? _drawnBody : aimBody;
        }

        DVec3 DrawnOrAim(DVec3 aim) => _drawnOk ? _drawnPos : aim;

        DVec3 DirectionPoint(CelestialBody body, DVec3 station, DVec3 localUp,
            double azimuth, double elevation, double range) {
            const double step = 0.01;   // deg latitude north; longitude east
            var unity = new Vector3d(station.X, station.Y, station.Z);
            double lat = body.GetLatitude(unity, false);
            double lon = body.GetLongitude(unity, false);
            double alt = body.GetAltitude(unity);
            // Above 89° the north step goes south and is negated: at 89.5° it steps to 89.49° and
            // flips the difference.
            double ns = lat > 89 ? -1 : 1;  // keep the tangent basis off the pole singularity
            var origin = ToD(body.GetWorldSurfacePosition(lat, lon, alt));
            var northStep = (ToD(body.GetWorldSurfacePosition(lat + ns * step, lon, alt))
                - origin) * ns;
            var eastStep = ToD(body.GetWorldSurfacePosition(lat, lon + step, alt)) - origin;
            var dir = CommandCameraMath.DirectionVector(
                localUp, northStep, eastStep, azimuth, elevation);
            // The negated test also catches NaN, so a NaN range falls back to the default.
            if (!(range > 1))
                range = DirectionDefaultRangeM;
            return station + dir * range;
        }

        // A placeholder point while waiting for a target: 10 m above the launch
        // point, the vantage's forward direction, or due east on the horizon.
        DVec3 PlaceholderPoint(PlaceholderAim placeholder, CelestialBody body,
            DVec3 station, DVec3 localUp) {
            // A launch-site placeholder sits 10 m above the launch point. A forward placeholder
            // whose forward can't be read falls through to the default bearing and elevation at 10
            // km.
            var site = _mount.Site;
            if (placeholder == PlaceholderAim.LaunchSite) {
                return ToD(body.GetWorldSurfacePosition(site.LaunchLatitude,
                    site.LaunchLongitude, site.LaunchAltitude + 10));
            }
            Vector3d fwd;
            if (placeholder == PlaceholderAim.MountForward
                && site.TryVantageForward(out fwd))
                return station + ToD(fwd).Normalized * DirectionDefaultRangeM;
            const double defaultBearing = 90, defaultElevation = 0;
            return DirectionPoint(body, station, localUp, defaultBearing,
                defaultElevation, DirectionDefaultRangeM);
        }

        // The order's object as a world point at `ut`.
        bool ResolveAim(CommandAim aim, Orbit aimOrbit, double ut, out DVec3 world, out CelestialBody body) {
            // Orbit aims follow the order's orbit, surface aims a named body's surface point, path
            // aims a Kepler path from the order's state; unknown bodies, missing orbits and other
            // kinds give false.
            world = default;
            body = null;
            switch (aim.Kind) {
                case CommandAimKind.Orbit:
                    var orbit = aimOrbit;
                    if (orbit == null || orbit.referenceBody == null) return false;
                    body = orbit.referenceBody;
                    world = ToD(orbit.getPositionAtUT(ut));
                    return true;
                case CommandAimKind.Surface:
                    body = FlightGlobals.GetBodyByName(aim.Body);
                    if (body == null) return false;
                    world = ToD(body.GetWorldSurfacePosition(
                        aim.Latitude, aim.Longitude, aim.Altitude));
                    return true;
                case CommandAimKind.PositionAt:
                    body = FlightGlobals.GetBodyByName(aim.Body);
                    if (body == null || !AimPath(aim, body, out var path)
                        || !path.TryAt(ut, out DVec3 unityWorld, out DVec3 _)) return false;
                    // The path works in the body's own frame and is converted to world space
                    // through the current kinematics.
                    world = KinematicsWorld.Now().ToWorld(body, unityWorld);
                    return true;
            }
            return false;
        }

        // The order's path, built once per order.
        bool AimPath(CommandAim aim, CelestialBody body, out KeplerPath path) {
            // Rebuilt when a different aim object arrives, compared by reference; a failed build
            // is cached too until the order object changes.
            if (!ReferenceEquals(_aimPathFor, aim)) {
                _aimPathFor = aim;
                var kin = KinematicsWorld.Now().Of(body);
                _aimPathOk = kin.Known && KeplerPath.TryFromState(
                    ToD(aim.BodyRelativePosition), ToD(aim.BodyRelativeVelocity),
                    aim.Ut, kin.Mu, out _aimPath, kin.Radius);
            }
            path = _aimPath;
            return _aimPathOk;
        }

        void UpdateBracket(float now) {
            // With no fix the bracket and offset are cleared.
            if (!HasFix) { BracketHalfPx = 0; TrueOffsetPx = null; return; }
            Framed(RangeM, SubjectShape(), out double radius, out double range);
            // While renders run (a prepare within the last second) the bracket follows the
            // filtered FOV, and the framing filter's own bracket once it has started; otherwise
            // both come straight from the geometry.
            bool smoothing = _lastPrepare >= 0 && now - _lastPrepare <= 1.0;
            double fov = smoothing ? _fov
                : CommandCameraMath.FovForFraction(radius, range, _frameFraction,
                    FovMinNow(), _fovMax);
            int rows = FrameRows();
            BracketHalfPx = smoothing && _framing.Started
                ? _framing.BracketHalfPx(fov, rows) : CommandCameraMath.BracketHalfPx(radius, range, fov, rows);
            UpdateDrawnOffset(fov, rows);
        }

        // The drawn position's angular offset from the solved view axis, in pixels.
        void UpdateDrawnOffset(double fov, int rows) {
            // Null when nothing is drawn; else the angle between the solved forward and the drawn
            // point, in pixels.
            TrueOffsetPx = _drawnOk
                ? CommandCameraMath.AngleInPixels(CommandCameraMath.AngleBetween(_solveForward,
                        _drawnPos - _solveEye), fov, rows) : (double?)null;
            // The true position counts as visible only when drawn, not occluded and inside the
            // frame.
            TrueVisible = _drawnOk && !_drawnOccluded && TrueInFrame(fov, rows);
        }

        // Whether the drawn position projects into the near layer's frame.
        bool TrueInFrame(double fov, int rows) {
            // Frame width from the near layer's texture, else the render width; a zero width or
            // height counts as out of frame.
            var rt = _cam.NearLayer != null ? _cam.NearLayer.targetTexture : null;
            int width = rt != null ? rt.width : _cam.RenderWidth;
            if (width <= 0 || rows <= 0) return false;
            CommandCameraMath.PerspectiveTerms(fov, (double)width / rows,
                out double wScale, out double hScale);
            return CommandCameraMath.Project(_solveEye, _solveForward, _solveUp,
                wScale, hScale, 0, 0, width, rows, _drawnPos).InFrame;
        }

        /// <summary>
        /// Frame height from the near layer's texture, else the render height.
        /// </summary>
        int FrameRows() {
            var rt = _cam.NearLayer != null ? _cam.NearLayer.targetTexture : null;
            return rt != null ? rt.height : _cam.RenderHeight;
        }

        void NoteGovernance(double ut, bool governed) {
            var at = $"{Tag} cam={_flightId} UT={F(ut)} d={_lastDistance:F0}";
            // The first check logs only a non-null blank reason; later ones log every change,
            // including a switch back to no blank.
            if (!_blankLogged || Blank != _loggedBlank) {
                if (_blankLogged || Blank != null)
                    Debug.Log(Blank != null
                        ? $"{at} event=blank reason='{Blank}'" : $"{at} event=blank-off");
                _blankLogged = true;
                _loggedBlank = Blank;
            }
            // The aim wording includes the lock owner while governed, so a change of owner is
            // logged as an aim event too.
            var aimWords = (_aim != null ? _aim.ToString() : "default")
                + (governed ? " lock=" + _authority.Owner : "");
            if (aimWords != _loggedAim) {
                Debug.Log($"{at} event=aim aim={aimWords}");
                _loggedAim = aimWords;
            }
        }

        /// <summary>
        /// Lit when the segment to the sun's centre misses every other body's sphere; with no sun
        /// it reports unlit.
        /// </summary>
        static bool IsSunlit(DVec3 point) {
            var sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun == null) return false;
            var s = ToD(sun.position);
            var bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++) {
                var b = bodies[i];
                if (b == null || b == sun) continue;
                if (!CommandCameraMath.SegmentClearOfSphere(point, s, ToD(b.position), b.Radius))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Like IsSunlit, but against bodies as the picture draws them: hidden bodies are skipped
        /// and drawn body centres used where the picture has one.
        /// </summary>
        bool IsDrawnSunlit(DVec3 point) {
            var sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun == null) return false;
            var s = ToD(sun.position);
            var bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++) {
                var b = bodies[i];
                if (b == null || b == sun) continue;
                if (_cam.Picture.HidesBody(b)) continue;
                var sphere = _cam.Picture.TryDrawnBody(b, out var c, out _) ? c : ToD(b.position);
                if (!CommandCameraMath.SegmentClearOfSphere(point, s, sphere, b.Radius))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Logs on the first check and on each change of light.
        /// </summary>
        void UpdateSunlit(double ut, double d, DVec3 target, bool drawn) {
            bool sunlit = drawn ? IsDrawnSunlit(target) : IsSunlit(target);
            if (!_sunlitLogged || sunlit != Sunlit) {
                _sunlitLogged = true;
                Debug.Log($"{Tag} cam={_flightId} UT={F(ut)} d={d:F0} "
                    + $"event={(sunlit ? "sunlit" : "eclipsed")} target='{_known.SubjectName}'");
            }
            Sunlit = sunlit;
        }

        void EnsureModel(KerbcastCamera cam) {
            // A built model is kept for its own craft and composition; part changes
            // are applied in place, anything else rebuilds.
            var parts = _drawn.ShownParts;
            // A past picture with no composition has nothing to build from, so any model is
            // dropped.
            if (_drawn.ShownPast && parts == null) { _standIn?.Dispose(); _standIn = null; return; }
            // A composition is keyed by the shown persistent id, otherwise the drawn one.
            uint pid = parts != null ? _drawn.ShownPid : _drawn.PersistentId;
            if (_standIn != null && _standIn.PersistentId == pid
                && ReferenceEquals(_standIn.Parts, parts)) return;
            // A build that returned nothing for this craft and this composition object is not
            // retried; persistent id 0 is left out of this memo.
            if (_modelFailedPid == pid && ReferenceEquals(_modelFailedParts, parts) && pid != 0) {
                _standIn?.Dispose(); _standIn = null; return;
            }
            // Same craft with parts: an in-place update is tried first, and only part counts that
            // changed are logged.
            if (_standIn != null && parts != null && _standIn.PersistentId == pid
                && _standIn.Update(parts, out int coreAdded, out int coreRemoved)) {
                if (coreAdded > 0 || coreRemoved > 0)
                    Debug.Log($"{Tag} cam={_flightId} target model parts changed: pid={pid} partsUt={parts.Ut:F1} "
                        + $"added={coreAdded} removed={coreRemoved} radius={_standIn.Radius:F1}m");
                return;
            }
            _standIn?.Dispose();
            _standIn = null;
            // A rebuild happens on a new craft, a new composition without an in-place update, or a
            // failed update; a thrown build is logged and treated as no model.
            try {
                var layers = new[] { cam.NearLayer, cam.FarLayer, _midCam };
                _standIn = parts != null
                    ? CommandCameraTargetModel.Build(pid, parts, _flightId, layers)
                    : CommandCameraTargetModel.Build(_drawn.Proto, _flightId, layers);
            } catch (Exception e) {
                Debug.LogWarning($"{Tag} cam={_flightId} target model build threw: {e}");
            }
            if (_standIn == null) { _modelFailedPid = pid; _modelFailedParts = parts; return; }
            // A new model is attached to the subpixel camera when the pass exists.
            if (_subpixel != null) _standIn.AttachSubpixel(_subpixel.Camera);
        }

        // Re-solves between renders once the last solve went stale.
        public void Poll() {
            // Re-solves only when the last solve, Poll's or a render's, is older than
            // PollStaleSeconds.
            float now = Time.unscaledTime;
            if (now - _solvedAt < PollStaleSeconds) return;
            // Intervals are taught to the frame model only while no renders are running, so a
            // running render loop is left to feed it.
            if (_lastPrepare < 0f || now - _lastPrepare > 1.0)
                _frames.Learn(now - _solvedAt);
            Solve(Planetarium.GetUniversalTime(), now, out _, out _, out _, out _, out _);
        }

        // The recorded track events plus the forecast's predicted edges.
        public IReadOnlyList<CommandTrackEvent> TrackEvents() {
            // Always returns the recorded events; predictions are appended only with a fix and at
            // least one recorded event.
            _trackEvents.Clear();
            for (int i = 0; i < _events.Count; i++) _trackEvents.Add(_events[i]);
            _forecastCount = 0;
            if (!HasFix || _events.Count == 0) return _trackEvents;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            try {
                double ut = Planetarium.GetUniversalTime();
                // Span of four real seconds at the current warp, never under four UT seconds and
                // capped at an hour: at 50x it is 200 s.
                double span = Math.Min(ForecastRealSeconds * Math.Max(1.0, (double)TimeWarp.CurrentRate),
                    ForecastMaxUt);
                // For a craft placed from the picture, the forecast is skipped unless it still
                // holds at the current light delay, TrackUt minus the subject's read instant.
                if (AimIsCraft && AimFromPicture
                    && !CommandCameraMath.ForecastHoldsAtLightTime(TrackUt - _subjectUt, span, ForecastSamples))
                    return _trackEvents;
                _occlusion.UseSite(_mount.Site);
                bool moving = TryMotions(ut, out BodyMotion station, out BodyMotion aim, out double validUntil);
                // The span is cut to where the motions stay valid.
                if (moving) span = Math.Min(span, validUntil - ut);
                if (moving && span > 0
                    && _forecast.Begin(ut, span, station, aim, AimIsCraft ? KnownRadius : 0d)) {
                    // Edges are where successive forecast states differ by SameCameraAxisAs,
                    // narrowed by bisection; an unplaced forecast discards them.
                    CommandCameraMath.FindEdges<CommandTrackEvent>(ut, ut + span, ForecastSamples,
                        ForecastBisectSteps, ForecastToleranceUt, _forecast.StateAt,
                        (a, b) => a.SameCameraAxisAs(b), _edges);
                    if (_forecast.Unplaced) _edges.Clear();
                    var last = _events[_events.Count - 1];
                    int before = _trackEvents.Count;
                    // Predictions carry the last recorded blank reason and are stamped after
                    // TrackUt.
                    CommandTrackEvent.AppendPredicted(_trackEvents, _edges, TrackUt, last.Blank);
                    _forecastCount = _trackEvents.Count - before;
                }
            } catch (Exception e) {
                if (!_forecastFailLogged) {
                    _forecastFailLogged = true;
                    Debug.LogWarning($"{Tag} cam={_flightId} forecast threw (logged once): {e}");
                }
            }
            // Forecast time is measured whether it ran, was skipped or threw.
            _forecastMs = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency;
            return _trackEvents;
        }

        // The station's and the aim's motions for the forecast.
        bool TryMotions(double ut, out BodyMotion station, out BodyMotion aim, out double validUntilUt) {
            // Without a station motion there is no forecast. A craft or default aim uses the
            // subject's motion and its validity; other kinds are valid with no end.
            aim = default;
            validUntilUt = double.PositiveInfinity;
            var site = _mount.Site;
            if (!site.TryStationMotion(ut, out station)) return false;
            var order = _aim;
            if (order == null || order.Kind == CommandAimKind.Vessel)
                return _known.SubjectMotion(ut, out aim, out _, out validUntilUt);
            switch (order.Kind) {
                case CommandAimKind.Direction:
                    var stationBody = site.StationBody;
                    // A direction aim's point is taken as fixed on the station's body at the last
                    // aim point.
                    if (stationBody == null) return false;
                    aim = BodyMotion.OnSurface(stationBody,
                        new Vector3d(_lastAimPoint.X, _lastAimPoint.Y, _lastAimPoint.Z));
                    return true;
                case CommandAimKind.Orbit:
                    var orbit = _aimOrbit;
                    if (orbit == null || orbit.referenceBody == null) return false;
                    aim = BodyMotion.OnOrbit(orbit);
                    return true;
                case CommandAimKind.Surface:
                    var surfaceBody = FlightGlobals.GetBodyByName(order.Body);
                    if (surfaceBody == null) return false;
                    aim = BodyMotion.OnSurface(surfaceBody,
                        surfaceBody.GetWorldSurfacePosition(order.Latitude, order.Longitude, order.Altitude));
                    return true;
                case CommandAimKind.PositionAt:
                    var pathBody = FlightGlobals.GetBodyByName(order.Body);
                    if (pathBody == null || !AimPath(order, pathBody, out var path)) return false;
                    aim = BodyMotion.OnPath(pathBody, path, KinematicsWorld.Now().Zup);
                    return true;
                default:
                    return false;
            }
        }

        public RigFrame PrepareRender(KerbcastCamera cam) {
            // With no part transform the render is skipped before the prepare time is stamped.
            var site = _mount.Site;
            var part = _mount.PartTransform;
            if (part == null) return RigFrame.Skip;
            float now = Time.unscaledTime;
            // Real step since the last prepare, double.MaxValue on the first, fed to the frame
            // model for smoothing.
            double stepDt = _lastPrepare < 0 ? double.MaxValue : now - _lastPrepare;
            _lastPrepare = now;
            var ut = Planetarium.GetUniversalTime();
            _frameUt = ut;
            // The pose stays invalid unless this prepare reaches the posing step.
            _poseValid = false;
            var hadFlight = Solve(ut, now, out var station, out var aim, out var localUp,
                out var north, out var occluder);
            // A blank frame still takes a state snapshot so the blank reason is reported, but
            // nothing is posed.
            if (Blank != null) {
                TakeFrameState();
                return RigFrame.Blank;
            }
            if (!hadFlight) return RigFrame.Skip;
            var fwd = _solveForward;
            var up = _solveUp;
            // The part is placed at the station, facing the solved forward with the solved up.
            part.position = ToF(station);
            part.rotation = Quaternion.LookRotation(ToF(fwd), ToF(up));
            _poseValid = true;
            _poseEye = station;
            _poseForward = fwd;
            _poseAimToward = aim + ViewOffset - station;
            _poseUp = up;
            // Scaled bodies are synced after the part is placed, since they are set relative to
            // its new position.
            SyncScaledBodies(cam, part.position);
            SyncScaledPose(cam);
            UpdateStationBodyMesh(cam, ut, _lastDistance);
            double distance = _lastDistance;
            var p = PlaceDrawn(cam, ut, now, station, aim, occluder, distance);
            var shape = SubjectShape();
            Framed(distance, shape, out double radius, out double range);

            double smoothDt = _frames.Next(stepDt);
            // The framing filter runs only while aiming at a subject; it is reset whenever the
            // aim, subject or vantage changes from what it last saw.
            if (_mode != SubjectAimMode.Hold && _placeholder == PlaceholderAim.None) {
                uint subject = _known.SubjectPersistentId;
                uint vantage = site.VantagePersistentId;
                if (!CommandAim.SameAs(_aim, _framingAim) || subject != _framingSubject
                    || vantage != _framingVantage)
                    _framing.Reset();
                _framingAim = _aim;
                _framingSubject = subject;
                _framingVantage = vantage;
                // The needed radius leaves out the fix uncertainty, so the filter can tell what
                // must fit from what it would like to fit.
                double needed = radius - (AimIsCraft ? _knownUncertainty : 0);
                _fov = _framing.Step(CommandCameraMath.FramingTan(radius, range),
                    CommandCameraMath.FramingTan(needed, range), _fov, _frameFraction, FovMinNow(), _fovMax,
                    smoothDt, FovTau, FovSnapAfter);
            } else {
                // No subject framing this frame (hold or placeholder).
                _framing.Reset();
                // Hold keeps the current FOV; the launch site frames 20 m to half the frame at the
                // point's distance; other placeholders go to the widest lens.
                double wanted = _mode == SubjectAimMode.Hold ? _fov
                    : _placeholder == PlaceholderAim.LaunchSite
                        ? CommandCameraMath.FovForFraction(
                            20, distance, 0.5, FovMinNow(), _fovMax)
                    : _fovMax;   // the widest lens
                _fov = CommandCameraMath.SmoothFov(_fov, wanted, smoothDt,
                    FovTau, FovSnapAfter);
            }
            // The view offset eases toward the shape centre, or is zero outside a craft aim in
            // Subject mode.
            _viewOffset = _mode != SubjectAimMode.Subject || !AimIsCraft
                ? default(DVec3)
                : CommandCameraMath.EaseToward(_viewOffset,
                    shape.Known ? shape.Centre : default(DVec3), smoothDt, FovTau, FovSnapAfter);
            _shape = shape;
            cam.SetRigFov((float)_fov);
            // The bracket is recomputed after the new FOV, since Solve's update used the old one.
            UpdateBracket(now);

            FinishDrawn(cam, ut, station, part.rotation, p);

            // The first frame logs the station against the surface point from the site's latitude,
            // longitude and altitude.
            if (_first) {
                _first = false;
                var unity = site.Body.GetWorldSurfacePosition(
                    site.Latitude, site.Longitude, site.Altitude);
                var surfaceErr = (ToD(unity) - station).Magnitude;
                Debug.Log($"{Tag} cam={_flightId} UT={F(ut)} d={distance:F0} "
                    + $"event=first-frame "
                    + $"station={station} aim={aim} kspSurfaceCheckErr={surfaceErr:F4}m "
                    + $"craftRadius={KnownRadius:F1} fov={_fov:F3}");
            }
            // Every SkyProbeSeconds a scaled probe is requested; the camera's callback to
            // OnScaledProbe logs it.
            if (now - _skyProbeAt >= SkyProbeSeconds) {
                _skyProbeAt = now;
                cam.RigScaledProbe = true;
            }
            TakeFrameState();
            LogTransitions(ut, distance, aim, fwd, localUp, now);
            return RigFrame.Render;
        }

        // The drawn subject's plan for this frame: distance, occlusion, light and
        // whether a stand-in must draw it.
        DrawnPlan PlaceDrawn(KerbcastCamera cam, double ut, float now,
            DVec3 station, DVec3 aim, string occluder, double distance) {
            // Distance, block and light come from the drawn reads when a drawn position exists,
            // else from the aim's.
            bool drawnOk = _drawnOk;
            var p = new DrawnPlan {
                Distance = drawnOk ? _drawnDistance : distance,
                Blocked = drawnOk ? _drawnOccluded : occluder != null,
                Lit = drawnOk ? _drawnSunlit : Sunlit,
            };
            _drawn.Measure(drawnOk, _drawnPos, now);
            p.StandIn = drawnOk
                && (_drawn.Loaded == null || _drawn.Hidden);
            p.Toward = ((drawnOk ? _drawnPos : aim) - station).Normalized;
            p.PlanDistance = p.Distance;
            p.PlanScale = 1;
            if (p.StandIn) {
                // The model is built or updated early when wanted or already shown, so its radius
                // is known before the clip plan.
                if (_wantModel || _modelShown) {
                    EnsureModel(cam);
                    if (ModelMatches()) _drawn.Radius = _standIn.Radius;
                }
            }
            return p;
        }

        // Whether the model or the marker stands in for the subject, and where the
        // model is placed (scaled down past the proxy distance).
        void DecideStandIn(KerbcastCamera cam, double ut, DVec3 station,
            ref DrawnPlan p) {
            // The subject's size, whether it is a guess, the distance, FOV and frame rows decide
            // whether a model stands in.
            double sizeM = SubjectSizeM(out bool guessed);
            p.Model = p.StandIn && CommandCameraMath.SubjectAsModel(
                _wantModel, _marker != null, _modelShown, sizeM,
                p.Distance, _fov, RenderRows(cam));
            if (p.Model) EnsureModel(cam);
            _modelShown = CommandCameraMath.ShowsModel(p.Model, ModelMatches(), _wantModel, guessed);
            // Without a wanted model, the model flag follows whatever ShowsModel decided.
            if (!_wantModel) p.Model = _modelShown;
            if (!_modelShown && _standIn != null)
                _standIn.Place(false, default, Quaternion.identity, 1);
            if (_modelShown) {
                _drawn.Radius = _standIn.Radius;
                // Past the proxy distance the model sits on the true direction at 50 km, scaled to
                // keep its angular size: at 200 km it is placed at 50 km with scale 0.25.
                p.PlanDistance = Math.Min(p.Distance, ModelProxyDistance);
                p.PlanScale = p.PlanDistance / p.Distance;
                var at = station + p.Toward * p.PlanDistance;
                var modelRot = _drawn.SavedRotation(_drawnBody);
                var parts = _standIn.Parts;
                if (parts != null) {
                    // With a composition the shown rotation is used, and the placement moves back
                    // by the scaled, rotated centre of mass so that point lands on the true
                    // position.
                    modelRot = _drawn.ShownRotation;
                    var pc = modelRot * new Vector3(parts.ComX, parts.ComY, parts.ComZ) * (float)p.PlanScale;
                    at -= new DVec3(pc.x, pc.y, pc.z);   // anchor the composition's mass centre
                }
                // The first argument is false when unlit or blocked, as in the hide call above.
                _standIn.Place(p.Lit && !p.Blocked, at,
                    modelRot, (float)p.PlanScale);
                NoteModelMode(ut, p.Distance, p.PlanDistance, p.PlanScale);
            }
            // The picture is told the rig draws this subject, and the shown past craft when it is
            // past, only when the model or the marker actually stands in.
            if (p.StandIn && (p.Model ? _modelShown : _marker != null)) {
                _cam.Picture.RigDraws(new RigDrawn(_drawn.PersistentId,
                    _drawn.ShownPast ? _drawn.ShownPid : 0u));
            }
        }

        // The subject's size: the built model's radius, else the composition's, else a guess.
        double SubjectSizeM(out bool guessed) {
            // Size is the built model's radius when it matches, else the composition's size, else
            // 100 m; guessed is true when neither is positive.
            var parts = _drawn.ShownParts;
            double shown = ModelMatches() ? _standIn.Radius : 0;
            double wire = parts != null ? parts.SizeM : 0f;
            guessed = !(shown > 0) && !(wire > 0);
            return CommandCameraMath.SubjectSizeM(shown, wire, 100);
        }

        bool ModelMatches() {
            // True when the built model is for the current persistent id and the same composition
            // object, compared by reference.
            var parts = _drawn.ShownParts;
            uint pid = parts != null ? _drawn.ShownPid : _drawn.PersistentId;
            return _standIn != null && _standIn.PersistentId == pid
                && ReferenceEquals(_standIn.Parts, parts);
        }

        static int RenderRows(KerbcastCamera cam) {
            var rt = cam.NearLayer != null ? cam.NearLayer.targetTexture : null;
            return rt != null ? rt.height : cam.RenderHeight;
        }

        // Stand-in, subpixel, clip plan and marker, once per placement.
        void FinishDrawn(KerbcastCamera cam, double ut, DVec3 station, Quaternion lensRotation,
            DrawnPlan p) {
            // DecideStandIn runs first because it sets the model flag and radius that the subpixel
            // pass and clip plan read.
            DecideStandIn(cam, ut, station, ref p);
            UpdateSubpixel(cam, ut, p.Distance, p.PlanDistance, p.PlanScale, p.Blocked, p.Lit, p.Model);
            // The plan takes the previous split state, which LogTransitions updates after this
            // frame.
            _plan = CommandCameraMath.PlanClips(p.PlanDistance,
                _drawn.Radius * p.PlanScale, p.Blocked, _hasFar,
                _wasSplit, _nearNativeNear, _nearNativeFar, _farNativeNear, _farNativeFar);
            ApplyPlan(cam);
            if (_marker != null)
                _marker.Place(p.Lit && p.StandIn && !p.Model && !p.Blocked,
                    station, p.Toward, p.Distance, lensRotation, (float)_fov,
                    RenderRows(cam));
        }

        public bool TryRenderPose(out DVec3 eye, out DVec3 forward, out DVec3 up) {
            // Returns the last pose PrepareRender set; false after a blank, skipped or failed
            // prepare.
            eye = _poseEye; forward = _poseForward; up = _poseUp;
            return _poseValid;
        }

        // The aim direction and the drawn subject as anchors, unless a registered
        // authority hides the subject anchor.
        public void AddOwnAnchors(List<KeyValuePair<string, AnchorSpec>> into) {
            // A registered authority can hide both anchors; the aim anchor needs a valid pose, the
            // subject anchor a drawn position with a non-zero persistent id.
            bool hidden = _authority != null && _authority.Registered && !_authority.SubjectAnchorVisible;
            if (_poseValid && !hidden) {
                // The aim vector is written with Y and Z swapped.
                _aimAnchor.VectorX = _poseAimToward.X;
                _aimAnchor.VectorY = _poseAimToward.Z;
                _aimAnchor.VectorZ = _poseAimToward.Y;
                into.Add(new KeyValuePair<string, AnchorSpec>("kerbcast", _aimAnchor));
            }
            uint pid = _drawn.PersistentId;
            if (pid == 0 || !_drawnOk) return;
            if (hidden) return;
            _subjectAnchor.Vessel = pid;
            _subjectAnchor.MarginM = FramingMargin;
            into.Add(new KeyValuePair<string, AnchorSpec>("kerbcast", _subjectAnchor));
        }

        bool AimIsCraft => _aim == null || _aim.Kind == CommandAimKind.Vessel;

        // Where a vessel is in this camera's picture: the drawn subject from this
        // frame's reads, any other vessel from the picture with its occlusion.
        public bool TryLocateVessel(uint pid, out DVec3 world, out double radius,
            out bool occluded, out bool unseen) {
            // The drawn subject comes from this frame's reads; other vessels need a valid pose and
            // a non-zero id, and only a past sighting in the picture counts as found, with its
            // occlusion tested from the pose eye.
            unseen = false;
            if (_drawnOk && pid != 0 && pid == _drawn.PersistentId) {
                world = _drawnPos;
                radius = _drawn.AnchorRadius;
                occluded = _drawnOccluded;
                return true;
            }
            world = default; radius = 0; occluded = false;
            if (pid == 0 || !_poseValid) return false;
            var sight = _cam.Picture.Locate(pid, out world, out radius);
            switch (sight) {
                case OtherSight.Past:
                    occluded = _occlusion.FindDrawnOccluder(_cam.Picture, _poseEye, world, out _, radius) != null;
                    return true;
                case OtherSight.Unseen:
                    unseen = true;
                    return false;
                default:
                    return false;
            }
        }

        void NoteModelMode(double ut, double d, double proxy, double scale) {
            // Logs on the first placement and whenever the model switches between true distance
            // and proxy.
            bool proxied = scale < 1;
            if (_modelModeLogged && proxied == _modelProxied) return;
            _modelModeLogged = true;
            _modelProxied = proxied;
            Debug.Log($"{Tag} cam={_flightId} UT={F(ut)} d={d:F0} "
                + $"event=model-{(proxied ? "proxy" : "true-distance")} "
                + $"proxyDistance={proxy:F0}m scale={scale:G4} threshold={ModelProxyDistance:F0}m");
        }

        // Moves every scaled body to its true scaled position for our pose, and
        // measures how far the framed body had been off, in pixels.
        void SyncScaledBodies(KerbcastCamera cam, Vector3 cameraLocal) {
            // Puts every body's scaled transform at its true scaled position for this pose. Before
            // that it measures, for the framed body, the angle between where its transform was and
            // its true scaled position as seen from the camera, in pixels; frames over 0.05 px and
            // the worst value are counted for the status line.
            var bodies = FlightGlobals.Bodies;
            if (bodies == null) return;
            var cam3 = (Vector3)ScaledSpace.LocalToScaledSpace((Vector3d)cameraLocal);
            var rt = cam.NearLayer != null ? cam.NearLayer.targetTexture : null;
            int height = rt != null ? rt.height : cam.RenderHeight;
            double px = CommandCameraMath.PixelSizeAtUnit(_fov, height);
            for (int i = 0; i < bodies.Count; i++) {
                var b = bodies[i];
                var t = b != null && b.scaledBody != null ? b.scaledBody.transform : null;
                if (t == null) continue;
                var physical = t.position;
                var scaled = (Vector3)ScaledSpace.LocalToScaledSpace(b.position);
                if (b == _frameBody && px > 0) {
                    var ghost = new Vector3d(physical.x - cam3.x, physical.y - cam3.y, physical.z - cam3.z);
                    var truth = new Vector3d(scaled.x - cam3.x, scaled.y - cam3.y, scaled.z - cam3.z);
                    double skew = Math.Atan2(Vector3d.Cross(ghost, truth).magnitude,
                        Vector3d.Dot(ghost, truth)) / px;
                    if (skew > 0.05) _scaledSkewFrames++;
                    if (skew > _scaledSkewMaxPx) _scaledSkewMaxPx = skew;
                }
                t.position = scaled;
            }
        }

        // Our scaled camera sits at the near layer's scaled position with its heading.
        static void SyncScaledPose(KerbcastCamera cam) {
            // The scaled camera is placed at the near layer's position mapped into scaled space,
            // with the near layer's rotation.
            var scaled = cam.ScaledLayer;
            var near = cam.NearLayer;
            if (scaled == null || near == null) return;
            var st = scaled.transform;
            st.position = (Vector3)ScaledSpace.LocalToScaledSpace(
                (Vector3d)near.transform.position);
            st.rotation = near.transform.rotation;
        }

        // With the station body's terrain active the stock fader renderer is left to
        // stock; otherwise the scaled mesh is drawn by us.
        void UpdateStationBodyMesh(KerbcastCamera cam, double ut, double d) {
            // The stock fader renderer is handed to the camera only while the station body's
            // terrain is active; otherwise null is set. The choice is logged first and on each
            // change.
            var body = _mount.Site.Body;
            var pqs = body != null ? body.pqsController : null;
            bool alive = pqs != null && pqs.isActive;
            var stock = alive && body.scaledBody != null
                ? body.scaledBody.GetComponent<Renderer>() : null;
            cam.RigStockFaderRenderer = stock;
            bool want = stock != null;
            if (want != _stationMeshStock || !_stationMeshLogged) {
                _stationMeshLogged = true;
                _stationMeshStock = want;
                Debug.Log($"{Tag} cam={_flightId} UT={F(ut)} d={d:F0} event=station-body-mesh "
                    + (want ? "stock (left to the fader, terrain is local)"
                            : "forced on (no local terrain)"));
            }
        }

        // The atmosphere shader inputs for a camera position, as the stock
        // component computes them.
        static AfgInputs AfgInputsFor(AtmosphereFromGround afg, Vector3 camPos) {
            // Depth is positive when the camera is inside the planet radius, giving an underwater
            // term up to 1; outside it is 0. The light term is clamped to 0..1.
            var diff = afg.planet.scaledBody.transform.position - camPos;
            float height = diff.magnitude;
            float depth = (afg.pRadius - height) * ScaledSpace.ScaleFactor;
            var sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            float lightDot = sun != null
                ? Mathf.Clamp01(Vector3.Dot(diff, camPos - sun.scaledBody.transform.position) * afg.dawnFactor)
                : afg.lightDot;  // no sun: last frame's value holds
            return new AfgInputs
            {
                CameraPos = camPos,
                Height = height,
                Underwater = depth >= 0 ? Mathf.Min(depth * afg.oceanDepthRecip, 1f) : 0f,
                LightDot = lightDot,
            };
        }

        /// <summary>
        /// Writes the inputs into the block, including the squared height.
        /// </summary>
        static void ApplyAfg(MaterialPropertyBlock mpb, AfgInputs v) {
            mpb.SetVector(CameraPosId, new Vector4(v.CameraPos.x, v.CameraPos.y, v.CameraPos.z, 0f));
            mpb.SetFloat(CameraHeightId, v.Height);
            mpb.SetFloat(CameraHeight2Id, v.Height * v.Height);
            mpb.SetFloat(CamHeightUnderwaterId, v.Underwater);
            mpb.SetFloat(LightDotId, v.LightDot);
        }

        public void BeforeScaledRender(KerbcastCamera cam) {
            // The overridden marker is cleared first and set only after our inputs are written, so
            // AfterScaledRender restores only what was changed.
            _afgOverridden = null;
            var body = _mount.Site.Body;
            var afg = body != null ? body.afg : null;
            var scaled = cam.ScaledLayer;
            if (afg == null || afg.planet == null || afg.planet.scaledBody == null
                || afg.mainCamera == null || scaled == null)
                return;
            // The renderer is cached and looked up again only when the atmosphere object changes.
            if (_afgRenderer == null || _afgRenderer.gameObject != afg.gameObject)
                _afgRenderer = afg.GetComponent<Renderer>();
            if (_afgRenderer == null) return;
            // Both stock and our inputs are computed even when the override is off, so the restore
            // and the sky logs always have values.
            _afgStock = AfgInputsFor(afg, afg.mainCamera.position);
            _afgOurs = AfgInputsFor(afg, scaled.transform.position);
            if (!_afgOverride) return;
            _afgRenderer.GetPropertyBlock(_afgBlock);
            ApplyAfg(_afgBlock, _afgOurs);
            _afgRenderer.SetPropertyBlock(_afgBlock);
            _afgOverridden = afg;
        }

        public void AfterScaledRender(KerbcastCamera cam) {
            // Always undo a frame's override.
            if (_afgOverridden == null || _afgRenderer == null) return;
            _afgRenderer.GetPropertyBlock(_afgBlock);
            ApplyAfg(_afgBlock, _afgStock);
            _afgRenderer.SetPropertyBlock(_afgBlock);
            _afgOverridden = null;
        }

        public void OnScaledProbe(KerbcastCamera cam, Color asRendered) {
            // Renders the backdrop twice more, once with our atmosphere override off and once with
            // the atmosphere renderer disabled, then logs those colours beside the as-rendered
            // one.
            var body = _mount.Site.Body;
            var fader = body != null && body.afg != null ? body.afg.GetComponent<Renderer>() : null;
            string noBody = "n/a", noAfg = "n/a";
            bool wasVisible = fader != null && fader.enabled;
            // Two more renders of the backdrop: without our override, and without the atmosphere.
            try {
                _afgOverride = false;
                noBody = Rgb(cam.RenderBackdropForProbe());
                _afgOverride = true;
                if (wasVisible) {
                    fader.enabled = false;
                    noAfg = Rgb(cam.RenderBackdropForProbe());
                    fader.enabled = true;
                }
            } finally {
                _afgOverride = true;
                if (fader != null) fader.enabled = wasVisible;
                cam.RenderBackdropForProbe();
            }
            Debug.Log($"{Tag} cam={_flightId} UT={F(Planetarium.GetUniversalTime())} d={_lastDistance:F0} "
                + $"event=sky-probe "
                + $"elev={ElevationDeg:F2} asRendered={Rgb(asRendered)} "
                + $"stockInputs={noBody} noAtmosphere={noAfg} "
                + $"far=" + (_plan.FarRender ? "rendered" : "skipped")
                + $" mid=" + (_plan.MidActive ? "on" : "off")
                + $" occluded={Occluded} sunlit={Sunlit}");
            LogSkyInputs(cam, body);
            LogSkyBlockers(cam, body);
        }

        // Probe renders of the backdrop with the station body's mesh hidden, the near
        // plane pushed, the skybox layer added and the local layers removed, plus the
        // renderers on the scaled camera's forward ray.
        void LogSkyBlockers(KerbcastCamera cam, CelestialBody body) {
            // Renders the backdrop with the station body's scaled mesh hidden, with the near plane
            // pushed, with the skybox layer added and with the local layers removed, and lists
            // renderers the scaled camera's forward ray hits within 20 units.
            var scaled = cam.ScaledLayer;
            if (scaled == null) return;
            var afgRenderer = body != null && body.scaledBody != null
                ? body.scaledBody.GetComponent<Renderer>() : null;
            string noBody = "n/a", push = "n/a", fader = "none", noSkybox = "n/a", noLocal = "n/a";
            if (afgRenderer != null) {
                var sm = afgRenderer.sharedMaterial;
                string fadeAltitude = sm != null && sm.HasProperty(FadeAltitudeId)
                    ? sm.GetFloat(FadeAltitudeId).ToString("F3", CultureInfo.InvariantCulture) : "-";
                string opacity = sm != null && sm.HasProperty(OpacityId)
                    ? sm.GetFloat(OpacityId).ToString("F3", CultureInfo.InvariantCulture) : "-";
                fader = $"enabled={afgRenderer.enabled} active={afgRenderer.gameObject.activeInHierarchy} "
                    + $"shader={(sm != null ? sm.shader.name : "-")} "
                    + $"queue={(sm != null ? sm.renderQueue : -1)} fadeAltitude={fadeAltitude} "
                    + $"opacity={opacity} riggedOut={cam.RigStockFaderRenderer == afgRenderer}";
            }
            float nearWas = scaled.nearClipPlane;
            int maskWas = scaled.cullingMask;
            bool visible = afgRenderer != null && afgRenderer.enabled;
            try {
                if (visible) {
                    afgRenderer.enabled = false;
                    noBody = Rgb(cam.RenderBackdropForProbe());
                    afgRenderer.enabled = true;
                }
                scaled.nearClipPlane = ProbeNearPushed;
                push = Rgb(cam.RenderBackdropForProbe());
                scaled.nearClipPlane = nearWas;
                scaled.cullingMask = maskWas | (1 << SkyboxLayer);
                noSkybox = Rgb(cam.RenderBackdropForProbe());
                scaled.cullingMask = maskWas & ~LocalLayersMask;
                noLocal = Rgb(cam.RenderBackdropForProbe());
            } finally {
                scaled.nearClipPlane = nearWas;
                scaled.cullingMask = maskWas;
                if (afgRenderer != null) afgRenderer.enabled = visible;
                cam.RenderBackdropForProbe();
            }
            var ray = new Ray(scaled.transform.position, scaled.transform.forward);
            var hits = new List<string>();
            int mask = scaled.cullingMask;
            // Only enabled, active renderers on layers in the scaled mask count; one whose bounds
            // hold the ray origin is marked lensInside.
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>()) {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy
                    || (mask & (1 << r.gameObject.layer)) == 0) continue;
                var bounds = r.bounds;
                bool inside = bounds.Contains(ray.origin);
                float t;
                if (!inside && (!bounds.IntersectRay(ray, out t) || t > ProbeRayLength)) continue;
                var m = r.sharedMaterial;
                hits.Add($"{r.name}[layer={r.gameObject.layer} {(inside ? "lensInside" : "hit")} "
                    + $"shader={(m != null ? m.shader.name : "-")} queue={(m != null ? m.renderQueue : -1)}]");
            }
            Debug.Log($"{Tag} cam={_flightId} event=sky-blockers elev={ElevationDeg:F2} "
                + $"noBody={noBody} nearPushed={push} withSkybox={noSkybox} noLocal={noLocal} "
                + $"stationBody: {fader} | onRay({hits.Count}): {string.Join(", ", hits)}");
        }

        // The atmosphere shader inputs at our pose and at stock's, beside the shell,
        // the pose's elevation and the sun's.
        void LogSkyInputs(KerbcastCamera cam, CelestialBody body) {
            // Logs our atmosphere inputs beside stock's, the shell radii, the pose's elevation
            // against the scaled body centre, and the sun's elevation and angle to the view.
            var afg = body != null ? body.afg : null;
            var scaled = cam.ScaledLayer;
            if (afg == null || scaled == null || body.scaledBody == null) return;
            var camTransform = scaled.transform;
            var center = body.scaledBody.transform.position;
            var toCam = (camTransform.position - center).normalized;
            float camAltitude = ((camTransform.position - center).magnitude - afg.pRadius)
                * ScaledSpace.ScaleFactor;
            float fwdElev = Mathf.Asin(Mathf.Clamp(Vector3.Dot(camTransform.forward, toCam), -1f, 1f))
                * Mathf.Rad2Deg;
            var sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            var toSun = sun != null
                ? (sun.scaledBody.transform.position - camTransform.position).normalized : Vector3.zero;
            float sunElev = Mathf.Asin(Mathf.Clamp(Vector3.Dot(toSun, toCam), -1f, 1f))
                * Mathf.Rad2Deg;
            float sunToView = Vector3.Angle(camTransform.forward, toSun);
            // Stock's camera altitude from the stock height the last BeforeScaledRender computed.
            float stockAltitude = (_afgStock.Height - afg.pRadius) * ScaledSpace.ScaleFactor;
            Debug.Log($"{Tag} cam={_flightId} event=sky-inputs "
                + $"ours: camAlt={camAltitude:F0}m height={_afgOurs.Height:F4} lightDot={_afgOurs.LightDot:F3} "
                + $"underwater={_afgOurs.Underwater:F3} | stock: camAlt={stockAltitude:F0}m "
                + $"height={_afgStock.Height:F4} lightDot={_afgStock.LightDot:F3} "
                + $"camGap={(_afgOurs.CameraPos - _afgStock.CameraPos).magnitude * ScaledSpace.ScaleFactor:F0}m | "
                + $"shell outer={afg.outerRadius:F3} inner={afg.innerRadius:F3} "
                + $"pRadius={afg.pRadius:F3} bodyCentre={center} | "
                + $"pose: fwdElev={fwdElev:F2} (rig elev={ElevationDeg:F2}) sunElev={sunElev:F1} "
                + $"sunToView={sunToView:F1}deg "
                + $"near={scaled.nearClipPlane:G3} far={scaled.farClipPlane:G3}");
        }

        /// <summary>
        /// Formats a colour's RGB with three decimals in invariant culture.
        /// </summary>
        static string Rgb(Color c) =>
            $"({c.r.ToString("F3", CultureInfo.InvariantCulture)},{c.g.ToString("F3", CultureInfo.InvariantCulture)},{c.b.ToString("F3", CultureInfo.InvariantCulture)})";

        void ApplyPlan(KerbcastCamera cam) {
            // The far layer is skipped when the plan does not render it; its planes are written
            // only when it renders, the near layer's far plane every frame, the mid planes only
            // when active.
            cam.RigSkipFar = _hasFar && !_plan.FarRender;
            var far = cam.FarLayer;
            if (far != null && _plan.FarRender) {
                far.nearClipPlane = _plan.FarNear;
                far.farClipPlane = _plan.FarFar;
            }
            var near = cam.NearLayer;
            if (near != null) near.farClipPlane = _plan.NearFar;
            if (_midCam != null && _plan.MidActive) {
                _midCam.nearClipPlane = _plan.MidNear;
                _midCam.farClipPlane = _plan.MidFar;
            }
        }

        // Between the far layer's render and the near layer's: the mid layer and the
        // subpixel pass render into the near layer's target.
        public void RenderBetweenFarAndNear(KerbcastCamera cam) {
            var near = cam.NearLayer;
            if (near == null) return;
            // The mid layer renders only when the plan has it and this render includes the far
            // layer, into the near layer's target with the current FOV.
            if (_midCam != null && _plan.MidActive && (cam.Layers & CameraLayers.Far) != 0) {
                _midCam.targetTexture = near.targetTexture;
                _midCam.fieldOfView = (float)_fov;
                _midCam.Render();
            }
            if (_subpixelActive && _subpixel != null) {
                var rt = near.targetTexture;
                // The subpixel pass uses the far layer's transform when there is one, and
                // composites into the near layer's target.
                var pose = cam.FarLayer != null
                    ? cam.FarLayer.transform : near.transform;
                _subpixel.Render(pose, (float)_fov,
                    rt != null ? rt.height : cam.RenderHeight, _subpixelNear, _subpixelFar);
                _subpixel.Composite(rt);
            }
        }

        public void AfterLayersRender(KerbcastCamera cam) {
            // The UT stripe is drawn into the near layer's target with the prepare's UT.
            if (_utStripe == null) return;
            var rt = cam.NearLayer != null ? cam.NearLayer.targetTexture : null;
            _utStripe.Draw(rt, _frameUt);
        }

        // The model's size across in pixels decides the subpixel mode; the subpixel
        // pass only runs when lit, unoccluded and above the floor.
        void UpdateSubpixel(KerbcastCamera cam, double ut, double distance,
            double planDistance, double planScale, bool occluded, bool lit, bool standIn) {
            // Subpixel mode comes from the model's width in pixels. A 5 m radius at 100 km with a
            // pixel size of 1e-4 per unit gives 10 / (1e5 × 1e-4) = 1 px: subpixel mode, and the
            // pass runs if lit and unoccluded.
            _subpixelActive = false;
            if (_standIn == null || _subpixel == null || !standIn) {
                if (_standIn != null) _standIn.SubpixelMode = false;
                return;
            }
            var rt = cam.NearLayer != null ? cam.NearLayer.targetTexture : null;
            int rows = rt != null ? rt.height : cam.RenderHeight;
            double pxSize = CommandCameraMath.PixelSizeAtUnit(_fov, rows);
            double across = pxSize > 0 && distance > 0
                ? 2 * _standIn.Radius / (distance * pxSize) : 0;
            bool sub = across < SubpixelBelowPx;
            _standIn.SubpixelMode = sub;
            _subpixelActive = sub && across >= SubpixelFloorPx && lit && !occluded;
            double span = CommandCameraMath.ClipSpan(_standIn.Radius * planScale);
            // The clip planes bracket the scaled model at its planned distance, with the near
            // plane kept at least 0.05.
            _subpixelNear = (float)Math.Max(0.05, planDistance - span);
            _subpixelFar = (float)(planDistance + span);
            // An inactive pass is reset so no old coverage remains.
            if (!_subpixelActive) _subpixel.Reset();
            if (!_subpixelLogged || sub != _subpixelWas) {
                _subpixelLogged = true;
                _subpixelWas = sub;
                Debug.Log($"{Tag} cam={_flightId} UT={F(ut)} d={distance:F0} "
                    + $"event=model-{(sub ? "subpixel" : "direct")} "
                    + $"across={across:G3}px fov={_fov:F4} rows={rows} clip=[{_subpixelNear:F1},{_subpixelFar:F1}]");
            }
        }

        void NoteTargetAndOcclusion(double ut, double d, CelestialBody targetBody,
            DVec3 target, string occluder, string source) {
            var at = $"{Tag} cam={_flightId} UT={F(ut)} d={d:F0}";
            // A new target is logged once per persistent id, with the one-time position check
            // against stock.
            if (!_targetLogged || _known.SubjectPersistentId != _targetPid) {
                _targetLogged = true;
                _targetPid = _known.SubjectPersistentId;
                Debug.Log($"{at} event=target vessel='{_known.SubjectName}' "
                    + $"persistentId={_known.SubjectPersistentId} {DrawnLogFields()} elev={ElevationDeg:F2}");
                NoteStockCheck(at, target);
            }
            var body = targetBody != null ? targetBody.bodyName : "?";
            // A change of the target's body is logged as an SOI change, except the first one.
            if (body != _targetBody) {
                if (_targetBody != null)
                    Debug.Log($"{at} event=target-soi {_targetBody}->{body}");
                _targetBody = body;
            }
            bool occluded = occluder != null;
            // Occlusion is logged when it turns on or off, and while on when the occluder or its
            // source changes.
            if (occluded != _wasOccluded || (occluded && (occluder != _occluderName || source != _occluderSource))) {
                Debug.Log(occluded
                    ? $"{at} event=occluded-on by={occluder} occluderSource={source} elev={ElevationDeg:F2} target='{_known.SubjectName}' occlusionMs={_occlusionMs:F3}"
                    : $"{at} event=occluded-off was={_occluderName} occluderSource={_occluderSource} elev={ElevationDeg:F2} target='{_known.SubjectName}' occlusionMs={_occlusionMs:F3}");
                _wasOccluded = occluded;
                _occluderName = occluder;
                _occluderSource = source;
            }
        }

        string DrawnLogFields() =>
            $"situation={_drawn.Situation} loaded={(_drawn.Loaded != null)}";

        // Log-once check of the target position against stock's own for an unloaded vessel.
        void NoteStockCheck(string at, DVec3 target) {
            // Logged once, and only for an unloaded drawn subject with a stock position.
            if (_stockCheckLogged || _drawn.Loaded != null) return;
            var stock = _drawn.StockWorldPosition();
            if (!stock.HasValue) return;
            _stockCheckLogged = true;
            Debug.Log($"{at} event=target-position-check orbit={target} "
                + $"stock={stock.Value} err={(stock.Value - target).Magnitude:F1}m");
        }

        void LogTransitions(double ut, double d, DVec3 target, DVec3 fwd, DVec3 localUp, float now) {
            var at = $"{Tag} cam={_flightId} UT={F(ut)} d={d:F0}";
            // The split state stored here is what the next frame's PlanClips gets as its previous
            // split.
            if (_plan.Split != _wasSplit) {
                _wasSplit = _plan.Split;
                Debug.Log(_plan.Split
                    ? $"{at} event=split-on mid=[{_plan.MidNear:F0},{_plan.MidFar:F0}]"
                        + $" far=[{_plan.FarNear:F0},{_plan.FarFar:F0}]"
                    : $"{at} event=split-off far=[{_plan.FarNear:F0},{_plan.FarFar:F0}]");
            }
            // The far plane counts as extended when it passes the native far plane of the far
            // layer, or of the near layer with no far layer.
            bool extended = _hasFar ? _plan.FarFar > _farNativeFar : _plan.NearFar > _nearNativeFar;
            if (extended != _wasFarExtended) {
                _wasFarExtended = extended;
                Debug.Log($"{at} event={(extended ? "far-plane-extended" : "far-plane-native")} "
                    + (_hasFar ? $"far=[{_plan.FarNear:F0},{_plan.FarFar:F0}]" : $"nearFar={_plan.NearFar:F0}"));
            }
            // Floor and ceiling use a 0.01% tolerance so a filtered FOV that settles just short
            // still counts as reached.
            bool floorNow = _fov <= _fovMin * 1.0001;
            if (floorNow != _wasFovFloor) {
                _wasFovFloor = floorNow;
                Debug.Log($"{at} event={(floorNow ? "fov-floor-reached" : "fov-floor-left")} "
                    + $"fov={_fov:F4} craftRadius={KnownRadius:F1}");
            }
            bool ceilingNow = _fov >= _fovMax * 0.9999;
            if (ceilingNow != _wasFovCeiling) {
                _wasFovCeiling = ceilingNow;
                Debug.Log($"{at} event={(ceilingNow ? "fov-ceiling-reached" : "fov-ceiling-left")} fov={_fov:F3}");
            }
            var origin = FloatingOrigin.fetch;
            bool continuous = origin != null && origin.continuous;
            if (continuous != _wasContinuousOrigin) {
                _wasContinuousOrigin = continuous;
                Debug.Log($"{at} event={(continuous ? "origin-continuous-on" : "origin-continuous-off")}");
            }
            double frameVel = KrakensbaneFrameSpeed();
            bool kraken = frameVel > 0;
            if (kraken != _wasKrakensbane) {
                _wasKrakensbane = kraken;
                Debug.Log($"{at} event={(kraken ? "krakensbane-on" : "krakensbane-off")} "
                    + $"frameVel={frameVel:F1}");
            }
            var pqsController = _mount.Site.Body.pqsController;
            // 0 no PQS, 1 inactive, 2 active; an active state seen first is not logged.
            int pqs = pqsController == null ? 0 : pqsController.isActive ? 2 : 1;
            if (pqs != _pqsState) {
                if (_pqsState >= 0 || pqs != 2)
                    Debug.Log($"{at} event=station-pqs-"
                        + (pqs == 2 ? "active" : pqs == 1 ? "inactive" : "absent")
                        + " (inactive means the station's surroundings draw from scaled space only)");
                _pqsState = pqs;
            }

            // The origin-shift log window restarts every second here, whatever OnOriginShift has
            // counted.
            if (now - _originShiftWindowAt >= 1f) {
                _originShiftWindowAt = now;
                _originShiftLogsThisSecond = 0;
            }
            // The status line reports the window's counters and then zeroes them.
            if (now - _statusAt >= StatusLogSeconds) {
                _statusAt = now;
                double elev = CommandCameraMath.ElevationDeg(fwd, localUp);
                Debug.Log($"{at} event=status elev={elev:F2} fov={_fov:F4} "
                    + $"craftRadius={KnownRadius:F1} "
                    + (_shape.Known
                        ? $"shapeHalf={_shape.Half:F1} shapeCentreM={_shape.Centre.Magnitude:F1} viewOffsetM={_viewOffset.Magnitude:F1} "
                        : "shape=none ")
                    + $"handoverM={_handover.Offset.Magnitude:F2} split={_plan.Split} occluded={Occluded} "
                    + (_hasFar ? $"far=" + (_plan.FarRender
                        ? $"[{_plan.FarNear:F0},{_plan.FarFar:F0}]" : "skipped")
                    + $" mid=" + (_plan.MidActive
                        ? $"[{_plan.MidNear:F0},{_plan.MidFar:F0}]" : "off") + " " : "")
                    + (_subpixelActive && _subpixel != null
                        ? $"subpixelEnergy={_subpixel.LastEnergy:G3} subpixelCoverPx={_subpixel.LastCoverage:G3} subpixelPeak={_subpixel.LastPeak:G3} " : "")
                    + $"nearFar={_plan.NearFar:F0} originShifts={_originShifts} scaledSkewMaxPx={_scaledSkewMaxPx:F2} scaledSkewFrames={_scaledSkewFrames} "
                    + $"trueOffsetPx=" + (TrueOffsetPx.HasValue ? TrueOffsetPx.Value.ToString("F2", CultureInfo.InvariantCulture) : "none") + " "
                    + $"forecast={_forecastCount} forecastMs={_forecastMs:F2} "
                    + $"forecastSamples={_forecast.LastSamples} "
                    + $"occlusionMs={_occlusionMs:F3} maskBins={_occlusion.MaskBinsBuilt} maskFallbacks={_occlusion.MaskFallbacks} "
                    + (_vantageSource != null ? $"vantageSource={_vantageSource} " : "")
                    + $"stationFromOriginM={_stationFromOrigin:F0} "
                    + $"alt={TargetAltitude(target):F0} body={_targetBody}");
                // The counters and the worst skew belong to the window the line reports.
                _originShifts = 0;
                _scaledSkewMaxPx = 0;
                _scaledSkewFrames = 0;
            }
        }

        double TargetAltitude(DVec3 target) {
            // NaN when the target body is unknown; else the height above its radius.
            var body = FlightGlobals.GetBodyByName(_targetBody ?? "");
            return body != null ? (target - ToD(body.position)).Magnitude - body.Radius : double.NaN;
        }

        // Krakensbane's frame velocity; its getter can throw a NullReferenceException.
        static double KrakensbaneFrameSpeed() {
            try {
                Vector3d v = Krakensbane.GetFrameVelocity();
                return v.magnitude;
            } catch (NullReferenceException) {
                return 0;
            }
        }

        void OnOriginShift(Vector3d offset, Vector3d nonFrame) {
            // Every shift is counted; logging is skipped with a continuous origin, under 0.05 m,
            // or past the per-window cap.
            _originShifts++;
            var origin = FloatingOrigin.fetch;
            if (origin != null && origin.continuous) return;
            if (offset.magnitude < 0.05) return;     // noise; the counter holds the totals
            if (_originShiftLogsThisSecond >= MaxOriginShiftLogsPerSecond) return;
            _originShiftLogsThisSecond++;
            Debug.Log($"{Tag} cam={_flightId} UT={F(Planetarium.GetUniversalTime())} d={_lastDistance:F0} "
                + $"event=origin-shift offset={offset.magnitude:F1}");
        }

        public void Dispose() {
            // Unsubscribes the events the constructor added, disposes the marker, stripe, model
            // and subpixel pass, destroys the mid layer and the mount's anchor.
            GameEvents.onFloatingOriginShift.Remove(OnOriginShift);
            GameEvents.onVesselPersistentIdChanged.Remove(OnMerged);
            _marker?.Dispose();
            _marker = null;
            _utStripe?.Dispose();
            _utStripe = null;
            _standIn?.Dispose();
            _standIn = null;
            if (_midCam != null) UnityEngine.Object.Destroy(_midCam.gameObject);
            _midCam = null;
            _subpixel?.Dispose();
            _subpixel = null;
            _mount.DestroyAnchor();
            Debug.Log($"{Tag} cam={_flightId} rig down");
        }

        static string F(double ut) => ut.ToString("F2", CultureInfo.InvariantCulture);
        static DVec3 ToD(Vector3d v) => new DVec3(v.x, v.y, v.z);
        static DVec3 ToD(Vector3 v) => new DVec3((double)v.x, (double)v.y, (double)v.z);
        /// <summary>
        /// Converts to single precision for Unity transforms, so world positions lose precision at
        /// large distances.
        /// </summary>
        static Vector3 ToF(DVec3 v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);

        /// <summary>
        /// Shader property ids, looked up once.
        /// </summary>
        static readonly int CameraPosId = Shader.PropertyToID("_v4CameraPos");
        static readonly int CameraHeightId = Shader.PropertyToID("_fCameraHeight");
        static readonly int CameraHeight2Id = Shader.PropertyToID("_fCameraHeight2");
        static readonly int CamHeightUnderwaterId = Shader.PropertyToID("_fCamHeightUnderwater");
        static readonly int LightDotId = Shader.PropertyToID("_lightDot");
        static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        static readonly int FadeAltitudeId = Shader.PropertyToID("_FadeAltitude");

        // A change-detection key over the aim, subject and vantage.
        struct AimKey {
            CommandAim _aim;
            uint _subject, _vantage;
            /// <summary>
            /// Stores the new key on every call, so a second call with the same values reports no
            /// change.
            /// </summary>
            public bool Changed(CommandAim aim, uint subject, uint vantage) {
                bool changed = !CommandAim.SameAs(aim, _aim) || subject != _subject
                    || vantage != _vantage;
                _aim = aim; _subject = subject; _vantage = vantage;
                return changed;
            }
        }

        /// <summary>The known subject's track about a common frame, turned through the
        /// lens body's spin: Along reads the track along its path, else the subject's fix.</summary>
        struct KnownPath : IPastPath {
            public IFixSource Source;
            public KeplerBodyTree Tree;
            public int Frame;
            public bool Along;
            public BodySpin Spin;
            public double T;
            /// <summary>
            /// False when the fix is not positioned or the body's position about the frame can't be
            /// found; else the frame offset plus the spin-turned offset from the body.
            /// </summary>
            public bool TryAt(double ut, out DVec3 position) {
                position = default;
                CraftFix fix = Along ? Source.SubjectAlong(ut) : Source.Subject(ut);
                if (!fix.Positioned || fix.Body == null) return false;
                int body = fix.Body.flightGlobalsIndex;
                if (!PastInstant.TryAbout(ref Tree, body, Frame, ut, out DVec3 about))
                    return false;
                position = about + PastInstant.KnownTurned(in Spin,
                    body, fix.World - ToD(fix.Body.position),
                    fix.Live, ut, T);
                return true;
            }
        }

        /// <summary>
        /// Atmosphere shader inputs that AfgInputsFor computes and ApplyAfg writes.
        /// </summary>
        struct AfgInputs
        {
            public UnityEngine.Vector3 CameraPos;
            public float Height;
            public float Underwater;
            public float LightDot;
        }

        // What PlaceDrawn hands on to FinishDrawn.
        struct DrawnPlan
        {
            public double Distance;
            public bool Blocked, Lit;
            public bool StandIn;        // the scene holds no true-sized model of it
            public bool Model;          // the model is what stands there
            public DVec3 Toward;        // the view's unit vector to the true position
            /// <summary>
            /// Where the model is placed and its scale; the plan's distance and 1 unless proxied.
            /// </summary>
            public double PlanDistance;
            public double PlanScale;
        }

        /// <summary>
        /// The craft aim's measured shape: its centre relative to the subject's point
        /// and its enclosing half-size.
        /// </summary>
        struct Shape
        {
            public bool Known;
            public DVec3 Centre;
            public double Half;
        }
    }
}
