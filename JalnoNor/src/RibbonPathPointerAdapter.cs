/*
 * Exposes ribbon paths from the ribbon tool's store to the generic surface-pointer pipeline,
 * holding either mecha lines or ordinary tracks depending on the mechaLines field. Count and Item
 * walk the store in the same filtered order. Capture records anchors, normals, width and each
 * anchor's two handles as world points. ApplyPose maps all of them through one transform and turns
 * the handles back into anchor-relative local offsets. Removal and tool opening keep the tool's
 * selection, the baker's layers and the undo record in step with the store.
 */
using System.Collections.Generic;
using UnityEngine;
using PaintCore;

public class RibbonPathPointerAdapter : SurfaceObjectAdapter
{
    public RibbonPathTool tool;
    public bool mechaLines;

    RibbonPathStore Store => tool != null ? tool.store : null;

    /// <summary>
    /// Splits one store between two adapter instances, one for each value of mechaLines; null is
    /// never accepted.
    /// </summary>
    public bool Accepts(RibbonPathData d) { return d != null && MechaLineTool.IsMechaLine(d) == mechaLines; }

    public override int Count
    {
        get
        {
            if (Store == null) return 0;
            int n = 0;
            for (int i = 0; i < Store.items.Count; i++)
                if (Accepts(Store.items[i])) n++;
            return n;
        }
    }

    /// <summary>
    /// Same filtered scan as Count, so Item(i) is the i-th accepted path, and an out-of-range index
    /// returns null.
    /// </summary>
    public override object Item(int i)
    {
        if (Store == null) return null;
        for (int k = 0; k < Store.items.Count; k++)
        {
            if (!Accepts(Store.items[k])) continue;
            if (i == 0) return Store.items[k];
            i--;
        }
        return null;
    }

    public override bool Contains(object o)
    {
        var d = o as RibbonPathData;
        return Store != null && Accepts(d) && Store.items.Contains(d);
    }

    public override string Label(object o)
    {
        var d = o as RibbonPathData;
        // The prefix tells the two kinds apart, for example "track " followed by the path's own
        // label.
        return d == null ? "" : (mechaLines ? "mecha line " : "track ") + d.Label();
    }

    public override void GetPoints(object o, Transform root, List<Vector3> pts)
    {
        var d = o as RibbonPathData;
        if (d != null) LocalToWorld(d.points, root, pts);
    }

    public override bool IsClosed(object o)
    {
        var d = o as RibbonPathData;
        return d != null && d.closed;
    }

    public override float PickHalfWidth(object o, Transform root)
    {
        var d = o as RibbonPathData;
        // Half the ribbon width in world terms: a width of 0.02 on a model of size 5 gives 0.02 *
        // 5 * 0.5 = 0.05.
        return d == null ? 0f : d.width * ModelSize(root) * 0.5f;
    }

    public override SurfacePointerPose Capture(object o, Transform root)
    {
        var d = o as RibbonPathData;
        if (d == null) return new SurfacePointerPose();
        // Pad is called here before capture and again in ApplyPose after the dots are written
        // back.
        d.Pad();
        var p = CaptureDots(d.points, d.normals, root);
        p.sizes = new float[] { d.width };
        // Handles ride along as world points rebased onto their anchor, so the
        // same map applies to anchors and handles in one pass.
        for (int i = 0; i < d.Count; i++)
        {
            // extra holds two entries per anchor, the in-handle at 2i and the out-handle at 2i+1,
            // and ApplyPose reads them back at those indices.
            p.extra.Add(root != null ? root.TransformPoint(d.points[i] + d.handleIn[i]) : d.points[i] + d.handleIn[i]);
            p.extra.Add(root != null ? root.TransformPoint(d.points[i] + d.handleOut[i]) : d.points[i] + d.handleOut[i]);
        }
        return p;
    }

    public override void ApplyPose(object o, SurfacePointerPose pose, SurfacePointerTransform xf, Transform root)
    {
        var d = o as RibbonPathData;
        if (d == null || pose == null) return;
        ApplyDots(pose, xf, root, d.points, d.normals, d.floating);
        d.Pad();
        // Stops at the shortest of anchors, captured points and handle pairs, so a pose whose
        // counts differ only updates the overlapping anchors.
        for (int i = 0; i < d.Count && i < pose.points.Count && 2 * i + 1 < pose.extra.Count; i++)
        {
            if (!d.HasHandles(i)) continue;
            Vector3 a = xf.Map(pose.points[i]);
            Vector3 la = root != null ? root.InverseTransformPoint(a) : a;
            Vector3 hi = xf.Map(pose.extra[2 * i]);
            Vector3 ho = xf.Map(pose.extra[2 * i + 1]);
            // Handles are rebuilt as local offsets from the mapped anchor, so rotating or scaling
            // the pose reshapes them together with the path.
            Vector3 vi = (root != null ? root.InverseTransformPoint(hi) : hi) - la;
            Vector3 vo = (root != null ? root.InverseTransformPoint(ho) : ho) - la;
            d.SetHandles(i, vi, vo);
        }
        // Width scales with the uniform scale only when thickness scaling is on, clamped to
        // 0.0005..0.1. For example, 0.01 at 3x gives 0.03 and at 20x clamps to 0.1. Otherwise the
        // captured width is restored unchanged.
        if (pose.sizes.Length > 0)
            d.width = xf.scaleThickness ? Mathf.Clamp(pose.sizes[0] * xf.UniformScale, 0.0005f, 0.1f) : pose.sizes[0];
    }

    public override void MarkChanged(object o) { if (Store != null) Store.Changed(o as RibbonPathData); }

    public override bool ApplyColor(object o, Color c)
    {
        var d = o as RibbonPathData;
        if (d == null || SameColor(d.tint, c)) return false;
        d.tint = c;
        return true;
    }

    public override object Duplicate(object o)
    {
        var d = o as RibbonPathData;
        if (d == null) return null;
        // layerName is the ribbon's OWN group key, so the copy must not reuse the
        // source's and share its layers.
        var c = d.Clone();
        c.layerName = "";
        return c;
    }

    public override void AddToStore(object o)
    {
        var d = o as RibbonPathData;
        if (d != null && Store != null) Store.Add(d);
    }

    public override string LayerOf(object o)
    {
        var d = o as RibbonPathData;
        return d != null && d.layerName != null ? d.layerName : "";
    }

    public override bool OwnsLayers(object o)
    {
        var d = o as RibbonPathData;
        // A path owns layers exactly when its layerName is non-empty, so a duplicate, which gets a
        // cleared name, owns none.
        return d != null && !string.IsNullOrEmpty(d.layerName);
    }

    public override void RemoveWithPaint(object o)
    {
        var d = o as RibbonPathData;
        if (d == null || Store == null) return;
        // Order: the baker's layers for the path go first, then the tool's selection state is
        // reset if it pointed here, then the store drops the path and an undo record is requested.
        if (tool.baker != null) tool.baker.RemoveLayersOf(d);
        if (tool.selected == d)
        {
            tool.selected = null;
            tool.selectedDot = -1;
            tool.placing = false;
        }
        Store.Remove(d);
        if (tool.undo != null) tool.undo.RequestRecord();
    }

    public override void ProcessBakes()
    {
        // Like FlushCommit below, this acts only while the ribbon tool is inactive.
        if (tool != null && !tool.active) tool.ProcessBakes();
    }

    public override void FlushCommit()
    {
        if (tool != null && !tool.active) tool.FlushCommit();
    }

    public override void OpenInTool(object o)
    {
        var d = o as RibbonPathData;
        if (tool == null || toolsPanel == null) return;
        toolsPanel.SelectRibbonPath();
        // Selects only paths this adapter holds, resetting the selected dot and the placing flag
        // so the tool opens with no placement in progress.
        if (d != null && Contains(d))
        {
            tool.selected = d;
            tool.selectedDot = -1;
            tool.placing = false;
        }
        if (tool.optionBar != null) tool.optionBar.SyncFromTool();
    }

    public override object ToolSelection() { return tool != null ? tool.selected : null; }
}
