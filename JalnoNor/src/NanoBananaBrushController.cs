/*
 * Turns one click in the 3D view into a photographed square, a round trip to an image service, and
 * a projected paint patch, and draws the cursor square that previews each step. Update gates the
 * click; TakeShotRoutine renders the square and stores it in shot. SendCurrentShot hands the
 * capture to client and handles the answer in a callback, and PaintCurrentResult restores the
 * saved view and projects the result. The busy, shot and retaking fields are shared state: the
 * session window's buttons and the cursor overlay read them each frame, and the overlay redraws
 * the marker from them. PaintInputBlocker is kept in step through SyncBlocker whenever any of its
 * three inputs change.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The NanoBanana brush tool: a square brush follows the cursor in the 3D
/// view, one click photographs the square, the image service answers, and
/// the result is projected back onto the photographed patch as one undo step.
///
/// Hover is decided against the UI panel's live picking. While the tool is
/// armed or working, PaintInputBlocker keeps the ordinary brushes from
/// painting on the same click.
///
/// The cursor preview calls TryCaptureSquare too, so what you see is what
/// gets photographed.
/// </summary>
public class NanoBananaBrushController : MonoBehaviour
{
	/// <summary>
	/// When true the capture renders albedo and may swap it for clay; when false it uses
	/// RenderRegion and never runs the flatness check.
	/// </summary>
	public bool captureAlbedo = true;

    /// <summary>
    /// Only matters while captureAlbedo is true; it asks for the clay comparison render on every
    /// capture.
    /// </summary>
    public bool clayWhenFlat = true;

    /// <summary>
    /// Compared with lastAlbedoSpread: a spread of 0.02 is below 0.03, so that shot is sent as
    /// clay.
    /// </summary>
    public float flatAlbedoThreshold = 0.03f;

	public AppManager appManager;

	public Camera viewCamera;

	public OrbitCamera orbitCamera;

	public UIDocument uiDocument;

	public PaintEngine paintEngine;

	public PaintInputBlocker paintInputBlocker;

	public ScreenshotCapture screenshotCapture;

	public NanoBananaClient client;

	public NanoBananaProjector projector;

	public NanoBananaSessionWindow sessionWindow;

	public AiIterationArchive archive;

	public DecalSettings brushSettings;

	public StatusBarController statusBar;

    /// <summary>
    /// Forces the clay swap whatever the spread, but only while captureAlbedo is true, since the
    /// clay branch sits inside that check.
    /// </summary>
    public bool alwaysClay = false;
    /// <summary>
    /// Written on every albedo capture; lastShotUsedClay is copied into the shot and changes the
    /// composed prompt and the status message.
    /// </summary>
    public float lastAlbedoSpread = 0f;
    public bool lastShotUsedClay = false;

    public ClayPreviewController clayPreview;

	/// Projection opacity, 0..1.
	public float opacity = 1f;

	/// Passed to the projector so a patch whose colours differ from its
	/// surroundings does not leave a seam.
	public bool seamFix = true;

	/// <summary>
	/// Upper clamp for the pixel side of the render; the lower clamp is 16.
	/// </summary>
	public int maxSendSide = 1024;

	/// <summary>
	/// Armed flag; while false, Update only finishes release tracking and the overlay hides.
	/// </summary>
	public bool nanoBrushActive;

	/// <summary>
	/// True from Send until its callback, and for the whole PaintRoutine; it blocks clicks, Send,
	/// Paint and Retake.
	/// </summary>
	public bool busy;
	/// <summary>
	/// The one open photograph; a click while it is open is refused unless retaking is set.
	/// </summary>
	public NanoBananaShot shot;
	public string lastRefusal = "";
	public string lastResult = "";
	public string phase = "";
	public int patchesPainted;

    /// <summary>
    /// Reset on every Send and read in the callback, so a cancel from an earlier run never affects
    /// a later one.
    /// </summary>
    public bool cancelRequested;

    /// <summary>
    /// Set by BeginRetake and cleared when a new shot is stored or the shot is discarded.
    /// </summary>
    public bool retaking;
    /// <summary>
    /// Keeps the blocker on after an accepted click until the button comes up, so the same press
    /// never paints with the ordinary brushes.
    /// </summary>
    bool suppressPaintUntilRelease;
    float runStartTime;

    /// <summary>
    /// cameraLockPrev holds orbitCamera.blockInput from before the lock, so unlocking puts back
    /// whatever was there.
    /// </summary>
    bool cameraLocked;
    bool cameraLockPrev;

    /// <summary>
    /// An orbit of null keeps the current orbitCamera; the camera falls back to the orbit's Camera,
    /// then Camera.main.
    /// </summary>
    public void Initialize(UIDocument doc, OrbitCamera orbit)
    {
        uiDocument = doc;
        if (orbit != null) orbitCamera = orbit;
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
    }

    /// Elapsed seconds of the run in flight, 0 when idle. The session window
    /// counts this up while it waits.
    public float ElapsedSeconds()
    {
        // Real time ignores Time.timeScale, so the counter keeps running when the game is paused.
        return busy ? Time.realtimeSinceStartup - runStartTime : 0f;
    }

    /// <summary>
    /// Disarming clears lastRefusal so an old refusal is not shown the next time the tool is armed.
    /// </summary>
    public void SetActive(bool value)
    {
        if (nanoBrushActive == value) return;
        nanoBrushActive = value;
        if (!value) lastRefusal = "";
        SyncBlocker();
    }

    /// <summary>
    /// The blocker stays on if any of the three is true, for example after disarming while a Send
    /// is still in flight.
    /// </summary>
    void SyncBlocker()
    {
        if (paintInputBlocker == null) return;
        paintInputBlocker.nanoBrushActive =
            nanoBrushActive || busy || suppressPaintUntilRelease;
    }

    /// The square region under the cursor as it would be captured right now,
    /// or why not. Hover and capture share this one call.
    public bool TryCaptureSquare(Vector2 screenPos, out Rect region, out string refusal)
    {
        // Discards the world size and centre; the preview only needs the screen rectangle.
        float _wsz; Vector3 _cen;
        return TryCaptureSquare(screenPos, out region, out refusal, out _wsz, out _cen);
    }

    /// <summary>
    /// Re-resolves the camera on every call because it may still be unset; without brushSettings
    /// the radius falls back to 0.25.
    /// </summary>
    public bool TryCaptureSquare(Vector2 screenPos, out Rect region, out string refusal,
        out float worldSize, out Vector3 centerWorld)
    {
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        bool _wasPreview;
        return CaptureSquareMath.TrySquare(viewCamera, orbitCamera, paintEngine, screenshotCapture,
            radius, screenPos, preferOriginalSize: true, out region, out refusal, out worldSize, out centerWorld, out _wasPreview);
    }

    void Update()
    {
        // After a click, hold off new clicks until the button comes up.
        if (suppressPaintUntilRelease)
        {
            // Runs before the armed check, so suppression still clears after the tool is disarmed;
            // SyncBlocker runs every frame while suppressed so the blocker drops on the release
            // frame.
            if (!PointerInput.HasDevice() || !PointerInput.IsPressed())
                suppressPaintUntilRelease = false;
            SyncBlocker();
        }

        if (!nanoBrushActive) return;

        if (busy) return;
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (orbitCamera == null) return;

        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        if (!PointerInput.HasDevice()) return;
        // Only the press frame counts; holding or dragging never triggers a second capture.
        if (!PointerInput.WasPressedThisFrame()) return;

        Vector2 screenPos = PointerInput.Position();
        // Clicks that belong to orbiting, recentring or the camera's magic area are left to
        // navigation.
        if (orbitCamera.isRotating || orbitCamera.isRecentering ||
            orbitCamera.paintSuppressedByNav || orbitCamera.IsInMagicArea(screenPos))
            return;

        if (IsPointerOverUI(screenPos))
            return;

        if (SurfacePointerTool.AltHeld()) return;

        // Only one photograph may be open; BeginRetake sets retaking to let the next click replace
        // it.
        if (shot != null && !retaking)
        {
            lastRefusal =
                "There is already a photograph open. Paint it or close it first.";
            Report(lastRefusal);
            return;
        }

        if (!AiBrushBackend.IsReady())
        {
            lastRefusal = AiBrushBackend.NotReadyReason();
            Report(lastRefusal);
            return;
        }

        Rect region;
        string refusal;
        // The refusal is stored but not reported, because the cursor overlay already shows the
        // refuse colour from this same call.
        if (!TryCaptureSquare(screenPos, out region, out refusal))
        {
            lastRefusal = refusal;
            return;
        }

        lastRefusal = "";
        lastResult = "";
        // Set before the coroutine starts so the blocker holds from this very frame.
        suppressPaintUntilRelease = true;
        SyncBlocker();
        StartCoroutine(TakeShotRoutine(region));
    }

    IEnumerator TakeShotRoutine(Rect region)
    {
        // Clean capture: hide the overlays for exactly this one render.
        if (screenshotCapture != null) screenshotCapture.SetOverlaysHidden(true);

        // One frame for the cameras to draw the paint in, then past the end
        // of it so the target copy sees the finished frame.
        yield return null;
        yield return new WaitForEndOfFrame();

        Texture2D photo = null;
        try
        {
            // The shorter side of the region, rounded and clamped: a 300 x 280 region gives 280,
            // 2000 x 2000 gives 1024, 10 x 10 gives 16.
            int side = Mathf.Clamp(Mathf.RoundToInt(Mathf.Min(region.width, region.height)),
                16, maxSendSide);
            if (screenshotCapture != null)
            {
                photo = captureAlbedo ? screenshotCapture.RenderRegionAlbedo(region, side) : screenshotCapture.RenderRegion(region, side);
                lastShotUsedClay = false;
                if (captureAlbedo && (clayWhenFlat || alwaysClay) && photo != null)
                {
                    // Render the same square in clay and measure how much the
                    // albedo's luminance spreads; a flat albedo is sent as clay.
                    Texture2D clay = screenshotCapture.RenderRegionClay(region, side);
                    // Measures the spread between the albedo and clay renders before either may be
                    // dropped.
                    lastAlbedoSpread = CaptureFlatness.LuminanceSpread(photo, clay);
                    if (alwaysClay || lastAlbedoSpread < flatAlbedoThreshold)
                    {
                        // If the comparison render returned null, a second attempt goes through
                        // RenderClayRegion, which switches the clay preview on.
                        if (clay == null) clay = RenderClayRegion(region, side);
                        if (clay != null)
                        {
                            // Ownership moves to photo; clay is nulled so the cleanup below does
                            // not destroy the texture now being sent.
                            UnityEngine.Object.Destroy(photo);
                            photo = clay;
                            clay = null;
                            lastShotUsedClay = true;
                        }
                    }
                    // Frees the clay render whenever it was not kept, including when the albedo
                    // was not flat.
                    if (clay != null) UnityEngine.Object.Destroy(clay);
                }
            }
        }
        finally
        {
            // In finally so the overlays come back even if a render throws.
            if (screenshotCapture != null) screenshotCapture.SetOverlaysHidden(false);
        }

        if (photo == null)
        {
            lastRefusal = "The capture did not render - there is nothing to send.";
            Report(lastRefusal);
            yield break;
        }

        // Only reached with an open shot during a retake; the old shot's resources are disposed
        // before it is replaced.
        if (shot != null) shot.Dispose();
        retaking = false;
        shot = new NanoBananaShot();
        shot.capture = photo;
        shot.usedClay = lastShotUsedClay;
        shot.region = region;
        // Saves the camera pose so PaintRoutine can put the view back exactly where the square was
        // photographed.
        shot.CaptureViewState(orbitCamera, viewCamera);

        if (sessionWindow != null)
        {
            sessionWindow.SyncPrompt();
            sessionWindow.ShowShot();
        }

        Report(lastShotUsedClay
            ? "Photographed in clay (the paint was flat). Edit the prompt, then press Send."
            : "Photographed. Edit the prompt if you want to, then press Send.");
    }

    /// <summary>
    /// Without clayPreview it falls back to a plain render. If clay is already active it renders as
    /// is; otherwise it forces clay on and restores the mode, the suspendedByPbr flag and the
    /// evaluation in finally.
    /// </summary>
    Texture2D RenderClayRegion(Rect region, int side)
    {
        if (screenshotCapture == null) return null;
        if (clayPreview == null) return screenshotCapture.RenderRegion(region, side);
        ClayPreviewController.Mode modeBefore = clayPreview.mode;
        bool suspendedByPbrBefore = clayPreview.suspendedByPbr;
        bool wasActive = clayPreview.active;
        Texture2D clay = null;
        try
        {
            // Switch clay on for this single render.
            if (!wasActive) clayPreview.SetMode(ClayPreviewController.Mode.ForcedOn);
            clay = screenshotCapture.RenderRegion(region, side);
        }
        finally
        {
            if (!wasActive)
            {
                clayPreview.SetMode(modeBefore);
                // Written back as captured before the switch, then Evaluate recomputes the preview
                // from the restored values.
                clayPreview.suspendedByPbr = suspendedByPbrBefore;
                clayPreview.Evaluate();
            }
        }
        return clay;
    }

    /// Send the currently open photograph. The session window's Send button
    /// calls this.
    public void SendCurrentShot()
    {
        if (busy) return;
        if (shot == null || shot.capture == null)
        {
            lastRefusal = "There is no photograph to send.";
            return;
        }
        if (client == null)
        {
            lastRefusal = "The NanoBanana brush is not wired up in this session.";
            return;
        }
        lastRefusal = "";
        lastResult = "";
        cancelRequested = false;
        // busy, the start time and the blocker are set before the call, so the overlay pulses and
        // ElapsedSeconds counts from this frame.
        busy = true;
        runStartTime = Time.realtimeSinceStartup;
        phase = "Waiting for the image service";
        SyncBlocker();

        // The prompt is read from the store on each Send, so edits made in the session window
        // apply to the next try.
        string userPrompt = NanoBananaKeyStore.LoadPrompt();
        string prompt = NanoBananaPrompt.Compose(userPrompt, shot.usedClay);
        // Counted up front and taken back on failure or cancel, so attempts counts only answered
        // tries.
        shot.attempts++;

        // Loaded per Send, so a pin or clear takes effect on the next request.
        Texture2D style = NanoBananaStyleRef.Load();

        client.Send(shot.capture, style, prompt, (result, error) =>
        {
            // Cleared before any branch so every outcome releases the blocker and the buttons.
            busy = false;
            phase = "";
            SyncBlocker();
            if (result == null)
            {
                // Either flag counts, covering a cancel that reached the client and one only
                // recorded here.
                bool wasCanceled = cancelRequested || (client != null && client.lastRunCanceled);
                shot.attempts--;
                lastRefusal = wasCanceled ? "Canceled. Nothing was painted." :
                              string.IsNullOrEmpty(error) ? "Nothing came back." : error;
                Report(lastRefusal);
                if (sessionWindow != null) sessionWindow.Refresh();
                return;
            }
            // A picture that arrives after cancel is destroyed and never reaches the shot or the
            // archive.
            if (cancelRequested)
            {
                Destroy(result);
                shot.attempts--;
                lastRefusal = "Canceled. The picture arrived but was not kept.";
                Report(lastRefusal);
                if (sessionWindow != null) sessionWindow.Refresh();
                return;
            }

            // Keep the raw return, as it came back, with the prompt that made it.
            if (archive != null)
            {
                // Archived before SetResult, paired with the user's prompt rather than the
                // composed one.
                archive.Archive(shot, result, userPrompt);
            }

            shot.SetResult(result);
            lastResult = "";
            Report("Came back " + result.width + " x " + result.height +
                ". Compare them, then Paint or Try Again.");
            if (sessionWindow != null) sessionWindow.Refresh();
        });

        // Refreshes at once so the window shows the waiting state before any answer comes back.
        if (sessionWindow != null) sessionWindow.Refresh();
    }

    /// Ask the model to stop. An answer that still arrives is thrown away.
    public void RequestCancel()
    {
        if (!busy) return;
        cancelRequested = true;
        phase = "Stopping...";
        if (client != null) client.Cancel();
    }

    /// Project the kept result onto the photographed patch. The session
    /// window's Paint button calls this.
    public void PaintCurrentResult()
    {
        if (busy) return;
        if (shot == null || !shot.HasResult)
        {
            lastRefusal = "There is nothing to paint yet.";
            return;
        }
        StartCoroutine(PaintRoutine());
    }

    /// <summary>
    /// Restoring the saved view first makes the projection line up with the photographed region; if
    /// that fails, nothing is locked or painted.
    /// </summary>
    IEnumerator PaintRoutine()
    {
        busy = true;
        phase = "Painting";
        lastRefusal = "";
        SyncBlocker();
        string restoreError;
        if (!shot.TryRestoreView(orbitCamera, viewCamera, out restoreError))
        {
            busy = false;
            phase = "";
            SyncBlocker();
            lastRefusal = restoreError;
            Report(restoreError);
            if (sessionWindow != null) sessionWindow.Refresh();
            yield break;
        }
        // The camera is locked, then one frame plus end of frame let the restored view render
        // before projecting.
        LockCamera(true);
        yield return null;
        yield return new WaitForEndOfFrame();
        // With no projector the count is 0 and the refusal branch runs.
        int patched = projector != null ? projector.Project(shot.result, shot.region, opacity, seamFix) : 0;
        // The success message reports the result's width and height.
        int sent = shot.result.width;
        int full = shot.result.height;
        // Unlocked before the result is checked, so both outcomes release the camera.
        LockCamera(false);
        busy = false;
        phase = "";
        SyncBlocker();
        if (patched <= 0)
        {
            lastRefusal = "Nothing took the paint - the square may be over empty space, or the parts under it are locked or hidden.";
            Report(lastRefusal);
            if (sessionWindow != null) sessionWindow.Refresh();
            yield break;
        }
        patchesPainted++;
        lastResult = "Painted a " + sent + " x " + full + " patch onto " +
            patched + (patched == 1 ? " part." : " parts.") +
            " Undo takes it back in one step.";
        Report(lastResult);
        // A successful paint closes the shot and the session window; a failed one leaves them open
        // to retry.
        DiscardShot();
    }

    /// Pin the picture as the style reference for the next Send.
    public bool PinResultAsStyle(out string error)
    {
        error = "";
        if (shot == null || !shot.HasResult)
        {
            error = "There is no picture to pin yet.";
            return false;
        }
        if (!NanoBananaStyleRef.Pin(shot.result, out error)) return false;
        Report("Pinned as the style reference. Later patches will be asked to match it.");
        return true;
    }

    public void ClearStyle()
    {
        NanoBananaStyleRef.Clear();
        Report("Style reference cleared.");
    }

    /// Close the current Shot without painting it.
    public void DiscardShot()
    {
        retaking = false;
        if (shot != null)
        {
            shot.Dispose();
            shot = null;
        }
        if (sessionWindow != null && sessionWindow.IsOpen)
            sessionWindow.SetOpen(false);
    }

    /// Let the next click in the view take a new photograph in place of the
    /// current one.
    public void BeginRetake()
    {
        if (busy || shot == null) return;
        retaking = true;
        lastRefusal = "";
        lastResult = "";
        Report("Retake: click in the view to take a new photograph.");
    }

    /// Hold or release the camera so an in-flight Paint survives a stray
    /// drag. On release the original blockInput is restored.
    public void LockCamera(bool on)
    {
        if (orbitCamera == null) return;
        if (on)
        {
            if (cameraLocked) return;
            cameraLockPrev = orbitCamera.blockInput;
            orbitCamera.blockInput = true;
            cameraLocked = true;
        }
        else
        {
            if (!cameraLocked) return;
            orbitCamera.blockInput = cameraLockPrev;
            cameraLocked = false;
        }
    }

    /// <summary>
    /// Clears the camera lock, the shot and busy, then tells the blocker, so no input stays held by
    /// this tool.
    /// </summary>
    void OnDisable()
    {
        LockCamera(false);
        DiscardShot();
        busy = false;
        SyncBlocker();
    }

    /// <summary>
    /// Screen y runs up and panel y runs down, hence the flip; any pickable element under the point
    /// counts as UI.
    /// </summary>
    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        var p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(p) != null;
    }

    /// <summary>
    /// Empty messages and a missing status bar are ignored.
    /// </summary>
    void Report(string message)
    {
        if (statusBar != null && !string.IsNullOrEmpty(message))
            statusBar.SetStatus(message);
    }

    /// <summary>
    /// A one-line summary; last shows the refusal if there is one, otherwise the last result.
    /// </summary>
    public string DebugState()
    {
        return "nanoBrush armed=" + nanoBrushActive +
               " busy=" + busy +
               " shot=" + (shot != null ? "open, attempts=" + shot.attempts +
                   ", result=" + shot.HasResult : "none") +
               " backend=" + AiBrushBackend.Describe() +
               " hasKey=" + NanoBananaKeyStore.HasApiKey() +
               " model=" + NanoBananaKeyStore.LoadModel() +
               " painted=" + patchesPainted +
               " last=" + (lastRefusal.Length > 0 ? lastRefusal : lastResult);
    }
}

/// The pointer marker: the square the next click will photograph, drawn in
/// the refuse colour when it cannot be photographed. Read from the panel each
/// frame.
public class NanoBananaCursorOverlay : MonoBehaviour
{
    public NanoBananaBrushController nanoBrush;
    public Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    UIDocument uiDocument;
    VisualElement root;

    /// <summary>
    /// busyColor draws any open shot's square, not only while busy; it pulses while the model
    /// works.
    /// </summary>
    public Color refuseColor = new Color(1f, 0.72f, 0.2f, 1f);
    public Color busyColor = new Color(0.45f, 0.9f, 0.45f, 1f);

    public float thickness = 1f;
    public float cornerThickness = 2f;
    public float cornerLength = 12f;
    /// <summary>
    /// Clamp range for the marker side in panel units.
    /// </summary>
    public float minSidePanel = 8f;
    public float maxSidePanel = 4000f;
    public bool showReticle = true;

    VisualElement frame;
    VisualElement c0, c1, c2, c3; // horizontal corner bars
    VisualElement c0b, c1b, c2b, c3b; // vertical corner bars
    /// <summary>
    /// Size of the last usable region, reused when a refusal gives no region; starts at 120.
    /// </summary>
    float lastSidePanel = 120f;
    bool built = false;
    /// <summary>
    /// While set, Update hides the marker every frame.
    /// </summary>
    bool captureHidden = false;

    /// <summary>
    /// Reads the saved reticle preference before building.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    /// Hide the whole marker while a capture is being rendered, so the AI
    /// never sees the outline.
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        if (hidden) Hide();
    }

    /// <summary>
    /// The root has zero size, so children are placed around its top-left, which Place moves to the
    /// centre. Ignore picking keeps the marker out of panel.Pick, which otherwise would make the
    /// pointer always count as over UI.
    /// </summary>
    void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        var docRoot = uiDocument.rootVisualElement;

        root = new VisualElement();
        root.name = "nanobanana-cursor";
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        docRoot.Add(root);

        frame = new VisualElement();
        frame.pickingMode = PickingMode.Ignore;
        frame.style.position = Position.Absolute;
        frame.style.borderTopLeftRadius = 0f;
        frame.style.borderTopRightRadius = 0f;
        frame.style.borderBottomLeftRadius = 0f;
        frame.style.borderBottomRightRadius = 0f;
        root.Add(frame);

        c0 = MakeBar(); c0b = MakeBar();
        c1 = MakeBar(); c1b = MakeBar();
        c2 = MakeBar(); c2b = MakeBar();
        c3 = MakeBar(); c3b = MakeBar();

        built = true;
        Hide();
    }

    /// <summary>
    /// Each bar is added to root, so Build must create root first.
    /// </summary>
    VisualElement MakeBar()
    {
        var e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        root.Add(e);
        return e;
    }

    void Update()
    {
        // Build is retried because the document root may not exist yet when Initialize runs.
        if (!built) { Build(); if (!built) return; }
        if (captureHidden) { Hide(); return; }
        if (!showReticle) { Hide(); return; }
        if (nanoBrush == null || !nanoBrush.nanoBrushActive) { Hide(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }

        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        if (theme == null)
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);
        // With an open shot the marker stays on the photographed region, not the cursor.
        if (nanoBrush.shot != null && !nanoBrush.retaking)
        {
            Rect shotRegion = nanoBrush.shot.region;
            if (shotRegion.width < 1f) { Hide(); return; }
            Vector2 lo = ToPanel(new Vector2(shotRegion.xMin, shotRegion.yMin));
            Vector2 hi = ToPanel(new Vector2(shotRegion.xMax, shotRegion.yMax));
            Vector2 centerPanel = (lo + hi) * 0.5f;
            float sidePanel = Mathf.Abs(hi.x - lo.x);
            Color c = busyColor;
            if (nanoBrush.busy)
            {
                // A slow pulse while the model works: the same square, alive.
                c.a = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * Mathf.PI));
            }
            Place(centerPanel, Mathf.Clamp(sidePanel, minSidePanel, maxSidePanel), c);
            return;
        }

        // The normal brushes own the pointer's appearance while they are the
        // active surface tool; the photographed patch keeps its own state.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptNanoBrush)
        {
            Hide();
            return;
        }

        if (!PointerInput.HasDevice()) { Hide(); return; }
        Vector2 screenPos = PointerInput.Position();
        Vector2 cp = ToPanel(screenPos);

        // A press that starts over UI hides the marker until release, even when the drag leaves
        // the panel.
        bool overPanel = panel.Pick(cp) != null;
        bool pressedThis = PointerInput.IsPressed();
        if (PointerInput.WasPressedThisFrame())
            pressStartedOverUI = overPanel;
        if (!pressedThis)
            pressStartedOverUI = false;

        if (pressStartedOverUI) { Hide(); return; }
        // Hover over UI hides the marker; a press started in the view keeps it even over the
        // panel.
        if (!pressedThis && overPanel) { Hide(); return; }

        Rect region;
        string refusal;
        bool ok = nanoBrush.TryCaptureSquare(screenPos, out region, out refusal);

        // No key yet is the settings message's job, not a marker on every
        // patch site: the square is only ever meaningful once it can be sent.
        if (ok && !AiBrushBackend.IsReady()) ok = false;

        float side;
        // The region width is used whether or not the capture was refused, so a refused region
        // that still has a size keeps its size.
        if (region.width > 0.5f)
        {
            Vector2 lo = ToPanel(new Vector2(region.xMin, region.yMin));
            Vector2 hi = ToPanel(new Vector2(region.xMax, region.yMax));
            side = Mathf.Abs(hi.x - lo.x);
            // Only sizes above minSidePanel are remembered, so a tiny square never becomes the
            // fallback.
            if (side > minSidePanel) lastSidePanel = side;
        }
        else
        {
            // Refused: show the last size, in the refuse colour.
            side = lastSidePanel;
        }

        Place(cp, Mathf.Clamp(side, minSidePanel, maxSidePanel), ok ? accent : refuseColor);
    }

    /// <summary>
    /// All children are positioned relative to root, so the frame is offset by half the side to
    /// centre it.
    /// </summary>
    void Place(Vector2 centerPanel, float side, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        float half = side * 0.5f;

        frame.style.left = -half;
        frame.style.top = -half;
        frame.style.width = side;
        frame.style.height = side;
        frame.style.borderTopWidth = thickness;
        frame.style.borderBottomWidth = thickness;
        frame.style.borderLeftWidth = thickness;
        frame.style.borderRightWidth = thickness;
        frame.style.borderTopColor = c;
        frame.style.borderBottomColor = c;
        frame.style.borderLeftColor = c;
        frame.style.borderRightColor = c;

        // The corner length is capped at 35% of the side: a 20 unit side gives 7 instead of 12.
        float cl = Mathf.Min(cornerLength, side * 0.35f);
        float ct = cornerThickness;

        // Every corner is L-shaped: one horizontal leg, one vertical leg,
        // both inside the square.
        PlaceBar(c0, -half, -half, cl, ct, c);
        PlaceBar(c0b, -half, -half, ct, cl, c);
        PlaceBar(c1, half - cl, -half, cl, ct, c);
        PlaceBar(c1b, half - ct, -half, ct, cl, c);
        PlaceBar(c2, -half, half - ct, cl, ct, c);
        PlaceBar(c2b, -half, half - cl, ct, cl, c);
        PlaceBar(c3, half - cl, half - ct, cl, ct, c);
        PlaceBar(c3b, half - ct, half - cl, ct, cl, c);

        root.style.display = DisplayStyle.Flex;
    }

    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
        e.style.backgroundColor = c;
    }

    /// <summary>
    /// The same y flip as IsPointerOverUI, so both agree on which point is picked.
    /// </summary>
    Vector2 ToPanel(Vector2 screen)
    {
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Kept across frames so a drag's start point is remembered until release.
    /// </summary>
    bool pressStartedOverUI = false;
}
