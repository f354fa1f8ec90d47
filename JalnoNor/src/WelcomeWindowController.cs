/*
 * Wires up the welcome screen once Initialize is called with the UI document and scale panel. It
 * looks up named elements; hooks the size-preset, link, tutorial, update and logo buttons; and
 * reopens the new-project window on its remembered page. A size preset turns a multiple into a UI
 * scale through ScaleFor, pushes that scale to the panel, and re-highlights whichever preset
 * matches the current scale. The update row follows the update checker through an event
 * subscription, which OnDestroy removes. Opening and closing are handed to the new-project window,
 * and Toggle and SetOpen(true) open it on its starters page.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class WelcomeWindowController : MonoBehaviour
{
    public UIScaleSettingsPanel uiScalePanel;
    public NewProjectWindowController newProjectWindow;
    public TutorialController tutorial;
    public UIThemeController theme;

    public string youtubeUrl = "https://paintapp.example/videos/";
    public string documentationUrl = "https://www.paintapp.example/docs";

    /// <summary>
    /// These multiples are applied to the panel's auto-fit scale. With no panel they scale a base
    /// of 0.8, so little, medium and big give 0.64, 0.8 and 1.0.
    /// </summary>
    public float littleMultiple = 0.8f;
    public float mediumMultiple = 1.00f;
    public float bigMultiple = 1.25f;

    private VisualElement brandLogo;
    private Button littleBtn;
    private Button mediumBtn;
    private Button bigBtn;
    private Button youtubeBtn;
    private Button docsBtn;
    private Button tutorialBtn;
    private Label versionLabel;
    private Label creditLabel;
    private VisualElement updateRow;
    private Label updateLabel;
    private Button updateBtn;
    public UpdateChecker updateChecker;
    public ModeController modeController;

    /// <summary>
    /// Until this runs every element field is null, and the refresh and accent methods return
    /// early. Each lookup is null-checked, so a layout that lacks an element only loses that
    /// feature.
    /// </summary>
    public void Initialize(UIDocument doc, UIScaleSettingsPanel scalePanel)
    {
        uiScalePanel = scalePanel;
        // The true argument includes inactive objects in the search, so a disabled theme or window
        // is still found.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (newProjectWindow == null) newProjectWindow = FindObjectOfType<NewProjectWindowController>(true);

        var root = doc.rootVisualElement;

        brandLogo = root.Q("brand-logo");
        littleBtn = root.Q<Button>("welcome-ui-little-btn");
        mediumBtn = root.Q<Button>("welcome-ui-medium-btn");
        bigBtn = root.Q<Button>("welcome-ui-big-btn");
        youtubeBtn = root.Q<Button>("welcome-youtube-btn");
        docsBtn = root.Q<Button>("welcome-docs-btn");
        versionLabel = root.Q<Label>("welcome-version");
        creditLabel = root.Q<Label>("welcome-credit");
        if (versionLabel != null) versionLabel.text = "JalnoNor " + Application.version;
        if (creditLabel != null) creditLabel.text = "by Jane Doe and John Roe";

        // Update notice + button: hidden until the background check finds a newer
        // release, then shown with a manual "Update now" action (opens the download
        // page).
        updateRow = root.Q("welcome-update-row");
        updateLabel = root.Q<Label>("welcome-update-label");
        updateBtn = root.Q<Button>("welcome-update-btn");
        if (updateBtn != null)
            updateBtn.clicked += () => { if (updateChecker != null) updateChecker.OpenDownloadPage(); };
        // Subscribing first and then refreshing covers both cases: a check result that arrives
        // later, and one that finished before this point.
        if (updateChecker != null) updateChecker.OnStateChanged += RefreshUpdateNotice;
        RefreshUpdateNotice();

        if (littleBtn != null) littleBtn.clicked += () => ApplySize(littleMultiple);
        if (mediumBtn != null) mediumBtn.clicked += () => ApplySize(mediumMultiple);
        if (bigBtn != null) bigBtn.clicked += () => ApplySize(bigMultiple);
        if (youtubeBtn != null) youtubeBtn.clicked += () => OpenUrl(youtubeUrl);
        if (docsBtn != null) docsBtn.clicked += () => OpenUrl(documentationUrl);

        tutorialBtn = root.Q<Button>("welcome-tutorial-btn");
        if (tutorialBtn != null)
        {
            // Without a tutorial the button is hidden rather than wired. With one, a click closes
            // this window first and then starts the tour.
            if (tutorial != null)
                tutorialBtn.clicked += () => { SetOpen(false); tutorial.StartTour(); };
            else
                tutorialBtn.style.display = DisplayStyle.None;
        }

        // Welcome window buttons take the accent color on hover,
        // not the grey house highlight; size preset buttons get it when active.
        AccentHoverButton.AttachAll(theme, youtubeBtn, docsBtn, tutorialBtn);

        if (brandLogo != null)
            brandLogo.RegisterCallback<PointerDownEvent>(OnLogoDown);

        RefreshSizeHighlight();

        // Reopen on the page the tabs remember.
        if (newProjectWindow != null && newProjectWindow.tabs != null)
            newProjectWindow.OpenToPage(newProjectWindow.tabs.RememberedPage());
    }

    // The logo toggles the settings through the mode controller,
    // or the window itself when there is none.
    private void OnLogoDown(PointerDownEvent evt)
    {
        if (modeController != null) modeController.ToggleSettings();
        else Toggle();
        // Keeps the pointer-down from reaching ancestor elements once the logo has handled it.
        evt.StopPropagation();
    }

    /// <summary>
    /// Without a scale panel nothing is applied, but the highlight is still recomputed.
    /// </summary>
    private void ApplySize(float multiple)
    {
        if (uiScalePanel != null)
            uiScalePanel.Set(ScaleFor(multiple));
        RefreshSizeHighlight();
    }

    /// <summary>
    /// Multiplies the panel's auto-fit scale and snaps the result to the panel's step. For example,
    /// auto-fit 1.1 times the little multiple 0.8 gives 0.88; a 5% step is 0.05, and 0.88 / 0.05 =
    /// 17.6 rounds to 18, giving 0.9. A step of zero or less returns the unsnapped value.
    /// </summary>
    public float ScaleFor(float multiple)
    {
        if (uiScalePanel == null) return 0.8f * multiple;
        float raw = uiScalePanel.AutoFitScale() * multiple;
        float step = uiScalePanel.stepPercent / 100f;
        if (step <= 0f) return raw;
        return Mathf.Round(raw / step) * step;
    }

    private void OpenUrl(string url)
    {
        if (!string.IsNullOrEmpty(url))
            Application.OpenURL(url);
    }


    /// <summary>
    /// Removes the handler added in Initialize, so the checker stops calling into this destroyed
    /// component.
    /// </summary>
    private void OnDestroy()
    {
        if (updateChecker != null) updateChecker.OnStateChanged -= RefreshUpdateNotice;
    }

    // Shows the update notice when the background check found a newer release,
    // otherwise hides it. Safe to call any time (it subscribes to the checker).
    public void RefreshUpdateNotice()
    {
        if (updateRow == null) return;
        bool hasUpdate = updateChecker != null && updateChecker.updateAvailable;
        updateRow.style.display = hasUpdate ? DisplayStyle.Flex : DisplayStyle.None;
        if (!hasUpdate) return;

        string text = "JalnoNor " + updateChecker.latestVersion + " is available.";
        if (!string.IsNullOrEmpty(updateChecker.releaseNotes))
            text += " " + updateChecker.releaseNotes;
        if (updateLabel != null) updateLabel.text = text;
    }

    /// <summary>
    /// With no panel, the stored preference is read with 0.8 as its default argument, matching
    /// ScaleFor's no-panel base. If it reads 0.8, only medium (0.8 × 1.0) lights up, since little
    /// is 0.64 and big 1.0. Two presets can both light if their multiples snap to the same scale.
    /// </summary>
    public void RefreshSizeHighlight()
    {
        float current = uiScalePanel != null
            ? uiScalePanel.CurrentScale()
            : UserPreferences.GetUIScale(0.8f);

        SetAccent(littleBtn, MatchesSize(current, littleMultiple));
        SetAccent(mediumBtn, MatchesSize(current, mediumMultiple));
        SetAccent(bigBtn, MatchesSize(current, bigMultiple));
    }

    // Compare against the same scale ApplySize writes, clamped to the panel's range.
    private bool MatchesSize(float current, float multiple)
    {
        float target = ScaleFor(multiple);
        if (uiScalePanel != null) target = uiScalePanel.ClampScale(target);
        // The 0.005 tolerance absorbs float error from the multiply and the step rounding.
        return Mathf.Abs(current - target) < 0.005f;
    }

    /// <summary>
    /// Inline styles override class styles, so turning the accent off must both remove the classes
    /// and reset every inline color to StyleKeyword.Null. Turning it on with a theme applies the
    /// accent inline, at 16% alpha for the plate and 45% for the border.
    /// </summary>
    private void SetAccent(Button btn, bool on)
    {
        if (btn == null) return;
        if (on)
        {
            btn.AddToClassList("accent-soft-bg");
            btn.AddToClassList("accent-fg");
            btn.AddToClassList("accent-border");
            if (theme != null)
            {
                Color acc = theme.GetAccent();
                btn.style.backgroundColor = new Color(acc.r, acc.g, acc.b, 0.16f);
                btn.style.color = acc;
                theme.SetBorderColor(btn, new Color(acc.r, acc.g, acc.b, 0.45f));
            }
        }
        else
        {
            btn.RemoveFromClassList("accent-soft-bg");
            btn.RemoveFromClassList("accent-fg");
            btn.RemoveFromClassList("accent-border");
            // Back to the stylesheet's grey house look.
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = StyleKeyword.Null;
            btn.style.borderTopColor = StyleKeyword.Null;
            btn.style.borderRightColor = StyleKeyword.Null;
            btn.style.borderBottomColor = StyleKeyword.Null;
            btn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    public bool IsOpen => newProjectWindow != null && newProjectWindow.IsOpen;

    public void Toggle()
    {
        if (newProjectWindow == null) return;
        // Welcome mode (and the logo toggle) goes to the starters page.
        newProjectWindow.TogglePage("starters");
        RefreshSizeHighlight();
    }

    public void SetOpen(bool value)
    {
        if (newProjectWindow == null) return;
        // Opening re-highlights the presets so they reflect the scale in effect at that moment;
        // closing leaves them as they are.
        if (value) { newProjectWindow.OpenToPage("starters"); RefreshSizeHighlight(); }
        else newProjectWindow.SetOpen(false);
    }
}
