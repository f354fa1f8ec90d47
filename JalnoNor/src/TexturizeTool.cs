using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Texturize: lay a height-map image onto the surface of the model as real
/// geometry. The relief is written as new vertex positions, so it prints,
/// exports and relights like modelled detail.
///
/// The 2D height map and its options live in the top bar (TexturizeOptionBar)
/// while the tool is active; the options panel is closed when it is turned off.
///
/// Workflow: choose a Height Map, click a part - or Shift+click to add on top
/// of the current relief - and the tool casts through the visible surfaces and
/// texturizes the part you point at. Change a setting and press Apply (or click
/// again) to redo it from the last clean snapshot instead of layering another
/// texture on top; Ctrl+Z / Ctrl+Y carries the mesh through the undo journal;
/// ghosted and hidden / locked faces are carried over and left alone.
/// </summary>
public class TexturizeTool : MonoBehaviour
{
    // --- wiring ---

    public AppManager appManager;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    /// <summary>The model tool whose ghoster, paint engine and project manager
    /// Texturize shares.</summary>
    public DecimateBrushTool polyShave;
    public TexturizeSettings settings;
    public TexturizeOptionBar optionBar;
    public TexturizeOptionsPanel optionsPanel;
    public TaskProgressWindow progress;
    public TexturizeCoverageReader coverageReader;

    /// <summary>Is the Texturize tool currently on?</summary>
    public bool active;

    /// <summary>How many texturize runs happened this session.</summary>
    public int runs;
    /// <summary>The part the last run changed.</summary>
    public MeshFilter lastPart;
    public int lastTrisBefore, lastTrisAfter, lastVertsAfter;
    public float lastMs;
    public bool lastReplaced;
    /// <summary>World width of the model's longest axis at the last run.</summary>
    public float lastSizeWorld;
    public float lastDepthWorld, lastEdgeWorld;
    /// <summary>The job that just finished (refusal reason or its numbers).</summary>
    public TexturizeJob lastJob;
    /// <summary>Was a selection or tape masking the last part?</summary>
    public bool lastCoverage;
    /// <summary>Hidden / locked sub-objects of the last part left alone.</summary>
    public int lastHiddenSubs, lastLockedSubs;
    /// <summary>Ghosted faces of the last part that were left as they were.</summary>
    public int lastGhostTris;
    /// <summary>Frozen faces and points outside the coverage in the last run.</summary>
    public int lastFrozenFaces, lastOutsidePoints;

    // --- progress (TaskProgressWindow / StatusBarController) ---

    /// <summary>Job kind the shared progress window reports.</summary>
    public const string ProgressJob = "texturize";

    /// <summary>One job at a time, app-wide.</summary>
    public bool running;
    public static bool anyRunning;
    public bool windowOpen;
    /// <summary>Name of the part being texturized (status bar / report).</summary>
    public string lastPartName = "";
    public string lastReport = "";
    /// <summary>How long a job may run before the window opens (a quick one never
    /// flashes it).</summary>
    public float windowDelaySeconds = 0.3f;
    /// <summary>How many applied runs keep their own snapshot to revert to.</summary>
    public int maxRecords = 8;

    /// <summary>Applied runs, oldest first.</summary>
    public List<TexturizeRecord> records = new List<TexturizeRecord>();

    /// <summary>The loaded height map, decoded from the chosen image file.</summary>
    public TexturizeHeightMap imageMap;
    public string imageMapPath = "";
    private TexturizeHeightMap blurredMap;
    private int blurredChoice = -99;
    private int blurredRadius = -1;
    private string blurredPath = "";
    private int blurredRevision = -1;

    /// <summary>Bumped whenever the chosen map changes.</summary>
    public int mapRevision;

    /// <summary>Memoized procedural maps (keyed by pattern) - they generate once.</summary>
    private readonly Dictionary<int, TexturizeHeightMap> patternMaps =
        new Dictionary<int, TexturizeHeightMap>();

    // --- the running job ---

    private float runStartTime;
    private MeshFilter runFilter;
    private TexturizeJob runJob;
    private TexturizeMeshSnapshot runBefore;           // the mesh before the run
    private TexturizeMeshSnapshot runSource;           // what the passes read
    private bool runStack;
    private int[][] runGhost;
    private Thread worker;
    private volatile bool workerDone;
    private Exception workerError;

    private void OnDestroy()
    {
        // Setting the cancel flag lets a worker that is still running stop early; the tool will
        // not poll its result after this.
        if (running && runJob != null)
        {
            runJob.cancel = true;
        }
        // anyRunning is static and shared app-wide, so it is cleared when the tool goes away;
        // otherwise it would stay true.
        anyRunning = false;
    }

    // -------------------------------------------------------------------------
    // Active state
    // -------------------------------------------------------------------------

    public void SetActive(bool on)
    {
        active = on;
        if (paintInputBlocker != null)
        {
            paintInputBlocker.texturizeActive = on;
        }
        if (optionBar != null)
        {
            optionBar.SetVisible(on);
        }
        if (!on && optionsPanel != null)
        {
            optionsPanel.Close();
        }
        if (on)
        {
            Say("Texturize: click a part and the height map becomes real bumps on its surface (for printing and export). Change settings and press Apply (or click again) to replace, Shift+click to add on top. Ctrl+Z undoes it.");
        }
    }

    /// <summary>A setting changed: persist it and keep both places that show it
    /// in step (the top bar row, and the panel).</summary>
    public void SettingsChanged()
    {
        if (settings != null)
        {
            settings.Save();
        }
        if (optionBar != null)
        {
            optionBar.SyncFromTool();
        }
        if (optionsPanel != null)
        {
            optionsPanel.Refresh();
        }
    }

    /// <summary>Name of the height map the tool will apply right now.</summary>
    public string MapName()
    {
        if (settings == null)
        {
            return "";
        }
        if (settings.mapChoice == -2)                  // Painted Height
        {
            return "Painted Height";
        }
        if (settings.mapChoice >= 0)
        {
            // The index is clamped so a mapChoice saved by another build cannot run past the names
            // array.
            return TexturizePatterns.Names[Mathf.Clamp(settings.mapChoice, 0,
                TexturizePatterns.Count - 1)];
        }
        return string.IsNullOrEmpty(settings.imagePath)
            ? ""
            : Path.GetFileName(settings.imagePath);
    }

    /// <summary>Use a built-in pattern as the height map.</summary>
    public void UsePattern(int index)
    {
        if (settings == null)
        {
            return;
        }
        settings.mapChoice = Mathf.Clamp(index, 0, TexturizePatterns.Count - 1);
        mapRevision++;
        SettingsChanged();
    }

    /// <summary>True while Painted Height is the chosen map.</summary>
    public bool UsingPaintedHeight
    {
        get { return settings != null && settings.mapChoice == -2; }
    }

    /// <summary>Use the part's own painted (or baked) Height channel.</summary>
    public void UsePaintedHeight()
    {
        if (settings == null)
        {
            return;
        }
        settings.mapChoice = -2;
        mapRevision++;
        SettingsChanged();
        Say("Texturize: Painted Height - click a part and what is in its Height channel (painted or baked) is cut into the mesh. Mid gray stays, lighter rises, darker sinks; Depth is the full range.");
    }

    /// <summary>Use the previously chosen image as the height map - or pop the
    /// chooser when none is chosen / the file is gone.</summary>
    public void UseImage()
    {
        if (settings == null)
        {
            return;
        }
        if (string.IsNullOrEmpty(settings.imagePath) || !File.Exists(settings.imagePath))
        {
            ChooseImage();
            return;
        }
        // -1 marks the image choice, -2 Painted Height, and 0 and above a built-in pattern index.
        settings.mapChoice = -1;                       // image
        mapRevision++;
        SettingsChanged();
    }

    /// <summary>
    /// Open the native file panel for a height map and, on pick, load it and make
    /// it the chosen map (so the next click texturizes with it). Only the path
    /// travels with the settings - the tool keeps the decoded map around.
    /// </summary>
    public void ChooseImage()
    {
        if (settings == null)
        {
            return;
        }
        var filters = ImageFileExtensions.Filters();
        var items = NativeDialogs.OpenFilePanel(
            "Choose a Height Map (light = high, dark = low)",
            ImageDialogFolder.Start(),
            filters,
            false);
        if (items == null || items.Count == 0 || !items[0].HasData)
        {
            return;
        }
        string path = items[0].Name;
        TexturizeHeightMap loaded = LoadImageMap(path);
        if (loaded == null)
        {
            return;
        }
        imageMap = loaded;
        imageMapPath = path;
        settings.imagePath = path;
        settings.mapChoice = -1;
        mapRevision++;
        SettingsChanged();
        Say("Texturize: height map " + Path.GetFileName(path) + " (" + loaded.width + " x "
            + loaded.height + ", gray " + Mathf.RoundToInt(loaded.minValue * 100f) + "% to "
            + Mathf.RoundToInt(loaded.maxValue * 100f) + "%). Click a part to apply it.");
    }

    /// <summary>Decode an image into a height map (null with a popup on failure).</summary>
    private TexturizeHeightMap LoadImageMap(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            ImageLoadAlert.Failure(path, "JalnoNor could not find that height map.");
            return null;
        }
        Texture2D tex = ImageFileLoader.Load(
            path,
            /* gpuReadable */ true,
            /* linear */ false);
        if (tex == null)
        {
            ImageLoadAlert.Failure(path);
            return null;
        }
        TexturizeHeightMap map = TexturizeHeightMap.FromTexture(
            tex, Path.GetFileName(path));
        // The pixels are copied into the height map before this, so the texture is destroyed at
        // once and does not stay in memory.
        Destroy(tex);
        if (map == null)
        {
            ImageLoadAlert.Failure(path,
                "JalnoNor could not read the pixels of that image.");
        }
        return map;
    }

    /// <summary>The unblurred map the tool will apply right now (null = none chosen).</summary>
    public TexturizeHeightMap RawMap()
    {
        if (settings == null)
        {
            return null;
        }
        if (settings.mapChoice == -2)
        {
            return null;                               // read off the clicked part
        }
        if (settings.mapChoice >= 0)
        {
            TexturizeHeightMap made;
            if (!patternMaps.TryGetValue(settings.mapChoice, out made) || made == null)
            {
                // Patterns are generated at 512 px once per index and then reused from the
                // dictionary.
                made = TexturizePatterns.Make(settings.mapChoice, 512);
                patternMaps[settings.mapChoice] = made;
            }
            return made;
        }
        if (string.IsNullOrEmpty(settings.imagePath))
        {
            return null;
        }
        // The file is checked before decoding, so a missing saved path yields null quietly instead
        // of the failure popup LoadImageMap shows.
        if (imageMap == null || imageMapPath != settings.imagePath)
        {
            if (!File.Exists(settings.imagePath))
            {
                return null;
            }
        }
        if (imageMap == null || imageMapPath != settings.imagePath)
        {
            // The image came from a saved settings record - decode it now.
            imageMap = LoadImageMap(settings.imagePath);
            // The path is remembered only on a successful load. A failed decode is retried on the
            // next call.
            imageMapPath = imageMap != null ? settings.imagePath : "";
        }
        return imageMap;
    }

    /// <summary>The (maybe smoothed) map the tool will apply right now, cached
    /// per map and blur setting.</summary>
    public TexturizeHeightMap CurrentMap()
    {
        TexturizeHeightMap map = RawMap();
        if (map == null)
        {
            return null;
        }
        int radius = settings != null ? settings.blurPx : 0;
        string path = settings != null ? (settings.imagePath ?? "") : "";
        // The blurred map is cached per choice and blur radius. The path only matters for an image
        // choice: a pattern index already identifies its map, while image and Painted Height both
        // depend on the file.
        if (blurredMap != null && blurredChoice == settings.mapChoice
            && blurredRadius == radius
            && blurredRevision == mapRevision
            && (settings.mapChoice >= 0 || blurredPath == path))
        {
            return blurredMap;
        }
        // RawMap has returned a non-null map, which means settings is not null, so
        // settings.mapChoice is safe to read here.
        blurredMap = map.Blurred(radius);
        blurredChoice = settings.mapChoice;
        blurredRadius = radius;
        blurredPath = path;
        blurredRevision = mapRevision;
        return blurredMap;
    }

    // -------------------------------------------------------------------------
    // Apply / repeat
    // -------------------------------------------------------------------------

    /// <summary>True while the current settings can be re-applied without a click.</summary>
    public bool CanApply()
    {
        return !running && CanEditNow();
    }

    /// <summary>
    /// Apply the current settings to the last part texturized (or the only
    /// static part of the model) - change a panel value, then this (no second
    /// click). A model with several parts needs a click on the part first.
    /// </summary>
    public void ApplyNow()
    {
        if (running)
        {
            Say("Texturize: still working on " + lastPartName + " - wait for it, or press Cancel.");
            return;
        }
        if (!CanEditNow())
        {
            Say("Texturize: load a model first.");
            return;
        }
        // A part that was destroyed, emptied or deactivated since the last run is not reused. The
        // tool then falls back to the single static part.
        MeshFilter target = lastPart != null && lastPart.sharedMesh != null && lastPart.gameObject.activeInHierarchy
            ? lastPart
            : null;
        if (target == null)
        {
            List<MeshFilter> parts = StaticParts();
            if (parts.Count == 1)
            {
                target = parts[0];
            }
            else if (parts.Count == 0)
            {
                Say("Texturize: this model has no static part to texturize.");
                return;
            }
            else
            {
                Say("Texturize: this model has " + parts.Count + " parts - click the part to texturize first. After that, Apply re-runs it with the current settings.");
                return;
            }
        }
        RunOn(target, false);
    }

    /// <summary>Every loaded model part with a mesh, a collider and an enabled renderer.</summary>
    public List<MeshFilter> StaticParts()
    {
        List<MeshFilter> parts = new List<MeshFilter>();
        ModelImporter importer = FindObjectOfType<ModelImporter>(true);
        if (importer == null || importer.currentModel == null)
        {
            return parts;
        }
        MeshFilter[] all = importer.currentModel.GetComponentsInChildren<MeshFilter>(false);
        for (int i = 0; i < all.Length; i++)
        {
            MeshFilter mf = all[i];
            // Only parts with a collider are listed, because clicks pick parts with a raycast and
            // a part without a collider could never be clicked.
            if (mf == null || mf.sharedMesh == null || mf.GetComponent<Collider>() == null)
            {
                continue;
            }
            Renderer r = mf.GetComponent<Renderer>();
            if (r != null && r.enabled)
            {
                parts.Add(mf);
            }
        }
        return parts;
    }

    public bool CanEditNow()
    {
        return polyShave != null && polyShave.CanShaveNow();
    }

    private void Update()
    {
        if (running)
        {
            PollRun();
            return;
        }
        if (!active)
        {
            return;
        }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            return;
        }
        // Only a fresh press starts a run. A held button does not re-run every frame.
        if (!PointerInput.HasDevice() || !PointerInput.WasPressedThisFrame())
        {
            return;
        }
        if (!CanEditNow())
        {
            Say("Texturize: load a model first.");
            return;
        }

        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        if (viewCamera == null)
        {
            return;
        }
        Vector2 pointer = PointerInput.Position();
        if (orbitCamera != null
            && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav))
        {
            return;
        }
        if (orbitCamera != null && orbitCamera.IsInMagicArea(pointer))
        {
            return;
        }
        if (IsPointerOverUI(pointer))
        {
            return;
        }

        // Cast only against visible surfaces (hidden / locked submeshes drop out)
        // when the visibility controller is there.
        RaycastHit hit;
        Ray ray = viewCamera.ScreenPointToRay(pointer);
        SubmeshVisibilityController visibility = polyShave != null && polyShave.paintEngine != null
            ? polyShave.paintEngine.submeshVisibility
            : null;
        // When the visibility controller exists, hidden and locked submeshes are not hit, so the
        // click falls through to the part behind them.
        if (!(visibility != null
                ? visibility.RaycastVisible(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
                : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            || hit.collider == null)
        {
            return;
        }
        // Skinned parts carry no MeshFilter. They are reported and left alone.
        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf == null)
        {
            if (hit.collider.GetComponent<SkinnedMeshRenderer>() != null)
            {
                Say("Texturize works on static meshes - this part is skinned (animated), so it is left alone.");
            }
            return;
        }
        UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
        bool stack = keyboard != null && keyboard.shiftKey.isPressed;
        RunOn(mf, stack);
    }

    /// <summary>
    /// Start one texturize pass on a model part. stack adds the new relief on
    /// top of the part's current surface; otherwise the part is reverted to its
    /// last clean mesh before the pass. The pass runs on a worker thread.
    /// </summary>
    public bool RunOn(MeshFilter mf, bool stack)
    {
        if (running)
        {
            Say("Texturize: still working on " + lastPartName + " - wait for it, or press Cancel.");
            return false;
        }
        if (mf == null || settings == null)
        {
            return false;
        }
        Mesh mesh = mf.sharedMesh;
        if (mesh == null)
        {
            return false;
        }
        // A shave stroke, a pending apply or a collider bake still in progress would race with the
        // snapshot taken below, so the click is turned away.
        if (polyShave != null && (polyShave.strokeActive || polyShave.applying || polyShave.pendingColliderBakes > 0))
        {
            Say("Texturize: still settling the last change - try again in a moment.");
            return false;
        }
        if (!mesh.isReadable)
        {
            Say("Texturize: this part's mesh cannot be read, so it cannot be changed.");
            return false;
        }
        if (mesh.blendShapeCount > 0)
        {
            Say("Texturize: this part has blend shapes (morphs) - adding points would break them, so it is left alone.");
            return false;
        }
        bool painted = UsingPaintedHeight;
        TexturizeHeightMap map = painted ? null : CurrentMap();
        if (!painted && (map == null || !map.Valid))
        {
            Say("Texturize: pick a height map first - the Height dropdown at the left of the top bar (Painted Height, Choose Image... or a built-in pattern).");
            return false;
        }
        // UVs count only when there is one per vertex. Painted Height, UV projection and selection
        // or tape coverage all need them.
        bool uvOk = mesh.uv != null && mesh.uv.Length == mesh.vertexCount;
        if (painted && !uvOk)
        {
            Say("Texturize: this part has no UVs, so its painted Height channel cannot be followed - pick a built-in pattern or Choose Image... with Triplanar.");
            return false;
        }
        if (settings.Projection == TexturizeProjection.Uv && !uvOk)
        {
            Say("Texturize: this part has no UVs - pick another Projection in the top bar (Triplanar works on anything).");
            return false;
        }
        if (coverageReader == null)
        {
            coverageReader = FindObjectOfType<TexturizeCoverageReader>(true);
        }

        // Painted Height: fetch the part's own channel before the worker starts.
        TexturizeCoverage painterHeight = null;
        if (painted)
        {
            string why;
            painterHeight = coverageReader != null
                ? coverageReader.ReadPaintedHeight(mf, mesh, out why)
                : null;
            if (painterHeight == null)
            {
                Say("Texturize: " + (coverageReader != null && !string.IsNullOrEmpty(coverageReader.lastHeightWhy)
                    ? coverageReader.lastHeightWhy
                    : "the painted Height channel could not be read") + ".");
                return false;
            }
        }

        // Submeshes that are hidden / locked are left out of the edit.
        // Everything frozen is a refusal - there is no geometry left to texturize.
        int hiddenSubs = 0, lockedSubs = 0;
        bool[] frozenSub = coverageReader != null
            ? coverageReader.FrozenSubmeshes(mf, mesh, out hiddenSubs, out lockedSubs)
            : new bool[mesh.subMeshCount];
        lastHiddenSubs = hiddenSubs;
        lastLockedSubs = lockedSubs;
        // An empty submesh array does not count as all frozen; that case is caught later by the
        // triangle-count check.
        bool allFrozen = frozenSub.Length > 0;
        for (int s = 0; s < frozenSub.Length; s++)
        {
            if (!frozenSub[s])
            {
                allFrozen = false;
                break;
            }
        }
        if (allFrozen)
        {
            // When both hidden and locked submeshes are present, the message asks to show the part
            // first.
            Say(hiddenSubs > 0
                ? "Texturize: this part is hidden - show it first (the eye in Meshes), then click again."
                : "Texturize: this part is locked - unlock it first (the lock in Meshes), then click again.");
            return false;
        }

        TexturizeCoverage coverage = null;
        if (coverageReader != null && coverageReader.AnyLimit())
        {
            if (!uvOk)
            {
                Say("Texturize: a selection or masking tape is on, but this part has no UVs for them to follow - clear the selection (Esc) / lift the tape, or click a part with UVs.");
                return false;
            }
            coverage = coverageReader.Read(mf, mesh);
        }
        lastCoverage = coverage != null;

        // Ghosted faces: copy the ghoster's hidden triangles and pass them to
        // the worker as frozen faces.
        MeshGhoster ghoster = polyShave != null ? polyShave.ghoster : null;
        if (ghoster != null && !ghoster.BeginGhostedEdit(mesh, mf.gameObject))
        {
            Say("Texturize: the ghost record of this part does not fit it (" + ghoster.lastGhostedEdit + ") - restore the ghost, then click again.");
            return false;
        }
        // The ghoster's hidden triangles are copied while the edit is open, because the edit is
        // closed right after capture and the worker reads them on another thread.
        int[][] ghostHidden = ghoster != null ? TexturizeMeshSnapshot.CloneTris(ghoster.OpenEditHiddenTris(mesh)) : null;
        int ghostedTris = 0;
        if (ghostHidden != null)
        {
            for (int s = 0; s < ghostHidden.Length; s++)
            {
                if (ghostHidden[s] != null)
                {
                    ghostedTris += ghostHidden[s].Length / 3;
                }
            }
        }
        lastGhostTris = ghostedTris;

        // The capture happens inside the ghosted edit, so the snapshot includes ghosted faces.
        // TriangleCount then counts visible faces only, which is why all-ghosted yields 0.
        TexturizeMeshSnapshot clean = TexturizeMeshSnapshot.Capture(mesh, ghostHidden);
        if (ghoster != null)
        {
            ghoster.EndGhostedEdit(mesh, mf.gameObject);
        }
        if (clean.TriangleCount == 0)
        {
            Say("Texturize: every face of this part is ghosted - show some (Ghost tool), then click again.");
            return false;
        }
        // Shift+click never looks for a record, so the new relief is laid on the current surface
        // rather than on an earlier clean one.
        TexturizeRecord found = stack ? null : FindRecord(mesh, clean.checksum);
        // Only a record whose source still holds every ghosted face's vertices
        // can be reverted to.
        if (found != null && ghostHidden != null)
        {
            for (int s = 0; s < ghostHidden.Length && found != null; s++)
            {
                if (ghostHidden[s] != null)
                {
                    for (int i = 0; i < ghostHidden[s].Length; i++)
                    {
                        // A source snapshot with fewer vertices than a ghosted face refers to
                        // cannot carry that face, so the run falls back to the clean mesh and
                        // stacks instead of replacing.
                        if (ghostHidden[s][i] >= found.source.VertexCount)
                        {
                            found = null;
                            break;
                        }
                    }
                }
            }
        }
        TexturizeMeshSnapshot source = found != null ? found.source : clean;
        lastReplaced = found != null;

        Bounds localBounds = ModelBounds(mf);
        // Every world measure scales with the whole model's longest axis, and a zero-size model
        // falls back to 1. With size 200 and depthPct 0.5, depth is 1 unit; with repeats 4, tile
        // is 50.
        float size = Mathf.Max(localBounds.size.x, localBounds.size.y, localBounds.size.z);
        if (size <= 0f)
        {
            size = 1f;
        }
        lastSizeWorld = size;

        TexturizeJob job = new TexturizeJob();
        job.map = map;
        job.projection = settings.Projection;
        // Repeats is floored at 0.01, so the tile is never infinite and never negative.
        job.tile = size / Mathf.Max(0.01f, settings.repeats);
        job.uvRepeats = settings.uvRepeats;
        job.rotationDeg = settings.rotationDeg;
        job.offsetU = settings.offsetU;
        job.offsetV = settings.offsetV;
        job.depth = size * settings.depthPct / 100f;
        job.symmetric = settings.symmetric;
        job.invert = settings.invert;
        job.maxEdge = size * settings.detailPct / 100f;
        // The cap is at least 1000 triangles. With maxTrisK 250 it is 250,000.
        job.maxTris = Mathf.Max(1000, Mathf.RoundToInt(settings.maxTrisK * 1000f));
        job.topAngleDeg = settings.topAngleDeg;
        job.bottomAngleDeg = settings.bottomAngleDeg;
        job.blendPower = settings.blendPower;
        job.capAngleDeg = settings.capAngleDeg;
        job.origin = localBounds.min;
        job.center = localBounds.center;
        // The radius uses the x and z extents only, measured around up = Vector3.up.
        job.radius = Mathf.Max(localBounds.extents.x, localBounds.extents.z);
        job.up = Vector3.up;

        lastDepthWorld = job.depth;
        lastEdgeWorld = job.maxEdge;

        // Model-local source -> world (the worker's frame), normals through
        // the inverse transpose so non-uniform scale stays right.
        Matrix4x4 localToWorld = mf.transform.localToWorldMatrix;
        // Normals go through the inverse transpose of localToWorld, which is the transpose of
        // worldToLocal, and are then renormalized.
        Matrix4x4 worldNormalMat = mf.transform.worldToLocalMatrix.transpose;
        int n = source.vertices.Length;
        job.inPos = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            job.inPos[i] = localToWorld.MultiplyPoint3x4(source.vertices[i]);
        }
        if (source.normals != null)
        {
            job.inNrm = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                job.inNrm[i] = worldNormalMat.MultiplyVector(source.normals[i]).normalized;
            }
        }
        job.inUv = source.uv;
        job.inUv2 = source.uv2;
        job.inColors = source.colors;
        job.inTris = source.triangles;
        job.coverage = coverage;
        job.frozenSub = frozenSub;
        job.inFrozenTris = ghostHidden;
        if (painterHeight != null)
        {
            job.paintedHeight = painterHeight;
            // The painted channel is read 1:1 in UV space, so the user's projection, repeat,
            // rotation and offset settings are overridden. Symmetric keeps mid gray on the
            // surface.
            job.projection = TexturizeProjection.Uv;   // the lookup is a UV one
            job.uvRepeats = 1f;                        // the channel is read 1:1
            job.rotationDeg = 0f;
            job.offsetU = 0f;
            job.offsetV = 0f;
            job.symmetric = true;                      // mid gray sits on the surface
        }
        lastPartName = mf.name;
        lastPart = mf;
        lastTrisBefore = clean.TriangleCount;

        runFilter = mf;
        runJob = job;
        runBefore = clean;
        runSource = source;
        runStack = stack;
        runGhost = ghostHidden;
        runStartTime = Time.realtimeSinceStartup;
        running = true;
        anyRunning = true;
        windowOpen = false;
        workerDone = false;
        workerError = null;
        // The lambda captures a local copy of the job and writes only workerError and the volatile
        // workerDone, which PollRun reads only after it sees workerDone.
        TexturizeJob captured = job;
        worker = new Thread(() =>
        {
            try
            {
                captured.Run();
            }
            catch (Exception error)
            {
                workerError = error;
            }
            finally
            {
                workerDone = true;
            }
        });
        // Marked as a background thread, so a run still going does not keep the process alive at
        // quit.
        worker.IsBackground = true;
        worker.Name = "Texturize";
        worker.Start();
        return true;
    }

    /// <summary>The newest record that is still the mesh's current surface.</summary>
    private TexturizeRecord FindRecord(Mesh mesh, double checksum)
    {
        for (int i = records.Count - 1; i >= 0; i--)
        {
            TexturizeRecord record = records[i];
            // Records whose mesh has been destroyed are pruned during the backward scan. Removing
            // at i while walking down leaves the indices still to be visited unchanged.
            if (record == null || record.mesh == null)
            {
                records.RemoveAt(i);
                continue;
            }
            // The checksum is a double computed from positions, so equality is tested with a
            // relative tolerance: for a checksum of 1000 the allowed gap is about 0.001. The
            // vertex count has to match exactly as well.
            if (record.mesh == mesh && record.afterVerts == mesh.vertexCount
                && Math.Abs(record.afterChecksum - checksum) < 1e-6 * (1.0 + Math.Abs(checksum)))
            {
                return record;
            }
        }
        return null;
    }

    /// <summary>The model's whole world-space bounds (the part's own when no model is loaded).</summary>
    private Bounds ModelBounds(MeshFilter mf)
    {
        GameObject model = appManager != null && appManager.modelImporter != null
            ? appManager.modelImporter.currentModel
            : null;
        Renderer r = mf.GetComponent<Renderer>();
        Bounds box = r != null ? r.bounds : new Bounds(mf.transform.position, Vector3.one);
        if (model == null)
        {
            return box;
        }
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(false);
        bool first = true;
        for (int i = 0; i < renderers.Length; i++)
        {
            if (!(renderers[i] is MeshRenderer) && !(renderers[i] is SkinnedMeshRenderer))
            {
                continue;
            }
            if (first)
            {
                box = renderers[i].bounds;
                first = false;
            }
            else
            {
                box.Encapsulate(renderers[i].bounds);
            }
        }
        return box;
    }

    // -------------------------------------------------------------------------
    // Running job: window + completion
    // -------------------------------------------------------------------------

    private void PollRun()
    {
        // realtimeSinceStartup is used so that the delay before the window and the reported
        // milliseconds ignore time scale.
        float elapsed = Time.realtimeSinceStartup - runStartTime;
        if (!workerDone)
        {
            // A job that finishes within windowDelaySeconds never opens the window, so quick runs
            // do not flash it.
            if (!windowOpen && elapsed >= windowDelaySeconds)
            {
                OpenWindow();
            }
            return;
        }

        // The worker set workerDone in its finally block, so from here on the job fields are only
        // touched on the main thread.
        worker = null;
        running = false;
        anyRunning = false;
        TexturizeJob job = runJob;
        lastJob = job;
        runJob = null;

        if (workerError != null)
        {
            Debug.LogError("[Texturize] worker failed: " + workerError);
            // The worker failed before anything was written, so the mesh is untouched and only the
            // window and status need closing.
            CloseWindow(false);
            Say("Texturize: something went wrong on " + lastPartName + " - nothing was changed. (" + workerError.Message + ")");
            Report("error " + workerError.GetType().Name + ": " + workerError.Message, job);
            return;
        }
        if (job == null || !job.ok)
        {
            CloseWindow(false);
            string why = job != null ? job.why : "no job";
            // The job reports a cancel through the text "cancelled" in why, and this comparison
            // depends on that exact string.
            Say(why == "cancelled"
                ? "Texturize: cancelled on " + lastPartName + " - nothing was changed."
                : "Texturize: " + lastPartName + " was not changed - " + why + ".");
            Report(why == "cancelled" ? "cancelled" : "refused: " + why, job);
            return;
        }

        if (windowOpen && progress != null)
        {
            // Once the worker has finished, the only work left is the main-thread write, so the
            // cancel button is removed.
            progress.SetCancel(null);                 // the write cannot be cancelled
            progress.Stage("write", "Writing " + job.trisOut.ToString("N0")
                + " triangles into the mesh (undo step, wireframe, collider)");
        }
        Finish(runFilter, job);
        CloseWindow(true);
        runFilter = null;
        runBefore = null;
        runSource = null;
    }

    /// <summary>Write the result onto the mesh and register it with the journal.</summary>
    private void Finish(MeshFilter mf, TexturizeJob job)
    {
        if (mf == null || mf.sharedMesh == null)
        {
            return;
        }
        Mesh mesh = mf.sharedMesh;
        MeshGhoster ghoster = polyShave != null ? polyShave.ghoster : null;
        if (ghoster != null)
        {
            // When BeginGhostedEdit fails there is no open edit to close, so the method returns
            // without EndGhostedEdit.
            if (!ghoster.BeginGhostedEdit(mesh, mf.gameObject))
            {
                // Nothing is written yet - nothing to roll back.
                Say("Texturize: the ghost record of " + mf.name + " changed while working - nothing was changed. Click again.");
                Report("refused: ghost record changed", job);
                return;
            }
            // The worker was given the ghost triangles captured at the start. If the live set now
            // differs, writing outPos would lose or misplace ghosted faces, so the write is
            // refused. The edit opened just above is closed before returning.
            if (!TexturizeMeshSnapshot.SameTris(ghoster.OpenEditHiddenTris(mesh), runGhost))
            {
                ghoster.EndGhostedEdit(mesh, mf.gameObject);
                Say("Texturize: the ghosted faces of " + mf.name + " changed while working - nothing was changed. Click again.");
                Report("refused: ghosted faces changed", job);
                return;
            }
        }

        // World -> model-local for the write (the worker computed in world space).
        Matrix4x4 worldToLocal = mf.transform.worldToLocalMatrix;
        // Normals go back to model-local through the transpose of localToWorld, the inverse
        // transpose of worldToLocal, mirroring the world-space conversion made before the run.
        Matrix4x4 localNormalMat = mf.transform.localToWorldMatrix.transpose;
        int n = job.outPos.Length;
        TexturizeMeshSnapshot after = new TexturizeMeshSnapshot();
        after.vertices = new Vector3[n];
        after.normals = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            after.vertices[i] = worldToLocal.MultiplyPoint3x4(job.outPos[i]);
            after.normals[i] = localNormalMat.MultiplyVector(job.outNrm[i]).normalized;
        }
        after.uv = job.outUv;
        after.uv2 = job.outUv2;
        after.colors = job.outColors;
        after.triangles = job.outTris;
        // The index format and tangent recalculation follow the snapshot the passes read, not the
        // clean one, because the output was built from runSource.
        after.indexFormat = runSource.indexFormat;
        after.recalcTangents = runSource.tangents != null;
        // The ghost triangles of the pre-run snapshot travel with the result, so undo and redo
        // both reapply the same ghosting.
        after.ghostTris = runBefore.ghostTris;
        after.checksum = TexturizeMeshSnapshot.Checksum(after.vertices, after.TriangleCount);
        TexturizeMeshSnapshot before = runBefore;

        // Apply runs before RefreshPart, because RefreshPart ends the ghosted edit opened above
        // and the collider and caches must see the new geometry.
        after.Apply(mesh);
        // Recompute the checksum from what the mesh really holds - undo and
        // the next run compare against it.
        after.checksum = TexturizeMeshSnapshot.Checksum(mesh.vertices, after.TriangleCount);

        RefreshPart(mf, mesh);

        TexturizeRecord record = new TexturizeRecord();
        record.mesh = mesh;
        record.source = runSource;
        record.afterChecksum = after.checksum;
        record.afterVerts = mesh.vertexCount;
        records.Add(record);
        // At least one record is always kept, even when maxRecords is 0 or negative, so an
        // immediate Apply can still replace the latest run. The oldest records go first.
        while (records.Count > Mathf.Max(1, maxRecords))
        {
            records.RemoveAt(0);
        }

        // Undo: restore / re-apply the whole mesh.
        PaintEngine paintEngine = polyShave != null ? polyShave.paintEngine : null;
        if (paintEngine != null && paintEngine.undoJournal != null)
        {
            // Copy the filter into a local for the undo closures. The snapshots 'before' and
            // 'after' are captured by reference and stay alive for as long as the journal keeps
            // the step.
            MeshFilter target = mf;
            paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(
                ProgressJob,
                () => ApplySnapshot(target, mesh, before),
                () => ApplySnapshot(target, mesh, after)));
        }
        MarkProjectChanged();

        runs++;
        lastTrisAfter = ModelDecimateTool.MeshTris(mesh);
        lastVertsAfter = mesh.vertexCount;
        lastMs = (Time.realtimeSinceStartup - runStartTime) * 1000f;
        lastFrozenFaces = job.frozenFaces;
        lastOutsidePoints = job.outsidePoints;
        string extras = "";
        if (lastCoverage)
        {
            extras += ". Kept to the selection / off the tape";
        }
        if (lastGhostTris > 0)
        {
            extras += ". " + lastGhostTris.ToString("N0") + " ghosted faces left as they were";
        }
        if (lastHiddenSubs > 0 || lastLockedSubs > 0)
        {
            extras += ". " + (lastHiddenSubs + lastLockedSubs) + " hidden / locked surface"
                      + (lastHiddenSubs + lastLockedSubs == 1 ? "" : "s") + " of this part left alone";
        }
        string depthText = settings.depthPct.ToString(settings.depthPct < 0.1f ? "F3" : "F2");
        Say("Texturize: " + mf.name + (lastReplaced ? " (replaced the last texture) " : " ")
            + lastTrisBefore.ToString("N0") + " -> " + lastTrisAfter.ToString("N0")
            + " triangles, " + MapName() + " / " + (job.paintedHeight != null ? "UV (the part's own Height channel)" : TexturizeSettings.ProjectionNames[settings.projection])
            + ", Depth " + depthText + "% (" + job.worstMove.ToString("G3")
            + " units at the most)"
            + (job.lastDetailRaised || job.hitTriCap ? ". Detail was coarsened to stay under " + settings.maxTrisK.ToString("N0") + "k triangles (raise Max Triangles in More...)" : "")
            + (job.maskedFaces > 0 ? ". " + job.maskedFaces.ToString("N0") + " flat faces kept smooth (Top / Bottom Angle)" : "")
            + extras
            + ". Change settings and press Apply (or click again) to replace, Shift+click to add on top, Ctrl+Z undoes it.");
        Report("done", job);
    }

    /// <summary>Push a snapshot back onto the live mesh (undo / redo).</summary>
    public void ApplySnapshot(MeshFilter mf, Mesh mesh, TexturizeMeshSnapshot snap)
    {
        if (mf == null || mesh == null || snap == null)
        {
            return;
        }
        if (mf.sharedMesh != mesh)
        {
            // The undo step is bound to one Mesh instance. If the part now holds another mesh, the
            // snapshot would not fit, so nothing is done.
            return;                                    // the object was swapped for a newer mesh
        }
        MeshGhoster ghoster = polyShave != null ? polyShave.ghoster : null;
        // A failed BeginGhostedEdit leaves the mesh untouched; RefreshPart, which would close the
        // edit, is not reached.
        if (ghoster != null && !ghoster.BeginGhostedEdit(mesh, mf.gameObject))
        {
            Say("Texturize undo skipped: the ghost record of that part does not fit it. Restore the ghost first.");
            return;
        }
        snap.Apply(mesh);
        RefreshPart(mf, mesh);
        MarkProjectChanged();
    }

    /// <summary>Re-seal / refresh everything derived from a texturized mesh:
    /// the ghosting, a separate collider mesh, the model tools' caches, the
    /// component mask and the status bar counts.</summary>
    public void RefreshPart(MeshFilter mf, Mesh mesh)
    {
        MeshGhoster ghoster = polyShave != null ? polyShave.ghoster : null;
        if (ghoster != null)
        {
            ghoster.EndGhostedEdit(mesh, mf.gameObject);
        }
        MeshCollider col = mf.GetComponent<MeshCollider>();
        if (col != null && col.sharedMesh != null && col.sharedMesh != mesh && col.sharedMesh.isReadable)
        {
            // A part with its own collider mesh keeps its identity - clear it
            // and match its layout to the new mesh.
            Mesh collider = col.sharedMesh;
            // The collider mesh is cleared in place so the MeshCollider keeps the same Mesh
            // object. Its layout is matched here and its geometry is left to the derived refresh
            // below.
            collider.Clear(false);
            collider.indexFormat = mesh.indexFormat;
            collider.subMeshCount = mesh.subMeshCount;
        }
        if (polyShave != null)
        {
            polyShave.RefreshDerived(mf, mesh);
        }
        LayerManager layerManager = FindObjectOfType<LayerManager>();
        if (layerManager != null)
        {
            layerManager.InvalidateComponentMaskMesh();
        }
        if (statusBar != null)
        {
            statusBar.RecountModel();
        }
    }

    /// <summary>Tell the project the model's surface changed.</summary>
    private void MarkProjectChanged()
    {
        ProjectManager projectManager = polyShave != null ? polyShave.projectManager : null;
        if (projectManager == null)
        {
            return;
        }
        projectManager.MarkAssetsDirty();
        if (projectManager.exportDirty != null)
        {
            projectManager.exportDirty.MarkDirty("Texturize changed the model's surface");
        }
    }

    // -------------------------------------------------------------------------
    // Progress (TaskProgressWindow)
    // -------------------------------------------------------------------------

    /// <summary>Overall 0..1 progress of the running pass.</summary>
    public float ProgressFraction()
    {
        TexturizeJob job = runJob;
        if (job == null)
        {
            return 0f;
        }
        int stage = job.progStage;
        switch (stage)
        {
            case 0:
                return 0.02f;
            case 1:
            {
                // Adding detail: the triangle count against the cap, or a
                // curve over the passes that approaches 1, whichever is further.
                float byTris = job.maxTris > 0
                    ? Mathf.Clamp01(job.progTris / (float)job.maxTris)
                    : 0f;
                // Saturating curve over pass count: 0 passes gives 0, 1 gives about 0.29, 5 gives
                // about 0.67, and it never reaches 1, so the bar keeps moving while the pass count
                // is unknown.
                float byPass = 1f - 1f / (1f + 0.4f * job.progPass);
                // Stage 1 spans 0.05 to 0.65 of the bar. With 40,000 of 100,000 triangles after
                // pass 2, byTris is 0.4 and byPass about 0.44, giving 0.05 + 0.6 * 0.44 = about
                // 0.32.
                return 0.05f + 0.6f * Mathf.Max(byTris, byPass);
            }
            case 2:
                return 0.7f;
            case 3:
                return 0.85f;
            default:
                return 0.98f;
        }
    }

    /// <summary>Stage sub-line (TaskProgressWindow.detailSource).</summary>
    public string ProgressDetail()
    {
        TexturizeJob job = runJob;
        if (job == null)
        {
            return "";
        }
        int index = Mathf.Clamp(job.progStage, 0, TexturizeJob.StageNames.Length - 1);
        string stageName = TexturizeJob.StageNames[index];
        if (index == 1)
        {
            stageName += " - pass " + (job.progPass + 1) + ", " + job.progTris.ToString("N0") + " triangles";
        }
        return stageName;
    }

    /// <summary>Open the shared progress window.</summary>
    private void OpenWindow()
    {
        if (progress == null)
        {
            progress = TaskProgressWindow.Find();
        }
        if (progress == null)
        {
            return;
        }
        // The expected rate scales with the cap, floored at 0.05: 250k triangles gives 2.5, and
        // with no settings 1000k is assumed.
        float buildRate = Mathf.Max(0.05f, (settings != null ? settings.maxTrisK : 1000f) / 100f);
        progress.Begin(ProgressJob,
            "Texturizing " + lastPartName,
            MapName() + ", " + (UsingPaintedHeight ? "UV" : TexturizeSettings.ProjectionNames[settings.projection]) + ". Up to "
                + settings.maxTrisK.ToString("N0") + "k triangles.",
            new[] { "build", "write" },
            new[] { "Adding detail and laying the height map", "Writing the mesh" },
            new[] { 0.20f, 0.05f },
            new[] { buildRate, buildRate });
        progress.Stage("build");
        progress.liveSource = ProgressFraction;
        progress.detailSource = ProgressDetail;
        progress.SetCancel(RequestCancel);
        windowOpen = true;
    }

    private void CloseWindow(bool ok)
    {
        if (!windowOpen || progress == null)
        {
            windowOpen = false;
            return;
        }
        progress.End(ok);
        windowOpen = false;
    }

    /// <summary>Ask the running pass to stop.</summary>
    public void RequestCancel()
    {
        if (!running || runJob == null)
        {
            return;
        }
        runJob.cancel = true;
        if (progress != null)
        {
            progress.Detail("Stopping...");
        }
    }

    private void Report(string what, TexturizeJob j)
    {
        lastReport = what;
        if (j == null)
        {
            Debug.Log("[Texturize] " + what + " part=" + lastPartName);
            return;
        }
        Debug.Log("[Texturize] " + what
                  + " part=" + lastPartName
                  + " replaced=" + lastReplaced
                  + " stack=" + runStack
                  + " map=" + MapName()
                  + " proj=" + j.projection
                  + " tris=" + lastTrisBefore + "->" + j.trisOut
                  + " verts=" + (j.inPos != null ? j.inPos.Length : 0) + "->" + j.vertsOut
                  + " points=" + j.pointsIn + "->" + (j.points != null ? j.points.Count : 0)
                  + " passes=" + j.passes
                  + " cap=" + j.hitTriCap
                  + " edge=" + j.requestedEdge.ToString("G3") + "->" + j.maxEdge.ToString("G3")
                  + " depth=" + j.depth.ToString("G3")
                  + " worstMove=" + j.worstMove.ToString("G3")
                  + " h=" + j.heightMin.ToString("F2") + ".." + j.heightMax.ToString("F2")
                  + " masked=" + j.maskedFaces
                  + " pinned=" + j.pinnedPoints
                  + " frozen=" + j.frozenFaces
                  + " ghost=" + lastGhostTris
                  + " hiddenSubs=" + lastHiddenSubs
                  + " lockedSubs=" + lastLockedSubs
                  + " coverage=" + lastCoverage
                  + " outside=" + j.outsidePoints
                  + " wMax=" + j.weightMax.ToString("F2")
                  + " size=" + lastSizeWorld.ToString("G3")
                  + " weldMs=" + j.msWeld.ToString("F0")
                  + " subMs=" + j.msSubdivide.ToString("F0")
                  + " heightMs=" + j.msHeight.ToString("F0")
                  + " shadeMs=" + j.msNormals.ToString("F0")
                  + " totalMs=" + lastMs.ToString("F0"));
    }

    private void Say(string msg)
    {
        if (statusBar != null)
        {
            statusBar.SetStatus(msg);
        }
    }

    /// <summary>Does the click land on the UI?</summary>
    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            return false;
        }
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(
            panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
