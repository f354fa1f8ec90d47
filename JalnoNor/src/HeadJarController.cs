/*
 * Keeps the jar, paper and wrap settings for one photo and reruns a fixed pipeline whenever the
 * photo or the cutout choice changes. The pipeline preps the photo (optional matte, edge
 * feathering, backlight curve), wraps it, lays out printable pages, and refreshes the 3D preview.
 * Collaborators are handed in through Initialize, and a stage that needs one is skipped while it
 * is null. Each rebuild destroys the textures that the new results replace. Listeners hear about
 * finished rebuilds through OnRebuilt and about failures through OnProblem.
 */
using System;
using System.IO;
using UnityEngine;

public class HeadJarController : MonoBehaviour
{
    public HeadJarSpec jar = HeadJarPresets.Default();
    public PaperSpec paper = PaperSpec.Default();
    public HeadJarWrapSolver.Settings wrapSettings = new HeadJarWrapSolver.Settings();

    public bool useCutout = true;
    public float cutoutTolerance = 0.22f;
    public int cutoutFeather = 10;
    public bool useBacklightCurve = true;
    public bool useEdgeFeather = true;
    public bool showPreview = true;

    public HeadPhotoPrep prep;
    public HeadJarCylinder preview;
    public HeadJarSheetBuilder sheetBuilder;
    public HeadJarExporter exporter;

    public bool cutoutDeclined = false;
    public Texture2D sourcePhoto;
    public Texture2D preppedPhoto;
    public Texture2D wrapTexture;
    public HeadJarSheetBuilder.Sheet sheet;
    public string sourcePhotoPath = "";

    /// <summary>
    /// Set by SetPhoto and SetCutout and cleared once BuildPrepped has used it. The photo width is
    /// only auto-suggested after those changes, so a width edited later survives plain rebuilds.
    /// </summary>
    bool pendingAutoFit = false;

    public Action OnRebuilt;
    public Action<string> OnProblem;

    /// <summary>
    /// Written by BuildWrap. It is 180 unless wall optics report a narrower usable view.
    /// </summary>
    public float usableArcDegrees;

    public void Initialize(HeadPhotoPrep photoPrep, HeadJarCylinder cylinderPreview,
        HeadJarSheetBuilder builder, HeadJarExporter sheetExporter)
    {
        prep = photoPrep;
        preview = cylinderPreview;
        sheetBuilder = builder;
        exporter = sheetExporter;
    }

    /// <summary>
    /// The controller takes ownership of the photo and destroys the previous one unless the same
    /// object is passed again. A null path becomes "", which ExportSheet treats as having no name.
    /// A null photo makes Rebuild clear all derived state.
    /// </summary>
    public void SetPhoto(Texture2D photo, string path)
    {
        if (sourcePhoto != null && sourcePhoto != photo)
            DestroyTex(sourcePhoto);
        sourcePhoto = photo;
        sourcePhotoPath = path == null ? "" : path;
        pendingAutoFit = sourcePhoto != null;
        Rebuild();
    }

    public void SetCutout(bool on)
    {
        // Returning early skips a redundant rebuild and does not re-arm the auto-fit.
        if (useCutout == on) return;
        useCutout = on;
        pendingAutoFit = true;
        Rebuild();
    }

    /// <summary>
    /// The stage order matters because each stage reads the field the previous one wrote:
    /// preppedPhoto, then wrapTexture, then sheet, then the preview. OnRebuilt still fires after
    /// clearing when there is no photo.
    /// </summary>
    public void Rebuild()
    {
        if (sourcePhoto == null)
        {
            ClearDerived();
            if (OnRebuilt != null) OnRebuilt();
            return;
        }

        jar.Sanitize();
        BuildPrepped();
        BuildWrap();
        BuildSheet();
        ApplyPreview();

        if (OnRebuilt != null) OnRebuilt();
    }

    /// <summary>
    /// Skips BuildSheet, so the pages can lag behind the preview until the next full Rebuild. With
    /// no photo it returns without firing OnRebuilt.
    /// </summary>
    public void RebuildPreviewOnly()
    {
        if (sourcePhoto == null) return;
        jar.Sanitize();
        BuildPrepped();
        BuildWrap();
        ApplyPreview();
        if (OnRebuilt != null) OnRebuilt();
    }

    void BuildPrepped()
    {
        Texture2D current = sourcePhoto;
        Texture2D cutout = null;
        Texture2D feathered = null;
        Texture2D backlit = null;

        // Reset on every pass, and set only when the matte step returns null.
        cutoutDeclined = false;

        if (useCutout)
        {
            cutout = HeadJarMatte.CutOut(current, cutoutTolerance, cutoutFeather);
            if (cutout != null)
                current = cutout;
            else
                cutoutDeclined = true;
        }

        if (useEdgeFeather && prep != null)
        {
            feathered = prep.FeatherEdges(current);
            if (feathered != null && feathered != current)
                current = feathered;
        }

        if (useBacklightCurve && prep != null)
        {
            backlit = prep.ApplyBacklightCurve(current);
            if (backlit != null)
                current = backlit;
        }

        // Intermediate textures that did not become the final result are freed here. A non-null
        // backlit result always becomes current, so it never needs freeing.
        if (cutout != null && cutout != current) DestroyTex(cutout);
        if (feathered != null && feathered != current) DestroyTex(feathered);

        // The old prepped texture is kept when it is the source photo itself, which happens when
        // no step produced a new texture.
        if (preppedPhoto != null && preppedPhoto != sourcePhoto) DestroyTex(preppedPhoto);
        preppedPhoto = current;

        if (pendingAutoFit && preppedPhoto != null)
        {
            wrapSettings.photoWidthMm = HeadPhotoPrep.SuggestPhotoWidthMm(preppedPhoto, jar);
            pendingAutoFit = false;
        }
    }

    /// <summary>
    /// If the solver returns null, the problem is reported and the previous wrapTexture stays in
    /// place for the sheet and preview.
    /// </summary>
    void BuildWrap()
    {
        Texture2D wrap = HeadJarWrapSolver.Build(preppedPhoto, jar, wrapSettings);
        if (wrap == null)
        {
            Problem("JalnoNor could not wrap that photo onto the jar. Check the jar size.");
            return;
        }

        if (wrapTexture != null) DestroyTex(wrapTexture);
        wrapTexture = wrap;

        // Example: a usable half-angle of 70° gives 140°. A half-angle of 95° would give 190°,
        // which Min caps at 180. A half-angle of 1° or less is ignored and leaves 180.
        usableArcDegrees = 180f;
        if (wrapSettings.useWallOptics)
        {
            HeadJarOptics.Map map = HeadJarOptics.Solve(jar, wrapSettings.viewDistanceMm, 181);
            if (map != null && map.usableHalfAngleDeg > 1f)
                usableArcDegrees = Mathf.Min(usableArcDegrees, map.usableHalfAngleDeg * 2f);
        }
    }

    void BuildSheet()
    {
        if (sheetBuilder == null) return;
        // The old pages are freed before the new layout replaces them. A null sheetBuilder leaves
        // the existing sheet untouched.
        ReleaseSheet();
        sheet = sheetBuilder.Build(wrapTexture, jar, paper);
    }

    void ApplyPreview()
    {
        if (preview == null) return;
        if (!showPreview)
        {
            preview.Clear();
            return;
        }
        // This must be set before Build, because Build applies the mirror setting while it creates
        // the material.
        preview.mirrorU = wrapSettings.mirrorForInwardPrint;
        preview.Build(jar, wrapTexture);
    }

    public bool ExportSheet()
    {
        if (exporter == null)
        {
            Problem("JalnoNor has no place to write the sheet right now.");
            return false;
        }
        if (sheet == null || sheet.pages == null || sheet.pages.Count == 0)
        {
            Problem("JalnoNor has not laid out a sheet yet. Load a photo first.");
            return false;
        }

        // Example: a source path of "photos/beach.png" gives the name "beach-jar". With no usable
        // file name the default name is kept.
        string defaultName = "head-in-a-jar";
        if (!string.IsNullOrEmpty(sourcePhotoPath))
        {
            string baseName = Path.GetFileNameWithoutExtension(sourcePhotoPath);
            if (!string.IsNullOrEmpty(baseName))
                defaultName = baseName + "-jar";
        }

        return exporter.ExportSheet(sheet, defaultName);
    }

    void ClearDerived()
    {
        if (preppedPhoto != null && preppedPhoto != sourcePhoto) DestroyTex(preppedPhoto);
        preppedPhoto = null;
        if (wrapTexture != null) DestroyTex(wrapTexture);
        wrapTexture = null;
        ReleaseSheet();
        if (preview != null) preview.Clear();
    }

    void ReleaseSheet()
    {
        if (sheet == null || sheet.pages == null)
        {
            sheet = null;
            return;
        }
        for (int i = 0; i < sheet.pages.Count; i++)
            DestroyTex(sheet.pages[i]);
        sheet = null;
    }

    /// <summary>
    /// The source photo is destroyed here as well, since SetPhoto handed it to this controller.
    /// </summary>
    void OnDestroy()
    {
        ClearDerived();
        if (sourcePhoto != null) DestroyTex(sourcePhoto);
        sourcePhoto = null;
    }

    void DestroyTex(Texture2D t)
    {
        if (t == null) return;
        // Destroy is deferred to the end of the frame and is for play mode. Edit mode needs
        // DestroyImmediate.
        if (Application.isPlaying) Destroy(t);
        else DestroyImmediate(t);
    }

    void Problem(string message)
    {
        Debug.LogWarning("[HeadJarController] " + message);
        if (OnProblem != null) OnProblem(message);
    }
}
