/*
 * Turns a picture of contour lines into a height array for a gw by gh grid, and can also lay the
 * picture onto the paint as a layer. BuildHeights does the work in order: it loads and shrinks the
 * picture, extracts its ink, blurs and cuts the lines, and moves them to a solve grid. There it
 * cleans the lines, measures enclosure, fills in heights, smooths and normalises them, then
 * resamples to the grid and scales by hillHeight. Awake calls LoadOptions, which reads the options
 * from PlayerPrefs, and SaveOptions writes them back. Each run's measurements go to the last*
 * fields, which Summary formats.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// Turns a picture of contour lines into a height map. The picture is first changed into a clean
/// line image, and the heights are then worked out from the rings the lines enclose. The original
/// can also be laid onto the paint as a layer of its own.
/// </summary>
public class TerrainBuilderHachureImport : MonoBehaviour
{
    public LayerManager layerManager;
    public TerrainBuilderHeightImport heightImport;

    /// <summary>
    /// Normalised heights from 0 to 1 are multiplied by this, so the returned heights run from 0 to
    /// hillHeight; it is clamped to hillHeightMin..hillHeightMax on load and again in BuildHeights.
    /// </summary>
    public float hillHeight = 0.05f;
    public float hillHeightMin = 0.005f;
    public float hillHeightMax = 0.30f;
    public float inkThreshold = 0.28f;
    public float inkRamp = 0.32f;
    public float strokeReach = 1f;
    /// <summary>
    /// thinLines and sealGaps are counted in cells of a 512-cell grid and scaled by grain to the
    /// actual solve grid.
    /// </summary>
    public int thinLines = 1;
    public int sealGaps = 2;
    public float ringReach = 0.05f;
    public float domeTops = 0.02f;
    public int smoothCells = 2;
    public bool dropColorInk = true;
    public float colorTolerance = 0.08f;
    public bool mapAsPaint = true;
    public bool matchProportions = true;
    /// <summary>
    /// A solve cell whose cleaned line value is at or above flatLevel is marked as band, the mask
    /// handed to Enclosure.
    /// </summary>
    public float flatLevel = 0.35f;
    public float seedBelow = 0.6f;
    public float leak = 0.6f;
    public int rayCount = 16;

    /// <summary>
    /// Only these twelve options persist; inkRamp, colorTolerance, flatLevel, seedBelow, leak,
    /// rayCount, workMax and solveMax keep their inspector values.
    /// </summary>
    const string KeyHeight = "smp.terrain.hachure.height";
    const string KeyInk = "smp.terrain.hachure.ink";
    const string KeyReach = "smp.terrain.hachure.reach";
    const string KeyThin = "smp.terrain.hachure.thin";
    const string KeySeal = "smp.terrain.hachure.seal";
    const string KeyRing = "smp.terrain.hachure.ring";
    const string KeyDome = "smp.terrain.hachure.dome";
    const string KeySmooth = "smp.terrain.hachure.smooth";
    const string KeyColor = "smp.terrain.hachure.dropcolor";
    const string KeyPaint = "smp.terrain.hachure.paint";
    const string KeyMatch = "smp.terrain.hachure.match";
    const string KeyAnalysis = "smp.terrain.hachure.analysis";

    void Awake()
    {
        LoadOptions();
    }

    public void LoadOptions()
    {
        // Each stored value is clamped to the range the tool allows, so an out-of-range saved
        // number never reaches BuildHeights; bools are stored as 0 or 1.
        hillHeight = Mathf.Clamp(PlayerPrefs.GetFloat(KeyHeight, hillHeight), hillHeightMin, hillHeightMax);
        inkThreshold = Mathf.Clamp(PlayerPrefs.GetFloat(KeyInk, inkThreshold), 0.05f, 0.65f);
        strokeReach = Mathf.Clamp(PlayerPrefs.GetFloat(KeyReach, strokeReach), 0.4f, 3f);
        thinLines = Mathf.Clamp(PlayerPrefs.GetInt(KeyThin, thinLines), 0, 4);
        sealGaps = Mathf.Clamp(PlayerPrefs.GetInt(KeySeal, sealGaps), 0, 8);
        ringReach = Mathf.Clamp(PlayerPrefs.GetFloat(KeyRing, ringReach), 0.02f, 0.15f);
        domeTops = Mathf.Clamp(PlayerPrefs.GetFloat(KeyDome, domeTops), 0f, 0.10f);
        smoothCells = Mathf.Clamp(PlayerPrefs.GetInt(KeySmooth, smoothCells), 0, 8);
        dropColorInk = PlayerPrefs.GetInt(KeyColor, dropColorInk ? 1 : 0) != 0;
        mapAsPaint = PlayerPrefs.GetInt(KeyPaint, mapAsPaint ? 1 : 0) != 0;
        matchProportions = PlayerPrefs.GetInt(KeyMatch, matchProportions ? 1 : 0) != 0;
        saveAnalysis = PlayerPrefs.GetInt(KeyAnalysis, saveAnalysis ? 1 : 0) != 0;
    }

    public void SaveOptions()
    {
        PlayerPrefs.SetFloat(KeyHeight, hillHeight);
        PlayerPrefs.SetFloat(KeyInk, inkThreshold);
        PlayerPrefs.SetFloat(KeyReach, strokeReach);
        PlayerPrefs.SetInt(KeyThin, thinLines);
        PlayerPrefs.SetInt(KeySeal, sealGaps);
        PlayerPrefs.SetFloat(KeyRing, ringReach);
        PlayerPrefs.SetFloat(KeyDome, domeTops);
        PlayerPrefs.SetInt(KeySmooth, smoothCells);
        PlayerPrefs.SetInt(KeyColor, dropColorInk ? 1 : 0);
        PlayerPrefs.SetInt(KeyPaint, mapAsPaint ? 1 : 0);
        PlayerPrefs.SetInt(KeyMatch, matchProportions ? 1 : 0);
        PlayerPrefs.SetInt(KeyAnalysis, saveAnalysis ? 1 : 0);
    }

    /// <summary>Restore the default numbers and switch colored-ink dropping back on.</summary>
    public void ResetOptions()
    {
        // mapAsPaint, matchProportions and saveAnalysis are not reset here, but SaveOptions still
        // stores their current values.
        hillHeight = 0.05f;
        inkThreshold = 0.28f;
        strokeReach = 1.0f;
        thinLines = 1;
        sealGaps = 2;
        ringReach = 0.05f;
        domeTops = 0.02f;
        smoothCells = 2;
        dropColorInk = true;
        SaveOptions();
    }

    TerrainBuilderHeightImport HI()
    {
        // The lookup includes inactive objects, and the result is cached in heightImport for later
        // calls.
        if (heightImport == null) heightImport = FindObjectOfType<TerrainBuilderHeightImport>(true);
        return heightImport;
    }

    public void PickFile(System.Action<string> onPicked)
    {
        TerrainBuilderHeightImport h = HI();
        // With no importer the callback is never invoked; only lastProblem reports the failure.
        if (h == null) { lastProblem = "the image importer is not wired"; return; }
        h.PickFile(onPicked);
    }

    public string PasteFile()
    {
        TerrainBuilderHeightImport h = HI();
        if (h == null) { lastProblem = "the image importer is not wired"; return ""; }
        string p = h.PasteFile();
        // An empty path counts as failure, and the importer's own reason is copied into
        // lastProblem.
        if (string.IsNullOrEmpty(p)) lastProblem = h.lastProblem;
        return p;
    }

    public bool ReadImageSize(string path, out int w, out int h)
    {
        w = 0; h = 0;
        // The whole image is decoded just to learn its size, then destroyed; a zero width or
        // height also returns false.
        Texture2D t = ImageFileLoader.Load(path);
        if (t == null) return false;
        w = t.width; h = t.height;
        Object.Destroy(t);
        return w > 0 && h > 0;
    }

    public string lastPath = "";
    public string lastProblem = "";
    /// <summary>
    /// Each BuildHeights call overwrites these; Summary reads them.
    /// </summary>
    public int lastImageWidth, lastImageHeight, lastWorkW, lastWorkH, lastSolveW, lastSolveH;
    public float lastColorShare, lastBandShare, lastSeedShare;
    public float lastRawTop;
    public int lastMs;

    /// <summary>
    /// The longest side of the line image as it is read for itself. Read bigger than the grid it
    /// becomes, so thin lines survive being brought down to that size.
    /// </summary>
    public int workMax = 1600;
    /// <summary>The longest side the work is carried out at.</summary>
    public int solveMax = 512;

    public string mapLayerName = "Hachure Map";
    public bool saveAnalysis = false;
    public string lastAnalysisFolder = "";

    /// <summary>
    /// Returns gw*gh heights from 0 to hillHeight, or null with lastProblem set when the image
    /// cannot be loaded or read back.
    /// </summary>
    public float[] BuildHeights(string path, int gw, int gh)
    {
        lastProblem = "";
        lastAnalysisFolder = "";
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        Texture2D tex = ImageFileLoader.Load(path);
        if (tex == null) { lastProblem = string.IsNullOrEmpty(ImageFileLoader.LastError) ? "the image could not be read" : ImageFileLoader.LastError; return null; }
        lastPath = path;
        lastImageWidth = tex.width; lastImageHeight = tex.height;

        // 1. Read the picture at its working size.
        float scale = Mathf.Min(1f, (float)workMax / Mathf.Max(tex.width, tex.height));
        // Images are only shrunk, never enlarged: a 4000 x 3000 picture with workMax 1600 gives
        // scale 0.4 and is read at 1600 x 1200; each side is at least 8.
        int ww = Mathf.Max(8, Mathf.RoundToInt(tex.width * scale));
        int wh = Mathf.Max(8, Mathf.RoundToInt(tex.height * scale));
        Color32[] px = TerrainBuilderTextureRead.ReadColor32(tex, ww, wh);
        Object.Destroy(tex);
        if (px == null || px.Length != ww * wh) { lastProblem = "the image could not be read back from the graphics card"; return null; }
        lastWorkW = ww; lastWorkH = wh;

        // 2. Every mark the lines are drawn with, as one line image.
        float colorShare;
        float[] ink = TerrainBuilderHachureInk.Ink(px, ww, wh, dropColorInk, colorTolerance, out colorShare);
        lastColorShare = colorShare;

        // 3. Smooth the marks first and cut them afterwards, so small breaks in a line
        //    are bridged before the threshold is applied.
        int pylon = Mathf.Max(ww, wh);
        // For a 1600-pixel longest side and strokeReach 1, spread is round(11.43) = 11; two
        // box-blur passes give a smoother falloff than one.
        int spread = Mathf.Max(1, Mathf.RoundToInt(pylon / 140f * strokeReach));
        // The blur works on a copy, so ink stays unblurred for the first analysis image.
        float[] healed = (float[])ink.Clone();
        TerrainBuilderHeightImport.BoxBlur(healed, ww, wh, spread);
        TerrainBuilderHeightImport.BoxBlur(healed, ww, wh, spread);
        float lo = inkThreshold;
        // The ramp is at least 0.05 wide, so the division below never divides by zero; with the
        // defaults lo is 0.28 and hi 0.60.
        float hi = inkThreshold + Mathf.Max(0.05f, inkRamp);
        float[] drawn = new float[healed.Length];
        for (int i = 0; i < healed.Length; i++)
        {
            // With the defaults a blurred value of 0.44 gives t = 0.5 and a drawn value of 0.5 *
            // 0.5 * (3 - 1) = 0.5.
            float t = Mathf.Clamp01((healed[i] - lo) / (hi - lo));
            drawn[i] = t * t * (3f - 2f * t); // smoothstep: the rise from gap to line has no step in it
        }

        // 4. Work at the size the result will have, capped at solveMax.
        int solveCells = solveMax;
        // A 2049 x 2049 grid gives solveScale 512 / 2049 and a 512 x 512 solve grid with grain 1;
        // a 256 x 256 grid is not scaled, so grain is 0.5.
        float solveScale = Mathf.Min(1f, (float)solveCells / Mathf.Max(gw, gh));
        int sw = Mathf.Max(8, Mathf.RoundToInt(gw * solveScale));
        int sh = Mathf.Max(8, Mathf.RoundToInt(gh * solveScale));
        float grain = Mathf.Max(sw, sh) / 512f;
        lastSolveW = sw; lastSolveH = sh;
        // Resample averages when both sides shrink and interpolates bilinearly otherwise.
        float[] lines = TerrainBuilderHachureInk.Resample(drawn, ww, wh, sw, sh);

        // 5. Thin the lines and seal gaps, both on the grid the levels are taken on.
        lines = TerrainBuilderHachureSolve.Clean(lines, sw, sh,
            thinLines > 0 ? Mathf.Max(1, Mathf.RoundToInt(thinLines * grain)) : 0,
            sealGaps > 0 ? Mathf.Max(1, Mathf.RoundToInt(sealGaps * grain)) : 0);

        int n = sw * sh;
        bool[] band = new bool[n];
        int bandCount = 0;
        for (int i = 0; i < n; i++)
        {
            band[i] = lines[i] >= flatLevel;
            if (band[i]) bandCount++;
        }
        lastBandShare = (float)bandCount / n;

        // On a 512-cell grid the default ringReach gives round(25.6) = 26 cells; the reach is
        // never below 3.
        int reach = Mathf.Max(3, Mathf.RoundToInt(ringReach * Mathf.Max(sw, sh)));
        float[] enc = TerrainBuilderHachureSolve.Enclosure(band, sw, sh, rayCount, reach);

        int seedCount;
        float[] filled = TerrainBuilderHachureSolve.Heights(lines, enc, sw, sh,
            flatLevel, seedBelow, domeTops, leak, out seedCount);
        // Summary reports this share as the open low ground.
        lastSeedShare = (float)seedCount / n;

        if (smoothCells > 0)
        {
            // Smoothing is scaled by grain like the cleaning step, with at least one cell and two
            // passes.
            int s = Mathf.Max(1, Mathf.RoundToInt(smoothCells * grain));
            TerrainBuilderHeightImport.BoxBlur(filled, sw, sh, s);
            TerrainBuilderHeightImport.BoxBlur(filled, sw, sh, s);
        }

        // Normalised on the 99.5th percentile, so a few stray peaks do not flatten the rest.
        float top = TerrainBuilderHachureSolve.Percentile(filled, 0.995f);
        lastRawTop = top;
        // A result with no height above the percentile gives inv 0, so every height becomes zero
        // instead of blowing up.
        float inv = top > 1e-6f ? 1f / top : 0f;
        float[] norm = new float[n];
        // Cells above the percentile are clamped to 1.
        for (int i = 0; i < n; i++) norm[i] = Mathf.Clamp01(filled[i] * inv);

        // The analysis images are taken before resampling, at the working and solve sizes.
        if (saveAnalysis) SaveAnalysisImages(ink, ww, wh, lines, enc, norm, sw, sh);

        float[] heights = TerrainBuilderHachureInk.Resample(norm, sw, sh, gw, gh);
        // Clamped again because the public field can be set out of range without going through
        // LoadOptions.
        float amount = Mathf.Clamp(hillHeight, hillHeightMin, hillHeightMax);
        for (int i = 0; i < heights.Length; i++) heights[i] *= amount;

        // The timing covers loading through scaling, including any analysis images written.
        lastMs = (int)watch.ElapsedMilliseconds;
        return heights;
    }

    /// <summary>
    /// Lays the original picture onto the paint as a layer of its own, reusing the layer if it
    /// already exists. Returns what happened, for the tool to report; "" when the option is off.
    /// </summary>
    public string DrapeMap(string path)
    {
        // Every non-empty message begins with a space.
        if (!mapAsPaint) return "";
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        if (layerManager == null) return " (The map could not be laid on as paint: no layers.)";
        Texture2D map = ImageFileLoader.Load(path);
        if (map == null) return " (The map could not be laid on as paint: " + ImageFileLoader.LastError + ")";
        map.wrapMode = TextureWrapMode.Clamp;
        map.filterMode = FilterMode.Bilinear;
        int layer = layerManager.FindLayerByName(mapLayerName);
        bool made = false;
        if (layer >= 0) layerManager.SetLayerTexture(layer, map);
        else { layer = layerManager.AddLayerWithTexture(mapLayerName, map, false); made = layer >= 0; }
        Object.Destroy(map);
        if (layer < 0) return " (The " + mapLayerName + " layer could not be made.)";
        return made ? " The map is draped on as paint (" + mapLayerName + " layer)." : " The " + mapLayerName + " layer was repainted with this map.";
    }

    public void SaveAnalysisImages(float[] ink, int ww, int wh, float[] slope, float[] enc, float[] norm, int sw2, int sh2)
    {
        try
        {
            // Images go to the same folder each run, and File.WriteAllBytes replaces files of the
            // same name; on any exception a warning is logged and lastAnalysisFolder stays empty.
            string folder = Path.Combine(Application.persistentDataPath, "HachureAnalysis");
            Directory.CreateDirectory(folder);
            WriteGray(Path.Combine(folder, "1_ink.png"), ink, ww, wh);
            // The second image is the cleaned line array that BuildHeights passes in.
            WriteGray(Path.Combine(folder, "2_slope.png"), slope, sw2, sh2);
            WriteGray(Path.Combine(folder, "3_enclosure.png"), enc, sw2, sh2);
            WriteGray(Path.Combine(folder, "4_heights.png"), norm, sw2, sh2);
            lastAnalysisFolder = folder;
        }
        catch (System.Exception e) { Debug.LogWarning("[Hachure] analysis images not written: " + e.Message); }
    }

    void WriteGray(string file, float[] a, int w, int h)
    {
        Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        Color32[] c = new Color32[w * h];
        for (int i = 0; i < c.Length; i++)
        {
            // Values are clamped to 0..1 before being mapped to 0..255 gray; the array must hold
            // at least w*h values.
            byte v = (byte)Mathf.RoundToInt(Mathf.Clamp01(a[i]) * 255f);
            c[i] = new Color32(v, v, v, 255);
        }
        t.SetPixels32(c);
        t.Apply(false);
        File.WriteAllBytes(file, t.EncodeToPNG());
        Object.Destroy(t);
    }

    public string Summary()
    {
        // The shares are shown as whole percentages, rounded.
        return lastImageWidth + " x " + lastImageHeight + " map, read at " + lastWorkW + " x " + lastWorkH +
               ", solved on " + lastSolveW + " x " + lastSolveH +
               "; slopes " + Mathf.RoundToInt(lastBandShare * 100f) + "%, open low ground " + Mathf.RoundToInt(lastSeedShare * 100f) +
               "%, colored ink dropped " + Mathf.RoundToInt(lastColorShare * 100f) + "%, " + lastMs + " ms";
    }
}
