using System.Diagnostics;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>
/// Turns a greyscale image (or any picture, by its luminance) into a height field for the
/// terrain. The image is read at the grid's size, its luminance optionally flipped so dark
/// is high, box-blurred and scaled by the import height.
/// </summary>
public class TerrainBuilderHeightImport : MonoBehaviour
{
    public ImageCacheManager imageCache;

    public float importHeight = 0.12f;
    public float importHeightMin = 0.005f;
    public float importHeightMax = 0.6f;
    public int smoothCells = 1;

    /// <summary>On: darkest is highest. Off keeps lightness as height.</summary>
    public bool darkIsHigh;

    /// <summary>Scale the terrain to the picture's own aspect before filling it, so the map
    /// is not squashed into a square terrain.</summary>
    public bool useFileAspect = true;

    /// <summary>What the last read said.</summary>
    public string lastPath = "";
    public int lastImageWidth, lastImageHeight;
    public float lastLumMin, lastLumMax;
    public int lastMs;

    /// <summary>Why the last read failed, or empty.</summary>
    public string lastProblem = "";

    private const string KeyHeight = "smp.terrain.import.height";
    private const string KeySmooth = "smp.terrain.import.smooth";
    private const string KeyDark = "smp.terrain.import.darkhigh";
    private const string KeyAspect = "smp.terrain.import.fileaspect";

    /// <summary>Load the kept settings.</summary>
    private void Awake() => LoadOptions();

    /// <summary>The kept settings, clamped, into the fields the panels bind to.</summary>
    public void LoadOptions()
    {
        // Saved values are clamped on load, so a value saved under other limits cannot leave the
        // allowed range.
        importHeight = Mathf.Clamp(PlayerPrefs.GetFloat(KeyHeight, importHeight), importHeightMin, importHeightMax);
        smoothCells = Mathf.Clamp(PlayerPrefs.GetInt(KeySmooth, smoothCells), 0, 8);
        // Bools are stored as 0 or 1 ints; the field's current value is the default when no key
        // exists.
        darkIsHigh = PlayerPrefs.GetInt(KeyDark, darkIsHigh ? 1 : 0) != 0;
        useFileAspect = PlayerPrefs.GetInt(KeyAspect, useFileAspect ? 1 : 0) != 0;
    }

    /// <summary>Save the settings.</summary>
    public void SaveOptions()
    {
        PlayerPrefs.SetFloat(KeyHeight, importHeight);
        PlayerPrefs.SetInt(KeySmooth, smoothCells);
        PlayerPrefs.SetInt(KeyDark, darkIsHigh ? 1 : 0);
        PlayerPrefs.SetInt(KeyAspect, useFileAspect ? 1 : 0);
    }

    // -------------------------------------------------------------------------
    // Picking
    // -------------------------------------------------------------------------

    /// <summary>Just the size of the picture behind a path. Loads the file, reads its size
    /// and lets go of it.</summary>
    public bool ReadImageSize(string path, out int w, out int h)
    {
        w = 0; h = 0;
        Texture2D tex = ImageFileLoader.Load(path);
        if (tex == null) return false;
        w = tex.width;
        h = tex.height;
        // The texture is loaded only to read its size and is destroyed at once, so it does not
        // linger.
        Object.Destroy(tex);
        return w > 0 && h > 0;
    }

    /// <summary>Open the file picker's image dialog. Calls back with the path, and only when one was chosen.</summary>
    public void PickFile(System.Action<string> onPicked)
    {
        if (onPicked == null) return;
        ExtensionFilter[] filters = ImageFileExtensions.Filters("Heightmap Images");
        FilePicker.Open("Import Terrain Heightmap", FolderRouter.Start(FolderPurpose.ImportTexture), filters,
            false, paths =>
            {
                // A cancelled dialog gives no paths, and then the callback never runs.
                if (paths.Count == 0) return;
                string path = paths[0];
                FolderRouter.RecordUse(FolderPurpose.ImportTexture, path);
                onPicked(path);
            });
    }

    /// <summary>The clipboard's image as a cached PNG, and its path; "" when there is not
    /// one, and then <see cref="lastProblem"/> says why.</summary>
    public string PasteFile()
    {
        lastProblem = "";
        if (imageCache == null) imageCache = FindObjectOfType<ImageCacheManager>(true);
        if (imageCache == null) { lastProblem = "the image cache is not available"; return ""; }
        // Each failure returns "" with its own reason, so the caller shows lastProblem and needs
        // no separate flag.
        if (!CWClipboardBridge.HasImage()) { lastProblem = "there is no image on the clipboard. Copy one first"; return ""; }
        if (!CWClipboardBridge.TryGetImagePng(out byte[] bytes) || bytes == null || bytes.Length == 0)
        {
            lastProblem = "the image on the clipboard could not be read";
            return "";
        }
        string path = imageCache.SaveBytes(bytes, "png");
        if (string.IsNullOrEmpty(path)) { lastProblem = "the pasted image could not be saved"; return ""; }
        return path;
    }

    // -------------------------------------------------------------------------
    // The height build
    // -------------------------------------------------------------------------

    /// <summary>Read the image at <paramref name="path"/> and turn it into a height field
    /// for a gw x gh terrain. Null when the file could not be read, with the reason in
    /// <see cref="lastProblem"/>.</summary>
    public float[] BuildHeights(string path, int gw, int gh)
    {
        lastProblem = "";
        Stopwatch sw = Stopwatch.StartNew();
        // The texture has to be readable so it can be read back at the grid's size.
        Texture2D tex = ImageFileLoader.Load(path, true, false); // readable, not mipped
        if (tex == null)
        {
            lastProblem = string.IsNullOrEmpty(ImageFileLoader.LastError) ? "the image could not be read" : ImageFileLoader.LastError;
            return null;
        }
        lastPath = path;
        lastImageWidth = tex.width;
        lastImageHeight = tex.height;
        Color[] px = TerrainBuilderTextureRead.ReadFloat(tex, gw, gh);
        // The texture is destroyed before the length check, so a failed read-back does not keep it
        // around.
        Object.Destroy(tex);
        // A read-back of any other length cannot map one to one onto the gw x gh field.
        if (px == null || px.Length != gw * gh)
        {
            lastProblem = "the image could not be read back from the graphics card";
            return null;
        }

        float[] h = new float[gw * gh];
        float lumLow = float.MaxValue, lumHigh = float.MinValue;
        for (int i = 0; i < h.Length; i++)
        {
            Color c = px[i];
            float lum = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b; // Rec. 709
            // Clamping before the flip keeps every value between 0 and 1, so dark-is-high maps
            // exactly onto 1 - lum.
            lum = Mathf.Clamp01(lum);
            if (darkIsHigh) lum = 1f - lum;
            h[i] = lum;
            if (lum < lumLow) lumLow = lum;
            if (lum > lumHigh) lumHigh = lum;
        }

        // The luminance range is recorded before the blur and the scale, so it describes the
        // picture itself.
        lastLumMin = lumLow;
        lastLumMax = lumHigh;

        if (smoothCells > 0)
        {
            BoxBlur(h, gw, gh, smoothCells);
            // Two box passes give a tent-shaped kernel that is smoother than one box. With radius
            // 1 it spans 5 cells per axis.
            BoxBlur(h, gw, gh, smoothCells); // Two passes, which is gaussian enough
        }

        // The height is clamped again here, because a panel can set the field directly without
        // LoadOptions.
        float scale = Mathf.Clamp(importHeight, importHeightMin, importHeightMax);
        for (int i = 0; i < h.Length; i++) h[i] *= scale;

        lastMs = (int)sw.ElapsedMilliseconds;
        return h;
    }

    /// <summary>Separable box blur with clamped edges, in place over a row-major field.
    /// Implemented with a running sum, so its cost does not grow with the radius.</summary>
    public static void BoxBlur(float[] a, int w, int h, int r)
    {
        // With a side under 2 or a radius under 1, the field is left untouched.
        if (a == null || r < 1 || w < 2 || h < 2) return;
        float[] tmp = new float[a.Length];
        // Each output is the mean of 2r + 1 samples; with r = 2 that is 5 samples, each weighted
        // 0.2.
        float inv = 1f / (2 * r + 1);

        // Horizontal: seed the window at the left edge (clamped), then slide.
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            float sum = 0f;
            for (int i = -r; i <= r; i++)
                sum += a[row + Mathf.Clamp(i, 0, w - 1)];
            for (int x = 0; x < w; x++)
            {
                tmp[row + x] = sum * inv;
                // Sliding the window adds the sample entering and takes away the one leaving. Past
                // the edge the edge sample is repeated, as in the seeding loop.
                sum += a[row + Mathf.Min(w - 1, x + r + 1)] - a[row + Mathf.Max(0, x - r)];
            }
        }
        // Vertical: the same over the result.
        for (int x = 0; x < w; x++)
        {
            float sum = 0f;
            for (int i = -r; i <= r; i++)
                sum += tmp[Mathf.Clamp(i, 0, h - 1) * w + x];
            for (int y = 0; y < h; y++)
            {
                a[y * w + x] = sum * inv;
                sum += tmp[Mathf.Min(h - 1, y + r + 1) * w + x] - tmp[Mathf.Max(0, y - r) * w + x];
            }
        }
    }
}
