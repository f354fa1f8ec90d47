using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The grid stamp. One click does this:
///  1. Cut the grid level that matches the brush over the brush sphere, and
///     balance it. Only cells the sphere reaches and the surface crosses are cut.
///  2. Read the model. Every grid edge is probed by raycasts, kept for the
///     stroke. A corner gets an on-off sign from how the surface crosses its
///     edges, and an edge counts as crossed where its two ends disagree.
///  3. Build a face around every crossed edge from the points of the cells
///     that share it: a quad patch for four cells, a single face for three.
/// Cells the balance step removes have their vertices erased in the same click.
/// </summary>
public class RetopoGridBrush : MonoBehaviour
{
    public RetopoMeshBuilder builder;
    public PaintEngine paintEngine;
    public RetopoOctree tree;
    public RetopoEraser eraser;

    /// <summary>Local edge length the brush aims for.</summary>
    public float cellSize = 0.05f;

    /// <summary>Size of the grid's root box. Changing it starts the tree over
    /// on the next stroke.</summary>
    public float rootSize = 1f;

    /// <summary>Caps the stamp sphere at this many cells of the chosen level.</summary>
    public int maxCellsPerRadius = 24;

    /// <summary>A crossing whose normal faces away from the stroke normal below
    /// this dot product is not cut, so the brush does not reach around to the
    /// inside of a body.</summary>
    public float facingDot = 0.2f;

    /// <summary>Weld distance as a fraction of the finest cell size in use.</summary>
    public float weldFraction = 0.02f;

    /// <summary>Vertex indices added by the most recent stamp.</summary>
    public List<int> lastStampVertices = new List<int>();

    /// <summary>Statistics for UI hints and tests.</summary>
    public int lastLevel;
    public float lastCellSize;
    public int overlapRule;
    public int lastStampFaces;
    public int lastStampSeamTris;
    /// <summary>Faces added and points erased over the whole stroke.</summary>
    public int strokeFaces, strokeErased;
    public int lastStampRays;

    // It tallies refusals rather than remembering only the last: a stamp builds
    // many edges and its last failure can be a harmless face-exists.
    public Dictionary<string, int> strokeRefusals = new Dictionary<string, int>();
    public bool strokeHadRefusals;

    /// <summary>Every refusal of the stroke with its count, leaving out the
    /// harmless face-exists answer.</summary>
    public string RefusalSummary()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var kv in strokeRefusals)
        {
            // A face-exists refusal is harmless: the face is already there.
            if (kv.Key == "that face already exists") continue;
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(kv.Key).Append(": ").Append(kv.Value);
        }
        return sb.ToString();
    }

    void Refused()
    {
        // An empty refusal text is tallied as "unknown".
        string why = string.IsNullOrEmpty(builder.LastRefusal) ? "unknown" : builder.LastRefusal;
        int n;
        // A missing key leaves n at 0, so the first refusal counts 1.
        strokeRefusals.TryGetValue(why, out n);
        strokeRefusals[why] = n + 1;
    }

    /// <summary>
    /// These are valid only for one origin and one stroke; ClearCache empties them whenever either
    /// changes.
    /// </summary>
    readonly Dictionary<long, Crossing> edgeCache = new Dictionary<long, Crossing>();
    readonly Dictionary<long, CellPoint> cellCache = new Dictionary<long, CellPoint>();
    readonly HashSet<long> edgesDone = new HashSet<long>();
    Transform cachedRoot;
    float treeRootSize = -1f;

    public void ClearCache()
    {
        edgeCache.Clear();
        cellCache.Clear();
        voteCache.Clear();
        signCache.Clear();
    }

    void EnsureTree(Transform modelRoot)
    {
        if (tree == null)
        {
            tree = GetComponent<RetopoOctree>();
            if (tree == null) tree = gameObject.AddComponent<RetopoOctree>();
        }
        if (eraser == null)
        {
            eraser = GetComponent<RetopoEraser>();
            if (eraser == null) eraser = gameObject.AddComponent<RetopoEraser>();
        }
        eraser.builder = builder;
        // A new model, a changed root size or an emptied mesh starts the tree over,
        // so a later stamp cannot run off the cells an old model left behind.
        if (modelRoot != cachedRoot || !Mathf.Approximately(treeRootSize, rootSize)
            || (builder != null && builder.FaceCount == 0))
        {
            tree.ResetTree();
            tree.rootSize = rootSize;
            treeRootSize = rootSize;
        }
        cachedRoot = modelRoot;
    }

    /// <summary>Call once when a drag begins.</summary>
    public void BeginStroke(Transform modelRoot)
    {
        ClearCache();
        EnsureTree(modelRoot);
        strokeFaces = 0;
        strokeErased = 0;
        strokeHadRefusals = false;
        strokeRefusals.Clear();
    }

    /// <summary>Call after a run of stamps. Vertices left without faces are
    /// pruned when the stroke had refused faces.</summary>
    public void EndStroke()
    {
        if (strokeHadRefusals && builder != null) builder.PruneOrphanVertices();
        strokeHadRefusals = false;
    }

    /// <summary>One stamp: cut the grid at the brush scale, read the model,
    /// build the faces. Returns faces added.</summary>
    public int Stamp(Transform modelRoot, Vector3 center, Vector3 surfaceNormal, float radius, bool quads)
    {
        lastStampFaces = 0;
        lastStampSeamTris = 0;
        lastStampRays = 0;
        lastStampVertices.Clear();
        if (builder == null || modelRoot == null || cellSize <= 1e-6f || radius <= 0f) return 0;
        // A stamp with no stroke open, or on a new model, opens one and resets the stroke
        // counters.
        if (modelRoot != cachedRoot || tree == null) BeginStroke(modelRoot);

        if (!tree.hasOrigin)
        {
            // An irrational phase: round numbers put flat faces exactly on the
            // cell boundaries.
            tree.origin = center + new Vector3(0.3183f, 0.2718f, 0.1414f) * rootSize;
            tree.hasOrigin = true;
            // Every corner has moved with the new origin, so cached crossings and points are
            // stale.
            ClearCache();
        }

        int level = tree.LevelFor(cellSize);
        float cs = tree.Size(level);
        lastLevel = level;
        lastCellSize = cs;

        // Example: cs 0.05 with 24 cells caps the sphere at 1.2; a 0.02 radius is raised to 0.0375
        // below.
        float sphere = Mathf.Min(radius, cs * maxCellsPerRadius);
        // Never smaller than one cell: a small brush still reaches the cell it is over.
        sphere = Mathf.Max(sphere, cs * 0.75f);
        float sphere2 = sphere * sphere;
        Vector3 n0 = surfaceNormal.sqrMagnitude > 1e-10f ? surfaceNormal.normalized : Vector3.up;

        // 1. Cut and balance. Only cells the brush sphere reaches are cut, so the
        //    rest of the grid keeps whatever size is already there.
        tree.BeginChanges();
        var picked = new List<RetopoOctreeNode>();
        // The index box bounding the sphere; each cell is then tested by its centre.
        Vector3Int lo = tree.CellOf(level, center - Vector3.one * sphere);
        Vector3Int hi = tree.CellOf(level, center + Vector3.one * sphere);
        for (int i = lo.x; i <= hi.x; i++)
            for (int j = lo.y; j <= hi.y; j++)
                for (int k = lo.z; k <= hi.z; k++)
                {
                    Vector3 c = tree.Corner(level, i, j, k) + Vector3.one * (cs * 0.5f);
                    if ((c - center).sqrMagnitude > sphere2) continue;
                    if (!CubeCrossed(modelRoot, level, i, j, k, n0)) continue;
                    var node = tree.Paint(level, i, j, k, overlapRule);
                    if (node == null) node = tree.LeafAt(c);
                    if (node != null) picked.Add(node);
                }

        tree.Balance();

        // A welded vertex may only combine points closer than a fraction of the
        // finest cell in use.
        builder.weldDistance = Mathf.Min(builder.weldDistance, tree.Size(tree.finestLevelUsed) * weldFraction);

        // 1b. Vertices of cells the balance removed are erased in the same action.
        if (tree.removed.Count > 0)
        {
            // A removed cell's vertex is found by its stored point; FindNear gives a negative
            // index when nothing is near.
            var doomed = new List<int>();
            for (int i = 0; i < tree.removed.Count; i++)
            {
                var dead = tree.removed[i];
                if (!dead.hasPoint) continue;
                int v = builder.FindNear(dead.point);
                if (v >= 0) doomed.Add(v);
            }
            if (doomed.Count > 0 && eraser.Erase(doomed)) strokeErased += eraser.lastPoints;
        }

        // 2 & 3. Everything that changed, with one ring of neighbours so an edge on
        //     the rim of the stroke is still built.
        var set = new HashSet<RetopoOctreeNode>();
        var scratch = new List<RetopoOctreeNode>();
        for (int i = 0; i < picked.Count; i++)
        {
            var n = picked[i];
            // Balance may have split or merged a picked node, so only nodes still in leaves are
            // used.
            if (!tree.leaves.ContainsKey(n.key)) continue;
            set.Add(n);
            tree.Adjacent(n, scratch);
            for (int j = 0; j < scratch.Count; j++) set.Add(scratch[j]);
        }
        foreach (long key in tree.changed)
        {
            RetopoOctreeNode n;
            if (!tree.leaves.TryGetValue(key, out n)) continue;
            set.Add(n);
            tree.Adjacent(n, scratch);
            for (int j = 0; j < scratch.Count; j++) set.Add(scratch[j]);
        }

        // Neighbouring cells in the set share edges; this keeps each edge to one build per stamp.
        edgesDone.Clear();
        bool refused = false;
        foreach (var n in set)
        {
            if (!n.on) continue;
            // The 12 edges of the cell: for each axis, the four edges parallel to it at offsets p,
            // q on the other two axes. For axis 0 they start at (i,j,k), (i,j+1,k), (i,j,k+1) and
            // (i,j+1,k+1).
            for (int a = 0; a < 3; a++)
            {
                var u = Unit((a + 1) % 3);
                var v = Unit((a + 2) % 3);
                for (int p = 0; p < 2; p++)
                    for (int q = 0; q < 2; q++)
                    {
                        Vector3Int S = new Vector3Int(n.i, n.j, n.k) + u * p + v * q;
                        if (!EmitEdge(modelRoot, n.level, S, a, n0, quads)) refused = true;
                    }
            }
        }

        tree.UpdateCounts();
        // Sticky until EndStroke, so one refused stamp is enough to prune at the end.
        if (refused) strokeHadRefusals = true;
        strokeFaces += lastStampFaces;
        return lastStampFaces;
    }

    /// <summary>Build the face around the grid edge (level,S,axis).</summary>
    bool EmitEdge(Transform root, int level, Vector3Int S, int axis, Vector3 n0, bool quads)
    {
        long ekey = EdgeKey(level, S.x, S.y, S.z, axis);
        // Returning true means no refusal; skipped edges never count as failures.
        if (!edgesDone.Add(ekey)) return true; // already done

        float cs = tree.Size(level);
        int a1 = (axis + 1) % 3;
        int a2 = (axis + 2) % 3;
        // Centre of the grid edge in the grid's own space.
        Vector3 c = tree.Corner(level, S.x, S.y, S.z) + Axis(axis) * (cs * 0.5f);

        // The four cells around the edge, found by sampling a quarter cell off
        // the edge in each quadrant.
        Vector3[] cand = {
            c - Axis(a1)*(cs*0.25f) - Axis(a2)*(cs*0.25f),
            c + Axis(a1)*(cs*0.25f) - Axis(a2)*(cs*0.25f),
            c + Axis(a1)*(cs*0.25f) + Axis(a2)*(cs*0.25f),
            c - Axis(a1)*(cs*0.25f) + Axis(a2)*(cs*0.25f) };
        // The samples go round the edge in order (-,-), (+,-), (+,+), (-,+). The face ring and its
        // winding rely on that order.
        var cells = new RetopoOctreeNode[4];
        for (int i = 0; i < 4; i++)
        {
            cells[i] = tree.LeafAt(cand[i]);
            // Missing or off cells skip the edge quietly rather than refusing it.
            if (cells[i] == null || !cells[i].on) return true;
            // A finer cell than the edge's level is left to that finer edge.
            if (cells[i].level > level) return true;
        }
        if (!Crossed(root, level, S, axis, out var cr)) return true;
        if (Vector3.Dot(cr.normal, n0) < facingDot) return true;

        var distinct = new List<RetopoOctreeNode>(4);
        // A coarser cell can fill two neighbouring quadrants. Dropping repeats leaves three cells,
        // which give a seam triangle. Fewer than three give no face.
        for (int i = 0; i < 4; i++) if (!distinct.Contains(cells[i])) distinct.Add(cells[i]);
        if (distinct.Count < 3) return true;

        // The face's corners: one vertex per distinct cell, at that cell's point.
        int n4 = distinct.Count;
        var verts = new int[n4];
        var pt = new Vector3[n4];
        for (int i = 0; i < n4; i++)
        {
            CellPoint cp = LeafPoint(root, distinct[i]);
            // Vertices already added for earlier cells of this edge stay in the builder.
            if (!cp.valid) return true;
            pt[i] = cp.point;
            verts[i] = builder.AddVertex(cp.point, cp.normal);
            // Stored so that step 1b can find this vertex if a later balance removes the cell.
            distinct[i].hasPoint = true;
            distinct[i].point = cp.point;
            lastStampVertices.Add(verts[i]);
        }
        // Two cells welded onto one vertex would make the face degenerate.
        for (int i = 0; i < n4; i++)
            for (int j = i + 1; j < n4; j++)
                if (verts[i] == verts[j]) return true;
        // Wind the ring to the surface's outward normal at the crossing.
        var nw = Vector3.Cross(pt[1] - pt[0], pt[2] - pt[0]);
        if (n4 == 4) nw += Vector3.Cross(pt[2] - pt[0], pt[3] - pt[0]);
        // Swapping the second and last entries reverses the ring but keeps vertex 0: [0,3,2,1] for
        // a quad, [0,2,1] for a triangle. pt is left unswapped and is not read again.
        if (Vector3.Dot(nw, cr.normal) < 0f) { var t = verts[1]; verts[1] = verts[n4 - 1]; verts[n4 - 1] = t; }
        int added;
        if (n4 == 4) added = builder.AddQuadPatch(verts, quads);
        else { added = builder.AddFace(verts) ? 1 : 0; lastStampSeamTris += added; }
        lastStampFaces += added;
        if (added == 0)
        {
            // A face that already exists is not counted as a failed edge.
            Refused();
            // Only face-exists counts as success; any other refusal marks the stroke for pruning.
            return builder.LastRefusal == "that face already exists";
        }
        return true;
    }

    // ---- the model reading: on-off signs at the cell corners ----

    static long CornerKey(int level, int i, int j, int k) { return EdgeKey(level, i, j, k, 3); }

    readonly Dictionary<long, int> voteCache = new Dictionary<long, int>();
    readonly Dictionary<long, int> signCache = new Dictionary<long, int>();

    /// <summary>How far a crossing's normal must lean along an edge's axis before
    /// it counts in a corner's vote; flatter crossings count for neither side.</summary>
    public float voteDot = 0.15f;

    /// <summary>
    /// Result ranges from -6 to 6. Example: three leaving edges whose normals lean along +axis give
    /// +3.
    /// </summary>
    int Vote(Transform root, int level, Vector3Int p)
    {
        long key = CornerKey(level, p.x, p.y, p.z);
        int cached;
        if (voteCache.TryGetValue(key, out cached)) return cached;
        // A crossing whose normal leans less than voteDot either way adds nothing.
        int vote = 0;
        for (int a = 0; a < 3; a++)
        {
            Vector3 u = Axis(a);
            // The edge leaving this corner counts for its normal's direction, the
            // edge arriving at it from behind counts the other way.
            Crossing c = EdgeCrossing(root, level, p.x, p.y, p.z, a);
            if (c.hit)
            {
                float d = Vector3.Dot(c.normal, u);
                if (d >= voteDot) vote++;
                else if (d <= -voteDot) vote--;
            }
            Vector3Int q = p - Unit(a);
            c = EdgeCrossing(root, level, q.x, q.y, q.z, a);
            if (c.hit)
            {
                float d = Vector3.Dot(c.normal, u);
                if (d >= voteDot) vote--;
                else if (d <= -voteDot) vote++;
            }
        }
        voteCache[key] = vote;
        return vote;
    }

    // A corner's sign is the sign of its vote. An undecided corner takes the
    // vote of the neighbour one step along an axis whose edge has no crossing.
    int Sign(Transform root, int level, Vector3Int p)
    {
        long key = CornerKey(level, p.x, p.y, p.z);
        int cached;
        if (signCache.TryGetValue(key, out cached)) return cached;
        int s = Vote(root, level, p);
        // Sign is clamped to -1, 0 or 1.
        s = s > 0 ? 1 : (s < 0 ? -1 : 0);
        if (s == 0)
        {
            for (int a = 0; a < 3 && s == 0; a++)
            {
                Vector3Int up = p + Unit(a), dn = p - Unit(a);
                // Only a neighbour across an edge with no crossing is on the same side, so only
                // that neighbour's vote is borrowed.
                if (!EdgeCrossing(root, level, p.x, p.y, p.z, a).hit)
                {
                    int v = Vote(root, level, up);
                    if (v != 0) s = v > 0 ? 1 : -1;
                }
                if (s == 0 && !EdgeCrossing(root, level, dn.x, dn.y, dn.z, a).hit)
                {
                    int v = Vote(root, level, dn);
                    if (v != 0) s = v > 0 ? 1 : -1;
                }
            }
        }
        // A corner still at 0 here makes every edge touching it uncut.
        signCache[key] = s;
        return s;
    }

    /// <summary>True where the surface separates the two ends of this edge.</summary>
    bool Crossed(Transform root, int level, Vector3Int s, int axis, out Crossing c)
    {
        c = EdgeCrossing(root, level, s.x, s.y, s.z, axis);
        // With no hit the edge is never crossed. With signs off, any hit is.
        if (!c.hit || !useSigns) return c.hit;
        // s and s + Unit(axis) are the two ends of the edge.
        int a = Sign(root, level, s), b = Sign(root, level, s + Unit(axis));
        // Unresolved ends are neither inside nor outside: cut only what is certain.
        return a != 0 && b != 0 && a != b;
    }

    /// <summary>
    /// True when any of the cell's 12 edges is crossed facing the stroke within facingDot.
    /// </summary>
    bool CubeCrossed(Transform root, int level, int i, int j, int k, Vector3 n0)
    {
        for (int a = 0; a < 3; a++)
        {
            Vector3Int u = Unit((a + 1) % 3), v = Unit((a + 2) % 3);
            for (int p = 0; p < 2; p++)
                for (int q = 0; q < 2; q++)
                {
                    Vector3Int s = new Vector3Int(i, j, k) + u * p + v * q;
                    Crossing c;
                    if (!Crossed(root, level, s, a, out c)) continue;
                    if (Vector3.Dot(c.normal, n0) >= facingDot) return true;
                }
        }
        return false;
    }

    /// <summary>When false, any ray hit on an edge counts as a crossing and the
    /// corner signs are not consulted.</summary>
    public bool useSigns = true;

    // ---- small maths helpers ----

    static Vector3 Axis(int axis)
    {
        return axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
    }

    static Vector3Int Unit(int axis)
    {
        return axis == 0 ? new Vector3Int(1, 0, 0) : axis == 1 ? new Vector3Int(0, 1, 0) : new Vector3Int(0, 0, 1);
    }

    static long EdgeKey(int level, int i, int j, int k, int axis)
    {
        // Packs level into bits 59 and up, i, j and k into 19 bits each (masked, so indices are
        // taken modulo 524288 and negatives wrap), and axis into the low two bits. Cells 524288
        // apart on one axis share a key.
        return ((long)level << 59) | ((long)(i & 0x7FFFFL) << 40) | ((long)(j & 0x7FFFFL) << 21) | ((long)(k & 0x7FFFFL) << 2) | (uint)axis;
    }

    struct Crossing { public bool hit; public Vector3 point, normal; }

    /// <summary>The model under one grid edge, as a local point with an outward
    /// normal. Cached for the stroke.</summary>
    Crossing EdgeCrossing(Transform root, int level, int i, int j, int k, int axis)
    {
        long key = EdgeKey(level, i, j, k, axis);
        Crossing cached;
        if (edgeCache.TryGetValue(key, out cached)) return cached;

        float cs = tree.Size(level);
        Vector3 a = tree.Corner(level, i, j, k);
        Vector3 b = a + Axis(axis) * cs;
        // The grid lives in the model's local space and rays are cast in world space, so the
        // length includes the model's scale.
        Vector3 wa = root.TransformPoint(a), wb = root.TransformPoint(b);
        // Cast from the start of the edge, and from its end back when that misses.
        var d = wb - wa;
        float length = d.magnitude;
        var c = new Crossing();
        // A zero-length edge casts nothing and is cached as a miss.
        if (length > 1e-9f)
        {
            d /= length;
            RaycastHit hit;
            bool got = Cast(new Ray(wa, d), length, out hit);
            // A miss from the start is retried from the far end, so a surface found from only one
            // side still counts.
            if (!got) got = Cast(new Ray(wb, -d), length, out hit);
            if (got)
            {
                c.hit = true;
                c.point = root.InverseTransformPoint(hit.point);
                Vector3 wn = root.InverseTransformDirection(hit.normal);
                // A normal that vanishes after the transform falls back to up.
                c.normal = wn.sqrMagnitude > 1e-12f ? wn.normalized : Vector3.up;
            }
        }
        edgeCache[key] = c;
        return c;
    }

    /// <summary>
    /// The point of one cell: the mean of the crossings of its crossed edges,
    /// with the averaged normal. The mean is then snapped onto the surface by a
    /// ray along the normal, when the hit lies within one and a half cells of it.
    /// A cell with no crossings has no valid point.
    /// </summary>
    struct CellPoint { public bool valid; public Vector3 point, normal; }

    CellPoint LeafPoint(Transform root, RetopoOctreeNode n)
    {
        long key = n.key;
        CellPoint cached;
        if (cellCache.TryGetValue(key, out cached)) return cached;

        var avg = new CellPoint();
        Vector3 sumP = Vector3.zero, sumN = Vector3.zero;
        int hits = 0;
        for (int a = 0; a < 3; a++)
        {
            var u = Unit((a + 1) % 3);
            var v = Unit((a + 2) % 3);
            for (int p = 0; p < 2; p++)
                for (int q = 0; q < 2; q++)
                {
                    var s = new Vector3Int(n.i, n.j, n.k) + u * p + v * q;
                    Crossing c;
                    if (Crossed(root, n.level, s, a, out c))
                    {
                        sumP += c.point; sumN += c.normal; hits++;
                    }
                }
        }
        // Opposing normals that cancel leave the cell without a valid point.
        if (hits > 0 && sumN.sqrMagnitude > 1e-12f)
        {
            var p = sumP / hits;
            var nrm = sumN.normalized;
            float size = tree.Size(n.level);
            // The snap ray runs from one cell along the normal to one cell against it.
            Vector3 from = root.TransformPoint(p + nrm * size);
            Vector3 dir = root.TransformDirection(-nrm).normalized;
            float reach = (root.TransformPoint(p - nrm * size) - from).magnitude;
            RaycastHit hit;
            if (Cast(new Ray(from, dir), reach, out hit))
            {
                Vector3 local = root.InverseTransformPoint(hit.point);
                // 2.25 is 1.5 squared. With cs 0.05, a hit up to 0.075 away is accepted.
                if ((local - p).sqrMagnitude <= size * size * 2.25f) p = local;
            }
            avg.valid = true;
            avg.point = p;
            avg.normal = nrm;
        }
        cellCache[key] = avg;
        return avg;
    }

    bool Cast(Ray ray, float dist, out RaycastHit hit)
    {
        // Counts real casts only; cached crossings cost no ray.
        lastStampRays++;
        int mask = OrientationGizmo.PaintRaycastMask();
        if (paintEngine == null) return Physics.Raycast(ray, out hit, dist, mask);
        return paintEngine.PaintRaycast(ray, dist, mask, out hit);
    }
}
