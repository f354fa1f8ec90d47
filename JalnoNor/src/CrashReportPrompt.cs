using UnityEngine;
using UnityEngine.UIElements;

// Offers to send a report about the last session. Yes / No / Always, where "Always"
// is remembered in the user preferences and skips the question from then on.
//
// A modal overlay: the UI underneath takes no input while it is up.
public class CrashReportPrompt : MonoBehaviour
{
    public UIThemeController theme;
    public CrashReportUploader uploader;

    private UIDocument uiDocument;
    private VisualElement appRoot;
    private VisualElement overlay;
    private VisualElement box;
    private Toggle alwaysToggle;
    private PlayerLogScanResult pending;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument != null)
        {
            VisualElement root = uiDocument.rootVisualElement;
            // Overlay is attached under the element with class "app" when present, else the
            // document root.
            appRoot = (root.Q(null, "app") ?? root);
        }

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
    }

    // Entry point. Safe to call when nothing qualifies - it just returns.
    public void Offer(PlayerLogScanResult scan)
    {
        if (scan == null)
            return;

        // No endpoint configured means there is nowhere to send it, so don't ask.
        if (uploader == null || !uploader.IsConfigured())
            return;

        if (UserPreferences.GetAlwaysSendCrashReports())
        {
            // Always-send goes out without showing anything.
            uploader.Send(scan, "");
            return;
        }

        if (appRoot == null)
        {
            Debug.LogWarning("[CrashReportPrompt] Not initialized; no report sent.");
            return;
        }

        // Any previous prompt is removed first, so only one overlay exists and the newest scan
        // replaces the pending one.
        Hide();
        pending = scan;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Clicking outside the box counts as Decline.
            if (evt.target == overlay)
                Decline();
        });
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape)
                return;
            Decline();
            // Stopped so Escape does not reach handlers behind the modal.
            evt.StopPropagation();
        });

        box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        BuildView();
        appRoot.Add(overlay);
    }

    public void Hide()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }

        box = null;
        alwaysToggle = null;
    }

    private void BuildView()
    {
        box.Clear();

        Label title = new Label("Last Session Ended With an Error");
        title.AddToClassList("modal-title");
        box.Add(title);

        Label msg = new Label(BuildMessage());
        msg.AddToClassList("modal-message");
        box.Add(msg);

        alwaysToggle = new Toggle("Always send reports like this");
        // Starts unchecked each time; always-send is opted into only by ticking it here.
        alwaysToggle.value = false;
        box.Add(alwaysToggle);

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        Button noBtn = new Button { text = "No thanks" };
        noBtn.AddToClassList("modal-btn");
        noBtn.clicked += Decline;
        buttons.Add(noBtn);

        Button yesBtn = new Button { text = "Send report" };
        yesBtn.AddToClassList("modal-btn");
        yesBtn.AddToClassList("save-opt-confirm");
        yesBtn.clicked += Accept;
        buttons.Add(yesBtn);

        // Default focus is on No, so an accidental Enter declines.
        noBtn.schedule.Execute(() => noBtn.Focus());
    }

    // States what is being sent RIGHT NOW, not what the product may grow into later. A
    // promise about future payloads would quietly cover a future change of behavior.
    public string BuildMessage()
    {
        string head = pending != null && pending.endedAbruptly
            ? "JalnoNor closed unexpectedly during your last session."
            : "JalnoNor ran into an error during your last session.";

        return head +
               "\n\nMay I tell JalnoNor HQ what went wrong? It helps us find and fix the cause, " +
               "and it is the only way we hear about problems that only happen on your machine." +
               "\n\nWHAT IS SENT: the error messages themselves, and JalnoNor's own log of what it " +
               "was doing - with your Windows user name and every folder path removed." +
               "\n\nWHAT IS NOT SENT: no project files, no images, no models, no folder names, and " +
               "nothing else on your computer.";
    }

    private void Accept()
    {
        bool always = alwaysToggle != null && alwaysToggle.value;
        // Pending is taken and cleared before Hide, so a second click cannot send the same scan
        // twice.
        PlayerLogScanResult scanToSend = pending;
        pending = null;
        Hide();

        // "Always" is recorded on its own success path - it is not hostage to the report
        // getting through this once, or to the delivery working at all.
        if (always)
            UserPreferences.SetAlwaysSendCrashReports(true);

        if (uploader != null && scanToSend != null)
            uploader.Send(scanToSend, "");
    }

    private void Decline()
    {
        pending = null;
        Hide();
    }
}
