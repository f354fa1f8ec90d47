using System.Collections.Generic;

/// <summary>
/// Paths the operating system has handed the app, waiting for somewhere safe to be opened.
///
/// Everything that can deliver a path calls Post - the Windows pipe's receive thread, the macOS hook,
/// the platform's own event, the launch arguments at startup. The app asks TryTake once it is ready.
/// </summary>
public static class OSOpenInbox
{
    /// <summary>
    /// The lock covers both lists, so batch i always lines up with source i.
    /// </summary>
    static readonly object gate = new object();
    static readonly List<string[]> batches = new List<string[]>();
    static readonly List<string> sources = new List<string>();

    // Volatile: read every frame without taking the lock.
    public static volatile int pendingCount;

    /// <summary>Every batch ever posted, for the diagnostics panel.</summary>
    public static int totalBatchesPosted;

    /// <summary>Where the most recent batch came from.</summary>
    public static string lastSource = "";

    /// <summary>Adds to the queue.
    /// 
    /// Args:
    ///     paths (string[]): 
    ///         one file when a file is opened with JalnoNor; all of them together when several are opened as one request.
    ///     source (string): 
    ///         Which platform this came from, for the diagnostics panel and the status line.
    /// </summary>
    public static void Post(string[] paths, string source)
    {
        // A null batch, or one that is empty after trimming, posts nothing, and the counters do
        // not move.
        if (paths == null) return;
        var kept = new List<string>();

        for (int i = 0; i < paths.Length; i++)
        {
            var p = paths[i];
            if (string.IsNullOrEmpty(p)) continue;

            p = p.Trim();
            if (p.Length == 0) continue;

            // Duplicates are dropped case-sensitively and without path normalization, so the same
            // file spelled two ways stays twice.
            if (!kept.Contains(p)) kept.Add(p);
        }

        if (kept.Count == 0) return;

        lock (gate)
        {
            batches.Add(kept.ToArray());
            sources.Add(source ?? "");
            totalBatchesPosted++;
            lastSource = source ?? "";
            // pendingCount is written inside the lock so it always matches the list length.
            // Readers outside the lock may see it one step late.
            pendingCount = batches.Count;
        }
    }

    /// <summary>Takes the oldest posted batch out.
    /// 
    /// Args:
    ///     paths (out string[]): 
    ///         The batch's paths.
    ///     source (out string): 
    ///         The source.
    /// 
    /// Returns:
    ///     bool: 
    ///         False when the queue is empty.
    /// </summary>
    public static bool TryTake(out string[] paths, out string source)
    {
        // Batches come out first in, first out, with their source taken in the same step.
        lock (gate)
        {
            if (batches.Count == 0)
            {
                paths  = null;
                source = null;
                return false;
            }

            paths  = batches[0];
            source = sources[0];
            // RemoveAt(0) shifts the list, which costs little with the few batches expected here.
            batches.RemoveAt(0);
            sources.RemoveAt(0);
            pendingCount = batches.Count;
            return true;
        }
    }
}
