/*
 * Builds a one-time sidebar page of height-map controls and decides when their edits rebuild the
 * photo mesh. Each control writes straight into the mesh builder's PhotoParams or its detail
 * fields, then calls MarkChanged, which only rewrites the state note. Sliders ask the shared
 * scheduler for a rebuild when released, and toggles ask on click. Update polls the scheduler
 * every frame and calls RebuildNow only while liveRebuild is on. Refresh re-reads every value
 * after a build, a reset or a photo load, and rebinds the controls to whatever parameters object
 * the builder holds at that moment.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;
using UnityEngine;
using UnityEngine.UIElements;

public class PhotoMeshHeightSettings : MonoBehaviour
{
    /// <summary>
    /// Schema sections shown on this page, matched by exact string equality in IsMeshGroup; groups
    /// from any other section are left out.
    /// </summary>
    public static readonly string[] MeshGroups = { "global", "output", "matte", "depth", "height" };

    public PhotoMeshBuilder meshBuilder;
    public PhotoMeshSettingsPanel settingsPanel;
    public PhotoMeshWindowController photoMeshWindow;
    public StatusBarController statusBar;
    public UIThemeController theme;

    /// <summary>
    /// One scheduler serves every control, so a release on any slider and any toggle click feed the
    /// same pending request.
    /// </summary>
    public PhotoParamRerunScheduler scheduler = new PhotoParamRerunScheduler();

    /// <summary>
    /// When false, Update drops pending requests every frame, so releasing a slider never rebuilds;
    /// the Update Depth button and RebuildNow still work.
    /// </summary>
    public bool liveRebuild;

    /// <summary>
    /// Kept so Refresh can point each control at a new parameters object after a reset replaces it.
    /// </summary>
    private readonly List<PhotoParamControl> controls = new List<PhotoParamControl>();
    private readonly List<SidebarSliderRow.Handle> detailSliders = new List<SidebarSliderRow.Handle>();
    private SegmentedControl paintResSeg;
    private System.Action<bool> paintOneSided;
    private VisualElement cutRows;
    private Label stateNote;
    private bool built;
    private bool subscribed;
    /// <summary>
    /// Set once the user moves Judged At Height, and cleared by a reset or a new photo;
    /// RebuildFromSettings receives its inverse.
    /// </summary>
    private bool cutRefUserSet;

    /// <summary>
    /// With no builder this returns fresh defaults without storing them. Otherwise it creates the
    /// builder's parameters on first use, so controls bound to the result edit the same object the
    /// builder later uses.
    /// </summary>
    public PhotoParams Params()
    {
        if (meshBuilder == null) return PhotoParams.AppDefault();
        if (meshBuilder.parameters == null) meshBuilder.parameters = PhotoParams.AppDefault();
        return meshBuilder.parameters;
    }

    public void BuildInto(VisualElement page)
    {
        // Runs once; a later call returns at once, so the controls and detailSliders lists are
        // never filled twice.
        if (built || page == null) return;
        built = true;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Subscribe();

        page.Add(SidebarSliderRow.Rule());
        page.Add(SidebarSliderRow.Heading("HEIGHT MAP (PHOTOPBR SETTINGS)"));
        stateNote = Note("");
        page.Add(stateNote);
        page.Add(MakeButton("Reset Height Settings",
            "Put every height setting below back to the defaults a new photo starts with. Rebuild applies them",
            ResetToDefaults));

        var groups = PhotoParamSchema.Groups();
        for (int g = 0; g < groups.Length; g++)
            if (IsMeshGroup(groups[g].section)) page.Add(BuildGroup(groups[g]));

        page.Add(BuildMeshDetail());
        Refresh();
    }

    private static bool IsMeshGroup(string section)
    {
        for (int i = 0; i < MeshGroups.Length; i++) if (MeshGroups[i] == section) return true;
        return false;
    }

    private CollapsibleSection BuildGroup(PhotoParamGroup group)
    {
        var section = new CollapsibleSection(group.title);
        section.SetCollapsed(true);
        if (!string.IsNullOrEmpty(group.blurb)) section.Content.Add(Note(group.blurb));
        if (group.expensiveOnChange) section.Content.Add(Note("These cost a depth model run, so they wait for Update Depth below instead of rebuilding when you let go."));
        var target = Params();
        for (int r = 0; r < group.rows.Length; r++)
        {
            // A row whose control comes back null is skipped and never tracked, so Refresh only
            // sees rows that were actually built.
            var control = PhotoParamControl.Build(group.rows[r], target, scheduler, group.expensiveOnChange, MarkChanged);
            if (control == null) continue;
            controls.Add(control);
            section.Content.Add(control.root);
        }
        if (group.expensiveOnChange)
            section.Content.Add(MakeButton("Update Depth", "Rebuild the mesh with the depth settings above. This is the slow one", RebuildNow));
        return section;
    }

    private CollapsibleSection BuildMeshDetail()
    {
        var section = new CollapsibleSection("MESH DETAIL");
        section.SetCollapsed(true);
        var body = section.Content;

        // With no builder the getter shows 4. The setter rounds to whole cells, so a drag to 3.6
        // stores 4.
        var flatten = SidebarSliderRow.Build(body, "Edge Flatten", 0f, 24f,
            () => meshBuilder != null ? meshBuilder.borderFlattenCells : 4, v =>
            {
                if (meshBuilder == null) return;
                meshBuilder.borderFlattenCells = Mathf.RoundToInt(v);
                MarkChanged();
            }, v => Mathf.RoundToInt(v).ToString(),
            "Grid cells around the edge laid flat, so the sheet ends in a clean border instead of a jagged lip.");
        // The write happens on every value change, but the rebuild request waits for the pointer
        // to be released.
        HookRelease(flatten.slider);
        detailSliders.Add(flatten);

        var oneSided = new Button();
        oneSided.AddToClassList("tbtn");
        oneSided.AddToClassList("tbtn-edged");
        oneSided.style.height = 28f;
        oneSided.style.marginTop = 6f;
        oneSided.tooltip = "On: the relief only rises toward you, the flat areas stay on the base. Off: it rises and sinks around the middle.";
        paintOneSided = TickBoxButton.Decorate(oneSided, "One-sided relief", theme);
        // A click has no drag to release, so the toggle asks the scheduler straight away after
        // flipping the field and repainting the tick box.
        oneSided.clicked += () =>
        {
            if (meshBuilder == null) return;
            meshBuilder.oneSidedRelief = !meshBuilder.oneSidedRelief;
            if (paintOneSided != null) paintOneSided(meshBuilder.oneSidedRelief);
            MarkChanged();
            scheduler.Request(Time.unscaledTime);
        };
        body.Add(oneSided);

        var resLabel = new Label("Paint Resolution");
        resLabel.AddToClassList("mesh-section-label");
        resLabel.style.marginTop = 8f;
        body.Add(resLabel);
        paintResSeg = new SegmentedControl(theme);
        // The handler is set before Build so that the initial selection already goes through
        // PaintResChanged.
        paintResSeg.onChange = PaintResChanged;
        body.Add(paintResSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "1024", label = "1K", tooltip = "Light. Fine for a rough or a preview." },
            new SegmentedControl.Option { value = "2048", label = "2K", tooltip = "The default." },
            new SegmentedControl.Option { value = "4096", label = "4K", tooltip = "Heavy, and worth it only on a sharp photo." },
        }, meshBuilder != null ? meshBuilder.paintResolution.ToString() : "2048"));
        body.Add(Note("The size of the paint canvas on the mesh. The photo is laid onto it again on rebuild."));

        // Refresh hides these rows unless the builder's cutStretchedTriangles is on; nothing on
        // this page changes that flag.
        cutRows = new VisualElement();
        var cutLabel = new Label("Cut Stretched Triangles");
        cutLabel.AddToClassList("mesh-section-label");
        cutLabel.style.marginTop = 8f;
        cutRows.Add(cutLabel);

        var slope = SidebarSliderRow.Build(cutRows, "Cut Slope", 0.25f, 64f,
            () => meshBuilder != null ? meshBuilder.stretchCutSlope : 4f, v =>
            {
                if (meshBuilder == null) return;
                meshBuilder.stretchCutSlope = v;
                MarkChanged();
            }, v => v.ToString("0.00"), "How steep a triangle has to be before it is cut. Lower cuts more.");
        HookRelease(slope.slider);
        detailSliders.Add(slope);

        var reference = SidebarSliderRow.Build(cutRows, "Judged At Height", 0f, 1f,
            () => meshBuilder != null ? meshBuilder.stretchCutReferenceHeight : 0.35f, v =>
            {
                if (meshBuilder == null) return;
                meshBuilder.stretchCutReferenceHeight = v;
                // From here on, the reference height stays where the user put it rather than
                // following the Height.
                cutRefUserSet = true;
                MarkChanged();
            }, v => v.ToString("0.00"), "The Height the steepness is measured at. Follows the Height until you move it.");
        HookRelease(reference.slider);
        detailSliders.Add(reference);

        body.Add(cutRows);
        return section;
    }

    /// <summary>
    /// A pointer capture marks the scheduler as holding for the whole drag. Release clears that
    /// flag and requests a rebuild stamped with unscaled time, which keeps counting even when time
    /// scale is 0.
    /// </summary>
    private void HookRelease(VisualElement widget)
    {
        if (widget == null) return;
        widget.RegisterCallback<PointerCaptureEvent>(evt => scheduler.holding = true);
        widget.RegisterCallback<PointerCaptureOutEvent>(evt =>
        {
            scheduler.holding = false;
            scheduler.Request(Time.unscaledTime);
        });
    }

    private void Update()
    {
        if (!built || scheduler == null) return;
        if (!liveRebuild) { scheduler.CancelPending(); return; }
        // The frame on which Tick reports true is the only one that triggers a rebuild.
        if (scheduler.Tick(Time.unscaledTime)) RebuildNow();
    }

    public void RebuildNow()
    {
        if (meshBuilder == null || settingsPanel == null) return;
        // With no mesh yet, the edits already sit on the builder, so only the message and the note
        // change.
        if (!meshBuilder.HasMesh())
        {
            Say("PhotoMesh: saved for the next mesh - Build uses these settings.");
            RefreshStateNote();
            return;
        }
        // Passes true until the user moves Judged At Height, matching the slider's tooltip that it
        // follows the Height until moved.
        settingsPanel.RebuildFromSettings(!cutRefUserSet);
        Say("PhotoMesh: rebuilt with the new height settings.");
        Refresh();
    }

    public void ResetToDefaults()
    {
        if (meshBuilder == null) return;
        // This installs a new parameters object, so the controls still point at the old one until
        // Refresh calls SetTarget.
        meshBuilder.parameters = PhotoParams.AppDefault();
        meshBuilder.TryLoadAutoPreset();
        cutRefUserSet = false;
        Refresh();
        Say("PhotoMesh: height settings reset - press Rebuild to see them.");
    }

    /// <summary>
    /// Only the note changes here; rebuilding is left to the scheduler or to an explicit button.
    /// </summary>
    private void MarkChanged() => RefreshStateNote();

    // ---- readouts ---------------------------------------------------------

    public void Refresh()
    {
        if (!built) return;
        var target = Params();
        for (int i = 0; i < controls.Count; i++)
        {
            // Retarget comes first, so that Refresh reads from the current object and not from one
            // a reset has already thrown away.
            controls[i].SetTarget(target);
            controls[i].Refresh();
        }
        SidebarSliderRow.RefreshAll(detailSliders);
        if (meshBuilder != null)
        {
            if (paintResSeg != null) paintResSeg.SetValue(meshBuilder.paintResolution.ToString());
            if (paintOneSided != null) paintOneSided(meshBuilder.oneSidedRelief);
            if (cutRows != null) cutRows.style.display = meshBuilder.cutStretchedTriangles ? DisplayStyle.Flex : DisplayStyle.None;
        }
        RefreshStateNote();
    }

    private void RefreshStateNote()
    {
        if (stateNote == null) return;
        // The note reads "live" only when a builder exists and it reports a mesh.
        bool live = meshBuilder != null && meshBuilder.HasMesh();
        stateNote.text = live
            ? "PhotoPBR's photo-to-height settings, for this mesh. Change them, then press Rebuild on the top bar. This is the mesh's own copy - a PhotoPBR material is not changed."
            : "PhotoPBR's photo-to-height settings, for this mesh. No mesh yet - Build uses them. This is the mesh's own copy - a PhotoPBR material is not changed.";
    }

    // ---- events -----------------------------------------------------------

    private void Subscribe()
    {
        if (subscribed) return;
        subscribed = true;
        // Each finished build re-reads every readout, so values changed by the builder show up
        // here.
        if (meshBuilder != null) meshBuilder.OnBuilt += Refresh;
        if (photoMeshWindow != null) photoMeshWindow.OnPhotoLoaded += HandlePhotoLoaded;
    }

    private void HandlePhotoLoaded()
    {
        // A new photo lets the reference height follow the Height again. It also drops any queued
        // rebuild, so edits made before the load do not rebuild the new mesh.
        cutRefUserSet = false;
        scheduler.CancelPending();
        Refresh();
    }

    private void OnDestroy()
    {
        // Handlers are removed only if Subscribe ran, which happens inside BuildInto.
        if (!subscribed) return;
        if (meshBuilder != null) meshBuilder.OnBuilt -= Refresh;
        if (photoMeshWindow != null) photoMeshWindow.OnPhotoLoaded -= HandlePhotoLoaded;
    }

    private void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    private void PaintResChanged(string value)
    {
        if (meshBuilder == null) return;
        int res;
        // A value that does not parse falls back to 2048. A value equal to the current size
        // changes nothing and requests no rebuild, for example picking "2048" again when the size
        // is already 2048.
        if (!int.TryParse(value, out res)) res = 2048;
        if (meshBuilder.paintResolution == res) return;
        meshBuilder.paintResolution = res;
        MarkChanged();
        scheduler.Request(Time.unscaledTime);
    }

    /// <summary>
    /// The note text wraps, so long blurbs stay within the sidebar width.
    /// </summary>
    private static Label Note(string text)
    {
        var note = new Label(text);
        note.AddToClassList("tint-note");
        note.style.whiteSpace = WhiteSpace.Normal;
        note.style.marginTop = 4f;
        return note;
    }

    /// <summary>
    /// The click handler is attached once, when the button is made; the caller keeps no reference
    /// to the button.
    /// </summary>
    private static Button MakeButton(string text, string tooltip, System.Action onClick)
    {
        var button = new Button { text = text, tooltip = tooltip };
        button.AddToClassList("tbtn");
        button.AddToClassList("tbtn-edged");
        button.style.height = 28f;
        button.style.marginTop = 6f;
        button.clicked += onClick;
        return button;
    }
}
