// Builds a UV test map (checker) texture.

using UnityEngine;

/// <summary>
/// The UV Test Checker of the Textures grid: a checker built at the canvas resolution, so it is never
/// resampled, and listed as a built-in texture the way PinchedCellsBuilder publishes its maps. It is
/// built when the model's canvases are ready and rebuilt into the same texture when their size changes.
/// </summary>
public class UVTestMapBuilder : MonoBehaviour
{
    public TextureLibraryManager textureLibrary;
    public PaintEngine paintEngine;

    public int cellsAcross = 8;
    public Texture2D checkerTexture;

    static readonly Color32 Dark = new Color32(38, 40, 46, 255);

    // OnPaintReady comes once per canvas while the model is still being built; the build waits for the last.
    bool pending;

    void Start()
    {
        if (textureLibrary == null) textureLibrary = FindObjectOfType<TextureLibraryManager>(true);
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (paintEngine != null) paintEngine.OnPaintReady += MarkPending;
    }

    void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintReady -= MarkPending;
    }

    void MarkPending()
    {
        pending = true;
    }

    void Update()
    {
        if (!pending || paintEngine == null || !paintEngine.isPainting) return;
        pending = false;
        BuildForCanvas();
    }

    /// <summary>Builds the checker at the largest canvas of the painted model; nothing while no canvas exists.</summary>
    public void BuildForCanvas()
    {
        if (paintEngine == null || !paintEngine.isPainting) return;
        int size = 0;
        for (int i = 0; i < paintEngine.GetSubmeshCount(); i++)
        {
            Vector2Int r = paintEngine.GetSubmeshResolution(i);
            size = Mathf.Max(size, Mathf.Max(r.x, r.y));
        }
        if (size > 0) Build(size);
    }

    /// <summary>
    /// Fills the checker at size x size and publishes it. Light cells carry a hue that runs along U and a
    /// brightness that runs along V, so a flipped, turned or stretched island reads at a glance.
    /// </summary>
    public Texture2D Build(int size)
    {
        int cells = Mathf.Max(1, cellsAcross);
        if (checkerTexture == null)
            checkerTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        else if (checkerTexture.width != size || checkerTexture.height != size)
            checkerTexture.Reinitialize(size, size);
        checkerTexture.name = "UV Test Checker";
        checkerTexture.wrapMode = TextureWrapMode.Repeat;
        checkerTexture.filterMode = FilterMode.Point;

        Color32[] px = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            int cy = y * cells / size;
            for (int x = 0; x < size; x++)
            {
                int cx = x * cells / size;
                if (((cx + cy) & 1) == 1) { px[y * size + x] = Dark; continue; }
                Color c = Color.HSVToRGB((float)cx / cells, 0.55f, 0.6f + 0.4f * (cy + 1) / cells);
                px[y * size + x] = c;
            }
        }
        checkerTexture.SetPixels32(px);
        checkerTexture.Apply(false, false);
        Publish();
        return checkerTexture;
    }

    /// <summary>Adds the checker to the library once; a rebuild reuses the same texture object.</summary>
    public void Publish()
    {
        if (textureLibrary == null || checkerTexture == null) return;
        if (!textureLibrary.IsBuiltIn(checkerTexture))
            textureLibrary.AddBuiltInTexture(checkerTexture);
    }
}
