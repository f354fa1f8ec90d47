/*
 * Builds and drives a floating bar inside the app's UI document: three value chips (spray size,
 * flow, drop size), a "More..." toggle for the side options panel, and a clear-all button.
 * SetVisible builds the bar on its first show, then shows or hides it; hiding also closes any open
 * chip popup and the side panel. The chip getters read the tool's settings, and the setters write
 * back through tool.Apply. While the bar is shown, Update ticks the chips every frame and keeps
 * the More button's accent styling matched to whether the panel is open. It also supplies a static
 * tool icon, loaded from Resources or else drawn once and cached.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Droplets' floating options bar. Sits in the central settings panel while Droplets is open: a pill of
/// value chips (each with its own drag-popup) and a "More..." button that opens the full
/// DropletOptionsPanel in the right sidebar. Values live on the tool; this just edits them.
/// </summary>
public class DropletOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public DropletTool tool;
    /// <summary>
    /// Optional: every use checks it for null, so the bar works without a side panel.
    /// </summary>
    public DropletOptionsPanel optionsPanel;

    /// <summary>
    /// Stays null until EnsureBar succeeds, and SyncFromTool, Update and EnsureBar all use that
    /// null as the "not built yet" signal.
    /// </summary>
    VisualElement barRoot;
    VisualElement panel;
    PopupChipBar chipBar;
    Button moreBtn;

    /// <summary>Shown while Droplets is the active tool; hidden otherwise.</summary>
    public void SetVisible(bool on)
    {
        // EnsureBar can still leave barRoot null when the document has no root element, which is
        // why the next line checks it again.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // Hiding closes the chip popup and the side panel, so neither stays open without its
            // bar.
            if (chipBar != null) chipBar.ClosePopup();
            if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close();
        }
        else
        {
            // Values are read again on every show, so the chips match the current settings rather
            // than the ones from the last show.
            SyncFromTool();
            if (chipBar != null) chipBar.RefreshTheme();
        }
    }

    /// <summary>Re-read tool state into the chips and the More button.</summary>
    public void SyncFromTool()
    {
        if (barRoot == null || tool == null) return;
        if (chipBar != null) chipBar.RefreshValues();
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        SyncToggle(moreBtn, open);
        // The panel's contents are refreshed only when it is open.
        if (open) optionsPanel.Refresh();
    }

    /// <summary>Keep the chips' text in step with the tool.</summary>
    void Update()
    {
        // No per-frame work while the bar is hidden or not built.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex) return;
        if (chipBar != null) chipBar.Tick(barRoot);

        bool panelOpen = optionsPanel != null && optionsPanel.IsOpen();
        // The accent-fill class records the button's current state, so SyncToggle runs only when
        // that state disagrees with the panel, e.g. when the panel's open state changed without a
        // click on this button.
        if (moreBtn != null && moreBtn.ClassListContains("accent-fill") != panelOpen)
            SyncToggle(moreBtn, panelOpen);
    }

    void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // The lookup includes inactive objects and runs only until a theme is found.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // When on, theme colors are set inline on top of the classes; when off, the inline values
        // are reset to StyleKeyword.Null so the stylesheet's colors apply again.
        if (on) { b.AddToClassList("accent-fill"); b.AddToClassList("accent-fg"); if (theme != null) { b.style.backgroundColor = theme.GetAccentFill(); b.style.color = theme.GetAccentVivid(); } }
        else { b.RemoveFromClassList("accent-fill"); b.RemoveFromClassList("accent-fg"); b.style.backgroundColor = StyleKeyword.Null; b.style.color = StyleKeyword.Null; }
    }

    /// <summary>
    /// Null when no tool is assigned, and each chip getter then shows its own default (8, 300 or
    /// 0.3).
    /// </summary>
    DropletSettings S() { return tool != null ? tool.settings : null; }

    // ---- building ----

    void EnsureBar()
    {
        // Builds only once; later calls return here.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;
        // The bar goes into the first of these named elements that exists, else into the root
        // itself.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement { name = "droplets-options" };
        // The row that wraps the panel ignores pointer picking, so only the panel and its children
        // catch input.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        StylePanel(panel.style, 0.92f);
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 112f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // Size: the radius as a percentage of the model's size, 0.5% snap.
        VisualElement sizeChip = chipBar.BuildChip("Size:", 0.5f, 40f,
            () => S() != null ? S().radius * 100f : 8f,
            (v) => { if (tool != null) tool.Apply(delegate (DropletSettings s) { s.radius = v / 100f; }); },
            (v) => v.ToString("0.0") + "%",
            "Radius of the spray sphere, as a percentage of the model's size. Drops land all through it.");
        // The chip works in percent while the tool stores a fraction: a chip value of 8 writes
        // radius 0.08 and shows as "8.0%", so the 0.5 to 40 range means a radius from 0.005 to
        // 0.4.
        chipBar.SetChipSnapStep(sizeChip, 0.5f);
        sizeChip.style.marginRight = 6;
        panel.Add(sizeChip);

        // Flow: drops per second while the button is held.
        VisualElement flowChip = chipBar.BuildChip("Flow:", 10f, 3000f,
            () => S() != null ? S().flow : 300f,
            (v) => { if (tool != null) tool.Apply(delegate (DropletSettings s) { s.flow = v; }); },
            (v) => Mathf.RoundToInt(v) + "/s",
            "Drops a second while the button is held. Low for a light flurry, high for a downpour.");
        // Flow is stored without scaling; the label rounds it, so 300.4 shows as "300/s".
        chipBar.SetChipSnapStep(flowChip, 10f);
        flowChip.style.marginRight = 6;
        panel.Add(flowChip);

        // Drop size: as a % of the model's size.
        VisualElement dropChip = chipBar.BuildChip("Drop:", 0.02f, 1.5f,
            () => S() != null ? S().dropSize * 100f : 0.3f,
            (v) => { if (tool != null) tool.Apply(delegate (DropletSettings s) { s.dropSize = v / 100f; }); },
            (v) => v.ToString("0.00") + "%",
            "How big one drop is, as a percentage of the model's size. Small enough to read as a speck, big enough to see.");
        // Same percent-to-fraction scaling as Size: the default 0.3 means dropSize 0.003 and shows
        // as "0.30%", and the 0.01 step matches the two-decimal label.
        chipBar.SetChipSnapStep(dropChip, 0.01f);
        dropChip.style.marginRight = 8;
        panel.Add(dropChip);

        chipBar.EnsurePopup();
        panel.Add(MakeDivider());

        // More... -> the full options panel (right sidebar).
        moreBtn = MakeButton("More...", "Presets (Snow, Rain, Molten, Dust), drop shape and color, streaks, Glow, Surface / Air placement, Fill Inside and Show / Hide - in the right sidebar");
        // The second call restyles the button and refreshes the panel straight after the toggle,
        // without waiting for Update to notice.
        moreBtn.clicked += delegate
        {
            if (optionsPanel != null) optionsPanel.Toggle();
            SyncFromTool();
        };
        panel.Add(moreBtn);

        panel.Add(MakeDivider());
        // Clear every drop from the model
        Button del = MakeIconButton("Icons/trash", "Clear every drop off the model (asks first)");
        del.clicked += delegate { if (tool != null) tool.DeleteAll(); };
        panel.Add(del);
        barRoot.Add(panel);
        host.Add(barRoot);
        // Added hidden; SetVisible sets the real display state right after EnsureBar returns.
        barRoot.style.display = DisplayStyle.None;
    }

    // ---- styling helpers ----

    static void StylePanel(IStyle ps, float alpha)
    {
        ps.paddingLeft = 8; ps.paddingRight = 8; ps.paddingTop = 5; ps.paddingBottom = 5;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        ps.borderTopLeftRadius = ps.borderTopRightRadius = ps.borderBottomLeftRadius = ps.borderBottomRightRadius = 10;
        Color rim = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = ps.borderBottomWidth = ps.borderLeftWidth = ps.borderRightWidth = 1;
        ps.borderTopColor = ps.borderBottomColor = ps.borderLeftColor = ps.borderRightColor = rim;
    }

    /// <summary>
    /// Shared look for text and icon buttons: fixed height 28 and a right margin of 6 that spaces
    /// neighbours.
    /// </summary>
    static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label; b.tooltip = tooltip;
        b.AddToClassList("tbtn"); b.AddToClassList("tbtn-edged");
        b.style.height = 28;
        b.style.marginLeft = 0; b.style.marginRight = 6; b.style.marginTop = 0; b.style.marginBottom = 0;
        return b;
    }

    /// <summary>A small icon button with no text, its image tinted light grey.</summary>
    static Button MakeIconButton(string iconResource, string tooltip)
    {
        // Starts from the text button with no text, then narrows it to a 30-wide square with no
        // padding and centres the image.
        Button b = MakeButton("", tooltip);

        IStyle bs = b.style;
        bs.width = 30; bs.minWidth = 30;
        bs.paddingLeft = 0; bs.paddingRight = 0; bs.paddingTop = 0; bs.paddingBottom = 0;
        bs.flexDirection = FlexDirection.Row;
        bs.alignItems = Align.Center;
        bs.justifyContent = Justify.Center;

        Image img = new Image();
        // The image ignores picking, so clicks land on the button under it.
        img.pickingMode = PickingMode.Ignore;
        // Resources.Load gives null for a missing asset, which leaves the button blank but still
        // clickable.
        img.image = Resources.Load<Texture2D>(iconResource);
        img.scaleMode = ScaleMode.ScaleToFit;
        img.tintColor = new Color(0.86f, 0.88f, 0.92f, 1f);
        img.style.width = 16; img.style.height = 16;
        img.style.flexShrink = 0; img.style.flexGrow = 0;
        b.Add(img);
        return b;
    }

    static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style = { width = 1, height = 22, backgroundColor = new Color(1f, 1f, 1f, 0.16f), marginLeft = 2, marginRight = 8 }
        };
    }

    // ---- the droplets tool icon (falls back to a drawn glyph until a real one exists) ----

    static Texture2D iconFallback;

    /// <summary>The Droplets tool button icon - Resources/Icons/droplets.png when assigned; otherwise a
    /// small glyph drawn on the fly.</summary>
    public static Texture2D DropletsIcon()
    {
        // A real asset is preferred on every call; the drawn glyph is built once and reused
        // through the static field.
        Texture2D asset = Resources.Load<Texture2D>("Icons/droplets");
        if (asset != null) return asset;
        if (iconFallback != null) return iconFallback;
        const int size = 64;
        Color32[] px = new Color32[size * size];
        // A circle outline (center 32,32, radius 26) with four falling streaks and four dots.
        Vector2 first = Vector2.zero;
        int steps = 64;
        // Draws 64 chords; i runs to steps inclusive, so the last point lands back on angle 2π and
        // closes the ring, while i = 0 only seeds the start point.
        for (int i = 0; i <= steps; i++)
        {
            float a = i / (float)steps * Mathf.PI * 2f;
            Vector2 p = new Vector2(32f + Mathf.Cos(a) * 26f, 32f + Mathf.Sin(a) * 26f);
            if (i > 0) Line(px, size, first, p, 1);
            first = p;
        }
        // Glyph y grows downward, so each streak falls 14 pixels while drifting 3 to the left.
        Line(px, size, new Vector2(22f, 14f), new Vector2(19f, 28f), 1);
        Line(px, size, new Vector2(36f, 20f), new Vector2(33f, 34f), 1);
        Line(px, size, new Vector2(28f, 36f), new Vector2(25f, 50f), 1);
        Line(px, size, new Vector2(46f, 32f), new Vector2(43f, 46f), 1);
        Disc(px, size, new Vector2(42f, 16f), 2);
        Disc(px, size, new Vector2(16f, 40f), 2);
        Disc(px, size, new Vector2(38f, 50f), 2);
        Disc(px, size, new Vector2(48f, 22f), 1);
        // Pixels never drawn stay as default Color32, all channels zero, so they come out
        // transparent; Apply pushes the array to the texture.
        iconFallback = new Texture2D(size, size, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }

    static void Disc(Color32[] px, int size, Vector2 c, int r)
    {
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                // Keeps only offsets inside the radius: r = 2 paints 13 pixels and r = 1 paints a
                // 5-pixel plus.
                if (dx * dx + dy * dy > r * r) continue;
                int x = Mathf.RoundToInt(c.x) + dx, y = Mathf.RoundToInt(c.y) + dy;
                // Rows are flipped because Texture2D row 0 is the bottom, while glyph coordinates
                // count y from the top.
                if (x >= 0 && x < size && y >= 0 && y < size) px[(size - 1 - y) * size + x] = new Color32(255, 255, 255, 255);
            }
    }

    static void Line(Color32[] px, int size, Vector2 p0, Vector2 p1, int halfW)
    {
        int cx = Mathf.RoundToInt(p0.x), cy = Mathf.RoundToInt(p0.y);
        int tx = Mathf.RoundToInt(p1.x), ty = Mathf.RoundToInt(p1.y);
        // Steps along the longer axis: (22,14) to (19,28) gives 14 steps, y moves 1 per step, and
        // x moves by -3·s/14 with integer truncation.
        int steps = Mathf.Max(Mathf.Abs(tx - cx), Mathf.Abs(ty - cy));
        for (int s = 0; s <= steps; s++)
        {
            // Max(1, steps) keeps a zero-length line from dividing by zero; it then stamps only
            // its start point.
            int ix = cx + (tx - cx) * s / Mathf.Max(1, steps);
            int iy = cy + (ty - cy) * s / Mathf.Max(1, steps);
            // A halfW of 1 stamps a 3×3 block at each step, so lines are about 3 pixels thick.
            for (int dy = -halfW; dy <= halfW; dy++)
                for (int dx = -halfW; dx <= halfW; dx++)
                {
                    int x = ix + dx, y = iy + dy;
                    if (x >= 0 && x < size && y >= 0 && y < size) px[(size - 1 - y) * size + x] = new Color32(255, 255, 255, 255);
                }
        }
    }

    /// <summary>
    /// Closes any open popup and detaches the bar from its host, so no orphaned UI stays in the
    /// document.
    /// </summary>
    void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
