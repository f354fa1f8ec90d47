/*
 * Check, Skip and Note append text to the shared lines list and echo each line to the Unity
 * console, while counting passes, fails and skips. BeginFormat writes a heading and snapshots the
 * three counters. EndFormat subtracts that snapshot to judge only the checks made since then, so
 * the two calls must come in pairs. Only one snapshot is held, so a nested BeginFormat would move
 * the start point of the outer format. SummaryLine, FormatLines and Transcript only read what has
 * been accumulated.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>Accumulates check results and renders them to both the Console and a
/// scrolling overlay. Kept free of Unity UI types so the same object backs the
/// on-screen panel and the logged transcript.</summary>
public class RoundTripReport
{
    public string logTag = "[RoundTrip]";

    public List<string> lines = new List<string>();
    public int passCount;
    public int failCount;
    public int skipCount;

    /// <summary>
    /// Counter values captured by BeginFormat. EndFormat subtracts them to get per-format counts.
    /// </summary>
    private int formatPassAtStart, formatFailAtStart, formatSkipAtStart;
    /// <summary>
    /// Parallel lists filled together by EndFormat: the verdict at index i belongs to the name at
    /// index i.
    /// </summary>
    public List<string> formatNames = new List<string>();
    public List<string> formatVerdicts = new List<string>();

    public void Reset()
    {
        passCount = 0;
        failCount = 0;
        skipCount = 0;
        lines.Clear();
        formatNames.Clear();
        formatVerdicts.Clear();
    }

    /// <summary>Context detail under the check the note most recently followed. Kept
    /// indented and untickered so an excerpt quoted from a test cannot read as a PASS or
    /// FAIL line in the report.</summary>
    public void Note(string text)
    {
        lines.Add("      " + text);
        Debug.Log(logTag + " " + text);
    }

    public void Heading(string text)
    {
        lines.Add("");
        lines.Add("== " + text + " ==");
        Debug.Log(logTag + " ===== " + text + " =====");
    }

    public void Check(string label, bool passed, string detail)
    {
        string status = passed ? "PASS  " : "FAIL  ";
        // Produces, for example, "FAIL  label  |  detail". The separator and detail are left off
        // when detail is null or empty.
        string line = status + label + (string.IsNullOrEmpty(detail) ? "" : "  |  " + detail);
        lines.Add(line);
        if (passed)
        {
            passCount++;
            Debug.Log(logTag + " " + line);
        }
        else
        {
            failCount++;
            // Fails go to the console as errors so they show under the console's error filter.
            Debug.LogError(logTag + " " + line);
        }
    }

    public void Skip(string label, string reason)
    {
        skipCount++;
        string line = "SKIP  " + label + (string.IsNullOrEmpty(reason) ? "" : "  |  " + reason);
        lines.Add(line);
        Debug.LogWarning(logTag + " " + line);
    }

    public void BeginFormat(string name)
    {
        Heading(name);
        formatPassAtStart = passCount;
        formatFailAtStart = failCount;
        formatSkipAtStart = skipCount;
    }

    public void EndFormat(string name)
    {
        int passed = passCount - formatPassAtStart;
        int failed = failCount - formatFailAtStart;
        string verdict;
        // Verdict order: only skips gives SKIPPED, and any fail gives a FAIL verdict. Skips are
        // left out of the FAIL total, so 3 passes, 1 fail and 2 skips read "FAIL (1 of 4)". Notes
        // are not counted, so a format holding only notes reads NOTHING RAN.
        if (skipCount - formatSkipAtStart > 0 && passed == 0 && failed == 0)
        {
            verdict = "SKIPPED";
        }
        else if (failed == 0 && passed > 0)
        {
            verdict = "PASS (" + passed + ")";
        }
        else if (failed > 0)
        {
            verdict = "FAIL (" + failed + " of " + (passed + failed) + ")";
        }
        else
        {
            verdict = "NOTHING RAN";
        }
        formatNames.Add(name);
        formatVerdicts.Add(verdict);
        Debug.Log(logTag + " " + name + ": " + verdict);
    }

    public string SummaryLine()
    {
        // Notes and headings do not count here, so a report holding only those still reads "Not
        // run yet."
        if (passCount + failCount + skipCount == 0)
        {
            return "Not run yet.";
        }
        if (failCount > 0)
        {
            // With 1 fail, 5 passes and 2 skips this reads "1 check FAILED  (5 passed, 2
            // skipped)".
            return failCount + " check" + (failCount == 1 ? "" : "s") + " FAILED  (" + passCount + " passed" +
                   (skipCount > 0 ? ", " + skipCount + " skipped" : "") + ")";
        }
        if (skipCount > 0)
        {
            return "All " + passCount + " checks passed, " + skipCount + " skipped";
        }
        return "All " + passCount + " checks passed";
    }

    /// <summary>One verdict line per format that ran, for the result panel.</summary>
    public string FormatLines()
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < formatNames.Count; i++)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(formatNames[i]).Append(": ").Append(formatVerdicts[i]);
        }
        return sb.ToString();
    }

    public string Transcript()
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < lines.Count; i++)
        {
            sb.Append(lines[i]).Append('\n');
        }
        // A blank line separates the last check from the closing RESULT line.
        sb.Append('\n').Append("RESULT: ").Append(SummaryLine()).Append('\n');
        return sb.ToString();
    }
}
