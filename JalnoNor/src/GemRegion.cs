using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The flat face a gem fill covers: the triangles reachable from a seed triangle across shared
/// edges (welded by position) whose normals stay within an angle of the seed's. Regions are
/// cached per mesh, seed and angle; the cache belongs to the loaded model and is cleared when
/// another model loads.
/// </summary>
public static class GemRegion
{
    static readonly Dictionary<string, List<int>> cache = new Dictionary<string, List<int>>();

    public static void ClearCache()
    {
        cache.Clear();
    }

    /// <summary>Triangle numbers (index / 3 over all submeshes in order) of the flat face
    /// holding <paramref name="seed"/>.</summary>
    public static List<int> Find(Mesh mesh, int seed, float maxAngleDegrees)
    {
        if (mesh == null || seed < 0) return new List<int>();
        string key = mesh.GetInstanceID() + ":" + seed + ":" + maxAngleDegrees.ToString("R");
        List<int> region;
        if (cache.TryGetValue(key, out region)) return region;

        Vector3[] verts = mesh.vertices;
        var tris = new List<int>();
        for (int s = 0; s < mesh.subMeshCount; s++) tris.AddRange(mesh.GetTriangles(s));
        int tc = tris.Count / 3;
        region = new List<int>();
        if (seed >= tc) return region;

        var weld = new Dictionary<Vector3, int>();
        var id = new int[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            int w;
            if (!weld.TryGetValue(verts[i], out w)) weld[verts[i]] = w = i;
            id[i] = w;
        }
        var byEdge = new Dictionary<long, List<int>>();
        var normals = new Vector3[tc];
        for (int t = 0; t < tc; t++)
        {
            Vector3 a = verts[tris[t * 3]], b = verts[tris[t * 3 + 1]], c = verts[tris[t * 3 + 2]];
            normals[t] = Vector3.Cross(b - a, c - a).normalized;
            for (int k = 0; k < 3; k++)
            {
                int va = id[tris[t * 3 + k]], vb = id[tris[t * 3 + (k + 1) % 3]];
                long e = va < vb ? ((long)va << 32) | (uint)vb : ((long)vb << 32) | (uint)va;
                List<int> l;
                if (!byEdge.TryGetValue(e, out l)) byEdge[e] = l = new List<int>(2);
                l.Add(t);
            }
        }
        float minDot = Mathf.Cos(Mathf.Clamp(maxAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
        var seen = new bool[tc];
        var queue = new Queue<int>();
        seen[seed] = true;
        queue.Enqueue(seed);
        while (queue.Count > 0)
        {
            int t = queue.Dequeue();
            region.Add(t);
            for (int k = 0; k < 3; k++)
            {
                int va = id[tris[t * 3 + k]], vb = id[tris[t * 3 + (k + 1) % 3]];
                long e = va < vb ? ((long)va << 32) | (uint)vb : ((long)vb << 32) | (uint)va;
                foreach (int o in byEdge[e])
                {
                    if (seen[o] || Vector3.Dot(normals[o], normals[seed]) < minDot) continue;
                    seen[o] = true;
                    queue.Enqueue(o);
                }
            }
        }
        cache[key] = region;
        return region;
    }
}
