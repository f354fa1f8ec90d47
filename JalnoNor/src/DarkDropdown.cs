using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Dark themed dropdown: a button showing the picked choice (after an optional prefix) that opens
/// a list of rows over the panel. Header rows and rows marked unpickable can't be picked.
/// onIndexChanged is raised only when the user picks a row; SetIndex changes the shown choice silently.
/// </summary>
public class DarkDropdown : VisualElement
{
    public enum RowKind { Item, Header, Value }

    public UIThemeController theme;
    /// <summary>Shown in the field while no choice is picked (index out of range).</summary>
    public string placeholder = "";
    /// <summary>Written before the picked choice in the field, e.g. "Mode: ".</summary>
    public string valuePrefix = "";
    public Button field;
    public event Action<int> onIndexChanged;

    private readonly List<string> choices = new List<string>();
    private readonly List<RowKind> kinds = new List<RowKind>();
    private readonly List<string> rowTips = new List<string>();
    private readonly List<bool> pickable = new List<bool>();
    private int index = -1;
    private VisualElement popup;

    public DarkDropdown()
    {
        AddToClassList("dark-dropdown");
        field = new Button(TogglePopup);
        field.AddToClassList("dark-dropdown-field");
        field.style.flexGrow = 1;
        Add(field);
        Refresh();
    }

    /// <summary>True while the row list is showing.</summary>
    public bool IsOpen => popup != null;

    public List<string> GetChoices()
    {
        return new List<string>(choices);
    }

    public void SetChoices(List<string> list)
    {
        choices.Clear();
        if (list != null) choices.AddRange(list);
        if (index >= choices.Count) index = -1;
        ClosePopup();
        Refresh();
    }

    public void SetRowKinds(List<RowKind> list)
    {
        kinds.Clear();
        if (list != null) kinds.AddRange(list);
    }

    public void SetRowTooltips(List<string> list)
    {
        rowTips.Clear();
        if (list != null) rowTips.AddRange(list);
    }

    public void SetPickable(List<bool> list)
    {
        pickable.Clear();
        if (list != null) pickable.AddRange(list);
    }

    public int GetIndex()
    {
        return index;
    }

    /// <summary>Shows choice i (out of range shows the placeholder) without raising onIndexChanged.</summary>
    public void SetIndex(int i)
    {
        index = i >= 0 && i < choices.Count ? i : -1;
        Refresh();
    }

    public void ClosePopup()
    {
        if (popup == null) return;
        popup.RemoveFromHierarchy();
        popup = null;
    }

    private bool CanPick(int i)
    {
        if (i < 0 || i >= choices.Count) return false;
        if (i < kinds.Count && kinds[i] == RowKind.Header) return false;
        return i >= pickable.Count || pickable[i];
    }

    private void Refresh()
    {
        if (field == null) return;
        field.text = index >= 0 ? valuePrefix + choices[index] : placeholder;
    }

    private void TogglePopup()
    {
        if (popup != null)
        {
            ClosePopup();
            return;
        }
        VisualElement host = panel != null ? panel.visualTree : parent;
        if (host == null || choices.Count == 0) return;
        popup = new ScrollView();
        popup.AddToClassList("dark-dropdown-popup");
        popup.style.position = Position.Absolute;
        Rect r = worldBound;
        popup.style.left = r.xMin;
        popup.style.top = r.yMax;
        popup.style.minWidth = r.width;
        for (int i = 0; i < choices.Count; i++)
        {
            int row = i;
            bool header = i < kinds.Count && kinds[i] == RowKind.Header;
            VisualElement e;
            if (header || !CanPick(i))
            {
                e = new Label(choices[i]);
                e.AddToClassList(header ? "dark-dropdown-header" : "dark-dropdown-row-disabled");
            }
            else
            {
                e = new Button(() =>
                {
                    ClosePopup();
                    SetIndex(row);
                    onIndexChanged?.Invoke(row);
                }) { text = choices[i] };
                e.AddToClassList("dark-dropdown-row");
                if (row == index) e.AddToClassList("dark-dropdown-row-selected");
            }
            if (i < rowTips.Count && !string.IsNullOrEmpty(rowTips[i])) e.tooltip = rowTips[i];
            popup.Add(e);
        }
        host.Add(popup);
    }
}
