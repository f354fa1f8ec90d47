using UnityEngine;
using UnityEngine.UIElements;

/// A radial or linear preview of the brush gradient above the Gradient panel:
/// a filled circle in Radial, a horizontal strip in Linear.
///
/// Both shapes are painted with GradientManager.Evaluate, the same ramp the
/// brush paints with, over a transparency checker so the alpha reads naturally.
/// While the gradient is off the preview stays drawn but faded.
public class GradientShapePreview : VisualElement
{
    // ---- Settings ----------------------------------------------------------

    public int circleSize = 200;
    /// <summary>
    /// Strip size in px; DrawRect clamps the width to at least 16 and the height to at least 8, so
    /// the lut index below never divides by zero.
    /// </summary>
    public int rectWidth = 320;
    public int rectHeight = 120;
    public int checkerCell = 8;
    public float offOpacity = 0.35f;
    public Color checkerLight = new Color(0.30f, 0.31f, 0.34f, 1f);
    public Color checkerDark  = new Color(0.20f, 0.21f, 0.24f, 1f);

    // ---- Internals ---------------------------------------------------------

    public GradientManager manager;
    public bool showingRadial;

    public Texture2D circleTex;
    public Texture2D rectTex;
    Color32[] circlePixels;
    Color32[] rectPixels;
    /// <summary>
    /// 256 samples of the ramp, rebuilt on every Refresh, so drawing costs one Evaluate per sample
    /// rather than per pixel.
    /// </summary>
    readonly Color[] lut = new Color[256];

    public GradientShapePreview()
    {
        AddToClassList("gradient-shape-preview");
        pickingMode = PickingMode.Ignore;
        style.alignSelf = Align.Center;
        style.marginTop = 10f;
        style.marginBottom = 4f;
    }

    /// Redraw from the current manager, mode and ramp.
    public void Refresh()
    {
        // Without a manager there is no ramp or mode, so the last drawn texture and style stay as
        // they were.
        if (manager == null) return;

        for (int i = 0; i < lut.Length; i++)
            lut[i] = manager.Evaluate(i / 255f);

        bool radial = manager.fillMode == GradientManager.FillMode.Radial;
        showingRadial = radial;
        if (radial)
            DrawCircle();
        else
            DrawRect();

        // Fading is done on the element's opacity rather than in the pixels, so turning the
        // gradient on or off needs no texture rebuild.
        style.opacity = manager.gradientOn ? 1f : offOpacity;
        tooltip = !manager.gradientOn
            ? "Gradient is off: the brush paints its flat color. Pick Radial or Linear to use this gradient."
            : radial ? "Radial: Start in the middle, End at the rim." : "Linear: Start on the left, End on the right.";
    }

    /// Free the generated textures (inspector window closing).
    public void ReleaseTextures()
    {
        // The textures are DontSave and owned here, so they must be destroyed by hand; nulling
        // them makes the next Refresh allocate fresh ones.
        if (circleTex != null) Object.Destroy(circleTex);
        if (rectTex != null) Object.Destroy(rectTex);
        circleTex = null;
        rectTex = null;
    }

    void DrawCircle()
    {
        // A size below 16 is raised to 16, so a zero or negative setting still gives a drawable
        // circle.
        int n = Mathf.Max(16, circleSize);
        // The texture and pixel buffer are reallocated only when the size changes; otherwise they
        // are reused.
        if (circleTex == null || circleTex.width != n)
        {
            if (circleTex != null) Object.Destroy(circleTex);
            circleTex = MakeTexture(n, n);
            circlePixels = new Color32[n * n];
        }

        float c = n * 0.5f;
        for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
            // Pixel centres are sampled; for n = 200 the centre c is 100 and the pixel (0,0)
            // samples at (0.5, 0.5).
            float dx = (x + 0.5f) - c, dy = (y + 0.5f) - c;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            // Alpha is 1 inside, 0 outside, and fades across the last pixel; at r = c - 0.25 it is
            // 0.25.
            float edge = Mathf.Clamp01(c - r); // 1px antialiased rim
            // Distance maps Start at the centre to End at the rim; r/c = 0.5 reads lut[128].
            // Corner pixels past the rim clamp to 255 and are hidden by the edge alpha.
            Color g = lut[Mathf.Clamp(Mathf.RoundToInt((r / c) * 255f), 0, 255)];
            Color outc = OverChecker(g, x, y);
            // The checker blend returns alpha 1, so the rim alpha is written here, after the
            // blend, to cut the circle out of the square texture.
            outc.a = edge;
            circlePixels[y * n + x] = outc;
        }
        circleTex.SetPixels32(circlePixels);
        circleTex.Apply(false);

        style.width = style.height = n;
        style.backgroundImage = new StyleBackground(circleTex);
        // The square texture already carries the round cut-out, so no rounded corners are needed.
        SetRadius(0f);
    }

    void DrawRect()
    {
        int w = Mathf.Max(16, rectWidth), h = Mathf.Max(8, rectHeight);
        if (rectTex == null || rectTex.width != w || rectTex.height != h)
        {
            if (rectTex != null) Object.Destroy(rectTex);
            rectTex = MakeTexture(w, h);
            rectPixels = new Color32[w * h];
        }

        for (int x = 0; x < w; x++)
        {
            // The first column reads lut[0] and the last reads lut[255]; with w = 320, x = 160
            // gives round(127.9) = 128.
            Color g = lut[Mathf.Clamp(Mathf.RoundToInt((x / (float)(w - 1)) * 255f), 0, 255)];
            for (int y = 0; y < h; y++)
            {
                Color outc = OverChecker(g, x, y);
                // The strip is fully opaque; its corners come from the 6px border radius instead.
                outc.a = 1f;
                rectPixels[y * w + x] = outc;
            }
        }
        rectTex.SetPixels32(rectPixels);
        rectTex.Apply(false);

        style.width = w;
        style.height = h;
        style.backgroundImage = new StyleBackground(rectTex);
        SetRadius(6f);
    }

    /// Lay the gradient over the transparency checker (alpha over the cell);
    /// the element's own alpha at the end is then the shape's edge antialiasing.
    Color OverChecker(Color g, int x, int y)
    {
        // A cell size of zero or less becomes 1, which avoids a divide by zero.
        int cell = Mathf.Max(1, checkerCell);
        // Cells alternate in a chequer pattern; with cell 8, the pixel (8,0) is dark and (8,8) is
        // light.
        Color check = (((x / cell) + (y / cell)) % 2 == 0) ? checkerLight : checkerDark;
        // The gradient's alpha is the blend weight, so a transparent stop shows the checker
        // through it.
        float a = Mathf.Clamp01(g.a);
        return new Color(Mathf.Lerp(check.r, g.r, a),
                         Mathf.Lerp(check.g, g.g, a),
                         Mathf.Lerp(check.b, g.b, a),
                         1f);
    }

    void SetRadius(float px)
    {
        style.borderTopLeftRadius = px;
        style.borderTopRightRadius = px;
        style.borderBottomLeftRadius = px;
        style.borderBottomRightRadius = px;
        style.overflow = Overflow.Hidden;
    }

    static Texture2D MakeTexture(int w, int h)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.hideFlags = HideFlags.DontSave;
        return tex;
    }
}
