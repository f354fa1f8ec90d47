using UnityEngine;

/// <summary>
/// The export window as the menu, shortcuts and settings panel drive it: Show opens the window,
/// Export writes straight to the linked target (the last export of this model) and ExportAs opens
/// the window so a destination is chosen. Everything else is the <see cref="ExportWindow"/> it is.
/// </summary>
public class ExportWindowController : ExportWindow
{
    public void Show()
    {
        Open();
    }

    /// <summary>True when a run could start now: a runner is wired, a model is painted and the
    /// plan writes something.</summary>
    public bool CanExport()
    {
        return runner != null && (paintEngine == null || paintEngine.isPainting) && plan.WritesAnything();
    }

    /// <summary>Re-exports to the linked target; without one it falls back to ExportAs.</summary>
    public void Export()
    {
        if (exportLink == null || !exportLink.HasTarget())
        {
            ExportAs();
            return;
        }
        plan.folder = exportLink.folder;
        plan.stem = exportLink.stem;
        plan.allSubmeshes = exportLink.allSubmeshes;
        plan.merge = exportLink.merge;
        plan.format = exportLink.format;
        plan.keepLink = true;
        if (!CanExport())
        {
            Report(runner == null ? "Export is not wired." : "Nothing to export yet.");
            return;
        }
        string folder = plan.folder;
        bool started = runner.Run(plan, (ok, summary) =>
        {
            if (ok) UserPreferences.SaveExportWindowFolder(folder);
            Report(ok ? "Exported to " + folder : "Export failed: " + summary);
        });
        if (started) Report("Exporting...");
    }

    public void ExportAs()
    {
        Open();
    }
}
