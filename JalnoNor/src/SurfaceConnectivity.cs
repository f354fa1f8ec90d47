using System.Collections.Generic;
using UnityEngine;

/// <summary>Walks the adjacency graph from a hit triangle, gated by crease and cone tests plus a
/// radius around the hit, and returns the surface island the brush was actually on. Read-only.</summary>
public class SurfaceConnectivity : MonoBehaviour
{
    public MeshAdjacencyCache adjacencyCache;
    public bool connectivityEnabled = true;

    public float creaseAngleDegrees = 60f;
    public float maxAngleDegrees = 75f;
    public int maxTriangles = 20000;
    public float radiusSlack = 1.25f;
    public float extraRadius;
    public float triangleReach = 1f;

    public List<int> lastResult = new List<int>();
    public Mesh lastMesh;
    public Transform lastTransform;
    public int lastSeedTriangle = -1;
    public bool lastSolveValid;
    public bool lastSolvePending;

    public int lastVisitedCount;
    public int lastRejectedByCrease;
    public int lastRejectedByCone;
    public int lastRejectedByRadius;

    readonly Queue<int> frontier = new Queue<int>();
    readonly HashSet<int> visited = new HashSet<int>();

    /// <summary>
    /// Resets every last* field first, so a failed or early-returned solve never leaves a previous
    /// island looking current.
    /// </summary>
    public bool Solve(RaycastHit hit, float radius)
    {
        lastSolveValid = false;
        lastSolvePending = false;
        lastResult.Clear();
        lastVisitedCount = lastRejectedByCrease = lastRejectedByCone = lastRejectedByRadius = 0;
        lastSeedTriangle = -1;
        lastMesh = null;
        lastTransform = null;

        if (!connectivityEnabled || adjacencyCache == null)
            return false;
        if (hit.collider == null || hit.triangleIndex < 0)
            return false;

        MeshCollider mc = hit.collider as MeshCollider;
        Mesh m = mc != null ? mc.sharedMesh : null;
        // A null adjacency either means the mesh is still being built (pending) or cannot be used;
        // only the pending case is reported to callers.
        MeshAdjacency adj = adjacencyCache.Get(m);
        if (adj == null)
        {
            lastSolvePending = adjacencyCache.IsPending(m);
            return false;
        }
        if (adj.triangleCount <= 0)
            return false;
        int tri = hit.triangleIndex;
        // A collider mesh with more triangles than the cached adjacency cannot be walked safely,
        // so the solve gives up rather than index past the arrays.
        if (tri >= adj.triangleCount)
            return false;

        Transform t = hit.collider.transform;
        lastMesh = m;
        lastTransform = t;
        lastSeedTriangle = tri;

        Vector3 seedLocal = t.InverseTransformPoint(hit.point);
        // Radius is converted with the smallest axis scale, so on non-uniform scale the local
        // radius errs large; slack below 1 is ignored.
        float baseRadius = WorldToLocalRadius(t, radius) * Mathf.Max(1f, radiusSlack);
        baseRadius += WorldToLocalRadius(t, Mathf.Max(0f, extraRadius));
        float radiusSqrBase = baseRadius * baseRadius;
        float reach = Mathf.Max(0f, triangleReach);
        // Face radii are used only when they cover every triangle, otherwise the plain brush
        // radius applies.
        bool haveFaceRadii = reach > 0f && adj.faceRadii != null && adj.faceRadii.Length == adj.triangleCount;

        // Angles are clamped to 0..180 before the cosine, so a dot below the cosine means a wider
        // angle than allowed.
        float creaseCos = Mathf.Cos(Mathf.Clamp(creaseAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
        float maxAngleCos = Mathf.Cos(Mathf.Clamp(maxAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);

        Vector3 seedNormal = adj.faceNormals[tri];
        Vector3 hitNormalLocal = t.InverseTransformDirection(hit.normal);
        // Face normals are flipped toward the side the ray hit, so a back-face hit or reversed
        // winding still compares consistently.
        if (Vector3.Dot(seedNormal, hitNormalLocal) < 0f)
            seedNormal = -seedNormal;

        visited.Clear();
        frontier.Clear();
        visited.Add(tri);
        frontier.Enqueue(tri);
        // The seed is always in the result, even if later tests would have rejected it.
        lastResult.Add(tri);

        while (frontier.Count > 0)
        {
            int cur = frontier.Dequeue();
            lastVisitedCount++;

            Vector3 curNormal = OrientedNormal(adj, cur, seedNormal);
            int nc = adj.neighborCount[cur];
            int ns = adj.neighborStart[cur];
            for (int k = 0; k < nc; k++)
            {
                int nb = adj.neighbors[ns + k];
                if (visited.Contains(nb))
                    continue;

                // A triangle is reachable if its centroid lies within the brush radius, grown by
                // the triangle's own radius when face radii are available.
                float sqrLimit = radiusSqrBase;
                if (haveFaceRadii)
                {
                    // Example: brush radius 0.1, face radius 0.04, reach 1 gives a limit of 0.14,
                    // so large triangles straddling the edge are kept.
                    float limit = baseRadius + adj.faceRadii[nb] * reach;
                    sqrLimit = limit * limit;
                }
                if ((adj.faceCentroids[nb] - seedLocal).sqrMagnitude > sqrLimit)
                {
                    lastRejectedByRadius++;
                    // Out-of-radius triangles are marked visited so each is tested once, and no
                    // other path reaches them in this solve.
                    visited.Add(nb);
                    continue;
                }

                Vector3 nbNormal = OrientedNormal(adj, nb, seedNormal);
                // The crease test compares against the current triangle, so gradual curvature
                // passes step by step; the cone test below caps total drift from the seed.
                if (Vector3.Dot(curNormal, nbNormal) < creaseCos)
                {
                    // Not marked visited: the crease depends on cur, so a smoother edge from
                    // another accepted triangle may still reach nb.
                    lastRejectedByCrease++;
                    continue;
                }
                if (Vector3.Dot(seedNormal, nbNormal) < maxAngleCos)
                {
                    lastRejectedByCone++;
                    visited.Add(nb);
                    continue;
                }

                visited.Add(nb);
                lastResult.Add(nb);
                frontier.Enqueue(nb);
                // The cap stops the walk mid-neighbour list; the result is a partial island, not a
                // failure.
                if (lastResult.Count >= maxTriangles)
                {
                    frontier.Clear();
                    break;
                }
            }
        }

        lastSolveValid = lastResult.Count > 0;
        return lastSolveValid;
    }

    /// <summary>The triangle's face normal, flipped onto the same side as the seed normal.</summary>
    public Vector3 OrientedNormal(MeshAdjacency adj, int tri, Vector3 seedNormal)
    {
        Vector3 n = adj.faceNormals[tri];
        return Vector3.Dot(n, seedNormal) < 0f ? -n : n;
    }

    public float WorldToLocalRadius(Transform t, float worldRadius)
    {
        Vector3 scale = t.lossyScale;
        float minScale = Mathf.Min(Mathf.Abs(scale.x), Mathf.Min(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        // Clamped so a zero scale axis does not divide by zero.
        if (minScale < 1e-6f) minScale = 1e-6f;
        return worldRadius / minScale;
    }

    /// <summary>True when the last solve belongs to <paramref name="mesh"/> and produced an island.</summary>
    public bool HasResultFor(Mesh mesh)
    {
        return lastSolveValid && lastMesh == mesh;
    }
}
