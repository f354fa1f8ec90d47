/*
 * Wires the help-link buttons of the start menu. Initialize finds the buttons and the command-line
 * label by name under the given root, hooks each button to a handler, fills the label with usage
 * text and hides it. The link and feedback handlers open a URL with Application.OpenURL. An unset
 * link, an unset address or a missing tutor is reported through Say instead. The label is only
 * looked up in Initialize, so before that call SetCommandLineShowing changes just the flag.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Start-New-Project menu - the help links.
///
/// Opens the community links in the browser, hands over to the AI tutor, starts a feedback
/// e-mail, and shows or hides the command-line help text.
/// </summary>
public class NewProjectHelpLinks : MonoBehaviour
{
    public string discordUrl  = "https://www.paintapp.example/discord/";
    public string forumUrl    = "https://www.paintapp.example/forum/";
    public string facebookUrl = "https://www.facebook.com/paintapp.example";
    public string feedbackEmail = "feedback@paintapp.example";

    public NewProjectWindowController window;
    public UIThemeController theme;
    public TutorWindowController tutorWindow;
    public StatusBarController statusBar;

    // Hidden by default.
    public bool commandLineShowing;

    Button discordBtn;
    Button forumBtn;
    Button facebookBtn;
    Button aiBtn;
    Button feedbackBtn;
    Button cmdLineBtn;
    Label  cmdLineText;

    public void Initialize(VisualElement root)
    {
        // With a null root no button is wired and cmdLineText stays null.
        if (root == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        discordBtn   = root.Q<Button>("np-discord-btn");
        forumBtn     = root.Q<Button>("np-forum-btn");
        facebookBtn  = root.Q<Button>("np-facebook-btn");
        aiBtn        = root.Q<Button>("np-ai-btn");
        feedbackBtn  = root.Q<Button>("np-feedback-btn");
        cmdLineBtn   = root.Q<Button>("np-cmdline-btn");
        cmdLineText  = root.Q<Label>("np-cmdline-text");

        // The lambdas read the url fields at click time, so changing discordUrl after Initialize
        // still changes what the button opens.
        if (discordBtn != null)  discordBtn.clicked  += () => OpenLink("Discord", discordUrl);
        if (forumBtn != null)    forumBtn.clicked    += () => OpenLink("Forum", forumUrl);
        if (facebookBtn != null) facebookBtn.clicked += () => OpenLink("Facebook", facebookUrl);
        if (aiBtn != null)       aiBtn.clicked       += OnAskAI;
        if (feedbackBtn != null) feedbackBtn.clicked += OnFeedback;
        if (cmdLineBtn != null)  cmdLineBtn.clicked  += ToggleCommandLine;

        if (cmdLineText != null) cmdLineText.text = CommandLineHelp();
        // Hides the label and resets commandLineShowing, whatever value it had in the Inspector.
        SetCommandLineShowing(false);

        AccentHoverButton.AttachAll(theme, discordBtn, forumBtn, facebookBtn, aiBtn, feedbackBtn, cmdLineBtn);
    }

    public void OpenLink(string what, string url)
    {
        // NewProjectFooterBar passes an empty string when its own link source is missing, so that
        // case also ends here with a status message.
        if (string.IsNullOrEmpty(url)) { Say("The " + what + " link has not been set up yet."); return; }
        Application.OpenURL(url);
    }

    public void OnAskAI()
    {
        if (tutorWindow == null) tutorWindow = FindObjectOfType<TutorWindowController>(true);
        if (tutorWindow == null) { Say("The AI tutor is not available in this build."); return; }
        // When window is wired, the new-project window is closed before the tutor opens.
        if (window != null) window.SetOpen(false);
        tutorWindow.Open();
    }

    public void OnFeedback()
    {
        if (string.IsNullOrEmpty(feedbackEmail)) { Say("The feedback address has not been set up yet."); return; }
        string subject = "JalnoNor " + Application.version + " feedback (" + Application.platform + ")";
        // EscapeDataString turns spaces in the subject into %20, so the mailto query stays valid.
        Application.OpenURL("mailto:" + feedbackEmail + "?subject=" + System.Uri.EscapeDataString(subject));
    }

    public void ToggleCommandLine()
    {
        SetCommandLineShowing(!commandLineShowing);
    }

    public void SetCommandLineShowing(bool show)
    {
        commandLineShowing = show;
        if (cmdLineText != null) cmdLineText.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public string CommandLineHelp()
    {
        // On macOS the file paths must follow `open -a JalnoNor --args`. Every other platform, the
        // editor included, is shown JalnoNor.exe.
        string exe = Application.platform == RuntimePlatform.OSXPlayer
            ? "open -a JalnoNor --args"
            : "JalnoNor.exe";
        return "Start JalnoNor with files:\n"
            + "  " + exe + " ship.fbx\n"
            + "  " + exe + " ship.fbx reference.png\n"
            + "  " + exe + " MyProject.mpaintz\n"
            + "Any model, image or project JalnoNor can open works. Put quotes around a path with spaces in it. Flags starting with - are left for Unity.";
    }

    // Status bar when available, plus the log.
    void Say(string message)
    {
        // The search includes inactive objects and runs again on each call until a status bar is
        // found.
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(message);
        Debug.Log("[NewProject] " + message);
    }
}
