using UnityEngine;

/// <summary>
/// THE SINGLE AUTHORITY FOR MENUS.
///
/// This is the same rule the toolbar obeys: buttons do not act on their own, they
/// route through one controller. FileCommands is that authority for the native
/// File menu, and for anything else that wants to do the same things.
///
/// Every method delegates to the component that already owns the action, so
/// there is no second copy of Save (or Open, or Export) left to drift.
///
/// WHY THIS IS NOT AN INTERFACE / A SCRIPTABLEOBJECT / A SERVICE LOCATOR.
/// A plain MonoBehaviour on a scene object, with references wired in the
/// Inspector. Nothing here registers itself, and nothing here has a
/// FindObjectOfType. A missing reference records why in lastReason and does
/// nothing; it never "helpfully" reaches for another object.
/// </summary>
public class FileCommands : MonoBehaviour
{
    // ================= References =================
    // Wired in the Inspector. No FindObjectOfType fallbacks.
    public NewProjectWindowController newProjectWindow;
    public OpenFileRouter openRouter;
    public ProjectsPanelController projectsPanel;
    public ProjectManager projectManager;
    public ProjectSaveButton saveButton;
    public ReferenceImageController referenceImages;
    public ReferenceMeshLoader referenceMesh;
    public ExportWindowController exportWindow;   // owns its own save dialog — reused, never reimplemented
    public FbxExportPanel fbxExport;
    public JalnoNor.Gltf.GlbExportRunner glbExport;
    public AuspexScaledExporter scaledExport;
    public MeshPanelController meshPanel;
    public AppManager appManager;
    public QuitCommand quitCommand;
    public CWMenuBarController menuBar;

    /// <summary>
    /// File New opens the New Project window. Without one, the mesh panel is
    /// cleared instead so the user starts fresh.
    /// </summary>
    public void New()
    {
        // The window wins over the mesh panel; only when neither is wired does New leave a reason
        // and do nothing.
        if (newProjectWindow != null) { newProjectWindow.SetOpen(true); return; }
        if (meshPanel != null) { meshPanel.ClearFromMenu(); return; }   // fallback: start fresh
        lastReason = "New: no New Project window and no mesh panel wired";
    }

    /// <summary>
    /// STARTING POINTS — File > New > [starter]. Every one of these goes through
    /// the New Project window instead of replacing geometry directly. All names are
    /// NewProjectWindowController's own handlers.
    /// </summary>
    public void Starter(string name)
    {
        // A missing window leaves every starter name unhandled, so the reason names the starter
        // that was asked for.
        if (newProjectWindow == null) { lastReason = "Starter '" + name + "': no New Project window wired"; return; }
        // Names are matched exactly and case-sensitively; any other spelling falls to the default
        // and changes nothing.
        switch (name)
        {
            case "square": newProjectWindow.OnSquare(); break;
            case "box": newProjectWindow.OnBox(); break;
            case "sphere": newProjectWindow.OnSphere(); break;
            case "ninesquare": newProjectWindow.OnNineSquare(); break;
            case "polytoria": newProjectWindow.OnPolytoria(); break;
            case "roblox": newProjectWindow.OnRoblox(); break;
            case "robloxr15": newProjectWindow.OnRobloxR15(); break;
            case "dynamichead": newProjectWindow.OnDynamicHead(); break;
            case "grass": newProjectWindow.OnGrass(); break;
            case "skybox": newProjectWindow.OnSkybox(); break;
            case "spherical": newProjectWindow.OnSpherical(); break;
            case "photomesh": newProjectWindow.OnPhotoMesh(); break;
            case "photopbr": newProjectWindow.OnPhotoPbr(); break;
            default:
                lastReason = "Unknown starter '" + name + "'";
                Debug.LogWarning("[FileCommands] " + lastReason);
                break;
        }
    }

    /// <summary>
    /// Holds only the most recent failure; a call that succeeds does not clear it, so read it right
    /// after the call you care about.
    /// </summary>
    public string lastReason = "";

    public void Open()
    {
        // Only the router branch refreshes the native menu; the projects panel fallback leaves the
        // Recents submenus as they were.
        if (openRouter != null) { openRouter.OpenDialog(); RefreshNativeMenu(); }
        else if (projectsPanel != null) { projectsPanel.OpenFromDialog(); }
        else { lastReason = "Open: no router and no projects panel wired"; }
    }

    /// <summary>
    /// OPEN <PATH> — open a specific file, with no dialog involved. Routing by
    /// extension is left to OpenFileRouter.
    /// </summary>
    public void OpenPath(string path)
    {
        if (openRouter == null) { lastReason = "OpenPath: no router wired"; return; }
        // The path is passed on unchecked; a null or empty path is the router's to handle.
        openRouter.OpenPath(path);
        RefreshNativeMenu();
    }

    /// <summary>
    /// Recents may have changed (a project was saved, an object loaded) without the
    /// File menu itself being opened, so the native menu is rebuilt here.
    /// </summary>
    private void RefreshNativeMenu()
    {
        if (menuBar != null) { menuBar.RefreshMenus(); }
    }

    /// <summary>
    /// Recent files, exactly what the File menu's Recents submenus show.
    /// </summary>
    public System.Collections.Generic.List<string> RecentProjects()
    {
        // Returns whatever RecentProjectFiles hands back, so the menu and any other caller see the
        // same list.
        return RecentProjectFiles.List();
    }

    public System.Collections.Generic.List<string> RecentObjects()
    {
        return RecentMeshFiles.List();
    }

    public void ImportReferenceImage()
    {
        if (referenceImages != null) referenceImages.AddReferenceImage();
        else lastReason = "Import Reference Image: no reference image controller wired";
    }

    public void ImportReferenceMesh()
    {
        if (referenceMesh != null) referenceMesh.OpenFileDialog();
        else lastReason = "Import Reference Mesh: no reference mesh loader wired";
    }

    /// <summary>
    /// Same gating the toolbar Save button uses, so the menu item and the button can
    /// never disagree about whether Save does anything.
    /// </summary>
    public bool CanSave()
    {
        // False when no save button is wired, even if a projects panel is, so Save may still be
        // callable while CanSave says no.
        return saveButton != null && saveButton.CanSave();
    }

    public bool HasProjectFile()
    {
        // A project counts as having a file only when its path is non-empty; an unsaved project
        // returns false.
        return projectManager != null && !string.IsNullOrEmpty(projectManager.currentProjectFilePath);
    }

    public void Save()
    {
        // The menu is refreshed after saving because the saved file may now head the recent
        // projects list.
        if (projectsPanel != null) { projectsPanel.SaveCurrentOrOpen(); RefreshNativeMenu(); }
        else lastReason = "Save: no projects panel wired";
    }

    public void SaveAs()
    {
        if (projectsPanel != null) { projectsPanel.SaveAs(); RefreshNativeMenu(); }
        else lastReason = "Save As: no projects panel wired";
    }

    public void ExportTextures()
    {
        if (exportWindow != null) exportWindow.Export();
        else lastReason = "Export Textures: no export window wired";
    }

    public void ExportTexturesAs()
    {
        if (exportWindow != null) exportWindow.ExportAs();
        else lastReason = "Export Textures As: no export window wired";
    }

    /// <summary>
    /// Only requires the export window to be wired, not
    /// ExportWindowController.CanExport().
    /// </summary>
    public bool CanExportTextures()
    {
        // A wired window is enough to enable the entries, so Export may still be refused by the
        // window itself.
        return exportWindow != null;
    }

    public bool CanExportMesh()
    {
        // The FBX panel's model check gates only the FBX entry; the glTF export has no check of
        // its own here.
        return fbxExport != null && fbxExport.HasModel();
    }

    // Does the loaded model have a real-world size? Gates the two measured exports.
    public bool ScaleReady()
    {
        return scaledExport != null && scaledExport.ScaleReady();
    }

    // Current measured size, shown next to the scaled export menu entries.
    public string MeshScaleStatus()
    {
        if (scaledExport == null) return "Measured export is not available.";
        // Asks ScaleReady again rather than caching, so the text follows the latest measurement.
        return scaledExport.ScaleReady()
            ? scaledExport.SizeText()
            : "Not measured yet - use the Auspex Trium tool to set a real-world size.";
    }

    public void ExportMeshFbx()
    {
        if (fbxExport != null) fbxExport.OnExportClicked();
        else lastReason = "Export Mesh (FBX): no FBX export panel wired";
    }

    public void ExportMeshGlb()
    {
        if (glbExport != null) glbExport.Run();
        else lastReason = "Export Mesh (glTF): no GLB export runner wired";
    }

    // Same exports, sized in real-world units by AuspexScaledExporter.
    public void ExportMeshGlbScaled()
    {
        if (scaledExport != null) scaledExport.ExportGlb();
        else lastReason = "Export Mesh (measured glTF): no scaled exporter wired";
    }

    public void ExportMeshStlScaled()
    {
        if (scaledExport != null) scaledExport.ExportStl();
        else lastReason = "Export Mesh (measured STL): no scaled exporter wired";
    }

    /// <summary>
    /// Close All is exactly what MeshPanelController's own Close does.
    /// </summary>
    public void CloseAll()
    {
        if (meshPanel != null) { meshPanel.ClearFromMenu(); return; }
        // Without the mesh panel, Close does nothing rather than clearing the scene some other
        // way.
        lastReason = "Close: no mesh panel wired - refusing to wipe without asking";
        Debug.LogWarning("[FileCommands] " + lastReason);
    }

    /// <summary>
    /// Quit goes through <see cref="QuitCommand"/>, the single quit authority.
    /// </summary>
    public void Quit()
    {
        // Without the quit command the app stays open; there is no direct quit fallback.
        if (quitCommand != null) quitCommand.Quit();
        else { lastReason = "Quit: no quit command wired - refusing to quit unguarded"; Debug.LogWarning("[FileCommands] " + lastReason); }
    }

}
