using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The terrain builder's HOME ROW, above the viewport: a Mode dropdown, a Height popup chip (click opens a panel), the Info toggle, New Terrain, and "More..." (which opens the TerrainBuilderOptionsPanel). It lives in the app's central strip and reads/writes the tool directly.</summary>
public class TerrainBuilderOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public TerrainBuilderTool tool;
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    /// <summary>The slide-in sidebar with the full settings.</summary>
    public TerrainBuilderOptionsPanel optionsPanel;

    // MODES (src/OPTIONS/COMMON/MODES.md): the Mode dropdown lists Raise / Lower / Smooth / Flatten / Trim / Noise / Road - Trim sits
    // right after Flatten, Road is last. MODE INDICES (the terrain tool's `mode` int: 0 raise, 1 lower, 2 smooth, 3 flatten,
    // 4 noise, 5 road, 6 trim) differ from the dropdown list ORDER, so ModeIndex/ModeForRow translate between menu row
    // and mode index.
    private static readonly string[] ModeLabels = { "Raise", "Lower", "Smooth", "Flatten", "Noise", "Road", "Trim" };
    // Menu row -> mode index. Menu order: Raise, Lower, Smooth, Flatten, Trim, Noise, Road -> mode indices {0,1,2,3,6,4,5} (the mode indices
    // DON'T change; only the order these modes are listed in).
    private static readonly int[] MenuOrder = { 0, 1, 2, 3, 6, 4, 5 };
    // Hover text for each dropdown row (MODES.md HOVER TEXT) - layered on the settings-panel mode buttons (ADDON).
    private static readonly string[] ModeTips = {
        "RAISE: drag to build the ground up under the brush - hills, mountains, ridges. Holding still keeps raising. SHIFT+DRAG smooths in any mode.",
        "LOWER: drag to dig the ground down - valleys, river beds, craters. It can go below the level the terrain started at.",
        "SMOOTH: relaxes bumps and sharp edges toward their neighbors. Also SHIFT+DRAG in any mode.",
        "FLATTEN: press on the height you want and drag - everything under the brush is pulled to that height. Plateaus, roads, building pads, terraces.",
        "NOISE: adds natural-looking bumps (or sharp Ridges - More...). The pattern is fixed in place, so going over a spot again grows the same features. Scale and New Pattern are in More...",
        "ROAD: click dots to lay a road. The terrain takes a flat, crowned, raised roadbed with banks or roadside gutters. Where roads cross they meet LEVEL, or one bridges over the other on a concrete overpass (girders, piers, abutments). Road settings show on the row below; scale, grade and clearance are in More...",
        "TRIM: like Flatten, but it only cuts. Press on the height you want and drag - ground ABOVE that height is shaved down to it; lower ground is left alone, never built up. Lop the tops off hills, cut a level shelf into a slope.",
    };
    // Menu order for the hover-text array, parallel to ModeTips / row labels.
    private static List<string> MenuList(string[] byMode)
    {
        List<string> list = new List<string>();
        // Reorders a per-mode array into menu order: row 4 reads byMode[6], so ModeLabels gives
        // "Trim" there. byMode must have at least 7 entries.
        for (int r = 0; r < MenuOrder.Length; r++) list.Add(byMode[MenuOrder[r]]);
        return list;
    }

    // Size control range (shared with the settings panel).
    public float sizeMin = 0.001f;
    public float sizeMax = 1.0f;

    private VisualElement barRoot;
    private PopupChipBar chipBar;     // Height
    private DarkDropdown modeDrop;
    private Button moreBtn, infoBtn;
    private bool lastInfo;
    private bool visible, lastOpen;
    private static Texture2D iconCache;

    // Mode index <-> dropdown-row translation (MODES.md numbering): conversions BOTH ways, built from the fixed row order.
    private static int ModeIndex(int m)
    {
        // Linear search of MenuOrder; a mode index not in the table (below 0 or above 6) falls
        // back to row 0, so the dropdown shows Raise rather than throwing.
        for (int i = 0; i < MenuOrder.Length; i++) if (MenuOrder[i] == m) return i;
        return 0;
    }
    /// <summary>
    /// Out-of-range rows are clamped to the first or last row, so a stray index still maps to a
    /// valid mode (row 4 -&gt; mode 6 Trim, row 6 -&gt; mode 5 Road).
    /// </summary>
    private static int ModeForRow(int row) { return MenuOrder[Mathf.Clamp(row, 0, MenuOrder.Length - 1)]; }

    // Host entry points (EDITTOOL/TERRAIN.md HOST INTEGRATION).
    public void SetVisible(bool on) { visible = on; if (on) EnsureBar(); if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None; if (!on) { if (chipBar != null) chipBar.ClosePopup(); if (modeDrop != null) modeDrop.ClosePopup(); if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close(); } else SyncFromTool(); }
    public void SyncFromTool()
    {
        // Nothing is synced until a tool is assigned, including the options panel.
        if (tool == null) return;
        if (modeDrop != null) modeDrop.SetIndex(ModeIndex(tool.mode));
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        if (optionsPanel != null) optionsPanel.Refresh();
    }

    // Keeps the chip buttons' text + accent glow, and the (non-modal) More... panel, in sync with the tool.
    void Update()
    {
        // Nothing is ticked while hidden, so chip text and toggle state can go stale;
        // SetVisible(true) calls SyncFromTool to catch up.
        if (!visible) return;
        if (chipBar != null && barRoot != null) chipBar.Tick(barRoot);
        bool info = InfoOn();
        // Polls every frame because the overlay flag can be flipped from elsewhere (the settings
        // panel); the button is only restyled when the value changes.
        if (info != lastInfo) { lastInfo = info; SyncToggle(infoBtn, info); }
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        // Only reacts to a change in the panel's open state; the More... button is always
        // re-synced unlit, and the panel is refreshed just as it opens so it shows current tool
        // values.
        if (open != lastOpen) { lastOpen = open; SyncToggle(moreBtn, false); if (open) optionsPanel.Refresh(); }
    }

    // ------------------------------------------------------------------ bar

    void EnsureBar()
    {
        // Built once; later calls return here, so the bar is never duplicated in the host.
        if (barRoot != null) return;
        // With no document or root yet, the bar is not built and barRoot stays null;
        // SetVisible(true) tries again on the next call.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // The bar goes into central-tool-settings; it falls back to viewport-overlay, then app, then the root.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "terrain-options";
        // The full-width row ignores the pointer so clicks outside the panel pass through to the
        // viewport; the panel itself stays clickable.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row; barRoot.style.justifyContent = Justify.Center; barRoot.style.alignItems = Align.Center;

        VisualElement panel = MakePanel(0.92f);
        panel.style.height = 48;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 120; chipBar.useValueBar = true; chipBar.compactChip = true;

        // Mode dropdown (first) - sets the tool's mode.
        modeDrop = new DarkDropdown(); modeDrop.name = "terrain-mode-dropdown"; modeDrop.theme = theme;
        modeDrop.valuePrefix = "Mode: ";
        modeDrop.SetChoices(MenuList(ModeLabels));
        modeDrop.SetRowTooltips(MenuList(ModeTips));
        // The tool may not be assigned yet, in which case the dropdown starts on Raise.
        modeDrop.SetIndex(ModeIndex(tool != null ? tool.mode : 0));
        modeDrop.style.width = 132; modeDrop.style.flexShrink = 0;
        // The dropdown reports a menu row, which must be translated back to the tool's mode index
        // before calling SetMode.
        modeDrop.onIndexChanged += delegate(int i) { if (tool != null) tool.SetMode(ModeForRow(i)); };
        panel.Add(modeDrop);
        panel.Add(MakeDivider());

        // Height chip - the vertical scale of the WHOLE terrain.
        VisualElement h = chipBar.BuildChip("Height", 0.05f, 4f,
            () => tool != null ? tool.heightScale : 1f, (float v) => { if (tool != null) tool.SetHeightScale(v); }, (float v) => v.ToString("0.00") + "x",
            "Height: the vertical scale of the WHOLE terrain, live. 1x = as sculpted; 2x = every hill twice as tall. Nothing is rebuilt and the paint stays put.");
        panel.Add(h);
        panel.Add(MakeDivider());

        // Info toggle - shows/hides ALL the on-terrain sizing info (scale grid + Width/Height/Grid/High labels + cursor
        // readout + scale figure), independent of the settings panel. Lit = shown.
        infoBtn = MakeButton("Info", "Info: shows or hides ALL the info drawn on the terrain - the scale grid, the Width / Length / grid step / high point labels, the X / Y / Height / Brush readout beside the cursor, and the scale figure. Lit = shown. Off = it only shows while More... > TERRAIN SIZE is open, for sizing.");
        infoBtn.clicked += delegate { ToggleInfo(); };
        panel.Add(infoBtn);
        lastInfo = InfoOn();
        SyncToggle(infoBtn, lastInfo);
        panel.Add(MakeDivider());

        // New Terrain.
        Button newBtn = MakeButton("New Terrain", "Start a new terrain: a big flat plate of gray, textured ground, ready to sculpt and paint. It REPLACES the current model (click twice when a model is loaded). The grid size is in More...");
        newBtn.clicked += delegate { if (tool != null) tool.NewTerrain(false); };
        panel.Add(newBtn);

        // Opens the (non-modal) settings panel - brush, grid, fill, color, noise, export...
        moreBtn = MakeButton("More...", "Everything else, in the right sidebar: brush Soft, the Noise brush (Scale, Bumps / Ridges, New Pattern), Import Heightmap, the grid size, Flatten All, Color (gradients or textures), and Export Heightmap / Normal Map.");
        moreBtn.clicked += delegate { if (optionsPanel != null) optionsPanel.Toggle(); };
        panel.Add(moreBtn);

        // Done after every chip is built, before the bar joins the host.
        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        // Starts hidden; only SetVisible(true) shows it.
        barRoot.style.display = DisplayStyle.None;
    }

    // True when the tool has the sizing-info overlay on (the gate for the grid + labels + readout + scale figure).
    private TerrainBuilderSize Size() { return tool != null ? tool.size : null; }
    private bool InfoOn() { TerrainBuilderSize s = Size(); return s != null && s.showOverlay; }
    // Flip the terrain sizing-info overlay.
    public void ToggleInfo()
    {
        TerrainBuilderSize s = Size(); if (s == null) return;
        // Changed() is called after the flip so listeners on the size settings see the new value.
        s.showOverlay = !s.showOverlay; s.Changed();
        // lastInfo is updated here as well, so the next Update does not re-sync the button a
        // second time.
        lastInfo = s.showOverlay; SyncToggle(infoBtn, lastInfo);
        if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Refresh();
    }
    // A bar button lit the accent (Info, when on) - same look as the settings-panel buttons.
    private void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // The theme is looked up lazily because SyncToggle can run before EnsureBar has found it.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        if (on) { b.AddToClassList("accent-fill"); b.AddToClassList("accent-fg"); if (theme != null) { b.style.backgroundColor = theme.GetAccentFill(); b.style.color = theme.GetAccentVivid(); } }
        else { b.RemoveFromClassList("accent-fill"); b.RemoveFromClassList("accent-fg"); b.style.backgroundColor = StyleKeyword.Null; b.style.color = StyleKeyword.Null; }
    }
    // Keep the decal cursor and the paint engine on the same size, and remember it for the next session.
    private void ApplySize(float v)
    {
        // Each target is optional; the radius is saved to preferences even when neither is
        // assigned.
        if (decalSettings != null) decalSettings.radius = v;
        if (paintEngine != null) paintEngine.SetBrushSize(v);
        UserPreferences.SaveBrushRadius(v);
    }

    // ------------------------------------------------------------------ build helpers

    private static VisualElement MakePanel(float alpha)
    {
        VisualElement p = new VisualElement();
        p.style.flexDirection = FlexDirection.Row; p.style.alignItems = Align.Center;
        p.style.paddingLeft = 8; p.style.paddingRight = 8; p.style.paddingTop = 5; p.style.paddingBottom = 5;
        p.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        p.style.borderTopLeftRadius = 10; p.style.borderTopRightRadius = 10;
        p.style.borderBottomLeftRadius = 10; p.style.borderBottomRightRadius = 10;
        Color edge = new Color(1, 1, 1, 0.14f);
        p.style.borderTopWidth = 1; p.style.borderBottomWidth = 1; p.style.borderLeftWidth = 1; p.style.borderRightWidth = 1;
        p.style.borderTopColor = edge; p.style.borderBottomColor = edge; p.style.borderLeftColor = edge; p.style.borderRightColor = edge;
        return p;
    }

    // An edged bar button, 28px high.
    private static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button(); b.text = label; b.tooltip = tooltip;
        b.AddToClassList("tbtn"); b.AddToClassList("tbtn-edged");
        b.style.height = 28;
        b.style.marginLeft = 0; b.style.marginRight = 6; b.style.marginTop = 0; b.style.marginBottom = 0;
        return b;
    }
    private static VisualElement MakeDivider()
    {
        return new VisualElement { pickingMode = PickingMode.Ignore,
            style = { width = 1, height = 22, marginLeft = 8, marginRight = 8, backgroundColor = new Color(1, 1, 1, 0.16f) } };
    }


    public void RefreshTheme()
    {
        // The chips re-tint their faces; the bar buttons re-apply their accent state.
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        // More... is never shown lit; only Info reflects a state.
        SyncToggle(moreBtn, false); SyncToggle(infoBtn, InfoOn());
    }

    // Home-page icon for the terrain builder: Assets/Resources/Icons/terrain.png,
    // falling back to a generated mountain silhouette when that's missing.
    public static Texture2D TerrainIcon()
    {
        Texture2D png = Resources.Load<Texture2D>("Icons/terrain");
        // A loaded PNG always wins and is never cached here; the generated icon is built once and
        // reused after that.
        if (png != null) return png;
        if (iconCache != null) return iconCache;
        const int W = 64, H = 64;
        iconCache = new Texture2D(W, H, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[W * H];
        Color32 c = new Color32(255, 255, 255, 255);
        for (int x = 0; x < W; x++)
        {
            // Each peak is a tent falling off linearly from its centre column: at x = 26 the right
            // peak is 50 high, at x = 36 it is 50 - 15.5 = 34.5.
            float rightPeak = 50f - Mathf.Abs(x - 26) * 1.55f;
            float leftPeak = 38f - Mathf.Abs(x - 46) * 1.3f;
            float flat = 20f + 5f * Mathf.Sin(x * 0.17f);
            float surface = Mathf.Max(rightPeak, Mathf.Max(leftPeak, 0f));
            // Rows start at 8 because rows 6-7 hold the baseline drawn below; pixel row 0 is the
            // bottom of a Texture2D.
            for (int y = 8; y < H; y++)
            {
                bool mtn = y <= surface;
                bool flat2 = y <= flat;
                // A thin band just above the wavy flat line (up to 2.2px) is left unpainted inside
                // the mountains, so the foreground hills read as a separate shape.
                bool edge = mtn && !flat2 && y <= flat + 2.2f && y > flat;
                if (mtn && !edge || flat2) px[y * W + x] = c;
            }
        }
        // Baseline along the bottom.
        for (int x = 4; x < W - 4; x++) for (int y = 6; y < 8; y++) px[y * W + x] = c;
        iconCache.SetPixels32(px);
        iconCache.Apply();
        return iconCache;
    }

    private void OnDestroy()
    {
        // The dropdown popup is closed first so it does not stay open after the bar is gone.
        if (modeDrop != null) modeDrop.ClosePopup();
        // The bar was added to a host in the UI document, so it is removed explicitly; otherwise
        // it would outlive this component.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
