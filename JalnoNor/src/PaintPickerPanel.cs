// The project's real-paint picker: search the paint database by name, code or brand; picking one makes it the brush colour and a jar swatch.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A search field, a brand filter and up to <see cref="maxRows"/> matching paints as colour rows.
/// <see cref="PickPaint"/> sets the brush colour, drops a jar swatch for the paint and notes it in
/// the use log; the last pick stays in <see cref="PickedEntry"/>.
/// </summary>
public class PaintPickerPanel : MonoBehaviour
{
    public JarSwatchController jarSwatches;
    public BarcodeScanWindowController barcodeScanWindow;
    public PaintUseLog useLog;
    public PaintListWindowController paintListWindow;
    /// <summary>
    /// Caps the rows built per Refresh; matches beyond it are counted but not shown.
    /// </summary>
    public int maxRows = 200;

    public VisualElement root;
    /// <summary>
    /// Set only by PickPaint, and null until the first pick.
    /// </summary>
    public PaintEntry PickedEntry { get; private set; }

    private PaintEngine paintEngine;
    private PaintDatabase database;
    private TextField search;
    private DarkDropdown brandField;
    private List<string> brands = new List<string>();
    private ScrollView list;
    private Label countLabel;

    public void Initialize(UIDocument doc, PaintEngine engine, PaintDatabase db)
    {
        paintEngine = engine;
        database = db;
        // A second call only replaces the engine and database; the UI and brand list built on the
        // first call stay as they were.
        if (root != null) return;
        root = new VisualElement();
        root.name = "paint-picker-panel";
        root.style.flexGrow = 1f;

        VisualElement top = new VisualElement();
        top.style.flexDirection = FlexDirection.Row;
        search = new TextField { tooltip = "Name, code or brand" };
        search.style.flexGrow = 1f;
        search.RegisterValueChangedCallback(e => Refresh());
        top.Add(search);
        // Index 0 is "All brands", so dropdown indices are one higher than the positions in
        // database.Brands.
        brands = new List<string> { "All brands" };
        if (database != null) brands.AddRange(database.Brands);
        brandField = new DarkDropdown();
        brandField.SetChoices(brands);
        brandField.SetIndex(0);
        brandField.onIndexChanged += i => Refresh();
        top.Add(brandField);
        root.Add(top);

        VisualElement actions = new VisualElement();
        actions.style.flexDirection = FlexDirection.Row;
        actions.Add(new Button(() => { if (barcodeScanWindow != null) barcodeScanWindow.SetOpen(true); }) { text = "Scan Barcode..." });
        actions.Add(new Button(() => { if (paintListWindow != null) paintListWindow.SetOpen(true); }) { text = "Paints Used..." });
        root.Add(actions);

        countLabel = new Label();
        root.Add(countLabel);
        list = new ScrollView();
        list.style.flexGrow = 1f;
        root.Add(list);
        Refresh();
    }

    public void Refresh()
    {
        if (list == null) return;
        list.Clear();
        // Without a database the list is empty and the label reads "0 paints".
        List<PaintEntry> all = database != null ? database.Entries : new List<PaintEntry>();
        string q = search != null && search.value != null ? search.value.Trim() : "";
        int bi = brandField != null ? brandField.GetIndex() : 0;
        // Index 0 or an out-of-range index leaves brand null, which means no brand filter.
        string brand = bi > 0 && bi < brands.Count ? brands[bi] : null;
        int shown = 0, matched = 0;
        for (int i = 0; i < all.Count; i++)
        {
            PaintEntry e = all[i];
            // Null entries are skipped. The brand test is an exact, case-sensitive comparison,
            // while the text query is case-insensitive.
            if (e == null || (brand != null && e.brand != brand) || !Matches(e, q)) continue;
            matched++;
            // Counting goes on past the cap so the label can give the total: 350 matches with
            // maxRows 200 reads "200 of 350 paints - narrow the search".
            if (shown >= maxRows) continue;
            list.Add(Row(e));
            shown++;
        }
        if (countLabel != null) countLabel.text = matched > shown ? shown + " of " + matched + " paints - narrow the search" : matched + " paints";
    }

    /// <summary>Makes the paint the brush colour, adds it as a jar swatch and notes the use.</summary>
    public void PickPaint(PaintEntry e)
    {
        if (e == null) return;
        PickedEntry = e;
        Color c = e.rgb;
        // Alpha is forced to 1 so the brush paints opaque whatever alpha rgb carries.
        if (paintEngine != null) paintEngine.brushColor = new Color(c.r, c.g, c.b, 1f);
        if (jarSwatches != null) jarSwatches.Spawn(e);
        if (useLog != null) useLog.Note(e.brand, e.line, e.code, e.name, e.hex, c);
    }

    private static bool Matches(PaintEntry e, string q)
    {
        // The query has already been trimmed, so a blank or whitespace-only search matches every
        // entry.
        if (q.Length == 0) return true;
        // It is enough for any one of name, code, brand or line to contain the query.
        return Has(e.name, q) || Has(e.code, q) || Has(e.brand, q) || Has(e.line, q);
    }

    private static bool Has(string s, string q)
    {
        // A null or empty field never matches.
        return !string.IsNullOrEmpty(s) && s.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private VisualElement Row(PaintEntry e)
    {
        // Each row captures its own entry, so clicking it picks that paint.
        Button row = new Button(() => PickPaint(e));
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.unityTextAlign = TextAnchor.MiddleLeft;
        VisualElement swatch = new VisualElement();
        // The swatch and label ignore picking so clicks reach the button and call PickPaint.
        swatch.pickingMode = PickingMode.Ignore;
        swatch.style.width = 18f;
        swatch.style.height = 18f;
        swatch.style.marginRight = 6f;
        swatch.style.backgroundColor = (Color)e.rgb;
        row.Add(swatch);
        Label label = new Label(e.DisplayName());
        label.pickingMode = PickingMode.Ignore;
        row.Add(label);
        row.tooltip = e.brand + " " + e.line + " " + e.code + " " + e.hex;
        return row;
    }
}
