/*
 * Stores a growing vine strand as parallel per-vertex lists of position, normal and width, along
 * with its growth state, and moves a point across colliders by raycasting. Every probe goes
 * through Cast, which counts rays and uses the visibility controller when one is set, or
 * Physics.Raycast otherwise. Advance tries a wall ahead, then ground one step ahead, then an edge
 * to wrap around, in that order. Grounded, Land and Settle probe along the normal.
 */
using System.Collections.Generic;
using UnityEngine;

public class VineStrand
{
    public readonly List<Vector3> pos = new List<Vector3>();
    public readonly List<Vector3> nrm = new List<Vector3>();
    public readonly List<float> width = new List<float>();
    /// <summary>
    /// Count reads only pos, so the lists must grow together through Add to keep their indices
    /// matched.
    /// </summary>
    public int Count { get { return pos.Count; } }
    public bool alive = true;
    public int depth;
    public bool isTendril;
    public int leafSide = 1;
    public float len, maxLen, baseWidth;
    public Vector3 tipPos, tipNrm, heading;
    public float phase, nextBranch, nextLeaf;
    public int stuck;
    public int guideIndex;
    public bool airborne;
    public int flown;

    public void Add(Vector3 p, Vector3 n, float w) { pos.Add(p); nrm.Add(n); width.Add(w); }
}

public class VineSurface
{
    public int mask;
    public SubmeshVisibilityController visibility;
    public int rays;

    public VineSurface(int raycastMask, SubmeshVisibilityController vis)
    {
        mask = raycastMask;
        visibility = vis;
    }

    public bool Cast(Vector3 origin, Vector3 dir, float dist, out RaycastHit hit)
    {
        // Counts every attempt, hit or miss, and nothing here resets it.
        rays++;
        Ray r = new Ray(origin, dir);
        if (visibility != null)
        {
            return visibility.RaycastVisible(r, dist, mask, out hit);
        }
        return Physics.Raycast(r, out hit, dist, mask);
    }

    /// <summary>
    /// Removes the component of v along n, which gives a correct projection only when n is unit
    /// length.
    /// </summary>
    static Vector3 OnPlane(Vector3 v, Vector3 n)
    {
        return v - n * Vector3.Dot(v, n);
    }

    public bool Advance(ref Vector3 pos, ref Vector3 nrm, ref Vector3 heading, float step, float lift)
    {
        RaycastHit hit;
        Vector3 probe;
        // A forward hit counts as a wall only if it faces against the heading. A projected heading
        // shorter than 0.2 (squared 0.04) is replaced by the old normal projected onto the wall.
        if (Cast(pos + nrm * lift, heading, step + lift, out hit)
            && Vector3.Dot(hit.normal, heading) < -0.05f)
        {
            Vector3 n = hit.normal;
            Vector3 h = OnPlane(heading, n);
            if (h.sqrMagnitude < 0.04f) { h = OnPlane(nrm, n); }
            if (h.sqrMagnitude < 1e-8f) { return false; }
            pos = hit.point; nrm = n; heading = h.normalized;
            return true;
        }

        probe = pos + heading * step;
        // Looks down over 2.5 × lift from one step ahead, and accepts any surface whose normal has
        // a dot product above -0.2 with the old normal.
        if (Cast(probe + nrm * lift, -nrm, lift * 2.5f, out hit)
            && Vector3.Dot(hit.normal, nrm) > -0.2f)
        {
            Vector3 n = hit.normal;
            Vector3 h = OnPlane(heading, n);
            if (h.sqrMagnitude < 1e-8f) { h = OnPlane(hit.point - pos, n); }
            if (h.sqrMagnitude < 1e-8f) { return false; }
            pos = hit.point; nrm = n; heading = h.normalized;
            return true;
        }

        // Casts backward from below the step to catch an outside edge. The new heading runs down
        // the old normal, so the strand wraps over the edge.
        if (Cast(probe - nrm * lift, -heading, step * 2f + lift, out hit))
        {
            Vector3 n = hit.normal;
            Vector3 h = OnPlane(-nrm, n);
            if (h.sqrMagnitude < 0.04f) { h = OnPlane(heading, n); }
            if (h.sqrMagnitude < 1e-8f) { return false; }
            pos = hit.point; nrm = n; heading = h.normalized;
            return true;
        }

        // Every false return leaves pos, nrm and heading unchanged, because they are only assigned
        // on success.
        return false;
    }

    public bool Grounded(Vector3 pos, Vector3 nrm, float lift)
    {
        RaycastHit hit;
        return Cast(pos + nrm * lift, -nrm, lift * 2.5f, out hit)
            && Vector3.Dot(hit.normal, nrm) > 0.1f;
    }

    public bool Land(ref Vector3 pos, ref Vector3 nrm, float lift, float range)
    {
        RaycastHit hit;
        if (Cast(pos + nrm * lift, -nrm, lift + range, out hit))
        {
            pos = hit.point; nrm = hit.normal; return true;
        }
        // When the downward cast misses, a cast from below the point along nrm can still find the
        // surface.
        if (Cast(pos - nrm * lift, nrm, lift + range, out hit))
        {
            pos = hit.point; nrm = hit.normal; return true;
        }
        return false;
    }

    public void Settle(ref Vector3 pos, ref Vector3 nrm, float lift)
    {
        RaycastHit hit;
        if (Cast(pos + nrm * lift, -nrm, lift * 2.5f, out hit)
            && Vector3.Dot(hit.normal, nrm) > 0.1f)
        {
            pos = hit.point; nrm = hit.normal;
        }
    }
}
