using UnityEngine;

/// <summary>
/// Which way a mesh's triangles face compared with its stored normals, and a safe normalize.
/// </summary>
public static class MeshWinding
{
    /// <summary>The vector scaled to length 1, or zero when it is too short to have a direction.</summary>
    public static Vector3 Unit(Vector3 v)
    {
        float m = v.magnitude;
        return m > 1e-12f ? v / m : Vector3.zero;
    }

    /// <summary>
    /// +1 when Cross(b - a, c - a) of the live triangles points the way the stored vertex normals
    /// do (area-weighted over the mesh), -1 when it points against them. +1 without normals.
    /// </summary>
    public static float Sign(Vector3[] verts, int[] tris, int triCount, Vector3[] normals, bool[] dead)
    {
        if (verts == null || tris == null || normals == null || normals.Length < verts.Length) return 1f;
        double sum = 0;
        int count = Mathf.Min(triCount, tris.Length / 3);
        for (int t = 0; t < count; t++)
        {
            if (dead != null && t < dead.Length && dead[t]) continue;
            int a = tris[t * 3], b = tris[t * 3 + 1], c = tris[t * 3 + 2];
            if (a < 0 || b < 0 || c < 0 || a >= verts.Length || b >= verts.Length || c >= verts.Length) continue;
            Vector3 face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            sum += Vector3.Dot(face, normals[a] + normals[b] + normals[c]);
        }
        return sum < 0 ? -1f : 1f;
    }
}
