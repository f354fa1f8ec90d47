using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Long-running jobs: a threaded ESTIMATED-TIME window plus an in-app modal.
///
/// Every stage is timed each run and stored per machine (TaskProgressHistory).
/// The next run's progress is sized from those real timings. Each task gets an
/// in-app progress window with the task title, stage, detail, progress bar,
/// elapsed time and ETA. It opens when the job starts and closes when it ends.
/// </summary>
public class TaskProgressWindow : MonoBehaviour
{
    public UIThemeController theme;

    /// <summary>
    /// Called every Update with the job's live 0..1 fraction INSIDE the
    /// current stage. When the source returns a negative value the clock
    /// supplies it instead.
    /// </summary>
    public Func<float> liveSource;

    /// <summary>Called every Update for the in-app window's footer text.</summary>
    public Func<string> detailSource;

    /// <summary>Called on the main thread when the user presses Cancel.</summary>
    public Action onCancel;

    /// <summary>Prefer the threaded window; false forces the in-app window.</summary>
    public bool useNativeWindow = true;

    public float boxWidth = 420f;

    public bool isActive;
    public bool nativeOpen;
    public string job = "";
    public string currentStage = "";
    public string nativeError = "";

    private string[] ids = new string[0];
    private float[] units = new float[0];

    public bool estimateIsGuess;
    /// <summary>Expected total (sum of stage expectations, seconds).</summary>
    public float expectedTotalSeconds;
    public float elapsedSeconds;
    public float remainingSeconds;
    public float fraction;
    public string lastTimings = "";

    private VisualElement appRoot;
    private VisualElement overlay;
    private VisualElement box;
    private Label titleLabel;
    private Label contextLabel;
    private Label stageLabel;
    private Label detailLabel;
    private Label elapsedLabel;
    private Label etaLabel;
    private VisualElement barFill;
    private Button cancelButton;
    private bool overlayShowsBox;

    /// <summary>Scene singleton (static Find pattern: no inspector wiring).</summary>
    public static TaskProgressWindow Find()
    {
        return UnityEngine.Object.FindAnyObjectByType<TaskProgressWindow>(FindObjectsInactive.Include);
    }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        VisualElement root = doc.rootVisualElement;
        appRoot = root.Q(null, "app") ?? root;
    }

    public bool IsActive()
    {
        return isActive;
    }

    /// <summary>
    /// Start a job. stageLabels and defaultSecondsPerUnit are parallel arrays;
    /// defaults only matter for the first run on this machine. stageUnits are
    /// stage extents in the job's own unit (defaults to 1).
    /// </summary>
    public void Begin(string jobKey, string title, string context, string[] stageIds, string[] stageLabels, float[] defaultSecondsPerUnit, float[] stageUnits)
    {
        // Only one job runs at a time, so starting a new one ends the old one as not ok, and its
        // timings are never recorded into the history.
        if (isActive)
        {
            End(false);
        }

        job = jobKey ?? "job";
        // With null stageIds there are no stages, and the loop below does nothing.
        int n = stageIds != null ? stageIds.Length : 0;
        ids = new string[n];
        units = new float[n];
        double[] expected = new double[n];
        string[] labels = new string[n];
        bool anyGuess = false;
        float total = 0f;
        for (int i = 0; i < n; i++)
        {
            ids[i] = stageIds[i];
            // A missing or short stageLabels array falls back to the stage id, so the window
            // always has text for each stage.
            labels[i] = stageLabels != null && i < stageLabels.Length ? stageLabels[i] : stageIds[i];
            // Units are floored at 0.05 because End divides the measured seconds by units, so a
            // zero or negative extent can never become a divide by zero or a negative rate.
            units[i] = Mathf.Max(0.05f, stageUnits != null && i < stageUnits.Length ? stageUnits[i] : 1f);
            float d = defaultSecondsPerUnit != null && i < defaultSecondsPerUnit.Length ? defaultSecondsPerUnit[i] : 1f;
            bool known;
            // The history rate for a stage wins over the default. For example, 2.5 s per unit over
            // 4 units gives 10 s expected.
            float per = TaskProgressHistory.SecondsPerUnit(job, ids[i], d, out known);
            // A single stage without history marks the whole estimate as a guess.
            if (!known) anyGuess = true;
            expected[i] = per * units[i];
            total += (float)expected[i];
        }
        estimateIsGuess = anyGuess;
        expectedTotalSeconds = total;

        currentStage = "";

        // Fresh task: no sources from the previous one.
        liveSource = null;
        detailSource = null;
        onCancel = null;

        // The model is told about the stage after Begin. Stage indices here follow the ids array,
        // so Stage(id) maps to the same position.
        CWProgressModel.Begin(title, context, labels, expected, anyGuess);
        // The accent is pushed before the window opens so its first frame already uses the theme
        // color.
        PushAccent();
        isActive = true;
        nativeOpen = false;
        nativeError = "";

        // The threaded window is the primary display; the in-app modal is
        // the fallback and also carries the cancel button.
        if (useNativeWindow && CWProgressWindowNative.IsSupported())
        {
            nativeOpen = CWProgressWindowNative.Open();
            if (!nativeOpen)
            {
                nativeError = CWProgressWindowNative.lastError;
                Debug.LogWarning($"[TaskProgress] Native window did not open ({nativeError}) - drawing in-app instead.");
            }
        }

        // This is called even when the threaded window opened. In that case the overlay is built
        // without a box and only blocks input behind it.
        ShowOverlay();

        Debug.Log($"[TaskProgress] {job} started: {n} steps, expected {CWProgressModel.Duration(total)}" +
            (anyGuess ? " (first-run guess)" : " (from history)") +
            (nativeOpen ? ", threaded window" : ", in-app window"));
    }

    /// <summary>Move to a stage. A native window mirrors it on its next tick.</summary>
    public void Stage(string id)
    {
        Stage(id, null);
    }

    /// <summary>Move to a stage and set its sub-progress detail in one call.</summary>
    public void Stage(string id, string detail)
    {
        if (!isActive)
        {
            return;
        }

        // Stage ids are looked up by position. If there are duplicate ids, only the first match is
        // ever used.
        int index = Array.IndexOf(ids, id);
        if (index < 0)
        {
            Debug.LogWarning($"[TaskProgress] {job}: no step '{id}'");
            return;
        }

        CWProgressModel.SetStage(index);
        currentStage = id;
        // A null or empty detail keeps the previous detail text instead of clearing it.
        if (!string.IsNullOrEmpty(detail))
        {
            CWProgressModel.SetDetail(detail);
        }
    }

    /// <summary>
    /// One-shot live value (0..1) over the current stage; -1 reverts to the clock.
    /// </summary>
    public void Live(float fraction01)
    {
        if (isActive) CWProgressModel.SetLive(fraction01);
    }

    /// <summary>One-shot detail text.</summary>
    public void Detail(string text)
    {
        if (isActive) CWProgressModel.SetDetail(text);
    }

    /// <summary>One-shot context text (filename, target).</summary>
    public void Context(string text)
    {
        if (isActive) CWProgressModel.SetContext(text);
    }

    /// <summary>
    /// Enable / change / clear the Cancel button after the window is open -
    /// lets a coroutine open a progress window and enable Cancel only once
    /// the operation is actually cancelable.
    /// </summary>
    public void SetCancel(System.Action cancel)
    {
        // This is stored even when no job is active, but Begin clears onCancel, so calling it
        // before Begin has no effect.
        onCancel = cancel;
        if (isActive) CWProgressModel.SetCancelable(cancel != null);
    }

    /// <summary>
    /// Hide the progress window while the user answers a dialog or picker,
    /// without ending the task.
    /// </summary>
    public void Pause(string why)
    {
        if (!isActive)
        {
            return;
        }

        CWProgressModel.Pause(why);
        HideOverlay();
    }

    /// <summary>Show the progress window again and resume the clock.</summary>
    public void Resume()
    {
        if (!isActive)
        {
            return;
        }

        CWProgressModel.Resume();
        // The model's paused state can stay set after Resume, so the overlay is shown only once it
        // reports not paused.
        if (!CWProgressModel.IsPaused())
        {
            ShowOverlay();
        }
    }

    /// <summary>
    /// Finish the task. ok=false leaves the history untouched (the calibration
    /// would otherwise be polluted by failures and cancellations).
    /// </summary>
    public void End(bool ok)
    {
        if (!isActive)
        {
            return;
        }

        // The snapshot is taken before the model ends, so the elapsed time in the log is still the
        // job's own value.
        CWProgressModel.View end = CWProgressModel.Snapshot();
        CWProgressModel.End();
        // isActive is cleared before the window closes, so Update stops pulling the sources
        // straight away.
        isActive = false;

        liveSource = null;
        detailSource = null;
        onCancel = null;

        if (nativeOpen)
        {
            CWProgressWindowNative.Close();
        }
        nativeOpen = false;
        HideOverlay();

        System.Text.StringBuilder line = new System.Text.StringBuilder();
        for (int i = 0; i < ids.Length; i++)
        {
            double actual = CWProgressModel.GetActual(i);
            // A negative actual time means that stage never produced a timing, so it goes into
            // neither the log line nor the history.
            if (actual < 0) continue;

            if (line.Length > 0) line.Append(", ");
            line.Append(ids[i]).Append(' ').Append(actual.ToString("0.0")).Append('s');

            if (ok)
            {
                // The history stores seconds per unit, so the next Begin scales it by that run's
                // units. For example, 12 s over 4 units is stored as 3.
                TaskProgressHistory.Record(job, ids[i], (float)(actual / units[i]));
            }
        }
        lastTimings = line.ToString();

        Debug.Log($"[TaskProgress] {job}{(ok ? " finished in " : " stopped after ")}{CWProgressModel.Duration(end.elapsed)}" +
            $" (expected {CWProgressModel.Duration(expectedTotalSeconds)}): {lastTimings}" +
            (ok ? "" : " - not recorded"));
    }

    private void Update()
    {
        if (!isActive)
        {
            return;
        }

        // Pull the live sources here; a single throwing source must not take
        // the whole UI down, so the in-app window and task both carry on.
        try
        {
            if (liveSource != null)
            {
                // A negative return value hands the stage fraction back to the clock.
                CWProgressModel.SetLive(liveSource());
            }
            if (detailSource != null)
            {
                CWProgressModel.SetDetail(detailSource());
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[TaskProgress] source threw: {ex.Message}");
            // Both sources are dropped after any exception, even if only one threw, so a faulty
            // source is not called again every frame.
            liveSource = null;
            detailSource = null;
        }

        // The cancel request is consumed even when no handler is set, so a click made before
        // SetCancel does not fire later.
        if (CWProgressModel.ConsumeCancel() && onCancel != null)
        {
            System.Action cancel = onCancel;
            onCancel = null;   // a task cancels at most once
            try { cancel(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        // The accent is pushed every frame so a theme change reaches the open window.
        PushAccent();
        CWProgressModel.View v = CWProgressModel.Snapshot();
        elapsedSeconds = (float)v.elapsed;
        remainingSeconds = (float)v.remaining;
        fraction = (float)v.fraction;

        // A native window that closed on its own falls back to the in-app window.
        if (nativeOpen && !CWProgressWindowNative.IsOpen())
        {
            nativeOpen = false;
            nativeError = CWProgressWindowNative.lastError;
            if (!v.paused)
            {
                ShowOverlay();
            }
        }

        if (v.paused)
        {
            // Checking for null keeps a paused frame from tearing down the overlay each time.
            if (overlay != null)
            {
                HideOverlay();
            }
            return;
        }

        // The overlay is rebuilt here if ShowOverlay earlier returned without one, for example
        // because no UIDocument existed yet.
        if (overlay == null)
        {
            ShowOverlay();
        }

        if (overlayShowsBox)
        {
            Refresh(v);
        }
    }

    private void PushAccent()
    {
        if (theme == null)
        {
            theme = UnityEngine.Object.FindAnyObjectByType<UIThemeController>(FindObjectsInactive.Include);
        }

        Color color = theme != null
            ? theme.GetAccent()
            : new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);
        uint r = (uint)Mathf.Clamp(Mathf.RoundToInt(color.r * 255f), 0, 255);
        uint g = (uint)Mathf.Clamp(Mathf.RoundToInt(color.g * 255f), 0, 255);
        uint b = (uint)Mathf.Clamp(Mathf.RoundToInt(color.b * 255f), 0, 255);
        // The color is packed as 0x00BBGGRR: red in the low byte, then green, then blue.
        CWProgressModel.SetAccent(r | (g << 8) | (b << 16));
    }

    // ---------------- the in-app window ----------------

    private void ShowOverlay()
    {
        // Without an Initialize call, the first UIDocument found supplies the root.
        if (appRoot == null)
        {
            UIDocument doc = UnityEngine.Object.FindAnyObjectByType<UIDocument>();
            if (doc != null)
            {
                Initialize(doc);
            }
        }
        if (appRoot == null)
        {
            return;
        }

        // Overlay shape follows whether the threaded window is carrying the
        // display: no box while it is up, full information (and the cancel
        // button) when the job is shown in the page.
        bool inAppBar = !nativeOpen;
        // The overlay is rebuilt only when its form (with or without a box) no longer matches, so
        // repeated calls from Update do nothing.
        if (overlay != null && overlayShowsBox == inAppBar)
        {
            return;
        }

        HideOverlay();
        overlay = new VisualElement { name = "task-progress-overlay" };
        overlay.AddToClassList("modal-overlay");
        // Position picking lets the full-screen overlay catch pointer events, so the page behind
        // it cannot be used while the job runs.
        overlay.pickingMode = PickingMode.Position;
        overlayShowsBox = inAppBar;

        if (inAppBar)
        {
            box = new VisualElement { name = "task-progress-box" };
            box.AddToClassList("modal-box");
            box.style.width = boxWidth;
            overlay.Add(box);

            titleLabel = AddLabel(box, "modal-title");
            contextLabel = AddLabel(box, "modal-message");
            contextLabel.style.marginBottom = 8f;
            stageLabel = AddLabel(box, null);
            stageLabel.style.fontSize = 12f;
            detailLabel = AddLabel(box, "modal-message");
            detailLabel.style.marginBottom = 8f;
            detailLabel.style.minHeight = 14f;

            VisualElement track = new VisualElement();
            track.style.height = 6f;
            track.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
            track.style.borderTopLeftRadius = 3f;
            track.style.borderTopRightRadius = 3f;
            track.style.borderBottomLeftRadius = 3f;
            track.style.borderBottomRightRadius = 3f;
            track.style.overflow = Overflow.Hidden;
            box.Add(track);

            barFill = new VisualElement();
            barFill.AddToClassList("accent-bg");
            barFill.style.height = 6f;
            barFill.style.width = Length.Percent(0f);
            track.Add(barFill);

            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginTop = 10f;
            box.Add(row);

            elapsedLabel = AddLabel(row, "modal-message");
            elapsedLabel.style.marginBottom = 0f;
            elapsedLabel.style.flexGrow = 1f;
            etaLabel = AddLabel(row, "modal-message");
            etaLabel.style.marginBottom = 0f;
            etaLabel.style.unityTextAlign = TextAnchor.MiddleRight;

            cancelButton = new Button { text = "Cancel" };
            cancelButton.AddToClassList("modal-btn");
            cancelButton.style.marginLeft = 10f;
            cancelButton.clicked += delegate
            {
                // The click only flags a request. The handler runs later in Update, on the main
                // thread.
                CWProgressModel.RequestCancel();
            };
            row.Add(cancelButton);

            // The box is filled at once so it never shows empty labels for one frame.
            Refresh(CWProgressModel.Snapshot());
        }

        appRoot.Add(overlay);
        overlay.BringToFront();
    }

    private static Label AddLabel(VisualElement parent, string cls)
    {
        Label label = new Label("");
        if (!string.IsNullOrEmpty(cls))
        {
            label.AddToClassList(cls);
        }
        label.style.whiteSpace = WhiteSpace.Normal;
        parent.Add(label);
        return label;
    }

    private void Refresh(CWProgressModel.View v)
    {
        if (box == null)
        {
            return;
        }

        titleLabel.text = v.title;
        contextLabel.text = v.context;
        contextLabel.style.display = string.IsNullOrEmpty(v.context) ? DisplayStyle.None : DisplayStyle.Flex;
        stageLabel.text = v.stageText;
        detailLabel.text = v.detail;
        // The fraction is clamped to 0..1 so an overshooting estimate never draws past the track.
        barFill.style.width = Length.Percent((float)(System.Math.Max(0d, System.Math.Min(1d, v.fraction)) * 100d));
        elapsedLabel.text = v.elapsedText;
        etaLabel.text = v.etaText;
        // After a request the button stays visible but disabled, with the text "Canceling...",
        // until the model clears the request.
        bool showCancel = v.cancelable || v.cancelRequested;
        cancelButton.style.display = showCancel ? DisplayStyle.Flex : DisplayStyle.None;
        cancelButton.text = v.cancelable ? "Cancel" : "Canceling...";
        cancelButton.SetEnabled(v.cancelable);
    }

    private void HideOverlay()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
        }

        overlay = null;
        box = null;
        // Every cached element is dropped together so Refresh's box null check covers them all.
        titleLabel = contextLabel = stageLabel = detailLabel = elapsedLabel = etaLabel = null;
        barFill = null;
        cancelButton = null;
        overlayShowsBox = false;
    }

    private void OnDestroy()
    {
        if (isActive)
        {
            // If the object is destroyed mid-job, the job ends as not ok, the threaded window is
            // closed and nothing is recorded.
            End(false);
        }
    }
}
