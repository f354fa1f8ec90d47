using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Moves a SelectionData's painted pixels under a drag.
///
///   <b>Lift</b> captures the active layer's pixels inside the selection, every channel, and,
///   for a move, cuts them out of the layer.
///
///   While <b>dragging</b> only the selection's outline moves; a preview shows the lifted pixels
///   at the new position.
///
///   <b>Drop</b> commits the cut and pastes the capture at the current position as one undo step.
///   <b>Cancel</b> and <b>Undo or Redo</b> put the pixels back exactly as they were; <b>Clear</b>
///   discards the move.
/// </summary>
public class SelectionMover : MonoBehaviour
{
    public SelectionTool       tool;
    public LayerManager        layerManager;
    public PaintEngine         paintEngine;
    public Camera              viewCamera;
    public StatusBarController statusBar;

    public SelectionData floating;

    // Every painted channel of the selection, captured together at the same view and erased as one
    // operation, so a move carries colour, PBR data, height and emission in step. liftChannels is
    // the channel each slot stands for, index-aligned with liftedChannels - kept as data rather
    // than a rebuilt literal so the drop can never fall out of step with the capture.
    public RenderTexture[]    liftedChannels = new RenderTexture[6];
    public PaintChannel[]     liftChannels   = { PaintChannel.Normal, PaintChannel.Metallic,
                                                 PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive };
    public RenderTexture lifted;

    // Channel slots that actually captured pixels at lift.
    public int     lastLiftChannelCount;
    // Parts the channel composites wrote at drop.
    public int     lastDropChannelParts;
    public Rect    liftCrop;       // integer screen crop of the original render
    public Rect    liftBounds;     // integer screen bounds of the selection at lift

    public List<UnityEngine.Vector2> liftPoly = new List<UnityEngine.Vector2>();
    public Matrix4x4 liftVP;
    public Rect      liftViewport;
    public Vector3   liftForward;
    public int       liftLayerIndex = -1;
    public int       liftLayerCount = -1;

    public bool     dragging;
    public Vector2  lastPointer;
    public bool     requireCtrl;              // hold Ctrl to grab the paint; plain stroke unchanged
    public bool     dropOnRelease   = false;  // Ctrl-drag = Photoshop-style: drop when the mouse comes up
    // Shift + that drag takes a COPY instead: the original stays put and a duplicate moves.
    public bool     copyMode;
    public bool     pendingCopy;
    public bool     lastLiftWasCopy;
    /// <summary>Set on a press that began outside the selection; the next release drops even if the
    /// mouse came back inside (see Update). False on a press inside it.</summary>
    public bool     dropOnOutsideRelease;
    public int      holeReapplies;    // total hole re-applies since lift (diagnostics)
    public int      lastLiftErased;   // pixels the cut-out removed at lift (diagnostic)
    public float    previewOpacity  = 1f;     // Dim the floating paint while dragging, if wanted.
    public float    dragStartPx     = 3f;     // pixels the pointer must travel before we lift
    public bool     holdHoleEveryFrame = true;// keep the hole overlay alive so world geometry can't re-show the source pixels mid-drag
    public SelectionData pendingLift;
    public UnityEngine.Vector2 pendingPos;

    // the outline, saved at lift so a Cancel can put it back
    List<UnityEngine.Vector3> savedWorld;
    List<UnityEngine.Vector2> savedScreen;

    VisualElement preview;
    bool          hooked;

    public bool IsFloating { get { return floating != null; } }
    public bool IsFloatingOn(SelectionData d) { return d != null && floating == d; }

    Camera Cam()
    {
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    void Say(string msg)
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    void Hook()
    {
        if (hooked || paintEngine == null) return;
        paintEngine.AfterUndoRedo += OnUndoRedo;
        paintEngine.OnPaintCleared += OnPaintCleared;
        hooked = true;
    }

    void OnDestroy()
    {
        if (hooked && paintEngine != null)
        {
            paintEngine.AfterUndoRedo -= OnUndoRedo;
            paintEngine.OnPaintCleared -= OnPaintCleared;
        }
        ReleaseLifted();
    }

    // ---------------------------------------------------------- lift / drop

    /// <summary>True while Lift is running.</summary>
    public bool lifting;

    public bool Lift(SelectionData d) { return Lift(d, false); }

    public bool Lift(SelectionData d, bool copy)
    {
        lifting = true;
        // The finally clears the flag even when LiftCore throws or returns early, so lifting never
        // stays stuck on.
        try { return LiftCore(d, copy); } finally { lifting = false; }
    }

    bool LiftCore(SelectionData d, bool copy)
    {
        Hook();
        if (d == null || tool == null || layerManager == null) return false;
        // Dropping first commits the move already in hand, so a second lift never overwrites a
        // capture that has not been pasted yet.
        if (floating != null) Drop();                 // one move at a time - keep what was in hand

        if (layerManager.RegionEraseInProgress)       // an eraser lasso is open - don't fight it
        {
            Say("Finish the eraser lasso first.");
            return false;
        }

        Camera cam = Cam();
        List<UnityEngine.Vector2> poly;
        if (cam == null || !tool.ScreenPolygon(d, out poly))
        {
            Say("That selection is not on screen.");
            return false;
        }

        // Same sample transform a gizmo render uses, so the crop lines up with the layer.
        Matrix4x4 vp       = cam.projectionMatrix * cam.worldToCameraMatrix;
        Rect      viewport = cam.pixelRect;
        Vector3   fwd      = cam.transform.forward;

        Rect crop;
        // If this capture fails, nothing has been erased yet, so returning here leaves the layer
        // untouched.
        RenderTexture pic = layerManager.CaptureActiveLayerView(poly, vp, viewport, fwd, out crop);
        if (pic == null) { Say("Nothing to move inside " + d.name + "."); return false; }

        // The other channels, captured at the same view and crop so they overlay the colour capture
        // pixel for pixel. Captured for a copy too - a copy carries every channel, not just colour.
        RenderTexture[] chans = new RenderTexture[liftChannels.Length];
        int chanParts = 0;
        for (int c = 0; c < liftChannels.Length; c++)
        {
            Rect chanCrop;
            chans[c] = layerManager.CaptureActiveLayerChannelView(poly, vp, viewport, fwd, liftChannels[c], out chanCrop);
            if (chans[c] != null) chanParts++;
        }

        // Cut the paint out of the layer EVERY channel, the same way the eraser does. A copy
        // doesn't: the original stays put.
        if (!copy)
        {
            layerManager.BeginRegionEraseAllChannels();
            // erased counts the pixels the cut-out removed; zero means no editable layer held the
            // captured paint.
            int erased = layerManager.PreviewRegionErase(poly, vp, viewport, fwd,
                                                         0f, -fwd, 1f, 0f, false, true);
            lastLiftErased = erased;
            if (erased <= 0)
            {
                // Everything captured lives on a hidden or locked layer: there is nothing for the
                // move to take, and leaving it open would erase nothing and drop nothing.
                layerManager.CancelRegionErase();
                // The colour capture is already allocated at this point, so it and the channel
                // captures must be freed here or they would leak.
                pic.Release();
                UnityEngine.Object.Destroy(pic);
                ReleaseChannelPics(chans);
                Say("Nothing paintable inside " + d.name + " (locked or hidden).");
                return false;
            }
        }
        // copyMode is set only once the lift can no longer fail, so a failed lift leaves the
        // previous flag state alone.
        copyMode = copy;

        // Any older capture is freed before the new one is stored, so at most one set of lifted
        // textures is alive at a time.
        ReleaseLifted();
        lifted = pic;
        liftedChannels = chans;
        lastLiftChannelCount = chanParts;
        liftCrop      = crop;
        // liftBounds and liftCrop are stored together because CurrentImageRect reads the crop
        // relative to these bounds.
        liftBounds    = SelectionCollapser.Bounds(poly);
        liftPoly      = poly;
        liftVP        = vp;
        liftViewport  = viewport;
        liftForward   = fwd;
        // The layer index and layer count are stored so Update can notice a layer being added or
        // deleted during the drag.
        liftLayerIndex = layerManager.GetActiveLayerIndex();
        liftLayerCount = layerManager.GetLayerCount();
        holeReapplies  = 0;

        // remember the outline, so a Cancel puts it back where it was
        savedWorld  = new List<UnityEngine.Vector3>(d.worldPoints);
        savedScreen = new List<UnityEngine.Vector2>(d.screenPoints);

        floating = d;
        dragging = false;
        EnsurePreview();

        Say((copy ? "Copied" : "Picked up") + " the paint in " + d.name +
            " - drag it as often as you like, click outside or press Enter to drop it, Esc to " +
            (copy ? "discard the copy." : "put it back."));
        return true;
    }

    /// <summary>Write the moved paint at the current position and end the drag. The new position
    /// becomes the selection's own position.</summary>
    public bool Drop()
    {
        if (floating == null) return false;
        SelectionData d = floating;

        Camera cam = Cam();
        List<UnityEngine.Vector2> poly;
        // If the outline cannot be projected there is no destination, so the move is cancelled and
        // the pixels go back.
        if (cam == null || tool == null || !tool.ScreenPolygon(d, out poly))
        {
            Cancel();
            Say("The selection went off screen - the paint was put back.");
            return false;
        }

        // where the paint sits on screen now
        Rect dest = CurrentImageRect(poly);

        Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        bool      mitre = UserPreferences.GetAutoSeamFix(true);

        // ONE undo step for the whole drop - the cut and the paint.
        if (paintEngine != null) paintEngine.BeginUndoCoalesce("SelectionMove");

        // A move cuts the paint out at lift and pastes it here; a copy never touches the original.
        int layerIdx = layerManager.GetActiveLayerIndex();
        if (!copyMode)
        {
            OnLiftLayer();
            // The commit uses the geometry saved at lift, not the current camera, so it removes
            // exactly the pixels that were captured.
            layerManager.CommitRegionErase(liftPoly, liftVP, liftViewport, liftForward,
                                           0f, -liftForward, 1f, 0f, false, true, mitre);
        }
        // The colour paste uses the current view and the destination rect, on the layer a move
        // was cut from; parts is zero when nothing under the outline took paint.
        int parts = layerManager.FillScreenRegionOverlay(
            poly, vp, cam.pixelRect, cam.transform.forward,
            0f, lifted, dest.center, dest.size, 0f,
            false, 1f, false, 0.5f, mitre, 0f, false, true);

        // every other channel goes back too, ONE composite per channel so they land together
        // exactly as the colour does
        lastDropChannelParts = 0;
        if (liftedChannels != null)
            for (int c = 0; c < liftedChannels.Length && c < liftChannels.Length; c++)
            {
                if (liftedChannels[c] == null) continue;
                lastDropChannelParts += layerManager.FillScreenRegionOverlayChannel(
                    poly, vp, cam.pixelRect, cam.transform.forward,
                    liftChannels[c], liftedChannels[c],
                    dest.center, dest.size, mitre);
            }
        // Back to the user's layer with the layer event, as the pastes rebuilt the layer list
        // while the lift layer was active.
        if (layerManager.GetActiveLayerIndex() != layerIdx) layerManager.SetActiveLayer(layerIdx);

        if (paintEngine != null) paintEngine.EndUndoCoalesce();

        // EndFloat frees the captures, so it must run after every paste has read them.
        EndFloat();
        Say(parts > 0 ? "Moved the paint into " + d.name + "." :
                        "Dropped - nothing under " + d.name + " to paint on, so the paint was removed.");
        return true;
    }

    /// <summary>Put the pixels back exactly as they were, and the outline back where it was.</summary>
    public void Cancel()
    {
        if (floating == null) return;
        // Only a move opened a region erase; a copy has nothing on the layer to undo.
        if (!copyMode)
        {
            int layerIdx = layerManager.GetActiveLayerIndex();
            OnLiftLayer();
            layerManager.CancelRegionErase();
            BackToLayer(layerIdx);
        }
        // The outline is restored before EndFloat, which clears floating, the reference
        // RestoreOutline writes to.
        RestoreOutline();
        EndFloat();
        Say("Move canceled.");
    }

    /// <summary>Undo and Redo each restore a state captured before the lift, which puts
    /// every erased pixel back - leaving the floating copy to paint a second, displaced image on
    /// top of the restored one. Cancel the drag instead.</summary>
    void OnUndoRedo()
    {
        if (floating == null) return;
        if (!copyMode)
        {
            // Keep the session in step with the layer Undo/Redo may have just restored.
            int layerIdx = layerManager.GetActiveLayerIndex();
            OnLiftLayer();
            // This abandons the open erase rather than cancelling it, because Undo or Redo has
            // already rewritten the layer pixels.
            layerManager.AbandonRegionEraseAfterUndo();
            BackToLayer(layerIdx);
        }
        RestoreOutline();
        EndFloat();
        Say("Move canceled by Undo.");
    }

    /// <summary>Clear wipes the whole layer, so the lifted paint has nowhere to come back to.</summary>
    void OnPaintCleared()
    {
        if (floating == null) return;
        // A copy never erased anything, so there is nothing of the layer to put back.
        if (!copyMode) layerManager.DiscardRegionErase();
        EndFloat();
    }

    /// <summary>Select the layer the move was lifted from. The layer manager's active
    /// layer is the only target a region erase reads - erasing against a moved-away
    /// layer leaves the lifted layer half painted.</summary>
    void OnLiftLayer()
    {
        if (layerManager == null || liftLayerIndex < 0) return;
        if (layerManager.GetActiveLayerIndex() != liftLayerIndex)
            layerManager.SetActiveLayerNoEvent(liftLayerIndex);
    }

    /// <summary>Put back the layer the user was on when the move ended.</summary>
    void BackToLayer(int index)
    {
        if (layerManager == null || index < 0) return;
        if (layerManager.GetActiveLayerIndex() != index)
            layerManager.SetActiveLayerNoEvent(index);
    }

    void RestoreOutline()
    {
        if (floating == null) return;
        if (savedWorld  != null) floating.worldPoints  = new List<UnityEngine.Vector3>(savedWorld);
        if (savedScreen != null) floating.screenPoints = new List<UnityEngine.Vector2>(savedScreen);
    }

    void EndFloat()
    {
        // This resets all per-move state; the -1 values make OnLiftLayer and the layer-count guard
        // in Update do nothing until the next lift.
        floating = null;
        dragging = false;
        copyMode = false;
        dropOnOutsideRelease = false;
        liftLayerIndex = -1;
        liftLayerCount = -1;
        ReleaseLifted();
        if (preview != null) preview.style.display = DisplayStyle.None;
    }

    void ReleaseLifted()
    {
        // The preview's reference to the texture is dropped before the texture is destroyed.
        if (preview != null) preview.style.backgroundImage = StyleKeyword.None;
        if (lifted != null)
        {
            lifted.Release();
            UnityEngine.Object.Destroy(lifted);
            lifted = null;
        }
        ReleaseChannelPics(liftedChannels);
    }

    /// <summary>Release the channel captures. Null entries - a channel the layer painted nothing
    /// on this stroke - are skipped.</summary>
    void ReleaseChannelPics(RenderTexture[] pics)
    {
        if (pics == null) return;
        for (int c = 0; c < pics.Length; c++)
        {
            if (pics[c] == null) continue;
            pics[c].Release();
            UnityEngine.Object.Destroy(pics[c]);
            pics[c] = null;
        }
    }

    // ------------------------------------------------------- input handling

    /// <summary>
    /// Called from ScreenShapeTool at the start of every stroke. Returns true when the
    /// press should NOT become a paint stroke:
    ///
    ///   (Ctrl +) press inside a selection       <- lift it for moving
    ///   press inside the floating selection     <- grab it again
    ///   press outside the floating selection    <- drop it on release, paint normally
    ///
    /// With requireCtrl set, plain presses are never intercepted.
    /// </summary>
    public bool HandlePress(UnityEngine.Vector2 screenPos) { return HandlePress(screenPos, false); }

    /// <summary>copy = true means Shift is down too: the grab is deferred exactly like a plain
    /// grab, but lifts a copy instead - the original paint stays put and a duplicate of it is
    /// what moves.</summary>
    public bool HandlePress(UnityEngine.Vector2 screenPos, bool copy)
    {
        if (tool == null) return false;

        if (floating != null)
        {
            // Only a press that lands INSIDE the outline grabs it for re-dragging; a press
            // outside schedules a drop for its release.
            List<UnityEngine.Vector2> qq;
            // This uses the same point-in-polygon test as the lift, so grabbing again matches
            // where the outline is drawn.
            if (tool.ScreenPolygon(floating, out qq) && RegionReferenceCapture.PointInPoly(qq, screenPos.x, screenPos.y))
            {
                dropOnOutsideRelease = false;
                dragging = true;
                lastPointer = screenPos;
                return true;
            }
            // Returning false lets the outside press paint normally, while its release still drops
            // the move.
            dropOnOutsideRelease = true;
            return false;
        }

        if (requireCtrl && !CtrlHeld()) return false;          // plain paint: untouched
        if (tool.store == null) return false;

        // most recently added on top
        for (int i = tool.store.items.Count - 1; i >= 0; i--)
        {
            SelectionData d = tool.store.items[i];
            if (d == null || !d.visible) continue;
            List<UnityEngine.Vector2> qq;
            if (!tool.ScreenPolygon(d, out qq)) continue;
            if (RegionReferenceCapture.PointInPoly(qq, screenPos.x, screenPos.y))
            {
                // Nothing is lifted yet; Update lifts only after the pointer has travelled
                // dragStartPx.
                pendingLift = d;
                pendingPos = screenPos;
                pendingCopy = copy;
                return true;
            }
        }
        return false;
    }

    static bool CtrlHeld()
    {
        Keyboard k = Keyboard.current;
        return k != null && (k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed);
    }

    /// <summary>True while this mover owns the pointer gesture.</summary>
    public bool OwnsDrag { get { return pendingLift != null || dragging; } }

    void Update()
    {
        // (1) A press began on a selection. Nothing is lifted until the pointer has
        //     actually travelled, so a click that merely grazes a selection leaves it alone.
        if (pendingLift != null)
        {
            // The pending lift is checked before the rest of Update, so a release in place clears
            // it without lifting.
            if (!PointerInput.IsPressed()) { pendingLift = null; return; }   // released in place

            // The squared distances are compared to avoid a square root; with the default of 3,
            // the pointer must travel 3 px, a squared distance of 9.
            if ((PointerInput.Position() - pendingPos).sqrMagnitude < dragStartPx * dragStartPx)
                return;

            SelectionData target = pendingLift;
            pendingLift = null;

            // Shift is read again at the moment of lifting, not taken from pendingCopy, so
            // pressing or releasing Shift before the drag starts still counts.
            bool copy = PointerInput.ShiftHeld();   // every OS pointer layer - see PointerInput
            lastLiftWasCopy = copy;
            if (!Lift(target, copy)) return;
            dragging = true;
            // Starting from pendingPos rather than the current position means the distance already
            // travelled moves the outline on the first frame.
            lastPointer = pendingPos;
        }

        if (floating == null) { dropOnOutsideRelease = false; return; }

        // Guard against anything removing the selection underneath the move - clear all
        // selections, a clear-paint, or a newly finished selection replacing it. Otherwise the
        // floating pixels would never be dropped nor cancelled and would stay stranded.
        if (tool != null && tool.store != null && !tool.store.items.Contains(floating))
        {
            Drop();
            return;
        }

        // A press that began outside the selection drops it on release, even if the mouse
        // came back inside.
        if (dropOnOutsideRelease && !PointerInput.IsPressed())
        {
            dropOnOutsideRelease = false;
            Drop();
            return;
        }

        // The layer the move set out to edit is no longer the one the layer manager is
        // targeting - undone, deleted or switched from another panel. Erasing or dropping into
        // whatever is active now would put the lifted paint on the wrong layer (or, after a
        // delete, no layer at all).
        if (layerManager != null && liftLayerCount >= 0 && layerManager.GetLayerCount() != liftLayerCount)
        {
            int cur = layerManager.GetActiveLayerIndex();
            // The lift layer is reselected only while its index is still in range; otherwise the
            // drop lands on whatever layer is active.
            if (liftLayerIndex >= 0 && liftLayerIndex < layerManager.GetLayerCount())
                layerManager.SetActiveLayerNoEvent(liftLayerIndex);
            Drop();                              // restore the lifted layer, then settle
            BackToLayer(cur);                    // hand back what the user was on
            return;
        }

        // Esc cancels, Enter drops - but not while the user is still drawing with the
        // lasso tool or painting, which have their own meaning for Enter.
        Keyboard kb = Keyboard.current;
        // Esc and Enter are ignored while the lasso tool is drawing or painting, so those tools
        // keep their own meaning for these keys.
        if (kb != null && !(tool != null && (tool.drawing || tool.toolActive)))
        {
            if (kb.escapeKey.wasPressedThisFrame) { Cancel(); return; }
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                Drop();
                return;
            }
        }

        if (!dragging) return;

        if (!PointerInput.IsPressed())
        {
            dragging = false;

            // Without dropOnRelease, letting go keeps the paint floating so it can be grabbed and
            // dragged again.
            if (dropOnRelease)
                Drop();

            return;
        }

        UnityEngine.Vector2 now = PointerInput.Position();
        UnityEngine.Vector2 delta = now - lastPointer;
        lastPointer = now;

        // If the pointer has not moved, nothing is called, so the selection's points are not
        // rewritten on idle frames.
        if (delta.sqrMagnitude <= 0f) return;
        if (tool == null) return;

        // Move the selection's OWN points. Its position is whatever its points say - there is
        // no separate offset - so the outline, the preview and the commit all follow by
        // construction.
        tool.MoveSelectionScreen(floating, delta);
    }

    /// <summary>Where the floating pixels sit now - their crop re-expressed at the selection's
    /// current position, scaled with the selection's bounds.</summary>
    UnityEngine.Rect CurrentImageRect(List<UnityEngine.Vector2> poly)
    {
        UnityEngine.Rect b = SelectionCollapser.Bounds(poly);

        // Bounds narrower than half a pixel are treated as a scale of 1 to avoid dividing by
        // almost zero. Example: lift width 100, now 150, gives sx 1.5, so a crop 10 px in from the
        // edge is placed 15 px in.
        float sx = liftBounds.width  > 0.5f ? b.width  / liftBounds.width  : 1f;
        float sy = liftBounds.height > 0.5f ? b.height / liftBounds.height : 1f;

        return new UnityEngine.Rect(
            new UnityEngine.Vector2(
                b.xMin + (liftCrop.xMin - liftBounds.xMin) * sx,
                b.yMin + (liftCrop.yMin - liftBounds.yMin) * sy),
            new UnityEngine.Vector2(liftCrop.width * sx, liftCrop.height * sy));
    }

    // ------------------------------------------------------------- preview

    void EnsurePreview()
    {
        if (tool == null || tool.uiDocument == null) return;
        VisualElement root = tool.uiDocument.rootVisualElement;
        if (root == null) return;

        if (preview == null)
        {
            preview = new VisualElement();
            preview.name = "selection-move-preview";
            // Ignoring picking lets clicks pass through the preview to the painting surface below.
            preview.pickingMode = PickingMode.Ignore;
            preview.style.position = Position.Absolute;

            // Sit just below the selection overlay, so the outline draws over the moving image.
            var overlay = root.Q<VisualElement>("selection-overlay");
            int idx = overlay != null ? root.IndexOf(overlay) : -1;
            // Inserting at the overlay's index places the preview in front of the overlay in the
            // child list, so the overlay draws on top.
            if (idx >= 0) root.Insert(idx, preview);
            else          root.Add(preview);
        }

        preview.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(lifted));
        preview.style.opacity = previewOpacity;
        preview.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Re-applies the lift's cut-out to the lifted layer, so whatever resets the layer between
    /// frames can't re-show the lifted pixels mid-drag.
    /// </summary>
    public void HoldHole()
    {
        if (floating == null || copyMode || layerManager == null) return;
        // A hole can only be re-applied while the lift's erase session is still open and the
        // polygon has at least three points.
        if (!layerManager.RegionEraseInProgress || liftPoly == null || liftPoly.Count < 3) return;

        int layerIdx = layerManager.GetActiveLayerIndex();
        OnLiftLayer();
        layerManager.PreviewRegionErase(liftPoly, liftVP, liftViewport, liftForward,
                                        0f, -liftForward, 1f, 0f, false, true);
        // The user's active layer is restored straight away, so keeping the hole every frame never
        // leaves them on the lift layer.
        BackToLayer(layerIdx);
        holeReapplies++;
    }

    void LateUpdate()
    {
        // Before anyone renders this frame: keep the cut-out applied (see HoldHole).
        if (holdHoleEveryFrame) HoldHole();

        if (preview == null || floating == null || lifted == null || tool == null) return;

        List<UnityEngine.Vector2> poly;
        if (!tool.ScreenPolygon(floating, out poly))
        {
            preview.style.display = DisplayStyle.None;
            return;
        }

        UnityEngine.Rect b = CurrentImageRect(poly);

        // Screen (bottom-left origin, y up) -> panel (top-left origin, y down).
        UnityEngine.Vector2 topLeft = tool.ScreenToPanelPoint(new UnityEngine.Vector2(b.xMin, b.yMax));
        UnityEngine.Vector2 botRight = tool.ScreenToPanelPoint(new UnityEngine.Vector2(b.xMax, b.yMin));

        preview.style.left   = topLeft.x;
        preview.style.top    = topLeft.y;
        // The size is clamped to at least 1 so the element never gets a zero or negative size.
        preview.style.width  = UnityEngine.Mathf.Max(1f, botRight.x - topLeft.x);
        preview.style.height = UnityEngine.Mathf.Max(1f, botRight.y - topLeft.y);
        preview.style.display = DisplayStyle.Flex;
    }
}
