using UnityEngine;

/// <summary>
/// Which skeleton sits under a screen point: the top-most skeleton decal in the store whose
/// plane rectangle and mask contain the point.
/// </summary>
public class SkeletonPicker : MonoBehaviour
{
    /// <summary>The decal tool whose store and frames are tested.</summary>
    public PbrDecalTool decalTool;

    /// <summary>UV slack around the mask's edge.</summary>
    public float maskSlackUv = 0.015f;

    /// <summary>Below this the paint is transparent at that point.</summary>
    public float maskThreshold = 0.5f;

    /// <summary>Which skeleton the last pick hit, for the status line.</summary>
    public string lastHitName = "";

    /// <summary>The id of the skeleton the last pick hit, or 0.</summary>
    public int lastHitId;

    /// <summary>The hit skeleton under <paramref name="screen"/>, or null.</summary>
    public PbrDecalData SkeletonAt(Camera cam, Transform root, Vector2 screen)
    {
        lastHitName = "";
        lastHitId = 0;
        if (decalTool == null || decalTool.store == null || cam == null || root == null) return null;
        Vector3 surf, backdrop;
        // onModel and surf only tighten the depth check in Covers; a miss still allows plane
        // picks.
        bool onModel = decalTool.Raycast(cam, screen, out surf, out backdrop);

        // Top-most first: the last decal in the store is drawn over the earlier ones.
        for (int i = decalTool.store.items.Count - 1; i >= 0; i--)
        {
            PbrDecalData d = decalTool.store.items[i];
            if (d == null || !d.IsSkeleton || !Covers(cam, root, d, screen, onModel, surf)) continue;
            lastHitName = d.decalName;
            lastHitId = d.id;
            return d;
        }
        return null;
    }

    /// <summary>
    /// The skeleton plane rectangle test under the cursor (containment in the plane rectangle +
    /// the mask).
    /// </summary>
    public bool Covers(Camera cam, Transform root, PbrDecalData d, Vector2 screen, bool onModel, Vector3 hitWorld)
    {
        PbrDecalBaker.Frame fr = decalTool.FrameOf(d, root);
        if (fr == null || fr.halfW <= 0f || fr.halfH <= 0f) return false;
        // Rejects decals seen from behind their plane.
        if (Vector3.Dot(-fr.forward, cam.transform.position - fr.origin) <= 0f) return false;

        Vector2 p2;
        if (!decalTool.PlanePoint(cam, root, d, screen, out p2)) return false;
        float u = p2.x / fr.halfW, v = p2.y / fr.halfH;
        if (Mathf.Abs(u) > 1f || Mathf.Abs(v) > 1f) return false;
        // On a model hit, a decal whose plane is far from the hit point in depth is not the one
        // under the cursor.
        if (onModel && Mathf.Abs(Vector3.Dot(hitWorld - fr.origin, fr.forward)) > fr.depth * 2f + fr.halfW)
            return false;

        // Mask: only tested when it can be read.
        Texture2D mask = (fr.decal != null) ? fr.decal.maskTex : null;
        bool readable = mask != null && mask.isReadable;
        // An unreadable mask cannot be sampled, so the rectangle alone decides.
        if (!readable) return true;

        // Mirrored decals read their mask mirrored, so the flips are applied before mapping -1..1
        // to 0..1 UV.
        float muv = u * (d.flipX ? -1f : 1f) * 0.5f + 0.5f;
        float mv = v * (d.flipY ? -1f : 1f) * 0.5f + 0.5f;
        float s = maskSlackUv;
        // Samples four offsets too, so clicks just on a thin bar's edge still hit.
        return MaskOn(mask, muv, mv)
            || MaskOn(mask, muv + s, mv) || MaskOn(mask, muv - s, mv)
            || MaskOn(mask, muv, mv + s) || MaskOn(mask, muv, mv - s);
    }

    private bool MaskOn(Texture2D mask, float u, float v)
    {
        // Offset samples outside the texture count as empty rather than wrapping or clamping.
        if (u < 0f || u > 1f || v < 0f || v > 1f) return false;
        return mask.GetPixelBilinear(u, v).r >= maskThreshold;
    }
}
