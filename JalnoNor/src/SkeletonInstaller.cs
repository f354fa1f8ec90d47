/*
 * Creates or reuses one SkeletonInstaller object and links the skeleton tool's components to each
 * other and to the editor services passed in. Install looks for an existing instance, returns it
 * untouched if it is already wired, and otherwise creates or reparents it and calls Wire. Wire
 * adds every component to the same GameObject, fills in their cross-references, and subscribes to
 * the importer's model-loaded event. After that, OnModelLoaded tells a reload of the same model
 * apart from a new one, and OnDestroy removes the subscription.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Controllers;

/// <summary>Wires the skeleton tool beside the normal decal/line tools.</summary>
public class SkeletonInstaller : MonoBehaviour
{
    public SkeletonSettings              settings;
    public SkeletonSelection             selection;
    public SkeletonSelectionOverlay      selectionOverlay;
    public SkeletonCursorOverlay         cursorOverlay;
    public SkeletonOptionBar             optionBar;
    public SkeletonTool                  tool;
    public ModelImporter                 modelImporter;
    public GameObject                    lastModel;
    public bool                          wired;

    public static SkeletonInstaller Install(Transform parent,
                                            UIDocument      uiDoc,
                                            PbrDecalTool    decalTool,
                                            ModelImporter   modelImporter,
                                            OrbitCamera     orbitCam,
                                            PaintInputBlocker inputBlocker,
                                            SubmeshVisibilityController submeshVisibility,
                                            StatusBarController statusBar,
                                            ToolsPanel          toolsPanel)
    {
        // Passing true includes inactive objects, so a disabled installer is reused rather than
        // duplicated.
        var existing = FindObjectOfType<SkeletonInstaller>(true);
        // An instance that is already wired is returned as it is; the parent and the other
        // arguments of this call are then ignored.
        if (existing != null && existing.wired) return existing;
        if (existing == null)
            existing = new GameObject("Skeleton").AddComponent<SkeletonInstaller>();
        // With worldPositionStays set to false, the object keeps its local transform values under
        // the new parent.
        if (parent != null) existing.transform.SetParent(parent, false);
        existing.Wire(uiDoc, decalTool, modelImporter, orbitCam, inputBlocker,
                            submeshVisibility, statusBar, toolsPanel);
        return existing;
    }

    public void Wire(UIDocument uiDoc, PbrDecalTool decalTool, ModelImporter importer,
                     OrbitCamera orbitCam, PaintInputBlocker inputBlocker,
                     SubmeshVisibilityController visibility, StatusBarController statusBar,
                     ToolsPanel toolsPanel)
    {
        // This guard makes Wire run once; a second pass would add duplicate components and
        // subscribe OnModelLoaded twice.
        if (wired) return;
        modelImporter = importer;
        // Seeding lastModel with the model that is already loaded makes a later load event for
        // that same model count as a refresh, not a change.
        lastModel     = importer != null ? importer.currentModel : null;

        settings          = gameObject.AddComponent<SkeletonSettings>();
        // Settings are loaded right after the component is added, before any other component is
        // given the reference.
        settings.Load();
        selection         = gameObject.AddComponent<SkeletonSelection>();
        selection.modelImporter        = importer;
        selection.submeshVisibility    = visibility;
        selectionOverlay  = gameObject.AddComponent<SkeletonSelectionOverlay>();
        selectionOverlay.selection = selection;
        // Hook is called only after the overlay's selection field has been assigned.
        selectionOverlay.Hook();
        tool              = gameObject.AddComponent<SkeletonTool>();
        // The memory log lives on the same object, and the tool owns the reference; its decal tool
        // is set further down, once decalTool is assigned to the tool.
        tool.memoryLog    = gameObject.AddComponent<SkeletonMemoryLog>();
        cursorOverlay     = gameObject.AddComponent<SkeletonCursorOverlay>();
        optionBar         = gameObject.AddComponent<SkeletonOptionBar>();
        // The fence, its input and its overlay share one SkeletonFence instance; their tool
        // back-references are set after the tool's fields are filled.
        var fence = gameObject.AddComponent<SkeletonFence>();
        var fenceInput = gameObject.AddComponent<SkeletonFenceInput>();
        var fenceOverlay = gameObject.AddComponent<SkeletonFenceOverlay>();
        fenceInput.fence = fence;
        fenceOverlay.fence = fence;
        fenceOverlay.uiDocument = uiDoc;

        tool.uiDocument               = uiDoc;
        tool.settings                 = settings;
        // The scene search includes inactive objects and can yield null if no DecalSettings
        // exists.
        tool.brushSettings            = FindObjectOfType<DecalSettings>(true);
        tool.selection                = selection;
        tool.selectionOverlay         = selectionOverlay;
        tool.cursorOverlay            = cursorOverlay;
        tool.optionBar                = optionBar;
        tool.decalTool                = decalTool;
        tool.memoryLog.decalTool      = decalTool;
        tool.paintInputBlocker        = inputBlocker;
        tool.orbitCamera              = orbitCam;
        tool.modelImporter            = importer;
        tool.statusBar                = statusBar;
        tool.toolsPanel               = toolsPanel;
        tool.fence                    = fence;
        tool.fenceInput               = fenceInput;
        tool.fenceOverlay             = fenceOverlay;
        var picker = gameObject.AddComponent<SkeletonPicker>();
        picker.decalTool = decalTool;
        tool.picker = picker;
        fenceInput.tool = tool;
        fenceOverlay.tool = tool;
        // The tools panel's ribbon tool is preferred, and a scene-wide search is the fallback when
        // no panel is given.
        tool.ribbonTool = toolsPanel != null ? toolsPanel.ribbonPathTool
                                             : FindObjectOfType<RibbonPathTool>(true);
        cursorOverlay.uiDocument      = uiDoc;
        cursorOverlay.tool            = tool;
        optionBar.uiDocument          = uiDoc;
        optionBar.theme               = FindObjectOfType<UIThemeController>(true);
        optionBar.tool                = tool;

        // The event is subscribed only when there is an importer; OnDestroy unsubscribes through
        // the modelImporter field set above, so both refer to the same importer.
        if (importer != null)
            importer.OnModelLoaded += OnModelLoaded;
        // Setting wired last means that an exception earlier in Wire leaves it false, so a later
        // Install call will try again.
        wired = true;
    }

    void OnModelLoaded(GameObject model)
    {
        // A repeated load of the current model only refreshes the selection's world data and does
        // not reset the tool.
        if (model == lastModel)
        {
            if (selection != null) selection.RefreshWorld();
            return;
        }
        lastModel = model;
        // A different model updates lastModel first, so a following event for the same model takes
        // the refresh path.
        if (tool != null) tool.OnModelChanged();
    }

    void OnDestroy()
    {
        // Unsubscribing keeps the importer's event from calling back into a destroyed component.
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= OnModelLoaded;
    }
}
