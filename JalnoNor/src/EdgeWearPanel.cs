/*
 * Connects the Edge Wear controls in a UIDocument to an edge wear baker. Initialize finds four
 * sliders and two buttons by name. For each slider it restores the saved value, or the baker's
 * current field when nothing is saved, then pushes it through the matching Apply method. That
 * Apply method sets the baker field, updates the value label and saves the value. The weld slider
 * works in per-mil, so its value is the baker's fraction times WeldPerMil. Baking uses the baker's
 * stepped bake with the progress dialog when one is set, otherwise a coroutine that runs the
 * blocking bake. A baking flag blocks a second start.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Edge Wear's Tools Settings panel: Angle/Strength/Width/Weld sliders,
/// a Bake Edge Wear button and a toggle for the bake region window.
/// </summary>
public class EdgeWearPanel : MonoBehaviour
{
    public EdgeWearBaker edgeWearBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public BakeEdgeWearRegionWindow bakeRegionWindow;

    private Slider angleSlider; private Label angleValue;
    private Slider strengthSlider; private Label strengthValue;
    private Slider widthSlider; private Label widthValue;
    private Slider weldSlider; private Label weldValue;
    private Button bakeButton;
    private Button regionButton; // toggles the bake region window
    /// <summary>
    /// Set by both bake paths and cleared when the bake finishes, so clicks during a bake are
    /// ignored.
    /// </summary>
    private bool baking = false;

    /// <summary>
    /// Converts between the baker's weld fraction and the slider's per-mil value: a fraction of
    /// 0.0001 shows as 0.1.
    /// </summary>
    public const float WeldPerMil = 1000f;

    /// <summary>Looks up the panel's controls, loads the saved values and wires the callbacks.</summary>
    public void Initialize(UIDocument doc, EdgeWearBaker baker, LayerManager layers)
    {
        edgeWearBaker = baker;
        layerManager = layers;
        // The baker and layers are stored even without a document; the controls then stay null,
        // and every later use checks for that.
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        angleSlider = root.Q<Slider>("edgewear-angle-slider"); angleValue = root.Q<Label>("edgewear-angle-value");
        strengthSlider = root.Q<Slider>("edgewear-strength-slider"); strengthValue = root.Q<Label>("edgewear-strength-value");
        widthSlider = root.Q<Slider>("edgewear-width-slider"); widthValue = root.Q<Label>("edgewear-width-value");
        weldSlider = root.Q<Slider>("edgewear-weld-slider"); weldValue = root.Q<Label>("edgewear-weld-value");
        bakeButton = root.Q<Button>("edgewear-bake-btn");
        regionButton = root.Q<Button>("edgewear-region-btn");

        if (angleSlider != null)
        {
            float saved = UserPreferences.GetEdgeWearAngle(edgeWearBaker != null ? edgeWearBaker.minAngleDegrees : 25f);
            // Setting the value without notifying and then calling ApplyAngle directly applies the
            // saved value to the baker and label once.
            angleSlider.SetValueWithoutNotify(saved);
            angleSlider.RegisterValueChangedCallback(e => ApplyAngle(e.newValue));
            ApplyAngle(saved);
        }
        if (strengthSlider != null)
        {
            float saved = UserPreferences.GetEdgeWearStrength(edgeWearBaker != null ? edgeWearBaker.strength : 1f);
            strengthSlider.SetValueWithoutNotify(saved);
            strengthSlider.RegisterValueChangedCallback(e => ApplyStrength(e.newValue));
            ApplyStrength(saved);
        }
        if (widthSlider != null)
        {
            float saved = UserPreferences.GetEdgeWearWidth(edgeWearBaker != null ? edgeWearBaker.widthScale : 1f);
            widthSlider.SetValueWithoutNotify(saved);
            widthSlider.RegisterValueChangedCallback(e => ApplyWidth(e.newValue));
            ApplyWidth(saved);
        }
        if (weldSlider != null)
        {
            // The default fraction 0.0001 becomes a slider value of 0.1 before the saved value is
            // looked up.
            float saved = UserPreferences.GetEdgeWearWeld((edgeWearBaker != null ? edgeWearBaker.weldFraction : 0.0001f) * WeldPerMil);
            weldSlider.SetValueWithoutNotify(saved);
            weldSlider.RegisterValueChangedCallback(e => ApplyWeld(e.newValue));
            ApplyWeld(saved);
        }
        if (bakeButton != null) bakeButton.clicked += BakeNow;
        // The window is checked at click time, so it may be assigned after Initialize.
        if (regionButton != null) regionButton.clicked += () => { if (bakeRegionWindow != null) bakeRegionWindow.Toggle(); };
    }

    /// <summary>
    /// For example, 25.4 writes 25.4 to the baker and shows "25 deg".
    /// </summary>
    void ApplyAngle(float v) { if (edgeWearBaker != null) edgeWearBaker.minAngleDegrees = v; if (angleValue != null) angleValue.text = Mathf.RoundToInt(v) + " deg"; UserPreferences.SaveEdgeWearAngle(v); }
    /// <summary>
    /// 0.75 shows as "75%".
    /// </summary>
    void ApplyStrength(float v) { if (edgeWearBaker != null) edgeWearBaker.strength = v; if (strengthValue != null) strengthValue.text = Mathf.RoundToInt(v * 100f) + "%"; UserPreferences.SaveEdgeWearStrength(v); }
    void ApplyWidth(float v) { if (edgeWearBaker != null) edgeWearBaker.widthScale = v; if (widthValue != null) widthValue.text = v.ToString("0.0"); UserPreferences.SaveEdgeWearWidth(v); }
    /// <summary>
    /// A slider value of 0.1 sets weldFraction to 0.0001 and shows "0.10".
    /// </summary>
    void ApplyWeld(float v) { if (edgeWearBaker != null) edgeWearBaker.weldFraction = v / WeldPerMil; if (weldValue != null) weldValue.text = v.ToString("0.00"); UserPreferences.SaveEdgeWearWeld(v); }

    /// <summary>Bakes edge wear into the active layer, through the progress dialog when one is available.</summary>
    void BakeNow()
    {
        // Refuses to start while this panel or the baker reports a bake in progress.
        if (baking || edgeWearBaker == null || layerManager == null) return;
        if (edgeWearBaker.isBaking) return;
        int idx = layerManager.GetActiveLayerIndex();
        // A negative index means no active layer, so nothing is baked.
        if (idx < 0) { if (statusBar != null) statusBar.SetStatus("Load a model before baking edge wear."); return; }

        if (bakeProgress == null) { StartCoroutine(BakeRoutine(idx)); return; }

        baking = true;
        // Keeps the button's current text so it can be restored when the bake ends.
        string original = bakeButton != null ? bakeButton.text : "Bake Edge Wear";
        if (bakeButton != null) { bakeButton.text = "Baking..."; bakeButton.SetEnabled(false); }
        if (statusBar != null) statusBar.SetStatus("Baking edge wear...");
        // Cancel in the dialog asks the baker to stop; the completion callback then reports
        // whether the bake was cancelled.
        bakeProgress.Show("Baking Edge Wear", "Finding the model's convex hard edges and drawing wear along them. You can cancel any time.", () => edgeWearBaker.RequestCancel());
        edgeWearBaker.StartBakeEdgeWearIntoLayer(idx,
            (float p, string detail) => bakeProgress.SetProgress(p, detail),
            (bool ok) =>
            {
                if (bakeButton != null) { bakeButton.text = original; bakeButton.SetEnabled(true); }
                // Success, cancellation and failure each get their own message, and the status bar
                // gets the same text.
                string msg = ok ? "Edge wear baked into the active layer."
                    : (edgeWearBaker.lastBakeCanceled ? "Edge wear bake canceled." : "Edge wear bake failed (no hard edges, or no paintable model?).");
                bakeProgress.Finish(ok, msg);
                if (statusBar != null) statusBar.SetStatus(msg);
                baking = false;
            });
    }

    IEnumerator BakeRoutine(int index)
    {
        baking = true;
        string original = bakeButton != null ? bakeButton.text : "Bake Edge Wear";
        if (bakeButton != null)
        {
            bakeButton.text = "Baking...";
            bakeButton.SetEnabled(false);
        }
        if (statusBar != null) statusBar.SetStatus("Baking edge wear...");

        yield return null; // let the button text paint before the synchronous bake
        yield return null;
        // This path blocks until the bake returns, with no progress reporting and no cancel.
        bool ok = edgeWearBaker.BakeEdgeWearIntoLayer(index);

        if (bakeButton != null)
        {
            bakeButton.text = original;
            bakeButton.SetEnabled(true);
        }
        if (statusBar != null)
            statusBar.SetStatus(ok ? "Edge wear baked into the active layer." : "Edge wear bake failed (no hard edges, or no paintable model?).");
        baking = false;
    }
}
