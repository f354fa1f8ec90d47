using System.Collections.Generic;
using UnityEngine;

// A Strata polygon: a list of Dots (plain, Hard, or Handled), whether it
// closes into a ring, and the level/terrace settings of the stratum it bounds.
//
// Dot kinds:
//   plain Dot   — auto-tangent point
//   Hard Dot    — a corner; never carries handles
//   Handled Dot — the player dragged this point's handle out, so the tangent
//                 there is explicit instead of auto
public class StrataShape
{
    /// <summary>
    /// Parallel lists indexed by Dot; their lengths must always equal Count.
    /// </summary>
    public readonly List<Vector2> points = new List<Vector2>();
    public readonly List<bool> hard = new List<bool>();

    // Handle-less by default. Dragging out a Dot's bezier handle sets
    // handled[i]; making a Dot hard clears it again, so the two flags are
    // mutually exclusive. Kept parallel to points, same as hard.
    public readonly List<bool> handled = new List<bool>();
    public readonly List<Vector2> handleIn = new List<Vector2>();
    public readonly List<Vector2> handleOut = new List<Vector2>();

    public bool closed;                 // last vertex joins the first
    public int level = 1;               // 0..20
    public bool terrace;
    public int terraceSteps = 4;        // 1..20

    public const int LevelMin = 0;
    public const int LevelMax = 20;
    public const int TerraceStepsMin = 1;
    public const int TerraceStepsMax = 20;

    public readonly List<Vector2> samples = new List<Vector2>();

    public readonly List<int> sampleSpan = new List<int>();
    /// <summary>
    /// Compared against revision to tell whether samples are stale.
    /// </summary>
    public int sampledRevision = -1;   // -1 = never sampled

    // Bumped on every edit (see Touch).
    public int revision;

    public int id;

    public int Count => points.Count;
    public bool LoopsAsCurve => closed && points.Count >= 3;

    public void Touch()
    {
        revision++;
    }

    public void AddDot(Vector2 p, bool isHard)
    {
        // All five per-Dot lists must grow together so index i refers to the same Dot in each;
        // every add, insert and remove touches all of them in the same way.
        points.Add(p);
        hard.Add(isHard);
        handled.Add(false);
        handleIn.Add(Vector2.zero);
        handleOut.Add(Vector2.zero);
        Touch();
    }

    public void InsertDot(int index, Vector2 p)
    {
        // Out-of-range indices are clamped rather than rejected, so -1 inserts at the front and
        // any index past the end appends.
        index = Mathf.Clamp(index, 0, points.Count);
        points.Insert(index, p);
        hard.Insert(index, false);
        handled.Insert(index, false);
        handleIn.Insert(index, Vector2.zero);
        handleOut.Insert(index, Vector2.zero);
        Touch();
    }

    public void RemoveDot(int index)
    {
        // Out-of-range indices are ignored silently and do not bump revision.
        if (index < 0 || index >= points.Count)
        {
            return;
        }

        points.RemoveAt(index);
        hard.RemoveAt(index);
        handled.RemoveAt(index);
        handleIn.RemoveAt(index);
        handleOut.RemoveAt(index);

        // A ring needs at least three Dots, matching LoopsAsCurve.
        if (points.Count < 3)
        {
            closed = false; // not a valid ring any more
        }

        Touch();
    }

    public bool IsHard(int i)
    {
        return i >= 0 && i < hard.Count && hard[i];
    }

    public bool HasHandles(int i)
    {
        return i >= 0 && i < handled.Count && handled[i];
    }

    public void SetHard(int i, bool on)
    {
        if (i < 0 || i >= points.Count)
        {
            return;
        }

        hard[i] = on;
        if (on)
        {
            // A Hard Dot never carries handles.
            handled[i] = false;
        }
        else if (handled[i])
        {
            // Un-hardening a Handled Dot re-aligns the out handle opposite
            // the in handle, keeping the out handle's length.
            Vector2 other = handleIn[i];
            float mag = handleOut[i].magnitude;
            if (other.sqrMagnitude > 1e-12f)
            {
                // Only runs when the in handle has length; a zero in handle has no direction, so
                // the out handle stays unchanged. The 1e-5 floor keeps a zero-length out handle
                // from losing its new direction.
                handleOut[i] = (-other.normalized) * Mathf.Max(mag, 1e-5f);
            }
        }

        Touch();
    }

    // Back to the handle-less default: clears the flag only — the stored
    // handle vectors are left as-is (harmless while `handled` is false).
    public void ClearHandles(int i)
    {
        if (i < 0 || i >= points.Count)
        {
            return;
        }

        // Hard stays as it is; only the handled flag changes.
        handled[i] = false;
        Touch();
    }

    // Sets one side's handle offset and enters handled mode for this Dot.
    // `outSide` picks which handle is set; `otherIfNew` is the initial value
    // for the other handle when the Dot had no handles yet. On a non-hard Dot
    // the other handle is then turned to point opposite, keeping its length.
    public void SetHandle(int i, bool outSide, Vector2 offset, Vector2 otherIfNew)
    {
        if (i < 0 || i >= points.Count)
        {
            return;
        }

        // Only the first drag seeds the other side from otherIfNew; later drags keep whatever the
        // other handle already holds, so the caller's value is ignored then.
        if (!handled[i])
        {
            // First handle-drag on this Dot — initialize the other handle
            // before applying this drag's own value.
            handled[i] = true;
            if (outSide)
            {
                handleIn[i] = otherIfNew;
            }
            else
            {
                handleOut[i] = otherIfNew;
            }
        }

        if (outSide)
        {
            handleOut[i] = offset;
        }
        else
        {
            handleIn[i] = offset;
        }

        // Hard Dots keep both handles independent. A near-zero offset has no usable direction, so
        // the other handle is left alone. Example: offset (2,0) with handleIn length 3 turns
        // handleIn into (-3,0).
        if (!hard[i] && offset.sqrMagnitude > 1e-12f)
        {
            if (outSide)
            {
                handleIn[i] = (-offset.normalized) * Mathf.Max(handleIn[i].magnitude, 1e-5f);
            }
            else
            {
                handleOut[i] = (-offset.normalized) * Mathf.Max(handleOut[i].magnitude, 1e-5f);
            }
        }

        Touch();
    }

    public StrataShape Clone()
    {
        StrataShape c = new StrataShape();
        c.points.AddRange(points);
        c.hard.AddRange(hard);
        c.handled.AddRange(handled);
        c.handleIn.AddRange(handleIn);
        c.handleOut.AddRange(handleOut);
        c.closed = closed;
        c.level = level;
        c.terrace = terrace;
        c.terraceSteps = terraceSteps;
        c.id = id;
        // The copy starts one revision ahead of its source, so it never matches a sampledRevision
        // taken from the source. Samples are not copied and sampledRevision stays -1, so the copy
        // samples again.
        c.revision = revision + 1;
        return c;
    }

    public static List<StrataShape> CloneList(List<StrataShape> src)
    {
        List<StrataShape> list = new List<StrataShape>();
        // A null source gives an empty list, not null.
        if (src == null)
        {
            return list;
        }
        for (int i = 0; i < src.Count; i++)
        {
            // Null entries are dropped, so the result can be shorter than src and indices may
            // shift.
            if (src[i] != null)
            {
                list.Add(src[i].Clone());
            }
        }
        return list;
    }
}
