// The project's most-recently-used path list kept in PlayerPrefs (newest first), shared by the recent projects and recent meshes.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Paths in one PlayerPrefs string, one a line, newest first, no duplicates (case-insensitive), at most <see cref="capacity"/>.</summary>
public class RecentFileList
{
    private readonly string key;
    private readonly int capacity;

    public RecentFileList(string key, int capacity)
    {
        this.key = key;
        this.capacity = Math.Max(1, capacity);
    }

    public List<string> List()
    {
        List<string> list = new List<string>();
        string raw = PlayerPrefs.GetString(key, "");
        foreach (string line in raw.Split('\n'))
        {
            string p = line.Trim();
            if (p.Length > 0 && IndexOf(list, p) < 0) list.Add(p);
        }
        return list;
    }

    public void Add(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        List<string> list = List();
        int i = IndexOf(list, path);
        if (i >= 0) list.RemoveAt(i);
        list.Insert(0, path);
        while (list.Count > capacity) list.RemoveAt(list.Count - 1);
        Save(list);
    }

    public void Remove(string path)
    {
        List<string> list = List();
        int i = IndexOf(list, path);
        if (i < 0) return;
        list.RemoveAt(i);
        Save(list);
    }

    private void Save(List<string> list)
    {
        PlayerPrefs.SetString(key, string.Join("\n", list.ToArray()));
        PlayerPrefs.Save();
    }

    private static int IndexOf(List<string> list, string path)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (string.Equals(list[i], path, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }
}
