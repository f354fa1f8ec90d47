/*
 * Adds a weapon label, a finish-name field and an export button to the CS2 Finish window body,
 * creating the window first through CS2FinishWindowController.EnsureWindow if the layout has none.
 * Refresh derives the label text and the button's enabled state from the importer's current file
 * path and the catalog lookup. It runs on every geometry change of the window and again at the
 * start of Export. Export builds a folder name from the sanitized weapon and finish names, creates
 * the folder and hands it to the layered exporter, then reports the outcome to the status bar and,
 * on failure, to the alert dialog.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The CS2 Finish window's contents: names the weapon the model on screen is (matched in the
/// weapon catalog by its file) and exports the painted layers, flattened per part, as PNG
/// textures into a folder for that finish under "CS2Finishes" in the app's data folder.
/// </summary>
public class CS2FinishPanel : MonoBehaviour
{
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public ModelImporter modelImporter;
    public CS2WeaponCatalog weaponCatalog;
    public StatusBarController statusBar;
    public ImportErrorDialogController alertDialog;

    private Label weaponLabel;
    private TextField finishNameField;
    private Button exportButton;

    /// <summary>
    /// Recomputed on each read; Application.persistentDataPath is the per-user writable folder
    /// Unity provides on each platform.
    /// </summary>
    public string FinishesFolder { get { return Path.Combine(Application.persistentDataPath, "CS2Finishes"); } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement window = CS2FinishWindowController.EnsureWindow(doc.rootVisualElement);
        VisualElement body = window.Q("cs2-finish-body") ?? window;
        weaponLabel = new Label("");
        body.Add(weaponLabel);
        finishNameField = new TextField("Finish name") { value = "My Finish" };
        body.Add(finishNameField);
        exportButton = new Button(Export) { text = "Export Finish Textures" };
        exportButton.AddToClassList("tbtn");
        body.Add(exportButton);
        // Layout changes, such as the window being shown, re-run Refresh so the label and button
        // follow a model loaded while the window was hidden.
        window.RegisterCallback<GeometryChangedEvent>(e => Refresh());
        Refresh();
    }

    /// <summary>The catalog weapon the loaded model is, or null.</summary>
    public CS2WeaponCatalog.Weapon CurrentWeapon()
    {
        // With no importer assigned, an empty path is passed to the catalog lookup.
        string path = modelImporter != null ? modelImporter.currentFilePath : "";
        return weaponCatalog != null ? weaponCatalog.FindByModelPath(path) : null;
    }

    public void Refresh()
    {
        if (weaponLabel == null) return;
        bool hasModel = modelImporter != null && !string.IsNullOrEmpty(modelImporter.currentFilePath);
        CS2WeaponCatalog.Weapon w = CurrentWeapon();
        // Three cases: no model loaded, a catalog match shown by its name, or the file name
        // without extension marked as not in the list.
        weaponLabel.text = !hasModel ? "Load a CS2 weapon first."
            : w != null ? "Weapon: " + w.name
            : "Weapon: " + Path.GetFileNameWithoutExtension(modelImporter.currentFilePath) + " (not in the weapon list)";
        // Export stays disabled until a model is loaded, an exporter and a layer manager are
        // assigned, and at least one layer exists.
        exportButton.SetEnabled(hasModel && layeredExporter != null && layerManager != null && layerManager.HasLayers());
    }

    void Export()
    {
        // Refresh runs first to bring the label and button up to date; the guard that follows
        // repeats the checks Export itself depends on.
        Refresh();
        if (layeredExporter == null || modelImporter == null || string.IsNullOrEmpty(modelImporter.currentFilePath)) return;
        CS2WeaponCatalog.Weapon w = CurrentWeapon();
        string weapon = w != null ? w.name : Path.GetFileNameWithoutExtension(modelImporter.currentFilePath);
        string finish = Sanitize(finishNameField != null ? finishNameField.value : "");
        // A name that sanitizes to nothing, such as only spaces, falls back to "Finish".
        if (finish.Length == 0) finish = "Finish";
        // Example: weapon "AK-47" and finish "Red Tiger" give the folder
        // CS2Finishes/AK-47_Red_Tiger, and the same combined string is passed to the exporter
        // below.
        string folder = Path.Combine(FinishesFolder, Sanitize(weapon) + "_" + finish);
        // CreateDirectory does nothing if the folder already exists, so re-exporting the same
        // weapon and finish writes into the same folder.
        Directory.CreateDirectory(folder);
        bool ok = layeredExporter.ExportToFolder(true, false, folder, Sanitize(weapon) + "_" + finish, TextureFileFormat.Png, "");
        string msg = ok ? "Finish textures exported to " + folder : "Nothing to export: paint the weapon first.";
        if (statusBar != null) statusBar.SetStatus(msg);
        // Success goes only to the status bar; failure also raises the alert dialog.
        if (!ok && alertDialog != null) alertDialog.ShowMessage("CS2 Finish", msg);
    }

    static string Sanitize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Each invalid file-name character becomes '_', then the ends are trimmed and the
        // remaining spaces become '_': " a/b c " gives "a_b_c".
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Trim().Replace(' ', '_');
    }
}
