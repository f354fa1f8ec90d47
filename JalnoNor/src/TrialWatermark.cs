using UnityEngine;

/// <summary>
/// Marks images that leave the app while it runs as a trial: the word TRIAL in a blocky
/// pixel font, white with a dark edge at partial opacity, repeated along diagonal bands over
/// the whole image. This build has no licence that could lift the trial, so every call marks.
/// </summary>
public class TrialWatermark : MonoBehaviour
{
    public string text = "TRIAL";
    [Range(0f, 1f)] public float opacity = 0.35f;
    /// <summary>Letter height as a share of the image's shorter side.</summary>
    public float letterHeightFraction = 0.06f;

    static TrialWatermark instance;
    float nextWire;

    /// <summary>The scene has no saved objects, so the watermark makes itself after the scene loads.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void AutoCreate()
    {
        if (instance != null || FindObjectOfType<TrialWatermark>(true) != null) return;
        var go = new GameObject("TrialWatermark");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<TrialWatermark>();
    }

    /// <summary>Exporters made after startup are wired to the watermark once a second.</summary>
    void Update()
    {
        if (Time.unscaledTime < nextWire) return;
        nextWire = Time.unscaledTime + 1f;
        foreach (TextureExporter e in FindObjectsOfType<TextureExporter>(true))
            if (e.trialWatermark == null) e.trialWatermark = this;
        foreach (CopyImageController c in FindObjectsOfType<CopyImageController>(true))
            if (c.trialWatermark == null) c.trialWatermark = this;
        foreach (ScreenshotCapture s in FindObjectsOfType<ScreenshotCapture>(true))
            if (s.trialWatermark == null) s.trialWatermark = this;
    }

    // 5x7 glyphs, one string a row, top row first
    static readonly string[] T = { "#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.." };
    static readonly string[] R = { "####.", "#...#", "#...#", "####.", "#.#..", "#..#.", "#...#" };
    static readonly string[] I = { "#####", "..#..", "..#..", "..#..", "..#..", "..#..", "#####" };
    static readonly string[] A = { ".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" };
    static readonly string[] L = { "#....", "#....", "#....", "#....", "#....", "#....", "#####" };

    /// <summary>
    /// Whether exports are marked: always, since no licence can be entered or checked in this
    /// build, so the app never leaves its trial.
    /// </summary>
    public bool ShouldWatermark()
    {
        return true;
    }

    /// <summary>Marks tex when the app is a trial.</summary>
    public void ApplyIfTrial(Texture2D tex)
    {
        if (ShouldWatermark()) ApplyWatermark(tex);
    }

    /// <summary>Stamps the watermark onto tex in place (and applies it).</summary>
    public void ApplyWatermark(Texture2D tex)
    {
        if (tex == null || !tex.isReadable || tex.width < 8 || tex.height < 8) return;
        int w = tex.width, h = tex.height;
        Color32[] px = tex.GetPixels32();
        int cell = Mathf.Max(1, Mathf.RoundToInt(Mathf.Min(w, h) * letterHeightFraction / 7f));
        int wordW = (text.Length * 6 - 1) * cell, wordH = 7 * cell;
        int stepX = wordW + wordW / 2, stepY = wordH * 3;
        int row = 0;
        for (int oy = -wordH; oy < h + wordH; oy += stepY, row++)
            for (int ox = -wordW + (row % 2) * (stepX / 2); ox < w; ox += stepX)
                Word(px, w, h, ox, oy, cell);
        tex.SetPixels32(px);
        tex.Apply();
    }

    void Word(Color32[] px, int w, int h, int x0, int y0, int cell)
    {
        for (int k = 0; k < text.Length; k++)
        {
            string[] g = Glyph(text[k]);
            if (g == null) continue;
            for (int gy = 0; gy < 7; gy++)
                for (int gx = 0; gx < 5; gx++)
                    if (g[gy][gx] == '#')
                        Block(px, w, h, x0 + (k * 6 + gx) * cell, y0 + (6 - gy) * cell, cell);
        }
    }

    static string[] Glyph(char c)
    {
        switch (char.ToUpperInvariant(c))
        {
            case 'T': return T;
            case 'R': return R;
            case 'I': return I;
            case 'A': return A;
            case 'L': return L;
            default: return null;
        }
    }

    byte Mix(byte a, byte b)
    {
        return (byte)Mathf.RoundToInt(a + (b - a) * opacity);
    }

    // one glyph pixel: a light square with a one-pixel dark rim, blended at opacity
    void Block(Color32[] px, int w, int h, int x0, int y0, int cell)
    {
        for (int y = y0; y < y0 + cell; y++)
        {
            if (y < 0 || y >= h) continue;
            for (int x = x0; x < x0 + cell; x++)
            {
                if (x < 0 || x >= w) continue;
                bool rim = cell > 2 && (x == x0 || y == y0 || x == x0 + cell - 1 || y == y0 + cell - 1);
                Color32 ink = rim ? new Color32(30, 30, 30, 255) : new Color32(255, 255, 255, 255);
                int i = y * w + x;
                Color32 p = px[i];
                px[i] = new Color32(Mix(p.r, ink.r), Mix(p.g, ink.g), Mix(p.b, ink.b), p.a);
            }
        }
    }
}
