// Bakes a diagnosis map of noise in the normal channel.

using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Paint Normal Noise: colours every texel, in the Diagnosis layer, by how many degrees its
/// normal-map normal disagrees with its neighbours' (the largest angle to the four around it on
/// the same part) - white when smooth, amber at a few degrees, red at redDegrees or more.
/// </summary>
public class NormalNoiseDiagnosisBaker : MeshMapBaker
{
    public static readonly Color Smooth = Color.white;
    public static readonly Color Grain = new Color(1f, 0.7f, 0.15f);
    public static readonly Color Sparkle = new Color(0.95f, 0.1f, 0.1f);

    public float redDegrees = 10f;
    public float smoothDegrees = 1f;
    public string lastReport = "";
    public int texels, grainy, noisy, partsWithMap;
    public float meanDegrees;

    double sumDegrees;

    public override string MapName { get { return "Paint Normal Noise"; } }

    protected override void OnBeforeBake(GameObject model)
    {
        texels = grainy = noisy = partsWithMap = 0;
        sumDegrees = 0.0;
        meanDegrees = 0f;
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written,
        Action<float, string> onProgress, Action<bool> result)
    {
        Color[] map = NormalMapDiagnosisBaker.ReadNormalMap(appManager, target.pm, res);
        if (map == null) { result(false); yield break; }
        partsWithMap++;
        float[] degrees = Disagreement(map, rasterizer.texelMapped, res);
        for (int i = 0; i < pixels.Length; i++)
        {
            if (!rasterizer.texelMapped[i]) continue;
            pixels[i] = ColorFor(degrees[i]);
            written[i] = true;
        }
        result(true);
    }

    protected override void OnAfterBake()
    {
        meanDegrees = texels > 0 ? (float)(sumDegrees / texels) : 0f;
        lastReport = partsWithMap == 0 ? "Paint Normal Noise: the model has no imported normal map to check."
            : "Paint Normal Noise: " + texels + " texels, " + (texels - grainy - noisy) + " smooth (white), " + grainy
              + " a few degrees off (amber), " + noisy + " " + redDegrees.ToString("0") + " degrees or more (red); mean "
              + meanDegrees.ToString("0.0") + " degrees.";
    }

    /// <summary>Per mapped texel, the largest angle in degrees between its normal and a mapped neighbour's.</summary>
    public static float[] Disagreement(Color[] map, bool[] mapped, int res)
    {
        var degrees = new float[res * res];
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                int i = y * res + x;
                if (!mapped[i]) continue;
                Vector3 n = NormalMapDiagnosisBaker.Decode(map[i]);
                float worst = 0f;
                if (x > 0 && mapped[i - 1]) worst = Mathf.Max(worst, Vector3.Angle(n, NormalMapDiagnosisBaker.Decode(map[i - 1])));
                if (x < res - 1 && mapped[i + 1]) worst = Mathf.Max(worst, Vector3.Angle(n, NormalMapDiagnosisBaker.Decode(map[i + 1])));
                if (y > 0 && mapped[i - res]) worst = Mathf.Max(worst, Vector3.Angle(n, NormalMapDiagnosisBaker.Decode(map[i - res])));
                if (y < res - 1 && mapped[i + res]) worst = Mathf.Max(worst, Vector3.Angle(n, NormalMapDiagnosisBaker.Decode(map[i + res])));
                degrees[i] = worst;
            }
        }
        return degrees;
    }

    /// <summary>White up to smoothDegrees, amber between, red from redDegrees; counts what it colours.</summary>
    public Color ColorFor(float deg)
    {
        texels++;
        sumDegrees += deg;
        if (deg >= redDegrees) { noisy++; return Sparkle; }
        if (deg <= smoothDegrees) return Smooth;
        grainy++;
        float t = Mathf.Clamp01((deg - smoothDegrees) / Mathf.Max(1e-3f, redDegrees - smoothDegrees));
        return t < 0.5f ? Color.Lerp(Smooth, Grain, t * 2f) : Color.Lerp(Grain, Sparkle, (t - 0.5f) * 2f);
    }
}
