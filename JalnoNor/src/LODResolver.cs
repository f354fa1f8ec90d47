using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tracks and switches between LOD levels on the loaded model.
///
/// The levels are read from the model's LODGroup. Each level's renderer
/// objects are recorded, the LODGroup itself is removed, and switching works
/// by activating the chosen level's objects and deactivating the rest.
///
/// LOD0 is the highest detail. Higher index is lower detail.
/// </summary>
public class LODResolver : MonoBehaviour
{
    // Which level to land on the first time a model with LODs is processed.
    public int preferredDefaultLOD = 0;

    /// <summary>
    /// One entry per kept level, in LODGroup order; levels with no live renderer are dropped, so an
    /// index here can differ from the LODGroup's own index.
    /// </summary>
    private readonly List<List<GameObject>> lodLevelObjects = new List<List<GameObject>>();
    public List<string> lodNames = new List<string>();
    /// <summary>
    /// -1 means no level is selected, either before a model is processed or when it had no usable
    /// levels.
    /// </summary>
    public int activeIndex = -1;
    public bool hasLods = false;

    public event Action OnLODsChanged;

    public int LodCount => lodLevelObjects.Count;

    public void ProcessModel(GameObject model)
    {
        // Clearing first means a null model or one without a LODGroup leaves the resolver empty
        // rather than holding the previous model's levels.
        Reset();
        if (model == null)
        {
            Notify();
            return;
        }

        // Only the first LODGroup found, including on inactive children, is handled; any others
        // stay in place.
        LODGroup group = model.GetComponentInChildren<LODGroup>(true);
        if (group == null)
        {
            Notify();
            return;
        }

        LOD[] lods = group.GetLODs();
        for (int i = 0; i < lods.Length; i++)
        {
            List<GameObject> levelObjects = new List<GameObject>();
            Renderer[] renderers = lods[i].renderers;
            if (renderers != null)
            {
                foreach (Renderer r in renderers)
                {
                    if (r != null) levelObjects.Add(r.gameObject);
                }
            }
            if (levelObjects.Count == 0) continue;

            lodLevelObjects.Add(levelObjects);
            // The name uses the kept-level index but the original level count, so with a dropped
            // level the last kept entry may not be marked low.
            lodNames.Add(MakeLevelName(lodLevelObjects.Count - 1, lods.Length, levelObjects[0]));
        }

        // The levels are switched by hand from here on, so Unity's own
        // LODGroup switching is removed.
        Destroy(group);

        // Zero or one kept level: the group is still destroyed, and with exactly one level its
        // objects are forced active.
        if (lodLevelObjects.Count <= 1)
        {
            // Single level. Treat as no LODs: keep it on rather than
            // offering a one-entry choice.
            hasLods = false;
            if (lodLevelObjects.Count == 1) SetLevelActive(0, true);
            activeIndex = lodLevelObjects.Count == 1 ? 0 : -1;
            Notify();
            return;
        }

        hasLods = true;
        // Clamped so an out-of-range preference still lands on a real level, e.g. 5 with three
        // levels selects index 2.
        int start = Mathf.Clamp(preferredDefaultLOD, 0, lodLevelObjects.Count - 1);
        ApplySelection(start);
        Notify();
    }

    public void SetActiveLOD(int index)
    {
        if (!hasLods) return;
        if (index < 0 || index >= lodLevelObjects.Count) return;
        // Reselecting the current level is a no-op and raises no change event.
        if (index == activeIndex) return;
        ApplySelection(index);
        Notify();
    }

    /// <summary>
    /// Returns the live list, not a copy; callers that change it change the resolver's records.
    /// </summary>
    public List<GameObject> GetLevelObjects(int level)
    {
        if (level < 0 || level >= lodLevelObjects.Count) return null;
        return lodLevelObjects[level];
    }

    public void Reset()
    {
        lodLevelObjects.Clear();
        lodNames.Clear();
        hasLods = false;
        activeIndex = -1;
    }

    private void ApplySelection(int index)
    {
        for (int i = 0; i < lodLevelObjects.Count; i++)
        {
            SetLevelActive(i, i == index);
        }
        activeIndex = index;
        Debug.Log($"[LODResolver] Active LOD set to index {index}" +
                  $"{(index >= 0 && index < lodNames.Count ? $" ({lodNames[index]})" : "")}" +
                  $" of {lodLevelObjects.Count}.");
    }

    private void SetLevelActive(int level, bool active)
    {
        if (level < 0 || level >= lodLevelObjects.Count) return;
        var objects = lodLevelObjects[level];
        for (int i = 0; i < objects.Count; i++)
        {
            // Objects destroyed since processing are skipped instead of throwing.
            if (objects[i] != null) objects[i].SetActive(active);
        }
    }

    private static string MakeLevelName(int level, int total, GameObject sample)
    {
        // Marks the highest and lowest detail levels.
        string kind;
        if (level == 0)            kind = " (high)";
        else if (level == total - 1) kind = " (low)";
        else                       kind = "";
        return $"LOD{level}{kind}";
    }

    private void Notify() => OnLODsChanged?.Invoke();
}
