using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Adds the two wire-curation brushes (Hide lines / Reveal lines) to the app.
///
/// The tool, the in-viewport cursor, the option bar and the falling-line bursts are created on
/// one object and wired to the app's services here, so they can be moved in or out of the
/// project as one unit.
/// </summary>
public class WireRevealInstaller : MonoBehaviour
{
    public WireRevealTool tool;
    public WireRevealCursor cursor;
    public WireRevealOptionBar optionBar;
    public WireRevealFallingLines falling;

    // True once Wire ran, so a second install does not lay the bar down twice.
    public bool wired;

    /// <summary>
    /// Returns the live installer untouched if one is already wired; an unwired one found in the
    /// scene is reused instead of adding a second object.
    /// </summary>
    public static WireRevealInstaller Install(Transform parent, UIDocument uiDoc, AppManager appManager, PaintEngine paintEngine, OrbitCamera orbitCam, PaintInputBlocker inputBlocker, StatusBarController statusBar)
    {
        // The true argument makes inactive installers count too, so a disabled one is not
        // duplicated.
        WireRevealInstaller existing = FindObjectOfType<WireRevealInstaller>(true);
        if (existing != null && existing.wired) return existing;

        WireRevealInstaller installer = existing;
        if (installer == null)
        {
            GameObject go = new GameObject("WireReveal");
            installer = go.AddComponent<WireRevealInstaller>();
        }
        if (parent != null) installer.transform.SetParent(parent, false);

        installer.Wire(uiDoc, appManager, paintEngine, orbitCam, inputBlocker, statusBar);
        return installer;
    }

    /// <summary>
    /// Runs once per installer; the wired flag guards against adding the four components twice.
    /// </summary>
    public void Wire(UIDocument uiDoc, AppManager appManager, PaintEngine paintEngine, OrbitCamera orbitCam, PaintInputBlocker inputBlocker, StatusBarController statusBar)
    {
        if (wired) return;

        // Falls back to Camera.main when no orbit camera is given; the cursor repeats that
        // fallback each frame if this is still null.
        Camera view = orbitCam != null ? orbitCam.GetComponent<Camera>() : Camera.main;

        tool = gameObject.AddComponent<WireRevealTool>();
        cursor = gameObject.AddComponent<WireRevealCursor>();
        optionBar = gameObject.AddComponent<WireRevealOptionBar>();
        falling = gameObject.AddComponent<WireRevealFallingLines>();

        tool.appManager = appManager;
        tool.paintEngine = paintEngine;
        tool.viewCamera = view;
        tool.orbitCamera = orbitCam;
        tool.paintInputBlocker = inputBlocker;
        tool.uiDocument = uiDoc;
        tool.statusBar = statusBar;
        // Brush settings, wireframe and simplify tool are looked up in the scene, inactive ones
        // included, and may be null.
        tool.brushSettings = FindObjectOfType<DecalSettings>(true);
        tool.optionBar = optionBar;
        tool.wireframe = FindObjectOfType<WireframeOverlay>(true);
        tool.simplifyTool = FindObjectOfType<DecimateBrushTool>(true);
        tool.falling = falling;
        // The simplify tool gets a back-reference, so both sides must be wired before Subscribe
        // runs.
        if (tool.simplifyTool != null) tool.simplifyTool.wireReveal = tool;
        tool.Subscribe();

        cursor.viewCamera = view;
        cursor.tool = tool;
        cursor.paintInputBlocker = inputBlocker;

        optionBar.uiDocument = uiDoc;
        optionBar.theme = FindObjectOfType<UIThemeController>(true);
        optionBar.tool = tool;

        // Set last, so a throw above leaves the installer unwired and a later Install tries again.
        wired = true;
    }
}
