using UnityEngine;

/// <summary>
/// Refuses a new GPU allocation (a paint layer, a channel canvas) that would take the render
/// textures the app holds past budgetFraction of the graphics card's memory. The card size comes
/// from VramCanvasBudget when one is wired, else from SystemInfo (unknownCardMb when it reports
/// none). Each refusal is counted and said once on the status bar.
/// </summary>
public class GpuMemoryGate : MonoBehaviour
{
    public VramCanvasBudget budget;
    public StatusBarController statusBar;

    public float budgetFraction = 0.85f;
    public int unknownCardMb = 4096;
    public bool enforce = true;

    public int refusals;
    public long lastHeldBytes;
    public long lastBudgetBytes;
    public string lastReport = "";

    public bool HasRoomFor(long bytes, string what)
    {
        if (!enforce || bytes <= 0) return true;
        int cardMb = budget != null ? budget.CardMb() : (SystemInfo.graphicsMemorySize > 0 ? SystemInfo.graphicsMemorySize : unknownCardMb);
        lastBudgetBytes = (long)((double)cardMb * 1048576.0 * budgetFraction);
        lastHeldBytes = HeldBytes();
        if (lastHeldBytes + bytes <= lastBudgetBytes)
        {
            lastReport = "";
            return true;
        }
        refusals++;
        lastReport = "Not enough graphics memory for " + (string.IsNullOrEmpty(what) ? "that" : what) + ": it needs "
            + SystemMemoryInfo.Format((ulong)bytes) + ", and " + SystemMemoryInfo.Format((ulong)lastHeldBytes) + " of "
            + SystemMemoryInfo.Format((ulong)lastBudgetBytes) + " is in use. Remove layers or lower the canvas size.";
        Debug.LogWarning("[GpuMemoryGate] " + lastReport);
        if (statusBar != null) statusBar.SetStatus(lastReport);
        return false;
    }

    /// <summary>Bytes held by every live render texture, 4 bytes a pixel (a third more with mips).</summary>
    static long HeldBytes()
    {
        long total = 0;
        foreach (RenderTexture rt in Resources.FindObjectsOfTypeAll<RenderTexture>())
        {
            if (rt == null) continue;
            long px = (long)rt.width * rt.height * Mathf.Max(1, rt.volumeDepth);
            total += rt.useMipMap ? px * 4 * 4 / 3 : px * 4;
        }
        return total;
    }
}
