// The project's Roblox classic clothing export: composes the painted R6 avatar into a Shirt, Pants or T-Shirt PNG.
using UnityEngine;

/// <summary>
/// Roblox classic Shirts and Pants are one 585x559 template: the torso cross at the top and a
/// limb cross for each side below it (arms for a Shirt, legs for Pants). Every avatar part is
/// unwrapped as the 4x3 cross of <see cref="RobloxRigBuilder.FaceCells"/>, so each face cell of
/// a part's composite is resampled into its template rectangle. A T-Shirt is the torso front.
/// </summary>
public class RobloxClothingExporter : MonoBehaviour
{
    public enum Kind { Shirt, Pants, TShirt }

    public const int TemplateWidth = 585;
    public const int TemplateHeight = 559;
    public const int TShirtSize = 512;

    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public RobloxAvatarController avatar;
    public StatusBarController statusBar;

    public string guideLayerName = "Template Guide";
    public bool hideBaseLayer = false;

    // Template rectangles (x, y from the top, w, h) per face, in the order of FaceCells:
    // front, left side, back, right side, top, bottom.
    static readonly RectInt[] TorsoRects =
    {
        new RectInt(231, 74, 128, 128), new RectInt(361, 74, 64, 128), new RectInt(427, 74, 128, 128),
        new RectInt(165, 74, 64, 128), new RectInt(231, 8, 128, 64), new RectInt(231, 204, 128, 64)
    };
    static readonly RectInt[] RightLimbRects =
    {
        new RectInt(217, 355, 64, 128), new RectInt(151, 355, 64, 128), new RectInt(85, 355, 64, 128),
        new RectInt(19, 355, 64, 128), new RectInt(217, 289, 64, 64), new RectInt(217, 485, 64, 64)
    };
    static readonly RectInt[] LeftLimbRects =
    {
        new RectInt(308, 355, 64, 128), new RectInt(506, 355, 64, 128), new RectInt(440, 355, 64, 128),
        new RectInt(374, 355, 64, 128), new RectInt(308, 289, 64, 64), new RectInt(308, 485, 64, 64)
    };

    public static string DefaultFileName(Kind kind)
    {
        switch (kind)
        {
            case Kind.Pants: return "roblox_pants";
            case Kind.TShirt: return "roblox_tshirt";
            default: return "roblox_shirt";
        }
    }

    public void Export(Kind kind)
    {
        if (!Ready()) return;
        Texture2D tex = Build(kind);
        if (tex == null)
        {
            Report("No Roblox torso found to export.", true);
            return;
        }
        try
        {
            textureExporter.ExportSingleTexture(tex, DefaultFileName(kind));
            Report("Roblox " + kind + " exported. Upload the PNG at create.roblox.com.", false);
        }
        finally
        {
            Destroy(tex);
        }
    }

    /// <summary>The template texture for the kind with the guide layer hidden; null without a torso.</summary>
    public Texture2D Build(Kind kind)
    {
        if (paintEngine == null || layerManager == null || layeredExporter == null || avatar == null) return null;
        int guideIdx = layerManager.FindLayerByName(guideLayerName);
        bool guideWasVisible = guideIdx >= 0 && layerManager.IsLayerVisible(guideIdx);
        bool baseWasVisible = layerManager.GetLayerCount() > 0 && layerManager.IsLayerVisible(0);
        if (guideWasVisible) layerManager.SetLayerVisible(guideIdx, false);
        if (hideBaseLayer && baseWasVisible) layerManager.SetLayerVisible(0, false);
        try
        {
            if (kind == Kind.TShirt) return BuildTShirt();
            Color[] sheet = new Color[TemplateWidth * TemplateHeight];
            if (!Place(RobloxTemplateMap.Part.Torso, TorsoRects, sheet)) return null;
            if (kind == Kind.Shirt)
            {
                Place(RobloxTemplateMap.Part.RightArm, RightLimbRects, sheet);
                Place(RobloxTemplateMap.Part.LeftArm, LeftLimbRects, sheet);
            }
            else
            {
                Place(RobloxTemplateMap.Part.RightLeg, RightLimbRects, sheet);
                Place(RobloxTemplateMap.Part.LeftLeg, LeftLimbRects, sheet);
            }
            Texture2D tex = new Texture2D(TemplateWidth, TemplateHeight, TextureFormat.RGBA32, false);
            tex.SetPixels(sheet);
            tex.Apply();
            return tex;
        }
        finally
        {
            if (guideWasVisible) layerManager.SetLayerVisible(guideIdx, true);
            if (hideBaseLayer && baseWasVisible) layerManager.SetLayerVisible(0, true);
        }
    }

    Texture2D BuildTShirt()
    {
        Texture2D canvas = Composite(RobloxTemplateMap.Part.Torso);
        if (canvas == null) return null;
        Vector2 cell = RobloxRigBuilder.FaceCells[0];
        Color[] px = new Color[TShirtSize * TShirtSize];
        for (int y = 0; y < TShirtSize; y++)
        {
            for (int x = 0; x < TShirtSize; x++)
            {
                float u = (cell.x + (x + 0.5f) / TShirtSize) / 4f;
                float v = (cell.y + (y + 0.5f) / TShirtSize) / 3f;
                px[y * TShirtSize + x] = canvas.GetPixelBilinear(u, v);
            }
        }
        Destroy(canvas);
        Texture2D tex = new Texture2D(TShirtSize, TShirtSize, TextureFormat.RGBA32, false);
        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }

    Texture2D Composite(RobloxTemplateMap.Part part)
    {
        int submesh = avatar.GetPartSubmeshIndex(part);
        return submesh < 0 ? null : layeredExporter.GetSubmeshComposite(submesh, false);
    }

    /// <summary>Resamples each face cell of the part's composite into its template rectangle.</summary>
    bool Place(RobloxTemplateMap.Part part, RectInt[] rects, Color[] sheet)
    {
        Texture2D canvas = Composite(part);
        if (canvas == null) return false;
        Vector2[] cells = RobloxRigBuilder.FaceCells;
        for (int f = 0; f < rects.Length && f < cells.Length; f++)
        {
            RectInt r = rects[f];
            // Template rows count from the top; the sheet's rows from the bottom.
            int y0 = TemplateHeight - r.y - r.height;
            for (int row = 0; row < r.height; row++)
            {
                for (int col = 0; col < r.width; col++)
                {
                    float u = (cells[f].x + (col + 0.5f) / r.width) / 4f;
                    float v = (cells[f].y + (row + 0.5f) / r.height) / 3f;
                    sheet[(y0 + row) * TemplateWidth + r.x + col] = canvas.GetPixelBilinear(u, v);
                }
            }
        }
        Destroy(canvas);
        return true;
    }

    bool Ready()
    {
        if (paintEngine == null || layerManager == null || layeredExporter == null || textureExporter == null || avatar == null)
            return false;
        if (!avatar.IsRobloxAvatarLoaded())
        {
            Report("Load the Roblox avatar first (New Project > Roblox).", true);
            return false;
        }
        return true;
    }

    void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[RobloxClothing] " + message);
        else Debug.Log("[RobloxClothing] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
