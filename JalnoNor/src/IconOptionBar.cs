/*
 * Builds a hidden row of icon options at the bottom of the viewport and keeps its labels in step
 * with the controller. The buttons forward to the size menu, the controller's hard-pixel setting
 * and its preview window. Refresh runs on every settings change and whenever visibility changes.
 * SetVisible shows or hides the row and closes the size menu when hiding.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Icon Builder's bar at the bottom of the viewport while an icon is loaded: Size (opens the
/// size list), Pixel Soft / Pixel Hard, and Preview.
/// </summary>
public class IconOptionBar : MonoBehaviour
{
    public IconBuilderController controller;
    public IconSizeMenu sizeMenu;

    VisualElement bar;
    Button sizeBtn, softBtn, hardBtn, previewBtn;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Prefers the central tool settings area, then the viewport overlay, then the root.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root;
        bar = new VisualElement { name = "icon-options" };
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        // Hidden until SetVisible(true).
        bar.style.display = DisplayStyle.None;
        // The size button is passed to the menu, for the menu's Toggle.
        sizeBtn = new Button(() => { if (sizeMenu != null) sizeMenu.Toggle(sizeBtn); }) { tooltip = "Export size of the icon" };
        bar.Add(sizeBtn);
        softBtn = new Button(() => { if (controller != null) controller.SetHardPixels(false); }) { text = "Pixel Soft", tooltip = "Shrink with smooth, partly transparent edges" };
        softBtn.style.marginLeft = 8f;
        bar.Add(softBtn);
        hardBtn = new Button(() => { if (controller != null) controller.SetHardPixels(true); }) { text = "Pixel Hard", tooltip = "Shrink with every pixel fully on or fully off - crisp at tiny sizes" };
        bar.Add(hardBtn);
        previewBtn = new Button(() => { if (controller != null && controller.previewWindow != null) controller.previewWindow.Toggle(); }) { text = "Preview", tooltip = "See the icon at its export size" };
        previewBtn.style.marginLeft = 8f;
        bar.Add(previewBtn);
        host.Add(bar);
        // Subscribed here and removed in OnDestroy, so a destroyed bar is not refreshed.
        if (controller != null) controller.OnSettingsChanged += Refresh;
        Refresh();
    }

    void OnDestroy()
    {
        if (controller != null) controller.OnSettingsChanged -= Refresh;
    }

    public void SetVisible(bool on)
    {
        if (bar != null) bar.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Hiding the bar also closes the size list.
        if (!on && sizeMenu != null) sizeMenu.Close();
        Refresh();
    }

    void Refresh()
    {
        if (bar == null || controller == null) return;
        sizeBtn.text = "Size: " + controller.exportSize + " x " + controller.exportSize;
        // Bold marks the active mode: Pixel Hard when hardPixels is true, Pixel Soft otherwise.
        softBtn.style.unityFontStyleAndWeight = controller.hardPixels ? FontStyle.Normal : FontStyle.Bold;
        hardBtn.style.unityFontStyleAndWeight = controller.hardPixels ? FontStyle.Bold : FontStyle.Normal;
    }
}
