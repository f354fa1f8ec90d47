using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws editor gridlines over the terrain that are true to a chosen world
/// length (see TerrainBuilderGridStep). The lines are real geometry: each
/// one is a polyline that rides the actual surface at a tiny lift.
///
/// The mesh is rebuilt only when the field, the mesh, the size, the accent
/// or the chosen step changes, and at most once per rebuildInterval;
/// moving the camera costs one DrawMesh per frame.
/// </summary>
public class TerrainBuilderScaleGrid : MonoBehaviour
{
    public TerrainBuilderTool tool;
    public TerrainBuilderSize size;
    public TerrainBuilderField field;
    public TerrainBuilderMesh terrainMesh;
    public Camera viewCamera;
    public UIThemeController theme;

    /// <summary>Colour of the inner lines; the border uses the accent.</summary>
    public Color lineColor = new Color(1f, 1f, 1f, 0.38f);

    /// <summary>Most cells per long side; the step grows to stay under this.</summary>
    public int maxCells = 12;

    /// <summary>Surface samples per line -- effectively its resolution.</summary>
    public int maxSamplesPerLine = 256;

    /// <summary>
    /// Lift off the surface in local XY units; Rebuild converts it to the
    /// mesh's local Z units.
    /// </summary>
    public float liftFraction = 0.0012f;

    /// <summary>
    /// Depth bias toward the camera in projection units: negative pulls a
    /// line FORWARD so a surface it runs along does not hide it.
    /// </summary>
    public float zBias = -2f;

    /// <summary>Seconds between edit-driven rebuilds while painting.</summary>
    public float rebuildInterval = 0.12f;

    public bool shown;
    public float stepMeters;
    public int cellsX;
    public int cellsY;
    public int rebuildCount;
    public int vertexCount;

    Mesh mesh;
    Material material;
    int lastPushes = -1;
    int lastVersion = -1;
    float lastStep = -1f;
    float lastZ = -1f;
    float lastW = -1f;
    float lastL = -1f;
    int lastFieldW = -1;
    float lastRebuildTime = -10f;
    Color lastAccent;

    readonly List<Vector3> verts = new List<Vector3>();
    readonly List<Color> cols = new List<Color>();
    readonly List<int> idx = new List<int>();

    /// <summary>
    /// Unlike the figure, there is no separate toggle; the grid follows overlay visibility alone.
    /// </summary>
    public bool ShouldShow()
    {
        if (size == null || !size.OverlayVisible()) return false;
        if (tool == null || !tool.terrainActive || !tool.HasTerrain()) return false;
        if (terrainMesh == null || terrainMesh.root == null || field == null || !field.HasField()) return false;
        return true;
    }

    void LateUpdate()
    {
        shown = ShouldShow();
        if (!shown) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!EnsureMaterial()) return;

        // In imperial mode the step is picked on the imperial scale.
        bool imperial = UnitDisplay.Instance != null && UnitDisplay.Instance.Imperial();
        float step = TerrainBuilderGridStep.Pick(size.LongMeters(), imperial, maxCells);
        float worldPerZ = terrainMesh.WorldPerLocalZ();
        Color accent = Accent();

        // Rebuild on any change to geometry, size, step, relief scale or accent, but throttle to
        // rebuildInterval so continuous painting does not rebuild every frame.
        if ((terrainMesh.pushes != lastPushes || field.version != lastVersion
             || !Mathf.Approximately(step, lastStep) || !Mathf.Approximately(worldPerZ, lastZ)
             || !Mathf.Approximately(size.widthMeters, lastW)
             || !Mathf.Approximately(size.lengthMeters, lastL)
             || field.w != lastFieldW || accent != lastAccent || mesh == null)
            && Time.unscaledTime - lastRebuildTime >= rebuildInterval)
        {
            Rebuild(step, accent);
            // Snapshots are stored only after a rebuild, so a change skipped by the throttle is
            // caught on a later frame.
            lastPushes = terrainMesh.pushes;
            lastVersion = field.version;
            lastStep = step;
            lastZ = worldPerZ;
            lastW = size.widthMeters;
            lastL = size.lengthMeters;
            lastFieldW = field.w;
            lastAccent = accent;
            lastRebuildTime = Time.unscaledTime;
        }
        // Rebuild can be deferred by the throttle, so nothing is drawn until the first mesh
        // exists.
        if (mesh == null) return;

        Transform tr = terrainMesh.root.transform;
        // Vertices are in the terrain root's local space, so its matrix places them in the world.
        Graphics.DrawMesh(mesh, tr.localToWorldMatrix, material, terrainMesh.root.layer,
            viewCamera, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
    }

    Color Accent()
    {
        // Looked up once, including inactive objects; if no theme is found, a fixed cyan is used.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color a = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);
        a.a = 0.95f;
        return a;
    }

    /// <summary>
    /// Unlit vertex-coloured lines that pass the depth test and never write
    /// depth: hidden behind nearer geometry, and never occluding anything
    /// themselves.
    /// </summary>
    bool EnsureMaterial()
    {
        // Properties are set only if the shader has them, since the fallback shader may lack some.
        if (material != null) return true;
        Shader shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        if (shader == null) return false;
        material = new Material(shader);
        material.hideFlags = HideFlags.HideAndDontSave;
        material.name = "Terrain Scale Grid";
        if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
        if (material.HasProperty("_ZTest")) material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        if (material.HasProperty("_ZBias")) material.SetFloat("_ZBias", zBias);
        // 3100 draws after the default transparent queue (3000), so the lines blend over the
        // terrain.
        material.renderQueue = 3100;
        return true;
    }

    /// <summary>
    /// The four border lines in the accent colour, then one inner line per
    /// step along each axis in lineColor, each sampled along the surface.
    /// </summary>
    public void Rebuild(float step, UnityEngine.Color accent)
    {
        verts.Clear();
        cols.Clear();
        idx.Clear();
        stepMeters = step;
        // The clamp keeps a zero length from producing an infinite du.
        float longMeters = Mathf.Max(1e-9f, size.LongMeters());

        // du is one step as a fraction of the long side; field sizes share that scale, e.g. a 20 m
        // step on 400 m gives 0.05.
        float du = step / longMeters;
        float sizeX = field.sizeX;
        float sizeY = field.sizeY;

        // Lift expressed in the mesh's local Z units: liftFraction of a
        // local XY unit, so the world lift does not depend on how the
        // relief is scaled.
        float lift = liftFraction * terrainMesh.WorldPerLocalXY()
                   / Mathf.Max(1e-9f, terrainMesh.WorldPerLocalZ());

        // The small epsilon stops an exact multiple from flooring one cell short due to float
        // error.
        cellsX = Mathf.FloorToInt(sizeX / du + 0.0001f);
        cellsY = Mathf.FloorToInt(sizeY / du + 0.0001f);
        // Samples follow the field resolution along each line, between 2 and maxSamplesPerLine.
        int ns = Mathf.Clamp(field.h, 2, maxSamplesPerLine);
        int ms = Mathf.Clamp(field.w, 2, maxSamplesPerLine);

        // Vertical lines: constant u, varying v.
        AddLine(0f, 0f, 0f, 1f, ns, lift, accent);
        AddLine(1f, 0f, 1f, 1f, ns, lift, accent);
        // Inner lines at 0.999 or beyond are skipped so none duplicates the border at 1.
        for (int i = 1; i <= cellsX; i++)
        {
            float u = i * du / sizeX;
            if (u > 0.999f) break;
            AddLine(u, 0f, u, 1f, ns, lift, lineColor);
        }

        // Horizontal lines: constant v, varying u.
        AddLine(0f, 0f, 1f, 0f, ms, lift, accent);
        AddLine(0f, 1f, 1f, 1f, ms, lift, accent);
        for (int j = 1; j <= cellsY; j++)
        {
            float v = j * du / sizeY;
            if (v > 0.999f) break;
            AddLine(0f, v, 1f, v, ms, lift, lineColor);
        }

        if (mesh == null)
        {
            mesh = new Mesh();
            mesh.name = "Terrain Scale Grid";
            mesh.hideFlags = HideFlags.HideAndDontSave;
            // UInt32 indices allow more than 65535 vertices when many lines use many samples.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // MarkDynamic because the mesh is refilled in place on each rebuild.
            mesh.MarkDynamic();
        }
        // Clear before setting the new arrays so stale indices never point past the fresh vertex
        // count.
        mesh.Clear();
        mesh.SetVertices(verts);
        mesh.SetColors(cols);
        mesh.SetIndices(idx, MeshTopology.Lines, 0);
        vertexCount = verts.Count;
        rebuildCount++;
    }

    /// <summary>
    /// Appends samples vertices from (u0,v0) to (u1,v1) in normalised field coordinates, joined as
    /// a line list (i-1, i).
    /// </summary>
    void AddLine(float u0, float v0, float u1, float v1, int samples, float lift, Color c)
    {
        int baseIdx = verts.Count;
        for (int i = 0; i < samples; i++)
        {
            // samples must be at least 2, or this divides by zero; Rebuild clamps to that.
            float t = i / (float)(samples - 1);
            float u = Mathf.Lerp(u0, u1, t);
            float v = Mathf.Lerp(v0, v1, t);
            float px = u * (field.w - 1);
            float py = v * (field.h - 1);
            // The lift is added in local Z so the line does not fight the surface in depth.
            float pz = field.Sample(px, py) + lift;
            verts.Add(field.GridToLocal(px, py, pz));
            cols.Add(c);
            if (i > 0)
            {
                idx.Add(baseIdx + i - 1);
                idx.Add(baseIdx + i);
            }
        }
    }

    void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
    }
}
