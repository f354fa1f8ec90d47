using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using JalnoNor.PBR;

/// <summary>
/// The Object inspector's Resize paint canvas row.
///
/// <para>
/// Resizing rebuilds the paint canvas in place: every layer's pixels are copied off while the
/// old render textures still exist, the canvas is torn down, it is rebuilt at the new
/// per-submesh resolutions, and the pixels are painted back.
/// </para>
/// </summary>
public class CanvasResizer : MonoBehaviour
{
    // --- Scene references
    [Tooltip("The engine holding the current paint session.")]
    public PaintEngine paintEngine;

    [Tooltip("The albedo layer stack being resized.")]
    public LayerManager layerManager;

    /// <summary>
    /// The PBR channel layer stacks whose layers must survive a resize. They are captured
    /// before the canvas is torn down and restored once the new canvas exists, alongside the
    /// albedo layers held by CanvasPixelSnapshot.
    /// </summary>
    [Tooltip("The PBR channel layer stacks carried over across a resize.")]
    public ChannelLayerManager channelLayers;

    // --- Secondary references

    /// <summary>Owner of the Object inspector pane driving this resizer.</summary>
    [Tooltip("Owner of the Object inspector pane driving this resizer.")]
    public AppManager appManager;

    /// <summary>Imports the model the resize rebuilds.</summary>
    [Tooltip("The model importer the resize rebuilds with.")]
    public ModelImporter modelImporter;

    /// <summary>Full-canvas clear mask, captured then restored across the rebuild.</summary>
    [Tooltip("The full-canvas clear mask.")]
    public PaintMask paintMask;

    /// <summary>The per-submesh transparency mask, captured then restored across the rebuild.</summary>
    [Tooltip("The per-submesh transparency mask.")]
    public TransparencyMask transparencyMask;

    /// <summary>
    /// The Model material submesh visibility strip, captured then restored across the rebuild.
    /// </summary>
    [Tooltip("The Model material submesh visibility strip.")]
    public SubmeshVisibilityController submeshVisibility;

    /// <summary>The Roblox classic avatar controller.</summary>
    [Tooltip("The Roblox classic avatar controller.")]
    public RobloxAvatarController robloxAvatar;

    /// <summary>The Roblox R15 avatar controller.</summary>
    [Tooltip("The Roblox R15 avatar controller.")]
    public RobloxR15AvatarController robloxR15Avatar;

    /// <summary>The Polytoria avatar controller.</summary>
    [Tooltip("The Polytoria UV-driven avatar controller.")]
    public PolytoriaAvatarController polytoriaAvatar;

    /// <summary>The Roblox dynamic head controller.</summary>
    [Tooltip("The Roblox dynamic head controller.")]
    public RobloxDynamicHeadController robloxDynamicHead;

    // --- Resizer state

    /// <summary>True while a rebuild is in flight.</summary>
    [NonSerialized]
    public bool busy;

    /// <summary>True when the last attempt finished cleanly.</summary>
    [NonSerialized]
    public bool lastSucceeded;

    /// <summary>One line describing the last attempt, for the sheet and the log.</summary>
    [NonSerialized]
    public string lastMessage = "";

    /// <summary>The long edge of the last resize that was started.</summary>
    [NonSerialized]
    public int lastRequestedLongEdge;

    /// <summary>Wall clock seconds the last rebuild took, for the sheet's confirmation.</summary>
    [NonSerialized]
    public float lastDurationSeconds;

    /// <summary>
    /// How long to wait for the rebuilt canvas to come back before giving up on it.
    /// </summary>
    [Tooltip("How long to wait for the rebuilt canvas to come back before giving up on it.")]
    public float rebuildTimeoutSeconds = 30f;

    // --- Memory guard settings

    /// <summary>
    /// When on (default), a resize or upscale that the machine's free memory cannot hold is
    /// refused before anything is touched.
    /// </summary>
    [Tooltip("Refuse a resize or upscale the machine's free memory cannot hold.")]
    public bool memoryGuard = true;

    /// <summary>
    /// Rough bytes each extra canvas pixel costs. Used only to estimate a rebuild's growth,
    /// never to reserve memory.
    /// </summary>
    [Tooltip("Estimated bytes per stored canvas pixel, for judging a rebuild's growth.")]
    public float bytesPerCanvasPixel = 80f;

    /// <summary>
    /// How much free memory must always be left over on top of the rebuild's own growth.
    /// </summary>
    [Tooltip("Gigabytes of free space always kept clear on top of a rebuild's growth.")]
    public double memoryReserveGb = 1.5;

    /// <summary>The material index that raises every canvas to at least the requested long edge.</summary>
    public const int RaiseAllIndex = -2;

    /// <summary>
    /// Estimated extra bytes the rebuild needs, for the confirmation line and the log.
    /// </summary>
    [NonSerialized]
    public ulong lastGrowthBytes;

    /// <summary>
    /// Free memory the last check worked with, in bytes.
    /// </summary>
    [NonSerialized]
    public ulong lastCommitAvailableBytes;

    /// <summary>
    /// The reserve the last check kept clear, in bytes.
    /// </summary>
    [NonSerialized]
    public ulong lastReserveBytes;

    /// <summary>
    /// Test seam: when above zero, MemoryRefusal uses this figure (megabytes) as the
    /// "free" memory instead of asking the operating system. Always 0 in normal use.
    /// </summary>
    [NonSerialized]
    public int simulatedFreeMb;

    /// <summary>Fired once per attempt, pass or fail.</summary>
    public event Action<bool, string> OnResizeFinished;

    /// <summary>Pixel data held across a rebuild.</summary>
    private CanvasPixelSnapshot snapshot;
    private CanvasSessionState sessionState;

    /// <summary>
    /// Everything that decides how the paint reads, as opposed to what is on it. Captured
    /// before the teardown and restored after the rebuild, so the resized canvas looks like
    /// the one it replaced.
    /// </summary>
    public ModelLookState lookState;

    /// <summary>True once the current run has reported its own result, so a failure path cannot report twice.</summary>
    private bool reportedThisRun;

    // --- Reading the current state back

    /// <summary>Returns every submesh's current resolution, in index order.</summary>
    public List<Vector2Int> GetCurrentSizes()
    {
        List<Vector2Int> sizes = new();
        // Empty when the engine is not painting; callers then plan nothing and report no growth.
        if (paintEngine == null || !paintEngine.isPainting)
            return sizes;

        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
            sizes.Add(paintEngine.GetSubmeshResolution(i));

        return sizes;
    }

    /// <summary>The largest single dimension of any submesh, or 0 when there is no canvas.</summary>
    public int GetCurrentLongEdge()
    {
        List<Vector2Int> sizes = GetCurrentSizes();
        int longest = 0;
        for (int i = 0; i < sizes.Count; i++)
        {
            if (sizes[i].x > longest) longest = sizes[i].x;
            if (sizes[i].y > longest) longest = sizes[i].y;
        }
        return longest;
    }

    /// <summary>True when every submesh shares one resolution.</summary>
    public bool IsUniform()
    {
        List<Vector2Int> sizes = GetCurrentSizes();
        // An empty or single-submesh canvas counts as uniform.
        for (int i = 1; i < sizes.Count; i++)
        {
            if (sizes[i] != sizes[0])
                return false;
        }
        return true;
    }

    // --- Memory guard

    /// <summary>
    /// Returns a reason the rebuild would not fit in memory, or null when it fits or when
    /// the guard cannot tell. "Cannot tell" never blocks a resize: a figure the operating
    /// system did not give, or the disabled switch, both mean go ahead.
    /// </summary>
    /// <param name="targetLongEdge">The long edge being asked for.</param>
    /// <param name="materialIndex">The one material a per-material resize would change,
    /// <see cref="RaiseAllIndex"/> to raise every canvas, or -1 when the whole canvas is
    /// being sized.</param>
    public string MemoryRefusal(int targetLongEdge, int materialIndex)
    {
        // Cleared first so an early null return does not leave the last attempt's growth figure in
        // place.
        lastGrowthBytes = 0;
        if (!memoryGuard)
            return null;

        SystemMemoryInfo.Refresh();
        bool simulated = simulatedFreeMb > 0;
        // When the operating system gives no hard commit limit, the guard cannot judge and lets
        // the resize go ahead.
        if (!simulated && (!SystemMemoryInfo.supported || !SystemMemoryInfo.commitIsHardLimit))
            return null;

        List<Vector2Int> plan = PlanSizes(targetLongEdge, materialIndex);
        List<Vector2Int> current = GetCurrentSizes();
        double planPixels = 0;
        double currentPixels = 0;
        // Summed as double so large canvases do not overflow int, for example 8192 x 8192 is
        // 67,108,864 pixels per submesh.
        if (plan != null) for (int i = 0; i < plan.Count; i++) planPixels += (double)plan[i].x * plan[i].y;
        if (current != null) for (int i = 0; i < current.Count; i++) currentPixels += (double)current[i].x * current[i].y;

        double growthPixels = planPixels - currentPixels;
        // A shrink or same-size plan never needs extra memory, so it always passes.
        if (growthPixels <= 0)
            return null;

        // For example growing one 2048 square canvas to 4096 adds 12,582,912 pixels; at 80 bytes
        // each that is about 1,006,632,960 bytes.
        lastGrowthBytes = (ulong)(growthPixels * bytesPerCanvasPixel);
        lastCommitAvailableBytes = simulated
            ? (ulong)simulatedFreeMb * 1048576ul
            : SystemMemoryInfo.availableCommitBytes;
        // The default 1.5 GB reserve is 1,610,612,736 bytes, added on top of the growth before
        // comparing with free memory.
        ulong reserveBytes = (ulong)(memoryReserveGb * 1024 * 1024 * 1024);

        lastReserveBytes = reserveBytes;
        // Free memory must be strictly larger than growth plus reserve; equal is refused.
        if (lastCommitAvailableBytes > lastGrowthBytes + reserveBytes)
            return null;

        return "Not enough memory for that size: it needs about " + SystemMemoryInfo.Format(lastGrowthBytes)
            + " more and only " + SystemMemoryInfo.Format(lastCommitAvailableBytes) + " is free. Close other"
            + " programs or pick a smaller size.";
    }

    /// <summary>
    /// Returns a reason the resize cannot run right now, or null when it can.
    /// Used to keep the sheet's perform button honest as well as to refuse a run.
    /// </summary>
    public string RefusalReason()
    {
        if (busy)
            return "A resize is already running.";
        if (paintEngine == null || layerManager == null)
            return "Canvas resizing is not wired up.";
        if (!paintEngine.isPainting)
            return "Open a model and start painting first.";
        if (!layerManager.HasLayers())
            return "There is no paint canvas to resize yet.";
        // Checked here as well as in Capture, so the sheet's button reflects it before a run
        // starts.
        if (paintEngine.GetSubmeshCount() <= 0)
            return "This model has no paintable parts.";
        if (CurrentModel() == null)
            return "JalnoNor has lost track of the loaded model.";

        return null;
    }

    /// <summary>True when a resize would be accepted right now.</summary>
    public bool CanResize()
    {
        return RefusalReason() == null;
    }

    // --- Planning

    /// <summary>
    /// The resolutions a request turns into, index for index with the current canvas.
    /// </summary>
    public List<Vector2Int> PlanSizes(int targetLongEdge, int materialIndex = -1)
    {
        return PlanMaterialSizes(GetCurrentSizes(), targetLongEdge, materialIndex);
    }

    /// <summary>
    /// The long edge of the largest canvas.
    /// </summary>
    public int GetLargestLongEdge()
    {
        return GetCurrentLongEdge();
    }

    /// <summary>
    /// Plans new resolutions from the given ones. Each resized canvas is scaled so its longer
    /// side becomes the target while keeping its proportion; a canvas with no known size
    /// becomes a square of the target. A material index of 0 or more resizes only that
    /// material and echoes every other size unchanged. <see cref="RaiseAllIndex"/> leaves
    /// canvases already at or above the target untouched. -1 resizes every canvas.
    /// </summary>
    public static List<Vector2Int> PlanMaterialSizes(List<Vector2Int> current, int targetLongEdge, int materialIndex = -1)
    {
        List<Vector2Int> plan = new();
        // A target of 0 or below is treated as 1 so the scale never divides into nothing.
        int edge = Mathf.Max(1, targetLongEdge);
        for (int i = 0; i < current.Count; i++)
        {
            Vector2Int size = current[i];
            if (materialIndex >= 0 && i != materialIndex)
            {
                plan.Add(size);
            }
            else if (materialIndex == RaiseAllIndex && size.x > 0 && size.y > 0 && Mathf.Max(size.x, size.y) >= edge)
            {
                plan.Add(size);
            }
            else if (size.x <= 0 || size.y <= 0)
            {
                plan.Add(new Vector2Int(edge, edge));
            }
            else
            {
                int longest = Mathf.Max(size.x, size.y);
                // Keeps the proportion, for example 2048 x 1024 with a target of 4096 scales by 2
                // to 4096 x 2048.
                float scale = (float)edge / longest;
                // Rounded and held at least 1, so a very thin canvas never plans a zero-width
                // side.
                int width = Mathf.Max(1, Mathf.RoundToInt(size.x * scale));
                int height = Mathf.Max(1, Mathf.RoundToInt(size.y * scale));
                plan.Add(new Vector2Int(width, height));
            }
        }
        return plan;
    }

    /// <summary>True when the plan would throw away resolution somewhere.</summary>
    public bool WouldLoseDetail(int targetLongEdge, int materialIndex = -1)
    {
        List<Vector2Int> current = GetCurrentSizes();
        List<Vector2Int> plan = PlanSizes(targetLongEdge, materialIndex);
        for (int i = 0; i < current.Count && i < plan.Count; i++)
        {
            // A canvas counts as losing detail when either side gets smaller, even if the other
            // grows.
            if (plan[i].x >= current[i].x && plan[i].y >= current[i].y)
                continue;

            return true;
        }
        return false;
    }

    /// <summary>
    /// True when the plan reproduces every canvas exactly, so rebuilding would do nothing.
    /// </summary>
    public bool WouldChangeNothing(int targetLongEdge, int materialIndex = -1)
    {
        List<Vector2Int> current = GetCurrentSizes();
        List<Vector2Int> plan = PlanSizes(targetLongEdge, materialIndex);
        // With no canvas the answer is false, so an empty session is never reported as a no-op.
        if (current.Count != plan.Count || current.Count == 0)
            return false;

        for (int i = 0; i < current.Count; i++)
        {
            if (current[i] != plan[i])
                return false;
        }
        return true;
    }

    // --- The rebuild

    /// <summary>
    /// Starts a resize: rebuilds the paint canvas at the new resolutions.
    /// </summary>
    /// <param name="targetLongEdge">The long edge asked for.</param>
    /// <param name="materialIndex">A submesh index to resize only that material,
    /// <see cref="RaiseAllIndex"/> to raise every canvas to at least the long edge, or -1 to
    /// resize every canvas.</param>
    public bool BeginResize(int targetLongEdge, int materialIndex = -1)
    {
        // Anything below RaiseAllIndex, or an index past the last submesh, is refused before the
        // general checks.
        if (materialIndex < RaiseAllIndex || (paintEngine != null && materialIndex >= paintEngine.GetSubmeshCount()))
        {
            Finish(false, "Select a material before resizing.");
            return false;
        }

        string refusal = RefusalReason();
        if (refusal != null)
        {
            Finish(false, refusal);
            return false;
        }

        if (targetLongEdge <= 0)
        {
            Finish(false, "That is not a texture size.");
            return false;
        }

        // Runs after the other refusals and before anything is captured, so a memory refusal
        // leaves the canvas untouched.
        string memory = MemoryRefusal(targetLongEdge, materialIndex);
        if (memory != null)
        {
            Debug.LogWarning("[CanvasResizer] refused: " + memory);
            MemoryWarningWindow.Report(
                "Not enough memory to upscale the canvas to " + targetLongEdge + "px.",
                "Did not upscale any of the surfaces. Every canvas is still the size it was.",
                (long)(lastGrowthBytes + lastReserveBytes), (long)lastCommitAvailableBytes,
                "Need includes " + SystemMemoryInfo.Format(lastReserveBytes) + " kept free so the app cannot crash. Close other programs or pick a smaller size.");
            Finish(false, memory);
            return false;
        }

        lastRequestedLongEdge = targetLongEdge;
        // Set before the routine starts, so it reflects the request even if the rebuild later
        // fails.
        StartCoroutine(ResizeRoutine(targetLongEdge, materialIndex));
        return true;
    }

    private IEnumerator ResizeRoutine(int targetLongEdge, int materialIndex)
    {
        busy = true;
        reportedThisRun = false;
        float startedAt = Time.realtimeSinceStartup;

        bool completed = false;
        bool tornDown = false;

        try
        {
            GameObject model = CurrentModel();
            // The plan and before-sizes are read while the old canvas still exists; after
            // ClearPaint they could not be read.
            List<Vector2Int> plan = PlanSizes(targetLongEdge, materialIndex);
            List<Vector2Int> before = GetCurrentSizes();

            // The pixels must be copied before ClearPaint, because the old render textures do not
            // survive the teardown.
            snapshot = gameObject.AddComponent<CanvasPixelSnapshot>();
            if (!snapshot.Capture(paintEngine, layerManager, channelLayers, out string error))
            {
                Finish(false, error);
                yield break;
            }

            sessionState = gameObject.AddComponent<CanvasSessionState>();
            sessionState.Capture(paintEngine, paintMask, transparencyMask, submeshVisibility, robloxAvatar, robloxR15Avatar, polytoriaAvatar, robloxDynamicHead);

            int layerCount = snapshot.layers.Count;
            int activeLayer = snapshot.activeLayerIndex;

            lookState = GetComponent<ModelLookState>();
            if (lookState == null)
                lookState = gameObject.AddComponent<ModelLookState>();
            lookState.Capture(paintEngine);

            paintEngine.ClearPaint();
            // Set right after ClearPaint so the finally block knows undo history and look state
            // need restoring on any exit path after this point.
            tornDown = true;
            // One frame lets the teardown settle before checking the model and reattaching.
            yield return null;

            // If the importer now holds a different model the captured pixels do not belong to it,
            // so nothing is restored.
            if (model == null || CurrentModel() != model)
            {
                Finish(false, "The model changed while the canvas was being rebuilt, so the resize was abandoned. Nothing was applied.");
                yield break;
            }

            // The planned sizes must be in place before AttachToModel, which builds the canvas
            // from them.
            paintEngine.nextCanvasSizes.Clear();
            for (int i = 0; i < plan.Count; i++)
                paintEngine.nextCanvasSizes.Add(plan[i]);
            paintEngine.AttachToModel(model);
            if (lookState != null)
                lookState.Restore();

            // Wait for the rebuilt canvas to come back, rather than for a fixed number of frames.
            float deadline = Time.realtimeSinceStartup + Mathf.Max(2f, rebuildTimeoutSeconds);
            while (Time.realtimeSinceStartup < deadline)
            {
                if (layerManager.HasLayers() && paintEngine.GetSubmeshCount() > 0)
                    break;

                yield return null;
            }

            // Only layers are checked after the wait; a missing canvas ends the run here and the
            // finally block still releases the captures.
            if (!layerManager.HasLayers())
            {
                Finish(false, "The paint canvas did not come back in time, so nothing was resized. Your work is still in the project file if you saved it.");
                yield break;
            }

            // The uploads below are housekeeping, not user edits, so they must not register as
            // undoable actions. Recording is enabled again by the finally block.
            paintEngine.SetUndoRecordingEnabled(false);

            // Albedo layers first, so the layer count and the new paint managers exist before
            // channel stacks are written.
            RestoreAlbedoLayers(snapshot, layerCount, activeLayer);

            // One frame between the albedo and channel restores lets the albedo uploads land
            // first.
            yield return null;

            // Albedo alone is not the whole canvas: the PBR channel stacks are freed by the
            // teardown too and are put back here.
            int channelLayersRestored = RestoreChannelLayers(snapshot);

            // Masks, visibility and avatar state are restored after both pixel restores.
            sessionState.Restore(paintEngine, paintMask, transparencyMask, submeshVisibility, robloxAvatar, robloxR15Avatar, polytoriaAvatar, robloxDynamicHead);

            // Record the size the canvas was built at.
            paintEngine.builtPaintResolution = UniformSquareSize(plan);

            lastDurationSeconds = Time.realtimeSinceStartup - startedAt;
            completed = true;
            Finish(true, DescribeResult(before, plan, layerCount, channelLayersRestored));
        }
        finally
        {
            // Re-arm recording on every exit path, including an exception out of one of the
            // restore steps. The undo history refers to the canvas the rebuild threw away, so
            // it is cleared with it.
            if (tornDown && paintEngine != null)
            {
                // Cleared before recording is turned back on, so no entry refers to the discarded
                // canvas.
                paintEngine.ClearUndoHistory();
                paintEngine.SetUndoRecordingEnabled(true);
            }

            if (tornDown && lookState != null)
                lookState.RestoreNowAndLater();

            // Captured images are destroyed on every exit path, success or failure.
            ReleaseCaptures();

            busy = false;
            // Only reports when nothing else did, so an early Finish with its own message is not
            // overwritten.
            if (!completed && !reportedThisRun)
            {
                Finish(false, "The resize stopped part way through. Check the console, and reopen your last saved project if the model looks wrong.");
            }
        }
    }

    /// <summary>
    /// Restores the albedo stack to the snapshot's layer count and images.
    /// </summary>
    public void RestoreAlbedoLayers(CanvasPixelSnapshot snap, int layerCount, int activeLayer)
    {
        // At least one layer, so the restored images have somewhere to go.
        int target = Mathf.Max(1, layerCount);

        int guard = 0;
        while (layerManager.GetLayerCount() < target && guard++ < 256)
            layerManager.AddLayer();

        guard = 0;
        while (layerManager.GetLayerCount() > target && guard++ < 256)
            layerManager.RemoveLayer(layerManager.GetLayerCount() - 1);

        // Names, opacity, blend mode and visibility only go to layers that exist on both sides.
        for (int l = 0; l < snap.layers.Count && l < layerManager.GetLayerCount(); l++)
        {
            ModelSnapshotLayer layer = snap.layers[l];
            if (layer == null)
                continue;

            layerManager.RenameLayer(l, layer.name);
            layerManager.SetLayerOpacity(l, layer.opacity);
            layerManager.SetLayerBlendingMode(l, layer.blendingMode);
            layerManager.SetLayerVisible(l, layer.visible);
        }

        // Only the submeshes both the snapshot and the rebuilt canvas have.
        int copy = Mathf.Min(snap.submeshCount, paintEngine.GetSubmeshCount());

        for (int s = 0; s < copy; s++)
        {
            for (int l = 0; l < snap.layers.Count; l++)
            {
                Texture2D image = snap.GetImage(l, s);

                if (image == null)
                    continue;

                layerManager.SetSubmeshLayerTexture(s, l, image);
            }
        }

        // Clamped because the restored stack can be shorter than the captured active index.
        int activeIndex = Mathf.Clamp(activeLayer, 0, Mathf.Max(0, layerManager.GetLayerCount() - 1));
        layerManager.SetActiveLayer(activeIndex);
    }

    /// <summary>
    /// Rebuilds the ChannelLayerManager's channel stacks on every restored submesh from the
    /// snapshot. Returns the number of (submesh, channel) stacks restored.
    ///
    /// <para>Runs after <see cref="RestoreAlbedoLayers"/>, once the new paint manager exists.</para>
    /// </summary>
    public int RestoreChannelLayers(CanvasPixelSnapshot snap)
    {
        if (channelLayers == null || snap.channelLayers.Count == 0)
            return 0;

        // Bucket captured records with an image by submesh+channel.
        Dictionary<string, List<CanvasChannelRecord>> buckets = new();
        for (int i = 0; i < snap.channelLayers.Count; i++)
        {
            CanvasChannelRecord record = snap.channelLayers[i];
            // Records without an image are left out, so a bucket's lowest layerIndex may no longer
            // be 0 and the stack is then skipped.
            if (record == null || record.image == null)
                continue;

            // Key is submesh and channel number joined, for example submesh 2 channel 3 gives
            // "2:3".
            string key = record.submesh + ":" + (int)record.channel;
            if (!buckets.ContainsKey(key))
                buckets[key] = new List<CanvasChannelRecord>();
            buckets[key].Add(record);
        }

        int restoredChannels = 0;

        foreach (KeyValuePair<string, List<CanvasChannelRecord>> kvp in buckets)
        {
            List<CanvasChannelRecord> records = kvp.Value;

            // The base layer must be present. If the snapshot for this channel has no record
            // at layerIndex 0 with an image, the stack cannot be restored faithfully, so the
            // channel is skipped.
            records.Sort((CanvasChannelRecord a, CanvasChannelRecord b) => a.layerIndex.CompareTo(b.layerIndex));

            CanvasChannelRecord base0 = records[0];
            // Without a base image at index 0 the stack cannot be rebuilt in order, so the whole
            // channel is skipped.
            if (base0.layerIndex != 0)
                continue;

            int submesh = base0.submesh;
            PaintChannel channel = base0.channel;

            XDPaint.PaintManager manager = paintEngine.GetPaintManagerByIndex(submesh);
            if (manager == null || !manager.Initialized)
                continue;

            // Make sure the per-channel layer manager exists.
            if (paintEngine.EnsureChannelManager(manager, channel) == null)
                continue;

            // Replace base layer (index 0) texture.
            channelLayers.SetLayerTexture(submesh, channel, 0, base0.image);

            // Ensure stack depth covers the highest layer index, then write upper
            // layers.
            int maxIndex = records[records.Count - 1].layerIndex;
            // Depth is the highest captured index plus one, so gaps left by skipped layers still
            // have a slot.
            channelLayers.EnsureStackDepth(submesh, channel, maxIndex + 1);
            for (int i = 0; i < records.Count; i++)
            {
                CanvasChannelRecord record = records[i];
                if (record.layerIndex == 0)
                    continue;
                if (record.image == null)
                    continue;

                channelLayers.SetLayerTexture(submesh, channel, record.layerIndex, record.image);
            }

            // Restore per-layer name, opacity and visibility, so each layer gets the exact
            // state it had at snapshot time.
            for (int i = 0; i < records.Count; i++)
            {
                CanvasChannelRecord record = records[i];
                // Skips records whose index the rebuilt stack does not have.
                if (!channelLayers.IsValidIndex(submesh, channel, record.layerIndex))
                    continue;

                channelLayers.RenameLayer(submesh, channel, record.layerIndex, record.name);
                channelLayers.SetLayerOpacity(submesh, channel, record.layerIndex, record.opacity);

                // Visibility can only be toggled, so toggle it only when the state differs.
                bool currentVisible = channelLayers.IsLayerVisible(submesh, channel, record.layerIndex);
                if (currentVisible != record.visible)
                    channelLayers.ToggleVisibility(submesh, channel, record.layerIndex);
            }

            // Restore active layer index for the (submesh, channel) pair so the
            // paint brush targets the layer the user had selected at snapshot
            // time.
            int chosen = Mathf.Clamp(base0.activeIndex, 0, Mathf.Max(0, channelLayers.GetLayerCount(submesh, channel) - 1));
            channelLayers.SetActiveLayer(submesh, channel, chosen);

            // Recomposite so the model shows the restored stack.
            channelLayers.Recomposite(submesh, channel);

            restoredChannels++;
        }

        return restoredChannels;
    }

    private GameObject CurrentModel()
    {
        // Falls back to the app manager's importer only when the direct importer has no model.
        if (modelImporter != null && modelImporter.currentModel != null)
            return modelImporter.currentModel;

        if (appManager != null && appManager.modelImporter != null)
            return appManager.modelImporter.currentModel;

        return null;
    }

    /// <summary>
    /// The common size when the plan is uniform and square, or 0 otherwise. Used to record the
    /// committed paint resolution.
    /// </summary>
    private static int UniformSquareSize(List<Vector2Int> plan)
    {
        if (plan == null || plan.Count == 0)
            return 0;

        Vector2Int first = plan[0];
        if (first.x != first.y)
            return 0;

        for (int i = 1; i < plan.Count; i++)
        {
            if (plan[i] != first)
                return 0;
        }

        return first.x;
    }

    private static string DescribeResult(List<Vector2Int> before, List<Vector2Int> after, int layerCount, int channelsRestored)
    {
        string first = DescribeSizes(before);
        string second = DescribeSizes(after);

        string content = "Canvas resized from " + first + " to " + second + ", carrying " + layerCount + (layerCount == 1 ? " layer" : " layers");
        if (channelsRestored > 0)
            content = content + " and " + channelsRestored + (channelsRestored == 1 ? " PBR channel" : " PBR channels");

        content += " across. Undo history was cleared.";
        return content;
    }

    /// <summary>
    /// One size when every canvas shares it, otherwise the largest edge of any canvas.
    /// </summary>
    private static string DescribeSizes(List<Vector2Int> sizes)
    {
        if (sizes == null || sizes.Count == 0)
            return "nothing";

        bool uniform = true;
        for (int i = 1; i < sizes.Count; i++)
        {
            if (sizes[i] != sizes[0])
            {
                uniform = false;
                break;
            }
        }

        if (uniform)
            return sizes[0].x + " x " + sizes[0].y;

        int longest = 0;
        for (int i = 0; i < sizes.Count; i++)
        {
            if (sizes[i].x > longest) longest = sizes[i].x;
            if (sizes[i].y > longest) longest = sizes[i].y;
        }

        return "mixed sizes up to " + longest + "px";
    }

    private void ReleaseCaptures()
    {
        if (snapshot != null)
        {
            snapshot.Release();
            Destroy(snapshot);
            snapshot = null;
        }

        if (sessionState != null)
        {
            sessionState.Release();
            Destroy(sessionState);
            sessionState = null;
        }
    }

    private void Finish(bool succeeded, string message)
    {
        // Marks the run as reported so the finally block does not add a second failure message.
        reportedThisRun = true;
        lastSucceeded = succeeded;
        lastMessage = message;

        if (succeeded)
            Debug.Log("[CanvasResizer] " + message);
        else
            Debug.LogWarning("[CanvasResizer] " + message);

        if (OnResizeFinished != null)
            OnResizeFinished(succeeded, message);
    }

    void OnDestroy()
    {
        // Releases any captures still held if the resizer is destroyed mid-run.
        ReleaseCaptures();
    }
}
