// The project's personal library: the user's saved items (materials, real paints, ...) kept in a folder with an index file.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Items live under <see cref="LibraryPaths.Root"/>: payload files and thumbnails in per-kind
/// folders, and "library.json" listing every <see cref="LibraryItem"/> with paths relative to the
/// root. Loaded once on first use; every change is saved at once and announced by <see cref="OnChanged"/>.
/// </summary>
public class PersonalLibrary : MonoBehaviour
{
    /// <summary>
    /// The index sits directly in the library root (see IndexPath), and Save writes a temporary
    /// sibling named this plus ".tmp".
    /// </summary>
    public const string IndexFileName = "library.json";

    /// <summary>
    /// JsonUtility cannot serialize a bare list at the top level, so the list is wrapped in this
    /// object for both reading and writing.
    /// </summary>
    [Serializable]
    private class Index
    {
        public List<LibraryItem> items = new List<LibraryItem>();
    }

    public StatusBarController statusBar;
    /// <summary>
    /// Items are kept in the order they were added, because Commit appends; the panel walks this
    /// list backwards to show the newest first. Save writes the whole list, and readers here skip
    /// null entries.
    /// </summary>
    public List<LibraryItem> items = new List<LibraryItem>();
    /// <summary>
    /// The add methods clear this when they start. A read error from EnsureLoaded stays here until
    /// the next add.
    /// </summary>
    public string lastError = "";

    public event Action OnChanged;

    /// <summary>
    /// This is set before the read is attempted and is never reset. A missing or unreadable index
    /// is therefore read only once, and after a failure the list stays empty.
    /// </summary>
    private bool loaded;

    public bool IsLoaded { get { return loaded; } }

    public static string IndexPath()
    {
        return Path.Combine(LibraryPaths.Root(), IndexFileName);
    }

    public void EnsureLoaded()
    {
        if (loaded) return;
        loaded = true;
        items.Clear();
        try
        {
            string path = IndexPath();
            // A missing index means an empty library, not an error.
            if (!File.Exists(path)) return;
            Index index = JsonUtility.FromJson<Index>(File.ReadAllText(path));
            if (index != null && index.items != null) items.AddRange(index.items);
        }
        catch (Exception ex)
        {
            lastError = "The library index could not be read: " + ex.Message;
            Debug.LogWarning("[PersonalLibrary] " + lastError);
        }
    }

    /// <summary>
    /// This does not call EnsureLoaded, so it returns 0 until something has loaded the library.
    /// </summary>
    public int CountOf(LibraryItemKind kind)
    {
        int n = 0;
        for (int i = 0; i < items.Count; i++) if (items[i] != null && items[i].kind == kind) n++;
        return n;
    }

    /// <summary>Copies a material pack into the library (with a PNG of <paramref name="preview"/>) and lists it.</summary>
    public LibraryItem AddMaterialPack(string packPath, string displayName, Texture2D preview)
    {
        // The library is loaded first so that the new item joins the saved items; otherwise Save
        // would write an index holding only this item.
        EnsureLoaded();
        lastError = "";
        if (string.IsNullOrEmpty(packPath) || !File.Exists(packPath))
        {
            lastError = "The material pack to add is missing.";
            return null;
        }
        LibraryItem item = NewItem(LibraryItemKind.Material, string.IsNullOrEmpty(displayName) ? "Material" : displayName);
        try
        {
            // The payload is named by the new id plus the source file's extension, and stored
            // relative to the root. For example, id "abc" and "brick.zip" give
            // "Materials/abc.zip".
            string rel = Path.Combine("Materials", item.id + Path.GetExtension(packPath));
            string abs = LibraryPaths.Absolute(rel);
            Directory.CreateDirectory(Path.GetDirectoryName(abs));
            // The id is a fresh GUID, so overwriting is allowed and no existing payload shares the
            // name.
            File.Copy(packPath, abs, true);
            item.payload = rel;
            if (preview != null)
            {
                string thumbRel = Path.Combine("Thumbs", item.id + ".png");
                string thumbAbs = LibraryPaths.Absolute(thumbRel);
                Directory.CreateDirectory(Path.GetDirectoryName(thumbAbs));
                File.WriteAllBytes(thumbAbs, preview.EncodeToPNG());
                item.thumb = thumbRel;
            }
        }
        catch (Exception ex)
        {
            // A failure here returns null before Commit runs, so the item never enters items or
            // the index.
            lastError = "Could not copy the material into the library: " + ex.Message;
            return null;
        }
        return Commit(item);
    }

    /// <summary>Adds a real-world paint; the same brand, line and code already listed is returned instead of doubled.</summary>
    public LibraryItem AddRealPaint(string brand, string line, string code, string paintName, string hex, Color color)
    {
        EnsureLoaded();
        lastError = "";
        for (int i = 0; i < items.Count; i++)
        {
            LibraryItem e = items[i];
            // Null brand, line or code values compare as "", which is how they are stored, and the
            // comparison is case-sensitive. A match returns the existing item as it is, even when
            // the name or colour differ, and raises no OnChanged or status message.
            if (e != null && e.kind == LibraryItemKind.RealPaint && e.brand == (brand ?? "") && e.line == (line ?? "") && e.code == (code ?? ""))
                return e;
        }
        // Trace of the name: paintName "Deep Red" wins; paintName "" with code "R12" gives "R12";
        // null for both gives "Paint".
        LibraryItem item = NewItem(LibraryItemKind.RealPaint, string.IsNullOrEmpty(paintName) ? code ?? "Paint" : paintName);
        item.brand = brand ?? "";
        item.line = line ?? "";
        item.code = code ?? "";
        // Hex text that is given is kept as it is; otherwise the hex is derived from color.
        item.hex = !string.IsNullOrEmpty(hex) ? hex : LibraryItem.ColorToHex(color);
        return Commit(item);
    }

    private static LibraryItem NewItem(LibraryItemKind kind, string name)
    {
        // The id is a GUID in "N" format (32 hex digits, no dashes). addedTicks records UTC ticks.
        return new LibraryItem
        {
            id = Guid.NewGuid().ToString("N"),
            kind = kind,
            name = name,
            addedTicks = DateTime.UtcNow.Ticks
        };
    }

    private LibraryItem Commit(LibraryItem item)
    {
        // The item is added before Save so that it is written. On failure it is removed again so
        // memory matches disk, and lastError keeps Save's message.
        items.Add(item);
        if (!Save())
        {
            items.Remove(item);
            return null;
        }
        // The status message and OnChanged only happen after a successful save.
        if (statusBar != null) statusBar.SetStatus("Added \"" + item.name + "\" to My Library.");
        if (OnChanged != null) OnChanged();
        return item;
    }

    private bool Save()
    {
        try
        {
            string path = IndexPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The JSON is written to a temporary file first, so a failure while writing leaves the
            // existing index untouched.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonUtility.ToJson(new Index { items = items }, true));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            return true;
        }
        catch (Exception ex)
        {
            lastError = "The library index could not be saved: " + ex.Message;
            return false;
        }
    }
}
