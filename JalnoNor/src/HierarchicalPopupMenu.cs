using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A popup menu built in code over the app root: rows of commands, separators and submenus
/// (MenuItemData). A submenu opens to the right of its row when the row is hovered or clicked;
/// picking an enabled command closes the whole menu and then runs it. Callers close it on
/// outside presses and Escape, and record the closing frame in lastOutsideCloseFrame.
/// </summary>
public class HierarchicalPopupMenu : MonoBehaviour
{
    public UIThemeController theme;
    public float rowHeight = 24f;
    public float minWidth = 180f;

    /// <summary>Time.frameCount of the last press-outside close; callers swallow that press.</summary>
    public int lastOutsideCloseFrame = -10;
    public string lastCloseReason = "";

    VisualElement appRoot;
    readonly List<VisualElement> levels = new List<VisualElement>();
    VisualElement openAnchor;

    public void Initialize(UIDocument doc)
    {
        if (doc != null && doc.rootVisualElement != null)
            appRoot = doc.rootVisualElement.Q(null, "app") ?? doc.rootVisualElement;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
    }

    public bool IsOpen()
    {
        return levels.Count > 0;
    }

    /// <summary>True when the panel-space point is over any open level of the menu.</summary>
    public bool IsOverMenu(Vector2 panelPoint)
    {
        for (int i = 0; i < levels.Count; i++)
            if (levels[i].worldBound.Contains(panelPoint)) return true;
        return false;
    }

    public void OpenAt(Vector2 panelPoint, List<MenuItemData> items)
    {
        Close("reopened");
        if (appRoot == null || items == null || items.Count == 0) return;
        openAnchor = null;
        OpenLevel(0, panelPoint, items);
    }

    /// <summary>Opens under the anchor, or closes when it is already open from that anchor.</summary>
    public void Toggle(VisualElement anchor, List<MenuItemData> items)
    {
        if (IsOpen() && openAnchor == anchor)
        {
            Close("toggled");
            return;
        }
        Rect r = anchor != null ? anchor.worldBound : new Rect(0f, 0f, 0f, 0f);
        OpenAt(new Vector2(r.xMin, r.yMax), items);
        openAnchor = anchor;
    }

    public void Close(string reason)
    {
        lastCloseReason = reason ?? "";
        CloseFrom(0);
        openAnchor = null;
    }

    void CloseFrom(int depth)
    {
        for (int i = levels.Count - 1; i >= depth; i--)
        {
            levels[i].RemoveFromHierarchy();
            levels.RemoveAt(i);
        }
    }

    void OpenLevel(int depth, Vector2 at, List<MenuItemData> items)
    {
        CloseFrom(depth);
        VisualElement panel = new VisualElement();
        panel.AddToClassList("popup-menu");
        panel.style.position = Position.Absolute;
        panel.style.minWidth = minWidth;
        Vector2 local = appRoot.WorldToLocal(at);
        float height = 0f;
        for (int i = 0; i < items.Count; i++) height += items[i] != null && items[i].isSeparator ? 7f : rowHeight;
        Rect bounds = appRoot.worldBound;
        if (bounds.height > 0f) local.y = Mathf.Min(local.y, Mathf.Max(0f, bounds.height - height));
        if (bounds.width > 0f) local.x = Mathf.Min(local.x, Mathf.Max(0f, bounds.width - minWidth));
        panel.style.left = local.x;
        panel.style.top = local.y;

        for (int i = 0; i < items.Count; i++)
        {
            MenuItemData item = items[i];
            if (item == null) continue;
            if (item.isSeparator)
            {
                VisualElement sep = new VisualElement();
                sep.AddToClassList("popup-menu-separator");
                sep.style.height = 1f;
                sep.style.marginTop = 3f;
                sep.style.marginBottom = 3f;
                panel.Add(sep);
                continue;
            }
            panel.Add(Row(depth, item));
        }
        appRoot.Add(panel);
        levels.Add(panel);
    }

    VisualElement Row(int depth, MenuItemData item)
    {
        Button row = new Button { text = item.IsSubmenu ? item.label + "  \u25B8" : item.label, tooltip = item.tooltip };
        row.AddToClassList("popup-menu-row");
        row.style.height = rowHeight;
        row.SetEnabled(item.enabled || item.IsSubmenu);
        if (item.IsSubmenu)
        {
            row.RegisterCallback<PointerEnterEvent>(e => OpenSub(depth, row, item));
            row.clicked += () => OpenSub(depth, row, item);
        }
        else
        {
            row.RegisterCallback<PointerEnterEvent>(e => CloseFrom(depth + 1));
            row.clicked += () =>
            {
                if (!item.enabled) return;
                Close("picked");
                item.Invoke();
            };
        }
        return row;
    }

    void OpenSub(int depth, VisualElement row, MenuItemData item)
    {
        Rect r = row.worldBound;
        OpenLevel(depth + 1, new Vector2(r.xMax, r.yMin), item.GetChildren());
    }
}
