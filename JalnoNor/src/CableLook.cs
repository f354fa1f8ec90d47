using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using JalnoNor.Export;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// The cable material pipeline.
///
/// Cables sit on a copy of the VineBarkLit keeper material with _BaseMap at 1x1
/// scale. Every map is composed on the CPU into three shared textures (base colour,
/// normal, metal/smoothness).
///
/// Sources per output, in priority order: the image slots (normal / height /
/// roughness / metal / packed), then a custom tile, then the procedural pattern for
/// the cable's kind, pattern and colour. Each source is built once into a cached
/// layer keyed by its inputs and map size, so switching back to an earlier colour
/// or image is free.
///
/// Materials are single-sided (cull back).
/// </summary>
public class CableLook : MonoBehaviour
{
    public const string KeeperName = "VineBarkLit";
    public const string FallbackKeeperName = "SnowLit";

    public int materialsMade;
    public int mapSetsMade;
    public int layersMade;
    public int lastMixMs;
    public int lastLayerMs;
    private int useCounter;

    /// <summary>
    /// Base map resolution. Raised by SizeFor to the largest loaded image edge
    /// (power of two, capped at maxImageMapSize).
    /// </summary>
    public int mapSize = 256;
    public int maxImageMapSize = 1024;
    /// <summary>In-memory layer cache size (LRU). Bigger is cheaper to recolour; each
    /// layer is four (S*S) arrays. 10 holds the 9 standard tile colours + a patterned
    /// cable's layer with room left, at ~1 MB per layer at 256.</summary>
    public int maxLayers = 10;
    public string lastTileProblem = "";
    /// <summary>Which source filled each of a cable's four outputs this build, for the
    /// descriptor line ("color=tile normal=pattern rough=image metal=image").</summary>
    public string lastSources = "";

    private readonly Dictionary<string, Texture2D> tiles = new Dictionary<string, Texture2D>();
    private readonly Dictionary<string, CableMapSource> layers = new Dictionary<string, CableMapSource>();

    public Texture2D Tile(string path)
    {
        // Shared, never written: its pixels are only read INTO the maps
        return Image(path, false);
    }

    /// <summary>A user image as a map. Shared and cached by (path, colour space);
    /// linear = data (normal/roughness/metal), otherwise colour.</summary>
    public Texture2D Image(string path, bool linear)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // The prefix keeps the linear (data) and sRGB (colour) decodes of the same file as
        // separate entries, since the same path can be loaded both ways.
        string key = (linear ? "L|" : "S|") + path;
        Texture2D t;
        // A destroyed Texture2D compares equal to null in Unity, so a stale entry falls through
        // and the file is loaded again, overwriting that key.
        if (tiles.TryGetValue(key, out t) && t != null) return t;

        // This is cleared only on the load path. A cache hit leaves the previous problem text in
        // place.
        lastTileProblem = "";
        if (!File.Exists(path))
        {
            lastTileProblem = "image not found: " + path;
            return null;
        }
        // Through the shared decoder so the common image formats all load
        t = ImageFileLoader.Load(path, linear, false);
        if (t == null)
        {
            lastTileProblem = ImageFileLoader.LastError;
            return null;
        }
        t.name = Path.GetFileNameWithoutExtension(path);
        tiles[key] = t;
        return t;
    }

    /// <summary>
    /// A fresh keeper copy with white tint and unit base-map scale. Resources
    /// first (VineBarkLit, then SnowLit); without a keeper, URP Lit or Standard.
    /// </summary>
    public Material TubeMaterial(string name)
    {
        Material keep = Resources.Load<Material>(KeeperName);
        // The fallback keeper is tried only when VineBarkLit is absent from Resources.
        if (keep == null) keep = Resources.Load<Material>(FallbackKeeperName);
        Material m;
        if (keep != null)
        {
            m = new Material(keep);
        }
        else
        {
            // A hand-placed scene with no keeper still works: Lit from the
            // shader library, full brightness.
            UnityEngine.Debug.LogWarning("[CableLook] Resources/VineBarkLit.mat is missing - built players may strip the normal-map variant.");
            Shader s = Shader.Find("Universal Render Pipeline/Lit");
            if (s == null) s = Shader.Find("Standard");
            m = new Material(s);
        }
        m.name = string.IsNullOrEmpty(name) ? "Cable" : name;
        m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        m.SetTextureScale("_BaseMap", Vector2.one);
        m.SetTextureOffset("_BaseMap", Vector2.zero);
        // single-sided: cull back faces
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 2f);
        materialsMade++;
        return m;
    }

    /// <summary>Cable map resolution: the base size, raised to the largest loaded
    /// image edge (power of two, capped at maxImageMapSize) so a high-res image
    /// keeps its detail in every slot.</summary>
    public int SizeFor(CableData d)
    {
        // The base size is held to 16..2048 before any image can raise it.
        int S = Mathf.Clamp(mapSize, 16, 2048);
        int most = 0;
        most = Mathf.Max(most, Width(d.customTile, false));
        most = Mathf.Max(most, Width(d.normalImage, true));
        most = Mathf.Max(most, Width(d.heightImage, true));
        most = Mathf.Max(most, Width(d.roughImage, true));
        most = Mathf.Max(most, Width(d.metalImage, true));
        most = Mathf.Max(most, Width(d.packedImage, true));
        // Worked example: with mapSize 256 and a 1500 px image, ClosestPowerOfTwo gives 1024
        // (nearer than 2048) and the cap is Max(256, 1024), so S is 1024. Because the cap is
        // Max(S, maxImageMapSize), a small maxImageMapSize can never push S below the base size.
        // An image edge no larger than S leaves S unchanged.
        if (most > S) S = Mathf.Min(Mathf.ClosestPowerOfTwo(most), Mathf.Max(S, maxImageMapSize));
        return S;
    }

    int Width(string path, bool linear)
    {
        Texture2D t = Image(path, linear);
        return t != null ? Mathf.Max(t.width, t.height) : 0;
    }

    /// <summary>
    /// Fill a cable's three shared maps (allocating them at SizeFor the first time),
    /// from cached layers. Returns the mean roughness actually written.
    /// </summary>
    public float MakeMaps(CableData d, string stem, ref Texture2D baseMap, ref Texture2D normalMap,
                          ref Texture2D msMap, out float avgMetal)
    {
        int S = SizeFor(d);
        CableMapSource color, normal, rough, metal;
        Pick(d, S, out color, out normal, out rough, out metal);

        int len = S * S;
        var baseMem = new Color32[len];
        var normMem = new Color32[len];
        var msMem = new Color32[len];
        // Mix fills all three arrays before any texture is written, so a map set is uploaded only
        // once it is complete.
        float usedRough = Mix(d, S, color, normal, rough, metal, baseMem, normMem, msMem, out avgMetal);

        baseMap = Fill(baseMap, stem + "_baseColor", S, false, baseMem);
        normalMap = Fill(normalMap, stem + "_normal", S, true, normMem);
        msMap = Fill(msMap, stem + "_metalSmooth", S, true, msMem);

        mapSetsMade++;
        return usedRough;
    }

    /// <summary>Without writing anything: the chosen source maps' own mean roughness
    /// and metal, for the live numbers panel. Cheap: the layers are cached.</summary>
    public void SourceMeans(CableData d, out float rough, out float metal)
    {
        // These are the defaults shown for a null cable: mid roughness and no metal.
        rough = 0.5f; metal = 0f;
        if (d == null) return;
        int S = SizeFor(d);
        CableMapSource color, normal, roughSrc, metalSrc;
        Pick(d, S, out color, out normal, out roughSrc, out metalSrc);
        if (roughSrc != null) rough = roughSrc.roughMean;
        if (metalSrc != null) metal = metalSrc.metalMean;
    }

    /// <summary>
    /// Choose a layer for each output plane - which source fills colour / normal /
    /// roughness / metal:
    ///  - colour: the tile, otherwise the pattern,
    ///  - normal: normal image, then height image, then the colour source,
    ///  - roughness / metal: their own image, then the packed image, then the
    ///    colour source.
    /// </summary>
    void Pick(CableData d, int S,
              out CableMapSource colorSrc, out CableMapSource normalSrc,
              out CableMapSource roughSrc, out CableMapSource metalSrc)
    {
        var why = new System.Text.StringBuilder();

        // ---------------- colour: tile > pattern ----------------------------
        CableMapSource color = null;
        Texture2D tile = Tile(d.customTile);
        if (tile != null)
        {
            // S is in every layer key because the layer arrays are sized S*S. The same source at a
            // new map size must build a new layer.
            string tk = "tile|" + d.customTile + "|" + S;
            color = Layer(tk, S, l => TileLayer(l, tile));
            why.Append("color=tile");
        }
        else
        {
            Color paint = d.TubeColor;
            // The paint colour is part of the key, so each colour is built once. Switching back to
            // an earlier colour returns its cached layer without rebuilding.
            string pk = "pat|" + d.kind + "|" + d.Pattern + "|" + ColorUtility.ToHtmlStringRGB(paint) + "|" + S;
            color = Layer(pk, S, l => PatternLayer(l, d.kind, d.Pattern, paint));
            why.Append("color=pattern");
        }
        colorSrc = color;

        // ---------------- normal: image > height > pattern -------------------
        normalSrc = null;
        Texture2D nimg = Image(d.normalImage, true);
        bool dx = d.normalDirectX;
        if (nimg != null)
        {
            // The DirectX flag is in the key because it changes the decoded green channel.
            normalSrc = Layer("nrm|" + d.normalImage + "|" + dx + "|" + S, S, l => NormalLayer(l, nimg, dx));
            why.Append(" normal=image");
        }
        else
        {
            Texture2D himg = Image(d.heightImage, true);
            if (himg != null)
            {
                normalSrc = Layer("hgt|" + d.heightImage + "|" + S, S, l => HeightLayer(l, himg));
                why.Append(" normal=height");
            }
        }
        // With no normal or height image, the colour layer's own normals are used. A tile or
        // pattern layer always carries normals through FromMade.
        if (normalSrc == null) { normalSrc = color; why.Append(tile != null ? " normal=tile" : " normal=pattern"); }

        // ---------------- packed maps: rough + metal in one texture, read on the
        // layout's channels; an individual slot below still wins over it ----------
        CableMapSource packed = null;
        Texture2D pimg = Image(d.packedImage, true);
        if (pimg != null)
        {
            int lay = d.packedLayout;
            packed = Layer("pak|" + d.packedImage + "|" + lay + "|" + S, S,
                           l => PackedLayer(l, pimg, (PbrPackedLayout)lay));
        }

        // ---------------- roughness: image > packed > colour tile > pattern ---
        roughSrc = null;
        Texture2D rimg = Image(d.roughImage, true);
        bool gloss = d.roughIsGloss;
        if (rimg != null)
        {
            roughSrc = Layer("rgh|" + d.roughImage + "|" + gloss + "|" + S, S,
                             l => GrayLayer(l, rimg, true, gloss));
            why.Append(" rough=image");
        }
        else if (packed != null && packed.rough != null) { roughSrc = packed; why.Append(" rough=packed"); }
        else { roughSrc = color; why.Append(tile != null ? " rough=tile" : " rough=pattern"); }

        // ---------------- metal: image > packed > colour tile > pattern ------
        metalSrc = null;
        Texture2D mimg = Image(d.metalImage, true);
        if (mimg != null)
        {
            metalSrc = Layer("met|" + d.metalImage + "|" + S, S, l => GrayLayer(l, mimg, false, false));
            why.Append(" metal=image");
        }
        else if (packed != null && packed.metal != null) { metalSrc = packed; why.Append(" metal=packed"); }
        else { metalSrc = color; why.Append(tile != null ? " metal=tile" : " metal=pattern"); }

        lastSources = why.ToString();
    }

    /// <summary>Combine the four chosen layers into the cable's three maps.
    /// Returns the mean roughness actually written.</summary>
    float Mix(CableData d, int S,
              CableMapSource cs, CableMapSource ns, CableMapSource rs, CableMapSource ms,
              Color32[] b, Color32[] nn, Color32[] mm, out float avgMetal)
    {
        var sw = Stopwatch.StartNew();
        int len = S * S;
        // The tint applies only when the colour layer came from a tile, judged by its key prefix.
        // Pattern layers are already built in the paint colour.
        bool tintThis = d.tintTile && !string.IsNullOrEmpty(d.customTile) && cs != null && cs.key.StartsWith("tile|");
        Color paint = d.TubeColor;

        // The cable's roughness scales each texel around the roughness source's own
        // mean; roughVariation scales how far texels move from it.
        float rmean = rs != null ? rs.roughMean : 0.5f;
        // A negative cable roughness means "use the source's own mean". Worked example: target
        // 0.3, source mean 0.5, texel 0.7 and variation 1 give 0.5. With variation 0 every texel
        // is a flat 0.3.
        float targetRough = d.roughness >= 0f ? Mathf.Clamp01(d.roughness) : rmean;
        float variation = Mathf.Max(0f, d.roughVariation);
        float normalScale = Mathf.Max(0f, d.normalStrength);

        double roughSum = 0d, metalSum = 0d;
        for (int k = 0; k < len; k++)
        {
            // colour - a tinted tile is multiplied by the cable paint
            Color32 src = cs != null && cs.color != null ? cs.color[k] : new Color32(128, 128, 128, 255);
            if (tintThis)
            {
                // The tile is multiplied by the paint. Example: tile red 200 with paint.r 0.5
                // gives 200/255*0.5 = 0.39, which writes 100.
                src = new Color32(B(src.r / 255f * paint.r), B(src.g / 255f * paint.g), B(src.b / 255f * paint.b), 255);
            }
            src.a = 255;
            b[k] = src;

            // normal - strength scales how far it leans
            Vector3 nv = ns != null && ns.normal != null ? ns.normal[k] : Vector3.forward;
            nv.x *= normalScale; nv.y *= normalScale;
            // The floor on z keeps a strongly scaled normal facing outward and never leaves a zero
            // vector to normalise. With strength 0, x and y vanish and the normal becomes straight
            // up.
            if (nv.z < 0.05f) nv.z = 0.05f;
            nv.Normalize();
            // Encodes -1..1 into 0..255. A flat normal (0,0,1) writes about (128,128,255).
            nn[k] = new Color32(B(nv.x * 0.5f + 0.5f), B(nv.y * 0.5f + 0.5f), B(nv.z * 0.5f + 0.5f), 255);

            // roughness - the target value plus the source's variation around its own mean
            float r = rs != null && rs.rough != null ? rs.rough[k] : 0.5f;
            r = Mathf.Clamp01(targetRough + (r - rmean) * variation);

            // metal - the cable's level when set, otherwise the metal source
            float mt = d.metallic >= 0f ? Mathf.Clamp01(d.metallic)
                                        : (ms != null && ms.metal != null ? ms.metal[k] : 0f);
            // Roughness is stored as smoothness (1 - r) in alpha, the channel the material reads
            // (see Apply).
            mm[k] = new Color32(B(mt), 0, 0, B(1f - r));   // A smooth / R metal - _MetallicGlossMap

            roughSum += r; metalSum += mt;
        }

        // Max(1, len) only guards the division. len is at least 256, because S is at least 16.
        avgMetal = (float)(metalSum / Mathf.Max(1, len));
        lastMixMs = (int)sw.ElapsedMilliseconds;
        return (float)(roughSum / Mathf.Max(1, len));
    }

    // ---------------- layer cache ---------------------------------------------

    /// <summary>The loaded layer for this key and map size, computing it once.
    /// Bounded: the least recently used layers go when the cap is hit.</summary>
    CableMapSource Layer(string key, int S, Action<CableMapSource> make)
    {
        useCounter++;
        CableMapSource l;
        // The size check rebuilds a layer whose array size no longer matches, even under the same
        // key.
        if (layers.TryGetValue(key, out l) && l != null && l.size == S)
        {
            l.lastUse = useCounter;
            return l;
        }

        var sw = Stopwatch.StartNew();
        l = new CableMapSource();
        l.key = key;
        l.size = S;
        make(l);
        l.Measure();
        l.lastUse = useCounter;
        layers[key] = l;
        layersMade++;
        lastLayerMs = (int)sw.ElapsedMilliseconds;
        // Trim runs after the insert. The new layer holds the newest lastUse, so it is never the
        // one removed.
        Trim();
        return l;
    }

    void Trim()
    {
        // The cap never drops below 4 layers, whatever maxLayers is set to.
        while (layers.Count > Mathf.Max(4, maxLayers))
        {
            string oldest = null;
            int oldestUse = int.MaxValue;
            foreach (var kv in layers)
                if (kv.Value == null || kv.Value.lastUse < oldestUse) { oldestUse = kv.Value != null ? kv.Value.lastUse : -1; oldest = kv.Key; }
            if (oldest == null) break;
            layers.Remove(oldest);
        }
    }

    /// <summary>Explode an authored size-S map set into a layer.</summary>
    static void FromMade(CableMapSource l, Color32[] b, Color32[] n, Color32[] ms)
    {
        int len = l.size * l.size;
        l.color = b;
        l.normal = new Vector3[len];
        l.rough = new float[len];
        l.metal = new float[len];
        for (int k = 0; k < len; k++)
        {
            // Decodes 0..255 back to -1..1 (dividing by 127.5), which mirrors the encoding in Mix.
            l.normal[k] = new Vector3(n[k].r / 127.5f - 1f, n[k].g / 127.5f - 1f, n[k].b / 127.5f - 1f).normalized;
            // Made maps carry smoothness in alpha, so it is inverted back to roughness here.
            l.rough[k] = 1f - ms[k].a / 255f;      // smoothness in
            l.metal[k] = ms[k].r / 255f;
        }
    }

    static void PatternLayer(CableMapSource l, int kind, int pattern, Color c)
    {
        int S = l.size, len = S * S;
        var b = new Color32[len];
        var n = new Color32[len];
        var ms = new Color32[len];
        CablePattern.Make(kind, pattern, c, S, b, n, ms);
        FromMade(l, b, n, ms);
    }

    static void TileLayer(CableMapSource l, Texture2D tile)
    {
        int S = l.size, len = S * S;
        var b = new Color32[len];
        var n = new Color32[len];
        var ms = new Color32[len];
        CablePattern.FromImage(tile, S, b, n, ms);
        FromMade(l, b, n, ms);
    }

    // ---- from image slots -------------------------------------------------

    static void NormalLayer(CableMapSource l, Texture2D img, bool directX)
    {
        int S = l.size;
        l.normal = new Vector3[S * S];
        Sample(img, S, (i, c) =>
        {
            Vector3 v = new Vector3(c.r * 2f - 1f, c.g * 2f - 1f, c.b * 2f - 1f);
            // DirectX-style normals have green pointing the other way, so y is flipped to match
            // the OpenGL convention used here.
            if (directX) v.y = -v.y;
            // A black or empty texel would decode to almost nothing and normalise badly, so it is
            // treated as flat.
            if (v.sqrMagnitude < 1e-6f) v = Vector3.forward;
            l.normal[i] = v.normalized;
        });
    }

    /// <summary>Height: its slopes as normals (central differences, wrapping so the
    /// tube tiles seamlessly). The cable's own normalStrength scales the result where
    /// it is read.</summary>
    static void HeightLayer(CableMapSource l, Texture2D img)
    {
        int S = l.size;
        var h = new float[S * S];
        Sample(img, S, (i, c) => { h[i] = c.r; });

        l.normal = new Vector3[S * S];
        // Worked numbers: S 256 gives a scale of 4, and S 1024 gives 16. The slope per texel then
        // stays comparable across map sizes. At 256, a height step of 0.1 between left and right
        // gives x = 0.4 before normalising.
        float scale = 4f * S / 256f;            // heights are 0..1 over the map, not per texel
        for (int y = 0; y < S; y++)
        {
            for (int x = 0; x < S; x++)
            {
                // Adding S - 1 before the modulo keeps the index non-negative at x = 0. The wrap
                // makes the left neighbour of column 0 column S-1.
                float left = h[y * S + (x + S - 1) % S];
                float right = h[y * S + (x + 1) % S];
                float down = h[((y + S - 1) % S) * S + x];
                float up = h[((y + 1) % S) * S + x];
                l.normal[y * S + x] = new Vector3((left - right) * scale, (down - up) * scale, 1f).normalized;
            }
        }
    }

    /// <summary>Roughness or metallic from an image's red channel; roughness may
    /// be authored as gloss (inverted), metal is metal.</summary>
    static void GrayLayer(CableMapSource l, Texture2D img, bool isRough, bool invert)
    {
        int S = l.size;
        var v = new float[S * S];
        Sample(img, S, (i, c) => { float r = c.r; v[i] = invert ? 1f - r : r; });
        if (isRough) l.rough = v; else l.metal = v;
    }

    /// <summary>
    /// A packed texture's channels read per the layout's channel sources: roughness
    /// inverted for smoothness channels, metal straight. Unused channels stay null,
    /// so the pipeline falls through to the colour source.
    /// </summary>
    static void PackedLayer(CableMapSource l, Texture2D img, PbrPackedLayout layout)
    {
        PackSource s0, s1, s2, s3;
        PbrSetNaming.PackedSources(layout, out s0, out s1, out s2, out s3);
        var sources = new[] { s0, s1, s2, s3 };
        int roughCh = -1, metalCh = -1;
        bool roughInvert = false;
        for (int i = 0; i < 4; i++)
        {
            bool inv;
            PbrSetSlot slot = PbrSetNaming.SlotOfSource(sources[i], out inv);
            // Only the first channel mapped to each slot is used. Any later duplicates are
            // ignored.
            if (slot == PbrSetSlot.Roughness && roughCh < 0) { roughCh = i; roughInvert = inv; }
            if (slot == PbrSetSlot.Metallic && metalCh < 0) metalCh = i;
        }

        int S = l.size;
        if (roughCh >= 0) l.rough = new float[S * S];
        if (metalCh >= 0) l.metal = new float[S * S];
        Sample(img, S, (i, c) =>
        {
            if (roughCh >= 0)
            {
                // Color's indexer reads 0..3 as r, g, b, a. This matches the channel order of the
                // four pack sources.
                float v = c[roughCh];
                l.rough[i] = roughInvert ? 1f - v : v;
            }
            if (metalCh >= 0) l.metal[i] = c[metalCh];
        });
    }

    /// <summary>A source image resampled at this layer's resolution, bilinear and
    /// wrapping; the image's own wrap mode is restored afterwards.</summary>
    static void Sample(Texture2D src, int S, Action<int, Color> each)
    {
        TextureWrapMode ow = src.wrapMode;
        // Repeat lets bilinear samples at the edges blend with the opposite side, so the layer
        // tiles. The wrap is restored because the image is a shared cached texture.
        src.wrapMode = TextureWrapMode.Repeat;
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
                each(y * S + x, src.GetPixelBilinear((x + 0.5f) / S, (y + 0.5f) / S));
        src.wrapMode = ow;
    }

    /// <summary>Put a cable's maps on its own material copy: colour (+ _MainTex
    /// mirror), bump and MetallicGloss, with their keywords.</summary>
    public void Apply(Material m, Texture2D baseMap, Texture2D normalMap, Texture2D msMap)
    {
        if (m == null) return;

        m.SetTexture("_BaseMap", baseMap);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", baseMap);

        if (m.HasProperty("_BumpMap"))
        {
            m.SetTexture("_BumpMap", normalMap);
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f);
            // The keyword must follow the texture. A material left with _NORMALMAP and no map, or
            // the reverse, would render the wrong variant.
            if (normalMap != null) m.EnableKeyword("_NORMALMAP");
            else m.DisableKeyword("_NORMALMAP");
        }
        if (m.HasProperty("_MetallicGlossMap"))
        {
            m.SetTexture("_MetallicGlossMap", msMap);
            if (msMap != null) m.EnableKeyword("_METALLICSPECGLOSSMAP");
            else m.DisableKeyword("_METALLICSPECGLOSSMAP");
        }
        // full roughness / metal so the maps are not scaled:
        // the map itself is the value
        //
        // Smoothness comes from the map's ALPHA, metal from its R.
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 1f);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 1f);
        if (m.HasProperty("_SmoothnessTextureChannel")) m.SetFloat("_SmoothnessTextureChannel", 0f); // alpha
    }

    void OnDestroy()
    {
        // Only loaded images are destroyed here. Layers hold plain arrays, so clearing them is
        // enough.
        foreach (var kv in tiles) if (kv.Value != null) Destroy(kv.Value);
        tiles.Clear();
        layers.Clear();
    }

    static byte B(float f) { return (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f); }

    static Texture2D Fill(Texture2D t, string name, int S, bool linear, Color32[] px)
    {
        // The existing texture is refilled in place when its size still matches. It is replaced
        // only when S has changed.
        if (t == null || t.width != S || t.height != S)
        {
            // Mipmaps are on, and normal and metal-smoothness maps are created linear so their
            // data is not gamma-converted.
            t = new Texture2D(S, S, TextureFormat.RGBA32, true, linear);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
        }
        t.name = name;
        t.SetPixels32(px);
        // Rebuilds the mips from the new pixels and keeps the texture readable for later writes.
        t.Apply(true, false);
        return t;
    }
}
