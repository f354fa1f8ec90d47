// The project's Personal Library window content: a searchable, kind-filtered grid of the user's saved items; a click uses the item.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Built into the "library-window" element under its header. Tiles show the item's thumbnail
/// (or its colour) and name; clicking one hands it to <see cref="LibraryApplier.Apply"/>. The grid
/// is rebuilt on open and whenever the library changes while open.
/// </summary>
public class PersonalLibraryPanel : MonoBehaviour
{
    /// <summary>
    /// This is only used to report that no applier is present.
    /// </summary>
    public StatusBarController statusBar;
    public PersonalLibrary library;
    public LibraryApplier applier;
    /// <summary>
    /// This sets both the tile width and the picture height.
    /// </summary>
    public float tileSize = 84f;

    private VisualElement body;
    private TextField search;
    private DarkDropdown kindDrop;
    private VisualElement grid;
    private Label note;
    /// <summary>
    /// Library changes rebuild the grid only while this is true; a closed panel catches up through
    /// OnWindowOpened.
    /// </summary>
    private bool open;
    /// <summary>
    /// These are the textures created by LoadThumb. The panel owns them and destroys them on every
    /// rebuild and on close.
    /// </summary>
    private readonly List<Texture2D> thumbs = new List<Texture2D>();
    /// <summary>
    /// The enum values are listed in declaration order. Dropdown index 0 is "Everything", so index
    /// i selects Kinds[i - 1].
    /// </summary>
    private static readonly LibraryItemKind[] Kinds = (LibraryItemKind[])Enum.GetValues(typeof(LibraryItemKind));

    public void Initialize(UIDocument doc, PersonalLibrary lib, LibraryApplier app)
    {
        library = lib;
        applier = app;
        // This is subscribed before the UI checks below, so changes are tracked even when the
        // window element is not found.
        if (library != null) library.OnChanged += () => { if (open) Rebuild(); };
        // Because body is set once the UI is built, a second call does not build it again.
        if (doc == null || doc.rootVisualElement == null || body != null) return;
        VisualElement window = doc.rootVisualElement.Q("library-window");
        if (window == null) return;
        body = new VisualElement();
        body.name = "library-panel";
        body.style.flexGrow = 1f;
        VisualElement top = new VisualElement();
        top.style.flexDirection = FlexDirection.Row;
        search = new TextField { tooltip = "Search names, brands and tags" };
        search.style.flexGrow = 1f;
        // Every edit to the search text rebuilds the whole grid.
        search.RegisterValueChangedCallback(e => Rebuild());
        top.Add(search);
        List<string> kinds = new List<string> { "Everything" };
        for (int i = 0; i < Kinds.Length; i++) kinds.Add(LibraryItem.KindLabel(Kinds[i]));
        kindDrop = new DarkDropdown();
        kindDrop.SetChoices(kinds);
        kindDrop.SetIndex(0);
        kindDrop.onIndexChanged += i => Rebuild();
        top.Add(kindDrop);
        body.Add(top);
        note = new Label();
        body.Add(note);
        ScrollView scroll = new ScrollView();
        scroll.style.flexGrow = 1f;
        grid = new VisualElement();
        grid.style.flexDirection = FlexDirection.Row;
        grid.style.flexWrap = Wrap.Wrap;
        scroll.Add(grid);
        body.Add(scroll);
        window.Add(body);
    }

    public void OnWindowOpened()
    {
        open = true;
        Rebuild();
    }

    public void OnWindowClosed()
    {
        open = false;
        ClearThumbs();
    }

    private void Rebuild()
    {
        // Nothing happens until Initialize has built the grid and a library is set.
        if (grid == null || library == null) return;
        library.EnsureLoaded();
        grid.Clear();
        // Old thumbnails are destroyed here, and each tile below reloads its own from disk.
        ClearThumbs();
        string q = search != null && search.value != null ? search.value.Trim() : "";
        int ki = kindDrop != null ? kindDrop.GetIndex() : 0;
        int shown = 0;
        // The loop runs from the end so the newest items come first.
        for (int i = library.items.Count - 1; i >= 0; i--)
        {
            LibraryItem item = library.items[i];
            if (item == null || (ki > 0 && item.kind != Kinds[ki - 1]) || !Matches(item, q)) continue;
            grid.Add(Tile(item));
            shown++;
        }
        // An empty library and an empty result get different notes; otherwise the note is cleared.
        note.text = library.items.Count == 0 ? "Your library is empty. Save materials, paints and images here from their menus."
            : shown == 0 ? "Nothing matches." : "";
    }

    /// <summary>
    /// The search is a case-insensitive substring test over the fields joined with spaces. Because
    /// of the join, "Acme Pro" matches brand "Acme" with line "Pro", and "red" matches a name
    /// "Redwood".
    /// </summary>
    private static bool Matches(LibraryItem item, string q)
    {
        if (q.Length == 0) return true;
        string hay = item.name + " " + item.brand + " " + item.line + " " + item.code + " " + item.tags;
        return hay.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private VisualElement Tile(LibraryItem item)
    {
        VisualElement tile = new VisualElement();
        tile.AddToClassList("library-tile");
        tile.style.width = tileSize;
        tile.style.marginRight = tile.style.marginBottom = 6f;
        tile.tooltip = item.name + " (" + LibraryItem.KindLabel(item.kind) + ")";
        VisualElement pic = new VisualElement();
        pic.style.height = tileSize;
        Texture2D tex = LoadThumb(item);
        if (tex != null) pic.style.backgroundImage = new StyleBackground(tex);
        else pic.style.backgroundColor = item.RgbColor();
        tile.Add(pic);
        Label name = new Label(item.name);
        name.style.overflow = Overflow.Hidden;
        tile.Add(name);
        tile.RegisterCallback<ClickEvent>(e =>
        {
            bool ok = applier != null && applier.Apply(item);
            // The message appears only when there is no applier at all. A failed Apply on an
            // existing applier says nothing here.
            if (statusBar != null && !ok && applier == null) statusBar.SetStatus("The library cannot use items in this build.");
        });
        return tile;
    }

    private Texture2D LoadThumb(LibraryItem item)
    {
        string path = LibraryPaths.Absolute(item.thumb);
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to fit the
        // decoded image.
        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!t.LoadImage(File.ReadAllBytes(path)))
        {
            // A texture that fails to decode is destroyed at once, since it is not tracked in
            // thumbs.
            Destroy(t);
            return null;
        }
        thumbs.Add(t);
        return t;
    }

    private void ClearThumbs()
    {
        for (int i = 0; i < thumbs.Count; i++) if (thumbs[i] != null) Destroy(thumbs[i]);
        thumbs.Clear();
    }
}
