/*
 * Builds neighbour and triangle tables over the unique vertex positions of a readable triangle
 * mesh, then moves those positions in world space with smoothing, relaxing or inflating dabs. The
 * constructor or TryReuse must succeed first, since every dab method returns 0 while valid is
 * false. Each dab picks points in a brush region and computes all targets from the positions
 * before the dab. ApplyMoves then writes each target to every vertex at that position and
 * recomputes the nearby normals. Remember keeps the first value of each touched vertex, so Upload
 * pushes the working arrays to the mesh and BuildRecord turns the stroke into one before/after
 * record.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Live mesh smoothing: pushes mesh points toward their neighbours'
/// average while they are being painted, then finalises into one undo
/// record.
/// </summary>
public class MeshSmoothEdit
{
    // ---- mesh data -------------------------------------------------------
    public MeshFilter filter;
    public Mesh mesh;
    /// <summary>
    /// Set only at the end of a complete build; each early return in the constructor leaves it
    /// false with invalidReason filled in.
    /// </summary>
    public bool valid;
    public Vector3[] verts;
    public Vector3[] normals;
    /// <summary>
    /// Normals as they were when the build or reuse happened; Reshade groups faces by these, so the
    /// grouping stays fixed for the whole stroke even as normals change.
    /// </summary>
    public Vector3[] startNormals;
    /// <summary>
    /// World position per vertex, kept in step with verts by ApplyMoves; dabs read it only at
    /// canonical indices.
    /// </summary>
    public Vector3[] world;
    /// <summary>
    /// For each vertex, the lowest index with exactly the same local position; that index stands
    /// for the position in every table below.
    /// </summary>
    public int[] canon;
    /// <summary>
    /// head[c] starts a chain, followed through next until -1, of all vertices sharing canonical
    /// position c; head is -1 for non-canonical indices.
    /// </summary>
    public int[] head;
    public int[] next;
    /// <summary>
    /// Indices of all submeshes joined in submesh order, three per triangle.
    /// </summary>
    public int[] tris;
    public int triCount;
    /// <summary>
    /// Compressed neighbour lists: the positions joined to c by an edge are nbList[nbStart[c]] up
    /// to nbList[nbStart[c + 1] - 1].
    /// </summary>
    public int[] nbStart;
    public int[] nbList;
    /// <summary>
    /// Same layout for the triangles having a corner at position c, listed once per such corner.
    /// </summary>
    public int[] ptTriStart;
    public int[] ptTriList;
    /// <summary>
    /// True for a position on an edge used by a number of triangles other than two.
    /// </summary>
    public bool[] border;
    public int pointCount;
    /// <summary>
    /// Canonical positions that belong to at least one triangle; the dabs scan only these.
    /// </summary>
    public int[] points;
    public Matrix4x4 localToWorld;
    public Matrix4x4 worldToLocal;
    /// <summary>
    /// Set by ApplyMoves, cleared by Upload and TryReuse; Upload does nothing while it is false.
    /// </summary>
    public bool dirty;
    public int lastMoved;
    /// <summary>
    /// Largest single move seen since the last reuse; sumMove adds up the lengths of all moves in
    /// the same span.
    /// </summary>
    public float maxMove;
    public double sumMove;
    public float buildMs;
    /// <summary>
    /// Cosine threshold for Reshade: a vertex's faces merge with another vertex's faces at the same
    /// position only if their starting normals have a dot product above this.
    /// </summary>
    public static float groupDot = 0.5f;

    // ---- the live edit --------------------------------------------------
    public string invalidReason = "";
    /// <summary>
    /// Result of MeshWinding.Sign, multiplied into every normal this class computes.
    /// </summary>
    public float windingSign = 1f;
    // vertex index -> position before the edit
    public Dictionary<int, Vector3> beforePos = new Dictionary<int, Vector3>();
    // vertex index -> normal before the edit
    public Dictionary<int, Vector3> beforeNrm = new Dictionary<int, Vector3>();
    /// <summary>
    /// Scratch lists reused by each dab to pass points and their world targets to ApplyMoves.
    /// </summary>
    private readonly List<int> dabPts = new List<int>();
    private readonly List<Vector3> dabTargets = new List<Vector3>();
    /// <summary>
    /// Positions whose normals must be recomputed after a move, as a set so each is reshaded once.
    /// </summary>
    private readonly HashSet<int> reshade = new HashSet<int>();

    // ---- construction ---------------------------------------------------
    public MeshSmoothEdit(MeshFilter mf)
    {
        // The build stops at the first failing check and leaves valid false.
        var sw = Stopwatch.StartNew();
        filter = mf;
        mesh = mf != null ? mf.sharedMesh : null;
        if (mesh == null) { invalidReason = "no mesh"; return; }
        if (!mesh.isReadable)
        {
            invalidReason = "the mesh is not readable";
            return;
        }
        int subs = mesh.subMeshCount;
        for (int s = 0; s < subs; s++)
            if (mesh.GetTopology(s) != MeshTopology.Triangles)
            {
                invalidReason = "submesh " + s + " is not triangles";
                return;
            }

        verts = mesh.vertices;
        int n = verts.Length;
        if (n == 0) { invalidReason = "the mesh is empty"; return; }
        Vector3[] meshNormals = mesh.normals;
        // Normals are used only when there is one per vertex; otherwise normals stays null and no
        // normal work is done anywhere.
        normals = (meshNormals != null && meshNormals.Length == n)
            ? meshNormals : null;
        startNormals = normals != null ? (Vector3[])normals.Clone() : null;
        localToWorld = mf.transform.localToWorldMatrix;
        worldToLocal = mf.transform.worldToLocalMatrix;
        world = new Vector3[n];
        for (int v = 0; v < n; v++)
            world[v] = localToWorld.MultiplyPoint3x4(verts[v]);

        // canon → position-sharing ring
        canon = new int[n];
        head = new int[n];
        next = new int[n];
        // The dictionary is keyed on the exact vector, so positions that differ by any rounding
        // count as separate points.
        var first = new Dictionary<Vector3, int>(n);
        for (int v = 0; v < n; v++)
        {
            head[v] = next[v] = -1;
        }
        for (int v = 0; v < n; v++)
        {
            // The first vertex seen at a position becomes canonical; each later one is pushed onto
            // the front of that position's chain.
            if (!first.TryGetValue(verts[v], out int c))
            {
                c = v;
                first[verts[v]] = v;
            }
            canon[v] = c;
            next[v] = head[c];
            head[c] = v;
        }

        // triangles (every submesh) + point→triangle index
        var all = new List<int>();
        for (int s = 0; s < subs; s++)
            all.AddRange(mesh.GetTriangles(s));
        // Triangle t refers to tris[t * 3] up to tris[t * 3 + 2].
        tris = all.ToArray();
        triCount = tris.Length / 3;
        if (triCount == 0) { invalidReason = "the mesh has no triangles"; return; }

        // Counts go into slot c + 1 so that a running sum turns them into start offsets.
        ptTriStart = new int[n + 1];
        for (int t = 0; t < triCount; t++)
            for (int k = 0; k < 3; k++)
                ptTriStart[canon[tris[t * 3 + k]] + 1]++;
        // Example: counts 2, 3, 1 for positions 0, 1, 2 become starts 0, 2, 5, 6, the last being
        // the list length.
        for (int c = 0; c < n; c++) ptTriStart[c + 1] += ptTriStart[c];
        ptTriList = new int[ptTriStart[n]];
        var fill = new int[n];
        for (int t = 0; t < triCount; t++)
            for (int k = 0; k < 3; k++)
            {
                int c = canon[tris[t * 3 + k]];
                ptTriList[ptTriStart[c] + fill[c]++] = t;
            }
        // unique edges between positions; an edge not shared by exactly
        // two triangles marks both its ends as border points
        var keys = new long[triCount * 3];
        int keyCount = 0;
        // Each triangle corner gives the edge to the next corner, taken between canonical
        // positions.
        for (int t = 0; t < triCount; t++)
            for (int k = 0; k < 3; k++)
            {
                int a = canon[tris[t * 3 + k]];
                int b = canon[tris[t * 3 + (k + 1) % 3]];
                // An edge whose ends share a position is skipped.
                if (a == b) continue;
                int lo = a < b ? a : b, hi = a < b ? b : a;
                // The smaller index goes in the high 32 bits, so both directions of an edge get
                // one key; for example 3 and 7 give 3 * 2^32 + 7.
                keys[keyCount++] = ((long)lo << 32) | (uint)hi;
            }
        // Sorting places equal keys next to each other, so each run is one edge and its length is
        // the number of triangle corners using it.
        System.Array.Sort(keys, 0, keyCount);
        border = new bool[n];
        int[] posStart = new int[n + 1];
        var linkList = new List<long>(keyCount / 2 + 1);
        for (int i = 0; i < keyCount;)
        {
            int j = i + 1;
            while (j < keyCount && keys[j] == keys[i]) j++;
            int count = j - i;
            int a = (int)(keys[i] >> 32), b = (int)(keys[i] & 0xffffffffL);
            // A run of one is an open edge and a run of three or more is shared by too many faces;
            // both mark their ends as border.
            if (count != 2) { border[a] = true; border[b] = true; }
            // One entry per unique edge, counted at both ends so each end lists the other as a
            // neighbour.
            linkList.Add(((long)a << 32) | (uint)b);
            posStart[a + 1]++;
            posStart[b + 1]++;
            i = j;
        }
        for (int c = 0; c < n; c++) posStart[c + 1] += posStart[c];
        nbStart = posStart;
        nbList = new int[posStart[n]];
        var posFill = new int[n];
        for (int i = 0; i < linkList.Count; i++)
        {
            int a = (int)(linkList[i] >> 32), b = (int)(linkList[i] & 0xffffffffL);
            nbList[posStart[a] + posFill[a]++] = b;
            nbList[posStart[b] + posFill[b]++] = a;
        }
        var pts = new List<int>();
        // Non-canonical indices and positions used by no triangle are left out.
        for (int c = 0; c < n; c++)
            if (canon[c] == c && ptTriStart[c + 1] > ptTriStart[c])
                pts.Add(c);
        points = pts.ToArray();
        pointCount = points.Length;

        // Computed once from the starting normals and kept for the life of this object.
        windingSign = MeshWinding.Sign(verts, tris, triCount,
            normals, null);
        valid = true;
        buildMs = (float)sw.Elapsed.TotalMilliseconds;
    }

    // ---- live edit support ---------------------------------------------

    /// <summary>
    /// Reuse the built buffers when the mesh is still identical and at
    /// the same transform. False means rebuild.
    /// </summary>
    public bool TryReuse()
    {
        // Reuse needs the same mesh object, the same vertex positions compared exactly, the same
        // joined triangle list and the same transform matrix.
        if (!valid || filter == null || mesh == null) return false;
        if (filter.sharedMesh != mesh) return false;
        if (mesh.vertexCount != verts.Length) return false;
        Vector3[] now = mesh.vertices;
        for (int v = 0; v < now.Length; v++)
            if (now[v].x != verts[v].x || now[v].y != verts[v].y
                || now[v].z != verts[v].z)
                return false;
        int iDx = 0;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            int[] tri = mesh.GetTriangles(s);
            // Checked before comparing so a longer submesh list cannot read past the stored
            // indices.
            if (iDx + tri.Length > tris.Length) return false;
            for (int k = 0; k < tri.Length; k++)
                if (tri[k] != tris[iDx + k]) return false;
            iDx += tri.Length;
        }
        if (iDx != tris.Length) return false;
        if (filter.transform.localToWorldMatrix != localToWorld) return false;
        // Normals are read again from the mesh and become the new starting normals for Reshade
        // grouping.
        Vector3[] nowN = mesh.normals;
        normals = (nowN != null && nowN.Length == verts.Length) ? nowN : null;
        startNormals = normals != null ? (Vector3[])normals.Clone() : null;
        // Clearing the before maps starts a fresh record, so the next BuildRecord covers only
        // edits made after this call.
        beforePos.Clear();
        beforeNrm.Clear();
        dirty = false; lastMoved = 0; maxMove = 0f; sumMove = 0f;
        return true;
    }

    // ---- dab ------------------------------------------------------------
    public int relaxPasses = 4;
    /// <summary>
    /// Members of the current relax dab and the weight of each, in the same order.
    /// </summary>
    private readonly List<int> relaxSet = new List<int>();
    private readonly List<float> relaxWgt = new List<float>();
    /// <summary>
    /// Scratch arrays sized by vertex count and indexed by canonical position; relaxStamp[c] equal
    /// to relaxStampId marks c as a member of the current dab.
    /// </summary>
    private int[] relaxStamp; private Vector3[] relaxPos, relaxNext, relaxNrm;
    private int relaxStampId;

    public bool Valid
    {
        get { return valid; }
    }

    public int MovedCount
    {
        get { return beforePos.Count; }
    }

    /// <summary>
    /// One Laplacian step for vertices within r of center (world
    /// units) and within maxCam of the camera, strength scales the step.
    /// Border points excluded when pinBorders.
    /// </summary>
    public int Dab(Vector3 center, float r, Vector3 camPos, float maxCam,
                   float strength, bool pinBorders)
    {
        return Dab(center, r, camPos, maxCam, strength, pinBorders, false);
    }

    /// <summary>
    /// relax true runs RelaxDab with relaxPasses passes; relax false
    /// takes one Laplacian step.
    /// </summary>
    public int Dab(Vector3 center, float r, Vector3 camPos, float maxCam,
                   float strength, bool pinBorders, bool relax)
    {
        if (relax) return RelaxDab(center, r, camPos, maxCam, strength,
                                   pinBorders, relaxPasses);
        // A zero or negative radius or strength moves nothing and leaves lastMoved as it was.
        if (!valid || r <= 0f || strength <= 0f) return 0;
        // A maxCam of zero or less turns off the camera distance limit.
        float r2 = r * r, cap = maxCam > 0f ? maxCam * maxCam : 0f;
        dabPts.Clear();
        dabTargets.Clear();
        // Targets are all computed from pre-dab world positions before any are applied, so the
        // order of points does not change the result.
        for (int i = 0; i < pointCount; i++)
        {
            int c = points[i];
            Vector3 w = world[c];
            float d2 = (w - center).sqrMagnitude;
            if (d2 >= r2) continue;
            if (cap > 0f && (w - camPos).sqrMagnitude > cap) continue;
            if (pinBorders && border[c]) continue;
            int s = nbStart[c], e = nbStart[c + 1];
            if (e <= s) continue;
            Vector3 avg = Vector3.zero;
            for (int k = s; k < e; k++) avg += world[nbList[k]];
            avg /= (e - s);
            // Squared falloff from 1 at the center to 0 at the edge; for r = 1, a point 0.5 away
            // has fall 0.75, and strength 0.8 gives k2 = 0.8 * 0.5625 = 0.45 of the way to the
            // average.
            float fall = 1f - d2 / r2;
            float k2 = Mathf.Clamp01(strength * fall * fall);
            Vector3 target = w + (avg - w) * k2;
            float moved = (target - w).sqrMagnitude;
            // Squared length under 1e-20, that is a move under 1e-10, is dropped.
            if (moved < 1e-20f) continue;
            float d = Mathf.Sqrt(moved);
            if (d > maxMove) maxMove = d;
            sumMove += d;
            dabPts.Add(c);
            dabTargets.Add(target);
        }
        if (dabPts.Count == 0) { lastMoved = 0; return 0; }
        return ApplyMoves(dabPts, dabTargets);
    }

    /// <summary>
    /// Relax the points of a dab together: each pass pulls every point
    /// toward its neighbours' average, reading the previous pass's
    /// positions, and drops any inward pull along the point's normal so
    /// the dab does not shrink.
    /// </summary>
    public int RelaxDab(Vector3 center, float r, Vector3 camPos, float maxCam,
                        float strength, bool pinBorders, int passes)
    {
        if (!valid || r <= 0f || strength <= 0f) return 0;
        int n = verts.Length;
        // The arrays are made again only when the vertex count changes.
        if (relaxStamp == null || relaxStamp.Length != n)
        {
            relaxStamp = new int[n]; relaxPos = new Vector3[n];
            relaxNext = new Vector3[n]; relaxNrm = new Vector3[n];
            relaxStampId = 0;
        }
        // A new id marks a new dab without clearing the stamp array.
        relaxStampId++;
        // Before the id could overflow, the stamps are cleared and counting restarts at 1.
        if (relaxStampId == int.MaxValue)
        {
            System.Array.Clear(relaxStamp, 0, n); relaxStampId = 1;
        }
        float r2 = r * r, cap = maxCam > 0f ? maxCam * maxCam : 0f;
        relaxSet.Clear(); relaxWgt.Clear();
        for (int i = 0; i < pointCount; i++)
        {
            int c = points[i];
            Vector3 w = world[c];
            float d2 = (w - center).sqrMagnitude;
            if (d2 >= r2) continue;
            if (cap > 0f && (w - camPos).sqrMagnitude > cap) continue;
            if (pinBorders && border[c]) continue;
            if (nbStart[c + 1] <= nbStart[c]) continue;
            // The normal is taken once from the positions before the dab and is not updated
            // between passes.
            Vector3 nm = PointNormalWorld(c);
            if (nm == Vector3.zero) continue;
            float fall = 1f - d2 / r2;
            relaxStamp[c] = relaxStampId;
            relaxPos[c] = w; relaxNrm[c] = nm;
            relaxSet.Add(c);
            relaxWgt.Add(Mathf.Clamp01(strength * fall * fall));
        }
        if (relaxSet.Count == 0) { lastMoved = 0; return 0; }

        // At least one pass runs even if passes is zero or negative.
        int iterations = Mathf.Max(1, passes);
        for (int it = 0; it < iterations; it++)
        {
            // Each pass writes into relaxNext and copies back only after all points are done, so
            // every point reads the previous pass.
            for (int i = 0; i < relaxSet.Count; i++)
            {
                int c = relaxSet[i];
                int s = nbStart[c], e = nbStart[c + 1];
                Vector3 avg = Vector3.zero;
                for (int k = s; k < e; k++)
                {
                    int nb = nbList[k];
                    // Neighbours outside the dab stay fixed at their world positions.
                    avg += relaxStamp[nb] == relaxStampId ? relaxPos[nb] : world[nb];
                }
                avg /= (e - s);
                Vector3 mv = avg - relaxPos[c];
                Vector3 nm = relaxNrm[c];
                float along = Vector3.Dot(mv, nm);
                // Example: mv (0.1, -0.2, 0) with normal (0, 1, 0) gives along -0.2, so mv becomes
                // (0.1, 0, 0); outward pulls are kept.
                if (along < 0f) mv -= nm * along;   // no inward pull along the normal
                relaxNext[c] = relaxPos[c] + mv * relaxWgt[i];
            }
            for (int i = 0; i < relaxSet.Count; i++)
            {
                int c = relaxSet[i];
                relaxPos[c] = relaxNext[c];
            }
        }

        dabPts.Clear(); dabTargets.Clear();
        for (int i = 0; i < relaxSet.Count; i++)
        {
            int c = relaxSet[i];
            // The move is measured from the position before the first pass, so the weights
            // compound over the passes.
            float d = (relaxPos[c] - world[c]).magnitude;
            if (d < 1e-10f) continue;
            if (d > maxMove) maxMove = d;
            sumMove += d;
            dabPts.Add(c);
            dabTargets.Add(relaxPos[c]);
        }
        if (dabPts.Count == 0) { lastMoved = 0; return 0; }
        return ApplyMoves(dabPts, dabTargets);
    }

    /// <summary>
    /// Inflate / pinch a dab: push each point within r of center
    /// along its normal by step (negative pinches), falling off from
    /// the center, optionally with a touch of Laplacian relaxation.
    /// Border points are pinned when pinBorders.
    /// </summary>
    public int InflateDab(Vector3 center, float r, Vector3 camPos,
                          float maxCam, float step, float relax, bool pinBorders)
    {
        return InflateDab(center, r, camPos, maxCam, Vector3.zero, 0f,
                          step, relax, pinBorders);
    }

    public int InflateDab(Vector3 center, float r, Vector3 camPos,
                          float maxCam, Vector3 axis, float depth, float step,
                          float relax, bool pinBorders)
    {
        // A zero step returns 0 even if relax is set.
        if (!valid || r <= 0f || Mathf.Abs(step) <= 0f) return 0;
        float r2 = r * r, cap = maxCam > 0f ? maxCam * maxCam : 0f;
        // With an axis, the region is a cylinder around it from r behind the center to depth
        // ahead, and the falloff uses distance from the axis only.
        bool onAxis = axis.sqrMagnitude > 1e-20f;
        Vector3 a = onAxis ? axis.normalized : Vector3.zero;
        dabPts.Clear();
        dabTargets.Clear();
        for (int i = 0; i < pointCount; i++)
        {
            int c = points[i];
            Vector3 w = world[c];
            Vector3 d = w - center;
            float d2;
            if (onAxis)
            {
                // Example: axis (0, 0, 1) and offset (0.3, 0.4, 0.5) give h = 0.5 and d2 = 0.5 -
                // 0.25 = 0.25, a radial distance of 0.5.
                float h = Vector3.Dot(d, a);
                if (h < -r || h > depth) continue;
                d2 = d.sqrMagnitude - h * h;
            }
            else d2 = d.sqrMagnitude;
            if (d2 >= r2) continue;
            if (cap > 0f && (w - camPos).sqrMagnitude > cap) continue;
            if (pinBorders && border[c]) continue;
            Vector3 nrm = PointNormalWorld(c);
            if (nrm == Vector3.zero) continue;
            float fall = 1f - d2 / r2;
            float f = fall * fall;
            Vector3 target = w + nrm * (step * f);
            // The relax pull uses the neighbour average before the dab and is weighted by the same
            // falloff as the push.
            if (relax > 0f)
            {
                int s = nbStart[c], e = nbStart[c + 1];
                if (e > s)
                {
                    Vector3 avg = Vector3.zero;
                    for (int k = s; k < e; k++) avg += world[nbList[k]];
                    avg /= (e - s);
                    target += (avg - w) * Mathf.Clamp01(relax * f);
                }
            }
            float moved = (target - w).magnitude;
            if (moved < 1e-10f) continue;
            if (moved > maxMove) maxMove = moved;
            sumMove += moved;
            dabPts.Add(c);
            dabTargets.Add(target);
        }
        if (dabPts.Count == 0) { lastMoved = 0; return 0; }
        return ApplyMoves(dabPts, dabTargets);
    }

    /// <summary>
    /// Outward point normal from the point's incident triangle areas
    /// (sum of cross = 2x area-weighted normal, world space). Zero for
    /// a fully-degenerate point.
    /// </summary>
    public Vector3 PointNormalWorld(int c)
    {
        // Each cross product has length twice its triangle's area, so larger faces weigh more in
        // the summed normal.
        Vector3 sum = Vector3.zero;
        for (int s = ptTriStart[c]; s < ptTriStart[c + 1]; s++)
        {
            int t = ptTriList[s];
            int i0 = tris[t * 3], i1 = tris[t * 3 + 1], i2 = tris[t * 3 + 2];
            sum += Vector3.Cross(verts[i1] - verts[i0], verts[i2] - verts[i0]);
        }
        // A position whose faces all cancel or have no area gives zero, and the dab methods skip
        // such points.
        if (sum.x == 0f && sum.y == 0f && sum.z == 0f) return Vector3.zero;
        // The local normal is mapped by the transpose of worldToLocal, which keeps it
        // perpendicular to the surface under non-uniform scale.
        return MeshWinding.Unit(worldToLocal.transpose.MultiplyVector(
            MeshWinding.Unit(sum) * windingSign));
    }

    /// <summary>
    /// Move each point, with every vertex sharing its position, to its
    /// world target, then recompute the normals around the moved points.
    /// </summary>
    public int ApplyMoves(List<int> pts, List<Vector3> targets)
    {
        if (!valid || pts == null || targets == null || pts.Count == 0)
        {
            lastMoved = 0;
            return 0;
        }
        // These locals hide the fields of the same name, so this method works on whatever lists it
        // is given.
        List<int> dabPts = pts;
        List<Vector3> dabTargets = targets;
        reshade.Clear();
        for (int k = 0; k < dabPts.Count; k++)
        {
            int c = dabPts[k];
            Vector3 local = worldToLocal.MultiplyPoint3x4(dabTargets[k]);
            // pts must hold canonical indices; head is -1 for any other index, and such an entry
            // moves nothing.
            int i = head[c];
            while (i >= 0)
            {
                // Remember runs before the overwrite so the first value of the stroke is kept.
                Remember(i);
                verts[i] = local;
                world[i] = dabTargets[k];
                i = next[i];
            }
            // A moved point changes the faces of its neighbours too, so their normals are
            // recomputed as well.
            reshade.Add(c);
            for (int s = nbStart[c]; s < nbStart[c + 1]; s++)
                reshade.Add(nbList[s]);
        }
        // Without normals only positions change, and the returned count still covers every entry
        // in pts.
        if (normals != null)
            foreach (int c in reshade) Reshade(c);

        dirty = true;
        lastMoved = dabPts.Count;
        return dabPts.Count;
    }

    // Recompute the normals of a position's vertices, each from the faces
    // whose vertex at this position started with a similar normal.
    private void Reshade(int c)
    {
        // Each vertex in the chain gets its own normal, so split normals at seams and hard edges
        // stay split.
        for (int i = head[c]; i >= 0; i = next[i])
        {
            Vector3 start = startNormals[i];
            Vector3 acc = Vector3.zero;
            for (int s = ptTriStart[c]; s < ptTriStart[c + 1]; s++)
            {
                int t = ptTriList[s];
                // Example: at a cube corner the three vertices start with normals along x, y and
                // z; every dot product is 0, under 0.5, so each vertex sums only its own faces.
                int a = tris[t * 3], b = tris[t * 3 + 1], d = tris[t * 3 + 2];
                // the face's vertex at this position
                int rep = canon[a] == c ? a
                    : (canon[b] == c ? b : d);
                // area-weight the faces of this vertex and of vertices
                // whose starting normal is close to its own
                if (rep == i || Vector3.Dot(startNormals[rep], start) > groupDot)
                    acc += Vector3.Cross(verts[b] - verts[a],
                        verts[d] - verts[a]);
            }
            // A zero sum leaves the stored normal unchanged.
            if (acc.x != 0f || acc.y != 0f || acc.z != 0f)
            {
                Remember(i);
                normals[i] = (MeshWinding.Unit(acc) * windingSign);
            }
        }
    }

    /// <summary>
    /// Only the first call per vertex stores anything, so later dabs in the stroke keep the values
    /// from before the stroke.
    /// </summary>
    public void Remember(int e)
    {
        if (beforePos.ContainsKey(e)) return;
        beforePos[e] = verts[e];
        if (normals != null) beforeNrm[e] = normals[e];
    }

    // ---- finalise --------------------------------------------------------

    public void Upload()
    {
        // Writes the working arrays and the bounds to the shared mesh only after a move.
        if (!valid || !dirty) return;
        mesh.vertices = verts;
        if (normals != null) mesh.normals = normals;
        mesh.RecalculateBounds();
        dirty = false;
    }

    /// <summary>
    /// One entry per remembered vertex, including vertices whose only change was their normal.
    /// </summary>
    public MeshSmoothRecord BuildRecord()
    {
        var rec = new MeshSmoothRecord();
        rec.filter = filter;
        rec.mesh = mesh;
        // The order of entries follows the dictionary enumeration, and all arrays share it.
        int n = beforePos.Count;
        rec.indices = new int[n];
        rec.beforePos = new Vector3[n];
        rec.afterPos = new Vector3[n];
        rec.beforeNrm = normals != null ? new Vector3[n] : null;
        rec.afterNrm = normals != null ? new Vector3[n] : null;
        int i = 0;
        foreach (var kv in beforePos)
        {
            int e = kv.Key;
            rec.indices[i] = e;
            rec.beforePos[i] = kv.Value;
            rec.afterPos[i] = verts[e];
            if (normals != null)
            {
                rec.beforeNrm[i] = beforeNrm[e];
                rec.afterNrm[i] = normals[e];
            }
            i++;
        }
        return rec;
    }
}
