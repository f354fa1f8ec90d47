/*
 * Renders a crevice map from a paint object's Normal channel and feeds it to a material. Bind
 * looks up or builds one map per albedo PaintManager through BuildMap, which finds the matching
 * Normal-channel manager via paintEngine and blits its result through a shader material created on
 * first use. Cached maps are temporary render textures held until ReleaseSnapshots or OnDestroy
 * releases them. ReadCrevices builds a fresh, uncached map, resamples it and reads it back to the
 * CPU.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

public class DirtNormalCrevices : MonoBehaviour
{
    public PaintEngine paintEngine;

    /// <summary>
    /// Clamped to 0..1 when sent as _NrmFlats, so 1.4 arrives as 1.
    /// </summary>
    public float flats = 0.15f;
    public float mapStrength = 1f;
    /// <summary>
    /// Clamped to 0.5..16 in BuildMap; there gain is floored at 0.1 and mapStrength at 0.
    /// </summary>
    public float sampleTexels = 2f;
    public float gain = 3f;
    /// <summary>
    /// A cached map is never rebuilt while present, so later painting on the Normal channel shows
    /// up only after ReleaseSnapshots empties this.
    /// </summary>
    private readonly Dictionary<PaintManager, RenderTexture> strokeMaps = new();
    private Material creviceMaterial;

    public bool useNormalMap;
    public bool lastBound;

    public void Bind(Material mat, PaintManager albedoPm)
    {
        if (mat == null)
        {
            return;
        }

        RenderTexture crevMap = null;
        if (useNormalMap && albedoPm != null)
        {
            // The null check also catches a cached texture that has since been destroyed. A failed
            // build is not stored, so the next Bind tries again.
            if (!strokeMaps.TryGetValue(albedoPm, out crevMap) || crevMap == null)
            {
                crevMap = BuildMap(albedoPm);
                if (crevMap != null)
                {
                    strokeMaps[albedoPm] = crevMap;
                }
            }
        }

        lastBound = crevMap != null;
        mat.SetFloat("_UseNrmCrev", crevMap != null ? 1f : 0f);
        mat.SetTexture("_NrmCrevTex", crevMap != null ? (Texture)crevMap : Texture2D.blackTexture);
        mat.SetFloat("_NrmFlats", Mathf.Clamp01(flats));
    }

    public void ReleaseSnapshots()
    {
        foreach (var rt in strokeMaps.Values)
        {
            if (rt != null)
            {
                RenderTexture.ReleaseTemporary(rt);
            }
        }
        strokeMaps.Clear();
    }

    // Reads back the crevice map, resampled to res x res.
    public Color[] ReadCrevices(PaintManager albedoPm, int res)
    {
        // A res of zero or less is treated like the feature being off.
        if (!useNormalMap || albedoPm == null || res <= 0)
        {
            return null;
        }

        RenderTexture bmp = BuildMap(albedoPm);
        if (bmp == null)
        {
            return null;
        }

        RenderTexture sm = RenderTexture.GetTemporary(res, res, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        sm.filterMode = FilterMode.Bilinear;
        Graphics.Blit(bmp, sm);
        // This map came straight from BuildMap rather than the cache, so it is released once
        // resampled.
        RenderTexture.ReleaseTemporary(bmp);

        // ReadPixels copies from the active render texture; the previous one is restored so other
        // rendering is not disturbed.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = sm;
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
        tex.ReadPixels(new Rect(0, 0, res, res), 0, 0);
        tex.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(sm);

        // Holds res*res colours (256 gives 65,536), laid out row by row.
        Color[] px = tex.GetPixels();
        Destroy(tex);
        return px;
    }

    private void OnDestroy()
    {
        ReleaseSnapshots();
        if (creviceMaterial != null)
        {
            Destroy(creviceMaterial);
        }
    }

    /// <summary>Render a baked UV crevice map from the Normal channel.</summary>
    private RenderTexture BuildMap(PaintManager albedoPm)
    {
        // The caller owns the returned temporary: Bind caches it and ReadCrevices releases it.
        if (paintEngine == null || !EnsureMaterial())
        {
            return null;
        }

        PaintManager pm = paintEngine.ChannelManagerFor(albedoPm, PaintChannel.Normal);
        if (pm == null || !pm.Initialized)
        {
            return null;
        }

        RenderTexture src = pm.GetResultRenderTexture();
        if (src == null)
        {
            return null;
        }

        // Same size as the source, so the step is measured in source texels.
        RenderTexture crev = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        crev.filterMode = FilterMode.Bilinear;
        // Clamp keeps offset samples at the borders from wrapping to the opposite edge.
        crev.wrapMode = TextureWrapMode.Clamp;

        creviceMaterial.SetFloat("_Strength", Mathf.Max(0f, mapStrength));
        creviceMaterial.SetFloat("_Step", Mathf.Clamp(sampleTexels, 0.5f, 16f));
        creviceMaterial.SetFloat("_Gain", Mathf.Max(0.1f, gain));

        // Bilinear is forced only for this blit and the source's own filter mode is put back
        // afterwards.
        FilterMode fm = src.filterMode;
        src.filterMode = FilterMode.Bilinear;
        Graphics.Blit(src, crev, creviceMaterial);
        src.filterMode = fm;
        return crev;
    }

    private bool EnsureMaterial()
    {
        if (creviceMaterial != null)
        {
            return true;
        }

        Shader shader = Shader.Find("Hidden/SMP/DirtNormalCrevice");
        if (shader == null)
        {
            Debug.LogError("[DirtNormalCrevices] Shader 'Hidden/SMP/DirtNormalCrevice' not found. It must live in Assets/Resources/Shaders so it ships in builds.");
            return false;
        }

        creviceMaterial = new Material(shader);
        // Kept out of saved scenes; OnDestroy destroys it explicitly.
        creviceMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }
}
