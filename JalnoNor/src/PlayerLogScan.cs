using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Reads the player log from the previous session and lifts out the problems in it, so the next launch
/// can offer to file a crash report.
/// </summary>
/// <remarks>
/// IT READS THE TAIL, NOT THE FILE
/// A Player.log accumulates every asset load, warning and state change. The end of the file is where a
/// session stops, so the tail is all we read: a fixed byte window, opened with FileShare.ReadWrite
/// because the file may still be held open for writing.
/// </remarks>
public static class PlayerLogScan
{
    /// <summary>How much of the log's tail is read.</summary>
    public const int MaxScanBytes = 512 * 1024;

    /// <summary>Cap on distinct problems kept. A crash log can repeat one error many times.</summary>
    public const int MaxSignatures = 25;

    /// <summary>
    /// Substrings whose presence marks a line as a real failure. Matched ordinal, case-insensitive.
    /// </summary>
    public static readonly string[] ExceptionMarkers =
    {
        "Exception:", "UnityException",
        "NullReferenceException", "IndexOutOfRangeException", "ArgumentException",
        "ArgumentNullException", "ArgumentOutOfRangeException", "InvalidOperationException",
        "IOException", "UnauthorizedAccessException", "OutOfMemoryException", "StackOverflowException",
        "Unhandled exception", "Crash!!!", "=================================================================", "Native stacktrace", "Obtained ", "Fatal error",
    };

    /// <summary>
    /// Weaker markers, counted but not promoted to exceptions.
    /// </summary>
    public static readonly string[] ErrorMarkers =
    {
        "[Error]", "ERROR:", "Failed to", "Could not ",
    };

    /// <summary>
    /// Lines that only appear when the engine closes normally. A file that ENDS without one is the
    /// signal for killed builds: no C# exception is thrown for a hard kill, a freeze or a native access
    /// violation, so the exception scan alone misses exactly those.
    /// </summary>
    public static readonly string[] CleanShutdownMarkers =
    {
        "Cleanup mono", "Quitting", "Application quit", "Shutting down",
    };

    /// <summary>
    /// True when a clean-shutdown marker appears among the last 40 lines, or when there are no lines.
    /// </summary>
    public static bool EndedCleanly(string[] lines)
    {
        // An empty or missing line set counts as clean, so no abrupt-ending report is raised from
        // nothing.
        if (lines == null || lines.Length == 0)
        {
            return true;
        }
        // Cleanup is the last thing the engine does. Walk back a bounded distance and look for a marker.
        for (int i = Math.Max(0, lines.Length - 40); i < lines.Length; i++)
        {
            if (ContainsAny(lines[i], CleanShutdownMarkers))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Scans the previous session's log. Null when there is nothing worth offering: no log, a clean
    /// shutdown, or nothing that reads like a problem. Never throws.
    /// </summary>
    public static PlayerLogScanResult ScanPreviousSession()
    {
        try
        {
            string path = PlayerLogFiles.PreviousLogPath();
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // The tail is read from a byte offset, so the first line may start mid-line and a
            // multibyte UTF-8 character cut at the start decodes as a replacement character.
            string tail = ReadTail(path, MaxScanBytes);
            if (string.IsNullOrEmpty(tail))
            {
                return null;
            }

            var result = new PlayerLogScanResult { logPath = path };
            // CRLF is folded first so Windows logs split into the same lines as Unix logs and no
            // marker check sees a trailing carriage return.
            string[] lines = tail.Replace("\r\n", "\n").Split('\n');
            var promoted = new HashSet<string>();

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0)
                {
                    continue;
                }
                bool isException = ContainsAny(line, ExceptionMarkers);
                if (!isException && !ContainsAny(line, ErrorMarkers))
                {
                    continue;
                }
                result.errorCount++;
                if (isException)
                {
                    result.exceptionCount++;
                }

                // Signatures are redacted before dedup, so lines differing only in redacted parts
                // collapse into one entry.
                string signature = LogRedactor.RedactLine(line).Trim();
                // Capped at 300 characters, so one very long line cannot dominate the report.
                if (signature.Length > 300)
                {
                    signature = signature.Substring(0, 300);
                }
                // The first exception line wins over an earlier error-tag line; error tags only
                // fill this later if no exception was seen.
                if (result.firstErrorLine.Length == 0)
                {
                    if (isException)
                    {
                        result.firstErrorLine = signature;
                    }
                }
                // Every line joins the seen set even once the list is full, so the count of kept
                // signatures stops at MaxSignatures while duplicates keep being skipped.
                if (promoted.Add(signature) && result.signatures.Count < MaxSignatures)
                {
                    result.signatures.Add(signature);
                }
            }

            // Uses the full split, including empty lines, so the last-40 window counts blank lines
            // too.
            result.endedAbruptly = !EndedCleanly(lines);

            // With no exception line, the first kept signature stands in, so firstErrorLine is
            // non-empty whenever anything was found.
            if (result.firstErrorLine.Length == 0 && result.signatures.Count > 0)
            {
                result.firstErrorLine = result.signatures[0];
            }

            // Offer only when there is something a developer could act on: an abrupt ending or any C#
            // exception. Bare error tags on their own do not qualify.
            bool worth = result.exceptionCount > 0 || result.endedAbruptly;
            return worth ? result : null;
        }
        catch (Exception e)
        {
            // A log that cannot be read must never become a startup failure.
            Debug.LogWarning("[PlayerLogScan] Scan failed; carrying on. " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads at most the last <paramref name="maxBytes"/> bytes of a file. FileShare.ReadWrite lets the
    /// file be read while another process still holds it open for writing.
    /// </summary>
    public static string ReadTail(string path, int maxBytes)
    {
        try
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long length = stream.Length;
                if (length <= 0)
                {
                    return "";
                }

                // Example: a 2 MB log with a 512 KB cap seeks to 1.5 MB and reads 524288 bytes; a
                // 100 KB log is read whole.
                int read = (int)Math.Min(length, maxBytes);
                stream.Seek(length - read, SeekOrigin.Begin);

                var buffer = new byte[read];
                // A single Read may return fewer bytes than asked, so only the bytes actually
                // returned are decoded.
                int total = stream.Read(buffer, 0, read);
                if (total <= 0)
                {
                    return "";
                }

                var utf8 = new UTF8Encoding(false);
                return utf8.GetString(buffer, 0, total);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[PlayerLogScan] Could not read '" + path + "': " + e.Message);
            return "";
        }
    }

    static bool ContainsAny(string line, string[] markers)
    {
        for (int i = 0; i < markers.Length; i++)
        {
            // A line matching any marker counts once, however many markers it contains.
            if (line.IndexOf(markers[i], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>What the previous session's log said. Problem lines are already redacted.</summary>
public class PlayerLogScanResult
{
    public int errorCount;
    public int exceptionCount;
    public bool endedAbruptly;

    /// <summary>
    /// True when there is something a developer could act on: a C# exception, or a log that stops
    /// without the engine's own shutdown markers.
    /// </summary>
    public bool IsWorthReporting
    {
        // Same rule as the offer test in ScanPreviousSession; a non-null scan result always
        // satisfies it.
        get { return exceptionCount > 0 || endedAbruptly; }
    }
    public string logPath = "";
    public string firstErrorLine = "";

    /// <summary>Distinct, redacted problem lines found.</summary>
    public List<string> signatures = new List<string>();
}
