using UnityEngine;

/// <summary>
/// Packs several meshes into one block of vertex data so atlas creation can ask
/// for one <see cref="CWUVAtlasBridge"/> call instead of one per surface, then
/// splits the answer back apart.
/// </summary>
public class UVSharedMapLayout
{
    public Vector3[] positions;
    public Vector3[] normals;
    public int[] indices;

    /// <summary>Null when any member had no polygon sizes.</summary>
    public int[] polygonSizes;
    public int[] faceGroups;
    public int[] faceIgnore;
    public float[] faceDensity;

    /// <summary>The first stacked vertex, first triangle, and triangle count of each member.</summary>
    public int[] vertexStart;
    public int[] faceStart;
    public int[] faceCount;

    /// <summary>
    /// The stacked-vertex -> member-vertex map for each member. Only vertices
    /// the member's triangles use are stacked, in first-use order.
    /// </summary>
    public int[][] sourceOfStacked;

    /// <summary>
    /// Multiplied by the member number and added to each face group when
    /// members are kept separate, so xatlas cannot merge islands of different
    /// surfaces.
    /// </summary>
    public const int GroupStride = 65536;

    public string error = "";

    /// <param name="separateMembers">Keep each member's faces in their own
    /// xatlas groups even when no member carries face groups, so overlapping
    /// islands from different surfaces do not merge.</param>
    public bool Build(System.Collections.Generic.List<UVSharedMapMember> members, bool separateMembers)
    {
        error = "";
        if (members == null || members.Count == 0) { error = "No surfaces to share a map."; return false; }

        int n = members.Count;
        vertexStart = new int[n];
        faceStart = new int[n];
        faceCount = new int[n];
        sourceOfStacked = new int[n][];

        // These start true and are cleared by any member lacking the data; the optional per-face
        // layers start false and are set by any member having it.
        bool anyNormals = true;
        bool anyPolygons = true;
        // Separating members needs a group layer even when no member supplies one.
        bool anyGroups = separateMembers;
        bool anyIgnore = false;
        bool anyDensity = false;

        int totalVerts = 0;
        int totalFaces = 0;
        var stackedIndices = new System.Collections.Generic.List<int[]>(n);

        for (int m = 0; m < n; m++)
        {
            UVSharedMapMember mb = members[m];
            // Fewer than three indices is no triangle; a trailing partial triangle is dropped by
            // the /3 below.
            if (mb == null || mb.verts == null || mb.indices == null || mb.indices.Length < 3)
            { error = "Surface " + (m + 1) + " has no triangles."; return false; }

            // Keep only the vertices this member's triangles use.
            var stackedOf = new int[mb.verts.Length];
            for (int i = 0; i < stackedOf.Length; i++) stackedOf[i] = -1;
            var src = new System.Collections.Generic.List<int>();
            var stackedIdx = new int[mb.indices.Length];
            for (int i = 0; i < mb.indices.Length; i++)
            {
                int v = mb.indices[i];
                if (v < 0 || v >= mb.verts.Length)
                { error = "Surface " + (m + 1) + " has a triangle pointing past its vertices."; return false; }
                // First use assigns the next stacked slot: indices 5,2,5 give stacked 0,1,0 and
                // src {5,2}.
                if (stackedOf[v] < 0) { stackedOf[v] = src.Count; src.Add(v); }
                stackedIdx[i] = stackedOf[v];
            }
            sourceOfStacked[m] = src.ToArray();
            stackedIndices.Add(stackedIdx);

            vertexStart[m] = totalVerts;
            faceStart[m] = totalFaces;
            faceCount[m] = mb.indices.Length / 3;
            totalVerts += src.Count;
            totalFaces += faceCount[m];

            // Normals must be one per vertex in every member, or none are passed at all.
            if (mb.normals == null || mb.normals.Length != mb.verts.Length) anyNormals = false;
            if (mb.polygonSizes == null) anyPolygons = false;
            if (mb.faceGroups != null) anyGroups = true;
            if (mb.faceIgnore != null) anyIgnore = true;
            if (mb.faceDensity != null) anyDensity = true;
        }

        positions = new Vector3[totalVerts];
        normals = anyNormals ? new Vector3[totalVerts] : null;
        indices = new int[totalFaces * 3];
        faceGroups = anyGroups ? new int[totalFaces] : null;
        faceIgnore = anyIgnore ? new int[totalFaces] : null;
        faceDensity = anyDensity ? new float[totalFaces] : null;
        // No polygon layer is provided if any member lacks one, rather than
        // padding the gap with triangles - that would invent faces.
        var polys = anyPolygons ? new System.Collections.Generic.List<int>() : null;

        for (int m = 0; m < n; m++)
        {
            UVSharedMapMember mb = members[m];
            int[] src = sourceOfStacked[m];
            int vs = vertexStart[m];
            Matrix4x4 normalMatrix = mb.toRootLocal.inverse.transpose;
            for (int i = 0; i < src.Length; i++)
            {
                positions[vs + i] = mb.toRootLocal.MultiplyPoint3x4(mb.verts[src[i]]);
                if (normals != null)
                {
                    Vector3 nn = normalMatrix.MultiplyVector(mb.normals[src[i]]);
                    float mag = nn.magnitude;
                    // Normals are renormalized because toRootLocal may scale; a zero-length result
                    // falls back to up.
                    normals[vs + i] = mag > 1e-12f ? nn / mag : Vector3.up;
                }
            }
            int[] idx = stackedIndices[m];
            int fStart = faceStart[m];
            // Stacked indices are local to the member, so the member's vertexStart is added here.
            for (int i = 0; i < idx.Length; i++) indices[fStart * 3 + i] = idx[i] + vs;

            for (int f = 0; f < faceCount[m]; f++)
            {
                if (faceGroups != null)
                {
                    // Members without groups, or with a short array, fall into group 0 of their
                    // own band.
                    int g = mb.faceGroups != null && f < mb.faceGroups.Length ? mb.faceGroups[f] : 0;
                    g = Mathf.Clamp(g, 0, GroupStride - 1);
                    faceGroups[fStart + f] = (separateMembers ? m * GroupStride : 0) + g;
                }
                if (faceIgnore != null)
                    faceIgnore[fStart + f] = mb.faceIgnore != null && f < mb.faceIgnore.Length ? mb.faceIgnore[f] : 0;
                if (faceDensity != null)
                    faceDensity[fStart + f] = mb.faceDensity != null && f < mb.faceDensity.Length ? mb.faceDensity[f] : 1f;
            }

            // Polygon sizes are appended in member order, matching the order the faces were
            // stacked.
            polys?.AddRange(mb.polygonSizes);
        }
        polygonSizes = polys != null ? polys.ToArray() : null;
        return true;
    }

    /// <summary>
    /// Cut one xatlas result back into per-member results.
    /// </summary>
    public bool Split(CWUVAtlasBridge.UnwrapResult r, out CWUVAtlasBridge.UnwrapResult[] parts)
    {
        error = "";
        int n = faceStart != null ? faceStart.Length : 0;
        parts = new CWUVAtlasBridge.UnwrapResult[n];
        if (r.uvs == null || r.indices == null || r.xrefs == null)
        { error = "xatlas returned no shared map."; return false; }
        // Face ranges are taken from faceStart, which only holds if xatlas keeps triangles in
        // input order and count.
        if (r.indices.Length != indices.Length)
        { error = "xatlas changed the triangle count of the shared map (" + indices.Length / 3 + " in, " + r.indices.Length / 3 + " out)."; return false; }

        int vertCount = r.uvs.Length;
        int[] owner = new int[vertCount];
        int[] localOf = new int[vertCount];
        // owner marks which member last claimed each output vertex, so localOf is rebuilt per
        // member without clearing.
        for (int v = 0; v < vertCount; v++) owner[v] = -1;

        for (int m = 0; m < n; m++)
        {
            // Collect only the output vertices this member's triangles use.
            var own = new System.Collections.Generic.List<int>();
            int f0 = faceStart[m];
            int nf = faceCount[m];
            int[] idx = new int[nf * 3];

            for (int i = 0; i < nf * 3; i++)
            {
                int v = r.indices[f0 * 3 + i];
                if (v < 0 || v >= vertCount) { error = "xatlas returned an index past its vertices."; return false; }
                // An output vertex shared by two members is copied into each member's part.
                if (owner[v] != m) { owner[v] = m; localOf[v] = own.Count; own.Add(v); }
                idx[i] = localOf[v];
            }

            int[] src = sourceOfStacked[m];
            int vs = vertexStart[m];
            var uvs = new Vector2[own.Count];
            var xref = new int[own.Count];
            int[] chartOf = r.chartOfVertex != null && r.chartOfVertex.Length == vertCount ? new int[own.Count] : null;
            var charts = chartOf != null ? new System.Collections.Generic.HashSet<int>() : null;
            for (int i = 0; i < own.Count; i++)
            {
                int v = own[i];
                uvs[i] = r.uvs[v];
                // xrefs are stacked-global; map them back to member vertices.
                int local = r.xrefs[v] - vs;
                if (local < 0 || local >= src.Length)
                { error = "xatlas tied a vertex of surface " + (m + 1) + " to another surface."; return false; }
                xref[i] = src[local];
                if (chartOf != null)
                {
                    chartOf[i] = r.chartOfVertex[v];
                    if (chartOf[i] >= 0) charts.Add(chartOf[i]);
                }
            }

            parts[m] = new CWUVAtlasBridge.UnwrapResult
            {
                uvs = uvs,
                indices = idx,
                xrefs = xref,
                atlasWidth = r.atlasWidth,
                atlasHeight = r.atlasHeight,
                chartCount = charts != null ? charts.Count : r.chartCount,
                utilization = r.utilization,
                chartOfVertex = chartOf,
                chartMaterial = r.chartMaterial
            };
        }
        return true;
    }
}

/// <summary>One surface's worth of shared-map input, with its transform to root-local space.</summary>
public class UVSharedMapMember
{
    public Vector3[] verts;
    public Vector3[] normals;
    public int[] indices;
    public int[] polygonSizes;
    public int[] faceGroups;
    public int[] faceIgnore;
    public float[] faceDensity;
    public Matrix4x4 toRootLocal = Matrix4x4.identity;
}
