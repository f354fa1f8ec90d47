using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Dissolves edge loops in a quad mesh. Each loop of edges that runs between two rows
/// of quads is removed, and every pair of quads beside it becomes one quad. With
/// 5-Sided Ends, a loop that stops at a pole may go partway instead, and the quad at
/// its end becomes a 5-sided face.
///
/// Every loop is checked before anything is written. A loop is refused whole and left
/// exactly as it was if it bends more than Max Bend, if it is not flat within Flat
/// Within (unless Max Error allows it), or if, with Keep UVs, it would move a texture
/// point.
/// </summary>
public static class LosslessLoopDissolver
{
    // ----- Settable knobs -----

    /// <summary>Flat Within, degrees: a loop that bends more than this is lossy (allowed only within Max Error).</summary>
    public static float angleTolDeg = 0.5f;

    /// <summary>
    /// Keep UVs' tolerance: the largest gap, in UV units, allowed between texture
    /// points that must agree.
    /// </summary>
    public static float uvTol = 0.0005f;

    /// <summary>Keep UVs: refuse a loop that would move any shared vertex's texture point.</summary>
    public static bool checkUv = true;

    /// <summary>The most passes one run makes.</summary>
    public static int maxPasses = 64;

    /// <summary>
    /// Max Error: the most a lossy loop may move the shape, in model units.
    /// 0 = only loops that are flat within the Flat Within angle are dissolved.
    /// </summary>
    public static float maxError = 0f;

    /// <summary>
    /// Most a loop may bend at one joint, degrees; a sharper loop is refused. Clamped 1-89.
    /// </summary>
    public static float maxBendDeg = 45f;

    /// <summary>
    /// Keep UVs on a curved loop: the texture shift allowed, as a fraction of the UV
    /// span between the vertex the loop crosses and the rail beyond it.
    /// </summary>
    public static float uvRelTolCurved = 0.03f;

    /// <summary>
    /// 5-Sided Ends: let a loop that stops at a pole go partway. The quad at its end
    /// takes in the gap and becomes a 5-sided face.
    /// </summary>
    public static bool partialLoops = true;

    // ----- Results of the last run (so the UI can say what really happened) -----
    public static int lastQuadsIn, lastQuadsOut;
    public static int lastLoops, lastPasses, lastPointsRemoved, lastLoopsSeen;
    public static int lastEndRefused, lastEndPole, lastEndForeign, lastEndTopo, lastEndCross;
    public static int lastLossy;
    public static float lastWorstError;
    public static int lastPartial, lastFiveSided, lastPartialSeen, lastPartialRefusedUv, lastPartialRefusedBent;
    public static bool lastPartialPhaseRan;
    public static int lastNotFreeYet;
    static bool freeOnly;
    /// <summary>The loops the last run dissolved in each of its four phases, in phase order:
    /// 0 free whole, 1 free partial, 2 lossy whole, 3 lossy partial.</summary>
    public static int[] lastPhaseLoops = new int[4];
    public static int lastBentRefused, lastUvRefused, lastClashSkipped, lastForeignPoints;
    public static float lastMs;

    // Live progress, read while a run is going.
    public static volatile int progPhase;        // 0 free whole, 1 free partial, 2 lossy whole, 3 lossy partial
    public static volatile int progPass, progPassInPhase, progEdge, progEdgeTotal, progLoops;
    public static volatile bool cancelRequested; public static bool lastCancelled;

    // The quads, in the mesh's canonical (welded) vertex indices; only alive ones count.
    static List<LoopQuad> quads;
    static int nv;

    // Why a loop walk stopped.
    public const int FailPole = 1;
    public const int FailForeign = 2;
    public const int FailTopo = 3;
    public const int FailCross = 4;

    /// <summary>
    /// Runs the dissolve on one edit and returns the number of loops applied, with why set when
    /// that number is 0. The mesh is written only after every pass has finished, so a cancel or an
    /// empty result leaves it untouched.
    /// </summary>
    public static int Run(DecimateMeshEdit edit, out string why)
    {
        why = "";
        lastQuadsIn = lastQuadsOut = lastLoops = lastPasses = lastPointsRemoved
            = lastLoopsSeen = lastEndRefused = lastBentRefused = lastUvRefused
            = lastClashSkipped = lastForeignPoints = 0;
        lastMs = 0f;
        lastEndPole = lastEndForeign = lastEndTopo = lastEndCross = lastLossy = 0; lastWorstError = 0f;
        lastPartial = lastFiveSided = lastPartialSeen = lastPartialRefusedUv = lastPartialRefusedBent = 0;
        lastPartialPhaseRan = false;
        lastNotFreeYet = 0;
        for (int i = 0; i < 4; i++) lastPhaseLoops[i] = 0;
        progPhase = progPass = progPassInPhase = progEdge = progEdgeTotal = progLoops = 0;
        lastCancelled = false;
        var sw = Stopwatch.StartNew();
        if (edit == null || !edit.Valid) { why = "the part could not be read"; return 0; }
        nv = edit.verts.Length;
        quads = new List<LoopQuad>();
        var isQuad = new bool[edit.triCount];
        for (int f = 0; f < edit.faceFirstTri.Count; f++)
        {
            if (edit.faceCorners[f] != 4 || edit.faceTriCount[f] != 2) continue;
            int ta = edit.faceFirstTri[f]; int tb = ta + 1;
            if (ta < 0 || tb >= edit.triCount || edit.dead[ta] || edit.dead[tb]) continue;
            if (edit.triFace[ta] != f || edit.triFace[tb] != f || edit.triSub[ta] != edit.triSub[tb]) continue;
            var q = FromTris(edit, ta, tb);
            if (q == null) continue;
            quads.Add(q); isQuad[ta] = true; isQuad[tb] = true;
        }
        int quadsIn = quads.Count;
        lastQuadsIn = quadsIn;
        if (quadsIn == 0)
        {
            why = "it has no quads (a triangle-only part: run PolyShave's More... > Quad Everything first)";
            lastMs = (float)sw.Elapsed.TotalMilliseconds; return 0;
        }
        // A vertex met by any live triangle that is not part of a quad is not locally a quad.
        foreign = new bool[nv];
        for (int t = 0; t < edit.triCount; t++)
        {
            if (edit.dead[t] || isQuad[t]) continue;
            for (int k = 0; k < 3; k++)
            {
                int c = edit.CanonCorner(t, k);
                if (!foreign[c]) { foreign[c] = true; lastForeignPoints++; }
            }
        }
        pq = new int[nv];
        float cosTol = Mathf.Cos(Mathf.Clamp(angleTolDeg, 0.001f, 45f) * Mathf.Deg2Rad);
        // A joint that bends more than Max Bend is rejected.
        float cosBend = Mathf.Cos(Mathf.Clamp(maxBendDeg, 1f, 89f) * Mathf.Deg2Rad);

        var tr = new LoopTrace();
        var tmp = new List<LoopQuad>();
        var tmpFive = new List<int[]>();
        var madeFive = new List<int[]>();
        var used = new List<bool>();
        // Edges already travelled this pass.
        var doneEdge = new HashSet<long>();
        // Every loop one pass wants to take, with its cost. They are sorted cheapest-first
        // and applied one at a time; a loop that shares a quad with one already applied
        // waits for the next pass.
        var cands = new List<LoopTrace>(); var costs = new List<float>(); var lossyL = new List<bool>();
        var order = new List<int>();
        // partialLoops and freeOnly are static, and each phase overwrites them; the finally block
        // puts partialLoops back to the user's setting, even if a pass throws.
        bool allowPartial = partialLoops; // restored when the run ends
        // Phases: 0 = free, whole loops   1 = free, partial loops
        //         2 = lossy, whole loops  3 = lossy, partial loops
        // A pass that applies nothing moves the run on to the next phase.
        int phase = 0;
        try
        {
            partialLoops = false;
            freeOnly = true;
            for (int pass = 0; pass < maxPasses; pass++)
            {
                BuildTables();
                used.Clear(); for (int q = 0; q < quads.Count; q++) used.Add(false);
                doneEdge.Clear();
                int applied = 0;
                int total = ekeys.Count;
                progPhase = phase;
                progPass = pass;
                progEdgeTotal = total;
                progEdge = 0;
                cands.Clear(); costs.Clear(); lossyL.Clear();
                for (int i = 0; i < total; i++)
                {
                    if ((i & 511) == 0) { progEdge = i; if (cancelRequested) break; }
                    long key = ekeys[i];
                    // An edge with exactly 2 quads: a boundary (1) or a pole (3+) is not through.
                    if (ecount[i] != 2 || doneEdge.Contains(key)) continue;
                    // Key packs the smaller index times nv plus the larger, so dividing and taking
                    // the remainder by nv gives back both ends. With nv = 100, key 305 is the edge
                    // 3-5.
                    int a = (int)(key / nv), b = (int)(key % nv);
                    // A loop is skipped only when both ends are foreign. An edge with one foreign
                    // end still gets traced, and Step refuses it when the walk reaches that end.
                    if (foreign[a] && foreign[b]) continue; // not "locally a quad"
                    int fail;
                    bool whole = TraceLoop(a, b, eq0[i], eq1[i], tr, out fail);
                    // Every edge the walk touched is marked, even on a failed trace, so the same
                    // loop is never traced again from another of its edges in this pass.
                    foreach (long k2 in tr.edgeKeys) doneEdge.Add(k2);
                    doneEdge.Add(key);
                    if (!whole) { CountEnd(fail); continue; }           // pole, border, tri, row over a cross vertex
                    lastLoopsSeen++;
                    bool partial = tr.startKept || tr.endKept;
                    if (partial) lastPartialSeen++;
                    int bu0 = lastUvRefused, bv0 = lastBentRefused;
                    float costOne;
                    bool lossyOne;
                    bool flat = Evaluate(edit, tr, cosTol, cosBend, out costOne, out lossyOne);
                    if (!flat)
                    {
                        if (partial) { lastPartialRefusedUv += lastUvRefused - bu0; lastPartialRefusedBent += lastBentRefused - bv0; }
                        continue;
                    }
                    // The trace is copied because tr is reused for the next edge.
                    cands.Add(tr.Copy()); costs.Add(costOne); lossyL.Add(lossyOne);
                }
                if (cancelRequested) break;
                progEdge = total;
                order.Clear();
                for (int i2 = 0; i2 < cands.Count; i2++) order.Add(i2);
                // Cheapest loops go first, so when two loops clash over a quad, the one with less
                // error wins this pass. On equal cost the longer loop goes first, so it removes
                // more points.
                order.Sort((x, y) =>
                {
                    int c = costs[x].CompareTo(costs[y]);
                    if (c == 0) return cands[y].pts.Count.CompareTo(cands[x].pts.Count); // longer first on a tie
                    return c;
                });
                for (int oi = 0; oi < order.Count; oi++)
                {
                    LoopTrace c = cands[order[oi]];
                    bool clash = false;
                    // Quads taken by a loop applied earlier in this pass are already dead, so any
                    // later candidate that reuses one is stale. It waits until the next pass
                    // rebuilds the tables.
                    for (int j = 0; j < c.segA.Count && !clash; j++)
                    {
                        if (used[c.segA[j]] || used[c.segB[j]]) clash = true;
                    }
                    if (clash) { lastClashSkipped++; continue; }        // retried next pass
                    // BuildMerged can still refuse a loop whose merged quads would be degenerate.
                    float costUsed = costs[order[oi]];
                    if (!BuildMerged(c, tmp, tmpFive, costUsed)) { lastEndRefused++; continue; }
                    // Dead quads stay in the list, so indices held by other candidates still point
                    // to the right entries. New quads are appended and marked used, so no later
                    // loop in this pass merges them again.
                    for (int j = 0; j < c.segA.Count; j++) { quads[c.segA[j]].alive = false; quads[c.segB[j]].alive = false; used[c.segA[j]] = true; used[c.segB[j]] = true; }
                    foreach (var m in tmp) { quads.Add(m); used.Add(true); }
                    foreach (var fnew in tmpFive)
                    {
                        madeFive.Add(fnew);
                        // The new 5-sided face is not a quad, so its corners are marked foreign.
                        // Loops in later passes then stop at them instead of walking through a
                        // face that is not in the quad list.
                        for (int k = 0; k < 5; k++) foreign[edit.canon[fnew[k]]] = true;
                    }
                    lastFiveSided += tmpFive.Count;
                    if (c.startKept || c.endKept) lastPartial++;
                    for (int j = 0; j < c.pts.Count; j++) { if (c.vs[j] >= 0) lastPointsRemoved++; }
                    if (lossyL[order[oi]]) lastLossy++;
                    if (costUsed > lastWorstError) lastWorstError = costUsed;
                    applied++;
                }
                lastPasses = pass + 1;
                lastLoops += applied;
                lastPhaseLoops[phase] += applied;
                progLoops = lastLoops;
                // The phase moves on only after a pass that applied nothing. A pass that applied
                // something repeats the same phase on the rebuilt tables, until maxPasses is
                // reached.
                progPassInPhase++;
                if (applied == 0)
                {
                    phase++; progPassInPhase = 0;
                    // Partial phases run only with 5-Sided Ends on.
                    if (phase == 1 && !allowPartial) phase = 2;
                    if (phase == 3 && !allowPartial) phase = 4;
                    if (phase >= 4) break;
                    // 0=free whole  1=free partial  2=lossy whole  3=lossy partial
                    partialLoops = phase == 1 || phase == 3;
                    freeOnly = phase < 2;
                    if (partialLoops) lastPartialPhaseRan = true;
                }
            }
        }
        finally
        {
            partialLoops = allowPartial;
            freeOnly = false;
        }

        // Cancel is checked only every 512 edges and between passes. Nothing touches edit before
        // this point, so dropping the quads here leaves the mesh as it was.
        if (cancelRequested) // quads left exactly as they were: nothing was written to the mesh yet
        {
            lastCancelled = true;
            why = "cancelled";
            quads = null; pq = null; foreign = null;
            edgeIndex.Clear(); eq0.Clear(); eq1.Clear(); ecount.Clear(); ekeys.Clear();
            lastMs = (float)sw.Elapsed.TotalMilliseconds;
            return 0;
        }

        int quadsOut = 0;
        for (int q = 0; q < quads.Count; q++) if (quads[q].alive) quadsOut++;
        lastQuadsOut = quadsOut;

        if (lastLoops > 0)
        {
            // One remove for all dead quads, and one add per material id for the new ones.
            var dying = new List<int>();
            // Only the first quadsIn entries came from mesh triangles. Entries after that are
            // merged quads that never reached the mesh, so a dead one has no triangles to kill.
            for (int i = 0; i < quadsIn; i++) if (!quads[i].alive) { dying.Add(quads[i].tri0); dying.Add(quads[i].tri1); }
            var bySub = new Dictionary<int, List<int>>();
            // A merged quad that was merged again in a later pass is dead, and only the survivors
            // are written.
            for (int i = quadsIn; i < quads.Count; i++)
            {
                var q = quads[i];
                if (!q.alive) continue;
                if (!bySub.TryGetValue(q.sub, out var list)) { list = new List<int>(); bySub[q.sub] = list; }
                // one triangle on each side of the quad's diagonal (e0-e2), in cyclic
                // corner order - e0 abs 0,1,2, e2 abs 0,2,3
                list.Add(q.e[0]); list.Add(q.e[1]); list.Add(q.e[2]);
                list.Add(q.e[0]); list.Add(q.e[2]); list.Add(q.e[3]);
            }
            edit.KillTriangles(dying);
            foreach (var kv in bySub) edit.AddTriangles(kv.Value, kv.Key, true);
            // each five-sided face carries its material id in slot 5
            var poly = new List<int>(5);
            for (int i = 0; i < madeFive.Count; i++)
            {
                poly.Clear();
                for (int t = 0; t < 5; t++) poly.Add(madeFive[i][t]);
                // The sixth slot of each five-sided face holds its material id, and only the first
                // five slots are corners.
                edit.AddPolygon(poly, madeFive[i][5]);
            }
        }
        else why = WhyNone();

        quads = null; pq = null; foreign = null;
        edgeIndex.Clear(); eq0.Clear(); eq1.Clear(); ecount.Clear(); ekeys.Clear();
        lastMs = (float)sw.Elapsed.TotalMilliseconds;
        return lastLoops;
    }

    static void CountEnd(int fail)
    {
        lastEndRefused++;
        if (fail == FailPole) lastEndPole++;
        else if (fail == FailForeign) lastEndForeign++;
        else if (fail == FailCross) lastEndCross++;
        else lastEndTopo++;
    }

    static string WhyNone()
    {
        // Nothing was traced at all: no edge had exactly two quads with a walk that ended
        // anywhere.
        if (lastLoopsSeen == 0 && lastEndRefused == 0)
            return "no clean edge loop runs all the way round or border to border";
        int pole = lastEndPole + lastEndForeign;
        // The reason given is the largest of the refusal counts. When counts tie, the pole reason
        // wins, then UV, then bend.
        int top = Mathf.Max(Mathf.Max(pole, lastUvRefused), lastBentRefused);
        if (top == pole && pole > 0)
            return "most loops stop at a pole (3 or 5+ edges meeting) or a triangle" + (partialLoops ? "" : " - tick 5-Sided Ends to let them go partway");
        if (top == lastUvRefused && lastUvRefused > 0)
            return "most loops would move the texture (UVs bend across them) - untick Keep UVs to allow it";
        if (maxError <= 0f)
            return "every loop bends the shape by more than the Flat Within angle (raise Max Error to let gently curved loops go)";
        return "most loops would move the shape more than Max Error";
    }

    // ----- Building the quads, and walking the loops -----

    // The two triangles must share an edge (welds can make a quad's "diagonal" a single edge).
    static LoopQuad FromTris(DecimateMeshEdit edit, int t0, int t1)
    {
        var a = new int[3]; var pv = new int[3];
        for (int i = 0; i < 3; i++) { pv[i] = edit.triCorner[t0 * 3 + i]; a[i] = edit.canon[pv[i]]; }
        for (int i = 0; i < 3; i++)
        {
            int u = a[i], v = a[(i + 1) % 3];
            if (!edit.TriHas(t1, u) || !edit.TriHas(t1, v)) continue;
            int other = -1, otherPv = -1;
            for (int k = 0; k < 3; k++) { int c = edit.CanonCorner(t1, k); if (c != u && c != v) { other = c; otherPv = edit.triCorner[t1 * 3 + k]; } }
            // If the other triangle's third corner is the same welded point as this triangle's
            // third corner, the two triangles overlap and do not form a quad.
            if (other < 0 || other == a[(i + 2) % 3]) return null; // collapsed by welding (e.g. a seam's diagonal)
            var q = new LoopQuad();
            // The shared edge u-v becomes the diagonal p2-p0 (e2-e0), so the corners run a[i+1],
            // a[i+2], a[i], other, in cyclic order round the quad.
            q.e[0] = pv[(i + 1) % 3]; q.e[1] = pv[(i + 2) % 3]; q.e[2] = pv[i]; q.e[3] = otherPv;
            q.p[0] = a[(i + 1) % 3]; q.p[1] = a[(i + 2) % 3]; q.p[2] = a[i]; q.p[3] = other;
            q.sub = edit.triSub[t0]; q.tri0 = t0; q.tri1 = t1;
            return q;
        }
        return null;
    }

    /// <summary>
    /// Valid while nv squared fits in a long. The order of a and b does not matter, so a-b and b-a
    /// give the same key.
    /// </summary>
    static long Key(int a, int b) { if (a > b) { int t = a; a = b; b = t; } return (long)a * nv + b; }

    static void BuildTables()
    {
        edgeIndex.Clear(); eq0.Clear(); eq1.Clear(); ecount.Clear(); ekeys.Clear();
        System.Array.Clear(pq, 0, pq.Length);
        for (int i = 0; i < quads.Count; i++)
        {
            var q = quads[i];
            if (!q.alive) continue;
            for (int k = 0; k < 4; k++)
            {
                pq[q.p[k]]++;
                // the four sides of a quad, including a side collapsed to nothing by a weld
                long key = Key(q.p[k], q.p[(k + 1) & 3]);
                // eq1 keeps only the second quad on an edge. ecount still counts a third or later
                // quad, which is how a non-manifold edge is told apart.
                if (!edgeIndex.TryGetValue(key, out int ei)) { ei = ekeys.Count; edgeIndex[key] = ei; ekeys.Add(key); eq0.Add(i); eq1.Add(-1); ecount.Add(1); }
                else { if (ecount[ei] == 1) eq1[ei] = i; ecount[ei]++; }
            }
        }
    }

    static int EdgeAt(int a, int b)
    {
        return edgeIndex.TryGetValue(Key(a, b), out int ei) ? ei : -1;
    }

    // One step of the loop walk, arriving at vertex b along edge a-b between quads A and B:
    //   0  the loop goes on through b to c, between quads A2 and B2
    //   1  the loop ends here at a border (only A and B meet b)
    //  -1  a pole (3 or 5+ quads meet at b) - the loop stops before it
    //  -2  b is touched by a triangle that is not part of a quad
    //  -3  the quads round b are not laid out as a clean loop
    static int Step(int a, int b, int A, int B, out int v, out int w, out int c,
                    out int A2, out int B2)
    {
        c = -1; A2 = -1; B2 = -1;
        // v and w are the wing points: the neighbours of b, other than a, in A and B. The next
        // edge of the loop runs between the quads past those wings.
        v = quads[A].Neighbor(b, a);
        w = quads[B].Neighbor(b, a);
        if (foreign[b]) return -FailForeign;
        if (v < 0 || w < 0 || v == w) return -FailTopo;
        int geA = EdgeAt(b, v), geB = EdgeAt(b, w);
        if (geA < 0 || geB < 0) return -FailTopo;
        // With exactly two quads at b, both outer sides must be borders. The loop then ends
        // cleanly, border to border.
        if (pq[b] == 2)
        {
            return (ecount[geA] == 1 && ecount[geB] == 1) ? 1 : -FailTopo;
        }
        if (pq[b] != 4) return -FailPole;
        // closure is exact: the next two quads meet each other on the edge b-c
        if (ecount[geA] != 2 || ecount[geB] != 2) return -FailTopo;
        A2 = eq0[geA] == A ? eq1[geA] : eq0[geA]; // after A...
        B2 = eq0[geB] == B ? eq1[geB] : eq0[geB]; // ...and after B
        if (A2 < 0 || B2 < 0 || A2 == B2 || A2 == B || B2 == A) return -FailTopo;
        c = quads[A2].Neighbor(b, v);
        if (c < 0 || c != quads[B2].Neighbor(b, w)) return -FailTopo;
        int geC = EdgeAt(b, c);
        if (geC < 0 || ecount[geC] != 2) return -FailTopo;
        // A2 and B2 must be the two quads on edge b-c, in either order; otherwise the walk would
        // jump across a non-quad layout.
        if (eq0[geC] != A2 || eq1[geC] != B2)
        {
            if (eq0[geC] != B2 || eq1[geC] != A2) return -FailTopo;
        }
        return 0;
    }

    static bool TraceLoop(int a0, int b0, int A0, int B0, LoopTrace tr, out int fail)
    {
        fail = FailTopo;
        tr.Clear();
        visitedPts.Clear();
        // A bound on the walk, so a layout that cycles without coming back to a0 cannot loop
        // forever.
        int guard = quads.Count * 2 + 8;

        // First along the seed edge.
        tr.pts.Add(a0); tr.vs.Add(-1); tr.ws.Add(-1);
        tr.segA.Add(A0); tr.segB.Add(B0);
        tr.edgeKeys.Add(Key(a0, b0));
        visitedPts.Add(a0);

        int pA = a0, pB = b0, A = A0, B = B0;
        int steps = 0;
        int r;
        while (true)
        {
            if (steps > guard) return false;
            r = Step(pA, pB, A, B, out int v, out int w, out int c, out int A2, out int B2);
            if (r < 0)
            {
                // A blunt end is where a partial loop stops; a detour is refused whole.
                fail = -r;
                // A partial end is only allowed in partial phases. It is not allowed for a
                // crossing or a revisited point, or when it would be the seed point itself, which
                // the back walk handles.
                if (!partialLoops || pB == a0 || fail == FailCross || visitedPts.Contains(pB)) return false;
                visitedPts.Add(pB);
                tr.pts.Add(pB); tr.vs.Add(-1); tr.ws.Add(-1);
                tr.endKept = true;
                break;
            }
            if (pB == a0)
            {
                // Back to the start: a loop that runs all the way round.
                if (r != 0 || c != b0 || A2 != A0 || B2 != B0) { fail = FailTopo; return false; }
                tr.vs[0] = v; tr.ws[0] = w; tr.closed = true;
                return true;
            }
            if (!visitedPts.Add(pB)) { fail = FailCross; return false; }
            tr.pts.Add(pB); tr.vs.Add(v); tr.ws.Add(w);
            if (r == 1) break;
            tr.segA.Add(A2); tr.segB.Add(B2); tr.edgeKeys.Add(Key(pB, c));
            pA = pB; pB = c; A = A2; B = B2;
            steps++;
        }

        // Extend the other way from the seed.
        var backPts = new List<int>(); var backVs = new List<int>(); var backWs = new List<int>();
        var backA = new List<int>(); var backB = new List<int>();
        pA = b0; pB = a0; A = A0; B = B0;
        int backSteps = 0;
        while (true)
        {
            if (backSteps > guard) return false;
            int rr = Step(pA, pB, A, B, out int v, out int w, out int c, out int A2, out int B2);
            if (rr < 0)
            {
                fail = -rr;
                if (!partialLoops || fail == FailCross) return false;
                // The walk failed at once at a0, so a0 itself becomes the blunt start. Its vs
                // entry stays -1, which marks it as a blunt end.
                if (pB == a0) { tr.startKept = true; break; } // nothing of this end exists yet
                if (visitedPts.Contains(pB)) { fail = FailCross; return false; }
                visitedPts.Add(pB);
                backPts.Add(pB); backVs.Add(-1); backWs.Add(-1);
                tr.startKept = true;
                break;
            }
            // The seed point's wings are only known once the back walk leaves it, so they are
            // filled in at index 0.
            if (pB == a0) { tr.vs[0] = v; tr.ws[0] = w; }   // the seed point
            else
            {
                if (!visitedPts.Add(pB)) { fail = FailCross; return false; }
                backPts.Add(pB); backVs.Add(v); backWs.Add(w);
            }
            if (rr == 1) break;
            backA.Add(A2); backB.Add(B2); tr.edgeKeys.Add(Key(pB, c));
            pA = pB; pB = c; A = A2; B = B2;
            backSteps++;
        }

        if (backPts.Count > 0)
        {
            // The back walk collected points going away from the seed, so it is reversed to keep
            // pts in order along the loop.
            backPts.Reverse(); backVs.Reverse(); backWs.Reverse(); backA.Reverse(); backB.Reverse();
            tr.pts.InsertRange(0, backPts); tr.vs.InsertRange(0, backVs); tr.ws.InsertRange(0, backWs);
            tr.segA.InsertRange(0, backA); tr.segB.InsertRange(0, backB);
        }
        tr.closed = false;
        // An open loop has one span between each pair of neighbouring points. Any mismatch means
        // the two walks did not join up.
        if (tr.segA.Count != tr.pts.Count - 1) return false;
        int wings = 0;
        for (int i = 0; i < tr.vs.Count; i++) if (tr.vs[i] >= 0) wings++;
        if (wings == 0) return false;     // an edge loop that touches nothing is not one
        return true;
    }

    // ----- Evaluating a whole loop on the mesh as it stands -----

    static Vector3 QuadNormal(Vector3[] verts, LoopQuad q)
    {
        return MeshWinding.Unit(Vector3.Cross(verts[q.p[2]] - verts[q.p[0]], verts[q.p[3]] - verts[q.p[1]]));
    }

    // Checks a traced loop and reports its cost (the Max Error it would spend) and
    // whether it is lossy.
    static bool Evaluate(DecimateMeshEdit edit, LoopTrace tr, float cosTol, float cosBend, out float cost, out bool wasLossy)
    {
        cost = 0f; wasLossy = false;
        var verts = edit.verts;

        // A quad used twice by one loop cannot be merged.
        var segQuads = new HashSet<int>();
        for (int i = 0; i < tr.segA.Count; i++)
        {
            // Adding both quads of each span to one set also catches a span whose two sides are
            // the same quad.
            if (!segQuads.Add(tr.segA[i]) || !segQuads.Add(tr.segB[i])) { lastEndRefused++; lastEndTopo++; return false; }
        }

        // A bend sharper than Max Bend is always refused. A bend beyond Flat Within makes
        // the loop lossy; a bend beyond 0.5 degrees makes it not free, so the free
        // phases leave it for later.
        bool atTol = true;
        bool notFree = false;
        // A fixed 0.5° sets the free limit, apart from Flat Within. So a loop can be flat within
        // tolerance and still wait for the lossy phases, or pass as free while being lossy.
        float FREE_TOL = Mathf.Cos(0.5f * Mathf.Deg2Rad);
        float worstMove = 0f;   // farthest a loop point lies off the line between its neighbours

        for (int i = 0; i < tr.pts.Count; i++)
        {
            if (tr.vs[i] < 0) continue;                 // an end point of a partial loop has no turn of its own
            Vector3 pt = verts[tr.pts[i]];
            Vector3 pv = verts[tr.vs[i]];
            Vector3 pw = verts[tr.ws[i]];
            Vector3 u = MeshWinding.Unit(pt - pv);
            Vector3 x = MeshWinding.Unit(pw - pt);
            if (u == Vector3.zero || x == Vector3.zero) { lastBentRefused++; return false; }
            float d = Vector3.Dot(u, x);
            if (d < cosBend) { lastBentRefused++; return false; }   // sharper than maxBendDeg
            if (d < cosTol) atTol = false;
            if (d < FREE_TOL) notFree = true;
            Vector3 ab = pw - pv;
            float abMag = ab.magnitude;
            // The distance from pt to the line pv-pw. With pv = (0,0,0), pw = (2,0,0) and pt =
            // (1,0.1,0), move = 0.1.
            float move = abMag > 0f ? Vector3.Cross(pt - pv, ab).magnitude / abMag : (pt - pv).magnitude;
            if (move > worstMove) worstMove = move;
        }

        float worstErr = 0f;
        for (int i = 0; i < tr.segA.Count; i++)
        {
            var qa = quads[tr.segA[i]];
            var qb = quads[tr.segB[i]];
            if (qa.sub != qb.sub)
            {
                // two different materials either side of the loop - never merged
                lastEndRefused++;
                lastEndTopo++;
                return false;
            }
            Vector3 na = QuadNormal(verts, qa);
            Vector3 nb = QuadNormal(verts, qb);
            if (na == Vector3.zero || nb == Vector3.zero) { lastBentRefused++; return false; } // not a quad any more
            float d = Vector3.Dot(na, nb);
            if (d < cosBend) { lastBentRefused++; return false; }   // sharper than maxBendDeg
            if (d < cosTol) atTol = false;
            if (d < FREE_TOL) notFree = true;
            if (qa.err > worstErr) worstErr = qa.err;
            if (qb.err > worstErr) worstErr = qb.err;
        }
        // The cost adds this loop's own deviation to the worst error already held by the merged
        // quads it takes in, so error builds up across passes rather than resetting.
        cost = worstMove + worstErr;
        if (!atTol)
        {
            // A loop that is not flat needs Max Error above 0 and a cost within it. Such a loop is
            // counted as a bend refusal.
            if (maxError <= 0f || cost > maxError) { lastBentRefused++; return false; }
            wasLossy = true;
        }
        if (freeOnly && notFree) { lastNotFreeYet++; return false; }

        // UVs are checked last, after the geometry has passed. A curved, not-free loop gets the
        // relative UV tolerance.
        if (!UvOk(edit, tr, notFree)) return false;
        return true;
    }

    // Keep UVs. Both quads of a span must agree on each end's texture point, and where
    // the loop crosses a vertex, that point must lie in UV where its position between
    // the wing and the rail puts it (a curved loop is allowed a share of the UV span).
    static bool UvOk(DecimateMeshEdit edit, LoopTrace tr, bool curved)
    {
        var verts = edit.verts;
        if (checkUv && edit.uv != null)
        {
            var uv = edit.uv;
            for (int i = 0; i < tr.segA.Count; i++)
            {
                var qa = quads[tr.segA[i]];
                var qb = quads[tr.segB[i]];
                for (int end = 0; end < 2; end++)
                {
                    // end 0 before span i, end 1 after it
                    int ti = end == 0 ? i : tr.SegEndIndex(i);
                    int m = tr.pts[ti];
                    int wing = tr.vs[ti], rail = tr.ws[ti];
                    if (wing < 0)
                    {
                        int ea = qa.EntryOf(m), eb = qb.EntryOf(m);
                        if (ea < 0 || eb < 0) { lastEndRefused++; return false; }
                        // At a blunt end there is no wing, so only agreement between the two quads
                        // is checked.
                        if ((uv[ea] - uv[eb]).sqrMagnitude > uvTol * uvTol) { lastUvRefused++; return false; }
                        continue;
                    }

                    int eRa = qa.EntryOf(m), eRb = qb.EntryOf(m);       // the loop's own point
                    int eWa = qa.EntryOf(wing);                         // the wing, on qa
                    int eRailB = qb.EntryOf(rail);                      // the rail, on qb
                    if (eRa < 0 || eRb < 0 || eWa < 0 || eRailB < 0) { lastEndRefused++; return false; }
                    if ((uv[eRa] - uv[eRb]).sqrMagnitude > uvTol * uvTol) { lastUvRefused++; return false; }

                    var wPos = verts[wing];
                    var rPos = verts[rail];
                    var mPos = verts[m];

                    float dL = (mPos - wPos).magnitude;
                    float dR = (rPos - mPos).magnitude;
                    if (dL + dR <= 0f) { lastBentRefused++; return false; }
                    // tt is m's fraction of the way from wing to rail. With dL = 1 and dR = 3, tt
                    // = 0.25, so m's UV is expected a quarter of the way from the wing's UV to the
                    // rail's.
                    float tt = dL / (dL + dR);
                    var dd = uv[eRailB] - uv[eWa];
                    var projected = uv[eWa] + dd * tt;
                    // A curved loop may stray by uvRelTolCurved of the wing-to-rail UV span, but
                    // never by less than uvTol. With a span of 0.2 and 0.03, the allowance is
                    // 0.006.
                    float allow = curved ? Mathf.Max(uvTol, uvRelTolCurved * dd.magnitude) : uvTol;
                    if ((uv[eRa] - projected).sqrMagnitude > allow * allow)
                    { lastUvRefused++; return false; }
                }
            }
        }
        return true;
    }

    // ----- Merging, for real, once a loop passes the test -----

    // Builds one loop's merged quads (and, at a blunt end, its 5-sided faces) into
    // reusable lists.
    static bool BuildMerged(LoopTrace tr, List<LoopQuad> made, List<int[]> madeFive, float err)
    {
        made.Clear();
        madeFive.Clear();
        for (int i = 0; i < tr.segA.Count; i++)
        {
            var qa = quads[tr.segA[i]];
            var qb = quads[tr.segB[i]];
            int skm = i;                  // the span's starting end of the loop
            int sen = tr.SegEndIndex(i);  // and its finishing end
            bool skBlunt = tr.vs[skm] < 0;
            bool enBlunt = tr.vs[sen] < 0;
            // One span with both ends blunt has no crossing to fold in. The whole loop is then
            // refused, and nothing from the lists is used.
            if (skBlunt && enBlunt) return false; // a span with no crossing at either end - nothing to merge
            if (skBlunt || enBlunt)
            {
                // One end of the span is where a partial loop stops: qa takes in qb's far
                // corners and becomes a 5-sided face.
                int[] fu = FiveSided(qa, qb, skBlunt ? tr.pts[sen] : tr.pts[skm],
                    skBlunt ? tr.ws[sen] : tr.ws[skm], skBlunt ? tr.pts[skm] : tr.pts[sen]);
                if (fu == null) { return false; }
                madeFive.Add(fu);
                continue;
            }
            {
                var nq = new LoopQuad();
                // Each merged quad carries the loop's cost, which Evaluate adds to any later loop
                // that takes it in.
                nq.sub = qa.sub; nq.err = err;
                for (int t = 0; t < 4; t++)
                {
                    int pt = qa.p[t];
                    int sameSpan = pt == tr.pts[skm] ? skm : pt == tr.pts[sen] ? sen : -1;
                    // Corners of qa off the loop are kept; a corner on the loop is swapped for the
                    // rail point beyond it, taken from qb's entries.
                    if (sameSpan < 0) { nq.p[t] = pt; nq.e[t] = qa.e[t]; continue; }
                    int ws = tr.ws[sameSpan];
                    int slot = qb.EntryOf(ws);
                    if (slot < 0) return false; // not shared - leave the quad as it is
                    nq.p[t] = ws; nq.e[t] = slot;
                }
                // A merged quad with two corners on one point is degenerate.
                for (int a = 0; a < 4; a++)
                    for (int b = a + 1; b < 4; b++)
                        if (nq.p[a] == nq.p[b])
                            return false;
                made.Add(nq);
            }
        }
        return true;
    }

    // At a blunt end of a partial loop: the quad qa takes in qb's two far corners and
    // becomes a 5-sided face, given as 5 mesh entries (starting at k) and its material id.
    static int[] FiveSided(LoopQuad qa, LoopQuad qb, int r, int wr, int k)
    {
        // k = the loop's blunt end; r = the loop's point at the span's other end;
        // wr = the rail point beyond r.
        int n = qb.Neighbor(k, r);          // qb's far corner next to k
        int wEntry = qb.EntryOf(wr);
        int nEntry = qb.EntryOf(n);
        int p = qa.CornerOf(r);
        if (n < 0 || wEntry < 0 || nEntry < 0 || p < 0) return null;
        // qa's corners in order, with qb's two far corners in place of r
        var outp = new List<int>(5); var oute = new List<int>(5);
        // The two points from qb go in place of r in the order that keeps the face's winding.
        // Which one comes first depends on whether k follows r in qa.
        bool railFirst = qa.p[(p + 1) & 3] == k;
        for (int i = 0; i < 4; i++)
        {
            if (i == p)
            {
                if (railFirst)
                {
                    outp.Add(wr); oute.Add(wEntry);
                    outp.Add(n); oute.Add(nEntry);
                }
                else
                {
                    outp.Add(n); oute.Add(nEntry);
                    outp.Add(wr); oute.Add(wEntry);
                }
            }
            else
            {
                outp.Add(qa.p[i]); oute.Add(qa.e[i]);
            }
        }
        for (int i = 0; i < 5; i++)
            for (int j = i + 1; j < 5; j++)
                if (outp[i] == outp[j]) return null;
        int start = outp.IndexOf(k);
        if (start < 0) return null;
        var poly = new int[6];
        // The face starts at the blunt-end point k, and its entries are UV and mesh entries, not
        // canonical points.
        for (int i = 0; i < 5; i++) poly[i] = oute[(start + i) % 5];
        poly[5] = qa.sub;
        return poly;
    }

    // edge tables, rebuilt each pass
    static readonly Dictionary<long, int> edgeIndex = new Dictionary<long, int>();
    static readonly List<int> eq0 = new List<int>();     // an edge's quads: eq0, and eq1 (-1 = a border side)
    static readonly List<int> eq1 = new List<int>();
    static readonly List<int> ecount = new List<int>();
    static readonly List<long> ekeys = new List<long>();
    static int[] pq;     // per point: alive quads meeting there
    static bool[] foreign;// per vertex: whether any live triangle outside a quad touches it
    static readonly HashSet<int> visitedPts = new HashSet<int>();
}
