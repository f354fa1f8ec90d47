/*
 * Builds a UI Toolkit option row for the Print Slice tool on first show and parents it under a
 * host element it finds by name. The row holds an axis dropdown, two numeric chips made through
 * PopupChipBar, and buttons that call the tool. SetVisible is the entry point: it builds the row,
 * then shows or hides it, and Update runs the chip bar's per-frame logic only while the row is
 * visible. Every edit writes straight into the settings asset's fields, then Changed passes it on.
 * PrintSliceIcon is static and does not depend on the row.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The chip bar shown while the Print Slice tool is active: Cut direction / Pieces / Position chips, and Slice / Lay Flat /
/// Slice + Lay Flat / More... / Export STL buttons. "More..." toggles PrintSliceOptionsPanel with the rest. It edits the
/// PrintSliceSettings asset, so the bar and the panel always read and write the same numbers.
///
/// Built entirely from code; the bar is created on first show.
/// </summary>
public class PrintSliceOptionBar : MonoBehaviour
{
    /// <summary>
    /// Needed to build anything: EnsureBar gives up while this, its root element or settings is
    /// null.
    /// </summary>
    public UIDocument uiDocument;
    /// <summary>
    /// May be left unset; EnsureBar and SyncToggle look for one in the scene, inactive objects
    /// included.
    /// </summary>
    public UIThemeController theme;
    /// <summary>
    /// When null, the action buttons do nothing and Changed only saves the settings asset.
    /// </summary>
    public PrintSliceTool tool;
    public PrintSliceSettings settings;
    public PrintSliceOptionsPanel optionsPanel;

    /// <summary>
    /// Stays null until EnsureBar succeeds, so it also marks whether the row has been built.
    /// </summary>
    private VisualElement barRoot;
    private PopupChipBar chipBar;                  // the shared chip plumbing
    private DarkDropdown axisDrop;
    private Button moreBtn;
    private bool visible;
    /// <summary>
    /// The options panel's open state as of the last Update, so the More... button is restyled only
    /// when that state changes.
    /// </summary>
    private bool lastOpen;
    /// <summary>
    /// Static, so every instance shares one generated icon. It is used only when the Resources
    /// asset is missing.
    /// </summary>
    private static Texture2D iconCache;

    /// <summary>
    /// The row is built before its display is set, so the first show creates it and then makes it
    /// visible.
    /// </summary>
    public void SetVisible(bool on)
    {
        visible = on;
        if (on)
        {
            EnsureBar();
        }
        if (barRoot != null)
        {
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (!on)
        {
            if (chipBar != null)
            {
                chipBar.ClosePopup();
            }
            if (axisDrop != null)
            {
                axisDrop.ClosePopup();
            }
            return;
        }
        SyncFromTool();
    }

    // Refresh the chips (button faces) from the settings asset.
    public void SyncFromTool()
    {
        if (settings == null)
        {
            return;
        }
        // Only pushes the asset's axis into the dropdown when the two differ.
        if (axisDrop != null && axisDrop.GetIndex() != settings.Axis())
        {
            axisDrop.SetIndex(settings.Axis());
        }
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }
    }

    private void Update()
    {
        if (!visible)
        {
            return;
        }
        if (chipBar != null && barRoot != null)
        {
            // the shared chip logic
            chipBar.Tick(barRoot);
        }
        // A null options panel counts as closed.
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        if (open != lastOpen)
        {
            lastOpen = open;
            // Runs on both open and close, and always passes false, so the accent styling is
            // cleared either way. Opening also redraws the panel from the current settings.
            SyncToggle(moreBtn, false);
            if (open)
            {
                optionsPanel.Refresh();
            }
        }
    }

    // Any option change goes to the tool, or just saves the asset when there is no tool.
    private void Changed()
    {
        if (tool != null)
        {
            tool.SettingsChanged();
        }
        else if (settings != null)
        {
            settings.Save();
        }
    }

    /// <summary>
    /// If the document or settings is missing, this returns with barRoot still null, so the next
    /// SetVisible(true) tries again.
    /// </summary>
    private void EnsureBar()
    {
        if (barRoot != null)
        {
            return;
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null || settings == null)
        {
            return;
        }
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
        VisualElement root = uiDocument.rootVisualElement;
        // Uses the central tool-settings slot when it exists. Otherwise it falls back to the
        // viewport overlay, then the app element, then the document root.
        VisualElement host = root.Q("central-tool-settings");
        if (host == null)
        {
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        }

        barRoot = new VisualElement();
        barRoot.name = "printslice-options";
        // The full-width row ignores the pointer, so clicks on its empty sides reach the viewport
        // beneath. The panel and its controls still take clicks.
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

        // Cut direction - X/Y/Z, which axis of the model the cutter slices along
        axisDrop = new DarkDropdown();
        axisDrop.name = "printslice-axis-dropdown";
        axisDrop.theme = theme;
        axisDrop.valuePrefix = "Cut: ";
        axisDrop.SetChoices(new List<string>(PrintSliceSettings.AxisNames));
        axisDrop.SetRowTooltips(new List<string>(PrintSliceSettings.AxisTips));
        axisDrop.SetIndex(settings.Axis());
        axisDrop.style.width = 190f;
        axisDrop.style.flexShrink = 0f;
        axisDrop.tooltip = "Cut: which way the model is cut apart. The orange sheets show the cuts.";
        axisDrop.onIndexChanged += i =>
        {
            // Clamps the index into the three axes, so a 3 is stored as 2.
            settings.axis = Mathf.Clamp(i, 0, 2);
            Changed();
        };
        panel.Add(axisDrop);
        panel.Add(MakeDivider());

        // The chip runs from 2 to piecesMax. A dragged 3.6 is rounded to 4 and then clamped into
        // that range.
        panel.Add(chipBar.BuildChip("Pieces", 2, settings.piecesMax, () => settings.pieces, v =>
        {
            settings.pieces = Mathf.Clamp(Mathf.RoundToInt(v), 2, settings.piecesMax);
            Changed();
        }, v => Mathf.RoundToInt(v).ToString(), "Pieces: how many pieces the model is cut into along the Cut direction (evenly spaced cuts)."));

        panel.Add(chipBar.BuildChip("Position", -45f, 45f, () => settings.offsetPct, v =>
        {
            // Snaps to half-percent steps: 12.3 becomes 24.6 when doubled, rounds to 25, and is
            // stored as 12.5. The label shows "+12.5%", "0%" or "-3%".
            settings.offsetPct = Mathf.Round(v * 2f) * 0.5f;
            Changed();
        }, v => (v > 0 ? "+" : "") + v.ToString("0.#") + "%", "Position: slides every cut along the Cut direction, in % of the model's length. 0 = evenly spaced."));

        Button sliceBtn = MakeButton("Slice", "Cuts the whole model at the orange sheets. Every cut is closed with a flat face, so each piece is a solid. The pieces move apart a little (Spread, in More...) so you can see the cut. Ctrl+Z undoes it.");
        sliceBtn.clicked += () => { if (tool != null) tool.Slice(); };
        panel.Add(sliceBtn);
        panel.Add(MakeDivider());

        Button layFlatBtn = MakeButton("Lay Flat", "Turns every piece onto a flat face (its cut face first) and sets the pieces out in rows on the bed, with the Gap between them. Works on any model made of loose pieces. Face Down, Gap and the bed size are in More...");
        layFlatBtn.clicked += () => { if (tool != null) tool.LayFlat(); };
        panel.Add(layFlatBtn);

        Button sliceAndFlatBtn = MakeButton("Slice + Lay Flat", "Slice, then Lay Flat, in one press (one undo).");
        sliceAndFlatBtn.clicked += () => { if (tool != null) tool.SliceAndLayFlat(); };
        panel.Add(sliceAndFlatBtn);
        panel.Add(MakeDivider());

        moreBtn = MakeButton("More...", "Spread, Show Cut Planes, which face goes down, Turn To Fit, the Gap between pieces and the bed size, in the right sidebar.");
        moreBtn.clicked += () => { if (optionsPanel != null) optionsPanel.Toggle(); };
        panel.Add(moreBtn);

        Button exportBtn = MakeButton("Export STL...", "The Export window with STL picked (millimeters), ready for your slicer.");
        exportBtn.clicked += () => { if (tool != null) tool.OpenExportStl(); };
        panel.Add(exportBtn);

        // The chip popup is set up once every chip exists, before the row is attached to the host.
        chipBar.EnsurePopup();

        barRoot.Add(panel);
        host.Add(barRoot);
        // The row is built hidden. SetVisible, which runs right after this, decides whether it
        // shows.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Turning on adds the accent classes and, when a theme is found, inline accent colors. Turning
    /// off removes the classes and resets the inline colors to StyleKeyword.Null, so the stylesheet
    /// colors apply again.
    /// </summary>
    private void SyncToggle(Button b, bool on)
    {
        if (b == null)
        {
            return;
        }
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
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
    /// A rounded, dark, translucent row container with a thin light border. The alpha sets how
    /// see-through the background is.
    /// </summary>
    private static VisualElement MakePanel(float alpha)
    {
        VisualElement p = new VisualElement();
        p.style.flexDirection = FlexDirection.Row;
        p.style.alignItems = Align.Center;
        p.style.paddingLeft = 8f;
        p.style.paddingRight = 8f;
        p.style.paddingTop = 5f;
        p.style.paddingBottom = 5f;
        p.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        p.style.borderTopLeftRadius = 10f;
        p.style.borderTopRightRadius = 10f;
        p.style.borderBottomLeftRadius = 10f;
        p.style.borderBottomRightRadius = 10f;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        p.style.borderTopWidth = 1f;
        p.style.borderBottomWidth = 1f;
        p.style.borderLeftWidth = 1f;
        p.style.borderRightWidth = 1f;
        p.style.borderTopColor = border;
        p.style.borderBottomColor = border;
        p.style.borderLeftColor = border;
        p.style.borderRightColor = border;
        return p;
    }

    /// <summary>
    /// Each button uses the shared toolbar classes and a 6 px right margin that spaces it from the
    /// next control.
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
    /// A thin vertical rule that ignores the pointer. It separates groups of controls in the row.
    /// </summary>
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

    /// <summary>
    /// Reapplies theme colors and values to the chips and clears the More... button's accent.
    /// Before the row exists, only the null check on the button runs.
    /// </summary>
    public void RefreshTheme()
    {
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }
        SyncToggle(moreBtn, false);
    }

    /// <summary>
    /// The Print Slice tool's icon. Uses the Resources asset "Icons/printslice" when it is there; otherwise draws a white
    /// 64x64 icon on transparent at runtime (two outlined blocks, a bar and a dashed cut line) and caches it.
    /// </summary>
    public static Texture2D PrintSliceIcon()
    {
        // The asset is looked up on every call, so once it exists it takes priority over any
        // cached drawn icon.
        Texture2D loaded = Resources.Load<Texture2D>("Icons/printslice");
        if (loaded != null)
        {
            return loaded;
        }
        if (iconCache != null)
        {
            return iconCache;
        }
        // The texture has no mipmaps. The pixel array starts fully transparent, and only the
        // shapes below are set to white.
        iconCache = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[64 * 64];
        Color32 white = new Color32(255, 255, 255, 255);
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Unity's pixel arrays start at the bottom row, so the three-row bar sits 8 to 10
                // pixels up from the bottom.
                bool handle = y >= 8 && y <= 10 && x >= 6 && x <= 57;
                bool knifeOutline = Outline(x, y, 10, 16, 27, 48);
                bool bladeOutline = Outline(x, y, 36, 16, 53, 48);
                // A 2-pixel-wide dashed line: (y / 4) % 2 keeps rows 12-15, 20-23 and so on, and
                // skips 16-19 and 24-27.
                bool slash = x >= 31 && x <= 32 && y >= 12 && y <= 56 && (y / 4) % 2 == 0;
                if (handle || knifeOutline || bladeOutline || slash)
                {
                    pixels[y * 64 + x] = white;
                }
            }
        }
        iconCache.SetPixels32(pixels);
        iconCache.Apply();
        return iconCache;
    }

    /// <summary>
    /// True for pixels inside the inclusive rectangle that lie within 3 pixels of any of its edges.
    /// For the left block, x = 12 is on the edge (12 - 10 = 2), while x = 13 is inside and only
    /// drawn near the top or bottom.
    /// </summary>
    private static bool Outline(int x, int y, int x0, int y0, int x1, int y1)
    {
        if (x < x0 || x > x1 || y < y0 || y > y1)
        {
            return false;
        }
        return x - x0 < 3 || x1 - x < 3 || y - y0 < 3 || y1 - y < 3;
    }

    private void OnDestroy()
    {
        // Closes the dropdown popup and detaches the row from its host, so nothing built here
        // stays in the document after this component goes away.
        if (axisDrop != null)
        {
            axisDrop.ClosePopup();
        }
        if (barRoot != null && barRoot.parent != null)
        {
            barRoot.parent.Remove(barRoot);
        }
    }
}
