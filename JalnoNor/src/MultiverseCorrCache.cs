using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Baked Multiverse correspondence maps kept per part, so a part whose map was baked paints
/// from it instead of the shared map. Owns the textures: replacing or clearing frees them.
/// </summary>
public class MultiverseCorrCache : MonoBehaviour
{
    readonly Dictionary<PaintManager, Texture> maps = new Dictionary<PaintManager, Texture>();

    public int Count { get { return maps.Count; } }

    /// <summary>The part's baked map, or null when none was baked.</summary>
    public Texture GetOrNull(PaintManager pm)
    {
        Texture t;
        return pm != null && maps.TryGetValue(pm, out t) && t != null ? t : null;
    }

    public void Store(PaintManager pm, Texture map)
    {
        if (pm == null) return;
        Texture old;
        if (maps.TryGetValue(pm, out old) && old != null && old != map) Destroy(old);
        if (map == null) maps.Remove(pm);
        else maps[pm] = map;
    }

    public void Clear()
    {
        foreach (Texture t in maps.Values) if (t != null) Destroy(t);
        maps.Clear();
    }

    void OnDestroy()
    {
        Clear();
    }
}
