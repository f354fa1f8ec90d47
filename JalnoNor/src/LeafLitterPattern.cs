using UnityEngine;

/// <summary>
/// Shared leaf-litter pattern tables and rendering.
///
/// Each pattern is written into tileable albedo / height / gloss layers.
/// A normal map can then be baked from the height layer.
/// </summary>
public static class LeafLitterPattern
{
    // Leaf outline types.
    public const int TypeBeech   = 0;
    public const int TypeBirch   = 1;
    public const int TypeOak     = 2;
    public const int TypeMaple   = 3;
    public const int TypeWillow  = 4;
    public const int TypeCount   = 5;

    public const int AtlasCells  = 4;                 // 4x4 single-leaf atlas
    public static readonly int[] AtlasTypes =
    {
        0,0,0,0, 0,0,1,1, 1,2,2,2, 3,3,4,0,           // counts per type 7,3,3,2,1
    };

    static readonly Color[] Fresh =
    {
        new Color(0.80f, 0.60f, 0.28f), new Color(0.86f, 0.70f, 0.36f),
        new Color(0.78f, 0.50f, 0.22f), new Color(0.70f, 0.42f, 0.20f),
        new Color(0.88f, 0.75f, 0.44f), new Color(0.64f, 0.35f, 0.16f),
        new Color(0.74f, 0.64f, 0.32f), new Color(0.84f, 0.52f, 0.18f),
    };
    static readonly Color[] Old =
    {
        new Color(0.60f, 0.44f, 0.27f), new Color(0.47f, 0.33f, 0.20f),
        new Color(0.33f, 0.24f, 0.15f), new Color(0.54f, 0.44f, 0.32f),
        new Color(0.64f, 0.47f, 0.30f),
    };
    static readonly Color Humus = new Color(0.17f, 0.12f, 0.08f);

    // --- Shape template lookup table ---
    // The half-width is sampled once per type over u in [0,1]; per-pixel
    // lookups use an interpolated read instead of calling HalfWidth().
    private const int LutSize = 256;
    private static float[] widthLut;

    public static float HalfWidthFast(int type, float u)
    {
        // Ends return 0 before the table lookup, matching HalfWidth, which is 0 outside the open
        // interval (0,1).
        if (u <= 0f || u >= 1f) return 0f;
        if (widthLut == null)
        {
            // Each type gets LutSize+1 entries so that index i0+1 exists for the last interval;
            // rows are laid out back to back per type.
            var lut = new float[TypeCount * (LutSize + 1)];
            for (int t = 0; t < TypeCount; t++)
                for (int i = 0; i <= LutSize; i++)
                    lut[t * (LutSize + 1) + i] = HalfWidth(t, i / (float)LutSize);
            // The table is published only after it is fully built, so a reader never sees a
            // partially filled array through widthLut.
            widthLut = lut;
        }
        float p = u * LutSize;
        int i0 = (int)p;
        // Clamping i0 to LutSize-1 keeps the i0+1 read inside the row when u sits just below 1 and
        // rounds up to LutSize in float; f then slightly exceeds 1 but stays within the same two
        // samples.
        if (i0 >= LutSize) i0 = LutSize - 1;
        float f = p - i0;
        // An out-of-range type is clamped to a valid row here, whereas HalfWidth treats any
        // unknown type as beech; the two can disagree only for type values above TypeCount-1.
        int bi = Mathf.Clamp(type, 0, TypeCount - 1) * (LutSize + 1) + i0;
        float a = widthLut[bi];
        float b = widthLut[bi + 1];
        return a + (b - a) * f;
    }

    /// <summary>Length:width ratio of the outline template.</summary>
    public static float Ratio(int type)
    {
        switch (type)
        {
            case TypeBirch:  return 0.68f;
            case TypeOak:    return 0.55f;
            case TypeMaple:  return 0.92f;
            case TypeWillow: return 0.26f;
            default:         return 0.58f; // beech
        }
    }

    /// <summary>
    /// Normalised half-width profile of each leaf along its length, u in [0,1]
    /// from base to tip (0 outside the leaf).
    /// </summary>
    public static float HalfWidth(int type, float u)
    {
        if (u <= 0f || u >= 1f) return 0f;
        float w;
        switch (type)
        {
            case TypeBirch: // Betula: slender, narrow-ovate, finely serrated
            {
                float tip = Mathf.Pow(u, 0.75f);
                w = Mathf.Pow(Mathf.Sin(Mathf.PI * tip), 0.85f);
                w *= 1f - 0.07f * Mathf.Abs(Mathf.Sin(u * 46f)); // fine serration
                break;
            }
            case TypeOak: // Quercus: lobed, widest mid-leaf, tapers to long petiole
            {
                float tip = Mathf.Pow(u, 0.9f);
                w = Mathf.Pow(Mathf.Sin(Mathf.PI * tip), 0.7f);
                // shallow lobes along the margin
                w *= 0.6f + 0.4f * Mathf.Abs(Mathf.Cos(u * Mathf.PI * 3.5f));
                break;
            }
            case TypeMaple: // Acer: broad, lobed, blunt-pointed
            {
                float tip = Mathf.Pow(u, 0.8f);
                w = Mathf.Pow(Mathf.Sin(Mathf.PI * tip), 0.55f);
                // 5 lobes with notches between
                w *= 0.55f + 0.45f * Mathf.Pow(Mathf.Abs(Mathf.Sin(u * Mathf.PI * 2.5f)), 0.6f);
                break;
            }
            case TypeWillow: // Salix: smooth, symmetric lanceolate
            {
                w = Mathf.Pow(Mathf.Sin(Mathf.PI * u), 0.9f);
                break;
            }
            default: // Beech: broad oval-lanceolate with a gentle tip
            {
                float tip = Mathf.Pow(u, 0.85f);
                w = Mathf.Pow(Mathf.Sin(Mathf.PI * tip), 0.7f);
                w *= 1f - 0.05f * Mathf.Abs(Mathf.Sin(u * 30f)); // mild serration
                break;
            }
        }
        return Mathf.Clamp01(w);
    }

    public static int PickType(float r)
    {
        if (r < 0.45f) return TypeBeech;                 // dominant in European litter
        if (r < 0.65f) return TypeBirch;
        if (r < 0.8f)  return TypeOak;
        if (r < 0.9f)  return TypeMaple;
        return TypeWillow;
    }

    public static Color LeafColor(float age, float r0, float r1, float r2)
    {
        // The chance of drawing from the Old palette rises linearly with age: age 0 gives p =
        // 0.12, age 0.5 gives 0.52, age 1 gives 0.92.
        float p = Mathf.Lerp(0.12f, 0.92f, Mathf.Clamp01(age));
        Color baseCol;
        if (r0 < p)
            baseCol = Old[Mathf.Min(Old.Length - 1, (int)(r1 * Old.Length))];
        else
            baseCol = Fresh[Mathf.Min(Fresh.Length - 1, (int)(r1 * Fresh.Length))];

        // Brightness jitter spans -18%..+12%, and each channel is clamped afterwards, so bright
        // Fresh tones can saturate.
        float j = Mathf.Lerp(0.82f, 1.12f, r2);
        return new Color(
            Mathf.Clamp01(baseCol.r * j),
            Mathf.Clamp01(baseCol.g * j),
            Mathf.Clamp01(baseCol.b * j), 1f);
    }

    // -----------------------------------------------------------------
    // Atlas UVs (for the single-leaf prefab)
    // -----------------------------------------------------------------

    /// <summary>
    /// Atlas UVs for a point on a standing leaf. (s, a) are the leaf's
    /// normalised length/width coords: s in [0,1] base..tip, a in [-1,1] across.
    /// Maps into cell (cellIndex % 4, cellIndex / 4) of the 4x4 atlas, scaled by
    /// the per-type half-width so the outline matches the rendered atlas cell.
    /// </summary>
    public static Vector2 AtlasUV(int cellIndex, float s, float a, int type)
    {
        int col = cellIndex % AtlasCells;
        int row = cellIndex / AtlasCells;
        // across is the signed half-width in cell units before the 0.48 scale; it must use the
        // same HalfWidth * Ratio product as RenderAtlas so the mesh outline lines up with the
        // baked leaf.
        float across = a * HalfWidth(type, s) * Ratio(type);
        // The 0.02 margin and 0.96 span must match the values RenderAtlas uses when it converts fx
        // to s.
        float u = (col + 0.02f + 0.96f * Mathf.Clamp01(s)) / AtlasCells;
        float v = (row + 0.5f + 0.48f * across) / AtlasCells;
        return new Vector2(u, v);
    }

    // -----------------------------------------------------------------
    // Pattern renderers
    // -----------------------------------------------------------------

    /// <summary>
    /// Dense litter: many flat-lying leaves stamped over a humus base.
    /// </summary>
    public static void RenderLitter(int S, int seed, float age,
        float leafLenPx, float layers, Color[] alb, float[] h, float[] gloss)
    {
        int S2 = S * S;

        // Humus base with soft low-frequency variation
        for (int y = 0; y < S; y++)
        for (int x = 0; x < S; x++)
        {
            int i = y * S + x;
            float n1 = TileNoise(x / (float)S, y / (float)S, 32, seed + 3);
            float n2 = TileNoise(x / (float)S, y / (float)S, 128, seed + 5);
            float n = n1 * 0.6f + n2 * 0.4f;
            float j = Mathf.Lerp(0.7f, 1.25f, n);
            alb[i] = new Color(Humus.r * j, Humus.g * j, Humus.b * j, 1f);
            h[i] = n * 0.02f;
            gloss[i] = 0.06f;
        }

        // Stamp count: coverage target "layers" layers of leaves
        float leafArea = 0.26f * leafLenPx * leafLenPx;
        // Example: S = 512, leafLenPx = 40, layers = 3 gives leafArea = 416 and count = round(3 *
        // 262144 / 416) = 1890 stamps; at least one stamp is always drawn.
        int count = Mathf.Max(1, Mathf.RoundToInt(layers * S2 / leafArea));

        uint rng = (uint)(seed * 2654435761u + 12345);
        for (int k = 0; k < count; k++)
        {
            // Later stamps land on top, so depth also acts as the stacking order; earlier leaves
            // are aged up to 0.45 more and dimmed down to 0.62 so that the buried layers look
            // older.
            float depth = (float)k / count; // 0 first stamped, 1 last stamped
            float leafAge = Mathf.Clamp01(age + (1f - depth) * 0.45f);

            float cx = Next(ref rng) * S;
            float cy = Next(ref rng) * S;
            float ang = Next(ref rng) * Mathf.PI * 2f; // lying flat: any angle
            int type = PickType(Next(ref rng));
            float len = leafLenPx * Mathf.Lerp(0.75f, 1.25f, Next(ref rng));

            Color lc = LeafColor(leafAge, Next(ref rng), Next(ref rng), Next(ref rng));
            float dim = Mathf.Lerp(0.62f, 1f, depth); // earlier stamps are darker
            lc = new Color(lc.r * dim, lc.g * dim, lc.b * dim, 1f);

            float leafGloss = Mathf.Lerp(0.38f, 0.16f, leafAge);
            float rnd = Next(ref rng);

            Stamp(S, alb, h, gloss, cx, cy, len, ang, type,
                1f, lc, leafGloss, 0.06f, rnd);
        }

        // A single soft contact pass darkens texels lying below the
        // surrounding mean pile height.
        AddContactShadow(S, alb, h, Mathf.Max(2, Mathf.RoundToInt(leafLenPx * 0.12f)), 5f);
    }

    /// <summary>
    /// Mouldy litter: a darker humus base with sparse, darkened leaves
    /// squashed vertically and laid roughly along the x axis.
    /// </summary>
    public static void RenderMold(int S, int seed, float age, float leafLenPx,
        Color[] alb, float[] h, float[] gloss)
    {
        int S2 = S * S;

        Color humusCol = new Color(Humus.r * 0.8f, Humus.g * 0.8f, Humus.b * 0.8f);
        for (int y = 0; y < S; y++)
        for (int x = 0; x < S; x++)
        {
            int i = y * S + x;
            float n = TileNoise(x / (float)S, y / (float)S, 64, seed + 41);
            float j = Mathf.Lerp(0.75f, 1.2f, n);
            alb[i] = new Color(humusCol.r * j, humusCol.g * j, humusCol.b * j, 1f);
            h[i] = n * 0.01f;
            gloss[i] = 0.05f;
        }

        float leafArea = 0.26f * leafLenPx * leafLenPx;
        // Dividing by 0.18 offsets the squash factor passed to Stamp, since each squashed leaf
        // covers roughly 0.18 of its flat area.
        int count = Mathf.Max(1, Mathf.RoundToInt(1.8f * S2 / (leafArea * 0.18f)));
        // A separate multiplier and offset keep this sequence different from RenderLitter's for
        // the same seed.
        uint rng = (uint)(seed * 2246822519L + 777);

        for (int k = 0; k < count; k++)
        {
            float cx = Next(ref rng) * S;
            float cy = Next(ref rng) * S;
            // Long axis roughly along x, pointing either way.
            float ang = (Next(ref rng) - 0.5f) * 0.4f + (Next(ref rng) < 0.5f ? 0f : Mathf.PI);
            int type = PickType(Next(ref rng));
            float len = leafLenPx * Mathf.Lerp(0.7f, 1.3f, Next(ref rng));

            Color lc = LeafColor(Mathf.Clamp01(age + 0.45f),
                Next(ref rng), Next(ref rng), Next(ref rng));
            // Mouldy: darker, damp-looking.
            float dim = Mathf.Lerp(0.5f, 0.85f, Next(ref rng));
            lc = new Color(lc.r * dim, lc.g * dim, lc.b * dim, 1f);

            Stamp(S, alb, h, gloss, cx, cy, len, ang, type,
                0.18f, // squash: vertical compression
                lc, 0.12f, 0.04f, Next(ref rng));
        }

        AddContactShadow(S, alb, h, Mathf.Max(2, Mathf.RoundToInt(leafLenPx * 0.06f)), 6f);
    }

    /// <summary>
    /// Single standing-leaf atlas for the per-pixel prefab path.
    /// 4x4 cells; cell c uses types[c % types.Length].
    /// </summary>
    public static void RenderAtlas(int S, int seed, float age,
        int[] types, Color[] alb, float[] h, float[] gloss)
    {
        // S should be a multiple of AtlasCells; any remainder columns and rows are left unwritten.
        int cell = S / AtlasCells;
        uint rng = (uint)(seed * 3266489917u + 99);
        for (int c = 0; c < AtlasCells * AtlasCells; c++)
        {
            // The modulo lets a types array shorter than 16 repeat; an empty array throws here.
            int type = types[c % types.Length];
            Color lc = LeafColor(age, Next(ref rng), Next(ref rng), Next(ref rng));
            float dirt = Mathf.Lerp(0.42f, 0.18f, age);
            float rnd = Next(ref rng) * 1000f;

            int cx = (c % AtlasCells) * cell, cy = (c / AtlasCells) * cell;
            float ratio = Ratio(type);
            for (int yy = 0; yy < cell; yy++)
            for (int xx = 0; xx < cell; xx++)
            {
                float fx = (xx + 0.5f) / cell;
                float fy = (yy + 0.5f) / cell;
                // The outline spans 0.96 of the cell, leaving a 0.02 margin each side.
                float s = Mathf.Clamp01((fx - 0.02f) / 0.96f);
                // Clamping s to [0.03,0.97] keeps a nonzero width at the base and tip, so a stays
                // defined there; pixels beyond the outline are still written by Shade with a
                // clamped a.
                float w = HalfWidthFast(type, Mathf.Clamp(s, 0.03f, 0.97f)) * ratio;
                float fy48 = (fy - 0.5f) / 0.48f;
                float a = w > 0.0001f ? Mathf.Clamp(fy48 / w, -1f, 1f) : 0f;
                // halfPx is the half-width in pixels, so Shade's rib and ridge widths scale with
                // the cell size the same way they scale with leaf length in Stamp.
                float halfPx = w * 0.48f * cell;
                Shade(type, s, a, Mathf.Abs(a) * halfPx, halfPx, cell * 0.96f,
                      lc, dirt, rnd,
                      out Color c2, out float hh, out float gg);
                int pi = (cy + yy) * S + (cx + xx);
                alb[pi] = c2; h[pi] = hh; gloss[pi] = gg;
            }
        }
    }

    // -----------------------------------------------------------------
    // Stamping
    // -----------------------------------------------------------------

    /// <summary>
    /// Stamp one leaf outline into the alb/h/gloss layers (tiled at S).
    /// The leaf's shading (veins, wrinkles, frayed edges, blotches) is baked
    /// into the albedo, height and gloss by Shade().
    /// </summary>
    public static void Stamp(int S, Color[] alb, float[] h, float[] gloss,
        float cx, float cy, float len, float ang, int type,
        float squash, Color col, float leafGloss, float thick, float rnd)
    {
        float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
        float ratio = Ratio(type);
        float halfLen = len * 0.5f;
        float halfWidth = ratio * 0.5f * len;

        // Bounding box for the tiled pixel loop
        float bound = Mathf.Abs(cos) * halfLen + Mathf.Abs(sin) * halfWidth + 2f;
        float boundY = (Mathf.Abs(sin) * halfLen + Mathf.Abs(cos) * halfWidth)
                       * Mathf.Max(0.05f, squash) + 2f;

        int x0 = Mathf.FloorToInt(cx - bound);
        int x1 = Mathf.CeilToInt(cx + bound);
        int y0 = Mathf.FloorToInt(cy - boundY);
        int y1 = Mathf.CeilToInt(cy + boundY);

        // Base height: the leaf rests on whatever is already piled at its centre.
        int cidx = Wrap(Mathf.RoundToInt(cy), S) * S + Wrap(Mathf.RoundToInt(cx), S);
        float bh = h[cidx] + thick;

        float rot = rnd * 1000f;
        float sq = Mathf.Max(0.05f, squash);

        for (int yy = y0; yy <= y1; yy++)
        for (int xx = x0; xx <= x1; xx++)
        {
            // Leaf-local coords: s along the long axis, a across
            float ox = (xx + 0.5f - cx);
            // Dividing by sq stretches the sampled y back out, so the leaf is drawn compressed by
            // squash along y on screen.
            float oy = (yy + 0.5f - cy) / sq;
            float s = ox * cos + oy * sin;
            float a = -ox * sin + oy * cos;

            float u = s / len + 0.5f; // 0..1 along leaf
            if (u <= 0f || u >= 1f) continue;

            float w = HalfWidthFast(type, u) * ratio * 0.5f * len; // half-width px
            // Slivers under 0.05 px are skipped, so they never create hairline height spikes.
            if (w <= 0.05f) continue;

            // A roughly one-pixel antialiasing ramp measured in screen pixels: (w-|a|)*sq turns
            // distance in leaf space back into squashed y distance, and +0.5 centres the ramp on
            // the outline.
            float edge = Mathf.Clamp01((w - Mathf.Abs(a)) * sq + 0.5f);
            if (edge <= 0f) continue;

            float ac = Mathf.Clamp(a / w, -1f, 1f);
            Shade(type, u, ac, Mathf.Abs(a), w, len,
                  col, leafGloss, rot, out Color lc, out float h0, out float g0);

            // Wrapping the indices makes leaves that cross the border reappear on the opposite
            // side, which keeps the texture tileable.
            int idx = Wrap(yy, S) * S + Wrap(xx, S);
            // Height only rises: at least 0.3*thick above what is already there, so overlapping
            // leaves keep stacking even when the centre base height is lower.
            float hh = Mathf.Max(h[idx] + thick * 0.3f, bh + h0);
            if (edge >= 1f)
            {
                alb[idx] = lc; h[idx] = hh; gloss[idx] = g0;
            }
            else
            {
                alb[idx] = Color.Lerp(alb[idx], lc, edge);
                h[idx] = Mathf.Lerp(h[idx], hh, edge);
                gloss[idx] = Mathf.Lerp(gloss[idx], g0, edge);
            }
        }
    }

    // -----------------------------------------------------------------
    // Shared per-texel shading with deterministic micro-variation
    // -----------------------------------------------------------------

    static void Shade(int type, float u, float a, float acrossPx, float halfPx, float len,
        Color col, float leafGloss, float spotSeed,
        out Color c, out float hh, out float gg)
    {
        float v = Mathf.Abs(a);

        // Micro-variation layers (deterministic per texel):
        //
        //  rib   : central vein, brightest on the midrib and fading out
        //          within a few px of it.
        //  ridge : across-leaf wrinkling, sharpness scales with leaf length,
        //          faded towards the margin.
        //  fraying: outer part of the span darkens = frayed edge.
        //  spot  : low-frequency blotch, sparse.
        float ribPx = Mathf.Max(0.6f, len * 0.012f);
        // ribPx is at least 0.6 px, so small leaves still show a one-texel midrib.
        float rib = 1f - Mathf.Clamp01(acrossPx / ribPx);

        float ridgesPerLeaf;
        switch (type)
        {
            case TypeWillow: ridgesPerLeaf = 14f; break;
            case TypeMaple:  ridgesPerLeaf = 5f;  break;
            default:         ridgesPerLeaf = 9f;  break;
        }
        // Subtracting v tilts the ridges toward the tip as they move out to the margin, giving
        // angled side-vein stripes.
        float cyc = u * ridgesPerLeaf - v * (type == TypeMaple ? 0.9f : 0.55f);
        float frac = cyc - Mathf.Floor(cyc);
        float ridge = Mathf.Clamp01(1f - Mathf.Abs(frac - 0.5f) * 2f *
                                    (len * 0.035f + 1.5f));
        ridge *= Mathf.Clamp01((1f - v) * 3f);

        float fray = Mathf.Clamp01((v - 0.72f) / 0.28f);
        fray = fray * fray;

        float spot = ValueNoise(u * 5f + spotSeed, a * 3f + spotSeed * 0.37f);
        spot = Mathf.Clamp01((spot - 0.62f) * 4f);

        // Colour bake: brighten along the rib, darken on ridges, and blend
        // towards a dry colour at frayed edges and spots.
        Color dryCol = new Color(col.r * 0.55f, col.g * 0.42f, col.b * 0.32f);
        c = col;
        c = Color.Lerp(c, new Color(Mathf.Min(1f, col.r * 1.12f + 0.05f),
                                    Mathf.Min(1f, col.g * 1.12f + 0.04f),
                                    Mathf.Min(1f, col.b * 1.10f + 0.02f)), rib * 0.7f);
        c = Color.Lerp(c, new Color(col.r * 0.86f, col.g * 0.84f, col.b * 0.82f), ridge * 0.5f);
        c = Color.Lerp(c, dryCol, fray * 0.6f + spot * 0.45f);

        // A slight difference between the two halves (-4% and +3%) reads as light falling across
        // the midrib.
        float lparam = a > 0f ? 0.96f : 1.03f;
        c = new Color(Mathf.Clamp01(c.r * lparam), Mathf.Clamp01(c.g * lparam),
                      Mathf.Clamp01(c.b * lparam), 1f);

        // Height: raised towards the edges, raised rib, ridges slightly sunken.
        hh = v * v * 0.025f + rib * 0.012f - ridge * 0.006f;
        gg = leafGloss * (1f - 0.55f * fray) * (1f - 0.4f * spot) + rib * 0.05f;
    }

    // -----------------------------------------------------------------
    // Shadow
    // -----------------------------------------------------------------

    /// <summary>
    /// Soft contact shadow: texels lying below the blurred surrounding
    /// height are darkened, down to half brightness at most.
    /// </summary>
    static void AddContactShadow(int S, Color[] alb, float[] h, int radius, float strength)
    {
        int n = S * S;
        float[] blur = new float[n], blur2 = new float[n];
        BoxBlurWrap(S, h, blur, radius, true);
        // A horizontal then a vertical pass form a separable 2D box blur; blur2 is the local mean
        // pile height.
        BoxBlurWrap(S, blur, blur2, radius, false);

        for (int i = 0; i < n; i++)
        {
            float over = Mathf.Max(0f, blur2[i] - h[i]);
            // over*strength reaches 1 at 0.2 height below the mean with strength 5, at which point
            // the texel is halved.
            float shade = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(over * strength));
            Color c = alb[i];
            alb[i] = new Color(c.r * shade, c.g * shade, c.b * shade, 1f);
        }
    }

    static void BoxBlurWrap(int S, float[] src, float[] dst, int r, bool horizontal)
    {
        // Running sum over a 2r+1 window with wraparound; r must be at most S/2 or the window
        // covers the same texels twice.
        float inv = 1f / (2 * r + 1);
        for (int line = 0; line < S; line++)
        {
            float sum = 0f;
            for (int d = -r; d <= r; d++)
                sum += src[Index(S, line, Wrap(d, S), horizontal)];
            for (int p = 0; p < S; p++)
            {
                dst[Index(S, line, p, horizontal)] = sum * inv;
                // Add the entering sample and drop the leaving one, so each output costs O(1)
                // whatever the radius.
                sum += src[Index(S, line, Wrap(p + r + 1, S), horizontal)];
                sum -= src[Index(S, line, Wrap(p - r, S), horizontal)];
            }
        }
    }

    static int Index(int S, int line, int p, bool horizontal)
        => horizontal ? line * S + p : p * S + line;

    // -----------------------------------------------------------------
    // Normal map baking
    // -----------------------------------------------------------------

    /// <summary>Central-difference gradient of the tiled height layer.</summary>
    public static Color32[] NormalsFromHeight(int S, float[] h, float strength)
    {
        Color32[] n = new Color32[S * S];
        for (int y = 0; y < S; y++)
        for (int x = 0; x < S; x++)
        {
            // Wrapped neighbours keep the normals continuous across the tile edge; the difference
            // spans 2 px and is not halved, so strength absorbs that factor.
            float dhdx = (h[y * S + ((x + 1) % S)] - h[y * S + ((x + S - 1) % S)]);
            float dhdy = (h[((y + 1) % S) * S + x] - h[((y + S - 1) % S) * S + x]);
            Vector3 nrm = new Vector3(-dhdx * strength, -dhdy * strength, 1f).normalized;
            n[y * S + x] = new Color32(
                (byte)Mathf.RoundToInt((nrm.x * 0.5f + 0.5f) * 255f),
                (byte)Mathf.RoundToInt((nrm.y * 0.5f + 0.5f) * 255f),
                (byte)Mathf.RoundToInt((nrm.z * 0.5f + 0.5f) * 255f),
                255);
        }
        return n;
    }

    /// <summary>
    /// Normal map baked per atlas cell: gradients clamp at cell borders
    /// so neither leaf shape nor fray noise bleeds into a neighbour.
    /// </summary>
    public static Color32[] AtlasNormals(int S, float[] h, float strength)
    {
        int cell = S / AtlasCells;
        Color32[] n = new Color32[S * S];
        for (int y = 0; y < S; y++)
        for (int x = 0; x < S; x++)
        {
            int cx = (x / cell) * cell, cy = (y / cell) * cell;
            // At a cell border the one-sided difference spans 1 px instead of 2, so edge normals
            // come out about half as steep.
            int xm = Mathf.Max(cx, x - 1), xp = Mathf.Min(cx + cell - 1, x + 1);
            int ym = Mathf.Max(cy, y - 1), yp = Mathf.Min(cy + cell - 1, y + 1);
            float dhdx = h[y * S + xp] - h[y * S + xm];
            float dhdy = h[yp * S + x] - h[ym * S + x];
            Vector3 nrm = new Vector3(-dhdx * strength, -dhdy * strength, 1f).normalized;
            n[y * S + x] = new Color32(
                (byte)Mathf.RoundToInt((nrm.x * 0.5f + 0.5f) * 255f),
                (byte)Mathf.RoundToInt((nrm.y * 0.5f + 0.5f) * 255f),
                (byte)Mathf.RoundToInt((nrm.z * 0.5f + 0.5f) * 255f),
                255);
        }
        return n;
    }

    // -----------------------------------------------------------------

    public static int Wrap(int v, int S)
    {
        // C# % keeps the sign of the dividend, so -1 % 8 is -1; adding S maps it to 7.
        int m = v % S;
        return m < 0 ? m + S : m;
    }

    /// <summary>
    /// Small fast deterministic PRNG (LCG + xorshift output finaliser) in [0,1).
    /// </summary>
    public static float Next(ref uint st)
    {
        // The LCG step alone has weak low bits; the xorshift-multiply finaliser mixes the high
        // bits down before the top 24 bits are taken.
        st = st * 1664525u + 1013904223u;
        uint x = st;
        x = (x ^ (x >> 15)) * 2246822519u;
        x = (x ^ (x >> 13));
        // 24 bits over 2^24 gives an exact float in [0,1); Hash01 divides by 2^24-1 and so can
        // return exactly 1.
        return (x & 0x00FFFFFF) / 16777216f;
    }

    public static float Hash01(int x, int y, int seed)
    {
        // Overflow wraparound is relied on for mixing; unchecked keeps it from throwing in a
        // checked build.
        unchecked
        {
            int h = x * 374761393 + y * 668265263 + seed * 1274126177;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            h = h ^ (int)((uint)h >> 16);
            return (h & 0x00FFFFFF) / 16777215f;
        }
    }

    static float ValueNoise(float x, float y)
    {
        int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
        float fx = x - xi, fy = y - yi;
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        float n00 = Hash01(xi, yi, 71), n10 = Hash01(xi + 1, yi, 71);
        float n01 = Hash01(xi, yi + 1, 71), n11 = Hash01(xi + 1, yi + 1, 71);
        float nx0 = n00 + (n10 - n00) * fx, nx1 = n01 + (n11 - n01) * fx;
        return nx0 + (nx1 - nx0) * fy;
    }

    /// <summary>
    /// Tileable value noise with the given period.
    /// </summary>
    public static float TileNoise(float fx, float fy, int period, int seed)
    {
        float x = fx * period, y = fy * period;
        int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
        float u = x - xi, v = y - yi;
        u = u * u * (3f - 2f * u);
        v = v * v * (3f - 2f * v);
        // Wrapping the lattice at period makes the noise tile when fx and fy cover [0,1); period
        // should divide S so the pixel grid lines up with it.
        int x0 = Wrap(xi, period), x1 = (x0 + 1) % period;
        int y0 = Wrap(yi, period), y1 = (y0 + 1) % period;
        float n00 = Hash01(x0, y0, seed), n10 = Hash01(x1, y0, seed);
        float n01 = Hash01(x0, y1, seed), n11 = Hash01(x1, y1, seed);
        float nx0 = Mathf.Lerp(n00, n10, u), nx1 = Mathf.Lerp(n01, n11, u);
        return Mathf.Lerp(nx0, nx1, v);
    }
}
