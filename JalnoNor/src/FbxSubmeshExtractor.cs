/*
 * builds a standalone mesh from one submesh's triangles: the indices are walked in order, each
 * source vertex gets a new index the first time it appears, and its attributes are appended in
 * that same order, so triangle order is kept while the index range becomes compact.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// builds a single-submesh copy of one submesh of a multi-submesh mesh.
/// only the vertices that submesh uses are kept, with their normals, tangents, UVs and colours.
public static class FbxSubmeshExtractor
{
    public static Mesh Extract(Mesh source, int submeshIndex)
    {
        if (source == null) return null;
        // a null source or an index outside the submesh range gives null.
        if (submeshIndex < 0 || submeshIndex >= source.subMeshCount) return null;

        int[] srcIndices = source.GetTriangles(submeshIndex);
        var positions = source.vertices;
        var normals = source.normals;
        var tangents = source.tangents;
        var uvs = source.uv;
        var uv2 = source.uv2;
        var colors = source.colors;

        // an attribute is copied only when it has one entry per vertex. A missing or mismatched
        // array is left off the copy.
        bool hasNormals = normals != null && normals.Length == positions.Length;
        bool hasTangents = tangents != null && tangents.Length == positions.Length;
        bool hasUv = uvs != null && uvs.Length == positions.Length;
        bool hasUv2 = uv2 != null && uv2.Length == positions.Length;
        bool hasColors = colors != null && colors.Length == positions.Length;

        // maps each source vertex index to its index in the copy. Example: indices 7,3,7 become
        // 0,1,0, and only vertices 7 and 3 are copied.
        var remap = new Dictionary<int, int>(srcIndices.Length);
        var posOut = new List<Vector3>();
        var nrmOut = hasNormals ? new List<Vector3>() : null;
        var tanOut = hasTangents ? new List<Vector4>() : null;
        var uvOut = hasUv ? new List<Vector2>() : null;
        var uv2Out = hasUv2 ? new List<Vector2>() : null;
        var colOut = hasColors ? new List<Color>() : null;

        var newIndices = new int[srcIndices.Length];
        for (int i = 0; i < srcIndices.Length; i++)
        {
            int v = srcIndices[i];
            int mapped;
            if (!remap.TryGetValue(v, out mapped))
            {
                mapped = posOut.Count;
                remap[v] = mapped;
                posOut.Add(positions[v]);
                if (hasNormals) nrmOut.Add(normals[v]);
                if (hasTangents) tanOut.Add(tangents[v]);
                if (hasUv) uvOut.Add(uvs[v]);
                if (hasUv2) uv2Out.Add(uv2[v]);
                if (hasColors) colOut.Add(colors[v]);
            }
            newIndices[i] = mapped;
        }

        var mesh = new Mesh();
        mesh.name = source.name + "_sub" + submeshIndex;
        // past 65000 vertices the copy switches to 32-bit indices, because 16-bit indices stop at
        // 65535. This is set before vertices and triangles go in.
        if (posOut.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;

        mesh.SetVertices(posOut);
        if (hasNormals) mesh.SetNormals(nrmOut);
        if (hasTangents) mesh.SetTangents(tanOut);
        if (hasUv) mesh.SetUVs(0, uvOut);
        if (hasUv2) mesh.SetUVs(1, uv2Out);
        if (hasColors) mesh.SetColors(colOut);

        mesh.subMeshCount = 1;
        mesh.SetTriangles(newIndices, 0, true);
        // normals are only recomputed from the copied triangles when the source had no usable
        // normals.
        if (!hasNormals) mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
