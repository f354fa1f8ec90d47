/*
 * Builds a RibbonBrush component on a new GameObject from image files, either a whole folder or
 * one picked image. LoadFolder first hands off to the set loader when brush.txt names a lead file
 * that exists. Otherwise it sorts each image into a texture slot by words in its lower-cased name,
 * applies brush.txt key=value settings, and destroys the brush if it is not usable.
 * LoadSingleStrip uses one image as both height and color, plus an alpha mask when the image has
 * transparency.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public static class RibbonBrushLoader
{
    /// <summary>
    /// Each word is matched as a substring of "_" plus the lower-cased stem, so "_nor" and "_ao"
    /// also match at the very start of a name; "nor_stone" becomes "_nor_stone" and hits "_nor".
    /// </summary>
    static readonly string[] HeightWords = { "height", "disp", "bump" };
    static readonly string[] NormalWords = { "normal", "nrm", "_nor" };
    static readonly string[] MaskWords = { "mask", "alpha", "opacity" };
    static readonly string[] ColorWords = { "color", "colour", "albedo", "diffuse" };
    static readonly string[] RoughWords = { "rough" };
    static readonly string[] MetalWords = { "metal" };
    static readonly string[] AoWords = { "_ao", "occlusion", "ambient" };

    public static bool IsImage(string path)
    {
        // The extension is lower-cased first, so "Rock.PNG" counts as an image.
        string e = Path.GetExtension(path).ToLowerInvariant();
        return e == ".png" || e == ".jpg" || e == ".jpeg";
    }

    /// <summary>Folder = brush set (loaded as a set when brush.txt names a lead file that is there), or a plain folder of maps.</summary>
    public static RibbonBrush LoadFolder(string folder, Transform parent)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
        string[] files = Directory.GetFiles(folder);
        // Sorting case-insensitively makes "first file wins" per slot depend only on the names,
        // not on the order the file system returns them in.
        System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);

        // Trailing separators are trimmed so a path like "brushes/rock/" still yields "rock"
        // rather than an empty name.
        string folderName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        string metaPath = Path.Combine(folder, "brush.txt");
        string[] meta = File.Exists(metaPath) ? File.ReadAllLines(metaPath) : null;

        string lead = RibbonStripInstaller.LeadFile(meta);
        if (lead.Length > 0 && File.Exists(Path.Combine(folder, lead)))
        {
            var set = RibbonBrushSetLoader.LoadSet(Path.Combine(folder, lead), parent);
            // If the set loader returns null, control falls through and the same folder is loaded
            // by the word lists below.
            if (set != null)
            {
                set.brushName = folderName;
                set.sourceFolder = folder;
                // These settings are applied after the set loader has filled the brush, so they
                // override its values, including the name when brush.txt sets "name=".
                ApplySettings(set, meta);
                return set;
            }
        }

        var go = new GameObject("RibbonBrush");
        if (parent != null) go.transform.SetParent(parent, false);
        var b = go.AddComponent<RibbonBrush>();
        b.brushName = folderName;
        b.sourceFolder = folder;

        // The else-if order is a priority: a file named "rock_normal_height" fills only the normal
        // slot. Color is the only map loaded as sRGB; every other map is loaded linear.
        for (int i = 0; i < files.Length; i++)
        {
            string f = files[i];
            if (!IsImage(f)) continue;
            string stem = "_" + Path.GetFileNameWithoutExtension(f).ToLowerInvariant();

            if (b.normalTex == null && Has(stem, NormalWords))
            {
                b.normalTex = LoadImage(f, true);
                // Any "dx" inside the stem marks the normal as DirectX.
                if (stem.Contains("dx") || stem.Contains("directx")) b.normalIsDirectX = true;
            }
            else if (b.heightTex == null && Has(stem, HeightWords))
                b.heightTex = LoadImage(f, true);
            else if (b.maskTex == null && Has(stem, MaskWords))
                b.maskTex = LoadImage(f, true);
            else if (b.roughTex == null && Has(stem, RoughWords))
                b.roughTex = LoadImage(f, true);
            else if (b.metalTex == null && Has(stem, MetalWords))
                b.metalTex = LoadImage(f, true);
            else if (b.aoTex == null && Has(stem, AoWords))
                b.aoTex = LoadImage(f, true);
            else if (b.colorTex == null && Has(stem, ColorWords))
                b.colorTex = LoadImage(f, false);
        }

        // a stamp_mask.png in the folder marks a chip-driven brush
        if (File.Exists(Path.Combine(folder, "stamp_mask.png")))
            b.chipDriven = true;

        // Settings come after the stamp_mask check, so "chips=0" in brush.txt can switch a
        // stamp_mask folder back off before the height-from-mask step tests chipDriven.
        string settingsPath = Path.Combine(folder, "brush.txt");
        if (File.Exists(settingsPath))
            ApplySettings(b, File.ReadAllLines(settingsPath));

        // chip-driven folder with a mask but no height: build the height from the mask
        if (b.chipDriven && b.heightTex == null && b.maskTex != null)
            b.BuildHeightFromMask(0.03f);

        // A discarded brush takes its GameObject with it, and the caller gets null.
        if (!b.IsUsable()) { UnityEngine.Object.Destroy(go); return null; }
        b.BuildNormalFromHeight();
        return b;
    }

    /// <summary>One picked texture: a strip/tile image -> a one-piece stamp.</summary>
    public static RibbonBrush LoadSingleStrip(string file, Transform parent)
    {
        if (string.IsNullOrEmpty(file) || !File.Exists(file) || !IsImage(file)) return null;
        var src = LoadImage(file, true);   // linear: it is data
        if (src == null) return null;
        var go = new GameObject("RibbonBrush");
        if (parent != null) go.transform.SetParent(parent, false);
        var b = go.AddComponent<RibbonBrush>();
        b.brushName = Path.GetFileNameWithoutExtension(file);
        b.sourceFolder = Path.GetDirectoryName(file);
        b.heightTex = src;
        // The same file is read a second time as sRGB, so color and height are two separate
        // textures.
        b.colorTex = LoadImage(file, false);
        // the image's own alpha becomes the mask, when it has any transparency
        b.maskTex = MaskFromAlpha(src);
        b.BuildNormalFromHeight();
        return b;
    }

    /// <summary>
    /// The picture's own alpha channel, as a mask tile, but only when the file
    /// actually carries transparency: an image that is opaque everywhere gives
    /// no mask.
    /// </summary>
    static Texture2D MaskFromAlpha(Texture2D src)
    {
        if (src == null) return null;
        Color32[] px;
        // GetPixels32 throws on a texture whose pixels are not readable, and that case yields no
        // mask.
        try { px = src.GetPixels32(); }
        catch (Exception) { return null; }   // not readable
        bool transparent = false;
        for (int i = 0; i < px.Length; i++)
            if (px[i].a < 250) { transparent = true; break; }
        if (!transparent) return null;
        Color32[] o = new Color32[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            byte a = px[i].a;
            // The alpha is copied into all four channels, giving a grey mask.
            o[i] = new Color32(a, a, a, a);
        }
        var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, true);
        t.SetPixels32(o);
        // Apply(true, false) rebuilds the mipmaps and keeps the pixels readable.
        t.Apply(true, false);
        t.name = src.name + "_mask";
        t.hideFlags = HideFlags.HideAndDontSave;
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 4;
        return t;
    }

    static bool Has(string name, string[] words)
    {
        // Matching is ordinal and case-sensitive, which is why callers lower-case the name first.
        for (int i = 0; i < words.Length; i++) if (name.Contains(words[i])) return true;
        return false;
    }

    static Texture2D LoadImage(string file, bool linear)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(file);
            // The 2x2 size is a placeholder that LoadImage replaces with the file's real size; the
            // last argument picks linear or sRGB sampling.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            if (!t.LoadImage(bytes)) { UnityEngine.Object.Destroy(t); return null; }
            t.name = Path.GetFileNameWithoutExtension(file);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            return t;
        }
        catch (Exception e)
        {
            // Read errors are logged and turned into null, so a bad file simply leaves its slot
            // empty.
            Debug.LogWarning("[RibbonPath] Could not load " + file + ": " + e.Message);
            return null;
        }
    }

    static void ApplySettings(RibbonBrush b, string[] lines)
    {
        var map = new Dictionary<string, string>();
        for (int i = 0; i < lines.Length; i++)
        {
            string l = lines[i].Trim();
            if (l.Length == 0 || l.StartsWith("#")) continue;
            int eq = l.IndexOf('=');
            // Lines with no '=' or with an empty key are skipped. If a key repeats, the later line
            // wins. Keys are lower-cased, but values keep their case.
            if (eq <= 0) continue;
            map[l.Substring(0, eq).Trim().ToLowerInvariant()] = l.Substring(eq + 1).Trim();
        }
        string s;
        if (map.TryGetValue("name", out s) && s.Length > 0) b.brushName = s;
        b.startOffset = Mathf.Clamp01(F(map, "start", b.startOffset));
        // End is forced past start: with start=0.6 and end=0.2, end becomes 0.601.
        b.endOffset = Mathf.Clamp(F(map, "end", b.endOffset), b.startOffset + 0.001f, 1f);
        // Flags are numeric: anything parsing above 0.5 is true, and an unparsable value keeps the
        // current setting.
        b.tileable = F(map, "tileable", b.tileable ? 1 : 0) > 0.5f;
        b.defaultWidth = Mathf.Clamp(F(map, "width", b.defaultWidth), 0.001f, 0.5f);
        b.heightAmount = F(map, "height", b.heightAmount);
        b.normalAmount = F(map, "normal", b.normalAmount);
        b.edgeSoftness = Mathf.Clamp(F(map, "softness", b.edgeSoftness), 0.001f, 1f);
        b.normalFromHeightStrength = F(map, "normalstrength", b.normalFromHeightStrength);
        // This setting can only turn DirectX on; "normaldx=0" does not clear a flag already set
        // from a file name.
        if (F(map, "normaldx", b.normalIsDirectX ? 1 : 0) > 0.5f) b.normalIsDirectX = true;
        if (map.TryGetValue("fit", out s)) b.defaultFit = s.ToLowerInvariant().StartsWith("s") ? 0 : 1;
        if (map.TryGetValue("tiling", out s))
        {
            string tl = s.ToLowerInvariant();
            // Values starting with "n" give 0, those starting with "c" give 2, and anything else
            // gives 1.
            b.defaultTiling = tl.StartsWith("n") ? 0 : (tl.StartsWith("c") ? 2 : 1);
        }
        // Once the key is present, an unparsable value such as "yes" falls back to 0 and sets
        // false.
        if (map.TryGetValue("chips", out s)) b.chipDriven = F(map, "chips", 0) > 0.5f;
        if (map.TryGetValue("tint", out s)) b.tintable = F(map, "tint", 0) > 0.5f;
        if (map.TryGetValue("keep", out s))
        {
            string kl = s.ToLowerInvariant();
            // Values starting with "s" give 2, those starting with "w" give 0, and anything else
            // gives 1.
            b.defaultKeepMode = kl.StartsWith("s") ? 2 : (kl.StartsWith("w") ? 0 : 1);
        }
    }

    static float F(Dictionary<string, string> map, string key, float fallback)
    {
        string s;
        float v;
        // Invariant culture means "0.5" parses in every locale, while "0,5" fails and the fallback
        // is kept.
        if (map.TryGetValue(key, out s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
        return fallback;
    }

}
