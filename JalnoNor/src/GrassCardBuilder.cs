using UnityEngine;
using JalnoNor.AssetForge;
using JalnoNor.Grass;

using Mesh = UnityEngine.Mesh;

/// <summary>
/// Builds a textured grass / foliage card with a cutout gradient material.
///
/// Mesh styles:
///   - CrossedQuads: perpendicular vertical cards forming a plus when viewed
///     from above. Cheap, very game-standard.
///   - BladeFan: radial spokes around vertical. Reads as actual grass clumps,
///     more characterful but more geometry.
///   - Field: scattered billboard clumps plus a master quad that carries the
///     collider and the atlas cell grid.
/// BuildCard returns one parent GameObject holding the mesh children.
/// </summary>
public class GrassCardBuilder : MonoBehaviour
{
    [Header("Style")]
    public GrassStyle style = GrassStyle.Field;
    [Header("Mesh Settings - CrossedQuads")]
    [Min(1)] public int planeCount = 3;
    [Header("Mesh Settings - BladeFan")]
    [Min(1)] public int bladeCount = 7;
    public float cardWidth  = 1f;
    public float cardHeight = 1f;
    [Tooltip("Top of each blade tilts outward by this many degrees.")]
    public float lean = 8f;
    [Range(0f, 0.5f)]
    [Tooltip("How strongly the blades curve outward: 0 = straight spokes, ~0.12 = arcing blades.")]
    public float bend = 0.1f;
    [Tooltip("True = backface on too, so the geometry reads from any side.")]
    public bool doubleSided = true;
    public string cardName = "Grass Card";

    [Header("Field - scattered billboard clumps")]
    [Tooltip("[Field style] Min clump count: actual count picked in [min..max] from the seed.")]
    public int clumpCountMin = 225;
    [Tooltip("[Field style] Max clump count: upper bound of the clump-count range.")]
    public int clumpCountMax = 300;
    [Tooltip("Minimum planes per clump.")]
    public int planesPerClumpMin = 5;
    [Tooltip("Maximum planes per clump.")]
    public int planesPerClumpMax = 10;
    [Tooltip("Radius of the overall field. Each tuft is planted at its own random spot inside this disc. Game units.")]
    public float fieldRadius = 9f;
    [Tooltip("Max horizontal offset of a plane from its clump's center.")]
    public float clumpRadius = 0.25f;
    [Tooltip("Narrowest possible plane width.")]
    public float bladeMinWidth  = 0.15f;
    [Tooltip("Widest possible plane width.")]
    public float bladeMaxWidth  = 0.5f;
    [Tooltip("Shortest possible plane height.")]
    public float bladeMinHeight = 0.4f;
    [Tooltip("Tallest possible plane height.")]
    public float bladeMaxHeight = 1.2f;

    [Tooltip("Master rect width in game units.")]
    public float masterWidth      = 5f;
    [Tooltip("Master rect height in game units.")]
    public float masterHeight     = 4f;
    [Tooltip("Master quad's lower edge Y; the rect extends upward by Master Height.")]
    public float masterBaseY      = 4.5f;
    [Tooltip("Draw the master rect's edge outline and the atlas cell grid.")]
    public bool showMasterEdge = true;
    [Tooltip("Color of the master edge outline; the cell grid uses it at reduced alpha.")]
    public Color masterEdgeColor = Color.cyan;
    [Tooltip("Thickness of the master rect border outline in world units.")]
    public float masterEdgeWidth = 0.012f;

    // World Z of the master quad and its outlines.
    public float masterZ;
    // Varies the field layout: same settings and seed always reproduce the same layout.
    public int seed = 0;
    // Capacity the field is generated with; the visible clump count masks below it (SetVisibleClumpCount).
    public int maxClumps = 780;
    // Palette atlas layout for the Field: cells wide x tall across the master. Each clump is assigned a cell from the seed; its blades sample that cell's UVs.
    public int atlasCellsX = 1;
    public int atlasCellsY = 1;

    // Most recently built mesh.
    public Mesh lastMesh;

    [Header("Output")]
    // Mesh used by the collider (the master quad for the Field style).
    public Mesh lastColliderMesh;

    // Field style clump mesh. Null when style isn't Field.
    public Mesh lastFieldMesh;
    // Index end of each clump in the Field mesh, ascending, so SetVisibleClumpCount can mask whole clumps.
    public int[] fieldClumpIndexEnds;
    public Mesh lastWindMesh;
    // The Field's full-capacity base UVs, captured once so the atlas layout can be re-derived without compounding.
    public Vector2[] baseFieldUVs;

    // Visible master quad GameObject. Null when style isn't Field.
    public GameObject lastMasterObject;
    // Material built by the last BuildCard.
    public Material lastMaterial;
    // Cutout material loaded from Resources/GrassCutoutLit so builds keep the alpha-clip shader variant.
    public Material cutoutVariantKeeper;

    /// <summary>
    /// Build a single GameObject containing the grass meshes + renderers. The meshes
    /// are child transforms of the returned parent. The material is created in
    /// memory; no asset files are written.
    /// </summary>
    public GameObject BuildCard() {
        Material mat = new Material(QuadMeshFactory.BuildMaterial());
        mat.name = cardName;
        // _Cull 0 turns off backface culling, so a single-sided quad still shows from behind.
        if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
        ConfigureGrassCutout(mat);

        // A cutout material referenced from Resources is kept in player builds, and that keeps the
        // alpha-clip shader variant from being stripped.
        if (cutoutVariantKeeper == null)
            cutoutVariantKeeper = Resources.Load<Material>("GrassCutoutLit");
        if (cutoutVariantKeeper == null)
            Debug.LogWarning("[GrassCardBuilder] Resources/GrassCutoutLit.mat is missing - built players will strip the alpha-clip shader variant and grass will render with a black background.");

        lastMaterial = mat;

        GameObject parent = new GameObject(cardName);

        // The Field mesh is built at full maxClumps capacity, and the visible count is then
        // limited by shortening the submesh, so changing the count needs no rebuild.
        if (style == GrassStyle.Field) {
            Mesh fieldMesh = MeshBuild.MakeScatteredBillboardField(
                maxClumps,
                planesPerClumpMin,
                planesPerClumpMax,
                fieldRadius,
                clumpRadius,
                bladeMinWidth,
                bladeMaxWidth,
                bladeMinHeight,
                bladeMaxHeight,
                masterWidth,
                masterHeight,
                masterBaseY,
                masterZ,
                seed,
                doubleSided,
                false,
                out int[] fieldClumpEnds
            );
            fieldClumpIndexEnds = fieldClumpEnds;
            Mesh masterMesh = MeshBuild.MakeZFacingQuad(
                0f, masterZ,
                masterBaseY,
                masterWidth, masterHeight,
                doubleSided
            );

            lastFieldMesh       = fieldMesh;
            lastMesh            = fieldMesh;
            lastColliderMesh    = masterMesh;
            lastWindMesh        = fieldMesh;
            // A zero or negative clumpCountMax falls back to 90, and the result is never more than
            // the capacity that was built.
            int cap = Mathf.Clamp(clumpCountMax > 0 ? clumpCountMax : 90, 0, maxClumps);
            SetVisibleClumpCount(cap);
            // The cache is cleared before SetAtlasLayout below, so the base UVs are taken from
            // this new mesh and not from a previous build.
            baseFieldUVs        = null;

            GameObject master = new GameObject(cardName);
            lastMasterObject = master;
            master.transform.SetParent(parent.transform, false);
            master.AddComponent<MeshFilter>().sharedMesh = masterMesh;
            MeshRenderer masterRenderer = master.AddComponent<MeshRenderer>();
            masterRenderer.sharedMaterial = mat;
            master.AddComponent<MeshCollider>().sharedMesh = masterMesh;

            if (showMasterEdge) {
                float halfW = masterWidth * 0.5f;
                Vector3 tl = new Vector3(-halfW, masterBaseY,               masterZ);
                Vector3 tr = new Vector3( halfW, masterBaseY,               masterZ);
                Vector3 br = new Vector3( halfW, masterBaseY + masterHeight, masterZ);
                Vector3 bl = new Vector3(-halfW, masterBaseY + masterHeight, masterZ);
                QuadOutline.AddBorder(master, tl, tr, br, bl,
                    masterEdgeColor, masterEdgeWidth, "Grass Card Edge");
            }

            GameObject fieldChild = new GameObject("Grass Field");
            fieldChild.transform.SetParent(parent.transform, false);
            fieldChild.AddComponent<MeshFilter>().sharedMesh = fieldMesh;
            MeshRenderer fieldRenderer = fieldChild.AddComponent<MeshRenderer>();
            fieldRenderer.sharedMaterial = mat;
            // The field child carries PaintSurfaceExclude, while the master quad carries the
            // collider and no exclude.
            fieldChild.AddComponent<PaintSurfaceExclude>();

            SetAtlasLayout(atlasCellsX, atlasCellsY);
        }
        else {
            Mesh mesh = BuildMesh();
            lastMesh            = mesh;
            lastColliderMesh    = mesh;
            lastFieldMesh       = null;
            lastWindMesh        = mesh;
            // a non-Field build has no clump atlas to re-derive: clear the cached base UVs.
            baseFieldUVs        = null;
            lastMasterObject    = null;

            GameObject child = new GameObject(cardName);
            child.transform.SetParent(parent.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            child.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        return parent;
    }

    /// Build the procedural grass mesh for the current style + parameters.
    public Mesh BuildMesh() {
        switch (style) {
            case GrassStyle.Field:
                return BuildFieldMesh(true);
            case GrassStyle.BladeFan:
                return MeshBuild.MakeBladeFan(bladeCount, cardWidth, cardHeight, lean, bend, seed, doubleSided);
            default:
                return MeshBuild.MakeCrossedQuads(planeCount, cardWidth, cardHeight, doubleSided);
        }
    }

    /// <summary>
    /// Build the Field's scattered billboard clumps, with the master quad
    /// included only when asked. The clump count is picked in
    /// [clumpCountMin..clumpCountMax] from the seed.
    /// </summary>
    public Mesh BuildFieldMesh(bool includeMaster) {
        int n = Mathf.Min(clumpCountMin, clumpCountMax);
        int m = Mathf.Max(clumpCountMin, clumpCountMax);
        // This is a hash of the seed: the fractional part of a scaled sine gives u in [0,1), so
        // the same seed always picks the same count.
        float u  = Mathf.Sin(seed * 12.9898f + 45.11f) * 43758.547f;
        u -= Mathf.Floor(u);
        // For example, min 225, max 300 and u 0.5 give 225 + (int)(0.5·76) = 263. The clamp covers
        // u rounding up to 1.
        int clumpCount = n + (int)(u * (m - n + 1));
        if (clumpCount > m) clumpCount = m;

        return MeshBuild.MakeScatteredBillboardField(
            clumpCount,
            planesPerClumpMin,
            planesPerClumpMax,
            fieldRadius,
            clumpRadius,
            bladeMinWidth,
            bladeMaxWidth,
            bladeMinHeight,
            bladeMaxHeight,
            masterWidth,
            masterHeight,
            masterBaseY,
            masterZ,
            seed,
            doubleSided,
            includeMaster
        );
    }

    /// <summary>Switch a material to opaque alpha-clip cutout rendering.</summary>
    static void ConfigureGrassCutout(Material mat) {
        if (mat == null) return;
        mat.SetOverrideTag("RenderType", "TransparentCutout");
        if (mat.HasProperty("_Surface"))   mat.SetFloat("_Surface", 0f);
        if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 1f);
        if (mat.HasProperty("_Cutoff"))    mat.SetFloat("_Cutoff", 0.1f);
        if (mat.HasProperty("_SrcBlend"))  mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
        if (mat.HasProperty("_DstBlend"))  mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
        if (mat.HasProperty("_ZWrite"))    mat.SetFloat("_ZWrite", 1f);
        mat.EnableKeyword("_ALPHATEST_ON");
        mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // AlphaTest queue.
        mat.renderQueue = 2450;
    }

    /// Show only the first n clumps of the Field mesh by shortening submesh 0 to their index end.
    public void SetVisibleClumpCount(int n) {
        if (lastFieldMesh == null || fieldClumpIndexEnds == null) return;
        int total = fieldClumpIndexEnds.Length;
        n = Mathf.Clamp(n, 0, total);
        // Each entry holds the cumulative index end, so the first n clumps take indices 0 up to
        // ends[n-1], and n = 0 draws nothing.
        int indexEnd = n <= 0 ? 0 : fieldClumpIndexEnds[n - 1];
        lastFieldMesh.SetSubMesh(0, new UnityEngine.Rendering.SubMeshDescriptor(0, indexEnd, MeshTopology.Triangles));
    }

    public void SetAtlasLayout(int cx, int cy) {
        atlasCellsX = Mathf.Max(1, cx);
        atlasCellsY = Mathf.Max(1, cy);

        // With no Field mesh built there is nothing to re-derive; only the grid is refreshed.
        if (lastFieldMesh == null || fieldClumpIndexEnds == null) {
            UpdateCellGrid();
            return;
        }

        // The full-cell UVs are captured only once, so later layout changes always scale from the
        // originals and are never applied on top of earlier ones.
        if (baseFieldUVs == null) baseFieldUVs = lastFieldMesh.uv;
        var baseUVs = baseFieldUVs;
        if (baseUVs == null || baseUVs.Length == 0) return;

        var uvs = new Vector2[baseUVs.Length];
        if (atlasCellsX * atlasCellsY <= 1) {
            System.Array.Copy(baseUVs, uvs, baseUVs.Length);
        } else {
            float sx     = 1f / atlasCellsX;
            float sy     = 1f / atlasCellsY;
            int   nCells = atlasCellsX * atlasCellsY;
            int v = 0;
            for (int k = 0; k < fieldClumpIndexEnds.Length; k++) {
                int kendV = fieldClumpIndexEnds[k];
                // Clump boundaries are index counts and are converted to vertex counts as 2/3 of
                // the index count, which matches quads of 4 vertices and 6 indices. For example,
                // index end 60 gives vertex end 40.
                int firstV = v * 2 / 3;
                int lastV  = kendV * 2 / 3;
                v = kendV;
                if (lastV > uvs.Length) lastV = uvs.Length;

                // The cell hash depends on the clump index and the seed, so a clump keeps the same
                // cell whenever the grid is rebuilt.
                float hC   = Mathf.Sin((k + 1) * 17.531f + seed * 0.7231f) * 43758.547f;
                hC -= Mathf.Floor(hC);
                int cell   = Mathf.Min(nCells - 1, (int)(hC * nCells));
                // Cells are numbered row by row. For example, with a 3×2 grid, cell 4 is at column
                // 1, row 1, giving an offset of (1/3, 1/2).
                float offX = (cell % atlasCellsX) * sx;
                float offY = (cell / atlasCellsX) * sy;

                for (int i = firstV; i < lastV; i++) {
                    Vector2 full = baseUVs[i];
                    uvs[i] = new Vector2(offX + full.x * sx, offY + full.y * sy);
                }
            }
        }
        lastFieldMesh.uv = uvs;

        UpdateCellGrid();
    }

    /// <summary>
    /// Rebuild the cell grid overlay on the master quad to reflect the current
    /// atlasCellsX/Y. Called from SetAtlasLayout; the whole child is replaced.
    /// </summary>
    public void UpdateCellGrid() {
        if (lastMasterObject == null) return;

        var existing = lastMasterObject.transform.Find("Grass Cell Grid");
        // Destroy takes effect at the end of the frame, so the old grid remains under the master
        // until then, next to the new one.
        if (existing != null) Destroy(existing.gameObject);
        if (atlasCellsX * atlasCellsY <= 1) return;
        if (!showMasterEdge) return;

        GameObject grid = new GameObject("Grass Cell Grid");
        grid.transform.SetParent(lastMasterObject.transform, false);

        Color cellColor = new Color(masterEdgeColor.r, masterEdgeColor.g,
                                    masterEdgeColor.b, masterEdgeColor.a * 0.45f);
        float halfW = masterWidth * 0.5f;
        float cellW = masterWidth / atlasCellsX;
        float cellH = masterHeight / atlasCellsY;
        // Walk every cell and draw its border.
        for (int y = 0; y < atlasCellsY; y++) {
            for (int x = 0; x < atlasCellsX; x++) {
                float cellX  = -halfW + x * cellW;
                // Cell rows start at masterBaseY and go upward, in the same direction as atlas V,
                // so row y lines up with the cells the UVs sample.
                float cellYM = masterBaseY + y * cellH;
                Vector3 tl = new Vector3(cellX,         cellYM,         masterZ);
                Vector3 tr = new Vector3(cellX + cellW, cellYM,         masterZ);
                Vector3 br = new Vector3(cellX + cellW, cellYM + cellH, masterZ);
                Vector3 bl = new Vector3(cellX,         cellYM + cellH, masterZ);
                QuadOutline.AddBorder(grid, tl, tr, br, bl,
                    cellColor, masterEdgeWidth * 0.8f, $"Cell {x},{y}");
            }
        }
    }
}
