using System.Collections.Generic;
using UnityEngine;
using PaintCore;

// A skeleton of bones, seen through the generic surface-object pointer.
//
// It REUSES PbrDecalPointerAdapter rather than duplicating it: a skeleton is a
// group of footprint decals, so what already works for those works for a
// skeleton unchanged, and the parts that differ (the pick shape, opening the
// skeleton editor) are small overrides on top.
//
// There is deliberately NO separate Store: skeleton decals live in PbrDecalStore.
public class SkeletonPointerAdapter : PbrDecalPointerAdapter
{
    public SkeletonTool skeletonTool;

    // On by default: a bone is picked by the outline of its own mask rather than
    // by its rectangular frame.
    public bool screenBox = true;

    public int maskGrid = 64;
    public float maskThreshold = 0.5f;
    public int cachedMasks;

    // Scanning a mask is costly while pointing, so the outline is cached per
    // texture and shared by every pick.
    readonly Dictionary<long, List<Vector2>> outlineCache = new Dictionary<long, List<Vector2>>();

    public override void OpenInTool(object o)
    {
        var d = o as PbrDecalData;
        if (skeletonTool == null) return;
        skeletonTool.EditExisting(d != null && Contains(d) ? d : null);
    }

    public override object ToolSelection()
    {
        return skeletonTool != null ? skeletonTool.current : null;
    }

    // With the screen box on, the mask outline stands in for the frame.
    public override bool GetFrame(object o, Transform root, out Vector3 origin, out Vector3 right,
                                  out Vector3 up, out float halfW, out float halfH)
    {
        // The mask outline replaces the frame only when the screen box is on; otherwise the decal
        // frame is used.
        if (!screenBox) return base.GetFrame(o, root, out origin, out right, out up, out halfW, out halfH);

        origin = right = up = Vector3.zero;
        halfW = halfH = 0f;
        // Returning false makes the pointer fall back to the box points instead.
        return false;
    }

    // Outline of the decal's own mask, mapped onto the decal's frame.
    public override bool GetBoxPoints(object o, Transform root, List<Vector3> into)
    {
        if (!screenBox || into == null) return false;
        var d = o as PbrDecalData;
        if (d == null || tool == null) return false;
        PbrDecalBaker.Frame f = tool.FrameOf(d, root);
        // A zero-sized frame would fold every outline point onto the origin, so it is refused.
        if (f == null || f.halfW <= 0f || f.halfH <= 0f) return false;

        var mask = f.decal != null ? f.decal.maskTex : null;
        List<Vector2> outline = MaskOutline(mask);
        if (outline == null || outline.Count == 0) return false;

        // The mask was authored in the image's own orientation, so it must be
        // mirrored the way the footprint is flipped -- otherwise the picked shape
        // stops matching what is drawn on a flipped bone.
        float sx = d.flipX ? -1f : 1f;
        float sy = d.flipY ? -1f : 1f;
        for (int i = 0; i < outline.Count; i++)
        {
            // Mask space 0..1 is mapped to -1..1, so 0.25 becomes -0.5, half the way from center
            // to the left edge.
            float l = (outline[i].x * 2f - 1f) * sx;
            float m = (outline[i].y * 2f - 1f) * sy;
            into.Add(f.origin + f.right * (l * f.halfW) + f.up * (m * f.halfH));
        }
        return true;
    }

    // Scans the mask row by row on a coarse grid and keeps, for each row, the span
    // from its first to its last filled cell as four corner points in mask space
    // (0..1). Returns null when the mask is missing, unreadable or empty.
    public List<Vector2> MaskOutline(Texture2D mask)
    {
        if (mask == null || !mask.isReadable) return null;

        // Keyed by texture identity, so edits to the same texture's pixels keep returning the old
        // outline.
        long key = UnityIds.Of(mask);
        List<Vector2> cached;
        if (outlineCache.TryGetValue(key, out cached)) return cached;

        // Bounded so the cache cannot grow without limit.
        if (outlineCache.Count > 64) outlineCache.Clear();

        var outline = new List<Vector2>();
        // Grid is held to 8..512 cells per side; 64 samples 4096 pixels per mask.
        int grid = Mathf.Clamp(maskGrid, 8, 512);
        float cell = 1f / grid;
        for (int j = 0; j < grid; j++)
        {
            float v = (j + 0.5f) * cell;
            int first = -1, last = -1;
            for (int i = 0; i < grid; i++)
            {
                if (mask.GetPixelBilinear((i + 0.5f) * cell, v).r < maskThreshold) continue;
                if (first < 0) first = i;
                last = i;
            }
            if (first < 0) continue; // rows with nothing filled add no points

            outline.Add(new Vector2(first * cell, j * cell));
            outline.Add(new Vector2(first * cell, (j + 1) * cell));
            outline.Add(new Vector2((last + 1) * cell, j * cell));
            outline.Add(new Vector2((last + 1) * cell, (j + 1) * cell));
        }
        // Empty masks are cached as null too, so they are not rescanned on every pick.
        if (outline.Count == 0) outline = null;

        outlineCache[key] = outline;
        cachedMasks = outlineCache.Count;
        return outline;
    }
}
