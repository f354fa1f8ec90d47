using System;
using JalnoNor.Export;
using UnityEngine;

/// <summary>
/// The chosen export target (composite PNG, PBR set, Roblox PBR, print GLB), saved in the user
/// preferences. OnTargetChanged tells panels when it changes.
/// </summary>
public class ExportTargetSettings : MonoBehaviour
{
    public event Action<ExportTarget> OnTargetChanged;

    private bool loaded;
    private ExportTarget target = ExportTargetCatalog.Default;

    public ExportTarget GetTarget()
    {
        if (!loaded)
        {
            target = ExportTargetCatalog.FromInt(UserPreferences.GetExportTarget(ExportTargetCatalog.ToInt(ExportTargetCatalog.Default)));
            loaded = true;
        }
        return target;
    }

    public void SetTarget(ExportTarget t)
    {
        GetTarget();
        if (t == target) return;
        target = t;
        UserPreferences.SaveExportTarget(ExportTargetCatalog.ToInt(t));
        if (OnTargetChanged != null) OnTargetChanged(t);
    }

    /// <summary>Picks by the catalog's list order, as the dropdown shows it.</summary>
    public void SetTargetIndex(int index)
    {
        SetTarget(ExportTargetCatalog.FromIndex(index));
    }
}
