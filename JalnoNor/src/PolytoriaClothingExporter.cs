using UnityEngine;
using XDPaint;

/// <summary>
/// Produces the two files the Polytoria web editor uploads: a clothing sheet built from the
/// five clothed parts (the head is left transparent), and a face texture.
///
/// The clothing sheet is composited from the per-submesh canvases the LayeredTextureExporter
/// already builds, with the guide layer hidden so the composite is free of guide art.
/// </summary>
public class PolytoriaClothingExporter : MonoBehaviour
{
    // The five parts the clothing lays out, in the order they are composited onto the sheet.
    public static readonly PolytoriaTemplateMap.Part[] LayOrder = new PolytoriaTemplateMap.Part[]
    {
        PolytoriaTemplateMap.Part.LeftLeg,
        PolytoriaTemplateMap.Part.RightLeg,
        PolytoriaTemplateMap.Part.LeftArm,
        PolytoriaTemplateMap.Part.RightArm,
        PolytoriaTemplateMap.Part.Torso
    };

    /// <summary>
    /// Scene references are wired in the inspector. Ready() requires all of them except statusBar.
    /// </summary>
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public PolytoriaAvatarController avatar;
    public StatusBarController statusBar;

    public string guideLayerName = "Template Guide";
    public bool hideBaseLayer = true;
    public string clothingFileName = "polytoria_clothing";
    public string faceFileName = "polytoria_face";

    /// <summary>Clothing-sheet export entry point.</summary>
    public void ExportClothing()
    {
        if (!Ready())
            return;
        Texture2D sheet = BuildClothingCanvas();
        if (sheet == null)
        {
            Report("No Polytoria clothing parts found to export.", true);
            return;
        }
        try
        {
            // The sheet is released in finally even if the export throws.
            textureExporter.ExportSingleTexture(sheet, clothingFileName);
            Report("Polytoria clothing composited from " + lastPartsCopied + " parts (" + avatar.CurrentBodyName() + "). Upload the PNG as a Shirt or Pants at polytoria.com/create.", false);
        }
        finally
        {
            Destroy(sheet);
        }
    }

    /// <summary>Number of parts actually copied into the last returned sheet.</summary>
    [HideInInspector] public int lastPartsCopied;
    [HideInInspector] public int lastPartsByMask;
    [HideInInspector] public int lastPartsByRects;

    /// <summary>
    /// Rebuilds the 1024x1024 clothing sheet from the per-submesh paint canvases the layer
    /// system already renders, with the guide layer (and optionally the base layer) switched
    /// off. Each part is composited over the parts laid before it.
    /// </summary>
    public Texture2D BuildClothingCanvas()
    {
        // The counters are reset first, so after an early null return they read zero.
        lastPartsCopied = 0;
        lastPartsByMask = 0;
        lastPartsByRects = 0;
        if (paintEngine == null || layerManager == null || layeredExporter == null || avatar == null)
            return null;
        // The guide art is hidden for the export and restored afterwards.
        int guideIdx = layerManager.FindLayerByName(guideLayerName);
        bool guideWasVisible = guideIdx >= 0 && layerManager.IsLayerVisible(guideIdx);
        // Layer 0 is treated as the base layer.
        bool baseWasVisible = layerManager.GetLayerCount() > 0 && layerManager.IsLayerVisible(0);
        // Only layers that were visible get hidden, so the finally block restores exactly the
        // prior state.
        if (guideIdx >= 0 && guideWasVisible)
            layerManager.SetLayerVisible(guideIdx, false);
        if (hideBaseLayer && baseWasVisible)
            layerManager.SetLayerVisible(0, false);

        const int size = 1024;
        // The sheet starts fully transparent; the head area and any unmapped regions stay that
        // way.
        Color[] sheet = new Color[size * size];
        try
        {
            // LayOrder decides overlap: a later part is composited over an earlier one, so the
            // torso wins where it overlaps.
            foreach (PolytoriaTemplateMap.Part part in LayOrder)
            {
                int submesh = avatar.GetPartSubmeshIndex(part);
                if (submesh < 0)
                    continue;
                Texture2D canvas = layeredExporter.GetSubmeshComposite(submesh, false);
                if (canvas == null)
                    continue;
                bool[] mask = BuildMaskFor(submesh);
                // The mesh coverage mask is preferred; the part's template rects are the
                // fallback when no mask could be built.
                if (mask != null)
                {
                    OverByMask(canvas, sheet, mask, size);
                    lastPartsByMask++;
                }
                else
                {
                    OverByRects(canvas, sheet, PolytoriaTemplateMap.RectsForPart(part), size);
                    lastPartsByRects++;
                }
                // Each composite is released once copied; a part that is skipped adds to none of
                // the counters.
                Destroy(canvas);
                lastPartsCopied++;
            }
        }
        finally
        {
            if (guideIdx >= 0 && guideWasVisible)
                layerManager.SetLayerVisible(guideIdx, true);
            if (hideBaseLayer && baseWasVisible)
                layerManager.SetLayerVisible(0, true);
        }

        if (lastPartsCopied == 0)
            return null;
        Texture2D sheetTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        sheetTex.SetPixels(sheet);
        sheetTex.Apply();
        return sheetTex;
    }

    /// <summary>
    /// The Head submesh's paint as a standalone texture, with the template guide hidden and
    /// the base layer hidden unless keepBase is set.
    /// </summary>
    public Texture2D BuildFaceTexture(bool keepBase)
    {
        if (paintEngine == null || layerManager == null || layeredExporter == null || avatar == null)
            return null;
        int head = avatar.GetPartSubmeshIndex(PolytoriaTemplateMap.Part.Head);
        if (head < 0)
            return null;
        int guideIdx = layerManager.FindLayerByName(guideLayerName);
        bool guideWasVisible = guideIdx >= 0 && layerManager.IsLayerVisible(guideIdx);
        bool baseWasVisible = layerManager.GetLayerCount() > 0 && layerManager.IsLayerVisible(0);
        if (guideIdx >= 0 && guideWasVisible)
            layerManager.SetLayerVisible(guideIdx, false);
        if (!keepBase && baseWasVisible)
            layerManager.SetLayerVisible(0, false);
        try
        {
            // Ownership of the returned texture passes to the caller. Layer visibility is restored
            // in finally even so.
            return layeredExporter.GetSubmeshComposite(head, false);
        }
        finally
        {
            if (guideIdx >= 0 && guideWasVisible)
                layerManager.SetLayerVisible(guideIdx, true);
            if (!keepBase && baseWasVisible)
                layerManager.SetLayerVisible(0, true);
        }
    }

    public void ExportFace()
    {
        if (!Ready())
            return;
        // The face export keeps the base layer, unlike the face captured for carrying, which drops
        // it.
        Texture2D face = BuildFaceTexture(true);
        if (face == null)
        {
            Report("No Head submesh found, or its texture could not be composited.", true);
            return;
        }
        textureExporter.ExportSingleTexture(face, faceFileName);
        Destroy(face);
    }

    bool Ready()
    {
        if (paintEngine == null || layerManager == null || layeredExporter == null || textureExporter == null || avatar == null)
            return false;
        if (!avatar.IsPolytoriaAvatarLoaded())
        {
            Report("Load the Polytoria avatar first (New Project > Polytoria).", true);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Coverage mask for one paint submesh (positional index), built from the mesh of the
    /// painted object at the sheet's resolution.
    /// </summary>
    bool[] BuildMaskFor(int positional)
    {
        PaintManager pm = paintEngine.GetPaintManagerByIndex(positional);
        if (pm == null)
            return null;
        Mesh m = ModelSurfaceList.AssetMeshOf(pm.ObjectForPainting != null ? pm.ObjectForPainting : pm.gameObject);
        // The mask is built at 1024 to match the sheet; null sends the part to the template-rect
        // path.
        return PolytoriaPartMask.Build(m, pm.SubMesh, 1024);
    }

    /// <summary>
    /// Places a whole-sheet composite onto the sheet using a mask: masked pixels get source-
    /// over compositing, everything else is left untouched.
    /// </summary>
    static void OverByMask(Texture2D source, Color[] dst, bool[] mask, int size)
    {
        // Same-size sources are read directly; any other size is resampled bilinearly at pixel
        // centers.
        bool sameSize = source.width == size && source.height == size;
        Color[] src = sameSize ? source.GetPixels() : null;
        for (int y = 0; y < size; y++)
        {
            int row = y * size;
            for (int x = 0; x < size; x++)
            {
                // The sheet index is y*size + x, rows from the bottom, the same layout as
                // Texture2D.GetPixels.
                int i = row + x;
                if (!mask[i])
                    continue;
                Color over = sameSize ? src[i] : source.GetPixelBilinear((x + 0.5f) / size, (y + 0.5f) / size);
                dst[i] = Over(over, dst[i]);
            }
        }
    }

    static void OverByRects(Texture2D source, Color[] dst, RectInt[] rects, int size)
    {
        bool sameSize = source.width == size && source.height == size;
        Color[] src = sameSize ? source.GetPixels() : null;
        foreach (RectInt r in rects)
        {
            // Template rects are turned into Unity's bottom-up row index before indexing the
            // sheet.
            int unityY = PolytoriaTemplateMap.ToUnityY(r);
            for (int row = 0; row < r.height; row++)
            {
                int y = unityY + row;
                for (int col = 0; col < r.width; col++)
                {
                    int x = r.x + col;
                    int idx = y * size + x;
                    Color over = sameSize ? src[idx] : source.GetPixelBilinear((x + 0.5f) / size, (y + 0.5f) / size);
                    dst[idx] = Over(over, dst[idx]);
                }
            }
        }
    }

    /// <summary>Source-over compositing with straight (unassociated) alpha.</summary>
    static Color Over(Color a, Color b)
    {
        // Example: a red source at alpha 0.5 over opaque blue gives outA 1 and colour (0.5, 0,
        // 0.5).
        float outA = a.a + b.a * (1f - a.a);
        // Guards against dividing by zero when both inputs are fully transparent.
        if (outA <= 0.000001f)
            return new Color(0f, 0f, 0f, 0f);
        float bFactor = b.a * (1f - a.a);
        return new Color(
            (a.r * a.a + b.r * bFactor) / outA,
            (a.g * a.a + b.g * bFactor) / outA,
            (a.b * a.a + b.b * bFactor) / outA,
            outA);
    }

    void Report(string message, bool isError)
    {
        if (isError)
            Debug.LogWarning("[PolytoriaClothing] " + message);
        else
            Debug.Log("[PolytoriaClothing] " + message);
        if (statusBar != null)
            statusBar.SetStatus(message);
    }
}
