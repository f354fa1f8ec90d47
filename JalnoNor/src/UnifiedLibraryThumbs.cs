/*
 * Keeps a capped cache of library thumbnail textures keyed by thumbKey. Request makes gradient and
 * brush previews at once and queues every other kind. Update starts up to maxInFlight Fetch
 * coroutines. Fetch sends factory entries to the disk cache or the factory renderer, "file:" keys
 * to local files, and the rest to the PBR disk cache and then the network. Every result goes
 * through Store, which shrinks it to tile size, replaces and destroys any older texture, evicts
 * the oldest entries that are not visible, and raises OnThumbReady. Initialize must run first to
 * hook factory renders. UnifiedLibraryTiles builds and updates the matching UI Toolkit tiles.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

public class UnifiedLibraryThumbs : MonoBehaviour
{
    public OnlineMaterialCatalog pbrCatalog;
    public OnlineThumbnailDiskCache pbrDisk;
    public UnifiedLibraryThumbDisk genDisk;
    public UnifiedLibraryFactoryThumbs factoryThumbs;
    public GradientPresetLibrary gradientPresets;
    public BrushPresetLibrary brushPresets;
    public UnifiedLibrarySphere sphere;
    /// <summary>
    /// Evict never lets this cap drop below 16.
    /// </summary>
    public int maxCached = 300;
    public int maxInFlight = 4;
    public int networkTimeoutSeconds = 15;
    /// <summary>
    /// Counters mirrored from internal state in Update and Store, plus running totals of downloads,
    /// decode failures and textures passed through ForUiAtlas.
    /// </summary>
    public int cachedCount;
    public int inFlight;
    public int queued;
    public int downloads;
    public int decodeFailures;
    public int atlasReadyStored;
    public int tileTexturePx = 128;
    /// <summary>
    /// Raised from Store with the final cached texture, which may be a downscaled replacement for
    /// the one produced.
    /// </summary>
    public event System.Action<string, Texture2D> OnThumbReady;

    /// <summary>
    /// The cache owns its textures: they are destroyed when replaced, evicted, or in OnDestroy.
    /// </summary>
    readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Keys in the order they were stored, oldest first. Store moves a key to the end, but Get does
    /// not, so eviction follows store order, not use.
    /// </summary>
    readonly List<string> order = new List<string>();
    readonly List<UnifiedLibraryEntry> queue = new List<UnifiedLibraryEntry>();
    /// <summary>
    /// These two sets, plus the factory renderer's own check, keep one key from being queued or
    /// fetched twice at once.
    /// </summary>
    readonly HashSet<string> queuedKeys = new HashSet<string>();
    readonly HashSet<string> runningKeys = new HashSet<string>();
    /// <summary>
    /// SetVisible keeps the caller's set itself, so later changes to that set affect eviction.
    /// </summary>
    HashSet<string> visibleKeys = new HashSet<string>();

    public void Initialize()
    {
        if (genDisk == null) genDisk = GetComponent<UnifiedLibraryThumbDisk>();
        if (genDisk == null) genDisk = gameObject.AddComponent<UnifiedLibraryThumbDisk>();
        if (sphere == null) sphere = GetComponent<UnifiedLibrarySphere>();
        if (sphere == null) sphere = gameObject.AddComponent<UnifiedLibrarySphere>();
        if (factoryThumbs == null) factoryThumbs = GetComponent<UnifiedLibraryFactoryThumbs>();
        if (factoryThumbs == null) factoryThumbs = gameObject.AddComponent<UnifiedLibraryFactoryThumbs>();
        // Removing before adding keeps repeated Initialize calls from subscribing twice.
        factoryThumbs.OnRendered -= HandleFactoryRendered;
        factoryThumbs.OnRendered += HandleFactoryRendered;
    }

    void OnDestroy()
    {
        if (factoryThumbs != null) factoryThumbs.OnRendered -= HandleFactoryRendered;
        foreach (KeyValuePair<string, Texture2D> kv in cache)
            if (kv.Value != null) Destroy(kv.Value);
        cache.Clear();
        order.Clear();
    }

    public Texture2D Get(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        Texture2D t;
        // The Unity null check also treats a destroyed texture as missing.
        return cache.TryGetValue(key, out t) && t != null ? t : null;
    }

    public void SetVisible(HashSet<string> keys)
    {
        visibleKeys = keys != null ? keys : new HashSet<string>();
    }

    public void ClearQueue()
    {
        queue.Clear();
        queuedKeys.Clear();
        queued = 0;
        if (factoryThumbs != null) factoryThumbs.ClearQueue();
    }

    public void Request(UnifiedLibraryEntry e)
    {
        if (e == null || string.IsNullOrEmpty(e.thumbKey)) return;
        string key = e.thumbKey;
        if (Get(key) != null) return;
        if (queuedKeys.Contains(key) || runningKeys.Contains(key)) return;
        if (factoryThumbs != null && factoryThumbs.IsQueuedOrRunning(key)) return;
        if (e.kind == UnifiedLibraryKind.Gradient)
        {
            Texture2D g = MakeGradient(e.index);
            if (g != null) Store(key, g);
            return;
        }
        if (e.kind == UnifiedLibraryKind.Brush)
        {
            Texture2D b = MakeBrushDot(e.index);
            if (b != null) Store(key, b);
            return;
        }
        // This gate applies only when a catalog is assigned; with pbrCatalog null these kinds are
        // always queued.
        if (((e.kind == UnifiedLibraryKind.Local && e.personal == null)
             || e.kind == UnifiedLibraryKind.Megascans
             || e.kind == UnifiedLibraryKind.Sketchfab)
            && pbrCatalog != null && !pbrCatalog.enabledByUser)
        {
            // Cache hit: show it even though the catalog is off. No cache: do not
            // hit the network.
            if (pbrDisk == null || !pbrDisk.Has(key)) return;
        }
        queue.Add(e);
        queuedKeys.Add(key);
        queued = queue.Count;
    }

    void Update()
    {
        // FIFO: the oldest request starts first. Its key moves from queued to running before the
        // coroutine starts, so Request does not re-queue it meanwhile.
        while (inFlight < Mathf.Max(1, maxInFlight) && queue.Count > 0)
        {
            UnifiedLibraryEntry e = queue[0];
            queue.RemoveAt(0);
            queuedKeys.Remove(e.thumbKey);
            runningKeys.Add(e.thumbKey);
            inFlight++;
            StartCoroutine(Fetch(e));
        }
        queued = queue.Count;
        cachedCount = cache.Count;
    }

    IEnumerator Fetch(UnifiedLibraryEntry e)
    {
        string key = e.thumbKey;
        // A factory entry not found on disk is handed to the factory renderer. Its texture arrives
        // later through HandleFactoryRendered, so this fetch frees its slot after one frame.
        if (e.kind == UnifiedLibraryKind.Factory)
        {
            Texture2D disk = genDisk != null ? genDisk.Read(key) : null;
            if (disk != null) Store(key, disk);
            else if (factoryThumbs != null) factoryThumbs.Request(e);
            yield return null;
        }
        else if (key.StartsWith("file:"))
        {
            // Strips the 5-character "file:" prefix, e.g. "file:C:/a.png" reads "C:/a.png".
            Texture2D ft = LoadFile(key.Substring(5));
            if (ft != null) Store(key, ft);
            yield return null;
        }
        else
        {
            // Unity runs the nested enumerator to completion before continuing here.
            yield return FetchUrl(key);
        }
        // Reached after every branch, including an early exit in FetchUrl, so the slot is
        // released.
        runningKeys.Remove(key);
        inFlight--;
    }

    // PBR thumbs come from the disk cache first, then the network.
    IEnumerator FetchUrl(string url)
    {
        byte[] bytes = pbrDisk != null ? pbrDisk.Read(url) : null;
        if (bytes != null)
        {
            Texture2D hit = ImageFileLoader.LoadFromBytes(bytes, url, false, false);
            // A disk hit is stored without writing back to disk.
            if (hit != null) { Store(url, hit); yield return null; yield break; }
            // Cached bytes that fail to decode are dropped, and the fetch goes on to the network
            // below.
            pbrDisk.Forget(url);
        }
        if (pbrCatalog != null && !pbrCatalog.enabledByUser) yield break;
        using UnityWebRequest req = OnlineHttp.Get(url, networkTimeoutSeconds);
        yield return req.SendWebRequest();
        if (OnlineHttp.Failed(req)) yield break;
        byte[] got = req.downloadHandler != null ? req.downloadHandler.data : null;
        if (got == null || got.Length == 0) yield break;
        Texture2D tex = ImageFileLoader.LoadFromBytes(got, url, false, false);
        if (tex == null) { decodeFailures++; yield break; }
        downloads++;
        Store(url, tex);
        // The raw downloaded bytes are cached, not the downscaled texture.
        if (pbrDisk != null) pbrDisk.Write(url, got);
    }

    /// <summary>
    /// Any exception while reading or decoding counts as a decode failure and returns null.
    /// </summary>
    Texture2D LoadFile(string path)
    {
        try
        {
            if (!System.IO.File.Exists(path)) return null;
            Texture2D t = ImageFileLoader.LoadFromBytes(System.IO.File.ReadAllBytes(path), path, false, false);
            if (t == null) decodeFailures++;
            return t;
        }
        catch
        {
            decodeFailures++;
            return null;
        }
    }

    void HandleFactoryRendered(string key, Texture2D tex)
    {
        if (tex == null) return;
        if (sphere != null)
        {
            // The sphere preview replaces the flat render, which is destroyed. The disk cache then
            // holds the sphere version, so later reads skip both steps.
            Texture2D sph = sphere.FromTexture(tex, tex.name + " sphere");
            if (sph != null)
            {
                Destroy(tex);
                tex = sph;
            }
        }
        if (genDisk != null) genDisk.Write(key, tex);
        Store(key, tex);
    }

    void Store(string key, Texture2D tex)
    {
        if (tex == null) return;
        // May return a new texture and destroy the one passed in.
        tex = ForUiAtlas(tex);
        // Hidden and not saved, so the texture lives until this cache destroys it.
        tex.hideFlags = HideFlags.HideAndDontSave;
        Texture2D old;
        // The old != tex check keeps a re-store of the same texture from destroying it.
        if (cache.TryGetValue(key, out old) && old != null && old != tex) Destroy(old);
        cache[key] = tex;
        order.Remove(key);
        order.Add(key);
        Evict();
        cachedCount = cache.Count;
        if (OnThumbReady != null) OnThumbReady(key, tex);
    }

    // Box-filter anything larger than tileTexturePx down to it and make the
    // result non-readable so its CPU copy is released.
    Texture2D ForUiAtlas(Texture2D src)
    {
        // Non-readable textures pass through unchanged, since their pixels cannot be read.
        if (src == null || !src.isReadable) return src;
        int cap = Mathf.Clamp(tileTexturePx, 16, 512);
        int w = src.width;
        int h = src.height;
        bool shrink = w > cap || h > cap;
        // Already small and RGBA32: upload only and free the CPU copy, with no resample.
        if (!shrink && src.format == TextureFormat.RGBA32)
        {
            src.Apply(false, true);
            atlasReadyStored++;
            return src;
        }
        // Example: 512x256 with cap 128 gives scale min(0.25, 0.5) = 0.25, so 128x64. A small
        // texture in another format keeps its size but is rebuilt as RGBA32.
        float scale = shrink ? Mathf.Min((float)cap / w, (float)cap / h) : 1f;
        int nw = Mathf.Max(1, Mathf.RoundToInt(w * scale));
        int nh = Mathf.Max(1, Mathf.RoundToInt(h * scale));
        Color32[] src32;
        try
        {
            src32 = src.GetPixels32();
        }
        catch
        {
            return src;
        }
        Color32[] dst = new Color32[nw * nh];
        for (int y = 0; y < nh; y++)
        {
            // Each output pixel averages a source box. With 512 to 128, x = 0 covers source 0..3,
            // a 4x4 box of 16 pixels. The Max(+1) guarantees at least one sample, so n is never
            // zero.
            int y0 = y * h / nh;
            int y1 = Mathf.Max(y0 + 1, (y + 1) * h / nh);
            for (int x = 0; x < nw; x++)
            {
                int x0 = x * w / nw;
                int x1 = Mathf.Max(x0 + 1, (x + 1) * w / nw);
                int r = 0, g = 0, b = 0, a = 0, n = 0;
                for (int sy = y0; sy < y1; sy++)
                {
                    int row = sy * w;
                    for (int sx = x0; sx < x1; sx++)
                    {
                        Color32 c = src32[row + sx];
                        r += c.r; g += c.g; b += c.b; a += c.a; n++;
                    }
                }
                dst[y * nw + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
            }
        }
        Texture2D tex = new Texture2D(nw, nh, TextureFormat.RGBA32, false) { name = src.name };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels32(dst);
        tex.Apply(false, true);
        // The caller's source is destroyed; only the returned texture stays valid.
        Destroy(src);
        atlasReadyStored++;
        return tex;
    }

    /// <summary>
    /// Walks oldest first, skipping visible keys. guard caps the passes at the starting count, so
    /// with many visible keys the cache can stay above the cap.
    /// </summary>
    void Evict()
    {
        int guard = order.Count;
        int i = 0;
        while (cache.Count > Mathf.Max(16, maxCached) && i < order.Count && guard-- > 0)
        {
            string k = order[i];
            if (visibleKeys.Contains(k)) { i++; continue; }
            Texture2D dead;
            if (cache.TryGetValue(k, out dead) && dead != null) Destroy(dead);
            cache.Remove(k);
            order.RemoveAt(i);
        }
    }

    Texture2D MakeGradient(int index)
    {
        if (gradientPresets == null) return null;
        Color[] cols;
        float[] pos;
        if (!gradientPresets.GetPreset(index, out cols, out pos) || cols == null || cols.Length == 0) return null;
        // Prefer the sphere preview; otherwise draw a flat strip over a checker.
        if (sphere != null)
        {
            Texture2D sph = sphere.FromGradient(cols, pos, "LibraryGradient" + index);
            if (sph != null) return sph;
        }
        // Missing or mismatched stops are spread evenly, e.g. 3 colors give 0, 0.5, 1.
        if (pos == null || pos.Length != cols.Length)
        {
            pos = new float[cols.Length];
            for (int j = 0; j < pos.Length; j++) pos[j] = cols.Length > 1 ? (float)j / (cols.Length - 1) : 0f;
        }
        // A 64x16 strip over a 4-pixel checker. Gradient alpha blends color over the checker, and
        // the result is opaque.
        Color32[] px = new Color32[64 * 16];
        for (int x = 0; x < 64; x++)
        {
            Color sample = Evaluate(cols, pos, x / 63f);
            for (int y = 0; y < 16; y++)
            {
                Color check = ((x / 4 + y / 4) % 2 == 0) ? new Color(0.30f, 0.30f, 0.32f, 1f) : new Color(0.18f, 0.18f, 0.20f, 1f);
                Color outc = Color.Lerp(check, new Color(sample.r, sample.g, sample.b, 1f), Mathf.Clamp01(sample.a));
                outc.a = 1f;
                px[y * 64 + x] = outc;
            }
        }
        Texture2D tex = new Texture2D(64, 16, TextureFormat.RGBA32, false) { name = "LibraryGradient" + index };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels32(px);
        tex.Apply(false, false);
        return tex;
    }

    /// <summary>
    /// Piecewise linear over stops taken as ascending. Example: pos {0, 0.5, 1} and t = 0.75 pick
    /// the second span with k = 0.5. A zero-width span jumps straight to the later color.
    /// </summary>
    static Color Evaluate(Color[] cols, float[] pos, float t)
    {
        if (cols.Length == 1 || t <= pos[0]) return cols[0];
        for (int i = 1; i < cols.Length; i++)
        {
            if (t <= pos[i])
            {
                float span = pos[i] - pos[i - 1];
                float k = span > 0.00001f ? (t - pos[i - 1]) / span : 1f;
                return Color.Lerp(cols[i - 1], cols[i], k);
            }
        }
        return cols[cols.Length - 1];
    }

    // Brush presets paint falloff dabs; the card shows what one dab looks
    // like: hardness flat through the middle, falloffGamma curving the edge.
    Texture2D MakeBrushDot(int index)
    {
        // Out-of-range indexes or missing presets yield no thumbnail instead of an error.
        if (brushPresets == null || index < 0 || index >= brushPresets.presets.Count) return null;
        BrushPreset p = brushPresets.presets[index];
        if (p == null) return null;
        const int px = 48;
        float hard = Mathf.Clamp01(p.hardness);
        float gamma = Mathf.Max(0.1f, p.falloffGamma);
        Color32[] data = new Color32[px * px];
        float center = (px - 1) * 0.5f;
        // 0.84 of the half width leaves a transparent margin around the dab.
        float radius = px * 0.5f * 0.84f;
        for (int y = 0; y < px; y++)
            for (int x = 0; x < px; x++)
            {
                // d is the distance from center as a fraction of the radius. Example: hardness
                // 0.5, gamma 2 and d = 0.75 give (1 - 0.25/0.5)^2 = 0.25, so alpha 64.
                float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / radius;
                float c;
                if (d >= 1f) c = 0f;
                else if (d <= hard) c = 1f;
                else c = Mathf.Pow(1f - (d - hard) / Mathf.Max(0.0001f, 1f - hard), gamma);
                byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(c) * 255f);
                data[y * px + x] = new Color32(255, 255, 255, a);
            }
        Texture2D tex = new Texture2D(px, px, TextureFormat.RGBA32, false) { name = "LibraryBrushDot" + index };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels32(data);
        tex.Apply(false, false);
        return tex;
    }
}

public static class UnifiedLibraryTiles
{
    /// <summary>
    /// The entry is kept in userData. Color entries get a flat background and the jar glyph; others
    /// show liveTexture if present, until SetPicture supplies a thumbnail.
    /// </summary>
    public static VisualElement Build(UnifiedLibraryEntry e)
    {
        VisualElement t = new VisualElement();
        t.AddToClassList("stamp-thumb");
        t.AddToClassList("online-tile");
        t.AddToClassList("ulib-tile");
        t.userData = e;
        t.tooltip = e.Tooltip();
        t.style.unityBackgroundScaleMode = ScaleModeFor(e.kind);
        if (e.hasColor) t.style.backgroundColor = e.color;
        else if (e.liveTexture != null) t.style.backgroundImage = new StyleBackground(e.liveTexture);
        if (e.hasColor) t.Add(UnifiedLibraryJarGlyph.Build());
        Label label = new Label(e.title);
        label.AddToClassList("online-tile-label");
        label.AddToClassList("ulib-tile-label");
        // Ignoring picking lets clicks on the label reach the tile itself.
        label.pickingMode = PickingMode.Ignore;
        t.Add(label);
        return t;
    }

    public static void SetSize(VisualElement tile, int size, int gap, bool showLabel)
    {
        if (tile == null) return;
        tile.style.width = size;
        tile.style.height = size;
        tile.style.marginRight = gap;
        tile.style.marginBottom = gap;
        // Finds the label by its class, so only the label made by Build is toggled.
        Label label = tile.Q<Label>(null, "ulib-tile-label");
        if (label != null) label.style.display = showLabel ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public static void SetPicture(VisualElement tile, Texture2D tex)
    {
        if (tile == null || tex == null) return;
        // Skips reassigning when the tile already shows this texture.
        if (tile.style.backgroundImage.value.texture == tex) return;
        tile.style.backgroundImage = new StyleBackground(tex);
    }

    /// <summary>
    /// Stamp, brush, gradient, factory and decal pictures are fit whole; every other kind fills the
    /// tile and is cropped.
    /// </summary>
    public static ScaleMode ScaleModeFor(UnifiedLibraryKind k)
    {
        switch (k)
        {
            case UnifiedLibraryKind.Stamp:    return ScaleMode.ScaleToFit;
            case UnifiedLibraryKind.Brush:    return ScaleMode.ScaleToFit;
            case UnifiedLibraryKind.Gradient: return ScaleMode.ScaleToFit;
            case UnifiedLibraryKind.Factory:  return ScaleMode.ScaleToFit;
            case UnifiedLibraryKind.Decal:    return ScaleMode.ScaleToFit;
            default:                          return ScaleMode.ScaleAndCrop;
        }
    }
}
