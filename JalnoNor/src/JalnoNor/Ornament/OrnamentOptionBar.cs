/*
 * Builds and drives the ornament tool's options bar. On the first SetVisible(true), EnsureBar
 * creates a row under the first host element it finds; the row holds the style dropdown, a Size
 * chip and buttons that call into the controller, the options panel and the tools panel. Edits
 * made in the bar are written to settings and then passed to Changed, which either hands them to
 * the tool or saves them directly. While the bar is visible, Update polls the options panel and
 * the controller every frame, and it restyles or relabels the More, Light Preview and Light Shell
 * buttons only when a polled state flips. SyncFromTool and RefreshTheme pull values and theme
 * colors back into the bar after they change elsewhere, and OrnamentIcon supplies the toolbar
 * icon.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.Ornament {

// Ornament Options is an additive top bar just under the title bar: the Style
// dropdown, a Size number drag, Rebuild, the Light Shell buttons, Print Slice
// and More.
public class OrnamentOptionBar : MonoBehaviour {
    public UIDocument uiDocument;
    public UIThemeController theme;
    public OrnamentTool tool;
    public OrnamentController controller;
    public OrnamentSettings settings;
    public OrnamentOptionsPanel optionsPanel;
    public ToolsPanel toolsPanel;

    /// <summary>
    /// Stays null until EnsureBar succeeds. Every method that touches the bar checks it, because
    /// EnsureBar returns early when there is no UIDocument, root element or settings.
    /// </summary>
    VisualElement barRoot;
    PopupChipBar chipBar;
    DarkDropdown styleDrop;
    Button moreBtn;
    Button previewBtn;
    Button shellBtn;
    /// <summary>
    /// visible gates Update. The three last flags hold the state the bar last showed, so Update
    /// restyles a button only when that state changes, not on every frame.
    /// </summary>
    bool visible;
    bool lastOpen;
    bool lastPreview;
    bool lastShell;

    /// <summary>
    /// EnsureBar runs before the display is set because it leaves a new bar hidden. Hiding also
    /// closes the chip and dropdown popups so they do not stay open after the bar is gone.
    /// </summary>
    public void SetVisible(bool on) {
        visible = on;
        if (on) EnsureBar();
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on) {
            if (chipBar != null) chipBar.ClosePopup();
            if (styleDrop != null) styleDrop.ClosePopup();
        } else {
            SyncFromTool();
        }
    }

    // settings.style can be changed elsewhere, so it can drift from the dropdown.
    public void SyncFromTool() {
        if (settings == null) return;
        // The index is set only when it differs, so a style that already matches leaves the
        // dropdown untouched.
        if (styleDrop != null && styleDrop.GetIndex() != settings.style)
            styleDrop.SetIndex(settings.style);
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    void Update() {
        if (!visible) return;
        if (chipBar != null && barRoot != null) chipBar.Tick(barRoot);
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        // This is an edge check. lastOpen starts false, so the first time the panel opens it is
        // refreshed once, and again on each later reopen, but not on every frame while it stays
        // open.
        if (open != lastOpen) {
            lastOpen = open;
            SyncToggle(moreBtn, false);
            if (open) optionsPanel.Refresh();
        }
        bool lit = controller != null && controller.LightPreviewShowing();
        if (lit != lastPreview) {
            lastPreview = lit;
            SyncToggle(previewBtn, lit);
        }
        // The button reads Update Shell only when an ornament is loaded and is a shell. lastShell
        // starts false to match the Light Shell label set in EnsureBar.
        bool shell = controller != null && controller.IsOrnamentLoaded() && controller.isShell;
        if (shell != lastShell) {
            lastShell = shell;
            if (shellBtn != null) shellBtn.text = shell ? "Update Shell" : "Light Shell";
        }
    }

    /// <summary>
    /// Prefers the tool's own handling of a settings change. With no tool, the settings are only
    /// saved.
    /// </summary>
    void Changed() {
        if (tool != null) tool.SettingsChanged();
        else if (settings != null) settings.Save();
    }

    void EnsureBar() {
        if (barRoot != null) return;
        // Returns with barRoot still null, so a later SetVisible(true) tries again.
        if (uiDocument == null || uiDocument.rootVisualElement == null || settings == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        var root = uiDocument.rootVisualElement;
        // Centered under the title bar, like every other tool's options bar.
        var host = root.Q("central-tool-settings")
                ?? root.Q("viewport-overlay")
                ?? root.Q("app")
                ?? root;

        barRoot = new VisualElement();
        barRoot.name = "ornament-options";
        // The row itself lets pointer events pass through, while its children still receive them.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var bar = MakePanel(0.92f);
        bar.style.height = 48;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 120f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // The styles by name, with their tips as row tooltips.
        var choices = new System.Collections.Generic.List<string>();
        var tips = new System.Collections.Generic.List<string>();
        for (int i = 0; i < OrnamentStyles.Count; i++) {
            choices.Add(OrnamentStyles.Get(i).name);
            tips.Add(OrnamentStyles.Get(i).tip);
        }
        styleDrop = new DarkDropdown();
        styleDrop.name = "ornament-style-dropdown";
        styleDrop.theme = theme;
        styleDrop.valuePrefix = "Style: ";
        styleDrop.SetChoices(choices);
        styleDrop.SetRowTooltips(tips);
        styleDrop.SetIndex(settings.style);
        styleDrop.style.width = 190;
        styleDrop.style.flexShrink = 0;
        styleDrop.tooltip = "Style: the shape of the ornament. Picking one rebuilds it at once and carries your paint over.";
        // With a controller, the style change goes through it. Without one, the index is passed
        // through OrnamentStyles.Clamp before it is stored and saved.
        styleDrop.onIndexChanged += (i) => {
            if (controller != null) controller.SetStyle(i);
            else { settings.style = OrnamentStyles.Clamp(i); Changed(); }
        };
        bar.Add(styleDrop);
        bar.Add(MakeDivider());

        // The chip ranges from sizeMinMm to sizeMaxMm. A dragged value of 42.6 is stored as 43 and
        // shown as "43 mm". Only settings change here; the model changes when Rebuild is pressed.
        bar.Add(chipBar.BuildChip("Size", settings.sizeMinMm, settings.sizeMaxMm, () => settings.sizeMm, (v) => {
            settings.sizeMm = Mathf.Round(v);
            Changed();
        }, (v) => Mathf.RoundToInt(v) + " mm",
        "Size: how wide the ornament's body is, in millimeters - its real size, so an STL export prints this big. Press Rebuild to apply."));

        var rebuild = MakeButton("Rebuild", "The ornament again with the current Size and settings. Your paint is carried over (flattened into one layer).");
        rebuild.clicked += () => { if (controller != null) controller.Rebuild(); };
        bar.Add(rebuild);
        bar.Add(MakeDivider());

        // The Light Shell: a hollow print whose wall thickness follows the
        // picture, lit from inside with Light Preview.
        shellBtn = MakeButton("Light Shell", "Turns the painted ornament into a hollow print whose WALL THICKNESS follows the picture: bright = thin, dark = thick. Lit from inside, the picture shows with depth. Put a grayscale photo on the ornament first. Press again after painting more to rebuild it. More... has the wall sizes and Back To Ornament.");
        shellBtn.clicked += () => { if (controller != null) controller.MakeShell(); };
        bar.Add(shellBtn);
        previewBtn = MakeButton("Light Preview", "Shows the Light Shell as it will look with a light inside: thin wall glows, thick wall is dark. Turn it off to see and paint the shell itself.");
        previewBtn.clicked += () => {
            if (controller == null) return;
            // Without a loaded shell, the click only posts a hint (when the tool has a status bar)
            // and changes nothing else.
            if (!controller.IsOrnamentLoaded() || !controller.isShell) {
                if (tool != null && tool.statusBar != null)
                    tool.statusBar.SetStatus("Light Preview shows a Light Shell lit from inside - press Light Shell first.");
                return;
            }
            // Toggles by reading the controller's current state rather than a local flag. Update
            // then sees the change and restyles the button.
            controller.SetLightPreview(!controller.LightPreviewShowing());
        };
        bar.Add(previewBtn);
        bar.Add(MakeDivider());

        // Cutting the finished ornament into printable pieces is its own tool.
        var slice = MakeButton("Print Slice", "Picks the Print Slice tool: cut the model into pieces for printing and lay them flat on the bed.");
        slice.clicked += () => {
            // The tools panel is looked up lazily, including inactive objects, and kept once
            // found.
            if (toolsPanel == null) toolsPanel = Object.FindObjectOfType<ToolsPanel>(true);
            if (toolsPanel != null) toolsPanel.SelectPrintSlice();
        };
        bar.Add(slice);

        moreBtn = MakeButton("More...", "Every ornament setting (base color, neck, cap, hanger loop, detail, texture) and the Light Shell's wall (thinnest, thickest, relief side, invert, contrast, detail) in the right sidebar.");
        moreBtn.clicked += () => { if (optionsPanel != null) optionsPanel.Toggle(); };
        bar.Add(moreBtn);

        chipBar.EnsurePopup();
        barRoot.Add(bar);
        host.Add(barRoot);
        // The new bar starts hidden. SetVisible sets it to Flex right after this method returns.
        barRoot.style.display = DisplayStyle.None;
        // These values match the Light Shell label and the unstyled preview button, so Update's
        // first check restyles only if the controller already shows a shell or a preview.
        lastShell = false;
        lastPreview = false;
    }

    // The on state (an open panel, a running preview) must read on the bar, which
    // otherwise shows no selected state at all.
    void SyncToggle(Button b, bool on) {
        // The classes and the inline colors are set together. Turning off clears the inline values
        // with StyleKeyword.Null so stylesheet rules apply again. Without a theme, only the
        // classes change.
        if (b == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        if (on) {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            if (theme != null) {
                b.style.backgroundColor = theme.GetAccentFill();
                b.style.color = theme.GetAccentVivid();
            }
        } else {
            b.RemoveFromClassList("accent-fill");
            b.RemoveFromClassList("accent-fg");
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    /// <summary>
    /// Builds a rounded, bordered dark panel. alpha sets only the background's opacity; the options
    /// bar uses 0.92.
    /// </summary>
    static VisualElement MakePanel(float alpha) {
        var p = new VisualElement();
        var s = p.style;
        s.flexDirection = FlexDirection.Row;
        s.alignItems = Align.Center;
        s.paddingLeft = 8;
        s.paddingRight = 8;
        s.paddingTop = 5;
        s.paddingBottom = 5;
        s.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        s.borderTopLeftRadius = 10;
        s.borderTopRightRadius = 10;
        s.borderBottomLeftRadius = 10;
        s.borderBottomRightRadius = 10;
        var br = new Color(1f, 1f, 1f, 0.14f);
        s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1;
        s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = br;
        return p;
    }

    static Button MakeButton(string label, string tooltip) {
        var b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        var s = b.style;
        s.height = 28;
        s.marginLeft = 0;
        // Only a right margin is set, which spaces the buttons along the row.
        s.marginRight = 6;
        s.marginTop = 0;
        s.marginBottom = 0;
        return b;
    }

    static VisualElement MakeDivider() {
        return new VisualElement {
            pickingMode = PickingMode.Ignore,
            style = {
                width = 1, height = 22,
                marginLeft = 8, marginRight = 8,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f)
            }
        };
    }

    /// <summary>
    /// Reapplies the current theme: the chip colors and values, and the toggle styling, whose
    /// inline colors came from the theme at the last SyncToggle.
    /// </summary>
    public void RefreshTheme() {
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        SyncToggle(moreBtn, false);
        SyncToggle(previewBtn, controller != null && controller.LightPreviewShowing());
    }

    // A texture at Resources/Icons/ornament wins; until there is one, the icon is
    // drawn in white: a ring, a waist below it, a small lower bulge and a small
    // arc off the ring. One color, as every toolbar icon must be.
    static Texture2D iconCache;
    /// <summary>
    /// The Resources texture is checked on every call and wins even over an icon that was already
    /// drawn. The drawn icon is made once and then cached.
    /// </summary>
    public static Texture2D OrnamentIcon() {
        var loaded = Resources.Load<Texture2D>("Icons/ornament");
        if (loaded != null) return loaded;
        if (iconCache != null) return iconCache;
        iconCache = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        var px = new Color32[64 * 64];
        var white = new Color32(255, 255, 255, 255);
        // Every shape is measured from column 31.5, with the ring centered on row 25.
        float cx = 31.5f, capCy = 25f;
        for (int row = 0; row < 64; row++) {
            for (int x = 0; x < 64; x++) {
                float dx = x - cx, dy = row - capCy;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // A pixel is on the ring when its distance from the center is 18 to 21. For
                // example, (31, 5) is about 20.0 away, so it is white.
                bool cap = d >= 18f && d <= 21f;
                // The waist is a plain rectangle, columns 26 to 37 by rows 45 to 51.
                bool boty = x >= 26 && x <= 37 && row >= 45 && row <= 51;
                float gx = x - cx, gy = row - 56f;               // lower bulge
                float g = Mathf.Sqrt(gx * gx + gy * gy);
                // The bulge is a band of radius 3.5 to 5.5 around (31.5, 56), cut to rows 51 and
                // above.
                bool body = g >= 3.5f && g <= 5.5f && row >= 51;
                float hx = dx + 7f, hy = dy - 7f;
                float h = Mathf.Sqrt(hx * hx + hy * hy);
                // The small arc is centered at (24.5, 32). The tests hx < 0 and hy > 0 keep only
                // the quarter with lower columns and higher rows.
                bool ring = h >= 5f && h <= 6.8f && hx < 0 && hy > 0;
                // Pixels that are not set keep the Color32 default, which is fully transparent.
                if (cap || boty || body || ring)
                    px[row * 64 + x] = white;
            }
        }
        iconCache.SetPixels32(px);
        // Apply uploads the pixel array to the texture so the drawn shapes show.
        iconCache.Apply();
        return iconCache;
    }

    void OnDestroy() {
        // Closes the dropdown popup and detaches the bar so it does not outlive the component.
        if (styleDrop != null) styleDrop.ClosePopup();
        if (barRoot != null && barRoot.parent != null)
            barRoot.parent.Remove(barRoot);
    }
}
}
