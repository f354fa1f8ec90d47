using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using XDPaint.States;

/// <summary>
/// One history step stored as changed tiles. Undo/Redo copy only those tiles back into the target,
/// or the whole before/after frame when the record is pending or in full mode.
/// </summary>
public class TileChangeRecord : RegionChangeRecord
{
    public object entity;
    public RenderTexture target;
    public int width, height;
    public GraphicsFormat format;

    public int tileSize = 128;

    /// <summary>
    /// Pixel rectangles of the changed tiles, in the same order as the before/after slots.
    /// </summary>
    public List<RectInt> rects = new List<RectInt>();

    /// <summary>
    /// pending: the changed tiles have not been extracted yet; before/after exist only as full frames.
    /// </summary>
    public bool pending;
    public bool fullMode; // before/after are kept as full frames
    public bool disposed;

    public RenderTexture fullBefore;
    public RenderTexture fullAfter;

    public List<TileAtlasSlot> beforeSlots = new List<TileAtlasSlot>();
    public List<TileAtlasSlot> afterSlots = new List<TileAtlasSlot>();

    public int tilesTotal;

    /// <summary>
    /// Bytes charged to the history budget by this record.
    /// </summary>
    public long pendingCharged;
    public long fullCharged;
    public long usedCharged;

    public override object ChangedEntity => entity;
    public override bool IsDisposed => disposed;

    public override void DisposeRecord() => DoDispose();

    public int ChangedTiles { get { return rects.Count; } }

    public bool TargetValid()
    {
        return target != null && target.IsCreated()
            && target.width == width && target.height == height && target.graphicsFormat == format;
    }

    public override void Undo()
    {
        if (disposed) { return; }
        if (ApplyTo(target, true)) { FinishWrite(target); }
        if (OnAction != null) { OnAction(); }
    }

    public override void Redo()
    {
        if (disposed) { return; }
        if (ApplyTo(target, false)) { FinishWrite(target); }
        if (OnAction != null) { OnAction(); }
    }

    /// <summary>
    /// Writes the after state into another texture of the same size and format.
    /// </summary>
    public override bool ApplyAfterTo(RenderTexture dst)
    {
        if (disposed) { return false; }
        bool ok = ApplyTo(dst, false);
        if (ok) { FinishWrite(dst); }
        return ok;
    }

    bool ApplyTo(RenderTexture dst, bool before)
    {
        if (dst == null || !dst.IsCreated()) { return false; }
        if (dst.width != width || dst.height != height || dst.graphicsFormat != format) { return false; }

        if (pending || fullMode)
        {
            RenderTexture rt = before ? fullBefore : fullAfter;
            if (rt == null) { return false; }
            Graphics.CopyTexture(rt, 0, 0, dst, 0, 0);
        }
        else
        {
            // Copies use the rectangle size, which may be smaller than the tile size at the edges.
            var slots = before ? beforeSlots : afterSlots;
            // Rects and slots are matched by index; the shorter list limits how many tiles are
            // copied.
            int count = Mathf.Min(rects.Count, slots.Count);
            for (int i = 0; i < count; i++)
            {
                var s = slots[i];
                if (!s.Valid) { continue; }
                var r = rects[i];
                // Copies use the rect's own width and height, so edge tiles narrower than tileSize
                // copy only their real pixels.
                Graphics.CopyTexture(s.page.rt, 0, 0, s.X, s.Y, r.width, r.height, dst, 0, 0, r.x, r.y);
            }
            if (PaintPerfProbe.Instance != null) { PaintPerfProbe.CountTileCopies(count); }
        }
        return true;
    }

    static void FinishWrite(RenderTexture dst)
    {
        // Writes go straight to mip 0, so when the texture does not regenerate mips itself they
        // are rebuilt here.
        if (dst != null && dst.useMipMap && dst.autoGenerateMips == false) { dst.GenerateMips(); }
    }

    /// <summary>
    /// Turns a pending record into a tile record using the per-tile change flags.
    /// Changed tiles are copied into atlas slots and the full frames are released.
    /// If enough tiles changed, or the atlas allocation fails, the record keeps the full frames in full mode.
    /// </summary>
    public void ConvertFromFlags(uint[] flags, int tilesX, int tilesY, bool flipY, TileAtlasPool pool, float fullModeFraction)
    {
        // Runs only once, while the record is still pending.
        if (disposed || !pending) { return; }

        rects.Clear();
        for (int y = 0; y < tilesY; y++)
        {
            for (int x = 0; x < tilesX; x++)
            {
                if (flags[y * tilesX + x] == 0) { continue; }
                int px = x * tileSize;
                // The last column can be narrower: width 1000 with 128 tiles gives px 896 and pw
                // 104.
                int pw = Mathf.Min(tileSize, width - px);

                int py, ph;
                if (!flipY)
                {
                    py = y * tileSize;
                    ph = Mathf.Min(tileSize, height - py);
                }
                else
                {
                    // With flipY, row 0 of the flags is the top of the image: height 1000, y 0
                    // gives regionTop 128 and py 872.
                    int regionY = y * tileSize;
                    int regionTop = Mathf.Min(height, regionY + tileSize);
                    py = height - regionTop;
                    ph = regionTop - regionY;
                }

                if (pw <= 0 || ph <= 0) { continue; }
                rects.Add(new RectInt(px, py, pw, ph));
            }
        }

        tilesTotal = tilesX * tilesY;

        // A fraction of 0.5 over 64 tiles gives 32 changed tiles, which switches to full mode and
        // keeps the full frames.
        if (tilesTotal > 0 && rects.Count >= Mathf.CeilToInt(tilesTotal * fullModeFraction))
        {
            EnterFullMode();
            return;
        }

        if (rects.Count > 0)
        {
            // If the second allocation fails, the first list is freed below as well, and the
            // record falls back to full mode.
            if (pool == null || !pool.Allocate(format, tileSize, rects.Count, beforeSlots) || !pool.Allocate(format, tileSize, rects.Count, afterSlots))
            {
                if (pool != null) { pool.Free(beforeSlots); pool.Free(afterSlots); }
                EnterFullMode();
                return;
            }

            for (int i = 0; i < rects.Count; i++)
            {
                var r = rects[i];
                var before = beforeSlots[i];
                var after = afterSlots[i];
                Graphics.CopyTexture(fullBefore, 0, 0, r.x, r.y, r.width, r.height, before.page.rt, 0, 0, before.X, before.Y);
                Graphics.CopyTexture(fullAfter, 0, 0, r.x, r.y, r.width, r.height, after.page.rt, 0, 0, after.X, after.Y);
            }
            if (PaintPerfProbe.Instance != null) { PaintPerfProbe.CountTileCopies(rects.Count * 2); }
        }

        // Charged by slot count at the full tile size, so partial edge tiles count as whole tiles.
        usedCharged = RetainedBytesTiles();
        PaintHistoryBudget.ChargeTileUsed(usedCharged);
        // Full frames are released only after the tiles were copied out of them.
        ReleasePendingTextures();
        pending = false;
        PaintHistoryBudget.CountTileRecord(1);
    }

    public void EnterFullMode()
    {
        if (disposed) { return; }
        if (pendingCharged > 0)
        {
            PaintHistoryBudget.RefundPending(pendingCharged);
            pendingCharged = 0;
        }
        pending = false;
        fullMode = true;
        rects.Clear();
        // Full mode charges both frames to the atlas total and to the used total, so disposal
        // refunds fullCharged and usedCharged separately.
        fullCharged = PaintHistoryBudget.BytesOf(fullBefore) + PaintHistoryBudget.BytesOf(fullAfter);
        PaintHistoryBudget.ChargeTiles(fullCharged);
        usedCharged = fullCharged;
        PaintHistoryBudget.ChargeTileUsed(usedCharged);
        PaintHistoryBudget.CountTileRecord(1);
    }

    void ReleasePendingTextures()
    {
        if (fullBefore != null) { RenderTexture.ReleaseTemporary(fullBefore); fullBefore = null; }
        if (fullAfter != null) { RenderTexture.ReleaseTemporary(fullAfter); fullAfter = null; }
        if (pendingCharged > 0)
        {
            PaintHistoryBudget.RefundPending(pendingCharged);
            pendingCharged = 0;
        }
    }

    public long RetainedBytes()
    {
        if (disposed) { return 0; }
        if (pending || fullMode)
        {
            return PaintHistoryBudget.BytesOf(fullBefore) + PaintHistoryBudget.BytesOf(fullAfter);
        }
        return RetainedBytesTiles();
    }

    long RetainedBytesTiles()
    {
        return (long)tileSize * tileSize
               * Mathf.Max(1, (int)GraphicsFormatUtility.GetBlockSize(format)) * (beforeSlots.Count + afterSlots.Count);
    }

    public void DoDispose()
    {
        if (disposed) { return; }
        disposed = true;
        // Read before pending is cleared; a record still pending was never counted with
        // CountTileRecord.
        bool wasLive = !pending; // only converted or full-mode records were counted
        if (fullCharged > 0) { PaintHistoryBudget.RefundTiles(fullCharged); fullCharged = 0; }
        if (usedCharged > 0) { PaintHistoryBudget.RefundTileUsed(usedCharged); usedCharged = 0; }
        ReleasePendingTextures();
        var pool = TileAtlasPool.Instance;
        // Free also trims empty pages; without a pool the lists are only cleared.
        if (pool != null) { pool.Free(beforeSlots); pool.Free(afterSlots); }
        else { beforeSlots.Clear(); afterSlots.Clear(); }
        rects.Clear();
        if (wasLive) { PaintHistoryBudget.CountTileRecord(-1); }
        pending = false;
        fullMode = false;
        target = null;
        entity = null;
        OnAction = null;
    }
}
