using System.Collections.Generic;
using UnityEngine;
using JalnoNor.PBR;

/// <summary>
/// Projects the Glow brush's dabs into the Emissive channel when PBR is on and
/// the Emit chip is lit with a value above 0. Each dab draws the albedo
/// composite into the emissive layer, reading per-frame snapshots of the
/// source, of the destination, and of the destination as it was at stroke start.
/// </summary>
public class GlowEmissivePass : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ChannelWriteMask writeMask;
    public PlainStrokeChannels plainStroke;
    public PbrPaintMode pbrMode;
    /// <summary>Optional. When wired, the Emissive channel is targeted before each write.</summary>
    public ChannelGroupTargeting channelTargeting;

    public float strokePresence = 0.35f;
    public float maxBoostGain = 3f;
    public int dabsThisStroke;
    public string lastSkipReason = "";
    private Material material;

    /// <summary>
    /// Each snapshot map is keyed by PaintManager and paired with a map of the frame it was taken,
    /// so several parts painted in one frame each keep their own copies.
    /// </summary>
    private readonly Dictionary<XDPaint.PaintManager, RenderTexture> srcSnaps = new Dictionary<XDPaint.PaintManager, RenderTexture>();
    private readonly Dictionary<XDPaint.PaintManager, int> srcFrame = new Dictionary<XDPaint.PaintManager, int>();
    private readonly Dictionary<XDPaint.PaintManager, RenderTexture> dstSnaps = new Dictionary<XDPaint.PaintManager, RenderTexture>();
    private readonly Dictionary<XDPaint.PaintManager, int> dstFrame = new Dictionary<XDPaint.PaintManager, int>();
    private readonly Dictionary<XDPaint.PaintManager, RenderTexture> startSnaps = new Dictionary<XDPaint.PaintManager, RenderTexture>();
    private readonly Dictionary<XDPaint.PaintManager, int> startFrame = new Dictionary<XDPaint.PaintManager, int>();

    /// <summary>The Emissive chip's VALUE - 0 when no plain-stroke channel set is wired.</summary>
    public float EmitValue() => plainStroke != null ? plainStroke.emissiveStrength : 0f;

    /// <summary>True when the stroke should also write Emissive: Emit chip on, Emit value
    /// above 0, PBR on and everything wired. Otherwise lastSkipReason says why not.</summary>
    public bool RouteOn()
    {
        // Checks run in a fixed order, so lastSkipReason names the first unmet condition.
        if (writeMask == null || !writeMask.IsWriting(JalnoNor.PBR.PaintChannel.Emissive)) { lastSkipReason = "Emit chip off"; return false; }
        if (EmitValue() <= 0f) { lastSkipReason = "Emit value 0"; return false; }
        // A missing PBR mode component does not block the route; only an explicit off does.
        if (pbrMode != null && !pbrMode.on) { lastSkipReason = "PBR off"; return false; }
        if (paintEngine == null || layerManager == null) { lastSkipReason = "unwired"; return false; }

        lastSkipReason = "";
        return true;
    }

    /// <summary>True when the ordinary colour write also runs - Albedo visible, or no write mask wired.</summary>
    public bool ColorAlsoOn()
    {
        return writeMask == null || writeMask.IsWriting(JalnoNor.PBR.PaintChannel.Albedo);
    }

    /// <summary>Sets the dab's shader parameters. False when the shader is missing.</summary>
    public bool SetDab(Matrix4x4 camVP, Rect vpr, Vector2 brushPos, float radiusPx, float hardness,
        float glowTexels, float glowIntensity, float opacity, Vector3 camForward)
    {
        if (!EnsureMaterial()) return false;
        material.SetMatrix("_CamVP", camVP);
        material.SetVector("_ViewportRect", new Vector4(vpr.x, vpr.y, vpr.width, vpr.height));
        material.SetVector("_BrushPos", new Vector4(brushPos.x, brushPos.y, 0f, 0f));
        material.SetFloat("_BrushRadius", radiusPx);
        material.SetFloat("_BrushHardness", hardness);
        material.SetFloat("_GlowRadius", glowTexels);
        // Strength is the product of Glow and Emit; Glow 0.5 with Emit 0.4 gives 0.2 per dab.
        material.SetFloat("_Strength", Mathf.Clamp01(glowIntensity) * Mathf.Max(0f, EmitValue()));
        material.SetFloat("_Opacity", Mathf.Clamp01(opacity));
        // The gain is floored at 1 so a boost never dims the emissive value.
        material.SetFloat("_MaxGain", Mathf.Max(1f, maxBoostGain));
        material.SetFloat("_Presence", Mathf.Max(0f, strokePresence));
        material.SetVector("_CamForward", camForward);
        return true;
    }

    /// <summary>Draws one part's albedo composite into its active emissive layer.
    /// Returns the emissive PaintManager written, or null when skipped.</summary>
    public XDPaint.PaintManager DrawOnPart(XDPaint.PaintManager albedoPm, Mesh mesh, Matrix4x4 objToWorld, LayerWrite guard)
    {
        if (albedoPm == null || mesh == null || material == null) return null;
        RenderTexture albedoRt = albedoPm.GetResultRenderTexture();
        if (albedoRt == null) { lastSkipReason = "no composite"; return null; }

        XDPaint.PaintManager emissivePm = paintEngine.EnsureChannelManager(albedoPm, PaintChannel.Emissive);
        if (emissivePm == null || !emissivePm.Initialized) { lastSkipReason = "no emissive channel"; return null; }
        if (channelTargeting != null) channelTargeting.TargetChannel(albedoPm, PaintChannel.Emissive);
        RenderTexture emissiveRt = layerManager.GetActiveLayerRenderTexture(emissivePm);
        if (emissiveRt == null) { lastSkipReason = "no emissive layer"; return null; }

        RenderTexture srcSnap = Snapshot(srcSnaps, srcFrame, albedoPm, albedoRt, true);
        RenderTexture startSnap;
        // The start snapshot is taken only once per stroke and kept until EndStroke, so every dab
        // can compare against the emissive layer as it was before the stroke.
        if (!startSnaps.TryGetValue(emissivePm, out startSnap) || startSnap == null)
            startSnap = Snapshot(startSnaps, startFrame, emissivePm, emissiveRt, false);
        // Source and destination are copied because the shader reads the same layer it writes into
        // this pass.
        RenderTexture dstSnap = Snapshot(dstSnaps, dstFrame, emissivePm, emissiveRt, false);
        if (srcSnap == null || dstSnap == null || startSnap == null) return null;

        material.SetTexture("_MainTex", srcSnap);
        material.SetTexture("_DstTex", dstSnap);
        material.SetTexture("_StartTex", startSnap);
        // The texel size holds reciprocals in xy and pixel counts in zw; Max of 1 avoids dividing
        // by zero on an empty texture.
        material.SetVector("_TexelSize", new Vector4(1f / Mathf.Max(1, srcSnap.width), 1f / Mathf.Max(1, srcSnap.height),
            srcSnap.width, srcSnap.height));
        material.SetFloat("_SrcSrgb", albedoRt.sRGB ? 1f : 0f);
        material.SetFloat("_DstSrgb", emissiveRt.sRGB ? 1f : 0f);
        if (guard != null) guard.Touch(emissivePm, emissiveRt);

        // The submesh index is clamped into the mesh's valid range so a stale index still draws a
        // submesh.
        int sub = Mathf.Clamp(albedoPm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        // The active render target is restored afterwards so other rendering this frame is not
        // redirected.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = emissiveRt;
        material.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, sub);
        RenderTexture.active = prev;
        if (emissiveRt.useMipMap) emissiveRt.GenerateMips();
        dabsThisStroke++;
        return emissivePm;
    }

    /// <summary>Copies a texture into a cached temporary, at most once per frame per key.</summary>
    private RenderTexture Snapshot(Dictionary<XDPaint.PaintManager, RenderTexture> snaps,
        Dictionary<XDPaint.PaintManager, int> frames, XDPaint.PaintManager key, RenderTexture from, bool mips)
    {
        RenderTexture snap;
        bool has = snaps.TryGetValue(key, out snap) && snap != null;
        int frame;
        // A second dab in the same frame reuses the copy, so it does not see its own writes from
        // that frame.
        if (has && frames.TryGetValue(key, out frame) && frame == Time.frameCount) return snap;

        // The temporary is reallocated only when size changes; format changes of equal size keep
        // the old descriptor.
        if (!has || snap.width != from.width || snap.height != from.height)
        {
            if (has) RenderTexture.ReleaseTemporary(snap);
            RenderTextureDescriptor desc = from.descriptor;
            desc.useMipMap = mips;
            desc.autoGenerateMips = false;
            desc.depthBufferBits = 0;
            desc.msaaSamples = 1;
            snap = RenderTexture.GetTemporary(desc);
            snap.wrapMode = TextureWrapMode.Clamp;
            snaps[key] = snap;
        }
        // Every return path except the same-frame reuse refreshes the copy here.
        Graphics.Blit(from, snap);
        if (snap.useMipMap) snap.GenerateMips();
        frames[key] = Time.frameCount;
        return snap;
    }

    public void EndStroke()
    {
        Release(srcSnaps, srcFrame);
        Release(dstSnaps, dstFrame);
        Release(startSnaps, startFrame);
        dabsThisStroke = 0;
    }

    private static void Release(Dictionary<XDPaint.PaintManager, RenderTexture> snaps, Dictionary<XDPaint.PaintManager, int> frames)
    {
        foreach (RenderTexture snap in snaps.Values)
            if (snap != null) RenderTexture.ReleaseTemporary(snap);
        snaps.Clear();
        frames.Clear();
    }

    private bool EnsureMaterial()
    {
        if (material != null) return true;
        Shader shader = Shader.Find("Hidden/SMP/GlowEmissiveProject");
        if (shader == null)
        {
            Debug.LogError("[GlowEmissivePass] Shader 'Hidden/SMP/GlowEmissiveProject' not found (Assets/Resources/Shaders/GlowEmissiveProject.shader).");
            return false;
        }
        material = new Material(shader);
        material.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    private void OnDestroy()
    {
        EndStroke();
        // EndStroke runs first so pooled temporaries are returned even when destroyed mid-stroke.
        if (material != null) Destroy(material);
    }
}
