// Stand-in for the engine's UnityEngine.dll, for building and running the mod here; not the engine.
// Renderers, meshes, materials, shaders, textures and the GPU readback. Drawing draws nothing:
// a RenderTexture is a byte buffer of its size and format, a readback hands those bytes back.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Material sharedMaterial { get; set; }

        /// <summary>World bounds: the mesh's local bounds through the transform, where there is a mesh.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = LocalMesh();
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds lb = m.bounds;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                Vector3 e = lb.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }

        internal virtual Mesh LocalMesh() => GetComponent<MeshFilter>()?.sharedMesh;

        private readonly Dictionary<int, object> m_block = new Dictionary<int, object>();

        /// <summary>Keeps a copy of the block's values (null clears them).</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block.Clear();
            if (properties != null) foreach (var kv in properties.m_values) m_block[kv.Key] = kv.Value;
        }

        /// <summary>Fills the block with this renderer's values, replacing what it held.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_values.Clear();
            foreach (var kv in m_block) dest.m_values[kv.Key] = kv.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        /// <summary>
        /// No setter here, so the mesh stays null and the bounds of such a renderer are a point at
        /// its position; in Unity a skinned mesh renderer's shared mesh can be set.
        /// </summary>
        public Mesh sharedMesh { get; }
        internal override Mesh LocalMesh() => sharedMesh;
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightType { Directional = 1 }
    public enum LightShadows { }

    public enum LightRenderMode { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
    }

    public sealed class Projector : Behaviour
    {
        public int ignoreLayers { get; set; }
    }

    public sealed class LensFlare : Behaviour
    {
        /// <summary>
        /// Always 1 and read-only here; in Unity a lens flare's brightness can be set.
        /// </summary>
        public float brightness { get; } = 1f;
    }

    public static class RenderSettings
    {
        public static float reflectionIntensity { get; set; } = 1f;
        public static DefaultReflectionMode defaultReflectionMode { get; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private int[] m_triangles = new int[0];

        public Mesh() { }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        /// <summary>Setting the triangles recalculates the bounds, as the engine does.</summary>
        public int[] triangles { get => (int[])m_triangles.Clone(); set { m_triangles = (int[])(value ?? new int[0]).Clone(); RecalculateBounds(); } }

        // Normals, UVs and colours only feed drawing, which draws nothing: they are not kept.
        public Vector3[] normals { set { } }
        public Vector2[] uv { set { } }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetColors(List<Color> c) { }
        public void RecalculateNormals() { }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true)
        {
            m_triangles = t.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void MarkDynamic() { }
        public void Clear() { m_vertices = new Vector3[0]; m_triangles = new int[0]; bounds = default(Bounds); }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default(Bounds); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, float> s_globalFloats = new Dictionary<int, float>();
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        private readonly List<(string name, ShaderPropertyType type)> m_properties = new List<(string, ShaderPropertyType)>();

        /// <summary>The properties the engine's built-in shaders the mod names declare.</summary>
        private static readonly Dictionary<string, (string, ShaderPropertyType)[]> s_builtIn = new Dictionary<string, (string, ShaderPropertyType)[]>
        {
            ["Hidden/Internal-Colored"] = new[] { ("_Color", ShaderPropertyType.Color), ("_SrcBlend", ShaderPropertyType.Float), ("_DstBlend", ShaderPropertyType.Float), ("_ZWrite", ShaderPropertyType.Float), ("_ZTest", ShaderPropertyType.Float), ("_Cull", ShaderPropertyType.Float), ("_ZBias", ShaderPropertyType.Float) },
        };

        private Shader(string name)
        {
            this.name = name;
            if (s_builtIn.TryGetValue(name, out var props)) m_properties.AddRange(props);
        }

        public int GetPropertyCount() => m_properties.Count;
        public string GetPropertyName(int index) => m_properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => m_properties[index].type;
        internal bool Declares(int id) => m_properties.Exists(p => PropertyToID(p.name) == id);

        /// <summary>Every name finds a shader, as the engine's built-in and loaded shaders are all present here.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any name not seen before makes a new shader here; in Unity, Shader.Find returns null
            // for a name it cannot find.
            if (!s_shaders.TryGetValue(name, out Shader s) || !s) s_shaders[name] = s = new Shader(name);
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(int id, float value) => s_globalFloats[id] = value;
        public static float GetGlobalFloat(int id) => s_globalFloats.TryGetValue(id, out float v) ? v : 0f;

        internal static void ResetAll() { s_globalFloats.Clear(); s_shaders.Clear(); }
    }

    public class Material : Object
    {
        private readonly MaterialPropertyBlock m_values = new MaterialPropertyBlock();
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Shader shader { get; }
        /// <summary>
        /// Always 2000 and read-only here; in Unity a material's render queue can be set, and by
        /// default it is the shader's queue.
        /// </summary>
        public int renderQueue { get; } = 2000;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => m_values.m_values[MainTexId] = value; }

        /// <summary>A property the shader declares, or one set on this material (shaders' own lists are not known here).</summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => (shader != null && shader.Declares(id)) || m_values.m_values.ContainsKey(id);

        public void SetInt(string name, int v) => m_values.SetFloat(Shader.PropertyToID(name), v);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => m_values.GetFloat(id);
        public void SetColor(int id, Color v) => m_values.SetColor(id, v);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => m_values.GetColor(id);
        public Texture GetTexture(string name) => m_values.m_values.TryGetValue(Shader.PropertyToID(name), out object v) ? v as Texture : null;

        /// <summary>Readies the material for GL drawing; nothing is drawn, so it always succeeds.</summary>
        public bool SetPass(int pass) => true;
    }

    /// <summary>Per-renderer values: floats, colours and vectors by property id.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public bool isEmpty => m_values.Count == 0;

        public void SetFloat(int id, float v) => m_values[id] = v;
        public float GetFloat(int id) => m_values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetColor(int id, Color v) => m_values[id] = v;
        public Color GetColor(int id) => m_values.TryGetValue(id, out object v) && v is Color c ? c : default(Color);
        public void SetVector(int id, Vector4 v) => m_values[id] = v;
        public Vector4 GetVector(int id) => m_values.TryGetValue(id, out object v) && v is Vector4 w ? w : default(Vector4);
    }

    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }

    /// <summary>A texture (no GPU object here).</summary>
    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; } = 1;
        public bool isReadable => true;

        /// <summary>The texture's native handle; its instance id here (no GPU object).</summary>
        public IntPtr GetNativeTexturePtr() => new IntPtr(GetInstanceID());
    }

    /// <summary>A texture whose pixels are colours in memory, kept at 8 bits a channel as its formats store them.</summary>
    public sealed class Texture2D : Texture
    {
        private readonly Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            m_pixels = new Color[width * height];
        }

        public int mipmapCount { get; }

        public void SetPixel(int x, int y, Color c)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            m_pixels[y * width + x] = new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
        }

        private static float Q(float v) => (float)Math.Round(Mathf.Clamp01(v) * 255f) / 255f;

        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge here, whatever wrapMode
        /// says; in Unity they are clamped or repeated according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        /// <summary>Copies pixels of RenderTexture.active (rows from the bottom) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt.GetPixel((int)source.x + x, (int)source.y + y));
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length && i < width * height; i++) SetPixel(i % width, i / width, colors[i]);
        }

        /// <summary>Uploads to the GPU in the engine; nothing to do here.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_temporary = new List<RenderTexture>();
        private bool m_created;
        private byte[] m_data = new byte[0];

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            base.width = width;
            base.height = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor { width = width, height = height, colorFormat = format, depthBufferBits = depth, msaaSamples = antiAliasing };

        public int depth { get; }
        public RenderTextureFormat format { get; }
        public int antiAliasing { get; set; } = 1;

        /// <summary>Bytes per pixel of the format (ARGBHalf 8, ARGBFloat 16, else 4).</summary>
        internal int BytesPerPixel => format == RenderTextureFormat.ARGBHalf ? 8 : format == RenderTextureFormat.ARGBFloat ? 16 : 4;

        /// <summary>Allocates the pixel buffer (width * height * bytes per pixel).</summary>
        public bool Create()
        {
            if (!m_created) { m_data = new byte[width * height * BytesPerPixel]; m_created = true; }
            return true;
        }
        public void Release() => Free();
        private void Free() { m_created = false; m_data = new byte[0]; }

        /// <summary>The pixel at (x, y) from the buffer: RGBA bytes, halfs or floats by the format.</summary>
        internal Color GetPixel(int x, int y)
        {
            byte[] b = Bytes;
            if (x < 0 || y < 0 || x >= width || y >= height) return Color.clear;
            int n = BytesPerPixel, i = (y * width + x) * n;
            var c = new float[4];
            for (int k = 0; k < 4; k++)
                c[k] = n == 16 ? BitConverter.ToSingle(b, i + 4 * k) : n == 8 ? HalfToFloat(BitConverter.ToUInt16(b, i + 2 * k)) : b[i + k] / 255f;
            return new Color(c[0], c[1], c[2], c[3]);
        }

        private static float HalfToFloat(ushort h)
        {
            int sign = h >> 15, exp = (h >> 10) & 0x1f, man = h & 0x3ff;
            double v = exp == 0 ? man * Math.Pow(2, -24) : exp == 31 ? (man == 0 ? double.PositiveInfinity : double.NaN) : (1 + man / 1024.0) * Math.Pow(2, exp - 15);
            return (float)(sign != 0 ? -v : v);
        }

        /// <summary>The buffer, allocated when first used (as the engine creates a texture on first use).</summary>
        internal byte[] Bytes { get { Create(); return m_data; } }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            RenderTexture rt = s_temporary.Find(t => t && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format);
            if (rt != null) { s_temporary.Remove(rt); return rt; }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }
        public static RenderTexture GetTemporary(RenderTextureDescriptor d)
        {
            RenderTexture rt = GetTemporary(d.width, d.height, d.depthBufferBits, d.colorFormat);
            rt.antiAliasing = d.msaaSamples;
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) s_temporary.Add(temp); }

        internal override void DestroyNow()
        {
            if (active == this) active = null;
            Free();
            base.DestroyNow();
        }

        internal static void ResetAll() { active = null; s_temporary.Clear(); }
    }

    /// <summary>A render texture's size and format.</summary>
    public struct RenderTextureDescriptor
    {
        internal int width, height, depthBufferBits, msaaSamples;
        internal RenderTextureFormat colorFormat;
    }

    /// <summary>A GPU buffer; only its native handle is asked for.</summary>
    public sealed class ComputeBuffer
    {
        private static long s_nextNative = 0x100000;
        private readonly long m_native = ++s_nextNative;
        public IntPtr GetNativeBufferPtr() => new IntPtr(m_native);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's bytes to the destination where their sizes match (no filtering here).</summary>
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, new Vector2(1f, 1f), new Vector2(0f, 0f));

        /// <summary>
        /// Copies with a vertical flip when scale.y is negative (the flip the mod asks for);
        /// other scales and offsets copy unchanged.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null || dest == null) return;
            // A source that is not a RenderTexture, such as a Texture2D, copies nothing here,
            // while Unity blits from any texture.
            if (!(source is RenderTexture rs)) return;
            byte[] src = rs.Bytes, dst = dest.Bytes;
            // When the two buffers differ in size or format, or the source is empty, the
            // destination is left as it was here; in Unity the source is scaled to fill the
            // destination.
            if (src.Length != dst.Length || src.Length == 0) return;
            if (ReferenceEquals(src, dst)) src = (byte[])src.Clone();
            int row = dst.Length / Math.Max(1, dest.height);
            for (int y = 0; y < dest.height; y++)
            {
                int sy = scale.y < 0f ? dest.height - 1 - y : y;
                Buffer.BlockCopy(src, sy * row, dst, y * row, row);
            }
        }

    }

    /// <summary>Immediate-mode drawing: accepted and drawn nowhere.</summary>
    public static class GL
    {
        public const int QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void TexCoord2(float x, float y) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RenderEventFn(int eventId);

        /// <summary>Calls a native plugin's render-event function with the event id (no render thread here).</summary>
        public static void IssuePluginEvent(IntPtr callback, int eventID)
        {
            if (callback != IntPtr.Zero) Marshal.GetDelegateForFunctionPointer<RenderEventFn>(callback)(eventID);
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always OpenGLCore here; Unity reports the graphics API it is actually running on.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get; } = GraphicsDeviceType.OpenGLCore;
        /// <summary>
        /// Can be set here, so tests can switch readback support off; in Unity this property is
        /// read-only and reflects the device.
        /// </summary>
        public static bool supportsAsyncGPUReadback { get; set; } = true;
        public static bool graphicsUVStartsAtTop { get; }
    }

    public class Collider : Component { }

    public struct RaycastHit
    {
        public Collider collider { get; }
    }

    public enum QueryTriggerInteraction { Ignore = 1 }

    /// <summary>Physics queries: there is no collision world here, so rays hit nothing.</summary>
    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;
    }

}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLCore = 17 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2 }
    public enum CompareFunction { Always = 8 }
    public enum CullMode { Off = 0 }
    public enum IndexFormat { UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0 }
    public enum DefaultReflectionMode { Skybox = 0 }
    public enum ShaderPropertyType { Color = 0, Float = 2, Range = 3, Texture = 4 }

    /// <summary>A readback of a texture's bytes, done at the end of the frame after the one it was asked in.</summary>
    public struct AsyncGPUReadbackRequest
    {
        private readonly AsyncGPUReadback.Pending m_p;
        internal AsyncGPUReadbackRequest(AsyncGPUReadback.Pending p) { m_p = p; }

        public bool done => m_p == null || m_p.Done;
        public bool hasError => m_p == null || m_p.Error;

        /// <summary>The bytes read, as T (throws before the request is done, as the engine does).</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_p == null || !m_p.Done || m_p.Error) throw new InvalidOperationException("Cannot access the data as it is not available");
            return NativeArray<T>.FromBytes(m_p.Data);
        }

    }

    public static class AsyncGPUReadback
    {
        internal sealed class Pending
        {
            public int Frame;
            public byte[] Data;
            public bool Done, Error;
        }

        private static readonly List<Pending> s_pending = new List<Pending>();

        internal static void Clear() => s_pending.Clear();

        /// <summary>Copies the texture's bytes now; the request reads done at the end of the next frame.</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0)
        {
            var p = new Pending { Frame = Time.frameCount };
            if (src == null || !src) p.Error = true;
            else
            {
                // A texture other than a RenderTexture reads back as zero bytes here, while Unity
                // reads back the GPU data of any texture.
                p.Data = src is RenderTexture rt ? (byte[])rt.Bytes.Clone() : new byte[0];
            }
            s_pending.Add(p);
            return new AsyncGPUReadbackRequest(p);
        }

        /// <summary>End of frame: requests asked before this frame are done.</summary>
        internal static void Complete()
        {
            foreach (Pending p in s_pending.ToArray())
            {
                if (p.Frame >= Time.frameCount && !p.Done) continue;
                s_pending.Remove(p);
                p.Done = true;
            }
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { None = 1 }

    /// <summary>A fixed-length array of structs (managed memory here).</summary>
    public struct NativeArray<T> where T : struct
    {
        private T[] m_items;

        internal static NativeArray<T> FromBytes(byte[] bytes)
        {
            int size = Marshal.SizeOf<T>();
            var a = new NativeArray<T> { m_items = new T[bytes.Length / size] };
            GCHandle h = GCHandle.Alloc(a.m_items, GCHandleType.Pinned);
            try { Marshal.Copy(bytes, 0, h.AddrOfPinnedObject(), a.m_items.Length * size); }
            finally { h.Free(); }
            return a;
        }

        public int Length => m_items?.Length ?? 0;
        public T this[int index] { get => m_items[index]; set => m_items[index] = value; }
        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length) => Array.Copy(src.m_items, srcIndex, dst, dstIndex, length);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.InteropServices.Marshal.SizeOf<T>();
    }

    public static class NativeArrayUnsafeUtility
    {
        /// <summary>An array of the count Ts at the pointer (copied into managed memory here).</summary>
        public static unsafe NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct
        {
            var bytes = new byte[length * UnsafeUtility.SizeOf<T>()];
            if (bytes.Length > 0) System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr(dataPointer), bytes, 0, bytes.Length);
            return NativeArray<T>.FromBytes(bytes);
        }
    }
}
