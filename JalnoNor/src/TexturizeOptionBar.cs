/*
 * Builds and drives a compact UI Toolkit bar of Texturize controls: a height-map dropdown with a
 * thumbnail, a projection dropdown, an Apply button and a More... button. EnsureBar creates the
 * elements lazily on a SetVisible(true) call and leaves the bar hidden until SetVisible displays
 * it. While shown, Update polls the tool and settings each frame and touches the UI only when a
 * cached value differs from what was last shown. Dropdown changes go back through the tool's
 * methods, or through Changed, which notifies the tool or else saves the settings. TexturizeIcon
 * is a separate static helper that loads or draws the tool's icon.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

// Texturize's quick-settings bar: sits in the viewport's "central-tool-settings" row while the
// Texturize tool is on, and holds everything that changes often, so you don't have to scroll
// the sidebar between clicks.

public class TexturizeOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public TexturizeTool tool;
    /// <summary>
    /// EnsureBar builds nothing while settings or uiDocument is unassigned.
    /// </summary>
    public TexturizeSettings settings;
    public TexturizeOptionsPanel optionsPanel;

    private VisualElement barRoot;
    private VisualElement panel;
    private DarkDropdown heightDrop;
    private DarkDropdown projDrop;
    private VisualElement thumb;
    private Texture2D thumbTex;
    private Button applyBtn;
    private Button moreBtn;
    /// <summary>
    /// True only while the bar exists and is displayed; Update does nothing otherwise.
    /// </summary>
    private bool shown;
    private bool lastCanApply = true;
    private bool lastOpen;
    /// <summary>
    /// Starts at -1 so it differs from any real revision until RefreshMap first records one.
    /// </summary>
    private int shownRevision = -1;
    private int shownBlur = -1;
    /// <summary>
    /// Starts null, and RefreshMap always computes a non-null name ("" or a file name), so the
    /// first refresh always builds the height rows.
    /// </summary>
    private string shownImageName;

    private static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);
    /// <summary>
    /// Procedurally drawn icon, cached so it is drawn at most once per run.
    /// </summary>
    private static Texture2D iconFallback;

    public void SetVisible(bool on)
    {
        // If EnsureBar could not build the bar, shown stays false, and a later call retries the
        // build.
        if (on) EnsureBar();
        shown = on && barRoot != null;
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on) SyncFromTool();
        else
        {
            // Hiding closes any open dropdown popup so it does not stay on screen without its bar.
            if (heightDrop != null) heightDrop.ClosePopup();
            if (projDrop != null) projDrop.ClosePopup();
        }
    }

    private void Update()
    {
        if (!shown) return;
        // Flags that change without touching Settings: Apply availability tracks the model
        // (re-target mid-preview), and the options icon tracks the docked panel.
        bool canApply = tool != null && tool.CanApply();
        if (canApply != lastCanApply)
        {
            lastCanApply = canApply;
            if (applyBtn != null) applyBtn.SetEnabled(canApply);
        }
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        // The More button is reset to its unaccented style whenever the docked panel opens or
        // closes.
        if (open != lastOpen)
        {
            lastOpen = open;
            SyncToggle(moreBtn, false);
        }
        if (tool != null && settings != null)
        {
            // A new map revision or blur radius changes the thumbnail, so the map is refreshed.
            if (tool.mapRevision != shownRevision || settings.blurPx != shownBlur) RefreshMap();
        }
    }

    /// <summary>
    /// Pushes the current settings into every control; also used after Apply to catch changes the
    /// tool made.
    /// </summary>
    public void SyncFromTool()
    {
        if (settings == null) return;
        RefreshMap();
        if (projDrop != null && projDrop.GetIndex() != settings.projection) projDrop.SetIndex(settings.projection);
        lastCanApply = tool != null && tool.CanApply();
        if (applyBtn != null) applyBtn.SetEnabled(lastCanApply);
        SyncToggle(moreBtn, false);
    }

    private void RefreshMap()
    {
        if (settings == null || tool == null) return;
        // Recorded first so Update stops calling RefreshMap until the revision or blur changes
        // again.
        shownRevision = tool.mapRevision;
        shownBlur = settings.blurPx;
        // No path gives "", which makes the third row read "(no image yet)".
        string img = string.IsNullOrEmpty(settings.imagePath) ? "" : Path.GetFileName(settings.imagePath);
        if (heightDrop != null && img != shownImageName)
        {
            // Rebuild the rows only when the image name (and its tooltip) changed.
            shownImageName = img;
            List<string> names = new List<string>();
            List<string> tips = new List<string>();
            names.Add("Painted Height");
            tips.Add("The part's own painted Height channel becomes the geometry: what you painted / baked into Height (and what Displace shows) is cut into the mesh. Mid gray stays on the surface, lighter rises, darker sinks (Depth = the full range). Follows the UVs; Repeats / Rotation do not apply.");
            names.Add("Choose Image...");
            tips.Add("Pick a grayscale image from disk: light = raised, dark = sunk. Seamless (tiling) images look best. PNG, JPG, TGA, TIFF, PSD, EXR, HDR, BMP.");
            names.Add(img.Length > 0 ? img : "(no image yet)");
            tips.Add(img.Length > 0 ? "Your image: " + settings.imagePath : "Choose Image... first.");
            for (int i = 0; i < TexturizePatterns.Count; i++)
            {
                names.Add(TexturizePatterns.Names[i]);
                tips.Add(TexturizePatterns.Tips[i]);
            }
            heightDrop.SetChoices(names);
            heightDrop.SetRowTooltips(tips);
        }
        if (heightDrop != null)
        {
            // -2 = Painted Height, -1 = the stored image, 0.. = pattern index.
            int idx = settings.mapChoice == -2 ? 0 : (settings.mapChoice < 0 ? 2 : 3 + settings.mapChoice);
            if (heightDrop.GetIndex() != idx) heightDrop.SetIndex(idx);
        }
        if (thumb != null)
        {
            var m = tool.CurrentMap();
            // The bar owns thumbTex: the previous texture is destroyed before a new 56-pixel
            // thumbnail replaces it, and OnDestroy frees the last one.
            if (thumbTex != null) { Destroy(thumbTex); thumbTex = null; }
            thumbTex = m != null ? m.MakeThumbnail(56) : null;
            thumb.style.backgroundImage = thumbTex != null ? new StyleBackground(thumbTex) : new StyleBackground(StyleKeyword.None);
            // Without a map the tooltip still tells Painted Height mode apart from having no map
            // at all.
            thumb.tooltip = m != null ? "The height map the next click lays on: " + m.name + " (" + m.width + " x " + m.height + "). Light = raised, dark = sunk."
                : (settings.mapChoice == -2 ? "The next click cuts the part's own painted Height channel into the mesh." : "No height map yet - pick one in Height.");
        }
    }

    /// <summary>
    /// The tool is told when present; settings are saved directly only when there is no tool.
    /// </summary>
    private void Changed()
    {
        if (tool != null) tool.SettingsChanged();
        else if (settings != null) settings.Save();
    }

    /// <summary>
    /// Runs its body once; later calls return at once because barRoot is already set.
    /// </summary>
    private void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null || settings == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;
        // Falls back through wider containers, down to the document root, if the settings row is
        // missing.
        VisualElement row = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "texturize-options";
        // Ignore applies only to this wrapper, so empty space around the panel does not block
        // clicks on the viewport while the controls inside stay clickable.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;
        panel = SculptBarPanel.Build();

        Label title = new Label("Texturize");
        title.pickingMode = PickingMode.Ignore;
        title.style.color = BarText;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.unityTextAlign = TextAnchor.MiddleLeft;
        title.style.marginLeft = 2f;
        title.style.marginRight = 8f;
        panel.Add(title);

        heightDrop = new DarkDropdown();
        heightDrop.name = "texturize-height-dropdown";
        heightDrop.theme = theme;
        heightDrop.valuePrefix = "Height: ";
        heightDrop.style.width = 170f;
        heightDrop.style.flexShrink = 0f;
        heightDrop.tooltip = "Height: the grayscale map that becomes bumps. Light = raised, dark = sunk. Painted Height = the part's own Height channel; Choose Image... picks your own; the rest are built in.";
        // Inverse of the mapping in RefreshMap: row 0 painted height, row 1 choose a file, row 2
        // the stored image, rows from 3 pattern idx - 3.
        heightDrop.onIndexChanged += idx =>
        {
            if (tool == null) return;
            if (idx == 0) tool.UsePaintedHeight();
            else if (idx == 1) tool.ChooseImage();
            else if (idx == 2) tool.UseImage();
            else tool.UsePattern(idx - 3);
            // Clearing the cached name forces the rows to rebuild, because choosing an image can
            // change the file name shown in row 2.
            shownImageName = null;
            RefreshMap();
        };
        panel.Add(heightDrop);

        thumb = new VisualElement();
        thumb.style.width = 28f;
        thumb.style.height = 28f;
        thumb.style.marginLeft = 6f;
        thumb.style.flexShrink = 0f;
        thumb.style.borderTopLeftRadius = 4f;
        thumb.style.borderTopRightRadius = 4f;
        thumb.style.borderBottomLeftRadius = 4f;
        thumb.style.borderBottomRightRadius = 4f;
        Color edge = new Color(1f, 1f, 1f, 0.25f);
        thumb.style.borderTopWidth = 1f;
        thumb.style.borderBottomWidth = 1f;
        thumb.style.borderLeftWidth = 1f;
        thumb.style.borderRightWidth = 1f;
        thumb.style.borderTopColor = edge;
        thumb.style.borderBottomColor = edge;
        thumb.style.borderLeftColor = edge;
        thumb.style.borderRightColor = edge;
        thumb.style.backgroundColor = new Color(0f, 0f, 0f, 0.4f);
        panel.Add(thumb);

        panel.Add(MakeDivider());

        projDrop = new DarkDropdown();
        projDrop.name = "texturize-projection-dropdown";
        projDrop.theme = theme;
        projDrop.valuePrefix = "Projection: ";
        projDrop.SetChoices(new List<string>(TexturizeSettings.ProjectionNames));
        projDrop.SetRowTooltips(new List<string>(TexturizeSettings.ProjectionTips));
        projDrop.SetIndex(settings.projection);
        projDrop.style.width = 190f;
        projDrop.style.flexShrink = 0f;
        projDrop.tooltip = "Projection: how the height map is laid onto the model. Triplanar works on anything; UV follows the paint.";
        projDrop.onIndexChanged += idx =>
        {
            // Keeps the stored projection inside 0..7 whatever index arrives.
            settings.projection = Mathf.Clamp(idx, 0, 7);
            Changed();
        };
        panel.Add(projDrop);

        panel.Add(MakeDivider());

        applyBtn = MakeButton("Apply", "Apply: lays the height map on the part you last clicked with the current settings, replacing the texture it had (same as clicking it again). Nothing clicked yet and the model has one part: that part. Ctrl+Z undoes it.");
        applyBtn.AddToClassList("btn-green");
        // Resyncs after applying, since applying can change Apply availability and the map.
        applyBtn.clicked += () => { if (tool != null) tool.ApplyNow(); SyncFromTool(); };
        panel.Add(applyBtn);

        moreBtn = MakeButton("More...", "Every Texturize setting in the right sidebar: repeats, depth, detail, symmetric, blur, invert, rotation, offset, keep flat tops / bottoms (for printing), blend, Max Triangles.");
        moreBtn.clicked += () => { if (optionsPanel != null) optionsPanel.Toggle(); };
        panel.Add(moreBtn);

        barRoot.Add(panel);
        row.Add(barRoot);
        // Built hidden; SetVisible decides when the bar appears.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// On adds the accent classes and, if a theme exists, inline accent colors; off removes both
    /// and resets the inline colors to Null so stylesheet values apply again.
    /// </summary>
    private void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // The theme may still be missing if SyncToggle runs before EnsureBar found it.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            if (theme != null)
            {
                b.style.backgroundColor = theme.GetAccentFill();
                b.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            b.RemoveFromClassList("accent-fill");
            b.RemoveFromClassList("accent-fg");
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    /// <summary>
    /// Shared toolbar styling; the 6-pixel right margin spaces adjacent buttons.
    /// </summary>
    private static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        IStyle s = b.style;
        s.height = 28f;
        s.marginLeft = 0f;
        s.marginRight = 6f;
        s.marginTop = 0f;
        s.marginBottom = 0f;
        return b;
    }

    /// <summary>
    /// A 1-pixel translucent vertical line separating groups; it ignores picking so it never takes
    /// clicks.
    /// </summary>
    private static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                width = 1f,
                height = 22f,
                marginLeft = 8f,
                marginRight = 8f,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f)
            }
        };
    }

    /// <summary>
    /// Closes popups, frees the thumbnail texture and detaches the bar from the document tree.
    /// </summary>
    private void OnDestroy()
    {
        if (heightDrop != null) heightDrop.ClosePopup();
        if (projDrop != null) projDrop.ClosePopup();
        if (thumbTex != null) Destroy(thumbTex);
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    /// <summary>
    /// Prefers an icon from Resources; otherwise draws a 64x64 fallback once and returns the cached
    /// copy afterwards.
    /// </summary>
    public static Texture2D TexturizeIcon()
    {
        Texture2D loaded = Resources.Load<Texture2D>("Icons/texturize");
        if (loaded != null) return loaded;
        if (iconFallback != null) return iconFallback;
        Color32[] px = new Color32[64 * 64];
        // Frame (the displacement block) + a little raised bit + a downward arrow = sunk toward it.
        SculptIconPainter.Line(px, 8f, 14f, 56f, 14f, 1.4f);
        SculptIconPainter.Line(px, 8f, 14f, 8f, 32f, 1.4f);
        SculptIconPainter.Line(px, 56f, 14f, 56f, 32f, 1.4f);
        float x = 8f;
        float px0 = 8f, py0 = 32f;
        // Draws the wavy surface in 1-unit segments from the previous point: y = 32 + 5·|sin((x -
        // 8)/48 · 4π)|, giving four humps between 32 and 37; at x = 14 the angle is π/2, so y =
        // 37.
        while (x < 56f)
        {
            x += 1f;
            float y = 32f + 5f * Mathf.Abs(Mathf.Sin((x - 8f) / 48f * Mathf.PI * 4f));
            SculptIconPainter.Line(px, px0, py0, x, y, 1.2f);
            px0 = x;
            py0 = y;
        }
        // A vertical shaft from y 42 to 58 and two diagonal strokes meeting at its tip form the
        // downward arrow.
        SculptIconPainter.Line(px, 32f, 42f, 32f, 58f, 1.1f);
        SculptIconPainter.Line(px, 27f, 53f, 32f, 58f, 1.1f);
        SculptIconPainter.Line(px, 37f, 53f, 32f, 58f, 1.1f);
        // Finish turns the painted pixel buffer into the cached texture.
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
