/*
 * Runs a diagnostic pass as a coroutine and stores the combined text in lastReport. It first
 * checks that toggling the three-IBL mode through the base material panel flips the engine and
 * display materials while leaving sky, reflection, reflection strength and normal strength
 * untouched. It then appends self-test output from any height/normal generators in the scene,
 * optionally forces a sky-only reflection recapture and waits a bounded time for it, and passes
 * the whole report through the tracer. `running` is true from the first step until the coroutine
 * completes or throws.
 */
using System.Collections;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.Rendering;

public class PbrTraceSpaceKey : MonoBehaviour
{
    public PbrChannelTracer tracer;
    public ImportedMaterialNameProbe materialNameProbe;
    public UnityEngine.UIElements.UIDocument uiDocument;
    public bool probeEnabled = true;

    public string lastReport = "";

    public bool running;

    /// <summary>
    /// Must be started as a coroutine, since it yields once per frame while waiting for the
    /// reflection probe to finish rendering.
    /// </summary>
    public IEnumerator RunComparison()
    {
        running = true;
        try
        {
            string report = CheckEnhancedRoundTrip();

            HeightNormalGenerator generator = FindObjectOfType<HeightNormalGenerator>();
            if (generator != null) report += "\n" + generator.RunSelfTest();

            HeightFromNormalGenerator inverse = FindObjectOfType<HeightFromNormalGenerator>();
            // The inverse self-test receives the forward generator found above, which is null when
            // none exists in the scene.
            if (inverse != null) report += "\n" + inverse.RunSelfTest(generator);

            EnvironmentReflectionProbe environment = FindObjectOfType<EnvironmentReflectionProbe>();
            if (environment != null && environment.installed)
            {
                // Change logging is switched off only for the duration of Refresh and restored in
                // finally, so a throwing Refresh still leaves the user's setting intact.
                bool chatty = environment.logChanges;
                try
                {
                    environment.logChanges = false;
                    environment.Refresh();
                }
                finally { environment.logChanges = chatty; }

                // A negative render id means no render was issued, so the wait loop exits at once
                // and the result below reads as failed.
                int renderId = environment.lastRenderId;
                // Real time is used so the five-second limit holds even when Time.timeScale is
                // zero or slowed.
                float deadline = Time.realtimeSinceStartup + 5f;
                while (environment.probe != null && renderId >= 0
                       && !environment.probe.IsFinishedRendering(renderId)
                       && Time.realtimeSinceStartup < deadline)
                    yield return null;
                // Re-checks after the loop, because the loop also ends on timeout or a missing
                // probe, and only a finished render counts as completed.
                bool done = environment.probe != null && renderId >= 0
                            && environment.probe.IsFinishedRendering(renderId);
                report += "\nSKY-ONLY RECAPTURE: "
                          + (done ? "completed" : "failed/timed out")
                          + " (replaces any earlier model-contaminated reflection).";
            }

            lastReport = tracer.TraceAll(report);
        }
        finally
        {
            running = false;
        }
    }

    /// <summary>
    /// Clicks the panel's three-IBL button twice: after the first click the engine should hold the
    /// opposite of the starting mode, after the second the starting mode again (start false gives
    /// expected true, then false). Each pass also requires the render settings and engine sliders
    /// snapshotted below to be unchanged.
    /// </summary>
    public string CheckEnhancedRoundTrip()
    {
        BaseMaterialPanel panel = FindObjectOfType<BaseMaterialPanel>();
        PaintEngine engine = tracer != null ? tracer.paintEngine : null;
        // The check only makes sense when the panel drives the same engine the tracer inspects;
        // otherwise it reports a skip rather than a failure.
        if (panel == null || engine == null || panel.paintEngine != engine)
            return "ENHANCED ROUND TRIP: skipped (panel/engine unavailable).";

        bool originalMode = engine.threeIBL;
        Material originalSkybox = RenderSettings.skybox;
        Texture originalReflection = RenderSettings.customReflectionTexture;
        DefaultReflectionMode originalReflectionMode = RenderSettings.defaultReflectionMode;
        float originalReflections = engine.envReflections;
        float originalNormal = engine.normalStrength;
        bool environmentOk = true;
        bool modeOk = true;
        try
        {
            for (int i = 0; i < 2; i++)
            {
                panel.OnThreeIblClicked();
                bool expectedMode = i == 0 ? !originalMode : originalMode;
                modeOk &= engine.threeIBL == expectedMode;
                environmentOk &= RenderSettings.skybox == originalSkybox
                    && RenderSettings.customReflectionTexture == originalReflection
                    && RenderSettings.defaultReflectionMode == originalReflectionMode
                    && engine.envReflections == originalReflections
                    && engine.normalStrength == originalNormal;
                // Display materials that expose _ThreeIBL must agree with the expected mode,
                // reading the float as on above 0.5.
                for (int s = 0; s < engine.activePaintManagers.Count; s++)
                {
                    Material display = engine.GetDisplayMaterial(engine.activePaintManagers[s]);
                    if (display != null && display.HasProperty("_ThreeIBL"))
                        modeOk &= (display.GetFloat("_ThreeIBL") > 0.5f) == expectedMode;
                }
            }
        }
        finally
        {
            // The original mode is forced back and the button refreshed even if a click throws, so
            // the test never leaves the scene in the toggled state.
            engine.SetThreeIBL(originalMode);
            panel.RefreshThreeIblButton();
        }

        return "ENHANCED ROUND TRIP: " + (environmentOk && modeOk ? "PASS" : "FAIL")
            + " | material switches=" + modeOk + " | environment/reflection/normal settings preserved="
            + environmentOk + " | original mode restored=" + (engine.threeIBL == originalMode) + ".";
    }

    /// <summary>
    /// Walks from the focused element up through its parents, so focus on an inner part of a
    /// TextField still counts as text input.
    /// </summary>
    bool IsTextInputFocused()
    {
        // The UIDocument is looked up lazily and kept in the field for later calls.
        if (uiDocument == null) uiDocument = FindObjectOfType<UnityEngine.UIElements.UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return false;
        var e = fc.focusedElement as UnityEngine.UIElements.VisualElement;
        while (e != null)
        {
            if (e is UnityEngine.UIElements.TextField) return true;
            e = e.parent;
        }
        return false;
    }
}
