using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

/// <summary>
/// The view-options popover behind the viewport's down-caret FAB - a single place to dial in
/// how a mesh is displayed. Its rows are built from a <see cref="ViewOptionsRow"/> list and
/// stay in sync with the state they toggle. Uses the view-menu-* styles.
/// </summary>
public class ViewOptionsMenu : MonoBehaviour
{
    [Header("Rows")]
    public ViewportOverlayToggles overlayToggles;  // the grid / axes / wireframe / islands / normals toggles this menu mirrors
    public GuidesFab guidesFab;                    // the guides menu - toggled from here
    public GuidesStore guidesStore;                // for its visible state (the row's on/off tint)
    public SkyboxViewportGuide viewportGuide;      // in-scene viewport guide
    public UIThemeController theme;                // accent colour for a "checked" row
    public NotesController notesController;        // "Show Notes" row - the viewport-notes toggle/visible state

    [Header("Optional bounds overlay")]
    [Tooltip("Visible mesh bounds overlay. Added to the orbit camera when the menu resolves it; leave empty to find it there.")]
    public VisibleBoundsDebugOverlay boundsOverlay;
    public OrbitCamera orbitCamera;
    [Tooltip("Wanted bounds overlay state. Applied when the overlay instance becomes available.")]
    public bool boundsInfoWanted;
    bool boundsPrefApplied;

    [Header("Optional collision-guides overlay")]
    [Tooltip("Orbit-camera collision guides overlay. Added to the orbit camera when the menu resolves it; leave empty to find it there.")]
    public CollisionGuidesOverlay collisionOverlay;
    [Tooltip("Wanted collision guides state. Applied when the overlay instance becomes available.")]
    public bool collisionGuidesWanted;
    bool collisionPrefApplied;

    public float menuWidth = 196f;
    readonly List<ViewOptionsRow> rows = new List<ViewOptionsRow>();
    // Off rows are readable body text, not dim, so the menu is scannable.
    public Color fallbackColor = new Color(0.18039216f, 0.9019608f, 0.7882353f);   // accent fallback when no theme
    public Color offTextColor = new Color(0.78f, 0.8f, 0.84f);
    public Color hoverColor = new Color(1f, 1f, 1f, 0.08f);
    /// <summary>
    /// Transparent until the first Update applies a real accent.
    /// </summary>
    Color appliedAccent = new Color(0, 0, 0, 0);

    VisualElement root;
    Button fab;
    VisualElement popover;
    bool open;

    /// <summary>Build the FAB/popover and wire it. Call it with the viewport document.</summary>
    public void Initialize(UIDocument doc)
    {
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Without a document nothing is built, and Toggle only records the open state.
        if (doc == null || doc.rootVisualElement == null) return;
        root = doc.rootVisualElement;
        fab = root.Q<Button>("view-menu-fab");
        if (fab == null)
        {
            Debug.LogWarning("ViewOptionsMenu: #view-menu-fab not found in the UI document - the view options menu will not open.");
            // With no FAB there is no popover. SetOpen and SyncRows then do nothing.
            return;
        }
        fab.clicked += Toggle;
        fab.style.backgroundImage = StyleKeyword.None;
        fab.style.alignItems = Align.Center;
        fab.style.justifyContent = Justify.Center;
        var caret = new VisualElement { name = "view-menu-caret" };
        // Ignores picking so presses land on the FAB button rather than the caret.
        caret.pickingMode = PickingMode.Ignore;
        caret.style.width = 10f;
        caret.style.height = 6f;
        caret.generateVisualContent += RefWindowGlyphs.DrawMenuCaret;
        fab.Add(caret);
        BuildPopover();

        // TrickleDown lets the root see presses and keys before child elements can stop them.
        // Outside-click and Escape handling therefore still fire over other controls.
        root.RegisterCallback<PointerDownEvent>(HandleRootPointerDown, TrickleDown.TrickleDown);
        root.RegisterCallback<KeyDownEvent>(HandleRootKeyDown, TrickleDown.TrickleDown);
        SetOpen(false);
        SyncRows(true);
    }

    void OnDestroy()
    {
        // Initialize returned before setting root, so nothing was registered.
        if (root == null) return;
        // Unregistering must use the same TrickleDown phase as registering, or the callbacks stay
        // attached.
        root.UnregisterCallback<PointerDownEvent>(HandleRootPointerDown, TrickleDown.TrickleDown);
        root.UnregisterCallback<KeyDownEvent>(HandleRootKeyDown, TrickleDown.TrickleDown);
    }

    void BuildPopover()
    {
        popover = new VisualElement { name = "view-menu-popover" };
        popover.AddToClassList("view-menu-popover");
        popover.style.position = Position.Absolute;
        popover.style.left = 0f;
        popover.style.top = 0f;
        popover.style.width = menuWidth;
        popover.style.flexDirection = FlexDirection.Column;
        popover.style.display = DisplayStyle.None;
        // The popover picks by position, so presses on it register as inside.
        popover.pickingMode = PickingMode.Position;

        // The bounds-info overlay. Default off.
        boundsInfoWanted = UserPreferences.GetVisibleBoundsInfo(fallback: false);
        AddRow("Visible Bounds Info", null, null,
            () => boundsInfoWanted,
            () => SetBoundsInfo(!boundsInfoWanted));
        // AddRow appends, so the last entry is the row just built. Its icon cell hosts the box
        // glyph.
        var boundsRow = rows[rows.Count - 1];
        var boxGlyph = new VisualElement { name = "view-menu-boxglyph" };
        boxGlyph.AddToClassList("view-menu-boxglyph");
        boxGlyph.pickingMode = PickingMode.Ignore;
        boxGlyph.style.position = Position.Absolute;
        boxGlyph.style.left = 2f;
        boxGlyph.style.top = 3f;
        boxGlyph.style.width = 14f;
        boxGlyph.style.height = 12f;
        SetBoxGlyphColor(boxGlyph, offTextColor);
        // The glyph is drawn only by its border. Its colour goes through SetBoxGlyphColor, because
        // style.color does not tint borders.
        boxGlyph.style.borderTopWidth = boxGlyph.style.borderRightWidth = boxGlyph.style.borderBottomWidth = boxGlyph.style.borderLeftWidth = 1.5f;
        boundsRow.icon.Add(boxGlyph);

        // The collision-guides overlay on the orbit camera. Default off.
        collisionGuidesWanted = UserPreferences.GetCollisionGuides(fallback: false);
        AddRow("Show Collision Guides", null, null,
            () => collisionGuidesWanted,
            () => SetCollisionGuides(!collisionGuidesWanted));
        // Same as above: the last entry is the row just added.
        var collisionRow = rows[rows.Count - 1];
        var wireGlyph = new VisualElement { name = "view-menu-wireglyph" };
        wireGlyph.AddToClassList("view-menu-wireglyph");
        wireGlyph.pickingMode = PickingMode.Ignore;
        wireGlyph.style.position = Position.Absolute;
        wireGlyph.style.left = 0; wireGlyph.style.top = 0;
        wireGlyph.style.width = 18; wireGlyph.style.height = 18;
        wireGlyph.style.color = offTextColor;   // repainted per row by PaintRow (currentColor target)
        wireGlyph.generateVisualContent += DrawWireGlyph;
        collisionRow.icon.Add(wireGlyph);

        // The rest of the viewport-display options.
        AddRow("Guides", null, "+", () => guidesStore != null && guidesStore.visible,
            () => { if (guidesFab != null) guidesFab.ToggleGuides(); });
        AddRow("Viewport Guide", "view-menu-icon-vguide", null, () => viewportGuide != null && viewportGuide.visible,
            () => { if (viewportGuide != null) viewportGuide.SetVisible(!viewportGuide.visible); });
        AddRow("Origin Grid", "view-menu-icon-grid", null, () => overlayToggles != null && overlayToggles.IsGridOn(), () => { if (overlayToggles != null) overlayToggles.ToggleGrid(); });
        AddRow("Origin Axes", "view-menu-icon-origin", null, () => overlayToggles != null && overlayToggles.IsAxesOn(), () => { if (overlayToggles != null) overlayToggles.ToggleOrigin(); });
        AddRow("Wireframe", "view-menu-icon-wire", null, () => overlayToggles != null && overlayToggles.IsPlainWireframeOn(), () => { if (overlayToggles != null) overlayToggles.TogglePlainWireframe(); });
        AddRow("Color Wireframe", "view-menu-icon-wire", null, () => overlayToggles != null && overlayToggles.IsColorWireframeOn(), () => { if (overlayToggles != null) overlayToggles.ToggleColorWireframe(); });
        AddRow("UV Islands", "view-menu-icon-islands", null, () => overlayToggles != null && overlayToggles.IsIslandsOn(), () => { if (overlayToggles != null) overlayToggles.ToggleIslands(); });
        AddRow("Normals", null, null, () => overlayToggles != null && overlayToggles.IsNormalsOn(), () => { if (overlayToggles != null) overlayToggles.ToggleNormals(); });
        // Same as above: the last entry is the row just added.
        var normalsRowIcon = rows[rows.Count - 1];
        var normalsGlyph = new VisualElement { name = "view-menu-normalsglyph" };
        normalsGlyph.AddToClassList("view-menu-wireglyph");
        normalsGlyph.pickingMode = PickingMode.Ignore;
        normalsGlyph.style.position = Position.Absolute;
        normalsGlyph.style.left = 0; normalsGlyph.style.top = 0;
        normalsGlyph.style.width = 18; normalsGlyph.style.height = 18;
        normalsGlyph.style.color = offTextColor;   // repainted per row by PaintRow (currentColor target)
        normalsGlyph.generateVisualContent += DrawNormalsGlyph;
        normalsRowIcon.icon.Add(normalsGlyph);

        AddDivider();
        // NOTES: the viewport-notes toggle.
        AddRow("Show Notes", "view-menu-icon-notes", null, () => notesController != null && notesController.IsActive,
            () => { if (notesController != null) notesController.ToggleFromMenu(); });
        // Same as above: the last entry is the row just added.
        var notesRow = rows[rows.Count - 1];
        VisualElement notesGlyph = NoteGlyphs.Note(18f, offTextColor, false);
        notesGlyph.pickingMode = PickingMode.Ignore;
        notesRow.icon.Add(notesGlyph);

        // Added last and brought to front so it draws over the rest of the viewport UI.
        root.Add(popover);
        popover.BringToFront();
    }

    /// <summary>Align the popover's top-right corner with the FAB's bottom-right corner, and keep it on screen.</summary>
    void Place()
    {
        if (popover == null || fab == null || root == null) return;
        Rect panel = root.worldBound, fabRect = fab.worldBound;
        // A FAB width of 1px or less means layout hasn't run yet. Placing now would pin the
        // popover to a zero rect, so this bails and relies on the scheduled retry in SetOpen.
        if (fabRect.width <= 1f) return;            // not laid out yet - SetOpen reschedules once it is
        // Falls back from resolvedStyle to layout to menuWidth, because the display:None popover
        // may not be sized on the first open.
        float popW = popover.resolvedStyle.width > 1 ? popover.resolvedStyle.width : popover.layout.width;
        if (popW <= 1f) popW = menuWidth;
        // Height has no fallback. While it is unknown (1px or less), the bottom clamp is skipped.
        float popH = popover.resolvedStyle.height > 1 ? popover.resolvedStyle.height : popover.layout.height;
        // Right edges line up and the top sits 4px under the FAB. For example, a FAB with xMax 500
        // and yMax 40 and a 196-wide popover gives left 304 and top 44.
        float left = fabRect.xMax - popW, top = fabRect.yMax + 4f;     // right edges line up; just under the FAB
        // The bottom is clamped before the top, so a popover taller than the panel ends up pinned
        // to the panel top.
        if (popH > 1 && top + popH > panel.yMax) top = panel.yMax - popH;
        if (top < panel.yMin) top = panel.yMin;
        // The right edge is clamped before the left, so when the popover is wider than the panel,
        // the left edge wins.
        if (left + popW > panel.xMax) left = panel.xMax - popW;       // keep on-screen
        if (left < panel.xMin) left = panel.xMin;
        // Style left/top are local to root, but the rects were computed in world space.
        Vector2 p = root.WorldToLocal(new Vector2(left, top));
        popover.style.left = p.x;
        popover.style.top = p.y;
    }
    /// <param name="iconClass">an icon style containing a centred background image (same centring as the FAB),
    ///     or nothing for a letter/caret <paramref name="glyph"/>.</param>
    void AddRow(string name, string iconClass, string glyph, System.Func<bool> isOn, System.Action toggle)
    {
        var row = new ViewOptionsRow();
        row.isOn = isOn;
        row.toggle = toggle;

        row.button = new Button();
        // Empty text. The check, icon and label children do the drawing.
        row.button.text = "";                                              // parts are drawn from styled elements
        row.button.AddToClassList("view-menu-item");
        row.button.style.flexDirection = FlexDirection.Row;
        row.button.style.alignItems = Align.Center;
        row.button.style.height = 28f;

        row.check = new Label("");                                         // the check area
        row.check.AddToClassList("view-menu-check");
        row.check.style.width = 16f;
        row.check.style.flexShrink = 0f;                                   // stays the check cell's fixed width
        // The check cell is hidden on every row, and PaintRow always clears its text.
        row.check.style.display = DisplayStyle.None;
        row.button.Add(row.check);

        row.icon = new VisualElement();
        row.icon.AddToClassList("view-menu-icon");
        row.icon.style.width = 18f;
        row.icon.style.height = 18f;
        row.icon.style.flexShrink = 0f;                                   // stays the icon cell's fixed width
        row.icon.style.marginRight = 9f;
        row.icon.style.marginLeft = 4f;
        if (!string.IsNullOrEmpty(iconClass)) row.icon.AddToClassList(iconClass);
        if (!string.IsNullOrEmpty(glyph))
        {                                             // a letter / caret drawn over the row art
            var g = new Label(glyph);
            g.AddToClassList("view-menu-glyph");
            row.icon.Add(g);
        }
        row.button.Add(row.icon);

        row.label = new Label(name);
        row.label.AddToClassList("view-menu-label");
        row.label.style.flexGrow = 1f;
        row.label.style.color = offTextColor;
        row.label.style.fontSize = 12f;
        row.label.style.minWidth = 100f;   // keep the longest labels unwrapped
        row.label.style.flexShrink = 0f;   // never squeeze a label
        row.label.style.unityTextAlign = TextAnchor.MiddleLeft;
        row.label.style.display = DisplayStyle.Flex;
        row.label.style.visibility = Visibility.Visible;
        row.button.Add(row.label);

        var captured = row;
        row.button.style.backgroundColor = new Color(0, 0, 0, 0);
        // Uses the captured row so each lambda repaints its own button.
        row.button.RegisterCallback<PointerEnterEvent>(_ => captured.button.style.backgroundColor = hoverColor,
                                                       TrickleDown.NoTrickleDown);
        row.button.RegisterCallback<PointerLeaveEvent>(_ => captured.button.style.backgroundColor = new Color(0, 0, 0, 0),
                                                       TrickleDown.NoTrickleDown);
        row.button.clicked += () => Activate(captured);

        popover.Add(row.button);
        rows.Add(row);
    }

    /// <summary>1px separator div, matching the templates' `.view-menu-divider`.</summary>
    void AddDivider()
    {
        var divider = new VisualElement { name = "view-menu-divider" };
        divider.pickingMode = PickingMode.Ignore;
        divider.style.height = 1;
        divider.style.marginTop = 4;
        divider.style.marginBottom = 4;
        divider.style.marginLeft = 8;
        divider.style.marginRight = 8;
        divider.style.backgroundColor = new Color(1f, 1f, 1f, 0.10f);
        popover.Add(divider);
    }

    /// <summary>Toggle open / closed.</summary>
    public void Toggle()
    {
        SetOpen(!open);
    }

    /// <summary>Close the menu. Called by the pane-switch tabs so the menu doesn't
    /// linger as a stranded popover when you flip to the Settings view.</summary>
    public void Close()
    {
        SetOpen(false);
    }

    /// <summary>True while the popover is showing.</summary>
    public bool IsOpen() => open;

    void SetOpen(bool on)
    {
        open = on;
        if (popover != null)
        {
            popover.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (on)
            {
                // Brought to front again on every open in case other elements were added to root
                // since.
                popover.BringToFront();
                // Already-allocated size lets us position it immediately; re-sync state as well.
                SyncRows(true);
                Place();
                // Runs Place again on the next scheduler tick, after layout has sized the FAB and
                // the popover. The immediate call above may have bailed or used stale sizes.
                popover.schedule.Execute(Place);                 // and once the FAB has settled
            }
        }
        SyncFab();
    }

    /// <summary>Run a row's toggle, then refresh this frame - the rows redraw the overlay's
    /// actual current state, so the check can't drift out of sync with it.</summary>
    void Activate(ViewOptionsRow row)
    {
        // The toggle runs first and the rows are repainted right after from the probes, so a check
        // can't show a state the toggle didn't reach.
        if (row != null && row.toggle != null) row.toggle();
        SyncRows(true);
    }

    /// <summary>Click outside the popover and the FAB closes the menu (the FAB still toggles itself).</summary>
    void HandleRootPointerDown(PointerDownEvent evt)
    {
        if (!open) return;
        var target = evt.target as VisualElement;
        // The target's parent chain is walked, so presses on a row's label or icon count as inside
        // the popover.
        if (target != null && (IsInside(target, popover) || IsInside(target, fab))) return;
        SetOpen(false);
    }

    void HandleRootKeyDown(KeyDownEvent evt)
    {
        if (!open) return;
        if (evt.keyCode != KeyCode.Escape) return;
        SetOpen(false);
        // Stops Escape here so other handlers don't also act on the key that closed the menu.
        evt.StopPropagation();
    }

    /// <summary>Click outside the popover and the FAB closes the menu (Input System path,
    /// hit-tested in panel space).</summary>
    void CloseOnOutsidePress()
    {
        if (!open || root == null || root.panel == null) return;
        // Any of left, right or middle press dismisses the menu.
        bool pressed = PointerInput.WasPressedThisFrame() || PointerInput.RightWasPressedThisFrame() || PointerInput.MiddleWasPressedThisFrame();
        if (!pressed) return;

        Vector2 mouse = PointerInput.Position();
        // Input System positions have a bottom-left origin, while ScreenToPanel expects a top-left
        // one, so y is flipped first. For example, mouse.y 100 on a 1080-high screen becomes 980.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(mouse.x, Screen.height - mouse.y));   // screen -> panel space (top-left origin)
        // This is a rect-only hit test on the popover's world bounds.
        if (popover != null && popover.worldBound.Contains(panelPos)) return;            // a click inside the popover (a row) leaves the menu alone
        // The FAB toggles itself; closing here too would fight that toggle.
        if (fab != null && fab.worldBound.Contains(panelPos)) return;           // the FAB toggles itself - dismissing here too would fight it
        SetOpen(false);
    }

    bool IsInside(VisualElement el, VisualElement container)
    {
        if (container == null) return false;
        while (el != null) { if (el == container) return true; el = el.parent; }
        return false;
    }

    void Update()
    {
        CloseOnOutsidePress();
        // The saved preference is pushed to the overlay only once, on the first frame it can be
        // resolved. ResolveBoundsOverlay may add the component to the orbit camera.
        if (!boundsPrefApplied && ResolveBoundsOverlay() != null)
        {
            boundsPrefApplied = true;
            boundsOverlay.showBox = boundsInfoWanted;
        }
        // Same one-shot apply as the bounds overlay, for the collision guides.
        if (!collisionPrefApplied && ResolveCollisionOverlay() != null)
        {
            collisionPrefApplied = true;
            collisionOverlay.SetShow(collisionGuidesWanted);
        }
        Color accent = CurrentAccent();
        // appliedAccent starts fully transparent, so the first Update almost always sees a change
        // and forces a full repaint of the FAB and rows.
        bool accentChanged = accent != appliedAccent;
        if (accentChanged)
        {
            appliedAccent = accent;
            SyncFab();
        }
        // Runs every frame. Rows repaint only when their isOn result changes, unless the accent
        // changed, in which case every row is forced.
        SyncRows(accentChanged);
    }

    public void SetBoundsInfo(bool on)
    {
        boundsInfoWanted = on;
        UserPreferences.SaveVisibleBoundsInfo(on);
        VisibleBoundsDebugOverlay overlay = ResolveBoundsOverlay();
        if (overlay != null)
        {
            overlay.showBox = on;
            // Marks the preference as applied so Update does not push boundsInfoWanted again.
            boundsPrefApplied = true;                // the overlay already has its settled state
        }
    }

    public void SetCollisionGuides(bool on)
    {
        collisionGuidesWanted = on;
        UserPreferences.SaveCollisionGuides(on);
        CollisionGuidesOverlay overlay = ResolveCollisionOverlay();
        if (overlay != null)
        {
            overlay.SetShow(on);
            // Marks the preference as applied so Update does not push collisionGuidesWanted again.
            collisionPrefApplied = true;             // the overlay already has its settled state
        }
    }

    public CollisionGuidesOverlay ResolveCollisionOverlay()
    {
        if (collisionOverlay != null) return collisionOverlay;
        // The orbit camera is looked up once and cached. With no orbit camera this returns null
        // and the wanted state stays pending.
        if (orbitCamera == null) orbitCamera = FindFirstObjectByType<OrbitCamera>();
        if (orbitCamera == null) return null;
        collisionOverlay = orbitCamera.GetComponent<CollisionGuidesOverlay>();
        // Adds the overlay when the camera lacks one, so resolving it can create a component.
        if (collisionOverlay == null)
            collisionOverlay = orbitCamera.gameObject.AddComponent<CollisionGuidesOverlay>();
        return collisionOverlay;
    }

    /// <summary>A small "blueprint wireframe" glyph - an outlined square with a centre cross and one diagonal.
    /// Hung on the "Collision Guides" row entry.</summary>
    static void DrawWireGlyph(MeshGenerationContext ctx)
    {
        var p = ctx.painter2D;
        p.strokeColor = ctx.visualElement.resolvedStyle.color;   // currentColor - set by PaintRow
        p.lineWidth = 1.3f;
        p.lineJoin = LineJoin.Miter;
        // Coordinates fit the 18x18 icon cell with a 3px inset.
        p.BeginPath(); p.MoveTo(new Vector2(3, 3)); p.LineTo(new Vector2(15, 3)); p.LineTo(new Vector2(15, 15)); p.LineTo(new Vector2(3, 15)); p.ClosePath(); p.Stroke();
        p.BeginPath(); p.MoveTo(new Vector2(9, 3)); p.LineTo(new Vector2(9, 15));
        p.MoveTo(new Vector2(3, 9)); p.LineTo(new Vector2(15, 9));
        p.MoveTo(new Vector2(3, 15)); p.LineTo(new Vector2(15, 3)); p.Stroke();
    }

    /// <summary>Geometric glyph for the <b>Normals</b> viewport-display row: a flat "face" bar with
    /// three short tick-strokes lifted upward (with rounded tips) — the standard
    /// "normals visualised" motif.</summary>
    static void DrawNormalsGlyph(MeshGenerationContext ctx)
    {
        var p = ctx.painter2D;
        p.strokeColor = ctx.visualElement.resolvedStyle.color;   // currentColor - set by PaintRow
        p.lineWidth = 1.3f;
        p.lineCap = LineCap.Round;                               // gives each tick a soft tip
        p.BeginPath();
        p.MoveTo(new Vector2(2, 15)); p.LineTo(new Vector2(16, 15));          // base bar
        p.MoveTo(new Vector2(4, 15)); p.LineTo(new Vector2(4, 7));            // tick 1
        p.MoveTo(new Vector2(9, 15)); p.LineTo(new Vector2(12, 4));           // tick 2 (middle, angled)
        // The ticks rise from the base bar at y 15, where lower y is higher on screen.
        p.MoveTo(new Vector2(14, 15)); p.LineTo(new Vector2(14, 7));          // tick 3
        p.Stroke();
    }

    /// <summary>The bounds overlay: the linked one, else the orbit camera's, added there if missing.</summary>
    public VisibleBoundsDebugOverlay ResolveBoundsOverlay()
    {
        if (boundsOverlay != null) return boundsOverlay;
        if (orbitCamera == null) orbitCamera = FindFirstObjectByType<OrbitCamera>();
        if (orbitCamera == null) return null;

        // Adds the overlay when the camera lacks one, so resolving it can create a component.
        boundsOverlay = orbitCamera.GetComponent<VisibleBoundsDebugOverlay>();
        if (boundsOverlay == null)
            boundsOverlay = orbitCamera.gameObject.AddComponent<VisibleBoundsDebugOverlay>();
        return boundsOverlay;
    }

    static void SetBoxGlyphColor(VisualElement box, Color c)
    {
        box.style.borderTopColor = box.style.borderRightColor = box.style.borderBottomColor = box.style.borderLeftColor = c;
    }

    Color CurrentAccent()
    {
        return theme != null ? theme.GetAccentVivid() : fallbackColor;
    }

    /// <summary>Reconcile every row's on/off visuals (check tint, icon tint, label colour) with
    /// its <see cref="ViewOptionsRow.isOn"/> probe - the single place that keeps the menu in sync.</summary>
    void SyncRows(bool force)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            ViewOptionsRow row = rows[i];
            // A row without an isOn probe reads as off.
            bool on = row.isOn != null && row.isOn();
            // Skips rows already painted with the same on state. A row that has never been painted
            // is always painted once.
            if (!force && row.synced && row.syncedOn == on) continue;
            row.synced = true;
            row.syncedOn = on;
            PaintRow(row, on);
        }
    }

    void PaintRow(ViewOptionsRow row, bool on)
    {
        Color accent = CurrentAccent();
        // Box glyphs take the row's colour on their border.
        for (int i = 0; i < row.icon.childCount; i++)
        {
            VisualElement c = row.icon[i];
            if (c.ClassListContains("view-menu-boxglyph"))
                SetBoxGlyphColor(c, on ? accent : offTextColor);
        }
        row.check.text = "";
        row.label.style.color = on ? accent : offTextColor;
        // This colour is reused for the wireframe and normals glyphs below.
        Color ocol = on ? accent : offTextColor;
        if (on)
        {
            row.check.AddToClassList("accent-fg");
            row.check.style.color = accent;
            row.icon.AddToClassList("accent-vivid-image");
            row.icon.style.unityBackgroundImageTintColor = accent;
            // Every icon child takes the accent as its text colour. Box glyphs were recoloured
            // above through their borders.
            for (var ci = 0; ci < row.icon.childCount; ci++) { row.icon[ci].AddToClassList("accent-fg"); row.icon[ci].style.color = accent; }
        }
        else
        {
            row.check.RemoveFromClassList("accent-fg");
            row.check.style.color = StyleKeyword.Null;
            row.icon.RemoveFromClassList("accent-vivid-image");
            row.icon.style.unityBackgroundImageTintColor = StyleKeyword.Null;
            for (var ci = 0; ci < row.icon.childCount; ci++) { row.icon[ci].RemoveFromClassList("accent-fg"); row.icon[ci].style.color = StyleKeyword.Null; }
        }
        // Wireframe / normals child: the color is SET on the element, since its painter
        // strokes with the element's resolved colour.
        for (var ci = 0; ci < row.icon.childCount; ci++)
        {
            VisualElement c = row.icon[ci];
            if (!c.ClassListContains("view-menu-wireglyph")) continue;
            c.style.color = ocol;
            c.MarkDirtyRepaint();
        }
    }

    void SyncFab()
    {
        if (fab == null) return;
        // The theme is looked up again lazily because it may not exist when Initialize runs.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);   // may only exist later
        if (open)
        {
            var accent = CurrentAccent();
            fab.AddToClassList("accent-vivid-image");
            fab.style.unityBackgroundImageTintColor = accent;
            fab.AddToClassList("accent-vivid-border");
            // The open state adds a 1px accent border. On close these inline widths and colours
            // are reset to Null, which falls back to the stylesheet.
            fab.style.borderTopWidth = fab.style.borderRightWidth = fab.style.borderBottomWidth = fab.style.borderLeftWidth = 1f;
            if (theme != null) theme.SetBorderColor(fab, accent);
        }
        else
        {
            fab.RemoveFromClassList("accent-vivid-image");
            fab.RemoveFromClassList("accent-vivid-border");
            fab.style.unityBackgroundImageTintColor = StyleKeyword.Null;            // back to the stylesheet's off white
            fab.style.borderTopWidth = fab.style.borderRightWidth = fab.style.borderBottomWidth = fab.style.borderLeftWidth = StyleKeyword.Null;
            fab.style.borderTopColor = fab.style.borderRightColor = fab.style.borderBottomColor = fab.style.borderLeftColor = StyleKeyword.Null;
        }
    }
}
