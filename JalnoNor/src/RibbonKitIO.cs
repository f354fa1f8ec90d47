/*
 * Saves a track's kit as a folder and loads one back into the brush library. SaveKit checks the
 * track, picks a free folder name, writes the middle brush at the top with WriteBrush, writes each
 * named slot brush into its own subfolder, and writes kit.txt as key=value lines in invariant
 * culture. LoadParts reads kit.txt through Read and F, loads each slot subfolder it finds as a
 * renamed kit-part brush, and attaches the numbers and part names to the kit brush as a template.
 * lastReport is shared static text that SaveKit clears and that SaveKit and Png append to.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// -----------------------------------------------------------------------------
// Kit files are folders: the middle brush at the top (plain brush.txt +
// textures), a subfolder per slot, and kit.txt with the kit's numbers. Slots:
//   start, end     the two end pieces
//   cornerL/R      the corner pieces for left and right turns
//   accent         the piece placed on plain vertices
// -----------------------------------------------------------------------------
public static class RibbonKitIO
{
    /// <summary>
    /// Index order matters: it matches SaveKit's slot array and the names[0..4] assignments in
    /// LoadParts, and SlotLabels is indexed in parallel.
    /// </summary>
    public static readonly string[] SlotFolders = { "start", "end", "cornerL", "cornerR", "accent" };
    public static readonly string[] SlotLabels = { "Start", "End", "Corner L", "Corner R", "Accent" };

    /// <summary>
    /// Newline-separated messages; only SaveKit clears it, so after LoadParts it still holds older
    /// text.
    /// </summary>
    public static string lastReport = "";

    // -- saving ---------------------------------------------------------------

    // Resolves the slot brushes by NAME from the library; the returned path is
    // the folder written, or "" on failure.
    public static string SaveKit(RibbonPathData d, RibbonBrushLibrary library, string name)
    {
        lastReport = "";
        // Each failed precondition sets one message and returns "" before anything is written to
        // disk.
        if (d == null || library == null) { lastReport = "nothing to save"; return ""; }
        RibbonBrush main = library.Find(d.brushName);
        if (main == null || !main.IsUsable()) { lastReport = "the track's brush is not in the library"; return ""; }
        if (main.pbrControls) { lastReport = "a PBR Controls region cannot be a kit"; return ""; }
        if (!d.HasKit) { lastReport = "the track has no kit pieces yet (Options > KIT)"; return ""; }

        string folder = RibbonBrushLibrary.UserFolder();
        // With no name given, a brush called "Stone" gives "Stone Kit"; either way the name goes
        // through SafeName.
        string n0 = SafeName(string.IsNullOrEmpty(name) ? main.brushName + " Kit" : name.Trim());
        string path = System.IO.Path.Combine(folder, n0);
        int guard = 2;
        while (System.IO.Directory.Exists(path)) path = System.IO.Path.Combine(folder, n0 + " " + guard++);

        try
        {
            System.IO.Directory.CreateDirectory(path);
            // The middle brush takes the folder's final name, numeric suffix included, so
            // brush.txt agrees with the folder.
            WriteBrush(main, path, System.IO.Path.GetFileName(path));

            string[] slot = { d.kitStart, d.kitEnd, d.kitCornerL, d.kitCornerR, d.kitAccent };
            for (int i = 0; i < slot.Length; i++)
            {
                // An empty slot is skipped silently; a slot naming a missing or unusable brush is
                // reported and skipped, and the save still succeeds.
                if (string.IsNullOrEmpty(slot[i])) continue;
                RibbonBrush b = library.Find(slot[i]);
                if (b == null || !b.IsUsable()) { lastReport += SlotLabels[i] + ": " + slot[i] + " missing, skipped\n"; continue; }
                string sub = System.IO.Path.Combine(path, SlotFolders[i]);
                System.IO.Directory.CreateDirectory(sub);
                // Slot brushes keep their library names here; LoadParts renames them on load
                // anyway.
                WriteBrush(b, sub, b.brushName);
                lastReport += SlotLabels[i] + ": " + b.brushName + "\n";
            }

            List<string> k = new List<string>();
            k.Add("# Track kit: the middle brush is this folder, each slot a subfolder.");
            k.Add("kit=1");
            k.Add("endsize=" + N(d.kitEndSize));
            k.Add("cornersize=" + N(d.kitCornerSize));
            k.Add("accentsize=" + N(d.kitAccentSize));
            // The accent interval is written as an integer, while the other numbers go through N.
            k.Add("every=" + d.kitAccentEvery.ToString(System.Globalization.CultureInfo.InvariantCulture));
            k.Add("turn=" + N(d.kitTurn));
            k.Add("gap=" + (d.kitGapAtCorners ? "1" : "0"));
            System.IO.File.WriteAllLines(System.IO.Path.Combine(path, "kit.txt"), k.ToArray());
        }
        catch (Exception e) { lastReport += "could not write " + path + ": " + e.Message + "\n"; return ""; }

        lastReport += "written to " + path + "\n";
        return path;
    }

    // One brush folder: the strip textures and brush.txt. Generated height
    // and normal maps are not written.
    public static void WriteBrush(RibbonBrush b, string folder, string brushName)
    {
        Png(b.colorTex, false, folder, "strip_color.png");
        Png(b.maskTex, true, folder, "strip_mask.png");
        // Generated height and normal maps are left out, so normaldx below is written only when a
        // real normal map was saved.
        if (!b.heightGenerated) Png(b.heightTex, true, folder, "strip_height.png");
        if (!b.normalGenerated) Png(b.normalTex, true, folder, "strip_normal.png");
        Png(b.roughTex, true, folder, "strip_rough.png");
        Png(b.metalTex, true, folder, "strip_metal.png");
        Png(b.aoTex, true, folder, "strip_ao.png");

        List<string> l = new List<string>();
        l.Add("name=" + brushName);
        l.Add("start=" + N(b.startOffset));
        l.Add("end=" + N(b.endOffset));
        l.Add("tileable=" + (b.tileable ? "1" : "0"));
        l.Add("width=" + N(b.defaultWidth));
        l.Add("height=" + N(b.heightAmount));
        l.Add("normal=" + N(b.normalAmount));
        l.Add("softness=" + N(b.edgeSoftness));
        l.Add("normalstrength=" + N(b.normalFromHeightStrength));
        if (b.normalIsDirectX && !b.normalGenerated) l.Add("normaldx=1");
        // Fit 0 is stretch and anything else keep; tiling 0 is none, 2 custom, other values auto.
        l.Add("fit=" + (b.defaultFit == 0 ? "stretch" : "keep"));
        l.Add("tiling=" + (b.defaultTiling == 0 ? "none" : b.defaultTiling == 2 ? "custom" : "auto"));
        // A negative keep mode omits the key; 2 is spaced, 0 width, other values length.
        if (b.defaultKeepMode >= 0)
            l.Add("keep=" + (b.defaultKeepMode == 2 ? "spaced" : b.defaultKeepMode == 0 ? "width" : "length"));
        l.Add("chips=" + (b.chipDriven ? "1" : "0"));
        // The tint flag is written only for chip-driven brushes.
        if (b.chipDriven) l.Add("tint=" + (b.tintable ? "1" : "0"));
        System.IO.File.WriteAllLines(System.IO.Path.Combine(folder, "brush.txt"), l.ToArray());
    }

    private static void Png(Texture2D t, bool linear, string folder, string file)
    {
        if (t == null) return;
        byte[] png = null;
        // Encoding fails on a texture that is not CPU-readable; ReadBack then copies it through
        // the GPU instead.
        try { png = t.EncodeToPNG(); }
        catch (Exception) { png = null; }   // unreadable texture
        if (png == null || png.Length == 0) png = ReadBack(t, linear);
        if (png != null) System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, file), png);
        else lastReport += file + ": could not read the strip\n";
    }

    private static byte[] ReadBack(Texture2D t, bool linear)
    {
        // The linear flag picks the render texture's colour space, so data maps are not
        // gamma-converted while colour stays sRGB.
        RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0,
            RenderTextureFormat.ARGB32, linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
        RenderTexture old = RenderTexture.active;
        // The finally block restores the previously active render texture and releases the
        // temporary one on every path, including failure.
        try
        {
            Graphics.Blit(t, rt);
            RenderTexture.active = rt;
            Texture2D copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false, linear);
            copy.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
            copy.Apply(false, false);
            byte[] png = copy.EncodeToPNG();
            UnityEngine.Object.Destroy(copy);
            return png;
        }
        catch (Exception) { return null; }
        finally { RenderTexture.active = old; RenderTexture.ReleaseTemporary(rt); }
    }

    // -- loading --------------------------------------------------------------

    // Loads each slot subfolder of a saved kit as a kit-part brush in the
    // library and gives the kit a template carrying kit.txt's numbers and the
    // parts' names. Needs kit.txt in the folder.
    public static bool LoadParts(string folder, RibbonBrush kit, RibbonBrushLibrary library)
    {
        string file = System.IO.Path.Combine(folder, "kit.txt");
        // Without kit.txt nothing is added to the library and the kit brush is left unchanged.
        if (kit == null || library == null || !System.IO.File.Exists(file)) return false;

        Dictionary<string, string> kv = Read(file);
        // Each key missing or unparsable in kit.txt keeps RibbonPathData's own default value.
        RibbonPathData t = new RibbonPathData();   // scratch: carries the kit numbers only
        t.kitEndSize = F(kv, "endsize", t.kitEndSize);
        t.kitCornerSize = F(kv, "cornersize", t.kitCornerSize);
        t.kitAccentSize = F(kv, "accentsize", t.kitAccentSize);
        // "2.6" rounds to 3, and "0" or a negative value becomes 1, so accents are never spaced
        // below every vertex.
        t.kitAccentEvery = Mathf.Max(1, Mathf.RoundToInt(F(kv, "every", t.kitAccentEvery)));
        t.kitTurn = F(kv, "turn", t.kitTurn);
        // Any value above 0.5 turns corner gaps on; a missing key keeps the default.
        t.kitGapAtCorners = F(kv, "gap", t.kitGapAtCorners ? 1f : 0f) > 0.5f;

        string[] names = new string[SlotFolders.Length];
        for (int i = 0; i < SlotFolders.Length; i++)
        {
            names[i] = "";
            string sub = System.IO.Path.Combine(folder, SlotFolders[i]);
            // A slot without a subfolder, or whose load fails, keeps the empty name, which the kit
            // builder's lookup treats as no piece.
            if (!System.IO.Directory.Exists(sub)) continue;
            RibbonBrush b = RibbonBrushLoader.LoadFolder(sub, library.transform);
            if (b == null) continue;
            b.kitPart = true;
            // A kit named "Stone Kit" gets parts like "Stone Kit - Corner L", passed through the
            // library's UniqueName.
            b.brushName = library.UniqueName(kit.brushName + " - " + SlotLabels[i]);
            b.gameObject.name = "RibbonBrush " + b.brushName;
            library.brushes.Add(b);
            names[i] = b.brushName;
        }
        t.kitStart = names[0]; t.kitEnd = names[1];
        t.kitCornerL = names[2]; t.kitCornerR = names[3]; t.kitAccent = names[4];
        // The brush is marked as a kit even if no slot subfolder loaded.
        kit.isKit = true;
        kit.kitTemplate = t;
        return true;
    }

    private static Dictionary<string, string> Read(string file)
    {
        Dictionary<string, string> kv = new Dictionary<string, string>();
        foreach (string lineRaw in System.IO.File.ReadAllLines(file))
        {
            string line = lineRaw.Trim();
            // Blank lines and # lines are skipped; a line with no '=' or with '=' first is
            // ignored, and a repeated key overwrites the earlier one.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            int eq = line.IndexOf('=');
            if (eq > 0) kv[line.Substring(0, eq).Trim().ToLowerInvariant()] = line.Substring(eq + 1).Trim();
        }
        return kv;
    }

    private static float F(Dictionary<string, string> kv, string key, float fallback)
    {
        string s; float v;
        // Parsing uses invariant culture to match N, so "0.5" reads the same whatever the
        // machine's locale.
        return kv.TryGetValue(key, out s)
            && float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : fallback;
    }

    private static string N(float v)
    {
        // Up to five decimals without trailing zeros: 2 becomes "2", 1.5 "1.5", 0.123456
        // "0.12346".
        return v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string SafeName(string n)
    {
        // Each invalid file-name character becomes '_' and the result is trimmed; null, empty or
        // all-blank input yields "Kit".
        if (string.IsNullOrEmpty(n)) n = "Kit";
        char[] bad = System.IO.Path.GetInvalidFileNameChars();
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0; i < n.Length; i++) sb.Append(Array.IndexOf(bad, n[i]) >= 0 ? '_' : n[i]);
        string r = sb.ToString().Trim();
        return r.Length > 0 ? r : "Kit";
    }
}
