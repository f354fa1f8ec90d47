/*
 * Builds a PbrDecal component on a new GameObject from image files on disk, routing each image by
 * its classified role either into a single texture slot or, for packed images, through Unpack into
 * several grayscale slots. LoadFolder reads the optional settings file first, because its
 * normal-flip flag is needed while textures load, and applies its look values only after every
 * image is placed. Dedicated and packed images share one rule: a slot filled earlier is never
 * overwritten. The static lastReport is cleared at the start of each load, and each load call
 * appends one line per handled image to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using JalnoNor.PBR;
using JalnoNor.Export;

/// <summary>
/// Reads PBR decal folders from disk into a <see cref="PbrDecal"/>: non-image files are
/// ignored, every image is classified by role (<see cref="PbrSetNaming"/>), packed images are
/// unpacked into their roles, a lone unrecognized image is a height map, and an optional
/// <c>decal.txt</c> sets the look defaults.
/// </summary>
public static class PbrDecalLoader
{
    /// <summary>Last report ("a.png -> BaseColor, Normal..."), one line per image.</summary>
    public static string lastReport = "";

    /// <summary>Loads a folder of images into a new asset. Returns null (with the report explaining why) if nothing loadable was found.</summary>
    public static PbrDecal LoadFolder(string folder, Transform parent)
    {
        // Cleared before the folder check, so a missing folder returns null with an empty report.
        lastReport = "";
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return null;

        string[] files = Directory.GetFiles(folder);
        // Sorting makes the order of the loop fixed, so when two files claim the same slot the
        // earlier one wins (for example "A_normal.png" before "b_normal.png").
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);

        GameObject go = new GameObject("PbrDecal");
        if (parent != null) go.transform.SetParent(parent, false);
        PbrDecal d = go.AddComponent<PbrDecal>();
        // Trimming first makes "decals/rust/" yield "rust" instead of an empty name.
        d.decalName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        d.sourceFolder = folder;

        bool normalFlip = false;
        string settingsPath = Path.Combine(folder, "decal.txt");
        Dictionary<string, string> settings = File.Exists(settingsPath) ? ReadSettings(File.ReadAllLines(settingsPath)) : null;
        // Any "normaldx" value above 0.5, such as "normaldx = 1", flips the green channel of the
        // loaded normal map even when its file name does not mark it as DirectX.
        if (settings != null && F(settings, "normaldx", 0f) > 0.5f) normalFlip = true;

        List<string> unrecognized = new List<string>();
        int imageCount = 0;
        for (int i = 0; i < files.Length; i++)
        {
            string f = files[i];
            if (!PbrSetNaming.IsImageFile(f)) continue;
            imageCount++;
            PbrSetMatch m = PbrSetNaming.Classify(f);
            string tag = Path.GetFileName(f) + " -> " + (m == null ? null : m.ToString());

            if (!m.Recognized)
            {
                unrecognized.Add(f);
                lastReport += tag + " (unrecognized)\n";
                continue;
            }

            if (m.slot == PbrSetSlot.Packed)
            {
                // A packed image can fill several slots at once, and it skips any slot already
                // filled, so it bypasses the single-slot check below.
                Unpack(d, f, m.layout);
                lastReport += tag + "\n";
                continue;
            }

            if (d.Tex(m.slot) != null)
            {
                lastReport += tag + " (slot already filled, skipped)\n";
                continue;
            }

            // The slot decides linear or sRGB sampling, and only the normal texture gets a name
            // derived from the decal.
            Texture2D tex = LoadImage(f, PbrSetNaming.IsLinear(m.slot), m.slot == PbrSetSlot.Normal ? d.decalName + "_normal" : null);
            if (tex == null)
            {
                lastReport += tag + " (could not read)\n";
                continue;
            }
            // The green flip runs before any inversion, on the freshly loaded pixels.
            if (m.slot == PbrSetSlot.Normal && (m.normalIsDirectX || normalFlip))
                FlipGreen(tex);
            // Turns gloss into roughness per channel; for example, gloss 200 becomes roughness 55.
            if (m.invertToRoughness)
                Invert(tex);
            d.SetTex(m.slot, tex);
            lastReport += tag + "\n";
        }

        // A single image nothing recognized (e.g. "decal.tga") is assumed to be a height map.
        if (imageCount == 1 && unrecognized.Count == 1 && d.ChannelCount() == 0)
        {
            Texture2D only = LoadImage(unrecognized[0], true, null);
            if (only != null)
            {
                d.heightTex = only;
                lastReport += Path.GetFileName(unrecognized[0]) + " -> Height (only image, assumed)\n";
            }
        }

        // Runs after loading, so a "name" setting renames the decal, but the textures keep names
        // built from the folder name.
        if (settings != null) ApplySettings(d, settings);

        if (!d.IsUsable())
        {
            // The GameObject and component created above are discarded, and the caller sees null
            // with the report intact.
            UnityEngine.Object.Destroy(go);
            return null;
        }

        d.BuildNormalFromHeight();
        return d;
    }

    /// <summary>Loads one image as a height-only decal.</summary>
    public static PbrDecal LoadSingleImage(string file, Transform parent)
    {
        lastReport = "";
        // Non-image files are rejected before any GameObject is created, so a failure leaves
        // nothing behind.
        if (string.IsNullOrEmpty(file) || !File.Exists(file) || !PbrSetNaming.IsImageFile(file)) return null;
        Texture2D tex = LoadImage(file, true, null);
        if (tex == null) return null;

        GameObject go = new GameObject("PbrDecal");
        if (parent != null) go.transform.SetParent(parent, false);
        PbrDecal d = go.AddComponent<PbrDecal>();
        d.decalName = Path.GetFileNameWithoutExtension(file);
        d.sourceFolder = Path.GetDirectoryName(file);
        d.heightTex = tex;
        d.BuildNormalFromHeight();
        lastReport = Path.GetFileName(file) + " -> Height (single image)\n";
        return d;
    }

    // ───────────────────────────────────────────────── helpers

    /// <summary>A packed image: unpacks its channels back into their roles (inverted where the source calls for it).</summary>
    private static void Unpack(PbrDecal d, string file, PbrPackedLayout layout)
    {
        Texture2D img = LoadImage(file, true, null);
        if (img == null) return;
        Color32[] src;
        // GetPixels32 throws on a texture without a CPU copy; the loaded image is released before
        // giving up.
        try { src = img.GetPixels32(); }
        catch (Exception) { UnityEngine.Object.Destroy(img); return; }
        int w = img.width, h = img.height;

        PackSource sourceR, sourceG, sourceB, sourceA;
        PbrSetNaming.PackedSources(layout, out sourceR, out sourceG, out sourceB, out sourceA);
        UnpackSlot(d, src, w, h, 0, sourceR);
        UnpackSlot(d, src, w, h, 1, sourceG);
        UnpackSlot(d, src, w, h, 2, sourceB);
        UnpackSlot(d, src, w, h, 3, sourceA);
        UnityEngine.Object.Destroy(img);
    }

    private static void UnpackSlot(PbrDecal d, Color32[] src, int w, int h, int component, PackSource source)
    {
        bool inv;
        PbrSetSlot slot = PbrSetNaming.SlotOfSource(source, out inv);
        // A channel that maps to no role, or whose role a dedicated image already filled, is left
        // out.
        if (slot == PbrSetSlot.None || d.Tex(slot) != null) return;

        Color32[] outp = new Color32[src.Length];
        for (int i = 0; i < src.Length; i++)
        {
            // Component 0 to 3 selects the red, green, blue or alpha byte.
            byte v = component == 0 ? src[i].r : component == 1 ? src[i].g : component == 2 ? src[i].b : src[i].a;
            // For an inverted source, 51 becomes 204.
            if (inv) v = (byte)(255 - v);
            // The channel is copied into red, green and blue with opaque alpha, giving a grayscale
            // map.
            outp[i] = new Color32(v, v, v, 255);
        }
        d.SetTex(slot, PbrDecal.MakeTexture(w, h, outp, true, d.decalName + "_" + PbrSetNaming.Label(slot).ToLowerInvariant()));
    }

    /// <summary>Flips a DirectX normal map's green channel in place (asset normals are consumed as OpenGL-style).</summary>
    private static void FlipGreen(Texture2D t)
    {
        Color32[] p;
        try { p = t.GetPixels32(); }
        catch (Exception) { return; }
        // Mirrors the Y direction of the normal: 0 becomes 255 and 128 becomes 127.
        for (int i = 0; i < p.Length; i++) p[i].g = (byte)(255 - p[i].g);
        t.SetPixels32(p);
        // Rebuilds mipmaps and keeps the pixels readable on the CPU, so later edits such as Invert
        // can still read them.
        t.Apply(true, false);
    }

    private static void Invert(Texture2D t)
    {
        Color32[] p;
        try { p = t.GetPixels32(); }
        catch (Exception) { return; }
        for (int i = 0; i < p.Length; i++)
        {
            // Alpha is left unchanged; only the colour channels are inverted.
            p[i].r = (byte)(255 - p[i].r);
            p[i].g = (byte)(255 - p[i].g);
            p[i].b = (byte)(255 - p[i].b);
        }
        t.SetPixels32(p);
        t.Apply(true, false);
    }

    /// <summary>Reads an image file into a mipmapped, trilinear, clamped texture; null if it cannot be read.</summary>
    private static Texture2D LoadImage(string file, bool linear, string nameOverride)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(file);
            // The 2x2 size is a placeholder that LoadImage replaces; mipmaps are on, and the
            // linear flag picks the colour space.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            // Passing false keeps the pixel data readable, which GetPixels32 in FlipGreen, Invert
            // and Unpack depends on.
            if (!t.LoadImage(bytes, false))
            {
                UnityEngine.Object.Destroy(t);
                return null;
            }
            t.name = nameOverride ?? Path.GetFileNameWithoutExtension(file);
            // Hidden textures are neither saved nor shown, so their owner must destroy them
            // explicitly.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            return t;
        }
        catch (Exception e)
        {
            // I/O and decoding exceptions are logged and turned into null, which callers report as
            // unreadable.
            Debug.LogWarning("[PbrDecal] Could not load " + file + ": " + e.Message);
            return null;
        }
    }

    private static Dictionary<string, string> ReadSettings(string[] lines)
    {
        Dictionary<string, string> map = new Dictionary<string, string>();
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            // Blank lines and lines starting with '#' are comments.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            int eq = line.IndexOf('=');
            // Lines without '=' or with an empty key, such as "=5", are skipped.
            if (eq <= 0) continue;
            // Keys are lowercased and values trimmed, so "Size = 0.5" is stored as "size" mapped
            // to "0.5"; a repeated key keeps its last value.
            map[line.Substring(0, eq).Trim().ToLowerInvariant()] = line.Substring(eq + 1).Trim();
        }
        return map;
    }

    private static void ApplySettings(PbrDecal d, Dictionary<string, string> map)
    {
        string nm;
        // An empty name value leaves the folder-derived name in place.
        if (map.TryGetValue("name", out nm) && nm.Length > 0) d.decalName = nm;
        // Out-of-range values are clamped; for example, "size=5" becomes 2.
        d.defaultSize = Mathf.Clamp(F(map, "size", d.defaultSize), 0.001f, 2f);
        d.edgeSoftness = Mathf.Clamp(F(map, "softness", d.edgeSoftness), 0f, 1f);
        d.lockAspect = F(map, "aspect", d.lockAspect ? 1f : 0f) > 0.5f;
        d.sliceBorder = Mathf.Clamp(F(map, "slice", d.sliceBorder), 0f, 0.49f);
        // The amount values are taken as written, without clamping.
        d.colorAmount = F(map, "color", d.colorAmount);
        d.normalAmount = F(map, "normal", d.normalAmount);
        d.metalAmount = F(map, "metal", d.metalAmount);
        d.roughAmount = F(map, "rough", d.roughAmount);
        d.aoAmount = F(map, "ao", d.aoAmount);
        d.heightAmount = F(map, "height", d.heightAmount);
        d.normalFromHeightStrength = F(map, "normalstrength", d.normalFromHeightStrength);
    }

    private static float F(Dictionary<string, string> map, string key, float fallback)
    {
        string raw;
        float v;
        // Parsing uses the invariant culture, so "0.5" parses but "0,5" fails and falls back to
        // the default.
        if (map.TryGetValue(key, out raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
        return fallback;
    }
}
