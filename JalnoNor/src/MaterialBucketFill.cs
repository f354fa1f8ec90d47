/*
 * Paints an armed PBR material onto mesh parts by one of two routes: whole components, or a
 * screen-space stencil. FillComponents lays the Color map triplanar on the colour layer and fills
 * each other channel layer with a flat average of that channel's map. FillScreen instead stamps
 * every map through the layer manager's screen stencil, between a Begin and End call it must pair.
 * Both routes start by resetting lastChannelWrites. Both ask the brush controller for the extra
 * channels and let it record the credit.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// Bucket, polygon and selection fills while a PBR material is armed on the brush: the colour
/// layer gets the material's Color map, and every other map the material carries goes to its
/// channel layer (created on demand).
/// </summary>
public class MaterialBucketFill : MonoBehaviour
{
    public MaterialBrushController materialBrush;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ChannelGroupTargeting channelTargeting;
    /// <summary>Makes a part transparent before a material with an Opacity map fills it.</summary>
    public AutoTransparentPaint autoTransparent;

    /// <summary>World size of one tile of the material on a component fill.</summary>
    public float tileSize = 1f;

    /// <summary>
    /// Count of channel-layer writes (Albedo excluded) made by the last fill; the return value
    /// counts only colour-layer parts.
    /// </summary>
    public int lastChannelWrites;

    /// <summary>
    /// Reused by every fill; StrokeChannels clears and refills it, so its contents are valid only
    /// until the next fill call.
    /// </summary>
    readonly List<PaintChannel> channelScratch = new List<PaintChannel>();
    /// <summary>
    /// Keyed by texture and never cleared, so a map's average, including the grey fallback for an
    /// unreadable map, is computed only once.
    /// </summary>
    readonly Dictionary<Texture2D, Color> averageCache = new Dictionary<Texture2D, Color>();

    public bool Applies()
    {
        return materialBrush != null && materialBrush.IsActive && layerManager != null && paintEngine != null;
    }

    /// <summary>Fills one piece; returns the colour-layer parts written.</summary>
    public int Fill(Renderer rend, Mesh mesh, List<int>[] triIndicesPerSubmesh, bool seamFix)
    {
        // Wraps one piece as a single hit component; submeshCount follows the length of the
        // per-submesh triangle array.
        var hc = new MeshComponentResolver.HitComponent
        {
            renderer = rend,
            mesh = mesh,
            transform = rend != null ? rend.transform : null,
            triangleIndicesPerSubmesh = triIndicesPerSubmesh,
            submeshCount = triIndicesPerSubmesh != null ? triIndicesPerSubmesh.Length : 0
        };
        return FillComponents(new List<MeshComponentResolver.HitComponent> { hc }, seamFix);
    }

    /// <summary>Fills whole pieces: the Color map laid on triplanar, the other maps as their
    /// average value on the channel layers. Returns the colour-layer parts written.</summary>
    public int FillComponents(List<MeshComponentResolver.HitComponent> comps, bool seamFix)
    {
        lastChannelWrites = 0;
        if (!Applies() || comps == null) return 0;
        OnlineMaterialSet set = materialBrush.activeSet;
        Texture2D albedo = set.Map(PaintChannel.Albedo);
        List<PaintChannel> chans = materialBrush.StrokeChannels(channelScratch);
        int parts = 0;
        // The fill writes several layers when there are multiple components or extra channels;
        // those writes are then grouped into one undo step. A single Color-only fill is left
        // unbracketed.
        bool bracket = comps.Count > 1 || chans.Count > 0;
        if (bracket) paintEngine.BeginUndoGroup(true);
        try
        {
            for (int i = 0; i < comps.Count; i++)
            {
                MeshComponentResolver.HitComponent hc = comps[i];
                // Components missing a renderer, mesh or triangle lists are skipped without
                // stopping the loop.
                if (hc == null || hc.renderer == null || hc.mesh == null || hc.triangleIndicesPerSubmesh == null) continue;
                // The Color map is tinted white, so its texels are used unchanged, repeating every
                // tileSize world units.
                if (albedo != null)
                    parts += layerManager.FillComponentTriplanar(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, albedo,
                        Color.white, tileSize, LayerManager.TextureFillMode.Triplanar, Vector3.up, Vector2.zero, 1f, seamFix);
                for (int si = 0; si < hc.triangleIndicesPerSubmesh.Length; si++)
                {
                    List<int> tris = hc.triangleIndicesPerSubmesh[si];
                    // A list with fewer than three indices holds no whole triangle, so that
                    // submesh gets no channel fill.
                    if (tris == null || tris.Count < 3) continue;
                    PaintManager albedoPm = layerManager.FindPaintManagerFor(hc.renderer, si);
                    if (albedoPm == null || paintEngine.IsSubmeshPaintBlocked(albedoPm)) continue;
                    EnsureTransparent(set, albedoPm);
                    for (int c = 0; c < chans.Count; c++)
                    {
                        // Channel layers are created here if the part lacks them, so a first
                        // material fill can add new layers.
                        PaintManager dest = paintEngine.EnsureChannelManager(albedoPm, chans[c]);
                        if (dest == null) continue;
                        if (channelTargeting != null) channelTargeting.TargetChannel(albedoPm, chans[c]);
                        // Each channel gets one flat colour, the map's mean, so the component is
                        // uniform in that channel rather than textured.
                        if (layerManager.FillComponentSolidOn(dest, hc.renderer, hc.mesh, tris, Average(set.Map(chans[c])), seamFix))
                            lastChannelWrites++;
                    }
                }
            }
        }
        finally
        {
            // The undo group is closed even when a fill throws, keeping Begin and End paired.
            if (bracket) paintEngine.EndUndoGroup(true);
        }
        // The credit is noted once the loop ends, whether or not any part was written.
        materialBrush.NoteStrokeCredit();
        return parts;
    }

    /// <summary>Fills what a screen mask covers (or every facing part without a mask) with the
    /// material's maps as stencils. Returns the colour-layer parts written.</summary>
    public int FillScreen(Texture mask, Matrix4x4 camVP, Rect viewportRect, Vector3 camForward, float maxAngleCos,
        Vector3 cullRefDir, float maskThreshold, bool maskFlipY, bool occlude, bool seamFix)
    {
        lastChannelWrites = 0;
        if (!Applies()) return 0;
        OnlineMaterialSet set = materialBrush.activeSet;
        Texture2D albedo = set.Map(PaintChannel.Albedo);
        List<PaintChannel> chans = materialBrush.StrokeChannels(channelScratch);
        // When the stencil pass cannot start, the method returns before the try, so
        // EndScreenStencilFill is not called.
        if (!layerManager.BeginScreenStencilFill(mask, camVP, viewportRect, camForward, maxAngleCos, cullRefDir,
                maskThreshold, maskFlipY, occlude))
            return 0;
        int parts = 0;
        try
        {
            // Iterates a copy, so managers added by EnsureChannelManager during the loop are not
            // visited themselves.
            var all = new List<PaintManager>(paintEngine.activePaintManagers);
            for (int pi = 0; pi < all.Count; pi++)
            {
                PaintManager pm = all[pi];
                if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
                EnsureTransparent(set, pm);
                if (albedo != null && layerManager.ScreenStencilFillOne(pm, pi, albedo, 1f, seamFix)) parts++;
                for (int c = 0; c < chans.Count; c++)
                {
                    Texture2D map = set.Map(chans[c]);
                    if (map == null) continue;
                    PaintManager dest = paintEngine.EnsureChannelManager(pm, chans[c]);
                    if (dest == null) continue;
                    if (channelTargeting != null) channelTargeting.TargetChannel(pm, chans[c]);
                    // Channel managers pass -1 where the colour manager passes its position in the
                    // list.
                    if (layerManager.ScreenStencilFillOne(dest, -1, map, 1f, seamFix)) lastChannelWrites++;
                }
            }
        }
        finally
        {
            layerManager.EndScreenStencilFill();
        }
        // Unlike FillComponents, the credit here is noted only when something was written.
        if (parts > 0 || lastChannelWrites > 0) materialBrush.NoteStrokeCredit();
        return parts;
    }

    void EnsureTransparent(OnlineMaterialSet set, PaintManager albedoPm)
    {
        if (autoTransparent == null || !set.Has(PaintChannel.Opacity)) return;
        // A manager not found in the active list gets no transparency change.
        int positional = paintEngine.activePaintManagers.IndexOf(albedoPm);
        if (positional >= 0) autoTransparent.EnsureTransparentForStroke(positional);
    }

    /// <summary>The mean colour of a map (read once per texture); mid grey when unreadable.</summary>
    Color Average(Texture2D map)
    {
        if (map == null) return new Color(0.5f, 0.5f, 0.5f, 1f);
        Color avg;
        if (averageCache.TryGetValue(map, out avg)) return avg;
        avg = new Color(0.5f, 0.5f, 0.5f, 1f);
        if (map.isReadable)
        {
            Color32[] px = map.GetPixels32();
            if (px != null && px.Length > 0)
            {
                long r = 0, g = 0, b = 0;
                // Caps sampling near 65536 pixels: a 2048×2048 map has 4,194,304 pixels, so step
                // is 64 and 65,536 pixels are summed.
                int step = Mathf.Max(1, px.Length / 65536);
                int n = 0;
                for (int i = 0; i < px.Length; i += step) { r += px[i].r; g += px[i].g; b += px[i].b; n++; }
                avg = new Color(r / (255f * n), g / (255f * n), b / (255f * n), 1f);
            }
        }
        averageCache[map] = avg;
        return avg;
    }
}
