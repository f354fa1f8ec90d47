using UnityEngine;

/// <summary>
/// Draws one stroke segment as a single capsule mask instead of many round dabs: a rounded
/// segment lengthPx long whose radius runs from radiusA at its start to radiusB at its end, the
/// pressure colours blended along it, and the rim softened by edgeSoftPx. The mask is square,
/// centred on the segment's middle, with the segment running up the texture.
/// </summary>
public class CapsuleBrushRenderer : MonoBehaviour
{
    public int maxSize = 512;
    /// <summary>Half the mask's side, in screen pixels, of the last mask built.</summary>
    public float lastHalfExtentPx;

    private RenderTexture target;
    private Texture2D scratch;

    public RenderTexture BuildMask(float lengthPx, float radiusAPx, float radiusBPx, Color pressA, Color pressB, float edgeSoftPx)
    {
        float rMax = Mathf.Max(radiusAPx, radiusBPx);
        if (rMax <= 0f || lengthPx < 0f) return null;
        float half = lengthPx * 0.5f + rMax + edgeSoftPx;
        lastHalfExtentPx = half;
        int size = Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.CeilToInt(half * 2f)), 16, maxSize);
        float scale = size / (half * 2f);
        if (target == null || target.width != size)
        {
            if (target != null) target.Release();
            target = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32);
            if (scratch != null) Destroy(scratch);
            scratch = new Texture2D(size, size, TextureFormat.RGBA32, false);
        }
        Color32[] px = new Color32[size * size];
        Vector2 a = new Vector2(0f, -lengthPx * 0.5f), b = new Vector2(0f, lengthPx * 0.5f);
        float soft = Mathf.Max(0.5f, edgeSoftPx);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                Vector2 p = new Vector2((x + 0.5f) / scale - half, (y + 0.5f) / scale - half);
                Vector2 ab = b - a;
                float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
                float r = Mathf.Lerp(radiusAPx, radiusBPx, t);
                float d = Vector2.Distance(p, a + ab * t);
                float alpha = Mathf.Clamp01((r - d) / soft + 0.5f);
                Color c = Color.Lerp(pressA, pressB, t);
                c.a *= alpha;
                px[y * size + x] = c;
            }
        }
        scratch.SetPixels32(px);
        scratch.Apply();
        Graphics.Blit(scratch, target);
        return target;
    }

    void OnDestroy()
    {
        if (target != null) target.Release();
        if (scratch != null) Destroy(scratch);
    }
}
