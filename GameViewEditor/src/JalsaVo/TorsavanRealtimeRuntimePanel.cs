/*
 * Draws a movable IMGUI window over the game view that edits a JalsaVoRealtime component live
 * through rotary knobs, pill toggles, enum steppers and numeric fields. Each OnGUI pass clamps and
 * registers the window, draws its chrome and handles title-bar dragging, then DrawInspector lays
 * out sectioned rows from top to bottom by passing a running y through static layout helpers,
 * writing each returned value straight back onto the target. Control art is resolved from
 * Resources in InitStyles, cached per path by Tex, and replaced by procedurally generated textures
 * when assets are missing. Styles, textures and knob drag state are static, so every panel
 * instance shares them, and InitStyles must run inside OnGUI before any helper draws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering.Denoising;

namespace JalsaVo
{
    /// <summary>
    /// ExecuteAlways makes Update and OnGUI run in edit mode as well as in play mode, so the panel
    /// can be used without entering Play.
    /// </summary>
    [ExecuteAlways]
    [AddComponentMenu("JalsaVo/Torsavan Realtime Runtime Panel")]
    public class TorsavanRealtimeRuntimePanel : MonoBehaviour
    {
        /// <summary>
        /// Gates all of OnGUI; flipped by toggleKey in Update, cleared by the close button and set
        /// back to true by EnsureInScene.
        /// </summary>
        public bool visible = true;
        /// <summary>
        /// KeyCode.None turns the keyboard toggle off.
        /// </summary>
        public KeyCode toggleKey = KeyCode.F10;
        /// <summary>
        /// Window placement in GUI screen pixels. The top 32 pixels are the title bar, dragging
        /// rewrites the position, and ClampWin pulls it back on screen on every pass.
        /// </summary>
        public Rect windowRect = new Rect(20, 40, 920, 720);
        /// <summary>
        /// Component that every control reads and writes; if left empty it is looked up on the same
        /// GameObject or in the scene.
        /// </summary>
        public JalsaVoRealtime target;
        /// <summary>
        /// Scroll offset of the inspector view, kept between GUI passes so the view does not jump
        /// back to the top.
        /// </summary>
        private Vector2 _scroll;
        /// <summary>
        /// Set by a MouseDown on the title bar and cleared by any MouseUp; while it is set,
        /// MouseDrag events move the window.
        /// </summary>
        private bool _draggingWin;
        /// <summary>
        /// Cursor offset from the window's top-left corner at grab time, so the window moves with
        /// the cursor instead of snapping its corner to it.
        /// </summary>
        private Vector2 _dragOffset;
        /// <summary>
        /// Drag state shared by all knobs: the cursor's last angle around the grabbed knob's centre
        /// and that knob's curved 0..1 position. Only one control can hold GUIUtility.hotControl,
        /// so a single pair is enough.
        /// </summary>
        private static float s_prevAngle, s_lastCurved;
        /// <summary>
        /// Control id of the knob most recently grabbed.
        /// </summary>
        private static int s_hot;
        /// <summary>
        /// Built in InitStyles from GUI.skin, which is only reachable inside OnGUI, so these cannot
        /// be created in a static initializer.
        /// </summary>
        private static GUIStyle s_label, s_header, s_value, s_section, s_btn;
        /// <summary>
        /// s_px is a 1x1 white texture that DrawRect tints; the others are the default knob, knob
        /// backplate and on/off pill art, loaded or generated in InitStyles.
        /// </summary>
        private static Texture2D s_px, s_knob, s_knobBg, s_on, s_off;
        /// <summary>
        /// Set once InitStyles has run. It is paired with a null check on s_px, so the styles are
        /// rebuilt if that texture is ever lost.
        /// </summary>
        private static bool s_init;
        /// <summary>
        /// Every Texture2D under any Resources folder, loaded once so the name-scan fallback in
        /// FindResourceTexture does not reload the set on every lookup.
        /// </summary>
        private static Texture2D[] s_allRes;

        // Stacked layout: each control column puts its label above the widget,
        // with a value field underneath.
        private const float LabelH = 18f;
        /// <summary>
        /// Height of the numeric field under each knob; together with LabelH and the knob size it
        /// fixes ColH, the height of every knob column.
        /// </summary>
        private const float ValueH = 15f;
        /// <summary>
        /// ColW adds this to each widget size, so neighbouring columns never touch even when
        /// SpreadStart's gap is zero.
        /// </summary>
        private const float ColPad = 8f;      // gap between adjacent columns

        /// <summary>
        /// Returns the panel the scene uses. An existing panel is retargeted only when a renderer
        /// is passed, and is always made visible. Otherwise a new GameObject is created with a
        /// panel pointing at the given renderer or the first JalsaVoRealtime found. A new panel is
        /// visible through its field initializer.
        /// </summary>
        public static TorsavanRealtimeRuntimePanel EnsureInScene(JalsaVoRealtime renderer = null)
        {
            var existing = FindFirstObjectByType<TorsavanRealtimeRuntimePanel>();
            if (existing != null)
            {
                if (renderer != null) existing.target = renderer;
                existing.visible = true;
                return existing;
            }
            var go = new GameObject("Torsavan Realtime Runtime Panel");
            var panel = go.AddComponent<TorsavanRealtimeRuntimePanel>();
            panel.target = renderer != null ? renderer : FindFirstObjectByType<JalsaVoRealtime>();
            return panel;
        }

        void OnEnable()
        {
            // Looks for a renderer on the same GameObject first, then searches the whole scene.
            if (target == null) target = GetComponent<JalsaVoRealtime>();
            if (target == null) target = FindFirstObjectByType<JalsaVoRealtime>();
        }

        void Update()
        {
            // Uses the legacy Input Manager. GetKeyDown is true only on the frame the key goes
            // down, so holding F10 toggles once.
            if (toggleKey != KeyCode.None && Input.GetKeyDown(toggleKey)) visible = !visible;
        }

        /// <summary>
        /// Unity calls OnGUI several times per frame, once per event (layout, repaint, mouse,
        /// keyboard). Every control is redrawn and every target field reassigned on each of those
        /// passes.
        /// </summary>
        void OnGUI()
        {
            if (!visible) return;
            InitStyles();
            // Retried on every pass so a renderer added after the panel is still found.
            if (target == null) target = FindFirstObjectByType<JalsaVoRealtime>();

            // Clamped before it is registered, so the rect handed to GameViewUiRects matches the
            // one drawn.
            windowRect = ClampWin(windowRect);
            GameViewEditor.GameViewUiRects.Register(this, windowRect);
            // GUI.depth orders this script's OnGUI output against the OnGUI of other scripts.
            GUI.depth = 10;
            // Chrome and dragging are handled before the content, so a title-bar MouseDown is
            // consumed before any control below can see it.
            DrawWindowChrome();

            // Content area with 8 px side margins that starts just under the 32 px title bar.
            // Example: the default 920x720 window gives an inner rect of 904x678.
            Rect inner = new Rect(windowRect.x + 8, windowRect.y + 34, windowRect.width - 16, windowRect.height - 42);
            GUI.BeginGroup(inner);
            // Keeps 16 px for the vertical scrollbar and never lets the content width fall below
            // 120.
            float viewW = Mathf.Max(120, inner.width - 16f);
            // The view scrolls over a fixed 1900 px content height, whatever the total height of
            // the drawn sections.
            _scroll = GUI.BeginScrollView(new Rect(0, 0, inner.width, inner.height),
                                          _scroll, new Rect(0, 0, viewW, 1900f));
            // Pen position in scroll-view coordinates; each helper draws at y and moves it down by
            // what it used.
            float y = 6f;
            DrawInspector(ref y, viewW);
            GUI.EndScrollView();
            GUI.EndGroup();
        }

        // ---------------- Window chrome / drag ----------------

        void DrawWindowChrome()
        {
            // Window background first, then a darker title bar on top of its first 32 pixels.
            DrawRect(windowRect, new Color(0.12f, 0.12f, 0.14f, 1f));
            Rect titleBar = new Rect(windowRect.x, windowRect.y, windowRect.width, 32f);
            DrawRect(titleBar, new Color(0.08f, 0.08f, 0.10f, 1f));
            GUI.Label(new Rect(titleBar.x + 10, titleBar.y + 6, titleBar.width - 80, 20f), "JALSAVO REALTIME  ·  F10", s_header);
            Rect closeR = new Rect(windowRect.xMax - 28, windowRect.y + 6, 20f, 20f);
            // The close button is drawn before the drag test, and the drag test also excludes its
            // rect, so clicking X never starts a drag.
            if (GUI.Button(closeR, "X", s_btn)) visible = false;

            Event e = Event.current;
            if (e.type == EventType.MouseDown && titleBar.Contains(e.mousePosition) && !closeR.Contains(e.mousePosition))
            {
                _draggingWin = true;
                // Example: a window at (20,40) grabbed at (120,50) stores an offset of (100,10).
                // Dragging the cursor to (300,200) then places the window at (200,190).
                _dragOffset = e.mousePosition - new Vector2(windowRect.x, windowRect.y);
                e.Use();
            }
            if (_draggingWin && e.type == EventType.MouseDrag)
            {
                windowRect.position = e.mousePosition - _dragOffset;
                e.Use();
            }
            // Any MouseUp ends the drag, including one outside the window.
            if (e.type == EventType.MouseUp) _draggingWin = false;
        }

        // ---------------- Inspector ----------------

        void DrawInspector(ref float y, float w)
        {
            // Every control writes its result directly into the component's public fields on each
            // pass; there is no buffering or undo.
            JalsaVoRealtime VRP = target;
            if (VRP == null) { GUI.Label(new Rect(8, y, w, 24f), "No JalsaVoRealtime in scene.", s_label); return; }

            // The two buttons split the width with an 8 px gap between them.
            float half = (w - 8f) * 0.5f;
            if (GUI.Button(new Rect(0, y, half, 24f), "Refresh View", s_btn)) VRP.ForceRefresh();
            if (GUI.Button(new Rect(half + 8f, y, half, 24f), "Setup Scene Canvas UI", s_btn))
                VRP.SetupCanvasUI(forceRecreate: true);
            y += 30f;

            // ToggleRow draws the default-skin toggle and returns the new state.
            VRP.useLogo = ToggleRow(ref y, w, "Use Torsavan Logo", VRP.useLogo);

            const float rowSz = 72f;   // knob diameter; column = LabelH + knob + field
            const float smSz  = 64f;   // smaller knobs for parameters used less often

            // ---------------- CAMERA BASICS ----------------
            Section(ref y, w, "CAMERA BASICS", new Color(0.15f, 0.15f, 0.25f, 0.92f), 168f);
            float r1h = ColH(rowSz);
            {
                float gap;
                // Six columns: three 72 px knobs and three smaller 64 px ones. Example for w =
                // 600: widths 80,80,80,72,72,72 sum to 456, so the gap is (600-456)/5 = 28.8 px.
                float x = SpreadStart(w, out gap, ColW(rowSz), ColW(rowSz), ColW(rowSz), ColW(smSz), ColW(smSz), ColW(smSz));
                float rowY = y;

                // Focal length is not read from the component here. It is derived from the
                // camera's vertical FOV and written back only when the knob really moved, because
                // every write recomputes fieldOfView.
                float fl0 = GetFocalLength(VRP);
                float newFl = KnobCol(ref x, rowY, rowSz, gap, "ZOOM", fl0, 0f, 8f, 300f, 0.9f,
                                      "18, 24, 35, 50, 85, 100, 135", "Knobs/Knob", "Knobs/Knob 1");
                if (!Mathf.Approximately(newFl, fl0)) SetFocalLength(VRP, newFl);
                // Iris runs from 0.6 to 32 on a 0.2 exponent, which spreads the small f-numbers
                // over most of the knob's travel. Holding Shift while dragging snaps to the listed
                // stops.
                VRP.fStop = KnobCol(ref x, rowY, rowSz, gap, "IRIS", VRP.fStop, 0.01f, 0.6f, 32f, 0.2f, "1.3, 1.4, 2, 4, 5.6, 8, 11, 16, 22 ", "Knobs/Knob", "Knobs/Knob 1");
                // The knob's result is floored at 0.02 before it is stored.
                VRP.focusDistance = Mathf.Max(0.02f, KnobCol(ref x, rowY, rowSz, gap, "FOCUS", VRP.focusDistance, 0f, 0.11f, 100f, 0.2f, null, "Knobs/Knob", "Knobs/Knob 1"));
                // Two toggles share one column and are centred vertically against the 105 px
                // height of the knob row.
                ToggleStack(ref x, rowY, r1h, smSz, gap, "Foc. Grad.", ref VRP.focusTest, "Foc. peak", ref VRP.focusAssist);
                ToggleStack(ref x, rowY, r1h, smSz, gap, "Zebra", ref VRP.zebras, "WYSIWYG", ref VRP.wysiwyg);
                // The last column passes a zero gap because nothing follows it in the row.
                VRP.shutterAngle = KnobCol(ref x, rowY, smSz, 0f, "Shutter", VRP.shutterAngle, 1f, 0f, 360f, 1f, "180", "Knobs/Knob", "Knobs/Knob 1");
            }
            // r1h is ColH(72) = 18 + 72 + 15 = 105, plus 6 px before the next row.
            y += r1h + 6f;

            // Without auto focus the focus transform is listed, and the speed knob only
            // shows when one is set; with auto focus the speed knob is always shown.
            VRP.useAutoFocus = ToggleRow(ref y, w, "Use Auto Focus", VRP.useAutoFocus);
            // Manual focus shows the focus transform's name; the speed knob is drawn only when a
            // transform is set, and the pen moves past it only in that case.
            if (!VRP.useAutoFocus)
            {
                GUI.Label(new Rect(0f, y, w, LabelH),
                    "Focus on Transform: " + (VRP.focusTransform ? VRP.focusTransform.name : "(None)"), s_label);
                y += 20f;
                if (VRP.focusTransform != null)
                {
                    float xx = 0f;
                    VRP.focusSpeed = KnobCol(ref xx, y, 58, 0f, "Focus Speed", VRP.focusSpeed, 0.001f, 0.0001f, 1.0f, 2.5f, null, "Knobs/Knob", "Knobs/Knob 1");
                    // ColH(58) is 18 + 58 + 15 = 91 px.
                    y += ColH(58) + 6f; // move past the speed knob/label
                }
            }
            else
            {
                float xx = 0f;
                // With auto focus on, the speed knob is always drawn at the left edge.
                VRP.focusSpeed = KnobCol(ref xx, y, 58, 0f, "Focus Speed", VRP.focusSpeed, 0.001f, 0.0001f, 1.0f, 2.5f, null, "Knobs/Knob", "Knobs/Knob 1");
                y += ColH(58) + 6f;
            }

            // ---------------- OPTICS MODELLING ----------------
            Section(ref y, w, "OPTICS MODELLING", new Color(0.12f, 0.22f, 0.15f, 0.92f), 200f);
            // EnumStepper returns an index into Enum.GetNames, and that index is cast straight to
            // the enum, so this relies on FilmSize values running 0,1,2,... in name order.
            VRP.enumFilmSize = (JalsaVoRealtime.FilmSize)EnumStepper(ref y, w, "Sensor Size",
                (int)VRP.enumFilmSize, Enum.GetNames(typeof(JalsaVoRealtime.FilmSize)));
            // OldEnumFilmSize is updated right after LoadFilmSize, so the load runs once per
            // change instead of on every pass.
            if (VRP.enumFilmSize != VRP.OldEnumFilmSize) { VRP.LoadFilmSize(); VRP.OldEnumFilmSize = VRP.enumFilmSize; }
            if (VRP.enumFilmSize == JalsaVoRealtime.FilmSize.Custom)
            {
                GUI.Label(new Rect(0, y, 160, LabelH), "Custom sensor size", s_label);
                float cfs;
                // Shown with up to three decimals in invariant culture so the text round-trips
                // through TryParse.
                string tmpSize = GUI.TextField(new Rect(170, y, 80, LabelH), VRP.customFilmSize.ToString("0.###", CultureInfo.InvariantCulture), s_value);
                // Text that does not parse leaves the size unchanged; each pass on which it parses
                // stores the size and calls LoadFilmSize.
                if (float.TryParse(tmpSize, NumberStyles.Float, CultureInfo.InvariantCulture, out cfs)) { VRP.customFilmSize = cfs; VRP.LoadFilmSize(); }
                y += 22f;
            }

            {
                float gap;
                // Six equal 58 px knobs, each in a 66 px column.
                float x = SpreadStart(w, out gap, ColW(58), ColW(58), ColW(58), ColW(58), ColW(58), ColW(58));
                float rowY = y;
                VRP.anamorphicRatio = KnobCol(ref x, rowY, 58, gap, "Anamorph", VRP.anamorphicRatio, 0.01f, 0.5f, 1f, 1f, null, "Knobs/Knob", "Knobs/Knob 1");
                VRP.tiltShift = KnobCol(ref x, rowY, 58, gap, "Tilt Shift", VRP.tiltShift, 0.1f, 1f, 6f, 1.4f, null, "Knobs/Knob", "Knobs/Knob 1");
                // The knob works on a float; rounding gives a whole blade count between 5 and 9.
                VRP.bokehBlades = Mathf.RoundToInt(KnobCol(ref x, rowY, 58, gap, "Blade N.", VRP.bokehBlades, 1f, 5f, 9f, 1f, null, "Knobs/Knob", "Knobs/Knob 1"));
                VRP.bladeCurvature = KnobCol(ref x, rowY, 58, gap, "Sharp", VRP.bladeCurvature, 0.01f, 0f, 1f, 1.5f, null, "Knobs/Knob", "Knobs/Knob 1");
                VRP.bokehFill = KnobCol(ref x, rowY, 58, gap, "Fill", VRP.bokehFill, 0.01f, 0f, 1f, 1f, null, "Knobs/Knob", "Knobs/Knob 1");
                VRP.vignette = KnobCol(ref x, rowY, 58, 0f, "Vign.", VRP.vignette, 0.01f, 0f, 5f, 1f, null, "Knobs/Knob", "Knobs/Knob 1");
            }
            y += ColH(58) + 6f;

            // ---------------- FILM STOCK AND TRANSFER ----------------
            Section(ref y, w, "FILM STOCK AND TRANSFER", new Color(0.22f, 0.08f, 0.5f, 0.92f), 280f);
            VRP.filmResponseType = (JalsaVoRealtime.FilmResponseType)EnumStepper(ref y, w, "Film Response Type",
                (int)VRP.filmResponseType, Enum.GetNames(typeof(JalsaVoRealtime.FilmResponseType)));
            // The LUT's name is shown only for CustomLUT; the asset itself cannot be changed here.
            if (VRP.filmResponseType == JalsaVoRealtime.FilmResponseType.CustomLUT)
            {
                GUI.Label(new Rect(0, y, w, LabelH), "Custom LUT: " + (VRP.customLUT ? VRP.customLUT.name : "(None)"), s_label);
                y += 20f;
            }
            // Same pattern as the film size: LoadLUT runs once when the type changes, then the old
            // value catches up.
            if (VRP.filmResponseType != VRP.oldFilmResponseType) { VRP.LoadLUT(); VRP.oldFilmResponseType = VRP.filmResponseType; }

            // Film knobs use 64 px, between the main and the small sizes.
            const float filmSz = 64f;
            {
                float gap;
                float x = SpreadStart(w, out gap, ColW(filmSz), ColW(filmSz), ColW(filmSz), ColW(filmSz), ColW(filmSz), ColW(filmSz));
                float rowY = y;
                VRP.filmResponseInfluence = KnobCol(ref x, rowY, filmSz, gap, "Film Col.", VRP.filmResponseInfluence, 0.01f, 0f, 1f, 1f, null, "Knobs/Knob", "Knobs/Knob 1");
                VRP.exposure = KnobCol(ref x, rowY, filmSz, gap, "Gain", VRP.exposure, 0.05f, 0f, 10f, 0.2f, "1", "Knobs/Knob", "Knobs/Knob 1");
                VRP.gamma = KnobCol(ref x, rowY, filmSz, gap, "Gamma", VRP.gamma, 0f, 0f, 2f, 1f, "1", "Knobs/Knob", "Knobs/Knob 2");
                // White balance and tint are centred on 0 with a range of -1..1, so 0 sits at the
                // top of the knob's arc; their snap lists hold just that centre.
                VRP.whiteBallance = KnobCol(ref x, rowY, filmSz, gap, "WB", VRP.whiteBallance, 0.01f, -1f, 1f, 1f, "0", "Knobs/Knob", "Knobs/Knob WB");
                VRP.filmTint = KnobCol(ref x, rowY, filmSz, gap, "Tint", VRP.filmTint, 0.01f, -1f, 1f, 1f, "0", "Knobs/Knob", "Knobs/KnobTint");
                VRP.saturation = KnobCol(ref x, rowY, filmSz, 0f, "Sat.", VRP.saturation, 0.01f, 0f, 2f, 1.2f, "1", "Knobs/Knob", "Knobs/KnobSaturation");
            }
            y += ColH(filmSz) + 4f;

            {
                float gap;
                float x = SpreadStart(w, out gap, ColW(58), ColW(58), ColW(58), ColW(58), ColW(58));
                float rowY = y;
                // This knob's range is -0.5..0, so the stored noise value is never positive.
                VRP.noise = KnobCol(ref x, rowY, 58, gap, "Film Emul.", VRP.noise, 0.01f, -0.5f, 0f, 1f, null, "Knobs/Knob", "Knobs/Knob 1");
                VRP.sharpen = KnobCol(ref x, rowY, 58, gap, "Sharp", VRP.sharpen, 0.1f, 0f, 20f, 0.2f, null, "Knobs/Knob", "Knobs/Knob 1");
                VRP.sharpenRadius = KnobCol(ref x, rowY, 58, gap, "Sharp Rad.", VRP.sharpenRadius, 0.1f, 0f, 20f, 0.2f, "1", "Knobs/Knob", "Knobs/Knob 1");
                VRP.sharpenThreshold = KnobCol(ref x, rowY, 58, gap, "Sharp Thrsh.", VRP.sharpenThreshold, 0.01f, 0f, 1f, 0.2f, null, "Knobs/Knob", "Knobs/Knob 1");
                VRP.letterbox = KnobCol(ref x, rowY, 58, 0f, "Letterbox", VRP.letterbox, 0.01f, 0f, 1f, 1f, null, "Knobs/Knob", "Knobs/Knob 1");
            }
            y += ColH(58) + 6f;

            GUI.Label(new Rect(8, y, w, LabelH),
                "Film Transfer Style: " + (VRP.filmTransferStyle ? VRP.filmTransferStyle.name : "(None)"), s_label);
            y += 22f;

            // ---------------- RENDER QUALITY SETTINGS ----------------
            Section(ref y, w, "RENDER QUALITY SETTINGS", new Color(0.12f, 0.25f, 0.28f, 0.92f), 150f);
            {
                float gap;
                float x = SpreadStart(w, out gap, ColW(58), ColW(58));
                float rowY = y;
                // The knob's float is rounded and then clamped to 1..200 so the pass count is
                // always a positive whole number.
                VRP.previewPasses = Mathf.Clamp(Mathf.RoundToInt(KnobCol(ref x, rowY, 58, gap, "Prev.Samp", VRP.previewPasses, 1, 1, 200, 0.4f, "70, 140", "Knobs/Knob", "Knobs/Knob 1")), 1, 200);
                // Shift-drag snaps the throttle to quarter steps.
                VRP.previewBallance = KnobCol(ref x, rowY, 58, 0f, "Throttle", VRP.previewBallance, 0.01f, 0f, 1f, 1f, "0.25, 0.5, 0.75", "Knobs/Knob", "Knobs/Knob 2");
            }
            y += ColH(58) + 6f;

            // ---------------- ADVANCED RENDER SETTINGS ----------------
            Section(ref y, w, "ADVANCED RENDER SETTINGS", new Color(0.22f, 0.15f, 0.32f, 0.92f), 240f);
            const float advSz = 58f;
            r1h = ColH(advSz);
            {
                float gap;
                // The first column is 64 px wide for the stacked Super Sample and Denoise toggles;
                // the four knobs that follow are 58 px.
                float x = SpreadStart(w, out gap, ColW(64f), ColW(advSz), ColW(advSz), ColW(advSz), ColW(advSz));
                float rowY = y;
                ToggleStack(ref x, rowY, r1h, 64f, gap, "SS Sampl.", ref VRP.sampleReconstruction, "Denoise", ref VRP.useDenoiser);
                VRP.denoiserNoise = KnobCol(ref x, rowY, advSz, gap, "Add Noise", VRP.denoiserNoise, 0.1f, 0f, 10f, 0.2f, "180", "Knobs/Knob", "Knobs/Knob 2");
                VRP.reconstructionChromaticAbberration = KnobCol(ref x, rowY, advSz, gap, "Abberr", VRP.reconstructionChromaticAbberration, 0.1f, -1f, 1f, 1f, "0", "Knobs/Knob", "Knobs/Knob 2");
                VRP.antiAliasing = KnobCol(ref x, rowY, advSz, gap, "AA Bias", VRP.antiAliasing, 0.01f, 0f, 2f, 1f, "1", "Knobs/Knob", "Knobs/Knob 2");
                // Super sample runs from 0.5 to 2, with Shift snapping to 1 or 2.
                VRP.superSample = KnobCol(ref x, rowY, advSz, 0f, "SSample", VRP.superSample, 0.05f, 0.5f, 2f, 1f, "1, 2", "Knobs/Knob", "Knobs/Knob 2");
            }
            y += ColH(advSz) + 6f;

            // The denoiser settings appear only while the denoiser is on, so the LENS STREAKS
            // section moves up by two rows when it is off.
            if (VRP.useDenoiser)
            {
                string[] dnames = Enum.GetNames(typeof(DenoiserType));
                // The current value is located by name. IndexOf gives -1 for an unknown name,
                // which is lifted to 0 so the stepper still has a valid starting index.
                int didx = Mathf.Max(0, Array.IndexOf(dnames, VRP.denoiserType.ToString()));
                didx = EnumStepper(ref y, w, "Denoiser Type", didx, dnames);
                // The stepped index is clamped and the name is parsed back into the enum, so this
                // mapping does not depend on the enum's numeric values.
                if (Enum.TryParse(dnames[Mathf.Clamp(didx, 0, dnames.Length - 1)], out DenoiserType dt)) VRP.denoiserType = dt;
                string[] hnames = Enum.GetNames(typeof(DenoiserBase.FilterHint));
                int hidx = Mathf.Max(0, Array.IndexOf(hnames, VRP.filterHint.ToString()));
                hidx = EnumStepper(ref y, w, "Filter Hint", hidx, hnames);
                if (Enum.TryParse(hnames[Mathf.Clamp(hidx, 0, hnames.Length - 1)], out DenoiserBase.FilterHint fh)) VRP.filterHint = fh;
            }

            // ---------------- LENS STREAKS ----------------
            Section(ref y, w, "LENS STREAKS", new Color(0.18f, 0.12f, 0.08f, 0.92f), 160f);
            const float strkSz = 58f;
            {
                float x;
                float gap;
                // The row is spread only while intensity is above 0.01; below that only the
                // intensity knob is drawn, at the left edge with no gap.
                if (VRP.streakIntensity > 0.01f) x = SpreadStart(w, out gap, ColW(58), ColW(58), ColW(58), ColW(58), ColW(58));
                else { gap = 0f; x = 0f; }
                float rowY = y;
                VRP.streakIntensity = KnobCol(ref x, rowY, 58, gap, "Intensity", VRP.streakIntensity, 0f, 0f, 10f, 0.2f, "1", "Knobs/Knob", "Knobs/Knob 1");
                if (VRP.streakIntensity > 0.01f)
                {
                    VRP.streakThreshold = KnobCol(ref x, rowY, 58, gap, "Thresh.", VRP.streakThreshold, 0.05f, 0f, 5f, 0.2f, "1", "Knobs/Knob", "Knobs/Knob 2");
                    VRP.streakAngle = KnobCol(ref x, rowY, 58, gap, "Rotation", VRP.streakAngle, 1f, 0f, 360f, 0.2f, "180", "Knobs/Knob", "Knobs/Knob 2");
                    // Sides is stored as an int, rounded from a knob that runs 0..680 and snaps to
                    // 360.
                    VRP.streakSidesD = Mathf.RoundToInt(KnobCol(ref x, rowY, 58, gap, "Sides", VRP.streakSidesD, 1f, 0f, 680f, 1f, "360", "Knobs/Knob", "Knobs/Knob 2"));
                    VRP.streakSoftness = KnobCol(ref x, rowY, 58, 0f, "Sharp", VRP.streakSoftness, 0.01f, 0f, 1f, 0.5f, null, "Knobs/Knob", "Knobs/Knob 2");
                }
            }
            // Advances by one 58 px column height plus a 10 px bottom margin.
            y += ColH(strkSz) + 10f;
        }

        // ---------------- Stacked control primitives ----------------
        // These keep the label above a fixed cell. SpreadStart() shares the real
        // content width across unequal columns, so range controls get the room
        // they need without overlapping neighbouring elements.

        static float ColW(float size) => size + ColPad;
        /// <summary>
        /// Example: ColW(72) = 80 and ColH(72) = 18 + 72 + 15 = 105.
        /// </summary>
        static float ColH(float size) => LabelH + size + ValueH;

        static float SpreadStart(float areaW, out float gap, params float[] colWs)
        {
            // Sums the column widths; the leftover width is shared equally between the gaps.
            float total = 0f;
            for (int i = 0; i < colWs.Length; i++) total += colWs[i];
            // One column gets no gap. When the columns are wider than the area the gap is 0 and
            // the row runs past the right edge. The start x returned is always 0.
            gap = colWs.Length > 1 ? Mathf.Max(0f, (areaW - total) / (colWs.Length - 1)) : 0f;
            return 0f;
        }

        // A labelled knob cell that advances the pen across an already-spread row.
        static float KnobCol(ref float x, float y, float size, float gapAfter, string label, float value,
                             float snap, float min, float max, float curve, string snaps, string knobPath, string bgPath)
        {
            // The cell starts at the pen, and the pen then moves right by the cell width plus the
            // gap, so consecutive calls lay the row out left to right.
            Rect r = new Rect(x, y, ColW(size), ColH(size));
            x += ColW(size) + gapAfter;
            return Knob(r, size, label, value, snap, min, max, curve, snaps, knobPath, bgPath);
        }

        // A labelled toggle column that advances the pen across an already-spread row.
        static void ToggleStack(ref float x, float y, float rowH, float size, float gapAfter, string a, ref bool va, string b, ref bool vb)
        {
            // Each toggle takes a label line plus a pill, and two of them are stacked. Example: a
            // 64 px column with a 200x80 pill gives a 25.6 px pill, a 43.6 px widget and an 87.2
            // px pair; in a 105 px row the pair starts 8.9 px down.
            float colW = ColW(size);
            float widgetH = ToggleHeight(size) + LabelH;
            float rowHeight = widgetH * 2f;
            float top = y + Mathf.Max(0f, (rowH - rowHeight) * 0.5f);
            va = Toggle(new Rect(x, top, colW, widgetH), size, a, va);
            vb = Toggle(new Rect(x, top + widgetH, colW, widgetH), size, b, vb);
            x += colW + gapAfter;
        }

        // On/Off toggle images are horizontal pills. Keep a uniform width (the diameter)
        // and derive height from the asset ratio.
        static float ToggleHeight(float size)
        {
            // When the on-pill asset is missing, Tex returns the knob texture, so the height ratio
            // is taken from s_on instead. A procedural 200x80 pill gives 0.4, the same as the
            // last-resort ratio.
            Texture2D wide = Tex("Toggles/OnSmall");
            if (wide == s_knob) wide = s_on;
            if (wide != null && wide.width > 0) return size * (wide.height / (float)wide.width);
            return size * 0.40f;
        }

        /// <summary>
        /// Draws a labelled rotary knob with a numeric field under it and returns the possibly
        /// edited value. Values map onto a 300-degree sweep, and the curve exponent bends that
        /// mapping.
        /// </summary>
        static float Knob(Rect r, float size, string label, float value, float snap, float min, float max,
                          float curve, string snaps, string knobPath, string bgPath)
        {
            if (curve <= 0.0001f) curve = 1f;   // guard: a zero exponent collapses the knob to one end

            GUI.Label(new Rect(r.x, r.y, r.width, LabelH), label, s_label);
            // Centre the knob directly under its label and draw the value as a field.
            float centredX = r.x + (r.width - size) * 0.5f;
            Rect kr = new Rect(centredX, r.y + LabelH, size, size);
            // A non-rotating backplate is drawn under the spinning knob.
            Texture2D bg = Tex(bgPath, true);
            Texture2D kn = Tex(knobPath, false);
            DrawTexAlpha(kr, bg);
            // Maps the value to 0..1 and raises it to the curve exponent. Example for ZOOM
            // (8..300, curve 0.9) at 50 mm: InverseLerp gives 42/292 ≈ 0.144, and the power gives
            // ≈ 0.175.
            float curvedPercentage = Mathf.Pow(Mathf.Clamp01(Mathf.InverseLerp(min, max, value)), curve);
            // The 0..1 position becomes a rotation from -150 to +150 degrees around the knob
            // centre; continuing the example, 0.175 gives about -97.6 degrees.
            float ang = Mathf.Lerp(-150f, 150f, curvedPercentage);
            Matrix4x4 oldMat = GUI.matrix;
            // RotateAroundPivot changes GUI.matrix, which is saved before and restored after, so
            // only the knob cap turns while the backplate and later controls stay upright.
            GUIUtility.RotateAroundPivot(ang, kr.center);
            DrawTexAlpha(kr, kn);
            GUI.matrix = oldMat;

            // The id comes from the order of GetControlID calls in this pass; it identifies the
            // knob that holds hotControl while a drag lasts.
            int id = GUIUtility.GetControlID(FocusType.Passive, kr);
            Event e = Event.current;
            if (e.type == EventType.MouseDown && kr.Contains(e.mousePosition))
            {
                GUIUtility.hotControl = id; s_hot = id;
                Vector2 d = e.mousePosition - kr.center;
                // GUI y grows downward, so y is negated to get a counter-clockwise angle in
                // degrees, measured from the centre to the cursor.
                s_prevAngle = Mathf.Atan2(-d.y, d.x) * Mathf.Rad2Deg;
                s_lastCurved = curvedPercentage;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id)
            {
                Vector2 d = e.mousePosition - kr.center;
                float a = Mathf.Atan2(-d.y, d.x) * Mathf.Rad2Deg;
                // Uses previous minus current angle, so clockwise motion is positive and raises
                // the value. Differences are wrapped to ±180 so crossing the ±180 seam doesn't
                // jump a full turn.
                float diff = s_prevAngle - a;
                if (diff > 180f) diff -= 360f;
                if (diff < -180f) diff += 360f;
                // 300 degrees of cursor rotation covers the whole range. Example: a 30-degree
                // clockwise turn adds 0.1 to the curved position.
                float newCurved = Mathf.Clamp01(s_lastCurved + (diff / 300f));
                // The inverse exponent turns the curved position back into a linear fraction
                // before it is mapped into min..max.
                float newNonCurved = Mathf.Pow(newCurved, 1f / curve);
                value = Mathf.Lerp(min, max, newNonCurved);
                // Shift snaps to the nearest listed value.
                if (e.shift && !string.IsNullOrEmpty(snaps)) value = ClosestSnap(value, snaps);
                value = Mathf.Clamp(value, min, max);
                // Drag state stores the unsnapped curved position, so continued dragging builds on
                // the cursor's motion rather than on the snapped value.
                s_lastCurved = newCurved;
                s_prevAngle = a;
                GUI.changed = true;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                // Releasing the mouse hands hotControl back, which ends the drag for this knob.
                GUIUtility.hotControl = 0; e.Use();
            }

            // Formatted to at most two decimals with invariant culture, so a typed value only
            // counts when its text differs from this rendering.
            string sv = value.ToString("0.##", CultureInfo.InvariantCulture);
            // The field is 72% of the knob's width but never narrower than 48 px.
            float fieldW = Mathf.Max(48f, size * 0.72f);
            Rect fieldRect = new Rect(r.x + (r.width - fieldW) * 0.5f, kr.yMax, fieldW, ValueH);
            DrawRect(fieldRect, new Color(0.02f, 0.02f, 0.025f, 1f));
            DrawRect(new Rect(fieldRect.x + 1f, fieldRect.y + 1f, fieldRect.width - 2f, fieldRect.height - 2f),
                     new Color(0.05f, 0.05f, 0.06f, 1f));
            string typed = GUI.TextField(fieldRect, sv, s_value);
            // Text that does not parse is ignored; parsed text is clamped to the knob's range.
            if (typed != sv && float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                value = Mathf.Clamp(parsed, min, max);

            return value;
        }

        /// <summary>
        /// Draws a labelled image toggle and returns the flipped state when its pill is clicked.
        /// </summary>
        static bool Toggle(Rect r, float size, string label, bool value)
        {
            // Centre the toggle under its label at the image's natural aspect.
            GUI.Label(new Rect(r.x, r.y, r.width, LabelH), label, s_label);
            Texture2D tex = value ? Tex("Toggles/OnSmall") : Tex("Toggles/OffSmall");
            // When a named asset is missing (Tex hands back the knob), the preloaded or procedural
            // pill takes its place.
            if (tex == null || tex == s_knob) tex = value ? s_on : s_off;
            float drawW = size;
            float toggleH = ToggleHeight(size);
            Rect tr = new Rect(r.x + (r.width - drawW) * 0.5f, r.y + LabelH, drawW, toggleH);
            // An optional backplate under the pill; nothing is drawn when no Resources texture
            // matches.
            Texture2D bg = FindResourceTexture("Toggles/Bg");
            if (bg != null) DrawTexAlpha(tr, bg);
            DrawTexAlpha(tr, tex);
            Event e = Event.current;
            // The state flips on MouseDown inside the pill, and the event is used so nothing
            // beneath reacts.
            if (e.type == EventType.MouseDown && tr.Contains(e.mousePosition)) { value = !value; e.Use(); }
            return value;
        }

        static bool ToggleRow(ref float y, float w, string label, bool value)
        {
            // The leading spaces push the label away from the default-skin checkbox.
            value = GUI.Toggle(new Rect(0, y, w, 22), value, "  " + label);
            y += 24f;
            return value;
        }

        /// <summary>
        /// Draws a button of a little under half the width, indented 8 px, and moves the pen down
        /// 28 px.
        /// </summary>
        static bool ButtonRow(ref float y, float w, string label)
        {
            bool b = GUI.Button(new Rect(8, y, w * 0.48f, 24f), label, s_btn);
            y += 28f; return b;
        }

        /// <summary>
        /// Returns a clamped index stepped by the arrow buttons. Empty or null name lists return 0
        /// without drawing anything.
        /// </summary>
        static int EnumStepper(ref float y, float w, string label, int index, string[] names)
        {
            if (names == null || names.Length == 0) return 0;
            index = Mathf.Clamp(index, 0, names.Length - 1);
            GUI.Label(new Rect(8, y, 180, 20), label, s_label);
            // The steps wrap in both directions. Example with four names: "<" at index 0 gives (0
            // + 3) % 4 = 3, and ">" at index 3 gives 0.
            if (GUI.Button(new Rect(190, y, 24, 20), "<", s_btn)) index = (index + names.Length - 1) % names.Length;
            GUI.Label(new Rect(218, y, 220, 20), names[index], s_value);
            if (GUI.Button(new Rect(442, y, 24, 20), ">", s_btn)) index = (index + 1) % names.Length;
            y += 24;
            return index;
        }

        // Section header with a tinted bar spanning the available width.
        static void Section(ref float y, float w, string title, Color tint, float reserve)
        {
            // Draws the tinted bar inset 4 px on each side, with the title over it, then moves the
            // pen 26 px down.
            DrawRect(new Rect(4, y, w - 8f, 22f), tint);
            GUI.Label(new Rect(10, y + 2, w - 16f, LabelH), title, s_header);
            y += 26f;
        }

        // ---------------- Drawing helpers ----------------

        static void DrawRect(Rect r, Color c)
        {
            // Tints the white pixel through GUI.color and restores the colour so later controls
            // keep their own tint.
            Color prev = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, s_px);
            GUI.color = prev;
        }

        // Draw a texture untinted, preserving its own alpha.
        static void DrawTexAlpha(Rect r, Texture tex)
        {
            // Draws nothing for a null texture. GUI.color is forced to white and alpha blending is
            // on, so the art keeps its own colours and transparency.
            if (tex == null) return;
            Color prev = GUI.color; GUI.color = Color.white;
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(0, 0, 1, 1), true);
            GUI.color = prev;
        }

        /// <summary>
        /// Cache of resolved control textures by requested path, fallback results included;
        /// InitStyles clears it.
        /// </summary>
        static readonly Dictionary<string, Texture2D> s_tex = new Dictionary<string, Texture2D>();

        // Resolve a named control texture ("Toggles/OnSmall", "Knobs/Knob 1", ...)
        // via a cascade Resources search, caching per path. Falls back to the
        // knob or knob background texture when an asset is missing.
        static Texture2D Tex(string path, bool background = false)
        {
            // A cached entry is reused only while it is still non-null. A missing asset caches the
            // knob or backplate fallback, so the Resources search is not repeated for that path.
            if (string.IsNullOrEmpty(path)) return background ? s_knobBg : s_knob;
            if (s_tex.TryGetValue(path, out var cached) && cached != null) return cached;
            Texture2D found = FindResourceTexture(path);
            if (found == null) found = background ? s_knobBg : s_knob;
            s_tex[path] = found;
            return found;
        }

        // Cascade through every reasonable way to find a Resources texture by its
        // name, including ones nested into a sub-folder, with or without spaces.
        static Texture2D FindResourceTexture(string path)
        {
            // Returns null when nothing matches, so callers choose their own fallback.
            if (string.IsNullOrEmpty(path)) return null;
            // Example: "Knobs/Knob 1" gives the leaf "Knob 1", the collapsed path "Knobs/Knob1"
            // and the collapsed leaf "Knob1".
            string leaf = path.Contains("/") ? path.Substring(path.LastIndexOf('/') + 1) : path;
            string collapsed = path.Replace(" ", "");
            string collapsedLeaf = leaf.Replace(" ", "");
            // Common candidate aliases ("Knobs/Knob 1" vs "Knobs/Knob1", etc.)
            string[] candidates = { path, collapsed, path.Replace(" ", "_"),
                                    "Knobs/" + leaf, "Toggles/" + leaf,
                                    "Knobs/" + collapsedLeaf, "Toggles/" + collapsedLeaf,
                                    leaf, collapsedLeaf };
            foreach (string c in candidates)
            {
                // Resources.Load takes a path relative to a Resources folder, without an
                // extension, and returns null on a miss, so the candidates are simply tried in
                // order.
                var found = Resources.Load<Texture2D>(c);
                if (found != null) return found;
            }
            // Fall back to scanning every loaded texture by (collapsed) name.
            if (s_allRes == null) s_allRes = Resources.LoadAll<Texture2D>("");
            string want = collapsedLeaf.ToLowerInvariant();
            if (s_allRes != null)
            {
                for (int i = 0; i < s_allRes.Length; i++)
                {
                    var t = s_allRes[i];
                    if (t == null) continue;
                    // Asset names lose spaces and underscores and are lower-cased before they are
                    // compared with the collapsed, lower-cased leaf.
                    string n = t.name.Replace(" ", "").Replace("_", "").ToLowerInvariant();
                    if (n == want) return t;
                }
                // Loose contains-match as last resort.
                for (int i = 0; i < s_allRes.Length; i++)
                {
                    var t = s_allRes[i];
                    if (t == null) continue;
                    string n = t.name.Replace(" ", "").Replace("_", "").ToLowerInvariant();
                    // The first texture, in LoadAll order, whose normalised name contains the
                    // wanted name is returned.
                    if (n.EndsWith(want) || n.Contains(want)) return t;
                }
            }
            return null;
        }

        // Find the snapping value in a comma-separated list that is closest to v.
        static float ClosestSnap(float v, string snaps)
        {
            // Starts with v itself, so v comes back unchanged when no token parses.
            float best = v;
            float bestD = float.MaxValue;
            foreach (string tok in snaps.Split(','))
            {
                // Tokens are trimmed and parsed with invariant culture. Example: v = 47 against
                // "18, 24, 35, 50" returns 50, which is 3 away, against 35 at 12.
                if (float.TryParse(tok.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float s))
                {
                    float d = Mathf.Abs(s - v);
                    if (d < bestD) { bestD = d; best = s; }
                }
            }
            return best;
        }

        // ---------------- Styles / procedural art ----------------

        static void InitStyles()
        {
            // Runs once, and again only if s_px has become null.
            if (s_init && s_px != null) return;
            s_init = true;

            s_px = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            s_px.SetPixel(0, 0, Color.white); s_px.Apply();

            // Loaded before any lookups so FindResourceTexture can scan by name. Clearing s_tex
            // afterwards drops paths cached against the old set.
            s_allRes = Resources.LoadAll<Texture2D>("");
            s_tex.Clear();   // re-resolve control textures against the new resource set
            // The knob cap and backplate are looked up first, then the pills, each with an
            // alternate path before the procedural fallback below.
            s_knob   = FindResourceTexture("Knobs/Knob");
            s_knobBg = FindResourceTexture("Knobs/Knob 1");
            if (s_knobBg == null) s_knobBg = FindResourceTexture("Knobs/Knob1");
            s_on     = FindResourceTexture("Toggles/OnSmall");
            if (s_on == null) s_on = FindResourceTexture("Toggles/On");
            s_off    = FindResourceTexture("Toggles/OffSmall");
            if (s_off == null) s_off = FindResourceTexture("Toggles/Off");
            // Procedural fallbacks (anti-aliased knob, ring and pills) so the UI is
            // still usable even if the art assets are missing.
            if (s_knob   == null) s_knob   = MakeCap(128);
            // 128 px procedural art. The pills are 200x80, so ToggleHeight gives 0.4 of the width.
            if (s_knobBg == null) s_knobBg = MakeRing(128);   // dark narrow ring + tick dots
            if (s_on     == null) s_on     = MakePill(200, 80, new Color(0.82f, 0.16f, 0.12f, 1f));
            if (s_off    == null) s_off    = MakePill(200, 80, new Color(0.16f, 0.16f, 0.18f, 1f));

            // Labels are centred at 11 pt; headers are bold and left-aligned at 13 pt.
            s_label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 11,
                                                     normal = { textColor = new Color(0.90f, 0.90f, 0.92f) } };
            s_header = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontSize = 13, fontStyle = FontStyle.Bold,
                                                      normal = { textColor = new Color(0.95f, 0.93f, 0.86f) } };
            Texture2D field = MakeFieldBg();
            // The value field uses the dark plate texture in every state, so hovering or focusing
            // changes only the red text shade.
            s_value = new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleCenter, fontSize = 11,
                                                         border = new RectOffset(2, 2, 2, 2),
                                                         padding = new RectOffset(2, 2, 1, 1) };
            s_value.normal.textColor = new Color(0.90f, 0.15f, 0.12f);
            s_value.focused.textColor = new Color(0.95f, 0.22f, 0.16f);
            s_value.hover.textColor = new Color(0.90f, 0.15f, 0.12f);
            s_value.active.textColor = new Color(0.95f, 0.22f, 0.16f);
            s_value.normal.background = field;
            s_value.hover.background = field;
            s_value.focused.background = field;
            s_value.active.background = field;
            // Buttons keep the default skin apart from the font size.
            s_btn = new GUIStyle(GUI.skin.button) { fontSize = 11 };
        }

        // Dark readout plate with a one-pixel darker border, used by the value field.
        static Texture2D MakeFieldBg()
        {
            // A 16x16 fill with its outermost pixel ring darker. Point filtering and clamping keep
            // that one-pixel edge crisp when the texture is scaled.
            Texture2D t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            Color border = new Color(0.015f, 0.015f, 0.018f, 1f);
            Color fill = new Color(0.045f, 0.045f, 0.050f, 1f);
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                    t.SetPixel(x, y, (x == 0 || y == 0 || x == 15 || y == 15) ? border : fill);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Point;
            t.Apply();
            return t;
        }

        // Dark ring band with light tick dots, transparent in the centre.
        static Texture2D MakeRing(int s)
        {
            // The band runs from 34% to 48% of the size from the centre, with a transparent middle
            // where the knob sits.
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            float center = (s - 1) * 0.5f, outer = s * 0.48f, inner = s * 0.34f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float dx = x - center, dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = Color.clear;
                    if (dist <= outer && dist >= inner)
                    {
                        // The outermost pixel fades alpha by the distance to the outer radius for
                        // a soft edge.
                        float aa = dist > outer - 1f ? outer - dist : 1f;
                        c = new Color(0.22f, 0.22f, 0.24f, aa);   // dark anti-glare band
                        // light tick dots every 30 deg across the ring band
                        float ang = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;        // 0 = up
                        if (Mathf.Abs(ang) <= 150f)
                        {
                            // m is the distance from the nearest multiple of 30 degrees, counted
                            // from -150. Dots land on the eleven marks from -150 to +150, matching
                            // the knob's sweep, and each spans about 2.4 degrees on either side.
                            float m = Mathf.Abs(((ang + 150f) / 30f) - Mathf.Round((ang + 150f) / 30f));
                            if (m < 0.08f) c = new Color(0.55f, 0.55f, 0.50f, aa);
                        }
                    }
                    t.SetPixel(x, y, c);
                }
            }
            t.Apply();
            return t;
        }

        // Shaded anti-aliased disc with a red needle pointing up.
        static Texture2D MakeCap(int s)
        {
            // A disc with radius 42% of the size, shaded from lighter at the centre to darker at
            // the rim.
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            float center = (s - 1) * 0.5f;
            float r = s * 0.42f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float dx = x - center, dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = Color.clear;
                    if (dist <= r)
                    {
                        float t01 = dist / r;
                        float shade = Mathf.Lerp(0.45f, 0.18f, t01);
                        float aa = dist > r - 1.2f ? (r - dist) : 1f;
                        c = new Color(shade, shade * 0.97f, shade * 0.93f, aa);
                        float angle = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;      // 0 = up
                        // A red needle covers pixels within 8 degrees of straight up, between 55%
                        // and 92% of the radius, so it shows the knob's rotation.
                        bool onArc = Mathf.Abs(angle) < 8f && t01 > 0.55f && t01 < 0.92f;
                        if (onArc) c = new Color(0.95f, 0.18f, 0.14f, aa);      // red needle
                    }
                    t.SetPixel(x, y, c);
                }
            }
            t.Apply();
            return t;
        }

        // Filled horizontal rounded pill, anti-aliased, with the given fill color.
        static Texture2D MakePill(int w, int h, Color fill)
        {
            // A pill whose ends are half-circles of radius h/2.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            float r = h * 0.5f;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Clamping x to [r, w - r] measures distance to the pill's centre segment,
                    // giving a rectangle with round caps. Example: on a 200x80 pill, x = 10 is
                    // measured from (40,40), while x = 100 is measured straight down its own
                    // column.
                    float cx = Mathf.Clamp(x, r, w - r);
                    float cy = h * 0.5f;
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy));
                    Color c = dist <= r ? new Color(fill.r, fill.g, fill.b, dist > r - 1.2f ? (r - dist) : 1f) : Color.clear;
                    t.SetPixel(x, y, c);
                }
            }
            t.Apply();
            t.name = "TorsavanPill";
            return t;
        }

        // Centre-dot indicator (single round dot).
        static Texture2D MakeDot(int s, Color on)
        {
            // Draws a filled, anti-aliased round dot of radius 38% of the size in the given
            // colour.
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            float center = (s - 1) * 0.5f;
            float rr = s * 0.38f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                    t.SetPixel(x, y, dist <= rr ? new Color(on.r, on.g, on.b, dist > rr - 1f ? (rr - dist) : 1f) : Color.clear);
                }
            t.Apply();
            return t;
        }

        /// <summary>
        /// The left edge stays between 0 and 80 px from the screen's right side, and the top
        /// between 0 and 40 px from the bottom, so part of the window and its title bar stays
        /// reachable.
        /// </summary>
        static Rect ClampWin(Rect r)
        {
            r.x = Mathf.Clamp(r.x, 0, Screen.width - 80);
            r.y = Mathf.Clamp(r.y, 0, Screen.height - 40);
            return r;
        }

        // ---------------- Optical math (GUI-free) ----------------

        static float GetFocalLength(JalsaVoRealtime VRP)
        {
            // A missing film size is first reloaded from the component and then defaults to 35.
            if (VRP.filmSize <= 0f)
            {
                VRP.LoadFilmSize();
                if (VRP.filmSize <= 0f) VRP.filmSize = 35f;  // last-resort sane default
            }
            Camera sc = VRP.cam != null ? VRP.cam : VRP.GetComponent<Camera>();
            float aspect = sc != null && sc.aspect > 0.001f ? sc.aspect : (16f / 9f);
            // filmSize is divided by the aspect to get the sensor height that matches the vertical
            // FOV.
            float filmH = VRP.filmSize / aspect;
            // Half the vertical FOV in radians, kept between 0.001 and just under a right angle so
            // the tangent stays finite and positive.
            float vRad = Mathf.Clamp((sc != null ? sc.fieldOfView : 60f) * Mathf.Deg2Rad / 2f, 0.001f, 1.5676548f);
            // Pinhole relation f = (h/2) / tan(fov/2). Example: a 35 sensor at 16:9 is 19.69 high,
            // and at 60 degrees FOV this gives about 17.05.
            float fl = (filmH / 2f) / Mathf.Tan(vRad);
            // NaN or results under 0.1 come back as 50.
            return (float.IsNaN(fl) || fl < 0.1f) ? 50f : fl;
        }

        /// <summary>
        /// Inverse of GetFocalLength; it returns without writing when there is no camera or the
        /// length is at most 0.1.
        /// </summary>
        static void SetFocalLength(JalsaVoRealtime VRP, float fl)
        {
            Camera sc = VRP.cam != null ? VRP.cam : VRP.GetComponent<Camera>();
            if (sc == null || fl <= 0.1f) return;
            float aspect = sc.aspect > 0.001f ? sc.aspect : (16f / 9f);
            float filmH = VRP.filmSize / aspect;
            // Example: 50 with a 19.69 sensor height gives 2·atan(9.84/50) ≈ 22.3 degrees. Results
            // outside 0.1..179.9 degrees are not written.
            float fov = 2f * Mathf.Atan((filmH / 2f) / fl) * Mathf.Rad2Deg;
            if (fov > 0.1f && fov < 179.9f) sc.fieldOfView = fov;
        }
    }
}
