using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Tools;
using XDPaint.Tools.Image;

/// <summary>Sandstorm mode's tool: one sand brush whose option bar switches between Dust
/// (direction-biased coverage), Spatter (the same coverage speckled with grit) and Pile (a depth
/// heightfield over the model).
///
/// A painted stroke writes coverage to the active layer (with the auto seam fix setting), and coats
/// any webs within the brush footprint. Pile strokes change the field and record an undo step.
/// The camera is locked during the drag and released on pointer-up.</summary>
public class SandstormTool : MonoBehaviour
{
    // modes
    public const int ModeDust = 0;
    public const int ModeSpatter = 1;
    public const int ModePile = 2;

    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;

    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public ShiftStrokeModifier shiftStroke;
    public StrokeDepthLock depthLock;
    public StatusBarController statusBar;

    public SandstormPainter painter;
    public SandstormField field;
    public SandstormCorners corners;
    public SandstormMeshBuilder meshBuilder;
    public SandstormLook look;
    public WebCoatBrush webCoat;
    public SandstormOptionBar optionBar;
    public SandstormSmoother smoother;

    // ---------------- options ----------------
    public int mode = ModeDust;
    /// <summary>Erase: pile strokes remove sand and webs are dusted off.</summary>
    public bool @remove;
    public bool sandActive;
    public int strokes;
    public int pileDabs;
    bool strokePainting;
    bool cameraLocked;
    Vector2 lastPaintScreen;
    float[] pileBefore;
    /// <summary>Smooth (pile mode, Shift held at press): levels the heap under the brush instead of
    /// piling sand.</summary>
    public bool smoothStroke;
    bool pileChanged;
    float strokeSeed;
    public float webPaintAmount = 0.35f; // Dust mode: coverage deposited per dab
    public float webPaintBuild = 0.1f;   // Spatter mode: same
    public float webPileBuild = 0.6f;    // Pile mode
    /// <summary>Falling direction in MODEL space. Zero = the model's up axis.</summary>
    public Vector3 direction = Vector3.up;
    public float angle = 35f;      // storm bandwidth, degrees off the direction
    public float softness = 25f;   // direction-mix sigma, degrees
    public float depthFraction = 0.04f; // of the model size
    public float reachFraction = 0.08f;
    public float flatHold = 0.2f;  // only upward FLAT faces keep sand above this tilt (0..1)
    public float flow = 0.5f;      // continuous flow; pile: pile amount per dab
    public bool settleOnRelease = true; // relax the pile at the end of a pile stroke
    public int resolution = 256;   // field longest side (pixels)
    public float hardness = 0.35f; // ring falloff of every mode
    public float spatterDensity = 0.3f;
    public float gritFraction = 0.004f; // grit size = this × the model's longest side
    public string lastStatus = "";
    float lastRadiusPx = 32f;
    /// <summary>Per-candidate scratch reused across dab segments.</summary>
    readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>();

    const string KeyMode      = "smp.sandstorm.mode";
    const string KeyAngle     = "smp.sandstorm.angle";
    const string KeySoft      = "smp.sandstorm.soft";
    const string KeyDepth     = "smp.sandstorm.depth";
    const string KeyReach     = "smp.sandstorm.reach";
    const string KeyFlat      = "smp.sandstorm.flat";
    const string KeyFlow      = "smp.sandstorm.flow";
    const string KeyRes       = "smp.sandstorm.res";
    const string KeyDensity   = "smp.sandstorm.density";
    const string KeyGrit      = "smp.sandstorm.grit";
    const string KeySettle    = "smp.sandstorm.settle";

    void Awake()
    {
        LoadOptions();
    }

    // ---------------- options ----------------

    /// <summary>Pull the saved sandstorm.* prefs into the tool, clamped to their ranges.</summary>
    public void LoadOptions()
    {
        // Each saved value is clamped on load, so an out-of-range pref written elsewhere cannot
        // push the tool outside the ranges the option bar works with; a missing key keeps the
        // field's current value.
        mode = Mathf.Clamp(PlayerPrefs.GetInt(KeyMode, mode), ModeDust, ModePile);
        angle = Mathf.Clamp(PlayerPrefs.GetFloat(KeyAngle, angle), 0f, 90f);
        softness = Mathf.Clamp(PlayerPrefs.GetFloat(KeySoft, softness), 0f, 60f);
        depthFraction = Mathf.Clamp(PlayerPrefs.GetFloat(KeyDepth, depthFraction), 0.002f, 0.2f);
        reachFraction = Mathf.Clamp(PlayerPrefs.GetFloat(KeyReach, reachFraction), 0.01f, 0.4f);
        flatHold = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyFlat, flatHold));
        flow = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyFlow, flow));
        resolution = Mathf.Clamp(PlayerPrefs.GetInt(KeyRes, resolution), 64, 512);
        spatterDensity = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyDensity, spatterDensity));
        gritFraction = Mathf.Clamp(PlayerPrefs.GetFloat(KeyGrit, gritFraction), 0.0005f, 0.03f);
        // The settle flag is stored as an int, where any nonzero value reads as on, matching
        // SaveOptions' 1 or 0.
        settleOnRelease = PlayerPrefs.GetInt(KeySettle, settleOnRelease ? 1 : 0) != 0;
    }

    public void SaveOptions()
    {
        PlayerPrefs.SetInt(KeyMode, mode);
        PlayerPrefs.SetFloat(KeyAngle, angle);
        PlayerPrefs.SetFloat(KeySoft, softness);
        PlayerPrefs.SetFloat(KeyDepth, depthFraction);
        PlayerPrefs.SetFloat(KeyReach, reachFraction);
        PlayerPrefs.SetFloat(KeyFlat, flatHold);
        PlayerPrefs.SetFloat(KeyFlow, flow);
        PlayerPrefs.SetInt(KeyRes, resolution);
        PlayerPrefs.SetFloat(KeyDensity, spatterDensity);
        PlayerPrefs.SetFloat(KeyGrit, gritFraction);
        PlayerPrefs.SetInt(KeySettle, settleOnRelease ? 1 : 0);
        // Saving also re-derives the cell-based corner and repose settings, so a changed reach,
        // depth or flat-hold slider takes effect without rebuilding the field.
        PushReach();
    }

    /// <summary>World-space reach → local cells for the corners, the slope range from the max
    /// depth, and the repose's spread and stick depths.</summary>
    public void PushReach()
    {
        // A zero or negative cell size would divide by zero below, so nothing is pushed until the
        // field has real cells.
        if (corners == null || field == null || field.cell <= 0f) return;
        // Reach is a fraction of the model size converted to cells and never drops below one cell,
        // e.g. 0.08 × size 10 ÷ cell 0.05 = 16 cells.
        corners.reachCells = Mathf.Max(1f, reachFraction * field.modelSize / field.cell);
        // The slope range scales with the max pile depth, so deeper piles get proportionally wider
        // slopes.
        corners.slopeCells = corners.slopeRatio * MaxDepthLocal() / field.cell;
        var repose = field.Repose();
        repose.spreadDepth = MaxDepthLocal();
        // Flat-top hold: sand that stays where it lands on upward flat faces.
        repose.stickDepth = flatHold * MaxDepthLocal() * 0.5f;
    }

    /// <summary>The current falling direction in MODEL space (zero → the model's up axis).</summary>
    public Vector3 StormDirection() => direction.sqrMagnitude > 1e-12f ? direction.normalized : Vector3.up;

    /// <summary>Mode switch: ends the current stroke, saves the options and syncs the option bar.</summary>
    public void SetMode(int m)
    {
        // An out-of-range mode is clamped rather than rejected, and reselecting the current mode
        // does nothing, so no stroke is ended and nothing is saved.
        int clamped = Mathf.Clamp(m, ModeDust, ModePile);
        if (clamped == mode) return;
        // The open stroke must end under the old mode, because EndStroke commits either the
        // painter or the pile depending on the mode.
        if (strokePainting) EndStroke();
        mode = clamped;
        SaveOptions();
        if (optionBar != null) optionBar.SyncFromTool();
    }

    /// <summary>Activating claims the pointer via the input blocker and shows the option bar;
    /// deactivating ends any stroke and releases the camera.</summary>
    public void SetActive(bool on)
    {
        sandActive = on;
        if (paintInputBlocker != null) paintInputBlocker.sandstormToolActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (!on)
        {
            if (strokePainting) EndStroke();
            LockCamera(false);
        }
    }

    // ---------------- update ----------------
    void Update()
    {
        // While inactive, pointer input is ignored completely; SetActive(false) has already ended
        // the stroke and released the camera.
        if (!sandActive) return;

        // Dormant tools and any state other than Painting close an open stroke and free the
        // camera, so a drag interrupted by UI or a state change never stays locked.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) EndStroke();
            LockCamera(false);
            return;
        }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting ||
            paintEngine == null || layerManager == null)
        {
            if (strokePainting) EndStroke();
            LockCamera(false);
            return;
        }
        if (viewCamera == null) viewCamera = Camera.main;
        // Without a camera the ray cannot be built, so the frame is skipped; any open stroke stays
        // open until a later frame.
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 pos = PointerInput.Position();
        // Pile mode: Shift held at press latches a smoothing stroke; other modes reset the latch.
        if (PointerInput.WasPressedThisFrame())
            smoothStroke = mode == ModePile && PointerInput.ShiftHeld();
        // Smoothing strokes skip the Shift line constraint, because Shift already means smoothing
        // in pile mode.
        Vector2 effective = shiftStroke != null && !smoothStroke ? shiftStroke.Constrain(pos) : pos;
        bool cameraActive = orbitCamera != null &&
            (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool pressOverMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(pos);

        // A press that the colour picker consumes starts no stroke; the UI check keeps presses on
        // panels away from the picker.
        if (PointerInput.WasPressedThisFrame() && !IsPointerOverUI(pos) && LookColorPicker.ConsumePress(pos))
            return;

        // A press starts a stroke only when the camera is not navigating, the press is outside the
        // magic area and it is not over UI.
        if (PointerInput.WasPressedThisFrame() && !cameraActive && !pressOverMagicArea && !IsPointerOverUI(pos))
        {
            BeginStroke();
            // Shift latch: when a previous stroke left a connect anchor, join its endpoint to this
            // press with a straight line.
            var connectAnchor = Vector2.zero;
            bool connected = !smoothStroke && shiftStroke != null && shiftStroke.TakeConnectAnchor(out connectAnchor);
            // Press frame paints the point on contact at strength 1; a press that paints nothing
            // cancels cleanly.
            bool painted;
            // A connected press paints the whole line from the previous stroke's end and counts as
            // painted even if no dab lands.
            if (connected) { PaintSegment(connectAnchor, effective, false); painted = true; }
            else painted = PaintAt(effective, 1f);
            if (painted || connected)
            {
                strokePainting = true;
                lastPaintScreen = effective;
                LockCamera(true);
                AfterFrame();
            }
            else CancelStroke();
            // The shift modifier records the press position even for a cancelled stroke, so a
            // later constrained drag has an origin.
            if (shiftStroke != null && !smoothStroke) shiftStroke.BeginStroke(effective);
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // Camera navigation that starts mid-drag ends the stroke at once instead of painting
            // during the orbit.
            if (cameraActive) { EndStroke(); LockCamera(false); return; }
            PaintSegment(lastPaintScreen, effective, true);
            lastPaintScreen = effective;
            AfterFrame();
        }
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            // The release frame paints the final segment before committing, so the last bit of
            // movement is not lost.
            PaintSegment(lastPaintScreen, effective, true);
            lastPaintScreen = effective;
            AfterFrame();
            EndStroke();
            LockCamera(false);
        }
    }

    void OnDisable()
    {
        if (strokePainting) EndStroke();
        LockCamera(false);
    }

    // ---------------- strokes ----------------
    bool PaintMode() => mode == ModeDust || mode == ModeSpatter;

    void BeginStroke()
    {
        var webs = WebCoat();
        if (webs != null) webs.BeginStroke();
        strokeSeed = UnityEngine.Random.Range(0f, 1000f);
        // Paint modes open a painter stroke; pile mode instead snapshots the depth so the whole
        // stroke becomes one undo step.
        if (PaintMode())
        {
            if (painter == null) return;
            painter.BeginStroke();
            // One seed per stroke keeps the spatter pattern stable across all of the stroke's
            // dabs.
            painter.SetSpatter(mode == ModeSpatter, spatterDensity, GritFrequency(), strokeSeed);
        }
        else
        {
            EnsureField();
            pileBefore = field != null ? field.CopyDepth() : null;
            pileChanged = false;
        }
    }

    /// <summary>A click (or an unusable first frame) commits whatever it managed to paint — an empty
    /// stroke leaves no step.</summary>
    void CancelStroke()
    {
        if (painter != null && PaintMode() && painter.strokeOpen)
        {
            // A click that touched the layer is still committed; only an untouched stroke is
            // released without a step.
            if (painter.TouchedAny) painter.Commit(AutoSeamFixEnabled());
            else painter.ReleaseStroke();
        }
        pileBefore = null;
        var webs = WebCoat();
        if (webs != null) webs.EndStroke("Dust on webs");
        if (shiftStroke != null) shiftStroke.CancelStroke();
    }

    void EndStroke()
    {
        bool changed = false;
        if (PaintMode())
        {
            if (painter != null && painter.strokeOpen)
            {
                changed = painter.TouchedAny;
                if (changed) painter.Commit(AutoSeamFixEnabled());
                else painter.ReleaseStroke();
            }
        }
        else
        {
            // Smooth latch: no relax here; the heap stays exactly where it is.
            if (!smoothStroke && field != null && field.hit != null)
            {
                SandstormRepose repose = field.Repose();
                // Settle on release runs the end-of-stroke relax passes over the dirty points;
                // with settle off, the dirty marks are dropped so they don't leak into the next
                // stroke.
                if (settleOnRelease) { if (repose.RelaxDirty(repose.passesAtEnd)) pileChanged = true; }
                else repose.ClearDirty();
            }
            changed = pileChanged;
            // The undo step pairs the depth snapshot from BeginStroke with the depth now, so the
            // relax above is included in the step.
            if (pileChanged && field != null) RecordPileUndo(pileBefore, smoothStroke ? "Sand smooth" : "Sand stroke");
            pileBefore = null;
            pileChanged = false;
        }
        var webs = WebCoat();
        if (webs != null)
        {
            // The web label follows the erase flag only in pile mode; paint modes always deposit
            // on webs.
            if (webs.EndStroke(mode == ModePile && @remove ? "Dust off webs" : "Dust on webs")) changed = true;
        }
        if (shiftStroke != null)
        {
            // Only a stroke that changed something leaves a connect anchor for the next Shift
            // press.
            if (changed && !smoothStroke) shiftStroke.NoteStrokeEnd(lastPaintScreen);
            else shiftStroke.CancelStroke();
        }
        if (smoothStroke && changed) Status("Sand: smoothed.");
        strokePainting = false;
        // The stroke counter rises for every ended stroke, including ones that changed nothing.
        strokes++;
    }

    void AfterFrame()
    {
        // Paint modes composite once per frame, after all of that frame's dabs, rather than once
        // per dab.
        if (PaintMode() && painter != null) painter.Composite(PaintColor(), PaintOpacity());
        // Live per-frame settle of the points the stroke touched; smoothing strokes skip it.
        if (mode == ModePile && !smoothStroke && field != null && field.hit != null)
        {
            var repose = field.Repose();
            if (repose.RelaxDirty(repose.passesPerFrame)) pileChanged = true;
        }
    }

    void PaintSegment(Vector2 from, Vector2 to, bool allowDwell)
    {
        float dist = Vector2.Distance(from, to);
        // Moves under half a pixel draw no segment; this stops stationary frames from stacking
        // dabs in paint modes.
        if (dist < 0.5f)
        {
            // Held still in pile mode is a dwell: dabs in place at a frame-rate trickle.
            if (allowDwell && mode == ModePile)
                PaintAt(to, Mathf.Clamp01(Time.deltaTime * 30f));
            return;
        }
        const float sample = 0.35f; // dense enough for the ring falloff to read as one dab
        // Dab spacing is 0.35 of the last screen radius but at least 4 px, e.g. a 32 px radius
        // gives 11.2 px steps.
        float screenR = Mathf.Max(4f, lastRadiusPx * sample);
        // Steps are capped at 1024 so a long jump between frames cannot stall the frame.
        int steps = Mathf.Clamp(Mathf.CeilToInt(dist / screenR), 1, 1024);
        // Stepping starts at i = 1 because the segment's start point was already painted by the
        // previous frame or by the press.
        for (int i = 1; i <= steps; i++)
            PaintAt(Vector2.Lerp(from, to, (float)i / steps), 1f);
    }

    bool PaintAt(Vector2 screenPos, float strength)
    {
        // Paint modes refuse to draw while the guard reports tape authoring, and the refusal is
        // noted for the user.
        if (PaintMode() && painter != null && painter.Guard().TapeAuthoring())
        {
            painter.guard.NoteRefusal("Sand");
            return false;
        }
        Ray r = viewCamera.ScreenPointToRay(screenPos);
        if (mode == ModePile && smoothStroke)
            return SmoothAtScreen(r, strength);
        RaycastHit hit;
        bool hitModel = paintEngine.PaintRaycast(r, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit);
        // A hit without a triangle index or collider cannot be mapped to a mesh or submesh, so it
        // counts as a miss on the model.
        hitModel = hitModel && hit.triangleIndex >= 0 && hit.collider != null;
        float brushSize = brushSettings != null ? brushSettings.radius : 0.25f;
        // Webs are coated before the model checks, so they are reached even when the model is
        // missed, gated or refused below.
        bool webbed = CoatWebs(r, hitModel, hit, brushSize, strength);
        if (!hitModel) return webbed; // webs can be reached past the model's silhouette
        // The depth lock can reject dabs that jump to another depth; webs coated above still
        // count.
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal, brushSize)) return webbed;
        // The screen radius is refreshed only on accepted model hits, and it sets the spacing of
        // the next segment.
        lastRadiusPx = ScreenRadiusPx(hit.point, brushSize);
        if (mode == ModePile) return PileAt(hit, brushSize, strength) || webbed;

        Mesh mesh = PaintGate.HitMesh(hit);
        if (mesh == null) return webbed;
        int sub = PaintGate.SubmeshOf(mesh, hit.triangleIndex);
        PaintManager pm = PaintGate.Resolve(paintEngine, hit.collider.gameObject, sub);
        if (pm == null || painter == null) return webbed;
        painter.SetDab(viewCamera, screenPos, lastRadiusPx, hardness, StormDirection(), angle, softness);
        bool painted = painter.DrawCoverage(pm, mesh, hit.collider.transform.localToWorldMatrix);
        // Each mirror candidate is drawn with its own mesh and matrix; any one that paints makes
        // the dab count as painted.
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, r, hit, brushSize, mirrorScratch, (c, cMesh, cObjToWorld) =>
        {
            if (painter.DrawCoverage(c.pm, cMesh, cObjToWorld)) painted = true;
        });
        return painted || webbed;
    }

    /// <summary>The web coat brush, looked up once when not assigned.</summary>
    public WebCoatBrush WebCoat()
    {
        if (webCoat == null) webCoat = WebCoatBrush.Find();
        return webCoat;
    }

    bool CoatWebs(Ray ray, bool hitModel, RaycastHit hit, float worldR, float strength)
    {
        var webs = WebCoat();
        if (webs == null || !webs.HasWebs()) return false;
        // Webs behind the model surface are excluded by limiting the ray to the hit distance.
        float maxT = hitModel ? hit.distance : float.PositiveInfinity;
        if (PaintMode())
            return webs.Dab(ray, maxT, worldR, hardness,
                            webPaintAmount * Mathf.Clamp01(strength) * PaintOpacity(),
                            webPaintBuild, PaintColor(), remove: false);
        Color baseColor = look != null ? look.BaseColor() : new Color(0.86f, 0.78f, 0.6f, 1f);
        return webs.Dab(ray, maxT, worldR, hardness,
                        Mathf.Lerp(0.1f, 0.45f, flow) * Mathf.Clamp01(strength),
                        webPileBuild, baseColor, remove);
    }

    bool PileAt(RaycastHit hit, float worldR, float strength)
    {
        Transform root = ModelRoot();
        // Pile dabs land only on the loaded model's hierarchy, never on other colliders in the
        // scene.
        if (root == null || !hit.collider.transform.IsChildOf(root)) return false;
        if (!EnsureField()) return false;
        float maxEff = MaxDepthLocal();
        // Each dab adds 2% to 25% of the max depth by flow, e.g. flow 0.5 gives 0.135 × max depth.
        float amount = maxEff * Mathf.Lerp(0.02f, 0.25f, flow) * Mathf.Clamp01(strength);
        if (field.Dab(hit.point, worldR, amount, maxEff, hardness,
                      angle, softness, remove, flatHold))
        {
            pileChanged = true;
            pileDabs++;
        }
        // A hit on the model counts as painted even when the field did not change, so the stroke
        // stays open.
        return true;
    }

    /// <summary>Smoothing pile stroke: raycast for the top of the heap (model raycast otherwise),
    /// then level it under the brush.</summary>
    bool SmoothAtScreen(Ray ray, float strength)
    {
        if (smoother == null || !EnsureField()) return false;
        Transform root = ModelRoot();
        Vector3 point;
        // The heap top is tried first so smoothing follows the sand surface, and the bare model
        // surface is used only where the ray misses the heap.
        if (!smoother.RaycastTop(ray, out point))
        {
            RaycastHit hit;
            if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit))
                return false;
            if (hit.collider == null || root == null || !hit.collider.transform.IsChildOf(root)) return false;
            point = hit.point;
        }
        float brushSize = brushSettings != null ? brushSettings.radius : 0.25f;
        lastRadiusPx = ScreenRadiusPx(point, brushSize);
        // Smoothing strength scales with flow from 0.15 to 0.7, e.g. flow 0.5 gives 0.425.
        float s = Mathf.Lerp(0.15f, 0.7f, flow) * Mathf.Clamp01(strength);
        if (smoother.SmoothAt(point, brushSize, s))
        {
            pileChanged = true;
            pileDabs++;
        }
        return true;
    }

    // ---------------- geometry helpers ----------------
    public Transform ModelRoot()
    {
        GameObject m = appManager != null && appManager.modelImporter != null ? appManager.modelImporter.currentModel : null;
        return m != null ? m.transform : null;
    }

    /// <summary>Max pile depth in MODEL space: the field's model size × the depth fraction.</summary>
    public float MaxDepthLocal() =>
        (field != null && field.modelSize > 0f ? field.modelSize : 1f) *
        Mathf.Clamp(depthFraction, 0.002f, 0.2f);

    public float ModelSizeWorld()
    {
        Transform root = ModelRoot();
        if (root == null) return 1f;
        if (field != null && field.IsBuiltFor(root))
            return Mathf.Max(1e-4f, field.modelSize * root.TransformVector(field.axisU).magnitude);
        Renderer[] rs = root.GetComponentsInChildren<Renderer>();
        bool any = false;
        Bounds b = new Bounds();
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] == null || !rs[i].enabled) continue;
            // Bounds are started from the first enabled renderer rather than the default zero
            // bounds, which would otherwise include the origin.
            if (!any) { b = rs[i].bounds; any = true; }
            else b.Encapsulate(rs[i].bounds);
        }
        if (!any) return 1f;
        // The longest bounds side is used, floored at 1e-4 so GritFrequency never divides by zero.
        return Mathf.Max(1e-4f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
    }

    /// <summary>Grit frequency: 1 / (gritFraction × the model's longest side).</summary>
    public float GritFrequency() =>
        1f / Mathf.Max(1e-5f, ModelSizeWorld() * Mathf.Clamp(gritFraction, 0.0005f, 0.03f));

    // ---------------- field accessors ----------------
    /// <summary>Make sure the field is built for the current model (built along the storm
    /// direction when it isn't).</summary>
    public bool EnsureField()
    {
        if (field == null) return false;
        Transform root = ModelRoot();
        if (root == null) { Status("Sand: load a model first."); return false; }
        // Even an already built field gets PushReach, so reach and depth edits apply before every
        // use.
        if (field.IsBuiltFor(root)) { PushReach(); return true; }
        // A new field is built along the current storm direction; changing the direction later
        // does not rebuild an existing field.
        if (!field.Build(root, root.TransformDirection(StormDirection()), resolution)) { Status($"Sand: {field.lastProblem}"); return false; }
        PushReach();
        Status($"Sand: surface sampled, {field.nx} x {field.RowsIn()}, {field.LayerCount()} level{(field.LayerCount() == 1 ? "" : "s")}, {field.underCanopy} points under overhangs ({field.buildMs} ms).");
        return true;
    }

    /// <summary>Called by the resolution slider: saves the options and rebuilds an already built
    /// field at the new resolution.</summary>
    public void ApplyResolution()
    {
        // The pref is saved before the early return, so an unbuilt field still picks up the new
        // resolution on its next build.
        SaveOptions(); // keep the pref in sync with the slider immediately
        Transform root = ModelRoot();
        // Never built yet: the saved pref applies on the next build.
        if (field == null || root == null || !field.IsBuiltFor(root)) return;
        // The rebuild reuses the field's own up axis converted to world space, not the current
        // storm direction, so a resolution change keeps the storm's orientation.
        if (field.Build(root, root.TransformDirection(field.axisUp), resolution))
        {
            PushReach();
            Status($"Sand: detail {resolution} ({field.nx} x {field.RowsIn()}, {field.LayerCount()} level{(field.LayerCount() == 1 ? "" : "s")}, {field.buildMs} ms).");
        }
        else Status($"Sand: {field.lastProblem}");
    }

    // ---------------- undo/redo ----------------
    void RecordPileUndo(float[] before, string label)
    {
        // Without a before snapshot or an undo journal, no step is recorded and the change stays
        // in place.
        if (field == null || before == null || paintEngine == null || paintEngine.undoJournal == null) return;
        float[] after = field.CopyDepth();
        // The lambdas capture this field instance, so undo restores the depths of the field that
        // was changed even if the tool's field is replaced later.
        SandstormField fld = field;
        paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(label,
            () => fld.RestoreDepth(before),
            () => fld.RestoreDepth(after)));
    }

    // ---------------- buttons ----------------
    /// <summary>Sand button: paint modes paint all tops on the active layer; pile mode covers
    /// the whole field and relaxes it once.</summary>
    public void SandAll()
    {
        // Any open stroke is committed first, so Sand All becomes its own undo step.
        if (strokePainting) EndStroke();

        if (PaintMode())
        {
            if (painter == null) return;
            painter.SetSpatter(mode == ModeSpatter, spatterDensity, GritFrequency(), UnityEngine.Random.Range(0f, 1000f));
            int n = painter.PaintAllTops(StormDirection(), angle, softness, PaintColor(), PaintOpacity(), AutoSeamFixEnabled());
            string what = mode == ModeSpatter ? "spattered the sides of " : "dusted the tops of ";
            int w = WebCoat() != null ? WebCoat().CoatAll(0.8f * PaintOpacity(), webPaintBuild, PaintColor(), remove: false, label: "Dust on all webs") : 0;
            Status((n > 0 ? $"Sand: {what}{n} part{(n == 1 ? "" : "s")} on the active layer." : "Sand: nothing to paint (no visible, unlocked parts).") +
                   (w > 0 ? $" Dusted {w}{(w == 1 ? " web." : " webs.")}" : ""));
            return;
        }

        if (!EnsureField()) return;
        // The snapshot is taken before cover and relax, so one undo removes the whole storm.
        float[] before = field.CopyDepth();
        field.CoverAll(MaxDepthLocal(), angle, softness, flatHold);
        SandstormRepose repose = field.Repose();
        repose.RelaxAll(repose.passesAtEnd); // the whole surface relaxes once at the end
        RecordPileUndo(before, "Sand All");
        int webbed = WebCoat() != null ? WebCoat().CoatAll(1f, webPileBuild, look != null ? look.BaseColor() : new Color(0.86f, 0.78f, 0.6f, 1f), remove: false, label: "Dust on all webs") : 0;
        Status($"Sand: full storm over {field.hitCount} points" +
               (corners != null ? $", {corners.seeds} corner points" : "") +
               (webbed > 0 ? $", {webbed}{(webbed == 1 ? " web" : " webs")}" : "") + ".");
    }

    /// <summary>Clear button: empties the pile (one undo step).</summary>
    public void ClearSand()
    {
        // An unbuilt field has nothing to clear and records no step.
        if (field == null || field.depth == null) return;
        float[] before = field.CopyDepth();
        field.ClearSand();
        RecordPileUndo(before, "Clear sand");
        Status("Sand: cleared.");
    }

    public void Status(string msg)
    {
        lastStatus = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    // ---------------- styling ----------------
    public Color PaintColor()
    {
        Color c = paintEngine != null ? paintEngine.brushColor : Color.white;
        // Alpha is forced to 1 because opacity is applied separately through PaintOpacity.
        return new Color(c.r, c.g, c.b, 1f);
    }

    float PaintOpacity()
    {
        if (brushSettings == null) return 1f;
        return Mathf.Clamp01(brushSettings.opacity);
    }

    float ScreenRadiusPx(Vector3 hitPoint, float worldR)
    {
        Vector3 c = viewCamera.WorldToScreenPoint(hitPoint);
        // The radius is measured along the camera's right axis at the hit depth, so it shrinks
        // with distance; it never drops below 4 px.
        Vector3 e = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldR);
        return Mathf.Max(4f, Vector2.Distance(c, e));
    }

    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    void LockCamera(bool on)
    {
        // Repeated lock or unlock requests are ignored, so the camera's input block is written
        // only on a real change.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null) return false;
        VisualElement root = uiDocument.rootVisualElement;
        if (root == null) return false;
        IPanel panel = root.panel;
        if (panel == null) return false;
        // Panel coordinates run top-down while screen coordinates run bottom-up, so y is flipped
        // before converting.
        Vector2 p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(p) != null;
    }
}
