using System.Collections.Generic;
using XDPaint;

/// <summary>
/// The order the Meshes rows are listed in: the file's own model order when the load recorded
/// one (parts matched by their object's name), otherwise the paint order. Parts the recorded
/// order does not name follow in paint order.
/// </summary>
public static class MeshRowFileOrder
{
    public static int[] OrderFor(PaintEngine paintEngine, int count, List<string> modelOrder)
    {
        var order = new int[System.Math.Max(0, count)];
        for (int i = 0; i < order.Length; i++) order[i] = i;
        if (paintEngine == null || modelOrder == null || modelOrder.Count == 0 || order.Length < 2) return order;

        var rank = new Dictionary<string, int>();
        for (int i = 0; i < modelOrder.Count; i++)
            if (modelOrder[i] != null && !rank.ContainsKey(modelOrder[i])) rank[modelOrder[i]] = i;

        var keys = new int[order.Length];
        for (int i = 0; i < order.Length; i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            string name = pm != null && pm.ObjectForPainting != null ? pm.ObjectForPainting.name : null;
            int r;
            keys[i] = name != null && rank.TryGetValue(name, out r) ? r : int.MaxValue;
        }
        // Insertion sort: stable, so parts of one model and unmatched parts keep paint order.
        for (int i = 1; i < order.Length; i++)
        {
            int v = order[i];
            int j = i - 1;
            while (j >= 0 && keys[order[j]] > keys[v])
            {
                order[j + 1] = order[j];
                j--;
            }
            order[j + 1] = v;
        }
        return order;
    }
}
