/*
 * Builds the Multiverse brush's option row in code and shows it only while ToolsPanel reports that
 * tool. Each dropdown pick writes to the brush controller and then calls Sync, which reads the
 * brush back, so the controls always show the brush's state. While the bar is visible, Update
 * rebuilds the source list when the layer count changes and syncs every frame. Bake map runs a
 * coroutine that fills the correspondence cache through the baker and switches the brush to Mapped
 * on success. A fallback tool icon is drawn in code once and cached.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Multiverse Brush's bar, shown while that tool is selected: Source (a layer of this model
/// or, in Mapped / Projected, the loaded reference mesh), Mode, "Bake map" for Mapped mode and a
/// line saying why the brush stands down when it does. Holds no state of its own: every control
/// edits the MultiverseBrushController.
/// </summary>
public class MultiverseOptionBar : MonoBehaviour
{
    public LayerManager layerManager;
    public MultiverseBrushController brush;
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    public ReferenceMeshLoader referenceLoader;
    public ReferenceMeshSource referenceSource;
    public MultiverseCorrBaker corrBaker;
    public MultiverseCorrCache corrCache;
    public BakeProgressDialogController bakeDialog;
    public SidebarController sidebar;
    public ModeController modeController;
    public UIThemeController theme;

    /// <summary>
    /// Sync sets the mode row from the rounded CorrModeValue, and OnModePicked maps row 0 to
    /// Identity, row 1 to Mapped and any other row to Projected. These labels and ModeTips must
    /// therefore stay in this order.
    /// </summary>
    static readonly string[] ModeLabels = { "Identity", "Mapped", "Projected" };
    static readonly string[] ModeTips =
    {
        "IDENTITY: paint from the source layer at the same UV spot - the layer shows through where you brush.",
        "MAPPED: paint from the reference mesh's texture at the matching spot of its surface. Press Bake map after placing the reference over the model.",
        "PROJECTED: paint what the reference mesh looks like from the current view, as if projected through the camera.",
    };

    ToolsPanel toolsPanel;
    VisualElement barRoot;
    DarkDropdown sourceDrop;
    DarkDropdown modeDrop;
    Button bakeBtn;
    Label statusLabel;
    bool visible;
    bool baking;
    /// <summary>
    /// Runs in step with the source dropdown's rows: entry i is the layer index shown at row i, or
    /// -2 for the reference mesh row.
    /// </summary>
    readonly List<int> sourceIndices = new List<int>();
    /// <summary>
    /// No real count is -1, so the first check in Update always rebuilds.
    /// </summary>
    int lastLayerCount = -1;
    static Texture2D iconFallback;

    public void Initialize(UIDocument doc, ToolsPanel tools)
    {
        toolsPanel = tools;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Without a document the bar is never built and the tool-change hook is never added, so
        // SetVisible only stores the flag.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Prefers the central tool settings area, then the viewport overlay, then the document
        // root.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root;

        barRoot = new VisualElement { name = "multiverse-options" };
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.alignItems = Align.Center;
        // Starts hidden; OnToolChanged shows it when the Multiverse tool is picked.
        barRoot.style.display = DisplayStyle.None;

        sourceDrop = new DarkDropdown();
        sourceDrop.name = "multiverse-source-dropdown";
        sourceDrop.theme = theme;
        sourceDrop.valuePrefix = "Source: ";
        sourceDrop.placeholder = "Source: pick a layer";
        sourceDrop.style.width = 200f;
        sourceDrop.style.flexShrink = 0f;
        sourceDrop.onIndexChanged += OnSourcePicked;
        barRoot.Add(sourceDrop);

        modeDrop = new DarkDropdown();
        modeDrop.name = "multiverse-mode-dropdown";
        modeDrop.theme = theme;
        modeDrop.valuePrefix = "Mode: ";
        modeDrop.SetChoices(new List<string>(ModeLabels));
        modeDrop.SetRowTooltips(new List<string>(ModeTips));
        modeDrop.style.width = 150f;
        modeDrop.style.flexShrink = 0f;
        modeDrop.style.marginLeft = 8f;
        modeDrop.onIndexChanged += OnModePicked;
        barRoot.Add(modeDrop);

        bakeBtn = new Button(BakeMap) { text = "Bake map", tooltip = "Match every texel of the model to the nearest point of the reference mesh, for Mapped mode." };
        bakeBtn.style.marginLeft = 8f;
        barRoot.Add(bakeBtn);

        statusLabel = new Label();
        statusLabel.style.marginLeft = 10f;
        statusLabel.style.unityFontStyleAndWeight = FontStyle.Italic;
        barRoot.Add(statusLabel);

        host.Add(barRoot);
        // Paired with the unsubscribe in OnDestroy, so a destroyed bar is not called on later tool
        // changes.
        if (toolsPanel != null) toolsPanel.OnToolChanged += OnToolChanged;
    }

    void OnDestroy()
    {
        if (toolsPanel != null) toolsPanel.OnToolChanged -= OnToolChanged;
    }

    void OnToolChanged(string tool)
    {
        SetVisible(tool == ToolsPanel.ToolMultiverse);
    }

    public void SetVisible(bool on)
    {
        visible = on;
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // Open popups are closed when the bar hides, so a list is not left floating over the
            // view.
            if (sourceDrop != null) sourceDrop.ClosePopup();
            if (modeDrop != null) modeDrop.ClosePopup();
            return;
        }
        RebuildSources();
        Sync();
    }

    void Update()
    {
        if (!visible || barRoot == null) return;
        // Layers come and go while the bar is up (add, delete, rename through the Layers panel).
        if (layerManager != null && layerManager.GetLayerCount() != lastLayerCount) RebuildSources();
        // Syncing every frame keeps the status line and Bake button current even when the brush or
        // cache is changed from elsewhere.
        Sync();
    }

    /// <summary>Source choices: every layer except the active one, then the reference mesh.</summary>
    void RebuildSources()
    {
        if (sourceDrop == null) return;
        sourceIndices.Clear();
        var labels = new List<string>();
        int count = layerManager != null ? layerManager.GetLayerCount() : 0;
        int active = layerManager != null ? layerManager.GetActiveLayerIndex() : -1;
        // Walks from the top layer down, so the first row is the highest layer. For example, with
        // 4 layers and layer 2 active, sourceIndices becomes 3, 1, 0, -2.
        for (int i = count - 1; i >= 0; i--)
        {
            if (i == active) continue;
            sourceIndices.Add(i);
            labels.Add(layerManager.GetLayerName(i));
        }
        // The reference mesh row is always last, even with no layers or no reference loaded.
        sourceIndices.Add(-2);
        labels.Add("Reference mesh");
        // Only the count is remembered, so Update rebuilds only on a count change; SetVisible also
        // rebuilds whenever the bar is shown.
        lastLayerCount = count;
        sourceDrop.SetChoices(labels);
    }

    void OnSourcePicked(int idx)
    {
        // A pick outside the current rows, such as -1, is ignored.
        if (brush == null || idx < 0 || idx >= sourceIndices.Count) return;
        int layer = sourceIndices[idx];
        if (layer >= 0)
        {
            brush.SetSourceLayerIndex(layer);
        }
        else
        {
            // The reference mesh paints through Projected until a map is baked for Mapped.
            bool mapped = corrCache != null && corrCache.Count > 0;
            // With a baked cache, only the mode changes to Mapped; otherwise the reference is set
            // as the Projected source under the loader's object name.
            if (mapped) brush.mode = MultiverseBrushController.CorrespondenceMode.Mapped;
            else brush.SetProjectedSource(ReferenceName());
        }
        Sync();
    }

    void OnModePicked(int idx)
    {
        if (brush == null) return;
        switch (idx)
        {
            case 0:
                // When leaving for Identity with no layer handle set, any non-layer source is
                // cleared first.
                if (brush.sourceLayerHandle == null) brush.ClearSource();
                brush.mode = MultiverseBrushController.CorrespondenceMode.Identity;
                break;
            case 1:
                brush.mode = MultiverseBrushController.CorrespondenceMode.Mapped;
                break;
            default:
                brush.SetProjectedSource(ReferenceName());
                break;
        }
        Sync();
    }

    string ReferenceName()
    {
        return referenceLoader != null ? referenceLoader.gameObject.name : "Reference mesh";
    }

    bool ReferenceLoaded()
    {
        return referenceLoader != null && referenceLoader.HasReference();
    }

    /// <summary>Show the brush's current source, mode and stand-down reason.</summary>
    void Sync()
    {
        if (brush == null || barRoot == null) return;
        if (modeDrop != null) modeDrop.SetIndex(Mathf.RoundToInt(brush.CorrModeValue()));
        if (sourceDrop != null)
        {
            // A layer source selects its row. A negative source selects the reference row outside
            // Identity and index -1 inside it. For example, source 1 with rows 3, 1, 0, -2 selects
            // row 1.
            int src = brush.ResolveSourceIndex();
            int at = -1;
            if (src >= 0) at = sourceIndices.IndexOf(src);
            else if (brush.mode != MultiverseBrushController.CorrespondenceMode.Identity) at = sourceIndices.IndexOf(-2);
            sourceDrop.SetIndex(at);
        }
        // Bake is allowed only when no bake runs, a reference is loaded and a baker is set.
        if (bakeBtn != null) bakeBtn.SetEnabled(!baking && ReferenceLoaded() && corrBaker != null);
        if (statusLabel != null)
        {
            string why = brush.StandDownReason();
            // The brush's own reason comes first. The bake hint fills in only when that reason is
            // empty, the mode is Mapped, and there are neither cache entries nor a
            // correspondenceMap.
            if (string.IsNullOrEmpty(why) && brush.mode == MultiverseBrushController.CorrespondenceMode.Mapped
                && (corrCache == null || corrCache.Count == 0) && brush.correspondenceMap == null)
                why = "Bake a map for Mapped mode";
            statusLabel.text = why ?? "";
        }
    }

    void BakeMap()
    {
        // The baking flag stops a second coroutine from starting while one runs.
        if (baking || corrBaker == null) return;
        if (!ReferenceLoaded())
        {
            if (statusLabel != null) statusLabel.text = "No reference mesh loaded";
            return;
        }
        StartCoroutine(BakeRoutine());
    }

    IEnumerator BakeRoutine()
    {
        baking = true;
        // Only fields the baker lacks are filled, so a baker wired separately keeps its own engine
        // and cache.
        if (corrBaker.paintEngine == null) corrBaker.paintEngine = paintEngine;
        if (corrBaker.corrCache == null) corrBaker.corrCache = corrCache;
        if (bakeDialog != null) bakeDialog.Show("Multiverse", "Matching the model to the reference mesh...");
        // One frame so the dialog is drawn before the bake holds the main thread.
        yield return null;
        // The loaded reference sits under the loader's object.
        bool ok = corrBaker.BakeAll(referenceLoader.gameObject);
        if (ok && brush != null) brush.mode = MultiverseBrushController.CorrespondenceMode.Mapped;
        // For example, a lastMatchFraction of 0.834 is shown as 83%.
        string msg = ok
            ? "Baked " + corrBaker.lastPartCount + " map(s); " + Mathf.RoundToInt(corrBaker.lastMatchFraction * 100f) + "% of the model lies on the reference."
            : corrBaker.lastError;
        // The result goes to the dialog when there is one, otherwise to the status line.
        if (bakeDialog != null) bakeDialog.Finish(ok, msg);
        else if (statusLabel != null) statusLabel.text = msg;
        baking = false;
        // Syncs once baking is cleared, so the Bake button is enabled again and the hint clears
        // when the cache now has entries.
        Sync();
    }

    /// <summary>The tool button's icon - Resources/Icons/multiverse.png when present; otherwise
    /// two overlapping rings with a brush dot where they meet.</summary>
    public static Texture2D MultiverseIcon()
    {
        Texture2D asset = Resources.Load<Texture2D>("Icons/multiverse");
        if (asset != null) return asset;
        // The drawn icon is made once and reused on later calls.
        if (iconFallback != null) return iconFallback;
        const int size = 64;
        var px = new Color32[size * size];
        // Two rings of radius 17, centred at (24,32) and (40,32), cross near x = 32. The dot at
        // (32,32) fills every offset with x² + y² ≤ 16, a disc of radius 4.
        Ring(px, size, new Vector2(24f, 32f), 17f);
        Ring(px, size, new Vector2(40f, 32f), 17f);
        for (int y = -4; y <= 4; y++)
            for (int x = -4; x <= 4; x++)
                if (x * x + y * y <= 16) Put(px, size, 32 + x, 32 + y);
        iconFallback = new Texture2D(size, size, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }

    static void Ring(Color32[] px, int size, Vector2 c, float r)
    {
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), c);
                // Marks pixels within 1.3 of the ring radius, a band about 2.6 pixels wide. For
                // the centre (24,32) and r 17, pixel (41,32) at distance 17 is set, while (43,32)
                // at distance 19 is not.
                if (Mathf.Abs(d - r) <= 1.3f) Put(px, size, x, y);
            }
    }

    static void Put(Color32[] px, int size, int x, int y)
    {
        // Points off the 64x64 grid are dropped. Set pixels become opaque white, and the rest keep
        // Color32's default of fully transparent black.
        if (x >= 0 && y >= 0 && x < size && y < size) px[y * size + x] = new Color32(255, 255, 255, 255);
    }
}
