using UnityEngine;

/// <summary>
/// Blocks clicks that would fold the cage.
///
/// A click that would create a face on the same side of an existing edge as a face already there
/// is not moved or approximated, it is refused.
///
/// This check is stateless: it reads the hit and the cage only, never the click before.
/// </summary>
public static class RetopoFoldGuard
{
    /// <summary>
    /// True if a face already using edge ab lies on the same side of that edge as the point
    /// <paramref name="p"/> - i.e. a new face there would fold over the existing one.
    /// </summary>
    public static bool Folds(RetopoMeshBuilder builder, int a, int b, Vector3 p)
    {
        if (builder == null || a < 0 || b < 0) return false;
        if (a >= builder.VertexCount || b >= builder.VertexCount) return false;

        Vector3 pa = builder.vertices[a].basePosition;
        Vector3 pb = builder.vertices[b].basePosition;

        // Without a usable normal there is no side to test.
        Vector3 normal = builder.vertices[a].normal + builder.vertices[b].normal;
        // Opposite normals cancel out here, and the test then gives up instead of guessing a side.
        if (normal.sqrMagnitude < 1e-12f) return false;
        normal.Normalize();

        Vector3 edge = pb - pa;
        float magnitude = edge.magnitude;
        if (magnitude < 1e-8f) return false;

        // The sign of (edge × (p − pa)) · normal says which side of ab p is on, relative to the
        // averaged normal.
        Vector3 side = Vector3.Cross(edge, p - pa);
        float sign = Vector3.Dot(side, normal);

        // A point practically on the edge has no trustworthy side.
        if (Mathf.Abs(sign) < 1e-6f * magnitude * magnitude) return false;

        for (int i = 0; i < builder.faces.Count; i++)
        {
            int[] idx = builder.faces[i].indices;
            if (idx == null || !UsesEdge(idx, a, b)) continue;

            Vector3 other = Vector3.zero;
            int n = 0;
            for (int j = 0; j < idx.Length; j++)
            {
                if (idx[j] == a || idx[j] == b) continue;
                // Averages the face's other corners, so a quad's far side gives one point to
                // compare.
                other += builder.vertices[idx[j]].basePosition;
                n++;
            }
            // A face made only of a and b has no side to compare against.
            if (n == 0) continue;
            other /= n;

            float otherSign = Vector3.Dot(Vector3.Cross(edge, other - pa), normal);

            // Another face already reaches this side: the new point is folding.
            if (otherSign * sign > 0f) return true;
        }
        return false;
    }

    public static bool UsesEdge(int[] idx, int a, int b)
    {
        for (int j = 0; j < idx.Length; j++)
        {
            // Wraps around so the closing edge, last corner to first, is also tested.
            int c = idx[(j + 1) % idx.Length];
            if ((idx[j] == a && c == b) || (idx[j] == b && c == a)) return true;
        }
        return false;
    }
}
