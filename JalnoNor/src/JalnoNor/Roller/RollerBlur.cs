using System;

namespace JalnoNor.Roller {
    // Separable box-blur approximation of a Gaussian over the working-layer rows: Passes box
    // passes per axis, rows wrapping cyclically and columns clamping at the edges.
    public static class RollerBlur {
        public const int Passes = 3;

        // Box half-width for one blur axis. Per-pass box radius matching the 3-pass Gaussian,
        // sigma^2 = r (r+1), with r = round((sqrt(4 sigma^2+1)-1)/2) and at least 1; below
        // sigma 0.5 it returns 0 (no blur).
        public static int BoxRadius(float sigma) {
            // Below half a pixel of sigma the three passes would still blur by a whole pixel, so
            // no blur is applied at all.
            if (sigma < 0.5f) return 0;
            // With Passes = 3 the term 12 sigma^2 / Passes is 4 sigma^2. For sigma = 2 that is
            // sqrt(17) = 4.12, giving (4.12 - 1) / 2 = 1.56, which rounds to r = 2.
            int r = (int)Math.Round((Math.Sqrt(12.0 * sigma * sigma / Passes + 1.0) - 1.0) * 0.5);
            return r >= 1 ? r : 1;
        }

        // In-place separable blur of rows [rowStart,rowEnd) x W of a channel array: the row pass
        // wraps cyclically, the column pass clamps at the first and last row, Passes box passes each.
        public static void Gaussian(float[] px, int W, int rowStart, int rowEnd, float sigmaX, float sigmaY) {
            if (px == null || W <= 0 || rowEnd <= rowStart) return;
            int rx = BoxRadius(sigmaX);
            int ry = BoxRadius(sigmaY);

            if (rx > 0) {
                // One scratch row is shared by every row and pass, because BoxWrap copies into it
                // before writing back.
                var line = new float[W];
                for (int pass = 0; pass < Passes; pass++)
                    for (int y = rowStart; y < rowEnd; y++)
                        BoxWrap(px, y * W, W, rx, line);
            }

            if (ry > 0) {
                int n = rowEnd - rowStart;
                var col = new float[n];
                var colDst = new float[n];
                for (int pass = 0; pass < Passes; pass++)
                    for (int x = 0; x < W; x++) {
                        // Columns are strided by W, so each one is gathered into a contiguous
                        // buffer, filtered into a separate buffer, and scattered back.
                        for (int k = 0; k < n; k++) col[k] = px[(rowStart + k) * W + x];
                        BoxClamp(col, n, ry, colDst);
                        for (int k = 0; k < n; k++) px[(rowStart + k) * W + x] = colDst[k];
                    }
            }
        }

        // One wrapped box pass: out[x] = mean(in[(x-r..x+r) mod W]) over a row, read from a staging
        // copy with a running sum; a window reaching the whole row degenerates to the row mean.
        static void BoxWrap(float[] px, int start, int W, int r, float[] line) {
            int len = 2 * r + 1;
            // From here on len < W, so r < W and a single add or subtract of W is enough to wrap
            // any index below.
            if (len >= W) {
                double fullSum = 0.0;
                for (int x = 0; x < W; x++) fullSum += px[start + x];
                float full = (float)(fullSum / W);
                for (int x = 0; x < W; x++) px[start + x] = full;
                return;
            }
            // The row is read from this copy because the loop below overwrites px while later
            // windows still need the old values.
            for (int x = 0; x < W; x++) line[x] = px[start + x];
            double sum = 0.0;
            // C# % keeps the sign of k, so W is added before the second % to map a negative k to
            // its wrapped column.
            for (int k = -r; k <= r; k++) { int t = k % W + W; t %= W; sum += line[t]; }
            float inv = 1f / len;
            for (int x = 0; x < W; x++) {
                px[start + x] = (float)(sum * inv);
                int addIdx = x + r + 1; if (addIdx >= W) addIdx -= W;
                int subIdx = x - r;     if (subIdx < 0) subIdx += W;
                // The window slides by one: it gains x + r + 1 and drops x - r, both wrapped.
                sum += line[addIdx] - line[subIdx];
            }
        }

        // Clamped box pass of src into dst: samples beyond either end repeat the edge value.
        static void BoxClamp(float[] src, int n, int r, float[] dst) {
            int len = 2 * r + 1;
            double sum = 0.0;
            for (int k = -r; k <= r; k++) {
                // If r >= n, the starting window is made entirely of repeated end samples, which
                // still gives a valid mean.
                int t = k < 0 ? 0 : (k >= n ? n - 1 : k);
                sum += src[t];
            }
            float inv = 1f / len;
            for (int x = 0; x < n; x++) {
                dst[x] = (float)(sum * inv);
                // Once the window runs past either end, the repeated edge sample is both added and
                // subtracted, so the sum holds the edge value steady.
                int addIdx = x + r + 1; if (addIdx >= n) addIdx = n - 1;   // edge clamp
                int subIdx = x - r;     if (subIdx < 0) subIdx = 0;
                sum += src[addIdx] - src[subIdx];
            }
        }
    }
}
