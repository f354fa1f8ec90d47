using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reach bookkeeping, one instance per GameObject: where each layer's strokes
/// have put paint, keyed by layer name. The reach is split by lifetime:
///
///   committed - the reach recorded when a stroke completes.
///   live      - union of the in-flight stroke's reach, kept apart until it
///               commits (or is removed).
/// </summary>
public class VectorReachLog : MonoBehaviour
{
    readonly Dictionary<string, Bounds> committed = new Dictionary<string, Bounds>();
    readonly Dictionary<string, Bounds> live = new Dictionary<string, Bounds>();

    public string lastKey = "";
    public int liveCalls;
    public int commitCalls;
    public Vector3 lastRegionMin;
    public Vector3 lastRegionMax;

    /// <summary>The log on the given GameObject, added on demand; null for no
    /// GameObject.</summary>
    public static VectorReachLog On(GameObject go)
    {
        if (go == null) return null;
        VectorReachLog log = go.GetComponent<VectorReachLog>();
        if (log == null) log = go.AddComponent<VectorReachLog>();
        return log;
    }

    /// <summary>Case-insensitive, trimmed key; empty when the name is null or
    /// empty.</summary>
    public static string KeyOf(string layerName)
    {
        return string.IsNullOrEmpty(layerName) ? "" : layerName.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Any zero-size bounds counts as empty, including a point-sized reach at a non-zero centre.
    /// </summary>
    public static bool IsEmpty(Bounds b) { return b.size == Vector3.zero; }

    /// <summary>Union that ignores an empty bounds (Bounds.Encapsulate would
    /// grow an empty one to include its center point).</summary>
    public static Bounds Union(Bounds a, Bounds b)
    {
        if (IsEmpty(a)) return b;
        if (IsEmpty(b)) return a;
        a.Encapsulate(b);
        return a;
    }

    /// <summary>The in-flight stroke's reach - unioned live, kept OUT of the
    /// committed set until the stroke commits.</summary>
    public void Live(string layerName, Bounds reach)
    {
        string key = KeyOf(layerName);
        if (key.Length == 0) return;
        liveCalls++;
        Bounds b;
        // The live value only grows during a stroke. Each call adds to what the stroke has already
        // touched.
        live[key] = live.TryGetValue(key, out b) ? Union(b, reach) : reach;
    }

    /// <summary>A COMPLETED stroke over the key: its final reach becomes the
    /// committed reach and the live value clears. Returns the region to
    /// redraw - the final reach unioned with the previous committed value and
    /// any live value of the same key - and records it as the last region.
    /// `known`: the key had a committed value before this stroke.</summary>
    public Bounds Commit(string layerName, Bounds finalReach, out bool known)
    {
        known = false;
        string key = KeyOf(layerName);
        if (key.Length == 0) return finalReach;
        commitCalls++;
        Bounds region = finalReach;
        Bounds prior;
        // The old committed reach is included so areas the previous stroke painted, and this one
        // no longer covers, are also redrawn. Old (0..2) with final (1..3) gives a region of
        // (0..3), while (1..3) is stored.
        if (committed.TryGetValue(key, out prior)) { region = Union(region, prior); known = true; }
        if (live.TryGetValue(key, out prior))      region = Union(region, prior);
        live.Remove(key);
        // Committed is replaced, not unioned: the stored reach is this stroke's final reach alone.
        committed[key] = finalReach;
        lastKey = key;
        lastRegionMin = region.min;
        lastRegionMax = region.max;
        return region;
    }

    /// <summary>Committed reach for the key; false when none was ever recorded.</summary>
    public bool Committed(string layerName, out Bounds b)
    {
        return committed.TryGetValue(KeyOf(layerName), out b);
    }

    /// <summary>Drops both the committed and the live value for the layer.
    /// Their union is returned so the caller can remember it; false and a
    /// default out-value when there was none.</summary>
    public bool Remove(string layerName, out Bounds last)
    {
        string key = KeyOf(layerName);
        last = default(Bounds);
        // A missing committed value leaves `last` at default, and Union then returns the live
        // value by itself.
        bool had = committed.TryGetValue(key, out last);
        Bounds b;
        if (live.TryGetValue(key, out b)) { last = Union(last, b); had = true; }
        committed.Remove(key);
        live.Remove(key);
        return had;
    }

    /// <summary>Sets the committed reach for the layer directly and clears its
    /// live value (no stroke in flight survives a rebuild).</summary>
    public void SetCommitted(string layerName, Bounds b)
    {
        string key = KeyOf(layerName);
        if (key.Length == 0) return;
        committed[key] = b;
        live.Remove(key);
    }

    /// <summary>Every layer key this instance has seen a stroke for.</summary>
    public List<string> Keys()
    {
        // A new list is returned, so callers can call RemoveKey while walking it without changing
        // the maps they iterate.
        var list = new List<string>(committed.Keys);
        foreach (string k in live.Keys) if (!committed.ContainsKey(k)) list.Add(k);
        return list;
    }

    /// <summary>A key's whole footprint, committed and in-flight unioned. The
    /// key is used as given (as returned by Keys()). False when no stroke was
    /// ever seen for the key.</summary>
    public bool PlaceOfKey(string key, out Bounds b)
    {
        // This method does not normalise the key through KeyOf; a raw layer name with a different
        // case or padding will not match.
        b = default(Bounds);
        bool found = false;
        Bounds c;
        if (committed.TryGetValue(key, out c)) { b = c; found = true; }
        if (live.TryGetValue(key, out c))      { b = Union(b, c); found = true; }
        return found;
    }

    /// <summary>Removes the key from both maps, for sweeps that drop entries
    /// while walking a Keys() snapshot.</summary>
    public void RemoveKey(string key)
    {
        committed.Remove(key);
        live.Remove(key);
    }

    /// <summary>Fresh session (project created or opened): every recorded
    /// reach is dropped.</summary>
    public void Clear()
    {
        committed.Clear();
        live.Clear();
    }
}
