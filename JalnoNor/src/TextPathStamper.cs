using System.Collections.Generic;
using System.Diagnostics;
using JalnoNor.PBR;
using UnityEngine;
using Debug = UnityEngine.Debug;
using XDPaint;
using XDPaint.Core.Layers;

/// <summary>
/// Stamps a painted text entry into the model's PBR channels.
///
/// The text layer the baker painted is the coverage. It is written into every PBR channel that
/// the color popover has lit (Norm/Metal/Rough/AO/Height), on every visible, unlocked part the
/// text reaches. Normal gets a bevel around the letters, Height a signed offset from the
/// channel's base, and the scalar channels the text color's brightness.
/// </summary>
public class TextPathStamper : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public TextPathBaker baker;
    public SubmeshVisibilityController submeshVisibility;
    public ChannelWriteMask writeMask;
    public ChannelLayerManager channelLayers;
    public PlainStrokeChannels plainStroke;   // Height / Norm targets
    public ChannelGroupTargeting channelTargeting;   // review channel targeting

    /// <summary>
    /// When on, the scalar fill written into Metallic, Rough and AO is gamma-encoded
    /// (Mathf.LinearToGammaSpace) instead of written as the linear brightness. Height and Norm
    /// are not affected.
    /// </summary>
    public bool gammaEncodeScalars;

    /// <summary>
    /// Undo tag for a stamp. Every commit of one stamp is coalesced under this tag inside one
    /// undo group, so Ctrl+Z takes the whole stamp back in one press.
    /// </summary>
    public const string UndoTag = "text-path-stamp";
    public const string ShaderName = "Hidden/SMP/TextPathStamp";

    /// <summary>
    /// The PBR channels a text stamp may write; only the ones the popover row has lit are used.
    /// </summary>
    public static readonly PaintChannel[] StampChannels = { PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height };

    private Material mat;

    // Inspector readouts - prove what the last stamp wrote.
    public int stamps;
    public int lastPartsStamped;
    public int lastLayersWritten;
    public string lastChannels = "";
    public float lastValue;
    public float lastHeightDelta;
    public float lastNormal;
    public string lastReport = "";
    public float lastMs;

    /// <summary>Strength of the normal bevel and its width in texels at a 2048 texture; the width
    /// scales with the text texture's size.</summary>
    public float normalGain = 1f;
    public float bevelTexelsAt2K = 6f;

    /// <summary>After any channel stamp, switch the whole-model PBR display on, so you see the
    /// result in relief. On by default.</summary>
    public bool showPbrAfterStamp = true;

    void OnDestroy()
    {
        if (mat != null) Destroy(mat);
    }

    private bool EnsureMaterial()
    {
        if (mat != null) return true;
        Shader sh = Resources.Load<Shader>("Shaders/TextPathStamp");
        if (sh == null) sh = Shader.Find(ShaderName);
        if (sh == null)
        {
            Debug.LogError("[TextPathStamper] Shader Hidden/SMP/TextPathStamp not found (Assets/Resources/Shaders/TextPathStamp.shader).");
            return false;
        }
        mat = new Material(sh);
        mat.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    private void ResolveWiring()
    {
        if (writeMask == null) writeMask = FindObjectOfType<ChannelWriteMask>(true);
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>(true);
        if (plainStroke == null) plainStroke = FindObjectOfType<PlainStrokeChannels>(true);
        if (paintEngine == null && baker != null) paintEngine = baker.paintEngine;
        if (layerManager == null && baker != null) layerManager = baker.layerManager;
    }

    /// <summary>The PBR channels this text may write: the popover's lit channels.</summary>
    public List<PaintChannel> ActiveChannels()
    {
        ResolveWiring();
        var list = new List<PaintChannel>();
        foreach (var c in StampChannels)
            if (writeMask == null || writeMask.IsWriting(c)) list.Add(c);
        return list;
    }

    /// <summary>Linear luminance of the text color - the value written into the scalar
    /// channels.</summary>
    public static float Brightness(Color c)
    {
        return Mathf.Clamp01(0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b);
    }

    /// <summary>
    /// Writes the text into the PBR channels the color popover has lit, on every visible,
    /// unlocked part it reaches. The coverage is the text layer painted by TextPathBaker.
    /// Returns true if any layer was written.
    /// </summary>
    public bool Stamp(TextPathData d)
    {
        var sw = Stopwatch.StartNew();
        lastPartsStamped = 0;
        lastLayersWritten = 0;   // as-written layers, summed over channels
        lastChannels = "";
        ResolveWiring();

        if (d == null) return Refuse("select a path first.");
        if (paintEngine == null || layerManager == null || baker == null) return Refuse("not wired.");
        if (!layerManager.HasLayers()) return Refuse("load a model first.");
        if (!EnsureMaterial()) return Refuse("the stamp shader is missing.");

        // 1. Which channels: the popover row. Lit = written, like the paint brush.
        var channels = ActiveChannels();
        if (channels.Count == 0)
            return Refuse("no PBR channel is lit. Light Norm, Metal, Rough, AO or Height in the color popover's channel row, then stamp.");

        // 2. Which text layer: the layer the baker painted for this entry.
        int layer = baker.ResolveLayer(d, false);
        if (layer < 0)
            return Refuse("the text has not been painted yet - give it words and a path first.");

        float L = Brightness(d.color);
        lastValue = L;
        // The popover's height is stored around a 0.5 base, so 0.75 becomes a delta of +0.25 and
        // 0.5 becomes zero; with no PlainStrokeChannels both height and normal are zero.
        float height = plainStroke != null ? plainStroke.height - 0.5f : 0f;   // signed, around the 0.5 base
        float normal = plainStroke != null ? plainStroke.normalStrength : 0f;  // signed
        lastHeightDelta = height;
        lastNormal = normal;

        // Height at +0.00 raises and sinks nothing, so the Height channel is skipped.
        bool heightZero = channels.Contains(PaintChannel.Height) && Mathf.Abs(height) < 0.0005f;
        if (heightZero) channels.Remove(PaintChannel.Height);
        if (channels.Count == 0)
            return Refuse("Height is +0.00 in the color popover, so there is nothing to raise or sink. Set Height, then stamp.");

        // 3. Every painted part the text reaches.
        var parts = new List<int>();
        var textRts = new List<RenderTexture>();
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            // Parts are skipped by their index in activePaintManagers; that same index is stored
            // in parts and later looks the manager up again, so the list must not change during
            // the stamp.
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;
            if (submeshVisibility != null && submeshVisibility.IsSubmeshLocked(i)) continue;
            if (!baker.Carries(d, i)) continue;

            IReadOnlyList<ILayer> las = pm.LayersController.Layers;
            // The text lives at the same layer index on every part; a part with fewer layers, or a
            // null layer there, is left out rather than stamped.
            if (las == null || layer >= las.Count || las[layer] == null) continue;
            RenderTexture textRt = las[layer].RenderTexture;
            if (textRt == null) continue;

            parts.Add(i);
            textRts.Add(textRt);
        }
        if (parts.Count == 0) return Refuse("the text does not reach any visible, unlocked part.");

        // 4. Stamp every lit channel on every part, one undo group.
        var targets = new List<Target>();
        for (int k = 0; k < parts.Count; k++)
        {
            var partPm = paintEngine.activePaintManagers[parts[k]];
            foreach (var ch in channels)
            {
                // This may create the channel's manager on first use; a manager that is missing or
                // not yet initialized is skipped without refusing the whole stamp.
                var chPm = paintEngine.EnsureChannelManager(partPm, ch);
                if (chPm == null || !chPm.Initialized) continue;
                var t = new Target();
                t.part = parts[k];
                t.ch = ch;
                t.chPm = chPm;
                t.textRt = textRts[k];
                targets.Add(t);
            }
        }
        if (targets.Count == 0) return Refuse("could not prepare the PBR channels on the parts the text reaches.");

        var gmgs = new List<XDPaint.PaintManager>();
        var worked = new HashSet<int>();
        // The whole stamp - every part, every channel - is one undo group, and its commits are
        // coalesced under UndoTag, so one Ctrl+Z reverts it.
        paintEngine.BeginUndoGroup(true);
        try
        {
        paintEngine.BeginUndoCoalesce(UndoTag);
        for (int k = 0; k < targets.Count; k++)
        {
            var t = targets[k];

            // 5. Point the channel's review target at this text layer.
            if (channelTargeting == null)
                channelTargeting = FindObjectOfType<ChannelGroupTargeting>();
            if (channelTargeting != null)
                channelTargeting.TargetChannelForLayer(paintEngine.activePaintManagers[t.part], t.ch, layer);

            // Grouping is switched on once per channel manager, even when several targets share
            // it, and every manager in gmgs is switched off again in the finally block.
            if (!gmgs.Contains(t.chPm) && t.chPm.StatesController != null) { t.chPm.StatesController.EnableGrouping(true); gmgs.Add(t.chPm); }

            RenderTexture dst = layerManager.GetActiveLayerRenderTexture(t.chPm);
            if (dst == null) continue;
            // The guard's copy of the layer before the write is either handed to
            // CommitActiveLayerMasked or released here; leaving it held would leak a temporary
            // texture.
            RenderTexture priorFull = layerManager.BeginTapeGuard(dst);

            bool wrote;
            if (t.ch == PaintChannel.Normal) wrote = WriteNormal(dst, t.textRt, normal);
            else if (t.ch == PaintChannel.Height)
            {
                wrote = WriteHeight(dst, t.textRt, t.chPm, HeightBase(t.part), height);
            }
            else
            {
                // Only Metallic, Rough and AO reach this branch; for a luminance of 0.5 the
                // gamma-encoded fill is about 0.735.
                float fill = gammaEncodeScalars ? Mathf.LinearToGammaSpace(L) : L;
                var value = new Color(fill, fill, fill, 1f);
                wrote = WriteOver(dst, t.textRt, value);
            }
            if (!wrote)
                    {
                    // Nothing to commit - release the guard's copy.
                    if (priorFull != null) RenderTexture.ReleaseTemporary(priorFull);
                        continue;
                    }

            // Committing inside the undo group means this part and channel's write belongs to the
            // single undo step.
            layerManager.CommitActiveLayerMasked(t.chPm, false, priorFull, dst);
            lastLayersWritten++;
            worked.Add(t.part);
        }
        }
        finally
        {
            for (int i = 0; i < gmgs.Count; i++)
                if (gmgs[i] != null && gmgs[i].StatesController != null) gmgs[i].StatesController.DisableGrouping(true);
            // The coalesce and the undo group end before the recomposite and Render() calls below.
            paintEngine.EndUndoCoalesce();
            paintEngine.EndUndoGroup(true);
        }

        // 6. Re-composite or render (after the undo group).
        for (int k = 0; k < targets.Count; k++)
        {
            if (channelLayers != null) channelLayers.Recomposite(targets[k].part, targets[k].ch);
            else if (targets[k].chPm.Initialized) targets[k].chPm.Render();
        }

        // Make the stamp visible now by switching the PBR display on.
        if (showPbrAfterStamp && lastLayersWritten > 0 && !paintEngine.useSmpPbrDisplay)
            paintEngine.SetSmpPbrDisplay(true);

        lastPartsStamped = worked.Count;
        var names = new List<string>();
        for (int i = 0; i < channels.Count; i++) names.Add(ChannelWriteMask.ShortNameOf(channels[i]));
        lastChannels = string.Join(", ", names.ToArray());
        stamps++;
        sw.Stop();
        lastMs = (float)sw.Elapsed.TotalMilliseconds;
        // The counters above are set and stamps is bumped even when nothing was written, so the
        // readouts still show this refused attempt.
        if (lastLayersWritten == 0) return Refuse("nothing could be written.");

        string report = "";
        if (heightZero) report += " Height skipped - it is +0.00.";
        // The report only warns when the normal is flat; the flat normal was still written over
        // the text area.
        if (channels.Contains(PaintChannel.Normal) && Mathf.Abs(normal) <= 0.0005f)
            report += " Norm is Flat, so the letters wiped the normal flat - set Norm +/- to raise or sink them.";
        lastReport = "Text Path: stamped into " + lastChannels + " on " + lastPartsStamped
            + (lastPartsStamped == 1 ? " part" : " parts") + ". Ctrl+Z takes the stamp back; the text stays." + report;
        return true;
    }

    /// <summary>The Height channel's base height: the display material's _HeightBase, or 0.5
    /// when there is none.</summary>
    public float HeightBase(int part)
    {
        if (paintEngine == null || part < 0 || part >= paintEngine.activePaintManagers.Count) return 0.5f;
        Material m = paintEngine.GetDisplayMaterial(paintEngine.activePaintManagers[part]);
        return m != null && m.HasProperty("_HeightBase") ? m.GetFloat("_HeightBase") : 0.5f;
    }

    /// <summary>HEIGHT over-write: inside the text coverage the height becomes base + delta,
    /// reading the channel manager's result texture (or the layer itself when there is none).</summary>
    private bool WriteHeight(RenderTexture dst, RenderTexture textRt, XDPaint.PaintManager chPm, float baseHeight, float delta)
    {
        // The result texture is copied before the blit so the shader reads a stable copy rather
        // than a texture that may be the target itself.
        RenderTexture cur = chPm != null ? chPm.GetResultRenderTexture() : null;
        RenderTexture curCopy = cur != null ? CopyOf(cur) : null;

        RenderTexture src = CopyOf(dst);
        try
        {
            mat.SetTexture("_CovTex", textRt);
            // Without a result texture the layer's own copy stands in as the height being
            // replaced.
            mat.SetTexture("_ResTex", curCopy != null ? (Texture)curCopy : (Texture)src);
            mat.SetFloat("_Base", baseHeight);
            mat.SetFloat("_Delta", delta);
            Graphics.Blit(src, dst, mat, 3);
        }
        finally
        {
            RenderTexture.ReleaseTemporary(src);
            if (curCopy != null) RenderTexture.ReleaseTemporary(curCopy);
        }
        RegenMips(dst);
        return true;
    }

    /// <summary>NORMAL over-write: the text coverage is blurred in X and Y, and the shader turns
    /// the blurred coverage into a bevel normal scaled by amount. At zero strength the text area
    /// is written flat (0.5, 0.5, 1).</summary>
    private bool WriteNormal(RenderTexture dst, RenderTexture textRt, float amount)
    {
        // A near-zero strength writes the flat normal (0.5, 0.5, 1) inside the coverage instead of
        // running the blur.
        if (Mathf.Abs(amount) <= 0.0005f) return WriteOver(dst, textRt, new Color(0.5f, 0.5f, 1f, 1f));

        float sign = amount;                 // signed: positive raises, negative sinks
        // The bevel width scales with texture size and has a floor of 1.5 texels; a 1024 texture
        // gives 6 * 0.5 = 3 texels, and 256 would give 0.75, raised to 1.5.
        float widthTex = Mathf.Max(1.5f, bevelTexelsAt2K * (textRt.width / 2048f));
        float stride = widthTex / 4f;        // blur step
        // The blurred coverage is held in half-float, linear textures so the smooth ramp keeps its
        // gradient for the bevel.
        RenderTextureDescriptor sdesc = new RenderTextureDescriptor(textRt.width, textRt.height, RenderTextureFormat.ARGBHalf, 0);
        sdesc.sRGB = false;
        sdesc.useMipMap = false;
        sdesc.autoGenerateMips = false;
        sdesc.msaaSamples = 1;
        RenderTexture a = RenderTexture.GetTemporary(sdesc);
        RenderTexture b = RenderTexture.GetTemporary(sdesc);
        a.filterMode = FilterMode.Bilinear;
        a.wrapMode = TextureWrapMode.Clamp;
        b.filterMode = FilterMode.Bilinear;
        b.wrapMode = TextureWrapMode.Clamp;

        RenderTexture src = CopyOf(dst);
        try
        {
            mat.SetVector("_Dir", new Vector4(stride, 0f, 0f, 0f));
            Graphics.Blit(textRt, a, mat, 1);                            // smooth in X
            mat.SetVector("_Dir", new Vector4(0f, stride, 0f, 0f));
            Graphics.Blit(a, b, mat, 1);                                 // smooth in Y
            float smoothTex = widthTex * 0.5f;
            mat.SetTexture("_BlurTex", b);
            // With the default gain of 1 and a 2048 texture the relief is amount * 1 * 3 * 2.5,
            // that is 7.5 times the signed strength.
            mat.SetFloat("_Relief", sign * normalGain * smoothTex * 2.5f);
            Graphics.Blit(src, dst, mat, 2);
        }
        finally
        {
            RenderTexture.ReleaseTemporary(src);
            RenderTexture.ReleaseTemporary(a);
            RenderTexture.ReleaseTemporary(b);
        }
        RegenMips(dst);
        return true;
    }

    /// <summary>VALUE FILL: writes the value inside the text coverage and keeps the old texels
    /// everywhere else.</summary>
    private bool WriteOver(RenderTexture dst, RenderTexture textRt, Color value)
    {
        RenderTexture src = CopyOf(dst);
        try
        {
            mat.SetTexture("_CovTex", textRt);
            mat.SetVector("_ValueRGB", new Vector4(value.r, value.g, value.b, 1f));
            Graphics.Blit(src, dst, mat, 0);
        }
        finally
        {
            RenderTexture.ReleaseTemporary(src);
        }
        RegenMips(dst);
        return true;
    }

    // --- tiny helpers -----------------------------------------------------

    /// <summary>Point-sampled copy of an active channel RT (unmipped), so a pass can blend the
    /// old texel behind the text.</summary>
    private static RenderTexture CopyOf(RenderTexture rt)
    {
        RenderTextureDescriptor d = rt.descriptor;
        d.useMipMap = false;
        d.autoGenerateMips = false;
        d.msaaSamples = 1;
        d.depthBufferBits = 0;
        RenderTexture t = RenderTexture.GetTemporary(d);
        // The copy and its source are point-sampled so every texel behind the text comes out
        // exactly as it was; the source's own filter mode is put back afterwards.
        t.filterMode = FilterMode.Point;
        FilterMode prev = rt.filterMode;
        rt.filterMode = FilterMode.Point;
        Graphics.Blit(rt, t);
        rt.filterMode = prev;
        return t;
    }

    private static void RegenMips(RenderTexture rt)
    {
        // Only textures with mips but no automatic generation need this; the blits leave their
        // lower mips stale otherwise.
        if (rt.useMipMap && !rt.autoGenerateMips) rt.GenerateMips();
    }

    private bool Refuse(string why)
    {
        lastReport = "Text Path stamp: " + why;
        return false;
    }

    private class Target
    {
        public int part;
        public PaintChannel ch;
        public XDPaint.PaintManager chPm;
        public RenderTexture textRt;
    }
}
