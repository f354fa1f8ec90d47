// Scans the painted model for uneven texel density.

using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Paint Texel Density: a heat map, in the Diagnosis layer, of how many texture pixels cover one
/// unit of surface on each triangle, as IdealTexelScanner reads it. Colours run against the
/// model's area-weighted median: blue at half of it or less (stretched thin, blurry), through
/// green at the median, to red at twice it or more (dense).
/// </summary>
public class PaintTexelDensityScanner : MeshMapBaker
{
    public static readonly Color Stretched = new Color(0.1f, 0.25f, 1f);
    public static readonly Color Even = new Color(0.2f, 0.85f, 0.3f);
    public static readonly Color Dense = new Color(1f, 0.15f, 0.1f);

    public IdealTexelScanner scanner;
    public string lastReport = "";
    public int triangles, stretchedTriangles, denseTriangles, markedTexels;
    public float lowest, highest;

    public override string MapName { get { return "Paint Texel Density"; } }

    protected override void OnBeforeBake(GameObject model)
    {
        triangles = stretchedTriangles = denseTriangles = markedTexels = 0;
        lowest = highest = 0f;
        if (scanner == null) scanner = FindObjectOfType<IdealTexelScanner>(true);
        if (scanner != null)
        {
            if (scanner.paintEngine == null) scanner.paintEngine = paintEngine;
            scanner.Scan();
        }
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written,
        Action<float, string> onProgress, Action<bool> result)
    {
        IdealTexelScanner.PartReading reading = null;
        if (scanner != null)
            foreach (IdealTexelScanner.PartReading part in scanner.parts)
                if (part.paintManager == target.pm) reading = part;
        if (reading == null || scanner.modelMedian <= 0f) { result(false); yield break; }
        var colors = new Color[reading.density.Length];
        for (int t = 0; t < colors.Length; t++)
        {
            float d = reading.density[t];
            if (d <= 0f) continue;
            colors[t] = Heat(d / scanner.modelMedian);
            triangles++;
            if (d <= scanner.modelMedian * 0.5f) stretchedTriangles++;
            if (d >= scanner.modelMedian * 2f) denseTriangles++;
            lowest = lowest <= 0f ? d : Mathf.Min(lowest, d);
            highest = Mathf.Max(highest, d);
        }
        markedTexels += PaintDiagnosisController.PaintPolygons(rasterizer, colors, pixels, written);
        result(true);
    }

    protected override void OnAfterBake()
    {
        if (scanner == null || !scanner.HasScan) { lastReport = "Paint Texel Density: no paintable part to measure."; return; }
        string unit = scanner.unitsPerMeter > 0f ? " px/m" : " px per unit";
        lastReport = "Paint Texel Density: median " + Mathf.RoundToInt(scanner.modelMedian) + unit + ", lowest "
            + Mathf.RoundToInt(lowest) + ", highest " + Mathf.RoundToInt(highest) + "; " + stretchedTriangles + " of " + triangles
            + " triangles at half the median or less (blue), " + denseTriangles + " at twice or more (red).";
    }

    /// <summary>The heat colour of a density given as a share of the median.</summary>
    public static Color Heat(float ratio)
    {
        float octaves = Mathf.Clamp(Mathf.Log(Mathf.Max(1e-6f, ratio), 2f), -1f, 1f);
        return octaves < 0f ? Color.Lerp(Even, Stretched, -octaves) : Color.Lerp(Even, Dense, octaves);
    }
}
