/*
 * Turns raw finger input into camera navigation and into undo and redo taps. Each Update reads the
 * fingers and keeps the live ones sorted by id. It opens a session on the first touch and tracks
 * the farthest any finger has travelled from where it was first seen. While fingers stay down it
 * queues orbit, pan and zoom deltas; when the last finger lifts, EndSession decides whether the
 * session was a tap. ApplyPending feeds the queued deltas a share at a time to the orbit camera,
 * or to the light in lighting mode. A rejected session queues no movement and never counts as a
 * tap.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

// Touch navigation and history gestures:
//   one finger drag         -> tilt / orbit the model (or steer the light in lighting mode)
//   two fingers drag        -> pan the model
//   two fingers spread/pinch-> zoom in / out
//   two-finger TAP          -> undo one step
//   three-finger TAP        -> redo one step
// A session lasts until every finger lifts; a session that began on the UI or while the pencil
// is down is rejected.

public class TouchGestureController : MonoBehaviour
{
    public bool gesturesEnabled = true;

    public OrbitCamera orbitCamera;
    public KeyboardShortcuts shortcuts;
    public UIDocument uiDocument;

    // Decides whether a one-finger drag steers the light instead of the camera.
    public ModeController modeController;
    private LightController cachedLight;

    /// <summary>
    /// Travel is the greatest distance any finger has moved from its first seen position.
    /// Navigation starts once travel reaches moveSlopPixels, and a tap needs travel below
    /// tapSlopPixels.
    /// </summary>
    public float moveSlopPixels = 18f;
    public float tapSlopPixels = 30f;
    public float tapMaxSeconds = 0.35f;
    public float orbitScale = 1f;
    public float panScale = 1f;
    public float pinchScale = 1f;

    // Smoothing: each delta is applied over time instead of at once. 0 applies it instantly.
    public float orbitSmoothing = 0f;
    /// <summary>
    /// Speeds for FollowShare. At 16 and a 1/60 s frame, about 23% of the pending zoom is applied
    /// each frame; at 20 about 28% of the pan.
    /// </summary>
    public float zoomSmoothing = 16f;
    public float panSmoothing = 20f;

    /// <summary>
    /// Fingers beyond this count are dropped by InsertLiveSorted and are not tracked for travel.
    /// </summary>
    const int MaxFingers = 10;

    // State of the current touch session.
    public bool sessionActive = false;
    public bool sessionRejected = false;
    public string rejectReason = "";
    /// <summary>
    /// Holds "None", "Tilt" or "PanPinch"; pan and pinch deltas accumulate only while it already
    /// reads "PanPinch".
    /// </summary>
    public string mode = "None";
    public int liveFingers = 0;
    /// <summary>
    /// The highest finger count seen in the session; it decides whether a tap means undo (2) or
    /// redo (3).
    /// </summary>
    public int sessionMaxFingers = 0;
    public float sessionTravel = 0f;

    public bool performUndoRedo = true;
    public int undoTaps = 0;
    public int redoTaps = 0;

    public int orbitFrames = 0;
    public int panPinchFrames = 0;
    public int staleTouchFrames = 0;

    // Deltas still to be applied by the smoothing.
    public Vector2 pendingOrbit = Vector2.zero;
    public Vector2 pendingPan = Vector2.zero;
    public float pendingZoomLog = 0f;
    private Vector2 pendingZoomCenter = Vector2.zero;

    /// <summary>
    /// Start positions per finger id for the session; a finger that joins later starts from where
    /// it first appeared.
    /// </summary>
    private readonly int[] knownIds = new int[MaxFingers];
    private readonly Vector2[] startPos = new Vector2[MaxFingers];
    private int knownCount = 0;

    private float sessionStartTime = 0f;
    private bool navigated = false;       // any drag threshold passed
    private int lastLiveCount = 0;
    private Vector2 lastSinglePos, lastCentroid;
    private float lastSpread;

    /// <summary>
    /// Scratch buffers that are filled again each frame instead of being allocated.
    /// </summary>
    private readonly int[] rawIds = new int[MaxFingers];
    private readonly Vector2[] rawPos = new Vector2[MaxFingers];
    private readonly TouchPhase[] rawPhase = new TouchPhase[MaxFingers];
    private readonly int[] liveIds = new int[MaxFingers];
    private readonly Vector2[] livePos = new Vector2[MaxFingers];

    public void Update()
    {
        // Turning gestures or touch off ends any session without a tap and drops queued motion.
        if (!gesturesEnabled || !TouchPointer.useTouch)
        {
            if (sessionActive) EndSession(false);
            ClearPending();
            return;
        }

        // Live fingers, ordered by id; lifted or cancelled fingers are left out.
        int n = TouchPointer.ReadDirectFingers(rawIds, rawPos, rawPhase);
        int live = 0;
        for (int i = 0; i < n; i++)
        {
            // Lifted and cancelled fingers are left out, so the frame in which the last finger
            // lifts yields zero live fingers and ends the session.
            if (rawPhase[i] == TouchPhase.Ended || rawPhase[i] == TouchPhase.Canceled) continue;
            InsertLiveSorted(rawIds[i], rawPos[i], ref live);
        }
        liveFingers = live;

        if (!sessionActive)
        {
            // Between sessions, only the draining of earlier deltas continues.
            if (live == 0) { ApplyPending(); return; }
            BeginSession(live);
        }

        // An active pencil rejects the session.
        if (PencilBusy())
        {
            // Pending motion is dropped, and the rejection stays until every finger lifts. A
            // pencil press part-way through a gesture also cancels its tap.
            Reject("pencil down");
            ClearPending();
        }

        if (live > sessionMaxFingers) sessionMaxFingers = live;

        for (int i = 0; i < live; i++)
        {
            int k = KnownIndex(liveIds[i]);
            // A finger seen for the first time is registered at its current position. Once ten ids
            // are known, further ids are not tracked for travel.
            if (k < 0 && knownCount < MaxFingers)
            {
                knownIds[knownCount] = liveIds[i];
                startPos[knownCount] = livePos[i];
                k = knownCount++;
            }
            if (k >= 0)
            {
                float t = Vector2.Distance(livePos[i], startPos[k]);
                if (t > sessionTravel) sessionTravel = t;
            }
        }

        // An active session whose fingers have all lifted is checked for a tap, and the remaining
        // deltas keep draining.
        if (live == 0)
        {
            EndSession(true);
            ApplyPending();
            return;
        }

        // When the finger count changes, movement is skipped for that frame, because the last
        // positions were taken from a different set of fingers. Without this, a second finger
        // landing would read as a jump of the centroid.
        bool partial = live != lastLiveCount;
        // Only the two lowest ids count for centroid and spread; three fingers never navigate
        // anyway.
        Vector2 centroid = live >= 2 ? (livePos[0] + livePos[1]) * 0.5f : livePos[0];
        float spread = live >= 2 ? Vector2.Distance(livePos[0], livePos[1]) : 0f;

        if (!partial && !sessionRejected && orbitCamera != null)
        {
            bool moved = sessionTravel >= moveSlopPixels;
            // Tilt requires that the session never had a second finger, so lifting one of two
            // fingers does not turn into an orbit.
            if (live == 1 && sessionMaxFingers == 1 && moved)
            {
                // The frame that reaches the slop only sets navigated. Movement before and during
                // that frame is never applied, and orbit deltas start from the next frame.
                if (navigated)
                {
                    pendingOrbit += (livePos[0] - lastSinglePos) * orbitScale;
                    orbitFrames++;
                }
                navigated = true;
                mode = "Tilt";
            }
            else if (live == 2 && moved)
            {
                // Two-finger drag pans, and a change in spread zooms, both at once.
                if (navigated && mode == "PanPinch")
                {
                    // Counts frames in which both fingers report exactly their previous values.
                    if (centroid == lastCentroid && spread == lastSpread) staleTouchFrames++;
                    pendingPan += (centroid - lastCentroid) * panScale;
                    // Zoom accumulates as the log of the spread ratio: going from 100 to 200
                    // pixels adds ln 2 ≈ 0.693, which later amounts to a factor of 2. The >1
                    // guards keep a near-zero spread out of the division and the log.
                    if (spread > 1f && lastSpread > 1f)
                        pendingZoomLog += Mathf.Log(spread / lastSpread) * pinchScale;
                    pendingZoomCenter = centroid;
                    panPinchFrames++;
                }
                navigated = true;
                mode = "PanPinch";
            }
        }

        // The last values are updated every frame, even when movement was skipped, so the next
        // frame's deltas are measured from here.
        lastLiveCount = live;
        lastSinglePos = livePos[0];
        lastCentroid = centroid;
        lastSpread = spread;
        ApplyPending();
    }

    private void ApplyPending()
    {
        // Without a camera, queued motion is discarded rather than kept.
        if (orbitCamera == null) { ClearPending(); return; }

        float dt = Time.unscaledDeltaTime;
        if (pendingOrbit != Vector2.zero)
        {
            // Each frame applies the FollowShare fraction of what remains. A remainder under 0.05
            // in length (squared 0.0025) is applied in full, so the queue reaches zero.
            Vector2 apply = pendingOrbit * FollowShare(orbitSmoothing, dt);
            pendingOrbit -= apply;
            if (pendingOrbit.sqrMagnitude < 0.0025f)
            {
                apply += pendingOrbit;
                pendingOrbit = Vector2.zero;
            }
            // In lighting mode the drag steers the light instead of the camera.
            LightController lc = LightTarget();
            // The same orbit delta goes to the light when LightTarget finds one, and to the camera
            // otherwise.
            if (lc != null) lc.TouchDrag(apply);
            else orbitCamera.TouchOrbit(apply);
        }
        if (pendingPan != Vector2.zero)
        {
            Vector2 apply = pendingPan * FollowShare(panSmoothing, dt);
            pendingPan -= apply;
            if (pendingPan.sqrMagnitude < 0.0025f)
            {
                apply += pendingPan;
                pendingPan = Vector2.zero;
            }
            orbitCamera.TouchPan(apply);
        }
        if (pendingZoomLog != 0f)
        {
            // Working in log space lets partial shares multiply: parts whose logs sum to L give a
            // total zoom factor of exp(L).
            float apply = pendingZoomLog * FollowShare(zoomSmoothing, dt);
            pendingZoomLog -= apply;
            if (Mathf.Abs(pendingZoomLog) < 0.0001f) { apply += pendingZoomLog; pendingZoomLog = 0f; }
            // The zoom centre is the centroid from the most recent pan-pinch frame.
            orbitCamera.TouchPinch(Mathf.Exp(apply), pendingZoomCenter);
        }
    }

    // The "which light is alive" decision lives on ModeController (LightingControlsActive).
    private LightController LightTarget()
    {
        // ModeController and the light are looked up once and cached; lighting mode must be active
        // for any light to be returned.
        if (modeController == null) modeController = FindAnyObjectByType<ModeController>();
        if (modeController == null || !modeController.LightingControlsActive) return null;
        if (cachedLight == null) cachedLight = FindAnyObjectByType<LightController>();
        // The comparison goes through UnityEngine.Object, so a destroyed cached light reads as
        // null, and a disabled one is not used either.
        return ((Object)cachedLight != null && cachedLight.isActiveAndEnabled) ? cachedLight : null;
    }

    private static float FollowShare(float speed, float dt)
    {
        // A speed of zero or below applies the whole pending delta at once, which is the orbit
        // default.
        if (speed <= 0f) return 1f;
        return 1f - Mathf.Exp(-speed * dt);
    }

    public void ClearPending()
    {
        pendingOrbit = Vector2.zero;
        pendingPan = Vector2.zero;
        pendingZoomLog = 0f;
    }

    private void BeginSession(int live)
    {
        sessionActive = true;
        sessionRejected = false;
        rejectReason = "";
        sessionMaxFingers = live;
        sessionStartTime = Time.unscaledTime;
        sessionTravel = 0f;
        navigated = false;
        mode = "None";
        knownCount = 0;
        // Seeding this with the starting count keeps the first frame from being treated as a
        // change in finger count.
        lastLiveCount = live;

        for (int i = 0; i < live; i++)
        {
            // Any one starting finger over the UI rejects the whole session, but the session stays
            // open until every finger lifts.
            if (IsOverUI(livePos[i])) { Reject("began on UI"); return; }
        }
    }

    private void EndSession(bool allowTap)
    {
        // A tap needs a session that was not rejected, never navigated, lasted at most
        // tapMaxSeconds and moved less than tapSlopPixels. Two fingers held for 0.2 s that move 10
        // pixels therefore undo one step.
        if (allowTap && !sessionRejected && !navigated
            && Time.unscaledTime - sessionStartTime <= tapMaxSeconds
            && sessionTravel < tapSlopPixels)
        {
            // Taps with one finger or with four or more fingers do nothing.
            if (sessionMaxFingers == 2) { undoTaps++; if (performUndoRedo && shortcuts != null) shortcuts.Undo(); }
            else if (sessionMaxFingers == 3) { redoTaps++; if (performUndoRedo && shortcuts != null) shortcuts.Redo(); }
        }

        sessionActive = false;
        mode = "None";
        lastLiveCount = 0;
    }

    // Ends any live session and drops pending deltas.
    public void CancelSession()
    {
        if (sessionActive) EndSession(false);
        ClearPending();
    }

    private void Reject(string why)
    {
        // Only the first reason of a session is kept.
        if (sessionRejected) return;
        sessionRejected = true;
        rejectReason = why;
    }

    private static bool PencilBusy()
    {
        Pen p = Pen.current;
        // && binds tighter than ||, so a pressed TouchPointer counts as busy even when no pen is
        // present.
        return p != null && (p.press.isPressed || p.press.wasPressedThisFrame)
            || TouchPointer.IsPressed();
    }

    private bool IsOverUI(Vector2 screenPos)
    {
        // Injected touches are never treated as over the UI.
        if (TouchPointer.injectTouches) return false;
        if ((Object)uiDocument == (Object)null) uiDocument = FindAnyObjectByType<UIDocument>();
        if ((Object)uiDocument == (Object)null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // The y value is flipped to count from the top of the screen before it is converted to
        // panel space.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any picked element, not only an interactive one, counts as over the UI.
        return panel.Pick(panelPos) != null;
    }

    private int KnownIndex(int id)
    {
        for (int i = 0; i < knownCount; i++) if (knownIds[i] == id) return i;
        return -1;
    }

    /// <summary>
    /// Insertion sort by id into the live arrays; a finger arriving after ten are stored is
    /// ignored.
    /// </summary>
    private void InsertLiveSorted(int id, Vector2 pos, ref int count)
    {
        if (count >= MaxFingers) return;
        int i = count;
        while (i > 0 && liveIds[i - 1] > id)
        {
            liveIds[i] = liveIds[i - 1];
            livePos[i] = livePos[i - 1];
            i--;
        }
        liveIds[i] = id;
        livePos[i] = pos;
        count++;
    }
}
