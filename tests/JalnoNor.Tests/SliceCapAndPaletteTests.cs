/*
 * Tests two geometry and colour helpers. One is cap triangulation of a slice outline that has a
 * hole, checked by triangle orientation and total area. The other is palette matching to black and
 * white, first without dithering and then with error diffusion.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class SliceCapAndPaletteTests
{
    [Fact]
    public void SliceCapCoversTheRingAroundAHole()
    {
        // A 4 x 4 square with a 2 x 2 hole, both given clockwise: the cap must cover 16 - 4 = 12.
        var points = new List<int[]> { new[] { 0, 1, 2, 3 }, new[] { 4, 5, 6, 7 } };
        // u and v hold each loop's coordinates, and pu and pv hold the same coordinates indexed by
        // point id, so the triangles returned can be measured.
        var u = new List<double[]> { new double[] { 0, 0, 4, 4 }, new double[] { 1, 1, 3, 3 } };
        var v = new List<double[]> { new double[] { 0, 4, 4, 0 }, new double[] { 1, 3, 3, 1 } };
        double[] pu = { 0, 0, 4, 4, 1, 1, 3, 3 }, pv = { 0, 4, 4, 0, 1, 3, 3, 1 };
        var tris = new List<int>();
        // The triangulation is expected to return 0 and append vertex ids in threes to tris.
        Assert.Equal(0, PrintSliceCapper.Triangulate(points, u, v, tris));
        double area = 0;
        for (int i = 0; i < tris.Count; i += 3)
        {
            int a = tris[i], b = tris[i + 1], c = tris[i + 2];
            // The 2D cross product of (b - a) and (c - a) is positive for a counter-clockwise
            // triangle, and half of it is that triangle's area.
            double cross = (pu[b] - pu[a]) * (pv[c] - pv[a]) - (pv[b] - pv[a]) * (pu[c] - pu[a]);
            Assert.True(cross > 0);
            area += cross / 2;
        }
        // All areas positive and summing to 12 means the cap fills the ring without covering the 2
        // by 2 hole.
        Assert.Equal(12.0, area, 6);
    }

    [Fact]
    public void PaletteMatchDithersGreyBetweenBlackAndWhite()
    {
        var go = new GameObject("q");
        var q = go.AddComponent<PaletteMatchQuantizer>();
        var palette = new List<Color> { Color.black, Color.white };
        int w = 16, h = 16;
        var src = new Color32[w * h];
        for (int i = 0; i < src.Length; i++) src[i] = new Color32(188, 188, 188, 255);
        // The fully transparent first pixel must come back unchanged.
        src[0] = new Color32(188, 188, 188, 0);

        Color32[] flat = q.Quantize(src, w, h, palette, PaletteMatchQuantizer.DitherNone, 1f);
        // Without dithering each pixel takes the nearest colour: 188 is 67 from 255 and 188 from
        // 0, so it becomes white.
        Assert.Equal(255, flat[5].r);
        Assert.Equal(188, flat[0].r);

        // Diffusion in RGB works on the stored values, so about 188 / 255 = 74% of the pixels turn white.
        q.matchSpace = 0;
        Color32[] dithered = q.Quantize(src, w, h, palette, PaletteMatchQuantizer.DitherDiffuse, 1f);
        int white = 0;
        for (int i = 1; i < dithered.Length; i++)
        {
            // Pixel 0, the transparent one, is skipped; every other pixel must be pure black or
            // pure white.
            Assert.True(dithered[i].r == 0 || dithered[i].r == 255);
            if (dithered[i].r == 255) white++;
        }
        // The 255 opaque pixels are counted, and 188 / 255 ≈ 0.737 sits inside the accepted band.
        Assert.InRange(white / 255f, 0.68f, 0.80f);
        Object.DestroyImmediate(go);
    }
}
