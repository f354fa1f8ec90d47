using System;
using UnityEngine;
using UnityEngine.UIElements;

/// The themed modal the one-time cloud-sync Save warning shows.
///
/// Built inside the UI document, so it is styled like the rest of the app's dialogs.
/// It shows at most once per folder (gated on UserPreferences), so it never nags.
public class CloudSyncWarningDialog : MonoBehaviour
{
    /// Project-wide off switch. When false the warning never shows.
    public bool warningEnabled = true;

    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement appRoot;
    private VisualElement overlay;
    private VisualElement box;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument != null)
        {
            var root = uiDocument.rootVisualElement;
            // Falls back to the document root when no element carries the "app" class.
            appRoot = root.Q(className: "app") ?? root;
        }
        // The true argument also finds a controller on an inactive object.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
    }

    /// Called right after a project saves. Warns at most ONCE per folder: marks the
    /// folder before showing, so re-saving never prompts again. Cheap no-op when the
    /// preference is off, the path is empty, or the folder is not cloud-managed.
    public void CheckAfterSave(string savedPath)
    {
        if (!warningEnabled || string.IsNullOrEmpty(savedPath)) return;

        string client = CloudSyncFolder.SyncClientFor(savedPath);
        if (string.IsNullOrEmpty(client)) return;

        // The mark is kept per containing folder, so any file later saved beside this one is
        // covered by the same mark.
        string folder = System.IO.Path.GetDirectoryName(savedPath);
        if (string.IsNullOrEmpty(folder)) return;

        if (UserPreferences.WasCloudFolderWarned(folder)) return;

        // Mark BEFORE showing, so a save made behind the modal also cannot re-prompt.
        UserPreferences.MarkCloudFolderWarned(folder);
        Show(client, folder);
    }

    public void Show(string client, string folder)
    {
        if (appRoot == null)
        {
            // Initialize() may not have run; say so instead of silently showing nothing.
            Debug.LogWarning("[CloudSyncWarningDialog] Not initialized; skipping the " + client
                             + " notice for '" + folder + "'.");
            return;
        }
        // Clearing any open notice first keeps two overlays from stacking.
        Hide();

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only a press on the backdrop itself closes it. Presses inside the box bubble up with
            // the box or one of its children as the target.
            if (evt.target == overlay) Hide();   // click outside the box closes it
        }, TrickleDown.NoTrickleDown);
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Other keys pass through untouched.
            if (evt.keyCode != KeyCode.Escape) return;
            Hide();
            // Stops Escape from reaching handlers further up once it has closed the notice.
            evt.StopPropagation();
        }, TrickleDown.NoTrickleDown);

        box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var title = new Label("This Folder Is Synced by " + client);
        title.AddToClassList("modal-title");
        box.Add(title);

        // Deliberately meek. The save already succeeded, so this is a heads-up about ONE
        // thing the program cannot control - not a warning that the project is in danger.
        var message = new Label(
              "Your project saved fine. This is a heads-up, not a problem."
            + "\n\n"
            + "Saving here is safe: when " + client + " is busy with a file, JalnoNor waits and tries again, and a save that cannot finish "
              + "never touches the project you already have."
            + "\n\n"
            + "The one thing JalnoNor cannot control: " + client + " can move a project "
              + "to the cloud to free up space, and reopening it then has to download the whole file first - which can look like JalnoNor "
              + "has frozen when it is really waiting on the network. To avoid that, right-click this folder in File Explorer and choose "
              + "\"Always keep on this device\", or keep projects in a folder " + client + " does not sync."
              + "\n\n" + folder);
        message.AddToClassList("modal-message");
        box.Add(message);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        var ok = new Button();
        ok.text = "Got it";
        ok.AddToClassList("modal-btn");
        ok.AddToClassList("save-opt-confirm");   // reuse the solid accent style
        ok.clicked += Hide;
        buttons.Add(ok);

        appRoot.Add(overlay);
        // Focus is set after the overlay is attached, since an element outside a panel cannot take
        // focus. This also starts keyboard events, Escape included, inside the overlay.
        ok.Focus();
    }

    public void Hide()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            // Clearing the fields makes Hide safe to call repeatedly, as Show does before
            // building.
            overlay = null;
        }
        box = null;
    }
}
