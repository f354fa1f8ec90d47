using System;
using UnityEngine;

/// <summary>
/// A short fingerprint of a submesh's shape: its triangle indices and the positions and UVs of
/// the vertices they use. Any moved vertex, changed UV or changed triangle changes it.
/// </summary>
public static class MeshContentHash
{
    public static string ForShape(Mesh mesh, int submesh)
    {
        if (mesh == null || !mesh.isReadable) return "none";
        if (submesh < 0 || submesh >= mesh.subMeshCount) return "nosub" + submesh;
        ulong h = 14695981039346656037UL;
        int[] tris = mesh.GetTriangles(submesh);
        Vector3[] v = mesh.vertices;
        Vector2[] uv = mesh.uv;
        bool hasUv = uv != null && uv.Length == v.Length;
        h = Mix(h, tris.Length);
        for (int i = 0; i < tris.Length; i++)
        {
            int k = tris[i];
            h = Mix(h, k);
            if (k < 0 || k >= v.Length) continue;
            h = Mix(h, Bits(v[k].x)); h = Mix(h, Bits(v[k].y)); h = Mix(h, Bits(v[k].z));
            if (hasUv) { h = Mix(h, Bits(uv[k].x)); h = Mix(h, Bits(uv[k].y)); }
        }
        return tris.Length / 3 + ":" + h.ToString("x16");
    }

    static int Bits(float f)
    {
        return BitConverter.ToInt32(BitConverter.GetBytes(f + 0f), 0);
    }

    static ulong Mix(ulong h, int value)
    {
        for (int b = 0; b < 4; b++)
        {
            h ^= (byte)(value >> (8 * b));
            h *= 1099511628211UL;
        }
        return h;
    }
}
