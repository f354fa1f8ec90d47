using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// For every column of the parcel grid this casts straight down and records every face it meets, not just the first. Each step
/// casts twice from the same start: once with back faces enabled (the nearest face of either side) and once without (the
/// nearest front face). When both land together the face is FRONT and may become a candidate surface; otherwise the first hit
/// was a BACK face. FRONT candidates are then joined across neighbouring columns into sheets and the sheets are packed into
/// up to maxLayers layers.
/// </summary>
public class SandstormColumnScan : MonoBehaviour
{
    public int maxHits = 12;
    public int maxLayers = 4;
    [Range(0f, 2f)] public float minAirCells = 0.75f;
    [Range(0.5f, 8f)] public float joinCells = 2.5f;
    [Range(0f, 1f)] public float layerPenalty = 0.25f;
    public float stepCells = 0.03f;
    public const float OpenSky = 1e9f;

    public int nx, rows;

    /// <summary>Hit faces per column, top first.</summary>
    public byte[] hitCount;
    /// <summary>Their heights above the grid origin, nx*rows*maxHits floats, top first.</summary>
    public float[] hitH;
    /// <summary>FRONT (a surface seen from above) or BACK (the underside of a solid).</summary>
    public bool[] hitFront;
    /// <summary>Candidate front faces per column, top first, with their normal's up component and the air above each (OpenSky for the top one).</summary>
    public byte[] candCount;
    public float[] candH;
    public float[] candN;
    public float[] candRoom;
    /// <summary>Layer index, or -1 if the column needs more layers than there are.</summary>
    public int[] candLayer;

    public int layersUsed;
    public int casts, backHits, candidates, sheets, dropped;
    public int scanMs;

    int[] parent;

    /// <summary>
    /// Heights are measured along up from origin. Columns are cast from top down to bottom; only colliders below root count.
    /// </summary>
    public void Scan(SandstormField f, Transform root, Vector3 origin, Vector3 u, Vector3 v, Vector3 up, float c0,
        int nxIn, int rowsIn, float top, float bottom)
    {
        var sw = Stopwatch.StartNew();
        nx = nxIn; rows = rowsIn;
        int cols = nx * rows;
        // Every per-column array uses a stride of H, so column col owns slots col*H to col*H+H-1;
        // H is at least 2 even when maxHits is lower.
        int H = Mathf.Max(2, maxHits);
        // Counts are bytes, so each column holds at most 255 entries whatever maxHits says.
        hitCount = new byte[cols];
        hitH = new float[cols * H];
        hitFront = new bool[cols * H];
        candCount = new byte[cols];
        candH = new float[cols * H];
        candN = new float[cols * H];
        candRoom = new float[cols * H];
        candLayer = new int[cols * H];
        casts = backHits = candidates = sheets = dropped = layersUsed = 0;

        var localDown = -root.TransformDirection(up).normalized;
        // Reaches are measured in root-local height units but cast in world units; this scales
        // them, and the floor keeps a zero scale from producing a zero reach.
        float downScale = Mathf.Max(1e-6f, root.TransformVector(up).magnitude);
        int mask = OrientationGizmo.PaintRaycastMask();               // the exact mask a paint ray is cast with
        float step = c0 * stepCells;
        float minAir = c0 * minAirCells;
        // The back-face query flag is global physics state; the finally block restores it even
        // when a cast throws.
        bool bfOld = Physics.queriesHitBackfaces;

        try
        {
            for (int j = 0; j < rows; j++)
                for (int i = 0; i < nx; i++)
                {
                    int col = j * nx + i;
                    // Column (i, j) sits at origin + i*c0 along u + j*c0 along v; for c0 = 0.5,
                    // column (4, 2) starts 2 along u and 1 along v.
                    Vector3 start = origin + u * (i * c0) + v * (j * c0);
                    float yTop = top;
                    float below = OpenSky;     // height of the last face passed on the way down, else sky
                    bool roomFresh = true;     // the last face passed was a back face, so there is air below it
                    bool first = true;         // nothing hit yet in this column
                    int n = 0, k = 0;

                    while (k < H && yTop > bottom)
                    {
                        float reach = yTop - bottom;
                        Vector3 startW = start + up * yTop;
                        Physics.queriesHitBackfaces = true;
                        // First cast: with back faces on, this finds the nearest face of either
                        // side.
                        bool anyOk = Cast(f, root, startW, localDown, reach * downScale, mask, out RaycastHit hAny);
                        casts++;
                        if (!anyOk)
                            break;                      // nothing more below

                        float anyY = Vector3.Dot(root.InverseTransformPoint(hAny.point) - origin, up);
                        Physics.queriesHitBackfaces = false;
                        // Second cast, front faces only, reaches just past anyY by two steps so a
                        // front face at the same height as anyY is still found.
                        bool faceOk = Cast(f, root, startW, localDown, (yTop - anyY + step * 2f) * downScale, mask, out RaycastHit hFace);
                        casts++;
                        float faceY = faceOk ? Vector3.Dot(root.InverseTransformPoint(hFace.point) - origin, up) : float.MinValue;

                        // Agreement within one step means the nearest face was a front face; a
                        // later front face, or none, means anyY was a back face.
                        if (faceOk && faceY >= anyY - step)
                        {
                            // The nearest face is a front face.
                            hitH[col * H + k] = faceY; hitFront[col * H + k] = true; k++;
                            // A front face becomes a candidate if it is the first face in the
                            // column, or if a back face came just before it and the air gap up to
                            // that face is at least minAir. Two front faces in a row with no back
                            // face between never both qualify.
                            if ((first || roomFresh && below - faceY >= minAir) && n < H)
                            {
                                float ny0 = Vector3.Dot(root.InverseTransformDirection(hFace.normal).normalized, up);
                                candH[col * H + n] = faceY; candN[col * H + n] = ny0;
                                // The top candidate reports OpenSky; otherwise this is the gap to
                                // the back face above. For example, below = 3.0 and faceY = 2.2
                                // give 0.8.
                                candRoom[col * H + n] = first ? OpenSky : below - faceY; candLayer[col * H + n] = -1; n++;
                            }
                            // Stepping one step below the face stops the next cast from hitting
                            // the same face again.
                            first = false; roomFresh = false; below = faceY; yTop = faceY - step;
                            continue;
                        }

                        // The nearest face is a back face.
                        hitH[col * H + k] = anyY; hitFront[col * H + k] = false; k++;
                        backHits++;
                        first = false; roomFresh = true; below = anyY; yTop = anyY - step;
                    }
                    // The byte casts are exact because k and n never exceed H.
                    hitCount[col] = (byte)k; candCount[col] = (byte)n; candidates += n;
                }
        }
        finally { Physics.queriesHitBackfaces = bfOld; }

        AssignLayers(c0);
        scanMs = (int)sw.ElapsedMilliseconds;
    }

    static bool Cast(SandstormField f, Transform root, Vector3 localStart, Vector3 worldDown, float reachWorld, int mask, out RaycastHit h)
    {
        var worldStart = root.TransformPoint(localStart);
        var ray = new Ray(worldStart, worldDown);
        float reach = Mathf.Max(1e-5f, reachWorld);
        bool hit = f != null && f.paintEngine != null
            ? f.paintEngine.PaintRaycast(ray, reach, mask, out h)
            : Physics.Raycast(ray, out h, reach, mask);
        // Hits on colliders outside root's hierarchy count as misses, so they end the column.
        return hit && h.collider != null && h.collider.transform.IsChildOf(root);
    }

    /// <summary>
    /// Path halving: each parent is pointed at its grandparent while the root is found, which keeps
    /// the trees shallow.
    /// </summary>
    int Find(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }
    void Union(int a, int b) { int ra = Find(a), rb = Find(b); if (ra != rb) parent[rb] = ra; }

    /// <summary>
    /// Greedy matching across each grid edge: every candidate joins the nearest candidate on the neighbouring column,
    /// provided the height difference is within joinCells. The joined sheets are then packed into layers, largest first.
    /// </summary>
    void AssignLayers(float c0)
    {
        int cols = nx * rows; int H = Mathf.Max(2, maxHits);
        int total = cols * H;
        parent = new int[total];
        for (int i = 0; i < total; i++) parent[i] = i;

        float join = joinCells * c0;
        for (int j = 0; j < rows; j++)
            for (int i = 0; i < nx; i++)
            {
                // Each column joins only its +i and +j neighbours, so every grid edge is visited
                // once.
                int col = j * nx + i, cs = candCount[col]; if (cs == 0) continue;
                for (int d = 0; d < 2; d++)
                {
                    int ni = i + (d == 0 ? 1 : 0), nj = j + (d == 1 ? 1 : 0);
                    if (ni >= nx || nj >= rows) continue;
                    int nb = nj * nx + ni, ns = candCount[nb]; if (ns == 0) continue;
                    for (int a = 0; a < cs; a++)
                    {
                        float h = candH[col * H + a];
                        // Starting bd at join rejects matches farther than join. Because the test
                        // is <=, a tie goes to the later (lower) candidate on the neighbour.
                        int best = -1; float bd = join;
                        for (int b = 0; b < ns; b++)
                        {
                            float dd = Mathf.Abs(candH[nb * H + b] - h);
                            if (dd <= bd) { bd = dd; best = b; }
                        }
                        if (best >= 0) Union(col * H + a, nb * H + best);
                    }
                }
            }

        // Component sizes, then components ordered by size.
        var size = new int[total]; for (int q = 0; q < cols; q++) for (int p = 0; p < candCount[q]; p++) size[Find(q * H + p)]++;
        var roots = new List<int>();
        for (int q = 0; q < total; q++) if (size[q] > 0 && parent[q] == q) roots.Add(q);
        // Larger sheets are sorted first so they get first choice of layers in the packing below.
        roots.Sort((a, b) => size[b].CompareTo(size[a]));
        sheets = roots.Count;

        var start = new int[total];
        int acc = 0;
        // start[root] is the offset of that sheet's members in mem, laid out in sorted order.
        for (int q = 0; q < roots.Count; q++) { start[roots[q]] = acc; acc += size[roots[q]]; }
        var mem = new int[acc];
        var fill = new int[total];
        for (int q = 0; q < cols; q++) for (int p = 0; p < candCount[q]; p++)
        {
            int id = q * H + p, r = Find(id);
            mem[start[r] + fill[r]++] = id;
        }

        // Layers are clamped to 1..8 no matter what maxLayers says.
        int L = Mathf.Clamp(maxLayers, 1, 8);

        // Largest component first: pick the layer with the lowest cost (collisions plus a penalty per layer index); members
        // whose seat in that layer is taken fall back to the first free layer of their column, or are dropped.
        var occ = new int[L * cols];
        for (int i = 0; i < occ.Length; i++) occ[i] = -1;
        // compSeen[col] == pass marks a column already counted in this trial, so a sheet with two
        // members in one column counts a collision for the second.
        var compSeen = new int[cols];
        for (int i = 0; i < cols; i++) compSeen[i] = -1;
        int pass = 0; layersUsed = 0;

        for (int r = 0; r < roots.Count; r++)
        {
            int root = roots[r], s0 = start[root], sz = size[root];
            int best = 0; float bestCost = float.MaxValue;
            for (int l = 0; l < L; l++)
            {
                // Each (sheet, layer) trial gets its own pass value, so compSeen never has to be
                // cleared.
                pass++;
                int collide = 0;
                for (int m = 0; m < sz; m++)
                {
                    int col = mem[s0 + m] / H;
                    if (occ[l * cols + col] >= 0 || compSeen[col] == pass) collide++; else compSeen[col] = pass;
                }
                // The penalty scales with sheet size, so a move to a higher layer must remove more
                // collisions than layerPenalty*sz per step. For sz = 20 and penalty 0.25, layer 1
                // costs 5 on top of its collisions.
                float cost = collide + l * layerPenalty * sz;
                if (cost < bestCost) { bestCost = cost; best = l; }
                // A layer with no collisions is cheapest from here on, since every later layer
                // only adds penalty.
                if (collide == 0) break;
            }
            for (int m = 0; m < sz; m++)
            {
                int id = mem[s0 + m], col = id / H;
                int l = -1;
                if (occ[best * cols + col] < 0) l = best;
                else for (int t = 0; t < L; t++) if (occ[t * cols + col] < 0) { l = t; break; }
                candLayer[id] = l;
                if (l < 0) { dropped++; continue; }
                occ[l * cols + col] = id; if (l + 1 > layersUsed) layersUsed = l + 1;
            }
        }
        // layersUsed is at least 1 even when there are no candidates.
        if (layersUsed < 1) layersUsed = 1;
        // The union-find array is only needed during this call.
        parent = null;
    }

    /// <summary>Releases the column data.</summary>
    public void Forget()
    {
        hitCount = null; hitH = null; hitFront = null;
        candCount = null; candH = null; candN = null; candRoom = null; candLayer = null;
        nx = rows = 0; layersUsed = 0;
    }

    /// <summary>
    /// True when height h in the column lies inside a solid, i.e. the last face passed above h was a front face; solidTop
    /// is that face's height.
    /// </summary>
    public bool SolidAt(int col, float h, out float solidTop)
    {
        solidTop = h;
        if (hitCount == null || col < 0 || col >= hitCount.Length) return false;
        int H = Mathf.Max(2, maxHits);
        bool seeing = false;
        int cnt = hitCount[col];
        for (int k = 0; k < cnt; k++)
        {
            float y = hitH[col * H + k];
            // Only faces at or above h are looked at; the state after the last one decides whether
            // h is inside a solid.
            if (y < h) break;                     // sorted top first: nothing above h remains
            if (hitFront[col * H + k])
            {
                seeing = true;
                solidTop = y;                     // top of the nearest solid not yet passed
            }
            else seeing = false;                  // a back face ends that solid
        }
        return seeing;
    }
}
