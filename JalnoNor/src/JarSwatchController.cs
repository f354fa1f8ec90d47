using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// A jar is a bottle of colour. One click puts that colour in the brush, so
/// re-mixing a shade that worked last time is: find the jar, click it, paint.
public class JarSwatchController : MonoBehaviour
{
    public PaintEngine paintEngine;

    public StatusBarController statusBar;

    /// PaintUseLog.Note is called on every Apply.
    public PaintUseLog useLog;

    /// The Personal Library itself. Null is tolerated.
    public PersonalLibrary personalLibrary;

    /// SetOpen(true) is what brings the Personal Library window up.
    public PersonalLibraryWindowController libraryWindow;

    /// "Find Similar Paints" is an Apply followed by SetOpen(true).
    public PaintPickerWindowController realPaints;

    /// "Add To Favorites" is an Apply followed by AddCurrent().
    public ColorFavoritesController colorFavorites;

    /// Live jars, in the order they were put on the bench.
    public List<JarSwatch> jars = new List<JarSwatch>();

    /// SpawnJar refuses a forty-first.
    public const int MaxJars = 40;

    /// Gap left below a UI element a jar is pushed clear of.
    public float uiClearance = 6f;

    /// Overlay children that jars always stay clear of.
    public List<string> pinnedUiNames = new List<string> { "viewport-channel-bar" };

    private bool pinnedHooked;

    /// The overlay a jar floats in. It already exists, so this never builds
    /// one of its own.
    private VisualElement overlay;

    /// Where a jar's menu is parented.
    private VisualElement appRoot;

    /// Where the next jar lands.
    private int spawnIndex;

    /// The jar whose script menu is open, or null. There is at most one.
    private VisualElement openMenu;
    private JarSwatch openMenuJar;

    public const float SpawnLeft = 24f;
    public const float SpawnTop = 24f;
    public const float SpawnStep = 20f;

    /// Jars per column before the next column starts.
    public const int SpawnWrap = 8;

    public int JarCount => jars.Count;

    // ------------------------------------------------------------------
    // Setup
    // ------------------------------------------------------------------

    public void Initialize(UIDocument doc, PaintEngine engine)
    {
        paintEngine = engine;

        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        overlay = doc.rootVisualElement.Q("viewport-overlay");
        // The menu host is the first element carrying the "app" class, or the document root when
        // there is none.
        appRoot = doc.rootVisualElement.Q(null, "app") ?? doc.rootVisualElement;

        if (overlay != null)
        {
            overlay.RegisterCallback<GeometryChangedEvent>(OnOverlayGeometry);
            // The pinned bar may not exist yet at startup, so hooking waits a quarter second.
            overlay.schedule.Execute(HookPinnedUi).ExecuteLater(250);
        }
    }

    public void HookPinnedUi()
    {
        if (pinnedHooked || overlay == null)
        {
            return;
        }

        var anyFound = false;

        for (var i = 0; i < overlay.childCount; i++)
        {
            var child = overlay[i];

            if (child == null || !pinnedUiNames.Contains(child.name))
            {
                continue;
            }

            child.RegisterCallback<GeometryChangedEvent>(_ => ReapplyAll());
            anyFound = true;
        }

        if (!anyFound)
        {
            // No pinned element yet, so this keeps retrying every half second until one shows up;
            // the hook is never registered twice because pinnedHooked is set only on success.
            overlay.schedule.Execute(HookPinnedUi).ExecuteLater(500);
            return;
        }

        // Set only after at least one pinned child is hooked; a later pinned child added after
        // this point is never hooked.
        pinnedHooked = true;
        ReapplyAll();
    }

    private void ReapplyAll()
    {
        var size = OverlaySize();

        // Before the first layout the overlay measures zero or NaN; placing jars then would
        // collapse every one to the corner, so they are left where they were.
        if (size.x < 1f || size.y < 1f)
        {
            return;
        }

        foreach (var jar in jars)
        {
            ApplyNormPosition(jar, size);
        }
    }

    // ------------------------------------------------------------------
    // Position
    // ------------------------------------------------------------------

    /// Every jar is placed back from its stored norms whenever the overlay
    /// changes size.
    private void OnOverlayGeometry(GeometryChangedEvent evt)
    {
        var size = OverlaySize();

        if (size.x < 1f || size.y < 1f)
        {
            return;
        }

        foreach (var jar in jars)
        {
            ApplyNormPosition(jar, size);
        }
    }

    private void ApplyNormPosition(JarSwatch jar, Vector2 size)
    {
        if (jar == null || jar.element == null)
        {
            return;
        }

        // Norms run 0..1 over the room left after the jar's own size, so 0.5 on an 800-wide
        // overlay with a 56-wide jar gives left = 0.5 * 744 = 372.
        var left = Mathf.Clamp01(jar.normX) * Mathf.Max(0f, size.x - JarWidth());
        var top = Mathf.Clamp01(jar.normY) * Mathf.Max(0f, size.y - JarHeight());

        // Only pinned elements push a jar on resize, so a jar is never shoved by transient
        // siblings.
        top = ClearOfUi(left, top, size, pinnedOnly: true);

        jar.element.style.left = left;
        jar.element.style.top = top;
    }

    /// Measured, not declared.
    private Vector2 OverlaySize()
    {
        if (overlay == null)
        {
            return Vector2.zero;
        }

        var r = overlay.contentRect;

        if (float.IsNaN(r.width) || float.IsNaN(r.height))
        {
            return Vector2.zero;
        }

        return new Vector2(r.width, r.height);
    }

    private float JarWidth()
    {
        // The first jar with a real layout gives the size for all; until any jar has been laid out
        // the fallback is used.
        foreach (var jar in jars)
        {
            if (jar.element == null)
            {
                continue;
            }

            var w = jar.element.layout.width;
            if (!float.IsNaN(w) && w > 1f)
            {
                return w;
            }
        }

        // Fallback width before any jar has been measured.
        return 56f;
    }

    private float JarHeight()
    {
        foreach (var jar in jars)
        {
            if (jar.element == null)
            {
                continue;
            }

            var h = jar.element.layout.height;
            if (!float.IsNaN(h) && h > 1f)
            {
                return h;
            }
        }

        // Fallback height before any jar has been measured.
        return 86f;
    }

    public float ClearOfUi(float left, float top, Vector2 size, bool pinnedOnly)
    {
        if (overlay == null)
        {
            return top;
        }

        // Only the top 24 pixels of the jar are tested for overlap, not its full height.
        const float jarH = 24f;

        var jarW = JarWidth();
        var contentLayer = ViewportLayers.ForOverlay(overlay);

        // Moving below one element can land on another, so this repeats up to six times; stacks
        // taller than that stop where they are.
        for (var pass = 0; pass < 6; pass++)
        {
            var moved = false;

            for (var i = 0; i < overlay.childCount; i++)
            {
                var child = overlay[i];

                // The content layer holds the jars themselves, so it is never an obstacle.
                if (child == null || child == contentLayer)
                {
                    continue;
                }

                if (pinnedOnly && !pinnedUiNames.Contains(child.name))
                {
                    continue;
                }

                if (child.resolvedStyle.display == DisplayStyle.None
                    || child.resolvedStyle.visibility == Visibility.Hidden
                    || child.resolvedStyle.opacity < 0.05f)
                {
                    continue;
                }

                if (child.pickingMode == PickingMode.Ignore)
                {
                    continue;
                }

                var rect = child.layout;
                if (float.IsNaN(rect.width) || float.IsNaN(rect.height)
                    || rect.width < 1f || rect.height < 1f)
                {
                    continue;
                }

                // An element covering more than 60% of both axes is treated as background; pushing
                // below it would put the jar off screen.
                if (size.x > 1f && size.y > 1f
                    && rect.width > size.x * 0.6f
                    && rect.height > size.y * 0.6f)
                {
                    continue;
                }

                var overlapsX = left < rect.xMax && left + jarW > rect.xMin;
                var overlapsY = top < rect.yMax && top + jarH > rect.yMin;

                if (overlapsX && overlapsY)
                {
                    // Jars only move down, never sideways; the result is clamped to the overlay
                    // afterward.
                    top = rect.yMax + uiClearance;
                    moved = true;
                }
            }

            if (!moved)
            {
                break;
            }
        }

        if (size.y > 1f)
        {
            // The final clamp keeps the whole jar inside the overlay even if clearance pushed it
            // past the bottom.
            top = Mathf.Min(top, Mathf.Max(0f, size.y - JarHeight()));
        }

        return top;
    }

    // ------------------------------------------------------------------
    // Spawning
    // ------------------------------------------------------------------

    /// null means the jar was not opened. A paint that is already on the
    /// bench comes back as THAT jar rather than a second one.
    public JarSwatch Spawn(PaintEntry entry)
    {
        if (entry == null)
        {
            return null;
        }

        return SpawnJar(JarSwatch.FromEntry(entry));
    }

    /// For the Real Paints page, whose cards carry fields rather than a
    /// PaintEntry.
    public JarSwatch SpawnFromStrings(string brand, string line, string code, string paintName, string hex, Color color)
    {
        var jar = new JarSwatch
        {
            brand = brand ?? "",
            line = line ?? "",
            code = code ?? "",
            paintName = paintName ?? "",
            hex = hex ?? "",
            color = color
        };

        // Brush colours are always opaque, whatever alpha the card carried.
        jar.color.a = 1f;
        return SpawnJar(jar);
    }

    private JarSwatch SpawnJar(JarSwatch jar)
    {
        if (jar == null)
        {
            return null;
        }

        // Duplicates are detected by display name only, so two paints with the same display name
        // count as one jar.
        var existing = Find(jar.DisplayName());

        if (existing != null)
        {
            Flash(existing);
            Say(existing.DisplayName() + " is already on the bench");
            return existing;
        }

        // The duplicate check runs before the limit, so a paint already on the bench is found even
        // when the bench is full.
        if (jars.Count >= MaxJars)
        {
            Say("That is " + MaxJars + " jars - put one away before opening another");
            return null;
        }

        var at = NextSpawnPoint();
        return Place(jar, at.x, at.y, announce: true);
    }

    /// A jar restored at the norms it was left in. It does not announce
    /// itself.
    public JarSwatch AddRestored(string brand, string line, string code, string paintName, string hex, Color color, float normX, float normY)
    {
        if (jars.Count >= MaxJars)
        {
            return null;
        }

        var jar = new JarSwatch
        {
            brand = brand,
            line = line,
            code = code,
            paintName = paintName,
            hex = hex,
            color = color,
            normX = Mathf.Clamp01(normX),
            normY = Mathf.Clamp01(normY)
        };

        var size = OverlaySize();
        var left = jar.normX * Mathf.Max(0f, size.x - JarWidth());
        var top = jar.normY * Mathf.Max(0f, size.y - JarHeight());
        var placed = Place(jar, left, top, announce: false);

        if (placed != null)
        {
            // Restored jars consume a spawn slot so the next new jar does not land on the first
            // restored one.
            spawnIndex++;
        }

        return placed;
    }

    private JarSwatch Place(JarSwatch jar, float left, float top, bool announce)
    {
        if (jar == null || overlay == null)
        {
            return null;
        }

        var element = JarSwatchArt.Build(jar);
        if (element == null)
        {
            return null;
        }

        element.style.left = left;
        element.style.top = top;

        FloatingWindowDrag.Attach(element, jar.lid);

        // Store live pixels into the persisted norms as soon as the jar stops.
        var dragged = jar;

        // Both the release and a lost capture end a drag; without the second, a cancelled drag
        // would leave stale norms.
        jar.lid.RegisterCallback<PointerUpEvent>(_ => SyncOne(dragged));
        jar.lid.RegisterCallback<PointerCaptureOutEvent>(_ => SyncOne(dragged));

        // Grabbing the lid closes a script menu that is still open.
        jar.lid.RegisterCallback<PointerDownEvent>(
            _ => CloseMenu());

        // Click the glass to paint in this paint; alt+click to put the jar
        // away. The caret opens the paint's script menu.
        var jarBinding = jar;
        var artRoot = jar.fill != null ? jar.fill.parent : null;

        if (artRoot != null)
        {
            // Only the left button acts; right-click falls through to the element handler that
            // opens the menu.
            artRoot.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0)
                {
                    return;
                }

                if (evt.altKey)
                {
                    Remove(jarBinding);
                }
                else
                {
                    Apply(jarBinding);
                }

                // Stops the click reaching the lid's drag handler and the right-click handler on
                // the element.
                evt.StopPropagation();
            });
        }

        // It opens the same menu a right-click does.
        if (jar.caret != null)
        {
            var caretButton = jar.caret as Button;
            if (caretButton != null)
            {
                caretButton.clicked += () => ToggleMenu(jarBinding);
            }
        }

        element.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.button != 1)
            {
                return;
            }

            ToggleMenu(jarBinding);
            evt.StopPropagation();
        });

        // The jar must be in the list before SetNormFromPixels, since JarWidth and JarHeight read
        // sizes from the list.
        jars.Add(jar);

        (ViewportLayers.ForOverlay(overlay) ?? overlay).Add(element);
        // Norms are taken from the pixel position, so resizing later keeps the jar at the same
        // relative spot.
        SetNormFromPixels(jar, left, top);

        if (announce)
        {
            Say("Opened " + jar.DisplayName());
        }

        return jar;
    }

    /// Clicking a jar puts its colour in the brush and nothing else.
    public void Apply(JarSwatch jar)
    {
        if (jar == null || paintEngine == null)
        {
            return;
        }

        var color = jar.color;
        // The stored colour is forced opaque for the brush and for the use log.
        color.a = 1f;
        paintEngine.SetBrushColorFromTool(color);

        if (useLog != null)
        {
            useLog.Note(jar.brand, jar.line, jar.code, jar.paintName, jar.hex, color);
        }

        Say(jar.DisplayName());
    }

    public void Remove(JarSwatch jar)
    {
        if (jar == null)
        {
            return;
        }

        // A menu that outlived its jar would dock itself to nothing.
        if (openMenuJar == jar)
        {
            // Closing must come before removal while openMenuJar still identifies this jar.
            CloseMenu();
        }

        if (jar.element != null)
        {
            jar.element.RemoveFromHierarchy();
        }

        jars.Remove(jar);
        Say("Put away " + jar.DisplayName());
    }

    public void ClearAll()
    {
        CloseMenu();

        foreach (var jar in jars)
        {
            if (jar.element != null)
            {
                jar.element.RemoveFromHierarchy();
            }
        }

        jars.Clear();
        // Resetting the index restarts new jars at the first spawn spot.
        spawnIndex = 0;
    }

    public JarSwatch Find(string displayName)
    {
        if (string.IsNullOrEmpty(displayName))
        {
            return null;
        }

        foreach (var jar in jars)
        {
            if (jar.DisplayName() == displayName)
            {
                return jar;
            }
        }

        return null;
    }

    // ------------------------------------------------------------------
    // Position capture
    // ------------------------------------------------------------------

    public void SyncPositions()
    {
        foreach (var jar in jars)
        {
            SyncOne(jar);
        }
    }

    public void SyncOne(JarSwatch jar)
    {
        if (jar == null || jar.element == null)
        {
            return;
        }

        var left = jar.element.layout.x;
        var top = jar.element.layout.y;

        // An element not yet laid out reports NaN; its old norms are kept rather than overwritten.
        if (float.IsNaN(left) || float.IsNaN(top))
        {
            return;
        }

        SetNormFromPixels(jar, left, top);
    }

    private void SetNormFromPixels(JarSwatch jar, float left, float top)
    {
        if (jar == null)
        {
            return;
        }

        var size = OverlaySize();

        if (size.x < 1f || size.y < 1f)
        {
            return;
        }

        // The divisor is floored at 1 so a jar as wide as the overlay does not divide by zero.
        jar.normX = Mathf.Clamp01(left / Mathf.Max(1f, size.x - JarWidth()));
        jar.normY = Mathf.Clamp01(top / Mathf.Max(1f, size.y - JarHeight()));
    }

    // ------------------------------------------------------------------
    // Where the next jar lands
    // ------------------------------------------------------------------

    /// Column-major below SpawnWrap: the jars grow down before a new column
    /// starts, and the spot is pushed clear of any visible overlay sibling
    /// it lands on.
    private Vector2 NextSpawnPoint()
    {
        var row = spawnIndex % SpawnWrap;
        var wrap = spawnIndex / SpawnWrap;
        spawnIndex++;

        // Each column is one jar width plus 10 apart, and each row also steps 7 right so stacked
        // jars stay visible: index 9 is column 1, row 1, left = 24 + 66 + 7 = 97 with the 56
        // fallback.
        var left = SpawnLeft + (wrap * (JarWidth() + 10f)) + (row * 7f);

        // Clearance is found for the column's top spot, then the row offset is added below it, so
        // later rows are not checked against siblings.
        var clear = ClearOfUi(left, SpawnTop, OverlaySize(), pinnedOnly: false);
        var top = clear + (row * SpawnStep);

        var size = OverlaySize();
        if (size.x > 1f)
        {
            left = Mathf.Clamp(left, 0f, Mathf.Max(0f, size.x - JarWidth()));
        }

        if (size.y > 1f)
        {
            top = Mathf.Clamp(top, 0f, Mathf.Max(0f, size.y - JarHeight()));
        }

        return new Vector2(left, top);
    }

    // ------------------------------------------------------------------
    // Feedback and the script menu
    // ------------------------------------------------------------------

    private void Flash(JarSwatch jar)
    {
        if (jar == null || jar.element == null)
        {
            return;
        }

        var element = jar.element;
        element.AddToClassList("jar-swatch-flash");
        // The flash class is removed after 260 ms, so a repeat spawn retriggers it.
        element.schedule.Execute(() => element.RemoveFromClassList("jar-swatch-flash")).ExecuteLater(260);
    }

    /// One menu at a time, toggling on the same jar.
    public void ToggleMenu(JarSwatch jar)
    {
        if (jar == null)
        {
            return;
        }

        // Read before CloseMenu, which clears openMenuJar.
        var wasOpen = openMenuJar == jar;
        CloseMenu();

        if (wasOpen)
        {
            return;
        }

        var menu = JarSwatchMenu.Build(jar, this, personalLibrary, libraryWindow, realPaints, colorFavorites);
        if (menu == null || jar.element == null)
        {
            return;
        }

        var host = appRoot;
        if (host == null)
        {
            host = jar.element.parent;
        }

        if (host == null)
        {
            return;
        }

        host.Add(menu);
        menu.style.display = DisplayStyle.Flex;
        // Anchored to the caret when the jar has one, otherwise to the lid.
        RefWindowMenuPlacer.Detach(menu, jar.element, jar.caret != null ? jar.caret : jar.lid);
        menu.BringToFront();

        openMenu = menu;
        openMenuJar = jar;
        // Points the static hook at this controller so a menu item can close the menu it came
        // from.
        JarSwatchMenu.closeAll = CloseMenu;
    }

    public void CloseMenu()
    {
        if (openMenu != null)
        {
            openMenu.RemoveFromHierarchy();
        }

        openMenu = null;
        openMenuJar = null;
    }

    private void OnDestroy()
    {
        // Clears the hook only if it still belongs to this controller, so a newer owner's hook
        // survives.
        if (JarSwatchMenu.closeAll == CloseMenu)
        {
            JarSwatchMenu.closeAll = null;
        }
    }

    public void Say(string message)
    {
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }

    public void Warn(string message)
    {
        if (statusBar != null)
        {
            statusBar.SetWarning(message);
        }
    }
}
