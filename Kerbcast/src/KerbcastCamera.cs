using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// One served camera. Its layer cameras are copies of the game's own (galaxy, scaled space,
    /// far and near), drawn by hand into one render texture through the camera's PicturePass and,
    /// for a command feed, its rig. Each granted frame is read back and written with its metadata
    /// into the camera's ring, beside its manifest, for the sidecar; the viewer's controls come
    /// from the camera's control file. The capture half is in KerbcastCamera.Capture.cs.
    /// </summary>
    internal sealed partial class KerbcastCamera : ICamera
    {
        private const string Tag = "[Kerbcast]";

        private readonly string _ringDir;
        private readonly int _ringSlots;
        private readonly CameraLayers _layers;
        private readonly AtmoFxLayers _atmoFx;
        private readonly string _role;
        private readonly string _extraManifest;

        private Camera _galaxy;
        private RenderTexture _target;
        /// <summary>The near layer's rotation at rest (no pan), in its parent's frame.</summary>
        private Quaternion _restLocal = Quaternion.identity;
        /// <summary>Whether a yaw joint turns the camera (it hangs below it), or the camera turns itself.</summary>
        private bool _yawByJoint;
        private readonly int _startWidth, _startHeight;
        private bool _disposed;

        // The viewer's controls as last applied, and the sequence of each command last applied.
        private ControlSnapshot _control;
        private bool _controlRead;
        private uint _panSeq, _fovSeq, _trackSeq;

        private float _fov, _fovTarget;
        private float _panYawTarget, _panPitchTarget;
        private float _lastUpdate = -1f;

        // Tracking: the mode, the sequence reported for it, the last aim point held, and the
        // distance and field of view the subject's size is kept at.
        private int _trackMode;
        private uint _trackReportSeq;
        private Vector3? _held;
        private float _trackRefDistance, _trackRefFov;

        /// <param name="width">Largest frame width: the operator's size, and the ring's.</param>
        /// <param name="renderWidth">The size rendered until the viewer asks for another.</param>
        /// <param name="skyRen">Taken for the callers' sake: this code names no sky renderer to hand it to.</param>
        /// <param name="cameraRole">The manifest's "role": part, kerbal or command.</param>
        /// <param name="extraManifestFields">JSON members, without braces, the provider adds to the manifest; may be null.</param>
        public KerbcastCamera(ICameraMountSource mount, uint flightId, string ringDir, int ringSlots,
            int width, int height, int renderWidth, int renderHeight, CameraLayers layers, bool skyRen,
            AtmoFxLayers atmoFx, string cameraRole, string extraManifestFields)
        {
            Mount = mount;
            FlightId = flightId;
            _ringDir = ringDir;
            _ringSlots = ringSlots;
            MaxWidth = width;
            MaxHeight = height;
            RenderWidth = Math.Min(renderWidth, width);
            RenderHeight = Math.Min(renderHeight, height);
            _startWidth = RenderWidth;
            _startHeight = RenderHeight;
            _layers = layers;
            _atmoFx = atmoFx;
            _role = cameraRole;
            _extraManifest = extraManifestFields;
            _fov = _fovTarget = mount.Zoom != null ? mount.Zoom.Fov : mount.DefaultFieldOfView;
            if (mount.Pan != null)
            {
                _panYawTarget = mount.Pan.Yaw;
                _panPitchTarget = mount.Pan.Pitch;
            }
            try
            {
                _target = NewTarget(RenderWidth, RenderHeight);
                BuildLayers();
                Picture = new PicturePass(PictureCraft, () => PositionWorld, () => NearLayer, () => _target,
                    NativeFar, ReachFar, () => ScaledLayer);
                _projector = new AnchorProjector(flightId);
                _ring = new FrameRing(SidecarFiles.RingPath(ringDir, flightId), ringSlots, width, height, AnchorProjector.MetaSlotBytes);
                WriteManifest(false);
            }
            catch
            {
                ReleaseObjects();
                _ring?.Dispose();
                throw;
            }
            Debug.Log(Tag + " cam=" + flightId + " " + cameraRole + " camera '" + CameraName + "' up: "
                + RenderWidth + "x" + RenderHeight + " (up to " + width + "x" + height + ") layers=" + layers
                + " near=" + (NearLayer != null) + " far=" + (FarLayer != null) + " scaled=" + (ScaledLayer != null)
                + " galaxy=" + (_galaxy != null));
        }

        public uint FlightId { get; }
        public ICameraMountSource Mount { get; }
        /// <summary>A command feed's rig; null for a part or kerbal camera.</summary>
        public ICameraRig Rig { get; set; }
        public PicturePass Picture { get; }

        public Camera NearLayer { get; private set; }
        public Camera FarLayer { get; private set; }
        public Camera ScaledLayer { get; private set; }

        public int MaxWidth { get; }
        public int MaxHeight { get; }
        public int RenderWidth { get; private set; }
        public int RenderHeight { get; private set; }

        /// <summary>The layers drawn: the camera's own, less those the viewer turned off.</summary>
        public CameraLayers Layers
            => _control.HasLayers ? _layers & (CameraLayers)_control.LayersMask : _layers;

        public bool IsAlive => !_disposed && Mount.IsAlive;
        public bool Subscribed => _control.Subscribed;

        public Vessel Vessel => Mount.Vessel;
        public string CameraName => Mount.CameraName;
        public string PartName => Mount.PartName;
        public string PartTitle => Mount.PartTitle;
        public bool OwnsPart(Part part) => Mount.OwnsPart(part);

        public bool SupportsZoom => Mount.Zoom != null;
        public bool SupportsPan => Mount.Pan != null;

        public float Fov => _fov;
        public float FovMin => Rig is CommandCameraRig r ? r.FovFloor
            : Mount.Zoom != null ? Mount.Zoom.FovMin : Mount.DefaultFieldOfView;
        public float FovMax => Rig is CommandCameraRig r ? (float)r.FovMax
            : Mount.Zoom != null ? Mount.Zoom.FovMax : Mount.DefaultFieldOfView;

        public float PanYaw => Mount.Pan != null ? Mount.Pan.Yaw : 0f;
        public float PanPitch => Mount.Pan != null ? Mount.Pan.Pitch : 0f;
        public float PanYawMin => Mount.Pan != null ? Mount.Pan.YawMin : 0f;
        public float PanYawMax => Mount.Pan != null ? Mount.Pan.YawMax : 0f;
        public float PanPitchMin => Mount.Pan != null ? Mount.Pan.PitchMin : 0f;
        public float PanPitchMax => Mount.Pan != null ? Mount.Pan.PitchMax : 0f;

        public Vector3 PositionWorld => NearLayer != null ? NearLayer.transform.position : MountPoint().position;
        public Vector3 BoresightWorld => (NearLayer != null ? NearLayer.transform.rotation : RestRotation() * PanTurn()) * Vector3.forward;

        // ---- the rig's hooks into a frame

        /// <summary>Set by the rig for one frame: after the scaled layer, the sky probe runs (Rig.OnScaledProbe).</summary>
        public bool RigScaledProbe { get; set; }
        /// <summary>Set by the rig: the far layer sits this frame out.</summary>
        public bool RigSkipFar { get; set; }
        /// <summary>
        /// Set by the rig: the scaled body left to the game's own fader, because its terrain is
        /// drawn locally. Every other scaled body the fader turned off is drawn by this camera.
        /// </summary>
        public Renderer RigStockFaderRenderer { get; set; }

        /// <summary>The rig's field of view, for every layer.</summary>
        public void SetRigFov(float fov)
        {
            _fov = _fovTarget = fov;
            ApplyFov();
        }

        // ---- part camera controls (the API and the viewer)

        /// <summary>Zooms toward fov, held to the camera's limits.</summary>
        public void SetFov(float fov)
        {
            _fovTarget = Mathf.Clamp(fov, FovMin, FovMax);
        }

        /// <summary>Pans toward yaw and pitch, held to the mount's travel. A camera that cannot pan ignores it.</summary>
        public void SetPanTarget(float yaw, float pitch)
        {
            IPanCapability pan = Mount.Pan;
            if (pan == null) return;
            _panYawTarget = Mathf.Clamp(yaw, pan.YawMin, pan.YawMax);
            _panPitchTarget = Mathf.Clamp(pitch, pan.PitchMin, pan.PitchMax);
        }

        /// <summary>Pans so the camera looks at a world point.</summary>
        public void AimAt(Vector3 world)
        {
            if (Mount.Pan == null) return;
            Vector3 local = Quaternion.Inverse(RestRotation()) * (world - PositionWorld);
            float yaw, pitch;
            PanAim.YawPitch(new Vec3(local.x, local.y, local.z), out yaw, out pitch);
            SetPanTarget(yaw, pitch);
        }

        /// <summary>A track mode set through the API; its report sequence moves on.</summary>
        public void RequestTrackMode(int mode)
        {
            SetTrackMode(mode);
            _trackReportSeq = TrackAim.ReportSeqAfterKosSet(_trackReportSeq);
            WriteManifest(false);
        }

        public int GetTrackMode() => _trackMode;

        private void SetTrackMode(int mode)
        {
            _trackMode = mode;
            _held = null;
            _trackRefDistance = 0f;
        }

        /// <summary>The game's cameras of a name (the ones a layer is copied from).</summary>
        public static List<Camera> FindKspCamerasByName(string name)
        {
            var found = new List<Camera>();
            foreach (Camera c in Camera.allCameras)
                if (c != null && c.name == name) found.Add(c);
            return found;
        }

        // ---- each frame

        public void Update(float now)
        {
            float dt = _lastUpdate < 0f ? 0f : now - _lastUpdate;
            _lastUpdate = now;
            ReadControl();
            if (Rig == null) Steer(dt);
            LandReadbacks();
            if (Subscribed) Counters.Frame(now);
            string report = Counters.TakeReport(now, FlightId);
            if (report != null && KerbcastSettings.EnableTelemetry) Debug.Log(report);
        }

        /// <summary>Scales the render size by the shed scale, within the viewer's own level.</summary>
        public void SetShedScale(float scale)
        {
            if (scale == _shedScale) return;
            _shedScale = scale;
            Resize();
        }

        private void ReadControl()
        {
            string path = SidecarFiles.ControlPath(_ringDir, FlightId);
            ControlSnapshot c;
            if (!SidecarFiles.TryReadControl(path, out c))
            {
                // No file means no viewer; a torn read keeps the last controls.
                if (_controlRead && !File.Exists(path))
                {
                    _control = default(ControlSnapshot);
                    _controlRead = false;
                    Resize();
                }
                return;
            }
            if (_controlRead && c.Seq == _control.Seq) return;
            _control = c;
            _controlRead = true;
            if (TrackAim.ShouldApplyDown(c.FovSeq, _fovSeq))
            {
                _fovSeq = c.FovSeq;
                if (c.Fov.HasValue) SetFov(c.Fov.Value);
            }
            if (TrackAim.ShouldApplyDown(c.PanSeq, _panSeq))
            {
                _panSeq = c.PanSeq;
                if (c.PanYaw.HasValue || c.PanPitch.HasValue)
                    SetPanTarget(c.PanYaw ?? _panYawTarget, c.PanPitch ?? _panPitchTarget);
            }
            if (TrackAim.ShouldApplyDown(c.TrackSeq, _trackSeq))
            {
                _trackSeq = c.TrackSeq;
                if (c.TrackMode.HasValue) SetTrackMode((int)c.TrackMode.Value);
                _trackReportSeq = TrackAim.ReportSeqAfterDownApply(_trackReportSeq);
                WriteManifest(false);
            }
            _pacing.RequestedFps = c.CaptureFps;
            Resize();
        }

        /// <summary>
        /// Pan, zoom and tracking move a step: the viewer's rates (fractions of the mount's rate,
        /// -1 to 1) move the targets, tracking re-aims, and the mount slews toward the targets.
        /// </summary>
        private void Steer(float dt)
        {
            IPanCapability pan = Mount.Pan;
            if (pan != null)
            {
                if (_control.PanYawRate.HasValue || _control.PanPitchRate.HasValue)
                    SetPanTarget(_panYawTarget + Rate(_control.PanYawRate) * pan.PanRateDegPerSec * dt,
                        _panPitchTarget + Rate(_control.PanPitchRate) * pan.PanRateDegPerSec * dt);
                Track();
                float step = pan.SlewDegPerSec * dt;
                pan.Steer(Mathf.MoveTowards(pan.Yaw, _panYawTarget, step), Mathf.MoveTowards(pan.Pitch, _panPitchTarget, step));
                if (NearLayer != null)
                    NearLayer.transform.localRotation = _restLocal
                        * Quaternion.Euler(-pan.Pitch, _yawByJoint ? 0f : pan.Yaw, 0f);
            }
            IZoomCapability zoom = Mount.Zoom;
            if (zoom != null)
            {
                ZoomCapability rates = ZoomCapability.Default;
                if (_control.ZoomRate.HasValue)
                    SetFov(_fovTarget + Rate(_control.ZoomRate) * rates.ZoomRateDegPerSec * dt);
                _fov = Mathf.MoveTowards(_fov, _fovTarget, rates.FovSlewDegPerSec * dt);
                zoom.SetFov(_fov);
            }
            else
            {
                _fov = _fovTarget;
            }
            ApplyFov();
        }

        private static float Rate(float? rate) => rate.HasValue ? Mathf.Clamp(rate.Value, -1f, 1f) : 0f;

        /// <summary>Aims at the track mode's subject, or holds the last aim, and zooms to keep its size.</summary>
        private void Track()
        {
            Vector3? subject = null;
            if (_trackMode == TrackAim.ModeActiveVessel)
            {
                Vessel v = FlightGlobals.ActiveVessel;
                if (v != null) subject = v.CoM;
            }
            else if (_trackMode == TrackAim.ModeTarget)
            {
                ITargetable t = FlightGlobals.fetch != null ? FlightGlobals.fetch.VesselTarget : null;
                Transform tt = t != null ? t.GetTransform() : null;
                if (tt != null) subject = tt.position;
            }
            switch (TrackAim.Decide(_trackMode, SupportsPan, SupportsZoom, subject.HasValue, _held.HasValue))
            {
                case TrackAim.TrackAction.Aim:
                    _held = subject;
                    break;
                case TrackAim.TrackAction.HoldLast:
                    break;
                default:
                    return;
            }
            AimAt(_held.Value);
            float distance = (_held.Value - PositionWorld).magnitude;
            if (_trackRefDistance <= 0f)
            {
                _trackRefDistance = distance;
                _trackRefFov = _fovTarget;
            }
            SetFov(TrackAim.FovForDistance(distance, FovMin, FovMax, _trackRefDistance, _trackRefFov));
        }

        private void ApplyFov()
        {
            if (NearLayer != null) NearLayer.fieldOfView = _fov;
            if (FarLayer != null) FarLayer.fieldOfView = _fov;
            if (ScaledLayer != null) ScaledLayer.fieldOfView = _fov;
            if (_galaxy != null) _galaxy.fieldOfView = _fov;
        }

        // ---- layers

        /// <summary>The transform the near layer hangs from.</summary>
        private Transform MountPoint()
        {
            IPanCapability pan = Mount.Pan;
            if (pan != null && pan.YawJoint != null && pan.CameraMountLocal.HasValue) return pan.YawJoint;
            Transform named = string.IsNullOrEmpty(Mount.CameraTransformName) ? null : Mount.FindModelTransform(Mount.CameraTransformName);
            return named != null ? named : Mount.PartTransform;
        }

        /// <summary>The pan's turn from the rest rotation: yaw about the rest up, then pitch.</summary>
        private Quaternion PanTurn()
        {
            IPanCapability pan = Mount.Pan;
            return pan != null ? Quaternion.Euler(-pan.Pitch, pan.Yaw, 0f) : Quaternion.identity;
        }

        /// <summary>The world rotation the camera has at yaw 0, pitch 0.</summary>
        private Quaternion RestRotation()
        {
            IPanCapability pan = Mount.Pan;
            Transform point = MountPoint();
            Quaternion parent = point.rotation;
            // A yaw joint turns the camera with it, so its turn is taken back out.
            if (_yawByJoint)
            {
                Transform joint = pan.YawJoint;
                parent = (joint.parent != null ? joint.parent.rotation : Quaternion.identity)
                    * pan.YawJointRestRot * Quaternion.Inverse(joint.rotation) * point.rotation;
            }
            return parent * _restLocal;
        }

        private void BuildLayers()
        {
            Transform point = MountPoint();
            IPanCapability pan = Mount.Pan;
            Transform joint = pan != null ? pan.YawJoint : null;
            _yawByJoint = joint != null && (point == joint || point.IsChildOf(joint));
            // On a yaw joint with a mount offset the camera sits at that offset; anywhere else at
            // the mount's camera position.
            Vector3 local = joint != null && point == joint && pan.CameraMountLocal.HasValue ? pan.CameraMountLocal.Value : Mount.CameraPosition;
            _restLocal = Quaternion.LookRotation(Mount.CameraForward, Mount.CameraUp);

            if ((_layers & CameraLayers.Near) != 0)
            {
                NearLayer = Layer("Camera 00", "near", point);
                if (NearLayer != null)
                {
                    NearLayer.transform.localPosition = local;
                    NearLayer.transform.localRotation = _restLocal;
                    NearLayer.nearClipPlane = Mount.NearClip;
                    // Effects are drawn on their own layer, seen by a camera that asks for them.
                    if (_atmoFx == AtmoFxLayers.None) NearLayer.cullingMask &= ~AtmoFxConstants.LayerMask;
                    else NearLayer.cullingMask |= AtmoFxConstants.LayerMask;
                    NearLayer.gameObject.AddComponent<CanvasHack>();
                }
            }
            if ((_layers & CameraLayers.Far) != 0)
                FarLayer = Layer("Camera 01", "far", NearLayer != null ? NearLayer.transform : point);
            if ((_layers & CameraLayers.Scaled) != 0)
                ScaledLayer = Layer("Camera ScaledSpace", "scaled", null);
            if ((_layers & CameraLayers.Galaxy) != 0)
                _galaxy = Layer("GalaxyCamera", "galaxy", null);

            // The scaled and galaxy layers take the near layer's pose as they render: the scaled
            // one at the near layer's place in scaled space, the galaxy one turned only.
            if (NearLayer != null)
            {
                if (ScaledLayer != null) Follow(ScaledLayer, true);
                if (_galaxy != null) Follow(_galaxy, false);
            }
            ApplyFov();
        }

        private void Follow(Camera layer, bool scaledSpace)
        {
            LayerCamRotator rotator = layer.gameObject.AddComponent<LayerCamRotator>();
            rotator.NearCamera = NearLayer;
            rotator.UseScaledSpace = scaledSpace;
        }

        /// <summary>A hand-drawn copy of the game's camera of that name; null when the game has none.</summary>
        private Camera Layer(string source, string layer, Transform parent)
        {
            List<Camera> found = FindKspCamerasByName(source);
            if (found.Count == 0) return null;
            var go = new GameObject("Kerbcast_" + FlightId + "_" + layer);
            Camera cam = go.AddComponent<Camera>();
            cam.CopyFrom(found[0]);
            // Built while the main screen is throttled: the game camera's own rect and mask, not the sliver.
            if (KerbcastCore.Instance != null && KerbcastCore.Instance.Throttle.TryGetOriginal(found[0], out Rect rect, out int mask))
            {
                cam.rect = rect;
                cam.cullingMask = mask;
            }
            cam.enabled = false;
            cam.targetTexture = _target;
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
            }
            return cam;
        }

        private RenderTexture NewTarget(int width, int height)
        {
            var rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "Kerbcast_" + FlightId,
                filterMode = (FilterMode)Mount.FilterMode
            };
            rt.Create();
            return rt;
        }

        /// <summary>The render size: the viewer's size, or the starting one, scaled by the shed and the viewer's level.</summary>
        private void Resize()
        {
            int opW = _control.Width.HasValue ? Math.Min((int)_control.Width.Value, MaxWidth) : _startWidth;
            int opH = _control.Height.HasValue ? Math.Min((int)_control.Height.Value, MaxHeight) : _startHeight;
            float shed = _control.SizeHeld ? 1f : _shedScale;
            var size = QualityClamp.ScaleSize(opW, opH, QualityClamp.EffectiveScale(shed, (int)(_control.ViewerLevel ?? 0)));
            int w = Math.Min(size.width, MaxWidth), h = Math.Min(size.height, MaxHeight);
            if (w == RenderWidth && h == RenderHeight) return;
            RenderTexture old = _target;
            _target = NewTarget(w, h);
            RenderWidth = w;
            RenderHeight = h;
            foreach (Camera c in LayerCameras())
                c.targetTexture = _target;
            // A readback in flight keeps its own size (InFlightReadbacks), so the old texture may go.
            old.Release();
            UnityEngine.Object.Destroy(old);
        }

        private IEnumerable<Camera> LayerCameras()
        {
            if (_galaxy != null) yield return _galaxy;
            if (ScaledLayer != null) yield return ScaledLayer;
            if (FarLayer != null) yield return FarLayer;
            if (NearLayer != null) yield return NearLayer;
        }

        // The craft the lens rides: a rig names its own, a part or kerbal camera rides its vessel.
        private Vessel PictureCraft() => Rig != null ? Rig.LensCraft : Mount.Vessel;

        // The stock far distance of the local layers, and how far this camera draws now; a rig
        // knows both.
        private double NativeFar() => Rig is CommandCameraRig r ? r.LocalFarNativeM : LocalFar();

        private double ReachFar() => Rig is CommandCameraRig r ? Math.Max(r.LocalFarNativeM, r.MidFarNowM) : LocalFar();

        private double LocalFar() => Math.Max(NearLayer != null ? NearLayer.farClipPlane : 0f, FarLayer != null ? FarLayer.farClipPlane : 0f);

        // ---- files

        /// <summary>
        /// The camera's manifest, beside its ring: its own fields, then the provider's. A tombstone
        /// is the same manifest marked as such.
        /// </summary>
        internal void WriteManifest(bool tombstone)
        {
            var inv = CultureInfo.InvariantCulture;
            Vessel vessel = Rig != null ? null : Mount.Vessel;
            var sb = new StringBuilder(512);
            sb.Append("{\n")
              .Append("  \"flight_id\": ").Append(FlightId.ToString(inv)).Append(",\n")
              .Append("  \"role\": \"").Append(CommandCameraProvider.Esc(_role)).Append("\",\n")
              .Append("  \"name\": \"").Append(CommandCameraProvider.Esc(CameraName)).Append("\",\n")
              .Append("  \"part_name\": \"").Append(CommandCameraProvider.Esc(PartName)).Append("\",\n")
              .Append("  \"part_title\": \"").Append(CommandCameraProvider.Esc(PartTitle)).Append("\",\n")
              .Append("  \"vessel_name\": \"").Append(CommandCameraProvider.Esc(Mount.VesselDisplayName)).Append("\",\n")
              .Append("  \"vessel_persistent_id\": ").Append((vessel != null ? vessel.persistentId : 0u).ToString(inv)).Append(",\n")
              .Append("  \"width\": ").Append(MaxWidth.ToString(inv)).Append(",\n")
              .Append("  \"height\": ").Append(MaxHeight.ToString(inv)).Append(",\n")
              .Append("  \"ring_slots\": ").Append(_ringSlots.ToString(inv)).Append(",\n")
              .Append("  \"supports_zoom\": ").Append(SupportsZoom ? "true" : "false").Append(",\n")
              .Append("  \"supports_pan\": ").Append(SupportsPan ? "true" : "false").Append(",\n")
              .Append("  \"fov_min\": ").Append(FovMin.ToString("R", inv)).Append(",\n")
              .Append("  \"fov_max\": ").Append(FovMax.ToString("R", inv)).Append(",\n")
              .Append("  \"track_mode\": ").Append(_trackMode.ToString(inv)).Append(",\n")
              .Append("  \"track_seq\": ").Append(_trackReportSeq.ToString(inv));
            if (tombstone) sb.Append(",\n  \"tombstone\": true");
            if (!string.IsNullOrEmpty(_extraManifest)) sb.Append(",\n").Append(_extraManifest);
            sb.Append("\n}\n");
            SidecarFiles.WriteWhole(SidecarFiles.InfoPath(_ringDir, FlightId), sb.ToString());
        }

        public void Dispose() => Dispose(CameraDisposal.Normal);

        /// <summary>
        /// Takes the camera down. Its ring goes; its control file and manifest go too, or, for a
        /// camera destroyed while the scene runs, stay, the manifest as a tombstone.
        /// </summary>
        public void Dispose(CameraDisposal disposal)
        {
            if (_disposed) return;
            _disposed = true;
            ReleaseObjects();
            Picture?.Dispose();
            Rig?.Dispose();
            _ring?.Dispose();
            TryDelete(SidecarFiles.RingPath(_ringDir, FlightId));
            try
            {
                // A tombstone keeps the control file beside it, so a camera built again under the
                // same id keeps its viewers; the sweep at the next start removes both.
                if (disposal == CameraDisposal.Destroyed) WriteManifest(true);
                else
                {
                    TryDelete(SidecarFiles.ControlPath(_ringDir, FlightId));
                    TryDelete(SidecarFiles.InfoPath(_ringDir, FlightId));
                }
            }
            catch (IOException e)
            {
                Debug.LogWarning(Tag + " cam=" + FlightId + " manifest not written at teardown: " + e.Message);
            }
            Debug.Log(Tag + " cam=" + FlightId + " down (" + disposal + ")");
        }

        private void ReleaseObjects()
        {
            foreach (Camera c in LayerCameras())
                UnityEngine.Object.Destroy(c.gameObject);
            NearLayer = FarLayer = ScaledLayer = _galaxy = null;
            if (_target != null)
            {
                _target.Release();
                UnityEngine.Object.Destroy(_target);
                _target = null;
            }
            if (_probe != null) UnityEngine.Object.Destroy(_probe);
            _probe = null;
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
