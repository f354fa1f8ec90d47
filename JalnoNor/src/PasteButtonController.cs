// The viewport's Paste button: pastes the clipboard image, as Ctrl+V does.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Wires the layout's "paste-btn" to PasteImageController.TryPasteImage (a paintable plane in an empty scene,
/// a reference image otherwise) and greys it out while the clipboard holds no image.
/// </summary>
public class PasteButtonController : MonoBehaviour
{
    public UIDocument uiDocument;
    public PasteImageController pasteImage;
    public float pollSeconds = 1f;

    private Button button;
    private float nextPoll;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (pasteImage == null) pasteImage = FindObjectOfType<PasteImageController>(true);
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        button = uiDocument.rootVisualElement.Q<Button>("paste-btn");
        if (button == null) return;
        button.clicked -= Paste;
        button.clicked += Paste;
        if (string.IsNullOrEmpty(button.tooltip)) button.tooltip = "Paste a clipboard image (Ctrl+V).";
    }

    private void Paste()
    {
        if (pasteImage != null) pasteImage.TryPasteImage();
    }

    private void Update()
    {
        if (button == null || Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + pollSeconds;
        button.SetEnabled(pasteImage != null && CWClipboardBridge.HasImage());
    }

    private void OnDestroy()
    {
        if (button != null) button.clicked -= Paste;
    }
}
