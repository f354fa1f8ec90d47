using System.Collections.Generic;

/// <summary>
/// Cleans up the cage around a freshly drawn face: every boundary edge of the new face gets a
/// small fill face until no fillable edge is left.
///
/// Iterative, never recursive: a work list of boundary edges drives the traversal, capped by
/// MaxFills and a safety counter.
/// </summary>
public static class RetopoFanCloser
{
    /// <summary>Hard stop on fills per commit.</summary>
    public const int MaxFills = 32;

    /// <summary>Fills added by the last CloseAround call.</summary>
    public static int LastFillCount;

    /// <summary>
    /// Closes every fillable boundary edge of a freshly drawn face. Cascades until the boundary
    /// admits no fill: each fill's other edges are checked in turn.
    /// </summary>
    public static int CloseAround(RetopoMeshBuilder builder, int[] faceIndices, bool quadMode)
    {
        LastFillCount = 0;
        if (builder == null || faceIndices == null || faceIndices.Length < 3) return 0;

        // Flat list of vertex pairs: entries 2k and 2k+1 make one edge, e.g. a triangle {4,7,9}
        // queues 4,7 | 7,9 | 9,4.
        var pending = new List<int>();
        for (int i = 0; i < faceIndices.Length; i++)
        {
            pending.Add(faceIndices[i]);
            pending.Add(faceIndices[(i + 1) % faceIndices.Length]);
        }

        int fills = 0;
        int safety = 0;
        // The safety counter bounds the loop even when every edge is refused, since refused edges
        // do not count toward MaxFills.
        while (pending.Count >= 2 && fills < MaxFills && safety < 256)
        {
            safety++;
            int x = pending[0];
            int y = pending[1];
            pending.RemoveRange(0, 2);

            int[] fill = FindFill(builder, x, y, quadMode);
            // AddFace may still reject the fill, and the edge is then dropped and never queued
            // again.
            if (fill == null || !builder.AddFace(fill)) continue;
            fills++;

            // The fill's other edges are new things to check.
            for (int i = 0; i < fill.Length; i++)
            {
                int p = fill[i];
                int n = fill[(i + 1) % fill.Length];
                // The shared edge is now covered on both sides, so only the fill's other edges are
                // queued.
                if ((p == x && n == y) || (p == y && n == x)) continue;
                pending.Add(p);
                pending.Add(n);
            }
        }

        LastFillCount = fills;
        return fills;
    }

    /// <summary>
    /// The fill for a boundary edge, or null when there is none to make. In quad mode a quad is
    /// tried first; otherwise, or when no quad fits, a triangle.
    /// </summary>
    public static int[] FindFill(RetopoMeshBuilder builder, int x, int y, bool quadMode)
    {
        // An edge that is already interior, or missing, gets no fill.
        if (builder == null || !builder.IsBoundaryEdge(x, y)) return null;

        if (quadMode)
        {
            int[] quad = FindQuadFill(builder, x, y);
            if (quad != null) return quad;
        }
        return FindTriangleFill(builder, x, y);
    }

    /// <summary>
    /// The single common neighbour of x and y that closes a triangle on a real boundary. Ambiguous
    /// edges are refused rather than guessed at.
    /// </summary>
    public static int[] FindTriangleFill(RetopoMeshBuilder builder, int x, int y)
    {
        int found = -1;
        List<int> xNeighbours = builder.NeighborsOf(x);
        for (int i = 0; i < xNeighbours.Count; i++)
        {
            int a = xNeighbours[i];
            if (a == x || a == y || !builder.HasEdge(a, y)) continue;
            if (!builder.IsBoundaryEdge(x, a) || !builder.IsBoundaryEdge(y, a)) continue;
            // Checks that the triangle does not already exist, so a fill is never duplicated.
            if (builder.HasFace(new int[] { x, y, a })) continue;

            // When two candidates close the edge there is no way to pick one, so none is filled.
            if (found >= 0) return null; // ambiguous
            found = a;
        }
        if (found < 0) return null;
        return new int[] { y, x, found };
    }

    /// <summary>
    /// A quad behind the edge: a boundary neighbour a0 of x and a boundary neighbour b0 of y that
    /// are themselves joined by a boundary edge, making a 4-cycle with all sides open. Ring order
    /// is y, x, a0, b0. Refused when ambiguous.
    /// </summary>
    public static int[] FindQuadFill(RetopoMeshBuilder builder, int x, int y)
    {
        int foundA0 = -1;
        int foundB0 = -1;

        List<int> xNeighbours = builder.NeighborsOf(x);
        List<int> yNeighbours = builder.NeighborsOf(y);

        for (int i = 0; i < xNeighbours.Count; i++)
        {
            int a0 = xNeighbours[i];
            if (a0 == x || a0 == y || !builder.IsBoundaryEdge(x, a0)) continue;

            for (int j = 0; j < yNeighbours.Count; j++)
            {
                int b0 = yNeighbours[j];
                if (b0 == x || b0 == y || b0 == a0 || !builder.IsBoundaryEdge(y, b0)) continue;
                // All four sides must be open, so the quad only fills a hole and never overlaps a
                // face.
                if (!builder.HasEdge(a0, b0) || !builder.IsBoundaryEdge(a0, b0)) continue;
                if (builder.HasFace(new int[] { x, y, b0, a0 })) continue;

                // Ambiguity is counted over every (a0, b0) pair, so one a0 with two b0 also
                // refuses.
                if (foundA0 >= 0) return null; // ambiguous
                foundA0 = a0;
                foundB0 = b0;
            }
        }
        if (foundA0 < 0) return null;
        return new int[] { y, x, foundA0, foundB0 };
    }

    /// <summary>
    /// Vertices connected to both a and b.
    /// </summary>
    public static List<int> CommonNeighbors(RetopoMeshBuilder builder, int a, int b)
    {
        var shared = new List<int>();
        if (builder == null) return shared;
        List<int> an = builder.NeighborsOf(a);
        for (int i = 0; i < an.Count; i++)
        {
            int v = an[i];
            if (v == a || v == b) continue;
            if (builder.HasEdge(v, b)) shared.Add(v);
        }
        return shared;
    }
}
