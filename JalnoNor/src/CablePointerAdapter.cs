/*
 * Exposes the cable tool's store of CableData items to the shared surface-pointer code through the
 * SurfaceObjectAdapter overrides: listing items, giving world points for picking, capturing and
 * reapplying poses, recoloring, duplicating, adding and removing. Everything reaches the store
 * through the tool field, so with no tool the adapter reports no items and most calls return
 * early. Pick points come from the built route when the tool has one with at least two axis
 * points, and otherwise from the item's dots. ApplyPose reads the radius that Capture put into the
 * pose's sizes array, so it expects a pose made by Capture.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Adapter for cables and pipes.
/// </summary>
public class CablePointerAdapter : SurfaceObjectAdapter
{
    public CableTool tool;

    /// <summary>
    /// Null whenever tool is null, which is how Count yields 0 and Contains yields false without a
    /// tool.
    /// </summary>
    CableStore Store => tool != null ? tool.store : null;

    public override int Count => Store != null ? Store.items.Count : 0;
    public override object Item(int i) => Store.items[i];
    public override bool Contains(object o) => Store != null && o is CableData d && Store.items.Contains(d);
    public override string Label(object o) => o is CableData d && tool != null ? tool.MeshName(d) : "";

    public override void GetPoints(object o, Transform root, List<Vector3> pts)
    {
        if (!(o is CableData item)) return;
        // Only items that are in the store are asked of the tool for a route; any other CableData
        // falls through to its dots.
        CableRoute route = tool != null && Contains(item) ? tool.GetRoute(item) : null;
        if (route != null && route.axis.Count > 1)
        {
            // Subsamples long routes to roughly 64 points: with 200 axis points the stride is 3,
            // giving indices 0..198 (67 points), and the last index 199 is appended below for 68
            // in all.
            int stride = Mathf.Max(1, route.axis.Count / 64);
            for (int k = 0; k < route.axis.Count; k += stride)
                pts.Add(route.axis[k]);
            // Adds the final axis point when the stride does not land on it, so the picked shape
            // always reaches the route's end.
            if ((route.axis.Count - 1) % stride != 0)
                pts.Add(route.axis[route.axis.Count - 1]);
        }
        else if (item.dots != null)
        {
            LocalToWorld(item.dots.points, root, pts);
        }
    }

    public override float PickHalfWidth(object o, Transform root)
    {
        if (!(o is CableData item)) return 0f;
        float size = ModelSize(root);
        // The radius is floored at 0.002 before scaling, so very thin cables stay pickable.
        // Example: radius 0.001, size 1, kind 0 with count 3 gives 0.002 × 2.8 = 0.0056, returned
        // as 0.0084.
        float tubeRadius = Mathf.Max(item.radius, 0.002f) * size;
        if (item.kind == 0 && item.count > 1)
            tubeRadius *= 1f + item.count * 0.6f;
        return tubeRadius * 1.5f;
    }

    public override SurfacePointerPose Capture(object o, Transform root)
    {
        if (!(o is CableData item) || item.dots == null)
            return new SurfacePointerPose();

        item.PadAttach();
        SurfacePointerPose pose = CaptureDots(item.dots.points, item.dots.normals, root);
        // The captured radius is kept so ApplyPose scales from it rather than from an already
        // scaled value.
        pose.sizes = new[] { item.radius };
        return pose;
    }

    public override void ApplyPose(object o, SurfacePointerPose pose, SurfacePointerTransform xf, Transform root)
    {
        if (!(o is CableData item) || item.dots == null || pose == null) return;
        ApplyDots(pose, xf, root, item.dots.points, item.dots.normals, item.dots.floating);
        // Radius changes only when thickness scaling is on; 0.004 at scale 3 gives 0.012, clamped
        // to 0.01.
        if (pose.sizes.Length >= 1 && xf.scaleThickness)
            item.radius = Mathf.Clamp(pose.sizes[0] * xf.UniformScale, 0.0002f, 0.01f);
    }

    public override void MarkChanged(object o)
    {
        if (Store != null) Store.Changed(o as CableData);
    }

    public override bool ApplyColor(object o, Color c)
    {
        if (!(o is CableData item)) return false;
        // Kind 1 recolors the pipe and any other kind the cable; false means the color was already
        // the same.
        if (item.kind == 1)
        {
            if (SameColor(item.pipeColor, c)) return false;
            item.pipeColor = c;
        }
        else
        {
            if (SameColor(item.cableColor, c)) return false;
            item.cableColor = c;
        }
        return true;
    }

    public override object Duplicate(object o)
    {
        if (!(o is CableData src)) return null;
        // The copy gets uid 0 and an empty name, and every attached dot is detached and marked
        // floating, so it holds no attachments of the source.
        CableData copy = src.Clone();
        copy.uid = 0;
        copy.name = "";
        copy.PadAttach();
        for (int k = 0; k < copy.Count; k++)
        {
            if (copy.IsAttached(k))
            {
                copy.Detach(k);
                copy.dots.SetFloating(k, true);
            }
        }
        return copy;
    }

    public override void AddToStore(object o)
    {
        if (o is CableData d && Store != null) Store.Add(d);
    }

    public override void RemoveWithPaint(object o)
    {
        if (!(o is CableData d) || Store == null) return;
        // Before removal the tool drops the item's mesh and, if the item is the tool's selection,
        // clears selection, selected dot and placing.
        if (tool != null) tool.DropMesh(d);
        if (tool != null && ReferenceEquals(tool.selected, d))
        {
            tool.selected = null;
            tool.selectedDot = -1;
            tool.placing = false;
        }
        Store.Remove(d);
    }

    public override void ProcessBakes()
    {
        // Builds run here only while the tool is inactive; FlushCommit makes the same call with
        // true.
        if (tool != null && !tool.active) tool.ProcessBuilds(false);
    }

    public override void FlushCommit()
    {
        if (tool != null && !tool.active) tool.ProcessBuilds(true);
    }

    public override void OpenInTool(object o)
    {
        if (tool == null || toolsPanel == null) return;
        // The cable/pipe tool is selected first; the item is then selected only if it is in the
        // store, and the option bar is synced either way.
        toolsPanel.SelectCablePipe();
        if (o is CableData d && Contains(d))
            tool.Select(d);
        if (tool.optionBar != null) tool.optionBar.SyncFromTool();
    }

    public override object ToolSelection() => tool != null ? (object)tool.selected : null;
}
