using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;

// Procedural thumbnails for the glass-window preset tiles. Each is a little panel: a flat tint
// with a soft diagonal glare, one corner cut off and a thin bevel; frosted/steamed glass gets
// noise, dirty glass gets dark specks. Built once per key.
public static class GlassPresetIcons
{
    public const int Size = 64;

    /// <summary>
    /// Keyed by lower-case kind name plus "dock"; a destroyed texture compares to null and is
    /// redrawn.
    /// </summary>
    private static Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

    // The toolbar Head Jar dock icon (Resources/Icons/glass): falls back to the procedural
    // pane thumbnail so the dock works even before the illustration is imported.
    public static Texture2D DockIcon()
    {
        var tex = Resources.Load<Texture2D>("Icons/glass");
        if (tex != null) return tex;
        return Cached("dock", new Color(0.86f, 0.92f, 0.95f, 1f), 0f, 0f, dock: true);
    }

    public static Texture2D For(GlassMaterialPreset.Kind kind)
    {
        // The lower-cased enum name forms both the resource path and the cache key.
        string key = kind.ToString().ToLowerInvariant();
        // An image added under Resources/Icons/glass_<key> wins over the procedural thumbnail.
        var tex = Resources.Load<Texture2D>("Icons/glass_" + key);
        // A loaded image is returned uncached; Resources keeps its own handle.
        if (tex != null) return tex;
        Color tint = new Color(0.86f, 0.92f, 0.95f, 1f);
        float frost = 0f, speck = 0f;
        switch (kind)
        {
            case GlassMaterialPreset.Kind.WindowGlass: tint = new Color(0.80f, 0.93f, 0.84f, 1f); break;
            case GlassMaterialPreset.Kind.Windshield: tint = new Color(0.72f, 0.82f, 0.86f, 1f); break;
            case GlassMaterialPreset.Kind.DirtyGlass: tint = new Color(0.80f, 0.78f, 0.70f, 1f); speck = 0.30f; break;
            case GlassMaterialPreset.Kind.FrostedGlass: tint = new Color(0.88f, 0.90f, 0.92f, 1f); frost = 0.85f; break;
            case GlassMaterialPreset.Kind.TintedGlass: tint = new Color(0.40f, 0.46f, 0.52f, 1f); break;
            case GlassMaterialPreset.Kind.Acrylic: tint = new Color(0.90f, 0.91f, 0.88f, 1f); break;
            case GlassMaterialPreset.Kind.Crystal: tint = new Color(0.94f, 0.94f, 1f, 1f); break;
            case GlassMaterialPreset.Kind.SteamedGlass: tint = new Color(0.62f, 0.72f, 0.80f, 1f); frost = 0.7f; break;
            case GlassMaterialPreset.Kind.Water: tint = new Color(0.60f, 0.84f, 0.95f, 1f); break;
            default: break;
        }
        return Cached(key, tint, frost, speck, false);
    }

    private static Texture2D Cached(string key, Color tint, float frost, float speck, bool dock)
    {
        if (cache.TryGetValue(key, out var tex) && tex != null) return tex;
        tex = Draw(tint, frost, speck, dock);
        cache[key] = tex;
        return tex;
    }

    private static Texture2D Draw(Color tint, float frost, float speck, bool dock)
    {
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        var px = new Color[Size * Size];
        // The global random state is saved and reseeded so every draw gives the same noise, and
        // restored after so other users of Random are not disturbed.
        var prior = Random.state;
        Random.InitState(12345);

        // With Size 64 and inset 8 the panel spans 8 to 56 on each axis.
        float radius = dock ? 10f : 8f;          // panel inset from the texture edges
        float corner = 10f;                       // size of the diagonal corner cut

        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                int i = y * Size + x;
                px[i] = new Color(0, 0, 0, 0);
                // Sampling at pixel centers keeps the shape symmetric about the texture middle.
                float fx = x + 0.5f, fy = y + 0.5f;

                // Outside the panel inset stays transparent.
                if (fx < radius || fx > Size - radius || fy < radius || fy > Size - radius) continue;
                // A 45-degree diagonal cut off the upper-right corner.
                if (fx - (Size - radius) + ((Size - radius) - fy) > -corner
                    && fx > Size - radius - corner && fy > Size - radius - corner)
                    continue;

                // Flat glass tint with a soft diagonal glare.
                Color c = tint;
                float a = 0.34f;
                float along = (fx + fy) / (2 * Size);
                // Gaussian band across the diagonal peaking at along 0.42; at 0.42 glare is 1, and
                // at 0.62 about exp(-1.96), roughly 0.14.
                float glare = Mathf.Exp(-Mathf.Pow((along - 0.42f) * 7f, 2f));
                a += glare * 0.42f;
                c = Color.Lerp(c, Color.white, glare * 0.5f);
                if (frost > 0f)
                {
                    float n = Random.value;
                    // Frost jitters alpha by up to ±0.15 times frost around the tinted value.
                    a += (n - 0.5f) * 0.30f * frost;
                    c = Color.Lerp(c, Color.white, 0.25f * frost);
                }
                // About speck × 10% of pixels get a speck; 0.30 gives roughly 3%.
                if (speck > 0f && Random.value < speck * 0.10f)
                {
                    c = Color.Lerp(c, new Color(0.45f, 0.40f, 0.30f, 1f), 0.7f);
                    a += 0.25f;
                }

                // Bevel: bright thin inner edge.
                float edge = Mathf.Min(Mathf.Min(fx - radius, Size - radius - fx),
                                       Mathf.Min(fy - radius, Size - radius - fy));
                // Pixels within 2 of the inset edge are overwritten after glare, frost and specks
                // so the bevel is always bright and nearly opaque.
                if (edge < 2f)
                {
                    a = 0.95f;
                    c = Color.Lerp(c, Color.white, 0.6f);
                }
                c.a = Mathf.Clamp01(a);
                px[i] = c;
            }
        }
        Random.state = prior;
        tex.SetPixels(px);
        // No mipmaps, and the texture stays readable.
        tex.Apply(false, false);
        return tex;
    }
}
