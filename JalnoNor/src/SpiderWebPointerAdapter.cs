using System.Collections.Generic;
using UnityEngine;
using PaintCore;

public class SpiderWebPointerAdapter : SurfaceObjectAdapter
{
    public SpiderWebTool tool;

    SpiderWebStore Store => tool != null ? tool.store : null;

    public override int Count { get { return Store == null ? 0 : Store.items.Count; } }

    public override object Item(int i) { return Store.items[i]; }

    public override bool Contains(object o)
    {
        return Store != null && o is SpiderWebData && Store.items.Contains((SpiderWebData)o);
    }

    public override string Label(object o)
    {
        var d = o as SpiderWebData;
        return d == null ? "" : SpiderWebData.KindName(d.kind);
    }

    public override void GetPoints(object o, Transform root, List<Vector3> pts)
    {
        var d = o as SpiderWebData;
        if (d != null && d.dots != null)
            SurfaceObjectAdapter.LocalToWorld(d.dots.points, root, pts);
    }

    // Only the net is closed; any other kind is an open path, and claiming
    // otherwise would draw a spurious chord.
    public override bool IsClosed(object o)
    {
        var d = o as SpiderWebData;
        // A net with fewer than three dots is not treated as closed, since there is no shape to
        // close.
        return d != null && d.kind == 0 && d.Count >= 3;
    }

    public override float PickHalfWidth(object o, Transform root)
    {
        var d = o as SpiderWebData;
        if (d == null) return 0f;
        // What the user can see is the thread and the radius, not the dot
        // spacing, so that is what the hit test should honour.
        float ms = ModelSize(root);
        // Kind 1 is hit by its radius; every other kind by eight times the thread thickness, but
        // never less than 0.01 of the model size.
        if (d.kind == 1) return d.radius * ms;
        return Mathf.Max(d.thickness * 8f, 0.01f) * ms;
    }

    public override SurfacePointerPose Capture(object o, Transform root)
    {
        var d = o as SpiderWebData;
        if (d == null || d.dots == null) return new SurfacePointerPose();
        d.dots.Pad();
        var p = SurfaceObjectAdapter.CaptureDots(d.dots.points, d.dots.normals, root);
        // Sizes are stored in the order thickness, radius, length; ApplyPose reads them by that
        // position.
        p.sizes = new float[] { d.thickness, d.radius, d.length };
        // The hub offset is a direction, so TransformVector is used and it is scaled and rotated
        // but not moved.
        p.extra.Add(root != null ? root.TransformVector(d.hubOffset) : d.hubOffset);
        return p;
    }

    public override void ApplyPose(object o, SurfacePointerPose pose, SurfacePointerTransform xf, Transform root)
    {
        var d = o as SpiderWebData;
        if (d == null || d.dots == null || pose == null) return;
        // Dots are mapped first; the hub offset below stays relative to them.
        ApplyDots(pose, xf, root, d.dots.points, d.dots.normals, d.dots.floating);

        if (pose.extra.Count >= 1)
        {
            Vector3 h = xf.MapVector(pose.extra[0]);
            d.hubOffset = root != null ? root.InverseTransformVector(h) : h;
        }
        // Radius and length follow the uniform scale, and the thickness too when
        // thickness scaling is on, so scaling grows the whole web.
        if (pose.sizes.Length >= 3)
        {
            float k = xf.UniformScale;
            // Thickness 0.0001..0.02, radius 0.005..1, length 0.005..3: a radius of 0.5 scaled by
            // 3 stops at 1.
            if (xf.scaleThickness) d.thickness = Mathf.Clamp(pose.sizes[0] * k, 0.0001f, 0.02f);
            d.radius = Mathf.Clamp(pose.sizes[1] * k, 0.005f, 1f);
            d.length = Mathf.Clamp(pose.sizes[2] * k, 0.005f, 3f);
        }
    }

    public override void MarkChanged(object o) { if (Store != null) Store.Changed(o as SpiderWebData); }

    public override object Duplicate(object o)
    {
        var d = o as SpiderWebData;
        if (d == null) return null;
        // Name is cleared so the store issues a fresh one.
        var c = d.Clone();
        c.name = "";
        return c;
    }

    public override void AddToStore(object o)
    {
        var d = o as SpiderWebData;
        if (d != null && Store != null) Store.Add(d);
    }

    public override void RemoveWithPaint(object o)
    {
        var d = o as SpiderWebData;
        if (d == null || Store == null) return;
        // The object's own mesh GameObject goes with it.
        if (tool != null) tool.DropMesh(d);
        if (tool != null && tool.selected == d)
        {
            tool.selected = null;
            tool.selectedDot = -1;
            tool.placing = false;
        }
        Store.Remove(d);
    }

    // While the web tool is not active, its builds are run from here.
    public override void ProcessBakes()
    {
        if (tool != null && !tool.active) tool.ProcessBuilds(false);
    }

    public override void FlushCommit()
    {
        // The true flag finishes the pending builds, where ProcessBakes runs them step by step.
        if (tool != null && !tool.active) tool.ProcessBuilds(true);
    }

    public override void OpenInTool(object o)
    {
        var d = o as SpiderWebData;
        if (tool == null || toolsPanel == null) return;
        toolsPanel.SelectSpiderWeb();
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
