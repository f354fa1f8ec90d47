using UnityEngine;

/// <summary>
/// Builds and wires the UV seam marking tool.
/// </summary>
public class UVSeamMarkInstaller : MonoBehaviour
{
    public UVSeamMarks marks;
    public UVSeamMarkOverlay overlay;
    public UVSeamMarkController controller;

    public bool wired;

    public static UVSeamMarkInstaller Install(Transform parent, AppManager appManager,
        OrbitCamera orbitCam, PaintInputBlocker inputBlocker, StatusBarController statusBar,
        MeshAdjacencyCache adjacencyCache, UVUnwrapBaker unwrapBaker)
    {
        var existing = Object.FindAnyObjectByType<UVSeamMarkInstaller>(FindObjectsInactive.Include);
        // A second install returns the wired instance instead of adding duplicate components. An
        // unwired one found in the scene is reused and then wired.
        if (existing != null && existing.wired) return existing;

        var installer = existing;
        if (installer == null)
        {
            var installerObject = new GameObject("UVSeamMarking");
            installer = installerObject.AddComponent<UVSeamMarkInstaller>();
        }
        if (parent != null) installer.transform.SetParent(parent, false);
        installer.Wire(appManager, orbitCam, inputBlocker, statusBar, adjacencyCache, unwrapBaker);
        return installer;
    }

    public void Wire(AppManager appManager, OrbitCamera orbitCam, PaintInputBlocker inputBlocker,
                     StatusBarController statusBar, MeshAdjacencyCache adjacencyCache,
                     UVUnwrapBaker unwrapBaker)
    {
        // Wire adds components, so running it twice would stack duplicate marks, overlay and
        // controller.
        if (wired) return;

        marks = gameObject.AddComponent<UVSeamMarks>();
        overlay = gameObject.AddComponent<UVSeamMarkOverlay>();
        controller = gameObject.AddComponent<UVSeamMarkController>();

        controller.appManager = appManager;
        controller.orbitCamera = orbitCam;
        // Without an orbit camera the main camera is used, which may be null.
        controller.viewCamera = orbitCam != null ? orbitCam.GetComponent<Camera>() : Camera.main;
        controller.paintInputBlocker = inputBlocker;
        controller.statusBar = statusBar;
        controller.adjacencyCache = adjacencyCache;
        controller.marks = marks;
        controller.overlay = overlay;
        // The tool starts inactive and is turned on through SetToolActive.
        controller.active = false;

        // Hand the marks and the adjacency cache to the baker, which consults them when
        // unwrapping.
        if (unwrapBaker != null)
        {
            unwrapBaker.seamMarks = marks;
            unwrapBaker.adjacencyCache = adjacencyCache;
        }

        // And to the project, so the marks can be kept with it.
        var project = Object.FindAnyObjectByType<ProjectManager>(FindObjectsInactive.Include);
        if (project != null) project.seamMarks = marks;

        wired = true;
    }

    /// <summary>UI sync hook for the ribbon's active state.</summary>
    public void SetToolActive(bool on)
    {
        if (controller != null) controller.SetActive(on);
    }

    /// <summary>Let the overlay name an edge that buys nothing, after an unwrap says so.</summary>
    public void ShowUnwrapOutcome(UVUnwrapBaker baker)
    {
        if (baker == null || controller == null) return;
        controller.ShowIneffective(baker.lastSeamIneffectiveFaces);
    }
}
