// Stand-in for the layout side of UnityEngine.UIElements.VisualElement (Unity UI Toolkit, not available here): a small flexbox pass over the inline style (sizes, margins, padding, borders, grow/shrink, alignment, absolute position); text is measured at a fixed average glyph width.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class VisualElement
    {
        private int layoutVersion = -1;
        private Rect layoutRect;
        private int measuredVersion = -1;
        private Vector2 measuredSize;

        /// <summary>
        /// Computed when first read after the panel's layout version changes, then cached, rather
        /// than by a layout pass on panel update as in Unity; so reading layout can run a whole
        /// flex pass over the parent's children.
        /// </summary>
        public Rect layout
        {
            get
            {
                if (parentElement == null)
                {
                    if (elementPanel != null && elementPanel.visualTree == this)
                    {
                        return new Rect(0f, 0f, elementPanel.width, elementPanel.height);
                    }
                    Vector2 size = Measure(this);
                    return new Rect(Px(inlineStyle.left, 0f), Px(inlineStyle.top, 0f), size.x, size.y);
                }
                parentElement.LayoutChildren();
                return layoutRect;
            }
        }

        public Rect contentRect
        {
            get
            {
                Rect r = layout;
                float l = Px(inlineStyle.paddingLeft, r.width) + F(inlineStyle.borderLeftWidth);
                float t = Px(inlineStyle.paddingTop, r.height) + F(inlineStyle.borderTopWidth);
                float w = r.width - l - Px(inlineStyle.paddingRight, r.width) - F(inlineStyle.borderRightWidth);
                float h = r.height - t - Px(inlineStyle.paddingBottom, r.height) - F(inlineStyle.borderBottomWidth);
                return new Rect(l, t, Math.Max(0f, w), Math.Max(0f, h));
            }
        }

        public Rect localBound => new Rect(layout.x + transformPosition.x, layout.y + transformPosition.y, layout.width, layout.height);

        public Rect worldBound
        {
            get
            {
                Vector2 origin = LocalToWorld(Vector2.zero);
                return new Rect(origin.x, origin.y, layout.width, layout.height);
            }
        }

        public Vector2 WorldToLocal(Vector2 p)
        {
            Vector2 o = LocalToWorld(Vector2.zero);
            return new Vector2(p.x - o.x, p.y - o.y);
        }

        /// <summary>
        /// Walks up the parents, adding each one's layout offset, transform position and translate;
        /// unlike Unity, rotation and scale are never applied, so points and bounds stay unscaled.
        /// </summary>
        public Vector2 LocalToWorld(Vector2 p)
        {
            for (VisualElement e = this; e != null; e = e.parentElement)
            {
                Rect r = e.layout;
                p = new Vector2(p.x + r.x + e.transformPosition.x + TranslatePx(e, true), p.y + r.y + e.transformPosition.y + TranslatePx(e, false));
            }
            return p;
        }

        public Rect WorldToLocal(Rect r)
        {
            Vector2 p = WorldToLocal(new Vector2(r.x, r.y));
            return new Rect(p.x, p.y, r.width, r.height);
        }

        public Rect LocalToWorld(Rect r)
        {
            Vector2 p = LocalToWorld(new Vector2(r.x, r.y));
            return new Rect(p.x, p.y, r.width, r.height);
        }

        private static float TranslatePx(VisualElement e, bool x)
        {
            StyleTranslate t = e.inlineStyle.translate;
            if (t.keyword != StyleKeyword.Undefined)
            {
                return 0f;
            }
            Length l = x ? t.value.x : t.value.y;
            return l.unit == LengthUnit.Percent ? l.value * (x ? e.layout.width : e.layout.height) / 100f : l.value;
        }

        private static bool Set(StyleLength s) => s.keyword == StyleKeyword.Undefined && !s.value.IsAuto() && !s.value.IsNone();

        private static float Px(StyleLength s, float basis)
        {
            if (!Set(s))
            {
                return 0f;
            }
            return s.value.unit == LengthUnit.Percent ? s.value.value * basis / 100f : s.value.value;
        }

        private static float F(StyleFloat s) => s.keyword == StyleKeyword.Undefined ? s.value : 0f;

        private static bool Displayed(VisualElement e) => e.inlineStyle.display.keyword != StyleKeyword.Undefined || e.inlineStyle.display.value != DisplayStyle.None;

        private static bool Absolute(VisualElement e) => e.inlineStyle.position.keyword == StyleKeyword.Undefined && e.inlineStyle.position.value == Position.Absolute;

        private static FlexDirection Direction(VisualElement e) => e.inlineStyle.flexDirection.keyword == StyleKeyword.Undefined ? e.inlineStyle.flexDirection.value : FlexDirection.Column;

        private static bool IsRow(VisualElement e) => Direction(e) == FlexDirection.Row || Direction(e) == FlexDirection.RowReverse;

        private float Clamp(float v, bool horizontal, float basis)
        {
            StyleLength min = horizontal ? inlineStyle.minWidth : inlineStyle.minHeight;
            StyleLength max = horizontal ? inlineStyle.maxWidth : inlineStyle.maxHeight;
            if (Set(max))
            {
                v = Math.Min(v, Px(max, basis));
            }
            if (Set(min))
            {
                v = Math.Max(v, Px(min, basis));
            }
            return Math.Max(0f, v);
        }

        private float Edges(bool horizontal, float basis)
        {
            return horizontal
                ? Px(inlineStyle.paddingLeft, basis) + Px(inlineStyle.paddingRight, basis) + F(inlineStyle.borderLeftWidth) + F(inlineStyle.borderRightWidth)
                : Px(inlineStyle.paddingTop, basis) + Px(inlineStyle.paddingBottom, basis) + F(inlineStyle.borderTopWidth) + F(inlineStyle.borderBottomWidth);
        }

        private float Margins(bool horizontal, float basis)
        {
            return horizontal
                ? Px(inlineStyle.marginLeft, basis) + Px(inlineStyle.marginRight, basis)
                : Px(inlineStyle.marginTop, basis) + Px(inlineStyle.marginBottom, basis);
        }

        internal virtual Vector2 MeasureContent() => Vector2.zero;

        /// <summary>
        /// Percentage margins, padding and min/max sizes count as zero here because the basis is 0,
        /// and only pixel width or height replaces the content size; Unity resolves percentages
        /// against the parent.
        /// </summary>
        private static Vector2 Measure(VisualElement e)
        {
            if (e.measuredVersion == Panel.layoutVersion)
            {
                return e.measuredSize;
            }
            bool row = IsRow(e);
            float w = 0f;
            float h = 0f;
            foreach (VisualElement c in e.children)
            {
                if (!Displayed(c) || Absolute(c))
                {
                    continue;
                }
                Vector2 s = Measure(c);
                float cw = s.x + c.Margins(true, 0f);
                float ch = s.y + c.Margins(false, 0f);
                w = row ? w + cw : Math.Max(w, cw);
                h = row ? Math.Max(h, ch) : h + ch;
            }
            Vector2 own = e.MeasureContent();
            w = Math.Max(w, own.x) + e.Edges(true, 0f);
            h = Math.Max(h, own.y) + e.Edges(false, 0f);
            if (Set(e.inlineStyle.width) && e.inlineStyle.width.value.unit == LengthUnit.Pixel)
            {
                w = e.inlineStyle.width.value.value;
            }
            if (Set(e.inlineStyle.height) && e.inlineStyle.height.value.unit == LengthUnit.Pixel)
            {
                h = e.inlineStyle.height.value.value;
            }
            e.measuredSize = new Vector2(e.Clamp(w, true, 0f), e.Clamp(h, false, 0f));
            e.measuredVersion = Panel.layoutVersion;
            return e.measuredSize;
        }

        /// <summary>
        /// All flow children go on one line, because flex-wrap is never read; Unity wraps children
        /// when it is set.
        /// </summary>
        private void LayoutChildren()
        {
            if (layoutVersion == Panel.layoutVersion)
            {
                return;
            }
            Rect own = layout;
            layoutVersion = Panel.layoutVersion;
            bool row = IsRow(this);
            bool reverse = Direction(this) == FlexDirection.RowReverse || Direction(this) == FlexDirection.ColumnReverse;
            float x0 = Px(inlineStyle.paddingLeft, own.width) + F(inlineStyle.borderLeftWidth);
            float y0 = Px(inlineStyle.paddingTop, own.height) + F(inlineStyle.borderTopWidth);
            float iw = Math.Max(0f, own.width - Edges(true, own.width));
            float ih = Math.Max(0f, own.height - Edges(false, own.height));
            float mainSize = row ? iw : ih;
            float crossSize = row ? ih : iw;
            var flow = new List<VisualElement>();
            var main = new List<float>();
            float used = 0f;
            float grow = 0f;
            float shrink = 0f;
            foreach (VisualElement c in children)
            {
                if (!Displayed(c))
                {
                    c.layoutRect = new Rect(0f, 0f, 0f, 0f);
                    continue;
                }
                if (elementPanel != null && elementPanel.visualTree == this)
                {
                    c.layoutRect = own;
                    continue;
                }
                if (Absolute(c))
                {
                    float bl = F(inlineStyle.borderLeftWidth);
                    float bt = F(inlineStyle.borderTopWidth);
                    c.layoutRect = c.AbsoluteRect(own.width - bl - F(inlineStyle.borderRightWidth), own.height - bt - F(inlineStyle.borderBottomWidth), bl, bt);
                    continue;
                }
                StyleLength size = row ? c.inlineStyle.width : c.inlineStyle.height;
                float basis = Set(c.inlineStyle.flexBasis) ? Px(c.inlineStyle.flexBasis, mainSize)
                    : Set(size) ? Px(size, mainSize)
                    : (row ? Measure(c).x : Measure(c).y);
                flow.Add(c);
                main.Add(basis);
                used += basis + c.Margins(row, iw);
                grow += Math.Max(0f, F(c.inlineStyle.flexGrow));
                shrink += c.inlineStyle.flexShrink.keyword == StyleKeyword.Undefined ? Math.Max(0f, c.inlineStyle.flexShrink.value) * basis : basis;
            }
            float free = mainSize - used;
            for (int i = 0; i < flow.Count; i++)
            {
                VisualElement c = flow[i];
                if (free > 0f && grow > 0f)
                {
                    main[i] += free * Math.Max(0f, F(c.inlineStyle.flexGrow)) / grow;
                }
                else if (free < 0f && shrink > 0f)
                {
                    float factor = c.inlineStyle.flexShrink.keyword == StyleKeyword.Undefined ? Math.Max(0f, c.inlineStyle.flexShrink.value) : 1f;
                    main[i] += free * factor * main[i] / shrink;
                }
                main[i] = c.Clamp(main[i], row, mainSize);
            }
            float total = 0f;
            for (int i = 0; i < flow.Count; i++)
            {
                total += main[i] + flow[i].Margins(row, iw);
            }
            float left = Math.Max(0f, mainSize - total);
            Justify justify = inlineStyle.justifyContent.keyword == StyleKeyword.Undefined ? inlineStyle.justifyContent.value : Justify.FlexStart;
            float cursor = 0f;
            float gap = 0f;
            switch (justify)
            {
                case Justify.Center: cursor = left / 2f; break;
                case Justify.FlexEnd: cursor = left; break;
                case Justify.SpaceBetween: gap = flow.Count > 1 ? left / (flow.Count - 1) : 0f; break;
                case Justify.SpaceAround: gap = flow.Count > 0 ? left / flow.Count : 0f; cursor = gap / 2f; break;
                case Justify.SpaceEvenly: gap = left / (flow.Count + 1); cursor = gap; break;
            }
            Align alignItems = inlineStyle.alignItems.keyword == StyleKeyword.Undefined ? inlineStyle.alignItems.value : Align.Stretch;
            for (int i = 0; i < flow.Count; i++)
            {
                VisualElement c = flow[i];
                float mStart = row ? Px(c.inlineStyle.marginLeft, iw) : Px(c.inlineStyle.marginTop, iw);
                float mEnd = row ? Px(c.inlineStyle.marginRight, iw) : Px(c.inlineStyle.marginBottom, iw);
                float cStart = row ? Px(c.inlineStyle.marginTop, iw) : Px(c.inlineStyle.marginLeft, iw);
                float cMargins = c.Margins(!row, iw);
                Align align = c.inlineStyle.alignSelf.keyword == StyleKeyword.Undefined && c.inlineStyle.alignSelf.value != Align.Auto ? c.inlineStyle.alignSelf.value : alignItems;
                StyleLength crossStyle = row ? c.inlineStyle.height : c.inlineStyle.width;
                float cross = Set(crossStyle) ? Px(crossStyle, crossSize)
                    : align == Align.Stretch ? crossSize - cMargins
                    : (row ? Measure(c).y : Measure(c).x);
                cross = c.Clamp(cross, !row, crossSize);
                float crossPos = cStart;
                if (align == Align.Center)
                {
                    crossPos = cStart + (crossSize - cMargins - cross) / 2f;
                }
                else if (align == Align.FlexEnd)
                {
                    crossPos = crossSize - cross - (cMargins - cStart);
                }
                float mainPos = cursor + mStart;
                if (reverse)
                {
                    mainPos = mainSize - mainPos - main[i];
                }
                cursor += mStart + main[i] + mEnd + gap;
                // Left minus right (and top minus bottom) is applied as one net offset; when both
                // are set, Unity's relative positioning uses only left or top.
                float dx = Px(c.inlineStyle.left, iw) - Px(c.inlineStyle.right, iw);
                float dy = Px(c.inlineStyle.top, ih) - Px(c.inlineStyle.bottom, ih);
                c.layoutRect = row
                    ? new Rect(x0 + mainPos + dx, y0 + crossPos + dy, main[i], cross)
                    : new Rect(x0 + crossPos + dx, y0 + mainPos + dy, cross, main[i]);
            }
        }

        private Rect AbsoluteRect(float pw, float ph, float x0, float y0)
        {
            Vector2 measured = Measure(this);
            float w = Set(inlineStyle.width) ? Px(inlineStyle.width, pw)
                : Set(inlineStyle.left) && Set(inlineStyle.right) ? pw - Px(inlineStyle.left, pw) - Px(inlineStyle.right, pw) - Margins(true, pw)
                : measured.x;
            float h = Set(inlineStyle.height) ? Px(inlineStyle.height, ph)
                : Set(inlineStyle.top) && Set(inlineStyle.bottom) ? ph - Px(inlineStyle.top, ph) - Px(inlineStyle.bottom, ph) - Margins(false, ph)
                : measured.y;
            w = Clamp(w, true, pw);
            h = Clamp(h, false, ph);
            float x = Set(inlineStyle.left) ? Px(inlineStyle.left, pw) + Px(inlineStyle.marginLeft, pw)
                : Set(inlineStyle.right) ? pw - Px(inlineStyle.right, pw) - Px(inlineStyle.marginRight, pw) - w
                : Px(inlineStyle.marginLeft, pw);
            float y = Set(inlineStyle.top) ? Px(inlineStyle.top, ph) + Px(inlineStyle.marginTop, pw)
                : Set(inlineStyle.bottom) ? ph - Px(inlineStyle.bottom, ph) - Px(inlineStyle.marginBottom, pw) - h
                : Px(inlineStyle.marginTop, pw);
            return new Rect(x0 + x, y0 + y, w, h);
        }
    }
}
