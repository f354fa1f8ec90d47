/*
 * Draws a green ellipse blade with a thin brown stem on a pale image. LeafDetection must find the
 * blade, the stem, the stem's base and outline dots spanning the blade.
 */
using JalnoNor.Leaf;
using UnityEngine;
using Xunit;

public class LeafDetectionTests
{
    [Fact]
    public void LeafDetectionOutlinesTheBladeAndFindsItsStem()
    {
        int w = 300, h = 200;
        var px = new Color32[w * h];
        var a = new Vector2(91, 110);
        var b = new Vector2(50, 90);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // The ellipse is centred at (165, 110) with radii 75 and 40, so the blade spans x
                // 90 to 240.
                float dx = (x - 165) / 75f, dy = (y - 110) / 40f;
                var p = new Vector2(x, y);
                // t projects the pixel onto segment a to b, clamped to its ends; pixels within 2
                // of that point are stem.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, b - a) / (b - a).sqrMagnitude);
                bool stem = (a + (b - a) * t - p).magnitude < 2f;
                px[y * w + x] = dx * dx + dy * dy < 1f ? new Color32(60, 120, 40, 255)
                    : stem ? new Color32(90, 80, 40, 255) : new Color32(235, 232, 225, 255);
            }

        LeafDetection r = LeafDetection.Run(px, w, h, 1f, 1, true);

        Assert.True(r.found);
        Assert.True(r.stem.Count >= 2);
        Assert.True((r.basePx - new Vector2(90, 110)).magnitude < 12f);
        float minX = float.MaxValue, maxX = 0f;
        foreach (Vector2 d in r.dots) { minX = Mathf.Min(minX, d.x); maxX = Mathf.Max(maxX, d.x); }
        Assert.InRange(minX, 85f, 96f);
        Assert.InRange(maxX, 235f, 245f);
    }
}
