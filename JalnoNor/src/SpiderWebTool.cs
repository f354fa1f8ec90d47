/*
 * Lets the user place, reshape and delete spider webs on the currently loaded model, and keeps
 * each web's mesh in step with its data. While the tool is active, Update reads the keyboard and
 * then HandlePointer, which sorts each press into OnPress, OnDrag or release handling; these add
 * or move dots of the selected web or slide its hub, and every edit goes through Edited to the
 * store. ProcessBuilds then rebuilds any web whose revision differs from the one last built,
 * taking spin results from GetSpin's cache. The store's change event prunes both per-web caches
 * and clears a selection that is no longer stored. Hook must run before store changes are seen, so
 * both Start and SetActive call it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public class SpiderWebTool : MonoBehaviour
{
	/// <summary>
	/// Cached spin for one web, valid only while the web's revision and the model root's world
	/// matrix both match the values stored here.
	/// </summary>
	private class SpinEntry
	{
		public WebSpinResult spin;
		public Matrix4x4 matrix;
		public int revision = -1;
	}

	public UIDocument uiDocument;
	public SpiderWebStore store;
	public SpiderWebOverlay overlay;
	public SpiderWebOptionBar optionBar;
	public SpiderWebOptionsPanel optionsPanel;
	public PaintInputBlocker paintInputBlocker;
	public OrbitCamera orbitCamera;
	public Camera viewCamera;
	public ModelImporter modelImporter;
	public SubmeshVisibilityController submeshVisibility;
	public PathPointVisibility pointVisibility;
	public StatusBarController statusBar;
	public ToolsPanel toolsPanel;
	public WebLook look;
	public bool active;
	public SpiderWebData selected;
	public bool placing;
	/// <summary>
	/// Holds one of the Drag constants below: OnPress and the release code set it, and OnDrag uses
	/// it to choose between moving a dot and moving the hub.
	/// </summary>
	public int dragKind;
	public Vector2 cursorScreen;
	/// <summary>
	/// Both refreshed on every HandlePointer frame; floatCursor is true only when the pointer
	/// misses the model while Ctrl is held.
	/// </summary>
	public bool cursorOnModel;
	public bool floatCursor;
	public int spinsThisSession;
	public int buildsThisSession;
	public const int DragNone = 0;
	public const int DragDot = 1;
	public const int DragPlace = 2;
	public const int DragHub = 3;
	public bool hubHover;
	public Vector3 hubDragPlanePoint;
	public Vector3 hubDragCenter;
	public Vector3 hubDragGrab;
	/// <summary>
	/// True from an accepted press until its release; OnDrag and the release logic run only while
	/// it is set.
	/// </summary>
	private bool pressLive;
	/// <summary>
	/// Both arm a release action decided on release: it fires only if the pointer moved at most
	/// finishClickPixels from pressScreen.
	/// </summary>
	private bool offModelArmed;
	private bool floatArmed;
	/// <summary>
	/// Lets a right click finish placing, but only while the right button has not moved more than
	/// finishClickPixels since it went down.
	/// </summary>
	private bool rightArmed;
	private Vector2 rightPressScreen;
	private Vector2 pressScreen;
	private bool hooked;
	/// <summary>
	/// Duration of the latest spin; ProcessBuilds compares it with liveBudgetMs to hold back
	/// rebuilds while the pointer is held.
	/// </summary>
	private float lastSpinMs;

	/// <summary>
	/// Settings template for the next web; Apply edits it along with the selected web, and Select
	/// replaces it with a copy of the selected web minus its dots, name and coat.
	/// </summary>
	public SpiderWebData next = new SpiderWebData();
	public float dotPickPixels = 10f;
	public float threadPickPixels = 6f;
	public float finishClickPixels = 5f;
	public float hubPickPixels = 12f;
	/// <summary>
	/// While the pointer is held, existing meshes above this vertex count, or any existing mesh
	/// when the last spin took longer than liveBudgetMs, wait until release.
	/// </summary>
	public int liveVertexCap = 120000;
	public float liveBudgetMs = 60f;
	/// <summary>
	/// -1 means no dot is selected or dragged.
	/// </summary>
	public int selectedDot = -1;
	public int dragDot = -1;
	public string lastSpin = "";
	public string lastMesh = "";
	public string lastSaid = "";
	public Vector3 hubDragPlaneNormal = Vector3.up;
	/// <summary>
	/// Both caches are keyed by web instance and pruned in OnStoreChanged when a web leaves the
	/// store.
	/// </summary>
	private readonly Dictionary<SpiderWebData, SpinEntry> spun = new Dictionary<SpiderWebData, SpinEntry>();
	private readonly Dictionary<SpiderWebData, WebMeshBuilder> meshes = new Dictionary<SpiderWebData, WebMeshBuilder>();

	void Start()
	{
		Hook();
	}

	/// <summary>
	/// Idempotent, so the store subscription happens once whether Start or SetActive runs first.
	/// </summary>
	void Hook()
	{
		if (hooked) return;
		hooked = true;
		if (store != null) store.OnChanged += OnStoreChanged;
	}

	void OnDestroy()
	{
		if (store != null) store.OnChanged -= OnStoreChanged;
	}

	/// <summary>
	/// Runs after any store change, clearing the selection if the selected web was removed, and
	/// discarding cached spins and meshes of removed webs.
	/// </summary>
	void OnStoreChanged()
	{
		if (store == null) return;
		if (selected != null && !store.items.Contains(selected))
		{
			selected = null;
			selectedDot = -1;
			placing = false;
		}
		// Keys are collected first because removing from a Dictionary while enumerating it throws.
		List<SpiderWebData> keys = new List<SpiderWebData>();
		foreach (KeyValuePair<SpiderWebData, SpinEntry> kv in spun)
			if (!store.items.Contains(kv.Key)) keys.Add(kv.Key);
		for (int i = 0; i < keys.Count; i++) spun.Remove(keys[i]);
		keys.Clear();
		foreach (KeyValuePair<SpiderWebData, WebMeshBuilder> kv in meshes)
			if (!store.items.Contains(kv.Key)) keys.Add(kv.Key);
		// DropMesh rather than Remove, so the orphaned mesh objects are also destroyed.
		for (int i = 0; i < keys.Count; i++) DropMesh(keys[i]);
		if (overlay != null) overlay.MarkDirty();
	}

	/// <summary>
	/// Turning off finishes any placement (which may drop a too-short web), cancels the press and
	/// forces all pending builds before going inactive.
	/// </summary>
	public void SetActive(bool on)
	{
		if (active == on) return;
		Hook();
		if (on)
		{
			if (look != null) look.EnsureBuilt();
			active = true;
			if (paintInputBlocker != null) paintInputBlocker.spiderWebActive = true;
			// Passes ClaimsPress to the orbit camera, so it can ask whether a press lands on a dot
			// or hub of this tool.
			if (orbitCamera != null) orbitCamera.AddHandleClaim(ClaimsPress);
		}
		else
		{
			if (placing) FinishPlacing();
			pressLive = false;
			dragKind = DragNone;
			// force makes ProcessBuilds ignore the live-drag limits, so every out-of-date web is
			// built now.
			ProcessBuilds(true);
			active = false;
			if (paintInputBlocker != null) paintInputBlocker.spiderWebActive = false;
			// Hands the tools panel back to the brush, unless it is already switching or another
			// tool is current.
			if (toolsPanel != null && !toolsPanel.SwitchingTools &&
				toolsPanel.CurrentTool == "spiderweb")
				toolsPanel.SelectBrush();
		}
		if (optionBar != null) optionBar.SetVisible(on);
		if (overlay != null) overlay.SetShown(on);
		if (on)
		{
			int n = store != null ? store.Count : 0;
			Say(n == 0
				? "Spider Web: pick a Kind on the bar, then click the model to place dots. " +
					"ORB: 3 or more corners of the web (Ctrl+click off the model for a dot in the air). " +
					"COBWEB / STRAND: one dot is enough. Click the last dot or press Enter to finish."
				: "Spider Web: " + n + (n == 1 ? " web" : " webs") +
					". Click a web to edit it, or click empty model to start another.");
		}
	}

	public SpiderWebData Current
	{
		get { return selected != null ? selected : next; }
	}

	/// <summary>
	/// The change always lands on next, so bar settings carry over to future webs; when a web is
	/// selected it is changed too and reported so it rebuilds.
	/// </summary>
	public void Apply(System.Action<SpiderWebData> change)
	{
		if (change == null) return;
		change(next);
		if (selected != null)
		{
			change(selected);
			Edited(selected);
		}
		if (optionBar != null) optionBar.SyncFromTool();
	}

	public void Respin()
	{
		if (selected == null)
		{
			Say("Spider Web: select a web first, then Respin spins it again a different way.");
			return;
		}
		// Random.Range with ints excludes the upper bound, so the seed falls in 1 to int.MaxValue
		// - 1.
		selected.seed = Random.Range(1, int.MaxValue);
		Edited(selected);
		Say("Spider Web: respun. Same dots, same settings, a different web.");
	}

	public void SetKind(int kind)
	{
		// Kinds are clamped to 0 (orb), 1 (cobweb) or 2 (strand), matching the messages in
		// SayPlacing.
		Apply(delegate(SpiderWebData d) { d.kind = Mathf.Clamp(kind, 0, 2); });
		if (selected != null && selected.Count < selected.MinDots && !placing)
			Say("Spider Web: an orb web needs 3 or more dots - click the model to add more.");
	}

	/// <summary>
	/// Asks for confirmation, then drops the mesh and removes the web from the store.
	/// </summary>
	public void DeleteSelected()
	{
		if (selected == null)
		{
			Say("Spider Web: select a web first to delete it.");
			return;
		}
		// The web is captured now, so the callback removes the web that was selected when the
		// dialog opened, even if the selection changed meanwhile.
		SpiderWebData d = selected;
		VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
		// The dialog is hosted on the element named "app" when it exists, else on the root.
		VisualElement host = root != null ? (root.Q("app") ?? root) : null;
		DestructiveConfirmDialog.Show(host,
			"Delete this\nweb?",
			"The " + SpiderWebData.KindName(d.kind) + " and its geometry will be removed.",
			"Delete",
			delegate
			{
				DropMesh(d);
				if (selected == d)
				{
					selected = null;
					selectedDot = -1;
					placing = false;
				}
				if (store != null) store.Remove(d);
				if (optionBar != null) optionBar.SyncFromTool();
				Say("Spider Web: deleted.");
			});
	}

	public void DeleteAll()
	{
		if (store == null || store.Count == 0)
		{
			Say("Spider Web: there are no webs to clear.");
			return;
		}
		VisualElement root0 = uiDocument != null ? uiDocument.rootVisualElement : null;
		VisualElement host0 = root0 != null ? (root0.Q("app") ?? root0) : null;
		// Count is taken now for the dialog text; the callback drops every mesh first, then clears
		// selection and store.
		int count = store.Count;
		DestructiveConfirmDialog.Show(host0,
			"Clear all\nwebs?",
			count + (count == 1 ? " web" : " webs") + " and their geometry will be removed.",
			"Clear",
			delegate
			{
				List<SpiderWebData> all = new List<SpiderWebData>(store.items);
				for (int i = 0; i < all.Count; i++) DropMesh(all[i]);
				selected = null;
				selectedDot = -1;
				placing = false;
				store.Clear();
				if (optionBar != null) optionBar.SyncFromTool();
				Say("Spider Web: all webs cleared.");
			});
	}

	/// <summary>
	/// Ends placement; a web that still has fewer than MinDots dots is removed from the store
	/// instead of kept.
	/// </summary>
	public void FinishPlacing()
	{
		if (!placing) return;
		placing = false;
		if (selected != null && selected.Count < selected.MinDots)
		{
			SpiderWebData d = selected;
			selected = null;
			selectedDot = -1;
			if (store != null) store.Remove(d);
			Say("Spider Web: an orb web needs at least three dots - dropped. Click the model to start again, or pick Cobweb / Strand for a one-dot web.");
		}
		else if (selected != null)
		{
			Say("Spider Web: spun. Drag dots to reshape it, Respin for a different web, More... for age, tears, thickness and the kind's own settings.");
		}
		if (optionBar != null) optionBar.SyncFromTool();
	}

	void Edited(SpiderWebData d)
	{
		if (store != null) store.Changed(d);
	}

	/// <summary>
	/// Frame order: mark overlay dirty, bail out when tools are dormant or no camera/model exists,
	/// handle keys, then pointer, then builds.
	/// </summary>
	void Update()
	{
		if (!active) return;
		if (overlay != null) overlay.MarkDirty();
		// When other tools are dormant, the press is cancelled but builds still run, so pending
		// edits keep turning into meshes.
		if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick)
		{
			pressLive = false;
			dragKind = DragNone;
			ProcessBuilds(false);
			return;
		}
		Camera cam = ResolveCamera();
		Transform root = ModelRoot();
		if (cam == null || root == null)
		{
			pressLive = false;
			dragKind = DragNone;
			return;
		}

		Keyboard kb = Keyboard.current;
		if (kb != null && !TextFieldHasFocus())
		{
			// Escape peels one layer per press: first ends placing, then drops the dot selection,
			// then the web selection.
			if (kb.escapeKey.wasPressedThisFrame)
			{
				if (placing) FinishPlacing();
				else if (selectedDot >= 0) selectedDot = -1;
				else if (selected != null)
				{
					selected = null;
					if (optionBar != null) optionBar.SyncFromTool();
				}
			}
			if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
			{
				if (placing) FinishPlacing();
			}
			// Ignored mid-drag. Removes the selected dot only while the web has more than MinDots
			// dots, so it never falls below: with MinDots 3, four dots become three, but three
			// dots just give the message.
			if (kb.deleteKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame)
			{
				if (dragKind == DragNone)
				{
					if (selected != null && selectedDot >= 0 && selected.Count > selected.MinDots)
					{
						selected.dots.RemovePoint(selectedDot);
						selectedDot = -1;
						Edited(selected);
						Say("Spider Web: dot removed.");
					}
					else if (selected != null && selectedDot >= 0)
					{
						Say("Spider Web: this web keeps at least " + selected.MinDots +
							(selected.MinDots == 1 ? " dot" : " dots") +
							". The trash on the bar removes the whole web.");
					}
					else if (selected != null && !placing) DeleteSelected();
				}
			}
		}

		HandlePointer(cam, root);
		ProcessBuilds(false);
	}

	/// <summary>
	/// Walks every stored web and rebuilds those whose revision or coat revision differs from what
	/// was last built.
	/// </summary>
	public void ProcessBuilds(bool force)
	{
		if (store == null) return;
		Transform root = ModelRoot();
		if (root == null) return;
		// "Live" means the pointer is down and this is not a forced pass; only then do the cap and
		// budget checks apply.
		bool live = !force && PointerInput.HasDevice() && PointerInput.IsPressed();
		for (int i = 0; i < store.items.Count; i++)
		{
			SpiderWebData d = store.items[i];
			if (d == null) continue;
			WebMeshBuilder mesh = GetMesh(d, false);
			if (mesh != null && mesh.showMesh != d.show) mesh.SetShow(d.show);
			// Too few dots: the mesh is hidden and no spin is attempted.
			if (d.Count < d.MinDots)
			{
				if (mesh != null) mesh.SetShow(false);
				continue;
			}
			if (mesh != null && d.revision == d.builtRevision && d.coatRevision == d.builtCoatRevision) continue;
			// Both limits apply only when a mesh already exists, so a new web always gets its
			// first build; e.g. with the 60 ms budget and a 75 ms last spin, existing webs wait
			// for release.
			if (live && mesh != null && mesh.vertexCount > liveVertexCap) continue;
			if (live && mesh != null && lastSpinMs > liveBudgetMs) continue;
			WebSpinResult spin = GetSpin(d);
			BuildMesh(d, spin);
		}
	}

	/// <summary>
	/// Returns the cached builder, or with create makes one under the model root, adding a WebLook
	/// to this object if none is assigned or found.
	/// </summary>
	public WebMeshBuilder GetMesh(SpiderWebData d, bool create)
	{
		if (d == null) return null;
		WebMeshBuilder mesh;
		// Unity's overloaded == makes a destroyed builder read as null, so stale entries fail this
		// test and are removed below.
		if (meshes.TryGetValue(d, out mesh) && mesh != null) return mesh;
		if (mesh == null) meshes.Remove(d);
		if (!create) return null;
		Transform root = ModelRoot();
		if (root == null) return null;
		if (look == null) look = GetComponent<WebLook>();
		if (look == null) look = gameObject.AddComponent<WebLook>();
		mesh = WebMeshBuilder.Create(root, d, look, MeshName(d));
		if (mesh == null) return null;
		mesh.showMesh = d.show;
		meshes[d] = mesh;
		return mesh;
	}

	public List<WebMeshBuilder> MeshBuilders()
	{
		List<WebMeshBuilder> list = new List<WebMeshBuilder>();
		foreach (KeyValuePair<SpiderWebData, WebMeshBuilder> kv in meshes)
			if (kv.Value != null) list.Add(kv.Value);
		return list;
	}

	/// <summary>
	/// An explicit name wins; otherwise the web's position in the store names it: the first is
	/// "Web", the third "Web 3". A web not in the store counts as one past the end.
	/// </summary>
	public string MeshName(SpiderWebData d)
	{
		if (!string.IsNullOrEmpty(d.name)) return d.name;
		int index = 0;
		if (store != null)
		{
			for (int i = 0; i < store.items.Count; i++)
				if (store.items[i] == d) break; else index++;
		}
		return index == 0 ? "Web" : "Web " + (index + 1);
	}

	/// <summary>
	/// Recording both built revisions here is what lets ProcessBuilds skip this web until its data
	/// changes again.
	/// </summary>
	void BuildMesh(SpiderWebData d, WebSpinResult spin)
	{
		WebMeshBuilder mesh = GetMesh(d, true);
		if (mesh == null) return;
		mesh.Rename(MeshName(d));
		mesh.Build(spin, d, ModelRoot());
		d.builtRevision = d.revision;
		d.builtCoatRevision = d.coatRevision;
		buildsThisSession++;
		lastMesh = mesh.gameObject.name + ": " + mesh.threadsBuilt + " threads, " + mesh.beadsBuilt +
			" beads, " + mesh.sheetsBuilt + " sheets, " + mesh.vertexCount + " verts, " + mesh.triangleCount +
			" tris, " + mesh.buildMs + " ms";
	}

	/// <summary>
	/// Builds at once, bypassing the live limits, but only for a stored web with enough dots and a
	/// loaded model.
	/// </summary>
	public void RebuildNow(SpiderWebData d)
	{
		if (d == null || store == null || !store.items.Contains(d)) return;
		if (d.Count < d.MinDots || ModelRoot() == null) return;
		BuildMesh(d, GetSpin(d));
	}

	/// <summary>
	/// Destroys the mesh object and resets builtRevision to -1, marking the web as unbuilt.
	/// </summary>
	public void DropMesh(SpiderWebData d)
	{
		if (d == null) return;
		WebMeshBuilder mesh;
		if (meshes.TryGetValue(d, out mesh) && mesh != null) Destroy(mesh.gameObject);
		meshes.Remove(d);
		d.builtRevision = -1;
	}

	/// <summary>
	/// Also empties the spin cache, so the next builds respin every web from scratch.
	/// </summary>
	public void DropAllMeshes()
	{
		List<SpiderWebData> keys = new List<SpiderWebData>(meshes.Keys);
		for (int i = 0; i < keys.Count; i++) DropMesh(keys[i]);
		spun.Clear();
	}

	/// <summary>
	/// Returns the cached spin unless the web's revision or the model root's localToWorldMatrix
	/// changed; moving or scaling the model therefore forces a respin.
	/// </summary>
	public WebSpinResult GetSpin(SpiderWebData d)
	{
		if (d == null) return null;
		Transform root = ModelRoot();
		if (root == null) return null;
		Matrix4x4 m = root.localToWorldMatrix;
		SpinEntry entry;
		if (spun.TryGetValue(d, out entry) && entry.spin != null && entry.revision == d.revision && entry.matrix == m)
			return entry.spin;
		if (entry == null)
		{
			entry = new SpinEntry();
			spun[d] = entry;
		}
		// Spins use the same raycast layer mask as painting.
		int mask = OrientationGizmo.PaintRaycastMask();
		entry.spin = SpiderWebSpinner.Spin(d, root, mask, submeshVisibility);
		entry.revision = d.revision;
		entry.matrix = m;
		spinsThisSession++;
		lastSpinMs = entry.spin.ms;
		// Summary line shows the problem when there is one, else the note.
		lastSpin = (string.IsNullOrEmpty(entry.spin.problem) ? entry.spin.note : "problem: " + entry.spin.problem) +
			", " + entry.spin.threads.Count + " threads, " + entry.spin.SegmentCount() + " segments, " +
			entry.spin.rays + " rays, " + entry.spin.ms.ToString("0.0") + " ms";
		return entry.spin;
	}

	/// <summary>
	/// Turns device state into tool actions: right-click finish, press start, drag and release.
	/// </summary>
	void HandlePointer(Camera cam, Transform root)
	{
		if (!PointerInput.HasDevice()) return;
		Vector2 pos = PointerInput.Position();
		cursorScreen = pos;
		bool onModel = Raycast(cam, pos, out Vector3 _, out Vector3 __);
		cursorOnModel = onModel;
		floatCursor = !onModel && RibbonPathAirDot.CtrlHeld();
		// While no drag is running the hub is hovered only when PickHub hits; during a hub drag it
		// always counts as hovered.
		hubHover = dragKind == DragHub || (selected != null && dragKind == DragNone && PickHub(cam, selected, pos));

		bool cameraBusy = orbitCamera != null &&
			(orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
		Mouse mouse = Mouse.current;
		if (mouse != null)
		{
			if (mouse.rightButton.wasPressedThisFrame)
			{
				rightArmed = placing && !IsPointerOverUI(pos);
				rightPressScreen = pos;
			}
			// Moving the right button more than finishClickPixels (5 by default) disarms it, so a
			// right-drag does not finish placement.
			if (rightArmed && (pos - rightPressScreen).magnitude > finishClickPixels) rightArmed = false;
			if (mouse.rightButton.wasReleasedThisFrame)
			{
				bool finishNow = rightArmed && placing;
				rightArmed = false;
				if (finishNow)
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
			pressLive = false;
			offModelArmed = false;
			floatArmed = false;
			dragKind = DragNone;
			if (cameraBusy) return;
			// Presses on UI, in the orbit camera's magic area or with the navigation modifier are
			// left to other handlers.
			if (IsPointerOverUI(pos) || (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) ||
				PointerInput.NavModifierHeld()) return;
			// Blurs any focused text field so keys such as Delete and Enter reach the tool
			// instead.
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
		pressLive = false;

		// A Ctrl press off the model places a floating dot only if released within
		// finishClickPixels of where it started.
		if (floatArmed)
		{
			floatArmed = false;
			if ((pos - pressScreen).magnitude <= finishClickPixels)
			{
				PlaceFloatingDot(cam, root, pos);
				dragKind = DragNone;
				dragDot = -1;
				if (optionBar != null) optionBar.SyncFromTool();
				return;
			}
		}
		// A plain click off the model while placing finishes the web; a longer drag does nothing.
		if (offModelArmed)
		{
			offModelArmed = false;
			if (placing && (pos - pressScreen).magnitude <= finishClickPixels)
			{
				FinishPlacing();
				dragKind = DragNone;
				dragDot = -1;
				return;
			}
		}
		// Ending a hub drag syncs the stored offset with where the spin put the hub.
		if (dragKind == DragHub) EndHubDrag(root);
		dragKind = DragNone;
		dragDot = -1;
		if (optionBar != null) optionBar.SyncFromTool();
	}

	/// <summary>
	/// Decides what a press does, in priority order: the selected web's dots and hub, other webs,
	/// then empty model or air.
	/// </summary>
	void OnPress(Camera cam, Transform root, Vector2 pos)
	{
		bool hit = Raycast(cam, pos, out Vector3 wp, out Vector3 wn);
		if (placing && selected != null)
		{
			int dot = PickDot(cam, root, selected, pos);
			// Clicking the last dot finishes placement, but only once the web has enough dots;
			// otherwise that dot is dragged.
			if (dot >= 0 && selected.Count >= selected.MinDots && dot == selected.Count - 1)
			{
				FinishPlacing();
				pressLive = false;
				return;
			}
			if (dot >= 0)
			{
				BeginDotDrag(dot);
				return;
			}
			if (TryBeginHubDrag(cam, selected, pos)) return;
			if (!hit)
			{
				// Off the model, Ctrl arms a floating dot; without it the press arms
				// finish-on-click.
				if (RibbonPathAirDot.CtrlHeld()) floatArmed = true;
				else offModelArmed = true;
				dragKind = DragNone;
				return;
			}
			// A click on the model adds a dot and drags it at once, so press-and-drag places it
			// exactly.
			selected.dots.AddPoint(ToLocal(root, wp), ToLocalDir(root, wn), false);
			selectedDot = selected.Count - 1;
			dragKind = DragDot;
			dragDot = selectedDot;
			Edited(selected);
			SayPlacing(selected);
			return;
		}

		if (selected != null)
		{
			int d = PickDot(cam, root, selected, pos);
			if (d >= 0)
			{
				BeginDotDrag(d);
				return;
			}
			if (TryBeginHubDrag(cam, selected, pos)) return;
		}
		if (store != null)
		{
			// Other webs are tried from the end of the list; a dot hit selects the web and drags
			// that dot, a thread hit only selects it.
			for (int i = store.items.Count - 1; i >= 0; i--)
			{
				SpiderWebData w = store.items[i];
				if (w == null || w == selected) continue;
				int d = PickDot(cam, root, w, pos);
				bool thread = d < 0 && PickThread(cam, w, pos);
				if (d >= 0 || thread)
				{
					Select(w);
					if (d >= 0) BeginDotDrag(d);
					else pressLive = false;
					return;
				}
			}
			// A click on the selected web's thread keeps the selection and ends the press.
			if (selected != null && PickThread(cam, selected, pos))
			{
				pressLive = false;
				return;
			}
		}
		if (!hit)
		{
			if (selected == null && RibbonPathAirDot.CtrlHeld()) floatArmed = true;
			dragKind = DragNone;
			// The press stays live only when a floating first dot is armed; Ctrl only arms it when
			// nothing is selected.
			pressLive = floatArmed;
			return;
		}
		// A click on bare model with a web selected deselects it instead of starting a new web.
		if (selected != null)
		{
			Select(null);
			pressLive = false;
			return;
		}
		StartNewWeb(root, wp, wn, false);
	}

	void SayPlacing(SpiderWebData d)
	{
		if (d.kind == 0)
		{
			if (d.Count < 3) Say("Spider Web: dot " + d.Count + " of at least 3. Click the corners the web hangs between; Ctrl+click off the model for a corner in the air.");
			else Say("Spider Web: the orb spins between the dots. Add more corners, or click the last dot / press Enter to finish.");
		}
		else if (d.kind == 1)
		{
			if (d.Count == 1) Say("Spider Web: cobweb spun round the dot. A second click sets its reach, more clicks add anchors; click the last dot or press Enter to finish.");
			else Say("Spider Web: dot " + d.Count + ". Click the last dot or press Enter to finish.");
		}
		else
		{
			if (d.Count == 1) Say("Spider Web: the strand hangs from the dot. A second click gives it a far end; click the last dot or press Enter to finish.");
			else Say("Spider Web: strand runs dot to dot. Click the last dot or press Enter to finish.");
		}
	}

	/// <summary>
	/// Places a dot in the air, using the last solid dot (or the last dot if all float) as the
	/// reference point and normal passed to RibbonPathAirDot.Place.
	/// </summary>
	void PlaceFloatingDot(Camera cam, Transform root, Vector2 pos)
	{
		if (cam == null || root == null) return;
		bool hasRef = false;
		Vector3 refP = Vector3.zero;
		Vector3 refN = Vector3.up;
		if (placing && selected != null && selected.Count > 0)
			hasRef = RefDot(root, selected.dots, selected.Count - 1, -1, false, out refP, out refN)
				|| RefDot(root, selected.dots, selected.Count - 1, -1, true, out refP, out refN);
		if (!RibbonPathAirDot.Place(cam, pos, Raycast, root, hasRef, refP, refN, out Vector3 wp, out Vector3 wn)) return;
		if (placing && selected != null)
		{
			// The trailing true marks the dot as floating.
			selected.dots.AddPoint(ToLocal(root, wp), ToLocalDir(root, wn), false, true);
			selectedDot = selected.Count - 1;
			Edited(selected);
			Say("Spider Web: floating dot placed in the air. Keep clicking; click the last dot or press Enter to finish.");
		}
		else
		{
			StartNewWeb(root, wp, wn, true);
			Say("Spider Web: first dot placed in the air. Click the model (or Ctrl+click the air) for the next corners.");
		}
	}

	/// <summary>
	/// Finds a reference dot: with anyDot, index itself; otherwise it walks from index by step
	/// until it meets a non-floating dot. E.g. dots 0 solid, 1 and 2 floating, index 2, step -1
	/// gives dot 0.
	/// </summary>
	static bool RefDot(Transform root, RibbonPathData d, int index, int step, bool anyDot, out Vector3 world, out Vector3 normal)
	{
		world = Vector3.zero;
		normal = Vector3.up;
		if (d == null || d.Count == 0 || index < 0 || index >= d.Count) return false;
		int src = -1;
		if (anyDot) src = index;
		else
			for (int k = index; k >= 0 && k < d.Count; k += step)
				if (!d.IsFloating(k)) { src = k; break; }
		if (src < 0) return false;
		world = NotesProjection.ModelLocalToWorld(root, d.points[src]);
		// A missing normal falls back to up, and a zero-length world normal is replaced by up.
		Vector3 n = root.TransformDirection(src < d.normals.Count ? d.normals[src] : Vector3.up);
		normal = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
		return true;
	}

	/// <summary>
	/// Moves the dragged hub or dot; off the model the dot is placed in the air and marked
	/// floating.
	/// </summary>
	void OnDrag(Camera cam, Transform root, Vector2 pos)
	{
		if (dragKind == DragHub)
		{
			DragHubTo(cam, root, pos);
			return;
		}
		if (dragKind != DragDot) return;
		if (selected == null || dragDot < 0 || dragDot >= selected.Count) return;
		bool onModel = Raycast(cam, pos, out Vector3 wp, out Vector3 wn);
		if (!onModel)
		{
			// Reference preference: the nearest solid dot before, then after, then the dragged dot
			// itself.
			bool hasRef = RefDot(root, selected.dots, dragDot - 1, -1, false, out Vector3 refP, out Vector3 refN)
				|| RefDot(root, selected.dots, dragDot + 1, 1, false, out refP, out refN)
				|| RefDot(root, selected.dots, dragDot, 1, true, out refP, out refN);
			if (!RibbonPathAirDot.Place(cam, pos, Raycast, root, hasRef, refP, refN, out wp, out wn)) return;
		}
		Vector3 local = ToLocal(root, wp);
		// Moves shorter than about 1e-7 model units are ignored so holding still does not bump the
		// revision.
		if ((local - selected.dots.points[dragDot]).sqrMagnitude < 1e-14f) return;
		selected.dots.SetPoint(dragDot, local, ToLocalDir(root, wn), !onModel);
		Edited(selected);
	}

	/// <summary>
	/// New webs copy next's settings but get fresh dots, name, seed, hub offset and coat, so only
	/// the look carries over.
	/// </summary>
	void StartNewWeb(Transform root, Vector3 wp, Vector3 wn, bool floating)
	{
		SpiderWebData d = next.Clone();
		d.dots = new RibbonPathData();
		d.name = "";
		d.seed = Random.Range(1, int.MaxValue);
		d.hubOffset = Vector3.zero;
		d.coat = new WebCoatField();
		d.dots.AddPoint(ToLocal(root, wp), ToLocalDir(root, wn), false, floating);
		if (store != null) store.Add(d);
		selected = d;
		selectedDot = 0;
		placing = true;
		// A floating first dot came from a release, so no drag starts; a model dot is dragged
		// until release.
		dragKind = floating ? DragNone : DragDot;
		dragDot = floating ? -1 : 0;
		if (optionBar != null) optionBar.SyncFromTool();
		SayPlacing(d);
	}

	/// <summary>
	/// Switching webs ends placement of the previous one first, which may drop it if too short.
	/// </summary>
	public void Select(SpiderWebData d)
	{
		if (placing && d != selected) FinishPlacing();
		selected = d;
		selectedDot = -1;
		if (d != null)
		{
			// Copying the selection into next makes the next new web share its settings but not
			// its shape.
			SpiderWebData copy = d.Clone();
			copy.dots = new RibbonPathData();
			copy.name = "";
			copy.coat = new WebCoatField();
			next = copy;
		}
		if (optionBar != null) optionBar.SyncFromTool();
		if (d != null)
			Say("Spider Web: " + SpiderWebData.KindName(d.kind) + " selected. Drag dots to reshape it" +
				(d.kind == 0 ? ", drag the hub ring to move its center" : "") + "; the bar changes density and sag; Respin spins a different one; More... has the rest.");
	}

	void BeginDotDrag(int dot)
	{
		dragKind = DragDot;
		dragDot = dot;
		selectedDot = dot;
	}

	/// <summary>
	/// Only orb webs with at least 3 dots and a hub have one; a hub behind the camera (z &lt;= 0)
	/// cannot be picked.
	/// </summary>
	public bool PickHub(Camera cam, SpiderWebData d, Vector2 pos)
	{
		if (d == null || d.kind != 0 || d.Count < 3 || cam == null) return false;
		WebSpinResult spin = GetSpin(d);
		if (spin == null || !spin.hasHub) return false;
		Vector3 s = cam.WorldToScreenPoint(spin.hub);
		if (s.z <= 0f) return false;
		return (new Vector2(s.x, s.y) - pos).magnitude <= hubPickPixels;
	}

	/// <summary>
	/// Fixes the drag plane through the hub along the spin's plane normal, and stores the grab
	/// offset so the hub does not jump to the cursor.
	/// </summary>
	bool TryBeginHubDrag(Camera cam, SpiderWebData d, Vector2 pos)
	{
		if (!PickHub(cam, d, pos)) return false;
		WebSpinResult spin = GetSpin(d);
		hubDragPlanePoint = spin.hub;
		hubDragPlaneNormal = spin.planeNormal.sqrMagnitude > 1e-10f ? spin.planeNormal.normalized : Vector3.up;
		hubDragCenter = spin.planeCenter;
		hubDragGrab = HubPlaneHit(cam, pos, out Vector3 hit) ? spin.hub - hit : Vector3.zero;
		dragKind = DragHub;
		dragDot = -1;
		selectedDot = -1;
		Say("Spider Web: moving the hub. It slides in the web's plane and stays inside the frame; the radii and spiral follow.");
		return true;
	}

	bool HubPlaneHit(Camera cam, Vector2 pos, out Vector3 hit)
	{
		hit = Vector3.zero;
		Ray ray = cam.ScreenPointToRay(new Vector3(pos.x, pos.y, 0f));
		// Rays within about 4.6 degrees of the plane (|cos| below 0.08) are rejected, since their
		// hit would run off toward infinity.
		if (Mathf.Abs(Vector3.Dot(ray.direction, hubDragPlaneNormal)) < 0.08f) return false;
		Plane plane = new Plane(hubDragPlaneNormal, hubDragPlanePoint);
		if (!plane.Raycast(ray, out float t)) return false;
		hit = ray.GetPoint(t);
		return true;
	}

	/// <summary>
	/// The target stays on the drag plane; its offset from the plane center is stored in model
	/// space, with scale undone by InverseTransformVector.
	/// </summary>
	void DragHubTo(Camera cam, Transform root, Vector2 pos)
	{
		if (selected == null || root == null) return;
		if (!HubPlaneHit(cam, pos, out Vector3 hit)) return;
		Vector3 target = hit + hubDragGrab;
		Vector3 offset = target - hubDragCenter;
		Vector3 local = root.InverseTransformVector(offset);
		if ((local - selected.hubOffset).sqrMagnitude < 1e-14f) return;
		selected.hubOffset = local;
		Edited(selected);
	}

	/// <summary>
	/// Reads back where the spin actually put the hub and stores that offset, so the data matches
	/// the drawn hub.
	/// </summary>
	void EndHubDrag(Transform root)
	{
		if (selected == null || root == null) return;
		WebSpinResult spin = GetSpin(selected);
		if (spin == null || !spin.hasHub) return;
		Vector3 local = root.InverseTransformVector(spin.hub - spin.planeCenter);
		if ((local - selected.hubOffset).sqrMagnitude > 1e-12f)
		{
			selected.hubOffset = local;
			Edited(selected);
		}
		Say("Spider Web: hub moved. Center Hub on the More... page puts it back in the middle.");
	}

	public void CenterHub()
	{
		if (selected == null || selected.kind != 0)
		{
			Say("Spider Web: select an orb web first, then Center Hub puts its hub back in the middle.");
			return;
		}
		selected.hubOffset = Vector3.zero;
		Edited(selected);
		Say("Spider Web: hub centered.");
	}

	public PathPointVisibility Visibility()
	{
		// Looked up lazily on first use and then kept.
		if (pointVisibility == null) pointVisibility = PathPointVisibility.Find(submeshVisibility);
		return pointVisibility;
	}

	public bool DotVisible(Camera cam, Transform root, SpiderWebData d, int i)
	{
		if (d == null || i < 0 || i >= d.Count) return false;
		RibbonPathData dots = d.dots;
		// A dot without a stored normal is checked with a zero normal.
		Vector3 n = i < dots.normals.Count ? dots.normals[i] : Vector3.zero;
		return Visibility().IsDotVisible(cam, root, dots.points[i], n, dots.IsFloating(i));
	}

	/// <summary>
	/// Claims a press that would hit a dot or hub of the selected web, or, when not placing, a dot
	/// of another web; thread hits are not claimed.
	/// </summary>
	public bool ClaimsPress(Vector2 pos)
	{
		if (!active || store == null) return false;
		if (PointerInput.NavModifierHeld() || IsPointerOverUI(pos)) return false;
		Camera c = ResolveCamera();
		Transform rt = ModelRoot();
		if (c == null || rt == null) return false;
		if (selected != null && PickDot(c, rt, selected, pos) >= 0) return true;
		if (selected != null && PickHub(c, selected, pos)) return true;
		if (placing) return false;
		for (int i = 0; i < store.items.Count; i++)
		{
			SpiderWebData d = store.items[i];
			if (d != null && d != selected && PickDot(c, rt, d, pos) >= 0) return true;
		}
		return false;
	}

	/// <summary>
	/// Returns the nearest visible, in-front dot strictly closer than dotPickPixels in screen
	/// space, or -1.
	/// </summary>
	public int PickDot(Camera cam, Transform root, SpiderWebData d, Vector2 pos)
	{
		if (d == null) return -1;
		int best = -1;
		float bestDist = dotPickPixels;
		for (int i = 0; i < d.Count; i++)
		{
			Vector3 s = cam.WorldToScreenPoint(NotesProjection.ModelLocalToWorld(root, d.dots.points[i]));
			if (s.z <= 0f) continue;
			float dist = (new Vector2(s.x, s.y) - pos).magnitude;
			if (dist < bestDist && DotVisible(cam, root, d, i))
			{
				bestDist = dist;
				best = i;
			}
		}
		return best;
	}

	/// <summary>
	/// Tests screen-space distance from the pointer to each thread segment, stopping at the first
	/// one closer than threadPickPixels rather than the nearest.
	/// </summary>
	public bool PickThread(Camera cam, SpiderWebData d, Vector2 pos)
	{
		WebSpinResult spin = GetSpin(d);
		if (spin == null) return false;
		float best = threadPickPixels;
		for (int t = 0; t < spin.threads.Count; t++)
		{
			WebThread th = spin.threads[t];
			if (th.Count < 2) continue;
			// Threads over 40 points are tested on every second point to cut work.
			int stride = th.Count > 40 ? 2 : 1;
			Vector3 prev = cam.WorldToScreenPoint(th.pos[0]);
			for (int i = stride; i < th.Count; i += stride)
			{
				Vector3 cur = cam.WorldToScreenPoint(th.pos[i]);
				if (prev.z > 0f && cur.z > 0f)
				{
					Vector2 a = new Vector2(prev.x, prev.y);
					Vector2 ab = new Vector2(cur.x, cur.y) - a;
					float lenSq = ab.sqrMagnitude;
					// u is the projection of the pointer onto the segment clamped to 0..1, so the
					// nearest point stays on the segment; degenerate segments use their start.
					float u = lenSq > 1e-6f ? Mathf.Clamp01(Vector2.Dot(pos - a, ab) / lenSq) : 0f;
					if ((pos - (a + ab * u)).magnitude < best) return true;
				}
				prev = cur;
			}
		}
		return false;
	}

	/// <summary>
	/// Prefers the assigned camera, then the orbit camera's, then Camera.main, caching the result.
	/// </summary>
	public Camera ResolveCamera()
	{
		if (viewCamera != null) return viewCamera;
		if (orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
		if (viewCamera == null) viewCamera = Camera.main;
		return viewCamera;
	}

	public Transform ModelRoot()
	{
		if (modelImporter != null && modelImporter.currentModel != null) return modelImporter.currentModel.transform;
		return null;
	}

	/// <summary>
	/// Uses the paint raycast mask, and goes through the submesh visibility controller when one is
	/// set.
	/// </summary>
	public bool Raycast(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal)
	{
		world = Vector3.zero;
		normal = Vector3.up;
		if (cam == null) return false;
		Ray ray = cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
		int mask = OrientationGizmo.PaintRaycastMask();
		RaycastHit info;
		bool hit = submeshVisibility != null
			? submeshVisibility.RaycastVisible(ray, Mathf.Infinity, mask, out info)
			: Physics.Raycast(ray, out info, Mathf.Infinity, mask);
		if (!hit) return false;
		world = info.point;
		normal = info.normal;
		return true;
	}

	static Vector3 ToLocal(Transform root, Vector3 world)
	{
		return NotesProjection.WorldToModelLocal(root, world);
	}

	/// <summary>
	/// InverseTransformDirection ignores scale; the result is renormalized, and a degenerate vector
	/// becomes up.
	/// </summary>
	static Vector3 ToLocalDir(Transform root, Vector3 worldNormal)
	{
		if (root == null) return worldNormal;
		Vector3 l = root.InverseTransformDirection(worldNormal);
		return l.sqrMagnitude > 1e-12f ? l.normalized : Vector3.up;
	}

	public bool IsPointerOverUI(Vector2 screenPos)
	{
		if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
		IPanel panel = uiDocument.rootVisualElement.panel;
		if (panel == null) return false;
		// Input positions have their origin at the bottom-left while panels use the top-left,
		// hence the y flip; any picked element counts as UI.
		Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
		return panel.Pick(panelPos) != null;
	}

	/// <summary>
	/// Walks up from the focused element, so focus on an inner part of a TextField still counts.
	/// </summary>
	public bool TextFieldHasFocus()
	{
		if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
		FocusController fc = uiDocument.rootVisualElement.focusController;
		if (fc == null) return false;
		VisualElement ve = fc.focusedElement as VisualElement;
		while (ve != null)
		{
			if (ve is TextField) return true;
			ve = ve.parent;
		}
		return false;
	}

	public void BlurTextField()
	{
		if (uiDocument == null || uiDocument.rootVisualElement == null) return;
		FocusController fc = uiDocument.rootVisualElement.focusController;
		if (fc == null) return;
		Focusable f = fc.focusedElement;
		if (f == null) return;
		if (TextFieldHasFocus()) f.Blur();
	}

	/// <summary>
	/// Keeps the message in lastSaid and shows it on the status bar when one is set.
	/// </summary>
	public void Say(string msg)
	{
		lastSaid = msg;
		if (statusBar != null) statusBar.SetStatus(msg);
	}
}
