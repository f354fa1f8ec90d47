/*
 * Builds the groove fill's option bar the first time it is shown and binds three chips to
 * GrooveFlowController through getter and setter lambdas. SetVisible toggles the bar's display,
 * refreshing the chip bar on show and closing its popup on hide. Update ticks the chip bar only
 * while the bar is displayed. A crease change also invalidates the controller's cached topologies;
 * bend and width take effect on the next trace.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Option bar of the groove fill: how sharp a crease must be to count as a groove, how far the
/// line may bend and how many rings of faces beside it are painted.
/// </summary>
public class GrooveFlowOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public GrooveFlowController grooveFlow;

    /// <summary>
    /// Null until EnsureBar builds the bar, and also the marker that it has been built.
    /// </summary>
    VisualElement barRoot;
    PopupChipBar chipBar;

    /// <summary>Shows or hides the bar. The bar is built on first show.</summary>
    public void SetVisible(bool on)
    {
        // EnsureBar can return without building when there is no UI document, so the null checks
        // below are still needed.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (chipBar == null) return;
        // Re-reads theme and current values each time the bar opens, so edits made while it was
        // hidden show up.
        if (on) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        else chipBar.ClosePopup();
    }

    void Update()
    {
        if (chipBar != null && barRoot != null && barRoot.style.display == DisplayStyle.Flex)
            chipBar.Tick(barRoot);
    }

    void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Uses the first of these named elements that exists, falling back to the document root.
        VisualElement host = root.Q<VisualElement>("central-tool-settings")
                           ?? root.Q<VisualElement>("viewport-overlay")
                           ?? root.Q<VisualElement>("app")
                           ?? root;

        barRoot = new VisualElement();
        barRoot.name = "groove-flow-options";
        // The row itself ignores the pointer, so its empty space doesn't count as UI in the
        // controller's pointer test.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement panel = SculptBarPanel.Build();
        Label capLabel = new Label("Groove");
        capLabel.pickingMode = PickingMode.Ignore;
        capLabel.style.color = BarText;
        capLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        capLabel.style.marginLeft = 2f;
        capLabel.style.marginRight = 10f;
        panel.Add(capLabel);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 140f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // Range 5..90 degrees; the getter falls back to the controller's default of 25 when no
        // controller is set. Setting a value drops cached topologies so crease sets rebuild.
        VisualElement crease = chipBar.BuildChip(
            "Crease", 5f, 90f,
            () => grooveFlow != null ? grooveFlow.creaseAngle : 25f,
            v => { if (grooveFlow != null) { grooveFlow.creaseAngle = v; grooveFlow.InvalidateTopology(); } },
            v => Mathf.RoundToInt(v).ToString() + "\u00b0",
            "How sharply two faces must meet to count as a groove. Lower picks up soft panel lines too; higher keeps only deep cuts.");
        chipBar.SetChipSnapStep(crease, 1f);
        panel.Add(crease);

        // Range 5..90 degrees. Walk reads turnLimit on every trace, so no rebuild is needed.
        VisualElement bend = chipBar.BuildChip(
            "Bend", 5f, 90f,
            () => grooveFlow != null ? grooveFlow.turnLimit : 50f,
            v => { if (grooveFlow != null) grooveFlow.turnLimit = v; },
            v => Mathf.RoundToInt(v).ToString() + "\u00b0",
            "How far the groove may turn from one edge to the next before the paint stops. Low stops at corners; high follows the line around them.");
        chipBar.SetChipSnapStep(bend, 1f);
        bend.style.marginLeft = 8f;
        panel.Add(bend);

        // Range 0..4, rounded to a whole ring count; for example, 2.6 snaps to 3 rings.
        VisualElement width = chipBar.BuildChip(
            "Width", 0f, 4f,
            () => grooveFlow != null ? grooveFlow.bands : 0,
            v => { if (grooveFlow != null) grooveFlow.bands = Mathf.RoundToInt(v); },
            v => Mathf.RoundToInt(v).ToString(),
            "Rings of faces painted on each side beyond the faces that touch the groove.");
        chipBar.SetChipSnapStep(width, 1f);
        width.style.marginLeft = 8f;
        panel.Add(width);

        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        // Starts hidden; SetVisible sets the real display right after building.
        barRoot.style.display = DisplayStyle.None;
    }

    void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        // Detaches the bar from its host so no orphaned UI is left behind.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);
}
