using System;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;

/// <summary>
/// Keeps an eye on the app's memory for crash reports: the process's resident size, the managed
/// heap and the engine's allocations, read every few seconds, with a band saying how close the
/// process is to the machine's memory.
/// </summary>
public class MemoryWatch : MonoBehaviour
{
    public enum Band { Unknown, Normal, High, Critical }

    public float pollIntervalSeconds = 5f;
    /// <summary>Share of system memory at which the band turns High, then Critical.</summary>
    public float highShare = 0.6f;
    public float criticalShare = 0.85f;

    public bool hasReading;
    public Band band = Band.Unknown;
    public long processBytes;
    public long peakProcessBytes;
    public long managedBytes;
    public long engineBytes;
    public long systemBytes;
    public DateTime readAt;

    float nextPoll;

    void Update()
    {
        if (Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + Mathf.Max(0.5f, pollIntervalSeconds);
        Poll();
    }

    /// <summary>Takes a reading now.</summary>
    public void Poll()
    {
        try
        {
            using (Process p = Process.GetCurrentProcess())
            {
                p.Refresh();
                processBytes = p.WorkingSet64;
            }
        }
        catch (Exception)
        {
            processBytes = 0;
        }
        managedBytes = GC.GetTotalMemory(false);
        engineBytes = Profiler.GetTotalAllocatedMemoryLong();
        systemBytes = (long)SystemInfo.systemMemorySize * 1024L * 1024L;
        if (processBytes <= 0) processBytes = managedBytes + engineBytes;
        if (processBytes > peakProcessBytes) peakProcessBytes = processBytes;
        readAt = DateTime.Now;
        hasReading = processBytes > 0;
        if (!hasReading || systemBytes <= 0) band = Band.Unknown;
        else
        {
            double share = (double)processBytes / systemBytes;
            band = share >= criticalShare ? Band.Critical : share >= highShare ? Band.High : Band.Normal;
        }
    }

    /// <summary>One line: "1.2 GB of 16 GB (High)".</summary>
    public string ShortText()
    {
        if (!hasReading) return "no reading";
        return DeviceMemoryProbe.FormatBytes(processBytes)
               + (systemBytes > 0 ? " of " + DeviceMemoryProbe.FormatBytes(systemBytes) : "")
               + " (" + band + ")";
    }

    /// <summary>Every figure of the last reading, one per line.</summary>
    public string DetailText()
    {
        if (!hasReading) return "memory: no reading yet";
        var sb = new StringBuilder();
        sb.AppendLine("read at " + readAt.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("process resident: " + DeviceMemoryProbe.FormatBytes(processBytes) + " (peak " + DeviceMemoryProbe.FormatBytes(peakProcessBytes) + ")");
        sb.AppendLine("managed heap: " + DeviceMemoryProbe.FormatBytes(managedBytes));
        sb.AppendLine("engine allocated: " + DeviceMemoryProbe.FormatBytes(engineBytes));
        sb.Append("system memory: " + DeviceMemoryProbe.FormatBytes(systemBytes) + ", band " + band);
        return sb.ToString();
    }
}
