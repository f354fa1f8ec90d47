/*
 * Builds one spatial grid over all the snapshot's old triangles in world space. For each new part
 * it then rasterises the UV layout, which gives a world position per texel. Each position is
 * matched to the closest old triangle within reach, and the nearest point on it becomes an old UV.
 * These per-texel hits are computed once per part and reused for every layer: each layer's old
 * image is sampled at the hit and written over that layer for the new part. Layer properties are
 * copied afterwards, and the match share and layer count are left in public fields for the caller.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// Carries captured paint (ModelSurfaceSnapshot) onto the model now loaded: for every texel of
/// each new part's UV layout, the nearest point of the old surface (within a reach of 2% of the
/// model's size) is found and the old paint read there; texels with no old surface near stay
/// clear. The snapshot's layers are recreated in order with their name, opacity, blend mode and
/// visibility.
/// </summary>
public class ModelReloadTransferBaker : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MeshBakeRasterizer rasterizer;
    public StatusBarController statusBar;
    /// <summary>
    /// Reach is this share of the old bounds' diagonal; e.g. a 2 m diagonal gives 0.04 m.
    /// </summary>
    public float reachShare = 0.02f;

    /// <summary>
    /// Results of the last call; they are reset to zero at its start, so a failed call leaves
    /// zeros.
    /// </summary>
    public float lastMatchFraction;
    public int lastLayerCount;

    /// <summary>
    /// Where a new texel found its paint: the index of the old part in snapshot.parts and the UV on
    /// that part.
    /// </summary>
    struct Hit { public int part; public Vector2 uv; }

    public bool TransferOntoCurrentModel(ModelSurfaceSnapshot snapshot, GameObject model, out string reason)
    {
        reason = "";
        lastMatchFraction = 0f;
        lastLayerCount = 0;
        if (snapshot == null || !snapshot.hasCapture) { reason = "no paint was captured."; return false; }
        // Missing references are searched for in the scene, including inactive objects.
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        if (paintEngine == null || layerManager == null || model == null) { reason = "the new model is not ready to paint."; return false; }
        if (rasterizer == null) rasterizer = GetComponent<MeshBakeRasterizer>();
        if (rasterizer == null) rasterizer = gameObject.AddComponent<MeshBakeRasterizer>();
        if (statusBar != null) statusBar.SetStatus("Carrying " + snapshot.layers.Count + " layer(s) of paint onto the new model...");

        // One grid over every old triangle, numbered part by part.
        var world = new List<Vector3>();
        var tris = new List<int>();
        var triPart = new List<int>();
        // For each combined triangle, triPart holds the owning old part and triFirst the offset of
        // its first index in that part's tris, so the old UVs can be looked up again.
        var triFirst = new List<int>();
        for (int p = 0; p < snapshot.parts.Count; p++)
        {
            ModelSurfaceSnapshot.Part part = snapshot.parts[p];
            // Parts with no readable surface, or whose UV count differs from their vertex count,
            // are skipped; triPart still records the real index p, so part numbers stay aligned
            // with the layer image arrays.
            if (part.world == null || part.tris == null || part.uv == null || part.uv.Length != part.world.Length) continue;
            // Indices are shifted by the vertices already added so they address the combined
            // array.
            int baseIndex = world.Count;
            world.AddRange(part.world);
            // Trailing indices that don't make a full triangle are ignored.
            for (int t = 0; t + 2 < part.tris.Length; t += 3)
            {
                tris.Add(baseIndex + part.tris[t]); tris.Add(baseIndex + part.tris[t + 1]); tris.Add(baseIndex + part.tris[t + 2]);
                triPart.Add(p);
                triFirst.Add(t);
            }
        }
        if (tris.Count == 0) { reason = "the old surface had no UV-mapped triangles."; return false; }
        MeshTriangleGrid grid = MeshTriangleGrid.Build(world.ToArray(), tris.ToArray(), 8);
        // The floor keeps reach positive when the old surface has zero size.
        float reach = Mathf.Max(1e-5f, snapshot.bounds.size.magnitude * reachShare);

        while (layerManager.GetLayerCount() < snapshot.layers.Count) layerManager.AddLayer();
        int newParts = paintEngine.GetSubmeshCount();
        long texels = 0, matched = 0;
        var found = new List<int>();
        Vector3[] wv = world.ToArray();
        int[] wt = tris.ToArray();
        for (int i = 0; i < newParts; i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            Mesh mesh = pm != null ? PaintEngine.GetPaintManagerPosedMesh(pm) : null;
            if (mesh == null || pm.ObjectForPainting == null) continue;
            Vector2Int size = paintEngine.GetSubmeshResolution(i);
            // A missing resolution falls back to 1024 wide, and a missing height makes the target
            // square; e.g. a reported 2048x0 becomes 2048x2048.
            int w = Mathf.Max(1, size.x > 0 ? size.x : 1024), h = Mathf.Max(1, size.y > 0 ? size.y : w);
            // The rasterizer works on a square of the larger side, and texels of a non-square
            // target are mapped onto it by scaling.
            int res = Mathf.Max(w, h);
            rasterizer.resolution = res;
            if (!rasterizer.Rasterize(mesh, pm.ObjectForPainting.transform, Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1)))) continue;

            var hits = new Hit[w * h];
            var has = new bool[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Maps texel (x, y) of the w x h target into the res x res raster; e.g.
                    // w=2048, h=1024, res=2048 puts y=512 on raster row 1024, and Min keeps the
                    // index inside the raster.
                    int k = Mathf.Min(res - 1, y * res / h) * res + Mathf.Min(res - 1, x * res / w);
                    if (!rasterizer.texelMapped[k]) continue;
                    texels++;
                    Vector3 q = rasterizer.texelWorldPos[k];
                    grid.Query(q, reach, found);
                    // Starting best at reach squared rejects any triangle the grid returned that
                    // is farther away than reach.
                    float best = reach * reach;
                    int bestTri = -1;
                    Vector3 bestBary = Vector3.zero;
                    foreach (int t in found)
                    {
                        Vector3 bary;
                        float d2 = ClosestOnTriangle(q, wv[wt[t * 3]], wv[wt[t * 3 + 1]], wv[wt[t * 3 + 2]], out bary);
                        if (d2 < best) { best = d2; bestTri = t; bestBary = bary; }
                    }
                    // No old triangle is within reach, so this texel stays unmatched and is
                    // written as clear in every layer.
                    if (bestTri < 0) continue;
                    ModelSurfaceSnapshot.Part op = snapshot.parts[triPart[bestTri]];
                    int f = triFirst[bestTri];
                    // Interpolates the old UV with the barycentric weights of the nearest point,
                    // reading the corner indices through the old part's own tris.
                    Vector2 uv = op.uv[op.tris[f]] * bestBary.x + op.uv[op.tris[f + 1]] * bestBary.y + op.uv[op.tris[f + 2]] * bestBary.z;
                    hits[y * w + x] = new Hit { part = triPart[bestTri], uv = uv };
                    has[y * w + x] = true;
                    matched++;
                }
            }
            for (int l = 0; l < snapshot.layers.Count; l++)
            {
                ModelSnapshotLayer layer = snapshot.layers[l];
                var px = new Color[w * h];
                for (int j = 0; j < px.Length; j++)
                {
                    if (!has[j]) { px[j] = Color.clear; continue; }
                    // A layer with no image for that old part yields a clear texel.
                    Texture2D src = hits[j].part < layer.images.Length ? layer.images[hits[j].part] : null;
                    px[j] = src != null ? src.GetPixelBilinear(hits[j].uv.x, hits[j].uv.y) : Color.clear;
                }
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.SetPixels(px);
                tex.Apply(false);
                layerManager.OverwriteLayerWithImage(l, tex, i);
                Destroy(tex);
            }
        }
        // Properties are applied only after all images are written, by index, to the first
        // snapshot.layers.Count layers.
        for (int l = 0; l < snapshot.layers.Count; l++)
        {
            ModelSnapshotLayer layer = snapshot.layers[l];
            if (!string.IsNullOrEmpty(layer.name)) layerManager.RenameLayer(l, layer.name);
            layerManager.SetLayerOpacity(l, layer.opacity);
            layerManager.SetLayerBlendingMode(l, layer.blendingMode);
            // Visibility is set only when it differs from the captured value.
            if (layerManager.IsLayerVisible(l) != layer.visible) layerManager.SetLayerVisible(l, layer.visible);
        }
        lastLayerCount = snapshot.layers.Count;
        // Share of the mapped texels across all new parts that found old surface; e.g. 750 matched
        // of 1000 gives 0.75.
        lastMatchFraction = texels > 0 ? (float)matched / texels : 0f;
        // By this point the layers have already been overwritten, with clear images, and their
        // properties applied.
        if (matched == 0) { reason = "no part of the new model lies on the old surface."; return false; }
        return true;
    }

    /// <summary>Squared distance from p to the triangle, with the barycentric weights of the nearest point.</summary>
    internal static float ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out Vector3 bary)
    {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        // The region tests use dot products along the edges; here p lies beyond corner a, so a is
        // the nearest point.
        if (d1 <= 0f && d2 <= 0f) { bary = new Vector3(1, 0, 0); return ap.sqrMagnitude; }
        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        // p lies in corner b's region.
        if (d3 >= 0f && d4 <= d3) { bary = new Vector3(0, 1, 0); return bp.sqrMagnitude; }
        float vc = d1 * d4 - d3 * d2;
        // p lies in edge ab's region, and v is the projection along ab; e.g. d1=1, d3=-1 gives
        // v=0.5, the midpoint.
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) { float v = d1 / (d1 - d3); bary = new Vector3(1 - v, v, 0); return (p - (a + ab * v)).sqrMagnitude; }
        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        // p lies in corner c's region.
        if (d6 >= 0f && d5 <= d6) { bary = new Vector3(0, 0, 1); return cp.sqrMagnitude; }
        float vb = d5 * d2 - d1 * d6;
        // p lies in edge ac's region; w is found by the same projection along ac.
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) { float w = d2 / (d2 - d6); bary = new Vector3(1 - w, 0, w); return (p - (a + ac * w)).sqrMagnitude; }
        float va = d3 * d6 - d5 * d4;
        // p lies in edge bc's region, and w is the share of the way from b to c.
        if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f)
        {
            float w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
            bary = new Vector3(0, 1 - w, w);
            return (p - (b + (c - b) * w)).sqrMagnitude;
        }
        // p projects inside the triangle, and the weights are the sub-areas va, vb and vc
        // normalised by their sum.
        float denom = 1f / (va + vb + vc);
        float vv = vb * denom, ww = vc * denom;
        bary = new Vector3(1 - vv - ww, vv, ww);
        return (p - (a + ab * vv + ac * ww)).sqrMagnitude;
    }
}
