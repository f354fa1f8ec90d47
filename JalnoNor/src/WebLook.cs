using UnityEngine;

/// <summary>
/// The materials of built webs: glossy silk tinted toward old-web grey by the web's tint,
/// sheet silk carrying a dust map, and the coat, coloured through WebCoatLut's palette.
/// The dust map is drawn once, in code: soft blotches of grime on a pale base.
/// </summary>
public class WebLook : MonoBehaviour
{
    public const int DustSize = 256;

    public Color freshSilk = new Color(0.95f, 0.95f, 0.97f, 1f);
    public Color oldSilk = new Color(0.62f, 0.6f, 0.55f, 1f);
    public float coatSmoothness = 0.2f;
    public Texture2D dustMap;
    public bool built;

    public void EnsureBuilt()
    {
        if (built) return;
        built = true;
        dustMap = BuildDustMap(12345);
    }

    /// <summary>Fresh silk is glossy; age and dust take the shine off.</summary>
    public float SilkSmoothness(SpiderWebData d)
    {
        if (d == null) return 0.7f;
        return Mathf.Clamp01(0.85f - 0.45f * Mathf.Clamp01(d.age) - 0.35f * Mathf.Clamp01(d.dust));
    }

    public Color SilkColor(SpiderWebData d)
    {
        return Color.Lerp(freshSilk, oldSilk, d != null ? Mathf.Clamp01(d.tint) : 0f);
    }

    public Material SilkMaterial(SpiderWebData d)
    {
        Material m = NewLit("Web Silk");
        Tint(m, SilkColor(d));
        m.SetFloat("_Smoothness", SilkSmoothness(d));
        return m;
    }

    public Material SheetMaterial(SpiderWebData d)
    {
        EnsureBuilt();
        Material m = NewLit("Web Sheets");
        m.SetTexture("_BaseMap", dustMap);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", dustMap);
        Color c = SilkColor(d);
        Tint(m, new Color(c.r, c.g, c.b, Mathf.Lerp(0.35f, 0.8f, d != null ? Mathf.Clamp01(d.dust) : 0f)));
        m.SetFloat("_Smoothness", 0.15f);
        return m;
    }

    public Material CoatMaterial()
    {
        Material m = NewLit("Web Coat");
        m.SetTexture("_BaseMap", WebCoatLut.Texture());
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", WebCoatLut.Texture());
        Tint(m, Color.white);
        m.SetFloat("_Smoothness", coatSmoothness);
        return m;
    }

    static void Tint(Material m, Color c)
    {
        m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
    }

    static Material NewLit(string name)
    {
        Shader sh = Shader.Find("Universal Render Pipeline/Lit");
        if (sh == null) sh = Shader.Find("Standard");
        return new Material(sh) { name = name };
    }

    /// <summary>Pale base with value-noise blotches of grime in the alpha and colour.</summary>
    static Texture2D BuildDustMap(int seed)
    {
        var noise = new VineNoise(seed);
        var tex = new Texture2D(DustSize, DustSize, TextureFormat.RGBA32, false);
        tex.name = "Web Dust";
        tex.wrapMode = TextureWrapMode.Repeat;
        var px = new Color32[DustSize * DustSize];
        for (int y = 0; y < DustSize; y++)
            for (int x = 0; x < DustSize; x++)
            {
                // Two octaves along offset diagonals give blotches without a visible grid.
                float u = x / (float)DustSize * 32f, v = y / (float)DustSize * 32f;
                float g = 0.5f + 0.5f * (noise.Fbm(u + v * 0.37f) * 0.5f + noise.Fbm(v * 1.3f - u * 0.21f + 97f) * 0.5f);
                byte c = (byte)Mathf.RoundToInt(Mathf.Lerp(235f, 150f, g));
                byte a = (byte)Mathf.RoundToInt(Mathf.Lerp(120f, 255f, g));
                px[y * DustSize + x] = new Color32(c, c, (byte)Mathf.Max(0, c - 12), a);
            }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }
}
