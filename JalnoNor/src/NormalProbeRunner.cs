using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One named configuration of the two normal-map decode switches
/// the importer honours: PbrMapRepacker.SwapNormalRedBlue and
/// PbrMapRepacker.DecodeNormalAsSrgb, with what to look for.
/// </summary>
[System.Serializable]
public class NormalProbeStep
{
    public string label;
    public bool swapNormalRedBlue;
    public bool decodeNormalAsSrgb;
    /// <summary>
    /// Steps built by the constructor leave this null, which also means the current model.
    /// </summary>
    public string modelPath;          // empty = re-import the current model
    [TextArea(2, 4)] public string question;
    [TextArea(2, 4)] public string expectation;

    public NormalProbeStep() { }

    public NormalProbeStep(string label, bool swap, bool srgb, string question, string expectation)
    {
        this.label = label;
        this.swapNormalRedBlue = swap;
        this.decodeNormalAsSrgb = srgb;
        this.question = question;
        this.expectation = expectation;
    }
}

/// <summary>
/// Drives the normal-channel experiment end to end: set the two
/// switches, force a fresh import of the same file, and log what to look
/// for so a person can judge the viewport before moving to the next
/// configuration.
///
/// The default steps are the 2x2 of both switches (A-D), plus two
/// cross-check steps (E, F) on a second model when one is set.
///
/// Diagnostic tool, not production.
/// </summary>
public class NormalProbeRunner : MonoBehaviour
{
    public bool probeEnabled = true;

    /// <summary>
    /// A second model for the cross-check steps E and F. Empty = no
    /// cross-check steps.
    /// </summary>
    public string crossCheckModelPath = "";

    public List<NormalProbeStep> steps = new List<NormalProbeStep>();

    public AppManager appManager;
    public ModelImporter modelImporter;

    /// <summary>The UI document checked for a focused text field.</summary>
    public UIDocument uiDocument;

    /// <summary>
    /// -1 so that the first NextStep runs index 0.
    /// </summary>
    public int currentIndex = -1;

    /// <summary>Minimum time between steps.</summary>
    public float stepCooldownSeconds = 1f;

    private float nextAllowedTime;

    void Awake()
    {
        // Defaults are built only when the list is empty, so a list edited in the Inspector is
        // kept. crossCheckModelPath is read at this point; set it later and call BuildDefaultSteps
        // again.
        if (steps.Count == 0) BuildDefaultSteps();
        if (uiDocument == null)
            uiDocument = Object.FindFirstObjectByType<UIDocument>();
    }

    /// <summary>
    /// Replaces the step list with the default experiment.
    /// </summary>
    public void BuildDefaultSteps()
    {
        steps.Clear();
        steps.Add(new NormalProbeStep(
            "A - shipping default", true, true,
            "THE BUG, if the diagnosis is right: normal channel reads flat PINK in the 2D map view, model has white specular sparkle all over at normal strength 1.",
            "Reproduces what you are seeing now. If A looks CLEAN, the fault is not in these two switches at all and the rest of the probe is moot."));
        steps.Add(new NormalProbeStep(
            "B - red/blue swap OFF", false, true,
            "THE CANDIDATE FIX: channel reads LAVENDER, sparkle gone, and Paint Normal Directions now shows RED on undersides (under the chin, under the belt, beneath the fin blades).",
            "Tests whether SwapNormalRedBlue is firing on a map that did not arrive transposed. This is the step expected to fix the FBX."));
        steps.Add(new NormalProbeStep(
            "C - swap OFF, sRGB undo OFF", false, false,
            "CRUNCHY AND SHINY, not pink: flat 0.5 reaches the shader as 0.216 and every texel tilts about 30 degrees. Looks 'almost right' if you drop strength to 0.2.",
            "Proves the two switches are SEPARATE AXES. C should look wrong in a visibly DIFFERENT way from A. If C and A look the same, the two faults are not independent and the diagnosis needs reopening."));
        steps.Add(new NormalProbeStep(
            "D - swap ON, sRGB undo OFF", true, false,
            "BOTH FAULTS AT ONCE - pink and crunchy. Expected to be the worst of the four.",
            "Closes the 2x2. Its only job is to show the two artifacts stacking rather than canceling, which is what confirms they are independent."));

        // Without a cross-check path there are four steps (A-D); with one there are six.
        if (!string.IsNullOrEmpty(crossCheckModelPath))
        {
            var e = new NormalProbeStep(
                "E - cross-check GLB, swap OFF", false, true,
                "If the GLB is CLEAN here, both formats want the swap off and the constant is simply stale. If the GLB goes PINK here, the two paths disagree.",
                "The step that decides which repair is needed. See F.");
            e.modelPath = crossCheckModelPath;
            steps.Add(e);

            var f = new NormalProbeStep(
                "F - cross-check GLB, swap ON", true, true,
                "The opposite of E on the same file. Exactly ONE of E and F should look correct.",
                "If the GLB needs ON while the FBX needs OFF, no global bool can serve both and the RenderTexture format repair in PbrMapRepacker.Extract is mandatory, not optional.");
            f.modelPath = crossCheckModelPath;
            steps.Add(f);
        }
    }

    /// <summary>
    /// Advances to the next configuration, wrapping around after the last.
    /// </summary>
    public void NextStep() { if (steps.Count > 0) RunStep((currentIndex + 1) % steps.Count); }

    public void Restart()
    {
        // The switches are not reset; they keep the last step's values until another step runs.
        currentIndex = -1;
        Debug.Log("[NormalProbeRunner] restarted - next press runs step A.");
    }

    public void RunStep(int index)
    {
        // An out-of-range index is ignored without a log.
        if (index < 0 || index >= steps.Count) return;
        var step = steps[index];
        if (step == null) return;

        string file = !string.IsNullOrEmpty(step.modelPath) ? step.modelPath
                      : modelImporter != null ? modelImporter.currentFilePath : null;
        // Both refusals return before the switches or currentIndex change, so a refused step
        // leaves the previous configuration in force.
        if (string.IsNullOrEmpty(file))
        {
            Debug.LogWarning("[NormalProbeRunner] step " + step.label
                             + " has no model to load. Import a model from a FILE first - a procedural starter (Square, Box, an avatar) leaves currentFilePath empty and there is nothing to re-import.");
            return;
        }
        if (appManager == null)
        {
            Debug.LogWarning("[NormalProbeRunner] no AppManager wired - cannot re-import.");
            return;
        }

        // Set before the import, so the re-import picks them up.
        PbrMapRepacker.SwapNormalRedBlue = step.swapNormalRedBlue;
        // These statics stay set after the step and apply to every later import, not only this
        // one.
        PbrMapRepacker.DecodeNormalAsSrgb = step.decodeNormalAsSrgb;
        currentIndex = index;
        nextAllowedTime = Time.unscaledTime + Mathf.Max(0f, stepCooldownSeconds);

        // Shown one-based for the reader, e.g. "STEP 1 of 6" for index 0.
        Debug.Log("[NormalProbeRunner] ==================== STEP " + (index + 1) + " of " + steps.Count
                  + ": " + step.label + " ====================\n"
                  + "  SwapNormalRedBlue = " + step.swapNormalRedBlue + "\n"
                  + "  DecodeNormalAsSrgb = " + step.decodeNormalAsSrgb + "\n"
                  + "  model: " + file + "\n"
                  + "  WHY: " + step.question + "\n"
                  + "  EXPECT: " + step.expectation + "\n"
                  + "  (watch for the [PbrMapRepacker] format line below - it reports what TriLib handed over for this file)");

        appManager.LoadModelFromPath(file);
    }

    /// <summary>
    /// True while a UI Toolkit text field, or an element inside one, holds
    /// keyboard focus.
    /// </summary>
    bool IsTextInputFocused()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return false;
        var focused = fc.focusedElement as VisualElement;
        while (focused != null)
        {
            if (focused is TextField) return true;
            focused = focused.parent;
        }
        return false;
    }
}
