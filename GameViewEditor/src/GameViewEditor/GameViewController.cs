/*
 * Runs a runtime editor inside the game view. In play mode it reads hotkeys and the mouse each
 * frame. A click picks objects under the cursor by merging physics raycasts, mesh and splat ray
 * tests, and screen-distance tests on light and camera icons, then lets a GameViewGizmos instance
 * move, rotate or scale the selection. Tool settings are copied into that gizmo object before each
 * use, so changes from the inspector, hotkeys and the IMGUI window all apply. Drawing is submitted
 * from render callbacks for both the built-in and scriptable pipelines, limited to targetCamera
 * and to one submission per frame, using cached arrays of scene renderers, splats, lights and
 * cameras.
 */
using System;
using System.Collections.Generic;
using GaussianSplattingTorsavan.Runtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

namespace GameViewEditor
{
    /// <summary>
    /// ExecuteAlways keeps OnEnable, OnValidate and the render callbacks active in edit mode, so
    /// overlays draw there too, while Update handles input only in play mode; order -50 runs Update
    /// before default-order scripts.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(-50)]
    public class GameViewController : MonoBehaviour
    {
        [Header("Camera (required)")]
        [Tooltip("Gizmos and picking use this camera only. Other cameras never see the overlay.")]
        public Camera targetCamera;

        [Header("Selection")]
        public LayerMask selectableLayers = ~0;
        public bool pickRenderersWithoutColliders = true;
        public bool pickCollidersIfPresent = true;
        /// <summary>
        /// Besides adding LightPickProxy components on enable, this flag turns on light icon
        /// drawing and light icon picking.
        /// </summary>
        public bool autoProxyLights = true;

        [Tooltip("Scene cameras can be picked like lights (icon + optional proxy).")]
        public bool autoProxyCameras = true;
        /// <summary>
        /// Radius around a light's projected screen position within which a click counts as a hit,
        /// even without a proxy collider.
        /// </summary>
        public float lightScreenPickPixels = 28f;
        public float cameraScreenPickPixels = 28f;

        [Tooltip("Repeated clicks within this many pixels cycle to the next object along the ray.")]
        public float pickCyclePixelSlop = 14f;

        [Tooltip("When on, only objects with GameViewSelectable (or a parent that has it) are pickable.")]
        public bool requireSelectableComponent;
        /// <summary>
        /// Only gates the EventSystem check; the material panel, tools window, GameViewUiRects and
        /// IMGUI hot control always block scene input.
        /// </summary>
        public bool ignoreUi = true;

        [Header("Tools")]
        public GizmoTool tool = GizmoTool.Move;
        public GizmoSpace space;
        public float handleSize = 0.12f;

        [Tooltip("Axis / bounds line width in screen pixels.")]
        public float linePixels = 2f;
        public bool showSelectionBounds = true;

        [Header("Light tools")]
        public Texture defaultCookie;
        public bool showOverlay = true;

        public Transform Selection { get; private set; }
        public GameViewGizmos Gizmos { get; private set; }

        /// <summary>
        /// Drawn from OnGUI, and its screen area is tested in HandleInput so clicks on it never
        /// reach picking.
        /// </summary>
        readonly GameViewMaterialPanel _matPanel = new GameViewMaterialPanel();
        /// <summary>
        /// Stored in GUI coordinates with a top-left origin; OnGUI overwrites its height each frame
        /// and GUI.Window updates its position when dragged.
        /// </summary>
        Rect _toolsRect = new Rect(20, 15, 280, 130);
        Renderer[] _rendererCache = Array.Empty<Renderer>();
        GaussianSplatRenderer[] _splatCache = Array.Empty<GaussianSplatRenderer>();
        Light[] _lightCache = Array.Empty<Light>();
        Camera[] _cameraCache = Array.Empty<Camera>();
        /// <summary>
        /// Scratch list reused by every rebuild to avoid allocating per click; it mixes hits from
        /// all four pick sources before sorting.
        /// </summary>
        readonly List<MeshRaycast.Hit> _pickHits = new List<MeshRaycast.Hit>(32);
        /// <summary>
        /// Distinct selectable objects under the last pick point, nearest first; _pickStackIndex
        /// points at the current selection within it, or is -1 when there is none.
        /// </summary>
        readonly List<GameObject> _pickStack = new List<GameObject>(16);
        int _pickStackIndex = -1;
        Vector2 _lastPickMouse;
        const float CacheInterval = 0.35f;
        /// <summary>
        /// Starts far in the past so the first RefreshRendererCache call always scans the scene.
        /// </summary>
        float _cacheTime = -999f;
        /// <summary>
        /// Frame number of the last gizmo submission, used to draw at most once per frame.
        /// </summary>
        int _lastGizmoFrame = -1;
        bool _mouseDownOnGizmo;
        Vector2 _lastMouse;

        /// <summary>
        /// Subscribes to both Camera.onPostRender (built-in pipeline) and endCameraRendering
        /// (scriptable pipelines); the frame guard in SubmitGizmos keeps a frame from drawing
        /// twice. Proxies are added only here, so lights and cameras created later can still be
        /// picked by screen distance but have no proxy sphere.
        /// </summary>
        void OnEnable()
        {
            if (Gizmos == null)
                Gizmos = new GameViewGizmos();
            Camera.onPostRender += OnCameraPostRender;
            RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
            if (autoProxyLights)
                EnsureLightProxies();
            if (autoProxyCameras)
                EnsureCameraProxies();
        }

        /// <summary>
        /// Unsubscribes from both static events so a disabled component stops receiving render
        /// callbacks.
        /// </summary>
        void OnDisable()
        {
            Camera.onPostRender -= OnCameraPostRender;
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
        }

        /// <summary>
        /// Pushes inspector edits into the gizmo object right away, including in edit mode, where
        /// Update returns before input handling.
        /// </summary>
        void OnValidate()
        {
            if (Gizmos == null)
                Gizmos = new GameViewGizmos();
            Gizmos.tool = tool;
            Gizmos.space = space;
            Gizmos.handleSize = handleSize;
            Gizmos.linePixels = linePixels;
        }

        void Update()
        {
            if (targetCamera == null)
                return;

            if (Gizmos == null)
                Gizmos = new GameViewGizmos();
            Gizmos.tool = tool;
            Gizmos.space = space;
            Gizmos.handleSize = handleSize;
            Gizmos.linePixels = linePixels;

            // Outside play mode only the settings sync above runs; hotkeys, picking and dragging
            // are play-mode only.
            if (!Application.isPlaying)
                return;

            HandleInput();
        }

        /// <summary>
        /// Order matters here: hotkeys first, then the UI block, then the gizmo gets the mouse
        /// before picking, so pressing on a handle never reselects the object under it.
        /// </summary>
        void HandleInput()
        {
            Vector2 mouse = Input.mousePosition;
            _lastMouse = mouse;

            if (Input.GetKeyDown(KeyCode.W))
                tool = GizmoTool.Move;
            if (Input.GetKeyDown(KeyCode.E))
                tool = GizmoTool.Rotate;
            if (Input.GetKeyDown(KeyCode.R))
                tool = GizmoTool.Scale;
            if (Input.GetKeyDown(KeyCode.Q))
                tool = GizmoTool.None;
            if (Input.GetKeyDown(KeyCode.X))
                space = space == GizmoSpace.Local ? GizmoSpace.World : GizmoSpace.Local;
            // Also clears the pick stack, so the next click starts from the nearest object instead
            // of cycling.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Select(null);
                _pickStack.Clear();
                _pickStackIndex = -1;
            }

            // ContainsGuiRect flips the mouse y into GUI space; a nonzero GUIUtility.hotControl
            // means an IMGUI control currently owns the mouse.
            bool overUi = _matPanel.ContainsScreenPoint(mouse) ||
                          ContainsGuiRect(_toolsRect, mouse) ||
                          GameViewUiRects.ContainsMouse(mouse) ||
                          GUIUtility.hotControl != 0 ||
                          (ignoreUi && EventSystem.current != null && EventSystem.current.IsPointerOverGameObject());

            if (overUi)
            {
                // A drag released over UI still has to end, or the gizmo would stay in its
                // dragging state when the cursor returns.
                if (Gizmos.IsDragging && Input.GetMouseButtonUp(0))
                    Gizmos.EndDrag();
                return;
            }

            if (!MouseInCamera(targetCamera, mouse))
                return;

            bool click = Input.GetMouseButton(0);
            bool clickDown = Input.GetMouseButtonDown(0);
            bool clickUp = Input.GetMouseButtonUp(0);

            // An active drag continues every frame while the cursor stays in the camera, and ends
            // on the frame the button is released.
            if (Selection != null && tool != GizmoTool.None)
            {
                if (Gizmos.IsDragging)
                {
                    Gizmos.Drag(targetCamera, Selection, mouse);
                    if (clickUp)
                        Gizmos.EndDrag();
                    return;
                }

                // True when the cursor is over a handle; returning here skips picking for this
                // frame.
                if (Gizmos.HoverOrBeginDrag(targetCamera, Selection, mouse, clickDown))
                {
                    _mouseDownOnGizmo = clickDown;
                    return;
                }
            }

            // Clicking empty space clears both the selection and the cycling state.
            if (clickDown)
            {
                if (TryPick(mouse, out GameObject picked))
                    Select(picked.transform);
                else
                {
                    _pickStack.Clear();
                    _pickStackIndex = -1;
                    Select(null);
                }
            }

            if (clickUp)
                Gizmos.EndDrag();
        }

        /// <summary>
        /// Any drag is ended so it cannot carry over to the newly selected transform.
        /// </summary>
        public void Select(Transform t)
        {
            Selection = t;
            Gizmos.EndDrag();
        }

        /// <summary>
        /// Repeated clicks near the last successful pick cycle through the stack. Example: A at 2
        /// m, B at 5 m, C at 9 m; clicks within 14 px select A, then B, then C, then A again. A
        /// click farther away restarts at A.
        /// </summary>
        public bool TryPick(Vector2 mousePx, out GameObject go)
        {
            go = null;
            if (targetCamera == null)
                return false;

            // Measured before the rebuild, because RebuildPickStack overwrites the list that shows
            // whether an earlier pick exists.
            bool cycling = _pickStack.Count > 0 &&
                           Vector2.Distance(mousePx, _lastPickMouse) <= pickCyclePixelSlop;
            RebuildPickStack(mousePx);
            if (_pickStack.Count == 0)
            {
                _pickStackIndex = -1;
                return false;
            }

            if (cycling)
                _pickStackIndex = (_pickStackIndex + 1) % _pickStack.Count;
            else
                _pickStackIndex = 0;

            _lastPickMouse = mousePx;
            go = _pickStack[_pickStackIndex];
            return go != null;
        }

        /// <summary>
        /// Collects hits from colliders, renderers and splats, light icons and camera icons into
        /// _pickHits. It sorts them by distance, then maps each to its selectable object and keeps
        /// only the first, nearest occurrence.
        /// </summary>
        void RebuildPickStack(Vector2 mousePx)
        {
            _pickStack.Clear();
            _pickHits.Clear();

            Ray ray = targetCamera.ScreenPointToRay(mousePx);
            float maxDist = targetCamera.farClipPlane;
            // Also refreshes the light and camera arrays used by the icon tests below.
            RefreshRendererCache();

            if (pickCollidersIfPresent)
            {
                // Triggers are included so trigger colliders added through the proxies'
                // addTriggerCollider option can be hit.
                RaycastHit[] hits = Physics.RaycastAll(ray, maxDist, (int)selectableLayers,
                    QueryTriggerInteraction.Collide);
                foreach (RaycastHit h in hits)
                {
                    GameObject target = ResolveSelectable(h.collider.gameObject);
                    if (target == null)
                        continue;
                    _pickHits.Add(new MeshRaycast.Hit
                    {
                        gameObject = target,
                        point = h.point,
                        normal = h.normal,
                        distance = h.distance
                    });
                }
            }

            if (pickRenderersWithoutColliders)
                MeshRaycast.CollectHits(ray, _rendererCache, _splatCache, maxDist, selectableLayers, _pickHits);

            CollectIconHits(_lightCache, mousePx, ray, lightScreenPickPixels, autoProxyLights);
            CollectCameraHits(mousePx, ray);

            // Sorting before deduplication means an object hit by several sources, such as a
            // collider and its mesh, keeps its nearest distance.
            _pickHits.Sort((a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < _pickHits.Count; i++)
            {
                GameObject target = ResolveSelectable(_pickHits[i].gameObject);
                if (target == null)
                    continue;
                bool duplicate = false;
                // Linear search, since the stack holds few entries; a later, farther hit on the
                // same selectable target is dropped.
                for (int j = 0; j < _pickStack.Count; j++)
                {
                    if (_pickStack[j] == target)
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (!duplicate)
                    _pickStack.Add(target);
            }
        }

        /// <summary>
        /// A light counts as hit if its proxy sphere intersects the ray or its projected position
        /// lies within pixelRadius of the mouse. The hit distance is the nearer of the sphere
        /// distance and the screen depth.
        /// </summary>
        void CollectIconHits(Light[] lights, Vector2 mousePx, Ray ray, float pixelRadius, bool enabled)
        {
            if (!enabled || lights == null)
                return;
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null || !light.isActiveAndEnabled)
                    continue;
                // Shifts a single bit for the light's layer and tests it against the mask,
                // matching how Physics uses selectableLayers.
                if (((1 << light.gameObject.layer) & (int)selectableLayers) == 0)
                    continue;

                float distance = float.PositiveInfinity;
                var proxy = light.GetComponent<LightPickProxy>();
                bool hit = proxy != null && proxy.IntersectWorldSphere(ray, out distance);
                Vector3 screen = targetCamera.WorldToScreenPoint(light.transform.position);
                // screen.z is depth in front of the camera; a value at or below zero means the
                // light is behind it, so its projected x and y are ignored.
                if (screen.z > 0f && Vector2.Distance(new Vector2(screen.x, screen.y), mousePx) <= pixelRadius)
                {
                    hit = true;
                    distance = Mathf.Min(distance, screen.z);
                }

                if (!hit)
                    continue;
                _pickHits.Add(new MeshRaycast.Hit
                {
                    gameObject = light.gameObject,
                    point = light.transform.position,
                    distance = distance
                });
            }
        }

        /// <summary>
        /// Same test as CollectIconHits, applied to cached cameras with CameraPickProxy and
        /// cameraScreenPickPixels.
        /// </summary>
        void CollectCameraHits(Vector2 mousePx, Ray ray)
        {
            if (!autoProxyCameras || _cameraCache == null)
                return;
            for (int i = 0; i < _cameraCache.Length; i++)
            {
                Camera cam = _cameraCache[i];
                if (cam == null || !cam.isActiveAndEnabled)
                    continue;
                if (((1 << cam.gameObject.layer) & (int)selectableLayers) == 0)
                    continue;

                float distance = float.PositiveInfinity;
                var proxy = cam.GetComponent<CameraPickProxy>();
                bool hit = proxy != null && proxy.IntersectWorldSphere(ray, out distance);
                Vector3 screen = targetCamera.WorldToScreenPoint(cam.transform.position);
                if (screen.z > 0f && Vector2.Distance(new Vector2(screen.x, screen.y), mousePx) <= cameraScreenPickPixels)
                {
                    hit = true;
                    distance = Mathf.Min(distance, screen.z);
                }

                if (!hit)
                    continue;
                _pickHits.Add(new MeshRaycast.Hit
                {
                    gameObject = cam.gameObject,
                    point = cam.transform.position,
                    distance = distance
                });
            }
        }

        /// <summary>
        /// With the requirement on, a hit on a child resolves to the nearest object at or above it
        /// that has GameViewSelectable, so clicking a sub-mesh selects the marked parent; hits with
        /// no such object are discarded.
        /// </summary>
        GameObject ResolveSelectable(GameObject go)
        {
            if (go == null)
                return null;
            if (requireSelectableComponent)
            {
                var sel = go.GetComponentInParent<GameViewSelectable>();
                return sel != null ? sel.gameObject : null;
            }

            return go;
        }

        /// <summary>
        /// Skips the rescan only when not forced, less than CacheInterval has passed and both
        /// renderer and splat arrays are non-empty. A scene without splat renderers therefore
        /// rescans on every call. All four arrays are rebuilt together.
        /// </summary>
        void RefreshRendererCache(bool force = false)
        {
            if (!force && Time.unscaledTime - _cacheTime < CacheInterval &&
                _rendererCache != null && _rendererCache.Length > 0 &&
                _splatCache != null && _splatCache.Length > 0)
                return;

            _cacheTime = Time.unscaledTime;
            _rendererCache = FindObjectsOfType<Renderer>();
            _splatCache = FindObjectsOfType<GaussianSplatRenderer>();
            _lightCache = FindObjectsOfType<Light>();
            _cameraCache = FindObjectsOfType<Camera>();
        }

        /// <summary>
        /// Idempotent: cameras that already have a CameraPickProxy are left unchanged.
        /// </summary>
        public void EnsureCameraProxies()
        {
            foreach (var cam in FindObjectsOfType<Camera>())
            {
                if (cam == null)
                    continue;
                if (cam.GetComponent<CameraPickProxy>() != null)
                    continue;
                cam.gameObject.AddComponent<CameraPickProxy>();
            }
        }

        /// <summary>
        /// A default cookie is applied only to proxies with no cookie, so cookies that are already
        /// set are kept.
        /// </summary>
        public void EnsureLightProxies()
        {
            foreach (var light in FindObjectsOfType<Light>())
            {
                var proxy = light.GetComponent<LightPickProxy>();
                if (proxy == null)
                    proxy = light.gameObject.AddComponent<LightPickProxy>();
                if (defaultCookie != null && proxy.cookie == null)
                {
                    proxy.cookie = defaultCookie;
                    proxy.ApplyCookie();
                }
            }
        }

        /// <summary>
        /// Chooses by priority: lights and cameras get a trigger collider through their proxy;
        /// objects that already have a collider are left alone; splats get a box from asset bounds;
        /// renderers get a box from their bounds; anything else gets a default sphere.
        /// </summary>
        public void AddColliderToSelection()
        {
            if (Selection == null)
                return;
            if (Selection.GetComponent<Light>() != null)
            {
                var proxy = Selection.GetComponent<LightPickProxy>() ?? Selection.gameObject.AddComponent<LightPickProxy>();
                proxy.addTriggerCollider = true;
                proxy.EnsureCollider();
                return;
            }

            if (Selection.GetComponent<Camera>() != null)
            {
                var proxy = Selection.GetComponent<CameraPickProxy>() ?? Selection.gameObject.AddComponent<CameraPickProxy>();
                proxy.addTriggerCollider = true;
                proxy.EnsureCollider();
                return;
            }

            if (Selection.GetComponent<Collider>() != null)
                return;

            var splat = Selection.GetComponent<GaussianSplatRenderer>();
            if (splat != null && splat.asset != null)
            {
                var box = Selection.gameObject.AddComponent<BoxCollider>();
                // The asset's min and max are used directly as BoxCollider center and size, which
                // the collider treats as local-space values.
                box.center = (splat.asset.boundsMin + splat.asset.boundsMax) * 0.5f;
                box.size = splat.asset.boundsMax - splat.asset.boundsMin;
                return;
            }

            var rend = Selection.GetComponent<Renderer>();
            if (rend != null)
            {
                var box = Selection.gameObject.AddComponent<BoxCollider>();
                // Renderer.bounds is in world space, so the center is moved into local space and
                // each size axis is divided by the absolute lossy scale. Example: world width 4
                // with lossyScale.x 2 gives a local box width of 2, which the transform scales
                // back to 4.
                box.center = Selection.InverseTransformPoint(rend.bounds.center);
                Vector3 ls = Selection.lossyScale;
                box.size = new Vector3(
                    SafeDiv(rend.bounds.size.x, Mathf.Abs(ls.x)),
                    SafeDiv(rend.bounds.size.y, Mathf.Abs(ls.y)),
                    SafeDiv(rend.bounds.size.z, Mathf.Abs(ls.z)));
                return;
            }

            Selection.gameObject.AddComponent<SphereCollider>();
        }

        public void AssignCookieToSelectedLight(Texture tex)
        {
            if (Selection == null)
                return;
            var light = Selection.GetComponent<Light>();
            if (light == null)
                return;
            // Reuses an existing proxy or adds one, so the cookie always goes through
            // LightPickProxy.ApplyCookie.
            var proxy = Selection.GetComponent<LightPickProxy>() ?? Selection.gameObject.AddComponent<LightPickProxy>();
            proxy.cookie = tex;
            proxy.ApplyCookie();
        }

        /// <summary>
        /// Guards against near-zero scale: with b below 1e-5 the numerator is returned unchanged
        /// instead of an infinite size.
        /// </summary>
        static float SafeDiv(float a, float b) => Mathf.Abs(b) < 1e-5f ? a : a / b;

        /// <summary>
        /// Viewport coordinates 0 to 1 cover the camera's own rect, so clicks outside a camera that
        /// fills only part of the screen are ignored.
        /// </summary>
        static bool MouseInCamera(Camera cam, Vector2 mouse)
        {
            Vector3 vp = cam.ScreenToViewportPoint(mouse);
            return vp.x >= 0 && vp.x <= 1 && vp.y >= 0 && vp.y <= 1 && vp.z >= 0;
        }

        void OnEndCameraRendering(ScriptableRenderContext ctx, Camera cam)
        {
            SubmitGizmos(cam);
        }

        void OnCameraPostRender(Camera cam)
        {
            SubmitGizmos(cam);
        }

        /// <summary>
        /// Per frame for targetCamera only, it syncs settings and clears the queue. It then queues
        /// light and camera icons, then bounds and handles for the selection, and flushes
        /// everything in one call.
        /// </summary>
        void SubmitGizmos(Camera cam)
        {
            if (cam == null || targetCamera == null)
                return;
            // Strict allowlist: only the configured game camera renders overlay gizmos.
            if (cam != targetCamera)
                return;

            int frame = Time.frameCount;
            // Both render callbacks may fire, and a camera can render more than once per frame, so
            // later calls in the same frame return here.
            if (_lastGizmoFrame == frame)
                return;
            _lastGizmoFrame = frame;

            if (Gizmos == null)
                Gizmos = new GameViewGizmos();
            Gizmos.tool = tool;
            Gizmos.space = space;
            Gizmos.handleSize = handleSize;
            Gizmos.linePixels = linePixels;
            Gizmos.ClearQueue();

            if (autoProxyLights)
            {
                RefreshRendererCache();
                foreach (Light light in _lightCache)
                {
                    if (light == null || !light.enabled || !light.gameObject.activeInHierarchy)
                        continue;
                    // Icon size grows with depth along the view direction so icons keep a roughly
                    // constant screen size. Example: depth 10 gives 0.4, while depth 0.5 gives
                    // 0.02, raised to the 0.03 floor.
                    float dist = Vector3.Dot(light.transform.position - cam.transform.position, cam.transform.forward);
                    float iconWorld = Mathf.Max(0.04f * Mathf.Max(dist, 0.05f), 0.03f);
                    // The selected light is drawn brighter and more opaque than the others.
                    Color c = light == (Selection != null ? Selection.GetComponent<Light>() : null)
                        ? new Color(1f, 0.95f, 0.45f, 0.95f)
                        : new Color(1f, 0.85f, 0.2f, 0.55f);
                    Gizmos.DrawIcon(cam, light.transform.position, c, iconWorld);
                }
            }

            if (autoProxyCameras)
            {
                RefreshRendererCache();
                foreach (Camera other in _cameraCache)
                {
                    if (other == null || !other.enabled || !other.gameObject.activeInHierarchy)
                        continue;
                    // The rendering camera is never drawn as an icon, nor are cameras behind or
                    // almost on its plane.
                    if (other == cam)
                        continue;
                    float dist = Vector3.Dot(other.transform.position - cam.transform.position, cam.transform.forward);
                    if (dist <= 0.02f)
                        continue;
                    float iconWorld = Mathf.Max(0.04f * Mathf.Max(dist, 0.05f), 0.03f);
                    Color c = Selection != null && Selection.GetComponent<Camera>() == other
                        ? new Color(0.45f, 0.85f, 1f, 0.95f)
                        : new Color(0.25f, 0.65f, 0.95f, 0.55f);
                    Gizmos.DrawIcon(cam, other.transform.position, c, iconWorld);
                }
            }

            if (Selection != null)
            {
                if (showSelectionBounds)
                    Gizmos.DrawBounds(cam, Selection);
                Gizmos.Draw(cam, Selection);
            }

            // Flushed after everything is queued so icons, bounds and handles are submitted
            // together for this camera.
            Gizmos.FlushNow(cam);
        }

        /// <summary>
        /// Input.mousePosition has its origin at the bottom left and GUI rects at the top left.
        /// Example: with Screen.height 1080, mouse y 1000 becomes GUI y 80, inside the default rect
        /// spanning 15 to 145.
        /// </summary>
        static bool ContainsGuiRect(Rect r, Vector2 mouse)
            => r.Contains(new Vector2(mouse.x, Screen.height - mouse.y));

        void OnGUI()
        {
            if (!showOverlay || targetCamera == null)
                return;
            if (!Application.isPlaying)
                return;

            // The window is shorter without a selection, since the light or camera detail line is
            // not drawn.
            _toolsRect.height = Selection != null ? 118f : 88f;
            _toolsRect = GUI.Window(1200, _toolsRect, DrawToolsWindow, "Game View Editor");

            // The material panel appears only for MeshRenderer or SkinnedMeshRenderer selections.
            if (Selection != null && (Selection.GetComponent<MeshRenderer>() != null ||
                                      Selection.GetComponent<SkinnedMeshRenderer>() != null))
                _matPanel.Draw(Selection);
        }

        void DrawToolsWindow(int id)
        {
            GUILayout.BeginHorizontal();
            ToolBtn("Move W", GizmoTool.Move);
            ToolBtn("Rot E", GizmoTool.Rotate);
            ToolBtn("Scale R", GizmoTool.Scale);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(space == GizmoSpace.Local, "Local", "Button"))
                space = GizmoSpace.Local;
            if (GUILayout.Toggle(space == GizmoSpace.World, "World", "Button"))
                space = GizmoSpace.World;
            GUILayout.EndHorizontal();
            string selLabel = Selection != null ? Selection.name : "(none)";
            // Shows the cycle position when several objects overlap, for example "(2/3)" after the
            // second click on the same spot.
            if (_pickStack.Count > 1 && _pickStackIndex >= 0)
                selLabel += $"  ({_pickStackIndex + 1}/{_pickStack.Count})";
            GUILayout.Label("Sel: " + selLabel);
            if (Selection != null)
            {
                Light light = Selection.GetComponent<Light>();
                Camera cam = Selection.GetComponent<Camera>();
                if (light != null)
                    GUILayout.Label($"Light {light.type}  {light.intensity:0.00}");
                else if (cam != null)
                    GUILayout.Label($"Camera  fov {cam.fieldOfView:0.0}");
            }

            // Only the top 20 pixels, the title bar, act as a drag handle, leaving the buttons
            // below clickable.
            GUI.DragWindow(new Rect(0, 0, 10000, 20));
        }

        /// <summary>
        /// A toggle styled as a button: clicking the inactive one selects its tool, and clicking
        /// the active one returns false, leaving the tool unchanged.
        /// </summary>
        void ToolBtn(string label, GizmoTool t)
        {
            if (GUILayout.Toggle(tool == t, label, "Button"))
                tool = t;
        }
    }
}
