/*
 * Measures the centre of a camera's frame at sub-pixel resolution and adds the result onto the
 * finished picture. A hidden copy of the source camera renders a square view, whose field of view
 * matches the frame's centre 16×16 pixels, into a 64×64 multisampled texture. That texture is
 * resolved into a float texture and read back asynchronously. Render keeps at most one readback
 * outstanding and drains the previous one once it has completed, so a measurement lags its render
 * by at least one call. Drain averages each 4×4 block into one of 256 window pixels, and Composite
 * draws those additively over the target's centre.
 */
using System;
using Unity.Collections;
using UnityEngine;
using Renvovia.OpenGLAsyncReadback;

namespace Kerbcast
{
    /// <summary>
    /// A second camera shooting the centre of the same frame as the taken
    /// one, rendered with 4x supersampling and then averaged down, so each
    /// source pixel's value is the fraction landing on it.
    /// </summary>
    internal sealed class CommandCameraSubpixel : IDisposable
    {
        const string Tag = "[Kerbcast][CMDCAM]";

        /// <summary>The measured centre window, in frame pixels.</summary>
        internal const int WindowPx = 16;

        /// <summary>
        /// Sampling density: each source pixel is 4x4 of these.
        /// </summary>
        const int Supersample = 4;

        /// <summary>
        /// Hardware multisampling on the 64×64 target, on top of the 4× supersampling; the Blit in
        /// Render resolves it.
        /// </summary>
        const int Msaa = 8;

        /// <summary>
        /// 16 × 4 = 64 samples along each side of the square render target.
        /// </summary>
        const int RtSize = WindowPx * Supersample;

        const string ShaderName = "Hidden/Internal-Colored";

        readonly Camera cam;
        readonly RenderTexture rt;          // MSAA, draws here
        readonly RenderTexture resolve;     // resolved, read back
        readonly Material add;
        readonly uint flightId;
        /// <summary>
        /// The latest averaged window, row-major 16×16, meaningful only while has is true.
        /// </summary>
        readonly Color[] px = new Color[WindowPx * WindowPx];
        /// <summary>
        /// has: a drained window exists and has not been reset. inFlight: one readback request is
        /// outstanding in req.
        /// </summary>
        bool has;
        bool inFlight;
        bool disposed;
        bool sizeWarned;
        bool discardPending;            // a restart during the async wait
        UniversalAsyncGPUReadbackRequest req;

        internal Camera Camera => cam;

        /// <summary>What the measured window held, for logging: the total
        /// energy, the area with anything on it, and the brightest
        /// sample.</summary>
        internal float LastEnergy { get; private set; }
        internal float LastCoverage { get; private set; }
        internal float LastPeak { get; private set; }

        /// <summary>
        /// The camera is disabled so it renders only through cam.Render. It clears to transparent
        /// black, so empty sky contributes nothing under the additive composite.
        /// </summary>
        CommandCameraSubpixel(Camera source, uint flightId, Material add)
        {
            this.flightId = flightId;
            var go = new GameObject($"Kerbcast_{flightId}_Subpixel");
            cam = go.AddComponent<Camera>();
            cam.CopyFrom(source);
            cam.name = go.name;
            go.transform.parent = source.transform.parent;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.allowMSAA = true;
            cam.aspect = 1f;

            go.AddComponent<CanvasHack>();

            // Depth-buffered half-float target to draw into. The resolve target is float with no
            // depth, so readback can be viewed as Color.
            rt = new RenderTexture(RtSize, RtSize, 24, RenderTextureFormat.ARGBHalf)
            {
                antiAliasing = Msaa,
                name = go.name + "_MSAA",
            };
            rt.Create();
            resolve = new RenderTexture(RtSize, RtSize, 0, RenderTextureFormat.ARGBFloat)
            {
                name = go.name + "_Resolve",
            };
            resolve.Create();
            cam.targetTexture = rt;

            this.add = add;
        }

        /// <summary>
        /// Null on any failure.
        /// </summary>
        public static CommandCameraSubpixel Create(Camera source, uint flightId)
        {
            if (source == null)
                return null;

            if (!ReadbackGate.EnsureReady())
            {
                Debug.LogWarning($"{Tag} cam={flightId} sub-pixel model off: " +
                                 "no GPU readback path");
                return null;
            }

            var shader = Shader.Find(ShaderName);
            if (shader == null)
            {
                Debug.LogWarning($"{Tag} cam={flightId} sub-pixel model off: " +
                                 $"{ShaderName} not found");
                return null;
            }

            var add = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Additive, no culling, no depth.
            add.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            add.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            add.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            add.SetInt("_ZWrite", 0);
            add.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);

            var drawer = new CommandCameraSubpixel(source, flightId, add);
            Debug.Log($"{Tag} cam={flightId} sub-pixel model ready: " +
                      $"window={WindowPx}px supersample={Supersample}x msaa={Msaa}x " +
                      $"source='{source.name}' mask=0x{source.cullingMask:X8} " +
                      $"readback={(SystemInfo.supportsAsyncGPUReadback ? "unity" : "native")}");
            return drawer;
        }

        /// <summary>Sequence restart: the stale window must not be drawn.
        /// If an async read was in flight, its result is discarded when it
        /// lands rather than adopted.</summary>
        public void Reset()
        {
            has = false;
            LastEnergy = LastCoverage = LastPeak = 0;

            // A read started before the restart still completes, but Render drops its data instead
            // of draining it.
            discardPending = inFlight;
        }

        /// <summary>
        /// Shoot the same view as the taken path, with the taken FOV
        /// narrowed to the centre window's 16 pixels, and measure it.
        /// </summary>
        public void Render(Transform pose, float frameFovDeg, int frameHeight,
            float near, float far)
        {
            if (disposed || pose == null || frameHeight <= 0) return;

            cam.transform.SetPositionAndRotation(pose.position, pose.rotation);

            var eyeUnits = Math.Tan(frameFovDeg * 0.5d * Math.PI / 180d)
                * WindowPx / frameHeight;
            cam.fieldOfView = (float)(2d
                * Math.Atan(eyeUnits) * 180d / Math.PI);
            cam.aspect = 1f;
            cam.nearClipPlane = Mathf.Max(0.01f, near);
            // Keeps the far plane strictly beyond the near plane even when far ≤ near is passed.
            cam.farClipPlane = Mathf.Max(cam.nearClipPlane * 1.001f, far);

            cam.targetTexture = rt;

            // Retire the last frame's read first, so the newest request goes
            // out last.
            if (inFlight && req.done)
            {
                inFlight = false;
                if (!discardPending)
                    Drain(req);
                discardPending = false;
            }

            cam.Render();
            Graphics.Blit(rt, resolve);

            // A request is still pending, so this frame is rendered but not read back; no second
            // request is queued.
            if (inFlight) return;       // rare: the read took two frames

            req = UniversalAsyncGPUReadbackRequest.Request(resolve, 0);
            inFlight = true;
        }

        /// <summary>
        /// A read with an error, or one that arrives after Dispose, is dropped, and a short buffer
        /// is warned about once. Sample indexing example: for x=2, y=1, sy=3 the row start is
        /// (4+3)·64 + 8 = 456, covering samples 456–459.
        /// </summary>
        void Drain(UniversalAsyncGPUReadbackRequest req)
        {
            if (disposed || req.hasError) return;

            NativeArray<Color> data = req.GetData<Color>();

            if (data.Length < RtSize * RtSize)
            {
                if (!sizeWarned)
                {
                    sizeWarned = true;
                    Debug.LogWarning($"{Tag} cam={flightId} sub-pixel readback gave " +
                                     $"{data.Length} RGBA-float pixels, expected " +
                                     $"{RtSize * RtSize}; window not drawn");
                }
                return;
            }

            float total = 0;
            float peak = 0;
            int covered = 0;        // samples with anything on them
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
                            var c = data[row + sx];
                            r += c.r; g += c.g; b += c.b;
                            float mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                            if (mx > 0.0001f) covered++;
                            if (mx > peak) peak = mx;
                        }
                    }

                    var avg = new Color(r / (Supersample * Supersample),
                                        g / (Supersample * Supersample),
                                        b / (Supersample * Supersample), 1);
                    px[y * WindowPx + x] = avg;

                    total += avg.r + avg.g + avg.b;
                }
            }

            LastEnergy = total;
            // Coverage is counted in samples and divided by 16, giving source pixels; 40 lit
            // samples report 2.5.
            LastCoverage = covered / (float)(Supersample * Supersample);
            LastPeak = peak;
            has = true;
        }

        /// <summary>
        /// Adds the measured window, one quad per pixel, onto the centre of
        /// the finished picture.
        /// </summary>
        public void Composite(RenderTexture target)
        {
            // Draws nothing until a window has been drained. Example: on a 1920×1080 target the
            // window starts at 952, 532 and covers 16 pixels each way. RenderTexture.active is
            // restored even if drawing throws.
            if (!has || disposed || target == null) return;

            var previous = RenderTexture.active;
            RenderTexture.active = target;
            try
            {
                add.SetPass(0);
                GL.PushMatrix();
                GL.LoadPixelMatrix(0, target.width, 0, target.height);
                GL.Begin(GL.QUADS);

                int x0 = target.width / 2 - WindowPx / 2;
                int y0 = target.height / 2 - WindowPx / 2;
                for (int y = 0; y < WindowPx; y++)
                {
                    for (int x = 0; x < WindowPx; x++)
                    {
                        var c = px[y * WindowPx + x];
                        // Black pixels add nothing under One/One blending, so no quad is emitted
                        // for them.
                        if (c.r + c.g + c.b <= 0f) continue;

                        GL.Color(c);
                        float fx = x0 + x;
                        float fy = y0 + y;
                        GL.Vertex3(fx, fy, 0f);
                        GL.Vertex3(fx + 1f, fy, 0f);
                        GL.Vertex3(fx + 1f, fy + 1f, 0f);
                        GL.Vertex3(fx, fy + 1f, 0f);
                    }
                }

                GL.End();
                GL.PopMatrix();
            }
            finally { RenderTexture.active = previous; }
        }

        /// <summary>
        /// Setting disposed first turns later Render, Drain and Composite calls into no-ops before
        /// the camera, textures and material are destroyed.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            if (cam != null) UnityEngine.Object.Destroy(cam.gameObject);
            if (rt != null)
            {
                rt.Release();
                UnityEngine.Object.Destroy(rt);
            }
            if (resolve != null)
            {
                resolve.Release();
                UnityEngine.Object.Destroy(resolve);
            }
            if (add != null) UnityEngine.Object.Destroy(add);
        }
    }
}
