// Stand-in for UnityEngine.UI.Slider (Unity UI package, not available here): keeps its range and value, clamped as Unity does.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        float current;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get => wholeNumbers ? Mathf.Round(current) : current;
            set
            {
                float v = Clamp(value);
                if (v == current)
                {
                    return;
                }
                current = v;
                onValueChanged.Invoke(v);
            }
        }

        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        public void SetValueWithoutNotify(float input)
        {
            current = Clamp(input);
        }

        float Clamp(float v)
        {
            v = Mathf.Clamp(v, minValue, maxValue);
            return wholeNumbers ? Mathf.Round(v) : v;
        }
    }
}
