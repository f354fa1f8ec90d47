// The project's set of decoded maps for one material (online, imported or generated), keyed by paint channel.
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// The textures of one material, one per channel. The set owns its textures: DestroyAll frees
/// them, and Add over an existing channel frees the one it replaces.
/// </summary>
public class OnlineMaterialSet
{
    /// <summary>Where the maps came from; null for generated sets.</summary>
    public OnlineAsset asset;
    /// <summary>Resolution label, e.g. "2K" or "512px".</summary>
    public string resolution = "";
    public Dictionary<PaintChannel, Texture2D> maps = new Dictionary<PaintChannel, Texture2D>();

    public int Count { get { return maps.Count; } }

    public void Add(PaintChannel channel, Texture2D tex)
    {
        Texture2D old;
        if (maps.TryGetValue(channel, out old) && old != null && old != tex) Object.Destroy(old);
        if (tex == null) maps.Remove(channel);
        else maps[channel] = tex;
    }

    public bool Has(PaintChannel channel)
    {
        Texture2D t;
        return maps.TryGetValue(channel, out t) && t != null;
    }

    public Texture2D Map(PaintChannel channel)
    {
        Texture2D t;
        return maps.TryGetValue(channel, out t) ? t : null;
    }

    public void DestroyAll()
    {
        foreach (KeyValuePair<PaintChannel, Texture2D> kv in maps)
        {
            if (kv.Value != null) Object.Destroy(kv.Value);
        }
        maps.Clear();
    }
}
