// The list of real paints used on this model, most used first and grouped by brand, each with its swatch and a button to put it in a jar.

using System.Collections.Generic;
using System.IO;
using System.Text;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Initialize builds root (hosted by the Paint List window) and fills it from the PaintUseLog; the rows follow
/// the log as paints are picked and painted with. Brands are ordered by their strokes, and the paints in each
/// brand by theirs. A row shows the paint's colour, brand, code and name, and how many strokes used it; a paint
/// picked but never painted with is dimmed, or hidden with Used only. Clicking a row paints with it again; its
/// Jar button puts the paint on the canvas as a jar swatch. Copy Text and Copy CSV put the list on the
/// clipboard; Save... writes it to a .txt or .csv file.
/// </summary>
public class PaintListPanel : MonoBehaviour
{
    public JarSwatchController jarSwatches;
    public StatusBarController statusBar;
    public PaintEngine paintEngine;
    public PaintUseLog useLog;
    public UIDocument uiDocument;

    public VisualElement root;
    public bool usedOnly;
    public string lastSavedPath = "";
    private ScrollView list;
    private Label emptyNote;

    public void Initialize(UIDocument doc, PaintEngine engine, PaintUseLog log)
    {
        uiDocument = doc;
        paintEngine = engine;
        if (useLog != log && log != null) log.OnChanged += Refresh;
        useLog = log;
        if (root == null)
        {
            root = new VisualElement();
            root.name = "paint-list-panel";
            root.style.flexGrow = 1f;

            var bar = new VisualElement();
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            var used = new Toggle("Used only") { name = "paint-list-used-only", value = usedOnly };
            used.tooltip = "Hide paints that were picked but never painted with.";
            used.RegisterValueChangedCallback(e => { usedOnly = e.newValue; Refresh(); });
            bar.Add(used);
            bar.Add(Action("Copy Text", "Copy the list as text: brands, then each paint and its strokes.", () => Copy(false)));
            bar.Add(Action("Copy CSV", "Copy the list as CSV, one paint a row.", () => Copy(true)));
            bar.Add(Action("Save...", "Save the list to a .txt or .csv file.", SaveFromDialog));
            root.Add(bar);

            emptyNote = new Label("No real paints used yet. Paints picked from the paint picker are listed here as you paint with them.");
            emptyNote.AddToClassList("tint-note");
            emptyNote.style.whiteSpace = WhiteSpace.Normal;
            root.Add(emptyNote);
            list = new ScrollView();
            list.style.flexGrow = 1f;
            root.Add(list);
        }
        Refresh();
    }

    private static Button Action(string text, string tip, System.Action click)
    {
        var b = new Button(click) { text = text, tooltip = tip };
        b.AddToClassList("tbtn");
        return b;
    }

    /// <summary>The listed paints, brand by brand: brands with more strokes first, paints likewise within a brand.</summary>
    public List<PaintUseLog.Entry> Ordered()
    {
        var entries = new List<PaintUseLog.Entry>();
        if (useLog != null)
            foreach (PaintUseLog.Entry e in useLog.entries)
                if (!usedOnly || e.uses > 0) entries.Add(e);
        var brandUses = new Dictionary<string, int>();
        foreach (PaintUseLog.Entry e in entries)
        {
            brandUses.TryGetValue(e.brand, out int n);
            brandUses[e.brand] = n + e.uses;
        }
        entries.Sort((a, b) =>
        {
            if (a.brand != b.brand)
            {
                int byBrand = brandUses[b.brand].CompareTo(brandUses[a.brand]);
                return byBrand != 0 ? byBrand : string.CompareOrdinal(a.brand, b.brand);
            }
            return b.uses != a.uses ? b.uses.CompareTo(a.uses) : b.lastUsedTime.CompareTo(a.lastUsedTime);
        });
        return entries;
    }

    public void Refresh()
    {
        if (list == null) return;
        list.Clear();
        List<PaintUseLog.Entry> entries = Ordered();
        emptyNote.style.display = entries.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        string brand = null;
        for (int i = 0; i < entries.Count; i++)
        {
            if (i == 0 || entries[i].brand != brand)
            {
                brand = entries[i].brand;
                var heading = new Label(brand.Length > 0 ? brand : "No brand");
                heading.AddToClassList("paint-list-brand");
                heading.style.unityFontStyleAndWeight = FontStyle.Bold;
                heading.style.marginTop = 4f;
                list.Add(heading);
            }
            list.Add(Row(entries[i]));
        }
    }

    private VisualElement Row(PaintUseLog.Entry e)
    {
        var row = new VisualElement();
        row.AddToClassList("paint-list-row");
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginBottom = 4f;
        row.tooltip = "Click to paint with this paint again.";
        row.RegisterCallback<ClickEvent>(evt => PaintWith(e));
        if (e.uses == 0)
        {
            row.AddToClassList("paint-list-unused");
            row.style.opacity = 0.45f;
        }

        var swatch = new VisualElement();
        swatch.style.width = 22f;
        swatch.style.height = 22f;
        swatch.style.marginRight = 8f;
        swatch.style.backgroundColor = e.color;
        row.Add(swatch);

        string title = string.IsNullOrEmpty(e.paintName) ? e.hex : e.paintName;
        string maker = (e.brand + " " + e.line + " " + e.code).Trim();
        var text = new Label(title + (maker.Length > 0 ? "\n" + maker : "") + "\n" + Strokes(e.uses));
        text.style.flexGrow = 1f;
        text.style.whiteSpace = WhiteSpace.Normal;
        row.Add(text);

        var jar = new Button(() => PutInJar(e));
        jar.text = "Jar";
        jar.tooltip = "Put this paint on the canvas as a jar swatch.";
        jar.AddToClassList("tbtn");
        row.Add(jar);
        return row;
    }

    private static string Strokes(int n)
    {
        return n + (n == 1 ? " stroke" : " strokes");
    }

    /// <summary>Makes the paint the brush colour again; the pick is noted, and its strokes count from here.</summary>
    public void PaintWith(PaintUseLog.Entry e)
    {
        if (e == null) return;
        if (paintEngine != null) paintEngine.SetBrushColorFromTool(new Color(e.color.r, e.color.g, e.color.b, 1f));
        if (useLog != null) useLog.Note(e.brand, e.line, e.code, e.paintName, e.hex, e.color);
        if (statusBar != null) statusBar.SetStatus("Painting with " + (string.IsNullOrEmpty(e.paintName) ? e.hex : e.paintName) + ".");
    }

    private void PutInJar(PaintUseLog.Entry e)
    {
        if (jarSwatches == null) return;
        jarSwatches.SpawnFromStrings(e.brand, e.line, e.code, e.paintName, e.hex, e.color);
    }

    /// <summary>The list as text (a brand line, then its paints indented) or as CSV with a header row.</summary>
    public string ListText(bool csv)
    {
        var sb = new StringBuilder();
        if (csv) sb.Append("brand,line,code,name,hex,strokes\n");
        string brand = null;
        foreach (PaintUseLog.Entry e in Ordered())
        {
            if (csv)
            {
                sb.Append(Csv(e.brand)).Append(',').Append(Csv(e.line)).Append(',').Append(Csv(e.code)).Append(',')
                  .Append(Csv(e.paintName)).Append(',').Append(Csv(e.hex)).Append(',').Append(e.uses).Append('\n');
                continue;
            }
            if (e.brand != brand)
            {
                brand = e.brand;
                sb.Append(brand.Length > 0 ? brand : "No brand").Append('\n');
            }
            string maker = (e.line + " " + e.code).Trim();
            sb.Append("  ").Append(string.IsNullOrEmpty(e.paintName) ? e.hex : e.paintName);
            if (maker.Length > 0) sb.Append(" (").Append(maker).Append(')');
            sb.Append(" - ").Append(Strokes(e.uses)).Append('\n');
        }
        return sb.ToString();
    }

    private static string Csv(string s)
    {
        s = s ?? "";
        return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    private void Copy(bool csv)
    {
        GUIUtility.systemCopyBuffer = ListText(csv);
        Say("Paint list copied" + (csv ? " as CSV." : "."));
    }

    private void SaveFromDialog()
    {
        var filters = new[] { new ExtensionFilter("Text", "txt"), new ExtensionFilter("CSV", "csv") };
        ItemWithStream item = NativeDialogs.SaveFilePanel("Save Paint List", FolderRouter.Start(FolderPurpose.Project), "paint_list", filters);
        if (item == null || !item.HasData) return;
        string path = item.Name;
        if (Path.GetExtension(path).Length == 0) path += ".txt";
        SaveTo(path);
    }

    /// <summary>Writes the list to path, as CSV when it ends in .csv, else as text.</summary>
    public bool SaveTo(string path)
    {
        try
        {
            bool csv = string.Equals(Path.GetExtension(path), ".csv", System.StringComparison.OrdinalIgnoreCase);
            File.WriteAllText(path, ListText(csv));
            lastSavedPath = path;
            Say("Paint list saved to " + path + ".");
            return true;
        }
        catch (System.Exception ex)
        {
            Say("Could not save the paint list: " + ex.Message);
            return false;
        }
    }

    private void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
