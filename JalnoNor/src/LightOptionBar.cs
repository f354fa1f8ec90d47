using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The LIGHT tool's option bar: the lighting settings on one row, painted
/// as a rounded strip at the bottom of the viewport while the light tool
/// is active. The structure is built in code, and the skin is applied
/// after creation so the theme sweep runs.
///
/// Every strength control is a PopupChipBar chip that reads
/// "Label value" and pops up one slider:
///
///   dot  Ambient chip   dot  Key chip   dot  Rim chip   dot  Fill chip
///   Aim DarkDropdown    Auto Aim    Shadow toggle
///
/// The Ambient chip sets the scene-wide ambient strength (slider up to
/// ambientStrengthMax). The Key, Rim and Fill chips set the strengths of
/// the three role lights (sliders up to keyStrengthMax). Each light has a
/// colour dot: click a dot to give that light the current brush colour.
/// The Aim dropdown picks which role the viewport aims; Auto Aim puts the
/// aimed role at its studio spot for the current view (StudioLightRig.AutoAim).
/// The Shadow button is the key light shadow toggle, shown
/// accent-highlighted while shadows are on, with its checkbox beside the
/// label.
/// </summary>
public class LightOptionBar : MonoBehaviour
{
    [Tooltip("Upper end of the Ambient chip slider.")]
    public float ambientStrengthMax = 2f;
    [Tooltip("Upper end of the Key, Rim and Fill chip sliders.")]
    public float keyStrengthMax = 5f;

    [HideInInspector] public ToolsPanel toolsPanel;
    [HideInInspector] public PaintEngine paintEngine;
    [HideInInspector] public LightingPanel lightingPanel;
    [HideInInspector] public UIThemeController theme;
    [HideInInspector] public StudioLightRig studioRig;

    UIDocument uiDocument;
    VisualElement barRoot;

    VisualElement ambientDot;
    VisualElement keyDot;
    VisualElement rimDot;
    VisualElement fillDot;
    DarkDropdown aimDrop;
    PopupChipBar chipBar;
    Button shadowBtn;
    VisualElement shadowCheck;
    Label shadowLabel;
    Texture2D checkEmptyTex;
    Texture2D checkOnTex;
    string lastAimRole = "";

    // Cached visual state for the update-loop refresh of dots and toggles.
    Color lastAmbientDot = new Color(-1, -1, -1, -1);
    /// <summary>
    /// Sentinel components of -1 never come within 0.001 of a real colour, so the first RefreshDots
    /// always paints every dot.
    /// </summary>
    Color lastKeyDot = new Color(-1, -1, -1, -1);
    Color lastRimDot = new Color(-1, -1, -1, -1);
    Color lastFillDot = new Color(-1, -1, -1, -1);
    bool lastShown;
    bool lastShadows;
    /// <summary>
    /// False until the shadow button has been painted once, so the first RefreshShadowButton runs
    /// even when lastShadows already matches.
    /// </summary>
    bool lastShadowsValid;

    /// <summary>Order the aim dropdown offers, with the labels it shows:
    /// the main light first, then the two support lights.</summary>
    public static readonly string[] AimLabels = { "Key", "Rim", "Fill" };
    /// <summary>
    /// Parallel to AimLabels: index i in one is the same light in the other, so both arrays must
    /// keep the same order and length.
    /// </summary>
    public static readonly string[] AimRoles = { "key", "rim", "fill" };

    public void Initialize(UIDocument doc, ToolsPanel tools, PaintEngine engine,
                           LightingPanel panel)
    {
        uiDocument = doc;
        toolsPanel = tools;
        paintEngine = engine;
        lightingPanel = panel;
        if (toolsPanel == null) toolsPanel = FindObjectOfType<ToolsPanel>(true);
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (lightingPanel == null) lightingPanel = FindObjectOfType<LightingPanel>(true);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (studioRig == null) studioRig = FindObjectOfType<StudioLightRig>(true);
        EnsureBar();
        RefreshDots();
        RefreshShadowButton();
        HideBar();
    }

    void Update()
    {
        bool show = barRoot != null && toolsPanel != null
                    && toolsPanel.CurrentTool == "light";
        // Work that should run once per show or hide goes inside this block; the code after it
        // runs every frame while the tool is active.
        if (show != lastShown)
        {
            lastShown = show;
            if (show)
            {
                // Make sure the editor's Key light exists so the bar and
                // the scene panel describe the same light.
                if (lightingPanel != null) lightingPanel.EnsureKeyLight();
                // Pick up theme changes and the current values.
                if (chipBar != null)
                {
                    chipBar.RefreshTheme();
                    chipBar.RefreshValues();
                }
                RefreshDots();
                RefreshShadowButton();
            }
            else if (chipBar != null)
            {
                // Leaving the light tool closes any open chip popup so it doesn't stay on screen
                // over another tool.
                chipBar.ClosePopup();
            }
        }
        // HideBar runs every frame while hidden, so anything else that sets the bar to Flex is
        // undone on the next frame.
        if (!show) { HideBar(); return; }

        barRoot.style.display = DisplayStyle.Flex;
        // Tick runs before RefreshValues, so the chips are ticked against this frame's bar before
        // their values are re-read.
        if (chipBar != null) chipBar.Tick(barRoot);
        // Values can change elsewhere (the scene panel), so the chips
        // re-read them every frame.
        if (chipBar != null) chipBar.RefreshValues();
        RefreshDots();
        RefreshShadowButton();
        RefreshAim();
    }

    // Aim dropdown picked a role: hand it to the rig.
    void OnAimChanged(string role)
    {
        if (studioRig == null) studioRig = FindObjectOfType<StudioLightRig>(true);
        if (studioRig == null) return;
        studioRig.SetAimRole(role);
        // Read back from the rig rather than using role, so RefreshAim sees no change next frame
        // and leaves the dropdown alone.
        lastAimRole = studioRig.aimRole;
    }

    // Auto Aim: put the aimed role at its studio spot for this view.
    void OnAutoAimClicked()
    {
        if (studioRig == null) studioRig = FindObjectOfType<StudioLightRig>(true);
        if (studioRig == null) return;
        studioRig.AutoAim(studioRig.aimRole);
    }

    // External-change path: if the rig's aim role changed without passing
    // through OnAimChanged, repaint the bar's dropdown to match.
    void RefreshAim()
    {
        if (aimDrop == null || studioRig == null) return;
        // Changes are compared with the last role the bar saw, so SetIndex runs only when the
        // rig's role has changed.
        if (studioRig.aimRole == lastAimRole) return;
        lastAimRole = studioRig.aimRole;
        aimDrop.SetIndex(AimIndexOf(lastAimRole));
    }

    /// <summary>
    /// Any role not in AimRoles, including null or an empty string, maps to index 0, so the
    /// dropdown falls back to showing Key.
    /// </summary>
    static int AimIndexOf(string role)
    {
        for (int i = 0; i < AimRoles.Length; i++)
            if (AimRoles[i] == role) return i;
        return 0;
    }

    // Recolour ONE of the support lights (rim/fill) from the brush colour.
    // Alpha is forced opaque.
    void OnSupportDotClicked(string role)
    {
        // With either end missing the click does nothing, and the dot keeps its old colour.
        if (paintEngine == null || studioRig == null) return;
        Color c = paintEngine.brushColor;
        // Only the RGB is taken from the brush; ColorsEqual ignores alpha anyway.
        c.a = 1f;
        studioRig.SetColor(role, c);
        RefreshDots();
    }

    void HideBar()
    {
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
    }

    // --- UI construction ---

    // Builds the strip with its dots, chips, aim dropdown, Auto Aim and
    // Shadow buttons into the barRoot VisualElement hierarchy. Returns
    // false if the UI document isn't ready yet.
    bool EnsureBar()
    {
        // Idempotent: once the strip is built, later calls return at once and nothing is built
        // twice.
        if (barRoot != null) return true;
        // Nothing is built until the document has a root; the bar stays null and Update keeps it
        // hidden.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        // Prefer the "central-tool-settings" slot; fall back to
        // viewport-overlay/app/root so the bar always has a parent.
        var parent = root.Q("central-tool-settings")
                      ?? root.Q("viewport-overlay")
                      ?? root.Q("app")
                      ?? root;

        barRoot = new VisualElement();
        barRoot.name = "light-options";
        // The full-width row ignores clicks so the viewport around the strip still gets them; only
        // the strip and its children catch input.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var strip = new VisualElement();
        strip.style.flexDirection = FlexDirection.Row;
        strip.style.alignItems = Align.Center;
        strip.style.backgroundColor = new StyleColor(new Color(0.08f, 0.08f, 0.09f, 0.88f));
        strip.style.borderTopLeftRadius = 8f;
        strip.style.borderTopRightRadius = 8f;
        strip.style.borderBottomLeftRadius = 8f;
        strip.style.borderBottomRightRadius = 8f;
        strip.style.paddingLeft = 12f;
        strip.style.paddingRight = 12f;
        strip.style.paddingTop = 4f;
        strip.style.paddingBottom = 4f;
        strip.style.height = 48f;
        barRoot.Add(strip);

        // The bar's chip builder. EnsurePopup runs after every chip is
        // built so the shared popup exists before anything refreshes.
        chipBar = new PopupChipBar(uiDocument, theme);
        // Set before any BuildChip call so every chip is created at this width and in compact
        // form.
        chipBar.chipWidth = 132f;
        chipBar.compactChip = true;

        // Ambient colour dot.
        ambientDot = BuildDot("Ambient light color. Click to use the current brush color.",
                              OnAmbientDotClicked);
        strip.Add(ambientDot);

        strip.Add(chipBar.BuildChip("Ambient", 0f, ambientStrengthMax,
            () => lightingPanel != null ? lightingPanel.GetAmbientStrength() : 0f,
            v => { if (lightingPanel != null) lightingPanel.SetAmbientStrength(v); },
            v => v.ToString("0.00"),
            "Ambient light strength: the flat light that reaches every surface "
            + "from all directions."));

        strip.Add(Spacer(12f));

        // Key colour dot.
        keyDot = BuildDot("Key light color. Click to use the current brush color.",
                          OnKeyDotClicked);
        strip.Add(keyDot);

        strip.Add(chipBar.BuildChip("Key", 0f, keyStrengthMax,
            () => lightingPanel != null ? lightingPanel.GetKeyStrength() : 0f,
            v => { if (lightingPanel != null) lightingPanel.SetKeyStrength(v); },
            v => v.ToString("0.00"),
            "Key light strength: the main directional light. The one that "
            + "casts shadows."));

        strip.Add(Spacer(12f));

        // Rim + Fill support-light chips with their per-light colour dots.
        rimDot = BuildDot("Rim light color. Click to use the current brush color.",
                          () => OnSupportDotClicked("rim"));
        strip.Add(rimDot);
        strip.Add(chipBar.BuildChip("Rim", 0f, keyStrengthMax,
            () => studioRig != null ? studioRig.GetStrength("rim") : 0f,
            v => { if (studioRig != null) studioRig.SetStrength("rim", v); },
            v => v.ToString("0.00"),
            "Rim light strength: shines from behind the model toward you and "
            + "outlines its edges. 0 = off."));

        strip.Add(Spacer(12f));

        fillDot = BuildDot("Fill light color. Click to use the current brush color.",
                           () => OnSupportDotClicked("fill"));
        strip.Add(fillDot);
        strip.Add(chipBar.BuildChip("Fill", 0f, keyStrengthMax,
            () => studioRig != null ? studioRig.GetStrength("fill") : 0f,
            v => { if (studioRig != null) studioRig.SetStrength("fill", v); },
            v => v.ToString("0.00"),
            "Fill light strength: a soft light from the side opposite the key "
            + "that lifts its shadows. 0 = off."));

        // Runs after the last chip is built and before anything can refresh the chips, so the
        // shared popup exists by then.
        chipBar.EnsurePopup();

        strip.Add(Spacer(12f));

        // Aim: which light dragging in the viewport aims. OnAimChanged
        // routes the value.
        aimDrop = new DarkDropdown();
        aimDrop.theme = theme;
        // Reads as "Aim Key", "Aim Rim", "Aim Fill".
        aimDrop.valuePrefix = "Aim ";
        aimDrop.SetChoices(new List<string>(AimLabels));
        // Without a rig the dropdown starts on Key.
        lastAimRole = studioRig != null ? studioRig.aimRole : "key";
        aimDrop.SetIndex(AimIndexOf(lastAimRole));
        aimDrop.tooltip = "Which light dragging in the viewport aims (a plain "
                        + "scroll sets its strength): Key, Rim or Fill.";
        aimDrop.style.width = 104f;
        aimDrop.style.flexShrink = 0f;
        aimDrop.onIndexChanged += i =>
            OnAimChanged(AimRoles[Mathf.Clamp(i, 0, AimRoles.Length - 1)]);
        strip.Add(aimDrop);

        // Auto Aim: one-click studio placement for the aimed light.
        var autoAimBtn = new Button(OnAutoAimClicked);
        autoAimBtn.text = "Auto Aim";
        autoAimBtn.AddToClassList("tbtn");
        autoAimBtn.AddToClassList("tbtn-edged");
        autoAimBtn.style.marginTop = 0f;
        autoAimBtn.style.marginBottom = 0f;
        autoAimBtn.style.marginLeft = 6f;
        autoAimBtn.style.paddingLeft = 8f;
        autoAimBtn.style.paddingRight = 8f;
        autoAimBtn.tooltip = "Puts the light picked in Aim at its studio spot for this view: Key from the upper left, Rim from behind and above, Fill opposite the key.";
        strip.Add(autoAimBtn);

        strip.Add(Spacer(12f));

        // Shadow flag: the key light shadow toggle. Highlighted (accent
        // fg/border) while shadows are on; the checkbox icon sits beside
        // the label.
        shadowBtn = new Button(ToggleShadows);
        // The label and checkbox are child elements, so the button's own text stays empty to avoid
        // a second label.
        shadowBtn.text = string.Empty;
        shadowBtn.AddToClassList("tbtn");
        shadowBtn.AddToClassList("tbtn-edged");
        shadowBtn.style.marginTop = 0f;
        shadowBtn.style.marginBottom = 0f;
        shadowBtn.style.flexDirection = FlexDirection.Row;
        shadowBtn.style.alignItems = Align.Center;
        shadowBtn.style.justifyContent = Justify.Center;
        shadowBtn.style.paddingLeft = 8f;
        shadowBtn.style.paddingRight = 8f;
        shadowLabel = new Label("Shadow");
        shadowLabel.pickingMode = PickingMode.Ignore;
        shadowLabel.style.marginRight = 4f;
        shadowBtn.Add(shadowLabel);
        shadowCheck = new VisualElement();
        shadowCheck.pickingMode = PickingMode.Ignore;
        shadowCheck.style.width = 14f;
        shadowCheck.style.height = 14f;
        shadowCheck.style.flexShrink = 0f;
        shadowBtn.Add(shadowCheck);
        strip.Add(shadowBtn);

        // Added to the tree hidden; Update shows it only while the light tool is active.
        parent.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;

        // The theme sweep runs only after the bar is in the tree, so the new elements get the
        // skin.
        if (theme != null) theme.Apply();

        return true;
    }

    /// <summary>
    /// The corner radius of 11 is half the 22 size, so each dot draws as a circle.
    /// </summary>
    VisualElement BuildDot(string tooltip, Action onClick)
    {
        var d = new VisualElement
        {
            tooltip = tooltip,
            style =
            {
                width = 22f,
                height = 22f,
                marginRight = 8f,
                borderTopLeftRadius = 11f,
                borderTopRightRadius = 11f,
                borderBottomLeftRadius = 11f,
                borderBottomRightRadius = 11f,
                borderTopWidth = 1f,
                borderBottomWidth = 1f,
                borderLeftWidth = 1f,
                borderRightWidth = 1f,
            }
        };
        Color border = new Color(1f, 1f, 1f, 0.35f);
        d.style.borderTopColor = border;
        d.style.borderBottomColor = border;
        d.style.borderLeftColor = border;
        d.style.borderRightColor = border;
        // A click on the dot calls onClick with no argument; the role for the rim and fill dots is
        // captured in the lambda.
        d.RegisterCallback<ClickEvent>(e => onClick());
        return d;
    }

    /// <summary>
    /// A fixed-width gap that ignores clicks; the height of 1 keeps it from stretching the row.
    /// </summary>
    static VisualElement Spacer(float width)
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style = { width = width, height = 1f }
        };
    }

    void OnAmbientDotClicked()
    {
        if (paintEngine == null || lightingPanel == null) return;
        Color c = paintEngine.brushColor;
        c.a = 1f;
        lightingPanel.SetAmbientColor(c);
        RefreshDots();
    }

    void OnKeyDotClicked()
    {
        if (paintEngine == null || lightingPanel == null) return;
        Color c = paintEngine.brushColor;
        c.a = 1f;
        lightingPanel.SetKeyColor(c);
        RefreshDots();
    }

    // Shadows are on unless the panel toggle explicitly reads false
    // (no panel: on).
    bool ShadowsOn()
    {
        // Without a panel the button shows shadows on, but a click does nothing because there is
        // no panel to change.
        return lightingPanel == null || lightingPanel.GetShadowsOn();
    }

    void RefreshDots()
    {
        // Without a panel no dot is refreshed, not even the rim and fill dots that come from the
        // rig.
        if (lightingPanel == null) return;
        Color amb = lightingPanel.GetAmbientColor();
        if (ambientDot != null && !ColorsEqual(amb, lastAmbientDot))
        {
            ambientDot.style.backgroundColor = new StyleColor(amb);
            lastAmbientDot = amb;
        }
        Color key = lightingPanel.GetKeyColor();
        if (keyDot != null && !ColorsEqual(key, lastKeyDot))
        {
            keyDot.style.backgroundColor = new StyleColor(key);
            lastKeyDot = key;
        }
        // Without a rig the ambient and key dots still update, but the rim and fill dots keep
        // their last colour.
        if (studioRig == null) return;
        Color rim = studioRig.GetColor("rim");
        if (rimDot != null && !ColorsEqual(rim, lastRimDot))
        {
            rimDot.style.backgroundColor = new StyleColor(rim);
            lastRimDot = rim;
        }
        Color fill = studioRig.GetColor("fill");
        if (fillDot != null && !ColorsEqual(fill, lastFillDot))
        {
            fillDot.style.backgroundColor = new StyleColor(fill);
            lastFillDot = fill;
        }
    }

    void ToggleShadows()
    {
        // Flips the panel's actual value, not the cached lastShadows, so a change made elsewhere
        // isn't overwritten by a stale cache.
        if (lightingPanel == null) return;
        lightingPanel.SetShadowsOn(!lightingPanel.GetShadowsOn());
        RefreshShadowButton();
    }

    void RefreshShadowButton()
    {
        if (shadowBtn == null) return;
        bool on = ShadowsOn();
        // Restyling only when the state flips keeps the per-frame call from rewriting styles every
        // frame.
        if (lastShadowsValid && on == lastShadows) return;
        lastShadows = on;
        lastShadowsValid = true;
        shadowBtn.tooltip = on
            ? "The key light casts shadows. Click to turn shadows off."
            : "The key light casts no shadows. Click to turn shadows on.";
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Without a theme the accent falls back to this fixed orange.
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        // The icons load lazily on first use and stay cached; if a load fails, the next refresh
        // tries again.
        if (checkEmptyTex == null)
            checkEmptyTex = Resources.Load<Texture2D>("Icons/Checkbox/CheckboxIcon_Empty_64");
        if (checkOnTex == null)
            checkOnTex = Resources.Load<Texture2D>("Icons/Checkbox/CheckboxIcon_Check_64");
        if (shadowCheck != null)
        {
            Texture2D tex = on ? checkOnTex : checkEmptyTex;
            // If the icon is missing, the old background image stays, but the tint below is still
            // applied.
            if (tex != null)
                shadowCheck.style.backgroundImage = new StyleBackground(tex);
            shadowCheck.style.unityBackgroundImageTintColor = new StyleColor(
                on ? accent : new Color(0.72f, 0.74f, 0.78f, 1f));
        }
        if (shadowLabel != null) shadowLabel.style.color = new StyleColor(on ? accent : Color.white);
        if (on)
        {
            shadowBtn.AddToClassList("accent-vivid-fg");
            shadowBtn.style.color = new StyleColor(accent);
            shadowBtn.style.borderTopWidth = 1f;
            shadowBtn.style.borderRightWidth = 1f;
            shadowBtn.style.borderBottomWidth = 1f;
            shadowBtn.style.borderLeftWidth = 1f;
            // The theme sets the accent border when present; otherwise the four border colours are
            // set directly.
            if (theme != null)
                theme.SetBorderColor(shadowBtn, accent);
            else
                SetBorder(shadowBtn, accent);
        }
        else
        {
            shadowBtn.RemoveFromClassList("accent-vivid-fg");
            shadowBtn.style.color = new StyleColor(Color.white);
            // StyleKeyword.Null removes the inline values so the tbtn and tbtn-edged stylesheet
            // border shows through again.
            shadowBtn.style.borderTopWidth = StyleKeyword.Null;
            shadowBtn.style.borderRightWidth = StyleKeyword.Null;
            shadowBtn.style.borderBottomWidth = StyleKeyword.Null;
            shadowBtn.style.borderLeftWidth = StyleKeyword.Null;
            shadowBtn.style.borderTopColor = StyleKeyword.Null;
            shadowBtn.style.borderRightColor = StyleKeyword.Null;
            shadowBtn.style.borderBottomColor = StyleKeyword.Null;
            shadowBtn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    static void SetBorder(VisualElement e, Color c)
    {
        e.style.borderTopColor = new StyleColor(c);
        e.style.borderRightColor = new StyleColor(c);
        e.style.borderBottomColor = new StyleColor(c);
        e.style.borderLeftColor = new StyleColor(c);
    }

    static bool ColorsEqual(Color a, Color b)
    {
        // Alpha is ignored and each channel may differ by up to 0.001. For example, (0.5, 0.5,
        // 0.5) and (0.5005, 0.5, 0.5) count as equal, so the dot is not repainted.
        return Mathf.Abs(a.r - b.r) < 0.001f && Mathf.Abs(a.g - b.g) < 0.001f && Mathf.Abs(a.b - b.b) < 0.001f;
    }
}
