using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Planar parameterization of a triangle patch by least-squares conformal maps (LSCM): lays the
/// patch flat while keeping each triangle's angles as well as it can.
///
/// The start is the patch projected onto the plane of N. Two corners are pinned: the farthest
/// apart pair on the outline. The remaining corners are solved by conjugate gradients on the
/// normal equations of the conformal energy. The result is scaled so its area matches the patch's
/// world area, and rejected (null, with lastFail set) if any triangle ends up with the opposite
/// orientation of the first one or the whole has no area.
///
/// Per triangle, with corner 1 at the origin, corner 2 at (bp, 0) along the first edge and corner
/// 3 in that frame, two rows are written, each with six entries (x and y of the three corners).
/// </summary>
public static class DecimatePatchFlattener
{
    public static int maxIterations = 3000;
    public static float tolerance = 1e-7f;

    public static int lastIterations;  // test hook
    public static float lastStretch;   // scale applied to bring the result to world size
    public static string lastFail = "";  // why a null came back, for the test print

    // N is the plane normal the patch is projected onto for the starting layout.
    public static Dictionary<int, Vector2> Flatten(DecimateMeshEdit edit, List<int> patch, Vector3 N,
        List<int> outline)
    {
        lastFail = "";
        lastIterations = 0;
        lastStretch = 0f;

        var idx = new Dictionary<int, int>();
        var cornerOf = new List<int>();
        for (int q = 0; q < patch.Count; q++)
            for (int v = 0; v < 3; v++)
            {
                int c = edit.CanonCorner(patch[q], v);
                if (!idx.ContainsKey(c))
                {
                    idx[c] = cornerOf.Count;
                    cornerOf.Add(c);
                }
            }
        int n = cornerOf.Count;
        // Any axis not parallel to N works; up is swapped for right when N is close to vertical so
        // the cross product does not collapse.
        Vector3 tangent = Vector3.Cross(N,
            Mathf.Abs(N.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 bitangent = Vector3.Cross(N, tangent).normalized;
        var pos = new double[2 * n];
        for (int k = 0; k < n; k++)
        {
            Vector3 p = edit.world[cornerOf[k]];
            pos[2 * k] = Vector3.Dot(p, tangent);
            pos[2 * k + 1] = Vector3.Dot(p, bitangent);
        }

        // If outline is empty this index throws; the pin search assumes at least one outline
        // corner.
        int p0 = idx[outline[0]], p1 = p0;
        double best = -1.0;
        // For long outlines only every step-th start corner is tried, so a 640-corner outline
        // tests 64 start points against all later corners.
        int step = Mathf.Max(1, outline.Count / 64);
        for (int ai = 0; ai < outline.Count; ai += step)
            for (int oi = ai + 1; oi < outline.Count; oi++)
            {
                int a = idx[outline[ai]], b = idx[outline[oi]];
                double d = (edit.world[cornerOf[a]] - edit.world[cornerOf[b]]).sqrMagnitude;
                if (d > best) { best = d; p0 = a; p1 = b; }
            }
        // Fewer than two distinct outline corners leaves nothing to pin, and the system would have
        // no unique solution.
        if (p0 == p1)
        {
            lastFail = "no pins";
            return null;
        }
        var pinned = new bool[n];
        pinned[p0] = true;
        pinned[p1] = true;

        int rows = 2 * patch.Count;
        int[] rcol = new int[rows * 6];
        double[] rval = new double[rows * 6];
        for (int q = 0; q < patch.Count; q++)
        {
            int t = patch[q];
            int i0 = idx[edit.CanonCorner(t, 0)];
            int i1 = idx[edit.CanonCorner(t, 1)];
            int i2 = idx[edit.CanonCorner(t, 2)];
            Vector3 a3 = edit.world[cornerOf[i0]];
            Vector3 b3 = edit.world[cornerOf[i1]];
            Vector3 c3 = edit.world[cornerOf[i2]];
            Vector3 e1 = b3 - a3;
            float bp = e1.magnitude;
            Vector3 raw = Vector3.Cross(e1, c3 - a3);
            float sa = raw.magnitude;
            if (bp < 1e-20f || sa < 1e-20f)
            {
                // Degenerate triangle: it contributes no energy, so no quadric rows.
                // Zeroed (not short) so MulAtA can blindly walk 6 entries per row.
                for (int z = 0; z < 12; z++) { rcol[q * 12 + z] = 0; rval[q * 12 + z] = 0.0; }
                continue;
            }
            e1 /= bp;
            Vector3 e0 = Vector3.Cross(raw / sa, e1);
            double x1 = 0.0, y1 = 0.0;
            double x2 = bp, y2 = 0.0;
            double x3 = Vector3.Dot(c3 - a3, e1);
            double y3 = Vector3.Dot(c3 - a3, e0);
            // Scaling by 1/sqrt(twice the area) weights each triangle's energy by its area.
            double s = 1.0 / System.Math.Sqrt((double)sa);
            // These are the corner gradients of the local frame; the two rows below are the two
            // conformal conditions, with u paired against -v and v against u.
            double[] gu = { (x3 - x2) * s, (x1 - x3) * s, (x2 - x1) * s };
            double[] gv = { (y3 - y2) * s, (y1 - y3) * s, (y2 - y1) * s };
            int[] vs = { i0, i1, i2 };
            for (int v = 0; v < 3; v++)
            {
                rcol[q * 12 + v * 2] = 2 * vs[v];
                rval[q * 12 + v * 2] = gu[v];
                rcol[q * 12 + v * 2 + 1] = 2 * vs[v] + 1;
                rval[q * 12 + v * 2 + 1] = -gv[v];
                rcol[q * 12 + 6 + v * 2] = 2 * vs[v];
                rval[q * 12 + 6 + v * 2] = gv[v];
                rcol[q * 12 + 6 + v * 2 + 1] = 2 * vs[v] + 1;
                rval[q * 12 + 6 + v * 2 + 1] = gu[v];
            }
        }

        int D = 2 * n;
        var free = new bool[D];
        for (int v = 0; v < n; v++)
        {
            free[2 * v] = !pinned[v];
            free[2 * v + 1] = !pinned[v];
        }
        double[] r = new double[D];
        double[] dir = new double[D];
        double[] adir = new double[D];
        double[] tmp = new double[rows];

        MulAtA(rcol, rval, rows, pos, tmp, r);
        // Starting residual is minus the gradient at the projected layout, with pinned coordinates
        // held at their projected positions.
        for (int k = 0; k < D; k++) r[k] = free[k] ? -r[k] : 0.0;
        System.Array.Copy(r, dir, D);
        double rr = Dot(r, r, D);
        double rr0 = rr;

        int iter = 0;
        // Stops when the residual norm has fallen by the tolerance factor from its start, or after
        // maxIterations; the floor 1e-30 keeps an already-solved start from looping.
        for (; iter < maxIterations && rr > tolerance * tolerance * System.Math.Max(1e-30, rr0); iter++)
        {
            // Conjugate gradients, restricted to the free coordinates.
            MulAtA(rcol, rval, rows, dir, tmp, adir);
            // Masking here keeps pinned coordinates out of every update, so the pins never move.
            for (int k = 0; k < D; k++)
                if (!free[k]) adir[k] = 0.0;
            double dAd = Dot(dir, adir, D);
            // No curvature left along dir, so a further step would divide by almost nothing.
            if (dAd <= 1e-300) break;
            double alpha = rr / dAd;
            for (int k = 0; k < D; k++)
            {
                pos[k] += alpha * dir[k];
                r[k] -= alpha * adir[k];
            }
            double rrNew = Dot(r, r, D);
            double beta = rrNew / rr;
            rr = rrNew;
            for (int k = 0; k < D; k++) dir[k] = r[k] + beta * dir[k];
        }
        lastIterations = iter;

        // Either orientation is accepted, but every triangle must share the first one's.
        double sum = 0.0, sumA = 0.0;
        float sgn = 0f;
        for (int q = 0; q < patch.Count; q++)
        {
            int t = patch[q];
            int i0 = idx[edit.CanonCorner(t, 0)];
            int i1 = idx[edit.CanonCorner(t, 1)];
            int i2 = idx[edit.CanonCorner(t, 2)];
            // Accumulates twice the world area, matching sa below, which is also twice the flat
            // area.
            sum += Vector3.Cross(edit.world[cornerOf[i1]] - edit.world[cornerOf[i0]],
                edit.world[cornerOf[i2]] - edit.world[cornerOf[i0]]).magnitude;
            double sa = (pos[2 * i1] - pos[2 * i0]) * (pos[2 * i2 + 1] - pos[2 * i0 + 1])
                      - (pos[2 * i1 + 1] - pos[2 * i0 + 1]) * (pos[2 * i2] - pos[2 * i0]);
            if (q == 0) sgn = sa >= 0.0 ? 1f : -1f;
            // Flipped against the first triangle, or zero area, is unusable.
            if (sa * sgn <= 0.0)
            {
                lastFail = "the unrolled patch folds";
                return null;
            }
            sumA += System.Math.Abs(sa);
        }
        if (sumA <= 0.0)
        {
            lastFail = "the unrolled patch has no area";
            return null;
        }
        // Area scales with the square of length, so the square root gives the length factor; flat
        // area 4 against world area 16 gives stretch 2.
        double stretch = System.Math.Sqrt(sum / sumA);
        lastStretch = (float)stretch;
        var flat = new Dictionary<int, Vector2>(n);
        for (int k = 0; k < n; k++)
            flat[cornerOf[k]] = new Vector2((float)(pos[2 * k] * stretch), (float)(pos[2 * k + 1] * stretch));
        return flat;
    }

    /// <summary>
    /// Computes y = A^T (A x) in two passes over the six-entry rows; tmp must hold rows entries and
    /// is overwritten.
    /// </summary>
    private static void MulAtA(int[] col, double[] val, int rows, double[] x, double[] tmp, double[] y)
    {
        for (int r = 0; r < rows; r++)
        {
            double s = 0.0;
            int o = r * 6;
            for (int u = 0; u < 6; u++) s += val[o + u] * x[col[o + u]];
            tmp[r] = s;
        }
        System.Array.Clear(y, 0, y.Length);
        for (int r = 0; r < rows; r++)
        {
            int o = r * 6;
            double tr = tmp[r];
            // Zero rows, such as degenerate triangles, add nothing and are skipped.
            if (tr == 0.0) continue;
            for (int u = 0; u < 6; u++) y[col[o + u]] += val[o + u] * tr;
        }
    }

    private static double Dot(double[] a, double[] b, int n)
    {
        double s = 0.0;
        for (int i = 0; i < n; i++) s += a[i] * b[i];
        return s;
    }
}
