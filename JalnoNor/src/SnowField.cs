using System.Diagnostics;
using UnityEngine;

/// <summary>
/// A snow depth layer on the live model: a grid laid in the model's own local space across the chosen up axis, each cell cast from above to remember the surface height and how squarely it faces up.
/// </summary>
public class SnowField : MonoBehaviour
{
    public PaintEngine paintEngine;
    public Vector3 axisU = Vector3.right;
    public Vector3 axisV = Vector3.forward;
    public Vector3 axisUp = Vector3.up;
    public float cell = 0.01f;
    public Vector3 origin;
    public int nx;
    public int ny;
    public bool[] hit;
    public float[] surfH;
    public float[] nUp;
    /// <summary>
    /// Snow thickness per cell.
    /// </summary>
    public float[] depth;
    public int hitCount;
    public float modelSize = 1f;
    public int buildMs;
    public string lastProblem = "";
    /// <summary>
    /// Bumped whenever the grid or any depth value changes.
    /// </summary>
    public int version;
    public int builds;
    public float castTop;
    public float castReach;

    public bool IsBuiltFor(Transform r)
    {
        // Requiring nx and ny above 1 matches the smallest grid that Bilinear will sample.
        return r != null && root == r && hit != null && hit.Length == nx * ny && nx > 1 && ny > 1;
    }

    public bool HasSnow()
    {
        if (depth == null)
        {
            return false;
        }
        for (int i = 0; i < depth.Length; i++)
        {
            if (depth[i] > 0f)
            {
                return true;
            }
        }
        return false;
    }

    public void Forget()
    {
        root = null;
        hit = null;
        surfH = null;
        nUp = null;
        depth = null;
        nx = ny = 0;
        hitCount = 0;
        // Clearing the grid counts as a build, so anything watching builds or version sees the
        // change.
        builds++;
        version++;
    }

    /// <summary>
    /// Lay the grid over the model's visible meshes across the given up direction and cast each cell down onto the surface. When the same model is rebuilt along the same axis, the existing snow is carried over onto the new grid.
    /// </summary>
    public bool Build(Transform modelRoot, Vector3 worldDir, int resolution)
    {
        lastProblem = "";
        if (modelRoot == null)
        {
            lastProblem = "no model";
            return false;
        }
        Stopwatch w = Stopwatch.StartNew();
        // The up direction is taken into the model's local space, so the grid follows the model
        // when it moves, turns or scales. A zero direction, whether given or produced by the
        // transform, falls back to local up.
        Vector3 axis = modelRoot.InverseTransformDirection(worldDir.sqrMagnitude > 1e-12f ? worldDir.normalized : Vector3.up);
        if (axis.sqrMagnitude < 1e-12f)
        {
            axis = Vector3.up;
        }
        axis.Normalize();
        // The helper axis is switched to right when the up axis lies close to forward, so the
        // cross product never collapses to zero length.
        Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.z) < 0.9f ? Vector3.forward : Vector3.right).normalized;
        Vector3 v = Vector3.Cross(u, axis).normalized;
        float minU = float.MaxValue;
        float maxU = float.MinValue;
        float minV = float.MaxValue;
        float maxV = float.MinValue;
        float minA = float.MaxValue;
        float maxA = float.MinValue;
        Renderer[] renderers = modelRoot.GetComponentsInChildren<Renderer>(false);
        Matrix4x4 inv = modelRoot.worldToLocalMatrix;
        int drawn = 0;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer rend = renderers[i];
            if (rend == null || !rend.enabled)
            {
                continue;
            }
            if (rend.GetComponent<PaintSurfaceExclude>() != null || rend.GetComponent<SnowMeshTag>() != null || rend.GetComponent<SandstormMeshTag>() != null)
            {
                continue;
            }
            // Only mesh and skinned mesh renderers count toward the bounds.
            if (!(rend is MeshRenderer) && !(rend is SkinnedMeshRenderer))
            {
                continue;
            }
            Bounds bd = rend.bounds;
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = new((c & 1) == 0 ? bd.min.x : bd.max.x, (c & 2) == 0 ? bd.min.y : bd.max.y, (c & 4) == 0 ? bd.min.z : bd.max.z);
                Vector3 p = inv.MultiplyPoint3x4(corner);
                float pu = Vector3.Dot(p, u);
                float pv = Vector3.Dot(p, v);
                float pa = Vector3.Dot(p, axis);
                if (pu < minU) minU = pu;
                if (pu > maxU) maxU = pu;
                if (pv < minV) minV = pv;
                if (pv > maxV) maxV = pv;
                if (pa < minA) minA = pa;
                if (pa > maxA) maxA = pa;
            }
            drawn++;
        }
        if (drawn == 0)
        {
            lastProblem = "the model has no visible meshes";
            return false;
        }
        float du = Mathf.Max(1e-5f, maxU - minU);
        float dv = Mathf.Max(1e-5f, maxV - minV);
        float da = Mathf.Max(1e-5f, maxA - minA);
        // With resolution 256, du = 2 and dv = 1, h = 2/256 = 0.0078125, giving gx = 256 + 3 = 259
        // and gy = 128 + 3 = 131.
        int resY = Mathf.Clamp(resolution, 16, 1024);
        float h = Mathf.Max(du, dv) / resY;
        // The three extra cells cover the one-cell margin before the minimum, the end of the range
        // and the rounding up.
        int gx = Mathf.CeilToInt(du / h) + 3;
        int gy = Mathf.CeilToInt(dv / h) + 3;
        // The existing snow is carried over only for the same model built along the same axis.
        bool seed = IsBuiltFor(modelRoot) && depth != null && Vector3.Dot(axis, axisUp) > 0.9999f;
        // The old grid is saved here because the fields below overwrite it before the carry-over
        // step reads it.
        float[] oldDepth = depth;
        Vector3 oldOrigin = origin;
        Vector3 oldU = axisU;
        Vector3 oldV = axisV;
        float oldCell = cell;
        int oldNx = nx;
        int oldNy = ny;
        root = modelRoot;
        axisUp = axis;
        axisU = u;
        axisV = v;
        cell = h;
        nx = gx;
        ny = gy;
        // The origin sits one cell before the minimum on both u and v, so the edge cells fall just
        // outside the bounds.
        origin = u * (minU - h) + v * (minV - h);
        modelSize = Mathf.Max(du, Mathf.Max(dv, da));
        int n = nx * ny;
        hit = new bool[n];
        surfH = new float[n];
        nUp = new float[n];
        depth = new float[n];
        // Rays start 5% of the height extent plus one cell above the highest bound. They reach 10%
        // plus two cells past the full extent, so they clear the model at both ends.
        float topA = maxA + da * 0.05f + h;
        float reachA = maxA - minA + da * 0.1f + 2f * h;
        castTop = topA;
        castReach = reachA;
        Vector3 rayDir = -modelRoot.TransformDirection(axis).normalized;
        // Distances are in local units, so the reach is scaled by the length of the up axis in
        // world space before it is passed to the raycast.
        float lenScale = modelRoot.TransformVector(axis).magnitude;
        float maxDist = reachA * Mathf.Max(1e-6f, lenScale);
        int castMask = OrientationGizmo.PaintRaycastMask();
        hitCount = 0;
        for (int j = 0; j < ny; j++)
        {
            for (int i = 0; i < nx; i++)
            {
                int k = j * nx + i;
                Vector3 start = origin + u * (i * h) + v * (j * h) + axis * topA;
                Ray ray = new(modelRoot.TransformPoint(start), rayDir);
                bool ok = paintEngine != null ? paintEngine.PaintRaycast(ray, maxDist, castMask, out RaycastHit rc) : Physics.Raycast(ray, out rc, maxDist, castMask);
                // Hits on colliders outside this model's hierarchy are ignored, and those cells
                // stay empty.
                if (ok && rc.collider != null && rc.collider.transform.IsChildOf(modelRoot))
                {
                    Vector3 lp = modelRoot.InverseTransformPoint(rc.point);
                    Vector3 ln = modelRoot.InverseTransformDirection(rc.normal).normalized;
                    hit[k] = true;
                    surfH[k] = Vector3.Dot(lp - origin, axis);
                    nUp[k] = Vector3.Dot(ln, axis);
                    hitCount++;
                }
            }
        }
        // Each cell that found a surface takes the old depth sampled bilinearly at its position on the old grid.
        if (seed && oldDepth != null)
        {
            for (int j = 0; j < ny; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    int k = j * nx + i;
                    if (hit[k])
                    {
                        Vector3 wp = origin + u * (i * h) + v * (j * h);
                        // These are fractional coordinates on the old grid. Points that fall
                        // outside it get zero from Bilinear.
                        float fu = Vector3.Dot(wp - oldOrigin, oldU) / oldCell;
                        float fv = Vector3.Dot(wp - oldOrigin, oldV) / oldCell;
                        depth[k] = Bilinear(oldDepth, oldNx, oldNy, fu, fv);
                    }
                }
            }
        }
        version++;
        builds++;
        buildMs = (int)w.ElapsedMilliseconds;
        // A grid with no hits still replaces the old one. The failure is reported through the
        // return value and lastProblem.
        if (hitCount == 0)
        {
            lastProblem = "no surface found under the grid (colliders still cooking?)";
        }
        return hitCount > 0;
    }

    static float Bilinear(float[] a, int w, int h, float x, float y)
    {
        if (a == null || w < 2 || h < 2)
        {
            return 0f;
        }
        // Samples outside the grid return zero snow rather than clamping to the edge.
        if (x < 0 || y < 0 || x > w - 1 || y > h - 1)
        {
            return 0f;
        }
        // The index is capped at w - 2, so x == w - 1 still reads a valid 2x2 block, with fx = 1.
        int i = Mathf.Min((int)x, w - 2);
        int j = Mathf.Min((int)y, h - 2);
        float fx = x - i;
        float fy = y - j;
        float v00 = a[j * w + i];
        float v10 = a[j * w + i + 1];
        float v01 = a[(j + 1) * w + i];
        float v11 = a[(j + 1) * w + i + 1];
        return Mathf.Lerp(Mathf.Lerp(v00, v10, fx), Mathf.Lerp(v01, v11, fx), fy);
    }

    /// <summary>
    /// Snow cover for a surface: full within angleDeg of the up axis, then a smooth falloff to zero over softDeg.
    /// </summary>
    public static float Facing(float nUpDot, float angleDeg, float softDeg)
    {
        // The angle between the surface normal and up, in degrees. The clamp keeps Acos defined
        // when rounding pushes the dot product past ±1.
        float t = Mathf.Acos(Mathf.Clamp(nUpDot, -1f, 1f)) * Mathf.Rad2Deg;
        // A near-zero softness gives a hard cutoff instead of a zero-width smoothstep.
        if (softDeg <= 1e-4f)
        {
            return t <= angleDeg ? 1f : 0f;
        }
        return 1f - MaskGenMath.SmoothStep(angleDeg, angleDeg + softDeg, t);
    }

    public Transform root;

    /// <summary>
    /// Casts down at fractional grid coordinates from the build's castTop over castReach.
    /// </summary>
    public bool CastDown(float fi, float fj, out float height, out float facing)
    {
        height = 0f;
        facing = 0f;
        if (root == null)
        {
            return false;
        }
        Vector3 start = origin + axisU * (fi * cell) + axisV * (fj * cell) + axisUp * castTop;
        return CastFrom(start, castReach, out height, out facing);
    }

    /// <summary>
    /// One ray straight down from a local point, answered the same way the cells are: the height along the up axis and how squarely the hit faces it. False for a miss or a hit outside the model.
    /// </summary>
    public bool CastFrom(Vector3 localPoint, float reachLocal, out float height, out float facing)
    {
        height = 0f;
        facing = 0f;
        if (root == null)
        {
            return false;
        }
        Vector3 rayDir = -root.TransformDirection(axisUp).normalized;
        float lenScale = Mathf.Max(1e-6f, root.TransformVector(axisUp).magnitude);
        Ray ray = new(root.TransformPoint(localPoint), rayDir);
        int mask = OrientationGizmo.PaintRaycastMask();
        bool ok = paintEngine != null ? paintEngine.PaintRaycast(ray, reachLocal * lenScale, mask, out RaycastHit rc) : Physics.Raycast(ray, out rc, reachLocal * lenScale, mask);
        if (!ok || rc.collider == null || !rc.collider.transform.IsChildOf(root))
        {
            return false;
        }
        Vector3 lp = root.InverseTransformPoint(rc.point);
        height = Vector3.Dot(lp - origin, axisUp);
        facing = Vector3.Dot(root.InverseTransformDirection(rc.normal).normalized, axisUp);
        return true;
    }

    /// <summary>
    /// Resets castTop and castReach from the height extent of the cells that found a surface.
    /// </summary>
    public void RecomputeCastRange()
    {
        float top = float.MinValue;
        float bottom = float.MaxValue;
        if (hit != null)
        {
            for (int i = 0; i < hit.Length; i++)
            {
                if (hit[i])
                {
                    if (surfH[i] > top) top = surfH[i];
                    if (surfH[i] < bottom) bottom = surfH[i];
                }
            }
        }
        // When no cell found a surface, top stays at MinValue below bottom, so both fall back to
        // zero.
        if (top < bottom)
        {
            top = 0f;
            bottom = 0f;
        }
        float modelSizeN = Mathf.Max(1e-4f, modelSize);
        castTop = top + modelSizeN * 0.05f + cell;
        // The reach runs one full model size below the lowest surface, so casts between cells can
        // still land on lower ground.
        castReach = castTop - bottom + modelSizeN;
    }

    /// <summary>
    /// Local position of grid point (fi, fj) at `height` along the up axis.
    /// </summary>
    public Vector3 PointAtF(float fi, float fj, float height)
    {
        return origin + axisU * (fi * cell) + axisV * (fj * cell) + axisUp * height;
    }

    public Vector3 PointAt(int i, int j, float extra)
    {
        // i and j must lie inside the grid, and surfH is only meaningful where hit is true.
        int id = j * nx + i;
        return origin + axisU * (i * cell) + axisV * (j * cell) + axisUp * (surfH[id] + extra);
    }

    /// <summary>
    /// One dab at a world point: every cell within `radius` whose surface height is near the dab gains or loses snow, weighted by distance and by how squarely the surface faces up.
    /// </summary>
    public bool Dab(Vector3 worldPoint, float worldRadius, float amount, float maxDepth, float hardness, float angleDeg, float softDeg, bool remove)
    {
        if (root == null || hit == null)
        {
            return false;
        }
        Vector3 lp = root.InverseTransformPoint(worldPoint);
        // The world radius is turned into local units using the scale along axisU only.
        float rLocal = worldRadius / Mathf.Max(1e-6f, root.TransformVector(axisU).magnitude);
        if (rLocal <= 0f)
        {
            return false;
        }
        float fi = Vector3.Dot(lp - origin, axisU) / cell;
        float fj = Vector3.Dot(lp - origin, axisV) / cell;
        float h = Vector3.Dot(lp - origin, axisUp);
        // The extra cell makes the search window include every cell whose centre can lie within
        // the radius.
        int span = Mathf.CeilToInt(rLocal / cell) + 1;
        int i0 = Mathf.Max(0, Mathf.FloorToInt(fi) - span);
        int i1 = Mathf.Min(nx - 1, Mathf.CeilToInt(fi) + span);
        int j0 = Mathf.Max(0, Mathf.FloorToInt(fj) - span);
        int j1 = Mathf.Min(ny - 1, Mathf.CeilToInt(fj) + span);
        // Hardness is held inside (0, 1) so the smoothstep band between rLocal * hard and rLocal
        // never has zero width.
        float hard = Mathf.Clamp(hardness, 0.01f, 0.99f);
        bool changed = false;
        for (int j = j0; j <= j1; j++)
        {
            for (int i = i0; i <= i1; i++)
            {
                int id = j * nx + i;
                if (!hit[id])
                {
                    continue;
                }
                float du = (i - fi) * cell;
                float dv = (j - fj) * cell;
                float dist = Mathf.Sqrt(du * du + dv * dv);
                // The height test stops a dab from reaching surfaces far above or below the
                // brushed point that share the same grid column.
                if (dist > rLocal || Mathf.Abs(surfH[id] - h) > rLocal)
                {
                    continue;
                }
                // The weight is 1 inside rLocal * hard and falls smoothly to 0 at rLocal.
                float weight = 1f - MaskGenMath.SmoothStep(rLocal * hard, rLocal, dist);
                float facing = Facing(nUp[id], angleDeg, softDeg);
                float amt = weight * facing;
                if (!remove && amt <= 0f)
                {
                    continue;
                }
                float cur = depth[id];
                float next;
                if (remove)
                {
                    // Removal is weighted by distance only, not by facing, so snow on steep cells
                    // can still be brushed off.
                    next = Mathf.Max(0f, cur - amount * weight);
                }
                else
                {
                    // The cap shrinks with facing. At half facing and maxDepth 0.1, the cell stops
                    // growing at 0.05.
                    float target = maxDepth * facing;
                    // Adding never lowers a cell that is already at or above its cap.
                    next = cur >= target ? cur : Mathf.Min(target, cur + amount * amt);
                }
                // The version only moves when a value actually changed.
                if (next != cur)
                {
                    depth[id] = next;
                    changed = true;
                }
            }
        }
        if (changed)
        {
            version++;
        }
        return changed;
    }

    /// <summary>
    /// Total cover: every angle-facing cell at the cap.
    /// </summary>
    public void CoverAll(float maxDepth, float angleDeg, float softDeg)
    {
        if (hit == null)
        {
            return;
        }
        for (int i = 0; i < depth.Length; i++)
        {
            // Existing deeper snow is kept. Cells with no surface are forced to zero.
            depth[i] = hit[i] ? Mathf.Max(depth[i], maxDepth * Facing(nUp[i], angleDeg, softDeg)) : 0f;
        }
        version++;
    }

    public void ClearSnow()
    {
        if (depth == null)
        {
            return;
        }
        System.Array.Clear(depth, 0, depth.Length);
        version++;
    }

    public float[] CopyDepth()
    {
        return depth == null ? null : (float[])depth.Clone();
    }

    public void RestoreDepth(float[] copy)
    {
        // A copy taken before a rebuild that changed the grid size has a different length and is
        // ignored.
        if (copy == null || depth == null || copy.Length != depth.Length)
        {
            return;
        }
        System.Array.Copy(copy, depth, depth.Length);
        version++;
    }
}
