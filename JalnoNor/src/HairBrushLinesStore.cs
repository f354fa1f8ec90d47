using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The Hair Brush lines of a project. Every change bumps revision and raises OnChanged, which the
/// undo journal and the fur bakers follow.
/// </summary>
public class HairBrushLinesStore : MonoBehaviour
{
    public List<HairBrushLineData> items = new List<HairBrushLineData>();
    public int revision;
    public event Action OnChanged;

    public int Count { get { return items.Count; } }

    public void Add(HairBrushLineData d)
    {
        if (d == null) return;
        items.Add(d);
        Raise();
    }

    public void Remove(HairBrushLineData d)
    {
        if (d == null || !items.Remove(d)) return;
        Raise();
    }

    public void Clear()
    {
        if (items.Count == 0) return;
        items.Clear();
        Raise();
    }

    /// <summary>Adopts the given lines as they are (a load, an undo); null entries are skipped.</summary>
    public void ReplaceAll(List<HairBrushLineData> list)
    {
        items.Clear();
        if (list != null)
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) items.Add(list[i]);
        Raise();
    }

    /// <summary>A line's dots or settings were changed in place.</summary>
    public void LineEdited(HairBrushLineData d)
    {
        Raise();
    }

    private void Raise()
    {
        revision++;
        if (OnChanged != null) OnChanged();
    }
}
