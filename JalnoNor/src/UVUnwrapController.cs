using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Rebuild UVs flow: a confirm modal picks texture size, island padding, seams, quality and
/// whether the model keeps its structure; the baker then unwraps with xAtlas behind a progress
/// overlay. On completion the rebuild goes onto the model in place (rigged or static), or the
/// result is saved as a new OBJ and reloaded, and the current paint is transferred onto the new
/// layout when it is being kept.
/// </summary>
public class UVUnwrapController : MonoBehaviour
{
    public AppManager appManager;
    public UVUnwrapBaker baker;
    public UVTransferBaker transferBaker;
    public LayeredTextureExporter layeredExporter;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;
    public ConsoleWindowController consoleWindow;

    // Prefs persist the confirm-modal choices across runs.
    const string KeyRes = "smp.uvatlas.resolution";
    const string KeyPad = "smp.uvatlas.padding";

    const int DefaultQuality = 0;                      // index into quality labels (default Fast)

    public const string SeamsCaption = "Seams";

    public const string SeamsDescription = "Where island edges may fall. Anywhere lets xAtlas cut through the middle of a quad, and that quad exports as two triangles. Quad edges only keeps every quad and n-gon whole on one island, for quads-only deliveries; the islands pack a little less tightly.";

    VisualElement appRoot;
    VisualElement confirmOverlay;
    VisualElement failureOverlay;
    VisualElement progressOverlay;
    Label progressLabel;
    VisualElement progressBarFill;

    // Skinned (rigged) models rebuild in place as well - next to the OBJ flow, whose
    // split-submesh-material-OBJ exporter drops the rig. Null on rigless projects; then the
    // OBJ path runs exactly as before.
    public SkinnedUVRebuildApplier skinnedApplier;
    public SkinnedRebuildGlbSaver glbSaver;
    public SourceGeometryGuard sourceGuard;
    /// <summary>Static in-place rebuild. Null keeps the OBJ save/reload.</summary>
    public StaticUVRebuildApplier staticApplier;

    /// <summary>Share-group registry. Null skips restoring the grouping after a rebuild.</summary>
    public JalnoNor.Export.ExportShareGroups shareGroups;

    /// <summary>Per-submesh letters captured before the redistribution runs. The applier clears
    /// the previous groups first, so this is how the new meshes keep their grouping afterwards.</summary>
    int[] pendingShareLetters;

    /// <summary>Advisor for the live "will the islands fit at this setting?" line. Polled from
    /// Update while the confirm modal is open, and refreshed directly when a selection changes.</summary>
    public UVSizeAdvisor sizeAdvisor;
    public UnityEngine.UIElements.Label sizeWarning;
    float sizeWarningNextPoll;

    /// <summary>Ticked, the rebuild goes ON THE MODEL IN PLACE: every child keeps its name, pivot,
    /// position and hierarchy and only its UVs change - your paint survives. Unticked, the
    /// old behaviour holds: the completed model is saved as one new OBJ and reloaded as a
    /// single combined object.</summary>
    public UnityEngine.UIElements.Toggle keepStructureToggle;
    public UIThemeController theme;
    public const string KeepStructureCaption = "Keep the model's structure";
    public const string KeepStructureDescription = "Every object keeps its name, pivot, position and place in the hierarchy - a weapon stays in the hand, shoes stay on the feet - and only the UVs change. Export the model when done; nothing is saved to a file here. Untick to save one new OBJ and reload it as a single object instead. Rigged models always keep their skeleton.";
    public bool keepStructure = true;
    public float ConfirmMaxWidth = 940f;

    public static VisualElement BuildSegmentRow(string label, string description,
                                                string[] options, int selected, System.Action<int> onSelect)
    {
        var row = new VisualElement();
        row.style.marginTop = 16;

        var caption = new Label(label);
        caption.style.unityFontStyleAndWeight = FontStyle.Bold;
        caption.style.color = new Color(0.93f, 0.93f, 0.95f, 1f);
        row.Add(caption);

        var desc = new Label(description);
        desc.style.whiteSpace = WhiteSpace.Normal;
        desc.style.fontSize = 11;
        desc.style.color = new Color(0.6f, 0.61f, 0.65f, 1f);
        desc.style.marginTop = 1;
        desc.style.marginBottom = 7;
        row.Add(desc);

        var seg = new VisualElement();
        seg.style.flexDirection = FlexDirection.Row;
        seg.style.flexWrap = Wrap.Wrap;
        row.Add(seg);

        var segBtns = new List<Button>();
        for (int i = 0; i < options.Length; i++)
        {
            int idx = i;
            var b = new Button { text = options[i] };
            b.AddToClassList("seg-btn");
            b.style.marginLeft = 0; b.style.marginRight = 8;
            b.style.marginTop = 0; b.style.marginBottom = 0;
            b.style.paddingLeft = 12; b.style.paddingRight = 12;
            b.style.paddingTop = 5; b.style.paddingBottom = 5;
            b.style.minWidth = 52;
            b.style.unityTextAlign = TextAnchor.MiddleCenter;
            b.clicked += () =>
            {
                onSelect(idx);
                for (int j = 0; j < segBtns.Count; j++) StyleSeg(segBtns[j], j == idx);
            };
            segBtns.Add(b);
            seg.Add(b);
        }
        for (int i = 0; i < segBtns.Count; i++) StyleSeg(segBtns[i], i == selected);
        return row;
    }

    public static void StyleSeg(Button b, bool on)
    {
        b.style.borderTopLeftRadius = 5; b.style.borderTopRightRadius = 5;
        b.style.borderBottomLeftRadius = 5; b.style.borderBottomRightRadius = 5;
        b.style.borderLeftWidth = 0f; b.style.borderRightWidth = 0f;
        b.style.borderTopWidth = 0f; b.style.borderBottomWidth = 0f;
        if (on)
        {
            b.style.backgroundColor = new Color(0.28f, 0.55f, 0.42f, 1f);
            b.style.color = Color.white;
            return;
        }
        b.style.backgroundColor = new Color(0.2f, 0.2f, 0.22f, 1f);
        b.style.color = new Color(0.85f, 0.85f, 0.85f, 1f);
    }

    // Confirm-modal selections (indices into the option tables).
    int selRes, selPad, selQuality;
    readonly List<string> budgetNames = new List<string>();
    readonly List<int> budgetTris = new List<int>();
    readonly List<int> budgetRes = new List<int>();
    int selSeams;                                       // 0 = Anywhere (default) | 1 = Quad edges only

    static readonly int[] ResOptions = { 0, 512, 1024, 2048, 4096 };   // 0 = Auto
    static readonly string[] ResLabels = { "Auto", "512", "1024", "2048", "4096" };
    static readonly int[] PadOptions = { 2, 4, 8 };
    static readonly string[] QualityLabels = { "Fast", "Best" };
    public static readonly string[] SeamLabels = { "Anywhere", "Quad edges only" };

    bool subscribed;

    // Pending transfer state (filled after the save-reload, before paint transfer).
    bool pendingTransfer;
    float pendingSince;
    List<string> pendingOldObjs, pendingNewObjs, pendingTex;
    List<string> pendingAlbedoPaths;     // one per submesh
    string pendingTempDir;
    string pendingSummary;
    string pendingSavedName;
    bool pendingWaitPaintReady;
    string pendingExportedObj;
    // Set when the unwrap should also discard any current paint (the "Rebuild UVs
    // (No Transfer)" path, or a model with no UVs): export the geometry you see and
    // reload it unpainted, with no attempt to carry paint across.
    bool noPaintMode;

    bool discardPaint;

    /// <summary>Emits the flow's stage names one at a time ("options", "unwrap", "save",
    /// "reload", "transfer", "done") for the submenu's progress line. Null unless someone
    /// subscribes, so the standalone click-through path is unchanged.</summary>
    public System.Action<string> onFlowStage;

    // Set by FlowToastController. ShowProgressOverlay() locks the WHOLE screen modally, which
    // is the right UI on its own - but it stops the submenu's Back / X. The submenu flags
    // itself and the controller's overlay stays out of the way.
    public bool suppressOwnProgressOverlay;

    public UVSeamMarkSection seamMarkSection;

    void Emit(string stage)
    {
        if (onFlowStage == null) return;
        // A listener that throws is logged and swallowed, so a faulty subscriber cannot stop the
        // rebuild at one of its stages.
        try { onFlowStage(stage); } catch (System.Exception e) { Debug.LogException(e); }
    }

    public void Initialize(UIDocument doc, AppManager app, UVUnwrapBaker unwrapBaker,
                           UVTransferBaker xfer, LayeredTextureExporter exporter,
                           ModelImporter importer)
    {
        appManager = app;
        baker = unwrapBaker;
        transferBaker = xfer;
        layeredExporter = exporter;
        modelImporter = importer;

        // Overlays go on the stylesheet-themed "app" element so they get the app's .modal-* look.
        if (doc != null && doc.rootVisualElement != null)
        {
            VisualElement r = doc.rootVisualElement;
            appRoot = r.Q("app") ?? r;
        }

        // The flag keeps a repeated Initialize from subscribing twice, which would run every
        // completion twice.
        if (baker != null && !subscribed)
        {
            baker.OnFinished += HandleUnwrapFinished;
            subscribed = true;
        }
    }

    void OnDestroy()
    {
        if (baker != null && subscribed)
            baker.OnFinished -= HandleUnwrapFinished;
    }

    /// <summary>Starts the rebuild flow with the paint kept.</summary>
    public void BeginFlow() { BeginFlow(false); }

    public bool IsConfirmOpen() { return confirmOverlay != null; }

    /// <summary>True from the moment the rebuilt mesh has been applied until the paint is copied
    /// onto it.</summary>
    public bool IsTransferPending() { return pendingTransfer; }

    public void BeginFlow(bool discardPaintInstead)
    {
        discardPaint = discardPaintInstead;
        HideFailureModal();

        if (baker == null) { Report("UV rebuild is not available."); return; }
        // A second start while a bake is running is ignored without a message, so the running
        // bake's results are never replaced.
        if (baker.isRunning) return;

        // A model being painted has paint to carry across; a loaded model that is not in the
        // painting state (no UVs) takes the snapshot flow with nothing to transfer.
        if (appManager == null) { Report("Load a model before rebuilding UVs."); return; }
        // Painting state means there is paint to carry. A loaded model outside that state has no
        // UVs and takes the snapshot path. Without a model, the flow stops.
        if (appManager.currentState == AppManager.AppState.Painting)
            noPaintMode = false;
        else if (appManager.modelImporter != null
                 && appManager.modelImporter.currentModel != null)
            noPaintMode = true;
        else { Report("Load a model before rebuilding UVs."); return; }

        // A UDIM record means a rebuild collapses every tile into one 0..1 map, so the user
        // confirms that first; Flatten Tiles goes on to the options modal and cancel does nothing.
        var rec = UdimExportNaming.RecordOf(appManager.modelImporter != null
            ? appManager.modelImporter.currentModel : null);
        if (rec != null && appRoot != null)
        {
            // Say it plainly: a rebuild packs every tile into one 0..1 map.
            string range = UdimRange(rec);
            DestructiveConfirmDialog.Show(appRoot, "Flatten " + rec.tileCount + " UDIM tiles\ninto one UV map?",
                "This model uses " + rec.tileCount + " UDIM tiles (" + range + "). Rebuilding UVs packs " +
                "every tile into one 0..1 map, and exports will no longer be a UDIM tile set. Your original " +
                "file is not changed.", "Flatten Tiles", ShowConfirmModal, null);
            return;
        }

        ShowConfirmModal();
    }

    static string UdimRange(UdimSplitRecord record)
    {
        // Range across every tile of every group. Example: tiles 1001, 1002 and 1004 give
        // "1001-1004"; a single tile gives "1001"; no tiles leave hi at 0 and return an empty
        // string.
        int lo = int.MaxValue, hi = 0;
        for (int g = 0; g < record.groups.Count; g++)
            for (int t = 0; t < record.groups[g].tiles.Count; t++)
            {
                int n = record.groups[g].tiles[t].udimNumber;
                if (n < lo) lo = n;
                if (n > hi) hi = n;
            }
        if (hi == 0) return "";
        return lo == hi ? lo.ToString() : lo + "-" + hi;
    }

    void ShowConfirmModal()
    {
        HideConfirmModal();
        // Without a UI root, the unwrap starts with the selection fields as they were last set,
        // since no modal can be shown.
        if (appRoot == null) { StartUnwrap(); return; }   // fallback: proceed with prefs defaults

        Emit("options");
        // Stored indices are clamped, so an out-of-range pref picks a valid option. The defaults
        // are index 2 (1024) and index 1 (padding 4).
        selRes = Mathf.Clamp(PlayerPrefs.GetInt(KeyRes, 2), 0, ResOptions.Length - 1);
        selPad = Mathf.Clamp(PlayerPrefs.GetInt(KeyPad, 1), 0, PadOptions.Length - 1);
        // Quality is never read from prefs, so Best applies only to the rebuild it was chosen for.
        selQuality = DefaultQuality;
        selSeams = UserPreferences.GetUVQuadsOnly(false) ? 1 : 0;

        // Keeping the model's structure is on by default; unticked exports one new OBJ.
        keepStructure = UserPreferences.GetUVKeepStructure(true);

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        confirmOverlay = new VisualElement();
        confirmOverlay.AddToClassList("modal-overlay");
        // Without focus inside the overlay, Escape key events never reach this callback.
        confirmOverlay.focusable = true;   // Escape only fires while some element inside holds focus
        StretchFull(confirmOverlay);
        confirmOverlay.style.alignItems = Align.Center;
        confirmOverlay.style.justifyContent = Justify.FlexStart;      // anchored near the top
        confirmOverlay.style.paddingTop = new Length(6, LengthUnit.Percent);
        confirmOverlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape) { HideConfirmModal(); evt.StopPropagation(); }
        }, TrickleDown.NoTrickleDown);

        // Width is set directly on the box (its max) - this modal's .modal-box rule is beaten
        // on specificity by the base .modal-box theme rule, so max-width alone never applied.
        var box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.width = new Length(92, LengthUnit.Percent);   // fill, bounded by min/max
        box.style.minWidth = 440;
        box.style.maxWidth = ConfirmMaxWidth;
        box.style.paddingLeft = 20; box.style.paddingRight = 20;
        box.style.paddingTop = 18; box.style.paddingBottom = 18;
        confirmOverlay.Add(box);

        var title = new Label(discardPaint ? "Rebuild UVs (No Transfer)" : "Rebuild UVs");
        title.AddToClassList("modal-title");
        box.Add(title);

        // Explains what this step does, right under the title.
        var message = new Label(discardPaint
            ? "Generates a fresh UV unwrap with xAtlas and puts the model on a blank texture. YOUR PAINT " +
              "IS NOT CARRIED OVER. With Keep the model's structure ticked the new UVs go onto the model " +
              "in place; unticked, a NEW OBJ is saved and loaded instead. The original file is left " +
              "untouched either way. Rigged models keep their skeleton and are saved as a .glb."
            : noPaintMode
            ? "This model has no UVs. Generates a fresh UV unwrap with xAtlas, ready to paint - in place " +
              "with Keep the model's structure ticked, or saved and reloaded as a NEW OBJ when unticked. " +
              "Rigged models keep their skeleton and are saved as a .glb. The original file is not touched."
            : "Generates a fresh UV unwrap with xAtlas and re-applies your paint as a new layer - in place " +
              "with Keep the model's structure ticked, or by saving and reloading a NEW OBJ when unticked. " +
              "Rigged models cannot carry paint across a rebuild yet - use Rebuild UVs (No Transfer) for those.");
        message.AddToClassList("modal-message"); message.style.whiteSpace = WhiteSpace.Normal;
        box.Add(message);

        // Bound the modal to the visible screen and scroll the inner content, so a tall modal
        // on a small view is still all reachable (options at top, buttons at bottom).
        box.style.maxHeight = new Length(88, LengthUnit.Percent);
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.style.flexShrink = 1;
        scroll.style.minHeight = 220;
        box.Add(scroll);

        // Two columns inside the scroll, sharing the width instead of stacking.
        var scrollRow = new VisualElement();
        scrollRow.style.flexDirection = FlexDirection.Row;
        scrollRow.style.alignItems = Align.FlexStart;
        scroll.Add(scrollRow);

        var leftCol = new VisualElement();
        leftCol.style.flexGrow = 1; leftCol.style.flexShrink = 1; leftCol.style.flexBasis = 0; leftCol.style.minWidth = 0;
        leftCol.style.paddingRight = 14;
        scrollRow.Add(leftCol);

        var divider = new VisualElement();
        divider.style.width = 1;
        divider.style.alignSelf = Align.Stretch;
        divider.style.marginTop = 16;
        divider.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
        scrollRow.Add(divider);

        var rightCol = new VisualElement();
        rightCol.style.flexGrow = 1; rightCol.style.flexShrink = 1; rightCol.style.flexBasis = 0; rightCol.style.minWidth = 0;
        rightCol.style.paddingLeft = 14;
        scrollRow.Add(rightCol);

        leftCol.Add(BuildSegmentRow("Texture size", "Pixel size of the new texture. Auto matches your current paint resolution. Bigger = sharper but heavier.",
            ResLabels, selRes, i => { selRes = i; RefreshSizeWarning(); }));
        leftCol.Add(BuildSegmentRow("Island padding", "Empty pixels left between UV islands so edges do not bleed into each other. More = safer, slightly less space.",
            new[] { "2", "4", "8" }, selPad, i => { selPad = i; RefreshSizeWarning(); }));

        sizeWarning = new Label();
        sizeWarning.style.whiteSpace = WhiteSpace.Normal;
        sizeWarning.style.fontSize = 12;
        sizeWarning.style.marginTop = 10;
        sizeWarning.style.display = DisplayStyle.None;
        leftCol.Add(sizeWarning);
        RefreshSizeWarning();

        leftCol.Add(BuildSegmentRow(SeamsCaption, SeamsDescription,
            SeamLabels, selSeams, i => selSeams = i));

        seamMarkSection = new UVSeamMarkSection();
        rightCol.Add(seamMarkSection.Build(HideConfirmModal));

        // Map sharing - only offered when there are at least two targets to share between.
        if (baker.mapSharing != null)
        {
            var names = baker.ListTargetNames(noPaintMode);
            if (names.Count >= 2)
            {
                var sharing = new UVMapSharingSection();
                rightCol.Add(sharing.Build(baker.mapSharing, names));
            }
        }

        // A checkbox toggle, not a segmented row - a model either keeps its structure or it does
        // not - but it sits under the same spacing and the same description line underneath.
        var structureRow = new VisualElement();
        structureRow.style.marginTop = 16;
        keepStructureToggle = new UnityEngine.UIElements.Toggle();
        keepStructureToggle.label = KeepStructureCaption;
        keepStructureToggle.tooltip = KeepStructureDescription;
        keepStructureToggle.SetValueWithoutNotify(keepStructure);
        CheckboxToggle.Attach(keepStructureToggle, theme);
        structureRow.Add(keepStructureToggle);
        var structureDesc = new Label(KeepStructureDescription);
        structureDesc.style.whiteSpace = WhiteSpace.Normal;
        structureDesc.style.fontSize = 11;
        structureDesc.style.color = new Color(0.6f, 0.61f, 0.65f, 1f);
        structureDesc.style.marginTop = 3;
        structureDesc.style.marginLeft = 24;
        structureRow.Add(structureDesc);
        rightCol.Add(structureRow);

        // Quality is not remembered between runs; the modal always reopens on Fast.
        leftCol.Add(BuildSegmentRow("Quality", "Best packs the islands tighter but is EXTREMELY slow - minutes instead " +
                "of seconds, and it grows with texture size, not model size. Use Fast unless you need " +
                "every last pixel of texture space. This one is not remembered - Best applies to this " +
                "rebuild only, and the window reopens on Fast.",
            QualityLabels, selQuality, i => selQuality = i));
        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        buttons.style.marginTop = 14;
        box.Add(buttons);

        var cancel = new Button { text = "Cancel" };
        cancel.AddToClassList("modal-btn");
        cancel.style.minWidth = 74;
        cancel.clicked += HideConfirmModal;
        buttons.Add(cancel);

        // The label states what happens next without the user having to read the toggle above:
        // a kept structure goes straight on the model, an export opens a file dialog.
        var go = new Button { text = OpensSaveDialog() ? "Continue..." : "Continue" };
        // Only the toggle changes the save-dialog outcome while the modal is open, so the button
        // label is recomputed only here.
        keepStructureToggle.RegisterValueChangedCallback(evt =>
        {
            keepStructure = evt.newValue;
            go.text = OpensSaveDialog() ? "Continue..." : "Continue";
        });
        go.AddToClassList("modal-btn");
        go.AddToClassList("save-opt-confirm");
        go.AddToClassList("modal-btn-default");
        go.style.minWidth = 74;
        go.style.marginLeft = 8;
        // The choices are saved before StartUnwrap, which reads the seam option back from
        // UserPreferences rather than from selSeams.
        go.clicked += () =>
        {
            PlayerPrefs.SetInt(KeyRes, selRes);
            PlayerPrefs.SetInt(KeyPad, selPad);
            UserPreferences.SaveUVQuadsOnly(selSeams == 1);
            UserPreferences.SaveUVKeepStructure(keepStructure);
            PlayerPrefs.Save();

            HideConfirmModal();
            StartUnwrap();
        };
        buttons.Add(go);

        appRoot.Add(confirmOverlay);
        confirmOverlay.Focus();   // so Escape reaches the RegisterCallback above
    }

    /// <summary>Whether the flow will take the export path - and so needs a destination - with the
    /// current toggle state. An in-place static rebuild writes no file, so the confirm button
    /// says so.</summary>
    bool OpensSaveDialog()
    {
        var model = modelImporter != null ? modelImporter.currentModel : null;
        // The save dialog is skipped only for a static in-place rebuild; a rigged model still asks
        // for a .glb destination.
        return !(keepStructure && staticApplier != null && staticApplier.CanApply(model));
    }

    void ReportSeamOutcome()
    {
        if (baker == null) return;
        if (string.IsNullOrEmpty(baker.lastSeamReport)) return;
        var installer = FindAnyObjectByType<UVSeamMarkInstaller>(FindObjectsInactive.Include);
        if (installer != null) installer.ShowUnwrapOutcome(baker);
        Report(baker.lastSeamReport);
    }

    void HideConfirmModal()
    {
        if (confirmOverlay != null) { confirmOverlay.RemoveFromHierarchy(); confirmOverlay = null; }
        // Update only polls while sizeWarning is non-null, so clearing it here is what stops the
        // polling once the modal closes.
        sizeWarning = null;   // Update() polls a cached label; never hold onto a removed one
    }

    /// <summary>Recomputes the warning line against the CURRENT confirm-modal selection.</summary>
    public void RefreshSizeWarning()
    {
        if (sizeWarning == null || baker == null) return;
        if (sizeAdvisor == null) sizeAdvisor = GetComponent<UVSizeAdvisor>();
        if (sizeAdvisor == null) sizeAdvisor = gameObject.AddComponent<UVSizeAdvisor>();

        int res = ResOptions[Mathf.Clamp(selRes, 0, ResOptions.Length - 1)];
        int pad = PadOptions[Mathf.Clamp(selPad, 0, PadOptions.Length - 1)];

        // Fills three parallel lists, one entry per map group, at the chosen resolution; index i
        // of each list belongs to the same group.
        baker.ListMapBudgets(noPaintMode, res, budgetNames, budgetTris, budgetRes);

        // The most-loaded group is the one that runs out of room first; report that one.
        int worst = -1, worstLevel = 0;
        float worstPixels = float.MaxValue;
        for (int i = 0; i < budgetTris.Count; i++)
        {
            int level = sizeAdvisor.Judge(budgetTris[i], budgetRes[i], pad);
            float pixels = sizeAdvisor.ContentPixels(budgetTris[i], budgetRes[i], pad);
            if (level > worstLevel || (level == worstLevel && level != 0 && pixels < worstPixels))
            {
                worst = i; worstLevel = level; worstPixels = pixels;
            }
        }

        if (worst < 0)
        {
            sizeWarning.style.display = DisplayStyle.None;
            sizeWarning.text = "";
            return;
        }

        sizeWarning.text = sizeAdvisor.Describe(budgetNames[worst], budgetTris.Count > 1, budgetTris[worst], budgetRes[worst], pad);
        sizeWarning.style.color = worstLevel == 2
            ? new Color(1f, 0.41960785f, 0.47058824f, 1f)
            : new Color(1f, 0.76f, 0.25f, 1f);
        sizeWarning.style.display = DisplayStyle.Flex;
    }

    // --- unwrap + transfer flow ---

    void StartUnwrap()
    {
        Emit("unwrap");

        // A model with no UVs is snapshotted from its renderers instead of read from painted
        // submeshes.
        baker.snapshotFromRenderers = noPaintMode;
        baker.resolution = ResOptions[Mathf.Clamp(selRes, 0, ResOptions.Length - 1)];
        baker.padding = PadOptions[Mathf.Clamp(selPad, 0, PadOptions.Length - 1)];
        // Best turns on brute-force packing with 4 iterations; Fast does 1 iteration without it.
        if (selQuality == 1) { baker.bruteForce = true; baker.maxIterations = 4; }
        else                 { baker.bruteForce = false; baker.maxIterations = 1; }
        baker.quadsOnly = UserPreferences.GetUVQuadsOnly(false);

        ShowProgressOverlay();
        Report("Rebuilding UVs...");
        baker.BeginUnwrap();
    }

    void HandleUnwrapFinished(bool ok, string summary)
    {
        HideProgressOverlay();

        if (!ok)
        {
            // Only diagnostic failures get the modal; the status bar always shows just the first
            // line of the summary.
            if (baker != null && baker.lastFailureWasDiagnostic) ShowFailureModal(summary);
            Report(FirstLine(summary));

            // The baker still holds this run's rebuilt meshes and nothing consumes them on the
            // failure path, so release them now instead of leaking a rebuilt mesh per attempt.
            DestroyResultMeshes();
            return;
        }

        ReportSeamOutcome();

        // The per-submesh arrangement is captured BEFORE the applier clears the groups.
        pendingShareLetters = CaptureShareLetters();

        // A rigged (skinned) model rebuilds IN PLACE: the split-submesh-material OBJ exporter
        // drops the rig, so the round-tripped file has no bones. The skinned applier swaps the
        // mesh in on its own SkinnedMeshRenderers instead, and the model never leaves the
        // viewport.
        if (TryApplySkinnedInPlace(summary)) return;

        // A plain static mesh that kept its structure rebuilds the same way: children, pivots,
        // positions and hierarchy untouched. No save dialog, nothing to re-find.
        if (TryApplyStaticInPlace(summary)) return;

        if (noPaintMode || discardPaint)
            RunSaveReloadNoPaint(summary);
        else
            RunSaveReloadTransfer(summary);
    }

    /// <summary>In-place rebuild for rigged models. Saves the rebuild as a .glb (the OBJ exporter
    /// cannot carry the rig), then swaps the fresh mesh onto the original SkinnedMeshRenderers.
    /// Returns true when the in-place path handled - or cleanly declined - this unwrap; false when
    /// the model is not skinned, so the OBJ path should run as it always has.</summary>
    bool TryApplySkinnedInPlace(string summary)
    {
        if (skinnedApplier == null) return false;

        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (!skinnedApplier.ShouldApplyInPlace(model)) return false;

        int rigged = 0, victims = 0;
        // Count rigged vs unrigged submeshes. A model partly drawn by a non-skinned mesh
        // cannot be rebuilt in place together with the rig - rebuilding the rig alone would
        // leave the rest with old UVs.
        var results = baker.lastResults;
        for (int i = 0; results != null && i < results.Count; i++)
        {
            if (results[i] == null) continue;
            if (results[i].skin != null && results[i].skin.IsValid()) rigged++;
            else victims++;
        }
        // Rebuilding only the rigged part would leave the static submeshes on their old UVs, so a
        // mix of the two is refused as a whole.
        if (rigged > 0 && victims > 0)
        {
            Report("UV rebuild stopped: this model mixes " + rigged + " rigged and " + victims +
                   " static submesh(es), which cannot be rebuilt together yet. Original kept.");
            DestroyResultMeshes();
            return true;
        }
        // The model was detected as skinned yet no result carries a valid skin; applying now would
        // silently turn a rigged model into a static one.
        if (rigged == 0)
        {
            // Detected as skinned but no submesh read a valid skin - rebuilding in place would
            // silently drop the rig. Refuse rather than export a static model.
            Report("UV rebuild stopped: this model is rigged but no submesh's skin could be read, " +
                   "so the rebuild would drop the skeleton. See the console. Original kept.");
            DestroyResultMeshes();
            return true;
        }

        // The rebuilt mesh is swapped onto the skinned renderers WITHOUT paint carried over, so
        // require the artist to say which they want rather than losing paint by accident.
        if (!noPaintMode && !discardPaint)
        {
            Report("UV rebuild stopped: paint cannot be carried across a rigged model's rebuild yet. " +
                   "Re-run and choose to discard the paint, or export your textures first. Original kept.");
            DestroyResultMeshes();
            return true;
        }

        // The .glb is written before the swap, so the rebuild is already on disk even if applying
        // it to the live model then fails.
        string savedPath = SaveRiggedRebuild();
        if (savedPath == null) { DestroyResultMeshes(); return true; }   // reason reported; original kept

        List<Mesh> claimed;
        int applied = skinnedApplier.Apply(model, baker.lastResults, out claimed);
        if (applied <= 0)
        {
            Report("UV rebuild was saved to " + Path.GetFileName(savedPath) +
                   " but could not be applied to the model on screen: " + skinnedApplier.lastReport +
                   " The model here is unchanged; open the saved file to use the rebuild.");
            DestroyResultMeshes();
            return true;
        }

        // The renderers now reference the meshes the applier claimed; what is left in lastResults
        // is what the applier did NOT adopt, which DestroyResultMeshes still releases.
        ReleaseClaimedMeshes(claimed);
        DestroyResultMeshes();

        // Re-attach the paint engine to the refreshed model so painting keeps working on the new UVs.
        if (appManager != null && appManager.paintEngine != null && modelImporter != null
            && modelImporter.currentModel != null)
        {
            // The re-attach keeps the submesh name overrides the artist set, since the objects are
            // the same ones with new meshes.
            appManager.paintEngine.keepNameOverridesOnNextAttach = true;
            appManager.paintEngine.AttachToModel(modelImporter.currentModel);
        }

        if (modelImporter != null && !string.IsNullOrEmpty(savedPath) && File.Exists(savedPath))
        {
            modelImporter.currentFilePath = savedPath;
            // The file on disk is now a rebuild OF this model.
            if (sourceGuard != null) sourceGuard.Rebaseline();
        }

        RecordShareLetters(modelImporter != null ? modelImporter.currentModel : null);
        Report(summary + " " + skinnedApplier.lastReport + " Rig kept, textures reset to a blank canvas. " +
               "Saved to " + Path.GetFileName(savedPath) + " (" + glbSaver.lastReport + ").");
        Emit("done");
        return true;
    }

    /// <summary>In-place rebuild for a plain (static) mesh that kept its structure. Writes the
    /// composites and the pre/post pairs first - while the old UVs are still available - then
    /// swaps the fresh mesh onto every renderer that drew the model.</summary>
    bool TryApplyStaticInPlace(string summary)
    {
        if (staticApplier == null || !keepStructure) return false;

        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (!staticApplier.CanApply(model)) return false;

        var results = baker.lastResults;
        if (results == null || results.Count == 0)
        {
            Report("UV rebuild produced no meshes.");
            return true;
        }

        bool carryPaint = !noPaintMode && !discardPaint;
        string tempDir = null;
        var oldPaths = new List<string>();
        var newPaths = new List<string>();
        var composites = new List<string>();

        // The composites and the old-UV OBJ pairs must be written while the source meshes still
        // hold their old UVs; after the applier runs, that layout is gone.
        if (carryPaint)
        {
            Emit("save");
            try
            {
                tempDir = Path.Combine(Application.temporaryCachePath, "uvrebuild_" + System.DateTime.Now.Ticks);
                Directory.CreateDirectory(tempDir);
                for (int i = 0; i < results.Count; i++)
                {
                    // Composite i is read by the index of result i, which assumes the results come
                    // back in the same submesh order as the painted layers.
                    Texture2D composite = (layeredExporter != null) ? layeredExporter.GetSubmeshComposite(i, true) : null;
                    if (composite == null)
                    {
                        Report("UV rebuild aborted: could not read painted layers for submesh " + (i + 1) + ".");
                        DestroyResultMeshes(); SafeDeleteDir(tempDir); return true;
                    }
                    string texPath = Path.Combine(tempDir, "merge_" + i + ".png");
                    File.WriteAllBytes(texPath, composite.EncodeToPNG());
                    Object.Destroy(composite);
                    composites.Add(texPath);

                    UVUnwrapSubmeshResult result = results[i];
                    string oldObj = Path.Combine(tempDir, "olduv_" + i + ".obj");
                    string newObj = Path.Combine(tempDir, "newuv_" + i + ".obj");
                    if (!ProjectMeshIO.WriteSubmeshObj(result.sourceMesh, result.sourceSubmeshIndex,
                                                       result.toRootLocal, oldObj, null, null, true))
                    {
                        Report("UV rebuild aborted: could not write the transfer pair for submesh " + (i + 1) + ".");
                        DestroyResultMeshes(); SafeDeleteDir(tempDir); return true;
                    }
                    if (!ProjectMeshIO.WriteSubmeshObj(result.newMesh, 0, result.toRootLocal, newObj, null, null, true))
                    {
                        Report("UV rebuild aborted: could not write the transfer pair for submesh " + (i + 1) + ".");
                        DestroyResultMeshes(); SafeDeleteDir(tempDir); return true;
                    }
                    oldPaths.Add(oldObj);
                    newPaths.Add(newObj);
                }
            }
            catch (System.Exception ex)
            {
                Report("UV rebuild aborted: " + ex.Message);
                DestroyResultMeshes(); SafeDeleteDir(tempDir); return true;
            }
        }

        Emit("reload");
        // The results are destroyed right after Apply, whatever it returns; this assumes the
        // applier takes copies or unlinks what it adopts.
        int applied = staticApplier.Apply(model, results);
        DestroyResultMeshes();

        // A failed apply still leaves the original meshes, but the temp files written for the
        // transfer are now useless and are removed.
        if (applied <= 0)
        {
            Report("UV rebuild could not be applied in place: " + staticApplier.lastReport + " Original kept.");
            SafeDeleteDir(tempDir);
            return true;
        }

        RecordShareLetters(model);

        if (carryPaint && appManager != null && appManager.paintEngine != null)
        {
            // The handler is removed before it is added, so repeated rebuilds never stack a second
            // subscription. It must be in place before AttachToModel, which can raise
            // OnPaintReady.
            pendingWaitPaintReady = true;
            appManager.paintEngine.OnPaintReady -= HandleInPlacePaintReady;
            appManager.paintEngine.OnPaintReady += HandleInPlacePaintReady;
        }

        // The paint engine is re-attached even when no paint is carried, so painting continues on
        // the new UVs.
        if (appManager != null && appManager.paintEngine != null)
        {
            appManager.paintEngine.keepNameOverridesOnNextAttach = true;
            appManager.paintEngine.AttachToModel(model);
        }

        if (carryPaint)
        {
            pendingOldObjs = oldPaths;
            pendingNewObjs = newPaths;
            pendingTex = composites;
            pendingAlbedoPaths = null;
            pendingTempDir = tempDir;
            pendingSummary = summary + " " + staticApplier.lastReport;
            pendingSavedName = null;
            // Real time since startup, not scaled time, so the 10-second timeout in Update still
            // runs out when the time scale is zero.
            pendingSince = Time.realtimeSinceStartup;
            pendingTransfer = true;
            Report("UV rebuild: structure kept, re-applying paint...");
        }
        else
        {
            Report("UV rebuild complete - " + summary + " " + staticApplier.lastReport +
                   " Structure kept; textures reset to a blank canvas. Nothing was saved to a file - " +
                   "Export writes the model with its structure.");
            Emit("done");
        }
        return true;
    }

    void HandleInPlacePaintReady()
    {
        // Fires once: clearing the flag lets Update run the transfer, and the handler unsubscribes
        // itself so a later rebuild does not trigger it again.
        pendingWaitPaintReady = false;
        if (appManager != null && appManager.paintEngine != null)
            appManager.paintEngine.OnPaintReady -= HandleInPlacePaintReady;
    }

    /// <summary>Exports the rebuilt rig to a .glb and returns the saved path (null + report on
    /// failure).</summary>
    string SaveRiggedRebuild()
    {
        if (glbSaver == null)
        {
            Report("UV rebuild stopped: rigged models need the GLB saver, which is not wired. Original kept.");
            return null;
        }

        string defaultName = DefaultModelName();
        string picked = FileSaver.Ask("Rebuild UVs - Save Rigged Model", "", defaultName, "glb");
        if (picked == null) { Report("UV rebuild canceled (no file chosen)."); return null; }
        // The saver always writes glTF binary, so any extension the dialog returns is replaced
        // with .glb.
        if (!picked.ToLowerInvariant().EndsWith(".glb")) picked = Path.ChangeExtension(picked, ".glb");

        string baseName = Path.GetFileNameWithoutExtension(picked);
        if (!glbSaver.Save(baseName, baker.lastResults, picked, false))
        {
            Report("UV rebuild aborted: " + glbSaver.lastReport + " Original kept.");
            return null;
        }
        FileSaver.Deliver(picked);
        return picked;
    }

    /// <summary>Forgets rebuilt meshes that now back live renderers, so the resulting-mesh
    /// release step does not immediately destroy what the model is still drawing.
    /// (DestroyResultMeshes is then called afterwards to release anything NOT claimed.)</summary>
    void ReleaseClaimedMeshes(List<Mesh> claimed)
    {
        // Nulling newMesh here only unlinks the mesh from the result list; the mesh itself lives
        // on in the renderer.
        if (claimed == null || baker == null || baker.lastResults == null) return;
        for (int i = 0; i < baker.lastResults.Count; i++)
        {
            var r = baker.lastResults[i];
            if (r != null && r.newMesh != null && claimed.Contains(r.newMesh)) r.newMesh = null;
        }
    }

    void RunSaveReloadTransfer(string summary)
    {
        var results = baker.lastResults;
        if (results == null || results.Count == 0) { Report("UV rebuild produced no meshes."); return; }

        string defaultName = DefaultModelName();
        // Same save dialog the OBJ exports use, so the artist picks the filename + folder
        // instead of the project auto-saving to a fixed location.
        string picked = FileSaver.Ask("Rebuild UVs - Save New Model", "", defaultName, "obj");
        // Cancelling the dialog still releases the rebuilt meshes, so each cancelled attempt does
        // not leak a mesh.
        if (picked == null) { Report("UV rebuild canceled (no file chosen)."); DestroyResultMeshes(); return; }

        Emit("save");

        // Save-reload:
        //   1. Write each merge_{n}.png composite to a temp dir.
        //   2. Write olduv_{n}.obj / newuv_{n}.obj (the transfer pairs, one per submesh).
        //   3. ObjMultiMaterialWriter emits the main OBJ/MTL.
        //   4. Rebuild the model from it and hand it to AppManager.LoadRebuiltModel; the paint
        //      transfer runs once the model is up, and the temp dir is deleted after it.

        string dir = Path.GetDirectoryName(picked);
        // A picked name with no folder part saves into the working directory instead of failing in
        // Path.Combine.
        if (string.IsNullOrEmpty(dir)) dir = Directory.GetCurrentDirectory();
        string baseName = Path.GetFileNameWithoutExtension(picked);
        int count = results.Count;
        string tempDir = Path.Combine(Application.temporaryCachePath,
                                      "uvrebuild_" + System.DateTime.Now.Ticks);

        var newPaths = new List<string>();
        var oldPaths = new List<string>();
        var texPaths = new List<string>();
        var materialBaseNames = new List<string>();
        string fileName = null;
        ObjMultiMaterialWriteResult writeResult = null;
        Vector3 localPosition; Vector3 localScale; Quaternion localRotation;
        GameObject rebuilt;

        try
        {
            Directory.CreateDirectory(tempDir);

            // All composites are read before any OBJ is written. A missing composite aborts the
            // whole rebuild before the model file exists.
            for (int i = 0; i < count; i++)
            {
                Texture2D composite = (layeredExporter != null) ? layeredExporter.GetSubmeshComposite(i, true) : null;
                if (composite == null)
                {
                    Report("UV rebuild aborted: could not read painted layers for submesh " + (i + 1) + ".");
                    DestroyResultMeshes(); SafeDeleteDir(tempDir); return;
                }
                string texPath = Path.Combine(tempDir, "merge_" + i + ".png");
                File.WriteAllBytes(texPath, composite.EncodeToPNG());
                Object.Destroy(composite);
                texPaths.Add(texPath);
            }

            for (int i = 0; i < count; i++)
            {
                UVUnwrapSubmeshResult result = results[i];

                // Source pair: the ORIGINAL UVs, which drive the lookup back into the composite.
                string oldObj = Path.Combine(tempDir, "olduv_" + i + ".obj");
                if (!ProjectMeshIO.WriteSubmeshObj(result.sourceMesh, result.sourceSubmeshIndex,
                                                   result.toRootLocal, oldObj, null, null, true))
                {
                    Report("UV rebuild aborted: could not write old-layout OBJ for submesh " + (i + 1) + ".");
                    DestroyResultMeshes(); SafeDeleteDir(tempDir); return;
                }
                oldPaths.Add(oldObj);

                string newObj = Path.Combine(tempDir, "newuv_" + i + ".obj");
                if (!ProjectMeshIO.WriteSubmeshObj(result.newMesh, 0, result.toRootLocal, newObj, null, null, true))
                {
                    Report("UV rebuild aborted: could not write new-layout OBJ for submesh " + (i + 1) + ".");
                    DestroyResultMeshes(); SafeDeleteDir(tempDir); return;
                }
                newPaths.Add(newObj);

                // Generic submesh names fall back to the file's base name.
                string matName = PaintEngine.IsGenericSubmeshName(result.baseName)
                    ? (count == 1 ? baseName : baseName + "_" + (i + 1))
                    : result.baseName;
                materialBaseNames.Add(matName);
            }

            fileName = Path.Combine(dir, baseName + ".obj");
            var parts = new List<ObjExportPart>(count);
            for (int i = 0; i < count; i++)
            {
                var r = results[i];
                var p = new ObjExportPart(r.newMesh, 0, r.toRootLocal, materialBaseNames[i], r.resolution);
                // The polygon sizes let the writer emit the surviving quads and n-gons as whole
                // faces instead of triangles.
                p.polygonSizes = r.polygonSizes; parts.Add(p);          // keep surviving n-gons whole
            }

            if (!ObjMultiMaterialWriter.Write(parts, fileName, rightHandedObj: true, result: out writeResult))
            {
                Report("UV rebuild aborted: could not write the exported OBJ (original kept).");
                DestroyResultMeshes(); SafeDeleteDir(tempDir); return;
            }
            LogKeptPolygons();
        }
        catch (System.Exception ex)
        {
            Report("UV rebuild aborted: " + ex.Message);
            DestroyResultMeshes(); SafeDeleteDir(tempDir); return;
        }

        // Capture the current model's local position/scale before tearing it down.
        localPosition = Vector3.zero;
        localScale = Vector3.one;
        localRotation = Quaternion.identity;
        if (modelImporter != null && modelImporter.currentModel != null)
        {
            var t = modelImporter.currentModel.transform;
            localPosition = t.localPosition;
            localRotation = t.localRotation;
            localScale = t.localScale;
        }

        Emit("reload");

        // The meshes are rebuilt from the written OBJ, so the xAtlas meshes are no longer needed
        // after this and are released either way.
        rebuilt = ProjectMultiMaterialModelBuilder.Build(fileName, baseName, true);
        DestroyResultMeshes();

        if (rebuilt == null)
        {
            Report("UV rebuild aborted: could not rebuild the model from the new OBJ (original kept).");
            SafeDeleteDir(tempDir);
            return;
        }

        rebuilt.transform.localPosition = localPosition;
        rebuilt.transform.localRotation = localRotation;
        rebuilt.transform.localScale = localScale;

        // The transfer state is filled only after the rebuilt model has been handed over; Update
        // then waits for it to reach the Painting state.
        appManager.LoadRebuiltModel(rebuilt, fileName);
        RecordShareLetters(rebuilt);

        pendingOldObjs = oldPaths;
        pendingNewObjs = newPaths;
        pendingTex = texPaths;
        // writeResult is non-null here, because the OBJ writer either succeeded or returned early
        // above.
        pendingAlbedoPaths = writeResult.albedoPaths;
        pendingTempDir = tempDir;
        pendingSummary = summary;
        pendingSavedName = Path.GetFileName(fileName);
        pendingExportedObj = fileName;
        pendingSince = Time.realtimeSinceStartup;
        pendingTransfer = true;
        Report("UV rebuild: reloading model...");
    }

    // --- no-paint path: export the rebuilt geometry as-is, reload unpainted, never
    //     touch/destroy the original model. Used by "Rebuild UVs (No Transfer)" and
    //     by any model that has no UVs (which has nothing to transfer from).

    void RunSaveReloadNoPaint(string summary)
    {
        var results = baker.lastResults;
        if (results == null || results.Count == 0) { Report("UV rebuild produced no meshes."); return; }

        string defaultName = DefaultModelName();
        string picked = FileSaver.Ask("Rebuild UVs - Save New Model", "", defaultName, "obj");
        if (picked == null) { Report("UV rebuild canceled (no file chosen)."); DestroyResultMeshes(); return; }

        Emit("save");

        string dir = Path.GetDirectoryName(picked);
        if (string.IsNullOrEmpty(dir)) dir = Directory.GetCurrentDirectory();
        string baseName = Path.GetFileNameWithoutExtension(picked);
        int count = results.Count;
        string fileName = Path.Combine(dir, baseName + ".obj");

        ObjMultiMaterialWriteResult writeResult = null;
        Vector3 localPosition; Vector3 localScale; Quaternion localRotation;
        GameObject rebuilt;
        int partCount;
        string message;
        try
        {
            var parts = new List<ObjExportPart>(count);
            for (int i = 0; i < count; i++)
            {
                var r = results[i];
                string materialBaseName = PaintEngine.IsGenericSubmeshName(r.baseName)
                    ? (count == 1 ? baseName : baseName + "_" + (i + 1))
                    : r.baseName;
                var p = new ObjExportPart(r.newMesh, 0, r.toRootLocal, materialBaseName, r.resolution);
                p.polygonSizes = r.polygonSizes; parts.Add(p);          // keep surviving n-gons whole
            }
            if (!ObjMultiMaterialWriter.Write(parts, fileName, rightHandedObj: true, result: out writeResult))
            {
                Report("UV rebuild aborted: could not write the exported OBJ (original kept).");
                DestroyResultMeshes(); return;
            }
            LogKeptPolygons();
        }
        catch (System.Exception ex)
        {
            Report("UV rebuild aborted: " + ex.Message);
            DestroyResultMeshes(); return;
        }

        localPosition = Vector3.zero; localScale = Vector3.one; localRotation = Quaternion.identity;
        if (modelImporter != null && modelImporter.currentModel != null)
        {
            var t = modelImporter.currentModel.transform;
            localPosition = t.localPosition;
            localRotation = t.localRotation;
            localScale = t.localScale;
        }

        Emit("reload");

        rebuilt = ProjectMultiMaterialModelBuilder.Build(fileName, baseName, true);
        DestroyResultMeshes();

        if (rebuilt == null)
        {
            Report("UV rebuild aborted: could not rebuild the model from the new OBJ (original kept).");
            return;
        }

        rebuilt.transform.localPosition = localPosition;
        rebuilt.transform.localRotation = localRotation;
        rebuilt.transform.localScale = localScale;

        appManager.LoadRebuiltModel(rebuilt, fileName);
        RecordShareLetters(rebuilt);

        // PartCount is the number of materials the writer emitted. Example: 3 gives "robot.obj (3
        // materials in one file)"; a count of 1 adds nothing.
        partCount = writeResult.PartCount;
        message = Path.GetFileName(fileName) + (partCount > 1 ? " (" + partCount + " materials in one file)" : "");
        Report("UV rebuild complete - " + summary + " Saved " + message
                + (discardPaint
                   ? ". Fresh UV map, no paint carried over - the original model and its layers are untouched."
                   : ". The model now has UVs and is ready to paint."));
        FileSaver.DeliverFolder(fileName);
        Emit("done");
    }

    // --- deferred transfer (after the rebuilt model is up) ---

    void DoPendingTransfer()
    {
        Emit("transfer");
        pendingTransfer = false;

        int n = pendingNewObjs.Count;
        int layerIndex = -1;
        int loaded = 0;
        int albedoHit = 0;
        // The first submesh creates the transfer layer; every later submesh is applied onto
        // that same layer. Without a first layer there is nothing to apply the rest to.
        for (int i = 0; i < n; i++)
        {
            Texture2D comp = transferBaker.BuildTransferTexture(
                pendingOldObjs[i], pendingNewObjs[i], pendingTex[i], out string label);
            if (comp == null)
            {
                Debug.LogWarning("[UVUnwrapController] Transfer submesh " + (i + 1) + " failed: " + label);
                // The first submesh creates the transfer layer that every later submesh writes
                // into, so a failure at index 0 stops the loop: there is no layer for the rest to
                // land on.
                if (i == 0) break;
                continue;
            }

            bool ok;
            if (i == 0)
            {
                layerIndex = transferBaker.AddTransferLayer(comp);
                ok = layerIndex >= 0;
                if (!ok) Debug.LogWarning("[UVUnwrapController] Transfer submesh 1 could not be added as a layer.");
            }
            else
            {
                // Later submeshes reuse the layer index from submesh 0 and pass their own submesh
                // index, so each one paints only its own region of that shared layer.
                ok = transferBaker.ApplyTransferToSubmeshLayer(comp, layerIndex, i);
                if (!ok) Debug.LogWarning("[UVUnwrapController] Transfer submesh " + (i + 1) + " could not be applied.");
            }
            if (ok) loaded++;

            // The albedo path list exists only on the OBJ save-reload path; the in-place path
            // leaves it null, so WriteAlbedo gets a null path there.
            string albedo = (pendingAlbedoPaths != null && i < pendingAlbedoPaths.Count) ? pendingAlbedoPaths[i] : null;
            if (ObjMultiMaterialMtlWriter.WriteAlbedo(albedo, comp)) albedoHit++;
            Object.Destroy(comp);
            // A first submesh that built a texture but could not be added as a layer also ends the
            // loop, after its albedo has been written and its texture released.
            if (i == 0 && layerIndex < 0) break;
        }

        // The temp dir holds the composites and the old/new OBJ pairs that BuildTransferTexture
        // reads, so it may only be deleted once the loop is done with them.
        SafeDeleteDir(pendingTempDir);

        // A null saved name marks the in-place static path, which writes no model file; the
        // save-reload path always sets it.
        if (pendingSavedName == null)
            Report("UV rebuild complete - " + pendingSummary + " Paint re-applied to "
                   + loaded + "/" + n + " submesh(es). Structure kept; nothing was saved to a file - "
                   + "Export writes the model with its structure.");
        else
            Report("UV rebuild complete - " + pendingSummary + " Paint re-applied to " + loaded + "/" + n + " submesh(es), texture saved for " + albedoHit + "/" + n + ". Saved " + pendingSavedName + ".");

        if (!string.IsNullOrEmpty(pendingExportedObj)) FileSaver.DeliverFolder(pendingExportedObj);
        ClearPending();
        Emit("done");
    }

    void ClearPending()
    {
        pendingOldObjs = null; pendingNewObjs = null; pendingTex = null;
        pendingAlbedoPaths = null;
        pendingTempDir = null; pendingSummary = null; pendingSavedName = null;
        pendingExportedObj = null;
        // Unsubscribes only while still waiting; once OnPaintReady has fired, the handler has
        // already removed itself.
        if (pendingWaitPaintReady && appManager != null && appManager.paintEngine != null)
            appManager.paintEngine.OnPaintReady -= HandleInPlacePaintReady;
        pendingWaitPaintReady = false;
    }

    void Update()
    {
        // While the confirm modal is open, re-ask the advisor at a few-Hz heartbeat. The two
        // picks that change the budget call RefreshSizeWarning directly; half a second is
        // instant to the eye and keeps the scan off the per-frame budget.
        if (sizeWarning != null && Time.unscaledTime >= sizeWarningNextPoll)
        {
            // Half a second between polls keeps the budget scan out of every frame.
            sizeWarningNextPoll = Time.unscaledTime + 0.5f;
            RefreshSizeWarning();
        }

        // Tick the progress overlay from baker state whenever it's up.
        if (progressOverlay != null && baker != null)
        {
            if (baker.isRunning)
            {
                if (progressLabel != null) progressLabel.text = baker.progressLabel;
                if (progressBarFill != null)
                {
                    // Progress is clamped, so a value outside 0..1 from the baker cannot overflow
                    // the bar.
                    float f01 = Mathf.Clamp01(baker.progress01);
                    progressBarFill.style.width = Length.Percent(f01 * 100f);
                }
            }
        }

        if (!pendingTransfer) return;

        // Wait for the new model to be in the viewport + the paint layer list to exist.
        if (!pendingWaitPaintReady &&
            appManager != null && appManager.currentState == AppManager.AppState.Painting &&
            transferBaker != null && transferBaker.layerManager != null &&
            transferBaker.layerManager.HasLayers())
        {
            DoPendingTransfer();
        }
        else if (Time.realtimeSinceStartup - pendingSince > 10f)
        {
            pendingTransfer = false;
            SafeDeleteDir(pendingTempDir);
            Report("UV rebuild: model reloaded, but paint was not ready to transfer.");
            if (!string.IsNullOrEmpty(pendingExportedObj)) FileSaver.DeliverFolder(pendingExportedObj);
            ClearPending();
        }
    }

    // --- progress overlay ---

    void ShowProgressOverlay()
    {
        HideProgressOverlay();
        // When the submenu shows progress itself, no overlay is built, so Update's progress tick
        // has nothing to do.
        if (suppressOwnProgressOverlay) return;
        if (appRoot == null) return;

        progressOverlay = new VisualElement();
        progressOverlay.AddToClassList("modal-overlay");
        StretchFull(progressOverlay);
        progressOverlay.style.alignItems = Align.Center;
        progressOverlay.style.justifyContent = Justify.Center;
        // Position picking makes the full-screen overlay take clicks, keeping the UI behind it
        // inactive during the bake.
        progressOverlay.pickingMode = PickingMode.Position;   // block input behind us

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 320;
        box.style.paddingLeft = 18; box.style.paddingRight = 18;
        box.style.paddingTop = 16; box.style.paddingBottom = 16;
        progressOverlay.Add(box);

        var title = new Label("Rebuilding UVs");
        title.AddToClassList("modal-title");
        box.Add(title);

        progressLabel = new Label("Preparing...");
        progressLabel.AddToClassList("modal-message");
        box.Add(progressLabel);

        var barBg = new VisualElement();
        barBg.style.height = 8;
        barBg.style.marginTop = 10;
        barBg.style.backgroundColor = new Color(0.18f, 0.18f, 0.2f, 1f);
        box.Add(barBg);

        progressBarFill = new VisualElement();
        progressBarFill.style.height = 8;
        progressBarFill.style.width = Length.Percent(0);
        progressBarFill.style.backgroundColor = new Color(0.28f, 0.55f, 0.42f, 1f);
        barBg.Add(progressBarFill);

        // A Cancel button sits under the bar and cancels the in-flight job.
        var buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        buttons.style.marginTop = 14;
        box.Add(buttons);

        var cancel = new Button { text = "Cancel" };
        cancel.AddToClassList("modal-btn");
        cancel.clicked += () =>
        {
            // Cancel only signals the baker; the overlay closes when the baker reports finished
            // through HandleUnwrapFinished.
            if (baker != null) baker.Cancel();
        };
        buttons.Add(cancel);

        appRoot.Add(progressOverlay);
    }

    void HideProgressOverlay()
    {
        if (progressOverlay != null) { progressOverlay.RemoveFromHierarchy(); progressOverlay = null; }
        progressLabel = null;
        progressBarFill = null;
    }

    // Release any xAtlas-produced meshes the unwrap left behind. Safe to call even
    // when lastResults is null / empty. The list is cleared afterwards so a later run
    // doesn't destroy a stale entry twice.
    void DestroyResultMeshes()
    {
        if (baker == null || baker.lastResults == null) return;
        for (int i = 0; i < baker.lastResults.Count; i++)
        {
            var r = baker.lastResults[i];
            if (r != null && r.newMesh != null) Object.Destroy(r.newMesh);
        }
        // The list is cleared even when some entries were unlinked earlier, so those meshes now
        // belong only to their renderers.
        baker.lastResults.Clear();
    }

    static void LogKeptPolygons()
    {
        int kept = ObjMultiMaterialWriter.LastPolygonCount;
        int seamSplits = ObjMultiMaterialWriter.LastSplitFaceCount;
        // Both counts are static and describe the most recent write; when both are zero, nothing
        // is logged.
        if (kept == 0 && seamSplits == 0) return;
        Debug.Log("[UVUnwrapController] Kept " + kept + " quads/n-gons in the rebuilt OBJ"
                  + (seamSplits > 0 ? "; " + seamSplits + " were cut by a UV seam and written as triangles." : "."));
    }

    string DefaultModelName()
    {
        if (modelImporter != null && !string.IsNullOrEmpty(modelImporter.currentFilePath))
        {
            string stem = Path.GetFileNameWithoutExtension(modelImporter.currentFilePath);
            // Example: "robot.fbx" suggests "robot_uv"; with no current path the suggestion is
            // "model_uv".
            return stem + "_uv";
        }
        return "model_uv";
    }

    static void SafeDeleteDir(string dir)
    {
        // Cleanup failures are logged and never thrown, so a locked temp file cannot abort a
        // rebuild that already completed.
        try { if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (System.Exception e) { Debug.LogWarning("[UVUnwrapController] Temp cleanup failed: " + e.Message); }
    }

    static void StretchFull(VisualElement e)
    {
        e.style.position = Position.Absolute;
        e.style.left = 0; e.style.right = 0; e.style.top = 0; e.style.bottom = 0;
    }

    void Report(string msg)
    {
        Debug.Log("[UVUnwrapController] " + msg);
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    static string FirstLine(string msg)
    {
        // An empty summary still produces a status line.
        if (string.IsNullOrEmpty(msg)) return "Rebuild UVs failed.";
        int nl = msg.IndexOf('\n');
        if (nl >= 0) return msg.Substring(0, nl);
        return msg;
    }

    /// <summary>The per-submesh letters as the baker ended up with them. Must be read before
    /// <see cref="SkinnedUVRebuildApplier"/> or the static applier runs - they clear the previous
    /// groups, and the meshes they build next come back one group per mesh.</summary>
    int[] CaptureShareLetters()
    {
        var results = baker != null ? baker.lastResults : null;
        if (results == null || results.Count == 0) return null;
        int[] letters = new int[results.Count];
        // A null result records letter 0, keeping the array index-aligned with the results.
        for (int i = 0; i < results.Count; i++) letters[i] = results[i] != null ? results[i].sharedMap : 0;
        return letters;
    }

    /// <summary>Restores the captured grouping onto the model that has just been rebuilt and
    /// loaded, then forgets it so an unrelated unwrap on the same model does not inherit it.</summary>
    void RecordShareLetters(GameObject model)
    {
        if (shareGroups == null || pendingShareLetters == null || model == null) return;
        shareGroups.Record(model, pendingShareLetters);
        // Cleared after one use, so a later unrelated unwrap does not pick up this grouping.
        pendingShareLetters = null;
    }

    // --- xAtlas failure modal: a readable, copyable version of the diagnostics ---

    /// <summary>Shows the failure report behind a .modal-overlay, like the confirm/progress
    /// modals, so the several lines of diagnostics can be read and copied rather than living
    /// only in the log.</summary>
    public void ShowFailureModal(string message)
    {
        HideFailureModal();
        if (appRoot == null) return;

        failureOverlay = new VisualElement();
        failureOverlay.AddToClassList("modal-overlay");
        failureOverlay.focusable = true;
        StretchFull(failureOverlay);
        failureOverlay.style.alignItems = Align.Center;
        failureOverlay.style.justifyContent = Justify.FlexStart;   // anchored near the top
        failureOverlay.style.paddingTop = new Length(8, LengthUnit.Percent);
        failureOverlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape) { HideFailureModal(); evt.StopPropagation(); }
        }, TrickleDown.NoTrickleDown);

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 480;
        box.style.maxWidth = 560;
        box.style.paddingLeft = 20; box.style.paddingRight = 20;
        box.style.paddingTop = 18; box.style.paddingBottom = 18;
        failureOverlay.Add(box);

        var title = new Label("Rebuild UVs failed");
        title.AddToClassList("modal-title");
        box.Add(title);

        var body = new Label(message ?? "");
        body.AddToClassList("modal-message");
        body.style.whiteSpace = WhiteSpace.Normal;
        box.Add(body);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        buttons.style.marginTop = 14;
        box.Add(buttons);

        // The text is captured once, so Copy copies exactly what the modal shows.
        string copyText = message ?? "";

        var copy = new Button { text = "Copy" };
        copy.tooltip = "Copy this report, including the measurements, to the clipboard";
        copy.AddToClassList("modal-btn");
        copy.style.minWidth = 74;
        copy.clicked += () => GUIUtility.systemCopyBuffer = copyText;
        buttons.Add(copy);

        if (consoleWindow != null)
        {
            var open = new Button { text = "Open Console" };
            open.tooltip = "Show the full log, including the diagnostics behind this failure";
            open.AddToClassList("modal-btn");
            open.style.minWidth = 74;
            open.clicked += () => { HideFailureModal(); consoleWindow.OpenShowingErrors(); };
            buttons.Add(open);
        }

        var close = new Button { text = "Close" };
        close.AddToClassList("modal-btn");
        close.AddToClassList("save-opt-confirm");   // accent, like the confirm modal's Continue
        close.style.minWidth = 74;
        close.clicked += HideFailureModal;
        buttons.Add(close);

        appRoot.Add(failureOverlay);
        failureOverlay.Focus();
    }

    void HideFailureModal()
    {
        if (failureOverlay != null)
        {
            failureOverlay.RemoveFromHierarchy();
            failureOverlay = null;
        }
    }
}
