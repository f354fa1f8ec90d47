/*
 * Runs a merge-and-unwrap from a toolbar entry point. BeginFlow checks that a model is loaded and
 * shows a confirm modal; Continue saves the seam choice and starts the baker under a progress
 * overlay that Update refreshes each frame. The baker reports back through OnFinished, which
 * Initialize subscribes once. HandleFinished then asks for a save path, writes an OBJ with a blank
 * companion .mtl, frees the merged mesh, and reloads the file with FlipX forced on the importer
 * for that one load. Status messages go to the log and, when one is set, to the status bar.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// UI flow for Combine + Unwrap. The pipeline runs in <see cref="UVCombineBaker"/>;
/// this controller drives it from the toolbar button: Are you sure modal -> progress ->
/// save dialog -> write OBJ + companion .mtl -> load it back into the viewport.
///
/// The OBJ is written in the merged mesh's own local space (identity transform) and
/// reloaded with the FlipX axis conversion; the importer's previous axis conversion is
/// restored once the merged file is in.
/// </summary>
public class UVCombineController : MonoBehaviour
{
    public AppManager appManager;

    public UVCombineBaker baker;

    /// <summary>
    /// Only DefaultName reads this field, to build the suggested file name; the reload goes through
    /// appManager.modelImporter instead.
    /// </summary>
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    private VisualElement appRoot;
    /// <summary>
    /// Stops Initialize from adding HandleFinished a second time when it runs more than once;
    /// OnDestroy checks it before unsubscribing.
    /// </summary>
    private bool subscribed;

    /// <summary>
    /// Must run before BeginFlow, since it stores the baker the flow drives. The overlays go on
    /// #app when it exists, otherwise on the document root; with no document, appRoot stays null
    /// and no modals are shown.
    /// </summary>
    public void Initialize(UIDocument doc, AppManager app, UVCombineBaker combineBaker, ModelImporter importer)
    {
        appManager = app;
        baker = combineBaker;
        modelImporter = importer;

        if (doc != null && doc.rootVisualElement != null)
        {
            VisualElement root = doc.rootVisualElement;
            appRoot = root.Q("app") ?? root;
        }

        if (baker != null && !subscribed)
        {
            baker.OnFinished += HandleFinished;
            subscribed = true;
        }
    }

    private void OnDestroy()
    {
        if (baker != null && subscribed) baker.OnFinished -= HandleFinished;
    }

    // ---------------- Flow entry ----------------

    public void BeginFlow()
    {
        if (baker == null) { Report("Combine is not available."); return; }
        // A second click while a bake is running does nothing rather than restarting the baker.
        if (baker.isRunning) return;

        AppManager app = appManager;
        if (app == null || app.modelImporter == null || app.modelImporter.currentModel == null)
        {
            Report("Load a model before combining.");
            return;
        }

        ShowConfirmModal();
    }

    // ---------------- Modal 1: "Are you sure?" ----------------

    private VisualElement confirmOverlay;

    private void ShowConfirmModal()
    {
        HideConfirmModal();
        // With no UI host there is nowhere to show the modal, so the combine starts at once with
        // the seam preference already stored.
        if (appRoot == null) { StartCombine(); return; }

        confirmOverlay = MakeOverlay();
        // Escape acts as Cancel. The overlay gets key events because MakeOverlay makes it
        // focusable and it is focused once added to the tree.
        confirmOverlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape) { HideConfirmModal(); evt.StopPropagation(); }
        }, TrickleDown.NoTrickleDown);

        VisualElement box = MakeBox();
        confirmOverlay.Add(box);

        var title = new Label("Combine + Unwrap");
        title.AddToClassList("modal-title");
        box.Add(title);

        var msg = new Label(
            "Merges every mesh of the current model into ONE mesh, generates a single "
            + "fresh UV unwrap with xAtlas, saves a new .obj, and loads it back so you can "
            + "paint it. The original file is not touched. Atlas size "
            + baker.resolution + "px (set on the UVCombineBaker component).");
        msg.AddToClassList("modal-message");
        msg.style.whiteSpace = WhiteSpace.Normal;
        box.Add(msg);

        // Where xAtlas may put island edges.
        int selSeams = UserPreferences.GetUVQuadsOnly(false) ? 1 : 0;
        // The row's callback writes into the local selSeams that the Continue handler captures;
        // index 1 means quad edges only, matching how the preference was read above. Cancel leaves
        // the stored preference unchanged.
        box.Add(UVUnwrapController.BuildSegmentRow("Seams",
            "Where island edges may fall. Anywhere lets xAtlas cut through the middle of a "
            + "quad, and that quad exports as two triangles. Quad edges only keeps every quad and "
            + "n-gon whole on one island, for quads-only deliveries; the islands pack a little "
            + "less tightly.",
            UVUnwrapController.SeamLabels, selSeams, i => selSeams = i));

        VisualElement buttons = MakeButtonRow();
        box.Add(buttons);

        Button cancelBtn = MakeBtn("Cancel");
        cancelBtn.style.minWidth = 74;
        cancelBtn.clicked += HideConfirmModal;
        buttons.Add(cancelBtn);

        Button confirmBtn = MakeBtn("Continue...");
        confirmBtn.AddToClassList("save-opt-confirm");
        confirmBtn.AddToClassList("modal-btn-default");
        confirmBtn.style.minWidth = 74;
        confirmBtn.style.marginLeft = 8;
        confirmBtn.clicked += () =>
        {
            // This must be saved before StartCombine, which reads the quads-only setting back from
            // preferences rather than from selSeams.
            UserPreferences.SaveUVQuadsOnly(selSeams == 1);
            HideConfirmModal(); StartCombine();
        };
        buttons.Add(confirmBtn);

        appRoot.Add(confirmOverlay);
        confirmOverlay.Focus();
    }

    private void HideConfirmModal()
    {
        if (confirmOverlay != null) { confirmOverlay.RemoveFromHierarchy(); confirmOverlay = null; }
    }

    // ---------------- Run ----------------

    private void StartCombine()
    {
        baker.quadsOnly = UserPreferences.GetUVQuadsOnly(false);
        ShowProgressOverlay();
        Report("Combining meshes and unwrapping...");
        baker.BeginCombine();
    }

    /// <summary>
    /// Invoked through the baker's OnFinished event. On failure, cancel or a failed write, the
    /// merged mesh is freed; after a successful write it is freed before the reload, which reads
    /// from the file.
    /// </summary>
    private void HandleFinished(bool ok, string summary)
    {
        HideProgressOverlay();

        if (!ok)
        {
            Report(summary);
            DestroyResult();
            return;
        }

        if (baker.lastCombinedMesh == null) { Report("Combine produced no mesh."); return; }

        // ---------------- Modal 2: save ----------------
        string defaultName = DefaultName();
        string path = FileSaver.Ask("Combine + Unwrap - Save OBJ", "", defaultName, "obj");
        // A null path from the dialog counts as a cancel; nothing else owns the merged mesh, so it
        // is destroyed here.
        if (path == null) { Report("Combine canceled (no file chosen)."); DestroyResult(); return; }
        // The check ignores case, so "Chair.OBJ" is kept as it is, while "chair" becomes
        // "chair.obj" and "chair.txt" becomes "chair.txt.obj".
        if (!Path.GetExtension(path).ToLowerInvariant().Equals(".obj")) path += ".obj";

        // ---------------- Write OBJ + companion .mtl ----------------
        // Local space, identity transform.
        string stem = Path.GetFileNameWithoutExtension(path);
        // When PaintEngine treats the chosen file name as a generic submesh name, the material
        // file and material are named "Combined" instead.
        if (PaintEngine.IsGenericSubmeshName(stem)) stem = "Combined";

        string mtlFile, matName;
        // If the .mtl cannot be written, the OBJ is still written, just without a material
        // reference.
        bool hasMtl = ObjMaterialWriter.WriteBlankMaterial(path, stem, baker.resolution,
                                                           out mtlFile, out matName);
        if (!hasMtl)
        {
            Debug.LogWarning("[UVCombineController] Could not write the companion .mtl - the "
                             + "reloaded model may adopt a stray material from the save folder.");
        }

        // Only submesh 0 is written, with an identity matrix, so vertices stay in the merged
        // mesh's local space. polygonSizes lets the writer keep quads and n-gons, and
        // LastPolygonCount and LastSplitFaceCount describe this call, so they are read straight
        // after it.
        bool wrote = ProjectMeshIO.WriteSubmeshObj(baker.lastCombinedMesh, 0,
                                                   Matrix4x4.identity, path,
                                                   hasMtl ? mtlFile : null,
                                                   hasMtl ? matName : null,
                                                   writeUVs: true,
                                                   polygonSizes: baker.combinedPolygonSizes);
        if (wrote && (ProjectMeshIO.LastPolygonCount > 0 || ProjectMeshIO.LastSplitFaceCount > 0))
        {
            Debug.Log("[UVCombineController] Kept " + ProjectMeshIO.LastPolygonCount
                + " quads/n-gons in the combined OBJ"
                + (ProjectMeshIO.LastSplitFaceCount > 0
                    ? "; " + ProjectMeshIO.LastSplitFaceCount + " were cut by a UV seam and written as triangles."
                    : "."));
        }
        // The merged mesh is freed before the write result is checked, so both outcomes release
        // it.
        DestroyResult();

        if (!wrote) { Report("Combine failed: could not write the OBJ."); return; }

        // ---------------- Load it back ----------------
        // Loaded with FlipX; the importer's own axis conversion is restored afterwards.
        ModelImporter importer = appManager.modelImporter;
        // FlipX is only a default here: with no importer nothing is switched and nothing is
        // restored.
        FastObjImporter.AxisConversion savedAxis = FastObjImporter.AxisConversion.FlipX;
        if (importer != null)
        {
            savedAxis = importer.fastObjAxisConversion;
            importer.fastObjAxisConversion = FastObjImporter.AxisConversion.FlipX;
        }
        // The finally puts the importer's own axis setting back even if loading throws, so later
        // imports of other files keep their usual conversion.
        try
        {
            appManager.LoadModelFromPath(path);
        }
        finally
        {
            if (importer != null)
            {
                importer.fastObjAxisConversion = savedAxis;
            }
        }

        Report("Combine complete - " + summary + " Saved + loaded " + Path.GetFileName(path) + ".");

        FileSaver.DeliverFolder(path);
    }

    /// <summary>The merge leaves no owning objects, so the host frees it.</summary>
    private void DestroyResult()
    {
        // Clearing the field after Destroy lets HandleFinished's null check see that no mesh is
        // left and keeps a later call from destroying it twice.
        if (baker != null && baker.lastCombinedMesh != null)
        {
            Object.Destroy(baker.lastCombinedMesh);
            baker.lastCombinedMesh = null;
        }
    }

    // ---------------- Modal 3: progress ----------------

    private VisualElement progressOverlay;
    private Label progressLabel;
    private VisualElement progressBarFill;

    private void Update()
    {
        // Progress is polled each frame instead of pushed; updates stop when the overlay is gone
        // or the baker reports it is no longer running.
        if (progressOverlay == null || baker == null || !baker.isRunning) return;
        if (progressLabel != null) progressLabel.text = baker.progressLabel;
        // Clamping keeps the bar within the track, for example 1.2 fills to 100% and -0.1 to 0%.
        if (progressBarFill != null)
            progressBarFill.style.width = Length.Percent(Mathf.Clamp01(baker.progress01) * 100f);
    }

    private void ShowProgressOverlay()
    {
        HideProgressOverlay();
        if (appRoot == null) return;

        progressOverlay = MakeOverlay();
        // Position picking lets the full-screen overlay catch pointer input, blocking the UI
        // underneath while the bake runs.
        progressOverlay.pickingMode = PickingMode.Position;

        VisualElement box = MakeBox();
        progressOverlay.Add(box);

        var title = new Label("Combining + Unwrapping");
        title.AddToClassList("modal-title");
        box.Add(title);

        progressLabel = new Label("Preparing...");
        progressLabel.AddToClassList("modal-message");
        box.Add(progressLabel);

        // Horizontal bar: track + filled fill, width driven from baker.progress01.
        var track = new VisualElement();
        track.style.height = 8;
        track.style.marginTop = 10;
        track.style.backgroundColor = new Color(0.18f, 0.18f, 0.20f, 1f);
        box.Add(track);

        progressBarFill = new VisualElement();
        progressBarFill.style.height = 8;
        progressBarFill.style.width = Length.Percent(0f);
        progressBarFill.style.backgroundColor = new Color(0.28f, 0.55f, 0.42f, 1f);
        track.Add(progressBarFill);

        VisualElement buttons = MakeButtonRow();
        box.Add(buttons);

        Button cancelBtn = MakeBtn("Cancel");
        // Cancel only asks the baker to stop; the overlay stays up until HandleFinished hides it.
        cancelBtn.clicked += () => { if (baker != null) baker.Cancel(); };
        buttons.Add(cancelBtn);

        appRoot.Add(progressOverlay);
    }

    private void HideProgressOverlay()
    {
        if (progressOverlay != null) { progressOverlay.RemoveFromHierarchy(); progressOverlay = null; }
        // Clearing these references makes Update's null checks skip the removed elements.
        progressLabel = null;
        progressBarFill = null;
    }

    // ---------------- Small UI helpers ----------------

    private VisualElement MakeOverlay()
    {
        var overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.focusable = true;
        overlay.style.position = Position.Absolute;
        // Absolute placement with all four edges at zero stretches the overlay over the whole host
        // element.
        overlay.style.left = 0; overlay.style.right = 0;
        overlay.style.top = 0;  overlay.style.bottom = 0;
        overlay.style.alignItems = Align.Center;
        overlay.style.justifyContent = Justify.FlexStart;
        // Keeps the box clear of the menubar at the top of #app.
        overlay.style.paddingTop = new Length(6, LengthUnit.Percent);
        return overlay;
    }

    private VisualElement MakeBox()
    {
        var box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 340;
        box.style.paddingLeft = box.style.paddingRight = 18;
        box.style.paddingTop = box.style.paddingBottom = 16;
        return box;
    }

    private VisualElement MakeButtonRow()
    {
        var row = new VisualElement();
        row.AddToClassList("modal-buttons");
        row.style.flexDirection = FlexDirection.Row;
        row.style.justifyContent = Justify.FlexEnd;
        row.style.marginTop = 14;
        return row;
    }

    private Button MakeBtn(string text)
    {
        var btn = new Button();
        btn.text = text;
        btn.AddToClassList("modal-btn");
        return btn;
    }

    private string DefaultName()
    {
        // A current file "chair.fbx" suggests "chair_combined"; with no current file the
        // suggestion is "combined_uv".
        if (modelImporter != null && !string.IsNullOrEmpty(modelImporter.currentFilePath))
            return Path.GetFileNameWithoutExtension(modelImporter.currentFilePath) + "_combined";
        return "combined_uv";
    }

    private void Report(string msg)
    {
        Debug.Log("[UVCombineController] " + msg);
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
