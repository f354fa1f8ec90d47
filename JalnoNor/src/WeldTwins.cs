using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reports, for the vertices a mesh's triangles reference, how many earlier
/// vertices are exact copies of each one (same position, UV and normal).
/// </summary>
public static class WeldTwins
{
    // When false, Number reports nothing.
    public static bool KeepCuts = true;

    /// <summary>
    /// Maps each referenced vertex index to the number of identical copies
    /// seen before it in triangle order.
    ///
    /// Null when KeepCuts is false, when tris or verts is null, when every
    /// triangle index is distinct, or when no two vertices coincide.
    /// </summary>
    public static Dictionary<int, int> Number(int[] tris, Vector3[] verts, Vector2[] uvs, Vector3[] normals)
    {
        // verts must be large enough for every triangle index; an out-of-range index throws.
        if (!KeepCuts || tris == null || verts == null) return null;

        var used = new HashSet<int>();
        for (int i = 0; i < tris.Length; i++) used.Add(tris[i]);

        // Every index appearing once means no vertex is shared across triangles, so the result is
        // null.
        if (used.Count == tris.Length) return null;

        // UVs or normals whose length differs from verts are ignored and take part as zero.
        bool haveUvs = uvs != null && uvs.Length == verts.Length;
        bool haveNormals = normals != null && normals.Length == verts.Length;

        var byKey = new Dictionary<(Vector3, Vector2, Vector3), int>();
        var byIndex = new Dictionary<int, int>(used.Count);
        bool any = false;

        for (int i = 0; i < tris.Length; i++)
        {
            int vi = tris[i];
            // Each vertex index is counted once, at its first appearance in triangle order.
            if (byIndex.ContainsKey(vi)) continue;

            var key = (Clean(verts[vi]),
                       haveUvs ? Clean(uvs[vi]) : Vector2.zero,
                       haveNormals ? Clean(normals[vi]) : Vector3.zero);

            // TryGetValue leaves twins at zero for a new key, so the first copy gets 0, the second
            // 1, and so on.
            byKey.TryGetValue(key, out int twins);
            byIndex[vi] = twins;
            byKey[key] = twins + 1;
            if (twins > 0) any = true;
        }

        // Null when no key repeated, so callers use Of, which reads null as zero.
        return any ? byIndex : null;
    }

    /// <summary>
    /// Twins of one vertex. Zero for an absent map, so callers do not
    /// need to know whether a mesh had coincident vertices at all.
    /// </summary>
    public static int Of(Dictionary<int, int> twins, int vi)
    {
        // Vertices absent from the map also report zero twins.
        return twins != null && twins.TryGetValue(vi, out int n) ? n : 0;
    }

    /// <summary>-0.0 and 0.0 hash apart; adding 0 folds them together.</summary>
    private static Vector3 Clean(Vector3 v) => new Vector3(v.x + 0f, v.y + 0f, v.z + 0f);

    /// <summary>
    /// Same folding of -0.0 into 0.0 as the Vector3 overload.
    /// </summary>
    private static Vector2 Clean(Vector2 v) => new Vector2(v.x + 0f, v.y + 0f);
}
