// The project's texel bakes into a paint layer (ambient occlusion, grime, wear): the shared state, region and cancel.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// State shared by the bakes that write a layer texel by texel over several frames: the bake
/// region (onlyParts, regionCamera), progress state, cancel and the layer read-back that keeps the
/// layer's paint outside the region.
/// </summary>
public abstract class RegionLayerBaker : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MeshBakeRasterizer rasterizer;
    public AOSeamDilator seamDilator;
    public BakeBreakupNoise breakup;

    [Range(0f, 2f)] public float strength = 1f;
    public float frameBudgetMs = 12f;

    /// <summary>Bake region: only these positional parts when set; every visible part when null.</summary>
    public HashSet<int> onlyParts;
    /// <summary>Bake region: only texels this camera sees (in its view, facing it) when set.</summary>
    public Camera regionCamera;

    public bool isBaking;
    public bool lastBakeCanceled;
    public string lastError = "";

    protected bool cancelRequested;

    public void RequestCancel()
    {
        if (isBaking) cancelRequested = true;
    }

    /// <summary>Starts the run as a coroutine, or answers false at once while a bake is running.</summary>
    protected void StartBake(IEnumerator run, Action<bool> done)
    {
        if (isBaking)
        {
            if (done != null) done(false);
            return;
        }
        StartCoroutine(run);
    }

    protected void BeginRun()
    {
        isBaking = true;
        cancelRequested = false;
        lastBakeCanceled = false;
        lastError = "";
    }

    protected void Finish(Action<bool> done, bool ok)
    {
        isBaking = false;
        cancelRequested = false;
        if (done != null) done(ok);
    }

    /// <summary>True when the point lies in the camera's view and its normal faces the camera.</summary>
    protected static bool InView(Camera cam, Vector3 p, Vector3 n)
    {
        Vector3 v = cam.WorldToViewportPoint(p);
        if (v.z <= 0f || v.x < 0f || v.x > 1f || v.y < 0f || v.y > 1f) return false;
        return Vector3.Dot(n, cam.transform.position - p) > 0f;
    }

    /// <summary>The layer's pixels resampled to res x res, or null without a layer.</summary>
    protected static Color[] ReadLayer(RenderTexture rt, int res)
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
}
