using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// The Sample Lab window. A flat searchable list (the same shape as the Match Materials
/// catalog) on the left, a detail pane on the right, and two deliberately different ways
/// to use the selection:
///
///   USE ON BRUSH  - load the numbers as the current brush material. Nothing on the
///                   model changes until you paint.
///   FILL PART     - load them AND fill the model's currently-selected part right now,
///                   as ONE undoable step, through LayerManager.FillComponentSolid,
///                   honoring part visibility/lock and the Auto-seam fix.
/// </summary>
public class SampleLabPanel : MonoBehaviour {
    public SampleLabCatalog catalog;
    public PaintEngine paintEngine;
    public PlainStrokeChannels plainStroke;
    public ChannelWriteMask channelMask;
    public PlainFillChannels plainFill;
    public LayerManager layerManager;
    public ModelOpacityController modelOpacity;
    public SubmeshSelectionController submeshSelection;
    public SubmeshVisibilityController submeshVisibility;
    public SampleLabWindowController window;

    public SampleLabEntry selected;
    public int rowSphereSize = 28;
    public int detailSphereSize = 128;
    public List<SampleLabEntry> shown = new List<SampleLabEntry>();
    public string lastQuery = "";

    TextField search;
    ScrollView list;
    VisualElement detailThumb;
    Label detailName;
    Label detailValues;
    Label detailNote;
    Button useBtn;
    Button fillBtn;
    Label status;
    bool built;

    /// <summary>
    /// Every query may come back null when the element is missing from the layout, which is why
    /// each use below is null-guarded.
    /// </summary>
    public void Initialize(UIDocument doc) {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        search = root.Q<TextField>("samplelab-search");
        list = root.Q<ScrollView>("samplelab-list");
        detailThumb = root.Q("samplelab-detail-thumb");
        detailName = root.Q<Label>("samplelab-detail-name");
        detailValues = root.Q<Label>("samplelab-detail-values");
        detailNote = root.Q<Label>("samplelab-detail-note");
        useBtn = root.Q<Button>("samplelab-use-btn");
        fillBtn = root.Q<Button>("samplelab-fill-btn");
        status = root.Q<Label>("samplelab-status");

        // Every keystroke re-runs the full search and rebuilds the list.
        if (search != null) search.RegisterValueChangedCallback(evt => RunSearch(evt.newValue));
        if (useBtn != null) useBtn.clicked += UseSelected;
        if (fillBtn != null) fillBtn.clicked += FillSelected;

        RefreshDetail();
    }

    // ------------------------------------------------------------------
    // WINDOW LIFECYCLE
    // ------------------------------------------------------------------
    public void OnWindowOpened() {
        // The first open builds the list once; later opens keep the previous filter and selection.
        if (!built) {
            RunSearch(search != null ? search.value : "");
            built = true;
        }
        // Deferred through the scheduler so focus is requested after the panel has become visible,
        // where an immediate Focus may not take.
        if (search != null) search.schedule.Execute(() => search.Focus());
    }

    public void OnWindowClosed() { }

    // ------------------------------------------------------------------

    public void RunSearch(string query) {
        // Null becomes "" so the status message never prints "null".
        lastQuery = query ?? "";
        shown = catalog != null ? catalog.Search(lastQuery) : new List<SampleLabEntry>();
        RebuildList();
        // Keep the current selection if it survived the filter, else select the first hit.
        if (selected == null || !shown.Contains(selected))
            selected = shown.Count > 0 ? shown[0] : null;
        RefreshSelection();
        RefreshDetail();
        if (status != null)
            status.text = shown.Count == 0
                ? "No sample matches \"" + lastQuery + "\"."
                : shown.Count + " samples. Double-click one to use it.";
    }

    void RebuildList() {
        if (list == null) return;
        list.Clear();
        for (int i = 0; i < shown.Count; i++) {
            SampleLabEntry e = shown[i];
            VisualElement row = new VisualElement();
            row.AddToClassList("samplelab-row");
            // The entry is stored on the row so RefreshSelection can match rows to the selection
            // without a parallel list.
            row.userData = e;
            row.tooltip = e.note;

            VisualElement ball = new VisualElement();
            ball.AddToClassList("samplelab-row-ball");
            ball.pickingMode = PickingMode.Ignore;
            ball.style.backgroundImage = new StyleBackground(SampleLabSphere.For(e, rowSphereSize));
            row.Add(ball);

            Label nm = new Label(e.name);
            nm.AddToClassList("samplelab-row-name");
            nm.pickingMode = PickingMode.Ignore;
            row.Add(nm);

            Label cat = new Label(e.category);
            cat.AddToClassList("samplelab-row-cat");
            cat.pickingMode = PickingMode.Ignore;
            row.Add(cat);

            // The children ignore picking, so the whole strip is clickable through the row.
            row.RegisterCallback<ClickEvent>(evt => {
                Select(e);
                // A double click reports clickCount 2 on its second ClickEvent, so Select has
                // already run and UseSelected acts on this entry.
                if (evt.clickCount >= 2) UseSelected();
                // Stopped here so the click does not also reach ancestors such as the scroll view.
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);

            list.Add(row);
        }
    }

    public void Select(SampleLabEntry e) {
        selected = e;
        RefreshSelection();
        RefreshDetail();
    }

    void RefreshSelection() {
        if (list == null) return;
        foreach (VisualElement row in list.Children()) {
            // Cast to object forces a reference comparison against the stored entry.
            if (row.userData == (object)selected)
                row.AddToClassList("samplelab-row-selected");
            else
                row.RemoveFromClassList("samplelab-row-selected");
        }
    }

    void RefreshDetail() {
        bool has = selected != null;
        // Both buttons are disabled with no selection, in step with the null checks in the
        // actions.
        if (useBtn != null) useBtn.SetEnabled(has);
        if (fillBtn != null) fillBtn.SetEnabled(has);
        if (!has) {
            if (detailThumb != null) detailThumb.style.backgroundImage = StyleKeyword.None;
            if (detailName != null) detailName.text = "";
            if (detailValues != null) detailValues.text = "";
            if (detailNote != null) detailNote.text = "";
            return;
        }
        if (detailThumb != null)
            detailThumb.style.backgroundImage = new StyleBackground(SampleLabSphere.For(selected, detailSphereSize));
        if (detailName != null) detailName.text = selected.name;
        if (detailValues != null) {
            // The opacity line is shown only for clear samples; 0.999 tolerates float rounding of
            // 1.
            string opacityLine = selected.opacity < 0.999f ? "\nOpacity " + selected.opacity.ToString("0.00") : "";
            detailValues.text = "Color " + selected.HexString() + "\n"
                + "Metal " + selected.metallic.ToString("0.00") + "\n"
                + "Rough " + selected.rough.ToString("0.00") + opacityLine;
        }
        if (detailNote != null) detailNote.text = selected.note;
    }

    // ------------------------------------------------------------------
    // ACTIONS
    // ------------------------------------------------------------------

    public void UseSelected() {
        if (selected == null) return;
        Apply(selected);
        if (status != null) status.text = selected.name + " is on the brush.";
        // Only "use on brush" closes the window; Fill leaves it open so several parts can be
        // filled in turn.
        if (window != null) window.SetOpen(false);
    }

    public void FillSelected() {
        if (selected == null) return;
        // Apply runs first because the fill reads paintEngine.brushColor, which Apply has just
        // set.
        Apply(selected);
        int filled = FillSelectedPart(selected);
        if (status != null)
            status.text = filled > 0
                ? selected.name + " filled the selected part on the current layer."
                : "Nothing filled - load a model and pick a part that is visible and unlocked.";
    }

    // One shared door for "this sample is now the material", used by both buttons.
    public void Apply(SampleLabEntry e) {
        if (e == null) return;
        if (paintEngine != null)
            paintEngine.SetBrushColorFromTool(new Color(e.color.r, e.color.g, e.color.b, 1f));
        // A sample pack is a full material, so put all four PBR writes in the mask -
        // otherwise filling with a rough/metal pack would skip the roughness slab.
        if (channelMask != null) {
            channelMask.Set(PaintChannel.Albedo, true);
            channelMask.Set(PaintChannel.Rough, true);
            channelMask.Set(PaintChannel.Metallic, true);
            channelMask.Set(PaintChannel.AO, true);
            // A clear sample turns the Opacity channel on. Only ever turned ON here,
            // never off.
            if (e.opacity < 0.999f) channelMask.Set(PaintChannel.Opacity, true);
        }
        // Target value = the fill value, so the next Fill lands on the sample's numbers.
        if (plainStroke != null) {
            plainStroke.SetRoughness(e.rough);
            plainStroke.SetMetallic(e.metallic);
            // AO is always 1, meaning no occlusion baked into a sample.
            plainStroke.SetAmbientOcclusion(1f);
            plainStroke.SetTargetOpacity(e.opacity);
        }
    }

    // The single selected part, the visibility/lock guards, one undo group, and the
    // optional Plain Stroke fan-out.
    public int FillSelectedPart(SampleLabEntry e) {
        if (paintEngine == null || layerManager == null) return 0;
        int partCount = paintEngine.activePaintManagers.Count;
        if (partCount == 0) return 0;
        int part = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
        // An out-of-range selection falls back to part 0 rather than aborting.
        if (part < 0 || part >= partCount) part = 0;
        if (submeshVisibility != null) {
            // Hidden or locked parts return 0 before the undo group opens, so nothing empty is
            // recorded.
            if (submeshVisibility.IsSubmeshHidden(part) || submeshVisibility.IsSubmeshLocked(part)) return 0;
        }
        PaintManager pm = paintEngine.activePaintManagers[part];
        if (pm == null || !pm.Initialized) return 0;
        Renderer rend = pm.gameObject.GetComponent<Renderer>();
        Mesh mesh = null;
        MeshFilter mf = pm.gameObject.GetComponent<MeshFilter>();
        if (mf != null) mesh = mf.sharedMesh;
        // Static meshes come from the MeshFilter; skinned meshes only expose theirs through the
        // renderer.
        if (mesh == null) { SkinnedMeshRenderer smr = rend as SkinnedMeshRenderer; if (smr != null) mesh = smr.sharedMesh; }
        // GetTriangles below needs a CPU-readable mesh; non-readable meshes are refused instead of
        // throwing.
        if (rend == null || mesh == null || !mesh.isReadable) return 0;
        if (pm.SubMesh < 0 || pm.SubMesh >= mesh.subMeshCount) return 0;

        // One list per submesh, all empty except this part's, so only its triangles are filled.
        List<int>[] targets = new List<int>[mesh.subMeshCount];
        for (int s = 0; s < targets.Length; s++) targets[s] = new List<int>();
        targets[pm.SubMesh].AddRange(mesh.GetTriangles(pm.SubMesh));

        bool autoSeam = UserPreferences.GetAutoSeamFix(true);
        bool plainAct = plainFill != null && plainFill.Applies();
        int filled = 0;
        // Layer fill and Plain Stroke fan-out share one undo group, so one undo removes both.
        paintEngine.BeginUndoGroup(true);
        try {
            filled = layerManager.FillComponentSolid(rend, mesh, targets,
                paintEngine.brushColor, modelOpacity, e.opacity, autoSeam);
            if (plainAct) plainFill.FanOut(rend, mesh, targets, autoSeam);
        } finally {
            paintEngine.EndUndoGroup(true);
        }
        return filled;
    }
}
