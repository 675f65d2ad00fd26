using System;
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Draws a body's scaled-space sphere at the lens-relative position and size the caller
    /// gives, using the body's own scaled material and property block. The scaled mesh is
    /// copied once with every vertex pushed onto a true sphere of the body's local radius.
    /// </summary>
    internal sealed class CommandCameraStationGround : IDisposable
    {
        // Source scaled mesh -> its spherical copy. Shared by every instance, so each mesh
        // is copied once per game, not once per frame.
        private static readonly Dictionary<Mesh, Sphere> Spheres = new Dictionary<Mesh, Sphere>();

        private struct Sphere
        {
            public Mesh Mesh;
            public float LocalRadius;
        }

        private readonly GameObject _go;
        private readonly MeshFilter _filter;
        private readonly MeshRenderer _renderer;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public CommandCameraStationGround(uint flightId)
        {
            _go = new GameObject("Kerbcast_" + flightId + "_StationGround");
            _filter = _go.AddComponent<MeshFilter>();
            _renderer = _go.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            // Stays hidden until the first Show that succeeds.
            _renderer.enabled = false;
        }

        /// <summary>Draw the sphere for this frame. Returns null on success, otherwise a
        /// short reason why the body cannot be drawn.</summary>
        public string Show(CelestialBody body, Vector3 lens, Vector3 lensToCentre,
                           double sphereRadiusUnits)
        {
            GameObject scaled = body.scaledBody;
            Renderer sourceRenderer = scaled != null ? scaled.GetComponent<Renderer>() : null;
            MeshFilter scaledFilter = scaled != null ? scaled.GetComponent<MeshFilter>() : null;
            Mesh sphereMesh = scaledFilter != null ? scaledFilter.sharedMesh : null;
            if (sourceRenderer == null || sphereMesh == null) return "no scaled mesh";
            if (!sphereMesh.isReadable) return "scaled mesh not readable";
            Sphere sphere;
            if (!SphereFor(body, sphereMesh, scaled.transform.lossyScale.x, out sphere))
                return "scaled mesh could not be copied";
            _filter.sharedMesh = sphere.Mesh;
            _renderer.sharedMaterial = sourceRenderer.sharedMaterial;
            // The body's per-renderer shader properties go with the material, so the copy shades
            // like the scaled body.
            sourceRenderer.GetPropertyBlock(_block);
            _renderer.SetPropertyBlock(_block);
            // Taking the scaled body's layer lets cameras that cull by layer see the copy wherever
            // they see the body.
            _go.layer = scaled.layer;
            Transform t = _go.transform;
            t.position = lens + lensToCentre;
            t.rotation = scaled.transform.rotation;
            // The copy's vertices sit at LocalRadius, so this scale gives it a radius of
            // sphereRadiusUnits. For example, a LocalRadius of 2000 and 10 units gives a scale of
            // 0.005.
            t.localScale = Vector3.one * (float)(sphereRadiusUnits / sphere.LocalRadius);
            _renderer.enabled = true;
            return null;
        }

        public void Hide()
        {
            if (_renderer != null) _renderer.enabled = false;
        }

        public void Dispose()
        {
            // Destroy is deferred to the end of the frame, and the cached sphere mesh is shared
            // and stays.
            if (_go != null) UnityEngine.Object.Destroy(_go);
        }

        private static bool SphereFor(CelestialBody body, Mesh mesh, float meshScale,
                                      out Sphere sphere)
        {
            // A cached copy that Unity has since destroyed compares equal to null and is copied
            // again.
            if (Spheres.TryGetValue(mesh, out sphere) && sphere.Mesh != null) return true;
            // Also rejects NaN, which fails every comparison, so the division below never sees a
            // zero or NaN scale.
            if (!(meshScale > 0)) return false;
            try
            {
                // The body's radius in scaled space, divided by the scaled object's scale,
                // gives the radius in the mesh's own units.
                float localRadius = (float)(body.Radius / ScaledSpace.ScaleFactor / meshScale);
                Mesh copy = UnityEngine.Object.Instantiate(mesh);
                copy.name = mesh.name + "_StationGround";
                Vector3[] v = copy.vertices;
                // Puts every vertex exactly localRadius from the mesh origin, whatever its
                // distance was before.
                for (int i = 0; i < v.Length; i++) v[i] = v[i].normalized * localRadius;
                copy.vertices = v;
                copy.RecalculateBounds();
                sphere = new Sphere { Mesh = copy, LocalRadius = localRadius };
                Spheres[mesh] = sphere;
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Kerbcast][CMDCAM] event=station-ground body="
                                 + body.bodyName + " copy threw: " + ex);
                return false;
            }
        }
    }
}
