using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The saved live fill regions of the project, in the order they were kept. Raises OnChanged
/// after every change so the library rail redraws.
/// </summary>
public class LiveRegionsStore : MonoBehaviour
{
    public List<LiveRegionData> items = new List<LiveRegionData>();

    public event Action OnChanged;

    public int Count { get { return items.Count; } }

    /// <summary>Keeps a copy of the region; returns the kept copy.</summary>
    public LiveRegionData Add(LiveRegionData region)
    {
        if (region == null) return null;
        LiveRegionData kept = region.Clone();
        items.Add(kept);
        Changed();
        return kept;
    }

    public bool Remove(LiveRegionData region)
    {
        if (region == null || !items.Remove(region)) return false;
        Changed();
        return true;
    }

    public void Clear()
    {
        if (items.Count == 0) return;
        items.Clear();
        Changed();
    }

    public void SaveTo(ProjectData p)
    {
        if (p == null) return;
        p.liveRegions.Clear();
        for (int i = 0; i < items.Count; i++) if (items[i] != null) p.liveRegions.Add(items[i].Clone());
    }

    public void LoadFrom(ProjectData p)
    {
        items.Clear();
        if (p != null)
            for (int i = 0; i < p.liveRegions.Count; i++) if (p.liveRegions[i] != null) items.Add(p.liveRegions[i].Clone());
        Changed();
    }

    void Changed()
    {
        if (OnChanged != null) OnChanged();
    }
}
