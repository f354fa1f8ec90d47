// The project's Save dropdown under the title-bar Save button: Save, Save As... and Projects....
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Builds a floating three-item dropdown on demand and removes it again, so no menu element exists
/// while it is closed.
/// </summary>
public class ProjectSaveMenu : MonoBehaviour
{
    public ProjectsPanelController projectsPanel;
    private UIDocument uiDocument;
    private VisualElement menu;

    /// <summary>
    /// The menu counts as open only while it is attached, so removing it from the tree by any means
    /// reads as closed.
    /// </summary>
    public bool IsOpen { get { return menu != null && menu.parent != null; } }

    public void Initialize(UIDocument doc, ProjectsPanelController panel = null)
    {
        uiDocument = doc;
        if (panel != null) projectsPanel = panel;
        // Passing true lets the search find a panel whose object is inactive.
        if (projectsPanel == null) projectsPanel = FindObjectOfType<ProjectsPanelController>(true);
    }

    /// <summary>Opens the menu under <paramref name="anchor"/>; opening it again closes it.</summary>
    public void Toggle(VisualElement anchor)
    {
        if (IsOpen) Close();
        else Open(anchor);
    }

    public void Open(VisualElement anchor)
    {
        // Any menu already shown is removed first, so at most one exists.
        Close();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        menu = new VisualElement();
        menu.name = "project-save-menu";
        menu.style.position = Position.Absolute;
        menu.style.backgroundColor = new Color(0.141f, 0.153f, 0.18f, 0.98f);
        menu.style.paddingTop = menu.style.paddingBottom = 4f;
        menu.Add(Item("Save", () => { if (projectsPanel != null) projectsPanel.SaveCurrentOrOpen(); }));
        menu.Add(Item("Save As...", () => { if (projectsPanel != null) projectsPanel.SaveAs(); }));
        menu.Add(Item("Projects...", () => { if (projectsPanel != null) projectsPanel.Open(); }));
        if (anchor != null)
        {
            Rect wb = anchor.worldBound;
            // The anchor's bottom-left corner is converted into root space, so the menu drops down
            // directly below the anchor.
            Vector2 p = root.WorldToLocal(new Vector2(wb.xMin, wb.yMax));
            menu.style.left = p.x;
            menu.style.top = p.y;
        }
        root.Add(menu);
        // Placed last among its siblings so it draws over the rest of the UI.
        menu.BringToFront();
    }

    public void Close()
    {
        if (menu != null) menu.RemoveFromHierarchy();
        menu = null;
    }

    private Button Item(string text, System.Action action)
    {
        // The menu closes before the action runs, so it is already gone when the action opens a
        // panel.
        Button b = new Button(() => { Close(); action(); }) { text = text };
        b.style.unityTextAlign = TextAnchor.MiddleLeft;
        b.style.minWidth = 140f;
        return b;
    }
}
