using System.Collections.Generic;
using UnityEngine;

// The connect tool: finds the triangle or quad a new line between two
// points closes, and adds it to the mesh.
//
// GEOMETRY IN, DECISIONS OUT. Everything here takes the builder and returns
// data; nothing takes a mouse position.
public static class RetopoConnector
{
    // ------------------------------------------------------------------
    // Closure
    // ------------------------------------------------------------------

    // Faces that connecting (a,b) completes:
    //
    //   triangle - a point c joined to both a and b, with a-c and b-c on the
    //              boundary;
    //   quad     - ca joined to a, cb joined to b, and ca-cb joined, all
    //              three edges on the boundary.
    //
    // The candidates are split by which SIDE of the line they lie on, and
    // the shortest candidate on each side is closed, preferring the kind
    // that matches the current mode.
    public static int Connect(RetopoMeshBuilder builder, int a, int b, bool quadMode)
    {
        LastReason = "";
        if (builder == null || a < 0 || b < 0 || a == b ||
            a >= builder.VertexCount || b >= builder.VertexCount)
        {
            LastReason = "pick two different points";
            return 0;
        }

        // Already joined on both sides = the closed boundary edge; a line
        // between them is a chord across the existing face.
        if (builder.EdgeUseCount(a, b) >= 2)
        {
            LastReason = "those points are already joined on both sides";
            return 0;
        }

        Vector3 pa = builder.vertices[a].basePosition;
        Vector3 pb = builder.vertices[b].basePosition;
        Vector3 stump = builder.vertices[a].normal + builder.vertices[b].normal;
        // When the two normals cancel, or are zero, up stands in so the side test still has an
        // axis.
        stump = stump.sqrMagnitude > 1e-12f ? stump.normalized : Vector3.up;

        // Candidates: [a, b, c] for every point c adjacent to both, and
        // [a, b, cb, ca] for the quad corners.
        List<int[]> candidates = new List<int[]>();
        List<int> aNeighbours = builder.NeighborsOf(a);

        for (int k = 0; k < aNeighbours.Count; k++)
        {
            int c = aNeighbours[k];
            if (c == b || !builder.HasEdge(c, b)) continue;
            // Both new sides must be open boundary edges, or the new face would give an edge a
            // third face.
            if (!builder.IsBoundaryEdge(a, c) || !builder.IsBoundaryEdge(b, c)) continue;
            candidates.Add(new int[] { a, b, c });
        }

        List<int> bNeighbours = builder.NeighborsOf(b);
        // Loops over a's neighbours again, pairing each with b's neighbours for the quad's far
        // edge.
        for (int k = 0; k < aNeighbours.Count; k++)
        {
            int ca = aNeighbours[k];
            if (ca == b || !builder.IsBoundaryEdge(a, ca)) continue;
            for (int j = 0; j < bNeighbours.Count; j++)
            {
                int cb = bNeighbours[j];
                if (cb == a || cb == ca || !builder.IsBoundaryEdge(b, cb)) continue;
                if (!builder.HasEdge(ca, cb) || !builder.IsBoundaryEdge(ca, cb)) continue;
                candidates.Add(new int[] { a, b, cb, ca });
            }
        }

        if (candidates.Count == 0)
        {
            LastReason = "that line does not close a triangle or quad";
            return 0;
        }

        // The side rule: measure the centroid of each candidate's corners
        // off the line against the line's right-hand normal.
        int[] bestPositive = null;
        int[] bestNegative = null;
        float bestPositivePerimeter = float.MaxValue;
        float bestNegativePerimeter = float.MaxValue;
        Vector3 edgeDir = pb - pa;

        for (int k = 0; k < candidates.Count; k++)
        {
            int[] cand = candidates[k];
            Vector3 centroid = Vector3.zero;
            for (int j = 2; j < cand.Length; j++)
                centroid += builder.vertices[cand[j]].basePosition;
            // Only the corners off the line are averaged: one for a triangle, two for a quad.
            centroid /= (cand.Length - 2);

            float rightSide = Vector3.Dot(Vector3.Cross(edgeDir, centroid - pa), stump);
            bool matchesMode = quadMode ? cand.Length == 4 : cand.Length == 3;
            // The 1e6 penalty makes a candidate of the other kind win only when its side has none
            // of the preferred kind.
            float perimeter = Perimeter(builder, cand) + (matchesMode ? 0f : 1e6f);

            // A centroid exactly on the line counts as the positive side.
            if (rightSide >= 0f)
            {
                if (perimeter < bestPositivePerimeter) { bestPositivePerimeter = perimeter; bestPositive = cand; }
            }
            else
            {
                if (perimeter < bestNegativePerimeter) { bestNegativePerimeter = perimeter; bestNegative = cand; }
            }
        }

        int added = 0;

        // The best candidate on each side of the line is closed.
        foreach (int[] chosen in new int[][] { bestPositive, bestNegative })
        {
            if (chosen == null) continue;
            int[] oriented = Wound(builder, chosen, stump);
            if (builder.AddFace(oriented)) added++;
            else LastReason = builder.LastRefusal;
        }

        // 0, 1 or 2: at most one face per side of the line.
        return added;
    }

    static float Perimeter(RetopoMeshBuilder builder, int[] f)
    {
        float total = 0f;
        for (int j = 0; j < f.Length; j++)
            total += (builder.vertices[f[j]].basePosition - builder.vertices[f[(j + 1) % f.Length]].basePosition).magnitude;
        return total;
    }

    // Orders the face's indices for an outward normal. Returns a copy so the
    // caller's candidate array is not disturbed.
    public static int[] Wound(RetopoMeshBuilder builder, int[] f, Vector3 nrm)
    {
        Vector3 p0 = builder.vertices[f[0]].basePosition;
        Vector3 face = Vector3.Cross(builder.vertices[f[1]].basePosition - p0, builder.vertices[f[2]].basePosition - p0);
        if (f.Length == 4)
            face += Vector3.Cross(builder.vertices[f[2]].basePosition - p0, builder.vertices[f[3]].basePosition - p0);

        // A face square to nrm keeps its given order.
        if (Vector3.Dot(face, nrm) >= 0f)
            return (int[])f.Clone();

        int[] reversed = new int[f.Length];
        for (int k = 0; k < f.Length; k++) reversed[k] = f[f.Length - 1 - k];
        return reversed;
    }

    public static string LastReason = "";
}
