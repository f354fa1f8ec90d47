/*
 * Lets Escape clear every selection while no selection tool is active, after Update checks that a
 * selection exists, no text field has focus, the mover is not holding or lifting anything and no
 * popup has claimed the key. Drop snapshots the store items, mask flags and pick textures before
 * clearing, then records an undo step that restores the snapshot, and a redo that clears again
 * without a status message. References left empty are filled lazily from the tool or by scene
 * search.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

/// <summary>
/// ESC drops the selection while no selection tool is active. It is typing-guarded over any
/// UI text field, never steps on a lift/drag in progress, and yields to open popups.
/// </summary>
public class SelectionEscapeDrop : MonoBehaviour
{
    public bool escapeFromAnyTool = true;
    public SelectionTool tool;
    public SelectionStore store;
    public SelectionMask selectionMask;
    public SelectionMover mover;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;
    public QuiverController quiver;
    public InkSwatchController inkSwatch;
    public UIDocument uiDocument;

    // Test hooks.
    public int dropsRecorded;
    public int lastDropCount;

    void Update()
    {
        if (!escapeFromAnyTool || tool == null)
            return;

        // While a selection tool is active the Esc key belongs to the tool.
        if (tool.toolActive)
            return;

        var k = Keyboard.current;
        if (k == null || !k.escapeKey.wasPressedThisFrame)
            return;

        if (!HasAny())
            return;

        if (IsTypingInField())
            return;

        // Mid lift/drag ESC belongs to the mover - never a stray drop.
        if (Mover() != null && (Mover().IsFloating || Mover().pendingLift != null || Mover().lifting))
            return;

        // Open popups own the next Escape key.
        if (EscapeTakenByPopup())
            return;

        Drop();
    }

    /// <summary>
    /// A popup that is open, or whose closedFrame equals the current frame, claims the key, so a
    /// popup closed during this frame still keeps the same press from dropping the selection.
    /// </summary>
    public bool EscapeTakenByPopup()
    {
        if (quiver == null) quiver = FindObjectOfType<QuiverController>();
        if (inkSwatch == null) inkSwatch = FindObjectOfType<InkSwatchController>();
        if (quiver != null && (quiver.isOpen || quiver.closedFrame == Time.frameCount)) return true;
        if (inkSwatch != null && (inkSwatch.isOpen || inkSwatch.closedFrame == Time.frameCount))
            return true;
        return false;
    }

    public bool Drop()
    {
        if (selectionMask == null && tool != null)
            selectionMask = tool.selectionMask;

        if (!HasAny())
            return false;

        if (statusBar == null)
            statusBar = FindObjectOfType<StatusBarController>();

        // The snapshot must be taken before clearing; a missing mask is recorded as enabled and
        // not inverted.
        List<SelectionData> before = CloneAll(store != null ? store.items : null);
        bool maskEnabled = selectionMask == null || selectionMask.maskEnabled;
        bool maskInverted = selectionMask != null && selectionMask.inverted;
        Texture2D[] picks = selectionMask != null ? selectionMask.ReadPicks() : null;

        // Without a tool, the store and mask are cleared directly, the same way ClearQuietly does.
        if (tool != null)
            tool.ClearSelections();
        else
        {
            if (store != null)
                store.Clear();
            if (selectionMask != null)
            {
                selectionMask.ClearPicks();
                selectionMask.ResetMode();
            }
        }

        // Counts only non-null store items, so it can be 0 when HasAny found a selection in the
        // mask while the store was empty.
        lastDropCount = before.Count;

        // Without a journal the selection is still dropped, but no undo step is recorded and
        // dropsRecorded stays unchanged.
        if (paintEngine != null && paintEngine.undoJournal != null)
        {
            paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(
                "drop selection",
                delegate
                {
                    // undo = "the selection comes back" - store + mask state + picks
                    Restore(before, maskEnabled, maskInverted);
                    if (selectionMask != null && picks != null)
                        selectionMask.WritePicks(picks);
                },
                delegate
                {
                    // redo = "drop again", quietly
                    ClearQuietly();
                }));
            dropsRecorded++;
        }

        Say("Selection dropped. Undo brings it back.");
        return true;
    }

    public void Restore(List<SelectionData> set, bool maskEnabled, bool maskInverted)
    {
        // With no store, the mask flags are not restored either.
        if (store == null)
            return;
        // Cloning again leaves the captured list untouched, so undo after any number of redos
        // brings back the same selection.
        store.ReplaceAll(CloneAll(set));
        if (selectionMask != null)
        {
            selectionMask.maskEnabled = maskEnabled;
            selectionMask.inverted = maskInverted;
            selectionMask.MarkDirty();
        }
        Say("Selection back.");
    }

    void ClearQuietly()
    {
        if (store != null)
            store.Clear();
        if (selectionMask != null)
        {
            selectionMask.ClearPicks();
            selectionMask.ResetMode();
        }
    }

    bool HasAny()
    {
        if (selectionMask == null && tool != null)
            selectionMask = tool.selectionMask;
        // The mask's HasSelection takes precedence; the store count is used only when neither this
        // component nor the tool supplies a mask.
        if (selectionMask != null)
            return selectionMask.HasSelection;
        return store != null && store.Count > 0;
    }

    static List<SelectionData> CloneAll(List<SelectionData> src)
    {
        List<SelectionData> dst = new List<SelectionData>();
        if (src == null)
            return dst;
        for (int i = 0; i < src.Count; i++)
        {
            if (src[i] != null)
                dst.Add(src[i].Clone());
        }
        return dst;
    }

    SelectionMover Mover()
    {
        if (mover == null && tool != null)
            mover = tool.mover;
        return mover;
    }

    /// <summary>ESC must pass through a focused text field.</summary>
    bool IsTypingInField()
    {
        if (uiDocument == null)
            uiDocument = FindObjectOfType<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;
        var panel = uiDocument.rootVisualElement.panel;
        var fc = panel != null ? panel.focusController : null;
        if (fc == null)
            return false;
        VisualElement el = fc.focusedElement as VisualElement;
        // Walking up the parents also catches focus on an inner element of a TextField.
        while (el != null)
        {
            if (el is TextField)
                return true;
            el = el.parent;
        }
        return false;
    }

    /// <summary>
    /// statusBar is only searched for in Drop, so a Restore before any Drop stays silent if none
    /// was assigned.
    /// </summary>
    void Say(string message)
    {
        if (statusBar != null)
            statusBar.SetStatus(message);
    }
}
