/*
 * Builds and drives a UI Toolkit lighting panel for a key directional light, flat ambient light,
 * shadows, and the environment, backdrop, clay-preview and glow settings of other components.
 * Initialize must run first: it looks up controls by name, adds two ColorWheel components, builds
 * segmented controls and registers callbacks, skipping most controls that are not found. Hue,
 * saturation, brightness and visibility live in fields and are pushed into the scene;
 * SyncFromScene reads them back from the scene. Update keeps the brightness slider in step with
 * outside changes to the key light's intensity. The public get/set pairs let other code read and
 * restore panel state without firing slider callbacks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

public class LightingPanel : MonoBehaviour
{
    /// <summary>
    /// Directional light driven by the key controls; FindKeyLight fills it from
    /// lightController.targetLight, or else from the first directional light that
    /// StudioLightMarker.IsSupport rejects.
    /// </summary>
    public Light keyLight;
    public LightController lightController;
    public UIThemeController theme;
    public SkyboxBackgroundController skyboxBackground;
    public PbrBrightnessMatch brightnessMatch;
    public GradientBackdropController gradientBackdrop;
    public ClayPreviewController clayPreview;
    public PbrDisplayGlow glow;

    /// <summary>
    /// Ambient brightness used at the first SyncFromScene when the scene ambient is not flat or is
    /// nearly black.
    /// </summary>
    public float defaultAmbientBrightness = 1f;
    /// <summary>
    /// Update only polls the key light's intensity while this is true.
    /// </summary>
    public bool lightingActive;

    UIDocument uiDocument;
    ColorWheel lightWheel, ambientWheel;
    Slider brightnessSlider;
    Label brightnessValue;
    Label lightHexLabel;
    Slider ambientSlider;
    Label ambientValue;
    Label ambientHexLabel;
    SegmentedControl shadowsSeg;
    SegmentedControl claySeg;
    SegmentedControl clayTrueBlackSeg;
    Button envChooseBtn, envRemoveBtn;
    Label envNameLabel;
    SegmentedControl envLightSeg, envBgSeg, gradientSeg;
    Slider envExposureSlider;
    Label envExposureValue;
    Slider envRotationSlider;
    Label envRotationValue;
    /// <summary>
    /// Key color is kept as hue and saturation with HSV value fixed at 1; brightness lives in the
    /// light's intensity instead.
    /// </summary>
    float lightHue, lightSat;
    /// <summary>
    /// The ambient color is the unit-value hue/saturation color multiplied by ambientBrightness.
    /// </summary>
    float ambientHue, ambientSat, ambientBrightness;
    /// <summary>
    /// Once set, SyncFromScene stops reading RenderSettings ambient into the fields, so values
    /// restored through the setters are not overwritten by a later sync.
    /// </summary>
    bool ambientSeeded;
    bool shadowsOn = true;
    /// <summary>
    /// Hiding the key light writes intensity 0 while the slider keeps its value; hiding ambient
    /// writes black.
    /// </summary>
    bool keyVisible = true;
    bool ambientVisible = true;
    Button keyEyeBtn, ambientEyeBtn;
    Texture2D eyeIcon, eyeSlashIcon;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        VisualElement root = uiDocument.rootVisualElement;

        // If an icon fails to load, the eye-icon updaters leave the button's background unchanged.
        eyeIcon = Resources.Load<Texture2D>("Icons/eye");
        eyeSlashIcon = Resources.Load<Texture2D>("Icons/eye-slash");

        // Each wheel is a separate component added to this GameObject, so every call to Initialize
        // adds another pair.
        lightWheel = gameObject.AddComponent<ColorWheel>();
        lightWheel.Bind(root.Q("light-wheel"), root.Q("light-knob"));
        lightWheel.SetPreviewBrightness(1f);
        lightWheel.onHueSatChanged = OnLightHueSat;
        // The knob is placed at value 1 because the wheel shows only hue and saturation;
        // brightness has its own slider.
        lightWheel.MoveKnob(lightHue, lightSat, 1f);
        lightHexLabel = root.Q<Label>("light-hex");

        Button lightReset = root.Q<Button>("light-reset-btn");
        if (lightReset != null)
            lightReset.clicked += ResetKeyLight;

        keyEyeBtn = root.Q<Button>("light-eye-btn");
        if (keyEyeBtn != null)
        {
            keyEyeBtn.clicked += ToggleKeyVisible;
            UpdateKeyEyeIcon();
        }

        brightnessSlider = root.Q<Slider>("light-brightness-slider");
        brightnessValue = root.Q<Label>("light-brightness-value");
        if (brightnessSlider != null)
        {
            // The callback reads the slider through ApplyKeyIntensity, so moving it while the
            // light is hidden keeps intensity at 0.
            brightnessSlider.RegisterValueChangedCallback(evt =>
            {
                ApplyKeyIntensity();
                UpdateBrightnessLabel(evt.newValue);
            });
        }

        if (theme == null)
            theme = Object.FindObjectOfType<UIThemeController>(true);
        VisualElement shadowsHost = root.Q("light-shadows-seg");
        if (shadowsHost != null)
        {
            shadowsSeg = new SegmentedControl(theme);
            // Segment values are the strings "on" and "off"; any other string maps to false.
            shadowsSeg.onChange = v => SetShadows(v == "on");
            shadowsHost.Add(shadowsSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on", label = "On" },
                new SegmentedControl.Option { value = "off", label = "Off" },
            }, shadowsOn ? "on" : "off"));
        }

        Button align = root.Q<Button>("light-align-btn");
        if (align != null)
            align.clicked += AlignWithCamera;

        WireDirectionButton(root, "light-dir-up-btn", Vector3.up);
        WireDirectionButton(root, "light-dir-down-btn", Vector3.down);
        WireDirectionButton(root, "light-dir-left-btn", Vector3.left);
        WireDirectionButton(root, "light-dir-right-btn", Vector3.right);
        WireDirectionButton(root, "light-dir-forward-btn", Vector3.forward);
        WireDirectionButton(root, "light-dir-back-btn", Vector3.back);

        ambientWheel = gameObject.AddComponent<ColorWheel>();
        ambientWheel.Bind(root.Q("ambient-wheel"), root.Q("ambient-knob"));
        ambientWheel.SetPreviewBrightness(1f);
        ambientWheel.onHueSatChanged = OnAmbientHueSat;
        ambientWheel.MoveKnob(ambientHue, ambientSat, 1f);
        ambientHexLabel = root.Q<Label>("ambient-hex");

        Button ambientReset = root.Q<Button>("ambient-reset-btn");
        if (ambientReset != null)
            ambientReset.clicked += ResetAmbient;

        ambientEyeBtn = root.Q<Button>("ambient-eye-btn");
        if (ambientEyeBtn != null)
        {
            ambientEyeBtn.clicked += ToggleAmbientVisible;
            UpdateAmbientEyeIcon();
        }

        ambientSlider = root.Q<Slider>("ambient-brightness-slider");
        ambientValue = root.Q<Label>("ambient-brightness-value");
        if (ambientSlider != null)
        {
            ambientBrightness = ambientSlider.value;
            ambientSlider.RegisterValueChangedCallback(evt =>
            {
                ambientBrightness = evt.newValue;
                ApplyAmbient();
                UpdateAmbientLabels();
            });
        }

        if (theme == null)
            theme = Object.FindObjectOfType<UIThemeController>(true);

        // Gradient backdrop On/Off.
        VisualElement gradientHost = root.Q("env-gradient-seg");
        if (gradientHost != null)
        {
            gradientSeg = new SegmentedControl(theme);
            gradientSeg.onChange = v =>
            {
                if (gradientBackdrop != null) gradientBackdrop.SetEnabled(v == "on");
            };
            // With no backdrop component the segment starts on "on", and changing it does nothing;
            // the other environment segments below follow the same pattern.
            bool gradientOn = gradientBackdrop == null || gradientBackdrop.backdropEnabled;
            gradientHost.Add(gradientSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on", label = "On",
                    tooltip = "A soft studio gradient behind the model - lighter where the model sits, darker at the edges." },
                new SegmentedControl.Option { value = "off", label = "Off", tooltip = "The plain background color." },
            }, gradientOn ? "on" : "off"));
        }

        // Set Environment - HDRI choose / remove.
        envChooseBtn = root.Q<Button>("env-choose-btn");
        envRemoveBtn = root.Q<Button>("env-remove-btn");
        envNameLabel = root.Q<Label>("env-name");
        if (envChooseBtn != null)
            envChooseBtn.clicked += () =>
            {
                if (skyboxBackground != null) skyboxBackground.ChooseSkybox();
            };
        if (envRemoveBtn != null)
            envRemoveBtn.clicked += () =>
            {
                if (skyboxBackground != null) skyboxBackground.RemoveSkybox();
            };

        // Light From Environment.
        VisualElement lightHost = root.Q("env-light-seg");
        if (lightHost != null)
        {
            envLightSeg = new SegmentedControl(theme);
            envLightSeg.onChange = v =>
            {
                if (skyboxBackground != null) skyboxBackground.SetLightFromEnvironment(v == "on");
            };
            bool on = skyboxBackground == null || skyboxBackground.lightFromEnvironment;
            lightHost.Add(envLightSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on", label = "On" },
                new SegmentedControl.Option { value = "off", label = "Off" },
            }, on ? "on" : "off"));
        }

        // Match Brightness.
        VisualElement matchHost = root.Q("env-match-seg");
        if (matchHost != null)
        {
            SegmentedControl matchSeg = new SegmentedControl(theme);
            matchSeg.onChange = v =>
            {
                if (brightnessMatch != null) brightnessMatch.SetMatch(v == "on");
            };
            bool matchOn = brightnessMatch == null || brightnessMatch.matchOn;
            matchHost.Add(matchSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on", label = "On",
                    tooltip = "PBR Display is as bright as the plain view. Exposure 1.00 = a match; move it to go brighter or darker from there." },
                new SegmentedControl.Option { value = "off", label = "Off",
                    tooltip = "The sky's own brightness, like PBR.ONE. Usually darker than the plain view." },
            }, matchOn ? "on" : "off"));
        }

        // Background - shows/hides the skybox.
        VisualElement bgHost = root.Q("env-bg-seg");
        if (bgHost != null)
        {
            envBgSeg = new SegmentedControl(theme);
            envBgSeg.onChange = v =>
            {
                if (skyboxBackground != null) skyboxBackground.SetBackgroundVisible(v == "on");
            };
            bool visible = skyboxBackground == null || skyboxBackground.backgroundVisible;
            bgHost.Add(envBgSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on", label = "On" },
                new SegmentedControl.Option { value = "off", label = "Off" },
            }, visible ? "on" : "off"));
        }

        // Exposure slider.
        envExposureSlider = root.Q<Slider>("env-exposure-slider");
        envExposureValue = root.Q<Label>("env-exposure-value");
        if (envExposureSlider != null)
        {
            // Setting without notify keeps the initial load from calling SetExposure back with the
            // value it just read.
            if (skyboxBackground != null) envExposureSlider.SetValueWithoutNotify(skyboxBackground.exposure);
            envExposureSlider.RegisterValueChangedCallback(evt =>
            {
                if (skyboxBackground != null) skyboxBackground.SetExposure(evt.newValue);
                if (envExposureValue != null) envExposureValue.text = evt.newValue.ToString("F2");
            });
        }

        envRotationSlider = root.Q<Slider>("env-rotation-slider");
        envRotationValue = root.Q<Label>("env-rotation-value");
        if (envRotationSlider != null)
        {
            if (skyboxBackground != null) envRotationSlider.SetValueWithoutNotify(skyboxBackground.rotationDegrees);
            envRotationSlider.RegisterValueChangedCallback(evt =>
            {
                if (skyboxBackground != null) skyboxBackground.SetRotation(evt.newValue);
                // Rotation is shown in whole degrees, for example 45.6 displays as "46".
                if (envRotationValue != null) envRotationValue.text = Mathf.RoundToInt(evt.newValue).ToString();
            });
        }

        BuildGlowControls(root);

        // Keeps the name label and the light and background segments in step when the skybox
        // changes from elsewhere.
        if (skyboxBackground != null)
            skyboxBackground.OnChanged += UpdateEnvironmentUI;

        VisualElement clayHost = root.Q("clay-preview-seg");
        if (clayHost != null)
        {
            claySeg = new SegmentedControl(theme);
            claySeg.onChange = v =>
            {
                // "on" and "off" force the clay mode; "auto" and any other value select Auto.
                if (clayPreview == null) return;
                if (v == "on") clayPreview.SetMode(ClayPreviewController.Mode.ForcedOn);
                else if (v == "off") clayPreview.SetMode(ClayPreviewController.Mode.ForcedOff);
                else clayPreview.SetMode(ClayPreviewController.Mode.Auto);
            };
            clayHost.Add(claySeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "auto", label = "Auto" },
                new SegmentedControl.Option { value = "on", label = "On" },
                new SegmentedControl.Option { value = "off", label = "Off" },
            }, ClayModeValue()));

            // This subscription is removed in OnDestroy.
            if (clayPreview != null)
                clayPreview.OnChanged += SyncClaySegment;
        }

        VisualElement clayTrueBlackHost = root.Q("clay-true-black-seg");
        if (clayTrueBlackHost != null)
        {
            clayTrueBlackSeg = new SegmentedControl(theme);
            clayTrueBlackSeg.onChange = v =>
            {
                if (clayPreview != null) clayPreview.SetTrueBlack(v == "on");
            };
            clayTrueBlackHost.Add(clayTrueBlackSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "off", label = "Off" },
                new SegmentedControl.Option { value = "on", label = "On" },
            }, clayPreview != null && clayPreview.trueBlack ? "on" : "off"));
        }

        // The fallback numbers only set the starting slider position and label when no clay
        // preview is assigned; changes then go nowhere.
        WireClayAoSlider(root, "clay-ao-intensity-slider", "clay-ao-intensity-value",
            clayPreview != null ? clayPreview.aoIntensity : 0.9f,
            v => { if (clayPreview != null) clayPreview.SetAoIntensity(v); });
        WireClayAoSlider(root, "clay-ao-radius-slider", "clay-ao-radius-value",
            clayPreview != null ? clayPreview.aoRadius : 0.3f,
            v => { if (clayPreview != null) clayPreview.SetAoRadius(v); });
        WireClayAoSlider(root, "clay-ao-direct-slider", "clay-ao-direct-value",
            clayPreview != null ? clayPreview.aoDirectLightingStrength : 0.25f,
            v => { if (clayPreview != null) clayPreview.SetAoDirectLightingStrength(v); });

        // Runs last so the name label and every environment segment built above reflect the
        // current component state.
        UpdateEnvironmentUI();
    }

    /// <summary>
    /// Sets the starting value without notify, shows it with two decimals, then forwards each
    /// change to apply; if the slider is not found, the label is left untouched.
    /// </summary>
    void WireClayAoSlider(VisualElement root, string sliderName, string valueName, float initial,
        System.Action<float> apply)
    {
        Slider slider = root.Q<Slider>(sliderName);
        Label valueLabel = root.Q<Label>(valueName);
        if (slider == null) return;
        slider.SetValueWithoutNotify(initial);
        if (valueLabel != null) valueLabel.text = initial.ToString("F2");
        slider.RegisterValueChangedCallback(evt =>
        {
            if (apply != null) apply(evt.newValue);
            if (valueLabel != null) valueLabel.text = evt.newValue.ToString("F2");
        });
    }

    /// <summary>
    /// PBR Display emit glow: an On/Off toggle plus a 0..8 amount.
    /// </summary>
    void BuildGlowControls(VisualElement root)
    {
        // Preferences are loaded before glowOn and glowAmount are read below, so the controls
        // start from saved values.
        if (glow != null)
            glow.LoadPreferences();

        Slider slider = root.Q<Slider>("env-glow-slider");
        Label value = root.Q<Label>("env-glow-value");

        VisualElement host = root.Q("env-glow-seg");
        if (host != null)
        {
            SegmentedControl seg = new SegmentedControl(theme);
            seg.onChange = v =>
            {
                if (glow != null) glow.SetGlowOn(v == "on");
                // The amount slider is disabled while glow is off and re-enabled when it is turned
                // on.
                if (slider != null) slider.SetEnabled(v == "on");
            };
            bool glowOn = glow == null || glow.glowOn;
            host.Add(seg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on", label = "On",
                    tooltip = "Emit paint is lifted past white and blooms (PBR Display)." },
                new SegmentedControl.Option { value = "off", label = "Off",
                    tooltip = "Emit paint shows at its painted brightness, no bloom." },
            }, glowOn ? "on" : "off"));
            if (slider != null) slider.SetEnabled(glowOn);
        }

        if (slider != null)
        {
            float defaultGlow = glow != null ? glow.glowAmount : 3f;
            // The range is forced to 0..8 here whatever the layout declares, and the slider starts
            // at 3 when no glow component is assigned.
            slider.lowValue = 0f;
            slider.highValue = 8f;
            slider.SetValueWithoutNotify(defaultGlow);
            if (value != null) value.text = defaultGlow.ToString("F2");
            slider.RegisterValueChangedCallback(evt =>
            {
                if (glow != null) glow.SetGlowAmount(evt.newValue);
                if (value != null) value.text = evt.newValue.ToString("F2");
            });
        }
    }

    /// <summary>
    /// Moves the clay segment to the controller's current mode; it is subscribed to
    /// clayPreview.OnChanged.
    /// </summary>
    public void SyncClaySegment()
    {
        if (claySeg != null)
            claySeg.SetValue(ClayModeValue());
    }

    void OnDestroy()
    {
        if (clayPreview != null)
            clayPreview.OnChanged -= SyncClaySegment;
    }

    /// <summary>
    /// Maps the clay mode to a segment value, giving "auto" when no controller is assigned.
    /// </summary>
    string ClayModeValue()
    {
        if (clayPreview == null) return "auto";
        if (clayPreview.mode == ClayPreviewController.Mode.ForcedOn) return "on";
        if (clayPreview.mode == ClayPreviewController.Mode.ForcedOff) return "off";
        return "auto";
    }

    /// <summary>
    /// The gradient segment is refreshed even without a skybox component; the light and background
    /// segments need one.
    /// </summary>
    public void UpdateEnvironmentUI()
    {
        if (envNameLabel != null)
        {
            if (skyboxBackground != null && skyboxBackground.active)
                envNameLabel.text = "Environment: " + skyboxBackground.currentName;
            else
                envNameLabel.text = "No environment set";
        }

        if (gradientSeg != null && gradientBackdrop != null)
            gradientSeg.SetValue(gradientBackdrop.backdropEnabled ? "on" : "off");

        if (skyboxBackground == null) return;

        if (envLightSeg != null)
            envLightSeg.SetValue(skyboxBackground.lightFromEnvironment ? "on" : "off");
        if (envBgSeg != null)
            envBgSeg.SetValue(skyboxBackground.backgroundVisible ? "on" : "off");
    }

    /// <summary>
    /// Reads the scene into the panel. The color's HSV value is dropped, so a key color of (0.5,
    /// 0.25, 0.25) becomes hue 0 and saturation 0.5, and later writes produce (1, 0.5, 0.5).
    /// </summary>
    public void SyncFromScene(LightController controller)
    {
        lightController = controller;
        FindKeyLight();
        if (keyLight == null) return;

        Color.RGBToHSV(keyLight.color, out lightHue, out lightSat, out var lightV);
        lightWheel.MoveKnob(lightHue, lightSat, 1f);
        UpdateLightHex();
        // Intensity is copied only while visible, because a hidden key light sits at 0 and would
        // zero the slider.
        if (keyVisible && brightnessSlider != null)
        {
            brightnessSlider.SetValueWithoutNotify(keyLight.intensity);
            UpdateBrightnessLabel(keyLight.intensity);
        }
        UpdateKeyEyeIcon();
        UpdateAmbientEyeIcon();

        // Shadows count as on only when both the light and the global quality setting allow them.
        shadowsOn = keyLight.shadows != LightShadows.None && QualitySettings.shadows != ShadowQuality.Disable;
        UpdateShadowsSeg();

        if (!ambientSeeded)
        {
            ambientSeeded = true;
            Color c = RenderSettings.ambientLight;
            // A flat ambient of (0.4, 0.4, 0.4) gives hue 0, saturation 0 and brightness 0.4; a
            // skybox or gradient ambient, or one at 0.01 or below, falls back to white at
            // defaultAmbientBrightness.
            if (RenderSettings.ambientMode == AmbientMode.Flat && c.maxColorComponent > 0.01f)
                Color.RGBToHSV(c, out ambientHue, out ambientSat, out ambientBrightness);
            else
            {
                ambientHue = 0f;
                ambientSat = 0f;
                ambientBrightness = defaultAmbientBrightness;
            }
        }
        ambientWheel.MoveKnob(ambientHue, ambientSat, 1f);
        if (ambientSlider != null)
            ambientSlider.SetValueWithoutNotify(ambientBrightness);
        UpdateAmbientLabels();
    }

    /// <summary>
    /// Polls each frame so intensity changes made outside the panel appear on the slider;
    /// differences under 0.001 are ignored to avoid rewriting it constantly.
    /// </summary>
    void Update()
    {
        if (!lightingActive || keyLight == null || brightnessSlider == null) return;
        // While hidden the light's intensity is 0, so syncing would wipe the slider's remembered
        // value.
        if (!keyVisible) return;

        if (Mathf.Abs(brightnessSlider.value - keyLight.intensity) > 0.001f)
        {
            brightnessSlider.SetValueWithoutNotify(keyLight.intensity);
            UpdateBrightnessLabel(keyLight.intensity);
        }
    }

    /// <summary>
    /// The controller's target light wins each call, even over an already set keyLight; the scene
    /// search only runs when keyLight is still null.
    /// </summary>
    void FindKeyLight()
    {
        if (lightController != null && lightController.targetLight != null)
        {
            keyLight = lightController.targetLight;
            return;
        }
        if (keyLight != null) return;
        foreach (Light l in Object.FindObjectsOfType<Light>())
        {
            if (l.type == LightType.Directional && !StudioLightMarker.IsSupport(l))
            {
                keyLight = l;
                return;
            }
        }
    }

    /// <summary>
    /// Colour wheel callback: stores hue and saturation, writes the full-value color to the key
    /// light, and redraws the knob and hex label.
    /// </summary>
    void OnLightHueSat(float hue, float sat)
    {
        lightHue = hue;
        lightSat = sat;
        if (keyLight == null) FindKeyLight();
        if (keyLight != null)
            keyLight.color = Color.HSVToRGB(hue, sat, 1f);
        lightWheel.MoveKnob(hue, sat, 1f);
        UpdateLightHex();
    }

    void UpdateLightHex()
    {
        if (lightHexLabel != null)
            lightHexLabel.text = "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(lightHue, lightSat, 1f));
    }

    void UpdateBrightnessLabel(float value)
    {
        if (brightnessValue != null)
            brightnessValue.text = value.ToString("F2");
    }

    /// <summary>
    /// Makes the key light visible and white and sets its intensity and slider to 0.
    /// </summary>
    public void ResetKeyLight()
    {
        keyVisible = true;
        UpdateKeyEyeIcon();
        if (keyLight == null) FindKeyLight();
        lightHue = 0f;
        lightSat = 0f;
        if (keyLight != null)
            keyLight.color = Color.white;
        if (lightWheel != null)
            lightWheel.MoveKnob(lightHue, lightSat, 1f);
        UpdateLightHex();
        if (brightnessSlider != null)
            brightnessSlider.SetValueWithoutNotify(0f);
        ApplyKeyIntensity();
        UpdateBrightnessLabel(0f);
    }

    void ApplyKeyIntensity()
    {
        if (keyLight == null) FindKeyLight();
        if (keyLight == null) return;
        // With no brightness slider the intensity written is 0.
        float value = brightnessSlider != null ? brightnessSlider.value : 0f;
        keyLight.intensity = keyVisible ? value : 0f;
    }

    void ToggleKeyVisible()
    {
        keyVisible = !keyVisible;
        ApplyKeyIntensity();
        UpdateKeyEyeIcon();
    }

    void UpdateKeyEyeIcon()
    {
        if (keyEyeBtn == null) return;
        Texture2D icon = keyVisible ? eyeIcon : eyeSlashIcon;
        if (icon != null)
            keyEyeBtn.style.backgroundImage = new StyleBackground(icon);
    }

    /// <summary>
    /// Restores visible white ambient at brightness 1, not defaultAmbientBrightness.
    /// </summary>
    public void ResetAmbient()
    {
        ambientVisible = true;
        UpdateAmbientEyeIcon();
        ambientHue = 0f;
        ambientSat = 0f;
        ambientBrightness = 1f;
        if (ambientWheel != null)
            ambientWheel.MoveKnob(ambientHue, ambientSat, 1f);
        if (ambientSlider != null)
            ambientSlider.SetValueWithoutNotify(1f);
        ApplyAmbient();
        UpdateAmbientLabels();
    }

    void ToggleAmbientVisible()
    {
        ambientVisible = !ambientVisible;
        ApplyAmbient();
        UpdateAmbientEyeIcon();
    }

    void UpdateAmbientEyeIcon()
    {
        if (ambientEyeBtn == null) return;
        Texture2D icon = ambientVisible ? eyeIcon : eyeSlashIcon;
        if (icon != null)
            ambientEyeBtn.style.backgroundImage = new StyleBackground(icon);
    }

    /// <summary>
    /// Sets the global shadow quality and gives every light except StudioLightMarker support lights
    /// soft shadows or none; the segment is refreshed by callers such as SetShadowsOn.
    /// </summary>
    void SetShadows(bool on)
    {
        shadowsOn = on;
        QualitySettings.shadows = shadowsOn ? ShadowQuality.All : ShadowQuality.Disable;
        foreach (Light l in Object.FindObjectsOfType<Light>())
        {
            if (StudioLightMarker.IsSupport(l)) continue;
            l.shadows = shadowsOn ? LightShadows.Soft : LightShadows.None;
        }
    }

    void UpdateShadowsSeg()
    {
        if (shadowsSeg != null)
            shadowsSeg.SetValue(shadowsOn ? "on" : "off");
    }

    /// <summary>
    /// Points the key light along the main camera's forward direction, or along world forward when
    /// there is no main camera.
    /// </summary>
    void AlignWithCamera()
    {
        if (keyLight == null) FindKeyLight();
        if (keyLight == null) return;

        Vector3 rayDir = Vector3.forward;
        Camera cam = Camera.main;
        if (cam != null)
            rayDir = cam.transform.TransformDirection(Vector3.forward);

        ApplyRayDirection(rayDir);
    }

    /// <summary>
    /// worldRayDir is the direction the light travels, so Vector3.down makes the key light shine
    /// straight down.
    /// </summary>
    void WireDirectionButton(VisualElement root, string buttonName, Vector3 worldRayDir)
    {
        Button button = root.Q<Button>(buttonName);
        if (button != null)
            button.clicked += () => ApplyRayDirection(worldRayDir);
    }

    void ApplyRayDirection(Vector3 worldRayDir)
    {
        if (keyLight == null) FindKeyLight();
        if (keyLight == null) return;
        // LookRotation needs a non-zero direction, so near-zero vectors are ignored.
        if (worldRayDir.sqrMagnitude < 0.0001f) return;
        keyLight.transform.rotation = Quaternion.LookRotation(worldRayDir.normalized);
    }

    void OnAmbientHueSat(float hue, float sat)
    {
        ambientHue = hue;
        ambientSat = sat;
        ApplyAmbient();
        ambientWheel.MoveKnob(hue, sat, 1f);
        UpdateAmbientLabels();
    }

    /// <summary>
    /// When PBR Display is on and ambient already comes from the skybox, the skybox mode is kept
    /// and GI is not refreshed; otherwise ambient is forced to flat and the environment lighting is
    /// updated.
    /// </summary>
    void ApplyAmbient()
    {
        bool soft = skyboxBackground != null && skyboxBackground.PbrDisplayOn() &&
            RenderSettings.ambientMode == AmbientMode.Skybox;
        if (!soft)
            RenderSettings.ambientMode = AmbientMode.Flat;
        // For example hue 0, saturation 0.5 and brightness 0.8 give (0.8, 0.4, 0.4); hidden
        // ambient gives black.
        RenderSettings.ambientLight = ambientVisible
            ? Color.HSVToRGB(ambientHue, ambientSat, 1f) * ambientBrightness
            : Color.black;
        if (!soft)
            DynamicGI.UpdateEnvironment();
    }

    void UpdateAmbientLabels()
    {
        if (ambientHexLabel != null)
            ambientHexLabel.text = "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(ambientHue, ambientSat, 1f));
        if (ambientValue != null)
            ambientValue.text = ambientBrightness.ToString("F2");
    }

    public void EnsureKeyLight()
    {
        if (keyLight == null) FindKeyLight();
    }

    /// <summary>
    /// Returns the unit-value color; strength is read separately through GetKeyStrength.
    /// </summary>
    public Color GetKeyColor()
    {
        return Color.HSVToRGB(lightHue, lightSat, 1f);
    }

    /// <summary>
    /// The color's value is dropped, so mid gray (0.5, 0.5, 0.5) is applied as white.
    /// </summary>
    public void SetKeyColor(Color rgb)
    {
        Color.RGBToHSV(rgb, out float h, out float s, out float v);
        OnLightHueSat(h, s);
    }

    /// <summary>
    /// The slider holds the set strength even while the light is hidden, so it is preferred over
    /// the light's intensity, which may be 0.
    /// </summary>
    public float GetKeyStrength()
    {
        if (brightnessSlider != null) return brightnessSlider.value;
        EnsureKeyLight();
        return keyLight != null ? keyLight.intensity : 0f;
    }

    /// <summary>
    /// Changes no slider callback; intensity is written as 0 while the key light is hidden, and the
    /// label shows the requested value.
    /// </summary>
    public void SetKeyStrength(float value)
    {
        if (brightnessSlider != null)
        {
            brightnessSlider.SetValueWithoutNotify(value);
            ApplyKeyIntensity();
        }
        else
        {
            EnsureKeyLight();
            if (keyLight != null) keyLight.intensity = keyVisible ? value : 0f;
        }
        UpdateBrightnessLabel(value);
    }

    public Color GetAmbientColor()
    {
        return Color.HSVToRGB(ambientHue, ambientSat, 1f);
    }

    public void SetAmbientColor(Color rgb)
    {
        // Marking ambient as seeded stops SyncFromScene from replacing this color with the scene's
        // ambient.
        Color.RGBToHSV(rgb, out float h, out float s, out _);
        ambientSeeded = true;
        OnAmbientHueSat(h, s);
    }

    public float GetAmbientStrength()
    {
        return ambientBrightness;
    }

    public void SetAmbientStrength(float value)
    {
        // Also marks ambient as seeded, so a later SyncFromScene keeps this brightness.
        ambientSeeded = true;
        ambientBrightness = value;
        if (ambientSlider != null)
            ambientSlider.SetValueWithoutNotify(value);
        ApplyAmbient();
        UpdateAmbientLabels();
    }

    public bool GetShadowsOn()
    {
        return shadowsOn;
    }

    /// <summary>
    /// Applies shadows to the scene and then moves the segment, which SetShadows alone does not do.
    /// </summary>
    public void SetShadowsOn(bool on)
    {
        SetShadows(on);
        UpdateShadowsSeg();
    }

    public bool GetKeyVisible()
    {
        return keyVisible;
    }

    /// <summary>
    /// The slider keeps its value; only the written intensity switches between that value and 0.
    /// </summary>
    public void SetKeyVisible(bool visible)
    {
        keyVisible = visible;
        ApplyKeyIntensity();
        UpdateKeyEyeIcon();
    }

    public bool GetAmbientVisible()
    {
        return ambientVisible;
    }

    public void SetAmbientVisible(bool visible)
    {
        // Seeding here stops SyncFromScene from reading the black ambient written for a hidden
        // state back in as the panel's color.
        ambientSeeded = true;
        ambientVisible = visible;
        ApplyAmbient();
        UpdateAmbientEyeIcon();
    }
}
