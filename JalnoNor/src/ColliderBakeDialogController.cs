/*
 * Drives a progress modal through a model load. Show builds the overlay; BeginImport and
 * OnImportProgress fill the first half of the bar, and BeginColliderPhase and OnProgress fill the
 * second half. OnDone sets a close time, which Update checks every frame. Progress exposes the
 * bar's value as 0 to 1. Once the close time passes, Update hides the modal and tells LoadProfiler
 * the load is finished.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The modal shown while a model loads: the import (reading the file), then the collider phase
/// (caching mesh data for picking and painting), then building the paint surface. It shows the
/// current phase, step and progress, and closes itself shortly after the load finishes.
/// </summary>
public class ColliderBakeDialogController : MonoBehaviour
{
    public StatusBarController statusBar;
    public float closeDelaySeconds = 0.6f;

    private VisualElement appRoot;
    private VisualElement overlay;
    private Label titleLabel;
    private Label phaseLabel;
    private Label stepLabel;
    private VisualElement fill;
    private Label percentLabel;
    /// <summary>
    /// Realtime second at which Update closes the modal; any value at or below zero means no close
    /// is pending.
    /// </summary>
    private float closeAt = -1f;

    public bool IsShowing { get; private set; }
    public float Progress { get; private set; }

    public void Initialize(UIDocument doc, StatusBarController status)
    {
        statusBar = status;
        if (doc == null || doc.rootVisualElement == null) return;
        // The overlay is added to the element with the "app" class, or to the root if there is
        // none.
        appRoot = doc.rootVisualElement.Q(null, "app") ?? doc.rootVisualElement;
    }

    public void Show()
    {
        // Cancels any close already scheduled, so a load that starts during the close delay keeps
        // the modal open.
        closeAt = -1f;
        if (IsShowing) return;
        if (appRoot == null)
        {
            UIDocument doc = FindObjectOfType<UIDocument>();
            if (doc != null) Initialize(doc, statusBar);
        }
        IsShowing = true;
        // Without a UI root the dialog still counts as showing but draws nothing, and the setters
        // below skip the missing labels.
        if (appRoot == null) return;
        overlay = ProgressModal.Overlay("collider-bake-overlay", 420f, out VisualElement box);
        titleLabel = ProgressModal.AddLabel(box, "Loading Model", "modal-title");
        phaseLabel = ProgressModal.AddLabel(box, "", "modal-message");
        fill = ProgressModal.AddBar(box, false);
        percentLabel = ProgressModal.AddLabel(box, "", "modal-message");
        stepLabel = ProgressModal.AddLabel(box, "", "modal-message");
        appRoot.Add(overlay);
        overlay.BringToFront();
    }

    public void Hide()
    {
        IsShowing = false;
        closeAt = -1f;
        if (overlay != null) overlay.RemoveFromHierarchy();
        overlay = null;
        fill = null;
    }

    public void BeginImport()
    {
        SetTitle("Loading Model");
        SetPhase("Reading the file.");
        SetStep("");
        SetProgress(0f);
    }

    public void OnImportProgress(float progress)
    {
        // Reading the file fills 0 to 50 percent, so an import progress of 0.6 shows as 30%.
        SetProgress(progress * 0.5f);
    }

    public void BeginColliderPhase()
    {
        SetTitle("Preparing the Model");
        SetPhase("Getting the model ready to paint.");
        SetProgress(0.5f);
    }

    public void OnProgress(float progress)
    {
        // The collider phase fills 50 to 100 percent, so a progress of 0.4 shows as 70%.
        SetProgress(0.5f + Mathf.Clamp01(progress) * 0.5f);
    }

    public void SetPhase(string text)
    {
        if (phaseLabel != null) phaseLabel.text = text ?? "";
    }

    public void SetStep(string text)
    {
        if (stepLabel != null) stepLabel.text = text ?? "";
    }

    /// <summary>Shows the outcome, then closes after a moment.</summary>
    public void OnDone(bool ok)
    {
        SetProgress(1f);
        SetStep(ok ? "Ready to paint." : "The model loaded, but the paint surface could not be prepared - see the Console.");
        // realtimeSinceStartup ignores the time scale. A failure stays on screen five times as
        // long, 3 seconds with the default 0.6.
        closeAt = Time.realtimeSinceStartup + (ok ? closeDelaySeconds : closeDelaySeconds * 5f);
    }

    void SetTitle(string text)
    {
        if (titleLabel != null) titleLabel.text = text;
    }

    void SetProgress(float p)
    {
        Progress = Mathf.Clamp01(p);
        if (fill != null) fill.style.width = Length.Percent(Progress * 100f);
        if (percentLabel != null) percentLabel.text = Mathf.RoundToInt(Progress * 100f) + "%";
    }

    void Update()
    {
        // Nothing happens until OnDone has set a close time and that time has passed.
        if (closeAt <= 0f || Time.realtimeSinceStartup < closeAt) return;
        Hide();
        // The load is timed up to the moment its dialog closes.
        if (LoadProfiler.Instance != null) LoadProfiler.Instance.Finish();
    }
}
