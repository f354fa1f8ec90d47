using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using ExtensionFilter = TriLibCore.SFB.ExtensionFilter;

/// <summary>
/// Cable &amp; Pipe PAINT MODE - the coordinator that turns clicks into cables and pipes
/// living ON the model.  Press on empty model starts a run and drops its first dot right
/// there, later plain clicks add dots, clicking the last dot (or Enter, or a right-click)
/// finishes, and clicking an existing dot, the line, or another run switches straight to
/// editing it.
///
/// BAKED, NOT LIVE.  The geometry is cooked into one mesh when the run changes - never
/// rebuilt per frame.
/// </summary>
public class CableTool : MonoBehaviour
{
    public UIDocument uiDocument;
    public CableStore store;
    public CableOverlay overlay;
    public CableOptionBar optionBar;
    public CableOptionsPanel optionsPanel;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public ModelImporter modelImporter;
    public SubmeshVisibilityController submeshVisibility;
    public PathPointVisibility pointVisibility;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;
    public PaintEngine paintEngine;
    public CableLook look;
    public CableProjectSync projectSync;

    /// <summary>Shift-snap (angle lock) for pipe placement.</summary>
    public CableAngleSnap angleSnap;

    public bool active;
    /// <summary>The run under edit (the bar, the dots and the mesh all follow it).</summary>
    public CableData selected;
    /// <summary>
    /// The defaults the bar shows and the NEXT run starts from.  A data object rather than
    /// scattered floats, so "More..." edits it the same way the bar does and a new run
    /// copies every knob in one Clone.
    /// </summary>
    public CableData next = new CableData();

    /// <summary>True while the open run still accepts new dots.</summary>
    public bool placing;

    // Dot picking is done in screen pixels around each dot's world position.
    public float dotPickPixels = 10f;
    public float bodyPickPixels = 7f;
    public float finishClickPixels = 5f;

    /// <summary>Cap on how deep nested host-route lookups may go.</summary>
    public int maxAttachDepth = 8;

    /// <summary>
    /// Run-end joints snap when the pointer is within this many rendered radii of the host's
    /// end, or this many screen pixels of it.
    /// </summary>
    public float jointSnapRadii = 4f;
    public float jointSnapPixels = 14f;

    public int selectedDot = -1;
    public int dragKind; // DragNone / DragDot
    public const int DragNone = 0;
    public const int DragDot = 1;
    public int dragDot = -1;

    /// <summary>
    /// Last placement or drag reference, projected on the tool's camera; valid only while
    /// dragPlaneSet.
    /// </summary>
    public bool dragPlaneSet;
    public Vector3 dragPlaneWorld;

    /// <summary>Last route/mesh readout.</summary>
    public string lastRoute = "";
    public string lastMesh = "";
    public int routesThisSession;
    public int buildsThisSession;

    public string lastSaid = "";

    /// <summary>Where the cursor is, for the overlay's ring; valid while cursorOnModel.</summary>
    public Vector2 cursorScreen;
    public bool cursorOnModel;
    /// <summary>Ctrl is held off the model - a click there makes a dot floating in the air.</summary>
    public bool floatCursor;
    /// <summary>Eligible host + projected surface point for the dot at the pointer (overlay).</summary>
    public bool hoverHost;
    public Vector3 hoverHostWorld;
    /// <summary>The last host pick snapped onto a host pipe's END (an end joint).</summary>
    public bool hoverJoint;

    private bool pressLive;
    /// <summary>Press began off the model while placing: a click there finishes the run.</summary>
    private bool offModelArmed;
    /// <summary>Press began with Ctrl off the model: a click there places a floating dot.</summary>
    private bool floatArmed;
    /// <summary>Right-press began in placing mode; the release finishes only if it is still a click.</summary>
    private bool rightArmed;
    private Vector2 rightPressScreen;
    /// <summary>Mouse-down position, for the tool's own click DEAD ZONE.</summary>
    private Vector2 pressScreen;

    private bool hooked;

    /// <summary>Nesting depth of host-route lookups, capped by maxAttachDepth.</summary>
    private int hostDepth;

    private readonly Dictionary<CableData, RouteEntry> routed = new Dictionary<CableData, RouteEntry>();
    private readonly Dictionary<CableData, CableMeshBuilder> meshes = new Dictionary<CableData, CableMeshBuilder>();

    private class RouteEntry
    {
        public CableRoute route;
        public Matrix4x4 matrix;
        public int revision = -1;
    }

    private void Start()
    {
        Hook();
    }

    private void Hook()
    {
        // hooked guards against a double subscription, because SetActive can call Hook before
        // Start does.
        if (hooked) return;
        hooked = true;
        if (store != null) store.OnChanged += OnStoreChanged;
    }

    private void OnDestroy()
    {
        if (store != null) store.OnChanged -= OnStoreChanged;
    }

    /// <summary>
    /// Loads and undos swap the whole set under us: any selection naming a run that is no
    /// longer loaded is dropped, and the per-instance caches follow the data.
    /// </summary>
    private void OnStoreChanged()
    {
        if (store == null) return;
        // Store changes can remove the selected run (undo or load). Holding on to it would edit a
        // run that is no longer stored.
        if (selected != null && !store.items.Contains(selected))
        {
            selected = null;
            selectedDot = -1;
            placing = false;
        }
        // Stale keys are collected first, because removing from a Dictionary during foreach would
        // invalidate the enumerator.
        List<CableData> stale = new List<CableData>();
        foreach (KeyValuePair<CableData, RouteEntry> kv in routed)
        {
            if (!store.items.Contains(kv.Key)) stale.Add(kv.Key);
        }
        for (int i = 0; i < stale.Count; i++) routed.Remove(stale[i]);
        stale.Clear();
        foreach (KeyValuePair<CableData, CableMeshBuilder> kv in meshes)
        {
            if (!store.items.Contains(kv.Key)) stale.Add(kv.Key);
        }
        // Meshes go through DropMesh, so their GameObjects are destroyed and not just forgotten.
        for (int i = 0; i < stale.Count; i++) DropMesh(stale[i]);
        if (overlay != null) overlay.MarkDirty();
    }

    // -------------------------------------------------------------- bar API

    public void SetActive(bool on)
    {
        if (active == on) return;
        Hook();
        if (on)
        {
            active = true;
            if (paintInputBlocker != null) paintInputBlocker.cablePipeActive = true;
            // Hold orbit while a pointer is on one of this tool's runs, finished or
            // still open - dragging it then works instead of slipping past to the model.
            // Empty model keeps orbiting.
            if (orbitCamera != null) orbitCamera.AddHandleClaim(ClaimsPress);
        }
        else
        {
            // Turning off finishes any open run and bakes every pending run, so nothing is left
            // half-built.
            if (placing) FinishPlacing();
            pressLive = false;
            dragKind = DragNone;
            ProcessBuilds(true);
            active = false;
            hoverHost = false;
            if (paintInputBlocker != null) paintInputBlocker.cablePipeActive = false;
            // Leaving while the tool panel still shows this tool returns it to Brush.
            if (toolsPanel != null && !toolsPanel.SwitchingTools && toolsPanel.CurrentTool == "cablepipe")
                toolsPanel.SelectBrush();
        }
        if (optionBar != null) optionBar.SetVisible(on);
        if (overlay != null) overlay.SetShown(on);
        if (on)
        {
            int runs = store != null ? store.Count : 0;
            Say(runs == 0
                ? "Cable & Pipe: pick Cable or Pipe on the bar, then click the model to place dots (Ctrl+click off the model for a dot in the air). Click another pipe to tee into it. Click the last dot or press Enter to finish."
                : "Cable & Pipe: " + runs + (runs == 1 ? " run" : " runs") + ". Click one to edit it, Shift+click one to branch a new run off it, or click empty model to start another.");
        }
    }

    /// <summary>
    /// ONE object the clicks talk to: the selected run while one is selected, otherwise
    /// the defaults.
    /// </summary>
    public CableData Current => selected != null ? selected : next;

    /// <summary>
    /// Route a bar edit to whatever the clicks will use: the defaults always (the NEXT run
    /// is born with them) and the selected run if there is one.
    /// </summary>
    public void Apply(Action<CableData> change)
    {
        if (change == null) return;
        // next always takes the edit first, so the run placed after this one is born with the new
        // value.
        change(next);
        if (selected != null)
        {
            change(selected);
            Edited(selected);
        }
        if (optionBar != null) optionBar.SyncFromTool();
        if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Refresh();
    }

    /// <summary>
    /// Like Apply, for look-only edits: the selected run reports a look change rather
    /// than a geometry change.
    /// </summary>
    public void ApplyLook(Action<CableData> change)
    {
        if (change == null) return;
        change(next);
        if (selected != null)
        {
            // This runs the same change on the selected run, then reports it as a look change, not
            // a geometry edit.
            if (change != null) change(selected);
            if (store != null) store.LookChanged(selected);
        }
        if (optionBar != null) optionBar.SyncFromTool();
        if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Refresh();
    }

    // ----------------------------------------------- surface "apply to all"

    /// <summary>
    /// Copy the CURRENT run's look to every other run of the same kind.  Geometry is per
    /// run and untouched.  Returns how many runs took the look.
    /// </summary>
    public int ApplyLookToAll()
    {
        CableData src = Current;
        if (src == null || store == null) return 0;
        int n = 0;
        for (int i = 0; i < store.items.Count; i++)
        {
            CableData d = store.items[i];
            if (d == null || d == src || d.kind != src.kind) continue;
            float preTile = d.tile, preLen = d.tileLength;
            bool preWorld = d.tileWorld;
            d.CopyLookFrom(src);
            n++;
            // A changed tiling alters the geometry's UVs, so that run rebuilds.
            if (preTile != d.tile || preLen != d.tileLength || preWorld != d.tileWorld)
                store.Changed(d);
        }
        // A single look notice from the source covers the runs whose geometry stayed.
        if (n > 0) store.LookChanged(src);
        Say("Cable & Pipe: the look of " + MeshName(src) + " is on " + n + " other " + CableData.KindName(src.kind) + (n == 1 ? "" : "s") + " now.");
        return n;
    }

    /// <summary>Surface back to the map's own measured pixels for the current run.</summary>
    public void ResetSurface()
    {
        ApplyLook(delegate (CableData d)
        {
            // -1 here is the setting the surface reset uses for roughness and metallic, alongside
            // multipliers set back to 1.
            d.roughness = -1f;
            d.roughVariation = 1f;
            d.metallic = -1f;
            d.normalStrength = 1f;
        });
        Say("Cable & Pipe: surface back to the " + (Current.HasChannelMaps() || !string.IsNullOrEmpty(Current.customTile) ? "maps'" : "pattern's") + " own roughness, metal and bumps.");
    }

    /// <summary>The current surface means the sliders rest on.</summary>
    public void SourceMeans(out float rough, out float metal)
    {
        if (look == null) look = GetComponent<CableLook>();
        // These defaults stand when no CableLook is found.
        rough = 0.5f;
        metal = 0f;
        if (look != null) look.SourceMeans(Current, out rough, out metal);
    }

    /// <summary>Sample the cable/pipe COLOR off the model with the shared color picker.</summary>
    public void PickColorFromModel()
    {
        LookColorPicker.Get().Arm(CableData.KindName(Current.kind), delegate (Color col) {
            // Alpha is forced to 1 in every color path, so runs always stay opaque.
            col.a = 1f;
            ApplyLook(delegate (CableData d) { if (d.kind == CableData.KindPipe) d.pipeColor = col; else d.cableColor = col; });
        }, Say);
    }

    public void SetColor(Color c)
    {
        c.a = 1f;
        ApplyLook(delegate (CableData d) { if (d.kind == CableData.KindPipe) d.pipeColor = c; else d.cableColor = c; });
    }

    public void SetKind(int kind)
    {
        // The clamp keeps kind inside the cable..pipe range whatever the bar sends.
        Apply(delegate (CableData d) { d.kind = Mathf.Clamp(kind, CableData.KindCable, CableData.KindPipe); });
    }

    /// <summary>Take the paint brush's color for the cable/pipe.</summary>
    public void UseBrushColor()
    {
        // includeInactive: the paint engine's host object may be inactive.
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        Color c = paintEngine != null ? paintEngine.brushColor : Color.white;
        c.a = 1f;
        ApplyLook(delegate (CableData d) { if (d.kind == CableData.KindPipe) d.pipeColor = c; else d.cableColor = c; });
        Say("Cable & Pipe: brush color applied.");
    }

    /// <summary>
    /// Pick a custom tile image - the run now repeats THIS texture along its length
    /// instead of the chosen pattern.
    /// </summary>
    public void LoadTile()
    {
        IList<ItemWithStream> picks = NativeDialogs.OpenFilePanel("Choose a Tile Image",
            FolderRouter.Start(FolderPurpose.ImportTexture), ImageFileExtensions.Filters("Tile Images"), false);
        ItemWithStream pick = picks != null && picks.Count > 0 ? picks[0] : null;
        if (pick == null || !pick.HasData || string.IsNullOrEmpty(pick.Name)) return;
        string path = pick.Name;
        if (look == null) look = GetComponent<CableLook>();
        // The tile is test-loaded before being stored, so a file that cannot be read never becomes
        // the run's customTile.
        if (look != null && look.Tile(path) == null)
        {
            Say("Cable & Pipe: could not read that image (" + look.lastTileProblem + ").");
            return;
        }
        FolderRouter.RecordUse(FolderPurpose.ImportTexture, path);
        ApplyLook(delegate (CableData d) { d.customTile = path; });
        Say("Cable & Pipe: tile " + Path.GetFileName(path) + " on the " + CableData.KindName(Current.kind) + ". It repeats along the run like the patterns; a tileable image has no seams. Pick a Pattern to go back.");
    }

    public void ClearTile()
    {
        ApplyLook(delegate (CableData d) { d.customTile = ""; });
        Say("Cable & Pipe: color tile cleared" + (Current.HasChannelMaps() ? " (your other maps stay; Clear All Maps drops them)." : " - back to the drawn pattern."));
    }

    public void ToggleSharpDot()
    {
        if (selected == null || selectedDot < 0 || selectedDot >= selected.Count)
        {
            Say("Cable & Pipe: select a pipe and click one of its inner dots first, then this turns that bend into a sharp elbow (or back).");
            return;
        }
        bool sharp = !selected.dots.IsSharp(selectedDot);
        selected.dots.SetSharp(selectedDot, sharp);
        Edited(selected);
        Say(sharp ? "Cable & Pipe: that corner is a sharp mitered elbow now." : "Cable & Pipe: that corner bends round again.");
    }

    /// <summary>
    /// Remove the selected run and its baked geometry, after a confirmation.  Anything
    /// attached to it stays where it is.
    /// </summary>
    public void DeleteSelected()
    {
        if (selected == null) { Say("Cable & Pipe: select a cable or pipe first to delete it."); return; }
        // The run is captured now. The confirmation runs later, when the selection may have
        // changed.
        CableData doomed = selected;
        DestructiveConfirmDialog.Show(uiDocument != null ? uiDocument.rootVisualElement.Q<VisualElement>("app") ?? uiDocument.rootVisualElement : null,
            "Delete this\n" + CableData.KindName(doomed.kind) + "?",
            "The " + CableData.KindName(doomed.kind) + " and its geometry will be removed. Anything attached to it stays where it is.", "Delete", delegate
            {
                DropMesh(doomed);
                // Selection is cleared only if it is still the deleted run.
                if (ReferenceEquals(selected, doomed)) { selected = null; selectedDot = -1; placing = false; }
                if (store != null) store.Remove(doomed);
                if (optionBar != null) optionBar.SyncFromTool();
                Say("Cable & Pipe: deleted.");
            });
    }

    /// <summary>Remove EVERY run and its baked geometry, after a confirmation.</summary>
    public void DeleteAll()
    {
        if (store == null || store.Count == 0) { Say("Cable & Pipe: there is nothing to clear."); return; }
        int n = store.Count;
        DestructiveConfirmDialog.Show(uiDocument != null ? uiDocument.rootVisualElement.Q<VisualElement>("app") ?? uiDocument.rootVisualElement : null,
            "Clear all cables\nand pipes?",
            n + (n == 1 ? " run" : " runs") + " and their geometry will be removed.", "Clear", delegate
            {
                // The store's list is copied because dropping meshes goes on while the store is
                // cleared after.
                List<CableData> all = new List<CableData>(store.items);
                for (int i = 0; i < all.Count; i++) DropMesh(all[i]);
                selected = null;
                selectedDot = -1;
                placing = false;
                store.Clear();
                if (optionBar != null) optionBar.SyncFromTool();
                Say("Cable & Pipe: all cleared.");
            });
    }

    // ------------------------------------------------------------- placing

    public void FinishPlacing()
    {
        if (!placing) return;
        placing = false;
        // A run left with fewer than MinDots is removed on finish rather than kept as a dot that
        // cannot be drawn.
        if (selected != null && selected.Count < selected.MinDots)
        {
            // Too few dots for a run: it is dropped.
            CableData bare = selected;
            selected = null;
            selectedDot = -1;
            if (store != null) store.Remove(bare);
            Say("Cable & Pipe: a run needs at least two dots - dropped. Click the model to start again.");
        }
        else if (selected != null)
        {
            Say("Cable & Pipe: done. Drag dots to reshape, click the line to add a dot, drag a dot onto another pipe to join them; More... has the pattern, color and the rest.");
        }
        if (optionBar != null) optionBar.SyncFromTool();
    }

    private void Edited(CableData d)
    {
        if (store != null) store.Changed(d);
    }

    // ------------------------------------------------------------ per-frame

    private void Update()
    {
        // While inactive, pending builds are still forced through each frame (after loads or
        // undo).
        if (!active) { if (AnyStale()) ProcessBuilds(true); return; }
        if (overlay != null) overlay.MarkDirty();
        // While other tools hold input, gestures are cancelled but due builds continue.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick)
        {
            pressLive = false; dragKind = DragNone;
            ProcessBuilds(false);
            return;
        }
        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        if (cam == null || root == null) { pressLive = false; dragKind = DragNone; return; }

        Keyboard keys = Keyboard.current;
        if (keys != null && !TextFieldHasFocus())
        {
            // Escape is left to the color picker while it is armed.
            bool pickingLookColor = LookColorPicker.instance != null && LookColorPicker.instance.armed;
            if (keys.escapeKey.wasPressedThisFrame && !pickingLookColor)
            {
                // Escape backs out one level per press: finish placing, then drop the dot
                // selection, then deselect the run.
                if (placing) FinishPlacing();
                else if (selectedDot >= 0) selectedDot = -1;
                else if (selected != null) { selected = null; if (optionBar != null) optionBar.SyncFromTool(); } // defaults stay
            }
            if (keys.enterKey.wasPressedThisFrame || keys.numpadEnterKey.wasPressedThisFrame)
            {
                if (placing) FinishPlacing();
            }
            if (keys.deleteKey.wasPressedThisFrame || keys.backspaceKey.wasPressedThisFrame)
            {
                // Deleting during a drag is ignored, so the dot being dragged cannot vanish from
                // under the pointer.
                if (dragKind == DragNone)
                {
                    if (selected != null && selectedDot >= 0 && selected.Count > selected.MinDots)
                    {
                        selected.RemoveDot(selectedDot);
                        selectedDot = -1;
                        Edited(selected);
                        Say("Cable & Pipe: dot removed.");
                    }
                    else if (selected != null && selectedDot >= 0)
                    {
                        Say("Cable & Pipe: a run keeps at least two dots. The trash on the bar removes the whole run.");
                    }
                    else if (selected != null && !placing)
                    {
                        // The whole run can be deleted by key only when it is not being placed.
                        DeleteSelected();
                    }
                }
            }
        }

        HandlePointer(cam, root);
        ProcessBuilds(false);
    }

    // --------------------------------------------------------- route + mesh

    /// <summary>Does some run's baked mesh lag behind its data?</summary>
    public bool AnyStale()
    {
        if (store == null || ModelRoot() == null) return false;
        // While a project build is pending, nothing counts as stale, so Update does not race the
        // sync's own build.
        if (projectSync != null && projectSync.buildPending) return false;
        for (int i = 0; i < store.items.Count; i++)
        {
            CableData d = store.items[i];
            // A run with fewer than MinDots never counts as stale; ProcessBuilds hides it instead.
            if (d != null && d.Count >= d.MinDots && d.revision != d.builtRevision) return true;
        }
        return false;
    }

    /// <summary>
    /// Build any run that needs it - cheap no-op when nothing did.  Runs with too few
    /// dots are hidden; runs whose geometry is current only refresh their maps.
    /// </summary>
    public void ProcessBuilds(bool force)
    {
        if (store == null) return;
        if (ModelRoot() == null) return;
        for (int i = 0; i < store.items.Count; i++)
        {
            CableData d = store.items[i];
            if (d == null) continue;
            CableMeshBuilder existing = GetMesh(d, false);
            // Visibility is synced before the dot-count check, so a hidden run stays hidden.
            if (existing != null && existing.showMesh != d.show) existing.SetShow(d.show);
            if (d.Count < d.MinDots) { if (existing != null) existing.SetShow(false); continue; }
            if (existing != null && d.revision == d.builtRevision)
            {
                // When geometry is current but the map inputs changed, only the maps are redone.
                if (existing.mapKey != CableMeshBuilder.MapKey(d)) existing.EnsureMaps(); // geometry kept, maps refreshed
                continue;
            }
            BuildMesh(d, GetRoute(d));
        }
    }

    /// <summary>
    /// The run's mesh builder, created under the model's root if it has none and
    /// `create` is set.
    /// </summary>
    public CableMeshBuilder GetMesh(CableData d, bool create)
    {
        if (d == null) return null;
        CableMeshBuilder existing;
        if (meshes.TryGetValue(d, out existing) && existing != null) return existing;
        // A Unity object destroyed elsewhere compares equal to null, so its entry is removed and a
        // fresh builder can be made.
        if (existing == null) meshes.Remove(d);
        if (!create) return null;
        Transform root = ModelRoot();
        if (root == null) return null;
        if (look == null) look = GetComponent<CableLook>();
        // CableLook is added on demand so meshes can always be built.
        if (look == null) look = gameObject.AddComponent<CableLook>();
        existing = CableMeshBuilder.Create(root, d, look, MeshName(d));
        if (existing == null) return null;
        existing.showMesh = d.show;
        meshes[d] = existing;
        return existing;
    }

    /// <summary>Every live run mesh builder, in store order.</summary>
    public List<CableMeshBuilder> MeshBuilders()
    {
        List<CableMeshBuilder> list = new List<CableMeshBuilder>();
        if (store != null)
            for (int i = 0; i < store.items.Count; i++)
            {
                CableMeshBuilder mb;
                if (meshes.TryGetValue(store.items[i], out mb) && mb != null) list.Add(mb);
            }
        return list;
    }

    public string MeshName(CableData d)
    {
        if (!string.IsNullOrEmpty(d.name)) return d.name;
        int n = 1;
        if (store != null)
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                // Unnamed runs are numbered by their place among runs of the same kind: the second
                // pipe in the store is "Pipe 2". The name changes if an earlier run is removed.
                if (ReferenceEquals(store.items[i], d)) break;
                if (store.items[i] != null && store.items[i].kind == d.kind) n++;
            }
        }
        return (d.kind == CableData.KindPipe ? "Pipe " : "Cable ") + n;
    }

    private void BuildMesh(CableData d, CableRoute route)
    {
        CableMeshBuilder builder = GetMesh(d, true);
        if (builder == null) return;
        builder.Rename(MeshName(d));
        builder.Build(route, d, ModelRoot());
        // builtRevision is written only after Build, so a build that throws is tried again next
        // frame.
        d.builtRevision = d.revision;
        buildsThisSession++;
        lastMesh = builder.gameObject.name + ": " + builder.strandsBuilt + " tubes, " + builder.fittingsBuilt + " fittings, "
            + builder.vertexCount + " verts, " + builder.triangleCount + " tris, " + builder.buildMs + " ms";
    }

    /// <summary>Drop a run's mesh builder (the run died or must rebuild).</summary>
    public void DropMesh(CableData d)
    {
        if (d == null) return;
        CableMeshBuilder builder;
        if (meshes.TryGetValue(d, out builder) && builder != null)
            UnityEngine.Object.Destroy(builder.gameObject);
        meshes.Remove(d);
        // builtRevision -1 never matches a revision, which forces a rebuild if the run is still
        // stored.
        d.builtRevision = -1;
    }

    public void DropAllMeshes()
    {
        List<CableData> all = new List<CableData>(meshes.Keys);
        for (int i = 0; i < all.Count; i++) DropMesh(all[i]);
        routed.Clear();
    }

    /// <summary>The ordinary routing context, for no particular run.</summary>
    public CableRouteContext MakeContext()
    {
        return MakeContext(null);
    }

    /// <summary>Routing context for run d: host lookups, joined ends and crossing targets.</summary>
    public CableRouteContext MakeContext(CableData d)
    {
        CableRouteContext ctx = new CableRouteContext();
        ctx.raycastMask = OrientationGizmo.PaintRaycastMask();
        ctx.visibility = submeshVisibility;
        ctx.hostRoute = HostRoute;
        // Record which ends of this pipe other pipes have joined as end joints.
        if (d != null && store != null && d.kind == CableData.KindPipe)
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                CableData other = store.items[i];
                if (other == null || ReferenceEquals(other, d)) continue;
                if (other.kind != CableData.KindPipe || !other.show) continue;
                for (int e = 0; e < 2; e++)
                {
                    // e walks the other pipe's first dot (0) and last dot (Count - 1). An empty
                    // run gives -1, and the range check skips it.
                    int eIdx = e == 0 ? 0 : other.Count - 1;
                    if (eIdx < 0 || eIdx >= other.attachUid.Count) continue;
                    if (other.attachUid[eIdx] == d.uid && other.IsEndJoint(eIdx))
                        ctx.joinedEnds[CableData.JointEnd(other.attachAt[eIdx])] = true;
                }
            }
        }
        // A crossing-enabled pipe may cross any OLDER visible pipe it does not attach to
        // or depend on.
        if (d != null && store != null && d.kind == CableData.KindPipe && d.crossings != 0)
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                CableData other = store.items[i];
                if (other == null || ReferenceEquals(other, d) || other.kind != CableData.KindPipe) continue;
                // Only OLDER pipes (lower uid) are crossing targets. Two pipes therefore never use
                // each other's routes, which would make each route depend on the other.
                if (other.uid >= d.uid || other.Count < other.MinDots || !other.show) continue;
                // A pipe that hangs on the other, or that the other hangs on, is left out so
                // routing never loops back into its own chain.
                if (d.AttachesTo(other.uid) || store.DependsOn(other, d)) continue;
                CableRoute route = GetRoute(other);
                if (route != null) ctx.crossTargets.Add(route);
            }
        }
        return ctx;
    }

    /// <summary>Route of the host run with this uid, bounded by maxAttachDepth.</summary>
    private CableRoute HostRoute(int uid)
    {
        // Host routes call GetRoute, which builds a context that can call HostRoute again. The
        // depth cap ends that recursion, and a lookup past the cap acts as if the host were
        // missing.
        if (store == null || hostDepth >= maxAttachDepth) return null;
        CableData host = store.Find(uid);
        if (host == null) return null;
        hostDepth++;
        // The finally keeps hostDepth balanced even when routing throws, so one failure does not
        // leave later lookups capped too early.
        try
        {
            return GetRoute(host);
        }
        finally
        {
            hostDepth--;
        }
    }

    private CableData HostData(int uid)
    {
        if (store == null) return null;
        return store.Find(uid);
    }

    /// <summary>Cached route or, if none/stale, a fresh one.</summary>
    public CableRoute GetRoute(CableData d)
    {
        if (d == null) return null;
        Transform root = ModelRoot();
        if (root == null) return null;
        Matrix4x4 matrix = root.localToWorldMatrix;
        RouteEntry entry;
        // A cached route is reused only while both the run's revision and the model's transform
        // match. Moving or scaling the model reroutes every run on its next lookup.
        if (routed.TryGetValue(d, out entry) && entry.route != null && entry.revision == d.revision
            && entry.matrix == matrix) return entry.route;
        // The entry is stored before routing, so an entry with a null route may exist while
        // routing runs; the reuse test above rejects it.
        if (entry == null) { entry = new RouteEntry(); routed[d] = entry; }
        entry.route = CableRouter.Route(d, root, MakeContext(d), HostData);
        entry.revision = d.revision;
        entry.matrix = matrix;
        // Attached dots follow their host: sync the run's stored dots to where the
        // route put them.
        for (int i = 0; i < d.Count && i < entry.route.dotWorld.Count; i++)
        {
            if (d.IsAttached(i))
                d.dots.points[i] = ToLocal(root, entry.route.dotWorld[i]);
        }
        routesThisSession++;
        lastRoute = (string.IsNullOrEmpty(entry.route.problem) ? entry.route.note : "problem: " + entry.route.problem)
            + ", " + entry.route.strands.Count + " tubes, " + entry.route.SegmentCount() + " segments, "
            + entry.route.rays + " rays, " + entry.route.ms.ToString("0.0") + " ms";
        return entry.route;
    }

    // ---------------------------------------------------------------- input

    private void HandlePointer(Camera cam, Transform root)
    {
        if (!PointerInput.HasDevice()) return;
        Vector2 pos = PointerInput.Position();
        cursorScreen = pos;
        Vector3 wp, wn;
        cursorOnModel = Raycast(cam, pos, out wp, out wn);
        floatCursor = !cursorOnModel && RibbonPathAirDot.CtrlHeld();
        UpdateHover(cam, pos);

        bool navigating = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering
            || orbitCamera.paintSuppressedByNav);
        Mouse mouse = Mouse.current;
        if (mouse != null)
        {
            // A RIGHT-click finishes the run being placed.  It cancels the instant the
            // pointer moves past the click dead zone.
            if (mouse.rightButton.wasPressedThisFrame)
            {
                // The right press arms only while placing and off the UI, so a right-click on
                // panels never finishes the run.
                rightArmed = placing && !IsPointerOverUI(pos);
                rightPressScreen = pos;
            }
            // Moving past finishClickPixels disarms the right press for good, so a right-drag
            // (such as camera navigation) never ends the run.
            if (rightArmed && (pos - rightPressScreen).magnitude > finishClickPixels) rightArmed = false;
            if (mouse.rightButton.wasReleasedThisFrame)
            {
                bool fire = rightArmed && placing;
                rightArmed = false;
                if (fire)
                {
                    FinishPlacing();
                    pressLive = false;
                    dragKind = DragNone;
                    return;
                }
            }
        }
        if (PointerInput.WasPressedThisFrame())
        {
            // Every new press clears the state of the previous gesture before any early return, so
            // an ignored press cannot inherit a stale drag.
            pressLive = false;
            offModelArmed = false;
            floatArmed = false;
            dragKind = DragNone;
            dragPlaneSet = false;
            // Navigation, UI, the camera's special area and the navigation modifier all leave
            // pressLive false, so the release that follows does nothing.
            if (navigating || IsPointerOverUI(pos) || (orbitCamera != null && orbitCamera.IsInMagicArea(pos))
                || PointerInput.NavModifierHeld()) return;
            if (LookColorPicker.ConsumePress(pos)) return;
            BlurTextField();
            pressLive = true;
            pressScreen = pos;
            OnPress(cam, root, pos);
            return;
        }
        if (!pressLive) return;
        if (PointerInput.IsPressed())
        {
            OnDrag(cam, root, pos);
            return;
        }
        // This is the release path: pressLive is set and the button is no longer down.
        pressLive = false;
        if (floatArmed)
        {
            floatArmed = false;
            // A Ctrl press counts as a click only within the dead zone. A dragged Ctrl press falls
            // through and places nothing.
            if ((pos - pressScreen).magnitude <= finishClickPixels)
            {
                PlaceFloatingDot(cam, root, pos);
                dragKind = DragNone;
                dragDot = -1;
                if (optionBar != null) optionBar.SyncFromTool();
                return;
            }
        }
        // A dead-zone click off the model while placing ends the run.  A drag off the
        // model stays inert.
        if (offModelArmed)
        {
            offModelArmed = false;
            // A click off the model finishes the run only if it stays within the dead zone. A drag
            // that starts there is treated as a look-around, not as finishing.
            if (placing && (pos - pressScreen).magnitude <= finishClickPixels)
            {
                FinishPlacing();
                dragKind = DragNone;
                dragDot = -1;
                return;
            }
        }
        dragKind = DragNone;
        dragDot = -1;
        if (optionBar != null) optionBar.SyncFromTool();
    }

    private void UpdateHover(Camera cam, Vector2 pos)
    {
        hoverHost = false;
        // Host hover is computed only when a host pick can matter: while placing, dragging a dot,
        // or holding Shift to branch.
        if (!((placing && selected != null) || dragKind == DragDot || ShiftHeld())) return;
        CableData host;
        float frac;
        Vector3 wp;
        // While placing or dragging, the open run is excluded so it cannot host itself. When
        // branching, every run is a candidate.
        CableData openRun = placing || dragKind == DragDot ? selected : null;
        if (PickHost(cam, pos, openRun, out host, out frac, out wp))
        {
            hoverHost = true;
            hoverHostWorld = wp;
        }
    }

    /// <summary>
    /// One press.  While placing: the last dot finishes, another dot is grabbed, another
    /// run's body takes a dot attached to it, the model takes a new dot, and off the
    /// model a click finishes (or, with Ctrl, places a floating dot).  Otherwise Shift on
    /// a run branches a new run off it, the selected run's dots and line take the press,
    /// another run is selected, and empty model starts a new run.
    /// </summary>
    private void OnPress(Camera cam, Transform root, Vector2 pos)
    {
        Vector3 wp, wn;
        bool hitModel = Raycast(cam, pos, out wp, out wn);

        CableData host;
        float frac;
        Vector3 joinWp;

        if (placing && selected != null)
        {
            int clicked = PickDot(cam, root, selected, pos);
            // Clicking the LAST dot again is the "finish" click: enough dots is enough.
            if (clicked >= 0 && selected.Count >= selected.MinDots && clicked == selected.Count - 1)
            {
                FinishPlacing();
                pressLive = false;
                return;
            }
            if (clicked >= 0)
            {
                BeginDotDrag(clicked);
                return;
            }
            // Shift snaps the new dot's angle from the last dot, if the snapped point
            // still lands on the model or a host.
            Vector2 snappedTarget = pos;
            if (SnapToAnchor(cam, root, selected, selected.Count - 1, ref snappedTarget))
            {
                Vector2 snappedPos = snappedTarget;
                Vector3 swp, swn;
                CableData sh;
                float sf;
                Vector3 sj;
                // The snapped point is used only if it still lands on the model or a host.
                // Otherwise the unsnapped pointer stays, so a snap never turns into a finish click
                // off the model.
                if (Raycast(cam, snappedPos, out swp, out swn) || PickHost(cam, snappedPos, selected, out sh, out sf, out sj))
                {
                    pos = snappedPos;
                    // The raycast is redone at the snapped position so the dot gets that spot's
                    // surface point and normal.
                    hitModel = Raycast(cam, pos, out wp, out wn);
                }
            }
            if (PickHost(cam, pos, selected, out host, out frac, out joinWp))
            {
                // Eligible host pipe or cable: the new dot attaches to it.
                selected.AddDot(ToLocal(root, joinWp), Vector3.up, false, host.uid, frac);
                selectedDot = selected.Count - 1;
                dragKind = DragDot;
                dragDot = selectedDot;
                Edited(selected);
                if (hoverJoint) Say("Cable & Pipe: dot " + selected.Count + " joins the END of " + MeshName(host) + " - finish here for an end joint (a coupling), or keep clicking.");
                else Say("Cable & Pipe: dot " + selected.Count + " sits on " + MeshName(host) + " - " + (selected.kind == CableData.KindPipe ? "a cross (or a tee if you finish here)." : "the cable hangs over it (or bands onto it if you finish here)."));
                return;
            }
            if (!hitModel)
            {
                if (RibbonPathAirDot.CtrlHeld())
                    floatArmed = true; // off-model + Ctrl: floating-dot intent
                else
                    offModelArmed = true; // a tap away from the model finishes the run
                dragKind = DragNone;
                return;
            }
            selected.AddDot(ToLocal(root, wp), ToLocalDir(root, wn), false, 0, 0f);
            selectedDot = selected.Count - 1;
            dragKind = DragDot;
            dragDot = selectedDot;
            Edited(selected);
            SayPlacing(selected);
            return;
        }

        // A NEW run that branches off an existing one (Shift).
        if (ShiftHeld() && !PressOnAnyDot(cam, root, pos) && PickHost(cam, pos, null, out host, out frac, out joinWp))
        {
            StartNew(root, joinWp, Vector3.up, false, host.uid, frac);
            if (hoverJoint) Say("Cable & Pipe: new pipe joined to the END of " + MeshName(host) + " (a coupling). Click where it goes.");
            else Say("Cable & Pipe: new " + CableData.KindName(next.kind) + " branching off " + MeshName(host) + ". Click where it goes; click another pipe to join it there.");
            return;
        }

        // Editing a run: its dots and its line take this press.
        if (selected != null)
        {
            int clicked = PickDot(cam, root, selected, pos);
            if (clicked >= 0)
            {
                BeginDotDrag(clicked);
                return;
            }
            int seg;
            float t;
            Vector3 world;
            if (PickBody(cam, selected, pos, out seg, out t, out world))
            {
                InsertDotAt(root, selected, seg, world);
                return;
            }
        }

        // Another existing run: switching wins over starting a new one.
        if (store != null)
        {
            // Runs are walked newest first, so where runs overlap the most recently added one is
            // picked.
            for (int i = store.items.Count - 1; i >= 0; i--)
            {
                CableData d = store.items[i];
                if (d == null || ReferenceEquals(d, selected)) continue;
                int dot = PickDot(cam, root, d, pos);
                int seg;
                float t;
                Vector3 world;
                bool body = dot < 0 && PickBody(cam, d, pos, out seg, out t, out world);
                if (dot >= 0 || body)
                {
                    Select(d);
                    if (dot >= 0) { BeginDotDrag(dot); return; }
                    // Selecting by body does not start a drag; clearing pressLive makes the
                    // release a no-op.
                    pressLive = false;
                    return;
                }
            }
        }

        // Empty space: a Ctrl-click off the model with nothing selected starts a
        // floating run on release; a click on the model deselects, or starts a run.
        if (!hitModel)
        {
            if (selected == null && RibbonPathAirDot.CtrlHeld())
                floatArmed = true;
            dragKind = DragNone;
            // Off the model, a press stays live only to carry the floating-dot intent until
            // release.
            pressLive = floatArmed;
            return;
        }
        if (selected != null)
        {
            Select(null);
            pressLive = false;
            return;
        }
        StartNew(root, wp, wn, false, 0, 0f);
    }

    /// <summary>Does this press land on ANY run's dot?</summary>
    private bool PressOnAnyDot(Camera cam, Transform root, Vector2 pos)
    {
        if (store == null) return false;
        for (int i = 0; i < store.items.Count; i++)
        {
            if (store.items[i] != null && PickDot(cam, root, store.items[i], pos) >= 0) return true;
        }
        return false;
    }

    /// <summary>Drop a splice dot onto the line where it was grabbed.</summary>
    private void InsertDotAt(Transform root, CableData d, int seg, Vector3 world)
    {
        CableRoute route = GetRoute(d);
        // This is the fallback when no route exists yet: the new dot goes just before the final
        // dot.
        int insert = d.Count - 1; // never ahead of the final dot
        if (route != null)
        {
            // Inserts go before the first dot whose axis index lies past the clicked segment,
            // keeping the dot order along the line. Dot 0 is never displaced.
            for (int i = 1; i < d.Count && i < route.dotAxis.Count; i++)
            {
                if (route.dotAxis[i] > seg) { insert = i; break; }
            }
        }
        // The clamp keeps the new dot strictly between the first and last dots, so a click on the
        // line never moves either end.
        insert = Mathf.Clamp(insert, 1, d.Count - 1);
        d.InsertDot(insert, ToLocal(root, world), Vector3.up, true);
        selectedDot = insert;
        dragKind = DragDot;
        dragDot = insert;
        Edited(d);
        Say("Cable & Pipe: dot added - drag it to shape the run (onto the model, into the air, or onto another pipe).");
    }

    private void SayPlacing(CableData d)
    {
        if (d.Count < 2)
        {
            Say("Cable & Pipe: first dot. Click where the " + CableData.KindName(d.kind) + " goes next; Ctrl+click off the model for a dot in the air, click another pipe to join it.");
            return;
        }
        if (d.kind == CableData.KindPipe)
        {
            Say("Cable & Pipe: the pipe runs straight dot to dot and bends round each one. Hold Shift to snap the angle to 15 degree steps. Keep clicking, or click the last dot / press Enter to finish.");
            return;
        }
        Say("Cable & Pipe: the cable sags between the dots and plugs into the model at its ends. Keep clicking, or click the last dot / press Enter to finish.");
    }

    /// <summary>
    /// Floating dot from a click that began off the model with Ctrl held, placed by
    /// RibbonPathAirDot.  Joins the open run or starts the next run already floating.
    /// </summary>
    private void PlaceFloatingDot(Camera cam, Transform root, Vector2 pos)
    {
        if (cam == null || root == null) return;
        bool useRef = false;
        Vector3 refPoint = Vector3.zero;
        Vector3 refNormal = Vector3.up;
        // While placing, the open run's LAST dot is the reference and the Shift-snap anchor.
        if (placing && selected != null && selected.Count > 0)
        {
            useRef = RefDot(root, selected, selected.Count - 1, out refPoint, out refNormal);
            // The floating dot's Shift-snap anchor is the open run's last dot, the same anchor
            // clicks on the surface use.
            SnapToAnchor(cam, root, selected, selected.Count - 1, ref pos);
        }
        Vector3 wp, wn;
        if (!RibbonPathAirDot.Place(cam, pos, Raycast, root, useRef, refPoint, refNormal, out wp, out wn)) return;

        if (placing && selected != null)
        {
            selected.AddDot(ToLocal(root, wp), ToLocalDir(root, wn), true, 0, 0f);
            selectedDot = selected.Count - 1;
            Edited(selected);
            Say("Cable & Pipe: floating dot placed in the air. Keep clicking; click the last dot or press Enter to finish.");
        }
        else
        {
            StartNew(root, wp, wn, true, 0, 0f);
            Say("Cable & Pipe: first dot placed in the air. Click the model (or Ctrl+click the air) for the next.");
        }
    }

    /// <summary>
    /// Shift-snap for a pipe dot: the screen angle from the anchor dot snaps to the
    /// angle grid.  Cables do not snap.  Returns true when pos was moved.
    /// </summary>
    private bool SnapToAnchor(Camera cam, Transform root, CableData d, int anchorIndex, ref Vector2 pos)
    {
        if (angleSnap == null || !ShiftHeld() || cam == null || d == null) return false;
        // Pipes run straight between dots, so a screen angle from the anchor matches the drawn
        // line.
        if (d.kind != CableData.KindPipe) return false; // cables sag: their dot height is not where the line runs
        if (anchorIndex < 0 || anchorIndex >= d.Count) return false;
        CableRoute route = GetRoute(d);
        Vector3 anchorWorld = route != null && anchorIndex < route.dotWorld.Count
            ? route.dotWorld[anchorIndex]
            : NotesProjection.ModelLocalToWorld(root, d.dots.points[anchorIndex]);
        Vector3 anchorScreen = cam.WorldToScreenPoint(anchorWorld);
        // An anchor behind the camera has no usable screen position, so no snap happens.
        if (anchorScreen.z <= 0f) return false;
        Vector2 snapped = angleSnap.Snap(new Vector2(anchorScreen.x, anchorScreen.y), pos);
        // When the snapper leaves the point unchanged, pos is not touched and the result is false.
        if (!angleSnap.lastSnapped) return false;
        pos = snapped;
        return true;
    }

    private bool RefDot(Transform root, CableData d, int index, out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero;
        normal = Vector3.up;
        if (d == null || index < 0 || index >= d.Count) return false;
        world = NotesProjection.ModelLocalToWorld(root, d.dots.points[index]);
        Vector3 n = root.TransformDirection(index < d.dots.normals.Count ? d.dots.normals[index] : Vector3.up);
        // A normal of zero length falls back to world up.
        normal = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        return true;
    }

    private void OnDrag(Camera cam, Transform root, Vector2 pos)
    {
        if (dragKind != DragDot) return;
        if (selected == null || dragDot < 0 || dragDot >= selected.Count) return;
        // This pads the attach lists to the dot count before the attachUid and attachAt indexes
        // below use dragDot.
        selected.PadAttach();
        // Shift-snap anchors to the NEIGHBOR dot (the one before the dot moving).
        SnapToAnchor(cam, root, selected, dragDot > 0 ? dragDot - 1 : dragDot + 1, ref pos);
        // Off the model the dot moves in the depth it had at mouse-down.
        if (!dragPlaneSet)
        {
            dragPlaneWorld = DotWorld(root, selected, dragDot);
            dragPlaneSet = true;
        }
        // Dragging ONTO another run attaches this dot to it.
        CableData host;
        float hostFrac;
        Vector3 hostWorld;
        if (PickHost(cam, pos, selected, out host, out hostFrac, out hostWorld))
        {
            dragPlaneWorld = hostWorld;
            // The drag re-enters this branch every frame while over the same host. When the
            // attachment is unchanged to within 1e-5, the early return skips marking the run
            // edited, so no rebuild happens.
            if (selected.attachUid[dragDot] == host.uid
                && Mathf.Abs(selected.attachAt[dragDot] - hostFrac) < 1e-05f) return;
            selected.dots.SetPoint(dragDot, ToLocal(root, hostWorld), Vector3.up, false);
            selected.attachUid[dragDot] = host.uid;
            selected.attachAt[dragDot] = hostFrac;
            Edited(selected);
            return;
        }
        Vector3 wp, wn;
        bool modelSurface = Raycast(cam, pos, out wp, out wn);
        // While over the surface the plane follows the hit point. Sliding off the model continues
        // at the depth of the last surface point.
        if (modelSurface) dragPlaneWorld = wp;
        else
        {
            if (!OnDragPlane(cam, pos, dragPlaneWorld, out wp)) return;
            wn = root.TransformDirection(dragDot < selected.dots.normals.Count
                ? selected.dots.normals[dragDot] : Vector3.up);
            // A stored normal of zero length falls back to facing the camera, so Normalize never
            // runs on a zero vector.
            if (wn.sqrMagnitude < 1e-12f) wn = -cam.transform.forward;
            wn.Normalize();
        }
        Vector3 local = ToLocal(root, wp);
        if (!selected.IsAttached(dragDot))
        {
            // An unattached dot that has not moved does not bump the revision, so holding the
            // mouse still causes no rebuilds. An attached dot always continues, because it must be
            // detached.
            if ((local - selected.dots.points[dragDot]).sqrMagnitude < 1e-14f) return;
        }
        selected.Detach(dragDot);
        // Off the model, the point floats where the ray crosses the drag plane.
        selected.dots.SetPoint(dragDot, local, ToLocalDir(root, wn), !modelSurface);
        Edited(selected);
    }

    /// <summary>World position of run d's dot i, from its route when there is one.</summary>
    private Vector3 DotWorld(Transform root, CableData d, int i)
    {
        CableRoute route = GetRoute(d);
        if (route != null && i >= 0 && i < route.dotWorld.Count)
            return route.dotWorld[i];
        return NotesProjection.ModelLocalToWorld(root, d.dots.points[i]);
    }

    /// <summary>
    /// Project the screen point onto the plane through `point` facing the camera.
    /// </summary>
    public static bool OnDragPlane(Camera cam, Vector2 screen, Vector3 point, out Vector3 at)
    {
        at = point;
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screen);
        Vector3 normal = cam.transform.forward;
        float denom = Vector3.Dot(ray.direction, normal);
        // A ray nearly parallel to the plane has no usable crossing (denom about 0), and t <= 0
        // means the plane is behind the camera. Either way, `at` keeps the plane point and the
        // result is false.
        if (Mathf.Abs(denom) < 1e-5f) return false;
        float t = Vector3.Dot(point - ray.origin, normal) / denom;
        if (t <= 0f) return false;
        at = ray.origin + ray.direction * t;
        return true;
    }

    /// <summary>
    /// Start a new run from the defaults with its first dot.  hostUid/at optionally
    /// attach that dot to another run at that fraction of its length.
    /// </summary>
    private void StartNew(Transform root, Vector3 wp, Vector3 wn, bool floating, int hostUid, float at)
    {
        CableData d = next.Clone();
        // uid 0 marks the clone as new; the store gives it its own identity on Add.
        d.uid = 0; // new identity
        // The clone starts with fresh dots and attachment lists, so the new run never shares lists
        // with the defaults object.
        d.dots = new RibbonPathData();
        d.attachUid = new List<int>();
        d.attachAt = new List<float>();
        d.name = "";
        // Each placement gets its own seed.
        d.seed = UnityEngine.Random.Range(1, int.MaxValue);
        d.AddDot(ToLocal(root, wp), ToLocalDir(root, wn), floating, hostUid, at);
        if (store != null) store.Add(d);
        selected = d;
        selectedDot = 0;
        placing = true;
        // A run started floating or on a host is not dragged on its first press. A surface start
        // drags its first dot while the button stays down.
        dragKind = floating || hostUid != 0 ? DragNone : DragDot;
        dragDot = dragKind == DragDot ? 0 : -1;
        if (optionBar != null) optionBar.SyncFromTool();
        if (hostUid == 0) SayPlacing(d);
    }

    public void Select(CableData d)
    {
        // Switching away from an open run finishes it first. A run with too few dots is dropped
        // there.
        if (placing && !ReferenceEquals(d, selected)) FinishPlacing();
        selected = d;
        selectedDot = -1;
        // The bar follows the selection: the defaults become a copy of the selected run
        // without its dots, attachments, identity or name.
        if (d != null)
        {
            // next becomes a copy rather than the run itself. Bar edits then reach the run only
            // through Apply, and the next run still copies every knob.
            CableData sync = d.Clone();
            sync.uid = 0;
            sync.dots = new RibbonPathData();
            sync.attachUid = new List<int>();
            sync.attachAt = new List<float>();
            sync.name = "";
            next = sync;
        }
        if (optionBar != null) optionBar.SyncFromTool();
        if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Refresh();
        if (d != null)
            Say("Cable & Pipe: " + MeshName(d) + " selected. Drag dots to reshape it, click its line to add a dot, Delete removes a dot; the bar sets size and " + (d.kind == CableData.KindPipe ? "bend" : "sag") + "; More... has pattern, color and the rest.");
    }

    private void BeginDotDrag(int dot)
    {
        dragKind = DragDot;
        dragDot = dot;
        selectedDot = dot;
    }

    // ------------------------------------------------------------- picking

    /// <summary>The shared dot-visibility helper, looked up on first use.</summary>
    public PathPointVisibility Visibility()
    {
        if (pointVisibility == null) pointVisibility = PathPointVisibility.Find(submeshVisibility);
        return pointVisibility;
    }

    /// <summary>
    /// Is run d's dot i recognizable from this camera?  Attached dots are always pickable,
    /// the rest follow the shared visibility rule.
    /// </summary>
    public bool DotVisible(Camera cam, Transform root, CableData d, int i)
    {
        if (d == null || i < 0 || i >= d.Count) return false;
        // Attached dots sit on a host run rather than the model surface, so the surface visibility
        // rule is not applied to them.
        if (d.IsAttached(i)) return true;
        RibbonPathData dots = d.dots;
        Vector3 normal = i < dots.normals.Count ? dots.normals[i] : Vector3.zero;
        return Visibility().IsDotVisible(cam, root, dots.points[i], normal, dots.IsFloating(i));
    }

    /// <summary>Press-time orbit guard: does a dot or body line of any run lie under the pointer?
    /// Empty model surface keeps the drag for orbit.</summary>
    public bool ClaimsPress(Vector2 pos)
    {
        if (!active || store == null) return false;
        if (PointerInput.NavModifierHeld() || IsPointerOverUI(pos)) return false;
        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        if (cam == null || root == null) return false;
        for (int i = 0; i < store.items.Count; i++)
        {
            CableData d = store.items[i];
            if (d == null) continue;
            if (PickDot(cam, root, d, pos) >= 0) return true;
            int seg;
            float t;
            Vector3 world;
            if (PickBody(cam, d, pos, out seg, out t, out world)) return true;
        }
        return false;
    }

    /// <summary>
    /// Dot pick on a run's rendered route: nearest visible dot within dotPickPixels.
    /// </summary>
    public int PickDot(Camera cam, Transform root, CableData d, Vector2 pos)
    {
        if (d == null) return -1;
        CableRoute route = GetRoute(d);
        int best = -1;
        float bestPixels = dotPickPixels;
        for (int i = 0; i < d.Count; i++)
        {
            Vector3 wp = route != null && i < route.dotWorld.Count
                ? route.dotWorld[i]
                : NotesProjection.ModelLocalToWorld(root, d.dots.points[i]);
            Vector3 screen = cam.WorldToScreenPoint(wp);
            if (screen.z <= 0f) continue;
            float p = (new Vector2(screen.x, screen.y) - pos).magnitude;
            // The distance check runs first, so the visibility test only runs for dots already
            // closer than the current best.
            if (p < bestPixels && DotVisible(cam, root, d, i)) // hidden dots are withheld
            {
                bestPixels = p;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Nearest point on the run's line: the clicked segment, the 0..1 along it, and the
    /// world point there.  The hit width follows the drawn radius plus bodyPickPixels.
    /// </summary>
    public bool PickBody(Camera cam, CableData d, Vector2 pos, out int seg, out float t, out Vector3 world)
    {
        seg = -1;
        t = 0f;
        world = Vector3.zero;
        CableRoute route = GetRoute(d);
        if (route == null || route.axis.Count < 2 || cam == null) return false;
        float bestPixels = float.MaxValue;
        Vector3 prev = cam.WorldToScreenPoint(route.axis[0]);
        for (int i = 1; i < route.axis.Count; i++)
        {
            Vector3 cur = cam.WorldToScreenPoint(route.axis[i]);
            // Segments with either end behind the camera are skipped, because their screen
            // projection is not usable.
            if (prev.z > 0f && cur.z > 0f)
            {
                Vector2 a = new Vector2(prev.x, prev.y);
                Vector2 ab = new Vector2(cur.x, cur.y) - a;
                float len2 = ab.sqrMagnitude;
                // u is the clamped projection onto the screen segment. A segment that has
                // collapsed to a point uses its start.
                float u = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(pos - a, ab) / len2) : 0f;
                float p = (pos - (a + ab * u)).magnitude;
                // The world point interpolates with the screen-space u. This is an approximation
                // under perspective, fine for picking.
                Vector3 w = Vector3.Lerp(route.axis[i - 1], route.axis[i], u);
                float threshold = bodyPickPixels + RadiusPixels(cam, w, route.radius);
                if (p < threshold && p < bestPixels)
                {
                    bestPixels = p;
                    seg = i - 1;
                    t = u;
                    world = w;
                }
            }
            prev = cur;
        }
        return seg >= 0;
    }

    /// <summary>
    /// Nearest run BODY under the pointer (skipping the excluded run and anything that
    /// depends on it).  Used to pick the host for an attach and for branching a new run
    /// off another.
    /// </summary>
    public bool PickHost(Camera cam, Vector2 pos, CableData exclude, out CableData host, out float frac, out Vector3 world)
    {
        host = null;
        frac = 0f;
        world = Vector3.zero;
        if (store == null || cam == null) return false;
        float best = float.MaxValue;
        for (int i = 0; i < store.items.Count; i++)
        {
            CableData d = store.items[i];
            if (d == null || ReferenceEquals(d, exclude) || d.Count < d.MinDots) continue;
            if (exclude != null && store.DependsOn(d, exclude)) continue;
            int seg;
            float t;
            Vector3 w;
            if (PickBody(cam, d, pos, out seg, out t, out w))
            {
                Vector3 screen = cam.WorldToScreenPoint(w);
                float p = (new Vector2(screen.x, screen.y) - pos).magnitude;
                if (p < best)
                {
                    best = p;
                    host = d;
                    world = w;
                    // The fraction is taken along the host's whole route, not its segment, so an
                    // attachment stays put when the host gains or loses axis points. For example,
                    // seg 3 with t 0.5 on an evenly sampled ten-segment axis gives about 0.35.
                    frac = GetRoute(d).FractionAt(seg, t);
                }
            }
        }
        hoverJoint = false;
        // A pipe end in hand snaps onto the host's END when close enough.
        if (host != null && WantsEndJoint(exclude)) SnapToJoint(cam, host, ref frac, ref world);
        return host != null;
    }

    /// <summary>
    /// Can the dot in hand take an end joint?  Only pipes, and while dragging only an
    /// end dot.
    /// </summary>
    private bool WantsEndJoint(CableData child)
    {
        if ((child != null ? child.kind : next.kind) != CableData.KindPipe) return false;
        // True when no dot is being dragged (placing a new dot or branching), or while placing, or
        // when the dragged dot is the run's first or last; a dragged inner dot never snaps to a
        // host's end.
        return !(dragKind == DragDot && child != null && dragDot >= 0) || placing
            || child.IsEnd(dragDot);
    }

    /// <summary>
    /// Snap (frac, world) to host's near END when within the joint magnets; sets hoverJoint.
    /// Ends that already carry a joint are skipped.
    /// </summary>
    private void SnapToJoint(Camera cam, CableData host, ref float frac, ref Vector3 world)
    {
        if (host == null || host.kind != CableData.KindPipe) return;
        CableRoute route = GetRoute(host);
        if (route == null || route.axis.Count < 2) return;
        Vector2 sp = cam.WorldToScreenPoint(world);
        for (int e = 0; e < 2; e++)
        {
            Vector3 ePt = e == 0 ? route.axis[0] : route.axis[route.axis.Count - 1];
            int dotIdx = e == 0 ? 0 : host.Count - 1;
            // An end already used as an end joint is skipped, so at most one run joins each end of
            // a pipe.
            if (host.IsEndJoint(dotIdx)) continue;
            float dReal = (ePt - world).magnitude;
            Vector3 esp = cam.WorldToScreenPoint(ePt);
            // The world-space test makes a fat pipe snap from farther away. With radius 0.05 and
            // jointSnapRadii 4, any point within 0.2 units of the end snaps.
            bool hitModel = dReal <= jointSnapRadii * route.radius;
            // The pixel test keeps a thin or distant pipe reachable. An end behind the camera (z
            // <= 0) never passes it.
            bool hitPixels = esp.z > 0f && (new Vector2(esp.x, esp.y) - sp).magnitude <= jointSnapPixels;
            if (hitModel || hitPixels)
            {
                // Snapping sets frac to exactly 0 or 1, the two values the end-joint check in
                // MakeContext reads back.
                frac = e == 0 ? 0f : 1f;
                world = ePt;
                hoverJoint = true;
                return;
            }
        }
    }

    public static float RadiusPixels(Camera cam, Vector3 world, float radius)
    {
        if (cam == null) return 0f;
        // In orthographic view, orthographicSize is half the view height in world units. For
        // example, radius 0.1 with size 5 and 1000 px height gives 10 px.
        if (cam.orthographic) return radius / Mathf.Max(1e-6f, cam.orthographicSize) * cam.pixelHeight * 0.5f;
        float depth = Vector3.Dot(world - cam.transform.position, cam.transform.forward);
        // Points at or behind the camera plane get no radius allowance.
        if (depth <= 1e-6f) return 0f;
        // In perspective, half is half the view height at this depth. At depth 10 with a 60 degree
        // field of view it is about 5.77, so radius 0.1 at 1000 px is about 8.7 px.
        float half = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * depth;
        return radius / Mathf.Max(1e-6f, half) * cam.pixelHeight * 0.5f;
    }

    public static bool ShiftHeld()
    {
        Keyboard kb = Keyboard.current;
        return kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
    }

    // ------------------------------------------------------------ the world

    public Camera ResolveCamera()
    {
        if (viewCamera != null) return viewCamera;
        // The camera is cached after the first lookup. Later camera changes need viewCamera to be
        // reset.
        if (orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    /// <summary>The model holder - the same parent for runs and meshes alike.</summary>
    public Transform ModelRoot()
    {
        if (modelImporter != null && modelImporter.currentModel != null) return modelImporter.currentModel.transform;
        return null;
    }

    /// <summary>Ray from the screen point onto the visible model surface.</summary>
    public bool Raycast(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero;
        normal = Vector3.up;
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screen);
        int mask = OrientationGizmo.PaintRaycastMask();
        RaycastHit hit;
        // The visibility controller ray ignores hidden submeshes; without it, any collider in the
        // mask counts.
        bool hitAny = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, float.PositiveInfinity, mask, out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, mask);
        if (!hitAny) return false;
        world = hit.point;
        normal = hit.normal;
        return true;
    }

    private static Vector3 ToLocal(Transform root, Vector3 world)
    {
        return NotesProjection.WorldToModelLocal(root, world);
    }

    private static Vector3 ToLocalDir(Transform root, Vector3 worldNormal)
    {
        if (root == null) return worldNormal;
        Vector3 local = root.InverseTransformDirection(worldNormal);
        return local.sqrMagnitude > 1e-12f ? local.normalized : Vector3.up;
    }

    // ------------------------------------------------------------------ UI

    public bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // UI Toolkit panels count y from the top, while Input System positions count from the
        // bottom, hence the flip.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    public bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        FocusController focus = uiDocument.rootVisualElement.focusController;
        if (focus == null) return false;
        // Focus can rest on a child inside a TextField, so the parents are walked up.
        for (VisualElement e = focus.focusedElement as VisualElement; e != null; e = e.parent)
        {
            if (e is TextField) return true;
        }
        return false;
    }

    public void BlurTextField()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        FocusController focus = uiDocument.rootVisualElement.focusController;
        if (focus == null) return;
        Focusable focused = focus.focusedElement;
        if (focused != null && TextFieldHasFocus()) focused.Blur();
    }

    public void Say(string msg)
    {
        lastSaid = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
