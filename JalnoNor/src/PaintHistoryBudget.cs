using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using XDPaint;

/// <summary>
/// Counts the memory held by the paint history: full snapshots, tile atlas pages, tile bytes used by records
/// and pending full-frame captures. The public fields mirror the static counters for inspection.
/// </summary>
public class PaintHistoryBudget : MonoBehaviour
{
    public static PaintHistoryBudget Instance;

    /// <summary>
    /// Keyed by texture so a snapshot reported twice is charged once, and the refund returns
    /// exactly the amount charged.
    /// </summary>
    static readonly Dictionary<RenderTexture, long> sFullCharged = new Dictionary<RenderTexture, long>();

    /// <summary>
    /// Soft limit in MiB for tile bytes used by history records. 0 or less disables the check.
    /// </summary>
    public int budgetMB = 1024;

    // Copies of the static counters, refreshed every frame.
    public long fullBytes;
    public long tileBytes;
    public long tileUsedBytes;
    public long pendingBytes;
    public int fullRecords;
    public int tileRecords;
    public int pendingRecords;
    public int evictedEntries;
    public float retainedMB;

    static long sFullBytes;
    static long sTileBytes;
    static long sTileUsedBytes;
    static long sChargedFullTotal;
    static long sChargedTileUsedTotal;
    static long sPendingBytes;
    static int sFullRecords;
    static int sTileRecords;
    static int sPendingRecords;
    static int sEvicted;

    void Awake()
    {
        Instance = this;
        // Assigned here, not added, so the most recently awakened instance owns the hooks;
        // OnDestroy clears them only when it is still that instance.
        JalnoNorHooks.FullSnapshotCreated = ChargeFullTexture;
        JalnoNorHooks.FullSnapshotReleased = RefundFullTexture;
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
            JalnoNorHooks.FullSnapshotCreated = null;
            JalnoNorHooks.FullSnapshotReleased = null;
        }
    }

    void Update()
    {
        fullBytes = sFullBytes;
        tileBytes = sTileBytes;
        tileUsedBytes = sTileUsedBytes;
        pendingBytes = sPendingBytes;
        fullRecords = sFullRecords;
        tileRecords = sTileRecords;
        pendingRecords = sPendingRecords;
        evictedEntries = sEvicted;
        retainedMB = RetainedBytes() / (1024f * 1024f);
    }

    // Full snapshots are charged once per RenderTexture and refunded only if they were charged.
    public static void ChargeFullTexture(RenderTexture rt)
    {
        // A second report of the same texture is ignored, so sFullBytes and sFullRecords count
        // each texture once.
        if (rt == null || sFullCharged.ContainsKey(rt)) { return; }
        long t = BytesOf(rt);
        sFullCharged[rt] = t;
        sFullBytes += t;
        sFullRecords++;
        sChargedFullTotal += t;
    }

    public static void RefundFullTexture(Texture tex)
    {
        var rt = tex as RenderTexture;
        if (rt == null) { return; }
        if (!sFullCharged.TryGetValue(rt, out var t)) { return; }
        sFullCharged.Remove(rt);
        sFullBytes -= t;
        sFullRecords--;
        // Refunds are clamped at zero so an unmatched refund cannot drive the counters negative.
        if (sFullBytes < 0) { sFullBytes = 0; }
        if (sFullRecords < 0) { sFullRecords = 0; }
    }

    public static void ChargeTiles(long bytes) { sTileBytes += bytes; }
    public static void RefundTiles(long bytes) { sTileBytes -= bytes; if (sTileBytes < 0) { sTileBytes = 0; } }

    // Bytes actually used by history records for tiles; also added to the session total.
    public static void ChargeTileUsed(long bytes) { sTileUsedBytes += bytes; sChargedTileUsedTotal += bytes; }

    /// <summary>
    /// Total bytes charged over the session for full snapshots and used tiles; refunds are not subtracted.
    /// </summary>
    public static long ChargedTotal() { return sChargedFullTotal + sChargedTileUsedTotal; }
    public static void RefundTileUsed(long bytes) { sTileUsedBytes -= bytes; if (sTileUsedBytes < 0) { sTileUsedBytes = 0; } }
    public static void CountTileRecord(int delta) { sTileRecords += delta; if (sTileRecords < 0) { sTileRecords = 0; } }

    // Bytes of pending full-frame captures that have not yet been converted into history.
    public static void ChargePending(long bytes) { sPendingBytes += bytes; sPendingRecords++; }
    /// <summary>
    /// Every charge counts one record, so each ChargePending needs exactly one RefundPending with
    /// the same byte count or the counters drift.
    /// </summary>
    public static void RefundPending(long bytes) { sPendingBytes -= bytes; sPendingRecords--; if (sPendingBytes < 0) { sPendingBytes = 0; } if (sPendingRecords < 0) { sPendingRecords = 0; } }

    // Number of history entries evicted.
    public static void NoteEvicted() { sEvicted++; }

    // Full snapshots plus atlas page bytes.
    public static long RetainedBytes() { return sFullBytes + sTileBytes; }
    public static long PendingBytesStatic() { return sPendingBytes; }
    public static long TileBytesStatic() { return sTileBytes; }
    public static long TileUsedBytesStatic() { return sTileUsedBytes; }

    /// <summary>
    /// Full snapshot bytes plus tile bytes used by records, excluding idle atlas space.
    /// </summary>
    public static long PayloadBytes() { return sFullBytes + sTileUsedBytes; }
    public static long FullBytesStatic() { return sFullBytes; }
    public static int FullRecordsStatic() { return sFullRecords; }
    public static int PendingRecordsStatic() { return sPendingRecords; }

    /// <summary>
    /// True when the tile bytes used by records exceed the soft limit.
    /// </summary>
    public static bool OverBudget()
    {
        // Without a live instance there is no limit, so nothing is ever over budget.
        if (Instance == null || Instance.budgetMB <= 0) { return false; }
        // The limit is widened to long before multiplying; 1024 MiB is 1024 * 1048576 = 1073741824
        // bytes, which the int range cannot hold above 2047 MiB.
        return sTileUsedBytes > (long)Instance.budgetMB * 1024L * 1024L;
    }

    public static long BytesOf(RenderTexture rt)
    {
        if (rt == null) { return 0; }
        // Width and height are widened to long first; a 4096x4096 texture at 16 bytes per pixel is
        // 268435456 bytes, and larger sizes overflow int.
        long b = (long)rt.width * rt.height * BytesPerPixel(rt);
        // A full mip chain adds about one third: 4096x4096 at 4 bytes is 67108864, plus 22369621
        // makes 89478485.
        if (rt.useMipMap) { b += b / 3; }
        return b;
    }

    /// <summary>
    /// Block size of the texture's graphics format, 4 when unknown.
    /// </summary>
    public static int BytesPerPixel(RenderTexture rt)
    {
        if (rt == null) { return 4; }
        uint blockSize = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetBlockSize(rt.graphicsFormat);
        // A block size of zero from an unknown format falls back to 4 bytes.
        return blockSize <= 0 ? 4 : (int)blockSize;
    }

    public static string Describe()
    {
        return "history retained " + Mb(RetainedBytes()) + " MB" +
               " (full " + Mb(sFullBytes) + " in " + sFullRecords +
               " snapshots, tiles " + Mb(sTileUsedBytes) + " used / " + Mb(sTileBytes) + " held in " + sTileRecords +
               " records), pending " + Mb(sPendingBytes) + " MB in " + sPendingRecords +
               ", evicted entries " + sEvicted +
               ", budget " + (Instance != null ? Instance.budgetMB.ToString() : "none") + " MB";
    }

    public static string Mb(long bytes) { return (bytes / (1024.0 * 1024.0)).ToString("0.0"); }
}
