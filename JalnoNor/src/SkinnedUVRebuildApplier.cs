// The project's in-place UV rebuild for rigged models: the rebuilt submeshes go back onto the model's skinned renderers, rig kept.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Puts a UV rebuild onto a rigged model in place. For each SkinnedMeshRenderer, the results
/// whose source is its mesh are assembled into one new mesh, submesh by submesh: a rebuilt
/// submesh takes its result's vertices, UVs and remapped bone weights; the others keep their
/// own. The bind poses and bones stay, so the skeleton keeps driving it. Blend shapes are not
/// carried over (the rebuild splits vertices).
/// </summary>
public class SkinnedUVRebuildApplier : MonoBehaviour
{
    /// <summary>
    /// Per-call statistics: Apply zeroes them on entry, Apply and Assemble add to them, and they
    /// feed lastReport, so they always describe only the latest call.
    /// </summary>
    public int lastRenderersUpdated;
    public int lastSubmeshesRebuilt;
    public int lastSubmeshesKept;
    public int lastBlendShapesDropped;
    public string lastReport = "";

    /// <summary>
    /// Inactive children count too, matching the search Apply uses, so a model whose only skinned
    /// renderer is disabled still qualifies.
    /// </summary>
    public bool ShouldApplyInPlace(GameObject model)
    {
        return model != null && model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0;
    }

    /// <summary>Returns how many renderers got a rebuilt mesh; claimed lists the meshes now drawn by them.</summary>
    public int Apply(GameObject model, List<UVUnwrapSubmeshResult> results, out List<Mesh> claimed)
    {
        // The counters are reset before the early exit, so an empty or null call leaves them at
        // zero rather than showing the previous call's figures.
        claimed = new List<Mesh>();
        lastRenderersUpdated = 0;
        lastSubmeshesRebuilt = 0;
        lastSubmeshesKept = 0;
        lastBlendShapesDropped = 0;
        if (model == null || results == null || results.Count == 0)
        {
            lastReport = "Nothing to apply.";
            return 0;
        }
        foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh src = smr.sharedMesh;
            if (src == null) continue;
            // One slot per submesh of the renderer's current mesh; a null slot means that submesh
            // is kept as it is.
            var bySub = new UVUnwrapSubmeshResult[src.subMeshCount];
            bool any = false;
            for (int i = 0; i < results.Count; i++)
            {
                UVUnwrapSubmeshResult r = results[i];
                // Results are matched to a renderer by reference to its current shared mesh, and
                // results with an out-of-range submesh index are skipped; if two results name the
                // same submesh, the later one in the list wins.
                if (r == null || r.newMesh == null || r.sourceMesh != src) continue;
                if (r.sourceSubmeshIndex < 0 || r.sourceSubmeshIndex >= bySub.Length) continue;
                bySub[r.sourceSubmeshIndex] = r;
                any = true;
            }
            // A renderer with no matching result keeps its mesh and is not counted or reported.
            if (!any) continue;
            Mesh built = Assemble(src, bySub);
            if (built == null) continue;
            // The assembled mesh is built without blend shapes, so every shape on the replaced
            // source mesh is counted as dropped.
            lastBlendShapesDropped += src.blendShapeCount;
            // Only the renderer's reference changes; src itself is neither modified nor destroyed
            // here, and the new mesh goes into claimed.
            smr.sharedMesh = built;
            claimed.Add(built);
            lastRenderersUpdated++;
        }
        lastReport = lastRenderersUpdated == 0
            ? "No skinned renderer of the model matched the rebuilt meshes."
            : "Rebuilt " + lastSubmeshesRebuilt + " submesh(es) on " + lastRenderersUpdated + " skinned renderer(s)"
              + (lastSubmeshesKept > 0 ? ", kept " + lastSubmeshesKept : "")
              + (lastBlendShapesDropped > 0 ? ", " + lastBlendShapesDropped + " blend shape(s) not carried over" : "") + ".";
        return lastRenderersUpdated;
    }

    Mesh Assemble(Mesh src, UVUnwrapSubmeshResult[] bySub)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var weights = new List<BoneWeight>();
        var subs = new List<int[]>();
        Vector3[] sv = src.vertices;
        Vector3[] sn = src.normals;
        Vector2[] su = src.uv;
        BoneWeight[] sw = src.boneWeights;
        // A source channel is used only when it has one entry per vertex; otherwise each kept
        // vertex gets the default below.
        bool hasN = sn != null && sn.Length == sv.Length;
        bool hasU = su != null && su.Length == sv.Length;
        bool hasW = sw != null && sw.Length == sv.Length;
        for (int s = 0; s < bySub.Length; s++)
        {
            // Offset of this submesh's vertices in the combined arrays; for example, if submesh 0
            // added 120 vertices, submesh 1's local index 5 becomes 125.
            int baseIndex = verts.Count;
            UVUnwrapSubmeshResult r = bySub[s];
            if (r != null)
            {
                Mesh m = r.newMesh;
                Vector3[] v = m.vertices;
                Vector3[] n = m.normals;
                Vector2[] u = m.uv;
                // Weights come from the result's skin data when it has one per vertex, otherwise
                // from the rebuilt mesh itself; a length mismatch in either leaves every vertex
                // with zero weights.
                BoneWeight[] w = r.skin != null && r.skin.boneWeights != null && r.skin.boneWeights.Length == v.Length
                    ? r.skin.boneWeights : m.boneWeights;
                for (int i = 0; i < v.Length; i++)
                {
                    verts.Add(v[i]);
                    normals.Add(n != null && n.Length == v.Length ? n[i] : Vector3.up);
                    uvs.Add(u != null && u.Length == v.Length ? u[i] : Vector2.zero);
                    weights.Add(w != null && w.Length == v.Length ? w[i] : default(BoneWeight));
                }
                // Only submesh 0 of the rebuilt mesh is read, so each result is expected to hold
                // its submesh as a single one.
                int[] tris = m.GetTriangles(0);
                var outTris = new int[tris.Length];
                for (int t = 0; t < tris.Length; t++) outTris[t] = baseIndex + tris[t];
                subs.Add(outTris);
                lastSubmeshesRebuilt++;
            }
            else
            {
                // A kept submesh copies just the vertices its triangles use, each once, in
                // first-use order; triangles 7,3,9,3,9,12 become base, base+1, base+2, base+1,
                // base+2, base+3.
                int[] tris = src.GetTriangles(s);
                var remap = new Dictionary<int, int>();
                var outTris = new int[tris.Length];
                for (int t = 0; t < tris.Length; t++)
                {
                    int o = tris[t];
                    if (!remap.TryGetValue(o, out int ni))
                    {
                        ni = verts.Count;
                        remap[o] = ni;
                        verts.Add(sv[o]);
                        normals.Add(hasN ? sn[o] : Vector3.up);
                        uvs.Add(hasU ? su[o] : Vector2.zero);
                        weights.Add(hasW ? sw[o] : default(BoneWeight));
                    }
                    outTris[t] = ni;
                }
                subs.Add(outTris);
                lastSubmeshesKept++;
            }
        }
        var mesh = new Mesh { name = src.name + "_uv" };
        // Past 65534 vertices the default 16-bit index format cannot address every vertex, so
        // 32-bit indices are used.
        if (verts.Count > 65534) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.boneWeights = weights.ToArray();
        // Source bind poses are copied so the bone indices in the weights still refer to the
        // renderer's existing bones array.
        mesh.bindposes = src.bindposes;
        // One entry was added per source submesh, so the submesh count and order match src and the
        // renderer's materials still line up.
        mesh.subMeshCount = subs.Count;
        for (int s = 0; s < subs.Count; s++) mesh.SetTriangles(subs[s], s);
        mesh.RecalculateBounds();
        return mesh;
    }
}
