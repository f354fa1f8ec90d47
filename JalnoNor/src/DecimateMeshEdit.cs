using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A mesh being edited by Decimate, held the whole time the brush is down.
///
/// It reads the positions, normals and UVs back off the mesh, and keeps a
/// live plan of the triangles. Collapsing a vertex onto another is then
/// nothing but a renumbering of the corner lists, the triangles that would
/// end up flat are killed, and the result is written back to the mesh.
///
/// Triangles are grouped by submesh, and every changed vertex keeps the
/// values it had before the stroke for the undo record.
/// </summary>
public class DecimateMeshEdit
{
    public MeshFilter filter;
    public Mesh       mesh;
    public GameObject owner;

    // A skinned mesh's bone weights are read and written too, so vertices
    // added during the stroke carry weights of their own.
    public SkinnedMeshRenderer           skin;
    public bool                          skinned;
    public List<UnityEngine.BoneWeight1[]> boneW;
    public int                           maxBonesPerVertex = 4;

    public bool   valid;
    public string invalidReason = "";

    // Per vertex, read off the mesh.
    public Vector3[] verts;
    public Vector3[] normals;
    public Vector2[] uv;
    public Vector4[] tangents;
    public Color[]   colors;
    public Vector3[] world;

    public Matrix4x4 localToWorld;
    public Matrix4x4 worldToLocal;

    // Coincident verts. UV seams and hard edges split a vertex, so triangle
    // ownership stays welded through the canonical id.
    public int[] canon;
    public int[] head;
    public int[] next;

    // Per triangle: three corners (original vertex ids, packed 3 per triangle),
    // which submesh it belongs to, and whether it has been killed.
    public int[]            triCorner;
    public int[]            triSub;
    public int              subCount;
    public int              triCount;
    public int              liveTris;
    public int              startTris;
    public bool[]           dead;
    public bool[]           changed;
    public bool[]           brushed;

    // Indexed by canonical vertex id, lists triangle indices. A vertex whose
    // triangles changed after the CSR was built reads from here instead.
    public Dictionary<int, List<int>> overlay = new Dictionary<int, List<int>>();
    readonly List<int> vEntries = new List<int>();
    readonly Dictionary<int, int> chosen = new Dictionary<int, int>();

    // Canon-indexed CSR of triangles. Built once at creation.
    public int[] csrStart;
    public int[] csrTris;

    // Faces with more than three corners, as runs of triangles.
    public int[] triFace;
    public List<int> faceFirstTri = new List<int>();
    public List<int> faceTriCount = new List<int>();
    public List<int> faceCorners = new List<int>();
    public List<DecimateUvPatch> uvPatches = new List<DecimateUvPatch>();

    // The polygon sizes recorded before and after the stroke.
    public SourcePolygons polyRecord;
    public List<int[]>    beforeSizes;
    public List<int[]>    afterSizes;
    public int            quadsMade;
    public int            quadsKept;

    // What every changed point looked like before the stroke.
    public Dictionary<int, Vector3> beforePos = new Dictionary<int, Vector3>();
    public Dictionary<int, Vector3> beforeNrm = new Dictionary<int, Vector3>();
    public Dictionary<int, Vector2> beforeUv  = new Dictionary<int, Vector2>();
    public Dictionary<int, Vector4> beforeTan = new Dictionary<int, Vector4>();
    public Dictionary<int, Color>   beforeCol = new Dictionary<int, Color>();

    public int[][] beforeTris;
    public int[][] finalTris;

    public bool dirty;
    public bool uvKept;
    public int collapses;
    public int flowMode;
    public int snaps;

    public const int SrcPerPoint = 10;

    public HashSet<int> lastRegion = new HashSet<int>();

    public Dictionary<int, int> flowLabel = new Dictionary<int, int>();

    public HashSet<int> relaxedPairing = new HashSet<int>();
    public int appendedStart = -1;
    public List<int> appendedFrom = new List<int>();
    public int forceRepackFrom = -1;
    public int forceRepackTo = -1;

    public bool Valid { get { return valid; } }

    public int MovedCount { get { return beforePos.Count; } }

    // --- reading the mesh

    public DecimateMeshEdit(MeshFilter mf)
    {
        filter = mf;
        owner  = mf != null ? mf.gameObject : null;
        mesh   = mf != null ? mf.sharedMesh : null;
        Build(mf != null ? mf.transform : null, null);
    }

    public DecimateMeshEdit(SkinnedMeshRenderer smr, Mesh posed)
    {
        skin    = smr;
        skinned = true;
        owner   = smr != null ? smr.gameObject : null;
        mesh    = smr != null ? smr.sharedMesh : null;

        // A posed copy with a different vertex count cannot supply world positions, so the edit
        // stays invalid and no arrays are built.
        if (mesh != null && (posed == null || posed.vertexCount != mesh.vertexCount))
        {
            invalidReason = "the posed copy of this skinned part does not match its mesh";
            return;
        }

        // The mesh itself stays in bind space; the world positions are taken
        // from the posed copy, so they sit where the part is shown.
        Build(smr != null ? smr.transform : null, posed != null ? posed.vertices : null);

        if (valid) ReadBoneWeights();
    }

    void Build(Transform xform, Vector3[] posedLocal)
    {
        if (mesh == null || xform == null) { invalidReason = "no mesh"; return; }
        if (!mesh.isReadable) { invalidReason = "the mesh is not readable"; return; }

        subCount = mesh.subMeshCount;
        for (int s = 0; s < subCount; s++)
        {
            if (mesh.GetTopology(s) != MeshTopology.Triangles)
            { invalidReason = "submesh " + s + " is not triangles"; return; }
        }

        verts = mesh.vertices;
        int n = verts.Length;
        if (n == 0) { invalidReason = "the mesh is empty"; return; }

        Vector3[] nrm = mesh.normals;
        normals = nrm != null && nrm.Length == n ? nrm : null;
        Vector2[] u2 = mesh.uv;
        uv = u2 != null && u2.Length == n ? u2 : null;
        Vector4[] tn = mesh.tangents;
        tangents = tn != null && tn.Length == n ? tn : null;
        Color[] cl = mesh.colors;
        colors = cl != null && cl.Length == n ? cl : null;

        Matrix4x4 l2w = xform.localToWorldMatrix;
        localToWorld = l2w;
        worldToLocal = xform.worldToLocalMatrix;
        // A skinned part's scene-scale position comes from the model it is in,
        // not from its own transform, so the posed copy is what it shows.
        world = new Vector3[n];
        // A posed array of the wrong length falls back to the bind-space positions.
        Vector3[] src = posedLocal != null && posedLocal.Length == n ? posedLocal : verts;
        for (int i = 0; i < n; i++) world[i] = l2w.MultiplyPoint3x4(src[i]);

        canon = new int[n];
        head = new int[n];
        next = new int[n];
        var firstByPos = new Dictionary<Vector3, int>(n);
        for (int i = 0; i < n; i++) { head[i] = -1; next[i] = -1; }
        for (int i = 0; i < n; i++)
        {
            int c;
            // A Dictionary compares Vector3 keys with Equals, which is exact per component. Only
            // bit-identical positions weld; two positions 1e-7 apart stay separate canonical
            // vertices.
            if (!firstByPos.TryGetValue(verts[i], out c)) { c = i; firstByPos[verts[i]] = i; }
            canon[i] = c;
            // This pushes onto the front of c's chain, so head[c] is the last copy seen. Vertices
            // that are not canonical keep head = -1.
            next[i] = head[c];
            head[c] = i;
        }

        // Put every triangle on a list.
        beforeTris = new int[subCount][];
        int n_tris = 0;
        for (int s = 0; s < subCount; s++)
        {
            beforeTris[s] = mesh.GetTriangles(s);
            n_tris += beforeTris[s].Length / 3;
        }
        triCount    = n_tris;
        triCorner   = new int[n_tris * 3];
        triSub      = new int[n_tris];
        dead        = new bool[n_tris];
        changed     = new bool[n_tris];
        brushed     = new bool[n_tris];
        triFace     = new int[n_tris];

        int k = 0;
        for (int s = 0; s < subCount; s++)
        {
            int[] indices = beforeTris[s];
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                triCorner[k * 3]     = indices[i];
                triCorner[k * 3 + 1] = indices[i + 1];
                triCorner[k * 3 + 2] = indices[i + 2];
                triSub[k] = s;
                triFace[k] = -1;
                // A triangle that arrives with two corners already the same
                // vertex is a sliver the mesh left behind. It has nothing to
                // take part in a collapse, and nothing on screen to lose.
                int c0 = canon[indices[i]], c1 = canon[indices[i + 1]], c2 = canon[indices[i + 2]];
                // Slivers are left out of the CSR and of liveTris, so startTris counts only
                // visible triangles.
                if (c0 == c1 || c1 == c2 || c0 == c2) dead[k] = true;
                k++;
            }
        }

        ReadPolygons();

        // These are counts shifted by one slot, then a prefix sum turns them into starts.
        // Per-vertex counts {2,1,3} become csrStart {0,2,3,6}, and vertex 2 owns csrTris[3..6).
        csrStart = new int[n + 1];
        for (int t = 0; t < n_tris; t++)
        {
            if (dead[t]) continue;
            csrStart[canon[triCorner[t * 3]] + 1]++;
            csrStart[canon[triCorner[t * 3 + 1]] + 1]++;
            csrStart[canon[triCorner[t * 3 + 2]] + 1]++;
        }
        for (int v = 0; v < n; v++) csrStart[v + 1] += csrStart[v];
        csrTris = new int[csrStart[n]];
        // This is a per-vertex write cursor inside each vertex's range. A triangle is filed once
        // under each of its three canonical corners.
        int[] fill = new int[n];
        for (int t = 0; t < n_tris; t++)
        {
            if (dead[t]) continue;
            for (int corner = 0; corner < 3; corner++)
            {
                int c = canon[triCorner[t * 3 + corner]];
                csrTris[csrStart[c] + fill[c]++] = t;
            }
        }

        liveTris = 0;
        for (int t = 0; t < n_tris; t++) if (!dead[t]) liveTris++;
        startTris = liveTris;

        if (liveTris == 0) { invalidReason = "the mesh has no triangles"; return; }
        valid = true;
    }

    // --- faces, as they were given

    // The polygon sizes recorded for this mesh, per submesh, are mapped onto
    // the runs of triangles they were split into.
    void ReadPolygons()
    {
        polyRecord = DecimateSourcePolygons.OwnRecord(owner, mesh);
        beforeSizes = polyRecord != null ? new List<int[]>(polyRecord.polygonSizes) : null;

        int first = 0;
        for (int s = 0; s < subCount; s++)
        {
            int tris = beforeTris[s].Length / 3;
            SourcePolygons rec = SourcePolygons.ForRendererObject(owner, mesh, s);
            int[] faces = rec != null ? rec.SizesFor(s) : null;

            // A face of n corners occupies n-2 consecutive triangles. Sizes {4,3,5} cover 2+1+3 =
            // 6 triangles, and only the 4- and 5-sided faces get an entry. Sizes that do not fit
            // leave every triangle of the submesh with triFace -1.
            if (faces != null && PolygonRebuilder.SizesFit(faces, beforeTris[s].Length))
            {
                int face = first;
                for (int i = 0; i < faces.Length; i++)
                {
                    int cut = faces[i] - 2;
                    if (faces[i] > 3)
                    {
                        int f = faceFirstTri.Count;
                        faceFirstTri.Add(face);
                        faceTriCount.Add(cut);
                        faceCorners.Add(faces[i]);
                        for (int t = 0; t < cut; t++) triFace[face + t] = f;
                    }
                    face += cut;
                }
            }
            // `first` is the global index of this submesh's first triangle, matching the packing
            // order used in Build.
            first += tris;
        }
    }

    // --- the plan
    //
    // Triangles grouped by the canonical id of any of their three corners.
    // Built from the mesh's own geometry, ignoring UV and hard-edge seams,
    // so the traversal stays a single surface patch across seams and
    // texture-border discontinuities. Vertices in .overlay read from there
    // instead of the CSR.
    public void TrisOf(int c, List<int> into)
    {
        into.Clear();
        List<int> over;
        if (overlay.TryGetValue(c, out over))
        {
            for (int i = 0; i < over.Count; i++) if (!dead[over[i]]) into.Add(over[i]);
            return;
        }
        // Canonical ids beyond the CSR, such as vertices appended during the stroke without an
        // overlay, yield an empty list.
        if (c < 0 || c + 1 >= csrStart.Length) return;
        for (int i = csrStart[c]; i < csrStart[c + 1]; i++)
        {
            int t = csrTris[i];
            if (!dead[t]) into.Add(t);
        }
    }

    public int CanonCorner(int tri, int k) { return canon[triCorner[tri * 3 + k]]; }

    public bool TriHas(int tri, int c)
    {
        return CanonCorner(tri, 0) == c || CanonCorner(tri, 1) == c || CanonCorner(tri, 2) == c;
    }

    public Vector3 P(int c) { return verts[c]; }

    // --- collapse
    //
    // Collapse(u, v, sharedTris) folds u into v: every triangle in sharedTris
    // dies, and every triangle left on u is pointed at one of v's copies.
    public bool CanGrow { get { return mesh != null && mesh.blendShapeCount == 0; } }

    public int Collapse(int u, int v, List<int> sharedTris, List<int> scratchU, List<int> scratchV)
    {
        int died = 0;
        for (int i = 0; i < sharedTris.Count; i++)
        {
            int t = sharedTris[i];
            if (dead[t]) continue;
            dead[t] = true;
            changed[t] = true;
            died++;
        }
        liveTris -= died;

        // u's copies go to v. Two copies of u in one triangle cannot both
        // reach v, so the one with the most similar normal wins. Every
        // triangle already sitting on a copy of v stays at its own vertex.
        //
        // `chosen` maps every corner still pointing at u to the copy on v it
        // joined, so the triangle lists can be followed without reading the
        // stale corner array.
        vEntries.Clear();
        for (int e = head[v]; e >= 0; e = next[e]) vEntries.Add(e);

        chosen.Clear();
        int anchor = -1;
        // Every copy of u is snapped onto the data of the copy of v it joins, after Remember has
        // stored its pre-stroke values. The merged corners then render identically.
        for (int ue = head[u]; ue >= 0; ue = next[ue])
        {
            int vert = BestEntryOnV(ue);
            chosen[ue] = vert;
            Remember(ue);
            verts[ue] = verts[vert];
            world[ue] = world[vert];
            if (normals != null) normals[ue] = normals[vert];
            if (uv != null) uv[ue] = uv[vert];
            if (tangents != null) tangents[ue] = tangents[vert];
            if (colors != null) colors[ue] = colors[vert];
            anchor = ue;
        }

        // This reads u's triangles before u is emptied in the overlay below. The shared triangles
        // just killed are skipped, so only the surviving ones are renumbered.
        TrisOf(u, scratchU);
        for (int i = 0; i < scratchU.Count; i++)
        {
            int t = scratchU[i];
            for (int k = 0; k < 3; k++)
            {
                int chosenV;
                if (chosen.TryGetValue(triCorner[t * 3 + k], out chosenV))
                    triCorner[t * 3 + k] = chosenV;
            }
            changed[t] = true;
        }

        // The copies on u become copies of v.
        for (int ue = head[u]; ue >= 0; ue = next[ue]) canon[ue] = v;
        // u's chain is walked from head[u] to anchor, its last entry, so pointing anchor at
        // head[v] splices all of v's copies after u's. head[v] then starts at u's old head, and u
        // is left with no copies. If u had no entries, anchor stays -1 and nothing is spliced.
        if (anchor >= 0) { next[anchor] = head[v]; head[v] = head[u]; head[u] = -1; }

        TrisOf(v, scratchV);
        var inU = new List<int>(scratchV.Count + scratchU.Count);
        inU.AddRange(scratchV);
        for (int i = 0; i < scratchU.Count; i++) if (!inU.Contains(scratchU[i])) inU.Add(scratchU[i]);
        // v's overlay becomes the union of both lists with no repeats. From now on TrisOf(v) never
        // falls back to the CSR, which still files u's triangles under u.
        overlay[v] = inU;
        // An empty overlay entry makes TrisOf(u) return nothing instead of reading u's stale CSR
        // range.
        overlay[u] = new List<int>();

        collapses++;
        dirty = true;
        return died;
    }

    // Moves every copy of the canonical vertex c to a new world position.
    public void MovePointWorld(int c, Vector3 newWorld, List<int> scratch)
    {
        Vector3 local = worldToLocal.MultiplyPoint3x4(newWorld);
        for (int e = head[c]; e >= 0; e = next[e])
        {
            Remember(e);
            verts[e] = local;
            world[e] = newWorld;
        }
        TrisOf(c, scratch);
        for (int i = 0; i < scratch.Count; i++) changed[scratch[i]] = true;
        snaps++;
        dirty = true;
    }

    // --- new vertices

    // Appends one vertex per group of `per` sources, each a weighted average
    // of its sources. Returns the index of the first new vertex.
    public int AppendWeighted(List<int> src, List<float> w, int per)
    {
        // Sources are taken in whole groups of `per`. Seven sources with per = 3 give two
        // vertices, and the last source is ignored.
        int count = per > 0 ? src.Count / per : 0;
        int first = verts.Length;
        if (count == 0) return first;
        if (appendedStart < 0) appendedStart = first;

        int size = first + count;
        System.Array.Resize(ref verts, size);
        System.Array.Resize(ref world, size);
        System.Array.Resize(ref canon, size);
        System.Array.Resize(ref head, size);
        System.Array.Resize(ref next, size);
        if (normals  != null) System.Array.Resize(ref normals, size);
        if (uv       != null) System.Array.Resize(ref uv, size);
        if (tangents != null) System.Array.Resize(ref tangents, size);
        if (colors   != null) System.Array.Resize(ref colors, size);

        for (int p = 0; p < count; p++)
        {
            int e = first + p;
            Vector3 pos = Vector3.zero;
            Vector3 nrm = Vector3.zero;
            Vector2 tex = Vector2.zero;
            Vector4 tan = Vector4.zero;
            Color   col = new Color(0f, 0f, 0f, 0f);
            Vector3 wpos = Vector3.zero;
            int firstSrc = -1;
            float sum = 0f;
            if (boneW != null) SkinWeightBlend.Begin();

            for (int j = 0; j < per; j++)
            {
                int s = src[p * per + j];
                float wt = w[p * per + j];
                // A negative source or a zero weight is a padding slot and adds nothing.
                if (s < 0 || wt == 0f) continue;
                if (firstSrc < 0) firstSrc = s;
                sum  += wt;
                pos  += verts[s] * wt;
                wpos += world[s] * wt;
                if (boneW    != null) SkinWeightBlend.Add(BonesOf(s), wt);
                if (normals  != null) nrm += normals[s] * wt;
                if (uv       != null) tex += uv[s] * wt;
                // Only xyz is blended. The w sign, the handedness, is taken whole from the first
                // source, because an average of ±1 would not be a valid sign.
                if (tangents != null) tan += new Vector4(tangents[s].x * wt, tangents[s].y * wt, tangents[s].z * wt, 0f);
                if (colors   != null) col += colors[s] * wt;
            }

            // A group with no usable source becomes a copy of vertex 0's position. Normals and
            // tangents then fall back to vertex 0 as well, since firstSrc is set to 0.
            if (firstSrc < 0)
            {
                firstSrc = 0;
                sum = 1f;
                pos = verts[0];
                wpos = world[0];
            }

            // This guards against weights that sum to zero, for example +1 and -1, so no division
            // by zero occurs.
            float inv = sum != 0f ? 1f / sum : 1f;
            verts[e] = pos * inv;
            // A skinned part's world position is averaged from the posed positions. Transforming
            // the bind-space average would place it off the shown pose.
            world[e] = skinned ? wpos * inv : localToWorld.MultiplyPoint3x4(verts[e]);
            if (boneW != null) boneW.Add(SkinWeightBlend.End(maxBonesPerVertex, BonesOf(firstSrc)));
            // Weighted normals that cancel out, such as two opposite ones, fall back to the first
            // source's normal instead of normalising a zero vector.
            if (normals != null) normals[e] = nrm.sqrMagnitude > 1e-20f ? nrm.normalized : normals[firstSrc];
            if (uv != null) uv[e] = tex * inv;
            if (tangents != null)
            {
                Vector3 dir = new Vector3(tan.x, tan.y, tan.z);
                dir = dir.sqrMagnitude > 1e-20f
                    ? dir.normalized
                    : new Vector3(tangents[firstSrc].x, tangents[firstSrc].y, tangents[firstSrc].z);
                tangents[e] = new Vector4(dir.x, dir.y, dir.z, tangents[firstSrc].w);
            }
            if (colors != null) colors[e] = col * inv;

            // appendedFrom is indexed by (vertex - appendedStart). It is what later fills bone
            // weights and extra UV sets for the new vertex.
            appendedFrom.Add(firstSrc);
            canon[e] = e;
            head[e] = e;
            next[e] = -1;
        }

        dirty = true;
        return first;
    }

    // Appends triangles with the given corners to a submesh. With face4 every
    // two of them make one 4-sided face and count as untouched.
    public void AddTriangles(List<int> corners, int sub, bool face4)
    {
        int count = corners.Count / 3;
        if (count == 0) return;

        int first = triCount;
        int size = first + count;
        System.Array.Resize(ref triCorner, size * 3);
        System.Array.Resize(ref triSub, size);
        System.Array.Resize(ref dead, size);
        System.Array.Resize(ref changed, size);
        System.Array.Resize(ref brushed, size);
        System.Array.Resize(ref triFace, size);

        var scratch = new List<int>();
        for (int i = 0; i < count; i++)
        {
            int t = first + i;
            triCorner[t * 3]     = corners[i * 3];
            triCorner[t * 3 + 1] = corners[i * 3 + 1];
            triCorner[t * 3 + 2] = corners[i * 3 + 2];
            triSub[t]  = sub;
            dead[t]    = false;
            // With face4 the pair counts as untouched original topology, neither changed nor
            // brushed. An even index opens a 4-corner face and the following odd index joins it,
            // so `corners` is expected to hold whole pairs.
            changed[t] = !face4;
            brushed[t] = !face4;
            if (!face4)
            {
                triFace[t] = -1;
            }
            else if ((i & 1) == 0)
            {
                int f = faceFirstTri.Count;
                faceFirstTri.Add(t);
                faceTriCount.Add(2);
                faceCorners.Add(4);
                triFace[t] = f;
            }
            else
            {
                triFace[t] = triFace[t - 1];
            }
        }
        triCount = size;

        for (int i = 0; i < count; i++)
        {
            int t = first + i;
            for (int k = 0; k < 3; k++)
            {
                int c = canon[triCorner[t * 3 + k]];
                List<int> list;
                if (!overlay.TryGetValue(c, out list))
                {
                    // The overlay entry is seeded from the current list, because once a vertex has
                    // an overlay the CSR is never read for it again.
                    TrisOf(c, scratch);
                    list = new List<int>(scratch);
                    overlay[c] = list;
                }
                // A triangle with two corners on the same canonical vertex is filed only once.
                if (!list.Contains(t)) list.Add(t);
            }
        }

        liveTris += count;
        dirty = true;
    }

    // Appends a polygon as a fan of triangles. Anything with more than three
    // corners is recorded as one face.
    public void AddPolygon(List<int> corners, int sub)
    {
        int n = corners.Count;
        if (n < 3) return;

        // This is a fan from corner 0. Corners 0..4 give (0,1,2), (0,2,3), (0,3,4).
        var fan = new List<int>((n - 2) * 3);
        for (int i = 1; i + 1 < n; i++)
        {
            fan.Add(corners[0]);
            fan.Add(corners[i]);
            fan.Add(corners[i + 1]);
        }

        int first = triCount;
        AddTriangles(fan, sub, false);
        if (n == 3) return;

        int f = faceFirstTri.Count;
        faceFirstTri.Add(first);
        faceTriCount.Add(n - 2);
        faceCorners.Add(n);
        for (int t = first; t < first + n - 2; t++)
        {
            // This undoes the changed and brushed flags AddTriangles set, since the fan is now
            // recorded as one whole face.
            brushed[t] = false;
            changed[t] = false;
            triFace[t] = f;
        }
    }

    public void KillTriangles(List<int> tris)
    {
        for (int i = 0; i < tris.Count; i++)
        {
            int t = tris[i];
            if (dead[t]) continue;
            dead[t] = true;
            changed[t] = true;
            liveTris--;
        }
        dirty = true;
    }

    // Appends one vertex per entry of sameAs, each the plain average of up to
    // SrcPerPoint sources. An entry of sameAs that names an earlier new vertex
    // makes this one a copy at that vertex's position.
    public int AppendBlended(List<int> src4, List<int> sameAs)
    {
        int count = sameAs.Count;
        int first = verts.Length;
        if (count == 0) return first;
        if (appendedStart < 0) appendedStart = first;

        int size = first + count;
        System.Array.Resize(ref verts, size);
        System.Array.Resize(ref world, size);
        System.Array.Resize(ref canon, size);
        System.Array.Resize(ref head, size);
        System.Array.Resize(ref next, size);
        if (normals  != null) System.Array.Resize(ref normals, size);
        if (uv       != null) System.Array.Resize(ref uv, size);
        if (tangents != null) System.Array.Resize(ref tangents, size);
        if (colors   != null) System.Array.Resize(ref colors, size);

        for (int p = 0; p < count; p++)
        {
            int e = first + p;
            int used = 0;
            Vector3 pos = Vector3.zero;
            Vector3 nrm = Vector3.zero;
            Vector2 tex = Vector2.zero;
            Vector4 tan = Vector4.zero;
            Color   col = new Color(0f, 0f, 0f, 0f);
            Vector3 wpos = Vector3.zero;
            int firstSrc = -1;
            if (boneW != null) SkinWeightBlend.Begin();

            for (int j = 0; j < SrcPerPoint; j++)
            {
                int s = src4[p * SrcPerPoint + j];
                if (s < 0) continue;
                if (firstSrc < 0) firstSrc = s;
                used++;
                pos  += verts[s];
                wpos += world[s];
                if (boneW    != null) SkinWeightBlend.Add(BonesOf(s), 1f);
                if (normals  != null) nrm += normals[s];
                if (uv       != null) tex += uv[s];
                if (tangents != null) tan += tangents[s];
                if (colors   != null) col += colors[s];
            }

            if (used == 0)
            {
                firstSrc = 0;
                used = 1;
                pos = verts[0];
                wpos = world[0];
            }

            float inv = 1f / used;
            verts[e] = pos * inv;
            world[e] = skinned ? wpos * inv : localToWorld.MultiplyPoint3x4(verts[e]);
            if (boneW != null) boneW.Add(SkinWeightBlend.End(maxBonesPerVertex, BonesOf(firstSrc)));
            if (normals != null) normals[e] = nrm.sqrMagnitude > 1e-20f ? nrm.normalized : normals[firstSrc];
            if (uv != null) uv[e] = tex * inv;
            if (tangents != null)
            {
                Vector3 dir = new Vector3(tan.x, tan.y, tan.z);
                dir = dir.sqrMagnitude > 1e-20f
                    ? dir.normalized
                    : new Vector3(tangents[firstSrc].x, tangents[firstSrc].y, tangents[firstSrc].z);
                tangents[e] = new Vector4(dir.x, dir.y, dir.z, tangents[firstSrc].w);
            }
            if (colors != null) colors[e] = col * inv;

            appendedFrom.Add(firstSrc);

            int same = sameAs[p];
            // Only a vertex built earlier in this same call can be referenced. The copy welds into
            // that vertex's chain and takes its position and weights, but keeps its own averaged
            // normal, UV, tangent and colour.
            if (same >= 0 && same < p)
            {
                int c = canon[first + same];
                verts[e] = verts[c];
                world[e] = world[c];
                if (boneW != null) boneW[e] = BonesOf(c);
                canon[e] = c;
                next[e] = head[c];
                head[c] = e;
                // The copy is not canonical, so it owns no chain of its own.
                head[e] = -1;
            }
            else
            {
                canon[e] = e;
                head[e] = e;
                next[e] = -1;
            }
        }

        dirty = true;
        return first;
    }

    public void SetUv(int e, Vector2 u)
    {
        if (uv == null || e < 0 || e >= uv.Length) return;
        Remember(e);
        uv[e] = u;
        dirty = true;
    }

    // Appends an exact copy of every source vertex, welded to it.
    public int AppendCopies(List<int> src)
    {
        int count = src.Count;
        int first = verts.Length;
        if (count == 0) return first;
        if (appendedStart < 0) appendedStart = first;

        int size = first + count;
        System.Array.Resize(ref verts, size);
        System.Array.Resize(ref world, size);
        System.Array.Resize(ref canon, size);
        System.Array.Resize(ref head, size);
        System.Array.Resize(ref next, size);
        if (normals  != null) System.Array.Resize(ref normals, size);
        if (uv       != null) System.Array.Resize(ref uv, size);
        if (tangents != null) System.Array.Resize(ref tangents, size);
        if (colors   != null) System.Array.Resize(ref colors, size);

        for (int p = 0; p < count; p++)
        {
            int e = first + p;
            int s = src[p];
            verts[e] = verts[s];
            world[e] = world[s];
            if (boneW    != null) boneW.Add(BonesOf(s));
            if (normals  != null) normals[e]  = normals[s];
            if (uv       != null) uv[e]       = uv[s];
            if (tangents != null) tangents[e] = tangents[s];
            if (colors   != null) colors[e]   = colors[s];

            // A copy of an appended vertex goes back to that vertex's own source.
            int origin = s;
            // appendedFrom always names a vertex that existed before appending began, so chains of
            // copies resolve back to it. With appendedStart = 100, source 103 reads
            // appendedFrom[3].
            if (appendedStart >= 0 && s >= appendedStart)
            {
                int a = s - appendedStart;
                origin = a >= 0 && a < appendedFrom.Count ? appendedFrom[a] : 0;
            }
            appendedFrom.Add(origin);

            int c = canon[s];
            canon[e] = c;
            next[e] = head[c];
            head[c] = e;
            head[e] = -1;
        }

        dirty = true;
        return first;
    }

    // Chooses which of v's copies absorbs this one of u's. A vertex can have
    // more than one copy sharing a position across multiple UV islands or
    // hard-edge splits, so the collapse picks the most similar normal here.
    int BestEntryOnV(int e)
    {
        // This assumes v still has at least one copy. A normal-less mesh always takes v's first
        // copy.
        int best = vEntries[0];
        if (normals == null) return best;
        // This starts below -1, the lowest dot product of two unit normals, so the first copy is
        // always taken at least once.
        float bestDot = -2;
        for (int i = 0; i < vEntries.Count; i++)
        {
            float dot = Vector3.Dot(normals[vEntries[i]], normals[e]);
            if (dot > bestDot) { bestDot = dot; best = vEntries[i]; }
        }
        return best;
    }

    // Captures the original values and records the move. Called BEFORE the
    // change, so it holds what the mesh looked like.
    public void Remember(int e)
    {
        // Only the first call per vertex records anything. Later edits in the stroke cannot
        // overwrite the pre-stroke value.
        if (beforePos.ContainsKey(e)) return;
        beforePos[e] = verts[e];
        if (normals != null) beforeNrm[e] = normals[e];
        if (uv      != null) beforeUv[e]  = uv[e];
        if (tangents != null) beforeTan[e] = tangents[e];
        if (colors  != null) beforeCol[e] = colors[e];
    }

    // --- writing back

    public int[][] LiveTrisAll()
    {
        var counts = new int[subCount];
        // Two passes, counting then filling, size each submesh's array exactly and keep triangle
        // order within a submesh.
        for (int t = 0; t < triCount; t++) if (!dead[t]) counts[triSub[t]]++;
        var result = new int[subCount][];
        for (int s = 0; s < subCount; s++) result[s] = new int[counts[s] * 3];
        var fill = new int[subCount];
        for (int t = 0; t < triCount; t++)
        {
            if (dead[t]) continue;
            int s = triSub[t];
            int[] o = result[s];
            int k = fill[s];
            o[k]     = triCorner[t * 3];
            o[k + 1] = triCorner[t * 3 + 1];
            o[k + 2] = triCorner[t * 3 + 2];
            fill[s] = k + 3;
        }
        return result;
    }

    // Per-vertex data only. A mesh that has gained vertices goes through
    // UploadGrown.
    void UploadVertexData()
    {
        int had = mesh.vertexCount;
        if (verts.Length > had)
        {
            UploadGrown(had);
            return;
        }
        mesh.vertices = verts;
        if (normals  != null) mesh.normals  = normals;
        if (uv       != null) mesh.uv       = uv;
        if (tangents != null) mesh.tangents = tangents;
        if (colors   != null) mesh.colors   = colors;
    }

    public UnityEngine.BoneWeight1[] BonesOf(int e)
    {
        // Out-of-range or missing entries read as a shared empty array, so callers never see null.
        if (boneW == null || e < 0 || e >= boneW.Count || boneW[e] == null) return NoBones;
        return boneW[e];
    }

    static readonly UnityEngine.BoneWeight1[] NoBones = new UnityEngine.BoneWeight1[0];

    void ReadBoneWeights()
    {
        // This holds the number of weights per vertex. The flat weight array is consumed in that
        // order, with `at` advancing by each count.
        Unity.Collections.NativeArray<byte> perVert = mesh.GetBonesPerVertex();
        if (!perVert.IsCreated || perVert.Length != verts.Length) return;

        Unity.Collections.NativeArray<UnityEngine.BoneWeight1> all = mesh.GetAllBoneWeights();
        boneW = new List<UnityEngine.BoneWeight1[]>(verts.Length + 256);

        int at = 0;
        // This starts at 1 so that blends made for an unskinned-looking mesh still keep one
        // influence.
        maxBonesPerVertex = 1;
        for (int i = 0; i < perVert.Length; i++)
        {
            int n = perVert[i];
            var list = new UnityEngine.BoneWeight1[n];
            for (int j = 0; j < n && at + j < all.Length; j++) list[j] = all[at + j];
            at += n;
            boneW.Add(list);
            if (n > maxBonesPerVertex) maxBonesPerVertex = n;
        }
    }

    void WriteBoneWeights()
    {
        if (boneW == null) return;

        // A vertex without weights of its own takes those of the vertex it
        // was made from.
        while (boneW.Count < verts.Length)
        {
            // k is the offset of the next missing vertex within the appended range. When nothing
            // was appended, k is 0.
            int k = boneW.Count - (appendedStart >= 0 ? appendedStart : boneW.Count);
            int from = k >= 0 && k < appendedFrom.Count ? appendedFrom[k] : 0;
            boneW.Add(BonesOf(from));
        }

        int total = 0;
        for (int i = 0; i < verts.Length; i++) total += BonesOf(i).Length;

        var counts = new Unity.Collections.NativeArray<byte>(verts.Length,
            Unity.Collections.Allocator.Temp, Unity.Collections.NativeArrayOptions.ClearMemory);
        var packed = new Unity.Collections.NativeArray<UnityEngine.BoneWeight1>(total,
            Unity.Collections.Allocator.Temp, Unity.Collections.NativeArrayOptions.ClearMemory);
        int at = 0;
        for (int i = 0; i < verts.Length; i++)
        {
            UnityEngine.BoneWeight1[] list = BonesOf(i);
            // The per-vertex count is stored as a byte, so at most 255 weights per vertex survive.
            counts[i] = (byte)list.Length;
            for (int j = 0; j < list.Length; j++) packed[at++] = list[j];
        }
        // The arrays are Temp allocations and are released straight after the mesh copies them.
        mesh.SetBoneWeights(counts, packed);
        counts.Dispose();
        packed.Dispose();
    }

    // Everything on the mesh that is indexed by vertex has to grow with it, or
    // the mesh is rejected: the normals, UVs, tangents, vertex colours, bone
    // weights and the extra UV sets.
    void UploadGrown(int had)
    {
        // 16-bit indices cannot address vertex 65536 or above, so the format widens before the
        // larger vertex array is set.
        if (verts.Length > 65535 && mesh.indexFormat == UnityEngine.Rendering.IndexFormat.UInt16)
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

        // Extra UV sets that exist today are carried out to the new length by
        // the point each new vertex was made from.
        var sets = new List<Vector4>[8];
        for (int ch = 1; ch < 8; ch++)
        {
            if (!mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord0 + ch)) continue;
            var was = new List<Vector4>();
            mesh.GetUVs(ch, was);
            // Only sets whose length matches the old vertex count are extended. Any other set is
            // left untouched.
            if (was.Count == had) sets[ch] = was;
        }

        mesh.vertices = verts;
        if (normals  != null) mesh.normals  = normals;
        if (uv       != null) mesh.uv       = uv;
        if (tangents != null) mesh.tangents = tangents;
        if (colors   != null) mesh.colors   = colors;
        WriteBoneWeights();

        for (int ch = 1; ch < 8; ch++)
        {
            var list = sets[ch];
            if (list == null) continue;
            for (int i = had; i < verts.Length; i++)
            {
                int k = appendedStart >= 0 ? i - appendedStart : -1;
                int src = k >= 0 && k < appendedFrom.Count ? appendedFrom[k] : 0;
                // Only values at indices below `had` are original entries. Anything else gets
                // zero.
                list.Add(src >= 0 && src < had ? list[src] : Vector4.zero);
            }
            mesh.SetUVs(ch, list);
        }
    }

    // Vertex positions and every triangle list, in one upload. During the
    // drag.
    public void Upload()
    {
        if (!valid || !dirty) return;

        UploadVertexData();
        int[][] tris = LiveTrisAll();
        // Bounds are skipped per submesh and recalculated once after all triangles are in.
        for (int s = 0; s < subCount; s++) mesh.SetTriangles(tris[s], s, false);
        mesh.RecalculateBounds();
        dirty = false;
    }

    public float msUpload, msOrder, msSetTris, msRecord, msKeep;

    // The final upload of the stroke: vertex data, quad pairing, UV keeping,
    // triangles and the polygon record, each timed.
    public void FinalUpload(bool makeQuads, float maxBendDegrees, float minQuadQuality)
    {
        if (!valid) return;

        var upload = System.Diagnostics.Stopwatch.StartNew();
        UploadVertexData();
        msUpload = (float)upload.Elapsed.TotalMilliseconds;
        upload.Restart();

        List<int[]> finalSizes;
        finalTris = DecimateQuadPairer.Order(this, makeQuads, maxBendDegrees, minQuadQuality,
                                             out finalSizes, out quadsMade, out quadsKept);
        msOrder = (float)upload.Elapsed.TotalMilliseconds;
        upload.Restart();

        // After the pairing, which decides the final faces. Run before the
        // upload so the rewritten UVs are in place.
        uvKept = DecimateUvKeeper.Run(this, finalTris, finalSizes);
        msKeep = (float)upload.Elapsed.TotalMilliseconds;
        upload.Restart();

        // This uploads a second time only when the UV keeper rewrote UVs or vertices were added
        // since the first upload.
        if (uvKept || verts.Length > mesh.vertexCount) UploadVertexData();

        msUpload += (float)upload.Elapsed.TotalMilliseconds;
        upload.Restart();

        for (int s = 0; s < subCount; s++) mesh.SetTriangles(finalTris[s], s, false);
        mesh.RecalculateBounds();
        msSetTris = (float)upload.Elapsed.TotalMilliseconds;
        upload.Restart();

        afterSizes = finalSizes;
        polyRecord = DecimateSourcePolygons.Write(owner, mesh, polyRecord, finalSizes);
        msRecord = (float)upload.Elapsed.TotalMilliseconds;
        dirty = false;
    }

    // --- what the undo record holds

    public DecimateRecord BuildRecord()
    {
        var r = new DecimateRecord();
        r.filter = filter;
        r.mesh   = mesh;

        // Every vertex touched through Remember gets one entry, with its pre-stroke value beside
        // its current value.
        int n = beforePos.Count;
        r.indices   = new int[n];
        r.beforePos = new Vector3[n]; r.afterPos = new Vector3[n];
        r.beforeNrm = normals  != null ? new Vector3[n] : null;
        r.afterNrm  = normals  != null ? new Vector3[n] : null;
        r.beforeUv  = uv       != null ? new Vector2[n] : null;
        r.afterUv   = uv       != null ? new Vector2[n] : null;
        r.beforeTan = tangents != null ? new Vector4[n] : null;
        r.afterTan  = tangents != null ? new Vector4[n] : null;
        r.beforeCol = colors   != null ? new Color[n]   : null;
        r.afterCol  = colors   != null ? new Color[n]   : null;

        int k = 0;
        foreach (KeyValuePair<int, Vector3> kv in beforePos)
        {
            int e = kv.Key;
            r.indices[k]   = e;
            r.beforePos[k] = kv.Value;
            r.afterPos[k]  = verts[e];
            if (normals  != null) { r.beforeNrm[k] = beforeNrm[e]; r.afterNrm[k] = normals[e]; }
            if (uv       != null) { r.beforeUv[k]  = beforeUv[e];  r.afterUv[k]  = uv[e]; }
            if (tangents != null) { r.beforeTan[k] = beforeTan[e]; r.afterTan[k] = tangents[e]; }
            if (colors   != null) { r.beforeCol[k] = beforeCol[e]; r.afterCol[k] = colors[e]; }
            k++;
        }

        r.beforeTris    = beforeTris;
        // Before FinalUpload has run, the live triangles stand in for the final ones.
        r.afterTris     = finalTris != null ? finalTris : LiveTrisAll();
        r.beforeTriCount = startTris;
        r.afterTriCount  = liveTris;
        r.polyRecord = polyRecord;
        r.beforeSizes    = beforeSizes;
        r.afterSizes     = afterSizes;
        return r;
    }
}
