using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Snow studio's option bar, a floating chip strip in the same family as the Transform bar
/// and the Fill / Gradient option bar.
/// Bottom center of the 3D viewport : ( Mode | Cover | Erase | Size | Angle | Soft | Snow All | More ).
///
/// The "Mode: X" / "Cover: X" DarkDropdowns, the Add / Erase toggle and the brush Size / Angle / Soft chips
/// (the same PopupChipBar value bars + hover popups as the Transform bar), then Snow All and More.
/// The icicle look, Color and Clear live in More..., so there is no second row and no row toggle.
///
/// This component only finds slots and builds panels. It holds no state of its own: every field
/// edits the same snowTool, decalSettings or paintEngine the RMB radial menu (SnowRadialMenu.cs)
/// writes, so a change in either place shows up in the other one the stroke after, and a brush
/// radius typed here is kept by UserPreferences exactly as before.
/// </summary>
public class SnowOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;

    public SnowTool tool;
    public DecalSettings decalSettings;   // the brush Radius (Size) + Angle + Soft
    public PaintEngine paintEngine;       // Size goes through here too (clamp + tiling reapply)
    public SnowOptionsPanel optionsPanel; // the right-sidebar panel behind More...

    private VisualElement barRoot;
    private PopupChipBar chipBar;         // hover value bars for the Size / Angle / Soft chips
    private DarkDropdown modeDrop;
    private DarkDropdown coverDrop;
    private SegmentedControl eraseSeg;
    private Button moreBtn;
    // Slider range of the Size chip (Inspector values).
    public float sizeMin = 0.001f;
    public float sizeMax = 1f;

    private const string ValAdd = "add";
    private const string ValErase = "erase";

    // Segmented values. The one DarkDropdown (Mode) keeps ints: its onIndexChanged hands back the INDEX.
    private static readonly string[] ModeLabels = { "Paint", "Pack", "Icicles" };
    private static readonly string[] ModeTips = { "PAINT: brush the CURRENT COLOR onto the tops only. Wherever the surface faces up (within Angle, fading over Soft) it takes paint; walls and undersides under the same brush stay clean. Paints the active layer, one undo step per stroke.", "PACK: brush real snow onto the model - a packed snow mesh that sits on the tops, rounds off at the edges and stays off the walls. It has its own snow material (Tint, Rough, Sparkle) and goes out with the model when you export it. SHIFT+DRAG smooths the snow (the brush rides the snow's top). Erase clears it away.", "ICICLES: brush where icicles may hang. They grow only on the bottom edges and corners of overhangs - eaves, ledges, the lower rims of plates - never on flat undersides or down walls, and never into what is below. Erase takes them off; the look is in More..." };
    private static readonly string[] CoverLabels = { "Snow", "Leaves" };
    private static readonly string[] CoverTips = { "SNOW: Pack piles packed snow (the snow look in More... > SNOW LOOK).", "LEAVES: Pack piles fallen leaves instead of snow - leaf litter on top, packed leaf layers on the sides, lumpy heaps and loose 3D leaves lying on the pile. Same brush, save and export. Leaf color, size, loose leaves and lumps are in More... > LEAVES." };
    private bool visible;
    private bool lastOpen;                // tracks the other close paths (Escape, another studio opening)
                                          // so the More toggle re-syncs its accent fill

    public void SetVisible(bool on)
    {
        visible = on;
        // The bar is built lazily on first show and never on hide. Hiding before it was ever shown
        // leaves barRoot null and skips the display change.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None; // no-op when the bar never built
        if (!on)
        {
            // Nothing but this bar may be left floating over the next tool's panels.
            if (chipBar != null) chipBar.ClosePopup();
            if (modeDrop != null) modeDrop.ClosePopup();
            if (coverDrop != null) coverDrop.ClosePopup();
            if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close();
            return;
        }
        // Values are pulled again on every show, because the radial menu may have changed them
        // while the bar was hidden.
        SyncFromTool();
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    /// <summary>
    /// Reload the shown values from the real backing fields: the studio slot opens after startup
    /// (so the settings are already loaded and the brush radius already pushed through), and the
    /// radial menu can change Erase, Mode or the size while the bar is up.
    /// </summary>
    public void SyncFromTool()
    {
        if (tool == null) return;
        // The clamp keeps an out-of-range mode stored on the tool from indexing past the three
        // labels. For example, a mode of 5 shows as index 2 (Icicles).
        if (modeDrop != null) modeDrop.SetIndex(Mathf.Clamp(tool.mode, 0, ModeLabels.Length - 1));
        // Cover is only read when the look exists. Otherwise the dropdown keeps whatever it last
        // showed.
        if (coverDrop != null && tool.look != null) coverDrop.SetIndex(Mathf.Clamp(tool.look.cover, 0, CoverLabels.Length - 1));
        if (eraseSeg != null) eraseSeg.SetValue(tool.EraseOn() ? ValErase : ValAdd);
        // Angle / Soft / Size chips re-pull inside PopupChipBar.Tick every frame.
        if (optionsPanel != null) optionsPanel.Refresh();
    }

    void Update()
    {
        // Everything below runs only while the bar is shown, so a hidden bar polls nothing and
        // opens no hover popups.
        if (!visible) return;
        if (chipBar != null && barRoot != null) chipBar.Tick(barRoot); // the Angle / Soft / Size chips: follow the live value, open the hover popups
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        // The More panel can also be closed or opened from outside this bar, for example by Escape
        // or another studio opening. Comparing with the last seen state catches those paths too,
        // so the button fill is re-synced only on a change and not every frame.
        if (open != lastOpen)
        {
            lastOpen = open;
            // The toggle is always drawn OFF here, whatever the panel state. The accent fill is
            // never turned on by this bar.
            SyncToggle(moreBtn, false);
            // Panel values can go stale while the panel is closed, so they are pulled once each
            // time it opens.
            if (open) optionsPanel.Refresh();
        }
    }

    void EnsureBar()
    {
        // Build runs once. Later calls return early, so no handlers are added twice and no
        // duplicate panel is attached.
        if (barRoot != null) return;

        // Without a live document root there is nothing to attach to. barRoot stays null so a
        // later show can try again.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;

        // The viewport's bottom-center strip shared with the Fill / Gradient ("central-tool-settings") and
        // Transform ("viewport-overlay") bars: the row floats over the model centered.
        VisualElement host = root.Q("central-tool-settings")
                          ?? root.Q("viewport-overlay")
                          ?? root.Q("app")
                          ?? (VisualElement)root;

        barRoot = new VisualElement();
        barRoot.name = "snow-options";
        // The full-width row ignores the pointer, so clicks in the empty space beside the panel
        // still reach the viewport.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = UnityEngine.UIElements.FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement panel = MakePanel(0.92f);
        panel.style.height = 48f;                       // one row of floating controls

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 120f;                       // compact
        chipBar.useValueBar = true;                     // the Transform bar's value run along the top edge + hover popups
        chipBar.compactChip = true;                     // "Size: 0.250" already carries the number

        // ---- dropdowns ----------------
        var modeChoices = new List<string>(ModeLabels);
        var modeTips = new List<string>(ModeTips);

        modeDrop = new DarkDropdown();
        modeDrop.name = "snow-mode-dropdown";
        modeDrop.theme = theme;
        modeDrop.valuePrefix = "Mode: ";
        modeDrop.SetChoices(modeChoices);
        modeDrop.SetRowTooltips(modeTips);
        // The starting index uses the same clamp as SyncFromTool. A missing tool falls back to
        // Paint (index 0).
        modeDrop.SetIndex(Mathf.Clamp(tool != null ? tool.mode : 0, 0, ModeLabels.Length - 1));
        modeDrop.style.width = 132f;
        modeDrop.style.flexShrink = 0f;
        // The callback gets the index, and it maps straight to tool.mode because ModeLabels
        // follows the same order.
        modeDrop.onIndexChanged += idx => { if (tool != null) tool.SetMode(idx); };
        panel.Add(modeDrop);

        coverDrop = new DarkDropdown();
        coverDrop.name = "snow-cover-dropdown";
        coverDrop.theme = theme;
        coverDrop.valuePrefix = "Cover: ";
        coverDrop.SetChoices(new List<string>(CoverLabels));
        coverDrop.SetRowTooltips(new List<string>(CoverTips));
        coverDrop.SetIndex(Mathf.Clamp(tool != null && tool.look != null ? tool.look.cover : 0, 0, CoverLabels.Length - 1));
        coverDrop.style.width = 132f;
        coverDrop.style.flexShrink = 0f;
        coverDrop.style.marginLeft = 8f;
        coverDrop.onIndexChanged += idx => { if (tool != null) tool.SetCover(idx); };
        panel.Add(coverDrop);

        // ---- Add / Erase + brush chips (the same popup machinery as the Transform bar) ---
        eraseSeg = new SegmentedControl(theme);
        eraseSeg.autoWidth = true;
        eraseSeg.onChange = v =>
        {
            if (tool == null) return;
            // SetErase returns the state that actually took effect, and the control is set back to
            // it. In Paint mode, which has no Erase according to the tooltip, the control can snap
            // back to Add instead of showing a state the tool refused.
            bool set = tool.SetErase(v == ValErase);
            eraseSeg.SetValue(set ? ValErase : ValAdd);
        };
        var eraseOpts = new List<SegmentedControl.Option>();
        eraseOpts.Add(new SegmentedControl.Option { value = ValAdd, label = "Add", tooltip = "Add: Pack piles snow up (to Depth at most); Icicles grows icicles on the edges it touches; Paint paints the color on the tops." });
        eraseOpts.Add(new SegmentedControl.Option { value = ValErase, label = "Erase", tooltip = "Erase: Pack clears snow away; Icicles takes icicles off. Pack and Icicles each remember their own setting. Paint mode has no Erase (use Undo or the Eraser)." });
        // The initial selection reads the tool's current erase state. A missing tool shows Add.
        VisualElement eraseRow = eraseSeg.Build(eraseOpts, tool != null && tool.EraseOn() ? ValErase : ValAdd);
        eraseRow.style.marginLeft = 8f;
        panel.Add(eraseRow);
        panel.Add(MakeDivider());

        // When decalSettings is missing the chip shows 0.25, and edits still reach the paint
        // engine and preferences.
        panel.Add(chipBar.BuildChip("Size", sizeMin, sizeMax, () => decalSettings != null ? decalSettings.radius : 0.25f,
            v => ApplySize(v), v => v.ToString("0.000"), "Size: the brush radius in world units - the same Size the other brushes use."));

        // Angle and Soft snap to whole degrees (chips show "n deg").
        VisualElement angleChip = chipBar.BuildChip("Angle", 0f, 90f, () => tool != null ? tool.angle : 35f,
            v => { if (tool != null) { tool.angle = v; tool.SaveOptions(); } },
            v => Mathf.RoundToInt(v) + " deg",
            "How far from straight up a surface can tilt and still hold snow fully. 0 = only dead flat tops; 90 = everything that faces up at all. The same Angle as the Direction generator in the Generator window.");
        // Snapping is set after the chip is built, because BuildChip returns the element the step
        // is attached to.
        chipBar.SetChipSnapStep(angleChip, 1f);
        angleChip.style.marginLeft = 8f;
        panel.Add(angleChip);

        VisualElement softChip = chipBar.BuildChip("Soft", 0f, 60f, () => tool != null ? tool.softness : 25f,
            v => { if (tool != null) { tool.softness = v; tool.SaveOptions(); } },
            v => Mathf.RoundToInt(v) + " deg",
            "How many degrees past Angle the snow takes to fade out. 0 = a hard line where the slope gets too steep; higher = a soft dusting down the sides.");
        chipBar.SetChipSnapStep(softChip, 1f);
        softChip.style.marginLeft = 8f;
        panel.Add(softChip);
        panel.Add(MakeDivider());

        Button snowAllBtn = MakeButton("Snow All", "Paint mode: every top on every visible part in the current color, on the active layer. Pack mode: a full snowfall over the whole model at the Depth setting. Icicles mode: icicles on every drip edge of the model (Erase: none anywhere). One undo step.");
        snowAllBtn.clicked += () => { if (tool != null) tool.SnowAll(); };
        panel.Add(snowAllBtn);

        // More...: Pack Depth, Flow, Detail, the snow look, the leaves, the icicles, Show/Hide and Clear
        // live in the SnowOptionsPanel, opened and closed by this toggle.
        moreBtn = MakeButton("More...", "Everything else, in the right sidebar: Pack Depth, Flow, Detail, the snow look (Tint, Rough, Sparkle, Sides), the leaves (Color, Leaf Size, Loose Leaves, Lumps), the icicles, Show / Hide and Clear.");
        moreBtn.clicked += () => { if (optionsPanel != null) optionsPanel.Toggle(); };
        panel.Add(moreBtn);

        // ---- finish ---------------------------------------------------------------------------
        chipBar.EnsurePopup();  // once: every chip's hover popup lives in one document-level host
        barRoot.Add(panel);
        host.Add(barRoot);
        // The bar is built hidden. SetVisible then shows it right after EnsureBar when it is
        // called with on.
        barRoot.style.display = DisplayStyle.None;   // shown only while the Snow studio is active
    }

    // ------------------------------------------------------------------
    // Shared visual language, matching the Transform bar and the material-options bar.
    // ------------------------------------------------------------------
    private void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // The theme is looked up lazily because this can run before EnsureBar has searched for it.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            // A control acting as a toggle reads as ON by taking the accent's filled-control
            // pair (both from the theme dock, both follow the color system and Settings).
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
            // Setting the inline style to Null drops the override, so the button falls back to its
            // class and stylesheet colors.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    private void ApplySize(float v)
    {
        // Size goes to three places. The decal radius feeds the chip's getter, the paint engine
        // clamps the size and reapplies tiling, and the preference keeps the radius for the next
        // session.
        if (decalSettings != null) decalSettings.radius = v;
        if (paintEngine != null) paintEngine.SetBrushSize(v);
        UserPreferences.SaveBrushRadius(v);
    }

    private static VisualElement MakePanel(float alpha)
    {
        VisualElement e = new VisualElement();
        var s = e.style;
        s.flexDirection = UnityEngine.UIElements.FlexDirection.Row;
        s.alignItems = Align.Center;
        s.paddingLeft = 8f;
        s.paddingRight = 8f;
        s.paddingTop = 5f;
        s.paddingBottom = 5f;
        s.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        s.borderTopLeftRadius = 10f;
        s.borderTopRightRadius = 10f;
        s.borderBottomLeftRadius = 10f;
        s.borderBottomRightRadius = 10f;
        Color lineColor = new Color(1f, 1f, 1f, 0.14f);
        s.borderTopWidth = 1f;
        s.borderBottomWidth = 1f;
        s.borderLeftWidth = 1f;
        s.borderRightWidth = 1f;
        s.borderTopColor = lineColor;
        s.borderBottomColor = lineColor;
        s.borderLeftColor = lineColor;
        s.borderRightColor = lineColor;
        return e;
    }

    private static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        var s = b.style;
        s.height = 28f;
        s.marginLeft = 0f;
        s.marginRight = 6f;
        s.marginTop = 0f;
        s.marginBottom = 0f;
        return b;
    }

    private static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style = {
                width = 1f,
                height = 22f,
                marginLeft = 8f,
                marginRight = 8f,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f)
            }
        };
    }

    /// <summary>Follow a global theme change (font / spacing / dark-light), called by the studio on ApplyGlobal().</summary>
    public void RefreshTheme()
    {
        // The refresh picks up the new font and spacing, and the values are redrawn in the new
        // layout.
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        SyncToggle(moreBtn, false);
    }

    // ------------------------------------------------------------------
    // Icons
    // ------------------------------------------------------------------
    // The toolbar snow icon, shared with SnowRadialMenu. A PNG in Resources/Icons/ wins if the
    // optional folders add one; otherwise it is drawn here: a white six-armed snow crystal.
    private static Texture2D iconCache;
    public static Texture2D SnowIcon()
    {
        // A loaded asset is returned every call and never cached. Only the drawn fallback is
        // cached.
        Texture2D asset = Resources.Load<Texture2D>("Icons/snow");
        if (asset != null) return asset;
        // The fallback is drawn once per domain and reused after that.
        if (iconCache != null) return iconCache;
        const int W = 64;
        Texture2D t = new Texture2D(W, W, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[W * W];
        Color32 c = new Color32(255, 255, 255, 255);
        System.Action<float, float, float> dot = (x, y, r) =>
        {
            // The bounding box is widened to whole pixels. Writes outside the 64 x 64 texture are
            // skipped, so strokes near the edge are clipped instead of wrapping.
            int x0 = Mathf.FloorToInt(x - r), x1 = Mathf.CeilToInt(x + r);
            int y0 = Mathf.FloorToInt(y - r), y1 = Mathf.CeilToInt(y + r);
            for (int yy = y0; yy <= y1; yy++)
                for (int xx = x0; xx <= x1; xx++)
                    if (xx >= 0 && yy >= 0 && xx < W && yy < W)
                    {
                        float dx = xx - x, dy = yy - y;
                        // Pixels are only ever set to opaque white, so overlapping dots need no
                        // blending. Untouched pixels stay at the default Color32, which is
                        // transparent black.
                        if (dx * dx + dy * dy <= r * r) px[yy * W + xx] = c;
                    }
        };
        System.Action<float, float, float, float> seg = (ax, ay, bx, by) =>
        {
            float len = Mathf.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // Stamps are placed about every half pixel along the line, so the 2.2-radius dots
            // overlap into a solid stroke. For example, a 26-pixel spoke gets 52 steps. At least
            // one step keeps a zero-length segment from dividing by zero.
            int steps = Mathf.Max(1, Mathf.CeilToInt(len * 2f));
            for (int i = 0; i <= steps; i++)
            {
                float f = (float)i / steps;
                dot(Mathf.Lerp(ax, bx, f), Mathf.Lerp(ay, by, f), 2.2f);
            }
        };
        // The center is 31.5, the midpoint between the two middle pixels, so the crystal is
        // symmetric in the 64-pixel grid.
        float cx = (W - 1) * 0.5f;
        // A 6-armed snow crystal: six spokes, each with two side branches a little in from the tip,
        // like the classic dendrite silhouette.
        for (int a = 0; a < 6; a++)
        {
            // The spokes are 60 degrees apart. The quarter-turn offset points the first one
            // straight along +y.
            float ang = a * Mathf.PI / 3f + Mathf.PI * 0.5f;
            float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
            float r = 26f;
            seg(cx, cx, cx + ca * r, cx + sa * r);
            // Branches start 16 of the 26 pixels out along each spoke.
            float bx = cx + ca * 16f, by = cx + sa * 16f; // where the two branches sprout
            float blen = 8f;
            for (int s = -1; s <= 1; s += 2)
            {
                // The two branches leave at plus and minus 45 degrees from the spoke.
                float ba = ang + s * Mathf.PI * 0.25f;
                seg(bx, by, bx + Mathf.Cos(ba) * blen, by + Mathf.Sin(ba) * blen);
            }
        }
        t.SetPixels32(px);
        t.Apply();
        iconCache = t;
        return t;
    }

    void OnDestroy()
    {
        if (modeDrop != null) modeDrop.ClosePopup();
        if (coverDrop != null) coverDrop.ClosePopup();
        // Removing the bar from its parent on destroy keeps a detached component from leaving its
        // panel in the shared host strip.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
