using UnityEngine;
using TriLibCore.SFB;

/// <summary>
/// One place to go for every kind of thing that can be imported, both from
/// the Import menu and from files dropped into the browser. This only decides
/// what to do with a path and calls the doer.
///
/// Each doer already exists and already handles its own file dialog cancel. This
/// class just finds the panel that owns it and hands it the path. Targets are
/// looked up lazily, because in builds where a module is off the menu row is
/// simply absent and the lookup never runs.
/// </summary>
public class ImportRouter : MonoBehaviour
{
    /// <summary>
    /// Showing the result. Same as the other target fields here, found in the
    /// scene when not wired in the inspector.
    /// </summary>
    public StatusBarController statusBar;

    public PaintEngine paintEngine;
    public OpenFileRouter openFileRouter;
    public ModelImporter modelImporter;
    public ProjectsPanelController projectsPanel;
    public ReferenceMeshLoader referenceMeshLoader;
    public MeshMergeController meshMergeController;
    public AnimationFileLoader animationFileLoader;
    public ClipboardStarterController clipboardStarter;
    public LayersPanel layersPanel;
    public ReferenceImageController referenceImages;
    public SkyboxBackgroundController skyboxBackground;
    public StampManager stampManager;
    public AbrImporter abrImporter;
    public TextureLibraryManager textureLibrary;
    public MaterialFolderImporter materialFolderImporter;
    public ZipAddRouter zipAddRouter;
    public OnlineMaterialWindowController onlineWindow;
    public RuntimeFontLibrary fontLibrary;
    public UVTransferController uvTransferController;

    // --- Doers, called from the Import menu ---

    public void AnyFile()
    {
        OpenFileRouter o = Get(ref openFileRouter);
        if (o == null) { Missing("Open"); return; }
        o.OpenDialog();
    }

    public void Model()
    {
        ModelImporter m = Get(ref modelImporter);
        if (m == null) { Missing("Model import"); return; }
        m.OpenFileDialog();
    }

    public void Project()
    {
        ProjectsPanelController p = Get(ref projectsPanel);
        if (p == null) { Missing("Project open"); return; }
        p.OpenFromDialog();
    }

    public void AddMesh()
    {
        MeshMergeController c = Get(ref meshMergeController);
        if (c == null) { Missing("Add a mesh"); return; }
        c.OpenAddMeshDialog();
    }

    public void ReferenceMesh()
    {
        ReferenceMeshLoader r = Get(ref referenceMeshLoader);
        if (r == null) { Missing("Reference mesh"); return; }
        r.OpenFileDialog();
    }

    public void Animation()
    {
        AnimationFileLoader a = Get(ref animationFileLoader);
        if (a == null) { Missing("Animation"); return; }
        a.OpenFileDialog();
    }

    /// <summary>Picks a whole image, the main painting surface.</summary>
    public void Image()
    {
        ClipboardStarterController c = Get(ref clipboardStarter);
        if (c == null) { Missing("Image import"); return; }
        string path = PickImage("Import Image");
        if (string.IsNullOrEmpty(path))
        {
            return; // dialog cancel, nothing yet to report
        }
        c.RouteImage(path);
    }

    /// <summary>
    /// Fills the active paint layer. Never a new layer.
    /// </summary>
    public void ImageIntoLayer()
    {
        LayersPanel l = Get(ref layersPanel);
        if (l == null) { Missing("Layer image import"); return; }
        l.ImportImageIntoActiveLayer();
    }

    public void ReferenceImage()
    {
        ReferenceImageController c = Get(ref referenceImages);
        if (c == null) { Missing("Reference image"); return; }
        c.AddReferenceImage();
    }

    public void Skybox()
    {
        SkyboxBackgroundController c = Get(ref skyboxBackground);
        if (c == null) { Missing("Skybox"); return; }
        c.ChooseSkybox();
    }

    public void ImageBrush()
    {
        StampManager s = Get(ref stampManager);
        if (s == null) { Missing("Image brush"); return; }
        s.LoadImageStampFromDialog();
    }

    public void AbrBrushes()
    {
        AbrImporter a = Get(ref abrImporter);
        if (a == null) { Missing("Photoshop brush"); return; }
        a.ImportFromDialog();
    }

    public void Texture()
    {
        TextureLibraryManager t = Get(ref textureLibrary);
        if (t == null) { Missing("Texture"); return; }
        t.LoadImageTextureFromDialog();
    }

    public void MaterialFolder()
    {
        MaterialFolderImporter m = Get(ref materialFolderImporter);
        if (m == null) { Missing("Material folder"); return; }
        // The folder is recorded as last used only when a path was picked, so cancelling keeps the
        // old start folder.
        string start = FolderRouter.Start(FolderPurpose.ImportTexture);
        string path = ModernFolderPicker.PickFolder("Import Material Folder", start);
        if (!string.IsNullOrEmpty(path))
        {
            FolderRouter.RecordUse(FolderPurpose.ImportTexture, path);
            m.ImportPath(path);
        }
    }

    public void ZipFile()
    {
        ZipAddRouter z = Get(ref zipAddRouter);
        if (z == null) { Missing("Zip import"); return; }
        string start = FolderRouter.Start(FolderPurpose.ImportModel);
        string picked = null;
        // The path is read straight after Open returns, so this relies on the callback having run
        // by then; if not, picked stays null and the import quietly does nothing.
        FilePicker.Open(
            "Add Zip",
            start,
            new[]
            {
                new TriLibCore.SFB.ExtensionFilter("Zip Files", "zip"),
                new TriLibCore.SFB.ExtensionFilter("All Files", "*"),
            },
            false,
            paths =>
            {
                if (paths.Count > 0) { picked = paths[0]; }
            });
        if (string.IsNullOrEmpty(picked))
        {
            return;
        }
        // Shares the model purpose with model imports, so zip and model pickers open in the same
        // folder.
        FolderRouter.RecordUse(FolderPurpose.ImportModel, picked);
        z.AddZip(picked);
    }

    public void OnlineMaterials()
    {
        OnlineMaterialWindowController o = Get(ref onlineWindow);
        if (o == null) { Missing("Online materials"); return; }
        o.SetOpen(true);
    }

    public void Font()
    {
        RuntimeFontLibrary f = Get(ref fontLibrary);
        if (f == null) { Missing("Font import"); return; }
        f.ImportFontFromDialog();
    }

    public void UvTransfer()
    {
        UVTransferController u = Get(ref uvTransferController);
        if (u == null) { Missing("UV transfer"); return; }
        u.BeginTransfer();
    }

    // --- Dropping ---

    /// <summary>True when the build can take this kind of thing at all.</summary>
    public bool HasTarget(string id)
    {
        // Ids not listed, including a typo, return false, the same as a module absent from the
        // build.
        switch (id)
        {
            case "any": return Get(ref openFileRouter) != null;
            case "model": return Get(ref modelImporter) != null;
            case "project": return Get(ref projectsPanel) != null;
            case "addmesh": return Get(ref meshMergeController) != null;
            case "refmesh": return Get(ref referenceMeshLoader) != null;
            case "animation": return Get(ref animationFileLoader) != null;
            case "image": return Get(ref clipboardStarter) != null;
            case "imagelayer": return Get(ref layersPanel) != null;
            case "refimage": return Get(ref referenceImages) != null;
            case "skybox": return Get(ref skyboxBackground) != null;
            case "brush": return Get(ref stampManager) != null;
            case "abr": return Get(ref abrImporter) != null;
            case "texture": return Get(ref textureLibrary) != null;
            case "materialfolder": return Get(ref materialFolderImporter) != null;
            case "zip": return Get(ref zipAddRouter) != null;
            case "online": return Get(ref onlineWindow) != null;
            case "font": return Get(ref fontLibrary) != null;
            case "uvtransfer": return Get(ref uvTransferController) != null;
        }
        return false;
    }

    /// <summary>Whether a model is loaded, so rows that need one can be greyed.</summary>
    public bool HasModel()
    {
        PaintEngine pe = Get(ref paintEngine);
        // A model counts as loaded only while the paint engine reports painting.
        return pe != null && pe.isPainting;
    }

    /// <summary>
    /// Looks up the scene once per field, including inactive objects, and caches the hit. A miss
    /// stays null and searches again next call.
    /// </summary>
    T Get<T>(ref T field) where T : Component
    {
        if (field == null)
        {
            field = FindObjectOfType<T>(true);
        }
        return field;
    }

    /// <summary>
    /// One picked image at a time, for buttons that were never built for several.
    /// </summary>
    string PickImage(string title)
    {
        string start = ImageDialogFolder.Start();
        string picked = null;
        FilePicker.Open(
            title,
            start,
            ImageFileExtensions.Filters(),
            false,
            paths =>
            {
                if (paths.Count > 0) { picked = paths[0]; }
            });
        return picked;
    }

    void Missing(string what)
    {
        Report(what + " is not available in this build.");
    }

    /// <summary>Status line for the menu, which has no way of its own to say so.</summary>
    public void Report(string msg)
    {
        // With no status bar in the scene, messages go to the Unity log instead of being lost.
        StatusBarController s = Get(ref statusBar);
        if (s != null)
        {
            s.SetStatus(msg);
        }
        else
        {
            Debug.Log("[ImportRouter] " + msg);
        }
    }
}
