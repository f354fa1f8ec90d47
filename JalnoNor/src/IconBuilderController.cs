using UnityEngine;

/// <summary>
/// The Icon Builder: New Icon starts a 2048 transparent square over a black backdrop to paint an
/// icon on (in white); the export size (16 to 512) and Pixel Soft / Pixel Hard are set on the
/// bar below the viewport, and the Export window writes one transparent PNG of that size.
/// </summary>
public class IconBuilderController : MonoBehaviour
{
    public const string IconObjectName = "Icon";
    public static readonly int[] Sizes = { 16, 32, 48, 64, 128, 256, 512 };

    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public StatusBarController statusBar;
    public IconSurfaceBuilder builder;
    public IconOptionBar optionBar;
    public IconPreviewWindow previewWindow;

    public int exportSize = 256;
    /// <summary>Pixel Hard (alpha snapped on/off) instead of Pixel Soft.</summary>
    public bool hardPixels;

    public event System.Action OnSettingsChanged;

    bool opened;
    bool wasLoaded;

    /// <summary>Start a new icon: the blank square canvas, painted in white from here.</summary>
    public void OpenIcon()
    {
        if (appManager == null) appManager = FindObjectOfType<AppManager>(true);
        if (appManager == null || builder == null) return;
        Texture2D canvas = builder.BlankCanvas(IconSurfaceBuilder.CanvasSize);
        opened = true;
        appManager.LoadImagePlane(canvas, IconObjectName, "", IconSurfaceBuilder.CanvasSize, true);
        if (statusBar != null) statusBar.SetStatus("Icon Builder: paint your icon in white, then pick a size and export.");
    }

    /// <summary>True while the loaded model is the icon canvas started here.</summary>
    public bool IsIconLoaded()
    {
        if (!opened || appManager == null || appManager.modelImporter == null) return false;
        ModelImporter mi = appManager.modelImporter;
        return mi.currentModel != null && mi.currentModel.name == IconObjectName && string.IsNullOrEmpty(mi.currentFilePath);
    }

    public string ModeLabel()
    {
        return hardPixels ? "Pixel Hard" : "Pixel Soft";
    }

    public void SetExportSize(int size)
    {
        if (size <= 0) return;
        exportSize = size;
        Changed();
    }

    public void SetHardPixels(bool hard)
    {
        hardPixels = hard;
        Changed();
    }

    /// <summary>The painted canvas, all layers flattened, shrunk to the export size; null when no icon is loaded.</summary>
    public Texture2D RenderIcon()
    {
        if (!IsIconLoaded() || layeredExporter == null || builder == null) return null;
        Texture2D canvas = layeredExporter.GetSubmeshComposite(0, true);
        if (canvas == null) return null;
        Texture2D icon = builder.Shrink(canvas, exportSize, hardPixels);
        Destroy(canvas);
        return icon;
    }

    void Changed()
    {
        if (OnSettingsChanged != null) OnSettingsChanged();
    }

    void Update()
    {
        // The bar, backdrop and preview follow whether the icon canvas is the loaded model.
        bool loaded = IsIconLoaded();
        if (loaded == wasLoaded) return;
        wasLoaded = loaded;
        if (builder != null)
        {
            if (loaded) builder.ShowBackdrop(appManager.modelImporter.currentModel);
            else builder.HideBackdrop();
        }
        if (optionBar != null) optionBar.SetVisible(loaded);
        if (!loaded && previewWindow != null) previewWindow.SetOpen(false);
        if (!loaded) opened = false;
    }
}
