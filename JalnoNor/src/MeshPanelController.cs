/*
 * Runs a floating, draggable Mesh popup built on a UIDocument. Initialize looks up named elements,
 * wires the buttons, the log-scale size slider, the LOD dropdown, header dragging and Escape, and
 * subscribes to AppManager state changes, model loads and LOD changes; OnDestroy removes those
 * subscriptions. Opening the panel centres it once layout sizes are known, unless the user has
 * dragged it, and refreshes the label and enabled states from AppManager's state. The slider
 * multiplies a baseline scale that is captured on each model load or LOD switch. Clear closes the
 * panel and goes through a confirm overlay before AppManager.ClearScene runs.
 */
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Mesh popup opened from the top-bar Mesh shortcut.
/// It owns model import/replace/rest/clear controls instead of keeping those
/// actions permanently tucked under the Settings tab.
/// </summary>
public class MeshPanelController : MonoBehaviour
{
    /// <summary>
    /// Initialize always overwrites appManager with its argument, and it copies modelImporter and
    /// lodResolver from AppManager only when they are unassigned.
    /// </summary>
    public AppManager       appManager;
    public ModelImporter    modelImporter;
    public LODResolver      lodResolver;
    public UVPreviewController uvPreview;
    public NewProjectWindowController newProjectWindow;

    private UIDocument      uiDocument;
    private VisualElement   appRoot;
    private Button          meshBtn;
    private VisualElement   panel;
    private VisualElement   header;
    private Button          closeBtn;
    private Label           modelNameLabel;
    private Button          importBtn;
    private Button          restBtn;
    private Button          clearBtn;
    private Slider          scaleSlider;     // continuous: slider = log10 of factor
    private Label           scaleValue;      // numeric readout of the factor
    private VisualElement   lodRow;          // hidden until the model has multiple LODs
    private DropdownField   lodDropdown;
    /// <summary>
    /// Set while RefreshLodPicker repopulates the dropdown, so OnLodChanged ignores those
    /// programmatic changes and does not call SelectLOD.
    /// </summary>
    private bool            suppressLodCallback;

    private bool            open;

    private bool            dragging;
    /// <summary>
    /// Once a drag sets this, it is never cleared, so every later open keeps the dragged position
    /// instead of recentring.
    /// </summary>
    private bool            userMoved;
    /// <summary>
    /// A pending centre request. It stays set until CenterPanel succeeds with real layout sizes, so
    /// geometry-change events can retry it.
    /// </summary>
    private bool            wantCenter;
    // Brief flash draws the eye to the Mesh shortcut (once per instance).
    public bool             flashOnOpen = false;
    /// <summary>
    /// With the defaults, one flash runs 3 cycles of 0.18 s on and 0.16 s off, about 1.02 s in all.
    /// </summary>
    public int              openFlashCount = 3;
    public float            openFlashOnSeconds = 0.18f;
    public float            openFlashOffSeconds = 0.16f;
    /// <summary>
    /// Keeps the flash to one run per instance.
    /// </summary>
    private bool            openFlashDone;
    /// <summary>
    /// The model's own localScale when it was loaded or its LOD switched. The slider factor
    /// multiplies it, so a slider value of 0 restores it exactly.
    /// </summary>
    private Vector3         baselineScale = Vector3.one;
    /// <summary>
    /// Pointer that started the current drag, or -1 when no drag is active. Other pointers' events
    /// are ignored.
    /// </summary>
    private int             dragPointerId = -1;

    public float            defaultLeft = 12f;
    public float            defaultTopClear = 52f;
    public float            defaultTopDocked = 12f;

    /// <summary>
    /// Overlay returned by DestructiveConfirmDialog.Show. Both dialog callbacks null it, and
    /// HideClearConfirm removes any overlay still referenced.
    /// </summary>
    private VisualElement   clearConfirmOverlay;

    /// <summary>
    /// Elements are found by name, and any missing one stays null; every later use checks for null,
    /// so a partial layout only loses that feature. The method ends with the panel hidden.
    /// </summary>
    public void Initialize(UIDocument doc, AppManager app)
    {
        uiDocument = doc;
        appManager = app;
        if (modelImporter == null && appManager != null)
            modelImporter = appManager.modelImporter;

        var root = uiDocument.rootVisualElement;
        // Falls back to the document root when there is no "app" element. The Escape handler and
        // the confirm dialog attach here.
        appRoot         = root.Q("app") ?? root;
        meshBtn         = root.Q<Button>("mesh-btn");
        panel           = root.Q("mesh-panel");
        header          = root.Q("mesh-panel-header");
        closeBtn        = root.Q<Button>("mesh-close-btn");
        modelNameLabel  = root.Q<Label>("mesh-model-name");
        importBtn       = root.Q<Button>("mesh-import-btn");
        restBtn         = root.Q<Button>("mesh-rest-btn");
        clearBtn        = root.Q<Button>("mesh-clear-btn");
        scaleSlider     = root.Q<Slider>("mesh-scale-slider");
        scaleValue      = root.Q<Label>("mesh-scale-value");
        lodRow          = root.Q("mesh-lod-row");
        lodDropdown     = root.Q<DropdownField>("mesh-lod-dropdown");

        if (lodResolver == null && appManager != null) lodResolver = appManager.lodResolver;
        lodDropdown?.RegisterValueChangedCallback(OnLodChanged);
        if (lodResolver != null) lodResolver.OnLODsChanged += RefreshLodPicker;
        if (meshBtn != null) meshBtn.clicked += Toggle;
        if (importBtn != null) importBtn.clicked += OnImport;
        if (restBtn != null) restBtn.clicked += OnRestOnGround;
        if (clearBtn != null) clearBtn.clicked += OnClear;
        if (closeBtn != null) closeBtn.clicked += () => SetOpen(false);
        if (scaleSlider != null) scaleSlider.RegisterValueChangedCallback(OnScaleChanged);

        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }
        if (panel != null)
            panel.RegisterCallback<GeometryChangedEvent>(OnPanelGeometryChanged);

        // Registered in the trickle-down phase so Escape reaches this handler before a focused
        // child inside the app can consume it.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        if (appManager != null)
        {
            appManager.OnStateChanged += HandleStateChanged;
            // The immediate call syncs the label and button states with the current state instead
            // of waiting for the next change.
            HandleStateChanged(appManager.currentState);
        }
        if (modelImporter != null)
            modelImporter.OnModelLoaded += HandleModelLoaded;

        SetOpen(false);

        // StartCoroutine needs an active, enabled MonoBehaviour, hence the isActiveAndEnabled
        // check.
        if (flashOnOpen && !openFlashDone && meshBtn != null && isActiveAndEnabled)
        {
            openFlashDone = true;
            StartCoroutine(OpenFlashRoutine());
        }
    }

    private IEnumerator OpenFlashRoutine()
    {
        if (meshBtn == null) yield break;
        for (int i = 0; i < openFlashCount; i++)
        {
            meshBtn.AddToClassList("mesh-btn-flash");
            yield return new WaitForSeconds(openFlashOnSeconds);
            meshBtn.RemoveFromClassList("mesh-btn-flash");
            yield return new WaitForSeconds(openFlashOffSeconds);
        }
        meshBtn.RemoveFromClassList("mesh-btn-flash");
    }

    /// <summary>
    /// Only the three model-side events are unsubscribed here. The UI callbacks are registered on
    /// elements rather than on this object.
    /// </summary>
    void OnDestroy()
    {
        if (appManager != null)
            appManager.OnStateChanged -= HandleStateChanged;
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= HandleModelLoaded;
        if (lodResolver != null)
            lodResolver.OnLODsChanged -= RefreshLodPicker;
    }

    // LOD chain changed — show the dropdown only when there's a real choice.
    // Repopulated each time.
    private void RefreshLodPicker()
    {
        if (lodRow == null || lodDropdown == null) return;
        // A chain with a single LOD name counts as no real choice and hides the row.
        bool show = lodResolver != null && lodResolver.hasLods && lodResolver.lodNames.Count > 1;
        lodRow.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (!show) return;

        suppressLodCallback = true;
        lodDropdown.choices = new System.Collections.Generic.List<string>(lodResolver.lodNames);
        // A stale activeIndex is clamped. For example, -1 becomes 0, and 5 with three names
        // becomes 2.
        int idx = Mathf.Clamp(lodResolver.activeIndex, 0, lodResolver.lodNames.Count - 1);
        lodDropdown.index = idx;
        suppressLodCallback = false;
    }

    private void OnLodChanged(ChangeEvent<string> evt)
    {
        if (suppressLodCallback || lodResolver == null || lodDropdown == null) return;
        int idx = lodDropdown.index;
        // A negative index means nothing is selected. An equal index means the dropdown already
        // shows the active LOD.
        if (idx < 0 || idx == lodResolver.activeIndex) return;

        // Routed through AppManager so the LOD switch is applied in one step.
        if (appManager != null) appManager.SelectLOD(idx);

        // Follow the chosen LOD's natural size: reset the scale baseline + slider.
        ResetScaleBaselineFromModel();
    }

    // Set the scale baseline to the active model's natural scale and zero the slider
    // (used after a LOD switch — the magnitude is baked into baseline).
    private void ResetScaleBaselineFromModel()
    {
        GameObject m = modelImporter != null ? modelImporter.currentModel : null;
        baselineScale = m != null ? m.transform.localScale : Vector3.one;
        // SetValueWithoutNotify keeps OnScaleChanged from firing, which would otherwise reapply a
        // factor to the new baseline.
        if (scaleSlider != null) scaleSlider.SetValueWithoutNotify(0f);
        if (scaleValue != null) scaleValue.text = "1.00";
    }

    // ══════════════════════════════════════════════════════════════
    //  Open / close
    // ══════════════════════════════════════════════════════════════

    public void Toggle() => SetOpen(!open);

    /// <summary>
    /// Opening always re-runs positioning and content refresh. Closing only hides the panel and
    /// leaves its position as it was.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (panel != null)
            panel.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            ApplyDefaultPosition();
            RefreshContents();
        }
    }

    private void ApplyDefaultPosition()
    {
        if (panel == null || userMoved) return;
        wantCenter = true;
        CenterPanel();
    }

    private void CenterPanel()
    {
        // The layout can report NaN or near-zero sizes on the frame the panel switches from None
        // to Flex. The method then returns with wantCenter still set, and OnPanelGeometryChanged
        // retries once real sizes arrive.
        if (panel == null || userMoved || !wantCenter) return;
        VisualElement parent = panel.parent;
        if (parent == null) return;
        float w = panel.layout.width;
        float h = panel.layout.height;
        float pw = parent.contentRect.width;
        float ph = parent.contentRect.height;
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f)
            return;
        // Example: a parent 800 wide and a panel 300 wide give left = 250. When the panel is
        // larger than its parent, the Max pins it to 0.
        panel.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        panel.style.top  = Mathf.Max(0f, (ph - h) * 0.5f);
        wantCenter = false;
    }

    private void OnPanelGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterPanel();
    }

    private void OnHeaderDown(PointerDownEvent evt)
    {
        // Presses on the close button or any of its children are left alone, so the click reaches
        // the button instead of starting a drag.
        if (IsWithin(evt.target as VisualElement, closeBtn)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture keeps move and up events arriving at the header even when the pointer leaves it
        // during a fast drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 d = evt.deltaPosition;
        MovePanelBy(d.x, d.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId))
            header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void MovePanelBy(float dx, float dy)
    {
        if (panel == null) return;
        userMoved = true;

        // resolvedStyle can be NaN before the first style pass, so the laid-out position is used
        // as the starting point instead.
        float left = panel.resolvedStyle.left;
        float top = panel.resolvedStyle.top;
        if (float.IsNaN(left)) left = panel.layout.x;
        if (float.IsNaN(top)) top = panel.layout.y;
        left += dx;
        top += dy;

        VisualElement parent = panel.parent;
        if (parent != null)
        {
            // Example: a parent 1000 wide and a panel 300 wide allow left in 0..700. A panel wider
            // than its parent is held at 0.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - panel.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - panel.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        panel.style.left = left;
        panel.style.top = top;
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape is consumed only while the panel is open. Otherwise it keeps propagating to other
        // handlers.
        if (!open || evt.keyCode != KeyCode.Escape) return;
        SetOpen(false);
        evt.StopPropagation();
    }

    /// <summary>
    /// Walks up the parent chain from node. A null node or ancestor yields false.
    /// </summary>
    private static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        if (ancestor == null) return false;
        while (node != null)
        {
            if (node == ancestor) return true;
            node = node.parent;
        }
        return false;
    }

    // ══════════════════════════════════════════════════════════════
    //  Actions
    // ══════════════════════════════════════════════════════════════

    private void OnImport()
    {
        // The panel closes first. The project window's import dialog is used when it is assigned,
        // and AppManager.ImportModel otherwise.
        SetOpen(false);
        if (newProjectWindow != null)
            newProjectWindow.OpenImportDialog();
        else if (appManager != null)
            appManager.ImportModel();
    }

    private void OnScaleChanged(ChangeEvent<float> evt)
    {
        // The slider value is log10 of the factor. For example, -1 gives 0.1, 0 gives 1, and 0.5
        // gives about 3.16.
        ApplyScale(Mathf.Pow(10f, evt.newValue));
    }

    private void ApplyScale(float factor)
    {
        if (scaleValue != null) scaleValue.text = factor.ToString("0.00");
        GameObject m = modelImporter != null ? modelImporter.currentModel : null;
        // Multiplying the fixed baseline rather than the current scale keeps repeated slider
        // events from compounding.
        if (m != null) m.transform.localScale = baselineScale * factor;
    }

    private void OnRestOnGround()
    {
        if (appManager != null)
            appManager.RestCurrentModelOnGround();
    }

    private void OnClear()
    {
        // Floating panel covers the toolbar — close it so this reads as the
        // dedicated step it is (see OnImport above).
        SetOpen(false);
        ShowClearConfirm();
    }

    // Entry point for callers outside this panel: the same confirm as the
    // panel's own Clear button above, just without this panel open.
    public void ClearFromMenu()
    {
        SetOpen(false);
        ShowClearConfirm();
    }

    private void HandleModelLoaded(GameObject model)
    {
        // The newly loaded model's own scale becomes the baseline, and the slider returns to 0,
        // which is factor 1.00.
        baselineScale = model != null ? model.transform.localScale : Vector3.one;
        if (scaleSlider != null) scaleSlider.SetValueWithoutNotify(0f);
        if (scaleValue != null) scaleValue.text = "1.00";
        RefreshContents();
    }

    private void HandleStateChanged(AppManager.AppState state)
    {
        RefreshContents();
    }

    private void RefreshContents()
    {
        // Ask AppManager's state whether a model is loaded instead of
        // re-deriving it here from the importer's current model.
        bool hasModel = appManager != null &&
            (appManager.currentState == AppManager.AppState.Viewing ||
             appManager.currentState == AppManager.AppState.Painting);
        // An empty path means no importer, and it falls through to the model-name or placeholder
        // text below.
        string path = modelImporter != null ? modelImporter.currentFilePath : "";
        if (modelNameLabel != null)
        {
            // The file name from the path comes first, then AppManager's model name, then the
            // placeholder. Either name is shown only while the state is Viewing or Painting.
            if (hasModel && !string.IsNullOrEmpty(path))
                modelNameLabel.text = Path.GetFileName(path);
            else if (hasModel && appManager != null && !string.IsNullOrEmpty(appManager.currentModelName))
                modelNameLabel.text = appManager.currentModelName;
            else
                modelNameLabel.text = "No model loaded";
        }
        // Import stays enabled at all times. Rest, Clear and Scale require a loaded model.
        if (restBtn != null) restBtn.SetEnabled(hasModel);
        if (clearBtn != null) clearBtn.SetEnabled(hasModel);
        if (scaleSlider != null) scaleSlider.SetEnabled(hasModel);
    }

    private void ShowClearConfirm()
    {
        // Any earlier overlay is removed first, so repeated Clear requests never stack two
        // dialogs.
        HideClearConfirm();
        // Destructiveness gate — see DestructiveConfirmDialog.
        clearConfirmOverlay = DestructiveConfirmDialog.Show(
            appRoot,
            "Clear\neverything?",
            "This removes the model and ALL paint work: every layer, stroke, and color. This cannot be undone.",
            "Clear Everything",
            () => { clearConfirmOverlay = null; if (appManager != null) appManager.ClearScene(); },
            () => { clearConfirmOverlay = null; });
    }

    private void HideClearConfirm()
    {
        if (clearConfirmOverlay != null)
        {
            clearConfirmOverlay.RemoveFromHierarchy();
            clearConfirmOverlay = null;
        }
    }
}
