using UnityEngine;

/// <summary>
/// Reports per-frame stalls while a watch window is open.
///
/// It measures real wall-clock advance between successive Update() calls using
/// Time.realtimeSinceStartupAsDouble and logs every frame whose gap exceeds a
/// configurable threshold, alongside Time.deltaTime for comparison. It does not
/// depend on the Unity Profiler being attached.
///
/// Usage
/// -----
/// Add this component to a GameObject in the scene. Call
/// <c>FrameStallLogger.Instance.BeginWatch()</c> to start and
/// <c>FrameStallLogger.Instance.StopWatch()</c> to end the window; it also stops on its
/// own once the load profiler reports it is no longer active, or after
/// <see cref="maxFramesToWatch"/> frames.
/// </summary>
public class FrameStallLogger : MonoBehaviour
{
    /// <summary>Singleton accessor, set by the first instance to wake.</summary>
    public static FrameStallLogger Instance;

    /// <summary>Threshold (in milliseconds) above which a frame is logged as a stall.</summary>
    public float slowFrameThresholdMs = 40.0f;
    /// <summary>Hard upper bound on watched frames per sweep.</summary>
    public int maxFramesToWatch = 4000;

    /// <summary>True between BeginWatch and StopWatch.</summary>
    public bool watching = false;
    /// <summary>Number of frames measured since the current BeginWatch.</summary>
    public int framesWatched = 0;
    /// <summary>Number of frames counted above slowFrameThresholdMs.</summary>
    public int slowFrames = 0;
    /// <summary>Cumulative wall-clock time of the watched window, in milliseconds.</summary>
    public double totalWatchedMs = 0.0;
    /// <summary>Worst single frame in the watched window, in milliseconds.</summary>
    public double maxFrameMs = 0.0;

    private double lastRealtime = 0.0;

    void Awake()
    {
        // The first instance to wake becomes Instance; later ones never replace it.
        if (Instance == null) Instance = this;
    }

    /// <summary>Starts a watch window. Subsequent Update() calls accumulate logs.</summary>
    public void BeginWatch()
    {
        watching = true;
        framesWatched = 0;
        slowFrames = 0;
        totalWatchedMs = 0.0;
        maxFrameMs = 0.0;
        // Seeds the clock at the start, so the first frame measured is the gap from BeginWatch,
        // not from startup.
        lastRealtime = Time.realtimeSinceStartupAsDouble;
        Debug.Log("[FrameStall] Watching post-setup frames (threshold "
            + slowFrameThresholdMs + " ms)...");
    }

    /// <summary>
    /// Closes the watch window and logs a one-line summary.
    /// </summary>
    public void StopWatch()
    {
        if (!watching) return;
        watching = false;
        Debug.Log("[FrameStall] DONE. " + framesWatched + " frames over " + totalWatchedMs.ToString("F0")
            + " ms; " + slowFrames + " slow; biggest single frame " + maxFrameMs.ToString("F0")
            + " ms. (One huge frame = main-thread block the Profiler should catch; many slow "
            + "frames = per-frame work; big real delta with normal Time.deltaTime = GPU/native "
            + "time outside the frame.)");
    }

    void Update()
    {
        if (!watching) return;

        double now = Time.realtimeSinceStartupAsDouble;
        // Wall-clock gap in ms; for example 0.050 s between calls gives 50 ms, counted slow at the
        // default 40 ms threshold.
        double dt = (now - lastRealtime) * 1000.0;
        lastRealtime = now;
        framesWatched++;
        totalWatchedMs += dt;
        if (dt > maxFrameMs) maxFrameMs = dt;

        if (dt > slowFrameThresholdMs)
        {
            slowFrames++;
            Debug.Log("[FrameStall] frame " + Time.frameCount
                + ": REAL " + dt.ToString("F0") + " ms  vs  Time.deltaTime "
                + (Time.deltaTime * 1000f).ToString("F0") + " ms");
        }

        // Stop once the load profiler reports it is no longer active, or after the frame cap.
        bool profilerStopped = LoadProfiler.Instance != null && !LoadProfiler.Instance.IsActive;
        if (profilerStopped || framesWatched >= maxFramesToWatch)
        {
            StopWatch();
        }
    }
}
