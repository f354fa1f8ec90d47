using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Height-to-Model bottom bar. The whole workflow on one strip, left to right:
///
///   [Figure] Choose Photo...  Height [slider]  Build  PhotoPBR...  Save Face  More...
///
///   - Choose Photo   the photo this turns into a surface; its thumbnail and name sit
///                    in front of the button
///   - Height         how tall the relief stands - live; the shared height pill on the
///                    bottom bar is the same value
///   - Build          build the mesh from the photo
///   - PhotoPBR...    PBR material from this photo
///   - Save Face      save just the visible distorted surface with the photo's own UV map
///   - More...        the second sidebar: Paste, Rotate, Resolution, Invert, the depth
///                    model download, Auto PhotoPBR, Cut Stretched Triangles, Save Solid
///
/// The bar keeps the one decision (how tall) and the actions; everything else is in
/// More...
///
/// It is added to the central tool settings host and reuses the PopupChipBar chip
/// machinery for its slider.
/// </summary>
public class PhotoMeshOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public PhotoMeshSettingsPanel controller;
    public PhotoMeshOptionsPanel optionsPanel;
    public PhotoMeshWindowController photoMeshWindow;
    public PhotoMeshTool tool;

    VisualElement barRoot;
    PopupChipBar chipBar;
    Button moreBtn;
    Button faceBtn;
    Button generateBtn;
    VisualElement thumb;
    Label nameLabel;
    bool visible;
    bool lastOpen;
    int lastVersion = -1;

    /// <summary>
    /// Shows or hides the bar. The bar is built lazily on the first show, so while it has never
    /// been shown barRoot stays null and a hide only closes the popup. A show always ends with a
    /// full resync, so the bar never displays values left over from before it was hidden.
    /// </summary>
    public void SetVisible(bool on)
    {
        visible = on;
        if (on)
        {
            // EnsureBar can return without building when the UIDocument or its root is missing.
            // The null check on barRoot below covers that case, and a later show tries again.
            EnsureBar();
        }
        if (barRoot != null)
        {
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (!on)
        {
            // Drop the fly-out with the bar so a popup cannot outlive the tool that
            // opened it.
            if (chipBar != null)
            {
                chipBar.ClosePopup();
            }
            return;
        }
        SyncFromController();
    }

    /// <summary>
    /// Refresh everything the bar displays: the chips' theme and values, and the photo
    /// state. Called when the bar is shown.
    /// </summary>
    public void SyncFromController()
    {
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }
        SyncPhoto();
    }

    void SyncPhoto()
    {
        // The version is recorded only after both references exist. If photoMeshWindow is missing,
        // lastVersion stays -1, and Update never compares against it because it checks
        // photoMeshWindow first.
        if (barRoot == null || photoMeshWindow == null) return;

        // The version is stored before reading the photo. A change that lands during the read then
        // bumps the version past the stored one, and the next Update resyncs.
        lastVersion = photoMeshWindow.stateVersion;

        Texture2D photo = photoMeshWindow.LoadedPhoto();
        if (thumb != null)
        {
            if (photo != null) thumb.style.backgroundImage = new StyleBackground(photo);
            else thumb.style.backgroundImage = StyleKeyword.None;
        }
        if (nameLabel != null)
        {
            // The label shows the texture's own name, while the tooltip carries PhotoName(). The
            // label is cut off with an ellipsis at 120 px, so the two can differ.
            nameLabel.text = photo != null ? photo.name : "No photo";
            nameLabel.tooltip = photoMeshWindow.PhotoName();
        }
        if (generateBtn != null)
        {
            generateBtn.SetEnabled(photoMeshWindow.CanGenerate());
            string go = photoMeshWindow.BuildButtonText();
            // The text is written only when it differs, so an unchanged label is not reassigned.
            if (generateBtn.text != go) generateBtn.text = go;
            generateBtn.tooltip = photoMeshWindow.StatusText()
                + " Resolution, invert and the depth model are in More...";
        }
    }

    void Update()
    {
        // While hidden, nothing is polled. Changes that happen in that time are picked up by the
        // SyncFromController call that SetVisible makes on show.
        if (!visible) return;

        if (chipBar != null && barRoot != null) chipBar.Tick(barRoot);

        // Track the More... panel's open state; the button keeps its plain look.
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        if (open != lastOpen)
        {
            lastOpen = open;
            // This always passes false. The open state is tracked only to reset the button's look
            // on each change, never to accent-fill it.
            SyncToggle(moreBtn, false);
        }

        // Save Face is only offered while a generated model is up to export.
        if (faceBtn != null && controller != null)
        {
            bool canFace = controller.CanSaveFace();
            // Comparing against enabledSelf first means SetEnabled runs only when the value
            // actually flips, not on every frame.
            if (faceBtn.enabledSelf != canFace) faceBtn.SetEnabled(canFace);
        }

        // The photo state can change from outside this bar: resync only on change.
        if (photoMeshWindow != null && photoMeshWindow.stateVersion != lastVersion)
        {
            SyncPhoto();
        }
        // The build button's text is checked every frame apart from the version check. A label
        // change that does not bump stateVersion still shows up here.
        if (photoMeshWindow != null && generateBtn != null
            && generateBtn.text != photoMeshWindow.BuildButtonText())
        {
            generateBtn.text = photoMeshWindow.BuildButtonText();
        }
    }

    // ------------------------------------------------------------------ build

    void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The true argument includes inactive objects in the search, so a theme controller that is
        // disabled at build time is still found.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;

        // The bar prefers the central tool settings host. Failing that, it falls back through the
        // viewport overlay and then the app element, and finally to the document root, so it is
        // always attached somewhere.
        VisualElement host = root.Q("central-tool-settings");
        if (host == null)
        {
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        }

        barRoot = new VisualElement();
        barRoot.name = "photomesh-options";
        // The row spans the host but ignores picks itself. Clicks on the empty space around the
        // centred panel reach whatever lies underneath.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement panel = MakePanel(0.92f);
        panel.style.height = 48f;

        // ------------------------------------------------------------ photo

        thumb = new VisualElement();
        thumb.AddToClassList("stamp-thumb");
        thumb.pickingMode = PickingMode.Ignore;
        thumb.style.width = 34f;
        thumb.style.height = 34f;
        thumb.style.marginRight = 6f;
        panel.Add(thumb);

        nameLabel = new Label("No photo");
        nameLabel.pickingMode = PickingMode.Ignore;
        nameLabel.style.fontSize = 11f;
        nameLabel.style.maxWidth = 120f;
        nameLabel.style.overflow = Overflow.Hidden;
        nameLabel.style.textOverflow = TextOverflow.Ellipsis;
        nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
        nameLabel.style.marginRight = 8f;
        nameLabel.style.color = new Color(1f, 1f, 1f, 0.75f);
        panel.Add(nameLabel);

        Button choose = MakeButton("Choose Photo...", "Pick the photograph that becomes the mesh: its height map turns into a real displaced surface. Paste, Rotate, Resolution and Invert are in More...");
        choose.clicked += () =>
        {
            if (photoMeshWindow != null) photoMeshWindow.ChoosePhoto();
            SyncPhoto();
        };
        panel.Add(choose);

        panel.Add(MakeDivider());

        // ------------------------------------------------------------ height

        // A compact chip with a value bar at the bottom instead of digits. The pill on
        // the bottom bar is the same value.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 120f;     // compact in the lower strip
        chipBar.useValueBar = true;   // value bar at the bottom instead of digits
        chipBar.compactChip = true;   // no top value line, title+thumb closer
        VisualElement hChip = chipBar.BuildChip("Height", 0f, 1f,
            () => controller != null ? controller.height : 0.35f,
            v => { if (controller != null) controller.SetHeight(v); },
            v => v.ToString("0.00"),
            "Height: how tall the relief stands. Live - nothing is rebuilt and the paint stays put. The pill on the bottom bar is the same value.");
        // Drags snap to hundredths, which matches the two decimals the formatter shows.
        chipBar.SetChipSnapStep(hChip, 0.01f);
        panel.Add(hChip);

        panel.Add(MakeDivider());

        // ------------------------------------------------------------ actions

        generateBtn = MakeButton("Build", "Build the mesh from the photo. It REPLACES the current model - save first.");
        generateBtn.AddToClassList("btn-green");
        generateBtn.clicked += () =>
        {
            if (photoMeshWindow != null) photoMeshWindow.GenerateNow();
            SyncPhoto();
        };
        panel.Add(generateBtn);

        Button mat = MakeButton("PhotoPBR...", "Turn this photo into color, normal, roughness, metallic, AO and height on the mesh. Auto (repeat it on every new photo) is in More...");
        mat.clicked += () => { if (controller != null) controller.OpenPhotoMaterial(); };
        panel.Add(mat);

        faceBtn = MakeButton("Save Face", "Save just the distorted surface you can see, with the photo's own UV map. Nothing on screen changes. Save Solid (a closed block) is in More...");
        faceBtn.clicked += () => { if (controller != null) controller.SaveFace(); };
        panel.Add(faceBtn);

        moreBtn = MakeButton("More...", "Everything else, in the right sidebar: Paste and Rotate, Resolution, Invert, the depth model download, Auto PhotoPBR, Cut Stretched Triangles, Save Solid and the folder arrows.");
        moreBtn.clicked += () =>
        {
            if (tool != null) tool.OpenMore();
            else if (optionsPanel != null) optionsPanel.Open();
        };
        panel.Add(moreBtn);

        // The popup is prepared before the bar is attached, so the first chip interaction finds it
        // ready.
        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        // The bar is built hidden. SetVisible, which called this method, sets the real display
        // state right after this returns.
        barRoot.style.display = DisplayStyle.None;
        // This is the first fill of the thumbnail, name and build button state.
        SyncPhoto();
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>Accent-fills a button when on, restores its plain look when off.</summary>
    void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // The theme is looked up again here because the bar's build may have run before any
        // UIThemeController existed.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            if (theme != null)
            {
                b.style.backgroundColor = theme.GetAccentFill();
                b.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            b.RemoveFromClassList("accent-fill");
            b.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null removes the inline colours, so the stylesheet's classes apply
            // again. Without this, the theme colours written when the button was on would stay.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    // ------------------------------------------------------------------ theme

    /// <summary>
    /// Follow a LIGHT or DARK theme switch. Chips repaint themselves; the More...
    /// button is reset to its plain look so it does not keep the old theme's colours.
    /// </summary>
    public void RefreshTheme()
    {
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }
        SyncToggle(moreBtn, false);
    }

    static VisualElement MakePanel(float alpha)
    {
        VisualElement p = new VisualElement();
        IStyle s = p.style;
        s.flexDirection = FlexDirection.Row;
        s.alignItems = Align.Center;
        s.paddingLeft = 8f; s.paddingRight = 8f;
        s.paddingTop = 5f; s.paddingBottom = 5f;
        s.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        s.borderTopLeftRadius = 10f; s.borderTopRightRadius = 10f;
        s.borderBottomLeftRadius = 10f; s.borderBottomRightRadius = 10f;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        s.borderTopWidth = 1f; s.borderBottomWidth = 1f;
        s.borderLeftWidth = 1f; s.borderRightWidth = 1f;
        s.borderTopColor = border; s.borderBottomColor = border;
        s.borderLeftColor = border; s.borderRightColor = border;
        return p;
    }

    static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");        // the shared toolbar-button style
        b.AddToClassList("tbtn-edged");
        IStyle s = b.style;
        s.height = 28f;
        s.marginLeft = 0f; s.marginRight = 6f; s.marginTop = 0f; s.marginBottom = 0f;
        return b;
    }

    static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                width = 1f,
                height = 22f,
                marginLeft = 8f,
                marginRight = 8f,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f)
            }
        };
    }

    void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        // Detaching the bar from its parent keeps a destroyed component's elements out of the
        // shared host. A bar that was never built, or is already detached, is skipped.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
