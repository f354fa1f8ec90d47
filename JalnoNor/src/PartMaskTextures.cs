// The project's shared upkeep of per-part mask render textures (masking tape and transparency masks).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One mask render texture per part (positional index of the paint engine's managers), sized
/// like the part's active layer, plus the read-back, fill and release steps the masks share.
/// </summary>
public static class PartMaskTextures
{
    /// <summary>Makes one mask per part filled with <paramref name="fill"/>; masks of a changed size are remade, extra ones released.</summary>
    public static void Ensure(List<RenderTexture> maskRTs, PaintEngine pe, LayerManager layerManager, int fallbackResolution, string namePrefix, Color fill)
    {
        if (pe == null) return;
        int count = pe.activePaintManagers != null ? pe.activePaintManagers.Count : 0;
        while (maskRTs.Count > count)
        {
            Release(maskRTs[maskRTs.Count - 1]);
            maskRTs.RemoveAt(maskRTs.Count - 1);
        }
        for (int i = 0; i < count; i++)
        {
            int w = fallbackResolution, h = fallbackResolution;
            RenderTexture layer = layerManager != null ? layerManager.GetActiveLayerRenderTexture(pe.activePaintManagers[i]) : null;
            if (layer != null) { w = layer.width; h = layer.height; }
            if (i < maskRTs.Count && maskRTs[i] != null && maskRTs[i].width == w && maskRTs[i].height == h) continue;
            RenderTexture rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = namePrefix + i };
            rt.Create();
            Fill(rt, fill);
            if (i < maskRTs.Count)
            {
                Release(maskRTs[i]);
                maskRTs[i] = rt;
            }
            else maskRTs.Add(rt);
        }
    }

    /// <summary>Some texel of some mask passes <paramref name="test"/>.</summary>
    public static bool AnyTexel(List<RenderTexture> maskRTs, Func<Color32, bool> test)
    {
        for (int i = 0; i < maskRTs.Count; i++)
        {
            if (maskRTs[i] == null) continue;
            Texture2D t = Read(maskRTs[i]);
            Color32[] px = t.GetPixels32();
            UnityEngine.Object.Destroy(t);
            for (int k = 0; k < px.Length; k++) if (test(px[k])) return true;
        }
        return false;
    }

    /// <summary>A readable copy of the render texture (the caller owns it).</summary>
    public static Texture2D Read(RenderTexture rt)
    {
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D t = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        t.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        t.Apply(false);
        RenderTexture.active = prev;
        return t;
    }

    public static void Fill(RenderTexture rt, Color c)
    {
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(false, true, c);
        RenderTexture.active = prev;
    }

    public static void ReleaseAll(List<RenderTexture> maskRTs)
    {
        for (int i = 0; i < maskRTs.Count; i++) Release(maskRTs[i]);
        maskRTs.Clear();
    }

    private static void Release(RenderTexture rt)
    {
        if (rt == null) return;
        rt.Release();
        UnityEngine.Object.Destroy(rt);
    }
}
