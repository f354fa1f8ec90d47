using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Pack & Icicles for SnowTool - painting (or removing) real 3D snow.
//
//   PACK ('Pack' = compress it down) makes a thick drift that FOLLOWS the mesh surface, built on
//   the height-field bank (SnowField). Shift held at the press smooths existing drifts instead.
//
//   ICICLES are a paint-then-grow liquid. Painting with the water drop writes WATER into the
//   drip-edge water field (IcicleCoverage) around the brush. The stroke's water changes are
//   journaled for undo.
//   GO ALL fills everything over the whole model.
//
// PACK: the settings cached here are for the editor; the Options module keeps them in sync:
// snow.mode in 0..2, snow.angle in 0..90, snow.soft in 0..60, snow.depth 0.002..0.15 (fraction
// of the model's longest dimension - the deepest the drift ever gets), snow.flow 0..1 (amount
// per dab), snow.res 64..512.
// ICICLES: the option snow.ice.growth 0..1 (water per dab).
public class SnowTool : MonoBehaviour {
	public const int ModePaint = 0;
	public const int ModePack = 1;
	public const int ModeIcicles = 2;

	// scene references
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
	public SnowPainter painter;
	public SnowField field;
	public SnowMeshBuilder meshBuilder;
	public SnowLook look;
	public SnowOptionBar optionBar;
	public DripEdgeFinder dripEdges;
	public SnowSmoother smoother;
	public IcicleCoverage icicleCoverage;
	public IcicleBuilder icicles;
	public DirectionMaskGenerator directionGen;
	public WebCoatBrush webCoat;         // cached (WebCoat())

	[Header("Pack: drift physics")]
	public float angle = 35f;      // threshold angle (deg) before snow stops sitting
	public float softness = 25f;   // fade above the threshold (deg)
	public float depthFraction = 0.025f; // drift never exceeds this fraction of the model's longest dimension
	public float flow = 0.5f;      // amount per dab (mapped 0.02..0.25 of the max drift); GO ALL always pours the full deep drift
	public int resolution = 256;   // height-field detail
	public float hardness = 0.35f; // brush falloff for the drift dab

	[Header("Snow on webs")]
	public float webPaintAmount = 0.35f; // how much one Paint dab snows onto a web you touch (scaled by brush opacity)
	public float webPaintBuild = 0.12f;  // per-stroke cap when you re-cover the same web
	public Vector3 direction = Vector3.up; // snow direction (also pushed to the direction mask generator)

	[Header("Icicles: paint-then-grow water")]
	public float icicleGrowth = 0.5f; // water per dab

	public string lastStatus = ""; // last log message

	private float lastRadiusPx = 32f; // on-screen brush radius from the last paint ray

	private readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>();

	// stroke state
	private bool strokePainting = false;
	private bool cameraLocked = false;
	private Vector2 lastPaintScreen;
	private float[] packBefore = null;      // height snapshot at stroke start
	public bool smoothStroke = false;  // Shift held at press: the stroke SMOOTHS drifts instead of adding them

	// icicle stroke journal: snapshot at stroke start, restored whole on undo
	private IcicleDabState iceBefore = null;
	private bool iceChanged = false;
	private float iceDwell = 0f;            // dwell accumulated since the last dwell paint
	private bool packChanged = false;       // pack touched this stroke (drift or smooth) - gates the undo step

	// PlayerPrefs keys
	private const string KeyMode = "smp.snow.mode";
	private const string KeyAngle = "smp.snow.angle";
	private const string KeySoft = "smp.snow.soft";
	private const string KeyDepth = "smp.snow.depth";
	private const string KeyFlow = "smp.snow.flow";
	private const string KeyRes = "smp.snow.res";
	private const string KeyIceGrowth = "smp.snow.ice.growth";

	private void Awake() {
		LoadOptions();
	}

	public void LoadOptions() {
		mode = Mathf.Clamp(PlayerPrefs.GetInt(KeyMode, mode), 0, 2);
		angle = Mathf.Clamp(PlayerPrefs.GetFloat(KeyAngle, angle), 0f, 90f);
		softness = Mathf.Clamp(PlayerPrefs.GetFloat(KeySoft, softness), 0f, 60f);
		depthFraction = Mathf.Clamp(PlayerPrefs.GetFloat(KeyDepth, depthFraction), 0.002f, 0.15f);
		flow = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyFlow, flow));
		resolution = Mathf.Clamp(PlayerPrefs.GetInt(KeyRes, resolution), 64, 512);
		icicleGrowth = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyIceGrowth, icicleGrowth));
	}

	public void SaveOptions() {
		PlayerPrefs.SetInt(KeyMode, mode);
		PlayerPrefs.SetFloat(KeyAngle, angle);
		PlayerPrefs.SetFloat(KeySoft, softness);
		PlayerPrefs.SetFloat(KeyDepth, depthFraction);
		PlayerPrefs.SetFloat(KeyFlow, flow);
		PlayerPrefs.SetInt(KeyRes, resolution);
		PlayerPrefs.SetFloat(KeyIceGrowth, icicleGrowth);
		PushToGenerator();
	}

	// hands the snow direction, angle and softness on to the direction mask generator
	public void PushToGenerator() {
		DirectionMaskGenerator dg = DirectionGen();
		if (dg == null)
			return;
		dg.direction = direction;
		dg.angle = angle;
		dg.softness = softness;
	}

	public DirectionMaskGenerator DirectionGen() {
		if (directionGen == null)
			directionGen = Object.FindObjectOfType<DirectionMaskGenerator>(true);
		return directionGen;
	}

	public Vector3 SnowDirection() {
		// A near-zero direction falls back to straight up, so normalizing never produces NaN.
		return direction.sqrMagnitude > 1e-12f ? direction.normalized : Vector3.up;
	}

	public void SetMode(int m) {
		int nm = Mathf.Clamp(m, 0, 2);
		// Choosing the mode already active does nothing, so no stroke is ended and nothing is
		// saved.
		if (nm == mode)
			return;
		// The open stroke is finished under the old mode so its undo step is recorded against the
		// right state.
		if (strokePainting)
			EndStroke();
		mode = nm;
		SaveOptions();
		if (optionBar != null) optionBar.SyncFromTool();
	}

	// pick what the material shows (Snow / Leaves); leaves pile with the Pack mode
	public void SetCover(int c) {
		if (look == null)
			return;
		if (strokePainting)
			EndStroke();
		look.SetCover(c);
		if (meshBuilder != null)
			meshBuilder.Rebuild();
		// Leaves only pile, so picking leaves also switches to Pack.
		if (look.IsLeaves() && mode != 1)
			SetMode(1); // leaves only pile - Pack is the whole tool for them
		if (optionBar != null)
			optionBar.SyncFromTool();
		Status(look.IsLeaves()
			? "Leaves: Pack piles fallen leaves - heaped, lumpy, with loose leaves on top. Look in More... > LEAVES."
			: "Snow: Pack piles snow again.");
	}

	// Snow Paint has no Erase concept; the erase toggle lives on Pack and Icicles only.
	public bool EraseOn() {
		// Snow Paint never reports erase; the erase flag is read from Pack's remove or the Icicles
		// remove, depending on mode.
		return mode == 1 ? remove : (mode == 2 && icicleRemove);
	}

	public bool SetErase(bool on) {
		if (mode == 1)
			remove = on;
		else if (mode == 2)
			icicleRemove = on;
		else if (on) {
			string tip = "Snow Paint has no Erase: it paints the current color onto the tops. Undo, or the Eraser tool, takes it off. Pick Pack or Icicles to erase snow / icicles.";
			Debug.LogWarning("[Snow] " + tip);
			Status(tip);
		}
		if (optionBar != null) optionBar.SyncFromTool();
		return EraseOn();
	}

	public int mode = ModePaint; // 0 = Snow Paint, 1 = Snow Pack, 2 = Icicles

	// behavior flags (Pack & Icicles are the 3D modes; Snow Paint ignores remove)
	public bool remove = false;            // PACK: shovel snow off
	public bool icicleRemove = false;      // ICICLES: take the water out / knock the grown icicles off

	// active gate: the tool does not paint when it is not the active tool (set through SetActive)
	public bool snowActive;

	// finished strokes, and pack / smooth dabs that changed the field
	public int strokes = 0;
	public int packDabs = 0;

	public void SetActive(bool on) {
		snowActive = on;
		if (paintInputBlocker != null) paintInputBlocker.snowToolActive = on;
		if (optionBar != null) optionBar.SetVisible(on);
		if (on) PushToGenerator();
		if (!on) {
			if (strokePainting) EndStroke();
			LockCamera(false);
		}
	}

	void Update() {
		if (!snowActive) return;
		if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) {
			if (strokePainting) EndStroke();
			LockCamera(false);
			return;
		}
		if (appManager == null || appManager.currentState != AppManager.AppState.Painting || paintEngine == null || layerManager == null) {
			if (strokePainting) EndStroke();
			LockCamera(false);
			return;
		}
		if (viewCamera == null) viewCamera = Camera.main;
		if (viewCamera == null) return;

		// the whole tool is PointerInput-driven: mouse / pen / touch
		if (!PointerInput.HasDevice()) return; // no pointer this frame
		Vector2 mousePos = PointerInput.Position();

		// Shift at the press on Pack: the stroke smooths
		if (PointerInput.WasPressedThisFrame())
			smoothStroke = mode == 1 && PointerInput.ShiftHeld();

		// Shift-constrained sweep
		Vector2 sweepPos = shiftStroke != null && !smoothStroke ? shiftStroke.Constrain(mousePos) : mousePos;

		bool inputBlocked = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
		bool inMagic = orbitCamera != null && orbitCamera.IsInMagicArea(mousePos); // corner gesture: ignore

		// A press used by the look color picker is consumed here before any stroke can begin, so
		// picking a color never also drops a dab.
		if (PointerInput.WasPressedThisFrame() && !IsPointerOverUI(mousePos)
			&& LookColorPicker.ConsumePress(mousePos)) { return; }

		// The press is ignored while the camera rotates, recenters or navigates, in the corner
		// gesture area, or over the UI; such a press starts no stroke, so the later drag and
		// release branches do nothing.
		if (PointerInput.WasPressedThisFrame() && !inputBlocked && !inMagic && !IsPointerOverUI(mousePos)) {
			BeginStroke();
			// Shift+click: connect anchor to start (no dab at the click point)
			Vector2 anchor = Vector2.zero;
			bool connectStart = !smoothStroke && shiftStroke != null
				&& shiftStroke.TakeConnectAnchor(out anchor);
			bool painted;
			if (connectStart) { PaintSegment(anchor, sweepPos, false); painted = true; }
			else painted = PaintAt(sweepPos, 1f);
			// A press that painted nothing and connected nothing is cancelled; the stroke stays
			// closed and the camera stays free.
			if (painted || connectStart) {
				strokePainting = true;
				lastPaintScreen = sweepPos;
				LockCamera(true);
				AfterFrame();
			} else {
				CancelStroke();
			}
			// The sweep modifier is told the start point even when the press painted nothing, so
			// the next Shift+click can connect back to it.
			if (shiftStroke != null && !smoothStroke)
				shiftStroke.BeginStroke(sweepPos);
		}
		else if (PointerInput.IsPressed() && strokePainting) {
			// Navigation starting mid-stroke ends the stroke at once and unlocks the camera,
			// keeping what was already painted.
			if (inputBlocked) { EndStroke(); LockCamera(false); return; }
			// sweep from last dab, evenly spaced
			PaintSegment(lastPaintScreen, sweepPos, true);
			lastPaintScreen = sweepPos;
			AfterFrame();
		}
		if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting) {
			// A quick click-release still sweeps from the last point; if the pointer did not move
			// this is a dwell call rather than a new dab.
			PaintSegment(lastPaintScreen, sweepPos, true); // short strokes still get ~1 dab
			lastPaintScreen = sweepPos;
			AfterFrame();
			EndStroke();
			LockCamera(false);
		}
	}

	private void OnDisable() {
		if (strokePainting) EndStroke();
		LockCamera(false);
	}

	// ---------------- webs ----------------

	// the shared Snow-on-Webs brush, found lazily; null when the scene has no webs - coating is then skipped.
	public WebCoatBrush WebCoat() {
		if (webCoat == null)
			webCoat = WebCoatBrush.Find();
		return webCoat;
	}

	// ---------------- stroke lifecycle ----------------

	private void BeginStroke() {
		WebCoatBrush wb = WebCoat();
		if (wb != null)
			wb.BeginStroke();
		// Each mode snapshots only its own state at the press; EndStroke records undo from that
		// snapshot, so a mode switch mid-stroke must end the stroke first.
		if (mode == ModePaint) {
			if (painter != null) painter.BeginStroke();
		} else if (mode == 2) {
			EnsureDripEdges(false); // ICICLES: the drip edges must exist before the first dab
			iceBefore = icicleCoverage != null ? icicleCoverage.Copy() : null;
			iceChanged = false;
			iceDwell = 0f;
		} else {
			EnsureField();
			packBefore = field != null ? field.CopyDepth() : null;
			packChanged = false;
		}
	}

	// a press that did not start a stroke: commit what Snow Paint touched, release the rest
	private void CancelStroke() {
		// Snow Paint commits a stroke it already touched even when the press is cancelled; with
		// nothing touched the stroke is just released.
		if (painter != null && mode == ModePaint && painter.strokeOpen) {
			if (painter.TouchedAny) painter.Commit(AutoSeamFixEnabled());
			else painter.ReleaseStroke();
		}
		packBefore = null;
		iceBefore = null;
		WebCoatBrush wb = WebCoat();
		if (wb != null) wb.EndStroke("Snow on webs");
		if (shiftStroke != null)
			shiftStroke.CancelStroke();
	}

	private void EndStroke() {
		bool changed = false;
		if (mode == ModePaint) {
			if (painter != null && painter.strokeOpen) {
				changed = painter.TouchedAny;
				if (changed) painter.Commit(AutoSeamFixEnabled());
				else painter.ReleaseStroke();
			}
		} else if (mode == 2) {
			changed = iceChanged;
			// Undo is recorded only when a dab changed the water, so a stroke that touched nothing
			// adds no step.
			if (iceChanged) RecordIcicleUndo(iceBefore, "Icicle stroke");
			iceBefore = null;
			iceChanged = false;
		} else {
			changed = packChanged;
			if (packChanged && field != null) {
				RecordPackUndo(packBefore, smoothStroke ? "Snow smooth" : "Snow stroke");
			}
			packBefore = null;
			packChanged = false;
		}
		WebCoatBrush wb = WebCoat();
		if (wb != null) {
			// The web brush reports whether it changed anything, so a stroke that only coated webs
			// still counts as changed.
			if (wb.EndStroke(mode == 1 && remove ? "Snow off webs" : "Snow on webs"))
				changed = true;
		}
		if (shiftStroke != null) {
			// Only a changed, non-smoothing stroke leaves an end point for the next Shift+click to
			// connect from.
			if (changed && !smoothStroke)
				shiftStroke.NoteStrokeEnd(lastPaintScreen);
			else
				shiftStroke.CancelStroke();
		}
		if (smoothStroke && changed) Status("Snow: smoothed.");
		strokePainting = false;
		strokes++;
	}

	// per-frame refresh of the Snow Paint composite
	private void AfterFrame() {
		if (mode == ModePaint && painter != null)
			painter.Composite(PaintColor(), PaintOpacity());
	}

	// ---------------- painting ----------------

	private void PaintSegment(Vector2 from, Vector2 to, bool allowDwell) {
		float dist = Vector2.Distance(from, to);
		// Under half a pixel of movement counts as holding still. Pack adds a dab scaled by frame
		// time, e.g. 1/60 s gives strength 0.5; Icicles build dwell instead and paint once it
		// reaches 3, about 0.1 s at 30 per second, then reset it.
		if (dist < 0.5f) {
			if (allowDwell && mode == 1)
				PaintAt(to, Mathf.Clamp01(Time.deltaTime * 30f)); // holding still piles more
			if (allowDwell && mode == 2) {
				iceDwell += Time.deltaTime * 30f; // a held brush paints once the dwell has built up
				if (iceDwell >= 3f) {
					PaintAt(to, iceDwell);
					iceDwell = 0f;
				}
			}
			return;
		}
		// Dabs are spaced at 35% of the on-screen brush radius but never under 4 px; a 100 px drag
		// with a 32 px radius gives step 11.2 and ceil(8.9) = 9 dabs.
		float step = Mathf.Max(4f, lastRadiusPx * 0.35f);
		// The cap of 1024 bounds the work a single very long jump can cause in one frame.
		int n = Mathf.Clamp(Mathf.CeilToInt(dist / step), 1, 1024);
		for (int i = 1; i <= n; i++)
			PaintAt(Vector2.Lerp(from, to, (float)i / n), 1f);
	}

	// one dab at a screen point; the model hit decides triangle and submesh
	private bool PaintAt(Vector2 screenPos, float strength) {
		// Snow Paint refuses dabs while tape is being authored and notes the refusal so a drag
		// across a masked face says why.
		if (mode == ModePaint && painter != null && painter.Guard().TapeAuthoring()) {
			painter.guard.NoteRefusal("Snow"); // a drag across a masked face: say why
			return false;
		}
		Ray ray = viewCamera.ScreenPointToRay(screenPos);
		// Shift smooth: the stroke ONLY flattens existing drifts and paints nothing.
		if (mode == 1 && smoothStroke)
			return SmoothAtScreen(ray, strength);
		RaycastHit hit;
		bool hitModel = paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit);
		// A hit only counts as the model when it has a triangle index and a collider; the triangle
		// picks the submesh below.
		hitModel = hitModel && hit.triangleIndex >= 0 && hit.collider != null;
		float worldR = (brushSettings != null) ? brushSettings.radius : 0.25f;
		// snow on webs: webs in front of the model hit get coated
		bool coveredWeb = CoatWebs(ray, hitModel, hit, worldR, strength);
		if (!hitModel) return coveredWeb;
		// The depth lock may reject a hit far from the stroke's surface; webs coated in front of
		// it still count as painted.
		if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal, worldR)) return coveredWeb;
		lastRadiusPx = ScreenRadiusPx(hit.point, worldR);
		// The bitwise or makes both sides count, so a web coat still reports the dab as painted.
		if (mode == 1) return PackAt(hit, worldR, strength) | coveredWeb;
		// Icicle dabs do not consult webs; CoatWebs already returns false in this mode.
		if (mode == 2) return IcicleAt(hit, worldR, strength);
		Mesh mesh = PaintGate.HitMesh(hit);
		if (mesh == null) return coveredWeb;
		int submesh = PaintGate.SubmeshOf(mesh, hit.triangleIndex);
		XDPaint.PaintManager pm = PaintGate.Resolve(paintEngine, hit.collider.gameObject, submesh);
		if (pm == null || painter == null) return coveredWeb;
		painter.SetDab(viewCamera, screenPos, lastRadiusPx, hardness, SnowDirection(), angle, softness);
		bool painted = painter.DrawCoverage(pm, mesh, hit.collider.transform.localToWorldMatrix);
		// mirrored faces draw their own dab as well
		PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, ray, hit, worldR, mirrorScratch,
		(PaintMirrorCandidate c, Mesh cMesh, Matrix4x4 cObjToWorld) => {
			if (painter.DrawCoverage(c.pm, cMesh, cObjToWorld)) painted = true;
		});
		return painted | coveredWeb;
	}

	// snow on webs (Snow Paint + Pack): the brush coats the webs under it in front of the model hit.
	private bool CoatWebs(Ray ray, bool hitModel, RaycastHit hit, float worldR, float strength) {
		if (mode == 2) return false; // ICICLES: no web coating
		WebCoatBrush wc = WebCoat();
		if (wc == null || !wc.HasWebs())
			return false;
		// Only webs nearer than the model hit are coated; with no model hit the whole ray counts.
		float max = hitModel ? hit.distance : float.PositiveInfinity;
		if (mode == ModePaint) {
			return wc.Dab(ray, max, worldR, hardness, webPaintAmount * Mathf.Clamp01(strength) * PaintOpacity(),
				webPaintBuild, PaintColor(), false);
		}
		Color snow = look != null ? look.BaseColor() : new Color(0.95f, 0.96f, 0.97f, 1f); // Pack: the material's snow/leaf color
		return wc.Dab(ray, max, worldR, hardness, Mathf.Lerp(0.1f, 0.5f, flow) * Mathf.Clamp01(strength),
			1f, snow, remove);
	}

	// PACK dab: drift (or shovel) at the hit point, amount from flow and the dwell strength
	private bool PackAt(RaycastHit hit, float worldR, float strength) {
		Transform root = ModelRoot();
		if (root == null || !hit.collider.transform.IsChildOf(root))
			return false;
		if (!EnsureField())
			return false;
		float maxDepth = MaxDepthLocal();
		// The amount per dab runs from 2% to 25% of the deepest drift. With maxDepth 0.05 and flow
		// 0.5 it is 0.05 * 0.135 = 0.00675 at full strength.
		float amount = maxDepth * Mathf.Lerp(0.02f, 0.25f, flow) * Mathf.Clamp01(strength);
		if (field.Dab(hit.point, worldR, amount, maxDepth, hardness, angle, softness, remove)) {
			packChanged = true;
			packDabs++;
		}
		// This returns true even when the field did not change, so the stroke stays open over bare
		// spots; only packChanged gates the undo step.
		return true;
	}

	// Shift smooth: the drift top under the ray, else the model surface
	private bool SmoothAtScreen(Ray ray, float strength) {
		if (smoother == null || !EnsureField())
			return false;
		Transform root = ModelRoot();
		Vector3 point;
		// Smoothing aims at the drift top first so the brush follows the snow surface; the model
		// surface is used only when the ray misses the drift.
		if (!smoother.RaycastTop(ray, out point)) {
			RaycastHit hit;
			if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit))
				return false;
			if (hit.collider == null || root == null || !hit.collider.transform.IsChildOf(root))
				return false;
			point = hit.point;
		}
		float worldR = brushSettings != null ? brushSettings.radius : 0.25f;
		lastRadiusPx = ScreenRadiusPx(point, worldR);
		// Smoothing strength runs from 0.15 to 0.7 with flow, scaled by the dwell strength clamped
		// to 0..1.
		float amount = Mathf.Lerp(0.15f, 0.7f, flow) * Mathf.Clamp01(strength);
		if (smoother.SmoothAt(point, worldR, amount)) {
			packChanged = true;
			packDabs++;
		}
		return true;
	}

	// ICICLES dab: water at the hit point in model-local space, the brush radius converted through the mean scale.
	private bool IcicleAt(RaycastHit hit, float worldR, float strength) {
		Transform root = ModelRoot();
		if (root == null || icicleCoverage == null || !hit.collider.transform.IsChildOf(root))
			return false;
		// Water is stored in model-local space, so the point and the radius are both taken out of
		// the root's transform.
		Vector3 p = root.InverseTransformPoint(hit.point);
		Vector3 s = root.lossyScale;
		// The radius is divided by the mean absolute scale, floored at 1e-6 so a zero-scaled root
		// cannot divide by zero. A scale of (2,2,2) turns a 0.5 world radius into 0.25 local.
		float meanScale = Mathf.Max(1e-6f, (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f);
		// Strength is not clamped above 1 here, so a dwell dab of 3 or more pours three times the
		// water.
		icicleCoverage.AddDab(p, worldR / meanScale, IcicleWaterPerDab() * Mathf.Max(0f, strength), icicleRemove);
		iceChanged = true;
		return true;
	}

	// the drip edges of the current model along the snow direction, built once
	public bool EnsureDripEdges(bool quiet) {
		if (dripEdges == null)
			return false;
		Transform root = ModelRoot();
		if (root == null) {
			if (!quiet) Status("Icicles: load a model first.");
			return false;
		}
		// The drip edges are rebuilt only when the root or the snow direction differs from the
		// last build.
		if (dripEdges.IsBuiltFor(root, SnowDirection()))
			return true;
		if (!dripEdges.Build(root, SnowDirection())) {
			Status("Icicles: " + dripEdges.lastProblem);
			return false;
		}
		// Zero edges is not an error: this still returns true so strokes proceed, but the message
		// is shown even when quiet.
		if (dripEdges.edgeA.Count == 0)
			Status("Icicles: no overhang edges on this model - icicles hang from the bottom edges of overhangs.");
		else if (!quiet)
			Status("Icicles: " + dripEdges.edgeA.Count + " drip edges, " + dripEdges.cornerPos.Count + " corners (" + dripEdges.buildMs + " ms). Brush along the bottom edges of overhangs.");
		return true;
	}

	// water per dab from the growth option
	public float IcicleWaterPerDab() {
		// Growth 0..1 maps to 0.08..0.6 water per dab; growth 0.5 gives 0.34.
		return Mathf.Lerp(0.08f, 0.6f, Mathf.Clamp01(icicleGrowth));
	}

	private void RecordIcicleUndo(IcicleDabState before, string label) {
		if (icicleCoverage == null || before == null || paintEngine == null || paintEngine.undoJournal == null)
			return;
		// The after state is captured when the step is recorded, so redo restores exactly what the
		// stroke or action left.
		IcicleDabState after = icicleCoverage.Copy();
		// The lambdas capture these locals rather than the fields, so undo acts on the same
		// coverage and the same before and after snapshots.
		IcicleCoverage cov = icicleCoverage;
		paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(label,
			() => cov.Restore(before),
			() => cov.Restore(after)));
	}

	// Clear: one undo step.
	public void ClearIcicles() {
		if (icicleCoverage == null || icicleCoverage.dabs.Count == 0)
			return;
		IcicleDabState before = icicleCoverage.Copy();
		icicleCoverage.Clear();
		RecordIcicleUndo(before, "Clear icicles");
		Status("Icicles: cleared.");
	}

	// ---------------- pack helpers ----------------

	public Transform ModelRoot() {
		GameObject model = appManager != null && appManager.modelImporter != null
			? appManager.modelImporter.currentModel : null;
		return model != null ? model.transform : null;
	}

	// max drift depth in model-local units = fraction of the model's longest bounds dimension
	public float MaxDepthLocal() {
		float size = field != null && field.modelSize > 0f ? field.modelSize : 1f;
		// Depth is clamped again here, so a value set from outside still stays within 0.002..0.15.
		// If the field has no size yet, 1 is used.
		return size * Mathf.Clamp(depthFraction, 0.002f, 0.15f);
	}

	public bool EnsureField() {
		if (field == null)
			return false;
		Transform root = ModelRoot();
		if (root == null) { Status("Snow: load a model first."); return false; }
		if (field.IsBuiltFor(root))
			return true;
		if (!field.Build(root, SnowDirection(), resolution)) {
			Status("Snow: " + field.lastProblem);
			return false;
		}
		Status("Snow: surface sampled, " + field.nx + " x " + field.ny + " (" + field.buildMs + " ms).");
		return true;
	}

	public void ApplyResolution() {
		SaveOptions();
		Transform root = ModelRoot();
		if (field == null || root == null || !field.IsBuiltFor(root))
			return; // takes effect at the next build
		// The rebuild keeps the field's current up axis, turned back to world space, instead of
		// the tool's snow direction.
		if (field.Build(root, root.TransformDirection(field.axisUp), resolution)) {
			Status("Snow: detail " + resolution + " (" + field.nx + " x " + field.ny + ", " + field.buildMs + " ms).");
		} else {
			Status("Snow: " + field.lastProblem);
		}
	}

	private void RecordPackUndo(float[] before, string label) {
		if (field == null || before == null || paintEngine == null || paintEngine.undoJournal == null)
			return;
		float[] after = field.CopyDepth();
		// The field is captured as a local so the undo step keeps acting on this same field.
		SnowField f = field;
		paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(label,
			() => f.RestoreDepth(before),
			() => f.RestoreDepth(after)));
	}

	// GO ALL: Snow Paint paints every top, Pack covers the whole field, Icicles water every drip edge.
	public void SnowAll() {
		// An open stroke is closed first so its undo step is recorded before the fill's own step.
		if (strokePainting) EndStroke();
		if (mode == ModePaint) {
			if (painter == null) return;
			int painted = painter.PaintAllTops(SnowDirection(), angle, softness, PaintColor(), PaintOpacity(), AutoSeamFixEnabled());
			int webs = WebCoat() != null ? WebCoat().CoatAll(0.8f * PaintOpacity(), webPaintBuild, PaintColor(), false, "Snow on all webs") : 0;
			Status((painted > 0
				? "Snow: painted the tops of " + painted + " part" + (painted == 1 ? "" : "s") + " on the active layer."
				: "Snow: nothing to paint (no visible, unlocked parts).") + (webs > 0 ? " Snowed on " + webs + (webs == 1 ? " web." : " webs.") : ""));
			return;
		}
		if (mode == 2) { // ICICLES: full water placement, or all of it out when erasing
			if (icicleCoverage == null || !EnsureDripEdges(false))
				return;
			IcicleDabState iceSnapshot = icicleCoverage.Copy();
			icicleCoverage.AddEverywhere(1f, icicleRemove);
			RecordIcicleUndo(iceSnapshot, icicleRemove ? "Remove all icicles" : "Icicles everywhere");
			Status(icicleRemove
				? "Icicles: removed everywhere."
				: "Icicles: on every drip edge (" + dripEdges.edgeA.Count + " edges, " + dripEdges.cornerPos.Count + " corners).");
			return;
		}
		if (!EnsureField()) return;
		float[] before = field.CopyDepth();
		field.CoverAll(MaxDepthLocal(), angle, softness);
		RecordPackUndo(before, "Snow All");
		int coatedWebs = WebCoat() != null ? WebCoat().CoatAll(1f, 1f, look != null ? look.BaseColor() : new Color(0.95f, 0.96f, 0.97f, 1f), false, "Snow on all webs") : 0;
		Status("Snow: full snowfall over " + field.hitCount + " points" + (coatedWebs > 0 ? " and " + coatedWebs + (coatedWebs == 1 ? " web" : " webs") : "") + ".");
	}

	public void ClearSnow() {
		if (field == null || field.depth == null) return;
		float[] before = field.CopyDepth();
		field.ClearSnow();
		RecordPackUndo(before, "Clear snow");
		Status("Snow: cleared.");
	}

	public void Status(string msg) {
		lastStatus = msg;
		if (statusBar != null) statusBar.SetStatus(msg);
	}

	// ---------------- misc ----------------

	// Snow always paints the color currently picked on the palette, fully opaque.
	public Color PaintColor() {
		Color c = paintEngine != null ? paintEngine.brushColor : Color.white;
		return new Color(c.r, c.g, c.b, 1f);
	}

	// opacity slider of the brush settings; 1 without them
	private float PaintOpacity() {
		return brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : 1f;
	}

	// on-screen radius of a world-space brush hit (for the stroke sweep spacing)
	private float ScreenRadiusPx(Vector3 hitPoint, float worldR) {
		Vector3 c = viewCamera.WorldToScreenPoint(hitPoint);
		Vector3 e = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldR);
		// The radius is floored at 4 px, matching the smallest sweep step.
		return Mathf.Max(4f, Vector2.Distance(c, e));
	}

	// the editor's Auto Seam Fix toggle, falling back to the saved user option when no row is bound
	private bool AutoSeamFixEnabled() {
		return seamFixBrush != null ? seamFixBrush.autoSeamFix : UserPreferences.GetAutoSeamFix(true);
	}

	// lock / unlock the orbit camera for this stroke (OrbitCamera.blockInput)
	private void LockCamera(bool on) {
		// The camera flag is written only when the lock really changes, so repeated unlocks each
		// frame leave it alone.
		if (on == cameraLocked)
			return;
		cameraLocked = on;
		if (orbitCamera != null)
			orbitCamera.blockInput = on;
	}

	// is the cursor over the UI panel?
	private bool IsPointerOverUI(Vector2 screenPos) {
		if (uiDocument == null || uiDocument.rootVisualElement == null)
			return false;
		IPanel panel = uiDocument.rootVisualElement.panel;
		if (panel == null)
			return false;
		// Screen positions count y up from the bottom while the panel counts from the top, so y is
		// flipped before ScreenToPanel; without the flip the pick tests the mirrored point.
		Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
		return panel.Pick(panelPos) != null;
	}
}
