namespace JalnoNor.FurFactory
{
// The written sheets of the fur surface model over the texture layout, blended
// toward whatever the strands draw the way a stride blends a pixel. Roughness
// and tint allocate on demand.
public class FurSurfaceMaps
{
    /// <summary>
    /// Every sheet here is assumed square; mapped and field arrays passed in must have at least
    /// res*res entries.
    /// </summary>
    public int res;            // sheets are res x res, row-major (y * res + x)
    public float[] depth;      // the height of the pile
    public float[] rough;      // null until allocated
    public float[] warm;       // warm/cool tint shift, null until allocated
    public float[] grey;       // desaturation toward luminance, null until allocated

    public FurSurfaceMaps(int res)
    {
        this.res = res;
        this.depth = new float[res * res];
    }

    // a uniform starting roughness
    public void AllocateRough(float skinRough)
    {
        this.rough = new float[res * res];
        for (int i = 0; i < this.rough.Length; i++) this.rough[i] = skinRough;
    }
    public void AllocateTint()
    {
        this.warm = new float[res * res];
        this.grey = new float[res * res];
    }

    // blend one strand's tint pair into the sheet, at the stride's own cov
    public void BlendTint(int j, double wv, double gv, double cov)
    {
        // The same lerp as the strand pixels, so tint follows the same last-drawn-wins order.
        this.warm[j] = (float)(this.warm[j] + (wv - this.warm[j]) * cov);
        this.grey[j] = (float)(this.grey[j] + (gv - this.grey[j]) * cov);
    }

    // retints the colours in place toward a warm or cool hue, keeping each
    // texel's luminance, then pulls them toward grey by the grey sheet
    public void ApplyTint(UnityEngine.Color[] cols, bool[] mapped, double warmAmount)
    {
        // Does nothing until AllocateTint has run.
        if (this.warm == null || this.grey == null) return;
        for (int i = 0; i < cols.Length; i++)
        {
            if (!mapped[i]) continue;
            UnityEngine.Color c = cols[i];
            // perceptual luminance (Rec.709)
            double lum = 0.2126 * c.r + 0.7152 * c.g + 0.0722 * c.b;
            double warmth = this.warm[i] * warmAmount;
            // Positive warmth raises red, raises green slightly and cuts blue; a negative value
            // cools instead.
            double r = c.r * (1.0 + warmth), g = c.g * (1.0 + warmth * 0.25),
                   b = c.b * (1.0 - warmth * 1.2);
            // renormalize to the base luminance
            double scale = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            // Skips the rescale for black or near-black texels to avoid dividing by zero.
            if (scale > 1e-6)
            {
                double k = lum / scale;
                r *= k; g *= k; b *= k;
            }
            double grey = this.grey[i];
            if (grey > 0.0)
            {
                // Grey is capped at 1, so a texel can go fully to luminance but no further.
                if (grey > 1.0) grey = 1.0;
                r = r + (lum - r) * grey;
                g = g + (lum - g) * grey;
                b = b + (lum - b) * grey;
            }
            // Clamped because the luminance rescale can push a channel above 1.
            c.r = (float)((r < 0) ? 0.0 : ((r > 1) ? 1.0 : r));
            c.g = (float)((g < 0) ? 0.0 : ((g > 1) ? 1.0 : g));
            c.b = (float)((b < 0) ? 0.0 : ((b > 1) ? 1.0 : b));
            cols[i] = c;
        }
    }

    // blend one strand's contribution into the sheets: its depth, and its
    // roughness when that sheet is allocated
    public void Blend(int j, double hv, double rv, double cov)
    {
        // Depth blends like the colour, with the same coverage per stamp.
        this.depth[j] = (float)(this.depth[j] + (hv - this.depth[j]) * cov);
        if (this.rough != null)
            this.rough[j] = (float)(this.rough[j] + (rv - this.rough[j]) * cov);
    }

    // crevice darkening in the colour: darkening falls where the depth sheet
    // sits below its own blurred neighbourhood. Only mapped texels are averaged
    // and only mapped texels are darkened.
    public void ApplyDepthShadow(float[] field, bool[] mapped, int radius,
                                 double strength, double occGain, double occMax)
    {
        // Does nothing when strength is zero or negative or the radius is below 1.
        if (strength <= 0.0 || radius < 1) return;
        float[] depthBlur = BoxBlurMapped(this.depth, mapped, this.res, radius);
        for (int i = 0; i < field.Length; i++)
        {
            if (!mapped[i]) continue;
            // Only texels lower than their blurred surroundings darken; raised ones are left
            // alone.
            double occ = (depthBlur[i] - this.depth[i]) * occGain;
            if (occ <= 0.0) continue;
            if (occ > 1.0) occ = 1.0;
            field[i] = (float)(field[i] * (1.0 - strength * occMax * occ));
        }
    }

    // separable running-sum box blur over the mapped texels only (clamping at the
    // sheet edge), so unmapped zeros never drag the edge averages down
    public static float[] BoxBlurMapped(float[] src, bool[] mapped, int res, int r)
    {
        int n = res * res;
        float[] tmp = new float[n], outp = new float[n];
        // horizontal
        for (int y = 0; y < res; y++)
        {
            int row = y * res;
            double acc = 0; int cnt = 0;
            // Starting at -r primes the window, so x = 0 already averages [0, r]. The window is
            // [x-r, x+r], clipped at the sheet edge.
            for (int x = -r; x < res; x++)
            {
                int add = x + r;
                if (add < res && mapped[row + add]) { acc += src[row + add]; cnt++; }
                int rem = x - r - 1;
                if (rem >= 0 && mapped[row + rem]) { acc -= src[row + rem]; cnt--; }
                // With no mapped texel in the window, the result is 0.
                if (x >= 0) tmp[row + x] = cnt > 0 ? (float)(acc / cnt) : 0f;
            }
        }
        // vertical
        for (int x = 0; x < res; x++)
        {
            double acc = 0; int cnt = 0;
            for (int y = -r; y < res; y++)
            {
                int add = y + r;
                // The vertical pass averages only mapped texels of the horizontal result, so
                // unmapped rows never count.
                if (add < res && mapped[add * res + x]) { acc += tmp[add * res + x]; cnt++; }
                int rem = y - r - 1;
                if (rem >= 0 && mapped[rem * res + x]) { acc -= tmp[rem * res + x]; cnt--; }
                if (y >= 0) outp[y * res + x] = cnt > 0 ? (float)(acc / cnt) : 0f;
            }
        }
        return outp;
    }
}

}
