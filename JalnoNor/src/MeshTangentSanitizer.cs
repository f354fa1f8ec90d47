using UnityEngine;

/// <summary>
/// Tangents that PBR shading can use: recalculated from the UVs, then any that come out broken
/// (not finite, zero length, along the normal, or with a handedness other than +-1) are
/// replaced by a unit tangent perpendicular to the normal.
/// </summary>
public static class MeshTangentSanitizer
{
    /// <summary>Recalculates the tangents and repairs the broken ones; returns how many were repaired.</summary>
    public static int RecalculateAndSanitize(Mesh mesh)
    {
        if (mesh == null || mesh.vertexCount == 0) return 0;
        Vector3[] normals = mesh.normals;
        if (normals == null || normals.Length != mesh.vertexCount)
        {
            mesh.RecalculateNormals();
            normals = mesh.normals;
        }
        if (mesh.uv != null && mesh.uv.Length == mesh.vertexCount) mesh.RecalculateTangents();
        Vector4[] tangents = mesh.tangents;
        if (tangents == null || tangents.Length != mesh.vertexCount) tangents = new Vector4[mesh.vertexCount];
        int fixedCount = 0;
        for (int i = 0; i < tangents.Length; i++)
        {
            Vector3 n = i < normals.Length ? normals[i] : Vector3.up;
            if (!IsBad(tangents[i], n)) continue;
            tangents[i] = Perpendicular(n);
            fixedCount++;
        }
        if (fixedCount > 0) mesh.tangents = tangents;
        return fixedCount;
    }

    /// <summary>Replaces only the broken tangents, keeping the rest; returns how many.</summary>
    public static int RepairBad(Mesh mesh)
    {
        if (mesh == null) return 0;
        Vector4[] tangents = mesh.tangents;
        if (tangents == null || tangents.Length != mesh.vertexCount) return 0;
        Vector3[] normals = mesh.normals;
        bool hasNormals = normals != null && normals.Length == tangents.Length;
        int repaired = 0;
        for (int i = 0; i < tangents.Length; i++)
        {
            Vector3 n = hasNormals ? normals[i] : Vector3.up;
            if (!IsBad(tangents[i], hasNormals ? n : Vector3.zero)) continue;
            tangents[i] = Perpendicular(n);
            repaired++;
        }
        if (repaired > 0) mesh.tangents = tangents;
        return repaired;
    }

    /// <summary>How many tangents are broken (a mesh with no tangents counts all its vertices).</summary>
    public static int CountBadTangents(Mesh mesh)
    {
        if (mesh == null) return 0;
        Vector4[] tangents = mesh.tangents;
        if (tangents == null || tangents.Length != mesh.vertexCount) return mesh.vertexCount;
        Vector3[] normals = mesh.normals;
        bool hasNormals = normals != null && normals.Length == tangents.Length;
        int bad = 0;
        for (int i = 0; i < tangents.Length; i++)
            if (IsBad(tangents[i], hasNormals ? normals[i] : Vector3.zero)) bad++;
        return bad;
    }

    static bool IsBad(Vector4 t, Vector3 n)
    {
        if (!Finite(t.x) || !Finite(t.y) || !Finite(t.z) || !Finite(t.w)) return true;
        if (Mathf.Abs(Mathf.Abs(t.w) - 1f) > 1e-3f) return true;
        Vector3 t3 = new Vector3(t.x, t.y, t.z);
        float len = t3.magnitude;
        if (len < 1e-6f) return true;
        float nl = n.magnitude;
        return nl > 1e-6f && Mathf.Abs(Vector3.Dot(t3 / len, n / nl)) > 0.999f;
    }

    static bool Finite(float f)
    {
        return !float.IsNaN(f) && !float.IsInfinity(f);
    }

    static Vector4 Perpendicular(Vector3 n)
    {
        if (n.sqrMagnitude < 1e-12f) return new Vector4(1f, 0f, 0f, 1f);
        n.Normalize();
        Vector3 axis = Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right;
        Vector3 t = Vector3.Cross(axis, n).normalized;
        return new Vector4(t.x, t.y, t.z, 1f);
    }
}
