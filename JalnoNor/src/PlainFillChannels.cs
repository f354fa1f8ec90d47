/*
 * Extends a plain fill from albedo into the other cover channels chosen by the stroke's write
 * mask, creating per-channel paint managers when needed. FanOut fills given triangles of one
 * renderer's submeshes; FanOutScreen fills every active part through a screen-space mask stencil,
 * then paints emissive gradient targets in a second, separate masked pass. Before a channel
 * texture is created, WouldChangeNothing compares the fill value with the part's base material
 * value and skips creation when the result would look the same, counting skips. An armed gradient
 * turns emissive fills into gradient fills, and 1×1 textures cached per channel supply solid
 * values to the stencil path.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

public class PlainFillChannels : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public PlainStrokeChannels plainStroke;
    public ChannelGroupTargeting channelTargeting;
    public SubmeshBaseMaterialController baseMaterial;

    public bool skipInvisibleAllocations = true;
    /// <summary>
    /// Half of one 8-bit step: base 0.5 and fill 0.501 differ by 0.001, within 0.00196, so they
    /// count as equal.
    /// </summary>
    public float sameValueTolerance = 0.5f / 255f;

    /// <summary>
    /// lastAllocationsSkipped is reset at the start of each fan-out; totalAllocationsSkipped
    /// accumulates for the component's lifetime.
    /// </summary>
    public int lastAllocationsSkipped;
    public int totalAllocationsSkipped;

    /// <summary>
    /// When true, channels come from the write mask and missing channel textures are created; when
    /// false the choice is delegated to plainStroke.FanOutChannels.
    /// </summary>
    public bool allocateMissingChannels = true;
    /// <summary>
    /// FillChannels fills and returns this shared list, so its contents are overwritten for every
    /// part processed.
    /// </summary>
    readonly List<PaintChannel> channelScratch = new List<PaintChannel>();

    public int lastChannelWrites;

    /// <summary>
    /// Gradient state read only by emissive fills while gradArmed is true; gradRadius is in pixels
    /// as passed to ArmGradient.
    /// </summary>
    public bool gradArmed;
    public Color gradStart = Color.white, gradEnd = Color.black;
    public int gradMode;
    public Matrix4x4 gradCamVP = Matrix4x4.identity;
    public Rect gradViewport;
    public Vector2 gradP0, gradP1;
    public float gradRadius;

    /// <summary>
    /// Stays armed across fills until DisarmGradient is called.
    /// </summary>
    public void ArmGradient(Color start, Color end, int mode, Matrix4x4 camVP, Rect viewport,
                            Vector2 p0, Vector2 p1, float radiusPx)
    {
        gradArmed = true;
        gradStart = start; gradEnd = end;
        gradMode = mode; gradCamVP = camVP; gradViewport = viewport;
        gradP0 = p0; gradP1 = p1; gradRadius = radiusPx;
    }

    public void DisarmGradient()
    {
        gradArmed = false;
    }

    /// <summary>
    /// Only the emissive channel takes the gradient; every other channel still gets a solid value.
    /// </summary>
    bool EmissiveTakesGradient(PaintChannel ch)
    {
        return gradArmed && ch == PaintChannel.Emissive
               && layerManager != null && plainStroke != null;
    }

    /// <summary>
    /// A colour-only stroke never fans out; otherwise, with allocation on, any lit cover channel is
    /// enough.
    /// </summary>
    public bool Applies()
    {
        if (paintEngine == null || layerManager == null || plainStroke == null) return false;
        if (plainStroke.colorOnly) return false;
        if (allocateMissingChannels) return AnyChannelLit();
        return plainStroke.WillFanOut();
    }

    public bool AnyChannelLit()
    {
        if (plainStroke == null) return false;
        ChannelWriteMask mask = plainStroke.writeMask;
        // A missing write mask is treated as writing every channel.
        if (mask == null) return true;
        for (int i = 0; i < PlainStrokeChannels.CoverChannels.Length; i++)
            if (mask.IsWriting(PlainStrokeChannels.CoverChannels[i])) return true;
        return false;
    }

    /// <summary>
    /// Returns no channels for colour-only strokes and sky surface parts. With a null mask every
    /// cover channel except emissive is included; with a mask emissive is included only when the
    /// mask writes it.
    /// </summary>
    public List<PaintChannel> FillChannels(PaintManager albedoPm, List<PaintChannel> into)
    {
        if (!allocateMissingChannels) return plainStroke.FanOutChannels(albedoPm, into);
        if (into == null) into = new List<PaintChannel>();
        into.Clear();
        if (plainStroke == null || plainStroke.colorOnly) return into;
        if (SkySurfacePart.IsSkySurface(albedoPm)) return into;
        ChannelWriteMask mask = plainStroke.writeMask;
        for (int i = 0; i < PlainStrokeChannels.CoverChannels.Length; i++)
        {
            PaintChannel ch = PlainStrokeChannels.CoverChannels[i];
            if (mask != null && !mask.IsWriting(ch)) continue;
            if (ch == PaintChannel.Emissive && mask == null) continue;
            into.Add(ch);
        }
        return into;
    }

    public bool AlbedoSuppressed()
    {
        return Applies() && plainStroke.writeMask != null && plainStroke.writeMask.AlbedoSuppressed();
    }

    /// <summary>
    /// triIndicesPerSubmesh is indexed by submesh; entries with fewer than three indices hold no
    /// complete triangle and are skipped. Returns the number of channel fills that reported
    /// success.
    /// </summary>
    public int FanOut(Renderer rend, Mesh mesh, System.Collections.Generic.List<int>[] triIndicesPerSubmesh, bool seamFix)
    {
        lastChannelWrites = 0;
        lastAllocationsSkipped = 0;
        if (paintEngine == null || layerManager == null || plainStroke == null) return 0;
        if (plainStroke.colorOnly) return 0;
        if (rend == null || mesh == null || triIndicesPerSubmesh == null) return 0;
        for (int si = 0; si < triIndicesPerSubmesh.Length; si++)
        {
            var tris = triIndicesPerSubmesh[si];
            if (tris == null || tris.Count < 3) continue;
            PaintManager albedoPm = layerManager.FindPaintManagerFor(rend, si);
            if (albedoPm == null || paintEngine.IsSubmeshPaintBlocked(albedoPm)) continue;
            List<PaintChannel> chans = FillChannels(albedoPm, channelScratch);
            if (chans.Count == 0) continue;
            for (int ci = 0; ci < chans.Count; ci++)
            {
                PaintChannel ch = chans[ci];
                // The skip test runs before EnsureChannelManager so no channel texture is created
                // for an invisible change.
                if (SkipAllocation(albedoPm, ch)) continue;
                PaintManager dest = paintEngine.EnsureChannelManager(albedoPm, ch);
                if (dest == null) continue;
                if (channelTargeting != null) channelTargeting.TargetChannel(albedoPm, ch);
                if (EmissiveTakesGradient(ch))
                {
                    if (layerManager.FillComponentGradientOn(dest, rend, mesh, tris,
                            gradStart, gradEnd, gradMode, gradCamVP, gradViewport,
                            gradP0, gradP1, gradRadius, plainStroke.emissiveStrength, seamFix))
                        lastChannelWrites++;
                    continue;
                }
                // Every non-gradient channel gets a solid fill from the stroke's per-channel
                // colour.
                Color pixel = plainStroke.ColorFor(ch);
                if (layerManager.FillComponentSolidOn(dest, rend, mesh, tris, pixel, seamFix))
                    lastChannelWrites++;
            }
        }
        ReportSkips("FanOut");
        return lastChannelWrites;
    }

    /// <summary>
    /// The texture is created once per channel and recreated if it was destroyed, but its pixel is
    /// rewritten on every call so it always reflects the current stroke value; alpha is forced to
    /// 1. HideAndDontSave keeps it out of scene saves and unloads, which is why OnDestroy releases
    /// it.
    /// </summary>
    Texture2D ValueTexture(PaintChannel ch)
    {
        Texture2D tex;
        if (!valueTexCache.TryGetValue(ch, out tex) || tex == null)
        {
            tex = new Texture2D(1, 1, TextureFormat.RGBA32, false, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Point;
            tex.hideFlags = HideFlags.HideAndDontSave;
            valueTexCache[ch] = tex;
        }
        Color c = plainStroke.ColorFor(ch);
        c.a = 1f;
        tex.SetPixel(0, 0, c);
        tex.Apply(false);
        return tex;
    }

    /// <summary>
    /// Same as the full overload with no cover-rect culling.
    /// </summary>
    public int FanOutScreen(Texture mask, Matrix4x4 camVP, Rect viewportRect,
                            Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                            float maskThreshold, bool maskFlipY, bool occlude, bool seamFix)
    {
        return FanOutScreen(mask, camVP, viewportRect, camForward, maxAngleCos, cullRefDir,
                            maskThreshold, maskFlipY, occlude, seamFix, false, default(Rect));
    }

    /// <summary>
    /// The stencil session must begin successfully or nothing is written; End is called in finally.
    /// Emissive targets under an armed gradient are only collected during that session and painted
    /// afterwards in their own begin/end session.
    /// </summary>
    public int FanOutScreen(Texture mask, Matrix4x4 camVP, Rect viewportRect,
                            Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                            float maskThreshold, bool maskFlipY, bool occlude, bool seamFix,
                            bool useCoverRect, Rect coverRect)
    {
        lastChannelWrites = 0;
        lastAllocationsSkipped = 0;
        if (paintEngine == null || layerManager == null || plainStroke == null) return 0;
        if (plainStroke.colorOnly) return 0;
        List<PaintManager> gradDest = null;
        if (!layerManager.BeginScreenStencilFill(mask, camVP, viewportRect, camForward,
                maxAngleCos, cullRefDir, maskThreshold, maskFlipY, occlude))
            return 0;
        try
        {
            // Iterates a copy, so additions to the engine's list during the loop do not change
            // what is visited.
            List<PaintManager> all = new List<PaintManager>(paintEngine.activePaintManagers);
            for (int pi = 0; pi < all.Count; pi++)
            {
                PaintManager pm = all[pi];
                if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
                // With a cover rect, parts whose projected bounds miss the rect are skipped before
                // any channel work.
                if (useCoverRect && !PartReachesRect(pm, camVP, viewportRect, coverRect)) continue;
                List<PaintChannel> chans = FillChannels(pm, channelScratch);
                for (int ci = 0; ci < chans.Count; ci++)
                {
                    PaintChannel ch = chans[ci];
                    if (SkipAllocation(pm, ch)) continue;
                    PaintManager dest = paintEngine.EnsureChannelManager(pm, ch);
                    if (dest == null) continue;
                    if (channelTargeting != null) channelTargeting.TargetChannel(pm, ch);
                    if (EmissiveTakesGradient(ch))
                    {
                        if (gradDest == null) gradDest = new List<PaintManager>();
                        gradDest.Add(dest);
                        continue;
                    }
                    // Each channel is stamped with its 1×1 value texture at full strength.
                    if (layerManager.ScreenStencilFillOne(dest, -1, ValueTexture(ch), 1f, seamFix))
                        lastChannelWrites++;
                }
            }
        }
        finally
        {
            layerManager.EndScreenStencilFill();
        }
        if (gradDest != null && gradDest.Count > 0
            && layerManager.BeginScreenMaskGradientChannel(mask, camVP, viewportRect, camForward,
                maxAngleCos, cullRefDir, gradStart, gradEnd, gradMode, gradP0, gradP1, gradRadius,
                plainStroke.emissiveStrength, maskThreshold, maskFlipY, occlude))
        {
            try
            {
                for (int gi = 0; gi < gradDest.Count; gi++)
                    if (layerManager.ScreenMaskGradientChannelOne(gradDest[gi], seamFix))
                        lastChannelWrites++;
            }
            finally
            {
                layerManager.EndScreenMaskGradientChannel();
            }
        }
        ReportSkips("FanOutScreen");
        return lastChannelWrites;
    }

    /// <summary>
    /// Wraps WouldChangeNothing and counts every skip in both counters.
    /// </summary>
    public bool SkipAllocation(PaintManager albedoPm, PaintChannel ch)
    {
        if (!WouldChangeNothing(albedoPm, ch)) return false;
        lastAllocationsSkipped++;
        totalAllocationsSkipped++;
        return true;
    }

    /// <summary>
    /// Returns false, meaning allocate, whenever skipping is off, a reference is missing, the
    /// channel is albedo or opacity, or a channel manager already exists. Normal skips when the
    /// material flags no normal map (_HasNormal below 0.5), else when source normals are not
    /// carried. Emissive skips only at near-zero strength with a near-black or absent base
    /// emissive. Other channels skip when fill and base differ by at most sameValueTolerance.
    /// </summary>
    public bool WouldChangeNothing(PaintManager albedoPm, PaintChannel ch)
    {
        if (!skipInvisibleAllocations) return false;
        if (paintEngine == null || plainStroke == null || albedoPm == null) return false;
        if (ch == PaintChannel.Albedo || ch == PaintChannel.Opacity) return false;
        if (paintEngine.ChannelManagerFor(albedoPm, ch) != null) return false;

        Material mat = SubmeshMaterial(albedoPm);
        if (ch == PaintChannel.Normal)
        {
            if (mat != null && mat.HasProperty("_HasNormal")) return mat.GetFloat("_HasNormal") < 0.5f;
            return !paintEngine.smpPbrCarrySourceNormal;
        }
        if (ch == PaintChannel.Emissive)
        {
            if (plainStroke.emissiveStrength > sameValueTolerance) return false;
            if (mat != null && mat.HasProperty("_EmissiveBase"))
            {
                Color e = mat.GetColor("_EmissiveBase");
                return e.r <= sameValueTolerance && e.g <= sameValueTolerance && e.b <= sameValueTolerance;
            }
            return true;
        }

        float baseValue;
        if (!TryBaseValue(albedoPm, mat, ch, out baseValue)) return false;
        float filled = plainStroke.ValueFor(ch);
        return Mathf.Abs(filled - baseValue) <= sameValueTolerance;
    }

    /// <summary>
    /// Looks up the base in order: the material's base property, stored panel values, then defaults
    /// of 1 for AO and 0.5 for height, then metallic from _Metallic clamped to 0..1. Roughness with
    /// none of these returns false, so it is always allocated.
    /// </summary>
    bool TryBaseValue(PaintManager albedoPm, Material mat, PaintChannel ch, out float value)
    {
        value = 0f;
        string prop = BasePropertyFor(ch);
        if (prop == null) return false;
        if (mat != null && mat.HasProperty(prop)) { value = mat.GetFloat(prop); return true; }
        int idx = paintEngine.activePaintManagers.IndexOf(albedoPm);
        JalnoNor.PBR.BaseMaterialValues stored = baseMaterial != null && idx >= 0
            ? baseMaterial.PeekValues(idx) : null;
        if (stored != null)
        {
            // Only the four channels with a base property reach here, so the final branch is the
            // height channel.
            if (ch == PaintChannel.Metallic) value = stored.metallic;
            else if (ch == PaintChannel.Rough) value = stored.rough;
            else if (ch == PaintChannel.AO) value = stored.ao;
            else value = stored.height;
            return true;
        }
        if (ch == PaintChannel.AO) { value = 1f; return true; }
        if (ch == PaintChannel.Height) { value = 0.5f; return true; }
        if (ch == PaintChannel.Metallic && mat != null && mat.HasProperty("_Metallic"))
        { value = Mathf.Clamp01(mat.GetFloat("_Metallic")); return true; }
        return false;
    }

    static string BasePropertyFor(PaintChannel ch)
    {
        if (ch == PaintChannel.Metallic) return "_MetallicBase";
        if (ch == PaintChannel.Rough) return "_RoughBase";
        if (ch == PaintChannel.AO) return "_AOBase";
        if (ch == PaintChannel.Height) return "_HeightBase";
        return null;
    }

    /// <summary>
    /// A stored per-submesh material takes precedence; otherwise the paint manager's source
    /// material is used.
    /// </summary>
    Material SubmeshMaterial(PaintManager albedoPm)
    {
        int idx = paintEngine.activePaintManagers.IndexOf(albedoPm);
        if (idx < 0) return null;
        if (baseMaterial != null)
        {
            Material stored = baseMaterial.GetSubmeshMaterial(idx);
            if (stored != null) return stored;
        }
        if (albedoPm.Material == null) return null;
        return albedoPm.Material.SourceMaterial;
    }

    void ReportSkips(string where)
    {
        if (lastAllocationsSkipped <= 0) return;
        Debug.Log("[PlainFillChannels] " + where + ": skipped " + lastAllocationsSkipped
                  + " channel allocation(s) - the fill value matches what the part already shows"
                  + " (total " + totalAllocationsSkipped + ").");
    }

    /// <summary>
    /// Projects all eight corners of the renderer bounds: corner 5 sets bits 1 and 4, giving max x,
    /// min y, max z. Any corner at or behind the camera (w ≤ 1e-5), or no renderer, returns true so
    /// the part is kept.
    /// </summary>
    static bool PartReachesRect(PaintManager pm, Matrix4x4 camVP, Rect vpr, Rect coverRect)
    {
        Renderer rend = pm.GetComponent<Renderer>();
        if (rend == null) rend = pm.GetComponentInParent<Renderer>();
        if (rend == null) return true;
        Bounds b = rend.bounds;
        Vector3 mn = b.min, mx = b.max;
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < 8; i++)
        {
            Vector3 c = new Vector3((i & 1) != 0 ? mx.x : mn.x,
                                    (i & 2) != 0 ? mx.y : mn.y,
                                    (i & 4) != 0 ? mx.z : mn.z);
            Vector4 cl = camVP * new Vector4(c.x, c.y, c.z, 1f);
            if (cl.w <= 1e-5f) return true;
            // NDC -1..1 maps onto the viewport: -1 gives vpr.x and 1 gives vpr.x + width.
            float sx = vpr.x + (cl.x / cl.w * 0.5f + 0.5f) * vpr.width;
            float sy = vpr.y + (cl.y / cl.w * 0.5f + 0.5f) * vpr.height;
            if (sx < minX) minX = sx;
            if (sx > maxX) maxX = sx;
            if (sy < minY) minY = sy;
            if (sy > maxY) maxY = sy;
        }
        // Standard rectangle overlap test between the projected screen box and the cover rect,
        // touching edges included.
        return maxX >= coverRect.xMin && minX <= coverRect.xMax
               && maxY >= coverRect.yMin && minY <= coverRect.yMax;
    }

    readonly Dictionary<PaintChannel, Texture2D> valueTexCache = new Dictionary<PaintChannel, Texture2D>();

    /// <summary>
    /// Releases the cached value textures, which would otherwise outlive the component.
    /// </summary>
    void OnDestroy()
    {
        foreach (KeyValuePair<PaintChannel, Texture2D> kv in valueTexCache)
            if (kv.Value != null) Destroy(kv.Value);
        valueTexCache.Clear();
    }
}
