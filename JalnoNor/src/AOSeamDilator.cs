using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Grows baked texels outward across UV seams: every empty texel next to a written one takes the
/// average of its written neighbours, one ring per pass, so bilinear and mip lookups at chart edges
/// never read the empty background.
/// </summary>
public class AOSeamDilator : MonoBehaviour
{
    [Tooltip("Rings of texels grown outside each UV chart.")]
    [Range(0, 64)] public int padPixels = 4;

    /// <summary>
    /// Dilates pixels in place by rings texels. mapped marks the written texels and is updated
    /// as rings grow. With fillAlpha the grown texels take the neighbours' alpha too; without it
    /// they keep their own alpha and only take colour.
    /// </summary>
    public static void Dilate(Color[] pixels, bool[] mapped, int width, int height, int rings, bool fillAlpha)
    {
        if (pixels == null || mapped == null || rings <= 0 || width <= 0 || height <= 0) return;
        int count = width * height;
        if (pixels.Length < count || mapped.Length < count) return;

        // Only texels on the current front are visited, so each ring costs its own size.
        List<int> front = new List<int>();
        for (int i = 0; i < count; i++)
        {
            if (mapped[i]) continue;
            if (HasMappedNeighbour(mapped, i % width, i / width, width, height)) front.Add(i);
        }

        List<int> next = new List<int>();
        List<Color> values = new List<Color>();
        bool[] queued = new bool[count];
        for (int ring = 0; ring < rings && front.Count > 0; ring++)
        {
            values.Clear();
            foreach (int i in front)
            {
                int x = i % width, y = i / width;
                Color sum = new Color(0f, 0f, 0f, 0f);
                int n = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int yy = y + dy;
                    if (yy < 0 || yy >= height) continue;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xx = x + dx;
                        if ((dx == 0 && dy == 0) || xx < 0 || xx >= width) continue;
                        int j = yy * width + xx;
                        if (!mapped[j]) continue;
                        sum += pixels[j];
                        n++;
                    }
                }
                values.Add(n > 0 ? sum / n : pixels[i]);
            }

            next.Clear();
            for (int k = 0; k < front.Count; k++)
            {
                int i = front[k];
                Color c = values[k];
                if (!fillAlpha) c.a = pixels[i].a;
                pixels[i] = c;
                mapped[i] = true;
            }
            foreach (int i in front)
            {
                int x = i % width, y = i / width;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int yy = y + dy;
                    if (yy < 0 || yy >= height) continue;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xx = x + dx;
                        if (xx < 0 || xx >= width) continue;
                        int j = yy * width + xx;
                        if (mapped[j] || queued[j]) continue;
                        queued[j] = true;
                        next.Add(j);
                    }
                }
            }
            List<int> swap = front;
            front = next;
            next = swap;
        }
    }

    static bool HasMappedNeighbour(bool[] mapped, int x, int y, int width, int height)
    {
        for (int dy = -1; dy <= 1; dy++)
        {
            int yy = y + dy;
            if (yy < 0 || yy >= height) continue;
            for (int dx = -1; dx <= 1; dx++)
            {
                int xx = x + dx;
                if ((dx == 0 && dy == 0) || xx < 0 || xx >= width) continue;
                if (mapped[yy * width + xx]) return true;
            }
        }
        return false;
    }
}
