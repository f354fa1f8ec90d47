/*
 * Runs the leaf outline editor. While editing, Update reads keys and then the pointer. Press
 * hit-tests in a fixed order: handle tips of the selected dot, then twig diamonds, then dots, then
 * the sampled line. A hit starts a drag through Begin, which opens an edit on the controller. Drag
 * moves the grabbed item in photo units each frame, and EndDrag commits the edit or cancels it.
 * Hit tests project photo points to screen pixels through ToScreen. pressOwned drives LockCamera,
 * and ClaimsPress is registered with the orbit camera so the camera can tell which presses belong
 * to this tool.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace JalnoNor.Leaf
{
    /// <summary>
    /// Edit Outline: the leaf's dots on its middle plane. A press on a handle tip of the selected
    /// dot bends the curve; on a twig diamond moves (round) or aims (pointed) the twig; on a dot
    /// selects and drags it (a double click switches sharp / soft corner); on the line inserts a
    /// dot; elsewhere drops the selection. Delete removes the selected dot, H gives it back its
    /// automatic handles, Enter stamps, Esc drops the selection. Each drag is one undo step.
    /// </summary>
    public class LeafOutlineTool : MonoBehaviour
    {
        /// <summary>
        /// None means no drag is running; each other kind tells Drag which item the cursor moves.
        /// </summary>
        public enum DragKind { None, Dot, HandleIn, HandleOut, TwigBase, TwigTip }

        public LeafController controller;
        public AppManager appManager;
        public Camera viewCamera;
        public PaintEngine paintEngine;
        public OrbitCamera orbitCamera;
        public PaintInputBlocker paintInputBlocker;
        public UIDocument uiDocument;
        public StatusBarController statusBar;
        public LeafOutlineOverlay overlay;

        public bool editing;
        /// <summary>
        /// -1 means nothing is selected. Inserts and removals shift indices, so every use checks
        /// the index against the outline's Count first.
        /// </summary>
        public int selectedDot = -1;
        public DragKind dragKind = DragKind.None;
        /// <summary>
        /// True while the current button press started on something this tool picked; Update turns
        /// it into the camera lock every frame.
        /// </summary>
        public bool pressOwned;

        /// <summary>
        /// Pick radii are in screen pixels. Dots, handles and twig compare squared distances, while
        /// the curve compares plain distance.
        /// </summary>
        public float dotPickPx = 10f;
        public float handlePickPx = 9f;
        public float curvePickPx = 7f;
        public float twigPickPx = 10f;
        /// <summary>
        /// Seconds of unscaled time allowed between two presses on the same dot for a double click.
        /// </summary>
        public float doubleClickTime = 0.4f;
        /// <summary>Fewest dots an outline keeps.</summary>
        public int minDots = 3;

        /// <summary>
        /// Keeps ClaimsPress from being registered twice. It is not removed when editing turns off;
        /// ClaimsPress itself answers false then.
        /// </summary>
        bool claimAdded;
        bool cameraLocked;
        bool dragMoved;
        /// <summary>
        /// Offset from the cursor's photo point to the grabbed item at press time, so the item
        /// keeps its distance from the cursor instead of jumping onto it.
        /// </summary>
        Vector2 dragGrab;
        /// <summary>
        /// Starts far in the past so the very first press can never count as a double click.
        /// </summary>
        float lastPressTime = -10f;
        int lastPressDot = -1;

        public Camera Cam()
        {
            // Falls back to the main camera once and caches it.
            if (viewCamera == null) viewCamera = Camera.main;
            return viewCamera;
        }

        StrataShape Shape()
        {
            return controller != null ? controller.outline : null;
        }

        public void SetEditing(bool on)
        {
            // Editing cannot start without a loaded leaf; such a request quietly becomes a request
            // to turn off.
            if (on && (controller == null || !controller.IsLeafLoaded())) on = false;
            // Only real transitions run the side effects below.
            if (editing == on) return;
            editing = on;
            if (paintInputBlocker != null) paintInputBlocker.leafOutlineActive = on;
            if (on && !claimAdded && orbitCamera != null)
            {
                orbitCamera.AddHandleClaim(ClaimsPress);
                claimAdded = true;
            }
            if (overlay != null) overlay.SetShown(on);
            if (!on)
            {
                // A drag in flight is committed or cancelled before the selection and camera lock
                // are dropped.
                EndDrag();
                selectedDot = -1;
                LockCamera(false);
            }
            else Say("Leaf: drag the dots onto the leaf's edge, click the line to add one. Enter stamps.");
            if (controller != null && controller.window != null) controller.window.SyncEditButton();
        }

        /// <summary>Ends a drag in flight, recording it when it changed anything.</summary>
        public void EndDrag()
        {
            if (dragKind == DragKind.None) return;
            DragKind k = dragKind;
            dragKind = DragKind.None;
            if (controller == null) return;
            // A drag that changed nothing cancels its open edit, so no empty undo step is
            // recorded.
            if (!dragMoved) { controller.CancelEdit(); return; }
            dragMoved = false;
            // Both handle kinds fall through to the bend label.
            controller.CommitEdit(k == DragKind.Dot ? "Leaf move dot"
                : k == DragKind.TwigBase ? "Leaf move twig"
                : k == DragKind.TwigTip ? "Leaf aim twig" : "Leaf bend outline");
        }

        void Update()
        {
            if (!editing) return;
            // If the leaf unloads while editing, the tool switches itself off.
            if (controller == null || !controller.IsLeafLoaded()) { SetEditing(false); return; }
            // Dormant tools or a non-painting state only idle: drags end and the camera is freed,
            // but editing and the selection stay.
            if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Idle(); return; }
            if (appManager != null && appManager.currentState != AppManager.AppState.Painting) { Idle(); return; }
            if (Cam() == null || !PointerInput.HasDevice()) return;

            // Keys run first so Enter can end a running drag before pointer handling in the same
            // frame.
            Keys();
            Vector2 pos = PointerInput.Position();
            // While the camera rotates or recenters, new presses are ignored and a running drag is
            // ended.
            bool navBusy = orbitCamera != null
                && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
            bool magic = orbitCamera != null && orbitCamera.IsInMagicArea(pos);
            // Releasing the button always gives up ownership.
            if (!PointerInput.IsPressed()) pressOwned = false;

            // Only a fresh press off the UI, outside the magic area and without the nav modifier
            // reaches Press; its result decides whether the tool owns the press.
            if (PointerInput.WasPressedThisFrame() && !navBusy && !magic && !IsPointerOverUI(pos) && !PointerInput.NavModifierHeld())
                pressOwned = Press(pos);
            else if (PointerInput.IsPressed() && dragKind != DragKind.None)
            {
                if (navBusy) EndDrag();
                else Drag(pos);
            }
            else if (!PointerInput.IsPressed() && dragKind != DragKind.None)
                EndDrag();

            // The camera stays locked exactly while the tool owns the press.
            LockCamera(pressOwned);
            if (overlay != null) overlay.MarkDirty();
        }

        void Idle()
        {
            EndDrag();
            pressOwned = false;
            LockCamera(false);
        }

        void OnDisable()
        {
            // Frees the camera if the component is disabled while the lock is on.
            LockCamera(false);
        }

        /// <summary>Orbit camera claim: a press on a dot, a handle tip, a twig diamond or the line.</summary>
        public bool ClaimsPress(Vector2 screen)
        {
            if (!editing || controller == null || !controller.IsLeafLoaded()) return false;
            // With the nav modifier held, the press is left to the camera.
            if (PointerInput.NavModifierHeld()) return false;
            bool side;
            int span;
            // Mirrors the targets Press accepts. Handles only count with a selected dot because
            // HandleTips fails without one.
            return PickDot(screen) >= 0 || PickHandle(screen, out side) || PickTwig(screen) != DragKind.None
                || PickCurve(screen, out span);
        }

        bool Press(Vector2 pos)
        {
            StrataShape s = Shape();
            if (s == null) return false;
            // Unscaled time keeps double clicks working whatever the time scale is.
            float now = Time.unscaledTime;
            Vector2 pu;
            // pu is the cursor on the leaf plane in photo units. When the ray misses, grabs use a
            // zero offset and line insertion is skipped.
            bool onPlane = controller.ScreenToPhoto(Cam(), pos, out pu);

            bool outSide;
            // Handle tips are tested first because they lie near the selected dot and would
            // otherwise be taken by the dot pick.
            if (selectedDot >= 0 && PickHandle(pos, out outSide))
            {
                // Handle drags take no offset because Drag builds the handle straight from the
                // cursor.
                Begin(outSide ? DragKind.HandleOut : DragKind.HandleIn, Vector2.zero);
                return true;
            }

            DragKind twig = PickTwig(pos);
            if (twig != DragKind.None)
            {
                Vector2 at = twig == DragKind.TwigBase ? controller.twigBase : controller.TwigTip();
                // Example: a twig base at (0.5, 0.2) pressed at (0.48, 0.2) gives a grab of (0.02,
                // 0); the cursor at (0.6, 0.3) then puts the base at (0.62, 0.3).
                Begin(twig, onPlane ? at - pu : Vector2.zero);
                Say(twig == DragKind.TwigBase ? "Leaf: drag to move where the twig joins the leaf."
                                              : "Leaf: drag to aim the twig.");
                return true;
            }

            int di = PickDot(pos);
            if (di >= 0)
            {
                // Example with 0.4 s: presses on the same dot at 3.00 and 3.30 form a double
                // click, while presses at 3.00 and 3.50 do not.
                bool doubleClick = now - lastPressTime < doubleClickTime && lastPressDot == di;
                lastPressTime = now;
                lastPressDot = di;
                selectedDot = di;
                // The toggle is its own undo step and starts no drag. This press time is still
                // stored, so a third quick click switches the corner back.
                if (doubleClick)
                {
                    bool to = !s.IsHard(di);
                    controller.BeginEdit();
                    s.SetHard(di, to);
                    controller.CommitEdit(to ? "Leaf sharp corner" : "Leaf soft corner");
                    Say("Leaf: " + (to ? "sharp" : "soft") + " corner. Double click again to switch back.");
                    return true;
                }
                Begin(DragKind.Dot, onPlane ? s.points[di] - pu : Vector2.zero);
                Say("Leaf: drag the dot onto the edge. Double click = " + (s.IsHard(di) ? "soft" : "sharp")
                    + " corner, Delete removes it, H puts its handles back.");
                return true;
            }

            int span;
            if (onPlane && PickCurve(pos, out span))
            {
                controller.BeginEdit();
                // PickCurve reports the dot the hit segment starts from, so the new dot goes right
                // after it.
                int after = span + 1;
                s.InsertDot(after, pu);
                selectedDot = after;
                lastPressTime = now;
                lastPressDot = after;
                // The insert's edit stays open as a dot drag with dragMoved already true, so
                // release commits the insert and any move as one step.
                dragKind = DragKind.Dot;
                dragMoved = true;
                dragGrab = Vector2.zero;
                Say("Leaf: dot added - drag to place it.");
                return true;
            }

            // A press on nothing drops the selection and returns false, leaving the press to the
            // camera.
            selectedDot = -1;
            return false;
        }

        void Begin(DragKind kind, Vector2 grab)
        {
            // Each drag opens exactly one edit, which EndDrag closes.
            controller.BeginEdit();
            dragKind = kind;
            dragMoved = false;
            dragGrab = grab;
        }

        void Drag(Vector2 pos)
        {
            StrataShape s = Shape();
            Vector2 pu;
            // When the cursor is off the plane, this frame moves nothing but the drag goes on.
            if (s == null || !controller.ScreenToPhoto(Cam(), pos, out pu)) return;
            switch (dragKind)
            {
                case DragKind.TwigBase:
                    controller.MoveTwigBase(pu + dragGrab);
                    dragMoved = true;
                    return;
                case DragKind.TwigTip:
                    controller.AimTwig(pu + dragGrab);
                    dragMoved = true;
                    return;
            }
            // If the selected index no longer fits the outline, the drag kind is cleared and
            // nothing moves.
            if (selectedDot < 0 || selectedDot >= s.Count) { dragKind = DragKind.None; return; }
            int di = selectedDot;
            if (dragKind == DragKind.Dot)
            {
                Vector2 np = pu + dragGrab;
                // Only a real change counts, so clicking a dot without moving it cancels instead
                // of committing.
                if ((np - s.points[di]).sqrMagnitude > 1e-14f)
                {
                    s.points[di] = np;
                    s.Touch();
                    dragMoved = true;
                }
                return;
            }
            bool outSide = dragKind == DragKind.HandleOut;
            Vector2 inH, outH;
            bool hasIn, hasOut;
            // The current handles are read so the side not being dragged can be passed back
            // unchanged; the dragged side becomes the vector from the dot to the cursor.
            StrataCurve.AutoHandles(s, di, out inH, out outH, out hasIn, out hasOut);
            s.SetHandle(di, outSide, pu - s.points[di], outSide ? inH : outH);
            dragMoved = true;
        }

        void Keys()
        {
            Keyboard k = Keyboard.current;
            // Keys are ignored while a text field has focus, so typing cannot delete dots.
            if (k == null || TextFieldHasFocus()) return;
            StrataShape s = Shape();
            if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame)
            {
                // Any drag is finished first so Stamp sees the committed outline; its returned
                // message is shown.
                EndDrag();
                Say(controller.Stamp());
                return;
            }
            // Escape drops the selection; the check below then skips H and Delete.
            if (k.escapeKey.wasPressedThisFrame) selectedDot = -1;
            // H and Delete need a valid selection and no drag in flight.
            if (dragKind != DragKind.None || s == null || selectedDot < 0 || selectedDot >= s.Count) return;
            int di = selectedDot;
            // Only a dot with handles is reset, avoiding an empty undo step.
            if (k.hKey.wasPressedThisFrame && s.HasHandles(di))
            {
                controller.BeginEdit();
                s.ClearHandles(di);
                controller.CommitEdit("Leaf automatic handles");
                Say("Leaf: dot back on the automatic curve.");
            }
            if (k.deleteKey.wasPressedThisFrame || k.backspaceKey.wasPressedThisFrame)
            {
                // Example: with 3 dots and minDots 3, Delete is refused with a message.
                if (s.Count <= minDots)
                {
                    Say("Leaf: the outline keeps at least " + minDots + " dots.");
                    return;
                }
                controller.BeginEdit();
                s.RemoveDot(di);
                // The outline is marked closed again after the removal.
                s.closed = true;
                controller.CommitEdit("Leaf remove dot");
                selectedDot = -1;
                Say("Leaf: dot removed.");
            }
        }

        // ---------------------------------------------------------- hit test ---

        bool ToScreen(Vector2 pu, out Vector2 screen)
        {
            screen = Vector2.zero;
            if (Cam() == null || controller == null || controller.LeafTransform() == null) return false;
            // Photo units go to world space, then to screen; points with z <= 0 are behind the
            // camera and are rejected.
            Vector3 v = Cam().WorldToScreenPoint(controller.PhotoToWorld(pu));
            if (v.z <= 0f) return false;
            screen = new Vector2(v.x, v.y);
            return true;
        }

        int PickDot(Vector2 pos)
        {
            StrataShape s = Shape();
            if (s == null) return -1;
            // best starts at the squared radius and shrinks with each hit, so the nearest dot
            // wins. For example, with a radius of 10 the limit is 100, and dots at 6 px and 8 px
            // give 36 and 64, so the first wins. Exact ties go to the later index.
            float best = dotPickPx * dotPickPx;
            int hit = -1;
            for (int i = 0; i < s.Count; i++)
            {
                Vector2 sp;
                if (!ToScreen(s.points[i], out sp)) continue;
                float d = (sp - pos).sqrMagnitude;
                if (d <= best) { best = d; hit = i; }
            }
            return hit;
        }

        /// <summary>The selected dot's handle tips in photo units and which of them exist.</summary>
        public bool HandleTips(out Vector2 tipIn, out Vector2 tipOut, out bool hasIn, out bool hasOut)
        {
            tipIn = tipOut = Vector2.zero;
            hasIn = hasOut = false;
            StrataShape s = Shape();
            if (s == null || selectedDot < 0 || selectedDot >= s.Count) return false;
            Vector2 inH, outH;
            // Tips are the dot's position plus the handle vectors that AutoHandles reports, along
            // with which sides exist.
            StrataCurve.AutoHandles(s, selectedDot, out inH, out outH, out hasIn, out hasOut);
            tipIn = s.points[selectedDot] + inH;
            tipOut = s.points[selectedDot] + outH;
            return hasIn || hasOut;
        }

        bool PickHandle(Vector2 pos, out bool outSide)
        {
            outSide = false;
            Vector2 tipIn, tipOut, sp;
            bool hasIn, hasOut, any = false;
            if (!HandleTips(out tipIn, out tipOut, out hasIn, out hasOut)) return false;
            float best = handlePickPx * handlePickPx;
            // The out tip is tested first and tightens best; the in tip still wins an exact tie
            // because it also uses <=.
            if (hasOut && ToScreen(tipOut, out sp) && (sp - pos).sqrMagnitude <= best)
            {
                best = (sp - pos).sqrMagnitude;
                outSide = true;
                any = true;
            }
            if (hasIn && ToScreen(tipIn, out sp) && (sp - pos).sqrMagnitude <= best)
            {
                outSide = false;
                any = true;
            }
            return any;
        }

        DragKind PickTwig(Vector2 pos)
        {
            // Twig diamonds exist only while the twig setting is on.
            if (controller == null || controller.settings == null || !controller.settings.twig) return DragKind.None;
            Vector2 sp;
            float best = twigPickPx * twigPickPx;
            DragKind hit = DragKind.None;
            if (ToScreen(controller.twigBase, out sp) && (sp - pos).sqrMagnitude <= best)
            {
                best = (sp - pos).sqrMagnitude;
                hit = DragKind.TwigBase;
            }
            // Same tie rule as handles: the tip beats the base at equal distance.
            if (ToScreen(controller.TwigTip(), out sp) && (sp - pos).sqrMagnitude <= best) hit = DragKind.TwigTip;
            return hit;
        }

        /// <summary>The outline under the cursor; span is the dot the hit segment starts from.</summary>
        bool PickCurve(Vector2 pos, out int span)
        {
            span = -1;
            StrataShape s = Shape();
            if (s == null) return false;
            // Samples are in photo units; sampleSpan maps each sample to the dot its segment
            // starts from.
            var pts = StrataCurve.Sample(s);
            if (pts == null || pts.Count < 2) return false;
            // Plain pixel distance, because the segment test below uses magnitude rather than its
            // square.
            float best = curvePickPx;
            bool hit = false, havePrev = false;
            Vector2 prev = Vector2.zero;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector2 sp;
                bool ok = ToScreen(pts[i], out sp);
                // A segment counts only when both ends project, so a sample behind the camera
                // breaks the chain.
                if (ok && havePrev)
                {
                    float d = (StrataCurve.ClosestOnSegment(prev, sp, pos) - pos).magnitude;
                    if (d < best) { best = d; span = s.sampleSpan[i]; hit = true; }
                }
                prev = sp;
                havePrev = ok;
            }
            return hit;
        }

        // ------------------------------------------------------------ helpers ---

        void Say(string msg)
        {
            // Empty messages, such as an empty Stamp result, show nothing.
            if (string.IsNullOrEmpty(msg)) return;
            if (controller != null) controller.Say(msg);
            else if (statusBar != null) statusBar.SetStatus(msg);
        }

        void LockCamera(bool on)
        {
            // blockInput is written only when the lock actually changes.
            if (on == cameraLocked) return;
            cameraLocked = on;
            if (orbitCamera != null) orbitCamera.blockInput = on;
        }

        bool IsPointerOverUI(Vector2 screenPos)
        {
            if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
            IPanel panel = uiDocument.rootVisualElement.panel;
            if (panel == null) return false;
            // Screen input has its origin at the bottom left and the panel at the top left, so y
            // is flipped before the panel pick.
            Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
            // Any element under the point counts as UI.
            return panel.Pick(panelPos) != null;
        }

        bool TextFieldHasFocus()
        {
            if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
            FocusController fc = uiDocument.rootVisualElement.focusController;
            VisualElement focused = fc != null ? fc.focusedElement as VisualElement : null;
            // Parents are walked so that focus on an inner part of a TextField still counts.
            for (; focused != null; focused = focused.parent)
                if (focused is TextField) return true;
            return false;
        }
    }
}
