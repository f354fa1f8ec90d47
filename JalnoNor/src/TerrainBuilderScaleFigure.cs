using UnityEngine;

/// <summary>
/// Draws a silhouette of a real object to anchor the heightmap's scale:
/// the largest entry of the reference ladder that still fits in a set
/// share of the terrain's long side, standing near a corner of the field.
/// Kept out of the user's way -- one small object near a corner. It is NOT
/// part of the heightmap mesh, so it never shows in exports.
/// </summary>
public class TerrainBuilderScaleFigure : MonoBehaviour
{
    public TerrainBuilderTool tool;
    public TerrainBuilderSize size;
    public TerrainBuilderField field;
    public TerrainBuilderMesh terrainMesh;
    public Camera viewCamera;

    /// <summary>
    /// Fraction of the terrain's long side the FIGURE may occupy. Generous on
    /// purpose: snapping to the ladder step below keeps the choice stable
    /// across a wide range of terrain sizes, so the figure holds steady as
    /// the terrain grows instead of re-picking constantly.
    /// </summary>
    public float figureShare = 0.08f;

    /// <summary>
    /// Where along each horizontal side the figure stands, as a fraction:
    /// toward a corner, but not on it.
    /// </summary>
    public float cornerInset = 0.07f;

    public bool shown;
    public string imageName = "";
    public float figureMeters;
    public Vector3 feetWorld;
    public Vector3 headWorld;

    Mesh quad;
    Material material;
    string loadedName = "";

    /// <summary>
    /// The overlay must be visible, the figure enabled, and a terrain, mesh root and field present.
    /// </summary>
    public bool ShouldShow()
    {
        if (size == null || !size.OverlayVisible() || !size.showFigure) return false;
        if (tool == null || !tool.terrainActive || !tool.HasTerrain()) return false;
        return terrainMesh != null && terrainMesh.root != null && field != null && field.HasField();
    }

    /// <summary>
    /// The last ladder entry that still fits in its share of the terrain's
    /// long side. Below every entry there is no honest "X fits" label, so
    /// the first silhouette is used rather than nothing.
    /// </summary>
    public SizeReferenceLadder.Entry PickFor(float longMeters)
    {
        // Assumes the ladder is ordered by ascending height, so the last fitting entry is the
        // largest; ladder[0] is the fallback when nothing fits.
        SizeReferenceLadder.Entry[] ladder = SizeReferenceLadder.All();
        SizeReferenceLadder.Entry best = ladder[0];
        // For example, a 500 m long side with share 0.08 gives a 40 m budget.
        float budget = longMeters * figureShare;
        for (int i = 0; i < ladder.Length; i++)
            if (ladder[i].heightMeters <= budget) best = ladder[i];
        return best;
    }

    /// <summary>Display name for the readout (the file-style key is too rough).</summary>
    public static string NiceName(string image)
    {
        // Unknown keys fall through and are shown unchanged.
        switch (image)
        {
            case "CreditCard": return "Credit card";
            case "banana": return "Banana";
            case "TRex": return "T-Rex";
            case "SpaceShuttle": return "Space Shuttle";
            case "EiffelTower": return "Eiffel Tower";
        }
        return image;
    }

    void LateUpdate()
    {
        // Cleared first so every early return leaves shown false for the frame.
        shown = false;
        if (!ShouldShow()) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        SizeReferenceLadder.Entry entry = PickFor(size.LongMeters());
        if (entry == null) return;
        if (!EnsureMaterial(entry.imageName)) return;

        float mpu = size.MetersPerWorldUnit();
        // The negated comparison also rejects NaN, which would otherwise poison the scale.
        if (!(mpu > 0)) return;

        Transform tr = terrainMesh.root.transform;
        Vector3 cam = viewCamera.transform.position;

        // The camera orbits the whole scene, so a fixed corner would swing
        // out of view. Anchor to the horizontal corner nearest the camera
        // instead, so the figure stays in the foreground of the view.
        Vector3[] corners = {
            field.GridToLocal(0, 0, 0),
            field.GridToLocal(field.w - 1, 0, 0),
            field.GridToLocal(0, field.h - 1, 0),
            field.GridToLocal(field.w - 1, field.h - 1, 0)
        };
        float bestSqr = float.MaxValue;
        float onU = 0, onV = 0;
        for (int i = 0; i < corners.Length; i++)
        {
            Vector3 w = tr.TransformPoint(corners[i]);
            float sqr = (w - cam).sqrMagnitude;
            // Corner index bit 0 selects the far end along w and bit 1 along h, matching the order
            // of the corners array.
            if (sqr < bestSqr) { bestSqr = sqr; onU = (i & 1) == 0 ? 0 : 1; onV = (i & 2) == 0 ? 0 : 1; }
        }

        // Inset pulls the figure off the nearest corner, e.g. 0.07 puts it 7% in from each edge.
        float u = onU < 0.5f ? cornerInset : 1f - cornerInset;
        float v = onV < 0.5f ? cornerInset : 1f - cornerInset;
        float fIdx = u * (field.w - 1);
        float gIdx = v * (field.h - 1);
        // Feet sit on the sampled surface height, so the figure stands on the relief rather than
        // at zero.
        feetWorld = tr.TransformPoint(field.GridToLocal(fIdx, gIdx, field.Sample(fIdx, gIdx)));

        // Metres -> world units.
        float sizeInMapUnits = entry.heightMeters / mpu;

        Texture mainTex = material.mainTexture;
        // A missing or zero-height texture falls back to a 0.5 width-to-height ratio.
        float aspect = mainTex != null && mainTex.height > 0
            ? (float)mainTex.width / mainTex.height : 0.5f;

        // Face the camera on the world up axis only, so the silhouette stays
        // upright instead of leaning back as the view pitches.
        Vector3 toCam = cam - feetWorld;
        // Flattening to the horizontal plane keeps the quad vertical; a camera straight overhead
        // leaves no direction, so identity is used.
        toCam.y = 0;
        Quaternion rotation = toCam.sqrMagnitude > 1e-10f
            ? Quaternion.LookRotation(-toCam.normalized, Vector3.up)
            : Quaternion.identity;

        Matrix4x4 matrix = Matrix4x4.TRS(
            feetWorld,
            rotation,
            new Vector3(sizeInMapUnits * aspect, sizeInMapUnits, 1f));

        // DrawMesh is immediate, so it must be called every frame; it uses the terrain's layer and
        // only this camera, and casts and receives no shadows.
        Graphics.DrawMesh(Quad(), matrix, material, terrainMesh.root.layer,
            viewCamera, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);

        imageName = entry.imageName;
        figureMeters = entry.heightMeters;
        // The quad's pivot is at its base, so the head is one full height above the feet.
        headWorld = feetWorld + Vector3.up * sizeInMapUnits;
        shown = true;
    }

    /// <summary>
    /// Reloads only when the picked image changes; the material is created once and reused for
    /// every image.
    /// </summary>
    bool EnsureMaterial(string image)
    {
        if (material != null && loadedName == image) return true;

        Texture2D tex = Resources.Load<Texture2D>("HeightRefImgs/" + image);
        if (tex == null) return false;

        if (material == null)
        {
            Shader shader = Shader.Find("JalnoNor/SizeSilhouette");
            if (shader == null) return false;
            material = new Material(shader);
            // HideAndDontSave keeps the runtime material out of the scene and out of saves;
            // OnDestroy frees it.
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetFloat("_Alpha", 1f);
        }

        material.mainTexture = tex;
        loadedName = image;
        return true;
    }

    /// <summary>Unit quad: x in [-0.5, 0.5], y in [0, 1], z = 0.</summary>
    Mesh Quad()
    {
        if (quad != null) return quad;
        quad = new Mesh();
        quad.name = "Terrain Scale Figure";
        quad.hideFlags = HideFlags.HideAndDontSave;
        quad.vertices = new Vector3[] {
            new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f),
            new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f)
        };
        quad.uv = new Vector2[] {
            new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1)
        };
        // Both windings, so the quad shows from either side.
        quad.triangles = new int[] { 0, 2, 1, 2, 3, 1, 0, 1, 2, 2, 1, 3 };
        quad.RecalculateBounds();
        return quad;
    }

    void OnDestroy()
    {
        if (quad != null) Destroy(quad);
        if (material != null) Destroy(material);
    }
}
