// The project's Roblox export dialog: a modal offering the Shirt, Pants and T-Shirt exports of the avatar.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Built inside the UI document like the app's other modals. Each button runs one
/// <see cref="RobloxClothingExporter"/> export and closes the dialog.
/// </summary>
public class RobloxExportDialogController : MonoBehaviour
{
    public RobloxClothingExporter exporter;
    public RobloxAvatarController avatar;
    public StatusBarController statusBar;

    VisualElement appRoot;
    VisualElement overlay;

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        VisualElement root = doc.rootVisualElement;
        appRoot = root.Q(className: "app") ?? root;
    }

    public bool IsOpen
    {
        get { return overlay != null; }
    }

    public void Show()
    {
        if (appRoot == null)
        {
            Debug.LogWarning("[RobloxExportDialog] Not initialized.");
            return;
        }
        if (avatar == null || !avatar.IsRobloxAvatarLoaded())
        {
            if (statusBar != null) statusBar.SetStatus("Load the Roblox avatar first (New Project > Roblox).");
            return;
        }
        Hide();
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == overlay) Hide(); });
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape) return;
            Hide();
            evt.StopPropagation();
        });

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);
        Label title = new Label("Export for Roblox");
        title.AddToClassList("modal-title");
        box.Add(title);
        Label message = new Label("Shirt and Pants use Roblox's 585x559 clothing template (Shirt: torso and arms, Pants: torso and legs). A T-Shirt is the torso front as a square image.");
        message.AddToClassList("modal-message");
        box.Add(message);

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);
        AddButton(buttons, "Shirt", RobloxClothingExporter.Kind.Shirt);
        AddButton(buttons, "Pants", RobloxClothingExporter.Kind.Pants);
        AddButton(buttons, "T-Shirt", RobloxClothingExporter.Kind.TShirt);
        Button cancel = new Button(Hide);
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        buttons.Add(cancel);

        appRoot.Add(overlay);
        cancel.Focus();
    }

    void AddButton(VisualElement row, string text, RobloxClothingExporter.Kind kind)
    {
        Button b = new Button(() =>
        {
            Hide();
            if (exporter != null) exporter.Export(kind);
        });
        b.text = text;
        b.AddToClassList("modal-btn");
        b.AddToClassList("save-opt-confirm");
        row.Add(b);
    }

    public void Hide()
    {
        if (overlay == null) return;
        overlay.RemoveFromHierarchy();
        overlay = null;
    }
}
