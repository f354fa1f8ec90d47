using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Grime region: a floating window to bake grime (GrimeMaskBaker) into only part of the model -
/// the parts ticked in its list, and optionally only the surface the view shows right now (the
/// rest of the layer keeps its paint). Bakes into the active layer.
/// </summary>
public class GrimeRegionWindow : MonoBehaviour
{
    public GrimeMaskBaker grimeBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;

    private UIDocument uiDocument;
    private VisualElement window;
    private ScrollView partList;
    private Toggle viewOnlyToggle;
    private readonly List<Toggle> partToggles = new List<Toggle>();
    private bool open;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    public void SetOpen(bool value)
    {
        if (value && !Build()) return;
        open = value;
        if (window == null) return;
        window.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        if (value)
        {
            FillParts();
            window.BringToFront();
        }
    }

    bool Build()
    {
        if (window != null && window.panel != null) return true;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return false;
        VisualElement layer = root.Q(null, "app") ?? root;
        window = new VisualElement();
        window.name = "grime-region-window";
        window.style.position = Position.Absolute;
        window.style.right = 40f;
        window.style.top = 100f;
        window.style.width = 300f;
        window.style.backgroundColor = WindowTitleBar.WindowBackground;
        VisualElement header = new VisualElement();
        WindowTitleBar.StyleHeader(header);
        header.Add(WindowTitleBar.CreateCloseButton(() => SetOpen(false), "Close"));
        Label title = WindowTitleBar.CreateTitle("Bake Grime Region");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        window.Add(header);
        VisualElement body = new VisualElement();
        body.style.paddingLeft = 8f;
        body.style.paddingRight = 8f;
        body.style.paddingTop = 6f;
        body.style.paddingBottom = 8f;
        body.Add(new Label("Bake into these parts:"));
        partList = new ScrollView();
        partList.style.maxHeight = 220f;
        body.Add(partList);
        viewOnlyToggle = new Toggle("Only what the view shows");
        viewOnlyToggle.tooltip = "Bake only the surface facing the camera inside the viewport; the rest of the layer keeps its paint.";
        body.Add(viewOnlyToggle);
        Button bake = new Button(Bake);
        bake.text = "Bake grime";
        bake.AddToClassList("tbtn");
        body.Add(bake);
        window.Add(body);
        window.style.display = DisplayStyle.None;
        layer.Add(window);
        FloatingWindowDrag.Attach(window, header);
        return true;
    }

    void FillParts()
    {
        partList.Clear();
        partToggles.Clear();
        PaintEngine engine = grimeBaker != null ? grimeBaker.paintEngine : null;
        int count = engine != null ? engine.activePaintManagers.Count : 0;
        for (int i = 0; i < count; i++)
        {
            Toggle t = new Toggle(engine.GetSubmeshDisplayName(i));
            t.value = layerManager == null || !layerManager.IsPositionalSubmeshHidden(i);
            partList.Add(t);
            partToggles.Add(t);
        }
        if (count == 0) partList.Add(new Label("Load a model first."));
    }

    void Bake()
    {
        if (grimeBaker == null || layerManager == null || grimeBaker.isBaking) return;
        int index = layerManager.GetActiveLayerIndex();
        if (index < 0)
        {
            Say("Load a model before baking grime.");
            return;
        }
        HashSet<int> parts = new HashSet<int>();
        for (int i = 0; i < partToggles.Count; i++)
        {
            if (partToggles[i].value) parts.Add(i);
        }
        if (parts.Count == 0)
        {
            Say("Tick at least one part to bake into.");
            return;
        }
        Camera cam = viewCamera != null ? viewCamera : (orbitCamera != null ? orbitCamera.GetComponent<Camera>() : Camera.main);
        grimeBaker.onlyParts = parts;
        grimeBaker.regionCamera = viewOnlyToggle != null && viewOnlyToggle.value ? cam : null;
        if (bakeProgress != null)
            bakeProgress.Show("Baking Grime (Region)", "Finding the crevices of the chosen region. You can cancel any time.", () => grimeBaker.RequestCancel());
        grimeBaker.StartBakeGrimeIntoLayer(index,
            (p, detail) => { if (bakeProgress != null) bakeProgress.SetProgress(p, detail); },
            ok =>
            {
                grimeBaker.onlyParts = null;
                grimeBaker.regionCamera = null;
                string msg = ok ? "Grime baked into the region." : grimeBaker.lastBakeCanceled ? "Grime bake canceled." : "Grime bake failed (" + grimeBaker.lastError + ").";
                if (bakeProgress != null) bakeProgress.Finish(ok, msg);
                Say(msg);
            });
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
