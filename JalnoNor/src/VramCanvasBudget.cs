using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// VRAM budget guard. Decides how big real paint canvases are allowed to be,
/// so a window full of them cannot blow past what the card can hold.
///
/// The sizes are handed in by the caller. This class only answers one
/// question: given those sizes and this card's memory, what is the largest
/// the sizes may be? The caller then passes that number in as a resize cap.
///
/// Deterministic and side effect free.
/// </summary>
public class VramCanvasBudget : MonoBehaviour
{
    /// <summary>
    /// When above zero, this replaces the card's reported memory, so a budget can be checked for a
    /// smaller or larger card.
    /// </summary>
    public int simulatedCardMb;

    public bool guardEnabled = true;
    /// <summary>
    /// An estimate of bytes held per canvas pixel across everything a canvas keeps; a 2048x2048
    /// canvas at 80 costs 320 MB.
    /// </summary>
    public float bytesPerCanvasPixel = 80f;
    public float budgetFractionOfCard = 0.75f;
    /// <summary>
    /// The cap is never pushed below this side, even when the canvases still do not fit.
    /// </summary>
    public int minimumCap = 1024;
    /// <summary>
    /// Used when the card reports zero or less for its memory.
    /// </summary>
    public int unknownCardMb = 4096;

    public int lastCardMb;
    public long lastBudgetBytes;
    public long lastPlannedBytes;
    public long lastCappedBytes;
    public int lastCanvasCount;
    public int lastLargestSide;
    public int lastCap;
    public string lastReport = "";

    public int CardMb()
    {
        if (simulatedCardMb > 0) return simulatedCardMb;
        int real = SystemInfo.graphicsMemorySize;
        return real > 0 ? real : unknownCardMb;
    }

    public long BudgetBytes(int cardMb)
    {
        // Widened to double first so a large card times 1048576 cannot overflow int; 8192 MB at
        // 0.75 gives 6442450944 bytes.
        return (long)((double)cardMb * 1048576.0 * budgetFractionOfCard);
    }

    public int PlanCap(List<Vector2Int> sizes)
    {
        return PlanCap(sizes, CardMb());
    }

    /// <summary>
    /// The whole decision. Feed it the sizes the project actually has and a
    /// card size; it returns a cap to resize with, or 0 when the largest
    /// canvas is allowed to stay as it is.
    /// </summary>
    public int PlanCap(List<Vector2Int> sizes, int cardMb)
    {
        lastCardMb = cardMb;
        lastBudgetBytes = BudgetBytes(cardMb);
        lastCanvasCount = sizes != null ? sizes.Count : 0;
        lastLargestSide = 0;
        if (sizes != null)
            for (int i = 0; i < sizes.Count; i++)
                lastLargestSide = Mathf.Max(lastLargestSide, Mathf.Max(sizes[i].x, sizes[i].y));
        // A cap of 0 means no resize, so this is the cost of the sizes as given.
        lastPlannedBytes = CostBytes(sizes, 0);
        lastCap = 0;
        lastCappedBytes = lastPlannedBytes;

        // Capping only helps when the largest side is above the floor; otherwise the report says
        // over budget with no cap.
        if (guardEnabled && lastPlannedBytes > lastBudgetBytes && lastLargestSide > minimumCap)
        {
            // The largest canvases shrink first and the small ones are left
            // alone. Halve the cap from a power of two until the estimate
            // fits or the floor is reached.
            int cap = Mathf.NextPowerOfTwo(lastLargestSide);
            while (cap > minimumCap && CostBytes(sizes, cap) > lastBudgetBytes) cap = cap / 2;
            // Only reached when the largest side is already at or under minimumCap, and then the
            // cap is not used.
            if (cap < minimumCap) cap = minimumCap;
            // A cap that would leave every canvas unchanged is not reported, so 0 keeps meaning no
            // resize.
            if (cap < lastLargestSide)
            {
                lastCap = cap;
                lastCappedBytes = CostBytes(sizes, cap);
            }
        }

        lastReport = BuildReport();
        return lastCap;
    }

    public long CostBytes(List<Vector2Int> sizes, int cap)
    {
        if (sizes == null) return 0L;
        double total = 0d;
        for (int i = 0; i < sizes.Count; i++)
        {
            Vector2Int s = cap > 0 ? FitInside(sizes[i].x, sizes[i].y, cap) : sizes[i];
            // Summed in double so many large canvases do not overflow before the final cast.
            total += (double)s.x * s.y * bytesPerCanvasPixel;
        }
        return (long)total;
    }

    public static Vector2Int FitInside(int w, int h, int cap)
    {
        int big = Mathf.Max(w, h);
        // Canvases already within the cap keep their exact size, so small ones are never touched.
        if (cap <= 0 || big <= cap) return new Vector2Int(w, h);
        float k = (float)cap / big;
        // Keeps the aspect and never goes below 1 pixel; 4096x1024 at cap 2048 becomes 2048x512.
        return new Vector2Int(Mathf.Max(1, Mathf.RoundToInt(w * k)),
                              Mathf.Max(1, Mathf.RoundToInt(h * k)));
    }

    public string BuildReport()
    {
        System.Text.StringBuilder b = new System.Text.StringBuilder();
        b.Append("[VramCanvasBudget] ").Append(lastCanvasCount)
         .Append(" canvas(es), largest ").Append(lastLargestSide).Append("px, estimate ")
         .Append(Mb(lastPlannedBytes)).Append(" vs budget ").Append(Mb(lastBudgetBytes))
         .Append(" (").Append(Mathf.RoundToInt(budgetFractionOfCard * 100f)).Append("% of ")
         .Append(lastCardMb).Append(" MB card)");
        if (lastCap > 0)
            b.Append(" -> CAPPED at ").Append(lastCap).Append("px, estimate now ")
             .Append(Mb(lastCappedBytes));
        else if (lastPlannedBytes > lastBudgetBytes)
            b.Append(" -> OVER BUDGET but already at the minimum cap ").Append(minimumCap).Append("px");
        else
            b.Append(" -> fits, sizes unchanged");
        return b.ToString();
    }

    /// <summary>
    /// Whole megabytes, rounded down; anything under 1 MB shows as 0 MB.
    /// </summary>
    public static string Mb(long bytes) { return (bytes / 1048576L) + " MB"; }
}
