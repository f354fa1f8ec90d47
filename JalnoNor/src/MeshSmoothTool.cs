using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using System.Collections.Generic;

/// <summary>
/// Smooth Mesh. Brush one to relax the triangles under the cursor.
///
/// Same-surface editing, on purpose: it moves vertices *within* whatever side was clicked, so
/// textures still fit, there is no opener for a hole it punched, and no paint bleeds across a
/// seam.
///
/// While enabled and stroking, the orbit camera is locked so a drag smooths instead of
/// spinning, and every stroke is recorded as one undo step.
/// </summary>
public class MeshSmoothTool : MonoBehaviour {
	[Header("Wiring")]
	public AppManager appManager;
	public PaintEngine paintEngine;
	public Camera viewCamera;
	/// <summary>Source of the brush radius - the same one paint and the selection tools use, so
	/// the circle you sized is the one that smooths.</summary>
	public DecalSettings brushSettings;
	public OrbitCamera orbitCamera;
	public PaintInputBlocker paintInputBlocker;
	public UIDocument uiDocument;
	public StatusBarController statusBar;
	public ColliderBaker colliderBaker;
	public MeshGhoster ghoster;
	public ProjectManager projectManager;
	public MeshSmoothOptionBar optionBar;
	public GeometryBrushCursor cursor;
	public WireframeOverlay wireframe;
	public UVSeamOverlay uvSeams;
	/// <summary>The SHIELD reveal: editing a part refits its wires onto the new shape.</summary>
	public WireRevealTool wireReveal;

	[Header("Settings")]
	public float strength = 0.5f;
	public float minStrength = 0.05f;
	public float maxStrength = 1f;
	public bool frontOnly = true;
	public bool pinBorders = true;
	/// <summary>Refine passes for Relax.</summary>
	public int relaxPasses = 4;
	/// <summary>How far past the radius the trim plane borrows normals from. The brush's true
	/// normal can tilt off a slanted spill, and a borrowed tilt steepens the cut until it scoops
	/// the surface. Widen it for a square-ish slab.</summary>
	public float trimNormalReach = 2f;
	/// <summary>Trim: the slice of the brush that takes the hard PLANE (0 = all plane).
	/// The rim above it eases along the surface.</summary>
	public float trimCoreFraction = 0.5f;
	/// <summary>Trim: how much the rim eases along the surface toward the plane
	/// (0 = a shelf, 1 = a plane clipped around the shape).</summary>
	public float trimUnfold = 0.3f;
	/// <summary>Cursor tint while Trim mode is on - the same orange the SHIELD wires use, so
	/// the brush reads as part of that family with its own meaning.</summary>
	public Color trimCursorColor = new Color(1f, 0.62f, 0.2f, 1f);
	/// <summary>Fraction of the radius the CAMERA-SIDE pull is still on at full strength.
	/// Past that, overhangs and slopes get pulled in from the side.</summary>
	public float frontBandFraction = 0.5f;
	/// <summary>Brush spacing, as a fraction of the cursor's screen radius.</summary>
	public float dabSpacingFraction = 0.3f;
	[Tooltip("Hold still and the brush keeps smoothing at this rate (seconds per dab). 0 = one dab per press.")]
	public float holdRepeatSeconds = 0.06f;
	/// <summary>Cursor radius when there is no brushSettings to copy.</summary>
	public float fallbackRadius = 0.05f;
	/// <summary>Cursor tint while Smooth is on - cyan, same family as the connect circle.</summary>
	public Color cursorColor = new Color(0.35f, 0.85f, 1f, 1f);
	/// <summary>Why the last refused dab refused, so a refusal is named, not inferred.</summary>
	public string lastRefusal = "";
	/// <summary>Right-click counts as a Depth Pin click only if the cursor stayed within this
	/// many screen pixels between press and release. Beyond it the gesture is a camera pan.</summary>
	public float rightClickSlopPx = 5f;

	/// <summary>
	/// False = smooth the surface being clicked. True = Relax: lift points out of crevices and
	/// even out their spacing.
	/// </summary>
	public bool relaxMode = false;
	/// <summary>Trim mode: SHAVES everything under the brush down to the level it was
	/// pressed on, and nothing else - gunk, dried drips and slag above a clean surface go
	/// flat, while stick-outs below that surface are left alone. Exclusive with relaxMode.</summary>
	public bool trimMode = false;
	public const string PrefStrength = "smp.smoothmesh.strength";
	public const string PrefFrontOnly = "smp.smoothmesh.frontonly";
	public const string PrefPinBorders = "smp.smoothmesh.pinborders";
	public const string PrefRelax = "smp.smoothmesh.relax";
	public const string PrefTrim = "smp.smoothmesh.trim";

	[Header("Trim Depth Pin (#9d)")]
	/// <summary>Depth Pin: when ON, Trim shaves to a level fixed in the WORLD instead of the
	/// level under the stroke's first press. While ON the tool is in Trim mode, and a stroke's
	/// first press no longer moves that level - it is movable only by using the pin.</summary>
	public bool depthPinOn = false;
	/// <summary>A point has been picked and a level is in effect. The option bar reports this.</summary>
	public bool depthPinPlaced = false;
	/// <summary>The pinned level: a world point on a flat surface and its world normal.</summary>
	public Vector3 depthPinPoint;
	public Vector3 depthPinNormal;
	/// <summary>World-space marker showing where the levelled surface was picked and how its
	/// normal falls. Shown only while depthPinOn.</summary>
	public TrimDepthPinMarker depthPinMarker;

	// Right-press candidacy, shared shape with EditModeTools' marquee gestures.
	private bool rightPressValid;
	private Vector2 rightPressPos;

	/// <summary>One paint stroke. Filled on press, committed on release.</summary>
	public bool active = false, strokeActive = false;
	public int strokeDabs = 0, strokeMoves = 0;
	public int pendingColliderBakes = 0;
	/// <summary>Undo steps recorded by this tool.</summary>
	public int stepsRecorded = 0;
	public Vector3 lastDabPoint;
	public int lastDabMoved = 0;
	public float lastDabMs = 0f;
	public float lastBuildMs = 0f;
	public int lastXdPaintRefreshes = 0;
	/// <summary>Trim: the level of the stroke currently being drawn - captured from the surface
	/// under its first press (the pinned level instead, while Depth Pin is on) and locked for
	/// the rest of the stroke, so dragging onto unequal lower ground can't move the plane
	/// under the cursor.</summary>
	public bool trimPlaneSet = false;
	public Vector3 trimPlanePoint, trimPlaneNormal;
	/// <summary>True when the level came from the pinned plane rather than the surface under
	/// the first press - status and the stroke log say which, so a surprising cut is explained.</summary>
	public bool trimPlaneKept = false;

	MeshFilter strokeFilter;
	MeshSmoothEdit strokeEdit;
	/// <summary>The most recent stroke's topology, kept warm so the next stroke on the same
	/// part can skip the whole rebuild.</summary>
	MeshSmoothEdit cachedEdit;
	readonly HashSet<MeshCollider> cooking = new HashSet<MeshCollider>();
	/// <summary>Meshes that arrived for a collider while a cook for it was in flight. The
	/// latest such mesh is parked here and cooked the moment the in-flight cook lands - so the
	/// collider never lags a finished stroke by more than one cook.</summary>
	readonly Dictionary<MeshCollider, Mesh> recookAfter = new Dictionary<MeshCollider, Mesh>();
	/// <summary>Whether the current stroke's topology was REUSED from the previous one
	/// instead of rebuilt.</summary>
	public bool lastReused = false;
	/// <summary>How long the reuse check took for the current stroke (ms).</summary>
	public float lastReuseCheckMs = 0f;
	public string lastRefreshTimes = "";
	/// <summary>Portion of the stroke end spent in the final Upload+commit+refresh.</summary>
	public float lastEndMs = 0f;
	/// <summary>Per-stage split of that same window - record build / collider / xdpaint /
	/// ghoster / wireframe / reveal.</summary>
	public string lastEndTimes = "";

	Vector2 lastDabScreen;
	float nextHoldDab;
	bool cameraLocked;

	void Awake() {
		// A stored strength is clamped, so an out-of-range saved value cannot reach the brush.
		strength  = Mathf.Clamp(PlayerPrefs.GetFloat(PrefStrength, strength), minStrength, maxStrength);
		frontOnly = PlayerPrefs.GetInt(PrefFrontOnly, 1) == 1;
		pinBorders = PlayerPrefs.GetInt(PrefPinBorders, 1) == 1;
		relaxMode = PlayerPrefs.GetInt(PrefRelax, 0) == 1;
		trimMode  = PlayerPrefs.GetInt(PrefTrim, 0) == 1;
		// Relax and Trim are exclusive. If both were saved as on, Trim wins.
		if (trimMode) {
			relaxMode = false;
		}
	}

	public void SetActive(bool on) {
		if (!on) {
			// Turning the tool off ends any stroke first, which commits it. It also drops the pin
			// so the marker hides.
			EndStroke();
			SetDepthPin(false);
		}
		active = on;
		if (paintInputBlocker != null) {
			paintInputBlocker.meshSmoothActive = on;
		}
		if (optionBar != null) {
			optionBar.SetVisible(on);
		}
		if (cursor != null && !on) {
			cursor.visible = false;
			cursor.Hide();
		}
		if (on) {
			Say(ModeHint());
		}
	}

	public string ModeName() { return trimMode ? "trim" : (relaxMode ? "relax" : "smooth"); }

	string ModeHint() {
		if (trimMode) {
			return "Trim: press on the clean surface beside the gunk, then drag over it - anything " +
				"raised above that level is shaved flat. Right-click drops a Depth Pin: every stroke " +
				"then trims to its level. [ ] sizes the brush.";
		}
		if (relaxMode) {
			return "Relax: brush over creases, crevices and crowded polygons - points are lifted out of " +
				"crevices and spread evenly; bumps keep their shape. [ ] sizes the brush.";
		}
		return "Smooth: brush over lumpy or jagged polygons to relax them. Hold still to keep smoothing. " +
			"[ ] sizes the brush. Quads, UVs and paint are kept.";
	}

	/// <summary>Exclusive modes: relax and trim cannot both be on.</summary>
	public void SetMode(string mode) {
		relaxMode = mode == "relax";
		trimMode  = mode == "trim";
		PlayerPrefs.SetInt(PrefRelax, relaxMode ? 1 : 0);
		PlayerPrefs.SetInt(PrefTrim, trimMode ? 1 : 0);
		// The pin is a Trim level - leaving Trim drops it to AUTO, so a pin left armed can
		// never silently take over whatever the next mode does with a press.
		if (!trimMode) {
			SetDepthPin(false);
		}
		if (active) {
			Say(ModeHint());
		}
	}

	/// <summary>Depth Pin ON promotes the tool to Trim (the pin only means anything there);
	/// turning the pin OFF leaves Trim on, back to AUTO.</summary>
	public void SetDepthPin(bool on) {
		bool wasOn = depthPinOn;
		depthPinOn = on;
		if (!on) {
			// Clearing depthPinPlaced while the pin is off means the next arming must pick a new
			// level. The stored point and normal are then ignored.
			depthPinPlaced = false;		/// the level resumes from the next stroke's first press
		}
		// SetMode("trim") is entered with depthPinOn already true, so its "leaving Trim" branch
		// does not clear the pin.
		if (on && !trimMode) {
			SetMode("trim");
		}
		UpdatePinMarker();
		if (optionBar != null) {
			optionBar.SyncFromTool();
		}
		// The placement hint shows only when the pin turns on with no level yet. Turning it off
		// with the tool inactive is silent.
		if (active && on && !wasOn && !depthPinPlaced) {
			Say("Depth Pin on: click (or right-click) the surface whose level you want - every Trim stroke then shaves to it. Right-click again to move it.");
		} else if (active && !on && wasOn) {
			Say("Depth Pin off: each Trim stroke takes its level from where you press.");
		}
	}

	public void ToggleDepthPin() { SetDepthPin(!depthPinOn); }

	/// <summary>Plant the pin at a surface hit, and AUTHOR the level immediately, so the next
	/// plain press on the gunk already cuts to this level.</summary>
	public bool PlaceDepthPin(RaycastHit hit) {
		if (hit.collider == null) {
			return false;
		}
		MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
		MeshSmoothEdit edit = null;
		if (mf != null) {
			// The stroke's own edit is preferred, so a pin placed mid-stroke does not rebuild the
			// part's topology.
			if (strokeEdit != null && strokeEdit.filter == mf) {
				edit = strokeEdit;
			} else if (cachedEdit != null && cachedEdit.filter == mf && cachedEdit.TryReuse()) {
				edit = cachedEdit;
			} else {
				edit = new MeshSmoothEdit(mf);
				if (edit.Valid) {
					cachedEdit = edit;
				} else {
					edit = null;	/// the area normal is a nicety - the hit normal still works
				}
			}
		}
		float r = WorldRadius();
		Vector3 camPos = viewCamera != null ? viewCamera.transform.position : Vector3.zero;
		float maxCam = frontOnly ? (hit.distance + r * Mathf.Max(0f, frontBandFraction)) : 0f;
		Vector3 n = TrimNormalAt(edit, hit, r, camPos, maxCam);
		// Placing a pin always turns the pin on, even when called straight from a right-click with
		// the pin off.
		depthPinOn = true;
		depthPinPlaced = true;
		depthPinPoint = hit.point;
		depthPinNormal = n;
		UpdatePinMarker();
		if (optionBar != null) {
			optionBar.SyncFromTool();
		}
		Say("Depth Pin placed: every Trim stroke now shaves to this level. Right-click to move it; the pin button turns it off.");
		Debug.Log("[SmoothMesh] depthPin point=" + hit.point.ToString("F4") + " n=" + n.ToString("F3")
			+ " part=" + (mf != null ? mf.name : "?"));
		return true;
	}

	public void UpdatePinMarker() {
		if (depthPinMarker == null) {
			return;
		}
		depthPinMarker.visible = active && depthPinOn && depthPinPlaced;
		depthPinMarker.point = depthPinPoint;
		depthPinMarker.normal = depthPinNormal;
		depthPinMarker.color = trimCursorColor;
	}

	void HandleRightClick(Vector2 screenPos) {
		// Right-click picks a level only in Trim mode and never mid-stroke. Any half-tracked press
		// is cancelled in those cases.
		if (!trimMode || strokeActive) {
			rightPressValid = false;
			return;
		}
		if (PointerInput.RightWasPressedThisFrame()) {
			bool inMagic = orbitCamera != null && orbitCamera.IsInMagicArea(screenPos);
			rightPressValid = !IsPointerOverUI(screenPos) && !inMagic;
			rightPressPos = screenPos;
		}
		if (PointerInput.RightWasReleasedThisFrame() && rightPressValid) {
			rightPressValid = false;
			// A press that moved farther than the slop is treated as a pan and places nothing.
			if (Vector2.Distance(screenPos, rightPressPos) > rightClickSlopPx) {
				return;
			}
			if (viewCamera == null) {
				return;
			}
			if (Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out RaycastHit hit,
					Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) {
				PlaceDepthPin(hit);
			} else if (!depthPinOn) {
				SetDepthPin(true);	/// first right-click with no surface at hand just arms the pin;
									/// the next right-click on a surface picks the level
			}
		}
	}

	public void SetStrength(float s) {
		// Strength is rounded to two decimals, then clamped. For example, 0.456 becomes 0.46.
		strength = Mathf.Clamp(Mathf.Round(s * 100f) / 100f, minStrength, maxStrength);
		PlayerPrefs.SetFloat(PrefStrength, strength);
	}
	public void SetFrontOnly(bool on) {
		frontOnly = on;
		PlayerPrefs.SetInt(PrefFrontOnly, on ? 1 : 0);
	}
	public void SetRelaxMode(bool on) { SetMode(on ? "relax" : "smooth"); }
	public void SetPinBorders(bool on) {
		pinBorders = on;
		PlayerPrefs.SetInt(PrefPinBorders, on ? 1 : 0);
	}

	/// <summary>
	/// With no brushSettings, fallbackRadius is used so the cursor and the dab keep the same size.
	/// </summary>
	public float WorldRadius() { return brushSettings != null ? brushSettings.radius : fallbackRadius; }

	/// <summary>A MESH this tool could alter right now - painting mode, or viewing a model that
	/// has already been chosen.</summary>
	public bool CanEditNow() {
		if (appManager == null) {
			return false;
		}
		// Painting mode always allows edits. Viewing mode allows them only once a model is loaded.
		if (appManager.currentState == AppManager.AppState.Painting) {
			return true;
		}
		/// A model just imported in viewing mode is editable mesh, and relaxing it is tidying,
		/// not paint. The tool remains refused while no model is loaded.
		return appManager.currentState == AppManager.AppState.Viewing &&
			appManager.modelImporter != null && appManager.modelImporter.currentModel != null;
	}

	void Update() {
		if (cursor != null) {
			cursor.visible = active;
			cursor.radius = WorldRadius();
			cursor.color = trimMode ? trimCursorColor : cursorColor;
		}
		if (!active) {
			return;
		}
		// Never paint the model out from under an open panel or modal (shared dormant flag).
		// Abort the stroke so nothing half-done commits when the tool resumes.
		if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) {
			EndStroke();
			return;
		}
		if (!CanEditNow()) {
			EndStroke();
			return;
		}
		if (viewCamera == null) {
			viewCamera = Camera.main;
		}
		if (viewCamera == null) {
			return;
		}
		// Read the same pointer EditModeTools polls, so the dab's position is always the
		// position it was generated at.
		if (!PointerInput.HasDevice()) {
			return;
		}
		Vector2 m = PointerInput.Position();
		HandleRightClick(m);
		// A camera move already in progress wins. A press during it is ignored, and a drag that
		// runs into one ends the stroke.
		bool camIn = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

		if (PointerInput.WasPressedThisFrame()) {
			if (camIn) {
				return;
			}
			if (orbitCamera != null && orbitCamera.IsInMagicArea(m)) {
				return;
			}
			if (IsPointerOverUI(m)) {
				return;
			}
			BeginStroke();
			// A press that hits nothing closes the stroke at once, so the camera is not left
			// locked.
			if (!DabAt(m)) {
				EndStroke();
				return;
			}
			lastDabScreen = m;
			nextHoldDab = Time.unscaledTime + holdRepeatSeconds;
			return;
		}
		if (!strokeActive) {
			return;
		}
		if (PointerInput.IsPressed()) {
			if (camIn) {
				EndStroke();
				return;
			}
			// Brush spacing, in screen space: a dab every <fraction> of the cursor radius as the
			// mouse travels. Coalesced events can be a radius apart, so the path in between is
			// filled with interpolated dabs - otherwise a fast drag strobes one dab per event.
			float spacing = Mathf.Max(3f, ScreenRadiusPx() * Mathf.Max(0.05f, dabSpacingFraction));
			float travelled = Vector2.Distance(m, lastDabScreen);
			if (travelled >= spacing) {
				// At most 32 dabs are filled in per frame, so a huge jump cannot stall a frame.
				// The last one always lands exactly on the pointer.
				int n = Mathf.Min(32, Mathf.FloorToInt(travelled / spacing));
				Vector2 from = lastDabScreen;
				for (int i = 1; i <= n; i++) {
					Vector2 p = (i == n) ? m : Vector2.Lerp(from, m, i * spacing / travelled);
					DabAt(p);
					lastDabScreen = p;
				}
				// Moving resets the hold timer, so the hold-repeat only fires after the pointer
				// rests.
				nextHoldDab = Time.unscaledTime + holdRepeatSeconds;
			} else if (holdRepeatSeconds > 0f && Time.unscaledTime >= nextHoldDab) {
				// Holding still keeps smoothing.
				DabAt(m);
				nextHoldDab = Time.unscaledTime + holdRepeatSeconds;
			}
		} else {
			EndStroke();
		}
	}

	void OnDisable() { EndStroke(); }

	void BeginStroke() {
		// Clear the per-stroke state BEFORE setting strokeActive, so a stale strokeEdit - e.g.
		// from a previous stroke whose MeshFilter has since been destroyed - is never used.
		strokeFilter = null;
		strokeEdit = null;
		strokeActive = true;
		strokeDabs = 0;
		strokeMoves = 0;
		lastRefusal = "";
		trimPlaneSet = false;
		trimPlaneKept = false;
		LockCamera(true);
	}

	/// <summary>One dab at a screen position. Returns false only when nothing was hit at all.</summary>
	public bool DabAt(Vector2 screenPos) {
		if (viewCamera == null) {
			return false;
		}
		if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out RaycastHit hit,
				Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) {
			return false;
		}
		return SmoothAt(hit);
	}

	/// <summary>One dab at a surface hit.</summary>
	public bool SmoothAt(RaycastHit hit) {
		if (hit.collider == null) {
			return false;
		}
		// SmoothAt can be called from outside without a stroke, so it opens one itself.
		if (!strokeActive) {	// the stroke can already be over - a click can START with one hit
			BeginStroke();
		}

		// Protected Part: skip at the raycast choke point, not per-tool.
		if (MeshGhoster.ToolBlockedAt(hit.point, WorldRadius())) {
			return true;	// a real, deliberate press - not "nothing hit"
		}

		MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
		if (mf == null) {
			if (hit.collider.GetComponent<SkinnedMeshRenderer>() != null && lastRefusal.Length == 0) {
				lastRefusal = "skinned";
				Say("Smooth works on static meshes - this part is skinned (animated), so it is left alone.");
			}
			return true;	// the press was real; there was just nothing (smoothable) to touch
		}

		// The part and its edit are chosen once, on the first dab of the stroke that hits a
		// MeshFilter.
		if (strokeFilter == null) {
			// Reuse the warm edit whenever its mesh is still the one in the filter, and build
			// only on a miss.
			strokeFilter = mf;
			bool reused = false;
			float tCheck = Time.realtimeSinceStartup;
			if (cachedEdit != null && cachedEdit.filter == mf && cachedEdit.TryReuse()) {
				strokeEdit = cachedEdit;
				reused = true;
			}
			lastReuseCheckMs = (Time.realtimeSinceStartup - tCheck) * 1000f;
			lastReused = reused;
			strokeEdit = reused ? cachedEdit : new MeshSmoothEdit(mf);
			lastBuildMs = reused ? 0f : strokeEdit.buildMs;
			// An invalid edit is discarded, but strokeFilter stays set. Later dabs therefore
			// return early through the strokeEdit == null check instead of retrying the build
			// every dab.
			if (!strokeEdit.Valid) {
				lastRefusal = strokeEdit.invalidReason;
				Say("Smooth cannot change this part: " + strokeEdit.invalidReason + ".");
				strokeEdit = null;
				return true;
			}
		}
		// The check runs on every dab, so dragging onto another part never edits it. The stroke
		// stays bound to the first part it hit.
		if (hit.collider.GetComponent<MeshFilter>() != strokeFilter || strokeEdit == null) {
			return true;	// only the part the stroke started on is edited
		}
		float r = WorldRadius();
		Vector3 camPos = viewCamera != null ? viewCamera.transform.position : Vector3.zero;
		// With frontOnly, only vertices up to frontBandFraction of the radius behind the hit
		// count. For example, with a hit at 2.0, r = 0.05 and a fraction of 0.5, the limit is
		// 2.025. A value of 0 means no camera-distance limit.
		float maxCam = frontOnly ? (hit.distance + r * Mathf.Max(0f, frontBandFraction)) : 0f;
		float t0 = Time.realtimeSinceStartup;
		int moved;
		if (trimMode) {
			// The trim plane is set on the first dab that reaches this point and is then locked
			// for the whole stroke.
			if (!trimPlaneSet) {
				SetTrimPlane(hit, r, camPos, maxCam);
			}
			moved = MeshPlaneTrim.Dab(strokeEdit, hit.point, r, camPos, maxCam,
				trimPlanePoint, trimPlaneNormal, strength, trimCoreFraction, trimUnfold, pinBorders);
		} else {
			strokeEdit.relaxPasses = relaxPasses;
			moved = strokeEdit.Dab(hit.point, r, camPos, maxCam, strength, pinBorders, relaxMode);
		}
		// Upload runs only when something moved, so idle hold-repeat dabs cost no GPU upload.
		if (moved > 0) {
			strokeEdit.Upload();
		}
		lastDabMs = (Time.realtimeSinceStartup - t0) * 1000f;
		strokeDabs++;
		strokeMoves += moved;
		lastDabPoint = hit.point;
		lastDabMoved = moved;
		return true;
	}

	/// <summary>Trim: capture the plane to flatten down to, and the direction it is flattened
	/// along - the averaged normal of a wide area around the press, measured off the part's
	/// OWN triangles. Captured once per stroke from the first dab's surface and then locked.
	/// When a Depth Pin is ON, the plane is the pinned level instead and the press's own
	/// surface is ignored.</summary>
	public void SetTrimPlane(RaycastHit hit, float r, Vector3 camPos, float maxCam) {
		trimPlaneSet = true;
		// An armed pin with no level yet takes its level from this first press. It then falls
		// through to the pinned branch below.
		if (depthPinOn && !depthPinPlaced) {
			PlaceDepthPin(hit);		/// first stroke under a freshly armed pin: the press authors it
		}
		if (depthPinOn && depthPinPlaced) {
			trimPlaneKept = true;
			trimPlanePoint = depthPinPoint;
			trimPlaneNormal = depthPinNormal;
		} else {
			trimPlanePoint = hit.point;
			trimPlaneNormal = TrimNormalAt(strokeEdit, hit, r, camPos, maxCam);
		}
	}

	/// <summary>Area normal around a surface hit, off the part's own triangles - shared by the
	/// stroke's first dab and the pin placer, so a pinned level is measured exactly like one a
	/// first press would have measured.</summary>
	public Vector3 TrimNormalAt(MeshSmoothEdit edit, RaycastHit hit, float r, Vector3 camPos, float maxCam) {
		// A reach of 0 is used when frontOnly is off (maxCam is 0). That value is passed straight
		// into AreaNormal.
		float reach = maxCam > 0f ? maxCam + r * trimNormalReach : 0f;
		Vector3 areaN = edit != null
			? MeshPlaneTrim.AreaNormal(edit, hit.point, r * Mathf.Max(1f, trimNormalReach), camPos, reach)
			: Vector3.zero;
		// Falls back to the raycast's own hit normal when there is no edit or the area normal
		// comes out zero.
		Vector3 n = areaN != Vector3.zero ? areaN : hit.normal;
		/// The cut runs toward the camera, so orient the surface normal that way too.
		if (Vector3.Dot(n, (camPos - hit.point)) < 0f) {
			n = -n;
		}
		return n.normalized;
	}

	public void EndStroke() {
		if (!strokeActive) {
			return;
		}
		strokeActive = false;
		LockCamera(false);
		MeshSmoothEdit edit = strokeEdit;
		strokeEdit = null;
		strokeFilter = null;
		// The edit stays cached even when nothing moved, so its topology can still be reused by
		// the next stroke.
		if (edit != null && edit.Valid) {
			cachedEdit = edit;		/// kept warm for the next stroke on this part
		}

		// A stroke that moved nothing records no undo step and does not mark the project dirty.
		// The "nothing moved" hint appears only when dabs landed and no refusal was already
		// reported, so a refusal message is not overwritten.
		if (edit == null || !edit.Valid || edit.MovedCount == 0) {
			if (strokeDabs > 0 && lastRefusal.Length == 0) {
				Say((trimMode ? "Trim: nothing moved - nothing here is above the level you pressed on "
					+ "(press on the clean surface, not on the gunk)"
					: (relaxMode ? "Relax: nothing moved - the polygons here are already even"
						: "Smooth: nothing moved - the surface here is already smooth"))
					+ (pinBorders ? ", or it is an open edge (Keep Borders is on)." : "."));
			}
			return;
		}

		float tEnd = Time.realtimeSinceStartup;
		// Uploads once more before the record is built, so the mesh and the snapshot agree on the
		// final positions.
		edit.Upload();
		List<MeshSmoothRecord> records = new List<MeshSmoothRecord>();
		records.Add(edit.BuildRecord());
		float tRec = (Time.realtimeSinceStartup - tEnd) * 1000f;
		RefreshDerived(edit.filter, edit.mesh);
		lastEndMs = (Time.realtimeSinceStartup - tEnd) * 1000f;
		lastEndTimes = "endMs=" + lastEndMs.ToString("F0") + " [record=" + tRec.ToString("F0") + " " + lastRefreshTimes + "]";

		if (paintEngine != null && paintEngine.undoJournal != null) {
			// The records list is captured by both closures. Undo and redo share one snapshot and
			// apply it as absolute values, so repeating either is harmless.
			paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(
				ModeName() + " mesh",
				() => ApplyRecords(records, false),	// OnUndo
				() => ApplyRecords(records, true)	// OnRedo
			));
			stepsRecorded++;
		}
		MarkProjectChanged();

		string what = trimMode ? "shaved to the pressed level" : (relaxMode
			? "relaxed (crevices lifted, spacing evened)" : "relaxed");
		// MovedCount counts vertex entries, so a point split across a UV seam counts once per
		// entry.
		Say((trimMode ? "Trim: " : (relaxMode ? "Relax: " : "Smooth: ")) + edit.MovedCount.ToString("N0")
			+ " vertex entries " + what + " in " + strokeDabs + " dab" + (strokeDabs == 1 ? "" : "s")
			+ ". Ctrl+Z undoes the whole stroke." + (trimMode && trimPlaneKept ? " (Depth Pin level.)" : ""));
		Debug.Log("[SmoothMesh] part=" + edit.filter.name
			+ " dabs=" + strokeDabs + " moves=" + strokeMoves
			+ " entries=" + edit.MovedCount + " points=" + edit.pointCount
			+ " maxMove=" + edit.maxMove.ToString("F5")
			+ " avgMove=" + (strokeMoves > 0 ? edit.sumMove / strokeMoves : 0d).ToString("F5")
			+ " radius=" + WorldRadius().ToString("F4") + " strength=" + strength.ToString("F2")
			+ " mode=" + ModeName()
			+ (trimMode ? " trimPlane=" + trimPlanePoint.ToString("F4") + " n=" + trimPlaneNormal.ToString("F3")
				+ " pinned=" + trimPlaneKept : "")
			+ " front=" + frontOnly + " pinBorders=" + pinBorders
			+ " reused=" + lastReused + " reuseCheckMs=" + lastReuseCheckMs.ToString("F0")
			+ " buildMs=" + lastBuildMs.ToString("F0") + " " + lastEndTimes + " lastDabMs=" + lastDabMs.ToString("F1"));
	}

	/// <summary>Commit an edit that a caller has already written into: upload, record an undo
	/// step, refresh collider/XD/ghost/wireframe, mark the project dirty. Returns false when
	/// nothing moved (the edit is abandoned). Smooth's own EndStroke does the same work inline;
	/// this is the shared tail for callers that drive their own moves.</summary>
	public bool CommitEdit(MeshSmoothEdit edit, string undoLabel, string dirtyWhy) {
		if (edit == null || !edit.Valid || edit.MovedCount == 0) {
			return false;
		}
		edit.Upload();
		List<MeshSmoothRecord> records = new List<MeshSmoothRecord>();
		records.Add(edit.BuildRecord());
		RefreshDerived(edit.filter, edit.mesh);
		if (paintEngine != null && paintEngine.undoJournal != null) {
			paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(
				undoLabel,
				() => ApplyRecords(records, false),
				() => ApplyRecords(records, true)
			));
			stepsRecorded++;
		}
		if (projectManager != null) {
			projectManager.MarkAssetsDirty();
			if (projectManager.exportDirty != null) {
				projectManager.exportDirty.MarkDirty(dirtyWhy);
			}
		}
		return true;
	}

	/// <summary>Put a set of per-part snapshots into their mesh (before = undo, after = redo)
	/// and refresh the derived state. The delta is overwrite-with-absolute, so it is idempotent
	/// and order-independent.</summary>
	public void ApplyRecords(List<MeshSmoothRecord> records, bool after) {
		if (records == null) {
			return;
		}
		for (int r = 0; r < records.Count; r++) {
			MeshSmoothRecord rec = records[r];
			if (rec == null || rec.filter == null || rec.mesh == null) {
				continue;
			}
			// Undo writes absolute positions into the exact Mesh object that was recorded. If the
			// filter now holds another mesh, the step is skipped rather than written into a mesh
			// no longer shown.
			if (rec.filter.sharedMesh != rec.mesh) {
				continue;		// the part was rebuilt since - applying would resurrect a dead mesh
			}
			Mesh m = rec.mesh;
			Vector3[] v = m.vertices;
			Vector3[] to = after ? rec.afterPos : rec.beforePos;
			for (int i = 0; i < rec.indices.Length; i++) {
				int vi = rec.indices[i];
				// Indices outside the current vertex array are skipped, so a mesh that shrank
				// since the record cannot throw here.
				if (vi >= 0 && vi < v.Length) {
					v[vi] = to[i];
				}
			}
			m.vertices = v;
			// Normals are part of the step: a straight undo must not leave a smooth-shaded
			// hole behind.
			Vector3[] nTo = after ? rec.afterNrm : rec.beforeNrm;
			if (nTo != null) {
				Vector3[] n = m.normals;
				// Normals are restored only when the mesh has one normal per vertex. Otherwise the
				// positions still change and the normals are left as they are.
				if (n != null && n.Length == v.Length) {
					for (int i = 0; i < rec.indices.Length; i++) {
						int vi = rec.indices[i];
						if (vi >= 0 && vi < n.Length) {
							n[vi] = nTo[i];
						}
					}
					m.normals = n;
				}
			}
			// Bounds are recomputed because moved vertices can extend past the old box, which
			// would cull or miss raycasts.
			m.RecalculateBounds();
			RefreshDerived(rec.filter, m);
		}
		MarkProjectChanged();
	}

	/// <summary>Everything derived from the vertices has to follow a move - the MeshCollider,
	/// XDPaint's own triangle cache, the ghost, the wireframe, the UV seams and the reveal.
	/// Miss one and it keeps answering against the mesh as it was.</summary>
	public void RefreshDerived(MeshFilter mf, Mesh mesh) {
		if (mf == null || mesh == null) {
			return;
		}
		float t0 = Time.realtimeSinceStartup;
		MeshCollider mc = mf.GetComponent<MeshCollider>();
		if (mc != null) {
			// The paint, eraser, fill and depth rays answer from the MeshCollider's cooked data,
			// and mesh.RecalculateBounds alone does not update it - so any vertex move must be
			// pushed into the collider.
			Mesh cm = mc.sharedMesh;
			// Both the "no collider mesh" and "same mesh" cases cook the edited mesh directly.
			if (cm == null || cm == mesh) {
				// No collider mesh yet, or it already is this mesh: re-cook it.
				CookCollider(mc, mesh);
			} else if (cm.isReadable && cm.vertexCount == mesh.vertexCount) {
				// A *different* readable mesh of the same vertex count: overwrite its vertices,
				// bounds too, then rebind.
				cm.vertices = mesh.vertices;
				cm.RecalculateBounds();
				CookCollider(mc, cm);
			}
		}

		// The paint-ray pickup's own triangle cache. The part this stroke moved is the one
		// that must be refreshed, not its parents.
		float t1 = Time.realtimeSinceStartup;
		var xd = XDPaint.Utils.Singleton<XDPaint.Controllers.RaycastController>.Instance;
		// Records how many cache entries XDPaint refreshed. It stays 0 when no RaycastController
		// instance exists.
		lastXdPaintRefreshes = xd != null ? xd.JalnoNorRefreshVertices(mf.transform, mesh) : 0;
		float t2 = Time.realtimeSinceStartup;

		if (ghoster != null) {
			ghoster.NoteVerticesMoved(mesh);
		}
		float t3 = Time.realtimeSinceStartup;
		if (wireframe != null) {
			wireframe.RefreshVertices(mesh);
		}
		if (uvSeams != null) {
			uvSeams.HandlePoseRebuilt();
		}
		float t4 = Time.realtimeSinceStartup;
		if (wireReveal != null) {
			wireReveal.RefitMeshNow(mesh, true);	/// refit now: this mesh just moved
		}
		float t5 = Time.realtimeSinceStartup;
		lastRefreshTimes = "collider=" + Ms(t0, t1) + " xdpaint=" + Ms(t1, t2) + " ghost=" + Ms(t2, t3)
			+ " wire=" + Ms(t3, t4) + " reveal=" + Ms(t4, t5);
	}

	static string Ms(float a, float b) { return ((b - a) * 1000f).ToString("F0"); }

	/// <summary>Cook a (possibly new) collider mesh into the MeshCollider off the main thread
	/// when a ColliderBaker is wired, else synchronously. Reassigning sharedMesh alone does
	/// NOT re-cook, so the blocking path must null it first to drop the stale snapshot.</summary>
	void CookCollider(MeshCollider mc, Mesh m) {
		if (colliderBaker != null) {
			if (cooking.Contains(mc)) {
				// Only the newest mesh per collider is kept. A later edit overwrites an earlier
				// parked one, so at most one extra cook follows the one in flight.
				recookAfter[mc] = m;	// the in-flight cook finishes first; then this one (see field)
				return;
			}
			cooking.Add(mc);
			pendingColliderBakes++;
			colliderBaker.BakeSingleCollider(mc, m, () => {
				// The count is clamped at zero so a stray callback can never push it negative.
				pendingColliderBakes = Mathf.Max(0, pendingColliderBakes - 1);
				cooking.Remove(mc);
				// The collider may be destroyed while the cook runs. Unity's null check then skips
				// the recook.
				if (mc != null && recookAfter.TryGetValue(mc, out Mesh newest)) {
					recookAfter.Remove(mc);
					// Another edit arrived while this cook ran - cook the newest mesh now, so the
					// collider does not stay on the first intermediate of the drag.
					CookCollider(mc, newest);
				}
			});
			return;
		}
		ColliderBaker.ApplyPaintTargetOptions(mc);
		// Nulling first makes the reassignment a real change, so the collider drops its old cooked
		// copy and cooks the moved vertices.
		mc.sharedMesh = null;
		mc.sharedMesh = m;
	}

	void MarkProjectChanged() {
		if (projectManager == null) {
			return;
		}
		projectManager.MarkAssetsDirty();
		if (projectManager.exportDirty != null) {
			projectManager.exportDirty.MarkDirty("Smooth moved vertices of the model");
		}
	}

	void Say(string msg) {
		if (statusBar != null) {
			statusBar.SetStatus(msg);
		}
	}

	/// <summary>The brush radius, projected to screen pixels (at least 4).</summary>
	public float ScreenRadiusPx() {
		if (viewCamera == null) {
			return 16f;
		}
		// The radius is projected at the last dab point, so the spacing follows that point's
		// depth. Before any dab it uses the world origin.
		Vector3 c = lastDabPoint;
		Vector3 a = viewCamera.WorldToScreenPoint(c);
		Vector3 b = viewCamera.WorldToScreenPoint(c + viewCamera.transform.right * WorldRadius());
		// The 4 px floor keeps the spacing and the slop from collapsing when the brush is tiny or
		// far away.
		return Mathf.Max(4f, Vector2.Distance(a, b));
	}

	void LockCamera(bool on) {
		// Locking is idempotent, so repeated BeginStroke and EndStroke calls never unblock camera
		// input that another caller set.
		if (on == cameraLocked) {
			return;
		}
		cameraLocked = on;
		if (orbitCamera != null) {
			orbitCamera.blockInput = on;
		}
	}

	/// <summary>
	/// Only this UIDocument's panel is tested. A hit on any element there blocks the press.
	/// </summary>
	bool IsPointerOverUI(Vector2 screenPos) {
		if (uiDocument == null || uiDocument.rootVisualElement == null) {
			return false;
		}
		IPanel panel = uiDocument.rootVisualElement.panel;
		if (panel == null) {
			return false;
		}
		// UI Toolkit panels count y from the top, while pointer positions count from the bottom,
		// so y is flipped before the pick. Without the flip, a click near the top of the screen
		// would be tested against UI near the bottom.
		Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
		return panel.Pick(panelPos) != null;
	}
}
