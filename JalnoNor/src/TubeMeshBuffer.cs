using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Growable vertex + per-submesh triangle buffer for the tube.

public class TubeMeshBuffer
{
    public readonly List<Vector3> verts = new List<Vector3>();
    public readonly List<Vector3> normals = new List<Vector3>();
    public readonly List<Vector2> uvs = new List<Vector2>();
    // Optional vertex colors; written to the mesh only when every vertex has one.
    public readonly List<Color32> colors = new List<Color32>();
    public readonly List<List<int>> submeshes = new List<List<int>>();

    public int VertexCount { get { return verts.Count; } }

    public TubeMeshBuffer() : this(1) { }

    public TubeMeshBuffer(int submeshCount)
    {
        // Always keeps at least one submesh, so Tri always has a list to clamp to.
        for (int i = 0; i < Mathf.Max(1, submeshCount); i++) submeshes.Add(new List<int>());
    }

    public void Clear()
    {
        verts.Clear(); normals.Clear(); uvs.Clear(); colors.Clear();
        for (int i = 0; i < submeshes.Count; i++) submeshes[i].Clear();
    }

    public int Add(Vector3 p, Vector3 n, Vector2 uv) { verts.Add(p); normals.Add(n); uvs.Add(uv); return verts.Count - 1; }
    public int Add(Vector3 p, Vector3 n, Vector2 uv, Color32 c) { int i = Add(p, n, uv); colors.Add(c); return i; }

    public void Tri(int submesh, int a, int b, int c)
    {
        // An out-of-range submesh index goes into the nearest existing submesh rather than
        // throwing.
        List<int> t = submeshes[Mathf.Clamp(submesh, 0, submeshes.Count - 1)];
        t.Add(a); t.Add(b); t.Add(c);
    }

    /// <summary>
    /// Corners are expected in winding order; the quad is split along the a-c diagonal.
    /// </summary>
    public void Quad(int submesh, int a, int b, int c, int d) { Tri(submesh, a, b, c); Tri(submesh, a, c, d); }

    // Triangles in ONE submesh, and across all of them.
    public int TriangleCount(int submesh)
    {
        if (submesh < 0 || submesh >= submeshes.Count) return 0;
        return submeshes[submesh].Count / 3;
    }

    public int TriangleCount()
    {
        int n = 0;
        for (int s = 0; s < submeshes.Count; s++) n += submeshes[s].Count / 3;
        return n;
    }

    // NaN / Infinity in any vertex.
    public bool HasBadVertex()
    {
        for (int i = 0; i < verts.Count; i++)
        {
            Vector3 v = verts[i];
            if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)) return true;
            if (float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) return true;
        }
        return false;
    }

    public void ToMesh(Mesh m)
    {
        if (m == null) return;
        m.Clear();
        // Switches to 32-bit indices just before the 65535-vertex limit of 16-bit indices.
        m.indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        m.SetVertices(verts);
        m.SetNormals(normals);
        m.SetUVs(0, uvs);
        // Colors are written only when there is exactly one per vertex, since a partial color list
        // would not match the vertex count.
        if (colors.Count == verts.Count && colors.Count > 0) m.SetColors(colors);
        m.subMeshCount = submeshes.Count;
        // The false skips the bounds calculation for each submesh; bounds are recalculated once,
        // below.
        for (int s = 0; s < submeshes.Count; s++) m.SetTriangles(submeshes[s], s, false);
        // Tangents depend on the normals and UVs just set, so this has to come after them.
        m.RecalculateTangents();
        m.RecalculateBounds();
    }
}

// How many sides a tube's round shape gets from its own size, measured against a reference size.
//
// The requested count is kept within 3..32. Below threeBelow of the reference the tube gets at most
// 3 sides, below fourBelow at most 4, otherwise the requested count. Both thresholds are overridable.

public static class TubeSides
{
    public static float fourBelow = 0.55f;
    public static float threeBelow = 0.22f;

    public static int For(float radius, float reference, int wanted)
    {
        wanted = Mathf.Clamp(wanted, 3, 32);
        // A reference of zero or near zero skips the ratio, which avoids dividing by it.
        if (reference <= 1e-9f) return wanted;
        float ratio = radius / reference;
        // For example, with a radius of 0.1 and a reference of 1 the ratio is 0.1, which is below
        // 0.22, so the tube gets 3 sides even when 16 are asked for.
        if (ratio < threeBelow) return Mathf.Min(wanted, 3);
        if (ratio < fourBelow) return Mathf.Min(wanted, 4);
        return wanted;
    }
}
