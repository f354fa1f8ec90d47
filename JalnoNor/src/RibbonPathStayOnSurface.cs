using UnityEngine;

// Picks the hit on the surface the track is drawn on rather than simply the nearest one.
//
// Every hit along the ray is gathered, nearest first, skipping hidden submeshes and
// ghosted meshes. With a reference point, the first hit that both faces roughly along
// the reference normal and lies within the climb angle of the reference point is taken.
// When none qualifies - or there is no reference - the first visible hit is used.
public class RibbonPathStayOnSurface : MonoBehaviour
{
    public static RibbonPathStayOnSurface Active;

    public bool stayOnSurface = true;
    // Largest steepness between the reference point and a hit that still counts as the same surface.
    public float climbAngle = 40f;
    // Extra height allowed on top of the climb, as a fraction of the model's size.
    public float minClimbFraction = 0.01f;
    // Reject hits facing more than this from the reference normal.
    public float maxFaceTilt = 60f;
    public int maxHits = 32;
    public SubmeshVisibilityController submeshVisibility;

    public string lastReport = "";
    public int casts, passedThrough, fellBack; // counters for the report

    void Awake() { Active = this; }
    void OnDestroy() { if (Active == this) Active = null; }

    public bool Cast(Ray ray, int mask, bool hasRef, Vector3 refWorld, Vector3 refNormal, float modelSize,
                     out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero; normal = Vector3.up;
        casts++;
        // Hits are gathered without a distance limit; the count is capped at maxHits and at least
        // 1.
        RaycastHit[] hits = PathRayMarch.AllHits(ray.origin, ray.direction, float.PositiveInfinity, mask, Mathf.Max(1, maxHits));
        if (hits == null || hits.Length == 0) return false;
        // Sorted so "first" means nearest; the gathered hits are not assumed to be in order.
        System.Array.Sort(hits, CompareDistance);

        MeshGhoster ghoster = MeshGhoster.Active;
        bool anyHidden = ghoster != null && ghoster.AnyHiddenNow;
        Vector3 refNrm = refNormal.sqrMagnitude > 1e-12f ? refNormal.normalized : Vector3.up;
        float tan = Mathf.Tan(Mathf.Clamp(climbAngle, 1f, 89f) * Mathf.Deg2Rad);
        float minRun = Mathf.Max(1e-6f, modelSize) * minClimbFraction;
        // Tilt is clamped to 1..180 degrees. At 180, minDot is -1 and every facing passes.
        float minDot = Mathf.Cos(Mathf.Clamp(maxFaceTilt, 1f, 180f) * Mathf.Deg2Rad);

        int fallback = -1;
        int limit = Mathf.Min(hits.Length, Mathf.Max(1, maxHits));
        int skipped = 0;
        for (int i = 0; i < limit; i++)
        {
            if (submeshVisibility != null && submeshVisibility.IsHitOnHiddenSubmesh(hits[i])) continue;
            if (anyHidden && ghoster.IsHitHidden(hits[i])) continue;
            // The nearest visible hit is kept as the fallback before the surface tests, so it is
            // still there when nothing passes.
            if (fallback < 0) fallback = i;
            if (!stayOnSurface || !hasRef) break;

            Vector3 d = hits[i].point - refWorld;
            float along = Vector3.Dot(d, refNrm);
            float across = (d - refNrm * along).magnitude;
            bool facesUp = Vector3.Dot(hits[i].normal, refNrm) >= minDot;
            // The hit's height off the reference plane may be at most its sideways distance times
            // tan(climb) plus minRun. For example, at 40 deg, 1 unit across allows about 0.84 up
            // or down.
            bool withinClimb = Mathf.Abs(along) <= across * tan + minRun;
            if (!facesUp || !withinClimb) { skipped++; continue; }

            // The count goes up only when visible hits in front were rejected.
            if (i != fallback) { passedThrough++; lastReport = "went through " + skipped + " hit(s) above the track"; }
            world = hits[i].point;
            normal = hits[i].normal;
            return true;
        }

        if (fallback < 0) return false;
        if (stayOnSurface && hasRef) { fellBack++; lastReport = "no hit on the track's ground - used the first one"; }
        world = hits[fallback].point;
        normal = hits[fallback].normal;
        return true;
    }

    static int CompareDistance(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); }
}
