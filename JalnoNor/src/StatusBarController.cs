using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Manages the bottom status bar — shows current state, messages, and active warnings.
/// </summary>
public class StatusBarController : MonoBehaviour
{
    private Label statusLabel;
    private Label modelNameLabel;
    public AppManager appManager;
    public TutorAppState tutorState;

    public void Initialize(UIDocument doc, AppManager app)
    {
        appManager = app;
        var root = doc.rootVisualElement;

        statusLabel = root.Q<Label>("status-label");
        modelNameLabel = root.Q<Label>("model-name-label");

        // The state handler runs once immediately so the label is right before the first state
        // change arrives.
        appManager.OnStateChanged += HandleStateChanged;
        HandleStateChanged(appManager.currentState);
    }

    void OnDestroy()
    {
        if (appManager != null)
            appManager.OnStateChanged -= HandleStateChanged;
    }

    public void SetStatus(string message)
    {
        if (statusLabel == null) return;
        statusLabel.text = message;
        // StyleKeyword.Null clears the inline colour left by a coloured SetStatus, returning to
        // the USS colour.
        statusLabel.style.color = StyleKeyword.Null; // Reset to default
    }

    public void SetStatus(string message, Color color)
    {
        if (statusLabel == null) return;
        statusLabel.text = message;
        statusLabel.style.color = color;
    }

    public void SetWarning(string message)
    {
        SetStatus(message, new Color(1f, 0.42f, 0.47f));
        // Every refusal the user sees counts as "stuck" for tutor purposes.
        if (tutorState != null) tutorState.NoteRefusal(message);
    }

    void HandleStateChanged(AppManager.AppState state)
    {
        SetStatus("State: " + state.ToString());
        RefreshModelLabel();
    }

    /// <summary>Current model name, followed by its triangle and vertex counts when they are known.</summary>
    public void RefreshModelLabel()
    {
        if (modelNameLabel == null || appManager == null) return;
        // No model name clears the label, even if counts are set.
        if (string.IsNullOrEmpty(appManager.currentModelName))
        {
            modelNameLabel.text = "";
            return;
        }
        string full = appManager.currentModelName;
        // Zero or negative counts are treated as unknown and omitted; "N0" adds group separators,
        // e.g. 12345 -> "12,345".
        if (appManager.currentModelPolyCount > 0)
            full = full + "  -  " + appManager.currentModelPolyCount.ToString("N0") + " tris";
        if (appManager.currentModelVertexCount > 0)
            full = full + ", " + appManager.currentModelVertexCount.ToString("N0") + " verts";
        // Assigning only on change avoids relayout when the text is the same.
        if (modelNameLabel.text != full) modelNameLabel.text = full;
    }


    /// <summary>Recounts the current model and refreshes the label when the counts were updated.</summary>
    public void RecountModel()
    {
        if (appManager == null || modelNameLabel == null) return;
        // Label is refreshed only when RecountModel reports that the counts were updated.
        if (appManager.RecountModel())
            RefreshModelLabel();
    }
}
