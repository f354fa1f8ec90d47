using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Which surfaces share a UV map - the UI section.
//
// Layout, per row: the surface name, then five segment buttons. The first puts the surface
// on its own map, the others move it into a shared map. The current choice is highlighted.
// Two buttons at the top set every surface at once (all own, or all sharing map A).
public class UVMapSharingSection
{
    public UVMapSharing table;
    public List<string> names;
    public VisualElement root;
    public Label summary;

    public const string Caption = "UV maps";
    public const string Description = "Surfaces with the same letter are unwrapped into ONE UV map, side by side with no overlap, so they can be exported as one image (One image set per UV map). Own gives a surface a map of its own, as before.";

    public VisualElement Build(UVMapSharing sharing, List<string> targetNames)
    {
        table = sharing;
        names = targetNames;
        // Bound before any row is built, because BuildRow's StyleRow calls table.MapOf for each
        // surface.
        table.Bind(names);
        root = new VisualElement();
        root.style.marginTop = 16;

        Label caption = new Label(Caption);
        caption.style.unityFontStyleAndWeight = FontStyle.Bold;
        caption.style.color = new Color(0.93f, 0.93f, 0.95f, 1f);
        root.Add(caption);

        Label hint = new Label(Description);
        hint.style.whiteSpace = WhiteSpace.Normal;
        hint.style.fontSize = 11f;
        hint.style.color = new Color(0.60f, 0.61f, 0.65f, 1f);
        hint.style.marginTop = 1;
        hint.style.marginBottom = 7;
        root.Add(hint);

        // "All" row.
        VisualElement all = new VisualElement();
        all.style.flexDirection = FlexDirection.Row;
        all.style.marginBottom = 6;
        all.Add(QuickButton("All own", 0));
        all.Add(QuickButton("All share A", 1));
        root.Add(all);

        // The per-surface list. ScrollView so many rows do not make the dialog taller than the
        // screen.
        ScrollView list = new ScrollView(ScrollViewMode.Vertical);
        list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        list.style.maxHeight = 168;
        list.style.borderTopWidth = 1f;
        list.style.borderBottomWidth = 1f;
        list.style.borderLeftWidth = 1f;
        list.style.borderRightWidth = 1f;
        Color border = new Color(0.26f, 0.26f, 0.29f, 1f);
        list.style.borderTopColor = border;
        list.style.borderBottomColor = border;
        list.style.borderLeftColor = border;
        list.style.borderRightColor = border;
        list.style.borderTopLeftRadius = 5f;
        list.style.borderTopRightRadius = 5f;
        list.style.borderBottomLeftRadius = 5f;
        list.style.borderBottomRightRadius = 5f;
        list.style.paddingLeft = 8;
        list.style.paddingRight = 8;
        list.style.paddingTop = 4;
        list.style.paddingBottom = 4;
        root.Add(list);

        // Rows are appended in surface order, so rowButtons[t] belongs to surface t. Clearing here
        // stops a second Build from leaving the previous dialog's buttons in front of the new ones
        // and shifting every index.
        rowButtons.Clear();
        for (int t = 0; t < names.Count; t++)
        {
            list.Add(BuildRow(t));
        }

        summary = new Label();
        summary.style.whiteSpace = WhiteSpace.Normal;
        summary.style.fontSize = 11f;
        summary.style.color = new Color(0.78f, 0.80f, 0.84f, 1f);
        summary.style.marginTop = 6;
        root.Add(summary);

        Refresh();
        return root;
    }

    VisualElement BuildRow(int target)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.paddingTop = 2;
        row.style.paddingBottom = 2;

        // Name. Long names get cut off with an ellipsis; the full name is in the tooltip,
        // and the segment buttons keep their width so the rows line up.
        Label name = new Label(string.IsNullOrEmpty(names[target]) ? "Surface " + (target + 1) : names[target]);
        name.tooltip = name.text;
        name.style.flexGrow = 1f;
        name.style.flexShrink = 1f;
        name.style.minWidth = 60;
        name.style.overflow = Overflow.Hidden;
        name.style.textOverflow = TextOverflow.Ellipsis;
        name.style.whiteSpace = WhiteSpace.NoWrap;
        name.style.color = new Color(0.85f, 0.85f, 0.88f, 1f);
        name.style.marginRight = 6;
        row.Add(name);

        Button[] segs = new Button[5];
        // Five segments: map 0 is "own", maps 1 to 4 are the shared maps, each labelled by
        // UVMapSharing.Letter.
        for (int map = 0; map <= 4; map++)
        {
            // Copy of the loop variable for the click handler. The handler runs after the loop,
            // when map has already reached 5, so it must read this copy.
            int captured = map;
            Button seg = new Button();
            seg.text = UVMapSharing.Letter(map);
            seg.AddToClassList("seg-btn");
            seg.style.marginLeft = 0;
            seg.style.marginRight = 4;
            seg.style.marginTop = 0;
            seg.style.marginBottom = 0;
            seg.style.paddingLeft = 6;
            seg.style.paddingRight = 6;
            seg.style.paddingTop = 3;
            seg.style.paddingBottom = 3;
            // The "own" segment is wider than the letter segments, which keeps these columns lined
            // up from row to row.
            seg.style.minWidth = captured == 0 ? 40 : 26;
            seg.style.unityTextAlign = TextAnchor.MiddleCenter;
            seg.clicked += () =>
            {
                table.Set(target, captured);
                StyleRow(target);
                Refresh();
            };
            segs[map] = seg;
            row.Add(seg);
        }

        rowButtons.Add(segs);
        // StyleRow indexes rowButtons by surface index, so this Add must happen before that call;
        // otherwise the bounds check in StyleRow returns early and the new row starts
        // unhighlighted.
        StyleRow(target);
        return row;
    }

    // The segment buttons of each row, so the current assignment can be restyled.
    public List<Button[]> rowButtons = new List<Button[]>();

    Button QuickButton(string text, int map)
    {
        Button b = new Button();
        b.text = text;
        b.AddToClassList("modal-btn");
        b.style.marginLeft = 0;
        b.style.marginRight = 8;
        b.style.paddingLeft = 10;
        b.style.paddingRight = 10;
        b.clicked += () =>
        {
            // Every row is restyled afterwards because SetAll changes the assignment of every
            // surface, not only one.
            table.SetAll(map);
            for (int t = 0; t < rowButtons.Count; t++)
            {
                StyleRow(t);
            }
            Refresh();
        };
        return b;
    }

    void StyleRow(int target)
    {
        // Guards against a surface index that has no row, for example one beyond the names list,
        // so nothing is restyled out of range.
        if (target < 0 || target >= rowButtons.Count)
        {
            return;
        }
        int current = table.MapOf(target);
        Button[] segs = rowButtons[target];
        for (int i = 0; i < segs.Length; i++)
        {
            // Exactly one segment is highlighted, the one equal to the surface's current map. If
            // MapOf returns something outside 0 to 4, no segment is highlighted.
            UVUnwrapController.StyleSeg(segs[i], i == current);
        }
    }

    public void Refresh()
    {
        // Refresh can be called before Build has created the summary or bound a table. In that
        // case nothing happens.
        if (summary != null && table != null)
        {
            summary.text = table.Describe();
        }
    }
}
