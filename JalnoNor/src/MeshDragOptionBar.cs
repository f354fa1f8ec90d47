using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// mesh-drag: the tool's floating option bar, in the same family as the
// sculpt / retopo option bars.
//
// The bar carries the two Mesh Drag settings:
//   Reach: All - the brush grabs the whole part inside the sphere, front + back
//          (a strap, a leg) - · Front - the part's front only, so a thin band's
//          far side stays put
//   Plane: 3 Points - the grab slides on a plane through 3 clicked points ·
//          Facing - an invisible plane facing you through the clicked point,
//          the grab slides across the screen - Shift mid-drag = along the
//          3-Points plane's normal / toward-away from the camera on the facing
//          plane
//
// This script only builds the UI and mirrors it; MeshDragTool owns the
// behaviour (SetFrontOnly / Start3Points / UseFacing).
public class MeshDragOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public MeshDragTool tool;

    /// <summary>
    /// These strings are the segment values passed to and received from SegmentedControl.
    /// </summary>
    public const string ReachAll = "all";
    public const string ReachFront = "front";
    public const string PlanePoints = "3pt";
    public const string PlaneFacing = "facing";

    static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);

    VisualElement barRoot;
    VisualElement panel;
    SegmentedControl reachSeg;
    SegmentedControl planeSeg;
    bool shown;
    /// <summary>
    /// Last plane value pushed to the segment; empty forces the next Update to push again.
    /// </summary>
    string planeShown = "";

    static Texture2D iconFallback;

    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        // shown stays false if the bar could not be built, so Update does nothing.
        shown = on && barRoot != null;
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on) SyncFromTool();
    }

    // The tool's plane mode can change without going through the bar:
    // keep the plane segment in step while the bar is shown.
    void Update()
    {
        if (!shown) return;
        string plane = PlaneValue();
        if (plane != planeShown && planeSeg != null)
        {
            planeSeg.SetValue(plane);
            planeShown = plane;
        }
    }

    string PlaneValue()
    {
        if (tool == null || tool.plane == null) return PlaneFacing;
        // An in-progress 3-point pick counts as 3 Points, so the segment holds that value before
        // the plane is fixed.
        return tool.picking3 || tool.plane.fixedPlane ? PlanePoints : PlaneFacing;
    }

    // Mirror the tool's current settings without firing the change delegates.
    public void SyncFromTool()
    {
        if (tool == null || barRoot == null) return;
        // SetValue is relied on here not to fire onChange, so syncing does not call back into the
        // tool.
        if (reachSeg != null) reachSeg.SetValue(tool.frontOnly ? ReachFront : ReachAll);
        planeShown = PlaneValue();
        if (planeSeg != null) planeSeg.SetValue(planeShown);
    }

    void EnsureBar()
    {
        if (barRoot != null) return;
        // With no document or root yet the bar is not built; a later SetVisible(true) retries.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        // Attaches to the first container found, down to the document root.
        var overlay = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "meshdrag-options";
        // The full-width row ignores picking so clicks beside the panel still reach the viewport.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = SculptBarPanel.Build();

        var title = new Label("Mesh Drag");
        title.pickingMode = PickingMode.Ignore;
        title.style.color = BarText;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.unityTextAlign = TextAnchor.MiddleLeft;
        title.style.marginLeft = 2f;
        title.style.marginRight = 8f;
        panel.Add(title);

        var reachLabel = new Label("Reach");
        reachLabel.style.color = BarText;
        reachLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        reachLabel.style.marginRight = 6f;
        reachLabel.pickingMode = PickingMode.Ignore;
        panel.Add(reachLabel);
        reachSeg = new SegmentedControl(theme);
        reachSeg.autoWidth = true;
        reachSeg.onChange = v => { if (tool != null) tool.SetFrontOnly(v == ReachFront); };
        var reachOpts = new List<SegmentedControl.Option>();
        reachOpts.Add(new SegmentedControl.Option
        {
            value = ReachFront, label = "Front",
            tooltip = "Grab only the surface facing you: the far side of a thin part stays where it is.",
        });
        reachOpts.Add(new SegmentedControl.Option
        {
            value = ReachAll, label = "All",
            tooltip = "Grab every point of the part inside the brush sphere - front and back move together (bend a whole leg or strap).",
        });
        // With no tool the initial value is Front.
        panel.Add(reachSeg.Build(reachOpts, tool != null && !tool.frontOnly ? ReachAll : ReachFront));

        var planeLabel = new Label("Plane");
        planeLabel.style.color = BarText;
        planeLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        planeLabel.style.marginLeft = 16f;
        planeLabel.style.marginRight = 6f;
        planeLabel.pickingMode = PickingMode.Ignore;
        panel.Add(planeLabel);
        planeSeg = new SegmentedControl(theme);
        planeSeg.autoWidth = true;
        planeSeg.onChange = v =>
        {
            if (tool == null) return;
            if (v == PlanePoints) tool.Start3Points();
            else tool.UseFacing();
            // Cleared so Update re-reads the tool, which may still be picking or may have fallen
            // back to Facing.
            planeShown = "";
        };
        var planeOpts = new List<SegmentedControl.Option>();
        planeOpts.Add(new SegmentedControl.Option
        {
            value = PlanePoints, label = "3 Points",
            tooltip = "3 Points: click 3 points on the model; grabbed points slide ON their plane whatever way you turn the camera. Shift while dragging = along the plane's normal. Focus > 3 Points sets it too. Click again for a new plane.",
        });
        planeOpts.Add(new SegmentedControl.Option
        {
            value = PlaneFacing, label = "Facing",
            tooltip = "Facing: an invisible plane facing you through the point you press - the grab slides across the screen. Shift while dragging = toward / away from you (drag up = toward).",
        });
        panel.Add(planeSeg.Build(planeOpts, PlaneValue()));

        barRoot.Add(panel);
        overlay.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
    }

    void OnDestroy()
    {
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    // A plain fold: flat top edge, a point dragging below it.
    public static Texture2D DragIcon()
    {
        // A texture under Resources wins; otherwise a 64x64 icon is painted once and cached in a
        // static for every later call.
        var iconAsset = Resources.Load<Texture2D>("Icons/meshdrag");
        if (iconAsset != null) return iconAsset;
        if (iconFallback != null) return iconFallback;
        var px = new Color32[64 * 64];
        // Outline points mix int and float literals; both convert to float.
        float[] silX = { 4f, 14f, 22, 30, 38, 46, 60 };
        float[] silY = { 14f, 14f, 20, 34, 22, 14, 14 };
        SculptIconPainter.Poly(px, silX, silY, 1.6f);
        SculptIconPainter.Line(px, 14, 14, 46, 14, 0.7f);
        // cursor arrow pushing the part
        SculptIconPainter.Line(px, 30, 36, 50, 54, 1.4f);
        SculptIconPainter.Line(px, 50, 54, 42, 54, 1.4f);
        SculptIconPainter.Line(px, 50, 54, 50, 46, 1.4f);
        SculptIconPainter.Disc(px, 30, 34, 2.6f);
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
