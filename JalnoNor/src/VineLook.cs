using CW.Common;
using UnityEngine;

/// <summary>
/// The vine's surface: one bark material plus its build-time textures. The bark is generated
/// here, never imported: twisted sine fibres over tileable value noise, giving albedo, normal
/// and metal/gloss maps. Construction is all up front (no per-frame building).
/// </summary>
public class VineLook : MonoBehaviour
{
    /// <summary>Bark map edge. 256 px is plenty for twisted fibres, cheap to build and upload.</summary>
    public const int MapSize = 256;

    /// <summary>Resources/ name (no extension) of the keeper material the bark is copied from.</summary>
    public const string KeeperName = "VineBarkLit";
    /// <summary>
    /// Second keeper tried when the bark keeper is absent from Resources; it is only copied, so its
    /// own maps are overwritten by BarkMaterial.
    /// </summary>
    public const string FallbackKeeperName = "SnowLit";

    /// <summary>Shared albedo, normal and metal/gloss maps.</summary>
    public Texture2D barkAlbedo, barkNormal, barkMetalGloss;

    /// <summary>True once the textures exist.</summary>
    public bool built;

    /// <summary>Bark materials made by this look; debugging only.</summary>
    public int materialsMade;

    /// <summary>Bark roughness; the gloss map carries one minus this.</summary>
    public float stemRoughness = 0.78f;

    /// <summary>Strength of the fibre relief in the normal map.</summary>
    public float ridgeStrength = 1f;

    /// <summary>One-shot. No-op after the first call.</summary>
    public void EnsureBuilt()
    {
        // Set before building so a re-entrant call cannot build twice; setting built by hand skips
        // the maps, leaving them null.
        if (built) return;
        built = true;
        BuildBark();
    }

    /// <summary>
    /// A bark material copied from the keeper, with the shared maps bound and tinted to
    /// <paramref name="c"/>.
    /// </summary>
    public Material BarkMaterial(Color c)
    {
        // Builds the shared maps on first use, so callers need no set-up step.
        EnsureBuilt();
        var m = NewLit("Vine Bark");
        m.SetTexture("_BaseMap", barkAlbedo);
        // Shaders with the older _MainTex name get the same albedo; the HasProperty check skips
        // shaders without it.
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", barkAlbedo);
        m.SetTexture("_BumpMap", barkNormal);
        m.SetFloat("_BumpScale", 1f);
        // The keyword selects the normal-map shader variant; binding _BumpMap alone leaves the
        // surface flat.
        m.EnableKeyword("_NORMALMAP");
        // Metal in R (zero), smoothness in A; the scalars stay at full so the map decides.
        m.SetTexture("_MetallicGlossMap", barkMetalGloss);
        m.EnableKeyword("_METALLICSPECGLOSSMAP");
        m.SetFloat("_Metallic", 0f);
        // Smoothness stays at 1 so the map's alpha is the final smoothness, not scaled down twice.
        m.SetFloat("_Smoothness", 1f);
        if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 1f);
        SetTint(m, c);
        materialsMade++;
        return m;
    }

    /// <summary>Recolour an existing bark material in place: _BaseColor, and _Color where the
    /// shader has it. Alpha is always opaque.</summary>
    public static void SetTint(Material m, Color c)
    {
        if (m == null) return;
        // The caller's alpha is dropped so an opaque bark never picks up a partial alpha.
        var t = new Color(c.r, c.g, c.b, 1f);
        m.SetColor("_BaseColor", t);
        if (m.HasProperty("_Color")) m.SetColor("_Color", t);
    }

    /// <summary>A material copied from the bark keeper, else from the fallback keeper, else a
    /// fresh URP Lit (or Standard) material with a warning.</summary>
    static Material NewLit(string name)
    {
        var donor = Resources.Load<Material>(KeeperName);
        if (donor == null) donor = Resources.Load<Material>(FallbackKeeperName);
        Material m;
        // Copying keeps the keeper's shader and keywords, so its variants ship in builds; the
        // keeper itself is never edited.
        if (donor != null) m = new Material(donor);
        else
        {
            Debug.LogWarning("[VineLook] Resources/" + KeeperName + ".mat is missing - built players may strip the bark's normal map variant.");
            var sh = Shader.Find("Universal Render Pipeline/Lit");
            // When neither shader is found, sh is null and the Material constructor gets null.
            if (sh == null) sh = Shader.Find("Standard");
            m = new Material(sh);
        }
        m.name = name;
        return m;
    }

    /// <summary>
    /// Fills the three bark maps: a height field of twisted sine fibres plus two octaves of
    /// tileable noise; the albedo is a grey fibre shade, the normal comes from the wrapped height
    /// slope, and the gloss alpha is one minus the roughness, lowered slightly on raised fibres.
    /// </summary>
    void BuildBark()
    {
        // Textures that already exist are reused and refilled rather than replaced.
        if (barkAlbedo == null) barkAlbedo = MakeTex("VineBark_baseColor", false);
        if (barkNormal == null) barkNormal = MakeTex("VineBark_normal", true);
        if (barkMetalGloss == null) barkMetalGloss = MakeTex("VineBark_metalGloss", true);

        const float Tau = 6.2831855f;
        int size = MapSize;
        var height = new float[size * size];
        var fibre = new float[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size;
                float v = (y + 0.5f) / size;
                // Each term has a whole number of cycles across u (3, 7, 13) and v (0.1·sin, 2,
                // -1, 0.08·sin(2τv)), so the fibres meet seamlessly at the tile edges.
                float twist = Mathf.Sin(Tau * (3f * u + 0.1f * Mathf.Sin(Tau * v))) * 0.5f
                            + Mathf.Sin(Tau * (7f * u + 2f * v)) * 0.25f
                            + Mathf.Sin(Tau * (13f * u - v + 0.08f * Mathf.Sin(2f * Tau * v))) * 0.12f;
                // Periods 32 and 96 divide evenly into the unit tile, keeping the grain tileable
                // too; seeds 17 and 29 make the octaves differ.
                float grain = TileNoise(u, v, 32, 17) * 0.6f + TileNoise(u, v, 96, 29) * 0.4f;
                int idx = y * size + x;
                fibre[idx] = twist;
                // With twist within about ±0.87 and grain in [0,1], height stays roughly within
                // 0.13 to 0.87.
                height[idx] = 0.5f + 0.32f * twist + 0.18f * (grain - 0.5f);
            }
        }

        var albedo = new Color32[size * size];
        var normal = new Color32[size * size];
        var metalGloss = new Color32[size * size];
        float gloss = 1f - Mathf.Clamp01(stemRoughness);
        float slope = 7f * ridgeStrength;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                int idx = y * size + x;
                // Central differences wrap around the edge with modulo, so edge normals match the
                // opposite side and the normal map tiles.
                float dx = height[y * size + (x + 1) % size] - height[y * size + (x + size - 1) % size];
                float dy = height[(y + 1) % size * size + x] - height[(y + size - 1) % size * size + x];
                // Negated slopes tilt the normal away from rising height; slope scales relief,
                // e.g. ridgeStrength 1 gives 7.
                var n = new Vector3(-dx * slope, -dy * slope, 1f).normalized;
                // Maps each component from [-1,1] to [0,255]; a flat normal (0,0,1) becomes
                // (128,128,255).
                normal[idx] = new Color32(
                    (byte)Mathf.RoundToInt((n.x * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((n.y * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((n.z * 0.5f + 0.5f) * 255f),
                    255);
                // Grey mixes fibre phase with height; at twist 0 and height 0.5 it is 0.72·0.88 ≈
                // 0.63, i.e. 161.
                byte grey = (byte)Mathf.RoundToInt(Mathf.Clamp01((0.72f + 0.2f * fibre[idx]) * (0.88f + 0.24f * (height[idx] - 0.5f))) * 255f);
                albedo[idx] = new Color32(grey, grey, grey, 255);
                // Raised fibres get slightly less gloss; with roughness 0.78, gloss 0.22 varies by
                // at most about ±0.03.
                float smooth = Mathf.Clamp01(gloss + 0.08f * (0.5f - height[idx]));
                metalGloss[idx] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(smooth * 255f));
            }
        }

        barkAlbedo.SetPixels32(albedo);
        // Mipmaps are regenerated and the pixels stay readable, which BuildBarkRoughnessMap needs.
        barkAlbedo.Apply(true, false);
        barkNormal.SetPixels32(normal);
        barkNormal.Apply(true, false);
        barkMetalGloss.SetPixels32(metalGloss);
        barkMetalGloss.Apply(true, false);
    }

    static Texture2D MakeTex(string name, bool linear)
    {
        // Colour maps use sRGB (linear false); normal and gloss data must be linear so values are
        // not gamma-converted.
        var t = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, true, linear) { name = name };
        t.wrapMode = TextureWrapMode.Repeat;   // the maps tile
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 4;
        return t;
    }

    /// <summary>The roughness map: 1 - the bark gloss (alpha), greyscale. Built on demand as a new
    /// readable texture each call.</summary>
    public Texture2D BuildBarkRoughnessMap()
    {
        EnsureBuilt();
        // Needs barkMetalGloss still readable, which the Apply(true, false) calls in BuildBark
        // guarantee.
        var gloss = barkMetalGloss.GetPixels32();   // alpha = the designed gloss
        var rough = new Color32[gloss.Length];
        for (int i = 0; i < gloss.Length; i++)
        {
            byte r = (byte)(255 - gloss[i].a);             // roughness IS the designed gloss inverted
            rough[i] = new Color32(r, r, r, 255);
        }
        // The caller owns the returned texture and must destroy it; nothing here keeps a
        // reference.
        var rm = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, false, linear: true) { name = "VineBark_roughness" };
        rm.SetPixels32(rough);
        rm.Apply(false, false);   // stays readable on the CPU
        return rm;
    }

    // Opaque texture noise only - nothing here is referenced outside BuildBark.
    static float TileNoise(float fx, float fy, int period, int seed)
    {
        float a = fx * period, b = fy * period;
        int ix = Mathf.FloorToInt(a), iy = Mathf.FloorToInt(b);
        float u = a - ix, v = b - iy;
        // Smoothstep easing removes creases at cell edges that plain linear interpolation would
        // show.
        u = u * u * (3f - 2f * u);
        v = v * v * (3f - 2f * v);
        // Double modulo wraps negative cells too, so cell period equals cell 0 and the noise tiles
        // over [0,1].
        int x0 = ((ix % period) + period) % period, x1 = (x0 + 1) % period;
        int y0 = ((iy % period) + period) % period, y1 = (y0 + 1) % period;
        float h00 = Hash01(x0, y0, seed), h10 = Hash01(x1, y0, seed);
        float h01 = Hash01(x0, y1, seed), h11 = Hash01(x1, y1, seed);
        return Mathf.Lerp(Mathf.Lerp(h00, h10, u), Mathf.Lerp(h01, h11, u), v);
    }
    static float Hash01(int x, int y, int seed)
    {
        // Integer overflow wraps by default in unchecked C#, which the hash relies on.
        uint h = (uint)(x * 374761393 + y * 668265263 + seed * 2147483647);
        h = (h ^ (h >> 13)) * 1274126177u;
        // Keeps 24 bits so the result divides exactly into [0,1].
        return ((h ^ (h >> 16)) & 0xffffff) / 16777215f;
    }

    void OnDestroy()
    {
        if (barkAlbedo != null) Destroy(barkAlbedo);
        if (barkNormal != null) Destroy(barkNormal);
        if (barkMetalGloss != null) Destroy(barkMetalGloss);
    }
}
