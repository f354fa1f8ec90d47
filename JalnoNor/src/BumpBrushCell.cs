using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The brush preview at the start of the Bump bar: the current stamp's shape drawn in the gray
/// the stroke will paint (or a soft round tip when no stamp is chosen). Clicking it opens the
/// stamps window to pick another shape.
/// </summary>
public class BumpBrushCell
{
    public const int PreviewSize = 64;

    public StampManager stampManager;
    public StampsWindowController stampsWindow;
    /// <summary>The gray shown for Normal strokes, which paint no gray of their own.</summary>
    public Color flatGray = new Color(0.5f, 0.5f, 0.5f, 1f);

    private VisualElement cell;
    private Texture2D preview;
    private int shownIndex = -2;
    private Texture2D shownSource;
    private Color shownGray = Color.clear;

    public VisualElement Build()
    {
        cell = new VisualElement();
        cell.name = "bump-brush-cell";
        cell.tooltip = "The brush shape. Click to choose another stamp.";
        cell.style.width = 38f;
        cell.style.height = 38f;
        cell.style.flexShrink = 0f;
        cell.style.marginRight = 8f;
        cell.style.backgroundColor = new Color(0.08f, 0.09f, 0.1f, 1f);
        cell.style.borderTopLeftRadius = cell.style.borderTopRightRadius = 6f;
        cell.style.borderBottomLeftRadius = cell.style.borderBottomRightRadius = 6f;
        cell.RegisterCallback<ClickEvent>(evt =>
        {
            if (stampsWindow != null) stampsWindow.SetOpen(true);
        });
        Refresh(flatGray, true);
        return cell;
    }

    /// <summary>Redraws when the stamp or gray changed (always with force).</summary>
    public void Refresh(Color gray, bool force)
    {
        if (cell == null) return;
        int index = stampManager != null ? stampManager.currentStampIndex : -1;
        Texture2D source = stampManager != null && index >= 0 && index < stampManager.stampTextures.Count
            ? stampManager.stampTextures[index] : null;
        if (!force && index == shownIndex && source == shownSource && gray == shownGray) return;
        shownIndex = index;
        shownSource = source;
        shownGray = gray;
        if (preview == null) preview = new Texture2D(PreviewSize, PreviewSize, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[PreviewSize * PreviewSize];
        bool readable = source != null && source.isReadable;
        for (int y = 0; y < PreviewSize; y++)
        {
            for (int x = 0; x < PreviewSize; x++)
            {
                float u = (x + 0.5f) / PreviewSize, v = (y + 0.5f) / PreviewSize;
                float a;
                if (readable)
                {
                    Color s = source.GetPixelBilinear(u, v);
                    a = s.a < 0.999f ? s.a : 0.3f * s.r + 0.59f * s.g + 0.11f * s.b;
                }
                else
                {
                    float d = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f;
                    a = Mathf.Clamp01(1f - Mathf.SmoothStep(0.6f, 1f, d));
                }
                px[y * PreviewSize + x] = new Color(gray.r, gray.g, gray.b, a);
            }
        }
        preview.SetPixels32(px);
        preview.Apply();
        cell.style.backgroundImage = new StyleBackground(preview);
    }
}
