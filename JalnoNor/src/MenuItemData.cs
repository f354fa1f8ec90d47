using System;
using System.Collections.Generic;

/// <summary>
/// One row of a popup menu: a command, a separator, or a submenu whose rows are either fixed or
/// built each time it opens.
/// </summary>
public class MenuItemData
{
    public string label = "";
    public string tooltip = "";
    public bool enabled = true;
    public bool isSeparator;
    public Action action;
    public List<MenuItemData> children;
    public Func<List<MenuItemData>> childrenProvider;

    public bool IsSubmenu { get { return children != null || childrenProvider != null; } }

    /// <summary>The submenu's rows; a dynamic submenu builds them now.</summary>
    public List<MenuItemData> GetChildren()
    {
        if (childrenProvider != null) return childrenProvider() ?? new List<MenuItemData>();
        return children ?? new List<MenuItemData>();
    }

    /// <summary>Runs the command when it is enabled; false otherwise.</summary>
    public bool Invoke()
    {
        if (!enabled || isSeparator || action == null) return false;
        action();
        return true;
    }

    public static MenuItemData Command(string label, string tooltip, bool enabled, Action action)
    {
        return new MenuItemData { label = label ?? "", tooltip = tooltip ?? "", enabled = enabled, action = action };
    }

    public static MenuItemData Separator()
    {
        return new MenuItemData { isSeparator = true, enabled = false };
    }

    public static MenuItemData Submenu(string label, List<MenuItemData> rows)
    {
        return new MenuItemData { label = label ?? "", children = rows ?? new List<MenuItemData>() };
    }

    public static MenuItemData Submenu(string label, Func<List<MenuItemData>> rows)
    {
        return new MenuItemData { label = label ?? "", childrenProvider = rows };
    }
}
