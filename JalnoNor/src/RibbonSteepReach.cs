using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

// Limits a ribbon to the faces of a part it actually reaches without folding steeply away from
// the ribbon's own surface normal. Faces are found by walking outward from seed faces under the
// centreline through shared corners, and the chosen faces are copied into a mesh per part so
// each is drawn once.
public class RibbonSteepReach : MonoBehaviour
{
    public PathPieceLock pieceLock;
    public float widthMargin = 0.1f;
    public float seedRadius = 0.6f;            // fraction of the half width a seed may lie off the part

    public bool limiting = false;              // drawing from the limited meshes this pass
    public float lastAngle;                    // override angle in effect when last computed
    public int lastSeeds;                      // faces that met the test and seeded the walk
    public int lastTaken;                      // faces that will be painted
    public int lastSteepStops;                 // faces behind a steep section, skipped
    public int lastHolesFilled;                // enclosed steep faces painted anyway
    public int lastVisited;
    public float lastMs;
    public int computes;

    public int segmentWindow = 8;              // sections searched from the last answer
    public bool fillEnclosedHoles = true;      // paint steep faces whose every corner touches a taken face
    public int maxTrianglesPerPart = 4000000;  // safety valve for a hopelessly dense part

    private class PartSet
    {
        public MeshPiecePart part;
        public int[] partTris;                 // identity check against a rebuilt part
        public int[] cornerStart, cornerTris;  // CSR, welded corner -> faces
        public byte[] state;                   // 0 untouched, 1 taken, 2 unreached, 3 steep
        public bool[] taken;
        public List<int> touched = new List<int>();
        public List<int> takenList = new List<int>();
        public Mesh source, drawMesh;          // the upload cache
        public int[] subCount;
    }
    private readonly List<PartSet> sets = new List<PartSet>();
    private readonly List<int> queueTri = new List<int>();
    private readonly List<int> queueSeg = new List<int>();
    private readonly List<int> steepList = new List<int>();
    public string lastReport = "";

    private void OnDestroy()
    {
        for (int si = 0; si < sets.Count; si++) ReleaseSet(sets[si]);
        sets.Clear();
    }

    private static void ReleaseSet(PartSet s)
    {
        if (s != null && s.drawMesh != null) Object.Destroy(s.drawMesh);
        if (s != null) s.drawMesh = null;
    }

    public void Clear()
    {
        limiting = false;
    }

    // The faces a ribbon reaches, recomputed. True when the limiter ran this pass, so the caller
    // routes every dab through Draw. False leaves the pass on the ordinary path.
    public bool Compute(RibbonPathData d, IList<RibbonPathCurve> curves, HashSet<long> allowed)
    {
        limiting = false;
        if (d == null || !d.steepSkip || curves == null || curves.Count == 0) return false;
        float angle = Mathf.Clamp(d.steepAngle, 1f, 180f);
        if (angle >= 179.9f) return false;  // no limit left to apply
        if (pieceLock == null) pieceLock = PathPieceLock.Active;
        if (pieceLock == null || !pieceLock.EnsureParts()) return false;

        Stopwatch clock = Stopwatch.StartNew();
        float cosMax = Mathf.Cos(angle * Mathf.Deg2Rad);
        lastAngle = angle;
        lastSeeds = 0;
        lastTaken = 0;
        lastSteepStops = 0;
        lastHolesFilled = 0;
        lastVisited = 0;

        // Sets line up with the lock's parts by index; surplus sets release their draw mesh before
        // being dropped so no hidden mesh is left behind.
        while (sets.Count > pieceLock.parts.Count)
        {
            ReleaseSet(sets[sets.Count - 1]);
            sets.RemoveAt(sets.Count - 1);
        }
        while (sets.Count < pieceLock.parts.Count) sets.Add(new PartSet());

        for (int pi = 0; pi < pieceLock.parts.Count; pi++)
        {
            PartSet s = sets[pi];
            MeshPiecePart part = pieceLock.parts[pi];
            if (!Prepare(s, part)) continue;
            int tc = part.tris.Length / 3;
            // Taken flags persist across curves of one part so several ribbons can add to the same
            // face list; they are reset here once per pass.
            System.Array.Clear(s.taken, 0, tc);
            s.takenList.Clear();
            steepList.Clear();

            for (int ci = 0; ci < curves.Count; ci++)
            {
                RibbonPathCurve c = curves[ci];
                if (c == null || !c.Usable) continue;
                Walk(d, c, pi, s, allowed, cosMax);
            }

            if (fillEnclosedHoles) FillHoles(s);
            Upload(s);
            lastTaken += s.takenList.Count;
        }

        limiting = true;
        computes++;
        lastMs = (float)clock.Elapsed.TotalMilliseconds;
        lastReport = "steep " + Mathf.RoundToInt(angle) + " deg: " + lastSeeds + " seeds, "
            + lastTaken + " faces, " + lastSteepStops + " steep stops, " + lastHolesFilled
            + " holes, " + lastMs.ToString("0.0") + " ms";
        return true;
    }

    private bool Prepare(PartSet s, MeshPiecePart part)
    {
        if (part == null || part.tris == null || part.weldOf == null || part.worldVerts == null)
        {
            s.part = null;
            return false;
        }
        int tc = part.tris.Length / 3;
        // The cached adjacency is reused only while the part and its triangle array are the same
        // objects and the face count still matches; any rebuild of the part forces a fresh build.
        if (s.part == part && s.partTris == part.tris && s.state != null && s.state.Length == tc) return true;

        ReleaseSet(s);
        s.part = part;
        s.partTris = part.tris;
        s.state = new byte[tc];
        s.taken = new bool[tc];
        s.source = null;

        int uc = part.weldCount;
        // Counting sort into CSR: slot u+1 holds the count for welded corner u, and the prefix sum
        // turns counts into start offsets. Example: counts 2,1,3 become starts 0,2,3,6.
        s.cornerStart = new int[uc + 1];
        for (int t = 0; t < tc; t++)
            for (int i = 0; i < 3; i++) s.cornerStart[part.weldOf[part.tris[t * 3 + i]] + 1]++;
        for (int u = 0; u < uc; u++) s.cornerStart[u + 1] += s.cornerStart[u];
        // Each face appears once per corner, so the face list holds exactly three entries per
        // triangle.
        s.cornerTris = new int[tc * 3];
        int[] fill = new int[uc];
        for (int t = 0; t < tc; t++)
            for (int i = 0; i < 3; i++)
            {
                int u = part.weldOf[part.tris[t * 3 + i]];
                s.cornerTris[s.cornerStart[u] + fill[u]] = t;
                fill[u]++;
            }
        return true;
    }

    private void Walk(RibbonPathData d, RibbonPathCurve c, int partIndex, PartSet s,
        HashSet<long> allowed, float cosMax)
    {
        MeshPiecePart part = s.part;
        float width = RibbonPathBaker.WidthWorld(d, c);
        // Weld and Bevel corners can spill a full width past the centreline, other styles only
        // half; the margin is added on top of either.
        float reach = (((d.corner == RibbonPathData.CornerMiter
                      || d.corner == RibbonPathData.CornerBevel) ? width : width * 0.5f))
                    + width * widthMargin;
        // The seed search radius never drops below the lock's on-surface tolerance, so a very thin
        // ribbon can still find a face.
        float hit = Mathf.Max(width * 0.5f * seedRadius, pieceLock.OnSurface);
        int segs = SegmentCount(c);
        if (segs <= 0) return;
        bool gated = allowed != null && allowed.Count > 0;

        // The seeds: the nearest face under each knot that passes the test.
        s.touched.Clear();
        queueTri.Clear();
        queueSeg.Clear();
        for (int i = 0; i < c.Count; i++)
        {
            float frac;
            int t = part.NearestTriangle(c.pos[i], hit, -1, out frac);
            // A face already marked by this walk is skipped, so two knots over one face seed it
            // only once.
            if (t < 0 || s.state[t] != 0) continue;
            if (gated && !allowed.Contains(PathPieceLock.Key(partIndex, part.triIsland[t]))) continue;
            // Knot i starts its segment search at segment i, clamped because an open curve has one
            // segment fewer than knots.
            int seg = Mathf.Clamp(i, 0, segs - 1);
            int tested = Test(c, s, t, seg, segs, reach, cosMax, out seg);
            if (tested != 1) continue;
            Take(s, t);
            queueTri.Add(t);
            queueSeg.Add(seg);
            lastSeeds++;
        }

        // The flood. Every taken face passes the test on the way in, so everything queued is
        // allowed, reachable and not steep.
        int qi = 0;
        bool stopped = false;
        // Breadth-first over shared welded corners, so faces touching only at a corner still
        // connect across seams where vertices were split.
        while (qi < queueTri.Count && !stopped)
        {
            int t = queueTri[qi];
            int seg = queueSeg[qi];
            qi++;
            for (int i = 0; i < 3; i++)
            {
                int u = part.weldOf[part.tris[t * 3 + i]];
                for (int k = s.cornerStart[u]; k < s.cornerStart[u + 1]; k++)
                {
                    int n = s.cornerTris[k];
                    // Any marked state stops a revisit, so each face is tested at most once per
                    // walk and steep or unreached faces act as walls.
                    if (s.state[n] != 0) continue;
                    if (gated && !allowed.Contains(PathPieceLock.Key(partIndex, part.triIsland[n])))
                    { Mark(s, n, 2); continue; }
                    int nextSeg;
                    int ok = Test(c, s, n, seg, segs, reach, cosMax, out nextSeg);
                    lastVisited++;
                    if (ok == 1)
                    {
                        Take(s, n);
                        // Hitting the cap abandons the rest of the flood for this curve; faces
                        // already taken are kept.
                        if (s.takenList.Count >= maxTrianglesPerPart) { stopped = true; break; }
                        queueTri.Add(n);
                        queueSeg.Add(nextSeg);
                    }
                    else
                    {
                        Mark(s, n, (byte)ok);
                        if (ok == 3)
                        {
                            steepList.Add(n);
                            lastSteepStops++;
                        }
                    }
                }
            }
        }

        // States are scratch for one walk only; taken faces stay in the taken list.
        for (int i = 0; i < s.touched.Count; i++) s.state[s.touched[i]] = 0;
        s.touched.Clear();
    }

    private static void Mark(PartSet s, int t, byte v)
    {
        s.state[t] = v;
        s.touched.Add(t);
    }

    private static void Take(PartSet s, int t)
    {
        Mark(s, t, 1);
        if (!s.taken[t])
        {
            s.taken[t] = true;
            s.takenList.Add(t);
        }
    }

    private static int SegmentCount(RibbonPathCurve c)
    {
        int n = c.Count;
        if (n < 2) return 0;
        return c.closed ? n : n - 1;
    }

    // 1 = paint, 2 = outside the ribbon's reach, 3 = the face turns too steeply from the ribbon.
    private int Test(RibbonPathCurve c, PartSet s, int t, int hint, int segs, float reach,
        float cosMax, out int seg)
    {
        MeshPiecePart part = s.part;
        Vector3 v0 = part.worldVerts[part.tris[t * 3]];
        Vector3 v1 = part.worldVerts[part.tris[t * 3 + 1]];
        Vector3 v2 = part.worldVerts[part.tris[t * 3 + 2]];
        Vector3 centroid = (v0 + v1 + v2) / 3f;

        // Near the last answer first, then the whole path when that is not close enough.
        float far = Mathf.Sqrt(Mathf.Max((v0 - centroid).sqrMagnitude,
            Mathf.Max((v1 - centroid).sqrMagnitude, (v2 - centroid).sqrMagnitude)));
        float frac;
        // The search window is centred on the neighbour's segment; Nearest clamps it to the valid
        // range, so a hint near either end still works.
        float d0 = Nearest(c, centroid, hint - segmentWindow, hint + segmentWindow, segs, out seg, out frac);
        // The face's furthest corner may sit nearer the path than its centroid, so the centroid
        // distance is reduced by that corner radius before comparing with reach.
        if (d0 - far > reach)
        {
            float d1 = Nearest(c, centroid, 0, segs - 1, segs, out seg, out frac);
            if (d1 - far > reach) return 2;
        }

        Vector3 fn = Vector3.Cross(v1 - v0, v2 - v0);
        // Degenerate faces have no usable normal and are taken rather than blocking the flood.
        if (fn.sqrMagnitude < 1e-20f) return 1;
        fn.Normalize();

        // The ribbon normal is blended along the nearest segment; the modulo wraps the last
        // segment of a closed curve back to knot 0.
        Vector3 rn = Vector3.Lerp(c.nrm[seg], c.nrm[(seg + 1) % c.Count], frac);
        if (rn.sqrMagnitude < 1e-12f) return 1;
        rn.Normalize();
        float dot = Vector3.Dot(fn, rn);
        // Below 90 degrees the face's winding is ignored, so a face facing away is judged by its
        // tilt alone; at 90 or more the signed dot is kept so back-facing faces can still fail.
        if (cosMax > 0f) dot = Mathf.Abs(dot);
        // Written as a negated comparison so a NaN dot also counts as steep.
        if (!(dot >= cosMax)) return 3;
        return 1;
    }

    private static float Nearest(RibbonPathCurve c, Vector3 p, int from, int to, int segs, out int seg, out float frac)
    {
        if (from < 0) from = 0;
        if (to > segs - 1) to = segs - 1;
        float best = float.MaxValue;
        seg = from;
        frac = 0f;
        for (int i = from; i <= to; i++)
        {
            Vector3 a = c.pos[i];
            Vector3 e = c.pos[(i + 1) % c.Count] - a;
            float el2 = e.sqrMagnitude;
            // Zero-length segments fall back to their start point instead of dividing by zero.
            float f = el2 > 1e-20f ? Mathf.Clamp01(Vector3.Dot(p - a, e) / el2) : 0f;
            float dd = (a + e * f - p).sqrMagnitude;
            if (dd < best) { best = dd; seg = i; frac = f; }
        }
        return Mathf.Sqrt(best);
    }

    // The holes: a steep face whose every corner touches a taken face is painted as well.
    private void FillHoles(PartSet s)
    {
        MeshPiecePart part = s.part;
        for (int k = 0; k < steepList.Count; k++)
        {
            int t = steepList[k];
            // A steep face may already have been taken by another curve's walk.
            if (s.taken[t]) continue;
            bool enclosed = true;
            for (int i = 0; i < 3 && enclosed; i++)
            {
                int u = part.weldOf[part.tris[t * 3 + i]];
                bool touches = false;
                for (int j = s.cornerStart[u]; j < s.cornerStart[u + 1]; j++)
                {
                    int n = s.cornerTris[j];
                    if (n == t || !s.taken[n]) continue;
                    touches = true;
                    break;
                }
                // One corner with no taken neighbour besides the face itself ends the check; the
                // face stays unpainted.
                enclosed = touches;
            }
            if (!enclosed) continue;
            s.taken[t] = true;
            s.takenList.Add(t);
            lastHolesFilled++;
        }
        steepList.Clear();
    }

    // A copy of the part's own mesh carrying only the faces decided above.
    private void Upload(PartSet s)
    {
        MeshPiecePart part = s.part;
        Mesh src = part.mesh;
        if (src == null) return;
        int subs = src.subMeshCount;
        // The draw mesh is rebuilt only when the source mesh object changes; otherwise only its
        // triangle lists are replaced each pass.
        if (s.drawMesh == null || s.source != src)
        {
            ReleaseSet(s);
            s.drawMesh = Instantiate(src);
            s.drawMesh.name = src.name + " (steep reach)";
            s.drawMesh.hideFlags = HideFlags.HideAndDontSave;
            // Source indices above 65535 do not fit 16-bit indices, so the copy switches to 32-bit
            // before new triangles are set.
            if (src.vertexCount > 65535) s.drawMesh.indexFormat = IndexFormat.UInt32;
            s.source = src;
        }

        List<int>[] buckets = new List<int>[subs];
        for (int i = 0; i < subs; i++) buckets[i] = new List<int>();
        for (int k = 0; k < s.takenList.Count; k++)
        {
            int t = s.takenList[k];
            int sub = part.triSubmesh[t];
            // Faces with a submesh index outside the source's range are dropped rather than
            // failing.
            if (sub < 0 || sub >= subs) continue;
            buckets[sub].Add(part.tris[t * 3]);
            buckets[sub].Add(part.tris[t * 3 + 1]);
            buckets[sub].Add(part.tris[t * 3 + 2]);
        }
        s.drawMesh.subMeshCount = subs;
        s.subCount = new int[subs];
        for (int i = 0; i < subs; i++)
        {
            // Bounds are not recalculated; the copy keeps the source's vertices and bounds.
            s.drawMesh.SetTriangles(buckets[i], i, false);
            s.subCount[i] = buckets[i].Count / 3;
        }
    }

    public bool PartHasAny(PaintManager pm, Mesh mesh)
    {
        PartSet s = SetFor(pm, mesh);
        if (s == null) return true;  // nothing decided for it: leave the ordinary path alone
        int sub = Mathf.Max(0, pm.SubMesh);
        return s.subCount != null && sub < s.subCount.Length && s.subCount[sub] > 0;
    }

    public bool Draw(PaintManager pm, Mesh mesh, Matrix4x4 m, int submesh)
    {
        PartSet s = SetFor(pm, mesh);
        if (s == null) return false;
        // True is returned even when the submesh is empty, so the caller still skips the ordinary
        // draw for a part the limiter decided.
        if (s.subCount != null && submesh < s.subCount.Length && s.subCount[submesh] > 0)
            Graphics.DrawMeshNow(s.drawMesh, m, submesh);
        return true;
    }

    private PartSet SetFor(PaintManager pm, Mesh mesh)
    {
        if (!limiting || pm == null || pieceLock == null) return null;
        int pi = pieceLock.PartIndex(pm.ObjectForPainting);
        if (pi < 0 || pi >= sets.Count) return null;
        PartSet s = sets[pi];
        // A set is used only when its copy was built from the exact mesh being painted; any
        // mismatch leaves that part to the ordinary path.
        if (s.part == null || s.drawMesh == null || s.source != mesh) return null;
        return s;
    }
}
