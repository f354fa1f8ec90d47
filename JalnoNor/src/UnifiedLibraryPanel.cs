using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Filters the single Library page according to top search bar and dropdown.
/// <summary>
/// The Library page: one search box over everything JalnoNor ships with.
///
/// There is one page, one search, and the filter key decides what it shows:
///
///   - the query is split into words and every word has to match (multi-word AND);
///   - the filter dropdown narrows the grid to a group, and <see cref="singleKindLimit"/> only applies
///     while a single group is selected.
///
/// The same box searches the Megascans and Kyushu catalogues on fab.com and sketchfab.com
/// (<c>FabMegascansSearch</c> and <c>SketchfabSearch</c>), so what is on this computer and what is not
/// sit in one list.
/// </summary>
public class UnifiedLibraryPanel : MonoBehaviour
{
    /// <summary>The search revisions last shown; compared with the searches' own
    /// <c>revision</c> so the grid only rebuilds when it has to.</summary>
    int fabRevisionShown = -1;
    int sketchfabRevisionShown = -1;
    public UnifiedLibraryCatalog catalog;
    public UnifiedLibraryThumbs thumbs;
    public UnifiedLibraryActions actions;
    public UnifiedLibraryFabLink fabLink;
    public FabMegascansSearch fabSearch;
    public SketchfabSearch sketchfabSearch;
    [Tooltip("JalnoNor 1508: the panel's own mode row owns the Library visibility check, same page switch "
             + "pattern as every other mode row (FillToleranceRow, ExportReadinessRow, PhaserGradientRow). "
             + "Left unassigned this falls back to the 1504 display:flex test on #library-sidebar.")]
    public ModeController modeController;
    [Tooltip("Used to read the accent color for the search outline. Left unassigned it is looked up.")]
    public UIThemeController theme;
    [Tooltip("JalnoNor 1524: assign the scene's UnifiedLibraryStartCache. Left unassigned, the panel "
             + "adds one to its own GameObject the first time it initializes - see UnifiedLibraryStartCache "
             + "for why the first time since an edit is the one that has to be fast.")]
    public UnifiedLibraryStartCache startCache;
    /// <summary>JalnoNor 1524: true while the Library page is drawing rows that came off the saved cache
    /// instead of from the catalog; they are replaced by live rows step by step.</summary>
    public bool cachedRowsShown;
    /// <summary>JalnoNor 1524: when replacing the cached rows should start.</summary>
    float cacheBuildAt;
    public int perGroupCap = 24;
    public int perGroupCapSearching = 60;
    public int singleKindStep = 300;
    [NonSerialized] public int singleKindLimit = 300;
    public float searchDelay = 0.15f;
    public float signatureInterval = 1f;
    public float visibleMargin = 120f;
    /// <summary>JalnoNor 1524: draw last launch's rows before the live catalog exists. Off, the page is
    /// built from the live catalog when it opens.</summary>
    public bool useStartCache = true;
    /// <summary>JalnoNor 1524: how long after the page opens to wait before replacing the cached rows.</summary>
    public float cacheBuildDelay = 1.5f;
    /// <summary>JalnoNor 1524: how long the cached PBR rows wait for the live material list before they are
    /// built anyway.</summary>
    public float pbrWaitSeconds = 15f;
    /// <summary>JalnoNor 1525: wait for the model before replacing the cached rows. On, the build waits until
    /// <see cref="appManager"/> says the current state is <c>Viewing</c> or <c>Painting</c>.</summary>
    public bool waitForModel = true;
    /// <summary>JalnoNor 1525: extra seconds to wait once a real model is up before the build starts, so
    /// paint buffers get their first frames before the library takes over.</summary>
    public float afterModelDelay = 0.5f;
    /// <summary>JalnoNor 1525: sole gate on the build while <see cref="waitForModel"/> is set.</summary>
    public AppManager appManager;
    float modelReadyAt = -1f;
    float pbrWaitStart = -1f;
    public int tileSize = 44;
    public int tileGap = 3;
    public int labelMinTile = 48;
    public float fallbackGridWidth = 236f;
    public string query = "";
    public int kindFilter = -1;
    public int builtRevision = -1;
    /// <summary>Tiles per row the last build was laid out for.</summary>
    public int rowTilesBuilt;
    public bool isOpen;
    public int shownTiles;
    public int matchCount;
    public string lastClicked = "";

    public VisualElement sidebar;
    public VisualElement column;
    public TextField searchField;
    public VisualElement displayRow;
    public DarkDropdown kindDrop;
    public Label countLabel;
    public Label siteNote;
    public ScrollView grid;
    public Label footer;

    readonly List<VisualElement> tiles = new List<VisualElement>();
    readonly Dictionary<string, List<VisualElement>> tilesByKey = new Dictionary<string, List<VisualElement>>();
    VisualElement selectedTile;
    bool visibilityDirty;
    int visibilityFrames;
    bool refreshPending;
    float refreshAt;
    float nextSignatureCheck;
    bool pbrRequested;
    /// <summary>JalnoNor 1509: scroll to restore on the next frame, because layout can resolve one frame
    /// after the content is rebuilt.</summary>
    Vector2 restoreScroll;
    bool restoreScrollPending;

    static readonly UnifiedLibraryKind[] Order =
    {
        UnifiedLibraryKind.PbrMaterial,
        UnifiedLibraryKind.Megascans,
        UnifiedLibraryKind.Sketchfab,
        UnifiedLibraryKind.Gradient,
        UnifiedLibraryKind.Factory,
        UnifiedLibraryKind.Decal,
        UnifiedLibraryKind.Stamp,
        UnifiedLibraryKind.RealPaint,
        UnifiedLibraryKind.Texture,
        UnifiedLibraryKind.Brush,
        UnifiedLibraryKind.Reference
    };

    /// <summary>
    /// Fills the #library-sidebar of the given document. The grid is created here rather than in UXML
    /// because its tile size follows the panel.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        sidebar = root.Q<VisualElement>("library-sidebar");
        if (sidebar == null)
        {
            Debug.LogWarning("[UnifiedLibrary] #library-sidebar not found in the UI document - "
                             + "the Library page will be empty.");
            return;
        }
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (catalog != null) catalog.Initialize();
        if (thumbs != null)
        {
            thumbs.Initialize();
            // Removing the handler before adding it means a second Initialize call leaves exactly
            // one subscription rather than two.
            thumbs.OnThumbReady -= HandleThumbReady;
            thumbs.OnThumbReady += HandleThumbReady;
        }
        if (actions != null) actions.ResolveMissing();
        if (startCache == null) startCache = GetComponent<UnifiedLibraryStartCache>();
        if (startCache == null) startCache = gameObject.AddComponent<UnifiedLibraryStartCache>();
        BuildUi();
    }

    void OnDestroy()
    {
        if (thumbs != null) thumbs.OnThumbReady -= HandleThumbReady;
        if (kindDrop != null) kindDrop.ClosePopup();
    }

    // ----- UI -------------------------------------------------------------------------------

    void BuildUi()
    {
        // The column is the marker that the UI already exists. Without this guard, a second
        // Initialize would add a second search box and grid to the sidebar.
        if (column != null) return;

        column = new VisualElement();
        column.name = "library-column";
        column.AddToClassList("ulib-column");
        column.style.flexGrow = 1f;
        column.style.minHeight = 0;
        column.style.flexDirection = FlexDirection.Column;
        column.style.paddingLeft = 16;
        column.style.paddingRight = 12;
        column.style.paddingTop = 10;
        column.style.paddingBottom = 8;
        sidebar.Add(column);

        searchField = PersonalLibraryWidgets.SearchField(
            "Type what you want: rust, brick, gradient, vallejo red, feather. Every word has to match.",
            OnSearchChanged);
        searchField.name = "ulib-search";
        searchField.AddToClassList("ulib-search");
        searchField.textEdition.placeholder = "Search everything...";
        searchField.selectAllOnFocus = false;
        searchField.selectAllOnMouseUp = false;
        StyleSearchOutline();
        // Escape clears the box and is not passed on.
        searchField.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape) return;
            searchField.value = "";
            evt.StopPropagation();
        }, TrickleDown.TrickleDown);
        column.Add(searchField);

        displayRow = new VisualElement();
        displayRow.name = "ulib-display";
        displayRow.style.flexDirection = FlexDirection.Row;
        displayRow.style.alignItems = Align.Center;
        displayRow.style.flexShrink = 0;
        displayRow.style.marginTop = 6;
        displayRow.style.marginBottom = 4;

        Label displayLabel = new Label("Display:");
        displayLabel.AddToClassList("tint-note");
        displayLabel.style.marginRight = 6;
        displayLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        displayRow.Add(displayLabel);

        kindDrop = new DarkDropdown();
        kindDrop.name = "ulib-kind-dropdown";
        kindDrop.theme = theme;
        kindDrop.style.flexGrow = 1f;
        kindDrop.style.flexShrink = 1f;
        // Dropdown index 0 is the "All" entry and maps to -1. Index i maps to Order[i - 1], so
        // this has to stay in step with the choice list that RefreshChips builds from Order.
        kindDrop.onIndexChanged += i => SetKind(i <= 0 ? -1 : (int)Order[i - 1]);
        displayRow.Add(kindDrop);

        countLabel = new Label("");
        countLabel.AddToClassList("tint-note");
        countLabel.style.marginLeft = 8;
        countLabel.style.flexShrink = 0;
        countLabel.style.unityTextAlign = TextAnchor.MiddleRight;
        displayRow.Add(countLabel);
        column.Add(displayRow);

        grid = new ScrollView(ScrollViewMode.Vertical);
        grid.name = "ulib-grid";
        grid.AddToClassList("stamp-grid");
        grid.AddToClassList("stamp-grid-window");
        grid.AddToClassList("online-grid");
        grid.AddToClassList("ulib-grid");
        grid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        grid.verticalScroller.valueChanged += v => visibilityDirty = true;
        grid.RegisterCallback<GeometryChangedEvent>(evt => OnGridGeometry());
        grid.contentContainer.RegisterCallback<GeometryChangedEvent>(evt => visibilityDirty = true);
        column.Add(grid);

        // JalnoNor 1505: the status line under the grid (see RefreshFooter).
        footer = new Label("");
        footer.AddToClassList("tint-note");
        footer.AddToClassList("ulib-footer");
        footer.style.flexShrink = 0;
        column.Add(footer);

        VisualElement resize = sidebar.Q(null, "sidebar-resize");
        if (resize != null) resize.BringToFront();

        RefreshSiteNote();
    }

    /// <summary>JalnoNor 1504: outlines the search box on all four sides in the current accent colour,
    /// so it follows whichever theme is in use.</summary>
    public void StyleSearchOutline()
    {
        if (searchField == null) return;

        VisualElement inputEl = searchField.Q(null, TextField.inputUssClassName);
        if (inputEl == null) inputEl = searchField;

        inputEl.AddToClassList("accent-border");
        inputEl.AddToClassList("ulib-search-input");

        // Only when a theme controller exists, so the .accent-border USS rule still paints the field without it.
        if (theme != null)
        {
            inputEl.style.borderTopColor = inputEl.style.borderBottomColor = inputEl.style.borderLeftColor =
                inputEl.style.borderRightColor = theme.GetAccent();
        }
    }

    void OnGridGeometry()
    {
        visibilityDirty = true;
        if (!isOpen || !Browsing()) return;

        int wanted = TilesPerRow();
        // Only browsing ties the per-group cap to the row width, so a resize that keeps the same
        // column count needs no rebuild.
        if (wanted == rowTilesBuilt) return;
        refreshPending = true;
        // The refresh is scheduled for now rather than after searchDelay, so the next Update
        // rebuilds straight away. That path also finishes any cached build and resends the query
        // to both online searches.
        refreshAt = Time.realtimeSinceStartup;
    }

    /// <summary>True while the grid shows the browsable part of the library: every kind, within the
    /// per-row cap. A search caps differently (<see cref="perGroupCapSearching"/>), and a single
    /// kind is spelled out by its own "Show N more" button, so neither is tied to the panel width.</summary>
    public bool Browsing()
    {
        // A query made only of spaces or commas splits into no words, so it still counts as
        // browsing.
        return kindFilter < 0 && SplitQuery(query).Length == 0;
    }

    /// <summary>
    /// Grid columns, computed from the width of <c>contentViewport</c> minus the content padding; falls
    /// back to <see cref="fallbackGridWidth"/> when layout has not resolved yet.
    /// </summary>
    public int TilesPerRow()
    {
        float w = float.NaN;
        if (grid != null && grid.contentViewport != null)
        {
            w = grid.contentViewport.layout.width;
            VisualElement content = grid.contentContainer;
            if (!float.IsNaN(w) && content != null)
            {
                float horizPad = content.resolvedStyle.paddingLeft + content.resolvedStyle.paddingRight;
                if (!float.IsNaN(horizPad)) w -= horizPad;
            }
        }
        // Before layout resolves, the width is NaN or close to zero, and the fallback width is
        // used instead. With the defaults that is 236.5 / 47, which gives 5 tiles per row.
        if (float.IsNaN(w) || w < 10f) w = fallbackGridWidth;
        // The pitch is held at one pixel or more so that a zero or negative tileSize + tileGap can
        // never divide by zero.
        float pitch = Mathf.Max(1f, tileSize + tileGap);
        // Adding half a pixel keeps a width that layout resolves just under a whole number of
        // tiles from losing a column. With the defaults the pitch is 44 + 3 = 47, so a width of
        // 234.6 gives 235.1 / 47 = 5.0 and five tiles rather than four.
        return Mathf.Max(1, Mathf.FloorToInt((w + 0.5f) / pitch));
    }

    void Update()
    {
        {
            bool opened = PageShown();
            if (opened && !isOpen) OnOpened();
            else if (!opened && isOpen) OnClosed();
        }
        if (!isOpen) return;

        // JalnoNor 1524: replace the cached rows one kind per frame.
        if (cachedRowsShown) StepCachedBuild();

        if (refreshPending && Time.realtimeSinceStartup >= refreshAt)
        {
            refreshPending = false;
            // This runs before RefreshGrid so that the search is matched against live rows, not
            // against the rows saved from the last launch.
            FinishCached();     // a search is the user asking; the real data is wanted now
            if (fabSearch != null) fabSearch.SetQuery(query);
            if (sketchfabSearch != null) sketchfabSearch.SetQuery(query);
            RefreshGrid(false);
        }
        // Each online search bumps its revision when its results change. Comparing against the
        // last revision shown marks only that kind dirty, and the grid is rebuilt only if
        // EnsureFresh reports that something actually changed.
        if (sketchfabSearch != null && catalog != null && sketchfabSearch.revision != sketchfabRevisionShown)
        {
            sketchfabRevisionShown = sketchfabSearch.revision;
            catalog.MarkDirty(UnifiedLibraryKind.Sketchfab);
            // The grid rebuild keeps the scroll position, because results arriving from the
            // network should not move what the user is looking at.
            if (catalog.EnsureFresh()) { RefreshChips(); RefreshGrid(true); }
        }
        if (fabSearch != null && catalog != null && fabSearch.revision != fabRevisionShown)
        {
            fabRevisionShown = fabSearch.revision;
            catalog.MarkDirty(UnifiedLibraryKind.Megascans);
            if (catalog.EnsureFresh()) { RefreshChips(); RefreshGrid(true); }
        }

        if (Time.realtimeSinceStartup >= nextSignatureCheck)
        {
            // The interval is held at 0.25 s or more, so a zero or negative signatureInterval
            // cannot run the signature check on every frame.
            nextSignatureCheck = Time.realtimeSinceStartup + Mathf.Max(0.25f, signatureInterval);
            if (catalog != null)
            {
                catalog.CheckSignatures();
                if (catalog.EnsureFresh())
                {
                    RefreshChips();
                    RefreshGrid(true);
                    // The catalog is saved only when no kind is still drawn from the cache, so
                    // rows read from the last launch are never written back as if they were fresh.
                    if (useStartCache && startCache != null && !catalog.AnyFromCache())
                        startCache.Save(catalog);
                }
            }
            RefreshSiteNote();
        }

        // Restoring the scroll is deferred one frame after a rebuild, because the new content may
        // not have its height yet. Setting the offset earlier would clamp it against an empty
        // content area.
        if (restoreScrollPending && grid != null)
        {
            restoreScrollPending = false;
            grid.scrollOffset = restoreScroll;
            visibilityDirty = true;     // one more thumbnail pass at the restored position
        }
        // For a few frames after a rebuild, a visibility pass is forced each frame, because tile
        // bounds can still be zero until layout settles.
        if (visibilityFrames > 0)
        {
            visibilityFrames--;
            visibilityDirty = true;
        }
        if (visibilityDirty) VisibilityPass();
    }

    bool PageShown()
    {
        if (sidebar == null) return false;

        // JalnoNor 1508: the page is open when the current UIMode is Library. The 1504 test on the
        // sidebar's display:flex is kept only as the fallback for a panel that runs
        // without a ModeController assigned.
        if (modeController != null)
            return ToolOptionsSidebarPage.IsOpen(modeController, ModeController.UIMode.Library);

        return sidebar.resolvedStyle.display == DisplayStyle.Flex;
    }

    void OnOpened()
    {
        isOpen = true;
        if (catalog == null) return;

        float open0 = Time.realtimeSinceStartup, t = open0;
        catalog.ResolveMissing();
        if (actions != null) actions.ResolveMissing();

        if (thumbs != null)
        {
            // JalnoNor 1509: hand the thumbnail cache the sources the catalog already resolved.
            if (thumbs.pbrCatalog == null) thumbs.pbrCatalog = catalog.pbrCatalog;
            if (thumbs.gradientPresets == null) thumbs.gradientPresets = catalog.gradientPresets;
            if (thumbs.brushPresets == null) thumbs.brushPresets = catalog.brushPresets;
            if (thumbs.pbrDisk == null && actions != null && actions.onlinePanel != null)
                thumbs.pbrDisk = actions.onlinePanel.thumbDisk;
            if (thumbs.pbrDisk == null)
                thumbs.pbrDisk = FindObjectOfType<OnlineThumbnailDiskCache>(true);
        }
        if (fabSearch == null) fabSearch = catalog.fabSearch;
        if (fabSearch != null) fabSearch.SetQuery(query);
        if (sketchfabSearch == null) sketchfabSearch = catalog.sketchfabSearch;
        if (sketchfabSearch != null) sketchfabSearch.SetQuery(query);
        t = OpenStep("lib resolve", t);

        // JalnoNor 1524: on the first open, put last launch's rows on the page from the start cache.
        // With useStartCache off the cache is not read at all.
        bool startedCached = useStartCache && startCache != null
            && catalog.revision == 0 && TryShowCached();
        t = OpenStep("lib start row " + (startedCached ? startCache.lastSource
                : (startCache != null ? "none (" + startCache.lastError + ")" : "none")),
                t, true);

        // When the page starts from cached rows, the PBR fetch is left to StepCachedBuild. That
        // way the network request does not compete with loading the model.
        if (!startedCached) RequestPbrOnce();
        t = OpenStep("lib pbr request", t);

        catalog.CheckSignatures();
        catalog.EnsureFresh();
        t = OpenStep("lib build", t);

        // JalnoNor 1524: save that build while it is still fresh, so the next launch starts from it.
        if (!startedCached && useStartCache && startCache != null && !catalog.AnyFromCache())
            startCache.Save(catalog);
        t = OpenStep("lib save", t);

        RefreshChips();
        // The scroll is kept only if a grid was built on an earlier open. On the very first build
        // there is no offset worth restoring.
        RefreshGrid(builtRevision >= 0);
        RefreshSiteNote();
        t = OpenStep("lib grid", t);

        nextSignatureCheck = Time.realtimeSinceStartup + signatureInterval;
        StartupTimeline.AddCost("library open", (Time.realtimeSinceStartup - open0) * 1000f);
    }

    // JalnoNor 1525: kick the PBR fetch once for the page, and only while PBR is switched on.
    void RequestPbrOnce()
    {
        // pbrRequested makes this a single request for the page's lifetime. It is not set while
        // PBR is switched off, so a later call after PBR is switched on can still make the
        // request.
        if (pbrRequested || catalog == null || catalog.pbrCatalog == null || !catalog.pbrCatalog.enabledByUser)
            return;
        pbrRequested = true;
        catalog.pbrCatalog.EnsureLoaded();
    }

    /// <summary>Records the time since <paramref name="since"/> as a startup cost when it is 5 ms or more,
    /// or always when <paramref name="always"/> is set, and returns the current time.</summary>
    float OpenStep(string name, float since, bool always = false)
    {
        float now = Time.realtimeSinceStartup;
        float ms = (now - since) * 1000f;
        if (always || ms >= 5f) StartupTimeline.AddCost(name, ms);
        return now;
    }

    /// <summary>JalnoNor 1524: hand last launch's rows to the catalog. True when at least one kind came
    /// from the cache; those rows are then replaced by <see cref="StepCachedBuild"/> after
    /// <see cref="cacheBuildDelay"/>.</summary>
    bool TryShowCached()
    {
        // The 11 lists match the 11 kinds in Order. Load fills them, together with their saved
        // counts.
        const int kindCount = 11;
        List<UnifiedLibraryEntry>[] lists = new List<UnifiedLibraryEntry>[kindCount];
        int[] counts = new int[kindCount];
        for (int i = 0; i < kindCount; i++) lists[i] = new List<UnifiedLibraryEntry>();
        if (!startCache.Load(lists, counts)) return false;

        catalog.UseCached(lists, counts);
        // Load can succeed and still mark no kind as coming from the cache. That case counts as
        // not started from the cache, so the normal live build runs instead.
        if (!catalog.AnyFromCache()) return false;

        cachedRowsShown = true;
        cacheBuildAt = Time.realtimeSinceStartup + cacheBuildDelay;
        return true;
    }

    /// <summary>JalnoNor 1525: replace the cached rows with live ones, one kind per frame.
    ///
    /// With <c>waitForModel</c> set, this waits until <c>AppManager.currentState</c> is Viewing or Painting
    /// and then another <c>afterModelDelay</c>. The PBR kind also waits while its live list is still being
    /// fetched, at most <c>pbrWaitSeconds</c>. Once no kind is left from the cache, the result is saved
    /// and the grid is rebuilt.</summary>
    void StepCachedBuild()
    {
        // Nothing is replaced until cacheBuildDelay has passed since the page opened, so the
        // cached rows are on screen for at least that long.
        if (Time.realtimeSinceStartup < cacheBuildAt) return;

        // JalnoNor 1525: wait for a real model rather than a fixed delay.
        if (waitForModel)
        {
            // If no AppManager can be found, the model gate is skipped entirely and the build goes
            // ahead.
            if (appManager == null) appManager = FindAnyObjectByType<AppManager>(FindObjectsInactive.Include);
            if (appManager != null)
            {
                bool modelUp = appManager.currentState == AppManager.AppState.Viewing
                            || appManager.currentState == AppManager.AppState.Painting;
                // Clearing modelReadyAt whenever the model is not up means afterModelDelay starts
                // counting again from the moment a model next becomes available.
                if (!modelUp) { modelReadyAt = -1f; return; }
                // For example, a model that reaches Viewing at t = 10 s, with the default 0.5 s
                // delay, lets the build start no earlier than t = 10.5 s.
                if (modelReadyAt < 0f) modelReadyAt = Time.realtimeSinceStartup + afterModelDelay;
                if (Time.realtimeSinceStartup < modelReadyAt) return;
            }
        }

        // JalnoNor 1525: kick the PBR fetch even when the live list has not arrived, then wait on it.
        if (pbrWaitStart < 0f) pbrWaitStart = Time.realtimeSinceStartup;
        RequestPbrOnce();

        for (int i = 0; i < Order.Length; i++)
        {
            UnifiedLibraryKind k = Order[i];
            if (!catalog.fromCache[(int)k]) continue;

            // While the PBR list is still loading, that kind is skipped and the kinds after it in
            // Order are built in the meantime.
            if (k == UnifiedLibraryKind.PbrMaterial && PbrStillLoading()) continue;

            catalog.BuildCachedKind(k);
            // Returning after each BuildCachedKind limits the work to one kind per frame, which
            // spreads the cost of the rebuild.
            return;
        }

        // This point is reached only after a frame in which no kind was built. If PBR is still
        // waiting, it returns here and tries again on the next frame.
        if (catalog.AnyFromCache()) return;

        cachedRowsShown = false;
        if (startCache != null) startCache.Save(catalog);
        RefreshChips();
        RefreshGrid(true);
    }

    /// <summary>True while the PBR rows should wait because the live material list is still
    /// being fetched. False once it is loaded, once PBR is switched off in Settings, or once
    /// <see cref="pbrWaitSeconds"/> has passed.</summary>
    bool PbrStillLoading()
    {
        OnlineMaterialCatalog pbr = catalog.pbrCatalog;
        if (pbr == null || !pbr.enabledByUser) return false;
        // After pbrWaitSeconds have passed, the PBR rows are built from whatever the list holds at
        // that moment, even if it is still loading.
        if (pbrWaitStart >= 0f && Time.realtimeSinceStartup > pbrWaitStart + pbrWaitSeconds) return false;
        return pbr.loading || !pbr.loaded;
    }

    /// <summary>JalnoNor 1524: build the live rows now instead of step by step. No-op when no cached
    /// rows are shown.</summary>
    public void FinishCached()
    {
        if (!cachedRowsShown || catalog == null) return;
        // The flag is cleared first, so the StepCachedBuild call in Update stops once this has
        // run.
        cachedRowsShown = false;

        RequestPbrOnce();

        catalog.FinishCached();
        RefreshChips();
        // Saved only when no row is still from the cache and the PBR list is not empty.
        if (startCache != null && !catalog.AnyFromCache()
            && catalog.ListFor(UnifiedLibraryKind.PbrMaterial).Count > 0)
            startCache.Save(catalog);
    }

    // ----- open / close --------------------------------------------------------------------
    void OnClosed()
    {
        isOpen = false;
        if (kindDrop != null) kindDrop.ClosePopup();
        if (thumbs != null) thumbs.ClearQueue();
    }

    void OnSearchChanged()
    {
        query = searchField != null ? searchField.value : "";
        // Debounced, so the grid is not rebuilt on every keystroke.
        refreshPending = true;
        // Each keystroke pushes refreshAt forward. For example, with searchDelay at 0.15 s, typing
        // "rust" quickly rebuilds the grid only once, 0.15 s after the last letter.
        refreshAt = Time.realtimeSinceStartup + searchDelay;
    }

    public void SetKind(int kind)
    {
        FinishCached();     // picking a kind is the user asking for that kind now
        kindFilter = kind;
        // Any change of kind starts the single-kind view again at one step of tiles. The step is
        // held at 1 or more, so a zero step can never show nothing.
        singleKindLimit = Mathf.Max(1, singleKindStep);
        RefreshChips();
        RefreshGrid(false);
    }

    // ----- chips ----------------------------------------------------------------------------

    public void RefreshChips()
    {
        if (kindDrop == null || catalog == null) return;

        List<string> choices = new List<string>();
        choices.Add("All");
        int selectedIndex = 0;  // index 0 is the All entry
        for (int i = 0; i < Order.Length; i++)
        {
            choices.Add(UnifiedLibraryCatalog.GroupLabel(Order[i]));
            // The selected index is offset by one because index 0 is "All". If no kind matches
            // kindFilter, the index stays at 0, which selects "All".
            if ((int)Order[i] == kindFilter) selectedIndex = i + 1;
        }

        // The choices are only handed over when they actually change.
        List<string> current = kindDrop.GetChoices();
        bool same = current.Count == choices.Count;
        // The comparison is element by element, so the dropdown is not reset just because a new
        // list with the same entries was made.
        for (int i = 0; same && i < choices.Count; i++) same = current[i] == choices[i];
        if (!same) kindDrop.SetChoices(choices);

        kindDrop.SetIndex(selectedIndex);

        // counts is indexed by the kind's integer value, the same value that kindFilter holds.
        int shownCount = kindFilter < 0 ? catalog.TotalCount() : catalog.counts[kindFilter];
        if (countLabel != null) countLabel.text = shownCount.ToString();
    }

    /// <summary>
    /// Says once, above the grid, where PBR rows are downloaded from, and that the user
    /// can switch the whole thing off.
    /// </summary>
    void RefreshSiteNote()
    {
        if (siteNote == null) return;

        OnlineMaterialCatalog pbr = catalog != null ? catalog.pbrCatalog : null;
        if (pbr == null)
        {
            siteNote.style.display = DisplayStyle.None;
            return;
        }
        siteNote.style.display = DisplayStyle.Flex;

        if (!pbr.enabledByUser)
            siteNote.text = "PBR Materials is switched off in Settings, so JalnoNor contacts no site and only thumbnails already on this computer show.";
        else if (pbr.loading)
            siteNote.text = "Fetching the PBR material lists from JalnoNor, ambientCG.com and polyhaven.com...";
        else
            siteNote.text = "PBR materials and their thumbnails come from JalnoNor, ambientCG.com and polyhaven.com (CC0). This page contacts those sites.";
    }

    // ----- grid -----------------------------------------------------------------------------

    public void RefreshGrid(bool keepScroll)
    {
        if (grid == null || catalog == null) return;

        // The offset has to be read before Clear, which empties the content and would otherwise
        // reset the scroll.
        if (keepScroll)
        {
            restoreScroll = grid.scrollOffset;
            restoreScrollPending = true;
        }

        grid.Clear();
        tiles.Clear();
        tilesByKey.Clear();
        selectedTile = null;
        shownTiles = 0;
        matchCount = 0;
        // builtRevision records which catalog revision this grid reflects. OnOpened checks it for
        // 0 or more to tell whether any grid has been built yet.
        builtRevision = catalog.revision;

        string[] terms = SplitQuery(query);
        bool searching = terms.Length > 0;
        bool browsing = kindFilter < 0 && !searching;
        int tilesPerRow = TilesPerRow();
        rowTilesBuilt = tilesPerRow;

        List<UnifiedLibraryEntry> show = new List<UnifiedLibraryEntry>();
        HashSet<string> shownFactoryIds = new HashSet<string>();
        for (int g = 0; g < Order.Length; g++)
        {
            UnifiedLibraryKind k = Order[g];
            if (kindFilter >= 0 && (int)k != kindFilter) continue;

            // A single kind uses the growing singleKindLimit, and a search uses
            // perGroupCapSearching. When browsing, the cap is one row per group, so at 5 tiles per
            // row each group shows 5 tiles.
            int cap = kindFilter >= 0
                ? Mathf.Max(1, singleKindLimit)
                : (searching ? perGroupCapSearching : tilesPerRow);
            bool dedupeFactory = browsing && k == UnifiedLibraryKind.Factory;
            // The factory set is cleared for every group, even though only the Factory group ever
            // uses it.
            shownFactoryIds.Clear();

            List<UnifiedLibraryEntry> source = catalog.ListFor(k);
            show.Clear();
            int matches = 0;
            for (int i = 0; i < source.Count; i++)
            {
                UnifiedLibraryEntry entry = source[i];
                // Megascans and Sketchfab are searched online, so their results are not matched again here.
                if (k != UnifiedLibraryKind.Megascans && k != UnifiedLibraryKind.Sketchfab && !entry.Matches(terms)) continue;
                matches++;
                // Entries past the cap are still counted, so the heading and the footer report the
                // full number of matches.
                if (show.Count >= cap) continue;
                if (dedupeFactory)
                {
                    // Browse uses one tile per factory id. Search and Display-by-factory stay full.
                    string fId = entry.factoryId ?? "";
                    if (shownFactoryIds.Contains(fId)) continue;
                    shownFactoryIds.Add(fId);
                }
                show.Add(entry);
            }
            // Rows from the cache keep their saved count while not searching.
            if (!searching && catalog.fromCache[(int)k])
                matches = Mathf.Max(matches, catalog.counts[(int)k]);

            matchCount += matches;
            if (matches == 0)
            {
                // Nothing to show, yet the online catalogues still get their rows.
                if (k == UnifiedLibraryKind.Megascans)
                    AddFabRow(searching);
                if (k == UnifiedLibraryKind.Sketchfab)
                    AddSketchfabRow();
                continue;
            }

            // The "Show all" button appears only in the All view. In a single-kind view, the "Show
            // N more" button below the tiles does the paging instead.
            grid.Add(BuildHeading(k, matches, kindFilter < 0 && matches > show.Count));
            for (int i = 0; i < show.Count; i++) AddTile(show[i]);

            // For example, with 750 matches and the default step of 300, this adds "Show 300 more
            // (450 left)".
            if (kindFilter >= 0 && matches > show.Count) grid.Add(BuildShowMore(matches - show.Count));

            // The online row comes after the group's own tiles.
            if (k == UnifiedLibraryKind.Megascans)
                AddFabRow(searching);

            if (k == UnifiedLibraryKind.Sketchfab)
                AddSketchfabRow();
        }

        // The empty note depends on tiles actually added. A group whose online row added only
        // buttons or notes still counts as empty.
        if (shownTiles == 0) grid.Add(BuildEmpty(searching));

        RefreshFooter();
        visibilityDirty = true;
        // Three frames covers the one or two frames that layout can lag behind a rebuild.
        visibilityFrames = 3;   // layout lands a frame or two late; re-check until it has
    }

    void AddTile(UnifiedLibraryEntry e)
    {
        VisualElement tile = UnifiedLibraryTiles.Build(e);
        // Labels are shown only when tileSize reaches labelMinTile. With the defaults of 44 and
        // 48, tiles show no labels.
        UnifiedLibraryTiles.SetSize(tile, tileSize, tileGap, tileSize >= labelMinTile);
        tile.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.button != 0) return;
            OnTileClicked(tile, e, evt.clickCount, evt.actionKey);
            evt.StopPropagation();
        });
        grid.Add(tile);
        tiles.Add(tile);
        shownTiles++;

        // Tiles without a thumbKey never get a picture, either here or from HandleThumbReady.
        // tilesByKey lists every tile for a key, so one finished thumbnail fills all of them.
        if (!string.IsNullOrEmpty(e.thumbKey))
        {
            List<VisualElement> sameKey;
            if (!tilesByKey.TryGetValue(e.thumbKey, out sameKey))
            {
                sameKey = new List<VisualElement>();
                tilesByKey[e.thumbKey] = sameKey;
            }
            sameKey.Add(tile);

            // Already built thumbnails are drawn at once, without waiting for the queue.
            if (thumbs != null)
            {
                Texture2D cached = thumbs.Get(e.thumbKey);
                if (cached != null) UnifiedLibraryTiles.SetPicture(tile, cached);
            }
        }
    }

    VisualElement BuildHeading(UnifiedLibraryKind k, int matches, bool truncated)
    {
        VisualElement row = new VisualElement();
        row.AddToClassList("ulib-group-row");
        row.style.width = Length.Percent(100f);
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;

        Label title = new Label(UnifiedLibraryCatalog.GroupLabel(k).ToUpperInvariant()
            + "  " + matches.ToString());
        title.AddToClassList("ulib-group-title");
        title.pickingMode = PickingMode.Ignore;
        title.style.flexGrow = 1f;
        row.Add(title);

        if (truncated)
        {
            // Copying the kind into a local int means the button's callback calls SetKind with a
            // plain value instead of holding on to the enum.
            int captured = (int)k;
            Button more = new Button(() => SetKind(captured));
            more.text = "Show all";
            more.tooltip = "Show only " + UnifiedLibraryCatalog.GroupLabel(k)
                + " (the Display menu above does the same)";
            more.AddToClassList("tbtn");
            more.AddToClassList("ulib-group-more");
            AccentHoverButton.Attach(more, theme);
            row.Add(more);
        }
        return row;
    }

    void AddSketchfabRow()
    {
        if (sketchfabSearch == null || grid == null) return;

        // Paging, same shape as the Megascans row: only while Sketchfab alone is shown.
        if (kindFilter == (int)UnifiedLibraryKind.Sketchfab && sketchfabSearch.HasMore())
        {
            Button more = new Button(() => sketchfabSearch.LoadMore());
            more.text = sketchfabSearch.loading
                ? "Loading from sketchfab.com..."
                : "Load " + sketchfabSearch.pageSize + " more from sketchfab.com";
            more.AddToClassList("tbtn");
            more.AddToClassList("tbtn-edged");
            more.AddToClassList("ulib-show-more");
            more.style.width = Length.Percent(100f);
            AccentHoverButton.Attach(more, theme);
            grid.Add(more);
        }

        // Only say something while loading or after a failure, and only when there are no results at all.
        if (sketchfabSearch.loading || !sketchfabSearch.lastOk)
        {
            if (sketchfabSearch.results.Count == 0)
            {
                Label note = new Label(sketchfabSearch.loading
                    ? "Searching Kyushu University specimens on sketchfab.com..."
                    : sketchfabSearch.lastError);
                note.AddToClassList("tint-note");
                note.style.whiteSpace = WhiteSpace.Normal;
                note.style.width = Length.Percent(100f);
                note.pickingMode = PickingMode.Ignore;
                grid.Add(note);
            }
        }
    }

    void AddFabRow(bool searching)
    {
        if (fabLink == null) fabLink = GetComponent<UnifiedLibraryFabLink>();
        if (fabLink == null || grid == null) return;

        // When not searching, the link is given an empty query, so it opens the unfiltered
        // catalogue page.
        string q = searching ? query.Trim() : "";

        // Paging, only while Megascans alone is shown.
        if (fabSearch != null && kindFilter == (int)UnifiedLibraryKind.Megascans && fabSearch.HasMore())
        {
            Button more = new Button(() => fabSearch.LoadMore());
            more.text = fabSearch.loading
                ? "Loading from fab.com..."
                : "Load " + fabSearch.pageSize + " more from fab.com";
            more.AddToClassList("tbtn");
            more.AddToClassList("tbtn-edged");
            more.AddToClassList("ulib-show-more");
            more.style.width = Length.Percent(100f);
            AccentHoverButton.Attach(more, theme);
            grid.Add(more);
        }

        // Only say something while loading or after a failure, and only when there are no results at all,
        // same as the Sketchfab row.
        if (fabSearch != null && (fabSearch.loading || !fabSearch.lastOk) && fabSearch.results.Count == 0)
        {
            Label note = new Label(fabSearch.loading
                ? "Searching Megascans on fab.com..."
                : fabSearch.lastError);
            note.AddToClassList("tint-note");
            note.style.whiteSpace = WhiteSpace.Normal;
            note.style.width = Length.Percent(100f);
            note.pickingMode = PickingMode.Ignore;
            grid.Add(note);
        }

        Button link = new Button(() => fabLink.Open(q));
        link.text = fabLink.ButtonLabel(q);
        link.tooltip = fabLink.Tooltip();
        link.AddToClassList("tbtn");
        link.AddToClassList("tbtn-edged");
        link.AddToClassList("ulib-show-more");
        link.style.width = Length.Percent(100f);
        // JalnoNor 1512: same accent-fill hover as everything else on this page.
        AccentHoverButton.Attach(link, theme);
        grid.Add(link);
    }

    VisualElement BuildShowMore(int remaining)
    {
        int step = Mathf.Max(1, singleKindStep);
        Button more = new Button(() =>
        {
            // JalnoNor 1503: rebuild with a higher limit and keep the scroll position.
            singleKindLimit += step;
            RefreshGrid(true);
        });
        // The button shows the smaller of step and remaining. For example, with 120 left it reads
        // "Show 120 more (120 left)".
        more.text = "Show " + Mathf.Min(step, remaining) + " more (" + remaining + " left)";
        more.AddToClassList("tbtn");
        more.AddToClassList("tbtn-edged");
        more.AddToClassList("ulib-show-more");
        more.style.width = Length.Percent(100f);
        // JalnoNor 1512: accent-hover to match every other button.
        AccentHoverButton.Attach(more, theme);
        return more;
    }

    VisualElement BuildEmpty(bool searching)
    {
        string text;
        OnlineMaterialCatalog pbr = catalog.pbrCatalog;
        if (searching)
            text = "Nothing matches \"" + query.Trim() + "\". Every word has to match - try fewer words.";
        else if (kindFilter == (int)UnifiedLibraryKind.PbrMaterial && pbr != null && pbr.loading)
            text = "The PBR material lists are still on their way.";
        else if (kindFilter == (int)UnifiedLibraryKind.PbrMaterial && pbr != null && !pbr.enabledByUser)
            text = "PBR Materials is switched off in Settings.";
        else
            text = "Nothing here yet.";

        Label label = new Label(text);
        label.AddToClassList("tint-note");
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.width = Length.Percent(100f);
        label.pickingMode = PickingMode.Ignore;
        return label;
    }

    void RefreshFooter()
    {
        if (footer == null) return;

        if (matchCount == 0)
        {
            footer.text = "";
            return;
        }
        footer.text = shownTiles == matchCount
            ? "Showing all " + matchCount + "."
            : "Showing " + shownTiles + " of " + matchCount + ". Type to narrow it, or pick a kind above.";
    }

    /// <summary>
    /// Lower-cased non-blank words, split on spaces, commas and tabs.
    /// </summary>
    static string[] SplitQuery(string q)
    {
        if (string.IsNullOrEmpty(q)) return new string[0];
        // Words are lower-cased once here and split on spaces, commas and tabs. For example,
        // "Vallejo, red" becomes ["vallejo", "red"], and both words have to match.
        return q.ToLowerInvariant().Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    }

    // ----- clicking -------------------------------------------------------------------------

    void OnTileClicked(VisualElement tile, UnifiedLibraryEntry e, int clickCount, bool locate)
    {
        // A row cached from last launch is not applied directly: the live catalog is built first and the
        // click is served from the matching live entry. The tile was built from the cached entry and is
        // gone after the rebuild, so no tile is highlighted for this click.
        if (e != null && e.fromCache)
        {
            FinishCached();
            UnifiedLibraryEntry live = catalog.FindLive(e);
            RefreshGrid(true);
            if (live == null) return;
            e = live;
            tile = null;
        }

        if (selectedTile != null) selectedTile.RemoveFromClassList("stamp-thumb-active");
        selectedTile = tile;
        if (tile != null) tile.AddToClassList("stamp-thumb-active");

        // This is set even when actions is missing, so lastClicked always records the most recent
        // click that reached this point.
        lastClicked = e.title;
        if (actions == null) return;

        if (locate)
        {
            actions.Locate(e);
            return;
        }
        // A double click that is not on a non-personal PBR material does nothing more. The first
        // click of the pair has already applied the entry through the single-click path.
        if (clickCount >= 2)
        {
            // A double click only applies non-personal PBR materials directly.
            if (e.kind == UnifiedLibraryKind.PbrMaterial && e.personal == null)
                actions.Use(e, true);
            return;
        }
        actions.Use(e, false);
    }

    // ----- thumbnails: only what is on screen ------------------------------------------------

    void VisibilityPass()
    {
        visibilityDirty = false;
        if (grid == null || thumbs == null) return;

        Rect band = grid.worldBound;
        // When the grid has no size yet, this returns without marking the pass dirty again. The
        // frame countdown set by RefreshGrid provides the retries.
        if (band.height <= 1f || band.width <= 1f) return;
        // The band is widened by visibleMargin above and below, so tiles just outside the view are
        // loaded before they scroll in.
        band.yMin -= visibleMargin;
        band.yMax += visibleMargin;

        HashSet<string> visibleKeys = new HashSet<string>();
        // The queue is emptied on every pass, so only tiles in the current band are requested and
        // any that have scrolled away are dropped.
        thumbs.ClearQueue();

        for (int i = 0; i < tiles.Count; i++)
        {
            VisualElement tile = tiles[i];
            UnifiedLibraryEntry e = tile.userData as UnifiedLibraryEntry;
            if (e == null || string.IsNullOrEmpty(e.thumbKey)) continue;
            if (!tile.worldBound.Overlaps(band)) continue;

            visibleKeys.Add(e.thumbKey);
            Texture2D cached = thumbs.Get(e.thumbKey);
            if (cached != null) UnifiedLibraryTiles.SetPicture(tile, cached);
            else thumbs.Request(e);
        }

        thumbs.SetVisible(visibleKeys);
    }

    void HandleThumbReady(string key, Texture2D tex)
    {
        List<VisualElement> targets;
        // A thumbnail for a key that is no longer in the grid, for example after a rebuild, is
        // ignored.
        if (!tilesByKey.TryGetValue(key, out targets)) return;
        for (int i = 0; i < targets.Count; i++) UnifiedLibraryTiles.SetPicture(targets[i], tex);
    }
}
