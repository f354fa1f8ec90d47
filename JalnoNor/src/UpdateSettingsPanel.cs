/*
 * Builds the update section: a status label, Check Now and Download buttons, and a startup-check
 * checkbox stored through UserPreferences. Refresh rebuilds the status text and button states from
 * UpdateChecker; it runs after building, after each Check Now click and on every OnStateChanged.
 * With a null checker the controls are still built, but Refresh greys out Check Now and hides
 * Download.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings > Software Update ("section-update"): where the last check stands, Check Now,
/// Download when a newer version is out, and whether to check at startup (remembered).
/// </summary>
public class UpdateSettingsPanel : MonoBehaviour
{
    public UIThemeController theme;

    UpdateChecker checker;
    Label status;
    Button checkNow, download;

    public void Initialize(UIDocument doc, UpdateChecker updateChecker)
    {
        checker = updateChecker;
        // Unlike the other panels, a null checker does not stop the build; Refresh handles that
        // case.
        if (doc == null || doc.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement section = doc.rootVisualElement.Q("section-update");
        if (section == null) return;
        VisualElement body = section is CollapsibleSection c ? c.Content : section;

        status = new Label();
        status.style.whiteSpace = WhiteSpace.Normal;
        body.Add(status);
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        // Refresh runs right after the call so the status line and button reflect whatever the
        // checker reports at that moment.
        checkNow = new Button(() => { if (checker != null) checker.CheckNow(true); Refresh(); }) { text = "Check Now" };
        download = new Button(() => { if (checker != null) checker.OpenDownloadPage(); }) { text = "Download" };
        checkNow.AddToClassList("tbtn");
        download.AddToClassList("tbtn");
        row.Add(checkNow);
        row.Add(download);
        body.Add(row);
        var auto = new Toggle("Check at startup") { tooltip = "Look for a newer version a few seconds after JalnoNor starts." };
        CheckboxToggle.Attach(auto, theme);
        // The default of true keeps startup checks on until the user turns them off.
        CheckboxToggle.Set(auto, UserPreferences.GetUpdateCheckOnStartup(true), theme);
        auto.RegisterValueChangedCallback(e => UserPreferences.SaveUpdateCheckOnStartup(e.newValue));
        body.Add(auto);
        if (checker != null) checker.OnStateChanged += Refresh;
        Refresh();
    }

    void OnDestroy()
    {
        if (checker != null) checker.OnStateChanged -= Refresh;
    }

    void Refresh()
    {
        // Nothing is built when Initialize returned early, so the buttons would be null as well.
        if (status == null) return;
        if (checker == null) { status.text = "Update checks are not available."; checkNow.SetEnabled(false); download.style.display = DisplayStyle.None; return; }
        status.text = "This is JalnoNor " + checker.CurrentVersion() + ". " + checker.StatusLine();
        // Check Now is disabled while a check is running, and Download is shown only while
        // updateAvailable is set.
        checkNow.SetEnabled(!checker.isChecking);
        download.style.display = checker.updateAvailable ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
