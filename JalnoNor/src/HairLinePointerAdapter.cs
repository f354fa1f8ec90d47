/*
 * Exposes the hair brush tool's store of HairBrushLineData to the shared surface-pointer code,
 * using each line's points and normals directly for picking and pose editing. Capture stores the
 * line radius in the pose's sizes array and ApplyPose restores or rescales it from there.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Adapter for hair lines.
/// </summary>
public class HairLinePointerAdapter : SurfaceObjectAdapter
{
    public HairBrushTool tool;

    HairBrushLinesStore Store => tool != null ? tool.store : null;

    public override int Count => Store != null ? Store.items.Count : 0;
    public override object Item(int i) => Store.items[i];
    public override bool Contains(object o) => Store != null && o is HairBrushLineData d && Store.items.Contains(d);
    /// <summary>
    /// Every hair line shares the same label.
    /// </summary>
    public override string Label(object o) => o is HairBrushLineData ? "hair line" : "";

    public override void GetPoints(object o, Transform root, List<Vector3> pts)
    {
        if (o is HairBrushLineData item)
            LocalToWorld(item.points, root, pts);
    }

    public override SurfacePointerPose Capture(object o, Transform root)
    {
        if (!(o is HairBrushLineData item)) return new SurfacePointerPose();
        SurfacePointerPose pose = CaptureDots(item.points, item.normals, root);
        pose.sizes = new[] { item.radius };
        return pose;
    }

    public override void ApplyPose(object o, SurfacePointerPose pose, SurfacePointerTransform xf, Transform root)
    {
        if (!(o is HairBrushLineData item) || pose == null) return;
        // Null is passed where floating flags would go, as hair lines carry none here.
        ApplyDots(pose, xf, root, item.points, item.normals, null);
        // Without thickness scaling the captured radius is written back unchanged; with it, 0.5 at
        // scale 3 gives 1.5, clamped to 1.
        if (pose.sizes.Length >= 1)
            item.radius = xf.scaleThickness ? Mathf.Clamp(pose.sizes[0] * xf.UniformScale, 0.005f, 1f) : pose.sizes[0];
    }

    public override void MarkChanged(object o)
    {
        if (Store != null) Store.LineEdited(o as HairBrushLineData);
    }

    /// <summary>
    /// A plain clone; no identity or attachment fields are reset.
    /// </summary>
    public override object Duplicate(object o) => o is HairBrushLineData d ? d.Clone() : null;

    public override void AddToStore(object o)
    {
        if (o is HairBrushLineData d && Store != null) Store.Add(d);
    }

    public override void RemoveWithPaint(object o)
    {
        if (!(o is HairBrushLineData d) || Store == null) return;
        // Clears the tool's selection when the removed line is the selected one.
        if (ReferenceEquals(tool.selected, d)) tool.selected = null;
        Store.Remove(d);
    }

    public override void OpenInTool(object o)
    {
        if (tool == null || toolsPanel == null) return;
        toolsPanel.SelectHairBrush();
        // Only store members become the selection; the option bar is synced regardless.
        if (o is HairBrushLineData d && Contains(d)) tool.selected = d;
        if (tool.optionBar != null) tool.optionBar.SyncFromTool();
    }

    public override object ToolSelection() => tool != null ? (object)tool.selected : null;
}
