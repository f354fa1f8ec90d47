// The project's Skybox Maker mode: builds the paintable sky cube, loads it as the model and views it from inside.
using JalnoNor.Skybox;
using UnityEngine;

/// <summary>
/// Tools > Generators > Skybox. Asks for the target platform (preset) through the platform
/// dialog when there is one, builds the cube with <see cref="SkyboxCubeBuilder"/> at the preset's
/// face resolution and loads it as the current model; once painting is ready the view moves
/// inside the cube. Loading any other model leaves the inside view.
/// </summary>
public class SkyboxController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public SkyboxCubeBuilder builder;
    public SkyboxInteriorView interiorView;
    public SkyHorizonPainter horizonPainter;
    public SkyboxPlatformDialog platformDialog;
    public SkyboxReferenceCube referenceCube;

    public int presetIndex = SkyboxMap.DefaultPresetIndex;
    public event System.Action OnSkyboxChanged;

    private GameObject cube;
    private bool hooked;

    /// <summary>Starts a new skybox: the platform dialog first when wired, else the saved preset.</summary>
    public void OpenSkybox()
    {
        int saved = SkyboxMap.ClampPresetIndex(UserPreferences.GetSkyboxPreset(SkyboxMap.DefaultPresetIndex));
        if (platformDialog != null) platformDialog.Show(saved, CreateSkybox);
        else CreateSkybox(saved);
    }

    public void CreateSkybox(int preset)
    {
        if (appManager == null || builder == null)
        {
            Say("Skybox Maker is not available in this scene.");
            return;
        }
        Hook();
        presetIndex = SkyboxMap.ClampPresetIndex(preset);
        UserPreferences.SaveSkyboxPreset(presetIndex);
        if (paintEngine != null) paintEngine.paintResolutionOverride = SkyboxMap.PresetCanvasResolution(presetIndex);
        cube = builder.Build();
        appManager.LoadRebuiltModel(cube, null);
        Say("Skybox: " + SkyboxMap.PresetSummary(presetIndex));
    }

    /// <summary>The sky cube is the current model.</summary>
    public bool IsSkyboxLoaded()
    {
        return cube != null && appManager != null && appManager.modelImporter != null
            && appManager.modelImporter.currentModel == cube;
    }

    public GameObject Cube()
    {
        return IsSkyboxLoaded() ? cube : null;
    }

    void Hook()
    {
        if (hooked) return;
        hooked = true;
        if (paintEngine != null) paintEngine.OnPaintReady += OnPaintReady;
        if (appManager != null && appManager.modelImporter != null) appManager.modelImporter.OnModelLoaded += OnModelLoaded;
    }

    void OnDestroy()
    {
        if (!hooked) return;
        if (paintEngine != null) paintEngine.OnPaintReady -= OnPaintReady;
        if (appManager != null && appManager.modelImporter != null) appManager.modelImporter.OnModelLoaded -= OnModelLoaded;
    }

    void OnPaintReady()
    {
        if (!IsSkyboxLoaded()) return;
        if (interiorView != null) interiorView.Enter(cube.transform.position);
        if (OnSkyboxChanged != null) OnSkyboxChanged();
    }

    void OnModelLoaded(GameObject model)
    {
        if (model == cube && cube != null) return;
        cube = null;
        if (interiorView != null) interiorView.Exit();
        if (referenceCube != null) referenceCube.SetVisible(false);
        if (OnSkyboxChanged != null) OnSkyboxChanged();
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
