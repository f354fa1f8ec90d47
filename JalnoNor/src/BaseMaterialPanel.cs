using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Material panel's "Base" controls: the per-model material every mesh answers to before any
/// paint has been laid.
///
/// Controls over <see cref="SubmeshBaseMaterialController"/>: metallic and roughness sliders, a
/// substrate tint, and four one-tap presets (plastic, metal, matte, polished). Each edits the controller's
/// <b>base</b>, so the value sits underneath anything you paint on that mesh. These controls need the
/// PBR display turned on: without it the base values are kept but not shown.
///
/// <b>The tint is the color under your paint.</b> The swatch takes the <i>current brush color</i>, and it
/// is per mesh, so a sword and its scabbard can rest in different colors.
///
/// Preset semantics: applying a preset sets this mesh's values. <b>Apply to whole model</b> spreads the
/// last preset you pressed across every mesh.
///
/// The panel also carries the model-wide view settings (normal strength, reflections, displacement,
/// parallax occlusion) and the Enhanced PBR toggle.
/// </summary>
public class BaseMaterialPanel : MonoBehaviour
{
    public SubmeshBaseMaterialController baseMaterial;
    public SubmeshSelectionController submeshSelection;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;
    public UIThemeController theme;
    public ImportedPbrChannelSeeder pbrSeeder;

    private SegmentedControl displaySeg;
    private Label displayNote;
    private Label targetLabel;
    private Slider metallicSlider;
    private Label metallicValue;
    private Slider roughSlider;
    private Label roughValue;
    /// <summary>
    /// The one model-wide normal strength, deliberately not per mesh; routed to
    /// <see cref="PaintEngine.SetNormalStrength"/>.
    /// </summary>
    private Slider normalSlider;
    private Label normalValue;
    /// <summary>
    /// Says plainly that the normal strength is model-wide while the rest of this panel follows the
    /// selection, because a lone slider here looks like it belongs to the selected mesh.
    /// </summary>
    private Label normalNote;
    private Label coveredNote;
    /// <summary>
    /// How much of the environment the surface reflects. A view setting for the whole model.
    /// </summary>
    private Slider reflectSlider;
    /// <summary>
    /// Displacement strength for the whole model, shown as a percent of <see cref="PaintEngine.displaceFraction"/>.
    /// </summary>
    private Slider displaceSlider;
    private Label displaceValue;
    /// <summary>
    /// Parallax occlusion depth for the whole model, shown as a percent of <see cref="PaintEngine.pomDepth"/>.
    /// </summary>
    private Slider pomSlider;
    private Label pomValue;
    private Label reflectValue;
    /// <summary>
    /// Explains what the reflections slider does, or why it is disabled.
    /// </summary>
    private Label reflectNote;
    private VisualElement tintRow;
    private VisualElement tintSwatch;
    private Label tintNote;
    private Button plasticButton;
    private Button metalButton;
    private Button matteButton;
    private Button polishedButton;
    private Button applyAllButton;
    private Button resetButton;
    private BaseMaterialPreset.Kind lastPreset;
    private bool refreshing;
    public PbrPaintMode pbrPaintMode;

    /// <summary>
    /// Toggles Enhanced PBR (<see cref="PaintEngine.threeIBL"/>) for the whole model.
    /// </summary>
    public Button threeIblButton;
    public DefaultEnvironmentLoader environmentLoader;
    public EnvironmentStudioToggle studioToggle;

    public void Initialize(UIDocument doc, SubmeshBaseMaterialController backend, SubmeshSelectionController selection)
    {
        baseMaterial = backend;
        submeshSelection = selection;
        // The backend references are stored even when there is no UI, so callers still see them.
        // Everything after this line needs the document.
        if (doc == null || doc.rootVisualElement == null) return;

        var root = doc.rootVisualElement;
        displayNote = root.Q<Label>("basemat-display-note");
        targetLabel = root.Q<Label>("basemat-target-label");
        metallicSlider = root.Q<Slider>("basemat-metallic-slider");
        metallicValue = root.Q<Label>("basemat-metallic-value");
        roughSlider = root.Q<Slider>("basemat-rough-slider");
        roughValue = root.Q<Label>("basemat-rough-value");
        normalSlider = root.Q<Slider>("basemat-normal-slider");
        normalValue = root.Q<Label>("basemat-normal-value");
        normalNote = root.Q<Label>("basemat-normal-note");
        coveredNote = root.Q<Label>("basemat-covered-note");
        reflectSlider = root.Q<Slider>("basemat-reflect-slider");
        displaceSlider = root.Q<Slider>("basemat-displace-slider");
        displaceValue = root.Q<Label>("basemat-displace-value");
        pomSlider = root.Q<Slider>("basemat-pom-slider");
        pomValue = root.Q<Label>("basemat-pom-value");
        reflectValue = root.Q<Label>("basemat-reflect-value");
        reflectNote = root.Q<Label>("basemat-reflect-note");
        tintRow = root.Q<VisualElement>("basemat-tint-row");
        tintNote = root.Q<Label>("basemat-tint-note");
        plasticButton = root.Q<Button>("basemat-preset-plastic-btn");
        metalButton = root.Q<Button>("basemat-preset-metal-btn");
        matteButton = root.Q<Button>("basemat-preset-matte-btn");
        polishedButton = root.Q<Button>("basemat-preset-polished-btn");
        applyAllButton = root.Q<Button>("basemat-apply-all-btn");
        resetButton = root.Q<Button>("basemat-reset-btn");

        BuildDisplayToggle(root);

        threeIblButton = root.Q<Button>("basemat-threeibl-btn");
        if (threeIblButton != null) threeIblButton.clicked += OnThreeIblClicked;

        if (studioToggle != null) studioToggle.Bind(root);

        BuildTintSwatch();

        if (metallicSlider != null)
            metallicSlider.RegisterValueChangedCallback(e => OnMetallicChanged(e.newValue));
        if (roughSlider != null)
            roughSlider.RegisterValueChangedCallback(e => OnRoughChanged(e.newValue));

        if (normalSlider != null)
        {
            // Seed the saved value into the slider without firing it back.
            float normal = UserPreferences.GetNormalStrength(paintEngine != null ? paintEngine.normalStrength : 1f);
            // This applies the saved strength even if the slider is never touched, so the view
            // matches the stored setting at startup.
            if (paintEngine != null) paintEngine.SetNormalStrength(normal);
            normalSlider.SetValueWithoutNotify(normal);
            if (normalValue != null) normalValue.text = normal.ToString("0.00");
            normalSlider.RegisterValueChangedCallback(e => OnNormalStrengthChanged(e.newValue));
        }

        if (reflectSlider != null)
        {
            // Seed from PaintEngine.envReflections via SetValueWithoutNotify, like the normal strength
            // above; without a paintEngine the slider starts at 1.
            float reflections = paintEngine != null ? paintEngine.envReflections : 1f;
            reflectSlider.SetValueWithoutNotify(reflections);
            if (reflectValue != null) reflectValue.text = reflections.ToString("0.00");
            reflectSlider.RegisterValueChangedCallback(e => OnReflectionsChanged(e.newValue));
        }

        if (displaceSlider != null)
        {
            // Shown as a percent of PaintEngine.displaceFraction.
            float disp = paintEngine != null ? paintEngine.displaceFraction * 100f : 0f;
            displaceSlider.SetValueWithoutNotify(disp);
            if (displaceValue != null) displaceValue.text = disp.ToString("0.0") + "%";
            displaceSlider.RegisterValueChangedCallback(e => OnDisplacementChanged(e.newValue));
        }

        if (pomSlider != null)
        {
            // This is the same fraction-to-percent mapping as displacement. A pomDepth of 0.04
            // shows as 4.0%.
            float pom = paintEngine != null ? paintEngine.pomDepth * 100f : 0f;
            pomSlider.SetValueWithoutNotify(pom);
            if (pomValue != null) pomValue.text = pom.ToString("0.0") + "%";
            pomSlider.RegisterValueChangedCallback(e => OnParallaxOcclusionChanged(e.newValue));
        }

        WirePreset(plasticButton, BaseMaterialPreset.Kind.AllPlastic);
        WirePreset(metalButton, BaseMaterialPreset.Kind.AllMetal);
        WirePreset(matteButton, BaseMaterialPreset.Kind.Matte);
        WirePreset(polishedButton, BaseMaterialPreset.Kind.Polished);

        if (applyAllButton != null)
        {
            applyAllButton.clicked += OnApplyAll;
            applyAllButton.tooltip = "Apply the last preset you pressed to every mesh in the model.";
        }

        if (resetButton != null)
        {
            resetButton.clicked += OnReset;
            resetButton.tooltip = "Return this mesh to the neutral defaults (non-metal, medium roughness).";
        }

        // Any controller change, including apply-to-all and reset, comes back through Refresh.
        // That is why the button handlers don't update the sliders themselves.
        if (baseMaterial != null) baseMaterial.OnChanged += Refresh;
        if (submeshSelection != null) submeshSelection.OnSelectionChanged += OnSelectionChanged;

        // Refresh whenever whole-model paint is bound or cleared.
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += Refresh;
            paintEngine.OnPaintCleared += Refresh;
        }

        // The first Refresh runs only after all handlers are wired, so the initial enabled and
        // disabled states and the notes reflect the loaded engine.
        Refresh();
    }

    private void OnDestroy()
    {
        // These unsubscriptions mirror Initialize. Without them, the longer-lived controllers
        // would keep calling Refresh on a destroyed panel.
        if (baseMaterial != null) baseMaterial.OnChanged -= Refresh;
        if (submeshSelection != null) submeshSelection.OnSelectionChanged -= OnSelectionChanged;
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= Refresh;
            paintEngine.OnPaintCleared -= Refresh;
        }
    }

    private void OnSelectionChanged(int index)
    {
        Refresh();
    }

    /// <summary>Resolves which mesh these controls target.</summary>
    private int TargetIndex()
    {
        // -1 is the only "nothing to target" result, used when there is no engine or no meshes.
        // Each handler checks for it before touching the controller.
        if (paintEngine == null || paintEngine.GetSubmeshCount() <= 0) return -1;
        // With no selection controller, the panel always edits the first mesh.
        if (submeshSelection == null) return 0;
        int index = submeshSelection.SelectedIndex;
        // A selection that is negative or past the end falls back to mesh 0 rather than failing.
        // For example, a stale index of 5 on a 3-mesh model edits mesh 1 of 3.
        if (index < 0 || index >= paintEngine.GetSubmeshCount()) return 0;
        return index;
    }

    /// <summary>
    /// The panel's own PBR Display: an Off/On SegmentedControl. On shows the model through the PBR
    /// shader, so the substrate tint and the painted PBR channels become visible.
    /// </summary>
    private void BuildDisplayToggle(VisualElement root)
    {
        var host = root.Q("basemat-display-seg");
        if (host == null) return;
        // The theme is looked up lazily, including inactive objects, when no reference was
        // assigned.
        if (theme == null) theme = FindFirstObjectByType<UIThemeController>(FindObjectsInactive.Include);

        // The initial state is read from the engine, and ApplyDisplay runs before the control is
        // built. The renderers and the segment's starting value therefore agree from the first
        // frame.
        bool on = paintEngine != null && paintEngine.useSmpPbrDisplay;
        ApplyDisplay(on);
        displaySeg = new SegmentedControl(theme);
        // Only a user click goes through OnUserDisplayClicked, which also turns PBR painting on.
        // SetDisplay skips that coupling.
        displaySeg.onChange = v => OnUserDisplayClicked(v == "on");
        host.Add(displaySeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "off", label = "Off", tooltip = "The normal display. Everything looks exactly as it always has." },
            new SegmentedControl.Option { value = "on", label = "On", tooltip = "Show the model through the PBR shader: substrate tint and painted PBR channels become visible." },
        }, on ? "on" : "off"));
    }

    /// <summary>Applies PBR display state to the renderers. Returns the count of renderers switched.</summary>
    private int ApplyDisplay(bool on)
    {
        if (paintEngine == null) return 0;
        int switched = paintEngine.SetSmpPbrDisplay(on);
        // Cached per-mesh material references go stale when the renderers' materials change, so the
        // controller rebinds before it reapplies.
        if (baseMaterial != null) { baseMaterial.InvalidateMaterialCache(); baseMaterial.ReapplyAll(); }
        // Visibility is reapplied after the display swap, since the swap changes the renderers'
        // materials.
        if (paintEngine.submeshVisibility != null) paintEngine.submeshVisibility.ReapplyAll();
        return switched;
    }

    /// <summary>External entry point: set PBR display to a specific state.</summary>
    public void SetDisplay(bool on)
    {
        if (paintEngine == null) return;
        // Asking for the state that is already active is a no-op. This avoids a redundant material
        // swap, cache rebuild and status message.
        if (paintEngine.useSmpPbrDisplay == on) return;
        OnDisplayChanged(on);
    }

    /// <summary>
    /// A <b>user</b> click on the Off/On control. Going on also turns on the model-wide PBR Paint, so the
    /// display and the paint controls agree.
    /// </summary>
    private void OnUserDisplayClicked(bool on)
    {
        OnDisplayChanged(on);
        // Turning the display off leaves PBR painting as it is. Only the on direction is coupled.
        if (!on) return;
        if (pbrPaintMode == null) pbrPaintMode = FindFirstObjectByType<PbrPaintMode>(FindObjectsInactive.Include);
        if (pbrPaintMode != null && !pbrPaintMode.on)
        {
            pbrPaintMode.SetOn(true);
            if (statusBar != null) statusBar.SetStatus("PBR display on - PBR painting turned on too (P/B/R tab).");
        }
    }

    /// <summary>
    /// The Off/On switch on its own: applies the display state, reports it, and refreshes the panel.
    /// </summary>
    private void OnDisplayChanged(bool on)
    {
        if (paintEngine == null) return;
        // The message picks among three cases: meshes were switched, no model is loaded yet (the
        // state applies on load), or a model is present but nothing needed switching.
        int switched = ApplyDisplay(on);
        if (statusBar != null)
        {
            if (switched > 0)
                statusBar.SetStatus("PBR display " + (on ? "on" : "off") + " - " + switched + " mesh(es) switched.");
            else if (paintEngine.GetSubmeshCount() <= 0)
                statusBar.SetStatus("PBR display " + (on ? "on" : "off") + " - it will apply when you load a model.");
            else
                statusBar.SetStatus("PBR display " + (on ? "on" : "off") + ".");
        }
        Refresh();
    }

    /// <summary>
    /// The Enhanced PBR button's text and border color while it is on (plus the On/Off label text, see
    /// <see cref="RefreshThreeIblButton"/>).
    /// </summary>
    public static readonly Color ThreeIblOnColor = new Color(0.0f, 1.0f, 1.0f, 1.0f);

    /// <summary>
    /// Flips Enhanced PBR through <see cref="PaintEngine.SetThreeIBL"/> and reports how many meshes it
    /// applied to, or that PBR Display must be on to see it.
    /// </summary>
    public void OnThreeIblClicked()
    {
        if (paintEngine == null) return;
        // The button toggles from the engine's current flag, not from button state, so the label
        // can't drift from the engine.
        bool next = !paintEngine.threeIBL;
        int switched = paintEngine.SetThreeIBL(next);
        if (statusBar != null)
        {
            // The toggle still changes state when the display is off. The message only says it
            // won't be visible yet.
            if (!paintEngine.useSmpPbrDisplay)
                statusBar.SetStatus("Enhanced PBR " + (next ? "on" : "off") + " - turn PBR Display on to see it.");
            else
                statusBar.SetStatus("Enhanced PBR " + (next ? "on" : "off") + " - " + switched + " mesh(es).");
        }
        RefreshThreeIblButton();
    }

    public void RefreshThreeIblButton()
    {
        if (threeIblButton == null || paintEngine == null) return;
        bool on = paintEngine.threeIBL;
        threeIblButton.text = "Enhanced PBR: " + (on ? "On" : "Off");
        if (on)
        {
            threeIblButton.style.color = ThreeIblOnColor;
            threeIblButton.style.borderTopColor = ThreeIblOnColor;
            threeIblButton.style.borderBottomColor = ThreeIblOnColor;
            threeIblButton.style.borderLeftColor = ThreeIblOnColor;
            threeIblButton.style.borderRightColor = ThreeIblOnColor;
        }
        else
        {
            // StyleKeyword.Null clears the inline override, so the stylesheet color comes back
            // instead of a fixed "off" color.
            threeIblButton.style.color = StyleKeyword.Null;
            threeIblButton.style.borderTopColor = StyleKeyword.Null;
            threeIblButton.style.borderBottomColor = StyleKeyword.Null;
            threeIblButton.style.borderLeftColor = StyleKeyword.Null;
            threeIblButton.style.borderRightColor = StyleKeyword.Null;
        }
    }

    private void BuildTintSwatch()
    {
        if (tintRow == null) return;
        tintSwatch = new VisualElement();
        tintSwatch.style.width = 22;
        tintSwatch.style.height = 22;
        tintSwatch.style.marginRight = 10;
        // A radius of half the 22 px size makes the swatch a circle.
        tintSwatch.style.borderTopLeftRadius = 11;
        tintSwatch.style.borderTopRightRadius = 11;
        tintSwatch.style.borderBottomLeftRadius = 11;
        tintSwatch.style.borderBottomRightRadius = 11;
        tintSwatch.style.borderTopWidth = 1;
        tintSwatch.style.borderBottomWidth = 1;
        tintSwatch.style.borderLeftWidth = 1;
        tintSwatch.style.borderRightWidth = 1;
        Color border = new Color(1f, 1f, 1f, 0.35f);
        tintSwatch.style.borderTopColor = border;
        tintSwatch.style.borderBottomColor = border;
        tintSwatch.style.borderLeftColor = border;
        tintSwatch.style.borderRightColor = border;
        tintSwatch.RegisterCallback<ClickEvent>(e => OnTintSwatchClicked());
        tintRow.Add(tintSwatch);
    }

    private void WirePreset(Button button, BaseMaterialPreset.Kind kind)
    {
        if (button == null) return;
        button.tooltip = BaseMaterialPreset.Description(kind);
        button.clicked += () => OnPresetClicked(kind);
    }

    // --- Control wiring --------------------------------------------------------------------------

    private void OnMetallicChanged(float v)
    {
        if (refreshing || baseMaterial == null) return;
        int index = TargetIndex();
        if (index < 0) return;
        baseMaterial.SetMetallic(index, v);
    }

    private void OnRoughChanged(float v)
    {
        if (refreshing || baseMaterial == null) return;
        int index = TargetIndex();
        if (index < 0) return;
        baseMaterial.SetRough(index, v);
    }

    public void OnNormalStrengthChanged(float v)
    {
        // These model-wide handlers ignore `refreshing`, because Refresh never sets their values.
        // They only receive real user changes.
        if (paintEngine != null) paintEngine.SetNormalStrength(v);
        // Only normal strength is saved here. Reflections, displacement and parallax are applied
        // to the engine alone.
        UserPreferences.SaveNormalStrength(v);
        if (normalValue != null) normalValue.text = v.ToString("0.00");
    }

    public void OnReflectionsChanged(float v)
    {
        if (paintEngine != null) paintEngine.SetEnvReflections(v);
        if (reflectValue != null) reflectValue.text = v.ToString("0.00");
    }

    public void OnDisplacementChanged(float percent)
    {
        // This is the inverse of the seeding above. For example, 2.5 on the slider sends 0.025 to
        // the engine.
        if (paintEngine != null) paintEngine.SetDisplacement(percent / 100f);
        if (displaceValue != null) displaceValue.text = percent.ToString("0.0") + "%";
    }

    public void OnParallaxOcclusionChanged(float percent)
    {
        if (paintEngine != null) paintEngine.SetParallaxOcclusion(percent / 100f);
        if (pomValue != null) pomValue.text = percent.ToString("0.0") + "%";
    }

    /// <summary>
    /// Takes the <b>current brush color</b> as the substrate tint for this mesh. Tint is the color under
    /// the paint, so taking the brush color is the natural gesture.
    ///
    /// Gated on <see cref="SubmeshBaseMaterialController.TintIsSupported"/> rather than silently accepted:
    /// a click that does nothing reads as a broken control, so the status bar says why.
    /// </summary>
    private void OnTintSwatchClicked()
    {
        if (baseMaterial == null || paintEngine == null) return;
        int index = TargetIndex();
        if (index < 0) return;
        // This is checked on every click and not only by the disabled look from Refresh, because
        // the swatch is never disabled, only dimmed.
        if (!baseMaterial.TintIsSupported(index))
        {
            if (statusBar != null) statusBar.SetStatus("The substrate tint needs the PBR display turned on for this mesh.");
            return;
        }
        // The brush color is read at click time, so later brush changes do not follow into the
        // tint.
        baseMaterial.SetAlbedoTint(index, paintEngine.brushColor);
    }

    private void OnPresetClicked(BaseMaterialPreset.Kind kind)
    {
        if (baseMaterial == null) return;
        int index = TargetIndex();
        if (index < 0)
        {
            if (statusBar != null) statusBar.SetStatus("Load a model first.");
            return;
        }
        // This is recorded only after the index check, so a press with no model loaded does not
        // change what Apply to Whole Model spreads.
        lastPreset = kind;
        baseMaterial.ApplyPreset(index, kind);
    }

    private void OnApplyAll()
    {
        if (baseMaterial == null) return;
        // The result is used only as a "model loaded" check. ApplyPresetToAll does not depend on
        // which mesh is selected.
        if (TargetIndex() < 0)
        {
            if (statusBar != null) statusBar.SetStatus("Load a model first.");
            return;
        }
        // This spreads lastPreset even when no preset was pressed yet. In that case it uses the
        // enum's default member, and the button label from Refresh names the same member.
        baseMaterial.ApplyPresetToAll(lastPreset);
    }

    private void OnReset()
    {
        if (baseMaterial == null) return;
        int index = TargetIndex();
        if (index < 0) return;
        baseMaterial.ResetSubmesh(index);
    }

    // --- Refresh ---------------------------------------------------------------------------------

    public void Refresh()
    {
        // Raised for the whole refresh so that the SetValueWithoutNotify calls below, and any
        // value events they still cause, cannot write back into the controller. OnMetallicChanged
        // and OnRoughChanged return while it is set. It has to be cleared at the end, or every
        // later slider drag is ignored.
        refreshing = true;

        // -1 means there is no model. Every later gate in this method reads from hasModel, so a
        // missing controller also counts as no model.
        int index = TargetIndex();
        bool hasModel = index >= 0 && baseMaterial != null;

        if (targetLabel != null)
        {
            if (!hasModel) targetLabel.text = "No model";
            else if (paintEngine != null) targetLabel.text = "Mesh " + (index + 1) + " of " + paintEngine.GetSubmeshCount();
            else targetLabel.text = "Mesh " + (index + 1);
        }

        // Peek: a mesh without stored values shows the defaults.
        var values = hasModel ? baseMaterial.PeekValues(index) : null;
        // A mesh with no stored values shows a fresh BaseMaterialValues, and so does the no-model
        // case. The sliders then rest on the defaults and never on the previous mesh's numbers.
        var shown = values ?? new BaseMaterialValues();

        if (metallicSlider != null) metallicSlider.SetValueWithoutNotify(shown.metallic);
        if (metallicValue != null) metallicValue.text = shown.metallic.ToString("0.00");
        if (roughSlider != null) roughSlider.SetValueWithoutNotify(shown.rough);
        if (roughValue != null) roughValue.text = shown.rough.ToString("0.00");

        bool tintSupported = hasModel && baseMaterial.TintIsSupported(index);
        if (tintSwatch != null)
        {
            tintSwatch.style.backgroundColor = shown.albedo;
            tintSwatch.style.opacity = tintSupported ? 1f : 0.4f;
            tintSwatch.tooltip = tintSupported
                ? "The color under your paint. Click to take the current brush color."
                : "Needs the PBR display turned on for this mesh.";
        }

        if (tintNote != null)
        {
            tintNote.text = tintSupported
                ? "The color under your paint. Click the swatch to take the current brush color."
                : "Needs PBR Display on. With it off the model is on its original material, which has nowhere to store a substrate color.";
        }

        // The shadow: does this mesh's imported PBR map cover the whole surface?
        bool shadowed = false;
        if (hasModel && paintEngine != null && pbrSeeder != null)
            shadowed = pbrSeeder.ScalarBaseIsCovered(paintEngine.GetPaintManagerByIndex(index));

        // With the PBR display off no base value is visible, so the controls are disabled and the note
        // says why rather than leaving dead-looking controls.
        bool smpDisplayOn = paintEngine != null && paintEngine.useSmpPbrDisplay;

        if (coveredNote != null)
        {
            // The note is shown for either reason, but display-off takes priority in the text. The
            // coverage explanation only appears once the display is on.
            coveredNote.style.display = (shadowed || (hasModel && !smpDisplayOn)) ? DisplayStyle.Flex : DisplayStyle.None;
            if (hasModel && !smpDisplayOn)
                coveredNote.text = "Needs PBR Display on. With it off the model shows the flat painting view, so these base values are kept but not shown.";
            else if (shadowed)
                coveredNote.text = "This mesh imported its own metallic and roughness maps, and they cover the whole surface - so these base values sit underneath them and cannot show. Paint the Metallic or Rough channel to change the surface, or turn off Import PBR Maps in Settings and re-import to start from bare base values.";
        }

        // A fully covered mesh disables metallic, roughness and the presets, because the imported
        // maps hide those values. Apply-all and Reset below stay enabled with the display on.
        SetEnabled(metallicSlider, hasModel && !shadowed && smpDisplayOn);
        SetEnabled(roughSlider, hasModel && !shadowed && smpDisplayOn);

        // Model-wide view settings: they need the PBR display but not this mesh, so they are not gated
        // on hasModel.
        bool relief = paintEngine != null && paintEngine.useSmpPbrDisplay;
        SetEnabled(normalSlider, relief);
        SetEnabled(reflectSlider, relief);
        SetEnabled(displaceSlider, relief);
        SetEnabled(pomSlider, relief);
        if (reflectNote != null)
            reflectNote.text = relief
                ? "How much of the studio environment the surface reflects. Turn it down for the matte look most model viewers ship; turn it up for real mirror metal. A view setting for the whole model - it changes nothing you have painted and is not saved."
                : "Needs PBR Display on. With it off the model is on its original material, which has its reflections zeroed by design.";
        if (normalNote != null)
            normalNote.text = relief
                ? "How hard the model's own normal map shapes the light. This is a view setting for the whole model, not a per-mesh value, and it changes nothing you have painted. Set it to 0 to see the surface with no normal map at all."
                : "Needs PBR Display on. With it off the model is on its original material, which has nowhere to put a normal strength.";

        SetEnabled(plasticButton, hasModel && !shadowed && smpDisplayOn);
        SetEnabled(metalButton, hasModel && !shadowed && smpDisplayOn);
        SetEnabled(matteButton, hasModel && !shadowed && smpDisplayOn);
        SetEnabled(polishedButton, hasModel && !shadowed && smpDisplayOn);
        SetEnabled(applyAllButton, hasModel && smpDisplayOn);
        SetEnabled(resetButton, hasModel && smpDisplayOn);

        if (applyAllButton != null)
            applyAllButton.text = "Apply " + BaseMaterialPreset.DisplayName(lastPreset) + " to Whole Model";

        RefreshThreeIblButton();

        if (displaySeg != null && paintEngine != null)
            displaySeg.SetValue(paintEngine.useSmpPbrDisplay ? "on" : "off");
        if (displayNote != null)
            displayNote.text = paintEngine != null && paintEngine.useSmpPbrDisplay
                ? "On. The substrate tint is live and painted PBR channels will show."
                : "Off is the normal display. On enables the substrate tint and the painted PBR channels.";

        refreshing = false;
    }

    private static void SetEnabled(VisualElement element, bool enabled)
    {
        if (element != null) element.SetEnabled(enabled);
    }
}
