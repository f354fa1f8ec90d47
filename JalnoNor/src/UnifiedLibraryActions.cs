/*
 * Carries out the unified library's actions on an entry: Use applies it to the brush, and Locate
 * opens the window that owns it and points that window at the item. Personal entries go to
 * LibraryApplier or the personal window. Every other entry is dispatched on its kind to a private
 * helper, and Locate reuses most of these helpers before opening the matching window. Each helper
 * ends through Ok or Fail, which store the text in lastMessage and show it on the status bar, so
 * callers read lastMessage after the bool result. Collaborators are inspector fields;
 * ResolveMissing fills the null ones from the scene, and helpers whose field stays null fail with
 * a not-available message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Makes the unified library work.
//
// Using as the active brush layer:
//   - Personal entries reuse LibraryApplier.
//   - PBR Materials entries reuse OnlineMaterialPanel.UseSelected.
//   - Gradients use GradientManager.ApplyPreset; Textures and Brushes reuse
//     their panels' apply paths (same calls the panels make).
//   - References use ReferenceImageController.ShowWindow.
//
// Locating an entry opens the window that owns it and points it at the item.

public class UnifiedLibraryActions : MonoBehaviour
{
    /// <summary>
    /// Optional: Ok and Fail skip the status bar when this is null, but lastMessage is still set.
    /// </summary>
    public StatusBarController statusBar;

    public LibraryApplier libraryApplier;
    public PersonalLibraryWindowController personalLibraryWindow;

    // PBR Materials (the online layer's UI).
    public OnlineMaterialWindowController onlineWindow;
    public OnlineMaterialPanel onlinePanel;

    // Gradients.
    public GradientWindowController gradientWindow;

    // Textures.
    public TextureLibraryManager textureLibrary;
    public TexturesPanel texturesPanel;
    public TexturesWindowController texturesWindow;

    // Brushes (stamps).
    public StampManager stampManager;
    public StampsPanel stampsPanel;
    public StampsWindowController stampsWindow;

    // Presets and References.
    public BrushPresetLibrary brushPresets;
    public ReferenceImageController referenceImages;

    // Real Paints.
    public JarSwatchController jarSwatches;
    public PaintPickerWindowController paintPickerWindow;

    // Factories.
    public global::JalnoNor.LabFactory.LabFactoryController rustFactory;
    /// <summary>
    /// Both Lab factories share one controller type and ResolveMissing has no lookup for them, so
    /// they are set only through the inspector; the same holds for factoryThumbs.
    /// </summary>
    public global::JalnoNor.LabFactory.LabFactoryController featherFactory;
    public global::JalnoNor.FurFactory.FurFactoryController furFactory;
    public global::JalnoNor.ScaleFactory.ScaleFactoryController scaleFactory;
    // Preview renders from the factories.
    public UnifiedLibraryFactoryThumbs factoryThumbs;

    // Decal packs.
    public UnifiedLibraryDecalLoader decalLoader;
    public MegascanPreviewDialog megascanPreview;

    /// <summary>
    /// Holds the text of the latest Ok or Fail, or the applier's message for personal entries;
    /// starts empty and is overwritten by every action.
    /// </summary>
    public string lastMessage = "";

    /// <summary>
    /// Only null fields are searched, so references set in the inspector are kept; the true
    /// argument lets inactive objects be found too.
    /// </summary>
    public void ResolveMissing()
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);

        if (libraryApplier == null) libraryApplier = FindObjectOfType<LibraryApplier>(true);
        if (personalLibraryWindow == null) personalLibraryWindow = FindObjectOfType<PersonalLibraryWindowController>(true);

        if (onlineWindow == null) onlineWindow = FindObjectOfType<OnlineMaterialWindowController>(true);
        if (onlinePanel == null) onlinePanel = FindObjectOfType<OnlineMaterialPanel>(true);

        if (gradientWindow == null) gradientWindow = FindObjectOfType<GradientWindowController>(true);

        if (textureLibrary == null) textureLibrary = FindObjectOfType<TextureLibraryManager>(true);
        if (texturesPanel == null) texturesPanel = FindObjectOfType<TexturesPanel>(true);
        if (texturesWindow == null) texturesWindow = FindObjectOfType<TexturesWindowController>(true);

        if (stampManager == null) stampManager = FindObjectOfType<StampManager>(true);
        if (stampsPanel == null) stampsPanel = FindObjectOfType<StampsPanel>(true);
        if (stampsWindow == null) stampsWindow = FindObjectOfType<StampsWindowController>(true);

        if (brushPresets == null) brushPresets = FindObjectOfType<BrushPresetLibrary>(true);
        if (referenceImages == null) referenceImages = FindObjectOfType<ReferenceImageController>(true);
        if (jarSwatches == null) jarSwatches = FindObjectOfType<JarSwatchController>(true);
        if (paintPickerWindow == null) paintPickerWindow = FindObjectOfType<PaintPickerWindowController>(true);

        if (furFactory == null) furFactory = FindObjectOfType<global::JalnoNor.FurFactory.FurFactoryController>(true);
        if (scaleFactory == null) scaleFactory = FindObjectOfType<global::JalnoNor.ScaleFactory.ScaleFactoryController>(true);

        // The decal loader is looked for on this GameObject, not in the scene, and is added here
        // when absent, so after this block a loader exists.
        if (decalLoader == null) decalLoader = GetComponent<UnifiedLibraryDecalLoader>();
        if (decalLoader == null)
        {
            decalLoader = gameObject.AddComponent<UnifiedLibraryDecalLoader>();
        }
        // The loader receives this component's stamp manager and panel only if it has none of its
        // own; if those are still null here, it gets null.
        if (decalLoader.stampManager == null) decalLoader.stampManager = stampManager;
        if (decalLoader.stampsPanel == null) decalLoader.stampsPanel = stampsPanel;

        if (megascanPreview == null) megascanPreview = FindObjectOfType<MegascanPreviewDialog>(true);
    }

    // ───────────────────────── Use ─────────────────────────

    public bool Use(UnifiedLibraryEntry e, bool finish)
    {
        if (e == null) return Fail("There is nothing there to use.");

        // A personal entry wins over its kind, and finish is ignored for it.
        if (e.personal != null)
        {
            if (libraryApplier == null) return Fail("The library is not wired in this build.");
            bool ok = libraryApplier.Apply(e.personal);
            // The applier does not go through Ok or Fail, so its message is copied to keep
            // lastMessage current.
            lastMessage = libraryApplier.lastMessage;
            return ok;
        }

        switch (e.kind)
        {
            // finish is passed to the PBR path only; every other kind treats Use the same either
            // way.
            case UnifiedLibraryKind.PbrMaterial: return UsePbr(e, finish);
            case UnifiedLibraryKind.Gradient: return UseGradient(e);
            case UnifiedLibraryKind.Texture: return UseTexture(e);
            case UnifiedLibraryKind.Stamp: return UseStamp(e);
            case UnifiedLibraryKind.Brush: return UseBrush(e);
            case UnifiedLibraryKind.Reference: return UseReference(e);
            case UnifiedLibraryKind.Factory: return UseFactory(e);
            case UnifiedLibraryKind.RealPaint: return UsePaint(e);
            case UnifiedLibraryKind.Decal: return UseDecal(e);
            case UnifiedLibraryKind.Megascans: return UseMegascan(e);
            // Sketchfab entries share the Megascans route, and OpenMegascanOnFab picks its
            // instructions by kind.
            case UnifiedLibraryKind.Sketchfab: return UseMegascan(e);
            default: return Fail("JalnoNor does not know what to do with that item.");
        }
    }

    // ───────────────────────── Locate ─────────────────────────
    // Open the feature that owns the entry and point it at the item.

    public bool Locate(UnifiedLibraryEntry e)
    {
        // Returns false without calling Fail, so lastMessage and the status bar keep their
        // previous text.
        if (e == null) return false;

        if (e.personal != null)
        {
            if (personalLibraryWindow == null)
                return Fail("The library window is not wired in this build.");
            // The window is opened but not moved to the entry; only the message names it.
            personalLibraryWindow.SetOpen(true);
            return Ok("Opened Library (" + e.title + " is in it)");
        }

        switch (e.kind)
        {
            case UnifiedLibraryKind.PbrMaterial:
                // With finish false the material is revealed and selected in its panel but not put
                // on the brush.
                return UsePbr(e, false);

            case UnifiedLibraryKind.Megascans:
                return UseMegascan(e);
            case UnifiedLibraryKind.Sketchfab:
                return UseMegascan(e);

            case UnifiedLibraryKind.Gradient:
                // Locate also applies the gradient, and the helper's result is not checked: if it
                // fails, its warning is replaced by the Ok or Fail that follows.
                UseGradient(e);
                if (gradientWindow == null) return Fail("The Gradient window is not wired in this build.");
                gradientWindow.SetOpen(true);
                return Ok("Opened Gradient on " + e.title);

            case UnifiedLibraryKind.Texture:
                // As with gradients, the texture is selected on the brush and the helper's result
                // is not checked before the window opens.
                UseTexture(e);
                if (texturesWindow == null) return Fail("The Textures window is not wired in this build.");
                texturesWindow.SetOpen(true);
                return Ok("Opened Textures on " + e.title);

            case UnifiedLibraryKind.Stamp:
                UseStamp(e);
                if (stampsWindow == null) return Fail("The Brushes window is not wired in this build.");
                stampsWindow.SetOpen(true);
                return Ok("Opened Brushes on " + e.title);

            case UnifiedLibraryKind.Brush:
                return UseBrush(e);

            case UnifiedLibraryKind.Reference:
                return UseReference(e);

            case UnifiedLibraryKind.Factory:
                return UseFactory(e);

            case UnifiedLibraryKind.Decal:
                // Unlike the kinds above, a failed decal stops here, so the loader's error stays
                // as the message.
                if (!UseDecal(e)) return false;
                if (stampsWindow == null) return Fail("The Brushes window is not wired in this build.");
                stampsWindow.SetOpen(true);
                return Ok("Opened Brushes on " + e.title);

            case UnifiedLibraryKind.RealPaint:
                // Locate spawns a jar and puts it on the brush before opening the paint picker;
                // the helper's result is not checked.
                UsePaint(e);
                if (paintPickerWindow == null) return Fail("Real Paints is not wired in this build.");
                paintPickerWindow.SetOpen(true);
                return Ok("Opened Real Paints");

            default:
                // Unknown kinds return false with no message, matching the null case.
                return false;
        }
    }

    // ───────────────────────── Per-kind helpers ─────────────────────────
    // Each returns true on success; on failure it sets lastMessage and lights
    // the status bar itself (same pattern as LibraryApplier).

    // The listing is revealed in its panel; only "finish" applies it.
    private bool UsePbr(UnifiedLibraryEntry e, bool finish)
    {
        // e.asset is the name handed to RevealByName; with no name there is nothing to reveal.
        if (e.asset == null) return Fail("That material has no listing.");
        if (onlineWindow == null || onlinePanel == null)
            return Fail("PBR Materials is not wired in this build.");

        // The window is opened only when closed, so an open window is left as it is.
        if (!onlineWindow.IsOpen) onlineWindow.SetOpen(true);
        onlinePanel.RevealByName(e.asset);
        if (finish)
        {
            // UseSelected acts on whatever RevealByName selected; its outcome is not returned,
            // hence the "Loading" wording.
            onlinePanel.UseSelected();
            return Ok("Loading " + e.title + " onto the brush");
        }

        return Ok(e.title + " is picked in PBR Materials - Use puts it on the brush");
    }

    private bool UseMegascan(UnifiedLibraryEntry e)
    {
        if (e.fab == null || string.IsNullOrEmpty(e.fab.listingUrl))
            return Fail("That item has no web page.");

        // The dialog is searched for again on each call while the field is null.
        if (megascanPreview == null) megascanPreview = FindObjectOfType<MegascanPreviewDialog>(true);
        if (megascanPreview != null)
        {
            // A handler is installed only when none is set, so one assigned elsewhere is kept; the
            // bool from OpenMegascanOnFab is discarded by the lambda.
            if (megascanPreview.OnGetOnFab == null)
                megascanPreview.OnGetOnFab = x => OpenMegascanOnFab(x);

            // An entry with no label of its own gets the default button text, which is also used
            // in the message.
            string labelGet = string.IsNullOrEmpty(e.fab.getLabel) ? "Get this on Fab" : e.fab.getLabel;
            // If Show returns false, control falls through to opening the listing directly, as
            // when the dialog is missing.
            if (megascanPreview.Show(e))
                return Ok(e.title + ": " + labelGet + " opens it in your browser.");
        }

        // Fallback: the preview dialog is missing or declined — open directly.
        return OpenMegascanOnFab(e);
    }

    // fab.com / sketchfab.com listing in the external browser.
    public bool OpenMegascanOnFab(UnifiedLibraryEntry e)
    {
        // Public, and used as the dialog's callback, so the entry itself is checked for null here
        // too.
        if (e == null || e.fab == null || string.IsNullOrEmpty(e.fab.listingUrl))
            return Fail("That Megascan has no fab.com page.");

        try
        {
            Application.OpenURL(e.fab.listingUrl);
        }
        catch (Exception ex)
        {
            // A thrown exception becomes a warning carrying its message instead of propagating.
            return Fail("JalnoNor could not open your browser: " + ex.Message);
        }

        // Only the instructions differ by kind; both kinds open the same listingUrl field.
        if (e.kind == UnifiedLibraryKind.Sketchfab)
            return Ok("Opened " + e.title + " on sketchfab.com. Sign in, Download (glTF), then drop the zip on JalnoNor.");
        return Ok("Opened " + e.title + " on fab.com. Sign in, Add to My Library, Download, then drop the zip on JalnoNor.");
    }

    private bool UseGradient(UnifiedLibraryEntry e)
    {
        // The gradient manager is looked up on each use rather than held in a field.
        GradientManager g = GradientManager.FindLive();
        if (g == null) return Fail("Gradients are not available in this build.");
        // Gradients are switched on first, so applying a preset always leaves them active.
        if (!g.gradientOn) g.SetGradientOn(true);
        // For gradient entries e.index is the preset index passed to ApplyPreset, whose false
        // return becomes a warning.
        if (!g.ApplyPreset(e.index)) return Fail("JalnoNor could not load the " + e.title + " gradient.");
        return Ok(e.title + " is now the brush gradient");
    }

    private bool UseTexture(UnifiedLibraryEntry e)
    {
        if (textureLibrary == null) return Fail("Textures are not available in this build.");
        // Confirm the entry still IS that slot; an import may have shifted
        // the indices since the library was built.
        if (e.index < 0 || e.index >= textureLibrary.textures.Count
            || textureLibrary.textures[e.index] != e.liveTexture)
            return Fail(e.title + " is no longer in Textures.");

        // The panel's apply path is preferred when present; without a panel the manager selects
        // the texture directly.
        if (texturesPanel != null) texturesPanel.ApplyTextureSelection(e.index);
        else textureLibrary.SelectTexture(e.index);
        return Ok(e.title + " is now the brush texture");
    }

    private bool UseStamp(UnifiedLibraryEntry e)
    {
        if (stampManager == null) return Fail("Brushes are not available in this build.");
        // Same slot test as textures: with 5 stamps, index 5 fails the range check, and index 2
        // now holding a different texture fails the identity check.
        if (e.index < 0 || e.index >= stampManager.stampTextures.Count
            || stampManager.stampTextures[e.index] != e.liveTexture)
            return Fail(e.title + " is no longer in Brushes.");

        if (stampsPanel != null) stampsPanel.ApplyStampSelection(e.index);
        else stampManager.SelectStamp(e.index);
        return Ok(e.title + " is now the brush shape");
    }

    // A decal pack is a Brush — its PNG is the stamp mask.
    private bool UseDecal(UnifiedLibraryEntry e)
    {
        // With no loader yet, ResolveMissing creates one, and on the way it also fills every other
        // null field.
        if (decalLoader == null) ResolveMissing();
        if (decalLoader == null) return Fail("Decals are not available in this build.");

        // A negative result from EnsureStamp means failure; the loader's lastError becomes the
        // warning.
        if (decalLoader.EnsureStamp(e.filePath, e.title) < 0)
            return Fail(decalLoader.lastError);

        return Ok(e.title + " is now the brush shape - it paints in the brush colour");
    }

    private bool UseBrush(UnifiedLibraryEntry e)
    {
        if (brushPresets == null) return Fail("Brush presets are not available in this build.");
        // Only the range is checked here, not identity, so whatever preset now sits at e.index is
        // the one applied.
        if (e.index < 0 || e.index >= brushPresets.presets.Count)
            return Fail(e.title + " is no longer a brush preset.");
        // The index is set before ApplyActive, which is called right after it with no arguments.
        brushPresets.activePresetIndex = e.index;
        brushPresets.ApplyActive();
        return Ok(e.title + " is now the brush");
    }

    private bool UseReference(UnifiedLibraryEntry e)
    {
        if (referenceImages == null) return Fail("References are not available in this build.");
        // The window must still be listed in the controller; a null or removed window fails before
        // ShowWindow.
        if (e.refWindow == null || !referenceImages.windows.Contains(e.refWindow))
            return Fail(e.title + " is no longer in this project.");
        referenceImages.ShowWindow(e.refWindow);
        return Ok("Showing " + e.title);
    }

    private bool UsePaint(UnifiedLibraryEntry e)
    {
        if (e.paint == null) return Fail("That paint has no catalog entry.");
        if (jarSwatches == null) return Fail("The paint shelf is not available in this build.");

        // A null jar from Spawn is reported as a full shelf, and nothing is applied.
        JarSwatch jar = jarSwatches.Spawn(e.paint);
        if (jar == null) return Fail("There was no room on the shelf for another jar.");

        // Applying the new jar is what puts the paint on the brush, after it is placed on the
        // shelf.
        jarSwatches.Apply(jar);
        return Ok(e.paint.DisplayName() + " is on the shelf and on the brush");
    }

    // If a preview render is running for this factory, wait for it (bounded)
    // before opening the factory window.
    private bool UseFactory(UnifiedLibraryEntry e)
    {
        // Without factoryThumbs, or with no render running for this id, the factory opens at once.
        if (factoryThumbs != null && factoryThumbs.IsRunningFor(e.factoryId))
        {
            // Ok is returned right away; the coroutine's later open reports its own result through
            // Ok or Fail.
            StartCoroutine(OpenFactoryWhenFree(e));
            return Ok("Opening " + e.sub + "...");
        }
        return OpenFactory(e);
    }

    private IEnumerator OpenFactoryWhenFree(UnifiedLibraryEntry e)
    {
        // The wait is capped at 5 seconds of real time, not scaled time: starting at 12.0 gives
        // 17.0, and frames are yielded until the render ends or 17.0 passes, then the factory
        // opens anyway.
        float give = Time.realtimeSinceStartup + 5f;
        while (factoryThumbs != null && factoryThumbs.IsRunningFor(e.factoryId) && Time.realtimeSinceStartup < give)
            yield return null;
        // The result is discarded here; the user sees it only on the status bar and in
        // lastMessage.
        OpenFactory(e);
    }

    private bool OpenFactory(UnifiedLibraryEntry e)
    {
        // factoryId must be one of these four strings; any other id fails with a warning.
        switch (e.factoryId)
        {
            case "rust": return OpenLab(rustFactory, e);
            case "feather": return OpenLab(featherFactory, e);
            case "fur":
                if (furFactory == null) return Fail("The Fur Factory is not in this build.");
                // OpenWindow is expected to create the window; if window is still null afterwards,
                // the preset is not applied.
                furFactory.OpenWindow();
                if (furFactory.window == null) return Fail("The Fur Factory window did not open.");
                // For factory entries e.index is the preset index inside that factory's window.
                furFactory.window.ApplyPreset(e.index);
                return Ok("Fur Factory: " + e.title);
            case "scale":
                if (scaleFactory == null) return Fail("The Scale Factory is not in this build.");
                scaleFactory.OpenWindow();
                if (scaleFactory.window == null) return Fail("The Scale Factory window did not open.");
                scaleFactory.window.ApplyPreset(e.index);
                return Ok("Scale Factory: " + e.title);
            default: return Fail("JalnoNor does not know that factory.");
        }
    }

    private bool OpenLab(global::JalnoNor.LabFactory.LabFactoryController c, UnifiedLibraryEntry e)
    {
        if (c == null) return Fail("That factory is not in this build.");
        c.OpenWindow();
        if (c.window == null) return Fail("The factory window did not open.");
        c.window.ApplyPreset(e.index);
        // The message uses the manager's title when a manager is set, otherwise the word
        // "Factory".
        return Ok((c.manager != null ? c.manager.title : "Factory") + ": " + e.title);
    }

    // ───────────────────────── Status helpers ─────────────────────────

    private bool Ok(string message)
    {
        // Success uses SetStatus, while Fail below uses SetWarning; both return a fixed bool so
        // helpers can return their call directly.
        lastMessage = message;
        if (statusBar != null) statusBar.SetStatus(message);
        return true;
    }

    private bool Fail(string message)
    {
        // Setting lastMessage before the status bar keeps the text available even when no status
        // bar is wired.
        lastMessage = message;
        if (statusBar != null) statusBar.SetWarning(message);
        return false;
    }
}
