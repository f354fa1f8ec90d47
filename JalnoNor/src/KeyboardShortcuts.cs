using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Desktop keyboard shortcuts for JalnoNor Runtime.
/// Modifier = Ctrl on Windows/Linux, Command (Cmd) on Mac.
///
/// Painting has several history layers; Undo/Redo below reaches
/// whichever one has history to offer.
/// </summary>
public class KeyboardShortcuts : MonoBehaviour
{
    public PaintEngine paintEngine;
    public AppManager appManager;
    public ReferenceImageController referenceImages;
    public UIDocument uiDocument;
    public GhostToolController ghostTool;
    public PaintMask paintMask;
    public TransparencyMaskHistory transparencyHistory;
    public MeshOrientationController meshOrientation;
    public RetopoToolController retopoTool;
    public UVSeamMarkController seamMarkTool;
    public FeatureSearchWindow featureSearch;   // Ctrl+K
    public ProjectSaveButton saveButton;
    public ProjectsPanelController projectsPanel;
    public NewProjectWindowController newProjectWindow;
    public ExportWindowController exportWindow;
    public StatusBarController statusBar;

    public bool shortcutsEnabled = true;

    void Update()
    {
        // All of these fields are optional; every handler checks its target for null and quietly
        // does nothing when it is unassigned.
        if (!shortcutsEnabled) return;
        // Long-running model tools lock out all editing shortcuts until
        // they finish.
        if (ModelDecimateTool.anyRunning) return;
        if (TexturizeTool.anyRunning) return;

        var keyboard = Keyboard.current;
        if (keyboard == null) return;

        // Don't fire shortcuts while the user is typing into a UI text field.
        if (IsTextInputFocused()) return;

        // Need a modifier held; otherwise these keys are just normal typing.
        bool modifier = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed
                     || keyboard.leftCommandKey.isPressed || keyboard.rightCommandKey.isPressed;
        if (!modifier) return;

        // Shift only matters for Z (redo) and S (save as); E, O and N ignore the key when it is
        // held, so Ctrl+Shift+E/O/N fall through to later checks.
        bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;

        // Undo, Save, Open and New are left to the menu bar while it owns
        // those shortcuts.
        //
        // Undo / Redo
        if (!CWMenuBarShortcutGate.SuppressMenuOwnedShortcuts
            && keyboard.zKey.wasPressedThisFrame)
        {
            if (shift) Redo(); else Undo();
            return;
        }
        // Y redoes even while the menu bar owns Z, since only Z sits inside the gate.
        if (keyboard.yKey.wasPressedThisFrame) { Redo(); return; }

        // Feature search (Ctrl/Cmd+K).
        if (keyboard.kKey.wasPressedThisFrame)
        {
            if (featureSearch != null) featureSearch.Toggle();
            return;
        }

        // Export (Ctrl/Cmd+E).
        if (!shift && keyboard.eKey.wasPressedThisFrame)
        {
            OpenExport();
            return;
        }

        // Checks run top to bottom and each match returns, so only one shortcut fires per frame
        // even if several keys went down together.
        if (!CWMenuBarShortcutGate.SuppressMenuOwnedShortcuts)
        {
            // Save / Save As
            if (keyboard.sKey.wasPressedThisFrame)
            {
                if (shift) SaveProjectAs(); else SaveProject();
                return;
            }

            // Open Project
            if (!shift && keyboard.oKey.wasPressedThisFrame)
            {
                OpenProject();
                return;
            }

            // New Project
            if (!shift && keyboard.nKey.wasPressedThisFrame)
            {
                NewProject();
                return;
            }
        }

        // Import mesh (Ctrl/Cmd+I).
        if (keyboard.iKey.wasPressedThisFrame)
        {
            ImportMesh();
            return;
        }

        // Add reference image (Ctrl/Cmd+R).
        if (keyboard.rKey.wasPressedThisFrame)
        {
            ImportReference();
            return;
        }
    }

    // Routed to whichever history layer has something to undo/redo.
    // Order: retopo, seam marks, paint mask, ghosts, mesh orientation,
    // then transparency together with paint.

    public void Undo()
    {
        // The first layer whose TryUndo reports success consumes the step; a null reference just
        // skips that layer.
        if (retopoTool != null && retopoTool.TryUndo()) return;
        if (seamMarkTool != null && seamMarkTool.TryUndo()) return;
        if (paintMask != null && paintMask.TryUndo()) return;
        if (ghostTool != null && ghostTool.TryUndo()) return;
        if (meshOrientation != null && meshOrientation.TryUndo()) return;
        // Transparency and paint always step together, with transparency undone first; Redo steps
        // them in the opposite order so the two histories stay paired.
        if (transparencyHistory != null) transparencyHistory.StepUndoWithPaint();
        if (paintEngine != null) paintEngine.Undo();
    }

    public void Redo()
    {
        if (retopoTool != null && retopoTool.TryRedo()) return;
        if (seamMarkTool != null && seamMarkTool.TryRedo()) return;
        if (paintMask != null && paintMask.TryRedo()) return;
        if (ghostTool != null && ghostTool.TryRedo()) return;
        if (meshOrientation != null && meshOrientation.TryRedo()) return;
        // Paint is redone before transparency, mirroring the undo order.
        if (paintEngine != null) paintEngine.Redo();
        if (transparencyHistory != null) transparencyHistory.StepRedoWithPaint();
    }

    /// <summary>Ctrl+S - saves the current project.</summary>
    public void SaveProject()
    {
        // When a save button is assigned it takes precedence and the projects panel is never
        // asked, even if TrySave fails.
        if (saveButton != null)
        {
            if (!saveButton.TrySave()) Say("Nothing to save yet - load or paint something first.");
            return;
        }
        if (projectsPanel != null) projectsPanel.SaveCurrentOrOpen();
    }

    /// <summary>Ctrl+Shift+S - saves under a new location.</summary>
    public void SaveProjectAs()
    {
        if (projectsPanel != null) projectsPanel.SaveAs();
    }

    public void OpenProject()
    {
        if (projectsPanel != null) projectsPanel.OpenFromDialog();
    }

    public void NewProject()
    {
        if (newProjectWindow != null) newProjectWindow.SetOpen(true);
    }

    public void OpenExport()
    {
        if (exportWindow != null) exportWindow.Export();
    }

    private void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    public void ImportMesh()
    {
        if (appManager != null) appManager.ImportModel();
    }

    public void ImportReference()
    {
        if (referenceImages != null) referenceImages.AddReferenceImage();
    }

    // Walks up from the focused visual element looking for a TextField ancestor.
    private bool IsTextInputFocused()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;

        // A null focus controller or a focused item that is not a VisualElement counts as no text
        // focus.
        var focused = uiDocument.rootVisualElement.focusController?.focusedElement as VisualElement;
        while (focused != null)
        {
            // A focused child inside a TextField, such as its inner input, still counts, because
            // the walk checks every ancestor.
            if (focused is TextField) return true;
            focused = focused.parent;
        }
        return false;
    }
}
