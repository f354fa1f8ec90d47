using UnityEngine;

namespace JalnoNor.Planet
{
    // Turns the planet tool on and off: the paint input block, the option bar and the options page follow it.
    public class PlanetTool : MonoBehaviour
    {
        public PlanetController controller;
        public PlanetOptionBar optionBar;
        public PlanetOptionsPanel optionsPanel;
        public PaintInputBlocker paintInputBlocker;
        public StatusBarController statusBar;

        public bool active;

        public void SetActive(bool on)
        {
            // No-op when unchanged, so the panel is not reopened and the status text not reset.
            if (active == on) return;
            active = on;

            if (paintInputBlocker != null) paintInputBlocker.planetToolActive = on;
            if (optionBar != null) optionBar.SetVisible(on);
            // Closes only when open, so turning the tool off never opens the page by toggling.
            if (on && optionsPanel != null) optionsPanel.Open();
            else if (!on && optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close();
            if (on && statusBar != null)
                statusBar.SetStatus("Planet: Look, Craters and Depth on the top bar, then Rebuild. More... has every setting. Pick the Brush to paint.");
        }

        // an option changed: save the settings and bring the bar and the options page up to date
        public void SettingsChanged()
        {
            // The settings on the controller are saved, which may be a different component than
            // the panel's.
            if (controller != null && controller.settings != null) controller.settings.Save();
            if (optionBar != null) optionBar.SyncFromTool();
            if (optionsPanel != null) optionsPanel.Refresh();
        }
    }
}
