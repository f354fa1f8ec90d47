/*
 * Builds a hidden, absolutely positioned column with one button for each entry of
 * IconBuilderController.Sizes, and opens it above an anchor element. Picking a button passes its
 * size to SetExportSize and closes the list. Each Open calls Mark, which bolds the button whose
 * size matches controller.exportSize; this relies on the buttons being in the same order as Sizes.
 * Open and Close do nothing until Initialize has run.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The Icon Builder's size list (16 to 512), opened from the Size button on its bar.</summary>
public class IconSizeMenu : MonoBehaviour
{
    public IconBuilderController controller;

    VisualElement root, menu;

    /// <summary>
    /// Open state is read from the menu's display style instead of being stored, so Open and Close
    /// are the only things that change it.
    /// </summary>
    public bool IsOpen { get { return menu != null && menu.style.display == DisplayStyle.Flex; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        root = doc.rootVisualElement;
        menu = new VisualElement { name = "icon-size-menu" };
        menu.style.position = Position.Absolute;
        menu.style.backgroundColor = new Color(0.13f, 0.13f, 0.15f, 0.97f);
        menu.style.paddingTop = 4f; menu.style.paddingBottom = 4f;
        menu.style.display = DisplayStyle.None;
        foreach (int size in IconBuilderController.Sizes)
        {
            // Each button's callback captures its own size.
            int s = size;
            var item = new Button(() => Pick(s)) { text = s + " x " + s };
            item.style.minWidth = 100f;
            menu.Add(item);
        }
        root.Add(menu);
    }

    /// <summary>Open the list just above the given element (the Size button).</summary>
    public void Open(VisualElement anchor)
    {
        if (menu == null) return;
        // Without an anchor, the list is placed at the horizontal centre of the root, 60 px above
        // its bottom edge.
        Rect r = anchor != null ? anchor.worldBound : new Rect(root.layout.width * 0.5f, root.layout.height - 60f, 0f, 0f);
        // Assumes about 24 px per item plus 8 px padding; with 6 sizes this gives 152, so the top
        // sits 156 px above the anchor and is clamped at 0 so it never leaves the panel.
        float height = IconBuilderController.Sizes.Length * 24f + 8f;
        menu.style.left = r.x;
        menu.style.top = Mathf.Max(0f, r.y - height - 4f);
        menu.style.display = DisplayStyle.Flex;
        menu.BringToFront();
        Mark();
    }

    public void Close()
    {
        if (menu != null) menu.style.display = DisplayStyle.None;
    }

    public void Toggle(VisualElement anchor)
    {
        if (IsOpen) Close(); else Open(anchor);
    }

    void Pick(int size)
    {
        if (controller != null) controller.SetExportSize(size);
        Close();
    }

    /// <summary>Highlight the size in use.</summary>
    void Mark()
    {
        // With no controller, 0 matches no size, so no button is bolded.
        int current = controller != null ? controller.exportSize : 0;
        int i = 0;
        foreach (VisualElement child in menu.Children())
        {
            bool on = i < IconBuilderController.Sizes.Length && IconBuilderController.Sizes[i] == current;
            child.style.unityFontStyleAndWeight = on ? FontStyle.Bold : FontStyle.Normal;
            i++;
        }
    }
}
