/*
 * Keeps the cable list, gives each CableData entering through Add or ReplaceAll a nonzero uid that
 * no other entry holds, and tracks change through two kinds of counters. Mutating calls raise the
 * revision of the touched cable and of cables tied to it through attachUid, jointHosts or edge
 * crossings. Raise then bumps the store's own revision and fires OnChanged. In-place edits to a
 * cable reach these counters only through Changed or LookChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CableStore : MonoBehaviour
{
    /// <summary>
    /// Store-wide counter, raised once per Raise together with OnChanged.
    /// </summary>
    public int revision;
    public event Action OnChanged;

    public List<CableData> items = new List<CableData>();
    /// <summary>
    /// Lower bound for the next uid TakeUid hands out; Clear leaves it as is, ReplaceAll resets it.
    /// </summary>
    public int nextUid = 1;

    public int Count { get { return items.Count; } }

    public void Add(CableData d)
    {
        if (d == null) return;
        // Find runs before the insert, so it checks against other entries: a zero or taken uid
        // gets a fresh one, an unused one is kept and nextUid moves past it.
        if (d.uid == 0 || Find(d.uid) != null) d.uid = TakeUid();
        else if (d.uid >= nextUid) nextUid = d.uid + 1;
        d.PadAttach();
        items.Add(d);
        d.revision++;
        Raise();
    }

    public int TakeUid()
    {
        // Starts at nextUid and steps past every uid in the list that reaches it, so the result
        // exceeds all current uids; e.g. nextUid 3 with uids 1 and 5 returns 6 and leaves nextUid
        // at 7.
        int u = Mathf.Max(1, nextUid);
        for (int i = 0; i < items.Count; i++)
            if (items[i] != null && items[i].uid >= u) u = items[i].uid + 1;
        nextUid = u + 1;
        return u;
    }

    public CableData Find(int uid)
    {
        // Zero means no uid, so it never matches.
        if (uid == 0) return null;
        for (int i = 0; i < items.Count; i++)
            if (items[i] != null && items[i].uid == uid) return items[i];
        return null;
    }

    public void Remove(CableData d)
    {
        if (d == null) return;
        // A cable not in the list leaves everything untouched and raises nothing.
        if (!items.Remove(d)) return;
        // Runs after the removal with removing set, so the hosts of the removed cable's end joints
        // are bumped and its jointHosts emptied.
        BumpJointHosts(d, true);
        for (int i = 0; i < items.Count; i++)
        {
            CableData o = items[i]; if (o == null) continue;
            o.PadAttach();
            bool hit = false;
            for (int k = 0; k < o.Count; k++)
                if (o.attachUid[k] == d.uid) { o.Detach(k); o.dots.SetFloating(k, true); hit = true; }
            if (hit) o.revision++;
        }
        Raise();
    }

    public void Clear()
    {
        // An empty store raises nothing; nextUid is not reset here.
        if (items.Count == 0) return;
        items.Clear();
        Raise();
    }

    public void ReplaceAll(List<CableData> list)
    {
        items.Clear();
        nextUid = 1;
        if (list != null)
            for (int i = 0; i < list.Count; i++)
            {
                CableData d = list[i]; if (d == null) continue;
                d.PadAttach();
                d.builtRevision = -1;
                // Entries already added count as taken, so of two equal uids the first keeps it
                // and later ones, like zero uids, are set to 0 for the second pass.
                if (d.uid == 0 || Find(d.uid) != null) d.uid = 0;
                items.Add(d);
                if (d.uid >= nextUid) nextUid = d.uid + 1;
            }
        // New uids are handed out only after every kept uid has pushed nextUid, so they cannot
        // collide with one further down the list; e.g. uids 2, 2, 0 end as 2, 3, 4.
        for (int i = 0; i < items.Count; i++)
            if (items[i].uid == 0) items[i].uid = TakeUid();
        Raise();
    }

    public void Changed(CableData d)
    {
        if (d != null)
        {
            d.revision++;
            BumpDependents(d);
            BumpCrossers(d);
            BumpJointHosts(d, false);
        }
        Raise();
    }

    /// <summary>
    /// Only the store-wide revision moves; no cable revision is raised.
    /// </summary>
    public void LookChanged(CableData d)
    {
        Raise();
    }

    void BumpCrossers(CableData d)
    {
        if (d.kind != CableKind.Edge) return;
        for (int i = 0; i < items.Count; i++)
        {
            CableData w = items[i];
            if (w == null || w == d) continue;
            if (w.kind != CableKind.Edge || w.crossings == 0) continue;
            // Only edge cables that have crossings and a higher uid than d are bumped.
            if (w.uid > d.uid) w.revision++;
        }
    }

    void BumpJointHosts(CableData d, bool removing)
    {
        // Holds the distinct attach uids at d's end joints; stays empty when removing.
        List<int> now = new List<int>();
        if (!removing)
            for (int i = 0; i < d.Count; i++)
                if (d.IsEndJoint(i) && !now.Contains(d.attachUid[i])) now.Add(d.attachUid[i]);
        // Hosts from the previous call are merged in so a host d no longer joins is still bumped
        // once; when removing, the current end-joint targets are added too.
        List<int> hosts = new List<int>(now);
        for (int i = 0; i < d.jointHosts.Count; i++)
            if (!hosts.Contains(d.jointHosts[i])) hosts.Add(d.jointHosts[i]);
        if (removing)
            for (int i = 0; i < d.Count; i++)
                if (d.IsEndJoint(i) && !hosts.Contains(d.attachUid[i])) hosts.Add(d.attachUid[i]);
        for (int i = 0; i < hosts.Count; i++)
        {
            CableData h = Find(hosts[i]);
            if (h != null && h != d) h.revision++;
        }
        // Kept for the next call to compare against.
        d.jointHosts = now;
    }

    void BumpDependents(CableData d)
    {
        // Walks attachments backwards: any cable attached to a visited uid is bumped and then
        // searched itself; done keeps each cable to one bump and stops cycles.
        HashSet<int> done = new HashSet<int>();
        List<int> work = new List<int>();
        work.Add(d.uid);
        done.Add(d.uid);
        while (work.Count > 0)
        {
            int u = work[work.Count - 1]; work.RemoveAt(work.Count - 1);
            for (int i = 0; i < items.Count; i++)
            {
                CableData o = items[i];
                if (o == null || done.Contains(o.uid)) continue;
                if (o.AttachesTo(u))
                {
                    o.revision++;
                    done.Add(o.uid);
                    work.Add(o.uid);
                }
            }
        }
    }

    public bool DependsOn(CableData a, CableData b)
    {
        if (a == null || b == null) return false;
        // A cable counts as depending on itself.
        if (a == b) return true;
        HashSet<int> seen = new HashSet<int>();
        List<CableData> work = new List<CableData>();
        work.Add(a);
        while (work.Count > 0)
        {
            CableData d = work[work.Count - 1]; work.RemoveAt(work.Count - 1);
            // Seen uids stop loops in attachment cycles; the walk follows attachUid from a and
            // returns at the first link to b's uid.
            if (d == null || seen.Contains(d.uid)) continue;
            seen.Add(d.uid);
            for (int i = 0; i < d.attachUid.Count; i++)
            {
                int o = d.attachUid[i];
                if (o == 0) continue;
                if (o == b.uid) return true;
                CableData n = Find(o);
                if (n != null) work.Add(n);
            }
        }
        return false;
    }

    void Raise() { revision++; if (OnChanged != null) OnChanged(); }
}
