/*
 * Times a player build's startup, from engine boot until frames run smoothly, and logs one summary
 * line. AutoCreate builds a lasting instance after the first scene loads and records a boot mark.
 * Call sites then add named marks through Mark and in-slice costs through AddCost.
 * BeginSettleWatch starts a per-frame check in Update. When enough consecutive frames arrive under
 * settleMs, or giveUpSeconds pass, Report writes the timings, the slowest frames and GC figures,
 * and sets reported, which stops all further recording.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>Self-installing startup timer: no prefab needed.</summary>
public class StartupTimeline : MonoBehaviour
{
    public static StartupTimeline instance;

    /// <summary>
    /// A frame counts as calm when its gap from the previous frame is under this many milliseconds.
    /// </summary>
    public float settleMs = 50f;
    public int settleFrames = 10;
    public float giveUpSeconds = 60f;
    public int worstToReport = 5;
    public float bootMs;
    public float readyMs;
    public float settleSpentMs;
    public int settleFrameCount;

    /// <summary>
    /// Stays at -1 unless Report finds a UnifiedLibraryCatalog, and the library part of the report
    /// is written only when the value is zero or more.
    /// </summary>
    public float libraryBuildMs = -1f;
    public int libraryItems;
    public bool reported;
    public string lastReport = "";
    public List<string> markNames = new List<string>();
    public List<float> markTimes = new List<float>();
    public List<string> costNames = new List<string>();
    public List<float> costMs = new List<float>();
    public int marksToReport = 20;
    /// <summary>
    /// Holds the build GUID of the last run, so a new build can be told apart from a relaunch of
    /// the same one.
    /// </summary>
    public const string LastBuildKey = "smp.startup.lastBuildGuid";
    public bool firstRunOfBuild;

    private bool watching;
    private float watchStart;
    private int calmRun;
    private readonly List<float> frameMs = new List<float>();
    private int frameIndex;
    /// <summary>
    /// Gen-0 collection count at creation; Report subtracts it to show the collections made during
    /// startup.
    /// </summary>
    private int gcAtStart;
    private float lastFrameAt;

    /// <summary>
    /// The instance check keeps a second call from replacing the existing timeline. The "engine
    /// boot" mark added here is always index 0, which the mark walk in Report relies on.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void AutoCreate()
    {
        if (instance != null)
        {
            return;
        }

        GameObject go = new GameObject("StartupTimeline");
        Object.DontDestroyOnLoad(go);
        instance = go.AddComponent<StartupTimeline>();
        instance.bootMs = Time.realtimeSinceStartup * 1000f;
        instance.gcAtStart = System.GC.CollectionCount(0);
        instance.markNames.Add("engine boot");
        instance.markTimes.Add(Time.realtimeSinceStartup);

        string buildId = Application.buildGUID ?? "";
        // A missing build GUID is treated as an empty string, so it still compares and is stored
        // consistently.
        instance.firstRunOfBuild = PlayerPrefs.GetString(LastBuildKey, "") != buildId;
        if (instance.firstRunOfBuild)
        {
            PlayerPrefs.SetString(LastBuildKey, buildId);
            PlayerPrefs.Save();
        }
    }

    /// <summary>The call sites' only contract: a name and nothing else. Safe before anything else exists.</summary>
    public static void Mark(string name)
    {
        // Once Report has run, marks are ignored, so the logged report matches the stored lists.
        if (instance == null || instance.reported)
        {
            return;
        }
        instance.markNames.Add(name);
        instance.markTimes.Add(Time.realtimeSinceStartup);
    }

    /// <summary>For costs INSIDE a slice, so a large one shows as a cost and not only as the slice it blew.</summary>
    public static void AddCost(string name, float ms)
    {
        if (instance == null || instance.reported)
        {
            return;
        }
        instance.costNames.Add(name);
        instance.costMs.Add(ms);
    }

    /// <summary>
    /// A second call while a watch is running is ignored, so the watch start and frame history are
    /// not reset halfway through. The first gap is measured from the moment of this call.
    /// </summary>
    public static void BeginSettleWatch()
    {
        if (instance == null || instance.reported || instance.watching)
        {
            return;
        }
        instance.watching = true;
        instance.watchStart = Time.realtimeSinceStartup;
        instance.calmRun = 0;
        instance.frameIndex = 0;
        instance.frameMs.Clear();
        instance.lastFrameAt = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// SETTLED means N consecutive CALM frames, not N frames total: a single stall resets the run.
    /// </summary>
    public void Update()
    {
        if (!watching || reported)
        {
            return;
        }

        frameIndex++;
        float now = Time.realtimeSinceStartup;
        // Uses real time rather than scaled game time, so pausing or time scaling cannot make a
        // stall look calm.
        float gapMs = (now - lastFrameAt) * 1000f;
        lastFrameAt = now;
        frameMs.Add(gapMs);

        if (gapMs < settleMs)
        {
            calmRun++;
        }
        else
        {
            calmRun = 0;
        }

        // Mathf.Max keeps a settleFrames of zero or less from settling before any calm frame. For
        // example, with 10 frames, nine calm frames followed by one 80 ms frame reset the run to
        // zero.
        bool settled = calmRun >= Mathf.Max(1, settleFrames);
        bool timedOut = (now - watchStart) > giveUpSeconds;
        if (settled || timedOut)
        {
            Report(timedOut);
        }
    }

    void Report(bool timedOut)
    {
        // Setting both flags first makes Update, Mark and AddCost stop at once, so Report runs
        // only once.
        reported = true;
        watching = false;

        // Measured at the end of the settle watch.
        float end = Time.realtimeSinceStartup;
        readyMs = end * 1000f;
        settleSpentMs = (end - watchStart) * 1000f;
        settleFrameCount = frameMs.Count;

        UnifiedLibraryCatalog lib = Object.FindAnyObjectByType<UnifiedLibraryCatalog>(FindObjectsInactive.Include);
        if (lib != null)
        {
            libraryBuildMs = lib.firstRebuildMs;
            libraryItems = lib.TotalCount();
        }

        StringBuilder sb = new StringBuilder(256);
        sb.Append("[StartupTimeline] ready ").Append(Mathf.RoundToInt(readyMs)).Append(" ms");
        sb.Append(firstRunOfBuild ? " (FIRST RUN of this build)" : " (repeat run)");
        sb.Append(" | engine boot ").Append(Mathf.RoundToInt(bootMs));

        sb.Append(" | marks:");
        bool first = true;
        // Starts at 1 because index 0 has no earlier mark to measure from.
        for (int i = 1; i < markNames.Count; i++)
        {
            // Only main marks appear here, each measured from the previous main mark.
            if (!IsMainMark(markNames[i]))
            {
                continue;
            }
            int p = i - 1;
            // Walks back past minor marks to the previous main mark, stopping at index 0. With
            // engine boot at 0.5 s, setup start at 0.8 s, a minor mark at 1.0 s and setup end at
            // 1.4 s, the output is setup start +300, setup end +600.
            while (p > 0 && !IsMainMark(markNames[p]))
            {
                p--;
            }
            float ms = (markTimes[i] - markTimes[p]) * 1000f;
            sb.Append(first ? " " : ", ").Append(markNames[i]).Append(" +").Append(Mathf.RoundToInt(ms));
            first = false;
        }

        // All slices between consecutive marks, largest first.
        List<int> rank = new List<int>();
        for (int i = 1; i < markNames.Count; i++)
        {
            rank.Add(i);
        }
        // Ranks the end index of each slice by the slice's duration, descending. Every mark counts
        // here, minor ones included.
        rank.Sort((a, b) => (markTimes[b] - markTimes[b - 1]).CompareTo(markTimes[a] - markTimes[a - 1]));
        int rankCount = Mathf.Min(marksToReport, rank.Count);

        sb.Append(" | biggest ").Append(rankCount).Append(" of ").Append(rank.Count).Append(" slices:");
        for (int r = 0; r < rankCount; r++)
        {
            int i = rank[r];
            float ms = (markTimes[i] - markTimes[i - 1]) * 1000f;
            sb.Append(r == 0 ? " " : ", ")
              .Append("[").Append(markNames[i - 1]).Append(" -> ").Append(markNames[i]).Append("] ")
              .Append(Mathf.RoundToInt(ms));
        }

        // Named costs recorded through AddCost.
        if (costNames.Count > 0)
        {
            sb.Append(" | costs:");
            for (int c = 0; c < costNames.Count; c++)
            {
                sb.Append(c == 0 ? " " : ", ").Append(costNames[c]).Append(' ')
                  .Append(Mathf.RoundToInt(costMs[c]));
            }
        }

        sb.Append(" | settle ").Append(Mathf.RoundToInt(settleSpentMs)).Append(" ms over ")
          .Append(settleFrameCount).Append(" frames");
        if (timedOut)
        {
            sb.Append(" (never settled)");
        }

        List<int> worst = new List<int>(frameMs.Count);
        for (int i = 0; i < frameMs.Count; i++)
        {
            worst.Add(i);
        }
        // Sorted by gap, descending. Ties keep no guaranteed order, because List.Sort is not
        // stable.
        worst.Sort((a, b) => frameMs[b].CompareTo(frameMs[a]));
        int wCount = Mathf.Min(worstToReport, worst.Count);

        sb.Append(", worst ").Append(wCount).Append(":");
        for (int w = 0; w < wCount; w++)
        {
            int idx = worst[w];
            // Frame numbers are one-based in watch order, so f1 is the first frame after
            // BeginSettleWatch.
            sb.Append(w == 0 ? " " : ", ").Append("f").Append(idx + 1).Append(' ')
              .Append(Mathf.RoundToInt(frameMs[idx])).Append(" ms");
        }

        if (libraryBuildMs >= 0f)
        {
            sb.Append(" | library build ").Append(Mathf.RoundToInt(libraryBuildMs))
              .Append(" ms (").Append(libraryItems).Append(" items)");
        }
        sb.Append(" | gc ").Append(System.GC.CollectionCount(0) - gcAtStart);
        // Integer division rounds down to whole megabytes, and false means no collection is forced
        // before the reading.
        sb.Append(" | managed ").Append(System.GC.GetTotalMemory(false) / (1024 * 1024)).Append(" MB");
        string settleLine = sb.ToString();

        lastReport = settleLine;
        // Logged as info, without a stack trace.
        Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null, "{0}", settleLine);
    }

    static bool IsMainMark(string name)
    {
        return name == "engine boot" || name == "setup start" || name == "setup end" || name == "ui init end";
    }
}
