using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    // The target/facing marker: a single scaled sprite, drawn at most once
    // per frame from ANY local main camera (aggregated cullingMask over
    // them, per-camera render-hook toggles).
    internal sealed class CommandCameraMarker : IDisposable
    {
        const string Tag = "[Kerbcast][CMDCAM]";
        const float SizePixels = 3f;            // dot span on screen
        internal const float DotSizePixels = 3f;

        const double PreferredDistance = 5000d; // always beyond the terrain
        const double MinUlps = 4d;              // depth steps so outward order survives
        const int TexSize = 16;
        const int LocalSceneryLayer = 15;       // KSP's "Local Scenery": only rendered
                                                // while on the command's surface
        internal static readonly string[] ShaderNames = new[]
        {
            "KSP/Particles/Additive", "Legacy Shaders/Particles/Additive",
            "Particles/Additive", "KSP/Unlit", "Unlit/Texture"
        };

        // The first shader found in list order wins; later names are only tried when earlier
        // ones are not loaded. Null when none is.
        internal static Shader FindShader()
        {
            foreach (var name in ShaderNames)
            {
                Shader sh = Shader.Find(name);
                if (sh != null) return sh;
            }
            return null;
        }
        // Warm off-white led by red: the radio-contact dot is amber
        // (1,0.78,0.28) and reads as "other craft"; warm white reads as
        // "ground", per KSP's own UI intent coding.
        static readonly Color Warm = new Color(1f, 0.94f, 0.82f, 1f);
        /// <summary>
        /// Property ids are looked up once here, because Place sets colours on every shown frame.
        /// </summary>
        static readonly int TintColorId = Shader.PropertyToID("_TintColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");

        readonly GameObject _go;
        readonly MeshRenderer _renderer;
        readonly Mesh _mesh;
        readonly Material _material;
        readonly Texture2D _texture;
        readonly uint _flightId;
        bool _show;
        bool _optics;                            // optics texture currently bound
        bool _shownLogged;
        readonly List<MarkerRenderHook> _hooks = new List<MarkerRenderHook>();

        CommandCameraMarker(Camera[] localLayers, int layer, uint flightId, Shader shader)
        {
            _flightId = flightId;
            _texture = BuildDot();
            // The assigned colour is scaled down in Place (brightness by
            // range, tint halved), so the additive sprite comes out of the
            // post chain warm and dim rather than bright white.
            _material = new Material(shader) { mainTexture = _texture };
            _mesh = BuildQuad();
            _go = new GameObject("Kerbcast_" + flightId + "_TargetMarker") { layer = layer };
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = _go.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            // Starts hidden. Only a hook's pre-cull turns it on, and only for that camera's
            // render.
            _renderer.enabled = false;
            foreach (var cam in localLayers)
            {
                if (cam == null) continue;
                // One hook per camera, kept so Dispose can remove them; they live on the camera
                // objects, so destroying _go would leave them behind.
                var hook = cam.gameObject.AddComponent<MarkerRenderHook>();
                hook.Marker = this;
                _hooks.Add(hook);
            }
        }

        // Builds the marker bound to every live local main camera (they
        // share one transform, so one mesh serves them all), or null when no
        // camera sees the local area or no usable shader is loaded.
        public static CommandCameraMarker Create(Camera[] localLayers, uint flightId)
        {
            // Starts with all bits set so the AND keeps only layers every non-null camera draws,
            // e.g. masks 0x8001 and 0x0001 leave 0x0001 (layer 0).
            var mask = -1;
            var cams = 0;
            foreach (var cam in localLayers)
            {
                if (cam == null) continue;
                mask &= cam.cullingMask;
                cams++;
            }
            // Needed because with no camera the mask is still all bits set and would pick Local
            // Scenery.
            if (cams == 0)
            {
                UnityEngine.Debug.LogWarning(Tag + " cam=" + flightId
                    + " target marker off: no local layers");
                return null;
            }
            var layer = PickLayer(mask);
            if (layer < 0)
            {
                UnityEngine.Debug.LogWarning(Tag + " cam=" + flightId
                    + " target marker off: no layer every local layer draws (mask=0x"
                    + mask.ToString("X8") + ")");
                return null;
            }
            Shader sh = FindShader();
            if (sh == null)
            {
                UnityEngine.Debug.LogWarning(Tag + " cam=" + flightId
                    + " target marker off: none of "
                    + string.Join(", ", ShaderNames) + " found");
                return null;
            }
            var m = new CommandCameraMarker(localLayers, layer, flightId, sh);
            UnityEngine.Debug.Log(Tag + " cam=" + flightId + " target marker ready: impostor shader='"
                + sh.name + "' layer=" + layer + " localMask=0x" + mask.ToString("X8")
                + " hooks=" + m._hooks.Count + " size=" + SizePixels.ToString("F0") + "px"
                + " preferredDistance=" + PreferredDistance.ToString("F0") + "m");
            return m;
        }

        /// <summary>
        /// Prefers Local Scenery, then layer 0, then the lowest set bit, and returns -1 on an empty
        /// mask, e.g. 0x00000006 gives 1. Bit 31 works too, since 1 &lt;&lt; 31 is negative but
        /// still a single bit.
        /// </summary>
        internal static int PickLayer(int mask)
        {
            if ((mask & (1 << LocalSceneryLayer)) != 0) return LocalSceneryLayer;
            if ((mask & (1 << 0)) != 0) return 0;
            for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) return i;
            return -1;
        }

        // Each frame: decides visibility, places + scales the core disc and
        // brightness-scales its colour. Every local main camera renders this
        // same transform this frame.
        public void Place(bool show, DVec3 station, DVec3 towardTarget,
            double rangeM, Quaternion facing, float fovDeg, int renderHeight,
            MarkerOptics optics = default(MarkerOptics))
        {
            // Stored before the early return so a hidden frame also stops the hooks from enabling
            // the renderer.
            _show = show;
            // On a hidden frame the transform, texture and colour keep their last values.
            if (!show || _go == null) return;
            // The texture is swapped BEFORE the colour multiply (both from
            // the same frame's optics state).
            if ((optics.Active != _optics))
            {
                _optics = optics.Active;
                _material.mainTexture = optics.Active && optics.Texture != null
                    ? optics.Texture : _texture;
            }
            else if (optics.Active && optics.Texture != null && _material.mainTexture != optics.Texture)
            {
                _material.mainTexture = optics.Texture;
            }
            var unitPx = CommandCameraMath.PixelSizeAtUnit(fovDeg, renderHeight);
            if (optics.Active)
            {
                // Shift the aim direction by OffsetX/OffsetY optics pixels
                // in the facing frame.
                if (optics.OffsetX != 0f || optics.OffsetY != 0f)
                {
                    // The offsets run along the facing frame's right and up axes; scaled by unitPx
                    // they tilt the direction by that many pixels, then the sum is renormalised.
                    var r = facing * Vector3.right;
                    var u = facing * Vector3.up;
                    towardTarget = (towardTarget
                        + new DVec3(r.x, r.y, r.z) * (optics.OffsetX * unitPx)
                        + new DVec3(u.x, u.y, u.z) * (optics.OffsetY * unitPx))
                        .Normalized;
                }
            }
            // The optics px size the drawn sprite when active; otherwise
            // the fixed dot size.
            var pixelSize = unitPx * (optics.Active ? optics.SizePx : SizePixels);
            var floor = station.Magnitude + PreferredDistance;
            var dist = CommandCameraMath.ImpostorDistance(
                rangeM, PreferredDistance, pixelSize, floor, MinUlps);
            var pos = station + towardTarget * dist;
            // World size grows with distance so the sprite keeps the same pixel span on screen
            // wherever ImpostorDistance puts it.
            var size = (float)(pixelSize * dist);
            _go.transform.position = new Vector3((float)pos.X, (float)pos.Y, (float)pos.Z);
            _go.transform.rotation = facing;
            _go.transform.localScale = new Vector3(size, size, size);
            // Brightness decays with subject distance beyond 100 km,
            // clamped to half brightness.
            var k = 1d - 0.25 * Math.Log10(Math.Max(1d, rangeM / 100000d));
            var b = UnityEngine.Mathf.Clamp((float)k, 0.5f, 1f);
            var col = new Color(Warm.r * b, Warm.g * b, Warm.b * b, 1f);
            if (optics.Active) col = new Color(
                col.r * optics.Scale.r, col.g * optics.Scale.g, col.b * optics.Scale.b, 1f);
            // Both properties are written when present, so whichever one the chosen shader reads
            // gets the colour; the tint copy is halved.
            if (_material.HasProperty(TintColorId))
                _material.SetColor(TintColorId, col * 0.5f);
            if (_material.HasProperty(ColorId))
                _material.SetColor(ColorId, col);
            // Logs once per marker, on its first shown frame.
            if (!_shownLogged)
            {
                _shownLogged = true;
                UnityEngine.Debug.Log(Tag + " cam=" + _flightId
                    + " target marker first shown: proxyDistance=" + dist.ToString("F0")
                    + "m of range=" + rangeM.ToString("F0")
                    + "m size=" + size.ToString("G3") + "m ("
                    + SizePixels.ToString("F0") + "px at fov="
                    + fovDeg.ToString("G4") + " over " + renderHeight
                    + " rows) stationExtent=" + station.Magnitude.ToString("F0") + "m");
            }
        }

        // Called by the hooks around each local camera's own render: the
        // marker is one transform, so it is enabled only while a local
        // camera renders and hidden the rest of the frame.
        internal void SetVisible(bool on)
        {
            // Combined with _show so a hook cannot show the marker on a frame Place hid it.
            if (_renderer != null) _renderer.enabled = on && _show;
        }

        public void Dispose()
        {
            // Hooks sit on camera objects this class does not own, so each is destroyed on its
            // own.
            foreach (var h in _hooks) if (h != null) UnityEngine.Object.Destroy(h);
            _hooks.Clear();
            if (_go != null) UnityEngine.Object.Destroy(_go);
            // Mesh, material and texture were created with new, so destroying _go does not free
            // them.
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_material != null) UnityEngine.Object.Destroy(_material);
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
        }

        static Mesh BuildQuad()
        {
            var mesh = new Mesh { name = "Kerbcast_TargetMarkerQuad" };
            // Unit quad centred on the origin in the XY plane, so localScale equals its side in
            // metres.
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(0f, 1f), new Vector2(1f, 1f),
            };
            // Double-sided: the backface is the same texture, so the sprite
            // can never turn see-through from either side.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1, 0, 1, 2, 2, 1, 3 };
            // Set by hand, covering the quad with margin and giving the flat mesh a non-zero
            // depth.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            return mesh;
        }

        static float Dot(float x, float y)
        {
            // c = 7.5 is the centre of the 16-pixel grid and r is distance in units of c. Alpha is
            // 1 out to r = 0.4 (3 px), falls linearly, and reaches 0 only at r = 1.4, so only the
            // corners (r ≈ 1.41) go dark; an edge-middle pixel keeps about 0.4.
            const float c = (TexSize - 1) * 0.5f;
            var r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
            return Mathf.Clamp01(1.4f - r);
        }

        // Mean per-pixel energy (squared alpha) of the dot texture.
        internal static double DotEnergy()
        {
            var e = 0.0;
            for (var y = 0; y < TexSize; y++)
                for (var x = 0; x < TexSize; x++)
                {
                    var d = Dot(x, y);
                    e += d * d;
                }
            // Divides by 256, the pixel count, and uses the same Dot as BuildDot so it matches the
            // texture.
            return e / (TexSize * TexSize);
        }

        internal static Texture2D BuildDot()
        {
            var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false)
            { name = "Kerbcast_TargetMarkerDot" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;  // conical edge halves, not steps
            for (var y = 0; y < TexSize; y++)
                for (var x = 0; x < TexSize; x++)
                {
                    var a = Dot(x, y);
                    // Colour repeats alpha, so additive shaders and alpha-blended shaders both see
                    // the same falloff.
                    tex.SetPixel(x, y, new Color(a, a, a, a));
                }
            // No mipmap rebuild, and the CPU copy is released, so the texture cannot be read or
            // written from script afterwards.
            tex.Apply(false, true);
            return tex;
        }
    }

    // Per-camera render hook: toggles the shared marker while the owning
    // local camera renders (always on KSP's main thread).
    internal sealed class MarkerRenderHook : MonoBehaviour
    {
        internal CommandCameraMarker Marker;

        /// <summary>
        /// Enabled in pre-cull because a renderer that is disabled when culling runs is not drawn
        /// by that camera.
        /// </summary>
        void OnPreCull() { Marker?.SetVisible(true); }
        void OnPostRender()
        {
            // Disabled after this camera renders so cameras without a hook do not draw it later in
            // the frame.
            Marker?.SetVisible(false);
        }
    }
}
