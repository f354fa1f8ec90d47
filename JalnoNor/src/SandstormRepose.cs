// Lets the sand of a Sandstorm field slide until no slope is steeper than its angle of repose.

using UnityEngine;

/// <summary>
/// Each pass compares every marked column's sand top (surface + depth) with its four neighbours in the same
/// window. Where the step down is steeper than the repose angle, half the excess slides to the lower
/// column, never taking the bottom stickDepth of sand (it holds to the surface) and never filling a
/// sheltered column past its room. A column deeper than spreadDepth sheds its excess the same way even on
/// the flat. Painting marks a rectangle per window; RelaxDirty works inside the marks, growing them as
/// sand spreads, RelaxAll over the whole field.
/// </summary>
public class SandstormRepose : MonoBehaviour
{
    public SandstormField field;
    public SandstormRim rim;

    public float reposeAngle = 34f;
    public float spreadDepth = float.MaxValue;
    public float stickDepth;
    public int passesPerFrame = 2;
    public int passesAtEnd = 12;

    private int[] dirtyI0, dirtyI1, dirtyJ0, dirtyJ1;

    /// <summary>Marks columns i0..i1 and stored rows j0..j1 of window L as needing to settle.</summary>
    public void Mark(int L, int i0, int i1, int j0, int j1)
    {
        if (field == null) return;
        EnsureMarks();
        if (L < 0 || L >= dirtyI0.Length) return;
        if (dirtyI0[L] > dirtyI1[L])
        {
            dirtyI0[L] = i0; dirtyI1[L] = i1; dirtyJ0[L] = j0; dirtyJ1[L] = j1;
            return;
        }
        dirtyI0[L] = Mathf.Min(dirtyI0[L], i0);
        dirtyI1[L] = Mathf.Max(dirtyI1[L], i1);
        dirtyJ0[L] = Mathf.Min(dirtyJ0[L], j0);
        dirtyJ1[L] = Mathf.Max(dirtyJ1[L], j1);
    }

    public void ClearDirty()
    {
        dirtyI0 = dirtyI1 = dirtyJ0 = dirtyJ1 = null;
    }

    /// <summary>Settles the marked areas; true when any sand moved.</summary>
    public bool RelaxDirty(int passes)
    {
        if (!Ready() || dirtyI0 == null) return false;
        bool moved = false;
        for (int L = 0; L < dirtyI0.Length; L++)
        {
            if (dirtyI0[L] > dirtyI1[L]) continue;
            int start = field.RowStart(L), end = Mathf.Min(field.ny - 1, start + field.RowsIn() - 1);
            for (int p = 0; p < passes; p++)
            {
                // Sliding sand can reach one column further each pass.
                int i0 = Mathf.Max(0, dirtyI0[L] - 1), i1 = Mathf.Min(field.nx - 1, dirtyI1[L] + 1);
                int j0 = Mathf.Max(start, dirtyJ0[L] - 1), j1 = Mathf.Min(end, dirtyJ1[L] + 1);
                if (!Pass(start, end, i0, i1, j0, j1))
                {
                    dirtyI0[L] = 1; dirtyI1[L] = 0;
                    break;
                }
                moved = true;
                dirtyI0[L] = i0; dirtyI1[L] = i1; dirtyJ0[L] = j0; dirtyJ1[L] = j1;
            }
        }
        if (moved) field.version++;
        return moved;
    }

    /// <summary>Settles every window of the field; true when any sand moved.</summary>
    public bool RelaxAll(int passes)
    {
        if (!Ready()) return false;
        bool moved = false;
        for (int L = 0; L < field.LayerCount(); L++)
        {
            int start = field.RowStart(L), end = Mathf.Min(field.ny - 1, start + field.RowsIn() - 1);
            for (int p = 0; p < passes; p++)
            {
                if (!Pass(start, end, 0, field.nx - 1, start, end)) break;
                moved = true;
            }
        }
        ClearDirty();
        if (moved) field.version++;
        return moved;
    }

    private bool Ready()
    {
        return field != null && field.depth != null && field.surfH != null && field.hit != null
            && field.nx > 0 && field.ny > 0 && field.depth.Length >= field.nx * field.ny;
    }

    private void EnsureMarks()
    {
        int layers = field.LayerCount();
        if (dirtyI0 != null && dirtyI0.Length == layers) return;
        dirtyI0 = new int[layers]; dirtyI1 = new int[layers]; dirtyJ0 = new int[layers]; dirtyJ1 = new int[layers];
        for (int L = 0; L < layers; L++) { dirtyI0[L] = 1; dirtyI1[L] = 0; }
    }

    // One pass over the rectangle (rows limited to the window start..end); true when sand moved.
    private bool Pass(int start, int end, int i0, int i1, int j0, int j1)
    {
        int nx = field.nx;
        float[] depth = field.depth;
        float maxStep = Mathf.Max(0f, field.cell * Mathf.Tan(Mathf.Clamp(reposeAngle, 0f, 89f) * Mathf.Deg2Rad));
        float tiny = field.cell * 1e-4f;
        bool moved = false;
        for (int j = j0; j <= j1; j++)
        {
            for (int i = i0; i <= i1; i++)
            {
                int k = j * nx + i;
                if (!field.hit[k]) continue;
                float mobile = depth[k] - stickDepth;
                if (mobile <= tiny) continue;
                for (int d = 0; d < 4 && mobile > tiny; d++)
                {
                    int ni = i + (d == 0 ? -1 : d == 1 ? 1 : 0), nj = j + (d == 2 ? -1 : d == 3 ? 1 : 0);
                    if (ni < 0 || ni >= nx || nj < start || nj > end) continue;
                    int n = nj * nx + ni;
                    if (!field.hit[n]) continue;
                    float top = field.surfH[k] + depth[k], low = field.surfH[n] + depth[n];
                    float excess = top - low - maxStep;
                    if (depth[k] > spreadDepth) excess = Mathf.Max(excess, Mathf.Min(depth[k] - spreadDepth, top - low));
                    if (excess <= tiny) continue;
                    float move = Mathf.Min(mobile, excess * 0.5f);
                    float room = field.Room(n) - depth[n];
                    if (room < move) move = Mathf.Max(0f, room);
                    if (move <= tiny) continue;
                    depth[k] -= move;
                    depth[n] += move;
                    mobile -= move;
                    moved = true;
                }
            }
        }
        return moved;
    }
}
