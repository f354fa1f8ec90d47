/*
 * Fills a 5 by 5 hole in an image of one-texel vertical red and blue stripes with the patch
 * solver. It checks that each hole texel takes its source from outside the hole, and that at least
 * nine in ten take it from a column of the same colour.
 */
using Xunit;

public class SmartDeleteTests
{
    [Fact]
    public void SmartDeleteFillsAHoleInStripesFromTheMatchingStripes()
    {
        const int w = 24, h = 24;
        var image = new float[w * h * 4];
        var hole = new bool[w * h];
        var valid = new bool[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                bool red = (x & 1) == 0;
                image[i * 4] = red ? 1f : 0f;
                image[i * 4 + 2] = red ? 0f : 1f;
                image[i * 4 + 3] = 1f;
                valid[i] = true;
                // The hole spans x and y 9 to 13, which is 25 texels; the nine-in-ten check then
                // needs 25 * 9 / 10 = 22 in integer arithmetic.
                hole[i] = x >= 9 && x < 14 && y >= 9 && y < 14;
            }
        }
        var solver = new SmartDeleteSolver { width = w, height = h, image = image, hole = hole, valid = valid, patchRadius = 2, seed = 7 };

        Assert.True(solver.Solve(), solver.failure);
        int matched = 0, holes = 0;
        for (int i = 0; i < w * h; i++)
        {
            if (!hole[i])
            {
                // Texels outside the hole have no source, which is marked by -1.
                Assert.Equal(-1, solver.sourceX[i]);
                continue;
            }
            holes++;
            int s = solver.sourceY[i] * w + solver.sourceX[i];
            Assert.False(hole[s]);
            // Red stripes are on even columns, so matching column parity means the copied texel
            // has the colour that belongs at that spot.
            if ((solver.sourceX[i] & 1) == ((i % w) & 1)) matched++;
        }
        Assert.True(matched >= holes * 9 / 10, matched + " of " + holes + " hole texels took the stripe that belongs there");
    }
}
