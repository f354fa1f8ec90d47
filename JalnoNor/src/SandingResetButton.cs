using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// TEMPORARY — drop this on a new empty GameObject. At runtime it adds a red
/// "R" button just after the "More..." button in the Sand bar's first section
/// (the tool-specific one), styled to match that section's other buttons, and
/// clicking it restores every Sand setting to the values below.
/// </summary>
public class SandingResetButton : MonoBehaviour
{
    public UIDocument uiDocument;
    public SandingToolController sandTool;

    // The values to restore.
    public float defaultEdgeRate   = 1f;     // Edge rate
    public float defaultFlatRate   = 0f;     // Flats
    public float defaultCorner     = 2f;     // Corner multiplier
    public float defaultEdgeDegrees     = 12f; // Edge angle
    public float defaultEdgeSoftDegrees = 26f; // Angle range
    public float defaultThickness  = 0.8f;   // Thickness
    public float defaultBlobbiness = 0f;     // Blobbiness
    public float defaultBlobCorner = 0.75f;  // Blob at corners
    public float defaultChipping   = 0f;     // Chipping
    public float defaultChipSize   = 0.5f;   // Chip size
    public float defaultChipStreak = 0f;     // Chip streak
    public float defaultFineLine   = 0f;     // Fine line redraw
    public float defaultLineFeature = 0f;    // Linework size
    public float defaultLineMinLength = 0f;  // Min line length
    public float defaultFlow       = 0.04f;  // Speed
    public float defaultProximity  = 2f;     // Focus
    public float defaultGrainScale = 0.65f;  // Density
    public float defaultScratch    = 0.35f;  // Scuff

    public float defaultGrit = 1f;          // Grit (strength)
    public float defaultBite = 1f;          // Quality
    public bool showButton = false;

    public string barName         = "sanding-options";
    public string anchorButtonText = "More...";

    private Button button;

    void Update()
    {
        if (!showButton)
        {
            // Only detaches, keeping the built button and its click handler so turning showButton
            // back on re-inserts the same instance.
            if (button != null && button.parent != null) button.RemoveFromHierarchy();
            return;
        }
        // Re-attaches whenever the button is missing or was detached, e.g. after the bar is
        // rebuilt, so TryAttach can run every frame until the bar and anchor both exist.
        if (button == null || button.parent == null) TryAttach();
    }

    public void TryAttach()
    {
        if (!showButton) return;
        // The true argument lets the search also find a UIDocument on an inactive object.
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        if (uiDocument == null) return;
        var root = uiDocument.rootVisualElement;
        if (root == null) return;

        // Q matches by element name, so barName must equal the bar's name, not a USS class.
        var bar = root.Q(barName);
        if (bar == null) return;

        // The "More..." anchor button lives in the first (tool-specific) section.
        Button anchor = null;
        bar.Query<Button>().ForEach(b => {
            // Takes the first match in query order; any later button with the same text is
            // ignored.
            if (anchor == null && b != null && b.text == anchorButtonText) anchor = b;
        });
        // Without the anchor or its parent there is no position to insert at, so attaching is
        // retried next frame.
        if (anchor == null || anchor.parent == null) return;

        // Looked up here too so a missing tool is found early; a null result is tolerated until
        // the click.
        if (sandTool == null) sandTool = FindObjectOfType<SandingToolController>(true);

        // Built once; later attaches move the same Button, so ResetSandSettings is subscribed only
        // once.
        if (button == null) BuildButton();

        // Insert right after the More... button, inside its own section.
        anchor.parent.Insert(anchor.parent.IndexOf(anchor) + 1, button);
    }

    private void BuildButton()
    {
        button = new Button();
        button.name = "sand-reset-temp";
        button.text = "R";
        button.tooltip = "TEMPORARY: reset every Sand setting to its default";

        // Match the neighbouring buttons: same base style as the wand/pill buttons.
        button.AddToClassList("tbtn");
        button.AddToClassList("tbtn-edged");
        button.style.marginLeft   = 8f;
        button.style.minWidth     = 30f;
        button.style.paddingLeft  = 8f;
        button.style.paddingRight = 8f;

        // Red background with white text.
        button.style.backgroundColor      = new Color(0.78f, 0.11f, 0.11f, 1f);
        button.style.color                = Color.white;
        button.style.unityFontStyleAndWeight = FontStyle.Bold;
        button.style.unityTextAlign       = TextAnchor.MiddleCenter;

        button.clicked += ResetSandSettings;
    }

    /// <summary>
    /// Does nothing if no SandingToolController exists anywhere, including inactive objects.
    /// </summary>
    public void ResetSandSettings()
    {
        if (sandTool == null) sandTool = FindObjectOfType<SandingToolController>(true);
        if (sandTool == null) return;

        sandTool.edgeRate        = defaultEdgeRate;
        sandTool.flatRate        = defaultFlatRate;
        sandTool.corner          = defaultCorner;
        sandTool.edgeDegrees     = defaultEdgeDegrees;
        sandTool.edgeSoftDegrees = defaultEdgeSoftDegrees;
        sandTool.thickness       = defaultThickness;
        sandTool.blobbiness      = defaultBlobbiness;
        sandTool.blobCornerBias  = defaultBlobCorner;
        sandTool.chipping        = defaultChipping;
        sandTool.chipSize        = defaultChipSize;
        sandTool.chipStreak      = defaultChipStreak;
        sandTool.fineLinePx      = defaultFineLine;
        sandTool.lineFeatureSize = defaultLineFeature;
        sandTool.lineMinLength   = defaultLineMinLength;
        sandTool.scratch         = defaultScratch;
        sandTool.grainScale      = defaultGrainScale;
        sandTool.flow            = defaultFlow;
        sandTool.proximity       = defaultProximity;
        // Grit and Bite are set on the tool here but have no UserPreferences save below, so a
        // later session starts them from whatever the tool itself loads.
        sandTool.grit            = defaultGrit;
        sandTool.bite            = defaultBite;

        // Clear the remembered values too, so the next play session starts from
        // these same defaults instead of re-loading the ones sanded since.
        UserPreferences.SaveSandEdgeRate(defaultEdgeRate);
        UserPreferences.SaveSandFlats(defaultFlatRate);
        UserPreferences.SaveSandCornerMultiplier(defaultCorner);
        UserPreferences.SaveSandEdgeAngle(defaultEdgeDegrees);
        UserPreferences.SaveSandAngleRange(defaultEdgeSoftDegrees);
        UserPreferences.SaveSandThickness(defaultThickness);
        UserPreferences.SaveSandBlobbiness(defaultBlobbiness);
        UserPreferences.SaveSandBlobCorner(defaultBlobCorner);
        UserPreferences.SaveSandChipping(defaultChipping);
        UserPreferences.SaveSandChipSize(defaultChipSize);
        UserPreferences.SaveSandChipStreak(defaultChipStreak);
        UserPreferences.SaveSandFineLine(defaultFineLine);
        UserPreferences.SaveSandLineFeature(defaultLineFeature);
        UserPreferences.SaveSandLineMinLength(defaultLineMinLength);
        UserPreferences.SaveSandSpeed(defaultFlow);
        UserPreferences.SaveSandFocus(defaultProximity);
        UserPreferences.SaveSandGrain(defaultGrainScale);
        UserPreferences.SaveSandScratch(defaultScratch);

        // Refresh the panel's hidden text fields so the edited/effective
        // sliders show the reverted values, then re-sync the bar itself.
        if (sandTool.optionsPanel != null) sandTool.optionsPanel.Refresh();
        sandTool.SyncBarFromFields();

        // Only part of the restored values are logged; chipping, line settings, grit and bite are
        // left out of the message.
        Debug.Log($"[SandReset] Sand settings restored to defaults: edges {defaultEdgeRate}, " +
                  $"flats {defaultFlatRate}, corners x{defaultCorner}, " +
                  $"edge angle {defaultEdgeDegrees} deg, range {defaultEdgeSoftDegrees} deg, " +
                  $"thickness {defaultThickness}, blobbiness {defaultBlobbiness}, " +
                  $"blob at corners {defaultBlobCorner}, speed {defaultFlow}, " +
                  $"focus {defaultProximity}, scuff {defaultScratch}, density {defaultGrainScale}.");
    }
}
