/*
 * Splits a loaded model into printable pieces by cutting it with evenly spaced planes along one
 * axis, then either lays the pieces out or pushes them apart. PrintSliceJob.Run drives the stages
 * in a fixed order: weld each part, seed triangle cells from caller data or the cap UV spot, cut
 * every part with every plane, find and separate pieces, then lay out or spread.
 * PrintSliceCutter.Cut edits a PrintSliceMesh in place through its parallel triangle lists (tri,
 * triSub, triCell, triCap), which must stay the same length. Each Cut doubles every triangle's
 * cell and adds one side bit. Progress and cancellation go through volatile fields that another
 * thread polls and sets.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

// 3D printing aid: slice the loaded model into pieces along an axis, then either lay
// the pieces flat or spread them apart.

// Cuts a welded mesh along a plane. Every triangle's cell is split in two: the side
// below the plane gets cell * 2, the side above gets cell * 2 + 1. The opening left
// by the cut is closed with a cap on both sides.
public static class PrintSliceCutter
{
    /// <summary>
    /// Counters from one Cut call; touched is set only when some welded point lies strictly on each
    /// side of the plane.
    /// </summary>
    public class Result
    {
        public int splitTriangles;
        public int loops;
        public int capTriangles;
        public int openChains;
        public int flatEars;
        public bool touched;
    }

    /// <summary>
    /// A directed piece of the cut outline inside one triangle, between two welded point ids. It
    /// runs from where the triangle's winding leaves the upper side to where it re-enters it, and
    /// keeps the triangle's source cell and sub for the cap.
    /// </summary>
    private struct Seg
    {
        public int a;
        public int b;
        public int cell;
        public int sub;
    }

    /// <summary>
    /// The plane is dot(n, p) = d. Signed distances are kept per welded point, and m.point maps
    /// each entry (render vertex) to its point. Straddling triangles are split in place, and their
    /// cut segments go to BuildCaps at the end.
    /// </summary>
    public static Result Cut(PrintSliceMesh m, UnityEngine.Vector3 n, float d, float eps, UnityEngine.Vector2 capUv)
    {
        Result result = new Result();
        int triCount = m.TriangleCount;
        if (triCount == 0)
        {
            return result;
        }
        // Indexed by point id; Crossing appends to it whenever it creates a point, so it stays in
        // step with pointPos.
        System.Collections.Generic.List<float> dist = new System.Collections.Generic.List<float>(m.pointCount + 1024);
        bool above = false;
        bool below = false;
        for (int p = 0; p < m.pointCount; p++)
        {
            float side = UnityEngine.Vector3.Dot(n, m.pointPos[p]) - d;
            // Example with eps 0.001: a side value of 0.0004 becomes 0. That point counts as
            // neither above nor below, and Crossing reuses it rather than making a near-duplicate.
            if (side > -eps && side < eps)
            {
                side = 0f; // points this close count as lying on the plane
            }
            dist.Add(side);
            if (side > 0f)
            {
                above = true;
            }
            else if (side < 0f)
            {
                below = true;
            }
        }
        // Nothing straddles, so the whole mesh goes to one half. Cells are still doubled to keep
        // numbering consistent across planes: cell 3 wholly above becomes 7. A mesh lying entirely
        // on the plane goes to the lower half.
        if (!above || !below)
        {
            int half = above ? 1 : 0;
            for (int t = 0; t < triCount; t++)
            {
                m.triCell[t] = m.triCell[t] * 2 + half;
            }
            return result;
        }
        result.touched = true;

        // Crossings are cached on two levels. edgePoint keys an unordered welded point pair, so a
        // seam shares one position. edgeEntry keys an unordered entry pair, so each side of a seam
        // keeps its own normal and UV.
        System.Collections.Generic.Dictionary<long, int> edgeEntry = new System.Collections.Generic.Dictionary<long, int>(MixedLongComparer.Instance);
        System.Collections.Generic.Dictionary<long, int> edgePoint = new System.Collections.Generic.Dictionary<long, int>(MixedLongComparer.Instance);
        System.Collections.Generic.List<Seg> segs = new System.Collections.Generic.List<Seg>();
        // Four slots suffice: three corners plus at most two side changes around a triangle, and
        // the other polygon then gets the remaining three.
        int[] upper = new int[4];
        int[] lower = new int[4];
        int[] corner = new int[3];
        for (int s = 0; s < triCount; s++)
        {
            int cell = m.triCell[s];
            corner[0] = m.tri[s * 3];
            corner[1] = m.tri[s * 3 + 1];
            corner[2] = m.tri[s * 3 + 2];
            // Only strictly positive distances count as up, so corners on the plane go with the
            // lower side.
            int upCount = (dist[m.point[corner[0]]] > 0f ? 1 : 0)
                + (dist[m.point[corner[1]]] > 0f ? 1 : 0)
                + (dist[m.point[corner[2]]] > 0f ? 1 : 0);
            if (upCount == 0)
            {
                m.triCell[s] = cell * 2;
                continue;
            }
            if (upCount == 3)
            {
                m.triCell[s] = cell * 2 + 1;
                continue;
            }
            int upperCount = 0;
            int lowerCount = 0;
            int leaveUp = -1;
            int enterUp = -1;
            // Edges are walked in winding order so both output polygons keep the original facing.
            // Each crossing is pushed into both polygons.
            for (int k = 0; k < 3; k++)
            {
                int cur = corner[k];
                int nxt = corner[(k + 1) % 3];
                bool curUp = dist[m.point[cur]] > 0f;
                bool nxtUp = dist[m.point[nxt]] > 0f;
                if (curUp)
                {
                    upper[upperCount++] = cur;
                }
                else
                {
                    lower[lowerCount++] = cur;
                }
                if (curUp != nxtUp)
                {
                    int cross = Crossing(m, dist, edgeEntry, edgePoint, cur, nxt);
                    upper[upperCount++] = cross;
                    lower[lowerCount++] = cross;
                    // leaveUp is the crossing on an edge going from up to not up, and enterUp is
                    // the reverse. A neighbour shares an edge with opposite winding, so on a
                    // closed, consistently wound surface one triangle's enter point is the next
                    // one's leave point, and segments chain head to tail.
                    if (curUp)
                    {
                        leaveUp = cross;
                    }
                    else
                    {
                        enterUp = cross;
                    }
                }
            }
            int sub = m.triSub[s];
            bool cap = m.triCap[s];
            // The upper polygon is emitted first and may take over slot s. The lower one then
            // appends unless the upper produced nothing.
            bool slotUsed = Emit(m, upper, upperCount, sub, cell * 2 + 1, cap, s, false);
            slotUsed = Emit(m, lower, lowerCount, sub, cell * 2, cap, s, slotUsed);
            // If both polygons collapse to degenerate fans, the slot keeps its original corners.
            // It is assigned to the lower half so its cell is still doubled.
            if (!slotUsed)
            {
                m.triCell[s] = cell * 2;
            }
            result.splitTriangles++;
            if (leaveUp >= 0 && enterUp >= 0)
            {
                int fromPoint = m.point[leaveUp];
                int toPoint = m.point[enterUp];
                // A triangle that touches the plane only at one corner reports that corner as both
                // leave and enter, so no segment is added.
                if (fromPoint != toPoint)
                {
                    Seg seg;
                    seg.a = fromPoint;
                    seg.b = toPoint;
                    seg.cell = cell;
                    seg.sub = sub;
                    segs.Add(seg);
                }
            }
        }
        BuildCaps(m, n, segs, capUv, result);
        return result;
    }

    // Entry where the edge cur -> nxt meets the plane. The point is shared by every
    // entry on the same welded edge; the entry is shared by triangles on the same
    // entry edge.
    private static int Crossing(PrintSliceMesh m, System.Collections.Generic.List<float> dist, System.Collections.Generic.Dictionary<long, int> edgeEntry, System.Collections.Generic.Dictionary<long, int> edgePoint, int cur, int nxt)
    {
        int curPoint = m.point[cur];
        int nxtPoint = m.point[nxt];
        // Since the two ends differ in up-ness and on-plane counts as not up, only the lower end
        // can be at zero here. Its existing entry is reused and no vertex is made.
        if (dist[curPoint] == 0f)
        {
            return cur;
        }
        if (dist[nxtPoint] == 0f)
        {
            return nxt;
        }
        long entryKey = cur < nxt ? ((long)cur << 32) | (uint)nxt : ((long)nxt << 32) | (uint)cur;
        int entry;
        if (edgeEntry.TryGetValue(entryKey, out entry))
        {
            return entry;
        }
        // Interpolation always runs from the lower point id, so two triangles asking about the
        // same welded edge compute exactly the same position. Example: distLo -1, distHi 3 gives
        // along = -1 / -4 = 0.25, a quarter of the way from lo to hi.
        int lo = curPoint < nxtPoint ? curPoint : nxtPoint;
        int hi = curPoint < nxtPoint ? nxtPoint : curPoint;
        float distLo = dist[lo];
        float distHi = dist[hi];
        float along = distLo / (distLo - distHi);
        long pointKey = ((long)lo << 32) | (uint)hi;
        int point;
        if (!edgePoint.TryGetValue(pointKey, out point))
        {
            UnityEngine.Vector3 from = m.pointPos[lo];
            UnityEngine.Vector3 to = m.pointPos[hi];
            point = m.AddPoint(from + (to - from) * along);
            // The new point lies on the plane, so its distance is 0. Appending here keeps dist
            // indexed by point id.
            dist.Add(0f);
            edgePoint[pointKey] = point;
        }
        // k measures from cur's end. If along is 0.25 but cur is the hi point, k is 0.75.
        float k = curPoint == lo ? along : 1f - along;
        UnityEngine.Vector3 normal = m.nrm[cur] * (1f - k) + m.nrm[nxt] * k;
        float length = normal.magnitude;
        // If the two normals cancel to nearly zero length, cur's normal is used instead of
        // dividing by almost zero.
        normal = length > 1e-12f ? normal / length : m.nrm[cur];
        UnityEngine.Vector2 uv = m.uv[cur] * (1f - k) + m.uv[nxt] * k;
        // A missing second UV channel gives zero, and missing colors give white.
        UnityEngine.Vector2 uv2 = m.uv2 != null ? m.uv2[cur] * (1f - k) + m.uv2[nxt] * k : new UnityEngine.Vector2(0f, 0f);
        UnityEngine.Color color = new UnityEngine.Color(1f, 1f, 1f, 1f);
        if (m.colors != null)
        {
            UnityEngine.Color c0 = m.colors[cur];
            UnityEngine.Color c1 = m.colors[nxt];
            color = new UnityEngine.Color(c0.r + (c1.r - c0.r) * k, c0.g + (c1.g - c0.g) * k, c0.b + (c1.b - c0.b) * k, c0.a + (c1.a - c0.a) * k);
        }
        // The new entry is tied to the shared point id, so later point-based checks in Emit and
        // BuildCaps see it as welded.
        entry = m.AddEntry(m.pointPos[point], normal, uv, uv2, color, point);
        edgeEntry[entryKey] = entry;
        return entry;
    }

    // Fan-triangulates a polygon; the first triangle reuses the original slot.
    private static bool Emit(PrintSliceMesh m, int[] poly, int count, int sub, int cell, bool cap, int slot, bool slotUsed)
    {
        for (int i = 1; i + 1 < count; i++)
        {
            int e0 = poly[0];
            int e1 = poly[i];
            int e2 = poly[i + 1];
            int p0 = m.point[e0];
            int p1 = m.point[e1];
            int p2 = m.point[e2];
            // Repeated points arise when an on-plane corner is pushed both as a corner and as a
            // crossing. Such zero-area fan triangles are dropped.
            if (p0 == p1 || p1 == p2 || p0 == p2)
            {
                continue;
            }
            // The first surviving triangle overwrites the original slot. Later ones are appended
            // to all four parallel lists, copying sub and cap, so tri.Count stays three times the
            // others' counts.
            if (!slotUsed)
            {
                m.tri[slot * 3] = e0;
                m.tri[slot * 3 + 1] = e1;
                m.tri[slot * 3 + 2] = e2;
                m.triCell[slot] = cell;
                slotUsed = true;
            }
            else
            {
                m.tri.Add(e0);
                m.tri.Add(e1);
                m.tri.Add(e2);
                m.triSub.Add(sub);
                m.triCell.Add(cell);
                m.triCap.Add(cap);
            }
        }
        return slotUsed;
    }

    /// <summary>
    /// Caps are built per source cell so separate pieces never share a cap. Opposed segments are
    /// cancelled, the rest are chained into closed loops, and the loops are projected to 2D and
    /// triangulated together. Each result triangle is emitted once per side.
    /// </summary>
    private static void BuildCaps(PrintSliceMesh m, UnityEngine.Vector3 n, System.Collections.Generic.List<Seg> segs, UnityEngine.Vector2 capUv, Result res)
    {
        if (segs.Count == 0)
        {
            return;
        }
        // The helper axis avoids being near-parallel to n. For n = (0,1,0), |n.y| ≥ 0.9 picks X,
        // giving axisU = X × n = (0,0,1) and axisV = n × axisU = (1,0,0).
        UnityEngine.Vector3 axisU = UnityEngine.Vector3.Cross(Mathf.Abs(n.y) < 0.9f ? new UnityEngine.Vector3(0f, 1f, 0f) : new UnityEngine.Vector3(1f, 0f, 0f), n).normalized;
        UnityEngine.Vector3 axisV = UnityEngine.Vector3.Cross(n, axisU);

        System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> byCell = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
        for (int i = 0; i < segs.Count; i++)
        {
            System.Collections.Generic.List<int> list;
            if (!byCell.TryGetValue(segs[i].cell, out list))
            {
                list = new System.Collections.Generic.List<int>();
                byCell[segs[i].cell] = list;
            }
            list.Add(i);
        }

        foreach (System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.List<int>> group in byCell)
        {
            int cell = group.Key;
            System.Collections.Generic.List<int> members = group.Value;

            // Segments present in both directions cancel each other out.
            System.Collections.Generic.Dictionary<long, int> count = new System.Collections.Generic.Dictionary<long, int>(MixedLongComparer.Instance);
            // Counts how many times each directed segment a→b occurs in this cell.
            for (int i = 0; i < members.Count; i++)
            {
                Seg seg = segs[members[i]];
                long key = ((long)seg.a << 32) | (uint)seg.b;
                int seen;
                count.TryGetValue(key, out seen);
                count[key] = seen + 1;
            }
            System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> startsAt = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
            System.Collections.Generic.List<int> kept = new System.Collections.Generic.List<int>();
            for (int i = 0; i < members.Count; i++)
            {
                Seg seg = segs[members[i]];
                long forward = ((long)seg.a << 32) | (uint)seg.b;
                long backward = ((long)seg.b << 32) | (uint)seg.a;
                int forwardCount;
                count.TryGetValue(forward, out forwardCount);
                int backwardCount;
                count.TryGetValue(backward, out backwardCount);
                // Example: a→b and b→a each counted once. The first decrements both to 0 and is
                // dropped; the second then sees zero forward count and is dropped too.
                if (backwardCount > 0 && forwardCount > 0)
                {
                    count[forward] = forwardCount - 1;
                    count[backward] = backwardCount - 1;
                }
                else if (forwardCount > 0)
                {
                    // A kept segment is indexed by its start point so chaining can find a
                    // continuation in one lookup.
                    count[forward] = forwardCount - 1;
                    System.Collections.Generic.List<int> list;
                    if (!startsAt.TryGetValue(seg.a, out list))
                    {
                        list = new System.Collections.Generic.List<int>();
                        startsAt[seg.a] = list;
                    }
                    list.Add(members[i]);
                    kept.Add(members[i]);
                }
            }

            // Chain the remaining segments into closed loops.
            System.Collections.Generic.HashSet<int> used = new System.Collections.Generic.HashSet<int>();
            System.Collections.Generic.List<int[]> loopPoints = new System.Collections.Generic.List<int[]>();
            System.Collections.Generic.List<double[]> loopU = new System.Collections.Generic.List<double[]>();
            System.Collections.Generic.List<double[]> loopV = new System.Collections.Generic.List<double[]>();
            int sub = 0;
            for (int i = 0; i < kept.Count; i++)
            {
                if (used.Contains(kept[i]))
                {
                    continue;
                }
                System.Collections.Generic.List<int> chain = new System.Collections.Generic.List<int>();
                int segIndex = kept[i];
                int first = segs[segIndex].a;
                bool closed = false;
                // Follows end points through startsAt, taking the first unused candidate. It stops
                // as closed when the chain returns to its first point, or as open when no unused
                // segment starts at the current end.
                while (true)
                {
                    used.Add(segIndex);
                    chain.Add(segs[segIndex].a);
                    int end = segs[segIndex].b;
                    if (end == first)
                    {
                        closed = true;
                        break;
                    }
                    int next = -1;
                    System.Collections.Generic.List<int> candidates;
                    if (startsAt.TryGetValue(end, out candidates))
                    {
                        for (int c = 0; c < candidates.Count; c++)
                        {
                            if (!used.Contains(candidates[c]))
                            {
                                next = candidates[c];
                                break;
                            }
                        }
                    }
                    if (next < 0)
                    {
                        break;
                    }
                    segIndex = next;
                }
                if (!closed)
                {
                    // Open chains are counted in the result but get no cap.
                    res.openChains++;
                    continue;
                }
                // Fewer than three points cannot enclose an area.
                if (chain.Count < 3)
                {
                    continue;
                }
                // sub is overwritten by each closed loop, so every cap triangle of this cell uses
                // the sub of the last closed loop found.
                sub = segs[kept[i]].sub;
                int[] points = chain.ToArray();
                double[] us = new double[points.Length];
                double[] vs = new double[points.Length];
                for (int p = 0; p < points.Length; p++)
                {
                    UnityEngine.Vector3 q = m.pointPos[points[p]];
                    // Projected in double onto the plane's 2D basis for the triangulator, while
                    // the loops keep their 3D point ids.
                    us[p] = (double)q.x * axisU.x + (double)q.y * axisU.y + (double)q.z * axisU.z;
                    vs[p] = (double)q.x * axisV.x + (double)q.y * axisV.y + (double)q.z * axisV.z;
                }
                loopPoints.Add(points);
                loopU.Add(us);
                loopV.Add(vs);
            }
            if (loopPoints.Count == 0)
            {
                continue;
            }
            res.loops += loopPoints.Count;
            System.Collections.Generic.List<int> tris = new System.Collections.Generic.List<int>();
            // Triangulate receives every loop of the cell at once and appends triples of point ids
            // to tris. Its return value is added to flatEars.
            res.flatEars += PrintSliceCapper.Triangulate(loopPoints, loopU, loopV, tris);

            // One cap for each side, with its own entries and facing.
            System.Collections.Generic.Dictionary<int, int> lowerMap = new System.Collections.Generic.Dictionary<int, int>();
            System.Collections.Generic.Dictionary<int, int> upperMap = new System.Collections.Generic.Dictionary<int, int>();
            UnityEngine.Color white = new UnityEngine.Color(1f, 1f, 1f, 1f);
            UnityEngine.Vector3 flipped = new UnityEngine.Vector3(-n.x, -n.y, -n.z);
            // The lower-half copy faces +n with the given winding. The upper-half copy uses -n and
            // swaps e1 and e2, so each piece's cap faces outward from the cut.
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                int p0 = tris[i];
                int p1 = tris[i + 1];
                int p2 = tris[i + 2];
                int e0 = CapEntry(m, lowerMap, p0, n, capUv, white);
                int e1 = CapEntry(m, lowerMap, p1, n, capUv, white);
                int e2 = CapEntry(m, lowerMap, p2, n, capUv, white);
                m.tri.Add(e0);
                m.tri.Add(e1);
                m.tri.Add(e2);
                m.triSub.Add(sub);
                m.triCell.Add(cell * 2);
                m.triCap.Add(true);
                e0 = CapEntry(m, upperMap, p0, flipped, capUv, white);
                e1 = CapEntry(m, upperMap, p1, flipped, capUv, white);
                e2 = CapEntry(m, upperMap, p2, flipped, capUv, white);
                m.tri.Add(e0);
                m.tri.Add(e2);
                m.tri.Add(e1);
                m.triSub.Add(sub);
                m.triCell.Add(cell * 2 + 1);
                m.triCap.Add(true);
                res.capTriangles += 2;
            }
        }
    }

    /// <summary>
    /// Makes one entry per point per side per cell. The map keeps shared corners shared within one
    /// cap. Both UV channels get capUv, which lets IsCapUv recognise these triangles later.
    /// </summary>
    private static int CapEntry(PrintSliceMesh m, System.Collections.Generic.Dictionary<int, int> map, int pointId, UnityEngine.Vector3 n, UnityEngine.Vector2 capUv, UnityEngine.Color white)
    {
        int entry;
        if (map.TryGetValue(pointId, out entry))
        {
            return entry;
        }
        entry = m.AddEntry(m.pointPos[pointId], n, capUv, capUv, white, pointId);
        map[pointId] = entry;
        return entry;
    }
}

// Slicing job; the main thread polls its progress and reads its results.
public class PrintSliceJob
{
    /// <summary>
    /// Meshes are edited in place throughout Run; callers read them back once ok is true.
    /// </summary>
    public System.Collections.Generic.List<PrintSliceMesh> parts = new System.Collections.Generic.List<PrintSliceMesh>();
    public bool doSlice = true;
    /// <summary>
    /// 0 = X, 1 = Y, 2 = Z; Run clamps other values into that range.
    /// </summary>
    public int axis = 1;
    public int pieces = 2;
    /// <summary>
    /// Percent; Spread uses spreadPct / 100. offsetPct shifts every cut by that percent of the
    /// model's extent along the axis.
    /// </summary>
    public float spreadPct = 5f;
    public bool doLayFlat;
    public float offsetPct;
    public int faceDown;
    public bool alignLong = true;
    public float gap = 0.005f;
    public float bedWidth;
    public float bedDepth;
    public UnityEngine.Vector2 capUv = new UnityEngine.Vector2(0.002f, 0.002f);

    /// <summary>
    /// ok stays false unless Run reaches its end; otherwise why holds the reason.
    /// </summary>
    public bool ok;
    public string why = "";
    public int pieceCount;
    public int planesUsed;
    public int splitTriangles;
    public int capTriangles;
    public int loops;
    public int openChains;
    public int flatEars;
    public int copies;
    public int trisIn;
    public int trisOut;
    public UnityEngine.Vector3 boundsMin;
    public UnityEngine.Vector3 boundsMax;
    public PrintSliceLayout.Result layout;
    public float msWeld;
    public float msCut;
    public float msPieces;
    public float msLayout;
    public int capsKnownByUv;

    /// <summary>
    /// Set from another thread. Run checks it after each part in the weld and piece stages, after
    /// each plane-part cut, and after layout.
    /// </summary>
    public volatile bool cancel;
    public volatile int progStage; // PrintSliceJob.StageNames index, main thread polls it
    public static readonly string[] StageNames = { "Welding points", "Cutting", "Finding the pieces", "Laying flat", "Done" };

    // Cut positions along the chosen axis, between min and max.
    public static System.Collections.Generic.List<float> PlanePositions(float min, float max, int pieces, float offsetPct)
    {
        System.Collections.Generic.List<float> positions = new System.Collections.Generic.List<float>();
        float span = max - min;
        // A flat extent or fewer than two pieces yields no planes.
        if (span <= 0f || pieces < 2)
        {
            return positions;
        }
        float reject = span * 0.002f; // cut planes this close to a face cut nothing
        for (int i = 1; i < pieces; i++)
        {
            // Example: min 0, max 10, pieces 4, offset 0 gives 2.5, 5 and 7.5. With offset 80, the
            // first becomes 10.5 and is dropped because it lies beyond max - 0.02.
            float position = min + span * (i / (float)pieces + offsetPct / 100f);
            if (position > min + reject && position < max - reject)
            {
                positions.Add(position);
            }
        }
        return positions;
    }

    /// <summary>
    /// Stages must run in this order. Cutting reads the welded point data, and Spread reads
    /// outEntryPiece, which Spread expects to be set during the piece stage.
    /// </summary>
    public void Run()
    {
        ok = false;
        // One stopwatch runs throughout; each stage's time is elapsed time minus the earlier
        // stages.
        Stopwatch t = Stopwatch.StartNew();

        progStage = 0;
        bool any = false;
        // Bounds start at opposite infinities so the first point sets both corners.
        boundsMin = new UnityEngine.Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        boundsMax = new UnityEngine.Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
        for (int i = 0; i < parts.Count; i++)
        {
            PrintSliceMesh part = parts[i];
            PrintSliceWeld.Weld(part);
            trisIn += part.TriangleCount;
            for (int p = 0; p < part.pos.Count; p++)
            {
                UnityEngine.Vector3 q = part.pos[p];
                if (q.x < boundsMin.x) boundsMin.x = q.x;
                if (q.y < boundsMin.y) boundsMin.y = q.y;
                if (q.z < boundsMin.z) boundsMin.z = q.z;
                if (q.x > boundsMax.x) boundsMax.x = q.x;
                if (q.y > boundsMax.y) boundsMax.y = q.y;
                if (q.z > boundsMax.z) boundsMax.z = q.z;
                any = true;
            }
            // Triangles take their piece from the caller's per-entry data, when given.
            // A triangle is a cap when all three of its entries are marked as cap.
            int n = part.TriangleCount;
            if (part.inEntryPiece != null && part.inEntryPiece.Length == part.pos.Count)
            {
                for (int t2 = 0; t2 < n; t2++)
                {
                    int a = part.tri[t2 * 3], b = part.tri[t2 * 3 + 1], c = part.tri[t2 * 3 + 2];
                    // The triangle's piece comes from its first corner, and negative values are
                    // clamped to 0.
                    part.triCell[t2] = Mathf.Max(0, part.inEntryPiece[a]);
                    if (part.inEntryCap != null && part.inEntryCap.Length == part.pos.Count)
                    {
                        part.triCap[t2] = part.inEntryCap[a] && part.inEntryCap[b] && part.inEntryCap[c];
                    }
                }
            }
            // Fallback when the caller knows nothing about caps: triangles whose three
            // corners sit on the cap UV spot.
            if (part.uv != null && part.uv.Count == part.pos.Count)
            {
                for (int t2 = 0; t2 < n; t2++)
                {
                    // Triangles already marked as caps are skipped, so capsKnownByUv counts only
                    // those found by UV.
                    if (part.triCap[t2])
                    {
                        continue;
                    }
                    if (IsCapUv(part.uv[part.tri[t2 * 3]]) && IsCapUv(part.uv[part.tri[t2 * 3 + 1]]) && IsCapUv(part.uv[part.tri[t2 * 3 + 2]]))
                    {
                        part.triCap[t2] = true;
                        capsKnownByUv++;
                    }
                }
            }
            if (cancel) { why = "cancelled"; return; }
        }
        if (!any || trisIn == 0)
        {
            why = "there is nothing to slice";
            return;
        }
        msWeld = (float)t.Elapsed.TotalMilliseconds;
        UnityEngine.Vector3 size = boundsMax - boundsMin;
        // The largest extent sets both the cut tolerance and the layout scale.
        float scale = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        if (scale <= 0f)
        {
            why = "the model has no size";
            return;
        }

        progStage = 1;
        if (doSlice)
        {
            int chosenAxis = Mathf.Clamp(axis, 0, 2);
            UnityEngine.Vector3 normal = chosenAxis == 0 ? new UnityEngine.Vector3(1f, 0f, 0f)
                : chosenAxis == 1 ? new UnityEngine.Vector3(0f, 1f, 0f) : new UnityEngine.Vector3(0f, 0f, 1f);
            float min = chosenAxis == 0 ? boundsMin.x : chosenAxis == 1 ? boundsMin.y : boundsMin.z;
            float max = chosenAxis == 0 ? boundsMax.x : chosenAxis == 1 ? boundsMax.y : boundsMax.z;
            // With pieces at 1 or less, PlanePositions returns nothing and Run stops with the
            // message below.
            System.Collections.Generic.List<float> planes = PlanePositions(min, max, Mathf.Max(1, pieces), offsetPct);
            if (planes.Count == 0)
            {
                why = "no cut falls inside the model (check Pieces and Position)";
                return;
            }
            // Example: a model 100 units across gives an on-plane tolerance of 0.0004.
            float epsilon = scale * 0.000004f;
            // Every plane cuts every part in turn. Each cut doubles cells, so after k planes a
            // cell is its start value times 2^k plus one side bit per plane.
            for (int pi = 0; pi < planes.Count; pi++)
            {
                for (int part = 0; part < parts.Count; part++)
                {
                    PrintSliceCutter.Result cut = PrintSliceCutter.Cut(parts[part], normal, planes[pi], epsilon, capUv);
                    splitTriangles += cut.splitTriangles;
                    capTriangles += cut.capTriangles;
                    loops += cut.loops;
                    openChains += cut.openChains;
                    flatEars += cut.flatEars;
                    if (cancel) { why = "cancelled"; return; }
                }
                planesUsed++;
            }
        }
        msCut = (float)t.Elapsed.TotalMilliseconds - msWeld;

        progStage = 2;
        pieceCount = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            // Find receives the running total and returns a count that is added to it. Separate's
            // return is summed into copies.
            pieceCount += PrintSlicePieces.Find(parts[i], pieceCount);
            copies += PrintSlicePieces.Separate(parts[i]);
            trisOut += parts[i].TriangleCount;
            if (cancel) { why = "cancelled"; return; }
        }
        msPieces = (float)t.Elapsed.TotalMilliseconds - msWeld - msCut;

        progStage = 3;
        UnityEngine.Vector3 center = (boundsMin + boundsMax) * 0.5f;
        // Laying flat takes priority. Spreading happens only after an actual slice that left more
        // than one piece.
        if (doLayFlat)
        {
            layout = PrintSliceLayout.Arrange(parts, pieceCount, faceDown, alignLong, gap, bedWidth, bedDepth, center, boundsMin.y, scale);
        }
        else if (doSlice && spreadPct > 0f && pieceCount > 1)
        {
            Spread(center, spreadPct / 100f);
        }
        msLayout = (float)t.Elapsed.TotalMilliseconds - msWeld - msCut - msPieces;
        if (cancel) { why = "cancelled"; return; }

        progStage = 4;
        ok = true;
    }

    private bool IsCapUv(UnityEngine.Vector2 u)
    {
        // Both UV components must lie within 1e-5 of capUv.
        return System.Math.Abs(u.x - capUv.x) < 1e-5f && System.Math.Abs(u.y - capUv.y) < 1e-5f;
    }

    // Push pieces away from the model's centre when they are not laid flat.
    private void Spread(UnityEngine.Vector3 center, float amount)
    {
        // Indexed by piece id from outEntryPiece; entries with a negative id belong to no piece
        // and are skipped.
        UnityEngine.Vector3[] lowest = new UnityEngine.Vector3[pieceCount];
        UnityEngine.Vector3[] highest = new UnityEngine.Vector3[pieceCount];
        bool[] seen = new bool[pieceCount];
        for (int part = 0; part < parts.Count; part++)
        {
            PrintSliceMesh mesh = parts[part];
            int[] owner = mesh.outEntryPiece;
            for (int i = 0; i < owner.Length; i++)
            {
                int pid = owner[i];
                if (pid < 0)
                {
                    continue;
                }
                UnityEngine.Vector3 q = mesh.pos[i];
                // The first entry of a piece seeds both box corners.
                if (!seen[pid])
                {
                    lowest[pid] = q;
                    highest[pid] = q;
                    seen[pid] = true;
                    continue;
                }
                if (q.x < lowest[pid].x) lowest[pid].x = q.x;
                if (q.y < lowest[pid].y) lowest[pid].y = q.y;
                if (q.z < lowest[pid].z) lowest[pid].z = q.z;
                if (q.x > highest[pid].x) highest[pid].x = q.x;
                if (q.y > highest[pid].y) highest[pid].y = q.y;
                if (q.z > highest[pid].z) highest[pid].z = q.z;
            }
        }
        for (int part = 0; part < parts.Count; part++)
        {
            PrintSliceMesh mesh = parts[part];
            int[] owner = mesh.outEntryPiece;
            for (int i = 0; i < owner.Length; i++)
            {
                int pid = owner[i];
                if (pid < 0)
                {
                    continue;
                }
                UnityEngine.Vector3 pieceCenter = (lowest[pid] + highest[pid]) * 0.5f;
                // Every entry of a piece moves by the same vector, so pieces keep their shape.
                // Example: spreadPct 5 gives amount 0.05 and a factor of 0.1, so a piece centred
                // 20 units above the model centre moves 2 units further out.
                UnityEngine.Vector3 push = (pieceCenter - center) * (amount * 2f);
                mesh.pos[i] = mesh.pos[i] + push;
            }
        }
    }
}
