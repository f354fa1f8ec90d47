using System.Text;
using UnityEngine;

/// <summary>
/// Samples the captured image at fixed points of the test surface with a box filter and
/// returns the results as a table.
///
/// Three rows at v = 0.2/0.5/0.8, each with one sample per bar across the 0..1 value range.
/// </summary>
public class PbrChannelTestSampler : MonoBehaviour
{
    public int bars = 8;
    public float[] rows = { 0.2f, 0.5f, 0.8f };
    public int box = 11;
    public string lastTable = "";

    /// <summary>Build the sample table. Each sample point on the surface is projected to the
    /// screen through the given camera.</summary>
    public string Measure(Texture2D img, Camera cam)
    {
        var sb = new StringBuilder();
        // The header's 11x11 matches the default box = 11 and is not derived from it.
        sb.Append("v    | input | R   G   B   (sRGB 0-255, 11x11 box mean)\n");

        Color32[] px = img.GetPixels32();
        int w = img.width, h = img.height;
        int half = box / 2;

        for (int r = 0; r < rows.Length; r++)
        {
            for (int i = 0; i < bars; i++)
            {
                // Samples sit at bar centres; with 8 bars the first is at 0.0625 and the last at
                // 0.9375.
                float v = (i + 0.5f) / bars;
                // The surface spans -0.5..0.5 in X and Z; bars run along X.
                Vector3 world = new Vector3(v - 0.5f, 0f, rows[r] - 0.5f);
                Vector3 scr = cam.WorldToScreenPoint(world);
                // Screen y and texture row both start at the bottom, so pixel indexing needs no
                // flip.
                int cx = Mathf.RoundToInt(scr.x), cy = Mathf.RoundToInt(scr.y);

                long r_sum = 0, g_sum = 0, b_sum = 0, n = 0;
                for (int dy = -half; dy <= half; dy++)
                {
                    for (int dx = -half; dx <= half; dx++)
                    {
                        int x = cx + dx, y = cy + dy;
                        // Pixels that fall outside the image are left out, so edge samples average
                        // fewer pixels.
                        if (x < 0 || x >= w || y < 0 || y >= h) continue;
                        Color32 c = px[y * w + x];
                        r_sum += c.r; g_sum += c.g; b_sum += c.b; n++;
                    }
                }
                // A box entirely off-screen reports 0 rather than dividing by zero.
                if (n == 0) n = 1;

                // This is the nominal ramp input for the bar, 0..255 in even steps; for 8 bars,
                // bar 3 gives round(255·3/7) = 109.
                int input = Mathf.RoundToInt(255f * i / (bars - 1));
                sb.Append(rows[r].ToString("0.00")).Append(" | ")
                  .Append(input.ToString().PadLeft(5)).Append(" | ")
                  .Append((r_sum / n).ToString().PadLeft(3)).Append(' ')
                  .Append((g_sum / n).ToString().PadLeft(3)).Append(' ')
                  .Append((b_sum / n).ToString().PadLeft(3)).Append('\n');
            }
        }
        lastTable = sb.ToString();
        return lastTable;
    }
}
