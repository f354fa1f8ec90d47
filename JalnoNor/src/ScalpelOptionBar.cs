/*
 * Builds and runs the Scalpel tool's option bar, which holds a Reach dropdown, a Cut dropdown and
 * a red Cut button, all created in code the first time the bar is shown. The dropdowns write the
 * choices into the ScalpelTool, and SyncFromTool reads the tool back so the controls reflect its
 * state whenever the bar reappears. The Cut button's tooltip is rebuilt after every Reach or Cut
 * change, because its wording depends on both. A missing tool or document is tolerated throughout:
 * the calls simply do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Option bar for the Scalpel tool, built from SculptBarPanel and DarkDropdown controls. Two dropdowns,
/// Reach (Front / All / Select) and Cut (Heal / Plain / Split), plus the red cut button. Built in code
/// and parked in the central tool-settings host when present.
/// </summary>
public class ScalpelOptionBar : MonoBehaviour
{
    /// <summary>
    /// Scene references; a null uiDocument stops the bar from being built, and a null tool turns
    /// every sync, pick and press into a no-op.
    /// </summary>
    public UIDocument uiDocument;
    public UIThemeController theme;
    public ScalpelTool tool;

    // Cut choices - the order and the index mapping are fixed (0 Heal / 1 Plain / 2 Split).
    public const int CutHeal = 0, CutPlain = 1, CutSplit = 2;
    /// <summary>
    /// Index i here names the choice with constant value i, and CutTips is paired with it by
    /// position, so reordering one array means reordering the other two.
    /// </summary>
    public static readonly string[] CutNames = { "Heal", "Plain", "Split" };
    // The cut button's colours.
    public static readonly Color CutRed = new Color(0.86f, 0.25f, 0.30f, 1f);
    public static readonly Color CutRedHover = new Color(0.95f, 0.36f, 0.40f, 1f);
    public static readonly Color CutRedPress = new Color(0.70f, 0.18f, 0.22f, 1f);

    /// <summary>
    /// Text colour of the bar's "Scalpel" label.
    /// </summary>
    static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);

    // The long explanations live on the rows (hover to read), not as a permanent how-it-works box.
    static readonly string[] ReachTips =
    {
        "Front: what you see inside the loop, plus everything joined to it inside the loop - a fin's back "
            + "side goes with its front, but the body behind it is left alone. Loose bits you can see inside "
            + "the loop (scan specks, floaters) go too. The cut happens when you let go of the loop.",
        "All: straight through the model - every face of the part inside the loop on screen, front and "
            + "back, is cut. The cut happens when you let go of the loop.",
        "Selection: no loop. Select polygons with a Select tool (any shape, picks, Polys), then press the "
            + "red Cut button - every polygon the selection covers is cut, or split off. Hidden and locked "
            + "parts are left alone.",
    };

    /// <summary>
    /// Read positionally as row tooltips for the Cut dropdown; ReachTips is paired the same way
    /// with ScalpelTool.ReachNames.
    /// </summary>
    static readonly string[] CutTips =
    {
        "Heal: every hole the cut leaves is patched with new faces across its rim, and the cut is tidied "
            + "into quads (painted from what was there), so the model stays closed.",
        "Plain: just lop it off. The polygons are sliced along your line and the inside is deleted - no "
            + "patch, no quad re-pairing, no triangle fixing, no texture re-pack. The hole stays open exactly "
            + "as cut. Best for flat things like terrain.",
        "Split: nothing is deleted. What is inside becomes its own part of the model - a new row in "
            + "Meshes > Materials you can hide, lock, rename, move or delete, and its own material in every "
            + "export. It keeps its paint. Use Reach All to take a whole object, front and back. Static "
            + "parts only. It cannot be undone (it asks the first time).",
    };

    public VisualElement barRoot;
    public DarkDropdown reachDrop;
    public DarkDropdown cutDrop;
    public Button cutButton;

    /// <summary>
    /// The painted icon is cached once per process and shared by every instance, so it is only
    /// painted on the first call that finds no PNG.
    /// </summary>
    static Texture2D iconFallback;

    public void SetVisible(bool on)
    {
        // The bar is built lazily on first show; if building fails because the document has no
        // root yet, barRoot stays null and the next show tries again.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // Hiding closes any open dropdown popup so it is not left floating over the viewport.
            if (reachDrop != null) reachDrop.ClosePopup();
            if (cutDrop != null) cutDrop.ClosePopup();
        }
        // Runs after showing so the controls pick up any tool changes made while the bar was
        // hidden.
        if (on) SyncFromTool();
    }

    public void SyncFromTool()
    {
        if (tool == null) return;
        if (reachDrop != null) reachDrop.SetIndex(tool.ReachIndex());
        if (cutDrop != null) cutDrop.SetIndex(CutValue());
        RefreshCutButtonTip();
    }

    /// <summary>
    /// splitParts takes priority over fillHoles. For example, splitParts false with fillHoles false
    /// gives 1 (Plain), and splitParts true gives 2 (Split) whatever fillHoles is.
    /// </summary>
    public int CutValue() => tool == null ? CutHeal : (tool.splitParts ? CutSplit : (tool.fillHoles ? CutHeal : CutPlain));

    public void PickCut(int v)
    {
        if (tool == null) return;
        // Choosing Split leaves fillHoles untouched, so the Heal/Plain setting underneath survives
        // and returns once Split is turned off again.
        if (v == CutSplit) tool.SetSplitParts(true);
        else
        {
            tool.SetSplitParts(false);
            // Split is cleared first, because CutValue would otherwise keep reporting Split
            // whatever fillHoles says.
            tool.SetFillHoles(v == CutHeal);
        }
        RefreshCutButtonTip();
        // Switching to Split must say what Split does (and that there is no undo) before the user presses.
        if (tool.active) tool.SayHowItWorks();
    }

    public void PickReach(int v)
    {
        if (tool == null) return;
        // The index is passed through as-is, so the dropdown rows must keep ScalpelTool.ReachNames
        // order.
        tool.SetReach(v);
        RefreshCutButtonTip();
    }

    /// <summary>The Cut button's hover text follows the Reach row (loop vs selection) and the current Cut row.</summary>
    public void RefreshCutButtonTip()
    {
        if (cutButton == null || tool == null) return;
        // Outside selection mode the button does not cut, so the tooltip explains the loop
        // instead; frontOnly chooses between the Front and All wording.
        if (!tool.reachSelection)
        {
            cutButton.tooltip = "With Reach " + (tool.frontOnly ? "Front" : "All") + " the loop cuts when you let go. "
                + "Set Reach to Selection to cut the current selection with this button.";
            return;
        }
        int v = CutValue();
        cutButton.tooltip = v == CutSplit
            ? "Split the current selection off as a new part (one part per press). Cannot be undone - it asks first."
            : v == CutHeal
                ? "Cut away every polygon the current selection covers and patch the holes. Ctrl+Z undoes it."
                : "Cut away every polygon the current selection covers and leave the holes open. Ctrl+Z undoes it.";
    }

    void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The search includes inactive objects, so a theme controller that is currently disabled
        // is still found.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        var root = uiDocument.rootVisualElement;
        // Park it in the central tool-settings host rather than the root edges.
        var host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        barRoot = new VisualElement { name = "scalpel-options" };
        // The full-width row ignores the pointer so clicks in its empty space reach the viewport,
        // while the panel's children still receive them.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var bar = SculptBarPanel.Build();
        var lbl = new Label("Scalpel");
        lbl.pickingMode = PickingMode.Ignore;
        lbl.style.color = BarText;
        lbl.style.unityFontStyleAndWeight = FontStyle.Bold;
        lbl.style.unityTextAlign = TextAnchor.MiddleLeft;
        lbl.style.marginLeft = 2;
        lbl.style.marginRight = 10;
        bar.Add(lbl);

        reachDrop = new DarkDropdown();
        reachDrop.name = "scalpel-reach-dropdown";
        reachDrop.theme = theme;
        reachDrop.valuePrefix = "Reach: ";
        reachDrop.SetChoices(new List<string>(ScalpelTool.ReachNames));
        reachDrop.SetRowTooltips(new List<string>(ReachTips));
        // With no tool, the index falls back to row 0.
        reachDrop.SetIndex(tool != null ? tool.ReachIndex() : 0);
        reachDrop.tooltip = "Reach: what the cut takes - the loop's front, straight through, or the current selection.";
        reachDrop.style.width = 140;
        reachDrop.style.flexShrink = 0;
        reachDrop.onIndexChanged += i => PickReach(i);
        bar.Add(reachDrop);

        cutDrop = new DarkDropdown();
        cutDrop.name = "scalpel-cut-dropdown";
        cutDrop.theme = theme;
        cutDrop.valuePrefix = "Cut: ";
        cutDrop.SetChoices(new List<string>(CutNames));
        cutDrop.SetRowTooltips(new List<string>(CutTips));
        cutDrop.SetIndex(CutValue());
        cutDrop.tooltip = "Cut: what happens to what is cut - patched (Heal), left open (Plain), or made its own part (Split).";
        cutDrop.style.width = 110;
        cutDrop.style.flexShrink = 0;
        cutDrop.style.marginLeft = 8;
        cutDrop.onIndexChanged += i => PickCut(i);
        bar.Add(cutDrop);

        cutButton = BuildCutButton();
        // The button only forwards the press; whether it cuts depends on the tool's current Reach
        // and Cut settings.
        cutButton.clicked += () => { if (tool != null) tool.PressCut(); };
        bar.Add(cutButton);
        RefreshCutButtonTip();

        barRoot.Add(bar);
        host.Add(barRoot);
        // The bar is built hidden, and SetVisible turns it on right after.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>The red cut button - a flat rounded button with hover and press colours.</summary>
    public Button BuildCutButton()
    {
        var b = new Button();
        b.name = "scalpel-cut-button";
        b.text = "Cut";
        // Not focusable, so clicking it does not take keyboard focus away from the rest of the UI.
        b.focusable = false;
        b.style.flexShrink = 0;
        b.style.height = 28;
        b.style.minWidth = 76;
        b.style.marginLeft = 12;
        b.style.marginRight = 2;
        b.style.paddingLeft = 18;
        b.style.paddingRight = 18;
        b.style.paddingTop = 0;
        b.style.paddingBottom = 0;
        b.style.fontSize = 14;
        b.style.unityFontStyleAndWeight = FontStyle.Bold;
        b.style.unityTextAlign = TextAnchor.MiddleCenter;
        b.style.color = Color.white;
        b.style.backgroundColor = CutRed;
        // Dark red edge colour, shared by all four borders.
        var edge = new Color(0.45f, 0.08f, 0.11f, 1f);
        b.style.borderTopColor = edge;
        b.style.borderBottomColor = edge;
        b.style.borderLeftColor = edge;
        b.style.borderRightColor = edge;
        b.style.borderTopWidth = 1;
        b.style.borderBottomWidth = 1;
        b.style.borderLeftWidth = 1;
        b.style.borderRightWidth = 1;
        b.style.borderTopLeftRadius = 6;
        b.style.borderTopRightRadius = 6;
        b.style.borderBottomLeftRadius = 6;
        b.style.borderBottomRightRadius = 6;
        // Enter and leave swap between the hover and base reds; leaving always restores the base
        // colour.
        b.RegisterCallback<PointerEnterEvent>(e => { b.style.backgroundColor = CutRedHover; }, TrickleDown.NoTrickleDown);
        b.RegisterCallback<PointerLeaveEvent>(e => { b.style.backgroundColor = CutRed; }, TrickleDown.NoTrickleDown);
        // Down and up are registered in the trickle-down phase, so the colour change runs before
        // the button's own pointer handling. Release returns to the hover colour because the
        // pointer is still over the button.
        b.RegisterCallback<PointerDownEvent>(e => { b.style.backgroundColor = CutRedPress; }, TrickleDown.TrickleDown);
        b.RegisterCallback<PointerUpEvent>(e => { b.style.backgroundColor = CutRedHover; }, TrickleDown.TrickleDown);
        return b;
    }

    /// <summary>
    /// The UI element lives in the document, not on this component, so it is detached here;
    /// otherwise it would stay in the host after the component is gone.
    /// </summary>
    void OnDestroy()
    {
        if (reachDrop != null) reachDrop.ClosePopup();
        if (cutDrop != null) cutDrop.ClosePopup();
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    /// <summary>64x64 scalpel glyph for the toolbar - the Resources PNG when present, else a painted one.</summary>
    public static Texture2D ScalpelIcon()
    {
        // The resource is checked on every call, so a PNG that is present always wins over the
        // cached painted fallback.
        var png = Resources.Load<Texture2D>("Icons/scalpel");
        if (png != null) return png;
        if (iconFallback != null) return iconFallback;
        var px = new Color32[64 * 64];
        // Handle along the lower-left, blade up to the upper right ending in an angled point.
        SculptIconPainter.Line(px, 8, 50, 30, 28, 3);
        // The two outlines share their first point (30,28) and last point (56,6), so together they
        // close into a single blade shape.
        float[] ex = { 30, 37, 44, 50, 56 };
        float[] ey = { 28, 24, 18, 12, 6 };
        SculptIconPainter.Poly(px, ex, ey, 1.2f);
        float[] cx = { 30, 38, 46, 52, 56 };
        float[] cy = { 28, 29, 25, 17, 6 };
        SculptIconPainter.Poly(px, cx, cy, 1.2f);
        SculptIconPainter.Line(px, 34, 56, 60, 56, 1.2f);
        SculptIconPainter.Line(px, 46, 56, 49, 47, 1.0f);
        // Finish turns the painted pixel buffer into the texture that is then cached.
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
