using System.Collections.Generic;
using UnityEngine;

// The model's visible skin, sampled ONTO THE DRAW PLANE'S BASIS.
//
// The meshes of the model are walked once on the main thread: a vertex lands in the
// sample set only while -slab <= its height above the plane <= slab, re-expressed in
// plane coordinates (u = x, v = y, depth = height). From then on every height and
// body-part query is arithmetic over that list, looked up through a grid index.
//
// AN HONEST LIMIT: vertices only. What the sample set cannot represent is the skin
// BETWEEN vertices - a fold small enough that no vertex lies in it.
//
// THE HEIGHT READ is a Gaussian-weighted local plane fit over the in-reach samples
// whose depth lies inside the layer band, falling back to the weighted mean height
// when the fit is degenerate or reads a slope the data cannot support.

public class MeshPatchSurfaceSamples : MonoBehaviour
{
    /// <summary>
    /// Plane-space cell of the spatial index (<see cref="Gather"/>'s <c>gridCell</c>).
    /// Every lookup reads the cells covering its query reach around the query point.
    /// </summary>
    public float cell = 0.01f;

    /// <summary>Plane vertices, (u, v, height-above-plane).</summary>
    public List<Vector3> samples = new List<Vector3>();
    /// <summary>Index into <c>parts</c> of the mesh each sample's vertex sits on (parallel to <c>samples</c>).</summary>
    public List<int> sampleParts = new List<int>();
    /// <summary>Meshes that contributed at least one in-slab vertex.</summary>
    public List<MeshFilter> parts = new List<MeshFilter>();

    readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
    readonly List<int> found = new List<int>();

    public int sampleCount;
    public int partCount;
    public float slab;
    public float gatherMs;

    public void Clear()
    {
        samples.Clear(); sampleParts.Clear(); parts.Clear(); grid.Clear();
        sampleCount = 0; partCount = 0;
    }

    /// <summary>
    /// Walks the model's mesh parts once on the main thread, keeping every vertex that is
    /// within <paramref name="slabDepth"/> of the plane, re-expressed in plane
    /// coordinates, plus a spatial index from those readings.
    /// </summary>
    public void Gather(GameObject model, MeshDrawPlane plane, float slabDepth, float gridCell)
    {
        float t0 = Time.realtimeSinceStartup;
        Clear();
        slab = slabDepth;
        // Clamping keeps the divisions in key computation away from zero or negative cells.
        cell = Mathf.Max(1e-6f, gridCell);
        if (model == null || plane == null) return;

        List<MeshFilter> list = MeshDrawCommit.ModelParts(model);
        Vector3 origin = plane.Origin;
        Vector3 u = plane.u;
        Vector3 v = plane.v;
        Vector3 normal = plane.normal;

        for (int m = 0; m < list.Count; m++)
        {
            MeshFilter filter = list[m];
            Vector3[] vertices = filter.sharedMesh.vertices;
            Matrix4x4 local = filter.transform.localToWorldMatrix;
            int part = -1;
            for (int i = 0; i < vertices.Length; i++)
            {
                // Coordinates are relative to the plane origin. u, v and normal are projected by
                // dot product, which assumes they form an orthonormal basis.
                Vector3 world = local.MultiplyPoint3x4(vertices[i]) - origin;
                float height = Vector3.Dot(world, normal);
                if (height > slabDepth || height < -slabDepth) continue;
                // A part is registered lazily, on its first in-slab vertex, so parts holds only
                // meshes that contribute. Its index is shared by all of that mesh's samples.
                if (part < 0) { part = parts.Count; parts.Add(filter); }
                Vector3 s = new Vector3(Vector3.Dot(world, u), Vector3.Dot(world, v), height);
                int index = samples.Count;
                samples.Add(s);
                sampleParts.Add(part);
                long key = Key(Mathf.FloorToInt(s.x / cell), Mathf.FloorToInt(s.y / cell));
                if (!grid.TryGetValue(key, out List<int> cellList))
                {
                    cellList = new List<int>(8);
                    grid[key] = cellList;
                }
                cellList.Add(index);
            }
        }

        sampleCount = samples.Count;
        partCount = parts.Count;
        gatherMs = (Time.realtimeSinceStartup - t0) * 1000f;
    }

    /// <summary>
    /// Casting y through uint keeps a negative y from sign-extending into the high 32 bits that
    /// hold x. For example, (0, -1) and (-1, 0) get different keys.
    /// </summary>
    static long Key(int x, int y) { return ((long)x << 32) ^ (uint)y; }

    /// <summary>Indices of every sample within <paramref name="reach"/> of (x, y).</summary>
    void Near(float x, float y, float reach)
    {
        // found is shared scratch reused by every query, so results are only valid until the next
        // Near call.
        found.Clear();
        // The cells searched are ceil(reach / cell) on each side of the query's cell. For example,
        // reach 0.025 with cell 0.01 gives span 3, a 7x7 block. The exact distance test below then
        // trims the corners.
        int span = Mathf.CeilToInt(reach / cell);
        int cx = Mathf.FloorToInt(x / cell);
        int cy = Mathf.FloorToInt(y / cell);
        float reach2 = reach * reach;
        for (int gy = cy - span; gy <= cy + span; gy++)
        {
            for (int gx = cx - span; gx <= cx + span; gx++)
            {
                if (!grid.TryGetValue(Key(gx, gy), out List<int> list)) continue;
                for (int k = 0; k < list.Count; k++)
                {
                    Vector3 s = samples[list[k]];
                    float dx = s.x - x;
                    float dy = s.y - y;
                    if (dx * dx + dy * dy <= reach2) found.Add(list[k]);
                }
            }
        }
    }

    /// <summary>
    /// The skin's height at (x, y): a Gaussian-weighted plane fit over the samples within
    /// <paramref name="reach"/> whose depth lies within <paramref name="layerBand"/> of the
    /// shallowest one. Fails when there are no samples or the nearest one is farther than
    /// <paramref name="needWithin"/>; falls back to the weighted mean height when the fit
    /// is degenerate or strays more than <paramref name="reach"/> from that mean.
    /// </summary>
    public bool HeightAt(float x, float y, float reach, float layerBand,
        float needWithin, out float h)
    {
        h = 0f;
        if (sampleCount == 0) return false;
        Near(x, y, reach);
        if (found.Count == 0) return false;

        // the shallowest in-reach sample anchors the layer band; the nearest sample's
        // distance decides whether the patch is close enough to read at all
        float layerHeight = float.MaxValue;
        float layerDistance = float.MaxValue;
        for (int k = 0; k < found.Count; k++)
        {
            Vector3 s = samples[found[k]];
            layerHeight = Mathf.Min(layerHeight, Mathf.Abs(s.z));
            layerDistance = Mathf.Min(layerDistance,
                (s.x - x) * (s.x - x) + (s.y - y) * (s.y - y));
        }
        // This gate is applied before fitting. With no sample near enough, the read fails rather
        // than extrapolating from distant skin.
        if (layerDistance > needWithin * needWithin) return false;

        float r = 0.5f * reach;
        // The Gaussian sigma is half the reach, so the edge of the reach weighs exp(-2), about
        // 0.14. For example, with reach 0.02 the bandwidth is 5000, and a sample 0.01 away weighs
        // exp(-0.5), about 0.61.
        double bandwidth = 1.0 / (2.0 * r * r);
        float band = layerHeight + layerBand;

        double n = 0, sumX = 0, sumY = 0, sumXX = 0, sumXY = 0, sumYY = 0;
        double rhs = 0, rhsX = 0, rhsY = 0;
        for (int k = 0; k < found.Count; k++)
        {
            Vector3 s = samples[found[k]];
            // Deeper samples, such as skin on the far side of a thin part, are left out so they
            // don't drag the height down. The band is measured in |z|, so both sides of the plane
            // count.
            if (Mathf.Abs(s.z) > band) continue;
            double dx = s.x - x;
            double dy = s.y - y;
            double wEpanechnikov = System.Math.Exp(-(dx * dx + dy * dy) * bandwidth);
            n += wEpanechnikov;
            sumX += wEpanechnikov * dx;
            sumY += wEpanechnikov * dy;
            sumXX += wEpanechnikov * dx * dx;
            sumXY += wEpanechnikov * dx * dy;
            sumYY += wEpanechnikov * dy * dy;
            rhs += wEpanechnikov * s.z;
            rhsX += wEpanechnikov * dx * s.z;
            rhsY += wEpanechnikov * dy * s.z;
        }
        // Every in-reach sample lies inside the band by construction, but the weights can
        // underflow to zero when the reach is tiny relative to the distances.
        if (n <= 1e-30) return false;

        // det(A), A = Σ wEpanechnikov (1, x, y; x, x², xy; y, xy, y²)
        double det = n * (sumXX * sumYY - sumXY * sumXY)
            - sumX * (sumX * sumYY - sumXY * sumY)
            + sumY * (sumX * sumXY - sumXX * sumY);
        // This is a scale reference for the singularity test, so the threshold is relative and
        // works the same whatever the units. Collinear or single-point samples drive det toward
        // zero against it.
        double det2 = n * (sumXX + sumYY) * (sumXX + sumYY) * 0.25;

        if (System.Math.Abs(det) > 1e-6 * System.Math.Max(det2, 1e-30))
        {
            // Cramer's rule for the intercept only. Offsets are taken relative to the query point,
            // so the intercept is the plane's height at (x, y), and the slope terms are never
            // formed.
            double fit = (rhs * (sumXX * sumYY - sumXY * sumXY)
                - sumX * (rhsX * sumYY - sumXY * rhsY)
                + sumY * (rhsX * sumXY - sumXX * rhsY)) / det;
            h = (float)fit;
            // accept the plane unless it reads a slope the data couldn't support:
            // |fit - weighted mean| bounded by the reach
            double mean = rhs / n;
            // A plane fit over lopsided samples can extrapolate far beyond every height seen. An
            // intercept more than the reach away from the mean is treated as unsupported.
            if (System.Math.Abs(fit - mean) <= reach) return true;
            // else fall through to the weighted mean height
        }

        h = (float)(rhs / n);
        return true;
    }

    /// <summary>The mesh part owning the sample nearest <paramref name="planePoint"/> within <paramref name="reach"/>.</summary>
    public MeshFilter PartNear(Vector3 planePoint, float reach)
    {
        if (sampleCount == 0) return null;
        Near(planePoint.x, planePoint.y, reach);
        float best = float.MaxValue;
        int winner = -1;
        for (int k = 0; k < found.Count; k++)
        {
            // The distance is in 3D, so planePoint.z is compared against sample height as well as
            // u and v.
            float d = (samples[found[k]] - planePoint).sqrMagnitude;
            if (d < best) { best = d; winner = found[k]; }
        }
        // This returns null when nothing lies within reach.
        return winner < 0 ? null : parts[sampleParts[winner]];
    }
}
