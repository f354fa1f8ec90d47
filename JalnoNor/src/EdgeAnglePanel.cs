/*
 * Binds the Edge Angle sliders and toggles to the baker's settings and the saved user preferences,
 * and runs the bake into the active layer. Initialize looks up the controls, loads each saved
 * value into its control, and pushes it to the baker. After that, every change goes through a
 * matching Apply method that writes the baker field, updates the value label and saves the
 * preference. BakeNow picks between a progress-dialog bake that reports back through callbacks and
 * a one-frame bake in a coroutine. The panel's baking flag is set while either runs and blocks a
 * second click.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Edge Angle bake panel. Each control writes straight to the baker and is
/// remembered in the user preferences; the bake button bakes the edge angles
/// into the active layer.
/// </summary>
public class EdgeAnglePanel : MonoBehaviour
{
    [Header("Dependencies (wired by UIBuilder or the inspector)")]
    public EdgeAngleBaker edgeAngleBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;

    [Header("Progress dialog (optional - without it the bake runs in one frame)")]
    public BakeProgressDialogController bakeProgress;

    [Header("Theme (optional - resolved from the scene)")]
    public UIThemeController mpCheckboxTheme;

    private Slider deadbandSlider, widthSlider, strengthSlider, dotSlider;
    private Label deadbandValue, widthValue, strengthValue, dotValue;
    private Toggle fillToggle, dotsToggle;
    private Button bakeButton;
    /// <summary>
    /// True from the start of a bake until its completion code runs; checked first in BakeNow so a
    /// second click does nothing.
    /// </summary>
    private bool baking;

    /// <summary>Looks up the panel's controls and wires them to the baker.</summary>
    public void Initialize(UIDocument doc, EdgeAngleBaker baker, LayerManager layers)
    {
        // Stored before the document check, so the baker and layer manager are set even when no UI
        // is present.
        edgeAngleBaker = baker;
        layerManager = layers;

        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        VisualElement root = doc.rootVisualElement;

        deadbandSlider = root.Q<Slider>("edgeangle-deadband-slider");
        deadbandValue = root.Q<Label>("edgeangle-deadband-value");

        widthSlider = root.Q<Slider>("edgeangle-width-slider");
        widthValue = root.Q<Label>("edgeangle-width-value");

        strengthSlider = root.Q<Slider>("edgeangle-strength-slider");
        strengthValue = root.Q<Label>("edgeangle-strength-value");

        fillToggle = root.Q<Toggle>("edgeangle-fill-toggle");
        if (mpCheckboxTheme == null)
        {
            mpCheckboxTheme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        }

        CheckboxToggle.Attach(fillToggle, mpCheckboxTheme);

        dotsToggle = root.Q<Toggle>("edgeangle-dots-toggle");
        CheckboxToggle.Attach(dotsToggle, mpCheckboxTheme);

        // Looked up before the toggle setup below, because ApplyDots enables or disables this
        // slider and would find it null otherwise.
        dotSlider = root.Q<Slider>("edgeangle-dot-slider");
        dotValue = root.Q<Label>("edgeangle-dot-value");

        bakeButton = root.Q<Button>("edgeangle-bake-btn");

        ColorLegend(root);

        if (deadbandSlider != null)
        {
            // The baker's current field is passed in, or a fixed number when there is no baker.
            // SetValueWithoutNotify keeps the value from raising the callback registered next. The
            // direct Apply call then syncs the baker, the label and the stored preference to the
            // starting value exactly once.
            float d = UserPreferences.GetEdgeAngleDeadband(
                edgeAngleBaker != null ? edgeAngleBaker.flatDeadbandDegrees : 5f);
            deadbandSlider.SetValueWithoutNotify(d);
            deadbandSlider.RegisterValueChangedCallback(e => ApplyDeadband(e.newValue));
            ApplyDeadband(d);
        }

        if (widthSlider != null)
        {
            float w = UserPreferences.GetEdgeAngleWidth(
                edgeAngleBaker != null ? edgeAngleBaker.widthScale : 1.5f);
            widthSlider.SetValueWithoutNotify(w);
            widthSlider.RegisterValueChangedCallback(e => ApplyWidth(e.newValue));
            ApplyWidth(w);
        }

        if (strengthSlider != null)
        {
            float s = UserPreferences.GetEdgeAngleStrength(
                edgeAngleBaker != null ? edgeAngleBaker.strength : 1f);
            strengthSlider.SetValueWithoutNotify(s);
            strengthSlider.RegisterValueChangedCallback(e => ApplyStrength(e.newValue));
            ApplyStrength(s);
        }

        if (fillToggle != null)
        {
            bool f = UserPreferences.GetEdgeAngleFill(
                edgeAngleBaker == null || edgeAngleBaker.fillFlat);
            fillToggle.SetValueWithoutNotify(f);
            CheckboxToggle.Refresh(fillToggle, mpCheckboxTheme);
            fillToggle.RegisterValueChangedCallback(e => ApplyFill(e.newValue));
            ApplyFill(f);
        }

        if (dotsToggle != null)
        {
            bool d = UserPreferences.GetEdgeAngleDots(
                edgeAngleBaker == null || edgeAngleBaker.drawVertexDots);
            dotsToggle.SetValueWithoutNotify(d);
            CheckboxToggle.Refresh(dotsToggle, mpCheckboxTheme);
            dotsToggle.RegisterValueChangedCallback(e => ApplyDots(e.newValue));
            ApplyDots(d);
        }

        if (dotSlider != null)
        {
            float s = UserPreferences.GetEdgeAngleDotSize(
                edgeAngleBaker != null ? edgeAngleBaker.dotScale : 3f);
            dotSlider.SetValueWithoutNotify(s);
            dotSlider.RegisterValueChangedCallback(e => ApplyDotSize(e.newValue));
            ApplyDotSize(s);
        }

        if (bakeButton != null)
        {
            bakeButton.clicked += BakeNow;
        }
    }

    private void ColorLegend(VisualElement root)
    {
        SetSwatch(root, "edgeangle-swatch-sealed", EdgeAngleRamp.Black);
        SetSwatch(root, "edgeangle-swatch-90", EdgeAngleRamp.DeepBlue);
        SetSwatch(root, "edgeangle-swatch-180", EdgeAngleRamp.Green);
        SetSwatch(root, "edgeangle-swatch-270", EdgeAngleRamp.Yellow);
        SetSwatch(root, "edgeangle-swatch-360", EdgeAngleRamp.Red);
    }

    private void SetSwatch(VisualElement root, string name, Color c)
    {
        VisualElement sw = root.Q<VisualElement>(name);
        if (sw != null)
        {
            sw.style.backgroundColor = c;
        }
    }

    /// <summary>
    /// Sets the baker's flat deadband, shows the value to one decimal with a degree suffix, and
    /// saves it; for example, 5 shows as "5.0 deg".
    /// </summary>
    private void ApplyDeadband(float v)
    {
        if (edgeAngleBaker != null)
        {
            edgeAngleBaker.flatDeadbandDegrees = v;
        }

        if (deadbandValue != null)
        {
            deadbandValue.text = v.ToString("0.0") + " deg";
        }

        UserPreferences.SaveEdgeAngleDeadband(v);
    }

    private void ApplyWidth(float v)
    {
        if (edgeAngleBaker != null)
        {
            edgeAngleBaker.widthScale = v;
        }

        if (widthValue != null)
        {
            widthValue.text = v.ToString("0.0");
        }

        UserPreferences.SaveEdgeAngleWidth(v);
    }

    private void ApplyStrength(float v)
    {
        if (edgeAngleBaker != null)
        {
            edgeAngleBaker.strength = v;
        }

        if (strengthValue != null)
        {
            // Shown as a rounded percentage, so 0.75 reads "75%" and 1.234 reads "123%".
            strengthValue.text = Mathf.RoundToInt(v * 100f) + "%";
        }

        UserPreferences.SaveEdgeAngleStrength(v);
    }

    private void ApplyFill(bool v)
    {
        if (edgeAngleBaker != null)
        {
            edgeAngleBaker.fillFlat = v;
        }

        UserPreferences.SaveEdgeAngleFill(v);
    }

    private void ApplyDots(bool v)
    {
        if (edgeAngleBaker != null)
        {
            edgeAngleBaker.drawVertexDots = v;
        }

        // The size only means something with the dots on.
        if (dotSlider != null)
        {
            dotSlider.SetEnabled(v);
        }

        UserPreferences.SaveEdgeAngleDots(v);
    }

    private void ApplyDotSize(float v)
    {
        if (edgeAngleBaker != null)
        {
            edgeAngleBaker.dotScale = v;
        }

        if (dotValue != null)
        {
            dotValue.text = v.ToString("0.0");
        }

        UserPreferences.SaveEdgeAngleDotSize(v);
    }

    private void BakeNow()
    {
        // Two guards: this panel's own flag and the baker's isBaking, so a bake started elsewhere
        // also blocks this one.
        if (baking || edgeAngleBaker == null || layerManager == null)
        {
            return;
        }

        if (edgeAngleBaker.isBaking)
        {
            return;
        }

        int index = layerManager.GetActiveLayerIndex();
        // A negative index means there is no active layer to bake into.
        if (index < 0)
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Load a model before baking edge angles.");
            }
            return;
        }

        // Without a progress dialog the bake runs synchronously inside BakeRoutine. The coroutine
        // sets the baking flag itself before its first yield.
        if (bakeProgress == null)
        {
            StartCoroutine(BakeRoutine(index));
            return;
        }

        baking = true;
        // Captured before the button shows "Baking...", so the completion callback can restore the
        // real label.
        string original = bakeButton != null ? bakeButton.text : "Bake Edge Angles";
        if (bakeButton != null)
        {
            bakeButton.text = "Baking...";
            bakeButton.SetEnabled(false);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus("Baking edge angles...");
        }

        // The dialog's cancel action only asks the baker to stop; the outcome comes back through
        // the completion callback as ok == false with lastBakeCanceled set.
        bakeProgress.Show(
            "Baking Edge Angles",
            "Measuring the dihedral angle of every edge and drawing it in false " +
                "color. You can cancel any time.",
            () => edgeAngleBaker.RequestCancel());

        edgeAngleBaker.StartBakeEdgeAngleIntoLayer(index, (p, detail) =>
        {
            bakeProgress.SetProgress(p, detail);
        }, (ok) =>
        {
            if (bakeButton != null)
            {
                bakeButton.text = original;
                bakeButton.SetEnabled(true);
            }

            // Chooses among three messages: success, cancel, or failure. The same text goes to
            // both the dialog and the status bar.
            string status = ok
                ? DoneMessage()
                : (edgeAngleBaker.lastBakeCanceled
                    ? "Edge angle bake canceled."
                    : "Edge angle bake failed (no paintable model, or no UVs?).");
            bakeProgress.Finish(ok, status);
            if (statusBar != null)
            {
                statusBar.SetStatus(status);
            }

            // Cleared last, after the button and messages are restored, so another click is
            // refused until this point.
            baking = false;
        });
    }

    private string DoneMessage()
    {
        // A count of zero gets its own message rather than a "0 edges" summary.
        if (edgeAngleBaker == null || edgeAngleBaker.lastEdgeCount == 0)
        {
            return "Edge angles baked - no edges cleared the deadband (all flat?).";
        }

        // N0 adds group separators and F0 rounds to whole degrees; for example, 1234 edges from
        // 89.6 to 270.2 reads "1,234 edges, 90 to 270 deg" plus the ramp descriptions.
        return "Edge angles baked: " + edgeAngleBaker.lastEdgeCount.ToString("N0") +
               " edges, " + edgeAngleBaker.lastMinAngle.ToString("F0") + " to " +
               edgeAngleBaker.lastMaxAngle.ToString("F0") + " deg (" +
               EdgeAngleRamp.Describe(edgeAngleBaker.lastMinAngle) + " to " +
               EdgeAngleRamp.Describe(edgeAngleBaker.lastMaxAngle) + ").";
    }

    private IEnumerator BakeRoutine(int index)
    {
        baking = true;
        string original = bakeButton != null ? bakeButton.text : "Bake Edge Angles";
        if (bakeButton != null)
        {
            bakeButton.text = "Baking...";
            bakeButton.SetEnabled(false);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus("Baking edge angles...");
        }

        // Waits two frames before the blocking bake call, so the changed button text and status
        // can be shown first.
        yield return null;
        yield return null;

        // This path has no cancel option, so the only outcomes reported are success and failure.
        bool ok = edgeAngleBaker.BakeEdgeAngleIntoLayer(index);

        if (bakeButton != null)
        {
            bakeButton.text = original;
            bakeButton.SetEnabled(true);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus(ok
                ? DoneMessage()
                : "Edge angle bake failed (no paintable model, or no UVs?).");
        }

        baking = false;
    }
}
