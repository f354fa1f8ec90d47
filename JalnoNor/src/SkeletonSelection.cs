/*
 * Builds one Part per enabled, readable renderer under the loaded model, holding its visible
 * triangle indices and cached world-space geometry, and keeps a selected flag per triangle. The
 * flags are changed by brush discs (Mark) or by a normal-angle flood (FillFlat) seeded through
 * FindTriangle. Mark, FindTriangle and Restore call EnsureParts first, while FillFlat, Clear and
 * CollectWorld work on whatever parts already exist. Every edit that changes flags adjusts
 * selectedCount, increments revision and raises OnChanged. Snapshot and Restore save and reapply
 * selections as triangle indices matched to parts by list position and renderer name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// The body region selected on the loaded model's surface.
//
// Reads the model's current meshes (enabled renderers only, submeshes hidden by
// SubmeshVisibilityController skipped) into world-space triangle lists, tests brush
// discs against the triangles, and keeps a selected boolean per triangle.
public class SkeletonSelection : MonoBehaviour
{
    /// <summary>
    /// Triangle t uses corners tris[3t], tris[3t+1] and tris[3t+2]. The selected, centroid and
    /// areaNormal arrays are indexed by t, and world is indexed by mesh vertex.
    /// </summary>
    public class Part
    {
        public Renderer renderer;
        public Mesh mesh;                 // mesh the triangles were read from
        public int[] tris;                // triangle corner list of all visible triangle submeshes
        public Vector3[] world;           // per-vertex world positions (current pose)
        public Vector3[] centroid;        // per triangle
        public Vector3[] areaNormal;      // per triangle: cross product, area-weighted
        public bool[] selected;           // per triangle
        public int[] neighbors;           // 3 per triangle, -1 on a boundary edge (lazy)
    }

    public ModelImporter modelImporter;
    // Hidden submeshes are not selectable and stay out of the fill.
    public SubmeshVisibilityController submeshVisibility;

    /// <summary>
    /// A running total adjusted by the changes in Mark and FillFlat and clamped at zero. It is
    /// reset by Clear, Invalidate and EnsureParts and set by Restore, but never recounted from the
    /// flags.
    /// </summary>
    public int selectedCount;
    public int triangleCount;       // skeleton triangles, for status text
    public int partCount;
    /// <summary>
    /// Grows by one on every Changed call, so a stored copy can be compared against it to detect
    /// any edit.
    /// </summary>
    public int revision;
    public string lastProblem = "";

    public event Action OnChanged;

    public List<Part> parts = new List<Part>();
    /// <summary>
    /// Model root the current parts were built from; EnsureParts compares it by object identity to
    /// skip rebuilding.
    /// </summary>
    GameObject builtFor;
    public Transform ModelRoot()
    {
        return modelImporter != null && modelImporter.currentModel != null
            ? modelImporter.currentModel.transform : null;
    }

    /// <summary>
    /// Dropping both parts and builtFor forces the next EnsureParts to rebuild from the renderers,
    /// and listeners are told because every selection is gone.
    /// </summary>
    public void Invalidate()
    {
        parts.Clear();
        builtFor = null;
        selectedCount = 0;
        triangleCount = 0;
        partCount = 0;
        Changed();
    }

    // (Re)resolve the selectable parts from the loaded model. Cheap when the model is
    // the same object as last time.
    public bool EnsureParts()
    {
        Transform root = ModelRoot();
        if (root == null) { lastProblem = "no model"; return false; }
        // Reuse depends only on the same root object and a non-empty list, so if meshes change on
        // the same model the old parts stay until Invalidate is called.
        if (builtFor == root.gameObject && parts.Count > 0) return true;

        parts.Clear();
        selectedCount = 0;
        triangleCount = 0;
        builtFor = root.gameObject;
        // Passing false skips renderers on inactive GameObjects; the enabled check below also
        // skips disabled renderer components.
        foreach (Renderer rend in root.GetComponentsInChildren<Renderer>(false))
        {
            if (rend == null || !rend.enabled) continue;
            if (rend.GetComponent<GhostOverlayMarker>() != null) continue;   // overlay objects
            Mesh mesh = SkinnedMeshSnapshot.MeshFor(rend);
            // Vertices and triangle indices are read on the CPU, so non-readable meshes are left
            // out.
            if (mesh == null || !mesh.isReadable) continue;

            // Only triangle topology participates; hidden submeshes drop out.
            List<int> tris = new List<int>();
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                // Only triangle topology is taken, because every later loop reads indices three at
                // a time.
                if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                if (submeshVisibility != null
                    && submeshVisibility.IsRendererSubmeshHidden(rend.gameObject, s))
                    continue;
                tris.AddRange(mesh.GetTriangles(s));
            }
            // A renderer with not even one visible triangle produces no part.
            if (tris.Count < 3) continue;

            Part part = new Part();
            part.renderer = rend;
            part.mesh = mesh;
            part.tris = tris.ToArray();
            // For example, 36 indices give 12 triangles, so the selected, centroid and areaNormal
            // arrays each have length 12, with all selected flags false.
            int triCount = part.tris.Length / 3;
            part.selected = new bool[triCount];
            part.centroid = new Vector3[triCount];
            part.areaNormal = new Vector3[triCount];
            parts.Add(part);
            triangleCount += triCount;
            // world stays null until this call, so a new part is ready for Mark and FindTriangle
            // as soon as it is added.
            RefreshWorld(part);
        }
        partCount = parts.Count;
        lastProblem = parts.Count == 0 ? "no readable mesh" : "";
        return parts.Count > 0;
    }

    /// <summary>
    /// Mark, FindTriangle and CollectWorld read only cached positions, so this call is needed after
    /// the model moves or animates to bring them up to the current pose.
    /// </summary>
    public void RefreshWorld()
    {
        for (int p = 0; p < parts.Count; p++) RefreshWorld(parts[p]);
    }

    static void RefreshWorld(Part p)
    {
        // The mesh is fetched again, and part.mesh keeps its previous value when MeshFor returns
        // null. world is reallocated only when the vertex count changes. A triangle whose indices
        // fall beyond the vertex array keeps its old centroid and areaNormal, which are zero if
        // they were never set.
        if (p.renderer == null) return;
        Mesh mesh = SkinnedMeshSnapshot.MeshFor(p.renderer);
        if (mesh != null) p.mesh = mesh;
        Vector3[] local = p.mesh.vertices;
        Matrix4x4 l2w = p.renderer.transform.localToWorldMatrix;
        if (p.world == null || p.world.Length != local.Length)
            p.world = new Vector3[local.Length];
        for (int i = 0; i < local.Length; i++) p.world[i] = l2w.MultiplyPoint3x4(local[i]);
        int triCount = p.tris.Length / 3;
        for (int t = 0; t < triCount; t++)
        {
            int a = p.tris[t * 3], b = p.tris[t * 3 + 1], c = p.tris[t * 3 + 2];
            if (a >= local.Length || b >= local.Length || c >= local.Length) continue;
            Vector3 wa = p.world[a], wb = p.world[b], wc = p.world[c];
            p.centroid[t] = (wa + wb + wc) / 3f;
            // The length of this vector equals the triangle's area, and its direction follows the
            // winding. For example, corners (0,0,0), (1,0,0) and (0,1,0) give a cross product of
            // (0,0,1), which becomes (0,0,0.5) for an area of 0.5.
            p.areaNormal[t] = Vector3.Cross(wb - wa, wc - wa) * 0.5f;
        }
    }

    void Changed()
    {
        revision++;
        if (OnChanged != null) OnChanged();
    }

    /// <summary>
    /// Keeps the parts and clears only the flags; listeners are notified even if nothing was
    /// selected.
    /// </summary>
    public void Clear()
    {
        for (int p = 0; p < parts.Count; p++)
            Array.Clear(parts[p].selected, 0, parts[p].selected.Length);
        selectedCount = 0;
        Changed();
    }

    // Brush disc in world space. `add` false erases. maxCamDist rejects triangles whose
    // nearest vertex is farther than that from the camera; frontOnly also rejects
    // triangles whose area normal faces away from the camera.
    public int Mark(Vector3 center, float radius, bool add, Vector3 camPos,
        float maxCamDist, bool frontOnly)
    {
        // A radius of zero or less changes nothing and returns 0.
        if (!EnsureParts() || radius <= 0f) return 0;
        float r2 = radius * radius;
        // A maxCamDist of zero or less, or an infinite one, disables the distance test. Squared
        // values avoid square roots: maxCamDist 2 gives camD2 4.
        float camD2 = maxCamDist > 0f && maxCamDist < float.PositiveInfinity
            ? maxCamDist * maxCamDist : float.PositiveInfinity;
        int changedCount = 0;
        for (int p = 0; p < parts.Count; p++)
        {
            Part part = parts[p];
            if (part.world == null) continue;
            int triCount = part.selected.Length;
            for (int t = 0; t < triCount; t++)
            {
                // Because triangles already in the target state are skipped, changedCount counts
                // only real flips, which keeps the selectedCount adjustment exact.
                if (part.selected[t] == add) continue;   // already in the wanted state
                int a = part.tris[t * 3], b = part.tris[t * 3 + 1], c = part.tris[t * 3 + 2];
                if (a >= part.world.Length || b >= part.world.Length || c >= part.world.Length) continue;
                Vector3 wa = part.world[a], wb = part.world[b], wc = part.world[c];
                // Only the centroid and the three corners are tested against r2. With radius 0.1,
                // r2 is 0.01, so a corner 0.09 away (squared 0.0081) makes the triangle count.
                if ((part.centroid[t] - center).sqrMagnitude > r2
                    && (wa - center).sqrMagnitude > r2
                    && (wb - center).sqrMagnitude > r2
                    && (wc - center).sqrMagnitude > r2)
                    continue;   // centroid and all corners outside the brush
                if (camD2 < float.PositiveInfinity)
                {
                    float d0 = (wa - camPos).sqrMagnitude;
                    float d1 = (wb - camPos).sqrMagnitude;
                    float d2 = (wc - camPos).sqrMagnitude;
                    // The nearest corner decides: the triangle is kept if any corner lies within
                    // maxCamDist.
                    if (Mathf.Min(d0, Mathf.Min(d1, d2)) > camD2) continue;
                }
                // A dot product of zero or less means the normal faces away or sideways, and a
                // zero-area triangle also has a dot of zero, so both are rejected.
                if (frontOnly && Vector3.Dot(part.areaNormal[t], camPos - part.centroid[t]) <= 0f)
                    continue;
                part.selected[t] = add;
                changedCount++;
            }
        }
        if (changedCount > 0)
        {
            // Adding increases the count and erasing decreases it; the clamp keeps the count from
            // going negative.
            selectedCount += add ? changedCount : -changedCount;
            if (selectedCount < 0) selectedCount = 0;
            Changed();
        }
        return changedCount;
    }

    // ---- Normal-angle fill from a seed triangle ------------------------------------

    // Seed lookup for the click: nearest skeleton triangle to a world point.
    public bool FindTriangle(Vector3 point, out int partIndex, out int tri)
    {
        // Scans every triangle of every part and keeps only a strictly smaller distance, so ties
        // go to the earlier one. Facing and camera are ignored. Returns false when no triangle has
        // in-range indices.
        partIndex = -1;
        tri = -1;
        if (!EnsureParts()) return false;
        float best = float.PositiveInfinity;
        for (int p = 0; p < parts.Count; p++)
        {
            Part part = parts[p];
            if (part.world == null) continue;
            int triCount = part.selected.Length;
            for (int t = 0; t < triCount; t++)
            {
                int a = part.tris[t * 3], b = part.tris[t * 3 + 1], c = part.tris[t * 3 + 2];
                if (a >= part.world.Length || b >= part.world.Length || c >= part.world.Length) continue;
                float d = DistanceToTriangle(point, part.world[a], part.world[b], part.world[c]);
                if (d < best) { best = d; partIndex = p; tri = t; }
            }
        }
        return tri >= 0;
    }

    static void EnsureNeighbors(Part p)
    {
        // Adjacency is computed once per part and cached; RefreshWorld does not rebuild it.
        if (p.neighbors != null) return;
        int triCount = p.selected.Length;
        p.neighbors = new int[triCount * 3];
        for (int i = 0; i < p.neighbors.Length; i++) p.neighbors[i] = -1;
        // Adjacency is built once from the mesh's local vertices, welding coincident
        // positions so split seams still connect.
        Vector3[] verts = p.mesh.vertices;
        Bounds b = p.mesh.bounds;
        // The cell size is 1e-5 of the bounds' extent length, with a floor of 1e-6. For an extent
        // length of 1, positions are rounded to a grid of 1e-5, and vertices landing in the same
        // cell share a canonical id.
        float merge = Mathf.Max(1e-6f, b.extents.magnitude * 1e-5f);
        Dictionary<Vector3Int, int> canon = new Dictionary<Vector3Int, int>();
        int[] canonOf = new int[verts.Length];
        for (int v = 0; v < verts.Length; v++)
        {
            Vector3Int key = new Vector3Int(
                Mathf.RoundToInt(verts[v].x / merge),
                Mathf.RoundToInt(verts[v].y / merge),
                Mathf.RoundToInt(verts[v].z / merge));
            int c;
            // Canonical ids are handed out in first-seen order 0, 1, 2 and so on.
            if (!canon.TryGetValue(key, out c)) { c = canon.Count; canon[key] = c; }
            canonOf[v] = c;
        }
        Dictionary<long, int> edges = new Dictionary<long, int>();
        for (int t = 0; t < triCount; t++)
        {
            for (int e = 0; e < 3; e++)
            {
                int va = p.tris[t * 3 + e];
                int vb = p.tris[t * 3 + (e + 1) % 3];
                if (va >= canonOf.Length || vb >= canonOf.Length) continue;
                int ea = canonOf[va], eb = canonOf[vb];
                // An edge whose two ends weld to one vertex has no length and links nothing.
                if (ea == eb) continue;
                // The smaller id goes in the high 32 bits and the larger in the low bits, so both
                // directions of an edge give the same key. For example, ids 3 and 7 give
                // (3<<32)|7.
                long key = ea < eb ? ((long)ea << 32) | (uint)eb : ((long)eb << 32) | (uint)ea;
                int other;
                // The first triangle to store an edge stays in the dictionary, and later ones link
                // to it. Each slot keeps its first neighbour, so an edge shared by three or more
                // faces links only back to the first face.
                if (edges.TryGetValue(key, out other))
                {
                    int ot = other / 3, oe = other % 3;
                    if (p.neighbors[t * 3 + e] < 0) p.neighbors[t * 3 + e] = ot;
                    if (p.neighbors[ot * 3 + oe] < 0) p.neighbors[ot * 3 + oe] = t;
                }
                else edges[key] = t * 3 + e;
            }
        }
    }

    // Flood from the seed: step only onto neighbouring faces whose normal stays within
    // `angleDeg` of the seed face's normal.
    public int FillFlat(int partIndex, int seedTri, float angleDeg, bool add)
    {
        // Each candidate is compared with the seed's normal, not the previous face's, so a gently
        // curving surface stops once the total turn exceeds the angle. The seed itself is always
        // set. seedTri is expected to be a valid index for the part, as FindTriangle returns.
        if (partIndex < 0 || partIndex >= parts.Count) return 0;
        Part p = parts[partIndex];
        EnsureNeighbors(p);
        Vector3 seedNormal = p.areaNormal[seedTri].normalized;
        // The angle is clamped to 0.5–89.5 degrees. For example, 30 degrees gives cosLimit ≈
        // 0.866, so a neighbour passes when its unit normal's dot with the seed normal is at least
        // 0.866.
        float cosLimit = Mathf.Cos(Mathf.Clamp(angleDeg, 0.5f, 89.5f) * Mathf.Deg2Rad);
        bool[] visited = new bool[p.selected.Length];
        Stack<int> stack = new Stack<int>();
        stack.Push(seedTri);
        // Triangles are marked visited when pushed, so each is pushed at most once. A neighbour
        // rejected by the angle test stays visited, which is fine because the test depends only on
        // the seed.
        visited[seedTri] = true;
        int changedCount = 0;
        while (stack.Count > 0)
        {
            int t = stack.Pop();
            if (p.selected[t] != add) { p.selected[t] = add; changedCount++; }
            for (int e = 0; e < 3; e++)
            {
                int next = p.neighbors[t * 3 + e];
                if (next < 0 || visited[next]) continue;
                visited[next] = true;
                Vector3 n = p.areaNormal[next];
                // Zero-area faces have no usable normal and stop the flood.
                if (n.sqrMagnitude < 1e-20f) continue;
                if (Vector3.Dot(n.normalized, seedNormal) < cosLimit) continue; // hard edge
                stack.Push(next);
            }
        }
        if (changedCount > 0)
        {
            selectedCount += add ? changedCount : -changedCount;
            if (selectedCount < 0) selectedCount = 0;
            Changed();
        }
        return changedCount;
    }

    // ---- Session restore ----------------------------------------------------------

    public void Snapshot(SkeletonRecord rec)
    {
        // Writes one entry per part in list order, with an empty name when the renderer is gone.
        // Each entry holds the ascending indices of selected triangles, and rec.selectedCount
        // holds their sum.
        if (rec == null) return;
        rec.partNames.Clear();
        rec.selectedTris.Clear();
        rec.selectedCount = 0;
        for (int p = 0; p < parts.Count; p++)
        {
            Part part = parts[p];
            List<int> tris = new List<int>();
            for (int t = 0; t < part.selected.Length; t++) if (part.selected[t]) tris.Add(t);
            rec.partNames.Add(part.renderer != null ? part.renderer.name : "");
            rec.selectedTris.Add(tris.ToArray());
            rec.selectedCount += tris.Count;
        }
    }

    public int Restore(SkeletonRecord rec)
    {
        // Every flag is cleared first, so a part whose renderer is gone or whose name differs from
        // the record at the same position ends up unselected.
        if (rec == null || !EnsureParts()) return 0;
        for (int p = 0; p < parts.Count; p++) Array.Clear(parts[p].selected, 0, parts[p].selected.Length);
        int restored = 0;
        for (int p = 0; p < parts.Count && p < rec.selectedTris.Count; p++)
        {
            Part part = parts[p];
            string wantName = p < rec.partNames.Count ? rec.partNames[p] : "";
            if (part.renderer == null || part.renderer.name != wantName) continue;
            int[] sel = rec.selectedTris[p];
            for (int i = 0; i < sel.Length; i++)
            {
                int t = sel[i];
                // Indices outside the part's triangle range are skipped; a duplicate index in the
                // record is counted twice toward restored.
                if (t < 0 || t >= part.selected.Length) continue;
                part.selected[t] = true;
                restored++;
            }
        }
        selectedCount = restored;
        // Positions are refreshed so CollectWorld and the brush work on the current pose right
        // after the restore.
        RefreshWorld();
        Changed();
        return restored;
    }

    public List<Vector3> CollectWorld()
    {
        // Returns three world corners per selected triangle, in part and triangle order, taken
        // from the cache of the last RefreshWorld.
        List<Vector3> list = new List<Vector3>();
        for (int p = 0; p < parts.Count; p++)
        {
            Part part = parts[p];
            if (part.world == null) continue;
            int triCount = part.selected.Length;
            for (int t = 0; t < triCount; t++)
            {
                if (!part.selected[t]) continue;
                int a = part.tris[t * 3], b = part.tris[t * 3 + 1], c = part.tris[t * 3 + 2];
                if (a >= part.world.Length || b >= part.world.Length || c >= part.world.Length) continue;
                list.Add(part.world[a]);
                list.Add(part.world[b]);
                list.Add(part.world[c]);
            }
        }
        return list;
    }

    static float DistanceToTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        // Projects p onto the triangle's plane. If the projection lies inside, the result is the
        // perpendicular distance; otherwise it is the nearest corner's distance, not the nearest
        // edge point's. For example, p (0.2,0.2,1) over (0,0,0), (1,0,0), (0,1,0) has n (0,0,1)
        // and d 1, and the projection is inside, so the result is 1.
        Vector3 n = Vector3.Cross(b - a, c - a);
        float len = n.magnitude;
        // A zero-area triangle falls back to the distance from its first corner.
        if (len < 1e-12f) return (p - a).magnitude;
        n /= len;
        float d = Vector3.Dot(p - a, n);
        Vector3 q = p - n * d;
        bool inside =
            Vector3.Dot(Vector3.Cross(b - a, q - a), n) >= 0f &&
            Vector3.Dot(Vector3.Cross(c - b, q - b), n) >= 0f &&
            Vector3.Dot(Vector3.Cross(a - c, q - c), n) >= 0f;
        if (inside) return Mathf.Abs(d);
        return Mathf.Min((p - a).magnitude, Mathf.Min((p - b).magnitude, (p - c).magnitude));
    }
}
