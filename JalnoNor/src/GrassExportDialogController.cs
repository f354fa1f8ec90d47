/*
 * Builds the grass card set export dialog as a modal overlay each time Show runs, filling its
 * dropdowns and toggles from UserPreferences and saving every change back straight away. When the
 * dialog opens, the exporter's dilated composite is read once into previewPixels. RefreshPreview
 * then builds near and distance cutout thumbnails and coverage figures from those pixels.
 * RefreshPreview and RefreshAtlasWarning run again whenever the engine changes. RunExport hands
 * the current selections to GrassCardSetExporter.ExportSet, and Hide tears everything down; Hide
 * runs from Show, Cancel, a backdrop click, Escape, a successful export and OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.Grass;

// The grass card set export dialog - File > Export Grass Card Set. Built on the theme's
// modal overlay classes; controls are plain toggles and dropdowns.
public class GrassExportDialogController : MonoBehaviour
{
    public GrassCardSetExporter setExporter;
    public GrassController grassController;
    public GrassCardBuilder builder;     // for the atlas-layout warning only
    public UIThemeController theme;
    public StatusBarController statusBar;

    // Selected-map bits, persisted in UserPreferences.
    const int BitNormal = 1, BitTranslucency = 2, BitPacked = 4, BitWind = 8, BitMeshes = 16, BitReadme = 32;

    /// <summary>
    /// RefreshPreview raises values below 1 to 1, so the far preview is always at least one mip
    /// step away from the near one.
    /// </summary>
    public int distanceMipLevel = 4;     // the mip level the "At distance" preview shows
    static readonly Color Amber = new Color(1f, 0.76f, 0.25f, 1f);

    UIDocument uiDocument;

    VisualElement overlay;
    DarkDropdown engineDropdown;
    DarkDropdown alphaDropdown;
    Toggle normalToggle, translucencyToggle, packedToggle, windToggle, meshesToggle, readmeToggle;
    Label coverageLabel, atlasWarnLabel;
    Image nearImage, farImage;
    /// <summary>
    /// Both textures are owned by this dialog and destroyed in FreePreviewTextures before each
    /// rebuild and on Hide.
    /// </summary>
    Texture2D nearTex, farTex;

    // The painted card's dilated composite, read back once per dialog and kept as pixels -
    // the previews threshold from the pixels without a second GPU readback.
    Color32[] previewPixels;
    /// <summary>
    /// These are the dimensions of previewPixels; RefreshPreview needs them to step the alpha down
    /// mip levels.
    /// </summary>
    int previewW, previewH;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    public void Show()
    {
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        // The overlay attaches to the first element with the "app" class when there is one, and
        // otherwise to the document root.
        VisualElement modalRoot = root != null ? (root.Q<VisualElement>(null, "app") ?? root) : null;
        if (modalRoot == null)
        {
            Debug.LogWarning("[GrassExportDialog] No UI root to attach to.");
            return;
        }

        if (grassController == null || !grassController.IsGrassCardLoaded())
        {
            Report("Load a grass card first (Starters > Grass).");
            return;
        }

        // Tearing down any previous instance first keeps a repeated Show from stacking overlays or
        // leaking preview textures.
        Hide();

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0;
        overlay.style.right = 0;
        overlay.style.top = 0;
        overlay.style.bottom = 0;

        // The target equals the overlay only when the press lands on the backdrop itself; presses
        // inside the box target its children, so they leave the dialog open.
        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.target == overlay)
                Hide();
        }, TrickleDown.NoTrickleDown);

        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                Hide();
                // Stopping propagation keeps the same Escape press from reaching other handlers
                // further up the tree.
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        Label title = new Label("Export Grass Card Set");
        title.AddToClassList("modal-title");
        box.Add(title);

        Label intro = new Label("Writes the painted card as a full foliage texture set - basecolor with dilated edges, the companion maps a grass shader wants, card meshes and a README with the exact import settings - named consistently off one file name you pick next.");
        intro.AddToClassList("modal-message");
        intro.style.whiteSpace = WhiteSpace.Normal;
        box.Add(intro);

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        box.Add(RowLabel("Target engine"));
        engineDropdown = new DarkDropdown();
        engineDropdown.theme = theme;
        engineDropdown.SetChoices(new List<string>(JalnoNor.Grass.GrassEnginePreset.Names));
        // The saved index is clamped to the preset name list, so a stored value beyond its end
        // selects the last engine. For example, 7 with four names gives 3.
        int savedEngine = Mathf.Clamp(UserPreferences.GetGrassExportEngine(0),
                                      0, JalnoNor.Grass.GrassEnginePreset.Names.Length - 1);
        engineDropdown.SetIndex(savedEngine);
        engineDropdown.onIndexChanged += (i) =>
        {
            UserPreferences.SaveGrassExportEngine(i);
            // An engine change resets the meshes toggle to that preset's default.
            // SetValueWithoutNotify skips the toggle's own save callback, so the checkbox is
            // redrawn by hand and the mask is saved explicitly next.
            meshesToggle.SetValueWithoutNotify(
                JalnoNor.Grass.GrassEnginePreset.WantsCardMeshes(CurrentEngine()));
            CheckboxToggle.Refresh(meshesToggle, theme);
            SaveMapMask();
            RefreshPreview();
            RefreshAtlasWarning();
        };
        box.Add(engineDropdown);

        box.Add(RowLabel("Alpha profile"));
        alphaDropdown = new DarkDropdown();
        alphaDropdown.theme = theme;
        alphaDropdown.SetChoices(new List<string> { "Hard (clean cutout edge)", "Soft (painted gradient)" });
        // Index 0 is Hard and 1 is Soft; the preference stores only whether Hard is chosen.
        alphaDropdown.SetIndex(UserPreferences.GetGrassExportAlphaHard(true) ? 0 : 1);
        alphaDropdown.onIndexChanged += (i) =>
        {
            UserPreferences.SaveGrassExportAlphaHard(i == 0);
        };
        box.Add(alphaDropdown);

        // When nothing is saved, the default mask has all six bits set (63), so every map starts
        // ticked.
        int maps = UserPreferences.GetGrassExportMaps(BitNormal | BitTranslucency | BitPacked | BitWind | BitMeshes | BitReadme);
        normalToggle = MapToggle(box, "Normal maps", maps, BitNormal,
            "Tangent normal (both green conventions on the All preset)");
        translucencyToggle = MapToggle(box, "Translucency", maps, BitTranslucency,
            "Derived backlight transmission - the map that makes grass glow when lit from behind");
        packedToggle = MapToggle(box, "Packed AO / Roughness / Metallic", maps, BitPacked,
            "ORM for Unreal and Godot; Unity gets the SpeedTree-style Extra pack");
        windToggle = MapToggle(box, "Wind weight mask", maps, BitWind,
            "Grayscale bend mask, black at the roots - Unreal SimpleGrassWind takes it directly");
        meshesToggle = MapToggle(box, "Card meshes (OBJ)", maps, BitMeshes,
            "Quad, crossed quads and blade fan - Unreal and Godot cannot use a bare texture");
        readmeToggle = MapToggle(box, "README.txt", maps, BitReadme,
            "Cutoff, color spaces, packing order and the exact import checkboxes per engine");

        box.Add(RowLabel("At distance"));
        VisualElement thumbRow = new VisualElement();
        thumbRow.style.flexDirection = FlexDirection.Row;
        thumbRow.style.marginTop = 4;
        nearImage = PreviewImage(thumbRow, "Near");
        farImage = PreviewImage(thumbRow, "Far (naive mips)");
        box.Add(thumbRow);
        coverageLabel = new Label("");
        coverageLabel.AddToClassList("modal-message");
        coverageLabel.style.whiteSpace = WhiteSpace.Normal;
        box.Add(coverageLabel);

        atlasWarnLabel = new Label("");
        atlasWarnLabel.AddToClassList("modal-message");
        atlasWarnLabel.style.whiteSpace = WhiteSpace.Normal;
        atlasWarnLabel.style.color = Amber;
        atlasWarnLabel.style.display = DisplayStyle.None;
        box.Add(atlasWarnLabel);

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        Button cancelButton = new Button();
        cancelButton.text = "Cancel";
        cancelButton.AddToClassList("modal-btn");
        cancelButton.clicked += Hide;
        buttons.Add(cancelButton);

        Button exportButton = new Button();
        exportButton.text = "Export...";
        exportButton.AddToClassList("modal-btn");
        exportButton.clicked += RunExport;
        buttons.Add(exportButton);

        modalRoot.Add(overlay);
        overlay.BringToFront();
        // Centering runs after the overlay is added, so the box is placed relative to modalRoot
        // while it sits in the hierarchy.
        ModalViewportPlacement.CenterInViewport(box, modalRoot);

        // BuildPreviewSource must run before RefreshPreview, because RefreshPreview reads
        // previewPixels and shows the "nothing painted" text when they are null.
        BuildPreviewSource();
        RefreshPreview();
        RefreshAtlasWarning();
    }

    public void Hide()
    {
        // Each custom dropdown owns its own popup panel - close them so a hidden dialog
        // never leaves a floating list behind.
        if (engineDropdown != null) engineDropdown.ClosePopup();
        if (alphaDropdown != null) alphaDropdown.ClosePopup();

        FreePreviewTextures();
        // Dropping the pixels makes the next Show read a fresh composite, so edits made while the
        // dialog was closed appear in the preview.
        previewPixels = null;

        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
    }

    void OnDestroy()
    {
        Hide();
    }

    void RunExport()
    {
        if (setExporter == null)
        {
            Report("Grass card export: not wired up.");
            return;
        }

        GrassEngine engine = CurrentEngine();
        // Anything other than the Soft index counts as hard, including a missing dropdown.
        bool hard = alphaDropdown != null && alphaDropdown.GetIndex() != 1;

        // When ExportSet returns false the dialog stays open with the same selections, so the user
        // can try again.
        if (setExporter.ExportSet(engine, hard,
                normalToggle.value, translucencyToggle.value, packedToggle.value,
                windToggle.value, meshesToggle.value, readmeToggle.value))
        {
            Hide();
        }
    }

    GrassEngine CurrentEngine()
    {
        // The dropdown index is clamped to 0..3 before the cast, and a missing dropdown falls back
        // to engine 0.
        return (GrassEngine)Mathf.Clamp(engineDropdown != null ? engineDropdown.GetIndex() : 0,
                                        0, 3);
    }

    void SaveMapMask()
    {
        // Each ticked toggle ORs in its bit; for example, Normal plus Wind alone gives 1 | 8 = 9.
        int mask = 0;
        if (normalToggle != null && normalToggle.value) mask |= BitNormal;
        if (translucencyToggle != null && translucencyToggle.value) mask |= BitTranslucency;
        if (packedToggle != null && packedToggle.value) mask |= BitPacked;
        if (windToggle != null && windToggle.value) mask |= BitWind;
        if (meshesToggle != null && meshesToggle.value) mask |= BitMeshes;
        if (readmeToggle != null && readmeToggle.value) mask |= BitReadme;
        UserPreferences.SaveGrassExportMaps(mask);
    }

    // ---- preview ----

    void BuildPreviewSource()
    {
        // Clearing first means any early return leaves previewPixels null, which RefreshPreview
        // reports as an unpainted card.
        previewPixels = null;
        if (setExporter == null)
            return;
        Texture2D composite = setExporter.GetDilatedComposite();
        if (composite == null)
            return;
        previewW = composite.width;
        previewH = composite.height;
        // Only the pixel copy is kept, so the composite texture is destroyed straight after the
        // readback.
        previewPixels = composite.GetPixels32();
        Destroy(composite);
    }

    void RefreshPreview()
    {
        // Earlier thumbnails are destroyed before new ones are made, because every engine change
        // rebuilds both of them.
        FreePreviewTextures();

        if (previewPixels == null)
        {
            if (coverageLabel != null)
                coverageLabel.text = "Nothing painted yet - the preview appears once the card has paint.";
            return;
        }

        // The cutoff depends on the engine preset, so both thumbnails and both coverage figures
        // change with the engine dropdown.
        float cutoff = GrassEnginePreset.AlphaCutoff(CurrentEngine());

        nearTex = GrassMapSet.CutoutThumbnail(previewPixels, previewW, previewH, cutoff, 0);
        farTex = GrassMapSet.CutoutThumbnail(previewPixels, previewW, previewH, cutoff,
                                             Mathf.Max(1, distanceMipLevel));
        if (nearImage != null) nearImage.image = nearTex;
        if (farImage != null) farImage.image = farTex;

        // The exact numbers behind the thumbnails: what each mip level keeps above the cutoff.
        byte[] alpha = GrassMapSet.AlphaOf(previewPixels);
        float nearCoverage = GrassMapSet.Coverage(alpha, cutoff);
        int mw = previewW, mh = previewH;
        // MipAlpha runs max(1, distanceMipLevel) times, matching the far thumbnail. mw and mh pass
        // by ref, so each step works from the dimensions the previous step produced.
        for (int i = 0; i < Mathf.Max(1, distanceMipLevel); i++)
            alpha = GrassMapSet.MipAlpha(alpha, ref mw, ref mh);
        float farCoverage = GrassMapSet.Coverage(alpha, cutoff);

        // Godot gets the Soft-profile advice and Unreal gets its coverage threshold setting. Every
        // other engine, Unity and All included, gets the Mip Maps Preserve Coverage wording.
        string profile = CurrentEngine() == GrassEngine.Godot
            ? "Godot has no preserve-coverage import option - use the Soft alpha profile there."
            : "Turn ON " + (CurrentEngine() == GrassEngine.Unreal
                ? "Alpha Coverage Thresholds (0,0,0," + cutoff.ToString("0.00") + ") + Preserve Border"
                : "Mip Maps Preserve Coverage (cutoff " + cutoff.ToString("0.0") + ")") + " on import to stop it.";

        // thinLoss is the fraction of near coverage lost at distance, and it is zero when near
        // coverage is about zero. For example, near 0.40 and far 0.22 give 1 - 0.55 = 0.45, shown
        // as 45%, and the label turns amber above 0.3.
        float thinLoss = nearCoverage > 0.0001f ? 1f - farCoverage / nearCoverage : 0f;
        coverageLabel.text = "Cutout coverage at cutoff " + cutoff.ToString("0.00") + ": "
            + Mathf.RoundToInt(nearCoverage * 100f) + "% near, "
            + Mathf.RoundToInt(farCoverage * 100f) + "% at distance ("
            + Mathf.RoundToInt(thinLoss * 100f) + "% thins away with naive mipmaps). " + profile;

        if (thinLoss > 0.3f)
            coverageLabel.style.color = Amber;
        else
            coverageLabel.style.color = StyleKeyword.Null;
    }

    void RefreshAtlasWarning()
    {
        if (atlasWarnLabel == null)
            return;

        // Without a builder the card counts as a single variant, so the warning stays hidden.
        int variants = builder != null ? (builder.atlasCellsX * builder.atlasCellsY) : 1;
        GrassEngine engine = CurrentEngine();
        // The warning shows only for multi-cell sheets when the engine is Unity or All.
        bool show = variants > 1 && (engine == GrassEngine.Unity || engine == GrassEngine.All);

        atlasWarnLabel.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (show)
        {
            atlasWarnLabel.text = "The card is a " + builder.atlasCellsX + "x" + builder.atlasCellsY +
                " variant sheet. Unity's Terrain Detail Grass Texture slot maps the WHOLE image onto one quad, so every clump would show all the variants at once - use this sheet with a custom shader or mesh details, or set Layout to 1x1 in Grass Settings for that slot. Exporting anyway is fine.";
        }
    }

    void FreePreviewTextures()
    {
        // The images are cleared before the textures are destroyed, so no Image keeps pointing at
        // a destroyed texture.
        if (nearImage != null) nearImage.image = null;
        if (farImage != null) farImage.image = null;
        if (nearTex != null) { Destroy(nearTex); nearTex = null; }
        if (farTex != null) { Destroy(farTex); farTex = null; }
    }

    Label RowLabel(string text)
    {
        Label l = new Label(text);
        l.AddToClassList("modal-message");
        l.style.marginTop = 8;
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        return l;
    }

    Toggle MapToggle(VisualElement parent, string text, int mask, int bit, string tip)
    {
        Toggle t = new Toggle(text);
        t.tooltip = tip;
        // Each toggle starts from its own bit of the saved mask.
        t.value = (mask & bit) != 0;
        CheckboxToggle.Attach(t, theme);
        // Any toggle change rewrites the whole mask from all six toggles, not just the bit for
        // this one.
        t.RegisterValueChangedCallback(evt => SaveMapMask());
        parent.Add(t);
        return t;
    }

    Image PreviewImage(VisualElement parent, string caption)
    {
        VisualElement column = new VisualElement();
        column.style.marginRight = 10;

        Image img = new Image();
        img.scaleMode = ScaleMode.ScaleToFit;
        img.style.width = 96;
        img.style.height = 96;
        img.style.borderTopWidth = img.style.borderRightWidth = img.style.borderBottomWidth = img.style.borderLeftWidth = 1;
        Color border = new Color(0.28f, 0.30f, 0.34f, 1f);
        img.style.borderTopColor = img.style.borderRightColor = img.style.borderBottomColor = img.style.borderLeftColor = border;
        column.Add(img);

        Label l = new Label(caption);
        l.AddToClassList("modal-message");
        l.style.fontSize = 10;
        l.style.marginTop = 2;
        column.Add(l);

        parent.Add(column);
        return img;
    }

    /// <summary>
    /// Each message goes to the log and, when a status bar is wired, to the status bar as well.
    /// </summary>
    void Report(string message)
    {
        Debug.LogWarning("[GrassExportDialog] " + message);
        if (statusBar != null)
            statusBar.SetStatus(message);
    }
}
