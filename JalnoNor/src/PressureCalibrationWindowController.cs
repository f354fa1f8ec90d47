using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Window that lets the user calibrate the stylus's maximum pressure from measured data.
/// </summary>
public class PressureCalibrationWindowController : MonoBehaviour
{
    [Tooltip("Set by PenInputSettingsPanel so Apply routes through the same path as the slider.")]
    public PenInputSettingsPanel penInputPanel;

    [Tooltip("Highest raw pressure seen since the window opened (or since the pad was last cleared). Drives the session-max bar and the Apply target.")]
    public float sessionMaxRaw;

    // -------------------------------------------------------------------
    // Runtime state
    // -------------------------------------------------------------------

    private UIDocument uiDocument;
    private VisualElement appRoot;
    private Button openBtn;
    private VisualElement window;
    private VisualElement header;
    private Button closeBtn;
    private VisualElement pad;
    private Label padHint;
    private VisualElement rawFill;
    private Label rawValue;
    private VisualElement effFill;
    private Label effValue;
    private VisualElement maxFill;
    private Label maxValue;
    private Label currentLabel;
    private Button applyBtn;
    private Button resetBtn;

    private bool open;
    private bool dragging;
    private int dragPointerId = -1;
    private bool userMoved;
    private bool wantCenter;

    // Scratch buffer for timestamped pen samples drained from PointerInput while calibrating.
    private readonly List<PointerInput.PenSample> sampleBuffer = new List<PointerInput.PenSample>(256);

    // -------------------------------------------------------------------
    // Lifecycle
    // -------------------------------------------------------------------

    /// <summary>
    /// Looks up the window's UI elements and wires the open/close buttons, drag handling, and the Apply and Reset actions.
    /// </summary>
    /// <param name="doc">The settings UIDocument containing the calibration window.</param>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element carries the "app" class, so the Esc
        // handler still has somewhere to attach.
        appRoot = root.Q(null, "app") ?? root;

        openBtn = root.Q<Button>("pen-calibrate-btn");
        window = root.Q("pressure-calib-window");
        header = root.Q("pressure-calib-header");
        closeBtn = root.Q<Button>("pressure-calib-close-btn");
        pad = root.Q("calib-pad");
        padHint = root.Q<Label>("calib-pad-hint");
        rawFill = root.Q("calib-raw-fill");
        rawValue = root.Q<Label>("calib-raw-value");
        effFill = root.Q("calib-eff-fill");
        effValue = root.Q<Label>("calib-eff-value");
        maxFill = root.Q("calib-max-fill");
        maxValue = root.Q<Label>("calib-max-value");
        currentLabel = root.Q<Label>("calib-current");
        applyBtn = root.Q<Button>("calib-apply-btn");
        resetBtn = root.Q<Button>("calib-reset-btn");

        if (openBtn != null) openBtn.clicked += Toggle;
        if (closeBtn != null) closeBtn.clicked += () => SetOpen(false);
        if (applyBtn != null) applyBtn.clicked += ApplyMaxAsFullPress;
        if (resetBtn != null) resetBtn.clicked += ResetMax;

        // Drag wiring. Pointer capture keeps the drag going even if the cursor
        // briefly leaves a small header strip mid-drag.
        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }

        // Centering needs a laid-out size for the window, which doesn't exist
        // until UI Toolkit has run a layout pass, so it's retried on
        // geometry callbacks until it succeeds.
        if (window != null)
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);

        // Esc closes the window. Capturing phase on the whole app root, so
        // no focused field downstream can swallow the key first.
        if (appRoot != null)
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Starts hidden, so the window only shows after an explicit open, and the first open runs
        // the reset and centering path.
        SetOpen(false);
    }

    // -------------------------------------------------------------------
    // Open / close
    // -------------------------------------------------------------------

    /// <summary>
    /// Toggles the calibration window's visibility.
    /// </summary>
    public void Toggle()
    {
        SetOpen(!open);
    }

    /// <summary>
    /// Shows or hides the calibration window, resetting the max measurement and centering the window when it is opened.
    /// </summary>
    /// <param name="value">True to open the window, false to close it.</param>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;

        if (open)
        {
            // Each open starts a fresh session, so a peak from an earlier session is never applied
            // by mistake. Samples queued while closed are discarded for the same reason.
            PointerInput.ClearPenSamples();
            ResetMax();
            RefreshCurrentLabel();
            ApplyDefaultPosition();
        }
    }

    // -------------------------------------------------------------------
    // Live readings
    // -------------------------------------------------------------------

    // Runs while the window is open, even if the settings sidebar is collapsed, so
    // the user can still test pressure with the pointer outside the panel.
    void Update()
    {
        if (!open) return;

        float raw = 0f;
        Pen pen = Pen.current;
        // Samples are read only when pen input is enabled and the pen is hovering; when not
        // pressed, raw stays 0, so the bars fall back to empty.
        bool inRange = PointerInput.usePen && pen != null && pen.inRange.isPressed;
        bool pressed = inRange && pen.press.isPressed;

        if (pressed)
        {
            // Clamped because the max bar and the Apply target assume a 0..1 pressure.
            raw = Mathf.Clamp01(pen.pressure.ReadValue());
            if (raw > sessionMaxRaw) sessionMaxRaw = raw;

            // Fold every sample that arrived since last frame into the max too, so a quick spike between frames
            // still registers. Only buffer while the tip is over the pad, so strokes elsewhere don't pollute the
            // measurement. Screen-space test against the pad's world bound.
            if (IsPointerInPad(PointerInput.Position()))
            {
                // Cleared first so the scan only sees samples drained this frame.
                sampleBuffer.Clear();
                // Samples are drained only while the pointer is over the pad; those that arrived
                // elsewhere are drained too but not counted, as each is tested at its own position.
                if (PointerInput.DrainPenSamples(sampleBuffer) > 0)
                {
                    for (int i = 0; i < sampleBuffer.Count; i++)
                        if (sampleBuffer[i].pressure > sessionMaxRaw && IsPointerInPad(sampleBuffer[i].position)) sessionMaxRaw = sampleBuffer[i].pressure;
                }
            }
        }

        // Effective pressure after the current pressure curve.
        float eff = PointerInput.ApplyPressureCurve(raw);

        SetBar(rawFill, rawValue, raw, new Color(0.75f, 0.78f, 0.84f, 1f));
        SetBar(effFill, effValue, eff, DecalBridge.PressureDebugColor(eff)); // green -> yellow -> red ramp
        SetBar(maxFill, maxValue, sessionMaxRaw, new Color(0.96f, 0.62f, 0.26f, 1f)); // orange

        if (padHint != null)
            padHint.text = pressed ? "" : (inRange ? "Draw here with the stylus" : "Bring the stylus to the screen");
    }

    /// <summary>
    /// Sets a bar element's width to a 0-1 fraction with the given fill color and writes the value's three-decimal text onto its label.
    /// </summary>
    private void SetBar(VisualElement fill, Label label, float v, Color color)
    {
        // Out-of-range input is clamped before use, so the width never exceeds 100% and the label
        // shows at most 1.000.
        v = Mathf.Clamp01(v);
        if (fill != null)
        {
            fill.style.width = Length.Percent(v * 100f);
            fill.style.backgroundColor = color;
        }
        if (label != null) label.text = v.ToString("0.000");
    }

    /// <summary>
    /// Tests whether a screen position falls within the calibration pad's world bounds, converting from Unity's bottom-left screen origin to UI Toolkit's top-left panel space.
    /// </summary>
    /// <param name="screenPos">The pointer position in screen space.</param>
    /// <returns>True if the position is over the pad; false if the pad, document, or panel is unavailable.</returns>
    private bool IsPointerInPad(Vector2 screenPos)
    {
        if (pad == null || uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // PointerInput reports Y bottom-up; UI Toolkit panel space is top-down. Flip, then convert to panel space.
        Vector2 worldBottomUp = new Vector2(screenPos.x, Screen.height - screenPos.y);
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, worldBottomUp);
        return pad.worldBound.Contains(panelPos);
    }

    // -------------------------------------------------------------------
    // Calculations
    // -------------------------------------------------------------------

    /// <summary>
    /// Applies the highest pressure measured this session as the stylus's full-press value, persists it, and refreshes the readout.
    /// </summary>
    public void ApplyMaxAsFullPress()
    {
        // Nothing was measured this session, so the current full-press value is kept rather than
        // being set to the floor.
        if (sessionMaxRaw <= 0f) return;

        // If the settings panel's slider is wired, drive it through its SetFullAt() so the slider position, tag tint, and saved pref all update from the same call.
        // Otherwise, set PointerInput directly. Either route ends up writing the same state, the panel route just keeps the visible UI in sync.
        float newFull = Mathf.Clamp(sessionMaxRaw, 0.05f, 1f);
        if (penInputPanel != null) penInputPanel.SetFullAt(newFull);
        else
        {
            PointerInput.pressureFullAt = newFull;
            UserPreferences.SavePenFullAt(newFull);
        }

        RefreshCurrentLabel();
    }

    /// <summary>
    /// Clears the recorded session-maximum pressure back to zero so measuring restarts from scratch.
    /// </summary>
    public void ResetMax()
    {
        sessionMaxRaw = 0f;
    }

    /// <summary>
    /// Writes the stylus's current full-press value and pressure curve exponent as the window's "Current" readout line.
    /// </summary>
    private void RefreshCurrentLabel()
    {
        if (currentLabel == null) return;
        currentLabel.text = "Full Press At: " + Mathf.RoundToInt(PointerInput.pressureFullAt * 100f) + "%   Curve: " + PointerInput.pressureGamma.ToString("0.00");
    }

    // -------------------------------------------------------------------
    // Positioning / dragging
    // -------------------------------------------------------------------

    /// <summary>
    /// Requests a centering of the calibration window for the current open session, retried once the window is laid out.
    /// </summary>
    // If the window can't be centered yet, OnWindowGeometryChanged retries once UI Toolkit has filled its layout.width/height.
    // userMoved stops the deferred callback from yanking the window back to center if the user has already dragged it this session.
    private void ApplyDefaultPosition()
    {
        // Once the user has dragged the window, later opens keep their position instead of
        // re-centering.
        if (window == null || userMoved) return;
        wantCenter = true;
        CenterWindow();
    }

    /// <summary>
    /// Centers the calibration window once it has a laid-out size, skipping it when no centering is pending or after the user has dragged the window.
    /// </summary>
    private void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;

        var parent = window.parent;
        if (parent == null) return;

        float width = window.layout.width;
        float height = window.layout.height;
        float maxX = parent.contentRect.width;
        float maxY = parent.contentRect.height;
        // Layout not computed yet, try again on the next geometry change.
        if (float.IsNaN(width) || float.IsNaN(height) || width <= 1f || height <= 1f || maxX <= 1f || maxY <= 1f) return;

        window.style.left = Mathf.Max(0f, (maxX - width) * 0.5f);
        window.style.top = Mathf.Max(0f, (maxY - height) * 0.5f);
        // Cleared only after a successful centering, so later geometry changes (for example
        // resizes) do not re-center the window.
        wantCenter = false;
    }

    /// <summary>
    /// Triggers the centering pass once the calibration window's geometry has been laid out.
    /// </summary>
    private void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterWindow();
    }

    /// <summary>
    /// Begins a title-bar drag of the calibration window, skipping the drag if the pointer is over the close button.
    /// </summary>
    private void OnHeaderDown(PointerDownEvent evt)
    {
        // Don't steal the press from the close button, which sits inside the header.
        if (IsWithin(evt.target as VisualElement, closeBtn)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Captures the pointer so move and up events keep reaching the header even when the
        // pointer leaves it.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    /// <summary>
    /// Moves the calibration window by the pointer's delta while a title-bar drag is in progress for that pointer.
    /// </summary>
    private void OnHeaderMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag can move the window, so a second touch or pen is
        // ignored.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    /// <summary>
    /// Ends the calibration window's title-bar drag and releases the pointer capture.
    /// </summary>
    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    /// <summary>
    /// Repositions the calibration window by a screen delta, clamping it to the parent's content bounds.
    /// </summary>
    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Set before the early-out paths below, so any drag, even a clamped one, stops further
        // automatic centering.
        userMoved = true;
        float x = window.resolvedStyle.left;
        float y = window.resolvedStyle.top;
        // resolvedStyle can be NaN before the first layout; the laid-out position is used instead
        // so the delta has a real base.
        if (float.IsNaN(x)) x = window.layout.x;
        if (float.IsNaN(y)) y = window.layout.y;
        x += dx;
        y += dy;
        var parent = window.parent;
        if (parent != null)
        {
            // The Max keeps the upper bound at least 0 when the window is larger than its parent,
            // so Clamp pins the window to the top-left corner.
            float maxX = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxY = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            x = Mathf.Clamp(x, 0f, maxX);
            y = Mathf.Clamp(y, 0f, maxY);
        }
        window.style.left = x;
        window.style.top = y;
    }

    /// <summary>
    /// Closes the calibration window when the Escape key is pressed while it is open, consuming the event.
    /// </summary>
    private void OnRootKeyDown(KeyDownEvent evt)
    {
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }

    private static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        // Any element counts as within itself; with a null ancestor (no close button), nothing is
        // within it.
        if (ancestor == null) return false;
        while (node != null)
        {
            if (node == ancestor) return true;
            node = node.parent;
        }
        return false;
    }
}
