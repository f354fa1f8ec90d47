using UnityEngine;

/// <summary>
/// The Ink Swatch's wet-ink mixing: a square grid over the disk where each cell holds ink (an
/// amount and its colour) and wetness. Wet ink flows to drier, emptier neighbours and mixes
/// with what is there; wetness dries away over time, so ink settles. Shown over white paper,
/// denser ink covering more, with the panel's hue, brightness and contrast dials applied.
/// </summary>
public class InkSwatchSim : MonoBehaviour
{
    public int gridSize = 64;
    /// <summary>Share of the difference a wet cell passes to a neighbour per second.</summary>
    public float flowRate = 2.5f;
    /// <summary>Seconds for wetness to halve.</summary>
    public float dryHalfLife = 1.5f;
    /// <summary>Ink amount at which a cell shows about 63% of its colour.</summary>
    public float coverScale = 0.35f;
    public Color paper = Color.white;

    public Texture2D texture;
    public bool textureDirty;

    float[] amount, wet, r, g, b;
    float[] nAmount, nR, nG, nB;
    bool[] inside;

    public void EnsureAllocated()
    {
        int n = gridSize * gridSize;
        if (amount != null && amount.Length == n && texture != null) return;
        amount = new float[n]; wet = new float[n]; r = new float[n]; g = new float[n]; b = new float[n];
        nAmount = new float[n]; nR = new float[n]; nG = new float[n]; nB = new float[n];
        inside = new bool[n];
        float c = (gridSize - 1) * 0.5f, rad = gridSize * 0.5f;
        for (int y = 0; y < gridSize; y++)
            for (int x = 0; x < gridSize; x++)
                inside[y * gridSize + x] = (new Vector2(x - c, y - c)).magnitude <= rad;
        texture = new Texture2D(gridSize, gridSize, TextureFormat.RGBA32, false);
        texture.name = "Ink Swatch";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        textureDirty = true;
    }

    public void Clear()
    {
        EnsureAllocated();
        System.Array.Clear(amount, 0, amount.Length);
        System.Array.Clear(wet, 0, wet.Length);
        System.Array.Clear(r, 0, r.Length);
        System.Array.Clear(g, 0, g.Length);
        System.Array.Clear(b, 0, b.Length);
        textureDirty = true;
    }

    /// <summary>Lays wet ink of this colour at a (fractional) cell, spread over a small splat.</summary>
    public void Deposit(float cx, float cy, Color color, float drop)
    {
        EnsureAllocated();
        if (drop <= 0f) return;
        const float radius = 1.8f;
        for (int y = Mathf.FloorToInt(cy - radius); y <= Mathf.CeilToInt(cy + radius); y++)
        {
            for (int x = Mathf.FloorToInt(cx - radius); x <= Mathf.CeilToInt(cx + radius); x++)
            {
                if (x < 0 || y < 0 || x >= gridSize || y >= gridSize) continue;
                int i = y * gridSize + x;
                if (!inside[i]) continue;
                float d = new Vector2(x - cx, y - cy).magnitude;
                if (d > radius) continue;
                float a = drop * (1f - d / radius);
                amount[i] += a;
                r[i] += color.r * a; g[i] += color.g * a; b[i] += color.b * a;
                wet[i] = Mathf.Min(1f, wet[i] + a * 2f);
            }
        }
        textureDirty = true;
    }

    /// <summary>Lets wet ink flow and mix for dt seconds, and dries it.</summary>
    public void Advance(float dt)
    {
        if (amount == null || dt <= 0f) return;
        dt = Mathf.Min(dt, 0.1f);
        bool moved = false;
        System.Array.Copy(amount, nAmount, amount.Length);
        System.Array.Copy(r, nR, r.Length);
        System.Array.Copy(g, nG, g.Length);
        System.Array.Copy(b, nB, b.Length);
        for (int y = 0; y < gridSize; y++)
        {
            for (int x = 0; x < gridSize; x++)
            {
                int i = y * gridSize + x;
                if (!inside[i] || wet[i] < 0.01f || amount[i] <= 1e-5f) continue;
                for (int k = 0; k < 4; k++)
                {
                    int nx = x + (k == 0 ? 1 : k == 1 ? -1 : 0), ny = y + (k == 2 ? 1 : k == 3 ? -1 : 0);
                    if (nx < 0 || ny < 0 || nx >= gridSize || ny >= gridSize) continue;
                    int j = ny * gridSize + nx;
                    if (!inside[j] || amount[j] >= amount[i]) continue;
                    float flux = (amount[i] - amount[j]) * 0.25f * Mathf.Min(1f, flowRate * wet[i] * dt);
                    if (flux <= 1e-6f) continue;
                    float share = flux / amount[i];
                    nAmount[i] -= flux; nAmount[j] += flux;
                    float fr = r[i] * share, fg = g[i] * share, fb = b[i] * share;
                    nR[i] -= fr; nG[i] -= fg; nB[i] -= fb;
                    nR[j] += fr; nG[j] += fg; nB[j] += fb;
                    moved = true;
                }
            }
        }
        float dry = Mathf.Pow(0.5f, dt / Mathf.Max(0.01f, dryHalfLife));
        for (int i = 0; i < amount.Length; i++)
        {
            amount[i] = Mathf.Max(0f, nAmount[i]);
            r[i] = Mathf.Max(0f, nR[i]); g[i] = Mathf.Max(0f, nG[i]); b[i] = Mathf.Max(0f, nB[i]);
            wet[i] *= dry;
        }
        if (moved) textureDirty = true;
    }

    Color Raw(int i)
    {
        if (amount[i] <= 1e-5f) return paper;
        Color ink = new Color(r[i] / amount[i], g[i] / amount[i], b[i] / amount[i], 1f);
        float cover = 1f - Mathf.Exp(-amount[i] / Mathf.Max(1e-4f, coverScale));
        return Color.Lerp(paper, ink, cover);
    }

    static Color Display(Color c, float hue, float brightness, float contrast)
    {
        c = InkSwatchColorMath.ShiftHue(c, hue);
        c = InkSwatchColorMath.ApplyBrightness(c, brightness);
        return InkSwatchColorMath.ApplyContrast(c, contrast);
    }

    /// <summary>The colour shown at a cell (with the dials) and its ink amount; false outside the disk.</summary>
    public bool Sample(float cx, float cy, float hue, float brightness, float contrast, out Color color, out float ink)
    {
        color = paper;
        ink = 0f;
        if (amount == null) return false;
        int x = Mathf.RoundToInt(cx), y = Mathf.RoundToInt(cy);
        if (x < 0 || y < 0 || x >= gridSize || y >= gridSize) return false;
        int i = y * gridSize + x;
        if (!inside[i]) return false;
        ink = amount[i];
        color = Display(Raw(i), hue, brightness, contrast);
        return true;
    }

    /// <summary>Writes the grid into the texture as shown (outside the disk transparent).</summary>
    public void WriteTexture(float hue, float brightness, float contrast)
    {
        EnsureAllocated();
        var px = new Color32[amount.Length];
        for (int y = 0; y < gridSize; y++)
        {
            for (int x = 0; x < gridSize; x++)
            {
                int i = y * gridSize + x;
                Color c = inside[i] ? Display(Raw(i), hue, brightness, contrast) : Color.clear;
                px[(gridSize - 1 - y) * gridSize + x] = c;
            }
        }
        texture.SetPixels32(px);
        texture.Apply(false);
        textureDirty = false;
    }
}
