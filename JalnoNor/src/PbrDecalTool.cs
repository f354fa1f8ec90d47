using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The PBR Decal tool (PATCH 5). A decal is an image with its PBR set - colour, normal, metallic,
/// roughness, ambient occlusion, height, mask - that is placed onto the model at a click and baked
/// into the Decals layers by PbrDecalBaker. Each settled change is committed as one Ctrl+Z step.
///
/// GESTURE: click empty model to place the active decal. With a decal selected, drag the ring to
/// spin, drag a corner to scale, drag the middle to move, Delete to remove, Escape to deselect.
/// </summary>
public class PbrDecalTool : MonoBehaviour {

    public UIDocument uiDocument;
    public PbrDecalInstaller installer;
    public PbrDecalStore store;
    public PbrDecalBaker baker;
    public PbrDecalLibrary library;
    public PbrDecalOverlay overlay;
    public PbrDecalOptionBar optionBar;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    /// <summary>The paint engine, for its History.</summary>
    public PaintEngine paintEngine;
    public ToolsPanel toolsPanel;
    public PbrDecalUndo undo;

    // A point this tool's channel target lives on may not exist yet - the first ambient-occlusion,
    // height, transparency or mask stroke creates it, and that happens a frame after the click -
    // and writing it then is what split the work between two layers. channelWait holds the commit
    // until the target is there; see PbrDecalBaker.pendingChannels.
    public bool channelWait;
    public int deferredChannelCommits;
    public int channelWaitFrames;

    public bool active;
    public PbrDecalData selected;

    public static PbrDecalData MakeNext() { return new PbrDecalData { width = 0f, height = 0f }; }
    public PbrDecalData next = MakeNext();

    public const int DragNone = 0;
    public const int DragMove = 1;
    public const int DragRotate = 2;
    public const int DragScale = 3;
    public int dragKind;

    // Gesture state, captured on press so a drag is measured against where it began.
    private bool pressLive, moved;
    private Vector2 pressScreen;
    private float pressAngle, pressRotation, pressHalfW, pressHalfH, pressRadius;
    private bool pressFrameOk;
    private Vector3 pressOriginW, pressRightW, pressUpW, pressNormalW;
    private Vector3 pressLocalRight;

    // What is under the pointer, shown before anything is pressed.
    public Vector2 cursorScreen;
    public bool cursorOnModel;
    public Vector3 cursorWorld, cursorNormal;
    public PbrDecalData hover;
    public int hoverHandle;

    public float handlePickPixels = 11f, dragStartPixels = 4f;
    public float commitIdleSeconds = 0.35f, liveBudgetMs = 45f, scrollScaleStep = 1.08f, rotateSnapDeg = 15f;
    public int maxChannelRetries = 60;
    public float rotateHandleLift = 0.45f;

    public int dragCorner = -1;

    // The Layers panel entry, remembered on switching the tool on, so leaving the tool does not
    // leave paint landing on a Decals layer. Held as an identity handle (PATCH 16), not an int:
    // layers can be deleted, and an index could land on a different one.
    public object entryLayerHandle;

    // ============================ Lifecycle ============================

    void Start() { Hook(); }

    private bool hooked;
    private void Hook() {
        if (hooked) return;
        hooked = true;
        if (store != null) store.OnChanged += OnStoreChanged;
    }
    void OnDestroy() { if (store != null) store.OnChanged -= OnStoreChanged; }

    private float lastEditTime = -1f;
    public int bakesThisSession;
    public bool storeDirty;
    private int channelRetries;

    private void OnStoreChanged() {
        storeDirty = true;
        lastEditTime = Time.unscaledTime;
        // A decal removed from the store, for example by undo, must not stay selected, or later
        // edits would reach a decal that is no longer placed.
        if (selected != null && store != null && !store.items.Contains(selected)) selected = null;
        if (optionBar != null) optionBar.SyncFromTool();
    }

    public void SetActive(bool on) {
        if (active == on) return;
        Hook();
        if (on) {
            if (library != null) library.EnsureLoaded();
            if (string.IsNullOrEmpty(next.decalName) && library != null && library.decals.Count > 0)
                next.decalName = library.decals[0].decalName;
            active = true;
            if (paintInputBlocker != null) paintInputBlocker.pbrDecalActive = true;
            RememberEntryLayer();
        } else {
            pressLive = false;
            dragKind = 0;
            // Nothing pending is dropped on the way out.
            FlushCommit();
            active = false;
            RestoreEntryLayer();
            if (paintInputBlocker != null) paintInputBlocker.pbrDecalActive = false;
            // Only when the switch-off did not come from the tools panel. This avoids reselecting
            // the brush in the middle of the panel's own switch.
            if (toolsPanel != null && !toolsPanel.SwitchingTools && toolsPanel.CurrentTool == "pbrdecal")
                toolsPanel.SelectBrush();
        }
        if (optionBar != null) optionBar.SetVisible(on);
        if (overlay != null) overlay.SetShown(on);
        if (on) Say(store != null && store.Count > 0
            ? "Decal: " + store.Count + (store.Count == 1 ? " decal" : " decals") + " placed. Click one to edit it, or click empty model to place another."
            : "Decal: click the model to place a " + next.decalName + ". Drag it to move, the ring to turn, a corner to size. Pick another decal on the bar.");
    }

    /// <summary>The data the option bar should reflect: the selection if there is one, else the
    /// defaults that will be imprinted by the next click.</summary>
    public PbrDecalData Current { get { return selected != null ? selected : next; } }

    public PbrDecal CurrentDecal() { return library != null ? library.Find(Current.decalName) : null; }

    /// <summary>Write one value into the default and into the selection, keeping them equal so the
    /// sliders always read true.</summary>
    public void Apply(System.Action<PbrDecalData> change) {
        if (change == null) return;
        change(next);
        if (selected != null) {
            change(selected);
            Edited(selected);
        }
        if (optionBar != null) optionBar.SyncFromTool();
    }

    /// <summary>Switch which decal the next click imprints, resizing it to its own proportions.</summary>
    public void SetDecal(string name) {
        PbrDecal d = library != null ? library.Find(name) : null;
        if (d == null) { Say("Decal: no decal called \"" + name + "\"."); return; }
        next.decalName = d.decalName;
        // Only the height follows the new aspect. A zero width means the size is still unseeded
        // and is set from the decal's default size on first use.
        if (next.width > 0f) next.height = next.width / Mathf.Max(0.01f, d.Aspect());
        if (selected != null) {
            selected.decalName = d.decalName;
            // Keep the area roughly: a square becomes a wide one rather than suddenly huge.
            float area = selected.width * selected.height;
            float aspect = d.Aspect();
            // Keeps the area with the new aspect. Example: a 0.2 by 0.2 square switched to aspect
            // 4 becomes 0.4 wide by 0.1 high.
            selected.height = Mathf.Sqrt(area / Mathf.Max(0.01f, aspect));
            selected.width = selected.height * aspect;
            Edited(selected);
        }
        if (optionBar != null) optionBar.SyncFromTool();
        Say("Decal: " + d.decalName + " (" + d.ChannelList() + ").");
    }

    /// <summary>A change to a decal that already has pixels. Picks it up for the live bake; the
    /// idle timer then commits it as one Ctrl+Z step.</summary>
    public void Edited(PbrDecalData d) { if (store != null) store.Changed(d); }

    /// <summary>Spin the selection by an angle. The [ and ] keys step it by rotateSnapDeg.</summary>
    public void RotateSelected(float deg) {
        if (selected == null) return;
        // Wraps the angle into the range -180 to 180. For example, 170 + 15 becomes -175.
        selected.rotationDeg = Mathf.Repeat(selected.rotationDeg + deg + 180f, 360f) - 180f;
        Edited(selected);
    }

    public void ScaleSelected(float factor) {
        if (selected == null) return;
        // Width and height are clamped on their own, so at either limit the aspect ratio is no
        // longer kept.
        selected.width = Mathf.Clamp(selected.width * factor, 0.002f, 2f);
        selected.height = Mathf.Clamp(selected.height * factor, 0.002f, 2f);
        Edited(selected);
    }

    /// <summary>Like ScaleSelected but acts on the default, so the ticker works with nothing placed.
    /// First use seeds the default from the decal's own size so the control reads sensible rather
    /// than jumping from zero.</summary>
    public void ScaleNext(float factor) {
        PbrDecal d = library != null ? library.Find(next.decalName) : null;
        if (d == null && library != null && library.decals.Count > 0) d = library.decals[0];
        if (next.width <= 0f || next.height <= 0f) {
            if (d == null) return;
            float a = d.Aspect();
            // Fits the default size to the longer side. Aspect 2 with size 0.3 gives 0.3 wide by
            // 0.15 high, and aspect 0.5 gives 0.15 wide by 0.3 high.
            next.width = d.defaultSize * (a >= 1f ? 1f : a);
            next.height = d.defaultSize * (a >= 1f ? 1f / a : 1f);
        }
        next.width = Mathf.Clamp(next.width * factor, 0.002f, 2f);
        next.height = Mathf.Clamp(next.height * factor, 0.002f, 2f);
        if (overlay != null) overlay.MarkDirty();
        if (optionBar != null) optionBar.SyncFromTool();
    }

    public void DuplicateSelected() {
        if (selected == null || store == null) { Say("Decal: select a decal first to duplicate it."); return; }
        PbrDecalData copy = selected.Clone();
        // An id of 0 on a clone marks it as new when the store adds it; Place() does the same with
        // fresh.
        copy.id = 0;
        // The copy steps just beside the original, a little over one width along its own right
        // edge, which reads as a deliberate duplicate rather than a stamp on paint that was
        // already there.
        Transform root = ModelRoot();
        float mSize = Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root));
        Vector3 n = selected.localNormal.normalized;
        // Removes the normal component from the right vector so the step lies in the decal's
        // plane. When right is parallel to the normal, any perpendicular is used instead.
        Vector3 r = selected.localRight - n * Vector3.Dot(selected.localRight, n);
        r = r.sqrMagnitude > 1e-8f ? r.normalized : PbrDecalData.AnyPerpendicular(n);
        if (Mathf.Abs(selected.rotationDeg) > 0.0001f) r = Quaternion.AngleAxis(selected.rotationDeg, n) * r;
        // Example: width 0.1 on a model of size 2 steps 0.23 world units.
        float step = selected.width * mSize * 1.15f;
        // The step is built in world space and then turned back to local space. This way the
        // offset reads the same under a scaled root.
        Vector3 off = root != null ? root.InverseTransformVector(root.TransformDirection(r) * step) : r * step;
        copy.localPos = selected.localPos + off;
        store.Add(copy);
        selected = copy;
        if (optionBar != null) optionBar.SyncFromTool();
        Say("Decal: duplicated.");
    }

    public void DeleteSelected() {
        if (selected == null || store == null) { Say("Decal: select a decal first to delete it."); return; }
        PbrDecalData gone = selected;
        selected = null;
        store.Remove(gone);
        Say("Decal: removed. Ctrl+Z puts it back.");
    }

    /// <summary>End of the session: collapse every Decals layer to a plain layer and forget the
    /// decals. After this the paint is ordinary and the decals themselves can no longer move.</summary>
    public void BakeDown() {
        if (store == null || store.Count == 0) { Say("Decal: nothing placed to bake down."); return; }
        var uiRoot = uiDocument != null ? uiDocument.rootVisualElement : null;
        var host = uiRoot != null ? (VisualElement)(uiRoot.Q("app") ?? uiRoot) : null;
        int n = store.Count;
        // Always confirmed, even with nothing selected: baking down converts every placed decal
        // into plain paint and is not undoable (PATCH 20).
        DestructiveConfirmDialog.Show(host,
            "Bake down " + n + (n == 1 ? " decal?" : " decals?"),
            "The paint stays in the Decals layers as ordinary pixels. The decals themselves can "
            + "no longer be moved, turned or sized.",
            "Bake Down",
            () => {
                // Commit anything pending first so it is baked before the decals are forgotten.
                // After the clear, storeDirty is false so no rebake is triggered.
                FlushCommit();
                selected = null;
                store.items.Clear();
                // The list is cleared directly rather than through Remove, so no undo edit is
                // recorded. The revision bump and Resync keep the undo state and revision
                // consistent.
                store.revision++;
                storeDirty = false;
                if (baker != null) baker.ForgetAll();
                if (undo != null) undo.Resync();
                if (optionBar != null) optionBar.SyncFromTool();
                Say("Decal: baked down. The Decals layers are plain layers now.");
            });
    }

    public void ReloadDecals() {
        if (library == null) return;
        library.Reload();
        if (store != null && store.Count > 0) store.Changed();
        if (optionBar != null) optionBar.SyncFromTool();
        Say("Decal: " + library.userDecalsLoaded + " decal folder" + (library.userDecalsLoaded == 1 ? "" : "s") + " loaded from " + PbrDecalLibrary.UserFolder());
    }

    /// <summary>Open the user decal folder, creating it first so the first trip is not into a void.</summary>
    public void RevealDecalFolder() {
        string dir = PbrDecalLibrary.UserFolder();
        // Any failure to create the folder is ignored, and the folder is still revealed.
        try { if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir); } catch (System.Exception) { }
        RevealInFileBrowser.Show(dir);
        Say("Decal: one folder per decal goes in " + dir + " - images named _BaseColor, _Normal, _Metallic, _Roughness, _AmbientOcclusion, _Height, _Mask (or _c _n _m _r _ao _h _a).");
    }

    /// <summary>Load a picture as a height decal (PATCH 13).</summary>
    public void ImportImage() {
        if (library == null) return;
        FilePicker.Open("Load an image as a height decal", ImageDialogFolder.Start(), ImageFileExtensions.Filters(), false, paths => {
            if (paths.Count > 0) ImportImageFile(paths[0]);
        });
    }

    public void ImportImageFile(string path) {
        if (library == null) return;
        PbrDecal d = PbrDecalLoader.LoadSingleImage(path, library.transform);
        if (d == null) { Say("Decal: that image could not be read. PNG and JPG work."); return; }
        library.Register(d);
        SetDecal(d.decalName);
        Say("Decal: \"" + d.decalName + "\" loaded as a height decal (" + d.heightTex.width + " x " + d.heightTex.height + "). For a full set put its images in a folder under the decal folder.");
    }

    // ============================ Update ============================

    void Update() {
        if (!active) return;
        if (overlay != null) overlay.MarkDirty();

        // Another tool owns the canvas: drop the gesture, but keep pending bakes and commits moving.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick) {
            pressLive = false;
            dragKind = 0;
            ProcessBakes();
            return;
        }

        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        if (cam == null || root == null) { pressLive = false; dragKind = 0; return; }

        Keyboard kb = Keyboard.current;
        // Keys are ignored while a text field has focus, so typing does not delete or turn decals.
        // They are also ignored mid-drag.
        if (kb != null && !TextFieldHasFocus() && dragKind == 0) {
            bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
            // Deselecting also returns the painter to the layer they entered on, so later paint
            // does not land on a Decals layer.
            if (kb.escapeKey.wasPressedThisFrame && selected != null) { selected = null; RestoreEntryLayer(); if (optionBar != null) optionBar.SyncFromTool(); }
            if (kb.deleteKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame) { if (selected != null) DeleteSelected(); }
            if (kb.leftBracketKey.wasPressedThisFrame) RotateSelected(-rotateSnapDeg);
            if (kb.rightBracketKey.wasPressedThisFrame) RotateSelected(rotateSnapDeg);
            if (ctrl && kb.dKey.wasPressedThisFrame) DuplicateSelected();
        }

        HandlePointer(cam, root);
        ProcessBakes();

        if (pendingActivate != null && baker != null) {
            // Cleared once the layer was activated, or once the selection moved to another decal.
            // Otherwise it is retried every frame.
            if (pendingActivate == selected && ActivateLayerOf(pendingActivate)) pendingActivate = null;
            else if (pendingActivate != selected) pendingActivate = null;
        }
    }

    /// <summary>Set the active layer to the decal's own layer if it is a decal layer at all.
    /// False defers - the layer may not be built yet, in which case Update retries next frame.</summary>
    public bool ActivateLayerOf(PbrDecalData d) {
        if (d == null || baker == null || baker.layerManager == null) return false;
        int idx = baker.ResolveColorLayer(baker.GroupOf(d), false);
        if (idx < 0) return false;
        if (idx != baker.layerManager.GetActiveLayerIndex()) baker.layerManager.SetActiveLayer(idx);
        return true;
    }

    private bool ActiveIsDecalLayer() { return baker != null && baker.ActiveGroup().Length > 0; }

    private void RememberEntryLayer() {
        entryLayerHandle = null;
        if (baker == null || baker.layerManager == null || !baker.layerManager.HasLayers()) return;
        int cur = baker.layerManager.GetActiveLayerIndex();
        // Nothing is remembered when the tool is entered on a Decals layer. Restoring then leaves
        // the active layer as it is.
        if (cur >= 0 && !ActiveIsDecalLayer()) entryLayerHandle = baker.layerManager.GetLayerHandle(cur);
    }

    /// <summary>Switching off an active Decals layer left the paint to land on it - exactly what a
    /// tool switch must not do. Restore wherever the painter was working if that layer still exists.
    /// Public so the installer can apply it the instant a tool is picked, not a frame later.</summary>
    public void RestoreEntryLayer() {
        if (baker == null || baker.layerManager == null || !ActiveIsDecalLayer()) return;
        var lm = baker.layerManager;
        // The handle is looked up again because the layer may have moved or been deleted. A result
        // of -1 leaves the active layer unchanged.
        int idx = entryLayerHandle != null ? lm.IndexOfLayer(entryLayerHandle) : -1;
        if (idx >= 0 && idx != lm.GetActiveLayerIndex()) lm.SetActiveLayer(idx);
    }

    // ============================ Baking ============================

    public void ProcessBakes() {
        if (store == null || baker == null) return;
        Transform root = ModelRoot();
        if (root == null) return;
        bool pressed = PointerInput.HasDevice() && PointerInput.IsPressed();
        if (storeDirty) {
            // Hold off while a stroke is in hand, unless the previous bake was cheap enough not to
            // cost the smoothness - otherwise dragging a slider over a dense model would freeze.
            if (!pressed || baker.bakes <= 0 || baker.lastMs <= liveBudgetMs) {
                baker.Bake(root, false);
                bakesThisSession++;
                lastEditTime = Time.unscaledTime;
                if (baker.pendingChannels && channelRetries < maxChannelRetries) {
                    // A target appears a frame later, when the first stroke on it runs; retrying
                    // then lands everything on one layer instead of splitting it between two.
                    channelRetries++;
                } else {
                    // Dirty is cleared only once no channel is pending or the retries are spent.
                    // Until then every frame bakes again.
                    storeDirty = false;
                    channelRetries = 0;
                }
            }
        }
        // Commits only after commitIdleSeconds of no edits with the pointer up. A whole drag
        // therefore becomes a single Ctrl+Z step.
        if (!pressed && (baker.HasUncommitted() || storeDirty) && Time.unscaledTime - lastEditTime > commitIdleSeconds)
            FlushCommit();
    }

    /// <summary>One Ctrl+Z step per settled change: the strokes themselves (the engine's own
    /// History) and every decal and setting (PbrDecalUndo). Idempotent - safe to call when there is
    /// nothing pending.</summary>
    public void FlushCommit() {
        if (store == null || baker == null) return;
        if (!storeDirty && !baker.HasUncommitted()) return;
        Transform root = ModelRoot();
        if (root == null) return;
        bool waitedFlag = false;
        if (channelWait) {
            baker.Bake(root, false);
            // While the baker still reports a missing channel target, the commit is put off for up
            // to maxChannelRetries calls. storeDirty stays true so the idle path in ProcessBakes
            // calls this again.
            if (baker.pendingChannels && channelWaitFrames < maxChannelRetries) {
                channelWaitFrames++;
                storeDirty = true;
                deferredChannelCommits++;
                return;
            }
            channelWait = false;
            // After waiting, a still-missing target no longer reopens the wait. This keeps the
            // commit from looping without end.
            waitedFlag = true;
        }
        // The final bake passes true, and AfterCommit follows it. This order makes the decal data
        // and its pixels land in the same undo step.
        baker.Bake(root, true);
        if (!waitedFlag && baker.pendingChannels) {
            // A channel target did not exist when this bake ran - a stroke tool creates its layer a
            // frame after the press. Hold the snapshot open until it resolves instead of forgetting
            // the channel here.
            channelWait = true;
            channelWaitFrames = 0;
            storeDirty = true;
        } else {
            storeDirty = false;
            channelRetries = 0;
            channelWaitFrames = 0;
        }
        if (undo != null) undo.AfterCommit();
    }

    // ============================ Pointer ============================

    private void HandlePointer(Camera cam, Transform root) {
        if (!PointerInput.HasDevice()) return;
        Vector2 p = PointerInput.Position();
        cursorScreen = p;
        cursorOnModel = Raycast(cam, p, out cursorWorld, out cursorNormal);

        bool navLock = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool overUi = IsPointerOverUI(p);

        // Hover handles + decal, visual only - never mutate in that loop.
        if (dragKind == DragNone) {
            // Hover state only feeds the drawing. A drag keeps the handle it started with.
            hoverHandle = selected != null && !overUi ? HandleAt(cam, root, selected, p) : DragNone;
            hover = hoverHandle == DragNone && !overUi && selected != null && Inside(cam, root, selected, p) ? selected : null;
        }

        if (!overUi && !navLock && !PointerInput.NavModifierHeld() && dragKind == DragNone) {
            float scroll = PointerInput.ScrollY();
            if (Mathf.Abs(scroll) > 0.01f) {
                float f = scroll > 0f ? scrollScaleStep : 1f / scrollScaleStep;
                // Scroll resizes the selection when the pointer is on it or its handles. Over bare
                // model it resizes the default for the next placement instead.
                if (selected != null && (hoverHandle != DragNone || hover == selected))
                    ScaleSelected(f);
                else if (cursorOnModel && hover == null)
                    ScaleNext(f);
            }
        }

        if (PointerInput.WasPressedThisFrame()) {
            pressLive = false;
            dragKind = DragNone;
            // Presses used for navigation, on the UI, or in the camera's magic area never start a
            // gesture.
            if (navLock || overUi || (orbitCamera != null && orbitCamera.IsInMagicArea(p)) || PointerInput.NavModifierHeld()) return;
            BlurTextField();
            pressLive = true;
            moved = false;
            pressScreen = p;
            OnPress(cam, root, p);
        } else if (pressLive) {
            if (PointerInput.IsPressed()) {
                if (!moved && (p - pressScreen).magnitude > dragStartPixels) moved = true;
                if (moved) OnDrag(cam, root, p);
            } else {
                pressLive = false;
                if (dragKind != DragNone) {
                    dragKind = DragNone;
                    dragCorner = -1;
                    // Arm the idle timer: mid-gesture the bake is held back by ProcessBakes' press
                    // guard, which would otherwise strand a fast click's decal forever.
                    lastEditTime = Time.unscaledTime;
                    if (optionBar != null) optionBar.SyncFromTool();
                }
            }
        }
    }

    private void OnPress(Camera cam, Transform root, Vector2 pos) {
        if (selected != null) {
            int h = HandleAt(cam, root, selected, pos);
            // Handle codes are those from HandleAt: 1 is the ring and 2 to 5 are corners. The
            // corner is passed as 0 to 3.
            if (h == 1) { BeginRotate(cam, root, pos); return; }
            if (h >= 2 && h <= 5) { BeginScale(cam, root, pos, h - 2); return; }
        }
        if (selected != null && store != null && store.items.Contains(selected) && Inside(cam, root, selected, pos)) {
            dragKind = DragMove;
            return;
        }
        PbrDecalData picked = DecalAt(cam, root, pos);
        if (picked != null) {
            selected = picked;
            pendingActivate = picked;
            if (optionBar != null) optionBar.SyncFromTool();
            dragKind = DragMove;
            return;
        }
        if (!cursorOnModel) {
            if (selected != null) { selected = null; RestoreEntryLayer(); if (optionBar != null) optionBar.SyncFromTool(); }
            return;
        }
        Place(cam, root, cursorWorld, cursorNormal);
        // A fresh placement goes straight into a move drag, so press and drag places and slides
        // the decal in one gesture.
        dragKind = DragMove;
    }

    public PbrDecalData Place(Camera cam, Transform root, Vector3 world, Vector3 normal) {
        PbrDecal d = library != null ? library.Find(next.decalName) : null;
        if (d == null && library != null && library.decals.Count > 0) { d = library.decals[0]; next.decalName = d.decalName; }
        if (d == null || store == null) { Say("Decal: no decal to place. Pick one on the bar."); return null; }

        PbrDecalData fresh = next.Clone();
        fresh.id = 0;
        fresh.decalName = d.decalName;
        if (d.sliceBorder > 0f) { fresh.nineSlice = true; fresh.sliceBorder = d.sliceBorder; }
        fresh.localPos = root.InverseTransformPoint(world);
        fresh.localNormal = root.InverseTransformDirection(normal).normalized;
        // Across the model rather than screen-up: a click near a silhouette gives a normal that is
        // almost parallel to the screen's vertical, and a near-zero projection of it would be
        // normalised into a twist.
        fresh.SetRightFromHint(root.InverseTransformDirection(cam != null ? cam.transform.right : Vector3.right));
        if (next.width <= 0f || next.height <= 0f) {
            float a = d.Aspect();
            fresh.width = d.defaultSize * (a >= 1f ? 1f : a);
            fresh.height = d.defaultSize * (a >= 1f ? 1f / a : 1f);
        }
        // Assigned before it is added so the Add's single recorded edit is one Ctrl+Z step, not
        // two. A value that cannot take ink now is explained rather than lost - PATCH 12 item 13.
        fresh.layerName = baker != null ? baker.GroupForNew(fresh) : "";
        if (baker != null && baker.lastGroupReason.Length > 0) Say("PBR Decal: " + baker.lastGroupReason);
        store.Add(fresh);
        selected = fresh;
        // The layer is created on the first frame ProcessBakes runs, which is later in this same
        // Update - activating it here would find nothing and the paint would land on the eyedropper
        // layer again. Deferred to the next Update, by which time it exists.
        pendingActivate = fresh;
        if (optionBar != null) optionBar.SyncFromTool();
        return fresh;
    }

    public PbrDecalData pendingActivate;

    private void BeginRotate(Camera cam, Transform root, Vector2 pos) {
        dragKind = DragRotate;
        pressRotation = selected.rotationDeg;
        pressAngle = PlaneAngle(cam, root, selected, pos);
    }

    private void BeginScale(Camera cam, Transform root, Vector2 pos, int corner) {
        dragKind = DragScale;
        dragCorner = corner;
        pressHalfW = selected.width * 0.5f;
        pressHalfH = selected.height * 0.5f;
        Vector2 pl;
        pressRadius = PlanePoint(cam, root, selected, pos, out pl) ? Mathf.Max(0.0001f, pl.magnitude) : 1f;
        PbrDecalBaker.Frame f = FrameOf(selected, root);
        pressFrameOk = f != null;
        // The frame is copied at press so the scale drag is measured in a fixed plane. The decal's
        // own frame moves as its centre and normal change during the drag.
        if (pressFrameOk) { pressOriginW = f.origin; pressRightW = f.right; pressUpW = f.up; pressNormalW = -f.forward; }
        pressLocalRight = selected.localRight;
    }

    private void OnDrag(Camera cam, Transform root, Vector2 pos) {
        if (selected == null) { dragKind = DragNone; return; }
        if (dragKind == DragMove) {
            if (!cursorOnModel) return;
            Vector3 keep = root.TransformDirection(selected.localRight);
            selected.localPos = root.InverseTransformPoint(cursorWorld);
            selected.localNormal = root.InverseTransformDirection(cursorNormal).normalized;
            // Carries the previous world right onto the new surface so the decal does not spin as
            // it slides across curved areas.
            selected.SetRightFromHint(root.InverseTransformDirection(keep));
            Edited(selected);
        } else if (dragKind == DragRotate) {
            float a = PlaneAngle(cam, root, selected, pos);
            float d = pressRotation + (a - pressAngle);
            // Shift snaps the absolute angle, not the change, to multiples of rotateSnapDeg.
            if (PointerInput.ShiftHeld()) d = Mathf.Round(d / rotateSnapDeg) * rotateSnapDeg;
            selected.rotationDeg = Mathf.Repeat(d + 180f, 360f) - 180f;
            Edited(selected);
        } else if (dragKind == DragScale) {
            // Work in the pressed frame so a corner keeps whatever rotation the square had when
            // grabbed - measuring in screen pixels would fight a rotated decal.
            if (!pressFrameOk) return;
            Ray r = cam.ScreenPointToRay(pos);
            Plane pl = new Plane(pressNormalW, pressOriginW);
            if (!pl.Raycast(r, out float hit)) return;
            Vector3 d3 = r.GetPoint(hit) - pressOriginW;
            Vector2 pointer = new Vector2(Vector3.Dot(d3, pressRightW), Vector3.Dot(d3, pressUpW));

            // Shift scales about the centre instead of the opposite corner; Alt or Ctrl lets width
            // and height change separately instead of together - PATCH 12.
            Keyboard kbd = Keyboard.current;
            bool alt = kbd != null && (kbd.leftAltKey.isPressed || kbd.rightAltKey.isPressed || kbd.leftCtrlKey.isPressed || kbd.rightCtrlKey.isPressed);
            bool shiftCorner = PointerInput.ShiftHeld();
            float mSize = Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root));
            float pressedHW = pressHalfW * mSize;
            float pressedHH = pressHalfH * mSize;
            // Corner index follows Corners(): 0 is bottom-left, 1 bottom-right, 2 top-right, 3
            // top-left. curX and curY are the signs of the grabbed corner from the centre.
            float curX = dragCorner == 1 || dragCorner == 2 ? 1f : -1f;
            float curY = dragCorner == 2 || dragCorner == 3 ? 1f : -1f;
            Vector2 curCorner = new Vector2(curX * pressedHW, curY * pressedHH);
            Vector2 sAnchor = shiftCorner ? Vector2.zero : -curCorner;
            Vector2 sSpan = curCorner - sAnchor;
            float halfW, halfH;
            if (!alt) {
                // t is how far the pointer is from the anchor, over how far the grabbed corner was
                // from it. With no Shift, the anchor is the opposite corner, so t = 1 keeps the
                // size and t = 2 doubles it.
                float t = (pointer - sAnchor).magnitude / Mathf.Max(1e-6f, sSpan.magnitude);
                halfW = (pressedHW * 2f) * t;
                halfH = (pressedHH * 2f) * t;
            } else {
                Vector2 d2 = pointer - sAnchor;
                // With Shift the anchor is the centre, so the pointer offset is a half extent and
                // is doubled. Without Shift it is measured from the opposite corner, which already
                // spans the full extent.
                halfW = shiftCorner ? Mathf.Abs(d2.x) * 2f : Mathf.Abs(d2.x);
                halfH = shiftCorner ? Mathf.Abs(d2.y) * 2f : Mathf.Abs(d2.y);
            }
            halfW = Mathf.Clamp(halfW / mSize, 0.002f, 2f);
            // Width and height are stored as full sizes in model-size units, even though the names
            // say half. Example: pressed width 0.2 on a model of size 2 gives pressedHW 0.2;
            // dragging to t = 1.5 gives 0.6 world units, stored as 0.3.
            halfH = Mathf.Clamp(halfH / mSize, 0.002f, 2f);
            selected.width = halfW;
            selected.height = halfH;
            Vector2 newCenter = shiftCorner
                ? Vector2.zero
                : sAnchor + new Vector2(curX * halfW * mSize * 0.5f, curY * halfH * mSize * 0.5f);

            Vector3 wTarget = pressOriginW + pressRightW * newCenter.x + pressUpW * newCenter.y;
            // Surface-snap only while the offset still went to the grabbed corner: Shift moves
            // ray centre off the surface and snapping back would fight it.
            Vector3 sp = cam.WorldToScreenPoint(wTarget);
            if (!shiftCorner && sp.z > 0f && Raycast(cam, new Vector2(sp.x, sp.y), out Vector3 onSurf, out Vector3 onNorm)) {
                // Snap to the surface only when the hit lies within one half extent of the plane
                // target. A hit far behind, on another part of the body, would otherwise throw the
                // decal across the model.
                if ((onSurf - wTarget).magnitude < Mathf.Max(halfW, halfH) * mSize) {
                    wTarget = onSurf;
                    selected.localNormal = root.InverseTransformDirection(onNorm).normalized;
                    // Reuses the right vector captured at press. Recomputing it from the snapped
                    // normal would let the decal twist while it is being resized.
                    selected.SetRightFromHint(pressLocalRight);
                }
            }
            selected.localPos = root.InverseTransformPoint(wTarget);
            Edited(selected);
        }
    }

    // ============================ The gesture, in the decal's own plane ============================

    /// <summary>Where a screen position falls on the decal's plane, in world units: x along its
    /// right, y along its up. false if the ray does not meet the plane.</summary>
    public bool PlanePoint(Camera cam, Transform root, PbrDecalData d, Vector2 screen, out Vector2 local) {
        local = Vector2.zero;
        PbrDecalBaker.Frame f = FrameOf(d, root);
        if (f == null || cam == null) return false;
        Ray r = cam.ScreenPointToRay(screen);
        Plane plane = new Plane(-f.forward, f.origin);
        if (!plane.Raycast(r, out float hit)) return false;
        Vector3 d3 = r.GetPoint(hit) - f.origin;
        local = new Vector2(Vector3.Dot(d3, f.right), Vector3.Dot(d3, f.up));
        return true;
    }

    /// <summary>The direction a screen position is pointing, as an angle on the decal's plane,
    /// relative to its centre, undone by the decal's rotation so that dragging the ring horizontally
    /// gives exactly the same start and end angles whichever way the decal is turned.</summary>
    private float PlaneAngle(Camera cam, Transform root, PbrDecalData d, Vector2 screen) {
        PbrDecalBaker.Frame f = FrameOf(d, root);
        if (f == null || cam == null) return 0f;
        Ray r = cam.ScreenPointToRay(screen);
        Plane plane = new Plane(-f.forward, f.origin);
        if (!plane.Raycast(r, out float hit)) return 0f;
        Vector3 d3 = r.GetPoint(hit) - f.origin;
        Vector3 n = -f.forward;
        // Taking the decal's rotation back out of the frame's right vector gives an axis that
        // stays fixed while the decal turns. Without it, the start angle would shift with every
        // turn step.
        Vector3 ax = Quaternion.AngleAxis(-d.rotationDeg, n) * f.right;
        Vector3 ay = Vector3.Cross(n, ax).normalized;
        float x = Vector3.Dot(d3, ax), y = Vector3.Dot(d3, ay);
        // A pointer exactly at the centre has no direction, so 0 is returned.
        if (x * x + y * y < 1e-10f) return 0f;
        return Mathf.Atan2(y, x) * Mathf.Rad2Deg;
    }

    /// <summary>The single geometry PbrDecalBaker works in, so handles are drawn exactly where the
    /// decal lands.</summary>
    public PbrDecalBaker.Frame FrameOf(PbrDecalData d, Transform root) {
        if (baker == null || d == null || root == null) return null;
        return baker.FrameOf(d, root, Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root)));
    }

    /// <summary>Corners in world space, counter-clockwise from bottom-left.</summary>
    public bool Corners(PbrDecalData d, Transform root, Vector3[] into) {
        PbrDecalBaker.Frame f = FrameOf(d, root);
        if (f == null || into == null || into.Length < 4) return false;
        Vector3 w = f.right * f.halfW, h = f.up * f.halfH;
        into[0] = f.origin - w - h;
        into[1] = f.origin + w - h;
        into[2] = f.origin + w + h;
        into[3] = f.origin - w + h;
        return true;
    }

    /// <summary>Just above the top edge, centred - where the rotate handle is drawn.</summary>
    public bool RingPoint(PbrDecalData d, Transform root, out Vector3 world, out Vector3 topMid) {
        world = topMid = Vector3.zero;
        PbrDecalBaker.Frame f = FrameOf(d, root);
        if (f == null) return false;
        topMid = f.origin + f.up * f.halfH;
        world = f.origin + f.up * (f.halfH * (1f + rotateHandleLift) + 0f);
        return true;
    }

    /// <summary>What a screen point is on: 1 the ring, 2..5 a corner, 6 inside the decal, 0 nothing.</summary>
    public int HandleAt(Camera cam, Transform root, PbrDecalData d, Vector2 screen) {
        if (cam == null || d == null) return 0;
        if (RingPoint(d, root, out Vector3 ring, out _)) {
            if (ToScreen(cam, ring, out Vector2 ringScreen) && (ringScreen - screen).magnitude <= handlePickPixels)
                return 1;
        }
        Vector3[] c = new Vector3[4];
        if (Corners(d, root, c)) {
            for (int i = 0; i < 4; i++) {
                if (ToScreen(cam, c[i], out Vector2 s) && (s - screen).magnitude <= handlePickPixels)
                    return 2 + i;
            }
        }
        return Inside(cam, root, d, screen) ? 6 : 0;
    }

    /// <summary>The decal under the pointer, top of the stack first - so a small one laid over a
    /// big one can always be grabbed.</summary>
    public PbrDecalData DecalAt(Camera cam, Transform root, Vector2 screen) {
        if (store == null) return null;
        // Searched from the end of the list, so the last added decal wins.
        for (int i = store.items.Count - 1; i >= 0; i--) {
            PbrDecalData d = store.items[i];
            if (d != null && Inside(cam, root, d, screen)) return d;
        }
        return null;
    }

    /// <summary>Whether a screen point lands within the decal's own rectangle. Tested against its
    /// frame rather than the mesh, so the handles can be dragged anywhere over the square and not
    /// only while the ray happens to strike the surface under it.</summary>
    private bool Inside(Camera cam, Transform root, PbrDecalData d, Vector2 screen) {
        PbrDecalBaker.Frame f = FrameOf(d, root);
        if (f == null) return false;
        // A decal seen from behind its surface cannot be picked.
        if (Vector3.Dot(-f.forward, cam.transform.position - f.origin) <= 0f) return false;
        if (!PlanePoint(cam, root, d, screen, out Vector2 local)) return false;
        if (Mathf.Abs(local.x) > f.halfW || Mathf.Abs(local.y) > f.halfH) return false;
        // And not through the model. The rectangle is far thinner than the body is deep, so the
        // ray's plane can hit empty space on one side while the surface being pointed at is on the
        // other; requiring the ray to be reasonably close to that surface keeps a decal from being
        // picked up by a gesture meant for whatever lies behind it.
        if (cursorOnModel && Mathf.Abs(Vector3.Dot(cursorWorld - f.origin, f.forward)) > f.depth * 2f + f.halfW) return false;
        return true;
    }

    public static bool ToScreen(Camera cam, Vector3 world, out Vector2 screen) {
        Vector3 v = cam.WorldToScreenPoint(world);
        screen = new Vector2(v.x, v.y);
        // A point behind the camera reports false. Its screen position is not meaningful.
        return v.z > 0f;
    }

    // ============================ Plumbing (shared shape with the other tools) ============================

    public Camera ResolveCamera() {
        if (viewCamera != null) return viewCamera;
        if (orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    public Transform ModelRoot() {
        if (modelImporter != null && modelImporter.currentModel != null) return modelImporter.currentModel.transform;
        return null;
    }

    public bool Raycast(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal) {
        if (installer != null) return installer.Raycast(cam, screen, out world, out normal);
        world = Vector3.zero;
        normal = Vector3.up;
        if (cam == null) return false;
        // PATCH 17: the filter every installer uses - flow lines are their own system.
        if (!Physics.Raycast(cam.ScreenPointToRay(screen), out RaycastHit hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) return false;
        world = hit.point;
        normal = hit.normal;
        return true;
    }

    public bool IsPointerOverUI(Vector2 screenPos) {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    public bool TextFieldHasFocus() {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        FocusController focus = uiDocument.rootVisualElement.focusController;
        if (focus == null) return false;
        for (var e = focus.focusedElement as VisualElement; e != null; e = e.parent) {
            if (e is TextField) return true;
        }
        return false;
    }

    private void BlurTextField() {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        FocusController focus = uiDocument.rootVisualElement.focusController;
        if (focus == null) return;
        if (focus.focusedElement is VisualElement ve) ve.Blur();
    }

    public void Say(string msg) {
        lastSaid = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }
    public string lastSaid = "";
}
