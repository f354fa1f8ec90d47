// Stand-in for UnityEngine.UIElements ScrollView and Scroller (Unity UI Toolkit, not available here): a viewport, a content container moved by scrollOffset within the laid-out content size, and scrollers kept in step.
using System;

namespace UnityEngine.UIElements
{
    public class Scroller : VisualElement
    {
        public static readonly string ussClassName = "unity-scroller";

        public Scroller() : this(0f, 0f, null)
        {
        }

        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            AddToClassList(ussClassName);
            slider = new Slider(lowValue, highValue, direction);
            slider.RegisterValueChangedCallback(e =>
            {
                this.valueChanged?.Invoke(e.newValue);
                e.StopPropagation();
            });
            // Only the slider is added here; Unity's Scroller also holds low and high repeat
            // buttons that step the value.
            hierarchy.Add(slider);
            if (valueChanged != null)
            {
                this.valueChanged += valueChanged;
            }
            this.direction = direction;
        }

        public event Action<float> valueChanged;

        public Slider slider { get; }
        public SliderDirection direction { get; set; }

        public float value
        {
            get { return slider.value; }
            set
            {
                float previous = slider.value;
                slider.SetValueWithoutNotify(value);
                if (previous != slider.value)
                {
                    valueChanged?.Invoke(slider.value);
                }
            }
        }

        public float lowValue
        {
            get { return slider.lowValue; }
            set { slider.lowValue = value; }
        }

        public float highValue
        {
            get { return slider.highValue; }
            set { slider.highValue = value; }
        }
    }

    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        public static readonly string viewportUssClassName = ussClassName + "__content-viewport";
        public static readonly string contentUssClassName = ussClassName + "__content-container";
        private readonly VisualElement content;
        private Vector2 offset;
        private bool syncing;

        public ScrollView() : this(ScrollViewMode.Vertical)
        {
        }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList(viewportUssClassName);
            contentViewport.style.flexGrow = 1f;
            contentViewport.style.overflow = Overflow.Hidden;
            hierarchy.Add(contentViewport);
            content = new VisualElement { name = "unity-content-container" };
            content.AddToClassList(contentUssClassName);
            content.style.flexShrink = 0f;
            contentViewport.Add(content);
            horizontalScroller = new Scroller(0f, 0f, v => OnScroller(v, true), SliderDirection.Horizontal);
            horizontalScroller.AddToClassList(ussClassName + "__horizontal-scroller");
            hierarchy.Add(horizontalScroller);
            verticalScroller = new Scroller(0f, 0f, v => OnScroller(v, false), SliderDirection.Vertical);
            verticalScroller.AddToClassList(ussClassName + "__vertical-scroller");
            hierarchy.Add(verticalScroller);
            mode = scrollViewMode;
            // Both scrollers stay hidden here for good, and the two visibility properties are
            // stored but never read; in Unity, Auto shows a scroller when the content overflows
            // and AlwaysVisible always shows it.
            horizontalScroller.style.display = DisplayStyle.None;
            verticalScroller.style.display = DisplayStyle.None;
        }

        public VisualElement contentViewport { get; }
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        public override VisualElement contentContainer => content;
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        private ScrollViewMode modeValue;

        public ScrollViewMode mode
        {
            get { return modeValue; }
            set
            {
                modeValue = value;
                content.style.flexDirection = value == ScrollViewMode.Horizontal ? FlexDirection.Row : FlexDirection.Column;
                EnableInClassList(ussClassName + "--vertical", value == ScrollViewMode.Vertical);
                EnableInClassList(ussClassName + "--horizontal", value == ScrollViewMode.Horizontal);
                EnableInClassList(ussClassName + "--vertical-horizontal", value == ScrollViewMode.VerticalAndHorizontal);
            }
        }

        public Vector2 scrollOffset
        {
            get { return offset; }
            set
            {
                Rect view = contentViewport.layout;
                Rect inner = content.layout;
                float maxX = Math.Max(0f, inner.width - view.width);
                float maxY = Math.Max(0f, inner.height - view.height);
                offset = new Vector2(Math.Max(0f, Math.Min(maxX, value.x)), Math.Max(0f, Math.Min(maxY, value.y)));
                ((ITransform)content).position = new Vector3(-offset.x, -offset.y, 0f);
                syncing = true;
                horizontalScroller.highValue = maxX;
                verticalScroller.highValue = maxY;
                horizontalScroller.value = offset.x;
                verticalScroller.value = offset.y;
                syncing = false;
            }
        }

        private void OnScroller(float v, bool horizontal)
        {
            if (!syncing)
            {
                scrollOffset = horizontal ? new Vector2(v, offset.y) : new Vector2(offset.x, v);
            }
        }

        public void ScrollTo(VisualElement child)
        {
            if (child == null || !content.Contains(child))
            {
                throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
            }
            Rect view = contentViewport.layout;
            Vector2 pos = content.WorldToLocal(child.LocalToWorld(Vector2.zero));
            Rect r = child.layout;
            float x = offset.x;
            float y = offset.y;
            if (pos.y < y)
            {
                y = pos.y;
            }
            else if (pos.y + r.height > y + view.height)
            {
                y = pos.y + r.height - view.height;
            }
            if (pos.x < x)
            {
                x = pos.x;
            }
            else if (pos.x + r.width > x + view.width)
            {
                x = pos.x + r.width - view.width;
            }
            scrollOffset = new Vector2(x, y);
        }
    }
}
