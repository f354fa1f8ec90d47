using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;
using XDPaint.Core.Layers;
using XDPaint.States;

// Before/after tile packages for a finished stroke.
//
// Commit copies the whole layer (one cheap GPU copy), dispatches a GPU diff
// against the stroke snapshot and starts an async flag readback - no CPU
// decode on the stroke path. When a flag arrives (next frame or two), the
// record converts itself from the per-tile flags and the tile atlas pool.
//
// Anything this can't safely own - unsupported platform, odd texture, tiny
// layer, shader error - is left to the existing full-image undo, untouched.
// A diff that says "almost everything changed" keeps the full images
// (see TileChangeRecord.EnterFullMode).
// Attach to the same GameObject as PaintEngine.
public class TileHistory : MonoBehaviour
{
    public static TileHistory Instance;

    public bool useTileHistory = true;
    public int tileSize = 128;        // comparison/storage grid; snapped to a multiple of 8
    public float fullModeFraction = 0.9f; // past this share of tiles dirty, keep full images
    public int maxPending = 12;       // unresolved strokes before we force-complete the oldest
    public int maxPendingFrames = 30; // give up waiting for a readback after this many frames

    public bool logConversions;
    public bool supported;
    public bool flipY;                // readback rows come back flipped (see EnsureProbed)
    public string status = "not probed";

    // Counters for the perf probe / logs.
    public int recordsCommitted;
    public int recordsConverted;
    public int recordsFullMode;
    public int forcedSyncCompletions;
    public int legacyFallbacks;
    public long lastChangedTiles;
    public long lastTotalTiles;

    private ComputeShader diffShader;
    private int kernel = -1;
    private int anyKernel = -1;
    private bool probed;

    private class PendingDiff
    {
        public TileChangeRecord record;
        public ComputeBuffer flags;
        public AsyncGPUReadbackRequest request;
        public int frame;
        public int tilesX, tilesY;
    }
    private readonly List<PendingDiff> pendingDiffs = new List<PendingDiff>();
    private readonly List<ComputeBuffer> freeBuffers = new List<ComputeBuffer>();
    /// <summary>
    /// Grown on demand and never shrunk, so it always holds at least the largest tile count seen;
    /// only its first `tiles` entries are uploaded, and they stay zero because nothing writes into
    /// it.
    /// </summary>
    private uint[] zeroFlags = new uint[0];

    // Flag buffers are tiny and there is usually exactly one in flight, so a
    // size-keyed free list avoids a CreateBuffer + Release per stroke.
    private ComputeBuffer RentBuffer(int count)
    {
        // The first spare with exactly the requested element count is reused; a buffer of any
        // other size is left in the list and a new one is created.
        for (int i = 0; i < freeBuffers.Count; i++)
        {
            if (freeBuffers[i] != null && freeBuffers[i].count == count)
            {
                ComputeBuffer b = freeBuffers[i];
                freeBuffers.RemoveAt(i);
                return b;
            }
        }
        return new ComputeBuffer(count, 4);
    }

    private void ReturnBuffer(ComputeBuffer b)
    {
        if (b == null)
        {
            return;
        }
        // Keep only a handful of spare buffers; past that just release.
        if (freeBuffers.Count >= 8)
        {
            b.Release();
            return;
        }
        freeBuffers.Add(b);
    }

    /// <summary>
    /// Last one awake wins; OnDestroy clears the static only if it still points here.
    /// </summary>
    void Awake()
    {
        Instance = this;
    }

    // Probe as soon as the scene is live so device facts are in the first
    // strokes' logs.
    void Start()
    {
        EnsureProbed();
    }

    /// <summary>
    /// Readbacks still in flight lose their buffers here, and their records stay pending with full
    /// images.
    /// </summary>
    void OnDestroy()
    {
        for (int i = 0; i < pendingDiffs.Count; i++)
        {
            if (pendingDiffs[i].flags != null)
            {
                pendingDiffs[i].flags.Release();
            }
        }
        pendingDiffs.Clear();
        for (int i = 0; i < freeBuffers.Count; i++)
        {
            if (freeBuffers[i] != null)
            {
                freeBuffers[i].Release();
            }
        }
        freeBuffers.Clear();
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // True if delta history can bracket edits to this render texture.
    public bool CanHandle(RenderTexture rt)
    {
        if (!useTileHistory || rt == null || !rt.IsCreated())
        {
            return false;
        }
        EnsureProbed();
        if (!supported)
        {
            return false;
        }
        // MSAA targets and anything exotic keep the existing full-image path.
        if (rt.antiAliasing > 1 || rt.dimension != TextureDimension.Tex2D)
        {
            return false;
        }
        // A layer under 8 px in either direction cannot fill one 8x8 thread group of the diff, so
        // it stays with full-image undo.
        if (rt.width < 8 || rt.height < 8)
        {
            return false;
        }
        return true;
    }

    // One-time self-test: device capabilities, the diff shader and readback row order.
    public void EnsureProbed()
    {
        // The probe runs once per component, even when it failed; a later call never retries, so
        // `supported` keeps the first result.
        if (probed)
        {
            return;
        }
        probed = true;
        supported = false;
        if (!SystemInfo.supportsComputeShaders)
        {
            status = "no compute shaders";
            return;
        }
        if (!SystemInfo.supportsAsyncGPUReadback)
        {
            status = "no async readback";
            return;
        }
        if ((SystemInfo.copyTextureSupport & CopyTextureSupport.Basic) == 0)
        {
            status = "no CopyTexture";
            return;
        }
        diffShader = Resources.Load<ComputeShader>("TileDiff");
        if (diffShader == null)
        {
            status = "Resources/TileDiff.compute missing";
            return;
        }
        kernel = diffShader.FindKernel("CSMain");
        if (kernel < 0)
        {
            status = "TileDiff kernel missing";
            return;
        }
        // The empty test is optional: without this kernel IsTextureEmpty always answers false and
        // strokes still work.
        anyKernel = diffShader.HasKernel("CSAnyNonZero") ? diffShader.FindKernel("CSAnyNonZero") : -1;

        RenderTexture before = null;
        RenderTexture after = null;
        Texture2D src = null;
        ComputeBuffer buf = null;
        try
        {
            // 8x16 RGBA32 with one red stripe: one tile column, two rows.
            src = new Texture2D(8, 16, TextureFormat.RGBA32, false, true);
            Color32[] pixels = new Color32[8 * 16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(0, 0, 0, 0);
            }
            // Pixel row 0 is the first row uploaded, so on a correct device only flag 0 (tile row
            // 0) may be set; flag 1 set alone means readback rows run bottom-up.
            for (int x = 0; x < 8; x++)
            {
                pixels[x] = new Color32(255, 0, 0, 255); // row 0 only
            }
            src.SetPixels32(pixels);
            src.Apply(false, false);

            RenderTextureDescriptor desc = new RenderTextureDescriptor(8, 16, RenderTextureFormat.ARGB32, 0);
            desc.sRGB = false;
            before = new RenderTexture(desc);
            before.Create();
            after = new RenderTexture(desc);
            after.Create();
            // A byte copy, not a Blit, so the probe sees the same row order that CopyTexture gives
            // the stroke path.
            Graphics.CopyTexture(src, 0, 0, after, 0, 0);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = before;
            GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));
            RenderTexture.active = prev;

            buf = new ComputeBuffer(2, 4);
            buf.SetData(new uint[2]);
            diffShader.SetTexture(kernel, "_Before", before);
            diffShader.SetTexture(kernel, "_After", after);
            diffShader.SetBuffer(kernel, "_Flags", buf);
            diffShader.SetInt("_Width", 8);
            diffShader.SetInt("_Height", 16);
            diffShader.SetInt("_TileSize", 8);
            diffShader.SetInt("_TilesX", 1);
            // One group across and two down with a tile size of 8 gives exactly one flag per 8x8
            // half of the 8x16 image.
            diffShader.Dispatch(kernel, 1, 2, 1);
            uint[] got = new uint[2];
            buf.GetData(got);
            // Both flags set, or both clear, means the shader compares wrongly, so tile history
            // stays off rather than guessing the orientation.
            if (got[0] != 0 && got[1] == 0)
            {
                flipY = false;
                supported = true;
                status = "ok";
            }
            else if (got[0] == 0 && got[1] != 0)
            {
                flipY = true;
                supported = true;
                status = "ok (rows flipped)";
            }
            else
            {
                status = "probe failed (" + got[0] + "," + got[1] + ")";
            }
        }
        catch (Exception e)
        {
            status = "probe exception: " + e.Message;
            supported = false;
        }
        finally
        {
            if (buf != null)
            {
                buf.Release();
            }
            // These are plain `new` RenderTextures, not temporaries, so they are released and
            // destroyed here rather than returned to a pool.
            if (before != null) { before.Release(); Destroy(before); }
            if (after != null) { after.Release(); Destroy(after); }
            if (src != null)
            {
                Destroy(src);
            }
        }
        Debug.Log("[TileHistory] " + status + (supported
            ? ", tile " + tileSize + " px"
            : " - strokes use full-image undo"));
    }

    // Stroke just finished. preStroke is the layer's pre-stroke texture.
    // Returns true if tile history now owns this step.
    public bool CommitStroke(PaintManager pm, ILayer layer, RenderTexture preStroke)
    {
        if (pm == null || layer == null || preStroke == null)
        {
            return false;
        }
        RenderTexture rt = layer.RenderTexture;
        if (!CanHandle(rt))
        {
            legacyFallbacks++;
            return false;
        }
        // The diff compares the two images texel by texel, so any change in size or format sends
        // the step to full-image undo.
        if (preStroke.width != rt.width || preStroke.height != rt.height ||
            preStroke.graphicsFormat != rt.graphicsFormat)
        {
            legacyFallbacks++;
            return false;
        }
        StatesController states = pm.StatesController as StatesController;
        if (states == null || !states.IsEnabled)
        {
            legacyFallbacks++;
            return false;
        }

        // Keep the whole-layer after image. Copy FROM the layer TO a fresh
        // temporary - never take ownership of the layer's own texture
        // (XDPaint keeps writing into that one).
        RenderTexture full = RenderTexture.GetTemporary(rt.descriptor);
        Graphics.CopyTexture(rt, 0, 0, full, 0, 0);

        TileChangeRecord rec = new TileChangeRecord();
        rec.entity = layer;
        rec.target = rt;
        rec.width = rt.width;
        rec.height = rt.height;
        rec.format = rt.graphicsFormat;
        // Integer math snaps down to a multiple of 8 with a floor of 8, e.g. 100 -> 96 and 5 -> 8,
        // so a tile is always a whole number of 8x8 groups.
        rec.tileSize = Mathf.Max(8, tileSize / 8 * 8);
        rec.pending = true;
        rec.fullBefore = preStroke;
        rec.fullAfter = full;
        // The full images count against the pending budget until the record converts; a record
        // that goes the legacy way releases the charge in DoDispose.
        rec.pendingCharged = PaintHistoryBudget.BytesOf(preStroke) + PaintHistoryBudget.BytesOf(full);
        PaintHistoryBudget.ChargePending(rec.pendingCharged);

        if (!states.AddRegionState(rec))
        {
            // The states controller declined; leave the step to the full-image undo.
            rec.fullBefore = null;
            rec.DoDispose();
            legacyFallbacks++;
            return false;
        }
        recordsCommitted++;
        // The diff starts only after the states controller accepts the record, so a declined step
        // never leaves a readback behind.
        StartDiff(rec);
        return true;
    }

    private void StartDiff(TileChangeRecord rec)
    {
        int ts = rec.tileSize;
        // Rounded up, so edge tiles are partial: a 1000x600 layer at 128 px gives 8x5 = 40 tiles.
        int tilesX = (rec.width + ts - 1) / ts;
        int tilesY = (rec.height + ts - 1) / ts;
        int tiles = tilesX * tilesY;
        ComputeBuffer flags = null;
        try
        {
            flags = RentBuffer(tiles);
            if (zeroFlags.Length < tiles)
            {
                zeroFlags = new uint[tiles];
            }
            // Flags are cleared before every dispatch because a reused buffer still holds the last
            // stroke's results.
            flags.SetData(zeroFlags, 0, 0, tiles);
            diffShader.SetTexture(kernel, "_Before", rec.fullBefore);
            diffShader.SetTexture(kernel, "_After", rec.fullAfter);
            diffShader.SetBuffer(kernel, "_Flags", flags);
            diffShader.SetInt("_Width", rec.width);
            diffShader.SetInt("_Height", rec.height);
            diffShader.SetInt("_TileSize", ts);
            diffShader.SetInt("_TilesX", tilesX);
            // Threads are dispatched per pixel in 8x8 groups, not per tile; the shader maps each
            // pixel to its tile flag.
            diffShader.Dispatch(kernel, (rec.width + 7) / 8, (rec.height + 7) / 8, 1);

            PendingDiff p = new PendingDiff();
            p.record = rec;
            p.flags = flags;
            p.request = AsyncGPUReadback.Request(flags);
            p.frame = Time.frameCount;
            p.tilesX = tilesX;
            p.tilesY = tilesY;
            pendingDiffs.Add(p);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TileHistory] diff dispatch failed, keeping full images: " + e.Message);
            ReturnBuffer(flags);
            // On failure the record keeps both full images, so undo still works, just without the
            // tile savings.
            rec.EnterFullMode();
            recordsFullMode++;
        }

        // Bound the number of unresolved strokes; completing the oldest one is
        // the forced (synchronous) case the perf probe reports.
        while (pendingDiffs.Count > maxPending)
        {
            CompleteOldest(true);
        }
    }

    void Update()
    {
        // Cheap per-frame housekeeping: resolve ready readbacks, expire stale ones.
        int i = 0;
        while (i < pendingDiffs.Count)
        {
            PendingDiff p = pendingDiffs[i];
            // A frame count, not time: at 60 fps the default 30 frames is about half a second
            // before the wait becomes blocking.
            bool stale = (Time.frameCount - p.frame) > maxPendingFrames;
            if (p.request.done || stale || p.record.disposed)
            {
                pendingDiffs.RemoveAt(i);
                // A stale request is still waited on in Finish; only the ones not yet done count
                // as forced.
                Finish(p, stale && !p.request.done);
            }
            else
            {
                i++;
            }
        }
    }

    // Block until every pending stroke has its packages (project save, export).
    public void CompleteAll()
    {
        while (pendingDiffs.Count > 0)
        {
            CompleteOldest(false);
        }
    }

    public int PendingCount { get { return pendingDiffs.Count; } }

    private void CompleteOldest(bool forced)
    {
        if (pendingDiffs.Count == 0)
        {
            return;
        }
        PendingDiff p = pendingDiffs[0];
        // Oldest first keeps records resolving in stroke order.
        pendingDiffs.RemoveAt(0);
        Finish(p, forced && !p.request.done);
    }

    private void Finish(PendingDiff p, bool countForced)
    {
        TileChangeRecord rec = p.record;
        try
        {
            // A record that was undone, dropped or already resolved needs no packages; the finally
            // still returns its buffer.
            if (rec.disposed || !rec.pending)
            {
                return;
            }
            if (!p.request.done)
            {
                p.request.WaitForCompletion();
                if (countForced)
                {
                    forcedSyncCompletions++;
                }
            }
            if (p.request.hasError)
            {
                rec.EnterFullMode();
                recordsFullMode++;
                return;
            }
            var data = p.request.GetData<uint>();
            // The copy is sized from this stroke's grid, because a reused buffer can hold more
            // elements than this layer has tiles.
            uint[] flags = new uint[p.tilesX * p.tilesY];
            int n = Mathf.Min(flags.Length, data.Length);
            for (int k = 0; k < n; k++)
            {
                flags[k] = data[k];
            }
            // flipY comes from the one-time probe and tells the conversion which tile row each
            // flag row maps to.
            rec.ConvertFromFlags(flags, p.tilesX, p.tilesY, flipY,
                                 TileAtlasPool.Instance, fullModeFraction);
            lastChangedTiles = rec.ChangedTiles;
            lastTotalTiles = rec.tilesTotal;
            if (rec.fullMode)
            {
                recordsFullMode++;
            }
            else
            {
                recordsConverted++;
            }
            if (logConversions)
            {
                Debug.Log("[TileHistory] stroke " + rec.ChangedTiles + "/" + rec.tilesTotal +
                          " tiles" + (rec.fullMode ? " (kept full)" : "") +
                          "; " + PaintHistoryBudget.Describe());
            }
        }
        finally
        {
            // The buffer is returned on every path, including early returns and exceptions, so
            // rented buffers never leak.
            ReturnBuffer(p.flags);
        }
    }

    // True if `rt` is entirely transparent. Synchronous: one single-value
    // GPU readback.
    public bool IsTextureEmpty(RenderTexture rt)
    {
        if (rt == null || !rt.IsCreated())
        {
            // Every uncertain case answers false ("not empty"), so callers never discard content
            // on a failed test.
            return false;
        }
        EnsureProbed();
        if (!supported || anyKernel < 0)
        {
            return false;
        }
        if (rt.antiAliasing > 1 || rt.dimension != TextureDimension.Tex2D)
        {
            return false;
        }
        ComputeBuffer buf = null;
        try
        {
            // The empty test uses the same buffer pool as the diff, so a one-element buffer is
            // reused across calls.
            buf = RentBuffer(1);
            uint[] zero = new uint[1];
            buf.SetData(zero);
            diffShader.SetTexture(anyKernel, "_After", rt);
            diffShader.SetBuffer(anyKernel, "_Flags", buf);
            diffShader.SetInt("_Width", rt.width);
            diffShader.SetInt("_Height", rt.height);
            diffShader.Dispatch(anyKernel, (rt.width + 7) / 8, (rt.height + 7) / 8, 1);
            uint[] got = new uint[1];
            // GetData stalls until the GPU finishes the dispatch, so this cost lands on the
            // calling frame.
            buf.GetData(got); // synchronous
            return got[0] == 0;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TileHistory] empty test failed: " + e.Message);
            return false;
        }
        finally
        {
            ReturnBuffer(buf);
        }
    }

    // Whole-texture copy that avoids a full-screen fragment pass where it can;
    // falls back to Blit when the textures don't match. Each call is counted
    // as a full pass for the perf probe.
    public static void CopyFull(RenderTexture src, RenderTexture dst)
    {
        if (src == null || dst == null)
        {
            return;
        }
        // CopyTexture demands identical size, format, sample count and mip layout; any mismatch
        // goes through Blit.
        if ((SystemInfo.copyTextureSupport & CopyTextureSupport.Basic) != 0 &&
            src.width == dst.width &&
            src.height == dst.height &&
            src.graphicsFormat == dst.graphicsFormat &&
            src.antiAliasing == dst.antiAliasing &&
            src.useMipMap == dst.useMipMap)
        {
            if (!src.IsCreated())
            {
                src.Create();
            }
            if (!dst.IsCreated())
            {
                dst.Create();
            }
            Graphics.CopyTexture(src, dst);
        }
        else
        {
            // Mismatched textures need a Blit, not a byte copy.
            Graphics.Blit(src, dst);
        }
        // Both branches are counted, because either one touches every texel.
        if (PaintPerfProbe.Instance != null)
        {
            PaintPerfProbe.CountFullPass(1);
        }
    }

    public string Describe()
    {
        return "tile history " + (useTileHistory ? "ON" : "OFF") + " (" + status + ", tile " + tileSize +
            "): committed " + recordsCommitted + ", tiled " + recordsConverted +
            ", kept full " + recordsFullMode + ", legacy fallbacks " + legacyFallbacks +
            ", forced sync " + forcedSyncCompletions + ", pending now " + pendingDiffs.Count;
    }
}
