/*
 * Decides whether mesh exports of the terrain get real-world scaling and supplies the scale
 * factors. Awake registers a shared Instance that exporters read. Applies checks the enable flag,
 * the attached mesh, root and current model, and a positive size, then caches the size and widest
 * road. RootLocalToMeters turns the terrain's long side in meters into a per-axis scale, with
 * height stretched by the mesh's Z/XY ratio, and FileFactor converts meters to file units for the
 * chosen format.
 */
using UnityEngine;

public class TerrainBuilderExportScale : MonoBehaviour
{
    /// <summary>
    /// The last component to run Awake wins; only that same component clears it on destroy.
    /// </summary>
    public static TerrainBuilderExportScale Instance;

    public AppManager appManager;
    public TerrainBuilderMesh terrainMesh;
    public TerrainRoadNetwork roadNetwork;
    public TerrainBuilderSize size;
    public TerrainBuilderModelScale modelScale;
    public int exportFormat;

    public bool enabledForExport = true;

    public bool lastApplied;
    public Vector3 lastScale = Vector3.one;
    public float lastSizeMeters;
    public float lastWidestRoadMeters;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public bool Applies(Transform root)
    {
        // Reset on every call, so any false return leaves it false while the other last* fields
        // keep earlier values.
        lastApplied = false;

        if (!enabledForExport)
        {
            return false;
        }
        if (terrainMesh == null || !terrainMesh.IsAttached() || terrainMesh.root == null)
        {
            return false;
        }

        Transform terrainRoot = terrainMesh.root.transform;
        // An explicit root must be the terrain root. A null root instead means the current model,
        // which must be the terrain whenever the app manager and importer exist.
        if (root != null && root != terrainRoot)
        {
            return false;
        }
        if (root == null && appManager != null && appManager.modelImporter != null && appManager.modelImporter.currentModel != terrainMesh.root)
        {
            return false;
        }

        float size = SizeMeters();
        if (size <= 0f)
        {
            return false;
        }

        lastWidestRoadMeters = roadNetwork != null && roadNetwork.HasRoads() ? WidestRoadMeters() : 0f;
        lastSizeMeters = size;
        lastApplied = true;
        return true;
    }

    public float WidestRoadMeters()
    {
        if (roadNetwork == null)
        {
            return 0f;
        }

        float widest = 0f;
        for (int i = 0; i < roadNetwork.roads.Count; i++)
        {
            TerrainRoad road = roadNetwork.roads[i];
            // Roads with fewer than two points have no paved span and are skipped.
            if (road == null || road.points == null || road.points.Count < 2)
            {
                continue;
            }

            float width = road.PavedWidth(roadNetwork.design);
            if (width > widest)
            {
                widest = width;
            }
        }

        return widest;
    }

    public Vector3 RootLocalToMeters()
    {
        // Guards against zero size and a zero divisor. For example, 500 m with WorldPerLocalZ 2
        // and WorldPerLocalXY 1 gives k = 2 and a scale of (500,500,1000).
        float longMeters = Mathf.Max(0.001f, SizeMeters());
        float k = 1f;
        if (terrainMesh != null)
        {
            k = terrainMesh.WorldPerLocalZ() / Mathf.Max(0.000000001f, terrainMesh.WorldPerLocalXY());
        }

        lastScale = new Vector3(longMeters, longMeters, longMeters * k);
        return lastScale;
    }

    public float FileFactor()
    {
        return modelScale != null ? modelScale.FileFactor(exportFormat) : 1f;
    }

    public Vector3 RootLocalToFile()
    {
        return RootLocalToMeters() * FileFactor();
    }

    /// <summary>
    /// Size falls back from the size component, to the road design, to 500 meters.
    /// </summary>
    public float SizeMeters()
    {
        if (size != null)
        {
            return size.LongMeters();
        }
        if (roadNetwork != null && roadNetwork.design != null)
        {
            return roadNetwork.design.terrainSizeMeters;
        }
        return 500f;
    }

    public float MetersPerWorldUnit()
    {
        // Returns 0 while the mesh is not attached, so callers can treat 0 as not available.
        if (terrainMesh == null || !terrainMesh.IsAttached())
        {
            return 0f;
        }

        return SizeMeters() / Mathf.Max(0.000000001f, terrainMesh.WorldPerLocalXY());
    }

    public string Describe()
    {
        string sizeText = size != null ? size.SizeText() : UnitDisplay.FormatSpanMeters(SizeMeters()) + " across";

        if (modelScale == null)
        {
            return "1 unit = 1 m, terrain " + sizeText;
        }
        // Real size written in unit 1 reads the same as having no model scale.
        if (modelScale.IsRealSize() && modelScale.UnitFor(exportFormat) == 1)
        {
            return "1 unit = 1 m, terrain " + sizeText;
        }

        string fileSize = size != null
            ? modelScale.FileSizeText(size.widthMeters, size.lengthMeters, exportFormat)
            : UnitDisplay.Sig3(SizeMeters() * FileFactor()) + " " + TerrainBuilderModelScale.UnitWord(modelScale.UnitFor(exportFormat));

        return modelScale.Describe(exportFormat) + ", file " + fileSize + " (real " + sizeText + ")";
    }
}
