// Stand-in for UnityEngine.UIElements.RuntimePanelUtils and VisualElementExtensions (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public static class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            float scale = (panel as Panel)?.Scale ?? 1f;
            return new Vector2(screenPosition.x / scale, screenPosition.y / scale);
        }
    }

    public static class VisualElementExtensions
    {
        public static Vector2 ChangeCoordinatesTo(this VisualElement src, VisualElement dest, Vector2 point) => dest.WorldToLocal(src.LocalToWorld(point));

        public static Rect ChangeCoordinatesTo(this VisualElement src, VisualElement dest, Rect rect) => dest.WorldToLocal(src.LocalToWorld(rect));

        public static void StretchToParentSize(this VisualElement elem)
        {
            elem.style.position = Position.Absolute;
            elem.style.left = 0f;
            elem.style.top = 0f;
            elem.style.right = 0f;
            elem.style.bottom = 0f;
        }

        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null)
            {
                manipulator.target = ele;
            }
        }

        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null)
            {
                manipulator.target = null;
            }
        }
    }
}
