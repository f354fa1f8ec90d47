using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The mesh groups the user builds in the Mesh Groups window: named, coloured sets of parts
/// (submesh positions), a part in at most one group, and which group new picks go to.
/// Raises OnChanged after every change.
/// </summary>
public class MeshGroupAssignment : MonoBehaviour
{
    public List<MeshGroupData> groups = new List<MeshGroupData>();
    public int activeGroupId = -1;

    public event Action OnChanged;

    int nextId;

    static readonly Color[] Palette =
    {
        new Color(0.95f, 0.45f, 0.35f), new Color(0.35f, 0.75f, 0.95f), new Color(0.55f, 0.9f, 0.4f),
        new Color(0.95f, 0.8f, 0.3f), new Color(0.8f, 0.5f, 0.95f), new Color(0.4f, 0.95f, 0.8f),
    };

    public MeshGroupData NewGroup()
    {
        var g = new MeshGroupData();
        g.id = nextId++;
        g.name = "Group " + (g.id + 1);
        g.color = Palette[g.id % Palette.Length];
        groups.Add(g);
        activeGroupId = g.id;
        Changed();
        return g;
    }

    public MeshGroupData Find(int id)
    {
        for (int i = 0; i < groups.Count; i++) if (groups[i].id == id) return groups[i];
        return null;
    }

    public MeshGroupData GetActiveGroup()
    {
        return Find(activeGroupId);
    }

    public void SetActiveGroup(int id)
    {
        if (Find(id) == null || activeGroupId == id) return;
        activeGroupId = id;
        Changed();
    }

    /// <summary>The group a part belongs to, or null.</summary>
    public MeshGroupData GroupOf(int part)
    {
        for (int i = 0; i < groups.Count; i++) if (groups[i].Contains(part)) return groups[i];
        return null;
    }

    /// <summary>Moves the parts into the active group (out of any other); returns how many moved.</summary>
    public int AddMembers(IEnumerable<int> parts)
    {
        MeshGroupData active = GetActiveGroup();
        if (active == null || parts == null) return 0;
        int added = 0;
        foreach (int p in parts)
        {
            if (p < 0 || active.Contains(p)) continue;
            MeshGroupData other = GroupOf(p);
            if (other != null) other.members.Remove(p);
            active.members.Add(p);
            added++;
        }
        if (added > 0) Changed();
        return added;
    }

    /// <summary>Adds the part to the active group, or takes it out when it is already there.
    /// False when there is no active group.</summary>
    public bool ToggleMembership(int part)
    {
        MeshGroupData active = GetActiveGroup();
        if (active == null || part < 0) return false;
        if (active.Contains(part)) active.members.Remove(part);
        else
        {
            MeshGroupData other = GroupOf(part);
            if (other != null) other.members.Remove(part);
            active.members.Add(part);
        }
        Changed();
        return true;
    }

    public void RenameGroup(int id, string name)
    {
        MeshGroupData g = Find(id);
        if (g == null || string.IsNullOrEmpty(name) || g.name == name) return;
        g.name = name;
        Changed();
    }

    /// <summary>Removes the group; its parts become ungrouped.</summary>
    public void DissolveGroup(int id)
    {
        MeshGroupData g = Find(id);
        if (g == null) return;
        groups.Remove(g);
        if (activeGroupId == id) activeGroupId = groups.Count > 0 ? groups[groups.Count - 1].id : -1;
        Changed();
    }

    public void ClearAll()
    {
        if (groups.Count == 0 && activeGroupId < 0) return;
        groups.Clear();
        activeGroupId = -1;
        Changed();
    }

    /// <summary>Drops members at or past the model's part count (after a model change).</summary>
    public void PruneInvalidMembers(int partCount)
    {
        int removed = 0;
        foreach (MeshGroupData g in groups) removed += g.members.RemoveAll(m => m < 0 || m >= partCount);
        if (removed > 0) Changed();
    }

    void Changed()
    {
        if (OnChanged != null) OnChanged();
    }
}
