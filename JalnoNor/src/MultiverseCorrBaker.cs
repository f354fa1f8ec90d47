using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// Bakes the Multiverse Brush's Mapped-mode correspondence maps: for every texel of each part's
/// UV layout, the nearest point of a reference surface (within a reach of a share of the
/// model's size) is found and that surface's UV written to RG, with A = 1 where a point was
/// found and A = 0 elsewhere. The maps go into the MultiverseCorrCache, one per part, so a dab
/// reads the reference's paint at the matching spot.
/// </summary>
public class MultiverseCorrBaker : MonoBehaviour
{
    public PaintEngine paintEngine;
    public MultiverseCorrCache corrCache;
    public MeshBakeRasterizer rasterizer;
    /// <summary>Largest map side; parts with bigger textures are baked at this size.</summary>
    public int maxResolution = 1024;
    public float reachShare = 0.05f;

    public int lastPartCount;
    public float lastMatchFraction;
    public string lastError = "";

    /// <summary>
    /// Bakes a map for every part against the meshes under reference (all its MeshFilters and
    /// SkinnedMeshRenderers, in world space). False, with lastError set, when nothing was baked.
    /// </summary>
    public bool BakeAll(GameObject reference)
    {
        lastPartCount = 0;
        lastMatchFraction = 0f;
        lastError = "";
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (corrCache == null) corrCache = FindObjectOfType<MultiverseCorrCache>(true);
        if (paintEngine == null || corrCache == null) { lastError = "The paint engine is not ready."; return false; }
        if (reference == null) { lastError = "No reference mesh loaded."; return false; }
        if (rasterizer == null) rasterizer = GetComponent<MeshBakeRasterizer>();
        if (rasterizer == null) rasterizer = gameObject.AddComponent<MeshBakeRasterizer>();

        var world = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        Bounds bounds = new Bounds();
        bool haveBounds = false;
        foreach (MeshFilter mf in reference.GetComponentsInChildren<MeshFilter>(true))
            AddSurface(mf.sharedMesh, mf.transform, world, uvs, tris, ref bounds, ref haveBounds);
        foreach (SkinnedMeshRenderer smr in reference.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr.sharedMesh == null) continue;
            var baked = new Mesh();
            smr.BakeMesh(baked);
            AddSurface(baked, smr.transform, world, uvs, tris, ref bounds, ref haveBounds);
            Destroy(baked);
        }
        if (tris.Count == 0) { lastError = "The reference mesh has no UV-mapped triangles."; return false; }

        Vector3[] wv = world.ToArray();
        int[] wt = tris.ToArray();
        MeshTriangleGrid grid = MeshTriangleGrid.Build(wv, wt, 8);
        float reach = Mathf.Max(1e-5f, bounds.size.magnitude * reachShare);
        var found = new List<int>();
        long texels = 0, matched = 0;
        // Kept apart until the bake is known to succeed, so a refused bake leaves the cache as it was.
        var newMaps = new List<KeyValuePair<PaintManager, Texture2D>>();

        int parts = paintEngine.GetSubmeshCount();
        for (int i = 0; i < parts; i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            Mesh mesh = pm != null ? PaintEngine.GetPaintManagerPosedMesh(pm) : null;
            if (mesh == null || pm.ObjectForPainting == null) continue;
            Vector2Int size = paintEngine.GetSubmeshResolution(i);
            int res = Mathf.Clamp(Mathf.Max(size.x, size.y) > 0 ? Mathf.Max(size.x, size.y) : maxResolution, 16, Mathf.Max(16, maxResolution));
            rasterizer.resolution = res;
            if (!rasterizer.Rasterize(mesh, pm.ObjectForPainting.transform, Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1)))) continue;

            var px = new Color[res * res];
            for (int k = 0; k < px.Length; k++)
            {
                if (!rasterizer.texelMapped[k]) continue;
                texels++;
                Vector3 q = rasterizer.texelWorldPos[k];
                grid.Query(q, reach, found);
                float best = reach * reach;
                int bestTri = -1;
                Vector3 bestBary = Vector3.zero;
                foreach (int t in found)
                {
                    Vector3 bary;
                    float d2 = ModelReloadTransferBaker.ClosestOnTriangle(q, wv[wt[t * 3]], wv[wt[t * 3 + 1]], wv[wt[t * 3 + 2]], out bary);
                    if (d2 < best) { best = d2; bestTri = t; bestBary = bary; }
                }
                if (bestTri < 0) continue;
                Vector2 uv = uvs[wt[bestTri * 3]] * bestBary.x + uvs[wt[bestTri * 3 + 1]] * bestBary.y + uvs[wt[bestTri * 3 + 2]] * bestBary.z;
                px[k] = new Color(uv.x, uv.y, 0f, 1f);
                matched++;
            }
            // Half floats keep UVs exact enough for 4K sources; point filtering keeps the lookup
            // from blending across UV seams.
            var map = new Texture2D(res, res, TextureFormat.RGBAHalf, false, true);
            map.name = "MultiverseCorr_" + i;
            map.filterMode = FilterMode.Point;
            map.wrapMode = TextureWrapMode.Clamp;
            map.SetPixels(px);
            map.Apply(false);
            newMaps.Add(new KeyValuePair<PaintManager, Texture2D>(pm, map));
            lastPartCount++;
        }
        lastMatchFraction = texels > 0 ? (float)matched / texels : 0f;
        if (lastPartCount == 0) { lastError = "No part of the model could be laid out in UV space."; return false; }
        if (matched == 0)
        {
            lastError = "The reference mesh does not lie on the model - place it over the model first.";
            foreach (KeyValuePair<PaintManager, Texture2D> m in newMaps) Destroy(m.Value);
            return false;
        }
        foreach (KeyValuePair<PaintManager, Texture2D> m in newMaps) corrCache.Store(m.Key, m.Value);
        return true;
    }

    static void AddSurface(Mesh mesh, Transform tf, List<Vector3> world, List<Vector2> uvs, List<int> tris, ref Bounds bounds, ref bool haveBounds)
    {
        if (mesh == null || !mesh.isReadable || tf == null) return;
        Vector3[] v = mesh.vertices;
        Vector2[] uv = mesh.uv;
        if (v == null || uv == null || uv.Length != v.Length) return;
        int baseIndex = world.Count;
        Matrix4x4 m = tf.localToWorldMatrix;
        for (int i = 0; i < v.Length; i++)
        {
            Vector3 w = m.MultiplyPoint3x4(v[i]);
            world.Add(w);
            uvs.Add(uv[i]);
            if (!haveBounds) { bounds = new Bounds(w, Vector3.zero); haveBounds = true; }
            else bounds.Encapsulate(w);
        }
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
            int[] t = mesh.GetTriangles(s);
            for (int k = 0; k + 2 < t.Length; k += 3)
            {
                tris.Add(baseIndex + t[k]); tris.Add(baseIndex + t[k + 1]); tris.Add(baseIndex + t[k + 2]);
            }
        }
    }
}
