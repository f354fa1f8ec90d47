using System.Collections.Generic;
using UnityEngine;

// One place that holds every track.
//
// Other parts of the program watch OnChanged or compare revision instead of keeping
// their own copy of the list. Each track gets a unique number (uid).
public class RibbonPathStore : MonoBehaviour
{
    public event System.Action OnChanged;

    public List<RibbonPathData> items = new List<RibbonPathData>();
    public int Count { get { return items.Count; } }

    // The number handed out most recently. Tracks remember it, so saving and loading a
    // project does not start the count again and hand a second track the number of one
    // that is still in it.
    public int lastUid;

    // Bumped on every change. Anything that wants to know whether it is showing the
    // right list compares against this.
    public int revision;

    // Gives a track without a number the next one, and keeps lastUid at or above every
    // number seen.
    public void EnsureUid(RibbonPathData d)
    {
        if (d == null) return;
        // Zero or a negative number is treated as no number yet.
        if (d.uid <= 0) d.uid = ++lastUid;
        else if (d.uid > lastUid) lastUid = d.uid;
    }

    public void Add(RibbonPathData d)
    {
        if (d == null) return;
        EnsureUid(d);
        items.Add(d);
        // Bumping the track's own revision marks it as changed since it was last baked.
        d.revision++;
        Raise();
    }

    public void Remove(RibbonPathData d)
    {
        if (d == null) return;
        if (!items.Remove(d)) return;
        Raise();
    }

    // Empties the list in place, so references to the list itself stay valid.
    public void Clear()
    {
        if (items.Count == 0) return;
        items.Clear();
        Raise();
    }

    // Used when a project's tracks arrive.
    public void ReplaceAll(System.Collections.Generic.List<RibbonPathData> list)
    {
        // Cleared before the loop; a null list leaves the store empty and still raises the event.
        items.Clear();
        if (list != null)
            for (int i = 0; i < list.Count; i++)
            {
                RibbonPathData d = list[i];
                if (d == null) continue;
                // Pad runs before EnsureUid and before the baked revision is copied.
                d.Pad();
                EnsureUid(d);
                // A loaded track holds no layer handle from its record, and its current
                // state counts as baked.
                d.colorLayerHandle = null;
                // Matching revisions mark the loaded track as needing no rebake.
                d.bakedRevision = d.revision;
                items.Add(d);
            }
        Raise();
    }

    // For edits made through a field: the copy the rest of the program reads is the one
    // in the list, and it has to be told.
    public void Changed(RibbonPathData d)
    {
        if (d != null) d.revision++;
        Raise();
    }

    void Raise()
    {
        // Bumped before the event runs, so handlers already see the new revision.
        revision++;
        if (OnChanged != null) OnChanged.Invoke();
    }
}
