/*
 * Shows a floating window with one button per paintable part. The window is created on first open
 * and kept afterwards. Clicking a button toggles that part's membership through the group
 * assignment, and every change the assignment raises redraws the whole list. Opening first drops
 * members whose part index no longer exists, then redraws. Closing only detaches the window, so
 * its buttons and state are reused next time. The UV check runs on the active group's members and
 * reports through the status bar.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Groups window for the rebuild: lists the model's parts, and puts each into a group (the
/// active group on click) so the rebuild treats a group as one surface. Checks whether a
/// group's parts overlap in UV space, since overlapping parts cannot share one texture as
/// they are.
/// </summary>
public class MeshRebuildWindowController : MonoBehaviour
{
    public MeshGroupUVOverlapCheck uvOverlap;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;
    public PaintEngine paintEngine;
    public MeshGroupAssignment assignment;

    VisualElement host;
    VisualElement window;
    VisualElement list;

    /// <summary>
    /// Open means built and attached; a built window that was removed from the hierarchy counts as
    /// closed.
    /// </summary>
    public bool IsOpen { get { return window != null && window.parent != null; } }

    public void Initialize(UIDocument doc, PaintEngine engine, MeshGroupAssignment groups)
    {
        paintEngine = engine;
        assignment = groups;
        // This is subscribed before the document check, so the handler is attached even when no UI
        // exists; Rebuild then returns early because the list was never built.
        if (assignment != null) assignment.OnChanged += Rebuild;
        if (doc == null || doc.rootVisualElement == null) return;
        // Falls back to the document root when the layout has no viewport overlay element.
        host = doc.rootVisualElement.Q("viewport-overlay") ?? doc.rootVisualElement;
        Button dockBtn = doc.rootVisualElement.Q<Button>("meshrebuild-btn");
        if (dockBtn != null) dockBtn.clicked += Toggle;
    }

    void OnDestroy()
    {
        if (assignment != null) assignment.OnChanged -= Rebuild;
    }

    public void Toggle()
    {
        SetOpen(!IsOpen);
    }

    public void SetOpen(bool open)
    {
        // A request matching the current state does nothing, which also keeps a close from
        // touching a window that was never built.
        if (open == IsOpen) return;
        if (!open) { window.RemoveFromHierarchy(); return; }
        if (host == null) return;
        if (window == null) Build();
        host.Add(window);
        // Pruning against the current part count removes member indices past the end after the
        // model changed; it runs before Rebuild so the list shows the pruned groups.
        if (assignment != null && paintEngine != null) assignment.PruneInvalidMembers(paintEngine.GetSubmeshCount());
        Rebuild();
    }

    void Build()
    {
        window = new VisualElement { name = "mesh-rebuild-groups" };
        window.AddToClassList("floating-window");
        window.style.position = Position.Absolute;
        window.style.left = 60f;
        window.style.top = 60f;
        window.style.width = 300f;
        var title = new Label("Groups");
        title.AddToClassList("floating-window-title");
        window.Add(title);
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.Add(new Button(() => { if (assignment != null) assignment.NewGroup(); }) { text = "New Group" });
        row.Add(new Button(CheckActive) { text = "Check UVs" });
        row.Add(new Button(() => SetOpen(false)) { text = "Close" });
        window.Add(row);
        var scroll = new ScrollView();
        scroll.style.maxHeight = 360f;
        list = new VisualElement();
        scroll.Add(list);
        window.Add(scroll);
    }

    void Rebuild()
    {
        // Skipped while closed; SetOpen calls it again on the next open, so changes made meanwhile
        // are not lost.
        if (list == null || !IsOpen) return;
        list.Clear();
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        MeshGroupData active = assignment != null ? assignment.GetActiveGroup() : null;
        for (int i = 0; i < count; i++)
        {
            // Each button's callback captures its own copy of the index rather than the loop
            // variable's final value.
            int part = i;
            MeshGroupData g = assignment != null ? assignment.GroupOf(part) : null;
            var b = new Button(() => { if (assignment != null) assignment.ToggleMembership(part); });
            // paintEngine is non-null here, because count is zero otherwise and the loop does not
            // run.
            b.text = paintEngine.GetSubmeshDisplayName(part) + (g != null ? "  [" + g.name + "]" : "");
            b.tooltip = active != null ? "Click to put it in or take it out of " + active.name : "Make a group first (New Group)";
            if (g != null) b.style.borderLeftColor = g.color;
            // The width is set on every rebuild so ungrouped parts show no border.
            b.style.borderLeftWidth = g != null ? 4f : 0f;
            if (submeshVisibility != null && submeshVisibility.IsSubmeshHidden(part)) b.style.opacity = 0.5f;
            list.Add(b);
        }
    }

    /// <summary>Reports whether the active group's parts overlap in UV space.</summary>
    public void CheckActive()
    {
        MeshGroupData g = assignment != null ? assignment.GetActiveGroup() : null;
        if (g == null || uvOverlap == null) { Say("Pick or make a group first."); return; }
        // The result is read afterwards from uvOverlap.lastReport, not from the call's return
        // value.
        uvOverlap.Overlaps(g.members);
        Say(g.name + ": " + uvOverlap.lastReport);
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
