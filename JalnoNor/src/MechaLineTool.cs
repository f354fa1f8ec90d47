using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The Mecha Line tool's glue. A mecha line is a ribbon track whose brush is generated from a
/// recipe (MechaLineSettings.ToText, kept in the track's mechaLine) together with what the
/// track had before, so Revert can put it back. The tool holds the picked track and its seed,
/// turns tracks into mecha lines (Convert), re-rolls them (Generate), rebuilds them when the
/// settings change, and runs the line guide while active.
/// </summary>
public class MechaLineTool : MonoBehaviour
{
    public UIDocument uiDocument;
    public MechaLineSettings settings;
    public MechaLineBrushMaker brushMaker;
    public MechaLineOptionBar optionBar;
    public MechaLineGuide guide;
    public MechaLineShaper shaper;
    public MechaLineReadability readability;
    public RibbonPathTool ribbonTool;
    public RibbonPathStore store;
    public RibbonBrushLibrary library;
    public RibbonPathOverlay overlay;
    public PaintEngine paintEngine;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;

    public bool active;
    /// <summary>The picked track, or null.</summary>
    public RibbonPathData target;
    public int targetSeed = 1;
    /// <summary>Set when the settings changed; the picked mecha line is rebuilt once the
    /// pointer is released.</summary>
    public bool regenPending;
    /// <summary>How near (in screen pixels) a click must come to a track to pick it.</summary>
    public float pickPixels = 12f;

    public static bool IsMechaLine(RibbonPathData d)
    {
        return d != null && !string.IsNullOrEmpty(d.mechaLine);
    }

    public void SetActive(bool on)
    {
        if (active == on) return;
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.ribbonPathActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (!on && guide != null) guide.StopPlacing(false);
        if (on) Say("Mecha Line: click the model to lay a line, or pick a track and press Generate.");
    }

    public Transform ModelRoot()
    {
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        return modelImporter != null && modelImporter.currentModel != null ? modelImporter.currentModel.transform : null;
    }

    public Camera ResolveCamera()
    {
        Camera cam = orbitCamera != null ? orbitCamera.GetComponent<Camera>() : null;
        return cam != null ? cam : Camera.main;
    }

    public void Say(string message)
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(message);
    }

    /// <summary>Whether a screen point (pixels, bottom-left origin) is over a panel element.</summary>
    public bool IsPointerOverUI(Vector2 screen)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        Vector2 p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
        VisualElement picked = panel.Pick(p);
        return picked != null && picked != uiDocument.rootVisualElement && picked.pickingMode == PickingMode.Position;
    }

    /// <summary>The track whose curve passes nearest the screen point (within pickPixels), or null.</summary>
    public RibbonPathData PickTrack(Camera cam, Vector2 pos)
    {
        if (store == null || ribbonTool == null || cam == null) return null;
        RibbonPathData best = null;
        float bestDist = pickPixels;
        for (int i = 0; i < store.items.Count; i++)
        {
            RibbonPathData d = store.items[i];
            RibbonPathCurve c = ribbonTool.GetCurve(d);
            if (c == null || c.Count < 2) continue;
            for (int k = 1; k < c.Count; k++)
            {
                Vector3 a = cam.WorldToScreenPoint(c.pos[k - 1]), b = cam.WorldToScreenPoint(c.pos[k]);
                if (a.z <= 0f || b.z <= 0f) continue;
                Vector2 m = a, seg = (Vector2)b - m;
                float f = seg.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(pos - m, seg) / seg.sqrMagnitude) : 0f;
                float dist = (pos - (m + seg * f)).magnitude;
                if (dist < bestDist && ribbonTool.SampleVisible(cam, c, f < 0.5f ? k - 1 : k)) { bestDist = dist; best = d; }
            }
        }
        return best;
    }

    /// <summary>Picks a track (null clears). A mecha line's recipe is loaded into the settings.</summary>
    public void SetTarget(RibbonPathData d, bool announce)
    {
        target = d;
        regenPending = false;
        if (IsMechaLine(d) && settings != null)
        {
            int seed, prevFit, prevTiling;
            string prevBrush;
            float prevWidth;
            if (settings.FromText(d.mechaLine, out seed, out prevBrush, out prevFit, out prevTiling, out prevWidth)) targetSeed = seed;
        }
        if (ribbonTool != null) ribbonTool.selected = d;
        if (optionBar != null) optionBar.SyncFromTool();
        if (announce && d != null)
            Say("Mecha Line: picked \"" + d.Label() + "\"" + (IsMechaLine(d) ? "." : " - a plain track; press Generate to turn it into a mecha line."));
    }

    /// <summary>Turns the track into a mecha line from the current settings and seed (or
    /// refreshes it), keeping what it had before for Revert, and builds its brush.</summary>
    public bool Convert(RibbonPathData d, int seed, bool announce)
    {
        if (d == null || settings == null) return false;
        string prevBrush = d.brushName;
        int prevFit = d.fitMode, prevTiling = d.tiling;
        float prevWidth = d.width;
        if (IsMechaLine(d))
        {
            var old = brushMaker != null && brushMaker.scratch != null ? brushMaker.scratch : settings;
            int s;
            old.FromText(d.mechaLine, out s, out prevBrush, out prevFit, out prevTiling, out prevWidth);
        }
        d.mechaLine = settings.ToText(seed, prevBrush, prevFit, prevTiling, prevWidth);
        RibbonPathCurve curve = ribbonTool != null ? ribbonTool.GetCurve(d) : null;
        RibbonBrush brush = brushMaker != null ? brushMaker.Build(d, curve) : null;
        if (brush != null && readability != null) readability.Evaluate(brushMaker.lastResult, d, curve);
        if (store != null) store.Changed(d);
        if (overlay != null) overlay.MarkDirty();
        if (optionBar != null) optionBar.SyncFromTool();
        if (announce)
            Say(brush != null ? "Mecha Line: \"" + d.Label() + "\" built (seed " + seed + ")."
                              : "Mecha Line: could not build the lines - " + (brushMaker != null ? brushMaker.lastProblem : "no brush maker") + ".");
        return brush != null;
    }

    /// <summary>Re-rolls the picked track's pattern with a new seed.</summary>
    public void Generate()
    {
        if (target == null) { Say("Mecha Line: pick a track first (click one on the model)."); return; }
        targetSeed = Random.Range(1, int.MaxValue);
        regenPending = false;
        Convert(target, targetSeed, true);
    }

    /// <summary>Puts the picked mecha line back to the brush, fit, tiling and width it had.</summary>
    public void Revert()
    {
        if (!IsMechaLine(target)) { Say("Mecha Line: the picked track is not a mecha line."); return; }
        var reader = brushMaker != null && brushMaker.scratch != null ? brushMaker.scratch : settings;
        int seed, prevFit, prevTiling;
        string prevBrush;
        float prevWidth;
        reader.FromText(target.mechaLine, out seed, out prevBrush, out prevFit, out prevTiling, out prevWidth);
        target.brushName = prevBrush ?? "";
        target.fitMode = prevFit;
        target.tiling = prevTiling;
        target.width = prevWidth;
        target.mechaLine = "";
        if (store != null) store.Changed(target);
        if (overlay != null) overlay.MarkDirty();
        if (optionBar != null) optionBar.SyncFromTool();
        Say("Mecha Line: \"" + target.Label() + "\" is a plain track again.");
    }

    /// <summary>The settings changed: they are kept, and the picked mecha line is rebuilt.</summary>
    public void SettingsChanged()
    {
        if (settings != null) settings.Save();
        if (IsMechaLine(target)) regenPending = true;
    }

    public float TargetWidth()
    {
        if (target != null) return target.width;
        return ribbonTool != null ? ribbonTool.next.width : 0.03f;
    }

    public void SetWidth(float width)
    {
        width = Mathf.Clamp(width, 0.001f, 1f);
        if (target == null) { if (ribbonTool != null) ribbonTool.next.width = width; return; }
        target.width = width;
        if (IsMechaLine(target)) regenPending = true;
        else if (store != null) store.Changed(target);
    }

    public bool TargetSharp()
    {
        return target != null && target.sharpCorners;
    }

    public void SetSharpCorners(bool on)
    {
        if (target == null) return;
        target.sharpCorners = on;
        if (IsMechaLine(target)) regenPending = true;
        else if (store != null) store.Changed(target);
    }

    /// <summary>A new model: the picked track belonged to the old one.</summary>
    public void OnModelChanged()
    {
        if (guide != null) guide.StopPlacing(false);
        target = null;
        regenPending = false;
        if (optionBar != null) optionBar.SyncFromTool();
    }

    void Update()
    {
        if (regenPending && IsMechaLine(target))
        {
            Mouse mouse = Mouse.current;
            if (mouse == null || !mouse.leftButton.isPressed)
            {
                regenPending = false;
                Convert(target, targetSeed, false);
            }
        }
        if (!active) return;
        Camera cam = ResolveCamera();
        if (guide != null && guide.HandleKeys(Keyboard.current)) return;
        bool used = guide != null && guide.Tick(cam);
        if (used) return;
        Mouse m = Mouse.current;
        if (m != null && m.leftButton.wasPressedThisFrame && cam != null)
        {
            Vector2 pos = m.position.ReadValue();
            if (IsPointerOverUI(pos)) return;
            RibbonPathData picked = PickTrack(cam, pos);
            if (picked != null) SetTarget(picked, true);
        }
        Keyboard kb = Keyboard.current;
        if (kb != null && target != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)) Generate();
    }
}
