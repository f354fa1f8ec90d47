/*
 * Builds and drives the crater tool's floating option bar: a Look dropdown, Size and Depth drag
 * chips and a More... button. The bar is created lazily on first show, under the first host
 * element found in the UI document. Edits from the bar write into the shared settings object and
 * then call the tool's SettingsChanged, while SyncFromTool pulls values back when settings change
 * elsewhere. Update does work only while the bar is visible: it ticks the chip bar and watches the
 * options panel's open state. CraterIcon supplies an icon, falling back to a drawn texture cached
 * in a static field.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The crater tool's top option bar (a floating pill, like every other tool's).
/// Look, Size and Depth sit as drag chips. More... opens the right-side options
/// panel, which holds the rest of the shape knobs. Built in script under the
/// central tool settings host.
/// </summary>
public class CraterOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;      // UI Toolkit document
    public UIThemeController theme;    // colors
    public CraterTool tool;
    public CraterSettings settings;

    /// <summary>
    /// Toggled by More..., closed when the bar hides, and refreshed by Update each time it has just
    /// opened.
    /// </summary>
    public CraterOptionsPanel optionsPanel;   // the sidebar this bar's More... button opens

    VisualElement barRoot;
    PopupChipBar chipBar;              // drag chips with the bubble above them
    DarkDropdown lookDrop;             // the Look picker
    Button moreBtn;                    // opens the options sidebar
    /// <summary>
    /// Set by SetVisible even when the bar could not be built, so Update still runs its panel
    /// check.
    /// </summary>
    bool visible;
    /// <summary>
    /// Compared with the panel's state every frame, so the toggle sync runs once per open or close
    /// edge rather than every frame.
    /// </summary>
    bool lastOpen;                     // for syncing the <More...> toggle with the panel
    /// <summary>
    /// Shared by all instances and drawn at most once, and only when the Icons/crater resource
    /// fails to load.
    /// </summary>
    static Texture2D iconCache;

    /// <summary>
    /// Showing builds the bar if needed and then pulls current values in. Hiding closes both popups
    /// and the sidebar so nothing stays open over a hidden bar. If the bar could not be built, only
    /// the visible flag changes.
    /// </summary>
    public void SetVisible(bool on)
    {
        visible = on;
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            if (chipBar != null) chipBar.ClosePopup();
            if (lookDrop != null) lookDrop.ClosePopup();
            if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close();
        }
        else SyncFromTool();
    }

    /// Called after tool settings change elsewhere (slider drags, eyedropper, palette).
    public void SyncFromTool()
    {
        if (settings == null) return;
        // The dropdown index is only set when it differs from settings.look.
        if (lookDrop != null && lookDrop.GetIndex() != settings.look) lookDrop.SetIndex(settings.look);
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    void Update()
    {
        if (!visible) return;
        if (chipBar != null && barRoot != null) chipBar.Tick(barRoot);
        // Open-state edge detection: the button returns to its plain look on either edge, and the
        // sidebar is refreshed only when it has just opened.
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        if (open != lastOpen)
        {
            lastOpen = open;
            SyncToggle(moreBtn, false);
            if (open) optionsPanel.Refresh();
        }
    }

    void EnsureBar()
    {
        // The bar is built once. With no document root yet it returns without building, so a later
        // SetVisible(true) tries again.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The true argument includes inactive objects in the search.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        VisualElement host = uiDocument.rootVisualElement;
        // The fallback chain picks the first element that exists, for example the app element when
        // neither settings host nor viewport overlay is present, and otherwise the root itself.
        VisualElement centralHost = host.Q("central-tool-settings") ?? host.Q("viewport-overlay") ?? host.Q("app") ?? host;

        barRoot = new VisualElement();
        barRoot.name = "crater-options";
        // The row spans its host, so ignoring picks lets clicks beside the pill pass through; the
        // panel inside still receives them.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement panel = MakePanel(0.92f);
        panel.style.height = 48f;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 120f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        lookDrop = new DarkDropdown();
        lookDrop.name = "crater-look-dropdown";
        lookDrop.theme = theme;
        lookDrop.valuePrefix = "Look: ";
        lookDrop.SetChoices(new List<string>(CraterLooks.Names));
        lookDrop.SetRowTooltips(new List<string>(CraterLooks.Tips));
        // When there are no settings yet, the picker starts on the first look.
        lookDrop.SetIndex(settings != null ? settings.look : 0);
        lookDrop.style.width = 210f;
        lookDrop.style.flexShrink = 0f;
        lookDrop.tooltip = "Look: what kind of crater the next click makes. A pick sets every shape knob at once (the size stays). With Live Edit on it reshapes the last crater too.";
        // The message reads settings.look after ApplyLook rather than the raw index i, so it names
        // whatever look the settings actually kept.
        lookDrop.onIndexChanged += i =>
        {
            if (settings == null || tool == null) return;
            settings.ApplyLook(i);
            tool.SettingsChanged();
            tool.Say("Crater: look " + CraterLooks.Names[settings.look] + ". " + CraterLooks.Tips[settings.look]);
        };
        panel.Add(lookDrop);
        panel.Add(MakeDivider());

        // Size: how wide the crater is, rim to rim
        VisualElement sizeChip = chipBar.BuildChip("Size", settings != null ? settings.radiusMin : 0.005f,
            settings != null ? settings.radiusMax : 0.30f,
            () => settings != null ? settings.radius : 0.06f,
            v => { if (settings != null) { settings.SetRadius(v); if (tool != null) tool.SettingsChanged(); } },
            v => tool != null ? tool.DiameterText(v) : (Mathf.RoundToInt(v * 200f)) + "%",
            "Size: how wide the crater is, rim to rim (the plate's real size is More... on the Terrain tool, TERRAIN SIZE). [ and ] change it too.");
        // Without settings the range is 0.005 to 0.30 with a 0.06 default; without a tool the
        // label is v*200 percent, so 0.06 reads 12%.
        chipBar.SetChipCurve(sizeChip, 2f); // fine near small, coarse near huge
        panel.Add(sizeChip);

        // Depth: how deep the bowl is, as a share of the width
        VisualElement depthChip = chipBar.BuildChip("Depth", 0.02f, 0.35f,
            () => settings != null ? settings.depth : 0.20f,
            v => { if (settings != null) { settings.depth = v; if (tool != null) tool.SettingsChanged(); } },
            v => (Mathf.RoundToInt(v * 100f)) + "%",
            "Depth: how deep the bowl is, as a share of the crater's width. Real small craters are about 20%, big complex ones about 10%. Bomb holes go deeper.");
        // Depth is written straight to the field, unlike Size, which goes through SetRadius; its
        // label is v*100, so 0.20 shows as 20%.
        panel.Add(depthChip);
        panel.Add(MakeDivider());

        moreBtn = MakeButton("More...", "Every crater knob (bowl, peak, terraces, rim, ejecta, impact angle, rays, age), Live Edit, Scatter Many, the ground look and the Starting Places, in the right sidebar.");
        // This only toggles the sidebar; the button's look is handled by Update once it sees the
        // open state change.
        moreBtn.clicked += () => { if (optionsPanel != null) optionsPanel.Toggle(); };
        panel.Add(moreBtn);

        // The chip popup is set up before the bar is attached to the host.
        chipBar.EnsurePopup();
        barRoot.Add(panel);

        centralHost.Add(barRoot);
        // Built hidden; SetVisible sets the real display state right after it calls EnsureBar.
        barRoot.style.display = DisplayStyle.None; // shown when the crater tool's options are open
    }

    // A bar button's look: accent when on, the theme's button fill otherwise
    void SyncToggle(Button b, bool on)
    {
        // Turning it on adds the accent classes and, when a theme exists, inline accent colors.
        // Turning it off removes both, and StyleKeyword.Null clears the inline values so the
        // stylesheet colors apply again.
        if (b == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            if (theme != null)
            {
                b.style.backgroundColor = (StyleColor)theme.GetAccentFill();
                b.style.color = (StyleColor)theme.GetAccentVivid();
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
    /// Only the fill's alpha varies; corners are rounded to 10 and edged with a faint white line.
    /// </summary>
    static VisualElement MakePanel(float alpha)
    {
        VisualElement p = new VisualElement();
        IStyle s = p.style;
        s.flexDirection = FlexDirection.Row;
        s.alignItems = Align.Center;
        s.paddingLeft = 8; s.paddingRight = 8; s.paddingTop = 5; s.paddingBottom = 5;
        s.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        s.borderTopLeftRadius = 10; s.borderTopRightRadius = 10;
        s.borderBottomLeftRadius = 10; s.borderBottomRightRadius = 10;
        Color c = new Color(1f, 1f, 1f, 0.14f);
        s.borderTopWidth = 1; s.borderBottomWidth = 1; s.borderLeftWidth = 1; s.borderRightWidth = 1;
        s.borderTopColor = c; s.borderBottomColor = c; s.borderLeftColor = c; s.borderRightColor = c;
        return p;
    }

    // A plain dark bar button
    static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        IStyle s = b.style;
        s.height = 28f;
        s.marginLeft = 0f; s.marginRight = 6f; s.marginTop = 0f; s.marginBottom = 0f;
        return b;
    }

    /// <summary>
    /// Ignores picks so the thin line never takes clicks from the controls beside it.
    /// </summary>
    static VisualElement MakeDivider()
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
    /// Reapplies theme colors to the chips and the More... button, for use after the theme changes.
    /// </summary>
    public void RefreshTheme()
    {
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        SyncToggle(moreBtn, false);
    }

    /// The Icons/crater resource if it exists, otherwise a small in-code
    /// rim-and-bowl mark (white on transparent) kept in case that PNG goes missing.
    public static Texture2D CraterIcon()
    {
        // The resource is tried on every call before the cache, so an asset that loads later takes
        // over from the drawn fallback.
        Texture2D asset = Resources.Load<Texture2D>("Icons/crater");
        if (asset != null) return asset;
        if (iconCache != null) return iconCache;
        iconCache = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[64 * 64];
        Color32 white = new Color32(255, 255, 255, 255);
        // 31.5 is the exact center of a 64-pixel grid, so the shapes are symmetric about it.
        float cx = 31.5f;
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Vertical distance is stretched by 1.35, so a pixel 10 rows off center counts as
                // 13.5 and the ring comes out wider than tall.
                float dx = x - cx, dy = (y - cx) * 1.35f;       // ellipse (the decal is wide)
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                bool rim = d >= 17f && d <= 23f;                 // the ring
                // Only the part of the inner ring band that is left of center and not far above it
                // is filled, making a crescent-shaped bowl.
                bool bowl = d < 17f && d > 9f && dx < -2f && dy > -4f; // bowl inside, offset to one side
                if (rim || bowl) px[y * 64 + x] = white;
            }
        // a few specks scattered outside
        int[] sx = { 6, 10, 56, 52, 31, 33, 4, 59 }, sy = { 30, 46, 34, 18, 6, 58, 40, 26 };
        // Each speck is a 3x3 square around its point; the bounds test clips squares at the edge,
        // such as the one at x 4 covering columns 3 to 5.
        for (int i = 0; i < sx.Length; i++)
            for (int oy = sy[i] - 1; oy <= sy[i] + 1; oy++)
                for (int ox = sx[i] - 1; ox <= sx[i] + 1; ox++)
                    if (ox >= 0 && oy >= 0 && ox < 64 && oy < 64) px[oy * 64 + ox] = white;
        iconCache.SetPixels32(px);
        // Apply uploads the pixel array to the GPU copy so the texture can be drawn.
        iconCache.Apply();
        return iconCache;
    }

    void OnDestroy()
    {
        if (lookDrop != null) lookDrop.ClosePopup();
        // Detaches the bar from its host so the UI does not keep orphaned controls after this
        // component is gone.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
