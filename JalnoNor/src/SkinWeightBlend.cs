using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Blends the bone weights of several source vertices into one merged vertex: Begin, Add each
/// source's weights times its share, End keeps the strongest bones (at most maxBones), scaled
/// to sum to one and sorted strongest first as skinned meshes require. Not re-entrant.
/// </summary>
public static class SkinWeightBlend
{
    static readonly Dictionary<int, float> acc = new Dictionary<int, float>();

    public static void Begin()
    {
        acc.Clear();
    }

    public static void Add(BoneWeight1[] bones, float share)
    {
        if (bones == null) return;
        foreach (BoneWeight1 b in bones)
        {
            if (b.weight <= 0f) continue;
            float w;
            acc.TryGetValue(b.boneIndex, out w);
            acc[b.boneIndex] = w + b.weight * share;
        }
    }

    /// <summary>The blend, or a copy of fallback when nothing positive was added.</summary>
    public static BoneWeight1[] End(int maxBones, BoneWeight1[] fallback)
    {
        var list = new List<KeyValuePair<int, float>>();
        foreach (var kv in acc)
            if (kv.Value > 0f) list.Add(kv);
        acc.Clear();
        if (list.Count == 0) return fallback != null ? (BoneWeight1[])fallback.Clone() : new BoneWeight1[0];
        list.Sort((a, b) => b.Value != a.Value ? b.Value.CompareTo(a.Value) : a.Key.CompareTo(b.Key));
        int n = Mathf.Min(list.Count, Mathf.Max(1, maxBones));
        float sum = 0f;
        for (int i = 0; i < n; i++) sum += list[i].Value;
        var result = new BoneWeight1[n];
        for (int i = 0; i < n; i++)
            result[i] = new BoneWeight1 { boneIndex = list[i].Key, weight = list[i].Value / sum };
        return result;
    }
}
