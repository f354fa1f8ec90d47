/*
 * Runs the online materials browser inside a UI Toolkit document. Initialize looks up named
 * elements, builds the dropdowns, buttons and tile slider in code, subscribes to catalog,
 * downloader, credits, applier and importer events, and restores the remembered provider filter.
 * Typing, filtering or a catalog change calls RefreshGrid, which rebuilds the cards from
 * catalog.Search into the index-parallel shown and tiles lists; RefreshDetail then fills the pane
 * for selectedIndex. Each material action goes through FetchThen, which downloads the picked
 * resolution, swaps currentSet and then runs a follow-up such as filling a layer or arming the
 * brush. Thumbnails load on demand through a capped queue of coroutines, disk cache first.
 */
using System.Collections;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

/// <summary>
/// Drives the ONLINE MATERIALS window: search, provider dropdown, card grid, detail pane,
/// resolution picker, tile size slider and the Fill Layer / Use / Fill Model / Import Folder actions.
/// </summary>
public class OnlineMaterialPanel : MonoBehaviour
{
    /// <summary>
    /// Also saved as the provider preference to mean the Downloaded view rather than a site, so it
    /// must not equal any entry of SiteChoices.
    /// </summary>
    public const string DownloadedFilterName = "Downloaded";

    /// <summary>
    /// Bounds of the tile size in model units. The slider spans them on a log scale, so its
    /// midpoint is the geometric mean, sqrt(0.005 x 50) = 0.5.
    /// </summary>
    private const float MinTileSize = 0.005f;
    private const float MaxTileSize = 50f;

    /// <summary>
    /// Order matters: dropdown index n+1 maps to SiteChoices[n], index 0 is All sites and index
    /// Length+1 (4 here) is Downloaded. The strings double as provider filters for catalog.Search
    /// and as saved preferences.
    /// </summary>
    private static readonly string[] SiteChoices = new string[] { "JalnoNor", "ambientCG", "Poly Haven" };

    /// <summary>
    /// Collaborators set in the inspector. Initialize overwrites the first three only with non-null
    /// arguments, and every use below checks for null, so a missing one only silences its feature.
    /// </summary>
    public OnlineMaterialCatalog       catalog;
    public OnlineMaterialDownloader    downloader;
    public OnlineMaterialApplier       applier;
    public MaterialBrushController     materialBrush;
    public OnlineMaterialCredits       credits;
    public ColorFavoritesController    favorites;
    public MaterialFolderImporter      folderImporter;
    public OnlineMaterialWindowController window;
    public UIThemeController           theme;
    public StatusBarController         statusBar;
    public ProjectManager              projectManager;
    public OnlineThumbnailDiskCache    thumbDisk;

    /// <summary>
    /// maxTiles caps the cards built per refresh and maxThumbnailsInFlight caps concurrent
    /// thumbnail coroutines; both are treated as at least 1 where used.
    /// </summary>
    public int maxTiles = 120;
    public int maxThumbnailsInFlight = 4;

    /// <summary>Whether the pointer was last seen over the slider. Slider changes made while it is
    /// not over the bar snap to round sizes.</summary>
    private bool tilePointerOnSlider = true;

    /// <summary>
    /// shown and tiles run in parallel: tiles[n] is the card for shown[n] for the first tiles.Count
    /// entries, and shown may be longer. selectedIndex indexes shown, with -1 meaning no selection;
    /// RefreshGrid replaces shown wholesale.
    /// </summary>
    private List<OnlineAsset> shown = new List<OnlineAsset>();
    private readonly List<VisualElement> tiles = new List<VisualElement>();
    private int selectedIndex = -1;
    /// <summary>
    /// query and providerFilter go straight to catalog.Search. An empty providerFilter means all
    /// sites, and it is also empty whenever downloadedOnly is set.
    /// </summary>
    private string query = "";
    private string providerFilter = "";
    private bool downloadedOnly;              // show ONLY downloads that are already on disk

    /// <summary>
    /// Thumbnail state keyed by URL: thumbCache holds decoded textures this panel destroys in
    /// OnDestroy, thumbQueue holds URLs waiting for a coroutine slot, and thumbRequested remembers
    /// every URL ever queued, so each is fetched at most once for the panel's life even when that
    /// fetch fails.
    /// </summary>
    private readonly Dictionary<string, Texture2D> thumbCache = new Dictionary<string, Texture2D>();
    private readonly List<string> thumbQueue = new List<string>();
    private readonly HashSet<string> thumbRequested = new HashSet<string>();

    private VisualElement root;
    private Label        noticeLabel;
    private TextField    searchField;
    private VisualElement providerSlot;
    private DarkDropdown providerDrop;
    private ScrollView   grid;

    private VisualElement detail;
    private VisualElement detailThumb;
    private VisualElement detailInfo;
    private Label        detailTitle;
    private Label        detailAuthor;
    private Label        detailProvider;
    private Label        detailLicense;
    private Label        detailMaps;
    private Label        detailTags;
    private Button       detailLinkBtn;

    private VisualElement resSlot;
    private DarkDropdown  resDrop;
    private Button       applyBtn;
    private Button       cancelBtn;
    private Button       importFolderBtn;
    private Button       paintWithBtn;
    private Button       fillModelBtn;
    private Slider tileSlider;
    private Label tileValue;
    private Button tileAutoBtn;

    private VisualElement progressBar;
    private VisualElement progressFill;
    private Label        footer;
    private Label        creditsLabel;

    /// <summary>
    /// The set last returned by the downloader. When it is replaced or the panel is destroyed, it
    /// is destroyed unless the favorites list holds it.
    /// </summary>
    private OnlineMaterialSet currentSet;
    /// <summary>
    /// Number of FetchThumbnail coroutines running: StartThumbnailPump raises it and each coroutine
    /// lowers it as it ends.
    /// </summary>
    private int thumbsInFlight;
    /// <summary>
    /// noticeShown makes the notice fill in on the first open only. While suppressCallbacks is set,
    /// the search field's change handler returns early; RevealAsset and RevealByName set it around
    /// their resets.
    /// </summary>
    private bool noticeShown;
    private bool suppressCallbacks;

    // ------------------------------------------------------------------ host wiring

    public void Initialize(UIDocument doc, OnlineMaterialCatalog cat, OnlineMaterialDownloader dl,
        OnlineMaterialApplier app)
    {
        // A null argument keeps whatever the inspector assigned rather than clearing it.
        if (cat != null) catalog = cat;
        if (dl != null)  downloader = dl;
        if (app != null) applier = app;

        // Without a document nothing is built or subscribed; later refreshes find null elements
        // and skip their UI work.
        if (doc == null || doc.rootVisualElement == null) return;
        root = doc.rootVisualElement;

        // The disk thumbnail cache is taken from this GameObject, or added to it when absent.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (thumbDisk == null) thumbDisk = GetComponent<OnlineThumbnailDiskCache>();
        if (thumbDisk == null) thumbDisk = gameObject.AddComponent<OnlineThumbnailDiskCache>();

        noticeLabel   = root.Q<Label>("online-notice");
        grid          = root.Q<ScrollView>("online-grid");
        detail        = root.Q("online-detail");
        detailThumb   = root.Q("online-detail-thumb");
        detailInfo    = root.Q("online-detail-info");
        detailTitle   = root.Q<Label>("online-detail-title");
        detailAuthor  = root.Q<Label>("online-detail-author");
        detailProvider = root.Q<Label>("online-detail-provider");
        detailLicense = root.Q<Label>("online-detail-license");
        detailMaps    = root.Q<Label>("online-detail-maps");
        detailTags    = root.Q<Label>("online-detail-tags");
        // Runs after the license label is looked up, because the link button is inserted right
        // after that label.
        BuildDetailLink();
        progressBar   = root.Q("online-progress");
        progressFill  = root.Q("online-progress-fill");
        footer        = root.Q<Label>("online-footer");
        creditsLabel  = root.Q<Label>("online-credits-line");

        // BuildTilingRow positions itself from applyBtn, which BuildActions looks up, so these two
        // calls must keep this order.
        BuildSearchField();
        BuildProviderDropdown();
        BuildResolutionDropdown();
        BuildActions();
        BuildTilingRow();

        // Each subscription here has a matching unsubscribe in OnDestroy; adding one means adding
        // both.
        if (catalog != null) catalog.OnCatalogChanged += HandleCatalogChanged;
        if (downloader != null) downloader.OnProgressChanged += HandleProgressChanged;
        if (credits != null) credits.OnCreditsChanged += RefreshCreditsLine;
        if (applier != null) applier.OnApplied += RefreshCreditsLine;
        if (folderImporter != null) folderImporter.OnImportFinished += HandleFolderImportFinished;

        // The saved provider is a site name, the Downloaded marker or empty. The marker becomes
        // downloadedOnly with no site filter; any other value becomes the site filter itself.
        string storedProvider = UserPreferences.GetOnlineProvider(DefaultProvider);
        downloadedOnly = storedProvider == DownloadedFilterName;
        providerFilter = downloadedOnly ? "" : storedProvider;

        // Hide the progress bar, then draw the grid, detail pane and credits line from the
        // restored filter.
        ShowProgress(false);
        RefreshGrid();
        RefreshDetail();
        RefreshCreditsLine();
    }

    private void OnDestroy()
    {
        // Unsubscribe from the services so none of them calls back into a destroyed panel.
        if (catalog != null)    catalog.OnCatalogChanged -= HandleCatalogChanged;
        if (downloader != null) downloader.OnProgressChanged -= HandleProgressChanged;
        if (credits != null)    credits.OnCreditsChanged -= RefreshCreditsLine;
        if (applier != null)    applier.OnApplied -= RefreshCreditsLine;
        if (folderImporter != null) folderImporter.OnImportFinished -= HandleFolderImportFinished;

        // A popup lives in root, not in this panel, so it would outlive us if left open.
        if (providerDrop != null) providerDrop.ClosePopup();
        if (resDrop != null) resDrop.ClosePopup();

        // Destroying a set the SWATCH LIST still holds would leave a button bound to dead textures.
        if (currentSet != null)
        {
            // The set is destroyed only when the favorites list does not hold it; either way the
            // panel drops its reference.
            if (favorites == null || !favorites.HoldsSet(currentSet)) currentSet.DestroyAll();
            currentSet = null;
        }

        // Thumbnails carry HideAndDontSave, so unloading unused assets leaves them alone; they are
        // destroyed here explicitly.
        foreach (KeyValuePair<string, Texture2D> kv in thumbCache)
            if (kv.Value != null) Destroy(kv.Value);
        thumbCache.Clear();
    }

    // ------------------------------------------------------------------ search and filter

    private void BuildSearchField()
    {
        // The search box comes from the UXML. Each change stores the raw text as the query and
        // rebuilds the grid, so filtering happens on every keystroke.
        searchField = root.Q<TextField>("online-search");
        if (searchField == null) return;
        ToolbarNumberField.Apply(searchField);
        searchField.RegisterValueChangedCallback(evt =>
        {
            if (suppressCallbacks) return;
            query = evt.newValue;
            RefreshGrid();
        });
    }

    private void BuildProviderDropdown()
    {
        providerSlot = root.Q("online-provider-slot");
        if (providerSlot == null) return;

        // Built in code and placed into an empty slot element from the UXML. Without that slot
        // there is no provider dropdown, but the filter restored in Initialize still applies.
        providerDrop = new DarkDropdown();
        providerDrop.name = "online-provider-dropdown";
        providerDrop.theme = theme;
        providerDrop.tooltip = "Show materials from one site, from all of them, or only the ones you have already downloaded.";
        providerDrop.style.minWidth = 130;

        // Five choices: All sites, each SiteChoices entry, then Downloaded. This order matches the
        // index arithmetic in IndexForProvider and onIndexChanged.
        List<string> names = new List<string>();
        names.Add("All sites");
        for (int n = 0; n < SiteChoices.Length; n++) names.Add(SiteChoices[n]);
        names.Add(DownloadedFilterName);
        providerDrop.SetChoices(names);
        providerDrop.SetIndex(IndexForProvider(UserPreferences.GetOnlineProvider(DefaultProvider)));

        providerDrop.onIndexChanged += i =>
        {
            // Example: i = 4 gives downloadedOnly with an empty filter; i = 2 gives providerFilter
            // "ambientCG"; i = 0 gives neither. The saved value is the Downloaded marker or the
            // site name, and it is empty for All sites.
            downloadedOnly = i == SiteChoices.Length + 1;
            providerFilter = (i >= 1 && i <= SiteChoices.Length) ? SiteChoices[i - 1] : "";
            UserPreferences.SaveOnlineProvider(downloadedOnly ? DownloadedFilterName : providerFilter);
            RefreshGrid();
        };

        providerSlot.Add(providerDrop);
    }

    /// <summary>
    /// Inverse of the dropdown mapping: a site name returns its position plus one, the Downloaded
    /// marker returns SiteChoices.Length + 1, and anything else, including empty, falls to 0.
    /// </summary>
    private int IndexForProvider(string name)
    {
        for (int n = 0; n < SiteChoices.Length; n++)
            if (name == SiteChoices[n]) return n + 1;
        if (name == DownloadedFilterName) return SiteChoices.Length + 1;
        return 0;      // "All sites"
    }

    private void BuildResolutionDropdown()
    {
        resSlot = root.Q("online-res-slot");
        if (resSlot == null) return;

        // Holds one entry per offer of the selected asset, so its index is used directly as an
        // index into asset.offers throughout this panel.
        resDrop = new DarkDropdown();
        resDrop.name = "online-res-dropdown";
        resDrop.theme = theme;
        resDrop.placeholder = "Pick a material";
        resDrop.tooltip = "Download size. Bigger is not better here - the map is resampled to your paint canvas as soon as it lands.";
        resDrop.style.minWidth = 150;

        resDrop.onIndexChanged += i =>
        {
            OnlineAsset asset = SelectedAsset();
            // Ignores an index that does not fit the current offers, such as -1 after the list is
            // emptied.
            if (asset == null || asset.offers == null || i < 0 || i >= asset.offers.Count) return;
            // The chosen resolution becomes the one RefreshResolutions looks for on the next
            // asset. The map line and buttons refresh because each size has its own map table and
            // cache state.
            UserPreferences.SaveOnlineRes(asset.offers[i].resolution);
            RefreshMapLine(asset);
            RefreshActionButtons(asset);
        };

        resSlot.Add(resDrop);
    }

    private void BuildActions()
    {
        applyBtn = root.Q<Button>("online-apply-btn");
        cancelBtn = root.Q<Button>("online-cancel-btn");
        if (applyBtn != null) applyBtn.clicked += OnApplyClicked;
        if (cancelBtn != null)
        {
            // Cancel only asks the downloader to stop. FetchThen shows this button while a
            // download runs and hides it again in both of its callbacks.
            cancelBtn.clicked += () => { if (downloader != null) downloader.Cancel(); };
            cancelBtn.style.display = DisplayStyle.None;     // no space held
        }

        // Each of these places its button relative to applyBtn's row and gives up when that row is
        // missing.
        BuildImportFolderButton();
        BuildPaintWithButton();
        BuildFillModelButton();
    }

    /// <summary>
    /// Adds FILL MODEL just before Fill Layer in the actions row: one click gives every visible,
    /// unlocked part the whole material, laid on in 3D at one tile size. Hidden until the maps are on hand.
    /// </summary>
    private void BuildFillModelButton()
    {
        if (applyBtn == null || applyBtn.parent == null) return;

        fillModelBtn = new Button();
        fillModelBtn.name = "online-fill-model-btn";
        fillModelBtn.text = "Fill Model";
        fillModelBtn.AddToClassList("stamp-action-btn");
        fillModelBtn.tooltip =
            "Give the WHOLE model this material: every visible, unlocked part at once, laid on in 3D (triplanar) at one tile size, so the pattern runs straight across part edges and UV seams. Color as a new layer, the other maps as paint channels, the same as Fill Layer does for one part.";
        fillModelBtn.clicked += OnFillModelClicked;

        // Inserting at applyBtn's own index pushes Fill Layer one place right. With Use already
        // placed after it, the row reads Fill Model, Fill Layer, Use.
        VisualElement parent = applyBtn.parent;
        int at = parent.IndexOf(applyBtn);
        if (at >= 0) parent.Insert(at, fillModelBtn);
        else         parent.Add(fillModelBtn);

        // RefreshActionButtons shows it only when IsOnHand is true.
        fillModelBtn.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// FILL MODEL: when the maps are not on hand yet this only downloads them; otherwise it fills
    /// the whole model with the selected material.
    /// </summary>
    private void OnFillModelClicked()
    {
        if (applier == null) return;
        // When the picked resolution is neither the current set nor cached, the click only
        // downloads; the next click then fills.
        if (!IsOnHand(SelectedAsset()))
        {
            FetchThen(DownloadOnly);
            return;
        }
        // Even when the maps are on hand, the fill goes through FetchThen, so the downloader's
        // returned set becomes currentSet before FillModelWithCurrentSet runs.
        FetchThen(FillModelWithCurrentSet);
    }

    /// <summary>
    /// Adds USE (paint with this material) right after Fill Layer in the actions row, loading the
    /// material onto the brush. Hidden until the maps are on hand.
    /// </summary>
    private void BuildPaintWithButton()
    {
        if (applyBtn == null || applyBtn.parent == null)
        {
            Debug.LogWarning("[OnlineMaterialPanel] No actions row, so PAINT WITH THIS was not built. Renamed in the UXML?");
            return;
        }

        paintWithBtn = new Button();
        paintWithBtn.name = "online-paint-with-btn";
        paintWithBtn.text = "Use";
        paintWithBtn.AddToClassList("stamp-action-btn");
        paintWithBtn.tooltip =
            "Load this material onto the brush. Every stroke then lays down its color, bumps, roughness, metal and occlusion at once, wherever you paint - not over the whole part the way Fill Layer does. The material is projected onto the surface at the same tile size Fill Layer uses, so a painted patch and a filled part match exactly. Pick a color, a texture, an overlay or the clone stamp and the brush puts it back down by itself.";
        paintWithBtn.clicked += OnPaintWithClicked;

        // Sit right after Fill Layer in the same row.
        VisualElement row = applyBtn.parent;
        int at = row.IndexOf(applyBtn);
        // Inserting at at + 1 places Use directly after Fill Layer.
        if (at >= 0) row.Insert(at + 1, paintWithBtn);
        else         row.Add(paintWithBtn);

        paintWithBtn.style.display = DisplayStyle.None;
    }

    private void OnPaintWithClicked()
    {
        if (materialBrush == null)
        {
            SetFooter("The material brush is not wired, so nothing was loaded onto the brush.");
            return;
        }
        OnlineAsset asset = SelectedAsset();
        // Shortcut: when the current set belongs to the selected asset, it is armed at once
        // without a fetch, whatever resolution it was fetched at.
        if (currentSet != null && asset != null && currentSet.asset == asset) { ArmCurrentSet(); return; }
        FetchThen(ArmCurrentSet);
    }

    private void ArmCurrentSet()
    {
        if (materialBrush == null || currentSet == null) return;
        // The swatch is added before arming, so the material stays in the favorites list even when
        // the brush refuses it.
        EnsureSwatch();
        materialBrush.ArmMaterial(currentSet);
        // When the brush refuses, show the reason and keep the window open.
        string refusal = materialBrush.ArmRefusal;
        if (!string.IsNullOrEmpty(refusal))
        {
            SetFooter(refusal);
            return;
        }
        // Success closes the window through CloseWindow, which only hides it, so the loaded set
        // and any download carry on.
        SetFooter("The brush is loaded with " + materialBrush.ActiveMaterialName
            + ". Paint anywhere and all of its channels go down together.");
        CloseWindow();
    }

    /// <summary>Hide the window without discarding what is loaded or still downloading.</summary>
    public void CloseWindow() { if (window != null) window.SetOpen(false); }

    /// <summary>
    /// Adds the IMPORT FOLDER button on its own row right below the actions row.
    /// </summary>
    private void BuildImportFolderButton()
    {
        if (applyBtn == null || applyBtn.parent == null)
        {
            Debug.LogWarning("[OnlineMaterialPanel] No actions row, so IMPORT FOLDER was not built. Renamed in the UXML?");
            return;
        }

        importFolderBtn = new Button();
        importFolderBtn.name = "online-import-folder-btn";
        importFolderBtn.text = "Import Folder...";
        importFolderBtn.AddToClassList("stamp-action-btn");
        importFolderBtn.tooltip =
            "Use a material you already downloaded. Point this at an unzipped folder from Fab, Megascans or anywhere else that ships plain PBR images, and JalnoNor works out which file is which map from their names. Nothing is sent anywhere and no account is needed - this only reads files already on this computer. Drop a folder OR a zip straight onto JalnoNor and it does the same thing, unzipping for you; this button is a folder picker, so it cannot open a zip.";
        importFolderBtn.clicked += OnImportFolderClicked;

        // The button gets a new row of its own, placed right after the actions row inside that
        // row's parent. Without a parent it joins the actions row instead.
        VisualElement row = applyBtn.parent;
        VisualElement topRow = row.parent;
        VisualElement wrap = new VisualElement();
        wrap.name = "online-import-row";
        wrap.AddToClassList("online-actions");
        wrap.style.justifyContent = Justify.FlexStart;
        wrap.Add(importFolderBtn);
        if (topRow != null)
        {
            // The same class as the actions row above it.
            int at = topRow.IndexOf(row);
            topRow.Insert(at + 1, wrap);
        }
        else
        {
            row.Add(importFolderBtn);
        }
    }

    private void OnImportFolderClicked()
    {
        if (folderImporter == null)
        {
            SetFooter("JalnoNor cannot import a folder yet - the importer is not wired.");
            return;
        }
        // A second import is refused while one runs; results arrive later through
        // OnImportFinished.
        if (folderImporter.busy) { SetFooter("An import is already running."); return; }

        // The last picked folder is where the picker starts. Cancelling the picker returns empty
        // and changes nothing.
        string previous = UserPreferences.GetFabImportFolder();
        string picked = ModernFolderPicker.PickFolder("Import Material Folder", previous);
        if (string.IsNullOrEmpty(picked)) return;

        UserPreferences.SaveFabImportFolder(picked);
        SetFooter("Reading " + picked + "...");
        folderImporter.ImportPath(picked);
    }

    /// <summary>
    /// Folder and archive imports report here whether the button or a file drop asked for them.
    /// The result goes to the footer and the status bar; unreadable maps are summarised.
    /// </summary>
    private void HandleFolderImportFinished(MaterialFolderReport report)
    {
        if (report == null) return;

        SetFooter(report.headline);
        if (statusBar != null)
        {
            if (report.ok) statusBar.SetStatus(report.headline);
            else           statusBar.SetWarning(report.headline);
        }

        // Any maps that could not be read are listed together under one heading.
        ImageLoadAlert.Summary("Some maps in this material could not be read", report.unreadable);

        // A successful import counts as unsaved project work. The detail pane refreshes because
        // the action buttons depend on what is on hand.
        if (report.ok && projectManager != null) projectManager.MarkAssetsDirty();
        RefreshDetail();
    }

    private void BuildTilingRow()
    {
        // Needs the actions row and its parent, because the tiling row is inserted into that
        // parent just above the actions row.
        if (applyBtn == null || applyBtn.parent == null || applyBtn.parent.parent == null)
        {
            Debug.LogWarning("[OnlineMaterialPanel] No actions row, so the Tiling slider was not built. Renamed in the UXML?");
            return;
        }

        VisualElement actionsRow = applyBtn.parent;
        VisualElement wrap = actionsRow.parent;

        VisualElement row = new VisualElement();
        row.AddToClassList("online-tiling-row");
        row.tooltip =
            "How big one tile of the material is, in model units. Apply projects the material onto the surface, so this is a real size in space, not a count of repeats across the UVs. Auto picks a size from each part's own dimensions - touch the slider to disagree, press Auto to hand it back. Drag ON the bar for fine values; drag OFF it to snap to round sizes.";

        VisualElement head = new VisualElement();
        head.AddToClassList("slider-head");
        row.Add(head);

        Label label = new Label("Tile size");
        label.AddToClassList("slider-label");
        head.Add(label);

        tileValue = new Label("");
        tileValue.AddToClassList("slider-value");
        head.Add(tileValue);

        // Auto hands tile sizing back to the applier; RefreshTileValue disables this button while
        // Auto is already on.
        tileAutoBtn = new Button(() => SetAuto(true));
        tileAutoBtn.text = "Auto";
        tileAutoBtn.AddToClassList("slider-auto-btn");
        tileAutoBtn.tooltip = "Size each part's tiles from that part's own bounds.";
        head.Add(tileAutoBtn);

        // Start value: the applier's tile size, or the saved preference (default 0.25) without an
        // applier, clamped to range. Example: 0.25 puts the thumb at ln 50 / ln 10000, about
        // 0.425.
        float stored = applier != null ? applier.tileSize : UserPreferences.GetOnlineTileSize(0.25f);
        stored = Mathf.Clamp(stored, MinTileSize, MaxTileSize);

        // The slider runs from 0 to 1 and is converted through the log mapping, so equal drags
        // change the size by equal ratios.
        tileSlider = new Slider(0f, 1f);
        tileSlider.SetValueWithoutNotify(NormalizedFromSize(stored));
        // Registered for the trickle-down phase, so it records the pointer position before the
        // slider's child elements handle the move.
        tileSlider.RegisterCallback<PointerMoveEvent>(e =>
        {
            tilePointerOnSlider = tileSlider.worldBound.Contains(e.position);
        }, TrickleDown.TrickleDown);
        tileSlider.RegisterValueChangedCallback(e =>
        {
            // A change made while the pointer is off the bar snaps. Example: a reading of 0.3
            // becomes 0.2, and the thumb is moved to 0.2 without firing this callback again.
            float size = SizeFromNormalized(e.newValue);
            if (!tilePointerOnSlider)
            {
                size = SnapSize(size);
                tileSlider.SetValueWithoutNotify(NormalizedFromSize(size));
            }
            SetTileSize(size);
        });
        // Save when the pointer capture ends, not on every tick.
        tileSlider.RegisterCallback<PointerCaptureOutEvent>(_ =>
        {
            // Capture ending resets the flag, so a keyboard change afterwards is not snapped by a
            // stale off-bar reading.
            tilePointerOnSlider = true;
            SaveTileSize();
        }, TrickleDown.NoTrickleDown);
        // Save on key release only - a held arrow key repeats KeyDown.
        tileSlider.RegisterCallback<KeyUpEvent>(_ => SaveTileSize(), TrickleDown.NoTrickleDown);
        row.Add(tileSlider);

        // Insert ABOVE the actions row, on its own row.
        wrap.Insert(wrap.IndexOf(actionsRow), row);
        RefreshTileValue();
    }

    /// <summary>Set the tile size in model units.</summary>
    private void SetTileSize(float value)
    {
        if (applier != null) applier.SetTileSize(value);
        RefreshTileValue();
    }

    /// <summary>Switch the per-part Auto behaviour on or off.</summary>
    private void SetAuto(bool on)
    {
        if (applier != null) applier.SetAutoTileSize(on);
        RefreshTileValue();
    }

    /// <summary>
    /// Persist the current tile size - the applier's, or the slider's when there is no applier.
    /// </summary>
    private void SaveTileSize()
    {
        // Without an applier the slider's own size is saved, or 0.25 when there is no slider
        // either.
        UserPreferences.SaveOnlineTileSize(
            applier != null ? applier.tileSize
                            : (tileSlider != null ? SizeFromNormalized(tileSlider.value) : 0.25f));
    }

    /// <summary>
    /// Tile size snapped to the nearest round value 1, 2, 5 or 10 times a power of ten,
    /// measured on a log scale and clamped to the allowed range.
    /// </summary>
    public static float SnapSize(float size)
    {
        // Splits the size into mantissa x 10^k with the mantissa in [1,10) and keeps whichever of
        // 1, 2, 5 or 10 is closest in log distance. Example: 0.3 has magnitude 0.1 and mantissa 3,
        // with distances 1.10, 0.41, 0.51 and 1.20, so it snaps to 0.2. Example: 7.5 snaps to 10,
        // since |ln 0.75| = 0.29 beats |ln 1.5| = 0.41.
        size = Mathf.Clamp(size, MinTileSize, MaxTileSize);

        float magnitude = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(size)));
        float mantissa = size / magnitude;                   // in [1,10)
        const float lowMantissa = 1f;
        float bestMantissa = lowMantissa;
        // Only a strictly smaller distance replaces the best one, so a tie keeps the lower
        // candidate.
        float bestDist = Mathf.Abs(Mathf.Log(mantissa / lowMantissa));
        foreach (float candidate in new[] { 2f, 5f, 10f })
        {
            float dist = Mathf.Abs(Mathf.Log(mantissa / candidate));
            if (dist < bestDist) { bestMantissa = candidate; bestDist = dist; }
        }
        float snapped = bestMantissa * magnitude;
        return Mathf.Clamp(snapped, MinTileSize, MaxTileSize);
    }

    // The slider maps exponentially between the minimum and maximum tile size.
    public static float SizeFromNormalized(float t)
    {
        // Geometric interpolation: t = 0 gives 0.005, t = 1 gives 50, and t = 0.5 gives sqrt(0.005
        // x 50) = 0.5. A t outside 0..1 is clamped first.
        float loLog = Mathf.Log(MinTileSize);
        float hiLog = Mathf.Log(MaxTileSize);
        return Mathf.Exp(Mathf.Lerp(loLog, hiLog, Mathf.Clamp01(t)));
    }

    public static float NormalizedFromSize(float size)
    {
        // Inverse of SizeFromNormalized. The size is clamped first, so an out-of-range value pins
        // the thumb to the nearer end.
        float loLog = Mathf.Log(MinTileSize);
        float hiLog = Mathf.Log(MaxTileSize);
        float clamped = Mathf.Clamp(size, MinTileSize, MaxTileSize);
        return Mathf.InverseLerp(loLog, hiLog, Mathf.Log(clamped));
    }

    private void RefreshTileValue()
    {
        if (applier == null)
        {
            if (tileValue != null) tileValue.text = "";
            return;
        }

        bool auto = applier.autoTileSize;
        // With Auto on, the readout shows the size Auto picks for the selected part rather than
        // the stored fixed size, and the thumb follows that value.
        float shown = auto ? ShownAutoSize() : applier.tileSize;

        if (tileValue != null)
            tileValue.text = OnlineMaterialApplier.TileSizeText(shown) + (auto ? " auto" : "");

        // Suppress change events: this is a readout, not the user moving the slider.
        if (tileSlider != null) tileSlider.SetValueWithoutNotify(NormalizedFromSize(shown));
        if (tileAutoBtn != null) tileAutoBtn.SetEnabled(!auto);
    }

    /// <summary>The size Auto has settled on for the selected part, falling back to the
    /// applier's tile size.</summary>
    private float ShownAutoSize()
    {
        // Looks up the PaintManager at the selection index in the engine's active list, using
        // index 0 when there is no selection component. An out-of-range index or a null manager
        // falls back to the fixed tile size.
        if (applier == null) return 0.25f;
        if (applier.paintEngine != null)
        {
            int index = applier.submeshSelection != null ? applier.submeshSelection.SelectedIndex : 0;
            if (index >= 0 && index < applier.paintEngine.activePaintManagers.Count)
            {
                XDPaint.PaintManager pm = applier.paintEngine.activePaintManagers[index];
                if (pm != null) return applier.TileSizeFor(pm);
            }
        }
        return applier.tileSize;
    }

    // ------------------------------------------------------------------ window lifecycle

    /// <summary>Called by the window controller on EVERY open, not just the first one.</summary>
    public void OnWindowOpened()
    {
        // The notice is filled in and shown on the first open only; nothing in this panel hides it
        // again.
        if (!noticeShown)
        {
            noticeShown = true;
            if (noticeLabel != null)
            {
                noticeLabel.text =
                    "JalnoNor materials are made for JalnoNor and come with your copy. "
                    + "The rest come from ambientCG.com and polyhaven.com and are CC0 1.0 - "
                    + "public domain, yours to use. Opening this window contacts the sites.";
                noticeLabel.style.display = DisplayStyle.Flex;
            }
        }
        // Each open redraws the grid, detail pane, credits and footer from current state.
        RefreshGrid();
        RefreshDetail();
        RefreshCreditsLine();
        SetFooter(catalog != null ? catalog.StatusLine() : "");
    }

    /// <summary>Called on every close. A download in flight is kept, not cancelled.</summary>
    public void OnWindowClosed() { }

    private void HandleCatalogChanged()
    {
        RefreshGrid();
        SetFooter(catalog != null ? catalog.StatusLine() : "");
    }

    // ------------------------------------------------------------------ grid

    public void RefreshGrid()
    {
        if (grid == null) return;
        grid.Clear();
        tiles.Clear();
        if (resDrop != null) resDrop.ClosePopup();   // its choices may belong to a card about to vanish

        // The previous selection is read from the old list, before the list and the index are
        // replaced. It is matched again by reference as tiles are built, so it survives a refilter
        // whenever it is still listed.
        OnlineAsset wasSelected = SelectedAsset();
        // catalog.Search does the text and site filtering. The Downloaded view then keeps only
        // assets the downloader has cached at any resolution, and keeps none when there is no
        // downloader.
        shown = catalog != null ? catalog.Search(query, providerFilter) : new List<OnlineAsset>();

        if (downloadedOnly)
        {
            // Only what is already cached on disk.
            List<OnlineAsset> onHand = new List<OnlineAsset>();
            for (int n = 0; n < shown.Count; n++)
                if (downloader != null && downloader.IsCachedAny(shown[n])) onHand.Add(shown[n]);
            shown = onHand;
        }

        // Reset before the rebuild and set again only if the old selection is among the cards
        // actually built. With more matches than maxTiles, a selection past the limit is lost and
        // the pane hides.
        selectedIndex = -1;

        if (shown.Count == 0)
        {
            Label empty = new Label(EmptyGridText());
            empty.AddToClassList("tint-note");
            empty.style.whiteSpace = WhiteSpace.Normal;
            // Pass-through: never claims pointer events, so clicks still reach the grid itself.
            empty.pickingMode = PickingMode.Ignore;
            grid.Add(empty);
        }
        else
        {
            // Example: 300 matches with maxTiles 120 build 120 cards, and maxTiles 0 still builds
            // one. shown keeps all 300, so shown.Count can exceed tiles.Count.
            int limit = Mathf.Min(shown.Count, Mathf.Max(1, maxTiles));
            for (int n = 0; n < limit; n++)
            {
                OnlineAsset asset = shown[n];
                VisualElement tile = BuildTile(asset, n);
                grid.Add(tile);
                tiles.Add(tile);
                if (wasSelected != null && asset == wasSelected) selectedIndex = n;
            }
        }

        if (selectedIndex < 0 && wasSelected != null)
        {
            // The material being worked on is not in this filtered list, so the pane must say so.
            RefreshDetail();
        }
        // The highlight, the detail pane and the thumbnail pump run once the list is final; the
        // pump starts the requests BuildTile queued.
        MarkSelectedTile();
        RefreshDetail();
        StartThumbnailPump();
    }

    private VisualElement BuildTile(OnlineAsset asset, int index)
    {
        VisualElement tile = new VisualElement();
        tile.AddToClassList("stamp-thumb");
        tile.AddToClassList("online-tile");
        tile.tooltip = asset.title + "\n" + asset.provider + "\n" + asset.AuthorLine();

        // A cached thumbnail is applied at once. Otherwise the URL is queued, and
        // ApplyThumbnailToTiles paints the picture on arrival by matching URLs.
        Texture2D cached = CachedThumbnail(asset.thumbnailUrl);
        if (cached != null) tile.style.backgroundImage = new StyleBackground(cached);
        else RequestThumbnail(asset.thumbnailUrl);

        Label name = new Label(asset.title);
        name.AddToClassList("online-tile-label");
        name.pickingMode = PickingMode.Ignore;
        tile.Add(name);

        // The index is copied for the closure and stays valid until the next RefreshGrid, which
        // rebuilds every card.
        int captured = index;
        tile.RegisterCallback<PointerDownEvent>(evt =>
        {
            SelectAsset(captured);
            // A double-click loads the material onto the brush straight away.
            if (evt.clickCount >= 2) OnPaintWithClicked();
            // Keeps the press from reaching the grid behind the card.
            evt.StopPropagation();
        });
        return tile;
    }

    private void MarkSelectedTile()
    {
        for (int n = 0; n < tiles.Count; n++)
        {
            if (n == selectedIndex) tiles[n].AddToClassList("stamp-thumb-active");
            else tiles[n].RemoveFromClassList("stamp-thumb-active");
        }
    }

    public void SelectAsset(int index)
    {
        // An out-of-range index is ignored and the current selection stays as it is.
        if (index < 0 || index >= shown.Count) return;
        selectedIndex = index;
        MarkSelectedTile();
        RefreshDetail();

        OnlineAsset asset = shown[index];
        // Look up the offers when the catalog has none for this asset yet.
        if (asset.offers != null && asset.offers.Count > 0) return;

        SetFooter("Looking up " + asset.title + "...");
        if (catalog == null) return;
        // The reply is dropped when another asset was selected in the meantime, so a slow lookup
        // cannot overwrite the footer or pane of a different material.
        catalog.EnsureFiles(asset, (ok, error) =>
        {
            if (SelectedAsset() != asset) return;
            if (!ok) SetFooter(error);
            else SetFooter("");
            RefreshDetail();
        });
    }

    /// <summary>
    /// The text shown in place of the grid when nothing is listed.
    /// </summary>
    private string EmptyGridText()
    {
        // Checks run from most basic to most specific: no catalog, turned off, still loading,
        // empty catalog, then what the filters excluded.
        if (catalog == null) return "PBR Materials is not ready yet.";
        if (!catalog.enabledByUser)
            return "PBR Materials is turned off, so JalnoNor has not contacted either site. "
                + "Turn it back on under Settings > PBR MATERIALS.";
        if (catalog.loading) return "Looking up materials...";
        if (catalog.assets.Count == 0) return catalog.StatusLine();

        if (downloadedOnly)
        {
            if (!string.IsNullOrEmpty(query))
                return "Nothing you have downloaded matches \"" + query
                    + "\". Switch to All sites to search the whole catalog.";
            return "You have not downloaded any materials yet. Switch to All sites, pick one "
                + "and press Download, and it will appear here.";
        }

        if (!string.IsNullOrEmpty(query) && !string.IsNullOrEmpty(providerFilter))
            return "Nothing on " + providerFilter + " matches \"" + query + "\". Try fewer words, or all sites.";
        if (!string.IsNullOrEmpty(query))
            return "Nothing matches \"" + query + "\". Every word has to match, so try fewer of them.";
        // Reached when no query is set, so the site filter alone emptied the list.
        return "Nothing to show from " + providerFilter + ".";
    }

    private OnlineAsset SelectedAsset()
    {
        // Null when nothing is selected or the index no longer fits shown.
        if (selectedIndex < 0 || selectedIndex >= shown.Count) return null;
        return shown[selectedIndex];
    }

    // ------------------------------------------------------------------ detail pane

    /// <summary>
    /// A button that opens the selected material's own page in the browser, laid out as one more
    /// row of the detail pane right after the license line.
    /// </summary>
    private void BuildDetailLink()
    {
        if (detail == null)
        {
            Debug.LogWarning("[OnlineMaterialPanel] No #online-detail element, so the View on site link was not built. Renamed in the UXML?");
            return;
        }

        detailLinkBtn = new Button();
        detailLinkBtn.name = "online-detail-link";
        detailLinkBtn.text = "View on site";
        detailLinkBtn.AddToClassList("tbtn");
        detailLinkBtn.clicked += OnDetailLinkClicked;

        // Laid out as a normal flex child, left-aligned with the pane.
        detailLinkBtn.style.alignSelf = Align.FlexStart;
        detailLinkBtn.style.marginLeft = 0;
        detailLinkBtn.style.marginTop = 4;
        detailLinkBtn.style.paddingLeft = 0;
        detailLinkBtn.style.paddingRight = 0;
        detailLinkBtn.style.backgroundColor = Color.clear;
        detailLinkBtn.style.borderTopWidth = 0;
        detailLinkBtn.style.borderBottomWidth = 0;
        detailLinkBtn.style.borderLeftWidth = 0;
        detailLinkBtn.style.borderRightWidth = 0;
        detailLinkBtn.style.fontSize = 11;

        // Just under the license line.
        VisualElement infoPane = detailInfo != null ? detailInfo : detail;
        // Placed right after the license label in the info pane, or appended to the pane when the
        // label is missing.
        int at = detailLicense != null ? infoPane.IndexOf(detailLicense) : -1;
        if (at >= 0) infoPane.Insert(at + 1, detailLinkBtn);
        else         infoPane.Add(detailLinkBtn);
    }

    private void OnDetailLinkClicked()
    {
        OnlineAsset asset = SelectedAsset();
        string url = asset != null ? asset.sourceUrl : "";
        // Same page test as RefreshDetail: the address must be non-empty, start with http, and not
        // end in /a or /a/. Anything else only explains itself in the footer.
        if (string.IsNullOrEmpty(url) || !url.StartsWith("http") || url.EndsWith("/a/") || url.EndsWith("/a"))
        {
            SetFooter(asset == null ? "Pick a material first."
                : asset.title + " did not come with a page address, so there is nothing to open.");
            return;
        }

        Application.OpenURL(url);
        SetFooter("Opened " + SiteNameFor(asset) + " in your browser.");
    }

    private string SiteNameFor(OnlineAsset asset)
    {
        // Maps the provider to a display name by lowercase substring. Example: "Poly Haven"
        // contains "poly" and gives Poly Haven; an unknown provider is shown as given.
        if (asset == null || string.IsNullOrEmpty(asset.provider)) return "the source site";
        string provider = asset.provider.ToLowerInvariant();
        if (provider.Contains("ambient")) return "ambientCG";
        if (provider.Contains("poly")) return "Poly Haven";
        if (provider.Contains("jalnonor")) return "jalnonor.com";
        return asset.provider;
    }

    private void RefreshDetail()
    {
        OnlineAsset asset = SelectedAsset();
        // The pane hides when nothing is selected. The resolution list is then emptied and Fill
        // Layer disabled, so no stale offer can be fetched.
        if (detail != null) detail.style.display = asset == null ? DisplayStyle.None : DisplayStyle.Flex;

        if (asset == null)
        {
            if (resDrop != null)
            {
                resDrop.SetChoices(new List<string>());
                resDrop.SetIndex(-1);
            }
            if (applyBtn != null) applyBtn.SetEnabled(false);
            return;
        }

        RefreshDetailThumb(asset);
        if (detailTitle != null)    detailTitle.text = asset.title;
        if (detailAuthor != null)   detailAuthor.text = asset.AuthorLine();
        if (detailProvider != null) detailProvider.text = asset.provider;
        // An empty license note is replaced by public domain wording after the license name.
        if (detailLicense != null)
            detailLicense.text = !string.IsNullOrEmpty(asset.licenseNote)
                ? asset.license + " - " + asset.licenseNote
                : asset.license + " - public domain, no attribution required.";
        if (detailTags != null)
            detailTags.text = asset.tags != null && asset.tags.Count > 0
                ? string.Join(", ", asset.tags.ToArray()) : "";

        if (detailLinkBtn != null)
        {
            // Hide the link outright when there is no valid page address to point at.
            bool hasPage = !string.IsNullOrEmpty(asset.sourceUrl)
                && asset.sourceUrl.StartsWith("http")
                && !asset.sourceUrl.EndsWith("/a/") && !asset.sourceUrl.EndsWith("/a");
            detailLinkBtn.text = "View on " + SiteNameFor(asset);
            detailLinkBtn.style.display = hasPage ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Resolutions are filled first because the map line and action buttons both read resDrop's
        // index.
        RefreshResolutions(asset);
        RefreshMapLine(asset);
        // Fill Layer is enabled only when offers exist and no download is running.
        if (applyBtn != null) applyBtn.SetEnabled(asset.offers != null && asset.offers.Count > 0
            && (downloader == null || !downloader.busy));
        RefreshActionButtons(asset);
    }

    /// <summary>Is the selected material (and resolution) already in this user's hand?</summary>
    private bool IsOnHand(OnlineAsset asset)
    {
        // On hand means the resolution in the picker matches the current set's exact asset and
        // resolution, or the downloader has it cached. Example: a current set fetched at 1K with
        // 2K picked counts only if 2K is cached.
        if (asset == null || asset.offers == null || asset.offers.Count == 0) return false;
        int i = resDrop != null ? resDrop.GetIndex() : -1;
        string resolution = i >= 0 && i < asset.offers.Count ? asset.offers[i].resolution : "";
        return (currentSet != null && currentSet.asset == asset && currentSet.resolution == resolution)
            || (downloader != null && downloader.IsCached(asset, resolution));
    }

    /// <summary>
    /// Make sure the favorites list has a swatch for the current set.
    /// </summary>
    private void EnsureSwatch()
    {
        if (favorites == null || currentSet == null) return;
        favorites.AddMaterial(currentSet);
    }

    private void RefreshActionButtons(OnlineAsset asset)
    {
        // One flag drives three buttons. When the maps are not on hand, a green Download shows and
        // Use and Fill Model hide; when they are, the button reads Fill Layer and the green
        // highlight moves to Use.
        bool onHand = IsOnHand(asset);
        if (applyBtn != null) applyBtn.text = onHand ? "Fill Layer" : "Download";
        if (paintWithBtn != null) paintWithBtn.style.display = onHand ? DisplayStyle.Flex : DisplayStyle.None;
        if (fillModelBtn != null) fillModelBtn.style.display = onHand ? DisplayStyle.Flex : DisplayStyle.None;

        if (applyBtn != null)     applyBtn.EnableInClassList("btn-green", !onHand);
        if (paintWithBtn != null) paintWithBtn.EnableInClassList("btn-green", onHand);
    }

    /// <summary>Clear the search and filter, then select and scroll to the given asset.</summary>
    public void RevealAsset(OnlineAsset asset)
    {
        if (asset == null) return;
        // Clears the search and both filters so the asset is matched against the full catalog, and
        // resets the dropdown to All sites.
        suppressCallbacks = true;
        query = "";
        if (searchField != null) searchField.SetValueWithoutNotify("");
        providerFilter = "";
        downloadedOnly = false;
        if (providerDrop != null) providerDrop.SetIndex(0);
        suppressCallbacks = false;

        RefreshGrid();
        // The asset is found by reference in shown, but scrolling needs its card, which exists
        // only within the first maxTiles entries.
        for (int n = 0; n < shown.Count; n++)
        {
            if (shown[n] != asset) continue;       // reference equality - never name equality
            SelectAsset(n);
            if (n < tiles.Count && grid != null) grid.ScrollTo(tiles[n]);
            SetFooter("");
            return;
        }
        SetFooter("\"" + asset.title + "\" is not in the list right now. Search for it by name.");
    }

    /// <summary>Search for the asset by its title, then select and scroll to it.</summary>
    public void RevealByName(OnlineAsset asset)
    {
        if (asset == null) return;
        suppressCallbacks = true;
        // Uses the title as the query, which narrows the list so the asset is more likely to fall
        // inside the card limit.
        query = asset.title;
        if (searchField != null) searchField.SetValueWithoutNotify(asset.title);
        providerFilter = "";
        downloadedOnly = false;
        if (providerDrop != null) providerDrop.SetIndex(0);
        suppressCallbacks = false;

        RefreshGrid();
        for (int n = 0; n < shown.Count; n++)
        {
            if (shown[n] != asset) continue;       // reference equality - never name equality
            SelectAsset(n);
            if (n < tiles.Count && grid != null) grid.ScrollTo(tiles[n]);
            SetFooter("");
            return;
        }
        SetFooter("\"" + asset.title + "\" is not in the list right now. Search for it by name.");
    }

    /// <summary>Use the selected material: download the resolution shown in the picker if needed,
    /// then load it onto the brush.</summary>
    public void UseSelected() { OnPaintWithClicked(); }

    private void RefreshDetailThumb(OnlineAsset asset)
    {
        if (detailThumb == null) return;
        // Clears the picture while waiting, then queues the URL and starts the pump, since this
        // can run outside RefreshGrid.
        Texture2D cached = asset != null ? CachedThumbnail(asset.thumbnailUrl) : null;
        if (cached != null)
        {
            detailThumb.style.backgroundImage = new StyleBackground(cached);
            return;
        }
        detailThumb.style.backgroundImage = new StyleBackground(StyleKeyword.None);
        if (asset != null)
        {
            RequestThumbnail(asset.thumbnailUrl);
            StartThumbnailPump();
        }
    }

    private void RefreshMapLine(OnlineAsset asset)
    {
        if (detailMaps == null) return;
        detailMaps.text = asset == null ? "" : "Maps: " + MapListForSelectedOffer(asset);
    }

    /// <summary>What the SELECTED DOWNLOAD SIZE actually carries, not everything the site lists.
    /// Falls back to the asset's own map list for archives or when no size is picked.</summary>
    private string MapListForSelectedOffer(OnlineAsset asset)
    {
        // Falls back to the asset's general map list when there is no picker, no valid pick, an
        // archive offer or no per-map URL table.
        if (resDrop == null || asset.offers == null) return asset.MapListText();
        int i = resDrop.GetIndex();
        if (i < 0 || i >= asset.offers.Count) return asset.MapListText();
        OnlineMapOffer offer = asset.offers[i];
        if (offer == null || offer.isArchive || offer.mapUrls == null) return asset.MapListText();

        // The channels in the offer's URL table are sorted into canonical order, turned into
        // display names and joined with commas.
        List<JalnoNor.PBR.PaintChannel> channels = new List<JalnoNor.PBR.PaintChannel>();
        foreach (KeyValuePair<JalnoNor.PBR.PaintChannel, string> entry in offer.mapUrls) channels.Add(entry.Key);
        channels = OnlineMapNames.InCanonicalOrder(channels);
        if (channels.Count == 0) return "No maps listed";

        List<string> names = new List<string>();
        for (int n = 0; n < channels.Count; n++) names.Add(OnlineMapNames.Display(channels[n]));
        return string.Join(", ", names.ToArray());
    }

    private void RefreshResolutions(OnlineAsset asset)
    {
        if (resDrop == null) return;
        List<string> labels = new List<string>();
        // Picks the offer whose resolution matches the saved one (default 1K), else the first.
        // Example: offers 1K, 2K and 4K with 2K saved give index 1; with 8K saved they give index
        // 0.
        int chosen = 0;
        string wanted = UserPreferences.GetOnlineRes(DefaultResolution);
        if (asset.offers != null)
        {
            for (int n = 0; n < asset.offers.Count; n++)
            {
                OnlineMapOffer offer = asset.offers[n];
                labels.Add(offer.resolution + " - " + offer.SizeText());
                if (offer.resolution == wanted) chosen = n;
            }
        }
        resDrop.SetChoices(labels);
        // With no offers the dropdown is left empty, unpicked and disabled.
        resDrop.SetIndex(labels.Count == 0 ? -1 : chosen);
        resDrop.SetEnabled(labels.Count > 0);
    }

    // ------------------------------------------------------------------ download

    /// <summary>
    /// Download the selected material at the picked resolution and, only if <paramref name="then"/>
    /// is not null, run it on the result.
    /// </summary>
    private void FetchThen(System.Action then)
    {
        // Guards run in order and each ends the call: no selection, no downloader, a download
        // already running (silently), PBR turned off, or no valid offer.
        OnlineAsset asset = SelectedAsset();
        if (asset == null) { SetFooter("Pick a material first."); return; }
        if (downloader == null) return;
        if (downloader.busy) return;
        if (catalog != null && !catalog.enabledByUser)
        {
            SetFooter("PBR Materials is turned off in Settings, so nothing was downloaded. "
                + "Turn it back on under Settings > PBR MATERIALS.");
            return;
        }

        // A size that is not offered is refused, not silently replaced by another one.
        int choice = resDrop != null ? resDrop.GetIndex() : 0;
        // Without a picker the first offer is used.
        if (asset.offers == null || choice < 0 || choice >= asset.offers.Count)
        {
            SetFooter("That material is not offered at a size JalnoNor downloads.");
            return;
        }
        string resolution = asset.offers[choice].resolution;

        // All action buttons lock and the cancel button appears while the download runs; both
        // callbacks undo this.
        if (applyBtn != null) applyBtn.SetEnabled(false);
        if (paintWithBtn != null) paintWithBtn.SetEnabled(false);
        if (fillModelBtn != null) fillModelBtn.SetEnabled(false);
        if (cancelBtn != null) cancelBtn.style.display = DisplayStyle.Flex;
        ShowProgress(true);

        // On success the returned set replaces currentSet. The old set is destroyed unless it is
        // the same set or the favorites still hold it, and the brush is disarmed first if it was
        // painting with it. The follow-up then runs with currentSet already pointing at the new
        // set.
        downloader.Fetch(asset, resolution, set =>
        {
            if (currentSet != null && currentSet != set && (favorites == null || !favorites.HoldsSet(currentSet)))
            {
                // The old set is going away, so the brush must not keep painting with it.
                if (materialBrush != null && materialBrush.activeSet == currentSet) materialBrush.Disarm();
                currentSet.DestroyAll();
            }
            currentSet = set;
            ShowProgress(false);
            if (applyBtn != null) applyBtn.SetEnabled(true);
            if (paintWithBtn != null) paintWithBtn.SetEnabled(true);
            if (fillModelBtn != null) fillModelBtn.SetEnabled(true);
            if (cancelBtn != null) cancelBtn.style.display = DisplayStyle.None;
            if (then != null) then();
            // The Downloaded filter must show the new download.
            if (downloadedOnly) RefreshGrid();
            RefreshDetail();
        }, error =>
        {
            // On failure currentSet is left as it was and the downloader's message goes to the
            // footer.
            ShowProgress(false);
            if (applyBtn != null) applyBtn.SetEnabled(true);
            if (paintWithBtn != null) paintWithBtn.SetEnabled(true);
            if (fillModelBtn != null) fillModelBtn.SetEnabled(true);
            if (cancelBtn != null) cancelBtn.style.display = DisplayStyle.None;
            SetFooter(error);
            RefreshDetail();
        });
    }

    private void OnApplyClicked()
    {
        if (applier == null) return;
        // The first press on an uncached size only downloads; once the maps are on hand, the same
        // button fills the layer.
        if (!IsOnHand(SelectedAsset()))
        {
            FetchThen(DownloadOnly);
            return;
        }

        FetchThen(FillLayerWithCurrentSet);
    }

    private void DownloadOnly()
    {
        if (currentSet == null) return;
        EnsureSwatch();
        // The hint about Use is given only when a material brush is wired.
        SetFooter(materialBrush != null
            ? NameOfCurrentSet() + " is ready. There is a swatch for it under the paint color - or press Use to paint with it, or Fill Layer to cover the part."
            : NameOfCurrentSet() + " is ready.");
    }

    /// <summary>
    /// The title of the current set's material, or "The material" when there is none.
    /// </summary>
    private string NameOfCurrentSet()
    {
        if (currentSet == null) return "The material";
        if (currentSet.asset == null) return "The material";
        return currentSet.asset.title;
    }

    private void FillLayerWithCurrentSet()
    {
        if (applier == null || currentSet == null) return;

        // One brush set at a time: disarm a different material that is still armed.
        if (materialBrush != null && materialBrush.IsActive && materialBrush.activeSet != currentSet)
            materialBrush.Disarm();

        EnsureSwatch();
        ApplyCurrentSet();
    }

    /// <summary>FILL MODEL for the current set - the counterpart to
    /// <see cref="FillLayerWithCurrentSet"/> for the whole model.</summary>
    private void FillModelWithCurrentSet()
    {
        if (applier == null || currentSet == null) return;
        if (materialBrush != null && materialBrush.IsActive && materialBrush.activeSet != currentSet)
            materialBrush.Disarm();

        EnsureSwatch();
        // The applier reports through lastConfirmation or lastRefusal, and the footer shows
        // whichever fits the result.
        bool ok = applier.ApplyToModel(currentSet);
        SetFooter(ok ? applier.lastConfirmation : applier.lastRefusal);
        if (ok)
        {
            // An applied material is unsaved work.
            if (projectManager != null) projectManager.MarkAssetsDirty();
            if (statusBar != null) statusBar.SetStatus(applier.lastConfirmation);
        }
    }

    private void ApplyCurrentSet()
    {
        if (applier == null || currentSet == null) return;
        // Same reporting as FillModelWithCurrentSet, through applier.Apply. Success marks the
        // project dirty and echoes to the status bar.
        bool ok = applier.Apply(currentSet);
        SetFooter(ok ? applier.lastConfirmation : applier.lastRefusal);
        if (ok)
        {
            if (projectManager != null) projectManager.MarkAssetsDirty();
            if (statusBar != null) statusBar.SetStatus(applier.lastConfirmation);
        }
    }

    private void HandleProgressChanged()
    {
        if (downloader == null) return;
        if (progressFill != null)
            progressFill.style.width = Length.Percent(Mathf.Clamp01(downloader.progress) * 100f);
        if (!string.IsNullOrEmpty(downloader.status)) SetFooter(downloader.status);
    }

    private void ShowProgress(bool on)
    {
        if (progressBar != null) progressBar.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Hiding also resets the fill to zero, so the next download starts from empty.
        if (progressFill != null && !on) progressFill.style.width = Length.Percent(0);
    }

    private void SetFooter(string text)
    {
        if (footer == null) return;
        // A null message clears the footer.
        footer.text = text == null ? "" : text;
    }

    // ------------------------------------------------------------------ credits

    private void RefreshCreditsLine()
    {
        if (creditsLabel == null) return;
        creditsLabel.text = credits != null ? credits.SummaryLine() : "";
    }

    // ------------------------------------------------------------------ thumbnails (on demand)

    /// <summary>Provider filter used when none is remembered: all sites.</summary>
    private const string DefaultProvider = "";

    /// <summary>Resolution picked when none is remembered.</summary>
    private const string DefaultResolution = "1K";

    private Texture2D CachedThumbnail(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        Texture2D tex;
        return thumbCache.TryGetValue(url, out tex) ? tex : null;
    }

    private void RequestThumbnail(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // Each URL is queued at most once: a cached texture or an earlier request stops it here.
        if (thumbCache.ContainsKey(url) || thumbRequested.Contains(url)) return;
        // With PBR Materials turned off only pictures already on disk are loaded.
        if (catalog != null && !catalog.enabledByUser && (thumbDisk == null || !thumbDisk.Has(url))) return;
        thumbRequested.Add(url);
        thumbQueue.Add(url);
    }

    private void StartThumbnailPump()
    {
        // Starts queued fetches oldest first until the in-flight cap is reached. Each coroutine
        // frees its slot and calls back here when done, so the queue drains without polling.
        // Example: with a cap of 4 and 10 queued, 4 start now and each one that finishes starts
        // the next.
        while (thumbsInFlight < Mathf.Max(1, maxThumbnailsInFlight) && thumbQueue.Count > 0)
        {
            string url = thumbQueue[0];
            thumbQueue.RemoveAt(0);
            thumbsInFlight++;
            // StartCoroutine runs FetchThumbnail up to its first yield right away, so a disk hit
            // is decoded inside this loop.
            StartCoroutine(FetchThumbnail(url));
        }
    }

    private IEnumerator FetchThumbnail(string url)
    {
        // Disk first; the network only when the disk cache has no usable copy.
        byte[] fromDisk = thumbDisk != null ? thumbDisk.Read(url) : null;
        // Disk hit: decode, cache and paint without the network, then wait one frame before
        // freeing the slot. This spreads a run of disk hits across frames instead of nesting
        // StartThumbnailPump calls within one.
        if (fromDisk != null)
        {
            Texture2D fromBytes = ImageFileLoader.LoadFromBytes(fromDisk, url, false, false);
            if (fromBytes != null)
            {
                fromBytes.hideFlags = HideFlags.HideAndDontSave;
                thumbCache[url] = fromBytes;
                ApplyThumbnailToTiles(url, fromBytes);
                yield return null;
                thumbsInFlight--;
                StartThumbnailPump();
                yield break;
            }
            thumbDisk.Forget(url);      // a bad entry refetches instead of being retried forever
        }

        using (UnityWebRequest req = OnlineHttp.Get(url, 15))
        {
            yield return req.SendWebRequest();
            // A failed request, an empty body or an undecodable image leaves no cache entry. Since
            // the URL stays in thumbRequested, it is not asked for again and the card stays
            // without a picture.
            if (!OnlineHttp.Failed(req))
            {
                byte[] bytes = req.downloadHandler != null ? req.downloadHandler.data : null;
                if (bytes != null && bytes.Length > 0)
                {
                    Texture2D loaded = ImageFileLoader.LoadFromBytes(bytes, url, false, false);
                    if (loaded != null)
                    {
                        loaded.hideFlags = HideFlags.HideAndDontSave;
                        thumbCache[url] = loaded;
                        ApplyThumbnailToTiles(url, loaded);
                        // Only bytes that decoded are written to disk, so the disk cache holds
                        // images that loaded at least once.
                        if (thumbDisk != null) thumbDisk.Write(url, bytes);
                    }
                }
            }
        }
        // Reached whether the request succeeded or not, so the slot is freed and the next queued
        // fetch can start.
        thumbsInFlight--;
        StartThumbnailPump();
    }

    private void ApplyThumbnailToTiles(string url, Texture2D tex)
    {
        // Cards are matched by URL, so every listed asset sharing this thumbnail gets it. The loop
        // stops at tiles.Count because shown can be longer.
        for (int n = 0; n < tiles.Count && n < shown.Count; n++)
        {
            if (shown[n] != null && shown[n].thumbnailUrl == url)
                tiles[n].style.backgroundImage = new StyleBackground(tex);
        }
        OnlineAsset selected = SelectedAsset();
        // The detail pane is refreshed too when the selected asset uses this URL.
        if (selected != null && selected.thumbnailUrl == url) RefreshDetailThumb(selected);
    }
}
