/*
 * Holds the list of webs and announces changes: every call that changes the list bumps revision
 * and raises OnChanged, while each web's own revision tracks edits to that web.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpiderWebStore : MonoBehaviour
{
    public List<SpiderWebData> items = new List<SpiderWebData>();
    public int revision;

    public event Action OnChanged;

    public int Count { get { return items.Count; } }

    public void Add(SpiderWebData d)
    {
        if (d == null) return;
        items.Add(d);
        d.revision++;
        Raise();
    }

    public void Remove(SpiderWebData d)
    {
        if (d == null) return;
        // Raises nothing when the web was not in the list, and Clear raises nothing when the store
        // is already empty.
        if (!items.Remove(d)) return;
        Raise();
    }

    public void Clear()
    {
        if (items.Count == 0) return;
        items.Clear();
        Raise();
    }

    /// <summary>
    /// Each loaded web gets its dots padded and builtRevision set to -1. Null entries are skipped,
    /// and OnChanged is raised even for an empty list.
    /// </summary>
    public void ReplaceAll(List<SpiderWebData> list)
    {
        items.Clear();
        if (list != null)
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) { list[i].dots.Pad(); list[i].builtRevision = -1; items.Add(list[i]); }
        Raise();
    }

    public void Changed(SpiderWebData d)
    {
        if (d != null) d.revision++;
        Raise();
    }

    void Raise()
    {
        revision++;
        if (OnChanged != null) OnChanged();
    }
}
