// The project's record of which real-world paints (jar swatches) were used in this session, for a paint list.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One entry per distinct paint (brand, line and code), with how many strokes used it and the
/// colour last used. Entries come in through <see cref="Note"/> on every pick (swatch Apply or the
/// paint picker) with no use yet; a stroke (a paint step the undo journal records, not an undo or
/// redo) counts one use for the picked paint whose colour the brush holds.
/// </summary>
public class PaintUseLog : MonoBehaviour
{
    public class Entry
    {
        public string brand = "";
        public string line = "";
        public string code = "";
        public string paintName = "";
        public string hex = "";
        public Color color = Color.white;
        public int uses;
        public float lastUsedTime;
    }

    public PaintEngine paintEngine;
    public UndoJournal undoJournal;
    public List<Entry> entries = new List<Entry>();
    public event System.Action OnChanged;

    bool replaying;
    int strokeFrame = -1;

    public void Initialize(PaintEngine engine, UndoJournal journal)
    {
        paintEngine = engine;
        undoJournal = journal;
        if (journal != null) journal.OnManagerTouched += pm => Stroke();
        if (engine != null)
        {
            engine.BeforeUndoRedo += () => replaying = true;
            engine.AfterUndoRedo += () => replaying = false;
        }
    }

    /// <summary>One stroke, however many parts it touched in its frame, for the paint on the brush.</summary>
    void Stroke()
    {
        if (replaying || paintEngine == null || strokeFrame == Time.frameCount) return;
        Entry e = OnBrush(paintEngine.brushColor);
        if (e == null) return;
        strokeFrame = Time.frameCount;
        e.uses++;
        e.lastUsedTime = Time.realtimeSinceStartup;
        OnChanged?.Invoke();
    }

    /// <summary>The most recently used picked paint of that colour (to 8 bits), or null.</summary>
    public Entry OnBrush(Color brush)
    {
        Color32 b = brush;
        Entry best = null;
        foreach (Entry e in entries)
        {
            Color32 c = e.color;
            if (c.r == b.r && c.g == b.g && c.b == b.b && (best == null || e.lastUsedTime > best.lastUsedTime)) best = e;
        }
        return best;
    }

    public void Note(string brand, string line, string code, string paintName, string hex, Color color)
    {
        Entry e = Find(brand, line, code);
        if (e == null)
        {
            e = new Entry { brand = brand ?? "", line = line ?? "", code = code ?? "" };
            entries.Add(e);
        }
        e.paintName = paintName ?? "";
        e.hex = hex ?? "";
        e.color = color;
        e.lastUsedTime = Time.realtimeSinceStartup;
        OnChanged?.Invoke();
    }

    public Entry Find(string brand, string line, string code)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            Entry e = entries[i];
            if (e.brand == (brand ?? "") && e.line == (line ?? "") && e.code == (code ?? "")) return e;
        }
        return null;
    }

    /// <summary>Adopts a project's entries in place of the current ones.</summary>
    public void ReplaceAll(List<Entry> list)
    {
        entries.Clear();
        if (list != null) entries.AddRange(list);
        OnChanged?.Invoke();
    }

    public void Clear()
    {
        entries.Clear();
        OnChanged?.Invoke();
    }
}
