using System.Collections.Generic;
using JalnoNor.PBR;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Shift/Alt+Delete/Backspace fills the current Edit Selection with the
/// brush color. Command/Ctrl+Delete/Backspace fills it with the previous color
/// from Recent Colors. Delete/Backspace clears the active selection. The forced
/// masked passes use the global Auto Seam Fix preference.
/// </summary>
public class SelectionFillClear : MonoBehaviour
{
    public SelectionTool tool;
    public SelectionMask selectionMask;
    public SelectionMover mover;
    public SelectionStore store;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MaterialBucketFill materialFill;
    public PlainFillChannels plainFill;
    public ChannelGroupTargeting channelTargeting;
    public ModelOpacityController modelOpacity;
    public DecalSettings settings;
    public AppManager appManager;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public SelectionBevel bevel;
    public QuiverHistory quiverHistory;
    public Color lastBackgroundColor = Color.white;
    public HairBrushTool hairBrush;
    public TextPathTool textPath;

    public bool worksWithAnyTool = true;

    public string lastAction = "";

    private void Say(string msg)
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(msg);
    }
    public int lastAlbedoParts;
    public int lastChannelWrites;
    public bool lastClearedColor;

    bool savedEnabled;
    bool savedInverted;

    void Update()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null) return;
        // Backspace and Delete are one key here; either one pressed this frame starts the checks.
        bool backspace = kb.backspaceKey.wasPressedThisFrame || kb.deleteKey.wasPressedThisFrame;
        if (!backspace) return;
        // The gate runs only after a key press, so its FindObjectOfType lookups are not paid every
        // frame.
        if (!KeysLive()) return;
        if (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed)
        {
            FillSelectionBackground();
            return;
        }
        if (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed || kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed)
        {
            FillSelection();
            return;
        }
        ClearSelection();
    }

    // ---- gating ----

    bool KeysLive()
    {
        if (tool == null) return false;
        if (!tool.HasSelection()) return false;
        // Only the Painting and Viewing states take the shortcut; the panel
        // states paint nothing.
        if (appManager != null && appManager.currentState != AppManager.AppState.Painting
         && appManager.currentState != AppManager.AppState.Viewing) return false;

        // Works with every tool unless worksWithAnyTool is off.
        if (!worksWithAnyTool && !tool.toolActive) return false;
        if (tool.drawing) return false;                              // mid stroke
        if (tool.menu != null && tool.menu.IsOpen()) return false;   // it has its own Delete
        if (mover != null && mover.dragging) return false;           // transforming
        if (IsTypingInField()) return false;
        // Looked up lazily and cached; while neither tool exists the search runs again on each
        // press.
        if (hairBrush == null) hairBrush = FindObjectOfType<HairBrushTool>(true);
        if (textPath == null) textPath = FindObjectOfType<TextPathTool>(true);
        if (hairBrush != null && hairBrush.active) return false;
        if (textPath != null && textPath.active) return false;
        return true;
    }

    /// <summary>Delete pressed while typing in a text field belongs to
    /// the field, not to the selection.</summary>
    bool IsTypingInField()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null || panel.focusController == null) return false;
        // Walks up from the focused element, so focus on an inner part of a TextField still counts
        // as typing.
        VisualElement e = panel.focusController.focusedElement as VisualElement;
        while (e != null)
        {
            if (e is TextField) return true;
            e = e.parent;
        }
        return false;
    }

    Camera Cam()
    {
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    /// <summary>
    /// Bakes the selection and forces the mask on so LayerManager clips the pass.
    /// </summary>
    bool BeginForcedMask()
    {
        if (selectionMask == null) return false;
        // A moved selection has to land as shape before anything reads
        // its bounds.
        if (mover != null && mover.IsFloating) mover.Drop();

        // The user's mask toggles are saved here and put back by EndForcedMask; each Begin must be
        // matched by one End or the forced state sticks.
        savedEnabled = selectionMask.maskEnabled;
        savedInverted = selectionMask.inverted;
        selectionMask.maskEnabled = true;
        selectionMask.inverted = false;   // Invert is for painting around it
        // Suspended is cleared but not saved, so it stays cleared after EndForcedMask.
        selectionMask.suspended = false;

        // A failed bake or a mask that is not enforcing would let the pass run unclipped over the
        // whole layer, so the saved state is restored and the caller stops.
        if (!selectionMask.Bake() || !selectionMask.Enforcing)
        {
            EndForcedMask();
            return false;
        }
        return true;
    }

    void EndForcedMask()
    {
        if (selectionMask == null) return;
        selectionMask.maskEnabled = savedEnabled;
        selectionMask.inverted = savedInverted;
    }

    string SelName()
    {
        // The name of the first stored selection is used in messages; an empty store or a null
        // first entry falls back to the generic wording.
        return store != null && store.items.Count > 0 && store.items[0] != null
            ? store.items[0].name
            : "the selection";
    }

    /// <summary>The Channels chip record riding the brush stroke, so
    /// Delete and Fill land on exactly the chips that are on. Null means the
    /// pass touches every channel.</summary>
    ChannelWriteMask WriteMask()
    {
        return (plainFill != null && plainFill.plainStroke != null)
            ? plainFill.plainStroke.writeMask : null;
    }

    static readonly PaintChannel[] PbrChannels =
    {
        PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
        PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive
    };

    /// <summary>
    /// Joins names as "A, B and C"; one name stands alone and none gives "no channels". A null mask
    /// lists all six PBR channels.
    /// </summary>
    string ChipList(ChannelWriteMask chips)
    {
        List<string> names = new List<string>();
        for (int i = 0; i < PbrChannels.Length; i++)
        {
            if (chips == null || chips.IsWriting(PbrChannels[i]))
                names.Add(ChannelWriteMask.ShortNameOf(PbrChannels[i]));
        }
        if (names.Count == 0) return "no channels";
        if (names.Count == 1) return names[0];
        return string.Join(", ", names.GetRange(0, names.Count - 1).ToArray())
            + " and " + names[names.Count - 1];
    }

    /// <summary>
    /// Clears every submesh in the Edit Selection on this paint layer, to each
    /// channel map's blank.
    /// </summary>
    public bool ClearSelection()
    {
        lastAction = "clear";
        lastAlbedoParts = 0;
        lastChannelWrites = 0;

        if (paintEngine == null || layerManager == null) return false;

        // What "Delete" wipes is the Channels chips: just Normal in
        // means just the normal map comes off the layer from the mask.
        ChannelWriteMask channelWrites = WriteMask();
        // A null write mask means every channel, Color included.
        bool clearColor = channelWrites == null
            || channelWrites.IsWriting(PaintChannel.Albedo);
        // The chips are checked before the mask is forced, so a no-op Delete never touches mask
        // state or the undo stack.
        if (channelWrites != null && !channelWrites.AnyWriting())
        {
            Say("Nothing to clear - every channel chip is off.");
            return false;
        }
        lastClearedColor = clearColor;

        if (!BeginForcedMask())
        {
            Say("Cannot clear - the selection is not on screen.");
            return false;
        }

        // Coalescing inside one group makes the Color clear and every channel-map clear a single
        // undo step.
        paintEngine.BeginUndoGroup(true);
        paintEngine.BeginUndoCoalesce("selectionClear");
        try
        {
            if (clearColor)
            {
                layerManager.ClearActiveLayerAllSubmeshes(false);
                // Counts every active paint manager, including blocked or hidden ones, since the
                // layer-wide clear is not filtered per submesh here.
                lastAlbedoParts = paintEngine.activePaintManagers.Count;
            }

            // The masked clear runs on every channel map the active
            // layer carries - Normal, Metallic, Rough, AO, Height, Emissive.
            List<PaintManager> pms = new List<PaintManager>(paintEngine.activePaintManagers);
            for (int i = 0; i < pms.Count; i++)
            {
                PaintManager pm = pms[i];
                if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
                // The submesh index i is used as the position, so this relies on the copy keeping
                // the engine's order.
                if (layerManager.IsPositionalSubmeshHidden(i)) continue;
                for (int c = 0; c < PbrChannels.Length; c++)
                {
                    PaintChannel ch = PbrChannels[c];
                    // A chip that is off is a channel the wipe leaves be.
                    if (channelWrites != null && !channelWrites.IsWriting(ch)) continue;

                    PaintManager chPm = paintEngine.ChannelManagerFor(pm, ch);
                    if (chPm == null || !chPm.Initialized || chPm.LayersController == null) continue;
                    if (channelTargeting != null && !channelTargeting.TargetExistingMember(pm, ch)) continue;

                    if (ClearChannelActiveLayer(chPm, ch)) lastChannelWrites++;
                }
            }
        }
        finally
        {
            // In finally so that an exception in any clear still closes the undo group and gives
            // back the user's mask settings.
            paintEngine.EndUndoCoalesce();
            paintEngine.EndUndoGroup(true);
            EndForcedMask();
        }

        layerManager.RenderAll();
        // The short message is used when no chips are set, or when Color and all six PBR chips are
        // on, so "including N maps" stands for everything.
        if (channelWrites == null || (clearColor && channelWrites.AnyChannelWriting() && ChipList(channelWrites) == ChipList(null)))
            Say(lastChannelWrites > 0
                ? "Cleared " + SelName() + " on this layer, including " + lastChannelWrites
                      + " PBR channel map" + (lastChannelWrites == 1 ? "" : "s") + "."
                : "Cleared " + SelName() + " on this layer.");
        else
        {
            // Names only the lit chips, Color first, e.g. Color with Normal and Height on reads
            // "Color, Normal and Height".
            string chips = clearColor ? (channelWrites.AnyChannelWriting() ? "Color, " + ChipList(channelWrites) : "Color")
                                      : ChipList(channelWrites);
            Say(lastChannelWrites > 0 || clearColor
                ? "Cleared " + chips + " in " + SelName() + " on this layer. Unlit chips were left alone."
                : "Nothing cleared - this layer has no " + chips + " paint to clear.");
        }
        return true;
    }

    // Clears one channel map's active layer to that channel's blank,
    // through the tape-guarded seam, then saves its state and renders.
    bool ClearChannelActiveLayer(PaintManager chPm, PaintChannel ch)
    {
        var layer = chPm.LayersController.ActiveLayer;
        if (layer == null || layer.RenderTexture == null) return false;
        RenderTexture original = layer.RenderTexture;
        // A null target means the guard refused this layer; nothing is cleared and the write is
        // not counted.
        RenderTexture target = layerManager.BeginTapeGuard(original);
        if (target == null) return false;

        RenderTexture saved = RenderTexture.active;
        // RenderTexture.active is global state; it is saved and put back so later rendering still
        // targets what it did before.
        RenderTexture.active = original;
        // Clears colour only, not depth, to the channel's own blank value rather than transparent
        // black.
        GL.Clear(false, true, PaintEngine.GetChannelBlankColor(ch));
        RenderTexture.active = saved;

        layerManager.EndTapeGuard(chPm, target, original);
        // Saved after EndTapeGuard so the stored state includes the guarded result.
        layer.SaveState();
        chPm.Render();
        return true;
    }

    // The most recent color in the Recent Colors quiver that differs
    // from the one in the hand.
    public Color BackgroundColor()
    {
        if (quiverHistory == null) quiverHistory = FindObjectOfType<QuiverHistory>(true);
        // Compared as Color32, so colors that differ only below 1/255 count as the same color, and
        // alpha is ignored.
        Color32 cur = paintEngine != null
            ? (Color32)paintEngine.brushColor
            : new Color32(0, 0, 0, 255);
        if (quiverHistory != null)
        {
            for (int i = 0; i < quiverHistory.colors.Count; i++)
            {
                Color32 c = (Color32)quiverHistory.colors[i];
                if (c.r != cur.r || c.g != cur.g || c.b != cur.b)
                    return new Color(c.r / 255f, c.g / 255f, c.b / 255f, 1f);
            }
        }
        return Color.white;   // no other color used yet
    }

    /// <summary>
    /// Fills every submesh inside the Edit Selection on this paint layer with the
    /// background color from the Recent Colors quiver.
    /// </summary>
    public bool FillSelectionBackground()
    {
        lastAction = "fillBackground";
        lastAlbedoParts = 0;
        lastChannelWrites = 0;

        Camera cam = Cam();
        if (paintEngine == null || layerManager == null || cam == null) return false;

        Color bg = BackgroundColor();
        // Kept in a public field so the last used fill color stays readable after the call.
        lastBackgroundColor = bg;

        if (!BeginForcedMask())
        {
            Say("Cannot fill - the selection is not on screen.");
            return false;
        }

        Rect pr = cam.pixelRect;
        // View-projection in Unity's column-vector order: projection applied after the
        // world-to-camera transform.
        Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        Vector3 normal = cam.transform.forward;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);
        // targetAlpha is clamped to 0..1; with no settings the fill is fully opaque.
        float target = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;

        paintEngine.BeginUndoGroup(true);
        paintEngine.BeginUndoCoalesce("selectionFillBackground");
        try
        {
            lastAlbedoParts = layerManager.FillScreenMask(
                null, vp, pr, normal, -1f, -normal, bg,
                modelOpacity, target, seamFix, 0.5f, false, false);
        }
        finally
        {
            paintEngine.EndUndoCoalesce();
            paintEngine.EndUndoGroup(true);
            EndForcedMask();
        }

        layerManager.RenderAll();

        Color32 b32 = (Color32)bg;
        Say("Filled " + SelName() + " with the background color (#"
            + b32.r.ToString("X2") + b32.g.ToString("X2") + b32.b.ToString("X2")
            + (quiverHistory != null && bg != Color.white ? ", your previous color" : ", white") + ").");
        return true;
    }

    /// <summary>
    /// Fills every submesh inside the Edit Selection on this paint layer with the
    /// brush color, masked to the selection.
    /// </summary>
    public bool FillSelection()
    {
        lastAction = "fill";
        lastAlbedoParts = 0;
        lastChannelWrites = 0;

        Camera cam = Cam();
        if (paintEngine == null || layerManager == null || cam == null) return false;

        if (!BeginForcedMask())
        {
            Say("Cannot fill - the selection is not on screen.");
            return false;
        }

        Rect pr = cam.pixelRect;
        Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        Vector3 normal = cam.transform.forward;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);
        float target = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        // The material fill takes over when the material brush applies.
        bool materialFillPass = materialFill != null && materialFill.Applies();

        paintEngine.BeginUndoGroup(true);
        paintEngine.BeginUndoCoalesce("selectionFill");
        string fillDesc;
        try
        {
            if (materialFillPass)
            {
                lastAlbedoParts = materialFill.FillScreen(null, vp, pr, normal,
                    -1f, -normal, 0.5f, false, false, seamFix);
                lastChannelWrites = materialFill.lastChannelWrites;
                fillDesc = materialFill.materialBrush != null
                    ? materialFill.materialBrush.ActiveMaterialName : "the material";
            }
            else
            {
                // With Color unticked the Color target is left alone.
                bool skipAlbedo = plainFill != null && plainFill.AlbedoSuppressed();
                if (!skipAlbedo)
                    lastAlbedoParts = layerManager.FillScreenMask(
                        null, vp, pr, normal, -1f, -normal,
                        paintEngine.brushColor, modelOpacity, target, seamFix, 0.5f, false, false);
                // Where the bevel owns Normal/Height, those chips are
                // switched off for the plain fan-out and restored afterwards, so
                // the bevel alone writes them.
                bool bevelNormal = bevel != null && bevel.OwnsNormal();
                bool bevelHeight = bevel != null && bevel.OwnsHeight();
                ChannelWriteMask chips = WriteMask();
                // Original chip values are saved before they are changed; the inner finally
                // restores them even if the fan-out throws, so the user's chips are not left
                // switched off.
                bool keepNormal = chips != null && chips.writeNormal;
                bool keepHeight = chips != null && chips.writeHeight;
                if (chips != null)
                {
                    if (bevelNormal) chips.writeNormal = false;
                    if (bevelHeight) chips.writeHeight = false;
                }
                try
                {
                    // The same Channels chips that ride a brush stroke
                    // decide which channel maps the fill writes.
                    if (plainFill != null && plainFill.Applies())
                        lastChannelWrites = plainFill.FanOutScreen(null, vp, pr, normal, -1f, -normal, 0.5f, false, false, seamFix);
                }
                finally
                {
                    if (chips != null)
                    {
                        chips.writeNormal = keepNormal;
                        chips.writeHeight = keepHeight;
                    }
                }
                // Runs after the chips are restored; the bevel writes Normal/Height on its own,
                // whatever those chips say.
                if (bevelNormal || bevelHeight)
                    lastChannelWrites += bevel.Write(cam, bevelNormal, bevelHeight, seamFix);
                // With Color unticked and no bevel the message still says "the brush color".
                fillDesc = bevelNormal || bevelHeight
                    ? (skipAlbedo ? "a beveled panel" : "the brush color as a beveled panel")
                    : "the brush color";
            }
        }
        finally
        {
            paintEngine.EndUndoCoalesce();
            paintEngine.EndUndoGroup(true);
            EndForcedMask();
        }

        layerManager.RenderAll();
        Say(lastChannelWrites > 0
            ? "Filled " + SelName() + " with " + fillDesc + ", including "
                  + lastChannelWrites + " PBR channel map" + (lastChannelWrites == 1 ? "" : "s") + "."
            : "Filled " + SelName() + " with " + fillDesc + ".");
        return true;
    }
}
