using System.Collections.Generic;
using UnityEngine;

// The Flattener's dab math: strokes pull the mesh down onto a plane given
// by a point and a normal. A point above the plane is trimmed down onto it.
// A point more than a small tolerance below the plane is left alone, so
// nothing below the plane is ever pulled up. Points near or above the plane
// can also be relaxed toward their neighbours' average, along the plane
// only. Cost scales with the dab, not the asset.
public static class MeshPlaneTrim {
    // The combined area normal (in object space, ready to pass to Dab): the
    // sum of the cross products of every triangle touching a point inside
    // the dab, capped at maxCam from the camera when maxCam > 0. Returns
    // zero when nothing contributes.
    public static Vector3 AreaNormal(MeshSmoothEdit edit, Vector3 center, float r,
                                     Vector3 camPos, float maxCam) {
        // Nothing to do for a missing or invalid edit or a non-positive radius; callers get a zero
        // normal they must treat as "no plane".
        if (edit == null || !edit.Valid || r <= 0f) return Vector3.zero;

        // Distances are compared squared so the loop never takes a square root.
        float r2 = r * r;
        // A cap of zero or less turns the camera distance test off; cam2 of zero is the "off"
        // marker below.
        float cam2 = maxCam > 0f ? maxCam * maxCam : 0f;
        Vector3 sum = Vector3.zero;
        for (int m = 0; m < edit.pointCount; m++) {
            int pt = edit.points[m];
            Vector3 p = edit.world[pt];
            if ((p - center).sqrMagnitude >= r2) continue;
            if (cam2 > 0f && (p - camPos).sqrMagnitude > cam2) continue;
            // ptTriStart is a prefix table: the triangles touching pt are ptTriList[ptTriStart[pt]
            // .. ptTriStart[pt + 1]).
            for (int s = edit.ptTriStart[pt], e2 = edit.ptTriStart[pt + 1]; s < e2; s++) {
                int t = edit.ptTriList[s];
                int a = edit.tris[t * 3], b = edit.tris[t * 3 + 1], c = edit.tris[t * 3 + 2];
                // The cross product is not normalised, so larger triangles weigh more, and a
                // triangle shared by several dab points is added once per point.
                sum += Vector3.Cross(edit.verts[b] - edit.verts[a], edit.verts[c] - edit.verts[a]);
            }
        }
        // An exact zero sum (no points in the dab, or faces cancelling out) is returned as zero
        // rather than normalised. The world-space sum is flipped by windingSign and taken back to
        // object space through the transpose of worldToLocal, the transform that carries normals.
        return (sum.x == 0f && sum.y == 0f && sum.z == 0f)
            ? Vector3.zero
            : MeshWinding.Unit(edit.worldToLocal.transpose.MultiplyVector(
                MeshWinding.Unit(sum) * edit.windingSign));
    }

    /// <summary>
    /// Shared scratch lists reused by every Dab so a stroke allocates nothing; this makes Dab
    /// non-reentrant and single-threaded.
    /// </summary>
    static readonly List<int> pts = new List<int>();
    static readonly List<Vector3> targets = new List<Vector3>();

    // One dab at planePoint/planeNormal:
    // - pull - every point inside sphere(center, r), capped at maxCam from
    //   the camera when maxCam > 0, and skipping border points when
    //   pinBorders is set;
    // - weight - full inside the core fraction of the radius, smoothstep
    //   down to zero at the rim;
    // - trim - anything above the plane comes down toward it by
    //   clamp01(strength * weight) of its height;
    // - relax - the point moves toward its neighbours' average, with the
    //   component along the plane normal removed, by clamp01(relax * weight);
    // - points more than 2% of the radius below the plane are left alone.
    // Returns the number of points moved.
    public static int Dab(MeshSmoothEdit edit, Vector3 center, float r, Vector3 camPos, float maxCam,
                          Vector3 planePoint, Vector3 planeNormal, float strength, float core,
                          float relax, bool pinBorders) {
        // A zero or negative strength does nothing at all, even when relax is set.
        if (edit == null || !edit.Valid || r <= 0f || strength <= 0f) return 0;

        // A near-zero normal gives no plane. The normal is otherwise used as given, so heights are
        // measured in units of its length; a unit normal keeps h in world units.
        if (planeNormal.sqrMagnitude < 1e-12f) return 0;

        float r2 = r * r;
        float cam2 = maxCam > 0f ? maxCam * maxCam : 0f;
        // Example: with r = 0.5 a point up to 0.01 below the plane is still processed; it is not
        // trimmed (h <= 0) but can still be relaxed.
        float eps = r * 0.02f; // tolerance below the plane
        // Capped at 0.95 so the falloff divisor 1 - c never reaches zero.
        float c = Mathf.Clamp(core, 0f, 0.95f);

        pts.Clear();
        targets.Clear();
        for (int m = 0; m < edit.pointCount; m++) {
            int pt = edit.points[m];
            Vector3 p = edit.world[pt];
            float d2 = (p - center).sqrMagnitude;
            if (d2 >= r2) continue;
            if (cam2 > 0f && (p - camPos).sqrMagnitude > cam2) continue;
            if (pinBorders && edit.border[pt]) continue;

            // Signed height above the plane; positive means on the side the normal points to.
            float h = Vector3.Dot(p - planePoint, planeNormal);
            if (h < -eps) continue; // below the plane - never pulled up

            // Example: with c = 0.5 and d = 0.75, u = 0.5 and g = 0.5; the weight runs from 1 at d
            // = c down to 0 at the rim d = 1.
            float d = Mathf.Sqrt(d2) / r;
            float g;
            if (d <= c) g = 1f;
            else {
                float u = Mathf.Clamp01((1f - d) / (1f - c));
                g = u * u * (3f - 2f * u);
            }

            Vector3 to = p;

            // Example: h = 0.2, strength = 2, g = 0.3 gives factor 0.6, so the point drops 0.12; a
            // factor reaching 1 lands it exactly on the plane and never goes past.
            if (h > 0f) to -= planeNormal * (h * Mathf.Clamp01(strength * g)); // trim

            if (relax > 0f) {
                // nbStart is a prefix table like ptTriStart; a point with no neighbours skips
                // relaxing, which also avoids dividing by zero.
                int a = edit.nbStart[pt], be = edit.nbStart[pt + 1];
                if (be > a) {
                    Vector3 cen = Vector3.zero;
                    // The neighbours' positions are read from world before any moves are applied,
                    // so every point in this dab relaxes against the same unmoved surface.
                    for (int k = a; k < be; k++) cen += edit.world[edit.nbList[k]];
                    cen /= (be - a);
                    Vector3 lap = cen - p;
                    // Removing the normal component keeps relaxing from changing a point's height,
                    // so it can neither undo the trim nor lift points. This assumes a unit normal.
                    lap -= planeNormal * Vector3.Dot(lap, planeNormal);
                    to += lap * Mathf.Clamp01(relax * g);
                }
            }

            float mv = (to - p).sqrMagnitude;
            // Tiny moves are dropped so they do not count as moved points or reach ApplyMoves.
            if (mv < 1e-20f) continue;
            float movd = Mathf.Sqrt(mv);
            // maxMove and sumMove add up across dabs; this method never resets them.
            if (movd > edit.maxMove) edit.maxMove = movd;
            edit.sumMove += movd;
            pts.Add(pt);
            targets.Add(to);
        }
        // lastMoved is reset here because ApplyMoves is not called when nothing moved.
        if (pts.Count == 0) { edit.lastMoved = 0; return 0; }
        return edit.ApplyMoves(pts, targets);
    }
}
