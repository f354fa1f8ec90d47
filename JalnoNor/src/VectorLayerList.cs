using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The Layers panel's representation of the vector layer.
///
/// One layer, but what sits under it is a pile of vector objects - tracks,
/// vines, decals. This builds the SUB-LIST inside that layer's entry: one row
/// per object, kind + name, top of the pile first.
///
/// Whether a row is "active/inactive" is not tracked here: this panel answers
/// STRUCTURE ONLY - what rows exist, in what order, and what each one is.
///
/// Rows are VisualElements in the same stack as every other layer row. A press
/// on a row does nothing by itself: released unmoved it selects the object,
/// moved past the travel threshold it becomes a drag and reorders on release.
/// Double-click opens the object in its tool; right-click or F2 renames it.
/// </summary>
public class VectorLayerList : MonoBehaviour
{
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public SurfacePointerTool pointer;

    [Tooltip("Travel, in pixels, a press must cover to become a drag.")]
    public float dragThreshold = 4f;

    /// <summary>Rows the last Fill produced (regression checks).</summary>
    public int lastItems;
    /// <summary>Reorders done through the panel (regression checks).</summary>
    public int reorders;
    /// <summary>Item-list signature at the last fill; the panel polls this to
    /// notice projects switching under it.</summary>
    public string lastSignature = "";

    private VisualElement container;
    private readonly List<VisualElement> itemRows = new List<VisualElement>();
    private readonly List<object> itemObjects = new List<object>();
    private object selectedItem;
    private ScrollView hookedScroller;
    public bool renaming;

    // the in-flight press (row index < 0: none)
    private int pressPointer = -1;
    private int pressIndex = -1;
    private Vector2 pressPos;
    private bool dragging;
    private int dropSlot = -1;
    private VisualElement markRow;
    private bool markAfter;

    private UIThemeController theme;
    private UIThemeController Theme()
    {
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        return theme;
    }

    /// <summary>
    /// The sub-list for the row the panel is about to draw, or null when that
    /// row is not the vector layer (every normal row returns null, so they are
    /// untouched).
    /// </summary>
    public VisualElement BuildFor(int albedoIndex)
    {
        // A row gets a sub-list only when a vector layer is active and enabled and this row's
        // layer name belongs to it.
        VectorLayer vl = VectorLayer.Active;
        if (vl == null || !vl.enableVectorLayer || layerManager == null) return null;
        if (!VectorLayer.Owns(layerManager.GetLayerName(albedoIndex))) return null;

        container = new VisualElement();
        container.AddToClassList("vector-sub-list");
        Fill();
        HookScroller();
        return container;
    }

    /// <summary>
    /// The identity hash makes the signature change when an object is replaced by another with the
    /// same label. A rename changes the label part, so both trigger a refill.
    /// </summary>
    string Signature(List<object> m)
    {
        var sb = new StringBuilder();
        VectorLayer vl = VectorLayer.Active;
        for (int i = 0; i < m.Count; i++)
            sb.Append(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(m[i])).Append(':')
              .Append(vl.LabelOf(m[i])).Append(';');
        return sb.ToString();
    }

    void LateUpdate()
    {
        if (container == null || container.panel == null || VectorLayer.Active == null) return;
        // Fill rebuilds every row, which would drop the captured row of a press or the rename
        // field, so polling waits until neither is in progress.
        if (pressPointer >= 0 || renaming) return; // never rebuild the rows under a drag/rename
        var kb = Keyboard.current;
        List<object> m;

        // F2 on the highlighted object renames it (the file-manager verb)
        if (selectedItem != null && kb != null
            && kb.f2Key.wasPressedThisFrame && !TextHasFocus())
        {
            // The selected object may have been removed since it was chosen, so it is looked up
            // again; a missing one (-1) skips the rename.
            int row = itemObjects.IndexOf(selectedItem);
            if (row >= 0) { StartRename(row); return; }
        }

        // anything that changes what is on the layer shows up as the pile changing
        m = VectorLayer.Active.Members();
        if (Signature(m) != lastSignature) Fill();
    }

    public void Fill()
    {
        if (container == null || VectorLayer.Active == null) return;
        VectorLayer vl = VectorLayer.Active;
        // Rows and the two lists are rebuilt together, so itemRows[i] always shows itemObjects[i].
        container.Clear();
        itemRows.Clear();
        itemObjects.Clear();
        List<object> m = vl.Members();
        lastSignature = Signature(m);
        lastItems = m.Count;

        if (m.Count == 0)
        {
            var empty = new Label("Empty - new tracks, vines and decals land here.");
            empty.AddToClassList("vector-sub-empty");
            container.Add(empty);
            return;
        }

        // top of the pile first - the row the user is looking at leads
        for (int i = m.Count - 1; i >= 0; i--)
        {
            object o = m[i];
            var row = new VisualElement();
            row.AddToClassList("vector-sub-row");

            var kind = new Label(VectorLayer.KindOf(o));
            kind.AddToClassList("vector-sub-kind");
            // Labels ignore picking so a press lands on the row, whose worldBound is the hit test
            // used below.
            kind.pickingMode = PickingMode.Ignore;
            var nm = new Label(VectorLayer.NameOf(o));
            nm.AddToClassList("vector-sub-name");
            nm.pickingMode = PickingMode.Ignore;
            row.Add(kind);
            row.Add(nm);
            row.tooltip = "Drag to reorder (top = drawn on top). Double-click opens its tool. "
                        + "Right-click (or F2) renames it.";

            // the row's own press claims the event so the panel does not also
            // drag the layer row out from under it
            row.RegisterCallback<PointerDownEvent>(e => OnScrollerDown(e), TrickleDown.NoTrickleDown);
            row.RegisterCallback<PointerMoveEvent>(e => OnMove(e), TrickleDown.NoTrickleDown);
            row.RegisterCallback<PointerUpEvent>(e => OnUp(e), TrickleDown.NoTrickleDown);
            row.RegisterCallback<PointerCaptureOutEvent>(e => EndPress(), TrickleDown.NoTrickleDown);

            container.Add(row);
            itemRows.Add(row);
            itemObjects.Add(o);
            // The selection is held as an object, not a row index, so it survives rebuilds and the
            // row is re-highlighted.
            if (o == selectedItem) Highlight(row, true);
        }
    }

    void Highlight(VisualElement row, bool on)
    {
        if (on) row.AddToClassList("vector-sub-row-selected");
        else row.RemoveFromClassList("vector-sub-row-selected");
        UIThemeController th = Theme();
        row.style.borderLeftColor = on && th != null ? new StyleColor(th.GetAccent())
                                                     : new StyleColor(StyleKeyword.Null);
    }

    /// <summary>
    /// Hooks the Layers panel's scroll view at trickle-down, so a press on one
    /// of these rows is seen before the scroll view handles it. Re-hooks only
    /// when the scroll view changed, unhooking the previous one.
    /// </summary>
    void HookScroller()
    {
        ScrollView sv = null;
        if (layerManager != null)
        {
            LayersPanel lp = FindObjectOfType<LayersPanel>(true);
            if (lp != null && lp.LayerListElement() != null)
                sv = lp.LayerListElement().GetFirstAncestorOfType<ScrollView>();
        }
        // Registration happens only when the scroll view changes, so repeated builds never stack
        // duplicate trickle-down handlers.
        if ((object)sv == hookedScroller) return;

        if ((object)hookedScroller != null)
            hookedScroller.UnregisterCallback<PointerDownEvent>(OnScrollerDown, TrickleDown.TrickleDown);
        hookedScroller = sv;
        if ((object)hookedScroller != null)
            hookedScroller.RegisterCallback<PointerDownEvent>(OnScrollerDown, TrickleDown.TrickleDown);
    }

    void OnScrollerDown(PointerDownEvent evt)
    {
        if (container == null || container.panel == null || renaming) return;
        // primary press, and right for rename (the file manager's own verb)
        if (evt.button != 0 && evt.button != 1) return;
        int idx = -1;
        // The hit test uses row bounds against the press position because the press may arrive at
        // the scroll view before reaching any row.
        for (int i = 0; i < itemRows.Count; i++)
            if (itemRows[i].worldBound.Contains(evt.position)) { idx = i; break; }
        if (idx < 0) return;

        if (evt.button == 1)
        {
            evt.StopPropagation();
            Select(itemObjects[idx]);
            StartRename(idx);
            return;
        }

        // The event is stopped once a row is hit, so the layer panel does not also start dragging
        // the layer row underneath.
        evt.StopPropagation();
        // two clicks = the file manager's verb on this object
        if (evt.clickCount >= 2) { Open(itemObjects[idx]); return; }

        pressPointer = evt.pointerId;
        pressIndex = idx;
        pressPos = evt.position;
        dragging = false;
        // Capturing the pointer keeps move and up events on this row even when the pointer leaves
        // it during a drag.
        itemRows[idx].CapturePointer(evt.pointerId);
    }

    void OnMove(PointerMoveEvent evt)
    {
        if (evt.pointerId != pressPointer || pressIndex < 0) return;
        evt.StopPropagation();
        // Below the threshold, small jitter during a click stays a click and selects on release
        // instead of reordering.
        if (!dragging && Vector2.Distance(evt.position, pressPos) >= dragThreshold)
        {
            dragging = true;
            itemRows[pressIndex].AddToClassList("vector-sub-row-dragging");
        }
        if (dragging) UpdateDropMark(evt.position);
    }

    void OnUp(PointerUpEvent evt)
    {
        if (evt.pointerId != pressPointer || pressIndex < 0) return;
        evt.StopPropagation();

        int from = pressIndex;
        bool wasDrag = dragging;
        // State is copied before EndPress resets it, because the drop and the select need the
        // values from the press.
        int slot = dropSlot;
        VisualElement row = itemRows[from];
        if (row.HasPointerCapture(evt.pointerId)) row.ReleasePointer(evt.pointerId);
        EndPress();

        if (!wasDrag)
        {
            Select(itemObjects[from]);
            return;
        }
        Drop(from, slot);
    }

    void EndPress()
    {
        ClearDropMark();
        if (pressIndex >= 0 && pressIndex < itemRows.Count)
            itemRows[pressIndex].RemoveFromClassList("vector-sub-row-dragging");
        pressPointer = -1;
        pressIndex = -1;
        dragging = false;
        dropSlot = -1;
    }

    /// <summary>
    /// The slot the row would take if released now, counted in screen rows
    /// (top first) excluding the dragged one; the mark is an accent line above
    /// or below the row next to that slot.
    /// </summary>
    void UpdateDropMark(Vector2 pos)
    {
        ClearDropMark();
        // Slot counts the non-dragged rows whose centre lies above the pointer. With 4 rows,
        // dragging row 0 and pointing between rows 2 and 3 gives slot 2; pointing below every row
        // gives slot 3.
        int slot = 0;          // rows placed before, excluding the dragged one
        VisualElement row = null;
        bool after = false;
        for (int i = 0; i < itemRows.Count; i++)
        {
            if (i == pressIndex) continue;
            Rect b = itemRows[i].worldBound;
            // Crossing the centre of a row makes the mark a top border on that row; otherwise the
            // last row passed gets a bottom border.
            if (pos.y < b.center.y) { row = itemRows[i]; after = false; break; }
            slot++;
            row = itemRows[i];
            after = true;
        }
        // after the last row the slot is exactly the count - the bottom slot
        dropSlot = slot;
        markRow = row; markAfter = after;
        if (markRow == null) return;
        UIThemeController th = Theme();
        StyleColor c = th != null ? new StyleColor(th.GetAccent()) : new StyleColor(Color.white);
        if (after) { markRow.style.borderBottomWidth = 2f; markRow.style.borderBottomColor = c; }
        else       { markRow.style.borderTopWidth = 2f;    markRow.style.borderTopColor = c; }
    }

    void ClearDropMark()
    {
        if (markRow == null) return;
        // Resetting to StyleKeyword.Null hands the borders back to the stylesheet instead of
        // pinning them to zero.
        markRow.style.borderBottomWidth = new StyleFloat(StyleKeyword.Null);
        markRow.style.borderTopWidth = new StyleFloat(StyleKeyword.Null);
        markRow.style.borderBottomColor = new StyleColor(StyleKeyword.Null);
        markRow.style.borderTopColor = new StyleColor(StyleKeyword.Null);
        markRow = null;
    }

    void Drop(int fromRow, int slot)
    {
        VectorLayer vl = VectorLayer.Active;
        if (vl == null || fromRow < 0 || fromRow >= itemObjects.Count || slot < 0) return;
        object o = itemObjects[fromRow];
        // rows are top first; the pile is drawn reversed
        int pileIndex = itemObjects.Count - 1 - slot;
        // An empty result means the object did not move; the status message depends on that.
        string result = vl.MoveTo(o, pileIndex);
        reorders++;
        // The object stays selected through the refill so its row comes back highlighted in the
        // new position.
        selectedItem = o;
        Fill();
        Say(result.Length > 0 ? vl.LabelOf(o) + " is " + result + "." : vl.LabelOf(o) + " stays where it was.");
    }

    SurfaceObjectRef RefFor(object o)
    {
        if (pointer == null) pointer = FindObjectOfType<SurfacePointerTool>(true);
        if (pointer == null) return null;
        for (int i = 0; i < pointer.adapters.Count; i++)
        {
            SurfaceObjectAdapter a = pointer.adapters[i];
            // Only an adapter that holds the object can build a reference for it; null means no
            // tool or gizmo handles it.
            if (a != null && a.Contains(o)) return new SurfaceObjectRef(a, o);
        }
        return null;
    }

    /// <summary>Select one sub-object - its panel row and, in the mode, its gizmo.</summary>
    void Select(object o)
    {
        selectedItem = o;
        for (int i = 0; i < itemRows.Count; i++) Highlight(itemRows[i], itemObjects[i] == o);

        VectorLayer vl = VectorLayer.Active;
        SurfaceObjectRef r = RefFor(o);
        // The gizmo selection changes only while the pointer tool is active; otherwise only the
        // panel row is highlighted.
        if (r != null && pointer != null && pointer.active)
        {
            var list = new List<SurfaceObjectRef>();
            list.Add(r);
            pointer.SetSelection(list);
        }
        if (vl != null) Say(vl.LabelOf(o) + ": " + vl.Describe(o) + ". Drag to reorder, double-click to edit.");
    }

    /// <summary>Double-click: open the object in its own tool.</summary>
    void Open(object o)
    {
        SurfaceObjectRef r = RefFor(o);
        if (r != null) r.adapter.OpenInTool(o);
        selectedItem = o;
    }

    // ---- rename (file-manager verb: right-click or F2) -------------------

    public void StartRename(int rowIndex)
    {
        VectorLayer vl = VectorLayer.Active;
        if (vl == null || rowIndex < 0 || rowIndex >= itemRows.Count) return;
        VisualElement row = itemRows[rowIndex];
        object o = itemObjects[rowIndex];
        Label name = row.Q<Label>(null, "vector-sub-name");
        if (name == null) return;

        TextField field = new TextField();
        field.value = VectorLayer.NameOf(o);
        field.AddToClassList("layer-name-edit");
        field.AddToClassList("vector-sub-name-edit");
        LayersPanel.ForceWhiteRenameText(field);
        // the same white-text handling as Layers rows
        field.RegisterCallback<AttachToPanelEvent>(evt => LayersPanel.ForceWhiteRenameText(field));
        field.RegisterCallback<GeometryChangedEvent>(evt => LayersPanel.ForceWhiteRenameText(field));
        // its own presses edit, never start a row drag
        field.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());

        // The field takes the label's exact position among the row's children, so the kind label
        // stays in front.
        int i = row.IndexOf(name);
        row.Remove(name);
        row.Insert(i, field);

        renaming = true;
        bool done = false;
        // Enter, Esc and losing focus can all arrive for one edit, and Fill removes the field,
        // which can raise a focus-out. The flag makes only the first call count.
        void Finish(bool keep)
        {
            if (done) return;
            done = true;
            renaming = false;
            string before = vl.LabelOf(o);
            // Esc skips Rename but still refills, which puts the plain label back in place of the
            // field.
            bool ok = keep && vl.Rename(o, field.value);
            Fill();
            if (ok) Say(before + " renamed: " + vl.LabelOf(o) + ".");
        }
        field.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            { evt.StopPropagation(); Finish(true); return; }
            if (evt.keyCode == KeyCode.Escape)
            { evt.StopPropagation(); Finish(false); return; }
        });
        field.RegisterCallback<FocusOutEvent>(evt => Finish(true));
        // Focus is deferred until the field is attached; focusing it now, before layout, would not
        // take.
        field.schedule.Execute(() => { field.Focus(); field.SelectAll(); });
        Say("Rename " + vl.LabelOf(o) + ": type a name, Enter to keep, Esc to cancel. Blank = the default name.");
    }

    bool TextHasFocus()
    {
        if (container == null || container.panel == null) return false;
        FocusController fc = container.panel.focusController;
        if (fc == null) return false;
        VisualElement f = fc.focusedElement as VisualElement;
        // The walk goes up through the ancestors because the focused element can be a child of the
        // TextField rather than the field itself.
        for (VisualElement e = f; e != null; e = e.parent)
            if (e is TextField) return true;
        return false;
    }

    void Say(string s)
    {
        if (statusBar != null) statusBar.SetStatus(s);
    }
}
