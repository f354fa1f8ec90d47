using UnityEngine;

/// <summary>
/// New Project "Crater". Builds the flat plate behind the crater tool and
/// makes sure it is a Terrain: the whole point of the crater is displacing a
/// real surface. Owns no crater logic itself.
/// </summary>
public class CraterController : MonoBehaviour
{
    public TerrainBuilderTool terrainTool;
    public CraterTool tool;
    public CraterSettings settings;
    public ToolsPanel toolsPanel;
    public StatusBarController statusBar;
    public PaintEngine paintEngine;
    public LayerManager layerManager;

    public bool addPaintLayer = true;
    public float buildTimeout = 15f;

    public bool loaded;
    [HideInInspector] public bool waitingForPlate;
    public int pendingStarter;

    // Counted so a second New Project can be seen to build its own plate.
    public int opens;
    private float waitSince;
    // Which terrainsBuilt value is ours, so a plate rebuilt by something else
    // does not have its work thrown away.
    public int terrainSerial = -1;

    /// <summary>Is THIS crater's plate there, or has something changed under it?</summary>
    public bool IsCraterLoaded()
    {
        // The serial check makes this false once the builder makes another plate, even if a
        // terrain is still present.
        return loaded && terrainTool != null && terrainTool.HasTerrain()
            && terrainTool.terrainsBuilt == terrainSerial;
    }

    public void OpenCrater()
    {
        OpenWith(settings != null ? settings.starter : 0);
    }

    public void OpenWith(int starter)
    {
        if (terrainTool == null)
        {
            Say("Crater: the terrain builder is not available.");
            return;
        }
        // The starter index is clamped now, since it is only used once the plate has finished
        // building.
        pendingStarter = CraterStarters.Clamp(starter);
        if (!terrainTool.NewTerrain(true))
        {
            Say("Crater: the crater plate could not be built.");
            return;
        }
        // Set after NewTerrain succeeds, so a failed build leaves the previous plate counted as
        // loaded.
        loaded = false;
        // Taken after NewTerrain, so the serial is the one this build produced.
        terrainSerial = terrainTool.terrainsBuilt;
        waitingForPlate = true;
        waitSince = Time.unscaledTime;
        opens++;
        Say("Crater: building the plate...");
    }

    /// <summary>Rebuilds the starter on the current plate, or opens a new plate for it.</summary>
    public void StartingPlace(int starter)
    {
        if (IsCraterLoaded() && tool != null) tool.BuildStarter(starter, true);
        else OpenWith(starter);
    }

    void Update()
    {
        if (!waitingForPlate) return;

        if (terrainTool == null) { waitingForPlate = false; return; }

        // Another build has replaced ours; the wait ends without building the starter on a plate
        // that is not ours.
        if (terrainTool.terrainsBuilt != terrainSerial)
        {
            // Something else rebuilt the plate first. Hands off.
            waitingForPlate = false;
            return;
        }

        // The plate is not ready while it is still being attached, so waiting goes on until
        // buildTimeout.
        if (terrainTool.pendingAttach || !terrainTool.HasTerrain())
        {
            // Unscaled time, so a paused or slowed timescale does not stretch the timeout.
            if (Time.unscaledTime - waitSince > buildTimeout)
            {
                waitingForPlate = false;
                Say("Crater: the plate did not finish building. Try New Project > Crater again.");
            }
            return;
        }

        waitingForPlate = false;
        loaded = true;
        // An earlier height change may have left the scale somewhere else;
        // the starter is built at the real scale.
        if (terrainTool.heightScale != 1f) terrainTool.SetHeightScale(1f);
        if (toolsPanel != null) toolsPanel.SelectCrater();
        if (tool != null) tool.BuildStarter(pendingStarter, false);

        if (paintEngine != null)
        {
            // Layer setup is kept out of undo, and the finally block turns recording back on even
            // if a layer call throws.
            paintEngine.SetUndoRecordingEnabled(false);
            try
            {
                if (addPaintLayer && layerManager != null
                    && tool != null && tool.painter != null && tool.painter.HasLayer())
                {
                    // The crater ground layer is made active first so that AddLayer places the new
                    // paint layer in relation to it.
                    layerManager.SetActiveLayer(layerManager.FindLayerByName(tool.painter.layerName));
                    layerManager.AddLayer();
                }
            }
            finally
            {
                paintEngine.SetUndoRecordingEnabled(true);
                // Cleared so the first undo cannot take away the starter plate or its layers.
                paintEngine.ClearUndoHistory();
            }
        }
    }

    private void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
        else Debug.Log(msg);
    }
}
