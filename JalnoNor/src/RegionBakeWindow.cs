using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A floating window that bakes into the active layer over a region of the model: by default
/// the parts ticked in its list and optionally only the surface the view shows right now. The
/// subclass names the baker and starts the bake; the window shows progress and the outcome.
/// </summary>
public abstract class RegionBakeWindow : FloatingToolWindow
{
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;

    protected ScrollView partList;
    private Toggle viewOnlyToggle;
    private readonly List<Toggle> partToggles = new List<Toggle>();

    protected abstract PaintEngine Engine { get; }

    /// <summary>True when the baker is wired and idle.</summary>
    protected abstract bool Ready { get; }

    /// <summary>What is baked, as in "Load a model before baking ...".</summary>
    protected abstract string Subject { get; }

    protected abstract string BakeLabel { get; }

    protected virtual string ListLabel { get { return "Bake into these parts:"; } }

    protected abstract void StartBake(int layerIndex);

    protected override void BuildContent()
    {
        window.style.right = 40f;
        window.style.top = 100f;
        window.style.width = 300f;
        VisualElement body = PaddedBody(8f, 6f, 8f);
        body.Add(new Label(ListLabel));
        partList = new ScrollView();
        partList.style.maxHeight = 220f;
        body.Add(partList);
        AddOptions(body);
        Button bake = new Button(Bake);
        bake.text = BakeLabel;
        bake.AddToClassList("tbtn");
        body.Add(bake);
        window.Add(body);
    }

    protected virtual void AddOptions(VisualElement body)
    {
        viewOnlyToggle = new Toggle("Only what the view shows");
        viewOnlyToggle.tooltip = "Bake only the surface facing the camera inside the viewport; the rest of the layer keeps its paint.";
        body.Add(viewOnlyToggle);
    }

    protected virtual void AddPart(int index, string name, bool hidden)
    {
        Toggle t = new Toggle(name);
        t.value = !hidden;
        partList.Add(t);
        partToggles.Add(t);
    }

    protected override void OnOpened()
    {
        partList.Clear();
        partToggles.Clear();
        PaintEngine engine = Engine;
        int count = engine != null ? engine.activePaintManagers.Count : 0;
        for (int i = 0; i < count; i++)
            AddPart(i, engine.GetSubmeshDisplayName(i), layerManager != null && layerManager.IsPositionalSubmeshHidden(i));
        if (count == 0) partList.Add(new Label("Load a model first."));
    }

    void Bake()
    {
        if (!Ready || layerManager == null) return;
        int index = layerManager.GetActiveLayerIndex();
        if (index < 0)
        {
            Say("Load a model before baking " + Subject + ".");
            return;
        }
        StartBake(index);
    }

    /// <summary>The ticked parts and the camera limiting the bake (null: the whole part); false, with a message, when none is ticked.</summary>
    protected bool PickRegion(out HashSet<int> parts, out Camera regionCamera)
    {
        parts = new HashSet<int>();
        for (int i = 0; i < partToggles.Count; i++)
        {
            if (partToggles[i].value) parts.Add(i);
        }
        regionCamera = null;
        if (parts.Count == 0)
        {
            Say("Tick at least one part to bake into.");
            return false;
        }
        Camera cam = viewCamera != null ? viewCamera : (orbitCamera != null ? orbitCamera.GetComponent<Camera>() : Camera.main);
        regionCamera = viewOnlyToggle != null && viewOnlyToggle.value ? cam : null;
        return true;
    }

    protected void ShowProgress(string title, string detail, Action cancel)
    {
        if (bakeProgress != null) bakeProgress.Show(title, detail, cancel);
    }

    protected void ReportProgress(float progress, string detail)
    {
        if (bakeProgress != null) bakeProgress.SetProgress(progress, detail);
    }

    protected void Finish(bool ok, string message)
    {
        if (bakeProgress != null) bakeProgress.Finish(ok, message);
        Say(message);
    }

    protected void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
