/*
 * Builds procedural textures and lit materials for road, bridge, water and rail surfaces at
 * runtime and keeps them on the component. Each accessor builds its material on the first call and
 * returns the stored one after that. Asphalt is cached per layout key in two dictionaries instead,
 * so roads with the same key share one texture and one material. Textures are filled pixel by
 * pixel from an integer hash, value noise and fBm whose periods match the tile, so they repeat
 * without seams. NewLit clones a Resources template or falls back to a shader, and SetMap writes
 * into whichever property names that shader has. OnDestroy releases the materials and textures
 * built here.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Внешний вид пути (дорога / рельс): процедурные текстуры и материалы,
/// без внешних ассетов. Асфальт с разметкой кэшируется по раскладке;
/// бетон, вода, щебень, шпалы и рельсы — по одному материалу.
/// </summary>
public class TerrainRoadLook : MonoBehaviour
{
    // Шаблон материала из Resources; при отсутствии — запасной.
    public const string KeeperName = "VineBarkLit";
    public const string FallbackKeeperName = "SnowLit";

    // --- общие ---
    /// <summary>Дизайн: ширина полосы и параметры разметки асфальта.</summary>
    public TerrainRoadDesign design;
    // --- дорога ---
    public Texture2D concreteMap;
    public Material concreteMaterial;
    /// <summary>Явный материал воды: если задан, используется как есть.</summary>
    public Material waterMaterialOverride;
    // --- вода: материал от TerrainWaterLook, иначе простой запасной.
    public TerrainWaterLook waterLook;
    public const string WaterMaterialName = "TerrainWater";
    public Material waterMaterial;

    // --- рельсовый путь ---
    public Texture2D ballastMap;
    public Texture2D tieMap;
    public Material ballastMaterial;
    public Material tieMaterial;
    public Material railMaterial;
    /// <summary>
    /// Counters rise only when something is actually built, not on cache hits. WaterMaterial also
    /// counts a material it only adopts from the water controller.
    /// </summary>
    public int asphaltTexturesMade;
    public int materialsMade;

    public Color asphaltColor = new Color(0.17f, 0.17f, 0.18f, 1f);
    public Color dirtColor = new Color(0.43f, 0.37f, 0.29f, 1f);
    public Color whitePaint = new Color(0.92f, 0.92f, 0.9f, 1f);
    public Color yellowPaint = new Color(0.95f, 0.72f, 0.12f, 1f);
    public Color concreteColor = new Color(0.68f, 0.67f, 0.64f, 1f);
    public float asphaltSmoothness = 0.18f;
    public float concreteSmoothness = 0.12f;
    public Color ballastColor = new Color(0.5f, 0.48f, 0.45f, 1f);
    public Color tieColor = new Color(0.24f, 0.19f, 0.15f, 1f);
    public Color railColor = new Color(0.36f, 0.27f, 0.21f, 1f);
    public Color waterColor = new Color(0.1f, 0.22f, 0.26f, 1f);

    /// <summary>
    /// Keyed by LayoutKey. If an entry's object has been destroyed, Unity's null check fails, so it
    /// is rebuilt and the entry is overwritten.
    /// </summary>
    private readonly Dictionary<string, Material> asphaltMats = new Dictionary<string, Material>();
    private readonly Dictionary<string, Texture2D> asphaltMaps = new Dictionary<string, Texture2D>();

    /// <summary>Ключ раскладки: всё, от чего зависит рисунок полосы.</summary>
    public static string LayoutKey(TerrainRoad r)
    {
        // Shoulder is stored in tenths of a metre and a negative shoulder counts as zero. For
        // example, kind 0 with 4 built lanes and a 1.84 m shoulder gives "0_4_18".
        return r.kind + "_" + r.BuiltLanes()
            + "_" + Mathf.RoundToInt(Mathf.Max(0f, r.shoulder) * 10f);
    }

    /// <summary>Бетон полотна: общий для всех объектов.</summary>
    public Material ConcreteMaterial()
    {
        // concreteMap is shared with RailMaterial, so whichever of the two runs first builds it.
        if (concreteMaterial != null) return concreteMaterial;
        if (concreteMap == null) concreteMap = MakeConcrete(256);
        concreteMaterial = NewLit("Bridge Concrete");
        SetMap(concreteMaterial, concreteMap, Color.white, concreteSmoothness);
        materialsMade++;
        return concreteMaterial;
    }

    /// <summary>Контроллер материала воды: берётся с объекта или
    /// добавляется лениво.</summary>
    public TerrainWaterLook WaterLook()
    {
        // An existing TerrainWaterLook on the same object is reused; one is added only if none
        // exists, and later calls then find the stored reference.
        if (waterLook == null) waterLook = GetComponent<TerrainWaterLook>();
        if (waterLook == null) waterLook = gameObject.AddComponent<TerrainWaterLook>();
        return waterLook;
    }

    /// <summary>Материал воды.</summary>
    public Material WaterMaterial()
    {
        // The override is returned as it is: no counter, no camera-texture check, and OnDestroy
        // never destroys it.
        if (waterMaterialOverride != null)
            return waterMaterialOverride;
        // Camera textures are ensured only when the cached material is the controller's own; the
        // placeholder skips this.
        if (waterMaterial != null)
        {
            // Материал контроллера: убедиться, что текстуры камеры готовы.
            if (waterLook != null && waterMaterial == waterLook.material)
                waterLook.EnsureCameraTextures();
            return waterMaterial;
        }
        // WaterLook() may add the component here. If GetMaterial returns null, the untextured
        // placeholder below is used with smoothness 0.92.
        Material w = WaterLook().GetMaterial();
        if (w != null) waterMaterial = w;
        if (waterMaterial == null)
        {
            waterMaterial = NewLit("Terrain Water (placeholder)");
            SetMap(waterMaterial, null, waterColor, 0.92f);
            waterMaterial.name = "Terrain Water";
        }
        materialsMade++;
        return waterMaterial;
    }

    public Material BallastMaterial()
    {
        if (ballastMaterial != null) return ballastMaterial;
        if (ballastMap == null) ballastMap = MakeStones(256, ballastColor, 7);
        ballastMaterial = NewLit("Rail Ballast");
        SetMap(ballastMaterial, ballastMap, Color.white, 0.05f);
        materialsMade++;
        return ballastMaterial;
    }

    public Material TieMaterial()
    {
        if (tieMaterial != null) return tieMaterial;
        if (tieMap == null) tieMap = MakeWood(256, tieColor, 13);
        tieMaterial = NewLit("Rail Ties");
        SetMap(tieMaterial, tieMap, Color.white, 0.12f);
        materialsMade++;
        return tieMaterial;
    }

    public Material RailMaterial()
    {
        if (railMaterial != null) return railMaterial;
        if (concreteMap == null) concreteMap = MakeConcrete(256);
        railMaterial = NewLit("Rail Steel");
        // Rail steel reuses the concrete texture, tinted by railColor × 1.4, which is (0.504,
        // 0.378, 0.294) with the defaults. _Metallic is set after SetMap because SetMap resets it
        // to 0.
        SetMap(railMaterial, concreteMap, railColor * 1.4f, 0.45f);
        if (railMaterial.HasProperty("_Metallic")) railMaterial.SetFloat("_Metallic", 0.55f);
        materialsMade++;
        return railMaterial;
    }

    /// <summary>Щебень основания: ячеистый узор (расстояние до двух
    /// ближайших точек) с разбросом яркости камней, зерном и редкими
    /// тёплыми проблесками.</summary>
    public Texture2D MakeStones(int size, Color baseC, int seed)
    {
        // The final true allocates a mip chain, which Apply(true) fills in later.
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
        tex.name = "Rail Ballast";
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        Color32[] pixels = new Color32[size * size];
        // The tile is 24 cells across, so sx and sy run from 0 up to 24, and each cell holds one
        // jittered stone centre.
        int cells = 24;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float sx = x * cells / (float)size;
                float sy = y * cells / (float)size;
                int cx = Mathf.FloorToInt(sx);
                int cy = Mathf.FloorToInt(sy);
                // The farthest candidate centre in the 3×3 block lies less than 2 cells away on
                // each axis, so its squared distance is below 8. The starting value 9 therefore
                // acts as infinity.
                float d1 = 9f;
                float d2 = 9f;
                int near = 0;
                for (int oy = -1; oy <= 1; oy++)
                {
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        int wx = cx + ox;
                        int wy = cy + oy;
                        // The cell index is wrapped only for hashing, so cell −1 gets the same
                        // jitter as cell 23 and the pattern tiles. Distances still use the
                        // unwrapped wx and wy.
                        int hx = ((wx % cells) + cells) % cells;
                        int hy = ((wy % cells) + cells) % cells;
                        float fx2 = wx + Hash(hx, hy, seed);
                        float fy2 = wy + Hash(hx, hy, seed + 1);
                        float dd = (sx - fx2) * (sx - fx2) + (sy - fy2) * (sy - fy2);
                        // d1 and d2 hold the nearest and second-nearest squared distances. near
                        // identifies the nearest cell as hx*131+hy, which is unique because hy
                        // stays below 24.
                        if (dd < d1) { d2 = d1; d1 = dd; near = hx * 131 + hy; } else if (dd < d2) d2 = dd;
                    }
                }
                // edge is 0 on a border between two stones and reaches 1 once the gap between the
                // two distances is 0.25. A gap of 0.1 gives edge 0.4, so the factor is 0.35 + 0.26
                // = 0.61, which darkens the crevice.
                float edge = Mathf.Clamp01((Mathf.Sqrt(d2) - Mathf.Sqrt(d1)) * 4f);
                // h is a per-stone brightness from 0.75 to 1.25, fill is ±0.06 of per-pixel grain,
                // and roughly one stone in five gets a glint of +0.08 red and +0.04 green.
                float h = 0.75f + 0.5f * Hash(near, 3, seed);
                float fill = (Hash(x, y, seed + 9) - 0.5f) * 0.12f;
                float glint = Hash(near, 5, seed) > 0.8f ? 0.08f : 0f;
                Color c = baseC * (h * (0.35f + 0.65f * edge) + fill)
                    + new Color(glint, glint * 0.5f, 0f, 0f);
                pixels[y * size + x] = new Color32(To8(c.r), To8(c.g), To8(c.b), 255);
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply(true);
        return tex;
    }

    /// <summary>Доски шпал: шум растянут вдоль волокон; слоистость,
    /// сучки, мелкое зерно.</summary>
    public Texture2D MakeWood(int size, Color baseC, int seed)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
        tex.name = "Rail Ties";
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // The noise is stretched along V: 4 cells across U and 32 along V, with matching
                // periods so that both axes tile.
                float grain = Fbm(x * 4f / size, y * 32f / size, 4, 32, seed);
                float layers = Mathf.Sin(y * 0.35f + grain * 6f) * 0.06f;
                // Hashing x/6 makes each knot 6 pixels wide along U. About 1.5 % of these runs are
                // darkened by 0.25.
                float knot = Hash(x / 6, y, seed + 3) > 0.985f ? -0.25f : 0f;
                float v = 0.85f + (grain - 0.5f) * 0.4f + layers + knot
                    + (Hash(x, y, seed + 5) - 0.5f) * 0.06f;
                Color c = baseC * v;
                pixels[y * size + x] = new Color32(To8(c.r), To8(c.g), To8(c.b), 255);
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply(true);
        return tex;
    }

    /// <summary>Материал асфальта для раскладки дороги (кэш по ключу).</summary>
    public Material AsphaltMaterial(TerrainRoad r)
    {
        string key = LayoutKey(r);
        Material m;
        // A missing or destroyed material is rebuilt. Its texture comes through AsphaltTexture's
        // own cache, so a live texture is reused.
        if (asphaltMats.TryGetValue(key, out m) && m != null) return m;
        Texture2D tex = AsphaltTexture(r);
        m = NewLit("Road Asphalt " + key);
        SetMap(m, tex, Color.white, asphaltSmoothness);
        asphaltMats[key] = m;
        materialsMade++;
        return m;
    }

    /// <summary>Текстура асфальта для раскладки дороги (кэш по ключу).</summary>
    public Texture2D AsphaltTexture(TerrainRoad r)
    {
        string key = LayoutKey(r);
        Texture2D tex;
        if (asphaltMaps.TryGetValue(key, out tex) && tex != null) return tex;
        tex = MakeAsphalt(r);
        asphaltMaps[key] = tex;
        asphaltTexturesMade++;
        return tex;
    }

    /// <summary>
    /// Both the URP names (_BaseMap, _BaseColor) and the built-in names (_MainTex, _Color) are
    /// written, so either shader from NewLit works. Metallic is zeroed and the normal map and its
    /// keyword are cleared, so nothing is inherited from the template. A null tex leaves the
    /// material untextured.
    /// </summary>
    private static void SetMap(Material m, Texture2D tex, Color tint, float smooth)
    {
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
        if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
        m.DisableKeyword("_NORMALMAP");
    }

    // ---------------------------------------------------------------- build

    private static Material NewLit(string name)
    {
        // The template is loaded on every call. Each material is a new copy, so later edits do not
        // touch the asset.
        Material src = Resources.Load<Material>(KeeperName);
        if (src == null) src = Resources.Load<Material>(FallbackKeeperName);
        Material m;
        if (src != null) m = new Material(src);
        else
        {
            Shader urp = Shader.Find("Universal Render Pipeline/Lit");
            if (urp == null) urp = Shader.Find("Standard");
            m = new Material(urp);
        }
        m.name = name;
        return m;
    }

    private static float Hash(int x, int y, int seed)
    {
        unchecked
        {
            // unchecked lets the multiplications wrap. The xor-shifts then mix the high bits down,
            // and the low 24 bits divided by 2^24−1 give a value in [0, 1] that is the same for
            // the same inputs.
            int h = x * 374761393 + y * 668265263 + seed * 144269504;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            h = h ^ (int)((uint)h >> 16);
            return (h & 0xffffff) / 16777215f;
        }
    }

    private static float Noise(float x, float y, int periodX, int periodY, int seed)
    {
        int x0 = Mathf.FloorToInt(x);
        int y0 = Mathf.FloorToInt(y);
        float fx = x - x0; float fy = y - y0;
        // Smoothstep 3f²−2f³ removes visible lattice creases in the bilinear blend.
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        // Lattice corners wrap modulo the period, so the noise repeats every period units. With x
        // = period − 0.5, the cell blends lattice points period−1 and 0.
        int ix = ((x0 % periodX) + periodX) % periodX;
        int ix1 = (ix + 1) % periodX;
        int iy = ((y0 % periodY) + periodY) % periodY;
        int iy1 = (iy + 1) % periodY;
        float h00 = Hash(ix, iy, seed);
        float h10 = Hash(ix1, iy, seed);
        float h01 = Hash(ix, iy1, seed);
        float h11 = Hash(ix1, iy1, seed);
        return Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fy);
    }

    private static float Fbm(float x, float y, int px, int py, int seed)
    {
        float v = 0f, amp = 0.5f, sum = 0f;
        // Four octaves double in frequency and period while their amplitude halves (0.5, 0.25,
        // 0.125, 0.0625, summing to 0.9375). Dividing by sum keeps the result in [0, 1], and each
        // octave gets its own seed.
        for (int o = 0; o < 4; o++)
        {
            v += Noise(x, y, px, py, seed + o * 31) * amp;
            sum += amp;
            x *= 2f; y *= 2f; px *= 2; py *= 2;
            amp *= 0.5f;
        }
        return v / sum;
    }

    public Texture2D MakeConcrete(int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
        tex.name = "Bridge Concrete";
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        Color32[] pixels = new Color32[size * size];
        // texel = 16/size makes x*texel span exactly one period across the tile. The seam sine
        // runs exactly 4 cycles per tile, so it also repeats without a break.
        int period = 16;                          // период шума кратен тайлу
        float texel = period / (float)size;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float n = Fbm(x * texel, y * texel, period, period, 11);
                float fine = (Hash(x, y, 5) - 0.5f) * 0.05f;
                float seam = Mathf.Sin(y * Mathf.PI * 2f * 4f / size) * 0.012f;
                // Fixed seeds make the pattern identical on every call; only concreteColor changes
                // the result. About 0.8 % of pixels are dark spots of −0.18, and v stays near 1 ±
                // 0.1.
                float spot = Hash(x, y, 9) > 0.992f ? -0.18f : 0f;
                float v = 1f + (n - 0.5f) * 0.16f + fine + seam + spot;
                Color c = concreteColor * v;
                pixels[y * size + x] = new Color32(To8(c.r), To8(c.g), To8(c.b), 255);
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply(true);
        return tex;
    }

    /// <summary>Текстура асфальта по раскладке r. По U — две половины по
    /// 512 px на ширину покрытия: с разметкой и без неё; по V — один цикл
    /// штриха (dashCycle) с повтором.</summary>
    public Texture2D MakeAsphalt(TerrainRoad r)
    {
        TerrainRoadDesign d = design;
        // Defaults are used when no design is assigned.
        float LaneWidth = d != null ? d.laneWidth : 3.66f;
        float DashCycle = d != null ? d.dashCycle : 12.19f;
        float DashLen = d != null ? d.dashLength : 3.05f;
        float EdgeW = d != null ? d.edgeLineWidth : 0.15f;
        float CenterW = d != null ? d.centerLineWidth : 0.12f;
        float Gap = d != null ? d.centerLineGap : 0.10f;
        int lanes = r.BuiltLanes();
        float sh = Mathf.Max(0f, r.shoulder);
        float PavedW = r.PavedWidth(d);
        float half = PavedW * 0.5f;
        // The 1024 px width holds two 512 px halves, each covering the full paved width: markings
        // on the left and bare surface on the right. U is clamped so that the halves do not bleed
        // into each other.
        int W = 1024;
        // H keeps texels square: one dash cycle at the same density as 512 px per paved width.
        // With a 10.32 m width and a 12.19 m cycle, 6241.28 / 10.32 ≈ 604.8 gives 605, clamped to
        // the range 128–2048.
        int H = Mathf.Clamp(Mathf.RoundToInt(DashCycle * 512f / PavedW), 128, 2048);
        float mpx = PavedW / 512f;
        float ypx = DashCycle / H;
        Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, true);
        tex.name = "Road Asphalt " + LayoutKey(r);
        tex.wrapModeU = TextureWrapMode.Clamp;
        tex.wrapModeV = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 8;
        Color32[] pixels = new Color32[W * H];

        // Краевая линия: по границе обочины, но не ближе 0.30 м к кромке.
        float roadEdge = sh >= 0.3f ? (half - sh) : (half - 0.3f);
        int patch = 32;
        // Noise cells along V get the same metre size as the 32 cells across U, with a minimum of
        // 4. For H 605 this gives 32·605/512 ≈ 37.8, so 38.
        int patchH = Mathf.Max(4, Mathf.RoundToInt(patch * H / 512f));
        // Разметка: положение, вид (0 — белая сплошная, 1 — жёлтая,
        // 2 — белый пунктир), ширина.
        List<float> ms = new List<float>();
        List<int> mk = new List<int>();
        List<float> mw = new List<float>();
        if (!r.IsDirt())
        {
            if (r.IsDivided())
            {
                float mb = d != null ? d.MedianWidth() : 3.05f;
                float mh = mb * 0.5f;
                int lpd = lanes / 2;
                for (int side = -1; side <= 1; side += 2)
                {
                    // On each side of the median there is a yellow line just outside the median's
                    // half width, a white edge line, and lpd−1 white dashes, one lane width apart
                    // from the median. Four lanes give one dash per side.
                    ms.Add(side * (mh + EdgeW * 0.5f)); mk.Add(1); mw.Add(EdgeW);
                    ms.Add(side * roadEdge); mk.Add(0); mw.Add(EdgeW);
                    for (int j = 1; j < lpd; j++)
                    {
                        ms.Add(side * (mh + j * LaneWidth)); mk.Add(2); mw.Add(CenterW);
                    }
                }
            }
            else if (lanes % 2 == 0)
            {
                // Undivided roads with an even lane count get a double yellow centre line: centres
                // at ±(0.10+0.12)/2 = ±0.11 m, leaving a 0.10 m gap between them. White dashes are
                // added at ±j lane widths.
                ms.Add(-roadEdge); mk.Add(0); mw.Add(EdgeW);
                ms.Add(roadEdge); mk.Add(0); mw.Add(EdgeW);
                ms.Add(-(Gap + CenterW) * 0.5f); mk.Add(1); mw.Add(CenterW);
                ms.Add((Gap + CenterW) * 0.5f); mk.Add(1); mw.Add(CenterW);
                for (int j = 1; j < lanes / 2; j++)
                {
                    ms.Add(j * LaneWidth); mk.Add(2); mw.Add(CenterW);
                    ms.Add(-j * LaneWidth); mk.Add(2); mw.Add(CenterW);
                }
            }
            else
            {
                // Odd lane counts run one way: yellow on the left edge, white on the right, and
                // dashes one lane width apart from the left edge. Three lanes give dashes at
                // −roadEdge+L and −roadEdge+2L.
                ms.Add(-roadEdge); mk.Add(1); mw.Add(EdgeW);
                ms.Add(roadEdge); mk.Add(0); mw.Add(EdgeW);
                for (int j = 1; j < lanes; j++)
                {
                    ms.Add(-roadEdge + j * LaneWidth);
                    mk.Add(2); mw.Add(CenterW);
                }
            }
        }
        for (int ty = 0; ty < H; ty++)
        {
            float yc = (ty + 0.5f) * ypx;
            // walk is 1 while the row centre lies inside [0, DashLen] and blends over half a texel
            // at each end. With ypx 0.02 and yc = DashLen+0.005, it gives 0.25.
            float walk = Mathf.Clamp01((DashLen - yc) / ypx + 0.5f) * Mathf.Clamp01(yc / ypx + 0.5f);
            for (int tx = 0; tx < W; tx++)
            {
                // txm repeats the same pavement noise in both halves, so they differ only by the
                // markings. xm runs from −half to +half metres.
                int txm = tx % 512;
                bool basement = tx < 512;
                float xm = (txm + 0.5f) * mpx - half;
                float nvs = Fbm(txm * patch / 512f, ty * patchH / (float)H,
                    patch, patchH, 3);
                float fa = Hash(txm, ty, 17) - 0.5f;
                float specko = Hash(txm, ty, 23) > 0.985f ? 0.10f : 0f;
                // Две слабые светлые колеи в каждой полосе движения.
                float lanePos = Mathf.Repeat(xm + half - sh, LaneWidth) / LaneWidth;
                float curb = (Mathf.Exp(-Mathf.Pow((lanePos - 0.27f) / 0.08f, 2f))
                    + Mathf.Exp(-Mathf.Pow((lanePos - 0.73f) / 0.08f, 2f))) * 0.03f;
                if (Mathf.Abs(xm) > half - sh) curb = 0f;
                Color cc = asphaltColor * (1f + (nvs - 0.5f) * 0.35f + fa * 0.18f + specko)
                    + new Color(curb, curb, curb, 0f);
                // Dirt replaces the asphalt colour entirely. Puddles cover about 7 % of 2×2
                // blocks, and grit turns the wheel tracks darker instead of lighter.
                if (r.IsDirt())
                {
                    float puddle = Hash(txm / 2, ty / 2, 29) > 0.93f ? 0.18f : 0f;
                    float grit = -curb * 4f;
                    cc = dirtColor * (1f + (nvs - 0.5f) * 0.45f + fa * 0.25f
                        + puddle + grit);
                }
                if (basement)
                {
                    // Половина с разметкой: линии поверх покрытия
                    float br = -1f;
                    for (int k = 0; k < ms.Count; k++)
                    {
                        // cov is the antialiased share of the texel covered by a line of width mw.
                        // With width 0.15, mpx 0.02 and the texel centre 0.08 m from the line,
                        // (0.075−0.08)/0.02+0.5 gives 0.25.
                        float cov = Mathf.Clamp01((mw[k] * 0.5f - Mathf.Abs(xm - ms[k])) / mpx + 0.5f);
                        if (cov <= 0f) continue;
                        if (mk[k] == 2) cov *= walk;       // пунктир
                        if (cov <= 0f) continue;
                        // Paint wear (0.82–1.0) is computed once per texel and only when some line
                        // touches it. Lines blend in list order, so a later line paints over an
                        // earlier one.
                        if (br < 0f)
                            br = 0.82f + 0.18f * Fbm(txm * 64f / 512f,
                                ty * patchH * 2f / H, 64, patchH * 2, 41);
                        Color pc = mk[k] == 1 ? yellowPaint : whitePaint;
                        cc = Color.Lerp(cc, pc, cov * br);
                    }
                }
                pixels[ty * W + tx] = new Color32(To8(cc.r), To8(cc.g), To8(cc.b), 255);
            }
        }

        tex.SetPixels32(pixels);
        tex.Apply(true);
        return tex;
    }

    private static byte To8(float v)
    {
        // Channels above 1, for example from the glint or speck terms, saturate at 255.
        return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
    }

    void OnDestroy()
    {
        foreach (KeyValuePair<string, Material> kv in asphaltMats)
            if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
        foreach (KeyValuePair<string, Texture2D> kv in asphaltMaps)
            if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
        if (concreteMaterial != null) UnityEngine.Object.Destroy(concreteMaterial);
        if (ballastMaterial != null) UnityEngine.Object.Destroy(ballastMaterial);
        // A water material that is the controller's own is left for the controller to release.
        if (waterMaterial != null && (waterLook == null || waterMaterial != waterLook.material)) UnityEngine.Object.Destroy(waterMaterial);
        if (tieMaterial != null) UnityEngine.Object.Destroy(tieMaterial);
        if (railMaterial != null) UnityEngine.Object.Destroy(railMaterial);
        if (ballastMap != null) UnityEngine.Object.Destroy(ballastMap);
        if (tieMap != null) UnityEngine.Object.Destroy(tieMap);
        if (concreteMap != null) UnityEngine.Object.Destroy(concreteMap);
    }
}
