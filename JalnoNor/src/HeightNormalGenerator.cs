using System;
using System.Text;
using UnityEngine;

/// <summary>
/// Turns a height map into a tangent-space normal map: slopes by central differences, scaled by
/// strength, packed as 0.5 + 0.5 * n. Texels outside the mask read as the base height, so the part's
/// border slopes toward the level the shader treats as zero relief. Runs on the CPU.
/// </summary>
public class HeightNormalGenerator : MonoBehaviour
{
    /// <summary>What the last Convert did.</summary>
    public string lastReport = "";

    /// <summary>A linear ARGB32 render target of the given size, created and ready to draw into.</summary>
    public static RenderTexture Allocate(int width, int height)
    {
        RenderTexture rt = new RenderTexture(Mathf.Max(1, width), Mathf.Max(1, height), 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        rt.wrapMode = TextureWrapMode.Clamp;
        rt.filterMode = FilterMode.Bilinear;
        rt.Create();
        return rt;
    }

    /// <summary>The conversion needs no shader here, so it is always ready.</summary>
    public bool EnsureMaterial()
    {
        return true;
    }

    /// <summary>
    /// A new render texture the size of height holding its normal map. The caller releases it.
    /// </summary>
    public RenderTexture Convert(Texture height, Texture mask, float baseHeight, float strength)
    {
        int w = height.width, h = height.height;
        Color[] hp = ReadColors(height);
        Color[] mp = mask != null ? ReadColors(mask) : null;
        int mw = mask != null ? mask.width : 1, mh = mask != null ? mask.height : 1;
        float[] field = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                bool inside = true;
                if (mp != null)
                {
                    int mx = Mathf.Min(mw - 1, x * mw / w), my = Mathf.Min(mh - 1, y * mh / h);
                    inside = mp[my * mw + mx].r > 0.5f;
                }
                field[y * w + x] = inside ? hp[y * w + x].r : baseHeight;
            }
        }
        Color[] outPx = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float dx = (field[y * w + Mathf.Min(w - 1, x + 1)] - field[y * w + Mathf.Max(0, x - 1)]) * 0.5f;
                float dy = (field[Mathf.Min(h - 1, y + 1) * w + x] - field[Mathf.Max(0, y - 1) * w + x]) * 0.5f;
                Vector3 n = new Vector3(-dx * strength, -dy * strength, 1f).normalized;
                outPx[y * w + x] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
            }
        }
        Texture2D tmp = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
        tmp.SetPixels(outPx);
        tmp.Apply(false);
        RenderTexture rt = Allocate(w, h);
        Graphics.Blit(tmp, rt);
        Destroy(tmp);
        lastReport = "Normal from height: " + w + "x" + h + ", strength " + strength.ToString("0.##") + ".";
        return rt;
    }

    /// <summary>
    /// A 64x64 horizontal ramp rising 0.4 is converted at strength 50; the red slope it yields must
    /// match the ramp's own slope and green must stay level.
    /// </summary>
    public string RunSelfTest()
    {
        StringBuilder sb = new StringBuilder("HEIGHT TO NORMAL TEST:");
        Texture2D ramp = new Texture2D(64, 64, TextureFormat.RGBA32, false, true);
        RenderTexture normal = null;
        Texture2D back = null;
        RenderTexture saved = RenderTexture.active;
        try
        {
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float v = 0.3f + 0.4f * (x / 63f);
                    px[y * 64 + x] = new Color(v, v, v, 1f);
                }
            ramp.SetPixels(px);
            ramp.Apply(false);
            normal = Convert(ramp, Texture2D.whiteTexture, 0.5f, 50f);
            back = new Texture2D(64, 64, TextureFormat.RGBA32, false, true);
            RenderTexture.active = normal;
            back.ReadPixels(new Rect(0, 0, 64, 64), 0, 0, false);
            back.Apply(false);
            Color c = back.GetPixel(32, 32);
            float slope = 0.4f / 63f * 50f;
            float wantR = -slope / Mathf.Sqrt(slope * slope + 1f) * 0.5f + 0.5f;
            bool ok = Mathf.Abs(c.r - wantR) < 0.02f && Mathf.Abs(c.g - 0.5f) < 0.02f;
            sb.Append(ok ? " PASS" : " FAIL").Append(" r=").Append(c.r.ToString("0.000")).Append(" want=").Append(wantR.ToString("0.000"));
            return sb.ToString();
        }
        catch (Exception e)
        {
            return sb + " FAIL: " + e.Message;
        }
        finally
        {
            RenderTexture.active = saved;
            Destroy(ramp);
            if (back != null) Destroy(back);
            if (normal != null) normal.Release();
        }
    }

    private static Color[] ReadColors(Texture t)
    {
        Texture2D t2 = t as Texture2D;
        if (t2 != null) return t2.GetPixels();
        RenderTexture rt = t as RenderTexture;
        if (rt == null) return new Color[t.width * t.height];
        RenderTexture saved = RenderTexture.active;
        Texture2D read = new Texture2D(rt.width, rt.height, TextureFormat.RGBAFloat, false, true);
        RenderTexture.active = rt;
        read.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0, false);
        read.Apply(false);
        RenderTexture.active = saved;
        Color[] c = read.GetPixels();
        Destroy(read);
        return c;
    }
}
