// The reference mesh gizmo's option bar.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shown while the reference gizmo is out: the Move / Turn / Size switch (the verbs the gizmo's handles
/// draw), a readout of the last drag, Fit (back over the model) and Done (put the gizmo away).
/// </summary>
public class ReferenceGizmoOptionBar : ToolTopBar
{
    public ReferenceGizmoController gizmo;

    private SegmentedControl modeSeg;
    private Label readout;

    protected override string BarName { get { return "reference-gizmo-options"; } }
    protected override string Caption { get { return "Reference Mesh"; } }

    public void SetOpen(bool on)
    {
        ShowBar(on);
        if (on) Refresh();
    }

    /// <summary>Follows the gizmo's verb and numbers.</summary>
    public void Refresh()
    {
        if (gizmo == null) return;
        if (modeSeg != null)
            modeSeg.SetValue(gizmo.mode == ReferenceGizmoGeometry.Mode.Turn ? "turn" : gizmo.mode == ReferenceGizmoGeometry.Mode.Size ? "size" : "move");
        if (readout != null) readout.text = gizmo.Readout();
    }

    protected override void BuildContent(VisualElement panel)
    {
        modeSeg = new SegmentedControl(theme);
        modeSeg.autoWidth = true;
        modeSeg.onChange = v =>
        {
            if (gizmo == null) return;
            gizmo.SetMode(v == "turn" ? ReferenceGizmoGeometry.Mode.Turn : v == "size" ? ReferenceGizmoGeometry.Mode.Size : ReferenceGizmoGeometry.Mode.Move);
        };
        panel.Add(modeSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "move", label = "Move", tooltip = "Drag an arrow to slide the reference along that world axis." },
            new SegmentedControl.Option { value = "turn", label = "Turn", tooltip = "Drag a ring to turn the reference about that world axis, around its centre." },
            new SegmentedControl.Option { value = "size", label = "Size", tooltip = "Drag the box to size the reference evenly, around its centre." }
        }, "move"));

        readout = new Label("");
        readout.name = "reference-gizmo-readout";
        readout.pickingMode = PickingMode.Ignore;
        readout.style.color = BarText;
        readout.style.minWidth = 150f;
        readout.style.marginLeft = 8f;
        panel.Add(readout);

        AddButton(panel, "Fit", "Put the reference back over the model, as when it was loaded.", () => { if (gizmo != null) gizmo.Refit(); });
        AddButton(panel, "Done", "Put the gizmo away and give the brushes the mouse back.", () => { if (gizmo != null) gizmo.Disarm(); });
    }
}
