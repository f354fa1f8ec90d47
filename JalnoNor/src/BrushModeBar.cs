using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Mode dropdown that sits at the left of the central Tool Settings bar whenever the active
/// tool is one of the brush family (Brush, Lasso, Polygon, Circle, Rectangle). Picking a row
/// selects the matching tool; each row carries a tooltip describing the mode. The bar is built
/// into the "central-tool-settings" element the first time a brush tool is active and hidden
/// for every other tool.
/// </summary>
public class BrushModeBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public ToolsPanel toolsPanel;
    public UIThemeController theme;
    public RegionFillController regionFill;

    /// <summary>
    /// ModeNames, ModeTools and ModeTips are parallel arrays: row i of the dropdown shows
    /// ModeNames[i], selects ModeTools[i] and carries ModeTips[i], so all three must keep the same
    /// length and order.
    /// </summary>
    public static readonly string[] ModeNames = { "Brush", "Lasso", "Polygon", "Circle", "Rectangle" };
    public static readonly string[] ModeTools = { "brush", "brushlasso", "brushpoly", "brushcircle", "brushrect" };
    public static readonly string[] ModeTips =
    {
        "Brush: the standard brush - drag on the model to paint with the brush tip.",
        "Lasso: drag a freeform outline; everything inside is painted when you let go.",
        "Polygon: click corner by corner (Shift = 45 degrees); click the first corner or right-click to close.",
        "Circle: click the center and drag out the radius.",
        "Rectangle: drag one corner to the opposite.",
    };

    public VisualElement barRoot;
    public DarkDropdown modeDrop;
    public bool shown;

    public void Initialize(UIDocument doc, ToolsPanel panel, RegionFillController region)
    {
        uiDocument = doc;
        toolsPanel = panel;
        regionFill = region;
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
        if (toolsPanel != null)
        {
            // Unsubscribing first keeps a second Initialize call from adding Refresh twice to
            // OnToolChanged.
            toolsPanel.OnToolChanged -= Refresh;
            toolsPanel.OnToolChanged += Refresh;
            // Applies the current tool right away, since OnToolChanged only fires on a later
            // change.
            Refresh(toolsPanel.CurrentTool);
        }
    }

    void OnDestroy()
    {
        if (toolsPanel != null)
            toolsPanel.OnToolChanged -= Refresh;
        if (modeDrop != null)
            modeDrop.ClosePopup();
    }

    // Catches missed refreshes (and a tool already active when the bar arrives), and keeps the
    // bar first in its parent.
    void Update()
    {
        if (toolsPanel == null)
            return;
        // Only a mismatch between the wanted and shown state triggers a Refresh, so Update does no
        // work per frame once they agree.
        if (Wanted(toolsPanel.CurrentTool) != shown)
        {
            Refresh(toolsPanel.CurrentTool);
            return;
        }
        // Other code can insert elements ahead of the bar in the central settings bar; this puts
        // it back at index 0 each frame it is shown.
        if (shown && barRoot != null && barRoot.parent != null && barRoot.parent.IndexOf(barRoot) != 0)
            barRoot.parent.Insert(0, barRoot);
    }

    public bool Wanted(string tool)
    {
        // Without a RegionFillController the bar is never wanted, even for a brush-family tool.
        return regionFill != null && ToolsPanel.IsBrushFamily(tool);
    }

    public void Refresh(string tool)
    {
        bool wanted = Wanted(tool);
        if (wanted)
            EnsureBar();
        // EnsureBar can fail when the document or the "central-tool-settings" element is not there
        // yet, so shown stays false and Update retries later.
        if (barRoot == null)
        {
            shown = false;
            return;
        }
        shown = wanted;
        barRoot.style.display = wanted ? DisplayStyle.Flex : DisplayStyle.None;
        if (!wanted)
        {
            // Closing the popup when the bar hides keeps an open list from floating over a tool
            // that has no brush modes.
            if (modeDrop != null)
                modeDrop.ClosePopup();
            return;
        }
        if (barRoot.parent != null && barRoot.parent.IndexOf(barRoot) != 0)
            barRoot.parent.Insert(0, barRoot);

        // Show the active mode: the tool can change without going through this dropdown.
        int idx = IndexOfTool(tool);
        // The index check avoids calling SetIndex when the row already matches, which may keep
        // onIndexChanged from firing back into OnPicked.
        if (modeDrop != null && idx >= 0 && modeDrop.GetIndex() != idx)
            modeDrop.SetIndex(idx);
    }

    // The brush family's row index in the dropdown, -1 for any other tool.
    public static int IndexOfTool(string tool)
    {
        for (int i = 0; i < ModeTools.Length; i++)
            if (ModeTools[i] == tool)
                return i;
        return -1;
    }

    void EnsureBar()
    {
        // The bar is built once; later calls only return the existing element.
        if (barRoot != null)
            return;
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return;
        // The centre Tool Settings bar.
        VisualElement central = uiDocument.rootVisualElement.Q("central-tool-settings");
        if (central == null)
            return;

        barRoot = new VisualElement();
        barRoot.name = "brush-mode-bar";
        // Click-through outside the dropdown itself.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.alignItems = Align.Center;
        barRoot.style.flexShrink = 0f;
        barRoot.style.marginRight = 8;

        VisualElement panel = SculptBarPanel.Build();
        panel.name = "brush-mode-panel";
        panel.style.paddingLeft = 6;
        panel.style.paddingRight = 6;

        modeDrop = new DarkDropdown();
        modeDrop.name = "brush-mode-dropdown";
        modeDrop.theme = theme;
        modeDrop.valuePrefix = "Mode: ";
        modeDrop.SetChoices(new List<string>(ModeNames));
        modeDrop.SetRowTooltips(new List<string>(ModeTips));
        modeDrop.tooltip = "Mode: which kind of Brush. Brush paints with the brush tip; Lasso, Polygon, Circle and Rectangle paint everything inside a shape you draw. Each mode also has its own button in the tool dock and a slot in the Quiver.";
        modeDrop.style.width = 150;
        modeDrop.style.flexShrink = 0f;
        modeDrop.onIndexChanged += OnPicked;
        panel.Add(modeDrop);

        barRoot.Add(panel);
        // Inserted at index 0 so the mode dropdown sits at the left of the central bar.
        central.Insert(0, barRoot);
        // Hidden until Refresh says a brush tool is selected.
        barRoot.style.display = DisplayStyle.None;
    }

    void OnPicked(int i)
    {
        // An out-of-range index is ignored, so a row count different from ModeTools cannot select
        // a tool.
        if (toolsPanel == null || i < 0 || i >= ModeTools.Length)
            return;
        // Reselecting the current tool is skipped, which keeps a SetIndex echo from Refresh from
        // calling SelectTool again.
        if (toolsPanel.CurrentTool == ModeTools[i])
            return;
        toolsPanel.SelectTool(ModeTools[i]);
    }
}
