/*
 * Builds a grid of clickable tiles from the controller's window list, one per non-null window,
 * each showing that window's texture and holding a remove button. Initialize must run first: it
 * finds the grid and empty label in the given document, hooks Rebuild to the controller's
 * window-added event and builds once.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Refs mode left tray: thumbnails of every loaded reference image.
public class RefsLibraryPanel : MonoBehaviour
{
    public ReferenceImageController controller;
    public UIThemeController theme;

    private VisualElement grid;
    private Label emptyLabel;

    /// <summary>
    /// Each call adds another Rebuild handler to OnWindowAdded.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null)
        {
            return;
        }
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
        VisualElement root = doc.rootVisualElement;
        grid = root.Q<VisualElement>("refs-library");
        emptyLabel = root.Q<Label>("refs-empty");
        if (controller != null) controller.OnWindowAdded += Rebuild;
        Rebuild();
    }

    public void Rebuild()
    {
        if (grid == null)
        {
            return;
        }
        // Every tile is rebuilt from scratch; it runs again on each change the controller reports
        // (a window added, closed, shown or hidden).
        grid.Clear();

        // Null entries count here, so a list holding only nulls hides the empty label yet yields
        // no tiles.
        int count = controller != null ? controller.windows.Count : 0;
        if (emptyLabel != null)
        {
            emptyLabel.style.display = count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (controller == null)
        {
            return;
        }

        foreach (ReferenceImageWindow win in controller.windows)
        {
            if (win == null)
            {
                continue;
            }
            // The click handlers below close over this variable, so each tile acts on its own
            // window.
            ReferenceImageWindow captured = win;

            VisualElement tile = new VisualElement();
            tile.AddToClassList("lib-tile");
            if (win.titleLabel != null)
            {
                tile.tooltip = win.titleLabel.text;
            }
            if (win.texture != null)
            {
                tile.style.backgroundImage = new StyleBackground(win.texture);
            }
            // A hidden window's tile gets no lib-tile-active class.
            bool active = !win.hidden;
            if (active)
            {
                tile.AddToClassList("lib-tile-active");
            }
            if (theme != null)
            {
                theme.SetAccentBorder(tile, active);
            }

            // Click the tile to show this reference again.
            tile.RegisterCallback<ClickEvent>(evt => controller.ShowWindow(captured));

            // Small x to delete this reference entirely.
            Button remove = new Button();
            remove.text = "x";
            remove.AddToClassList("lib-tile-remove");
            remove.RegisterCallback<ClickEvent>(evt =>
            {
                // Stops the click from bubbling to the parent tile, whose handler would otherwise
                // call ShowWindow on the window being closed.
                evt.StopPropagation();
                controller.CloseWindow(captured);
            });
            tile.Add(remove);

            grid.Add(tile);
        }
    }
}
