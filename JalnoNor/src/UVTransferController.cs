using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using TriLibCore.SFB;

// Drives the UV transfer: pick the two .objs and the texture, then hand them to
// the baker. The texture is reprojected onto the geometry already there.
public class UVTransferController : MonoBehaviour
{
    public AppManager appManager;
    public UVTransferBaker baker;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    private Button transferBtn;

    public void Initialize(UIDocument doc, AppManager app, UVTransferBaker transferBaker, ModelImporter importer)
    {
        appManager = app;
        baker = transferBaker;
        modelImporter = importer;
        VisualElement root = doc.rootVisualElement;

        transferBtn = root.Q<Button>("uvtransfer-btn");
        if (transferBtn != null) transferBtn.clicked += OnClicked;

        if (appManager != null)
        {
            appManager.OnStateChanged += HandleStateChanged;
            HandleStateChanged(appManager.currentState);
        }
    }

    void OnDestroy()
    {
        if (appManager != null) appManager.OnStateChanged -= HandleStateChanged;
    }

    void OnClicked()
    {
        BeginTransfer();
    }

    // Shows up to three dialogs - the old UVs, the texture, and only then the new
    // UVs - then hands off to the baker. The new UVs are not asked for when the
    // model on screen IS the new layout, which is by far the common case.
    public void BeginTransfer()
    {
        if (baker == null) { Debug.LogWarning("[UVTransferController] No baker assigned."); return; }

        // Opening folder for both .obj dialogs, taken from the last model import location.
        string objStart = FolderStart(FolderRouter.Start(FolderPurpose.ImportModel));
        string texStart = ImageDialogFolder.Start();

        string oldUvPath = PickFile("Select the OLD UV .obj", ObjFilter(), objStart);
        // Cancelling any dialog aborts the whole transfer; nothing is handed to the baker partway.
        if (oldUvPath == null) return;

        string texturePath = PickFile("Select the texture for the OLD UVs", ImageFilter(), texStart);
        if (texturePath == null) return;

        string newUvPath = LoadedObjPath();
        if (newUvPath == null)
        {
            newUvPath = PickFile("Select the NEW UV .obj (the loaded layout)", ObjFilter(), objStart);
            if (newUvPath == null) return;
        }

        Report("Transferring UVs...");
        baker.Transfer(oldUvPath, newUvPath, texturePath);
    }

    // The file that is ALREADY LOADED, which in the common case IS the new UV
    // layout - so it is not worth asking for again. Only an existing .obj counts.
    private string LoadedObjPath()
    {
        if (modelImporter == null) return null;
        string p = modelImporter.currentFilePath;
        if (string.IsNullOrEmpty(p)) return null;
        // Case-insensitive, so "Model.OBJ" still counts as a .obj.
        if (!p.ToLowerInvariant().EndsWith(".obj")) return null;  // only a .obj is one of the two inputs
        if (!File.Exists(p)) return null;
        return p;
    }

    private static ExtensionFilter[] ObjFilter()
    {
        return new[]
        {
            new ExtensionFilter("Wavefront OBJ", "obj"),
            new ExtensionFilter("All Files", "*")
        };
    }

    private static ExtensionFilter[] ImageFilter()
    {
        return ImageFileExtensions.Filters();
    }

    private static string PickFile(string title, ExtensionFilter[] filters, string startDir)
    {
        var items = NativeDialogs.OpenFilePanel(title, startDir ?? "", filters, false);
        // Only the first selection is used; multi-select is off.
        if (items == null || items.Count == 0 || !items[0].HasData) return null;
        return items[0].Name;
    }

    // The saved start may be a FILE PATH rather than a folder; a file is turned
    // into its directory.
    private static string FolderStart(string saved)
    {
        // A saved path that no longer exists is passed on as is.
        if (!string.IsNullOrEmpty(saved) && File.Exists(saved))
            return Path.GetDirectoryName(saved);
        return saved;
    }

    private void HandleStateChanged(AppManager.AppState state)
    {
        bool painting = state == AppManager.AppState.Painting;
        if (transferBtn == null) return;
        // The class is toggled alongside SetEnabled so the styling matches the enabled state.
        transferBtn.SetEnabled(painting);
        // Only the Painting state allows a transfer.
        if (painting) transferBtn.RemoveFromClassList("tbtn-disabled");
        else transferBtn.AddToClassList("tbtn-disabled");
    }

    private void Report(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
