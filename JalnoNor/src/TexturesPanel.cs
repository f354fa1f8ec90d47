using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Textures window's content: a grid of the texture library's images ("texture-grid"),
/// a "None" cell first, and a Load button ("texture-load-btn"). A click puts the texture on the
/// brush (a double click also closes the window); the highlight follows the library's current
/// texture. Picking a texture sets the brush colour to white, so the texture paints in its own
/// colours, as colour stamps do.
/// </summary>
public class TexturesPanel : MonoBehaviour
{
    public PaintEngine paintEngine;
    public TexturesWindowController texturesWindow;
    public UIThemeController theme;

    TextureLibraryManager library;
    VisualElement grid;
    VisualElement noneThumb;
    readonly List<VisualElement> thumbs = new List<VisualElement>();

    public void Initialize(UIDocument uiDoc, TextureLibraryManager textureLibrary)
    {
        library = textureLibrary;
        if (uiDoc == null || uiDoc.rootVisualElement == null) return;
        VisualElement root = uiDoc.rootVisualElement;
        grid = root.Q("texture-grid");
        Button load = root.Q<Button>("texture-load-btn");
        if (load != null)
            load.clicked += () =>
            {
                if (library == null) return;
                int index = library.LoadImageTextureFromDialog();
                if (index >= 0) RefreshAndSelect(index);
            };
        if (library != null)
        {
            library.OnLibraryChanged += RebuildGrid;
            library.OnTextureChanged += () => Highlight(library.currentTextureIndex);
        }
        RebuildGrid();
    }

    void OnDestroy()
    {
        if (library != null) library.OnLibraryChanged -= RebuildGrid;
    }

    public void OnWindowOpened()
    {
        RebuildGrid();
    }

    /// <summary>Rebuilds the grid (the library may have grown) and picks index.</summary>
    public void RefreshAndSelect(int index)
    {
        RebuildGrid();
        ApplyTextureSelection(index);
    }

    /// <summary>Puts texture index on the brush; a negative index takes the texture off.</summary>
    public void ApplyTextureSelection(int index)
    {
        if (library == null) return;
        if (index < 0 || index >= library.textures.Count) library.ClearTexture();
        else
        {
            library.SelectTexture(index);
            if (paintEngine != null) paintEngine.SetBrushColorFromTool(Color.white);
        }
        Highlight(library.currentTextureIndex);
    }

    void RebuildGrid()
    {
        if (grid == null || library == null) return;
        grid.Clear();
        thumbs.Clear();
        noneThumb = Thumb(null, -1, "None: paint without a texture.");
        grid.Add(noneThumb);
        for (int i = 0; i < library.textures.Count; i++)
        {
            Texture2D tex = library.textures[i];
            VisualElement t = Thumb(tex, i, tex != null ? tex.name : "");
            grid.Add(t);
            thumbs.Add(t);
        }
        Highlight(library.currentTextureIndex);
    }

    VisualElement Thumb(Texture2D tex, int index, string tip)
    {
        var t = new VisualElement();
        t.AddToClassList("stamp-thumb");
        t.tooltip = tip;
        if (tex != null) t.style.backgroundImage = new StyleBackground(tex);
        else
        {
            var label = new Label("None");
            label.AddToClassList("stamp-none-label");
            label.pickingMode = PickingMode.Ignore;
            t.style.justifyContent = Justify.Center;
            t.style.alignItems = Align.Center;
            t.Add(label);
        }
        t.RegisterCallback<ClickEvent>(evt =>
        {
            ApplyTextureSelection(index);
            if (evt.clickCount >= 2 && texturesWindow != null) texturesWindow.SetOpen(false);
        });
        return t;
    }

    void Highlight(int index)
    {
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (noneThumb != null) Mark(noneThumb, index < 0);
        for (int i = 0; i < thumbs.Count; i++) Mark(thumbs[i], i == index);
    }

    void Mark(VisualElement t, bool active)
    {
        t.EnableInClassList("stamp-thumb-active", active);
        if (theme != null) theme.SetAccentBorder(t, active);
    }
}
