/*
 * Shows a modal picker of PBR export targets; choosing one closes the modal and asks the exporter
 * to write the texture set for that target engine. Initialize must run first, because it finds the
 * element the overlay attaches to. Show refuses to open until the paint engine reports it is
 * painting, and posts the reason to the status bar. Presets are built on the first successful
 * Show, and each Show calls Hide first, so this controller keeps at most one overlay attached.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.AssetForge;

/// <summary>
/// "Export PBR Texture Set..." picker. Lists export targets; picking one hands the target
/// engine to <see cref="PbrExporter"/>. Adding a new engine format is one more
/// <see cref="Preset"/>.
/// </summary>
public class PbrExportDialogController : MonoBehaviour
{
    public PbrExporter exporter;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;

    /// <summary>
    /// Pairs a target engine with the button title and the description shown under it.
    /// </summary>
    class Preset
    {
        public TargetEngine engine;
        public string title;
        public string desc;
        public Preset(TargetEngine e, string t, string d) { engine = e; title = t; desc = d; }
    }

    // One entry for now; the dialog itself is target-agnostic.
    readonly List<Preset> presets = new List<Preset>();

    void BuildPresets()
    {
        // Stops later Show calls from appending the same presets again.
        if (presets.Count > 0) return;
        presets.Add(new Preset(TargetEngine.Roblox, "Roblox - SurfaceAppearance (4 maps)",
            "Color + Normal + Metalness + Roughness as four separate PNGs, from the channels you " +
            "painted. A normal or roughness you did not paint is generated from the color and the " +
            "export says so. OpenGL normals, roughness (not smoothness) - drop the maps straight " +
            "into a SurfaceAppearance."));
    }

    UIDocument uiDocument;
    VisualElement appRoot;
    VisualElement overlay;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        var root = uiDocument.rootVisualElement;
        // Falls back to the document root when no element has the app class.
        appRoot = root.Q(className: "app") ?? root;
    }

    public void Show()
    {
        if (appRoot == null) { Debug.LogWarning("[PbrExportDialog] Not initialized."); return; }
        // A missing engine and a model that is not being painted get the same message.
        if (paintEngine == null || !paintEngine.isPainting)
        {
            string empty = "Paint a model first, then export a PBR set.";
            Debug.LogWarning("[PbrExportDialog] " + empty);
            if (statusBar != null) statusBar.SetStatus(empty);
            return;
        }
        BuildPresets();
        // Removes any overlay still open before building a new one, so reopening does not stack
        // overlays.
        Hide();
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only a press on the backdrop itself closes the dialog, because presses inside the
            // box target its child elements.
            if (evt.target == overlay) Hide();
        });
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape) { Hide(); evt.StopPropagation(); }
        });

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var title = new Label("Export PBR Texture Set");
        title.AddToClassList("modal-title");
        box.Add(title);

        var msg = new Label(
            "Pick a target. Each preset writes a full material set from your paint - you choose " +
            "the save location next.");
        msg.AddToClassList("modal-message");
        box.Add(msg);

        for (int i = 0; i < presets.Count; i++)
        {
            var p = presets[i];
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Column;
            row.style.marginTop = 6;
            row.style.marginBottom = 6;
            var btn = new Button();
            btn.text = p.title;
            btn.AddToClassList("modal-btn");
            btn.AddToClassList("save-opt-confirm");
            // Held in a per-row local so each button's handler exports its own preset's engine.
            var eng = p.engine;
            btn.clicked += () =>
            {
                // The modal closes before the export starts, even when no exporter is assigned.
                Hide();
                if (exporter != null) exporter.ExportSet(eng);
            };
            row.Add(btn);
            var desc = new Label(p.desc);
            desc.AddToClassList("modal-message");
            desc.style.whiteSpace = WhiteSpace.Normal;
            row.Add(desc);
            box.Add(row);
        }

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);
        var cancel = new Button();
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        cancel.clicked += Hide;
        buttons.Add(cancel);

        appRoot.Add(overlay);
    }

    public void Hide()
    {
        // Does nothing when no overlay is open; clearing the field lets the next Show start fresh.
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
    }
}
