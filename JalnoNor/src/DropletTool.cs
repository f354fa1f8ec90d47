/*
 * Turns held pointer presses over the loaded model into drops added to or erased from a shared
 * DropletStore, and keeps a DropletMeshBuilder under the model root rebuilt from that store. Each
 * frame Update runs ProcessBuild first. Then, while the tool is active, HandlePointer moves the
 * brush centre through UpdateCenter and begins, continues or ends a stroke. Spray turns Flow into
 * whole spawns per frame and places each through AddDrop in model-local units scaled by RootScale.
 * SetActive registers ClaimsPress with OrbitCamera so that presses the tool will use are not taken
 * for orbiting. Settings edits go through Apply, which clamps, saves, syncs glow and refreshes the
 * UI.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Droplets - a 3D tool for scattering drops over the model.
///
/// Hold the mouse button over the model and drops land at random inside a sphere of the brush radius. Hold and move and there is a
/// stroke; Ctrl+hold erases. The drops are geometry built by DropletMeshBuilder from DropletStore, not pixels painted into a texture.
/// </summary>
public class DropletTool : MonoBehaviour
{
    public UIDocument uiDocument;
    public DropletStore store;
    public DropletSettings settings;
    public DropletOverlay overlay;
    public DropletOptionBar optionBar;
    public DropletOptionsPanel optionsPanel;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;

    /// <summary>The camera drops are aimed through - OrbitCamera's, or Camera.main.</summary>
    public Camera viewCamera;
    public ModelImporter modelImporter;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;

    /// <summary>Colours the drops with the paint brush's colour when Use Brush Colour is on.</summary>
    public PaintEngine paintEngine;
    public DropletMeshBuilder builder;

    /// <summary>
    /// active gates pointer handling in Update. spraying is true from BeginStroke to EndStroke.
    /// erasing is read from Ctrl once, at stroke start.
    /// </summary>
    public bool active;
    public bool spraying;
    public bool erasing;

    /// <summary>Spawns per frame cap - a held mouse button with a high Flow is a lot of drops per tick otherwise.</summary>
    public int maxDropsPerFrame = 4000;

    /// <summary>
    /// cursorValid means centerWorld is usable this frame. Normal placement needs a model hit for
    /// it; Air placement always sets it.
    /// </summary>
    public bool cursorValid;
    public bool cursorOnModel;
    public Vector2 cursorScreen;
    public Vector3 centerWorld;
    public Vector3 hitWorld;
    public Vector3 hitNormal;
    /// <summary>
    /// Recomputed in HandlePointer as settings.radius times modelSize, so radius 0.1 on a model of
    /// size 2 gives 0.2 world units.
    /// </summary>
    public float radiusWorld;
    /// <summary>
    /// Floored at 0.0001 by RefreshModelSize, so sizes and thresholds derived from it never reach
    /// zero.
    /// </summary>
    public float modelSize = 1.0f;

    /// <summary>Below this brush speed (scaled by the model size) streaks point straight down instead of along the stroke's motion.</summary>
    public float minStrokeSpeed = 0.02f;

    /// <summary>
    /// Set only by a press that began a stroke. A press that went to the camera or the UI leaves it
    /// false, so that press's later frames are ignored until the button comes up.
    /// </summary>
    bool pressLive;
    /// <summary>
    /// Carries the fractional part of Flow times time from frame to frame, so low Flow still spawns
    /// now and then.
    /// </summary>
    float spawnAccumulator;
    /// <summary>
    /// Air depth along the ray, fixed at BeginStroke, so the brush keeps its distance from the
    /// camera during a stroke.
    /// </summary>
    public float latchedDepth;
    /// <summary>
    /// Smoothed world velocity of the brush centre. StreakAxis reads it when streakDir is 1.
    /// </summary>
    public Vector3 brushVelocity;
    Vector3 lastCenter;
    bool haveLastCenter;
    public bool showDrops = true;
    public int dropsThisStroke;
    public int erasedThisStroke;
    public int strokesThisSession;
    public string lastSaid = "";
    public int lastFillPlaced;
    public int lastFillTried;
    public int lastFillMs;
    /// <summary>
    /// The root that modelSize was last measured from. Unforced refreshes skip the measurement
    /// while the root is unchanged.
    /// </summary>
    Transform sizedRoot;

    public void SetActive(bool on)
    {
        // The early return keeps repeated calls from adding duplicate handle claims or repeating
        // the status message.
        if (active == on) { return; }
        if (on)
        {
            active = true;
            if (paintInputBlocker != null) { paintInputBlocker.dropletsActive = true; }
            if (orbitCamera != null)
            {
                orbitCamera.AddHandleClaim(ClaimsPress);
            }
            RefreshModelSize(true);
        }
        else
        {
            // The stroke ends while the tool is still active, so its summary message is shown
            // before the tool turns off.
            EndStroke();
            active = false;
            cursorValid = false;
            if (paintInputBlocker != null) { paintInputBlocker.dropletsActive = false; }
            if (orbitCamera != null)
            {
                orbitCamera.RemoveHandleClaim(ClaimsPress);
            }
            // The brush is selected only if droplets is still the current tool and no switch is
            // under way, so the panel does not go on showing droplets as current.
            if (toolsPanel != null && !toolsPanel.SwitchingTools && toolsPanel.CurrentTool == "droplets")
            {
                toolsPanel.SelectBrush();
            }
        }
        if (optionBar != null) { optionBar.SetVisible(on); }
        if (overlay != null) { overlay.SetShown(on); }
        if (on)
        {
            int count = store != null ? store.Count : 0;
            Say(count == 0 ? "Droplets: hold the mouse button over the model to spray drops into the sphere - snow, rain, sparks. Ctrl+hold erases. More... has presets, streaks, Air placement and Fill Inside."
                           : "Droplets: " + count + " drops on the model. Hold to spray more, Ctrl+hold to erase. More... for the look, Air placement and Fill Inside.");
        }
    }

    /// <summary>
    /// Runs change on the settings, then clamps and saves, so every caller's edit is clamped before
    /// it is stored. Glow is copied into the store. store.Changed is called only when glow really
    /// moved and drops exist.
    /// </summary>
    public void Apply(System.Action<DropletSettings> change)
    {
        if (settings == null || change == null) { return; }
        change(settings);
        settings.Clamp();
        settings.Save();
        if (store != null && Mathf.Abs(store.glow - settings.glow) > 1e-5f && store.Count > 0)
        {
            store.glow = settings.glow;
            store.Changed();
        }
        else if (store != null)
        {
            store.glow = settings.glow;
        }
        SyncUI();
    }

    public void ApplyPreset(string name)
    {
        if (settings == null) { return; }
        settings.ApplyPreset(name);
        // The empty change still runs the clamp, save, glow sync and UI refresh for the preset's
        // values.
        Apply(s => { });
        Say("Droplets: " + PresetLabel(name) + " look. Size, Flow and placement are unchanged.");
    }

    public static string PresetLabel(string name)
    {
        // Unknown names come back unchanged.
        switch (name)
        {
            case "snow": return "Snow";
            case "rain": return "Rain";
            case "molten": return "Molten";
            case "dust": return "Dust";
            default: return name;
        }
    }

    /// <summary>
    /// Copies the current brush colour into settings.color once and turns Use Brush Colour off, so
    /// later brush changes no longer tint new drops. The alpha is forced to 1, and the colour is
    /// white when no PaintEngine is found.
    /// </summary>
    public void UseBrushColorNow()
    {
        if (paintEngine == null) { paintEngine = FindObjectOfType<PaintEngine>(true); }
        Color c = paintEngine != null ? paintEngine.brushColor : Color.white;
        c.a = 1f;
        Apply(s =>
        {
            s.color = c;
            s.useBrushColor = false;
        });
        Say("Droplets: the brush color is now the drops' own color.");
    }

    public void SetShow(bool on)
    {
        showDrops = on;
        if (builder != null) { builder.SetShow(on); }
        SyncUI();
        Say(on ? "Droplets: showing." : "Droplets: hidden. Hidden drops are kept but do not export.");
    }

    void SyncUI()
    {
        if (optionBar != null) { optionBar.SyncFromTool(); }
        // The options panel is refreshed only while it is open.
        if (optionsPanel != null && optionsPanel.IsOpen()) { optionsPanel.Refresh(); }
        if (overlay != null) { overlay.MarkDirty(); }
    }

    public void DeleteAll()
    {
        if (store == null || store.Count == 0) { Say("Droplets: there are no drops to clear."); return; }
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        // The store is cleared only when the dialog is confirmed. The dialog is parented to the
        // "app" element when one exists, otherwise to the root.
        DestructiveConfirmDialog.Show(root != null ? (root.Q("app") ?? root) : root, "Clear all\ndroplets?",
            store.Count + " drops and their geometry will be removed. Undo brings them back.", "Clear",
            delegate
            {
                store.Clear();
                SyncUI();
                Say("Droplets: all cleared.");
            });
    }

    void Update()
    {
        // The mesh is kept up to date even while the tool is inactive; it is only rebuilt when something changed.
        ProcessBuild();
        if (!active) { return; }
        if (overlay != null) { overlay.MarkDirty(); }
        // While other tools are dormant, any running stroke ends and no cursor is drawn.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick)
        {
            EndStroke();
            cursorValid = false;
            return;
        }
        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        if (cam == null || root == null)
        {
            EndStroke();
            cursorValid = false;
            return;
        }
        RefreshModelSize(false);
        HandlePointer(cam, root);
    }

    public void ProcessBuild()
    {
        if (store == null) { return; }
        Transform root = ModelRoot();
        if (root == null) { return; }
        // The model was replaced - drop the builder rather than leaving a mesh under an object that no longer exists.
        if (builder == null || builder.transform.parent != root)
        {
            if (builder != null) { Destroy(builder.gameObject); }
            builder = null;
            if (store.Count == 0) { return; }
            builder = DropletMeshBuilder.Create(root);
            if (builder == null) { return; }
            builder.showMesh = showDrops;
            store.dirtyFrom = 0;
        }
        // int.MaxValue in dirtyFrom means nothing is pending. A palette revision or glow that
        // differs from what was built also triggers a rebuild.
        if (store.dirtyFrom != int.MaxValue || builder.builtPaletteRevision != store.paletteRevision || Mathf.Abs(builder.builtGlow - store.glow) > 1e-5f)
        {
            builder.Build(store);
        }
    }

    void RefreshModelSize(bool force)
    {
        Transform root = ModelRoot();
        if (root == null) { return; }
        // Forced calls come from SetActive and FillInside. Update only remeasures after the model
        // root is replaced.
        if (!force && root == sizedRoot) { return; }
        sizedRoot = root;
        modelSize = Mathf.Max(0.0001f, SpiderWebSpinner.ModelSize(root));
    }

    void HandlePointer(Camera cam, Transform root)
    {
        if (!PointerInput.HasDevice())
        {
            cursorValid = false;
            return;
        }
        Vector2 pos = PointerInput.Position();
        cursorScreen = pos;
        bool over = IsPointerOverUI(pos);

        // Computed before UpdateCenter, because Lift and Push are both measured in multiples of
        // radiusWorld.
        radiusWorld = settings != null ? settings.radius * modelSize : 0.1f;
        UpdateCenter(cam, pos);

        // Hover: nothing lands under the UI.
        if (over && !spraying) { cursorValid = false; }

        bool navBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        if (PointerInput.WasPressedThisFrame())
        {
            pressLive = false;
            if (navBusy || over || (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) || PointerInput.NavModifierHeld())
            {
                // A press while the camera or the UI owns input is left alone until the button comes up.
                return;
            }
            // In Normal placement, a press off the model starts nothing.
            if (!cursorValid) { return; }
            BlurTextField();
            pressLive = true;
            BeginStroke(cam, pos);
        }
        if (!pressLive) { return; }

        // Releasing the button or starting camera navigation ends the stroke.
        if (!PointerInput.IsPressed() || navBusy)
        {
            pressLive = false;
            EndStroke();
            return;
        }
        // When the cursor leaves the model in Normal placement, placement pauses but the stroke
        // stays open.
        if (cursorValid) { Spray(root, Time.deltaTime); }
    }

    void UpdateCenter(Camera cam, Vector2 pos)
    {
        Ray ray = cam.ScreenPointToRay(pos);
        bool onModel = Raycast(cam, pos, out Vector3 world, out Vector3 normal);
        cursorOnModel = onModel;
        // hitWorld and hitNormal keep their last values off the model. AirDepth reads them only
        // while cursorOnModel is true.
        if (onModel)
        {
            hitWorld = world;
            hitNormal = normal;
        }

        if (settings == null || settings.place != 1)
        {
            // Normal: the brush sits on the surface under the cursor, pushed up along its normal by Lift.
            cursorValid = onModel;
            if (cursorValid)
            {
                // With Lift 1 the sphere's lowest point touches the surface. Lift 0.5 with radius
                // 0.2 puts the centre 0.1 above the hit.
                centerWorld = hitWorld + hitNormal * (settings != null ? settings.lift : 1f) * radiusWorld;
            }
        }
        else
        {
            // Air: the brush floats along the ray - at the hover depth, or at the depth latched when the stroke began.
            float depth = spraying ? latchedDepth : AirDepth(cam, ray);
            // Clamped to twice the near clip distance so the centre never sits at or behind the
            // camera.
            centerWorld = ray.GetPoint(Mathf.Max(cam.nearClipPlane * 2f, depth));
            cursorValid = true;
        }

        if (cursorValid)
        {
            // haveLastCenter avoids a velocity spike from a jump out of the default position, and
            // the deltaTime check avoids dividing by zero. With a 0.35 blend, a jump from 0 to 10
            // reads 3.5 on the first frame.
            if (haveLastCenter && Time.deltaTime > 0f)
            {
                // Smoothed so one twitching frame does not flip the streak axis back and forth across a stroke.
                brushVelocity = Vector3.Lerp(brushVelocity, (centerWorld - lastCenter) / Time.deltaTime, 0.35f);
            }
            lastCenter = centerWorld;
            haveLastCenter = true;
        }
    }

    /// <summary>
    /// Returns a distance along the ray. The dot product projects the surface hit, else the orbit
    /// pivot, onto the ray; failing both it uses twice the model size. Push times radius is then
    /// added: a hit 5 units away with Push 1 and radius 0.2 gives 5.2, so the brush centre sits one
    /// radius behind the surface.
    /// </summary>
    public float AirDepth(Camera cam, Ray ray)
    {
        float depth;
        if (cursorOnModel)
        {
            depth = Vector3.Dot(hitWorld - ray.origin, ray.direction);
        }
        else if (orbitCamera != null && orbitCamera.TryGetPivotWorldPosition(out Vector3 pivot))
        {
            depth = Vector3.Dot(pivot - ray.origin, ray.direction);
        }
        else
        {
            depth = modelSize * 2f;
        }
        return depth + (settings != null ? settings.push : 1f) * radiusWorld;
    }

    void BeginStroke(Camera cam, Vector2 pos)
    {
        Ray ray = cam.ScreenPointToRay(pos);
        latchedDepth = AirDepth(cam, ray);
        spraying = true;
        erasing = CtrlHeld();
        // Starts as if 0.02 s had already passed, so the first frame sprays at once. With Flow 200
        // it starts at 4, so the first frame spawns at least 4 drops.
        spawnAccumulator = settings != null ? settings.flow * 0.02f : 1f;
        dropsThisStroke = 0;
        erasedThisStroke = 0;
        brushVelocity = Vector3.zero;
        strokesThisSession++;
    }

    public void EndStroke()
    {
        // No stroke means no message, so repeated calls from Update and SetActive stay silent.
        if (!spraying) { return; }
        spraying = false;
        pressLive = false;
        // Erase results take priority, then the store's drop limit, then the count added.
        if (erasing)
        {
            Say(erasedThisStroke > 0 ? "Droplets: erased " + erasedThisStroke + " drops (" + Count() + " left)." : "Droplets: nothing to erase there.");
        }
        else if (store != null && store.hitLimit)
        {
            Say("Droplets: the model holds at most " + store.maxDrops + " drops. Erase some (Ctrl+hold) or Clear All to spray more.");
        }
        else if (dropsThisStroke > 0)
        {
            Say("Droplets: +" + dropsThisStroke + " drops (" + Count() + " in all). Ctrl+hold to erase, Ctrl+Z to undo the stroke.");
        }
        erasing = false;
        if (optionsPanel != null && optionsPanel.IsOpen()) { optionsPanel.Refresh(); }
    }

    int Count()
    {
        return store != null ? store.Count : 0;
    }

    void Spray(Transform root, float dt)
    {
        if (store == null || settings == null) { return; }
        Vector3 localCenter = root.InverseTransformPoint(centerWorld);
        float sc = RootScale(root);
        if (erasing)
        {
            // The world radius is divided by the root's average scale to match the store's local
            // units. Erasing spawns nothing.
            int removed = store.EraseSphere(localCenter, radiusWorld / sc);
            if (removed > 0)
            {
                erasedThisStroke += removed;
                store.Changed();
            }
            return;
        }
        spawnAccumulator += settings.flow * dt;
        // Flow 300 at 0.016 s adds 4.8: 4 drops spawn and 0.8 carries over. Above maxDropsPerFrame
        // the surplus stays in the accumulator for later frames.
        int spawns = Mathf.Min(maxDropsPerFrame, Mathf.FloorToInt(spawnAccumulator));
        spawnAccumulator -= spawns;
        if (spawns <= 0) { return; }
        int added = 0;
        for (int i = 0; i < spawns; i++)
        {
            // Stops as soon as the store refuses a drop, and store.Changed is called once per
            // frame, not once per drop.
            if (!AddDrop(root, RandomPointInSphere(centerWorld, radiusWorld), sc)) { break; }
            added++;
        }
        if (added > 0)
        {
            dropsThisStroke += added;
            store.Changed();
        }
    }

    /// <summary>Spread 0 is uniform in volume; a higher Spread gathers the points toward the centre.</summary>
    public Vector3 RandomPointInSphere(Vector3 center, float r)
    {
        // r times u to the power 1/3 is uniform in volume. A larger exponent crowds points inward:
        // for u = 0.5, Spread 0 gives 0.79r and Spread 1 gives 0.33r.
        float k = Mathf.Lerp(1f / 3f, 1.6f, settings != null ? settings.spread : 0.25f);
        return center + Random.onUnitSphere * (r * Mathf.Pow(Random.value, k));
    }

    /// <summary>One drop at a model-local point of a world point, sizes and shape rolled the way the options say. False once the drop is not added.</summary>
    public bool AddDrop(Transform root, Vector3 world, float sc)
    {
        DropletSettings s = settings;
        // dropSize 0.01 on a model of size 2 with sizeVary 0.5 rolls a world size between 0.01 and
        // 0.03. baseR is that size in local units and is never below 1e-7.
        float worldSize = s.dropSize * modelSize * (1f + Random.Range(-s.sizeVary, s.sizeVary));
        float baseR = Mathf.Max(1e-7f, worldSize / sc);
        float st = s.streak * (1f + Random.Range(-s.streakVary, s.streakVary));
        // A negative streak roll leaves a round drop, where length equals baseR. st = 2 makes the
        // drop 3 times baseR long.
        float length = baseR * (1f + Mathf.Max(0f, st));
        Vector3 axis = StreakAxis(root, st > 0.01f);
        Vector3 side = RandomPerpendicular(axis);
        // The store's result becomes the return value, so Spray and FillInside stop when the store
        // is full.
        return store.Add(root.InverseTransformPoint(world), axis, side, baseR, length, DropColor(), s.shape);
    }

    Vector3 StreakAxis(Transform root, bool streaked)
    {
        // Unstreaked drops get a random orientation. Streaked drops point randomly with streakDir
        // 2, or along the motion with streakDir 1 once the brush is fast enough, else straight
        // down.
        if (!streaked) { return Random.onUnitSphere; }
        Vector3 axis;
        if (settings.streakDir == 2) { axis = Random.onUnitSphere; }
        else if (settings.streakDir == 1 && brushVelocity.magnitude > minStrokeSpeed * modelSize) { axis = brushVelocity.normalized; }
        else { axis = Vector3.down; }
        // Wobble tilts the axis by a random angle up to its value.
        if (settings.wobble > 0.01f)
        {
            axis = Quaternion.AngleAxis(Random.Range(0f, settings.wobble), RandomPerpendicular(axis)) * axis;
        }
        // The axis is converted to the root's local space because the store holds model-local
        // data.
        Vector3 local = root.InverseTransformDirection(axis);
        // A degenerate scale can take the axis to zero - fall back to down.
        return local.sqrMagnitude > 1e-12f ? local.normalized : Vector3.down;
    }

    Color DropColor()
    {
        Color c;
        if (settings.useBrushColor)
        {
            if (paintEngine == null) { paintEngine = FindObjectOfType<PaintEngine>(true); }
            c = paintEngine != null ? paintEngine.brushColor : Color.white;
        }
        else { c = settings.color; }
        if (settings.brightVary > 0.001f)
        {
            // Brightness varies in quarter steps.
            float q = Mathf.Round(Random.Range(-4f, 4f)) / 4f;
            float f = 1f + q * settings.brightVary;
            c = new Color(c.r * f, c.g * f, c.b * f, 1f);
        }
        c.a = 1f;
        return c;
    }

    static Vector3 RandomPerpendicular(Vector3 axis)
    {
        // Any perpendicular direction will do.
        Vector3 r = Vector3.Cross(axis, Random.onUnitSphere);
        if (r.sqrMagnitude < 1e-6f) { r = Vector3.Cross(axis, Vector3.up); }
        if (r.sqrMagnitude < 1e-6f) { r = Vector3.Cross(axis, Vector3.right); }
        return r.normalized;
    }

    /// <summary>
    /// Mean of the absolute lossy scale components: (2, 2, -2) gives 2. Returns 1 for a missing
    /// root or a near-zero scale.
    /// </summary>
    public static float RootScale(Transform root)
    {
        if (root == null) { return 1f; }
        Vector3 ls = root.lossyScale;
        float s = Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z);
        s = s / 3f;
        return s < 1e-9f ? 1f : s;
    }

    /// <summary>
    /// Fills the model's closed interior with drops at Fill Count.
    ///
    /// Random points are drawn from the model's bounds and kept only where DropletInside says they lie inside the model.
    /// </summary>
    public void FillInside()
    {
        Transform root = ModelRoot();
        if (root == null || store == null || settings == null) { Say("Droplets: load a model first."); return; }
        RefreshModelSize(true);
        Bounds bounds;
        if (!ModelBounds(root, out bounds)) { Say("Droplets: the model has no surfaces to fill."); return; }
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        float sc = RootScale(root);
        int want = settings.fillCount;
        int placed = 0;
        int tries = 0;
        int maxTries = want * 40;
        float reach = bounds.size.magnitude * 1.5f + modelSize;
        // Streaks of a fill must not follow the motion of the last stroke.
        Vector3 brushVelocitySaved = brushVelocity;
        brushVelocity = Vector3.zero;
        DropletInside.Begin();
        try
        {
            while (placed < want && tries < maxTries)
            {
                tries++;
                Vector3 p = new Vector3(Random.Range(bounds.min.x, bounds.max.x), Random.Range(bounds.min.y, bounds.max.y), Random.Range(bounds.min.z, bounds.max.z));
                if (!DropletInside.Inside(p, reach)) { continue; }
                if (!AddDrop(root, p, sc)) { break; }
                placed++;
            }
        }
        finally { DropletInside.End(); brushVelocity = brushVelocitySaved; }
        lastFillPlaced = placed;
        lastFillTried = tries;
        lastFillMs = (int)sw.ElapsedMilliseconds;
        if (placed > 0) { store.Changed(); }
        SyncUI();
        if (placed == 0) { Say("Droplets: Fill Inside found no inside to fill - it needs a closed shape, like a globe or a bottle. Spray with Place: Air instead."); return; }
        if (placed < want) { Say("Droplets: filled the inside with " + placed + " of " + want + " drops (the closed space is small, or the drop limit was reached). Ctrl+Z undoes it."); return; }
        Say("Droplets: filled the inside with " + placed + " drops. Ctrl+Z undoes it.");
    }

    /// <summary>
    /// Only enabled renderers without PaintSurfaceExclude count. The first sets the bounds and the
    /// rest are encapsulated. Returns false when none qualify.
    /// </summary>
    static bool ModelBounds(Transform root, out Bounds b)
    {
        b = default(Bounds);
        bool any = false;
        Renderer[] rs = root.GetComponentsInChildren<Renderer>(false);
        for (int i = 0; i < rs.Length; i++)
        {
            Renderer r = rs[i];
            if (r == null || !r.enabled) { continue; }
            if (r.GetComponent<PaintSurfaceExclude>() != null) { continue; }
            if (!any) { b = r.bounds; any = true; }
            else { b.Encapsulate(r.bounds); }
        }
        return any;
    }

    /// <summary>True when the tool takes this press for spraying - on the model, or anywhere with Air placement - so OrbitCamera leaves it alone.</summary>
    public bool ClaimsPress(Vector2 pos)
    {
        if (!active || settings == null) { return false; }
        if (PointerInput.NavModifierHeld() || IsPointerOverUI(pos)) { return false; }
        if (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) { return false; }
        if (settings.place == 1) { return true; }
        Camera cam = ResolveCamera();
        return cam != null && Raycast(cam, pos, out _, out _);
    }

    public static bool CtrlHeld()
    {
        Keyboard kb = Keyboard.current;
        // False when no keyboard is present.
        return kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed);
    }

    /// <summary>
    /// The first camera found is cached in viewCamera and returned from then on.
    /// </summary>
    public Camera ResolveCamera()
    {
        if (viewCamera != null) { return viewCamera; }
        if (orbitCamera != null) { viewCamera = orbitCamera.GetComponent<Camera>(); }
        if (viewCamera == null) { viewCamera = Camera.main; }
        return viewCamera;
    }

    /// <summary>
    /// Null while no model is loaded, which stops pointer handling in Update.
    /// </summary>
    public Transform ModelRoot()
    {
        if (modelImporter != null && modelImporter.currentModel != null)
        {
            return modelImporter.currentModel.transform;
        }
        return null;
    }

    /// <summary>Nearest visible model surface under the screen point.</summary>
    public bool Raycast(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero;
        normal = Vector3.up;
        if (cam == null) { return false; }
        Ray ray = cam.ScreenPointToRay(screen);
        int mask = OrientationGizmo.PaintRaycastMask();
        bool hitAny;
        if (submeshVisibility != null)
        {
            hitAny = submeshVisibility.RaycastVisible(ray, float.PositiveInfinity, mask, out RaycastHit h);
            if (hitAny) { world = h.point; normal = h.normal; return true; }
            return false;
        }
        else
        {
            hitAny = Physics.Raycast(ray, out RaycastHit h, float.PositiveInfinity, mask);
            if (hitAny) { world = h.point; normal = h.normal; return true; }
            return false;
        }
    }

    public bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) { return false; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { return false; }
        // The pointer position counts y from the bottom, so y is flipped against Screen.height
        // before conversion. Any picked element counts as UI.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    /// <summary>Blurs a focused text field when you click the model, so keyboard shortcuts reach the app again.</summary>
    public void BlurTextField()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) { return; }
        FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) { return; }
        Focusable f = fc.focusedElement as Focusable;
        VisualElement ve = f as VisualElement;
        for (VisualElement cur = ve; cur != null; cur = cur.parent)
        {
            if (cur is TextField) { f.Blur(); return; }
        }
    }

    /// <summary>Shows a message on the status bar and remembers it.</summary>
    public void Say(string msg)
    {
        // lastSaid is kept even when no status bar is assigned.
        lastSaid = msg;
        if (statusBar != null) { statusBar.SetStatus(msg); }
    }
}
