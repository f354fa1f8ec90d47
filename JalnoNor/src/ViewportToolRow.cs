/*
 * Moves the brush-orient button and the steep and mirror pills out of their current parents into a
 * new absolutely positioned row in the viewport overlay, framed by two dividers and anchored from
 * the right. Initialize does the move once. Whenever the row's geometry changes, PlaceViewMenuFab
 * pushes the view menu button left of the row.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class ViewportToolRow : MonoBehaviour
{
    public float gradientLeftEdge = 140f;
    public float gap = 6f;
    public float top = 12f;
    public float height = 30f;
    public float caretHeight = 26f;

    public VisualElement row;
    public VisualElement dividerLeft, dividerRight;
    public VisualElement brushOrientButton, steepPill, mirrorPill;
    public VisualElement viewMenuFab;

    public float lastRowWidth = -1f;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;

        var overlay = root.Q<VisualElement>("viewport-overlay");
        // Without the overlay nothing is moved, so the controls stay where they were.
        if (overlay == null)
        {
            Debug.LogWarning("[ViewportToolRow] #viewport-overlay not found - the three tool pills stay in the top toolbar.");
            return;
        }

        brushOrientButton = root.Q<VisualElement>("brushorient-toggle-btn");
        steepPill = root.Q<VisualElement>("toolbar-steep");
        mirrorPill = root.Q<VisualElement>("toolbar-mirror");
        viewMenuFab = root.Q<VisualElement>("view-menu-fab");

        row = new VisualElement();
        row.name = "viewport-tool-row";
        row.AddToClassList("viewport-tool-row");
        row.pickingMode = PickingMode.Ignore;
        row.style.position = Position.Absolute;
        row.style.top = top;
        // Anchored from the right, clear of the gradient; with the defaults, 140 + 6 = 146 px.
        row.style.right = gradientLeftEdge + gap;
        row.style.height = height;
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;

        dividerLeft = MakeDivider("viewport-tool-row-divider-left");
        dividerLeft.style.marginRight = gap;
        dividerRight = MakeDivider("viewport-tool-row-divider-right");
        dividerRight.style.marginLeft = gap;

        row.Add(dividerLeft);
        Move(brushOrientButton);
        Move(steepPill);
        Move(mirrorPill);
        row.Add(dividerRight);

        FitCaret(steepPill);
        FitCaret(mirrorPill);

        // The row is inserted right after the view menu button when that button is a direct
        // overlay child, otherwise at the end; later children draw over earlier ones.
        int vIdx = (viewMenuFab != null && viewMenuFab.parent == overlay)
            ? overlay.IndexOf(viewMenuFab) + 1
            : overlay.childCount;
        overlay.Insert(vIdx, row);

        var oldSymmetry = root.Q<VisualElement>("toolbar-symmetry");
        if (oldSymmetry != null) oldSymmetry.style.display = DisplayStyle.None;

        row.RegisterCallback<GeometryChangedEvent>(e => PlaceViewMenuFab());
    }

    /// <summary>
    /// Missing elements are skipped, so the row holds only the controls that were found, in call
    /// order.
    /// </summary>
    void Move(VisualElement v)
    {
        if (v == null) return;
        if (v.parent != null) v.parent.Remove(v);
        row.Add(v);
    }

    VisualElement MakeDivider(string n)
    {
        var d = new VisualElement { name = n };
        d.AddToClassList("viewport-tool-row-divider");
        d.pickingMode = PickingMode.Ignore;
        return d;
    }

    /// <summary>
    /// Any button whose name ends in "-caret" gets height and minHeight of caretHeight, so it fits
    /// the row height.
    /// </summary>
    void FitCaret(VisualElement pill)
    {
        if (pill == null) return;
        pill.Query<Button>().ForEach(b =>
        {
            if (b.name != null && b.name.EndsWith("-caret"))
            {
                b.style.height = caretHeight;
                b.style.minHeight = caretHeight;
            }
        });
    }

    /// <summary>
    /// The button sits one gap left of the row. For example, a row 200 wide gives 140 + 6 + 200 + 6
    /// = 352. Widths that are NaN, at most 1 px, or within half a pixel of the last one are
    /// skipped.
    /// </summary>
    public void PlaceViewMenuFab()
    {
        if (row == null || viewMenuFab == null) return;
        float w = row.layout.width;
        if (float.IsNaN(w) || w <= 1f) return;
        if (Mathf.Abs(w - lastRowWidth) < 0.5f) return;
        lastRowWidth = w;
        viewMenuFab.style.right = gradientLeftEdge + gap + w + gap;
    }
}
