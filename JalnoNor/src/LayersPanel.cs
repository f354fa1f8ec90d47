/*
 * Builds and runs the Layers panel in UI Toolkit. It draws one row per LayerManager layer, top
 * layer first, and sends each row's actions (visibility, opacity, blend mode, menu commands,
 * rename, drag reorder) to LayerManager, or to the channel link or material-group helpers when
 * they apply. Initialize must run first: it finds the elements, wires the add/remove buttons and
 * the outside-press popup dismissal, and subscribes RebuildList to layer and effect changes.
 * RebuildList throws away every row, the popup and any drag, so each row's handlers hold a fixed
 * layer index that is valid only until the next rebuild. The rows list, the single popup and the
 * drag fields are the state shared across methods.
 */
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Core;
using TriLibCore.SFB;
using System.IO;
using System.Collections.Generic;

/// <summary>
/// A MonoBehaviour whose public fields are collaborators assigned in the scene. Many are optional:
/// a control or menu item tied to a null collaborator is disabled, left out or returns early.
/// layerManager and uiDocument come from Initialize, not from the inspector.
/// </summary>
public class LayersPanel : MonoBehaviour
{
    /// <summary>
    /// Supplies brushColor for the color fill, the texture tint and the wireframe line color. When
    /// it is non-null it enables Fill With Color, Bake To Channels, Fix Seams, Clear and the
    /// wireframe, edge wear and sandpaper menu items.
    /// </summary>
    public PaintEngine paintEngine;
    public AmbientOcclusionBaker aoBaker;
    public LightingBaker lightingBaker;
    public BakeQualityDialogController bakeQualityDialog;
    public WireframeBaker wireframeBaker;
    public EdgeWearBaker edgeWearBaker;
    public SandpaperBaker sandpaperBaker;
    /// <summary>
    /// When null, each bake runs on its synchronous path and reports only through the status bar.
    /// When set, bakes use the Start… callback form and show a cancellable progress dialog.
    /// </summary>
    public BakeProgressDialogController bakeProgress;
    public SymmetrizeController symmetrizer;
    public HueSatAdjustWindow adjustWindow;
    public LayerEffectsWindow effectsWindow;
    public LayerEffectsRegistry layerEffects;
    public StatusBarController statusBar;
    public CopyImageController copyImage;
    public UIThemeController theme;
    public SliderStyler sliderStyler;
    public UVPreviewController uvPreview;
    public SubmeshSelectionController submeshSelection;
    public DecalSettings brushSettings;
    public ModelOpacityController modelOpacity;
    public BlendPreviewWindow blendPreview;
    /// <summary>
    /// Maps an albedo layer index to a material group id. A non-negative id makes visibility,
    /// opacity, rename, move and delete act on the whole group instead of the single layer.
    /// </summary>
    public LayerGroups layerGroups;
    /// <summary>
    /// When IsWired() is true it takes priority over both the group path and the plain-layer path
    /// for visibility, opacity, moves and deletion. Duplicate uses it whenever it is non-null.
    /// </summary>
    public LayerChannelLink channelLink;
    public LayerThumbnails thumbnails;
    public LayerToolOpener toolOpener;
    public VectorLayerList vectorList;
    public LayerBakeDown bakeDown;
    public LayerChannelBakeWindow channelBakeWindow;

    /// <summary>
    /// Tile size for texture fills, used only when the brush's own tileSize is zero or negative.
    /// </summary>
    public float textureFillTileSize = 0.25f;
    /// <summary>
    /// Axis passed to texture fills in every mapping mode except Cylindrical.
    /// </summary>
    public Vector3 textureFillGrainAxis = Vector3.right;
    /// <summary>
    /// Axis passed to texture fills only in Cylindrical mode.
    /// </summary>
    public Vector3 textureFillCylinderAxis = Vector3.up;

    /// <summary>
    /// Assigned by Initialize. Most methods dereference it without a null check, so they assume
    /// Initialize has run.
    /// </summary>
    private LayerManager layerManager;
    private UIDocument uiDocument;
    private VisualElement layerList;
    private Button addBtn;
    private Button removeBtn;

    // The at-most-one open popup menu (layer actions or blend modes).
    private VisualElement popup;
    /// <summary>
    /// Key of the open popup, "blend:&lt;index&gt;" or "menu:&lt;index&gt;". HandlePopupButton
    /// compares it to the key of the button being clicked.
    /// </summary>
    private string popupKey;
    /// <summary>
    /// Key and unscaled time of the popup that an outside press last closed. Without them, the
    /// click of the same press on that popup's own button would reopen it straight away.
    /// </summary>
    private string recentlyClosedKey;
    private float recentlyClosedTime;

    // Row structure, top row first. Used to hit-test reorder drags.
    private List<VisualElement> rows = new List<VisualElement>();

    /// <summary>
    /// Row whose press started the current drag. Each row's move and up handlers ignore events
    /// unless dragRow is their own row.
    /// </summary>
    private VisualElement dragRow;
    /// <summary>
    /// Layer index captured at press time. The release handler reads it as the source of the move.
    /// </summary>
    private int dragLayerIndex = -1;
    /// <summary>
    /// True between a body press and the moment the pointer travels dragThreshold. From then on
    /// dragging is true and dragPending is false.
    /// </summary>
    private bool dragPending;
    private bool dragging;
    /// <summary>
    /// Press position; the threshold distance is measured from here.
    /// </summary>
    private Vector2 dragStartPos;
    /// <summary>
    /// Pointer id of the press. Move events from any other pointer are ignored, and capture is
    /// taken and released on this id.
    /// </summary>
    private int dragPointerId = -1;

    // -1: no drop target
    private int dropSlot = -1;
    /// <summary>
    /// The one row that carries the before/after drop class and accent border, kept so
    /// ClearDropMark can undo exactly that row.
    /// </summary>
    private VisualElement dropMarkRow;
    private bool dropMarkAfter;
    /// <summary>
    /// ScrollView found above layerList that has the trickle-down move handler. It is kept so the
    /// handler can be moved if a different scroller is found later.
    /// </summary>
    private ScrollView hookedScroller;

    /// <summary>
    /// Distance from the viewport's top or bottom edge, in panel units, inside which a drag scrolls
    /// the list. The next field is how far each move event scrolls it.
    /// </summary>
    public float dragAutoScrollEdge = 28f;
    public float dragAutoScrollStep = 10f;
    /// <summary>
    /// Pointer travel from the press, in panel units, needed before a pending press turns into a
    /// reorder drag.
    /// </summary>
    public float dragThreshold = 6f;

    /// <summary>
    /// Must be called once before the panel is used. It stores the document and manager, wires the
    /// static buttons and events, and builds the first set of rows.
    /// </summary>
    public void Initialize(UIDocument uiDoc, LayerManager manager)
    {
        uiDocument = uiDoc;
        layerManager = manager;

        VisualElement root = uiDoc.rootVisualElement;
        // Any of these queries may return null. Each later use of addBtn, removeBtn and layerList
        // is guarded for that case.
        layerList = root.Q("layer-list");
        addBtn = root.Q<Button>("layer-add-btn");
        removeBtn = root.Q<Button>("layer-remove-btn");

        // Icon buttons; the fallback labels are used when an icon is missing.
        SetButtonIcon(addBtn,    "plus",   fallbackText: "+");
        SetButtonIcon(removeBtn, "minus",  fallbackText: "-");

        MoveActionsIntoHeader(root);

        if (addBtn != null)
            addBtn.clicked += () => layerManager.AddLayer();
        if (removeBtn != null)
            removeBtn.clicked += () => DeleteLayerAt(layerManager.GetActiveLayerIndex());

        // PointerDown (capture phase) runs even when a descendant has pointer capture
        // (a slider being dragged), so it is the reliable outside-click dismissal.
        root.RegisterCallback<PointerDownEvent>(evt =>
        {
            // With no popup open, presses pass through untouched.
            if (popup == null) return;

            // Presses inside the popup are left to its items. An outside press closes it and
            // records which popup it was, for HandlePopupButton.
            if (!popup.worldBound.Contains(evt.position))
            {
                recentlyClosedKey = popupKey;
                recentlyClosedTime = Time.unscaledTime;
                ClosePopup();
            }
        }, TrickleDown.TrickleDown);

        // Layer changes and effect changes both trigger a full rebuild. OnDestroy removes these
        // same two handlers.
        layerManager.OnLayersChanged += RebuildList;
        if (layerEffects != null) layerEffects.OnEffectsChanged += RebuildList;
        RebuildList();
    }

    private void OnDestroy()
    {
        // Unsubscribes so the manager and registry stop calling RebuildList on a destroyed panel.
        if (layerManager != null)
            layerManager.OnLayersChanged -= RebuildList;
        if (layerEffects != null)
            layerEffects.OnEffectsChanged -= RebuildList;
    }

    // ----------------------------------------------------------- structure

    // Moves the +/- row into the Layers section header. Its display follows the
    // section's collapsed state.
    private void MoveActionsIntoHeader(VisualElement root)
    {
        VisualElement actions = root.Q("layer-actions");
        if (actions == null) return;

        CollapsibleSection section = root.Q<CollapsibleSection>("section-layers");
        if (section == null) return;

        // The header is found by class name, not by element name.
        VisualElement header = section.Q(null, "collapsible-header");
        if (header == null) return; // the header template is absent: keep the old row

        // The actions container is detached and re-parented into the header. The added class lets
        // styles target it in its new place.
        actions.RemoveFromHierarchy();
        actions.AddToClassList("layer-actions-header");
        header.Add(actions);

        // The header is the section's toggle element; stop presses on the buttons reaching it.
        actions.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());

        // Sets the initial display from the current collapsed state; later toggles follow through
        // OnToggled.
        actions.style.display = section.IsCollapsed ? DisplayStyle.None : DisplayStyle.Flex;
        section.OnToggled += (bool collapsed) =>
            actions.style.display = collapsed ? DisplayStyle.None : DisplayStyle.Flex;
    }

    private void RebuildList()
    {
        if (layerList == null) return;

        // The popup and any drag hold references to the old rows and their indexes, so both are
        // dropped before the rows are cleared.
        ClosePopup();
        CancelDrag();

        layerList.Clear();
        rows.Clear();
        // Thumbnails are cleared together with the rows, before BuildRow creates new ones.
        if (thumbnails != null) thumbnails.Clear();

        // With no layers, a placeholder label is shown and UpdateActionButtons disables Add,
        // because HasLayers() is false.
        if (!layerManager.HasLayers())
        {
            Label empty = new Label("No model loaded");
            empty.AddToClassList("placeholder-label");
            layerList.Add(empty);
            UpdateActionButtons();
            return;
        }

        int layerCount = layerManager.GetLayerCount();
        int activeIndex = layerManager.GetActiveLayerIndex();

        // Render top row first; row index N-1 maps to layer N-1 at the top.
        for (int i = layerCount - 1; i >= 0; i--)
        {
            VisualElement row = BuildRow(i, i == activeIndex);
            layerList.Add(row);
            rows.Add(row);

            // Extra rows carried by a layer sit right under it.
            VisualElement carried = vectorList != null ? vectorList.BuildFor(i) : null;
            if (carried != null)
                layerList.Add(carried);
        }

        UpdateActionButtons();
        // Runs after the loop so the styler sees the newly created opacity sliders.
        if (sliderStyler != null) sliderStyler.Refresh();
    }

    // Selecting the already-active layer is a no-op; otherwise the rows are restyled
    // in place without a rebuild.
    private void SelectLayer(int index)
    {
        // A click on the active layer does nothing. Any other index becomes active and only the
        // row classes change, so sliders and text fields keep their state.
        if (layerManager.GetActiveLayerIndex() == index) return;
        layerManager.SetActiveLayerNoEvent(index);
        RestyleActiveRow();
    }

    // Select a specific layer in PLACE: no rebuild, no layer-change event.
    public void SelectLayerInPlace(int index)
    {
        // Out-of-range indexes and a missing manager are ignored. Unlike SelectLayer, this
        // restyles even when the index is already active.
        if (layerManager == null) return;
        if (index < 0 || index >= layerManager.GetLayerCount()) return;

        if (layerManager.GetActiveLayerIndex() != index)
            layerManager.SetActiveLayerNoEvent(index);
        RestyleActiveRow();
    }

    /// <summary>
    /// Maps each row i to layer count-1-i and sets or clears the active class and accent border. It
    /// assumes rows was built for the current layer count. It also refreshes the add/remove enabled
    /// states.
    /// </summary>
    private void RestyleActiveRow()
    {
        int activeIndex = layerManager.GetActiveLayerIndex();
        UIThemeController t = Theme();
        int layerCount = layerManager.GetLayerCount();

        for (int i = 0; i < rows.Count; i++)
        {
            int layerIndex = layerCount - 1 - i; // row order is top-down
            bool active = layerIndex == activeIndex;

            VisualElement row = rows[i];
            if (active)
            {
                row.AddToClassList("layer-row-active");
                if (t != null) t.SetAccentBorder(row, true);
            }
            else
            {
                row.RemoveFromClassList("layer-row-active");
                if (t != null) t.SetAccentBorder(row, false);
            }
        }

        UpdateActionButtons();
    }

    // The row element of the active layer, or null when there is none.
    public VisualElement GetActiveRow()
    {
        if (layerManager == null || rows == null || rows.Count == 0) return null;
        int activeIndex = layerManager.GetActiveLayerIndex();
        if (activeIndex < 0) return null;

        // Example: with 5 layers and active layer 1, the row index is 5-1-1 = 3, the fourth row
        // from the top. An index outside rows gives null.
        int rowIndex = layerManager.GetLayerCount() - 1 - activeIndex; // row order is top-down
        if (rowIndex < 0 || rowIndex >= rows.Count) return null;
        return rows[rowIndex];
    }

    // ------------------------------------------------------------ layer row

    private VisualElement BuildRow(int index, bool isActive)
    {
        // A row is a main strip (visibility, thumbnail, name, preview, fx, blend, menu) over an
        // opacity strip. Every handler below captures index and groupId as they were at build
        // time.
        VisualElement row = new VisualElement();
        row.AddToClassList("layer-row");

        if (isActive)
        {
            row.AddToClassList("layer-row-active");
            UIThemeController t = Theme();
            if (t != null) t.SetAccentBorder(row, true);
        }

        // Main row: visibility, thumbnail, name, blend, menu.
        VisualElement main = new VisualElement();
        main.AddToClassList("layer-row-main");
        row.Add(main);

        // The eye, opacity and Delete act on the whole material group.
        // groupId == -1 means a plain free-standing layer.
        int groupId = layerGroups != null ? layerGroups.GroupOfAlbedoIndex(index) : -1;

        bool isVisible = layerManager.IsLayerVisible(index);

        Button visBtn = new Button();
        SetButtonIcon(visBtn, isVisible ? "eye" : "eye-slash");
        visBtn.AddToClassList("layer-vis-btn");
        visBtn.tooltip = isVisible ? "Hide layer" : "Show layer";
        if (!isVisible) visBtn.AddToClassList("layer-vis-off");

        visBtn.clicked += () =>
        {
            // Three routes, in priority order. The channel link returns the new state. The group
            // path flips the layer's current visibility and applies the result to the whole group.
            // The plain path toggles and returns the new state.
            bool nowVisible;
            if (channelLink != null && channelLink.IsWired())
            {
                nowVisible = channelLink.SetVisible(index, !layerManager.IsLayerVisible(index));
            }
            else if (groupId >= 0)
            {
                nowVisible = !layerManager.IsLayerVisible(index);
                layerGroups.SetGroupVisible(groupId, nowVisible);
            }
            else
            {
                nowVisible = layerManager.ToggleVisibilityNoEvent(index);
            }

            // The eye button is updated in place instead of rebuilding the list.
            SetButtonIcon(visBtn, nowVisible ? "eye" : "eye-slash");
            visBtn.tooltip = nowVisible ? "Hide layer" : "Show layer";
            if (nowVisible) visBtn.RemoveFromClassList("layer-vis-off");
            else visBtn.AddToClassList("layer-vis-off");
            RestyleActiveRow(); // toggles lose no other row state
        };
        main.Add(visBtn);

        if (thumbnails != null) main.Add(thumbnails.Build(index));

        Label nameLabel = new Label(layerManager.GetLayerName(index));
        nameLabel.AddToClassList("layer-name");
        if (groupId >= 0)
        {
            // The tooltip lists the group's recorded channels; the member count is the fallback.
            string recorded = layerGroups.GroupChannelSummaryRecorded(groupId);
            int members = layerGroups.RecordedChannelMemberCount(groupId);
            if (recorded.Length > 0)
            {
                nameLabel.tooltip = "Material group - also carries: " + recorded
                    + ". The eye, opacity and Delete act on all of it together.";
                // Warn when a recorded channel no longer resolves to a live layer.
                string resolved = layerGroups.GroupChannelSummary(groupId);
                // Only the two summary strings' lengths are compared, so the warning fires when
                // the resolved summary is shorter or longer than the recorded one.
                if (resolved.Length != recorded.Length)
                    Debug.LogWarning($"[LayerGroups] Group {groupId} records [{recorded}] but only [{resolved}] resolve to live layers. Group operations will skip the missing ones.");
            }
            else if (members == 0)
            {
                nameLabel.tooltip = "Material group - color only, because this material carries"
                    + " no other maps. The eye, opacity and Delete act on the whole group.";
            }
            else
            {
                nameLabel.tooltip = "Material group with " + members + " linked channel layer"
                    + (members == 1 ? "" : "s") + ". The eye, opacity and Delete act on all of it together.";
            }
        }
        nameLabel.RegisterCallback<ClickEvent>(evt =>
        {
            // A drag release must not select.
            if (!dragging) SelectLayer(index);
        });
        main.Add(nameLabel);

        if (blendPreview != null)
        {
            Button prev = new Button();
            SetButtonIcon(prev, "stack");
            prev.AddToClassList("layer-preview-btn");
            prev.tooltip = "Preview every blend mode...";
            prev.clicked += () => blendPreview.OpenForLayer(index);
            main.Add(prev);
        }

        // The fx button exists only for layers with effects. Its click flips the current IsActive
        // value, not the value read at build time.
        if (layerEffects != null && layerEffects.HasEffects(index))
        {
            // Live toggle for the full effect stack.
            bool active = layerEffects.IsActive(index);
            Button fx = new Button();
            fx.text = "fx";
            fx.AddToClassList("layer-fx-btn");
            if (!active) fx.AddToClassList("layer-fx-btn-off");
            fx.tooltip = active
                ? "Layer effects ON - click to switch them off (edit: ... menu > Layer Effects...)"
                : "Layer effects OFF - click to switch them on";
            if (active)
            {
                UIThemeController t = Theme();
                if (t != null) { t.SetAccentText(fx, true); t.SetAccentBorder(fx, true); }
            }
            fx.clicked += () =>
            {
                bool next = !layerEffects.IsActive(index);
                // The button's classes and accent are not changed here; they are set only when
                // BuildRow runs again.
                layerEffects.SetEnabled(index, next);
            };
            main.Add(fx);
        }

        BlendingMode blendMode = layerManager.GetLayerBlendingMode(index);
        Button blend = new Button();
        blend.text = GetBlendShortName(blendMode);
        blend.tooltip = blendMode.ToString();
        blend.AddToClassList("layer-blend-btn");
        if (blendMode != BlendingMode.Normal)
        {
            // Non-default mode: accent border + text so it pops against the dark row.
            blend.AddToClassList("layer-blend-btn-nondefault");
            UIThemeController t = Theme();
            if (t != null) { t.SetAccentText(blend, true); t.SetAccentBorder(blend, true); }
        }
        // The key includes the layer index, so clicking the same layer's blend button again closes
        // its popup, while another layer's button opens a fresh one.
        blend.clicked += () => HandlePopupButton("blend:" + index, blend, () => OpenBlendPopup(index, blend));
        main.Add(blend);

        Button menu = new Button();
        menu.text = "...";
        menu.AddToClassList("layer-menu-btn");
        menu.clicked += () => HandlePopupButton("menu:" + index, menu, () => OpenLayerMenu(index, menu));
        main.Add(menu);

        // Reorder by dragging the row body (empty space).
        RegisterDragHandlers(row, index);

        // Double-click on the row body opens the tool that paints this layer's content.
        // Control widgets keep their own gestures.
        row.RegisterCallback<ClickEvent>(evt =>
        {
            // Reacts only to a second click. It is ignored while dragging and when no tool opener
            // is assigned.
            if (evt.clickCount != 2 || dragging || toolOpener == null) return;
            // Double clicks that land on a button, toggle, slider or text field inside the row are
            // left to that control.
            if (IsInsideControl(evt.target as VisualElement, row)) return;
            SelectLayer(index);
            toolOpener.OpenForLayer(index);
        });

        // Opacity strip
        VisualElement opacityRow = new VisualElement();
        opacityRow.AddToClassList("layer-opacity-row");
        row.Add(opacityRow);

        float opacity01 = layerManager.GetLayerOpacity(index);

        Slider opacitySlider = new Slider(0f, 1f, SliderDirection.Horizontal);
        opacitySlider.AddToClassList("layer-opacity-slider");
        // Sets the value without notify so the initial value does not trigger the change callback,
        // which would write opacity back to the layer.
        opacitySlider.SetValueWithoutNotify(opacity01);
        opacityRow.Add(opacitySlider);

        Label opacityValue = new Label(FormatPercent(opacity01));
        opacityValue.AddToClassList("layer-opacity-value");
        opacityRow.Add(opacityValue);

        opacitySlider.RegisterValueChangedCallback(evt =>
        {
            // Same routing priority as the eye button: channel link, then material group, then the
            // single layer.
            if (channelLink != null && channelLink.IsWired())
                channelLink.SetOpacity(index, evt.newValue);
            else if (groupId >= 0) layerGroups.SetGroupOpacity(groupId, evt.newValue);
            else layerManager.SetLayerOpacity(index, evt.newValue);
            opacityValue.text = FormatPercent(evt.newValue);
        });

        // Coalesce slider drag into one undo entry per gesture.
        opacitySlider.RegisterCallback<PointerDownEvent>(_ =>
        {
            if (channelLink != null && channelLink.IsWired()) channelLink.BeginOpacityDrag(index);
            else if (groupId >= 0) layerGroups.BeginGroupOpacityDrag(groupId);
            else layerManager.BeginOpacityDrag();
        }, TrickleDown.TrickleDown);
        opacitySlider.RegisterCallback<PointerUpEvent>(_ =>
        {
            if (channelLink != null && channelLink.IsWired()) channelLink.EndOpacityDrag();
            else if (groupId >= 0) layerGroups.EndGroupOpacityDrag(groupId);
            else layerManager.EndOpacityDrag();
        });
        // Capture can be lost without a pointer up reaching the slider. This ends the gesture in
        // that case too.
        opacitySlider.RegisterCallback<PointerCaptureOutEvent>(_ =>
        {
            if (channelLink != null && channelLink.IsWired()) channelLink.EndOpacityDrag();
            else if (groupId >= 0) layerGroups.EndGroupOpacityDrag(groupId);
            else layerManager.EndOpacityDrag();
        });

        return row;
    }

    /// <summary>
    /// Clamps to 0..1 and rounds to a whole percent. Example: 0.456 gives 46%, and 1.2 gives 100%.
    /// </summary>
    private static string FormatPercent(float value01)
    {
        return Mathf.RoundToInt(Mathf.Clamp01(value01) * 100f) + "%";
    }

    private void UpdateActionButtons()
    {
        // Remove follows CanRemoveLayer(), and Add is enabled only while a model's layers exist.
        if (removeBtn != null) removeBtn.SetEnabled(layerManager.CanRemoveLayer());
        if (addBtn != null) addBtn.SetEnabled(layerManager.HasLayers());
    }

    // Clicking the opening control toggles its popup: it closes when the same popup is open,
    // or when an outside press closed it less than 0.3s ago.
    private void HandlePopupButton(string key, VisualElement anchor, System.Action open)
    {
        // The outside-press handler closes the popup on pointer down, before this click fires.
        // Example: with "menu:2" open, pressing its "..." button closes it and records the key;
        // the click 0.1s later sees recentlyClosed and keeps it closed. The recorded key is
        // cleared on every call, so the next click opens normally.
        bool recentlyClosed = recentlyClosedKey == key && Time.unscaledTime - recentlyClosedTime < 0.3f;
        recentlyClosedKey = null;
        if (recentlyClosed || (popup != null && popupKey == key))
        {
            ClosePopup();
            return;
        }

        open();
        // Set after open() because each open method calls ClosePopup, which clears popupKey.
        popupKey = key;
    }

    /// <summary>
    /// Items whose collaborator is missing are shown disabled. The effects items, Bake To Channels,
    /// Symmetrize and the bake-down entry are added only when their collaborator or condition
    /// exists.
    /// </summary>
    private void OpenLayerMenu(int index, VisualElement anchor)
    {
        ClosePopup();

        // Decides between group and single-layer labels and actions for Move and Delete.
        int groupId = layerGroups != null ? layerGroups.GroupOfAlbedoIndex(index) : -1;

        popup = new VisualElement();
        popup.AddToClassList("layer-popup");

        AddPopupItem(popup, "Bake Max Quality...", bakeQualityDialog != null, () => OpenBakeQualityDialog());
        AddPopupItem(popup, "Rename", true, () => StartRename(index));
        // Uses the channel link whenever it is non-null, without checking IsWired. Effects are
        // copied to index + 1, and only when that index exists after the duplicate.
        AddPopupItem(popup, "Duplicate", true, () =>
        {
            if (channelLink != null) channelLink.DuplicateColorLayer(index);
            else layerManager.DuplicateLayer(index);
            // A duplicated layer inherits the original's effect chain.
            if (layerEffects != null && layerEffects.HasEffects(index) && index + 1 < layerManager.GetLayerCount())
                layerEffects.Copy(index, index + 1);
        });

        AddPopupItem(popup, "Adjust Color...", adjustWindow != null, () => adjustWindow.Open(index));
        AddPopupItem(popup, "Layer Effects...", effectsWindow != null, () => effectsWindow.Open(index));
        if (layerEffects != null && layerEffects.HasEffects(index))
        {
            bool fxActive = layerEffects.IsActive(index);
            // The label and action use the state read when the menu was built. Every item closes
            // the menu on click, so the state cannot change while it is shown.
            AddPopupItem(popup, fxActive ? "Effects Off" : "Effects On", true,
                () => layerEffects.SetEnabled(index, !fxActive));
            AddPopupItem(popup, "Remove Effects", true, () => layerEffects.Clear(index));
        }

        // Texture fills need a pattern; a color fill only needs the engine.
        bool hasPattern = brushSettings != null && brushSettings.patternTexture != null;
        AddPopupItem(popup, "Fill With Color", paintEngine != null, () => ColorFillLayer(index));
        AddPopupItem(popup, "Fill With Texture", hasPattern, () => TextureFillLayer(index, LayerManager.TextureFillMode.Directional));
        AddPopupItem(popup, "Fill Triplanar", hasPattern, () => TextureFillLayer(index, LayerManager.TextureFillMode.Triplanar));
        AddPopupItem(popup, "Fill Cylindrical", hasPattern, () => TextureFillLayer(index, LayerManager.TextureFillMode.Cylindrical));
        AddPopupItem(popup, "Fill UV 1:1", hasPattern, () => TextureFillLayer(index, LayerManager.TextureFillMode.UV));

        AddPopupItem(popup, "Import Image...", layerManager != null, () => ImportImageIntoLayer(index));
        AddPopupItem(popup, "Copy to Clipboard", copyImage != null, () => CopyLayerToClipboard(index));
        AddPopupItem(popup, "Paste From Clipboard", layerManager != null, () => PasteClipboardIntoLayer(index));
        if (channelBakeWindow != null)
            AddPopupItem(popup, "Bake To Channels...", paintEngine != null, () => channelBakeWindow.Open(index));

        AddPopupItem(popup, "Bake AO", aoBaker != null, () => BakeAOIntoLayer(index));
        AddPopupItem(popup, "Bake Wireframe", wireframeBaker != null && paintEngine != null, () => BakeWireframeIntoLayer(index));
        AddPopupItem(popup, "Bake Edge Wear", edgeWearBaker != null && paintEngine != null, () => BakeEdgeWearIntoLayer(index));
        AddPopupItem(popup, "Bake Sandpaper", sandpaperBaker != null && paintEngine != null, () => BakeSandpaperIntoLayer(index));

        AddPopupItem(popup, "Fix Seams", paintEngine != null, () =>
        {
            layerManager.DilateLayer(index, 0);
        });

        if (symmetrizer != null)
        {
            string axis = symmetrizer.AxisLetter();
            AddPopupItem(popup, "Symmetrize: -" + axis + " to +" + axis, true,
                () => SymmetrizeLayer(index, true));
            AddPopupItem(popup, "Symmetrize: +" + axis + " to -" + axis, true,
                () => SymmetrizeLayer(index, false));
        }

        // With a bakeDown helper, its label and availability replace Merge Down, and the request
        // passes the app element as the dialog host.
        if (bakeDown != null)
            AddPopupItem(popup, bakeDown.MenuLabel(index), bakeDown.CanBakeDown(index),
                () => bakeDown.Request(index, AppRootForDialog()));
        else
            AddPopupItem(popup, "Merge Down", layerManager.CanMergeDown(index), () => layerManager.MergeDown(index));

        if (channelLink != null && channelLink.IsWired())
        {
            // Up means index + 1, because higher indexes sit higher in the list. Example: with 4
            // layers, layer 3 cannot move up and layer 0 cannot move down.
            AddPopupItem(popup, groupId >= 0 ? "Move Group Up" : "Move Up", index < layerManager.GetLayerCount() - 1,
                () => channelLink.MoveAlbedoLayer(index, index + 1));
            AddPopupItem(popup, groupId >= 0 ? "Move Group Down" : "Move Down", index > 0,
                () => channelLink.MoveAlbedoLayer(index, index - 1));
        }
        else if (groupId >= 0)
        {
            // A group moves as one unit.
            AddPopupItem(popup, "Move Group Up", index < layerManager.GetLayerCount() - 1, () => layerGroups.MoveGroupUp(groupId));
            AddPopupItem(popup, "Move Group Down", index > 0, () => layerGroups.MoveGroupDown(groupId));
        }
        else
        {
            AddPopupItem(popup, "Move Up", index < layerManager.GetLayerCount() - 1, () => layerManager.MoveUp(index));
            AddPopupItem(popup, "Move Down", index > 0, () => layerManager.MoveDown(index));
        }

        AddPopupItem(popup, "Clear", paintEngine != null, () => layerManager.ClearLayerAllSubmeshes(index));
        if (groupId >= 0)
        {
            // An empty refusal string means the group can be deleted. If DeleteGroup still returns
            // false, the status bar shows the refusal as it reads at that moment.
            string refusal = layerGroups.GroupDeleteRefusal(groupId);
            AddPopupItem(popup, "Delete Group", refusal.Length == 0, () =>
            {
                if (!layerGroups.DeleteGroup(groupId)) SetStatus(layerGroups.GroupDeleteRefusal(groupId));
            }, true);
        }
        else
        {
            AddPopupItem(popup, "Delete", layerManager.CanRemoveLayer(), () => DeleteLayerAt(index), true);
        }

        AttachPopup(anchor);
    }

    /// <summary>
    /// Lists one item per BlendingMode value in enum order inside a scroll view, and highlights the
    /// layer's current mode.
    /// </summary>
    private void OpenBlendPopup(int index, VisualElement anchor)
    {
        ClosePopup();

        popup = new VisualElement();
        popup.AddToClassList("layer-popup");
        popup.AddToClassList("layer-popup-blend");

        ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.AddToClassList("layer-popup-scroll");
        popup.Add(scroll);

        BlendingMode current = layerManager.GetLayerBlendingMode(index);
        foreach (BlendingMode mode in System.Enum.GetValues(typeof(BlendingMode)))
        {
            BlendingMode captured = mode;
            Button item = AddPopupItem(scroll.contentContainer, captured.ToString(), true, () => layerManager.SetLayerBlendingMode(index, captured));
            if (captured == current)
            {
                item.AddToClassList("layer-popup-item-active");
                UIThemeController t = Theme();
                if (t != null) t.SetAccentText(item, true);
            }
        }

        AttachPopup(anchor);
    }

    /// <summary>
    /// Every item closes the popup before running its action, so actions that open dialogs or
    /// rebuild the list start with no popup. The button is returned so callers can style it.
    /// </summary>
    private Button AddPopupItem(VisualElement parent, string text, bool enabled, System.Action action, bool danger = false)
    {
        Button item = new Button();
        item.text = text;
        item.AddToClassList("layer-popup-item");
        if (danger) item.AddToClassList("layer-popup-item-danger");
        item.SetEnabled(enabled);
        item.clicked += () =>
        {
            ClosePopup();
            action();
        };
        parent.Add(item);
        return item;
    }

    // The "app" element for in-app dialogs; falls back to the document root if it isn't present.
    private VisualElement AppRootForDialog()
    {
        // Returns null when the document or its root is missing; otherwise the first element with
        // class "app", or the root.
        if (uiDocument == null) return null;
        VisualElement rt = uiDocument.rootVisualElement;
        if (rt == null) return null;
        VisualElement app = rt.Q(null, "app");
        return app != null ? app : rt;
    }

    /// <summary>
    /// Adds the popup to the app element so it draws above the rows. It is placed 150 units left of
    /// the anchor's left edge, at the anchor's top.
    /// </summary>
    private void AttachPopup(VisualElement anchor)
    {
        VisualElement rt = uiDocument.rootVisualElement;
        VisualElement app = rt.Q(null, "app");
        if (app == null) app = rt;
        app.Add(popup);

        Rect anchorRect = anchor.worldBound;
        popup.style.left = anchorRect.x - 150f;
        popup.style.top = anchorRect.y;

        // Pull it back up if it would run off the bottom edge.
        popup.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            // Runs after layout. Example: panel height 600, popup height 200 at y 500: since 700 >
            // 596, top becomes max(4, 396) = 396. A popup taller than the panel is pinned at 4.
            if (popup == null) return;
            float panelHeight = rt.worldBound.height;
            float popupHeight = popup.worldBound.height;
            if (popup.worldBound.y + popupHeight > panelHeight - 4f)
                popup.style.top = Mathf.Max(4f, panelHeight - popupHeight - 4f);
        });
    }

    /// <summary>
    /// Removes the popup if there is one and always clears popupKey. Calling it with no popup open
    /// only clears the key.
    /// </summary>
    private void ClosePopup()
    {
        if (popup != null)
        {
            popup.RemoveFromHierarchy();
            popup = null;
        }
        popupKey = null;
    }

    /// <summary>
    /// Three-letter labels for the row's blend button. Any mode without a case shows its full enum
    /// name.
    /// </summary>
    public static string GetBlendShortName(BlendingMode mode)
    {
        switch (mode)
        {
            case BlendingMode.Normal: return "Nrm";
            case BlendingMode.Darken: return "Drk";
            case BlendingMode.Multiply: return "Mul";
            case BlendingMode.ColorBurn: return "CBn";
            case BlendingMode.LinearBurn: return "LBn";
            case BlendingMode.DarkerColor: return "DkC";
            case BlendingMode.Lighten: return "Lit";
            case BlendingMode.Screen: return "Scr";
            case BlendingMode.ColorDodge: return "CDg";
            case BlendingMode.LinearDodge: return "LDg";
            case BlendingMode.LighterColor: return "LtC";
            case BlendingMode.Overlay: return "Ovl";
            case BlendingMode.SoftLight: return "SfL";
            case BlendingMode.HardLight: return "HdL";
            case BlendingMode.VividLight: return "VvL";
            case BlendingMode.LinearLight: return "LnL";
            case BlendingMode.PinLight: return "PnL";
            case BlendingMode.HardMix: return "HMx";
            case BlendingMode.Difference: return "Dif";
            case BlendingMode.Exclusion: return "Exc";
            case BlendingMode.Subtract: return "Sub";
            case BlendingMode.Divide: return "Div";
            case BlendingMode.Hue: return "Hue";
            case BlendingMode.Saturation: return "Sat";
            case BlendingMode.Color: return "Col";
            case BlendingMode.Luminosity: return "Lum";
            default: return mode.ToString();
        }
    }

    /// <summary>
    /// Fills with the brush color, using the brush's targetAlpha or 1 when there are no brush
    /// settings. modelOpacity is passed through to the manager.
    /// </summary>
    private void ColorFillLayer(int index)
    {
        if (paintEngine == null) return;
        string layerName = layerManager.GetLayerName(index);
        float alpha = brushSettings != null ? brushSettings.targetAlpha : 1f;
        layerManager.FillLayer(index, paintEngine.brushColor, modelOpacity, alpha);
        SetStatus("Layer '" + layerName + "' filled (visible polygons).");
    }

    // Lays the current brush pattern down the whole layer as a repeating texture, using
    // the brush's tile size (falling back to the Layers panel setting when it has none)
    // and the requested mapping mode. Forced opaque.
    private void TextureFillLayer(int index, LayerManager.TextureFillMode mode)
    {
        // Without a pattern texture this does nothing.
        if (brushSettings == null || brushSettings.patternTexture == null) return;

        Color tint = Color.white;
        if (paintEngine != null)
        {
            Color c = paintEngine.brushColor;
            // The brush color's alpha is replaced with 1, which keeps the fill opaque.
            tint = new Color(c.r, c.g, c.b, 1f);
        }

        // Example: brush tileSize 0 gives the panel's 0.25. Brush tileSize 0.5 gives 0.5.
        float tileSize = brushSettings.tileSize > 0f ? brushSettings.tileSize : textureFillTileSize;
        Vector3 axis = mode == LayerManager.TextureFillMode.Cylindrical ? textureFillCylinderAxis : textureFillGrainAxis;
        string layerName = layerManager.GetLayerName(index);
        layerManager.FillLayerWithTexture(index, brushSettings.patternTexture, tint, tileSize, mode, axis);
        SetStatus("Layer '" + layerName + "' filled with the current texture (" + mode + ").");
    }

    // ----------------------------------------------------- image import

    // Entry point for the Edit menu command; same picker flow as the row context menu.
    public void ImportImageIntoActiveLayer()
    {
        // Uses the active index as read at the time of the call.
        if (layerManager == null) return;
        ImportImageIntoLayer(layerManager.GetActiveLayerIndex());
    }

    // Opens a file picker, then imports the chosen image.
    private void ImportImageIntoLayer(int index)
    {
        if (layerManager == null) return;

        ExtensionFilter[] filters = ImageFileExtensions.Filters();
        string startPath = ImageDialogFolder.Start();

        // Only the first chosen path is used. An empty result does nothing.
        FilePicker.Open("Import Image", startPath, filters, false, (paths) =>
        {
            if (paths.Count > 0)
                ImportImageIntoLayerFromPath(index, paths[0]);
        });
    }

    // Loads the file and overwrites the target layer with it on the resolved submesh.
    public void ImportImageIntoLayerFromPath(int index, string path)
    {
        if (layerManager == null) return;

        // A null texture shows the load-failure alert and writes no status. An exception is logged
        // and reported in the status bar. Both cases return without touching the layer.
        Texture2D texture = null;
        try
        {
            texture = ImageFileLoader.Load(path);
            if (texture == null)
            {
                ImageLoadAlert.Failure(path);
                return;
            }
        }
        catch (System.Exception e)
        {
            if (texture != null) Destroy(texture);
            Debug.LogError("[LayersPanel] Image import failed: " + e.Message);
            SetStatus("Image import failed. Check console.");
            return;
        }

        string layerName = layerManager.GetLayerName(index);
        // The loaded texture is owned by this method and destroyed right after the overwrite call.
        int target = ResolveTargetSubmesh();
        layerManager.OverwriteLayerWithImage(index, texture, target);

        Destroy(texture);
        SetStatus("Layer '" + layerName + "' replaced with " + Path.GetFileName(path) + ".");
    }

    // The selected submesh wins first, then the UV preview's submesh. -1 when nothing
    // declares a target.
    private int ResolveTargetSubmesh()
    {
        // Examples: selected submesh 2 gives 2. With no selection and no UV preview the result is
        // -1. A UV preview without a preview panel gives 0. Otherwise it is the preview's current
        // submesh.
        if (submeshSelection != null && submeshSelection.SelectedIndex >= 0)
            return submeshSelection.SelectedIndex;
        if (uvPreview == null) return -1;

        if (uvPreview.previewPanel == null) return 0;
        return uvPreview.previewPanel.currentSubmeshIndex;
    }

    private void CopyLayerToClipboard(int index)
    {
        if (copyImage == null) return;
        copyImage.CopyLayerToClipboard(index);
    }

    private void PasteClipboardIntoLayer(int index)
    {
        if (layerManager == null) return;
        // Checks for an image first, then reads it, with a separate status message for each
        // failure. The read texture is destroyed after the overwrite.
        if (!CWClipboardBridge.HasImage())
        {
            SetStatus("Clipboard has no image to paste.");
            return;
        }

        Texture2D texture;
        if (!CWClipboardBridge.TryGetImageTexture(out texture) || texture == null)
        {
            SetStatus("Could not read a clipboard image (native plugin missing?).");
            return;
        }

        int target = ResolveTargetSubmesh();
        string layerName = layerManager.GetLayerName(index);
        layerManager.OverwriteLayerWithImage(index, texture, target);
        Destroy(texture);
        SetStatus("Layer '" + layerName + "' replaced with the clipboard image.");
    }

    // Mirrors one layer across the model's symmetry plane. Makes the layer active first
    // because SymmetrizeController only mirrors the active layer.
    private void SymmetrizeLayer(int index, bool destPositive)
    {
        if (symmetrizer == null || layerManager == null) return;

        // The layer name is read after activation, and the progress status is replaced by the
        // result once the synchronous call returns.
        layerManager.SetActiveLayer(index);
        string layerName = layerManager.GetLayerName(index);

        SetStatus("Symmetrizing '" + layerName + "'...");
        bool done = symmetrizer.SymmetrizeActiveLayer(destPositive);
        SetStatus(done
            ? "Symmetrized '" + layerName + "' across " + symmetrizer.AxisLetter() + "."
            : "Symmetrize did nothing (check symmetry axis / model).");
    }

    /// <summary>
    /// Returns with a status message while a bake is running. With no progress dialog the bake runs
    /// synchronously. Otherwise it shows the dialog, passing a cancel callback, and the completion
    /// callback reports success, cancellation or failure. It uses the layer name captured before
    /// the bake.
    /// </summary>
    private void BakeAOIntoLayer(int index)
    {
        if (aoBaker == null) return;

        // One bake at a time.
        if (aoBaker.isBaking) { SetStatus("An AO bake is already running."); return; }

        string layerName = layerManager.GetLayerName(index);

        // No progress dialog wired: the synchronous path.
        if (bakeProgress == null)
        {
            SetStatus("Baking AO...");
            bool baked = aoBaker.BakeAOIntoLayer(index);
            SetStatus(baked
                ? "AO baked into layer '" + layerName + "'."
                : "AO bake failed. Check console.");
            return;
        }

        SetStatus("Baking AO...");
        bakeProgress.Show(
            "Baking Ambient Occlusion",
            "Casting occlusion rays from every textured point on the model. Large models can take a while - you can cancel any time.",
            () => aoBaker.RequestCancel());

        aoBaker.StartBakeAOIntoLayer(
            index,
            (p, detail) => bakeProgress.SetProgress(p, detail),
            (ok) =>
            {
                string outcome = ok
                    ? "AO baked into layer '" + layerName + "'."
                    : (aoBaker.lastBakeCanceled ? "AO bake canceled." : "AO bake failed. Check console.");
                bakeProgress.Finish(ok, outcome);
                SetStatus(outcome);
            });
    }

    // Bake Max Quality dialog, opened from the layer context menu.
    private void OpenBakeQualityDialog()
    {
        if (bakeQualityDialog != null) bakeQualityDialog.Show();
    }

    /// <summary>
    /// Synchronous only. The line color is the brush color, alpha included.
    /// </summary>
    private void BakeWireframeIntoLayer(int index)
    {
        if (wireframeBaker == null || paintEngine == null) return;

        string layerName = layerManager.GetLayerName(index);
        Color lineColor = paintEngine.brushColor;

        bool baked = wireframeBaker.BakeWireframeIntoLayer(index, lineColor);
        SetStatus(baked
            ? "Wireframe baked into layer '" + layerName + "'."
            : "Wireframe bake failed. Check console.");
    }

    /// <summary>
    /// Same flow as the AO bake: refuse while one runs, run synchronously without a progress
    /// dialog, otherwise use the cancellable dialog with progress and completion callbacks.
    /// </summary>
    private void BakeEdgeWearIntoLayer(int index)
    {
        if (edgeWearBaker == null) return;

        // One bake at a time, as with AO.
        if (edgeWearBaker.isBaking) { SetStatus("An edge wear bake is already running."); return; }

        string layerName = layerManager.GetLayerName(index);

        if (bakeProgress == null)
        {
            bool baked = edgeWearBaker.BakeEdgeWearIntoLayer(index);
            SetStatus(baked
                ? "Edge wear baked into layer '" + layerName + "'."
                : "Edge wear bake failed (no hard edges, or no paintable model?).");
            return;
        }

        SetStatus("Baking edge wear...");
        bakeProgress.Show(
            "Baking Edge Wear",
            "Finding the model's convex hard edges and drawing wear along them. You can cancel any time.",
            () => edgeWearBaker.RequestCancel());

        edgeWearBaker.StartBakeEdgeWearIntoLayer(
            index,
            (p, detail) => bakeProgress.SetProgress(p, detail),
            (ok) =>
            {
                string outcome = ok
                    ? "Edge wear baked into layer '" + layerName + "'."
                    : (edgeWearBaker.lastBakeCanceled ? "Edge wear bake canceled."
                        : "Edge wear bake failed (no hard edges, or no paintable model?).");
                bakeProgress.Finish(ok, outcome);
                SetStatus(outcome);
            });
    }

    /// <summary>
    /// Same flow as the edge wear bake, with its own busy check, status texts and cancel callback.
    /// </summary>
    private void BakeSandpaperIntoLayer(int index)
    {
        if (sandpaperBaker == null) return;

        // One bake at a time, as with AO and edge wear.
        if (sandpaperBaker.isBaking) { SetStatus("A sandpaper bake is already running."); return; }

        string layerName = layerManager.GetLayerName(index);

        if (bakeProgress == null)
        {
            bool baked = sandpaperBaker.BakeSandpaperIntoLayer(index);
            SetStatus(baked
                ? "Sandpaper wear baked into layer '" + layerName + "'."
                : "Sandpaper bake failed (no sharp corners, or no paintable model?).");
            return;
        }

        SetStatus("Baking sandpaper wear...");
        bakeProgress.Show(
            "Baking Sandpaper",
            "Finding the model's sharp protruding corners and sanding the paint down around them. You can cancel any time.",
            () => sandpaperBaker.RequestCancel());

        sandpaperBaker.StartBakeSandpaperIntoLayer(
            index,
            (p, detail) => bakeProgress.SetProgress(p, detail),
            (ok) =>
            {
                string outcome = ok
                    ? "Sandpaper wear baked into layer '" + layerName + "'."
                    : (sandpaperBaker.lastBakeCanceled ? "Sandpaper bake canceled."
                        : "Sandpaper bake failed (no sharp corners, or no paintable model?).");
                bakeProgress.Finish(ok, outcome);
                SetStatus(outcome);
            });
    }

    // ------------------------------------------------------ reorder drag

    // Walks up from the element under the pointer to the row. Control widgets are
    // left alone so the sliders, buttons and text fields keep their own gestures.
    private static bool IsInsideControl(VisualElement e, VisualElement row)
    {
        // Walks parents from the event target up to, but not including, the row. Example: a press
        // on a Button's glyph child reaches the Button and returns true. Reaching the row or the
        // root returns false.
        while (e != null && e != row)
        {
            if (e is Button || e is Toggle || e is Slider || e is TextField)
                return true;
            e = e.parent;
        }
        return false;
    }

    private void SetStatus(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    // ------------------------------------------------------------- rename

    private void StartRename(int index)
    {
        // Converts the layer index to its top-down row, then finds the name label by class. Any
        // miss returns without starting a rename.
        if (layerList == null) return;
        int rowIndex = layerManager.GetLayerCount() - 1 - index; // row order is top-down
        if (rowIndex < 0 || rowIndex >= rows.Count) return;

        VisualElement row = rows[rowIndex];
        Label nameLabel = row.Q<Label>(null, "layer-name");
        if (nameLabel == null) return;

        TextField field = new TextField();
        field.value = layerManager.GetLayerName(index);
        field.AddToClassList("layer-name-edit");
        // The style is applied immediately and again on panel attach and on each layout change.
        ForceWhiteRenameText(field);
        field.RegisterCallback<AttachToPanelEvent>(evt => ForceWhiteRenameText(field));
        field.RegisterCallback<GeometryChangedEvent>(evt => ForceWhiteRenameText(field));

        VisualElement parent = nameLabel.parent;
        // The text field takes the label's exact slot in the same parent.
        int insertAt = parent.IndexOf(nameLabel);
        parent.Remove(nameLabel);
        parent.Insert(insertAt, field);

        // Enter, focus-out and Escape can each end the edit. This flag lets only the first of them
        // act, so a focus-out after Enter or Escape renames nothing.
        bool committed = false;

        void Commit()
        {
            if (committed) return;
            committed = true;

            // The group is looked up at commit time. A grouped layer renames its group; any other
            // layer is renamed on its own.
            int group = layerGroups != null ? layerGroups.GroupOfAlbedoIndex(index) : -1;
            if (group >= 0)
                layerGroups.RenameGroup(group, field.value);
            else
                layerManager.RenameLayer(index, field.value);

            // The rebuild replaces the text field with a fresh label showing the stored name.
            RebuildList();
        }

        field.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                Commit();
            }
            else if (evt.keyCode == KeyCode.Escape)
            {
                // Escape marks the edit as done without renaming, and the rebuild restores the old
                // label.
                committed = true;
                RebuildList();
            }
        });

        field.RegisterCallback<FocusOutEvent>(evt => Commit());

        // Focuses the field and selects all of its text, so typing replaces the whole name.
        field.Focus();
        field.SelectAll();
    }

    /// <summary>
    /// Public so other code can give its text fields the same styling through RenameFieldStyler.
    /// </summary>
    public static void ForceWhiteRenameText(TextField field) { RenameFieldStyler.Apply(field); }

    private void RegisterDragHandlers(VisualElement row, int index)
    {
        row.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only the primary button (0) starts a reorder.
            if (evt.button != 0) return;

            VisualElement src = evt.target as VisualElement;
            // A drag may start only from the row itself, its main strip or the name label. Presses
            // on controls never start one.
            bool onBody = src == row ||
                          (src != null && (src.ClassListContains("layer-name") || src.ClassListContains("layer-row-main")));
            if (!onBody) return;

            dragPending = true;
            dragging = false;
            dragRow = row;
            dragLayerIndex = index;
            dragStartPos = evt.position;
            dragPointerId = evt.pointerId;
            HookScroller();

            // The scroller must not hold this pointer while a row drag may start.
            if (hookedScroller != null && hookedScroller.contentContainer.HasPointerCapture(evt.pointerId))
                hookedScroller.contentContainer.ReleasePointer(evt.pointerId);
        });

        row.RegisterCallback<PointerMoveEvent>(evt =>
        {
            // Each row only follows the drag it started.
            if (dragRow != row) return;
            HandleDragMove(evt);
        });

        row.RegisterCallback<PointerUpEvent>(evt =>
        {
            if (dragRow != row) return;

            if (dragging)
            {
                row.ReleasePointer(dragPointerId);

                // The slot and source are copied before CancelDrag, which resets both.
                int slot = dropSlot;
                int from = dragLayerIndex;
                CancelDrag();

                if (slot >= 0)
                {
                    // A slot counts rows from the top, so the destination index is count-1-slot.
                    // Example: with 4 layers, slot 2 moves the dragged layer to index 1.
                    int to = layerManager.GetLayerCount() - 1 - slot;
                    if (channelLink != null && channelLink.IsWired()) channelLink.MoveAlbedoLayer(from, to);
                    else layerManager.MoveLayer(from, to);
                }
            }
            else
            {
                // A press released before crossing the threshold simply ends the pending state.
                CancelDrag();
            }
        });

        // Capture loss must end the drag.
        row.RegisterCallback<PointerCaptureOutEvent>(evt =>
        {
            // Only an active drag is cancelled on capture loss. Capture is taken only once
            // dragging starts.
            if (dragRow == row && dragging) CancelDrag();
        });
    }

    private void HandleDragMove(PointerMoveEvent evt)
    {
        // Ignores events when no drag is pending or active, and events from other pointers.
        if (dragRow == null || evt.pointerId != dragPointerId) return;

        // Bit 1 of pressedButtons is the primary button. If it is no longer held, the drag ends
        // without a move.
        if ((evt.pressedButtons & 1) == 0)
        {
            CancelDrag();
            return;
        }

        if (dragPending && !dragging)
        {
            // Example: with threshold 6, a move of (3,4) has distance 5 and stays pending, while
            // (3,6) has distance about 6.7 and starts the drag. Dragging then captures the pointer
            // and adds the dragging class.
            if (Vector2.Distance(evt.position, dragStartPos) >= dragThreshold)
            {
                dragging = true;
                dragPending = false;
                dragRow.CapturePointer(dragPointerId);
                dragRow.AddToClassList("layer-row-dragging");
            }
            // The move that crosses the threshold only starts the drag. Scrolling and the drop
            // mark begin on the next move.
            return;
        }

        if (dragging)
        {
            AutoScrollWhileDragging(evt.position);
            UpdateDropMark(evt.position);
        }
    }

    // Bind to the enclosing scroller explicitly.
    private void HookScroller()
    {
        // Re-registration happens only when the scroller found differs from the one already
        // hooked, so repeated presses do not stack handlers.
        ScrollView found = layerList != null ? layerList.GetFirstAncestorOfType<ScrollView>() : null;
        if (found == hookedScroller) return;

        if (hookedScroller != null)
            hookedScroller.UnregisterCallback<PointerMoveEvent>(OnScrollerPointerMove, TrickleDown.TrickleDown);

        hookedScroller = found;
        if (hookedScroller != null)
            hookedScroller.RegisterCallback<PointerMoveEvent>(OnScrollerPointerMove, TrickleDown.TrickleDown);
    }

    private void OnScrollerPointerMove(PointerMoveEvent evt)
    {
        // Acts only on this drag's pointer while a drag is pending or active. Other moves in the
        // scroller pass through.
        if (dragRow == null || evt.pointerId != dragPointerId) return;
        if (!dragPending && !dragging) return;

        HandleDragMove(evt);
        // After handling, propagation stops so elements below the scroller do not also handle the
        // move.
        evt.StopPropagation();
    }

    // Scrolls the list when the pointer nears its top or bottom edge.
    private void AutoScrollWhileDragging(Vector2 pointerPos)
    {
        if (hookedScroller == null) return;

        // Example: with edge 28 and step 10, a pointer within 28 units of the viewport's top
        // lowers scrollOffset.y by 10 on each move event. Near the bottom it raises it by 10, and
        // in between nothing changes.
        Rect r = hookedScroller.contentViewport.worldBound;
        float delta = 0f;
        if (pointerPos.y < r.yMin + dragAutoScrollEdge) delta = -dragAutoScrollStep;
        else if (pointerPos.y > r.yMax - dragAutoScrollEdge) delta = dragAutoScrollStep;
        if (delta == 0f) return;

        Vector2 off = hookedScroller.scrollOffset;
        off.y += delta;
        hookedScroller.scrollOffset = off;
    }

    // Candidate slot = count of non-dragged rows whose center sits above the pointer
    // (so the slot indexes the list without the dragged row).
    private void UpdateDropMark(Vector2 pointerPos)
    {
        // Example: rows hold layers 3, 2, 1, 0 and layer 3 is dragged. The pointer is below the
        // centers of the rows for 2 and 1 but above the row for 0, so slot is 2 and the mark sits
        // before the row for layer 0. When the pointer is below every row, hovered is the last row
        // with after set.
        ClearDropMark();

        int slot = 0;
        VisualElement hovered = null;
        bool after = false;

        foreach (VisualElement r in rows)
        {
            // The dragged row is skipped, so slots index the list without it.
            if (r == dragRow) continue;

            Rect bound = r.worldBound;
            if (pointerPos.y < bound.center.y)
            {
                hovered = r;
                after = false;
                break;
            }

            slot++;
            hovered = r;
            after = true;
        }

        dropSlot = slot;
        dropMarkRow = hovered;
        dropMarkAfter = after;

        // hovered stays null only when the dragged row is the sole row; then no mark is drawn but
        // slot is 0.
        if (dropMarkRow != null)
        {
            dropMarkRow.AddToClassList(after ? "layer-drop-after" : "layer-drop-before");
            UIThemeController t = Theme();
            if (t != null)
            {
                if (after) dropMarkRow.style.borderBottomColor = t.GetAccent();
                else dropMarkRow.style.borderTopColor = t.GetAccent();
            }
        }
    }

    private void ClearDropMark()
    {
        // Removes the classes and inline border colors, then lets the theme restore its own
        // styling on that row.
        if (dropMarkRow != null)
        {
            dropMarkRow.RemoveFromClassList("layer-drop-before");
            dropMarkRow.RemoveFromClassList("layer-drop-after");
            dropMarkRow.style.borderTopColor = StyleKeyword.Null;
            dropMarkRow.style.borderBottomColor = StyleKeyword.Null;
            UIThemeController t = Theme();
            if (t != null) t.Reapply(dropMarkRow);
            dropMarkRow = null;
        }
        // Resetting the slot to -1 means a release without a newly computed mark moves nothing.
        dropSlot = -1;
    }

    // The layer list element.
    public VisualElement LayerListElement()
    {
        return layerList;
    }

    private UIThemeController Theme()
    {
        // Looked up once, including inactive objects, and cached in the public field. It stays
        // null when no controller exists.
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
        return theme;
    }

    // Buttons that show an icon from Resources/Icons/<name>.png (e.g. eye, plus, minus).
    // Falls back to the supplied text on a missing icon.
    private void SetButtonIcon(Button btn, string iconName, string fallbackText = null)
    {
        // Removes any earlier text and glyph first, so a refresh such as the eye toggle never
        // stacks icons. A missing icon logs a warning and uses fallbackText when one is given.
        if (btn == null) return;

        // Clear any prior text + glyph child (so re-syncing doesn't stack icons).
        btn.text = string.Empty;
        // Walks backwards so removing a child does not shift the indexes still to be checked.
        for (int i = btn.childCount - 1; i >= 0; i--)
        {
            if (btn[i].ClassListContains("btn-glyph"))
                btn.RemoveAt(i);
        }

        Texture2D tex = Resources.Load<Texture2D>("Icons/" + iconName);
        if (tex == null)
        {
            Debug.LogWarning("LayersPanel: missing icon Resources/Icons/" + iconName + " - falling back to a text label.");
            if (!string.IsNullOrEmpty(fallbackText)) btn.text = fallbackText;
            return;
        }

        VisualElement glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        // The glyph ignores picking, so presses land on the Button itself.
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.backgroundImage = new StyleBackground(tex);
        btn.Add(glyph);
    }

    private void CancelDrag()
    {
        // Clears the dragging class and, only for an active drag, releases capture. It then resets
        // every drag field and the drop mark. RebuildList, the row's release and capture-loss
        // handlers and a released primary button all end drags here.
        if (dragRow != null)
        {
            dragRow.RemoveFromClassList("layer-row-dragging");
            if (dragging && dragRow.HasPointerCapture(dragPointerId))
                dragRow.ReleasePointer(dragPointerId);
        }

        ClearDropMark();

        dragRow = null;
        dragLayerIndex = -1;
        dragPending = false;
        dragging = false;
        dragPointerId = -1;
    }

    // The one choke point for removing a layer; with a channel link wired, the link
    // removes the color layer.
    public void DeleteLayerAt(int index)
    {
        // The only place the layer-removing calls are made. The remove button and the Delete menu
        // item both go through it.
        if (channelLink != null && channelLink.IsWired()) channelLink.DeleteColorLayer(index);
        else layerManager.RemoveLayer(index);
    }
}
