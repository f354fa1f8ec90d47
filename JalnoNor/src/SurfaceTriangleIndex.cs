/*
 * Indexes a triangle soup in a uniform grid and answers two queries on it: the nearest surface
 * point to a position, and the first triangle hit by a ray. Each query returns the UV interpolated
 * at that point and the triangle's sub-mesh. Build copies the non-degenerate triangles into flat
 * arrays indexed by triangle*3+corner, pads the bounds by one cell, and lists each triangle in
 * every cell its bounding box overlaps. FindClosest searches cube-shaped rings of cells outward
 * from the query cell, and Raycast walks cells along the ray. Both queries read what the last
 * successful Build stored and return false before one succeeds or after Release.
 */
using System.Collections.Generic;
using UnityEngine;

public class SurfaceTriangleIndex : MonoBehaviour
{
    // Number of cells along the longest axis of the model's bounds.
    public int gridResolution = 64;

    /// <summary>
    /// Build writes these statistics and grid extents; gridMin and gridMax include the one-cell
    /// padding.
    /// </summary>
    public int triangleCount;
    public int occupiedCells;
    public float cellSize;
    public Vector3 gridMin, gridMax;
    public bool isBuilt;

    Vector3[] triPos;        // 3 pr. trekant
    Vector2[] triUv;         // 3 pr. trekant
    int[]     triSubmesh;    // 1 pr. trekant
    /// <summary>
    /// Unit face normals, used only to reject triangles facing away from the query normal.
    /// </summary>
    Vector3[] triNormal;     // 1 pr. trekant
    /// <summary>
    /// Keys come from KeyOf. The ints are indexes into the compacted arrays, not the caller's input
    /// triangle numbers.
    /// </summary>
    Dictionary<long, List<int>> cells;   // cellKey -> trekanter
    int cellsX, cellsY, cellsZ;

    public void Build(List<Vector3> positions, List<Vector2> uvs, List<int> submeshOf)
    {
        // Everything is cleared before validation, so rejected input leaves the index unbuilt
        // rather than holding the previous data.
        isBuilt   = false;
        cells     = null;
        triPos    = null; triUv = null; triSubmesh = null; triNormal = null;
        triangleCount = 0; occupiedCells = 0;

        if (positions == null || uvs == null || submeshOf == null) return;
        // The input has three corners per triangle and one UV per corner. Positions past a
        // multiple of three are ignored; for example, 10 positions give 3 triangles.
        if (positions.Count < 3 || positions.Count != uvs.Count) return;
        int triCount = positions.Count / 3;
        if (submeshOf.Count < triCount) return;

        // Degenererede trekanter springes over.
        var sp = new List<Vector3>(positions.Count);
        var su = new List<Vector2>(uvs.Count);
        var ss = new List<int>(triCount);
        var cen = new List<Vector3>(triCount);
        Vector3 gMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 gMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);

        for (int t = 0; t < triCount; t++)
        {
            Vector3 a = positions[t * 3 + 0];
            Vector3 b = positions[t * 3 + 1];
            Vector3 c = positions[t * 3 + 2];

            Vector3 n   = Vector3.Cross(b - a, c - a);
            float   mag = n.magnitude;
            // The cross product's length is twice the triangle's area. Near-zero-area triangles
            // are dropped, and the later triangles shift down to close the gap.
            if (mag < 1e-12f) continue;

            sp.Add(a); sp.Add(b); sp.Add(c);
            su.Add(uvs[t * 3 + 0]); su.Add(uvs[t * 3 + 1]); su.Add(uvs[t * 3 + 2]);
            ss.Add(submeshOf[t]);
            cen.Add(n / mag);

            // The bounds cover kept triangles only.
            gMin = Vector3.Min(gMin, Vector3.Min(a, Vector3.Min(b, c)));
            gMax = Vector3.Max(gMax, Vector3.Max(a, Vector3.Max(b, c)));
        }

        triangleCount = ss.Count;
        if (triangleCount == 0) return;

        triPos     = sp.ToArray();
        triUv      = su.ToArray();
        triSubmesh = ss.ToArray();
        triNormal  = cen.ToArray();

        Vector3 span = gMax - gMin;
        float maxSpan = Mathf.Max(span.x, Mathf.Max(span.y, span.z));
        // Without this floor, a model collapsed to a point would give a zero cell size and CellOf
        // would divide by zero.
        if (maxSpan <= 1e-6f) maxSpan = 1e-6f;
        // Example: bounds of 2 × 1 × 0.5 with resolution 64 give cellSize 0.03125. With one cell
        // of padding on each side, the grid is 66 × 34 × 18 cells.
        cellSize = maxSpan / Mathf.Max(1, gridResolution);

        Vector3 pad = new Vector3(cellSize, cellSize, cellSize);
        gridMin = gMin - pad;
        gridMax = gMax + pad;
        Vector3 gridSize = gridMax - gridMin;
        cellsX = Mathf.Max(1, Mathf.CeilToInt(gridSize.x / cellSize));
        cellsY = Mathf.Max(1, Mathf.CeilToInt(gridSize.y / cellSize));
        cellsZ = Mathf.Max(1, Mathf.CeilToInt(gridSize.z / cellSize));

        // Each triangle goes into every cell its axis-aligned box touches. A cell can therefore
        // list triangles that never reach it, and a large triangle appears in many cells.
        cells = new Dictionary<long, List<int>>(triangleCount * 2);
        for (int t = 0; t < triangleCount; t++)
        {
            Vector3 a = triPos[t * 3 + 0], b = triPos[t * 3 + 1], c = triPos[t * 3 + 2];
            Vector3 tMin = Vector3.Min(a, Vector3.Min(b, c));
            Vector3 tMax = Vector3.Max(a, Vector3.Max(b, c));

            int cx0, cy0, cz0, cx1, cy1, cz1;
            CellOf(tMin, out cx0, out cy0, out cz0);
            CellOf(tMax, out cx1, out cy1, out cz1);

            for (int cy = cy0; cy <= cy1; cy++)
            for (int cx = cx0; cx <= cx1; cx++)
            for (int cz = cz0; cz <= cz1; cz++)
            {
                long key = KeyOf(cx, cy, cz);
                List<int> list;
                if (!cells.TryGetValue(key, out list))
                {
                    list = new List<int>(4);
                    cells[key] = list;
                }
                list.Add(t);
            }
        }

        occupiedCells = cells.Count;
        isBuilt = true;
    }

    public bool FindClosest(Vector3 p, Vector3 queryNormal, float maxDistance, float minNormalDot,
                            out Vector2 oldUv, out int submesh, out float distance)
    {
        oldUv    = Vector2.zero;
        submesh  = -1;
        distance = 0f;
        if (!isBuilt || cells == null) return false;

        // A zero query normal turns the facing test off. Otherwise a triangle is skipped when the
        // dot of its unit normal with the query normal is below minNormalDot; for example, 0.5
        // keeps normals within 60 degrees.
        bool gateNormal = queryNormal.sqrMagnitude > 1e-12f;
        if (gateNormal) queryNormal = queryNormal.normalized;

        int qx, qy, qz;
        // CellOf clamps, so a query outside the grid starts from the nearest border cell.
        CellOf(p, out qx, out qy, out qz);

        float maxDistSq   = maxDistance * maxDistance;
        bool  found       = false;
        Vector2 bestUv    = Vector2.zero;
        int     bestSub   = -1;

        // Example: maxDistance 0.1 with cellSize 0.03125 gives ceil(3.2) + 1 = 5 rings. The ring
        // count is capped at the largest cell count on any axis.
        int rings = Mathf.CeilToInt(maxDistance / Mathf.Max(cellSize, 1e-6f)) + 1;
        int maxRing = Mathf.Max(cellsX, Mathf.Max(cellsY, cellsZ));
        if (rings > maxRing) rings = maxRing;

        for (int ring = 0; ring <= rings; ring++)
        {
            if (found && ring > 0)
            {
                // For a query point inside the grid, every cell of ring r is at least (r - 1) cell
                // sizes away. maxDistSq has shrunk to the best distance so far, so once this bound
                // passes it, no further ring can hold a closer triangle.
                float ringMin = (ring - 1) * cellSize;
                if (ringMin > 0f && ringMin * ringMin > maxDistSq) break;
            }

            for (int cz = qz - ring; cz <= qz + ring; cz++)
            {
                if (cz < 0 || cz >= cellsZ) continue;
                for (int cy = qy - ring; cy <= qy + ring; cy++)
                {
                    if (cy < 0 || cy >= cellsY) continue;
                    for (int cx = qx - ring; cx <= qx + ring; cx++)
                    {
                        if (cx < 0 || cx >= cellsX) continue;
                        // Kun ringens skal (det indre er allerede gennemsoegt).
                        if (ring > 0 && cx != qx - ring && cx != qx + ring &&
                                        cy != qy - ring && cy != qy + ring &&
                                        cz != qz - ring && cz != qz + ring) continue;

                        List<int> list;
                        if (!cells.TryGetValue(KeyOf(cx, cy, cz), out list)) continue;

                        for (int i = 0; i < list.Count; i++)
                        {
                            int t = list[i];
                            if (gateNormal && Vector3.Dot(triNormal[t], queryNormal) < minNormalDot) continue;

                            Vector3 a = triPos[t * 3 + 0];
                            Vector3 b = triPos[t * 3 + 1];
                            Vector3 c = triPos[t * 3 + 2];

                            Vector3 bary;
                            Vector3 closest = ClosestPointOnTriangle(p, a, b, c, out bary);
                            float distSq = (closest - p).sqrMagnitude;
                            // The limit shrinks to each accepted distance, so later candidates
                            // must be strictly closer. A triangle met again through another cell
                            // is rejected, and so is one lying exactly at maxDistance.
                            if (distSq >= maxDistSq) continue;

                            maxDistSq = distSq;
                            found     = true;
                            // The weights sum to one, so the UV is a blend of the three corner UVs
                            // at the closest point.
                            bestUv    = triUv[t * 3 + 0] * bary.x + triUv[t * 3 + 1] * bary.y + triUv[t * 3 + 2] * bary.z;
                            bestSub   = triSubmesh[t];
                        }
                    }
                }
            }
        }

        if (!found) return false;
        oldUv    = bestUv;
        submesh  = bestSub;
        // By this point maxDistSq holds the best squared distance found.
        distance = Mathf.Sqrt(maxDistSq);
        return true;
    }

    public bool Raycast(Vector3 origin, Vector3 dir,
                        float maxDistance, Vector3 queryNormal, float minNormalDot,
                        out Vector2 hitUv, out int submesh, out float distance)
    {
        hitUv    = Vector2.zero;
        submesh  = -1;
        distance = 0f;
        if (!isBuilt || cells == null) return false;
        if (dir.sqrMagnitude < 1e-12f) return false;
        // With a unit direction, every t below is a distance in world units, matching maxDistance
        // and the returned distance.
        dir = dir.normalized;

        bool gateNormal = queryNormal.sqrMagnitude > 1e-12f;
        if (gateNormal) queryNormal = queryNormal.normalized;

        float t, tExit;
        // tEnter and tExit are clipped to the range 0 to maxDistance, and an origin inside the
        // grid enters at 0.
        if (!ClipToBounds(origin, dir, maxDistance, out t, out tExit)) return false;

        Vector3 pos = origin + dir * t;
        int cx, cy, cz;
        CellOf(pos, out cx, out cy, out cz);

        // DDA-opsaetning i celle-indeks (Amanatides & Woo).
        int stepX = dir.x > 0f ? 1 : (dir.x < 0f ? -1 : 0);
        int stepY = dir.y > 0f ? 1 : (dir.y < 0f ? -1 : 0);
        int stepZ = dir.z > 0f ? 1 : (dir.z < 0f ? -1 : 0);
        // Boundary times are measured from the ray origin, not the entry point, so they compare
        // directly with tExit and hit distances. tDelta is the t needed to cross one whole cell on
        // an axis; for example, dir.x 0.5 with cellSize 0.25 gives 0.5.
        float tMaxX = NextBoundary(origin.x, dir.x, gridMin.x, cx, stepX);
        float tMaxY = NextBoundary(origin.y, dir.y, gridMin.y, cy, stepY);
        float tMaxZ = NextBoundary(origin.z, dir.z, gridMin.z, cz, stepZ);
        float tDeltaX = stepX == 0 ? float.MaxValue : Mathf.Abs(cellSize / dir.x);
        float tDeltaY = stepY == 0 ? float.MaxValue : Mathf.Abs(cellSize / dir.y);
        float tDeltaZ = stepZ == 0 ? float.MaxValue : Mathf.Abs(cellSize / dir.z);

        // Starting at tExit rejects hits beyond the grid exit before any hit is found.
        float bestT     = tExit;
        bool     found    = false;
        Vector2  bestUv   = Vector2.zero;
        int      bestSub  = -1;

        // A line crosses at most cellsX + cellsY + cellsZ cells, so this cap leaves margin while
        // still ending the loop.
        int stepLimit = (cellsX + cellsY + cellsZ) * 3 + 8;
        while (stepLimit-- > 0)
        {
            if (cx < 0 || cx >= cellsX || cy < 0 || cy >= cellsY || cz < 0 || cz >= cellsZ) break;
            // Triangles are listed in several cells, so a hit found in one cell can lie further
            // along in a later cell. The walk continues until the next cell starts beyond the best
            // hit, so a nearer triangle stored only in those cells is still tested.
            if (t > tExit || (found && t > bestT)) break;

            List<int> list;
            if (cells.TryGetValue(KeyOf(cx, cy, cz), out list))
            {
                for (int i = 0; i < list.Count; i++)
                {
                    int  tri = list[i];
                    if (gateNormal && Vector3.Dot(triNormal[tri], queryNormal) < minNormalDot) continue;

                    Vector3 a = triPos[tri * 3 + 0];
                    Vector3 b = triPos[tri * 3 + 1];
                    Vector3 c = triPos[tri * 3 + 2];

                    float   tHit;
                    Vector3 bary;
                    if (!RayTriangle(origin, dir, a, b, c, out tHit, out bary)) continue;
                    // Hits behind the origin are dropped. Both faces of a triangle can be hit, so
                    // the normal gate is the only facing filter.
                    if (tHit < 0f || tHit > maxDistance) continue;
                    // Before the first hit, a hit exactly at tExit is accepted; after that, only
                    // strictly nearer hits replace the best.
                    if (found ? tHit >= bestT : tHit > bestT) continue;
                    bestT = tHit;
                    found = true;
                    bestUv  = triUv[tri * 3 + 0] * bary.x + triUv[tri * 3 + 1] * bary.y + triUv[tri * 3 + 2] * bary.z;
                    bestSub = triSubmesh[tri];
                }
            }

            // Naeste celle langs straalen (laveste t for de tre akser).
            if (tMaxX <= tMaxY && tMaxX <= tMaxZ)
            {
                // On ties, x steps first, then y.
                t = tMaxX; cx += stepX; tMaxX += tDeltaX;
            }
            else if (tMaxY <= tMaxZ)
            {
                t = tMaxY; cy += stepY; tMaxY += tDeltaY;
            }
            else
            {
                t = tMaxZ; cz += stepZ; tMaxZ += tDeltaZ;
            }
        }

        if (!found) return false;
        hitUv    = bestUv;
        submesh  = bestSub;
        distance = bestT;
        return true;
    }

    // ─── DDA-hjaelpere ────────────────────────────────────────────────────

    bool ClipToBounds(Vector3 o, Vector3 d, float maxDistance, out float tEnter, out float tExit)
    {
        // This is a per-axis slab test. Starting the interval at 0 to maxDistance clips the ray to
        // its length, and a ray parallel to an axis must start inside that slab. The test fails
        // when the slab intervals do not overlap or when the grid lies fully behind the origin.
        tEnter = 0f;
        tExit  = maxDistance;
        for (int axis = 0; axis < 3; axis++)
        {
            float oc = axis == 0 ? o.x : (axis == 1 ? o.y : o.z);
            float dc = axis == 0 ? d.x : (axis == 1 ? d.y : d.z);
            float min = axis == 0 ? gridMin.x : (axis == 1 ? gridMin.y : gridMin.z);
            float max = axis == 0 ? gridMax.x : (axis == 1 ? gridMax.y : gridMax.z);
            if (Mathf.Abs(dc) < 1e-12f)
            {
                if (oc < min || oc > max) return false;
            }
            else
            {
                float t0 = (min - oc) / dc;
                float t1 = (max - oc) / dc;
                if (t0 > t1) { float tmp = t0; t0 = t1; t1 = tmp; }
                if (t0 > tEnter) tEnter = t0;
                if (t1 < tExit)  tExit  = t1;
                if (tEnter > tExit) return false;
            }
        }
        return tExit >= 0f;
    }

    /// <summary>t for naeste cellegraense langs denne akse (min + (cell+(step>0)) * cellSize).</summary>
    float NextBoundary(float o, float d, float min, int cell, int step)
    {
        // Example: with gridMin 0, cellSize 1, cell 2 and origin 2.4, d = 0.5 reaches the wall at
        // 3 at t 1.2, and d = -0.5 reaches the wall at 2 at t 0.8.
        if (step == 0) return float.MaxValue;
        return (min + (cell + (step > 0 ? 1 : 0)) * cellSize - o) / d;
    }

    // Moller-Trumbore.
    public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c,
                                   out float t, out Vector3 bary)
    {
        // A det near zero means the ray is parallel to the plane, and since det's sign is not
        // tested, both faces count. The 1e-6 slack on u and v lets a ray through a shared edge hit
        // at least one neighbour. t is returned even when negative, and callers filter it. bary
        // weights a, b and c in that order, matching the corner order of triUv.
        t = 0f; bary = Vector3.zero;
        Vector3 e1 = b - a, e2 = c - a;
        Vector3 h = Vector3.Cross(d, e2);
        float det = Vector3.Dot(e1, h);
        if (Mathf.Abs(det) < 1e-12f) return false;
        float inv = 1f / det;
        Vector3 s = o - a;
        float u = Vector3.Dot(s, h) * inv;
        if (u < -1e-6f || u > 1f + 1e-6f) return false;
        Vector3 q = Vector3.Cross(s, e1);
        float v = Vector3.Dot(d, q) * inv;
        if (v < -1e-6f || u + v > 1f + 1e-6f) return false;
        t    = Vector3.Dot(e2, q) * inv;
        bary = new Vector3(1f - u - v, u, v);
        return true;
    }

    public void Release()
    {
        // Grid extents and cellSize keep their values, but isBuilt being false makes both queries
        // return false.
        cells = null;
        triPos = null; triUv = null; triSubmesh = null; triNormal = null;
        triangleCount = 0; occupiedCells = 0;
        isBuilt = false;
    }

    void CellOf(Vector3 p, out int x, out int y, out int z)
    {
        // Example: gridMin.x 0, cellSize 0.25 and p.x 0.6 give floor(2.4) = 2. Values outside the
        // grid clamp to the first or last cell.
        x = Mathf.Clamp(Mathf.FloorToInt((p.x - gridMin.x) / cellSize), 0, cellsX - 1);
        y = Mathf.Clamp(Mathf.FloorToInt((p.y - gridMin.y) / cellSize), 0, cellsY - 1);
        z = Mathf.Clamp(Mathf.FloorToInt((p.z - gridMin.z) / cellSize), 0, cellsZ - 1);
    }

    static long KeyOf(int x, int y, int z)
    {
        // Packs 21 bits per axis into one long, with x in the highest bits. Non-negative
        // coordinates up to 2,097,151 on each axis stay distinct.
        return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);
    }

    /// <summary>
    /// Naermeste punkt paa en TREKANT til P (Ericson, Real-Time Collision Detection).
    /// </summary>
    public static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c,
                                                 out Vector3 bary)
    {
        // The regions around the triangle are tested in turn: vertex a, vertex b, edge ab, vertex
        // c, edge ac, edge bc, and otherwise the interior. The point and weights come from the
        // first region that contains p, and in every branch the weights sum to one.
        Vector3 ab = b - a;
        Vector3 ac = c - a;
        Vector3 ap = p - a;

        float d1 = Vector3.Dot(ab, ap);
        float d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0f && d2 <= 0f) { bary = new Vector3(1f, 0f, 0f); return a; }

        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp);
        float d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) { bary = new Vector3(0f, 1f, 0f); return b; }

        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f)
        {
            float v = d1 / (d1 - d3);
            bary = new Vector3(1f - v, v, 0f);
            return a + ab * v;
        }

        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp);
        float d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) { bary = new Vector3(0f, 0f, 1f); return c; }

        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f)
        {
            float w = d2 / (d2 - d6);
            bary = new Vector3(1f - w, 0f, w);
            return a + ac * w;
        }

        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f)
        {
            float w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
            bary = new Vector3(0f, 1f - w, w);
            return b + (c - b) * w;
        }

        // Example: a (0,0,0), b (1,0,0), c (0,1,0) and p (0.2,0.2,1) reach this line with va 0.6,
        // vb 0.2 and vc 0.2. That gives bary (0.6, 0.2, 0.2) and the point (0.2, 0.2, 0).
        float denom = 1f / (va + vb + vc);
        float v2 = vb * denom;
        float w2 = vc * denom;
        bary = new Vector3(1f - v2 - w2, v2, w2);
        return a + ab * v2 + ac * w2;
    }
}
