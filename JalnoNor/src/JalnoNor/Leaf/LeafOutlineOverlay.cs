/*
 * Draws an editable leaf outline over a UI Toolkit document, using a transparent layer that spans
 * its parent and paints through its generateVisualContent callback. Each repaint samples the
 * controller's outline in photo coordinates and maps every point through PhotoToWorld and the
 * tool's camera into layer pixels. It strokes the outline as a dark halo under an accent line,
 * which is dashed while the outline is dirty. It then draws the optional twig path with base and
 * tip markers, one marker per outline point, and the selected point's handles. Only SetShown
 * creates the layer, so nothing appears until it has been called while the document has a root
 * element.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.Leaf
{
    public class LeafOutlineOverlay : MonoBehaviour
    {
        public UIDocument uiDocument;
        public LeafOutlineTool tool;
        public LeafController controller;
        public UIThemeController theme;
        public Color dotFill = new Color(0.06f, 0.08f, 0.10f, 1f);
        public Color twigColor = new Color(1f, 1f, 1f, 0.85f);
        public float lineWidth = 2.25f;
        public float dotRadius = 4.5f;
        public float handleRadius = 3.5f;
        public float twigDiamond = 6f;
        public float dashPx = 6f;
        /// <summary>
        /// Stays null until EnsureLayer succeeds; Draw is subscribed once, when the layer is
        /// created.
        /// </summary>
        public VisualElement layer;
        public bool shown;

        /// <summary>
        /// Hides the layer through its display style instead of removing it, so the Draw
        /// subscription survives. If the document has no root yet, the flag is still stored and the
        /// layer is built on a later call.
        /// </summary>
        public void SetShown(bool on)
        {
            shown = on;
            EnsureLayer();
            if (layer != null)
            {
                layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                layer.MarkDirtyRepaint();
            }
        }

        public void MarkDirty() { if (layer != null && shown) layer.MarkDirtyRepaint(); }

        void EnsureLayer()
        {
            if (layer != null)
                return;
            if (uiDocument == null || uiDocument.rootVisualElement == null)
                return;
            // Falls back from the scene layer, to an element named "viewport-overlay", to the
            // document root.
            var parent = ViewportLayers.SceneLayer(uiDocument.rootVisualElement)
                ?? uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
            layer = new VisualElement { name = "leaf-outline-overlay" };
            // Ignoring picking lets pointer events reach the viewport underneath, and the four
            // zero offsets stretch the layer over its parent.
            layer.pickingMode = PickingMode.Ignore;
            layer.style.position = Position.Absolute;
            layer.style.left = 0;
            layer.style.top = 0;
            layer.style.right = 0;
            layer.style.bottom = 0;
            layer.generateVisualContent += Draw;
            parent.Add(layer);
        }

        /// <summary>
        /// Requests a repaint every frame while shown, so the drawing follows camera and outline
        /// changes without explicit MarkDirty calls.
        /// </summary>
        void LateUpdate() { if (shown && layer != null) layer.MarkDirtyRepaint(); }

        void OnDestroy()
        {
            if (layer != null)
            {
                // Unsubscribes before detaching so the removed element holds no callback into this
                // component.
                layer.generateVisualContent -= Draw;
                if (layer.parent != null) layer.parent.Remove(layer);
            }
        }

        Color Accent()
        {
            // Looks the theme up once, including inactive objects, and uses a fixed teal when
            // there is none.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            return theme != null ? theme.GetAccentVivid() : new Color(0.2f, 0.9f, 0.8f);
        }

        /// <summary>
        /// Converts a photo-space point to layer-local pixels. It returns false when a reference is
        /// missing or the projection fails, and callers then skip that point.
        /// </summary>
        bool P2L(Vector2 pu, out Vector2 local)
        {
            local = Vector2.zero;
            if (tool == null || controller == null || layer == null)
                return false;
            return NotesProjection.WorldToLayer(tool.Cam(), layer, controller.PhotoToWorld(pu), out local);
        }

        void Draw(MeshGenerationContext ctx)
        {
            if (!shown || tool == null || controller == null || !controller.IsLeafLoaded())
                return;
            StrataShape s = controller.outline;
            if (s == null)
                return;
            var p = ctx.painter2D;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            Color accent = Accent();
            bool dirty = controller.OutlineDirty();

            // outline path, dark halo + accent (dashed while dirty)
            var pts = StrataCurve.Sample(s);
            var scr = new List<Vector2>(pts != null ? pts.Count + 1 : 0);
            if (pts != null)
            {
                for (int i = 0; i < pts.Count; i++)
                    if (P2L(pts[i], out var lp)) scr.Add(lp);
                // Closes a looping shape by repeating the first projected point, but only when the
                // sampled ends are more than 1e-6 apart (squared 1e-12), so an already-closed
                // sample gets no duplicate.
                if (scr.Count > 0 && s.LoopsAsCurve && (pts[pts.Count - 1] - pts[0]).sqrMagnitude > 1e-12f)
                    scr.Add(scr[0]);
            }
            // A path needs at least two projected points to stroke.
            if (scr.Count >= 2)
            {
                // The halo is 2 px wider and drawn first, so it shows as a dark border on both
                // sides of the accent line.
                StrokePath(p, scr, new Color(0f, 0f, 0f, 0.55f), lineWidth + 2f, false);
                StrokePath(p, scr, accent, lineWidth, dirty);
            }

            DrawTwig(p, accent, dirty);

            for (int i = 0; i < s.Count; i++)
            {
                if (!P2L(s.points[i], out var lp))
                    continue;
                // Each point gets an accent backing 1.5 px larger, then an inner fill that is
                // solid accent for the selected point and dotFill for the rest. Hard points are
                // squares and the others are circles.
                bool sel = i == tool.selectedDot;
                bool hard = s.IsHard(i);
                p.fillColor = accent;
                Shape(p, lp, dotRadius + 1.5f, hard);
                p.Fill();
                p.fillColor = sel ? accent : dotFill;
                Shape(p, lp, dotRadius, hard);
                p.Fill();
            }

            // A negative selectedDot means no point is selected.
            if (tool.selectedDot >= 0)
                DrawHandles(p, s, accent);
        }

        void StrokePath(Painter2D p, List<Vector2> scr, Color col, float w, bool dashed)
        {
            p.strokeColor = col;
            p.lineWidth = w;
            if (!dashed)
            {
                p.BeginPath();
                p.MoveTo(scr[0]);
                for (int i = 1; i < scr.Count; i++)
                    p.LineTo(scr[i]);
                p.Stroke();
                return;
            }
            // With dashPx 6 the dashes are 6 px and the gaps 4.2 px. z is the distance already
            // spent in the current dash or gap and carries across segment ends, so the pattern
            // runs on around corners. For a 10 px segment: a 6 px LineTo, a switch to gap, then a
            // 4 px MoveTo, which leaves 0.2 px of gap for the next segment.
            float seg = dashPx, gap = dashPx * 0.7f, z = 0f;
            bool on = true;
            p.BeginPath();
            p.MoveTo(scr[0]);
            for (int i = 1; i < scr.Count; i++)
            {
                Vector2 a = scr[i - 1], b = scr[i];
                float len = (b - a).magnitude;
                float t = 0f;
                while (t < len)
                {
                    float step = Mathf.Min((on ? seg : gap) - z, len - t);
                    // The Max guard keeps the interpolation from dividing by zero.
                    Vector2 q = a + (b - a) * ((t + step) / Mathf.Max(1e-5f, len));
                    if (on) p.LineTo(q); else p.MoveTo(q);
                    t += step;
                    z += step;
                    // The 1e-4 tolerance stops float rounding from leaving a tiny leftover step
                    // before the state flips.
                    if (z >= (on ? seg : gap) - 1e-4f) { z = 0f; on = !on; }
                }
            }
            p.Stroke();
        }

        void DrawTwig(Painter2D p, Color accent, bool dirty)
        {
            // The twig is drawn only when the controller's settings enable it.
            if (controller.settings == null || !controller.settings.twig)
                return;
            var wpath = controller.TwigPreview();
            var scr = new List<Vector2>(wpath.Count);
            for (int i = 0; i < wpath.Count; i++)
                if (P2L(wpath[i], out var lp)) scr.Add(lp);
            if (scr.Count >= 2)
            {
                StrokePath(p, scr, new Color(0f, 0f, 0f, 0.55f), 3.5f, false);
                StrokePath(p, scr, twigColor, 1.5f, dirty);
            }
            // A marker turns accent while the tool's current drag targets that end of the twig.
            bool bHover = tool.dragKind == LeafOutlineTool.DragKind.TwigBase;
            bool tHover = tool.dragKind == LeafOutlineTool.DragKind.TwigTip;
            if (P2L(controller.twigBase, out var ls))
                Diamond(p, ls, twigDiamond, bHover ? accent : twigColor, false);
            if (P2L(controller.TwigTip(), out var te))
            {
                // The tip arrow points along the last projected twig segment. With fewer than two
                // points, dir is zero and DiamondPath draws a plain diamond.
                Vector2 dir = scr.Count >= 2 ? scr[scr.Count - 1] - scr[scr.Count - 2] : Vector2.zero;
                Diamond(p, te, twigDiamond, tHover ? accent : twigColor, true, dir);
            }
        }

        void Diamond(Painter2D p, Vector2 c, float r, Color col, bool pointed)
        {
            Diamond(p, c, r, col, pointed, Vector2.zero);
        }

        void Diamond(Painter2D p, Vector2 c, float r, Color col, bool pointed, Vector2 dir)
        {
            // Each marker is a dark backing 1.5 px larger, with the coloured shape on top.
            p.fillColor = new Color(0f, 0f, 0f, 0.7f);
            DiamondPath(p, c, r + 1.5f, pointed, dir);
            p.Fill();
            p.fillColor = col;
            DiamondPath(p, c, r, pointed, dir);
            p.Fill();
        }

        static void DiamondPath(Painter2D p, Vector2 c, float r, bool pointed, Vector2 dir)
        {
            p.BeginPath();
            // Arrowhead for r = 6: the point is 8.4 px ahead, the wings are 6 px to each side and
            // 3.6 px back, and the rear notch is 0.6 px back.
            if (pointed && dir.sqrMagnitude > 1e-6f)
            {
                Vector2 f = dir.normalized, n = new Vector2(-f.y, f.x);
                p.MoveTo(c + f * (r * 1.4f));
                p.LineTo(c + n * r - f * (r * 0.6f));
                p.LineTo(c - f * (r * 0.1f));
                p.LineTo(c - n * r - f * (r * 0.6f));
                p.ClosePath();
            }
            else
            {
                // A square rotated 45°, with its corners r above, right, below and left of the
                // centre.
                p.MoveTo(c + new Vector2(0f, -r));
                p.LineTo(c + new Vector2(r, 0f));
                p.LineTo(c + new Vector2(0f, r));
                p.LineTo(c + new Vector2(-r, 0f));
                p.ClosePath();
            }
        }

        static void Shape(Painter2D p, Vector2 c, float r, bool square)
        {
            p.BeginPath();
            if (square)
            {
                p.MoveTo(c + new Vector2(-r, -r));
                p.LineTo(c + new Vector2(r, -r));
                p.LineTo(c + new Vector2(r, r));
                p.LineTo(c + new Vector2(-r, r));
                p.ClosePath();
            }
            else
            {
                p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f));
            }
        }

        void DrawHandles(Painter2D p, StrataShape s, Color accent)
        {
            // HandleTips supplies the forward and back tip positions and whether each exists;
            // nothing is drawn when it returns false.
            if (!tool.HandleTips(out var f, out var b, out bool hasF, out bool hasB))
                return;
            if (!P2L(s.points[tool.selectedDot], out var ld))
                return;
            // Handles are drawn at 45% alpha when the point has no handles of its own.
            Color hc = s.HasHandles(tool.selectedDot) ? accent : new Color(accent.r, accent.g, accent.b, 0.45f);
            for (int side = 0; side < 2; side++)
            {
                bool present = side == 0 ? hasF : hasB;
                if (!present)
                    continue;
                if (!P2L(side == 0 ? f : b, out var lt))
                    continue;
                p.strokeColor = hc;
                p.lineWidth = 1.25f;
                p.BeginPath();
                p.MoveTo(ld);
                p.LineTo(lt);
                p.Stroke();
                p.fillColor = hc;
                p.BeginPath();
                // For handleRadius 3.5, the accent disc has radius 4.5 and the dotFill disc radius
                // 3, which leaves a 1.5 px ring.
                p.Arc(lt, handleRadius + 1f, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Fill();
                p.fillColor = dotFill;
                p.BeginPath();
                p.Arc(lt, handleRadius - 0.5f, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Fill();
            }
        }
    }
}
