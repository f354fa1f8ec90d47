// The list of real paints used on this model, most used first, each with its swatch and a button to put it in a jar.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Initialize builds root (hosted by the Paint List window) and fills it from the PaintUseLog; Refresh rebuilds
/// the rows after more painting. A row shows the paint's colour, brand, code and name, and how many strokes used
/// it; its Jar button puts the paint on the canvas as a jar swatch.
/// </summary>
public class PaintListPanel : MonoBehaviour
{
    public JarSwatchController jarSwatches;
    public StatusBarController statusBar;
    public PaintEngine paintEngine;
    public PaintUseLog useLog;
    public UIDocument uiDocument;

    public VisualElement root;
    private ScrollView list;
    private Label emptyNote;

    public void Initialize(UIDocument doc, PaintEngine engine, PaintUseLog log)
    {
        uiDocument = doc;
        paintEngine = engine;
        useLog = log;
        if (root == null)
        {
            root = new VisualElement();
            root.name = "paint-list-panel";
            root.style.flexGrow = 1f;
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

    public void Refresh()
    {
        if (list == null) return;
        list.Clear();
        var entries = new List<PaintUseLog.Entry>(useLog != null ? useLog.entries : new List<PaintUseLog.Entry>());
        entries.Sort((a, b) => b.uses != a.uses ? b.uses.CompareTo(a.uses) : b.lastUsedTime.CompareTo(a.lastUsedTime));
        emptyNote.style.display = entries.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        for (int i = 0; i < entries.Count; i++) list.Add(Row(entries[i]));
    }

    private VisualElement Row(PaintUseLog.Entry e)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginBottom = 4f;

        var swatch = new VisualElement();
        swatch.style.width = 22f;
        swatch.style.height = 22f;
        swatch.style.marginRight = 8f;
        swatch.style.backgroundColor = e.color;
        row.Add(swatch);

        string title = string.IsNullOrEmpty(e.paintName) ? e.hex : e.paintName;
        string maker = (e.brand + " " + e.line + " " + e.code).Trim();
        var text = new Label(title + (maker.Length > 0 ? "\n" + maker : "") + "\n" + e.uses + (e.uses == 1 ? " stroke" : " strokes"));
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

    private void PutInJar(PaintUseLog.Entry e)
    {
        if (jarSwatches == null) return;
        jarSwatches.SpawnFromStrings(e.brand, e.line, e.code, e.paintName, e.hex, e.color);
    }
}
