using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The trim sheet the Trim Sheet tool maps onto a room: a square texture cut into horizontal
/// strips (regions), each with an id, a name, its rectangle in UV and the world size one
/// repeat covers when tiled. Without a loaded sheet a placeholder is drawn: strips of
/// alternating tones with a bevelled edge at top and bottom, so the mapping reads.
/// </summary>
public class TrimSheet : MonoBehaviour
{
    public Texture2D texture;
    public List<TrimRegion> regions = new List<TrimRegion>();

    /// <summary>Strip heights of the placeholder, as shares of the sheet, top to bottom.</summary>
    static readonly float[] PlaceholderStrips = { 0.25f, 0.125f, 0.125f, 0.25f, 0.0625f, 0.0625f, 0.125f };

    public bool HasSheet()
    {
        return texture != null && regions != null && regions.Count > 0;
    }

    public TrimRegion Find(int id)
    {
        if (regions == null) return null;
        foreach (TrimRegion r in regions)
            if (r != null && r.id == id) return r;
        return null;
    }

    public void BuildPlaceholder(int resolution)
    {
        int n = Mathf.Clamp(resolution, 64, 4096);
        var px = new Color32[n * n];
        regions = new List<TrimRegion>();
        float top = 1f;
        for (int s = 0; s < PlaceholderStrips.Length; s++)
        {
            float h = PlaceholderStrips[s];
            var r = new TrimRegion
            {
                id = s + 1,
                name = "Trim " + (s + 1),
                rect = new Rect(0f, top - h, 1f, h),
                tileWidth = 1f,
                tileHeight = h,
            };
            regions.Add(r);
            int y0 = Mathf.RoundToInt((top - h) * n), y1 = Mathf.RoundToInt(top * n);
            byte tone = (byte)(s % 2 == 0 ? 150 : 105);
            int bevel = Mathf.Max(1, (y1 - y0) / 10);
            for (int y = y0; y < y1; y++)
            {
                // A light lip on the upper edge and a dark one on the lower edge read as a bevel.
                int v = tone + (y >= y1 - bevel ? 60 : (y < y0 + bevel ? -45 : 0));
                byte b = (byte)Mathf.Clamp(v, 0, 255);
                for (int x = 0; x < n; x++) px[y * n + x] = new Color32(b, b, (byte)Mathf.Clamp(v + 8, 0, 255), 255);
            }
            top -= h;
        }
        if (texture != null) Destroy(texture);
        texture = new Texture2D(n, n, TextureFormat.RGBA32, false);
        texture.name = "Trim Sheet";
        texture.SetPixels32(px);
        texture.Apply();
    }

    /// <summary>A size-by-size copy of the sheet (bilinear), for loading as a layer.</summary>
    public Texture2D CopyForLayer(int size)
    {
        if (!HasSheet() || !texture.isReadable) return null;
        size = Mathf.Max(1, size);
        var o = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var px = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                px[y * size + x] = texture.GetPixelBilinear((x + 0.5f) / size, (y + 0.5f) / size);
        o.SetPixels(px);
        o.Apply();
        o.name = texture.name;
        return o;
    }
}
