using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvovia.OpenGLAsyncReadback;
using Unity.Collections;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Kerbcast
{
    // The capture half of a camera: drawing a granted frame layer by layer, reading it back,
    // and writing it with its metadata into the ring once the readback lands.
    internal sealed partial class KerbcastCamera
    {
        /// <summary>Readbacks one camera may have in flight.</summary>
        private const int ReadbackSlots = 3;
        /// <summary>Frames a readback may take before it is given up.</summary>
        private const int ReadbackMaxFrames = 30;

        public CaptureCounters Counters { get; } = new CaptureCounters();

        private CapturePacing _pacing;
        private float _effectiveFps;
        private double _lastCaptureUt = double.NaN;
        private float _shedScale = 1f;
        // Set by CaptureReady, read by the Capture that follows it in the same frame.
        private bool _ready;
        private CaptureMiss _miss;

        private readonly AnchorProjector _projector;
        private readonly FrameRing _ring;
        private readonly InFlightReadbacks _inFlight = new InFlightReadbacks(ReadbackSlots);
        private readonly UniversalAsyncGPUReadbackRequest[] _requests = new UniversalAsyncGPUReadbackRequest[ReadbackSlots];
        // Per readback slot: the frame's metadata as it was when issued, and the session it was issued in.
        private readonly FrameMeta[] _metas = new FrameMeta[ReadbackSlots];
        private readonly byte[][] _metaBytes = new byte[ReadbackSlots][];
        private readonly uint[] _epochs = new uint[ReadbackSlots];
        private byte[] _pixels;
        private bool _shortWarned, _lateWarned;
        private Texture2D _probe;

        /// <summary>
        /// Whether a frame may be captured now: a viewer wants one, the pacing says it is due,
        /// the game's time has moved on since the last one, and a readback slot is free. May be
        /// asked twice in a frame; the miss is counted by Capture.
        /// </summary>
        public bool CaptureReady(float now, double ut, bool gameRunning, float primaryFps, float backgroundCeilingFps)
        {
            _ready = false;
            if (!Subscribed || _disposed) return false;
            _effectiveFps = _pacing.Effective(primaryFps, backgroundCeilingFps);
            if (!_pacing.Due(now, _effectiveFps)) _miss = CaptureMiss.NotDue;
            else if (CapturePacing.WaitForTick(ut, _lastCaptureUt, gameRunning, _pacing.Overdue(now, _effectiveFps), _effectiveFps))
                _miss = CaptureMiss.SameUt;
            else if (_inFlight.Full) _miss = CaptureMiss.ReadbackPending;
            else _ready = true;
            return _ready;
        }

        public void Capture(bool granted, float now, double ut, PhaseTimings timings)
        {
            if (!Subscribed || _disposed) return;
            if (!_ready)
            {
                Counters.Miss(_miss);
                return;
            }
            _ready = false;
            if (!granted)
            {
                Counters.Miss(CaptureMiss.NoPermit);
                return;
            }
            Counters.Grant();
            _pacing.MarkGranted(now, _effectiveFps);
            _lastCaptureUt = ut;
            RigFrame frame = Rig != null ? Rig.PrepareRender(this) : RigFrame.Render;
            if (frame == RigFrame.Render) frame = Picture.Prepare();
            // A skipped frame is granted but never published.
            if (frame == RigFrame.Skip) return;
            FrameMeta meta;
            if (frame == RigFrame.Blank)
            {
                Clear(Color.black);
                meta = _projector.BuildBlank(this);
            }
            else
            {
                RenderLayers(timings);
                meta = _projector.Build(this, RenderWidth, RenderHeight);
            }
            Vector3 lens = PositionWorld;
            meta.LiveLightTimeS = LiveLightTime.For(new Vector3d(lens.x, lens.y, lens.z), PictureCraft());
            Issue(meta, timings);
        }

        /// <summary>
        /// Galaxy, then scaled space (with the rig's hooks and the sky probe it asked for), then
        /// the local layers far to near, each into the one target.
        /// </summary>
        private void RenderLayers(PhaseTimings timings)
        {
            RenderBackdrop(timings);
            if (RigScaledProbe && Rig != null)
            {
                RigScaledProbe = false;
                Rig.OnScaledProbe(this, ReadCentre());
            }
            Picture.BeforeLocalLayers();
            try
            {
                long t = Stopwatch.GetTimestamp();
                if ((Layers & CameraLayers.Far) != 0 && FarLayer != null && !RigSkipFar)
                {
                    FarLayer.Render();
                    Record(timings, RenderPhase.Far, ref t);
                }
                Rig?.RenderBetweenFarAndNear(this);
                t = Stopwatch.GetTimestamp();
                if ((Layers & CameraLayers.Near) != 0 && NearLayer != null)
                {
                    NearLayer.Render();
                    Record(timings, RenderPhase.Near, ref t);
                }
            }
            finally
            {
                Picture.AfterLayers();
            }
            Rig?.AfterLayersRender(this);
        }

        private void RenderBackdrop(PhaseTimings timings)
        {
            long t = Stopwatch.GetTimestamp();
            if ((Layers & CameraLayers.Galaxy) != 0 && _galaxy != null)
            {
                Color? tint = (Rig as CommandCameraRig)?.GalaxyTint();
                // A sky that would draw only black is cleared instead.
                if (GalaxySky.CanClear(_galaxy, tint))
                {
                    Clear(_galaxy.backgroundColor);
                }
                else
                {
                    if (tint.HasValue) GalaxySky.PushTint(tint.Value);
                    try { _galaxy.Render(); }
                    finally { if (tint.HasValue) GalaxySky.PopTint(); }
                }
                Record(timings, RenderPhase.Galaxy, ref t);
            }
            else
            {
                Clear(Color.black);
            }
            if ((Layers & CameraLayers.Scaled) == 0 || ScaledLayer == null) return;
            Picture.BeforeScaledLayer();
            try
            {
                Rig?.BeforeScaledRender(this);
                var forced = Rig != null ? ForceFadedBodies() : null;
                try { ScaledLayer.Render(); }
                finally
                {
                    if (forced != null)
                        foreach (Renderer r in forced) if (r != null) r.enabled = false;
                    Rig?.AfterScaledRender(this);
                }
            }
            finally
            {
                Picture.AfterScaledLayer();
            }
            Record(timings, RenderPhase.Scaled, ref t);
        }

        /// <summary>
        /// The scaled bodies the game's fader turned off for its own camera are drawn for a rig's
        /// lens, far from it, except the one the rig leaves to the fader. Returns the ones turned on.
        /// </summary>
        private List<Renderer> ForceFadedBodies()
        {
            var forced = new List<Renderer>();
            var bodies = FlightGlobals.Bodies;
            if (bodies == null) return forced;
            foreach (CelestialBody b in bodies)
            {
                Renderer r = b != null && b.scaledBody != null ? b.scaledBody.GetComponent<Renderer>() : null;
                if (r == null || r.enabled || r == RigStockFaderRenderer) continue;
                r.enabled = true;
                forced.Add(r);
            }
            return forced;
        }

        /// <summary>The backdrop alone, drawn again, and the colour at its centre: the rig's sky probe.</summary>
        public Color RenderBackdropForProbe()
        {
            RenderBackdrop(null);
            return ReadCentre();
        }

        private Color ReadCentre()
        {
            if (_probe == null) _probe = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = _target;
            _probe.ReadPixels(new Rect(_target.width / 2, _target.height / 2, 1, 1), 0, 0);
            RenderTexture.active = was;
            return _probe.GetPixel(0, 0);
        }

        private void Clear(Color colour)
        {
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = _target;
            GL.Clear(true, true, colour);
            RenderTexture.active = was;
        }

        /// <summary>Turns the rows top first and asks for the frame back, keeping its size and metadata with it.</summary>
        private void Issue(FrameMeta meta, PhaseTimings timings)
        {
            long t = Stopwatch.GetTimestamp();
            CaptureOrientation.ApplyReadbackFlip(_target);
            Record(timings, RenderPhase.Blit, ref t);
            UniversalAsyncGPUReadbackRequest request = UniversalAsyncGPUReadbackRequest.Request(_target, 0);
            if (timings != null) Telemetry.ReadbackIssue.Record(Telemetry.Ms(Stopwatch.GetTimestamp() - t));
            int others = _inFlight.Count;
            _inFlight.SetCurrent(RenderWidth, RenderHeight);
            int slot = _inFlight.Issue(Time.frameCount);
            _requests[slot] = request;
            _epochs[slot] = CaptureEpoch.Game.Value;
            // The projector reuses its buffer, so the metadata is copied for the frame it describes.
            if (_metaBytes[slot] == null) _metaBytes[slot] = new byte[AnchorProjector.MetaSlotBytes];
            if (meta.Length > 0) Buffer.BlockCopy(meta.Json, 0, _metaBytes[slot], 0, meta.Length);
            meta.Json = _metaBytes[slot];
            _metas[slot] = meta;
            Counters.Publish(others);
            Record(timings, RenderPhase.Readback, ref t);
        }

        /// <summary>
        /// Writes every readback that has landed, oldest first, into the ring. One that failed, or
        /// was issued in an earlier session, is dropped; one that never lands is given up.
        /// </summary>
        public void LandReadbacks()
        {
            int frame = Time.frameCount;
            while (_inFlight.Count > 0)
            {
                int slot = _inFlight.Oldest;
                UniversalAsyncGPUReadbackRequest request = _requests[slot];
                if (!request.done)
                {
                    if (!_inFlight.OldestOverdue(frame, ReadbackMaxFrames)) return;
                    if (!_lateWarned)
                    {
                        _lateWarned = true;
                        Debug.LogWarning(Tag + " cam=" + FlightId + " a readback did not land in " + ReadbackMaxFrames + " frames; given up");
                    }
                    _inFlight.Land();
                    continue;
                }
                if (!request.hasError && _epochs[slot] == CaptureEpoch.Game.Value && !_disposed)
                    Write(slot, request);
                Counters.Land(frame - _inFlight.IssuedFrame(slot));
                _inFlight.Land();
            }
        }

        private void Write(int slot, UniversalAsyncGPUReadbackRequest request)
        {
            int w = _inFlight.Width(slot), h = _inFlight.Height(slot);
            int bytes = w * h * FrameRing.BytesPerPixel;
            NativeArray<byte> data = request.GetData<byte>();
            if (data.Length < bytes)
            {
                if (!_shortWarned)
                {
                    _shortWarned = true;
                    Debug.LogWarning(Tag + " cam=" + FlightId + " readback gave " + data.Length + " bytes for a "
                        + w + "x" + h + " frame; frame dropped");
                }
                return;
            }
            long t = Stopwatch.GetTimestamp();
            if (_pixels == null || _pixels.Length < bytes) _pixels = new byte[bytes];
            NativeArray<byte>.Copy(data, 0, _pixels, 0, bytes);
            FrameMeta meta = _metas[slot];
            _ring.Write(_pixels, w, h, meta.FovDeg, meta.LiveLightTimeS, meta.Json, meta.Length);
            if (KerbcastSettings.EnableTelemetry) Telemetry.FrameCopy.Record(Telemetry.Ms(Stopwatch.GetTimestamp() - t));
        }

        private static void Record(PhaseTimings timings, RenderPhase phase, ref long start)
        {
            long now = Stopwatch.GetTimestamp();
            timings?.Record(phase, Telemetry.Ms(now - start));
            start = now;
        }
    }
}
