/*
 * Exposes the decals in the decal tool's store to the generic surface-pointer pipeline. Decals are
 * filtered by whether their IsSkeleton flag matches the skeletons field, so one class can serve
 * either plain decals or skeleton decals. Count and Item walk the same filtered order, so Item's
 * index i means the i-th accepted decal for as long as the store list stays unchanged. Capture
 * turns a decal into a world-space pose with a centre, a normal, in-plane right and up axes, and a
 * size. ApplyPose maps such a pose through a transform and writes it back into the decal's fields,
 * local to root. Layer, duplicate and removal calls go to the tool's store and baker.
 */
using System.Collections.Generic;
using UnityEngine;
using PaintCore;

public class PbrDecalPointerAdapter : SurfaceObjectAdapter
{
    public PbrDecalTool tool;
    public bool skeletons;

    /// <summary>
    /// Resolved on every access, so each call sees the tool's current store. It is null when the
    /// tool is unset, and the members below treat that as an empty set.
    /// </summary>
    PbrDecalStore Store => tool != null ? tool.store : null;

    /// <summary>
    /// Null never matches, so a failed cast in the object-taking methods below counts as not
    /// accepted.
    /// </summary>
    public bool Accepts(PbrDecalData d) { return d != null && d.IsSkeleton == skeletons; }

    public override int Count
    {
        get
        {
            // Counts only accepted decals: a store holding decal, skeleton, decal gives 2 when
            // skeletons is false and 1 when it is true.
            if (Store == null) return 0;
            int n = 0;
            for (int i = 0; i < Store.items.Count; i++)
                if (Accepts(Store.items[i])) n++;
            return n;
        }
    }

    /// <summary>
    /// Skips rejected decals and counts i down on each accepted one, so with store [decal,
    /// skeleton, decal] and skeletons false, Item(1) returns the third entry. A negative index, or
    /// one at or above Count, ends the scan and returns null.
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
        // A non-decal object casts to null and fails Accepts, so the list is never searched for
        // it.
        var d = o as PbrDecalData;
        return Store != null && Accepts(d) && Store.items.Contains(d);
    }

    public override bool IsFootprint { get { return true; } }

    public override string Label(object o)
    {
        var d = o as PbrDecalData;
        return d == null ? "" : d.decalName;
    }

    /// <summary>
    /// Scratch buffer reused by every GetPoints call, so the corner lookup allocates nothing; its
    /// values are copied into pts before returning.
    /// </summary>
    readonly Vector3[] corners = new Vector3[4];

    public override void GetPoints(object o, Transform root, List<Vector3> pts)
    {
        var d = o as PbrDecalData;
        if (d == null || tool == null) return;
        // Uses the tool's four corners when it can supply them; otherwise a small square centred
        // on the decal is built below.
        if (tool.Corners(d, root, corners))
        {
            for (int i = 0; i < 4; i++) pts.Add(corners[i]);
            return;
        }
        // Fallback square: the half-side s is 2% of the model size, so a model size of 1 gives a
        // square 0.04 across, spanned by two perpendicular unit axes in the decal plane and added
        // in order round the edge.
        Vector3 center = root != null ? root.TransformPoint(d.localPos) : d.localPos;
        Vector3 n = root != null ? root.TransformDirection(d.localNormal).normalized : d.localNormal.normalized;
        Vector3 r = PbrDecalData.AnyPerpendicular(n);
        Vector3 u = Vector3.Cross(n, r).normalized;
        float s = ModelSize(root) * 0.02f;
        pts.Add(center - r * s - u * s);
        pts.Add(center + r * s - u * s);
        pts.Add(center + r * s + u * s);
        pts.Add(center - r * s + u * s);
    }

    public override bool GetFrame(object o, Transform root, out Vector3 origin, out Vector3 right,
        out Vector3 up, out float halfW, out float halfH)
    {
        // Out parameters must be set on every path, so they are zeroed before any early false
        // return.
        origin = right = up = Vector3.zero; halfW = halfH = 0f;
        var d = o as PbrDecalData;
        if (d == null || tool == null) return false;
        PbrDecalBaker.Frame f = tool.FrameOf(d, root);
        if (f == null) return false;
        origin = f.origin; right = f.right; up = f.up; halfW = f.halfW; halfH = f.halfH;
        return true;
    }

    public override SurfacePointerPose Capture(object o, Transform root)
    {
        var d = o as PbrDecalData;
        var p = new SurfacePointerPose();
        if (d == null) return p;
        Vector3 center = root != null ? root.TransformPoint(d.localPos) : d.localPos;
        Vector3 n = root != null ? root.TransformDirection(d.localNormal) : d.localNormal;
        // A zero-length normal falls back to world up, so normalizing never divides by zero and
        // the frame below always has an axis.
        n = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        // The stored "right" hint lives in the decal plane, so putting it along the
        // normal would collapse the frame. Always take the in-plane part, falling
        // back to something perpendicular when the hint is degenerate.
        Vector3 r = root != null ? root.TransformDirection(d.localRight) : d.localRight;
        // Removes the component along n, so with n = up and r = (1,1,0), r becomes (1,0,0).
        r -= n * Vector3.Dot(r, n);
        r = r.sqrMagnitude > 1e-8f ? r.normalized : PbrDecalData.AnyPerpendicular(n);
        // Fold the in-plane rotation in so the frame matches what is on screen.
        if (Mathf.Abs(d.rotationDeg) > 0.0001f) r = Quaternion.AngleAxis(d.rotationDeg, n) * r;
        // One point and one normal are recorded, which is why ApplyPose reads only index 0 of
        // each.
        p.points.Add(center);
        p.normals.Add(n);
        p.right = r;
        p.up = Vector3.Cross(n, r).normalized;
        p.width = d.width;
        p.height = d.height;
        return p;
    }

    public override void ApplyPose(object o, SurfacePointerPose pose, SurfacePointerTransform xf, Transform root)
    {
        var d = o as PbrDecalData;
        // Also reads pose.normals[0], which a pose made by Capture always has alongside its single
        // point.
        if (d == null || pose == null || pose.points.Count == 0) return;
        Vector3 pos = xf.Map(pose.points[0]);
        Vector3 n = xf.MapNormal(pose.normals[0]);
        if (pointer != null) pointer.Snap(ref pos, ref n); // keep to the paintable surface
        // Width and height follow the transform's scale along the pose's own right and up axes,
        // clamped to 0.002..2. A width of 0.1 under a 3x stretch along right becomes 0.3, while a
        // width of 1.5 would clamp to 2.
        float scaleR = xf.ScaleVector(pose.right).magnitude;
        float scaleU = xf.ScaleVector(pose.up).magnitude;
        d.width = Mathf.Clamp(pose.width * scaleR, 0.002f, 2f);
        d.height = Mathf.Clamp(pose.height * scaleU, 0.002f, 2f);
        // Strip the along-normal part, then store with the decal's own rotation
        // taken back out so the image stays where it was pointed.
        Vector3 rr = xf.MapVector(pose.right);
        rr -= n * Vector3.Dot(rr, n);
        if (rr.sqrMagnitude < 1e-10f) rr = PbrDecalData.AnyPerpendicular(n);
        rr.Normalize();
        // The captured right already includes the decal's rotation, so turning it by minus
        // rotationDeg about n recovers the unrotated hint. Capture folds the rotation back in
        // later.
        Vector3 hint = Mathf.Abs(d.rotationDeg) > 0.0001f ? Quaternion.AngleAxis(-d.rotationDeg, n) * rr : rr;
        // Stored in root's local space, the inverse of Capture's transforms, so the decal follows
        // root when it moves.
        d.localPos = root != null ? root.InverseTransformPoint(pos) : pos;
        Vector3 ln = root != null ? root.InverseTransformDirection(n) : n;
        d.localNormal = ln.sqrMagnitude > 1e-12f ? ln.normalized : Vector3.up;
        d.SetRightFromHint(root != null ? root.InverseTransformDirection(hint) : hint);
    }

    public override void MarkChanged(object o) { if (Store != null) Store.Changed(o as PbrDecalData); }

    public override bool ApplyColor(object o, Color c)
    {
        var d = o as PbrDecalData;
        // Returns false when SameColor judges the colour unchanged, so the caller can skip
        // MarkChanged.
        if (d == null || SameColor(d.tint, c)) return false;
        d.tint = c;
        return true;
    }

    public override object Duplicate(object o)
    {
        var d = o as PbrDecalData;
        if (d == null) return null;
        var c = d.Clone();
        c.id = 0; // the store assigns a fresh one
        return c;
    }

    public override void AddToStore(object o)
    {
        var d = o as PbrDecalData;
        if (d != null && Store != null) Store.Add(d);
    }

    public override void RemoveWithPaint(object o)
    {
        var d = o as PbrDecalData;
        if (d == null || Store == null) return;
        // The tool's selection is cleared first when it points at this decal, so the tool is not
        // left holding a removed decal.
        if (tool != null && tool.selected == d) tool.selected = null;
        Store.Remove(d);
    }

    public override void ProcessBakes()
    {
        // Acts only while the decal tool is not active.
        if (tool != null && !tool.active) tool.ProcessBakes();
    }

    public override void FlushCommit()
    {
        if (tool != null && !tool.active) tool.FlushCommit();
    }

    public override string LayerOf(object o)
    {
        var d = o as PbrDecalData;
        if (d == null) return "";
        // A baker's group takes precedence; without one the decal's stored layerName is used, and
        // null reads as empty.
        if (tool != null && tool.baker != null) return tool.baker.GroupOf(d);
        return d.layerName != null ? d.layerName : "";
    }

    public override string MoveWithinLayer(object o, int dir)
    {
        var d = o as PbrDecalData;
        if (d == null || Store == null || tool == null || tool.baker == null) return "";
        return Store.MoveWithinSet(d, dir, tool.baker);
    }

    public override string SplitToOwnLayer(object o)
    {
        var d = o as PbrDecalData;
        if (d == null || tool == null || tool.baker == null) return "";
        return tool.baker.SplitToOwnLayer(d);
    }

    public override bool JoinLayer(object o, string group)
    {
        var d = o as PbrDecalData;
        // Names the baker does not recognise as groups are rejected before any join.
        if (d == null || tool == null || tool.baker == null || !tool.baker.IsGroupName(group)) return false;
        return tool.baker.JoinGroup(d, group);
    }

    public override void OpenInTool(object o)
    {
        var d = o as PbrDecalData;
        // Switches the panel to the decal tool and selects the decal only if this adapter holds
        // it, then refreshes the option bar from the tool.
        if (tool == null || toolsPanel == null) return;
        toolsPanel.SelectPbrDecal();
        if (d != null && Contains(d)) tool.selected = d;
        if (tool.optionBar != null) tool.optionBar.SyncFromTool();
    }

    public override object ToolSelection() { return tool != null ? tool.selected : null; }
}
