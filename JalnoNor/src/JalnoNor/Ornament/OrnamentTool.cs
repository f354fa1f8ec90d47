using UnityEngine;
namespace JalnoNor.Ornament
{
    // The Ornament tool: switches the ornament option bar, options panel and paint input blocking
    // on and off, and saves the settings when they change.
    public class OrnamentTool : MonoBehaviour
    {
        public OrnamentController controller;
        public OrnamentOptionBar optionBar;
        public OrnamentOptionsPanel optionsPanel;
        public PaintInputBlocker paintInputBlocker;
        public StatusBarController statusBar;
        public bool active;

        public void SetActive(bool on)
        {
            // Repeated calls with the same state do nothing, so the options panel is not reopened.
            if (active == on) return;
            active = on;
            if (paintInputBlocker != null) paintInputBlocker.ornamentToolActive = on;
            if (optionBar != null) optionBar.SetVisible(on);
            // Opening the tool opens its options, and closing it closes them.
            if (on && optionsPanel != null) optionsPanel.Open();
            // Close is only called when the panel is actually open.
            if (!on && optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close();
            if (on && statusBar != null)
                statusBar.SetStatus("Ornament: pick a Style on the top bar (your paint is carried over). Light Shell turns the painted ornament into a print whose wall is thin where the picture is bright. Pick the Brush to paint.");
        }

        /// <summary>
        /// Saves first so the bar and panel read the stored values after they refresh.
        /// </summary>
        public void SettingsChanged()
        {
            if (controller != null && controller.settings != null) controller.settings.Save();
            if (optionBar != null) optionBar.SyncFromTool();
            if (optionsPanel != null) optionsPanel.Refresh();
        }
    }
}
