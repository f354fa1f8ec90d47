/*
 * Splits one 3D polygon into triangles by projecting it onto the axis plane that faces its Newell
 * normal most directly, then clipping convex corners whose triangle holds no other remaining
 * corner. Triangles and quads skip the projection. A near-zero projected area, or a ring where no
 * ear can be found, falls back to a fan. Index triples are appended to the caller's list, which is
 * never cleared, so several polygons can share one list.
 */
using System;
using System.Collections.Generic;

// Ear-clipping triangulation of one polygon given as xyz triples; the result holds
// corner indices into the polygon, three per triangle.
public static class BlendPolygonTriangulator
{
    public static void Triangulate(double[] pts, int n, List<int> result)
    {
        // Fewer than three corners add nothing at all.
        if (n < 3) return;
        if (n == 3)
        {
            result.Add(0); result.Add(1); result.Add(2);
            return;
        }
        // Quads are split along the 0-2 diagonal with no geometric test.
        if (n == 4)
        {
            result.Add(0); result.Add(1); result.Add(2);
            result.Add(0); result.Add(2); result.Add(3);
            return;
        }

        // Newell normal, to pick the projection plane
        double nx = 0.0, ny = 0.0, nz = 0.0;
        // Newell sums over all edges: for a unit square in the xy plane taken
        // (0,0),(1,0),(1,1),(0,1), nx = ny = 0 and nz = 2, which is twice the area.
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            double x0 = pts[3 * i], y0 = pts[3 * i + 1], z0 = pts[3 * i + 2];
            double x1 = pts[3 * j], y1 = pts[3 * j + 1], z1 = pts[3 * j + 2];
            nx += (y0 - y1) * (z0 + z1);
            ny += (z0 - z1) * (x0 + x1);
            nz += (x0 - x1) * (y0 + y1);
        }
        double ax = Math.Abs(nx), ay = Math.Abs(ny), az = Math.Abs(nz);

        double[] u = new double[n];
        double[] v = new double[n];
        for (int i = 0; i < n; i++)
        {
            double x = pts[3 * i], y = pts[3 * i + 1], z = pts[3 * i + 2];
            // Dropping the axis with the largest normal component keeps the most projected area;
            // ties go to x, then y. A polygon lying in the xy plane gets u = x and v = y.
            if (ax >= ay && ax >= az) { u[i] = y; v[i] = z; }
            else if (ay >= az) { u[i] = z; v[i] = x; }
            else { u[i] = x; v[i] = y; }
        }

        // Shoelace sum, giving twice the signed area of the projection. Its sign is the winding,
        // and the convexity and inside tests are multiplied by it so either winding works.
        double area = 0.0;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            area += u[i] * v[j] - u[j] * v[i];
        }
        // A near-zero area means collinear or degenerate corners; these get a plain fan from
        // corner 0 instead of ear clipping.
        if (Math.Abs(area) < 1e-18)
        {
            Fan(n, null, result);
            return;
        }
        double sense = area >= 0.0 ? 1 : -1;

        List<int> ring = new List<int>(n);
        for (int i = 0; i < n; i++) ring.Add(i);

        int guard = 0;
        // Each pass clips at most one ear and then rescans from the start of the ring. Only n-3
        // clips are needed to reach three corners, so the n*n cap just bounds the loop.
        while (ring.Count > 3 && guard++ <= n * n)
        {
            bool clipped = false;
            for (int i = 0; i < ring.Count; i++)
            {
                int prev = ring[(i + ring.Count - 1) % ring.Count];
                int cur = ring[i];
                int next = ring[(i + 1) % ring.Count];
                // Cross product of prev->cur and prev->next in the projection; multiplied by
                // sense, a positive value means cur is a convex corner in the polygon's own
                // winding.
                double cross = (u[cur] - u[prev]) * (v[next] - v[prev]) - (v[cur] - v[prev]) * (u[next] - u[prev]);
                if (cross * sense <= 1e-18) continue;   // reflex or degenerate corner

                bool blocked = false;
                // The ear is rejected if any other remaining corner lies inside its triangle or on
                // its edges.
                for (int k = 0; k < ring.Count; k++)
                {
                    int other = ring[k];
                    if (other != prev && other != cur && other != next &&
                        Inside(u[other], v[other], u[prev], v[prev], u[cur], v[cur], u[next], v[next], sense))
                    {
                        blocked = true;
                        break;
                    }
                }
                if (blocked) continue;

                result.Add(prev); result.Add(cur); result.Add(next);
                // Removing cur makes prev and next neighbours; the break restarts the scan on the
                // shortened ring.
                ring.RemoveAt(i);
                clipped = true;
                break;
            }
            // No clippable ear was found, for example in a self-intersecting ring, so the
            // remaining corners are fanned from ring[0] and the method ends.
            if (!clipped)
            {
                Fan(ring.Count, ring, result);
                return;
            }
        }
        // The last three corners make the final triangle. If the guard stopped the loop with more
        // corners left, nothing further is added.
        if (ring.Count == 3)
        {
            result.Add(ring[0]); result.Add(ring[1]); result.Add(ring[2]);
        }
    }

    /// <summary>
    /// Emits triangles (first, i, i+1) over count corners, so count 5 gives 3 triangles. With ring
    /// null the corner numbers are used directly; otherwise they index into ring.
    /// </summary>
    static void Fan(int count, List<int> ring, List<int> result)
    {
        for (int i = 1; i + 1 < count; i++)
        {
            result.Add(ring == null ? 0 : ring[0]);
            result.Add(ring == null ? i : ring[i]);
            result.Add(ring == null ? i + 1 : ring[i + 1]);
        }
    }

    /// <summary>
    /// Point-in-triangle test from three edge cross products scaled by the winding; all three
    /// non-negative means inside or on an edge.
    /// </summary>
    static bool Inside(double px, double py, double ax, double ay, double bx, double by, double cx, double cy, double sense)
    {
        double ab = ((bx - ax) * (py - ay) - (by - ay) * (px - ax)) * sense;
        double bc = ((cx - bx) * (py - by) - (cy - by) * (px - bx)) * sense;
        double ca = ((ax - cx) * (py - cy) - (ay - cy) * (px - cx)) * sense;
        return ab >= 0.0 && bc >= 0.0 && ca >= 0.0;
    }
}
