using System;
using System.Collections.Generic;

namespace Kerbcast
{
    // A bounding-volume hierarchy over a body's mesh, placed at the origin. It is used to
    // test whether a segment is occluded by the mesh.
    public sealed class ScaledMeshOccluder
    {
        private const int LeafSize = 4;

        /// <summary>
        /// Triangles are copied in leaf order, so each leaf's triangles form one contiguous run.
        /// </summary>
        private readonly double[] _tri;       // 9 per triangle, in hierarchy order
        private readonly double[] _box;       // 6 per node: minimum xyz, maximum xyz
        /// <summary>
        /// A non-positive second value marks a leaf: the first value is its start in triangle order
        /// and the second its negated count. Node 0 is the root.
        /// </summary>
        private readonly int[] _node;         // 2 per node: children, or triangle start and negated count

        /// <summary>
        /// Holds the split keys during the build and is released right after it.
        /// </summary>
        private double[] _keys;               // construction only

        public double RMin { get; }
        public double RMax { get; }
        public double RInner { get; }
        public int TriangleCount { get; }

        private readonly List<double> _boxes = new List<double>();
        private readonly List<int> _nodes = new List<int>();
        /// <summary>
        /// Grows by doubling during traversal and is reused, so one instance must not be traversed
        /// by two threads at once.
        /// </summary>
        private int[] _stack = new int[64];

        public ScaledMeshOccluder(IList<DVec3> vertices, IList<int> triangles)
        {
            int count = triangles.Count / 3;
            TriangleCount = count;

            double near = double.MaxValue, far = 0.0;
            for (int i = 0; i < vertices.Count; i++)
            {
                double r = vertices[i].Magnitude;
                if (r < near) near = r;
                if (r > far) far = r;
            }
            RMin = vertices.Count > 0 ? near : 0.0;
            RMax = far;

            // Per-triangle centroids and bounding boxes for the build.
            var order = new int[count];
            var cent = new double[count * 3];
            var bbox = new double[count * 6];
            double gap = double.MaxValue;
            for (int t = 0; t < count; t++)
            {
                order[t] = t;
                DVec3 a = vertices[triangles[3 * t]], b = vertices[triangles[3 * t + 1]], c = vertices[triangles[3 * t + 2]];
                cent[3 * t] = (a.X + b.X + c.X) / 3.0;
                cent[3 * t + 1] = (a.Y + b.Y + c.Y) / 3.0;
                cent[3 * t + 2] = (a.Z + b.Z + c.Z) / 3.0;
                bbox[6 * t] = Math.Min(a.X, Math.Min(b.X, c.X));
                bbox[6 * t + 1] = Math.Min(a.Y, Math.Min(b.Y, c.Y));
                bbox[6 * t + 2] = Math.Min(a.Z, Math.Min(b.Z, c.Z));
                bbox[6 * t + 3] = Math.Max(a.X, Math.Max(b.X, c.X));
                bbox[6 * t + 4] = Math.Max(a.Y, Math.Max(b.Y, c.Y));
                bbox[6 * t + 5] = Math.Max(a.Z, Math.Max(b.Z, c.Z));

                // The distance from the origin to each triangle's plane.
                DVec3 n = DVec3.Cross(b - a, c - a).Normalized;
                // A degenerate triangle gives a normal without length and is left out of the inner
                // radius.
                if (n.Magnitude > 0) gap = Math.Min(gap, Math.Abs(DVec3.Dot(n, a)));
            }
            // The inscribed radius. A segment that enters this sphere is blocked.
            RInner = count > 0 ? Math.Min(gap, RMin) : 0.0;

            _keys = new double[count];
            if (count > 0) Build(order, 0, count, bbox, cent);
            _keys = null;

            _box = _boxes.ToArray();
            _node = _nodes.ToArray();
            _tri = new double[count * 9];
            for (int s = 0; s < count; s++)
            {
                int t = order[s];
                for (int k = 0; k < 3; k++)
                {
                    DVec3 v = vertices[triangles[3 * t + k]];
                    _tri[9 * s + 3 * k] = v.X;
                    _tri[9 * s + 3 * k + 1] = v.Y;
                    _tri[9 * s + 3 * k + 2] = v.Z;
                }
            }
        }

        // Builds the node's box. The node becomes a leaf, or it is split in two at the
        // median. The split point is found by quickselect on the chosen axis rather than
        // by sorting.
        private int Build(int[] order, int start, int count, double[] bbox, double[] cent)
        {
            int id = _nodes.Count / 2;
            _nodes.Add(0);
            _nodes.Add(0);

            double minx = double.MaxValue, miny = double.MaxValue, minz = double.MaxValue;
            // MinValue is the most negative double, so any box coordinate replaces it.
            double maxx = double.MinValue, maxy = double.MinValue, maxz = double.MinValue;
            double lox = double.MaxValue, loy = double.MaxValue, loz = double.MaxValue;
            double hix = double.MinValue, hiy = double.MinValue, hiz = double.MinValue;
            for (int s = start; s < start + count; s++)
            {
                int t = order[s], b = 6 * t;
                minx = Math.Min(minx, bbox[b]); miny = Math.Min(miny, bbox[b + 1]); minz = Math.Min(minz, bbox[b + 2]);
                maxx = Math.Max(maxx, bbox[b + 3]); maxy = Math.Max(maxy, bbox[b + 4]); maxz = Math.Max(maxz, bbox[b + 5]);
                lox = Math.Min(lox, cent[3 * t]); hix = Math.Max(hix, cent[3 * t]);
                loy = Math.Min(loy, cent[3 * t + 1]); hiy = Math.Max(hiy, cent[3 * t + 1]);
                loz = Math.Min(loz, cent[3 * t + 2]); hiz = Math.Max(hiz, cent[3 * t + 2]);
            }
            _boxes.Add(minx); _boxes.Add(miny); _boxes.Add(minz);
            _boxes.Add(maxx); _boxes.Add(maxy); _boxes.Add(maxz);

            if (count <= LeafSize)
            {
                _nodes[2 * id] = start;
                // The count is stored negated, so a leaf reads as non-positive and can be told
                // apart from child ids. A leaf at start 0 with count 0 cannot occur, as Build runs
                // only for count above zero.
                _nodes[2 * id + 1] = -count;
                return id;
            }

            // Split on the axis where the centroids spread widest.
            double wx = hix - lox, wy = hiy - loy, wz = hiz - loz;
            int ax = wx >= wy && wx >= wz ? 0 : wy >= wz ? 1 : 2;
            for (int s = start; s < start + count; s++) _keys[s] = cent[3 * order[s] + ax];
            // With count above LeafSize both halves are non-empty; for 5 triangles they hold 2 and
            // 3.
            int pivot = count / 2;
            // After this, every key before start+pivot is no greater than every key from it on.
            Select(_keys, order, start, start + count - 1, start + pivot);

            int left = Build(order, start, pivot, bbox, cent);
            int right = Build(order, start + pivot, count - pivot, bbox, cent);
            _nodes[2 * id] = left;
            _nodes[2 * id + 1] = right;
            return id;
        }

        private static void Select(double[] keys, int[] order, int lo, int hi, int k)
        {
            while (lo < hi)
            {
                double m = keys[(lo + hi) >> 1];
                int i = lo, j = hi;
                while (true)
                {
                    while (keys[i] < m) i++;
                    while (keys[j] > m) j--;
                    if (i <= j)
                    {
                        double kt = keys[i]; keys[i] = keys[j]; keys[j] = kt;
                        int o = order[i]; order[i] = order[j]; order[j] = o;
                        i++; j--;
                    }
                    if (i > j) break;
                }
                // Recurse only into the side holding k; when k falls between j and i it is already
                // in place.
                if (k <= j) hi = j; else if (k >= i) lo = i; else break;
            }
        }

        // Tests whether the segment a..b crosses the mesh. The b end of the segment is
        // first shortened by endSlack.
        public bool Blocks(DVec3 a, DVec3 b, double endSlack)
        {
            if (TriangleCount == 0) return false;
            DVec3 d = b - a;
            double length = d.Magnitude;
            double tmax = 1.0;
            if (endSlack > 0.0)
            {
                // A segment no longer than the slack is treated as clear.
                if (length <= endSlack) return false;
                tmax = 1.0 - endSlack / length;
            }
            // d keeps the full length, so tmax along d marks the shortened end for the later
            // tests.
            DVec3 end = a + d * tmax;

            // The mesh lives at the scene origin.
            DVec3 origin = new DVec3(0, 0, 0);

            // A segment that stays outside the outermost radius cannot hit the mesh.
            if (CommandCameraMath.SegmentClearOfSphere(a, end, origin, RMax)) return false;

            // A segment that enters the inscribed sphere is blocked.
            if (!CommandCameraMath.SegmentClearOfSphere(a, end, origin, RInner))
                return true;

            return Traverse(a, d, tmax);
        }

        // Walks the node hierarchy and tests the triangles of every leaf whose box the
        // segment hits. The stack is kept on the instance and reused.
        private bool Traverse(DVec3 o, DVec3 d, double tMax)
        {
            // A zero component gives an infinite inverse, which the slab test handles as a
            // parallel ray.
            double ix = 1.0 / d.X, iy = 1.0 / d.Y, iz = 1.0 / d.Z;
            int[] stack = _stack;
            int sp = 0;
            stack[sp++] = 0;
            while (sp > 0)
            {
                int node = stack[--sp];
                if (!SlabHit(node, o, ix, iy, iz, tMax)) continue;
                int a = _node[2 * node], b = _node[2 * node + 1];
                if (b <= 0)
                {
                    for (int t = a; t < a - b; t++)
                        if (TriangleHit(t, o, d, tMax)) return true;
                }
                else
                {
                    // Both children are pushed, so room for two is needed.
                    if (sp + 2 > stack.Length)
                    {
                        Array.Resize(ref stack, stack.Length * 2);
                        // The grown stack is kept on the instance for the next call.
                        _stack = stack;
                    }
                    stack[sp++] = a;
                    stack[sp++] = b;
                }
            }
            return false;
        }

        private bool SlabHit(int node, DVec3 o, double ix, double iy, double iz, double tMax)
        {
            int b = 6 * node;
            double t0 = 0, t1 = tMax;
            if (!Slab(_box[b], _box[b + 3], o.X, ix, ref t0, ref t1)) return false;
            if (!Slab(_box[b + 1], _box[b + 4], o.Y, iy, ref t0, ref t1)) return false;
            return Slab(_box[b + 2], _box[b + 5], o.Z, iz, ref t0, ref t1);
        }

        private static bool Slab(double lo, double hi, double o, double inv, ref double t0, ref double t1)
        {
            if (double.IsInfinity(inv))
                return o >= lo && o <= hi;
            double a = (lo - o) * inv, c = (hi - o) * inv;
            if (a > c) { double s = a; a = c; c = s; }
            if (a > t0) t0 = a;
            if (c < t1) t1 = c;
            return t0 <= t1;
        }

        // Moeller-Trumbore test over the first tMax along the ray. It is two-sided.
        private bool TriangleHit(int t, DVec3 o, DVec3 d, double tMax)
        {
            int b = 9 * t;
            DVec3 p = new DVec3(_tri[b], _tri[b + 1], _tri[b + 2]);
            DVec3 e1 = new DVec3(_tri[b + 3], _tri[b + 4], _tri[b + 5]) - p;
            DVec3 e2 = new DVec3(_tri[b + 6], _tri[b + 7], _tri[b + 8]) - p;
            DVec3 h = DVec3.Cross(d, e2);
            double det = DVec3.Dot(e1, h);
            // A near-zero determinant means the ray lies in the triangle's plane and counts as a
            // miss.
            if (Math.Abs(det) < 1e-300) return false;
            double inv = 1.0 / det;
            DVec3 s = o - p;
            double u = DVec3.Dot(s, h) * inv;
            if (u < 0.0 || u > 1.0) return false;
            DVec3 q = DVec3.Cross(s, e1);
            double v = DVec3.Dot(d, q) * inv;
            if (v < 0.0 || u + v > 1.0) return false;
            double th = DVec3.Dot(e2, q) * inv;
            // th is in units of d, so tMax 1 stops at the segment's end.
            return th >= 0.0 && th <= tMax;
        }

        // The unaccelerated walk, kept as its own oracle.
        public bool BlocksBruteForce(DVec3 a, DVec3 b)
        {
            // No slack and no sphere tests are applied here.
            DVec3 d = b - a;
            for (int t = 0; t < TriangleCount; t++)
                if (TriangleHit(t, a, d, 1.0)) return true;
            return false;
        }
    }
}
