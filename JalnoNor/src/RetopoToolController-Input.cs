using UnityEngine;
using UnityEngine.InputSystem;

// Input handling: right-click delete, Ctrl-drag connect, Ctrl+Shift lasso, Shift erase, and the cursor signals.

public partial class RetopoToolController
{
    /// <summary>
    /// Right-click a point to delete it (in brush mode, to pick the cell size from
    /// it). The press must stay on one spot and release to count, so right-drags
    /// never delete.
    /// </summary>
    void HandleRightClick(Vector2 pos)
    {
        if (builder == null) return;

        if (PointerInput.RightWasPressedThisFrame())
        {
            rightVertex = hoverVertex;
            rightScreen = pos;
            // A right press off any point arms nothing, so its release does nothing.
            rightArmed = hoverVertex >= 0;
            return;
        }

        if (rightArmed && PointerInput.IsRightPressed())
        {
            // Compared squared against the same drag threshold as the left button.
            if ((pos - rightScreen).sqrMagnitude > dragThresholdPixels * dragThresholdPixels)
                rightArmed = false;
            return;
        }

        if (!PointerInput.RightWasReleasedThisFrame()) return;

        if (!rightArmed || rightVertex < 0) { rightArmed = false; rightVertex = -1; return; }

        rightArmed = false;
        int index = rightVertex;
        rightVertex = -1;

        if (brushMode) { PickCellSize(index); return; }

        DeletePoint(index);
    }

    /// <summary>
    /// Brush mode: adopts the cell size measured at a cage point.
    /// </summary>
    public void PickCellSize(int vertex)
    {
        EnsureGridBrush();
        float cell = RetopoCellPicker.Pick(builder, gridBrush, vertex);
        if (cell <= 0f) { Say("Retopo: nothing to measure there."); return; }
        SetCellFraction(cell / Mathf.Max(1e-6f, modelLocalRadius));
        SaveOptions();
        Say("Retopo: cell size picked - " + cell.ToString("0.0000") + " u"
            + (RetopoCellPicker.LastWasExact ? " (exact)." : " (estimated from its edges)."));
    }

    /// <summary>
    /// Ctrl-drag from one cage point to another joins them and fills what that
    /// closes; in brush mode the same drag cuts along the drawn line instead.
    /// Returns true when it consumed this frame's pointer.
    /// </summary>
    bool HandleAltDrag(Vector2 pos)
    {
        if (screenLine == null)
        {
            screenLine = GetComponent<RetopoScreenLine>();
            if (screenLine == null) screenLine = gameObject.AddComponent<RetopoScreenLine>();
        }
        // Reassigned each frame so the line draws into the current document.
        screenLine.uiDocument = uiDocument;

        if (altDragging)
        {
            if (PointerInput.IsPressed())
            {
                var color = brushMode ? knifeColor
                    : (hoverVertex >= 0 && hoverVertex != altStartVertex) ? connectColor : connectNoTargetColor;
                screenLine.Show(altStart, pos, color);
                return true;
            }
            altDragging = false;
            screenLine.Hide();
            if (brushMode)
            {
                // The brush-mode cut runs from the Ctrl-drag start, not from a placement press.
                cutStartScreen = altStart;
                ApplyCut();
            }
            else FinishConnect();
            return true;
        }

        // Another running operation keeps the pointer, so no Ctrl-drag can start during it.
        if (brushStroking || erasing || dragVertex >= 0 || (lasso != null && lasso.active)) return false;
        if (!CtrlHeld() || ShiftHeld()) return false;

        // With Ctrl held, the frame is consumed even without a press, so plain placement never
        // runs under Ctrl.
        if (!PointerInput.WasPressedThisFrame()) return true;
        if (builder == null) return true;

        if (!brushMode && hoverVertex < 0)
        {
            Say("Retopo: Ctrl-drag from an existing point to join it to another.");
            return true;
        }

        // Any open chain is dropped before the drag starts.
        CancelPending();
        altDragging = true;
        altStart = pos;
        // Brush-mode drags cut a line and need no start point.
        altStartVertex = brushMode ? -1 : hoverVertex;
        return true;
    }

    /// <summary>
    /// Commits the Ctrl-drag pair; a connection that fills nothing is undone.
    /// </summary>
    void FinishConnect()
    {
        int to = hoverVertex;
        if (altStartVertex < 0 || to < 0 || to == altStartVertex)
        {
            Say("Retopo: release on another point to join them.");
            return;
        }

        PushHistory("connect");
        int filled = RetopoConnector.Connect(builder, altStartVertex, to, quadMode);
        if (filled == 0)
        {
            // Removes the history step just pushed, since the connection added nothing.
            TryUndo();
            Say("Retopo: nothing to fill - " + RetopoConnector.LastReason + ".");
            return;
        }

        if (overlay != null) overlay.Invalidate();
        Say("Retopo: joined, " + filled + (filled == 1 ? " face filled." : " faces filled."));
    }

    static bool CtrlHeld()
    {
        var keyboard = Keyboard.current;
        return keyboard != null && keyboard.ctrlKey.isPressed;
    }

    /// <summary>
    /// Ctrl+Shift held when a stroke begins arms the lasso. The stroke free-draws a
    /// closed polygon and, on release, erases the points inside it with their faces.
    /// Returns true when the lasso consumed this frame's pointer.
    /// </summary>
    bool HandleLasso(Vector2 pos)
    {
        if (lasso == null)
        {
            lasso = GetComponent<RetopoLasso>();
            if (lasso == null) lasso = gameObject.AddComponent<RetopoLasso>();
        }
        lasso.uiDocument = uiDocument;
        lasso.viewCamera = viewCamera;
        lasso.builder = builder;
        EnsureEraser();
        lasso.eraser = eraser;

        if (lasso.active)
        {
            if (PointerInput.IsPressed())
            {
                lasso.Add(pos);
                return true;
            }
            // Reached once on the release frame; Finish ends the lasso whether or not it erased
            // anything.
            if (lasso.Finish(modelRoot, normalOffset))
            {
                if (overlay != null) overlay.Invalidate();
                Say("Lasso erased " + lasso.lastPoints + " points and " + lasso.lastFaces + " faces.");
            }
            return true;
        }

        if (brushStroking || erasing || dragVertex >= 0) return false;
        // Needs both keys; Ctrl alone is the connect drag and Shift alone is erase.
        if (!CtrlHeld() || !ShiftHeld()) return false;
        if (!PointerInput.WasPressedThisFrame()) return true;
        if (builder == null) return true;

        // Recorded at the start so the whole lasso is one undo step.
        PushHistory("lasso");
        CancelPending();
        lasso.Begin(pos);
        return true;
    }

    static bool ShiftHeld()
    {
        var keyboard = Keyboard.current;
        return keyboard != null && keyboard.shiftKey.isPressed;
    }

    void EnsureEraser()
    {
        if (eraser == null)
        {
            eraser = GetComponent<RetopoEraser>();
            if (eraser == null) eraser = gameObject.AddComponent<RetopoEraser>();
        }
        eraser.builder = builder;
    }

    /// <summary>
    /// Shift+drag erases the points under the cursor with their faces. Returns true
    /// when it consumed this frame's pointer.
    /// </summary>
    bool HandleShiftErase()
    {
        bool held = PointerInput.IsPressed();

        if (erasing)
        {
            if (!held)
            {
                erasing = false;
                if (eraseCount > 0) Say("Erased " + eraseCount + " points and " + eraseFaces + " faces.");
            }
            else
            {
                EraseUnderCursor();
            }
            return true;
        }

        if (!ShiftHeld() || brushStroking || dragVertex >= 0) return false;
        // Shift held without a press still claims the frame, so no placement happens while Shift
        // is down.
        if (!PointerInput.WasPressedThisFrame()) return true;
        if (builder == null) return true;

        // One undo step per erase stroke, however many points it removes.
        PushHistory("erase");
        CancelPending();
        erasing = true;
        eraseCount = 0;
        eraseFaces = 0;
        EraseUnderCursor();
        return true;
    }

    /// <summary>
    /// Takes the whole hovered group, not just hoverVertex.
    /// </summary>
    void EraseUnderCursor()
    {
        if (hoverGroup.Count == 0) return;
        EnsureEraser();
        if (!eraser.Erase(hoverGroup)) return;

        eraseCount += eraser.lastPoints;
        eraseFaces += eraser.lastFaces;

        // Erased indices are stale, so hover is cleared until the next UpdateHover.
        hoverVertex = -1;
        hoverGroup.Clear();
        if (overlay != null)
        {
            overlay.Invalidate();
            overlay.SetHighlight(false, Vector3.zero);
        }
    }
    void EvaluateBlock(Vector2 pos)
    {
        if (cursorBlock == null)
        {
            cursorBlock = GetComponent<RetopoCursorBlock>();
            if (cursorBlock == null) cursorBlock = gameObject.AddComponent<RetopoCursorBlock>();
        }

        // Reads rawHit from this frame's sample, so it must run after SampleCursor.
        blockReason = cursorBlock.Evaluate(viewCamera, modelRoot, pos, rawHitValid, rawHit);
    }

    void ApplyRingState(bool viewportPointer, Vector2 pos)
    {
        if (cursorTip == null)
        {
            cursorTip = GetComponent<RetopoCursorTip>();
            if (cursorTip == null) cursorTip = gameObject.AddComponent<RetopoCursorTip>();
        }

        if (!viewportPointer)
        {
            // Cleared off the viewport so a stale reason never shows once the pointer comes back.
            blockReason = null;
            cursorTip.Hide();
            return;
        }

        bool blocked = !string.IsNullOrEmpty(blockReason);

        if (cursorRing != null)
            // Build (green) / erase (red) / blocked (black).
            cursorRing.SetColor(blocked
                ? ringBlockedColor
                : (ShiftHeld() || erasing ? ringEraseColor : ringBuildColor));

        if (blocked)
        {
            cursorTip.Show(pos, blockReason);
        }
        else
        {
            cursorTip.Hide();
        }
    }
}
