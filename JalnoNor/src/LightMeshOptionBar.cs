/*
 * Builds and drives a floating toolbar for the LightMesh tool inside a UI Toolkit document. The
 * bar is built once, when SetVisible(true) is first called, and is attached to the first host
 * element that exists; SetVisible then shows or hides it and copies the builder's values into its
 * controls. Edits travel from the chips, the segmented control and the buttons into the tool's
 * setters, and SyncFromBuilder carries builder state back to the controls. While the bar is shown,
 * Update polls the mode controller each frame so the More button's lit look follows the side panel
 * even when something else opens or closes it. A static helper supplies the tool's icon, either
 * loaded from Resources or drawn once.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The toolbar for the LightMesh tool. It holds Height and Blur as value chips (click to
/// view and type, drag to change), the Type, Hide Black, Update, and the button that opens the
/// Options side panel.</summary>
public class LightMeshOptionBar : MonoBehaviour
{
    /// <summary>Assigned in the scene.</summary>
    public UIDocument uiDocument;
    /// <summary>
    /// If this is not assigned, it is looked up at build time and again when the More button is
    /// restyled.
    /// </summary>
    public UIThemeController theme;

    public LightMeshTool tool;
    public ModeController modeController;

    /// <summary>
    /// Null until EnsureBar succeeds; its display style doubles as the shown or hidden flag that
    /// Update reads.
    /// </summary>
    VisualElement barRoot;
    VisualElement panel;
    PopupChipBar chipBar;

    SegmentedControl typeSeg;

    Button moreBtn;
    Button hideBlackBtn;
    Button updateBtn;
    /// <summary>
    /// Last known panel state, so Update restyles the More button only when that state changes.
    /// </summary>
    bool lastOptionsOpen;

    /// <summary>
    /// Null whenever there is no tool, so every read of the builder is guarded.
    /// </summary>
    JalnoNor.PBR.GrayscaleHeightmapBuilder B => tool != null ? tool.builder : null;

    static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);

    public void SetVisible(bool on)
    {
        // Built only when showing; if the UIDocument has no root yet, barRoot stays null and the
        // later null checks skip the work.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // Hiding also closes any open value pop-over of the chips, so it is not left on screen
            // without its bar.
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }
        SyncFromBuilder();
        if (chipBar != null) chipBar.RefreshTheme();
        lastOptionsOpen = OptionsPanelOpen();
        SetOptionsLook(lastOptionsOpen);
    }

    /// <summary>Pull the current values from the builder into the toolbar, so the toolbar and the
    /// builder never disagree.</summary>
    public void SyncFromBuilder()
    {
        if (B == null) return;
        // mapType is written as its number string, which matches the option values "0", "1" and
        // "2" below.
        if (typeSeg != null) typeSeg.SetValue(B.mapType.ToString());
        if (chipBar != null) chipBar.RefreshValues();
        // The Hide Black button is drawn as a switch by the options panel, so its look depends on
        // that panel being present.
        if (hideBlackBtn != null && tool != null && tool.optionsPanel != null)
            tool.optionsPanel.SetSwitch(hideBlackBtn, B.hideBlack);
    }

    /// <summary>Is the LightMesh Options panel in the side panel right now?</summary>
    public bool OptionsPanelOpen()
        => modeController != null && modeController.sidebarVisible && !modeController.photoParamsOpen
           && modeController.currentMode == ModeController.UIMode.LightMeshOptions;

    public void ToggleOptionsPanel()
    {
        if (modeController == null) return;
        // The open state is read back after the click instead of being flipped locally, so the
        // button follows what the mode controller actually did.
        modeController.OnTabClicked(ModeController.UIMode.LightMeshOptions);
        lastOptionsOpen = OptionsPanelOpen();
        SetOptionsLook(lastOptionsOpen);
    }

    void Update()
    {
        // Skips the per-frame work while the bar is unbuilt or hidden.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex) return;
        if (chipBar != null) chipBar.Tick(barRoot);
        bool now = OptionsPanelOpen();
        if (now == lastOptionsOpen) return;
        lastOptionsOpen = now;
        SetOptionsLook(now);
    }

    /// <summary>The More button stays lit while its panel is open (accent fill) - explicit
    /// tinting, no cascade.</summary>
    void SetOptionsLook(bool on)
    {
        if (moreBtn == null) return;
        // The lookup also searches inactive objects, because the true argument includes them.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            moreBtn.AddToClassList("accent-fill");
            moreBtn.AddToClassList("accent-fg");
            if (theme != null)
            {
                // Inline colours take precedence over the class rules; without a theme, only the
                // classes style the button.
                moreBtn.style.backgroundColor = theme.GetAccentFill();
                moreBtn.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            moreBtn.RemoveFromClassList("accent-fill");
            moreBtn.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null removes the inline values, so the stylesheet's look comes back.
            moreBtn.style.backgroundColor = StyleKeyword.Null;
            moreBtn.style.color = StyleKeyword.Null;
        }
    }

    void EnsureBar()
    {
        // Idempotent: later calls return at once, so the bar and its handlers are created only
        // once.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        // Prefer central-tool-settings; fall back to viewport-overlay, then app, then the root.
        var host = root.Q<VisualElement>("central-tool-settings");
        // Host order is central-tool-settings, then viewport-overlay, then app, then the document
        // root itself.
        if (host == null)
            host = root.Q<VisualElement>("viewport-overlay") ?? root.Q<VisualElement>("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "lightmesh-options";
        // The full-width row ignores the pointer, so clicks beside the panel still reach the
        // viewport; the panel and its controls still take clicks.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        var ps = panel.style;
        ps.flexDirection = FlexDirection.Row;
        ps.alignItems = Align.Center;
        ps.paddingLeft = 8; ps.paddingRight = 8; ps.paddingTop = 5; ps.paddingBottom = 5;
        ps.height = 48;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        ps.borderTopLeftRadius = 10; ps.borderTopRightRadius = 10;
        ps.borderBottomLeftRadius = 10; ps.borderBottomRightRadius = 10;
        var bc = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = 1; ps.borderBottomWidth = 1; ps.borderLeftWidth = 1; ps.borderRightWidth = 1;
        ps.borderTopColor = bc; ps.borderBottomColor = bc; ps.borderLeftColor = bc; ps.borderRightColor = bc;

        // Compact chips with a value bar.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 130f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // Height: 0-100 percent of the plate's width; the builder holds it as 0-1.
        var hChip = chipBar.BuildChip("Height", 0f, 100f,
            () => B != null ? B.maxOffset * 100f : 20f,
            v =>
            {
                // The chip works in percent and the builder in fractions: a chip value of 35 is
                // sent as SetHeight(0.35), and a maxOffset of 0.2 is shown as 20%.
                if (tool == null) return;
                tool.SetHeight(v / 100f);
                // Keeps the settings panel in step with a height changed from here.
                if (tool.settingsPanel != null) tool.settingsPanel.SyncFromBuilder();
            },
            v => Mathf.RoundToInt(v) + "%",
            "How tall the relief stands, as a percent of the plate's width. Live - no rebuild.");
        chipBar.SetChipSnapStep(hChip, 1f);
        hChip.style.marginRight = 6;
        panel.Add(hChip);

        // The blur limit is read only once, at build time, and falls back to 64 without a builder,
        // so later changes to the limit do not move the chip's range.
        float blurLimit = B != null ? B.blurRadiusLimit : 64f;
        var bChip = chipBar.BuildChip("Blur", 0f, blurLimit,
            () => B != null ? B.blurRadius : 0f,
            v => { if (tool != null) tool.SetBlur(v); },
            v => v <= 0.01f ? "Off" : v.ToString("F1") + "px",
            "Blur: how far the image is blurred. Voxelize: the width of each square. Hexagon: the width of each hex. In image pixels.");
        // With a 0.5 step, values display as, for example, "2.5px"; anything at or below 0.01
        // shows "Off".
        chipBar.SetChipSnapStep(bChip, 0.5f);
        bChip.style.marginRight = 8;
        panel.Add(bChip);
        // The value pop-over is built up front.
        chipBar.EnsurePopup();

        panel.Add(MakeLabel("Type"));
        typeSeg = new SegmentedControl(theme);
        typeSeg.autoWidth = true;
        // The option value is parsed as the map type number; a string that is not an integer is
        // ignored.
        typeSeg.onChange = v => { if (tool != null && int.TryParse(v, out var t)) tool.SetType(t); };
        var typeOpts = new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "1", label = "Voxelize",
                tooltip = "A grid of flat squares, each the average color of the image under it. Blur sets the square width." },
            new SegmentedControl.Option { value = "2", label = "Hexagon",
                tooltip = "A honeycomb of flat hexagons, each the average color under it. Blur sets the hex width." },
            // A smooth surface; the build blurs the image so dithered areas build flat.
            new SegmentedControl.Option { value = "0", label = "Blur",
                tooltip = "A smooth surface. Blur softens the image first so dithered areas build flat." }
        };
        // The starting selection comes from the builder, or "0" (Blur) when there is no builder.
        var typeRow = typeSeg.Build(typeOpts, (B != null ? B.mapType : 0).ToString());
        typeRow.style.marginLeft = 6; typeRow.style.marginRight = 8;
        panel.Add(typeRow);

        panel.Add(MakeDivider());
        hideBlackBtn = new Button { text = "Hide Black" };
        hideBlackBtn.tooltip = "Leave solid black areas out of the mesh - they are not drawn and do not export. Import a circle on black and you get a round object.";
        hideBlackBtn.AddToClassList("tbtn");
        hideBlackBtn.AddToClassList("tbtn-edged");
        hideBlackBtn.style.height = 28; hideBlackBtn.style.marginLeft = 6; hideBlackBtn.style.marginRight = 2; hideBlackBtn.style.marginTop = 0; hideBlackBtn.style.marginBottom = 0;
        // Flips whatever the builder currently holds rather than keeping its own toggle state.
        hideBlackBtn.clicked += () => { if (tool != null && B != null) tool.SetHideBlack(!B.hideBlack); };
        panel.Add(hideBlackBtn);

        updateBtn = new Button { text = "Update" };
        updateBtn.tooltip = "Rebuild the relief from what is painted on the Heightmap layer. Draw on a Blank Canvas (white raises, black lowers), then press this.";
        updateBtn.AddToClassList("tbtn");
        updateBtn.AddToClassList("tbtn-edged");
        updateBtn.AddToClassList("btn-green");
        updateBtn.style.height = 28; updateBtn.style.marginLeft = 6; updateBtn.style.marginRight = 2; updateBtn.style.marginTop = 0; updateBtn.style.marginBottom = 0;
        // Starts a rebuild from the painted layer; the tool does the work.
        updateBtn.clicked += () => { if (tool != null) tool.UpdateFromDrawing(); };
        panel.Add(updateBtn);

        panel.Add(MakeDivider());

        moreBtn = new Button { text = "More..." };
        moreBtn.tooltip = "Invert, normalize, edges, texture, stair step, resolution, PBR height, Freeze and Start Over - in the side panel. Click again to close it.";
        moreBtn.AddToClassList("tbtn");
        moreBtn.AddToClassList("tbtn-edged");
        moreBtn.style.height = 28; moreBtn.style.marginLeft = 6; moreBtn.style.marginRight = 2; moreBtn.style.marginTop = 0; moreBtn.style.marginBottom = 0;
        // The same toggle that callers can invoke from outside the bar.
        moreBtn.clicked += ToggleOptionsPanel;
        panel.Add(moreBtn);

        barRoot.Add(panel);
        host.Add(barRoot);
        // Added hidden; SetVisible switches it to Flex.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Labels ignore the pointer, so only the controls take clicks.
    /// </summary>
    Label MakeLabel(string text)
        => new Label(text) { style = { color = BarText, unityTextAlign = TextAnchor.MiddleLeft }, pickingMode = PickingMode.Ignore };

    /// <summary>
    /// A thin, faint vertical rule between groups of controls; it also ignores the pointer.
    /// </summary>
    VisualElement MakeDivider()
        => new VisualElement
        {
            style =
            {
                width = 1, height = 22,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                marginLeft = 2, marginRight = 2
            },
            pickingMode = PickingMode.Ignore
        };

    void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        // Takes the bar out of the visual tree, because the UIDocument can outlive this component.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    /// <summary>The tool's own glyph for the mode stack - a stepped relief with a dot. Loads
    /// Icons/lightmesh when present, otherwise draws a fallback once.</summary>
    public static Texture2D LightMeshIcon()
    {
        var asset = Resources.Load<Texture2D>("Icons/lightmesh");
        if (asset != null) return asset;
        // The drawn fallback is cached in a static field and is shared by later calls while no
        // asset is found.
        if (iconFallback != null) return iconFallback;
        iconFallback = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        // A new Color32 array starts all zero, so every pixel that is not drawn stays transparent.
        var px = new Color32[64 * 64];
        var c = new Color32(255, 255, 255, 255);
        // Four bars, each 11 px wide and 13 px apart from x = 6, with heights 16, 28, 40 and 24
        // rising from y = 6; the last spans x 45 to 55.
        int[] rows = { 16, 28, 40, 24 };
        for (int s = 0; s < rows.Length; s++)
        {
            int x0 = 6 + s * 13;
            for (int y = 6; y < 6 + rows[s]; y++)
                for (int x = x0; x < x0 + 11; x++)
                    px[y * 64 + x] = c;
        }
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // A filled disc of radius 6 (6 squared is 36) centred at (50, 52), which sits
                // above the last bar, whose top is y = 30.
                float dx = x - 50, dy = y - 52;
                if (dx * dx + dy * dy <= 36f) px[y * 64 + x] = c;
            }
        iconFallback.SetPixels32(px);
        // Apply uploads the pixel data to the texture; before this call the texture would not show
        // the drawing.
        iconFallback.Apply();
        return iconFallback;
    }
    static Texture2D iconFallback;
}
