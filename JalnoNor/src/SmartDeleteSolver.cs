// Fills a hole in an image from the rest of it by patch matching, giving each hole texel the texel it copies.

using System;

/// <summary>
/// Content-aware fill on a width x height RGBA float image (premultiplied). Hole texels are filled from the
/// outside in: each takes the known texel whose surrounding patch best matches what is already known or
/// filled around it (candidates from the neighbours' matches, a widening random search and random picks),
/// then a few refinement passes re-match every hole texel against the filled result. sourceX / sourceY
/// give the chosen texel for each hole texel and -1 elsewhere. Safe to run on a worker thread; cancel stops it.
/// </summary>
public class SmartDeleteSolver
{
    public int width;
    public int height;
    public float[] image;
    public bool[] hole;
    public bool[] valid;
    public int patchRadius = 3;
    public int seed = 1;
    public int refinePasses = 3;

    public volatile bool cancel;
    public volatile float progress;
    public string failure = "";
    public string report = "";

    public int[] sourceX;
    public int[] sourceY;

    private bool[] known;
    private bool[] filled;
    private float[] current;
    private int[] sources;
    private Random random;

    public bool Solve()
    {
        int n = width * height;
        if (width <= 0 || height <= 0 || image == null || image.Length < n * 4 || hole == null || hole.Length < n
            || valid == null || valid.Length < n)
        {
            failure = "solver input is incomplete";
            return false;
        }
        random = new Random(seed);
        sourceX = new int[n];
        sourceY = new int[n];
        known = new bool[n];
        filled = new bool[n];
        current = (float[])image.Clone();
        int holeCount = 0, knownCount = 0;
        for (int i = 0; i < n; i++)
        {
            sourceX[i] = -1;
            sourceY[i] = -1;
            known[i] = valid[i] && !hole[i];
            filled[i] = known[i];
            if (hole[i]) holeCount++;
            if (known[i]) knownCount++;
        }
        if (holeCount == 0)
        {
            failure = "nothing to fill";
            return false;
        }
        if (knownCount == 0)
        {
            failure = "no texels to copy from";
            return false;
        }
        sources = new int[knownCount];
        for (int i = 0, k = 0; i < n; i++) if (known[i]) sources[k++] = i;

        int[] order = PeelOrder(holeCount);
        for (int k = 0; k < order.Length; k++)
        {
            if (cancel) { failure = "cancelled"; return false; }
            int t = order[k];
            int best = Match(t, -1);
            Assign(t, best);
            if ((k & 255) == 0) progress = 0.7f * k / order.Length;
        }

        double cost = 0;
        for (int pass = 0; pass < refinePasses; pass++)
        {
            cost = 0;
            bool forward = (pass & 1) == 0;
            for (int k = 0; k < order.Length; k++)
            {
                if (cancel) { failure = "cancelled"; return false; }
                int t = order[forward ? order.Length - 1 - k : k];
                int prev = sourceY[t] * width + sourceX[t];
                int best = Match(t, prev);
                Assign(t, best);
                cost += Cost(t, best, double.MaxValue);
            }
            progress = 0.7f + 0.3f * (pass + 1) / refinePasses;
        }
        progress = 1f;
        report = "filled " + holeCount + " from " + knownCount + " texels, r=" + patchRadius + ", mean cost "
            + (cost / Math.Max(1, holeCount)).ToString("0.0000");
        return true;
    }

    // Hole texels ordered by distance from the known area (breadth first), so each is matched with
    // as much filled context as possible. Hole texels cut off from everything come last.
    private int[] PeelOrder(int holeCount)
    {
        int n = width * height;
        var order = new int[holeCount];
        var queued = new bool[n];
        int head = 0, tail = 0;
        for (int i = 0; i < n; i++)
        {
            if (!hole[i]) continue;
            int x = i % width, y = i / width;
            if ((x > 0 && filled[i - 1]) || (x < width - 1 && filled[i + 1]) || (y > 0 && filled[i - width])
                || (y < height - 1 && filled[i + width]))
            {
                queued[i] = true;
                order[tail++] = i;
            }
        }
        while (tail < holeCount)
        {
            if (head == tail)
            {
                for (int i = 0; i < n; i++)
                {
                    if (hole[i] && !queued[i]) { queued[i] = true; order[tail++] = i; break; }
                }
            }
            int c = order[head++];
            int cx = c % width, cy = c / width;
            for (int d = 0; d < 4; d++)
            {
                int x = cx + (d == 0 ? -1 : d == 1 ? 1 : 0), y = cy + (d == 2 ? -1 : d == 3 ? 1 : 0);
                if (x < 0 || y < 0 || x >= width || y >= height) continue;
                int i = y * width + x;
                if (!hole[i] || queued[i]) continue;
                queued[i] = true;
                order[tail++] = i;
            }
        }
        return order;
    }

    private void Assign(int t, int s)
    {
        sourceX[t] = s % width;
        sourceY[t] = s / width;
        for (int c = 0; c < 4; c++) current[t * 4 + c] = image[s * 4 + c];
        filled[t] = true;
    }

    // The best source for target t among: the previous match, the neighbours' matches shifted by one,
    // a random search shrinking around the best so far, and a few random known texels.
    private int Match(int t, int previous)
    {
        int tx = t % width, ty = t / width;
        int best = -1;
        double bestCost = double.MaxValue;
        Consider(t, previous, ref best, ref bestCost);
        for (int d = 0; d < 8; d++)
        {
            int dx = d == 0 ? -1 : d == 1 ? 1 : d == 2 || d == 3 ? 0 : (d & 1) == 0 ? -1 : 1;
            int dy = d == 2 ? -1 : d == 3 ? 1 : d < 2 ? 0 : d < 6 ? -1 : 1;
            int nx = tx + dx, ny = ty + dy;
            if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
            int nb = ny * width + nx;
            if (!hole[nb] || !filled[nb]) continue;
            int sx = sourceX[nb] - dx, sy = sourceY[nb] - dy;
            if (sx < 0 || sy < 0 || sx >= width || sy >= height) continue;
            Consider(t, sy * width + sx, ref best, ref bestCost);
        }
        for (int k = 0; k < 4; k++) Consider(t, sources[random.Next(sources.Length)], ref best, ref bestCost);
        for (int radius = Math.Max(width, height); radius >= 1 && best >= 0; radius /= 2)
        {
            int bx = best % width, by = best / width;
            int sx = Clamp(bx + random.Next(-radius, radius + 1), 0, width - 1);
            int sy = Clamp(by + random.Next(-radius, radius + 1), 0, height - 1);
            Consider(t, sy * width + sx, ref best, ref bestCost);
        }
        if (best < 0) best = Nearest(tx, ty);
        return best;
    }

    private void Consider(int t, int s, ref int best, ref double bestCost)
    {
        if (s < 0 || s == best || !known[s]) return;
        double c = Cost(t, s, bestCost);
        if (c < bestCost)
        {
            bestCost = c;
            best = s;
        }
    }

    // Sum of squared differences over the patch texels that are filled around the target; source
    // texels that are not usable count as the largest difference. Stops early past limit.
    private double Cost(int t, int s, double limit)
    {
        int tx = t % width, ty = t / width, sx = s % width, sy = s / width;
        int r = patchRadius;
        double sum = 0;
        for (int dy = -r; dy <= r; dy++)
        {
            int y = ty + dy, syy = sy + dy;
            if (y < 0 || y >= height) continue;
            for (int dx = -r; dx <= r; dx++)
            {
                int x = tx + dx;
                if (x < 0 || x >= width || (dx == 0 && dy == 0)) continue;
                int ti = y * width + x;
                if (!filled[ti]) continue;
                int sxx = sx + dx;
                if (sxx < 0 || syy < 0 || sxx >= width || syy >= height || !known[syy * width + sxx])
                {
                    sum += 4.0;
                }
                else
                {
                    int si = syy * width + sxx;
                    for (int c = 0; c < 4; c++)
                    {
                        double diff = current[ti * 4 + c] - image[si * 4 + c];
                        sum += diff * diff;
                    }
                }
            }
            if (sum >= limit) return sum;
        }
        return sum;
    }

    private int Nearest(int tx, int ty)
    {
        int best = sources[0];
        long bestD = long.MaxValue;
        for (int k = 0; k < sources.Length; k++)
        {
            long dx = sources[k] % width - tx, dy = sources[k] / width - ty;
            long d = dx * dx + dy * dy;
            if (d < bestD) { bestD = d; best = sources[k]; }
        }
        return best;
    }

    private static int Clamp(int v, int lo, int hi)
    {
        return v < lo ? lo : v > hi ? hi : v;
    }
}
