/*
 * Fills per-texel arrays for one submesh. It scans each triangle's UV bounding box on a fixed
 * square grid and tests texel centres with barycentric weights. Each covered texel gets a world
 * position, a unit normal, a tangent made orthogonal to that normal, a handedness sign and the
 * triangle number, and the first triangle to claim a texel keeps it. Rasterize must run before the
 * arrays are read; a later call of the same size clears them in place. MeshHasTriangles is a quick
 * check to make before trying any submesh.
 */
using UnityEngine;

/// <summary>
/// Lays one submesh's UVs out on a square texel grid: for every texel whose centre falls inside
/// a UV triangle it records the world position, normal, tangent and tangent sign interpolated
/// there. Arrays are row-major, row 0 at v = 0 (Texture2D.SetPixels order), and are reused by
/// the next Rasterize.
/// </summary>
public class MeshBakeRasterizer : MonoBehaviour
{
    /// <summary>
    /// Texels per side. Values below 1 are treated as 1, and a 1024 grid gives arrays of 1,048,576
    /// entries.
    /// </summary>
    public int resolution = 1024;

    public bool[] texelMapped;
    public Vector3[] texelWorldPos;
    public Vector3[] texelWorldNormal;
    public Vector3[] texelWorldTangent;
    public float[] texelTangentSign;
    /// <summary>Triangle (index into the submesh's triangle list / 3) covering each mapped texel.</summary>
    public int[] texelTriangle;

    /// <summary>
    /// Texels written by the last Rasterize. It is reset to 0 at the start of each call, so a
    /// rejected call leaves 0.
    /// </summary>
    public int lastMappedCount;

    /// <summary>True when some submesh is a triangle list with at least one triangle.</summary>
    public static bool MeshHasTriangles(Mesh mesh)
    {
        if (mesh == null) return false;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            if (mesh.GetTopology(s) == MeshTopology.Triangles && mesh.GetIndexCount(s) >= 3) return true;
        }
        return false;
    }

    /// <summary>False when the mesh, its UVs or the submesh cannot be laid out.</summary>
    public bool Rasterize(Mesh mesh, Transform transform, int submesh)
    {
        lastMappedCount = 0;
        int res = Mathf.Max(1, resolution);
        // Vertex data of a mesh that is not readable cannot be fetched on the CPU, so such meshes
        // are rejected.
        if (mesh == null || !mesh.isReadable || submesh < 0 || submesh >= mesh.subMeshCount) return false;
        if (mesh.GetTopology(submesh) != MeshTopology.Triangles) return false;
        Vector3[] verts = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        // Exactly one UV per vertex is required; a mesh without UV0 fails here.
        if (verts == null || uvs == null || uvs.Length != verts.Length) return false;
        int[] tris = mesh.GetTriangles(submesh);
        if (tris == null || tris.Length < 3) return false;
        Vector3[] normals = mesh.normals;
        // Normals or tangents whose count does not match the vertices are dropped, and face values
        // are used instead below.
        if (normals != null && normals.Length != verts.Length) normals = null;
        Vector4[] tangents = mesh.tangents;
        if (tangents != null && tangents.Length != verts.Length) tangents = null;

        Allocate(res * res);
        Matrix4x4 toWorld = transform != null ? transform.localToWorldMatrix : Matrix4x4.identity;

        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
            Vector2 a = uvs[i0], b = uvs[i1], c = uvs[i2];
            // Shifting by the floor of the UV centroid maps tiled UVs back into 0..1; for example,
            // a triangle centred at u 2.3 is laid out at u 0.3.
            Vector2 tile = new Vector2(Mathf.Floor((a.x + b.x + c.x) / 3f), Mathf.Floor((a.y + b.y + c.y) / 3f));
            a = (a - tile) * res; b = (b - tile) * res; c = (c - tile) * res;
            // Twice the signed area in texel units. Its sign follows the winding, and dividing the
            // edge functions by it makes the weights positive inside for either winding.
            // Degenerate triangles are skipped.
            float area = (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
            if (Mathf.Abs(area) < 1e-12f) continue;

            Vector3 p0 = verts[i0], p1 = verts[i1], p2 = verts[i2];
            Vector3 faceN = Vector3.Cross(p1 - p0, p2 - p0).normalized;
            Vector3 faceT;
            float faceSign;
            FaceTangent(p0, p1, p2, uvs[i0], uvs[i1], uvs[i2], faceN, out faceT, out faceSign);

            // The bounding box is clamped to the grid, so any part of a triangle outside 0..1
            // after tiling is not written.
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
            int maxX = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
            int maxY = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));
            for (int y = minY; y <= maxY; y++)
            {
                float py = y + 0.5f;
                for (int x = minX; x <= maxX; x++)
                {
                    float px = x + 0.5f;
                    float w0 = ((b.x - px) * (c.y - py) - (c.x - px) * (b.y - py)) / area;
                    float w1 = ((c.x - px) * (a.y - py) - (a.x - px) * (c.y - py)) / area;
                    float w2 = 1f - w0 - w1;
                    // The small negative tolerance lets a texel centre lying exactly on a shared
                    // edge pass, and the texelMapped check keeps the first triangle's values
                    // there.
                    const float eps = -1e-5f;
                    if (w0 < eps || w1 < eps || w2 < eps) continue;
                    int idx = y * res + x;
                    if (texelMapped[idx]) continue;

                    Vector3 pos = p0 * w0 + p1 * w1 + p2 * w2;
                    // Uses interpolated vertex normals when present, otherwise the face normal; a
                    // sum that cancels to near zero also falls back to the face normal.
                    Vector3 n = normals != null ? normals[i0] * w0 + normals[i1] * w1 + normals[i2] * w2 : faceN;
                    if (n.sqrMagnitude < 1e-12f) n = faceN;
                    Vector3 tan = faceT;
                    float sign = faceSign;
                    if (tangents != null)
                    {
                        Vector4 tv = tangents[i0] * w0 + tangents[i1] * w1 + tangents[i2] * w2;
                        Vector3 t3 = new Vector3(tv.x, tv.y, tv.z);
                        if (t3.sqrMagnitude > 1e-12f) tan = t3;
                        // Handedness is taken from the first vertex's w only and is not
                        // interpolated.
                        sign = tangents[i0].w < 0f ? -1f : 1f;
                    }

                    // MultiplyVector ignores translation, and the normal uses the same matrix as
                    // the positions. The tangent is then made orthogonal to the world normal by
                    // removing its component along it.
                    Vector3 wn = toWorld.MultiplyVector(n).normalized;
                    Vector3 wt = toWorld.MultiplyVector(tan);
                    wt = (wt - wn * Vector3.Dot(wt, wn)).normalized;
                    texelMapped[idx] = true;
                    texelWorldPos[idx] = toWorld.MultiplyPoint3x4(pos);
                    texelWorldNormal[idx] = wn;
                    texelWorldTangent[idx] = wt;
                    texelTangentSign[idx] = sign;
                    texelTriangle[idx] = t / 3;
                    lastMappedCount++;
                }
            }
        }
        return lastMappedCount > 0;
    }

    private void Allocate(int count)
    {
        // Reallocates only when the size changes; otherwise it clears in place, so the arrays stay
        // the same objects between calls.
        if (texelMapped == null || texelMapped.Length != count)
        {
            texelMapped = new bool[count];
            texelWorldPos = new Vector3[count];
            texelWorldNormal = new Vector3[count];
            texelWorldTangent = new Vector3[count];
            texelTangentSign = new float[count];
            texelTriangle = new int[count];
            return;
        }
        System.Array.Clear(texelMapped, 0, count);
        System.Array.Clear(texelWorldPos, 0, count);
        System.Array.Clear(texelWorldNormal, 0, count);
        System.Array.Clear(texelWorldTangent, 0, count);
        System.Array.Clear(texelTangentSign, 0, count);
        // texelTriangle gets its own null and length test, in case it is unset while the other
        // arrays match.
        if (texelTriangle == null || texelTriangle.Length != count) texelTriangle = new int[count];
        else System.Array.Clear(texelTriangle, 0, count);
    }

    /// <summary>The triangle's tangent (direction of increasing u) and handedness.</summary>
    private static void FaceTangent(Vector3 p0, Vector3 p1, Vector3 p2, Vector2 t0, Vector2 t1, Vector2 t2,
        Vector3 n, out Vector3 tangent, out float sign)
    {
        Vector3 e1 = p1 - p0, e2 = p2 - p0;
        Vector2 d1 = t1 - t0, d2 = t2 - t0;
        // Determinant of the UV edge matrix. Near zero the UVs give no direction, so a tangent
        // perpendicular to the normal is built from world up, or from world right when the normal
        // is nearly vertical.
        float det = d1.x * d2.y - d2.x * d1.y;
        if (Mathf.Abs(det) < 1e-12f)
        {
            tangent = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            sign = 1f;
            return;
        }
        float r = 1f / det;
        // Solves each edge as du times the u direction plus dv times the v direction. For example,
        // with d1=(1,0) and d2=(0,1) it gives sdir=e1 and tdir=e2.
        Vector3 sdir = (e1 * d2.y - e2 * d1.y) * r;
        Vector3 tdir = (e2 * d1.x - e1 * d2.x) * r;
        tangent = (sdir - n * Vector3.Dot(n, sdir)).normalized;
        // The sign is -1 when the cross product of the normal and the tangent points against the v
        // direction, as happens with mirrored UVs.
        sign = Vector3.Dot(Vector3.Cross(n, tangent), tdir) < 0f ? -1f : 1f;
    }
}
