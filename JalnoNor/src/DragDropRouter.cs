/*
 * Routes files dropped on the window to the matching importer. A drop armed for the photo-mesh
 * zone or containing a project file is handled as a whole. Otherwise each path is classified in
 * turn as material (folder, zip, mpbr), model, image or a recognised unreadable format, and
 * anything else is logged and ignored. Only the first material and the first model in a drop are
 * used. Images cascade from the cursor and become a starter plane or a reference window depending
 * on whether any model exists.
 */
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public class DragDropRouter : MonoBehaviour
{
    public AppManager appManager;
    public ReferenceImageController referenceImages;
    public UVPreviewController uvPreview;
    public UIDocument uiDocument;
    public ClipboardStarterController clipboardStarter;
    public MaterialFolderImporter materialFolderImporter;
    public ZipAddRouter zipAddRouter;
    public FileCommands fileCommands;
    public OpenFileRouter openFileRouter;
    public PhotoMeshDropZone photoMeshDropZone;
    public string uvDisplayElementName = "uv-display";
    public string[] modelExtensions = ModelFileExtensions.All;
    public string[] imageExtensions = ImageFileExtensions.All;
    public float multiImageCascadePx = 32f;
    /// <summary>
    /// Set by OpenDroppedProject before the open is attempted, whether or not it succeeds.
    /// </summary>
    public string lastProjectDrop = "";
    private bool subscribed;
    /// <summary>
    /// Per-drop flags read by HandleImageDrop and reset at the start of each routed drop.
    /// </summary>
    private bool dropBatchHasModel;
    private bool dropMadePlane;

    void Update()
    {
        // Polled each frame because the receiver may appear after this component starts; the flag
        // stops a second subscription.
        if (!subscribed && CWDragDropReceiver.Instance != null)
        {
            CWDragDropReceiver.Instance.FilesDropped += OnFilesDropped;
            subscribed = true;
            Debug.Log("[DragDropRouter] Subscribed to drag-and-drop receiver.");
        }
    }

    void OnDestroy()
    {
        if (subscribed && CWDragDropReceiver.Instance != null)
        {
            CWDragDropReceiver.Instance.FilesDropped -= OnFilesDropped;
        }
        subscribed = false;
    }

    public void OnFilesDropped(string[] paths)
    {
        if (paths == null || paths.Length == 0)
        {
            return;
        }

        // Photo-to-Mesh drop zone is armed: the first image it accepts ends the drop, so that
        // picture never also becomes a reference window or a stroke placement.
        if (photoMeshDropZone != null && photoMeshDropZone.IsArmed())
        {
            // Only image paths are offered. If the zone accepts none of them, the drop falls
            // through to normal routing, images included.
            for (int i = 0; i < paths.Length; i++)
            {
                if (string.IsNullOrEmpty(paths[i]) || !IsIn(GetExtension(paths[i]), imageExtensions))
                {
                    continue;
                }
                if (photoMeshDropZone.TakeDroppedImage(paths[i]))
                {
                    return;
                }
            }
        }

        // A dropped project takes the whole drop -- never a model/material/image import.
        for (int i = 0; i < paths.Length; i++)
        {
            // A project anywhere in the list wins, even after other files. paths.Length - 1 counts
            // every other entry, empty ones too.
            if (OpenFileRouter.IsProjectPath(paths[i]))
            {
                OpenDroppedProject(paths[i], paths.Length - 1);
                return;
            }
        }

        Vector2 cursor = GetCursorScreenPosition();
        bool doneModel = false;
        bool doneMaterial = false;
        int imageOffsetIndex = 0;

        // Computed over the whole drop first, so an image listed before a model still knows a
        // model is coming.
        dropBatchHasModel = BatchContainsModel(paths);
        dropMadePlane = false;

        for (int i = 0; i < paths.Length; i++)
        {
            string path = paths[i];
            if (string.IsNullOrEmpty(path))
            {
                continue;
            }

            string ext = GetExtension(path);

            // A folder counts as a material whatever its name, and this test runs before the model
            // check.
            bool isMaterial = Directory.Exists(path) || ext == "zip" || ext == "mpbr";
            if (isMaterial)
            {
                if (doneMaterial)
                {
                    Debug.Log("[DragDropRouter] Only the first material in a drop is imported. Ignored: " + path);
                }
                else if (materialFolderImporter != null)
                {
                    doneMaterial = true;
                    // GetZipRouter fills the field by a scene search when needed, so zipAddRouter
                    // is set if this passes.
                    if (ext == "zip" && GetZipRouter() != null)
                    {
                        zipAddRouter.AddZip(path);
                    }
                    else
                    {
                        materialFolderImporter.ImportPath(path);
                    }
                }
                else
                {
                    Debug.LogWarning("[DragDropRouter] No MaterialFolderImporter wired; cannot import the dropped material: " + path);
                }
                continue;
            }

            if (IsIn(ext, modelExtensions))
            {
                if (doneModel)
                {
                    // Later models are skipped without a log, unlike later materials.
                    continue;
                }
                doneModel = true;
                if (appManager != null)
                {
                    appManager.askResolutionOnNextLoad = true;
                    appManager.LoadModelFromPath(path);
                }
                else
                {
                    Debug.LogWarning("[DragDropRouter] No AppManager wired; cannot load model.");
                }
                continue;
            }

            if (IsIn(ext, imageExtensions))
            {
                // With 32 px, the third image (index 2) spawns 64 px right and 64 px lower. The
                // index advances for every image, even one that becomes a plane or fails to load.
                float cascade = multiImageCascadePx * imageOffsetIndex;
                Vector2 spawn = new Vector2(cursor.x + cascade, cursor.y - cascade);
                HandleImageDrop(path, spawn);
                imageOffsetIndex++;
                continue;
            }

            // Checked only after the material, model and image tests, so those extensions never
            // reach this.
            if (ReallusionFormatGuard.IsReallusionFile(path))
            {
                ShowReallusionNotice(path);
                continue;
            }

            Debug.Log("[DragDropRouter] Ignoring unsupported file: " + path);
        }
    }

    /// <summary>
    /// An iClone project can't be read. Log it and say so in the import-error dialog
    /// rather than leaving it to fail silently.
    /// </summary>
    public void ShowReallusionNotice(string path)
    {
        Debug.Log("[DragDropRouter] Reallusion native file dropped, not readable: " + path);
        ImportErrorDialogController dialog = FindAnyObjectByType<ImportErrorDialogController>(FindObjectsInactive.Include);
        // Without a dialog in the scene the log line is the only notice.
        if (dialog != null)
        {
            dialog.ShowMessage("iClone file", ReallusionFormatGuard.MessageFor(path));
        }
    }

    /// <summary>
    /// Open a dropped project through the standard open path. The other files in a
    /// multi-file drop are ignored, as with the other single-file drops.
    /// </summary>
    public void OpenDroppedProject(string path, int othersIgnored)
    {
        lastProjectDrop = path;
        if (fileCommands == null)
        {
            fileCommands = FindAnyObjectByType<FileCommands>(FindObjectsInactive.Include);
        }
        if (openFileRouter == null)
        {
            openFileRouter = FindAnyObjectByType<OpenFileRouter>(FindObjectsInactive.Include);
        }

        Debug.Log("[DragDropRouter] Opening dropped project: " + path + (othersIgnored > 0 ? " (" + othersIgnored + " other file(s) in the drop ignored)" : ""));
        // FileCommands is preferred and OpenFileRouter is used only when it is absent.
        if (fileCommands != null)
        {
            fileCommands.OpenPath(path);
        }
        else if (openFileRouter != null)
        {
            openFileRouter.OpenPath(path);
        }
        else
        {
            Debug.LogWarning("[DragDropRouter] No FileCommands / OpenFileRouter - cannot open the dropped project: " + path);
        }
    }

    ZipAddRouter GetZipRouter()
    {
        if (zipAddRouter == null)
        {
            zipAddRouter = FindAnyObjectByType<ZipAddRouter>(FindObjectsInactive.Include);
        }
        return zipAddRouter;
    }

    void OpenImportConsoleWarnings()
    {
        // Returns quietly when no console exists; otherwise the filter is set to warnings before
        // opening.
        ConsoleWindowController console = FindObjectOfType<ConsoleWindowController>(true);
        if (console == null)
        {
            return;
        }
        console.SetFilter(ConsoleWindowController.FilterMode.Warnings);
        console.Open();
    }

    bool BatchContainsModel(string[] paths)
    {
        for (int i = 0; i < paths.Length; i++)
        {
            if (string.IsNullOrEmpty(paths[i]))
            {
                continue;
            }

            if (IsIn(GetExtension(paths[i]), modelExtensions))
            {
                return true;
            }

            if (Directory.Exists(paths[i]))
            {
                return true;
            }

            // A lone mpbr file does not count as a model here, though a zip or folder does.
            if (GetExtension(paths[i]) == "zip")
            {
                return true;
            }
        }

        return false;
    }

    void HandleImageDrop(string path, Vector2 screenPos)
    {
        // No model in the scene or the drop -> starter plane wearing the image
        if (clipboardStarter != null && !dropBatchHasModel && !dropMadePlane
            && !clipboardStarter.SceneHasModel()
            && clipboardStarter.RouteImage(path))
        {
            dropMadePlane = true;
            return;
        }

        // Convert the Screen position to the document's local Panel coordinate space
        IPanel panel = (uiDocument != null && uiDocument.rootVisualElement != null)
            ? uiDocument.rootVisualElement.panel
            : null;

        Vector2 panelPos = Vector2.zero;
        bool hadLocalPos = panel != null;
        if (hadLocalPos)
        {
            // Input System screen positions start at the bottom-left and panel space at the
            // top-left, hence the y flip.
            panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        }

        // Detect drops on the open UV preview panel
        if (hadLocalPos && IsUVPanelOpen() && IsPointInUVMap(panelPos))
        {
            Debug.Log("Alternate texture? " + path);
            return;
        }

        if (referenceImages == null)
        {
            Debug.LogWarning("[DragDropRouter] No ReferenceImageController wired; cannot load reference image.");
            return;
        }

        ReferenceImageWindow created = referenceImages.LoadReferenceFromFile(path);
        if (created == null)
        {
            return;
        }

        // Only place at the cursor when the panel position is known.
        if (hadLocalPos)
        {
            referenceImages.PlaceWindowAtPanelPoint(created, panelPos);
        }

    }

    bool IsUVPanelOpen()
    {
        // The controller's flag wins; the resolved display of the uv-panel element is the
        // fallback.
        if (uvPreview != null)
        {
            return uvPreview.isVisible;
        }

        VisualElement panel = QueryRoot("uv-panel");
        return panel != null && panel.resolvedStyle.display != DisplayStyle.None;
    }

    bool IsPointInUVMap(Vector2 panelPos)
    {
        VisualElement display = QueryRoot(uvDisplayElementName);
        if (display == null)
        {
            return false;
        }

        Rect bound = display.worldBound;
        // A zero-size bound means the element has no layout yet, so nothing counts as inside.
        if (bound.width <= 0f || bound.height <= 0f)
        {
            return false;
        }

        return bound.Contains(panelPos);
    }

    VisualElement QueryRoot(string elementName)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return null;
        }
        return uiDocument.rootVisualElement.Q<VisualElement>(elementName);
    }

    Vector2 GetCursorScreenPosition()
    {
        // Falls back from mouse to any pointer, then to the screen centre.
        if (Mouse.current != null)
        {
            return Mouse.current.position.ReadValue();
        }
        if (Pointer.current != null)
        {
            return Pointer.current.position.ReadValue();
        }
        return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
    }

    static string GetExtension(string path)
    {
        string ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext))
        {
            return "";
        }
        // ".PNG" becomes "png"; a path without an extension gives "".
        return ext.TrimStart('.').ToLowerInvariant();
    }

    static bool IsIn(string ext, string[] set)
    {
        if (string.IsNullOrEmpty(ext) || set == null)
        {
            return false;
        }
        for (int i = 0; i < set.Length; i++)
        {
            // Exact match, so set entries must be lowercase with no leading dot.
            if (ext == set[i])
            {
                return true;
            }
        }
        return false;
    }
}
