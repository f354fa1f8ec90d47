using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turn a loop of dots the player lays along a region's outline into a skeleton frame:
/// a plane through the loop, its axes, its extent in pixels and a mask filled from the loop.
/// </summary>
public static class SkeletonOutlineFit
{
    /// <summary>The dome sits this far inside the loop's own size.</summary>
    public const float DomeMargin = 0.15f;

    /// <summary>
    /// One loop becomes one frame. Returns null with <paramref name="problem"/> set when there are
    /// not enough dots, or when every dot is on one line (a line has no inside to cut into).
    /// </summary>
    public static SkeletonDecalMaker.Frame Fit(List<Vector3> pts, List<Vector3> normals,
        SkeletonSettings s, Vector3 fallbackNormal, out string problem)
    {
        problem = "";
        int n = pts != null ? pts.Count : 0;
        // A closing dot that repeats the first would add a zero-length edge and count one point
        // twice in the centroid, so it is dropped.
        if (n > 3 && (pts[n - 1] - pts[0]).sqrMagnitude < 1e-12f) n--;   // a drag that came back to the start
        if (n < 3) { problem = "the track needs at least three dots to make an outline"; return null; }

        Vector3 c = Vector3.zero;
        for (int i = 0; i < n; i++) c += pts[i];
        c /= n;

        Vector3 ns = Vector3.zero;
        if (normals != null) for (int i = 0; i < n && i < normals.Count; i++) ns += normals[i];
        Vector3 area = Vector3.zero;
        // Twice the loop's signed vector area; its direction is the loop's winding normal, used
        // when the dots carry too few normals.
        for (int i = 0; i < n; i++) area += Vector3.Cross(pts[i] - c, pts[(i + 1) % n] - c);

        Vector3 normal;
        // Unit normals summing to under a fifth of the dot count mostly cancel out, e.g. 10 dots
        // summing to length 1.5, so the winding normal is trusted instead.
        if (ns.sqrMagnitude > 1e-12f && ns.magnitude > n * 0.2f) normal = ns.normalized;
        else if (area.sqrMagnitude > 1e-20f) normal = area.normalized;
        else normal = (-fallbackNormal).normalized;
        // Whenever there are surface normals, the plate faces the same way they do.
        if (ns.sqrMagnitude > 1e-12f && Vector3.Dot(normal, ns) < 0f) normal = -normal;

        Vector3 seedRight = PbrDecalData.AnyPerpendicular(normal);
        Vector3 seedUp = Vector3.Cross(normal, seedRight).normalized;
        var flat = new List<Vector2>(n);
        for (int i = 0; i < n; i++)
        {
            Vector3 d = pts[i] - c;
            flat.Add(new Vector2(Vector3.Dot(d, seedRight), Vector3.Dot(d, seedUp)));
        }
        // Choose gives an angle in the seed basis, and the user's turnDeg is added on top before
        // right and up are rebuilt.
        float turn = SkeletonFrameAxis.Choose(flat, normal, seedRight, seedUp) + s.turnDeg * Mathf.Deg2Rad;
        Vector3 right = (seedRight * Mathf.Cos(turn) + seedUp * Mathf.Sin(turn)).normalized;
        Vector3 up = Vector3.Cross(normal, right).normalized;

        float uMin = float.PositiveInfinity, uMax = float.NegativeInfinity;
        float vMin = float.PositiveInfinity, vMax = float.NegativeInfinity, thick = 0f;
        for (int i = 0; i < n; i++)
        {
            Vector3 d = pts[i] - c;
            float u = Vector3.Dot(d, right), v = Vector3.Dot(d, up);
            float t = Mathf.Abs(Vector3.Dot(d, normal));
            // Two statements share each line; both always run, so min and max are updated
            // independently.
            if (u < uMin) uMin = u; if (u > uMax) uMax = u;
            if (v < vMin) vMin = v; if (v > vMax) vMax = v;
            if (t > thick) thick = t;
        }
        float su = uMax - uMin, sv = vMax - vMin;
        if (su < 1e-7f || sv < 1e-7f)
        {
            problem = "the track is a straight line seen from its surface - draw a loop round the area";
            return null;
        }

        var f = new SkeletonDecalMaker.Frame();
        f.planePoint = c; f.normal = normal; f.right = right; f.up = up;
        f.uMin = uMin; f.uMax = uMax; f.vMin = vMin; f.vMax = vMax;
        f.pad = 4;
        // The longer side spans detail minus both pads, never fewer than 16 pixels; e.g. detail
        // 256 gives 248 pixels across the longer side.
        f.pixel = Mathf.Max(su, sv) / Mathf.Max(16, s.detail - 2 * f.pad);
        f.w = Mathf.Max(8, Mathf.CeilToInt(su / f.pixel) + 2 * f.pad);
        f.h = Mathf.Max(8, Mathf.CeilToInt(sv / f.pixel) + 2 * f.pad);
        // Depth covers the loop's out-of-plane spread, a dome margin of 15% of the larger side,
        // and three pixels of slack.
        f.depthWorld = thick * 1.15f + Mathf.Max(su, sv) * DomeMargin + f.pixel * 3f;
        f.triangles = 0;

        var pix = new List<Vector2>(n);
        for (int i = 0; i < n; i++) pix.Add(SkeletonDecalMaker.ToPixel(f, pts[i]));
        f.mask = FillPolygon(pix, f.w, f.h);
        int fill = 0;
        for (int i = 0; i < f.mask.Length; i++) if (f.mask[i]) fill++;
        // Under 16 filled pixels leaves nothing for the pattern's distance checks to work with.
        if (fill < 16) { problem = "the outline encloses almost nothing"; return null; }
        return f;
    }

    /// <summary>
    /// Fill a closed polygon at pixel centres with the even-odd rule, so concave outlines
    /// keep their notches.
    /// </summary>
    public static bool[] FillPolygon(List<Vector2> poly, int w, int h)
    {
        var mask = new bool[w * h];
        int n = poly.Count;
        var xs = new List<float>();
        for (int y = 0; y < h; y++)
        {
            float py = y + 0.5f;
            xs.Clear();
            for (int i = 0; i < n; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % n];
                // Half-open test: a vertex exactly on the scanline counts for one edge only, so
                // crossings stay paired and horizontal edges add none.
                if ((a.y <= py && b.y > py) || (b.y <= py && a.y > py))
                    xs.Add(a.x + (py - a.y) / (b.y - a.y) * (b.x - a.x));
            }
            xs.Sort();
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                // Only pixels whose centre lies inside the span [xs[i], xs[i+1]] are set; spans
                // outside the image are clamped away.
                int x0 = Mathf.Max(0, Mathf.CeilToInt(xs[i] - 0.5f));
                int x1 = Mathf.Min(w - 1, Mathf.FloorToInt(xs[i + 1] - 0.5f));
                for (int x = x0; x <= x1; x++) mask[y * w + x] = true;
            }
        }
        return mask;
    }
}
