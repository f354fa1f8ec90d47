// The settings' "Reset Preferences": clears every saved preference after a confirming second click.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Built into the layout's "reset-preferences" element. The first click arms the button for a few seconds;
/// a second click in that time deletes all saved preferences (PlayerPrefs). Settings already loaded keep
/// their values until the app restarts.
/// </summary>
public class ResetPreferencesPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public float confirmSeconds = 4f;

    private Button button;
    private float armedUntil = -1f;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (button != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement.Q("reset-preferences");
        if (host == null) return;
        button = new Button(OnClick);
        button.text = "Reset Preferences";
        button.tooltip = "Forget every saved setting and go back to the defaults (takes full effect after a restart).";
        button.AddToClassList("tbtn");
        host.Add(button);
    }

    private void OnClick()
    {
        if (Time.unscaledTime > armedUntil)
        {
            armedUntil = Time.unscaledTime + confirmSeconds;
            button.text = "Click again to reset";
            Report("Click Reset Preferences again to forget every saved setting.");
            return;
        }
        armedUntil = -1f;
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
        button.text = "Reset Preferences";
        Report("Preferences reset to the defaults. Restart JalnoNor for every setting to take them.");
    }

    private void Update()
    {
        if (button != null && armedUntil > 0f && Time.unscaledTime > armedUntil)
        {
            armedUntil = -1f;
            button.text = "Reset Preferences";
        }
    }

    private void Report(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
