// The project's Smart Wear bake: paint worn off the model's convex edges into a layer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using XDPaint;

/// <summary>
/// Smart Wear: bakes edge wear into a layer. Paint wears off the convex texels of each part (from
/// CurvatureBaker, scaled so the <see cref="edgePercentile"/> share of convex texels reaches
/// full strength). BakeBreakupNoise chips it over the surface. The result is
/// <see cref="wearColor"/> (bare metal) with the wear as alpha; texels outside the region
/// (onlyParts, or outside regionCamera's view) keep the layer's paint.
/// </summary>
public class WearMaskBaker : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public CurvatureBaker curvatureBaker;
    public AOSeamDilator seamDilator;
    public BakeBreakupNoise breakup;
    public MeshBakeRasterizer rasterizer;

    public Color wearColor = new Color(0.72f, 0.72f, 0.70f, 1f);
    [Range(0.5f, 1f)] public float edgePercentile = 0.9f;
    [Range(0f, 2f)] public float strength = 1f;
    [Range(0.2f, 4f)] public float contrast = 1.5f;
    public float frameBudgetMs = 12f;

    public HashSet<int> onlyParts;
    public Camera regionCamera;
    public bool isBaking;
    public bool lastBakeCanceled;
    public string lastError = "";

    bool cancelRequested;

    public void RequestCancel()
    {
        if (isBaking) cancelRequested = true;
    }

    public void StartBakeWearIntoLayer(int layerIndex, Action<float, string> progress, Action<bool> done)
    {
        if (isBaking)
        {
            if (done != null) done(false);
            return;
        }
        StartCoroutine(Run(layerIndex, progress, done));
    }

    /// <summary>Wear (0..1) of one texel from its curvature and position.</summary>
    public float WearAt(float curvature, float convexScale, Vector3 worldPos, float modelSize)
    {
        float edge = curvature > 0f && convexScale > 0f ? Mathf.Clamp01(curvature / convexScale) : 0f;
        float g = Mathf.Pow(edge, contrast) * strength;
        if (breakup != null) g = breakup.Apply(g, worldPos, modelSize);
        return Mathf.Clamp01(g);
    }

    IEnumerator Run(int layerIndex, Action<float, string> progress, Action<bool> done)
    {
        isBaking = true;
        cancelRequested = false;
        lastBakeCanceled = false;
        lastError = "";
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
            float scale = CurvatureBaker.PositivePercentile(data.curvature, data.mapped, false, edgePercentile);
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
                Color c = wearColor;
                c.a = WearAt(data.curvature[t], scale, p, modelSize);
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

    static bool InView(Camera cam, Vector3 p, Vector3 n)
    {
        Vector3 v = cam.WorldToViewportPoint(p);
        if (v.z <= 0f || v.x < 0f || v.x > 1f || v.y < 0f || v.y > 1f) return false;
        return Vector3.Dot(n, cam.transform.position - p) > 0f;
    }

    static Color[] ReadLayer(RenderTexture rt, int res)
    {
        if (rt == null) return null;
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        var full = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        full.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        full.Apply();
        RenderTexture.active = prev;
        var px = new Color[res * res];
        for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
                px[y * res + x] = full.GetPixelBilinear((x + 0.5f) / res, (y + 0.5f) / res);
        Destroy(full);
        return px;
    }

    void Finish(Action<bool> done, bool ok)
    {
        isBaking = false;
        cancelRequested = false;
        if (done != null) done(ok);
    }
}
