using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using XDPaint;
using JalnoNor.AssetForge;
using JalnoNor.PBR;

/// <summary>
/// Saves the painted result of one submesh as a PBR texture set that the
/// decal library loads as a decal.
///
/// <para>Reads the painted pixels at the chart's own resolution, trims to
/// them, and writes the files where the library looks.</para>
/// </summary>
public class PbrDecalExporter : MonoBehaviour
{
    // ----- inspector -----
    public PbrExporter      pbrExporter;
    public LayerManager     layerManager;
    public AppManager       appManager;
    public StatusBarController statusBar;

    /// <summary>The decal library; found automatically when not set, and
    /// reloaded after an export.</summary>
    public PbrDecalLibrary  library;

    /// <summary>Offered size limits.</summary>
    public static readonly int[] Sizes = { 256, 512, 1024, 2048 };
    public int maxSize = 512;

    /// <summary>Empty space kept around the painted area, as a fraction of the
    /// picture's larger side.</summary>
    public float trimPadding;

    public bool trimToPaint = true;

    // ----- results, read back by the panel -----
    public string  lastName = "";
    public string  lastFolder = "";
    public string  lastReport = "";

    /// <summary>Below this the alpha counts as nothing was painted there.</summary>
    public byte paintedAlpha = 4;

    /// <summary>The data channels worth exporting.</summary>
    static readonly PaintChannel[] DataChannels =
    {
        PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
        PaintChannel.AO, PaintChannel.Height
    };

    void Awake()
    {
        // The size is a setting, not something to remember each time.
        maxSize = UserPreferences.GetPbrDecalExportSize(maxSize);
    }

    public void SetMaxSize(int size)
    {
        maxSize = size;
        UserPreferences.SavePbrDecalExportSize(size);
    }

    public bool CanExport()
    {
        return pbrExporter != null
            && pbrExporter.paintEngine != null
            && pbrExporter.layeredExporter != null
            && pbrExporter.textureExporter != null
            && pbrExporter.paintEngine.isPainting
            && pbrExporter.paintEngine.GetSubmeshCount() > 0;
    }

    /// <summary>Which submesh the export draws from - the one the view shows.</summary>
    public int CurrentSubmesh()
    {
        int pos = 0;
        LayeredTextureExporter lx = pbrExporter != null ? pbrExporter.layeredExporter : null;
        if (lx != null && lx.uvPreview != null && lx.uvPreview.previewPanel != null)
            pos = lx.uvPreview.previewPanel.currentSubmeshIndex;

        int subs = pbrExporter.paintEngine.GetSubmeshCount();
        if (pos < 0 || pos >= subs) pos = 0;
        return pos;
    }

    /// <summary>
    /// Reads the painted texture and writes it out as a decal set.
    /// Returns true when files were written.
    /// </summary>
    public bool ExportDecal()
    {
        lastReport = "";
        if (!CanExport())
        {
            Report("Decal export: load a model and paint something first.", true);
            return false;
        }

        PaintEngine         engine = pbrExporter.paintEngine;
        LayeredTextureExporter lx  = pbrExporter.layeredExporter;
        PbrChannelComposite composite = pbrExporter.channelComposite;
        int pos = CurrentSubmesh();

        Texture2D colTex = lx.GetSubmeshComposite(pos, false);
        if (colTex == null)
        {
            Report("Decal export: could not read the painted texture.", true);
            return false;
        }
        int w = colTex.width, h = colTex.height;

        Color32[] color = PbrDecalImage.Read(colTex);
        // The composite is a new texture owned here, so it is destroyed once its pixels are
        // copied.
        Destroy(colTex);
        if (color == null)
        {
            Report("Decal export: could not read the painted texture.", true);
            return false;
        }

        // ----- the base layer - not part of the decal -----
        Color32[] paintColor = ReadAboveBase(engine, lx, pos, w, h);
        bool hasPaint = paintColor != null;

        bool isTransparent  = false;
        bool baseIsSelected = false;
        if (hasPaint)
        {
            byte amin, amax;
            PbrDecalImage.AlphaRange(paintColor, out amin, out amax);
            // Any pixel above the threshold means something was painted over the base.
            isTransparent = amax > paintedAlpha;
            // Some pixels stay below full alpha, so the paint covers only part of the chart and
            // needs a mask.
            baseIsSelected = isTransparent && amin < 255 - paintedAlpha;
        }

        // ----- which maps carry the art -----
        //
        // Only the maps that hold something go out.
        List<PaintChannel> channels   = new List<PaintChannel>();
        List<Color32[]>    dataImages = new List<Color32[]>();
        if (composite != null)
        {
            for (int i = 0; i < DataChannels.Length; i++)
            {
                PaintChannel ch = DataChannels[i];
                // Channels never painted on this submesh are skipped, so they leave no flat map in
                // the set.
                if (!composite.HasPainted(pos, ch)) continue;

                Texture2D t = composite.Composite(pos, ch, w, h);
                Color32[] px = PbrDecalImage.Read(t);
                if (t != null) Destroy(t);
                // A map of another size cannot share the crop box, so it is dropped.
                if (px == null || px.Length != w * h) continue;

                channels.Add(ch);
                dataImages.Add(px);
            }
        }

        // ----- a masked decal carries a separate mask image -----
        bool masked = baseIsSelected;

        // ----- the bounding box -----
        int x = 0, y = 0, bw = w, bh = h;
        bool trimmed = false;

        // Trim only a masked decal to its painted alpha.
        if (trimToPaint && masked)
        {
            // At least 2 pixels of margin; with trimPadding 0.05 on a 1024 image this is 51.
            int pad = Mathf.Max(2, Mathf.RoundToInt(Mathf.Max(w, h) * trimPadding));
            // When no pixel passes the threshold this returns false and the box stays the whole
            // image.
            trimmed = PbrDecalImage.AlphaBounds(paintColor, w, h, paintedAlpha, pad,
                                                out x, out y, out bw, out bh);
        }

        int ow, oh;
        // Scales the box to fit maxSize; every image below uses this same output size so the set
        // lines up.
        PbrDecalImage.FitSize(bw, bh, maxSize, out ow, out oh);

        // ----- cut every image from the same box -----
        List<Texture2D> textures = new List<Texture2D>();
        List<string>    suffixes = new List<string>();
        List<string>    labels   = new List<string>();

        // Transparent paint uses the image without the base layer, so the model's own colour stays
        // out.
        Color32[] shape = PbrDecalImage.Shrink(isTransparent ? paintColor : color,
            w, x, y, bw, bh, ow, oh, PbrDecalImage.Kind.Color);

        // A uniform base colour adds nothing when data maps are exported.
        if (!(!isTransparent && PbrDecalImage.IsUniformRgb(shape, 2) && channels.Count > 0))
        {
            // Without a mask the colour map is kept fully opaque.
            if (!masked)
                for (int i = 0; i < shape.Length; i++) shape[i].a = 255;

            Texture2D basecolor = PbrDecalImage.ToTexture(shape, ow, oh, false, "PbrDecal_BaseColor");
            // Spreads edge colour into clear pixels so filtering at the mask border does not pull
            // in dark fringes.
            if (masked) AlphaDilation.DilateTexture(basecolor, 12);
            textures.Add(basecolor);
            suffixes.Add(PbrSetNaming.RecommendedSuffix(PbrSetSlot.Color));
            labels.Add("Color");
        }

        if (masked)
        {
            // The mask is cut from the same paint-above-base image and box as the colour, so they
            // align pixel for pixel.
            Color32[] maskGray = PbrDecalImage.AlphaToGray(PbrDecalImage.Shrink(paintColor,
                w, x, y, bw, bh, ow, oh, PbrDecalImage.Kind.Gray));
            textures.Add(PbrDecalImage.ToTexture(maskGray, ow, oh, true, "PbrDecal_Mask"));
            suffixes.Add(PbrSetNaming.RecommendedSuffix(PbrSetSlot.Mask));
            labels.Add("Mask");
        }

        for (int i = 0; i < channels.Count; i++)
        {
            PaintChannel ch = channels[i];
            PbrDecalImage.Kind kind = ch == PaintChannel.Normal
                ? PbrDecalImage.Kind.Normal : PbrDecalImage.Kind.Gray;
            Color32[] px = PbrDecalImage.Shrink(dataImages[i],
                w, x, y, bw, bh, ow, oh, kind);
            // Data maps carry no shape of their own; every pixel is opaque.
            for (int k = 0; k < px.Length; k++)
                px[k].a = 255;

            PbrSetSlot slot = SlotOf(ch);
            // Linear; the colour map is not.
            textures.Add(PbrDecalImage.ToTexture(px, ow, oh, true, "PbrDecal_" + ch));
            suffixes.Add(PbrSetNaming.RecommendedSuffix(slot));
            labels.Add(PbrSetNaming.Label(slot));
        }

        // Reached when only a flat colour existed with no data maps, or nothing else qualified.
        if (textures.Count == 0)
        {
            Report("Decal export: nothing painted to export.", true);
            return false;
        }

        string root = PbrDecalLibrary.UserFolder();
        // Must run before naming so names already in the library count as taken.
        EnsureLibrary();
        string name = NextFreeName(root, BaseName(), library);
        string folder = Path.Combine(root, name);

        bool ok = pbrExporter.textureExporter.ExportNamedTexturesToFolder(
            textures, suffixes, name, folder, true, name, TextureFileFormat.Png);

        if (!ok)
        {
            Report("Decal export failed - see the log.", true);
            return false;
        }

        // Written only after the images succeed; its own failure is logged and does not fail the
        // export.
        WriteDecalTxt(folder, pos);

        lastName   = name;
        lastFolder = folder;
        // Reloading both libraries makes the new set appear without a restart.
        if (library != null) library.Reload();

        // The stamp library is reloaded as well so the new set shows there too.
        RibbonBrushLibrary stamps = UnityEngine.Object.FindObjectOfType<RibbonBrushLibrary>(true);
        if (stamps != null) stamps.Reload();

        lastReport = "Decal \"" + name + "\" saved (" + ow + "x" + oh + ": "
            + string.Join(" ", labels.ToArray())
            + (trimmed ? ", trimmed to the paint" : "")
            + "). It is in the Decal tool's list now.";
        Report(lastReport, false);
        Debug.Log("[PbrDecalExport] " + folder);
        return true;
    }

    // ----- base-layer isolation -----

    /// <summary>
    /// Reads the painted canvas with the bottom layer switched off, so the
    /// model's own paint is not part of the decal. The paint manager is
    /// rendered after each visibility change so the read sees it. Returns
    /// null when there is only one layer or the read fails.
    /// </summary>
    Color32[] ReadAboveBase(PaintEngine engine, LayeredTextureExporter lx,
                            int pos, int w, int h)
    {
        // With one layer the base is everything, so there is nothing to strip away.
        if (layerManager == null || layerManager.GetLayerCount() < 2)
            return null; // one layer: there is nothing underneath to remove

        // The bottom layer is already hidden, so a plain read will do.
        if (!layerManager.IsLayerVisible(0))
        {
            Texture2D tex = lx.GetSubmeshComposite(pos, false);
            Color32[] px = PbrDecalImage.Read(tex);
            if (tex != null) Destroy(tex);
            return (px != null && px.Length == w * h) ? px : null;
        }

        PaintManager pm = engine.GetPaintManagerByIndex(pos);
        Color32[] paint = null;

        try
        {
            // The manager is rendered after hiding so the composite read sees the change.
            layerManager.SetLayerVisible(0, false);
            if (pm != null) pm.Render();
            Texture2D tex = lx.GetSubmeshComposite(pos, false);
            paint = PbrDecalImage.Read(tex);
            if (tex != null) Destroy(tex);
        }
        finally
        {
            // Always restore the bottom layer, even if the read failed.
            layerManager.SetLayerVisible(0, true);
            if (pm != null) pm.Render();
        }

        // A size mismatch counts as a failed read, so callers can rely on w * h pixels.
        return (paint != null && paint.Length == w * h) ? paint : null;
    }

    /// <summary>
    /// Which part of a PBR set a painted channel writes.
    /// </summary>
    static PbrSetSlot SlotOf(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Normal:   return PbrSetSlot.Normal;
            case PaintChannel.Metallic: return PbrSetSlot.Metallic;
            case PaintChannel.Rough:    return PbrSetSlot.Roughness;
            case PaintChannel.AO:       return PbrSetSlot.AO;
            case PaintChannel.Height:   return PbrSetSlot.Height;
            // Anything not listed, Albedo included, falls back to the colour slot.
            default:                    return PbrSetSlot.Color;
        }
    }

    // ----- naming -----

    void EnsureLibrary()
    {
        if (library == null)
            library = UnityEngine.Object.FindObjectOfType<PbrDecalLibrary>(true);
    }

    public string BaseName()
    {
        string raw = appManager != null ? appManager.currentModelName : "";
        string cleaned = Clean(raw);
        if (!string.IsNullOrEmpty(cleaned)) return cleaned;
        return "Decal";
    }

    public static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == ' ')
                sb.Append(c);
        }
        // Keeps letters, digits, space, underscore and dash; "_My Mech!_" becomes "My Mech". An
        // all-symbol name gives "", and the caller then uses "Decal".
        return sb.ToString().Trim().Trim('_', '-').Trim();
    }

    public static string NextFreeName(string root, string baseName, PbrDecalLibrary lib)
    {
        // Case is ignored so "Decal" and "decal" clash, as they can on file systems that ignore
        // case.
        HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (Directory.Exists(root))
            {
                string[] dirs = Directory.GetDirectories(root);
                for (int i = 0; i < dirs.Length; i++)
                    taken.Add(Path.GetFileName(dirs[i]));
                // Single-file entries count too.
                string[] files = Directory.GetFiles(root);
                for (int i = 0; i < files.Length; i++)
                    taken.Add(Path.GetFileNameWithoutExtension(files[i]));
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[PbrDecalExport] Could not list " + root + ": " + e.Message);
        }

        // Names already in the tool's list count too.
        if (lib != null)
        {
            for (int i = 0; i < lib.decals.Count; i++)
                if (lib.decals[i] != null && !string.IsNullOrEmpty(lib.decals[i].decalName))
                    taken.Add(lib.decals[i].decalName);
        }

        if (!taken.Contains(baseName)) return baseName;
        // First free of base, base_2, base_3 and so on; a timestamp is used only if all of these
        // are taken.
        for (int n = 2; n < 100000; n++)
        {
            string candidate = baseName + "_" + n;
            if (!taken.Contains(candidate)) return candidate;
        }
        return baseName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
    }

    /// <summary>
    /// Records where the decal came from.
    /// </summary>
    void WriteDecalTxt(string folder, int pos)
    {
        try
        {
            string model = appManager != null ? appManager.currentModelName : "";
            string content =
                "# Exported from JalnoNor " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\n"
                + "# model=" + model + " submesh=" + pos + "\n"
                + "aspect=1\n";
            File.WriteAllText(Path.Combine(folder, "decal.txt"), content);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[PbrDecalExport] Could not write decal.txt: " + e.Message);
        }
    }

    void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[PbrDecalExport] " + message);
        else         Debug.Log("[PbrDecalExport] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
