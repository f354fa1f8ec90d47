/*
 * Builds the window the first time Open is called, under the "app" element or under the root.
 * Initialize only stores the document, so Open does nothing until it has been called. Each row's
 * button looks up FileCommands when it is clicked, hides the window and then runs its export.
 * Every Open re-checks whether the model has a measured scale and sets the measured-size buttons
 * and the note to match.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Export formats (File menu): one window listing every way the model can leave the app - the
/// texture sets, FBX, glTF/GLB, and the measured-size STL and glTF - each with a line on what
/// it writes and a button that runs the same FileCommands export as the menu. The measured-size
/// rows are disabled, with the reason, until the model has a measured scale.
/// </summary>
public class ExportFormatsWindow : MonoBehaviour
{
    public StatusBarController statusBar;
    public FileCommands fileCommands;

    UIDocument uiDocument;
    VisualElement window;
    Button stlScaled;
    Button glbScaled;
    Label scaleNote;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    void Build()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        window = new VisualElement { name = "export-formats-window" };
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.left = 120; window.style.top = 80;
        window.style.width = 400;
        window.focusable = true;
        // Escape closes the window only while it has keyboard focus, which Open gives it;
        // StopPropagation keeps the key from reaching other handlers.
        window.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Escape) { Close(); e.StopPropagation(); } });

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.Add(WindowChromeButtons.CreateCloseButton(Close, "Close"));
        var title = new Label("Export formats");
        title.AddToClassList("stamps-window-title");
        header.Add(title);
        window.Add(header);

        Row("Textures", "Every painted map of every part, as PNG, into the export folder.", f => f.ExportTextures());
        Row("Textures as...", "The same maps, into a folder you choose.", f => f.ExportTexturesAs());
        Row("FBX", "The model with its painted materials.", f => f.ExportMeshFbx());
        Row("glTF / GLB", "One binary glTF file: mesh, materials and textures.", f => f.ExportMeshGlb());
        stlScaled = Row("STL at measured size", "For 3D printing: the mesh in millimetres at the measured size.", f => f.ExportMeshStlScaled());
        glbScaled = Row("glTF at measured size", "glTF in metres at the measured size.", f => f.ExportMeshGlbScaled());
        scaleNote = new Label();
        scaleNote.style.whiteSpace = WhiteSpace.Normal;
        scaleNote.style.marginTop = 4;
        window.Add(scaleNote);
        (root.Q("app") ?? root).Add(window);
    }

    /// <summary>
    /// Returns the button so that Build can keep the measured-size buttons and enable or disable
    /// them later.
    /// </summary>
    Button Row(string name, string what, Action<FileCommands> run)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 3; row.style.marginBottom = 3;
        var text = new Label(what);
        text.style.flexGrow = 1;
        text.style.flexShrink = 1;
        text.style.whiteSpace = WhiteSpace.Normal;
        var b = new Button(() =>
        {
            // The lookup is repeated here because the field may still be empty if FileCommands was
            // not found when Open ran.
            if (fileCommands == null) fileCommands = FindObjectOfType<FileCommands>(true);
            if (fileCommands == null)
            {
                if (statusBar != null) statusBar.SetWarning("Export is not available.");
                return;
            }
            // The window is hidden before the export starts.
            Close();
            run(fileCommands);
        }) { text = name };
        b.AddToClassList("tbtn");
        b.style.width = 150;
        row.Add(b);
        row.Add(text);
        window.Add(row);
        return b;
    }

    public void Open()
    {
        if (window == null) Build();
        // Build returns without creating anything when there is no document or root, so window can
        // still be null here.
        if (window == null) return;
        if (fileCommands == null) fileCommands = FindObjectOfType<FileCommands>(true);
        bool ready = fileCommands != null && fileCommands.ScaleReady();
        stlScaled.SetEnabled(ready);
        glbScaled.SetEnabled(ready);
        // The note is empty when the scale is ready; otherwise it shows FileCommands' own scale
        // status, or a fixed line when FileCommands cannot be found.
        scaleNote.text = ready ? "" : (fileCommands != null ? fileCommands.MeshScaleStatus() : "Measured export is not available.");
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
        // The window takes focus so that the Escape handler receives key presses.
        window.Focus();
    }

    void Close()
    {
        if (window != null) window.style.display = DisplayStyle.None;
    }
}
