/*
 * Keeps every drop as parallel lists indexed by drop, with colours held as indexes into a shared
 * palette capped at MaxPalette entries. Add and EraseSphere edit the lists and lower dirtyFrom to
 * the first index they touch, but neither calls Changed. Clear and Restore set dirtyFrom to 0 and
 * call Changed, which bumps revision and fires OnChanged. Snapshot and Restore copy a whole state
 * into and out of a DropletSnapshot, the same type the project loader fills from disk.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The droplets as data, structure-of-arrays.
/// </summary>
public class DropletStore : MonoBehaviour
{
    /// <summary>
    /// All seven per-drop lists must keep the same length, because Count reads centers alone.
    /// </summary>
    public List<Vector3> centers = new List<Vector3>();
    public List<Vector3> axes = new List<Vector3>(); // along travel; longer along this
    public List<Vector3> sides = new List<Vector3>(); // orthogonal; wider across this
    public List<float> widths = new List<float>();
    public List<float> lengths = new List<float>();
    /// <summary>
    /// Palette indexes, not colours.
    /// </summary>
    public List<int> colors = new List<int>();
    public List<byte> shapes = new List<byte>();
    public List<Color32> palette = new List<Color32>();

    public float glow;

    /// <summary>
    /// Lowest drop index touched by edits. The methods here only lower it or set it to 0, never
    /// raise it.
    /// </summary>
    public int dirtyFrom = int.MaxValue;
    /// <summary>
    /// revision counts Changed calls; paletteRevision counts palette additions, clears and
    /// restores.
    /// </summary>
    public int revision;
    public int paletteRevision;

    public event Action OnChanged;

    public int Count => centers.Count;
    /// <summary>
    /// Set when Add refuses a drop at maxDrops; reset only by Clear and Restore.
    /// </summary>
    public bool hitLimit;

    public int maxDrops = 400000;

    public bool Add(Vector3 center, Vector3 axis, Vector3 side, float width, float length, Color color, int shape)
    {
        if (centers.Count >= maxDrops) { hitLimit = true; return false; }
        // Only the first add after a reset moves dirtyFrom; later adds leave the smaller index in
        // place.
        if (dirtyFrom > centers.Count) dirtyFrom = centers.Count;
        centers.Add(center);
        axes.Add(axis);
        sides.Add(side);
        widths.Add(width);
        lengths.Add(length);
        colors.Add(PaletteIndex(color));
        // Shape codes outside 0..2 are clamped before the byte cast.
        shapes.Add((byte)Mathf.Clamp(shape, 0, 2));
        return true;
    }

    public void Changed()
    {
        revision++;
        if (OnChanged != null) OnChanged();
    }

    /// <summary>Matches on RGB squared distance rather than exact equality, adding a new
    /// entry while there is room and falling back to the closest one otherwise.</summary>
    public int PaletteIndex(Color c)
    {
        // Alpha is forced to 255, so only RGB decides the match and any new entry is opaque.
        Color32 c32 = c;
        c32.a = 255;
        int best = -1, bestD = int.MaxValue;
        for (int i = 0; i < palette.Count; i++)
        {
            Color32 p = palette[i];
            int dr = p.r - c32.r, dg = p.g - c32.g, db = p.b - c32.b;
            int d = dr * dr + dg * dg + db * db;
            // Example: entry (10,20,30) and request (11,21,30) give d = 2, so entry i is reused.
            if (d <= 3) return i; // within 1 per channel of an existing entry
            if (d < bestD) { bestD = d; best = i; }
        }
        // Once the palette is full, the nearest entry by the same distance is returned instead.
        if (palette.Count < MaxPalette)
        {
            palette.Add(c32);
            paletteRevision++;
            return palette.Count - 1;
        }
        return Mathf.Max(0, best);
    }

    /// <summary>Erase compacts the survivors into free slots and trims the arrays. Returns how
    /// many drops were removed.</summary>
    public int EraseSphere(Vector3 center, float radius)
    {
        // Squared distances avoid a square root; a drop exactly on the sphere's surface counts as
        // inside.
        float r2 = radius * radius;
        int write = 0, n = centers.Count, firstHit = -1;
        // Stable two-pointer compaction that keeps survivors in order. Example: with five drops
        // where 1 and 3 are inside, drops 0, 2 and 4 move to 0, 1 and 2, write ends at 3, removed
        // is 2 and firstHit is 1.
        for (int read = 0; read < n; read++)
        {
            if ((centers[read] - center).sqrMagnitude <= r2) { if (firstHit < 0) firstHit = read; continue; }
            if (write != read)
            {
                centers[write] = centers[read]; axes[write] = axes[read]; sides[write] = sides[read];
                widths[write] = widths[read]; lengths[write] = lengths[read]; colors[write] = colors[read];
                shapes[write] = shapes[read];
            }
            write++;
        }
        int removed = n - write;
        if (removed == 0) return 0;
        Trim(write);
        // Every index from the first removed drop onward has shifted, so dirtyFrom has to point
        // there.
        if (dirtyFrom > firstHit) dirtyFrom = firstHit;
        return removed;
    }

    void Trim(int n)
    {
        // have is the number of tail entries removed from each list.
        int have = centers.Count - n;
        if (have <= 0) return;
        centers.RemoveRange(n, have); axes.RemoveRange(n, have); sides.RemoveRange(n, have);
        widths.RemoveRange(n, have); lengths.RemoveRange(n, have); colors.RemoveRange(n, have);
        shapes.RemoveRange(n, have);
    }

    public void Clear()
    {
        centers.Clear(); axes.Clear(); sides.Clear(); widths.Clear(); lengths.Clear();
        // Glow is kept; only the lists, the palette and the limit flag reset.
        colors.Clear(); shapes.Clear(); palette.Clear(); paletteRevision++;
        hitLimit = false;
        dirtyFrom = 0;
        Changed();
    }

    /// <summary>Undo records whole states, not per-drop deltas.</summary>
    public DropletSnapshot Snapshot()
    {
        DropletSnapshot s = new DropletSnapshot();
        s.centers.AddRange(centers); s.axes.AddRange(axes); s.sides.AddRange(sides);
        s.widths.AddRange(widths); s.lengths.AddRange(lengths); s.colors.AddRange(colors);
        s.shapes.AddRange(shapes); s.palette.AddRange(palette); s.glow = glow;
        return s;
    }

    public void Restore(DropletSnapshot s)
    {
        centers.Clear(); axes.Clear(); sides.Clear(); widths.Clear(); lengths.Clear();
        colors.Clear(); shapes.Clear(); palette.Clear();
        // A null snapshot empties the store but leaves glow unchanged.
        if (s != null)
        {
            centers.AddRange(s.centers); axes.AddRange(s.axes); sides.AddRange(s.sides);
            widths.AddRange(s.widths); lengths.AddRange(s.lengths); colors.AddRange(s.colors);
            shapes.AddRange(s.shapes); palette.AddRange(s.palette); glow = s.glow;
        }
        // Indexes outside the restored palette fall back to 0, and drops with no palette get a
        // white entry 0, so every index stays valid.
        for (int i = 0; i < colors.Count; i++)
            if (colors[i] < 0 || colors[i] >= palette.Count) colors[i] = 0;
        if (palette.Count == 0 && centers.Count > 0) palette.Add(new Color32(255, 255, 255, 255));
        paletteRevision++;
        hitLimit = false;
        dirtyFrom = 0;
        Changed();
    }

    public int TriangleCount()
    {
        int n = 0;
        // Two triangles per quad.
        for (int i = 0; i < shapes.Count; i++) n += DropletSettings.QuadsFor(shapes[i]) * 2;
        return n;
    }

    public const int MaxPalette = 4096;
}

/// <summary>A copy of the whole set for undo.</summary>
public class DropletSnapshot
{
    public List<Vector3> centers = new List<Vector3>();
    public List<Vector3> axes = new List<Vector3>();
    public List<Vector3> sides = new List<Vector3>();
    public List<float> widths = new List<float>();
    public List<float> lengths = new List<float>();
    public List<int> colors = new List<int>();
    public List<byte> shapes = new List<byte>();
    public List<Color32> palette = new List<Color32>();
    public float glow;

    public int Count => centers.Count;

    /// <summary>
    /// Compares drop count, palette size and glow within 1e-6, then, per drop, only center, colour
    /// index and width.
    /// </summary>
    public bool SameAs(DropletSnapshot b)
    {
        if (b == null) return false;
        if (b.Count != Count || b.palette.Count != palette.Count) return false;
        if (Mathf.Abs(b.glow - glow) > 1e-6f) return false;
        for (int i = 0; i < Count; i++)
            if (centers[i] != b.centers[i] || colors[i] != b.colors[i] || widths[i] != b.widths[i]) return false;
        return true;
    }
}
