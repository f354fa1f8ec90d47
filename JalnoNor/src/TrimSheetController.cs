using JalnoNor.AssetForge;
using UnityEngine;

// Loads the room.
//
// It is an AssetStarterController, so the base class builds the paint layer, loads the guide
// texture into it and paints on it. This component says what the surface is: a sheet of pieces
// and a room built from it.
//
// The resolution is forced to 1024 rather than taken from a setting: a trim sheet is a picture
// of a fixed set of pieces, and the texture's resolution is the detail of every placed piece.
//
// The room's mesh is built in BuildSurface, and the quads are bound to the loaded model in
// OnSurfaceReady.

public class TrimSheetController : AssetStarterController
{
    /// <summary>
    /// Resolved from this GameObject in BuildSurface when left unassigned.
    /// </summary>
    public TrimSheet          sheet;
    public TrimQuadMesh       quadMesh;
    public int                roomsBuilt;
    public TrimRoomBuilder.Result built;       // what the room is made of, for the tool and the diagnostics
    public bool               roomReady;       // bound to a painted surface - painting is refused until it is

    // Room size in cells.
    public int   cellsWide = 6;
    public int   cellsDeep = 4;
    public int   cellsHigh = 3;
    public float cellSize  = 1.0f; // world units per cell

    public event System.Action OnRoomReady;

    // The room size persists in PlayerPrefs.
    const string KeyWide = "smp.trim.room.wide";
    const string KeyDeep = "smp.trim.room.deep";
    const string KeyHigh = "smp.trim.room.high";
    const string KeyCell = "smp.trim.room.cell"; // units per cell

    /// <summary>
    /// Runs before the base class builds anything, so the layer names, the forced resolution and
    /// the stored room size are in place for the first build.
    /// </summary>
    void Awake()
    {
        guideLayerName     = "Trim Sheet";
        paintLayerName     = "Paint";
        addGuideLayer      = true;

        // A trim sheet is a picture of a fixed set of pieces; its resolution is not a setting.
        forcedResolution   = 1024;
        readyMessage       = "Trim Sheet: pick a piece on the top bar and click the walls to lay it. R turns it, X / Y mirror it.";
        LoadOptions();
    }

    /// <summary>
    /// Stored sizes are clamped: 1..64 cells wide and deep, 1..32 high, 0.1..10 units per cell;
    /// with nothing stored, the current field values are kept.
    /// </summary>
    public void LoadOptions()
    {
        cellsWide = Mathf.Clamp(PlayerPrefs.GetInt(KeyWide, cellsWide), 1, 64);
        cellsDeep = Mathf.Clamp(PlayerPrefs.GetInt(KeyDeep, cellsDeep), 1, 64);
        cellsHigh = Mathf.Clamp(PlayerPrefs.GetInt(KeyHigh, cellsHigh), 1, 32);
        // A stored value of zero is clamped up to 0.1.
        cellSize  = Mathf.Clamp(PlayerPrefs.GetFloat(KeyCell, cellSize), 0.1f, 10f);
    }

    /// <summary>
    /// Writes the fields as they stand, without clamping; LoadOptions clamps them on the way back
    /// in.
    /// </summary>
    public void SaveOptions()
    {
        PlayerPrefs.SetInt(KeyWide, cellsWide);
        PlayerPrefs.SetInt(KeyDeep, cellsDeep);
        PlayerPrefs.SetInt(KeyHigh, cellsHigh);
        PlayerPrefs.SetFloat(KeyCell, cellSize);
    }

    // Is there a painted, attached room the tool may paint on.
    public bool HasRoom()
    {
        return loaded && roomReady && quadMesh != null && quadMesh.IsAttached();
    }

    /// <summary>
    /// Clears roomReady first so HasRoom refuses painting until OnSurfaceReady binds the new room.
    /// </summary>
    public void NewRoom()
    {
        roomReady = false;
        RunStarter();
    }

    // The surface: a root object holding the room's mesh, renderer and collider
    // (TrimRoomBuilder).
    public override GameObject BuildSurface()
    {
        if (sheet == null) sheet = GetComponent<TrimSheet>();

        // No sheet yet: build a placeholder at the forced resolution, or 1024.
        if (sheet != null && !sheet.HasSheet()) sheet.BuildPlaceholder(forcedResolution > 0 ? forcedResolution : 1024);

        // A rebuild replaces the quads, so release the old ones first.
        if (quadMesh != null) quadMesh.Detach();

        built = TrimRoomBuilder.Build(cellsWide, cellsDeep, cellsHigh, cellSize);

        // Both objects share a name; the model root is renamed "Trim Room" again once binding
        // succeeds.
        var root = new GameObject("Trim Room");
        var room = new GameObject("Trim Room");
        room.transform.SetParent(root.transform, false);

        var filter = room.AddComponent<MeshFilter>();
        filter.sharedMesh = built.mesh;

        // A fresh material on every build, so each room keeps its own instance.
        var room_material = QuadMeshFactory.BuildMaterial();
        room_material.name = "TrimRoom";
        var renderer = room.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = room_material;
        // Collider from the SAME mesh the renderer draws: the user clicks the wall itself
        // and the pick has to land on the thing that is drawn, not on an approximation.
        room.AddComponent<MeshCollider>().sharedMesh = built.mesh;

        // Counts build attempts, including those whose binding later fails.
        roomsBuilt++;
        return root;
    }

    // The guide the layer is loaded from: a copy of the sheet at the requested size.
    public override Texture2D BuildGuideTexture(int size)
    {
        // Returns null when there is no sheet, leaving the guide load to the base class.
        if (sheet == null || !sheet.HasSheet()) return null;
        return sheet.CopyForLayer(size);
    }

    // Bind the quads to the rendered mesh.
    protected override void OnSurfaceReady()
    {
        // The quads bind to the mesh of the model the importer loaded, not to the object
        // BuildSurface returned.
        var model_root = appManager != null && appManager.modelImporter != null
            ? appManager.modelImporter.currentModel : null;

        var filter = model_root != null ? model_root.GetComponentInChildren<MeshFilter>() : null;

        // Every failure path returns with roomReady still false, so painting stays refused and
        // OnRoomReady is never raised.
        if (filter == null || quadMesh == null || built == null)
        {
            Report("Trim Sheet: the room did not load.", true);
            return;
        }

        quadMesh.sheet = sheet;
        if (!quadMesh.Bind(filter, built))
        {
            Report("Trim Sheet: the room loaded but could not be bound (" + quadMesh.lastProblem + ").", true);
            return;
        }

        filter.transform.root.name = "Trim Room";

        // The paint uvs are refreshed only after a successful bind, so they come from the new
        // quads.
        quadMesh.RefreshPaintUvs();

        // Set last, so OnRoomReady listeners already see HasRoom as true.
        roomReady = true;
        OnRoomReady?.Invoke();
    }
}
