using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Start-New-Project menu - the social link row along the bottom.
///
/// Each footer button gets an icon from Resources and opens its link, through
/// NewProjectHelpLinks when it is wired, otherwise straight in the browser.
/// </summary>
public class NewProjectFooterBar : MonoBehaviour
{
    public NewProjectHelpLinks helpLinks;
    public WelcomeWindowController welcome;
    public UIThemeController theme;

    // One icon per footer button, loaded from Resources. A missing file does not break the
    // page: that button shows a short text label instead.
    public string facebookIcon = "Icons/social-facebook";
    public string youtubeIcon = "Icons/social-youtube";
    public string discordIcon = "Icons/social-discord";
    public string forumIcon = "Icons/social-forum";
    public string docsIcon = "Icons/social-docs";

    Button facebookBtn;
    Button youtubeBtn;
    Button discordBtn;
    Button forumBtn;
    Button docsBtn;

    public void Initialize(VisualElement root)
    {
        if (root == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Any of these queries may return null, and every later step checks for that.
        facebookBtn = root.Q<Button>("np-foot-facebook-btn");
        youtubeBtn  = root.Q<Button>("np-foot-youtube-btn");
        discordBtn  = root.Q<Button>("np-foot-discord-btn");
        forumBtn    = root.Q<Button>("np-foot-forum-btn");
        docsBtn     = root.Q<Button>("np-foot-docs-btn");

        SetIcon(facebookBtn, facebookIcon, "f");
        SetIcon(youtubeBtn,  youtubeIcon,  "YT");
        SetIcon(discordBtn,  discordIcon,  "D");
        SetIcon(forumBtn,    forumIcon,    "F");
        SetIcon(docsBtn,     docsIcon,     "?");

        // Handlers are attached only to buttons that were found.
        if (facebookBtn != null) facebookBtn.clicked += OnFacebook;
        if (youtubeBtn  != null) youtubeBtn.clicked  += OnYouTube;
        if (discordBtn  != null) discordBtn.clicked  += OnDiscord;
        if (forumBtn    != null) forumBtn.clicked    += OnForum;
        if (docsBtn     != null) docsBtn.clicked     += OnDocs;

        // Hover / focus accent following the JalnoNor theme.
        AccentHoverButton.AttachAll(theme, facebookBtn, youtubeBtn, discordBtn, forumBtn, docsBtn);
    }

    /// <summary>
    /// With no helpLinks wired, the URL is empty and Open then does nothing.
    /// </summary>
    public void OnFacebook() { Open("Facebook", helpLinks != null ? helpLinks.facebookUrl : ""); }
    public void OnDiscord()  { Open("Discord",  helpLinks != null ? helpLinks.discordUrl  : ""); }
    public void OnForum()    { Open("Forum",    helpLinks != null ? helpLinks.forumUrl    : ""); }

    public void OnYouTube()
    {
        // The YouTube link already lives on the welcome window, so reuse it instead of
        // duplicating a second URL.
        if (welcome == null) welcome = FindObjectOfType<WelcomeWindowController>(true);
        // The welcome window is looked up once and cached for later clicks.
        Open("YouTube", welcome != null ? welcome.youtubeUrl : "");
    }

    public void OnDocs()
    {
        if (welcome == null) welcome = FindObjectOfType<WelcomeWindowController>(true);
        Open("Documentation", welcome != null ? welcome.documentationUrl : "");
    }

    void Open(string what, string url)
    {
        // Going through helpLinks gives a status message for an empty URL. The direct path
        // silently ignores an empty URL.
        if (helpLinks != null) { helpLinks.OpenLink(what, url); return; }
        if (!string.IsNullOrEmpty(url)) Application.OpenURL(url);
    }

    void SetIcon(Button btn, string iconResource, string fallbackText)
    {
        if (btn == null) return;

        // The text is cleared first, so a loaded icon shows without a label next to it.
        btn.text = string.Empty;

        var icon = Resources.Load<Texture2D>(iconResource);
        if (icon == null)
        {
            btn.text = fallbackText;
            Debug.LogWarning("[NewProject] Footer icon '" + iconResource
                + "' not found; the button shows '" + fallbackText + "' instead.");
            return;
        }

        var glyph = new VisualElement();
        glyph.AddToClassList("np-foot-glyph");
        // The glyph ignores picking, so clicks reach the button.
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.backgroundImage = new StyleBackground(icon);
        btn.Add(glyph);
    }
}
