using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the mesh for a pen-drawn line: the path resamples to even spacing and a swept
/// tube (round: N-gon rings, strap: flat ribbon) is built along it, framed against the
/// hold plane's normal. Pure build math, no Unity scene object.
/// </summary>
public static class MeshPenLine {
    /// <summary>Even resample at `spacing`, always keeping the exact endpoints.</summary>
    public static List<Vector3> Resample(List<Vector3> path, float spacing) {
        List<Vector3> even = new List<Vector3>();
        if (path == null || path.Count == 0) return even;
        even.Add(path[0]);
        if (path.Count == 1 || spacing <= 0f) {
            for (int i = 1; i < path.Count; i++) even.Add(path[i]);
            return even;
        }
        // Walk one persistent stride pointer along the path: consecutive points
        // spacing apart, the remainder carried across waypoints.
        float carry = 0f;
        for (int i = 1; i < path.Count; i++) {
            Vector3 a = path[i - 1], b = path[i];
            float seg = Vector3.Distance(a, b);
            if (seg <= 0f) continue;
            // t is the distance into this segment of the next sample. The carry is what was left
            // over from the previous segments.
            float t = spacing - carry;
            while (t <= seg) {
                even.Add(Vector3.Lerp(a, b, t / seg));
                t += spacing;
            }
            // For example, with seg 2.5 and spacing 1, samples land at 1 and 2, and carry is 0.5,
            // so the next segment starts at 0.5.
            carry = seg - (t - spacing);
        }
        Vector3 end = path[path.Count - 1];
        // A tail shorter than 35% of spacing is folded into the last sample instead of leaving a
        // tiny final step. The exact endpoint is kept either way.
        if (Vector3.Distance(even[even.Count - 1], end) > spacing * 0.35f) even.Add(end);
        else even[even.Count - 1] = end;
        return even;
    }

    /// <summary>Smoothing passes over interior points (endpoints fixed) - kills
    /// mouse steps without rounding the author's intent.</summary>
    public static void Smooth(List<Vector3> p, int passes) {
        if (p == null || p.Count < 3) return;
        // Writes go to a snapshot, so each pass reads only the previous pass's positions and not
        // ones already updated in the same pass.
        Vector3[] snapshot = new Vector3[p.Count];
        for (int pass = 0; pass < passes; pass++) {
            for (int i = 1; i + 1 < p.Count; i++)
                snapshot[i] = p[i] * 0.5f + (p[i - 1] + p[i + 1]) * 0.25f;
            for (int i = 1; i + 1 < p.Count; i++) p[i] = snapshot[i];
        }
    }

    public static float Length(List<Vector3> p) {
        float total = 0f;
        for (int i = 1; i < p.Count; i++) total += Vector3.Distance(p[i - 1], p[i]);
        return total;
    }

    public static bool Build(List<Vector3> path, Vector3 planeNormal, MeshPenLineShape shape, float radius,
        float thickness, int sides, MeshDrawShape into) {
        return Build(path, planeNormal, shape, radius, thickness, sides, 0f, into);
    }

    /// <summary>
    /// The full sweep: `twistDegrees` rotates the cross-section about the travel axis;
    /// strap is 2*radius wide and `thickness` thick (never thinner than 2% of the radius),
    /// while round is an N-gon of 3 to 32 sides. <paramref name="into"/> is the caller's
    /// sink, cleared first.
    /// </summary>
    public static bool Build(List<Vector3> path, Vector3 planeNormal, MeshPenLineShape shape, float radius,
        float thickness, int sides, float twistDegrees, MeshDrawShape into) {
        into.Clear();
        if (path == null || radius <= 0f) return false;
        List<Vector3> p = new List<Vector3>();
        for (int i = 0; i < path.Count; i++) {
            // Points closer than 1% of the radius to the last kept point are dropped. The
            // threshold is a squared distance of r² × 1e-4.
            if (p.Count == 0 || (path[i] - p[p.Count - 1]).sqrMagnitude > radius * radius * 1e-4f) p.Add(path[i]);
        }
        int n = p.Count;
        if (n < 2) return false;
        Vector3[] T = new Vector3[n], X = new Vector3[n], Y = new Vector3[n];
        Vector3 hold = planeNormal.sqrMagnitude > 1e-20f ? planeNormal.normalized : Vector3.up;
        for (int i = 0; i < n; i++) {
            // Central differences are used inside the path and one-sided differences at the ends.
            Vector3 t = i == 0 ? p[1] - p[0] : i == n - 1 ? p[n - 1] - p[n - 2] : p[i + 1] - p[i - 1];
            t = MeshWinding.Unit(t);
            if (t == Vector3.zero) t = i > 0 ? T[i - 1] : Vector3.forward;
            T[i] = t;
            Vector3 binormal = Vector3.Cross(hold, t);
            // When the travel direction is parallel to the hold normal, the previous frame is
            // reused so the section does not flip.
            if (binormal.sqrMagnitude < 1e-8f) binormal = i > 0 ? X[i - 1] : TubeSweep.AnyPerpendicular(t);
            // The binormal is projected off t before normalising, so X, Y and T form an
            // orthonormal frame.
            binormal = (binormal - t * Vector3.Dot(binormal, t)).normalized;
            X[i] = binormal;
            Y[i] = Vector3.Cross(t, binormal).normalized;
        }
        if (Mathf.Abs(twistDegrees) > 1e-4f) {
            // Every frame rotates by the same angle about the travel axis.
            float rad = twistDegrees * Mathf.Deg2Rad;
            float ct = Mathf.Cos(rad), st = Mathf.Sin(rad);
            for (int i = 0; i < n; i++) {
                Vector3 x = X[i], y = Y[i];
                // This rotates (X, Y) by the twist angle inside the cross-section plane.
                X[i] = x * ct + y * st;
                Y[i] = y * ct - x * st;
            }
        }
        // The strap's half-thickness is at least 1% of the radius, so the strap never collapses
        // flat.
        if (shape == MeshPenLineShape.Strap) BuildStrap(p, T, X, Y, radius, Mathf.Max(thickness, radius * 0.02f) * 0.5f, into);
        else BuildRound(p, T, X, Y, radius, Mathf.Clamp(sides, 3, 32), into);
        // Winding is set by Orient after building, so the builders below need not agree on
        // triangle order.
        into.Orient();
        return !into.Empty;
    }

    static void BuildRound(List<Vector3> p, Vector3[] T, Vector3[] X, Vector3[] Y, float r, int sides, MeshDrawShape s) {
        int n = p.Count;
        for (int i = 0; i < n; i++) {
            for (int k = 0; k < sides; k++) {
                float th = k * Mathf.PI * 2f / sides;
                Vector3 dir = X[i] * Mathf.Cos(th) + Y[i] * Mathf.Sin(th);
                s.Add(p[i] + dir * r, dir);
            }
        }
        for (int i = 0; i + 1 < n; i++) {
            int r0 = i * sides, r1 = r0 + sides;
            for (int k = 0; k < sides; k++) {
                int k2 = (k + 1) % sides;
                // Rings are stored one after another, sides points each. k2 wraps the last side
                // back to 0 to close the tube.
                s.Quad(r0 + k, r0 + k2, r1 + k2, r1 + k);
            }
        }
        Cap(p, T, X, Y, 0, -1f, r, sides, s);
        Cap(p, T, X, Y, n - 1, 1f, r, sides, s);
    }

    /// <summary>
    /// One disc cap (apex fan) on the exact N-gon ring of the cross-section, so the caps
    /// and the tube never leave a hole at the ends.
    /// </summary>
    static void Cap(List<Vector3> p, Vector3[] T, Vector3[] X, Vector3[] Y, int k, float sign, float r, int sides, MeshDrawShape s) {
        // The start cap faces back along the path (sign -1) and the end cap faces forward.
        Vector3 n = T[k] * sign;
        int apex = s.Add(p[k], n);
        int ring = s.PointCount;
        for (int j = 0; j < sides; j++) {
            float th = j * Mathf.PI * 2f / sides;
            // The cap uses its own ring points rather than the tube's, so the cap can take a flat
            // normal while the ring positions match exactly.
            s.Add(p[k] + (X[k] * Mathf.Cos(th) + Y[k] * Mathf.Sin(th)) * r, n);
        }
        for (int j = 0; j < sides; j++) s.Tri(apex, ring + j, ring + (j + 1) % sides);
    }

    /// <summary>
    /// Flat ribbon: four faces of a 2w x 2h rectangle swept along the path, with flat end
    /// caps at both path endpoints.
    /// </summary>
    static void BuildStrap(List<Vector3> p, Vector3[] T, Vector3[] X, Vector3[] Y, float w, float h, MeshDrawShape s) {
        int n = p.Count;
        Vector2[] cornerSign = { new Vector2(-w, -h), new Vector2(w, -h), new Vector2(w, h), new Vector2(-w, h) };
        // Face normals along the frame axes, one per side of the rectangle.
        Vector2[] cornerNorms = { new Vector2(0f, -1f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(-1f, 0f) };
        for (int f = 0; f < 4; f++) {
            Vector2 a = cornerSign[f], b = cornerSign[(f + 1) % 4];
            // Each face gets its own vertices, giving hard edges at the four corners.
            int face = s.PointCount;
            for (int i = 0; i < n; i++) {
                Vector3 fn = X[i] * cornerNorms[f].x + Y[i] * cornerNorms[f].y;
                s.Add(p[i] + X[i] * a.x + Y[i] * a.y, fn);
                s.Add(p[i] + X[i] * b.x + Y[i] * b.y, fn);
            }
            for (int i = 0; i + 1 < n; i++) {
                // There are two points per path sample, so q2 and q3 are the next sample's pair.
                int q0 = face + i * 2, q1 = q0 + 1, q2 = q0 + 3, q3 = q0 + 2;
                s.Quad(q0, q1, q2, q3);
            }
        }
        for (int e = 0; e < 2; e++) {
            int i = e == 0 ? 0 : n - 1;
            Vector3 n0 = T[i] * (e == 0 ? -1f : 1f);
            int q = s.PointCount;
            for (int c = 0; c < 4; c++) s.Add(p[i] + X[i] * cornerSign[c].x + Y[i] * cornerSign[c].y, n0);
            s.Quad(q, q + 1, q + 2, q + 3);
        }
    }
}
