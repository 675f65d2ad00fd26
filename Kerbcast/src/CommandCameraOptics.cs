using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Kerbcast
{
    /// <summary>
    /// A command camera's optics pass. The scaled layer, with what was drawn before it, is rendered
    /// into a copy, blurred through a box pyramid to the lens's blur, moved by the seeing's wander,
    /// tinted by the air and drawn back; bodies too small for the blur are held at their brightness.
    /// A craft below the model's reach, and the marker, are drawn as the lens's point spread. Needs
    /// one of the marker's additive sprite shaders and the engine's colour shader; without them no
    /// pass is made.
    /// </summary>
    internal sealed class CommandCameraOptics : IDisposable
    {
        private const string Tag = "[Kerbcast][CMDCAM]";
        private const string ColourShader = "Hidden/Internal-Colored";

        // The spot texture's side, and the samples of its radial profile.
        private const int SpotTexels = 64;
        private const int SpotSamples = 64;
        /// <summary>The spot reaches this many blur widths (FWHM) from its centre.</summary>
        private const double SpotReachFwhm = 1.5;
        private const double MinSpotHalfPx = 1.5;
        /// <summary>A spot is rebuilt when a width moves by more than this share.</summary>
        private const double SpotTolerance = 0.02;
        /// <summary>A held body's patch spans its disc and this many sigmas of blur.</summary>
        private const double PatchSigmas = 3.0;

        private static readonly int TintColorId = Shader.PropertyToID("_TintColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private static Shader s_sprite;
        private static Shader s_colour;
        private static readonly double s_dotEnergy = CommandCameraMarker.DotEnergy();

        private readonly uint _flightId;
        private readonly Material _add;
        private readonly Material _fill;
        private readonly RenderTexture[] _levels = new RenderTexture[OpticsModel.MaxPyramidLevel + 1];
        private readonly Color[] _spotTexels = new Color[SpotTexels * SpotTexels];
        private Texture2D _spot;
        private double _spotDiff = double.NaN;
        private double _spotSeeing = double.NaN;
        private double _spotHalf = double.NaN;
        private double _spotMean;

        // Set between BeginScaled and EndScaled.
        private Camera _scaled;
        private RenderTexture _was;
        private RenderTexture _base;

        private DVec3[] _centres;
        private double[] _radii;
        private int _costFrame = -1;

        /// <summary>The pyramid level the last layer was blurred at.</summary>
        public int LastLevel { get; private set; }

        /// <summary>How many bodies the last layer held at their brightness.</summary>
        public int LastBodies { get; private set; }

        public double LastCraftGain { get; private set; }

        /// <summary>Milliseconds the pass took on the CPU in the latest frame it ran.</summary>
        public double CpuMs { get; private set; }

        private CommandCameraOptics(uint flightId)
        {
            _flightId = flightId;
            _add = new Material(s_sprite) { hideFlags = HideFlags.HideAndDontSave };
            // The sprite shaders double their tint, so a half tint passes vertex colours through.
            if (_add.HasProperty(TintColorId)) _add.SetColor(TintColorId, new Color(0.5f, 0.5f, 0.5f, 0.5f));
            if (_add.HasProperty(ColorId)) _add.SetColor(ColorId, Color.white);
            _fill = new Material(s_colour) { hideFlags = HideFlags.HideAndDontSave };
            _fill.SetInt("_Cull", (int)CullMode.Off);
            _fill.SetInt("_ZWrite", 0);
            _fill.SetInt("_ZTest", (int)CompareFunction.Always);
        }

        /// <summary>Null when the shaders the pass draws with are not loaded.</summary>
        public static CommandCameraOptics Create(uint flightId)
        {
            if (!Available())
            {
                Debug.LogWarning(Tag + " cam=" + flightId + " optics off: " + ColourShader + " or none of "
                    + string.Join(", ", CommandCameraMarker.ShaderNames) + " found");
                return null;
            }
            Debug.Log(Tag + " cam=" + flightId + " optics ready: sprite shader='" + s_sprite.name + "'");
            return new CommandCameraOptics(flightId);
        }

        // Whether the pass can be made. Shaders found once are kept; missing ones are looked for
        // again on the next call.
        public static bool Available()
        {
            if (s_sprite == null) s_sprite = CommandCameraMarker.FindShader();
            if (s_colour == null)
                s_colour = Shader.Find(ColourShader);
            return s_sprite != null && s_colour != null;
        }

        // The air factor at a distance from a body's centre, from the body's pressure at that
        // altitude. 0 for no body or one without an atmosphere.
        public static double AirAt(CelestialBody body, double fromCentreM)
        {
            if (body == null || !body.atmosphere)
                return 0.0;
            return OpticsModel.AirFactor(body.GetPressure(fromCentreM - body.Radius));
        }

        // Sends the scaled layer into a copy of what the camera's target holds, so the layers drawn
        // so far pass through the optics with it. EndScaled draws the result back.
        public void BeginScaled(Camera scaled, int width, int height)
        {
            Idle();
            if (scaled == null || width <= 0 || height <= 0)
                return;
            _was = scaled.targetTexture;
            _base = RenderTexture.GetTemporary(width, height, 24, _was != null ? _was.format : RenderTextureFormat.ARGBHalf);
            _base.filterMode = FilterMode.Bilinear;
            _base.wrapMode = TextureWrapMode.Clamp;
            if (_was != null)
                Graphics.Blit(_was, _base);
            _scaled = scaled;
            scaled.targetTexture = _base;
        }

        // Puts the scaled camera back on its target and draws the blurred layer into `target`.
        // `body` is the station's body and `toCentre` runs from the lens to its centre; without a
        // body no body is held at its brightness.
        public void EndScaled(Camera scaled, RenderTexture target, OpticsFrame frame, CelestialBody body, DVec3 toCentre,
            PicturePass picture)
        {
            if (_base == null)
                return;
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            RenderTexture source = _base;
            Unhook();
            _base = null;
            try
            {
                if (target != null && frame.Active)
                    Compose(scaled, source, target, frame, body, toCentre, picture);
            }
            finally
            {
                for (int i = 1; i < _levels.Length; i++)
                {
                    if (_levels[i] != null)
                        RenderTexture.ReleaseTemporary(_levels[i]);
                    _levels[i] = null;
                }
                _levels[0] = null;
                RenderTexture.ReleaseTemporary(source);
                Spend(start);
            }
        }

        // Undoes a BeginScaled that no EndScaled followed, and lets its copy go.
        public void Idle()
        {
            Unhook();
            if (_base != null)
                RenderTexture.ReleaseTemporary(_base);
            _base = null;
        }

        // The marker through the optics: the lens's spot in place of the dot, carrying the dot's
        // light held by the craft's gain, tinted and twinkling.
        public MarkerOptics Marker(OpticsFrame frame, float dotPx)
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            double half = SpotHalf(frame);
            EnsureSpot(frame, half);
            double size = Math.Max(dotPx, 2.0 * half);
            double gain = CraftGain(dotPx * 0.5, frame);
            LastCraftGain = gain;
            // The additive sprite lays down colour times texel squared, so the dot's light is its
            // energy over its area, and the spot's is its mean over its own.
            double k = gain * frame.Twinkle * s_dotEnergy * dotPx * dotPx / (_spotMean * size * size);
            Spend(start);
            return new MarkerOptics
            {
                Active = true,
                Texture = _spot,
                SizePx = (float)size,
                OffsetX = frame.OffsetX,
                OffsetY = frame.OffsetY,
                Scale = new Color((float)(frame.Tint.r * k), (float)(frame.Tint.g * k), (float)(frame.Tint.b * k), 1f),
            };
        }

        // Lays a craft's light, summed over the sub-pixel window, into the frame's centre as the
        // lens's spot, widened by the craft's own size and held by its gain. The light spread over
        // the covered pixels is the craft's brightness; the blur lowers its peak.
        public void DrawCraft(RenderTexture target, Color light, float coverage, double across, OpticsFrame frame)
        {
            if (target == null || !frame.Active)
                return;
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            double half = SpotHalf(frame);
            EnsureSpot(frame, half);
            double span = 2.0 * half + Math.Max(0.0, across);
            double gain = CraftGain(Math.Sqrt(Math.Max(0f, coverage) / Math.PI), frame);
            LastCraftGain = gain;
            double k = gain * frame.Twinkle / (_spotMean * span * span);
            Color c = new Color((float)(light.r * frame.Tint.r * k), (float)(light.g * frame.Tint.g * k), (float)(light.b * frame.Tint.b * k), 1f);
            float cx = target.width * 0.5f + frame.OffsetX;
            float cy = target.height * 0.5f + frame.OffsetY;
            float h = (float)(span * 0.5);
            RenderTexture old = RenderTexture.active;
            RenderTexture.active = target;
            try
            {
                GL.PushMatrix();
                GL.LoadPixelMatrix(0f, target.width, 0f, target.height);
                Textured(_spot, cx - h, cy - h, cx + h, cy + h, 0f, 0f, 1f, 1f, c);
                GL.PopMatrix();
            }
            finally
            {
                RenderTexture.active = old;
                Spend(start);
            }
        }

        public void Dispose()
        {
            Idle();
            if (_add != null) UnityEngine.Object.Destroy(_add);
            if (_fill != null) UnityEngine.Object.Destroy(_fill);
            if (_spot != null) UnityEngine.Object.Destroy(_spot);
            _spot = null;
        }

        private void Unhook()
        {
            // Only a camera still drawing into the copy is put back.
            if (_scaled != null && _scaled.targetTexture == _base)
                _scaled.targetTexture = _was;
            _scaled = null;
            _was = null;
        }

        private void Compose(Camera scaled, RenderTexture source, RenderTexture target, OpticsFrame frame,
            CelestialBody body, DVec3 toCentre, PicturePass picture)
        {
            int w = target.width, h = target.height;
            int maxLevel = OpticsModel.MaxLevelFor(source.width, source.height);
            int level;
            double share;
            OpticsModel.PyramidPlan(frame.SigmaPx, maxLevel, out level, out share);
            // In daylight a share of the light is scattered over the whole field: the coarsest
            // level, laid over the frame, takes it from the sharp image.
            double veil = Math.Max(0.0, Math.Min(1.0, frame.DaySky * frame.DaySkyStrength));
            int top = veil > 0.0 ? maxLevel : level + (share > 0.0 ? 1 : 0);

            RenderTexture old = RenderTexture.active;
            try
            {
                // The layers' alpha is set to 1, so the sprite blend adds colour alone.
                RenderTexture.active = source;
                GL.PushMatrix();
                GL.LoadPixelMatrix(0f, source.width, 0f, source.height);
                Fill(new Color(1f, 1f, 1f, 0f), BlendMode.DstColor, BlendMode.Zero, source.width, source.height);
                Fill(new Color(0f, 0f, 0f, 1f), BlendMode.One, BlendMode.One, source.width, source.height);
                GL.PopMatrix();

                // Halving with bilinear filtering averages each 2x2 block, the box the pyramid's
                // sigmas are worked for.
                _levels[0] = source;
                for (int k = 1; k <= top; k++)
                {
                    RenderTexture rt = RenderTexture.GetTemporary(Math.Max(1, source.width >> k), Math.Max(1, source.height >> k), 0, source.format);
                    rt.filterMode = FilterMode.Bilinear;
                    rt.wrapMode = TextureWrapMode.Clamp;
                    Graphics.Blit(_levels[k - 1], rt);
                    _levels[k] = rt;
                }

                RenderTexture.active = target;
                GL.PushMatrix();
                GL.LoadPixelMatrix(0f, w, 0f, h);
                GL.Clear(true, true, Color.clear);
                float x0, x1, u0, u1, y0, y1, v0, v1;
                OpticsModel.OverscanAxis(frame.OffsetX, w, out x0, out x1, out u0, out u1);
                OpticsModel.OverscanAxis(frame.OffsetY, h, out y0, out y1, out v0, out v1);
                double sharp = 1.0 - veil;
                Layer(level, (1.0 - share) * sharp, frame.Tint, x0, y0, x1, y1, u0, v0, u1, v1);
                if (share > 0.0)
                    Layer(level + 1, share * sharp, frame.Tint, x0, y0, x1, y1, u0, v0, u1, v1);
                if (veil > 0.0)
                    Layer(maxLevel, veil, frame.Tint, x0, y0, x1, y1, u0, v0, u1, v1);
                LastLevel = level;
                LastBodies = body != null && scaled != null && picture != null
                    ? HoldBodies(scaled, frame, body, toCentre, picture, level, share, sharp, w, h)
                    : 0;
                GL.PopMatrix();
            }
            finally
            {
                RenderTexture.active = old;
            }
        }

        // Each body whose disc the blur dims is drawn again over its patch, adding what its gain
        // asks beyond 1. Returns how many were.
        private int HoldBodies(Camera scaled, OpticsFrame frame, CelestialBody body, DVec3 toCentre, PicturePass picture,
            int level, double share, double sharp, int w, int h)
        {
            DVec3 eye = ToD(body.position) - toCentre;
            int count = picture.DrawnBodies(ref _centres, ref _radii);
            Transform pose = scaled.transform;
            DVec3 forward = ToD(pose.forward);
            DVec3 up = ToD(pose.up);
            double m00, m11;
            CommandCameraMath.PerspectiveTerms(scaled.fieldOfView, (double)w / h, out m00, out m11);
            int held = 0;
            for (int i = 0; i < count; i++)
            {
                DVec3 centre = _centres[i];
                if (double.IsNaN(centre.X) || !(_radii[i] > 0.0))
                    continue;
                double d = (centre - eye).Magnitude;
                double radiusPx = OpticsModel.HomeAngularRadius(d, _radii[i]) / frame.PixelRad;
                double peak = OpticsModel.DiscPeak(radiusPx, frame.SigmaPx);
                double gain = OpticsModel.DayGain(OpticsModel.Gain(peak, frame.BrightnessHold, OpticsModel.BodyBoost, OpticsModel.BodyGainCap), frame.DaySky);
                if (!(gain > 1.0))
                    continue;
                FrameProjection p = CommandCameraMath.Project(eye, forward, up, m00, m11, 0.0, 0.0, w, h, centre);
                double reach = radiusPx + PatchSigmas * frame.SigmaPx + 1.0;
                // Projected y runs down from the top; the pixel matrix runs up from the bottom.
                double px = p.X + frame.OffsetX, py = h - p.Y + frame.OffsetY;
                if (p.Behind || px + reach < 0.0 || px - reach > w || py + reach < 0.0 || py - reach > h)
                    continue;
                float x0 = (float)(px - reach), x1 = (float)(px + reach), y0 = (float)(py - reach), y1 = (float)(py + reach);
                // Texels map to the frame as the shifted layer does: u = (x - shift) / width.
                float u0 = (x0 - frame.OffsetX) / w, u1 = (x1 - frame.OffsetX) / w;
                float v0 = (y0 - frame.OffsetY) / h, v1 = (y1 - frame.OffsetY) / h;
                double extra = (gain - 1.0) * sharp;
                Layer(level, (1.0 - share) * extra, frame.Tint, x0, y0, x1, y1, u0, v0, u1, v1);
                if (share > 0.0)
                    Layer(level + 1, share * extra, frame.Tint, x0, y0, x1, y1, u0, v0, u1, v1);
                held++;
            }
            return held;
        }

        private void Layer(int level, double weight, Color tint, float x0, float y0, float x1, float y1, float u0, float v0, float u1, float v1)
        {
            if (!(weight > 0.0))
                return;
            Color c = new Color((float)(tint.r * weight), (float)(tint.g * weight), (float)(tint.b * weight), 1f);
            Textured(_levels[level], x0, y0, x1, y1, u0, v0, u1, v1, c);
        }

        // One quad of a texture, added in colour c, in the pixel matrix set by the caller.
        private void Textured(Texture texture, float x0, float y0, float x1, float y1, float u0, float v0, float u1, float v1, Color c)
        {
            _add.mainTexture = texture;
            _add.SetPass(0);
            GL.Begin(GL.QUADS);
            GL.Color(c);
            GL.TexCoord2(u0, v0); GL.Vertex3(x0, y0, 0f);
            GL.TexCoord2(u1, v0); GL.Vertex3(x1, y0, 0f);
            GL.TexCoord2(u1, v1); GL.Vertex3(x1, y1, 0f);
            GL.TexCoord2(u0, v1); GL.Vertex3(x0, y1, 0f);
            GL.End();
        }

        // One colour over the whole of the active target, under the given blend.
        private void Fill(Color c, BlendMode src, BlendMode dst, int w, int h)
        {
            _fill.SetInt("_SrcBlend", (int)src);
            _fill.SetInt("_DstBlend", (int)dst);
            _fill.SetPass(0);
            GL.Begin(GL.QUADS);
            GL.Color(c);
            GL.Vertex3(0f, 0f, 0f);
            GL.Vertex3(w, 0f, 0f);
            GL.Vertex3(w, h, 0f);
            GL.Vertex3(0f, h, 0f);
            GL.End();
        }

        private static double SpotHalf(OpticsFrame frame)
        {
            return Math.Max(MinSpotHalfPx, SpotReachFwhm * frame.BlurFwhmPx);
        }

        // A craft's gain: the brightness hold at its share, with no boost, for a disc of that
        // radius in pixels under the blur, lessened by daylight.
        private static double CraftGain(double radiusPx, OpticsFrame frame)
        {
            double peak = OpticsModel.DiscPeak(radiusPx, frame.SigmaPx);
            return OpticsModel.DayGain(OpticsModel.Gain(peak, frame.BrightnessHold * OpticsModel.CraftHoldShare, 0.0, OpticsModel.CraftGainCap), frame.DaySky);
        }

        // The spot texture for the frame's diffraction and seeing widths, reaching `half` pixels
        // from its centre. Texels hold the square root of the profile in colour and alpha, so the
        // additive blend lays down the profile itself.
        private void EnsureSpot(OpticsFrame frame, double half)
        {
            double diff = frame.DiffFwhmPx, seeing = frame.SeeingFwhmPx;
            if (_spot != null && Close(diff, _spotDiff) && Close(seeing, _spotSeeing) && Close(half, _spotHalf))
                return;
            _spotDiff = diff;
            _spotSeeing = seeing;
            _spotHalf = half;
            if (_spot == null)
            {
                _spot = new Texture2D(SpotTexels, SpotTexels, TextureFormat.RGBA32, false) { name = "Kerbcast_" + _flightId + "_OpticsSpot" };
                _spot.wrapMode = TextureWrapMode.Clamp;
                _spot.filterMode = FilterMode.Bilinear;
            }
            // The profile runs out to the texture's corners.
            double reach = half * Math.Sqrt(2.0);
            double[] profile = OpticsModel.PsfProfile(diff, seeing, reach, SpotSamples);
            double sum = 0.0;
            for (int y = 0; y < SpotTexels; y++)
            {
                double dy = ((y + 0.5) / SpotTexels * 2.0 - 1.0) * half;
                for (int x = 0; x < SpotTexels; x++)
                {
                    double dx = ((x + 0.5) / SpotTexels * 2.0 - 1.0) * half;
                    double r = Math.Sqrt(dx * dx + dy * dy) / reach * (SpotSamples - 1);
                    int i = Math.Min(SpotSamples - 2, (int)r);
                    double p = Math.Max(0.0, profile[i] + (profile[i + 1] - profile[i]) * (r - i));
                    float a = (float)Math.Sqrt(p);
                    _spotTexels[y * SpotTexels + x] = new Color(a, a, a, a);
                    sum += p;
                }
            }
            _spotMean = sum / (SpotTexels * SpotTexels);
            _spot.SetPixels(_spotTexels);
            _spot.Apply(false, false);
        }

        private static bool Close(double a, double b)
        {
            // NaN is never close, so a first call always builds.
            return Math.Abs(a - b) <= SpotTolerance * Math.Max(Math.Abs(a), Math.Abs(b));
        }

        // The pass's cost, summed over the frame it ran in.
        private void Spend(long start)
        {
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            int frame = Time.frameCount;
            if (frame != _costFrame)
            {
                _costFrame = frame;
                CpuMs = 0.0;
            }
            CpuMs += ms;
        }

        private static DVec3 ToD(Vector3d v) { return new DVec3(v.x, v.y, v.z); }
        private static DVec3 ToD(Vector3 v) { return new DVec3(v.x, v.y, v.z); }
    }
}
