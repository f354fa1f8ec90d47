using UnityEngine;

/// Chooses which way a quad's four corners run around its plane.
///
/// Four corners can be joined in three distinct cyclic orders after the first
/// one. The order with the largest area is the one whose rim does not cross
/// itself.
public static class RetopoQuadOrder
{
    /// Returns the order in which {p0,p1,p2,p3} run around the quad's rim.
    /// `lockFirstEdge` keeps (p0,p1) as one of its rim edges. Of the allowed
    /// orders the one with the largest shoelace area is returned. `planeNormal`
    /// is the quad's normal; degenerate normals are fitted from the corners
    /// themselves with Newell's method.
    public static int[] Best(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3,
                             Vector3 planeNormal, bool lockFirstEdge)
    {
        Vector3[] p = new Vector3[4];
        p[0] = p0;
        p[1] = p1;
        p[2] = p2;
        p[3] = p3;

        Vector3 n = planeNormal;
        if (n.sqrMagnitude < 1e-12f)
        {
            // Fit from the quad's corners.
            n = FitNormal(p);
        }
        // FitNormal returns zero when the corners collapse, so a fixed axis keeps the area measure
        // defined.
        if (n.sqrMagnitude < 1e-12f)
        {
            n = Vector3.up;  // only reachable when all four points coincide
        }
        n = n.normalized;

        // The distinct cyclic orders after p0; with the first edge locked, only
        // the two that keep p0-p1 on the rim.
        int[][] perms = lockFirstEdge
            ? new int[][] { new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 3, 2 } }
            : new int[][] { new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 3, 2 }, new int[] { 0, 2, 1, 3 } };

        // Pick the order with the largest area: a self-crossing rim has a
        // smaller one.
        int[] best = perms[0];
        // Starts below zero so the first order always wins even when every area is zero.
        float bestArea = -1f;
        for (int i = 0; i < perms.Length; i++)
        {
            // Each order's rim may run either way around n, so only the magnitude is compared.
            float a = Mathf.Abs(SignedArea(p, perms[i], n));
            // Strict comparison keeps the earlier order on a tie, so a flat quad returns 0,1,2,3.
            if (a > bestArea)
            {
                bestArea = a;
                best = perms[i];
            }
        }

        return best;
    }

    /// The chosen order as world points, for the patch builder.
    public static Vector3[] BestPoints(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3,
                                       Vector3 planeNormal, bool lockFirstEdge)
    {
        int[] order = Best(p0, p1, p2, p3, planeNormal, lockFirstEdge);
        Vector3[] src = new Vector3[4] { p0, p1, p2, p3 };
        Vector3[] outPts = new Vector3[4];
        for (int i = 0; i < 4; i++)
        {
            outPts[i] = src[order[i]];
        }
        return outPts;
    }

    /// Shoelace area of the polygon walked in `order`, measured along `n`.
    private static float SignedArea(Vector3[] p, int[] order, Vector3 n)
    {
        Vector3 sum = Vector3.zero;
        for (int i = 0; i < order.Length; i++)
        {
            Vector3 a = p[order[i]];
            Vector3 b = p[order[(i + 1) % order.Length]];
            // Summing the cross products of successive corners gives twice the polygon's vector
            // area, independent of where the origin is.
            sum += Vector3.Cross(a, b);
        }
        return Vector3.Dot(sum, n) * 0.5f;
    }

    /// Newell normal: the vector whose magnitude is twice the area of the
    /// polygon. Result is not normalised; callers treat a near-zero result
    /// as a collapsed polygon.
    public static Vector3 FitNormal(Vector3[] p)
    {
        if (p == null || p.Length < 3) return Vector3.zero;
        Vector3 normal = Vector3.zero;
        for (int i = 0; i < p.Length; i++)
        {
            Vector3 current = p[i];
            Vector3 next = p[(i + 1) % p.Length];
            // Each term uses the corner-pair differences and sums, so the result does not depend
            // on the origin either.
            normal.x += (current.y - next.y) * (current.z + next.z);
            normal.y += (current.z - next.z) * (current.x + next.x);
            normal.z += (current.x - next.x) * (current.y + next.y);
        }
        return normal;
    }
}
