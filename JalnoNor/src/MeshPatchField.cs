/*
 * Collects circular paint and erase dabs on a plane, grouped into undoable strokes, and turns them
 * into mesh geometry. Build rasterises dab coverage onto a node grid, enlarging the cell until the
 * grid fits maxNodes. It gives nodes heights from the surface samples, optionally masks them with
 * the support rims and cuts out enclosed tunnel pockets, then contours the coverage at 0.5 into a
 * sheet. It emits that sheet double-sided, or as a shell with walls. When rims are given, Build
 * also keeps a grid snapshot (the last* fields) that TunnelAt and TunnelPreview read, so those
 * reflect only the most recent such Build.
 */
using System.Collections.Generic;
using UnityEngine;

// The overlay patch. A stroke is a set of dabs on the local plane; the patch
// is built as a membrane over a grid spanning the painted area.
//
// Each node near the painted area gets a height: taken from the surface
// samples where they reach, otherwise filled in from its neighbours by
// relaxation, then smoothed. Build renders the fitted surface as a single
// sheet or as a thin shell.
public class MeshPatchField : MonoBehaviour
{
    /// <summary>
    /// Cell size the last Build actually used; larger than cell when the grid had to be coarsened
    /// to fit maxNodes.
    /// </summary>
    public float cellUsed;
    public int nodesW;
    public int nodesH;
    public int activeNodes;
    public int dataNodes;
    public int quadsBuilt;
    public int trisBuilt;
    public int wallQuads;
    public float buildMs;
    public int maskedNodes;
    public int leftNodes;
    public int tunnelPockets;
    public int emptyPockets;
    public int openPockets;
    public int tunnelNodes;
    /// <summary>
    /// Snapshot of the last Build that had rims: grid size, origin in cell units, cell, grown
    /// tunnel mask and a copy of the fitted heights. Build resets lastCut to null at its start, so
    /// a Build without rims leaves TunnelAt and TunnelPreview with nothing.
    /// </summary>
    public int lastW;
    public int lastH;
    public int lastI0;
    public int lastJ0;
    public float lastCell;
    public bool[] lastCut;
    public float[] lastHgt;

    public bool HasPaint {
        get {
            for (int a = 0; a < dabs.Count; a++) {
                // A positive w marks a paint dab, so a list holding only erase dabs counts as
                // having no paint.
                if (dabs[a].w > 0.0f) {
                    return true;
                }
            }
            return false;
        }
    }

    public void Begin(float cellSize) {
        // The floor keeps the later divisions by the cell away from zero.
        cell = Mathf.Max(0.000001f, cellSize);
        dabs.Clear();
        strokeStarts.Clear();
    }
    public void Clear() {
        dabs.Clear();
        strokeStarts.Clear();
    }
    public void BeginStroke() {
        // Records where the stroke begins in dabs; dabs added before the first BeginStroke belong
        // to no stroke and survive every RemoveLastStroke.
        strokeStarts.Add(dabs.Count);
    }
    
    public void AddDab(float x, float y, float r, bool erase) {
        // Packed as (x, y, radius, +1 paint / -1 erase); Build, CoverageAt and PaintBounds all
        // read this layout.
        dabs.Add(new Vector4(x, y, r, erase ? -1f : 1f));
    }
    // Undoes the last stroke (everything added since its BeginStroke).
    public bool RemoveLastStroke() {
        if (strokeStarts.Count == 0) {
            return false;
        }
        int start = strokeStarts[strokeStarts.Count - 1];
        strokeStarts.RemoveAt(strokeStarts.Count - 1);
        // The guard covers a stroke that received no dabs, where start equals dabs.Count.
        if (start < dabs.Count) {
            dabs.RemoveRange(start, dabs.Count - start);
        }
        return true;
    }
    // Builds the membrane. samples may be null: the patch then stays flat on
    // the plane. fit = false skips the surface fit as well.
    public bool Build(MeshDrawPlane plane, MeshPatchSurfaceSamples samples, bool fit,
        float fitReach, float layerBand, float thickness, MeshDrawShape into) {
        // Passing null rims and welds skips masking and tunnel detection entirely.
        return Build(plane, samples, fit, fitReach, layerBand, thickness, null, null, into);
    }
    // rims: the scanned field of the support, used to mask the patch; null
    // keeps the whole painted area.
    public bool Build(MeshDrawPlane plane, MeshPatchSurfaceSamples samples, bool fit,
        float fitReach, float layerBand, float thickness, MeshPatchRims rims,
        List<MeshPatchRimLoop> welded, MeshDrawShape into) {
        float buildT0 = Time.realtimeSinceStartup;
        // Counters are reset first so they describe this call even when it returns early.
        into.Clear();
        quadsBuilt = 0;
        trisBuilt = 0;
        wallQuads = 0;
        activeNodes = 0;
        dataNodes = 0;
        maskedNodes = 0;
        leftNodes = 0;
        tunnelPockets = 0;
        tunnelNodes = 0;
        lastCut = null;
        emptyPockets = 0;
        openPockets = 0;
        if (plane == null || !HasPaint) {
            return false;
        }
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;
        // Bounds come from paint dabs only; erase dabs can only lower coverage and never widen the
        // area.
        for (int dab = 0; dab < dabs.Count; dab++) {
            Vector4 d = dabs[dab];
            if (d.w <= 0.0f) {
                continue;
            }
            minX = Mathf.Min(minX, d.x - d.z);
            minY = Mathf.Min(minY, d.y - d.z);
            maxX = Mathf.Max(maxX, d.x + d.z);
            maxY = Mathf.Max(maxY, d.y + d.z);
        }
        float c = cell;
        // Grows the cell by 1.4 until the grid fits maxNodes. Example: a 10 by 10 area at cell
        // 0.01 needs 1005 squared nodes, at 0.014 it needs 720 squared (518400), and at 0.0196 it
        // needs 516 squared (266256), which fits. If no checked size fits, c leaves the loop
        // multiplied twelve times without a last check.
        for (int grow = 0; grow < 12; grow++) {
            int w = Mathf.CeilToInt((maxX - minX) / c) + 5;
            int h = Mathf.CeilToInt((maxY - minY) / c) + 5;
            if ((long)w * h <= maxNodes) {
                break;
            }
            c *= 1.4f;
        }
        cellUsed = c;
        // The origin sits two cells below the painted minimum and the size adds two cells on the
        // far side. Node (i, j) lies at ((i + i0) * c, (j + j0) * c), and the margin leaves room
        // for the soft rim and the one-node dilation below.
        int i0 = Mathf.FloorToInt(minX / c) - 2;
        int j0 = Mathf.FloorToInt(minY / c) - 2;
        int W = Mathf.CeilToInt(maxX / c) + 2 - i0 + 1;
        int H = Mathf.CeilToInt(maxY / c) + 2 - j0 + 1;
        nodesW = W;
        nodesH = H;
        float[] raw = new float[W * H];
        for (int di = 0; di < dabs.Count; di++) {
            Vector4 d = dabs[di];
            // Beyond radius plus one cell the coverage formula is already 0, so only this box is
            // touched.
            float reach = d.z + c;
            int fi = Mathf.Max(0, Mathf.FloorToInt((d.x - reach) / c) - i0);
            int la = Mathf.Min(W - 1, Mathf.CeilToInt((d.x + reach) / c) - i0);
            int lj = Mathf.Max(0, Mathf.FloorToInt((d.y - reach) / c) - j0);
            int lb = Mathf.Min(H - 1, Mathf.CeilToInt((d.y + reach) / c) - j0);
            for (int j = lj; j <= lb; j++) {
                for (int i = fi; i <= la; i++) {
                    float nx = (i + i0) * c;
                    float ny = (j + j0) * c;
                    float dist = Mathf.Sqrt((nx - d.x) * (nx - d.x) + (ny - d.y) * (ny - d.y));
                    // 0..1 with a one-cell soft span, centred on the brush rim
                    float cov = Mathf.Clamp01(0.5f + (d.z - dist) / (2.0f * c));
                    int k = j * W + i;
                    // Paint takes the maximum and erase the minimum of 1 - cov, in list order. An
                    // erase lowers what earlier paint gave, and a later paint dab can raise the
                    // node again.
                    if (d.w > 0.0f) {
                        if (cov > raw[k]) {
                            raw[k] = cov;
                        }
                    } else {
                        float e = 1.0f - cov;
                        if (e < raw[k]) {
                            raw[k] = e;
                        }
                    }
                }
            }
        }
        bool[] inside = new bool[W * H];
        bool[] nodes = new bool[W * H];
        for (int k = 0; k < W * H; k++) {
            // 0.5 is the brush rim, the same level the contour crossings below interpolate to.
            inside[k] = raw[k] >= 0.5f;
        }
        // Active nodes are the inside nodes dilated by one 4-neighbour, so both ends of every edge
        // that crosses the rim carry a height.
        for (int j = 0; j < H; j++) {
            for (int i = 0; i < W; i++) {
                int k = j * W + i;
                if (!inside[k]) {
                    continue;
                }
                nodes[k] = true;
                if (i > 0) {
                    nodes[k - 1] = true;
                }
                if (i + 1 < W) {
                    nodes[k + 1] = true;
                }
                if (j > 0) {
                    nodes[k - W] = true;
                }
                if (j + 1 < H) {
                    nodes[k + W] = true;
                }
            }
        }
        float[] est = new float[W * H];
        bool[] data = new bool[W * H];
        if (fit && samples != null && samples.sampleCount > 0) {
            double sum = 0.0;
            int n = 0;
            for (int k = 0; k < W * H; k++) {
                if (!nodes[k]) {
                    continue;
                }
                activeNodes++;
                float height;
                // Queries samples at the node's plane position; the last argument is fitReach
                // scaled by dataShare but never under two cells. Nodes where HeightAt fails keep
                // data false.
                if (!samples.HeightAt((k % W + i0) * c, (k / W + j0) * c, fitReach, layerBand,
                        Mathf.Max(2.0f * c, fitReach * dataShare), out height)) {
                    continue;
                }
                est[k] = height;
                data[k] = true;
                dataNodes++;
                sum += height;
                n++;
            }
            // Nodes without data start at the mean of the found heights, or at 0 when none were
            // found.
            float mean = n > 0 ? (float)(sum / n) : 0.0f;
            for (int k = 0; k < W * H; k++) {
                if (nodes[k] && !data[k]) {
                    est[k] = mean;
                }
            }
            // Runs only when some nodes have data and some lack it. Data nodes stay fixed while
            // each gap node takes the average of its active 4-neighbours. Updates are made in
            // place, so later nodes in a pass already see this pass's values.
            if (n > 0 && n < activeNodes) {
                for (int pass = 0; pass < solveIterations; pass++) {
                    for (int j = 0; j < H; j++) {
                        for (int i = 0; i < W; i++) {
                            int k = j * W + i;
                            if (!nodes[k] || data[k]) {
                                continue;
                            }
                            float sum2 = 0.0f;
                            int count = 0;
                            if (i > 0 && nodes[k - 1]) {
                                sum2 += est[k - 1];
                                count++;
                            }
                            if (i + 1 < W && nodes[k + 1]) {
                                sum2 += est[k + 1];
                                count++;
                            }
                            if (j > 0 && nodes[k - W]) {
                                sum2 += est[k - W];
                                count++;
                            }
                            if (j + 1 < H && nodes[k + W]) {
                                sum2 += est[k + W];
                                count++;
                            }
                            if (count > 0) {
                                est[k] = sum2 / count;
                            }
                        }
                    }
                }
            }
            // Smoothing moves every active node, data nodes included, toward its neighbour average
            // by relaxAmount. Example: a node at 0 whose neighbours average 1 becomes 0.5 with
            // relaxAmount 0.5.
            float[] smooth = new float[W * H];
            for (int pass = 0; pass < relaxPasses; pass++) {
                for (int j = 0; j < H; j++) {
                    for (int i = 0; i < W; i++) {
                        int k = j * W + i;
                        // Copying first keeps inactive nodes' values in the buffer that becomes
                        // est after the swap.
                        smooth[k] = est[k];
                        if (!nodes[k]) {
                            continue;
                        }
                        float s = 0.0f;
                        int cnt = 0;
                        if (i > 0 && nodes[k - 1]) {
                            s += est[k - 1];
                            cnt++;
                        }
                        if (i + 1 < W && nodes[k + 1]) {
                            s += est[k + 1];
                            cnt++;
                        }
                        if (j > 0 && nodes[k - W]) {
                            s += est[k - W];
                            cnt++;
                        }
                        if (j + 1 < H && nodes[k + W]) {
                            s += est[k + W];
                            cnt++;
                        }
                        if (cnt > 0) {
                            smooth[k] = Mathf.Lerp(est[k], s / cnt, relaxAmount);
                        }
                    }
                }
                // Swapping leaves est holding the newest pass for the next pass and for everything
                // after the fit.
                float[] swap = est;
                est = smooth;
                smooth = swap;
            }
        }
        if (rims != null) {
            bool[] welds = new bool[W * H];
            bool[] want = new bool[W * H];
            for (int k = 0; k < W * H; k++) {
                // Only inside nodes can be wanted; a node in any welded loop becomes a weld, which
                // is excluded here and blocks the later growth.
                if (!inside[k]) {
                    continue;
                }
                float px = (k % W + i0) * c;
                float py = (k / W + j0) * c;
                if (welded != null) {
                    for (int wl = 0; wl < welded.Count; wl++) {
                        if (welded[wl].Contains(px, py)) {
                            welds[k] = true;
                            break;
                        }
                    }
                }
                if (!welds[k] && !rims.OverScanAt(px, py, est[k], layerBand)) {
                    want[k] = true;
                }
            }
            // Back-of-support tunnels: enclosed pockets of the wanted
            // area, found with a flood fill that may not cross or leave the
            // area; a pocket is tunnel only when at least minTunnelNodes big.
            bool[] cut = new bool[W * H];
            tunnelPockets = 0;
            if (findTunnels) {
                int[] vis = new int[W * H];
                List<int> stack = new List<int>();
                List<int> comp = new List<int>();
                // Each component of wanted nodes is flood filled over 4-neighbours. It is open
                // when it reaches the grid edge or a node outside the painted area. Inside nodes
                // that are not wanted stop the fill without opening it.
                for (int k = 0; k < W * H; k++) {
                    if (!want[k] || vis[k] != 0) {
                        continue;
                    }
                    comp.Clear();
                    stack.Clear();
                    stack.Add(k);
                    vis[k] = 1;
                    bool openB = false;
                    while (stack.Count > 0) {
                        int id = stack[stack.Count - 1];
                        stack.RemoveAt(stack.Count - 1);
                        comp.Add(id);
                        int ci = id % W;
                        int cj = id / W;
                        for (int nb = 0; nb < 4; nb++) {
                            int qi = ci + (nb == 0 ? -1 : nb == 1 ? 1 : 0);
                            int qj = cj + (nb == 2 ? -1 : nb == 3 ? 1 : 0);
                            if (qi < 0 || qj < 0 || qi >= W || qj >= H) {
                                openB = true;
                                continue;
                            }
                            int qk = qj * W + qi;
                            if (!inside[qk]) {
                                openB = true;
                                continue;
                            }
                            if (!want[qk] || vis[qk] != 0) {
                                continue;
                            }
                            vis[qk] = 1;
                            stack.Add(qk);
                        }
                    }
                    emptyPockets++;
                    if (openB) {
                        openPockets++;
                        continue;
                    }
                    // A closed pocket of at least minTunnelNodes becomes tunnel. Its nodes leave
                    // want and turn into welds, so the overlap growth below cannot refill them.
                    if (comp.Count >= minTunnelNodes) {
                        tunnelPockets++;
                        for (int c2 = 0; c2 < comp.Count; c2++) {
                            cut[comp[c2]] = true;
                            welds[comp[c2]] = true;
                            want[comp[c2]] = false;
                        }
                    }
                }
            }
            // A margin of tunnel membrane around each pocket, kept inside
            // the painted area.
            bool[] shown = Grow(cut, inside, new bool[W * H], W, H, Mathf.Max(0, tunnelGrow));
            lastW = W;
            lastH = H;
            lastI0 = i0;
            lastJ0 = j0;
            lastCell = c;
            // The stored mask is the grown margin, while tunnelNodes below counts only the pocket
            // nodes themselves.
            lastCut = shown;
            lastHgt = (float[])est.Clone();
            tunnelNodes = 0;
            for (int i = 0; i < W * H; i++) {
                if (cut[i]) {
                    tunnelNodes++;
                }
            }
            // Erode the wanted area by one node, then grow it back past the
            // rim by the overlap band.
            bool[] core = new bool[W * H];
            // Border rows and columns never count as core, and a wanted node with any unwanted
            // 4-neighbour drops out; single-node slivers vanish here.
            for (int j = 1; j + 1 < H; j++) {
                for (int i = 1; i + 1 < W; i++) {
                    int k = j * W + i;
                    core[k] = want[k] && want[k - 1] && want[k + 1] && want[k - W] && want[k + W];
                }
            }
            // With overlapCells 2 this grows three steps. After the one-node erosion, the kept
            // area reaches two nodes past the wanted edge, within the painted area and never into
            // welds.
            want = Grow(core, inside, welds, W, H, 1 + Mathf.Max(0, overlapCells));
            for (int k = 0; k < W * H; k++) {
                if (!inside[k]) {
                    continue;
                }
                if (want[k]) {
                    leftNodes++;
                } else {
                    // Dropped nodes leave the painted area, and raw is pulled to at most 0 so the
                    // crossing interpolation treats them as outside.
                    inside[k] = false;
                    raw[k] = Mathf.Min(raw[k], 0.0f);
                    maskedNodes++;
                }
            }
        }
        MeshDrawShape surf = new MeshDrawShape();
        // vert maps node ids and xing maps node-pair edge keys to vertex indices, so neighbouring
        // cells share vertices.
        Dictionary<int, int> vert = new Dictionary<int, int>();
        Dictionary<long, int> xing = new Dictionary<long, int>();
        Vector3 up = plane.normal;
        int[] corner = new int[4];
        List<int> ring = new List<int>(8);
        // Capped below 0.5 so the clamp range [clamp, 1 - clamp] stays non-empty.
        float clamp = Mathf.Clamp(crossClamp, 0.0f, 0.45f);
        for (int j = 0; j + 1 < H; j++) {
            for (int i = 0; i + 1 < W; i++) {
                int c00 = j * W + i;
                int c10 = c00 + 1;
                int c11 = c00 + W + 1;
                int c01 = c00 + W;
                corner[0] = c00;
                corner[1] = c10;
                corner[2] = c11;
                corner[3] = c01;
                int inCount = 0;
                for (int k = 0; k < 4; k++) {
                    if (inside[corner[k]]) {
                        inCount++;
                    }
                }
                if (inCount == 0) {
                    continue;
                }
                ring.Clear();
                // Walks the corners in cell order, adding each inside corner and a crossing on
                // each edge whose ends differ. One inside corner gives a three-entry ring and a
                // diagonal pair gives six.
                for (int k = 0; k < 4; k++) {
                    int a = corner[k];
                    int a2 = corner[(k + 1) % 4];
                    if (inside[a]) {
                        ring.Add(NodeVert(a, W, i0, j0, c, est, plane, up, vert, surf));
                    }
                    if (inside[a] == inside[a2]) {
                        continue;
                    }
                    // Edge key: smaller node id in the high 32 bits, larger in the low, so both
                    // cells sharing the edge find the same entry.
                    long ek = a < a2 ? ((long)a << 32) | (uint)a2 : ((long)a2 << 32) | (uint)a;
                    int v;
                    if (!xing.TryGetValue(ek, out v)) {
                        float dIn = raw[a];
                        float dOut = raw[a2];
                        // Fraction from a toward a2 where raw reaches 0.5. Example: raw 0.9 at a
                        // and 0.3 at a2 give 0.4 / 0.6, about 0.67; equal values fall back to the
                        // midpoint.
                        float f = Mathf.Abs(dOut - dIn) > 1e-06f ? (0.5f - dIn) / (dOut - dIn) : 0.5f;
                        // With crossClamp 0.1 the crossing stays at least a tenth of a cell from
                        // either node.
                        f = Mathf.Clamp(f, clamp, 1.0f - clamp);
                        float axA = (a % W + i0) * c;
                        float ayA = (a / W + j0) * c;
                        float axB = (a2 % W + i0) * c;
                        float ayB = (a2 / W + j0) * c;
                        float hsc = Mathf.Lerp(est[a], est[a2], f);
                        v = surf.Add(plane.FromPlane(Mathf.Lerp(axA, axB, f), Mathf.Lerp(ayA, ayB, f), hsc), up);
                        xing[ek] = v;
                    }
                    ring.Add(v);
                }
                // A fully inside cell becomes one quad; partial cells are fanned from the first
                // ring entry.
                if (inCount == 4) {
                    surf.Quad(ring[0], ring[1], ring[2], ring[3]);
                    quadsBuilt++;
                } else if (ring.Count >= 3) {
                    for (int k = 1; k + 1 < ring.Count; k++) {
                        surf.Tri(ring[0], ring[k], ring[k + 1]);
                        trisBuilt++;
                    }
                }
            }
        }
        if (surf.Empty) {
            buildMs = (Time.realtimeSinceStartup - buildT0) * 1000.0f;
            return false;
        }
        // surf is oriented and its normals recomputed before the copies below read nrm; the up
        // vectors given at creation are only initial values.
        surf.Orient();
        surf.RecomputeNormals();
        if (thickness <= 0.0f) {
            // Single sheet with its counter-normals: never winding-dependent.
            into.Append(surf);
            MeshDrawShape back = new MeshDrawShape();
            back.Append(surf);
            // The back copy shares positions and flips normals, then is oriented on its own.
            for (int i = 0; i < back.nrm.Count; i++) {
                back.nrm[i] = -back.nrm[i];
            }
            back.Orient();
            into.Append(back);
        }
        else {
            // Top and bottom are offset half the thickness each way along the vertex normals; the
            // bottom's normals are flipped before orienting.
            float half = thickness * 0.5f;
            MeshDrawShape top = new MeshDrawShape();
            top.Append(surf);
            for (int i = 0; i < top.pos.Count; i++) {
                top.pos[i] += top.nrm[i] * half;
            }
            MeshDrawShape bottom = new MeshDrawShape();
            bottom.Append(surf);
            for (int i = 0; i < bottom.pos.Count; i++) {
                bottom.pos[i] -= bottom.nrm[i] * half;
                bottom.nrm[i] = -bottom.nrm[i];
            }
            bottom.Orient();
            into.Append(top);
            into.Append(bottom);
            // Walls receives the unoffset sheet and applies the same half offsets itself, so its
            // edges meet the top and bottom copies.
            Walls(surf, half, into);
        }
        into.Orient();
        buildMs = (Time.realtimeSinceStartup - buildT0) * 1000.0f;
        return !into.Empty;
    }
    /// <summary>
    /// Each step adds nodes that are inside, not welds and 4-adjacent to the previous step's mask.
    /// Reading outMask while writing nextMask grows exactly one ring per step. Kept nodes are never
    /// removed, and zero steps returns a plain copy.
    /// </summary>
    static bool[] Grow(bool[] keep, bool[] inside, bool[] welds, int W, int H, int steps) {
        bool[] outMask = (bool[])keep.Clone();
        for (int s = 0; s < steps; s++) {
            bool[] nextMask = (bool[])outMask.Clone();
            for (int j = 0; j < H; j++) {
                for (int i = 0; i < W; i++) {
                    int k = j * W + i;
                    if (outMask[k] || !inside[k] || welds[k]) {
                        continue;
                    }
                    if (i > 0 && outMask[k - 1] || i + 1 < W && outMask[k + 1]
                        || j > 0 && outMask[k - W] || j + 1 < H && outMask[k + W]) {
                        nextMask[k] = true;
                    }
                }
            }
            outMask = nextMask;
        }
        return outMask;
    }
    public bool TunnelAt(float x, float y, out float h) {
        h = 0.0f;
        if (lastCut == null || lastCell <= 0.0f) {
            return false;
        }
        // Rounds the point to the nearest snapshot node; false outside the snapshot grid.
        int i = Mathf.RoundToInt(x / lastCell) - lastI0;
        int j = Mathf.RoundToInt(y / lastCell) - lastJ0;
        if (i < 0 || j < 0 || i >= lastW || j >= lastH) {
            return false;
        }
        int k = j * lastW + i;
        // h is the fitted height at that node even when it is not tunnel.
        h = lastHgt[k];
        return lastCut[k];
    }
    // What the finished patch will look like inside a tunnel: a quad over
    // every cell whose four corners lie in the tunnel margin.
    public int TunnelPreview(MeshDrawPlane plane, MeshDrawShape into) {
        into.Clear();
        if (lastCut == null || plane == null) {
            return 0;
        }
        int W = lastW;
        int H = lastH;
        Dictionary<int, int> vert = new Dictionary<int, int>();
        int quads = 0;
        for (int j = 0; j + 1 < H; j++) {
            for (int i = 0; i + 1 < W; i++) {
                int k = j * W + i;
                int k2 = k + 1;
                int k3 = k + W + 1;
                int k4 = k + W;
                // Only cells with all four corners in the grown tunnel margin are drawn, at the
                // stored heights.
                if (!lastCut[k] || !lastCut[k2] || !lastCut[k3] || !lastCut[k4]) {
                    continue;
                }
                into.Quad(PV(k, plane, vert, into), PV(k2, plane, vert, into),
                    PV(k3, plane, vert, into), PV(k4, plane, vert, into));
                quads++;
            }
        }
        return quads;
    }
    int PV(int id, MeshDrawPlane plane, Dictionary<int, int> vi, MeshDrawShape s) {
        int v;
        if (vi.TryGetValue(id, out v)) {
            return v;
        }
        // Like NodeVert but on the snapshot, using the plane passed to TunnelPreview and its
        // normal for every vertex.
        v = s.Add(plane.FromPlane((id % lastW + lastI0) * lastCell,
            (id / lastW + lastJ0) * lastCell, lastHgt[id]), plane.normal);
        vi[id] = v;
        return v;
    }
    // Bounds of the painted dabs on the plane.
    public bool PaintBounds(out Vector2 lo, out Vector2 hi) {
        // When no paint dab exists, false is returned and lo and hi keep these sentinel values.
        lo = new Vector2(float.MaxValue, float.MaxValue);
        hi = new Vector2(float.MinValue, float.MinValue);
        bool any = false;
        for (int dab = 0; dab < dabs.Count; dab++) {
            Vector4 d = dabs[dab];
            if (d.w <= 0.0f) {
                continue;
            }
            lo = Vector2.Min(lo, new Vector2(d.x - d.z, d.y - d.z));
            hi = Vector2.Max(hi, new Vector2(d.x + d.z, d.y + d.z));
            any = true;
        }
        return any;
    }
    // Combined coverage at a plane point: paint dabs raise it, erase dabs
    // lower it.
    public float CoverageAt(float x, float y) {
        // Same formula and dab order as Build's raster, but with the requested cell rather than
        // cellUsed. The soft span can differ from Build's when the grid was coarsened; with no
        // paint dabs the result is 0.
        float c = cell;
        float best = 0.0f;
        for (int dab = 0; dab < dabs.Count; dab++) {
            Vector4 d = dabs[dab];
            float dist = Mathf.Sqrt((x - d.x) * (x - d.x) + (y - d.y) * (y - d.y));
            float cov = Mathf.Clamp01(0.5f + (d.z - dist) / (2.0f * c));
            if (d.w > 0.0f) {
                if (cov > best) {
                    best = cov;
                }
            }
            else {
                float e = 1.0f - cov;
                if (e < best) {
                    best = e;
                }
            }
        }
        return best;
    }
    static int NodeVert(int id, int W, int i0, int j0, float c, float[] hgt,
        MeshDrawPlane plane, Vector3 up, Dictionary<int, int> map, MeshDrawShape s) {
        int v;
        if (map.TryGetValue(id, out v)) {
            return v;
        }
        // Each node gets one vertex per build; the up normal is replaced when surf recomputes
        // normals.
        v = s.Add(plane.FromPlane((id % W + i0) * c, (id / W + j0) * c, hgt[id]), up);
        map[id] = v;
        return v;
    }
    // Thickness walls: every boundary edge (owned by one surface face) gets a quad.
    void Walls(MeshDrawShape top, float half, MeshDrawShape into) {
        // count tallies how many faces use each undirected edge. An edge used once is a boundary,
        // and center then holds its only face's centroid.
        Dictionary<long, int> count = new Dictionary<long, int>();
        Dictionary<long, Vector3> center = new Dictionary<long, Vector3>();
        // outward side of an edge: away from the owning face's centroid,
        // within the face's plane
        List<int> cand = new List<int>(4);
        for (int q = 0; q < top.quads.Count / 4; q++) {
            cand.Clear();
            for (int k = 0; k < 4; k++) {
                cand.Add(top.quads[q * 4 + k]);
            }
            Vector3 cen = Vector3.zero;
            for (int i = 0; i < cand.Count; i++) {
                cen += top.pos[cand[i]];
            }
            cen /= cand.Count;
            for (int i = 0; i < cand.Count; i++) {
                int ca = cand[i];
                int cb = cand[(i + 1) % cand.Count];
                long k = ca < cb ? ((long)ca << 32) | (uint)cb : ((long)cb << 32) | (uint)ca;
                int c;
                count.TryGetValue(k, out c);
                count[k] = c + 1;
                center[k] = cen;
            }
        }
        for (int q = 0; q < top.tris.Count / 3; q++) {
            cand.Clear();
            for (int k = 0; k < 3; k++) {
                cand.Add(top.tris[q * 3 + k]);
            }
            Vector3 cen = (top.pos[cand[0]] + top.pos[cand[1]] + top.pos[cand[2]]) / 3.0f;
            for (int i = 0; i < cand.Count; i++) {
                int ca = cand[i];
                int cb = cand[(i + 1) % cand.Count];
                long k = ca < cb ? ((long)ca << 32) | (uint)cb : ((long)cb << 32) | (uint)ca;
                int c;
                count.TryGetValue(k, out c);
                count[k] = c + 1;
                center[k] = cen;
            }
        }
        List<long> bnd = new List<long>();
        Dictionary<int, Vector3> wall = new Dictionary<int, Vector3>();
        foreach (KeyValuePair<long, int> kv in count) {
            if (kv.Value != 1) {
                continue;
            }
            int v0 = (int)(kv.Key >> 32);
            int v1 = (int)(kv.Key & 0xFFFFFFFFL);
            Vector3 p0 = top.pos[v0];
            Vector3 p1 = top.pos[v1];
            Vector3 e = p1 - p0;
            Vector3 toCen = (p0 + p1) * 0.5f - center[kv.Key];
            // The midpoint-minus-centroid vector has its edge and normal components removed,
            // leaving the in-surface direction pointing outward across the edge.
            toCen -= e * (Vector3.Dot(toCen, e) / Mathf.Max(1e-20f, e.sqrMagnitude));
            Vector3 face = (top.nrm[v0] + top.nrm[v1]).normalized;
            toCen -= face * Vector3.Dot(toCen, face);
            Vector3 side = MeshWinding.Unit(toCen);
            if (side == Vector3.zero) {
                continue;
            }
            // A boundary vertex sums the outward directions of its boundary edges, which gives the
            // shared normal of its wall vertices. When they cancel, the surface normal is used
            // instead.
            bnd.Add(kv.Key);
            Vector3 w;
            wall.TryGetValue(v0, out w);
            wall[v0] = w + side;
            wall.TryGetValue(v1, out w);
            wall[v1] = w + side;
        }
        Dictionary<int, int> wt = new Dictionary<int, int>();
        Dictionary<int, int> wb = new Dictionary<int, int>();
        foreach (KeyValuePair<int, Vector3> sv in wall) {
            Vector3 u = MeshWinding.Unit(sv.Value);
            if (u == Vector3.zero) {
                u = top.nrm[sv.Key];
            }
            // Wall vertices are separate from the top and bottom vertices, so walls keep their own
            // sideways normals.
            wt[sv.Key] = into.Add(top.pos[sv.Key] + top.nrm[sv.Key] * half, u);
            wb[sv.Key] = into.Add(top.pos[sv.Key] - top.nrm[sv.Key] * half, u);
        }
        for (int i = 0; i < bnd.Count; i++) {
            int v0 = (int)(bnd[i] >> 32);
            int v1 = (int)(bnd[i] & 0xFFFFFFFFL);
            // One quad per boundary edge spans top to bottom; the final Orient in Build settles
            // its facing.
            into.Quad(wt[v0], wt[v1], wb[v1], wb[v0]);
            wallQuads++;
        }
    }
    /// <summary>
    /// Cap on grid nodes; the cell grows until the estimated node count fits.
    /// </summary>
    public int maxNodes = 360000;
    /// <summary>
    /// Relaxation passes that fill nodes without sample data.
    /// </summary>
    public int solveIterations = 160;
    /// <summary>
    /// Smoothing passes over all active nodes and the blend toward the neighbour average in each.
    /// </summary>
    public int relaxPasses = 2;
    public float relaxAmount = 0.5f;
    /// <summary>
    /// Closest a rim crossing may sit to a node, as a fraction of the cell; clamped to at most 0.45
    /// at use.
    /// </summary>
    public float crossClamp = 0.1f;
    /// <summary>
    /// Share of fitReach passed as the last HeightAt argument, floored at two cells.
    /// </summary>
    public float dataShare = 0.5f;
    /// <summary>
    /// Nodes the kept area extends past the wanted edge after masking.
    /// </summary>
    public int overlapCells = 2;
    /// <summary>
    /// Tunnel search switch, margin growth in nodes, and smallest closed pocket that counts as a
    /// tunnel.
    /// </summary>
    public bool findTunnels = true;
    public int tunnelGrow = 2;
    public int minTunnelNodes = 4;
    /// <summary>
    /// Requested grid spacing; Begin sets it, Build may coarsen it into cellUsed.
    /// </summary>
    public float cell = 0.01f;
    public List<Vector4> dabs = new List<Vector4>();
    /// <summary>
    /// Index into dabs where each stroke begins, in stroke order.
    /// </summary>
    public List<int> strokeStarts = new List<int>();
}
