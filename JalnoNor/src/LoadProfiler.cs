/*
 * Collects timings for one model load in a single shared instance. BeginLoad clears every field
 * and restarts the stopwatch. The stage fields are public for callers to fill, and
 * MarkPipelineDone records the elapsed time at that point. Finish stops the watch and logs one
 * multi-line summary. Outside a BeginLoad–Finish pair, MarkPipelineDone and Finish do nothing.
 */
using System.Diagnostics;
using System.Text;

/// <summary>
/// Times one model load from the importer's start to the end of the paint setup: each stage
/// fills its field, and Finish logs the breakdown.
/// </summary>
public class LoadProfiler
{
    /// <summary>
    /// There is one instance for the whole app, so a second BeginLoad before Finish discards the
    /// first load's numbers.
    /// </summary>
    public static readonly LoadProfiler Instance = new LoadProfiler();

    public string format = "";
    public string modelName = "";
    public int polyCount;
    public int submeshCount;
    public long importMs;
    public long importParseMs;
    public long importSceneMs;
    public long colliderBakeMs;
    public long colliderAssignMs;
    public long paintSetupMs;
    public long paintXDInitMs;
    public long paintUpscaleBlankMs;
    public long pipelineMs;

    private readonly Stopwatch watch = new Stopwatch();

    /// <summary>True between BeginLoad and Finish.</summary>
    public bool IsActive { get; private set; }

    public void BeginLoad(string formatLabel)
    {
        format = formatLabel ?? "";
        modelName = "";
        polyCount = 0;
        submeshCount = 0;
        importMs = importParseMs = importSceneMs = 0;
        colliderBakeMs = colliderAssignMs = 0;
        paintSetupMs = paintXDInitMs = paintUpscaleBlankMs = pipelineMs = 0;
        watch.Reset();
        watch.Start();
        IsActive = true;
    }

    public long ElapsedMs()
    {
        return watch.ElapsedMilliseconds;
    }

    public void MarkPipelineDone()
    {
        // Stored as an offset from BeginLoad, not as a stage duration. For example, 1200 means the
        // pipeline finished 1.2 s after the load began.
        if (IsActive) pipelineMs = watch.ElapsedMilliseconds;
    }

    public void Finish()
    {
        // Makes a second Finish a no-op, so the summary is logged once per load.
        if (!IsActive) return;
        watch.Stop();
        IsActive = false;
        var sb = new StringBuilder();
        sb.Append("[LoadProfiler] ").Append(modelName).Append(" (").Append(format).Append("), ")
          .Append(polyCount).Append(" polys, ").Append(submeshCount).Append(" submeshes: total ")
          .Append(watch.ElapsedMilliseconds).Append(" ms");
        sb.Append("\n  import ").Append(importMs).Append(" ms (parse ").Append(importParseMs)
          .Append(", scene ").Append(importSceneMs).Append(")");
        sb.Append("\n  collider bake ").Append(colliderBakeMs).Append(" ms, assign ").Append(colliderAssignMs).Append(" ms");
        sb.Append("\n  paint setup ").Append(paintSetupMs).Append(" ms (XDPaint init ").Append(paintXDInitMs)
          .Append(", upscale/blank ").Append(paintUpscaleBlankMs).Append(")");
        sb.Append("\n  pipeline done at ").Append(pipelineMs).Append(" ms");
        UnityEngine.Debug.Log(sb.ToString());
    }
}
