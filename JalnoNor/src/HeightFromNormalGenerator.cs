using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using JalnoNor.PBR;
using XDPaint;

/// <summary>
/// Reads a painted Normal map and writes a Height map derived from it. The normal is turned into a gradient
/// field, which is integrated on the GPU by a coarse-to-fine relaxation. The result is remapped to [0,1] and
/// added as a Height layer.
/// </summary>
public class HeightFromNormalGenerator : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ChannelLayerManager channelLayers;
    public SubmeshSelectionController selection;
    public SubmeshVisibilityController visibility;
    public PbrViewCascade viewCascade;

    /// <summary>How long the last solve took, in milliseconds.</summary>
    public float lastSolveMs;

    private Material converter;

    /// <summary>How strongly the normal's slopes are read into the gradient field. Neutral at 1.</summary>
    public float strength = 1f;

    /// <summary>
    /// On, the gain is set from the spread of the solved height. Off, only the fixed gain of 1 is used.
    /// </summary>
    public bool autoRange = true;

    /// <summary>The gain the last solve used when remapping the height.</summary>
    public float lastGain = 1f;

    /// <summary>Relaxation passes on every level but the coarsest.</summary>
    public int iterationsPerLevel = 48;

    /// <summary>Relaxation passes on the coarsest level.</summary>
    public int coarseIterations = 256;

    /// <summary>The pyramid stops halving once both sides are at or below this size.</summary>
    public int coarsestSize = 16;

    /// <summary>The largest side the solve runs at; bigger sources are halved until they fit.</summary>
    public int maxSolveSize = 2048;

    /// <summary>What the last Generate did, or why it did nothing.</summary>
    public string lastReport = "";

    /// <summary>
    /// Run it from a button or the inspector. Skips are recorded in lastReport rather than swallowed,
    /// so a failed conversion explains itself.
    /// </summary>
    /// <returns>True when added, false when skipped; the reason is in lastReport.</returns>
    public bool Generate()
    {
        int smi = (selection != null) ? selection.SelectedIndex : 0;
        if (paintEngine == null || channelLayers == null || smi < 0
            || smi >= paintEngine.activePaintManagers.Count)
        {
            return Refuse("Select a model part first.");
        }
        if (visibility != null)
        {
            if (visibility.IsSubmeshHidden(smi) || visibility.IsSubmeshLocked(smi))
            {
                return Refuse("Show and unlock the selected part first.");
            }
        }

        PaintManager pm = paintEngine.activePaintManagers[smi];
        PaintManager nm = channelLayers.ManagerFor(smi, PaintChannel.Normal);
        if (nm == null || !nm.Initialized)
        {
            return Refuse("The selected part has no Normal map to convert.");
        }
        Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
        if (mesh == null || !EnsureMaterial())
        {
            return Refuse("The normal conversion is not ready.");
        }

        RenderTexture normalRT = nm.GetResultRenderTexture();
        if (normalRT == null) { return Refuse("The Normal map is not ready yet."); }

        Material disp = paintEngine.GetDisplayMaterial(pm);
        // The display material's base height is reused so the generated layer sits at the level
        // the shader treats as zero relief. When the property is absent, 0.5 is used.
        float baseH = (disp != null && disp.HasProperty("_HeightBase")) ? disp.GetFloat("_HeightBase") : 0.5f;
        RenderTexture mask = null;
        RenderTexture heightRT = null;
        RenderTexture savedRT = RenderTexture.active;
        try
        {
            mask = HeightNormalGenerator.Allocate(normalRT.width, normalRT.height);
            RenderTexture.active = mask;
            // The mask is cleared to transparent, and then only the selected submesh's UV
            // footprint is drawn into it. Texels outside the part are left out of the solve and
            // the statistics.
            GL.Clear(false, true, Color.clear);
            if (!converter.SetPass(0))
            {
                return Refuse("Could not prepare the normal conversion.");
            }
            // The submesh index is clamped into range so a stale SubMesh value still draws a valid
            // submesh.
            Graphics.DrawMeshNow(mesh, Matrix4x4.identity,
                Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1)));
            // Active is restored before Convert, because Convert saves and restores the active
            // target itself.
            RenderTexture.active = savedRT;

            heightRT = Convert(normalRT, mask, baseH, strength);
            if (heightRT == null) { return Refuse("The normal could not be integrated."); }

            if (paintEngine.EnsureChannelManager(pm, PaintChannel.Height) == null)
            {
                return Refuse("Could not prepare the Height channel.");
            }
            int idx = channelLayers.AddImageLayerUndoable(
                smi, PaintChannel.Height, "Height from Normal", heightRT);
            if (idx < 0) { return Refuse("Could not add the generated Height layer."); }
            channelLayers.SetActiveLayer(smi, PaintChannel.Height, idx);

            if (!paintEngine.useSmpPbrDisplay) { paintEngine.SetSmpPbrDisplay(true); }
            if (viewCascade != null)
            {
                if (viewCascade.baseMaterial != null)
                {
                    viewCascade.baseMaterial.InvalidateMaterialCache();
                    viewCascade.baseMaterial.ReapplyAll();
                }
                if (viewCascade.clayPreview != null)
                {
                    viewCascade.clayPreview.SuspendForPbr();
                }
            }
            lastReport = "Added Height from Normal (" + lastSolveMs.ToString("0") + " ms).";
            return true;
        }
        finally
        {
            RenderTexture.active = savedRT;
            // The channel layer copies the RESULT into its own RT, so the generated texture is scratch.
            if (heightRT != null) { RenderTexture.ReleaseTemporary(heightRT); }
            if (mask != null) { RenderTexture.ReleaseTemporary(mask); }
        }
    }

    /// <summary>
    /// Integrates a normal map into a height map. The caller owns the returned temporary RT.
    /// </summary>
    public RenderTexture Convert(
        Texture source, Texture mask, float baseHeight, float amount)
    {
        if (source == null || !EnsureMaterial()) { return null; }

        Stopwatch sw = Stopwatch.StartNew();

        // 1. Cap the solve size; the result is scaled back to the source size at the end.
        int w = source.width, ht = source.height;
        // Halving both sides together keeps the aspect ratio, and the Max(1, ...) keeps a very
        // thin side from reaching 0. For example, 4096x1024 becomes 2048x512 with maxSolveSize at
        // 2048.
        while (Mathf.Max(w, ht) > maxSolveSize) { w = Mathf.Max(1, w >> 1); ht = Mathf.Max(1, ht >> 1); }

        GraphicsFormat fmt = FloatFormat();
        // Gradient pyramid, [0] at the solve size.
        List<RenderTexture> up = new List<RenderTexture>();
        RenderTexture heat = null, scratch = null, heightRT = null;
        RenderTexture savedRT = RenderTexture.active;
        try
        {
            // The gradient field and the pyramid are kept in float formats, because slopes and the
            // summed height go negative and beyond 1, and an 8-bit target would clamp them.
            RenderTexture grad0 = AllocFloat(w, ht, fmt);
            converter.SetTexture("_MaskTex", (mask != null) ? mask : Texture2D.whiteTexture);
            // The strength has a small positive floor, so a zero or negative amount still gives
            // the pass a usable divisor or scale rather than a flat or inverted field.
            converter.SetFloat("_Strength", Mathf.Max(amount, 0.0001f));
            converter.SetVector("_SolveTexel", new Vector4(1f / w, 1f / ht, 0f, 0f));
            Graphics.Blit(source, grad0, converter, 1);
            up.Add(grad0);

            // This halves until the longer side is at or below coarsestSize. A source already that
            // small yields a one-level pyramid, and that level gets coarseIterations.
            while (Mathf.Max(up[up.Count - 1].width, up[up.Count - 1].height) > coarsestSize)
            {
                RenderTexture top = up[up.Count - 1];
                RenderTexture next = AllocFloat(
                    Mathf.Max(1, top.width / 2), Mathf.Max(1, top.height / 2), fmt);
                Graphics.Blit(top, next, converter, 2);
                up.Add(next);
            }

            // 2. The heat solve, coarse to fine; each level starts from the one above it.
            for (int level = up.Count - 1; level >= 0; level--)
            {
                RenderTexture grad = up[level];
                RenderTexture heat1 = AllocFloat(grad.width, grad.height, fmt);
                RenderTexture heat2 = AllocFloat(grad.width, grad.height, fmt);
                // Only the coarsest level starts from zero height. Every finer level is seeded by
                // a bilinear upscale of the solution above it, so its few passes only need to fix
                // local detail.
                if (heat == null)
                {
                    RenderTexture.active = heat1;
                    GL.Clear(false, true, Color.clear);
                    RenderTexture.active = savedRT;
                }
                else
                {
                    Graphics.Blit(heat, heat1);
                    // The previous level's heat and scratch are released only after heat has been
                    // copied into the new level, so the blit never reads a returned texture.
                    RenderTexture.ReleaseTemporary(heat);
                    RenderTexture.ReleaseTemporary(scratch);
                }
                heat = heat1;
                scratch = heat2;
                // The coarsest level gets the long run because it has no seed. The finer levels
                // begin near the answer, so fewer passes are enough there.
                int n = (level == up.Count - 1) ? coarseIterations : iterationsPerLevel;
                converter.SetTexture("_GradTex", grad);
                for (int i = 0; i < n; i++)
                {
                    Graphics.Blit(heat, scratch, converter, 3);
                    // The two targets are swapped each pass because a blit cannot read and write
                    // the same texture. After the loop, heat holds the latest pass whatever the
                    // count.
                    RenderTexture sw2 = heat; heat = scratch; scratch = sw2;
                }
            }

            // 3. The mean and the spread, reduced on the GPU.
            float mean, sigma;
            Statistics(heat, up[0], fmt, out mean, out sigma);

            // A flat map gives sigma = 0, which is "no relief", not an error.
            lastGain = 1f;
            // Dividing by 3 sigma maps plus or minus three standard deviations onto plus or minus
            // 0.5 around the base. For example, sigma = 0.1 gives a gain of about 1.667.
            if (autoRange && sigma > 1e-6f) { lastGain = 0.5f / (3f * sigma); }

            // 4. Float height -> 8-bit.
            heightRT = HeightNormalGenerator.Allocate(w, ht);
            converter.SetTexture("_GradTex", up[0]);
            converter.SetFloat("_BaseHeight", baseHeight);
            converter.SetFloat("_Mean", mean);
            converter.SetFloat("_Gain", lastGain);
            Graphics.Blit(heat, heightRT, converter, 5);

            // 5. Deliver at the source's size.
            if (w != source.width || ht != source.height)
            {
                // The stretch back up uses a plain bilinear blit, so a capped solve comes out
                // smoother than the source. The float pyramid has already been released by then,
                // and only this 8-bit result remains.
                RenderTexture full = HeightNormalGenerator.Allocate(source.width, source.height);
                Graphics.Blit(heightRT, full);
                RenderTexture.ReleaseTemporary(heightRT);
                heightRT = full;
            }

            lastSolveMs = (float)sw.Elapsed.TotalMilliseconds;
            return heightRT;
        }
        catch
        {
            // The result is returned to the caller only on success. Any throw releases it here,
            // while the finally still frees the pyramid and the heat pair on both paths.
            if (heightRT != null) { RenderTexture.ReleaseTemporary(heightRT); }
            throw;
        }
        finally
        {
            RenderTexture.active = savedRT;
            foreach (RenderTexture rt in up) { RenderTexture.ReleaseTemporary(rt); }
            if (heat != null) { RenderTexture.ReleaseTemporary(heat); }
            if (scratch != null) { RenderTexture.ReleaseTemporary(scratch); }
        }
    }

    /// <summary>Mean and standard deviation of the solved height, reduced to one texel on the GPU.</summary>
    private void Statistics(
        RenderTexture heat, RenderTexture grad0, GraphicsFormat fmt, out float mean, out float sigma)
    {
        mean = 0f;
        sigma = 0f;
        RenderTexture a = null, b = null, saved = RenderTexture.active;
        Texture2D px = null;
        try
        {
            converter.SetTexture("_GradTex", grad0);
            converter.SetFloat("_Strength", 1f);
            // The first reduction runs with _Strength 1 and every later one with 0. The pass is
            // trusted to tell the seeding step, which reads the height and mask, apart from the
            // summing steps that only add the channels.
            a = AllocFloat(Mathf.Max(1, heat.width / 2), Mathf.Max(1, heat.height / 2), fmt);
            Graphics.Blit(heat, a, converter, 4);
            converter.SetFloat("_Strength", 0f);
            // Each step halves both sides, clamped at 1, so any size reaches a single texel. For
            // example, 64x64 goes 32, 16, 8, 4, 2, 1.
            while (a.width > 1 || a.height > 1)
            {
                b = AllocFloat(Mathf.Max(1, a.width / 2), Mathf.Max(1, a.height / 2), fmt);
                Graphics.Blit(a, b, converter, 4);
                RenderTexture.ReleaseTemporary(a);
                a = b; b = null;
            }
            px = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
            RenderTexture.active = a;
            px.ReadPixels(new Rect(0, 0, 1, 1), 0, 0, false);
            px.Apply(false);
            Color c = px.GetPixel(0, 0);
            // The blue channel holds the weight, which is the count of masked texels. With zero
            // weight there is no data, so mean and sigma stay 0 and the caller keeps gain 1.
            if (c.b <= 0f) { return; }
            mean = c.r / c.b;
            // The variance is computed as E[h^2] - mean^2, which rounding can push slightly below
            // zero, so it is clamped before the square root.
            sigma = Mathf.Sqrt(Mathf.Max(0f, c.g / c.b - mean * mean));
        }
        finally
        {
            RenderTexture.active = saved;
            if (a != null) { RenderTexture.ReleaseTemporary(a); }
            if (b != null) { RenderTexture.ReleaseTemporary(b); }
            if (px != null) { Destroy(px); }
        }
    }

    private static GraphicsFormat FloatFormat()
    {
        GraphicsFormat f = GraphicsFormat.R32G32B32A32_SFloat;
        // Full 32-bit float is preferred for the integration. The half-float fallback keeps the
        // solve running on devices that cannot render to 32-bit.
        if (SystemInfo.IsFormatSupported(f, GraphicsFormatUsage.Render))
        {
            return f;
        }
        return GraphicsFormat.R16G16B16A16_SFloat;
    }

    private static RenderTexture AllocFloat(int width, int height, GraphicsFormat fmt)
    {
        // A depth of 0 and a single MSAA sample are used because these are only fullscreen blit
        // targets.
        RenderTextureDescriptor d = new RenderTextureDescriptor(width, height, fmt, 0);
        d.msaaSamples = 1;
        RenderTexture rt = RenderTexture.GetTemporary(d);
        rt.wrapMode = TextureWrapMode.Clamp;
        // Bilinear filtering is needed so that the upscale seeding a finer level from a coarser
        // one is smooth rather than blocky.
        rt.filterMode = FilterMode.Bilinear;
        return rt;
    }

    public bool EnsureMaterial()
    {
        if (converter != null) { return true; }
        Shader sh = Shader.Find("Hidden/SMP/HeightFromNormal");
        if (sh == null || !sh.isSupported) { return false; }
        converter = new Material(sh)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        return true;
    }

    /// <summary>
    /// Round trip: a 64x64 horizontal height ramp is turned into a normal by the forward generator, converted
    /// back here with auto range off, and the recovered rise across the ramp is compared with the expected one.
    /// </summary>
    public string RunSelfTest(HeightNormalGenerator forward)
    {
        StringBuilder sb = new StringBuilder("NORMAL TO HEIGHT GPU TEST:");
        if (forward == null || !forward.EnsureMaterial() || !EnsureMaterial())
        {
            return sb + " FAIL (shader unavailable).";
        }
        Texture2D ramp = null;
        Texture2D readback = null;
        RenderTexture normal = null, derived = null;
        RenderTexture saved = RenderTexture.active;
        // autoRange is forced off so the recovered height keeps the ramp's scale, and it is
        // restored in finally even if the test throws.
        bool savedAutoRange = autoRange;
        try
        {
            autoRange = false;
            ramp = new Texture2D(64, 64, TextureFormat.RGBA32, false, true);
            ramp.filterMode = FilterMode.Point;
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // The ramp rises 0.4 over 63 texels. The rows are identical, so only the x
                    // direction carries slope.
                    float h = 0.3f + 0.4f * (x / 63f);
                    px[y * 64 + x] = new Color(h, h, h, 1f);
                }
            }
            ramp.SetPixels(px);
            ramp.Apply(false);

            normal = forward.Convert(ramp, Texture2D.whiteTexture, 0.5f, 50f);
            derived = Convert(normal, Texture2D.whiteTexture, 0.5f, 50f);

            readback = new Texture2D(64, 64, TextureFormat.RGBA32, false, true);
            RenderTexture.active = derived;
            readback.ReadPixels(new Rect(0, 0, 64, 64), 0, 0, false);
            readback.Apply(false);
            // The probe columns sit 8 texels in from each edge, so the clamped border texels,
            // where the relaxation is least certain, are not read.
            float lo = readback.GetPixel(8, 32).r;
            float hi = readback.GetPixel(55, 32).r;
            // The expected rise is 0.4 times (55 - 8) / 63 = 0.2984127, the ramp's own difference
            // between the two probe columns.
            float want = 0.2984127f;
            float rise = hi - lo;
            bool rampOk = Mathf.Abs(rise - want) < 0.04f &&
                          readback.GetPixel(32, 32).a > 0.99f;
            sb.Append(" ramp=" + (rampOk ? "PASS" : "FAIL")
                + " rise=" + rise.ToString("0.000") + " want=" + want.ToString("0.000")
                + " ms=" + lastSolveMs.ToString("0"));
            return sb.ToString();
        }
        catch (Exception e)
        {
            return sb + " FAIL: " + e.Message;
        }
        finally
        {
            autoRange = savedAutoRange;
            RenderTexture.active = saved;
            if (derived != null) { RenderTexture.ReleaseTemporary(derived); }
            if (normal != null) { RenderTexture.ReleaseTemporary(normal); }
            if (ramp != null) { Destroy(ramp); }
            if (readback != null) { Destroy(readback); }
        }
    }

    private bool Refuse(string reason)
    {
        lastReport = reason;
        return false;
    }

    private void OnDestroy()
    {
        if (converter != null) { Destroy(converter); }
    }
}
