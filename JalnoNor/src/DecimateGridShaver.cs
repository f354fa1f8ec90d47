using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The "Grid" decimate method: every point in the brush is binned to a cell of a flat lattice
/// laid over the surface, and the points that share a cell are merged onto one keeper point.
///
/// Every merge goes through DecimateClusterCollapse, so a merge is ACCEPTED only if it never
/// folds a triangle back over itself, never bends the border too far, and never makes a side
/// longer than the limit, and is REFUSED otherwise. After the merges, each keeper whose faces
/// agree is moved along its own plane onto its lattice node when that is safe.
/// </summary>
public static class DecimateGridShaver
{
    /// <summary>How far (degrees) each face around a keeper may tilt from the point's normal
    /// before the keeper is left where it is instead of being snapped onto its node.</summary>
    public static float snapFlatDegrees = 20f;

    /// <summary>How far (cells) a point may be moved to reach the lattice node on its own
    /// plane; a point further off its node is left where it is.</summary>
    public static float snapMaxCells = 0.75f;

    /// <summary>How close (cells) a point must lie to another point's lattice node to be
    /// merged into that node.</summary>
    public static float joinCells = 0.85f;

    /// <summary>Points whose normal has a dot with the grid normal below this are keyed to the
    /// back side, so they never share a cell with points facing the grid.</summary>
    public static float sideDot = 0f;

    // Per-call scratch: allocated once here and cleared instead of rebuilt on every dab.
    static readonly List<int> regionPoints = new List<int>();
    /// <summary>
    /// regionTris is a set because neighbouring points share triangles, and each must be marked
    /// brushed once.
    /// </summary>
    static readonly HashSet<int> regionTris = new HashSet<int>();
    static readonly Dictionary<long, int> keeperOf = new Dictionary<long, int>();
    /// <summary>
    /// Maps each region point to its cell key; it is also what the collapse and clusterOf read to
    /// find a point's cell.
    /// </summary>
    static readonly Dictionary<int, long> cellOf = new Dictionary<int, long>();
    static readonly List<int> tris = new List<int>();
    static readonly List<int> tris2 = new List<int>();

    /// <summary>
    /// Statistics of the latest Dab, reset at its start, including on early return.
    /// </summary>
    public static int lastRegionTris;
    public static int lastPoints;
    public static int lastCells;
    public static int lastCollapses;
    public static int lastRemoved;
    public static int lastRefused;
    public static int lastSnapped;
    public static int lastPasses;

    public static int Dab(
        DecimateMeshEdit edit,
        Vector3 worldCenter, float worldRadius,
        Vector3 cameraPos, float maxCameraDist,
        Vector3 origin, Vector3 axisU, Vector3 axisV, Vector3 axisN,
        float cellSize, float maxFlipDegrees, float borderBendDegrees, float maxSide, int maxPasses)
    {
        lastRegionTris = 0;
        lastPoints = 0;
        lastCells = 0;
        lastCollapses = 0;
        lastRemoved = 0;
        lastRefused = 0;
        lastSnapped = 0;
        lastPasses = 0;
        if (edit == null || !edit.Valid || worldRadius <= 0f || cellSize <= 0f) return 0;

        regionPoints.Clear();
        regionTris.Clear();
        float r2 = worldRadius * worldRadius;
        bool camFar = maxCameraDist > 0f;
        float cam2 = maxCameraDist * maxCameraDist;
        int n = edit.verts.Length;
        for (int p = 0; p < n; p++)
        {
            // Only canonical points are considered; merged points point at their keeper through
            // canon.
            if (edit.canon[p] != p) continue;
            Vector3 w = edit.world[p];
            if ((w - worldCenter).sqrMagnitude > r2) continue;
            if (camFar && (w - cameraPos).sqrMagnitude > cam2) continue;
            edit.TrisOf(p, tris);
            // Points left without triangles by earlier merges are ignored.
            if (tris.Count == 0) continue;
            regionPoints.Add(p);
            for (int i = 0; i < tris.Count; i++) regionTris.Add(tris[i]);
        }
        lastRegionTris = regionTris.Count;
        lastPoints = regionPoints.Count;
        // Triangles are marked brushed even when no point qualifies for merging afterwards.
        foreach (int t in regionTris) edit.brushed[t] = true;
        if (regionPoints.Count == 0) return 0;

        // Clamped so the cosine stays strictly inside (-1, 1): at least 1 degree, at most 179
        // degrees.
        float flipCos = Mathf.Cos(Mathf.Clamp(maxFlipDegrees, 1f, 179f) * Mathf.Deg2Rad);
        float bendCos = Mathf.Cos(Mathf.Clamp(borderBendDegrees, 0f, 90f) * Mathf.Deg2Rad);

        // Bin points to cells; within a cell the point nearest the cell's own node is the
        // keeper every point there merges into.
        keeperOf.Clear();
        cellOf.Clear();
        // Allocated per call, unlike the other scratch collections.
        Dictionary<long, float> bestD = new Dictionary<long, float>();
        for (int i = 0; i < regionPoints.Count; i++)
        {
            int c = regionPoints[i];
            float d2;
            long key = CellKey(edit, c, origin, axisU, axisV, axisN, cellSize, out d2);
            cellOf[c] = key;
            // A border point is strongly preferred as keeper, so the mesh settles onto the rim
            // instead of indenting from it.
            if (OnBorder(edit, c)) d2 -= cellSize * cellSize * 4f;
            if (!bestD.TryGetValue(key, out float best) || d2 < best)
            {
                bestD[key] = d2;
                keeperOf[key] = c;
            }
        }
        lastCells = keeperOf.Count;

        // A point joins another point's node when it lies within joinCells of that node in the
        // plane of the lattice; otherwise the pair is not merged.
        float join2 = joinCells * cellSize * joinCells * cellSize;
        System.Func<int, int, float> clusterOf = (w, v) =>
        {
            float d2 = NodeDist2(edit, edit.world[w], v, cellOf, origin, axisU, axisV, cellSize);
            // Returns -1 to signal the pair is not to be merged; otherwise the squared distance.
            return d2 <= join2 ? d2 : -1f;
        };

        int rep = DecimateClusterCollapse.Run(edit, regionPoints, cellOf, keeperOf,
            flipCos, bendCos, maxSide, maxPasses, clusterOf);
        lastCollapses = DecimateClusterCollapse.lastCollapses;
        lastRefused = DecimateClusterCollapse.lastStuck;

        // The flattening that makes the surface quad-like: a keeper whose triangles agree with it
        // is moved along its plane onto its node, so the lines around it become straight. Only
        // where it flips nothing and every triangle it touches stays within the flat limit - so a
        // fold or a point in a crease never makes it through.
        float snapOn = Mathf.Cos(Mathf.Clamp(snapFlatDegrees, 0f, 89f) * Mathf.Deg2Rad);
        foreach (var kv in keeperOf)
        {
            int c = kv.Value;
            // Keepers merged away during the collapse are skipped.
            if (edit.canon[c] != c) continue;
            if (TrySnap(edit, c, origin, axisU, axisV, axisN, cellSize, flipCos, snapOn)) lastSnapped++;
        }
        lastRemoved = rep;
        return rep;
    }

    static long CellKey(DecimateMeshEdit edit, int c, Vector3 origin,
                        Vector3 U, Vector3 V, Vector3 N, float cell, out float d2)
    {
        Vector3 w0 = edit.world[c] - origin;
        float un = Vector3.Dot(w0, U) / cell, vn = Vector3.Dot(w0, V) / cell;
        // Rounding picks the nearest node, so a cell spans half a cell either side of its node and
        // d2 is the squared in-plane distance to it.
        long by = (long)Mathf.Round(un), bv = (long)Mathf.Round(vn);
        float du = (un - by) * cell, dv = (vn - bv) * cell;
        d2 = du * du + dv * dv;
        // A point with a zero normal has dot 0 and, with sideDot 0, is keyed to the front side.
        long side = Vector3.Dot(PointNormal(edit, c), N) >= sideDot ? 0 : 1;
        // Each coordinate is masked to 30 bits and packed as u in bits 32 and up, v in bits 1 to
        // 30, side in bit 0; coordinates 2^30 apart collide.
        const long m = (1L << 30) - 1;
        return ((by & m) << 32) | ((bv & m) << 1) | side;
    }

    /// <summary>Squared distance, in the plane of the lattice, from w to the lattice node
    /// nearest vertex v.</summary>
    static float NodeDist2(DecimateMeshEdit edit, Vector3 w, int v,
                           Dictionary<int, long> cells, Vector3 origin,
                           Vector3 U, Vector3 V, float cell)
    {
        Vector3 e = edit.world[v] - origin;
        float nu = Mathf.Round(Vector3.Dot(e, U) / cell) * cell;
        float nv = Mathf.Round(Vector3.Dot(e, V) / cell) * cell;
        Vector3 d = w - origin;
        float du = Vector3.Dot(d, U) - nu, dv = Vector3.Dot(d, V) - nv;
        return du * du + dv * dv;
    }

    /// <summary>normal sum; a zero vector if the point has no usable triangle</summary>
    static Vector3 PointNormal(DecimateMeshEdit edit, int c)
    {
        edit.TrisOf(c, tris2);
        Vector3 sum = Vector3.zero;
        for (int k = 0; k < tris2.Count; k++)
        {
            int t = tris2[k];
            Vector3 a = edit.world[edit.CanonCorner(t, 0)];
            Vector3 b = edit.world[edit.CanonCorner(t, 1)];
            Vector3 d = edit.world[edit.CanonCorner(t, 2)];
            // Unnormalized cross products, so larger triangles weigh more in the sum.
            sum += Vector3.Cross(b - a, d - a);
        }
        if (sum.sqrMagnitude <= 1e-30f) return Vector3.zero;
        return sum.normalized;
    }

    /// <summary>
    /// Move point c along its own plane onto its lattice node.
    /// Accepted only if every face around it agrees with the point's normal within the flat
    /// limit, the point is not on the border, and no triangle it is in flips or collapses.
    /// </summary>
    static bool TrySnap(DecimateMeshEdit edit, int c, Vector3 origin, Vector3 U, Vector3 V, Vector3 N,
        float cell, float cosFlip, float cosFlat)
    {
        Vector3 w = edit.world[c];
        Vector3 d = w - origin;
        float un = Vector3.Dot(d, U) / cell, vn = Vector3.Dot(d, V) / cell;
        float nu = Mathf.Round(un), nv = Mathf.Round(vn);
        // Not already on the node.
        float du = (nu - un) * cell, dv = (nv - vn) * cell;
        // Below one millionth of a cell squared the point counts as already on its node and
        // nothing is moved.
        if (du * du + dv * dv < cell * cell * 1e-6f) return false;
        // Only onto a node within snapMaxCells.
        if (du * du + dv * dv > cell * cell * snapMaxCells * snapMaxCells) return false;
        edit.TrisOf(c, tris);
        if (tris.Count < 3) return false;

        Vector3 pn = PointNormal(edit, c);
        float fool = Vector3.Dot(pn, N);
        // Divided by below; a value near zero would make the correction along N blow up.
        if (Mathf.Abs(fool) < 0.3f) return false; // the point's plane is too steep to the grid
        for (int k = 0; k < tris.Count; k++)
        {
            Vector3 fn = FaceNormal(edit, tris[k]);
            if (fn == Vector3.zero) return false;
            // and these faces must already all agree - snapping a fold flattens a ridge
            if (Vector3.Dot(fn, pn) < cosFlat) return false;
        }
        if (OnBorder(edit, c)) return false;      // the rim is where the silhouette is

        Vector3 du3 = U * du + V * dv;
        // Shifts the in-lattice step along N so it has no component along pn, keeping the point on
        // its own tangent plane.
        du3 -= N * (Vector3.Dot(du3, pn) / fool);
        Vector3 target = w + du3;

        for (int k = 0; k < tris.Count; k++)
        {
            int t = tris[k];
            Vector3 p0 = edit.world[edit.CanonCorner(t, 0)];
            Vector3 p1 = edit.world[edit.CanonCorner(t, 1)];
            Vector3 p2 = edit.world[edit.CanonCorner(t, 2)];
            Vector3 a0 = Vector3.Cross(p1 - p0, p2 - p0);
            if (edit.CanonCorner(t, 0) == c) p0 = target;
            else if (edit.CanonCorner(t, 1) == c) p1 = target;
            else p2 = target;
            Vector3 a1 = Vector3.Cross(p1 - p0, p2 - p0);
            float l0 = a0.magnitude, l1 = a1.magnitude;
            // A degenerate face before or after the move is refused.
            if (l1 < 1e-20f || l0 < 1e-20f) return false;
            if (Vector3.Dot(a0 / l0, a1 / l1) < cosFlip) return false;
            // a face shrunk almost flat is refused
            if (l1 < l0 * 0.05f) return false;
        }
        edit.MovePointWorld(c, target, tris2);
        return true;
    }

    static Vector3 FaceNormal(DecimateMeshEdit edit, int t)
    {
        Vector3 a = edit.world[edit.CanonCorner(t, 0)];
        Vector3 b = edit.world[edit.CanonCorner(t, 1)];
        Vector3 c = edit.world[edit.CanonCorner(t, 2)];
        Vector3 x = Vector3.Cross(b - a, c - a);
        if (x.sqrMagnitude <= 1e-30f) return Vector3.zero;
        return x.normalized;
    }

    /// <summary>
    /// A point is on the border when some neighbour appears in fewer than two of its triangles,
    /// meaning the edge to it has only one face.
    /// </summary>
    static bool OnBorder(DecimateMeshEdit edit, int c)
    {
        edit.TrisOf(c, tris);
        for (int i = 0; i < tris.Count; i++)
        {
            for (int k = 0; k < 3; k++)
            {
                int nb = edit.CanonCorner(tris[i], k);
                if (nb == c) continue;
                int inC = 0;
                for (int j = 0; j < tris.Count; j++) if (edit.TriHas(tris[j], nb)) inC++;
                if (inC < 2) return true;
            }
        }
        return false;
    }
}
