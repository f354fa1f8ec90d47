using System;
using UnityEngine;

/// <summary>
/// Whether the model has changed since it was last exported: edits mark it dirty with a reason,
/// an export marks it clean and remembers where it went. OnChanged fires on every change of state.
/// </summary>
public class ExportDirtyTracker : MonoBehaviour
{
    public bool isDirty;
    public string lastReason = "";
    public string lastExportPath = "";
    public DateTime lastExportTime;
    public int dirtyCount;

    public event Action OnChanged;

    public void MarkDirty(string why)
    {
        bool was = isDirty;
        isDirty = true;
        lastReason = why ?? "";
        dirtyCount++;
        if (!was && OnChanged != null) OnChanged();
    }

    public void MarkExported(string path)
    {
        isDirty = false;
        lastReason = "";
        dirtyCount = 0;
        lastExportPath = path ?? "";
        lastExportTime = DateTime.Now;
        if (OnChanged != null) OnChanged();
    }
}
