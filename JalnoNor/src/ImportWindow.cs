/*
 * Shows a floating Import window of buttons, one per import kind, each calling one ImportRouter
 * action. SetOpen is the single entry point for Open, Close and Toggle. Opening finds the router
 * if none is set, builds the window on first use, re-enables rows each time and attaches the
 * window to the viewport overlay. The button list is built once and keeps only rows the router has
 * a target for, so that set is fixed from the first open. Whether the window is open is read from
 * whether it has a parent, not from a flag.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// File > Import...: one window listing every kind of thing that can be brought in, each row
/// handing off to the ImportRouter's doer for it. Rows whose module is not in this build are
/// left out; rows that work on the loaded model are greyed until one is loaded.
/// </summary>
public class ImportWindow : MonoBehaviour
{
    public StatusBarController statusBar;
    public ImportRouter router;

    struct Row
    {
        /// <summary>
        /// id is the key passed to router.HasTarget; label and tip become the button's text and
        /// tooltip.
        /// </summary>
        public string id, label, tip;
        /// <summary>
        /// Refresh disables rows with needsModel while the router reports no model.
        /// </summary>
        public bool needsModel;
        public System.Action<ImportRouter> run;
    }

    /// <summary>
    /// The order here is the order of the buttons in the window.
    /// </summary>
    static readonly Row[] Rows =
    {
        new Row { id = "any", label = "Any file...", tip = "Open any supported file; the kind is worked out from the file.", run = r => r.AnyFile() },
        new Row { id = "model", label = "Model", tip = "Open a 3D model to paint (replaces the current one).", run = r => r.Model() },
        new Row { id = "project", label = "Project", tip = "Open a saved project.", run = r => r.Project() },
        new Row { id = "addmesh", label = "Add mesh to model", tip = "Bring another mesh into the loaded model.", needsModel = true, run = r => r.AddMesh() },
        new Row { id = "refmesh", label = "Reference mesh", tip = "Load a mesh to look at and sample from, beside the model.", run = r => r.ReferenceMesh() },
        new Row { id = "animation", label = "Animation", tip = "Load animation for the loaded rigged model.", needsModel = true, run = r => r.Animation() },
        new Row { id = "image", label = "Image", tip = "Pick an image to paint on - the main painting surface.", run = r => r.Image() },
        new Row { id = "imagelayer", label = "Image into active layer", tip = "Fill the active paint layer with an image (never a new layer).", needsModel = true, run = r => r.ImageIntoLayer() },
        new Row { id = "refimage", label = "Reference image", tip = "Pin an image to look at while painting.", run = r => r.ReferenceImage() },
        new Row { id = "skybox", label = "Skybox / background", tip = "Use an image as the scene's sky.", run = r => r.Skybox() },
        new Row { id = "brush", label = "Image brush", tip = "Make a brush tip from an image.", run = r => r.ImageBrush() },
        new Row { id = "abr", label = "Photoshop brushes (.abr)", tip = "Import the brush tips from an ABR file.", run = r => r.AbrBrushes() },
        new Row { id = "texture", label = "Texture", tip = "Add an image texture to the texture library.", run = r => r.Texture() },
        new Row { id = "materialfolder", label = "Material folder", tip = "Import a folder of PBR maps as one material.", run = r => r.MaterialFolder() },
        new Row { id = "zip", label = "Zip file", tip = "Import what a zip holds: materials, brushes, textures.", run = r => r.ZipFile() },
        new Row { id = "online", label = "Online materials", tip = "Browse free materials online.", run = r => r.OnlineMaterials() },
        new Row { id = "font", label = "Font", tip = "Add a font for the Text tool.", run = r => r.Font() },
        new Row { id = "uvtransfer", label = "UV transfer", tip = "Move the painting onto another UV layout.", needsModel = true, run = r => r.UvTransfer() },
    };

    VisualElement host;
    VisualElement window;
    /// <summary>
    /// Pairs each built button with its row so Refresh can read the row's needsModel directly.
    /// </summary>
    readonly List<KeyValuePair<Button, Row>> buttons = new List<KeyValuePair<Button, Row>>();

    /// <summary>
    /// A window that was built and then removed has no parent, so this reads false after Close.
    /// </summary>
    public bool IsOpen { get { return window != null && window.parent != null; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        // Falls back to the document root when no element is named "viewport-overlay".
        host = doc.rootVisualElement.Q("viewport-overlay") ?? doc.rootVisualElement;
    }

    public void Open() { SetOpen(true); }
    public void Close() { SetOpen(false); }
    public void Toggle() { SetOpen(!IsOpen); }

    public void SetOpen(bool open)
    {
        // Repeated calls do nothing. Close with nothing built returns here before window is
        // touched.
        if (open == IsOpen) return;
        if (!open) { window.RemoveFromHierarchy(); return; }
        // The true argument lets the search include inactive objects.
        if (router == null) router = FindObjectOfType<ImportRouter>(true);
        if (host == null || router == null)
        {
            // A missing host or router stops the open with a status warning. Nothing is built, so
            // a later open tries again.
            if (statusBar != null) statusBar.SetWarning("Import is not available in this build.");
            return;
        }
        if (window == null) Build();
        // Runs on every open, because a model may have been loaded or closed since the last one.
        Refresh();
        host.Add(window);
    }

    void Build()
    {
        window = new VisualElement { name = "import-window" };
        window.AddToClassList("floating-window");
        window.style.position = Position.Absolute;
        window.style.left = 60f;
        window.style.top = 60f;
        window.style.width = 300f;
        var title = new Label("Import");
        title.AddToClassList("floating-window-title");
        window.Add(title);
        var list = new ScrollView(ScrollViewMode.Vertical);
        list.style.maxHeight = 520f;
        window.Add(list);
        foreach (Row row in Rows)
        {
            if (!router.HasTarget(row.id)) continue;
            Row r = row;
            // Closes the window first, then hands the router to the row's action.
            var b = new Button(() => { SetOpen(false); r.run(router); }) { text = r.label, tooltip = r.tip };
            list.Add(b);
            buttons.Add(new KeyValuePair<Button, Row>(b, r));
        }
        // Close goes through SetOpen(false), which only detaches the window; it stays built for
        // the next open.
        window.Add(new Button(Close) { text = "Close" });
    }

    /// <summary>Grey the rows that need a model while none is loaded.</summary>
    void Refresh()
    {
        bool hasModel = router != null && router.HasModel();
        // A row stays enabled unless it needs a model and none is loaded.
        foreach (var kv in buttons) kv.Key.SetEnabled(!kv.Value.needsModel || hasModel);
    }
}
