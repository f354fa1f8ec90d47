/*
 * Lazily builds a floating option row for the Palette Match tool and keeps it in step with the
 * tool and with the ModeController's side panel. SetVisible creates the row on its first show
 * through EnsureBar, then pulls the tool's current values and restyles the More button. Edits flow
 * from the controls into the tool, and SyncFromTool reads them back so the controls stay
 * consistent. While the row is shown, Update polls whether the options panel is open, so the More
 * button's accent follows the panel even when it is opened or closed elsewhere. A static helper
 * also supplies the tool icon, drawing a fallback texture when the asset cannot be loaded.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The option row for the Palette Match tool: the edge (dither) mode, the
/// dither strength, and a More... button that toggles the side options panel.
/// </summary>
public class PaletteMatchOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public PaletteMatchTool tool;
    public ModeController modeController;

    VisualElement barRoot, panel;
    SegmentedControl ditherSeg;
    PopupChipBar chipBar;
    VisualElement strengthChip;
    Button moreBtn;
    /// <summary>
    /// Holds the last look applied to the More button, so Update restyles it only when the panel
    /// state actually changes.
    /// </summary>
    bool lastOptionsOpen;

    static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    public void SetVisible(bool on)
    {
        // Only showing builds the row; hiding a row that was never built does nothing.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

        // Hiding closes any open strength popup and returns before syncing, since a hidden row
        // needs no fresh values.
        if (!on) { if (chipBar != null) chipBar.ClosePopup(); return; }

        SyncFromTool();
        if (chipBar != null) chipBar.RefreshTheme();
        lastOptionsOpen = OptionsPanelOpen();
        SetOptionsLook(lastOptionsOpen);
    }

    public void RefreshTheme()
    {
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    public void SyncFromTool()
    {
        if (tool == null) return;
        // The mode's string form matches the segment values "0", "1" and "2".
        if (ditherSeg != null) ditherSeg.SetValue(tool.ditherMode.ToString());
        if (chipBar != null)
        {
            chipBar.RefreshValues();
            // Strength is grayed out while the mode is 0, the None option.
            if (strengthChip != null) chipBar.SetChipGrayed(strengthChip, tool.ditherMode == 0);
        }
    }

    public bool OptionsPanelOpen()
    {
        // Counts as open only when the sidebar is shown, photo parameters are not open and the
        // current mode is PaletteMatchOptions; a missing controller counts as closed.
        return modeController != null && modeController.sidebarVisible &&
               !modeController.photoParamsOpen &&
               modeController.currentMode == ModeController.UIMode.PaletteMatchOptions;
    }

    public void ToggleOptionsPanel()
    {
        if (modeController == null) return;
        // The controller decides what a tab click does, so the open state is read back afterwards
        // rather than assumed.
        modeController.OnTabClicked(ModeController.UIMode.PaletteMatchOptions);
        lastOptionsOpen = OptionsPanelOpen();
        SetOptionsLook(lastOptionsOpen);
    }

    void Update()
    {
        // Reads the inline display style, so a row that is unbuilt or hidden costs no per-frame
        // work.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex) return;
        if (chipBar != null) chipBar.Tick(barRoot);

        bool o = OptionsPanelOpen();
        if (o != lastOptionsOpen) { lastOptionsOpen = o; SetOptionsLook(o); }
    }

    // Accent sign on the More button while the options panel is open.
    void SetOptionsLook(bool on)
    {
        if (moreBtn == null) return;
        // The theme is looked up on demand, and the true argument also finds it on inactive
        // objects.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            moreBtn.AddToClassList("accent-fill"); moreBtn.AddToClassList("accent-fg");
            if (theme != null)
            {
                // Inline theme colors are set on top of the classes whenever a theme is available.
                moreBtn.style.backgroundColor = theme.GetAccentFill();
                moreBtn.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            moreBtn.RemoveFromClassList("accent-fill"); moreBtn.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null clears the inline colors so the stylesheet values apply again.
            moreBtn.style.backgroundColor = StyleKeyword.Null;
            moreBtn.style.color = StyleKeyword.Null;
        }
    }

    void EnsureBar()
    {
        // Runs once; later calls keep the row that already exists.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        var host = root.Q("central-tool-settings");
        // Falls back from the settings host to the viewport overlay, then to #app, then to the
        // document root.
        if (host == null) host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "palette-match-options";
        // The full-width row ignores picking so its empty sides let clicks through; the inner
        // panel still receives them.
        barRoot.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = panel.style.paddingRight = 8f;
        panel.style.paddingTop = panel.style.paddingBottom = 5f;
        panel.style.height = 48f;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius =
            panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 10f;
        var borderC = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = panel.style.borderBottomWidth =
            panel.style.borderLeftWidth = panel.style.borderRightWidth = 1f;
        panel.style.borderTopColor = panel.style.borderBottomColor =
            panel.style.borderLeftColor = panel.style.borderRightColor = borderC;

        panel.Add(MakeLabel("Edges"));

        ditherSeg = new SegmentedControl(theme);
        ditherSeg.autoWidth = true;
        // Values are always "0", "1" or "2", so int.Parse succeeds; the sync afterwards updates
        // the strength chip's grayed state.
        ditherSeg.onChange = v => { if (tool != null) tool.SetDitherMode(int.Parse(v)); SyncFromTool(); };
        var ditherOptions = new System.Collections.Generic.List<SegmentedControl.Option> {
            new SegmentedControl.Option { value = "0", label = "None",
                tooltip = "Every pixel becomes its nearest color. Flat, posterized areas - the look of a hand-painted model with no blending." },
            new SegmentedControl.Option { value = "1", label = "Dither",
                tooltip = "Error diffusion (Floyd-Steinberg). A color you do not have becomes a fine speckle of colors you do, so gradients survive." },
            new SegmentedControl.Option { value = "2", label = "Pattern",
                tooltip = "Ordered (Bayer) dither. A regular crosshatch instead of speckle - reads like stippling or hatching." } };
        // With no tool, the control starts on "1", Dither.
        int dm = tool != null ? tool.ditherMode : 1;
        var ditherRow = ditherSeg.Build(ditherOptions, dm.ToString());
        ditherRow.style.marginLeft = 6f;
        ditherRow.style.marginRight = 8f;
        panel.Add(ditherRow);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 140f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        // The chip works in percent while the tool stores a fraction: a strength of 0.8 shows as
        // 80%, and dragging to 45 calls SetStrength(0.45). With no tool it shows 80.
        strengthChip = chipBar.BuildChip("Strength", 0f, 100f,
            () => tool != null ? tool.strength * 100f : 80f,
            v => { if (tool != null) tool.SetStrength(v / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "How hard the dither works. 0 is the same as None; 100 is full error diffusion or the full pattern swing.");
        // A snap step of 1 keeps the value on whole percents.
        chipBar.SetChipSnapStep(strengthChip, 1f);
        strengthChip.style.marginLeft = 2f;
        strengthChip.style.marginRight = 8f;
        panel.Add(strengthChip);
        chipBar.EnsurePopup();

        panel.Add(MakeDivider());

        moreBtn = MakeButton("More...", "Match space, serpentine scan, alpha cutoff, pattern spread, gradient swatches, the palette being used, and Revert - in the side panel. Click again to close it.");
        moreBtn.style.unityFontStyleAndWeight = FontStyle.Normal;
        moreBtn.clicked += ToggleOptionsPanel;
        panel.Add(moreBtn);

        barRoot.Add(panel);
        host.Add(barRoot);
        // Built hidden; SetVisible is what shows it.
        barRoot.style.display = DisplayStyle.None;
        SyncFromTool();
    }

    Label MakeLabel(string text)
    {
        return new Label(text) { style = { color = BarText, unityTextAlign = TextAnchor.MiddleLeft }, pickingMode = PickingMode.Ignore };
    }

    VisualElement MakeDivider()
    {
        return new VisualElement()
        {
            style =
            {
                width = 1, height = 22,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                marginLeft = 2, marginRight = 2,
            },
            pickingMode = PickingMode.Ignore,
        };
    }

    Button MakeButton(string text, string tooltip)
    {
        var b = new Button();
        b.text = text;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 28f;
        b.style.marginLeft = 0f;
        b.style.marginRight = 6f;
        b.style.marginTop = 0f;
        b.style.marginBottom = 0f;
        b.style.unityFontStyleAndWeight = FontStyle.Bold;
        return b;
    }

    void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        // The row lives under a host element outside this component, so it is detached explicitly
        // on destroy.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    // The icon imported from palettematch.png. The runtime fallback hand-draws a
    // similar layout, so a missing asset never shows a generic placeholder.
    static Texture2D iconFallback;
    /// <summary>
    /// Prefers the imported asset; the fallback is built once and kept in a static for later calls.
    /// </summary>
    public static Texture2D PaletteMatchIcon()
    {
        // Filename-based lookup.
        var icon = Resources.Load<Texture2D>("Icons/palettematch");
        if (icon != null) return icon;

        // A 3x3 grid of cells: solid top row, checkered middle row, outlined
        // bottom row.
        if (iconFallback != null) return iconFallback;
        iconFallback = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        var px = new Color32[64 * 64];
        Color32 W = new Color32(255, 255, 255, 255);
        const int c = 16, g = 4, o = 6;
        for (int gy = 0; gy < 3; gy++)
        {
            for (int gx = 0; gx < 3; gx++)
            {
                // With cell 16, gap 4 and offset 6, cells start at 6, 26 and 46, so the last cell
                // ends at 62 inside the 64-pixel texture.
                int x0 = o + gx * (c + g), y0 = o + gy * (c + g);
                for (int yy = 0; yy < c; yy++)
                    for (int xx = 0; xx < c; xx++)
                    {
                        bool on = true;
                        // The middle row alternates 4x4 blocks: for example xx=5, yy=1 gives 1+0,
                        // which is odd, so it is off. In the other rows the cell's outermost
                        // pixels stay on; inside them the first row stays solid and the last keeps
                        // only a 2-pixel border.
                        if (gy == 1) on = (((xx >> 2) + (yy >> 2)) % 2) == 0; // featured checker
                        else if (xx > 0 && xx < c - 1 && yy > 0 && yy < c - 1)
                            on = gy == 0 || xx < 2 || xx > c - 3 || yy < 2 || yy > c - 3;
                        if (on) px[(y0 + yy) * 64 + (x0 + xx)] = W;
                    }
            }
        }
        // Apply uploads the pixel array so the texture can be drawn.
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }
}
