/*
 * Lists the catalog's weapons in the CS2 Weapons window and loads one on click. Initialize adds a
 * search field, a scroll list and a footer to the window body, then subscribes Refresh to the
 * catalog's change event, which OnDestroy removes. Refresh rebuilds the list only while windowOpen
 * is set, so the window's owner must call OnWindowOpened and OnWindowClosed. Load passes the
 * clicked weapon to downloader.Fetch. Its callback either reports the error in the footer and the
 * alert dialog or hands the returned path to the model importer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The CS2 Weapons window's contents: a search box and the catalog's weapons. Clicking a weapon
/// gets its model file (from disk, or through the downloader) and loads it for painting; a
/// failure is shown in the alert dialog.
/// </summary>
public class CS2WeaponPanel : MonoBehaviour
{
    public ModelImporter modelImporter;
    public ImportErrorDialogController alertDialog;

    private CS2WeaponCatalog catalog;
    private CS2WeaponDownloader downloader;
    private VisualElement body;
    private TextField searchField;
    private ScrollView list;
    private Label footer;
    private bool windowOpen;

    public void Initialize(UIDocument doc, CS2WeaponCatalog cat, CS2WeaponDownloader down)
    {
        // Kept even when the document check below fails.
        catalog = cat;
        downloader = down;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement window = doc.rootVisualElement.Q("cs2-weapons-window");
        // Without the window, list stays null and Refresh always returns early.
        if (window == null) return;
        body = window.Q("cs2-weapons-body") ?? window;
        searchField = new TextField { name = "cs2-weapons-search" };
        searchField.tooltip = "Filter weapons by name.";
        // Every edit to the search text rebuilds the list.
        searchField.RegisterValueChangedCallback(e => Refresh());
        body.Add(searchField);
        list = new ScrollView { name = "cs2-weapons-list" };
        list.style.flexGrow = 1f;
        body.Add(list);
        footer = new Label("");
        footer.style.whiteSpace = WhiteSpace.Normal;
        body.Add(footer);
        // The catalog event is subscribed only after the UI exists.
        if (catalog != null) catalog.OnCatalogChanged += Refresh;
    }

    void OnDestroy()
    {
        if (catalog != null) catalog.OnCatalogChanged -= Refresh;
    }

    public void OnWindowOpened()
    {
        windowOpen = true;
        Refresh();
    }

    public void OnWindowClosed()
    {
        windowOpen = false;
    }

    void Refresh()
    {
        // Skips work while the window is closed; OnWindowOpened calls Refresh again, so search
        // edits and catalog changes made in the meantime still appear.
        if (list == null || !windowOpen) return;
        list.Clear();
        List<CS2WeaponCatalog.Weapon> shown = catalog != null ? catalog.Search(searchField.value) : new List<CS2WeaponCatalog.Weapon>();
        for (int i = 0; i < shown.Count; i++)
        {
            // Copied into a loop-body local so each button's lambda keeps its own weapon rather
            // than sharing one variable.
            CS2WeaponCatalog.Weapon w = shown[i];
            Button row = new Button(() => Load(w)) { text = w.name + (w.IsLocal ? "" : "  (not downloaded)") };
            row.AddToClassList("tbtn");
            list.Add(row);
        }
        // Footer precedence: missing catalog, empty catalog, catalog error, and otherwise a count
        // such as "3 of 12 weapons".
        if (catalog == null) SetFooter("The weapon catalog is not available.");
        else if (catalog.weapons.Count == 0) SetFooter("No weapon models yet. Put .fbx, .obj or .glb files in " + catalog.Folder + ".");
        else if (!string.IsNullOrEmpty(catalog.lastError)) SetFooter(catalog.lastError);
        else SetFooter(shown.Count + " of " + catalog.weapons.Count + " weapons");
    }

    void Load(CS2WeaponCatalog.Weapon weapon)
    {
        if (downloader == null)
        {
            Alert("The weapon downloader is not available.");
            return;
        }
        // Set before Fetch because the callback may run later, once the file is ready.
        SetFooter("Getting " + weapon.name + "...");
        downloader.Fetch(catalog, weapon, (ok, path, error) =>
        {
            // On failure the same error text goes to both the footer and the alert dialog.
            if (!ok)
            {
                SetFooter(error);
                Alert(error);
                return;
            }
            SetFooter("Loading " + weapon.name + "...");
            if (modelImporter != null) modelImporter.LoadModel(path);
            else Alert("No model importer to load " + weapon.name + ".");
        });
    }

    void Alert(string message)
    {
        if (alertDialog != null) alertDialog.ShowMessage("CS2 Weapons", message);
    }

    void SetFooter(string text)
    {
        if (footer != null) footer.text = text;
    }
}
