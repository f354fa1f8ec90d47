/*
 * Builds a one-chip option bar the first time it is shown, inside the first host element it finds.
 * The chip reads and writes GemToolController.maxAngleDegrees through delegates and keeps no copy
 * of the value. SetVisible drives the bar: showing it builds it if needed and refreshes its theme
 * and values, while hiding it closes any open popup. Update ticks the chip bar only while the bar
 * is displayed.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Gem tool's option bar: an Angle chip built through PopupChipBar, shown while the Gem tool is
/// active. Angle is how far a triangle's normal may turn from the clicked one's and still count as
/// the same flat face (GemToolController.maxAngleDegrees).
/// </summary>
public class GemOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public GemToolController gemTool;

    private VisualElement barRoot;
    private PopupChipBar chipBar;

    /// <summary>Shows or hides the bar. The bar is built on first show.</summary>
    public void SetVisible(bool on)
    {
        // EnsureBar can leave barRoot null when there is no document, and then the rest of the
        // show does nothing.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // Closing the popup stops it from staying on screen after the bar disappears.
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }
        // RefreshValues picks up angle changes made while the bar was hidden.
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    private void Update()
    {
        // This reads back the inline display value that SetVisible sets.
        if (chipBar != null && barRoot != null && barRoot.style.display == DisplayStyle.Flex)
            chipBar.Tick(barRoot);
    }

    private void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Tries the tool-settings slot first, then the viewport overlay, then the "app" element,
        // and finally the document root.
        VisualElement host = root.Q<VisualElement>("central-tool-settings")
                           ?? root.Q<VisualElement>("viewport-overlay")
                           ?? root.Q<VisualElement>("app")
                           ?? root;

        barRoot = new VisualElement();
        barRoot.name = "gem-options";
        // The full-width row ignores the pointer, so clicks beside the panel reach the viewport,
        // while the panel keeps its default picking.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 8f;
        panel.style.paddingRight = 8f;
        panel.style.paddingTop = 5f;
        panel.style.paddingBottom = 5f;
        panel.style.height = 48f;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius = 10f;
        panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 10f;
        Color hairline = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = panel.style.borderBottomWidth =
            panel.style.borderLeftWidth = panel.style.borderRightWidth = 1f;
        panel.style.borderTopColor = panel.style.borderBottomColor =
            panel.style.borderLeftColor = panel.style.borderRightColor = hairline;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 148f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // The range is 1 to 90 degrees. With no gem tool, the getter shows 12 and the setter drops
        // the value. The label rounds, so 12.4 shows as "12°".
        VisualElement angleChip = chipBar.BuildChip(
            "Angle", 1f, 90f,
            () => gemTool != null ? gemTool.maxAngleDegrees : 12f,
            v => { if (gemTool != null) gemTool.maxAngleDegrees = v; },
            v => Mathf.RoundToInt(v).ToString() + "°",
            "How flat counts as flat: a triangle joins the face when its normal is within this angle of the one you click. Low keeps to one true facet; high spills over soft bends and bevels. The fill crosses UV seams and stops where the surface tilts further.");
        // Dragging snaps to whole degrees.
        chipBar.SetChipSnapStep(angleChip, 1f);
        panel.Add(angleChip);

        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        // Built hidden, so SetVisible's caller decides when the bar appears.
        barRoot.style.display = DisplayStyle.None;
    }

    private void OnDestroy()
    {
        // Removes the bar from its host when this component is destroyed.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
