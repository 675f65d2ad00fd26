/*
 * Builds the two procedural effect meshes: a unit hemisphere dome with its pole on +Z, and a tube
 * along +Z whose radius narrows linearly to zero. Each method fills vertex and UV arrays ring by
 * ring, then stitches each pair of adjacent rings into two triangles per cell, switching to 32-bit
 * indices above 65535 vertices. The dome lets Unity derive normals and bounds; the tube sets
 * radial normals and a fixed bounds box itself. The methods share no state, and each call returns
 * a new Mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Procedural mesh builders for Kerbcast's VFX: the bowshock dome and the tapered trail tube.
    /// </summary>
    internal static class FxMeshes
    {
        // Unit-radius UV hemisphere with its pole on +Z, 32 latitude bands by 64 longitude
        // bins; each ring repeats its first vertex so the u coordinate runs to 1.
        public static Mesh BuildDome()
        {
            const int stacks = 32;   // lat bands pole -> equator
            const int sectors = 64;  // lon bins
            int ringLen = sectors + 1;

            // One pole vertex plus 32 rings of 65, so 32 * 65 + 1 = 2081 vertices.
            int vertCount = (stacks * ringLen) + 1;
            var verts = new Vector3[vertCount];
            var uvs = new Vector2[vertCount];

            // The apex sits alone at index 0 with UV (0.5, 1); ring vertices start at index 1.
            verts[0] = new Vector3(0f, 0f, 1f);
            uvs[0] = new Vector2(0.5f, 1f);

            for (int s = 1; s <= stacks; s++)
            {
                // Theta is measured from the pole, and s starts at 1, so the first ring already
                // lies off the apex; s = 32 gives pi/2, the equator ring at z = 0.
                float theta = ((float)s / stacks) * Mathf.PI * 0.5f;     // [0, pi/2]
                float sinT = Mathf.Sin(theta);
                float cosT = Mathf.Cos(theta);

                for (int k = 0; k < ringLen; k++)
                {
                    float phi = ((float)k / sectors) * Mathf.PI * 2f;
                    // Skips the apex, then whole rings: for s = 2, k = 3 the index is 1 + 65 + 3 =
                    // 69.
                    int idx = 1 + ((s - 1) * ringLen) + k;
                    verts[idx] = new Vector3(sinT * Mathf.Cos(phi), sinT * Mathf.Sin(phi), cosT);
                    // V runs from 1 at the apex down to 0 at the equator.
                    uvs[idx] = new Vector2((float)k / sectors, 1f - ((float)s / stacks));
                }
            }

            var tris = new List<int>();

            // Pole fan: each lon bin joins the +Z apex.
            for (int k = 0; k < sectors; k++)
            {
                tris.Add(0);
                tris.Add(1 + k);
                // At k = 63 this reaches index 64, the repeated seam vertex, so the fan closes
                // without wrapping back to index 1.
                tris.Add(1 + k + 1);
            }

            // Body: quad between each pair of adjacent stacks, two triangles per cell, same
            // winding as the fan.
            for (int s = 1; s < stacks; s++)
            {
                // With s < stacks this gives 31 bands between the 32 rings.
                int rowA = 1 + ((s - 1) * ringLen);
                int rowB = 1 + (s * ringLen);
                for (int k = 0; k < sectors; k++)
                {
                    tris.Add(rowA + k);
                    tris.Add(rowB + k);
                    tris.Add(rowA + k + 1);
                    tris.Add(rowA + k + 1);
                    tris.Add(rowB + k);
                    tris.Add(rowB + k + 1);
                }
            }

            var mesh = new Mesh { name = "Kerbcast Bowshock Dome" };
            if (vertCount > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh BuildTaperedTube(float startRadius, float length, int lengthSeg, int radialSeg)
        {
            // One extra vertex per ring and per column for the seam, e.g. 8 by 16 segments gives 9
            // * 17 = 153 vertices.
            int vs_count = (lengthSeg + 1) * (radialSeg + 1);
            var verts = new Vector3[vs_count];
            var norms = new Vector3[vs_count];
            var uvs = new Vector2[vs_count];

            for (int i = 0; i <= lengthSeg; i++)
            {
                float t_div = (float)i / lengthSeg;
                float z_val = t_div * length;
                // The radius falls from startRadius at z = 0 to 0 at z = length, so the last ring
                // collapses to a point.
                float rad = Mathf.Lerp(startRadius, 0.0f, t_div);

                for (int j = 0; j <= radialSeg; j++)
                {
                    float u_div = (float)j / radialSeg;
                    float theta = u_div * Mathf.PI * 2f;

                    float sin_t = Mathf.Sin(theta);
                    float cos_t = Mathf.Cos(theta);

                    int idx = i * (radialSeg + 1) + j;
                    verts[idx] = new Vector3(cos_t * rad, sin_t * rad, z_val);
                    // Normals are purely radial and ignore the slope of the taper.
                    norms[idx] = new Vector3(cos_t, sin_t, 0f);
                    uvs[idx] = new Vector2(u_div, t_div);
                }
            }

            int[] tris = new int[lengthSeg * radialSeg * 6];
            int t_idx = 0;

            for (int i = 0; i < lengthSeg; i++)
            {
                for (int j = 0; j < radialSeg; j++)
                {
                    int row1 = (i * (radialSeg + 1)) + j;
                    int row1_next = row1 + 1;
                    int row2 = ((i + 1) * (radialSeg + 1)) + j;
                    int row2_next = row2 + 1;

                    tris[t_idx++] = row1;
                    tris[t_idx++] = row2;
                    tris[t_idx++] = row1_next;

                    tris[t_idx++] = row1_next;
                    tris[t_idx++] = row2;
                    tris[t_idx++] = row2_next;
                }
            }

            var mesh = new Mesh { name = "Kerbcast Trail Tube" };
            if (vs_count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = uvs;
            mesh.triangles = tris;

            // A fixed 10000-unit cube about the origin stands in for recalculated bounds, so
            // culling tests this box rather than the actual vertices.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 10000f);

            return mesh;
        }
    }
}
