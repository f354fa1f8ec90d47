using JalnoNor.PBR;
using TriLibCore;
using TriLibCore.Utils;
using XDPaint;
using XDPaint.Tools.Raycast;
using XDPaint.Tools.Raycast.Data;
using UnityEngine.Experimental.Rendering;
using XDPaint.Utils;
using XDPaint.Tools;
using XDPaint.Tools.Image;
using System;
using TriLibCore.SFB;
using TriLibCore.Interfaces;
using JalnoNor;
using CW.Common;
using PaintIn3D;
using UnityEngine;

/// <summary>
/// DIAGNOSTIC: reads the height channel back off the GPU and measures whether there is actually a wall in it.
/// </summary>
public class HeightMapProbe : MonoBehaviour
{
    /// <summary>The renderer to probe; when empty, the one on this object.</summary>
    public Renderer targetRenderer;

    /// <summary>Which of the renderer's material slots to probe.</summary>
    public int materialIndex;

    /// <summary>The window edge in texels. 0 = the whole map.</summary>
    public int probeWindow = 1024;

    /// <summary>Window centre in [0,1]. The middle by default.</summary>
    public Vector2 probeCenter = new Vector2(0.5f, 0.5f);

    /// <summary>
    /// Minimum 95th-percentile normal tilt for PASS. The floor is amplitude: the relief has to be readable at viewing
    /// distance.
    /// </summary>
    public float minTiltDegrees = 5f;

    /// <summary>
    /// Beyond this, the fault is FREQUENCY, not amplitude - normals are near their side and the specular goes to speckle.
    /// </summary>
    public float maxTiltDegrees = 70f;

    /// <summary>
    /// The minification gate: features closer together than this many texels cannot survive their own mip chain.
    /// </summary>
    public float minFeatureWavelengthTexels = 8f;

    /// <summary>How many features may span the map before it is tiled too densely to read as a surface.</summary>
    public float maxFeaturesAcrossMap = 24f;

    /// <summary>Below this fraction of sampled texels carrying any slope the map in the window is FLAT - nothing was painted there, or the paint is not reaching the RT.</summary>
    public float minSlopeCoverage = 0.02f;

    /// <summary>What the probe last found - for reading after the fact when the answer was scrolled off the console.</summary>
    public HeightProbeReading lastReading;

    [ContextMenu("Probe Height Channel")]
    public void ProbeAndLog()
    {
        HeightProbeReading r = Probe();
        if (r == null)
        {
            Debug.Log("HEIGHT PROBE: no reading", this);
            return;
        }
        if (!r.passed)
        {
            Debug.LogWarning(r.Report(), this);
            return;
        }
        Debug.Log(r.Report(), this);
    }

    /// <summary>
    /// Probe the material at materialIndex. Returns the reading; also stored in lastReading.
    /// </summary>
    public HeightProbeReading Probe()
    {
        HeightProbeReading r = new HeightProbeReading();
        lastReading = r;

        Renderer ren = targetRenderer != null ? targetRenderer : GetComponent<Renderer>();
        if (ren == null)
        {
            r.note = "no Renderer on this object and none assigned";
            return r;
        }
        // sharedMaterials in edit mode so reading the inspector does not leak instances.
        Material[] mats = Application.isPlaying ? ren.materials : ren.sharedMaterials;
        if (mats == null || mats.Length == 0)
        {
            r.note = "renderer has no materials";
            return r;
        }
        if (materialIndex < 0 || materialIndex >= mats.Length)
        {
            r.note = "materialIndex " + materialIndex + " is outside the renderer's " + mats.Length + " material slots";
            return r;
        }
        Material m = mats[materialIndex];
        if (m == null)
        {
            r.note = "material slot " + materialIndex + " is empty";
            return r;
        }

        r.hasHeight = m.HasProperty("_HasHeight") ? m.GetFloat("_HasHeight") : 0f;
        r.heightBase = m.HasProperty("_HeightBase") ? m.GetFloat("_HeightBase") : 0.5f;
        r.bumpStrength = m.HasProperty("_BumpStrength") ? m.GetFloat("_BumpStrength") : 0f;
        r.parallaxScale = m.HasProperty("_ParallaxScale") ? m.GetFloat("_ParallaxScale") : 0f;

        Texture tex = m.HasProperty("_HeightTex") ? m.GetTexture("_HeightTex") : null;
        if (tex == null)
        {
            r.note = "no _HeightTex bound on this material - the shader's bump block cannot run, "
                + "so nothing downstream of it can be the fault";
            return r;
        }
        r.width = tex.width;
        r.height = tex.height;
        r.mipCount = MipCountOf(tex);

        RectInt win = WindowFor(tex.width, tex.height);
        Color[] pixels = ReadWindow(tex, win, r);
        if (pixels == null)
        {
            return r;
        }

        HeightProbeAnalyzer.Measure(pixels, win.width, win.height, r);
        if (!r.valid)
        {
            return r;
        }
        Judge(r);
        return r;
    }

    /// <summary>
    /// Decide PASS/FAIL and name every fault found. Deliberately not "first fault wins": a dark map AND no mips is two findings, and the second one is the one that bites next.
    /// </summary>
    public void Judge(HeightProbeReading r)
    {
        r.failures.Clear();

        if (r.hasHeight < 0.5f)
        {
            r.failures.Add("_HasHeight is " + r.hasHeight.ToString("0.##") + " - the shader skips the bump block "
                + "entirely, so the height channel is doing nothing regardless of what is in the map");
        }
        if (r.bumpStrength <= 0f)
        {
            r.failures.Add("_BumpStrength is 0 - Relief is turned all the way down");
        }
        if (r.mipCount <= 1)
        {
            r.failures.Add("the height texture has no mip chain - this speckles under minification no matter "
                + "how correct the slope is (ChannelRtMips)");
        }
        if (r.slopeCoverage < minSlopeCoverage)
        {
            r.failures.Add("only " + (r.slopeCoverage * 100f).ToString("0.#") + "% of sampled texels carry any "
                + "slope - the map in this window is flat, so either nothing was painted here or the paint "
                + "is not reaching the RT");
        }

        // The tilt and feature gates only mean anything once there IS a surface.
        if (r.slopeCoverage >= minSlopeCoverage)
        {
            if (r.tiltP95Degrees < minTiltDegrees)
            {
                r.failures.Add("p95 normal tilt is " + r.tiltP95Degrees.ToString("0.#") + " deg, under "
                    + minTiltDegrees + " - the relief is present in the data and invisible on screen. "
                    + "AMPLITUDE: raise Relief or the layer's opacity");
            }
            if (r.tiltP95Degrees > maxTiltDegrees)
            {
                r.failures.Add("p95 normal tilt is " + r.tiltP95Degrees.ToString("0.#") + " deg, over " + maxTiltDegrees
                    + " - normals are near their side and the specular will break into white speckle. "
                    + "Check the feature size below BEFORE reaching for the Relief slider");
            }
            if (r.featureWavelengthTexels < minFeatureWavelengthTexels)
            {
                r.failures.Add("features are " + r.featureWavelengthTexels.ToString("0.#") + " texels apart, under "
                    + minFeatureWavelengthTexels + " - they cannot survive their own mip chain. This is a "
                    + "FREQUENCY fault, not an amplitude one: lowering Relief will dim the crunch and never "
                    + "make it readable. Raise the tile size, or the canvas resolution if the tile size is already right");
            }
            if (r.featuresAcrossMap > maxFeaturesAcrossMap)
            {
                r.failures.Add(r.featuresAcrossMap.ToString("0") + " features span the map, over " + maxFeaturesAcrossMap
                    + " - the material is tiled too densely to read as a surface. FIX TILE SIZE FIRST AND "
                    + "RE-JUDGE: HeightStrengthEstimator measures per-texel slope, so at this density it drives "
                    + "the opacity down and fights a frequency error with an amplitude control");
            }
        }

        r.passed = r.failures.Count == 0;
    }

    /// <summary>
    /// The sub-rect to inspect, in texels. probeWindow wide/high, centred on probeCenter, clamped inside the map - and never wider than the map itself.
    /// </summary>
    public RectInt WindowFor(int w, int h)
    {
        // probeWindow at 0 or below means the whole map. The side is then the larger dimension,
        // and the clamps below cut each axis down to its own size.
        int side = probeWindow <= 0 ? Mathf.Max(w, h) : probeWindow;
        // The lower bound of 4 keeps the window large enough for the analyzer. On a map under 4
        // texels, Clamp returns the upper bound, so the width still never exceeds the map.
        int ww = Mathf.Clamp(side, 4, w);
        int wh = Mathf.Clamp(side, 4, h);
        // The window is centred, then shifted back inside. For example, a 1024 map, a 256 window
        // and centre 0.95 give 972.8 - 128 = 845, which is clamped to 768.
        int wx = Mathf.Clamp(Mathf.RoundToInt(probeCenter.x * w - ww * 0.5f), 0, w - ww);
        int wy = Mathf.Clamp(Mathf.RoundToInt(probeCenter.y * h - wh * 0.5f), 0, h - wh);
        return new RectInt(wx, wy, ww, wh);
    }

    /// <summary>
    /// Pull the requested texels off the GPU (or off a Texture2D) as CPU colours. win is in TEXEL space with y=0 at the BOTTOM, which is Unity's own convention for both ReadPixels and GetPixels, so no flip is needed here.
    /// </summary>
    public Color[] ReadWindow(Texture tex, RectInt win, HeightProbeReading r)
    {
        RenderTexture rt = tex as RenderTexture;
        if (rt != null)
        {
            // Read THROUGH the render target, so this is the RT the shader actually samples.
            RenderTexture prev = RenderTexture.active;
            Texture2D readback = null;
            try
            {
                RenderTexture.active = rt;
                // The readback is a float texture so that 16-bit or float height RTs are not
                // quantised to 8 bits before the slopes are measured.
                readback = new Texture2D(win.width, win.height, TextureFormat.RGBAFloat, false);
                readback.ReadPixels(new Rect(win.x, win.y, win.width, win.height), 0, 0);
                readback.Apply(false);
                return readback.GetPixels();
            }
            catch (Exception e)
            {
                r.note = "could not read back the height RT: " + e.Message;
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                // DestroyImmediate is used because this also runs from the context menu in edit
                // mode, where Destroy cannot be used.
                if (readback != null) { DestroyImmediate(readback); }
            }
        }

        Texture2D t2 = tex as Texture2D;
        if (t2 == null)
        {
            r.note = "_HeightTex is a " + tex.GetType().Name + ", which this cannot read";
            return null;
        }
        try
        {
            // GetPixels throws a UnityException when the texture is not CPU-readable. It is caught
            // so the reason lands in the note.
            return t2.GetPixels(win.x, win.y, win.width, win.height);
        }
        catch (UnityException)
        {
            r.note = "the imported height map is not readable - turn on Read/Write Enabled in its import settings";
            return null;
        }
    }

    /// <summary>Mip count of whatever is bound - a wall with no mip chain speckles.</summary>
    public int MipCountOf(Texture tex)
    {
        RenderTexture rt = tex as RenderTexture;
        if (rt != null)
        {
            // A render target without useMipMap counts as 1 mip whatever mipmapCount reports, so
            // the no-mip-chain fault fires for it.
            return rt.useMipMap ? Mathf.Max(1, rt.mipmapCount) : 1;
        }
        Texture2D t2 = tex as Texture2D;
        if (t2 != null)
        {
            return Mathf.Max(1, t2.mipmapCount);
        }
        return 1;
    }
}
