// Stand-in for UnityEngine.UI.Slider (Unity UI package, not available here): keeps its range and a value clamped to it.
namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        float current;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public RectTransform fillRect { get; set; }

        public float value
        {
            get => current;
            set => current = Mathf.Clamp(value, minValue, maxValue);
        }
    }
}
