using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Drives the #wasd-navigation-toggle checkbox in the side menu.
///
/// WHEN ON  : W A S D Q E fly the camera.
/// WHEN OFF : W flips the canvas top to bottom, D left to right, A / S roll.
///
/// The preference is saved with UserPreferences. If the user turns it on while the canvas
/// is flipped the canvas is put back the right way round, since the keys that flipped it
/// now fly the camera instead.
/// </summary>
public class NavigationSettingsPanel : MonoBehaviour
{
    public UIDocument             uiDocument;
    public ViewportKeyboardNavigation keyboardNav;
    public CanvasFlipController   canvasFlip;
    public StatusBarController    statusBar;

    // Theme used to style the checkbox; looked up in the scene when left null.
    public UIThemeController mpCheckboxTheme;

    /// <summary>
    /// Update keeps calling TryWire every frame until the toggle is found, since the document tree
    /// may not exist at Start.
    /// </summary>
    public bool wired;
    Toggle toggle;

    void Start()
    {
        // Apply the saved value straight away rather than waiting for the panel document
        // to be wired.
        ApplyToFly(UserPreferences.GetWasdNavigation(true));
    }

    void Update()
    {
        if (wired) return;
        TryWire();
    }

    public void TryWire()
    {
        // FindObjectOfType takes the first UIDocument found in the scene.
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        toggle = uiDocument.rootVisualElement.Q<Toggle>("wasd-navigation-toggle");
        if (toggle == null) return;

        // Need the theme BEFORE Refresh, otherwise the initial paint is Unity's mark.
        if (mpCheckboxTheme == null) mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
        CheckboxToggle.Attach(toggle, mpCheckboxTheme);

        // Setting the value without notify keeps startup from calling SetWasd, which would save,
        // post a status and unflip.
        toggle.SetValueWithoutNotify(UserPreferences.GetWasdNavigation(true));
        CheckboxToggle.Refresh(toggle, mpCheckboxTheme);
        // The callback is registered only after the initial value is set.
        toggle.RegisterValueChangedCallback(evt => SetWasd(evt.newValue));
        wired = true;
    }

    public void SetWasd(bool on)
    {
        UserPreferences.SaveWasdNavigation(on);
        ApplyToFly(on);

        if (canvasFlip == null) canvasFlip = FindObjectOfType<CanvasFlipController>();
        if (statusBar  == null) statusBar  = FindObjectOfType<StatusBarController>();

        string status = on
            ? "WASD navigation on: W A S D Q E fly the camera."
            : "WASD navigation off: W flips the canvas top to bottom, D left to right, A / S roll.";

        // The canvas is unflipped only when turning WASD on. Turning it off leaves the flip state
        // alone.
        if (on && canvasFlip != null && (canvasFlip.flipH || canvasFlip.flipV))
        {
            canvasFlip.Unflip();
            status += " The canvas was flipped - it is back the right way round.";
        }

        if (statusBar != null) statusBar.SetStatus(status);

        // This syncs the checkbox when SetWasd is called from code. Setting it without notify
        // avoids re-entering SetWasd.
        if (toggle != null && toggle.value != on)
        {
            toggle.SetValueWithoutNotify(on);
            CheckboxToggle.Refresh(toggle, mpCheckboxTheme);
        }
    }

    void ApplyToFly(bool on)
    {
        if (keyboardNav == null) keyboardNav = FindObjectOfType<ViewportKeyboardNavigation>();
        // If no navigation component is found, the setting is still saved and only the fly state
        // is skipped.
        if (keyboardNav != null) keyboardNav.navigationEnabled = on;
    }
}
