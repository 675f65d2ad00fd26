using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Kerbcast
{
    // the dish's points of light: one mesh of camera-facing quads, one per craft drawn as a point
    internal sealed class PointBatch : System.IDisposable
    {
        public const double MinPx = 2.0;
        private const double PreferredDistance = 5000.0;
        private static readonly Color Warm = new Color(1f, 0.94f, 0.82f, 1f);

        private readonly GameObject _go;
        private readonly MeshRenderer _renderer;
        private readonly Mesh _mesh;
        private readonly Material _material;
        private readonly Texture2D _texture;
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<Color> _colors = new List<Color>();
        private readonly List<int> _triangles = new List<int>();

        private static readonly int TintColorId = Shader.PropertyToID("_TintColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private const double MinUlps = 4.0;

        private PointBatch(int layer, Shader shader)
        {
            // The material and mesh are owned by this batch and destroyed in Dispose with the game
            // object.
            _texture = CommandCameraMarker.BuildDot();
            _material = new Material(shader)
            {
                mainTexture = _texture,
            };
            // Either property may be absent depending on which shader was found, so each is set
            // only when present.
            if (_material.HasProperty(TintColorId)) _material.SetColor(TintColorId, new Color(0.5f, 0.5f, 0.5f, 0.5f));
            if (_material.HasProperty(ColorId)) _material.SetColor(ColorId, Color.white);

            _mesh = new Mesh { name = "Kerbcast_PointsOfLight" };
            // Rewritten every frame, so the mesh is marked for frequent updates.
            _mesh.MarkDynamic();

            _go = new GameObject("Kerbcast_PointsOfLight") { layer = layer };
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = _go.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            // off until the dish uses its point of light
            _renderer.enabled = false;
        }

        public static PointBatch Create(Camera cam)
        {
            int layer = CommandCameraMarker.PickLayer(cam.cullingMask);
            // Without a layer the camera draws, a point could not be seen, so no batch is made.
            if (layer < 0) return null;
            Shader shader = CommandCameraMarker.FindShader();
            if (shader == null)
            {
                Debug.LogWarning("[Kerbcast][PICTURE] points of light off: none of " + string.Join(", ", CommandCameraMarker.ShaderNames) + " found");
                return null;
            }
            return new PointBatch(layer, shader);
        }

        public void Begin() { _vertices.Clear(); _uv.Clear(); _colors.Clear(); _triangles.Clear(); }

        // One lit point: a square centred on `toward`, `acrossPx` pixels across on this camera.
        // `toward` is the unit from the dish to the craft and `rangeM` the distance to it
        public void Add(in CullView view, DVec3 toward, double rangeM, double acrossPx, float brightness)
        {
            // The angle the quad spans from the eye in this direction.
            double pixelAt = view.RadPerPxToward(toward) * acrossPx;
            // The quad is kept within the eye's distance from the world origin plus
            // PreferredDistance, which limits float precision loss far from the origin.
            double far = view.Eye.Magnitude + PreferredDistance;
            // The quad is drawn nearer than the craft at a distance kept at least MinUlps float
            // steps apart; a fixed angular size keeps its pixel size the same at any distance.
            double distance = CommandCameraMath.ImpostorDistance(rangeM, PreferredDistance, pixelAt, far, MinUlps);

            DVec3 c = view.Eye + toward * distance;
            // Half the side length at that distance, so the square spans acrossPx pixels.
            double half = 0.5 * pixelAt * distance;
            DVec3 across = view.Right * half;
            DVec3 up = view.Up * half;

            int b = _vertices.Count;
            _vertices.Add(F(c - across - up));
            _vertices.Add(F(c + across - up));
            _vertices.Add(F(c - across + up));
            _vertices.Add(F(c + across + up));

            _uv.Add(new Vector2(0f, 0f));
            _uv.Add(new Vector2(1f, 0f));
            _uv.Add(new Vector2(0f, 1f));
            _uv.Add(new Vector2(1f, 1f));

            // Brightness scales colour, not alpha, so a dim point fades toward black.
            var warm = new Color(Warm.r * brightness, Warm.g * brightness, Warm.b * brightness, 1f);
            for (int i = 0; i < 4; i++) _colors.Add(warm);

            // two triangle pairs with opposite winding: a point of light has no back face, so
            // it must read from whichever side the dish is on without depending on a cull state
            _triangles.Add(b + 0); _triangles.Add(b + 2); _triangles.Add(b + 1);
            _triangles.Add(b + 2); _triangles.Add(b + 3); _triangles.Add(b + 1);
            _triangles.Add(b + 0); _triangles.Add(b + 1); _triangles.Add(b + 2);
            _triangles.Add(b + 2); _triangles.Add(b + 1); _triangles.Add(b + 3);
        }

        public void End()
        {
            _mesh.Clear();
            // past the 16-bit index ceiling the mesh needs 32-bit indices
            if (_vertices.Count > 65000) _mesh.indexFormat = IndexFormat.UInt32;
            _mesh.SetVertices(_vertices);
            _mesh.SetUVs(0, _uv);
            _mesh.SetColors(_colors);
            // Bounds are not computed from vertices because the next line sets them.
            _mesh.SetTriangles(_triangles, 0, false);
            // huge bounds, so the renderer is never culled
            _mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e9f);
        }

        public void SetVisible(bool on) { if (_renderer != null) _renderer.enabled = on; }

        public void Dispose()
        {
            if (_go != null) Object.Destroy(_go);
            if (_mesh != null) Object.Destroy(_mesh);
            if (_material != null) Object.Destroy(_material);
            if (_texture != null) Object.Destroy(_texture);
        }

        private static Vector3 F(DVec3 v) { return new Vector3((float)v.X, (float)v.Y, (float)v.Z); }
    }
}
