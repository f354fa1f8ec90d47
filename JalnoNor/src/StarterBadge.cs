using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// STARTING POINT. A small badge that names the kind of project that is open: a Polytoria
/// avatar, a Roblox R6, R15 or Dynamic Head avatar, a Skybox, a Panorama, a PhotoMesh, a
/// LightMesh, a Terrain, a Leaf, a Crater, a Planet, an Ornament or a Roller.
///
/// Press it and the editor opens that kind's settings. An avatar opens the avatar window with
/// that kind's tab; a tool-backed kind first brings its tool into focus and then opens the
/// tool's settings panel; a Skybox or a Panorama opens the settings window that belongs to it.
/// Pressing the badge again while those settings are showing closes them.
///
/// For the dock kinds (Terrain, LightMesh, PhotoMesh, Polytoria) the badge stays hidden while
/// dockOwnsTools is set, because the tool's own dock stands for it.
///
/// The badge also hides while the Textures window or the New Project panel is open, so it never
/// stacks on top of them.
///
/// The badge is overlay UI over the viewport. It is centered horizontally, sits on the undo
/// button's row when that row lies inside the viewport (otherwise a little above the viewport's
/// bottom edge), and climbs above any visible element listed in avoidNames or avoidClasses.
/// </summary>
public class StarterBadge : MonoBehaviour
{
    public PolytoriaAvatarController polytoriaAvatar;
    public RobloxAvatarController robloxAvatar;
    public RobloxR15AvatarController r15Avatar;
    public RobloxDynamicHeadController dynamicHead;
    public SkyboxController skybox;
    public SkyboxControlsPanel skyboxControls;
    public JalnoNor.SpherePainter.SphericalPainterController spherical;
    public JalnoNor.SpherePainter.PanoramaToolsPanel panoramaTools;
    public PhotoMeshSettingsPanel photoMeshSettings;
    public PhotoMeshTool photoMeshTool;
    public LightMeshTool lightMeshTool;
    public TerrainBuilderTool terrainTool;
    public JalnoNor.Leaf.LeafController leaf;
    public CraterController crater;
    public CraterTool craterTool;
    public JalnoNor.Planet.PlanetController planet;
    public JalnoNor.Ornament.OrnamentController ornament;
    public JalnoNor.Roller.RollerController roller;
    public ToolsPanel toolsPanel;
    public ModeController modeController;
    public StarterAvatarWindow avatarWindow;
    public PolytoriaTool polytoriaTool;
    public StatusBarController statusBar;
    public UIThemeController theme;

    [Tooltip("The caption above the starter's name.")]
    public string caption = "STARTING POINT";
    [Min(120f)] public float badgeWidth = 240f;
    [Min(30f)] public float badgeHeight = 42f;
    [Min(0f)] public float stackGap = 6f;
    [Min(0f)] public float bottomInset = 34f;
    [Min(0.5f)] public float resolveRetrySeconds = 1f;
    [Tooltip(
        "PhotoMesh/LightMesh/Terrain/Polytoria: the tool's own dock stands for the badge, so the " +
        "badge stays hidden for these kinds while this is on.")]
    public bool dockOwnsTools = true;

    /// <summary>
    /// Things that must stay plainly visible: the mini bars and settings buttons, and the
    /// animation transport. The badge climbs above them so clicks reach the control.
    /// </summary>
    public string[] avoidNames = new[]
    {
        "lightmesh-mini-bar", "photomesh-mini-bar", "grass-settings-btn",
        "skybox-settings-btn", "panorama-tools-btn"
    };
    public string[] avoidClasses = new[] { "anim-transport" };

    private float lastResolve = -10f;

    private VisualElement appRoot;
    private VisualElement viewport;
    private VisualElement texturesWindow;
    private VisualElement newProjectPanel;
    private VisualElement undoBtn;

    private Button badge;
    private Label captionLabel;
    private Label titleLabel;

    public StarterBadgeKind kind;
    private bool hovered;
    public bool lit;
    public bool shown;

    public void Initialize(UIDocument doc)
    {
        // Without a live root the badge is never built, and Update and Paint do nothing.
        if (doc == null || doc.rootVisualElement == null) return;

        var root = doc.rootVisualElement;
        // When no element carries the "app" class, the document root holds the badge and is the
        // space all positions are worked out in.
        appRoot = root.Q<VisualElement>(null, "app") ?? root;
        viewport = root.Q<VisualElement>("viewport-overlay");
        texturesWindow = root.Q<VisualElement>("textures-window");
        newProjectPanel = root.Q<VisualElement>("newproject-panel");
        undoBtn = root.Q<VisualElement>("undo-btn");

        Resolve();
        BuildBadge();
        // Resolve runs before the badge is built, so the plugins' open buttons are already
        // suppressed when the badge first shows.
        appRoot.Add(badge);
    }

    /// <summary>Finds whatever the scene uses and registers with it.</summary>
    public void Resolve()
    {
        // The time is noted before the lookups, so the next retry is timed from the start of this
        // one.
        lastResolve = Time.unscaledTime;

        // Inactive objects are included in the search, so a panel that is switched off is
        // still found; it is left as it is.
        if (polytoriaAvatar == null) polytoriaAvatar = FindObjectOfType<PolytoriaAvatarController>(true);
        if (robloxAvatar == null) robloxAvatar = FindObjectOfType<RobloxAvatarController>(true);
        if (r15Avatar == null) r15Avatar = FindObjectOfType<RobloxR15AvatarController>(true);
        if (dynamicHead == null) dynamicHead = FindObjectOfType<RobloxDynamicHeadController>(true);
        if (skybox == null) skybox = FindObjectOfType<SkyboxController>(true);
        if (skyboxControls == null) skyboxControls = FindObjectOfType<SkyboxControlsPanel>(true);
        if (spherical == null) spherical = FindObjectOfType<JalnoNor.SpherePainter.SphericalPainterController>(true);
        if (panoramaTools == null) panoramaTools = FindObjectOfType<JalnoNor.SpherePainter.PanoramaToolsPanel>(true);
        if (photoMeshSettings == null) photoMeshSettings = FindObjectOfType<PhotoMeshSettingsPanel>(true);
        if (photoMeshTool == null) photoMeshTool = FindObjectOfType<PhotoMeshTool>(true);
        if (lightMeshTool == null) lightMeshTool = FindObjectOfType<LightMeshTool>(true);
        if (terrainTool == null) terrainTool = FindObjectOfType<TerrainBuilderTool>(true);
        if (leaf == null) leaf = FindObjectOfType<JalnoNor.Leaf.LeafController>(true);
        if (crater == null) crater = FindObjectOfType<CraterController>(true);
        if (craterTool == null) craterTool = FindObjectOfType<CraterTool>(true);
        if (planet == null) planet = FindObjectOfType<JalnoNor.Planet.PlanetController>(true);
        if (ornament == null) ornament = FindObjectOfType<JalnoNor.Ornament.OrnamentController>(true);
        if (roller == null) roller = FindObjectOfType<JalnoNor.Roller.RollerController>(true);
        if (toolsPanel == null) toolsPanel = FindObjectOfType<ToolsPanel>(true);
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        if (avatarWindow == null) avatarWindow = FindObjectOfType<StarterAvatarWindow>(true);
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // The badge is the way in, so the plugins' own open buttons are suppressed.
        if (skyboxControls != null) skyboxControls.suppressOpenButton = true;
        if (panoramaTools != null) panoramaTools.suppressOpenButton = true;
    }

    private bool MissingSomething()
    {
        // Leaf, Crater, Planet, Ornament, Roller, statusBar, theme and craterTool are left out, so
        // their absence alone never sets off the retry.
        return polytoriaAvatar == null || robloxAvatar == null || r15Avatar == null
            || dynamicHead == null || skybox == null || skyboxControls == null
            || spherical == null || panoramaTools == null || photoMeshSettings == null
            || photoMeshTool == null || lightMeshTool == null || terrainTool == null
            || toolsPanel == null || modeController == null || avatarWindow == null;
    }

    private void BuildBadge()
    {
        badge = new Button(Press);
        badge.name = "starter-badge";
        badge.text = string.Empty;
        badge.style.position = Position.Absolute;
        badge.style.width = badgeWidth;
        badge.style.height = badgeHeight;
        badge.style.flexDirection = FlexDirection.Column;
        badge.style.justifyContent = Justify.Center;
        badge.style.alignItems = Align.Center;
        badge.style.paddingLeft = 10;
        badge.style.paddingRight = 10;
        badge.style.paddingTop = 2;
        badge.style.paddingBottom = 2;
        badge.style.marginLeft = 0;
        badge.style.marginRight = 0;
        badge.style.marginTop = 0;
        badge.style.marginBottom = 0;
        badge.style.backgroundColor = new Color(0.08627451f, 0.101960786f, 0.12941177f, 0.88f);
        badge.style.borderTopWidth = 1;
        badge.style.borderRightWidth = 1;
        badge.style.borderBottomWidth = 1;
        badge.style.borderLeftWidth = 1;
        badge.style.borderTopLeftRadius = 8;
        badge.style.borderTopRightRadius = 8;
        badge.style.borderBottomLeftRadius = 8;
        badge.style.borderBottomRightRadius = 8;
        badge.style.display = DisplayStyle.None;

        captionLabel = new Label(caption);
        captionLabel.pickingMode = PickingMode.Ignore;
        captionLabel.style.fontSize = 9;
        captionLabel.style.letterSpacing = 1.5f;
        captionLabel.style.color = new Color(1f, 1f, 1f, 0.5f);
        captionLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        captionLabel.style.marginTop = 0;
        captionLabel.style.marginBottom = 0;
        captionLabel.style.paddingTop = 0;
        captionLabel.style.paddingBottom = 0;
        badge.Add(captionLabel);

        titleLabel = new Label("");
        titleLabel.pickingMode = PickingMode.Ignore;
        titleLabel.style.fontSize = 12;
        titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        titleLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        titleLabel.style.marginTop = 0;
        titleLabel.style.marginBottom = 0;
        titleLabel.style.paddingTop = 0;
        titleLabel.style.paddingBottom = 0;
        badge.Add(titleLabel);

        badge.RegisterCallback<PointerEnterEvent>(_ => { hovered = true; Paint(); });
        badge.RegisterCallback<PointerLeaveEvent>(_ => { hovered = false; Paint(); });
        badge.RegisterCallback<PointerCaptureOutEvent>(_ => { hovered = false; Paint(); });

        Paint();
    }

    // ------------------------------------------------------------------ detection ---

    public StarterBadgeKind DetectKind()
    {
        // The skybox check comes first: a skybox project can also report the spherical
        // plugin as loaded, and the tracked skybox is the one that says a skybox is in use.
        if (skybox != null && skybox.IsSkyboxLoaded())
            return StarterBadgeKind.Skybox;

        // A Panorama is checked right after Skybox, before any avatar or mesh kind.
        if (spherical != null && spherical.IsSphericalLoaded())
            return StarterBadgeKind.Panorama;

        // Avatars are checked before the mesh starters, so the badge never names a mesh
        // kind for a scene that is really an avatar.
        if (r15Avatar != null && r15Avatar.IsR15AvatarLoaded())
            return StarterBadgeKind.RobloxR15;
        if (robloxAvatar != null && robloxAvatar.IsRobloxAvatarLoaded())
            return StarterBadgeKind.RobloxR6;
        if (dynamicHead != null && dynamicHead.IsDynamicHeadLoaded())
            return StarterBadgeKind.DynamicHead;
        if (polytoriaAvatar != null && polytoriaAvatar.IsPolytoriaAvatarLoaded())
            return StarterBadgeKind.Polytoria;

        // Leaf, Planet, Ornament, Roller and Crater scenes are their own kinds.
        if (leaf != null && leaf.IsLeafLoaded())
            return StarterBadgeKind.Leaf;
        if (planet != null && planet.IsPlanetLoaded())
            return StarterBadgeKind.Planet;
        if (ornament != null && ornament.IsOrnamentLoaded())
            return StarterBadgeKind.Ornament;
        if (roller != null && roller.IsRollerLoaded())
            return StarterBadgeKind.Roller;
        if (crater != null && crater.IsCraterLoaded())
            return StarterBadgeKind.Crater;

        // Terrain comes ahead of LightMesh and PhotoMesh, so a scene that reports more than one of
        // them is named Terrain.
        if (terrainTool != null && terrainTool.HasTerrain())
            return StarterBadgeKind.Terrain;

        // A LightMesh is a heightmap mesh; it is checked before the PhotoMesh.
        if (lightMeshTool != null && lightMeshTool.builder != null && lightMeshTool.builder.HasHeightmapMesh())
            return StarterBadgeKind.LightMesh;

        if (photoMeshSettings != null && photoMeshSettings.HasPhotoMesh())
            return StarterBadgeKind.PhotoMesh;

        // None hides the badge and leaves Press doing nothing.
        return StarterBadgeKind.None;
    }

    public static string DisplayName(StarterBadgeKind k)
    {
        switch (k)
        {
            case StarterBadgeKind.Polytoria: return "Polytoria";
            case StarterBadgeKind.RobloxR6: return "Roblox R6";
            case StarterBadgeKind.RobloxR15: return "Roblox R15";
            case StarterBadgeKind.DynamicHead: return "Dynamic Head";
            case StarterBadgeKind.Skybox: return "Skybox";
            case StarterBadgeKind.Panorama: return "Panorama";
            case StarterBadgeKind.PhotoMesh: return "PhotoMesh";
            case StarterBadgeKind.LightMesh: return "LightMesh";
            case StarterBadgeKind.Terrain: return "Terrain";
            case StarterBadgeKind.Leaf: return "Leaf";
            case StarterBadgeKind.Crater: return "Crater";
            case StarterBadgeKind.Planet: return "Planet";
            case StarterBadgeKind.Ornament: return "Ornament";
            case StarterBadgeKind.Roller: return "Roller";
            // None has no name, which leaves the caption reading only " Settings" while the badge
            // stays hidden.
            default: return "";
        }
    }

    /// <summary>Kinds whose tool dock stands for the badge.</summary>
    public static bool IsDockKind(StarterBadgeKind k)
    {
        return k == StarterBadgeKind.Terrain || k == StarterBadgeKind.LightMesh
            || k == StarterBadgeKind.PhotoMesh || k == StarterBadgeKind.Polytoria;
    }

    /// <summary>Whether the badge has a settings window of its own to open and close.</summary>
    public static bool OpensWindow(StarterBadgeKind k)
    {
        // Leaf, Roller, Skybox, Panorama and the three Roblox kinds count as window kinds; Crater,
        // Planet and Ornament are tool-backed even though they have an options panel.
        return k != StarterBadgeKind.PhotoMesh && k != StarterBadgeKind.LightMesh
            && k != StarterBadgeKind.Terrain
            && k != StarterBadgeKind.Crater && k != StarterBadgeKind.Planet
            && k != StarterBadgeKind.Ornament
            && k != StarterBadgeKind.Polytoria
            && k != StarterBadgeKind.None;
    }

    // ------------------------------------------------------------------ lifecycle ---

    private void Update()
    {
        if (badge == null) return;
        // Missing references are searched for again, but no more often than every
        // resolveRetrySeconds, because the scene-wide lookups are costly to run each frame.
        if (MissingSomething() && Time.unscaledTime - lastResolve >= resolveRetrySeconds)
            Resolve();

        var detected = DetectKind();
        // Caption text and tooltip are rebuilt only when the kind changes, not on every frame.
        if (detected != kind)
        {
            // The kind changed: close the avatar window, so it does not keep standing for a
            // project that is gone.
            if (avatarWindow != null && avatarWindow.IsOpen())
                avatarWindow.SetOpen(false);
            kind = detected;
            var name = DisplayName(detected);
            // A trailing "..." marks kinds that open a window of their own; the tool-backed kinds
            // show the plain name.
            titleLabel.text = name + " Settings" + (OpensWindow(detected) ? "..." : "");
            badge.tooltip = detected == StarterBadgeKind.None ? ""
                : "This scene started from the " + name + " starter. Press to get back to the "
                + name + " settings" + (OpensWindow(detected) ? "." : " (the " + name + " tool and its More... sidebar).");
        }

        // The badge hides while the Textures window or the New Project panel is showing,
        // and for dock kinds while the dock owns the tools.
        bool covering = texturesWindow != null && texturesWindow.resolvedStyle.display == DisplayStyle.Flex;
        bool createPanelOpen = newProjectPanel != null && newProjectPanel.resolvedStyle.display == DisplayStyle.Flex;
        // The badge needs a known kind and must not be covered; with dockOwnsTools on, the four
        // dock kinds never show it.
        bool wants = kind != StarterBadgeKind.None && !covering && !createPanelOpen
                     && (!dockOwnsTools || !IsDockKind(kind));
        if (!wants)
        {
            // Display is set only on a change, so an already hidden badge is not restyled every
            // frame.
            if (shown)
            {
                badge.style.display = DisplayStyle.None;
                shown = false;
            }
            return;
        }

        // Display is set only after a good placement, so the badge never flashes at its old or
        // default spot.
        if (!Place()) return;

        if (!shown)
        {
            badge.style.display = DisplayStyle.Flex;
            shown = true;
        }

        // Lit state is followed each frame, so settings opened or closed by other means still
        // change the badge's colors.
        bool nowLit = SettingsShowing();
        if (nowLit != lit)
        {
            lit = nowLit;
            Paint();
        }
    }

    /// <summary>Centered above the viewport's bottom edge, lifted clear of anything uncovered.</summary>
    public bool Place()
    {
        if (viewport == null || appRoot == null) return false;

        Rect w = viewport.worldBound;
        // Before layout has run, worldBound can be NaN or near zero; placing then would use bad
        // numbers, so Update waits and keeps the badge hidden.
        if (float.IsNaN(w.width) || w.width <= 1f || w.height <= 1f) return false;

        Vector2 min = appRoot.WorldToLocal(w.min);
        Vector2 max = appRoot.WorldToLocal(w.max);

        float width = badgeWidth;
        float height = badgeHeight;
        // Centered on the viewport's midpoint: a viewport running from x 100 to x 900 and a badge
        // 240 wide give left = 500 - 120 = 380.
        float left = (min.x + max.x) * 0.5f - width * 0.5f;
        // Default spot: the badge's bottom edge sits bottomInset above the viewport's bottom, so
        // with the defaults (inset 34, height 42) its top is 76 above that edge.
        float top = max.y - bottomInset - height;
        // The undo row is used only when its center lies low enough that the whole badge still
        // fits under the viewport's top, and above the viewport's bottom edge.
        if (UndoRowCenterY(out float rowCenter) && rowCenter > min.y + height && rowCenter < max.y)
            top = rowCenter - height * 0.5f;

        // Each climb can push the badge into another obstacle, so the checks repeat until a pass
        // moves nothing, capped at six passes so a tight stack cannot loop forever.
        for (int pass = 0; pass < 6; pass++)
        {
            bool moved = false;

            // This rect is taken once per pass, so every name check in the pass tests the position
            // from the start of the pass even when an earlier name already lifted it.
            var mine = new Rect(left, top, width, height);

            for (int i = 0; i < avoidNames.Length; i++)
                moved |= ClimbAbove(appRoot.Q<VisualElement>(avoidNames[i]), mine, ref top);

            for (int i = 0; i < avoidClasses.Length; i++)
            {
                // Only the first element carrying each class is avoided.
                var hit = appRoot.Q<VisualElement>(null, avoidClasses[i]);
                // The class checks build a fresh rect from the current top, so each one sees any
                // climb made earlier in the same pass.
                moved |= ClimbAbove(hit, new Rect(left, top, width, height), ref top);
            }

            if (!moved) break;
        }

        // Climbing never pushes the badge past 4 units below the viewport's top, even if that
        // leaves it overlapping an obstacle.
        top = Mathf.Max(min.y + 4f, top);
        badge.style.left = left;
        badge.style.top = top;
        return true;
    }

    private bool ClimbAbove(VisualElement e, Rect mine, ref float top)
    {
        if (e == null || e == badge) return false;
        // Hidden elements hold no place, so a control that is switched off never pushes the badge
        // up.
        if (e.resolvedStyle.display != DisplayStyle.Flex || e.resolvedStyle.visibility != Visibility.Visible)
            return false;

        Rect w = e.worldBound;
        if (float.IsNaN(w.width) || w.width <= 1f || w.height <= 1f) return false;

        Vector2 mn = appRoot.WorldToLocal(w.min);
        Vector2 mx = appRoot.WorldToLocal(w.max);

        // The obstacle is padded by stackGap above and below, so after a climb the badge clears it
        // by that gap rather than touching it.
        var obstacle = Rect.MinMaxRect(mn.x, mn.y - stackGap, mx.x, mx.y + stackGap);
        if (!obstacle.Overlaps(mine)) return false;

        // The badge always climbs upward, never sideways or down: its bottom edge moves onto the
        // padded obstacle's top.
        top = obstacle.yMin - mine.height;
        return true;
    }

    /// <summary>
    /// The vertical center of the undo button's row, in the app root's space.
    /// </summary>
    public bool UndoRowCenterY(out float y)
    {
        y = 0f;
        if (undoBtn == null || appRoot == null) return false;
        if (undoBtn.resolvedStyle.display != DisplayStyle.Flex) return false;

        Rect w = undoBtn.worldBound;
        if (float.IsNaN(w.height) || w.height <= 1f) return false;

        y = appRoot.WorldToLocal(w.center).y;
        return !float.IsNaN(y);
    }

    // ------------------------------------------------------------------ presses ---

    /// <summary>Whether the settings window this badge stands for is showing right now.</summary>
    public bool SettingsShowing()
    {
        switch (kind)
        {
            case StarterBadgeKind.Polytoria:
                if (polytoriaTool == null) polytoriaTool = FindObjectOfType<PolytoriaTool>(true);
                // The sidebar counts as showing only while the Polytoria tool is current, so a
                // More... panel left open under another tool does not light the badge.
                return polytoriaTool != null && polytoriaTool.active && polytoriaTool.MoreOpen();

            case StarterBadgeKind.RobloxR6:
            case StarterBadgeKind.RobloxR15:
            case StarterBadgeKind.DynamicHead:
                return avatarWindow != null && avatarWindow.IsOpen();

            case StarterBadgeKind.Skybox:
                return skyboxControls != null && skyboxControls.IsWindowOpen();

            case StarterBadgeKind.Panorama:
                return panoramaTools != null && panoramaTools.IsWindowOpen();

            case StarterBadgeKind.Leaf:
                return leaf != null && leaf.WindowOpen();

            case StarterBadgeKind.Roller:
                return roller != null && roller.WindowOpen();

            case StarterBadgeKind.Terrain:
                return terrainTool != null && terrainTool.terrainActive
                    && terrainTool.optionBar != null && terrainTool.optionBar.optionsPanel != null
                    && terrainTool.optionBar.optionsPanel.IsOpen();

            case StarterBadgeKind.LightMesh:
                return lightMeshTool != null && lightMeshTool.active
                    && lightMeshTool.optionBar != null && lightMeshTool.optionBar.OptionsPanelOpen();

            case StarterBadgeKind.Crater:
                return craterTool != null && craterTool.active
                    && craterTool.optionsPanel != null && craterTool.optionsPanel.IsOpen();

            case StarterBadgeKind.Planet:
                // Planet and Ornament count as showing only while their tool is the current one in
                // the tools panel.
                return planet != null && planet.optionsPanel != null && planet.optionsPanel.IsOpen()
                    && toolsPanel != null && toolsPanel.CurrentTool == "planet";

            case StarterBadgeKind.Ornament:
                return ornament != null && ornament.optionsPanel != null && ornament.optionsPanel.IsOpen()
                    && toolsPanel != null && toolsPanel.CurrentTool == "ornament";

            case StarterBadgeKind.PhotoMesh:
                return photoMeshTool != null && photoMeshTool.active
                    && photoMeshTool.optionsPanel != null && photoMeshTool.optionsPanel.IsOpen();
        }
        return false;
    }

    /// <summary>
    /// Opens the settings for the current kind, or closes them when they are already showing.
    /// </summary>
    public void Press()
    {
        // The state is read before anything changes, so each branch chooses between opening and
        // closing by how things stood when the badge was pressed.
        bool was = SettingsShowing();

        switch (kind)
        {
            case StarterBadgeKind.Polytoria:
                // The More... sidebar is inside the Polytoria tool bar, so the badge first makes
                // that tool current, then toggles the sidebar.
                if (polytoriaTool == null) polytoriaTool = FindObjectOfType<PolytoriaTool>(true);
                if (polytoriaTool == null || toolsPanel == null)
                    Say("The Polytoria tool is not available.");
                else if (!polytoriaTool.active)
                    toolsPanel.SelectPolytoria();
                else
                    polytoriaTool.ToggleMore();
                break;

            case StarterBadgeKind.RobloxR6:
            case StarterBadgeKind.RobloxR15:
            case StarterBadgeKind.DynamicHead:
                if (avatarWindow == null)
                    Say("The " + DisplayName(kind) + " settings window is not available.");
                else if (was)
                    avatarWindow.SetOpen(false);
                else
                    avatarWindow.OpenFor(kind, DisplayName(kind));
                break;

            case StarterBadgeKind.Skybox:
                if (skyboxControls == null)
                    Say("The Skybox Controls window is not available.");
                else
                    skyboxControls.SetWindowOpen(!was);
                break;

            case StarterBadgeKind.Panorama:
                if (panoramaTools == null)
                    Say("The Panorama Tools window is not available.");
                else
                    panoramaTools.SetWindowOpen(!was);
                break;

            case StarterBadgeKind.Leaf:
                if (leaf == null)
                    Say("The Leaf window is not available.");
                else if (was)
                    leaf.HideWindow();
                else
                    leaf.OpenWindow();
                break;

            case StarterBadgeKind.Roller:
                if (roller == null)
                    Say("The Roller window is not available.");
                else if (was)
                    roller.HideWindow();
                else
                    roller.OpenWindow();
                break;

            case StarterBadgeKind.Terrain:
                // First press brings the tool into focus without opening its settings;
                // the next press opens them, and the one after that closes them.
                if (terrainTool == null || toolsPanel == null)
                    Say("The Terrain tool is not available.");
                else if (was)
                    terrainTool.optionBar.optionsPanel.Close();
                else if (!terrainTool.terrainActive)
                    toolsPanel.SelectTerrain();
                else if (terrainTool.optionBar != null && terrainTool.optionBar.optionsPanel != null)
                    terrainTool.optionBar.optionsPanel.Open();
                break;

            case StarterBadgeKind.Crater:
                // First press brings the tool into focus, the next press opens its settings
                // panel, and pressing the badge again closes that panel.
                if (craterTool == null || toolsPanel == null)
                    Say("The Crater tool is not available.");
                else if (was)
                    craterTool.optionsPanel.Close();
                else if (!craterTool.active)
                    toolsPanel.SelectCrater();
                else if (craterTool.optionsPanel != null)
                    craterTool.optionsPanel.Open();
                break;

            case StarterBadgeKind.Planet:
                // First press brings the Planet tool into focus, the next press opens its
                // settings panel.
                if (planet == null || planet.optionsPanel == null || toolsPanel == null)
                    Say("The Planet settings are not available.");
                else if (was)
                    planet.optionsPanel.Close();
                else if (toolsPanel.CurrentTool != "planet")
                    toolsPanel.SelectPlanet();
                else
                    planet.optionsPanel.Open();
                break;

            case StarterBadgeKind.Ornament:
                // First press brings the Ornament tool into focus, the next press opens its
                // settings panel.
                if (ornament == null || ornament.optionsPanel == null || toolsPanel == null)
                    Say("The Ornament settings are not available.");
                else if (was)
                    ornament.optionsPanel.Close();
                else if (toolsPanel.CurrentTool != "ornament")
                    toolsPanel.SelectOrnament();
                else
                    ornament.optionsPanel.Open();
                break;

            case StarterBadgeKind.LightMesh:
                // First press brings the tool into focus without opening settings; the next
                // press opens them, and the one after that closes them.
                if (lightMeshTool == null || toolsPanel == null)
                    Say("The LightMesh tool is not available.");
                else if (was)
                {
                    // LightMesh options are closed through the mode controller, not the tool
                    // itself; with no mode controller the press closes nothing.
                    if (modeController != null)
                        modeController.CloseLightMeshOptions();
                }
                else if (!lightMeshTool.active)
                    toolsPanel.SelectLightMesh();
                else
                    lightMeshTool.OpenOptions();
                break;

            case StarterBadgeKind.PhotoMesh:
                // A press brings the tool into focus and opens its settings panel; the next
                // press closes it.
                if (photoMeshTool == null || toolsPanel == null)
                    Say("The PhotoMesh tool is not available.");
                else if (was)
                    photoMeshTool.optionsPanel.Close();
                else
                {
                    // PhotoMesh selects the tool and opens its panel in one press, unlike the
                    // other tool kinds, which take two presses.
                    if (!photoMeshTool.active)
                        toolsPanel.SelectPhotoMesh();
                    // The IsOpen check keeps Toggle from closing a panel that selecting the tool
                    // has already opened.
                    if (photoMeshTool.optionsPanel != null && !photoMeshTool.optionsPanel.IsOpen())
                        photoMeshTool.optionsPanel.Toggle();
                }
                break;
        }

        // Lit is read again after the press, so the colors show the real result even when the
        // press only selected a tool.
        lit = SettingsShowing();
        Paint();
    }

    // ------------------------------------------------------------------ paint ---

    public void Paint()
    {
        if (badge == null) return;

        // Hover and open settings share the same accent look.
        bool strong = hovered || lit;
        // Without a theme controller, a fixed orange stands in as the accent.
        Color vivid = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);

        var border = strong ? vivid : new Color(0.03137255f, 0.039215688f, 0.050980393f, 0.9f);
        badge.style.borderTopColor = border;
        badge.style.borderRightColor = border;
        badge.style.borderBottomColor = border;
        badge.style.borderLeftColor = border;

        if (titleLabel != null)
            titleLabel.style.color = strong ? (StyleColor)vivid : new StyleColor(new Color(1f, 1f, 1f, 0.92f));
    }

    private void Say(string msg)
    {
        Debug.LogWarning("[StarterBadge] " + msg);
        // Every failure is written to the log; it reaches the status bar only when that bar has
        // been found.
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
