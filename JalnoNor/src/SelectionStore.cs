/*
 * Keeps committed selections in a list and raises OnChanged synchronously after changes. Add
 * ignores null, and Remove notifies only when the item was found.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Registry of committed selections.</summary>
public class SelectionStore : MonoBehaviour
{
    public List<SelectionData> items = new List<SelectionData>();
    public event Action OnChanged;

    public int Count { get { return items.Count; } }

    public void Add(SelectionData d)
    {
        if (d == null) return;
        items.Add(d);
        NotifyChanged();
    }

    public void Remove(SelectionData d)
    {
        if (items.Remove(d)) NotifyChanged();
    }

    public void Clear()
    {
        // Clear notifies only when the list was not already empty.
        if (items.Count == 0) return;
        items.Clear();
        NotifyChanged();
    }

    /// <summary>
    /// ReplaceAll always notifies, even when the list passed in is null.
    /// </summary>
    public void ReplaceAll(List<SelectionData> list)
    {
        items.Clear();
        if (list != null) items.AddRange(list);
        NotifyChanged();
    }

    public void NotifyChanged()
    {
        if (OnChanged != null) OnChanged();
    }
}
