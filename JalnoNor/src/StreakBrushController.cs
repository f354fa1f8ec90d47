using System.Collections.Generic;
using PaintIn3D;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

// StreakBrushController — Flow v2: a press or drag spawns runners around the brush path.
// Every runner lives briefly, drags its target pixels along its local gravity direction,
// and its footprint thins over life and then beads up. Source spots left behind are
// drained by the Erase pass. Pull reuses the smudge material (SMP/SmudgeBrushProject).
public class StreakBrushController : MonoBehaviour, IPaintGateTool
{
    public PaintMask paintMask;
    public StatusBarController statusBar;
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public StrokeDepthLock depthLock;

    public LayerWrite guard = new LayerWrite();

    [Header("Streak shape")]
    public float streakAmount = 1f;        // 0..1 deposit strength
    public float streakFalloff = 0.5f;     // 0 hard core .. 1 soft/sparse
    public float streakMomentum = 1f;      // 0..1 -> slide time after release
    public float maxMomentumSeconds = 2.5f;
    public float pullRadiusFraction = 0.3f; // target pixels move up to this * brushRadius
    public float wanderFraction = 0.1f;     // lateral meander as a fraction of the move
    public float maxPullUvFraction = 0.15f; // cap per-dab source offset (articulation ceiling)
    public float referenceFps = 60f;       // deposit de-rated at higher frame rates

    [Header("Flow (runners)")]
    public float runLifeSeconds = 2f;       // runner lives this long before beading
    public float runSpeedRadiiPerSec = 9f;  // gravity travel; per-runner multiplier varies it
    public float runnerRadiusMin = 0.1f;    // per-runner footprint scale range
    public float runnerRadiusMax = 0.6f;
    public float spawnPerSecond = 10f;      // runner spawn rate while painting
    public int maxRunners = 96;             // hard cap on concurrent runners
    public float spawnSpacingRadii = 0.9f;  // min spawn spacing along the path (0 = off)
    public float eraseCapPerDab = 0.4f;
    public float dripHardness = 0.85f;      // deposit edge: 0.85=soft bleed .. 1.0=hard teardrop
    public float tailThinning = 0.45f;      // 0 = blob travels whole life; 1 = thins to a point
    public float beadScale = 1.5f;          // settled bead size multiplier
    public int beadFrames = 4;              // frames of stationary bead at the end of life

    [Header("Tap")]
    public float sourceFade = 0.5f;
    public float sourceMinThickness = 0.25f;
    public float sourceThinSeconds = 0.8f;  // drain interval around the drip head

    [Header("Erase pass")]
    public float eraseBackFraction = 0.7f;
    public float eraseRadiusFraction = 0.9f;
    public float eraseHardness = 0.35f;
    public float depthGateMargin = 3f;

    [Header("Drip deposit")]
    public int dripSubSteps = 3;            // deposits per frame so motion stays continuous
    public bool dripDeposit = true;         // discrete connected teardrops
    public float dripGloss = 0.3f;          // leading-edge lacquer sheen
    public float dripRimDark = 0.25f;       // leading-edge rim darkening
    public float dripEdgePx = 1.5f;         // capsule edge antialias width in pixels
    public float dripHeadSwell = 1.3f;      // runner head swells as it leaves (head-high proxy)
    public float dripBeadStretch = 0.9f;    // bead = lengthwise capsule along gravity (drop vs puddle)
    public float dripBeadGloss = 0.55f;     // settled bead sheen (less than live leading edge)
    public float dripMaxStepRadii = 2.5f;   // cap one frame's move (stops blowout during late slide-out)

    // ---- Per-frame source snapshot (shared by the seam-safe smudge passes) ----
    private readonly Dictionary<XDPaint.PaintManager, RenderTexture> snapshots = new Dictionary<XDPaint.PaintManager, RenderTexture>();
    private readonly Dictionary<XDPaint.PaintManager, int> snapshotFrame = new Dictionary<XDPaint.PaintManager, int>();

    // Screen radius of the most recent un-scaled dab; used as the runners' base footprint.
    private float lastRadiusPx = 32f;

    private readonly HashSet<XDPaint.PaintManager> paintedPms = new HashSet<XDPaint.PaintManager>();
    // Flow runners advancing under the finger during the current stroke.
    private readonly List<Runner> runners = new List<Runner>();
    // Screen positions where runners already spawned this stroke (per-stroke spacing check).
    private readonly List<Vector2> strokeSpawns = new List<Vector2>();
    private readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>();
    // Gate tutorial (IPaintGateTool)
    private float gateSavedAmount;
    private float gateSavedOpacity = 1f;

    private Material projectMaterial;
    private bool strokePainting;
    // Camera orbit is suppressed on the touch that starts a drag, exactly like strokes.
    private bool cameraLocked;
    private Vector2 lastPaintScreen;
    // Layer texture and UV of the last painted dab; runners pick their colour there.
    private RenderTexture lastDabRt;
    private Vector2 lastDabUv;
    private float spawnCooldown;

    private StreakSourceDrain sourceDrain;
    private int snapshotVersion;          // bump per sub-step so every step refreshes the cached source

    public bool streakActive;

    // Reads the live layer colour a drip runner carries.
    public StreakColorProbe colorProbe;
    public void SetActive(bool on)
    {
        streakActive = on;
        if (paintInputBlocker != null) paintInputBlocker.streakToolActive = on;
        if (!on) { AbortRun(); ReleaseSnapshots(); }
    }

    // IPaintGateTool ---- the shared gate tutorial drives streak through its uniform interface.
    // Extra pair = the overlay it authors; none for streak.
    public bool IsTapering() => runners.Count > 0 && !strokePainting;

    public string GateToolName => "Streak";
    public bool GateToolActive => streakActive;
    public Camera GateCamera => viewCamera != null ? viewCamera : Camera.main;
    public int GateTapeRefusals => guard.refusals;
    public bool GateAuthorsTape => false;
    public string GateExtraName => null;
    public RenderTexture GateExtraTarget(PaintManager albedoPm) => null;
    public string GateMapName => "Color";
    public bool GateMirrors => true;
    public PaintManager GateTargetFor(PaintManager albedoPm) => albedoPm;
    public string GateNotReady()
    {
        return null; // streak authors directly; the rest is the shared precondition check
    }
    public void GateTestBegin()
    {
        gateSavedAmount = streakAmount;
        streakAmount = 1f;
        // Opacity is saved only when brush settings exist; GateTestEnd restores under the same
        // condition.
        if (brushSettings != null) { gateSavedOpacity = brushSettings.opacity; brushSettings.opacity = 1f; }
    }
    public void GateTestEnd()
    {
        streakAmount = gateSavedAmount;
        if (brushSettings != null) brushSettings.opacity = gateSavedOpacity;
    }

    // Programmatic full-opacity stamp at a screen position (gate demo drags).
    public void GateStrokeBegin(Vector2 at)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null || layerManager == null) return;
        // Gate strokes also finalize any leftover stroke first, so the demo never paints over live
        // runners.
        if (runners.Count > 0 || paintedPms.Count > 0) { runners.Clear(); CommitPaint(); }
        Guard().Begin();
        strokeSpawns.Clear();
        if (EnsureSourceDrain()) sourceDrain.BeginStroke();
        Vector2 dir; float rpx;
        var r0 = FlowDab(at, 1f, 1f, out dir, out rpx);
        if (r0 == DabResult.Miss) return;
        strokePainting = true;
        lastPaintScreen = at;
        if (r0 == DabResult.Painted)
        {
            TouchSource(at, rpx);
            TrySpawn(at, dir, rpx);
            RenderPainted();
        }
    }

    public void GateStrokeTo(Vector2 to)
    {
        if (!strokePainting) return;
        FlowSegment(lastPaintScreen, to);
        lastPaintScreen = to;
        RenderPainted();
    }

    public void GateStrokeEnd()
    {
        // Cancel runners (gate is a one-shot gesture) and commit.
        runners.Clear();
        strokePainting = false;
        if (paintedPms.Count > 0) CommitPaint();
    }

    private void Update()
    {
		if (!streakActive) return;
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { AbortRun(); return; }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) { AbortRun(); return; }
        if (paintEngine == null || layerManager == null) { AbortRun(); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        // Clamped to 0.1s so a frame hitch cannot make runners jump or deposit a burst.
        float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
        spawnCooldown -= dt;
        var mouse = PointerInput.Position();
        bool navActive = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(mouse);
        // Navigation that starts mid-stroke finalizes the stroke immediately. Runners would
        // otherwise smear while the view is moving.
        if (navActive && (strokePainting || runners.Count > 0)) { runners.Clear(); CommitPaint(); LockCamera(false); }

        if (PointerInput.WasPressedThisFrame() && !navActive && !inMagicArea && !IsPointerOverUI(mouse))
        {
            if (!strokePainting)
            {
                // A new drag must never hit live drip runners: finalize the previous
                // stroke's paint now (its runners, mid-drip, would otherwise read
                // partially dripped canvas as their source for a full run).
                if (runners.Count > 0 || paintedPms.Count > 0) { runners.Clear(); CommitPaint(); }
            }
            Guard().Begin();
            strokeSpawns.Clear();
            if (EnsureSourceDrain()) sourceDrain.BeginStroke();
            // Tap = draw (full pull) and spawn the first runner.
            Vector2 dir; float rpx;
            var r = FlowDab(mouse, 1f, 1f, out dir, out rpx);
            if (r != DabResult.Miss)
            {
                strokePainting = true;
                lastPaintScreen = mouse;
                LockCamera(true);
                if (r == DabResult.Painted) { TouchSource(mouse, rpx); TrySpawn(mouse, dir, rpx); RenderPainted(); }
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            if (!navActive)
            {
                FlowSegment(lastPaintScreen, mouse);
                lastPaintScreen = mouse;
                RenderPainted();
            }
        }
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            // Final segment at the release point so FlowDab refreshes lastDabRt/lastDabUv
            // to the LAST touched pixel: runners must sample under the finish,
            // not the previous-frame pixel.
            FlowSegment(lastPaintScreen, mouse);
            lastPaintScreen = mouse;
            RenderPainted();
            LockCamera(false);
            strokePainting = false;
            // Momentum = how far runners keep flowing: cap their life to their current age
            // plus the momentum window (0 => no continuation at all).
            float momentumSeconds = MomentumSeconds();
            if (momentumSeconds <= 0.01f)
            {
                runners.Clear();
            }
            else
            {
                for (int i = 0; i < runners.Count; i++)
                {
                    var ru = runners[i];
                    // Runners keep their age; only the remaining life is trimmed. A runner that
                    // already had less time left is untouched.
                    ru.life = Mathf.Min(ru.life, ru.age + momentumSeconds);
                }
            }
        }

        TickRunners(dt);
        // Draining only runs while the pointer is down; after release the source spots stop
        // fading.
        if (strokePainting && !navActive) TickSourceDrain(dt);
        // Commit waits until every runner has retired, so runners after release still write into
        // the uncommitted stroke.
        if (!strokePainting && runners.Count == 0 && paintedPms.Count > 0) CommitPaint();
    }

    private void OnDisable()
    {
        AbortRun();
        ReleaseSnapshots();
    }

    private void OnDestroy()
    {
        guard.Release();
        ReleaseSnapshots();
        if (projectMaterial != null) Destroy(projectMaterial);
    }

    // ================ Flow (interactive runners) ================

    private void AbortRun()
    {
        runners.Clear();
        strokePainting = false;
        if (paintedPms.Count > 0) CommitPaint();
        LockCamera(false);
    }



    // Fine-grained segment walk so runners spawn and fast strokes leave a solid
    // wet trail. Step ~half a brush radius in screen space.
    private void FlowSegment(Vector2 from, Vector2 to)
    {
        // Steps are half the last full dab radius, but at least 6px. A 100px drag with a 32px
        // radius gives ceil(100/16) = 7 dabs, capped at 1024.
        float stepPx = Mathf.Max(6f, lastRadiusPx * 0.5f);
        float dist = Vector2.Distance(from, to);
        int n = Mathf.Clamp(Mathf.CeilToInt(dist / Mathf.Max(0.5f, stepPx)), 1, 1024);
        for (int i = 1; i <= n; i++)
        {
            var p = Vector2.Lerp(from, to, i / (float)n);
            Vector2 dir; float rpx;
            // Source keep is floored at 0.15, so a drained spot still yields some pull when the
            // brush passes over it again.
            float keep = Mathf.Max(0.15f, SourceKeepAt(p)); // brought-up water must not thin to 0
            var r = FlowDab(p, keep, 1f, out dir, out rpx);
            if (r == DabResult.Painted) { TouchSource(p, rpx); TrySpawn(p, dir, rpx); }
        }
    }

    private bool EnsureSourceDrain()
    {
        if (sourceDrain == null) sourceDrain = GetComponent<StreakSourceDrain>();
        if (sourceDrain == null) sourceDrain = gameObject.AddComponent<StreakSourceDrain>();
        sourceDrain.minThickness = Mathf.Clamp01(sourceMinThickness);
        sourceDrain.thinSeconds = Mathf.Max(0.02f, sourceThinSeconds);
        return sourceDrain != null;
    }

    // Brush passes over the painted source: reload it and reset its thin timer.
    private void TouchSource(Vector2 screenPos, float radiusPx)
    {
        if (sourceFade <= 0.001f) return;
        if (!EnsureSourceDrain()) return;
        sourceDrain.Touch(screenPos, radiusPx);
    }

    // Water left at a screen point; 1 when draining is off.
    private float SourceKeepAt(Vector2 screenPos)
    {
        if (sourceFade <= 0.001f || sourceDrain == null) return 1f;
        return sourceDrain.KeepAt(screenPos);
    }

    // Fade tick while the stroke is down: each draining spot erases part of its source.
    private void TickSourceDrain(float dt)
    {
        if (sourceFade <= 0.001f) return;
        if (sourceDrain == null) return;
        EnsureSourceDrain();
        bool fadedAny = false;
        int nSpotsUpdate = sourceDrain.SpotCount();
        for (int i = 0; i < nSpotsUpdate; i++)
        {
            Vector2 c; float r; float rem;
            if (!sourceDrain.StepSpot(i, sourceFade, dt, out c, out r, out rem)) continue;
            EraseDab(c, r * Mathf.Max(0.1f, eraseRadiusFraction), rem);
            fadedAny = true;
        }
        if (fadedAny) RenderPainted();
    }


    // One runner per spawn band along the path: radius ~ fraction of the brush,
    // random lateral phase so the ring fills in continuously across a drag.
    private void TrySpawn(Vector2 dabPos, Vector2 dir, float radiusPx)
    {
        // Max(1, ...) guarantees room for at least one runner even if maxRunners is set to 0.
        if (spawnCooldown > 0f || runners.Count >= Mathf.Max(1, maxRunners)) return;
        if (spawnSpacingRadii > 0f)
        {
            // Spacing is measured against every spawn point of this stroke, not only the last one.
            // Revisiting a spot does not spawn again until strokeSpawns is cleared.
            float spacing = radiusPx * spawnSpacingRadii;
            for (int i = 0; i < strokeSpawns.Count; i++)
                if (Vector2.Distance(strokeSpawns[i], dabPos) < spacing) return; // too close to a prior spawn this stroke
        }
        strokeSpawns.Add(dabPos);
        spawnCooldown = 1f / Mathf.Max(1f, spawnPerSecond);

        Vector2 perp = new Vector2(-dir.y, dir.x);
        var r = new Runner();
        // Lateral offset is up to 0.7 radius either side of the path, perpendicular to gravity.
        r.pos = dabPos + perp * (Random.Range(-0.7f, 0.7f) * radiusPx);
        r.radiusScale = Random.Range(Mathf.Min(runnerRadiusMin, runnerRadiusMax), Mathf.Max(runnerRadiusMin, runnerRadiusMax));
        r.speedFactor = Random.Range(0.6f, 1.5f);
        r.age = 0f;
        // Life is varied by ±30% so runners from one stroke do not all bead at the same moment.
        r.life = Mathf.Max(0.1f, runLifeSeconds) * Random.Range(0.7f, 1.3f);
        r.prevPos = r.pos;
        r.width = r.radiusScale;
        r.fade = 1f;
        if (dripDeposit)
        {
            // In drip mode a runner is added only when its live colour can be read. Otherwise it
            // would stamp a default colour.
            if (!EnsureColorProbe()) return; // cannot source live color: no ghost pixel
            if (!colorProbe.TryReadLayerPixel(lastDabRt, lastDabUv, out r.color)) return;
        }
        runners.Add(r);
    }

    private bool EnsureColorProbe()
    {
        if (colorProbe == null) colorProbe = GetComponent<StreakColorProbe>();
        if (colorProbe == null) colorProbe = gameObject.AddComponent<StreakColorProbe>();
        return colorProbe != null;
    }

    // Age, thin and retire runners, then advance and deposit the survivors, and
    // present the painted layers once per frame.
    private void TickRunners(float dt)
    {
        if (runners.Count == 0) return;
        bool anyPainted = false;

        // Iterate backwards because runners are removed in place with RemoveAt.
        for (int i = runners.Count - 1; i >= 0; i--)
        {
            var r = runners[i];

            // Settled bead phase with drip deposit: one stretched bead capsule, then retire.
            if (r.beading > 0 && dripDeposit)
            {
                if (DripBead(r)) anyPainted = true;
                runners.RemoveAt(i);
                continue;
            }

            float d;
            if (r.beading > 0)
            {
                Vector2 dir; float rpx;
                // Single-path bead (non-drip dab): stationary dab per frame until beading runs out.
                var res = FlowDab(r.pos, 1f, r.radiusScale * Mathf.Max(0.1f, beadScale), out dir, out rpx, true);
                if (res == DabResult.Painted) anyPainted = true;
                r.beading--;
                if (res != DabResult.Painted || r.beading <= 0) runners.RemoveAt(i);
                continue;
            }

            r.age += dt;
            // One runner = one drip = one duration; fade is the tail of that lifetime.
            float t = Mathf.Clamp01(r.age / Mathf.Max(0.001f, r.life));
            r.fade = (1f - t) * (1f - t);

            if (r.fade <= 0.02f)
            {
                // Max(1, ...) keeps at least one bead frame even when beadFrames is 0 or negative.
                // The beading > 0 branch above retires the runner on the next tick.
                r.beading = Mathf.Max(1, beadFrames); // settle into a bead dab next tick
                continue;
            }
            r.width = r.radiusScale * Mathf.Lerp(1f, Mathf.Clamp01(tailThinning), t);
        }

        // Drip mode lays a single capsule per frame, because DripAdvance already covers the whole
        // frame's move as one connected segment. Only the dab path splits the frame into 1..8
        // sub-steps.
        int sub = dripDeposit ? 1 : Mathf.Clamp(dripSubSteps, 1, 8);
        float partial = 1f / sub;

        for (int pass = 0; pass < sub; pass++)
        {
            // Bumping the version before every pass after the first changes the snapshot key.
            // SourceSnapshot then re-blits the layer, so each sub-step smudges the result of the
            // previous one, not the start-of-frame copy.
            if (pass > 0) snapshotVersion++;

            for (int i = runners.Count - 1; i >= 0; i--)
            {
                var r = runners[i];
                if (r.beading > 0) continue;
                if (dripDeposit)
                {
                    // Continuous capsule deposit: connected teardrop runs, never per-dab rounds.
                    Vector2 gDir; float gRpx;
                    if (!DripAdvance(r, dt, out gDir, out gRpx)) { runners.RemoveAt(i); continue; }
                    anyPainted = true;
                    continue;
                }

                Vector2 dir; float rpx;
                var res = FlowDab(r.pos, r.fade, r.width, out dir, out rpx, true, partial);
                if (res != DabResult.Painted) { runners.RemoveAt(i); continue; }
                anyPainted = true;

                // Gravity travel for this sub-step is capped by the pull distance. The runner
                // never moves further than the pixels it just dragged, so the trail stays
                // connected. Example: rpx 20, speed 9, factor 1, dt 1/60, one step gives 3px. The
                // pull cap at fade 1 is 20*0.3 = 6px, so 3px stands.
                float dist = rpx * Mathf.Max(0f, runSpeedRadiiPerSec) * r.speedFactor * dt / sub;
                float step = rpx * Mathf.Max(0f, pullRadiusFraction) * r.fade * partial;
                if (dist > step) dist = step;
                Vector2 perp = new Vector2(-dir.y, dir.x);
                // Lateral jitter is up to half the move on either side of the gravity direction.
                r.pos = r.pos + dir * dist + perp * (Random.Range(-1f, 1f) * dist * 0.5f);
            }
        }

        if (anyPainted) RenderPainted();
    }

    private bool ResolveDab(Vector2 screenPos, out RaycastHit hit,
        out PaintManager pm, out RenderTexture rt, out Mesh mesh)
    {
        hit = default; pm = null; rt = null; mesh = null;
        if (viewCamera == null || layerManager == null) return false;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        bool hitOk = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hitOk) return false;
        if (hit.triangleIndex < 0 || hit.collider == null) return false;
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal,
            brushSettings != null ? brushSettings.radius : 0.5f)) return false;

        mesh = GetHitMesh(hit);
        if (mesh == null) return false;
        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
        pm = ResolvePaintManager(hit.collider.gameObject, submesh);
        if (pm == null) return false;
        rt = layerManager.GetActiveLayerRenderTexture(pm);
        return rt != null;
    }

    // Advance ONE runner a single drip step and lay the capsule: tail edge = its own last
    // position, head edge = new position, so consecutive capsules overlap into one
    // continuous run.
    private bool DripAdvance(Runner r, float dt, out Vector2 dir, out float rpx)
    {
        dir = Vector2.zero; rpx = 0f;
        if (!ResolveDab(r.pos, out var hit, out var pm, out var rt, out var mesh)) return false;
        if (!FlowScreenDir(hit.point, out dir)) return false;
        if (!EnsureProjectMaterial()) return false;

        rpx = Mathf.Max(2f, ScreenRadiusPx(hit.point) * Mathf.Clamp(r.width, 0.02f, 1f));
        // Move scales with the runner's own screen radius, so thin runners travel fewer pixels.
        // Example: rpx 10, speed 9, factor 1, dt 1/60 gives 1.5px.
        float move = rpx * Mathf.Max(0f, runSpeedRadiiPerSec) * r.speedFactor * dt;
        // Cap how far a runner travels in ONE frame (late slide-out animations) so motion
        // never blows past the capsule spacing (beaded, dissolved line).
        move = Mathf.Min(move, rpx * Mathf.Max(0.25f, dripMaxStepRadii));

        Vector2 perp = new Vector2(-dir.y, dir.x);
        var newPos = r.pos + dir * move + perp * (Random.Range(-1f, 1f) * move * 0.5f);
        // Head swells as the blob leaves (head-high proxy).
        float t = Mathf.Clamp01(r.age / Mathf.Max(0.001f, r.life));
        // Swell grows with t squared, so the head stays near rpx early and reaches
        // rpx*dripHeadSwell at end of life. Max(1, ...) stops it shrinking below the tail.
        float head = rpx * Mathf.Lerp(1f, Mathf.Max(1f, dripHeadSwell), t * t);

        // The gate radius in brush radii covers the depth margin plus the largest single-frame
        // move. That way a capsule reaching back to its previous position is not clipped.
        StampCapsule(hit, pm, rt, mesh, r.pos, newPos, rpx, head, r.color,
            r.radiusScale * (Mathf.Max(0f, depthGateMargin) + Mathf.Max(0.25f, dripMaxStepRadii)));
        // Tail becomes the old head, so the next capsule starts exactly where this one ended.
        r.prevPos = r.pos;
        r.pos = newPos;
        return true;
    }

    // Settled bead: a capsule stretched back up along gravity so it reads as a drop
    // rather than a round puddle.
    private bool DripBead(Runner r)
    {
        if (!ResolveDab(r.pos, out var hit, out var pm, out var rt, out var mesh)) return false;
        if (!EnsureProjectMaterial()) return false;

        float beadMul = Mathf.Max(0.1f, beadScale);
        float rpx = Mathf.Max(2f, ScreenRadiusPx(hit.point) * Mathf.Clamp(r.width > 0f ? r.width : r.radiusScale, 0.02f, 1f));
        float worldHalf = rpx * beadMul;
        Vector2 gDir;
        Vector2 prev = r.pos;
        if (dripBeadStretch > 0.001f && FlowScreenDir(hit.point, out gDir))
        {
            // The bead is stretched back uphill, against gravity, so its tail sits above the
            // settled point. Example: worldHalf 15px, stretch 0.9 puts the tail 13.5px uphill.
            prev = r.pos - gDir * (worldHalf * Mathf.Max(0f, dripBeadStretch));
        }

        StampCapsule(hit, pm, rt, mesh, prev, r.pos, rpx, worldHalf, r.color,
            Mathf.Clamp(r.width > 0f ? r.width : r.radiusScale, 0.02f, 1f) * beadMul * (Mathf.Max(1f, depthGateMargin) + Mathf.Max(0f, dripBeadStretch)),
            Mathf.Clamp01(dripBeadGloss));
        return true;
    }

    // Draws a coloured drip capsule between two screen points (widths per end) into the layer.
    private void StampCapsule(RaycastHit hit, PaintManager pm, RenderTexture rt, Mesh mesh,
        Vector2 from, Vector2 to, float widthFrom, float widthTo, Color color, float gateRadii, float glossScale = 1f)
    {
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vp = viewCamera.pixelRect;
        projectMaterial.SetMatrix("_CamVP", camVP);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vp.x, vp.y, vp.width, vp.height));
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        projectMaterial.SetColor("_DripColor", color);
        projectMaterial.SetVector("_DripA", new Vector4(from.x, from.y, widthFrom, 0f));
        projectMaterial.SetVector("_DripB", new Vector4(to.x, to.y, widthTo, 0f));
        projectMaterial.SetFloat("_DripAlpha", Mathf.Clamp01(streakAmount));
        projectMaterial.SetFloat("_DripEdgePx", Mathf.Max(0.5f, dripEdgePx));
        projectMaterial.SetFloat("_DripGloss", Mathf.Clamp01(dripGloss) * Mathf.Clamp01(glossScale));
        projectMaterial.SetFloat("_DripRim", Mathf.Clamp01(dripRimDark));
        float worldR = brushSettings != null ? brushSettings.radius : 0.25f;
        projectMaterial.SetVector("_DabCenter", hit.point);
        projectMaterial.SetFloat("_DabWorldRadius", depthGateMargin <= 0f ? 0f : worldR * Mathf.Max(0.05f, gateRadii));

        // Submesh index is clamped into range so a mismatched PaintManager cannot select a missing
        // submesh.
        int sm = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        Guard().Touch(pm, rt);
        // The previous render target is restored after drawing so other rendering this frame is
        // not redirected.
        var prior = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(2);
        Graphics.DrawMeshNow(mesh, hit.collider.transform.localToWorldMatrix, sm);
        RenderTexture.active = prior;
        // Mips are regenerated after each direct draw, otherwise sampled mips would show the
        // pre-dab layer.
        if (rt.useMipMap) rt.GenerateMips();
        paintedPms.Add(pm);
        MirrorRedraw(hit, 2, false);
    }

    // Repeats the current pass on every mirrored paint target of the hit.
    private void MirrorRedraw(RaycastHit hit, int pass, bool needsSnapshot)
    {
        // The mirror pass receives a ray re-derived from the hit point, so it targets exactly the
        // surface point that was painted.
        Ray ray = viewCamera.ScreenPointToRay(viewCamera.WorldToScreenPoint(hit.point));
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, ray, hit, radius, mirrorScratch,
            (PaintMirrorCandidate c, Mesh cMesh, Matrix4x4 cObjToWorld) =>
            {
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(c.pm);
                if (rt == null) return;
                // Only the smudge pass needs the mirror target's own snapshot; erase and capsule
                // passes read no source texture.
                if (needsSnapshot)
                {
                    RenderTexture src = SourceSnapshot(c.pm, rt);
                    if (src == null) return;
                    float w = Mathf.Max(1, rt.width);
                    float h = Mathf.Max(1, rt.height);
                    projectMaterial.SetTexture("_MainTex", src);
                    projectMaterial.SetVector("_TexelSize", new Vector4(1f / w, 1f / h, w, h));
                }
                int sm = Mathf.Clamp(c.pm.SubMesh, 0, Mathf.Max(0, cMesh.subMeshCount - 1));
                Guard().Touch(c.pm, rt);
                var prior = RenderTexture.active;
                RenderTexture.active = rt;
                projectMaterial.SetPass(pass);
                Graphics.DrawMeshNow(cMesh, cObjToWorld, sm);
                RenderTexture.active = prior;
                if (rt.useMipMap) rt.GenerateMips();
                paintedPms.Add(c.pm);
            });
    }

    // One smudge dab: pulls the layer under the brush along the screen-space gravity direction.
    private DabResult FlowDab(Vector2 screenPos, float fade, float radiusScale, out Vector2 dir, out float dabRadiusPx,
        bool dripStyle = false, float pullScale = 1f)
    {
        dir = Vector2.zero;
        dabRadiusPx = 0f;
        if (Guard().TapeAuthoring())
        {
            guard.NoteRefusal("Streak");
            return DabResult.Miss;
        }
        // Zero fade produces no draw, but it is not treated as a miss.
        if (fade <= 0f) return DabResult.NoFlow;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool hitOk = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hitOk) return DabResult.Miss;
        if (hit.triangleIndex < 0 || hit.collider == null) return DabResult.Miss;
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal,
            brushSettings != null ? brushSettings.radius : 0.5f)) return DabResult.Miss;
        GameObject hitGo = hit.collider.gameObject;
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null) return DabResult.Miss;
        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null) return DabResult.Miss;
        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null) return DabResult.Miss;

        float screenRadius = ScreenRadiusPx(hit.point);
        // Only full-size dabs update the base footprint. Scaled runner and bead dabs must not
        // shrink the spawn and segment spacing.
        if (radiusScale >= 0.999f) lastRadiusPx = screenRadius;
        // Runner and bead scales are clamped to 0.05..1 of the brush, with a 3px floor.
        float radiusPx = Mathf.Max(3f, screenRadius * Mathf.Clamp(radiusScale, 0.05f, 1f));
        dabRadiusPx = radiusPx;
        if (!FlowScreenDir(hit.point, out dir)) return DabResult.NoFlow;

        // Pull is computed before pullScale is applied. A faded runner whose pull is under half a
        // pixel reports NoFlow, and the caller then retires it.
        float pull = radiusPx * Mathf.Max(0f, pullRadiusFraction) * fade;
        if (pull < 0.5f) return DabResult.NoFlow;
        pull *= Mathf.Clamp(pullScale, 0.05f, 1f);
        // Pull never exceeds the dab radius, so no source sample is taken from outside the
        // footprint.
        if (pull > radiusPx) pull = radiusPx;
        Vector2 perp = new Vector2(-dir.y, dir.x);
        Vector2 smudge = (dir + perp * Random.Range(-wanderFraction, wanderFraction)).normalized * pull;

        // Read from a per-frame copy, not rt, because the draw writes into rt. Sampling the target
        // while rendering to it is not defined.
        RenderTexture source = SourceSnapshot(pm, rt);
        if (source == null) return DabResult.Miss;
        if (!EnsureProjectMaterial()) return DabResult.Miss;

        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vp = viewCamera.pixelRect;
        float texW = Mathf.Max(1, rt.width);
        float texH = Mathf.Max(1, rt.height);
        projectMaterial.SetTexture("_MainTex", source);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / texW, 1f / texH, texW, texH));
        projectMaterial.SetMatrix("_CamVP", camVP);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vp.x, vp.y, vp.width, vp.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", dripStyle ? Mathf.Clamp01(dripHardness) : HardnessFromFalloff());
        projectMaterial.SetVector("_SmudgeDir", new Vector4(smudge.x, smudge.y, 0f, 0f));
        // Drip-style dabs deposit at full per-frame strength. Their fade has already been applied
        // through pull and radius.
        projectMaterial.SetFloat("_Strength", DepositStrength(dripStyle ? 1f : fade));
        projectMaterial.SetFloat("_MaxPullUv", Mathf.Max(0.001f, maxPullUvFraction));
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        float worldR = brushSettings != null ? brushSettings.radius : 0.25f;
        projectMaterial.SetVector("_DabCenter", hit.point);
        projectMaterial.SetFloat("_DabWorldRadius", depthGateMargin <= 0f ? 0f : worldR * Mathf.Max(0.05f, radiusScale) * depthGateMargin);

        int sm = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        Guard().Touch(pm, rt);
        var prior = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, hit.collider.transform.localToWorldMatrix, sm);
        RenderTexture.active = prior;
        if (rt.useMipMap) rt.GenerateMips();
        paintedPms.Add(pm);
        MirrorRedraw(hit, 0, true);
        // Record where the tool painted last; TrySpawn samples the runner colour from this texture
        // and UV.
        lastDabRt = rt;
        lastDabUv = hit.textureCoord;
        return DabResult.Painted;
    }

    // Screen-space direction of world-down at a point (the drip's gravity); false if it is too short to read.
    public bool FlowScreenDir(Vector3 worldPoint, out Vector2 dir)
    {
        dir = Vector2.zero;
        if (viewCamera == null) return false;
        float r = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 a = viewCamera.WorldToScreenPoint(worldPoint);
        Vector3 b = viewCamera.WorldToScreenPoint(worldPoint + Vector3.down * Mathf.Max(0.001f, r));
        // A point behind the camera gives a z at or below zero, and its projected direction is
        // meaningless.
        if (a.z <= 0f || b.z <= 0f) return false;
        Vector2 d = new Vector2(b.x - a.x, b.y - a.y);
        // Under 1px means world-down is nearly along the view axis. The gravity direction is
        // unreadable there, so no flow is produced.
        if (d.magnitude < 1f) return false;
        dir = d.normalized;
        return true;
    }

    private float DepositStrength(float fade)
    {
        // Frame-rate-compensated deposit against a reference FPS (unscaledDeltaTime).
        float perReference = Mathf.Clamp01(streakAmount) * fade;
        float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
        // Example: amount 1, fade 1 at 120fps gives 1*(1/120)*60 = 0.5 per frame. Two frames then
        // match one frame at 60fps. dt is capped at 0.1s, and the result is clamped to 1.
        return Mathf.Clamp01(perReference * dt * Mathf.Max(1f, referenceFps));
    }

    // Seconds the streak keeps flowing after release — streakMomentum slider mapping.
    public float MomentumSeconds()
    {
        return Mathf.Clamp01(streakMomentum) * Mathf.Max(0f, maxMomentumSeconds);
    }

    // ================ Shared helpers ================

    private RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt)
    {
        // Key per frame and sub-step: a later step reads a fresh copy of the layer
        // instead of the one taken before the previous step's writes.
        int key = Time.frameCount * 64 + (snapshotVersion & 63);
        RenderTexture cached;
        bool hasCached = snapshots.TryGetValue(pm, out cached) && cached != null;
        if (hasCached && snapshotFrame.TryGetValue(pm, out int f) && f == key) return cached;

        // Reallocate only on first use or when the layer size changes; otherwise the temporary
        // texture is reused.
        if (!hasCached || cached.width != rt.width || cached.height != rt.height)
        {
            if (hasCached) RenderTexture.ReleaseTemporary(cached);
            cached = RenderTexture.GetTemporary(rt.descriptor);
            snapshots[pm] = cached;
        }

        Graphics.Blit(rt, cached);
        if (cached.useMipMap) cached.GenerateMips();
        snapshotFrame[pm] = key;
        return cached;
    }

    private void ReleaseSnapshots()
    {
        foreach (var t in snapshots.Values)
            if (t != null) RenderTexture.ReleaseTemporary(t);
        snapshots.Clear();
        snapshotFrame.Clear();
    }

    private float HardnessFromFalloff()
    {
        // Falloff 0 maps to hardness 0.98, and falloff 1 maps to 0.05.
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(streakFalloff));
    }

    private float ScreenRadiusPx(Vector3 hitPoint)
    {
        float r = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 a = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 b = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * r);
        // The 4px floor keeps far-away or tiny brushes from collapsing the dab and step sizes.
        return Mathf.Max(4f, Vector2.Distance(a, b));
    }

    private void RenderPainted()
    {
        foreach (var pm in paintedPms)
        {
            if (pm == null || !pm.Initialized) continue;
            Guard().RestoreLive(pm);
            pm.Render();
        }
    }

    private void CommitPaint()
    {
        // Dilation runs before each layer commit, so the seam fill becomes part of the committed
        // paint.
        bool seamFix = AutoSeamFixEnabled();
        foreach (var pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (seamFix)
            {
                var rt = layerManager.GetActiveLayerRenderTexture(pm);
                var dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dilateMesh != null)
                    CwDilate.Dilate(rt, dilateMesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
            }
            Guard().Commit(pm);
        }
        // Guard release, snapshot release and clearing spawns close the stroke. Callers may then
        // begin a fresh one.
        guard.Release();
        paintedPms.Clear();
        strokePainting = false;
        strokeSpawns.Clear();
        ReleaseSnapshots();
    }

    private bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    private void LockCamera(bool on)
    {
        // Only a real state change is forwarded, so other input blocking on the orbit camera is
        // not toggled repeatedly.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }
    private bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader sh = Shader.Find("Hidden/SMP/SmudgeBrushProject");
        if (sh == null)
        {
            Debug.LogError($"[StreakBrushController] Shader 'Hidden/SMP/SmudgeBrushProject' not found. Add Assets/Resources/Shaders/SmudgeBrushProject.shader to the build (Always Included Shaders).");
            return false;
        }
        projectMaterial = new Material(sh);
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        projectMaterial.SetFloat("_AlphaWeighted", 1f);
        return true;
    }

    // Is a screen point over a UI Toolkit element?
    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // UI Toolkit panel coordinates have their origin at the top, so the screen Y is flipped
        // before conversion.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        return PaintGate.Resolve(paintEngine, hitGo, submesh);
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        return PaintGate.HitMesh(hit);
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        return PaintGate.SubmeshOf(mesh, triangleIndex);
    }

    /// <summary>
    /// Dependencies are refreshed on every use, so assignments made in the inspector after start
    /// are picked up.
    /// </summary>
    private LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    // ---------------- Erase pass ----------------
    // Clears the source under a draining spot. strength == 0 => no-op.
private void EraseDab(Vector2 screenPos, float radiusPx, float strength)
    {
        // Zero strength, a radius under one pixel or no camera leave the layer untouched.
        if (strength <= 0f || radiusPx < 1f || viewCamera == null) return;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool hitOk = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hitOk) return;
        if (hit.triangleIndex < 0 || hit.collider == null) return;
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal,
            brushSettings != null ? brushSettings.radius : 0.5f)) return;
        GameObject hitGo = hit.collider.gameObject;
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null) return;
        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null) return;
        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null) return;
        if (!EnsureProjectMaterial()) return;

        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vp = viewCamera.pixelRect;
        projectMaterial.SetMatrix("_CamVP", camVP);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vp.x, vp.y, vp.width, vp.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", Mathf.Clamp01(eraseHardness));
        projectMaterial.SetFloat("_EraseStrength", Mathf.Clamp01(strength));
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        float worldR = brushSettings != null ? brushSettings.radius : 0.25f;
        projectMaterial.SetVector("_DabCenter", hit.point);
        // The depth gate radius here is not scaled by any runner size; it uses the full brush
        // radius times the margin.
        projectMaterial.SetFloat("_DabWorldRadius", depthGateMargin <= 0f ? 0f : worldR * depthGateMargin);

        int sm = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        Guard().Touch(pm, rt);
        var prior = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(1);
        Graphics.DrawMeshNow(mesh, hit.collider.transform.localToWorldMatrix, sm);
        RenderTexture.active = prior;
        if (rt.useMipMap) rt.GenerateMips();
        paintedPms.Add(pm);
        MirrorRedraw(hit, 1, false);
    }

    private class Runner
    {
        public Vector2 pos;
        public float radiusScale;
        public float speedFactor;
        public float age;
        public float life;
        public int beading;
        public float fade;
        public float width;
        public Color color;
        public Vector2 prevPos;
    }

    private enum DabResult
    {
        Miss = 0,
        NoFlow = 1,
        Painted = 2,
    }
}
