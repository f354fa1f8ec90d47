// The Torsavan View on/off button on the JalsaVo realtime window.

using UnityEngine;
using UnityEngine.UI;

namespace JalsaVo
{
    /// <summary>
    /// WireButton makes a click toggle the realtime renderer; UpdateVisual shows its state in the button's
    /// text and colours.
    /// </summary>
    public class TorsavanToggleRealtimeButton : MonoBehaviour
    {
        public JalsaVoRealtime realtimeRenderer;
        public Button button;
        public Text buttonText;
        public Image buttonImage;

        private bool wired;

        public void WireButton()
        {
            if (button == null || wired) return;
            button.onClick.AddListener(OnClick);
            wired = true;
        }

        public void UpdateVisual()
        {
            bool on = realtimeRenderer != null && realtimeRenderer.isRealtimeActive;
            if (buttonText != null)
            {
                buttonText.text = on ? "● TORSAVAN VIEW: ON" : "○ TORSAVAN VIEW: OFF";
                buttonText.color = on ? new Color(0.35f, 0.95f, 0.55f, 1f) : new Color(0.75f, 0.75f, 0.8f, 0.85f);
            }
            if (buttonImage != null)
            {
                buttonImage.color = on ? new Color(0.14f, 0.18f, 0.16f, 0.95f) : new Color(0.14f, 0.14f, 0.18f, 0.95f);
            }
        }

        private void OnClick()
        {
            if (realtimeRenderer == null) return;
            realtimeRenderer.ToggleRealtimeActive();
            UpdateVisual();
        }

        private void OnDestroy()
        {
            if (button != null && wired) button.onClick.RemoveListener(OnClick);
        }
    }
}
