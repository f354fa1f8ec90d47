using System.Text;
using UnityEngine;

/// <summary>
/// The Art Critic's measurements on a viewport snapshot: value views (grayscale, value bands,
/// an isolated band, 2/3/5 value groups), a local-contrast map, a squint test, an edge map and a
/// range-expanded preview, plus a written report of the value range and whether that range comes
/// from the paint (unlit snapshot) or from the lights (lit snapshot). It describes; it never
/// scores and never edits the painting.
/// </summary>
public class ArtCriticController : MonoBehaviour
{
    public StatusBarController statusBar;
    public ModelImporter modelImporter;
    public CS2WeaponCatalog cs2Catalog;
    public ArtCriticCapture capture;
    public ArtCriticOverlay overlay;

    public Texture2D lit;
    public Texture2D unlit;
    public string lastReport = "";

    public void Initialize()
    {
        if (capture == null) capture = GetComponent<ArtCriticCapture>() ?? gameObject.AddComponent<ArtCriticCapture>();
        if (overlay == null) overlay = FindObjectOfType<ArtCriticOverlay>(true);
    }

    /// <summary>Takes the lit and unlit snapshots and writes the report; false without a model or capture.</summary>
    public bool Analyze()
    {
        if (capture == null) Initialize();
        if (modelImporter != null && modelImporter.currentModel == null)
        {
            Say("Art Critic: load a model first.");
            return false;
        }
        if (lit != null) Destroy(lit);
        if (unlit != null) Destroy(unlit);
        lit = capture != null ? capture.Capture(false) : null;
        unlit = capture != null ? capture.Capture(true) : null;
        if (lit == null)
        {
            Say("Art Critic: the view could not be captured.");
            return false;
        }
        lastReport = Report(lit, unlit);
        Say("Art Critic: analysis ready.");
        return true;
    }

    /// <summary>Value range (5th to 95th percentile), mean, the share in darks/mids/lights, and paint versus light.</summary>
    public static string Report(Texture2D litTex, Texture2D unlitTex)
    {
        float[] l = Values(litTex);
        float lo, hi, mean;
        Range(l, out lo, out hi, out mean);
        int darks = 0, mids = 0, lights = 0;
        foreach (float v in l)
        {
            if (v < 0.33f) darks++;
            else if (v < 0.66f) mids++;
            else lights++;
        }
        StringBuilder sb = new StringBuilder();
        sb.Append("Value range ").Append(Pct(lo)).Append(" to ").Append(Pct(hi)).Append(", average ").Append(Pct(mean)).Append(".\n");
        sb.Append("Darks ").Append(Pct(darks / (float)l.Length)).Append(", mid tones ").Append(Pct(mids / (float)l.Length))
          .Append(", lights ").Append(Pct(lights / (float)l.Length)).Append(".\n");
        if (hi - lo < 0.35f) sb.Append("The values sit close together - the image may read as flat.\n");
        if (unlitTex != null)
        {
            float ulo, uhi, umean;
            Range(Values(unlitTex), out ulo, out uhi, out umean);
            float paint = uhi - ulo, total = Mathf.Max(1e-4f, hi - lo);
            sb.Append("The paint alone spans ").Append(Pct(paint)).Append(" of value; lit, the view spans ").Append(Pct(total)).Append(".\n");
            sb.Append(paint >= total * 0.6f ? "Most of the range on screen comes from your paint." : "Most of the range on screen comes from the lights, not the paint.");
        }
        return sb.ToString();
    }

    static string Pct(float v)
    {
        return Mathf.RoundToInt(v * 100f) + "%";
    }

    static void Range(float[] v, out float lo, out float hi, out float mean)
    {
        float[] sorted = (float[])v.Clone();
        System.Array.Sort(sorted);
        lo = sorted[Mathf.Clamp((int)(sorted.Length * 0.05f), 0, sorted.Length - 1)];
        hi = sorted[Mathf.Clamp((int)(sorted.Length * 0.95f), 0, sorted.Length - 1)];
        float sum = 0f;
        foreach (float x in v) sum += x;
        mean = sum / v.Length;
    }

    /// <summary>Perceived lightness (Rec. 709 luma of the sRGB values) per pixel.</summary>
    public static float[] Values(Texture2D tex)
    {
        Color32[] px = tex.GetPixels32();
        float[] v = new float[px.Length];
        for (int i = 0; i < px.Length; i++) v[i] = (0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b) / 255f;
        return v;
    }

    static Texture2D Make(Texture2D like, float[] gray)
    {
        Color32[] px = new Color32[gray.Length];
        for (int i = 0; i < gray.Length; i++)
        {
            byte b = (byte)(Mathf.Clamp01(gray[i]) * 255f);
            px[i] = new Color32(b, b, b, 255);
        }
        return MakeColor(like, px);
    }

    static Texture2D MakeColor(Texture2D like, Color32[] px)
    {
        Texture2D t = new Texture2D(like.width, like.height, TextureFormat.RGBA32, false);
        t.SetPixels32(px);
        t.Apply();
        return t;
    }

    public static Texture2D Grayscale(Texture2D tex)
    {
        return Make(tex, Values(tex));
    }

    /// <summary>Each pixel painted in the colour of its value band (dark blue through red).</summary>
    public static Texture2D ValueMap(Texture2D tex, int bands)
    {
        float[] v = Values(tex);
        Color32[] px = new Color32[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            int band = Mathf.Clamp((int)(v[i] * bands), 0, bands - 1);
            px[i] = Color.HSVToRGB(0.66f * (1f - band / (float)Mathf.Max(1, bands - 1)), 0.85f, 0.95f);
        }
        return MakeColor(tex, px);
    }

    /// <summary>Pixels whose value is inside lo..hi stay; the rest are dimmed to a fifth.</summary>
    public static Texture2D Isolate(Texture2D tex, float lo, float hi)
    {
        float[] v = Values(tex);
        for (int i = 0; i < v.Length; i++) v[i] = v[i] >= lo && v[i] <= hi ? v[i] : v[i] * 0.2f;
        return Make(tex, v);
    }

    /// <summary>Every value snapped to the middle of one of n equal groups.</summary>
    public static Texture2D ValueGroups(Texture2D tex, int groups)
    {
        float[] v = Values(tex);
        int n = Mathf.Max(2, groups);
        for (int i = 0; i < v.Length; i++) v[i] = (Mathf.Min(n - 1, (int)(v[i] * n)) + 0.5f) / n;
        return Make(tex, v);
    }

    /// <summary>Local contrast: the value spread (standard deviation) in a window around each pixel.</summary>
    public static Texture2D ContrastMap(Texture2D tex, int radius)
    {
        float[] v = Values(tex);
        int w = tex.width, h = tex.height;
        float[] outv = new float[v.Length];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float sum = 0f, sq = 0f;
                int n = 0;
                for (int dy = -radius; dy <= radius; dy += 2)
                {
                    int yy = Mathf.Clamp(y + dy, 0, h - 1);
                    for (int dx = -radius; dx <= radius; dx += 2)
                    {
                        float s = v[yy * w + Mathf.Clamp(x + dx, 0, w - 1)];
                        sum += s;
                        sq += s * s;
                        n++;
                    }
                }
                float mean = sum / n;
                outv[y * w + x] = Mathf.Sqrt(Mathf.Max(0f, sq / n - mean * mean)) * 3f;
            }
        }
        return Make(tex, outv);
    }

    /// <summary>Detail thrown away: averaged down by factor, then scaled back up.</summary>
    public static Texture2D Squint(Texture2D tex, int factor)
    {
        int f = Mathf.Max(2, factor);
        int w = tex.width, h = tex.height;
        Color32[] src = tex.GetPixels32();
        Color32[] px = new Color32[src.Length];
        for (int by = 0; by < h; by += f)
        {
            for (int bx = 0; bx < w; bx += f)
            {
                int r = 0, g = 0, b = 0, n = 0;
                for (int y = by; y < Mathf.Min(h, by + f); y++)
                    for (int x = bx; x < Mathf.Min(w, bx + f); x++)
                    {
                        Color32 c = src[y * w + x];
                        r += c.r; g += c.g; b += c.b; n++;
                    }
                Color32 avg = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), 255);
                for (int y = by; y < Mathf.Min(h, by + f); y++)
                    for (int x = bx; x < Mathf.Min(w, bx + f); x++)
                        px[y * w + x] = avg;
            }
        }
        return MakeColor(tex, px);
    }

    /// <summary>Value edges by the Sobel operator.</summary>
    public static Texture2D EdgeMap(Texture2D tex)
    {
        float[] v = Values(tex);
        int w = tex.width, h = tex.height;
        float[] e = new float[v.Length];
        for (int y = 1; y < h - 1; y++)
        {
            for (int x = 1; x < w - 1; x++)
            {
                float gx = v[(y - 1) * w + x + 1] + 2f * v[y * w + x + 1] + v[(y + 1) * w + x + 1]
                         - v[(y - 1) * w + x - 1] - 2f * v[y * w + x - 1] - v[(y + 1) * w + x - 1];
                float gy = v[(y + 1) * w + x - 1] + 2f * v[(y + 1) * w + x] + v[(y + 1) * w + x + 1]
                         - v[(y - 1) * w + x - 1] - 2f * v[(y - 1) * w + x] - v[(y - 1) * w + x + 1];
                e[y * w + x] = Mathf.Sqrt(gx * gx + gy * gy);
            }
        }
        return Make(tex, e);
    }

    /// <summary>The same image with its 5th..95th percentile values stretched to full black..white.</summary>
    public static Texture2D ExpandRange(Texture2D tex)
    {
        float lo, hi, mean;
        Range(Values(tex), out lo, out hi, out mean);
        float span = Mathf.Max(1e-3f, hi - lo);
        Color32[] px = tex.GetPixels32();
        for (int i = 0; i < px.Length; i++)
        {
            px[i] = new Color(Mathf.Clamp01((px[i].r / 255f - lo) / span), Mathf.Clamp01((px[i].g / 255f - lo) / span),
                Mathf.Clamp01((px[i].b / 255f - lo) / span), 1f);
        }
        return MakeColor(tex, px);
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
