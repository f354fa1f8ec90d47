using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The things a selection can DO, each one a single action with no second
/// part to dig out of a menu.
///
/// Components are found lazily so this behaviour can live on its own
/// GameObject and still work when the scene wires it by hand.
/// </summary>
public class SelectionActions : MonoBehaviour
{
    public SelectionTool tool;
    public LayerManager layerManager;
    public PaintMask paintMask;
    public RegionReferenceCapture regionCapture;
    public SelectionClipboard clipboard;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public StatusBarController statusBar;

    /// How long the camera takes to glide back to the saved relationship.
    public float restoreDuration = 0.35f;

    /// <summary>
    /// Looks up a missing status bar once and caches it. With none in the scene the message is
    /// dropped.
    /// </summary>
    void Say(string msg)
    {
        if (statusBar == null) { statusBar = FindObjectOfType<StatusBarController>(true); }
        if (statusBar != null) { statusBar.SetStatus(msg); }
    }

    /// <summary>
    /// Falls back to Camera.main and caches it. The result can still be null, and every caller
    /// checks for that.
    /// </summary>
    Camera Cam()
    {
        if (viewCamera == null) { viewCamera = Camera.main; }
        return viewCamera;
    }

    // ============================================================
    // Camera relationship
    // ============================================================

    /// <summary>Remember the current camera against this selection. The
    /// selection keeps its own screen points too, so the restore puts the
    /// shape back exactly, not just the camera.</summary>
    public bool SaveCameraRelationship(SelectionData d)
    {
        // Returns false without a status message when no orbit camera is wired.
        if (d == null || orbitCamera == null) return false;
        Vector3 offset;
        float dist, yaw, pitch;
        if (!orbitCamera.GetViewState(out offset, out dist, out yaw, out pitch))
        {
            Say("No view to save yet - load a model first.");
            return false;
        }
        d.camOffset = offset;
        d.camDistance = dist;
        d.camYaw = yaw;
        d.camPitch = pitch;
        d.camOrtho = orbitCamera.orthographic;
        d.camOrthoSize = orbitCamera.GetOrthoSize();
        // A copy, so later edits to screenPoints leave the saved shape as it was.
        d.savedScreenPoints = new List<Vector2>(d.screenPoints);
        d.hasCamera = true;
        Say("Saved the camera relationship for " + d.name + ".");
        return true;
    }

    /// <summary>Glide the camera back to where it was when this selection
    /// was saved, and put the selection back on that same frame.</summary>
    public bool RestoreCameraRelationship(SelectionData d)
    {
        if (d == null || !d.hasCamera || orbitCamera == null) return false;
        // Saved points are put back only for a screen-space selection with at least three of them.
        // Otherwise the current outline is kept.
        if (d.IsScreenSpace && d.savedScreenPoints.Count >= 3)
        {
            // Another copy, so the saved snapshot can be restored again later.
            d.screenPoints = new List<Vector2>(d.savedScreenPoints);
        }
        orbitCamera.SetProjection(d.camOrtho);
        // Orthographic views snap with a zero duration and then take their saved size. Only
        // perspective views glide over restoreDuration.
        if (d.camOrtho)
        {
            orbitCamera.AnimateToView(d.camOffset, d.camDistance, d.camYaw, d.camPitch, 0f);
            orbitCamera.SetOrthoSize(d.camOrthoSize);
        }
        else
        {
            orbitCamera.AnimateToView(d.camOffset, d.camDistance, d.camYaw, d.camPitch, restoreDuration);
        }
        return true;
    }

    // ============================================================
    // Copy / paste
    // ============================================================

    /// <summary>Grab what the selection covers as an image of that screen
    /// area, which is what is painted back on Paste.</summary>
    public bool Copy(SelectionData d)
    {
        List<Vector2> poly;
        if (tool == null || !tool.ScreenPolygon(d, out poly))
        {
            Say("That selection is not on screen.");
            return false;
        }
        if (regionCapture == null) { regionCapture = FindObjectOfType<RegionReferenceCapture>(true); }
        if (regionCapture == null) return false;

        // The in-app clipboard keeps this capture, and Paste paints it back.
        Texture2D tex = regionCapture.CaptureRegionTexture(poly, true);
        if (tex == null)
        {
            Say("Could not copy that selection.");
            return false;
        }
        // The on-screen bounds are stored with the image, and Paste uses them as the paste size.
        Rect bounds = SelectionCollapser.Bounds(poly);
        if (clipboard != null) { clipboard.Set(tex, bounds.size, d.name); }

        // A second capture of the same area goes to the system clipboard,
        // falling back to the first one if it fails.
        Texture2D view = regionCapture.CaptureRegionTexture(poly, false);
        bool os = CWClipboardBridge.TrySetImage(view != null ? view : tex);
        // Only the second capture is destroyed here. The first one now belongs to the clipboard,
        // which destroys it when it is replaced.
        if (view != null) { Destroy(view); }

        Say("Copied " + d.name + " (" + tex.width + " x " + tex.height + ")" +
            (os ? ", also on the clipboard." : "."));
        return true;
    }

    /// <summary>Lay the copied image back over the selection, wherever the
    /// user is looking. Pasting is paint, so it goes down through the same
    /// screen-region fill as the other selection fills.</summary>
    public bool Paste(SelectionData d)
    {
        if (clipboard == null || !clipboard.HasImage)
        {
            Say("Nothing copied yet - Copy a selection first.");
            return false;
        }
        List<Vector2> poly;
        Camera cam = Cam();
        if (cam == null || tool == null || !tool.ScreenPolygon(d, out poly))
        {
            Say("That selection is not on screen.");
            return false;
        }
        if (layerManager == null) return false;

        Rect bounds = SelectionCollapser.Bounds(poly);
        Vector2 centre = bounds.center;
        Vector2 size = clipboard.sizePx;
        // World-to-clip transform for the current view.
        Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        // The paste lands unrotated and centred on the selection's bounds, at the copy's original
        // on-screen size.
        float angle = 0f;

        bool seamFix = UserPreferences.GetAutoSeamFix(true);

        // Suspend the selection mask for the commit, then put it back.
        SelectionMask mask = tool.selectionMask;
        // The finally block below turns the mask back on even if the fill throws.
        if (mask != null) { mask.suspended = true; }

        int blocks;
        try
        {
            blocks = layerManager.FillScreenRegionOverlay(poly, vp, cam.pixelRect, cam.transform.forward,
                0f, clipboard.image, centre, size, angle,
                false, 1f, false, 0.5f, seamFix, 0f, false, true);
        }
        finally
        {
            if (mask != null) { mask.suspended = false; }
        }

        // A block count of zero means the region covered no paintable surface.
        Say(blocks > 0 ? "Pasted " + clipboard.sourceName + " into " + d.name + "."
                       : "Nothing to paste onto inside " + d.name + ".");
        return blocks > 0;
    }

    // ============================================================
    // Mask / protect
    // ============================================================

    /// <summary>Push the selection's outline back down onto the object and
    /// use the covered area as the paint mask, so strokes can only land
    /// inside it - or, inverted, everywhere it is NOT.</summary>
    public bool Mask(SelectionData d, bool invertedProtectInside)
    {
        List<Vector2> poly;
        Camera cam = Cam();
        if (cam == null || tool == null || !tool.ScreenPolygon(d, out poly))
        {
            Say("That selection is not on screen.");
            return false;
        }
        if (layerManager == null || paintMask == null) return false;

        Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        // Normal mode fills inside the outline. Protect mode passes the opposite pair of flags.
        bool inside = !invertedProtectInside;
        layerManager.FillScreenRegionMask(poly, vp, cam.pixelRect, cam.transform.forward,
            0f, inside, !inside, null, false);
        // Committed after the fill, so the tape edit includes the region just written.
        paintMask.CommitTapeEdit();
        Say(invertedProtectInside
            ? d.name + " is protected - paint stays out of it."
            : "Masked to " + d.name + " - paint only lands inside it.");
        return true;
    }

    /// <summary>Drop everything the paint mask has on it.</summary>
    public void ClearMask()
    {
        if (paintMask == null) return;
        paintMask.ClearAllTape();
        Say("Cleared the mask.");
    }
}
