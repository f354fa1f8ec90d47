/*
 * Builds three small RGBA icon textures procedurally. A drawing lambda rasterises each shape into
 * a square boolean mask, then MakeTexture turns the mask into pixels, adds a semi-transparent dark
 * halo around the ink and flips the rows for upload. Each mask helper sets or clears every pixel
 * whose centre falls inside a shape, so later calls overwrite earlier ones and draw order matters.
 * EnsureBuilt creates only textures that are still null, and OnDestroy destroys whatever is left.
 */
using UnityEngine;

public class BadgeIconPainter : MonoBehaviour
{
    /// <summary>
    /// Edge length in pixels of every texture. It is read only when a texture is built, so changing
    /// it later affects only textures that are still null.
    /// </summary>
    public int texturePixels = 52;
    /// <summary>
    /// Alpha of the dark halo that MakeTexture paints around ink; 0 makes the halo invisible.
    /// </summary>
    public byte haloAlpha = 190;
    /// <summary>
    /// When false, the third icon is drawn without the slash; like texturePixels, it is read only
    /// at build time.
    /// </summary>
    public bool ghostSlash = true;

    public Texture2D noEyeTex;
    public Texture2D noDataTex;
    public Texture2D noGhostTex;

    /// <summary>
    /// Lazily builds each missing texture, so calling it again once all three exist does nothing. A
    /// texture already assigned in the Inspector is kept as it is.
    /// </summary>
    public void EnsureBuilt()
    {
        if (noEyeTex == null)
        {
            noEyeTex = MakeTexture(texturePixels, (mask, size) =>
            {
                // Two circles of radius signed, centred ofs above and below the middle, intersect
                // in a lens th high on each side of centre and r wide. That radius,
                // (r²+th²)/(2·th), is what a circle through a chord of half-length r with sagitta
                // th needs. At 52 px: r ≈ 17.16, th ≈ 9.62, signed ≈ 20.11, ofs ≈ 10.49.
                float w = size, h = size, c = 0.5f * w;
                float r = 0.33f * w, th = 0.185f * w;
                float signed = (r * r + th * th) / (2f * th);
                float ofs = signed - th;
                // Stroke width is 6.5% of the size but never below 1.4 px; at 52 px it is 3.38.
                float pt = Mathf.Max(1.4f, 0.065f * w);
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float px = x + 0.5f, py = y + 0.5f;
                        float dUp = Mathf.Sqrt((px - c) * (px - c) + (py - (c + ofs)) * (py - (c + ofs)));
                        float dLo = Mathf.Sqrt((px - c) * (px - c) + (py - (c - ofs)) * (py - (c - ofs)));
                        bool contained = dUp <= signed && dLo <= signed;
                        // A pixel is on the outline when it lies inside the lens but not inside
                        // the lens shrunk by pt, which gives a ring pt thick.
                        bool contractedContained = dUp <= signed - pt && dLo <= signed - pt;
                        if (contained && !contractedContained) mask[x + y * size] = true;
                    }
                }
                // The central disc is drawn after the ring, and the slash comes last so its
                // cleared margin cuts through both.
                Disc(mask, size, c, c, 0.1f * w);
                Slash(mask, size, pt);
            }, UICursorManager.RefusalRed);
        }

        if (noDataTex == null)
        {
            noDataTex = MakeTexture(texturePixels, (mask, size) =>
            {
                float w = size;
                float pt = Mathf.Max(1.4f, 0.065f * w);
                float x0 = 0.18f * w, y0 = 0.18f * w, x1 = 0.82f * w, y1 = 0.82f * w;
                // The rounded square spans 18% to 82% of the size. At 52 px the corner radius 3.12
                // is below the stroke 3.38, so the inner radius clamps to 0 and the inner corners
                // are square.
                RectOutline(mask, size, x0, y0, x1, y1, pt, 0.06f * w);
                // Quartering the frame width places a 3×3 grid of dots at the 1/4, 2/4 and 3/4
                // points; at 52 px they sit at about 17.68, 26 and 34.32.
                float span = (x1 - x0) / 4f;
                float dr = Mathf.Max(1.2f, 0.045f * w);
                for (int j = 1; j <= 3; j++)
                    for (int i = 1; i <= 3; i++)
                        Disc(mask, size, x0 + span * i, y0 + span * j, dr);
                Slash(mask, size, pt);
            }, UICursorManager.RefusalRed);
        }

        if (noGhostTex == null)
        {
            noGhostTex = MakeTexture(texturePixels, (mask, size) =>
            {
                float w = size;
                float pt = Mathf.Max(1.4f, 0.065f * w);
                // The body is the union of a circle of radius r centred at topY and a 2r-wide
                // rectangle from topY to skB. The circle's lower half lies inside the rectangle,
                // so only its top shows as a dome.
                float cx = 0.5f * w, r = 0.26f * w;
                float topY = 0.42f * w, skB = 0.84f * w;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float px = x + 0.5f, py = y + 0.5f;
                        float dx = px - cx, dy = py - topY;
                        bool dome = dx * dx + dy * dy <= r * r;
                        bool body = py >= topY && py <= skB && Mathf.Abs(dx) <= r;
                        if (dome || body) mask[x + y * size] = true;
                    }
                }
                // Two discs centred 0.35·nr past the bottom edge, at r/2 either side of the centre
                // line, cut notches into that edge.
                float nr = 0.075f * w, ny = skB + nr * 0.35f;
                DiscClear(mask, size, cx - r * 0.5f, ny, nr);
                DiscClear(mask, size, cx + r * 0.5f, ny, nr);
                // Eye holes sit at the dome's centre height, eo either side of the centre line.
                // Being cleared, they take the halo colour wherever they are within 2 px of ink.
                float er = 0.06f * w, eo = 0.1f * w, ey = 0.42f * w;
                DiscClear(mask, size, cx - eo, ey, er);
                DiscClear(mask, size, cx + eo, ey, er);
                if (ghostSlash) Slash(mask, size, pt);
            }, UICursorManager.RefusalRed);
        }
    }

    void OnDestroy()
    {
        if (noEyeTex != null) { Destroy(noEyeTex); noEyeTex = null; }
        if (noDataTex != null) { Destroy(noDataTex); noDataTex = null; }
        if (noGhostTex != null) { Destroy(noGhostTex); noGhostTex = null; }
    }

    /// <summary>
    /// Draws a diagonal bar from the lower-left to the upper-right of the final image. It clears a
    /// capsule of radius 1.15·t, then draws one of 0.55·t, leaving a 0.6·t gap around the bar. At
    /// 52 px the bar radius is about 1.86 and the cleared radius about 3.89.
    /// </summary>
    static void Slash(bool[] mask, int size, float t)
    {
        float w = size;
        float ax = 0.13f * w, ay = 0.87f * w, bx = 0.87f * w, by = 0.13f * w;
        CapsuleClear(mask, size, ax, ay, bx, by, t * 0.55f + t * 0.6f);
        Capsule(mask, size, ax, ay, bx, by, t * 0.55f);
    }

    delegate void MaskDrawer(bool[] mask, int size);

    Texture2D MakeTexture(int size, MaskDrawer drawer, Color32 ink)
    {
        // The mask is row-major with row 0 at the top; the drawer fills it in place.
        bool[] mask = new bool[size * size];
        drawer(mask, size);
        Color32 clear = new Color32(0, 0, 0, 0);
        Color32 halo = new Color32(0, 0, 0, haloAlpha);
        Color32[] canvas = new Color32[size * size];
        for (int i = 0; i < canvas.Length; i++) canvas[i] = clear;
        // Every non-ink pixel with ink anywhere in its 5×5 neighbourhood gets the halo colour. Ink
        // is written afterwards, so it always wins.
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (!mask[x + y * size] && NearInk(mask, size, x, y, 2))
                    canvas[x + y * size] = halo;
        for (int i = 0; i < canvas.Length; i++)
            if (mask[i]) canvas[i] = ink;

        // SetPixels32 fills rows from the bottom up, so the rows are reversed to keep the mask's
        // top row at the top of the image.
        Color32[] flipped = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                flipped[(size - 1 - y) * size + x] = canvas[x + y * size];

        // Clamped wrapping keeps bilinear sampling at the border from pulling in pixels from the
        // opposite edge. Apply(false, false) uploads without mipmaps and keeps the texture
        // readable.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels32(flipped);
        tex.Apply(false, false);
        return tex;
    }

    /// <summary>
    /// Scans the square window of half-width reach around (x, y), skipping neighbours outside the
    /// texture, so pixels near an edge see a smaller window.
    /// </summary>
    static bool NearInk(bool[] mask, int size, int x, int y, int reach)
    {
        for (int dy = -reach; dy <= reach; dy++)
        {
            int ny = y + dy;
            if (ny < 0 || ny >= size) continue;
            for (int dx = -reach; dx <= reach; dx++)
            {
                int nx = x + dx;
                if (nx < 0 || nx >= size) continue;
                if (mask[nx + ny * size]) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Marks every pixel whose centre is within r of (cx, cy); DiscClear runs the same test but
    /// writes false.
    /// </summary>
    static void Disc(bool[] mask, int size, float cx, float cy, float r)
    {
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                if (dx * dx + dy * dy <= r * r) mask[x + y * size] = true;
            }
    }

    static void DiscClear(bool[] mask, int size, float cx, float cy, float r)
    {
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                if (dx * dx + dy * dy <= r * r) mask[x + y * size] = false;
            }
    }

    static void Capsule(bool[] mask, int size, float ax, float ay, float bx, float by, float r)
    {
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (SegDist(x + 0.5f, y + 0.5f, ax, ay, bx, by) <= r)
                    mask[x + y * size] = true;
    }

    static void CapsuleClear(bool[] mask, int size, float ax, float ay, float bx, float by, float r)
    {
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (SegDist(x + 0.5f, y + 0.5f, ax, ay, bx, by) <= r)
                    mask[x + y * size] = false;
    }

    /// <summary>
    /// Marks the band between a rounded rectangle and the same rectangle inset by t on every side,
    /// whose corner radius shrinks by t and stops at 0.
    /// </summary>
    static void RectOutline(bool[] mask, int size, float x0, float y0, float x1, float y1, float t, float r)
    {
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float px = x + 0.5f, py = y + 0.5f;
                bool outer = InRoundRect(px, py, x0, y0, x1, y1, r);
                bool inner = InRoundRect(px, py, x0 + t, y0 + t, x1 - t, y1 - t, Mathf.Max(0f, r - t));
                if (outer && !inner) mask[x + y * size] = true;
            }
    }

    /// <summary>
    /// Rejects points outside the box, then measures the distance to the box shrunk by r; being
    /// within r of it means the point is inside the rounded shape. With r = 0 the clamp returns the
    /// point itself, so every point in the box passes.
    /// </summary>
    static bool InRoundRect(float px, float py, float x0, float y0, float x1, float y1, float r)
    {
        if (px < x0 || px > x1 || py < y0 || py > y1) return false;
        float cx = Mathf.Clamp(px, x0 + r, x1 - r);
        float cy = Mathf.Clamp(py, y0 + r, y1 - r);
        float dx = px - cx, dy = py - cy;
        return dx * dx + dy * dy <= r * r;
    }

    /// <summary>
    /// The projection parameter u is clamped to [0, 1], so points beyond either end measure to that
    /// endpoint. A zero-length segment is treated as point A.
    /// </summary>
    static float SegDist(float px, float py, float ax, float ay, float bx, float by)
    {
        float vx = bx - ax, vy = by - ay;
        float wx = px - ax, wy = py - ay;
        float len2 = vx * vx + vy * vy;
        float u = len2 > 0f ? Mathf.Clamp01((wx * vx + wy * vy) / len2) : 0f;
        float ccx = px - (ax + vx * u), ccy = py - (ay + vy * u);
        return Mathf.Sqrt(ccx * ccx + ccy * ccy);
    }
}
