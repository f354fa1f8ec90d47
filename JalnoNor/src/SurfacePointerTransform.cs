/*
 * Holds the math and per-type glue for an edit mode that scales, rotates and moves path objects
 * lying on a surface. SurfacePointerTransform maps points, directions and normals about a pivot in
 * a fixed order: pre-rotation, stretch along two plane axes, rotation about their cross product,
 * then translation. Each adapter captures an object's anchors, normals, sizes and, for text,
 * handle pads into a pose. It then maps that captured pose through a transform and writes the
 * results back onto the object. The adapters also route labels, colors, duplication, layer
 * queries, removal and tool selection to the text or vine tool and its store.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A similarity transform (no reflection) used by the Scale / Rotate / Move
/// edit mode: p -> pivot + t + R·(preS·(p - pivot)). Axes `right`/`up` are the
/// surface plane the object lives on; `preS` is a pre-rotation applied before
/// scaling; kx/ky stretch about `right`/`up`; `angleDeg` spins about
/// Axis = right × up; `translation` is added after rotation. Normals are
/// propagated by rotation only (direction only), never a full general-linear
/// normal matrix. Pure static math (no Unity objects) so it is unit-testable
/// in edit mode.
/// </summary>
public class SurfacePointerTransform
{
    /// <summary>
    /// Fixed point for pre-rotation, stretch and rotation; translation is added afterwards.
    /// </summary>
    public Vector3 pivot;
    /// <summary>
    /// ScaleVector projects onto these with plain dot products, so kx and ky act as independent
    /// stretches only when right and up are unit length and perpendicular.
    /// </summary>
    public Vector3 right = Vector3.right;
    public Vector3 up    = Vector3.up;
    /// <summary>
    /// A value of 1 means no stretch on that axis; UniformScale takes the absolute product, so a
    /// negative factor still gives a positive thickness scale.
    /// </summary>
    public float   kx = 1f;
    public float   ky = 1f;
    /// <summary>
    /// Degrees about Axis; Rotation is rebuilt from it on every access.
    /// </summary>
    public float   angleDeg;
    public Vector3 translation;
    /// <summary>
    /// Applied to the pivot offset before stretching, so the object is turned first and then
    /// stretched along the fixed right/up axes.
    /// </summary>
    public Quaternion preRotation = Quaternion.identity;
    /// <summary>
    /// Not used by the mapping itself; the adapters read it to decide whether stored sizes are
    /// multiplied by UniformScale.
    /// </summary>
    public bool scaleThickness;

    /// <summary>Rotation plane normal (right × up).</summary>
    public Vector3 Axis
    {
        get
        {
            Vector3 a = Vector3.Cross(right, up);
            // Falls back to world forward when right and up are parallel or zero, so normalizing a
            // zero vector is avoided.
            return a.sqrMagnitude > 1e-12f ? a.normalized : Vector3.forward;
        }
    }

    public Quaternion Rotation => Quaternion.AngleAxis(angleDeg, Axis);

    /// <summary>sqrt(|kx·ky|): the iso-mean stretch (keeps shape), for stroke
    /// thickness; 1 for identity.</summary>
    public float UniformScale => Mathf.Sqrt(Mathf.Abs(kx * ky));

    /// <summary>
    /// Pivot, right, up and scaleThickness are ignored: with unit stretch, zero angle, no
    /// pre-rotation and no translation, Map returns p for any pivot.
    /// </summary>
    public bool IsIdentity =>
        Mathf.Abs(kx - 1f) < 1e-6f && Mathf.Abs(ky - 1f) < 1e-6f &&
        Mathf.Abs(angleDeg) < 1e-5f && translation.sqrMagnitude < 1e-14f &&
        Quaternion.Angle(preRotation, Quaternion.identity) < 1e-4f;

    /// <summary>Stretch one vector along `right`/`up` (no pivot/translation).</summary>
    public Vector3 ScaleVector(Vector3 v)
    {
        float a = Vector3.Dot(v, right);
        float b = Vector3.Dot(v, up);
        // Example: right=(1,0,0), up=(0,1,0), kx=2, ky=1, v=(3,4,5) gives a=3, b=4 and (6,4,5);
        // the component along Axis is never changed.
        return v + right * (a * (kx - 1f)) + up * (b * (ky - 1f));
    }

    /// <summary>pivot + t + R·(preS·(p - pivot)): pre-rotate, scale,
    /// rotate, move.</summary>
    public Vector3 Map(Vector3 p)
    {
        // Example: pivot (1,0,0), p (2,0,0), kx=2, angle 90 about (0,0,1): offset (1,0,0)
        // stretches to (2,0,0), rotates to (0,2,0), and adding the pivot gives (1,2,0).
        return pivot + translation + Rotation * ScaleVector(preRotation * (p - pivot));
    }

    /// <summary>Directions use linear (rotation/scale) part only.</summary>
    public Vector3 MapVector(Vector3 v)
    {
        // Pivot and translation are left out because a direction is a difference of two points and
        // they cancel.
        return Rotation * ScaleVector(preRotation * v);
    }

    /// <summary>Normalized image of a surface normal (rotation only).</summary>
    public Vector3 MapNormal(Vector3 n)
    {
        // Stretch is skipped, so normals only turn; a zero result falls back to the input normal.
        Vector3 m = Rotation * (preRotation * n);
        return m.sqrMagnitude > 1e-12f ? m.normalized : n;
    }

    public SurfacePointerTransform Clone()
    {
        // All fields are structs or primitives, so the copy can be edited without affecting this
        // instance.
        return new SurfacePointerTransform
        {
            pivot = pivot, right = right, up = up, kx = kx, ky = ky,
            angleDeg = angleDeg, translation = translation, scaleThickness = scaleThickness,
            preRotation = preRotation,
        };
    }

    public static SurfacePointerTransform Identity(Vector3 pivot, Vector3 right, Vector3 up)
    {
        // Unset fields keep their initializers: kx=ky=1, zero angle and translation, identity
        // pre-rotation.
        return new SurfacePointerTransform
        {
            pivot = pivot, right = right, up = up,
        };
    }
}

/// <summary>
/// Adapter for text path objects: the pose is the anchor dots (world position,
/// normal), the tangent handle pads and the text height. Capture/apply transform
/// that data around a pivot; name/color/removal go through the text store and tool.
/// </summary>
public class TextPathPointerAdapter : SurfaceObjectAdapter
{
    /// <summary>
    /// Supplies the store, baker, selection state and option bar for every member below.
    /// </summary>
    public TextPathTool tool;

    TextPathStore Store => tool != null ? tool.store : null;

    /// <summary>
    /// A missing tool or store reads as an empty collection.
    /// </summary>
    public override int Count => Store != null ? Store.items.Count : 0;
    /// <summary>
    /// No null guard, so call it only with i below Count.
    /// </summary>
    public override object Item(int i) { return Store.items[i]; }
    public override bool Contains(object o) { return Store != null && o is TextPathData && Store.items.Contains((TextPathData)o); }

    public override string Label(object o)
    {
        var t = o as TextPathData;
        return t != null ? ("text \"" + t.Label() + "\"") : "";
    }

    public override void GetPoints(object o, Transform root, List<Vector3> pts)
    {
        var t = o as TextPathData;
        if (t != null) LocalToWorld(t.points, root, pts);
    }

    public override float PickHalfWidth(object o, Transform root)
    {
        var t = o as TextPathData;
        // Half the text height, scaled by ModelSize of the root.
        return t == null ? 0f : t.height * ModelSize(root) * 0.5f;
    }

    public override SurfacePointerPose Capture(object o, Transform root)
    {
        var t = o as TextPathData;
        if (t == null) return new SurfacePointerPose();
        t.Pad();
        var pose = CaptureDots(t.points, t.normals, root);
        // One size entry, the text height, which ApplyPose reads back at index 0.
        pose.sizes = new[] { t.height };
        // tangent handles: world-space pads so they transform with the anchors
        // (stored as offsets from their own anchor)
        for (int i = 0; i < t.Count; i++)
        {
            // Two pads per anchor, in at 2i and out at 2i+1, stored as absolute positions (anchor
            // plus offset) so Map stretches and rotates them together with the anchors.
            pose.extra.Add(root != null ? root.TransformPoint(t.points[i] + t.handleIn[i])  : t.points[i] + t.handleIn[i]);
            pose.extra.Add(root != null ? root.TransformPoint(t.points[i] + t.handleOut[i]) : t.points[i] + t.handleOut[i]);
        }
        return pose;
    }

    public override void ApplyPose(object o, SurfacePointerPose pose, SurfacePointerTransform xf, Transform root)
    {
        var t = o as TextPathData;
        if (t == null || pose == null) return;
        // Text passes no floating list, unlike the vine adapter.
        ApplyDots(pose, xf, root, t.points, t.normals, null);
        t.Pad();
        // handles back to offsets from their transformed anchor; bounds guard
        // against a point count that changed since capture
        for (int i = 0; i < t.Count && i < pose.points.Count && 2 * i + 1 < pose.extra.Count; i++)
        {
            if (!t.HasHandles(i)) continue;
            // The anchor is mapped again from the captured pose, so each handle offset is measured
            // against the same transformed anchor.
            Vector3 anchor  = xf.Map(pose.points[i]);
            Vector3 localAnchor = root != null ? root.InverseTransformPoint(anchor) : anchor;
            Vector3 inPad   = xf.Map(pose.extra[2 * i]);
            Vector3 outPad  = xf.Map(pose.extra[2 * i + 1]);
            // Both ends are brought into root space before subtracting, so the stored offsets are
            // root-local.
            Vector3 lin = (root != null ? root.InverseTransformPoint(inPad)  : inPad)  - localAnchor;
            Vector3 lout = (root != null ? root.InverseTransformPoint(outPad) : outPad) - localAnchor;
            t.SetHandles(i, lin, lout);
        }
        // Example with scaling on: height 0.1, kx=4, ky=1 gives UniformScale 2 and height 0.2,
        // clamped to [0.001, 1]; with scaling off the captured height is restored.
        if (pose.sizes.Length != 0) t.height = xf.scaleThickness ? Mathf.Clamp(pose.sizes[0] * xf.UniformScale, 0.001f, 1f) : pose.sizes[0];
    }

    public override void MarkChanged(object o)
    {
        if (Store != null) Store.Changed(o as TextPathData);
    }

    public override bool ApplyColor(object o, Color c)
    {
        var t = o as TextPathData;
        // Returns false when the color already matches, telling the caller nothing changed.
        if (t == null || SameColor(t.color, c)) return false;
        t.color = c;
        return true;
    }

    public override object Duplicate(object o)
    {
        var t = o as TextPathData;
        if (t == null) return null;
        var copy = t.Clone();
        // The copy starts without a layer, so OwnsLayers reports false for it.
        copy.layerName = "";
        return copy;
    }

    public override void AddToStore(object o)
    {
        var t = o as TextPathData;
        if (t != null && Store != null) Store.Add(t);
    }

    public override string LayerOf(object o)
    {
        var t = o as TextPathData;
        // Never returns null; a missing object or layer gives an empty string.
        return t != null && t.layerName != null ? t.layerName : "";
    }

    public override bool OwnsLayers(object o)
    {
        var t = o as TextPathData;
        return t != null && !string.IsNullOrEmpty(t.layerName);
    }

    public override void RemoveWithPaint(object o)
    {
        var t = o as TextPathData;
        if (t == null || Store == null) return;
        // The baked layer goes first, then the tool's selection is cleared if it points at this
        // object, then the store entry, then an undo record is requested.
        if (tool.baker != null) tool.baker.RemoveLayerOf(t);
        if (tool.selected == t)
        {
            tool.selected = null;
            tool.selectedDot = -1;
            tool.placing = false;
        }
        Store.Remove(t);
        if (tool.undo != null) tool.undo.RequestRecord(true);
    }

    /// <summary>
    /// Both calls are skipped while the tool is active.
    /// </summary>
    public override void ProcessBakes() { if (tool != null && !tool.active) tool.ProcessBakes(); }
    public override void FlushCommit() { if (tool != null && !tool.active) tool.FlushCommit(); }

    /// <summary>
    /// Select the text tool and make this object its selection.
    /// </summary>
    public override void OpenInTool(object o)
    {
        var t = o as TextPathData;
        // toolsPanel comes from the base class; without it or the tool nothing happens.
        if (tool == null || toolsPanel == null) return;
        toolsPanel.SelectTextPath();
        // The selection is only set for objects held in this store; the tool is switched either
        // way.
        if (t != null && Contains(t))
        {
            tool.selected = t;
            tool.selectedDot = -1;
            tool.placing = false;
        }
        // Resyncs the option bar after the selection change.
        if (tool.optionBar != null) tool.optionBar.SyncFromTool();
    }

    public override object ToolSelection() { return tool != null ? tool.selected : null; }
}

/// <summary>
/// Vine adapter: the pose comes from the guide's points and normals plus three sizes, and the
/// guide's floating list goes into ApplyDots.
/// </summary>
public class VinePathPointerAdapter : SurfaceObjectAdapter
{
    public VinePathTool tool;

    VinePathStore Store => tool != null ? tool.store : null;

    public override int Count => Store != null ? Store.items.Count : 0;
    public override object Item(int i) { return Store.items[i]; }
    public override bool Contains(object o) { return Store != null && o is VinePathData && Store.items.Contains((VinePathData)o); }

    public override string Label(object o)
    {
        // Every vine gets the same fixed label.
        return o is VinePathData ? "vine" : "";
    }

    public override void GetPoints(object o, Transform root, List<Vector3> pts)
    {
        var v = o as VinePathData;
        // A vine without a guide adds no points.
        if (v != null && v.guide != null) LocalToWorld(v.guide.points, root, pts);
    }

    public override bool IsClosed(object o)
    {
        var v = o as VinePathData;
        return v != null && v.guide != null && v.guide.closed;
    }

    public override float PickHalfWidth(object o, Transform root)
    {
        var v = o as VinePathData;
        // Half-width covers stem thickness plus leaf size, scaled by ModelSize.
        return v == null ? 0f : (v.thickness + v.leafSize) * ModelSize(root);
    }

    public override SurfacePointerPose Capture(object o, Transform root)
    {
        var v = o as VinePathData;
        if (v == null || v.guide == null) return new SurfacePointerPose();
        v.guide.Pad();
        var pose = CaptureDots(v.guide.points, v.guide.normals, root);
        // Order is thickness, leaf size, reach; ApplyPose reads the same indices.
        pose.sizes = new[] { v.thickness, v.leafSize, v.reach };
        return pose;
    }

    public override void ApplyPose(object o, SurfacePointerPose pose, SurfacePointerTransform xf, Transform root)
    {
        var v = o as VinePathData;
        if (v == null || v.guide == null || pose == null) return;
        ApplyDots(pose, xf, root, v.guide.points, v.guide.normals, v.guide.floating);
        // A pose with fewer than three sizes leaves all sizes unchanged.
        if (pose.sizes.Length >= 3)
        {
            float f = xf.scaleThickness ? xf.UniformScale : 1f;
            // Example: thickness 0.01 with kx=ky=0.5 gives UniformScale 0.5 and 0.005, inside the
            // [0.0005, 0.2] clamp.
            v.thickness = Mathf.Clamp(pose.sizes[0] * f, 0.0005f, 0.2f);
            v.leafSize = Mathf.Clamp(pose.sizes[1] * f, 0.0005f, 0.5f);
            v.reach = Mathf.Clamp(pose.sizes[2] * f, 0.001f, 1f);
        }
    }

    public override void MarkChanged(object o)
    {
        if (Store != null) Store.Changed(o as VinePathData);
    }

    public override bool ApplyColor(object o, Color c)
    {
        var v = o as VinePathData;
        if (v == null || SameColor(v.stemColor, c)) return false;
        v.stemColor = c;
        return true;
    }

    public override object Duplicate(object o)
    {
        var v = o as VinePathData;
        if (v == null) return null;
        var copy = v.Clone();
        copy.layerName = "";
        // The guide's layer is cleared too, so the copy shares no layer name with the source.
        if (copy.guide != null) copy.guide.layerName = "";
        return copy;
    }

    public override void AddToStore(object o)
    {
        var v = o as VinePathData;
        if (v != null && Store != null) Store.Add(v);
    }

    public override string LayerOf(object o)
    {
        var v = o as VinePathData;
        return v != null && v.layerName != null ? v.layerName : "";
    }

    public override bool OwnsLayers(object o)
    {
        var v = o as VinePathData;
        return v != null && !string.IsNullOrEmpty(v.layerName);
    }

    public override void RemoveWithPaint(object o)
    {
        var v = o as VinePathData;
        if (v == null || Store == null) return;
        // Removes the baked layers for this vine before the selection and the store entry are
        // cleared.
        if (tool.baker != null) tool.baker.RemoveLayersOf(v);
        if (tool.selected == v)
        {
            tool.selected = null;
            tool.selectedDot = -1;
            tool.placing = false;
        }
        Store.Remove(v);
    }

    /// <summary>
    /// Skipped while the vine tool is active.
    /// </summary>
    public override void ProcessBakes() { if (tool != null && !tool.active) tool.ProcessBakes(); }
    public override void FlushCommit() { if (tool != null && !tool.active) tool.FlushCommit(); }

    public override void OpenInTool(object o)
    {
        var v = o as VinePathData;
        if (tool == null || toolsPanel == null) return;
        // Switches to the vine tool first; the selection is then set only for vines held in this
        // store.
        toolsPanel.SelectVinePath();
        if (v != null && Contains(v))
        {
            tool.selected = v;
            tool.selectedDot = -1;
            tool.placing = false;
        }
        if (tool.optionBar != null) tool.optionBar.SyncFromTool();
    }

    public override object ToolSelection() { return tool != null ? tool.selected : null; }
}
