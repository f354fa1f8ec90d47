/*
 * Builds and runs a floating option bar for a sand-painting tool in UI Toolkit, and also provides
 * that tool's icon. The bar is built the first time SetVisible(true) is called and placed in the
 * tool-settings row. Its mode segment, Size, Angle and Soft chips, color cell and buttons write
 * straight into the tool, the decal settings and the paint engine. Update runs only while the bar
 * is shown: it ticks the chip bar and watches whether the options panel has opened or closed.
 * SandstormIcon loads a PNG when one exists, else draws one in code and caches it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class SandstormOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public SandstormTool tool;
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    public SandstormOptionsPanel optionsPanel;
    public ColorSwatchController colorSwatch;     // optional; found on first click
    /// <summary>
    /// Slider range for the Size chip, in world units. It is passed to BuildChip only when the bar
    /// is built, so later changes do not reach an existing bar.
    /// </summary>
    public float sizeMin = 0.001f, sizeMax = 1f;

    VisualElement barRoot;
    PopupChipBar chipBar;
    SegmentedControl modeSeg;
    Button moreBtn;
    Button colorCell;
    /// <summary>
    /// Set once the paint-engine color events are subscribed. It stops a second subscription and
    /// tells OnDestroy whether to unsubscribe.
    /// </summary>
    bool colorHooked;

    /// <summary>
    /// visible gates Update. lastOpen holds the options panel's open state as last seen, so Update
    /// acts only when that state changes.
    /// </summary>
    bool visible, lastOpen;

    const string ValDust = "dust", ValSpatter = "spatter", ValPile = "pile";

    /// <summary>
    /// Maps the tool's int mode to a segment value: 2 gives pile, 1 gives spatter, and any other
    /// int, including 0 or a negative, gives dust. ModeOf is the reverse, and any unknown string
    /// maps to 0.
    /// </summary>
    static string ModeValue(int m) { return m == 2 ? ValPile : (m == 1 ? ValSpatter : ValDust); }
    static int ModeOf(string v) { return v == ValPile ? 2 : (v == ValSpatter ? 1 : 0); }

    /// ------------ public API ------------
    public void SetVisible(bool on)
    {
        // EnsureBar runs before the display change because EnsureBar leaves a new bar hidden. The
        // line below then reveals it on the first show.
        visible = on;
        // If there is no UIDocument or root yet, EnsureBar returns and barRoot stays null. Every
        // step below checks for that, and the next show tries the build again.
        if (on) EnsureBar();
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // Hiding closes the chip popup and the sidebar panel so neither stays open without its
            // bar.
            if (chipBar != null) chipBar.ClosePopup();
            if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close();
        }
        else
        {
            // On show, the bar re-reads state that may have changed while it was hidden: the tool
            // mode, the panel contents and the chip readouts.
            SyncFromTool();
            if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        }
    }

    public void SyncFromTool()
    {
        if (tool == null) return;
        if (modeSeg != null) modeSeg.SetValue(ModeValue(tool.mode));
        if (optionsPanel != null) optionsPanel.Refresh();
    }

    void Update()
    {
        if (!visible) return;
        if (chipBar != null && barRoot != null) chipBar.Tick(barRoot);
        // Mirror the panel's open state into the More button's active style - covers a panel
        // that was closed by its own X button or by switching tools.
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        // Acting only on a change means Refresh runs once per opening, not every frame.
        if (open != lastOpen) { lastOpen = open; SyncToggle(moreBtn, false); if (open) optionsPanel.Refresh(); }
    }

    /// ------------ build ------------
    void EnsureBar()
    {
        // Guard that keeps the build to a single run; later calls return at once.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        // Seat into the same row as Active Tool + Depth Settings (the native bottom sheet).
        var host = root.Q("central-tool-settings");
        // Fallback chain when the tool-settings row is missing: the viewport overlay, then the app
        // element, then the document root.
        if (host == null) host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "sandstorm-options";
        // Ignore applies only to this row element, so its empty space does not catch clicks meant
        // for the viewport, while the panel and controls inside still take input.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var panel = MakePanel(0.92f);
        panel.style.height = 48f;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 120f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // -- Mode (exclusive): Dust = the painted paint, Spatter = grit, Pile = sand ----
        modeSeg = new SegmentedControl(theme);
        modeSeg.autoWidth = true;
        // The segment reports its string value, which ModeOf turns back into the tool's int mode.
        // Unknown strings become Dust.
        modeSeg.onChange = v => { if (tool != null) tool.SetMode(ModeOf(v)); };
        var modeOpts = new List<SegmentedControl.Option>();
        modeOpts.Add(new SegmentedControl.Option { value = ValDust, label = "Dust",
            tooltip = "DUST: brush the CURRENT COLOR onto the tops only. Wherever the surface faces up (within Angle, fading over Soft) it takes paint; walls and undersides under the same brush stay clean. Paints the active layer, one undo step per stroke." });
        modeOpts.Add(new SegmentedControl.Option { value = ValSpatter, label = "Spatter",
            tooltip = "SPATTER: a light speckle of the CURRENT COLOR on the SIDES - where the surface stands across the storm (within Angle of vertical). Color only, no geometry. Every stroke throws new grit, so go over a wall again for more. Density and Grit are in More..." });
        modeOpts.Add(new SegmentedControl.Option { value = ValPile, label = "Pile",
            tooltip = "PILE: brush real sand onto the model. It piles AGAINST things: in a corner it fills fast and deep, in a curve from the wall out to Reach; on open flats it only dusts. Has its own sand material (Tint, Rough, Ripple) and goes out with the model when you export. SHIFT+DRAG smooths the sand (the brush rides the sand's top)." });
        // The segment opens on the tool's current mode, or on Dust when there is no tool.
        panel.Add(modeSeg.Build(modeOpts, tool != null ? ModeValue(tool.mode) : ValDust));
        panel.Add(MakeDivider());

        // -- Size (same slider + typable numeric pill as the dock) ----------------------
        panel.Add(chipBar.BuildChip("Size", sizeMin, sizeMax,
            () => decalSettings != null ? decalSettings.radius : 0.25f,
            v => ApplySize(v),
            v => v.ToString("0.000"),
            "Size: the brush radius in world units - the same Size the other brushes use."));

        // -- Color: the 28px round cell (the toolbar color button's exact idiom). Dust and
        //    Spatter paint with the current paint color; click opens the swatch picker. ----
        colorCell = new Button();
        colorCell.text = "";
        colorCell.tooltip = "The color Dust and Spatter paint with - the current paint color. Click to pick another.";
        colorCell.AddToClassList("tbtn");
        colorCell.AddToClassList("tbtn-edged");
        var cs = colorCell.style;
        cs.width = 28f; cs.height = 28f; cs.minWidth = 28f;
        cs.marginLeft = 8f; cs.marginRight = 0f; cs.marginTop = 0f; cs.marginBottom = 0f;
        // A radius of 14 on a 28px square makes the cell a circle.
        cs.borderTopLeftRadius = 14f; cs.borderTopRightRadius = 14f;
        cs.borderBottomLeftRadius = 14f; cs.borderBottomRightRadius = 14f;
        colorCell.clicked += () =>
        {
            // The swatch controller is looked up only if it is still null when clicked, and
            // included inactive objects are searched. If none is found, the click does nothing.
            if (colorSwatch == null) colorSwatch = FindObjectOfType<ColorSwatchController>(true);
            if (colorSwatch != null) colorSwatch.Open();
        };
        panel.Add(colorCell);
        // HookColor runs before ShowColor, so later brush-color events update the cell. The cell
        // starts at the engine's color, or white when there is no engine.
        HookColor();
        ShowColor(paintEngine != null ? paintEngine.brushColor : Color.white);

        // -- Angle: how far from straight up (Dust, Pile) or from vertical (Spatter) the
        //    surface can tilt and still take it. -----------------------------------------
        VisualElement angleChip = chipBar.BuildChip("Angle", 0f, 90f,
            () => tool != null ? tool.angle : 35f,
            v => { if (tool != null) { tool.angle = v; tool.SaveOptions(); } },
            v => Mathf.RoundToInt(v) + " deg",
            "Dust and Pile: how far from straight up a surface can tilt and still take sand fully. Spatter: how far from vertical a side can lean and still take grit. 0 = only the dead flat (or dead vertical); 90 = everything.");
        // Snapping to 1 degree matches the whole-degree readout.
        chipBar.SetChipSnapStep(angleChip, 1f);
        angleChip.style.marginLeft = 8f;
        panel.Add(angleChip);

        // -- Soft: how many degrees past Angle take the sand to fade out (0 = hard line) --
        VisualElement softChip = chipBar.BuildChip("Soft", 0f, 60f,
            () => tool != null ? tool.softness : 25f,
            v => { if (tool != null) { tool.softness = v; tool.SaveOptions(); } },
            v => Mathf.RoundToInt(v) + " deg",
            "How many degrees past Angle the sand takes to fade out. 0 = a hard line; higher = a soft fade round the shoulder.");
        chipBar.SetChipSnapStep(softChip, 1f);
        softChip.style.marginLeft = 8f;
        panel.Add(softChip);
        panel.Add(MakeDivider());

        // -- Sand All + More (right of the divider) -------------------------------------
        var sandAll = MakeButton("Sand All", "Dust: every top on every visible part in the current color, on the active layer. Spatter: every side speckled. Pile: a full storm over the whole model - a drift in every corner at the Depth setting, a dusting on the open flats. One undo step.");
        sandAll.clicked += () => { if (tool != null) tool.SandAll(); };
        panel.Add(sandAll);
        moreBtn = MakeButton("More...", "Everything else, in the right sidebar: Pile brush Add / Remove, Depth, Reach, Flat, Flow, Detail, the spatter (Density, Grit), the sand look (Tint, Rough, Ripple), Show / Hide and Clear.");
        moreBtn.clicked += () => { if (optionsPanel != null) optionsPanel.Toggle(); };
        panel.Add(moreBtn);

        // The chip popup is set up before the bar is attached to its host.
        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        // Hidden until SetVisible(true) sets display to Flex.
        barRoot.style.display = DisplayStyle.None;
    }

    void HookColor()
    {
        // HookColor is called only from EnsureBar. If paintEngine is null when the bar is built,
        // the cell never follows color changes.
        if (colorHooked || paintEngine == null) return;
        paintEngine.OnBrushColorSet += ShowColor;
        paintEngine.OnBrushColorChanged += ShowColor;
        colorHooked = true;
    }

    void ShowColor(Color c)
    {
        if (colorCell == null) return;
        // Alpha is forced to 1, so a see-through brush color still shows as a solid swatch.
        colorCell.style.backgroundColor = new Color(c.r, c.g, c.b, 1f);
    }

    void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // The theme is found here too, since SyncToggle can run from Update or RefreshTheme.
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
            // StyleKeyword.Null removes the inline value, so the button falls back to its class
            // styling.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    void ApplySize(float v)
    {
        // One size value goes to three places: the decal radius the chip reads back, the paint
        // engine's brush, and saved preferences. This keeps Size shared with the other brushes.
        if (decalSettings != null) decalSettings.radius = v;
        if (paintEngine != null) paintEngine.SetBrushSize(v);
        UserPreferences.SaveBrushRadius(v);
    }

    /// ------------ small UI helpers ------------
    static VisualElement MakePanel(float alpha)
    {
        var p = new VisualElement();
        var s = p.style;
        s.flexDirection = FlexDirection.Row;
        s.alignItems = Align.Center;
        s.paddingLeft = 8f; s.paddingRight = 8f;
        s.paddingTop = 5f; s.paddingBottom = 5f;
        // The alpha argument sets only the background's opacity; the bar passes 0.92.
        s.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        s.borderTopLeftRadius = 10f; s.borderTopRightRadius = 10f;
        s.borderBottomLeftRadius = 10f; s.borderBottomRightRadius = 10f;
        var edge = new Color(1f, 1f, 1f, 0.14f);
        s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1f;
        s.borderTopColor = edge; s.borderBottomColor = edge;
        s.borderLeftColor = edge; s.borderRightColor = edge;
        return p;
    }

    static Button MakeButton(string label, string tooltip)
    {
        var b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        var s = b.style;
        s.height = 28f;
        // The 6px right margin spaces buttons that sit side by side.
        s.marginLeft = 0f; s.marginRight = 6f; s.marginTop = 0f; s.marginBottom = 0f;
        return b;
    }

    static VisualElement MakeDivider()
    {
        var d = new VisualElement();
        d.pickingMode = PickingMode.Ignore;
        var s = d.style;
        s.width = 1f; s.height = 22f;
        s.marginLeft = 8f; s.marginRight = 8f;
        s.backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        return d;
    }

    /// <summary>Theme flip: every chip readout and the More button pick up the new colors.</summary>
    public void RefreshTheme()
    {
        // The chip readouts are restyled and re-read, and the More button's inline accent colors
        // are cleared so it picks up the new theme.
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        SyncToggle(moreBtn, false);
    }

    /// <summary>The sandstorm tool icon - Resources/Icons/sandstorm when there is one, else a
    /// programmatic white 64px icon: two strokes, a curved fill and a scatter of sand grains.</summary>
    static Texture2D iconCache;
    public static Texture2D SandstormIcon()
    {
        // Resources.Load runs on every call, before the cache is checked, so a PNG always wins.
        // Only the drawn icon is cached.
        Texture2D png = Resources.Load<Texture2D>("Icons/sandstorm");
        if (png != null) return png;
        if (iconCache != null) return iconCache;

        const int N = 64;
        // 64x64 RGBA with no mipmaps. Pixels left unset stay transparent black, since a new
        // Color32 array is all zeros.
        iconCache = new Texture2D(N, N, TextureFormat.RGBA32, false);
        var px = new Color32[N * N];
        var white = new Color32(255, 255, 255, 255);

        // round dot: full alpha within the radius, hard edge
        System.Action<float, float, float> dot = (x, y, r) =>
        {
            // The bounding box is rounded outward so the whole disc is covered. The check below
            // drops pixels outside the texture.
            int x0 = Mathf.FloorToInt(x - r), x1 = Mathf.CeilToInt(x + r);
            int y0 = Mathf.FloorToInt(y - r), y1 = Mathf.CeilToInt(y + r);
            for (int j = y0; j <= y1; j++)
                for (int i = x0; i <= x1; i++)
                {
                    if (i < 0 || j < 0 || i >= N || j >= N) continue;
                    float dx = i - x, dy = j - y;
                    // The array is indexed row by row with j as the row. Unity's SetPixels32
                    // starts at the bottom row, so a larger y draws higher in the icon.
                    if (dx * dx + dy * dy <= r * r) px[j * N + i] = white;
                }
        };
        // thick line: stamp dots along the segment
        System.Action<float, float, float, float> seg = (ax, ay, bx, by) =>
        {
            float len = Mathf.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // About two dots per unit of length, so radius-2.2 dots overlap into a solid line. For
            // example, seg(50,10,50,54) has length 44, giving 88 steps and 89 dots.
            int steps = Mathf.Max(1, Mathf.CeilToInt(len * 2f));
            for (int s = 0; s <= steps; s++)
            {
                float t = s / (float)steps;
                dot(Mathf.Lerp(ax, bx, t), Mathf.Lerp(ay, by, t), 2.2f);
            }
        };

        // A vertical stroke at x=50 from y=10 to y=54, then a horizontal stroke at y=12 from x=8
        // to x=50.
        seg(50f, 10f, 50f, 54f);
        seg(8f, 12f, 50f, 12f);
        for (int x = 14; x <= 49; x++)
        {
            // s runs from 0 at x=14 to 1 at x=49, and each column fills up to 12+30s². For
            // example, x=14 fills to y=12, x=31 (s≈0.486) fills to y=19, and x=49 fills to y=42.
            float s = (x - 14f) / 35f;
            float top = 12f + 30f * s * s;
            for (int y = 12; y <= top; y++) px[y * N + x] = white;
        }

        // sand grains
        dot(40f, 50f, 1.6f); dot(34f, 54f, 1.4f); dot(44f, 57f, 1.3f);
        dot(28f, 48f, 1.2f); dot(36f, 44f, 1.1f); dot(24f, 55f, 1.2f);

        iconCache.SetPixels32(px);
        // Apply uploads the pixel array to the GPU; until then the texture shows none of the
        // pixels set above.
        iconCache.Apply();
        return iconCache;
    }

    void OnDestroy()
    {
        // The handlers are removed only if they were added, so no events reach this destroyed
        // component.
        if (colorHooked && paintEngine != null)
        {
            paintEngine.OnBrushColorSet -= ShowColor;
            paintEngine.OnBrushColorChanged -= ShowColor;
        }
        // The bar is taken out of the shared UI tree, because it lives in the document's tree and
        // not under this object.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
