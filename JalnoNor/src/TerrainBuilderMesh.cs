using UnityEngine;
using UnityEngine.Rendering;

// Builds and maintains the terrain mesh: a flat sheet in the XY plane (so a height
// reads as +height, exactly like the photo relief) whose Z is the terrain field.
// Normals follow the per-cell slope.
public class TerrainBuilderMesh : MonoBehaviour
{
    /// <summary>
    /// Builds the mesh that Attach takes over. IsAttached also needs its last build to be a terrain
    /// on the same root.
    /// </summary>
    public JalnoNor.PBR.PhotoMeshBuilder meshBuilder;
    public TerrainBuilderField field;

    public GameObject root;   // the Terrain object (its MeshRenderer/MeshCollider)
    public Mesh mesh;         // the landscape
    public int pushes;        // number of vertex-buffer updates, for the budget
    public int lastPushRows;  // rows rewritten in the last push
    public int colliderRefreshes;

    private const MeshUpdateFlags StreamUpdate = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds;

    private TerrainBuilderVertex[] verts;
    private float tangentW = 1f;

    public bool IsAttached()
    {
        if (root == null || mesh == null || field == null || !field.HasField()) return false;
        if (meshBuilder == null || !meshBuilder.lastBuildWasTerrain) return false;
        if (meshBuilder.GetLastRoot() != root) return false;
        // A vertex count that no longer matches w*h means the field was resized since the attach.
        return mesh.vertexCount == field.w * field.h;
    }

    public string lastProblem = "";

    // Takes over the mesh the mesh builder just built, on the field's grid.
    // Returns false (with lastProblem set) if the mesh is not grid-shaped.
    public bool Attach()
    {
        lastProblem = "";
        if (meshBuilder == null || field == null || !field.HasField())
        {
            lastProblem = "no field";
            return false;
        }

        GameObject go = meshBuilder.GetLastRoot();
        if (go == null)
        {
            lastProblem = "no terrain root";
            return false;
        }

        MeshFilter mf = go.GetComponentInChildren<MeshFilter>();
        Mesh m = mf != null ? mf.sharedMesh : meshBuilder.GetLastMesh();
        if (m == null)
        {
            lastProblem = "no terrain mesh";
            return false;
        }

        int count = field.w * field.h;
        if (m.vertexCount != count)
        {
            lastProblem = "mesh has " + m.vertexCount + " vertices, field " + count;
            return false;
        }

        Vector2[] uv = m.uv;
        Vector4[] tangents = m.tangents;
        int[] tris = m.triangles;
        if (uv == null || uv.Length != count || tris == null)
        {
            lastProblem = "mesh is missing UVs or triangles";
            return false;
        }

        // The handedness sign is read from the first imported tangent, so pushed tangents keep the
        // mirroring the mesh was built with.
        tangentW = (tangents != null && tangents.Length > 0 && tangents[0].w < 0f) ? -1f : 1f;

        // Take the real size back from the mesh rather than trusting a guess of
        // it, so the terrain is neither stretched nor shrunk.
        Vector3[] pos0 = m.vertices;
        // The X span is taken from the first row's end vertices and the Y span from the first
        // column's ends. This relies on the mesh being laid out row by row, w vertices per row.
        field.sizeX = Mathf.Abs(pos0[0].x - pos0[field.w - 1].x);
        field.sizeY = Mathf.Abs(pos0[(field.h - 1) * field.w].y - pos0[0].y);
        // A degenerate span falls back to 1 so that the cell sizes and later divisions stay
        // finite.
        if (field.sizeX < 1e-6f) field.sizeX = 1f;
        if (field.sizeY < 1e-6f) field.sizeY = 1f;

        var layout = new[]
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
            new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 0),
            new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4, 0),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 1),
        };

        m.MarkDynamic();
        // Stream 0 holds position, normal and tangent, and stream 1 holds the UVs. This matches
        // the split used by the two SetVertexBufferData calls.
        m.SetVertexBufferParams(count, layout);
        // UVs are planar and never change - write them once and then only ever
        // push positions and normals
        m.SetVertexBufferData(uv, 0, 0, count, 1, StreamUpdate);

        root = go;
        mesh = m;
        verts = new TerrainBuilderVertex[count];

        // Everything is marked dirty so the first push fills every vertex of the new buffer layout
        // before the indices are set.
        field.MarkAll();
        PushDirty();
        // Indices are set again because SetVertexBufferParams redefined the vertex layout.
        m.SetIndices(tris, MeshTopology.Triangles, 0, false);
        UpdateBounds();
        RefreshCollider();
        return true;
    }

    public void Detach()
    {
        root = null;
        mesh = null;
        verts = null;
    }

    // Upload only the dirty rectangle. Normals are computed from a one-texel
    // neighbourhood, so the rectangle grows by one on each side: a dirty patch
    // also updates its border.
    public void PushDirty()
    {
        if (mesh == null || verts == null || field == null || !field.dirty) return;

        int w = field.w, h = field.h;
        int x0 = Mathf.Max(0, field.dirtyX0 - 1), x1 = Mathf.Min(w - 1, field.dirtyX1 + 1);
        int y0 = Mathf.Max(0, field.dirtyY0 - 1), y1 = Mathf.Min(h - 1, field.dirtyY1 + 1);

        // The dirty flag is cleared before the rewrite, after the rectangle has been copied into
        // locals.
        field.ClearDirty();

        float[] one = field.height;
        float sx = field.sizeX, sy = field.sizeY;
        float cw = field.CellX(), ch = field.CellY();
        float invX = 1f / (2f * cw);
        float invY = 1f / (2f * ch);
        // This needs w and h of at least 2. A one-row or one-column field divides by zero here.
        float denomX = 1f / (w - 1), denomY = 1f / (h - 1);

        for (int y = y0; y <= y1; y++)
        {
            float ny = y * denomY;
            // Neighbours are clamped at the edges, so a border normal uses a one-sided difference
            // that is half as steep.
            int row = y * w, rowUp = Mathf.Max(0, y - 1) * w, rowDown = Mathf.Min(h - 1, y + 1) * w;

            for (int x = x0; x <= x1; x++)
            {
                int i = row + x;
                float z = one[i];
                float left = one[row + Mathf.Max(0, x - 1)];
                float right = one[row + Mathf.Min(w - 1, x + 1)];
                float up = one[rowUp + x];
                float down = one[rowDown + x];

                // central differences along the grid; gridX increases toward -localX
                // and gridY toward +localY
                float dzdlocalX = (right - left) * invX;
                float dzdlocalY = (down - up) * invY;

                TerrainBuilderVertex v;
                // Grid x=0 maps to local +sizeX/2 and x=w-1 to -sizeX/2, so the grid runs opposite
                // to local X.
                v.position = new Vector3((0.5f - x * denomX) * sx, (ny - 0.5f) * sy, z);
                v.normal = new Vector3(dzdlocalX, -dzdlocalY, 1f).normalized;
                // the tangent runs along U (toward -localX, i.e. +gridX)
                Vector3 tdir = new Vector3(-2f * cw, 0f, right - left).normalized;
                v.tangent = new Vector4(tdir.x, tdir.y, tdir.z, tangentW);

                verts[i] = v;
            }
        }

        // Each row is contiguous in the buffer, and the stream starts at 0,
        // so row y starts at vertex y * w.
        int start = y0 * w;
        int len = (y1 - y0 + 1) * w;
        mesh.SetVertexBufferData(verts, start, start, len, 0, StreamUpdate);
        UpdateBounds();
        pushes++;
        lastPushRows = y1 - y0 + 1;
    }

    // The whole mesh. Loads and resets, not brush work.
    public void PushAll()
    {
        if (field == null) return;
        field.MarkAll();
        PushDirty();
    }

    private void UpdateBounds()
    {
        if (mesh == null || field == null) return;
        // Zero is always inside the bounds, so a flat sheet still has a box around the plane.
        float lo = Mathf.Min(field.minHeight, 0f);
        float hi = Mathf.Max(field.maxHeight, 0f);
        Vector3 extent = new Vector3(field.sizeX, field.sizeY, Mathf.Max(0.0001f, hi - lo));
        mesh.bounds = new Bounds(new Vector3(0f, 0f, (lo + hi) * 0.5f), extent);
    }

    // The MeshCollider is not dirty-tracked by Unity, so re-assign the shared
    // mesh after an edit. Only worth doing when a collider is attached.
    public void RefreshCollider()
    {
        if (root == null || mesh == null) return;
        MeshCollider col = root.GetComponentInChildren<MeshCollider>();
        if (col == null) return;
        // Setting the collider mesh to null first forces the collider to rebuild. Reassigning the
        // same mesh alone may be ignored.
        col.sharedMesh = null;
        col.sharedMesh = mesh;
        colliderRefreshes++;
    }

    // --- picking -------------------------------------------------------------

    // Intersects a world-space ray with the terrain surface. On a hit, the
    // world-space point and the fractional grid coordinates it lands on.
    //
    // The ray is stepped across the heightfield in XY and the first step that
    // comes up at or below the surface is refined by bisection. No mesh
    // collider is needed.
    public bool Raycast(Ray worldRay, out Vector3 worldPoint, out float gx, out float gy)
    {
        worldPoint = Vector3.zero;
        gx = 0f;
        gy = 0f;
        if (root == null || field == null || !field.HasField()) return false;

        Matrix4x4 worldToLocal = root.transform.worldToLocalMatrix;
        Vector3 o = worldToLocal.MultiplyPoint3x4(worldRay.origin);
        Vector3 d = worldToLocal.MultiplyVector(worldRay.direction);
        if (d.sqrMagnitude < 1e-20f) return false;

        // the terrain lives in a box: x, y within the grid, z within the height range
        float hx = field.sizeX * 0.5f, hy = field.sizeY * 0.5f;
        // The small padding lets a perfectly flat field (min equal to max) still have a slab of
        // nonzero thickness.
        float zLo = field.minHeight - 0.0001f, zHi = field.maxHeight + 0.0001f;

        float tmin = 0f, tmax = float.MaxValue;
        if (!Slab(o.x, d.x, -hx, hx, ref tmin, ref tmax)) return false;
        if (!Slab(o.y, d.y, -hy, hy, ref tmin, ref tmax)) return false;
        if (!Slab(o.z, d.z, zLo, zHi, ref tmin, ref tmax)) return false;
        if (tmax < tmin) return false;

        // Step no further than half a cell in XY, so steep ground is not skipped.
        float dxy = Mathf.Sqrt(d.x * d.x + d.y * d.y);
        float span = tmax - tmin;
        // Half a cell of horizontal travel per step. A nearly vertical ray (dxy≈0) takes the whole
        // span in a single step.
        float step = dxy > 1e-9f ? 0.5f * field.CellMin() / dxy : span;
        // The step is capped at span/8192 steps, so the march never takes more than about 8192
        // iterations.
        step = Mathf.Clamp(step, span / 8192f, Mathf.Max(span, 1e-9f));

        float t0 = tmin;
        // A ray that starts below the surface inside the box is reported at its entry point.
        if (Above(o + d * t0) <= 0f)
            return Finish(o + d * t0, out worldPoint, out gx, out gy);

        float t = tmin + step;
        while (true)
        {
            bool last = t >= tmax;
            if (last) t = tmax;

            if (Above(o + d * t) <= 0f)
            {
                // crossed between t0 and t - bisect into the crossing
                float a = t0, b = t;
                // Sixteen halvings shrink the bracket to 1/65536 of one step.
                for (int i = 0; i < 16; i++)
                {
                    float m = 0.5f * (a + b);
                    if (Above(o + d * m) > 0f) a = m; else b = m;
                }
                // The answer uses b, the end known to be at or below the surface, so the hit never
                // floats above the ground.
                return Finish(o + d * b, out worldPoint, out gx, out gy);
            }

            t0 = t;
            if (last) break;
            t += step;
        }
        return false;
    }

    // How far the point is above the surface. Negative is below, zero on it.
    private float Above(Vector3 local)
    {
        field.LocalToGrid(local, out float gx, out float gy);
        return local.z - field.Sample(gx, gy);
    }

    private bool Finish(Vector3 local, out Vector3 worldPoint, out float gx, out float gy)
    {
        field.LocalToGrid(local, out gx, out gy);
        // The point is clamped into the grid so the snapped marker stays on the terrain even if
        // rounding puts it slightly outside.
        gx = Mathf.Clamp(gx, 0f, field.w - 1);
        gy = Mathf.Clamp(gy, 0f, field.h - 1);

        // snap onto the surface so the marker sits on what was drawn
        Vector3 snap = field.GridToLocal(gx, gy, field.Sample(gx, gy));
        worldPoint = root.transform.TransformPoint(snap);
        return true;
    }

    // classic slab test for one axis; returns false when the ray is parallel and outside
    private static bool Slab(float o, float d, float lo, float hi, ref float tmin, ref float tmax)
    {
        // A ray parallel to this axis either lies within the slab for all t or misses it
        // completely.
        if (Mathf.Abs(d) < 1e-12f) return o >= lo && o <= hi;
        float t1 = (lo - o) / d, t2 = (hi - o) / d;
        if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
        if (t1 > tmin) tmin = t1;
        if (t2 < tmax) tmax = t2;
        return tmin <= tmax;
    }

    // cursor radius to world units, for drawing the brush marker
    public float WorldPerLocalXY()
    {
        if (root == null) return 1f;
        // This assumes the scale is uniform in X and Y. Only the local X axis is measured.
        Vector3 a = root.transform.TransformVector(Vector3.right);
        return Mathf.Max(1e-6f, a.magnitude);
    }

    public float WorldPerLocalZ()
    {
        if (root == null) return 1f;
        Vector3 a = root.transform.TransformVector(Vector3.forward);
        return Mathf.Max(1e-6f, a.magnitude);
    }
}
