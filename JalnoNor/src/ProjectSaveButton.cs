using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Title-bar button that saves the current project without opening the Save As dialog.
/// </summary>
/// <remarks>
/// The button is only enabled when there is something to save: a loaded mesh, commited paint strokes, layer state changes, or a newly imported asset pending first save.
/// </remarks>
public class ProjectSaveButton : MonoBehaviour
{
    [Header("Links")]
    public ProjectManager projectManager; // Project manager that saves the open project and tracks unsaved assets and layer state.
    public ProjectsPanelController projectsPanel; // Learn the open project's path so save-in-place can find it.
    public PaintEngine paintEngine; // Source of paint strokes pending a save.
    public UIThemeController theme; // Colour source for the dirty tint. Located automatically if not assigned.
    public ProjectSaveMenu saveMenu; // Save dropdown, closed when the button is hidden or disabled.

    [Header("")]
    public bool hidden; // Keeps the title-bar button hidden.
    public Color cleanTint = new Color(0.78f, 0.80f, 0.84f, 1f); // Icon tint when there are no unsaved changes. Off-white with a slight blue tint.
    public string dirtyReason = ""; // Why the button currently reads as dirty (printed to the Console).
    public bool logDirtyChanges; // When true, prints each dirty transition to the Console. Off by default, leave it off for shipping builds.

    private Button button;
    private VisualElement glyph;
    private bool haveEnabled;
    private bool haveDirty;
    private bool ready;

    /// <summary>
    /// Binds the button, styles its icon glyph, and applies the initial enabled and dirty states.
    /// </summary>
    /// <param name="doc">The title-bar UIDocument holding #project-save-btn.</param>
    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;

        VisualElement root = doc.rootVisualElement;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        button = root.Q<Button>("project-save-btn");
        if (button == null) return;

        button.text = string.Empty;
        button.style.paddingLeft = 0f;
        button.style.paddingRight = 0f;
        button.style.paddingTop = 0f;
        button.style.paddingBottom = 0f;

        button.style.width = 32f;
        button.style.height = 32f;
        button.tooltip = "Save project (updates the open project file)";

        glyph = new VisualElement();
        // The glyph centers and sizes itself from the base class, so the parent's layout does not
        // need restating here.
        glyph.AddToClassList("btn-glyph");            // base centers + sizes without re-stating the parent
        // Clicks pass through to the button, so the glyph never swallows the click.
        glyph.pickingMode = PickingMode.Ignore;       // clicks land on the button, not the glyph
        glyph.style.width = Length.Percent(100f);
        glyph.style.height = Length.Percent(100f);
        glyph.style.marginLeft = 0f;
        glyph.style.marginRight = 0f;
        glyph.style.marginTop = 0f;
        glyph.style.marginBottom = 0f;

        Texture2D tex = Resources.Load<Texture2D>("Icons/SaveIcon");
        if (tex != null) glyph.style.backgroundImage = new StyleBackground(tex);

        button.Add(glyph);
        button.clicked += OnClicked;

        ready = true;

        // Settle the visual state right away; Update() keeps it in sync afterwards.
        haveEnabled = CanSave();
        ApplyEnabled(haveEnabled);

        haveDirty = IsDirty();
        ApplyTint(haveDirty);
    }

    /// <summary>
    /// Unsubscribes from the button's click event on destruction.
    /// </summary>
    void OnDestroy()
    {
        if (button != null) button.clicked -= OnClicked;
    }

    /// <summary>
    /// Runs OnClicked when there is something to save, otherwise does nothing.
    /// </summary>
    /// <returns>
    /// true if a save was performed. The caller is the window-level Cmd/Ctrl+S handler, which only consumes the keystroke when this returns true
    /// </returns>
    public bool TrySave() {
        if (!CanSave())
        {
            return false;
        }
        else
        {
            OnClicked();
            return true;
        }
    }

    /// <summary>
    /// Saves the open project through the Projects panel when available, otherwise through the project manager.
    /// </summary>
    private void OnClicked()
    {
        // Re-checked here because the click handler can run through TrySave and button events, not
        // only the enabled button.
        if (!CanSave()) return;

        // The Projects panel route is preferred because it knows the open project's path; the
        // manager is used only when there is no panel.
        if (projectsPanel != null)
        {
            projectsPanel.SaveCurrentOrOpen();
            return;
        }

        if (projectManager != null) projectManager.SaveCurrentProject();
    }

    /// <summary>
    /// Polls the save-ability and dirty state each frame and applies changes to the enabled state and tint.
    /// </summary>
    void Update()
    {
        if (!ready || button == null) return;

        bool canSave = CanSave();
        if (canSave != haveEnabled)
        {
            ApplyEnabled(canSave);
            haveEnabled = canSave;
        }

        // While disabled, the dirty state is not polled; ApplyEnabled(false) has already forced a
        // clean tint and set haveDirty to false.
        if (!canSave) return;   // disabled, nothing more to track

        bool dirty = IsDirty();
        if (dirty != haveDirty)
        {
            if (logDirtyChanges) Debug.Log("[ProjectSaveButton] dirty -> " + dirty + (dirty ? "  because: " + dirtyReason : "  (clean)"));
            ApplyTint(dirty);
            haveDirty = dirty;
        }
    }

    /// <summary>
    /// True when there is committed workspace content that can write to the open project path
    /// </summary>
    public bool CanSave()
    {
        // A saveable mesh alone enables saving, even when none of the dirty flags are set.
        if (projectsPanel != null && projectsPanel.HasSaveableMesh()) return true;
        return HasLoadedAssets() || HasPaintEdits() || HasLayerStateEdits();
    }


    /// <summary>
    /// Returns true when there is a projectManager reference and it has new unsaved assets
    /// </summary>
    private bool HasLoadedAssets()
    {
        return projectManager != null && projectManager.assetsDirty;
    }
    private bool HasPaintEdits()
    {
        return paintEngine != null && paintEngine.HasUnsavedPaintEdits();
    }
    private bool HasLayerStateEdits()
    {
        return projectManager != null && projectManager.layerStateDirty;
    }

    /// <summary>
    /// True when there are unsaved changes
    /// </summary>
    public bool HasUnsavedChanges()
    {
        return IsDirty();
    }


    /// <summary>
    /// Checks every condition in order to detect if changes are unsaved, recording the reason in dirtyReason.
    /// </summary>
    private bool IsDirty()
    {
        // Order matters only for which reason is recorded: paint edits take precedence over asset
        // and layer changes.
        if (HasPaintEdits()) { dirtyReason = "paint edits since the last save (paintEngine.HasUnsavedPaintEdits)"; return true; }
        if (HasLoadedAssets()) { dirtyReason = "content added this session (projectManager.assetsDirty)"; return true; }
        if (HasLayerStateEdits()) { dirtyReason = "layer visibility changed (projectManager.layerStateDirty)"; return true; }

        // Projects with a project file and none of the changes above are clean.
        if (projectManager != null && !string.IsNullOrEmpty(projectManager.currentProjectFilePath))
        { dirtyReason = ""; return false; }

        // A mesh is loaded but the session has no project file yet.
        if (projectsPanel != null && projectsPanel.HasSaveableMesh()) { dirtyReason = "a mesh is loaded and the session has no project file yet"; return true; }

        dirtyReason = "";
        return false; // nothing worth saving
    }

    /// <summary>
    /// Shows or hides the button, closing the save dropdown menu when it's hidden.
    /// </summary>
    public void SetHidden(bool value)
    {
        hidden = value;
        if (button != null) button.style.display = hidden ? DisplayStyle.None : DisplayStyle.Flex;
        if (hidden && saveMenu != null) saveMenu.Close();
    }


    /// <summary>
    /// Applies the enabled state and tooltip, and the disabled visual styling when there is nothing to save.
    /// </summary>
    private void ApplyEnabled(bool enabled)
    {
        if (button != null)
        {
            // Display is reapplied here so the hidden flag also holds when the enabled state
            // changes.
            button.style.display = hidden ? DisplayStyle.None : DisplayStyle.Flex;
            button.SetEnabled(enabled);
            button.tooltip = enabled ? "Save project (updates the open project file)" : "Save project (nothing to save yet)";
        }

        // A disabled button should not keep its menu open
        if (!enabled)
        {
            if (saveMenu != null) saveMenu.Close();
            ApplyTint(false);
            // Keeps the cached state in line with the forced clean tint, so Update re-tints once
            // saving is re-enabled and the work is dirty.
            haveDirty = false;
        }
    }



    /// <summary>
    /// Dirty uses the theme's vivid accent colour, clean uses cleanTint.
    /// </summary>
    private void ApplyTint(bool dirty)
    {
        if (glyph == null) return;

        // Without a theme, even dirty state falls back to cleanTint.
        Color c = dirty && theme != null ? theme.GetAccentVivid() : cleanTint;
        glyph.style.unityBackgroundImageTintColor = c;
    }
}
