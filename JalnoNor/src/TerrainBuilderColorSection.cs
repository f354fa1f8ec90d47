/*
 * Builds and refreshes the sidebar controls that choose how the terrain is colored: a source
 * switch between one gradient and four tiled texture slots, each in its own box that Sync shows or
 * hides. Build creates every control once, and each control reads and writes the color or fill
 * component through getter and setter lambdas. Texture slots change from a file picker, the
 * Textures window's current pick or the built-in tile. Each successful change saves the fill
 * options, requests a repaint and calls Sync, which rewrites the slot labels, thumbnails and the
 * commit sentence. Sync checks every element for null, so calling it before Build just skips them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

// The Color section of the terrain-builder sidebar body — what the height is painted WITH.
//
// Two sources, one switch: Gradient (one gradient laid along height or slope) or Textures
// (four tiled textures across height bands — low ground, high ground, peaks — with cliffs
// stepping in over any of them on the steep parts).
//
// The Gradient half is the Color By switch, the Slope Full slider and the gradient list.
//
// The Textures half is four thumbnails with Load / Picked / Built In each, then the band,
// blend, breakup and repeat-count sliders.
//
// Paint Color is this section's own commit. The sentence beside the button states what it
// writes and whether it overwrites an existing layer, so writing over one is no surprise.
public class TerrainBuilderColorSection : MonoBehaviour
{
    public TerrainBuilderTool tool;
    /// <summary>
    /// Required: Build and Sync both return at once when this is null.
    /// </summary>
    public TerrainBuilderColor color;
    /// <summary>
    /// Optional: when null the Textures half is built empty, and Sync keeps the Gradient half
    /// showing even if the source is set to textures.
    /// </summary>
    public TerrainBuilderTextureFill fill;
    /// <summary>
    /// Found in the scene the first time UsePicked runs, if it was not assigned.
    /// </summary>
    public TextureLibraryManager textureLibrary;
    public UIThemeController theme;
    /// <summary>
    /// Added to this GameObject by Build when not assigned.
    /// </summary>
    public TerrainBuilderGradientList gradientList;

    public VisualElement gradientBox;
    public VisualElement texturesBox;
    /// <summary>
    /// Every slider and segment row is kept here so Sync can refresh them all with one RefreshAll
    /// call each.
    /// </summary>
    readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();
    /// <summary>
    /// Indexed by slot 0 to 3 and filled in by BuildSlotRow; the entries stay null when fill is
    /// missing, and Sync skips null entries.
    /// </summary>
    readonly VisualElement[] slotThumbs = new VisualElement[4];
    readonly Label[] slotLabels = new Label[4];
    public Label commitSentence;
    public Button paintBtn;

    public void Build(VisualElement body)
    {
        if (body == null || color == null) return;
        // The theme may still be null after this; it is passed on to the rows and hover hooks as
        // it is.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        Label note = new Label("Colors the ground from its shape, on its own layer (Terrain Color) above Ground. Paint on a layer above it to keep hand work: a repaint overwrites this one.");
        note.AddToClassList("tint-note");
        note.style.whiteSpace = WhiteSpace.Normal;
        body.Add(note);

        // ---- What with: gradient or textures ----
        List<SegmentedControl.Option> byOptions = new List<SegmentedControl.Option>();
        byOptions.Add(new SegmentedControl.Option
        {
            value = "gradient", label = "Gradient",
            tooltip = "One gradient laid along the height (or the slope)."
        });
        byOptions.Add(new SegmentedControl.Option
        {
            value = "textures", label = "Textures",
            tooltip = "Four tiled textures: low ground, high ground, peaks and cliffs."
        });
        // Source 1 reads as "textures" and any other value as "gradient"; the setter writes 1 or
        // 0, then Sync swaps which box is visible.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Color With", byOptions,
            () => color.source == 1 ? "textures" : "gradient",
            v => { color.SetSource(v == "textures" ? 1 : 0); Sync(); },
            "Gradient colors by height or slope through a gradient; Textures fills with tiled textures by height and steepness."));

        // ---- Gradient half ----
        gradientBox = new VisualElement();
        body.Add(gradientBox);

        List<SegmentedControl.Option> mapOptions = new List<SegmentedControl.Option>();
        mapOptions.Add(new SegmentedControl.Option
        {
            value = "height", label = "Height",
            tooltip = "Lowest ground = the left end, highest = the right end."
        });
        mapOptions.Add(new SegmentedControl.Option
        {
            value = "slope", label = "Slope",
            tooltip = "Flat ground = the left end, Slope Full and steeper = the right end."
        });
        // Same mapping for colorBy: 1 is slope, anything else is height.
        segments.Add(SidebarSegmentRow.Build(gradientBox, theme, "Color By", mapOptions,
            () => color.colorBy == 1 ? "slope" : "height",
            v => { color.SetColorBy(v == "slope" ? 1 : 0); Sync(); },
            "Height spreads the gradient from the lowest point to the highest; Slope from flat to steep."));

        // This setter does not call Sync; the commit sentence does not mention Slope Full, so only
        // the slider itself needs to move.
        sliders.Add(SidebarSliderRow.Build(gradientBox, "Slope Full", 5f, 89f,
            () => color.slopeFull,
            v => color.SetSlopeFull(v),
            v => Mathf.RoundToInt(v) + " deg",
            "Color By Slope only: ground this steep and steeper takes the right end of the gradient."));

        if (gradientList == null)
            gradientList = gameObject.AddComponent<TerrainBuilderGradientList>();
        // Built inside gradientBox, so it hides along with the rest of the Gradient half.
        gradientList.Build(gradientBox, color, this, theme);

        // ---- Textures half ----
        texturesBox = new VisualElement();
        body.Add(texturesBox);

        if (fill != null)
        {
            // One row per slot, built in slot order 0 to 3.
            for (int slot = 0; slot < 4; slot++)
                BuildSlotRow(texturesBox, slot);

            // Fractions of the height range from 0 to 1, shown as percentages.
            sliders.Add(SidebarSliderRow.Build(texturesBox, "High Starts", 0f, 1f,
                () => fill.highStart,
                v => { fill.highStart = v; FillChanged(); },
                v => Mathf.RoundToInt(v * 100f) + "%",
                "How far up the height range High Ground takes over from Low Ground. 0% = all High Ground."));
            sliders.Add(SidebarSliderRow.Build(texturesBox, "Peaks Start", 0f, 1f,
                () => fill.peakStart,
                v => { fill.peakStart = v; FillChanged(); },
                v => v >= 0.999f ? "Off" : Mathf.RoundToInt(v * 100f) + "%",
                "How far up the height range Peaks take over. 100% = no peaks."));
            sliders.Add(SidebarSliderRow.Build(texturesBox, "Cliff Angle", 5f, 90f,
                () => fill.cliffAngle,
                v => { fill.cliffAngle = v; FillChanged(); },
                v => v >= 89.5f ? "Off" : Mathf.RoundToInt(v) + " deg",
                "Ground steeper than this gets the Cliffs texture, over everything else. 90 = no cliffs."));
            sliders.Add(SidebarSliderRow.Build(texturesBox, "Blend", 0.005f, 0.3f,
                () => fill.blend,
                v => { fill.blend = v; FillChanged(); },
                v => Mathf.RoundToInt(v * 100f) + "%",
                "How wide each change-over is. Low = crisp lines between the textures; high = long soft fades."));
            sliders.Add(SidebarSliderRow.Build(texturesBox, "Breakup", 0f, 1f,
                () => fill.breakup,
                v => { fill.breakup = v; FillChanged(); },
                v => Mathf.RoundToInt(v * 100f) + "%",
                "Wobbles the change-over lines with noise so they do not trace the contours like a map."));
            sliders.Add(SidebarSliderRow.Build(texturesBox, "Tiles Across", 1f, 64f,
                () => fill.tilesAcross,
                v => { fill.tilesAcross = Mathf.Round(v); FillChanged(); },
                v => Mathf.RoundToInt(v).ToString(),
                "How many times each texture repeats across the terrain's width. More = smaller grass, pebbles, rock."));
        }

        // ---- Commit: sentence, then the paint button ----
        VisualElement commitRow = new VisualElement();
        commitRow.style.flexDirection = FlexDirection.Row;
        commitRow.style.alignItems = Align.Center;
        commitRow.style.marginTop = 10f;
        commitRow.style.paddingTop = 6f;
        commitRow.style.paddingBottom = 6f;
        commitRow.style.paddingLeft = 6f;
        commitRow.style.paddingRight = 6f;
        commitRow.style.backgroundColor = new Color(1f, 1f, 1f, 0.04f);
        commitRow.style.borderTopWidth = 1f;
        commitRow.style.borderTopColor = new Color(1f, 1f, 1f, 0.10f);

        commitSentence = new Label("");
        commitSentence.AddToClassList("tint-note");
        commitSentence.style.whiteSpace = WhiteSpace.Normal;
        commitSentence.style.flexGrow = 1f;
        commitSentence.style.flexShrink = 1f;
        commitSentence.style.marginRight = 8f;
        commitRow.Add(commitSentence);

        paintBtn = new Button();
        paintBtn.text = "Paint Color";
        paintBtn.tooltip = "Write the Terrain Color layer now. Press it again after you reshape the ground.";
        paintBtn.AddToClassList("tbtn");
        paintBtn.style.height = 28f;
        paintBtn.style.flexShrink = 0f;
        // Sync runs after Paint so the sentence can switch from "Makes a" to "Overwrites the" once
        // a color layer exists.
        paintBtn.clicked += () => { color.Paint(); Sync(); };
        AccentHoverButton.AttachAll(theme, paintBtn);
        commitRow.Add(paintBtn);
        body.Add(commitRow);

        // The first Sync hides the half that is not selected and fills the slot labels, thumbnails
        // and sentence.
        Sync();
    }

    // A change to one of the four-texture numbers: save the whole set, tell the editor to paint.
    void FillChanged()
    {
        // Each step is skipped on its own when its component is null.
        if (fill != null) fill.SaveOptions();
        if (color != null) color.RequestRepaint();
    }

    void BuildSlotRow(VisualElement parent, int slot)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 6f;

        VisualElement thumb = new VisualElement();
        thumb.style.width = 40f;
        thumb.style.height = 40f;
        thumb.style.flexShrink = 0f;
        thumb.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        thumb.style.borderTopWidth = 1f;
        thumb.style.borderRightWidth = 1f;
        thumb.style.borderBottomWidth = 1f;
        thumb.style.borderLeftWidth = 1f;
        Color edge = new Color(1f, 1f, 1f, 0.18f);
        thumb.style.borderTopColor = edge;
        thumb.style.borderRightColor = edge;
        thumb.style.borderBottomColor = edge;
        thumb.style.borderLeftColor = edge;
        row.Add(thumb);
        // Kept so Sync can set this element's background to the slot's preview texture.
        slotThumbs[slot] = thumb;

        VisualElement texts = new VisualElement();
        texts.style.flexDirection = FlexDirection.Column;
        texts.style.flexGrow = 1f;
        texts.style.flexShrink = 1f;
        texts.style.marginLeft = 8f;
        row.Add(texts);

        // Reads fill without a check; Build only calls this when fill is not null.
        Label title = new Label(fill.slotNames[slot]);
        title.AddToClassList("slider-label");
        texts.Add(title);

        Label sub = new Label("");
        sub.AddToClassList("tint-note");
        // Long slot labels stay on one line and end in an ellipsis instead of wrapping.
        sub.style.overflow = Overflow.Hidden;
        sub.style.textOverflow = TextOverflow.Ellipsis;
        sub.style.whiteSpace = WhiteSpace.NoWrap;
        texts.Add(sub);
        slotLabels[slot] = sub;

        VisualElement buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.marginTop = 2f;
        texts.Add(buttons);

        // The button lambdas use this copy of the slot index.
        int s = slot;
        buttons.Add(SmallButton("Load...", "Pick an image file for " + fill.slotNames[slot] +
            ". A seamless (tileable) image repeats with no seams.", () => LoadSlot(s)));
        buttons.Add(SmallButton("Picked", "Use the texture picked in the Textures window (this session; it goes back to Built In next launch).",
            () => UsePicked(s)));
        // Built In resets the slot, then saves and repaints through FillChanged and refreshes the
        // row through Sync.
        buttons.Add(SmallButton("Built In", "Back to the built-in " + TerrainBuilderDefaultTiles.SlotDefaultName(slot) + " tile.",
            () => { fill.SetSlotDefault(s); FillChanged(); Sync(); }));

        parent.Add(row);
    }

    // ---- Loading a slot ----

    void LoadSlot(int slot)
    {
        ExtensionFilter[] filters = ImageFileExtensions.Filters("Texture Images");
        // Only the first returned path is used; an empty list does nothing.
        FilePicker.Open("Choose a Texture for " + fill.slotNames[slot],
            FolderRouter.Start(FolderPurpose.ImportTexture), filters, false,
            paths => { if (paths.Count > 0) LoadSlotFile(slot, paths[0]); });
    }

    /// <summary>
    /// Public entry that takes a path directly, skipping the picker.
    /// </summary>
    public void LoadSlotFile(int slot, string path)
    {
        if (fill == null || string.IsNullOrEmpty(path)) return;
        // The folder is recorded before the read, so it is remembered even if the file then fails
        // to load.
        FolderRouter.RecordUse(FolderPurpose.ImportTexture, path);
        // On failure the message reports fill.lastProblem, and nothing is saved or repainted.
        if (!fill.SetSlotFile(slot, path))
        {
            Say("Terrain: could not read " + Path.GetFileName(path) + " (" + fill.lastProblem + ").");
            return;
        }
        // The hint to press Paint Color is added only while no color layer exists yet.
        Say("Terrain: " + fill.slotNames[slot] + " = " + Path.GetFileName(path) + "." +
            (color != null && color.HasColorLayer() ? "" : " Press Paint Color to fill the terrain."));
        FillChanged();
        Sync();
    }

    void UsePicked(int slot)
    {
        if (textureLibrary == null) textureLibrary = FindObjectOfType<TextureLibraryManager>(true);
        // Falls back to -1 when there is no library, so the range check below rejects it.
        int idx = textureLibrary != null ? textureLibrary.currentTextureIndex : -1;
        // Rejects a missing library, an index out of range and an empty entry in the texture list.
        if (textureLibrary == null || idx < 0 || idx >= textureLibrary.textures.Count || textureLibrary.textures[idx] == null)
        {
            Say("Terrain: no texture is picked in the Textures window. Pick one there (Brush > Textures), then press Picked.");
            return;
        }
        Texture2D tex = textureLibrary.textures[idx];
        // Uses fill without a check; this is only reached from slot buttons, which exist only when
        // fill is not null.
        fill.SetSlotTexture(slot, tex, tex.name);
        Say("Terrain: " + fill.slotNames[slot] + " = " + tex.name + " (from the Textures window)." +
            (color != null && color.HasColorLayer() ? "" : " Press Paint Color to fill the terrain."));
        FillChanged();
        Sync();
    }

    // ---- Refresh ----

    public void Sync()
    {
        if (color == null) return;
        SidebarSliderRow.RefreshAll(sliders);
        SidebarSegmentRow.RefreshAll(segments);

        // Textures mode only counts when fill exists; otherwise the Gradient half stays visible.
        bool textures = color.source == 1 && fill != null;
        if (gradientBox != null) gradientBox.style.display = textures ? DisplayStyle.None : DisplayStyle.Flex;
        if (texturesBox != null) texturesBox.style.display = textures ? DisplayStyle.Flex : DisplayStyle.None;

        if (gradientList != null) gradientList.Sync();

        if (fill != null)
        {
            for (int i = 0; i < 4; i++)
            {
                if (slotLabels[i] != null) slotLabels[i].text = fill.slotLabel[i];
                if (slotThumbs[i] != null)
                {
                    // A null preview clears the thumbnail instead of leaving the previous image.
                    Texture2D p = fill.Preview(i);
                    slotThumbs[i].style.backgroundImage = p != null
                        ? new StyleBackground(p) : new StyleBackground(StyleKeyword.None);
                }
            }
        }

        if (commitSentence != null)
        {
            // The opening words depend only on whether the layer already exists, not on which
            // source is active.
            string target = color.HasColorLayer() ? "Overwrites the " : "Makes a ";
            string what;
            if (textures)
            {
                // Low and high ground are always counted, and peaks and cliffs only when they are
                // not off. For example, peakStart 0.7 with cliffAngle 90 gives 2 + 1 + 0 = 3 tiled
                // textures.
                int used = 2 + (fill.peakStart < 0.999f ? 1 : 0) + (fill.cliffAngle < 89.5f ? 1 : 0);
                what = used + " tiled textures, " + Mathf.RoundToInt(fill.tilesAcross) + " repeats across.";
            }
            else
            {
                // An empty gradient name is reported as "black to white".
                string name = string.IsNullOrEmpty(color.gradientName) ? "black to white" : color.gradientName;
                what = "the " + name + " gradient by " + (color.colorBy == 1 ? "slope." : "height.");
            }
            // The result reads like "Overwrites the <layer> layer: 3 tiled textures, 8 repeats
            // across."
            commitSentence.text = target + color.layerName + " layer: " + what;
        }
    }

    /// <summary>
    /// Public helper that styles a button as on or off. On adds the accent class, accent text and
    /// 1-pixel accent borders. Off clears the inline border and color values back to Null so the
    /// stylesheet applies again, but sets the text color to white.
    /// </summary>
    public void SetSwitch(Button b, bool on)
    {
        if (b == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Without a theme a fixed fallback color is used, and the border color is left unset.
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        if (on)
        {
            b.AddToClassList("accent-vivid-fg");
            b.style.color = accent;
            b.style.borderTopWidth = 1f;
            b.style.borderRightWidth = 1f;
            b.style.borderBottomWidth = 1f;
            b.style.borderLeftWidth = 1f;
            // Only the theme sets the border color, so the borders keep their stylesheet color
            // when there is no theme.
            if (theme != null) theme.SetBorderColor(b, accent);
        }
        else
        {
            b.RemoveFromClassList("accent-vivid-fg");
            b.style.color = Color.white;
            b.style.borderTopWidth = StyleKeyword.Null;
            b.style.borderRightWidth = StyleKeyword.Null;
            b.style.borderBottomWidth = StyleKeyword.Null;
            b.style.borderLeftWidth = StyleKeyword.Null;
            b.style.borderTopColor = StyleKeyword.Null;
            b.style.borderRightColor = StyleKeyword.Null;
            b.style.borderBottomColor = StyleKeyword.Null;
            b.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    /// <summary>
    /// Small button used in the slot rows, with a fixed height, spacing and the same accent hover
    /// as the Paint button.
    /// </summary>
    Button SmallButton(string text, string tooltip, Action onClick)
    {
        Button b = new Button();
        b.text = text;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.style.height = 22f;
        b.style.marginRight = 4f;
        b.style.paddingLeft = 6f;
        b.style.paddingRight = 6f;
        b.clicked += onClick;
        AccentHoverButton.AttachAll(theme, b);
        return b;
    }

    /// <summary>
    /// Messages go to the tool and are dropped when no tool is assigned.
    /// </summary>
    void Say(string msg) { if (tool != null) tool.Say(msg); }
}
