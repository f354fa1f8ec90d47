/*
 * Keeps three parallel static lists, one entry per swapped component: the component, its original
 * mesh and the quad copy, all at the same index. Callers run Apply on the export root, write the
 * file, then call Restore. Apply restores any earlier swap first, so copies never pile up.
 * QuadCopy reads each submesh's source face sizes and folds 4-sided faces back into quads through
 * PolygonRebuilder, writing every other face as degenerate quads.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// For an FBX write: where a renderer under the export root has a SourcePolygons record with quads,
/// its mesh is swapped for a copy whose submeshes use Quads topology, so the writer stores the
/// source's 4-sided faces. Triangles go in as quads repeating their last corner, and larger faces
/// as their triangles. Restore puts the original meshes back and destroys the copies.
/// </summary>
public static class FbxQuadMeshSwap
{
    /// <summary>
    /// Quads written by the latest Apply, summed over all meshes.
    /// </summary>
    public static int lastQuadCount;
    public static string lastReport = "";

    private static readonly List<Component> swapped = new List<Component>();
    private static readonly List<Mesh> originals = new List<Mesh>();
    private static readonly List<Mesh> copies = new List<Mesh>();

    /// <summary>Cosine of the angle between two face normals; 1 when either is degenerate.</summary>
    public static float FoldCos(Vector3 n0, Vector3 n1)
    {
        float m = n0.magnitude * n1.magnitude;
        // Perpendicular normals give 0 and opposite ones -1; the clamp keeps rounding inside [-1,
        // 1].
        if (m < 1e-20f) return 1f;
        return Mathf.Clamp(Vector3.Dot(n0, n1) / m, -1f, 1f);
    }

    public static void Apply(GameObject root)
    {
        Restore();
        lastQuadCount = 0;
        lastReport = "";
        if (root == null) return;
        int meshes = 0;
        foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh quad = QuadCopy(mf.gameObject, mf.sharedMesh);
            if (quad == null) continue;
            Remember(mf, mf.sharedMesh, quad);
            mf.sharedMesh = quad;
            meshes++;
        }
        foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh quad = QuadCopy(smr.gameObject, smr.sharedMesh);
            if (quad == null) continue;
            Remember(smr, smr.sharedMesh, quad);
            smr.sharedMesh = quad;
            meshes++;
        }
        lastReport = meshes == 0
            ? "no source quads: written as triangles"
            : lastQuadCount + " quads written on " + meshes + " mesh" + (meshes == 1 ? "" : "es");
    }

    public static void Restore()
    {
        for (int i = 0; i < swapped.Count; i++)
        {
            Component c = swapped[i];
            // These checks use Unity's destroyed-object test, so a component destroyed since Apply
            // is skipped, while its copy is still destroyed.
            if (c is MeshFilter mf && mf != null) mf.sharedMesh = originals[i];
            else if (c is SkinnedMeshRenderer smr && smr != null) smr.sharedMesh = originals[i];
            if (copies[i] != null) Object.Destroy(copies[i]);
        }
        swapped.Clear();
        originals.Clear();
        copies.Clear();
    }

    private static void Remember(Component c, Mesh original, Mesh copy)
    {
        swapped.Add(c);
        originals.Add(original);
        copies.Add(copy);
    }

    private static Mesh QuadCopy(GameObject go, Mesh mesh)
    {
        // An unreadable mesh cannot give up its indices, so it is left as it is.
        if (mesh == null || !mesh.isReadable) return null;
        int subs = mesh.subMeshCount;
        int[][] quadIndices = new int[subs][];
        bool any = false;
        // Scratch collections reused for every face; cycle's contents are appended only when
        // TryFoldFace succeeds.
        var edges = new Dictionary<long, int>();
        var next = new Dictionary<int, int>();
        var cycle = new List<int>();
        for (int s = 0; s < subs; s++)
        {
            if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
            SourcePolygons rec = SourcePolygons.ForRendererObject(go, mesh, s);
            int[] sizes = rec != null ? rec.SizesFor(s) : null;
            // Submeshes with no recorded polygons, or whose sizes SizesFit rejects for this
            // triangle count, keep their triangles.
            if (sizes == null || PolygonRebuilder.CountPolygons(sizes) == 0) continue;
            int[] tris = mesh.GetTriangles(s);
            if (!PolygonRebuilder.SizesFit(sizes, tris.Length)) continue;
            // Every three triangle indices become at most four quad indices.
            var list = new List<int>(tris.Length * 4 / 3);
            int t = 0, quads = 0;
            for (int f = 0; f < sizes.Length; f++)
            {
                int n = sizes[f];
                if (n == 4 && PolygonRebuilder.TryFoldFace(tris, t, 4, edges, next, cycle))
                {
                    list.AddRange(cycle);
                    quads++;
                }
                else
                {
                    // Other faces go in triangle by triangle as quads repeating the last corner: a
                    // b c becomes a b c c, and a pentagon's three triangles give 12 indices.
                    for (int k = 0; k < (n - 2) * 3; k += 3)
                    {
                        list.Add(tris[t + k]);
                        list.Add(tris[t + k + 1]);
                        list.Add(tris[t + k + 2]);
                        list.Add(tris[t + k + 2]);
                    }
                }
                // t advances by (n - 2) * 3 whether or not the face folded, keeping it aligned
                // with sizes.
                t += (n - 2) * 3;
            }
            // A submesh with no folded quad stays as triangles in the copy.
            if (quads == 0) continue;
            quadIndices[s] = list.ToArray();
            lastQuadCount += quads;
            any = true;
        }
        if (!any) return null;
        Mesh copy = Object.Instantiate(mesh);
        // The copy keeps the original name, so the written mesh is named as before.
        copy.name = mesh.name;
        for (int s = 0; s < subs; s++)
            if (quadIndices[s] != null) copy.SetIndices(quadIndices[s], MeshTopology.Quads, s, false);
        return copy;
    }
}
