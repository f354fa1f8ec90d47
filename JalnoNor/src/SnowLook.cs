using UnityEngine;

// SnowLook - procedural cover for a block. The cover is either Snow (built here) or
// Leaves (delegated to LeafLook). For Snow, the top and the side drape each get their
// own albedo, normal and metal/gloss maps, bound to instances of the "SnowLit" keeper
// material from Resources (falling back to URP/Lit or Standard when it is missing).
// The options (frost tint, roughness, sparkle, custom colour, side pattern, side
// break-up, side seed and the cover) are persisted to PlayerPrefs.
public class SnowLook : MonoBehaviour
{
    // Options record (always present; drives the snow look and survives a round trip
    // through Leaves). Persisted to PlayerPrefs.
    public float tint      = 0.25f;   // snow frost tint, 0 = pure white, 1 = pale blue
    public float rough     = 0.7f;    // surface roughness 0..1 (higher = duller)
    public float sparkle   = 0.45f;   // how sparkly the surface is, 0 = flat matte, 1 = very glittery
    public Color customColor  = new Color(0.58f, 0.58f, 0.58f, 1f); // snow colour when "Custom" is on (grey)

    // Extruded snow sides (Options/Snow Sides). Only affects the snow drape sides.
    public int   sidePattern;                 // side layer pattern, 0..4
    public float sideBreakup = 0.6f;          // strength of the side UV warp 0..1
    public int   sideSeed    = 1;             // seed the side pattern is built with
    public SnowSideLayerStack sideStack;      // layer stack the side maps were last built from
    private int cachedSidePattern = -1;       // pattern last cached in RegenerateSides()
    private int cachedSideSeed    = int.MinValue; // seed last cached in RegenerateSides()

    // The selected cover: 0 = Snow (this look), 1 = Leaves (LeafLook).
    public const int CoverSnow   = 0;
    public const int CoverLeaves = 1;
    public int cover = CoverSnow;
    public LeafLook leaves;

    public bool useCustomColor;

    // Texture size used for the top and the side.
    public const int MapSize = 256;

    // Sides are fine-detail geometry up close, so they get their own, larger texture.
    public const int SideMapSize = 512;

    // Resources name of the keeper material this class instances.
    public const string KeeperName = "SnowLit";

    // Side layer kinds as stored in SnowSideLayerStack.kind.
    private const int KindDepress = 2;
    private const int KindFace    = 3;
    private const int KindSoot    = 4;

    // The live snow material (instanced from SnowLit) and its procedural maps.
    public Material material;
    public Texture2D albedoMap;
    public Texture2D normalMap;
    public Texture2D metalGlossMap;

    // The dedicated snow-drape sides material and its own procedural maps.
    public Material sideMaterial;
    public Texture2D sideAlbedoMap;
    public Texture2D sideNormalMap;
    public Texture2D sideMetalGlossMap;

    // Incremented every successful regeneration.
    public int regenerations;

    // PlayerPrefs keys.
    private const string KeyTint      = "smp.snow.tint";
    private const string KeyRough     = "smp.snow.rough";
    private const string KeyColorMode = "smp.snow.colormode";
    private const string KeyColorR    = "smp.snow.colorr";
    private const string KeyColorG    = "smp.snow.colorg";
    private const string KeyColorB    = "smp.snow.colorb";
    private const string KeySparkle   = "smp.snow.sparkle";
    private const string KeySidePattern = "smp.snow.sidepattern";
    private const string KeySideBreakup = "smp.snow.sidebreakup";
    private const string KeySideSeed    = "smp.snow.sideseed";
    private const string KeyCover       = "smp.snow.cover";

    // Cached per-texel side layer map (layer index, crust and channel weights).
    // Computed once per (pattern, seed) in RegenerateSides(), so the pattern fill is
    // not re-evaluated every regeneration.
    private int[]   sideLayerOf;
    private float[] sideCrustOf;
    private float[] sideChannelOf;

    private void Awake()
    {
        LoadOptions();
    }

    public void LoadOptions()
    {
        tint      = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyTint, tint));
        rough     = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyRough, rough));
        // Only a stored value of 1 counts as custom. Any other integer reads as off.
        useCustomColor = PlayerPrefs.GetInt(KeyColorMode, useCustomColor ? 1 : 0) == 1;
        customColor = new Color(
            Mathf.Clamp01(PlayerPrefs.GetFloat(KeyColorR, customColor.r)),
            Mathf.Clamp01(PlayerPrefs.GetFloat(KeyColorG, customColor.g)),
            Mathf.Clamp01(PlayerPrefs.GetFloat(KeyColorB, customColor.b)), 1f);
        sparkle   = Mathf.Clamp01(PlayerPrefs.GetFloat(KeySparkle, sparkle));
        sidePattern = Mathf.Clamp(PlayerPrefs.GetInt(KeySidePattern, sidePattern), 0, 4);
        sideBreakup = Mathf.Clamp01(PlayerPrefs.GetFloat(KeySideBreakup, sideBreakup));
        // The seed is not clamped on load, so any stored int is used as is.
        sideSeed    = PlayerPrefs.GetInt(KeySideSeed, sideSeed);
        cover       = Mathf.Clamp(PlayerPrefs.GetInt(KeyCover, cover), 0, 1);
    }

    public void SaveOptions()
    {
        PlayerPrefs.SetFloat(KeyTint, tint);
        PlayerPrefs.SetFloat(KeyRough, rough);
        PlayerPrefs.SetInt(KeyColorMode, useCustomColor ? 1 : 0);
        PlayerPrefs.SetFloat(KeyColorR, customColor.r);
        PlayerPrefs.SetFloat(KeyColorG, customColor.g);
        PlayerPrefs.SetFloat(KeyColorB, customColor.b);
        PlayerPrefs.SetFloat(KeySparkle, sparkle);
        PlayerPrefs.SetInt(KeySidePattern, sidePattern);
        PlayerPrefs.SetFloat(KeySideBreakup, sideBreakup);
        PlayerPrefs.SetInt(KeySideSeed, sideSeed);
        PlayerPrefs.SetInt(KeyCover, cover);
    }

    // Attaches (once) and returns the LeafLook for this block.
    public LeafLook Leaves()
    {
        if (leaves == null)
        {
            leaves = GetComponent<LeafLook>();
            if (leaves == null)
            {
                leaves = gameObject.AddComponent<LeafLook>();
            }
        }
        // An existing owner is kept. Only an unset owner is pointed at this look.
        if (leaves.owner == null)
        {
            leaves.owner = this;
        }
        return leaves;
    }

    public bool IsLeaves()
    {
        return cover == CoverLeaves;
    }

    // The selected cover's display name, for UI labels.
    public string CoverName()
    {
        return IsLeaves() ? "Leaves" : "Snow";
    }

    // Switches the cover, persists it, and rebuilds the displayed material.
    public void SetCover(int c)
    {
        // Any out-of-range cover is clamped to Snow or Leaves before it is saved.
        cover = Mathf.Clamp(c, CoverSnow, CoverLeaves);
        SaveOptions();
        Regenerate();
    }

    // Steps the side seed to a new value, persists it, and rebuilds the maps.
    public void ReseedSides()
    {
        // Linear-congruential step masked to 31 bits, so the seed stays non-negative. The mask
        // binds after the addition because + ranks above &. The multiply may overflow and wrap,
        // which is harmless since only the low bits survive.
        sideSeed = sideSeed * 1103515245 + 12345 & int.MaxValue;
        // A zero result is pushed to 1, so the side seed is never 0 after a reseed.
        if (sideSeed == 0)
        {
            sideSeed = 1;
        }
        SaveOptions();
        Regenerate();
    }

    // Warps a side UV with low-frequency Perlin noise. Strength is driven by the
    // Snow Sides breakup slider; 0 returns the UV unchanged.
    public Vector2 WarpSideUV(Vector2 uv, float hu, float hv)
    {
        // The breakup strength is clamped here as well, so the warp offset stays within about ±0.7
        // UV units on v and ±0.5 on u.
        float ws = Mathf.Clamp01(sideBreakup);
        if (ws <= 0f)
        {
            return uv;
        }

        float pull = (Mathf.PerlinNoise(hu * 0.18f + 5.3f, hv * 0.18f + 9.1f) - 0.5f) * 1.4f
            + (Mathf.PerlinNoise(hu * 0.6f + 21.7f, hv * 0.6f + 3.9f) - 0.5f) * 0.12f;
        float lean = Mathf.PerlinNoise(hu * 0.25f + 47.2f, hv * 0.25f + 61.5f) - 0.5f;
        return new Vector2(uv.x + lean * ws, uv.y + pull * ws);
    }

    // Base color = (frost tint blend) or (custom).
    public Color BaseColor()
    {
        if (IsLeaves())
        {
            return Leaves().BaseColor();
        }
        if (useCustomColor)
        {
            return new Color(customColor.r, customColor.g, customColor.b, 1f);
        }
        Color coldWhite = new Color(0.95f, 0.96f, 0.97f, 1f);
        Color frost     = new Color(0.74f, 0.84f, 0.98f, 1f);
        return Color.Lerp(coldWhite, frost, Mathf.Clamp01(tint));
    }

    public Material GetMaterial()
    {
        if (material == null)
        {
            Regenerate();
        }
        return material;
    }

    public void Regenerate()
    {
        // The Leaves path returns early, so the snow side maps are not refilled here. Leaves draws
        // into the same side textures instead.
        if (IsLeaves())
        {
            RegenerateLeaves();
            return;
        }

        // The top maps are 256 square for Snow and 1024 for Leaves. EnsureTextures destroys and
        // recreates them whenever the cover switch changes the size.
        EnsureTextures(MapSize);

        Color baseC = BaseColor();
        // Smoothness is the inverse of the roughness option.
        float smooth = 1f - Mathf.Clamp01(rough);

        // Sparkle 0..1 interpolates the glitter effect: 0 = flat matte,
        // 1 = maximum glitter (speckle chance up, height/normal shading up).
        float speckChance = Mathf.Lerp(0.00f, 0.05f, sparkle);
        float facet       = Mathf.Lerp(0.15f, 0.90f, sparkle);

        int s = MapSize;
        Color32[] albedoPx = new Color32[s * s];
        Color32[] normalPx = new Color32[s * s];
        Color32[] metalPx  = new Color32[s * s];

        // --- height: a few tiling noise octaves, remembered for the normal map
        float[] height = new float[s * s];
        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                float fx = (float)x / s;
                float fy = (float)y / s;
                float n = TileNoise(fx, fy, 4,  11) * 0.6f
                        + TileNoise(fx, fy, 8,  23) * 0.4f;
                float find = (TileNoise(fx, fy, 64,  37) * 0.5f
                            + TileNoise(fx, fy, 128, 51) * 0.5f);
                // find is weighted by facet, so a higher sparkle adds more fine grain to the
                // height. At sparkle 0, facet is 0.15, so the fine grain carries 0.3*0.15 = 0.045
                // of the weight.
                height[y * s + x] = (n * 0.7f + find * 0.3f * facet);
            }
        }

        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                int i = y * s + x;

                // Normal map: build a tangent-space normal from the height gradient.
                int xp = (x + 1) % s, xm = (x + s - 1) % s;
                int yp = (y + 1) % s, ym = (y + s - 1) % s;
                float dhdx = height[y * s + xp] - height[y * s + xm];
                float dhdy = height[yp * s + x] - height[ym * s + x];
                // With sparkle 0, the factor is 6*(0.45) = 2.7. With sparkle 1, it is 6*(1.2) =
                // 7.2, so the bumps read roughly 2.7 times stronger.
                float nStrength = 6f * (0.3f + facet);
                Vector3 nrm = new Vector3(-dhdx * nStrength, -dhdy * nStrength, 1f).normalized;
                // Each normal component in -1..1 is packed into 0..255. For example, a flat normal
                // (0,0,1) packs to (128,128,255).
                normalPx[i] = new Color32(
                    (byte)Mathf.RoundToInt((nrm.x * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((nrm.y * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((nrm.z * 0.5f + 0.5f) * 255f), 255);

                // Albedo: frost base, shaded slightly by height.
                float shade = (height[i] - 0.5f) * 0.08f;
                Color c = new Color(
                    Mathf.Clamp01(baseC.r + shade * 0.9f),
                    Mathf.Clamp01(baseC.g + shade),
                    Mathf.Clamp01(baseC.b + shade * 1.1f), 1f);
                albedoPx[i] = c;

                // Metal/Gloss: base smoothness, with sparse glinting speckles.
                float speckle = Hash01(x, y, 77) < speckChance ? 1f : 0f;
                float s2 = Mathf.Lerp(smooth, 0.96f, speckle);
                // The metal/gloss layout keeps metallic at 0 in R and smoothness in alpha.
                // BuildRoughnessMap reads that alpha back.
                metalPx[i] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(Mathf.Clamp01(s2) * 255f));
            }
        }

        albedoMap.SetPixels32(albedoPx);    albedoMap.Apply();
        normalMap.SetPixels32(normalPx);    normalMap.Apply();
        metalGlossMap.SetPixels32(metalPx); metalGlossMap.Apply();

        EnsureMaterial();
        LeafLook.Bind(material, albedoMap, normalMap, metalGlossMap);

        // ---- dedicated side drape material
        RegenerateSides(baseC, smooth, speckChance, facet);

        regenerations++;
    }

    // Leaves: LeafLook fills the top and side maps, which are bound to this block's
    // top and side materials; the loose-leaf material is warmed as well.
    private void RegenerateLeaves()
    {
        LeafLook lk = Leaves();

        // Leaves needs a larger top map. Switching back to Snow makes EnsureTextures shrink the
        // maps again.
        EnsureTextures(1024);
        lk.FillTop(albedoMap, normalMap, metalGlossMap, rough);
        EnsureMaterial();
        LeafLook.Bind(material, albedoMap, normalMap, metalGlossMap);

        EnsureSideTextures();
        lk.FillSide(sideAlbedoMap, sideNormalMap, sideMetalGlossMap, rough);
        EnsureSideMaterial();
        LeafLook.Bind(sideMaterial, sideAlbedoMap, sideNormalMap, sideMetalGlossMap);

        lk.GetLooseMaterial(rough);   // warm the loose-leaf material

        regenerations++;
    }

    // The loose-leaf material from LeafLook; null when the cover is not Leaves.
    public Material GetLooseLeafMaterial()
    {
        if (!IsLeaves())
        {
            return null;
        }
        if (material == null)
        {
            Regenerate();
        }
        return Leaves().GetLooseMaterial(rough);
    }

    public Material GetSideMaterial()
    {
        if (sideMaterial == null)
        {
            Regenerate();
        }
        return sideMaterial;
    }

    // Side drape: a layer stack picked by the side pattern (SnowSidePattern) is filled into
    // a per-texel layer map; each layer contributes its relief, tone and gloss, with
    // broken-snow noise, crust and frozen melt channels adding surface character.
    private void RegenerateSides(Color baseC, float baseSmooth, float speckChance, float facet)
    {
        int s = SideMapSize;
        EnsureSideTextures();

        // The pattern is clamped again here because the public field can be set outside
        // LoadOptions.
        int pattern = Mathf.Clamp(sidePattern, 0, 4);
        // The layer map is rebuilt only when its size, the clamped pattern or the seed differ from
        // the cached ones, or when the stack is gone. Changing tint, roughness, sparkle or breakup
        // reuses the cached map and only recolours it.
        if (sideLayerOf == null || sideLayerOf.Length != s * s ||
            pattern != cachedSidePattern || sideSeed != cachedSideSeed || sideStack == null)
        {
            // (Re)build the cached per-texel layer map when the map size, the
            // pattern, or the seed changes.
            if (sideLayerOf == null || sideLayerOf.Length != s * s)
            {
                sideLayerOf  = new int[s * s];
                sideCrustOf  = new float[s * s];
                sideChannelOf = new float[s * s];
            }
            sideStack = SnowSidePattern.BuildStack(pattern, sideSeed);
            SnowSidePattern.Fill(sideStack, pattern, s, sideSeed, sideLayerOf,
                sideCrustOf, sideChannelOf);
            // The cache keys must be updated only after BuildStack and Fill have both run, or a
            // half-built map would be treated as current.
            cachedSidePattern = pattern;
            cachedSideSeed = sideSeed;
        }
        SnowSideLayerStack stack = sideStack;

        Color dawn   = Color.Lerp(baseC, new Color(0.80f, 0.87f, 0.96f, 1f), 0.35f);
        Color shadow = new Color(0.70f, 0.82f, 0.96f, 1f);
        Color soot   = new Color(0.78f, 0.75f, 0.70f, 1f);
        // With a custom colour, the fixed pale-blue tones are replaced by darkened versions of
        // that colour, so the sides keep its hue.
        if (useCustomColor)
        {
            dawn   = new Color(baseC.r * 0.9f, baseC.g * 0.9f, baseC.b * 0.9f, 1f);
            shadow = new Color(baseC.r * 0.72f, baseC.g * 0.72f, baseC.b * 0.74f, 1f);
            soot   = new Color(baseC.r * 0.78f, baseC.g * 0.74f, baseC.b * 0.70f, 1f);
        }

        Color32[] albedoPx = new Color32[s * s];
        Color32[] normalPx = new Color32[s * s];
        Color32[] metalPx  = new Color32[s * s];
        float[] mergedHeight = new float[s * s];

        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                float fx = (float)x / s, fy = (float)y / s;
                int i = y * s + x;
                // Each texel's layer index comes from the cached map, and it indexes the stack's
                // kind, grain, relief, tone and gloss arrays.
                int L = sideLayerOf[i];
                int klass = stack.kind[L];
                float krand = stack.grain[L];
                float crust = sideCrustOf[i];
                float channel = sideChannelOf[i];

                // broken-snow noise: visible contrast between patches
                float swirl = SnowSidePattern.TileNoise(fx, fy, 192, 107) * 0.6f
                            + SnowSidePattern.TileNoise(fx, fy, 384, 109) * 0.4f;
                if (klass == KindDepress)
                {
                    // depression micro-relief stays fine and structured, not smeared
                    float mn = Mathf.Clamp01((SnowSidePattern.TileNoise(fx, fy, 128, 111) - 0.45f) / 0.3f);
                    // The depression noise is remapped to 0..1 around 0.45..0.75 and then
                    // smoothstepped, so its micro-relief stays crisp.
                    swirl = swirl * 0.5f + mn * mn * (3f - 2f * mn) * 0.5f;
                }

                float height = stack.relief[L] + crust * 0.18f + channel * 0.2f
                    + swirl * 0.12f * krand;
                float jit = stack.tone[L] + (swirl - 0.5f) * 0.035f * krand
                    + crust * 0.05f + channel * 0.02f;
                Color albedo = new Color(
                    Mathf.Clamp01(dawn.r + jit * 0.9f),
                    Mathf.Clamp01(dawn.g + jit),
                    Mathf.Clamp01(dawn.b + jit * 1.05f), 1f);
                if (klass == KindFace)
                {
                    albedo = Color.Lerp(albedo, shadow, 0.45f);
                }
                else if (klass == KindSoot)
                {
                    albedo = Color.Lerp(albedo, soot, 0.4f);
                }
                if (channel > 0f)
                {
                    albedo = Color.Lerp(albedo, shadow, channel * 0.5f);
                }
                albedoPx[i] = albedo;
                // The height is stored rather than used straight away, because the gradient in the
                // next pass needs the neighbours' finished heights.
                mergedHeight[i] = height;
            }
        }

        // This second pass runs only after every mergedHeight value is written.
        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                int i = y * s + x;

                // normal map from the merged height gradient
                int xp = (x + 1) % s, xm = (x + s - 1) % s;
                int yp = (y + 1) % s, ym = (y + s - 1) % s;
                float dhdx = mergedHeight[y * s + xp] - mergedHeight[y * s + xm];
                float dhdy = mergedHeight[yp * s + x] - mergedHeight[ym * s + x];
                // The side bumps are gentler than the top's. At sparkle 0, the factor is 4*(0.55)
                // = 2.2.
                float nStrength = 4f * (0.4f + facet);
                Vector3 nrm = new Vector3(-dhdx * nStrength, -dhdy * nStrength, 1f).normalized;
                normalPx[i] = new Color32(
                    (byte)Mathf.RoundToInt((nrm.x * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((nrm.y * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((nrm.z * 0.5f + 0.5f) * 255f), 255);

                int L = sideLayerOf[i];
                // Side speckles use half the top speckle chance and a different hash, so they are
                // sparser.
                float speckle = SnowSidePattern.Hash01(x, y, 113) < speckChance * 0.5f ? 1f : 0f;
                // The smoothness blends run in order: crust dulls toward 0.62, layer gloss lifts
                // toward 0.85, depressions are cut by a quarter, melt channels go toward 0.85, and
                // speckles go toward 0.9. Reordering them changes the result.
                float s2 = Mathf.Lerp(baseSmooth, 0.62f, sideCrustOf[i] * 0.8f);
                s2 = Mathf.Lerp(s2, 0.85f, stack.gloss[L] * 0.8f);
                if (stack.kind[L] == KindDepress)
                {
                    s2 *= 0.75f;
                }
                s2 = Mathf.Lerp(s2, 0.85f, sideChannelOf[i]);
                s2 = Mathf.Lerp(s2, 0.9f, speckle);
                metalPx[i] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(Mathf.Clamp01(s2) * 255f));
            }
        }

        sideAlbedoMap.SetPixels32(albedoPx);    sideAlbedoMap.Apply();
        sideNormalMap.SetPixels32(normalPx);    sideNormalMap.Apply();
        sideMetalGlossMap.SetPixels32(metalPx); sideMetalGlossMap.Apply();

        EnsureSideMaterial();
        LeafLook.Bind(sideMaterial, sideAlbedoMap, sideNormalMap, sideMetalGlossMap);
    }

    private void EnsureSideTextures()
    {
        int s = SideMapSize;
        if (sideAlbedoMap == null)    sideAlbedoMap    = MakeTex("SnowSide_baseColor", false, s);
        if (sideNormalMap == null)    sideNormalMap    = MakeTex("SnowSide_normal", true, s);
        if (sideMetalGlossMap == null) sideMetalGlossMap = MakeTex("SnowSide_metalGloss", true, s);
    }

    private void EnsureSideMaterial()
    {
        if (sideMaterial != null)
        {
            return;
        }
        Material keeper = Resources.Load<Material>(KeeperName);
        if (keeper != null)
        {
            sideMaterial = new Material(keeper);
        }
        else
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }
            sideMaterial = new Material(shader);
        }
        sideMaterial.name = "SnowSide";
    }

    // Builds a fresh, readable greyscale roughness texture from the side metal/gloss
    // map's alpha (roughness = 255 - alpha), linear colour space.
    public Texture2D BuildSideRoughnessMap()
    {
        // This call ensures the side maps exist, building them through Regenerate when the side
        // material is null.
        GetSideMaterial();
        UnityEngine.Color32[] mgPixels = sideMetalGlossMap.GetPixels32();
        UnityEngine.Color32[] pixels = new UnityEngine.Color32[mgPixels.Length];
        for (int i = 0; i < mgPixels.Length; i++)
        {
            // Inverting the alpha turns smoothness into roughness. For example, an alpha of 77
            // gives 178.
            byte r = (byte)(255 - mgPixels[i].a);
            pixels[i] = new UnityEngine.Color32(r, r, r, 255);
        }
        // The texture is created as linear without mipmaps, so the roughness values are read as
        // data rather than colour. The caller owns it and must destroy it.
        Texture2D t = new Texture2D(sideMetalGlossMap.width, sideMetalGlossMap.height,
            TextureFormat.RGBA32, false, true);
        t.name = "SnowSide_roughness";
        t.SetPixels32(pixels);
        t.Apply(false, false);
        return t;
    }

    private void EnsureTextures(int size)
    {
        if (albedoMap != null && albedoMap.width != size)
        {
            // Textures are destroyed explicitly because Unity does not collect them, and dropping
            // the reference alone would leak them.
            Destroy(albedoMap);
            albedoMap = null;
        }
        if (normalMap != null && normalMap.width != size)
        {
            Destroy(normalMap);
            normalMap = null;
        }
        if (metalGlossMap != null && metalGlossMap.width != size)
        {
            Destroy(metalGlossMap);
            metalGlossMap = null;
        }

        if (albedoMap == null)    albedoMap    = MakeTex("Snow_baseColor", false, size);
        if (normalMap == null)    normalMap    = MakeTex("Snow_normal", true, size);
        if (metalGlossMap == null) metalGlossMap = MakeTex("Snow_metalGloss", true, size);
    }

    private static Texture2D MakeTex(string name, bool linear, int size)
    {
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, true, linear);
        t.name = name;
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 4;
        return t;
    }

    // Instances the keeper material (Resources/SnowLit.mat) so its shader variant is the
    // one shipped in the build; falls back to URP/Lit or Standard when it is missing.
    private void EnsureMaterial()
    {
        if (material != null)
        {
            return;
        }
        Material keeper = Resources.Load<Material>(KeeperName);
        if (keeper != null)
        {
            material = new Material(keeper);
        }
        else
        {
            Debug.LogWarning("[SnowLook] Resources/SnowLit.mat is missing - built players may strip the snow's normal map variant.");
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }
            material = new Material(shader);
        }
        material.name = "Snow";
    }

    // Builds a fresh, readable greyscale roughness texture from the top metal/gloss
    // map's alpha (roughness = 255 - alpha), linear colour space.
    public Texture2D BuildRoughnessMap()
    {
        // The call regenerates when the maps were never built, so the alpha read below has data.
        if (regenerations == 0 || metalGlossMap == null)
        {
            Regenerate();
        }
        UnityEngine.Color32[] mgPixels = metalGlossMap.GetPixels32();
        UnityEngine.Color32[] pixels = new UnityEngine.Color32[mgPixels.Length];
        for (int i = 0; i < mgPixels.Length; i++)
        {
            byte r = (byte)(255 - mgPixels[i].a);
            pixels[i] = new UnityEngine.Color32(r, r, r, 255);
        }
        Texture2D t = new Texture2D(metalGlossMap.width, metalGlossMap.height,
            TextureFormat.RGBA32, false, true);
        t.name = "Snow_roughness";
        t.SetPixels32(pixels);
        t.Apply(false, false);
        return t;
    }

    // Mean effective roughness of the snow, for the debug line.
    public float AverageRoughness()
    {
        if (IsLeaves())
        {
            return Leaves().AverageRoughness(rough);
        }
        float speckChance = Mathf.Lerp(0.00f, 0.05f, sparkle);
        // This is an estimate from the options alone, not an average over the texture. Note that
        // it blends by speckChance itself, where the map uses a per-texel speckle.
        float smooth = Mathf.Lerp(1f - rough, 0.96f, speckChance);
        return Mathf.Clamp01(1f - smooth);
    }

    // Seamless 2D value noise: `period` sets how many times the field repeats
    // across the map. Low periods = broad, hill-scale variation; higher = finer frost grain.
    // Lattice corners are hashed modulo `period`, and the blend uses a smoothstep fade, so
    // opposite edges of the map always match - the result is a true tiling height field.
    private static float TileNoise(float fx, float fy, int period, int seed)
    {
        float px = fx * period, py = fy * period;
        int x0 = Mathf.FloorToInt(px), y0 = Mathf.FloorToInt(py);
        float tx = px - x0, ty = py - y0;
        // Smoothstep fade 3t^2 - 2t^3. For example, t = 0.25 gives 0.15625, and the slope is zero
        // at t = 0 and t = 1, so cell edges leave no visible crease.
        tx = tx * tx * (3f - 2f * tx);
        ty = ty * ty * (3f - 2f * ty);

        // Double modulo keeps the lattice index in 0..period-1 even for a negative x0. Wrapping
        // ix+1 back to 0 makes the last cell blend into the first, so the field tiles.
        int ix = ((x0 % period) + period) % period;
        int ix1 = (ix + 1) % period;
        int iy = ((y0 % period) + period) % period;
        int iy1 = (iy + 1) % period;

        float a = Hash01(ix,  iy,  seed);
        float b = Hash01(ix1, iy,  seed);
        float c = Hash01(ix,  iy1, seed);
        float d = Hash01(ix1, iy1, seed);

        return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
    }

    private static float Hash01(int x, int y, int seed)
    {
        // All arithmetic wraps on overflow, so any int inputs are valid. Taking the low 24 bits
        // and dividing by 2^24-1 gives a value in 0..1 inclusive.
        int h = ((x * 374761393) + (y * 668265263) + (seed * int.MaxValue));
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        h = (h ^ (int)((uint)h >> 16));
        return (h & 0x00FFFFFF) / 16777215f;
    }

    /// <summary>
    /// The look created these textures and materials, so it releases them itself. The loose-leaf
    /// material stays with LeafLook.
    /// </summary>
    private void OnDestroy()
    {
        if (albedoMap != null)
        {
            Destroy(albedoMap);
        }
        if (normalMap != null)
        {
            Destroy(normalMap);
        }
        if (metalGlossMap != null)
        {
            Destroy(metalGlossMap);
        }
        if (material != null)
        {
            Destroy(material);
        }
        if (sideAlbedoMap != null)
        {
            Destroy(sideAlbedoMap);
        }
        if (sideNormalMap != null)
        {
            Destroy(sideNormalMap);
        }
        if (sideMetalGlossMap != null)
        {
            Destroy(sideMetalGlossMap);
        }
        if (sideMaterial != null)
        {
            Destroy(sideMaterial);
        }
    }
}
