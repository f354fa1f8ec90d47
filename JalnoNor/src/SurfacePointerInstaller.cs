/*
 * Finds or creates one installer object and, on its first wiring, adds the Pointer tool, overlay
 * and option bar as components beside it, links them to the shared UI document and theme, then
 * creates one adapter per editable family, each bound to its authoring tool and appended to the
 * tool's adapter list. Copy/paste is then registered with the edit router and color apply is
 * attached. The wired flag makes later Install or Wire calls return early instead of adding a
 * second set of components.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Adds the Pointer tool with its overlay and option bar, one adapter per
// editable family, the edit-router copy/paste entry and color apply.
public class SurfacePointerInstaller : MonoBehaviour
{
  public SurfacePointerTool tool;
  public SurfacePointerOverlay overlay;
  public SurfacePointerOptionBar optionBar;
  public HairLinePointerAdapter hairAdapter;
  public TextPathPointerAdapter textAdapter;
  public RibbonPathPointerAdapter ribbonAdapter;
  public MechaLinePointerAdapter mechaLineAdapter;
  public VinePathPointerAdapter vineAdapter;
  public SpiderWebPointerAdapter webAdapter;
  public CablePointerAdapter cableAdapter;
  public PbrDecalPointerAdapter decalAdapter;
  public SkeletonPointerAdapter skeletonAdapter;
  public bool wired;

  public static SurfacePointerInstaller Install(
    Transform parent, UnityEngine.UIElements.UIDocument uiDoc, ToolsPanel toolsPanel,
    PaintInputBlocker inputBlocker, OrbitCamera orbitCam,
    ModelImporter modelImporter, StatusBarController statusBar,
    SubmeshVisibilityController submeshVisibility)
  {
    // Passing true also finds installers on inactive objects. A found but unwired installer is
    // wired in place, and a new GameObject is made only when none exists.
    SurfacePointerInstaller existing = Object.FindObjectOfType<SurfacePointerInstaller>(true);
    if (existing != null && existing.wired) return existing;
    SurfacePointerInstaller inst = existing;
    if (inst == null)
    {
      GameObject go = new GameObject("SurfacePointer");
      inst = go.AddComponent<SurfacePointerInstaller>();
    }
    // False keeps the installer's local position, rotation and scale instead of preserving its
    // world placement under the new parent.
    if (parent != null) inst.transform.SetParent(parent, false);
    inst.Wire(uiDoc, toolsPanel, inputBlocker, orbitCam, modelImporter, statusBar,
              submeshVisibility);
    return inst;
  }

  public void Wire(UIDocument uiDoc, ToolsPanel toolsPanel, PaintInputBlocker inputBlocker,
                   OrbitCamera orbitCam, ModelImporter modelImporter,
                   StatusBarController statusBar, SubmeshVisibilityController submeshVisibility)
  {
    if (wired) return;
    // The theme may be null when none exists in the scene; it is handed to the overlay and option
    // bar unchecked.
    UIThemeController theme = Object.FindObjectOfType<UIThemeController>(true);
    tool = gameObject.AddComponent<SurfacePointerTool>();
    overlay = gameObject.AddComponent<SurfacePointerOverlay>();
    optionBar = gameObject.AddComponent<SurfacePointerOptionBar>();
    tool.uiDocument = uiDoc;
    tool.toolsPanel = toolsPanel;
    tool.paintInputBlocker = inputBlocker;
    tool.orbitCamera = orbitCam;
    tool.modelImporter = modelImporter;
    tool.statusBar = statusBar;
    tool.submeshVisibility = submeshVisibility;
    tool.overlay = overlay;
    tool.optionBar = optionBar;

    overlay.uiDocument = uiDoc;
    overlay.tool = tool;
    overlay.theme = theme;
    optionBar.uiDocument = uiDoc;
    optionBar.theme = theme;
    optionBar.tool = tool;

    hairAdapter = gameObject.AddComponent<HairLinePointerAdapter>();
    hairAdapter.kindName = "Hair line";
    hairAdapter.toolId = "hairbrush";
    // With no ToolsPanel, each adapter falls back to a scene search (inactive objects included)
    // for its tool. Add then stores that null panel, so ToolActive returns false for every
    // adapter.
    hairAdapter.tool = (toolsPanel != null ? toolsPanel.hairBrushTool
                                           : Object.FindObjectOfType<HairBrushTool>(true));
    // Adapters are appended to tool.adapters in the order they are added here.
    Add(hairAdapter, toolsPanel);

    textAdapter = gameObject.AddComponent<TextPathPointerAdapter>();
    textAdapter.kindName = "Text path";
    textAdapter.toolId = "textpath";
    textAdapter.tool = (toolsPanel != null ? toolsPanel.textPathTool
                                           : Object.FindObjectOfType<TextPathTool>(true));
    Add(textAdapter, toolsPanel);

    vineAdapter = gameObject.AddComponent<VinePathPointerAdapter>();
    vineAdapter.kindName = "Vine";
    vineAdapter.toolId = "vinepath";
    vineAdapter.tool = (toolsPanel != null ? toolsPanel.vinePathTool
                                           : Object.FindObjectOfType<VinePathTool>(true));
    Add(vineAdapter, toolsPanel);

    webAdapter = gameObject.AddComponent<SpiderWebPointerAdapter>();
    webAdapter.kindName = "Spider web";
    webAdapter.toolId = "spiderweb";
    webAdapter.tool = (toolsPanel != null ? toolsPanel.spiderWebTool
                                          : Object.FindObjectOfType<SpiderWebTool>(true));
    Add(webAdapter, toolsPanel);

    cableAdapter = gameObject.AddComponent<CablePointerAdapter>();
    cableAdapter.kindName = "Cable / pipe";
    cableAdapter.toolId = "cablepipe";
    cableAdapter.tool = (toolsPanel != null ? toolsPanel.cablePipeTool
                                            : Object.FindObjectOfType<CableTool>(true));
    Add(cableAdapter, toolsPanel);

    ribbonAdapter = gameObject.AddComponent<RibbonPathPointerAdapter>();
    ribbonAdapter.kindName = "Track";
    ribbonAdapter.toolId = "ribbonpath";
    ribbonAdapter.tool = (toolsPanel != null ? toolsPanel.ribbonPathTool
                                             : Object.FindObjectOfType<RibbonPathTool>(true));
    Add(ribbonAdapter, toolsPanel);

    mechaLineAdapter = gameObject.AddComponent<MechaLinePointerAdapter>();
    mechaLineAdapter.kindName = "Mecha line";
    mechaLineAdapter.toolId = "mechaline";
    mechaLineAdapter.mechaLines = true;
    // This reuses the tool just assigned to the ribbon adapter, so this block must stay after the
    // ribbon block or it would copy a null.
    mechaLineAdapter.tool = ribbonAdapter.tool;
    mechaLineAdapter.mechaLineTool = (toolsPanel != null ? toolsPanel.mechaLineTool
                                                         : Object.FindObjectOfType<MechaLineTool>(true));
    Add(mechaLineAdapter, toolsPanel);

    decalAdapter = gameObject.AddComponent<PbrDecalPointerAdapter>();
    decalAdapter.kindName = "Decal";
    decalAdapter.toolId = "pbrdecal";
    decalAdapter.tool = (toolsPanel != null ? toolsPanel.pbrDecalTool
                                            : Object.FindObjectOfType<PbrDecalTool>(true));
    Add(decalAdapter, toolsPanel);

    skeletonAdapter = gameObject.AddComponent<SkeletonPointerAdapter>();
    skeletonAdapter.kindName = "Biomech";
    skeletonAdapter.toolId = "skeleton";
    skeletonAdapter.skeletons = true;
    // This reuses the decal adapter's tool, so the decal block must run first.
    skeletonAdapter.tool = decalAdapter.tool;
    skeletonAdapter.skeletonTool = (toolsPanel != null ? toolsPanel.skeletonTool
                                                       : Object.FindObjectOfType<SkeletonTool>(true));
    Add(skeletonAdapter, toolsPanel);

    // The lambdas capture this local copy of tool rather than the field.
    SurfacePointerTool pt = tool;
    // Copy is offered only while something is selected, and paste only while the clipboard holds
    // at least one entry.
    EditCommandRouter.Register("pointer",
      () => pt.selection.Count > 0, pt.CopySelection,
      () => pt.clipboard.Count > 0, pt.Paste);

    PointerColorApply ca = gameObject.AddComponent<PointerColorApply>();
    ca.pointer = tool;

    // Set only after every component and adapter is added, so an exception earlier leaves the
    // installer unwired and a later call retries; components added before the failure would then
    // be added again.
    wired = true;
  }

  private void Add(SurfaceObjectAdapter a, ToolsPanel toolsPanel)
  {
    // Each adapter needs the pointer for ModelRoot and surface snapping, and the panel for
    // ToolActive.
    a.pointer = tool;
    a.toolsPanel = toolsPanel;
    tool.adapters.Add(a);
  }
}
