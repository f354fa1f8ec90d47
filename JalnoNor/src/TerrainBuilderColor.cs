using System.Diagnostics;
using UnityEngine;

/// <summary>The terrain colour INSTRUMENT: it paints the built ground onto one layer from the layers panel, by
/// height or slope, either as a gradient ramp or as a texture fill by height and slope. It writes the
/// layer through LayerManager.AddLayerWithTexture / SetLayerTexture. Repaints quietly whenever an option
/// changes, so the ramp, the reverse and the slope angle are live, and there is never a Paint
/// button to press after you have named a ramp.</summary>
public class TerrainBuilderColor : MonoBehaviour
{
    // Colour source.
    public const int SourceGradient = 0, SourceTextures = 1;
    // What the ramp or the texture fill runs along.
    public const int ByHeight = 0, BySlope = 1;

    public TerrainBuilderField field;
    public TerrainBuilderMesh terrainMesh;
    public LayerManager layerManager;
    public TerrainBuilderTextureFill fill;
    public StatusBarController statusBar;

    // The chosen ramp, as a name and as its stops string.
    public string gradientName = "", gradientStops = "";
    public int source = SourceGradient;
    public int colorBy = ByHeight;
    public bool gradientReverse = false;
    // Slope degrees that reach the steep end of the ramp; every face at or past it is fully steep.
    public float slopeFull = 45f;

    public string layerName = "Terrain Color";

    // Side of the texture fill when there is no layer yet to take the size from; the size used is kept
    // between 256 and 4096.
    public int outputSize = 2048;
    public float repaintDelay = 0.35f;

    // The number of paints, and the milliseconds the last one took.
    public int paints, lastMs;
    public bool repaintQueued;
    private float repaintAt;
    public string lastStatus = "";

    private const string KeySource = "smp.terrain.color.source";
    private const string KeyBy = "smp.terrain.color.by";
    private const string KeyGradName = "smp.terrain.color.gradname";
    private const string KeyGradStops = "smp.terrain.color.gradstops";
    private const string KeyGradRev = "smp.terrain.color.gradrev";
    private const string KeySlopeFull = "smp.terrain.color.slopefull";

    private void Awake() { LoadOptions(); }

    // ----- persistence -----

    /// <summary>The source, what the colour runs along, the gradient (name, stops and reverse) and the slope
    /// full angle, so a choice survives a restart.</summary>
    public void LoadOptions()
    {
        // Stored values are clamped on load, so an out-of-range saved value cannot select a source
        // or axis that does not exist.
        source = Mathf.Clamp(PlayerPrefs.GetInt(KeySource, source), SourceGradient, SourceTextures);
        colorBy = Mathf.Clamp(PlayerPrefs.GetInt(KeyBy, colorBy), ByHeight, BySlope);
        gradientName = PlayerPrefs.GetString(KeyGradName, gradientName);
        gradientStops = PlayerPrefs.GetString(KeyGradStops, gradientStops);
        gradientReverse = PlayerPrefs.GetInt(KeyGradRev, gradientReverse ? 1 : 0) != 0;
        slopeFull = Mathf.Clamp(PlayerPrefs.GetFloat(KeySlopeFull, slopeFull), 5f, 89f);
    }

    public void SaveOptions()
    {
        PlayerPrefs.SetInt(KeySource, source);
        PlayerPrefs.SetInt(KeyBy, colorBy);
        PlayerPrefs.SetString(KeyGradName, gradientName ?? "");
        PlayerPrefs.SetString(KeyGradStops, gradientStops ?? "");
        PlayerPrefs.SetInt(KeyGradRev, gradientReverse ? 1 : 0);
        PlayerPrefs.SetFloat(KeySlopeFull, slopeFull);
    }

    // ----- the options, each repainting quietly -----

    public void SetSource(int s) { source = Mathf.Clamp(s, SourceGradient, SourceTextures); SaveOptions(); RequestRepaint(); }
    public void SetColorBy(int by) { colorBy = Mathf.Clamp(by, ByHeight, BySlope); SaveOptions(); RequestRepaint(); }
    /// <summary>
    /// Choosing a ramp switches to the gradient source and paints at once, without waiting for the
    /// delay, so the first paint makes the layer.
    /// </summary>
    public void SetGradient(string name, string stops) { gradientName = name ?? ""; gradientStops = stops ?? ""; source = SourceGradient; SaveOptions(); Paint(); }
    public void SetGradientReverse(bool on) { gradientReverse = on; SaveOptions(); RequestRepaint(); }
    public void SetSlopeFull(float deg) { slopeFull = Mathf.Clamp(deg, 5f, 89f); SaveOptions(); RequestRepaint(); }

    /// <summary>Whether the terrain carries a color layer, so the options know whether to repaint at all.</summary>
    public bool HasColorLayer()
    {
        return layerManager != null && layerManager.FindLayerByName(layerName) >= 0;
    }

    /// <summary>Repaint the layer in a moment, once the option stops changing, so a drag on the slope slider
    /// writes the picture once instead of dozens of times.</summary>
    public void RequestRepaint()
    {
        // Option changes only repaint an existing color layer. They never create the layer; only
        // Paint does that.
        if (!HasColorLayer() || !HasTerrain()) return;
        repaintQueued = true;
        // Unscaled time keeps the delay running when the time scale is zero.
        repaintAt = Time.unscaledTime + repaintDelay;
    }

    private void Update()
    {
        if (repaintQueued && Time.unscaledTime >= repaintAt) { repaintQueued = false; Paint(); }
    }

    /// <summary>True once there is a field and a made mesh to take height and slope off.</summary>
    private bool HasTerrain()
    {
        return field != null && field.HasField() && terrainMesh != null && terrainMesh.IsAttached();
    }

    /// <summary>Paint the chosen colour source onto the color layer, making the layer on the first paint and
    /// writing into it after, so a ramp you picked a moment ago is the picture you have. Returns the status line.</summary>
    public string Paint()
    {
        // A paint clears any queued repaint, so a debounce that is pending does not paint the same
        // picture again.
        repaintQueued = false;
        if (!HasTerrain()) return Say("Terrain: make a terrain first (New Terrain or Import Heightmap).");
        if (layerManager == null) return Say("Terrain: the layers are not ready yet.");

        Stopwatch sw = Stopwatch.StartNew();
        float[] ht, slope;
        BuildAnalysis(out ht, out slope);

        int w = field.w, h = field.h;
        Texture2D tex;
        string painted;
        // With no fill assigned, the gradient branch is used even when the source is textures.
        if (source == SourceTextures && fill != null)
        {
            // Square, at the existing layer's size when there is one, else the output size, kept between
            // 256 and 4096.
            int size = outputSize;
            int li0 = layerManager.FindLayerByName(layerName);
            RenderTexture land0 = li0 >= 0 ? layerManager.GetLayerRenderTexture(li0) : null;
            // The fill stays square by taking the larger side of the existing layer.
            if (land0 != null) size = Mathf.Max(land0.width, land0.height);
            size = Mathf.Clamp(size, 256, 4096);
            Color32[] pix = fill.Compute(ht, slope, w, h, size);
            if (pix == null) return Say("Terrain: the texture fill failed (" + fill.lastProblem + ").");
            tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.SetPixels32(pix);
            painted = "textures (" + size + " px, " + Mathf.RoundToInt(fill.tilesAcross) + " repeats across)";
        }
        else
        {
            // The chosen ramp as a table of 256 steps, so there is no ramp evaluation per texel.
            Color[] colors;
            float[] positions;
            if (string.IsNullOrEmpty(gradientStops) || !GradientRamp.TryParse(gradientStops, out colors, out positions))
            {
                // With no stops, or stops that fail to parse, a black to white ramp is used.
                colors = new Color[] { Color.black, Color.white };
                positions = new float[] { 0f, 1f };
            }
            Color32[] ramp = new Color32[256];
            for (int i = 0; i < 256; i++) ramp[i] = (Color32)GradientRamp.EvaluateStops(colors, positions, i / 255f);

            Color32[] pix = new Color32[w * h];
            // slopeFull is already clamped to 5 through 89, and Max(1) also keeps this division
            // away from zero.
            float slopeScale = 1f / Mathf.Max(1f, slopeFull);
            for (int i = 0; i < pix.Length; i++)
            {
                // Slope is scaled so slopeFull reaches the end of the ramp; with slopeFull 45, a
                // 22.5 degree face gives 0.5 and a 60 degree face clamps to 1. Height is already 0
                // to 1 from BuildAnalysis.
                float v = colorBy == BySlope ? Mathf.Clamp01(slope[i] * slopeScale) : ht[i];
                if (gradientReverse) v = 1f - v;
                // v is kept in 0 to 1, so v * 255 + 0.5 truncates to a ramp index from 0 to 255;
                // for example v = 0.5 gives 128.
                Color32 c = ramp[(int)(v * 255f + 0.5f)];
                // Every texel is made opaque, whatever alpha the ramp stops carry.
                c.a = 255;
                pix[i] = c;
            }
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels32(pix);
            painted = "the " + (string.IsNullOrEmpty(gradientName) ? "black to white" : gradientName) + " gradient by " + (colorBy == BySlope ? "slope" : "height");
        }
        tex.name = "Terrain Color";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.Apply(false);

        // The layer is looked up again here, because the texture branch only reads the layer when
        // the texture source is used.
        int idx = layerManager.FindLayerByName(layerName);
        bool added = false;
        if (idx >= 0) layerManager.SetLayerTexture(idx, tex);
        else { idx = layerManager.AddLayerWithTexture(layerName, tex, false); added = idx >= 0; }
        // The texture is destroyed here whether the layer was set, added or could not be made.
        Destroy(tex);

        if (idx < 0) return Say("Terrain: the " + layerName + " layer could not be made.");
        paints++;
        lastMs = (int)sw.ElapsedMilliseconds;
        return Say("Terrain: " + (added ? "made the " : "repainted the ") + layerName + " layer with " + painted + " (" + lastMs + " ms). Paint over it on a layer above; Paint Color again after you reshape the ground.");
    }

    /// <summary>The two maps a paint needs from the field: normalised height 0 to 1 and the central slope in
    /// degrees, at the field's own size, using the mesh's vertical scale for heights and its horizontal scale
    /// for the cell steps, so the slope is true on every landscape and every relief.</summary>
    public void BuildAnalysis(out float[] ht, out float[] slope)
    {
        int w = field.w, h = field.h;
        float[] height = field.height;
        // The range is recomputed before min and max are read, so the heights are normalised
        // against the field as it is now.
        field.RecomputeRange();
        float lo = field.minHeight, span = field.maxHeight - field.minHeight;
        // On a flat field the span is zero, so inv is 0 and every height maps to 0, the low end of
        // the ramp.
        float inv = span > 1e-7f ? 1f / span : 0f;
        ht = new float[w * h];
        slope = new float[w * h];

        float scaleZ = terrainMesh != null ? terrainMesh.WorldPerLocalZ() : 1f;
        float scaleX = terrainMesh != null ? terrainMesh.WorldPerLocalXY() : 1f;
        // Both cell steps use the horizontal world scale, and heights use the vertical one.
        float stepX = field.CellX() * scaleX, stepZ = field.CellY() * scaleX;

        for (int row = 0; row < h; row++)
        {
            // Rows and columns are clamped at the border, so edge cells use a one-sided difference
            // over one cell instead of a central difference over two; the divisor follows the real
            // span.
            int rn = Mathf.Max(0, row - 1), rs = Mathf.Min(h - 1, row + 1);
            for (int col = 0; col < w; col++)
            {
                int idx = row * w + col;
                ht[idx] = (height[idx] - lo) * inv;
                int cw = Mathf.Max(0, col - 1), ce = Mathf.Min(w - 1, col + 1);
                // On a field one cell wide, ce equals cw, so the difference is 0 and the Max only
                // keeps the division finite.
                float dzdx = (height[row * w + ce] - height[row * w + cw]) * scaleZ / Mathf.Max(1e-9f, (ce - cw) * stepX);
                float dzdy = (height[rs * w + col] - height[rn * w + col]) * scaleZ / Mathf.Max(1e-9f, (rs - rn) * stepZ);
                // The slope is the arctangent of the gradient length; a rise of 1 over a run of 1
                // gives 45 degrees.
                slope[idx] = Mathf.Atan(Mathf.Sqrt(dzdx * dzdx + dzdy * dzdy)) * Mathf.Rad2Deg;
            }
        }
    }

    private string Say(string msg)
    {
        lastStatus = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
        return msg;
    }
}
