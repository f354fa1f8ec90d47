using UnityEngine;
using JalnoNor.PBR;

/// A PBR decal: named source textures applied to the mesh above its albedo and the
/// other channels. A normal can be derived from the height channel when no explicit
/// normal is assigned.
public class PbrDecal : MonoBehaviour
{
    public string decalName = "Decal";
    public string sourceFolder = "";
    public float normalFromHeightStrength = 1f;

    public bool builtIn;

    /// <summary>
    /// Textures assigned here are owned by the decal: SetTex and OnDestroy destroy them.
    /// </summary>
    public Texture2D colorTex, normalTex, metalTex, roughTex, aoTex, heightTex, maskTex, emissiveTex;

    // Per-texture strength: each channel's own amount, scaling the bake/preview
    // contribution of that texture.
    public float normalAmount = 1f;
    public float metalAmount = 1f;
    public float roughAmount = 1f;
    public float aoAmount = 1f;
    public float colorAmount = 1f;
    /// <summary>
    /// Height starts at half strength, unlike the other channels, which start at full.
    /// </summary>
    public float heightAmount = 0.5f;

    public float sliceBorder;

    public Texture2D Tex(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return colorTex;
            case PaintChannel.Normal: return normalTex;
            case PaintChannel.Metallic: return metalTex;
            case PaintChannel.Rough: return roughTex;
            case PaintChannel.AO: return aoTex;
            case PaintChannel.Height: return heightTex;
            default: return null;
        }
    }

    // The texture in a PBR set slot, including the mask and emissive slots that have
    // no paint channel.
    public Texture2D Tex(PbrSetSlot slot)
    {
        switch (slot)
        {
            case PbrSetSlot.Color:     return colorTex;
            case PbrSetSlot.Normal:    return normalTex;
            case PbrSetSlot.Metallic:  return metalTex;
            case PbrSetSlot.Roughness: return roughTex;
            case PbrSetSlot.AO:        return aoTex;
            case PbrSetSlot.Height:    return heightTex;
            case PbrSetSlot.Mask:      return maskTex;
            case PbrSetSlot.Emissive:  return emissiveTex;
            default: return null;
        }
    }

    // Assigns a slot's texture and destroys the texture it replaces, so a re-drop
    // cannot leak one per attempt.
    public void SetTex(PbrSetSlot slot, Texture2D t)
    {
        Texture2D old = Tex(slot);
        // Assigning the texture already in the slot leaves it alive; only a different replaced
        // texture is destroyed.
        if (old != null && old != t) Object.Destroy(old);
        switch (slot)
        {
            case PbrSetSlot.Color:     colorTex = t;    break;
            // A normal set by hand is explicit, so BuildNormalFromHeight will no longer overwrite
            // it.
            case PbrSetSlot.Normal:    normalTex = t;   normalGenerated = false; break;
            case PbrSetSlot.Metallic:  metalTex = t;    break;
            case PbrSetSlot.Roughness: roughTex = t;    break;
            case PbrSetSlot.AO:        aoTex = t;       break;
            case PbrSetSlot.Height:    heightTex = t;   break;
            case PbrSetSlot.Mask:      maskTex = t;     break;
            case PbrSetSlot.Emissive:  emissiveTex = t; break;
        }
    }

    public bool Has(PaintChannel ch) => Tex(ch) != null;
    public float Amount(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo:    return colorAmount;
            case PaintChannel.Normal:    return normalAmount;
            case PaintChannel.Metallic:  return metalAmount;
            case PaintChannel.Rough:     return roughAmount;
            case PaintChannel.AO:        return aoAmount;
            case PaintChannel.Height:    return heightAmount;
            default:                     return 1f;
        }
    }
    /// <summary>
    /// Counts only the six paint channels; mask and emissive alone leave a decal unusable.
    /// </summary>
    public int ChannelCount()
    {
        int n = 0;
        if (colorTex != null) n++;
        if (normalTex != null) n++;
        if (metalTex != null) n++;
        if (roughTex != null) n++;
        if (aoTex != null) n++;
        if (heightTex != null) n++;

        return n;
    }

    public string ChannelList()
    {
        string s = "";
        if (colorTex != null) s += "Color ";
        //'(built)' is shown for normals derived from the height channel.
        if (normalTex != null) s += normalGenerated ? "Normal(built) " : "Normal ";
        if (metalTex != null) s += "Metal ";
        if (roughTex != null) s += "Rough ";
        if (aoTex != null) s += "AO ";
        if (heightTex != null) s += "Height ";
        if (maskTex != null) s += "Mask ";
        if (emissiveTex != null) s += "Emissive ";

        return s.TrimEnd();
    }

    // The texture the decal's aspect is measured from: mask first, then colour,
    // then the other channels.
    public Texture2D ReferenceTexture()
    {
        if (maskTex != null) return maskTex;
        if (colorTex != null) return colorTex;
        if (heightTex != null) return heightTex;
        if (normalTex != null) return normalTex;
        if (roughTex != null) return roughTex;
        if (metalTex != null) return metalTex;
        return aoTex;
    }

    public float Aspect()
    {
        Texture2D r = ReferenceTexture();
        if (r == null || r.height <= 0) return 1f;
        // Floored at 0.01 so a very wide reference cannot drive a derived height to zero; a 1024
        // by 512 texture gives 2.
        return Mathf.Max(0.01f, (float)r.width / r.height);
    }

    //A decal with no paint channel cannot be applied.
    public bool IsUsable() => ChannelCount() > 0;

    // ---------------------------------------------------------------------------

    // Central-difference normal from the height channel's red value. Strength is
    // scaled by the larger texture dimension.
    public bool normalGenerated;
    public bool colorAlphaIsCoverage;
    public void BuildNormalFromHeight()
    {
        if (heightTex == null) return;
        // A generated normal may be rebuilt, for example after a strength change, but an assigned
        // one is kept.
        if (normalTex != null && !normalGenerated) return; // explicit normal wins
        int w = heightTex.width, h = heightTex.height;
        Color32[] src;
        try { src = heightTex.GetPixels32(); }
        catch (System.Exception) { return; }
        // Unreadable textures or a pixel count that differs from width times height leave the
        // normal as it was.
        if (src == null || src.Length != w * h) return;
        Color32[] outp = new Color32[w * h];
        // The slope is scaled by the larger side, so a 512 by 256 height map with strength 1 gives
        // k = 512 * 0.5 / 255, about 1.0 per red step.
        float k = normalFromHeightStrength * Mathf.Max(w, h) * 0.5f / 255f;
        for (int y = 0; y < h; y++)
        {
            // Edges clamp to the border pixel, turning the difference there one sided but still
            // halved.
            int y0 = Mathf.Max(0, y - 1), y1 = Mathf.Min(h - 1, y + 1);
            for (int x = 0; x < w; x++)
            {
                int x0 = Mathf.Max(0, x - 1), x1 = Mathf.Min(w - 1, x + 1);
                float dx = (src[y * w + x1].r - src[y * w + x0].r) * 0.5f * k;
                float dy = (src[y1 * w + x].r - src[y0 * w + x].r) * 0.5f * k;
                // Steeper height gives a normal tilted away from the rise; z stays 1 before
                // normalising so a flat area encodes as (128, 128, 255).
                Vector3 n = new Vector3(-dx, -dy, 1f).normalized;
                outp[y * w + x] = new Color32(
                    (byte)Mathf.Clamp(Mathf.RoundToInt((n.x * 0.5f + 0.5f) * 255f), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt((n.y * 0.5f + 0.5f) * 255f), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt((n.z * 0.5f + 0.5f) * 255f), 0, 255), 255);
            }
        }
        // Destroy any prior generated normal so a strength change rebuilds cleanly
        if (normalTex != null && normalGenerated) Object.Destroy(normalTex);
        normalTex = MakeTexture(w, h, outp, true, decalName + "_normal");
        normalGenerated = true;
    }

    // ---------------------------------------------------------------------------

    public static Texture2D MakeTexture(int w, int h, Color32[] px, bool linear, string name)
    {
        // Linear is set for data textures such as normals, so no sRGB conversion alters their
        // values.
        Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear)
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave
        };
        t.SetPixels32(px);
        // Mipmaps are generated and the pixels stay readable, so later reads of these textures
        // still work.
        t.Apply(true, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 4;
        return t;
    }

    void OnDestroy()
    {
        DestroyTex(colorTex);
        DestroyTex(normalTex);
        DestroyTex(metalTex);
        DestroyTex(roughTex);
        DestroyTex(aoTex);
        DestroyTex(heightTex);
        DestroyTex(maskTex);
        DestroyTex(emissiveTex);
        // The thumbnail is owned too and goes with the decal's textures.
        DestroyTex(thumbnail);
    }

    static void DestroyTex(Texture2D t)
    {
        if (t != null) Object.Destroy(t);
    }
    public float defaultSize = 0.08f, edgeSoftness = 0.05f;
    public bool lockAspect = true;

    // Thumbnail
    public Texture2D thumbnail;
}
