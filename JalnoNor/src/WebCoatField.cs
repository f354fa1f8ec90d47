using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One cell of a web's coat: how much of the stuff is on it and what its colour is.
///
/// amount is the deposit in this cell (0 bare silk, 1 solid). build is how much of it is
/// piled up off the silk, which thickens the coat's tube. Geometry and colour are kept apart.
/// </summary>
public class WebCoatCell
{
    public float amount;

    /// <summary>0..1 part of amount that has been piled up off the silk.</summary>
    public float build;
    public Color color = Color.white;

    public WebCoatCell Clone()
    {
        return new WebCoatCell { amount = amount, build = build, color = color };
    }

    /// <summary>
    /// Lays w of colour in, mixing by share. build grows with w up to the brush's build cap,
    /// never dropping below what it already had. Remove wears amount and build down by w.
    /// </summary>
    public void Deposit(float w, float buildCap, Color col, bool remove)
    {
        w = Mathf.Clamp01(w);
        if (w <= 0) return;

        if (remove)
        {
            float keep = 1f - w;
            amount *= keep;
            build *= keep;
            return;
        }

        float total = amount + w;
        // Colour mixes by the new deposit's share of the total, e.g. amount 0.3 plus 0.1 moves
        // colour a quarter toward the new one.
        color = total > 1e-6f ? Color.Lerp(color, col, w / total) : col;
        amount = Mathf.Min(1f, amount + w);

        // An existing build above the cap is kept, never cut down by a lower-capped brush.
        float cap = Mathf.Max(build, Mathf.Clamp01(buildCap));
        build = Mathf.Min(cap, build + w * Mathf.Clamp01(buildCap));
    }
}

/// <summary>
/// Coverage of everything the web brush has laid onto one web, in a 3D grid that lives with
/// the web's data.
/// </summary>
public class WebCoatField
{
    /// <summary>Grid cells in web-local space mapped to coverage: key is packed 21/21/21 for
    /// x/y/z so a stroke, the mesh build and undo all walk the same map. Sparse by
    /// construction - only hit cells exist.</summary>
    public Dictionary<long, WebCoatCell> cells = new();

    /// <summary>Edge length of a cell in the web's local space, fixed by the first dab.</summary>
    public float cellSize;

    public int Count => cells.Count;
    public bool IsEmpty => cells.Count == 0 || cellSize <= 0f;

    // --- grid -----------------------------------------------------------------

    /// <summary>Packs integer cell coordinates into one long key.</summary>
    public static long Key(int x, int y, int z)
    {
        // Each coordinate keeps its low 21 bits, so coordinates 2^21 apart share a key and
        // negatives wrap into the high range.
        return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);
    }

    /// <summary>Cell key of a point expressed in the web's own local space.</summary>
    public long KeyOf(Vector3 local)
    {
        // A zero size falls back to 1 so keys can be computed before the size is set.
        float s = cellSize > 0 ? cellSize : 1f;
        return Key(Mathf.FloorToInt(local.x / s), Mathf.FloorToInt(local.y / s), Mathf.FloorToInt(local.z / s));
    }

    /// <summary>Coverage at a web-local point, or null when nothing is there (also for a web
    /// that has never been coated, so the common case costs nothing).</summary>
    public WebCoatCell At(Vector3 local)
    {
        // A field with no size reports nothing even if it holds cells.
        return IsEmpty ? null : (cells.TryGetValue(KeyOf(local), out var cell) ? cell : null);
    }

    /// <summary>The cell for a key, created empty on first touch.</summary>
    public WebCoatCell GetOrAdd(long key)
    {
        if (!cells.TryGetValue(key, out var cell)) { cell = new WebCoatCell(); cells[key] = cell; }
        return cell;
    }

    /// <summary>Forgets cells the deposit has been worn below: a barely-dusted cell is silk.</summary>
    public void Prune(float below)
    {
        List<long> dead = null;
        foreach (var kv in cells)
        {
            if (kv.Value.amount >= below) continue;
            (dead ??= new List<long>()).Add(kv.Key);
        }
        // Keys are collected first because the dictionary cannot be changed while it is
        // enumerated.
        if (dead != null) for (int i = 0; i < dead.Count; i++) cells.Remove(dead[i]);
    }

    public void Clear() { cells.Clear(); }

    // --- whole-field copy -----------------------------------------------------

    public WebCoatField Clone()
    {
        var n = new WebCoatField();
        n.CopyFrom(this);
        return n;
    }

    public void CopyFrom(WebCoatField o)
    {
        cells.Clear();
        // Copying from null leaves an empty field with no size, which the brush then sizes again.
        if (o == null) { cellSize = 0; return; }
        cellSize = o.cellSize;
        foreach (var kv in o.cells) cells[kv.Key] = kv.Value.Clone();
    }
}
