/*
 * Draws a slide-up IMGUI timeline panel at the bottom of the screen for editing the keyframe
 * curves of a RuntimeCameraAnimator at runtime. Update finds the animator, advances the slide
 * amount and handles hotkeys. OnGUI then sizes the panel from that amount and, once it is visible,
 * draws the toolbar, the optional handheld bar, the track headers and the dope or curve sheet.
 * Every GUI pass rebuilds the visible-row list first, and drawing, hit testing and box selection
 * all read those same row rectangles. Most edits call RecordUndo before changing the active clip.
 * Drag, scrub, pan and box states live in fields that persist across GUI events until a MouseUp
 * clears them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RuntimeCameraTimeline
{
    /// <summary>
    /// A high execution order makes Unity run this component's Update after scripts with the
    /// default order of zero.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class CameraTimelineUI : MonoBehaviour
    {
        /// <summary>
        /// If left empty, Awake and every Update that still finds it null search the scene for an
        /// animator.
        /// </summary>
        [Header("Binding")]
        public RuntimeCameraAnimator animator;
        /// <summary>
        /// While true, UpdateSlide keeps asking for the panel to open, so it never slides shut.
        /// </summary>
        [Tooltip("Keep the panel open even when the pointer leaves.")]
        public bool pinned;

        /// <summary>
        /// The requested open height; OnGUI clamps it again to between 180 px and three quarters of
        /// the screen height.
        /// </summary>
        [Header("Layout")]
        [Range(180f, 560f)]
        public float panelHeight = 300f;
        /// <summary>
        /// Width of the left column of track names; the time sheet starts to its right.
        /// </summary>
        public float headerWidth = 176f;
        public float toolbarHeight = 28f;
        /// <summary>
        /// Height of one handheld-bar row; NoiseBarHeight multiplies it by the bar's three rows.
        /// </summary>
        public float extraBarHeight = 26f;
        public float rulerHeight = 22f;
        public float trackHeight = 24f;
        public float groupHeight = 24f;
        /// <summary>
        /// When false, the panel slides shut and OnGUI stops drawing once the slide reaches zero;
        /// the F3 hotkey toggles it.
        /// </summary>
        public bool enabledPanel = true;

        [Header("Auto hide / slide")]
        [Tooltip("Open when the pointer is this many pixels from the bottom of the screen.")]
        public float edgeRevealPixels = 18f;
        /// <summary>
        /// StepOpen enforces a floor of 0.04 s here, so zero or negative values cannot divide by
        /// zero.
        /// </summary>
        [Tooltip("Seconds to travel from closed to open (or back).")]
        public float slideDuration = 0.28f;
        /// <summary>
        /// If the curve has no keys, EasedOpen falls back to a smoothstep of the raw slide amount.
        /// </summary>
        [Tooltip("0 = closed, 1 = open. Evaluated with the slide amount.")]
        public AnimationCurve slideEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        /// <summary>
        /// Time in seconds at the left edge of the sheet. ViewStartTime treats negative values as
        /// zero, and panning, zooming and autoscroll all write it.
        /// </summary>
        public float scrollTime;
        [Header("Time view")]
        public float basePixelsPerSecond = 120f;
        /// <summary>
        /// The inspector range is wider than the limits SetZoom and FitView apply (MinZoom to
        /// MaxZoom).
        /// </summary>
        [Range(0.15f, 16f)]
        public float zoom = 1f;

        [Header("Number drag")]
        [Tooltip("Value change per pixel when dragging Time / Duration / FPS / Seed.")]
        public float numberDragSensitivity = 0.25f;
        [Tooltip("Value change per pixel when dragging handheld amplitude.")]
        public float amplitudeDragSensitivity = 0.0025f;
        [Tooltip("Value change per pixel when dragging handheld speed.")]
        public float speedDragSensitivity = 0.02f;

        [Header("Hotkeys")]
        public bool enableHotkeys = true;
        public KeyCode toggleVisibilityKey = KeyCode.F3;
        public KeyCode pinKey = KeyCode.F4;
        public KeyCode playPauseKey = KeyCode.Space;
        public KeyCode insertKeyKey = KeyCode.I;
        public KeyCode deleteKeyKey = KeyCode.Delete;
        public KeyCode nextKeyKey = KeyCode.Period;
        public KeyCode prevKeyKey = KeyCode.Comma;

        /// <summary>
        /// Keys are identified as a property plus an index into that property's curve, so any
        /// operation that reorders or removes keys must rebuild or clear this selection.
        /// </summary>
        private readonly TimelineSelection _selection = new TimelineSelection();
        /// <summary>
        /// Rebuilt at the start of every DrawPanel call; header drawing, sheet drawing and box
        /// selection all iterate it.
        /// </summary>
        private readonly List<VisibleRow> _rows = new List<VisibleRow>(12);
        /// <summary>
        /// One record per selected key, captured when a key drag starts; it stays in use after the
        /// drag so the selection can be rebuilt.
        /// </summary>
        private readonly List<DragRecord> _dragRecords = new List<DragRecord>(32);
        /// <summary>
        /// Scratch list that ApplyBoxSelection fills and then hands to the selection; cleared
        /// before each use.
        /// </summary>
        private readonly List<SelectedKey> _boxHits = new List<SelectedKey>(64);
        private readonly DragNumberField _numbers = new DragNumberField();
        /// <summary>
        /// Holds undo and redo snapshots of the clip and also the copy/paste clipboard.
        /// </summary>
        private readonly TimelineHistory _history = new TimelineHistory();

        /// <summary>
        /// Both groups start collapsed, so only the two group rows and the FOV row show until the
        /// user expands one.
        /// </summary>
        private bool _posCollapsed = true;
        private bool _rotCollapsed = true;
        private bool _showNoiseBar;
        private bool _showHelp;

        /// <summary>
        /// Each of the four dragging flags also keeps the panel open in UpdateSlide, so the panel
        /// cannot slide away in the middle of a gesture.
        /// </summary>
        private bool _draggingPlayhead;
        private bool _draggingScroll;
        private bool _draggingKey;
        /// <summary>
        /// True from a MouseDown on empty sheet space until MouseUp; during that time _boxStart and
        /// _boxEnd are in GUI coordinates.
        /// </summary>
        private bool _draggingBox;
        /// <summary>
        /// When set by Shift or Ctrl at the start of a box, the hits are added to the existing
        /// selection instead of replacing it.
        /// </summary>
        private bool _boxAdditive;
        /// <summary>
        /// The key under the cursor when the drag began; its property and start time identify the
        /// anchor record in DragSelectedKeys.
        /// </summary>
        private SelectedKey _draggedKey;
        /// <summary>
        /// Start time of the grabbed key. Every drag event moves all records by the mouse time
        /// minus this value.
        /// </summary>
        private float _dragAnchorTime;
        /// <summary>
        /// Row rectangle of the grabbed key, needed to turn mouse y back into a value in curve
        /// view.
        /// </summary>
        private Rect _dragRow;
        private Vector2 _boxStart;
        private Vector2 _boxEnd;
        /// <summary>
        /// Null means no track is chosen, and then the insert hotkey and the Key button key every
        /// property instead of one.
        /// </summary>
        private CameraProperty? _activeTrack;
        /// <summary>
        /// 0 shows the dope sheet and 1 shows curves. It indexes the Dope/Curves toolbar and is
        /// compared with those numbers throughout.
        /// </summary>
        private int _dopeView;
        /// <summary>
        /// Last mouse position during a middle-button or Alt pan, used to turn movement between
        /// events into a time shift.
        /// </summary>
        private Vector2 _mouseLast;

        // Slide state around the bottom edge of the screen.
        private float _openT;
        /// <summary>
        /// Written in OnGUI and read in the following Update, so hovering over the open panel keeps
        /// it open.
        /// </summary>
        private bool _pointerOverPanel;

        private GUIStyle _panelStyle;
        private GUIStyle _toolbarStyle;
        private GUIStyle _trackLabelStyle;
        private GUIStyle _groupLabelStyle;
        private GUIStyle _miniBtn;
        private GUIStyle _miniBtnActive;
        private GUIStyle _rulerLabel;
        private GUIStyle _titleStyle;
        private GUIStyle _fieldStyle;
        /// <summary>
        /// Styles can only be built inside OnGUI, because they copy GUI.skin; EnsureStyles builds
        /// them lazily the first time.
        /// </summary>
        private bool _stylesReady;
        private Texture2D _white;
        private Texture2D _texPanel;
        private Texture2D _texBar;
        private Texture2D _texBtn;
        private Texture2D _texBtnHover;
        private Texture2D _texField;

        private static readonly Color ColBg = new Color(0.07f, 0.07f, 0.08f, 0.97f);
        private static readonly Color ColBar = new Color(0.10f, 0.10f, 0.12f, 1f);
        private static readonly Color ColSheet = new Color(0.08f, 0.08f, 0.09f, 1f);
        private static readonly Color ColHeader = new Color(0.09f, 0.09f, 0.11f, 1f);
        private static readonly Color ColGroup = new Color(0.13f, 0.13f, 0.15f, 1f);
        private static readonly Color ColLine = new Color(1f, 1f, 1f, 0.06f);
        private static readonly Color ColSelect = new Color(0.23f, 0.45f, 0.72f, 0.35f);
        private static readonly Color ColBox = new Color(0.35f, 0.62f, 0.95f, 0.18f);
        private static readonly Color ColBoxLine = new Color(0.55f, 0.78f, 1f, 0.85f);
        private static readonly Color ColPlayhead = new Color(0.95f, 0.78f, 0.18f, 0.95f);
        private static readonly Color ColText = new Color(0.78f, 0.78f, 0.80f, 1f);
        /// <summary>
        /// Zoom limits applied by SetZoom and FitView, tighter than the inspector range on the zoom
        /// field.
        /// </summary>
        private const float MinZoom = 0.2f;
        private const float MaxZoom = 12f;
        /// <summary>
        /// Half-width in pixels of a key's click area in dope rows. The hit rectangles are 13 px
        /// wide, about twice this.
        /// </summary>
        private const float KeyHitPx = 6.5f;
        /// <summary>
        /// Height in pixels of the strip that stays visible when the panel is fully closed.
        /// </summary>
        private const float GripHeight = 5f;

        /// <summary>
        /// The floor of 8 keeps the time/pixel conversions finite. Example: base 120 at zoom 0.05
        /// would give 6, and 8 is used instead.
        /// </summary>
        public float PixelsPerSecond => Mathf.Max(8f, basePixelsPerSecond * zoom);
        /// <summary>
        /// A small threshold so tiny leftover float values still count as closed.
        /// </summary>
        public bool IsOpen => _openT > 0.001f;

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor; it restores the
        /// default ease curve.
        /// </summary>
        void Reset()
        {
            slideEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        }

        void Awake()
        {
            // Picks whichever RuntimeCameraAnimator FindObjectOfType returns if none was assigned.
            if (animator == null) animator = FindObjectOfType<RuntimeCameraAnimator>();
            if (slideEase == null || slideEase.length == 0)
                slideEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            // A pinned panel starts fully open, with no slide-in on the first frames.
            _openT = pinned ? 1f : 0f;
        }

        void Update()
        {
            // Searches again each frame until an animator exists, so one created later is still
            // picked up.
            if (animator == null) animator = FindObjectOfType<RuntimeCameraAnimator>();
            // The slide advances before any hotkey check, so it keeps moving even when hotkeys are
            // off.
            UpdateSlide();

            if (!enableHotkeys) return;

            // Visibility and pin toggles stay available while the panel is closed. Every shortcut
            // below needs the panel at least half open.
            if (Input.GetKeyDown(toggleVisibilityKey)) enabledPanel = !enabledPanel;
            if (Input.GetKeyDown(pinKey)) pinned = !pinned;

            if (!enabledPanel || _openT < 0.5f) return;

            // The Command keys count as Ctrl so the same shortcuts work on macOS.
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                        || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // Ctrl+Z undoes and Ctrl+Shift+Z redoes. Each Ctrl shortcut returns at once so the
            // plain-key checks below cannot also fire on the same keypress.
            if (ctrl && Input.GetKeyDown(KeyCode.Z))
            {
                if (shift) RedoEdit(); else UndoEdit();
                return;
            }
            if (ctrl && Input.GetKeyDown(KeyCode.Y)) { RedoEdit(); return; }
            if (ctrl && Input.GetKeyDown(KeyCode.C)) { CopyKeys(); return; }
            if (ctrl && Input.GetKeyDown(KeyCode.X)) { CutKeys(); return; }
            if (ctrl && Input.GetKeyDown(KeyCode.V)) { PasteKeys(); return; }

            // A focused IMGUI control, such as a number field being typed into, would otherwise
            // receive letters, Space and Delete as both text and commands.
            if (GUIUtility.keyboardControl != 0) return;

            if (Input.GetKeyDown(playPauseKey)) animator?.TogglePlay();
            if (Input.GetKeyDown(insertKeyKey))
            {
                // The snapshot is pushed before the insert, so Undo restores the clip as it was
                // before the new key.
                RecordUndo();
                if (_activeTrack.HasValue) animator?.InsertKeyAtPlayhead(_activeTrack.Value);
                else animator?.InsertKeyAtPlayhead();
            }
            if (Input.GetKeyDown(deleteKeyKey)) DeleteSelected();

            // Home and End jump to 0 and to the clip duration without going through NudgeTime, so
            // they do not pause playback.
            if (Input.GetKeyDown(KeyCode.Home)) animator?.SetTime(0f, false);
            if (Input.GetKeyDown(KeyCode.End) && animator != null) animator.SetTime(animator.Duration, false);

            // Arrow keys step exactly one frame at the animator's frame rate; NudgeTime pauses
            // playback first.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) NudgeTime(-FrameStep());
            if (Input.GetKeyDown(KeyCode.RightArrow)) NudgeTime(FrameStep());

            // The Ctrl+Arrow branch tests only the left Control key.
            if (Input.GetKeyDown(prevKeyKey) || (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.LeftArrow)))
                animator?.JumpToPreviousKeyframe();
            if (Input.GetKeyDown(nextKeyKey) || (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.RightArrow)))
                animator?.JumpToNextKeyframe();

            // Plain C switches to curve view and plain D to the dope sheet; Ctrl+C was already
            // handled above as copy.
            if (Input.GetKeyDown(KeyCode.C) && !ctrl) _dopeView = 1;
            if (Input.GetKeyDown(KeyCode.D) && !ctrl) _dopeView = 0;
            // Escape also abandons a box in progress without applying it.
            if (Input.GetKeyDown(KeyCode.Escape)) { _selection.Clear(); _draggingBox = false; }
        }

        /// <summary>
        /// Chooses the slide direction for this frame and hands it to StepOpen; a disabled panel is
        /// always driven closed.
        /// </summary>
        void UpdateSlide()
        {
            if (!enabledPanel)
            {
                StepOpen(false);
                return;
            }

            Vector2 mouse = Input.mousePosition;
            // True only while the pointer is within the screen horizontally and no higher than
            // edgeRevealPixels above the bottom edge.
            bool pointerNearEdge = mouse.y >= 0 && mouse.y <= edgeRevealPixels && mouse.x >= 0 && mouse.x <= Screen.width;
            bool wantOpen = pinned || pointerNearEdge || _pointerOverPanel
                            || _draggingPlayhead || _draggingKey || _draggingBox || _draggingScroll;
            StepOpen(wantOpen);
        }

        /// <summary>
        /// Moves _openT by one frame's share of the slide duration. Example: duration 0.28 s at 60
        /// fps moves it about 0.06 per frame, so a full slide takes about 17 frames. Unscaled time
        /// keeps the slide running when Time.timeScale is zero.
        /// </summary>
        void StepOpen(bool wantOpen)
        {
            float dur = Mathf.Max(0.04f, slideDuration);
            float dir = wantOpen ? 1f : -1f;
            _openT = Mathf.Clamp01(_openT + dir * Time.unscaledDeltaTime / dur);
        }

        /// <summary>
        /// Maps the raw slide amount through slideEase and clamps the result to 0..1. With no
        /// usable curve it uses the smoothstep 3t² − 2t³; for example, t = 0.5 gives 0.5 and t =
        /// 0.25 gives about 0.156.
        /// </summary>
        float EasedOpen()
        {
            float raw = _openT;
            if (slideEase != null && slideEase.length > 0) return Mathf.Clamp01(slideEase.Evaluate(raw));
            return raw * raw * (3f - 2f * raw);
        }

        /// <summary>
        /// Runs for every IMGUI event, not once per frame. Layout, input and repaint all pass
        /// through here, so the row list and every hit rectangle are rebuilt for each event.
        /// </summary>
        void OnGUI()
        {
            // Once the panel is disabled and fully closed, even the grip strip is no longer drawn.
            if (!enabledPanel && _openT <= 0f) return;
            EnsureStyles();

            float t = EasedOpen();
            float noiseExtra = NoiseBarHeight();
            float closedH = GripHeight;
            // The handheld bar adds its height on top of the clamped panel height, so showing it
            // makes the panel taller instead of shrinking the tracks.
            float openH = Mathf.Clamp(panelHeight, 180f, Screen.height * 0.75f) + noiseExtra;
            // Example: closed 5 px, open 300 px, eased 0.5 gives a panel 152.5 px tall, anchored
            // to the bottom edge.
            float heightNow = Mathf.Lerp(closedH, openH, t);

            Rect panel = new Rect(0f, Screen.height - heightNow, Screen.width, heightNow);
            Event e = Event.current;
            // Hover is measured against the current, possibly partly open, rectangle.
            _pointerOverPanel = panel.Contains(e.mousePosition);

            // When closed, only the grip is drawn and no input is handled.
            if (t <= 0.001f)
            {
                DrawGrip(panel);
                return;
            }

            DrawPanel(panel, noiseExtra);
            // Autoscroll runs after drawing, so any scroll change takes effect on the next GUI
            // event.
            HandleGlobalScroll(panel);
        }

        void DrawGrip(Rect r)
        {
            DrawRect(r, new Color(0.16f, 0.16f, 0.18f, 0.95f));
            // A centred 56 px handle bar drawn inside the grip strip.
            DrawRect(new Rect(Screen.width * 0.5f - 28f, r.y + 1f, 56f, 3f), new Color(1f, 1f, 1f, 0.22f));
        }

        /// <summary>
        /// Splits the panel into toolbar, optional handheld bar and content, then the content into
        /// header column and sheet. The call order matters: rows are built before headers and sheet
        /// use them, and the box outline and help are drawn last so they appear on top.
        /// </summary>
        void DrawPanel(Rect panel, float extra)
        {
            // Background.
            GUI.Box(panel, GUIContent.none, _panelStyle);
            DrawRect(new Rect(panel.x, panel.y, panel.width, 1f), new Color(1f, 1f, 1f, 0.08f));

            Rect toolbar = new Rect(panel.x, panel.y, panel.width, toolbarHeight);
            Rect noiseBar = new Rect(panel.x, panel.y + toolbarHeight, panel.width, extra);
            // The content starts below the toolbar and the handheld bar; when the bar is hidden,
            // extra is 0 and the content starts right under the toolbar.
            float body = panel.y + toolbarHeight + extra;
            Rect content = new Rect(panel.x, body, panel.width, panel.yMax - body);
            Rect headers = new Rect(content.x, content.y, headerWidth, content.height);
            Rect timeline = new Rect(content.x + headerWidth, content.y, content.width - headerWidth, content.height);

            DrawToolbar(toolbar);
            if (_showNoiseBar) DrawNoiseBar(noiseBar);
            BuildRows(headers, timeline);
            DrawHeaders(headers);
            DrawTimeline(timeline);
            if (_draggingBox) DrawBoxSelect();
            if (_showHelp) DrawHelp(panel);
        }

        /// <summary>
        /// Every control here reads from the animator on each event and writes back only when the
        /// value changed. Missing animators show placeholder values (duration 5, 30 fps) and
        /// changes to them are discarded.
        /// </summary>
        void DrawToolbar(Rect r)
        {
            GUI.Box(r, GUIContent.none, _toolbarStyle);
            GUILayout.BeginArea(r);
            GUILayout.BeginHorizontal();
            GUILayout.Space(6);

            // Transport.
            if (MiniBtn(animator != null && animator.IsPlaying ? "Pause" : "Play", 50f)) animator?.TogglePlay();
            if (MiniBtn("Stop", 40f)) animator?.Stop();
            // While recording, the Rec button is tinted red. The previous background colour is
            // restored straight after it so later controls are not tinted.
            bool rec = animator != null && animator.IsRecording;
            Color prevBg = GUI.backgroundColor;
            if (rec) GUI.backgroundColor = new Color(0.75f, 0.12f, 0.12f);
            if (MiniBtn(rec ? "REC" : "Rec", 38f)) animator?.SetRecording(!rec);
            GUI.backgroundColor = prevBg;

            GUILayout.Space(4);
            if (MiniBtn("<", 22f)) animator?.JumpToPreviousKeyframe();
            if (MiniBtn(">", 22f)) animator?.JumpToNextKeyframe();

            // Time / duration.
            GUILayout.Space(6);
            GUILayout.Label("Time", _titleStyle, GUILayout.Width(32f));
            float t = animator != null ? animator.Time : 0f;
            float newT = _numbers.Draw("time", t, 54f, _fieldStyle, numberDragSensitivity, true, "0.00");
            // Approximately ignores float noise from the field, so the time is not reset on every
            // event.
            if (animator != null && !Mathf.Approximately(newT, t)) animator.SetTime(newT, false);

            GUILayout.Label("Dur", _titleStyle, GUILayout.Width(26f));
            float d = animator != null ? animator.Duration : 5f;
            float newD = _numbers.Draw("dur", d, 46f, _fieldStyle, numberDragSensitivity, true, "0.00");
            if (animator != null && !Mathf.Approximately(newD, d)) animator.SetDuration(newD);

            GUILayout.Label("FPS", _titleStyle, GUILayout.Width(26f));
            float fps = animator != null ? animator.frameRate : 30f;
            float newFps = _numbers.Draw("fps", fps, 40f, _fieldStyle, numberDragSensitivity, true, "0.#");
            // Written on every event. An out-of-range entry is clamped to 1–240 fps straight away.
            if (animator != null) animator.frameRate = Mathf.Clamp(newFps, 1f, 240f);

            if (animator != null)
            {
                GUILayout.Label("Wrap", _titleStyle, GUILayout.Width(34f));
                // The toolbar index is cast directly to and from TimelineWrapMode, so the button
                // order must follow the enum's integer values.
                int wrap = (int)animator.ActiveClip.wrapMode;
                wrap = GUILayout.Toolbar(wrap, new[] { "Once", "Loop", "Ping" }, GUILayout.Width(138f));
                animator.ActiveClip.wrapMode = (TimelineWrapMode)wrap;
            }

            GUILayout.Space(6);
            _dopeView = GUILayout.Toolbar(_dopeView, new[] { "Dope", "Curves" }, GUILayout.Width(108f));

            GUILayout.FlexibleSpace();

            if (MiniBtn("Save", 40f)) SaveClip();
            if (MiniBtn("Load", 40f)) LoadClip();
            if (MiniBtn("Key All", 56f)) { RecordUndo(); animator?.InsertKeyAtPlayhead(); }
            if (MiniBtn("Key", 40f))
            {
                RecordUndo();
                if (_activeTrack.HasValue) animator?.InsertKeyAtPlayhead(_activeTrack.Value);
                else animator?.InsertKeyAtPlayhead();
            }
            if (MiniBtn("Del", 36f)) DeleteSelected();
            if (MiniBtn("Copy", 40f)) CopyKeys();
            if (MiniBtn("Paste", 44f)) PasteKeys();
            if (MiniBtn("Undo", 40f)) UndoEdit();
            if (MiniBtn("Redo", 40f)) RedoEdit();

            GUILayout.Space(6);
            GUILayout.Label("Zoom", _titleStyle, GUILayout.Width(34f));
            float newZoom = GUILayout.HorizontalSlider(zoom, MinZoom, MaxZoom, GUILayout.Width(88f));
            if (!Mathf.Approximately(newZoom, zoom))
                SetZoom(newZoom, animator != null ? animator.Time : scrollTime);
            // Each button step changes zoom by a factor of 1.2. The single-anchor SetZoom overload
            // keeps the playhead time at the view centre.
            if (MiniBtn("-", 20f)) SetZoom(zoom / 1.2f, KeepTime());
            if (MiniBtn("+", 20f)) SetZoom(zoom * 1.2f, KeepTime());
            if (MiniBtn("Fit", 32f)) FitView();

            GUILayout.Space(6);
            // Toggling the handheld bar changes NoiseBarHeight, and so the panel's open height, on
            // the next OnGUI.
            if (MiniToggle("Hand", _showNoiseBar, 46f)) _showNoiseBar = !_showNoiseBar;
            if (MiniToggle("Pin", pinned, 36f)) pinned = !pinned;
            if (MiniBtn("?", 20f)) _showHelp = !_showHelp;

            GUILayout.Space(4);
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Three rows of controls, so with the default 26 px per row the bar is 78 px tall.
        /// </summary>
        float NoiseBarHeight() => _showNoiseBar ? extraBarHeight * 3f : 0f;

        /// <summary>
        /// Edits the animator's handheld noise settings in place, in three rows. If the animator
        /// has no settings object, a default one is created and assigned on the spot.
        /// </summary>
        void DrawNoiseBar(Rect r)
        {
            DrawRect(r, new Color(0.09f, 0.09f, 0.11f, 1f));
            DrawRect(new Rect(r.x, r.yMax - 1f, r.width, 1f), ColLine);

            if (animator == null)
            {
                GUI.Label(new Rect(r.x + 8f, r.y, r.width, r.height), "No animator", _titleStyle);
                return;
            }

            CameraHandheldNoise n = animator.handheld;
            // From here on n is never null, so the rows below can write its fields directly.
            if (n == null) { animator.handheld = n = new CameraHandheldNoise(); }

            // Row 1.
            GUILayout.BeginArea(r);
            GUILayout.BeginVertical();

            GUILayout.BeginHorizontal();
            GUILayout.Space(8f);
            GUILayout.Label("Handheld", _titleStyle, GUILayout.Width(64f));
            n.positionEnabled = GUILayout.Toggle(n.positionEnabled, "Pos", GUILayout.Width(44f));
            GUILayout.Label("Amp", _titleStyle, GUILayout.Width(28f));
            n.positionAmplitude = _numbers.Draw("posAmp", n.positionAmplitude, 56f, _fieldStyle, amplitudeDragSensitivity, true, "0.####");
            GUILayout.Label("Spd", _titleStyle, GUILayout.Width(26f));
            n.positionSpeed = _numbers.Draw("posSpd", n.positionSpeed, 52f, _fieldStyle, speedDragSensitivity, true, "0.###");
            GUILayout.Space(12f);
            n.rotationEnabled = GUILayout.Toggle(n.rotationEnabled, "Rot", GUILayout.Width(44f));
            GUILayout.Label("Amp", _titleStyle, GUILayout.Width(28f));
            // Rotation amplitude uses a per-pixel step forty times the position one: with the
            // default 0.0025 that is 0.1 per pixel.
            n.rotationAmplitude = _numbers.Draw("rotAmp", n.rotationAmplitude, 56f, _fieldStyle, amplitudeDragSensitivity * 40f, true, "0.###");
            GUILayout.Label("Spd", _titleStyle, GUILayout.Width(26f));
            n.rotationSpeed = _numbers.Draw("rotSpd", n.rotationSpeed, 52f, _fieldStyle, speedDragSensitivity, true, "0.###");
            GUILayout.Space(12f);
            GUILayout.Label("Seed", _titleStyle, GUILayout.Width(32f));
            // The field works in floats, so the seed is rounded back to an integer on every event.
            n.seed = Mathf.RoundToInt(_numbers.Draw("seed", n.seed, 52f, _fieldStyle, 1f, true, "0"));
            // Random.Range with integer arguments excludes the upper bound, so this seed falls
            // between 1 and 99998.
            if (MiniBtn("Rand", 40f)) n.seed = Random.Range(1, 99999);
            GUILayout.FlexibleSpace();
            GUILayout.Space(8f);
            GUILayout.EndHorizontal();

            // Row 2.
            GUILayout.BeginHorizontal();
            GUILayout.Space(8f);
            n.respectKeys = GUILayout.Toggle(n.respectKeys, "Respect Keys", GUILayout.Width(110f));
            // The respect controls are drawn only while the toggle is on; their values stay stored
            // when it is off.
            if (n.respectKeys)
            {
                GUILayout.Label("Respect", _titleStyle, GUILayout.Width(48f));
                // Clamped to 0..1 after every edit, whatever the drag produced.
                n.respectKey = Mathf.Clamp01(_numbers.Draw("respectKey", n.respectKey, 48f, _fieldStyle, 0.01f, true, "0.##"));
                GUILayout.Label("Weight", _titleStyle, GUILayout.Width(46f));
                // The drag step depends on the mode: finer when the weight is a fraction of the
                // key spacing, coarser when it is in seconds.
                n.respectWeight = _numbers.Draw("respectW", n.respectWeight, 52f, _fieldStyle, keyDistanceSens(n), true, "0.###");
                GUILayout.Label("Exp", _titleStyle, GUILayout.Width(28f));
                n.respectExp = _numbers.Draw("respectExp", n.respectExp, 44f, _fieldStyle, 0.05f, true, "0.##");
                n.keyDistanceBased = GUILayout.Toggle(n.keyDistanceBased, "Key distance based", GUILayout.Width(150f));
                GUILayout.Label(n.keyDistanceBased ? "weight = % of prev→next" : "weight = seconds", _titleStyle);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // Row 3.
            GUILayout.BeginHorizontal();
            GUILayout.Space(8f);
            n.overshootEnabled = GUILayout.Toggle(n.overshootEnabled, "Overshoot", GUILayout.Width(110f));
            if (n.overshootEnabled)
            {
                GUILayout.Label("Time", _titleStyle, GUILayout.Width(32f));
                n.overshoot = _numbers.Draw("overshoot", n.overshoot, 52f, _fieldStyle, 0.005f, true, "0.###");
                GUILayout.Label("Weight", _titleStyle, GUILayout.Width(46f));
                // Like the respect value, this weight is clamped to 0..1 after each edit.
                n.overshootWeight = Mathf.Clamp01(_numbers.Draw("overshootW", n.overshootWeight, 48f, _fieldStyle, 0.01f, true, "0.##"));
                GUILayout.Label("Backward velocity only — no next-key look ahead", _titleStyle);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            GUILayout.EndArea();
        }

        /// <summary>
        /// 0.005 per pixel in key-distance mode and 0.02 per pixel in seconds mode; a null argument
        /// gets the seconds value.
        /// </summary>
        float keyDistanceSens(CameraHandheldNoise n) => n != null && n.keyDistanceBased ? 0.005f : 0.02f;

        /// <summary>
        /// Lists rows top to bottom: the Position group and its properties when expanded, then the
        /// Rotation group and its properties when expanded, then FOV. Both columns start one ruler
        /// height down, and their y cursors advance together.
        /// </summary>
        void BuildRows(Rect headers, Rect timeline)
        {
            _rows.Clear();
            float sy = headers.y + rulerHeight;
            float ty = timeline.y + rulerHeight;

            AddGroupRow(TrackGroup.Position, ref sy, ref ty, headers, timeline);
            if (!_posCollapsed)
                foreach (CameraProperty p in CameraPropertyUtil.PositionGroup)
                    AddPropRow(p, ref sy, ref ty, headers, timeline);

            AddGroupRow(TrackGroup.Rotation, ref sy, ref ty, headers, timeline);
            if (!_rotCollapsed)
                foreach (CameraProperty p in CameraPropertyUtil.RotationGroup)
                    AddPropRow(p, ref sy, ref ty, headers, timeline);

            AddPropRow(CameraProperty.FOV, ref sy, ref ty, headers, timeline);
        }

        /// <summary>
        /// Appends a group row with matching header and sheet rectangles and advances both y
        /// cursors by groupHeight.
        /// </summary>
        void AddGroupRow(TrackGroup group, ref float y, ref float sheetY, Rect headers, Rect timeline)
        {
            VisibleRow row = new VisibleRow
            {
                isGroup = true,
                group = group,
                header = new Rect(headers.x, y, headers.width, groupHeight),
                sheet = new Rect(timeline.x, sheetY, timeline.width, groupHeight),
            };
            _rows.Add(row);
            y += groupHeight;
            sheetY += groupHeight;
        }

        /// <summary>
        /// Same as AddGroupRow, but for one property, at trackHeight.
        /// </summary>
        void AddPropRow(CameraProperty prop, ref float y, ref float sheetY, Rect headers, Rect timeline)
        {
            VisibleRow row = new VisibleRow
            {
                isGroup = false,
                property = prop,
                header = new Rect(headers.x, y, headers.width, trackHeight),
                sheet = new Rect(timeline.x, sheetY, timeline.width, trackHeight),
            };
            _rows.Add(row);
            y += trackHeight;
            sheetY += trackHeight;
        }

        /// <summary>
        /// Fills the header column, labels the ruler strip "Tracks" and draws each row's header in
        /// _rows order.
        /// </summary>
        void DrawHeaders(Rect r)
        {
            DrawRect(r, ColHeader);
            GUI.Label(new Rect(r.x + 8f, r.y + 2f, r.width - 8f, rulerHeight), "Tracks", _titleStyle);
            DrawRect(new Rect(r.x, r.y + rulerHeight - 1f, r.width, 1f), ColLine);

            for (int i = 0; i < _rows.Count; i++)
            {
                VisibleRow row = _rows[i];
                if (row.isGroup) DrawGroupHeader(row);
                else DrawPropHeader(row);
            }
        }

        /// <summary>
        /// Clicking either the arrow or the title toggles the group's collapsed flag. The change
        /// shows in the rows on the next GUI event, when BuildRows runs again.
        /// </summary>
        void DrawGroupHeader(VisibleRow row)
        {
            bool collapsed = row.group == TrackGroup.Position ? _posCollapsed : _rotCollapsed;
            DrawRect(row.header, ColGroup);
            DrawRect(new Rect(row.header.x, row.header.yMax - 1f, row.header.width, 1f), ColLine);

            string arrow = collapsed ? "▸" : "▾";
            string title = row.group == TrackGroup.Position ? "Position" : "Rotation";
            Color accent = row.group == TrackGroup.Position ? new Color(0.55f, 0.72f, 0.95f) : new Color(0.95f, 0.62f, 0.45f);
            DrawRect(new Rect(row.header.x + 6f, row.header.y + 7f, 8f, 8f), accent);

            Rect toggle = new Rect(row.header.x + 18f, row.header.y, 22f, row.header.height);
            Rect label = new Rect(row.header.x + 38f, row.header.y, row.header.width - 86f, row.header.height);
            bool toggled = GUI.Button(toggle, arrow, _groupLabelStyle) || GUI.Button(label, title, _groupLabelStyle);
            if (toggled)
            {
                if (row.group == TrackGroup.Position) _posCollapsed = !_posCollapsed;
                else _rotCollapsed = !_rotCollapsed;
            }

            // Group key / clear.
            Rect keyBtn = new Rect(row.header.xMax - 44f, row.header.y + 3f, 18f, 18f);
            Rect clrBtn = new Rect(row.header.xMax - 24f, row.header.y + 3f, 18f, 18f);
            // Both group buttons record undo first, so keying or clearing a whole group can be
            // undone in a single step.
            if (GUI.Button(keyBtn, "+", _miniBtn)) { RecordUndo(); KeyGroup(row.group); }
            if (GUI.Button(clrBtn, "x", _miniBtn)) { RecordUndo(); ClearGroup(row.group); }
        }

        /// <summary>
        /// The label button makes this property the active track, and its + button keys the
        /// property at the playhead. Its x button clears the whole curve and empties the selection,
        /// whose indices would now point at missing keys.
        /// </summary>
        void DrawPropHeader(VisibleRow row)
        {
            CameraProperty prop = row.property;
            bool active = _activeTrack.HasValue && _activeTrack.Value == prop;
            // The PosY bit test gives rows whose property contains those bits a faint band; the
            // active track instead gets the selection colour.
            DrawRect(row.header, active ? ColSelect : new Color(1f, 1f, 1f, (prop & CameraProperty.PosY) == CameraProperty.PosY ? 0.02f : 0f));
            DrawRect(new Rect(row.header.x, row.header.yMax - 1f, row.header.width, 1f), ColLine);

            Color col = CameraPropertyUtil.TrackColor(prop);
            DrawRect(new Rect(row.header.x + 18f, row.header.y + 7f, 8f, 8f), col);
            Rect label = new Rect(row.header.x + 32f, row.header.y, row.header.width - 80f, row.header.height);
            if (GUI.Button(label, CameraPropertyUtil.ShortName(prop), _trackLabelStyle))
                _activeTrack = prop;

            Rect addBtn = new Rect(row.header.xMax - 44f, row.header.y + 3f, 18f, 18f);
            Rect clear = new Rect(row.header.xMax - 24f, row.header.y + 3f, 18f, 18f);
            if (GUI.Button(addBtn, "+", _miniBtn))
            {
                RecordUndo();
                _activeTrack = prop;
                animator?.InsertKeyAtPlayhead(prop);
            }

            CameraCurve curve = animator != null ? animator.ActiveClip.GetCurve(prop) : null;
            // The button is drawn first in the condition, so it appears even when no curve exists;
            // it only acts when there is one.
            if (GUI.Button(clear, "x", _miniBtn) && curve != null)
            {
                RecordUndo();
                curve.Clear();
                _selection.Clear();
            }
        }

        /// <summary>
        /// Draws ruler, grid, rows and playhead, then handles input. Zoom and pan run first so they
        /// can consume a wheel or pan click before keys or the ruler see it. Key hit tests inside
        /// the row drawing use up their MouseDown, so HandleSheetInput only starts a box on a click
        /// that hit no key.
        /// </summary>
        void DrawTimeline(Rect r)
        {
            DrawRect(r, ColSheet);
            Rect ruler = new Rect(r.x, r.y, r.width, rulerHeight);
            Rect tracks = new Rect(r.x, r.y + rulerHeight, r.width, r.height - rulerHeight);

            HandleZoomAndPan(r);
            DrawRuler(ruler);
            DrawGrid(tracks);

            for (int i = 0; i < _rows.Count; i++)
            {
                VisibleRow row = _rows[i];
                if (row.isGroup)
                {
                    DrawGroupSheet(row);
                    continue;
                }
                if (_dopeView == 0) DrawDopeRow(row.sheet, row.property);
                else DrawCurveRow(row.sheet, row.property);
            }

            DrawPlayhead(new Rect(r.x, r.y, r.width, r.height));
            HandleRulerScrub(ruler);
            HandleSheetInput(tracks);
        }

        /// <summary>
        /// Group rows show the keys of every property in the group at one shared height, with each
        /// diamond in its property's colour. A click selects the underlying property key, not the
        /// group.
        /// </summary>
        void DrawGroupSheet(VisibleRow row)
        {
            DrawRect(row.sheet, new Color(1f, 1f, 1f, 0.025f));
            DrawRect(new Rect(row.sheet.x, row.sheet.yMax - 1f, row.sheet.width, 1f), ColLine);

            CameraProperty[] props = row.group == TrackGroup.Position
                ? CameraPropertyUtil.PositionGroup
                : CameraPropertyUtil.RotationGroup;

            Event e = Event.current;
            foreach (CameraProperty p in props)
            {
                CameraCurve curve = animator != null ? animator.ActiveClip.GetCurve(p) : null;
                if (curve == null) continue;
                for (int i = 0; i < curve.keys.Count; i++)
                {
                    CameraKeyframe key = curve.keys[i];
                    float x = TimeToX(key.time, row.sheet);
                    // Keys more than 8 px beyond either side of the sheet are skipped for both
                    // drawing and hit testing.
                    if (x < row.sheet.x - 8f || x > row.sheet.xMax + 8f) continue;
                    bool sel = _selection.Contains(p, i);
                    DrawDiamond(new Vector2(x, row.sheet.y + row.sheet.height * 0.5f), 5.5f, sel, CameraPropertyUtil.TrackColor(p));
                    Rect hit = new Rect(x - KeyHitPx, row.sheet.y + 3f, 13f, row.sheet.height - 6f);
                    if (hit.Contains(e.mousePosition))
                    {
                        // A left click selects and starts a drag. A right click selects only that
                        // key and then cycles its interpolation, or removes it when Shift is held.
                        if (e.type == EventType.MouseDown && e.button == 0)
                        {
                            HandleKeyMouseDown(p, i, e, row.sheet);
                            e.Use();
                        }
                        else if (e.type == EventType.MouseDown && e.button == 1)
                        {
                            _selection.Set(p, i);
                            ShowKeyContext(p, i);
                            e.Use();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Labels major ticks at a rounded step sized for roughly one label every 80 px, at least
        /// four across the view, with four minor ticks between each pair. A left click here starts
        /// a playhead scrub that HandleRulerScrub continues.
        /// </summary>
        void DrawRuler(Rect r)
        {
            DrawRect(r, new Color(0.11f, 0.11f, 0.13f, 1f));
            DrawRect(new Rect(r.x, r.yMax - 1f, r.width, 1f), new Color(0f, 0f, 0f, 0.5f));

            float dur = animator != null ? animator.Duration : 5f;
            float viewStart = ViewStartTime();
            float viewEnd = ViewEndTime(r.width, dur);
            // Example: an 800 px ruler at 120 px/s spans 6.67 s. 800/80 gives 10 divisions, so the
            // raw step is 0.667, which NiceStep rounds to 0.5 s.
            float step = NiceStep((viewEnd - viewStart) / Mathf.Max(4f, r.width / 80f));

            // Starting from a multiple of step that is at or before viewStart keeps tick times
            // aligned to round values while scrolling. The small tolerance lets the final tick at
            // viewEnd survive float error.
            for (float t = Mathf.Floor(viewStart / step) * step; t <= viewEnd + step * 0.01f; t += step)
            {
                float x = TimeToX(t, r);
                if (x < r.x - 2f || x > r.xMax + 2f) continue;
                DrawRect(new Rect(x, r.y + 10f, 1f, r.height - 10f), new Color(1f, 1f, 1f, 0.2f));
                GUI.Label(new Rect(x + 3f, r.y + 1f, 64f, 16f), FormatTime(t), _rulerLabel);
                float minor = step / 5f;
                for (int i = 1; i < 5; i++)
                {
                    float mt = t + minor * i;
                    float mx = TimeToX(mt, r);
                    DrawRect(new Rect(mx, r.yMax - 6f, 1f, 6f), new Color(1f, 1f, 1f, 0.08f));
                }
            }

            Event e = Event.current;
            // The click scrubs at once, and _draggingPlayhead keeps it following the mouse until
            // MouseUp.
            if (r.Contains(e.mousePosition) && e.type == EventType.MouseDown && e.button == 0)
            {
                _draggingPlayhead = true;
                ScrubToMouse(r, e.mousePosition.x);
                e.Use();
            }
        }

        /// <summary>
        /// Draws faint vertical lines at the same step as the ruler and shades everything after the
        /// clip's duration.
        /// </summary>
        void DrawGrid(Rect r)
        {
            float dur = animator != null ? animator.Duration : 5f;
            float viewStart = ViewStartTime();
            float viewEnd = ViewEndTime(r.width, dur);
            float step = NiceStep((viewEnd - viewStart) / Mathf.Max(4f, r.width / 80f));
            for (float t = Mathf.Floor(viewStart / step) * step; t <= viewEnd + 0.001f; t += step)
            {
                float x = TimeToX(t, r);
                DrawRect(new Rect(x, r.y, 1f, r.height), new Color(1f, 1f, 1f, 0.035f));
            }

            // Any sheet area to the right of the end time is darkened to mark where the clip
            // stops.
            float endX = TimeToX(dur, r);
            if (endX < r.xMax)
                DrawRect(new Rect(endX, r.y, r.xMax - endX, r.height), new Color(0f, 0f, 0f, 0.35f));
        }

        /// <summary>
        /// Draws one property's keys as diamonds at row mid-height and handles clicks on them. A
        /// left click on empty row space makes this property the active track, and a double click
        /// there also moves the playhead to the click and keys the property.
        /// </summary>
        void DrawDopeRow(Rect row, CameraProperty prop)
        {
            bool zebra = (prop & CameraProperty.PosY) == CameraProperty.PosY;
            DrawRect(row, zebra ? new Color(1f, 1f, 1f, 0.02f) : Color.clear);
            if (_activeTrack.HasValue && _activeTrack.Value == prop)
                DrawRect(row, ColSelect);
            DrawRect(new Rect(row.x, row.yMax - 1f, row.width, 1f), ColLine);

            CameraCurve curve = animator != null ? animator.ActiveClip.GetCurve(prop) : null;
            if (curve == null) return;

            Event e = Event.current;
            for (int i = 0; i < curve.keys.Count; i++)
            {
                CameraKeyframe key = curve.keys[i];
                float x = TimeToX(key.time, row);
                if (x < row.x - 8f || x > row.xMax + 8f) continue;
                bool sel = _selection.Contains(prop, i);
                DrawDiamond(new Vector2(x, row.y + row.height * 0.5f), KeyHitPx, sel, CameraPropertyUtil.TrackColor(prop));

                Rect hit = new Rect(x - KeyHitPx, row.y + 3f, 13f, row.height - 6f);
                if (hit.Contains(e.mousePosition))
                {
                    if (e.type == EventType.MouseDown && e.button == 0)
                    {
                        HandleKeyMouseDown(prop, i, e, row);
                        e.Use();
                    }
                    else if (e.type == EventType.MouseDown && e.button == 1)
                    {
                        _selection.Set(prop, i);
                        ShowKeyContext(prop, i);
                        e.Use();
                    }
                }
            }

            // A single click is not used up here, so it carries on to HandleSheetInput, which
            // starts a box selection from the same MouseDown.
            if (e.type == EventType.MouseDown && e.button == 0 && row.Contains(e.mousePosition) && !_draggingKey)
            {
                _activeTrack = prop;
                if (e.clickCount >= 2 && animator != null)
                {
                    // XToTime clamps to 0..duration, so a double click past the end keys the
                    // property at the clip's end.
                    float t = XToTime(e.mousePosition.x, row);
                    RecordUndo();
                    animator.SetTime(t, false);
                    animator.InsertKeyAtPlayhead(prop);
                    e.Use();
                }
            }
        }

        /// <summary>
        /// Plots the curve with its values fitted to the row height and draws its keys at their
        /// values. The 15% padding on each side keeps the extreme keys off the row edges.
        /// </summary>
        void DrawCurveRow(Rect row, CameraProperty prop)
        {
            bool zebra = (prop & CameraProperty.PosY) == CameraProperty.PosY;
            DrawRect(row, zebra ? new Color(1f, 1f, 1f, 0.018f) : Color.clear);
            DrawRect(new Rect(row.x, row.yMax - 1f, row.width, 1f), ColLine);

            CameraCurve curve = animator != null ? animator.ActiveClip.GetCurve(prop) : null;
            if (curve == null || !curve.HasKeys) return;

            float vmin, vmax;
            curve.GetValueRange(out vmin, out vmax);
            // Example: values from 0 to 10 give a pad of 1.5, so the row maps −1.5 at the bottom
            // to 11.5 at the top.
            float pad = (vmax - vmin) * 0.15f;
            vmin -= pad;
            vmax += pad;

            Color col = CameraPropertyUtil.TrackColor(prop);
            DrawCurveLine(row, curve, vmin, vmax, col);

            Event e = Event.current;
            for (int i = 0; i < curve.keys.Count; i++)
            {
                CameraKeyframe key = curve.keys[i];
                float x = TimeToX(key.time, row);
                float y = ValueToY(key.value, vmin, vmax, row);
                bool sel = _selection.Contains(prop, i);
                DrawDiamond(new Vector2(x, y), 6f, sel, col);

                Rect hit = new Rect(x - 7f, y - 7f, 14f, 14f);
                if (hit.Contains(e.mousePosition))
                {
                    if (e.type == EventType.MouseDown && e.button == 0)
                    {
                        HandleKeyMouseDown(prop, i, e, row);
                        e.Use();
                    }
                    else if (e.type == EventType.MouseDown && e.button == 1)
                    {
                        _selection.Set(prop, i);
                        ShowKeyContext(prop, i);
                        e.Use();
                    }
                }
            }
        }

        /// <summary>
        /// Draws only on Repaint, sampling the curve evenly from the view start to the earlier of
        /// the view end and the clip end. One segment per 3 px is used, clamped between 16 and 400,
        /// so a 900 px row gets 300 segments.
        /// </summary>
        void DrawCurveLine(Rect row, CameraCurve curve, float vmin, float vmax, Color col)
        {
            if (Event.current.type != EventType.Repaint) return;

            float dur = animator != null ? animator.Duration : 5f;
            float t0 = ViewStartTime();
            float t1 = Mathf.Min(dur, ViewEndTime(row.width, dur));
            int segments = Mathf.Clamp(Mathf.CeilToInt(row.width / 3f), 16, 400);

            Vector3 prev = Vector3.zero;
            bool havePrev = false;
            for (int s = 0; s <= segments; s++)
            {
                float u = (float)s / segments;
                float t = Mathf.Lerp(t0, t1, u);
                float v = curve.Evaluate(t);
                Vector3 pos = new Vector3(TimeToX(t, row), ValueToY(v, vmin, vmax, row), 0f);
                if (havePrev) DrawLine(prev, pos, col, 1.4f);
                prev = pos;
                havePrev = true;
            }
        }

        /// <summary>
        /// Draws a 2 px line plus a small cap at the animator time; nothing is drawn once it is
        /// more than 2 px outside the sheet.
        /// </summary>
        void DrawPlayhead(Rect r)
        {
            if (animator == null) return;
            float x = TimeToX(animator.Time, r);
            if (x < r.x - 2f || x > r.xMax + 2f) return;
            DrawRect(new Rect(x, r.y, 2f, r.height), ColPlayhead);
            DrawRect(new Rect(x - 6f, r.y + 2f, 14f, 8f), ColPlayhead);
        }

        /// <summary>
        /// Continues a scrub begun in DrawRuler. MouseMove is accepted as well as MouseDrag, and
        /// the flag is cleared only on MouseUp.
        /// </summary>
        void HandleRulerScrub(Rect ruler)
        {
            Event e = Event.current;
            if (!_draggingPlayhead) return;

            if (e.type == EventType.MouseDrag || e.type == EventType.MouseMove)
            {
                ScrubToMouse(ruler, e.mousePosition.x);
                e.Use();
            }
            if (e.type == EventType.MouseUp)
            {
                _draggingPlayhead = false;
                e.Use();
            }
        }

        /// <summary>
        /// Works as a small state machine: an active key drag takes every drag and up event, then
        /// an active box does, and otherwise a plain left click on the sheet starts a new box. Alt
        /// clicks are excluded because Alt with the left button pans.
        /// </summary>
        void HandleSheetInput(Rect tracks)
        {
            Event e = Event.current;

            if (_draggingKey)
            {
                if (e.type == EventType.MouseDrag)
                {
                    DragSelectedKeys(tracks, e.mousePosition);
                    e.Use();
                }
                if (e.type == EventType.MouseUp)
                {
                    _draggingKey = false;
                    // The selection is rebuilt from the dragged keyframe objects, not from the old
                    // indices, which may no longer match once key times have changed.
                    RebuildSelectionFromKeys();
                    e.Use();
                }
                return;
            }

            if (_draggingBox)
            {
                if (e.type == EventType.MouseDrag)
                {
                    _boxEnd = e.mousePosition;
                    e.Use();
                }
                if (e.type == EventType.MouseUp)
                {
                    // The box is applied before the flag is cleared; the last _boxEnd is the one
                    // from the final MouseDrag.
                    ApplyBoxSelection();
                    _draggingBox = false;
                    e.Use();
                }
                return;
            }

            if (e.type == EventType.MouseDown && e.button == 0 && tracks.Contains(e.mousePosition) && !e.alt)
            {
                _draggingBox = true;
                _boxAdditive = e.shift || e.control;
                _boxStart = _boxEnd = e.mousePosition;
                // A non-additive box clears the selection as soon as it starts, so a plain click
                // on empty sheet space deselects everything.
                if (!_boxAdditive) _selection.Clear();
                e.Use();
            }
        }

        void DrawBoxSelect()
        {
            Rect box = FromPoints(_boxStart, _boxEnd);
            DrawRect(box, ColBox);
            DrawRect(new Rect(box.x, box.y, box.width, 1f), ColBoxLine);
            DrawRect(new Rect(box.x, box.yMax - 1f, box.width, 1f), ColBoxLine);
            DrawRect(new Rect(box.x, box.y, 1f, box.height), ColBoxLine);
            DrawRect(new Rect(box.xMax - 1f, box.y, 1f, box.height), ColBoxLine);
        }

        /// <summary>
        /// Gathers every key whose drawn position lies inside the box and hands them to the
        /// selection. Boxes smaller than 3 px in both directions count as clicks and add nothing.
        /// </summary>
        void ApplyBoxSelection()
        {
            Rect box = FromPoints(_boxStart, _boxEnd);
            if (box.width < 3f && box.height < 3f) return;

            _boxHits.Clear();
            for (int i = 0; i < _rows.Count; i++)
            {
                VisibleRow row = _rows[i];
                if (row.isGroup)
                {
                    CameraProperty[] props = row.group == TrackGroup.Position
                        ? CameraPropertyUtil.PositionGroup
                        : CameraPropertyUtil.RotationGroup;
                    foreach (CameraProperty p in props)
                        CollectHits(p, row.sheet, box, true);
                    continue;
                }
                // Property rows test the same positions the current view draws: mid-row in dope
                // view, at the key value in curve view.
                CollectHits(row.property, row.sheet, box, _dopeView == 0);
            }

            _selection.ReplaceWith(_boxHits, _boxAdditive);
        }

        /// <summary>
        /// Adds to _boxHits each key of one property whose drawn point falls in the box. In curve
        /// mode it repeats DrawCurveRow's padded range, so the test points match the diamonds on
        /// screen.
        /// </summary>
        void CollectHits(CameraProperty prop, Rect row, Rect box, bool dope)
        {
            CameraCurve curve = animator != null ? animator.ActiveClip.GetCurve(prop) : null;
            if (curve == null) return;

            float vmin = 0f, vmax = 1f;
            if (!dope && curve.HasKeys)
            {
                curve.GetValueRange(out vmin, out vmax);
                float pad = (vmax - vmin) * 0.15f;
                vmin -= pad;
                vmax += pad;
            }

            for (int i = 0; i < curve.keys.Count; i++)
            {
                CameraKeyframe key = curve.keys[i];
                float x = TimeToX(key.time, row);
                float y = dope ? row.y + row.height * 0.5f : ValueToY(key.value, vmin, vmax, row);
                if (box.Contains(new Vector2(x, y))) _boxHits.Add(new SelectedKey(prop, i));
            }
        }

        /// <summary>
        /// Handles the wheel and middle-button or Alt-drag pan over the sheet and ruler. Drag and
        /// up events are let through even when the pointer is outside, so a pan can finish after
        /// the cursor leaves the sheet.
        /// </summary>
        void HandleZoomAndPan(Rect r)
        {
            Event e = Event.current;
            if (!r.Contains(e.mousePosition) && e.type != EventType.MouseDrag && e.type != EventType.MouseUp) return;

            if (e.type == EventType.ScrollWheel && r.Contains(e.mousePosition))
            {
                float anchorTime = XToTime(e.mousePosition.x, r);
                // Wheel down (positive delta) zooms out by 1/1.15 and wheel up zooms in by 1.15.
                // The time under the cursor is passed as the anchor so it stays under the cursor.
                float factor = e.delta.y > 0f ? 1f / 1.15f : 1.15f;
                SetZoom(zoom * factor, anchorTime, e.mousePosition.x - r.x, r.width);
                e.Use();
            }

            bool pan = e.button == 2 || (e.button == 0 && e.alt);
            if (e.type == EventType.MouseDown && pan && r.Contains(e.mousePosition))
            {
                _draggingScroll = true;
                _mouseLast = e.mousePosition;
                e.Use();
            }
            if (_draggingScroll)
            {
                if (e.type == EventType.MouseDrag)
                {
                    // Pixel movement divided by pixels per second gives seconds. Dragging right
                    // lowers scrollTime so the keys follow the cursor; for example, 60 px at 120
                    // px/s scrolls back 0.5 s, stopping at 0.
                    float dt = (e.mousePosition.x - _mouseLast.x) / PixelsPerSecond;
                    scrollTime = Mathf.Max(0f, scrollTime - dt);
                    _mouseLast = e.mousePosition;
                    e.Use();
                }
                if (e.type == EventType.MouseUp)
                {
                    _draggingScroll = false;
                    e.Use();
                }
            }
        }

        /// <summary>
        /// While playing, if the playhead comes within 0.15 s of the right edge, the view jumps so
        /// the playhead sits 70% of the way across. For example, a 6 s view with the playhead at
        /// 5.9 s moves the view to start at 1.7 s.
        /// </summary>
        void HandleGlobalScroll(Rect panel)
        {
            if (animator == null || !animator.IsPlaying) return;
            float viewStart = ViewStartTime();
            // The view width is taken as the screen width minus the header column, not from a
            // sheet rectangle, because this runs outside DrawTimeline.
            float viewEnd = ViewEndTime(Mathf.Max(1f, Screen.width - headerWidth), animator.Duration);
            float t = animator.Time;
            if (t > viewEnd - 0.15f)
                scrollTime = Mathf.Max(0f, t - (viewEnd - viewStart) * 0.7f);
        }

        /// <summary>
        /// Shift or Ctrl adds the key to the selection. A plain click on an already selected key
        /// keeps the whole selection so it can be dragged together; otherwise only this key is
        /// selected.
        /// </summary>
        void HandleKeyMouseDown(CameraProperty prop, int index, Event e, Rect row)
        {
            _activeTrack = prop;
            if (e.shift || e.control) _selection.Select(prop, index, true);
            else if (!_selection.Contains(prop, index)) _selection.Set(prop, index);
            BeginDragKey(prop, index, e.mousePosition, row);
        }

        /// <summary>
        /// Records undo once for the whole drag. It then stores each selected key's object along
        /// with its start time and value, so every drag event sets positions from these fixed
        /// starts instead of adding up small steps.
        /// </summary>
        void BeginDragKey(CameraProperty prop, int index, Vector2 mouse, Rect row)
        {
            RecordUndo();
            _draggingKey = true;
            _draggedKey = new SelectedKey(prop, index);
            _dragRow = row;
            CameraKeyframe anchor = animator.ActiveClip.GetCurve(prop).keys[index];
            _dragAnchorTime = anchor.time;
            _dragRecords.Clear();
            // Makes sure the grabbed key is in the selection even when a Shift/Ctrl click has just
            // toggled it off.
            if (!_selection.Contains(prop, index)) _selection.Set(prop, index);
            List<SelectedKey> selected = _selection.Snapshot();
            for (int i = 0; i < selected.Count; i++)
            {
                SelectedKey s = selected[i];
                CameraCurve curve = animator.ActiveClip.GetCurve(s.property);
                // Selection entries whose index is out of range for their curve are skipped, so
                // they are not moved.
                if (curve == null || s.index < 0 || s.index >= curve.Count) continue;
                CameraKeyframe k = curve.keys[s.index];
                _dragRecords.Add(new DragRecord { property = s.property, key = k, startTime = k.time, startValue = k.value });
            }
        }

        /// <summary>
        /// Shifts every recorded key by the same time offset, clamping each one separately to
        /// 0..duration. Example: anchor at 1.0 s with the mouse at 1.5 s gives +0.5, so a key
        /// starting at 4.8 s in a 5 s clip stops at 5.0. Tangents are then recalculated and the
        /// camera pose is refreshed at the current time.
        /// </summary>
        void DragSelectedKeys(Rect row, Vector2 mouse)
        {
            if (animator == null || _dragRecords.Count == 0) return;
            float t = XToTime(mouse.x, row);
            float delta = Mathf.Clamp(t, 0f, animator.Duration) - _dragAnchorTime;
            CameraKeyframe anchorKey = null;
            // The anchor record is the one on the grabbed property whose start time equals the
            // grab time; that key is the only one whose value follows the mouse.
            for (int i = 0; i < _dragRecords.Count; i++)
                if (_dragRecords[i].property == _draggedKey.property
                    && Mathf.Abs(_dragRecords[i].startTime - _dragAnchorTime) < 0.0001f)
                    anchorKey = _dragRecords[i].key;

            for (int i = 0; i < _dragRecords.Count; i++)
            {
                DragRecord rec = _dragRecords[i];
                rec.key.time = Mathf.Clamp(rec.startTime + delta, 0f, animator.Duration);
                // Values are reset to their start each event, so only the anchor's value can
                // change, and only in curve view.
                rec.key.value = rec.startValue;
            }

            // The value range is measured again after the times are reset, so the vertical mapping
            // under the cursor follows the curve as it changes.
            if (_dopeView == 1 && anchorKey != null)
            {
                CameraCurve curve = animator.ActiveClip.GetCurve(_draggedKey.property);
                if (curve != null && curve.HasKeys)
                {
                    float vmin, vmax;
                    curve.GetValueRange(out vmin, out vmax);
                    float pad = (vmax - vmin) * 0.15f;
                    vmin -= pad;
                    vmax += pad;
                    anchorKey.value = YToValue(mouse.y, vmin, vmax, _dragRow);
                }
            }

            // All curves are recalculated because a multi-key drag can span several properties.
            foreach (CameraProperty p in CameraPropertyUtil.All)
                animator.ActiveClip.GetCurve(p)?.RecalculateAutoTangents();
            animator.ApplyPoseAt(animator.Time);
        }

        void RebuildSelectionFromKeys()
        {
            _selection.Clear();
            for (int i = 0; i < _dragRecords.Count; i++)
            {
                DragRecord rec = _dragRecords[i];
                CameraCurve curve = animator.ActiveClip.GetCurve(rec.property);
                if (curve == null) continue;
                int idx = curve.keys.IndexOf(rec.key);
                if (idx >= 0) _selection.Add(rec.property, idx);
            }
        }

        /// <summary>
        /// Handles a right click on a key without opening a menu. With Shift held it removes the
        /// key and clears the now-stale selection. Otherwise it steps the interpolation 0→1→2→0 and
        /// recalculates tangents. Undo is recorded in both cases.
        /// </summary>
        void ShowKeyContext(CameraProperty prop, int index)
        {
            CameraCurve curve = animator.ActiveClip.GetCurve(prop);
            if (curve == null || index < 0 || index >= curve.Count) return;
            CameraKeyframe key = curve.keys[index];
            RecordUndo();
            if (Event.current.shift)
            {
                curve.RemoveKey(index);
                _selection.Clear();
                return;
            }
            key.interpolation = (KeyInterpolation)(((int)key.interpolation + 1) % 3);
            curve.RecalculateAutoTangents();
        }

        /// <summary>
        /// Inserts a key at the playhead on each property of the group; the caller records undo
        /// first.
        /// </summary>
        void KeyGroup(TrackGroup group)
        {
            if (animator == null) return;
            CameraProperty[] props = group == TrackGroup.Position
                ? CameraPropertyUtil.PositionGroup
                : CameraPropertyUtil.RotationGroup;
            foreach (CameraProperty p in props) animator.InsertKeyAtPlayhead(p);
        }

        /// <summary>
        /// Removes every key from each property of the group and clears the selection, whose
        /// indices would no longer be valid.
        /// </summary>
        void ClearGroup(TrackGroup group)
        {
            if (animator == null) return;
            CameraProperty[] props = group == TrackGroup.Position
                ? CameraPropertyUtil.PositionGroup
                : CameraPropertyUtil.RotationGroup;
            foreach (CameraProperty p in props)
                animator.ActiveClip.GetCurve(p)?.Clear();
            _selection.Clear();
        }

        /// <summary>
        /// Writes the active clip to the serializer's default path for "camera_clip"; the UI has no
        /// way to choose another file.
        /// </summary>
        void SaveClip()
        {
            if (animator == null) return;
            string path = CameraClipSerializer.DefaultPath("camera_clip");
            CameraClipSerializer.SaveToFile(animator.ActiveClip, path);
            Debug.Log($"[CameraTimeline] Saved clip to {path}");
        }

        /// <summary>
        /// Records undo before loading, so a load can be reverted. It then reapplies the pose so
        /// the camera matches the loaded curves straight away.
        /// </summary>
        void LoadClip()
        {
            if (animator == null) return;
            RecordUndo();
            string path = CameraClipSerializer.DefaultPath("camera_clip");
            CameraClipSerializer.LoadFromFile(animator.ActiveClip, path);
            animator.ApplyPoseAt(animator.Time);
            Debug.Log($"[CameraTimeline] Loaded clip from {path}");
        }

        /// <summary>
        /// Pushes a snapshot of the active clip; with no animator, nothing is recorded.
        /// </summary>
        void RecordUndo() { if (animator != null) _history.Push(animator.ActiveClip); }

        /// <summary>
        /// After restoring, the selection is cleared because its indices belong to the previous key
        /// layout, and the pose is reapplied at the current time.
        /// </summary>
        void UndoEdit()
        {
            if (animator == null || !_history.CanUndo) return;
            _history.Undo(animator.ActiveClip);
            _selection.Clear();
            animator.ApplyPoseAt(animator.Time);
        }

        void RedoEdit()
        {
            if (animator == null || !_history.CanRedo) return;
            _history.Redo(animator.ActiveClip);
            _selection.Clear();
            animator.ApplyPoseAt(animator.Time);
        }

        void CopyKeys()
        {
            if (animator == null) return;
            int count = _history.Copy(animator.ActiveClip, _selection);
            if (count > 0) Debug.Log($"[CameraTimeline] Copied {count} key(s)");
        }

        /// <summary>
        /// Pastes the clipboard at the playhead time after recording undo, and refreshes the pose.
        /// </summary>
        void PasteKeys()
        {
            if (animator == null || _history.ClipboardCount == 0) return;
            RecordUndo();
            _history.Paste(animator.ActiveClip, animator.Time, _selection);
            animator.ApplyPoseAt(animator.Time);
        }

        /// <summary>
        /// Copy first, then delete, which records its own undo; an empty selection does nothing.
        /// </summary>
        void CutKeys()
        {
            if (animator == null || _selection.Count == 0) return;
            CopyKeys();
            DeleteSelected();
        }

        /// <summary>
        /// Removes all selected keys in one undo step. The sort groups keys by property and takes
        /// higher indices first within each curve. For example, with indices 1 and 3 selected on
        /// one curve, 3 is removed before 1, so index 1 still points at the right key.
        /// </summary>
        void DeleteSelected()
        {
            if (animator == null) return;
            if (_selection.Count == 0) return;
            RecordUndo();
            List<SelectedKey> keys = _selection.Snapshot();
            keys.Sort(delegate (SelectedKey a, SelectedKey b)
            {
                int c = a.property.CompareTo(b.property);
                if (c == 0) return b.index.CompareTo(a.index);
                return c;
            });
            foreach (SelectedKey k in keys)
                animator.ActiveClip.GetCurve(k.property)?.RemoveKey(k.index);
            _selection.Clear();
        }

        /// <summary>
        /// Pauses playback so the playhead stays where the mouse put it. XToTime limits the time to
        /// 0..duration.
        /// </summary>
        void ScrubToMouse(Rect row, float mouseX)
        {
            if (animator == null) return;
            animator.Pause();
            animator.SetTime(XToTime(mouseX, row), false);
        }

        void NudgeTime(float delta)
        {
            if (animator == null) return;
            animator.Pause();
            animator.SetTime(animator.Time + delta, false);
        }

        /// <summary>
        /// Length of one frame at the animator's rate. At 30 fps the step is about 0.0333 s; a rate
        /// below 1 is treated as 1.
        /// </summary>
        float FrameStep()
        {
            float fps = animator != null ? animator.frameRate : 30f;
            return 1f / Mathf.Max(1f, fps);
        }

        /// <summary>
        /// The time to keep fixed when zooming with the buttons: the playhead if there is an
        /// animator, otherwise the current scroll time.
        /// </summary>
        float KeepTime() => animator != null ? animator.Time : scrollTime;

        /// <summary>
        /// Uses the centre of the sheet width (screen width minus the header column) as the anchor
        /// position.
        /// </summary>
        void SetZoom(float newZoom, float anchorTime)
        {
            SetZoom(newZoom, anchorTime, (Screen.width - headerWidth) * 0.5f, Screen.width - headerWidth);
        }

        /// <summary>
        /// Sets zoom and then picks scrollTime so anchorTime lands anchorX pixels from the sheet's
        /// left edge. Example: anchor 2 s at 300 px with base 120 and zoom 2 (240 px/s) gives 2 −
        /// 1.25 = 0.75 s. At zoom 1 the result would be −0.5, which is clamped to 0.
        /// </summary>
        void SetZoom(float newZoom, float anchorTime, float anchorX, float viewWidth)
        {
            zoom = Mathf.Clamp(newZoom, MinZoom, MaxZoom);
            scrollTime = Mathf.Max(0f, anchorTime - anchorX / PixelsPerSecond);
        }

        /// <summary>
        /// Sets zoom so the whole duration fills the sheet width minus 8 px, then scrolls to the
        /// start. Example: 1000 px at base 120 with a 5 s clip gives zoom 1.67.
        /// </summary>
        void FitView()
        {
            if (animator == null) return;
            float width = Mathf.Max(100f, Screen.width - headerWidth - 8f);
            zoom = Mathf.Clamp(width / (animator.Duration * basePixelsPerSecond), MinZoom, MaxZoom);
            scrollTime = 0f;
        }

        float ViewStartTime() => Mathf.Max(0f, scrollTime);
        /// <summary>
        /// The duration argument does not affect the result; the visible end depends only on the
        /// width and the zoom.
        /// </summary>
        float ViewEndTime(float width, float duration) => ViewStartTime() + width / PixelsPerSecond;

        /// <summary>
        /// Time to pixel x inside a sheet or ruler rectangle. Not clamped, so keys outside the view
        /// get x values beyond the rectangle.
        /// </summary>
        float TimeToX(float time, Rect row) => row.x + (time - ViewStartTime()) * PixelsPerSecond;

        /// <summary>
        /// Pixel x back to time, clamped to 0..duration; with no animator a 5 s duration is
        /// assumed.
        /// </summary>
        float XToTime(float x, Rect row)
        {
            float t = ViewStartTime() + (x - row.x) / PixelsPerSecond;
            float dur = animator != null ? animator.Duration : 5f;
            return Mathf.Clamp(t, 0f, dur);
        }

        /// <summary>
        /// Maps a value into the row with a 4 px inset at top and bottom, larger values higher up.
        /// Example: a 24 px row at y = 100 puts max at y 104 and min at y 120.
        /// </summary>
        static float ValueToY(float value, float min, float max, Rect row)
        {
            float n = Mathf.InverseLerp(min, max, value);
            return row.yMax - 4f - n * (row.height - 8f);
        }

        /// <summary>
        /// Inverse of ValueToY over the same insets. Mouse positions outside the inset band clamp
        /// to min or max.
        /// </summary>
        static float YToValue(float y, float min, float max, Rect row)
        {
            float n = 1f - Mathf.InverseLerp(row.y + 4f, row.yMax - 4f, y);
            return Mathf.Lerp(min, max, n);
        }

        /// <summary>
        /// Builds a rectangle from two corners in any order, so a box can be dragged in any
        /// direction.
        /// </summary>
        static Rect FromPoints(Vector2 a, Vector2 b)
        {
            float x = Mathf.Min(a.x, b.x);
            float y = Mathf.Min(a.y, b.y);
            return new Rect(x, y, Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y));
        }

        /// <summary>
        /// Rounds a raw step up or down to 1, 2 or 5 times a power of ten. Example: 0.37 gives a
        /// power of 0.1 and a mantissa of 3.7, so the step is 0.5. Inputs below 0.01 are raised to
        /// 0.01 first.
        /// </summary>
        static float NiceStep(float raw)
        {
            raw = Mathf.Max(0.01f, raw);
            float pow = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(raw)));
            float n = raw / pow;
            if (n < 1.5f) return 1f * pow;
            if (n < 3.5f) return 2f * pow;
            if (n < 7.5f) return 5f * pow;
            return 10f * pow;
        }

        static string FormatTime(float t) => t.ToString("0.00");

        bool MiniBtn(string label, float width) => GUILayout.Button(label, _miniBtn, GUILayout.Width(width), GUILayout.Height(20f));
        /// <summary>
        /// A toggle look-alike: it only reports the click, and the caller flips the state itself.
        /// </summary>
        bool MiniToggle(string label, bool on, float width) => GUILayout.Button(label, on ? _miniBtnActive : _miniBtn, GUILayout.Width(width), GUILayout.Height(20f));

        /// <summary>
        /// Places the help box above the panel, pushed down so its top is no closer than 8 px to
        /// the screen top.
        /// </summary>
        void DrawHelp(Rect panel)
        {
            Rect r = new Rect(panel.x + 12f, panel.y - 188f, 520f, 180f);
            if (r.y < 8f) r.y = 8f;
            DrawRect(r, new Color(0.06f, 0.06f, 0.07f, 0.96f));
            GUI.Label(new Rect(r.x + 10f, r.y + 6f, r.width - 20f, r.height - 12f),
                "Runtime Camera Timeline\n" +
                "Bottom edge of the screen opens the panel (eased slide). Pin keeps it open.\n" +
                "Space Play/Pause   I Insert   Del Delete   F3 Enable   F4 Pin\n" +
                ", / .  Previous / next keyframe    Ctrl+Arrows same\n" +
                "Wheel zoom    MMB / Alt+LMB pan    Drag ruler scrub\n" +
                "Drag empty sheet to box-select keys    Shift adds to selection\n" +
                "▸ Position / Rotation groups start collapsed    + keys the whole group\n" +
                "Hand bar: type decimals with . or ,    drag a field sideways to scrub\n" +
                "Number drag speed is on the component (amp / speed / general)\n" +
                "FPS field drives arrow stepping    Rec disables handheld so you can pose\n" +
                "Ctrl+C / X / V  Copy Cut Paste keys at playhead    Ctrl+Z Undo    Ctrl+Y Redo",
                _trackLabelStyle);
        }

        /// <summary>
        /// Builds textures and styles once. It builds again if the white texture reference has been
        /// lost, for example after the scene's objects were destroyed.
        /// </summary>
        void EnsureStyles()
        {
            if (_stylesReady && _white != null) return;

            _white = Texture2D.whiteTexture;
            _texPanel = MakeTex(ColBg);
            _texBar = MakeTex(ColBar);
            _texBtn = MakeTex(new Color(0.18f, 0.18f, 0.20f, 1f));
            _texBtnHover = MakeTex(new Color(0.26f, 0.26f, 0.30f, 1f));
            _texField = MakeTex(new Color(0.08f, 0.08f, 0.09f, 1f));

            _panelStyle = new GUIStyle(GUI.skin.box);
            _panelStyle.normal.background = _texPanel;
            _panelStyle.border = new RectOffset(0, 0, 0, 0);

            _toolbarStyle = new GUIStyle(GUI.skin.box);
            _toolbarStyle.normal.background = _texBar;

            _trackLabelStyle = new GUIStyle(GUI.skin.label);
            _trackLabelStyle.alignment = TextAnchor.MiddleLeft;
            _trackLabelStyle.fontSize = 11;
            _trackLabelStyle.normal.textColor = ColText;

            _groupLabelStyle = new GUIStyle(GUI.skin.label);
            _groupLabelStyle.alignment = TextAnchor.MiddleLeft;
            _groupLabelStyle.fontSize = 12;
            _groupLabelStyle.fontStyle = FontStyle.Bold;
            _groupLabelStyle.normal.textColor = new Color(0.86f, 0.86f, 0.88f);

            _titleStyle = new GUIStyle(GUI.skin.label);
            _titleStyle.alignment = TextAnchor.MiddleLeft;
            _titleStyle.fontSize = 11;
            _titleStyle.normal.textColor = new Color(0.62f, 0.62f, 0.66f);

            _rulerLabel = new GUIStyle(GUI.skin.label);
            _rulerLabel.fontSize = 10;
            _rulerLabel.normal.textColor = new Color(0.62f, 0.62f, 0.65f);

            _miniBtn = new GUIStyle(GUI.skin.button);
            _miniBtn.fontSize = 11;
            _miniBtn.padding = new RectOffset(3, 3, 1, 1);
            _miniBtn.normal.background = _texBtn;
            _miniBtn.hover.background = _texBtnHover;
            _miniBtn.active.background = _texBtnHover;
            _miniBtn.normal.textColor = ColText;
            _miniBtn.hover.textColor = Color.white;
            _miniBtn.active.textColor = Color.white;

            // Copies the mini button style and swaps in a highlight background to show the on
            // state of toggles.
            _miniBtnActive = new GUIStyle(_miniBtn);
            _miniBtnActive.normal.background = MakeTex(new Color(0.22f, 0.38f, 0.58f, 1f));
            _miniBtnActive.normal.textColor = Color.white;

            _fieldStyle = new GUIStyle(GUI.skin.textField);
            _fieldStyle.fontSize = 11;
            _fieldStyle.normal.background = _texField;
            _fieldStyle.normal.textColor = ColText;
            _fieldStyle.focused.textColor = Color.white;
            _fieldStyle.padding = new RectOffset(4, 4, 2, 2);

            _stylesReady = true;
        }

        /// <summary>
        /// Makes a 1×1 solid texture. HideAndDontSave keeps it out of the hierarchy and scene
        /// saving and prevents automatic unloading.
        /// </summary>
        static Texture2D MakeTex(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.Apply();
            return t;
        }

        /// <summary>
        /// Fills a rectangle by tinting a white texture through GUI.color, restoring the previous
        /// colour so later controls are unaffected.
        /// </summary>
        void DrawRect(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white != null ? _white : Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// Draws a plus shape of two bars around a smaller filled square, only on Repaint. Selected
        /// keys are white and others use the track colour.
        /// </summary>
        void DrawDiamond(Vector2 center, float radius, bool selected, Color color)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color fill = selected ? Color.white : color;
            DrawRect(new Rect(center.x - radius, center.y - 1.4f, radius * 2f, 2.8f), fill);
            DrawRect(new Rect(center.x - 1.4f, center.y - radius, 2.8f, radius * 2f), fill);
            DrawRect(new Rect(center.x - radius + 2f, center.y - radius + 2f, (radius - 2f) * 2f, (radius - 2f) * 2f), fill);
        }

        /// <summary>
        /// Draws a thick segment by rotating the GUI matrix around the start point and stretching a
        /// white texture along the rotated x axis. The matrix and colour are restored afterwards;
        /// segments shorter than 0.01 px are skipped.
        /// </summary>
        void DrawLine(Vector3 a, Vector3 b, Color color, float width)
        {
            if (Event.current.type != EventType.Repaint) return;
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 0.01f) return;
            float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            Color prevColor = GUI.color;
            Matrix4x4 prevMatrix = GUI.matrix;
            GUI.color = color;
            GUIUtility.RotateAroundPivot(angle, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, len, width), Texture2D.whiteTexture);
            GUI.matrix = prevMatrix;
            GUI.color = prevColor;
        }

        /// <summary>
        /// Remembers one dragged key: the key object itself plus its time and value when the drag
        /// began. The struct is copied on access, but the key field is a reference (the code
        /// compares it with null), so writes through it change the curve's own keyframe.
        /// </summary>
        private struct DragRecord
        {
            public CameraProperty property;
            public CameraKeyframe key;
            public float startTime;
            public float startValue;
        }

        /// <summary>
        /// One visible row in both columns. Group rows use group and property rows use property;
        /// header and sheet share the same y and height.
        /// </summary>
        private struct VisibleRow
        {
            public bool isGroup;
            public TrackGroup group;
            public CameraProperty property;
            public Rect header;
            public Rect sheet;
        }
    }
}
