/*
 * Builds a sand mesh over a grid field and keeps it in step with the field's version number.
 * LateUpdate calls Rebuild whenever field.version differs from the last version built. Rebuild
 * smooths the depth grid across joined neighbours and thins it near open lips using a
 * breadth-first distance. It then triangulates the grid, finds rim edges by counting how often
 * each edge is used, and cuts triangles against an outline level. Finally it hangs skirt bands
 * from the rim and splits the faces into a top submesh and a side submesh. A SandstormRim, found
 * or added lazily, supplies validity, joins, lips, breaks and rim distances, and must succeed at
 * Ensure before any build.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Empty marker component that EnsureObject puts on the sand GameObject.
/// </summary>
public class SandstormMeshTag : MonoBehaviour { }

public class SandstormMeshBuilder : MonoBehaviour
{
    public SandstormField field;
    public SandstormLook look;
    public SandstormRim rim;

    public bool showSand = true;
    /// <summary>
    /// Number of smoothing passes over the depth; zero leaves the field's depth as it is.
    /// </summary>
    public int packPasses = 2;
    /// <summary>
    /// Radius in grid steps over which depth is rounded off toward open lips; values below 1 are
    /// treated as 1.
    /// </summary>
    public int roundCells = 3;
    /// <summary>
    /// Every top and outline-crossing vertex is raised by cell * liftFraction; skirt bottoms are
    /// not.
    /// </summary>
    public float liftFraction = 0.06f;
    /// <summary>
    /// Skirt bottoms are placed at height -cell * skirtCells through field.PointAt.
    /// </summary>
    public float skirtCells = 0.6f;
    public bool snapRim = true;

    /// <summary>
    /// Extra distance in cells added when snapping a vertex toward a broken side that has no lip.
    /// </summary>
    public float wallTuckCells = 0.15f;
    public bool buildSkirt = true;
    /// <summary>
    /// Grid cells per repeat of the top UV; values below 1 are treated as 1.
    /// </summary>
    public float tileCells = 96f;
    /// <summary>
    /// A top triangle whose unit normal has an up component below this in magnitude goes to the
    /// side submesh; at 0.5 that is anything tilted more than 60 degrees from up.
    /// </summary>
    public float sideFacing = 0.5f;
    /// <summary>
    /// Side UV tile size, as a fraction of field.modelSize.
    /// </summary>
    public float sideTileFraction = 0.04f;
    /// <summary>
    /// Outline thickness in cells; at zero or below, every valid cell counts as grazing and so lies
    /// inside.
    /// </summary>
    public float outlineCells = 0.1f;
    public GameObject sandObject;
    public Mesh mesh;

    /// <summary>
    /// Statistics of the last Rebuild: openEdges counts edges used by one triangle, halfCells
    /// counts quads that kept exactly one triangle, and clippedTris counts triangles cut by the
    /// outline.
    /// </summary>
    public int vertexCount;
    public int triangleCount;
    public int openEdges;
    public int sideTriangleCount;
    public int snappedVerts;
    public int joinedLips;
    public int halfCells;
    public int clippedTris;
    public int buildMs;
    public int rebuilds;
    /// <summary>
    /// Depth after smoothing and before rounding; shownDepth is the rounded depth the vertices are
    /// built from.
    /// </summary>
    public float[] packedDepth;
    public float[] shownDepth;
    /// <summary>
    /// -1 means nothing is built; otherwise it holds the field version that Rebuild last handled.
    /// </summary>
    public int builtVersion = -1;

    void LateUpdate()
    {
        if (field == null)
        {
            return;
        }
        // With no root or depth, the object is torn down and the version reset, so a field that
        // becomes usable again is rebuilt.
        if (field.root == null || field.depth == null)
        {
            if (sandObject != null)
            {
                DestroySandObject();
            }
            builtVersion = -1;
            return;
        }
        // A sand object under a different root is destroyed; a later Rebuild recreates it through
        // EnsureObject under the current root.
        if (sandObject != null && sandObject.transform.parent != field.root)
        {
            DestroySandObject();
        }
        if (field.version != builtVersion)
        {
            Rebuild();
        }
        // Stays hidden while the last build produced no triangles, even if showSand is on.
        bool show = showSand && triangleCount > 0;
        if (sandObject != null && sandObject.activeSelf != show)
        {
            sandObject.SetActive(show);
        }
    }

    public bool HasGeometry()
    {
        // True only when the object exists and is active, the mesh exists, and the last build has
        // triangles.
        return sandObject != null && sandObject.activeSelf && mesh != null && triangleCount > 0;
    }

    public void SetShow(bool on)
    {
        // The flag is stored so that LateUpdate and Rebuild keep honouring it.
        showSand = on;
        if (sandObject != null)
        {
            sandObject.SetActive(on && triangleCount > 0);
        }
    }

    SandstormRim Rim()
    {
        // Uses the SandstormRim on this GameObject, adding one if there is none, and links it to
        // this field if it has no field yet.
        if (rim == null)
        {
            rim = GetComponent<SandstormRim>();
            if (rim == null)
            {
                rim = gameObject.AddComponent<SandstormRim>();
            }
        }
        if (rim.field == null)
        {
            rim.field = field;
        }
        return rim;
    }

    public void Rebuild()
    {
        // The version is recorded before any early return, so LateUpdate does not call again until
        // the field's version changes, even when the build stops at an empty field or a failed
        // Ensure.
        builtVersion = field != null ? field.version : -1;
        if (field == null || field.root == null || field.depth == null || !field.HasSand())
        {
            // With no sand, the mesh and the object are kept but emptied and hidden, so they can
            // be reused.
            if (mesh != null)
            {
                mesh.Clear();
            }
            vertexCount = 0;
            triangleCount = 0;
            packedDepth = null;
            shownDepth = null;
            if (sandObject != null)
            {
                sandObject.SetActive(false);
            }
            return;
        }
        SandstormRim r = Rim();
        // If the rim cannot be prepared, the previous mesh is left as it is.
        if (!r.Ensure())
        {
            return;
        }

        Stopwatch sw = Stopwatch.StartNew();
        EnsureObject();
        int nx = field.nx;
        int ny = field.ny;
        int count = nx * ny;
        // All per-cell arrays are indexed k = row * nx + col.
        bool[] valid = r.valid;
        float[] surfH = field.surfH;
        float cell = field.cell;

        // Pack the heights. The mean runs over joined neighbours only; a
        // neighbour across a height step larger than the track band counts
        // with its level relative to this cell instead of its own depth.
        float[] cur = (float[])field.depth.Clone();
        // Two buffers are swapped after each pass, so every pass reads only the previous pass's
        // values.
        float[] nxt = new float[count];
        // Surface steps taller than cliffCells cells count as a height step rather than a smooth
        // slope.
        float trackBand = r.cliffCells * cell;
        for (int pass = 0; pass < packPasses; pass++)
        {
            for (int k = 0; k < ny; k++)
            {
                int rowK = k * nx;
                for (int col = 0; col < nx; col++)
                {
                    int ki = rowK + col;
                    if (!valid[ki])
                    {
                        // Invalid cells carry no depth.
                        nxt[ki] = 0f;
                        continue;
                    }
                    // The cell itself weighs 2. For example, a depth of 1 with eight level joined
                    // neighbours of 0.5 gives (2 + 4) / (2 + 8) = 0.6.
                    float d = cur[ki] * 2f;
                    float w = 2f;
                    for (int a = -1; a <= 1; a++)
                    {
                        for (int b = -1; b <= 1; b++)
                        {
                            if (b == 0 && a == 0)
                            {
                                continue;
                            }
                            int i = col + b;
                            int j = k + a;
                            if (i < 0 || j < 0 || i >= nx || j >= ny)
                            {
                                continue;
                            }
                            int ni = j * nx + i;
                            // Neighbours that are not joined add neither depth nor weight.
                            if (!r.Joined(ki, ni))
                            {
                                continue;
                            }
                            if (Mathf.Abs(surfH[ni] - surfH[ki]) > trackBand)
                            {
                                // Example: a neighbour whose surface is 0 under 0.5 of sand,
                                // beside a cell whose surface is 1, adds max(0, -0.5) = 0. A
                                // neighbour below the step therefore pulls the mean down instead
                                // of adding its own depth.
                                float ob = Mathf.Max(0f, surfH[ni] + cur[ni] - surfH[ki]);
                                d += ob;
                            }
                            else
                            {
                                d += cur[ni];
                            }
                            w++;
                        }
                    }
                    // w is at least 2, so the division is always defined.
                    nxt[ki] = d / w;
                }
            }
            float[] swap = cur;
            cur = nxt;
            nxt = swap;
        }
        // Copied because cur is changed in place by the rounding below.
        packedDepth = (float[])cur.Clone();

        // Cells with an open lip seed a breadth-first distance, spread
        // through joined cells up to roundCells away.
        byte[] lips = r.lips;
        // lipD holds the 4-neighbour step count to the nearest open-lip cell, or int.MaxValue when
        // no open-lip cell is within reach.
        int lipG = Mathf.Max(1, roundCells);
        int[] lipD = new int[count];
        Queue<int> qLip = new Queue<int>();
        // OpenLips increases this for every lip side that continues, so it is reset before the
        // seeding loop.
        joinedLips = 0;
        for (int k = 0; k < count; k++)
        {
            lipD[k] = int.MaxValue;
            if (valid[k] && lips[k] != 0 &&
                OpenLips(r, k, cur, surfH, cell) != 0)
            {
                lipD[k] = 0;
                qLip.Enqueue(k);
            }
        }
        while (qLip.Count > 0)
        {
            int k = qLip.Dequeue();
            int dk = lipD[k];
            // Cells at distance lipG are reached but not expanded, so the spread stops at
            // roundCells steps.
            if (dk >= lipG)
            {
                continue;
            }
            int kk = k % nx;
            int kj = k / nx;
            if (kk > 0)
            {
                Relax(r, k, k - 1, dk, lipD, qLip);
            }
            if (kk < nx - 1)
            {
                Relax(r, k, k + 1, dk, lipD, qLip);
            }
            if (kj > 0)
            {
                Relax(r, k, k - nx, dk, lipD, qLip);
            }
            if (kj < ny - 1)
            {
                Relax(r, k, k + nx, dk, lipD, qLip);
            }
        }

        // Round the depth off toward the open lips.
        for (int k = 0; k < count; k++)
        {
            if (!valid[k])
            {
                cur[k] = 0f;
                continue;
            }
            if (lipD[k] >= lipG)
            {
                continue;
            }
            // A quarter-circle profile: u = 0 gives a factor of 0, and u = 1 leaves the depth
            // unchanged. With roundCells 3, distance 1 gives sqrt(5/9) ≈ 0.745 and distance 2
            // gives sqrt(8/9) ≈ 0.943. Seed cells drop to zero depth.
            float u = (float)lipD[k] / (float)lipG;
            cur[k] *= Mathf.Sqrt(u * (2f - u));
        }
        // The same array as cur, not a copy; nothing below writes to cur.
        shownDepth = cur;

        // Triangulate. A quad with one invalid corner keeps its other half;
        // the diagonal that keeps more triangles is the one drawn.
        float eps = cell * 0.02f;
        List<int> raw = new List<int>();
        halfCells = 0;
        for (int k = 0; k < ny - 1; k++)
        {
            for (int i = 0; i < nx - 1; i++)
            {
                int p00 = k * nx + i;
                int p10 = p00 + 1;
                int p01 = p00 + nx;
                int p11 = p01 + 1;
                // Quads with fewer than three valid corners produce nothing.
                if ((valid[p00] ? 1 : 0) + (valid[p10] ? 1 : 0) +
                    (valid[p01] ? 1 : 0) + (valid[p11] ? 1 : 0) < 3)
                {
                    continue;
                }
                // a and b split the quad along p01–p10, while c and d split it along p00–p11. The
                // split along p00–p11 is used only when it keeps strictly more triangles, so ties
                // go to p01–p10.
                bool a = TriOk(r, cur, eps, p00, p01, p10);
                bool b = TriOk(r, cur, eps, p10, p01, p11);
                bool c = TriOk(r, cur, eps, p00, p01, p11);
                bool d = TriOk(r, cur, eps, p00, p11, p10);
                int c1 = (a ? 1 : 0) + (b ? 1 : 0);
                int c2 = (c ? 1 : 0) + (d ? 1 : 0);
                if (c2 > c1)
                {
                    if (c)
                    {
                        raw.Add(p00);
                        raw.Add(p01);
                        raw.Add(p11);
                    }
                    if (d)
                    {
                        raw.Add(p00);
                        raw.Add(p11);
                        raw.Add(p10);
                    }
                    if (c2 == 1)
                    {
                        halfCells++;
                    }
                }
                else
                {
                    if (a)
                    {
                        raw.Add(p00);
                        raw.Add(p01);
                        raw.Add(p10);
                    }
                    if (b)
                    {
                        raw.Add(p10);
                        raw.Add(p01);
                        raw.Add(p11);
                    }
                    if (c1 == 1)
                    {
                        halfCells++;
                    }
                }
            }
        }

        // Count how often each grid edge is used, remembering the third
        // corner of the triangle that used it.
        int nEdge = nx * ny * 4;
        int[] useCount = new int[nEdge];
        int[] third = new int[nEdge];
        for (int i = 0; i < raw.Count; i += 3)
        {
            CountEdge(raw[i], raw[i + 1], raw[i + 2], nx, useCount, third);
            CountEdge(raw[i + 1], raw[i + 2], raw[i], nx, useCount, third);
            CountEdge(raw[i + 2], raw[i], raw[i + 1], nx, useCount, third);
        }
        // An interior edge is used twice; a one is the rim.
        bool[] open = new bool[count];
        openEdges = 0;
        for (int s = 0; s < nEdge; s++)
        {
            if (useCount[s] != 1)
            {
                continue;
            }
            int k0;
            int k1;
            SlotEnds(s, nx, out k0, out k1);
            open[k0] = true;
            open[k1] = true;
            openEdges++;
        }

        float lift = cell * liftFraction;
        float tc = Mathf.Max(1f, tileCells);

        // Maps a grid cell to its vertex, -1 until V creates it, so triangles that share a corner
        // share its vertex.
        int[] vid = new int[count];
        for (int k = 0; k < count; k++)
        {
            vid[k] = -1;
        }

        List<Vector3> verts = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<int> tris = new List<int>(raw.Count + openEdges * 6);
        // The winding follows whether axisV x axisU points along axisUp.
        bool indexFlip = Vector3.Dot(Vector3.Cross(field.axisV, field.axisU),
                                      field.axisUp) < 0f;
        snappedVerts = 0;
        clippedTris = 0;

        // Which cells lie inside the outline, and the outline's level at
        // each cell: depth less the outline thickness, or a small positive
        // level on rim, lip or grazing cells that would otherwise fall out.
        bool[] outlineFlag = new bool[count];
        float[] outlineH = new float[count];
        float outline = cell * Mathf.Max(0f, outlineCells);
        for (int k = 0; k < count; k++)
        {
            if (!valid[k])
            {
                continue;
            }
            // Example with a cell of 1 and outlineCells 0.1: depth 0.3 is inside at level 0.2;
            // depth 0.05 is outside at -0.05 unless grazing, in which case it is inside at 0.1.
            bool grazing = outline <= 0f || r.breaks[k] != 0 ||
                           lipD[k] < lipG;
            if (cur[k] > outline)
            {
                outlineFlag[k] = true;
                outlineH[k] = cur[k] - outline;
            }
            else if (grazing)
            {
                outlineFlag[k] = true;
                // The 1e-7 floor keeps a grazing level positive when the outline is zero.
                outlineH[k] = Mathf.Max(outline, 1e-7f);
            }
            else
            {
                outlineFlag[k] = false;
                outlineH[k] = cur[k] - outline;
            }
        }

        // A triangle whose three corners are all inside the outline goes
        // down whole. One that is only partly inside is cut along the
        // outline.
        Dictionary<int, int> edgeVid = new Dictionary<int, int>();
        // Cutting a triangle at one level leaves three or four corners, so four slots are enough.
        int[] poly = new int[4];
        int[] ci = new int[3];
        for (int t = 0; t < raw.Count; t += 3)
        {
            ci[0] = raw[t];
            ci[1] = raw[t + 1];
            ci[2] = raw[t + 2];
            bool a = outlineFlag[ci[0]];
            bool b = outlineFlag[ci[1]];
            bool c = outlineFlag[ci[2]];
            if (!(a || b || c))
            {
                continue;
            }
            int n = 0;
            if (a && b && c)
            {
                for (int i = 0; i < 3; i++)
                {
                    poly[n++] = V(r, ci[i], cur, lift, tc, open, vid, verts, uvs);
                }
            }
            else
            {
                clippedTris++;
                // Walk the triangle's own winding. A corner inside the
                // outline is kept; an edge that crosses the outline adds
                // the point where it crosses.
                for (int e = 0; e < 3; e++)
                {
                    int k = ci[e];
                    int qk = ci[(e + 1) % 3];
                    if (outlineFlag[k])
                    {
                        poly[n++] = V(r, k, cur, lift, tc, open, vid, verts, uvs);
                    }
                    if (outlineFlag[k] != outlineFlag[qk])
                    {
                        // The inside corner is always passed first, so EdgeV interpolates from a
                        // positive level toward a level of zero or below.
                        poly[n++] = outlineFlag[k]
                            ? EdgeV(k, qk, outlineH, lift, tc, edgeVid, verts, uvs)
                            : EdgeV(qk, k, outlineH, lift, tc, edgeVid, verts, uvs);
                    }
                }
            }
            // A fan from poly[0]: three corners give one triangle and four give two.
            for (int i = 1; i + 1 < n; i++)
            {
                if (!indexFlip)
                {
                    tris.Add(poly[0]);
                    tris.Add(poly[i]);
                    tris.Add(poly[i + 1]);
                }
                else
                {
                    tris.Add(poly[0]);
                    tris.Add(poly[i + 1]);
                    tris.Add(poly[i]);
                }
            }
        }
        // Indices before topEnd belong to the top surface; every index after it is a skirt band.
        int topEnd = tris.Count;

        // Skirts. The skirt duplicates the rim vertex, drops the duplicate,
        // and stretches a band from edge to drop.
        if (buildSkirt && openEdges > 0)
        {
            float tuck = cell * skirtCells;
            int[] skTop = new int[count];
            int[] skBot = new int[count];
            for (int k = 0; k < count; k++)
            {
                skTop[k] = -1;
                skBot[k] = -1;
            }
            for (int s = 0; s < nEdge; s++)
            {
                if (useCount[s] != 1)
                {
                    continue;
                }
                int e1;
                int e2;
                SlotEnds(s, nx, out e1, out e2);
                // Only rim edges whose ends are both inside the outline and already have top
                // vertices get a band.
                if (!outlineFlag[e1] || !outlineFlag[e2] ||
                    vid[e1] < 0 || vid[e2] < 0)
                {
                    continue;
                }
                int p1 = SkirtTop(e1, vid, skTop, verts, uvs);
                int p2 = SkirtTop(e2, vid, skTop, verts, uvs);
                int q1 = SkirtBottom(e1, tuck, tc, skBot, verts, uvs);
                int q2 = SkirtBottom(e2, tuck, tc, skBot, verts, uvs);
                // outward points from the third corner of the edge's single triangle toward the
                // edge's midpoint, which is away from the surface. If that corner has no vertex,
                // its grid point at zero height is used.
                Vector3 mid = (verts[p1] + verts[p2]) * 0.5f;
                int k3 = third[s];
                Vector3 outward = mid - (vid[k3] >= 0 ? verts[vid[k3]]
                                         : field.PointAt(k3 % nx, k3 / nx, 0f));
                // Flattened onto the grid plane.
                outward -= field.axisUp * Vector3.Dot(outward, field.axisUp);
                // The band is wound to face outward.
                bool flip = Vector3.Dot(Vector3.Cross(verts[p2] - verts[p1],
                                                      verts[q2] - verts[p1]),
                                        outward) >= 0f;
                // Each band is wound so that its sense relative to outward is the same on every
                // rim edge.
                if (flip)
                {
                    tris.Add(p1);
                    tris.Add(p2);
                    tris.Add(q2);
                    tris.Add(p1);
                    tris.Add(q2);
                    tris.Add(q1);
                }
                else
                {
                    tris.Add(p1);
                    tris.Add(q2);
                    tris.Add(p2);
                    tris.Add(p1);
                    tris.Add(q1);
                    tris.Add(q2);
                }
            }
        }

        // Normals: area-weighted sum of the triangle normals at each vertex.
        Vector3 up = field.axisUp;
        Vector3[] normalSum = new Vector3[verts.Count];
        for (int i = 0; i < tris.Count; i += 3)
        {
            // The cross product's length is twice the triangle's area, so summing it unnormalised
            // weights each face by its area.
            Vector3 tn = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
            normalSum[tris[i]] += tn;
            normalSum[tris[i + 1]] += tn;
            normalSum[tris[i + 2]] += tn;
        }
        List<Vector3> normals = new List<Vector3>(verts.Count + openEdges * 4);
        for (int i = 0; i < normalSum.Length; i++)
        {
            // Vertices whose normals cancel, or that belong to no triangle, get up.
            normals.Add(normalSum[i].sqrMagnitude > 1e-20f ? normalSum[i].normalized : up);
        }

        // Split the triangles into top and sides. Skirt bands and steep
        // faces are sides; they get their own vertices with a planar UV
        // along whichever grid axis they face less.
        float sideTile = Mathf.Max(1e-6f, field.modelSize * sideTileFraction);
        List<int> topTris = new List<int>(tris.Count);
        List<int> sideTris = new List<int>();
        Dictionary<long, int> sideVid = new Dictionary<long, int>();
        for (int i = 0; i < tris.Count; i += 3)
        {
            Vector3 tn = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
            float len = tn.magnitude;
            // Every skirt triangle, and every top triangle steeper than sideFacing allows, goes to
            // the sides.
            bool side = i >= topEnd ||
                        (len > 1e-20f && Mathf.Abs(Vector3.Dot(tn / len, up)) < sideFacing);
            if (!side)
            {
                topTris.Add(tris[i]);
                topTris.Add(tris[i + 1]);
                topTris.Add(tris[i + 2]);
                continue;
            }
            // A degenerate side triangle is treated as facing axisU.
            Vector3 facing = len > 1e-20f ? tn / len : field.axisU;
            facing -= up * Vector3.Dot(facing, up);
            int axis = Mathf.Abs(Vector3.Dot(facing, field.axisU)) >=
                       Mathf.Abs(Vector3.Dot(facing, field.axisV)) ? 0 : 1;
            Vector3 across = axis == 0 ? field.axisV : field.axisU;
            for (int j = 0; j < 3; j++)
            {
                int src = tris[i + j];
                // A vertex gets one copy per projection axis, so side faces that project along
                // different axes do not share a UV.
                long key = src * 2L + axis;
                int dst;
                if (!sideVid.TryGetValue(key, out dst))
                {
                    dst = verts.Count;
                    verts.Add(verts[src]);
                    normals.Add(normals[src]);
                    // Planar UV: position along the axis in the plane and position up, each
                    // divided by the side tile size.
                    uvs.Add(new Vector2(Vector3.Dot(verts[src], across) / sideTile,
                                        Vector3.Dot(verts[src], up) / sideTile));
                    sideVid[key] = dst;
                }
                sideTris.Add(dst);
            }
        }

        // The two submeshes are the two materials.
        mesh.Clear();
        // 16-bit indices reach only 65535, so larger meshes switch to 32-bit.
        mesh.indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        // Submesh 0 is the top and submesh 1 is the sides, matching the material order in
        // ApplyMaterials.
        mesh.subMeshCount = 2;
        mesh.SetTriangles(topTris, 0, true);
        mesh.SetTriangles(sideTris, 1, true);
        // Tangents are computed after the normals and UVs are set, since they are derived from
        // them.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        vertexCount = verts.Count;
        // Counts both submeshes; sideTriangleCount counts the sides alone.
        triangleCount = (topTris.Count + sideTris.Count) / 3;
        sideTriangleCount = sideTris.Count / 3;
        ApplyMaterials();
        if (sandObject != null)
        {
            sandObject.SetActive(showSand && triangleCount > 0);
        }
        buildMs = (int)sw.ElapsedMilliseconds;
        rebuilds++;
    }

    /// <summary>
    /// Bits of a rim cell's lips whose track actually stops at its side:
    /// the nearest valid cell within three cells in that direction decides
    /// whether the sand continues there.
    /// </summary>
    int OpenLips(SandstormRim r, int k, float[] d, float[] h, float cell)
    {
        int nx = field.nx;
        int ny = field.ny;
        int col = k % nx;
        int row = k / nx;
        int open = 0;
        for (int b = 0; b < 4; b++)
        {
            // Lip bits use the same direction index as SandstormRim.DI and DJ.
            if ((r.lips[k] & (1 << b)) == 0)
            {
                continue;
            }
            bool continues = false;
            for (int s = 1; s <= 3; s++)
            {
                int i = col + SandstormRim.DI[b] * s;
                int j = row + SandstormRim.DJ[b] * s;
                if (i < 0 || j < 0 || i >= nx || j >= ny)
                {
                    break;
                }
                int ki = j * nx + i;
                if (r.valid[ki])
                {
                    // Example with a cell of 1 and this cell's surface at 2: a neighbour at
                    // surface 1.6 with 0.1 of sand reaches 1.7, which is at least 1.5, and has
                    // more than 0.05 of depth, so the sand continues there. An edge of the grid,
                    // or three invalid cells in a row, leaves the side open.
                    continues = h[ki] + d[ki] >= h[k] - cell * 0.5f &&
                        d[ki] > cell * 0.05f;
                    break;
                }
            }
            if (continues)
            {
                // Counted here as a side effect; Rebuild resets the counter before seeding.
                joinedLips++;
            }
            else
            {
                open |= 1 << b;
            }
        }
        return open;
    }

    /// <summary>
    /// Whether a grid triangle's corners are all joined to each other and
    /// at least one of them carries more than eps of depth.
    /// </summary>
    static bool TriOk(SandstormRim r, float[] d, float eps,
                             int a, int b, int c)
    {
        if (!r.Joined(a, b) || !r.Joined(b, c) || !r.Joined(a, c))
        {
            return false;
        }
        return Mathf.Max(d[a], Mathf.Max(d[b], d[c])) > eps;
    }

    static void Relax(SandstormRim r, int k, int kk, int dk,
                             int[] dist, Queue<int> q)
    {
        // A breadth-first step: only joined neighbours are reached, and only when this path is
        // shorter.
        if (!r.Joined(k, kk))
        {
            return;
        }
        // Every step adds 1, so the first visit to a cell is already its shortest distance.
        if (dist[kk] <= dk + 1)
        {
            return;
        }
        dist[kk] = dk + 1;
        q.Enqueue(kk);
    }

    /// <summary>
    /// Maps the two cells of an edge to a slot as described above. Example with nx 10: cells 15 and
    /// 24 differ by 9, so the slot is 14 * 4 + 3 = 59, which SlotEnds turns back into 15 and 24.
    /// </summary>
    static int Slot(int k0, int k1, int nx)
    {
        int lo = Mathf.Min(k0, k1);
        int dif = Mathf.Max(k0, k1) - lo;
        if (dif == 1)
        {
            return lo * 4;
        }
        if (dif == nx)
        {
            return lo * 4 + 1;
        }
        if (dif == nx + 1)
        {
            return lo * 4 + 2;
        }
        return (lo - 1) * 4 + 3;
    }

    /// <summary>
    /// The inverse of Slot: the cell is s / 4 and the edge kind is s % 4.
    /// </summary>
    static void SlotEnds(int s, int nx, out int k0, out int k1)
    {
        int c = s / 4;
        int w = s % 4;
        if (w == 0)
        {
            k0 = c;
            k1 = c + 1;
            return;
        }
        if (w == 1)
        {
            k0 = c;
            k1 = c + nx;
            return;
        }
        if (w == 2)
        {
            k0 = c;
            k1 = c + nx + 1;
            return;
        }
        k0 = c + 1;
        k1 = c + nx;
    }

    static void CountEdge(int k0, int k1, int kThird, int nx,
                                 int[] useCount, int[] third)
    {
        int s = Slot(k0, k1, nx);
        useCount[s]++;
        // The last triangle to use an edge wins; for a rim edge there is only one such triangle.
        third[s] = kThird;
    }

    /// <summary>The cell's vertex: its own column and row, lifted by its
    /// height, and snapped to the line of its rim if it has one.</summary>
    int V(SandstormRim r, int k, float[] d, float lift, float tc, bool[] open,
                 int[] vid, List<Vector3> verts, List<Vector2> uvs)
    {
        // Memoised through vid, so each cell gets at most one top vertex.
        if (vid[k] >= 0)
        {
            return vid[k];
        }
        vid[k] = verts.Count;
        int col = k % field.nx;
        int row = k / field.nx;
        float fi = col;
        float j = row;
        float up = field.surfH[k];
        byte b = r.breaks[k];
        // Only the ends of rim edges with broken sides are snapped. They move by RimDist along
        // each broken side's DI and DJ, plus wallTuckCells on sides without a lip.
        if (snapRim && open[k] && b != 0)
        {
            float h = 0f;
            int n = 0;
            byte lips = r.lips[k];
            for (int s = 0; s < 4; s++)
            {
                if ((b & (1 << s)) != 0)
                {
                    float e = r.RimDist(k, s);
                    // Sides without a lip are tucked a little further out.
                    if ((lips & (1 << s)) == 0)
                    {
                        e += wallTuckCells;
                    }
                    fi += SandstormRim.DI[s] * e;
                    j += SandstormRim.DJ[s] * e;
                    h += r.RimHeight(k, s);
                    n++;
                }
            }
            if (n > 0)
            {
                // Mean of the rim heights of the broken sides.
                up = h / n;
            }
            snappedVerts++;
        }
        // Top height is surface plus shown depth plus lift.
        verts.Add(field.PointAtF(fi, j, up + d[k] + lift));
        uvs.Add(TopUV(fi, field.RealRow(j), tc));
        return vid[k];
    }

    /// <summary>The point along one grid edge where the outline's surface
    /// crosses it, shared by every triangle that uses that edge.</summary>
    int EdgeV(int pk, int qk, float[] iso, float lift, float tc,
                     Dictionary<int, int> edgeVid, List<Vector3> verts,
                     List<Vector2> uvs)
    {
        int nx = field.nx;
        int s = Slot(pk, qk, nx);
        if (edgeVid.TryGetValue(s, out int found))
        {
            return found;
        }
        float a = iso[pk];
        float b = iso[qk];
        // Without a usable difference the crossing falls halfway.
        float f = a - b > 1e-9f ? Mathf.Clamp01(a / (a - b)) : 0.5f;
        int ki = pk % nx;
        int kj = pk / nx;
        int li = qk % nx;
        int lj = qk / nx;
        float fi = Mathf.Lerp(ki, li, f);
        float j = Mathf.Lerp(kj, lj, f);
        float o = Mathf.Lerp(field.surfH[pk], field.surfH[qk], f);
        int vi = verts.Count;
        // The crossing sits on the interpolated surface with no depth, so the outline meets the
        // surface where the sand thins out.
        verts.Add(field.PointAtF(fi, j, o + lift));
        uvs.Add(TopUV(fi, field.RealRow(j), tc));
        edgeVid[s] = vi;
        return vi;
    }

    /// <summary>
    /// UV for the top surface: grid-space coordinates, warped by the look
    /// when there is one.
    /// </summary>
    public Vector2 TopUV(float fi, float realRow, float tc)
    {
        // With tc 96, column 48 maps to u = 0.5 before any warp.
        Vector2 uv = new Vector2(fi / tc, realRow / tc);
        return look != null ? look.WarpUV(uv) : uv;
    }

    static int SkirtTop(int k, int[] vid, int[] skTop,
                               List<Vector3> verts, List<Vector2> uvs)
    {
        if (skTop[k] >= 0)
        {
            return skTop[k];
        }
        // The band gets its own copy of the rim vertex, at the same place
        // and with the same UV.
        skTop[k] = verts.Count;
        verts.Add(verts[vid[k]]);
        uvs.Add(uvs[vid[k]]);
        return skTop[k];
    }

    int SkirtBottom(int k, float tuck, float tc, int[] skBot,
                           List<Vector3> verts, List<Vector2> uvs)
    {
        if (skBot[k] >= 0)
        {
            return skBot[k];
        }
        skBot[k] = verts.Count;
        int col = k % field.nx;
        int j = k / field.nx;
        // The bottom sits at the cell's unsnapped grid position, not at the snapped top.
        verts.Add(field.PointAt(col, j, -tuck));
        // The v coordinate is shifted a quarter row from the top's, so the band does not collapse
        // to a line in UV.
        uvs.Add(TopUV(col, field.RealRow(j) + 0.25f, tc));
        return skBot[k];
    }

    void EnsureObject()
    {
        if (sandObject != null)
        {
            return;
        }
        // Created at most once; the identity local transform makes vertex positions relative to
        // field.root.
        sandObject = new GameObject("Sandstorm");
        sandObject.transform.SetParent(field.root, false);
        sandObject.transform.localPosition = Vector3.zero;
        sandObject.transform.localRotation = Quaternion.identity;
        sandObject.transform.localScale = Vector3.one;
        sandObject.AddComponent<SandstormMeshTag>();
        sandObject.AddComponent<PaintSurfaceExclude>();
        // The mesh outlives the object, so a recreated object reuses it; MarkDynamic is set
        // because it is rewritten on every rebuild.
        if (mesh == null)
        {
            mesh = new Mesh();
            mesh.name = "Sandstorm";
            mesh.MarkDynamic();
        }
        MeshFilter filter = sandObject.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        MeshRenderer rendr = sandObject.AddComponent<MeshRenderer>();
        rendr.sharedMaterial = look != null ? look.GetMaterial() : null;
        ApplyMaterials();
        rendr.shadowCastingMode = ShadowCastingMode.On;
        rendr.receiveShadows = true;
    }

    /// <summary>
    /// Puts the look's top and side materials on the two submeshes, unless
    /// they are already there.
    /// </summary>
    void ApplyMaterials()
    {
        if (sandObject == null || look == null)
        {
            return;
        }
        MeshRenderer rendr = sandObject.GetComponent<MeshRenderer>();
        if (rendr == null)
        {
            return;
        }
        Material[] have = rendr.sharedMaterials;
        Material top = look.GetMaterial();
        Material side = look.GetSideMaterial();
        // The array is reassigned only when the pair differs from the one already on the renderer.
        if (have != null && have.Length == 2 && have[0] == top && have[1] == side)
        {
            return;
        }
        rendr.sharedMaterials = new[] { top, side };
    }

    /// <summary>True while the sand object is up with side triangles in it.</summary>
    public bool HasSideGeometry()
    {
        return HasGeometry() && sideTriangleCount > 0;
    }

    public void DestroySandObject()
    {
        if (sandObject != null)
        {
            // Only the GameObject is destroyed; the mesh is kept for the next EnsureObject.
            Destroy(sandObject);
        }
        sandObject = null;
        vertexCount = 0;
        triangleCount = 0;
    }

    void OnDestroy()
    {
        // Unlike DestroySandObject, this also frees the mesh.
        DestroySandObject();
        if (mesh != null)
        {
            Destroy(mesh);
        }
    }
}
