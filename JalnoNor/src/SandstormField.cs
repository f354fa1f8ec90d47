using System.Diagnostics;
using UnityEngine;

/// <summary>
/// One grid of surface points and the sand drifted over it — a heightfield seen along the gravity
/// axis.  Each point holds the surface height under it, how much the surface faces up, the clear
/// run above it, and the sand depth added on top.  Several over-windows are stacked in one grid.
/// </summary>
public class SandstormField : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SandstormCorners corners;               // set on a CORNER piece
    public SandstormColumnScan scan;                 // the over-windows it is read from
    public SandstormRepose repose;
    [Tooltip("What fraction of the depth a balanced removal steals from a column it is stealing neighbours from")]
    public float overflowShare = 0f;

    public Transform root;
    public Vector3 origin;
    public int nx, ny;
    public bool[] hit;
    public float[] surfH;                            // the surface under each column
    public float[] nUp;
    public float[] depth;                            // the sand added above it

    // Which over-window each row and column belongs to (`SandstormColumnScan`).  One window is the
    // whole grid; with several the grid is stacked — window 0 at rows [0, rowsPerLayer), the next
    // window's rows starting a fixed `layerRows` after it — so every array here keeps its shape and
    // every `j * nx + i` indexing still holds.
    [HideInInspector] public int rowsPerLayer;       // rows one window actually has
    /// <summary>
    /// Stored row j of window L is L * layerRows + j; rows from rowsPerLayer up to layerRows stay
    /// empty.
    /// </summary>
    [HideInInspector] public int layerRows;          // rows one window OCCUPIES in the grid — its height plus a gap

    public int layers = 1;
    public int LayerCount() { return layers >= 1 ? layers : 1; }
    /// <summary>
    /// Zero means a single window, so the stride is the whole grid height.
    /// </summary>
    public int RowStride() { return layerRows <= 0 ? ny : layerRows; }
    public int RowsIn() { return rowsPerLayer <= 0 ? ny : rowsPerLayer; }
    public int RowStart(int layer) { return layer * RowStride(); }
    public int LayerOfRow(int j)
    {
        int stride = RowStride();
        if (stride <= 0) return 0;
        // The clamp sends rows past the last window to the last window and never gives a negative
        // layer.
        return Mathf.Clamp(j / stride, 0, LayerCount() - 1);
    }

    /// <summary>
    /// The row within its own window for a STORED row.  With one window it is the row itself.
    /// </summary>
    public float RealRow(float fj)
    {
        int stride = RowStride();
        if (stride <= 0 || LayerCount() <= 1) return fj;
        // With stride 12, stored row 27.5 is in window 2 and is row 3.5 of it.
        int l = Mathf.Clamp(Mathf.FloorToInt(fj / stride), 0, LayerCount() - 1);
        return fj - l * stride;
    }

    /// <summary>The scan's column index for a stored grid index, or -1 in the gap between windows.</summary>
    public int ColumnOf(int k)
    {
        if (nx <= 0) return -1;
        int i = k % nx;
        int j = k / nx;
        // With stride 12 and 10 rows per window, stored row 22 gives row 10 and is in the gap, so
        // -1.
        int row = j - LayerOfRow(j) * RowStride();
        if (row < 0 || row >= RowsIn()) return -1;
        return row * nx + i;
    }

    /// <summary>Whether the scan finds solid at height `h` in this point's column, and its top.</summary>
    public bool ColumnSolidAt(int k, float h, out float solidTop)
    {
        solidTop = h;
        // The scan must match this grid's width, or the column indices would point at other
        // columns.
        if (scan == null || scan.hitCount == null || scan.nx != nx) return false;
        int col = ColumnOf(k);
        if (col < 0) return false;
        return scan.SolidAt(col, h, out solidTop);
    }

    // Every surface point's headroom — the clear run toward the source straight above it.  1e9 =
    // nothing above it.
    public float[] headroom;

    /// <summary>1 in the open, falling to 0 where the headroom is under `shelterFraction` of the model size.</summary>
    public float Shelter(int k)
    {
        if (headroom == null || k < 0 || k >= headroom.Length) return 1f;
        float room = headroom[k];
        // Anything at or above 5e8 counts as the 1e9 "nothing above" marker.
        if (room >= 5e8f) return 1f;
        // The floor keeps the smoothstep band from shrinking to zero when shelterFraction or
        // modelSize is 0.
        float lo = Mathf.Max(1e-6f, shelterFraction * modelSize);
        // With modelSize 2 and fraction 0.03, headroom 0.06 or less gives 0, and 0.12 or more
        // gives 1.
        return MaskGenMath.SmoothStep(lo, lo * 2f, room);
    }

    /// <summary>How deep the sand may get at this point — `canopyFill` of its headroom; unlimited in the open.</summary>
    public float Room(int k)
    {
        if (headroom == null || k < 0 || k >= headroom.Length) return float.MaxValue;
        float room = headroom[k];
        if (room >= 5e8f) return float.MaxValue;
        // With headroom 0.4 and canopyFill 0.7 the sand may reach 0.28 deep.
        return room * canopyFill;
    }

    public float levelBoost = 3f;    // how much faster a column below the fill level rises
    [Tooltip("Headroom under this fraction of the model size is no place for sand — the strip a shell leaves between two surfaces that nearly touch (0 disables)")]
    public float shelterFraction = 0.03f;
    [Tooltip("How full a column is allowed to fill, as a fraction of the clear run above it (0 disables).  1 lets two surfaces meet flush — between two RAISED objects, even one sitting half-submerged beside a SMALLER one submerges with it, because the sand reaches the top of the higher one.  Below 1 keeps the gap open, so the low object is still read")]
    public float canopyFill = 0.7f;

    public Vector3 axisU = Vector3.right, axisV = Vector3.forward, axisUp = Vector3.up;
    public float cell = 0.01f;
    public int hitCount, underCanopy;
    public int buildMs, version, builds;
    public float castTop, castReach;
    public float modelSize = 1f;

    public string lastProblem = "";

    public bool IsBuiltFor(Transform r)
    {
        // Needs at least 2×2 points, since bilinear reads use a point and its next neighbour.
        return r != null && root == r && hit != null && hit.Length == nx * ny && nx > 1 && ny > 1;
    }

    public bool HasSand()
    {
        if (depth == null) return false;
        for (int i = 0; i < depth.Length; i++) if (depth[i] > 0f) return true;
        return false;
    }

    /// <summary>The over-window scan on this object, created when needed.</summary>
    public SandstormColumnScan Scan()
    {
        if (scan == null)
        {
            scan = GetComponent<SandstormColumnScan>();
            if (scan == null) scan = gameObject.AddComponent<SandstormColumnScan>();
        }

        return scan;
    }

    /// <summary>
    /// The repose component on this object — created when needed, and wired to this field and to
    /// the rim.
    /// </summary>
    public SandstormRepose Repose()
    {
        if (repose == null)
        {
            repose = GetComponent<SandstormRepose>();
            if (repose == null) repose = gameObject.AddComponent<SandstormRepose>();
        }

        // Only filled when empty, so a field already wired in by hand is kept.
        if (repose.field == null) repose.field = this;

        if (repose.rim == null && corners != null) repose.rim = corners.rim;
        // The corners' rim comes first; otherwise the rim on this object is used.
        if (repose.rim == null) repose.rim = GetComponent<SandstormRim>();

        return repose;
    }

    /// <summary>Drop the surface too — the model is gone (prefab instance swapped).</summary>
    public void Forget()
    {
        root = null;
        hit = null; surfH = null; nUp = null;
        depth = null; headroom = null;
        nx = ny = 0; layers = 1; rowsPerLayer = 0; layerRows = 0;
        hitCount = 0;
        if (scan != null) scan.Forget();
        if (repose != null) repose.ClearDirty();
        // Bumping version and builds tells readers that the old grid is gone.
        builds++; version++;
    }

    // ---------------------------------------------------------------- building

    /// <summary>
    /// Builds the grid along -axisUp from the column scan.  The grid is the model's footprint along
    /// the gravity axis, padded by one cell on the low sides.
    /// </summary>
    public bool Build(Transform modelRoot, Vector3 worldDir, int resolution)
    {
        lastProblem = "";
        if (modelRoot == null) { lastProblem = "no model"; return false; }
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // The direction is taken in root-local coordinates, so the bounds, the origin and every cast
        // below all live in the same space as the points themselves.
        Vector3 up = modelRoot.InverseTransformDirection(worldDir.sqrMagnitude > 1e-12f ? worldDir.normalized : Vector3.up);
        // A direction that collapses under the root's transform falls back to local up.
        if (up.sqrMagnitude < 1e-12f) up = Vector3.up;
        up.Normalize();
        // Crosses with forward unless up is near the z axis, where right is used so the cross
        // product is not zero.
        Vector3 u = Vector3.Cross(up, Mathf.Abs(up.z) < 0.9f ? Vector3.forward : Vector3.right).normalized;
        Vector3 v = Vector3.Cross(u, up).normalized;

        // bounds of the model's meshes along the two in-plane axes and along gravity
        float u0 = float.MaxValue, u1 = float.MinValue, v0 = float.MaxValue, v1 = float.MinValue;
        float h0 = float.MaxValue, h1 = float.MinValue;
        var rends = modelRoot.GetComponentsInChildren<Renderer>(false);
        Matrix4x4 toLocal = modelRoot.worldToLocalMatrix;
        int meshes = 0;
        for (int i = 0; i < rends.Length; i++)
        {
            var r = rends[i];
            if (r == null || !r.enabled) continue;
            // Only enabled mesh renderers that take paint count toward the bounds.
            if (r.GetComponent<PaintSurfaceExclude>() != null) continue;   // not paintable, so not sand
            // Leaving out the sand and snow meshes keeps the sand from growing its own footprint.
            if (r.GetComponent<SandstormMeshTag>() != null) continue;      // the app's own sand mesh
            if (r.GetComponent<SnowMeshTag>() != null) continue;           // the app's own snow
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;

            Bounds b = r.bounds;
            // All 8 corners of the world box are projected, because the gravity frame can be
            // tilted against it.
            for (int c = 0; c < 8; c++)
            {
                Vector3 wp = new Vector3((c & 1) == 0 ? b.min.x : b.max.x,
                                         (c & 2) == 0 ? b.min.y : b.max.y,
                                         (c & 4) == 0 ? b.min.z : b.max.z);
                // corners go through the SAME matrix the casts use
                Vector3 p = toLocal.MultiplyPoint3x4(wp);
                float pu = Vector3.Dot(p, u), pv = Vector3.Dot(p, v), ph = Vector3.Dot(p, up);
                if (pu < u0) u0 = pu; if (pu > u1) u1 = pu;
                if (pv < v0) v0 = pv; if (pv > v1) v1 = pv;
                if (ph < h0) h0 = ph; if (ph > h1) h1 = ph;
            }
            meshes++;
        }
        if (meshes == 0) { lastProblem = "the model has no visible meshes"; return false; }

        float sizeU = Mathf.Max(1e-5f, u1 - u0), sizeV = Mathf.Max(1e-5f, v1 - v0), sizeH = Mathf.Max(1e-5f, h1 - h0);
        // With resolution 256 and a footprint of 2 × 1, a cell is 2/256 ≈ 0.0078.
        int res = Mathf.Clamp(resolution, 16, 1024);
        float c2 = Mathf.Max(sizeU, sizeV) / res;

        // One pad cell on the low side plus rounding slack gives +3; the origin below is offset by
        // one cell.
        int nx2 = Mathf.CeilToInt(sizeU / c2) + 3, ny2 = Mathf.CeilToInt(sizeV / c2) + 3;

        // DEPTH CARRIES ACROSS A REBUILD.  When the model and the gravity axis are unchanged, the
        // sand is copied by column from the old grid.  The snapshot is taken BEFORE anything is
        // overwritten.
        bool same = IsBuiltFor(modelRoot) && depth != null && Vector3.Dot(up, axisUp) > 0.9999f;
        float[] oldDepth = depth, oldSurf = surfH;
        bool[] oldHit = hit;
        Vector3 oldOrigin = origin, oldU = axisU, oldV = axisV;
        float oldCell = cell;
        int oldNX = nx, oldRows = RowsIn(), oldStride = RowStride(), oldLayers = LayerCount();

        root = modelRoot; axisUp = up; axisU = u; axisV = v; cell = c2;
        // The origin is one cell below the low bounds on u and v, which matches the padding in nx2
        // and ny2.
        origin = u * (u0 - c2) + v * (v0 - c2);
        modelSize = Mathf.Max(sizeU, Mathf.Max(sizeV, sizeH));

        // THE CAST SPACE — ONE top and ONE reach for the whole build.  The model's own height runs
        // over [h0, h1] in gravity-relative coordinates; the cast starts 5% of the height plus a
        // cell above the top and reaches a further 5% plus a cell below the bottom.
        float castTopH = h1 + sizeH * 0.05f + c2;
        // The cast reaches from castTopH down to 5% of the height plus a cell below the bottom,
        // h0.
        float castReachH = h1 - h0 + sizeH * 0.1f + 2f * c2;
        castTop = castTopH;
        castReach = castReachH;

        // ONE SCAN, BEFORE the grid exists — the scan decides how tall the grid must be
        var scanner = Scan();
        // The scan runs before the grid is sized, because layersUsed sets ny.
        scanner.Scan(this, modelRoot, origin, u, v, up, c2, nx2, ny2, castTopH, castTopH - castReachH);

        nx = nx2;
        rowsPerLayer = ny2;
        layerRows = ny2 + 2;                                             // two blank rows between windows
        layers = Mathf.Max(1, scanner.layersUsed);
        ny = layers * layerRows;

        int n = nx * ny;
        hit = new bool[n]; surfH = new float[n]; nUp = new float[n]; depth = new float[n];
        headroom = new float[n];
        // Every point starts at "nothing above"; only scanned hits get a real headroom.
        for (int i = 0; i < n; i++) headroom[i] = 1e9f;                  // 1e9 = nothing above it

        // Candidates are stored cap to a column, so slot = column * cap + k.
        int cap = Mathf.Max(2, scanner.maxHits);
        hitCount = 0; underCanopy = 0;
        for (int j = 0; j < ny2; j++)
        for (int i = 0; i < nx2; i++)
        {
            int st = j * nx2 + i, cnt = scanner.candCount[st];
            for (int k = 0; k < cnt; k++)
            {
                int slot = st * cap + k;
                int L = scanner.candLayer[slot];
                // Candidates outside the layers used are skipped instead of written out of range.
                if (L < 0 || L >= layers) continue;
                int idx = (L * layerRows + j) * nx + i;
                hit[idx] = true;
                surfH[idx] = scanner.candH[slot];
                nUp[idx] = scanner.candN[slot];
                headroom[idx] = scanner.candRoom[slot];
                hitCount++;
                if (headroom[idx] < 5e8f) underCanopy++;
            }
        }

        if (same && oldDepth != null && oldNX > 1 && oldRows > 1)
        {
            // The tolerance grows with both cell sizes, so a small change in resolution keeps the
            // sand on the same surface.
            float hTol = cell * 3f + oldCell * 3f;
            for (int L = 0; L < layers && L < oldLayers; L++)
            for (int j = 0; j < ny2; j++)
            for (int i = 0; i < nx2; i++)
            {
                int idx = (L * layerRows + j) * nx + i;
                if (!hit[idx]) continue;
                Vector3 p = origin + u * (i * cell) + v * (j * cell);
                float fi = Vector3.Dot(p - oldOrigin, oldU) / oldCell;
                float fj = Vector3.Dot(p - oldOrigin, oldV) / oldCell;
                // Points outside the old window get no sand instead of a clamped edge value.
                if (fi < 0f || fj < 0f || fi > oldNX - 1 || fj > oldRows - 1) continue;
                int oi = Mathf.Clamp(Mathf.RoundToInt(fi), 0, oldNX - 1);
                int oj = Mathf.Clamp(Mathf.RoundToInt(fj), 0, oldRows - 1);
                int o = (L * oldStride + oj) * oldNX + oi;
                if (oldHit == null || o >= oldHit.Length || !oldHit[o]) continue;
                // Sand moves only onto a surface at about the old height, not onto another floor
                // under the same column.
                if (Mathf.Abs(oldSurf[o] - surfH[idx]) > hTol) continue;
                depth[idx] = BilinearLayer(oldDepth, oldNX, oldRows, oldStride, L, fi, fj);
            }
        }

        if (repose != null) repose.ClearDirty();
        version++;
        builds++;
        buildMs = (int)sw.ElapsedMilliseconds;
        if (hitCount == 0) lastProblem = "no surface found under the grid (colliders still cooking?)";
        return hitCount > 0;
    }

    static float BilinearLayer(float[] a, int w, int rowsL, int stride, int layer, float x, float y)
    {
        if (a == null || w < 2 || rowsL < 2) return 0f;
        // Out-of-range coordinates return 0, so a read never blends rows of two windows.
        if (x < 0f || y < 0f || x > w - 1 || y > rowsL - 1) return 0f;      // never between layers

        // x0 and y0 stop one short of the edge, so x0 + 1 and y0 + 1 stay in the window.
        int x0 = Mathf.Min((int)x, w - 2), y0 = Mathf.Min((int)y, rowsL - 2);
        float fx = x - x0, fy = y - y0;
        int r0 = (layer * stride + y0) * w, r1 = r0 + w;
        if (r1 + x0 + 1 >= a.Length) return 0f;
        float a00 = a[r0 + x0], a10 = a[r0 + x0 + 1], a01 = a[r1 + x0], a11 = a[r1 + x0 + 1];
        return Mathf.Lerp(Mathf.Lerp(a00, a10, fx), Mathf.Lerp(a01, a11, fx), fy);
    }

    // ---------------------------------------------------------------- rim % routing

    /// <summary>
    /// 1 when a tilted surface is level enough to hold sand, 0 past `angleDeg + softDeg`; a hard
    /// cut at `angleDeg` when there is no soft band.
    /// </summary>
    public static float Facing(float nUpDot, float angleDeg, float softDeg)
    {
        // The clamp keeps Acos defined when rounding pushes the dot just past ±1.
        float a = Mathf.Acos(Mathf.Clamp(nUpDot, -1f, 1f)) * Mathf.Rad2Deg;
        if (softDeg <= 0.0001f) return a <= angleDeg ? 1f : 0f;
        // With angle 30 and soft 10, a 35° surface gets 0.5.
        return 1f - MaskGenMath.SmoothStep(angleDeg, angleDeg + softDeg, a);
    }

    // ---------------------------------------------------------------- dabbing

    /// <summary>Casts down along gravity from the top of the cast space, root space, against the
    /// real colliders.  A column with no hit is left empty rather than guessed.</summary>
    public bool CastDown(float fi, float fj, out float height, out float facing)
    {
        height = 0f; facing = 0f;
        if (root == null) return false;
        return CastFrom(PointAtF(fi, fj, castTop), castReach, out height, out facing);
    }

    /// <summary>
    /// The cast that SEEDS a column — started just above the column's own surface rather than from
    /// above the whole model, so anything standing over the column cannot catch the ray.  A column
    /// with nothing above it casts from the top.
    /// </summary>
    public bool CastNear(int k, float fi, float fj, out float height, out float facing)
    {
        height = 0f; facing = 0f;
        if (root == null || surfH == null || k < 0 || k >= surfH.Length) return false;

        float room = headroom != null && k < headroom.Length ? headroom[k] : 1e9f;
        if (room >= 5e8f) return CastDown(fi, fj, out height, out facing);

        // half the column's clear run, at most a few cells, above its surface
        float rise = Mathf.Min(room * 0.5f, cell * 3f);
        return CastFrom(PointAtF(fi, fj, surfH[k] + rise), castReach, out height, out facing);
    }

    /// <summary>Casts down along gravity from a root-local point against the real colliders.
    /// `reachLocal` is how far down, in root-local units.</summary>
    public bool CastFrom(Vector3 localPoint, float reachLocal, out float height, out float facing)
    {
        height = 0f; facing = 0f;
        if (root == null) return false;

        Vector3 dir = -root.TransformDirection(axisUp).normalized;
        // The local reach is scaled into world units for the raycast, which is measured in world
        // space.
        float upScale = Mathf.Max(1e-6f, root.TransformVector(axisUp).magnitude);
        Ray ray = new Ray(root.TransformPoint(localPoint), dir);

        int mask = OrientationGizmo.PaintRaycastMask();
        RaycastHit hitInfo;
        bool ok = paintEngine != null
            ? paintEngine.PaintRaycast(ray, reachLocal * upScale, mask, out hitInfo)
            : Physics.Raycast(ray, out hitInfo, reachLocal * upScale, mask);
        if (!ok || hitInfo.collider == null) return false;
        // Hits on colliders outside this model are treated as misses.
        if (!hitInfo.collider.transform.IsChildOf(root)) return false;

        Vector3 lp = root.InverseTransformPoint(hitInfo.point);
        // The height is measured from the origin along gravity, the same frame as surfH.
        height = Vector3.Dot(lp - origin, axisUp);
        facing = Vector3.Dot(root.InverseTransformDirection(hitInfo.normal).normalized, axisUp);
        return true;
    }

    /// <summary>
    /// Re-reads the surface's height range from the grid and sets the cast space from it, so it is
    /// tall enough for every point the grid holds now.
    /// </summary>
    public void RecomputeCastRange()
    {
        float top = float.MinValue, bottom = float.MaxValue;
        if (hit != null)
        {
            for (int k = 0; k < hit.Length; k++)
            {
                if (!hit[k]) continue;
                if (surfH[k] > top) top = surfH[k];
                if (surfH[k] < bottom) bottom = surfH[k];
            }
        }

        // With no hit points, the range falls back to zero instead of keeping the ±max sentinels.
        if (top < bottom) { top = 0f; bottom = 0f; }

        float size = Mathf.Max(1e-4f, modelSize);
        castTop = top + size * 0.05f + cell;
        // Reaches the whole model size below the lowest point, beyond the grid's own range.
        castReach = castTop - bottom + size;
    }

    /// <summary>Root-local point on the grid at fractional (i, j) and `height` along gravity.</summary>
    public Vector3 PointAtF(float fi, float fj, float height)
    {
        // RealRow turns a stored row back into a row of its window, so all windows map onto the
        // same footprint.
        return origin + axisU * (fi * cell) + axisV * (RealRow(fj) * cell) + axisUp * height;
    }

    /// <summary>Root-local point on the grid at integer (i, j), `extra` above the surface.</summary>
    public Vector3 PointAt(int i, int j, float extra)
    {
        int idx = j * nx + i;
        return origin + axisU * (i * cell) + axisV * (RealRow(j) * cell) + axisUp * (surfH[idx] + extra);
    }

    /// <summary>
    /// Lays sand over a brush footprint `worldPoint`/`worldRadius`.  `amount` is ADDED (or
    /// WITHDRAWN when `remove`) along gravity.  When adding, columns below the stroke's shared fill
    /// level rise toward it; the others fill up to their own cap from `maxDepth`.
    /// </summary>
    public bool Dab(Vector3 worldPoint, float worldRadius, float amount, float maxDepth,
                    float hardness, float angleDeg, float softDeg, bool remove, float flatHold)
    {
        if (root == null || hit == null) return false;
        bool cs = corners != null && corners.Ensure();

        // footprint in root space, so it stays under the cursor across orbits
        Vector3 lp = root.InverseTransformPoint(worldPoint);
        // The world radius is divided by the root's scale along u, so the brush keeps the same
        // on-screen size when the model is scaled.
        float rLocal = worldRadius / Mathf.Max(1e-6f, root.TransformVector(axisU).magnitude);
        if (rLocal <= 0f) return false;

        // the brush's centre, in grid coordinates and OFFSET along gravity
        float fi = Vector3.Dot(lp - origin, axisU) / cell;
        float fj = Vector3.Dot(lp - origin, axisV) / cell;
        // hp is the brush height along gravity, used to keep the brush from reaching floors far
        // above or below it.
        float hp = Vector3.Dot(lp - origin, axisUp);

        bool painted = false;
        for (int L = 0; L < LayerCount(); L++)
            if (DabLayer(L, fi, fj, hp, rLocal, amount, maxDepth, hardness, angleDeg, softDeg, remove, flatHold, cs))
                painted = true;

        if (painted) version++;
        return painted;
    }

    /// <summary>
    /// One window's worth of a dab.  Only cells IN this window are touched — the brush runs this
    /// once per window with the same centre and radius, so no column is dabbed twice.
    /// </summary>
    bool DabLayer(int L, float fi, float fjReal, float hp, float rLocal, float amount, float maxDepth,
                  float hardness, float angleDeg, float softDeg, bool remove, float flatHold, bool cs)
    {
        // Rows are clipped to this window so the gap rows and other windows are never touched.
        int start = RowStart(L), end = Mathf.Min(ny - 1, start + RowsIn() - 1);
        // The centre is moved into this window's stored rows, so every window is dabbed at the
        // same footprint spot.
        float fj = fjReal + start;                       // centre, in stored rows

        // One extra cell covers the rounding at the edge of the footprint.
        int reach = Mathf.CeilToInt(rLocal / cell) + 1;
        int i0 = Mathf.Max(0, Mathf.FloorToInt(fi) - reach), i1 = Mathf.Min(nx - 1, Mathf.CeilToInt(fi) + reach);
        int j0 = Mathf.Max(start, Mathf.FloorToInt(fj) - reach), j1 = Mathf.Min(end, Mathf.CeilToInt(fj) + reach);
        if (i0 > i1 || j0 > j1) return false;

        // Keeps the smoothstep band from collapsing to zero width or to the full radius.
        float h = Mathf.Clamp(hardness, 0.01f, 0.99f);

        // only surface near the brush's own height along gravity is touched
        float sellReach = rLocal * 1.5f;

        bool painted = false;
        float lvl = 0f;

        if (!remove)
        {
            // THE FILL LEVEL FOR THIS STROKE: the brush-weighted mean of surface + sand over the
            // wetted region.  Every column the stroke touches reads this ONE shared level.
            float num = 0f, den = 0f;
            for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++)
            {
                int idx = j * nx + i;
                if (!hit[idx]) continue;
                float lx = (i - fi) * cell, ly = (j - fj) * cell;
                float rl = Mathf.Sqrt(lx * lx + ly * ly);
                if (rl > rLocal || Mathf.Abs(surfH[idx] - hp) > sellReach) continue;
                float t = 1f - MaskGenMath.SmoothStep(rLocal * h, rLocal, rl);
                num += t;
                den += t * (surfH[idx] + depth[idx]);
            }
            // No weighted point means no level, so the stroke does nothing in this window.
            if (num <= 0f) return false;
            // With weights 1 and 0.5 at heights 0.2 and 0.5, the level is (0.2 + 0.25) / 1.5 =
            // 0.3.
            lvl = den / num;
        }

        for (int j = j0; j <= j1; j++)
        for (int i = i0; i <= i1; i++)
        {
            int idx = j * nx + i;
            if (!hit[idx]) continue;

            float lx = (i - fi) * cell, ly = (j - fj) * cell;
            float rl = Mathf.Sqrt(lx * lx + ly * ly);
            if (rl > rLocal || Mathf.Abs(surfH[idx] - hp) > sellReach) continue;

            // full inside `h × r`, smooth to zero at the brush's edge
            float wgt = 1f - MaskGenMath.SmoothStep(rLocal * h, rLocal, rl);

            float facing = Facing(nUp[idx], angleDeg, softDeg);

            float shelter = Shelter(idx);
            float sHead = Room(idx);        // the room left for sand under what is above this point

            float now = depth[idx];
            float want;

            // The 1% of a cell keeps columns already at the level from counting as below it.
            if (!remove && wgt > 0f && shelter > 0f && surfH[idx] + now < lvl - cell * 0.01f)
            {
                // LEVELLED: this column sits BELOW the shared level, so it rises toward it — never past it.
                float cs2 = cs ? corners.Speed(idx) : 1f;
                // The rise is boosted by at least 1× and stopped at the shared level.
                float aimed = Mathf.Min(lvl, surfH[idx] + now + amount * wgt * shelter * cs2 * Mathf.Max(1f, levelBoost));
                // The depth never drops here and never goes past the headroom cap.
                float rise = Mathf.Min(sHead, Mathf.Max(now, aimed - surfH[idx]));
                if (rise > now) { depth[idx] = rise; painted = true; }
                continue;
            }

            if (remove)
            {
                // Removal ignores facing and shelter and never goes below 0.
                want = Mathf.Max(0f, now - amount * wgt);
            }
            else
            {
                // Tilt and shelter scale the fill rate; a column with neither takes nothing.
                float w = wgt * facing * shelter;
                if (w <= 0f) continue;

                float speed = cs ? corners.Speed(idx) : 1f;
                float pool = cs ? corners.CapDepth(idx, maxDepth, flatHold) : maxDepth;
                float cap = facing * pool;
                // The headroom limit wins over the pool cap.
                if (cap > sHead) cap = sHead;

                // A column already over its cap is left as is, not cut down.
                want = now >= cap ? now : Mathf.Min(cap, now + amount * w * speed);
            }

            if (want != now) { depth[idx] = want; painted = true; }
        }

        // Only the touched rectangle of this window is marked for the repose pass.
        if (painted) Repose().Mark(L, i0, i1, j0, j1);
        return painted;
    }

    /// <summary>Fills every sheltered, level-enough present point to its local cap — bucket drop.</summary>
    public void CoverAll(float maxDepth, float angleDeg, float softDeg, float flatHold)
    {
        if (hit == null) return;
        bool cs = corners != null && corners.Ensure();
        for (int k = 0; k < depth.Length; k++)
        {
            // Points with no surface are set to zero, so stray depth there is cleared.
            if (!hit[k]) { depth[k] = 0f; continue; }
            float pool = cs ? corners.CapDepth(k, maxDepth, flatHold) : maxDepth;
            float cap = Mathf.Min(Room(k), pool * Facing(nUp[k], angleDeg, softDeg) * Shelter(k));
            // Only raises sand, so deeper hand-painted sand is kept.
            depth[k] = Mathf.Max(depth[k], cap);
        }
        version++;
    }

    /// <summary>NO SAND at all — every column back to bare surface.</summary>
    public void ClearSand()
    {
        if (depth == null) return;
        System.Array.Clear(depth, 0, depth.Length);
        if (repose != null) repose.ClearDirty();
        version++;
    }

    /// <summary>A copy of the sand depth.</summary>
    public float[] CopyDepth()
    {
        return depth == null ? null : (float[])depth.Clone();
    }

    /// <summary>Put a saved pile back.  A copy that no longer fits the grid is ignored.</summary>
    public void RestoreDepth(float[] copy)
    {
        // A copy of another size would index the wrong columns, so it is dropped.
        if (copy == null || depth == null || copy.Length != depth.Length) return;
        System.Array.Copy(copy, depth, depth.Length);
        if (repose != null) repose.ClearDirty();
        version++;
    }
}
