/*
 * Finds or builds the new-project overlay, adds one button per starter, and wires each to a
 * handler that closes the window and calls the matching controller. Initialize must run first. It
 * looks up the overlay by name and builds it in code when the document lacks one. It then makes
 * sure every helper component exists on this object and links the helpers to the overlay and to
 * each other before hiding the window. SetOpen shows or hides the overlay and, on opening, brings
 * it to front and refreshes the recent lists and heading.
 */
using System;
using JalnoNor.Fabric;
using JalnoNor.SpherePainter;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Start-New-Project window: one scrolling page of starter cards (import, primitives,
/// avatars and the starter workspaces), the recent meshes and projects, and the help and
/// footer links.
///
/// The window is built in code under the document root. Each card closes the window and hands
/// over to the controller that owns that starter; the controllers are set by the scene setup.
/// </summary>
public class NewProjectWindowController : MonoBehaviour
{
    public AppManager appManager;
    public NewProjectTabs tabs;
    public NewProjectStarterCards cards;
    public NewProjectRecentList recentList;
    public NewProjectRecentProjects recentProjects;
    public NewProjectHelpLinks helpLinks;
    public NewProjectHelpIcons helpIcons;
    public NewProjectFooterBar footer;
    public UIThemeController theme;

    // Starter workspaces, set by the scene setup.
    public PolytoriaAvatarController polytoriaAvatar;
    public RobloxAvatarController robloxAvatar;
    public RobloxR15AvatarController r15Avatar;
    public RobloxDynamicHeadController dynamicHead;
    public GrassController grass;
    public SkyboxController skybox;
    public SphericalPainterController spherical;
    public FabricController fabric;
    public JalnoNor.Planet.PlanetController planet;
    public CraterController crater;
    public JalnoNor.Roller.RollerController roller;
    public JalnoNor.Ornament.OrnamentController ornament;
    public JalnoNor.Leaf.LeafController leaf;
    public IconBuilderController iconBuilder;
    public PhotoMaterialTool photoMaterialTool;
    public ClipboardStarterController clipboardStarter;
    // The File menu's LightMesh, New Terrain and New Trim Room run on these too.
    public GrayscaleHeightmapPanel heightmapPanel;
    public TerrainBuilderTool terrainTool;
    public TrimSheetTool trimSheetTool;
    public StarterCameraFramer starterCameraFramer;

    VisualElement overlay;
    VisualElement starterList;
    bool open;

    public bool IsOpen => open;

    public void Initialize(UIDocument doc, AppManager manager)
    {
        appManager = manager;
        // Without a document, overlay stays null and SetOpen only records the flag.
        if (doc == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = doc.rootVisualElement;

        // An overlay already in the document is reused as it is, and the lookups below then depend
        // on its element names, such as np-starter-list and np-close-btn.
        overlay = root.Q("np-window");
        if (overlay == null)
        {
            overlay = BuildWindow();
            root.Add(overlay);
        }
        // If the overlay has no np-starter-list, starterList is null and AddCard adds nothing.
        starterList = overlay.Q("np-starter-list");

        // Built cards appear in this order. A button already in the list under the same name is
        // reused and only gains the handler.
        AddCard("np-import-btn", "Import", OpenImportDialog);
        AddCard("np-clipboard-btn", "Clipboard", OnClipboard);
        AddCard("np-square-btn", "Square", OnSquare);
        AddCard("np-box-btn", "Box", OnBox);
        AddCard("np-sphere-btn", "Sphere", OnSphere);
        AddCard("np-ninesquare-btn", "Nine Square", OnNineSquare);
        AddCard("np-canvas2d-btn", "2D Canvas", OnCanvas2D);
        AddCard("np-polytoria-btn", "Polytoria Avatar", OnPolytoria);
        AddCard("np-roblox-btn", "Roblox R6 Avatar", OnRoblox);
        AddCard("np-r15-btn", "Roblox R15 Avatar", OnRobloxR15);
        AddCard("np-dynamichead-btn", "Dynamic Head", OnDynamicHead);
        AddCard("np-grass-btn", "Grass Card", OnGrass);
        AddCard("np-skybox-btn", "Skybox", OnSkybox);
        AddCard("np-spherical-btn", "Panorama", OnSpherical);
        AddCard("np-icon-btn", "Icon", OnIcon);
        AddCard("np-photomesh-btn", "Mesh From Photo", OnPhotoMesh);
        AddCard("np-photopbr-btn", "PBR From Photo", OnPhotoPbr);
        AddCard("np-lightmesh-btn", "LightMesh", OnLightMesh);
        AddCard("np-terrain-btn", "Terrain", OnTerrain);
        AddCard("np-trimsheet-btn", "Trim Sheet", OnTrimSheet);
        AddCard("np-fabric-btn", "Fabric", OnFabric);
        AddCard("np-leaf-btn", "Leaf", OnLeaf);
        AddCard("np-crater-btn", "Crater", OnCrater);
        AddCard("np-planet-btn", "Planet", OnPlanet);
        AddCard("np-ornament-btn", "Ornament", OnOrnament);
        AddCard("np-roller-btn", "Roller", OnRoller);

        Button close = overlay.Q<Button>("np-close-btn");
        if (close != null) close.clicked += () => SetOpen(false);

        // Each helper is the assigned one, else one found on this object, else a new component
        // added here, so none is null below.
        tabs = Ensure(tabs);
        cards = Ensure(cards);
        recentList = Ensure(recentList);
        recentProjects = Ensure(recentProjects);
        helpLinks = Ensure(helpLinks);
        helpIcons = Ensure(helpIcons);
        footer = Ensure(footer);
        // The recent list, recent projects and help links get a way back to this window so they
        // can open and close it.
        recentList.appManager = manager;
        recentList.window = this;
        recentProjects.window = this;
        helpLinks.window = this;
        footer.helpLinks = helpLinks;

        // Each helper is handed the overlay to attach to its own elements.
        tabs.Initialize(overlay);
        cards.DressAll(overlay);
        helpLinks.Initialize(overlay);
        helpIcons.Initialize(overlay);
        footer.Initialize(overlay);
        recentList.Initialize(overlay);
        recentProjects.Initialize(overlay);

        // The window starts hidden until something opens it.
        SetOpen(false);
    }

    T Ensure<T>(T current) where T : Component
    {
        if (current != null) return current;
        // GetComponent looks only on this GameObject, not on its children.
        T found = GetComponent<T>();
        return found != null ? found : gameObject.AddComponent<T>();
    }

    VisualElement BuildWindow()
    {
        // Zero insets on all four sides stretch the window over the whole root.
        var win = new VisualElement { name = "np-window" };
        win.AddToClassList("np-window");
        win.style.position = Position.Absolute;
        win.style.left = 0;
        win.style.right = 0;
        win.style.top = 0;
        win.style.bottom = 0;

        var header = new VisualElement { name = "np-header" };
        header.AddToClassList("np-header");
        header.style.flexDirection = FlexDirection.Row;
        var title = new Label("New Project");
        title.AddToClassList("np-title");
        header.Add(title);
        var close = new Button { name = "np-close-btn", text = "X" };
        close.AddToClassList("np-close-btn");
        header.Add(close);
        win.Add(header);

        // Created empty as the tabs' host.
        var tabHost = new VisualElement { name = "np-tab-host" };
        win.Add(tabHost);

        var scroll = new ScrollView { name = "np-page-starters" };
        scroll.AddToClassList("np-page");
        // The heading and the command-line label below start without text.
        var heading = new Label { name = "np-start-heading" };
        heading.AddToClassList("np-start-heading");
        scroll.Add(heading);
        var list = new VisualElement { name = "np-starter-list" };
        list.AddToClassList("np-starter-list");
        list.style.flexDirection = FlexDirection.Row;
        list.style.flexWrap = Wrap.Wrap;
        scroll.Add(list);

        var recent = new VisualElement { name = "np-recent-section" };
        recent.AddToClassList("np-recent-section");
        scroll.Add(recent);
        var projects = new VisualElement { name = "np-recent-projects-section" };
        projects.AddToClassList("np-recent-section");
        scroll.Add(projects);

        var help = new VisualElement { name = "np-help-row" };
        help.AddToClassList("np-help-row");
        help.style.flexDirection = FlexDirection.Row;
        // Six help buttons given as name and label pairs; each name becomes the element name, such
        // as np-ai-btn.
        foreach (var pair in new[]
        {
            new[] { "np-discord-btn", "Discord" }, new[] { "np-forum-btn", "Forum" },
            new[] { "np-facebook-btn", "Facebook" }, new[] { "np-ai-btn", "Ask AI" },
            new[] { "np-feedback-btn", "Feedback" }, new[] { "np-cmdline-btn", "Command Line" }
        })
        {
            var b = new Button { name = pair[0], text = pair[1] };
            b.AddToClassList("np-help-icon");
            help.Add(b);
        }
        scroll.Add(help);
        var cmd = new Label { name = "np-cmdline-text" };
        cmd.AddToClassList("np-cmdline-text");
        scroll.Add(cmd);
        win.Add(scroll);

        var foot = new VisualElement { name = "np-footer" };
        foot.AddToClassList("np-footer");
        foot.style.flexDirection = FlexDirection.Row;
        // Footer buttons get names only and no text, such as np-foot-docs-btn.
        foreach (string id in new[] { "facebook", "youtube", "discord", "forum", "docs" })
        {
            var b = new Button { name = "np-foot-" + id + "-btn" };
            b.AddToClassList("np-foot-btn");
            foot.Add(b);
        }
        win.Add(foot);
        return win;
    }

    // Adds one starter card to the list; a starter whose controller is not wired does nothing.
    void AddCard(string name, string title, Action onClick)
    {
        if (starterList == null) return;
        // Looks only inside the starter list, so a same-named button elsewhere is not picked up.
        Button card = starterList.Q<Button>(name);
        if (card == null)
        {
            card = new Button { name = name, text = title };
            card.AddToClassList("np-start-card");
            starterList.Add(card);
        }
        // A card with no wired controller still closes the window through its handler.
        card.clicked += onClick;
    }

    public void SetOpen(bool value)
    {
        open = value;
        if (overlay == null) return;
        overlay.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (!open) return;
        // Brings the overlay in front of its siblings so it sits over the other root elements.
        overlay.BringToFront();
        // The recent lists and heading are rebuilt on every opening, not only once.
        if (recentList != null) recentList.Rebuild();
        if (recentProjects != null) recentProjects.Rebuild();
        if (cards != null) cards.RefreshHeading();
    }

    public void OpenToPage(string page)
    {
        // Switches the page before opening, so the window appears already on that page.
        if (tabs != null) tabs.ShowPage(page);
        SetOpen(true);
    }

    // Opens on the page when closed; closes when already open.
    public void TogglePage(string page)
    {
        // For example, calling with any page while open just closes it, and the page argument is
        // ignored.
        if (open) SetOpen(false);
        else OpenToPage(page);
    }

    public void OpenImportDialog()
    {
        SetOpen(false);
        if (appManager != null) appManager.ImportModel();
    }

    /// <summary>
    /// Each starter closes the window first, then calls its controller; with the controller unset
    /// the window just closes.
    /// </summary>
    public void OnSquare() { SetOpen(false); if (appManager != null) appManager.LoadSquare(); }
    public void OnBox() { SetOpen(false); if (appManager != null) appManager.LoadBox(); }
    public void OnSphere() { SetOpen(false); if (appManager != null) appManager.LoadSphere(); }
    public void OnNineSquare() { SetOpen(false); if (appManager != null) appManager.LoadNineSquare(); }
    public void OnPolytoria() { SetOpen(false); if (polytoriaAvatar != null) polytoriaAvatar.OpenAvatar(); }
    public void OnRoblox() { SetOpen(false); if (robloxAvatar != null) robloxAvatar.OpenAvatar(); }
    public void OnRobloxR15() { SetOpen(false); if (r15Avatar != null) r15Avatar.OpenAvatar(); }
    public void OnDynamicHead() { SetOpen(false); if (dynamicHead != null) dynamicHead.OpenDynamicHead(); }
    public void OnGrass() { SetOpen(false); if (grass != null) grass.OpenGrass(); }
    public void OnSkybox() { SetOpen(false); if (skybox != null) skybox.OpenSkybox(); }
    public void OnSpherical() { SetOpen(false); if (spherical != null) spherical.OpenSphericalPainter(); }
    public void OnIcon() { SetOpen(false); if (iconBuilder != null) iconBuilder.OpenIcon(); }
    public void OnFabric() { SetOpen(false); if (fabric != null) fabric.OpenFabric(); }
    public void OnLeaf() { SetOpen(false); if (leaf != null) leaf.OpenLeaf(); }
    public void OnCrater() { SetOpen(false); if (crater != null) crater.OpenCrater(); }
    public void OnPlanet() { SetOpen(false); if (planet != null) planet.OpenPlanet(); }
    public void OnOrnament() { SetOpen(false); if (ornament != null) ornament.OpenOrnament(); }
    public void OnRoller() { SetOpen(false); if (roller != null) roller.OpenRoller(); }
    /// <summary>
    /// LightMesh opens the heightmap panel instead of making an object directly.
    /// </summary>
    public void OnLightMesh() { SetOpen(false); if (heightmapPanel != null) heightmapPanel.SetOpen(true); }

    // Terrain and Trim Sheet arm the camera framer before the object is made, as the File menu does.
    public void OnTerrain()
    {
        SetOpen(false);
        // The framer is armed before the object is created.
        if (starterCameraFramer != null) starterCameraFramer.Arm();
        if (terrainTool != null) terrainTool.NewTerrainAndSelect();
    }

    public void OnTrimSheet()
    {
        SetOpen(false);
        if (starterCameraFramer != null) starterCameraFramer.Arm();
        if (trimSheetTool != null) trimSheetTool.NewRoomAndSelect();
    }

    // A copied picture becomes a plane; with none, the status bar says so.
    public void OnClipboard()
    {
        SetOpen(false);
        // Returns when no starter is wired or when it reports success; only a false result shows
        // the warning.
        if (clipboardStarter == null || clipboardStarter.TryStartFromClipboard()) return;
        StatusBarController bar = FindObjectOfType<StatusBarController>(true);
        if (bar != null) bar.SetWarning("The clipboard has no picture: copy one first.");
    }

    // 2D Canvas asks for the document size first; the dialog makes the document on Create.
    public void OnCanvas2D()
    {
        SetOpen(false);
        // Looks up the dialog including inactive objects, since it may be hidden until shown.
        Flat2DNewDocumentDialog dialog = FindObjectOfType<Flat2DNewDocumentDialog>(true);
        if (dialog != null) dialog.Show();
    }

    // Mesh From Photo starts on Square, then selects the tool with its settings open.
    public void OnPhotoMesh()
    {
        SetOpen(false);
        // The Square mesh is loaded before the tool is looked up and opened, so the tool opens on
        // that model.
        if (appManager != null) appManager.LoadSquare();
        PhotoMeshTool tool = FindObjectOfType<PhotoMeshTool>(true);
        if (tool != null) tool.SelectAndOpenMore();
    }

    public void OnPhotoPbr()
    {
        SetOpen(false);
        // PBR From Photo leaves loading the square to the tool's StartOnSquare.
        if (photoMaterialTool != null) photoMaterialTool.StartOnSquare();
    }
}
