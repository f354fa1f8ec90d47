using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint.Core;

/// <summary>
/// "Bake To Channels" - turns one layer's paint into PBR channel maps.
///
/// The layer's luminance is read as a value per covered texel: Normal builds
/// a tangent-space normal map from it as height, Metal / Rough / AO / Height
/// map it through Low/High (optionally inverted), and Emissive takes the
/// colour scaled by a brightness. Each map is written into that channel's
/// active layer on every paintable part, and the whole bake is one undo step.
/// </summary>
public class LayerChannelBake : MonoBehaviour
{
    [SerializeField] public PaintEngine paintEngine;
    [SerializeField] public LayerManager layerManager;
    [SerializeField] public ChannelGroupTargeting targeting;

    // Rows owned by a tool are refused.
    [SerializeField] public ToolLayerRegistry toolLayers;

    [SerializeField] public StatusBarController statusBar;

    /// <summary>
    /// All four per-target arrays are indexed by the T* constants and must stay TargetCount long;
    /// by default only Normal and Height are baked.
    /// </summary>
    public bool[] targetOn = new bool[TargetCount] { true, false, false, false, true, false };
    public bool[] invert = new bool[TargetCount];
    public float[] low = new float[TargetCount];
    /// <summary>
    /// Default Low 0 and High 1 pass luminance through unchanged.
    /// </summary>
    public float[] high = new float[] { 1f, 1f, 1f, 1f, 1f, 1f };

    public float normalStrength = 4f;
    public float normalSoftness = 1f;

    public float emissiveBrightness = 1f;

    public bool compensateColorSpace = true;
    public bool showPbrAfterBake = true;

    public string lastReport = "";

    // ---------- Targets ----------

    // Index order matches TargetNames and TargetChannels.
    public const int TargetCount = 6;
    public const int TNormal = 0, TMetal = 1, TRough = 2, TAO = 3, THeight = 4, TEmissive = 5;

    public static readonly string[] TargetNames = { "Normal", "Metal", "Rough", "AO", "Height", "Emissive" };
    public static readonly PaintChannel[] TargetChannels =
    {
        PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
        PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive,
    };

    public int TargetsOnCount()
    {
        int n = 0;
        for (int i = 0; i < TargetCount; i++) if (targetOn[i]) n++;
        return n;
    }

    public string TargetsOnList()
    {
        var parts = new List<string>();
        for (int i = 0; i < TargetCount; i++) if (targetOn[i]) parts.Add(TargetNames[i]);
        if (parts.Count == 0) return "";
        if (parts.Count == 1) return parts[0];
        string s = "";
        for (int i = 0; i < parts.Count; i++)
        {
            // Builds an English list, e.g. Normal, Metal and Height.
            if (i > 0) s += i == parts.Count - 1 ? " and " : ", ";
            s += parts[i];
        }
        return s;
    }

    // ---------- Refusal ----------

    /// <summary>
    /// Returns why a bake can't run on this layer, or an empty string when
    /// it can. Rows owned by a tool are refused.
    /// </summary>
    public string Refusal(int layerIndex)
    {
        if (paintEngine == null || layerManager == null) return "Bake To Channels is not wired up.";
        if (!paintEngine.isPainting) return "Load a model first.";
        if (layerIndex < 0 || layerIndex >= layerManager.GetLayerCount()) return "That layer no longer exists.";
        if (toolLayers != null && toolLayers.IsToolLayer(layerIndex))
        {
            return "This row belongs to the " + toolLayers.OwnerOfName(
                layerManager.GetLayerName(layerIndex)) + " tool, which repaints its channels. "
                + "Use ... > Bake Down Into Layer Below, then bake that layer.";
        }
        if (TargetsOnCount() == 0) return "Tick at least one channel to bake to.";
        return "";
    }

    // ---------- Bake ----------

    /// <summary>
    /// Returns texels written across all meshes and maps (0 on refusal).
    /// </summary>
    public int Bake(int layerIndex)
    {
        string refusal = Refusal(layerIndex);
        // An empty string is the only value that lets the bake proceed.
        if (refusal.Length > 0) { Report(refusal); return 0; }

        var pms = paintEngine.activePaintManagers;
        if (pms == null || pms.Count == 0) { Report("Bake needs a paintable model."); return 0; }
        // Looked up once and cached; if none exists the channel claim in WriteChannel is skipped.
        if (targeting == null) targeting = FindObjectOfType<ChannelGroupTargeting>();

        string layerName = layerManager.GetLayerName(layerIndex);
        int written = 0, touchedParts = 0, empty = 0;

        // One undo entry for the whole bake.
        paintEngine.BeginUndoGroup(true);
        // The finally ends the coalesce and then the group even when a write throws, so the undo
        // stack is never left open.
        try
        {
            // All writes are coalesced into that one entry.
            paintEngine.BeginUndoCoalesce("bakeToChannels");
            for (int pmIndex = 0; pmIndex < pms.Count; pmIndex++)
            {
                var pm = pms[pmIndex];
                // pmIndex stays the position in the full list, which is also the submesh index
                // passed to the layer manager, so skipped managers do not shift later ones.
                if (pm == null || !pm.Initialized) continue;

                var rt = layerManager.GetSubmeshLayerRenderTexture(pmIndex, layerIndex);
                if (rt == null) continue;

                int w = rt.width, h = rt.height;

                var src = layerManager.ReadLayerTexture(layerIndex, pmIndex, w, h);
                if (src == null) continue;

                Color32[] px;
                // The readback texture is destroyed even if GetPixels32 throws, so it never leaks.
                try { px = src.GetPixels32(); }
                finally { Destroy(src); }

                int n = w * h;
                var lum = new float[n];
                var cov = new byte[n];
                bool any = false;
                for (int i = 0; i < n; i++)
                {
                    var c = px[i];
                    // Alpha is kept as coverage and copied onto every map, so only painted texels
                    // are written.
                    cov[i] = c.a;
                    if (c.a != 0)
                    {
                        any = true;
                        // Rec. 601 luma weights; e.g. pure red 255 gives about 0.299.
                        lum[i] = (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;
                    }
                }
                // A part with no painted texel counts as empty, not touched, which drives the
                // no-paint message below.
                if (!any) { empty++; continue; }

                for (int i = 0; i < TargetCount; i++)
                {
                    if (!targetOn[i]) continue;

                    Texture2D map;
                    if (i == TNormal) map = BuildNormal(lum, cov, w, h, invert[i]);
                    else if (i == TEmissive) map = BuildEmissive(px, w, h);
                    else map = BuildScalar(lum, cov, w, h, invert[i], low[i], high[i]);

                    try
                    {
                        // Each map written adds one, so the return value counts maps per part,
                        // e.g. 3 parts times 2 targets gives 6.
                        written += WriteChannel(pm, TargetChannels[i], map, layerIndex);
                    }
                    finally
                    {
                        Destroy(map);
                    }
                }
                touchedParts++;
            }
        }
        finally
        {
            paintEngine.EndUndoCoalesce();
            paintEngine.EndUndoGroup(true);
        }

        // Redraw so the written channels show.
        layerManager.RenderAll();

        if (written == 0)
        {
            // The no-paint message only appears when every part was empty; otherwise the failure
            // came from channel preparation.
            Report(touchedParts == 0 && empty > 0
                ? "Layer '" + layerName + "' has no paint to bake."
                : "Bake wrote nothing - no channel could be prepared.");
            return 0;
        }

        // Show the PBR view so the bake is visible.
        if (showPbrAfterBake) ShowPbr();

        string emissiveNote = targetOn[TEmissive]
            ? " Emissive is stored and exported, but not drawn on the model yet." : "";
        Report("Baked '" + layerName + "' into " + TargetsOnList()
            + " on " + touchedParts + " part" + (touchedParts == 1 ? "" : "s")
            + ". Undo takes it back." + emissiveNote);
        return written;
    }

    // ---------- Maps ----------

    /// <summary>
    /// One greyscale value per covered texel: luminance (optionally
    /// inverted) mapped through Lerp(low, high, t), clamped to 0..1.
    /// Uncovered texels stay transparent.
    /// </summary>
    private Texture2D BuildScalar(float[] lum, byte[] cov, int w, int h, bool inv, float lo, float hi)
    {
        var px = new Color32[w * h];
        for (int i = 0; i < px.Length; i++)
        {
            byte a = cov[i];
            if (a == 0) continue;

            float t = inv ? 1f - lum[i] : lum[i];
            float v = Mathf.Clamp01(Mathf.Lerp(lo, hi, t));
            // Maps are stored in linear textures, so gamma encoding here keeps the sampled value
            // at v when compensation is on.
            if (compensateColorSpace) v = Mathf.LinearToGammaSpace(v);

            byte b = (byte)Mathf.Clamp(
                Mathf.FloorToInt(v * 255f + 0.5f), 0, 255);
            px[i] = new Color32(b, b, b, a);
        }
        return MakeLinearTexture(w, h, px, "Bake_Scalar");
    }

    /// <summary>
    /// Colour as-is, scaled by emissiveBrightness. Unlike the other targets
    /// there is no Low/High/Invert here.
    /// </summary>
    private Texture2D BuildEmissive(Color32[] src, int w, int h)
    {
        var px = new Color32[w * h];
        // A negative brightness is clamped to 0, giving black emissive rather than wrapped bytes.
        float k = Mathf.Max(0f, emissiveBrightness);
        for (int i = 0; i < px.Length; i++)
        {
            var c = src[i];
            if (c.a == 0) continue;
            px[i] = new Color32(
                EncodeColor(c.r, k), EncodeColor(c.g, k), EncodeColor(c.b, k), c.a);
        }
        return MakeLinearTexture(w, h, px, "Bake_Emissive");
    }

    private byte EncodeColor(byte channel, float k)
    {
        float v = Mathf.Clamp01(channel / 255f * k);
        if (compensateColorSpace) v = Mathf.LinearToGammaSpace(v);
        return (byte)Mathf.Clamp(Mathf.FloorToInt(v * 255f + 0.5f), 0, 255);
    }

    /// <summary>
    /// Tangent-space normals from the layer's luminance read as height.
    /// A neighbour that is uncovered or off the sheet takes the centre
    /// texel's value, so edges stay flat instead of wrapping.
    /// </summary>
    private Texture2D BuildNormal(float[] lum, byte[] cov, int w, int h, bool inv)
    {
        int n = w * h;
        var v = new float[n];
        // Uncovered texels are set to height 0 so they add nothing to the blur sums.
        for (int i = 0; i < n; i++) v[i] = cov[i] == 0 ? 0f : (inv ? 1f - lum[i] : lum[i]);

        // Softening is in 1024-px sheet pixels; scale to the actual atlas.
        float scale = w / 1024f;

        // Softness rounds to whole pixels; at 1024 wide, values below 0.5 mean no blur at all.
        int radius = Mathf.RoundToInt(Mathf.Max(0f, normalSoftness) * scale);
        if (radius > 0) v = BlurMasked(v, cov, w, h, radius);

        float strength = Mathf.Max(0f, normalStrength) * scale;
        var px = new Color32[n];
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                int i = row + x;
                byte a = cov[i];
                if (a == 0) continue;

                float hC = v[i];
                float hL = x > 0 && cov[i - 1] != 0 ? v[i - 1] : hC;
                float hR = x < w - 1 && cov[i + 1] != 0 ? v[i + 1] : hC;
                float hD = y > 0 && cov[i - w] != 0 ? v[i - w] : hC;
                float hU = y < h - 1 && cov[i + w] != 0 ? v[i + w] : hC;

                // Central differences; the half makes a one-texel step of 1 give a slope of 0.5
                // times strength.
                float dx = (hR - hL) * 0.5f * strength;
                float dy = (hU - hD) * 0.5f * strength;

                // Z stays 1 before normalising, so a flat area encodes to about (128, 128, 255).
                Vector3 nrm = new Vector3(-dx, -dy, 1f).normalized;
                px[i] = new Color32(ToByte(nrm.x), ToByte(nrm.y), ToByte(nrm.z), a);
            }
        }
        return MakeLinearTexture(w, h, px, "Bake_Normal");
    }

    private static byte ToByte(float unit) =>
        (byte)Mathf.Clamp(Mathf.FloorToInt((unit * 0.5f + 0.5f) * 255f + 0.5f), 0, 255);

    /// <summary>
    /// Mean over covered texels inside a radius-r box, so uncovered texels
    /// never bleed into the result. A texel with no covered texel in its box
    /// keeps its own value.
    ///
    /// COST is two O(n) passes whatever r is (running sums, clamped edges).
    /// </summary>
    private static float[] BlurMasked(float[] v, byte[] cov, int w, int h, int r)
    {
        int n = w * h;
        var m = new float[n];
        var vm = new float[n];
        // Masked copies: values and coverage are summed separately, and their ratio gives a mean
        // over covered texels only.
        for (int i = 0; i < n; i++) { float on = cov[i] != 0 ? 1f : 0f; m[i] = on; vm[i] = v[i] * on; }

        var sumV = new float[n];
        var sumM = new float[n];
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            float av = 0f, am = 0f;
            // Primes the running window for x = 0; off-sheet positions clamp to the edge texel, so
            // it repeats into the sums.
            for (int dx = -r; dx <= r; dx++)
            {
                int xx = Mathf.Clamp(dx, 0, w - 1);
                av += vm[row + xx];
                am += m[row + xx];
            }
            for (int x = 0; x < w; x++)
            {
                sumV[row + x] = av;
                sumM[row + x] = am;
                int left = Mathf.Clamp(x - r, 0, w - 1);
                int right = Mathf.Clamp(x + r + 1, 0, w - 1);
                // Slides the window one step: add the entering texel, drop the leaving one.
                av += vm[row + right] - vm[row + left];
                am += m[row + right] - m[row + left];
            }
        }

        var outV = new float[n];
        for (int x = 0; x < w; x++)
        {
            float av = 0f, am = 0f;
            for (int dy = -r; dy <= r; dy++)
            {
                int i = Mathf.Clamp(dy, 0, h - 1) * w + x;
                av += sumV[i];
                am += sumM[i];
            }
            for (int y = 0; y < h; y++)
            {
                int i = y * w + x;
                // The 1e-4 threshold treats a window with no covered texel as empty and keeps the
                // original value.
                outV[i] = am > 1e-4f ? av / am : v[i];
                int up = Mathf.Clamp(y - r, 0, h - 1) * w + x;
                int down = Mathf.Clamp(y + r + 1, 0, h - 1) * w + x;
                av += sumV[down] - sumV[up];
                am += sumM[down] - sumM[up];
            }
        }
        return outV;
    }

    private static Texture2D MakeLinearTexture(int w, int h, Color32[] px, string name)
    {
        // linear = true: these are DATA. Left in sRGB they would be
        // re-encoded when sampled.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true) { name = name };
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: false);
        return tex;
    }

    // ---------- Write ----------

    /// <summary>
    /// Writes one finished map into the active layer of that channel's
    /// paint manager and commits it. Returns 1 when written, else 0.
    /// </summary>
    private int WriteChannel(XDPaint.PaintManager albedoPm, PaintChannel ch, Texture2D map, int ownerLayer)
    {
        if (map == null) return 0;

        var channelPm = paintEngine.EnsureChannelManager(albedoPm, ch);
        if (channelPm == null) return 0;

        // Claim the channel for the layer BEFORE the blit below.
        if (targeting != null) targeting.TargetChannelForLayer(albedoPm, ch, ownerLayer);

        var rt = layerManager.GetActiveLayerRenderTexture(channelPm);
        if (rt == null) return 0;

        // The blit overwrites the whole active layer, including texels outside the painted area.
        Graphics.Blit(map, rt);
        layerManager.CommitActiveLayer(channelPm);
        return 1;
    }

    /// <summary>
    /// Turns the PBR display on if it is off, then refreshes the view
    /// cascade's material and suspends its clay preview. Nothing here
    /// turns the display off again.
    /// </summary>
    private void ShowPbr()
    {
        // Returns at once if the display is already on, so the cache refresh below only runs when
        // this call turns the display on.
        if (paintEngine == null || paintEngine.useSmpPbrDisplay) return;
        paintEngine.SetSmpPbrDisplay(true);

        var cascade = FindObjectOfType<PbrViewCascade>();
        if (cascade == null) return;

        // Invalidate BEFORE ReapplyAll so the material picks the bake up.
        if (cascade.baseMaterial != null)
        {
            cascade.baseMaterial.InvalidateMaterialCache();
            cascade.baseMaterial.ReapplyAll();
        }

        // Keep the clay preview from covering the PBR view.
        if (cascade.clayPreview != null) cascade.clayPreview.SuspendForPbr();
    }

    private void Report(string msg)
    {
        lastReport = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
        Debug.Log("[LayerChannelBake] " + msg);
    }
}
