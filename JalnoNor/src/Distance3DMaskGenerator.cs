using UnityEngine;

/// <summary>
/// Falloff from a world point; radius is a fraction of the model's bounds diagonal.
/// The point is given as a normalized position inside the model's bounds.
/// </summary>
public class Distance3DMaskGenerator : MaskGenerator
{
    public Vector3 center = new Vector3(0.5f, 0.5f, 0.5f);   // normalized position in bounds
    public float radius = 0.35f;
    public float falloff = 1f;

    public Vector3 lastWorldCenter;

    public override string DisplayName { get { return "3D Distance"; } }

    protected override void BeginPart(MaskGenInputs part, MaskGenInputCache cache)
    {
        Vector3 ext = cache.boundsMax - cache.boundsMin;
        // Center maps 0..1 on each axis into the bounds box; (0.5, 0.5, 0.5) is the bounds middle.
        lastWorldCenter = cache.boundsMin + Vector3.Scale(ext, center);
    }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        // Radius scales with the diagonal, so the falloff covers the same share of any model size.
        float r = Mathf.Max(1e-6f, radius * cache.modelDiag);
        float d = Vector3.Distance(part.worldPos[i], lastWorldCenter);
        float v = 1f - Mathf.Clamp01(d / r);
        // Exponent clamped to at least 0.01; falloff 1 skips Pow as a shortcut.
        return falloff == 1f ? v : Mathf.Pow(v, Mathf.Max(0.01f, falloff));
    }
}
