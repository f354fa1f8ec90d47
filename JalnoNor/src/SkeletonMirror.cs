using UnityEngine;

/// <summary>Applies the same mirror grammar as normal decals to skeleton records.</summary>
public static class SkeletonMirror
{
    public static PbrDecalData MakeTwin(PbrDecalData src, Transform root, SymmetrySettings sym)
    {
        if (src == null || sym == null) return null;
        // Id 0 marks the clone as a new record, so it does not share the source's id.
        var twin = src.Clone();
        twin.id       = 0;
        Vector3 pos    = root != null ? root.TransformPoint(src.localPos) : src.localPos;
        Vector3 normal = root != null ? root.TransformDirection(src.localNormal) : src.localNormal;
        Vector3 right  = root != null ? root.TransformDirection(src.localRight) : src.localRight;
        // Mirroring happens in world space, since the symmetry plane is defined there. The result
        // is then brought back into root-local space.
        pos    = sym.MirrorPoint(pos);
        normal = sym.MirrorDirection(normal);
        right  = sym.MirrorDirection(right);
        twin.localPos    = root != null ? root.InverseTransformPoint(pos) : pos;
        twin.localNormal = (root != null ? root.InverseTransformDirection(normal) : normal).normalized;
        twin.localRight  = (root != null ? root.InverseTransformDirection(right) : right).normalized;
        // A reflection reverses handedness, so the rotation is negated and the flip toggled to
        // keep the decal reading correctly on the twin.
        twin.rotationDeg = -src.rotationDeg;
        twin.flipY       = !src.flipY;
        return twin;
    }

    // A record gets a twin only when its centre lies farther from its own mirror
    // image than a quarter of its smaller extent; records on the plane are not doubled.
    public static bool ShouldTwin(PbrDecalData src, Transform root, SymmetrySettings sym)
    {
        if (src == null || sym == null || !sym.CanMirror()) return false;
        Vector3 p    = root != null ? root.TransformPoint(src.localPos) : src.localPos;
        // Width and height are fractions of the model size. The floor keeps the extent from
        // reaching 0 on an empty model.
        float   size = Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root));
        float   ext  = Mathf.Min(src.width, src.height) * size;
        // Example: a 0.2 by 0.1 record on a model of size 2 needs more than 0.05 between its
        // centre and its mirror image.
        return Vector3.Distance(p, sym.MirrorPoint(p)) > ext * 0.25f;
    }
}
