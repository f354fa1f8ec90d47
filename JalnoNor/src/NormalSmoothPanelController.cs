using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// NORMAL SMOOTHING panel - recompute a loaded model's vertex normals from its own
/// geometry, at a chosen crease angle, so faceted surface shading goes round.
///
/// The recompute itself belongs to MeshNormalSmoother - this class owns only the
/// controls.
///
/// The buttons are disabled until a model is actually loaded.
/// </summary>
public class NormalSmoothPanelController : MonoBehaviour
{
    public MeshNormalSmoother smoother;
    public MeshNormalFlipper flipper;
    public AppManager appManager;
    public ModelImporter modelImporter;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private Slider angleSlider;
    private Label angleValue;
    private Toggle weightedToggle;
    private Button applyBtn;
    private Button revertBtn;
    private Button flipBtn;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // Without a smoother nothing is bound at all, so the panel's controls stay inert.
        if (smoother == null || doc == null) return;

        if (modelImporter == null && appManager != null) modelImporter = appManager.modelImporter;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        // Optional, like the other collaborators.
        if (flipper == null) flipper = Object.FindObjectOfType<MeshNormalFlipper>(true);

        var root = doc.rootVisualElement;
        angleSlider     = root.Q<Slider>("normal-smooth-slider");
        angleValue      = root.Q<Label>("normal-smooth-value");
        weightedToggle  = root.Q<Toggle>("normal-smooth-weighted");
        applyBtn        = root.Q<Button>("normal-smooth-apply-btn");
        revertBtn       = root.Q<Button>("normal-smooth-revert-btn");
        flipBtn         = root.Q<Button>("normal-smooth-flip-btn");

        // Initial state mirrors the component's inspector defaults, so the panel and
        // the component agree without the user touching anything.
        if (angleSlider != null)
        {
            // Set with notify, so the callback is registered only afterwards; otherwise this write
            // would echo back into the smoother.
            angleSlider.value = smoother.smoothingAngle;
            angleSlider.RegisterValueChangedCallback(OnAngleChanged);
        }
        // Called outside the slider check so the label is right even when the slider is absent.
        UpdateAngleLabel(smoother.smoothingAngle);

        if (weightedToggle != null)
        {
            weightedToggle.SetValueWithoutNotify(smoother.areaWeighted);
            CheckboxToggle.Attach(weightedToggle, theme);
            weightedToggle.RegisterValueChangedCallback(OnWeightedChanged);
        }

        if (applyBtn != null) applyBtn.clicked += OnApply;
        if (revertBtn != null) revertBtn.clicked += OnRevert;
        if (flipBtn != null) flipBtn.clicked += OnFlip;

        // Keep the enabled state honest as models come and go.
        if (modelImporter != null) modelImporter.OnModelLoaded += OnModelLoaded;
        if (appManager != null) appManager.OnStateChanged += OnStateChanged;

        RefreshEnabled();
    }

    void OnDestroy()
    {
        if (modelImporter != null) modelImporter.OnModelLoaded -= OnModelLoaded;
        if (appManager != null) appManager.OnStateChanged -= OnStateChanged;
    }

    void OnAngleChanged(ChangeEvent<float> evt)
    {
        if (smoother != null) smoother.smoothingAngle = evt.newValue;
        UpdateAngleLabel(evt.newValue);
    }

    void OnWeightedChanged(ChangeEvent<bool> evt)
    {
        if (smoother != null) smoother.areaWeighted = evt.newValue;
    }

    void OnApply()
    {
        if (smoother != null) smoother.SmoothCurrentModel();
    }

    void OnRevert()
    {
        if (smoother != null) smoother.RevertCurrentModel();
    }

    void OnFlip()
    {
        if (flipper == null) flipper = Object.FindObjectOfType<MeshNormalFlipper>(true);
        if (flipper != null) flipper.FlipCurrentModel();
    }

    void OnModelLoaded(GameObject model) { RefreshEnabled(); }
    void OnStateChanged(AppManager.AppState state) { RefreshEnabled(); }

    void UpdateAngleLabel(float angle)
    {
        // Whole degrees only - a decimal here would just be noise.
        if (angleValue != null) angleValue.text = Mathf.RoundToInt(angle).ToString();
    }

    bool HasModel()
    {
        if (modelImporter != null && modelImporter.currentModel != null) return true;
        // Falls back to the app manager's importer in case the local reference is unset.
        return appManager != null && appManager.modelImporter != null &&
               appManager.modelImporter.currentModel != null;
    }

    void RefreshEnabled()
    {
        bool has = HasModel();
        if (applyBtn != null) applyBtn.SetEnabled(has);
        if (revertBtn != null) revertBtn.SetEnabled(has);
        if (flipBtn != null) flipBtn.SetEnabled(has);
    }
}
