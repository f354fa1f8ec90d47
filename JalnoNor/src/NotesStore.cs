// The project's list of viewport notes for the open model.
using System;
using System.Collections.Generic;
using UnityEngine;

public class NotesStore : MonoBehaviour
{
    public List<NoteData> items = new List<NoteData>();
    /// <summary>
    /// Ids start at 1 and only grow; Changed lifts this past the largest id in the list, so notes
    /// put into items directly never share an id with a later Add.
    /// </summary>
    private int nextId = 1;

    public event Action OnChanged;

    public NoteData Add(string title, string body)
    {
        NoteData n = new NoteData { id = nextId++, title = title ?? "Note", body = body ?? "" };
        // Each new note is offset 24 units right and down per note already held, cycling every 8:
        // with 10 notes held, the eleventh is offset (10 % 8) * 24 = 48.
        n.windowX += (items.Count % 8) * 24f;
        n.windowY += (items.Count % 8) * 24f;
        items.Add(n);
        Changed();
        return n;
    }

    public bool Remove(int id)
    {
        int i = items.FindIndex(n => n != null && n.id == id);
        if (i < 0) return false;
        items.RemoveAt(i);
        Changed();
        return true;
    }

    public NoteData Find(int id)
    {
        return items.Find(n => n != null && n.id == id);
    }

    public void Clear()
    {
        if (items.Count == 0) return;
        items.Clear();
        Changed();
    }

    /// <summary>Adopts a project's notes in place of the current ones; each gets a fresh id.</summary>
    public void ReplaceAll(List<NoteData> list)
    {
        // Clear raises OnChanged itself when it removed anything, so listeners can hear twice
        // here.
        Clear();
        if (list != null)
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) { list[i].id = nextId++; items.Add(list[i]); }
        Changed();
    }

    public void Changed()
    {
        // Rescanning here keeps nextId above every id held.
        for (int i = 0; i < items.Count; i++) if (items[i] != null && items[i].id >= nextId) nextId = items[i].id + 1;
        if (OnChanged != null) OnChanged();
    }
}
