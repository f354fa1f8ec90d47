using UnityEngine;

namespace JalnoNor.PatternMaker
{
    // Mirror Tile: the picture is folded back on itself, so opposite edges always match
    // and the tile repeats without seams.
    public class MirrorTileMaker : MonoBehaviour
    {
        public MirrorAxes axes;
        public int repeats = 1;   // how many times it folds back on itself per axis

        public Color32[] Generate(Color32[] source, int size)
        {
            var p = new Color32[size * size];
            // Any axis other than Y mirrors X, so Both mirrors both.
            bool mirrorX = axes != MirrorAxes.Y;      // X or Both
            bool mirrorY = axes != MirrorAxes.X;      // Y or Both
            // Zero or negative repeats act as 1.
            int repeats = Mathf.Max(1, this.repeats);
            int last = size - 1;

            // Triangle-wave index: 0..1 maps onto 0..last..0, 'repeats' times,
            // so the picture folds back on itself at every multiple of size/repeats.
            // repeats = 1 is the classic two-way mirror; higher values give more mirror lines.
            int SampleIndex(float u)
            {
                // f is the fractional part of u*repeats; with repeats 2, u 0.75 gives f 0.5, the
                // peak, index last.
                float f = u * repeats - Mathf.Floor(u * repeats);
                // The tent 1-|2f-1| is 0 at both ends and 1 in the middle, so the edges read
                // column 0 and match.
                return Mathf.Clamp(Mathf.RoundToInt((1f - Mathf.Abs(2f * f - 1f)) * last), 0, last);
            }

            for (int y = 0; y < size; y++)
            {
                float v = (y + 0.5f) / size;
                // Not mirrored: copy the row as is.
                int sy = mirrorY ? SampleIndex(v) : Mathf.Clamp(y, 0, last);
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size;
                    int sx = mirrorX ? SampleIndex(u) : Mathf.Clamp(x, 0, last);
                    p[y * size + x] = source[sy * size + sx];
                }
            }
            return p;
        }
    }
}
