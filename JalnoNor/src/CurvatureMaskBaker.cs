// The project's curvature mask bakes (grime in cavities, wear on edges): the shared run into a paint layer.
using System;
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using XDPaint;

/// <summary>
/// Bakes a mask from CurvatureBaker's per-texel curvature into a layer over several frames, part
/// by part: <see cref="MaskColor"/> with the mask (<see cref="MaskAt"/>) as alpha, seams padded;
/// texels outside the region (onlyParts, or outside regionCamera's view) keep the layer's paint.
/// </summary>
public abstract class CurvatureMaskBaker : RegionLayerBaker
{
    public CurvatureBaker curvatureBaker;

    [Range(0.2f, 4f)] public float contrast = 1.5f;

    /// <summary>Mask colour of the bake; its alpha is replaced by the mask.</summary>
    protected abstract Color MaskColor { get; }

    /// <summary>Scale of the curvature: the given share of concave (or convex) texels reaches full strength.</summary>
    protected abstract float ScaleOf(CurvatureBaker.CurvatureData data);

    /// <summary>Mask (0..1) of one texel from its curvature, the part's scale, world normal and position.</summary>
    protected abstract float MaskAt(float curvature, float scale, Vector3 worldNormal, Vector3 worldPos, float modelSize);

    protected void StartBake(int layerIndex, Action<float, string> progress, Action<bool> done)
    {
        StartBake(Run(layerIndex, progress, done), done);
    }

    /// <summary>Raw mask (0..1) raised to the contrast, scaled by strength and broken up over the surface.</summary>
    protected float Shape(float raw, Vector3 worldPos, float modelSize)
    {
        float g = Mathf.Pow(Mathf.Clamp01(raw), contrast) * strength;
        if (breakup != null) g = breakup.Apply(g, worldPos, modelSize);
        return Mathf.Clamp01(g);
    }

    IEnumerator Run(int layerIndex, Action<float, string> progress, Action<bool> done)
    {
        BeginRun();
        if (paintEngine == null || layerManager == null || curvatureBaker == null || !layerManager.HasLayers())
        {
            lastError = curvatureBaker == null ? "no curvature baker" : "no painted model";
            Finish(done, false);
            yield break;
        }
        int written = 0;
        int parts = paintEngine.activePaintManagers.Count;
        for (int i = 0; i < parts; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.ObjectForPainting == null) continue;
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;
            if (onlyParts != null && !onlyParts.Contains(i)) continue;
            if (progress != null) progress(i / (float)parts, "Curvature of part " + (i + 1) + " of " + parts);
            yield return null;
            CurvatureBaker.CurvatureData data = curvatureBaker.GetCurvature(pm);
            if (data == null || data.curvature == null || data.mapped == null) continue;
            int res = data.resolution;
            int total = res * res;
            Transform xf = data.xform != null ? data.xform : pm.ObjectForPainting.transform;
            Renderer rend = pm.ObjectForPainting.GetComponent<Renderer>();
            float modelSize = Mathf.Max(1e-4f, rend != null ? rend.bounds.size.magnitude : 1f);
            float scale = ScaleOf(data);
            bool[] mapped = (bool[])data.mapped.Clone();
            Color[] pixels = new Color[total];
            Stopwatch clock = Stopwatch.StartNew();
            for (int t = 0; t < total && !cancelRequested; t++)
            {
                if (!mapped[t]) continue;
                Vector3 p = xf.TransformPoint(data.localPos[t]);
                Vector3 n = data.worldNormal[t].normalized;
                if (regionCamera != null && !InView(regionCamera, p, n))
                {
                    mapped[t] = false;
                    continue;
                }
                Color c = MaskColor;
                c.a = MaskAt(data.curvature[t], scale, n, p, modelSize);
                pixels[t] = c;
                if (clock.Elapsed.TotalMilliseconds > frameBudgetMs)
                {
                    if (progress != null) progress((i + t / (float)total) / parts, "Part " + (i + 1) + " of " + parts);
                    yield return null;
                    clock.Reset();
                    clock.Start();
                }
            }
            if (cancelRequested)
            {
                lastBakeCanceled = true;
                Finish(done, false);
                yield break;
            }
            bool[] filled = (bool[])mapped.Clone();
            AOSeamDilator.Dilate(pixels, filled, res, res, seamDilator != null ? seamDilator.padPixels : 4, true);
            if (regionCamera != null || onlyParts != null)
            {
                Color[] old = ReadLayer(layerManager.GetLayerRenderTexture(layerIndex), res);
                if (old != null)
                    for (int t = 0; t < total; t++)
                        if (!filled[t]) pixels[t] = old[t];
            }
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            tex.SetPixels(pixels);
            tex.Apply();
            layerManager.OverwriteLayerWithImage(layerIndex, tex, i);
            Destroy(tex);
            written++;
        }
        if (progress != null) progress(1f, written + " part(s) baked");
        if (written == 0) lastError = "no visible painted part to bake";
        Finish(done, written > 0);
    }

}
