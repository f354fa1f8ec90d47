using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Strata's option bar, shown while Strata owns the tool:
///
///   [ New Terrain ]  |  [ Level ] [ Raise ] [ Lower ]  |  [ Terrace ]  [ Steps ]  |  [ Close Loop ]  |
///   [ Top View ]  [ Generate ]  [ More... ]
///
/// Level is a chip with the selected shape's level (or the level new shapes start at), Raise and
/// Lower step it by one, Terrace toggles concentric pads for the selected shape and Steps sets how
/// many, Close Loop joins the selected shape's last dot to its first, Top View looks down on the
/// terrain, Generate puts every shape on the terrain, and More... toggles the options panel.
/// </summary>
public class StrataOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;

    /// <summary>Theme controller. (Found at runtime when unset.)</summary>
    public UIThemeController theme;

    public StrataTool tool;
    public StrataOptionsPanel optionsPanel;

    private VisualElement barRoot;
    private PopupChipBar chipBar;
    private Button moreBtn;
    private Button loopBtn;
    private Button terraceBtn;
    private bool lastTerrace;

    private bool visible;
    private bool lastOpen;
    private bool lastLoop;

    /// <summary>Show the bar while Strata owns the tool; hide it (and its chip popup) otherwise.</summary>
    public void SetVisible(bool on)
    {
        // visible is set before the early return, so Update stops ticking as soon as the bar is
        // hidden.
        visible = on;
        // The bar is built lazily on first show. If the UIDocument has no root yet, EnsureBar
        // returns with barRoot still null, and the next SetVisible(true) tries again.
        if (on) EnsureBar();
        if (barRoot != null)
        {
            barRoot.style.display = on
                ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (!on)
        {
            // Hiding the bar also closes any open chip popup, so no slider is left floating
            // without its chip.
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }
        // Values are pulled from the tool only when the bar is shown, so edits made while hidden
        // show up on the next show.
        SyncFromTool();
    }

    /// <summary>Refresh the chips and toggles from the tool.</summary>
    public void SyncFromTool()
    {
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }
        lastLoop = tool != null && tool.SelectedClosed();
        SyncToggle(loopBtn, lastLoop);
        lastTerrace = tool != null && tool.ShownTerrace();
        SyncToggle(terraceBtn, lastTerrace);
    }

    private void Update()
    {
        if (!visible) return;
        if (chipBar != null && barRoot != null) chipBar.Tick(barRoot);
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        if (open != lastOpen)
        {
            lastOpen = open;
            // More... is reset to unlit whenever the panel opens or closes, so it never keeps an
            // accent tint. The panel's own state is only tracked to spot that change.
            SyncToggle(moreBtn, false);
        }
        // Close Loop / Terrace follow the selected shape, which changes under the bar.
        bool loop = tool != null && tool.SelectedClosed();
        if (loop != lastLoop)
        {
            lastLoop = loop;
            SyncToggle(loopBtn, loop);
        }
        bool terrace = tool != null && tool.ShownTerrace();
        if (terrace != lastTerrace)
        {
            lastTerrace = terrace;
            SyncToggle(terraceBtn, terrace);
        }
        // New Terrain and its divider only show while the tool has no terrain.
        int hasTerrain = tool != null && tool.HasTerrain() ? 1 : 0;
        if (hasTerrain != lastTerrain)
        {
            lastTerrain = hasTerrain;
            DisplayStyle showIt = hasTerrain == 1 ? DisplayStyle.None : DisplayStyle.Flex;
            if (newTerrainBtn != null) newTerrainBtn.style.display = showIt;
            if (newTerrainDivider != null) newTerrainDivider.style.display = showIt;
        }
    }

    private Button newTerrainBtn;
    private VisualElement newTerrainDivider;
    /// <summary>
    /// A tri-state int rather than a bool, so "not yet applied" (-1) differs from both real states.
    /// </summary>
    private int lastTerrain = -1;

    private void EnsureBar()
    {
        // Building is one-shot. The rest of this method assumes no earlier elements exist, and a
        // second pass would add a duplicate bar.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // The central tool-settings slot first; the overlay roots are fallbacks for other layouts.
        VisualElement parent = root.Q("central-tool-settings")
                            ?? root.Q("viewport-overlay")
                            ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "strata-options";
        // Ignoring picks on barRoot lets clicks in its empty space reach the viewport, while the
        // panel and buttons keep their default picking.
        barRoot.pickingMode = PickingMode.Ignore;   // transparent margins pass clicks to the viewport
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement panel = MakePanel(0.92f);
        panel.style.height = 48f;

        newTerrainBtn = MakeButton("New Terrain",
            "Strata draws on a terrain. This builds a new flat one (it replaces the loaded model - click twice).");
        newTerrainBtn.clicked += OnNewTerrainClicked;
        panel.Add(newTerrainBtn);
        newTerrainDivider = MakeDivider();
        panel.Add(newTerrainDivider);

        // The shape level as a chip: name over value, with the slider popup.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 96f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        VisualElement chip = chipBar.BuildChip("Level", 0f, 20f,
            ChipGetLevel,
            ChipSetLevel,
            v => Mathf.RoundToInt(v).ToString(),
            "Level: how many steps up the SELECTED shape stands (0 = the ground, up to 20). With no shape selected, the level a new shape on open ground starts at; a shape drawn inside another starts one above it. Press Generate to put it on the terrain.");
        chipBar.SetChipSnapStep(chip, 1f);
        panel.Add(chip);

        Button raiseBtn = MakeButton("Raise", "Bump the selected shape up one level (to the next stratum).");
        raiseBtn.clicked += OnRaiseClicked;
        panel.Add(raiseBtn);
        Button lowerBtn = MakeButton("Lower", "Drop the selected shape down one level.");
        lowerBtn.clicked += OnLowerClicked;
        panel.Add(lowerBtn);

        panel.Add(MakeDivider());

        // Terrace and Close Loop edit the selected shape; both light while on.
        terraceBtn = MakeButton("Terrace", "Terrace: the selected shape becomes concentric steps instead of one flat area - Steps rings, each an even share of the way in from the outline, climbing from the ground around it up to its Level in the middle (a Level below the ground around it steps DOWN: a pit or amphitheater). Lit = terrace. With no shape selected, it sets what new shapes start as. Press Generate to see it.");
        terraceBtn.clicked += OnTerraceClicked;
        panel.Add(terraceBtn);

        VisualElement stepsChip = chipBar.BuildChip("Steps", 1f, 20f,
            SelGetSteps,
            SelSetSteps,
            v => Mathf.RoundToInt(v).ToString(),
            "Steps: how many concentric terrace rings a Terrace shape has between its outline and its middle. The middle stands at the shape's Level; each ring is an even share of the climb.");
        chipBar.SetChipSnapStep(stepsChip, 1f);
        panel.Add(stepsChip);

        panel.Add(MakeDivider());

        loopBtn = MakeButton("Close Loop", "Close the gap between the selected shape's last dot and its first with the curve (lit = closed). An open shape still makes an area - its gap counts as a straight line (dashed).");
        loopBtn.clicked += OnLoopClicked;
        panel.Add(loopBtn);

        panel.Add(MakeDivider());

        Button topViewBtn = MakeButton("Top View",
            "Look straight down on the terrain. The outlines are drawn on the flat plate, so from above they sit exactly over the steps Generate makes.");
        topViewBtn.clicked += OnTopViewClicked;
        panel.Add(topViewBtn);

        Button generateBtn = MakeButton("Generate",
            "Put every shape on the terrain: each area stands at its level, shapes inside shapes on top of them. Replaces the terrain's shape (paint stays). One undo step.");
        generateBtn.AddToClassList("btn-green");
        generateBtn.clicked += OnGenerateClicked;
        panel.Add(generateBtn);

        // The panel button is always last.
        moreBtn = MakeButton("More...", "Step height, edge softness, base (flat or on your sculpt), delete / clear shapes, and how to draw - in the right sidebar. Click again to close it.");
        moreBtn.clicked += OnMoreClicked;
        panel.Add(moreBtn);

        // The popup is prepared after both chips are built.
        chipBar.EnsurePopup();
        barRoot.Add(panel);
        parent.Add(barRoot);
        // The bar starts hidden; SetVisible turns on display right after this returns.
        barRoot.style.display = DisplayStyle.None;
    }

    // A lit toggle gets the accent fill and accent ink.
    private void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // The theme is looked up again here because SyncToggle can run from RefreshTheme before
        // EnsureBar has found it.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            // Without a theme the accent classes are still added, but no inline colours are set,
            // so the stylesheet alone decides the look.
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
            // StyleKeyword.Null clears the inline colours, so the class styles apply again rather
            // than a stale accent.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    /// <summary>Theme switched: redraw the chip and retint the toggles with the new accent.</summary>
    public void RefreshTheme()
    {
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }
        SyncToggle(moreBtn, false);
        SyncToggle(loopBtn, tool != null && tool.SelectedClosed());
        SyncToggle(terraceBtn, tool != null && tool.ShownTerrace());
    }

    private static VisualElement MakePanel(float alpha)
    {
        VisualElement panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = panel.style.paddingRight = 8f;
        panel.style.paddingTop = panel.style.paddingBottom = 5f;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius = 10f;
        panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 10f;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = panel.style.borderBottomWidth = panel.style.borderLeftWidth = panel.style.borderRightWidth = 1f;
        panel.style.borderTopColor = panel.style.borderBottomColor = panel.style.borderLeftColor = panel.style.borderRightColor = border;
        return panel;
    }

    /// <summary>A 28px .tbtn-edged button with a 6px right margin.</summary>
    private static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 28f;
        b.style.marginLeft = 0f;
        b.style.marginRight = 6f;
        b.style.marginTop = b.style.marginBottom = 0f;
        return b;
    }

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
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
            },
        };
    }

    /// <summary>The Strata icon: the "Icons/strata" resource, or else a generated figure of three
    /// nested, tapering bands.</summary>
    public static Texture2D StrataIcon()
    {
        Texture2D tex = Resources.Load<Texture2D>("Icons/strata");
        if (tex != null) return tex;
        // The Resources lookup runs on every call, so a texture added later still wins. The
        // generated figure is built once and then reused for the rest of the session.
        if (iconCache != null) return iconCache;
        iconCache = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        // Each band narrows one pixel per side every four rows: band 0 spans rows 8..21, so taper
        // runs 0..3 and its last row covers x 7..57. Every index stays inside 0..63, so no bounds
        // check is needed.
        Color32[] px = new Color32[64 * 64];   // zeroed = transparent
        Color32 white = new Color32(255, 255, 255, 255);
        // Each band narrows by one pixel per side every four rows.
        int[] xA = { 4, 14, 24 };      // left edge per band
        int[] xB = { 60, 50, 40 };     // right edge per band
        int[] yB = { 8, 24, 40 };      // first row per band
        int[] yA = { 21, 37, 53 };     // last row per band
        for (int band = 0; band < 3; band++)
        {
            for (int y = yB[band]; y <= yA[band]; y++)
            {
                // Integer division floors toward zero here because y never drops below yB[band],
                // which keeps taper at zero or above.
                int taper = (y - yB[band]) / 4;
                for (int x = xA[band] + taper; x <= xB[band] - taper; x++) px[y * 64 + x] = white;
            }
        }
        iconCache.SetPixels32(px);
        iconCache.Apply();
        iconCache.filterMode = FilterMode.Bilinear;
        return iconCache;
    }

    private static Texture2D iconCache;

    // ---- the buttons ----

    private void OnNewTerrainClicked()
    {
        if (tool != null) tool.NewTerrain();
    }

    /// <summary>
    /// With no tool, the chip shows 1 for Level and 4 for Steps. Setters ignore edits until a tool
    /// is set.
    /// </summary>
    private float ChipGetLevel() { return tool != null ? (float)tool.ShownLevel() : 1f; }

    private void ChipSetLevel(float v)
    {
        // The chip value is rounded because the slider gives floats. The snap step of 1 should
        // already make it whole.
        if (tool != null) tool.SetLevel(Mathf.RoundToInt(v));
    }

    private void OnRaiseClicked()
    {
        if (tool != null)
        {
            tool.BumpLevel(1);
            // Raise, Lower and Terrace resync right away rather than waiting for Update. The Level
            // chip has no poll in Update, so it would otherwise show the old value.
            SyncFromTool();
        }
    }

    private void OnLowerClicked()
    {
        if (tool != null)
        {
            tool.BumpLevel(-1);
            SyncFromTool();
        }
    }

    private void OnTerraceClicked()
    {
        if (tool != null)
        {
            tool.ToggleTerrace();
            SyncFromTool();
        }
    }

    private float SelGetSteps() { return tool != null ? (float)tool.ShownSteps() : 4f; }

    private void SelSetSteps(float v)
    {
        if (tool != null) tool.SetSteps(Mathf.RoundToInt(v));
    }

    private void OnLoopClicked()
    {
        if (tool != null) tool.ToggleLoop();
        // This resyncs even with no tool, which still clears both toggles.
        SyncFromTool();
    }

    private void OnTopViewClicked()
    {
        if (tool != null) tool.TopView();
    }

    private void OnGenerateClicked()
    {
        if (tool != null) tool.Generate();
    }

    private void OnMoreClicked()
    {
        if (optionsPanel != null) optionsPanel.Toggle();
    }

    private void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        // The bar is detached from a UIDocument tree this component doesn't own, so it doesn't
        // outlive the component.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
