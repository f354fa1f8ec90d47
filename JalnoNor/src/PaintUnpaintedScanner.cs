// Scans the painted model for unpainted areas.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Paint Unpainted, the did-I-miss-a-spot check: marks green, in the Diagnosis layer, every
/// triangle that no paint layer has written a single texel of. The base layer (the imported
/// texture or colour) and the Diagnosis layer itself do not count as paint.
/// </summary>
public class PaintUnpaintedScanner : MeshMapBaker
{
    public static readonly Color UnpaintedColor = new Color(0.1f, 0.85f, 0.2f);

    public string lastReport = "";
    public int triangles, unpaintedTriangles, markedTexels, layersRead;

    public override string MapName { get { return "Paint Unpainted"; } }

    protected override void OnBeforeBake(GameObject model)
    {
        triangles = unpaintedTriangles = markedTexels = layersRead = 0;
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written,
        Action<float, string> onProgress, Action<bool> result)
    {
        var paint = new List<Color32[]>();
        int count = layerManager.GetSubmeshLayerCount(target.positional);
        // Layer 0 is the base the import filled; paint starts above it.
        for (int i = 1; i < count; i++)
        {
            if (layerManager.GetLayerName(i) == PaintDiagnosisController.LayerName) continue;
            Texture2D tex = layerManager.ReadLayerTexture(i, target.positional, res, res);
            if (tex == null) continue;
            paint.Add(tex.GetPixels32());
            Destroy(tex);
        }
        layersRead = Mathf.Max(layersRead, paint.Count);
        Color[] colors = Classify(rasterizer, target.mesh.GetTriangles(target.submesh).Length / 3, paint);
        markedTexels += PaintDiagnosisController.PaintPolygons(rasterizer, colors, pixels, written);
        result(true);
        yield break;
    }

    protected override void OnAfterBake()
    {
        lastReport = "Paint Unpainted: " + unpaintedTriangles + " of " + triangles + " triangles hold no paint on any of "
            + layersRead + " paint layer(s) (green, " + markedTexels + " texels).";
    }

    /// <summary>
    /// Unpainted green for each triangle none of whose texels (as laid out by the rasterizer)
    /// has any alpha in any of the given layers; no alpha for painted triangles.
    /// </summary>
    public Color[] Classify(MeshBakeRasterizer r, int triangleCount, List<Color32[]> layers)
    {
        var painted = new bool[triangleCount];
        var mapped = new bool[triangleCount];
        for (int i = 0; i < r.texelMapped.Length; i++)
        {
            if (!r.texelMapped[i]) continue;
            int t = r.texelTriangle[i];
            if (t < 0 || t >= triangleCount) continue;
            mapped[t] = true;
            if (painted[t]) continue;
            foreach (Color32[] layer in layers)
                if (i < layer.Length && layer[i].a > 0) { painted[t] = true; break; }
        }
        var colors = new Color[triangleCount];
        for (int t = 0; t < triangleCount; t++)
        {
            if (!mapped[t]) continue;
            triangles++;
            if (!painted[t]) { colors[t] = UnpaintedColor; unpaintedTriangles++; }
        }
        return colors;
    }
}
