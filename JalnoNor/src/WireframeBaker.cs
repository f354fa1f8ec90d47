using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

/// <summary>
/// Burns the model's wireframe into a paint layer, so it is saved with the project.
///
/// For each visible part, every triangle's edges are drawn through the mesh's UV layout into the layer's
/// own texture, blended over the paint already there at the brush opacity.
/// </summary>
public class WireframeBaker : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;

    public LayerWrite guard = new LayerWrite();

    int bakeResolution;

    /// <summary>
    /// Draws the model wireframe onto the given layer. Returns false if there is no layer / no model.
    /// </summary>
    public bool BakeWireframeIntoLayer(int layerIndex, Color color)
    {
        if (paintEngine == null || layerManager == null) return false;
        if (layerManager.HasLayers() == false) return false;

        // The brush opacity becomes the line alpha, and BlendPixel blends it over existing paint.
        float opacity = Mathf.Clamp01(paintEngine.brushOpacity);
        Color lineColor = new Color(color.r, color.g, color.b, opacity);
        bool any = false;

        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
        {
            XDPaint.PaintManager pm = paintEngine.activePaintManagers[p];
            if (pm == null || pm.Initialized == false || pm.LayersController == null) continue;
            // Hidden parts are skipped, like every other whole-layer write.
            if (layerManager.IsPositionalSubmeshHidden(p)) continue;

            ReadOnlyCollection<XDPaint.Core.Layers.ILayer> layers = pm.LayersController.Layers;
            if (layers == null) continue;
            if (layerIndex < 0 || layerIndex >= layers.Count) continue;
            RenderTexture rt = layers[layerIndex].RenderTexture;
            if (rt == null) continue;

            Mesh mesh = GetMesh(pm.ObjectForPainting);
            if (mesh == null) continue;

            guard.layerManager = layerManager;
            // The layer is touched before the write and reverted after it, around each part's
            // bake.
            guard.Touch(pm, rt);
            bool ok = BakeSubmeshInto(rt, mesh, pm.SubMesh, lineColor);
            guard.Revert(pm, rt);
            if (ok) any = true;
        }

        // Layers are recomposited once, after all parts, and only if any part was written.
        if (any) layerManager.RenderAll();
        return any;
    }

    bool BakeSubmeshInto(RenderTexture rt, Mesh mesh, int submesh, Color lineColor)
    {
        if (submesh < 0 || submesh >= mesh.subMeshCount) return false;
        int[] triangles = mesh.GetTriangles(submesh);
        List<Vector2> uvs = new List<Vector2>();
        mesh.GetUVs(0, uvs);
        if (triangles.Length == 0 || uvs.Count == 0) return false;

        // Line coordinates use the width for both axes, assuming a square layer texture.
        bakeResolution = rt.width;

        // Read the layer back, draw into it on the CPU, push it once.
        RenderTexture prev = RenderTexture.active;
        // ReadPixels reads from the active render texture, so the layer is made active briefly and
        // the previous one restored.
        RenderTexture.active = rt;
        Texture2D cpu = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        cpu.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
        cpu.Apply();
        RenderTexture.active = prev;

        // Edges shared by two triangles are drawn twice, so at partial opacity they come out
        // darker.
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            Vector2 uvA = uvs[triangles[t]];
            Vector2 uvB = uvs[triangles[t + 1]];
            Vector2 uvC = uvs[triangles[t + 2]];
            DrawLineUV(cpu, uvA, uvB, lineColor);
            DrawLineUV(cpu, uvB, uvC, lineColor);
            DrawLineUV(cpu, uvC, uvA, lineColor);
        }

        cpu.Apply();
        // One upload of the edited texture replaces the layer's contents, including untouched
        // pixels.
        Graphics.Blit(cpu, rt);
        Destroy(cpu);
        return true;
    }

    Mesh GetMesh(GameObject go)
    {
        if (go == null) return null;
        MeshFilter mf = go.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        SkinnedMeshRenderer smr = go.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null) return smr.sharedMesh;
        return null;
    }

    void DrawLineUV(Texture2D tex, Vector2 uvA, Vector2 uvB, Color color)
    {
        int res = bakeResolution;
        // Bresenham, with the end points rounded to the nearest pixel.
        int x0 = Mathf.RoundToInt(uvA.x * (res - 1));
        int y0 = Mathf.RoundToInt(uvA.y * (res - 1));
        int x1 = Mathf.RoundToInt(uvB.x * (res - 1));
        int y1 = Mathf.RoundToInt(uvB.y * (res - 1));

        int dx = Mathf.Abs(x1 - x0), dy = Mathf.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
        int err = dx - dy;

        while (true)
        {
            BlendPixel(tex, x0, y0, color);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 > -dy) { err -= dy; x0 += sx; }
            if (e2 < dx) { err += dx; y0 += sy; }
        }
    }

    // src over dst: the line blends over the paint already in the layer instead of punching it out.
    void BlendPixel(Texture2D tex, int x, int y, Color src)
    {
        // Pixels outside the texture are skipped, so UVs outside 0..1 clip rather than wrap.
        if (x < 0 || x >= bakeResolution || y < 0 || y >= bakeResolution) return;
        float sa = src.a;
        // A fully opaque line replaces the pixel outright; zero alpha leaves it unchanged.
        if (sa >= 1f) { tex.SetPixel(x, y, new Color(src.r, src.g, src.b, 1f)); return; }
        if (sa <= 0f) return;
        Color dst = tex.GetPixel(x, y);
        float outA = sa + dst.a * (1f - sa);
        if (outA <= 0f) { tex.SetPixel(x, y, new Color(src.r, src.g, src.b, 0f)); return; }
        // Colors are un-premultiplied by the combined alpha so the texture keeps straight alpha.
        float outR = (src.r * sa + dst.r * dst.a * (1f - sa)) / outA;
        float outG = (src.g * sa + dst.g * dst.a * (1f - sa)) / outA;
        float outB = (src.b * sa + dst.b * dst.a * (1f - sa)) / outA;
        tex.SetPixel(x, y, new Color(outR, outG, outB, outA));
    }
}
