// The project's record of which real-world paints (jar swatches) were used in this session, for a paint list.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One entry per distinct paint (brand, line and code), with how many times it was applied and
/// the colour last used. Entries come in through <see cref="Note"/> on every swatch Apply.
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

    public void Initialize(PaintEngine engine, UndoJournal journal)
    {
        paintEngine = engine;
        undoJournal = journal;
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
        e.uses++;
        e.lastUsedTime = Time.realtimeSinceStartup;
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

    public void Clear()
    {
        entries.Clear();
    }
}
