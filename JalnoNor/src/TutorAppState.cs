using System.Text;
using UnityEngine;

/// <summary>
/// A small snapshot of what the app is doing right now, for the tutor's system prompt.
///
/// The tutor already knows how the app works, because that is what the corpus is for. What it
/// does not know is the user's situation: which mode is open, whether a model is loaded, whether
/// registration has gone through. Without that the answers are generic - "open the Tools panel"
/// when the panel is in fact already open and the user has mis-clicked somewhere else.
///
/// It reads things that already exist; ModeController.currentMode is the live answer for the
/// sidebar mode.
/// </summary>
public class TutorAppState : MonoBehaviour
{
    public ModeController modeController;
    public ToolsPanel toolsPanel;
    public AppManager appManager;
    public RegistrationManager registration;

    /// <summary>
    /// The last refusal the app showed and when. Set by whoever wrote the message rather than
    /// by polling the UI, so the tutor still sees the message after it has faded.
    /// </summary>
    public string lastErrorText = "";
    /// <summary>
    /// Starts far in the past so no refusal counts as recent before one is noted.
    /// </summary>
    public float lastErrorTime = -999f;
    public float errorWindowSeconds = 60f;

    /// <summary>
    /// Build truncates at this many characters, which can cut the last line mid-value.
    /// </summary>
    public int maxChars = 1000; // keep the system prompt small

    /// <summary>
    /// Keeps the most recent block so it can be inspected after the question has been sent.
    /// </summary>
    public string lastBlock = "";

    /// <summary>
    /// The registration state in the words the user sees: "registered", "trial", or
    /// "unknown" when no registration manager is wired.
    /// </summary>
    public string RegistrationWord()
    {
        if (registration == null) return "unknown";
        return registration.IsRegistered() ? "registered" : "trial";
    }

    public void NoteRefusal(string message)
    {
        // An empty message clears the stored refusal instead of recording a blank one.
        if (string.IsNullOrEmpty(message)) { lastErrorText = ""; return; }
        lastErrorText = TutorHistory.Clip(message, 160);
        // Unscaled time, so pausing or slowing game time does not stretch the refusal window.
        lastErrorTime = Time.unscaledTime;
    }

    /// <summary>
    /// Builds the block. Every field is optional and every read is guarded: a broken reference
    /// must cost the line, not the whole question.
    /// </summary>
    public string Build()
    {
        var sb = new StringBuilder();
        if (modeController != null)
            Line(sb, "sidebar mode", modeController.currentMode.ToString());
        if (toolsPanel != null)
            Line(sb, "active tool", toolsPanel.CurrentTool);
        if (appManager != null)
        {
            Line(sb, "app state", appManager.currentState.ToString());
            bool loaded = !string.IsNullOrEmpty(appManager.currentModelName);
            Line(sb, "model loaded", loaded ? "yes" : "no");
            // Triangle count is only reported when a model name is present and the count is
            // positive.
            if (loaded && appManager.currentModelPolyCount > 0)
                Line(sb, "model triangles", appManager.currentModelPolyCount.ToString());
        }
        Line(sb, "registration", RegistrationWord());
        Line(sb, "platform", Application.platform.ToString());
        Line(sb, "app version", Application.version);

        // Refusals older than the window are left out so a stale message does not colour new
        // answers.
        if (!string.IsNullOrEmpty(lastErrorText) &&
            Time.unscaledTime - lastErrorTime <= errorWindowSeconds)
            Line(sb, "last refusal", lastErrorText);

        string s = sb.ToString().TrimEnd();
        if (s.Length > maxChars) s = s.Substring(0, maxChars);
        lastBlock = s;
        return s;
    }

    private static void Line(StringBuilder sb, string key, string value)
    {
        // Empty values drop the whole line instead of printing a bare key.
        if (string.IsNullOrEmpty(value)) return;
        sb.Append(key).Append(": ").Append(value).Append('\n');
    }
}
