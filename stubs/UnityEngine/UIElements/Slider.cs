// Stand-in for UnityEngine.UIElements BaseSlider<T>, Slider, SliderInt and MinMaxSlider (Unity UI Toolkit, not available here): values are clamped to their range; the drag parts exist as elements.
using System;

namespace UnityEngine.UIElements
{
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        public new static readonly string ussClassName = "unity-base-slider";
        public new static readonly string inputUssClassName = ussClassName + "__input";
        public static readonly string dragContainerUssClassName = ussClassName + "__drag-container";
        public static readonly string trackerUssClassName = ussClassName + "__tracker";
        public static readonly string draggerUssClassName = ussClassName + "__dragger";
        private TValueType low;
        private TValueType high;

        /// <summary>
        /// The dragger and tracker are plain elements with no pointer handling. Unlike Unity's
        /// slider, where dragging the dragger or clicking the track changes the value, here the
        /// value changes only when code sets it, and it is clamped between lowValue and highValue
        /// either way.
        /// </summary>
        internal BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize) : base(label, null)
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            var dragContainer = new VisualElement();
            dragContainer.AddToClassList(dragContainerUssClassName);
            visualInput.Add(dragContainer);
            var tracker = new VisualElement();
            tracker.AddToClassList(trackerUssClassName);
            dragContainer.Add(tracker);
            var dragger = new VisualElement();
            dragger.AddToClassList(draggerUssClassName);
            dragContainer.Add(dragger);
            low = start;
            high = end;
            this.direction = direction;
            this.pageSize = pageSize;
            SetValueWithoutNotify(start);
        }

        public float pageSize { get; set; }
        public SliderDirection direction { get; set; }

        public TValueType lowValue
        {
            get { return low; }
            set
            {
                low = value;
                SetValueWithoutNotify(rawValue);
            }
        }

        public TValueType highValue
        {
            get { return high; }
            set
            {
                high = value;
                SetValueWithoutNotify(rawValue);
            }
        }

        public abstract TValueType range { get; }

        public override TValueType value
        {
            get { return base.value; }
            set { base.value = Clamp(value); }
        }

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(Clamp(newValue));
        }

        private TValueType Clamp(TValueType v)
        {
            TValueType min = low.CompareTo(high) <= 0 ? low : high;
            TValueType max = low.CompareTo(high) <= 0 ? high : low;
            if (v.CompareTo(min) < 0)
            {
                return min;
            }
            return v.CompareTo(max) > 0 ? max : v;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public new static readonly string ussClassName = "unity-slider";

        public Slider() : this(null, 0f, 10f)
        {
        }

        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize)
        {
        }

        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize)
        {
            AddToClassList(ussClassName);
        }

        public override float range => Math.Abs(highValue - lowValue);
    }

    public class SliderInt : BaseSlider<int>
    {
        public new static readonly string ussClassName = "unity-slider-int";

        public SliderInt() : this(null, 0, 10)
        {
        }

        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize)
        {
        }

        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize)
        {
            AddToClassList(ussClassName);
        }

        public override int range => Math.Abs(highValue - lowValue);
    }

    public class MinMaxSlider : BaseField<Vector2>
    {
        public new static readonly string ussClassName = "unity-min-max-slider";
        private float lowLimitValue;
        private float highLimitValue;

        public MinMaxSlider() : this(null)
        {
        }

        public MinMaxSlider(float minValue, float maxValue, float minLimit, float maxLimit) : this(null, minValue, maxValue, minLimit, maxLimit)
        {
        }

        /// <summary>
        /// This stub builds no dragger or thumb elements and reacts to no pointer input. Unity's
        /// MinMaxSlider lets the user drag either end or the whole span. Here minValue and maxValue
        /// change only through code, and Clamp keeps x within the limits and y between x and the
        /// upper limit.
        /// </summary>
        public MinMaxSlider(string label, float minValue = 0f, float maxValue = 10f, float minLimit = float.MinValue, float maxLimit = float.MaxValue) : base(label, null)
        {
            AddToClassList(ussClassName);
            lowLimitValue = minLimit;
            highLimitValue = maxLimit;
            SetValueWithoutNotify(new Vector2(minValue, maxValue));
        }

        public float minValue
        {
            get { return value.x; }
            set { this.value = new Vector2(value, rawValue.y); }
        }

        public float maxValue
        {
            get { return value.y; }
            set { this.value = new Vector2(rawValue.x, value); }
        }

        public float range => Math.Abs(highLimit - lowLimit);

        public float lowLimit
        {
            get { return lowLimitValue; }
            set
            {
                lowLimitValue = value;
                SetValueWithoutNotify(rawValue);
            }
        }

        public float highLimit
        {
            get { return highLimitValue; }
            set
            {
                highLimitValue = value;
                SetValueWithoutNotify(rawValue);
            }
        }

        public override Vector2 value
        {
            get { return base.value; }
            set { base.value = Clamp(value); }
        }

        public override void SetValueWithoutNotify(Vector2 newValue)
        {
            base.SetValueWithoutNotify(Clamp(newValue));
        }

        private Vector2 Clamp(Vector2 v)
        {
            float lo = Math.Min(lowLimitValue, highLimitValue);
            float hi = Math.Max(lowLimitValue, highLimitValue);
            float x = Math.Max(lo, Math.Min(hi, v.x));
            float y = Math.Max(x, Math.Min(hi, v.y));
            return new Vector2(x, y);
        }
    }
}
