/*
 * Keeps the ordered list of decal data for one mesh, hands out ids, and counts changes. Every
 * method that changes the list or a decal ends in Bump, which raises the store's revision and
 * fires OnChanged, so listeners can either poll revision or subscribe. List order matters:
 * BringToFront moves a decal to the end, and MoveWithinSet swaps it with its nearest neighbour in
 * the same group, as reported by the baker.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// Persistent list of decals for one mesh.
public class PbrDecalStore : MonoBehaviour
{
    public List<PbrDecalData> items = new List<PbrDecalData>();
    public int nextId = 1; // next free decal id
    public int revision;
    public event Action OnChanged;

    public int Count { get { return items.Count; } }

    public PbrDecalData Add(PbrDecalData d)
    {
        if (d == null) return null;
        // A decal with id 0 or less gets the next free id. An explicit id pushes nextId past it,
        // so with nextId 1, adding id 7 makes nextId 8.
        if (d.id <= 0) d.id = nextId++;
        else if (d.id >= nextId) nextId = d.id + 1;
        items.Add(d);
        Bump();
        return d;
    }

    public void Remove(PbrDecalData d)
    {
        // Bump only runs when the decal was actually in the list.
        if (d == null || !items.Remove(d)) return;
        Bump();
    }

    public void Clear()
    {
        if (items.Count == 0) return;
        items.Clear();
        Bump();
    }

    public void ReplaceAll(List<PbrDecalData> list)
    {
        // nextId is not reset here, so new ids carry on above any id seen before. Null entries are
        // skipped, and Bump runs even when the new list is empty.
        items.Clear();
        if (list != null)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == null) continue;
                if (list[i].id <= 0) list[i].id = nextId++;
                else if (list[i].id >= nextId) nextId = list[i].id + 1;
                items.Add(list[i]);
            }
        }
        Bump();
    }

    /// Tell preview/bake that a decal's data changed: bumps the decal's own revision and the store's.
    public void Changed(PbrDecalData d = null)
    {
        if (d != null) d.revision++;
        Bump();
    }

    public void BringToFront(PbrDecalData d)
    {
        if (d == null || !items.Remove(d)) return;
        items.Add(d);
        Bump();
    }

    /// Swap within the decal's own set in the given direction. Other sets stay where they are.
    public string MoveWithinSet(PbrDecalData d, int dir, PbrDecalBaker baker)
    {
        int i = items.IndexOf(d);
        if (i < 0 || baker == null) return "";
        string key = baker.GroupOf(d);
        int step = dir > 0 ? 1 : -1;
        int j = i + step;
        while (j >= 0 && j < items.Count && (items[j] == null || !SameSet(baker.GroupOf(items[j]), key))) j += step;
        if (j < 0 || j >= items.Count) return "";
        items[i] = items[j];
        items[j] = d;
        Changed(d);
        // Gives the decal's 1-based place among its set after the swap, for example "2 of 5".
        int n = 0, index = 0;
        for (int k = 0; k < items.Count; k++)
        {
            if (items[k] == null || !SameSet(baker.GroupOf(items[k]), key)) continue;
            n++;
            if (ReferenceEquals(items[k], d)) index = n;
        }
        return index + " of " + n;
    }

    static bool SameSet(string a, string b)
    {
        // Group names match after trimming and ignoring case, and null counts as "".
        return string.Equals(a != null ? a.Trim() : "", b != null ? b.Trim() : "", StringComparison.OrdinalIgnoreCase);
    }

    public PbrDecalData FindById(int id)
    {
        for (int i = 0; i < items.Count; i++) if (items[i] != null && items[i].id == id) return items[i];
        return null;
    }

    void Bump()
    {
        revision++;
        if (OnChanged != null) OnChanged.Invoke();
    }
}
