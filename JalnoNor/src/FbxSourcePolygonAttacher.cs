using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// After an FBX import: recovers the file's polygons (quads, n-gons) from the fan triangulation
/// the reader made of them, and records them as SourcePolygons on each mesh's object so exports
/// can write the faces back. A fan is a run of consecutive triangles of one submesh that share
/// their first corner, each next triangle continuing from the previous one's edge
/// (a, c[i+1], c[i]) then (a, c[i+2], c[i+1]), with no corner repeated. Meshes made only of
/// triangles get no record.
/// </summary>
public static class FbxSourcePolygonAttacher
{
    public static int lastMeshes, lastPolygons;

    public static void Attach(GameObject root)
    {
        lastMeshes = 0;
        lastPolygons = 0;
        if (root == null) return;
        foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            AttachTo(mf.gameObject, mf.sharedMesh);
        foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            AttachTo(smr.gameObject, smr.sharedMesh);
    }

    static void AttachTo(GameObject go, Mesh mesh)
    {
        if (mesh == null) return;
        var sizes = new List<int[]>(mesh.subMeshCount);
        for (int s = 0; s < mesh.subMeshCount; s++) sizes.Add(FanSizes(mesh.GetTriangles(s)));
        SourcePolygons rec = SourcePolygons.Attach(go, mesh, sizes);
        if (rec == null) return;
        lastMeshes++;
        lastPolygons += rec.polygonFaceCount;
    }

    /// <summary>One entry per recovered face: its corner count (3 for a lone triangle).</summary>
    public static int[] FanSizes(int[] tris)
    {
        var sizes = new List<int>(tris.Length / 3);
        var used = new HashSet<int>();
        int t = 0, count = tris.Length / 3;
        while (t < count)
        {
            int a = tris[t * 3];
            used.Clear();
            used.Add(a); used.Add(tris[t * 3 + 1]); used.Add(tris[t * 3 + 2]);
            int n = 3;
            if (used.Count == 3)
                while (t + n - 2 < count)
                {
                    int k = (t + n - 2) * 3;
                    if (tris[k] != a || tris[k + 2] != tris[k - 2] || !used.Add(tris[k + 1])) break;
                    n++;
                }
            sizes.Add(n);
            t += n - 2;
        }
        return sizes.ToArray();
    }
}
