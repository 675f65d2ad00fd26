/*
 * Builds two procedural meshes for the aero effects: a hemisphere dome and an open tube that
 * narrows to a point. Each builder fills vertex and UV arrays, then an index list of triangles. If
 * the vertex count exceeds what 16-bit indices can address, it switches to 32-bit indices before
 * assigning them, and it returns a new Mesh on every call. The dome's normals and bounds are
 * computed from its geometry, while the tube's are set by hand.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Runtime meshes for the aero shock/wake: a unit hemisphere dome opening along +Z and an open,
    /// linearly tapering tube.
    /// </summary>
    internal static class FxMeshes
    {
        /// <summary>
        /// A unit hemisphere with its pole at +Z: 32 latitude rings of 65 vertices each (the seam
        /// duplicated), plus the pole vertex.
        /// </summary>
        public static Mesh BuildDome()
        {
            const int pg = 65;       // vertices per ring, seam included
            const int ng = pg - 1;   // longitude segments
            const int rings = 32;
            // 32 rings of 65 vertices plus the pole gives 2081 vertices, so the dome stays within
            // 16-bit indices.
            int vertexTotal = rings * pg + 1;

            var vertices = new Vector3[vertexTotal];
            var uv = new Vector2[vertexTotal];
            // The pole is index 0, so ring vertices start at index 1.
            vertices[0] = new Vector3(0f, 0f, 1f);
            uv[0] = new Vector2(0.5f, 1f);
            for (int lat = 1; lat <= rings; lat++)
            {
                // Theta runs from pi/64 at ring 1 to pi/2 at ring 32, so the last ring lies in the
                // z = 0 plane and forms the dome's open rim.
                float theta = lat / (float)rings * Mathf.PI * 0.5f;
                float sinT = Mathf.Sin(theta);
                float cosT = Mathf.Cos(theta);
                for (int lon = 0; lon < pg; lon++)
                {
                    // At lon = 64 the azimuth is 2*pi, which is the same position as lon = 0 but
                    // with u = 1, so texture coordinates do not jump back to 0 across the seam.
                    float azimuth = lon / (float)ng * Mathf.PI * 2f;
                    int vi = 1 + (lat - 1) * pg + lon;
                    vertices[vi] = new Vector3(sinT * Mathf.Cos(azimuth), sinT * Mathf.Sin(azimuth), cosT);
                    uv[vi] = new Vector2(lon / (float)ng, 1f - lat / (float)rings);
                }
            }

            // Cap fan plus the quads between rings, two triangles per quad
            var triangles = new List<int>();
            // The cap fan joins the pole to consecutive vertices of ring 1, reaching the seam
            // duplicate at index 65.
            for (int j = 0; j < ng; j++)
            {
                triangles.Add(0);
                triangles.Add(1 + j);
                triangles.Add(1 + j + 1);
            }
            for (int lat = 1; lat < rings; lat++)
            {
                // Row is ring lat and next is the ring one step further from the pole; each quad
                // spans two neighbours on both rings.
                int row = 1 + (lat - 1) * pg;
                int next = 1 + lat * pg;
                for (int j = 0; j < ng; j++)
                {
                    triangles.Add(row + j);
                    triangles.Add(next + j);
                    triangles.Add(row + j + 1);
                    triangles.Add(row + j + 1);
                    triangles.Add(next + j);
                    triangles.Add(next + j + 1);
                }
            }

            var mesh = new Mesh { name = "Kerbcast Bowshock Dome" };
            if (vertexTotal > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// An open tube along +Z of the given length, its radius tapering linearly from
        /// <paramref name="startRadius"/> to zero, normals radially outward, no cap discs.
        /// </summary>
        public static Mesh BuildTaperedTube(float startRadius, float length, int lengthSeg, int radialSeg)
        {
            int rowCount = lengthSeg + 1;
            int ringLen = radialSeg + 1; // close seam
            int count = rowCount * ringLen;
            var vertices = new Vector3[count];
            var normals = new Vector3[count];
            var uv = new Vector2[count];
            // Each of the lengthSeg by radialSeg quads takes two triangles, which is six indices.
            var triangles = new int[lengthSeg * radialSeg * 6];

            for (int i = 0; i < rowCount; i++)
            {
                // Example: with startRadius 2 and lengthSeg 4, the rows sit at t = 0, 0.25, 0.5,
                // 0.75 and 1 with radii 2, 1.5, 1, 0.5 and 0, so the last ring collapses to a
                // single point at z = length.
                float t = (float)i / lengthSeg;
                float z = t * length;
                float radius = Mathf.Lerp(startRadius, 0.0f, t);
                for (int j = 0; j < ringLen; j++)
                {
                    float u = (float)j / radialSeg;
                    float angle = u * Mathf.PI * 2f;
                    float cosA = Mathf.Cos(angle);
                    float sinA = Mathf.Sin(angle);
                    int vi = i * ringLen + j;
                    vertices[vi] = new Vector3(cosA * radius, sinA * radius, z);
                    normals[vi] = new Vector3(cosA, sinA, 0f);
                    uv[vi] = new Vector2(u, t);
                }
            }

            int wi = 0;
            for (int i = 0; i < lengthSeg; i++)
            {
                int row = i * ringLen;
                int next = (i + 1) * ringLen;
                for (int j = 0; j < radialSeg; j++)
                {
                    int a = row + j;
                    int b = row + j + 1;
                    int c = next + j;
                    int d = next + j + 1;
                    triangles[wi++] = a;
                    triangles[wi++] = c;
                    triangles[wi++] = b;
                    triangles[wi++] = b;
                    triangles[wi++] = c;
                    triangles[wi++] = d;
                }
            }
            var mesh = new Mesh { name = "Kerbcast Trail Tube" };
            // Example: lengthSeg and radialSeg of 255 give 256 × 256 = 65536 vertices, one more
            // than 16-bit indices allow, so this switches to 32-bit.
            if (count > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.triangles = triangles;
            // The bounds are a fixed cube of size 10000 centred on the origin, not computed from
            // the vertices, so they do not change with startRadius or length.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 10000f);
            return mesh;
        }
    }
}
