using UnityEngine;

/// <summary>
/// "Is this world point inside the closed meshes?" as an odd/even crossing test: march from
/// the point along a fixed direction, counting every back-face hit (with backfaces queried, an
/// inside point's only hits are exits -- one per enclosing closed solid). Odd means inside.
/// Two rays keep it cheap; the rays are not axis-aligned, so overlapping boundaries are not a
/// hazard.
/// </summary>
public static class DropletInside
{
    /// <summary>
    /// Cap on backface crossings collected per ray. An inside point sees about one crossing per
    /// enclosing closed solid, so this only bites on a non-manifold mesh, where unbounded
    /// marching could otherwise spin through every face.
    /// </summary>
    public static int maxCrossings = 64;

    private static bool savedBackfaces;
    /// <summary>
    /// Odd, non-axis directions make it unlikely that a ray grazes an edge or runs along a face of
    /// axis-aligned geometry.
    /// </summary>
    private static readonly Vector3 dirA = new Vector3(0.5773f, 0.6123f, 0.5401f).normalized;
    private static readonly Vector3 dirB = new Vector3(-0.4316f, -0.7182f, 0.5458f).normalized;

    /// <summary>
    /// Begin and End must be paired around Inside calls; without Begin, back faces are not hit and
    /// every point reads as outside.
    /// </summary>
    public static void Begin() { savedBackfaces = Physics.queriesHitBackfaces; Physics.queriesHitBackfaces = true; }
    public static void End() { Physics.queriesHitBackfaces = savedBackfaces; }

    /// <summary>
    /// Odd/even parity of a ray from <paramref name="p"/> out to <paramref name="reach"/>,
    /// counting back faces on the layers paint rays actually hit. A hit on a
    /// PaintSurfaceExclude marker is not a boundary and is skipped.
    /// <para>The march resumes just past each hit (by 1e-5 of <paramref name="reach"/>, at
    /// least 1e-5), so work stays linear in crossings.</para>
    /// </summary>
    private static int Crossings(Vector3 p, Vector3 dir, float reach, int mask)
    {
        int count = 0;
        RaycastHit h;
        Vector3 o = p;
        float left = reach;
        // The step scales with reach: a reach of 10 steps 1e-4 past each hit, and a small reach
        // still steps at least 1e-5.
        float dTiny = Mathf.Max(1e-5f, reach * 1e-5f);
        while (count < maxCrossings && left > 0f
               && Physics.Raycast(o, dir, out h, left, mask, QueryTriggerInteraction.Ignore))
        {
            // Excluded surfaces are stepped over but not counted, so they do not flip the parity.
            if (h.collider == null || h.collider.GetComponent<PaintSurfaceExclude>() == null)
            {
                count++;
            }
            float eat = h.distance + dTiny;
            o += dir * eat;
            // The march stops when the remaining reach is used up or the crossing cap is reached.
            left -= eat;
        }
        return count;
    }

    public static bool Inside(Vector3 p, float reach)
    {
        // Both rays must report odd parity; a miscount on either one reports the point as outside.
        int mask = OrientationGizmo.PaintRaycastMask();
        // Two rays that must agree: a point exactly on a silhouette edge or through imported
        // geometry's shared vertices can miscount along one direction.
        return (Crossings(p, dirA, reach, mask) & 1) == 1
            && (Crossings(p, dirB, reach, mask) & 1) == 1;
    }
}
