using UnityEngine;

/// <summary>
/// Finds which triangle a hit lies on, and the edge of that triangle nearest
/// where the hit landed - the pair of faces a seam cut has to separate.
///
/// <para>
/// Picking returns one face, not an edge, so the edge has to be computed from
/// the mesh.
/// </para>
///
/// <para>
/// Pure geometry, no shaders and no scene.
/// </para>
/// </summary>
public static class UVSeamEdgePicker
{
    public struct Pick
    {
        public bool valid;
        public int faceA;
        /// <summary>
        /// faceB also stays -1 when the only twin was skipped as part of the same polygon.
        /// </summary>
        public int faceB; // -1 = no twin found within weldTolerance
        public int edgeIndex;
        public Vector3 edgeStart;
        public Vector3 edgeEnd;
        public Vector3 midpoint;

        /// <summary>
        /// A seam needs faces on both sides; a boundary edge cannot be marked.
        /// </summary>
        public bool CanMark()
        {
            return valid && faceA >= 0 && faceB >= 0;
        }
    }

    /// <summary>
    /// Picks the edge of <paramref name="face"/> nearest <paramref name="pointObjectSpace"/>
    /// and looks up the neighbouring face across it in <paramref name="adj"/>.
    /// </summary>
    public static Pick PickEdge(MeshAdjacency adj, int face, Vector3 pointObjectSpace,
        float weldTolerance)
    {
        return PickEdge(adj, face, pointObjectSpace, weldTolerance, null);
    }

    /// <summary>
    /// Same, but restricted to <paramref name="polygonOfFace"/>: the edge is searched on
    /// all triangles of the face's polygon, and an edge whose twin is in that same
    /// polygon is skipped.
    ///
    /// <para>
    /// That keeps the inner diagonals of a polygon from being offered as seams.
    /// </para>
    /// </summary>
    public static Pick PickEdge(MeshAdjacency adj, int face, Vector3 pointObjectSpace,
        float weldTolerance, int[] polygonOfFace)
    {
        var pick = new Pick();
        pick.faceA = -1;
        pick.faceB = -1;
        pick.edgeIndex = -1;

        if (adj == null || adj.triangles == null || adj.vertices == null)
            return pick;
        if (face < 0 || face >= adj.triangleCount)
            return pick;

        // A non-positive tolerance falls back to 1e-5 in object units.
        float weld = weldTolerance > 0 ? weldTolerance : 1e-5f;

        // The run of consecutive triangles that belong to the face's polygon.
        int lo = face, hi = face;
        // The polygon's triangles are assumed contiguous in polygonOfFace; a polygon split into
        // separate runs is only searched in the run around face.
        bool wantIsland = polygonOfFace != null && face < polygonOfFace.Length;
        if (wantIsland)
        {
            int polygon = polygonOfFace[face];
            while (lo - 1 >= 0 && polygonOfFace[lo - 1] == polygon)
                lo--;
            while (hi + 1 < adj.triangleCount &&
                   hi + 1 < polygonOfFace.Length && polygonOfFace[hi + 1] == polygon)
                hi++;
        }

        float best = float.MaxValue;
        for (int t = lo; t <= hi; t++)
        {
            int i0 = adj.triangles[t * 3 + 0];
            int i1 = adj.triangles[t * 3 + 1];
            int i2 = adj.triangles[t * 3 + 2];
            if (i0 < 0 || i1 < 0 || i2 < 0) continue;
            if (i0 >= adj.vertices.Length || i1 >= adj.vertices.Length || i2 >= adj.vertices.Length)
                continue;

            Vector3 a = adj.vertices[i0];
            Vector3 b = adj.vertices[i1];
            Vector3 c = adj.vertices[i2];

            // Boundary + non-manifold are fine: every edge is a candidate; an edge
            // without a twin keeps faceB at -1.
            for (int e = 0; e < 3; ++e)
            {
                Vector3 s, en;
                if (e == 0) { s = a; en = b; }
                else if (e == 1) { s = b; en = c; }
                else { s = c; en = a; }

                Vector3 mid = (s + en) * 0.5f;
                // Twins are found by midpoint, not by shared vertex index, so faces split at a uv
                // seam still find each other.
                int twin = FindTwin(adj, t, mid, weld);
                // Same polygon: not a seam candidate.
                if (wantIsland && twin >= 0 && twin < polygonOfFace.Length &&
                    polygonOfFace[twin] == polygonOfFace[t])
                    continue;

                float sqr = SqrDistanceToSegment(pointObjectSpace, s, en);
                // Strict less-than keeps the first of equally near edges, so ties go to the lower
                // triangle and edge index.
                if (sqr < best)
                {
                    best = sqr;
                    pick.valid = true;
                    pick.faceA = t;
                    pick.faceB = twin;
                    pick.edgeIndex = e;
                    pick.edgeStart = s;
                    pick.edgeEnd = en;
                    pick.midpoint = mid;
                }
            }
        }

        return pick;
    }

    /// <summary>
    /// Twin for <paramref name="face"/>: the neighbour with an edge midpoint nearest
    /// <paramref name="midpoint"/>, within <paramref name="weldTolerance"/>. Returns -1
    /// when neighbour data is missing or no neighbour is close enough.
    /// </summary>
    public static int FindTwin(MeshAdjacency adj, int face, Vector3 midpoint, float weldTolerance)
    {
        if (adj == null || adj.neighborStart == null || adj.neighborCount == null ||
            adj.neighbors == null)
            return -1;
        if (face < 0 || face >= adj.neighborStart.Length)
            return -1;

        float weld = weldTolerance > 0 ? weldTolerance : 1e-5f;
        float weldSqr = weld * weld;

        int start = adj.neighborStart[face];
        int count = adj.neighborCount[face];
        int bestTwin = -1;
        // Starts at the tolerance so only neighbours within it can win.
        float twinSqr = weldSqr;

        for (int k = 0; k < count; ++k)
        {
            // Neighbours of face are neighbors[start..start+count).
            int n = adj.neighbors[start + k];
            if (n < 0 || n >= adj.triangleCount)
                continue;

            // Neighbour vertex indices are not range-checked here, unlike in PickEdge.
            int a0 = adj.triangles[n * 3 + 0];
            int a1 = adj.triangles[n * 3 + 1];
            int a2 = adj.triangles[n * 3 + 2];
            Vector3 v0 = adj.vertices[a0];
            Vector3 v1 = adj.vertices[a1];
            Vector3 v2 = adj.vertices[a2];

            float s01 = (midpoint - (v0 + v1) * 0.5f).sqrMagnitude;
            float s12 = (midpoint - (v1 + v2) * 0.5f).sqrMagnitude;
            float s20 = (midpoint - (v2 + v0) * 0.5f).sqrMagnitude;
            float s = Mathf.Min(s01, Mathf.Min(s12, s20));
            if (s < twinSqr)
            {
                twinSqr = s;
                bestTwin = n;
            }
        }

        return bestTwin;
    }

    public static float SuggestWeldTolerance(Bounds objectBounds)
    {
        // Scales with the model: a half-diagonal of 2 gives 0.001, with 1e-6 as the floor for tiny
        // or empty bounds.
        return Mathf.Max(objectBounds.extents.magnitude * 5e-4f, 1e-6f);
    }

    /// <summary>
    /// Object-space endpoints of the edge faceA and faceB share, matched by edge midpoint.
    /// False when no edge of faceA has a midpoint within the weld tolerance of one of faceB's.
    /// </summary>
    public static bool TryGetSharedEdge(MeshAdjacency adj, int faceA, int faceB,
        float weldTolerance, out Vector3 edgeStart, out Vector3 edgeEnd)
    {
        edgeStart = Vector3.zero;
        edgeEnd = Vector3.zero;
        if (adj == null || adj.triangles == null || adj.vertices == null)
            return false;
        if (faceA < 0 || faceA >= adj.triangleCount)
            return false;
        if (faceB < 0 || faceB >= adj.triangleCount)
            return false;

        float weld = weldTolerance > 0 ? weldTolerance : 1e-5f;
        float weldSqr = weld * weld;

        int ia0 = adj.triangles[faceA * 3 + 0];
        int ia1 = adj.triangles[faceA * 3 + 1];
        int ia2 = adj.triangles[faceA * 3 + 2];
        int ib0 = adj.triangles[faceB * 3 + 0];
        int ib1 = adj.triangles[faceB * 3 + 1];
        int ib2 = adj.triangles[faceB * 3 + 2];

        // Only the upper bound is checked; negative indices are not rejected here.
        if (ia0 >= adj.vertices.Length || ia1 >= adj.vertices.Length || ia2 >= adj.vertices.Length)
            return false;
        if (ib0 >= adj.vertices.Length || ib1 >= adj.vertices.Length || ib2 >= adj.vertices.Length)
            return false;

        Vector3 a0 = adj.vertices[ia0];
        Vector3 a1 = adj.vertices[ia1];
        Vector3 a2 = adj.vertices[ia2];
        Vector3 b0 = adj.vertices[ib0];
        Vector3 b1 = adj.vertices[ib1];
        Vector3 b2 = adj.vertices[ib2];

        Vector3 bestA = Vector3.zero;
        Vector3 bestB = Vector3.zero;
        // The endpoints are those of faceA's edge; faceB's matching edge may run the other way.
        float best = weldSqr;
        bool found = false;

        for (int ea = 0; ea < 3; ++ea)
        {
            Vector3 sa, ea2;
            if (ea == 0) { sa = a0; ea2 = a1; }
            else if (ea == 1) { sa = a1; ea2 = a2; }
            else { sa = a2; ea2 = a0; }

            Vector3 mid = (sa + ea2) * 0.5f;
            float d = Mathf.Min(
                (mid - (b0 + b1) * 0.5f).sqrMagnitude,
                Mathf.Min(
                    (mid - (b1 + b2) * 0.5f).sqrMagnitude,
                    (mid - (b2 + b0) * 0.5f).sqrMagnitude));
            if (d < best)
            {
                best = d;
                bestA = sa;
                bestB = ea2;
                found = true;
            }
        }

        edgeStart = bestA;
        edgeEnd = bestB;
        return found;
    }

    static float SqrDistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float len2 = ab.sqrMagnitude;
        // A degenerate segment is treated as its start point, avoiding a divide by near zero.
        if (len2 <= 1e-20f)
            return (p - a).sqrMagnitude;
        float t = Vector3.Dot(p - a, ab) / len2;
        t = Mathf.Clamp01(t);
        Vector3 proj = a + ab * t;
        return (p - proj).sqrMagnitude;
    }
}
