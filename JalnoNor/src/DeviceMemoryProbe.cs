using System;
using UnityEngine;
using UnityEngine.Profiling;

/// <summary>
/// Samples the app's memory footprint at a fixed interval and tracks its peak and the number of
/// memory warnings. On iOS the footprint and the remaining headroom come from CWMemoryNativeIOS,
/// and the gauge's limit is footprint + available. Elsewhere the footprint falls back to
/// Profiler.GetTotalAllocatedMemoryLong() and no limit is known.
/// </summary>
public class DeviceMemoryProbe : MonoBehaviour
{
    /// <summary>
    /// Physical footprint in bytes, as reported by CWMemoryNativeIOS.PhysFootprint when available.
    /// </summary>
    public long footprintBytes;

    /// <summary>
    /// Bytes iOS reports the app may still grow before it is terminated; 0 where the
    /// value is unobtainable.
    /// </summary>
    public long availableBytes;

    public long peakFootprintBytes;
    public int memoryWarningCount;
    public float sampleIntervalSeconds = 0.5f;

    float nextSampleTime;
    int reportedWarningCount;

    public event Action<int> OnMemoryWarning;
    public event Action OnSampled;

    public bool HasFootprint => footprintBytes > 0;
    /// <summary>
    /// Both values must be positive; off iOS availableBytes is always 0, so no limit is reported.
    /// </summary>
    public bool HasLimit => footprintBytes > 0 && availableBytes > 0;

    public bool IsFootprintExact => CWMemoryNativeIOS.Available;

    /// <summary>
    /// Denominator of the gauge: footprint plus available bytes. 0 when the available bytes could
    /// not be read, so the caller can show that no limit is known.
    /// </summary>
    public long LimitBytes => HasLimit ? footprintBytes + availableBytes : 0;

    public float UsedFraction
    {
        get
        {
            long limit = LimitBytes;
            if (limit <= 0) return 0f;
            // Divided in double to keep precision on large byte counts before narrowing. 3 GB used
            // of a 4 GB limit gives 0.75.
            return Mathf.Clamp01((float)((double)footprintBytes / limit));
        }
    }

    void Awake()
    {
        // Sampled once at Awake so the values are filled before the first Update.
        Sample();
    }

    void Update()
    {
        // Unscaled time keeps sampling going while the game is paused or time-scaled.
        if (Time.unscaledTime < nextSampleTime) return;
        // The interval never drops below 0.05 s, so a zero setting does not sample every frame.
        nextSampleTime = Time.unscaledTime + Mathf.Max(0.05f, sampleIntervalSeconds);
        Sample();
    }

    public void Sample()
    {
        if (CWMemoryNativeIOS.Available)
        {
            footprintBytes = CWMemoryNativeIOS.PhysFootprint();
            availableBytes = CWMemoryNativeIOS.AvailableBytes();
            // The warning count is read only on iOS; elsewhere it keeps whatever value it had.
            memoryWarningCount = CWMemoryNativeIOS.MemoryWarningCount();
        }
        else
        {
            footprintBytes = Profiler.GetTotalAllocatedMemoryLong();
            availableBytes = 0;
        }

        if (footprintBytes > peakFootprintBytes) peakFootprintBytes = footprintBytes;

        // The event fires only when the count rises, once per sample, carrying the new total;
        // several warnings between samples arrive as one event.
        if (memoryWarningCount > reportedWarningCount)
        {
            reportedWarningCount = memoryWarningCount;
            if (OnMemoryWarning != null) OnMemoryWarning(memoryWarningCount);
        }

        if (OnSampled != null) OnSampled();
    }

    public void ResetWarnings()
    {
        // The peak restarts from the current footprint rather than zero.
        peakFootprintBytes = footprintBytes;
        CWMemoryNativeIOS.ResetMemoryWarningCount();
        memoryWarningCount = 0;
        // Both counts are zeroed together so the next warning is seen as new.
        reportedWarningCount = 0;
    }

    /// <summary>megabytes below 1024, gigabytes at and past it</summary>
    public static string FormatBytes(long bytes)
    {
        // Zero or negative shows "--", meaning no value was read.
        if (bytes <= 0) return "--";
        double mb = bytes / (1024.0 * 1024.0);
        // Below 1024 MB the value is rounded to whole megabytes; 1536 MB shows as "1.5 GB".
        if (mb < 1024.0) return Mathf.RoundToInt((float)mb) + " MB";
        return (mb / 1024.0).ToString("0.0") + " GB";
    }
}
