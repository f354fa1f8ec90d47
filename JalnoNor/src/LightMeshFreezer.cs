using System.Collections;
using System.Collections.Generic;
using JalnoNor.Fabric;
using JalnoNor.PBR;
using UnityEngine;

// Freezes the LightMesh built by the heightmap builder into an ordinary
// model. The paint layers are captured before the load and restored
// afterwards (FabricLayerSnapshot).
//   - Freeze Model: the face geometry as built, framed on screen.
//   - Freeze Watertight: the sheet closed into a solid, then handed to
//     the UV unwrap flow to rebuild its UVs and save the model.
public class LightMeshFreezer : MonoBehaviour
{
    public GrayscaleHeightmapBuilder builder;
    public LightMeshTool tool;
    public ToolsPanel toolsPanel;
    public UVUnwrapController uvUnwrapController;
    public StatusBarController statusBar;
    public FreezeWatertightProgress watertightProgress;

    public bool running;
    public string lastNote = "";

    // A load that never reports paint-ready would leave the freezer
    // running forever. Past this age CanFreeze no longer trusts the flag
    // and releases it.
    public float runningStaleSeconds = 20f;

    [System.NonSerialized] public bool lastWasSolid;
    [System.NonSerialized] public int lastLayersCarried;

    private float runningSince;
    private bool pendingSetup;
    private bool pendingSolid;
    private GameObject pendingRoot;
    private List<FabricLayerCopy> carry;
    private PaintEngine subscribedEngine;
    private Mesh lastMesh;
    private Material lastMaterial;

    private PhotoMeshBuilder MB =>
        builder != null ? builder.meshBuilder : null;

    // Nothing running and a built LightMesh to work on.
    public bool CanFreeze()
    {
        // A run older than runningStaleSeconds, 20 by default, is released here so a load that
        // never reports ready cannot block every later freeze.
        if (running && Time.realtimeSinceStartup - runningSince > runningStaleSeconds)
        {
            Debug.LogWarning(
                "[LightMeshFreeze] The previous freeze never reported back - releasing it.");

            running = false;
            pendingSetup = false;
        }

        PhotoMeshBuilder mb = MB;
        return !running
            && builder != null
            && builder.HasHeightmapMesh()
            && mb != null
            && mb.GetLastMesh() != null
            && mb.appManager != null
            && mb.paintEngine != null;
    }

    public void FreezeModel()
    {
        Freeze(false);
    }

    public void FreezeWatertight()
    {
        Freeze(true);
    }

    // Builds the frozen mesh (face or solid), snapshots the paint layers
    // and loads the result as the current model. The rest finishes once
    // the paint engine reports ready.
    public void Freeze(bool solid)
    {
        if (!CanFreeze())
        {
            Report(
                running
                    ? "A freeze is already running."
                    : "Build a LightMesh first.",
                true);
            return;
        }

        PhotoMeshBuilder mb = MB;

        // A watertight solid needs a continuous surface, so it is refused while stretched
        // triangles are cut.
        if (solid && mb.cutStretchedTriangles)
        {
            Report(
                "Freeze Watertight needs a continuous surface. Turn off Cut Stretched Triangles "
                    + "(PhotoMesh settings) and rebuild - Freeze Model works as it is.",
                true);
            return;
        }

        if (solid && watertightProgress == null)
        {
            watertightProgress = Object.FindAnyObjectByType<FreezeWatertightProgress>(
                FindObjectsInactive.Include);
        }

        if (solid && watertightProgress != null && mb.GetLastMesh() != null)
        {
            watertightProgress.Begin(
                (int)(mb.GetLastMesh().GetIndexCount(0) / 3));

            watertightProgress.FreezerStage("solid");
        }

        // A pending tool refresh is applied first so the mesh read below reflects the latest
        // settings.
        if (tool != null && tool.IsRefreshPending())
        {
            tool.RefreshNow(false);
        }

        // Stamp the full relief before reading the mesh.
        mb.SetDepth(builder.maxOffset);

        Mesh lightMesh = mb.GetLastMesh();

        int gw = mb.lastGridWidth;
        int gh = mb.lastGridHeight;
        float unitsPerDepth = mb.GetEffectiveDepthScale();

        Mesh faceMesh = solid
            ? PhotoMeshSolidGeometry.Build(lightMesh, gw, gh, unitsPerDepth)
            : PhotoMeshFaceGeometry.Build(lightMesh, unitsPerDepth);

        if (faceMesh == null)
        {
            // The progress window was opened above, so it has to close here or it stays open.
            if (solid && watertightProgress != null)
            {
                watertightProgress.Abort();
            }

            Report(
                "JalnoNor could not freeze that mesh. "
                    + "Rebuild the LightMesh and try again.",
                true);
            return;
        }

        faceMesh.name = solid ? "LightMesh Watertight" : "LightMesh Frozen";

        LayerManager lm = mb.layerManager;
        int resolution = mb.paintResolution;
        RenderTexture layer0 = lm != null ? lm.GetLayerRenderTexture(0) : null;

        if (layer0 != null)
        {
            // The canvas resolution follows the live first layer so the restored layers keep their
            // size.
            resolution = layer0.width;
        }

        // Snapshot the layers before the load replaces the model.
        FabricLayerSnapshot.Release(carry);
        carry = FabricLayerSnapshot.Capture(lm);

        // Leave the LightMesh tool for the brush.
        if (tool != null && tool.active && toolsPanel != null)
        {
            toolsPanel.SelectBrush();
        }

        GameObject root = new GameObject(faceMesh.name);
        root.AddComponent<MeshFilter>().sharedMesh = faceMesh;

        MeshRenderer mr = root.AddComponent<MeshRenderer>();

        Material mat = QuadMeshFactory.BuildMaterial();
        mr.sharedMaterial = mat;

        root.AddComponent<MeshCollider>().sharedMesh = faceMesh;

        // The earlier freeze's mesh and material are freed only after the new ones exist and
        // before the load.
        FreePrevious();

        lastMesh = faceMesh;
        lastMaterial = mat;

        // The state is set before LoadRebuiltModel, because the paint engine can report ready
        // during the load.
        running = true;
        runningSince = Time.realtimeSinceStartup;
        pendingSetup = true;
        pendingSolid = solid;
        pendingRoot = root;
        lastWasSolid = solid;
        EnsureSubscribed(mb.paintEngine);

        mb.paintEngine.paintResolutionOverride = resolution;

        if (solid && watertightProgress != null)
        {
            watertightProgress.FreezerStage("load");
        }

        mb.appManager.LoadRebuiltModel(root, "");

        // Framing
        if (!solid)
        {
            ApplyFraming(root);
        }

        string formKind = solid ? "Watertight" : "Face";
        lastNote =
            formKind + " freeze: grid " + gw + $"x{gh}"
            + ", depth scale " + unitsPerDepth.ToString("F3")
            + ", " + faceMesh.vertexCount
            + " verts, " + (faceMesh.GetIndexCount(0) / 3) + " tris"
            + ", " + carry.Count + " layers carried"
            + ", canvas " + resolution;

        Debug.Log("[LightMeshFreeze] " + lastNote);
    }

    // Scales the frozen form to the builder's plate size at the origin,
    // laid flat when the builder lays its mesh flat, and marks it so the
    // export keeps that transform.
    private void ApplyFraming(GameObject root)
    {
        if (root == null || builder == null)
        {
            return;
        }

        PhotoMeshBuilder mbFrame = MB;
        float plate = builder.PlateSize();

        root.transform.localScale = new Vector3(plate, plate, plate);
        root.transform.localPosition = Vector3.zero;

        root.transform.localRotation = mbFrame == null || mbFrame.overrideLayFlat
            ? Quaternion.Euler(-90f, 0f, 0f)
            : Quaternion.identity;

        ExportUsesOnScreenTransform.Mark(root, "Frozen LightMesh");

        // Reframe the camera on the new model.
        if (mbFrame != null && mbFrame.appManager != null)
        {
            mbFrame.appManager.ReframeCurrentModel();
        }
    }

    private void EnsureSubscribed(PaintEngine pe)
    {
        if (pe == null)
        {
            return;
        }

        if (subscribedEngine != null)
        {
            subscribedEngine.OnPaintReady -= HandlePaintReady;
        }

        subscribedEngine = pe;
        pe.OnPaintReady -= HandlePaintReady;
        pe.OnPaintReady += HandlePaintReady;
    }

    private void OnDisable()
    {
        if (subscribedEngine != null)
        {
            subscribedEngine.OnPaintReady -= HandlePaintReady;
        }
    }

    private void HandlePaintReady()
    {
        // Ready events with no freeze pending come from other loads and are ignored.
        if (!pendingSetup)
        {
            return;
        }

        pendingSetup = false;

        // Wait one frame before restoring the paint snapshot.
        StartCoroutine(FinishNextFrame());
    }

    private IEnumerator FinishNextFrame()
    {
        yield return null;

        PhotoMeshBuilder mb = MB;
        PaintEngine pe = mb != null ? mb.paintEngine : null;
        LayerManager lm = mb != null ? mb.layerManager : null;

        if (!pendingSolid)
        {
            // Framing runs again after the load, which can reset the root's transform.
            ApplyFraming(pendingRoot);
        }

        if (pendingSolid && watertightProgress != null)
        {
            watertightProgress.FreezerStage("carry");
        }

        // Restore the paint snapshot without recording undo steps, then
        // start the undo history afresh.
        int restored = 0;

        if (lm != null && pe != null && carry != null)
        {
            // Undo recording is off while restoring, so the carried paint cannot be undone away,
            // and the history then starts from it.
            pe.SetUndoRecordingEnabled(false);
            restored = FabricLayerSnapshot.Restore(lm, carry);

            if (lm.GetLayerCount() > 0)
            {
                // The top layer becomes active after the restore.
                lm.SetActiveLayer(lm.GetLayerCount() - 1);
            }

            pe.SetUndoRecordingEnabled(true);
            pe.ClearUndoHistory();
        }

        FabricLayerSnapshot.Release(carry);
        carry = null;

        lastLayersCarried = restored;

        pendingRoot = null;

        // One more frame passes before running clears so nothing starts a new freeze within the
        // same frame.
        yield return null;

        
        running = false;

        if (pendingSolid)
        {
            // The solid goes on through the UV unwrap and save flow.
            if (uvUnwrapController != null)
            {
                Report(
                    "Watertight model built ("
                        + restored + " layers carried)."
                        + " Choose where to save the rebaked model.",
                    false);

                // running is already false here, so the progress window stays open only through
                // the UV flow's dialogs and the baker.
                uvUnwrapController.BeginFlow();
            }
            else
            {
                Report(
                    "Watertight model built, but the UV rebake is not "
                        + "available - use Meshes > Rebuild UVs... to finish it.",
                    true);
            }
        }
        else
        {
            Report(
                "LightMesh frozen into a model - "
                    + restored
                    + " layers carried. It paints like any other model now.",
                false);
        }
    }

    // Frees the previous freeze's mesh and material (and its texture).
    private void FreePrevious()
    {
        if (lastMesh != null)
        {
            Object.Destroy(lastMesh);
            lastMesh = null;
        }

        if (lastMaterial != null)
        {
            // The texture is destroyed with the material, since each freeze builds its own
            // material.
            if (lastMaterial.mainTexture != null)
            {
                Object.Destroy(lastMaterial.mainTexture);
            }

            Object.Destroy(lastMaterial);
            lastMaterial = null;
        }
    }

    private void OnDestroy()
    {
        // Release a snapshot still in flight.
        FabricLayerSnapshot.Release(carry);
        carry = null;

        FreePrevious();
    }

    private void Report(string message, bool isError)
    {
        if (isError)
        {
            Debug.LogWarning("[LightMeshFreeze] " + message);
        }
        else
        {
            Debug.Log("[LightMeshFreeze] " + message);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
