/*
 * Keeps square RenderTexture pages cut into fixed-size tile slots, grouped by graphics format and
 * tile size. Allocate claims slots one at a time into the caller's list. It reuses any matching
 * page with room, or creates a new page and charges its bytes to PaintHistoryBudget. Free releases
 * slots and trims empty pages. ReleaseAll and ReleaseEmptyPages destroy pages and refund their
 * bytes, so the budget's tile counter follows the live pages. Update copies page, slot and byte
 * totals into public fields for inspection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

/// <summary>
/// One atlas page: a square RenderTexture split into tile slots of a single format and tile size.
/// </summary>
public class TileAtlasPage
{
    public RenderTexture rt;
    public GraphicsFormat format;
    public int tileSize;
    public int pageSize;
    public int slotsPerRow;
    public bool[] used; // slotsPerRow*slotsPerRow
    public int usedCount;
    public long bytes;

    public int SlotCount { get { return used == null ? 0 : used.Length; } }
    public bool HasFree { get { return usedCount < SlotCount; } }

    public TileAtlasPage(GraphicsFormat fmt, int tile, int size)
    {
        format = fmt;
        tileSize = tile;
        pageSize = size;
        // Slots are laid out on a square grid. For example, a 1024 page with 128 tiles gives 8 per
        // row and 64 slots. A 1000 page gives 7 per row, and the leftover pixels are never used.
        slotsPerRow = Mathf.Max(1, size / tile);
        used = new bool[slotsPerRow * slotsPerRow];

        var desc = new RenderTextureDescriptor(size, size, fmt, 0);
        desc.useMipMap = false;
        desc.autoGenerateMips = false;
        desc.msaaSamples = 1;
        rt = new RenderTexture(desc);
        rt.useMipMap = false;
        rt.autoGenerateMips = false;
        rt.filterMode = FilterMode.Point;
        rt.wrapMode = TextureWrapMode.Clamp;
        rt.name = "UndoTileAtlas_" + fmt + "_" + tile;
        rt.Create();

        // Size squared times the format's block size (at least 1), with no mip chain because mips
        // are disabled. For example, a 1024 page with an 8-byte format is 8 MiB.
        bytes = (long)size * size * Mathf.Max(1, (int)UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetBlockSize(fmt));
    }

    /// <summary>
    /// First-fit scan that returns the lowest free index. It returns -1 when every slot is taken.
    /// </summary>
    public int Claim()
    {
        for (int i = 0; i < used.Length; i++)
        {
            if (!used[i]) { used[i] = true; usedCount++; return i; }
        }
        return -1;
    }

    public void Release(int index)
    {
        // Ignores out-of-range or already-free indexes, so usedCount is never decremented twice
        // for one slot.
        if (index < 0 || index >= used.Length || !used[index]) { return; }
        used[index] = false;
        usedCount--;
    }

    /// <summary>
    /// Indexes are row-major. With 8 per row and 128 tiles, index 10 maps to x 256, y 128.
    /// </summary>
    public int SlotX(int index) { return (index % slotsPerRow) * tileSize; }
    public int SlotY(int index) { return (index / slotsPerRow) * tileSize; }

    public void Destroy()
    {
        if (rt != null)
        {
            rt.Release();
            UnityEngine.Object.Destroy(rt);
            rt = null;
        }
    }
}

public struct TileAtlasSlot
{
    public TileAtlasPage page;
    public int index;

    /// <summary>
    /// X and Y dereference page, so check Valid before reading them. A slot whose page was
    /// destroyed reads as invalid because Destroy nulls rt.
    /// </summary>
    public bool Valid { get { return page != null && page.rt != null && index >= 0; } }
    public int X { get { return page.SlotX(index); } }
    public int Y { get { return page.SlotY(index); } }
}

public class TileAtlasPool : MonoBehaviour
{
    public static TileAtlasPool Instance;

    public int pageSize = 1024;
    public List<TileAtlasPage> pages = new List<TileAtlasPage>();
    public int pageCount;
    public int slotsUsed;
    public int slotsTotal;
    public long pageBytes;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        ReleaseAll();
        if (Instance == this) { Instance = null; }
    }

    void Update()
    {
        pageCount = pages.Count;
        int used = 0, total = 0;
        long b = 0;
        for (int i = 0; i < pages.Count; i++)
        {
            used += pages[i].usedCount;
            total += pages[i].SlotCount;
            b += pages[i].bytes;
        }
        slotsUsed = used;
        slotsTotal = total;
        pageBytes = b;
    }

    /// <summary>
    /// Claims count slots of the given format and tile size, creating pages as needed.
    /// On failure the slots added by this call are released and removed again.
    /// </summary>
    public bool Allocate(GraphicsFormat fmt, int tileSize, int count, List<TileAtlasSlot> outSlots)
    {
        int start = outSlots.Count;
        // A page is never smaller than one tile, so every page holds at least one slot. For
        // example, tileSize 2048 with pageSize 1024 makes a 2048 page with a single slot.
        int pageSz = Mathf.Max(tileSize, pageSize);
        for (int i = 0; i < count; i++)
        {
            var page = FindPageWithFree(fmt, tileSize);
            if (page == null)
            {
                try { page = new TileAtlasPage(fmt, tileSize, pageSz); }
                catch (Exception e)
                {
                    Debug.LogWarning("[TileAtlasPool] could not create a " + fmt + " page: " + e.Message);
                    page = null;
                }
                // On failure, only the slots this call appended (from start onward) are freed and
                // removed. Earlier list entries are kept. Pages created earlier in the call stay
                // in the pool, still charged.
                if (page == null || page.rt == null || !page.rt.IsCreated())
                {
                    for (int r = outSlots.Count - 1; r >= start; r--) { FreeSlot(outSlots[r]); }
                    outSlots.RemoveRange(start, outSlots.Count - start);
                    return false;
                }
                pages.Add(page);
                PaintHistoryBudget.ChargeTiles(page.bytes);
            }
            // Cannot return -1: the page came from FindPageWithFree or is new with at least one
            // slot.
            int index = page.Claim();
            TileAtlasSlot slot = new TileAtlasSlot { page = page, index = index };
            outSlots.Add(slot);
        }
        return true;
    }

    /// <summary>
    /// Releases the slots, clears the list and trims empty pages.
    /// </summary>
    public void Free(List<TileAtlasSlot> slots)
    {
        if (slots == null) { return; }
        for (int i = 0; i < slots.Count; i++)
        {
            FreeSlot(slots[i]);
        }
        slots.Clear();
        // Trimming runs after the claims are released, so pages emptied by this call are
        // considered.
        TrimEmptyPages();
    }

    void FreeSlot(TileAtlasSlot slot)
    {
        if (slot.page == null) { return; }
        slot.page.Release(slot.index);
    }

    TileAtlasPage FindPageWithFree(GraphicsFormat fmt, int tileSize)
    {
        for (int i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            if (p.format == fmt && p.tileSize == tileSize && p.HasFree) { return p; }
        }
        return null;
    }

    /// <summary>
    /// Destroys an empty page only when another page of the same format and tile size still has free slots.
    /// </summary>
    void TrimEmptyPages()
    {
        // Walks backwards so RemoveAt does not skip entries. At least one page with free space
        // survives per format and tile size. For example, with two empty matching pages, the later
        // one is destroyed because the earlier one has room. The earlier one is then kept because
        // no other match remains.
        for (int i = pages.Count - 1; i >= 0; i--)
        {
            var p = pages[i];
            if (p.usedCount > 0) { continue; }

            bool otherAlive = false;
            for (int q = 0; q < pages.Count; q++)
            {
                if (q == i) { continue; }
                var other = pages[q];
                if (other.format == p.format && other.tileSize == p.tileSize && other.usedCount < other.SlotCount)
                {
                    otherAlive = true;
                    break;
                }
            }

            if (otherAlive)
            {
                PaintHistoryBudget.RefundTiles(p.bytes);
                p.Destroy();
                pages.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Destroys pages even if slots are still claimed. Records holding those slots then see them as
    /// invalid.
    /// </summary>
    public void ReleaseAll()
    {
        for (int i = 0; i < pages.Count; i++)
        {
            PaintHistoryBudget.RefundTiles(pages[i].bytes);
            pages[i].Destroy();
        }
        pages.Clear();
    }

    /// <summary>
    /// Destroys every page that has no used slots.
    /// </summary>
    public void ReleaseEmptyPages()
    {
        // Unlike TrimEmptyPages, this keeps no spare page, so the next Allocate must create one.
        for (int i = pages.Count - 1; i >= 0; i--)
        {
            if (pages[i].usedCount <= 0)
            {
                PaintHistoryBudget.RefundTiles(pages[i].bytes);
                pages[i].Destroy();
                pages.RemoveAt(i);
            }
        }
    }
}
