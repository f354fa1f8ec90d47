using System;
using System.Diagnostics;
using UnityEngine;

// The Texture Fill math is pure array work: four ground images and a height/slope grid go
// in, and the colour image comes back. The class holds the four ground slots (Low Ground /
// High Ground / Peaks / Cliffs), each slot's default image, a file the builder picked or a
// texture handed in, the small preview images the picker shows, and the fill options.
// Compute can also run without any screen.
public class TerrainBuilderTextureFill : MonoBehaviour
{
    public const int SlotLow = 0;
    public const int SlotHigh = 1;
    public const int SlotPeaks = 2;
    public const int SlotCliffs = 3;
    public const int SlotCount = 4;
    /// <summary>
    /// Every public slot method checks this first and returns null or false for a bad slot.
    /// </summary>
    public static bool ValidSlot(int slot) { return slot >= 0 && slot < SlotCount; }

    public int computes;
    public int lastMs;
    public int lastSpan;
    public string lastProblem = "";
    public string[] slotNames = new string[] { "Low Ground", "High Ground", "Peaks", "Cliffs" };

    // 0 = the built in default image, 1 = an image file the builder picked, 2 = a texture
    // handed in by the host. Only file picks are saved between sessions.
    public const int KindDefault = 0;
    public const int KindFile = 1;
    public const int KindLibrary = 2;
    public int[] slotKind = new int[SlotCount];
    public string[] slotPath = new string[] { "", "", "", "" };
    public string[] slotLabel = new string[] { "", "", "", "" };
    public Texture2D[] slotLibraryTexture = new Texture2D[SlotCount];

    // The defaults: High Ground starts 0.35 up the height span, Peaks 0.78, cliffs start at
    // a 38 degree slope, the height blend half width is 0.06 and Breakup is 0.5.
    public float highStart = 0.35f;
    public float peakStart = 0.78f;
    public float cliffAngle = 38f;
    public float blend = 0.06f;
    public float breakup = 0.5f;
    // How many times the ground images repeat across the output image.
    public float tilesAcross = 16f;
    public int breakupSeed = 31;
    public int previewSize = 48;
    public int defaultTileSize = 256;

    // The four default ground images, cached once; a file slot keeps its chosen file's
    // pixels, re-read only when the chosen file changes.
    private Texture2D[] defaultTiles = new Texture2D[SlotCount];
    private Texture2D[] fileTiles = new Texture2D[SlotCount];
    private string[] fileTilePath = new string[] { "", "", "", "" };
    private Texture2D[] previews = new Texture2D[SlotCount];

    private bool loaded;

    private void Awake()
    {
        LoadOptions();
    }

    private void OnDestroy()
    {
        // Frees the runtime images this component made (default tiles, loaded files,
        // previews); textures handed in by the host are not destroyed here.
        for (int i = 0; i < SlotCount; i++)
        {
            if (defaultTiles[i] != null) { Destroy(defaultTiles[i]); }
            if (fileTiles[i] != null) { Destroy(fileTiles[i]); }
            if (previews[i] != null) { Destroy(previews[i]); }
        }
    }

    public void LoadOptions()
    {
        // Runs at most once per component, so a later call never overwrites settings changed since
        // Awake.
        if (loaded) { return; }
        loaded = true;
        highStart = Mathf.Clamp01(PlayerPrefs.GetFloat("smp.terrain.fill.high", highStart));
        // peakStart is never clamped above highStart, so Peaks can start below High Ground.
        peakStart = Mathf.Clamp(PlayerPrefs.GetFloat("smp.terrain.fill.peak", peakStart), 0f, 1f);
        cliffAngle = Mathf.Clamp(PlayerPrefs.GetFloat("smp.terrain.fill.cliff", cliffAngle), 5f, 90f);
        blend = Mathf.Clamp(PlayerPrefs.GetFloat("smp.terrain.fill.blend", blend), 0.005f, 0.3f);
        breakup = Mathf.Clamp01(PlayerPrefs.GetFloat("smp.terrain.fill.breakup", breakup));
        tilesAcross = Mathf.Clamp(PlayerPrefs.GetFloat("smp.terrain.fill.tiles", tilesAcross), 1f, 64f);
        for (int slot = 0; slot < SlotCount; slot++)
        {
            string path = PlayerPrefs.GetString("smp.terrain.fill.path" + slot, "");
            // A saved path whose file no longer exists falls back to the default image instead of
            // failing later.
            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            {
                slotKind[slot] = KindFile;
                slotPath[slot] = path;
                slotLabel[slot] = System.IO.Path.GetFileName(path);
            }
            else
            {
                SetDefaultFields(slot);
            }
        }
    }

    public void SaveOptions()
    {
        PlayerPrefs.SetFloat("smp.terrain.fill.high", highStart);
        PlayerPrefs.SetFloat("smp.terrain.fill.peak", peakStart);
        PlayerPrefs.SetFloat("smp.terrain.fill.cliff", cliffAngle);
        PlayerPrefs.SetFloat("smp.terrain.fill.blend", blend);
        PlayerPrefs.SetFloat("smp.terrain.fill.breakup", breakup);
        PlayerPrefs.SetFloat("smp.terrain.fill.tiles", tilesAcross);
        for (int slot = 0; slot < SlotCount; slot++)
        {
            // Only file picks are saved; default and host-texture slots save an empty path.
            PlayerPrefs.SetString("smp.terrain.fill.path" + slot, slotKind[slot] == KindFile ? slotPath[slot] : "");
        }
    }

    private void SetDefaultFields(int slot)
    {
        slotKind[slot] = KindDefault;
        slotPath[slot] = "";
        slotLibraryTexture[slot] = null;
        slotLabel[slot] = TerrainBuilderDefaultTiles.SlotDefaultName(slot) + " (built in)";
    }

    public void SetSlotDefault(int slot)
    {
        if (!ValidSlot(slot)) { return; }
        SetDefaultFields(slot);
        DropPreview(slot);
        SaveOptions();
    }

    // Points the slot at an image file. Fails with a named reason on lastProblem and keeps
    // the old image.
    public bool SetSlotFile(int slot, string path)
    {
        lastProblem = "";
        if (!ValidSlot(slot)) { return false; }
        Texture2D tex = ImageFileLoader.Load(path);
        if (tex == null)
        {
            lastProblem = string.IsNullOrEmpty(ImageFileLoader.LastError) ? "the image could not be read" : ImageFileLoader.LastError;
            return false;
        }
        // The old file image is freed only after the new one loaded, so a failed pick keeps the
        // previous image.
        if (fileTiles[slot] != null) { Destroy(fileTiles[slot]); }
        fileTiles[slot] = tex;
        fileTilePath[slot] = path;
        slotKind[slot] = KindFile;
        slotPath[slot] = path; // kept so Default and the saved option can find the file again
        slotLibraryTexture[slot] = null;
        slotLabel[slot] = System.IO.Path.GetFileName(path);
        // The preview is cached per slot, so every source change must drop it or the picker shows
        // the old image.
        DropPreview(slot);
        SaveOptions();
        return true;
    }

    // Points the slot at a texture the host already owns. The texture is only borrowed:
    // this component never destroys it.
    public bool SetSlotTexture(int slot, Texture2D tex, string label)
    {
        if (!ValidSlot(slot) || tex == null) { return false; }
        slotKind[slot] = KindLibrary;
        slotPath[slot] = ""; // never written as a path option
        slotLibraryTexture[slot] = tex;
        slotLabel[slot] = string.IsNullOrEmpty(label) ? "Textures window pick" : label;
        DropPreview(slot);
        SaveOptions();
        return true;
    }

    public Texture SourceOf(int slot)
    {
        if (!ValidSlot(slot)) { return null; }
        if (slotKind[slot] == KindLibrary)
        {
            if (slotLibraryTexture[slot] != null) { return slotLibraryTexture[slot]; }
            // Falls through to the default branch below in the same call.
            SetDefaultFields(slot); // the texture went away: back to the default
        }
        if (slotKind[slot] == KindFile)
        {
            // The cached pixels are reused only while they belong to the current path, so a
            // changed path always reloads.
            if (fileTiles[slot] != null && fileTilePath[slot] == slotPath[slot]) { return fileTiles[slot]; }
            Texture2D tex = ImageFileLoader.Load(slotPath[slot]);
            if (tex != null)
            {
                if (fileTiles[slot] != null) { Destroy(fileTiles[slot]); }
                fileTiles[slot] = tex;
                fileTilePath[slot] = slotPath[slot];
                return tex;
            }
            // The slot is reset to default for later calls too, so the picker label changes and
            // the next SaveOptions drops the path.
            SetDefaultFields(slot); // the file went away: back to the default, visibly
        }
        if (defaultTiles[slot] == null) { defaultTiles[slot] = TerrainBuilderDefaultTiles.Make(slot, defaultTileSize); }
        return defaultTiles[slot];
    }

    // A small readable copy of the slot's image for the picker.
    public Texture2D Preview(int slot)
    {
        if (!ValidSlot(slot)) { return null; }
        if (previews[slot] != null) { return previews[slot]; }
        Color32[] pix = TerrainBuilderTextureRead.ReadColor32(SourceOf(slot), previewSize, previewSize);
        if (pix == null) { return null; }
        Texture2D p = new Texture2D(previewSize, previewSize, TextureFormat.RGBA32, false);
        p.name = "Terrain Slot Preview " + slot;
        p.SetPixels32(pix);
        p.Apply(false);
        previews[slot] = p;
        return p;
    }

    private void DropPreview(int slot)
    {
        // Only this component's own preview textures are destroyed here, never a source texture.
        if (previews[slot] != null) { Destroy(previews[slot]); }
        previews[slot] = null;
    }

    // Clamped smoothstep, 3t^2 - 2t^3; a hard step when the edges meet.
    private static float Smooth(float a, float b, float x)
    {
        // With the edges equal or crossed there is no ramp to divide over, so this is a plain
        // threshold at a.
        if (b <= a) { return x >= a ? 1f : 0f; }
        float t = Mathf.Clamp01((x - a) / (b - a));
        return t * t * (3f - 2f * t);
    }

    // Height/slope weights with smoothstep boundaries, a noise offset for breakup, then at
    // every output pixel the four tiled ground samples blended by their weights. outSize is
    // how many output pixels on a side. Returns null with lastProblem set on bad input.
    public Color32[] Compute(float[] ht, float[] slopeDeg, int w, int h, int outSize)
    {
        lastProblem = "";
        if (ht == null || slopeDeg == null || w < 2 || h < 2) { lastProblem = "no terrain"; return null; }
        Stopwatch sw = Stopwatch.StartNew();
        // One ground tile spans this many output pixels, kept within 4 to 2048. Example: outSize
        // 1024 with tilesAcross 16 gives 64, so each tile repeats 16 times across.
        int spanPx = Mathf.Clamp(Mathf.RoundToInt(outSize / Mathf.Max(1f, tilesAcross)), 4, 2048);
        lastSpan = spanPx;
        Color32[][] tp = new Color32[SlotCount][];
        for (int s = 0; s < SlotCount; s++)
        {
            tp[s] = TerrainBuilderTextureRead.ReadColor32(SourceOf(s), spanPx, spanPx);
            if (tp[s] == null) { lastProblem = "could not read the " + slotNames[s] + " texture"; return null; }
        }
        // The breakup offset: fractal noise at 9 cycles across the grid, shared by every layer.
        float[] hn = new float[w * h];
        float freq = 9f;
        for (int j = 0; j < h; j++)
        {
            for (int i = 0; i < w; i++)
            {
                // Dividing by w-1 and h-1 is why Compute rejects grids under 2 on a side.
                hn[j * w + i] = TerrainBuilderNoise.Fbm(i * freq / (w - 1), j * freq / (h - 1), 3, breakupSeed);
            }
        }
        // Layer flags: Peaks off when its start is at the top of the span, the Cliffs
        // response off at a 90 degree max angle.
        bool usePeaks = peakStart < 0.999f;
        bool useCliffs = cliffAngle < 89.5f;
        // The height half width is held at 0.002 or more so the Smooth edges never meet.
        float hh = Mathf.Max(0.002f, blend);
        // The cliff edge half width in degrees grows with blend. Example: the default blend 0.06
        // gives 1 + 3.6 = 4.6 degrees each side of cliffAngle.
        float ch = 1f + blend * 60f;
        float breakH = breakup * 0.12f;
        float breakS = breakup * 8f;
        // Column positions computed once per output column.
        int[] gx0 = new int[outSize];
        float[] gxf = new float[outSize];
        for (int ox = 0; ox < outSize; ox++)
        {
            // Pixel centres map across the grid from 0 to w-1. Example: outSize 4, w 3 gives gx
            // 0.25, 0.75, 1.25, 1.75.
            float gx = (ox + 0.5f) / outSize * (w - 1);
            // The Min keeps x0 + 1 inside the row; at gx = w-1 this gives x0 = w-2 with a fraction
            // of 1.
            int x0 = Mathf.Min(w - 2, (int)gx);
            gx0[ox] = x0;
            gxf[ox] = gx - x0;
        }
        Color32[] outPix = new Color32[outSize * outSize];
        Color32[] t0p = tp[SlotLow];
        Color32[] t1p = tp[SlotHigh];
        Color32[] t2p = tp[SlotPeaks];
        Color32[] t3p = tp[SlotCliffs];
        for (int oy = 0; oy < outSize; oy++)
        {
            float gy = (oy + 0.5f) / outSize * (h - 1);
            int y0 = Mathf.Min(h - 2, (int)gy);
            float fy = gy - y0;
            // Tiles wrap by the output pixel index modulo spanPx, so the ground images repeat
            // tilesAcross times however coarse the height grid is.
            int rowT = (oy % spanPx) * spanPx;
            int rowOut = oy * outSize;
            for (int ox = 0; ox < outSize; ox++)
            {
                int x0 = gx0[ox];
                float fx = gxf[ox];
                int i00 = y0 * w + x0;
                float sw00 = 1f - fx, sh0 = 1f - fy;
                // Bilinear blend of the four grid corners around (gx, gy); x0 and y0 stop at w-2
                // and h-2, so i00 + w + 1 never leaves the grid.
                float hgt = (ht[i00] * sw00 + ht[i00 + 1] * fx) * sh0
                          + (ht[i00 + w] * sw00 + ht[i00 + w + 1] * fx) * fy;
                float slopeS = (slopeDeg[i00] * sw00 + slopeDeg[i00 + 1] * fx) * sh0
                             + (slopeDeg[i00 + w] * sw00 + slopeDeg[i00 + w + 1] * fx) * fy;
                float noiseH = (hn[i00] * sw00 + hn[i00 + 1] * fx) * sh0
                             + (hn[i00 + w] * sw00 + hn[i00 + w + 1] * fx) * fy;
                // Breakup shifts the height by noise times 0.12 and the slope by noise
                // times 8 degrees, both scaled by the Breakup option.
                float hf = hgt + noiseH * breakH;
                float eh = Smooth(highStart - hh, highStart + hh, hf);
                float eg = usePeaks ? Smooth(peakStart - hh, peakStart + hh, hf) : 0f;
                float ec = useCliffs ? Smooth(cliffAngle - ch, cliffAngle + ch, slopeS + noiseH * breakS) : 0f;
                // Cliffs take their weight first and the rest is split by height, so lo + hi + pk
                // + ec is exactly 1 before the cutoffs. Example: eh 1, eg 0.5, ec 0.2 gives pk
                // 0.4, hi 0.4, lo 0, ec 0.2.
                float pk = eg * (1f - ec);
                float hi = eh * (1f - eg) * (1f - ec);
                float lo = (1f - eh) * (1f - eg) * (1f - ec);
                int tx = rowT + (ox % spanPx);
                float r = 0f, gg = 0f, b = 0f;
                // Weights of 0.002 or less are skipped to save the sample; the skipped share is
                // made up by the renormalize below.
                if (lo > 0.002f) { Color32 c = t0p[tx]; r += c.r * lo; gg += c.g * lo; b += c.b * lo; }
                if (hi > 0.002f) { Color32 c = t1p[tx]; r += c.r * hi; gg += c.g * hi; b += c.b * hi; }
                if (pk > 0.002f) { Color32 c = t2p[tx]; r += c.r * pk; gg += c.g * pk; b += c.b * pk; }
                if (ec > 0.002f) { Color32 c = t3p[tx]; r += c.r * ec; gg += c.g * ec; b += c.b * ec; }
                // Renormalized by the used weights and written back as bytes.
                float ws = (lo > 0.002f ? lo : 0f) + (hi > 0.002f ? hi : 0f) + (pk > 0.002f ? pk : 0f) + (ec > 0.002f ? ec : 0f);
                if (ws > 0f) { float iw = 1f / ws; r *= iw; gg *= iw; b *= iw; }
                // The + 0.5 rounds to the nearest byte; the Min keeps float rounding from wrapping
                // past 255.
                outPix[rowOut + ox] = new Color32((byte)Mathf.Min(255f, r + 0.5f),
                                                   (byte)Mathf.Min(255f, gg + 0.5f),
                                                   (byte)Mathf.Min(255f, b + 0.5f), 255);
            }
        }
        computes++;
        lastMs = (int)sw.ElapsedMilliseconds;
        return outPix;
    }
}

// Reads a texture's pixels by shrinking it on the GPU first: the source is halved step by
// step until neither side is more than twice the output, then one bilinear blit to exactly
// the output size. ReadFloat reads linear float values; ReadColor32 reads sRGB bytes.
public static class TerrainBuilderTextureRead
{
    public static Color[] ReadFloat(Texture src, int outW, int outH)
    {
        if (src == null || outW < 1 || outH < 1) { return null; }
        RenderTexture final = Shrink(src, outW, outH, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
        if (final == null) { return null; }
        Texture2D tex = new Texture2D(outW, outH, TextureFormat.RGBAFloat, false, true);
        // ReadPixels reads from the active render target; the previous one is put back so other
        // rendering is not disturbed.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = final;
        tex.ReadPixels(new Rect(0, 0, outW, outH), 0, 0, false);
        tex.Apply(false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(final);
        Color[] pix = tex.GetPixels();
        UnityEngine.Object.Destroy(tex);
        return pix;
    }

    public static Color32[] ReadColor32(Texture src, int outW, int outH)
    {
        if (src == null || outW < 1 || outH < 1) { return null; }
        RenderTexture final = Shrink(src, outW, outH, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        if (final == null) { return null; }
        Texture2D tex = new Texture2D(outW, outH, TextureFormat.RGBA32, false, false);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = final;
        tex.ReadPixels(new Rect(0, 0, outW, outH), 0, 0, false);
        tex.Apply(false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(final);
        Color32[] pix = tex.GetPixels32();
        UnityEngine.Object.Destroy(tex);
        return pix;
    }

    private static RenderTexture Shrink(Texture src, int outW, int outH, RenderTextureFormat fmt, RenderTextureReadWrite rw)
    {
        int w = Mathf.Max(1, src.width), h = Mathf.Max(1, src.height);
        RenderTexture current = null;
        Texture input = src;
        // The source texture's filter is switched to bilinear for the shrink and restored
        // afterwards.
        FilterMode prevFilter = src.filterMode;
        src.filterMode = FilterMode.Bilinear;
        try
        {
            // Halving one step at a time means each bilinear blit averages about 2x2 texels; a
            // single large shrink would skip source pixels and alias.
            while (w > outW * 2 || h > outH * 2)
            {
                // Each side stops at its output size, so a wide or tall source keeps halving the
                // other side only.
                w = Mathf.Max(outW, w / 2);
                h = Mathf.Max(outH, h / 2);
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, fmt, rw);
                rt.filterMode = FilterMode.Bilinear;
                Graphics.Blit(input, rt);
                if (current != null) { RenderTexture.ReleaseTemporary(current); }
                current = rt;
                input = current;
            }
            RenderTexture final = RenderTexture.GetTemporary(outW, outH, 0, fmt, rw);
            final.filterMode = FilterMode.Bilinear;
            Graphics.Blit(input, final);
            // The last intermediate is released only after the final blit has read from it.
            if (current != null) { RenderTexture.ReleaseTemporary(current); }
            return final;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[Terrain] texture read failed: " + e.Message);
            if (current != null) { RenderTexture.ReleaseTemporary(current); }
            return null;
        }
        finally
        {
            src.filterMode = prevFilter;
        }
    }
}
