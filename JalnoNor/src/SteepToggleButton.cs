using UnityEngine;
using UnityEngine.UIElements;

// One-tap KEEP vs SKIP for steep faces. KEEP = BrushAngleCutoff disabled; SKIP = BrushAngleCutoff
// enabled at its current max angle. Everything this component writes is a plain forwarding call
// to BrushAngleCutoff's own methods — no parallel state, no new component.
public class SteepToggleButton : MonoBehaviour
{
    public BrushAngleCutoff cutoff;
    public UIDocument uiDocument;
    public UIThemeController theme;

    private Button button;
    private VisualElement glyph;
    private Texture2D keepTex, skipTex;

    public Color iconGray = new Color(0.55f, 0.58f, 0.64f, 1f);
    public Color iconCyan = new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);

    // When the theme has a "toolbar-steep" pill, the button gets an anchored menu with the Skip
    // toggle and the Max Angle slider; otherwise a press simply toggles.
    public ToolbarIconMenu menu;
    private VisualElement steepPill;

    private bool skipSteep;
    private float lastSeenAngle = float.NaN;   // drift check for tooltip freshness

    // Quick-pick presets under the Max Angle slider.
    public float[] anglePresets = new float[] { 30f, 45f, 60f, 90f };

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        var root = uiDocument.rootVisualElement;
        button = root.Q<Button>("steep-toggle-btn");
        if (button == null) return;

        // Keep glyph (steep faces stay in paint) / skip glyph (excluded).
        keepTex = Resources.Load<Texture2D>("Icons/SteepKeepIcon");
        skipTex = Resources.Load<Texture2D>("Icons/SteepSkipIcon");

        button.text = string.Empty;
        glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        button.Add(glyph);

        // Move the "toolbar-steep" pill right before "toolbar-symmetry" in the toolbar row.
        // Missing pill (theme without it) = the button stays where it is.
        steepPill = root.Q("toolbar-steep");
        VisualElement symPill = root.Q("toolbar-symmetry");
        if (steepPill != null && symPill != null && symPill.parent != null)
        {
            VisualElement rowParent = symPill.parent;
            if (steepPill.parent != null) steepPill.parent.Remove(steepPill);
            // Index is taken after removal, because removing the steep pill from the same row
            // would shift symmetry's index down by one.
            int symIndex = rowParent.IndexOf(symPill);
            rowParent.Insert(symIndex, steepPill);   // BEFORE symmetry
        }

        if (cutoff != null)
        {
            // Cutoff range is forced to 5..180 to match the slider bounds; SetAngle then
            // re-applies the current angle inside that range.
            cutoff.minAngleDegrees = 5f;
            cutoff.maxAllowedAngleDegrees = 180f;
            cutoff.SetAngle(cutoff.maxAngleDegrees);
        }

        // The saved preference wins; the cutoff's own enabled flag is only the default when
        // nothing is saved.
        skipSteep = UserPreferences.GetBrushAngleEnabled(cutoff != null && cutoff.cutoffEnabled);
        if (cutoff != null) cutoff.SetEnabled(skipSteep);

        BuildMenu();
        Apply();
    }

    // Anchored menu: a Skip toggle row and a Max Angle slider. Without the pill, a press toggles.
    private void BuildMenu()
    {
        if (button == null) return;
        if (steepPill == null)
        {
            // Without the pill there is no menu, so the button toggles directly; BuildMenu must
            // only run once or Toggle is subscribed twice.
            button.clicked += Toggle;
            return;
        }
        menu = gameObject.AddComponent<ToolbarIconMenu>();
        menu.menuName = "steep-menu";
        menu.theme = theme;
        menu.menuWidth = 220f;
        menu.Initialize(uiDocument, steepPill, button, Toggle);
        menu.AddHeader("Steep Faces");
        menu.AddToggleRow("Skip steep faces",
            "On: neighbors tilted past the Max Angle are skipped when selecting or painting connected surfaces. Off: they are kept. Same as tapping the icon.",
            () => skipSteep, null, Toggle);
        menu.AddDivider();
        menu.AddSlider("Max Angle", 5f, 180f, 1f,
            () => cutoff != null ? cutoff.maxAngleDegrees : 30f,
            (v) =>
            {
                if (cutoff != null) cutoff.SetAngle(v);
                UserPreferences.SaveBrushAngleDegrees(v);
            },
            (v) => Mathf.RoundToInt(v).ToString() + " deg",
            anglePresets);
        // Seeds the drift check so the first Update does not rebuild the tooltip needlessly; 30 is
        // used when there is no cutoff.
        lastSeenAngle = cutoff != null ? cutoff.maxAngleDegrees : 30f;

        UpdateTooltip();
    }

    private void Update()
    {
        // The angle can change from other paths without going through this menu, so tooltip
        // freshness is polled cheaply here.
        float now = cutoff != null ? cutoff.maxAngleDegrees : lastSeenAngle;
        // Approximately ignores float noise so tiny differences do not cause tooltip rebuilds
        // every frame.
        if (!Mathf.Approximately(now, lastSeenAngle))
        {
            lastSeenAngle = now;
            UpdateTooltip();
        }
    }

    private void UpdateTooltip()
    {
        // Without a menu there is nothing to set a tooltip on, so the plain-toggle button keeps
        // its own tooltip.
        if (menu == null) return;
        int deg = Mathf.RoundToInt(cutoff != null ? cutoff.maxAngleDegrees : lastSeenAngle);
        string state = skipSteep ? "SKIP" : "KEEP";
        menu.SetTooltip(
            "Steep faces: " + state + " (max angle " + deg.ToString() + " deg). Click to toggle Skip / Keep. Hold or right-click for the angle.",
            "Steep faces options: Skip toggle and Max Angle (" + deg.ToString() + " deg)");
    }

    public void Toggle()
    {
        skipSteep = !skipSteep;
        bool enable = skipSteep;

        // Enabled only ever reflects SKIP — the cutoff's angle value is left as it is.
        if (cutoff != null) cutoff.SetEnabled(enable);
        UserPreferences.SaveBrushAngleEnabled(enable);
        Apply();
    }

    private void Apply()
    {
        if (button == null) return;
        UpdateTooltip();   // every Apply() call is a state change, including init's

        if (glyph != null)
        {
            Texture2D tex = skipSteep ? skipTex : keepTex;
            // A missing texture leaves the previous glyph in place rather than clearing it.
            if (tex != null) glyph.style.backgroundImage = new StyleBackground(tex);
        }
        bool skipMode = skipSteep;
        if (skipMode)
        {
            button.AddToClassList("accent-soft-bg");
            button.AddToClassList("accent-border");
            if (glyph != null) glyph.style.unityBackgroundImageTintColor = iconCyan;
            if (theme != null)
            {
                Color cyan = theme.GetAccent();
                // Inline colours from the theme accent override the USS classes: 13% alpha fill,
                // 45% alpha border.
                button.style.backgroundColor = new Color(cyan.r, cyan.g, cyan.b, 0.13f);
                theme.SetBorderColor(button, new Color(cyan.r, cyan.g, cyan.b, 0.45f));
            }
        }
        else
        {
            button.RemoveFromClassList("accent-soft-bg");
            button.RemoveFromClassList("accent-border");
            if (glyph != null) glyph.style.unityBackgroundImageTintColor = iconGray;
            button.style.backgroundColor = StyleKeyword.Null;   // back to the USS state, not a stuck inline value
            button.style.borderTopColor = StyleKeyword.Null;
            button.style.borderRightColor = StyleKeyword.Null;
            button.style.borderBottomColor = StyleKeyword.Null;
            button.style.borderLeftColor = StyleKeyword.Null;
        }
    }
}
