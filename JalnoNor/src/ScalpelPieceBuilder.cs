using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds a stand-alone cut-off piece: every vertex the piece uses exactly once, so every attribute -
/// position, normal, tangent, vertex colour and every UV channel - is copied along with its vertex.
/// The source mesh is never modified. Each source sub-mesh becomes one sub-mesh of the piece,
/// index-for-index.
/// </summary>
public static class ScalpelPieceBuilder
{
    /// <summary>Vertex and triangle counts of the last build.</summary>
    public static int lastVerts, lastTris;
    /// <summary>Whether the last build was mirrored (negative-determinant matrix - winding was flipped).</summary>
    public static bool lastMirrored;

    /// <summary>
    /// Builds the piece. <paramref name="cornersPerSub"/> holds one <c>int[]</c> of vertex indices per
    /// source sub-mesh. Positions get the full matrix, normals its transpose-inverse and tangents its
    /// direction part. A matrix with negative determinant flips every triangle's winding and the tangent
    /// handedness so faces stay visible.
    /// Returns null rather than writing junk for an out-of-range vertex index or an empty set.
    /// </summary>
    public static Mesh Build(Mesh src, List<int[]> cornersPerSub, Matrix4x4 toPiece, string name)
    {
        lastVerts = 0;
        lastTris = 0;
        lastMirrored = false;
        // The last-build statistics are reset first, so a failed build reports 0 counts and not
        // mirrored.
        if (src == null || cornersPerSub == null || cornersPerSub.Count == 0) return null;

        Vector3[] srcVerts = src.vertices;
        int n = srcVerts.Length;
        Vector3[] srcNormals = src.normals;
        // Attribute arrays whose length does not match the vertex count are dropped, not partially
        // copied.
        if (srcNormals != null && srcNormals.Length != n) srcNormals = null;
        Vector4[] srcTangents = src.tangents;
        if (srcTangents != null && srcTangents.Length != n) srcTangents = null;
        Color[] srcColors = src.colors;
        if (srcColors != null && srcColors.Length != n) srcColors = null;

        // A negative-determinant piece matrix reflects -> flip every corner's winding so faces stay visible.
        bool flip = toPiece.determinant < 0f;
        lastMirrored = flip;
        // Normals need the inverse transpose; with non-uniform scale, e.g. x scaled by 2, the
        // plain matrix would tilt normals off their surface.
        Matrix4x4 normalM = toPiece.inverse.transpose;

        // Remap the distinct corners to a compact 0..k-1 range, preserving the first-use order.
        int[] remap = new int[n];
        for (int i = 0; i < n; i++) remap[i] = -1;
        var used = new List<int>();
        var subTris = new List<int[]>();
        for (int s = 0; s < cornersPerSub.Count; s++)
        {
            int[] corners = cornersPerSub[s];
            // A null sub-mesh entry still produces an empty sub-mesh, so sub-mesh indices stay
            // aligned with the source.
            int[] tris = new int[corners != null ? corners.Length : 0];
            for (int i = 0; i < tris.Length; i++)
            {
                int v = corners[i];
                // One bad index fails the whole build, even after earlier sub-meshes were
                // remapped.
                if (v < 0 || v >= n) return null;       // never write a garbage attribute set
                int slot = remap[v];
                if (slot < 0)
                {
                    slot = used.Count;
                    remap[v] = slot;
                    used.Add(v);
                }
                tris[i] = slot;
            }
            if (flip)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int tmp = tris[i + 1];
                    tris[i + 1] = tris[i + 2];
                    tris[i + 2] = tmp;
                }
            subTris.Add(tris);
            lastTris += tris.Length / 3;
        }
        int m = used.Count;
        // Every corner list empty or null gives no vertices and no mesh.
        if (m == 0) return null;
        lastVerts = m;

        var v3 = new Vector3[m];
        Vector3[] n3 = srcNormals != null ? new Vector3[m] : null;
        Vector4[] t4 = srcTangents != null ? new Vector4[m] : null;
        Color[] c4 = srcColors != null ? new Color[m] : null;
        for (int i = 0; i < m; i++)
        {
            int s = used[i];
            v3[i] = toPiece.MultiplyPoint3x4(srcVerts[s]);
            // Transformed normals are renormalised; a zero-length result falls back to the
            // untransformed source normal.
            if (n3 != null) n3[i] = Unit(normalM.MultiplyVector(srcNormals[s]), srcNormals[s]);
            if (t4 != null)
            {
                Vector3 t = Unit(toPiece.MultiplyVector(new Vector3(srcTangents[s].x, srcTangents[s].y, srcTangents[s].z)),
                    new Vector3(srcTangents[s].x, srcTangents[s].y, srcTangents[s].z));
                // Mirroring reverses the bitangent direction, so w is negated along with the
                // winding flip above.
                float sign = flip ? -srcTangents[s].w : srcTangents[s].w;  // handedness flips under reflection
                t4[i] = new Vector4(t.x, t.y, t.z, sign);
            }
            if (c4 != null) c4[i] = srcColors[s];
        }

        var res = new Mesh();
        res.name = string.IsNullOrEmpty(name) ? "ScalpelPiece" : name;
        // The default 16-bit index buffer only addresses vertices 0..65535; more vertices need
        // 32-bit indices.
        if (m > 65535) res.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        // Vertices go in before the other attributes and triangles, because Unity checks each
        // attribute and index against the vertex count.
        res.vertices = v3;
        if (n3 != null) res.normals = n3;
        if (t4 != null) res.tangents = t4;
        if (c4 != null) res.colors = c4;

        // Every UV channel, at its own dimensionality - a channel whose count does not match is skipped,
        // never half-copied.
        for (int ch = 0; ch < 8; ch++)
        {
            UnityEngine.Rendering.VertexAttribute va =
                (UnityEngine.Rendering.VertexAttribute)((int)UnityEngine.Rendering.VertexAttribute.TexCoord0 + ch);
            if (!src.HasVertexAttribute(va)) continue;
            int dim = src.GetVertexAttributeDimension(va);
            // Reading the channel at its stored dimension keeps the z and w components that a
            // Vector2 read would drop.
            if (dim <= 2)
            {
                var uv = new List<Vector2>();
                src.GetUVs(ch, uv);
                if (uv.Count != n) continue;
                var nu = new List<Vector2>(m);
                for (int i = 0; i < m; i++) nu.Add(uv[used[i]]);
                res.SetUVs(ch, nu);
            }
            else if (dim == 3)
            {
                var uv = new List<Vector3>();
                src.GetUVs(ch, uv);
                if (uv.Count != n) continue;
                var nu = new List<Vector3>(m);
                for (int i = 0; i < m; i++) nu.Add(uv[used[i]]);
                res.SetUVs(ch, nu);
            }
            else
            {
                var uv = new List<Vector4>();
                src.GetUVs(ch, uv);
                if (uv.Count != n) continue;
                var nu = new List<Vector4>(m);
                for (int i = 0; i < m; i++) nu.Add(uv[used[i]]);
                res.SetUVs(ch, nu);
            }
        }

        // One sub-mesh per source sub-mesh, index-for-index.
        res.subMeshCount = subTris.Count;
        // The false argument skips per-sub-mesh bounds work; the bounds are recalculated once for
        // the whole mesh below.
        for (int s = 0; s < subTris.Count; s++) res.SetTriangles(subTris[s], s, false);

        res.RecalculateBounds();
        return res;
    }

    /// <summary>
    /// Length is taken in double so very small or very large float vectors neither underflow nor
    /// overflow when squared.
    /// </summary>
    static Vector3 Unit(Vector3 a, Vector3 fallback)
    {
        double x = a.x, y = a.y, z = a.z;
        double len = System.Math.Sqrt(x * x + y * y + z * z);
        if (len < 1e-30) return fallback;
        return new Vector3((float)(x / len), (float)(y / len), (float)(z / len));
    }
}
