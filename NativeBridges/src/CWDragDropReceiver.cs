using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using AOT;

/// <summary>
/// Single-instance component that installs the drop hook and delivers dropped paths on the main
/// thread through FilesDropped.
/// </summary>
public class CWDragDropReceiver : MonoBehaviour
{
    public static CWDragDropReceiver Instance;

    public bool AutoInstall = true;
    /// <summary>
    /// Total retry budget in seconds; it is consumed at run time, so retries stop once it reaches
    /// zero.
    /// </summary>
    public float RetrySeconds = 5.0f;
    public float RetryInterval = 0.25f;

    public CWDragDropBackend Backend = CWDragDropBackend.None;

    // Background behaviour.
    // - KeepRunningInBackground: forces Application.runInBackground = true so Update() keeps
    //   delivering dropped files even while your app is behind another program (e.g. when
    //   dragging files in from another window). Unity otherwise pauses the game when it
    //   loses focus, which stops files from being delivered.
    // - ForegroundFrameRate / BackgroundFrameRate: throttle the frame rate while in the
    //   background so the idle app barely uses any CPU.
    public bool KeepRunningInBackground = true;
    public int ForegroundFrameRate = 60;
    public int BackgroundFrameRate = 10;

    // Monitor-matching. A flat targetFrameRate of 60 caps the game's update/present loop at
    // 60 FPS even when the window is moved onto a 120 Hz / 144 Hz screen.
    // When MatchDisplayRefresh is on, the foreground rate is raised to the display's native
    // refresh, clamped into [ForegroundFrameRate, MaxForegroundFrameRate]:
    //   60 Hz screen  -> 60   (unchanged, no visible difference)
    //   120 Hz screen -> 120
    //   144 Hz screen -> 144
    public bool MatchDisplayRefresh = true;

    // Upper cap on the foreground rate when the display reports a very high refresh rate.
    public int MaxForegroundFrameRate = 240;

    // The rate applied on the current window focus. Exposed for diagnostics and for
    // editor inspection.
    public int AppliedFrameRate;

    bool focusStateKnown = false;
    bool lastFocused = false;

    // Time at which the display refresh rate is checked again while focused.
    float nextRefreshCheck = 0f;
    // Last detected display refresh rate; a changed reading means the window moved to a screen
    // with another refresh rate, which counts as a window change even while focus is unchanged.
    int lastDisplayHz = 0;

    /// <summary>
    /// Filled from the native callback and drained in Update, so every access goes through
    /// pendingLock.
    /// </summary>
    readonly Queue<string[]> pending = new Queue<string[]>();
    readonly object pendingLock = new object();
    readonly List<string[]> drainBuffer = new List<string[]>();

    public Action<string[]> FilesDropped;

    bool installed = false;
    float retryTimer = 0f;

    public void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // Only this component is removed, leaving its GameObject in place.
            Destroy(this);
            return;
        }

        Instance = this;

        // Set before Start calls Install, so the chosen backend is in place when the hook is
        // installed.
        CWDragDropBridge.Backend = Backend;

        // Keep Update() ticking while the window is unfocused; otherwise Unity pauses the
        // game the moment a drag hovers files over another program.
        if (KeepRunningInBackground)
            Application.runInBackground = true;
    }

    /// <summary>
    /// The frame rate to ask for on the window's current focus. In the background it is a
    /// flat low cap. In the foreground it is ForegroundFrameRate, raised to the display
    /// refresh rate (up to MaxForegroundFrameRate) when MatchDisplayRefresh is on.
    /// </summary>
    void ApplyFrameRate(bool focused)
    {
        int foreground = ForegroundFrameRate;

        if (MatchDisplayRefresh)
        {
            int hz = DisplayHz();
            lastDisplayHz = hz;

            // Only raise past the configured foreground rate. A monitor reporting a lower
            // refresh rate than foreground must never throttle the game.
            if (hz > foreground)
                foreground = Mathf.Min(hz, Mathf.Max(ForegroundFrameRate, MaxForegroundFrameRate));
        }

        // The display reading is taken even in the background, so the next poll compares with a
        // fresh value.
        AppliedFrameRate = focused ? foreground : BackgroundFrameRate;
        Application.targetFrameRate = AppliedFrameRate;
    }

    /// <summary>
    /// Current display refresh rate in Hz: Screen.mainWindowDisplayInfo.refreshRate, falling
    /// back to Screen.currentResolution.refreshRateRatio. Both carry rational rates
    /// (e.g. 239.97 Hz), so the first non-NaN, >= 1 Hz reading is rounded; 0 means
    /// "no believable reading", for which ApplyFrameRate keeps the configured foreground rate.
    /// </summary>
    static int DisplayHz()
    {
        // A zero or NaN reading means the rate is unknown, so the next source is tried.
        double hz = Screen.mainWindowDisplayInfo.refreshRate.value;
        if (double.IsNaN(hz) || hz < 1.0)
            hz = Screen.currentResolution.refreshRateRatio.value;
        if (double.IsNaN(hz) || hz < 1.0)
            return 0;

        return (int)Math.Round(hz);
    }

    public void Start()
    {
        // Subscribed in Start so Awake has already set the backend, and removed in OnDestroy to
        // avoid a dangling handler on the static event.
        CWDragDropBridge.OnFilesDropped += HandleNativeDrop;

        if (AutoInstall)
            TryInstallNow();
    }

    public void OnDestroy()
    {
        CWDragDropBridge.OnFilesDropped -= HandleNativeDrop;
        // Uninstall is only called when this instance installed the hook.
        if (installed)
            CWDragDropBridge.Uninstall();

        if (Instance == this) Instance = null;
    }

    public void Update()
    {
        if (KeepRunningInBackground)
        {
            bool focused = Application.isFocused;

            // Also re-apply when the window moves onto a monitor with a different refresh
            // rate (e.g. dragged between a 60 and a 120 Hz screen without losing focus),
            // checked at most once every few seconds.
            bool windowMoved = false;
            if (MatchDisplayRefresh && focused && Time.unscaledTime >= nextRefreshCheck)
            {
                // Dragging the window between monitors does not change focus, so the
                // display refresh rate is polled and compared with the last reading.
                const float MatchCheckInterval = 3f;
                nextRefreshCheck = Time.unscaledTime + MatchCheckInterval;
                int hz = DisplayHz();
                // This also fires when the rate moves between 0 (unknown) and a real reading.
                windowMoved |= (hz != lastDisplayHz);
            }

            // The first frame always applies a rate, because focusStateKnown starts false.
            if (!focusStateKnown || focused != lastFocused || windowMoved)
            {
                focusStateKnown = true;
                lastFocused = focused;

                // Re-evaluated from the live focus state rather than written once on focus
                // loss, so the foreground-rate setting can change at run time and reapply.
                ApplyFrameRate(focused);
            }
        }

        if (!installed && AutoInstall)
        {
            // Unscaled time is used so a time scale of 0 does not stop retries.
            retryTimer += Time.unscaledDeltaTime;
            if (retryTimer >= RetryInterval)
            {
                retryTimer = 0f;
                if (RetrySeconds > 0)
                {
                    // Each attempt takes RetryInterval from the budget; with 5 s and 0.25 s that
                    // gives up to 20 attempts.
                    RetrySeconds -= RetryInterval;
                    TryInstallNow();
                }
            }
        }

        // The queue is copied out under the lock and handlers run outside it, so a slow handler
        // never blocks the native thread.
        drainBuffer.Clear();
        lock (pendingLock)
        {
            if (pending.Count > 0)
            {
                while (pending.Count > 0) drainBuffer.Add(pending.Dequeue());
            }
        }

        if (drainBuffer.Count > 0)
        {
            var cb = FilesDropped;
            if (cb != null)
            {
                for (int i = 0; i < drainBuffer.Count; i++)
                    cb(drainBuffer[i]);
            }
            drainBuffer.Clear();
        }
    }

    public bool TryInstallNow()
    {
        if (CWDragDropBridge.Install() == 1)
        {
            installed = true;
            Debug.Log("[CWDragDropReceiver] Installed native hook. " + CWDragDropBridge.GetVersion());
        }
        return installed;
    }

    /// <summary>
    /// Runs on the callback's thread; it only queues the paths for Update to deliver.
    /// </summary>
    private void HandleNativeDrop(string[] paths)
    {
        if (paths == null || paths.Length == 0) return;

        lock (pendingLock)
        {
            pending.Enqueue(paths);
        }
    }
}
