// Stand-in for the game's Assembly-CSharp.dll, for building and running the mod here, not the game.
// A body's terrain sphere (PQS) and its quad tree: six root quads on the faces of a cube, each splitting
// into four while its great-circle distance to the target is under its level's threshold, up to the
// level the target's speed allows, and merging again once the target is well away. The ground is a
// sphere of the body's radius. PQ.UpdateTargetRelativity and PQ.UpdateSubdivision are not inlined,
// so that patches on them take effect.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PQS : MonoBehaviour
{
    public static int cacheSideVertCount = 15;

    public double radius = 1, radiusMax;
    public int minLevel = 1, maxLevel = 8, maxLevelAtCurrentTgtSpeed = 8;
    public double minDetailDistance = 6, subdivisionThreshold = 1;
    public double[] subdivisionThresholds;
    public double visibleRadius;
    public bool isActive = true;
    public PQS[] ChildSpheres;
    public Transform target;
    public Vector3d relativeTargetPositionNormalized;
    public double targetHeight;
    public PQ[] quads;
    // Where the quads' objects are kept.
    public Transform LocalSpacePQStorage;
    public int quadCount;
    public int[] quadCounts;

    private Vector3d lastTargetDir;
    private bool hasLastTarget;

    public double GetSurfaceHeight(Vector3d radialVector) => radius;

    // Builds the root quads and the per-level thresholds; called again when the levels change.
    private void Build()
    {
        subdivisionThresholds = new double[maxLevel + 1];
        for (int l = 0; l <= maxLevel; l++) subdivisionThresholds[l] = radius * minDetailDistance / Math.Pow(2, l) * subdivisionThreshold;
        Vector3d[] n = { new Vector3d(1, 0, 0), new Vector3d(-1, 0, 0), new Vector3d(0, 1, 0), new Vector3d(0, -1, 0), new Vector3d(0, 0, 1), new Vector3d(0, 0, -1) };
        if (LocalSpacePQStorage == null)
        {
            LocalSpacePQStorage = new GameObject(name + " quads").transform;
            LocalSpacePQStorage.SetParent(transform, false);
        }
        if (quads != null) foreach (PQ q in quads) q.Drop();
        quads = new PQ[6];
        for (int i = 0; i < 6; i++)
        {
            Vector3d u = Math.Abs(n[i].y) > 0.5 ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
            quads[i] = PQ.Make(this, 0, n[i], u, Vector3d.Cross(n[i], u), 1.0);
        }
        if (radiusMax < radius) radiusMax = radius;
    }

    private void Update()
    {
        if (!isActive || target == null) return;
        if (quads == null || subdivisionThresholds == null || subdivisionThresholds.Length != maxLevel + 1) Build();
        Vector3d rel = (Vector3d)transform.InverseTransformPoint(target.position);
        relativeTargetPositionNormalized = rel.normalized;
        targetHeight = rel.magnitude - radius;
        visibleRadius = 1.3 * radius * Math.Acos(radius / (radius + Math.Max(1, targetHeight))) + radius * 0.01;
        // The stock speed cap: the deepest level whose quads, two to a step, still span the target's step this frame.
        double step = hasLastTarget ? Math.Acos(Math.Max(-1, Math.Min(1, Vector3d.Dot(lastTargetDir, relativeTargetPositionNormalized)))) : 0;
        lastTargetDir = relativeTargetPositionNormalized; hasLastTarget = true;
        maxLevelAtCurrentTgtSpeed = maxLevel;
        while (maxLevelAtCurrentTgtSpeed > minLevel && step >= Math.PI / 2 / Math.Pow(2, maxLevelAtCurrentTgtSpeed) * 2) maxLevelAtCurrentTgtSpeed--;
        quadCounts = new int[maxLevel + 2];
        quadCount = 0;
        foreach (PQ q in quads) { q.UpdateTargetRelativity(); q.UpdateSubdivision(); }
        foreach (PQ q in quads) Count(q);
    }

    private void Count(PQ q)
    {
        quadCount++;
        if (q.subdivision < quadCounts.Length) quadCounts[q.subdivision]++;
        if (q.isSubdivided) foreach (PQ c in q.subNodes) Count(c);
    }
}

public class PQ : MonoBehaviour
{
    public PQS sphereRoot;
    public PQ[] subNodes;
    public int subdivision;
    public bool isSubdivided, isVisible;
    // Unit direction to the quad's centre in the sphere's frame.
    public Vector3d positionPlanetRelative;
    public double gcDist, gcd1;
    public double subdivideThresholdFactor = 1;
    private double angularinterval;
    private Vector3d cubeCentre, axisU, axisV;
    private double half;

    // A quad on its own object in the sphere's storage, centred on a point of the cube's face.
    internal static PQ Make(PQS sphere, int level, Vector3d centre, Vector3d u, Vector3d v, double half)
    {
        var go = new GameObject(sphere.name + " quad " + level);
        go.transform.SetParent(sphere.LocalSpacePQStorage, false);
        PQ q = go.AddComponent<PQ>();
        q.sphereRoot = sphere; q.subdivision = level;
        q.cubeCentre = centre; q.axisU = u; q.axisV = v; q.half = half;
        q.positionPlanetRelative = centre.normalized;
        return q;
    }

    // Removes the quad and its children.
    internal void Drop()
    {
        if (subNodes != null) foreach (PQ q in subNodes) q.Drop();
        subNodes = null;
        isSubdivided = false;
        Destroy(gameObject);
    }

    // Great-circle distance from the target, stretched, with the target's height on top.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTargetRelativity()
    {
        PQS s = sphereRoot;
        double dot = Math.Max(-1, Math.Min(1, Vector3d.Dot(positionPlanetRelative, s.relativeTargetPositionNormalized)));
        double arc = Math.Acos(dot) * s.radius * 1.3;
        angularinterval = 2.0 * Math.PI * s.radius * Math.Atan(Math.Pow(0.5, subdivision) / s.radius);
        gcDist = arc + Math.Abs(s.targetHeight) - angularinterval;
        gcd1 = arc;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSubdivision()
    {
        isVisible = gcd1 < sphereRoot.visibleRadius;
        double threshold = sphereRoot.subdivisionThresholds[Math.Min(subdivision, sphereRoot.subdivisionThresholds.Length - 1)] * subdivideThresholdFactor;
        if (!isSubdivided)
        {
            if (subdivision < sphereRoot.maxLevelAtCurrentTgtSpeed && gcDist < threshold) Subdivide();
            return;
        }
        if (gcDist > threshold * 1.5) { foreach (PQ q in subNodes) q.Drop(); subNodes = null; isSubdivided = false; return; }
        foreach (PQ q in subNodes) { q.UpdateTargetRelativity(); q.UpdateSubdivision(); }
    }

    private void Subdivide()
    {
        double h = half / 2;
        subNodes = new PQ[4];
        int i = 0;
        for (int a = -1; a <= 1; a += 2)
            for (int b = -1; b <= 1; b += 2)
                subNodes[i++] = Make(sphereRoot, subdivision + 1, cubeCentre + axisU * (a * h) + axisV * (b * h), axisU, axisV, h);
        isSubdivided = true;
    }
}

public class PQSMod : MonoBehaviour
{
    public PQS sphere;
}

public class PQSMod_QuadMeshColliders : PQSMod
{
    public int maxLevelOffset;
}

// Places a city (a launch site's buildings) on its sphere.
public class PQSCity : PQSMod
{
    public Vector3 repositionRadial;
    public bool repositionToSphere, repositionToSphereSurface, repositionToSphereSurfaceAddHeight;
    public double repositionRadiusOffset;
    public bool reorientToSphere;
    public Vector3 reorientInitialUp = Vector3.up;
    public float reorientFinalAngle;
}

// The pool that hands quads their meshes; there are no meshes here, so it is never up.
public class PQSCache
{
    public static PQSCache Instance;
    public int cachePQAssignedCount, cachePQUnassignedCount, cachePQTotalCount;
}

// The aerial-perspective fog the sphere's ground is drawn with.
public class PQSMod_AerialPerspectiveMaterial : PQSMod
{
    public bool modEnabled = true;
    public float atmosphereDepth, heightFalloff, heightDensAtViewer;
}

// Where the sphere is switched off for the scaled body as the camera climbs away.
public class PQSMod_CelestialBodyTransform : PQSMod
{
    public bool forceActivate;
    public double deactivateAltitude = 160000, highQualityShaderDeactivateAltitude = 30000;
}
