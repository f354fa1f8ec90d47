using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Builds the render mesh for the whole droplet set out of plain quads.
///
/// Quads rather than real per-droplet ellipsoids on purpose: up to three quads
/// per droplet with a top-facing normal read as a bead from the camera at
/// a tiny fraction of the triangle cost.
///
/// Colour is NOT per-vertex. Each palette colour is a flat-fill cell in a
/// small baseColor map and the vertex UV picks the cell, so every texel is
/// still decoded through the material's _BaseMap path.
///
/// Geometry is split into chunks so editing or completing one drop rebuilds a
/// few thousand vertices instead of the whole set.
/// </summary>
public class DropletMeshBuilder : MonoBehaviour
{
    public const string ObjectName = "Droplets";
    public const string KeeperName = "FabricLit";
    public const int paletteCells = 64;         // 64x64 cells...
    public const int cellPx = 4;                // ...of 4 px = a 256 px map.

    public Material material;
    public Texture2D paletteMap;
    public int chunkCount;
    public int vertexCount;
    public int triangleCount;
    public int chunksRebuiltLast;
    public int buildMs;
    public int rebuilds;
    /// <summary>
    /// With three quads per droplet, 5000 drops make 60000 vertices. Fill still switches to 32-bit
    /// indexes above 65000, so raising this stays correct but gives up 16-bit chunks.
    /// </summary>
    public int chunkDrops = 5000;               // 4 verts per quad, under the 65k 16-bit index ceiling.
    public Mesh exportMesh;
    public bool showMesh = true;
    /// <summary>
    /// Starts at -1 so the first Build always builds the palette, assuming the store's revision is
    /// never -1.
    /// </summary>
    public int builtPaletteRevision = -1;
    /// <summary>
    /// Starts at -1 so the first Build always applies glow, because any real glow differs from it.
    /// </summary>
    public float builtGlow = -1f;
    public List<GameObject> chunkObjects = new List<GameObject>();
    public List<Mesh> chunkMeshes = new List<Mesh>();

    // Scratch buffers reused for every build and rebuild, so a chunk rebuild
    // does not allocate four fresh Lists per chunk per edit.
    static readonly List<Vector3> vBuf = new List<Vector3>();
    /// <summary>
    /// Static and shared by every builder, so Fill must not be re-entered while another Fill is
    /// running.
    /// </summary>
    static readonly List<Vector3> nBuf = new List<Vector3>();
    static readonly List<Vector2> uvBuf = new List<Vector2>();
    static readonly List<int> tBuf = new List<int>();

    // Returns null when no valid root exists. Callers must guard the null.
    public static DropletMeshBuilder Create(Transform root)
    {
        if (root == null) return null;
        GameObject go = new GameObject(ObjectName);
        go.transform.SetParent(root, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        // These meshes have no UV2, so they opt out of the paint surface.
        go.AddComponent<PaintSurfaceExclude>();
        DropletMeshBuilder b = go.AddComponent<DropletMeshBuilder>();
        b.material = MakeMaterial();
        return b;
    }

    /// <summary>The FabricLit variant, loaded by resource path (not by reference)
    /// so it survives player builds.</summary>
    public static Material MakeMaterial()
    {
        Material source = Resources.Load<Material>("FabricLit");
        Material m;
        if (source != null)
        {
            m = new Material(source);
        }
        else
        {
            // Not expected in a built project; an URP lit material still renders.
            UnityEngine.Debug.LogWarning("[Droplets] Resources/FabricLit.mat is missing - built players may strip the emission variant.");
            Shader s = Shader.Find("Universal Render Pipeline/Lit");
            if (s == null) s = Shader.Find("Standard");
            m = new Material(s);
        }
        m.name = ObjectName;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        // Quads are seen from both sides - cull off.
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
        // No bump, no detail albedo, no metallic on the flat-filled beads.
        if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
        if (m.HasProperty("_DetailAlbedoMap")) m.SetTexture("_DetailAlbedoMap", null);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.35f);
        m.doubleSidedGI = true;
        return m;
    }

    public bool HasGeometry()
    {
        return triangleCount > 0 && showMesh && gameObject.activeInHierarchy;
    }

    public void SetShow(bool on)
    {
        showMesh = on;
        for (int i = 0; i < chunkObjects.Count; i++)
            if (chunkObjects[i] != null)
                chunkObjects[i].SetActive(on);
    }

    /// <summary>UV for a palette index: flat-fill cell centre.</summary>
    public static Vector2 PaletteUV(int index)
    {
        // Index 70 gives col 6 and row 1, which is UV (26/256, 6/256). Indexes at or past 4096 run
        // off the map, since BuildPalette fills only 64x64 cells.
        int col = index % paletteCells;
        int row = index / paletteCells;
        float size = paletteCells * cellPx;
        return new Vector2((col * cellPx + cellPx * 0.5f) / size,
                           (row * cellPx + cellPx * 0.5f) / size);
    }

    public void Build(DropletStore store)
    {
        if (store == null) return;
        Stopwatch sw = Stopwatch.StartNew();
        if (material == null) material = MakeMaterial();
        if (paletteMap == null || builtPaletteRevision != store.paletteRevision)
            BuildPalette(store);
        if (Mathf.Abs(builtGlow - store.glow) > 0.00001f)
            ApplyGlow(store.glow);

        // Clamped to at least 100 so a zero or negative inspector value cannot cause division by
        // zero.
        int perChunk = Mathf.Max(100, chunkDrops);
        // Ceiling division: 12001 drops at 5000 per chunk make 3 chunks, and 0 drops make 0
        // chunks.
        int wantChunks = (store.Count + perChunk - 1) / perChunk;
        // With dirtyFrom at 7300, chunk 1 and everything after it rebuild. A negative dirtyFrom is
        // clamped to 0, which rebuilds everything.
        int firstDirty = Mathf.Clamp(store.dirtyFrom, 0, int.MaxValue) / perChunk;
        // int.MaxValue is the store's "clean" marker. Setting firstDirty to wantChunks means only
        // chunks that are newly needed get built.
        if (store.dirtyFrom == int.MaxValue) firstDirty = wantChunks;   // nothing changed

        chunksRebuiltLast = 0;
        // Trailing chunks beyond the new count are dropped.
        while (chunkObjects.Count > wantChunks)
        {
            int last = chunkObjects.Count - 1;
            if (chunkObjects[last] != null) Destroy(chunkObjects[last]);
            if (chunkMeshes[last] != null) Destroy(chunkMeshes[last]);
            chunkObjects.RemoveAt(last);
            chunkMeshes.RemoveAt(last);
        }
        // Every chunk from the one the dirty index landed in to the end
        // rebuilds - exactly the affected tail.
        for (int c = Mathf.Min(firstDirty, chunkObjects.Count); c < wantChunks; c++)
        {
            // Chunks are added in order, so c always equals chunkObjects.Count at this point and
            // the new chunk lands at index c.
            if (c >= chunkObjects.Count) AddChunk(c);
            int start = c * perChunk;
            int end = Mathf.Min(store.Count, start + perChunk);
            Fill(chunkMeshes[c], store, start, end, false);
            chunksRebuiltLast++;
        }

        // Reset only after every affected chunk has been refilled.
        store.dirtyFrom = int.MaxValue;
        chunkCount = chunkObjects.Count;
        vertexCount = 0;
        triangleCount = 0;
        for (int i = 0; i < chunkMeshes.Count; i++)
            if (chunkMeshes[i] != null)
            {
                vertexCount += chunkMeshes[i].vertexCount;
                // Only submesh 0 exists, so its index count divided by 3 is the chunk's triangle
                // count.
                triangleCount += (int)(chunkMeshes[i].GetIndexCount(0) / 3);
            }
        buildMs = (int)sw.ElapsedMilliseconds;
        rebuilds++;
    }

    void AddChunk(int index)
    {
        GameObject go = new GameObject("Droplets " + (index + 1));
        go.transform.SetParent(transform, false);
        go.AddComponent<PaintSurfaceExclude>();   // every chunk, same no-UV2 rule
        Mesh mesh = new Mesh();
        mesh.name = go.name;
        mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Beads receive shadows but cast none.
        r.receiveShadows = true;
        go.SetActive(showMesh);
        chunkObjects.Add(go);
        chunkMeshes.Add(mesh);
    }

    /// <summary>
    /// Covers the half-open range [a, b). All per-drop arrays in the store must have at least b
    /// entries.
    /// </summary>
    public static void Fill(Mesh mesh, DropletStore store, int a, int b, bool bigIndex)
    {
        vBuf.Clear();
        nBuf.Clear();
        uvBuf.Clear();
        tBuf.Clear();

        Vector3 up = Vector3.up;
        for (int i = a; i < b; i++)
        {
            Vector3 c = store.centers[i];
            Vector3 ax = store.axes[i];
            Vector3 side = store.sides[i];
            // Third axis completes the frame; fall back when an axis is degenerate.
            Vector3 third = Vector3.Cross(ax, side);
            // If ax is parallel to Vector3.right, this cross product is also zero, and Normalize
            // leaves it as the zero vector, so the extra quads collapse.
            if (third.sqrMagnitude < 1e-12f) third = Vector3.Cross(ax, Vector3.right);
            third.Normalize();
            // Half-extents, because Quad spans c minus a to c plus a.
            Vector3 a1 = ax * (store.lengths[i] * 0.5f);
            Vector3 a2 = side * (store.widths[i] * 0.5f);
            Vector3 a3 = third * (store.widths[i] * 0.5f);
            Vector2 uv = PaletteUV(store.colors[i]);

            int quads = DropletSettings.QuadsFor(store.shapes[i]);
            // Every quad gets the world-up normal whatever its orientation, so lighting treats
            // each bead as facing up.
            Quad(c, a1, a2, up, uv);
            if (quads >= 2) Quad(c, a1, a3, up, uv);
            if (quads >= 3) Quad(c, a2, a3, up, uv);
        }

        // Clear comes first so the index format can change without clashing with old triangles.
        mesh.Clear();
        mesh.indexFormat = bigIndex || vBuf.Count > 65000
            ? UnityEngine.Rendering.IndexFormat.UInt32
            : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.SetVertices(vBuf);
        mesh.SetNormals(nBuf);
        mesh.SetUVs(0, uvBuf);
        // Quad writes absolute indices into vBuf, so each chunk's indices start at 0.
        mesh.SetTriangles(tBuf, 0, true);
    }

    static void Quad(Vector3 c, Vector3 a, Vector3 b, Vector3 n, Vector2 uv)
    {
        int i = vBuf.Count;
        // Winds the corners in order (-,-), (+,-), (+,+), (-,+), which the two triangles below
        // rely on.
        vBuf.Add(c - a - b); vBuf.Add(c + a - b); vBuf.Add(c + a + b); vBuf.Add(c - a + b);
        nBuf.Add(n); nBuf.Add(n); nBuf.Add(n); nBuf.Add(n);
        uvBuf.Add(uv); uvBuf.Add(uv); uvBuf.Add(uv); uvBuf.Add(uv);
        tBuf.Add(i); tBuf.Add(i + 1); tBuf.Add(i + 2);
        tBuf.Add(i); tBuf.Add(i + 2); tBuf.Add(i + 3);
    }

    void BuildPalette(DropletStore store)
    {
        int px = paletteCells * cellPx;
        if (paletteMap == null)
        {
            paletteMap = new Texture2D(px, px, TextureFormat.RGBA32, false, false);
            paletteMap.name = "Droplets_baseColor";
            paletteMap.wrapMode = TextureWrapMode.Clamp;
            paletteMap.filterMode = FilterMode.Point;   // flat cells, no cross-cell bleed
        }
        Color32[] pix = new Color32[px * px];
        Color32 white = new Color32(255, 255, 255, 255);
        // Unused cells are white, so a colour index beyond the palette renders as white.
        for (int i = 0; i < pix.Length; i++) pix[i] = white;
        // Palette entries beyond 4096 cells are dropped.
        for (int i = 0; i < store.palette.Count && i < paletteCells * paletteCells; i++)
        {
            int x0 = (i % paletteCells) * cellPx;
            int y0 = (i / paletteCells) * cellPx;
            Color32 c = store.palette[i];
            for (int yy = 0; yy < cellPx; yy++)
                for (int xx = 0; xx < cellPx; xx++)
                    pix[(y0 + yy) * px + x0 + xx] = c;
        }
        paletteMap.SetPixels32(pix);
        paletteMap.Apply(false, false);   // keep CPU-readable
        builtPaletteRevision = store.paletteRevision;

        if (material != null)
        {
            // The same map goes to base and emission, so glow takes on each bead's own colour.
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", paletteMap);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", paletteMap);
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", paletteMap);
        }
    }

    void ApplyGlow(float glow)
    {
        builtGlow = glow;
        if (material == null || !material.HasProperty("_EmissionColor")) return;
        // Negative glow is clamped to 0, but the keyword check below still looks at the raw value.
        material.SetColor("_EmissionColor", Color.white * Mathf.Max(0f, glow));
        // Keyword tracks the value so zero glow costs the shader nothing.
        if (glow > 0f) material.EnableKeyword("_EMISSION");
        else material.DisableKeyword("_EMISSION");
        material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
    }

    /// <summary>One flattened mesh for export's combined set - 32-bit indexes
    /// because export is one mesh.</summary>
    public Mesh CombinedMesh(DropletStore store)
    {
        if (exportMesh == null)
        {
            exportMesh = new Mesh();
            exportMesh.name = ObjectName;
        }
        // A null store gives back the previous export mesh unchanged, or an empty one on the first
        // call.
        if (store != null) Fill(exportMesh, store, 0, store.Count, true);
        return exportMesh;
    }

    void OnDestroy()
    {
        // Chunk GameObjects are children and are destroyed with this one, but Meshes, material and
        // palette texture are assets and need explicit Destroy.
        for (int i = 0; i < chunkMeshes.Count; i++)
            if (chunkMeshes[i] != null) Destroy(chunkMeshes[i]);
        chunkMeshes.Clear();
        if (exportMesh != null) Destroy(exportMesh);
        if (material != null) Destroy(material);
        if (paletteMap != null) Destroy(paletteMap);
    }
}
