using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

// Diagnostic for first sessions that end up with "stylus pressure is not being detected".
//
// Created automatically before the first scene loads. During the log window it records
// pen device changes, focus changes and the first pen event. While autoHeal is on it
// re-enables disabled pens once focus has settled, makes a pen current when none is,
// and makes a pen current when it sends state from a non-current device. When the
// window ends it writes a one-line summary of the counters.
public class PenStartupWatchdog : MonoBehaviour
{
    public float logWindowSeconds = 60f;          // keep observing for this long (log calls inside)
    public bool autoHeal = true;
    public float focusSettleSeconds = 0.5f;       // time after gaining focus before disabled pens are re-enabled
    public int penDeviceCount;
    public string currentPenName = "(none)";
    public bool currentPenEnabled;
    public bool appFocused;
    // Lifetime counters (the final summary line reports these).
    public int penEventsSeen;
    public int penEventsFromNonCurrent;
    public int makeCurrentHeals;
    public int reEnableHeals;
    public int focusChanges;
    public float firstPenEventTime = -1f;
    public int firstPenEventFrame = -1;
    public string lastNote = "";
    public bool summaryWritten;
    public float lateCheckSeconds = 0.25f;        // polling interval once the summary is written

    static PenStartupWatchdog instance;
    float nextLateCheck;
    float focusedSince = -1f;
    bool hooked;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void AutoCreate()
    {
        // Guards against a second watchdog if this runs again while one still exists.
        if (instance != null) return;
        var go = new GameObject("PenStartupWatchdog");
        // Survives scene loads so the log window and counters span the whole session.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<PenStartupWatchdog>();
    }

    public void Awake()
    {
        Hook();
        Note("start: runInBackground=" + Application.runInBackground + " focused=" + Application.isFocused
             + " pens=" + CountPens() + " current=" + PenName(Pen.current));
    }

    public void OnDestroy()
    {
        // Clearing hooked before unsubscribing keeps a second OnDestroy from detaching twice.
        if (!hooked) return;
        hooked = false;
        InputSystem.onEvent -= OnInputEvent;
        InputSystem.onDeviceChange -= OnDeviceChange;
    }

    void Hook()
    {
        if (hooked) return;
        hooked = true;
        InputSystem.onEvent += OnInputEvent;
        InputSystem.onDeviceChange += OnDeviceChange;
    }

    public void OnApplicationFocus(bool focused)
    {
        focusChanges++;
        // focusChanges counts every change, but notes are logged only inside the log window.
        if (InWindow()) Note("focus " + (focused ? "GAINED" : "LOST") + " runInBackground="
                             + Application.runInBackground + " penEnabled="
                             + (Pen.current != null && Pen.current.enabled));
    }

    public void Update()
    {
        appFocused = Application.isFocused;
        // Record when focus was last gained, so disabled pens are re-enabled only
        // after focus has settled.
        if (appFocused) { if (focusedSince < 0f) focusedSince = Time.realtimeSinceStartup; }
        else focusedSince = -1f;

        // After the summary is written, poll only every lateCheckSeconds.
        if (summaryWritten)
        {
            // Minimum 0.02s stops a zero or negative lateCheckSeconds from polling every frame.
            if (Time.realtimeSinceStartup < nextLateCheck) return;
            nextLateCheck = Time.realtimeSinceStartup + Mathf.Max(0.02f, lateCheckSeconds);
        }

        Pen current = Pen.current;
        penDeviceCount = CountPens();
        currentPenName = PenName(current);
        currentPenEnabled = current != null && current.enabled;

        if (autoHeal)
            HealDevices();

        // The window is measured from app start, not from this component's creation; the summary
        // is written once.
        if (!summaryWritten && Time.realtimeSinceStartup >= logWindowSeconds)
        {
            summaryWritten = true;
            Debug.Log(Summary());
        }
    }

    public void HealDevices()
    {
        Pen firstPen = null;
        // Re-enabling waits until focus has been held for focusSettleSeconds; losing focus resets
        // focusedSince to -1.
        bool settled = appFocused && focusedSince >= 0f && Time.realtimeSinceStartup - focusedSince >= focusSettleSeconds;
        foreach (InputDevice device in InputSystem.devices)
        {
            Pen pen = device as Pen;
            if (pen == null) continue;
            // With no current pen the first pen in InputSystem.devices order is chosen.
            if (firstPen == null) firstPen = pen;
            if (settled && !pen.enabled)
            {
                InputSystem.EnableDevice(pen);
                reEnableHeals++;
                Note("HEAL re-enabled " + PenName(pen));
            }
        }
        if (Pen.current == null && firstPen != null)
        {
            firstPen.MakeCurrent();
            makeCurrentHeals++;
            Note("HEAL no current pen, made current " + PenName(firstPen));
        }
    }

    void OnInputEvent(InputEventPtr eventPtr, InputDevice device)
    {
        Pen pen = device as Pen;
        if (pen == null) return;
        // Only state-carrying events count; other pen events such as text or config changes are
        // ignored.
        if (!eventPtr.IsA<StateEvent>() && !eventPtr.IsA<DeltaStateEvent>())
            return;

        penEventsSeen++;
        if (firstPenEventFrame < 0)
        {
            firstPenEventFrame = Time.frameCount;
            firstPenEventTime = Time.realtimeSinceStartup;
            Note("first pen event from " + PenName(pen) + " current=" + PenName(Pen.current)
                 + " enabled=" + pen.enabled + " usePen=" + PointerInput.usePen);
        }
        if (!ReferenceEquals(Pen.current, pen))
        {
            penEventsFromNonCurrent++;
            if (autoHeal)
            {
                string previous = PenName(Pen.current);
                pen.MakeCurrent();
                makeCurrentHeals++;
                // Heals continue after 20, but their notes stop so a flapping pen cannot flood the
                // log.
                if (makeCurrentHeals <= 20)
                    Note("HEAL event from non-current " + PenName(pen) + " (current was " + previous + "), made current");
            }
        }
    }

    void OnDeviceChange(InputDevice device, InputDeviceChange change)
    {
        if (!(device is Pen)) return;
        Note("pen device " + change + ": " + PenName((Pen)device) + " enabled=" + device.enabled
             + " pens=" + CountPens() + " current=" + PenName(Pen.current));
    }

    // A numbers-first single line (keep grepping "[PenWatch] SUMMARY").
    public string Summary()
    {
        return "[PenWatch] SUMMARY t=" + Time.realtimeSinceStartup.ToString("F1")
            + " pens=" + CountPens() + " current=" + PenName(Pen.current)
            + " currentEnabled=" + (Pen.current != null && Pen.current.enabled)
            + " usePen=" + PointerInput.usePen + " stylusMode=" + PointerInput.stylusMode
            + " runInBackground=" + Application.runInBackground
            + " focusChanges=" + focusChanges
            + " penEvents=" + penEventsSeen + " fromNonCurrent=" + penEventsFromNonCurrent
            + " firstPenEvent=" + (firstPenEventFrame < 0 ? "none"
                : firstPenEventTime.ToString("F2") + "s/frame " + firstPenEventFrame)
            + " healMakeCurrent=" + makeCurrentHeals
            + " healReEnable=" + reEnableHeals;
    }

    bool InWindow() { return Time.realtimeSinceStartup < logWindowSeconds; }
    void Note(string msg)
    {
        lastNote = msg;
        Debug.Log("[PenWatch] t=" + Time.realtimeSinceStartup.ToString("F2") + " f=" + Time.frameCount + " " + msg);
    }

    static int CountPens()
    {
        int count = 0;
        foreach (InputDevice device in InputSystem.devices)
            if (device is Pen) count++;
        return count;
    }

    static string PenName(Pen pen)
    {
        if (pen == null) return "(none)";
        return pen.displayName + "#" + pen.deviceId;
    }
}
