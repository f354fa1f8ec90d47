using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The in-window app menu button: opens the same File/Edit/... menus the native menu bar carries,
/// as a hierarchical popup under the button. The menus are rebuilt on every open, so their rows
/// reflect the current recent files and enabled state.
/// </summary>
public class AppMenuButton : MonoBehaviour
{
    public HierarchicalPopupMenu popup;
    public CWMenuBarController menuBar;

    private Button button;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        if (popup == null) popup = GetComponent<HierarchicalPopupMenu>() ?? FindObjectOfType<HierarchicalPopupMenu>();
        VisualElement root = doc.rootVisualElement;
        button = root.Q<Button>("app-menu-btn");
        if (button == null)
        {
            button = new Button { name = "app-menu-btn", text = "\u2261", tooltip = "Menu" };
            button.AddToClassList("tbtn");
            button.style.position = Position.Absolute;
            button.style.left = 4f;
            button.style.top = 4f;
            (root.Q(null, "app") ?? root).Add(button);
        }
        button.clicked += Open;
    }

    public void Open()
    {
        if (menuBar == null) menuBar = CWMenuBarController.Instance ?? FindObjectOfType<CWMenuBarController>();
        if (popup == null || menuBar == null || button == null) return;
        List<MenuItemData> items = CWMenuNodeToItems.ConvertMenus(menuBar.BuildDefaultMenus(), menuBar.RunToken, menuBar.BuildDynamicSubmenu);
        popup.Toggle(button, items);
    }
}
