using JalnoNor.Grass;
using UnityEngine;

/// <summary>
/// The grass card starter: builds the card (GrassCardBuilder) and loads it as the model, with
/// the card guide (GrassCardGuide) on its own layer under a paint layer. Density, blade size
/// variation and the atlas layout are kept in UserPreferences; density and layout apply to the
/// loaded card at once, size variation on the next build.
/// </summary>
public class GrassController : AssetStarterController
{
    public GrassCardBuilder builder;
    public GrassCardGuide guide;

    /// <summary>atlas layouts offered, as cells across and down.</summary>
    public static readonly Vector2Int[] Layouts =
    {
        new Vector2Int(1, 1), new Vector2Int(2, 1), new Vector2Int(2, 2), new Vector2Int(4, 2), new Vector2Int(4, 4)
    };
    public static readonly string[] LayoutNames = { "1 x 1", "2 x 1", "2 x 2", "4 x 2", "4 x 4" };

    /// <summary>share of the field's clumps shown, 0..1.</summary>
    public float density = 0.35f;
    /// <summary>spread of blade height and width around the default, 0..1.</summary>
    public float heightVariation = 0.5f;
    public float widthVariation = 0.5f;
    public int layoutIndex;

    public event System.Action OnSettingsChanged;

    protected override void Start()
    {
        paintLayerName = "Paint";
        guideLayerName = GrassCardMap.GuideLayerName;
        addGuideLayer = true;
        forcedResolution = GrassCardMap.DefaultResolution;
        askResolution = false;
        readyMessage = "Grass card ready - paint blades on the master card; the field shows them in 3D.";
        LoadOptions();
        base.Start();
    }

    public void LoadOptions()
    {
        density = Mathf.Clamp01(UserPreferences.GetGrassDensity(density));
        heightVariation = Mathf.Clamp01(UserPreferences.GetGrassHeightVariation(heightVariation));
        widthVariation = Mathf.Clamp01(UserPreferences.GetGrassWidthVariation(widthVariation));
        layoutIndex = Mathf.Clamp(UserPreferences.GetGrassLayoutIndex(layoutIndex), 0, Layouts.Length - 1);
    }

    public void SaveOptions()
    {
        UserPreferences.SaveGrassDensity(density);
        UserPreferences.SaveGrassHeightVariation(heightVariation);
        UserPreferences.SaveGrassWidthVariation(widthVariation);
        UserPreferences.SaveGrassLayoutIndex(layoutIndex);
    }

    /// <summary>Starter entry: builds a fresh card and loads it.</summary>
    public void OpenGrass()
    {
        if (builder == null)
        {
            Report("Grass: not wired (needs a GrassCardBuilder).", true);
            return;
        }
        RunStarter();
    }

    public bool IsGrassCardLoaded()
    {
        return loaded && builder != null && builder.lastMesh != null;
    }

    public override GameObject BuildSurface()
    {
        if (builder == null) return null;
        ApplySizeVariation();
        Vector2Int cells = Layouts[Mathf.Clamp(layoutIndex, 0, Layouts.Length - 1)];
        builder.atlasCellsX = cells.x;
        builder.atlasCellsY = cells.y;
        GameObject card = builder.BuildCard();
        ApplyDensity();
        return card;
    }

    public override Texture2D BuildGuideTexture(int size)
    {
        if (guide == null || builder == null) return null;
        return guide.Build(size, builder.atlasCellsX, builder.atlasCellsY);
    }

    public void SetDensity(float v)
    {
        density = Mathf.Clamp01(v);
        ApplyDensity();
        Changed();
    }

    public void SetHeightVariation(float v)
    {
        heightVariation = Mathf.Clamp01(v);
        Changed();
    }

    public void SetWidthVariation(float v)
    {
        widthVariation = Mathf.Clamp01(v);
        Changed();
    }

    public void SetLayout(int index)
    {
        layoutIndex = Mathf.Clamp(index, 0, Layouts.Length - 1);
        if (builder != null && IsGrassCardLoaded())
            builder.SetAtlasLayout(Layouts[layoutIndex].x, Layouts[layoutIndex].y);
        Changed();
    }

    void Changed()
    {
        SaveOptions();
        if (OnSettingsChanged != null) OnSettingsChanged();
    }

    void ApplyDensity()
    {
        if (builder == null || builder.fieldClumpIndexEnds == null) return;
        int total = builder.fieldClumpIndexEnds.Length;
        builder.SetVisibleClumpCount(Mathf.Max(1, Mathf.RoundToInt(total * density)));
    }

    void ApplySizeVariation()
    {
        float h = (GrassCardMap.DefaultBladeMinHeight + GrassCardMap.DefaultBladeMaxHeight) * 0.5f;
        float w = (GrassCardMap.DefaultBladeMinWidth + GrassCardMap.DefaultBladeMaxWidth) * 0.5f;
        builder.bladeMinHeight = h * (1f - heightVariation * 0.9f);
        builder.bladeMaxHeight = h * (1f + heightVariation * 0.9f);
        builder.bladeMinWidth = w * (1f - widthVariation * 0.9f);
        builder.bladeMaxWidth = w * (1f + widthVariation * 0.9f);
    }

    /// <summary>The painted card without the guide layer, read back at canvas size; null when no
    /// card is loaded.</summary>
    public Texture2D PaintedComposite(LayeredTextureExporter exporter)
    {
        if (!IsGrassCardLoaded() || exporter == null) return null;
        int guideIndex = layerManager != null ? layerManager.FindLayerByName(guideLayerName) : -1;
        bool guideShown = guideIndex >= 0 && layerManager.IsLayerVisible(guideIndex);
        if (guideShown) layerManager.SetLayerVisible(guideIndex, false);
        try
        {
            return exporter.GetSubmeshComposite(0, false);
        }
        finally
        {
            if (guideShown) layerManager.SetLayerVisible(guideIndex, true);
        }
    }

    /// <summary>Shows a message on the status bar and in the log.</summary>
    public void Say(string message, bool error)
    {
        Report(message, error);
    }
}
