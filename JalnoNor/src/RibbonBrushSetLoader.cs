using System;
using System.IO;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// One dropped texture becomes its whole material: every sibling of the same
/// set that sits in the same folder (Name_Color, _NormalGL, _Roughness, _AO...)
/// fills the slot its own suffix names. A set lacking some maps is fine; a
/// file whose name gives no slot is loaded as a single strip.
/// </summary>
public static class RibbonBrushSetLoader
{
    /// <summary>Human-readable report of the last load: which stripes came in and what each is (for the inspector).</summary>
    public static string lastReport = "";

    public static RibbonBrush LoadSet(string pickedFile, Transform parent)
    {
        // The report is cleared at every call, so it describes only the latest load.
        lastReport = "";
        if (string.IsNullOrEmpty(pickedFile) || !File.Exists(pickedFile)
                || !RibbonBrushLoader.IsImage(pickedFile)) return null;

        PbrSetMatch p = PbrSetNaming.Classify(pickedFile);
        string setStem = SetStem(p);
        // An unrecognised name or a token missing from the stem falls back to a one-piece strip.
        if (!p.Recognized || setStem.Length == 0)
        { lastReport = Path.GetFileName(pickedFile) + " -> Color + Height (no PBR slot in the name)\n"; return RibbonBrushLoader.LoadSingleStrip(pickedFile, parent); }

        string folder = Path.GetDirectoryName(pickedFile);
        string[] all = Directory.GetFiles(folder);
        Array.Sort(all, StringComparer.OrdinalIgnoreCase);

        var go = new GameObject("RibbonBrush");
        if (parent != null) go.transform.SetParent(parent, false);
        var b = go.AddComponent<RibbonBrush>();
        b.sourceFolder = folder;
        b.brushName = NiceName(Path.GetFileNameWithoutExtension(pickedFile), p);

        for (int i = 0; i < all.Length; i++)
        {
            string f = all[i];
            if (!RibbonBrushLoader.IsImage(f)) continue;
            PbrSetMatch m = PbrSetNaming.Classify(f);
            // Only siblings with the same stem after the token is removed join the set; the picked
            // file itself is matched here too.
            if (!m.Recognized || SetStem(m) != setStem) continue;

            string line = Path.GetFileName(f) + " -> " + m;
            // The report line is built first so skipped files also show up in the inspector
            // report.
            if (m.slot == PbrSetSlot.Packed || m.slot == PbrSetSlot.Emissive) { lastReport += line + " (not used by tracks, skipped)\n"; continue; }
            // Files are taken in case-insensitive name order, so the first file per slot wins and
            // later duplicates are reported as skipped.
            if (Slot(b, m.slot) != null) { lastReport += line + " (slot already filled, skipped)\n"; continue; }

            Texture2D t = Load(f, PbrSetNaming.IsLinear(m.slot));
            if (t == null) { lastReport += line + " (could not read)\n"; continue; }
            // The pixels are inverted in place for maps the classifier marks as needing inversion
            // to roughness.
            if (m.invertToRoughness) Invert(t);
            if (m.slot == PbrSetSlot.Normal && m.normalIsDirectX) b.normalIsDirectX = true;
            SetSlot(b, m.slot, t);
            lastReport += line + "\n";
        }

        // If no usable combination came in, the set is dropped and the picked file alone becomes a
        // strip.
        if (!b.IsUsable()) { UnityEngine.Object.Destroy(go); return RibbonBrushLoader.LoadSingleStrip(pickedFile, parent); }
        b.BuildNormalFromHeight();
        return b;
    }

    /// <summary>A loose folder of texture maps with no generated-set manifest: use the PBR naming rules before the fixed word list.</summary>
    public static RibbonBrush LoadSetFolder(string folder, Transform parent)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
        string[] all = Directory.GetFiles(folder);
        Array.Sort(all, StringComparer.OrdinalIgnoreCase);

        // Need at least one recognized PBR file to call this a set at all.
        for (int i = 0; i < all.Length; i++)
        {
            if (!RibbonBrushLoader.IsImage(all[i])) continue;
            if (!PbrSetNaming.Classify(all[i]).Recognized) continue;
            // Only the first recognised image seeds the set, and the loop ends there even if
            // LoadSet returns null.
            RibbonBrush b = LoadSet(all[i], parent);
            if (b != null) b.brushName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return b;
        }
        return null;
    }

    /// <summary>Short human note of which stripes were used (for the inspector).</summary>
    public static string StripList(RibbonBrush b)
    {
        if (b == null) return "";
        string s = "";
        if (b.colorTex != null) s += "Color ";
        if (b.normalTex != null) s += b.normalGenerated ? "Normal(built) " : "Normal ";
        if (b.metalTex != null) s += "Metal ";
        if (b.roughTex != null) s += "Rough ";
        if (b.aoTex != null) s += "AO ";
        if (b.heightTex != null) s += "Height ";
        if (b.maskTex != null) s += "Mask ";
        return s.TrimEnd();
    }

    /// <summary>
    /// The shared name of a stripe set: the stem with the slot token cut out
    /// of it (Name_Color_1K then Name_Height_1K both give Name_1K), so a
    /// dropped color can find its height.
    /// </summary>
    public static string SetStem(PbrSetMatch m)
    {
        if (m == null || string.IsNullOrEmpty(m.stem)) return "";
        string s = m.stem;
        string tok = string.IsNullOrEmpty(m.token) ? "" : m.token.ToLowerInvariant();
        // The token is lowered and matched ordinally against the stem, so the stem is taken to be
        // lower-case already. The last occurrence is cut: "color_color_1k" with token "color"
        // gives "color_1k".
        int idx = tok.Length > 0 ? s.LastIndexOf(tok, StringComparison.Ordinal) : -1;
        if (idx < 0) return "";   // token not found in the stem: no set
        s = s.Substring(0, idx) + s.Substring(idx + tok.Length);
        return s.Trim('_', '-', '.', ' ');
    }

    /// <summary>
    /// The material's own name for the brush list: the picked file's stem with
    /// the slot token cut back out (Snowy_Sticks_Color -> Snowy_Sticks).
    /// </summary>
    public static string NiceName(string fileStem, PbrSetMatch m)
    {
        string tok = m != null && !string.IsNullOrEmpty(m.token) ? m.token : "";
        int idx = tok.Length > 0 ? fileStem.LastIndexOf(tok, StringComparison.OrdinalIgnoreCase) : -1;
        // Matching here ignores case, since the raw file stem keeps its original casing.
        string s = idx >= 0 ? fileStem.Substring(0, idx) + fileStem.Substring(idx + tok.Length) : fileStem;
        s = s.Trim('_', '-', '.', ' ');
        // A name made only of the token, such as "Color", keeps the full stem instead of an empty
        // name.
        return s.Length > 0 ? s : fileStem;
    }

    static Texture2D Slot(RibbonBrush b, PbrSetSlot slot)
    {
        switch (slot)
        {
            case PbrSetSlot.Color: return b.colorTex;
            case PbrSetSlot.Normal: return b.normalTex;
            case PbrSetSlot.Metallic: return b.metalTex;
            case PbrSetSlot.Roughness: return b.roughTex;
            case PbrSetSlot.AO: return b.aoTex;
            case PbrSetSlot.Height: return b.heightTex;
            case PbrSetSlot.Mask: return b.maskTex;
        }
        return null;
    }

    static void SetSlot(RibbonBrush b, PbrSetSlot slot, Texture2D t)
    {
        switch (slot)
        {
            case PbrSetSlot.Color: b.colorTex = t; break;
            // A real normal map clears normalGenerated, so StripList reports it as loaded, not
            // built.
            case PbrSetSlot.Normal: b.normalTex = t; b.normalGenerated = false; break;
            case PbrSetSlot.Metallic: b.metalTex = t; break;
            case PbrSetSlot.Roughness: b.roughTex = t; break;
            case PbrSetSlot.AO: b.aoTex = t; break;
            case PbrSetSlot.Height: b.heightTex = t; break;
            case PbrSetSlot.Mask: b.maskTex = t; break;
        }
    }

    static Texture2D Load(string file, bool linear)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(file);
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
            Debug.LogWarning("[RibbonPath] Could not load " + file + ": " + e.Message);
            return null;
        }
    }

    static void Invert(Texture2D t)
    {
        Color32[] px = t.GetPixels32();
        for (int i = 0; i < px.Length; i++)
            px[i] = new Color32((byte)(255 - px[i].r), (byte)(255 - px[i].g), (byte)(255 - px[i].b), px[i].a);
        t.SetPixels32(px);
        t.Apply(true, false);
    }
}
