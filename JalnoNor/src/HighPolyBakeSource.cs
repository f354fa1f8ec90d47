using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What a normal bake can take its detail from: the model's other LOD levels (the denser ones a
/// file carries beside the level being painted), which one is picked, and whether it is shown.
/// OnSourcesChanged fires when the list is rebuilt (a model or its LODs changed).
/// </summary>
public class HighPolyBakeSource : MonoBehaviour
{
    /// <summary>Sources above this many triangles ask before the colliders are prepared.</summary>
    public long heavyTriangles = 2000000;

    public AppManager appManager;
    public LODResolver lodResolver;

    public List<string> sourceNames = new List<string>();
    public int selectedIndex = -1;
    public bool sourceVisible;

    public event Action OnSourcesChanged;

    private readonly List<int> sourceLevels = new List<int>();

    public int SourceCount { get { return sourceLevels.Count; } }

    public bool HasSource { get { return selectedIndex >= 0 && selectedIndex < sourceLevels.Count; } }

    public void RefreshSources()
    {
        string keep = HasSource ? sourceNames[selectedIndex] : null;
        if (sourceVisible) SetSourceVisible(false);
        sourceLevels.Clear();
        sourceNames.Clear();
        if (lodResolver != null && lodResolver.hasLods)
        {
            for (int i = 0; i < lodResolver.LodCount; i++)
            {
                if (i == lodResolver.activeIndex) continue;
                sourceLevels.Add(i);
                sourceNames.Add(i < lodResolver.lodNames.Count ? lodResolver.lodNames[i] : "LOD " + i);
            }
        }
        selectedIndex = keep != null ? sourceNames.IndexOf(keep) : -1;
        if (selectedIndex < 0) selectedIndex = Densest();
        if (OnSourcesChanged != null) OnSourcesChanged();
    }

    public void SetSelectedIndex(int index)
    {
        bool shown = sourceVisible;
        if (shown) SetSourceVisible(false);
        selectedIndex = index >= 0 && index < sourceLevels.Count ? index : -1;
        if (shown) SetSourceVisible(true);
    }

    /// <summary>Shows or hides the picked level beside the painted one.</summary>
    public void SetSourceVisible(bool on)
    {
        sourceVisible = on && HasSource;
        foreach (GameObject go in GetSelectedObjects())
            if (go != null) go.SetActive(sourceVisible);
    }

    public List<GameObject> GetSelectedObjects()
    {
        if (!HasSource || lodResolver == null) return new List<GameObject>();
        return new List<GameObject>(lodResolver.GetLevelObjects(sourceLevels[selectedIndex]) ?? new List<GameObject>());
    }

    /// <summary>True when t is one of the picked level's objects or under one.</summary>
    public bool ContainsTransform(Transform t)
    {
        if (t == null) return false;
        foreach (GameObject go in GetSelectedObjects())
            if (go != null && (t == go.transform || t.IsChildOf(go.transform))) return true;
        return false;
    }

    public string SelectedName()
    {
        return HasSource ? sourceNames[selectedIndex] : "";
    }

    public long SelectedTriangleCount()
    {
        return HasSource ? Triangles(sourceLevels[selectedIndex]) : 0;
    }

    public bool IsSelectedHeavy()
    {
        return SelectedTriangleCount() > heavyTriangles;
    }

    private int Densest()
    {
        int best = -1;
        long most = -1;
        for (int i = 0; i < sourceLevels.Count; i++)
        {
            long n = Triangles(sourceLevels[i]);
            if (n > most) { most = n; best = i; }
        }
        return best;
    }

    private long Triangles(int level)
    {
        long n = 0;
        List<GameObject> objs = lodResolver != null ? lodResolver.GetLevelObjects(level) : null;
        if (objs == null) return 0;
        foreach (GameObject go in objs)
        {
            if (go == null) continue;
            Mesh m = null;
            SkinnedMeshRenderer smr = go.GetComponent<SkinnedMeshRenderer>();
            if (smr != null) m = smr.sharedMesh;
            else
            {
                MeshFilter mf = go.GetComponent<MeshFilter>();
                if (mf != null) m = mf.sharedMesh;
            }
            if (m == null) continue;
            for (int s = 0; s < m.subMeshCount; s++)
                if (m.GetTopology(s) == MeshTopology.Triangles) n += (long)m.GetIndexCount(s) / 3;
        }
        return n;
    }
}
