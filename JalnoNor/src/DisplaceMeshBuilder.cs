using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Subdivided, displaced mesh: source meshes are welded into one vertex list, eligible triangles are
/// refined at edge midpoints until every edge is at most <see cref="targetEdgeMm"/> (or the pass or
/// triangle cap stops it), vertices are pushed along angle-weighted normals by the sampled height times
/// <see cref="reliefMm"/>, and the result can be checked for open and non-manifold edges.
/// </summary>
public class DisplaceMeshBuilder : MonoBehaviour
{
    public float targetEdgeMm = 0.3f;
    public float reliefMm = 2f;
    public int maxTriangles = 4000000;
    public int maxPasses = 24;
    public float weldMm = 0.001f;

    public List<Vector3> positions = new List<Vector3>();
    public List<int> triangles = new List<int>();
    public List<Vector2> cornerUvs = new List<Vector2>();
    public List<int> triSource = new List<int>();
    public List<bool> triEligible = new List<bool>();

    Dictionary<Vector3Int, int> weldMap = new Dictionary<Vector3Int, int>();

    public Vector3[] outPositions;
    public int[] outTriangles;

    public int passesRun;
    public bool hitTriangleCap;
    public int openEdges;
    public int nonManifoldEdges;
    public int displacedVertices;

    /// <summary>Drops all geometry and results.</summary>
    public void Clear()
    {
        positions.Clear();
        triangles.Clear();
        cornerUvs.Clear();
        triSource.Clear();
        triEligible.Clear();
        weldMap.Clear();
        outPositions = null;
        outTriangles = null;
        passesRun = 0;
        hitTriangleCap = false;
        openEdges = 0;
        nonManifoldEdges = 0;
        displacedVertices = 0;
    }

    /// <summary>
    /// One source mesh in mm, triangle list flat (3 per triangle), degenerate triangles dropped. Vertices
    /// are welded with everything added before. Only triangles with a <paramref name="source"/> of at least 0
    /// and matching UVs are eligible for refining and displacement; with <paramref name="upDot"/> above -1 an
    /// eligible triangle must also face up at least that much.
    /// </summary>
    public void AddPart(Vector3[] vertsMm, int[] tris, Vector2[] uvs, int source, float upDot)
    {
        int[] remap = new int[vertsMm.Length];
        for (int i = 0; i < vertsMm.Length; i++) remap[i] = Weld(vertsMm[i]);
        bool haveUvs = uvs != null && uvs.Length == vertsMm.Length;
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int a = remap[tris[t]], b = remap[tris[t + 1]], c = remap[tris[t + 2]];
            // Corners that welded together would make a zero-area triangle, so these are dropped.
            if (a == b || b == c || a == c) continue;
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
            cornerUvs.Add(haveUvs ? uvs[tris[t]] : Vector2.zero);
            cornerUvs.Add(haveUvs ? uvs[tris[t + 1]] : Vector2.zero);
            cornerUvs.Add(haveUvs ? uvs[tris[t + 2]] : Vector2.zero);
            triSource.Add(source);
            bool eligible = source >= 0 && haveUvs;
            if (eligible && upDot > -1f)
            {
                // The face normal comes from the welded positions, using the triangle's winding
                // order.
                Vector3 n = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]).normalized;
                eligible = Vector3.Dot(n, Vector3.up) >= upDot;
            }
            triEligible.Add(eligible);
        }
    }

    int Weld(Vector3 p)
    {
        // Positions snap to a grid of weldMm cells, so points within about half a cell merge into
        // one vertex. Example: with 0.001 mm, 0.0004 and 0.0002 both round to key 0.
        float inv = 1f / Mathf.Max(1e-6f, weldMm);
        var key = new Vector3Int(Mathf.RoundToInt(p.x * inv), Mathf.RoundToInt(p.y * inv), Mathf.RoundToInt(p.z * inv));
        int idx;
        if (weldMap.TryGetValue(key, out idx)) return idx;
        idx = positions.Count;
        positions.Add(p);
        weldMap[key] = idx;
        return idx;
    }

    static long EdgeKey(int a, int b)
    {
        // The key is order-independent, so both triangles sharing an edge find the same midpoint.
        return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    }

    /// <summary>Eligible triangles with an edge longer than the target mark all their edges for splitting;
    /// every triangle touching a marked edge is split at the shared midpoints (1, 2 or 3 split edges),
    /// so neighbours stay connected. New corners interpolate UVs linearly and keep the source and
    /// eligibility. Repeats until nothing is too long, <see cref="maxPasses"/> is reached or the next pass
    /// could exceed <see cref="maxTriangles"/>.</summary>
    public void Refine()
    {
        float target2 = targetEdgeMm * targetEdgeMm;
        passesRun = 0;
        while (passesRun < maxPasses)
        {
            HashSet<long> long2d = new HashSet<long>();
            int n = triangles.Count / 3;
            for (int t = 0; t < n; t++)
            {
                if (!triEligible[t]) continue;
                int i = triangles[t * 3], j = triangles[t * 3 + 1], k = triangles[t * 3 + 2];
                // Lengths are compared squared against target2 to skip square roots.
                if ((positions[i] - positions[j]).sqrMagnitude <= target2 && (positions[j] - positions[k]).sqrMagnitude <= target2 && (positions[k] - positions[i]).sqrMagnitude <= target2) continue;
                long2d.Add(EdgeKey(i, j));
                long2d.Add(EdgeKey(j, k));
                long2d.Add(EdgeKey(k, i));
            }
            if (long2d.Count == 0) return;
            // Splitting can at most quadruple the count, so the pass is refused if four times n
            // could exceed maxTriangles.
            if (n * 4L > maxTriangles)
            {
                hitTriangleCap = true;
                return;
            }
            var mid = new Dictionary<long, int>(long2d.Count);
            foreach (long e in long2d)
            {
                int a = (int)(e >> 32), b = (int)(e & 0xffffffffL);
                // Every marked edge gets exactly one midpoint, shared by every triangle using that
                // edge, so no cracks open.
                mid[e] = positions.Count;
                positions.Add((positions[a] + positions[b]) * 0.5f);
            }
            var newT = new List<int>(triangles.Count * 2);
            var newUv = new List<Vector2>(cornerUvs.Count * 2);
            var newSrc = new List<int>(triSource.Count * 2);
            var newEligible = new List<bool>(triEligible.Count * 2);
            int[] v = new int[3];
            Vector2[] uv = new Vector2[3];
            int[] m = new int[3];
            for (int t = 0; t < n; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    v[k] = triangles[t * 3 + k];
                    uv[k] = cornerUvs[t * 3 + k];
                }
                int steep = 0;
                for (int k = 0; k < 3; k++)
                {
                    int idx;
                    // Any triangle, even an ineligible one, is split when a neighbour marked one
                    // of its edges; this keeps the mesh connected.
                    m[k] = mid.TryGetValue(EdgeKey(v[k], v[(k + 1) % 3]), out idx) ? idx : -1;
                    if (m[k] >= 0) steep++;
                }
                int src = triSource[t];
                bool eligible = triEligible[t];
                if (steep == 0)
                {
                    Emit(newT, newUv, newSrc, newEligible, v[0], v[1], v[2], uv[0], uv[1], uv[2], src, eligible);
                    continue;
                }
                // Rotate so the split edges lead: one split edge starts at corner k0, two split edges
                // follow the unsplit one.
                int k0 = 0;
                // With one split edge, k0 is the corner where that edge starts, so x-y is the
                // split edge.
                if (steep == 1)
                {
                    for (int k = 0; k < 3; k++) if (m[k] >= 0) k0 = k;
                }
                else if (steep == 2)
                {
                    // With two split edges, k0 is the corner after the unsplit edge, so z-x stays
                    // whole.
                    for (int k = 0; k < 3; k++) if (m[k] < 0) k0 = (k + 1) % 3;
                }
                int x = v[k0], y = v[(k0 + 1) % 3], z = v[(k0 + 2) % 3];
                Vector2 ux = uv[k0], uy = uv[(k0 + 1) % 3], uz = uv[(k0 + 2) % 3];
                int mxy = m[k0], myz = m[(k0 + 1) % 3], mzx = m[(k0 + 2) % 3];
                Vector2 mu0 = (ux + uy) * 0.5f, mu1 = (uy + uz) * 0.5f, mu2 = (uz + ux) * 0.5f;
                if (steep == 3)
                {
                    // Three split edges give four triangles: three corner triangles and the middle
                    // one, all with the original winding.
                    Emit(newT, newUv, newSrc, newEligible, x, mxy, mzx, ux, mu0, mu2, src, eligible);
                    Emit(newT, newUv, newSrc, newEligible, mxy, y, myz, mu0, uy, mu1, src, eligible);
                    Emit(newT, newUv, newSrc, newEligible, mzx, myz, z, mu2, mu1, uz, src, eligible);
                    Emit(newT, newUv, newSrc, newEligible, mxy, myz, mzx, mu0, mu1, mu2, src, eligible);
                }
                else if (steep == 1)
                {
                    Emit(newT, newUv, newSrc, newEligible, x, mxy, z, ux, mu0, uz, src, eligible);
                    Emit(newT, newUv, newSrc, newEligible, mxy, y, z, mu0, uy, uz, src, eligible);
                }
                else
                {
                    // Two split edges give three triangles covering the quad x, mxy, myz, z plus
                    // the corner triangle at y.
                    Emit(newT, newUv, newSrc, newEligible, mxy, y, myz, mu0, uy, mu1, src, eligible);
                    Emit(newT, newUv, newSrc, newEligible, x, mxy, myz, ux, mu0, mu1, src, eligible);
                    Emit(newT, newUv, newSrc, newEligible, x, myz, z, ux, mu1, uz, src, eligible);
                }
            }
            triangles = newT;
            cornerUvs = newUv;
            triSource = newSrc;
            triEligible = newEligible;
            passesRun++;
        }
    }

    static void Emit(List<int> newT, List<Vector2> newUv, List<int> newSrc, List<bool> newEligible, int a, int b, int c, Vector2 ua, Vector2 ub, Vector2 uc, int src, bool eligible)
    {
        newT.Add(a);
        newT.Add(b);
        newT.Add(c);
        newUv.Add(ua);
        newUv.Add(ub);
        newUv.Add(uc);
        newSrc.Add(src);
        newEligible.Add(eligible);
    }

    /// <summary>Vertex normals are the angle-weighted sum of the adjacent eligible triangles' normals;
    /// the height is the average of the source sampler read at each adjacent corner's UV. Each such
    /// vertex moves along its normal by height times <see cref="reliefMm"/>; the others stay put.</summary>
    public void Displace(List<HeightFieldSampler> samplers)
    {
        int n = positions.Count;
        var nsum = new Vector3[n];
        var hsum = new float[n];
        var count = new int[n];
        int tris = triangles.Count / 3;
        for (int t = 0; t < tris; t++)
        {
            if (!triEligible[t]) continue;
            int src = triSource[t];
            // A triangle with no sampler for its source adds nothing, so vertices touched only by
            // such triangles do not move.
            if (src < 0 || src >= samplers.Count || samplers[src] == null) continue;
            for (int c = 0; c < 3; c++)
            {
                int i = triangles[t * 3 + c];
                int j = triangles[t * 3 + (c + 1) % 3];
                int k = triangles[t * 3 + (c + 2) % 3];
                Vector3 a = positions[j] - positions[i];
                Vector3 b = positions[k] - positions[i];
                Vector3 cross = Vector3.Cross(a, b);
                // Corners of near-degenerate triangles are skipped for both normal and height, so
                // they cannot add a NaN direction.
                if (cross.sqrMagnitude < 1e-20f) continue;
                float ang = Vector3.Angle(a, b) * Mathf.Deg2Rad;
                nsum[i] += cross.normalized * ang;
                hsum[i] += samplers[src].Sample(cornerUvs[t * 3 + c]);
                count[i]++;
            }
        }
        outPositions = new Vector3[n];
        displacedVertices = 0;
        for (int i = 0; i < n; i++)
        {
            outPositions[i] = positions[i];
            if (count[i] == 0) continue;
            // Opposite normals that cancel out leave no direction, so such a vertex stays in
            // place.
            if (nsum[i].sqrMagnitude < 1e-20f) continue;
            Vector3 nrm = nsum[i].normalized;
            float h = hsum[i] / count[i];
            // Example: an average height of 0.5 with reliefMm 2 moves the vertex 1 mm along its
            // normal.
            outPositions[i] += nrm * (h * reliefMm);
            displacedVertices++;
        }
        outTriangles = triangles.ToArray();
    }

    public void CheckClosed()
    {
        var counts = new Dictionary<long, int>(triangles.Count);
        for (int t = 0; t + 2 < triangles.Count; t += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                long key = EdgeKey(triangles[t + k], triangles[t + (k + 1) % 3]);
                int c;
                counts.TryGetValue(key, out c);
                counts[key] = c + 1;
            }
        }
        openEdges = 0;
        nonManifoldEdges = 0;
        foreach (KeyValuePair<long, int> kv in counts)
        {
            // One use means an open boundary edge; more than two means a non-manifold edge. Two is
            // a normal closed edge.
            if (kv.Value == 1) openEdges++;
            else if (kv.Value > 2) nonManifoldEdges++;
        }
    }
}
