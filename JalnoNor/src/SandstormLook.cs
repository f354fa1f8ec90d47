using UnityEngine;

/// <summary>
/// Sandstorm surface style. The relief is sand drifted by a wind, so the ripples run one way
/// along the wind, and the breakup is gentle wind-blown thinning. It generates a
/// world-seamless tiling texture set and returns a material to attach.
/// </summary>
public class SandstormLook : MonoBehaviour
{
    // dune pattern:
    // 0 = straight SAND RIPPLES (long, parallel).
    // 1 = BUMPY, BROKEN-UP, NON-RIPPLED DUNE: short cells + warp, skip ripples.
    // 2 = MIXED SCATTERED DUNES: several ripple fields stitched by independent per-pixel
    //     blend masks, so no visible seam.
    // 3 = PITTED DUNES: roundish depressions in the dune field.
    // 4 = PLAIN bare sand with no dune texture.
    // 5 = REGOLITH: relief and tone taken from the SandstormRegolith component.
    public int pattern = 0;
    public bool useCustomColor;

    public const int PatternRipples = 0;
    public const int PatternBroken = 1;
    public const int PatternMixed = 2;
    public const int PatternPitted = 3;
    public const int PatternPlain = 4;
    public const int PatternRegolith = 5;
    public const int PatternCount = 6;

    // the regolith generator used by pattern 5
    public SandstormRegolith regolith;

    // 512 - sandstorm ripple texture (world-seamless tiling)
    public const int MapSize = 512;

    public const string KeeperName = "SnowLit";

    // generated material and maps for the top surface
    public Material material;
    public Texture2D albedoMap;
    public Texture2D normalMap;
    public Texture2D metalGlossMap;

    // generated material and maps for the sides
    public Material sideMaterial;
    public Texture2D sideAlbedoMap;
    public Texture2D sideNormalMap;
    public Texture2D sideMetalGlossMap;

    // how many times the maps have been generated
    public int regenerations;

    // world albedo tint: 0 = light sand, 1 = rusty tan.
    public float tint = 0.30f;
    // 0 = sharp (glossy), 1 = dune (matte)
    public float rough = 0.85f;
    // strength of the dune relief
    public float ripple = 0.5f;
    // UV warp strength: 0 = regular patterned dunes, 1 = heavily broken up.
    public float breakup = 0.5f;
    // explicit sand colour, used when 'useCustomColor' is on. Greyscale by default.
    public Color customColor = new Color(0.58f, 0.58f, 0.58f, 1f);

    // how much the generated regolith raises the relief in pattern 5.
    public float regolithRelief = 1.6f;

    // ------------------------------------------------------------------ option keys

    const string KeyTint = "smp.sandstorm.tint";
    const string KeyRough = "smp.sandstorm.rough";
    const string KeyColorMode = "smp.sandstorm.colormode";
    const string KeyColorR = "smp.sandstorm.colorr";
    const string KeyColorG = "smp.sandstorm.colorg";
    const string KeyColorB = "smp.sandstorm.colorb";
    const string KeyRipple = "smp.sandstorm.ripple";
    const string KeyPattern = "smp.sandstorm.pattern";
    const string KeyBreakup = "smp.sandstorm.breakup";

    void Awake()
    {
        LoadOptions();
    }

    // Restore the last saved option values.
    public void LoadOptions()
    {
        tint = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyTint, tint));
        rough = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyRough, rough));
        // Any stored value other than 1 reads as off.
        useCustomColor = PlayerPrefs.GetInt(KeyColorMode, useCustomColor ? 1 : 0) == 1;
        customColor = new Color(
            Mathf.Clamp01(PlayerPrefs.GetFloat(KeyColorR, customColor.r)),
            Mathf.Clamp01(PlayerPrefs.GetFloat(KeyColorG, customColor.g)),
            Mathf.Clamp01(PlayerPrefs.GetFloat(KeyColorB, customColor.b)), 1f);
        ripple = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyRipple, ripple));
        // Clamps a stored pattern outside 0..PatternCount-1 into range before any shape lookup
        // uses it.
        pattern = Mathf.Clamp(PlayerPrefs.GetInt(KeyPattern, pattern), 0, PatternCount - 1);
        breakup = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyBreakup, breakup));
    }

    // Persist the option values for next session.
    public void SaveOptions()
    {
        PlayerPrefs.SetFloat(KeyTint, tint);
        PlayerPrefs.SetFloat(KeyRough, rough);
        PlayerPrefs.SetInt(KeyColorMode, useCustomColor ? 1 : 0);
        PlayerPrefs.SetFloat(KeyColorR, customColor.r);
        PlayerPrefs.SetFloat(KeyColorG, customColor.g);
        PlayerPrefs.SetFloat(KeyColorB, customColor.b);
        PlayerPrefs.SetFloat(KeyRipple, ripple);
        PlayerPrefs.SetInt(KeyPattern, pattern);
        PlayerPrefs.SetFloat(KeyBreakup, breakup);
    }

    // The sand colour the map is filled with. When 'useCustomColor' is off it falls back to
    // the 'tint'-driven pale-sand -> rust-tan lerp; when on it is just 'customColor'.
    public Color BaseColor()
    {
        if (useCustomColor)
        {
            return new Color(customColor.r, customColor.g, customColor.b, 1f);
        }

        Color pale = new Color(0.86f, 0.78f, 0.60f, 1f);
        Color rust = new Color(0.72f, 0.42f, 0.22f, 1f);
        // For example, tint 0.3 gives red 0.86 - 0.14 × 0.3 = 0.818.
        return Color.Lerp(pale, rust, Mathf.Clamp01(tint));
    }

    public Material GetMaterial()
    {
        if (material == null)
        {
            Regenerate();
        }
        return material;
    }

    // ------------------------------------------------------------------ generation

    public void Regenerate()
    {
        EnsureTextures();

        Color baseC = BaseColor();

        float smooth = 1f - Mathf.Clamp01(rough);
        float ripK = Mathf.Clamp01(ripple);
        float gelogenicDensity = 0.012f; // share of texels that become glossy mineral specks
        // Clamped again here because the field can be set directly without LoadOptions.
        int pat = Mathf.Clamp(pattern, 0, PatternCount - 1);
        bool mode5 = pat == PatternRegolith;

        float[] mapRel = null;
        float[] mapTone = null;
        if (mode5)
        {
            SandstormRegolith counter = Regolith();
            // Must run before relief and tone are read, so the arrays exist at this map size.
            counter.Ensure(MapSize);
            mapRel = counter.relief;
            mapTone = counter.tone;

            // fewer mineral specks on top of the regolith
            gelogenicDensity = 0.006f;
        }

        int s = MapSize;
        Color32[] albPx = new Color32[s * s];
        Color32[] nrmPx = new Color32[s * s];
        Color32[] mgPx = new Color32[s * s];

        float[] height = new float[s * s];
        float[] toneMap = new float[s * s];

        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                float fx = x / (float)s;
                float fy = y / (float)s;

                float macroV = TileNoise(fx, fy, 128, 37) * 0.5f + TileNoise(fx, fy, 256, 51) * 0.5f;
                float microV = TileNoise(fx, fy, 10, 23) * 0.7f + TileNoise(fx, fy, 23, 29) * 0.3f;

                int idx = y * s + x;
                // Pattern 5 reads the regolith arrays by the same idx, so they must hold MapSize²
                // entries. Ensure(MapSize) is called above for that.
                float ripV = (mode5 ? mapRel[idx] * regolithRelief : PatternShape(pat, fx, fy)) * ripK;

                // Height weights the dune shape twice as much as tone does, so relief shows more
                // in normals than in colour.
                height[idx] = ripV * 1.2f + microV * 0.15f + macroV * 0.25f;
                toneMap[idx] = ripV * 0.6f + microV * 0.15f + macroV * 0.25f;
            }
        }

        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                int idx = y * s + x;

                // Neighbour indices wrap around the map, so texel x = 0 reads x = 511 and the
                // normals stay seamless across the tile edge.
                float hR = height[y * s + ((x + 1) % s)];
                float hL = height[y * s + ((x - 1 + s) % s)];
                float hU = height[((y + 1) % s) * s + x];
                float hD = height[((y - 1 + s) % s) * s + x];
                float k = 5.0f; // normal strength
                // This is a central difference scaled by k. A flat patch gives (0,0,1), which
                // encodes as (128,128,255).
                Vector3 cameraNormal = new Vector3(-(hR - hL) * k, -(hU - hD) * k, 1f).normalized;
                // Maps each component from -1..1 to 0..255. z is always positive, so blue stays
                // above 128.
                nrmPx[idx] = new Color32((byte)Mathf.RoundToInt((cameraNormal.x * 0.5f + 0.5f) * 255f),
                                         (byte)Mathf.RoundToInt((cameraNormal.y * 0.5f + 0.5f) * 255f),
                                         (byte)Mathf.RoundToInt((cameraNormal.z * 0.5f + 0.5f) * 255f), 255);

                float fx = x / (float)s;
                float fy = y / (float)s;
                float pg = (Hash01(x, y, 61) - 0.5f) * 0.09f;
                float pm = (TileNoise(fx, fy, 10, 23) - 0.5f) * 0.10f;
                float pr = (toneMap[idx] - 0.4f) * 0.06f;
                if (mode5)
                {
                    // Regolith tone replaces the tone term and is clamped to ±0.12 so the colour
                    // stays near the base.
                    pr = Mathf.Clamp(mapTone[idx], -0.12f, 0.12f);
                }
                // Outside pattern 5, the speck part adds ±0.045, the micro-noise part ±0.05 and
                // the tone part a few hundredths. Blue takes 80% of the shift, so darkening also
                // warms the colour slightly.
                float tv = pg + pm + pr;

                Color32 ac32 = new Color((Mathf.Clamp01(baseC.r + tv)),
                                         (Mathf.Clamp01(baseC.g + tv * 0.95f)),
                                         (Mathf.Clamp01(baseC.b + tv * 0.8f)), 1f);
                albPx[idx] = ac32;

                // A texel becomes a glossy mineral speck when its hash falls below
                // gelogenicDensity, so 0.012 makes about 1.2% of texels specks. This local 'rough'
                // is only the 0/1 speck flag and hides the field of the same name.
                float rough = (Hash01(x, y, 77) < gelogenicDensity) ? 1f : 0f;
                // Specks take a fixed smoothness of 0.80 whatever the rough setting; all other
                // texels use 1 - rough.
                float shin = Mathf.Lerp(smooth, 0.80f, rough);
                // RGB stays 0, so metallic is 0. Smoothness goes in alpha, which is what Push and
                // RoughnessFrom read.
                mgPx[idx] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(Mathf.Clamp01(shin) * 255f));
            }
        }

        albedoMap.SetPixels32(albPx);
        // Textures stay readable because RoughnessFrom later calls GetPixels32 on them.
        albedoMap.Apply(updateMipmaps: true, makeNoLongerReadable: false);

        normalMap.SetPixels32(nrmPx);
        normalMap.Apply(updateMipmaps: true, makeNoLongerReadable: false);

        metalGlossMap.SetPixels32(mgPx);
        metalGlossMap.Apply(updateMipmaps: true, makeNoLongerReadable: false);

        EnsureMaterial();
        Push(material, albedoMap, normalMap, metalGlossMap);

        // The sides reuse the same base colour and smoothness, so they match this pass's settings.
        RegenerateSides(baseC, smooth);

        regenerations++;
    }


    // ------------------ dune patterns ------------------------------------------------
    // Each returns 0..1 (high = raised dune ridge). They all live in [0,1]² so they
    // tile seamlessly, and they share the same dune cross-section (Ridge).
    public float PatternShape(int pat, float fx, float fy)
    {
        if (pat == PatternBroken) return ShapeBroken(fx, fy);
        if (pat == PatternMixed) return ShapeMixed(fx, fy);
        if (pat == PatternPitted) return ShapePitted(fx, fy);
        if (pat == PatternPlain) return ShapePlain(fx, fy);
        return ShapeRipples(fx, fy);
    }

    // ---- STRAIGHT SAND RIPPLES (pattern 0): long, parallel, tiling ---------------
    // The ripple count has to be an integer so the crests line up across the tile edge.
    float ShapeRipples(float fx, float fy)
    {
        const float countFx = 14f;     // ripples across the tile

        float warp = (TileNoise(fx, fy, 4, 11) - 0.5f) * 0.18f
                   + (TileNoise(fx, fy, 9, 13) - 0.5f) * 0.06f;
        // countFx must stay a whole number and the warp noise is periodic, so crests meet at the
        // tile edge.
        float ar = Ridge((fy + warp) * countFx, 0.65f);
        float wv = 0.55f + 0.45f * TileNoise(fx, fy, 6, 17);
        return ar * wv;
    }

    // ---- BUMPY / BROKEN-UP / NON-RIPPLED (pattern 1): short cells + warp, no ripples ----
    // Cells across the tile for the per-cell phase offset; must stay an integer to tile.
    const int brokenCells = 9;

    float ShapeBroken(float fx, float fy)
    {
        // low-frequency warp of the crest lines
        float warp = (TileNoise(fx, fy, 3, 41) - 0.5f) * 0.25f
                   + (TileNoise(fx, fy, 8, 43) - 0.5f) * 0.08f;

        // per-cell phase offset that breaks the crests into short pieces
        float poX = (TileNoise2(fx, fy, brokenCells, 16, 45) - 0.5f) * 1.2f;

        // crest position gives an asymmetric dune: soft windward slope + sharp lee crest.
        float ph = Ridge((fy + warp) * 16f + poX, 0.60f);

        // patchy mask
        float msk = TileNoise2(fx, fy, 11, 16, 47);
        float dens = MaskGenMath.SmoothStep(0.30f, 0.55f, msk);

        // low areas flatter (the "bare ground"); raised dune fields keep their relief.
        return ph * (0.25f + 0.75f * dens);
    }


    // ---- MIXED SCATTERED DUNES (pattern 2) ------------------------------------------
    // Three ripple fields of different directions and scales, blended by independent
    // per-pixel weights so there is no visible seam between them. The field counts are
    // integers so the crest lattice lines up across the tile.
    float ShapeMixed(float fx, float fy)
    {
        // small per-field warp each, so no straight seam
        float w1 = (TileNoise(fx, fy, 15, 21) - 0.5f) * 0.10f;
        float w2 = (TileNoise(fx, fy, 15, 22) - 0.5f) * 0.10f;
        float w3 = (TileNoise(fx, fy, 15, 24) - 0.5f) * 0.10f;

        // three independent fields with DIFFERENT directions + scales
        float f1 = Ridge(fy * 14f + w1 * 14f, 0.65f); // horizontal dunes
        // The fx and fy multipliers are integers, so each field's phase changes by whole periods
        // across the tile and the field tiles.
        float f2 = Ridge(fx * 7f + fy * 12f + w2 * 14f, 0.65f); // diagonal dunes
        float f3 = Ridge(-fx * 7f + fy * 12f + w3 * 14f, 0.65f); // diagonal dunes, other way

        // three noise fields drive the blend weights; Sharp smooths them so boundaries
        // fade rather than switch abruptly.
        float m1 = TileNoise(fx, fy, 3, 31);
        float m2 = TileNoise(fx, fy, 3, 33);
        float m3 = TileNoise(fx, fy, 3, 35);

        float b1 = Sharp(m1);
        float b2 = Sharp(m2);
        float b3 = Sharp(m3);

        float acc = f1 * b1 + f2 * b2 + f3 * b3;
        // The epsilon keeps the division finite where all three mask noises are below 0.35 and
        // every Sharp weight is 0. There the result comes out near 0.
        float wsum = b1 + b2 + b3 + 0.0001f;
        return acc / wsum; // weighted average of the fields
    }

    // PITTED DUNES (pattern 3): discrete ROUND depressions in the dune field. Grid-based
    // splat: a cell may host a pit (hashed occupancy), and positions wrap around the cell
    // grid so the pattern tiles seamlessly. Each pit is a hole with a soft falloff and a
    // small raised lip, blended over a faint ripple field.
    float ShapePitted(float fx, float fy)
    {
        // grid: jittered pits spread over the tile's unit square
        int pitGrid = 22;		// cells per tile edge
        float px = fx * pitGrid;
        float py = fy * pitGrid;
        int igx = Mathf.FloorToInt(px);
        int igy = Mathf.FloorToInt(py);

        float dep = 0f;	// pit depth: 0 (no pit) .. 1 (pit floor)
        float lip = 0f;	// raised lip: 0 .. 1
        for (int dj = -1; dj <= 1; dj++)
            for (int di = -1; di <= 1; di++)
            {
                int nix = igx + di;
                int niy = igy + dj;
                // Only the hash lookups use the wrapped index. The centre uses the unwrapped
                // nix/niy, so distances stay continuous across the tile edge and pits on the
                // border tile.
                int nwx = ((nix % pitGrid) + pitGrid) % pitGrid;
                int nwy = ((niy % pitGrid) + pitGrid) % pitGrid;
                // is this cell a PIT seed? about 75% are; jittered position within the cell (kept off
                // the cell edges so a pit's footprint stays roughly inside one cell's reach)
                if (Hash01(nwx, nwy, 91) > 0.75f) continue;
                float cx = nix + 0.15f + 0.70f * Hash01(nwx, nwy, 93);
                float cy = niy + 0.15f + 0.70f * Hash01(nwx, nwy, 95);
                float pr = 0.25f + 0.40f * Hash01(nwx, nwy, 97);	// pit radius: 0.25..0.65 cells

                float ddx = px - cx;
                float ddy = py - cy;
                float dist = Mathf.Sqrt(ddx * ddx + ddy * ddy) / pr;	// 0 at pit centre, 1 at pit rim

                // depression: deepest at the centre, rising to the rim
                if (dist < 1f)
                {
                    float inner = 1f - dist * dist;	// 1 at centre, 0 at rim
                    dep = Mathf.Max(dep, inner);
                }
                // the lip rides just outside the rim
                float lipd = 1f - Mathf.Abs(dist - 1.05f) / 0.25f;
                if (lipd > lip) lip = lipd;
            }

        float ph = ShapeRipples(fx, fy) * 0.25F;
        // Open sand sits at 0.55. A pit centre drops the base to 0 before the faint ripples (at
        // most 0.25) and lip (at most 0.12) are added.
        return Mathf.Clamp01(0.55f - dep * 0.55f + lip * 0.12f + ph);
    }

    // PLAIN sand (pattern 4): no pockmarks, just a faint dune texture.
    float ShapePlain(float fx, float fy)
    {
        return TileNoise(fx, fy, 7, 61) * 0.60f + TileNoise(fx, fy, 17, 63) * 0.40f;
    }

    // the smooth dune ripple/crest profile
    static float Ridge(float phase, float rise)
    {
        // Ridge rises over the first 'rise' part of the period and falls over the rest, then
        // smoothsteps. With rise 0.65, phase 0.325 gives t = 0.5 and a value of 0.5.
        phase -= Mathf.Floor(phase); // to [0,1)
        float t;
        if (phase < rise) t = phase / rise; else t = 1f - (phase - rise) / (1f - rise);
        return t * t * (3f - 2f * t);
    }

    // smooth rise from 0 - sharp peak of the curve (for random, scattered blobs)
    static float Sharp(float v)
    {
        // For example, v = 0.35 or less gives 0 and v = 0.70 or more gives 1. Squaring then keeps
        // small weights small.
        float s = MaskGenMath.SmoothStep(0.35f, 0.70f, v); // 0..1 but bunched in the middle-high
        return s * s; // pull it into a tighter, more blob-like peak
    }

    // Warps a UV by low-frequency noise scaled by 'breakup', so the tiling reads less regular.
    public Vector2 WarpUV(Vector2 uv)
    {
        float amount = Mathf.Clamp01(breakup);
        // Zero breakup returns the UV unchanged and skips all noise calls.
        if (amount <= 0f)
        {
            return uv;
        }

        float lowFreq = 0.65f;
        float highFreq = 1.7f;
        float du = (Mathf.PerlinNoise(uv.x * lowFreq + 13.1f, uv.y * lowFreq + 7.7f) - 0.5f)
                 + (Mathf.PerlinNoise(uv.x * highFreq + 3.3f, uv.y * highFreq + 19.9f) - 0.5f) * 0.35f;
        float dv = (Mathf.PerlinNoise(uv.x * lowFreq + 41.5f, uv.y * lowFreq + 29.3f) - 0.5f)
                 + (Mathf.PerlinNoise(uv.x * highFreq + 57.1f, uv.y * highFreq + 33.7f) - 0.5f) * 0.35f;
        // Perlin here isn't periodic, so warped UVs don't follow the tile period. Each offset is
        // at most about ±0.34 at full breakup.
        float scale = amount * 0.5f;
        return new Vector2(uv.x + du * scale, uv.y + dv * scale);
    }

    // The regolith generator on this object, added if missing.
    public SandstormRegolith Regolith()
    {
        if (regolith == null)
        {
            regolith = GetComponent<SandstormRegolith>();
        }
        if (regolith == null)
        {
            regolith = gameObject.AddComponent<SandstormRegolith>();
        }
        return regolith;
    }

    public Material GetSideMaterial()
    {
        if (sideMaterial == null)
        {
            Regenerate();
        }
        return sideMaterial;
    }

    // ------------------------------------------------------------------ sides
    //
    // The sides get their own maps: horizontal bands running around the body, with u
    // following longitude and v running up the height, so they read as side strata rather
    // than as a second copy of the dune maps. Everything is periodic in both axes so the
    // side texture tiles seamlessly.
    //
    void RegenerateSides(Color baseC, float baseSmooth)
    {
        int s = MapSize;
        // the regolith pattern keeps the sides flat (no bands).
        float sideAmp = (pattern == PatternRegolith) ? 0f : 1f;

        if (sideAlbedoMap == null)
            sideAlbedoMap = MakeTex("SandstormSide_baseColor", linear: false);
        if (sideNormalMap == null)
            sideNormalMap = MakeTex("SandstormSide_normal", linear: true);
        if (sideMetalGlossMap == null)
            sideMetalGlossMap = MakeTex("SandstormSide_metalGloss", linear: true);

        // the side is the same tint family as the top, just a touch darker.
        Color sideC = new Color(baseC.r * 0.88f, baseC.g * 0.86f, baseC.b * 0.84f, 1f);

        Color32[] albPx = new Color32[s * s];
        Color32[] nrmPx = new Color32[s * s];
        Color32[] mgPx = new Color32[s * s];
        float[] heights = new float[s * s];

        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                // u runs around the body and v runs up the height. u tiles once around.
                float fx = x / (float)s;
                float fy = y / (float)s;

                // the height, slanted by +-0.02 with a low-frequency noise so the bands waver.
                float lean = fy + (TileNoise(fx, fy, 3, 101) - 0.5f) * 0.04f;

                // the bands: nine sine periods up the height.
                float band = 0.5f
                           + Mathf.Sin(lean * Mathf.PI * 2f * 9f) * 0.5f * sideAmp;

                // the pale-grains speck
                float dust = TileNoise(fx, fy, 96, 107) * 0.60f + TileNoise(fx, fy, 192, 109) * 0.40f;

                int idx = y * s + x;
                heights[idx] = band * 0.05f + dust * 0.14f;
                // a mild speck in the colour too
                float tv = (band - 0.5f) * 0.05f + (dust - 0.5f) * 0.05f + (Hash01(x, y, 63) - 0.5f) * 0.05f;
                albPx[idx] = new Color(Mathf.Clamp01(sideC.r + tv),
                                       Mathf.Clamp01(sideC.g + tv * 0.95f),
                                       Mathf.Clamp01(sideC.b + tv * 0.80f), 1f);
            }
        }

        // normals from the side height (the same convention as the top maps).
        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                int idx = y * s + x;
                float hR = heights[y * s + ((x + 1) % s)];
                float hL = heights[y * s + ((x - 1 + s) % s)];
                float hU = heights[((y + 1) % s) * s + x];
                float hD = heights[((y - 1 + s) % s) * s + x];
                float k = 4.0f; // normal strength for the sides
                Vector3 cameraNormal = new Vector3(-(hR - hL) * k, -(hU - hD) * k, 1f).normalized;
                nrmPx[idx] = new Color32((byte)Mathf.RoundToInt((cameraNormal.x * 0.5f + 0.5f) * 255f),
                                         (byte)Mathf.RoundToInt((cameraNormal.y * 0.5f + 0.5f) * 255f),
                                         (byte)Mathf.RoundToInt((cameraNormal.z * 0.5f + 0.5f) * 255f), 255);

                // sand is non-metallic. Slightly less gloss on the sides than on the top.
                float side = Mathf.Clamp01(baseSmooth * 0.90f);
                mgPx[idx] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(side * 255f));
            }
        }

        sideAlbedoMap.SetPixels32(albPx);
        sideAlbedoMap.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        sideNormalMap.SetPixels32(nrmPx);
        sideNormalMap.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        sideMetalGlossMap.SetPixels32(mgPx);
        sideMetalGlossMap.Apply(updateMipmaps: true, makeNoLongerReadable: false);

        if (sideMaterial == null)
        {
            sideMaterial = NewLit();
            sideMaterial.name = "SandstormSide";
        }
        Push(sideMaterial, sideAlbedoMap, sideNormalMap, sideMetalGlossMap);
    }

    // Every channel on BOTH pipelines, from one source set.
    //
    // The smoothness lives in the alpha channel of '_MetallicGlossMap'; its RGB is black, so
    // metallic stays 0, giving a soft highlight instead of a hard mirror glint.
    static void Push(Material m, Texture2D alb, Texture2D nrm, Texture2D mg)
    {
        m.SetColor("_BaseColor", Color.white);
        // The _Color and _MainTex names are set only where the shader has them, so one Push serves
        // both URP Lit and Standard.
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);

        m.SetTexture("_BaseMap", alb);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", alb);

        m.SetTexture("_BumpMap", nrm);
        m.SetFloat("_BumpScale", 1f);
        m.EnableKeyword("_NORMALMAP");

        m.SetTexture("_MetallicGlossMap", mg);
        m.EnableKeyword("_METALLICSPECGLOSSMAP");
        m.SetFloat("_Metallic", 0f);
        // Smoothness 1 and gloss scale 1 let the map alpha alone set the final smoothness.
        m.SetFloat("_Smoothness", 1f);
        if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 1f);
    }

    // The project's Lit keeper, duplicated so the instance's shader and keywords stay its own.
    // It ships in Resources deliberately: a URP project that never names the Lit shader strips
    // its _NORMALMAP variant from builds, after which SetTexture("_BumpMap") is dead and the
    // surface renders flat. The runtime 'Shader.Find' fallback covers the case where the
    // Resources material is absent.
    static Material NewLit()
    {
        Material keeper = Resources.Load<Material>(KeeperName);
        // Each caller gets its own copy, so keywords and textures set by Push never alter the
        // Resources asset.
        if (keeper != null) return new Material(keeper);

        Debug.LogWarning("[SandstormLook] Resources/" + KeeperName + ".mat is missing - built players may strip the sand's normal map variant.");
        Shader litShader = Shader.Find("Universal Render Pipeline/Lit");
        // Falls back to Standard when the URP Lit shader can't be found.
        if (litShader == null)
            litShader = Shader.Find("Standard");
        return new Material(litShader);
    }

    // A roughness map derived from the gloss alpha: white = rough.
    public Texture2D BuildSideRoughnessMap()
    {
        // This only regenerates when no side material exists, so it may return maps from an
        // earlier setting.
        GetSideMaterial();
        return RoughnessFrom(sideMetalGlossMap, "SandstormSide_roughness");
    }

    public Texture2D BuildRoughnessMap()
    {
        EnsureTextures();
        // Fills the maps on first use. Later calls reuse the current maps without regenerating.
        if (regenerations == 0) Regenerate();
        return RoughnessFrom(metalGlossMap, "Sandstorm_roughness");
    }

    static Texture2D RoughnessFrom(Texture2D mgMap, string name)
    {
        Color32[] mg = mgMap.GetPixels32();
        Color32[] rough = new Color32[mg.Length];
        for (int i = 0; i < mg.Length; i++)
        {
            // Roughness is 255 minus gloss alpha, so alpha 204 gives 51.
            byte v = (byte)(255 - mg[i].a);
            rough[i] = new Color32(v, v, v, 255);
        }
        // The output is linear with no mips, and is sized from MapSize, so the source map must
        // also be MapSize square.
        Texture2D t = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, false, true) { name = name };
        t.SetPixels32(rough);
        t.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return t;
    }

    public float AverageRoughness()
    {
        return Mathf.Clamp01(rough);
    }

    // ------------------------------------------------------------------ helpers

    void EnsureTextures()
    {
        if (albedoMap == null)
        {
            albedoMap = MakeTex("Sandstorm_baseColor", linear: false);
        }
        if (normalMap == null)
        {
            normalMap = MakeTex("Sandstorm_normal", linear: true);
        }
        if (metalGlossMap == null)
        {
            metalGlossMap = MakeTex("Sandstorm_metalGloss", linear: true);
        }
    }

    static Texture2D MakeTex(string name, bool linear)
    {
        // Maps have mips and wrap in Repeat mode for tiling. Albedo is sRGB; normal and gloss are
        // linear because they hold data, not colour.
        Texture2D t = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, true, linear);
        t.name = name;
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 4;
        return t;
    }

    void EnsureMaterial()
    {
        if (material != null) return;
        // The project's Lit keeper, duplicated (see NewLit).
        material = NewLit();
        material.name = "Sandstorm";
    }

    // seamless value-noise
    static float TileNoise(float fx, float fy, int period, int seed)
    {
        float gx = fx * period;
        float gy = fy * period;
        int x0 = Mathf.FloorToInt(gx);
        int y0 = Mathf.FloorToInt(gy);
        float tx = gx - x0;
        float ty = gy - y0;
        // The smoothstep fade gives the interpolation a zero slope at lattice points, so no
        // creases show along cell borders.
        tx = tx * tx * (3f - 2f * tx);
        ty = ty * ty * (3f - 2f * ty);

        // Lattice indices wrap by the period, so cell 'period' reads the same hash as cell 0 and
        // the noise tiles. fx in [0,1) keeps gx in [0,period).
        int ix0 = ((x0 % period) + period) % period;
        int ix1 = (ix0 + 1) % period;
        int iy0 = ((y0 % period) + period) % period;
        int iy1 = (iy0 + 1) % period;

        float c00 = Hash01(ix0, iy0, seed);
        float c10 = Hash01(ix1, iy0, seed);
        float c01 = Hash01(ix0, iy1, seed);
        float c11 = Hash01(ix1, iy1, seed);

        return Mathf.Lerp(Mathf.Lerp(c00, c10, tx), Mathf.Lerp(c01, c11, tx), ty);
    }

    // seamless value-noise, independent X and Y cell counts
    static float TileNoise2(float fx, float fy, int periodX, int periodY, int seed)
    {
        float gx = fx * periodX;
        float gy = fy * periodY;
        int x0 = Mathf.FloorToInt(gx);
        int y0 = Mathf.FloorToInt(gy);
        float tx = gx - x0;
        float ty = gy - y0;
        tx = tx * tx * (3f - 2f * tx);
        ty = ty * ty * (3f - 2f * ty);

        int ix0 = ((x0 % periodX) + periodX) % periodX;
        int ix1 = (ix0 + 1) % periodX;
        int iy0 = ((y0 % periodY) + periodY) % periodY;
        int iy1 = (iy0 + 1) % periodY;

        float c00 = Hash01(ix0, iy0, seed);
        float c10 = Hash01(ix1, iy0, seed);
        float c01 = Hash01(ix0, iy1, seed);
        float c11 = Hash01(ix1, iy1, seed);

        return Mathf.Lerp(Mathf.Lerp(c00, c10, tx), Mathf.Lerp(c01, c11, tx), ty);
    }

    static float Hash01(int x, int y, int seed)
    {
        // This uses C#'s default unchecked int arithmetic, so the products wrap on overflow
        // instead of throwing. Hashing depends on that wrap.
        int h = (x * 374761393) + (y * 668265263) + (seed * 0x7FFFFFFF);
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        h = h ^ (int)((uint)h >> 16);
        // Keeps the low 24 bits and divides by 2^24 - 1, so the result lies in 0..1 with both ends
        // reachable.
        return (h & 0xFFFFFF) / 16777215f;
    }

    void OnDestroy()
    {
        // This component creates these textures and materials at runtime, so it destroys them
        // here.
        if (albedoMap != null)
            Destroy(albedoMap);
        if (normalMap != null)
            Destroy(normalMap);
        if (metalGlossMap != null)
            Destroy(metalGlossMap);
        if (material != null)
            Destroy(material);

        if (sideAlbedoMap != null)
            Destroy(sideAlbedoMap);
        if (sideNormalMap != null)
            Destroy(sideNormalMap);
        if (sideMetalGlossMap != null)
            Destroy(sideMetalGlossMap);
        if (sideMaterial != null)
            Destroy(sideMaterial);
    }
}
