/*
 * Drives the screenshot window. Initialize wires the capture, frame guide and toolbar button, then
 * finds or adds the save target, model stepper, turntable, option bar and options panel, and
 * restores the saved capture settings. The option bar and panel read state through the *Value and
 * *Text queries and change it through the Set* methods. Each setter writes the capture field,
 * saves the preference and calls RefreshViews so both views re-sync. SetOpen is the one switch for
 * visibility, and the toolbar button, Escape and a tool change all go through it.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class ScreenshotWindowController : MonoBehaviour
{
    public ScreenshotCapture capture;
    public ScreenshotFrameGuide frameGuide;
    /// <summary>
    /// Only read here, never assigned. BuildHelpers hands it to the stepper during Initialize, so
    /// it has to be set before Initialize for the stepper to get it.
    /// </summary>
    public StatusBarController statusBar;
    public UIThemeController theme;
    public ToolsPanel toolsPanel;
    public ScreenshotOptionBar optionBar;
    public ScreenshotOptionsPanel optionsPanel;
    public ScreenshotModelStepper stepper;
    public ScreenshotSaveTarget saveTarget;
    public ScreenshotTurntable turntable;

    // The preset widths the window offers, topping out at 4K.
    public int[] widths = { 256, 512, 1024, 2048, 4096 };

    /// <summary>
    /// SetOpen writes this together with the bar, the guide, post suppression and the button
    /// styling, so toggling it directly leaves those out of step.
    /// </summary>
    public bool open;

    private VisualElement appRoot;
    private Button toolbarBtn;
    /// <summary>
    /// The last string ModelText returned. It is kept only so the model row is logged once per
    /// change rather than on every call.
    /// </summary>
    private string lastModelText = "";

    /// <summary>
    /// capture and frameGuide are stored before the document check. With a null document they are
    /// still kept, but helpers, prefs, views, the button and the Escape handler are all skipped.
    /// </summary>
    public void Initialize(UIDocument doc, ScreenshotCapture screenshotCapture, ScreenshotFrameGuide guide)
    {
        capture = screenshotCapture;
        frameGuide = guide;

        if (doc == null || doc.rootVisualElement == null) { return; }
        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element named "app" exists.
        appRoot = root.Q("app") ?? root;

        if (theme == null) { theme = FindObjectOfType<UIThemeController>(true); }
        if (toolsPanel == null) { toolsPanel = FindObjectOfType<ToolsPanel>(true); }
        // OnDestroy removes this handler again.
        if (toolsPanel != null) { toolsPanel.OnToolChanged += OnToolChanged; }

        // Both return early when capture is null, leaving stepper, turntable and saveTarget null
        // and the capture untouched; the queries and setters below check for those nulls.
        BuildHelpers();
        LoadPrefs();

        // Reuses an existing component on this GameObject before adding one, so a second
        // Initialize does not stack duplicates.
        optionBar = GetComponent<ScreenshotOptionBar>();
        if (optionBar == null) { optionBar = gameObject.AddComponent<ScreenshotOptionBar>(); }
        optionBar.uiDocument = doc;
        optionBar.theme = theme;
        optionBar.controller = this;

        optionsPanel = GetComponent<ScreenshotOptionsPanel>();
        if (optionsPanel == null) { optionsPanel = gameObject.AddComponent<ScreenshotOptionsPanel>(); }
        optionsPanel.uiDocument = doc;
        optionsPanel.theme = theme;
        optionsPanel.controller = this;
        optionsPanel.modeController = FindObjectOfType<ModeController>(true);

        // Linked only after both exist, so the bar can reach the panel.
        optionBar.optionsPanel = optionsPanel;

        toolbarBtn = root.Q<Button>("screenshot-btn");
        if (toolbarBtn != null)
        {
            SetCameraGlyph(toolbarBtn);
            toolbarBtn.clicked += Toggle;
        }

        // Registered for the trickle-down phase, so Escape reaches this handler before elements
        // under appRoot. StopPropagation in the handler then keeps it from them.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // Starts closed, which also clears any live post suppression and resets the toolbar button
        // styling.
        SetOpen(false);
    }

    private void OnDestroy()
    {
        // Lifts suppression so post-processing is not left off in the viewport once this window is
        // gone.
        if (capture != null) { capture.SetLivePostSuppressed(false); }
        if (toolsPanel != null) { toolsPanel.OnToolChanged -= OnToolChanged; }
    }

    private void BuildHelpers()
    {
        if (capture == null) { return; }

        // The helpers live on the capture's GameObject, not this one, and the save target is also
        // handed to the capture itself.
        saveTarget = capture.GetComponent<ScreenshotSaveTarget>();
        if (saveTarget == null) { saveTarget = capture.gameObject.AddComponent<ScreenshotSaveTarget>(); }
        capture.saveTarget = saveTarget;

        stepper = capture.GetComponent<ScreenshotModelStepper>();
        if (stepper == null) { stepper = capture.gameObject.AddComponent<ScreenshotModelStepper>(); }
        // The orbit camera passed is null whenever capture.appManager is null.
        stepper.Initialize(capture.appManager, capture.modelImporter, capture.appManager != null ? capture.appManager.orbitCamera : null, statusBar);

        turntable = capture.GetComponent<ScreenshotTurntable>();
        if (turntable == null) { turntable = capture.gameObject.AddComponent<ScreenshotTurntable>(); }
        turntable.Initialize(capture.modelImporter, capture);
    }

    private void LoadPrefs()
    {
        if (capture == null) { return; }
        // The saved width snaps to a preset. The enum values are clamped to 0..3, 0..2 and 0..1,
        // so an out-of-range preference still lands inside those ranges.
        capture.imageWidth = NearestWidth(UserPreferences.GetScreenshotWidth(1024));
        capture.aspectMode = (ScreenshotCapture.Aspect)Mathf.Clamp(UserPreferences.GetScreenshotAspect((int)ScreenshotCapture.Aspect.Current), 0, 3);
        capture.backgroundMode = (ScreenshotCapture.Background)Mathf.Clamp(UserPreferences.GetScreenshotBackground((int)ScreenshotCapture.Background.Background), 0, 2);
        capture.captureMode = (ScreenshotCapture.Mode)Mathf.Clamp(UserPreferences.GetScreenshotMode((int)ScreenshotCapture.Mode.Color), 0, 1);
    }

    // The preset widths are the only sizes offered, so a raw saved value (say, 777) snaps to the
    // nearest one rather than leaving the window with a width it has no entry for.
    private int NearestWidth(int saved)
    {
        // With an empty widths array the loop never runs and 1024 is returned.
        int best = widths.Length != 0 ? widths[0] : 1024;
        int bestDelta = int.MaxValue;
        for (int i = 0; i < widths.Length; i++)
        {
            int delta = Mathf.Abs(widths[i] - saved);
            // Strict < keeps the first of two equally close presets. For example, 768 is 256 from
            // both 512 and 1024, so it snaps to 512.
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = widths[i];
            }
        }
        return best;
    }

    public void Toggle() { SetOpen(!open); }
    public bool IsOpen() { return open; }

    /// <summary>
    /// Runs every side effect even when value already equals open. That is why SetOpen(false) at
    /// the end of Initialize also resets the views.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (optionBar != null) { optionBar.SetVisible(open); }
        if (!open && optionsPanel != null && optionsPanel.IsOpen()) { optionsPanel.Close(); }
        if (!open && turntable != null) { turntable.Stop(); }
        if (frameGuide != null) { frameGuide.SetVisible(open); }
        // Must follow the assignment to open, because the suppression decision reads it.
        ApplyLivePostPreview();
        SyncDockButton();
    }

    private void OnToolChanged(string tool)
    {
        // Picking a tool while the screenshot window is up closes the window.
        if (open) { SetOpen(false); }
    }

    // The toolbar button doubles as the window's open/close indicator: filled with the accent
    // while open, back to the normal toolbar chrome once closed.
    private void SyncDockButton()
    {
        if (toolbarBtn == null) { return; }
        // Looked up again in case no theme was found at Initialize.
        if (theme == null) { theme = FindObjectOfType<UIThemeController>(true); }
        if (open)
        {
            toolbarBtn.AddToClassList("accent-fill");
            if (theme != null) { toolbarBtn.style.backgroundColor = theme.GetAccentFill(); }
        }
        else
        {
            toolbarBtn.RemoveFromClassList("accent-fill");
            // StyleKeyword.Null clears the inline colour so the stylesheet's background applies
            // again.
            toolbarBtn.style.backgroundColor = StyleKeyword.Null;
        }
    }

    // Live post-processing is dropped only while the window is open in color mode with a
    // transparent background.
    private void ApplyLivePostPreview()
    {
        if (capture == null) { return; }
        // For example, open with Color mode and Transparent background suppresses. Closing the
        // window, or switching to Depth or to another background, turns post-processing back on.
        bool suppress = open && capture.captureMode == ScreenshotCapture.Mode.Color && capture.backgroundMode == ScreenshotCapture.Background.Transparent;
        capture.SetLivePostSuppressed(suppress);
    }

    // ---- queries + setters the option bar / panel read and drive ----

    public bool IsDepth() { return capture != null && capture.captureMode == ScreenshotCapture.Mode.Depth; }

    /// <summary>
    /// The strings returned here are the ones SetMode recognises.
    /// </summary>
    public string ModeValue() { return IsDepth() ? "depth" : "color"; }

    public void SetMode(string value)
    {
        // Any value other than "depth", including null or an unknown string, selects Color.
        ScreenshotCapture.Mode mode = value == "depth" ? ScreenshotCapture.Mode.Depth : ScreenshotCapture.Mode.Color;
        if (capture != null) { capture.captureMode = mode; }
        UserPreferences.SaveScreenshotMode((int)mode);
        // Recomputed because the suppression rule depends on the capture mode.
        ApplyLivePostPreview();
        RefreshViews();
    }

    public string WidthValue() { return capture != null ? capture.imageWidth.ToString() : "1024"; }

    public void SetWidth(string value)
    {
        int parsed;
        // Non-numeric input is ignored entirely, with nothing saved or refreshed.
        if (!int.TryParse(value, out parsed)) { return; }
        // Stored as-is, with no snapping or range check. A typed 777 is used now, and on the next
        // LoadPrefs it snaps to 1024 (247 away versus 265 from 512).
        if (capture != null) { capture.imageWidth = parsed; }
        UserPreferences.SaveScreenshotWidth(parsed);
        RefreshViews();
    }

    // 2048 -> "2K", 1024 -> "1K": exact multiples of 1024 get the short form, anything else
    // shows its pixel count.
    public static string WidthLabel(int w)
    {
        // For example, 4096 gives "4K", 512 stays "512" because it is below 1024, and 1536 stays
        // "1536" because it is not a multiple.
        return w >= 1024 && w % 1024 == 0 ? (w / 1024).ToString() + "K" : w.ToString();
    }

    /// <summary>
    /// Returns the same strings SetAspect accepts, with "current" as the fallback.
    /// </summary>
    public string AspectValue()
    {
        ScreenshotCapture.Aspect aspect = capture != null ? capture.aspectMode : ScreenshotCapture.Aspect.Current;
        if (aspect == ScreenshotCapture.Aspect.Square) { return "square"; }
        if (aspect == ScreenshotCapture.Aspect.Ratio4x3) { return "r4x3"; }
        if (aspect == ScreenshotCapture.Aspect.Ratio3x4) { return "r3x4"; }
        return "current";
    }

    public void SetAspect(string value)
    {
        // Unrecognised strings leave the aspect at Current.
        ScreenshotCapture.Aspect aspect = ScreenshotCapture.Aspect.Current;
        if (value == "square") { aspect = ScreenshotCapture.Aspect.Square; }
        else if (value == "r4x3") { aspect = ScreenshotCapture.Aspect.Ratio4x3; }
        else if (value == "r3x4") { aspect = ScreenshotCapture.Aspect.Ratio3x4; }
        if (capture != null) { capture.aspectMode = aspect; }
        UserPreferences.SaveScreenshotAspect((int)aspect);
        RefreshViews();
    }

    public string BackgroundValue()
    {
        ScreenshotCapture.Background bg = capture != null ? capture.backgroundMode : ScreenshotCapture.Background.Background;
        if (bg == ScreenshotCapture.Background.Color) { return "color"; }
        if (bg == ScreenshotCapture.Background.Transparent) { return "alpha"; }
        // "bg" covers Background and any other value.
        return "bg";
    }

    public void SetBackground(string value)
    {
        // Any string other than "color" or "alpha" selects Background.
        ScreenshotCapture.Background bg = ScreenshotCapture.Background.Background;
        if (value == "color") { bg = ScreenshotCapture.Background.Color; }
        else if (value == "alpha") { bg = ScreenshotCapture.Background.Transparent; }
        if (capture != null) { capture.backgroundMode = bg; }
        UserPreferences.SaveScreenshotBackground((int)bg);
        // Recomputed because switching to or from Transparent changes whether post-processing is
        // suppressed.
        ApplyLivePostPreview();
        RefreshViews();
    }

    // The turntable's spin as a percent; 0 is stopped.
    public float SpinPercent() { return turntable != null ? turntable.spin * 100f : 0f; }

    public void SetSpinPercent(float pct)
    {
        if (turntable == null) { return; }
        bool wasSpinning = turntable.IsSpinning();
        // The slider's percent is scaled to the turntable's unit, so 50 becomes 0.5.
        turntable.SetSpin(pct / 100f);
        // The status bar only changes when the spinning state flips, not on every drag step.
        if (wasSpinning != turntable.IsSpinning() && statusBar != null)
        {
            statusBar.SetStatus(turntable.IsSpinning() ? "Turntable: spinning. Drag Spin back to the middle (or press Stop) to pause." : "Turntable: paused.");
        }
        RefreshViews();
    }

    public void StopSpin()
    {
        if (turntable == null) { return; }
        turntable.Stop();
        RefreshViews();
    }

    /// <summary>
    /// Reports 90 when there is no turntable.
    /// </summary>
    public float TopSpeed() { return turntable != null ? turntable.topSpeed : 90f; }

    public void SetTopSpeed(float degreesPerSecond)
    {
        if (turntable != null) { turntable.SetTopSpeed(degreesPerSecond); }
        RefreshViews();
    }

    /// <summary>
    /// Each capture action is ignored while the capture reports busy.
    /// </summary>
    public void SaveAs() { if (capture != null && !capture.busy) { capture.CaptureToFile(); } }
    public void Copy() { if (capture != null && !capture.busy) { capture.CaptureToClipboard(); } }
    public void Facebook() { if (capture != null && !capture.busy) { capture.CaptureFacebookPair(); } }
    /// <summary>
    /// Also is the only capture action followed by RefreshViews.
    /// </summary>
    public void Also() { if (capture != null && !capture.busy) { capture.CaptureAlso(); RefreshViews(); } }
    public bool CanAlso() { return capture != null && capture.CanCaptureAlso(); }

    /// <summary>
    /// Views are refreshed after stepping so the model row and step buttons re-read the new model.
    /// </summary>
    public void PrevModel() { if (stepper == null) { return; } stepper.StepPrevious(); RefreshViews(); }
    public void NextModel() { if (stepper == null) { return; } stepper.StepNext(); RefreshViews(); }
    public bool CanStep() { return stepper != null && stepper.CanStep(); }

    /// <summary>
    /// The bar is always synced, but the panel is only refreshed while it is open.
    /// </summary>
    private void RefreshViews()
    {
        if (optionBar != null) { optionBar.SyncFromController(); }
        if (optionsPanel != null && optionsPanel.IsOpen()) { optionsPanel.Refresh(true); }
    }

    // ---- text shown in the panel ----

    public string SizeText()
    {
        // Without a capture or a ready viewport this gives a placeholder instead of a size.
        if (capture == null || !capture.HasViewport()) { return "Viewport not ready."; }
        Vector2Int s = capture.OutputSize();
        return s.x.ToString() + " x " + s.y.ToString() + " px";
    }

    public string HintText()
    {
        // Depth is checked first, so the background hints never show in depth mode.
        if (IsDepth())
        {
            return "A grayscale depth map of the model: the surface nearest the camera is white, the farthest is black, fit to the model each shot. The background is always black here, so the Background choice is ignored.";
        }
        ScreenshotCapture.Background bg = capture != null ? capture.backgroundMode : ScreenshotCapture.Background.Background;
        if (bg == ScreenshotCapture.Background.Transparent)
        {
            return "Post-processing is off in the viewport while this is selected, so you are looking at the real result. Copy keeps the alpha in apps that read it (Photoshop, Figma); Save... always does.";
        }
        if (bg == ScreenshotCapture.Background.Color)
        {
            return "A flat fill of the background color, ignoring anything richer behind it.";
        }
        return "Whatever is behind the model right now, exactly as the viewport shows it.";
    }

    /// <summary>
    /// Builds the model row. An empty position shows the stepper's blocked reason, or a fallback.
    /// Otherwise it shows "name  (position)", or just the position when there is no name, plus the
    /// save target's label when one is set.
    /// </summary>
    public string ModelText()
    {
        if (stepper == null) { return ""; }
        string pos = stepper.PositionText();
        string text;
        if (string.IsNullOrEmpty(pos))
        {
            text = stepper.BlockedReason();
            if (string.IsNullOrEmpty(text)) { text = "Nothing to step to."; }
        }
        else
        {
            string name = capture != null && capture.appManager != null ? capture.appManager.currentModelName : "";
            text = string.IsNullOrEmpty(name) ? pos : name + "  (" + pos + ")";
            if (saveTarget != null && saveTarget.HasTarget())
            {
                text += "   -> " + saveTarget.TargetLabel();
            }
        }
        // Logs only when the text changes and stepping is not possible, so repeated refreshes do
        // not flood the log.
        if (text != lastModelText)
        {
            lastModelText = text;
            if (!stepper.CanStep())
            {
                Debug.Log("[Screenshot] Model row: " + text + "  |  currentFilePath = \"" + stepper.CurrentPath() + "\"");
            }
        }
        return text;
    }

    public string AlsoFolderTip()
    {
        // Returns an empty string when no save target is set.
        if (saveTarget == null || !saveTarget.HasTarget()) { return ""; }
        return "Also writes into: " + saveTarget.folder;
    }

    // ---- camera glyph on the toolbar button ----

    private void SetCameraGlyph(Button btn)
    {
        if (btn == null) { return; }
        // The button's text is cleared and a glyph child is added in its place.
        btn.text = string.Empty;
        VisualElement glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        // Ignoring picking lets clicks on the glyph reach the button.
        glyph.pickingMode = PickingMode.Ignore;
        Texture2D tex = Resources.Load<Texture2D>("Icons/camera");
        // When the icon is missing the glyph stays empty, but the button still works.
        if (tex != null) { glyph.style.backgroundImage = new StyleBackground(tex); }
        btn.Add(glyph);
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        // Only Escape is consumed, and only while the window is open; every other key passes
        // through untouched.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
