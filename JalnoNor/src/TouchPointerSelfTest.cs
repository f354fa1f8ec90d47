/*
 * Runs a touch-input self-test as a coroutine: each step writes a synthetic frame into
 * TouchPointer's static injection slots, yields one frame so the input code picks it up, then
 * reads PointerInput, TouchPointer, TouchGestureController and OrbitCamera to compare against
 * expected values. Expect and Check share one StringBuilder and one pass flag for the whole run,
 * and the final report goes to the log and to lastReport. The run saves the touch mode, the
 * camera's input block and the gesture controller's undo/redo setting, then puts them back when it
 * ends.
 */
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

// Checks that fingers navigate and only a stylus paints. The paint contacts come through
// TouchPointer's own model (TouchPointer.PrimaryPosition while one finger is down), so this
// test injects one-, two- and three-finger frames and holds every single-finger property:
//   A. a direct finger navigates but does not paint:
//        IsPressed = WasPressedThisFrame = WasReleasedThisFrame = false,
//        PrimaryPosition is the finger itself.
//   B. two direct fingers pan and pinch but do not paint
//        (ContactCount 2, CenterDelta and PinchDelta follow the two fingers),
//   C. an indirect one-finger touch is a stylus: IsPressed/WasPressedThisFrame/
//      WasReleasedThisFrame and Position, Delta all follow it.
//   D. the gesture controller tells tilt from undo: one finger moving more than the
//      slop swings the view (orbitFrames) and registers nothing, while a two-finger
//      tap or a three-finger tap fires exactly one undo or one redo.
public class TouchPointerSelfTest : MonoBehaviour
{
    /// <summary>
    /// Start launches the run only when this and DebugHooks.enabled are both true; the context-menu
    /// Run needs neither.
    /// </summary>
    public bool runOnceAtLaunch = true;
    public float launchDelaySeconds = 1.0f;
    public TouchGestureController gestures;        // found at runtime if null
    /// <summary>
    /// Holds the full text of the last finished run; it stays empty until the first run completes.
    /// </summary>
    public string lastReport = "";
    /// <summary>
    /// Set for the whole of RunTest, so a second Run call during a run does nothing.
    /// </summary>
    public bool running;

    private StringBuilder sb;
    /// <summary>
    /// Reset to true at the start of each run; Expect and Check can only clear it.
    /// </summary>
    private bool pass;

    public void Start()
    {
        if (DebugHooks.enabled && runOnceAtLaunch) StartCoroutine(RunAfterDelay());
    }

    private IEnumerator RunAfterDelay()
    {
        // WaitForSeconds counts scaled time, so the delay follows Time.timeScale.
        yield return new WaitForSeconds(launchDelaySeconds);
        Run();
    }

    [ContextMenu("Run")]
    public void Run()
    {
        if (running) return;
        StartCoroutine(RunTest());
    }

    // injected frame helpers
    private void SetTouches(int count,
        int id0, Vector2 p0, TouchPhase ph0,
        int id1, Vector2 p1, TouchPhase ph1)
    {
        // Both slots are written even for a one-finger frame: slot 1 gets id 0, a zero position
        // and TouchPhase.None. Both indirect flags are cleared, so an earlier stylus frame never
        // carries over.
        TouchPointer.injectedCount = count;
        TouchPointer.injectedIds[0] = id0;
        TouchPointer.injectedPositions[0] = p0;
        TouchPointer.injectedPhases[0] = ph0;
        TouchPointer.injectedIds[1] = id1;
        TouchPointer.injectedPositions[1] = p1;
        TouchPointer.injectedPhases[1] = ph1;
        TouchPointer.injectedIndirect[0] = false;
        TouchPointer.injectedIndirect[1] = false;
    }

    private void One(int id, Vector2 p, TouchPhase ph)
    {
        SetTouches(1, id, p, ph, 0, Vector2.zero, TouchPhase.None);
    }

    private void Two(int idA, Vector2 pA, TouchPhase phA, int idB, Vector2 pB, TouchPhase phB)
    {
        SetTouches(2, idA, pA, phA, idB, pB, phB);
    }

    private void Stylus(int id, Vector2 p, TouchPhase ph)
    {
        SetTouches(1, id, p, ph, 0, Vector2.zero, TouchPhase.None);
        // Set after SetTouches, because SetTouches clears this flag.
        TouchPointer.injectedIndirect[0] = true;
    }

    private void None()
    {
        // Only the count changes; the slot arrays keep stale data, which a count of 0 hides.
        TouchPointer.injectedCount = 0;
    }

    /// <summary>
    /// Position and delta count as matching when their squared distance is at most 0.01, so within
    /// 0.1 pixels. When checkPos or checkDelta is false, only the three press flags matter.
    /// </summary>
    private void Expect(string step, bool down, bool pressEdge, bool releaseEdge,
        bool checkPos, Vector2 pos, bool checkDelta, Vector2 delta)
    {
        bool isP = PointerInput.IsPressed();
        bool press = PointerInput.WasPressedThisFrame();
        bool rel = PointerInput.WasReleasedThisFrame();
        Vector2 p = PointerInput.Position();
        Vector2 d = PointerInput.Delta();
        bool ok = isP == down && press == pressEdge && rel == releaseEdge;
        if (checkPos && (p - pos).sqrMagnitude > 0.01f) ok = false;
        if (checkDelta && (d - delta).sqrMagnitude > 0.01f) ok = false;
        if (!ok) pass = false;
        sb.AppendLine((ok ? "  ok   " : "  FAIL ") + step + " | down " + YN(isP) + " press " + YN(press) +
            " release " + YN(rel) + " pos " + V(p) + " delta " + V(d) +
            (ok ? "" : "   EXPECTED down " + YN(down) + " press " + YN(pressEdge) + " release " + YN(releaseEdge) +
                (checkPos ? " pos " + V(pos) : "") + (checkDelta ? " delta " + V(delta) : "")));
    }

    private IEnumerator RunTest()
    {
        running = true;
        sb = new StringBuilder();
        pass = true;
        sb.AppendLine("[TouchPointerSelfTest] ===== iOS finger nav / stylus paint =====");
        sb.AppendLine("platform touch on: " + YN(TouchPointer.useTouch) +
            "  real touchscreen: " + YN(Touchscreen.current != null) +
            "  isMobilePlatform: " + YN(Application.isMobilePlatform));

        bool savedUseTouch = TouchPointer.useTouch;
        OrbitCamera orbitSnap = FindAnyObjectByType<OrbitCamera>();
        bool savedBlock = orbitSnap != null && orbitSnap.blockInput;
        // The camera's own input is blocked during groups A to C; RunGestureSection unblocks it
        // for group D.
        if (orbitSnap != null) orbitSnap.blockInput = true;          // the gestures still run

        // Touch mode is forced on and state cleared before injection begins. The empty frame and
        // the yield give one frame with no contacts before HasDevice is checked.
        TouchPointer.useTouch = true;
        TouchPointer.ResetState();
        TouchPointer.injectTouches = true;
        None();
        yield return null;

        bool has = PointerInput.HasDevice();
        if (!has) pass = false;
        sb.AppendLine((has ? "  ok   " : "  FAIL ") + "HasDevice with touch on: " + YN(has));
        PointerInput.Delta();                                        // flush the priming read

        // ---------------- group A: one direct finger navigates, never paints ----------------
        Vector2 a0 = new Vector2(200f, 300f);
        // a0 to a1 is a move of (60,30), which A2 expects as the primary delta.
        Vector2 a1 = new Vector2(260f, 330f);
        sb.AppendLine("A direct finger navigates but does not paint");
        One(1, a0, TouchPhase.Began);
        yield return null;
        Expect("A1 finger lands: no paint press", false, false, false, false, Vector2.zero, false, Vector2.zero);
        Check("A1 nav contact", TouchPointer.ContactCount() == 1 &&
            (TouchPointer.PrimaryPosition() - a0).sqrMagnitude < 0.01f);
        One(1, a1, TouchPhase.Moved);
        yield return null;
        Expect("A2 finger drags: still no paint", false, false, false, false, Vector2.zero, false, Vector2.zero);
        Check("A2 nav delta", (TouchPointer.PrimaryDelta() - (a1 - a0)).sqrMagnitude < 0.01f);
        One(1, a1, TouchPhase.Ended);
        yield return null;
        Expect("A3 finger lifts: no paint release", false, false, false, false, Vector2.zero, false, Vector2.zero);
        None();
        yield return null;

        // ---------------- group B: two direct fingers pan and pinch, no paint ----------------
        Vector2 b0 = new Vector2(500f, 300f);
        // The centers move from (560,305) to (580,322.5), a center delta of (20,17.5). The finger
        // gap grows from about 120.42 to about 140.09, a pinch delta of about 19.67.
        Vector2 b1 = new Vector2(620f, 310f);
        Vector2 b0m = new Vector2(510f, 320f);
        Vector2 b1m = new Vector2(650f, 325f);
        sb.AppendLine("B two direct fingers pan/pinch but do not paint");
        Two(3, b0, TouchPhase.Began, 4, b1, TouchPhase.Began);
        yield return null;
        Expect("B1 two fingers down: no paint", false, false, false, false, Vector2.zero, false, Vector2.zero);
        Check("B1 nav contact count", TouchPointer.ContactCount() == 2);
        Two(3, b0m, TouchPhase.Moved, 4, b1m, TouchPhase.Moved);
        yield return null;
        Expect("B2 two fingers move: no paint", false, false, false, false, Vector2.zero, false, Vector2.zero);
        Check("B2 center delta", (TouchPointer.CenterDelta() -
            ((b0m + b1m) * 0.5f - (b0 + b1) * 0.5f)).sqrMagnitude < 0.01f);
        Check("B2 pinch delta", Mathf.Abs(TouchPointer.PinchDelta() -
            (Vector2.Distance(b0m, b1m) - Vector2.Distance(b0, b1))) < 0.01f);
        // No release Expect follows, because two direct fingers never raised a paint press.
        Two(3, b0m, TouchPhase.Ended, 4, b1m, TouchPhase.Ended);
        yield return null;
        None();
        yield return null;

        // ---------------- group C: indirect one-finger touch is the stylus ----------------
        Vector2 c0 = new Vector2(6f, 6f);
        // c0 to c1 is a move of (8,4). The landing frame must report zero delta, and the lift
        // frame must report a release at c1 with delta left unchecked.
        Vector2 c1 = new Vector2(14f, 10f);
        sb.AppendLine("C indirect stylus paints");
        Stylus(8, c0, TouchPhase.Began);
        yield return null;
        Expect("C1 stylus lands", true, true, false, true, c0, true, Vector2.zero);
        Stylus(8, c1, TouchPhase.Moved);
        yield return null;
        Expect("C2 stylus drags", true, false, false, true, c1, true, c1 - c0);
        Stylus(8, c1, TouchPhase.Ended);
        yield return null;
        Expect("C3 stylus lifts", false, false, true, true, c1, false, Vector2.zero);
        None();
        yield return null;

        // Logged for information only; it does not change pass.
        sb.AppendLine("multi-finger cancels counted: " + TouchPointer.multiFingerCancels);

        // ---------------- group D: the gesture controller ----------------
        if (gestures == null) gestures = FindAnyObjectByType<TouchGestureController>();
        // If either object is missing, all of group D collapses to one failed Check.
        if (gestures == null || orbitSnap == null)
        {
            Check("D gesture controller + orbit camera present", false);
        }
        else
        {
            // the model needs to be loaded for the camera to have a target
            float waitStart = Time.realtimeSinceStartup;
            // Polls every frame for up to 10 seconds of real time until the camera reports a view.
            // The values read next are the baseline that every later SetViewState puts back.
            Vector3 viewOffset;
            float viewDistance, viewYaw, viewPitch;
            while (!orbitSnap.GetViewState(out viewOffset, out viewDistance, out viewYaw, out viewPitch) &&
                Time.realtimeSinceStartup - waitStart < 10f)
                yield return null;
            bool haveView = orbitSnap.GetViewState(out viewOffset, out viewDistance, out viewYaw, out viewPitch);
            Check("D camera has a target", haveView);
            if (haveView)
                yield return RunGestureSection(orbitSnap, viewOffset, viewDistance, viewYaw, viewPitch);
        }

        // ---------------- restore ----------------
        TouchPointer.injectTouches = false;
        None();
        TouchPointer.ResetState();
        TouchPointer.useTouch = savedUseTouch;
        if (orbitSnap != null)
        {
            // RunGestureSection left this true, so this restores the value saved before the test.
            orbitSnap.blockInput = savedBlock;
        }

        sb.AppendLine("[TouchPointerSelfTest] " + (pass ? "PASS" : "FAIL"));
        lastReport = sb.ToString();
        Debug.Log(lastReport);
        running = false;
    }

    /// <summary>
    /// Every finger in the frame shares one phase and gets id idBase+i. Slots at or past count are
    /// left as they were.
    /// </summary>
    private void Fingers(int count, int idBase, Vector2[] pts, TouchPhase ph)
    {
        TouchPointer.injectedCount = count;
        for (int i = 0; i < count; i++)
        {
            TouchPointer.injectedIds[i] = idBase + i;
            TouchPointer.injectedPositions[i] = pts[i];
            TouchPointer.injectedPhases[i] = ph;
            TouchPointer.injectedIndirect[i] = false;
        }
    }

    private IEnumerator RunGestureSection(OrbitCamera orbit,
        Vector3 off0, float dist0, float yaw0, float pitch0)
    {
        sb.AppendLine("D finger gestures");
        // This is true here, because RunTest set it; the original value is restored later by
        // RunTest.
        bool savedBlock = orbit.blockInput;
        bool savedPerform = gestures.performUndoRedo;
        orbit.blockInput = false;                    // the gestures are the point
        gestures.performUndoRedo = false;            // count, do not command the engine
        gestures.CancelSession();
        // Zeroed so D3 and D4 can expect exact cumulative counts of 1.
        gestures.undoTaps = 0;
        gestures.redoTaps = 0;
        // D1b accepts either a yaw change or a rotation change larger than 0.5 degrees as a tilt.
        Quaternion rot0 = orbit.transform.rotation;
        None();
        yield return null;
        // orbitFrames is never zeroed, so D1b compares against this baseline.
        int orbitBefore = gestures.orbitFrames;

        // D1: one finger dragging past the slop is the navigate-orbit tilt, not an undo
        One(20, new Vector2(300f, 300f), TouchPhase.Began);
        yield return null;
        One(20, new Vector2(305f, 300f), TouchPhase.Moved);    // inside the slop
        yield return null;
        // A 5-pixel move must leave yaw within 0.001 of the start.
        orbit.GetViewState(out _, out _, out float yawA, out _);
        Check("D1a inside the slop: view not moved", Mathf.Abs(yawA - yaw0) < 0.001f);
        for (int i = 1; i <= 4; i++)
        {
            // The finger moves to x = 335, 365, 395 and 425, a total drag of 125 pixels.
            One(20, new Vector2(305 + 30 * i, 300f), TouchPhase.Moved);
            yield return null;
        }
        // The lift happens at the last moved position, so the end frame adds no movement.
        One(20, new Vector2(425f, 300f), TouchPhase.Ended);
        yield return null;
        None();
        yield return null;
        orbit.GetViewState(out _, out _, out float yawB, out _);
        bool moved = Mathf.Abs(yawB - yaw0) > 0.5f || Quaternion.Angle(rot0, orbit.transform.rotation) > 0.5f;
        Check($"D1b one finger tilts (yaw {yaw0:0.0} -> {yawB:0.0}, orbit frames {gestures.orbitFrames - orbitBefore})",
            moved && gestures.orbitFrames > orbitBefore);
        Check("D1c tilt is not an undo", gestures.undoTaps == 0 && gestures.redoTaps == 0);
        // put the camera back for the next probes (the test drags the live one)
        orbit.SetViewState(off0, dist0, yaw0, pitch0);
        gestures.ClearPending();

        // D2: two fingers moving together pans and spreading apart zooms
        Vector2[] pts = new Vector2[3];
        pts[0] = new Vector2(400f, 300f);
        pts[1] = new Vector2(500f, 300f);
        Fingers(2, 30, pts, TouchPhase.Began);
        yield return null;
        for (int i = 1; i <= 5; i++)
        {
            // At i = 5 the fingers are at (460,330) and (635,330). The centroid moves from
            // (450,300) to (547.5,330), and the gap widens from 100 to 175.
            pts[0] = new Vector2(400 + 12 * i, 300 + 6 * i);                 // centroid slides down-right
            pts[1] = new Vector2(500 + 12 * i + 15 * i, 300 + 6 * i);        // and the fingers spread
            Fingers(2, 30, pts, TouchPhase.Moved);
            yield return null;
        }
        Fingers(2, 30, pts, TouchPhase.Ended);
        yield return null;
        None();
        yield return null;
        orbit.GetViewState(out Vector3 offD, out float distD, out float yawD, out _);
        Check($"D2a two fingers pan (offset moved {(offD - off0).magnitude:0.000})",
            (offD - off0).sqrMagnitude > 1e-8f);
        Check($"D2b spreading zooms in (distance {dist0:0.000} -> {distD:0.000})",
            distD < dist0 - 1e-5f || orbit.orthographic);
        Check("D2c two-finger drag does not tilt", Mathf.Abs(yawD - yaw0) < 0.001f);
        Check("D2d two-finger drag is not an undo", gestures.undoTaps == 0);
        orbit.SetViewState(off0, dist0, yaw0, pitch0);
        gestures.ClearPending();

        // D3: a two-finger tap is an undo, logged
        pts[0] = new Vector2(400f, 300f);
        pts[1] = new Vector2(480f, 300f);
        Fingers(2, 40, pts, TouchPhase.Began);
        yield return null;
        Fingers(2, 40, pts, TouchPhase.Ended);
        yield return null;
        None();
        yield return null;
        // The counts are cumulative since they were zeroed, and D1 and D2 must have added none.
        Check($"D3 two-finger tap = undo (taps {gestures.undoTaps})",
            gestures.undoTaps == 1 && gestures.redoTaps == 0);

        // D4: a three-finger tap is a redo
        pts[2] = new Vector2(560f, 300f);
        Fingers(3, 50, pts, TouchPhase.Began);
        yield return null;
        Fingers(3, 50, pts, TouchPhase.Ended);
        yield return null;
        None();
        yield return null;
        Check($"D4 three-finger tap = redo (taps {gestures.redoTaps})",
            gestures.redoTaps == 1 && gestures.undoTaps == 1);

        // D5: pencil on the screen votes nothing
        Fingers(2, 60, pts, TouchPhase.Began);
        // Fingers set the count to 2, so the count is raised to 3 to add an indirect contact in
        // slot 2.
        TouchPointer.injectedCount = 3;
        TouchPointer.injectedIds[2] = 69;
        TouchPointer.injectedPositions[2] = new Vector2(6f, 6f);
        TouchPointer.injectedPhases[2] = TouchPhase.Began;
        TouchPointer.injectedIndirect[2] = true;
        yield return null;
        Fingers(2, 60, pts, TouchPhase.Ended);
        // Fingers reset the count again. Slot 2 keeps its id, position and indirect flag, and only
        // its phase changes.
        TouchPointer.injectedCount = 3;
        TouchPointer.injectedPhases[2] = TouchPhase.Ended;
        yield return null;
        None();
        yield return null;
        // The undo count still being 1 shows the two-finger tap was not counted; rejectReason is
        // printed for diagnosis.
        Check($"D5 pencil down: two-finger tap ignored ({gestures.rejectReason})", gestures.undoTaps == 1);

        // restore the camera and the controller
        orbit.SetViewState(off0, dist0, yaw0, pitch0);
        gestures.CancelSession();
        gestures.performUndoRedo = savedPerform;
        orbit.blockInput = savedBlock;
    }

    private static string YN(bool b) => b ? "Y" : "N";
    /// <summary>
    /// Rounds to whole pixels, so the log can show equal values where the 0.1-pixel check still
    /// failed.
    /// </summary>
    private static string V(Vector2 v) => "(" + v.x.ToString("0") + "," + v.y.ToString("0") + ")";

    private void Check(string step, bool ok)
    {
        if (!ok) pass = false;
        sb.AppendLine((ok ? "  ok   " : "  FAIL ") + step);
    }
}
