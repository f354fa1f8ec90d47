using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.Roller
{
    /// The crop overlay.
    ///
    /// The picture is shown whole, in its own proportions. On top of it sits the rectangle the
    /// roller actually uses, shaded outside it, and dragging inside that rectangle moves it while
    /// a corner (or the wheel) makes it bigger or smaller.
    ///
    /// The rectangle keeps the roller's own shape. Its left and right edges meet the ends of the
    /// roller, and its top and bottom edges meet round the back, which is why the region is shown
    /// and dragged as what it is - one opening - rather than as five numbers.
    public class RollerCropView : MonoBehaviour
    {
        public RollerController controller;
        public UIThemeController theme;

        /// The largest size the overlay may be, in screen points. The picture is fitted inside it
        /// and the overlay takes that shape, so a wide photo and a tall photo both fit the same
        /// space instead of one of them pushing the controls out of view.
        public float maxWidth = 396f;
        public float maxHeight = 270f;

        public float shownWidth = 396;
        public float shownHeight = 200;

        public float handleSize = 11f;      // how big a corner is, in points
        public float grabRadius = 14f;      // how near to a corner counts as grabbing it
        public float wheelStep = 0.06f;     // how much one wheel click changes the size
        public float dimAlpha = 0.62f;      // how dark the part the roller ignores is

        public VisualElement frame;
        public Image picture;
        public VisualElement area;
        public VisualElement dimTop, dimBottom, dimLeft, dimRight;
        public VisualElement[] handles;

        // what is being dragged
        public int dragMode;                // 0 none, 1 move, 2 resize
        public Vector2 grabOffset;          // where inside the rectangle the drag began

        RollerSettings S => controller != null ? controller.settings : null;

        public VisualElement Build()
        {
            frame = new VisualElement { name = "roller-crop-view" };
            frame.style.alignSelf = Align.Center;
            frame.style.marginTop = 6;
            frame.style.overflow = Overflow.Hidden;
            frame.style.backgroundColor = new Color(0.020f, 0.020f, 0.030f, 1f);
            frame.style.borderTopWidth = frame.style.borderBottomWidth = frame.style.borderLeftWidth = frame.style.borderRightWidth = 1;
            var line = new Color(0.149f, 0.169f, 0.204f, 1f);
            frame.style.borderTopColor = frame.style.borderBottomColor = frame.style.borderLeftColor = frame.style.borderRightColor = line;
            frame.tooltip = "The bright area is the part of the image the roller uses. Drag inside it to move it, drag a corner (or roll the wheel) to make it bigger or smaller. Its left and right edges are the two ends of the roller; its top and bottom edges meet round the back.";

            // The whole picture, stretched over the frame, which already has its shape.
            picture = new Image { scaleMode = ScaleMode.StretchToFill };
            picture.pickingMode = PickingMode.Ignore;
            Fill(picture);
            frame.Add(picture);

            // The parts the roller ignores, dimmed.
            dimTop = Dim(); dimBottom = Dim(); dimLeft = Dim(); dimRight = Dim();

            // The part it uses: a hollow frame with a see-through middle.
            area = new VisualElement();
            area.pickingMode = PickingMode.Ignore; // the grab is the frame handling it, not the edges
            area.style.position = Position.Absolute;
            area.style.borderTopWidth = area.style.borderBottomWidth = area.style.borderLeftWidth = area.style.borderRightWidth = 2;
            frame.Add(area);

            // The four corners that are grabbed to resize.
            handles = new VisualElement[4];
            for (int i = 0; i < 4; i++)
            {
                var h = new VisualElement();
                h.pickingMode = PickingMode.Ignore;
                h.style.position = Position.Absolute;
                h.style.width = handleSize;
                h.style.height = handleSize;
                h.style.borderTopWidth = h.style.borderBottomWidth = h.style.borderLeftWidth = h.style.borderRightWidth = 1;
                var edge = new Color(0f, 0f, 0f, 0.85f);
                h.style.borderTopColor = h.style.borderBottomColor = h.style.borderLeftColor = h.style.borderRightColor = edge;
                frame.Add(h);
                handles[i] = h;
            }

            frame.RegisterCallback<PointerDownEvent>(OnDown);
            frame.RegisterCallback<PointerMoveEvent>(OnMove);
            frame.RegisterCallback<PointerUpEvent>(OnUp);
            frame.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
            frame.RegisterCallback<WheelEvent>(OnWheel);

            Refresh();
            return frame;
        }

        static void Fill(VisualElement e)
        {
            e.style.position = Position.Absolute;
            e.style.left = 0; e.style.top = 0; e.style.right = 0; e.style.bottom = 0;
        }

        VisualElement Dim()
        {
            var d = new VisualElement();
            d.pickingMode = PickingMode.Ignore;
            d.style.position = Position.Absolute;
            d.style.backgroundColor = new Color(0f, 0f, 0f, dimAlpha);
            frame.Add(d);
            return d;
        }

        Color Accent()
        {
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            return theme != null ? theme.currentAccent : new Color(0.30f, 0.75f, 1f, 1f);
        }

        // =============== layout ===============

        public void Refresh()
        {
            // Nothing can be laid out without the frame from Build, the controller and its
            // settings; returning here leaves the previous layout standing.
            if (frame == null || controller == null || S == null) return;

            // Width and height are floored at 1 so the shape below never divides by zero before a
            // photo has a size.
            int w = Mathf.Max(1, controller.imageWidth);
            int h = Mathf.Max(1, controller.imageHeight);
            bool hasPhoto = controller.photo != null;
            // With no photo the frame still takes a two-to-one shape, so the empty overlay keeps a
            // steady size.
            float pictureShape = hasPhoto ? (float)w / h : 2f;

            // Fit the picture into the room the panel has, so any size of photo shows in full.
            shownWidth = maxWidth;
            // Width is tried first and height follows; only if that is too tall is height fixed
            // and width shrunk. A 4000x1000 photo gives 396x99, a 1000x1000 photo gives 270x270.
            shownHeight = shownWidth / pictureShape;
            if (shownHeight > maxHeight)
            {
                shownHeight = maxHeight;
                shownWidth = shownHeight * pictureShape;
            }
            // The 24-point floor keeps a very thin photo grabbable, at the cost of a slight
            // stretch.
            shownWidth = Mathf.Max(24f, shownWidth);
            shownHeight = Mathf.Max(24f, shownHeight);

            // The frame takes the shape of the photo, so the crop sits on it reading true.
            frame.style.width = shownWidth;
            frame.style.height = shownHeight;

            // The image is only reassigned when it really changed, so a refresh during a drag does
            // not reset it every move.
            if (picture.image != controller.photo) picture.image = controller.photo;

            var vis = hasPhoto ? DisplayStyle.Flex : DisplayStyle.None;
            area.style.display = vis;
            dimTop.style.display = dimBottom.style.display = dimLeft.style.display = dimRight.style.display = vis;
            for (int i = 0; i < 4; i++) handles[i].style.display = vis;
            // Without a photo the region and its dimming stay hidden and nothing below is
            // computed.
            if (!hasPhoto) return;

            // The region comes back as fractions of the picture (0 to 1), and is scaled to overlay
            // points here.
            RollerCrop.Rect(w, h, S.Aspect(), S.cropCx, S.cropCy, S.cropScale,
                out float ax, out float ay, out float aw, out float ah);
            float l = ax * shownWidth, t = ay * shownHeight;
            float cw = aw * shownWidth, ch = ah * shownHeight;

            // Dim the four margins around the part the roller uses.
            Place(dimTop,   0,       0,        shownWidth, t);
            Place(dimBottom,0,       t + ch,   shownWidth, shownHeight - (t + ch));
            Place(dimLeft,  0,       t,        l,          ch);
            Place(dimRight, l + cw,  t,        shownWidth - (l + cw), ch);

            // The region's own frame and corners.
            Place(area, l, t, cw, ch);
            var accent = Accent();
            area.style.borderTopColor = area.style.borderBottomColor = area.style.borderLeftColor = area.style.borderRightColor = accent;

            float hs = handleSize;
            PlaceHandle(handles[0], l,      t,      hs, accent);
            PlaceHandle(handles[1], l + cw, t,      hs, accent);
            PlaceHandle(handles[2], l,      t + ch, hs, accent);
            PlaceHandle(handles[3], l + cw, t + ch, hs, accent);
        }

        static void Place(VisualElement e, float x, float y, float w, float h)
        {
            e.style.left = x; e.style.top = y;
            e.style.width = Mathf.Max(0f, w); e.style.height = Mathf.Max(0f, h);
        }

        // A handle is a small square with its centre on the corner.
        void PlaceHandle(VisualElement e, float cx, float cy, float size, Color c)
        {
            // Handles are held inside the frame, because it hides overflow; a corner on the edge
            // would otherwise be cut in half.
            e.style.left = Mathf.Clamp(cx - size * 0.5f, 0f, Mathf.Max(0f, shownWidth - size));
            e.style.top = Mathf.Clamp(cy - size * 0.5f, 0f, Mathf.Max(0f, shownHeight - size));
            e.style.backgroundColor = c;
        }

        bool Ready()
        {
            // The size check keeps the divisions by shownWidth and shownHeight in MoveTo and
            // ResizeTo away from zero.
            return controller != null && S != null && controller.photo != null
                   && shownWidth > 1f && shownHeight > 1f;
        }

        // =============== dragging ===============

        void OnDown(PointerDownEvent e)
        {
            // Only the primary button starts a drag.
            if (!Ready() || e.button != 0) return;

            int w = controller.imageWidth, h = controller.imageHeight;
            RollerCrop.Rect(w, h, S.Aspect(), S.cropCx, S.cropCy, S.cropScale,
                out float ax, out float ay, out float aw, out float ah);
            Vector2 p = new Vector2(e.localPosition.x, e.localPosition.y);
            float l = ax * shownWidth, t = ay * shownHeight;
            float rw = aw * shownWidth, rh = ah * shownHeight;

            // Corners are tested before the inside, so a press near a corner resizes even when it
            // also lands inside the region.
            bool corner = Near(p, l, t) || Near(p, l + rw, t) || Near(p, l, t + rh) || Near(p, l + rw, t + rh);
            bool inside = p.x >= l && p.x <= l + rw && p.y >= t && p.y <= t + rh;

            if (corner)
            {
                dragMode = 2; // resize from a corner
            }
            else
            {
                dragMode = 1; // move
                if (inside)
                {
                    // The offset from the region's centre keeps the region from jumping so its
                    // centre sits under the pointer when a move begins.
                    grabOffset = new Vector2(p.x - (l + rw * 0.5f), p.y - (t + rh * 0.5f));
                }
                else
                {
                    // A click outside the region jumps it to there.
                    grabOffset = Vector2.zero;
                    MoveTo(p);
                }
            }

            // Capturing the pointer keeps move and up events coming to the frame after the pointer
            // leaves it.
            PointerCaptureHelper.CapturePointer(frame, e.pointerId);
            e.StopPropagation();
        }

        bool Near(Vector2 p, float x, float y) =>
            Mathf.Abs(p.x - x) <= grabRadius && Mathf.Abs(p.y - y) <= grabRadius;

        void OnMove(PointerMoveEvent e)
        {
            if (dragMode == 0 || !Ready()) return;
            Vector2 p = new Vector2(e.localPosition.x, e.localPosition.y);
            // Moves and resizes only change settings and the overlay; the costly Commit waits for
            // the release.
            if (dragMode == 1) MoveTo(p - grabOffset);
            else ResizeTo(p);
            e.StopPropagation();
        }

        void OnUp(PointerUpEvent e)
        {
            // The flag is cleared before Commit, so the capture-out event raised by releasing the
            // pointer sees no drag and does not commit a second time.
            if (dragMode == 0) return;
            dragMode = 0;
            if (PointerCaptureHelper.HasPointerCapture(frame, e.pointerId)) PointerCaptureHelper.ReleasePointer(frame, e.pointerId);
            Commit();
            e.StopPropagation();
        }

        /// <summary>
        /// A lost capture ends the drag as if released, so the settings still get committed.
        /// </summary>
        void OnCaptureOut(PointerCaptureOutEvent e)
        {
            if (dragMode == 0) return;
            dragMode = 0;
            Commit();
        }

        void OnWheel(WheelEvent e)
        {
            if (!Ready()) return;
            // Rolling the wheel makes the rectangle bigger or smaller, keeping the roller's shape.
            float f = 1f - Mathf.Clamp(e.delta.y, -3f, 3f) * wheelStep;
            // Scale stays between 0.05 and 1, 1 being the largest region of the roller's shape
            // that fits.
            S.cropScale = Mathf.Clamp(S.cropScale * f, 0.05f, 1f);
            // Growing can push the region past the picture's edge, so it is clamped again after
            // every change.
            S.ClampCrop(controller.imageWidth, controller.imageHeight);
            Refresh();
            Commit();
            e.StopPropagation();
        }

        /// Centres the region where you pointed (overlay pixels).
        void MoveTo(Vector2 center)
        {
            S.cropCx = center.x / shownWidth;
            S.cropCy = center.y / shownHeight;
            S.ClampCrop(controller.imageWidth, controller.imageHeight);
            Refresh();
        }

        /// Makes the region bigger or smaller to where you pointed, with its centre held.
        void ResizeTo(Vector2 p)
        {
            int w = controller.imageWidth, h = controller.imageHeight;
            RollerCrop.MaxSize(w, h, S.Aspect(), out float maxW, out float maxH);
            // The distance from the held centre to the pointer is half the wanted size on each
            // axis, as a fraction of the picture.
            float halfW = Mathf.Abs(p.x / shownWidth - S.cropCx);
            float halfH = Mathf.Abs(p.y / shownHeight - S.cropCy);
            // The bigger of the two corrections, so whichever way you drag the region follows it.
            float s = Mathf.Max(2f * halfW / Mathf.Max(1e-6f, maxW), 2f * halfH / Mathf.Max(1e-6f, maxH));
            S.cropScale = Mathf.Clamp(s, 0.05f, 1f);
            S.ClampCrop(controller.imageWidth, controller.imageHeight);
            Refresh();
        }

        void Commit()
        {
            // The readouts under it, the roller itself, and the saved look all have to agree.
            if (controller != null) controller.SettingsChanged();
            if (controller != null && controller.window != null) controller.window.Sync();
        }
    }
}
