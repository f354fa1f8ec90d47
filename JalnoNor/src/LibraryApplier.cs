using System.IO;
using UnityEngine;

/// <summary>
/// Makes a Library item happen in the app: turn it into whatever it is (a
/// color, a jar, a texture, a brush, a reference, a material). Knows the
/// scene's paint setup managers - everything is optional, so this piece
/// still works in builds where a piece of that setup does not exist.
///
/// Apply returns whether it worked and puts the outcome in the status bar
/// (and in lastMessage for anything else that wants to read it).
/// </summary>
public class LibraryApplier : MonoBehaviour
{
    public PaintEngine paintEngine;
    public JarSwatchController jarSwatches;
    public TextureLibraryManager textureLibrary;
    public TexturesPanel texturesPanel;
    public StampManager stampManager;
    public StampsPanel stampsPanel;
    public ReferenceImageController referenceImages;
    public StatusBarController statusBar;

    /// <summary>Materials go to this importer. Optional: found in
    /// the scene when not wired.</summary>
    public MaterialFolderImporter materialFolderImporter;

    /// <summary>The words for the outcome of the last Apply, for anything that
    /// wants to read them without parsing the status bar.</summary>
    public string lastMessage = "";

    /// <summary>Turn it into its thing. Returns whether it worked.</summary>
    public bool Apply(LibraryItem item)
    {
        if (item == null) return Fail("There is nothing there to use.");
        switch (item.kind)
        {
            case LibraryItemKind.Color:     return ApplyColor(item);
            case LibraryItemKind.RealPaint: return ApplyRealPaint(item);
            case LibraryItemKind.Texture:   return ApplyTexture(item);
            case LibraryItemKind.Brush:     return ApplyBrush(item);
            case LibraryItemKind.Reference: return ApplyReference(item);
            case LibraryItemKind.Material:  return ApplyMaterial(item);
            case LibraryItemKind.Object:
                // Object items are recognised yet reported as a failure, not handled.
                return Fail("JalnoNor cannot use a " +
                            LibraryItem.KindLabel(item.kind) + " from the library yet.");
            default:
                return Fail("JalnoNor does not know what to do with that item.");
        }
    }

    // ----------------------------------------------------------------- kinds

    private bool ApplyColor(LibraryItem item)
    {
        if (paintEngine == null) return Fail("There is nothing to paint on yet.");
        Color c = item.RgbColor();
        // Library colours may carry alpha; the brush always gets a fully opaque one.
        c.a = 1f; // a picked color paints opaque
        paintEngine.SetBrushColorFromTool(c);
        return Ok(item.name + " is now the brush color");
    }

    private bool ApplyRealPaint(LibraryItem item)
    {
        // There is no shelf in every build: then a paint simply sets the brush
        // color too (the jar would have nowhere to live yet).
        if (jarSwatches == null)
        {
            if (paintEngine == null) return Fail("There is nothing to paint on yet.");
            Color c = item.RgbColor();
            c.a = 1f;
            paintEngine.SetBrushColorFromTool(c);
            return Ok(item.name + " is now the brush color (no shelf in this build, " +
                      "so no jar was opened)");
        }

        // A null swatch is how a full shelf is reported here.
        JarSwatch swatch = jarSwatches.SpawnFromStrings(
            item.brand, item.line, item.code, item.name, item.hex, item.RgbColor());
        if (swatch == null) return Fail("There was no room on the shelf for another jar.");
        jarSwatches.Apply(swatch);
        return Ok("Opened " + item.name + " on the shelf");
    }

    private bool ApplyTexture(LibraryItem item)
    {
        if (textureLibrary == null) return Fail("Textures are not available in this build.");
        Texture2D tex = LoadPayload(item);
        if (tex == null) return Fail(MissingFileMessage(item));

        // AddTextureFromTexture copies the pixels, so the loaded copy can go.
        int index = textureLibrary.AddTextureFromTexture(tex, item.name, false);
        // The loaded texture is destroyed in all cases, before the index check, so a failed add
        // does not leak it.
        Destroy(tex);
        if (index < 0) return Fail("JalnoNor could not add that texture.");

        // With a panel, the panel both refreshes its list and selects; without one the library
        // selects directly.
        if (texturesPanel != null) texturesPanel.RefreshAndSelect(index);
        else textureLibrary.SelectTexture(index);
        return Ok(item.name + " is now the brush texture");
    }

    private bool ApplyBrush(LibraryItem item)
    {
        if (stampManager == null) return Fail("Brushes are not available in this build.");
        Texture2D tex = LoadPayload(item);
        if (tex == null) return Fail(MissingFileMessage(item));

        // When the stamp manager's trimImageStamps is on, the new brush is
        // trimmed (leftover transparent border cut off) so it paints with its
        // own shape.
        int index = stampManager.AddImageStampFromTexture(tex, item.name, true);
        Destroy(tex);
        if (index < 0) return Fail("JalnoNor could not add that brush.");
        // Trimming runs on the stored stamp by index after the add, so it needs a valid index
        // first.
        if (stampManager.trimImageStamps) stampManager.TrimStamp(index);

        if (stampsPanel != null) stampsPanel.RefreshAndSelect(index);
        else stampManager.SelectStamp(index);
        return Ok(item.name + " is now the brush");
    }

    private bool ApplyReference(LibraryItem item)
    {
        if (referenceImages == null)
            return Fail("References are not available in this build.");
        string path = LibraryPaths.Absolute(item.payload);
        // An empty resolved path is reported as a missing file, same as a failed load.
        if (string.IsNullOrEmpty(path)) return Fail(MissingFileMessage(item));

        ReferenceImageWindow opened = referenceImages.LoadReferenceFromFile(path);
        if (opened == null) return Fail(MissingFileMessage(item));
        return Ok("Opened " + item.name);
    }

    /// <summary>
    /// Read an item's payload file back into a Texture2D. NULL when the item
    /// has no (working) payload file.
    /// </summary>
    public Texture2D LoadPayload(LibraryItem item)
    {
        if (item == null || string.IsNullOrEmpty(item.payload)) return null;
        string file = LibraryPaths.Absolute(item.payload);
        // Any exception while loading counts as no payload, so callers only ever see null.
        try { return ImageFileLoader.Load(file); }
        catch { return null; }
    }

    private bool ApplyMaterial(LibraryItem item)
    {
        if (materialFolderImporter == null)
            materialFolderImporter = FindObjectOfType<MaterialFolderImporter>(true);
        if (materialFolderImporter == null)
            return Fail("Materials cannot be put on the model in this build.");

        // The importer takes the payload's path on disk.
        string path = LibraryPaths.Absolute(item.payload);
        // The file is checked up front because the import's own outcome is not reported back here.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return Fail(MissingFileMessage(item));
        materialFolderImporter.ImportPath(path);
        // The message says Putting rather than Put because only the import call is made here; its
        // result is not checked.
        return Ok("Putting " + item.name + " on the model");
    }

    // --------------------------------------------------------------- outcomes

    private string MissingFileMessage(LibraryItem item)
    {
        return "JalnoNor could not open " + item.name + " - its file is missing from " +
               LibraryPaths.Root() + ".";
    }

    private bool Ok(string message)
    {
        // lastMessage is set even when there is no status bar, so readers always see the latest
        // outcome.
        lastMessage = message;
        if (statusBar != null) statusBar.SetStatus(message);
        return true;
    }

    private bool Fail(string message)
    {
        lastMessage = message;
        if (statusBar != null) statusBar.SetWarning(message);
        return false;
    }
}
