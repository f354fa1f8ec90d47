using UnityEngine;

/// <summary>
/// Bakes the white-on-transparent picture of the brush tip the cursor shows off the model: the
/// stamp image's shape when one is set (its alpha, or its brightness when it has none), else a
/// round or square tip, with the edge softened by the brush hardness. Rebaked in place only when
/// the stamp, shape or hardness changed; bakes counts the rebakes.
/// </summary>
public class BrushTipPreview : MonoBehaviour
{
    public int size = 96;
    public int bakes;

    private Texture2D tip;
    private Texture shownStamp;
    private float shownHardness = -1f;
    private bool shownRect;

    public Texture2D Current(DecalBrushController brush, DecalSettings settings)
    {
        if (settings == null) return null;
        Texture stamp = settings.texture;
        float hardness = Mathf.Clamp01(settings.edgeHardness);
        if (tip != null && stamp == shownStamp && Mathf.Approximately(hardness, shownHardness) && settings.rectangular == shownRect)
            return tip;
        shownStamp = stamp;
        shownHardness = hardness;
        shownRect = settings.rectangular;
        if (tip == null) tip = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Texture2D readable = stamp as Texture2D;
        if (readable != null && !readable.isReadable) readable = null;
        Color32[] px = new Color32[size * size];
        float feather = Mathf.Lerp(0.5f, 0.01f, hardness);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                float edge = settings.rectangular
                    ? Mathf.Max(Mathf.Abs(u - 0.5f), Mathf.Abs(v - 0.5f)) * 2f
                    : Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f;
                float a = 1f - Mathf.SmoothStep(1f - feather, 1f, edge);
                if (readable != null)
                {
                    Color s = readable.GetPixelBilinear(u, v);
                    a *= s.a < 0.999f ? s.a : 0.3f * s.r + 0.59f * s.g + 0.11f * s.b;
                }
                px[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
            }
        }
        tip.SetPixels32(px);
        tip.Apply();
        bakes++;
        return tip;
    }

    void OnDestroy()
    {
        if (tip != null) Destroy(tip);
    }
}
