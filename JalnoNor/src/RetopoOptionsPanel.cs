// The retopo tool's More Settings sidebar: faces and input, cell size and surface offset, and the cage's bake, export and files.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Builds the retopo tool's sidebar page once and keeps its toggles, sliders and undo/redo buttons
/// matched to RetopoToolController through Refresh.
/// </summary>
public class RetopoOptionsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public RetopoToolController tool;
    public RetopoExporter exporter;
    public RetopoOptionBar optionBar;
    public RetopoBaker baker;
    public RetopoSceneSaver sceneSaver;

    private VisualElement page;
    /// <summary>
    /// Slider handles are kept so Refresh can update every slider from the tool in one call.
    /// </summary>
    private readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    private Toggle quadToggle;
    private Toggle brushToggle;
    private Button undoButton;
    private Button redoButton;

    public void Initialize(UIDocument doc, RetopoToolController retopoTool, RetopoExporter retopoExporter)
    {
        uiDocument = doc;
        tool = retopoTool;
        exporter = retopoExporter;
        EnsureBuilt();
    }

    public void Refresh()
    {
        // Refresh does nothing until the page is built and a tool is assigned.
        if (page == null || tool == null) return;
        SidebarSliderRow.RefreshAll(sliders);
        // Toggles are set from the tool's current state so changes made elsewhere, such as from
        // the option bar, show here.
        SidebarControls.SetToggle(quadToggle, tool.quadMode, theme);
        SidebarControls.SetToggle(brushToggle, tool.brushMode, theme);
        // Undo and Redo are enabled only when the tool has something to take back or put back.
        if (undoButton != null) undoButton.SetEnabled(tool.CanUndo);
        if (redoButton != null) redoButton.SetEnabled(tool.CanRedo);
    }

    private void EnsureBuilt()
    {
        // Building happens once: it is skipped when the page exists, and also while there is no
        // document, root or tool.
        if (page != null || uiDocument == null || uiDocument.rootVisualElement == null || tool == null) return;
        // Looks up a theme controller, including inactive ones, when none is assigned.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        page = ToolOptionsSidebarPage.BuildCollapsible(uiDocument.rootVisualElement, "retopo-options-sidebar", "retopo-options-body");
        // When the collapsible page can't be made, no controls are added and page stays null, so
        // Refresh keeps doing nothing.
        if (page == null) return;

        VisualElement body = ToolOptionsSidebarPage.AddSection(page, "Build").Content;
        SidebarControls.Note(body, "Click points on the model to lay new faces over it; Shift erases. Brush mode paints a grid of faces instead.");
        // Every control that changes the tool goes through AfterChange so the option bar and this
        // page stay in step.
        quadToggle = SidebarControls.Tick(body, theme, "Quads", "Four corners make a face. Off: three corners (triangles).",
            v => { tool.SetQuadMode(v); AfterChange(); });
        brushToggle = SidebarControls.Tick(body, theme, "Brush", "Paint faces on a grid instead of clicking every corner.",
            v => { tool.SetBrushMode(v); AfterChange(); });
        sliders.Add(SidebarSliderRow.Build(body, "Cell Size", RetopoToolController.CellMin, RetopoToolController.CellMax,
            () => tool.cellFraction, v => { tool.SetCellFraction(v); AfterChange(); },
            v => (v * 100f).ToString("0.#") + "%", "Brush grid cell, as a share of the model's size."));
        sliders.Add(SidebarSliderRow.Build(body, "Surface Offset", RetopoToolController.OffsetMin, RetopoToolController.OffsetMax,
            () => tool.normalOffset, v => { tool.SetNormalOffset(v); AfterChange(); },
            v => v.ToString("0.###"), "How far the new faces float above the model, so they stay visible."));

        body = ToolOptionsSidebarPage.AddSection(page, "Edit").Content;
        // Undo and Redo refresh afterwards so both buttons' enabled states follow the new history.
        undoButton = SidebarControls.Button(body, theme, "Undo", "Take back the last change to the cage.", () => { tool.TryUndo(); Refresh(); });
        redoButton = SidebarControls.Button(body, theme, "Redo", "Put back the change just undone.", () => { tool.TryRedo(); Refresh(); });
        SidebarControls.Button(body, theme, "Clear All", "Remove every face of the cage.", () => { tool.ClearAll(); Refresh(); });

        body = ToolOptionsSidebarPage.AddSection(page, "Output").Content;
        SidebarControls.Note(body, "Bake moves the model's paint onto the new faces; Export writes the cage as a mesh file.");
        SidebarControls.Button(body, theme, "Bake Paint", "Transfer the painted textures onto the cage.", () => { if (baker != null) baker.Bake(); });
        SidebarControls.Button(body, theme, "Export OBJ...", "Write the cage as an OBJ file.", () => { if (exporter != null) exporter.ExportObj(); });
        SidebarControls.Button(body, theme, "Export FBX...", "Write the cage as an FBX file.", () => { if (exporter != null) exporter.ExportFbx(); });
        SidebarControls.Button(body, theme, "Save Cage...", "Save the cage to work on later.", () => { if (sceneSaver != null) sceneSaver.SaveAs(); });
        // Loading a cage refreshes the page because the load can change the tool's state shown
        // here.
        SidebarControls.Button(body, theme, "Load Cage...", "Load a saved cage onto this model.", () => { if (sceneSaver != null) sceneSaver.LoadFrom(); Refresh(); });
        // A first Refresh fills the new controls from the tool's current state.
        Refresh();
    }

    private void AfterChange()
    {
        // The option bar is synced first, then this page is refreshed.
        if (optionBar != null) optionBar.SyncFromTool();
        Refresh();
    }
}
