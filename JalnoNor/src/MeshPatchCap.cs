using System.Collections.Generic;
using UnityEngine;

// Plane-fit cap for a closed rim loop lying on a plane. This builds a disc whose points ARE the rim points
// (indices 0..n-1, so the boundary stays identical to the rim), ear-clips it, then adds interior points by
// splitting interior edges longer than the target length at their midpoints, with Delaunay flips after each pass.
// Interior points are relaxed in the plane, and their heights are set by inverse-distance weighting of the rim
// heights followed by a Laplacian smoothing.
// Returns false on degenerate input (a collapsed rim or a self-crossing one).
public static class MeshPatchCap
{
    public static int maxPoints = 8000;
    public static int splitPasses = 12;
    public static int flipPasses = 16;
    public static int relaxPasses = 4;
    public static int heightPasses = 150;
    public static string lastFail = "";
    public static int lastEars, lastFlips, lastSplits;

    // sign of the rim's signed area, so Orient is positive for turns in the rim's own winding sense
    static float sense = 1f;

    static float Orient(Vector3 a, Vector3 b, Vector3 c)
    {
        return ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x)) * sense;
    }

    // pts and tris are output (tris as a flat index list, 3 per triangle); rim is the single closed loop on the plane
    public static bool Build(List<Vector3> rim, float target, List<Vector3> pts, List<int> tris)
    {
        lastFail = "";
        lastEars = lastFlips = lastSplits = 0;
        pts.Clear(); tris.Clear();
        int n = rim.Count;
        if (n < 3) { lastFail = "rim under 3 points"; return false; }

        double area = 0;
        // Shoelace sum in double, giving twice the signed area; its sign is the rim's winding,
        // e.g. counter-clockwise gives positive.
        for (int i = 0, j = n - 1; i < n; j = i++) area += (double)rim[j].x * rim[i].y - (double)rim[i].x * rim[j].y;
        if (System.Math.Abs(area) < 1e-20) { lastFail = "rim has no area on the plane"; return false; }
        sense = area > 0 ? 1f : -1f;
        pts.AddRange(rim);
        // Corners turning less than this area-scaled tolerance count as flat and are not clipped,
        // so no near-zero slivers are produced.
        float eps = (float)System.Math.Abs(area) * 1e-9f;

        var poly = new List<int>(n);
        for (int i = 0; i < n; i++) poly.Add(i);
        int guard = 0, start = 0;
        while (poly.Count > 3)
        {
            // Each clip removes one corner, so a bound of about n squared scans can only be passed
            // when clipping loops without making progress.
            if (++guard > n * n + 100) { lastFail = "ear clip stuck (the rim crosses itself on the plane)"; return false; }
            int m = poly.Count;
            bool clipped = false;
            for (int k = 0; k < m; k++)
            {
                int idx = (start + k) % m;
                int a = poly[(idx - 1 + m) % m], b = poly[idx], c = poly[(idx + 1) % m];
                // Only corners turning strictly in the rim's own sense can be ears; reflex and
                // flat corners are skipped.
                if (Orient(pts[a], pts[b], pts[c]) <= eps) continue;
                bool bare = true;
                for (int q = 0; q < m; q++)
                {
                    int v = poly[q];
                    if (v == a || v == b || v == c) continue;
                    Vector3 pv = pts[v]; // a point duplicating an ear corner does not block the ear
                    if (pv.x == pts[a].x && pv.y == pts[a].y) continue;
                    if (pv.x == pts[c].x && pv.y == pts[c].y) continue;
                    // A point on the ear's boundary counts as inside and blocks the ear, which
                    // keeps triangles from touching the rest of the rim.
                    if (Orient(pts[a], pts[b], pv) >= 0 && Orient(pts[b], pts[c], pv) >= 0 && Orient(pts[c], pts[a], pv) >= 0)
                    { bare = false; break; }
                }
                if (!bare) continue;
                tris.Add(a); tris.Add(b); tris.Add(c);
                poly.RemoveAt(idx);
                lastEars++;
                // The next scan starts at the clipped slot, which now holds the following corner,
                // so clipping spreads around the rim and does not fan from one vertex.
                start = idx % (m - 1);
                clipped = true;
                break;
            }
            if (!clipped) { lastFail = "no ear left (the rim crosses itself on the plane)"; return false; }
        }
        // The three corners left form the last triangle, so n rim points always produce n minus 2
        // triangles.
        tris.Add(poly[0]); tris.Add(poly[1]); tris.Add(poly[2]);

        var rimEdge = new HashSet<long>();
        for (int i = 0; i < n; i++) rimEdge.Add(EKey(i, (i + 1) % n));
        // Ear clipping leaves long thin triangles, and splitting their long edges would spread
        // that poor shape.
        Flip(pts, tris, rimEdge); // flip before splitting too

        float t2 = target * target;
        for (int pass = 0; pass < splitPasses && target > 0f; pass++)
        {
            int did = SplitLong(pts, tris, rimEdge, t2);
            if (did == 0) break;
            Flip(pts, tris, rimEdge);
            if (pts.Count >= maxPoints) break;
        }

        Relax(pts, tris, n);
        Heights(pts, tris, n);
        return true;
    }

    /// <summary>
    /// Packs an undirected edge into one key with the smaller index in the high 32 bits, e.g. (5,2)
    /// and (2,5) both give 2&lt;&lt;32|5.
    /// </summary>
    static long EKey(int a, int b) { return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a; }

    static Dictionary<long, List<int>> EdgeMap(List<int> tris)
    {
        var m = new Dictionary<long, List<int>>();
        for (int t = 0; t * 3 + 2 < tris.Count; t++)
            for (int k = 0; k < 3; k++)
            {
                long e = EKey(tris[t * 3 + k], tris[t * 3 + (k + 1) % 3]);
                List<int> lst;
                if (!m.TryGetValue(e, out lst)) { lst = new List<int>(2); m[e] = lst; }
                lst.Add(t);
            }
        return m;
    }

    static int Third(List<int> tris, int t, int a, int b)
    {
        for (int k = 0; k < 3; k++) { int v = tris[t * 3 + k]; if (v != a && v != b) return v; }
        return -1;
    }

    /// <summary>
    /// Tests for the directed edge a-&gt;b in triangle t; the two triangles sharing an interior
    /// edge run it in opposite directions.
    /// </summary>
    static bool Runs(List<int> tris, int t, int a, int b)
    {
        for (int k = 0; k < 3; k++) if (tris[t * 3 + k] == a && tris[t * 3 + (k + 1) % 3] == b) return true;
        return false;
    }

    static void SetTri(List<int> tris, int t, int a, int b, int c)
    {
        tris[t * 3] = a; tris[t * 3 + 1] = b; tris[t * 3 + 2] = c;
    }

    // in-circle test: true when d lies strictly inside the circumcircle of a, b, c (taken in the rim's winding sense)
    static bool InCircle(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        double ax = a.x - d.x, ay = a.y - d.y;
        double bx = b.x - d.x, by = b.y - d.y;
        double cx = c.x - d.x, cy = c.y - d.y;
        double det = (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay)
                   + (cx * cx + cy * cy) * (ax * by - bx * ay);
        // Multiplying by the sense makes a rim wound either way use the same test, and the small
        // threshold stops cocircular points from flipping back and forth.
        return det * sense > 1e-30;
    }

    // Delaunay flip sweep: an interior edge shared by two triangles flips when the far apex of one lies inside the
    // circumcircle of the other. Triangles touching a flipped edge are locked for the rest of the pass, which keeps
    // every swap a clean diagonal switch. Rim edges never flip.
    static void Flip(List<Vector3> pts, List<int> tris, HashSet<long> rimEdge)
    {
        for (int pass = 0; pass < flipPasses; pass++)
        {
            var em = EdgeMap(tris);
            var dirty = new HashSet<int>();
            int did = 0;
            foreach (var kv in em)
            {
                if (kv.Value.Count != 2 || rimEdge.Contains(kv.Key)) continue;
                int t0 = kv.Value[0], t1 = kv.Value[1];
                if (dirty.Contains(t0) || dirty.Contains(t1)) continue;
                // Decodes the edge key back into its two vertices, the smaller index in the high
                // half.
                int p = (int)(kv.Key >> 32), q = (int)(kv.Key & 0xFFFFFFFFL);
                if (!Runs(tris, t0, p, q)) { int s = p; p = q; q = s; }
                if (!Runs(tris, t0, p, q) || !Runs(tris, t1, q, p)) continue;
                int r = Third(tris, t0, p, q), s2 = Third(tris, t1, p, q);
                if (r < 0 || s2 < 0 || r == s2) continue;
                if (!InCircle(pts[p], pts[q], pts[r], pts[s2])) continue;
                if (Orient(pts[r], pts[p], pts[s2]) <= 0) continue; // flipped quad must be strictly convex
                if (Orient(pts[s2], pts[q], pts[r]) <= 0) continue;
                // Both new triangles keep the winding of the original pair, which the convexity
                // checks above guarantee.
                SetTri(tris, t0, r, p, s2);
                SetTri(tris, t1, s2, q, r);
                dirty.Add(t0); dirty.Add(t1);
                did++;
            }
            lastFlips += did;
            if (did == 0) break;
        }
    }

    // one split sweep: every interior edge longer than the target is split at its midpoint, dividing both adjacent
    // triangles in two; a triangle is split at most once per sweep, and the sweep stops at the point budget
    static int SplitLong(List<Vector3> pts, List<int> tris, HashSet<long> rimEdge, float t2)
    {
        var em = EdgeMap(tris);
        var keys = new List<long>();
        var lens = new List<float>();
        foreach (var kv in em)
        {
            if (kv.Value.Count != 2 || rimEdge.Contains(kv.Key)) continue;
            int p = (int)(kv.Key >> 32), q = (int)(kv.Key & 0xFFFFFFFFL);
            float dx = pts[p].x - pts[q].x, dy = pts[p].y - pts[q].y;
            float len = dx * dx + dy * dy;
            if (len <= t2) continue;
            keys.Add(kv.Key); lens.Add(len);
        }
        if (keys.Count == 0) return 0;
        var ek = keys.ToArray();
        // Array.Sort sorts the keys by the lengths array it is given, so walking ek from the end
        // visits the longest edges first.
        System.Array.Sort(lens.ToArray(), ek); // ascending; split the longest first so a point budget always serves them
        var busy = new HashSet<int>();
        int did = 0;
        for (int i = ek.Length - 1; i >= 0; i--)
        {
            if (pts.Count >= maxPoints) break;
            var tl = em[ek[i]];
            int t0 = tl[0], t1 = tl[1];
            if (busy.Contains(t0) || busy.Contains(t1)) continue;
            int p = (int)(ek[i] >> 32), q = (int)(ek[i] & 0xFFFFFFFFL);
            if (!Runs(tris, t0, p, q)) { int s = p; p = q; q = s; }
            if (!Runs(tris, t0, p, q) || !Runs(tris, t1, q, p)) continue;
            int r = Third(tris, t0, p, q), s2 = Third(tris, t1, p, q);
            int id = pts.Count;
            // Midpoints are placed in the plane only; the z given here is overwritten later by
            // Heights.
            pts.Add((pts[p] + pts[q]) * 0.5f);
            // t0 and t1 are reused in place and two new triangles are added, so existing triangle
            // indices stay valid during the sweep.
            SetTri(tris, t0, p, id, r);
            tris.Add(id); tris.Add(q); tris.Add(r);
            SetTri(tris, t1, q, id, s2);
            tris.Add(id); tris.Add(p); tris.Add(s2);
            busy.Add(t0); busy.Add(t1);
            did++;
        }
        lastSplits += did;
        return did;
    }

    static List<int>[] Rings(int count, List<int> tris)
    {
        var nb = new List<int>[count];
        for (int i = 0; i < count; i++) nb[i] = new List<int>(6);
        for (int t = 0; t * 3 + 2 < tris.Count; t++)
            for (int k = 0; k < 3; k++)
            {
                int a = tris[t * 3 + k], b = tris[t * 3 + (k + 1) % 3];
                if (!nb[a].Contains(b)) nb[a].Add(b);
                if (!nb[b].Contains(a)) nb[b].Add(a);
            }
        return nb;
    }

    // uniform Laplacian relax of interior points only (rim locked): xy becomes the average of its neighbour ring;
    // a move that would fold any incident triangle is reverted
    static void Relax(List<Vector3> pts, List<int> tris, int rimCount)
    {
        if (pts.Count <= rimCount) return;
        var nb = Rings(pts.Count, tris);
        var inc = new List<int>[pts.Count];
        for (int i = 0; i < pts.Count; i++) inc[i] = new List<int>(6);
        for (int t = 0; t * 3 + 2 < tris.Count; t++)
            for (int k = 0; k < 3; k++) inc[tris[t * 3 + k]].Add(t);
        for (int pass = 0; pass < relaxPasses; pass++)
        {
            for (int i = rimCount; i < pts.Count; i++)
            {
                if (nb[i].Count == 0) continue;
                float sx = 0, sy = 0;
                for (int k = 0; k < nb[i].Count; k++) { sx += pts[nb[i][k]].x; sy += pts[nb[i][k]].y; }
                Vector3 old = pts[i];
                // Averaging only x and y; z is left as is because Heights sets it afterwards.
                pts[i] = new Vector3(sx / nb[i].Count, sy / nb[i].Count, old.z);
                bool bad = false;
                for (int k = 0; k < inc[i].Count; k++)
                {
                    int tri = inc[i][k];
                    // Any incident triangle that is flat or reversed after the move would fold the
                    // cap, so the old position is restored.
                    if (Orient(pts[tris[tri * 3]], pts[tris[tri * 3 + 1]], pts[tris[tri * 3 + 2]]) <= 0) { bad = true; break; }
                }
                if (bad) pts[i] = old;
            }
        }
    }

    static void Heights(List<Vector3> pts, List<int> tris, int rimCount)
    {
        if (pts.Count <= rimCount) return;
        for (int i = rimCount; i < pts.Count; i++)
        {
            double sw = 0, sz = 0;
            for (int r = 0; r < rimCount; r++)
            {
                float dx = pts[i].x - pts[r].x, dy = pts[i].y - pts[r].y;
                // Inverse squared distance weights; the tiny term keeps a point lying exactly on a
                // rim point from dividing by zero.
                double w = 1.0 / (dx * dx + dy * dy + 1e-20);
                sw += w; sz += w * pts[r].z;
            }
            pts[i] = new Vector3(pts[i].x, pts[i].y, (float)(sz / sw));
        }
        var nb = Rings(pts.Count, tris);
        // Rim heights stay fixed while interior points average their neighbours in place, so
        // heights smooth from the rim inward; 150 passes bring it close to a harmonic fill.
        for (int pass = 0; pass < heightPasses; pass++)
        {
            for (int i = rimCount; i < pts.Count; i++)
            {
                if (nb[i].Count == 0) continue;
                float s = 0;
                for (int k = 0; k < nb[i].Count; k++) s += pts[nb[i][k]].z;
                pts[i] = new Vector3(pts[i].x, pts[i].y, s / nb[i].Count);
            }
        }
    }
}
