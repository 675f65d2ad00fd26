using System;
using UnityEngine;
using UnityEngine.Rendering;
using Renvovia.OpenGLAsyncReadback;

namespace Kerbcast
{
    /// <summary>
    /// A narrow copy of the high-resolution camera that renders a small window around the frame
    /// centre, supersampled and multisampled, reads it back asynchronously and either blends it
    /// additively into a target texture or only measures its light.
    /// </summary>
    internal sealed class CommandCameraSubpixel : IDisposable
    {
        private const string Tag = "[Kerbcast][CMDCAM]";

        /// <summary>Video pixels wide and high of the drawn window.</summary>
        internal const int WindowPx = 16;
        private const int Supersample = 4;   // 4x4 subsamples per video pixel
        private const int Msaa = 8;          // antiAliasing of the MSAA target
        /// <summary>
        /// 64x64. Every readback is this size whatever window was asked for; a wider window changes
        /// the FOV, not the texture.
        /// </summary>
        private const int RtSize = WindowPx * Supersample;

        /// <summary>The widest window Render accepts; wider requests are clamped.</summary>
        internal const int MaxWindowPx = 64;

        private readonly Camera _cam;
        private readonly RenderTexture _rt;
        private readonly RenderTexture _resolve;
        private readonly Material _add;
        private readonly Color[] _px = new Color[WindowPx * WindowPx];

        private bool _has;
        private UniversalAsyncGPUReadbackRequest _req;
        private bool _inFlight;
        private int _reqWindow = WindowPx;
        private int _drainedWindow = WindowPx;
        private readonly uint _flightId;
        private bool _sizeWarned;
        private bool _discardPending;
        private bool _disposed;

        /// <summary>The window camera itself. Exposed so the target-model render hook can attach to it.</summary>
        internal Camera Camera { get { return _cam; } }

        /// <summary>A drained readback is available.</summary>
        internal bool HasLight { get { return _has; } }

        /// <summary>Summed RGB over the window, last drained.</summary>
        internal float LastEnergy { get; private set; }

        /// <summary>Video pixels' worth of subsamples carrying any content, last drained.</summary>
        internal float LastCoverage { get; private set; }

        /// <summary>Brightest channel value in the window, last drained.</summary>
        internal float LastPeak { get; private set; }

        /// <summary>Summed light per channel over the window, last drained.</summary>
        internal Color LastLight { get; private set; }

        /// <summary>
        /// Constructed only through Create, after the readback path and the shader are confirmed.
        /// </summary>
        private CommandCameraSubpixel(Camera source, uint flightId, Material add)
        {
            // Parented like the source with the source's local pose.
            GameObject go = new GameObject("Kerbcast_" + flightId + "_Subpixel");
            _cam = go.AddComponent<Camera>();
            _cam.CopyFrom(source);
            _cam.name = go.name;     // CopyFrom copied the high-resolution camera's name along with everything else
            go.transform.parent = source.transform.parent;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            _cam.enabled = false;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // A transparent black background leaves empty subsamples at zero, below the coverage
            // threshold and skipped by Composite.
            _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _cam.allowMSAA = true;
            _cam.aspect = 1f;

            go.AddComponent<CanvasHack>();

            _rt = new RenderTexture(RtSize, RtSize, 24, RenderTextureFormat.ARGBHalf);
            _rt.antiAliasing = Msaa;
            _rt.name = go.name + "_MSAA";
            _rt.Create();
            // ARGBFloat holds four floats per pixel, the layout GetData<Color> reads back.
            _resolve = new RenderTexture(RtSize, RtSize, 0, RenderTextureFormat.ARGBFloat);
            _resolve.name = go.name + "_Resolve";
            _resolve.Create();
            _cam.targetTexture = _rt;

            _add = add;
            _flightId = flightId;
        }

        /// <summary>Null when the window cannot run (no readback path, or the
        /// colour shader is missing).</summary>
        public static CommandCameraSubpixel Create(Camera source, uint flightId)
        {
            if (source == null) return null;
            if (!ReadbackGate.EnsureReady())
            {
                Debug.LogWarning(Tag + " cam=" + flightId + " sub-pixel model off: no GPU readback path");
                return null;
            }

            // Additive colour: ZTest Always, ZWrite Off, Cull Off.
            Shader s = Shader.Find("Hidden/Internal-Colored");
            if (s == null)
            {
                Debug.LogWarning(Tag + " cam=" + flightId + " sub-pixel model off: Hidden/Internal-Colored not found");
                return null;
            }
            Material add = new Material(s);
            // Not saved with the scene and not shown in the hierarchy; Dispose destroys it.
            add.hideFlags = HideFlags.HideAndDontSave;
            add.SetInt("_SrcBlend", (int)BlendMode.One);
            add.SetInt("_DstBlend", (int)BlendMode.One);
            add.SetInt("_Cull", (int)CullMode.Off);
            add.SetInt("_ZWrite", 0);
            add.SetInt("_ZTest", (int)CompareFunction.Always);

            CommandCameraSubpixel cam = new CommandCameraSubpixel(source, flightId, add);
            Debug.Log(Tag + " cam=" + flightId + " sub-pixel model ready: window=" + WindowPx + "px "
                      + "supersample=" + Supersample + "x msaa=" + Msaa + "x "
                      + "source='" + source.name + "' mask=0x" + source.cullingMask.ToString("X8") + " "
                      + "readback=" + (SystemInfo.supportsAsyncGPUReadback ? "unity" : "native"));
            return cam;
        }

        /// <summary>Drop the drained window and its measures until the next readback.</summary>
        public void Reset()
        {
            _has = false;
            LastEnergy = 0f;
            LastCoverage = 0f;
            LastPeak = 0f;
            LastLight = Color.clear;
            // A readback in flight still holds the pre-reset scene; don't let it overwrite the hold.
            _discardPending = _inFlight;
        }

        /// <summary>Render the narrow camera at the given pose, drain a finished readback and
        /// start a new one if none is in flight.</summary>
        /// <param name="pose">World pose to mirror.</param>
        /// <param name="frameFovDeg">Vertical FOV of the surrounding frame.</param>
        /// <param name="frameHeight">Pixel height of the surrounding frame.</param>
        /// <param name="near">Near clip, shared with the high-resolution camera.</param>
        /// <param name="far">Far clip, shared with the high-resolution camera.</param>
        /// <param name="windowPx">Window size in frame pixels, clamped to WindowPx..MaxWindowPx.</param>
        public void Render(Transform pose, float frameFovDeg, int frameHeight, float near, float far,
                           int windowPx = WindowPx)
        {
            if (_disposed || pose == null || frameHeight <= 0) return;
            // A size below WindowPx is raised to it and one above MaxWindowPx is lowered, so 100
            // becomes 64.
            windowPx = Math.Max(WindowPx, Math.Min(MaxWindowPx, windowPx));
            _cam.transform.SetPositionAndRotation(pose.position, pose.rotation);

            // The window covers windowPx of the frame's frameHeight pixels.
            double half = Math.Tan(frameFovDeg * 0.5 * Math.PI / 180.0) * windowPx / frameHeight;
            _cam.fieldOfView = (float)(2.0 * Math.Atan(half) * 180.0 / Math.PI);
            _cam.aspect = 1f;
            _cam.nearClipPlane = Mathf.Max(0.01f, near);
            // Keeps the far plane strictly beyond the near plane even when far is at or below
            // near.
            _cam.farClipPlane = Mathf.Max(_cam.nearClipPlane * 1.001f, far);

            _cam.targetTexture = _rt;

            // Drained before this frame's render so a finished request frees the slot. A request
            // still running keeps the older window until a later frame.
            if (_inFlight && _req.done)
            {
                _inFlight = false;
                // Results of a request started before Reset are dropped, so the measures stay
                // cleared.
                if (!_discardPending)
                    Drain(_req, _reqWindow);
                _discardPending = false;
            }

            _cam.Render();
            // MSAA target -> non-MSAA ARGBFloat texture that the readback reads.
            Graphics.Blit(_rt, _resolve);

            if (_inFlight) return;   // one readback at a time
            _req = UniversalAsyncGPUReadbackRequest.Request(_resolve, 0);
            // Keeps the size this readback was rendered at, because a later Render may ask for
            // another size before it drains.
            _reqWindow = windowPx;
            _inFlight = true;
        }

        private void Drain(UniversalAsyncGPUReadbackRequest req, int window)
        {
            // A readback that errored leaves the previous measures and HasLight as they were.
            if (_disposed || req.hasError) return;
            var data = req.GetData<Color>();
            // A short buffer is skipped with one warning per instance, and the previous measures
            // stay.
            if (data.Length < RtSize * RtSize)
            {
                if (!_sizeWarned)
                {
                    _sizeWarned = true;
                    Debug.LogWarning(Tag + " cam=" + _flightId + " sub-pixel readback gave "
                                     + data.Length + " RGBA-float pixels, expected " + (RtSize * RtSize)
                                     + "; window not drawn");
                }
                return;
            }
            // Composite checks this size, since _px is filled only on the WindowPx path.
            _drainedWindow = window;
            if (window != WindowPx)
            {
                DrainLight(data, window);
                return;
            }

            // Supersampled down by area averaging.
            float er = 0, eg = 0, eb = 0, energy = 0, peak = 0;
            int cover = 0;
            for (int y = 0; y < WindowPx; y++)
            {
                for (int x = 0; x < WindowPx; x++)
                {
                    float r = 0, g = 0, b = 0;
                    for (int sy = 0; sy < Supersample; sy++)
                    {
                        int row = (y * Supersample + sy) * RtSize + x * Supersample;
                        for (int sx = 0; sx < Supersample; sx++)
                        {
                            Color c = data[row + sx];
                            r += c.r; g += c.g; b += c.b;
                            float peakness = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                            // A subsample counts as covered when its brightest channel exceeds
                            // 0.0001.
                            if (peakness > 0.0001f) cover++;
                            if (peakness > peak) peak = peakness;
                        }
                    }
                    r *= 1f / (Supersample * Supersample);
                    g *= 1f / (Supersample * Supersample);
                    b *= 1f / (Supersample * Supersample);
                    _px[y * WindowPx + x] = new Color(r, g, b, 1f);
                    energy += r + g + b;
                    er += r; eg += g; eb += b;
                }
            }
            LastEnergy = energy;
            // cover counts subsamples, 16 per video pixel, so 48 lit subsamples make 3 video
            // pixels.
            LastCoverage = cover * (1f / (Supersample * Supersample));
            LastPeak = peak;
            LastLight = new Color(er, eg, eb, 1f);
            _has = true;
        }

        // Wider windows are not drawn: only their light is summed over the whole readback,
        // scaled to the window's video pixels.
        private void DrainLight(Unity.Collections.NativeArray<Color> data, int window)
        {
            // Each readback pixel spans window/RtSize video pixels per axis. Window 32 gives 0.25
            // video pixels per subsample, and window 16 gives 1/16, matching the drawn path's
            // average.
            float scale = (window / (float)RtSize) * (window / (float)RtSize);
            float r = 0, g = 0, b = 0, peak = 0;
            int cover = 0, n = RtSize * RtSize;
            for (int i = 0; i < n; i++)
            {
                Color c = data[i];
                r += c.r; g += c.g; b += c.b;
                float peakness = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                if (peakness > 0.0001f) cover++;
                if (peakness > peak) peak = peakness;
            }
            LastLight = new Color(r * scale, g * scale, b * scale, 1f);
            LastEnergy = (r + g + b) * scale;
            LastCoverage = cover * scale;
            LastPeak = peak;
            _has = true;
        }

        /// <summary>Additively blits the last drained window into the centre of
        /// <paramref name="target"/>.</summary>
        public void Composite(RenderTexture target)
        {
            if (!_has || _disposed || target == null || _drainedWindow != WindowPx) return;   // only the drawn window size composites
            RenderTexture old = RenderTexture.active;
            RenderTexture.active = target;
            try
            {
                _add.SetPass(0);
                GL.PushMatrix();
                GL.LoadPixelMatrix(0f, target.width, 0f, target.height);
                GL.Begin(GL.QUADS);
                // Centres the window on the frame; a 1920x1080 target puts it at x 952..967, y
                // 532..547.
                int px0 = target.width / 2 - WindowPx / 2;
                int py0 = target.height / 2 - WindowPx / 2;
                for (int y = 0; y < WindowPx; y++)
                {
                    for (int x = 0; x < WindowPx; x++)
                    {
                        Color c = _px[y * WindowPx + x];
                        if (c.r + c.g + c.b <= 0f) continue;   // additive: black adds nothing
                        GL.Color(c);
                        float xx = px0 + x, yy = py0 + y;
                        GL.Vertex3(xx, yy, 0f);
                        GL.Vertex3(xx + 1f, yy, 0f);
                        GL.Vertex3(xx + 1f, yy + 1f, 0f);
                        GL.Vertex3(xx, yy + 1f, 0f);
                    }
                }
                GL.End();
                GL.PopMatrix();
            }
            finally
            {
                RenderTexture.active = old;
            }
        }

        /// <remarks>
        /// The disposed flag keeps a readback that finishes later from touching the
        /// released render textures.
        /// </remarks>
        public void Dispose()
        {
            // Set first, so Render, Drain and Composite return early once the deferred Destroy
            // calls are queued.
            _disposed = true;
            if (_cam != null) UnityEngine.Object.Destroy(_cam.gameObject);
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
            if (_resolve != null) { _resolve.Release(); UnityEngine.Object.Destroy(_resolve); }
            if (_add != null) UnityEngine.Object.Destroy(_add);
        }
    }
}
