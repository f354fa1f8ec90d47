using System;
using System.Collections.Generic;

// Turns menu data (CWMenuNode trees) into MenuItemData rows, so it can be drawn by the
// AppMenu popup.
//
// Two kinds of node are treated specially:
//   - sel pickers are not commands, so the node is dropped here.
//   - dynamicKey submenus: the provider is called again every time the submenu opens,
//     so the rows reflect whatever exists right now.
public static class CWMenuNodeToItems
{
    // Top-level nodes become submenus in their own right, so the bar row renders as a
    // row of titles rather than dumping every command at the top level.
    public static List<MenuItemData> ConvertMenus(List<CWMenuNode> menus, Action<string> run,
                                                  Func<string, List<CWMenuNode>> dynamicProvider)
    {
        var result = new List<MenuItemData>();
        // A null list yields an empty result rather than throwing.
        if (menus == null) return result;
        for (int i = 0; i < menus.Count; i++)
        {
            var node = menus[i];
            if (node == null) continue;
            var rows = ConvertItems(node.items, run, dynamicProvider);
            // Top-level menus with no usable rows are left out of the bar entirely.
            if (rows.Count == 0) continue;
            result.Add(MenuItemData.Submenu(node.label, rows));
        }
        return result;
    }

    public static List<MenuItemData> ConvertItems(List<CWMenuNode> items, Action<string> run,
                                                  Func<string, List<CWMenuNode>> dynamicProvider)
    {
        var result = new List<MenuItemData>();
        if (items == null) return result;
        for (int i = 0; i < items.Count; i++)
        {
            var row = ConvertItem(items[i], run, dynamicProvider);
            if (row != null) result.Add(row);
        }
        TrimEdgeSeparators(result);
        return result;
    }

    static MenuItemData ConvertItem(CWMenuNode n, Action<string> run, Func<string, List<CWMenuNode>> dynamicProvider)
    {
        if (n == null) return null;
        // Separators are always kept here; TrimEdgeSeparators removes the ones that end up
        // leading, trailing or doubled.
        if (n.separator) return MenuItemData.Separator();

        // A dynamic submenu. Its rows are only built when the submenu opens.
        if (!string.IsNullOrEmpty(n.dynamicKey))
        {
            // The key is copied into a local so the closure does not hold on to the node.
            string key = n.dynamicKey;
            var row = MenuItemData.Submenu(n.label, () =>
                ConvertItems(dynamicProvider != null ? dynamicProvider(key) : null, run, dynamicProvider));
            row.tooltip = n.hint;
            return row;
        }

        // Child items take priority, so a node with children is never treated as a picker or a
        // command.
        if (n.items != null && n.items.Count > 0)
        {
            var kids = ConvertItems(n.items, run, dynamicProvider);
            if (kids.Count == 0) return null;          // an empty submenu is just noise
            var row = MenuItemData.Submenu(n.label, kids);
            row.tooltip = n.hint;
            return row;
        }

        if (!string.IsNullOrEmpty(n.sel)) return null; // picker, not a command here
        // Nodes with no token have nothing to run and are dropped.
        if (string.IsNullOrEmpty(n.token)) return null;

        // The token is captured in a local so the action runs whatever token the node had at
        // conversion time.
        string token = n.token;
        return MenuItemData.Command(n.label, n.hint, !n.disabled, () => { if (run != null) run(token); });
    }

    // A separator has nothing to separate once a node above or below it vanished,
    // so leading, trailing, and doubled separators are folded away.
    static void TrimEdgeSeparators(List<MenuItemData> rows)
    {
        // The loop runs backwards so RemoveAt does not shift entries that are still to be checked;
        // runs of separators collapse to one before the edges are trimmed.
        for (int i = rows.Count - 1; i > 0; i--)
            if (rows[i].isSeparator && rows[i - 1].isSeparator) rows.RemoveAt(i);
        while (rows.Count > 0 && rows[0].isSeparator) rows.RemoveAt(0);
        while (rows.Count > 0 && rows[rows.Count - 1].isSeparator) rows.RemoveAt(rows.Count - 1);
    }
}
