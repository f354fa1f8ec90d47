using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The machine's commit headroom, for the guards that refuse an allocation that could crash
/// the app. Windows: GlobalMemoryStatusEx (commit is a hard limit there). Linux: /proc/meminfo
/// CommitLimit minus Committed_AS, a hard limit only with strict overcommit (mode 2).
/// Elsewhere supported stays false and the guards let allocations through.
/// </summary>
public static class SystemMemoryInfo
{
    public static bool supported;
    public static bool commitIsHardLimit;
    public static ulong availableCommitBytes;

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>Reads the current figures.</summary>
    public static void Refresh()
    {
        supported = false;
        commitIsHardLimit = false;
        availableCommitBytes = 0;
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var s = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
                if (!GlobalMemoryStatusEx(ref s)) return;
                availableCommitBytes = s.ullAvailPageFile;
                supported = true;
                commitIsHardLimit = true;
            }
            else if (File.Exists("/proc/meminfo"))
            {
                ulong limit = 0, committed = 0;
                foreach (string line in File.ReadAllLines("/proc/meminfo"))
                {
                    if (line.StartsWith("CommitLimit:")) limit = Kb(line);
                    else if (line.StartsWith("Committed_AS:")) committed = Kb(line);
                }
                if (limit == 0) return;
                availableCommitBytes = limit > committed ? limit - committed : 0;
                supported = true;
                const string mode = "/proc/sys/vm/overcommit_memory";
                commitIsHardLimit = File.Exists(mode) && File.ReadAllText(mode).Trim() == "2";
            }
        }
        catch (Exception)
        {
            supported = false;
        }
    }

    private static ulong Kb(string line)
    {
        string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        ulong v;
        return parts.Length >= 2 && ulong.TryParse(parts[1], out v) ? v * 1024UL : 0UL;
    }

    /// <summary>Bytes for people: "512 KB", "384 MB", "1.5 GB".</summary>
    public static string Format(ulong bytes)
    {
        const double K = 1024d, M = K * 1024d, G = M * 1024d;
        if (bytes >= G) return (bytes / G).ToString("0.#") + " GB";
        if (bytes >= M) return (bytes / M).ToString("0") + " MB";
        if (bytes >= K) return (bytes / K).ToString("0") + " KB";
        return bytes + " bytes";
    }
}
