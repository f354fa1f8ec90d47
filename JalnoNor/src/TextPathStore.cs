using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The list of text entries in a project.
///
/// Every load replaces the whole list through ReplaceAll with the project's own entries.
/// </summary>
public class TextPathStore : MonoBehaviour
{
    public List<TextPathData> items = new List<TextPathData>();
    public int revision;
    public int replaceCount;
    public event Action OnChanged;
    public int lastUid;

    public int Count { get { return items.Count; } }

    /// <summary>
    /// Give the entry a permanent id the FIRST time it is added. An entry that already has an
    /// id keeps it, and lastUid is raised past it.
    /// </summary>
    public void EnsureUid(TextPathData d)
    {
        if (d == null) return;
        // A new id is always one above the highest id seen so far, so loaded ids are never handed
        // out again.
        if (d.uid <= 0) d.uid = ++lastUid;
        else if (d.uid > lastUid) lastUid = d.uid;
    }

    public void Add(TextPathData d)
    {
        if (d == null) return;
        EnsureUid(d);
        items.Add(d);
        d.revision++;
        Raise();
    }

    public void Remove(TextPathData d)
    {
        if (d == null) return;
        if (!items.Remove(d)) return;
        Raise();
    }

    public void Clear()
    {
        // replaceCount counts every Clear call, including one on an already empty list, which
        // raises no OnChanged.
        replaceCount++;
        if (items.Count == 0) return;
        items.Clear();
        Raise();
    }

    /// <summary>
    /// Adopt a project's text list as it is. Each entry's stale bake handle is cleared, so the
    /// next bake does not touch a layer of a model it has never seen.
    /// </summary>
    public void ReplaceAll(List<TextPathData> list)
    {
        replaceCount++;
        items.Clear();
        if (list != null)
        {
            for (int i = 0; i < list.Count; i++)
            {
                TextPathData d = list[i];
                if (d == null) continue;
                // The handle belongs to a model this entry was baked on before, so it is dropped;
                // null entries in the list are skipped.
                d.layerHandle = null;
                // Setting bakedRevision to revision marks the entry as up to date, so a load does
                // not trigger a re-bake by itself.
                d.bakedRevision = d.revision;   // an imported entry counts as baked at its revision
                EnsureUid(d);
                items.Add(d);
            }
        }
        // OnChanged is raised even when the list given is null or empty, since the old entries are
        // gone either way.
        Raise();
    }

    /// <summary>
    /// A stored field changed: bump this entry's revision and raise OnChanged.
    /// </summary>
    public void Changed(TextPathData d)
    {
        if (d != null)
        {
            // The store's own revision rises on every change, while an entry's revision only rises
            // for changes to that entry.
            d.revision++;
        }
        Raise();
    }

    private void Raise()
    {
        revision++;
        if (OnChanged != null) OnChanged();
    }
}
