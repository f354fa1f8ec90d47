using System.Collections.Generic;
using UnityEngine;

// =============================================================
// VinePathStore - project-scoped list of every Track path.
// The tool only draws and edits; this component owns the list
// that is saved.
// =============================================================
public class VinePathStore : MonoBehaviour
{
    public List<VinePathData> items = new List<VinePathData>();

    // Bumps on every add/remove/clear/replace and on every change
    // reported for a path in the list.
    public int revision;

    public event System.Action OnChanged;

    public int Count { get { return items.Count; } }

    public void Add(VinePathData d)
    {
        if (d == null) return;
        items.Add(d);
        // The path's own revision is bumped as well, so a newly added path counts as stale and
        // gets baked.
        d.revision++;
        Raise();
    }

    public void Remove(VinePathData d)
    {
        if (d == null) return;
        // A path that is not in the list raises no event.
        if (!items.Remove(d)) return;
        Raise();
    }

    public void Clear()
    {
        // Clearing an empty list raises no event and leaves the revision as it is.
        if (items.Count == 0) return;
        items.Clear();
        Raise();
    }

    public void ReplaceAll(List<VinePathData> list)
    {
        items.Clear();
        if (list != null)
            for (int i = 0; i < list.Count; i++)
            {
                VinePathData d = list[i];
                if (d != null)
                {
                    d.guide.Pad();
                    d.colorLayerHandle = null;
                    // bakedRevision is not saved, so a loaded path
                    // counts as already baked rather than baking
                    // everything again at once
                    d.bakedRevision = d.revision;
                    items.Add(d);
                }
            }
        // The event is raised even when the list replaced was empty, so listeners always hear
        // about a load.
        Raise();
    }

    // a point list or a setting changed under a path, make it stale
    public void Changed(VinePathData d)
    {
        if (d != null) d.revision++;
        Raise();
    }

    private void Raise()
    {
        revision++;
        if (OnChanged != null) OnChanged();
    }
}
