/*
 * Keeps a snow mesh on a grid-shaped height field in step with that field, rebuilding whenever the
 * field's version changes. Rebuild copies the depth grid, smooths it, and thins it towards rim
 * break points. It then triangulates each grid quad and finds open edges by counting how many
 * triangles use each edge. Next it hangs a skirt from those open edges, moves steep facets into a
 * side submesh, and can add a leaf submesh. SnowRim supplies validity, breaks and links and must
 * pass Ensure first; SnowOutline.Solve must run before vertices are placed, because V and
 * SkirtBottom read its pi/pj/ph arrays.
 */
using System.Collections.Generic;
using UnityEngine;
public class SnowMeshBuilder : MonoBehaviour {
    public SnowField   field;
    public SnowLook    look;
    public SnowRim     rim;
    public SnowOutline outline;
    public LeafScatter scatter;
    public bool showSnow = true;
    /// <summary>
    /// Number of 3x3 smoothing passes over the depth copy; 0 keeps the field's depth as it is.
    /// </summary>
    public int packPasses = 2;
    /// <summary>
    /// Reach of the edge rounding in cells, counted as grid steps from a break point; values below
    /// 1 are treated as 1.
    /// </summary>
    public int roundCells = 3;
    /// <summary>
    /// Height added above surface plus depth, as a fraction of cell size; with a cell of 0.5 the
    /// lift is 0.03.
    /// </summary>
    public float liftFraction = 0.06f;
    public float skirtCells = 0.6f;
    public bool snapRim = true;
    public bool buildSkirt = true;
    public float tileCells = 48f;
    /// <summary>
    /// Threshold on |facet normal · up|: top facets below it move to the side submesh.
    /// </summary>
    public float sideFacing = 0.5f;
    public float sideTileFraction = 0.08f;
    public GameObject snowObject;
    public Mesh mesh;
    public int vertexCount, triangleCount, openEdges, sideTriangleCount, leafTriangleCount, looseLeafCount;
    public int snappedVerts, halfCells;
    public int buildMs, rebuilds;
    /// <summary>
    /// -1 means nothing has been built; LateUpdate rebuilds whenever this differs from
    /// field.version.
    /// </summary>
    public int builtVersion = -1;
    /// <summary>
    /// packedDepth is the depth after smoothing only; shownDepth is the final depth the vertices
    /// use, after rounding and leaf lumps.
    /// </summary>
    public float[] packedDepth, shownDepth;
    void LateUpdate() {
        if (field == null) return;
        if (field.root == null || field.depth == null) {
            if (snowObject != null) DestroySnowObject();
            builtVersion = -1;
            return;
        }
        // A snow object left under a different root is destroyed, so the next Rebuild's
        // EnsureObject creates one under the current root.
        if (snowObject != null && snowObject.transform.parent != field.root) DestroySnowObject();
        if (field.version != builtVersion) Rebuild();
        // The object is shown only when enabled and the last build produced triangles.
        bool want = showSnow && triangleCount > 0;
        if (snowObject != null && snowObject.activeSelf != want) snowObject.SetActive(want);
    }
    public bool HasGeometry() { return snowObject != null && snowObject.activeSelf && mesh != null && triangleCount > 0; }
    public void SetShow(bool on) {
        showSnow = on;
        if (snowObject != null) snowObject.SetActive(on && triangleCount > 0);
    }

    /// <summary>
    /// Finds the outline component on this GameObject, or adds one, the first time it is needed.
    /// </summary>
    SnowOutline Outline() {
        if (outline == null) {
            outline = GetComponent<SnowOutline>();
            if (outline == null) outline = gameObject.AddComponent<SnowOutline>();
        }
        return outline;
    }
    LeafScatter Scatter() {
        if (scatter == null) {
            scatter = GetComponent<LeafScatter>();
            if (scatter == null) scatter = gameObject.AddComponent<LeafScatter>();
        }
        // Gives the scatter the leaf look only if it has none yet.
        if (scatter.look == null && look != null) scatter.look = look.Leaves();
        return scatter;
    }
    public bool LeavesOn() { return look != null && look.IsLeaves(); }
    //The top skin's pitch in cells = the leaf's world size over the cell size, so the dusting has the same scale as what it grows into.
    public float TopTileCells() { return LeavesOn() && field != null && field.cell > 0f ? Mathf.Max(1f, look.Leaves().TileFraction() * field.modelSize / field.cell) : Mathf.Max(1f, tileCells); }
    public float SideTileFraction() { return LeavesOn() ? look.Leaves().TileFraction() : sideTileFraction; }

    SnowRim Rim() {
        if (rim == null) {
            rim = GetComponent<SnowRim>();
            if (rim == null) rim = gameObject.AddComponent<SnowRim>();
        }
        if (rim.field == null) rim.field = field;
        return rim;
    }
    /// <summary>
    /// The version is recorded first, so an empty or failed build is not retried every frame; it
    /// waits for the next version change.
    /// </summary>
    public void Rebuild() {
        builtVersion = field != null ? field.version : -1;
        if (field == null || field.root == null || field.depth == null || !field.HasSnow()) {
            if (mesh != null) mesh.Clear();
            vertexCount = 0; triangleCount = 0; leafTriangleCount = 0; looseLeafCount = 0;
            packedDepth = null; shownDepth = null;
            if (snowObject != null) snowObject.SetActive(false);
            return;
        }
        SnowRim r = Rim();
        // If the rim cannot be prepared, the previous mesh stays as it is.
        if (!r.Ensure()) return;
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        EnsureObject();
        int nx = field.nx, ny = field.ny, total = nx * ny;
        bool[] valid = r.valid;
        byte[] breaks = r.breaks;
        float cell = field.cell;
        // Works on a copy so smoothing never changes field.depth.
        float[] eff = (float[])field.depth.Clone();
        float[] tmp = new float[total];

        // Each pass weights the centre by 2 and each linked neighbour by 1: a centre of 1.0 with
        // three linked neighbours of 0 becomes 2/5 = 0.4. Invalid cells become 0, and the two
        // buffers swap after each pass.
        for (int pass = 0; pass < packPasses; pass++) {
            for (int j = 0; j < ny; j++) {
                for (int i = 0; i < nx; i++) {
                    int k = j * nx + i;
                    if (!valid[k]) { tmp[k] = 0f; continue; }
                    float sum = eff[k] * 2f, w = 2f;
                    for (int dj = -1; dj <= 1; dj++) {
                        for (int di = -1; di <= 1; di++) {
                            if (di == 0 && dj == 0) continue;
                            int x = i + di, y = j + dj;
                            if (x < 0 || y < 0 || x >= nx || y >= ny) continue;
                            int kk = y * nx + x;
                            if (!r.Joined(k, kk)) continue;
                            sum += eff[kk];
                            w += 1f;
                        }
                    }
                    tmp[k] = sum / w;
                }
            }
            float[] sw2 = eff; eff = tmp; tmp = sw2;
        }
        packedDepth = (float[])eff.Clone();
        int rc = Mathf.Max(1, roundCells);
        // Breadth-first walk from valid break points over 4-neighbour links gives each point its
        // step count to the nearest break. Points farther than roundCells keep int.MaxValue.
        int[] dist = new int[total];
        Queue<int> queue = new Queue<int>();
        for (int k = 0; k < total; k++) {
            dist[k] = int.MaxValue;
            if (valid[k] && breaks[k] != 0) { dist[k] = 0; queue.Enqueue(k); }
        }
        while (queue.Count > 0) {
            int k = queue.Dequeue(), dk = dist[k];
            // Points at the limit are not expanded, so the walk never goes past roundCells.
            if (dk >= rc) continue;
            int i = k % nx, j = k / nx;
            if (i > 0)      Relax(r, k, k - 1,  dk, dist, queue);
            if (i < nx - 1) Relax(r, k, k + 1,  dk, dist, queue);
            if (j > 0)      Relax(r, k, k - nx, dk, dist, queue);
            if (j < ny - 1) Relax(r, k, k + nx, dk, dist, queue);
        }
        // Depth is scaled by sqrt(f(2-f)), a quarter-circle profile. With rc=3, a break point gets
        // 0, one step gives about 0.745, and two steps give about 0.943.
        for (int k = 0; k < total; k++) {
            if (!valid[k]) { eff[k] = 0f; continue; }
            if (dist[k] >= rc) continue;
            float f = (float)dist[k] / rc;
            eff[k] *= Mathf.Sqrt(f * (2f - f));
        }
        bool leaves = LeavesOn();
        if (leaves) Scatter().ApplyLumps(field, valid, eff);
        shownDepth = eff;
        // A triangle is kept only if one of its corners is deeper than 2% of a cell.
        float epsDepth = cell * 0.02f;
        List<int> tris = new List<int>();
        halfCells = 0;
        // For each quad, a is (i,j), b is to the right, c is above and d is diagonal. Both
        // diagonal splits are tested and the split keeping more triangles wins; on a tie the b–c
        // split is used. halfCells counts quads that keep only one triangle.
        for (int j = 0; j < ny - 1; j++) {
            for (int i = 0; i < nx - 1; i++) {
                int a = j * nx + i, b = a + 1, c = a + nx, d = c + 1;
                int nv = (valid[a] ? 1 : 0) + (valid[b] ? 1 : 0) + (valid[c] ? 1 : 0) + (valid[d] ? 1 : 0);
                if (nv < 3) continue;
                bool t1 = TriOk(r, eff, epsDepth, a, c, b);
                bool t2 = TriOk(r, eff, epsDepth, b, c, d);
                bool u1 = TriOk(r, eff, epsDepth, a, c, d);
                bool u2 = TriOk(r, eff, epsDepth, a, d, b);
                int nA = (t1 ? 1 : 0) + (t2 ? 1 : 0);
                int nB = (u1 ? 1 : 0) + (u2 ? 1 : 0);
                if (nB > nA) {
                    if (u1) { tris.Add(a); tris.Add(c); tris.Add(d); }
                    if (u2) { tris.Add(a); tris.Add(d); tris.Add(b); }
                    if (nB == 1) halfCells++;
                } else {
                    if (t1) { tris.Add(a); tris.Add(c); tris.Add(b); }
                    if (t2) { tris.Add(b); tris.Add(c); tris.Add(d); }
                    if (nA == 1) halfCells++;
                }
            }
        }
        // Each grid point owns four edge slots. An edge used by exactly one triangle lies on the
        // boundary, and thirdOf then holds that triangle's opposite corner.
        int[] useCount = new int[total * 4];
        int[] thirdOf  = new int[total * 4];
        for (int t = 0; t < tris.Count; t += 3) {
            CountEdge(tris[t],     tris[t + 1], tris[t + 2], nx, useCount, thirdOf);
            CountEdge(tris[t + 1], tris[t + 2], tris[t],     nx, useCount, thirdOf);
            CountEdge(tris[t + 2], tris[t],     tris[t + 1], nx, useCount, thirdOf);
        }
        // open marks boundary points, whose vertices V places at the outline's solved positions.
        bool[] open = new bool[total];
        openEdges = 0;
        List<int> skA = new List<int>(), skB = new List<int>(), skApex = new List<int>();
        for (int s = 0; s < useCount.Length; s++) {
            if (useCount[s] != 1) continue;
            int a, b;
            SlotEnds(s, nx, out a, out b);
            open[a] = true; open[b] = true;
            skA.Add(a); skB.Add(b); skApex.Add(thirdOf[s]);
            openEdges++;
        }
        // Receives the open edges with their apexes; it must run before the vertex loop reads
        // outline.pi/pj/ph.
        Outline().Solve(field, r, tris, skA, skB, skApex, snapRim);
        float lift = cell * liftFraction;
        float tileC = TopTileCells();
        // vid maps a grid point to its single shared top vertex, so triangles reuse vertices.
        int[] vid = new int[total];
        for (int k = 0; k < total; k++) vid[k] = -1;
        List<Vector3> verts = new List<Vector3>();
        List<Vector2> uv2 = new List<Vector2>();
        List<int> topTris = new List<int>(tris.Count + openEdges * 6);
        bool flip = false;
        {
            Vector3 nn = Vector3.Cross(field.axisV, field.axisU);
            flip = Vector3.Dot(nn, field.axisUp) < 0f;   //keep the snow's winding matching its normals whatever the grid's axes do
        }
        snappedVerts = 0;
        for (int t = 0; t < tris.Count; t += 3) {
            int a = V(r, tris[t],     eff, lift, tileC, open, vid, verts, uv2);
            int b = V(r, tris[t + 1], eff, lift, tileC, open, vid, verts, uv2);
            int c = V(r, tris[t + 2], eff, lift, tileC, open, vid, verts, uv2);
            if (!flip) { topTris.Add(a); topTris.Add(b); topTris.Add(c); }
            else       { topTris.Add(a); topTris.Add(c); topTris.Add(b); }
        }
        int topTriCount = topTris.Count;
        // Each open edge gets duplicated top vertices and dropped bottom vertices, joined into two
        // triangles. The winding is chosen so the face points away from the apex, measured on the
        // level plane.
        if (buildSkirt && openEdges > 0) {   //hang the height-field's jagged edge down
            float dip = cell * skirtCells;
            int[] skTop = new int[total], skBot = new int[total];
            for (int k = 0; k < total; k++) { skTop[k] = -1; skBot[k] = -1; }
            for (int s = 0; s < useCount.Length; s++) {
                if (useCount[s] != 1) continue;
                int a, b;
                SlotEnds(s, nx, out a, out b);
                int at = SkirtTop(a, vid, skTop, verts, uv2), bt = SkirtTop(b, vid, skTop, verts, uv2);
                int ab = SkirtBottom(a, dip, tileC, skBot, verts, uv2), bb = SkirtBottom(b, dip, tileC, skBot, verts, uv2);
                Vector3 mid  = (verts[at] + verts[bt]) * 0.5f;
                Vector3 apex = verts[vid[thirdOf[s]]];
                Vector3 outward = mid - apex; outward -= field.axisUp * Vector3.Dot(outward, field.axisUp);
                if (Vector3.Dot(Vector3.Cross(verts[bt] - verts[at], verts[bb] - verts[at]), outward) >= 0f) {
                    topTris.Add(at); topTris.Add(bt); topTris.Add(bb);
                    topTris.Add(at); topTris.Add(bb); topTris.Add(ab);
                } else {
                    topTris.Add(at); topTris.Add(bb); topTris.Add(bt);
                    topTris.Add(at); topTris.Add(ab); topTris.Add(bb);
                }
            }
        }

        // Normals sum unnormalised cross products, so bigger faces weigh more. A zero sum falls
        // back to up, and skirt vertices take only skirt faces because they are separate copies.
        Vector3 up = field.axisUp;
        Vector3[] acc = new Vector3[verts.Count];
        for (int t = 0; t < topTris.Count; t += 3) {
            Vector3 fn = Vector3.Cross(verts[topTris[t + 1]] - verts[topTris[t]], verts[topTris[t + 2]] - verts[topTris[t]]);
            acc[topTris[t]] += fn; acc[topTris[t + 1]] += fn; acc[topTris[t + 2]] += fn;
        }
        List<Vector3> norms = new List<Vector3>(verts.Count + openEdges * 4);
        for (int i = 0; i < acc.Length; i++) norms.Add(acc[i].sqrMagnitude > 1e-20f ? acc[i].normalized : up);
        // World length of one side-texture repeat, kept above zero so the division is defined.
        float sideUV = Mathf.Max(1e-6f, field.modelSize * SideTileFraction());
        List<int> keptTris = new List<int>(topTris.Count), sideTris = new List<int>();
        Dictionary<long, int> sideV = new Dictionary<long, int>();
        // Top triangles that are flat enough, or degenerate, stay in submesh 0. Steeper top
        // triangles and every skirt triangle (t >= topTriCount) go to the side submesh with planar
        // UVs.
        for (int t = 0; t < topTris.Count; t += 3) {
            Vector3 fn = Vector3.Cross(verts[topTris[t + 1]] - verts[topTris[t]], verts[topTris[t + 2]] - verts[topTris[t]]);
            float flen = fn.magnitude;
            if (t < topTriCount && (flen <= 1e-20f || Mathf.Abs(Vector3.Dot(fn / flen, up)) >= sideFacing)) {
                keptTris.Add(topTris[t]); keptTris.Add(topTris[t + 1]); keptTris.Add(topTris[t + 2]);
                continue;
            }
            Vector3 dn = flen > 1e-20f ? fn / flen : field.axisU;
            dn = dn - up * Vector3.Dot(dn, up);                         //level the facet so its planes project cleanly
            // A facet facing mostly along U is mapped on the V–up plane (plane 0); otherwise it is
            // mapped on the U–up plane.
            int plane = Mathf.Abs(Vector3.Dot(dn, field.axisU)) >= Mathf.Abs(Vector3.Dot(dn, field.axisV)) ? 0 : 1;
            Vector3 e1 = plane == 0 ? field.axisV : field.axisU;
            for (int e = 0; e < 3; e++) {
                int src = topTris[t + e];
                // Copies are keyed by vertex and plane, so side facets on the same plane share a
                // vertex, while the top vertex keeps its own UV.
                long key = src * 2L + plane;
                int dst;
                if (!sideV.TryGetValue(key, out dst)) {
                    dst = verts.Count;
                    verts.Add(verts[src]); norms.Add(norms[src]);
                    Vector3 p = verts[src];
                    Vector2 sc = new Vector2(Vector3.Dot(p, e1) / sideUV, Vector3.Dot(p, up) / sideUV);
                    if (look != null) sc = look.WarpSideUV(sc, Vector3.Dot(p, field.axisU) / sideUV, Vector3.Dot(p, field.axisV) / sideUV);
                    uv2.Add(sc);
                    sideV[key] = dst;
                }
                sideTris.Add(dst);
            }
        }
        List<int> leafSub = null;
        if (leaves) {
            leafSub = new List<int>();
            LeafScatter sc = Scatter();
            sc.BuildLeaves(field, r, eff, valid, lift, verts, norms, uv2, leafSub);
            looseLeafCount = sc.lastLeaves;
        } else looseLeafCount = 0;
        mesh.Clear();
        // 32-bit indices are used above 65000 vertices, since 16-bit indices stop at 65535.
        mesh.indexFormat = verts.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.SetVertices(verts);
        mesh.SetNormals(norms);
        mesh.SetUVs(0, uv2);
        // Submesh order (top, side, leaves) must match the material order in ApplyMaterials.
        mesh.subMeshCount = leafSub != null ? 3 : 2;
        mesh.SetTriangles(keptTris, 0, true);
        mesh.SetTriangles(sideTris, 1, true);
        if (leafSub != null) mesh.SetTriangles(leafSub, 2, true);
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        vertexCount = verts.Count;
        leafTriangleCount  = leafSub != null ? leafSub.Count / 3 : 0;
        triangleCount      = (keptTris.Count + sideTris.Count) / 3 + leafTriangleCount;
        sideTriangleCount  = sideTris.Count / 3;
        ApplyMaterials();
        if (snowObject != null) snowObject.SetActive(showSnow && triangleCount > 0);
        buildMs = (int)sw.ElapsedMilliseconds;
        rebuilds++;
    }
    /// <summary>
    /// Needs all three edges linked by the rim and at least one corner deeper than eps.
    /// </summary>
    static bool TriOk(SnowRim r, float[] d, float eps, int a, int b, int c) {
        if (!r.Joined(a, b) || !r.Joined(b, c) || !r.Joined(a, c)) return false;
        return Mathf.Max(d[a], Mathf.Max(d[b], d[c])) > eps;
    }
    /// <summary>
    /// Sets a neighbour's step count to dk+1 when linked and shorter, then queues it.
    /// </summary>
    static void Relax(SnowRim r, int k, int kk, int dk, int[] dist, Queue<int> q) {
        if (!r.Joined(k, kk)) return;
        if (dist[kk] <= dk + 1) return;
        dist[kk] = dk + 1;
        q.Enqueue(kk);
    }
    /// <summary>
    /// With nx=10, points 12–13 give 48, 12–22 give 49, 12–23 give 50, and 13–22 give 51, all
    /// stored under point 12.
    /// </summary>
    static int Slot(int k0, int k1, int nx) {   //the four cell edges, in the order SlotEnds decodes them
        int a = Mathf.Min(k0, k1);
        int d = Mathf.Max(k0, k1) - a;
        if (d == 1) return a * 4;
        if (d == nx) return a * 4 + 1;
        if (d == nx + 1) return a * 4 + 2;
        return (a - 1) * 4 + 3;
    }
    /// <summary>
    /// Inverts Slot: slot 3 of point a is the anti-diagonal from a+1 to a+nx.
    /// </summary>
    static void SlotEnds(int s, int nx, out int k0, out int k1) {
        int a = s / 4, side = s % 4;
        if (side == 0) { k0 = a;     k1 = a + 1;      return; }
        if (side == 1) { k0 = a;     k1 = a + nx;     return; }
        if (side == 2) { k0 = a;     k1 = a + nx + 1; return; }
        k0 = a + 1; k1 = a + nx;
    }
    /// <summary>
    /// A later triangle overwrites thirdOf, which is only read for slots used once.
    /// </summary>
    static void CountEdge(int k0, int k1, int kThird, int nx, int[] useCount, int[] third) {
        int s = Slot(k0, k1, nx);
        useCount[s]++;
        third[s] = kThird;
    }
    /// <summary>
    /// Creates a grid point's top vertex once. Open points take the outline's solved position and
    /// base height when its arrays match the grid size, and snappedVerts counts only break points
    /// among them. UVs are grid coordinates divided by the tile pitch.
    /// </summary>
    int V(SnowRim r, int k, float[] d, float lift, float tc, bool[] open, int[] vid, List<Vector3> verts, List<Vector2> uvs) {
        if (vid[k] >= 0) return vid[k];
        vid[k] = verts.Count;
        int i = k % field.nx, j = k / field.nx;
        float cx = i, cy = j;
        float baseH = field.surfH[k];
        if (open[k] && outline != null && outline.pi != null && outline.pi.Length == field.nx * field.ny) {
            cx = outline.pi[k]; cy = outline.pj[k];
            baseH = outline.ph[k];
            if (r.breaks[k] != 0) snappedVerts++;
        }
        verts.Add(field.PointAtF(cx, cy, baseH + d[k] + lift));
        uvs.Add(new Vector2(cx / tc, cy / tc));
        return vid[k];
    }
    /// <summary>
    /// Duplicates a top vertex and its UV, so the skirt gets its own normals.
    /// </summary>
    static int SkirtTop(int k, int[] vid, int[] skTop, List<Vector3> verts, List<Vector2> uvs) {
        if (skTop[k] >= 0) return skTop[k];
        skTop[k] = verts.Count;
        verts.Add(verts[vid[k]]);
        uvs.Add(uvs[vid[k]]);
        return skTop[k];
    }
    /// <summary>
    /// Non-break points hang tuck below their outline position; break points, or a missing outline,
    /// hang below the grid point. The 0.25 offset in v gives the skirt a slight texture shift.
    /// </summary>
    int SkirtBottom(int k, float tuck, float tc, int[] skBot, List<Vector3> verts, List<Vector2> uvs) {
        if (skBot[k] >= 0) return skBot[k];
        skBot[k] = verts.Count;
        int i = k % field.nx, j = k / field.nx;
        if (rim != null && rim.breaks[k] == 0 && outline != null && outline.pi != null && outline.pi.Length == field.nx * field.ny)
            verts.Add(field.PointAtF(outline.pi[k], outline.pj[k], outline.ph[k] - tuck));
        else verts.Add(field.PointAt(i, j, -tuck));
        uvs.Add(new Vector2(i / tc, (j + 0.25f) / tc));
        return skBot[k];
    }
    /// <summary>
    /// The mesh is created once and kept across object recreations; MarkDynamic suits its frequent
    /// rebuilds.
    /// </summary>
    void EnsureObject() {
        if (snowObject != null) return;
        snowObject = new GameObject("Snow");
        snowObject.transform.SetParent(field.root, false);
        snowObject.transform.localPosition = Vector3.zero;
        snowObject.transform.localRotation = Quaternion.identity;
        snowObject.transform.localScale = Vector3.one;
        snowObject.AddComponent<SnowMeshTag>();
        snowObject.AddComponent<PaintSurfaceExclude>();
        if (mesh == null) {
            mesh = new Mesh();
            mesh.name = "Snow";
            mesh.MarkDynamic();
        }
        snowObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = snowObject.AddComponent<MeshRenderer>();
        mr.sharedMaterial = look != null ? look.GetMaterial() : null;   //stand-in until ApplyMaterials gives this its built-in look
        ApplyMaterials();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        mr.receiveShadows = true;
    }
    /// <summary>
    /// Material arrays are reassigned only when they differ from the wanted top/side(/leaf) set.
    /// </summary>
    void ApplyMaterials() {
        if (snowObject == null || look == null) return;
        MeshRenderer mr = snowObject.GetComponent<MeshRenderer>();
        if (mr == null) return;
        Material[] s = mr.sharedMaterials;
        Material top = look.GetMaterial(), side = look.GetSideMaterial();
        Material leaf = LeavesOn() ? look.GetLooseLeafMaterial() : null;
        if (leaf != null) {
            if (s != null && s.Length == 3 && s[0] == top && s[1] == side && s[2] == leaf) return;
            mr.sharedMaterials = new Material[] { top, side, leaf };
        } else {
            if (s != null && s.Length == 2 && s[0] == top && s[1] == side) return;
            mr.sharedMaterials = new Material[] { top, side };
        }
    }
    public bool HasLeafGeometry() { return HasGeometry() && leafTriangleCount > 0 && mesh != null && mesh.subMeshCount > 2; }
    public bool HasSideGeometry() { return HasGeometry() && sideTriangleCount > 0; }
    /// <summary>
    /// Leaves the mesh in place for reuse; only OnDestroy frees it.
    /// </summary>
    public void DestroySnowObject() {
        if (snowObject != null) Destroy(snowObject);
        snowObject = null;
        vertexCount = 0; triangleCount = 0;
    }
    void OnDestroy() {
        DestroySnowObject();
        if (mesh != null) Destroy(mesh);
    }
}
/// <summary>
/// Empty marker component added to the snow object.
/// </summary>
public class SnowMeshTag : MonoBehaviour {}
