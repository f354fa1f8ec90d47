/*
 * Turns the cut outlines into cap triangles in three steps. First it finds how deeply each loop is
 * nested, using point-in-polygon tests on its first point, and takes the smallest loop around it
 * as its parent. Each even-depth loop then becomes a counter-clockwise region, and its direct
 * child holes are merged in through bridge cuts. Ear clipping fills the resulting single ring.
 * Regions are handled one after another, and their triangles and forced-cut counts are added up.
 */
using System.Collections.Generic;

// Triangulates the flat cap of a cut: closed loops of point ids with their (u, v) positions in
// the cut plane. Loops nested an odd number of times are holes; each hole is bridged into the
// loop around it, then every region is ear-clipped. Triangles come out counter-clockwise in
// (u, v), so they face along u x v.
public static class PrintSliceCapper
{
    // Appends the triangles (point ids, three per triangle) to tris and returns how many ears had
    // to be cut without passing the ear test (degenerate or self-touching loops).
    public static int Triangulate(List<int[]> loopPoints, List<double[]> loopU, List<double[]> loopV, List<int> tris)
    {
        // loopPoints, loopU and loopV are parallel lists: for loop i, the three arrays index the
        // same points.
        int n = loopPoints.Count;
        int[] depth = new int[n];
        int[] parent = new int[n];
        double[] area = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Signed area is positive when a loop runs counter-clockwise in (u, v).
            area[i] = Area(loopU[i], loopV[i]);
            parent[i] = -1;
        }
        // depth counts the loops that contain loop i's first point. parent is the containing loop
        // with the smallest absolute area, which is the one directly around it. Only one point is
        // tested, so loops are taken not to cross each other.
        for (int i = 0; i < n; i++)
        {
            double bestArea = double.MaxValue;
            for (int j = 0; j < n; j++)
            {
                // An empty loop is never counted as inside anything; it keeps depth 0 and parent
                // -1.
                if (i == j || loopU[i].Length == 0) continue;
                if (!Inside(loopU[j], loopV[j], loopU[i][0], loopV[i][0])) continue;
                depth[i]++;
                double a = System.Math.Abs(area[j]);
                if (a < bestArea)
                {
                    bestArea = a;
                    parent[i] = j;
                }
            }
        }

        int forced = 0;
        for (int i = 0; i < n; i++)
        {
            // Odd depths are holes and are merged into their parent's region. Even depths (0, 2,
            // …) are regions of their own, so an island inside a hole gets its own cap.
            if (depth[i] % 2 != 0) continue;
            List<int> ids = new List<int>();
            List<double> us = new List<double>();
            List<double> vs = new List<double>();
            // The loop is kept as is when its area is non-negative and reversed otherwise, so
            // every region starts out counter-clockwise.
            AppendOriented(loopPoints[i], loopU[i], loopV[i], area[i] >= 0, ids, us, vs);

            List<int> holes = new List<int>();
            for (int h = 0; h < n; h++)
            {
                // Only children exactly one level deeper are this region's holes. Deeper loops are
                // handled as their own regions or holes.
                if (parent[h] == i && depth[h] == depth[i] + 1) holes.Add(h);
            }
            // Holes are bridged right-most first, so each bridge sees the ones already merged.
            holes.Sort((a, b) => MaxU(loopU[b]).CompareTo(MaxU(loopU[a])));
            foreach (int h in holes)
            {
                // Passing area < 0 as keep leaves clockwise holes as they are and reverses
                // counter-clockwise ones, so every hole runs opposite to its outer ring.
                Bridge(loopPoints[h], loopU[h], loopV[h], area[h] < 0, ids, us, vs);
            }
            forced += Clip(ids, us, vs, tris);
        }
        return forced;
    }

    static double Area(double[] u, double[] v)
    {
        double a = 0;
        // Shoelace formula, with j trailing i so the edge from the last point back to the first is
        // included. Example: (0,0), (1,0), (1,1), (0,1) gives 2 × 0.5 = 1.
        for (int i = 0, j = u.Length - 1; i < u.Length; j = i++) a += u[j] * v[i] - u[i] * v[j];
        return a * 0.5;
    }

    static bool Inside(double[] u, double[] v, double pu, double pv)
    {
        bool inside = false;
        for (int i = 0, j = u.Length - 1; i < u.Length; j = i++)
        {
            // Even-odd ray cast toward +u: each edge crossed to the right of the point flips the
            // result. The first test guarantees v[i] ≠ v[j], so the division never divides by
            // zero.
            if ((v[i] > pv) != (v[j] > pv) && pu < (u[j] - u[i]) * (pv - v[i]) / (v[j] - v[i]) + u[i]) inside = !inside;
        }
        return inside;
    }

    static double MaxU(double[] u)
    {
        // An empty loop returns double.MinValue, so it sorts last.
        double m = double.MinValue;
        for (int i = 0; i < u.Length; i++) if (u[i] > m) m = u[i];
        return m;
    }

    static void AppendOriented(int[] p, double[] u, double[] v, bool keep, List<int> ids, List<double> us, List<double> vs)
    {
        for (int k = 0; k < p.Length; k++)
        {
            // keep walks the points forward; otherwise it walks them backward.
            int i = keep ? k : p.Length - 1 - k;
            ids.Add(p[i]);
            us.Add(u[i]);
            vs.Add(v[i]);
        }
    }

    // Joins a hole (made clockwise) to the outer ring through a two-way cut from the hole's
    // right-most point to the nearest outer point that the cut can see.
    static void Bridge(int[] p, double[] u, double[] v, bool keep, List<int> ids, List<double> us, List<double> vs)
    {
        List<int> hid = new List<int>();
        List<double> hu = new List<double>();
        List<double> hv = new List<double>();
        AppendOriented(p, u, v, keep, hid, hu, hv);
        int start = 0;
        // The bridge starts at the hole's right-most point.
        for (int i = 1; i < hu.Count; i++) if (hu[i] > hu[start]) start = i;
        double mu = hu[start], mv = hv[start];

        int best = -1;
        double bestD = double.MaxValue;
        for (int i = 0; i < ids.Count; i++)
        {
            double du = us[i] - mu, dv = vs[i] - mv;
            double d = du * du + dv * dv;
            // Searches for the nearest point on the merged ring, which includes holes already
            // bridged, whose segment from the hole start crosses no ring edge.
            if (d >= bestD || !Visible(mu, mv, us[i], vs[i], us, vs)) continue;
            bestD = d;
            best = i;
        }
        if (best < 0)
        {
            // If no point is visible, the nearest point by distance alone is used.
            for (int i = 0; i < ids.Count; i++)
            {
                double du = us[i] - mu, dv = vs[i] - mv;
                double d = du * du + dv * dv;
                if (d < bestD) { bestD = d; best = i; }
            }
        }
        // best stays -1 only when the ring has no points.
        if (best < 0) return;

        List<int> nid = new List<int>();
        List<double> nu = new List<double>();
        List<double> nv = new List<double>();
        // k runs to hid.Count inclusive, so the hole's start point appears again at the end. After
        // a copy of the ring point is appended, the ring reads best, hole start, around the hole,
        // hole start, best, then continues. A 4-point hole inserts 6 entries.
        for (int k = 0; k <= hid.Count; k++)
        {
            int i = (start + k) % hid.Count;
            nid.Add(hid[i]); nu.Add(hu[i]); nv.Add(hv[i]);
        }
        nid.Add(ids[best]); nu.Add(us[best]); nv.Add(vs[best]);
        ids.InsertRange(best + 1, nid);
        us.InsertRange(best + 1, nu);
        vs.InsertRange(best + 1, nv);
    }

    static bool Visible(double au, double av, double bu, double bv, List<double> us, List<double> vs)
    {
        int n = us.Count;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            // Counts only proper crossings, where both products are strictly negative. A segment
            // that ends on a ring point or just touches an edge is not blocked.
            if (Cross(au, av, bu, bv, us[i], vs[i]) * Cross(au, av, bu, bv, us[j], vs[j]) < 0
                && Cross(us[i], vs[i], us[j], vs[j], au, av) * Cross(us[i], vs[i], us[j], vs[j], bu, bv) < 0)
            {
                return false;
            }
        }
        return true;
    }

    static double Cross(double au, double av, double bu, double bv, double cu, double cv)
    {
        // Positive when c lies to the left of the directed line from a to b, which is a
        // counter-clockwise turn.
        return (bu - au) * (cv - av) - (bv - av) * (cu - au);
    }

    static int Clip(List<int> ids, List<double> us, List<double> vs, List<int> tris)
    {
        List<int> ring = new List<int>();
        // ring holds indices into ids, us and vs. Each cut removes one entry, and the outer loop
        // stops when three are left.
        for (int i = 0; i < ids.Count; i++) ring.Add(i);
        int forced = 0;
        int guard = 0;
        while (ring.Count > 3)
        {
            int count = ring.Count;
            bool cut = false;
            for (int k = 0; k < count; k++)
            {
                // Tests corner b between its neighbours a and c. The first ear found is cut, and
                // the scan starts over on the smaller ring.
                int a = ring[(k + count - 1) % count], b = ring[k], c = ring[(k + 1) % count];
                if (!IsEar(a, b, c, ring, us, vs)) continue;
                Emit(ids, a, b, c, tris);
                ring.RemoveAt(k);
                cut = true;
                break;
            }
            if (!cut)
            {
                // No proper ear: cut the flattest corner so the loop still closes.
                int pick = 0;
                double bestArea = double.MaxValue;
                for (int k = 0; k < count; k++)
                {
                    int a = ring[(k + count - 1) % count], b = ring[k], c = ring[(k + 1) % count];
                    double ar = System.Math.Abs(Cross(us[a], vs[a], us[b], vs[b], us[c], vs[c]));
                    if (ar < bestArea) { bestArea = ar; pick = k; }
                }
                int pa = ring[(pick + count - 1) % count], pb = ring[pick], pc = ring[(pick + 1) % count];
                // The flattest corner's triangle is kept only if it turns counter-clockwise. The
                // corner is removed and counted as forced either way.
                if (Cross(us[pa], vs[pa], us[pb], vs[pb], us[pc], vs[pc]) > 0) Emit(ids, pa, pb, pc, tris);
                ring.RemoveAt(pick);
                forced++;
            }
            // Caps the number of passes at four times the starting point count, so a malformed
            // ring cannot loop forever.
            if (++guard > ids.Count * 4) break;
        }
        // The last three points make a triangle only if they turn counter-clockwise.
        if (ring.Count == 3 && Cross(us[ring[0]], vs[ring[0]], us[ring[1]], vs[ring[1]], us[ring[2]], vs[ring[2]]) > 0)
        {
            Emit(ids, ring[0], ring[1], ring[2], tris);
        }
        return forced;
    }

    static bool IsEar(int a, int b, int c, List<int> ring, List<double> us, List<double> vs)
    {
        // Reflex and collinear corners are never ears.
        if (Cross(us[a], vs[a], us[b], vs[b], us[c], vs[c]) <= 0) return false;
        foreach (int p in ring)
        {
            if (p == a || p == b || p == c) continue;
            // Bridge copies share a position with a corner; they don't block the ear.
            if ((us[p] == us[a] && vs[p] == vs[a]) || (us[p] == us[b] && vs[p] == vs[b]) || (us[p] == us[c] && vs[p] == vs[c])) continue;
            // Any point inside the triangle or on its edges blocks the ear, because the tests use
            // >= 0.
            if (Cross(us[a], vs[a], us[b], vs[b], us[p], vs[p]) >= 0
                && Cross(us[b], vs[b], us[c], vs[c], us[p], vs[p]) >= 0
                && Cross(us[c], vs[c], us[a], vs[a], us[p], vs[p]) >= 0)
            {
                return false;
            }
        }
        return true;
    }

    static void Emit(List<int> ids, int a, int b, int c, List<int> tris)
    {
        // Converts ring indices back into the caller's point ids.
        tris.Add(ids[a]);
        tris.Add(ids[b]);
        tris.Add(ids[c]);
    }
}
