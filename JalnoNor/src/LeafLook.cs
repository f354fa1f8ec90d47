using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Snow LEAVES mode - tea-leaf litter on a snow bed.
///
/// Renders the litter tile, the side mold and the loose-leaf atlas (colour,
/// height, gloss and normals) for the current seed and age, and pushes them
/// into the tile textures and the shared loose-leaf material.
///
/// The free look controls: AGE goes green tea -> oxidised black tea, SIZE scales
/// how big each leaf is, LOOSE how thick the pile is and LUMPS gathers it unevenly.
///
/// The maps are rendered on a worker thread; the finished result is picked up
/// in Update and the owning SnowLook regenerates from it.
/// </summary>
public class LeafLook : MonoBehaviour
{
    // Tile maps hold ~LeavesPerTile overlapping leaves, so one tile shows ~15 leaves
    // rather than a handful stretched thin. 1024 on the tile, 512 on the usually
    // smaller sides, and a shared 512 loose-leaf atlas.
    public const int TopMapSize = 1024;
    public const int SideMapSize = 512;
    public const int AtlasSize = 512;
    public const float LeavesPerTile = 15f;

    // SIZE slider clamp around the default leaf (leafSize = 0.012).
    public const float LeafSizeMin = 0.002f;
    public const float LeafSizeMax = 0.05f;

    public float age = 0.35f;     // 0 = green tea leaf .. 1 = oxidised black tea
    public float leafSize = 0.012f;
    public float loose = 0.6f;    // litter depth
    public float lumps = 0.5f;    // pile irregularity
    public int seed = 1;
    public int maxLeaves = 3000;

    // Leaf silhouette type per atlas cell.
    public int[] atlasTypes = (int[])LeafLitterPattern.AtlasTypes.Clone();

    public Material looseMaterial;
    public Texture2D atlasAlbedo;
    public Texture2D atlasNormal;
    public Texture2D atlasMetalGloss;
    public int regenerations;   // how many times the tile maps were rebuilt (verification)

    // Milliseconds of the last worker render of the per-leaf height/colour fields.
    public int lastRenderMs;
    // Set by SnowLook around an off-main-thread map repaint.
    public SnowLook owner;
    public bool drawing;

    const string KeyAge = "smp.snow.leaf.age";
    const string KeySize = "smp.snow.leaf.size";
    const string KeyLoose = "smp.snow.leaf.loose";
    const string KeyLumps = "smp.snow.leaf.lumps";
    const string KeySeed = "smp.snow.leaf.seed";

    // Rendered maps in use.
    Color[] topAlb;
    Color[] sideAlb;
    Color[] atlasAlb;
    float[] topH;
    float[] topGloss;
    float[] sideH;
    float[] sideGloss;
    float[] atlasH;
    float[] atlasGloss;
    Color32[] topNrm;
    Color32[] sideNrm;
    Color32[] atlasNrm;
    int pixelVersion;

    // Worker render in flight and its results.
    Task job;
    int jobSeed;
    float jobAge;
    Color[] jTopAlb;
    Color[] jSideAlb;
    Color[] jAtlasAlb;
    float[] jTopH;
    float[] jTopGloss;
    float[] jSideH;
    float[] jSideGloss;
    float[] jAtlasH;
    float[] jAtlasGloss;
    Color32[] jTopNrm;
    Color32[] jSideNrm;
    Color32[] jAtlasNrm;
    int jobMs;

    int cachedSeed = int.MinValue;
    float cachedAge = -1f;
    int pushedAtlasVersion = -1;
    float pushedAtlasRough = -1f;

    void Awake()
    {
        LoadOptions();
    }

    // SnowLook reads these through accessors.
    public void LoadOptions()
    {
        // Stored values are clamped on load, so a hand-edited or stale preference can never push
        // age, looseness or lumps outside 0..1 or the leaf size outside its slider range.
        age = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyAge, age));
        leafSize = Mathf.Clamp(PlayerPrefs.GetFloat(KeySize, leafSize), LeafSizeMin, LeafSizeMax);
        loose = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyLoose, loose));
        lumps = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyLumps, lumps));
        seed = PlayerPrefs.GetInt(KeySeed, seed);
    }

    public void SaveOptions()
    {
        PlayerPrefs.SetFloat(KeyAge, age);
        PlayerPrefs.SetFloat(KeySize, leafSize);
        PlayerPrefs.SetFloat(KeyLoose, loose);
        PlayerPrefs.SetFloat(KeyLumps, lumps);
        PlayerPrefs.SetInt(KeySeed, seed);
    }

    /// <summary>A different heap and clump arrangement each press.</summary>
    public void Reseed()
    {
        // The multiply wraps in unchecked int arithmetic and the mask clears the sign bit, so the
        // seed stays non-negative; a zero result is bumped to 1.
        seed = seed * 1103515245 + 12345 & int.MaxValue;
        if (seed == 0) seed = 1;
        SaveOptions();
    }

    /// <summary>
    /// Fraction of one tile one leaf covers along its major axis - the SIZE
    /// slider in tile units.
    /// </summary>
    public float TileFraction() { return Mathf.Clamp(leafSize, LeafSizeMin, LeafSizeMax) * LeavesPerTile; }

    /// <summary>Colour of a leaf at this age: green tea -> oxidised black tea.</summary>
    public Color BaseColor()
    {
        Color fresh = new Color(0.78f, 0.52f, 0.2f, 1f);
        Color aged = new Color(0.45f, 0.31f, 0.17f, 1f);   // oxidised leaf
        return Color.Lerp(fresh, aged, age);
    }

    /// <summary>Smoothness multiplier for a roughness setting (rough = less gloss).</summary>
    public static float GlossScale(float rough)
    {
        return Mathf.Lerp(1.6f, 0.4f, Mathf.Clamp01(rough));
    }

    /// <summary>Flat equivalent (1 - 0.24*gloss) of the tile/fallen roughness mix.</summary>
    public float AverageRoughness(float rough) { return Mathf.Clamp01(1f - 0.24f * GlossScale(rough)); }

    /// <summary>True when the per-leaf height/colour fields match the current seed/age.</summary>
    public bool PixelsReady()
    {
        // Age is compared with a small tolerance because slider floats rarely match exactly after
        // a save and reload.
        return topAlb != null && cachedSeed == seed && Mathf.Abs(cachedAge - age) < 0.0001f;
    }

    /// <summary>
    /// Queue a render on a worker thread. SetPixels (the main-thread cost
    /// this replaces) needs Unity engine texture data, so the worker computes
    /// plain arrays and the finished job is uploaded in Update.
    /// </summary>
    void EnsurePixels()
    {
        // Only one render runs at a time; a seed or age change while a job is in flight is picked
        // up when Update finishes that job and calls back here.
        if (PixelsReady() || job != null) return;
        // Seed, age and the atlas types are copied before the task starts so the worker never
        // reads fields the main thread may change mid-render.
        int sd = seed;
        float ag = age;
        int[] types = (int[])atlasTypes.Clone();
        jobSeed = sd;
        jobAge = ag;
        drawing = true;
        job = Task.Run(() =>
        {
            Stopwatch sw = Stopwatch.StartNew();
            int n = TopMapSize, mn = SideMapSize, an = AtlasSize;
            // The tile span is the pixel width of one leaf slot, 1024 / 15, about 68 pixels.
            float span = n / LeavesPerTile;
            Color[] tc = new Color[n * n]; float[] th = new float[n * n]; float[] tg = new float[n * n];
            Color[] sc = new Color[mn * mn]; float[] sh = new float[mn * mn]; float[] sg = new float[mn * mn];
            Color[] ac = new Color[an * an]; float[] ah = new float[an * an]; float[] ag2 = new float[an * an];
            LeafLitterPattern.RenderLitter(n, sd, ag, span, 3f, tc, th, tg);
            // The side and atlas use offset seeds so they do not repeat the tile's leaf layout.
            LeafLitterPattern.RenderMold(mn, sd + 17, ag, mn / LeavesPerTile, sc, sh, sg);
            LeafLitterPattern.RenderAtlas(an, sd + 31, ag, types, ac, ah, ag2);
            // Normals from the finished heightfields (shared helper), the atlas
            // gradient wrapping so the cell edges don't seam.
            Color32[] tn = LeafLitterPattern.NormalsFromHeight(n, th, 9f);
            Color32[] sn = LeafLitterPattern.NormalsFromHeight(mn, sh, 7f);
            Color32[] ao = LeafLitterPattern.AtlasNormals(an, ah, 6f);
            // Results are written to the j-prefixed fields only at the very end; Update reads them
            // after IsCompleted, which orders the writes before the reads.
            jTopAlb = tc; jTopH = th; jTopGloss = tg; jTopNrm = tn;
            jSideAlb = sc; jSideH = sh; jSideGloss = sg; jSideNrm = sn;
            jAtlasAlb = ac; jAtlasH = ah; jAtlasGloss = ag2; jAtlasNrm = ao;
            jobMs = (int)sw.ElapsedMilliseconds;
        });
    }

    void Update()
    {
        if (job == null || !job.IsCompleted) return;
        // The job is cleared before anything else so EnsurePixels below, or one reached through
        // Regenerate, can start a fresh render.
        Task done = job;
        job = null;
        drawing = false;
        if (done.IsFaulted)
        {
            UnityEngine.Debug.LogWarning(
                "[LeafLook] leaf maps could not be drawn: " +
                (done.Exception != null ? done.Exception.GetBaseException().Message : "unknown"));
            // mark it handled so the same seed/age is not retried every frame
            cachedSeed = jobSeed;
            cachedAge = jobAge;
            return;
        }
        // The whole set is swapped in together so the colour, height, gloss and normal arrays
        // always come from the same render.
        topAlb = jTopAlb; topH = jTopH; topGloss = jTopGloss; topNrm = jTopNrm;
        sideAlb = jSideAlb; sideH = jSideH; sideGloss = jSideGloss; sideNrm = jSideNrm;
        atlasAlb = jAtlasAlb; atlasH = jAtlasH; atlasGloss = jAtlasGloss; atlasNrm = jAtlasNrm;
        cachedSeed = jobSeed;
        cachedAge = jobAge;
        lastRenderMs = jobMs;
        // Bumping the version makes GetLooseMaterial re-upload the atlas on its next call.
        pixelVersion++;
        // if leaves mode is still on, rebuild the tile maps from the new pixels
        if (owner != null && owner.IsLeaves()) owner.Regenerate();
        else EnsurePixels();
    }

    void PushFlat(Texture2D alb, Texture2D nrm, Texture2D mg)
    {
        // Fills the textures with one colour so the surface has a plausible look while the first
        // render is still running or after it failed.
        if (alb == null || nrm == null || mg == null) return;
        Color32 baseCol = BaseColor();
        Color32 flatNrm = new Color32(128, 128, 255, 255);
        Color32 glossy = new Color32(0, 0, 0, 40);
        FillTex(alb, baseCol);
        FillTex(nrm, flatNrm);
        FillTex(mg, glossy);
    }

    static void FillTex(Texture2D t, Color32 c)
    {
        Color32[] px = new Color32[t.width * t.height];
        for (int i = 0; i < px.Length; i++) px[i] = c;
        t.SetPixels32(px);
        // Mipmaps are rebuilt and the CPU copy is kept, which BuildLooseRoughnessMap needs when it
        // reads the pixels back.
        t.Apply(true, false);
    }

    /// <summary>A tile lump, fitted with the leaf shapes.</summary>
    public void FillTop(Texture2D alb, Texture2D nrm, Texture2D mg, float rough)
    {
        EnsurePixels();
        if (topAlb == null) { PushFlat(alb, nrm, mg); return; }
        Push(alb, nrm, mg, topAlb, topNrm, topGloss, rough);
        // Counts only real map uploads; the flat fallback does not increment it.
        regenerations++;
    }

    /// <summary>The drift's side skin - the undercut.</summary>
    public void FillSide(Texture2D alb, Texture2D nrm, Texture2D mg, float rough)
    {
        EnsurePixels();
        if (sideAlb == null) { PushFlat(alb, nrm, mg); return; }
        Push(alb, nrm, mg, sideAlb, sideNrm, sideGloss, rough);
    }

    /// <summary>
    /// The shared loose-leaf material, sampling the loose-leaf atlas so single
    /// leaves show as themselves instead of repeating a full litter tile.
    /// </summary>
    public Material GetLooseMaterial(float rough)
    {
        EnsurePixels();
        int n = AtlasSize;
        if (atlasAlbedo == null) atlasAlbedo = MakeTex("LooseLeaves_baseColor", false, n, TextureWrapMode.Clamp);
        if (atlasNormal == null) atlasNormal = MakeTex("LooseLeaves_normal", true, n, TextureWrapMode.Clamp);
        if (atlasMetalGloss == null) atlasMetalGloss = MakeTex("LooseLeaves_metalGloss", true, n, TextureWrapMode.Clamp);
        if (atlasAlb == null)
        {
            // The -2 marker records that the flat placeholder is already on the atlas, so it is
            // not refilled on every call while the render is pending.
            if (pushedAtlasVersion != -2)
            {
                PushFlat(atlasAlbedo, atlasNormal, atlasMetalGloss);
                pushedAtlasVersion = -2;
            }
        }
        else if (pushedAtlasVersion != pixelVersion || Mathf.Abs(pushedAtlasRough - rough) > 0.0001f)
        {
            Push(atlasAlbedo, atlasNormal, atlasMetalGloss, atlasAlb, atlasNrm, atlasGloss, rough);
            pushedAtlasVersion = pixelVersion;
            pushedAtlasRough = rough;
        }
        if (looseMaterial == null)
        {
            Material lit = Resources.Load<Material>("SnowLit");
            if (lit != null) looseMaterial = new Material(lit);
            else
            {
                Shader sh = Shader.Find("Universal Render Pipeline/Lit");
                // The built-in Standard shader is the last fallback when neither the SnowLit
                // resource nor the URP Lit shader is present.
                if (sh == null) sh = Shader.Find("Standard");
                looseMaterial = new Material(sh);
            }
            looseMaterial.name = "LooseLeaves";
        }
        Bind(looseMaterial, atlasAlbedo, atlasNormal, atlasMetalGloss);
        // Cull 0 turns off back-face culling so both sides of a curled loose leaf draw.
        if (looseMaterial.HasProperty("_Cull")) looseMaterial.SetFloat("_Cull", 0f);
        looseMaterial.doubleSidedGI = true;
        return looseMaterial;
    }

    /// <summary>The shared loose-leaf material as it stands, without rebuilding it.</summary>
    public Material CurrentLooseMaterial() { return looseMaterial; }

    /// <summary>Wire albedo + normal + metallic/gloss, filling BOTH mode layouts.</summary>
    public static void Bind(Material m, Texture2D alb, Texture2D nrm, Texture2D mg)
    {
        // Both the URP names and the legacy Standard names are set, so the same textures show
        // whichever shader the material ended up with.
        m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        m.SetTexture("_BaseMap", alb);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", alb);
        m.SetTexture("_BumpMap", nrm);
        m.SetFloat("_BumpScale", 1f);
        m.EnableKeyword("_NORMALMAP");
        m.SetTexture("_MetallicGlossMap", mg);
        m.EnableKeyword("_METALLICSPECGLOSSMAP");
        m.SetFloat("_Metallic", 0f);
        // Smoothness 1 leaves the gloss map's alpha as the only source of smoothness.
        m.SetFloat("_Smoothness", 1f);        // alpha wins; matches the baked look
        if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 1f);
    }

    /// <summary>
    /// Linear roughness of the loose-leaf atlas (white = rough), derived from the
    /// metallic/gloss map's smoothness alpha.
    /// </summary>
    public Texture2D BuildLooseRoughnessMap()
    {
        if (atlasMetalGloss == null) return null;
        Color32[] mg = atlasMetalGloss.GetPixels32();
        Color32[] outP = new Color32[mg.Length];
        for (int i = 0; i < mg.Length; i++)
        {
            // Example: smoothness alpha 200 becomes roughness 55.
            byte r = (byte)(255 - mg[i].a);        // smoothness alpha -> linear roughness
            outP[i] = new Color32(r, r, r, 255);
        }
        // The map is created linear and without mipmaps; the caller owns it and must destroy it.
        Texture2D r2 = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, false, true);
        r2.name = "LooseLeaves_roughness";
        r2.SetPixels32(outP);
        r2.Apply(false, false);
        return r2;
    }

    // --- internals ---

    static void Push(Texture2D alb, Texture2D nrm, Texture2D mg, Color[] colors, Color32[] normals,
                     float[] gloss, float rough)
    {
        if (alb == null || nrm == null || mg == null) return;
        // The arrays and all three textures must have the same pixel count; a mismatch, such as a
        // tile texture sized differently from the rendered map, is skipped with a warning rather
        // than throwing in SetPixels32.
        int n = colors.Length;
        if (alb.width * alb.height != n || nrm.width * nrm.height != n || mg.width * mg.height != n)
        {
            UnityEngine.Debug.LogWarning("[LeafLook] texture size does not match the leaf maps - skipped.");
            return;
        }
        float gs = GlossScale(rough);
        Color32[] aCols = new Color32[n];
        Color32[] mCols = new Color32[n];
        for (int i = 0; i < n; i++)
        {
            aCols[i] = colors[i];
            // Example: gloss 0.5 at rough 0 scales to 0.8 and is stored as alpha 204; anything
            // over 1 is clamped.
            float sm = Mathf.Clamp01(gloss[i] * gs);
            mCols[i] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(sm * 255f));
        }
        alb.SetPixels32(aCols);
        alb.Apply(true, false);
        nrm.SetPixels32(normals);
        nrm.Apply(true, false);
        mg.SetPixels32(mCols);
        mg.Apply(true, false);
    }

    /// <summary>One square RGBA32 map with mipmaps for a leaf tile or atlas.</summary>
    public static Texture2D MakeTex(string name, bool linear, int size, TextureWrapMode wrap)
    {
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, true, linear);
        t.name = name;
        t.wrapMode = wrap;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 4;
        return t;
    }

    void OnDestroy()
    {
        // Only the atlas textures and the material created here are destroyed; the tile textures
        // passed to FillTop and FillSide belong to the caller.
        if (atlasAlbedo != null) Destroy(atlasAlbedo);
        if (atlasNormal != null) Destroy(atlasNormal);
        if (atlasMetalGloss != null) Destroy(atlasMetalGloss);
        if (looseMaterial != null) Destroy(looseMaterial);
    }
}
