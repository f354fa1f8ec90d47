using System.Collections.Generic;
using JalnoNor.AssetForge;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Controllers;
using XDPaint.Utils;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// The fabric: a piece of cloth to paint, pose and dress.
    ///
    /// The cloth is built from the Fabric settings and goes through the normal
    /// paint pipeline. The Fabric window covers pattern, size, trim, stage,
    /// look and export.
    ///
    /// Resizing or changing the kind rebuilds the cloth and takes your layers
    /// with it.
    /// </summary>
    public class FabricController : AssetStarterController
    {
        public FabricSettings settings;
        public FabricAnimator animator;
        public FabricLook look;
        public FabricStageProps props;
        public FabricExporter exporter;
        public LayeredTextureExporter layeredExporter;
        public ColliderBaker colliderBaker;
        public UIDocument uiDocument;
        public OrbitCamera orbitCamera;

        /// <summary>Camera pitch for the scene - a floor piece seen from above, an upright one seen head-on.</summary>
        public float floorPitch = 50f;
        public float uprightPitch = 6f;

        public const string PatternLayerName = "Pattern";

        // ------------------------------------------------------
        // Current cloth
        // ------------------------------------------------------

        public FabricPosable cloth;
        public MeshFilter liveFilter;
        public MeshRenderer liveRenderer;
        public Mesh colliderCopy;

        /// <summary>The pattern being printed on the cloth (a Texture resource the
        /// controller owns) and the name under which its layer is kept.</summary>
        public Texture2D pattern;
        public string patternName = "";

        // ------------------------------------------------------
        // Rebuild, emulating a new project
        // ------------------------------------------------------

        public bool rebuilding;
        public bool rebuildPending;
        public float rebuildAt;
        public bool propsPending;
        public float propsAt;
        public bool sceneBuilt;          // true once the current start built a scene, so teardown runs once

        List<FabricLayerCopy> carry;
        FabricPosable builtCloth;

        // ------------------------------------------------------
        // Window / UI
        // ------------------------------------------------------

        public FabricWindow window;
        public VisualElement host;       // the open-tool window, so the settings window rides along

        public Button settingsButton;
        bool openWindowOnReady;

        public string lastStatus = "";

        protected override void Start()
        {
            paintLayerName = "Paint";
            guideLayerName = "Guide";
            addGuideLayer = true;
            forcedResolution = 2048;
            askResolution = true;
            readyMessage = "Fabric ready - Load Pattern... in the Fabric window, or paint straight on the cloth.";
            if (settings == null) settings = GetComponent<FabricSettings>();
            base.Start();
        }

        public bool IsFabricLoaded()
        {
            return loaded && cloth != null;
        }

        // ------------------------------------------------------
        // Compose entry, and rebuilds
        // ------------------------------------------------------

        /// <summary>Compose "Open Fabric": drop any old pattern and carried layers, then start.</summary>
        public void OpenFabric()
        {
            if (settings == null)
            {
                Report("Fabric: not wired (needs FabricSettings).", true);
                return;
            }
            ReleasePattern();
            // A fresh open must not restore layers carried from an earlier cloth.
            FabricLayerSnapshot.Release(carry);
            carry = null;
            openWindowOnReady = true;
            // Clearing the flag lets Update tear down a stale scene and tells the ready handler
            // this is a new start.
            rebuilding = false;
            RunStarter();
        }

        public override GameObject BuildSurface()
        {
            FabricPosable cloth = FabricMeshBuilder.Build(settings);
            float t = animator != null ? animator.time : 0f;
            // The cloth is posed at the animator's current time before it is handed over, so the
            // first frame matches the running animation.
            cloth.Pose(FabricPose.MakeContext(settings, t, false));
            builtCloth = cloth;

            GameObject root = new GameObject("Fabric " + cloth.name);
            GameObject child = new GameObject(cloth.name);
            child.transform.SetParent(root.transform, false);
            MeshFilter mf = child.AddComponent<MeshFilter>();
            mf.sharedMesh = cloth.mesh;
            MeshRenderer mr = child.AddComponent<MeshRenderer>();
            mr.sharedMaterial = FabricMaterials.CreateCloth(cloth.name);
            MeshCollider mc = child.AddComponent<MeshCollider>();
            mc.sharedMesh = cloth.mesh;
            return root;
        }

        protected override void OnSurfaceReady()
        {
            // The live surface is whatever the importer loaded, which may be a different mesh
            // object from the one built here.
            GameObject model = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            liveFilter = model != null ? model.GetComponentInChildren<MeshFilter>() : null;
            if (liveFilter == null || liveFilter.sharedMesh == null || builtCloth == null)
            {
                Report("Fabric: the cloth did not load.", true);
                // On failure the rebuild flag is still cleared, so Update can tear down and later
                // rebuilds are not deferred forever.
                rebuilding = false;
                return;
            }
            liveRenderer = liveFilter.GetComponent<MeshRenderer>();
            BindCloth(liveFilter.sharedMesh);

            // A rebuild: drop the fresh Paint layer and put the saved layers back.
            if (carry != null && layerManager != null)
            {
                // Undo recording is off while the carried layers are restored, and the history is
                // cleared afterwards, so the restore cannot be undone into a half-built stack.
                paintEngine.SetUndoRecordingEnabled(false);
                // The starter adds a fresh Paint layer on top. It is removed only when it really
                // is the top layer and not the bottom one, so the carried layers replace it rather
                // than stack over it.
                int paintIdx = layerManager.GetLayerCount() - 1;
                if (paintIdx >= 1 && layerManager.GetLayerName(paintIdx) == paintLayerName)
                    layerManager.RemoveLayer(paintIdx);
                int n = FabricLayerSnapshot.Restore(layerManager, carry);
                // The snapshot is released and nulled right after the restore; a second ready call
                // must not restore it again.
                FabricLayerSnapshot.Release(carry);
                carry = null;
                layerManager.SetActiveLayer(layerManager.GetLayerCount() - 1);
                paintEngine.SetUndoRecordingEnabled(true);
                paintEngine.ClearUndoHistory();
                Debug.Log("[FabricController] Rebuilt; carried " + n + " layer(s).");
            }

            BuildScene();

            if (look != null) look.Bind(liveRenderer);
            if (animator != null) animator.poseDirty = true;
            // The camera is placed straight away, with no animation, when the surface first
            // appears.
            AimCamera(false);

            RefreshPaintTargets();
            rebuilding = false;

            // Only Open Fabric raises this flag, so a rebuild does not reopen a window the user
            // has closed.
            if (openWindowOnReady) { openWindowOnReady = false; OpenWindow(); }
            if (window != null && !window.hidden) window.Rebuild();
        }

        /// <summary>
        /// The mesh to drive: the builder's own when the loaded mesh matches it,
        /// else fabric coordinates rebuilt from the loaded mesh's UVs.
        /// </summary>
        void BindCloth(Mesh live)
        {
            // Reuse the builder's own posable when the loaded mesh is that same mesh or has the
            // same vertex count; fabric coordinates then line up one to one with the loaded
            // vertices.
            if (live == builtCloth.mesh
                || live.vertexCount == builtCloth.Count)
            {
                cloth = builtCloth;
                cloth.mesh = live;
                // The work buffer must match the live vertex count, so it is reallocated whenever
                // the count differs.
                if (cloth.work == null || cloth.work.Length != live.vertexCount)
                    cloth.work = new Vector3[live.vertexCount];
                return;
            }

            // Vertex counts differ, so fabric coordinates are rebuilt from UVs. A UV of (0.25,
            // 0.5) on a 2 m by 1 m cloth maps to (0.5, 0.5) in fabric units.
            Vector2[] uv = live.uv;
            int cnt = live.vertexCount;
            FabricPosable c = new FabricPosable();
            c.name = builtCloth.name;
            c.mesh = live;
            c.xy = new Vector2[cnt];
            c.panel = new byte[cnt];
            c.work = new Vector3[cnt];
            float W = settings.W, H = settings.H;
            for (int i = 0; i < cnt; i++)
            {
                // A mesh with no UVs, or fewer UVs than vertices, puts the extra vertices at the
                // fabric origin.
                Vector2 u = uv != null && i < uv.Length ? uv[i] : Vector2.zero;
                c.xy[i] = new Vector2(u.x * W, u.y * H);
                // Only a two-panel curtain splits its vertices into panels.
                c.panel[i] = (byte)(settings.kind == FabricKind.Curtain
                    && settings.panels == 2 && u.x > 0.5f ? 1 : 0);
            }
            // The mesh will be posed every frame from here on, so it is marked dynamic.
            live.MarkDynamic();
            cloth = c;
            Debug.LogWarning("[FabricController] The loaded cloth's vertices differ from the build ("
                + cnt + " vs " + builtCloth.Count + "); fabric coordinates rebuilt from UVs.");
        }

        /// <summary>
        /// (Re)build the stage around the live mesh: the trim bands and the props.
        /// </summary>
        public void BuildScene()
        {
            if (props == null || liveFilter == null) return;
            // The root is ensured before the props are told which transform to follow.
            props.EnsureRoot();
            props.follow = liveFilter.transform;
            props.SetTrim(BuildTrim());
            props.BuildProps(settings, FabricPose.MakeContext(settings,
                animator != null ? animator.time : 0f, false));
            sceneBuilt = true;
        }

        /// <summary>The trim bands: header, grommets, fringe.</summary>
        public List<FabricPosable> BuildTrim()
        {
            List<FabricPosable> bands = new List<FabricPosable>();
            FabricPosable header = FabricTrim.BuildHeader(settings);
            if (header != null) bands.Add(header);
            FabricPosable grommets = FabricTrim.BuildGrommets(settings);
            if (grommets != null) bands.Add(grommets);
            FabricPosable fringe = FabricTrim.BuildFringe(settings);
            if (fringe != null) bands.Add(fringe);
            return bands;
        }

        /// <summary>Re-derive the trim from the current FabricSettings and fit the stage to it.</summary>
        public void RefreshTrim()
        {
            if (!IsFabricLoaded() || props == null) return;
            props.SetTrim(BuildTrim());
            if (animator != null) animator.poseDirty = true;
            RequestProps();
        }

        /// <summary>Rebuild the stage props shortly.</summary>
        public void RequestProps()
        {
            propsPending = true;
            // Props rebuild 0.15 s after the last request, so repeated trim edits collapse into
            // one build.
            propsAt = Time.unscaledTime + 0.15f;
        }

        // ------------------------------------------------------
        // Live changes
        // ------------------------------------------------------

        public void NotePose()
        {
            if (animator != null) animator.poseDirty = true;
        }

        public void NoteLook()
        {
            if (look != null) look.dirty = true;
        }

        public void NoteScene()
        {
            if (!IsFabricLoaded()) return;
            if (props != null)
                props.BuildProps(settings, FabricPose.MakeContext(settings,
                    animator != null ? animator.time : 0f, false));
            NotePose();
            NoteLook();
            AimCamera(true);
        }

        /// <summary>Frame and tilt sensible for the new scene: a floor piece seen from above, an upright one square-on.</summary>
        public void AimCamera(bool animate)
        {
            if (orbitCamera == null) orbitCamera = FindObjectOfType<OrbitCamera>();
            if (orbitCamera == null || liveRenderer == null) return;
            // The cloth is posed before framing so the bounds are those of the settled cloth, not
            // of cloth caught mid-fall.
            if (animator != null) animator.PoseNow();     // no falling cloth framed mid-air
            orbitCamera.FocusOn(liveRenderer.bounds);
            float pitch = settings.Scene == FabricScene.Floor ? floorPitch : uprightPitch;
            if (animate) orbitCamera.AnimateToYawPitch(180f, pitch, 0.35f);
            else orbitCamera.SetYawPitch(180f, pitch);
        }

        // ------------------------------------------------------
        // Rebuild (a new cloth: size, kind, mesh toggles, or a new pattern size)
        // ------------------------------------------------------

        public void RequestRebuild(float delay)
        {
            rebuildPending = true;
            rebuildAt = Time.unscaledTime + Mathf.Max(0f, delay);
        }

        public void RebuildNow()
        {
            rebuildPending = false;
            // A rebuild already in flight defers this one by 0.3 s instead of starting a second
            // starter on top of it.
            if (rebuilding) { RequestRebuild(0.3f); return; }
            if (!IsFabricLoaded()) return;

            FabricLayerSnapshot.Release(carry);
            // Layers are captured before teardown. Any earlier capture is released first so its
            // textures are not leaked.
            carry = FabricLayerSnapshot.Capture(layerManager);
            RenderTexture bg = layerManager != null ? layerManager.GetLayerRenderTexture(0) : null;
            // The new surface keeps the old bottom layer's resolution, so restored layers match
            // the canvas size.
            if (bg != null) forcedResolution = bg.width;

            // The old cloth and scene go now - the rebuild asks no questions.
            TearDownScene();
            rebuilding = true;

            // The resolution prompt is suppressed only for this RunStarter call, then the user's
            // setting is restored.
            bool wasAsking = askResolution;
            askResolution = false;
            RunStarter();
            askResolution = wasAsking;

            Report("Rebuilding the " + FabricMeshBuilder.KindName(settings.kind).ToLowerInvariant()
                + " - your pattern and paint come with it.", false);
        }

        /// <summary>Repoint the collider copy and the XDPaint raycast at the loaded mesh, and drop stale wireframe caches.</summary>
        public void RefreshPaintTargets()
        {
            if (liveFilter == null || cloth == null || cloth.mesh == null) return;
            Mesh mesh = cloth.mesh;
            MeshCollider col = liveFilter.GetComponent<MeshCollider>();
            if (col != null)
            {
                // The collider gets its own copy of the live mesh so posing the cloth does not
                // reshape the collider.
                Mesh copy = Instantiate(mesh);
                copy.name = mesh.name + " (Collider)";
                Mesh old = colliderCopy;
                colliderCopy = copy;
                if (colliderBaker != null)
                {
                    colliderBaker.BakeSingleCollider(col, copy, delegate
                    {
                        // The old copy is destroyed only after the bake finishes, and only if no
                        // newer copy has replaced it in the meantime.
                        if (old != null && old != colliderCopy) Destroy(old);
                    });
                }
                else
                {
                    ColliderBaker.ApplyPaintTargetOptions(col);
                    // The collider's mesh is cleared before it is reassigned so the collider
                    // rebuilds from the new copy.
                    col.sharedMesh = null;
                    col.sharedMesh = copy;
                    if (old != null) Destroy(old);
                }
            }

            RaycastController rc = Singleton<RaycastController>.Instance;
            lastXdPaintRefreshes = rc != null
                ? rc.JalnoNorRefreshVertices(liveFilter.transform, mesh) : 0;

            WireframeOverlay wf = FindObjectOfType<WireframeOverlay>();
            if (wf != null) wf.RefreshVertices(mesh);
        }

        public int lastXdPaintRefreshes;

        // ------------------------------------------------------
        // Pattern
        // ------------------------------------------------------

        /// <summary>Choose an image and print it on the cloth. onStatus runs with a line for the message bar - a string from a callback cannot be returned.</summary>
        public void LoadPattern(System.Action<string> onStatus)
        {
            // A null callback is replaced with a no-op so every path below can report without null
            // checks.
            if (onStatus == null) onStatus = delegate { };
            if (!IsFabricLoaded()) { onStatus("Open New Project > Fabric first."); return; }

            var filters = ImageFileExtensions.Filters("Pattern Images");
            FilePicker.Open("Choose a Pattern", FolderRouter.Start(FolderPurpose.ImportTexture),
                filters, false, delegate (List<string> paths)
            {
                // A cancelled picker returns no paths and reports an empty status.
                onStatus(paths.Count > 0 ? LoadPatternFile(paths[0]) : "");
            });
        }

        /// <summary>Load and print an image file. Returns a status line.</summary>
        public string LoadPatternFile(string path)
        {
            if (!IsFabricLoaded()) return "Open New Project > Fabric first.";
            if (string.IsNullOrEmpty(path)) return "";

            Texture2D tex = ImageFileLoader.Load(path);
            if (tex == null) return ImageFileLoader.LastError;
            FolderRouter.RecordUse(FolderPurpose.ImportTexture, path);
            return UsePattern(tex, System.IO.Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>Take an in-memory pattern image: printed on the cloth, and the cloth re-fits its aspect. Returns a status line.</summary>
        public string UsePattern(Texture2D tex, string name)
        {
            if (tex == null) return "No pattern image.";

            // A rug is round: crop a non-square pattern to its middle square, so
            // it is not stretched into an oval.
            if (settings.kind == FabricKind.RoundRug && tex.width != tex.height)
            {
                Texture2D crop = CropSquare(tex);
                Destroy(tex);
                tex = crop;
            }

            // Clamp at the edges so the pattern does not wrap round.
            tex.wrapMode = TextureWrapMode.Clamp;

            // The previous pattern texture is destroyed before the new one takes its place; the
            // controller owns only one at a time.
            ReleasePattern();
            pattern = tex;
            // With no name given, the pattern falls back to the layer name.
            patternName = string.IsNullOrEmpty(name) ? PatternLayerName : name;
            ApplyPatternLayer();

            string resized = FitSizeToPattern();
            return "Pattern " + patternName + " (" + tex.width + " x " + tex.height + " px) is on the "
                + FabricMeshBuilder.KindName(settings.kind).ToLowerInvariant() + "." + resized;
        }

        /// <summary>
        /// Put the pattern on a layer just above the bottom one - below paint,
        /// labelled, and replaced in place on a re-pick (no second layer stacked up).
        /// </summary>
        void ApplyPatternLayer()
        {
            if (layerManager == null || pattern == null || !layerManager.HasLayers()) return;

            // A re-pick overwrites the existing Pattern layer in place, leaving its position and
            // the paint above it unchanged.
            int found = layerManager.FindLayerByName(PatternLayerName);
            if (found >= 0)
            {
                layerManager.OverwriteLayerWithImage(found, pattern);
                return;
            }

            found = layerManager.AddImageLayerUndoable(PatternLayerName, pattern, false);
            if (found < 0) return;
            // Just above the bottom layer, below the paint.
            if (found > 1) layerManager.MoveLayer(found, 1);
            // The top layer is made active again so painting does not land on the pattern.
            layerManager.SetActiveLayer(layerManager.GetLayerCount() - 1);
        }

        /// <summary>
        /// Resize the cloth to the pattern's proportions - a narrow pattern gives
        /// a long cloth, with no stretch. Rugs stay round.
        /// </summary>
        string FitSizeToPattern()
        {
            if (pattern == null || settings.kind == FabricKind.RoundRug) return "";

            // Aspect is width over height; a zero height is treated as 1. A 1000 x 500 px pattern
            // gives 2.
            float aspect = (float)pattern.width / Mathf.Max(1, pattern.height);   // w / h

            float w = settings.WidthMm, h = settings.HeightMm;
            // A table keeps its width and fits the height; other kinds keep the height. With a
            // height of 1500 mm and an aspect of 2, the width becomes 3000 mm.
            if (settings.kind == FabricKind.Rug) h = w / aspect;  // keep the width, fit the height
            else w = h * aspect;                                     // keep the height, fit the width
            // Both sides stay between 100 and 10000 mm, so an extreme aspect is not matched
            // exactly.
            w = Mathf.Clamp(w, 100f, 10000f);
            h = Mathf.Clamp(h, 100f, 10000f);
            // A change under 2 mm on both sides counts as no change, and no rebuild is requested.
            if (Mathf.Abs(w - settings.WidthMm) < 2f && Mathf.Abs(h - settings.HeightMm) < 2f) return "";

            settings.WidthMm = w;
            settings.HeightMm = h;
            settings.Save();
            // Changing the size means building a new mesh, so a rebuild is queued; it carries the
            // pattern layer with it.
            RequestRebuild(0.05f);
            return " Size changed to match its shape: " + UnitDisplay.Format(w) + " x " + UnitDisplay.Format(h) + ".";
        }

        static Texture2D CropSquare(Texture2D src)
        {
            int side = Mathf.Min(src.width, src.height);
            // The crop is centred: a 1200 x 800 image keeps the 800 x 800 square starting at x =
            // 200.
            int x = (src.width - side) / 2;
            int y = (src.height - side) / 2;
            Texture2D sq = new Texture2D(side, side, TextureFormat.RGBA32, false) { name = src.name };
            sq.SetPixels(src.GetPixels(x, y, side, side));
            sq.Apply(false, false);
            return sq;
        }

        void ReleasePattern()
        {
            if (pattern != null) Destroy(pattern);
            pattern = null;
            patternName = "";
        }

        // ------------------------------------------------------
        // Window
        // ------------------------------------------------------

        public void OpenWindow()
        {
            ResolveHost();
            if (host == null)
            {
                Debug.LogWarning("[FabricController] No viewport-overlay host for the window.");
                return;
            }
            if (window == null)
            {
                GameObject go = new GameObject("FabricWindow");
                go.transform.SetParent(transform, false);
                window = go.AddComponent<FabricWindow>();
                window.Setup(this, host);
            }
            else window.Show();
        }

        public void HideWindow()
        {
            if (window != null) window.HideVisual();
            // Closing the window saves the settings and flushes PlayerPrefs to disk.
            if (settings != null) { settings.Save(); PlayerPrefs.Save(); }
        }

        void ResolveHost()
        {
            if (host != null) return;
            if (uiDocument == null || uiDocument.rootVisualElement == null) return;
            var root = uiDocument.rootVisualElement;
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        }

        void EnsureSettingsButton()
        {
            if (settingsButton != null) return;
            if (uiDocument == null || uiDocument.rootVisualElement == null) return;

            var root = uiDocument.rootVisualElement;
            // The button goes next to the grass settings button when that exists, otherwise into
            // the host, and it shares the grass button's style class.
            var anchor = root.Q("grass-settings-btn");
            var parent = anchor != null ? anchor.parent : null;
            if (parent == null) { ResolveHost(); parent = host; }
            if (parent == null) return;

            settingsButton = new Button(OpenWindow);
            settingsButton.name = "fabric-settings-btn";
            settingsButton.text = "Fabric Settings...";
            settingsButton.tooltip = "Kind, size, pattern, trim, scene, wind, look and export for the fabric";
            settingsButton.AddToClassList("grass-settings-btn");
            // The button starts hidden; Update shows it only while a cloth is loaded and the
            // window is closed.
            settingsButton.style.display = DisplayStyle.None;
            parent.Add(settingsButton);
        }

        void Update()
        {
            // Rebuilds and prop rebuilds are debounced on unscaled time, so a burst of settings
            // changes gives one rebuild, even when time scale is zero.
            if (rebuildPending && Time.unscaledTime >= rebuildAt) RebuildNow();

            if (propsPending && Time.unscaledTime >= propsAt)
            {
                propsPending = false;
                if (IsFabricLoaded() && props != null)
                    props.BuildProps(settings, FabricPose.MakeContext(settings,
                        animator != null ? animator.time : 0f, false));
            }

            // Compose "Open Model..." / a project open after a fabric start. Only
            // once the cloth is wholly gone: the rebuild tears down first and
            // rebuilds after, and that in-between moment must keep the controls up.
            if (!loaded && sceneBuilt && !rebuilding) TearDownScene();
            if (!loaded && !rebuilding && window != null && !window.hidden) window.HideVisual();

            EnsureSettingsButton();
            if (settingsButton != null)
            {
                DisplayStyle want = (IsFabricLoaded() && (window == null || window.hidden))
                    ? DisplayStyle.Flex : DisplayStyle.None;
                if (settingsButton.style.display != want) settingsButton.style.display = want;
            }
        }

        /// <summary>
        /// Remove everything our build put in the scene - stage props, look
        /// binding and the collider copy - and forget the cloth.
        /// </summary>
        void TearDownScene()
        {
            if (props != null) props.ClearAll();
            if (look != null) look.Unbind();
            sceneBuilt = false;
            cloth = null;
            // Clearing the cloth makes IsFabricLoaded false, which hides the settings button and
            // stops live changes from acting on a mesh that is gone.
            liveFilter = null;
            liveRenderer = null;
            if (colliderCopy != null) { Destroy(colliderCopy); colliderCopy = null; }
        }

        protected override void OnDestroy()
        {
            // Carried layers and the pattern texture are released here, because nothing else frees
            // them when the controller goes away.
            base.OnDestroy();
            FabricLayerSnapshot.Release(carry);
            ReleasePattern();
        }

        public void Say(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            lastStatus = message;
            Report(message, false);
        }
    }
}
