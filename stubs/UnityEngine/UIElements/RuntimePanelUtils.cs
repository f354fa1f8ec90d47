// Stand-in for UnityEngine.UIElements.RuntimePanelUtils (Unity UI Toolkit, not available here).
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

}
