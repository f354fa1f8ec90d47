using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Watches Unity's console as the application runs, so the plugin can show artists
/// what went wrong inside Unity rather than telling them to open a terminal.
///
/// Application.logMessageReceivedThreaded fires on whatever thread logged, which is
/// why this does its own locking rather than trying to marshal onto the main
/// thread - the consumers read snapshots.
///
/// Counts are kept separately from the bounded list so the artist sees the true
/// total of errors since this was opened even after old entries have been evicted.
/// </summary>
public class ConsoleLogBuffer : MonoBehaviour
{
    public class Entry
    {
        public LogType type;
        public string message;
        public string stackTrace;
        public string time;
        public int repeats;             // additional identical messages folded into this one
    }

    public int maxEntries = 2000;       // older entries are evicted past this
    public bool collapseRepeats = true; // an identical message repeating adds to `repeats`, not a new row

    private readonly List<Entry> entries = new List<Entry>();
    private readonly object gate = new object();
    private bool listening;

    private void OnEnable()
    {
        // The flag keeps the handler from being added twice or removed when never added.
        if (listening) { return; }
        Application.logMessageReceivedThreaded += HandleLog;
        listening = true;
    }

    private void OnDisable()
    {
        if (!listening) { return; }
        Application.logMessageReceivedThreaded -= HandleLog;
        listening = false;
    }

    private void HandleLog(string message, string stackTrace, LogType type)
    {
        lock (gate)
        {
            // Only the most recent entry is compared, so alternating messages are never folded.
            if (collapseRepeats && entries.Count > 0)
            {
                Entry last = entries[entries.Count - 1];
                if (last.type == type && last.message == message)
                {
                    // Folded repeats are not added to the type counts, so errorCount counts rows,
                    // not occurrences.
                    last.repeats++;
                    version++;
                    return;
                }
            }

            Entry e = new Entry();
            e.type = type;
            e.message = message ?? "";
            e.stackTrace = stackTrace ?? "";
            e.time = DateTime.Now.ToString("HH:mm:ss");
            entries.Add(e);
            Count(type, 1);

            // At least 16 entries are kept whatever maxEntries says; evicted entries also leave
            // the counts.
            while (entries.Count > Mathf.Max(16, maxEntries))
            {
                Count(entries[0].type, -1);
                entries.RemoveAt(0);
                droppedCount++;
            }
            version++;
        }
    }

    private void Count(LogType type, int delta)
    {
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
        {
            errorCount += delta;
        }
        else if (type == LogType.Warning)
        {
            warningCount += delta;
        }
        else
        {
            infoCount += delta;
        }
    }

    public static bool IsError(LogType t)
    {
        return t == LogType.Error || t == LogType.Exception || t == LogType.Assert;
    }

    /// <summary>A copy safe to read off the main thread.</summary>
    public List<Entry> Snapshot()
    {
        // The list is copied but the entries are shared, so repeats may still change after the
        // snapshot is taken.
        lock (gate) { return new List<Entry>(entries); }
    }

    public int Count()
    {
        lock (gate) { return entries.Count; }
    }

    public void Clear()
    {
        lock (gate)
        {
            entries.Clear();
            errorCount = 0;
            warningCount = 0;
            infoCount = 0;
            droppedCount = 0;
            version++;
        }
    }

    /// <summary>
    /// Written under the lock but read without it, so a reader off the logging thread may briefly
    /// see stale totals.
    /// </summary>
    public int errorCount;
    public int warningCount;
    public int infoCount;
    public int droppedCount;   // entries evicted past maxEntries this session

    /// <summary>Bumped on every change so viewers can tell whether to re-read.</summary>
    public int version;

    /// <summary>
    /// Plain text an artist can paste. Errors-only keeps it short for a bug report;
    /// everything mode keeps context below warnings for someone chasing a failure
    /// that left no error at all.
    /// </summary>
    public string ToPlainText(bool errorsOnly, bool warningsAndErrorsOnly)
    {
        StringBuilder sb = new StringBuilder();
        List<Entry> snapshot = Snapshot();
        // droppedCount is read outside the lock and can be slightly out of step with the snapshot.
        if (droppedCount > 0)
        {
            sb.AppendLine("(" + droppedCount + " older messages dropped - buffer holds " + maxEntries + ")");
        }

        for (int i = 0; i < snapshot.Count; i++)
        {
            Entry e = snapshot[i];
            bool isError = IsError(e.type);
            bool isWarning = e.type == LogType.Warning;
            if (errorsOnly && !isError) { continue; }
            if (warningsAndErrorsOnly && !(isError || isWarning)) { continue; }

            sb.Append('[').Append(e.time).Append("] ")
              .Append(TypeLabel(e.type)).Append(": ").Append(e.message);
            // repeats counts extras, so one folded repeat shows as "(x2)".
            if (e.repeats > 0) { sb.Append("  (x").Append(e.repeats + 1).Append(')'); }
            sb.AppendLine();
            // Stack traces are printed for errors only, to keep warnings and info to one line.
            if (isError && !string.IsNullOrEmpty(e.stackTrace))
            {
                foreach (string line in e.stackTrace.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string trimmed = line.TrimEnd('\r');
                    if (trimmed.Length > 0) { sb.Append("    ").AppendLine(trimmed); }
                }
            }
        }
        return sb.ToString();
    }

    public static string TypeLabel(LogType t)
    {
        if (t == LogType.Error) { return "ERROR"; }
        if (t == LogType.Exception) { return "EXCEPTION"; }
        if (t == LogType.Assert) { return "ASSERT"; }
        if (t == LogType.Warning) { return "WARNING"; }
        return "INFO";
    }
}
