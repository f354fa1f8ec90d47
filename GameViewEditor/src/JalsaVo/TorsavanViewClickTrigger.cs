using UnityEngine;
using UnityEngine.EventSystems;

namespace JalsaVo
{
    /// <summary>
    /// Clicks on the render view: one click restarts the progressive render from the current
    /// view; a second click within doubleClickSeconds maximises or restores the window instead.
    /// </summary>
    public class TorsavanViewClickTrigger : MonoBehaviour, IPointerClickHandler
    {
        public JalsaVoRealtime renderer;
        public JalsaVoViewUI viewUI;
        public float doubleClickSeconds = 0.35f;

        float lastClick = -10f;

        public void OnPointerClick(PointerEventData eventData)
        {
            float now = Time.unscaledTime;
            bool second = now - lastClick <= doubleClickSeconds;
            lastClick = second ? -10f : now;
            if (second) { if (viewUI != null) viewUI.ToggleMaximize(); }
            else if (renderer != null) renderer.ForceRefresh();
        }
    }
}
