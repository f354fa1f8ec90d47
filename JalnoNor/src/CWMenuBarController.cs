/*
 * Mirrors the app's commands into a native menu bar through CWMenuBarBridge and routes the bar's
 * command tokens back to the editor components wired in the inspector. Start subscribes to the
 * bridge and tries to install; until that succeeds, Update retries on a timer. After installation,
 * BuildDefaultMenus produces the node tree, which is sent as JSON, followed by each node's enabled
 * flag. Tokens from the bridge are queued under a lock and drained in Update, so every Dispatch
 * call runs in the frame loop. Recent-file entries get generated tokens that Remember maps back to
 * their paths for OpenRemembered.
 */
using System;

using System.Collections.Generic;

using UnityEngine;

public class CWMenuBarController : MonoBehaviour
{
    /// <summary>
    /// Singleton slot claimed in Awake and cleared in OnDestroy only by the instance that holds it.
    /// </summary>
    public static CWMenuBarController Instance;
    /// <summary>
    /// Handed to CWMenuBarBridge in Awake, before Start makes the first install attempt.
    /// </summary>
    public CWMenuBarBackend Backend;
    public KeyboardShortcuts shortcuts;
    public CopyImageController copyImage;
    public PasteImageController pasteImage;
    public LayerManager layerManager;
    public MeshPanelController meshPanel;
    public NewProjectWindowController newProjectWindow;
    public AppManager appManager;
    public ProjectsPanelController projectsPanel;
    public SaveDialogController saveDialog;
    public RobloxAvatarController robloxAvatar;
    public RobloxExportDialogController robloxExportDialog;
    public RobloxR15AvatarController r15Avatar;
    public RobloxR15ExportDialogController r15ExportDialog;
    public SkyboxController skybox;
    public SkyboxExporter skyboxExporter;
    public ImportWindow importWindow;
    public ToolsPanel toolsPanel;
    public ModeController modeController;
    public ReferenceImageController referenceImages;
    public FileCommands fileCommands;
    public WelcomeWindowController welcomeWindow;
    public TutorialController tutorial;
    public ExportFormatsWindow exportFormatsWindow;
    public ExportWindow exportPlanWindow;
    public GrayscaleHeightmapPanel heightmapPanel;
    public TerrainBuilderTool terrainTool;
    public StarterCameraFramer starterCameraFramer;
    public TrimSheetTool trimSheetTool;

    /// <summary>
    /// When true, Start makes one install attempt and Update keeps retrying until the retry budget
    /// is spent.
    /// </summary>
    public bool AutoInstall = true;
    /// <summary>
    /// Retry budget that Update consumes in place: each attempt subtracts RetryInterval, so the
    /// inspector value shrinks at runtime. With 5 and 0.25, Update makes exactly 20 attempts after
    /// Start's own attempt.
    /// </summary>
    public float RetrySeconds = 5f;
    /// <summary>
    /// Seconds of unscaled time between retry attempts, so a paused timeScale does not stall
    /// installation.
    /// </summary>
    public float RetryInterval = 0.25f;

    /// <summary>
    /// Tokens received from the bridge that Update has not yet dispatched. HandleNativeCommand and
    /// Update touch it only while holding pendingLock.
    /// </summary>
    readonly Queue<string> pending = new Queue<string>();
    readonly object pendingLock = new object();
    /// <summary>
    /// Reused every frame to hold the drained tokens, so dispatching happens outside the lock.
    /// </summary>
    readonly List<string> drainBuffer = new List<string>();
    /// <summary>
    /// Set only by a successful install and cleared when the bar is uninstalled. It guards
    /// RefreshMenus and stops a second Uninstall when OnApplicationQuit is followed by OnDestroy.
    /// </summary>
    bool installed;
    float retryTimer;

    /// <summary>
    /// Keys stored on submenu nodes as dynamicKey and passed to BuildDynamicSubmenu to choose which
    /// list to generate.
    /// </summary>
    public const string DynamicRecentProjects = "recent.projects";
    public const string DynamicRecentObjects = "recent.objects";
    public const string DynamicExportMesh = "export.mesh";

    /// <summary>
    /// One counter shared by every Remember prefix, so recent-project and recent-object tokens
    /// never reuse a number.
    /// </summary>
    int nextPathToken;
    /// <summary>
    /// Maps token to path, for OpenRemembered. pathTokens maps "prefix\npath" to token, so the same
    /// path keeps its token across rebuilds. Entries are only added, never removed.
    /// </summary>
    readonly Dictionary<string, string> tokenPaths = new Dictionary<string, string>();
    readonly Dictionary<string, string> pathTokens = new Dictionary<string, string>();

    public void Awake()
    {
        // A duplicate controller destroys only this component, not its GameObject, and stops
        // before it can overwrite the singleton or the bridge backend.
        if (Instance != null && Instance != this) { Destroy(this); return; }
        Instance = this;
        CWMenuBarBridge.Backend = Backend;
    }

    public void Start()
    {
        // Subscribed before the install attempt, so a command raised as soon as the bar appears is
        // still queued.
        CWMenuBarBridge.OnMenuCommand += HandleNativeCommand;
        if (AutoInstall) TryInstallNow();
    }

    public void OnDestroy()
    {
        // The event is static on the bridge, so without this unsubscribe a destroyed controller
        // would keep receiving tokens.
        CWMenuBarBridge.OnMenuCommand -= HandleNativeCommand;
        if (installed)
        {
            CWMenuBarBridge.Uninstall();
            installed = false;
            // Cleared together with Uninstall so that keyboard shortcuts owned by the menu work
            // again once no native bar exists.
            CWMenuBarShortcutGate.SuppressMenuOwnedShortcuts = false;
        }
        if (Instance == this) Instance = null;
    }

    public void OnApplicationQuit()
    {
        // Uninstalls at quit as well. Resetting installed here makes the OnDestroy that may follow
        // skip a second Uninstall.
        if (installed)
        {
            CWMenuBarBridge.Uninstall();
            installed = false;
            CWMenuBarShortcutGate.SuppressMenuOwnedShortcuts = false;
        }
    }

    public void Update()
    {
        // Retrying stops once installed is true, once AutoInstall is false or once RetrySeconds
        // reaches zero. After that, only a manual TryInstallNow call can install.
        if (!installed && AutoInstall)
        {
            retryTimer += Time.unscaledDeltaTime;
            if (retryTimer >= RetryInterval)
            {
                // The timer resets to zero rather than subtracting the interval, so a long frame
                // produces only one attempt, not a burst.
                retryTimer = 0f;
                if (RetrySeconds > 0f) { RetrySeconds -= RetryInterval; TryInstallNow(); }
            }
        }

        // Tokens are copied out under the lock and dispatched after it is released. A handler that
        // causes new tokens to be enqueued cannot deadlock, and those tokens run next frame.
        drainBuffer.Clear();
        lock (pendingLock)
        {
            while (pending.Count > 0) drainBuffer.Add(pending.Dequeue());
        }
        for (int index = 0; index < drainBuffer.Count; index++) Dispatch(drainBuffer[index]);
    }

    /// <summary>
    /// Returns true once the bar is installed. If Install does not report 1, it returns the
    /// existing installed flag unchanged, so it still returns true if an earlier attempt succeeded.
    /// A success installs the menu tree and then pushes states in a fixed order.
    /// </summary>
    public bool TryInstallNow()
    {
        if (CWMenuBarBridge.Install() != 1) return installed;

        installed = true;
        // The same node list is serialized for SetMenu and then walked by PushDisabledState, so
        // the enabled flags match the structure that was sent.
        List<CWMenuNode> menus = BuildDefaultMenus();
        CWMenuBarBridge.SetMenu(CWMenuNode.MenusToJson(menus));
        PushInitialState();
        // Runs after PushInitialState, so for any token that also appears in the tree, the node's
        // disabled flag is the last value sent.
        PushDisabledState(menus);
        // Raised only after the menu and its states are in place. It tells CWMenuBarShortcutGate
        // that the native bar now owns the menu shortcuts.
        CWMenuBarShortcutGate.SuppressMenuOwnedShortcuts = true;
        Debug.Log("[CWMenuBarController] Installed native menu bar. " + CWMenuBarBridge.GetVersion());
        return true;
    }

    /// <summary>
    /// Returns a stable token for a path under a prefix: "prefix.N", where N comes from the shared
    /// counter. For example, the first project path gives "file.recentproject.0", and a later
    /// object path gives "file.recentobject.1". Asking again for the first path returns ".0"
    /// without advancing the counter.
    /// </summary>
    string Remember(string prefix, string path)
    {
        // A newline separates prefix from path in the lookup key, so the same path under the two
        // prefixes gets two tokens.
        string key = prefix + "\n" + path;
        string token;
        if (pathTokens.TryGetValue(key, out token)) return token;
        token = prefix + "." + nextPathToken;
        nextPathToken++;
        pathTokens[key] = token;
        tokenPaths[token] = path;
        return token;
    }

    /// <summary>
    /// Builds the items for one dynamic submenu key. An unrecognized key yields an empty list, not
    /// null, so callers can assign it to node.items directly.
    /// </summary>
    public List<CWMenuNode> BuildDynamicSubmenu(string key)
    {
        List<CWMenuNode> items = new List<CWMenuNode>();

        if (key == DynamicRecentProjects)
        {
            List<string> projects = RecentProjectFiles.List();
            for (int index = 0; index < projects.Count; index++)
            {
                // Each recent entry shows a display name, and its full path goes into hint. The
                // command token comes from Remember, and Dispatch sends it back to OpenRemembered.
                CWMenuNode node = CWMenuNode.Command(ProjectLocation.DisplayName(projects[index]), Remember("file.recentproject", projects[index]), null, null);
                node.hint = projects[index];
                items.Add(node);
            }
            return items;
        }

        if (key == DynamicRecentObjects)
        {
            List<string> objects = RecentMeshFiles.List();
            for (int index = 0; index < objects.Count; index++)
            {
                CWMenuNode node = CWMenuNode.Command(RecentMeshFiles.DisplayName(objects[index]), Remember("file.recentobject", objects[index]), null, null);
                node.hint = objects[index];
                items.Add(node);
            }
            return items;
        }

        if (key == DynamicExportMesh)
        {
            items.Add(CWMenuNode.Command("FBX...", "file.exportmesh.fbx", null, null));
            items.Add(CWMenuNode.Command("glTF / GLB...", "file.exportmesh.glb", null, null));
            // Without fileCommands, the scaled exports are disabled and the hint gives a fixed
            // explanation instead of MeshScaleStatus.
            bool scaleReady = fileCommands != null && fileCommands.ScaleReady();
            string reason = fileCommands != null ? fileCommands.MeshScaleStatus() : "Measured export is not available.";
            items.Add(CWMenuNode.Separator());
            CWMenuNode stlScaled = CWMenuNode.Command("STL at measured size (mm)...", "file.exportmesh.stlscaled", null, null);
            CWMenuNode glbScaled = CWMenuNode.Command("glTF at measured size (m)...", "file.exportmesh.glbscaled", null, null);
            stlScaled.hint = reason; glbScaled.hint = reason;
            // Only the two measured-size exports depend on ScaleReady. FBX and glTF above stay
            // enabled whatever the scale state.
            stlScaled.disabled = !scaleReady; glbScaled.disabled = !scaleReady;
            items.Add(stlScaled); items.Add(glbScaled);
            return items;
        }

        return items;
    }

    /// <summary>
    /// Rebuilds and resends the whole tree, for example after the recent lists or the save state
    /// change. It does nothing before installation and, unlike TryInstallNow, does not call
    /// PushInitialState.
    /// </summary>
    public void RefreshMenus()
    {
        if (!installed) return;
        List<CWMenuNode> menus = BuildDefaultMenus();
        CWMenuBarBridge.SetMenu(CWMenuNode.MenusToJson(menus));
        PushDisabledState(menus);
    }

    /// <summary>
    /// Sends every node's enabled flag to the bridge, depth first, across all top-level menus. A
    /// null list is ignored.
    /// </summary>
    void PushDisabledState(List<CWMenuNode> menus)
    {
        if (menus == null) return;
        for (int index = 0; index < menus.Count; index++) PushDisabledState(menus[index]);
    }

    void PushDisabledState(CWMenuNode node)
    {
        if (node == null) return;
        // Nodes without a token, such as menus and separators built without one, are skipped, but
        // their children are still visited.
        if (!string.IsNullOrEmpty(node.token)) CWMenuBarBridge.SetEnabled(node.token, !node.disabled);
        if (node.items == null) return;
        for (int index = 0; index < node.items.Count; index++) PushDisabledState(node.items[index]);
    }

    /// <summary>
    /// Resolves a generated recents token to its path. A token never produced by Remember in this
    /// session only logs a warning. Opening goes through fileCommands.OpenPath and is silently
    /// skipped when fileCommands is not set.
    /// </summary>
    void OpenRemembered(string token)
    {
        string path;
        if (!tokenPaths.TryGetValue(token, out path))
        {
            Debug.LogWarning("[CWMenuBarController] Unknown recents token '" + token + "'. Nothing opened.");
            return;
        }
        if (fileCommands != null) fileCommands.OpenPath(path);
    }

    /// <summary>
    /// Public entry that runs a token immediately on the caller's thread, bypassing the queue and
    /// the empty-token filter in HandleNativeCommand.
    /// </summary>
    public void RunToken(string token)
    {
        Dispatch(token);
    }

    /// <summary>
    /// Builds a fresh node tree on every call. Items are included or left out depending on which
    /// tool references are set, and the disabled flags reflect the state of fileCommands at the
    /// moment of the call.
    /// </summary>
    public List<CWMenuNode> BuildDefaultMenus()
    {
        List<CWMenuNode> menus = new List<CWMenuNode>();

        CWMenuNode file = CWMenuNode.Menu("File");
        file.Add(CWMenuNode.Command("New...", "file.new", "n", "cmd"));
        file.Add(CWMenuNode.Command("Open Project...", "file.openprojectwindow", "o", "cmd"));
        CWMenuNode recentProjects = CWMenuNode.Menu("Open Recent Project");
        // The submenu carries both its dynamicKey and an initial item list, so it has entries even
        // before the bridge asks for the dynamic list.
        recentProjects.dynamicKey = DynamicRecentProjects;
        recentProjects.items = BuildDynamicSubmenu(DynamicRecentProjects);
        file.Add(recentProjects);
        file.Add(CWMenuNode.Separator());
        file.Add(CWMenuNode.Command("Add...", "file.importwindow", null, null));
        // Optional commands appear only when their handler reference is assigned, so the menu
        // never offers a command that Dispatch would drop.
        if (heightmapPanel != null)
            file.Add(CWMenuNode.Command("LightMesh...", "file.heightmapfromimage", null, null));
        if (terrainTool != null)
        {
            file.Add(CWMenuNode.Command("New Terrain", "file.newterrain", null, null));
            file.Add(CWMenuNode.Command("New Terrain From Heightmap...", "file.newterrainfromimage", null, null));
        }
        if (trimSheetTool != null)
        {
            file.Add(CWMenuNode.Command("New Trim Room", "file.newtrimroom", null, null));
        }
        CWMenuNode recentObjects = CWMenuNode.Menu("Import Recent Object");
        recentObjects.dynamicKey = DynamicRecentObjects;
        recentObjects.items = BuildDynamicSubmenu(DynamicRecentObjects);
        file.Add(recentObjects);
        file.Add(CWMenuNode.Separator());
        CWMenuNode saveProject = CWMenuNode.Command("Save Project", "file.save", "s", "cmd");
        // The no-file check comes first, so an unsaved new project gets the Save As hint, not the
        // no-changes hint. With fileCommands unset, Save stays enabled and Dispatch falls back to
        // projectsPanel.
        if (fileCommands != null && !fileCommands.HasProjectFile())
        {
            saveProject.disabled = true; saveProject.hint = "This project has no file yet - use Save Project As...";
        }
        else if (fileCommands != null && !fileCommands.CanSave())
        {
            saveProject.disabled = true; saveProject.hint = "Nothing has changed since the last save.";
        }
        file.Add(saveProject);
        // Shares the "s" key with Save Project and differs only by the added shift modifier.
        file.Add(CWMenuNode.Command("Save Project As...", "file.saveas", "s", "cmd+shift"));
        file.Add(CWMenuNode.Separator());
        file.Add(CWMenuNode.Command("Export...", "file.export", null, null));
        file.Add(CWMenuNode.Separator());
        file.Add(CWMenuNode.Command("Close", "file.close", "w", "cmd"));
        file.Add(CWMenuNode.Separator());
        // Quit is left out of the File menu only when running as a macOS player or in the macOS
        // editor.
        if (Application.platform != RuntimePlatform.OSXPlayer && Application.platform != RuntimePlatform.OSXEditor)
            file.Add(CWMenuNode.Command("Quit", "file.quit", null, null));
        menus.Add(file);

        CWMenuNode edit = CWMenuNode.Menu("Edit");
        edit.Add(CWMenuNode.Command("Undo", "edit.undo", "z", "cmd"));
        edit.Add(CWMenuNode.Command("Redo", "edit.redo", "z", "cmd+shift"));
        edit.Add(CWMenuNode.Separator());
        edit.Add(CWMenuNode.Command("Cut", "edit.cut", "x", "cmd"));
        edit.Add(CWMenuNode.Command("Copy", "edit.copy", "c", "cmd"));
        edit.Add(CWMenuNode.Command("Paste", "edit.paste", "v", "cmd"));
        edit.Add(CWMenuNode.Command("Copy Layer to Clipboard", "edit.copylayer", null, null));
        edit.Add(CWMenuNode.Separator());
        edit.Add(CWMenuNode.Command("Clear", "edit.clear", null, null));
        menus.Add(edit);

        CWMenuNode tools = CWMenuNode.Menu("Tools");
        tools.Add(CWMenuNode.Command("Brush", "tool.brush", null, null));
        tools.Add(CWMenuNode.Command("Text Stamp", "tool.text", null, null));
        tools.Add(CWMenuNode.Command("Eraser", "tool.eraser", null, null));
        tools.Add(CWMenuNode.Command("Eyedropper", "tool.eyedropper", null, null));
        tools.Add(CWMenuNode.Command("Line", "tool.line", null, null));
        tools.Add(CWMenuNode.Command("Fill", "tool.seedfill", null, null));
        tools.Add(CWMenuNode.Command("Lasso Brush", "tool.brushlasso", null, null));
        tools.Add(CWMenuNode.Command("Polygon Brush", "tool.brushpoly", null, null));
        tools.Add(CWMenuNode.Command("Circle Brush", "tool.brushcircle", null, null));
        tools.Add(CWMenuNode.Command("Rectangle Brush", "tool.brushrect", null, null));
        tools.Add(CWMenuNode.Command("Region Fill", "tool.regionfill", null, null));
        tools.Add(CWMenuNode.Command("Clone Stamp", "tool.stamp", null, null));
        tools.Add(CWMenuNode.Command("Mirror Brush", "tool.mirror", null, null));
        tools.Add(CWMenuNode.Command("Blur Brush", "tool.blur", null, null));
        tools.Add(CWMenuNode.Command("Sharpen Brush", "tool.sharpen", null, null));
        tools.Add(CWMenuNode.Command("Thin Brush", "tool.thin", null, null));
        tools.Add(CWMenuNode.Command("Glow Brush", "tool.glow", null, null));
        tools.Add(CWMenuNode.Command("Dirt", "tool.dirt", null, null));
        tools.Add(CWMenuNode.Separator());
        tools.Add(CWMenuNode.Command("Select Connected", "tool.connectedselect", null, null));
        tools.Add(CWMenuNode.Command("Focus", "tool.focus", null, null));
        tools.Add(CWMenuNode.Command("Ghosting", "tool.ghost", null, null));
        tools.Add(CWMenuNode.Separator());
        tools.Add(CWMenuNode.Command("Light", "tool.light", null, null));
        tools.Add(CWMenuNode.Command("Wire Reveal", "tool.wirereveal", null, null));
        tools.Add(CWMenuNode.Separator());
        tools.Add(CWMenuNode.Command("Auspex Trium", "tool.auspex", null, null));
        menus.Add(tools);

        CWMenuNode view = CWMenuNode.Menu("View");
        view.Add(CWMenuNode.Command("Paint Settings", "view.paint", null, null));
        view.Add(CWMenuNode.Command("Mesh Settings", "view.meshes", null, null));
        view.Add(CWMenuNode.Command("Light Settings", "view.lighting", null, null));
        view.Add(CWMenuNode.Command("User Settings", "view.settings", null, null));
        view.Add(CWMenuNode.Command("Library", "view.library", null, null));
        menus.Add(view);

        CWMenuNode window = CWMenuNode.Menu("Window");
        // Selector entries carry an AppKit action name instead of a command token. Dispatch has no
        // case for these names.
        window.Add(CWMenuNode.Selector("Minimize", "performMiniaturize:", "m", "cmd"));
        window.Add(CWMenuNode.Selector("Zoom", "performZoom:", null, null));
        window.Add(CWMenuNode.Separator());
        window.Add(CWMenuNode.Command("Welcome Window", "window.welcome", null, null));
        window.Add(CWMenuNode.Separator());
        window.Add(CWMenuNode.Selector("Bring All to Front", "arrangeInFront:", null, null));
        menus.Add(window);

        CWMenuNode help = CWMenuNode.Menu("Help");
        help.Add(CWMenuNode.Command("Tutorial", "help.tutorial", null, null));
        help.Add(CWMenuNode.Separator());
        help.Add(CWMenuNode.Command("JalnoNor Help / Docs", "help.docs", null, null));
        help.Add(CWMenuNode.Command("Video Tutorials", "help.youtube", null, null));
        menus.Add(help);

        return menus;
    }

    /// <summary>
    /// Initial flags sent once, right after installation: Cut is disabled, while Undo and Redo
    /// start enabled until SetUndoAvailable and SetRedoAvailable are called with other values.
    /// </summary>
    void PushInitialState()
    {
        CWMenuBarBridge.SetEnabled("edit.cut", false);
        SetUndoAvailable(true);
        SetRedoAvailable(true);
    }

    /// <summary>
    /// Public setters for other components. They send the flag directly to the bridge, even before
    /// installation, and do not change the node tree.
    /// </summary>
    public void SetUndoAvailable(bool available) { CWMenuBarBridge.SetEnabled("edit.undo", available); }
    public void SetRedoAvailable(bool available) { CWMenuBarBridge.SetEnabled("edit.redo", available); }

    /// <summary>
    /// Callback for the bridge event. It only enqueues, deferring all work to Update. Null or empty
    /// tokens are dropped here.
    /// </summary>
    void HandleNativeCommand(string token)
    {
        if (string.IsNullOrEmpty(token)) return;
        lock (pendingLock)
        {
            pending.Enqueue(token);
        }
    }

    /// <summary>
    /// Runs one command token. Generated recents tokens are matched by prefix first, and everything
    /// else is matched exactly in the switch. Several cases, such as app.about, file.open and the
    /// starter and export tokens, have no entry in BuildDefaultMenus and arrive through RunToken or
    /// other tokens from the bridge. Unknown tokens are only logged.
    /// </summary>
    void Dispatch(string token)
    {
        // The null check guards StartsWith. A null token skips this block and reaches the default
        // case of the switch.
        if (!string.IsNullOrEmpty(token))
        {
            // The prefixes include the trailing dot, matching the "prefix.N" form built by
            // Remember, so "file.recentprojects" still reaches its own case below.
            if (token.StartsWith("file.recentproject.") || token.StartsWith("file.recentobject."))
            {
                OpenRemembered(token);
                return;
            }
        }
        switch (token)
        {
            case "app.about":
                if (welcomeWindow != null) welcomeWindow.SetOpen(true);
                break;
            // Handlers are tried in order of preference: fileCommands, then the new-project
            // window, then clearing the mesh panel. Only the first one that is set runs.
            case "file.new":
                if (fileCommands != null) fileCommands.New();
                else if (newProjectWindow != null) newProjectWindow.SetOpen(true);
                else if (meshPanel != null) meshPanel.ClearFromMenu();
                break;
            case "file.close":
                if (fileCommands != null) fileCommands.CloseAll();
                else if (meshPanel != null) meshPanel.ClearFromMenu();
                break;
            case "file.quit":
                if (fileCommands != null) fileCommands.Quit();
                break;
            case "file.starter.square": case "file.starter.sphere": case "file.starter.roblox": case "file.starter.skybox":
            case "file.starter.box": case "file.starter.ninesquare": case "file.starter.polytoria":
            case "file.starter.robloxr15": case "file.starter.spherical": case "file.starter.photomesh": case "file.starter.dynamichead": case "file.starter.grass":
                // Passes the suffix after "file.starter.", so "file.starter.box" calls
                // Starter("box").
                if (fileCommands != null) fileCommands.Starter(token.Substring("file.starter.".Length));
                break;
            case "file.open":
                if (fileCommands != null) fileCommands.Open();
                else if (projectsPanel != null) projectsPanel.OpenFromDialog();
                break;
            case "file.heightmapfromimage":
                if (heightmapPanel != null) heightmapPanel.SetOpen(true);
                break;
            case "file.newterrain":
                // Arm is called before the new object is created. If starterCameraFramer is unset,
                // creation still proceeds.
                if (starterCameraFramer != null) starterCameraFramer.Arm();
                if (terrainTool != null) terrainTool.NewTerrainAndSelect();
                break;
            case "file.newterrainfromimage":
                if (starterCameraFramer != null) starterCameraFramer.Arm();
                if (terrainTool != null) terrainTool.NewTerrainFromHeightmapAndSelect();
                break;
            case "file.newtrimroom":
                if (starterCameraFramer != null) starterCameraFramer.Arm();
                if (trimSheetTool != null) trimSheetTool.NewRoomAndSelect();
                break;
            case "file.openprojectwindow":
                if (projectsPanel != null) projectsPanel.Open();
                break;
            case "file.openmodel":
                if (appManager != null) appManager.ImportModel();
                break;
            case "file.openproject":
                if (projectsPanel != null) projectsPanel.OpenFromDialog();
                break;
            case "file.recentprojects":
                if (projectsPanel != null) projectsPanel.Open();
                break;
            case "file.save":
                if (fileCommands != null) fileCommands.Save();
                else if (projectsPanel != null) projectsPanel.SaveCurrentOrOpen();
                break;
            case "file.saveas":
                if (fileCommands != null) fileCommands.SaveAs();
                else if (projectsPanel != null) projectsPanel.SaveAs();
                break;
            case "file.openref":
                if (fileCommands != null) fileCommands.ImportReferenceImage();
                else if (referenceImages != null) referenceImages.AddReferenceImage();
                break;
            case "file.openrefmesh":
                if (fileCommands != null) fileCommands.ImportReferenceMesh();
                break;
            case "file.exporttextures":
                if (fileCommands != null) fileCommands.ExportTextures();
                break;
            case "file.exporttexturesas":
                if (fileCommands != null) fileCommands.ExportTexturesAs();
                break;
            case "file.importwindow":
                if (importWindow != null) importWindow.Toggle();
                break;
            case "file.export":
                if (exportPlanWindow != null) exportPlanWindow.Open();
                break;
            case "file.exportformats":
                if (exportFormatsWindow != null) exportFormatsWindow.Open();
                break;
            case "file.exportmesh.fbx":
                if (fileCommands != null) fileCommands.ExportMeshFbx();
                break;
            case "file.exportmesh.glb":
                if (fileCommands != null) fileCommands.ExportMeshGlb();
                break;
            case "file.exportmesh.stlscaled":
                if (fileCommands != null) fileCommands.ExportMeshStlScaled();
                break;
            case "file.exportmesh.glbscaled":
                if (fileCommands != null) fileCommands.ExportMeshGlbScaled();
                break;
            case "file.saveimages":
                if (saveDialog != null) saveDialog.Show();
                break;
            case "file.robloxavatar":
                if (robloxAvatar != null) robloxAvatar.OpenAvatar();
                break;
            case "file.robloxexport":
                if (robloxExportDialog != null) robloxExportDialog.Show();
                break;
            case "file.robloxr15avatar":
                if (r15Avatar != null) r15Avatar.OpenAvatar();
                break;
            case "file.robloxr15export":
                if (r15ExportDialog != null) r15ExportDialog.Show();
                break;
            case "file.skybox":
                if (skybox != null) skybox.OpenSkybox();
                break;
            case "file.skyboxexport":
                if (skyboxExporter != null) skyboxExporter.ExportSkybox();
                break;
            case "edit.undo":
                if (shortcuts != null) shortcuts.Undo();
                break;
            case "edit.redo":
                if (shortcuts != null) shortcuts.Redo();
                break;
            case "edit.copy":
                // The generic router gets the first chance. When TryCopy returns true, the image
                // copy is skipped entirely.
                if (EditCommandRouter.TryCopy()) break;
                if (copyImage != null) copyImage.CopyResultToClipboard();
                break;
            case "edit.paste":
                if (EditCommandRouter.TryPaste()) break;
                if (pasteImage != null) pasteImage.TryPasteImage();
                break;
            case "edit.copylayer":
                // Needs both references, because the layer copied is whichever one is active when
                // the command runs.
                if (copyImage != null && layerManager != null) copyImage.CopyLayerToClipboard(layerManager.GetActiveLayerIndex());
                break;
            case "edit.clear":
                if (meshPanel != null) meshPanel.ClearFromMenu();
                break;
            case "tool.brush":
                if (toolsPanel != null) toolsPanel.SelectBrush();
                break;
            case "tool.text":
                if (toolsPanel != null) toolsPanel.SelectText();
                break;
            case "tool.eraser":
                if (toolsPanel != null) toolsPanel.SelectEraser();
                break;
            case "tool.eyedropper":
                if (toolsPanel != null) toolsPanel.SelectEyedropper();
                break;
            case "tool.line":
                if (toolsPanel != null) toolsPanel.SelectLine();
                break;
            case "tool.regionfill":
                if (toolsPanel != null) toolsPanel.SelectRegionFill();
                break;
            case "tool.brushlasso":
                if (toolsPanel != null) toolsPanel.SelectShapeBrush(RegionFillController.ShapeMode.Lasso);
                break;
            case "tool.brushpoly":
                if (toolsPanel != null) toolsPanel.SelectShapeBrush(RegionFillController.ShapeMode.Polygon);
                break;
            case "tool.brushcircle":
                if (toolsPanel != null) toolsPanel.SelectShapeBrush(RegionFillController.ShapeMode.Circle);
                break;
            case "tool.brushrect":
                if (toolsPanel != null) toolsPanel.SelectShapeBrush(RegionFillController.ShapeMode.Rectangle);
                break;
            case "tool.seedfill":
                if (toolsPanel != null) toolsPanel.SelectSeedFill();
                break;
            case "tool.connectedselect":
                if (toolsPanel != null) toolsPanel.SelectConnectedSelect();
                break;
            case "tool.stamp":
                if (toolsPanel != null) toolsPanel.SelectStamp();
                break;
            case "tool.mirror":
                if (toolsPanel != null) toolsPanel.SelectMirror();
                break;
            case "tool.blur":
                if (toolsPanel != null) toolsPanel.SelectBlur();
                break;
            case "tool.sharpen":
                if (toolsPanel != null) toolsPanel.SelectSharpen();
                break;
            case "tool.thin":
                if (toolsPanel != null) toolsPanel.SelectThin();
                break;
            case "tool.glow":
                if (toolsPanel != null) toolsPanel.SelectGlow();
                break;
            case "tool.dirt":
                if (toolsPanel != null) toolsPanel.SelectDirt();
                break;
            case "tool.focus":
                if (toolsPanel != null) toolsPanel.SelectFocus();
                break;
            case "tool.ghost":
                if (toolsPanel != null) toolsPanel.SelectGhosting();
                break;
            case "tool.light":
                if (toolsPanel != null) toolsPanel.SelectLight();
                break;
            case "tool.wirereveal":
                if (toolsPanel != null) toolsPanel.SelectWireReveal();
                break;
            case "tool.auspex":
                if (toolsPanel != null) toolsPanel.SelectAuspex();
                break;
            case "view.paint":
                if (modeController != null) modeController.SetMode(ModeController.UIMode.Paint);
                break;
            case "view.meshes":
                if (modeController != null) modeController.SetMode(ModeController.UIMode.Meshes);
                break;
            case "view.lighting":
                if (modeController != null) modeController.SetMode(ModeController.UIMode.Lighting);
                break;
            case "view.settings":
                if (modeController != null) modeController.SetMode(ModeController.UIMode.Settings);
                break;
            case "view.library":
                if (modeController != null) modeController.SetMode(ModeController.UIMode.Library);
                break;
            case "window.welcome":
                if (welcomeWindow != null) welcomeWindow.Toggle();
                break;
            case "help.tutorial":
                if (tutorial != null) tutorial.StartTour();
                break;
            case "help.docs":
                // An unset or empty URL makes this a silent no-op, not an attempt to open an empty
                // address.
                if (welcomeWindow != null && !string.IsNullOrEmpty(welcomeWindow.documentationUrl))
                    Application.OpenURL(welcomeWindow.documentationUrl);
                break;
            case "help.youtube":
                if (welcomeWindow != null && !string.IsNullOrEmpty(welcomeWindow.youtubeUrl))
                    Application.OpenURL(welcomeWindow.youtubeUrl);
                break;
            // Handled explicitly with no action so that Cut, which is present in the Edit menu, is
            // not logged as an unhandled token.
            case "edit.cut":
                break;
            default:
                Debug.Log("[CWMenuBarController] Unhandled menu token: " + token);
                break;
        }
    }
}
