/*
 * Builds and drives a floating UI Toolkit window over a ModularPbrFactoryController, laid out once
 * in Setup and then redrawn from the controller's state. Each button calls one controller method
 * that returns a status message and hands that message to Act, which redraws everything and then
 * shows the message in the footer. Refresh finds each slot's row widgets by the slot's tag in
 * three dictionaries that BuildSlotRow fills, so only tags listed in the controller's Tags get a
 * visible row. Dragging the header moves the window and dragging the corner grip resizes it; both
 * change posX/posY/width/height, and ApplyLayout writes those to the root's inline style. Until
 * Setup has run, root is null and Show, Refresh and ApplyLayout do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.ModularPbrFactory
{
    /// One PBR material set (Color, Normal, Roughness, AO, Height, Metallic -
    /// any of them) to a .mpbr pack: the set on the left, the preview and the
    /// pack details on the right.
    public class ModularPbrFactoryWindow : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Setup before Build runs, because BuildLeft reads controller.bumpStrength and
        /// controller.colorAsJpeg while it creates the widgets.
        /// </summary>
        public ModularPbrFactoryController controller;
        /// <summary>
        /// The element that root is added to; its resolved size also decides the first size and
        /// position in Setup.
        /// </summary>
        public VisualElement host;
        /// <summary>
        /// If this is not assigned, it is looked up in the scene, inactive objects included, before
        /// the first widget is made. It is then passed to every button and segmented control.
        /// </summary>
        public UIThemeController theme;

        /// <summary>
        /// Starting size, which Setup only lowers so the window fits inside the host with a 10 px
        /// margin on each side.
        /// </summary>
        public float width = 910f, height = 690f;
        /// <summary>
        /// Top-left corner relative to the host, written to style.left and style.top by
        /// ApplyLayout.
        /// </summary>
        public float posX, posY;
        /// <summary>
        /// Only OnResizeMove applies these limits. Setup can go below them: a host 600 wide gives
        /// width min(910, 580) = 580.
        /// </summary>
        public float minWidth = 700f, minHeight = 520f;
        /// <summary>
        /// Read once, in Build; changing it later does not resize a pane that already exists.
        /// </summary>
        public float leftPaneWidth = 500f;
        /// <summary>
        /// Written by Show and HideVisual; nothing else in this class reads it.
        /// </summary>
        public bool hidden;

        /// the slot rows, per tag: their thumbnail, file label and Clear button
        readonly Dictionary<string, Image> thumbs = new Dictionary<string, Image>();
        readonly Dictionary<string, Label> fileLabels = new Dictionary<string, Label>();
        readonly Dictionary<string, Button> clearButtons = new Dictionary<string, Button>();

        /// <summary>
        /// The window's outer element. It stays null until Build runs, and every public method that
        /// touches the layout checks it first.
        /// </summary>
        public VisualElement root;
        public VisualElement header;
        public Label statusLabel;
        public VisualElement resizeGrip;

        public Label sourceLabel;
        public Image previewImage;
        public Label previewCaption;
        /// <summary>
        /// previewSeg shows whether the controller has a preview file (Image) or uses the sphere.
        /// colorSeg chooses how the Color map is stored.
        /// </summary>
        public SegmentedControl previewSeg, colorSeg;
        /// <summary>
        /// Each change typed here is written straight into the controller. Refresh sets these
        /// without notifying, so a redraw does not write the same values back.
        /// </summary>
        public TextField nameField, authorField, licenseField, originField;

        /// how strong the made Normal map is: the slider, and its readout
        public Slider bumpSlider;
        public Label bumpValue;

        /// <summary>
        /// Drag state, set on pointer down and cleared on pointer up. While it is false, move
        /// events are ignored.
        /// </summary>
        bool moving, resizing;
        /// <summary>
        /// Pointer position at the press. Moving and resizing share it because each drag captures
        /// the pointer on its own element.
        /// </summary>
        Vector2 grabStartPanel;
        /// <summary>
        /// Position and size at the press. Every move is applied as an offset from these saved
        /// values, not added step by step, so repeated move events never add up error.
        /// </summary>
        float grabStartX, grabStartY, grabStartW, grabStartH;

        public void Setup(ModularPbrFactoryController owner, VisualElement hostElement)
        {
            controller = owner;
            host = hostElement;
            // The host's size can still be zero or NaN before its first layout pass; 1000 x 700 is used
            // then, so the window does not get a size of zero or less.
            float aw = host.resolvedStyle.width;
            if (float.IsNaN(aw) || aw < 1f) aw = 1000f;
            float ah = host.resolvedStyle.height;
            if (float.IsNaN(ah) || ah < 1f) ah = 700f;
            // The host size minus 20 leaves a 10 px margin. With a host of 800 x 600, width =
            // min(910, 780) = 780 and height = min(690, 580) = 580.
            width = Mathf.Min(width, aw - 20f);
            height = Mathf.Min(height, ah - 20f);
            // Centres the window across the host. The 0.35 factor places it above the vertical
            // middle, and neither coordinate goes under 10: with the fallback 1000 x 700, height
            // 680 gives (700 - 680) * 0.35 = 7, so posY becomes 10.
            posX = Mathf.Max(10f, (aw - width) * 0.5f);
            posY = Mathf.Max(10f, (ah - height) * 0.35f);
            // Build creates root, and ApplyLayout positions it before it joins the host, so it
            // never appears at a default place. Refresh then fills the new widgets from the
            // controller.
            Build();
            ApplyLayout();
            host.Add(root);
            root.BringToFront();
            Refresh();
            Status("Load a PBR set: pick any one of its maps (Rock_BaseColor.png ...) and the rest beside it come too.");
        }

        /// <summary>
        /// Makes the window visible again, puts it on top, and redraws it, since the controller may
        /// have changed while it was hidden.
        /// </summary>
        public void Show()
        {
            hidden = false;
            if (root != null)
            {
                root.style.display = DisplayStyle.Flex;
                root.BringToFront();
            }
            Refresh();
        }

        /// <summary>
        /// Only hides the element; the widgets and their contents stay, so Show can bring them back
        /// as they were.
        /// </summary>
        public void HideVisual()
        {
            hidden = true;
            if (root != null) root.style.display = DisplayStyle.None;
        }

        void Build()
        {
            // The theme is looked up before any widget is made, because MakeButton and both
            // SegmentedControls take it.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            root = new VisualElement();
            root.name = "mpbrfactory-window";
            root.style.position = Position.Absolute;
            root.style.backgroundColor = TfWidgets.Panel;
            TfWidgets.Round(root, 10f);
            TfWidgets.SetBorder(root, 1f, TfWidgets.LineStrong);
            // Children are clipped to the root's box, so nothing inside draws past its edges.
            root.style.overflow = Overflow.Hidden;

            header = new VisualElement();
            WindowTitleBar.StyleHeader(header);
            // These three callbacks let the title bar drag the window; OnHeaderDown skips presses
            // on buttons, so the close button still works.
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
            root.Add(header);
            // The close button asks the controller to hide the window instead of hiding it
            // directly. It does nothing when no controller is set.
            header.Add(WindowTitleBar.CreateCloseButton(new Action(() => { if (controller != null) controller.HideWindow(); }), "Close the Material Maker"));
            header.Add(WindowTitleBar.CreateTitle("Material Maker"));

            VisualElement body = new VisualElement();
            body.style.flexDirection = FlexDirection.Row;
            body.style.flexGrow = 1f;
            // A zero minimum height lets the body shrink below its content, so the left pane
            // scrolls instead of pushing the footer out of the window.
            body.style.minHeight = 0f;
            root.Add(body);

            ScrollView leftScroll = new ScrollView(ScrollViewMode.Vertical);
            leftScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            leftScroll.style.width = leftPaneWidth;
            // The left pane keeps leftPaneWidth; the right pane's flexGrow gives it all the width
            // that is left.
            leftScroll.style.flexShrink = 0f;
            leftScroll.style.backgroundColor = TfWidgets.Panel2;
            leftScroll.style.paddingLeft = 12f;
            leftScroll.style.paddingRight = 12f;
            leftScroll.style.paddingBottom = 10f;
            body.Add(leftScroll);
            BuildLeft(leftScroll);

            VisualElement right = new VisualElement();
            right.style.flexGrow = 1f;
            right.style.paddingLeft = 12f;
            right.style.paddingRight = 12f;
            right.style.paddingTop = 8f;
            right.style.paddingBottom = 8f;
            body.Add(right);
            BuildRight(right);

            VisualElement footerRow = new VisualElement();
            footerRow.style.flexDirection = FlexDirection.Row;
            footerRow.style.alignItems = Align.Center;
            footerRow.style.marginLeft = 12f;
            // The wider right margin keeps the status text clear of the 16 px resize grip, which
            // sits over this corner.
            footerRow.style.marginRight = 22f;
            footerRow.style.marginBottom = 4f;
            footerRow.style.minHeight = 22f;
            footerRow.style.borderTopWidth = 1f;
            footerRow.style.borderTopColor = TfWidgets.Line;
            root.Add(footerRow);
            statusLabel = new Label("");
            statusLabel.style.color = TfWidgets.TextDim;
            statusLabel.style.fontSize = 11f;
            statusLabel.style.flexGrow = 1f;
            statusLabel.style.flexShrink = 1f;
            statusLabel.style.whiteSpace = WhiteSpace.Normal;
            footerRow.Add(statusLabel);

            // The grip is positioned absolutely and added last, so it is drawn above the footer in
            // the bottom-right corner.
            resizeGrip = new VisualElement();
            resizeGrip.style.position = Position.Absolute;
            resizeGrip.style.width = 16f;
            resizeGrip.style.height = 16f;
            resizeGrip.style.right = 0f;
            resizeGrip.style.bottom = 0f;
            resizeGrip.style.backgroundColor = TfWidgets.LineStrong;
            resizeGrip.RegisterCallback<PointerDownEvent>(OnResizeDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnResizeMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnResizeUp);
            root.Add(resizeGrip);
        }

        void BuildLeft(VisualElement page)
        {
            page.Add(TfWidgets.SectionLabel("Source"));
            VisualElement loadRow = TfWidgets.Row();
            // The controller's method runs at the click, and the message it returns goes to Act,
            // which redraws and shows it; every button here follows this pattern.
            Button loadImage = MakeButton("Load an Image or Set...", () => Act(controller.PickSet()));
            loadImage.tooltip = "Pick any one map of a set (Rock_BaseColor.png, Rock_Normal.png ...) and every map beside it with the same name joins. A plain picture becomes the Color map - then Make Missing Maps builds the rest from it.";
            loadRow.Add(loadImage);
            Button loadFolder = MakeButton("Load a Folder...", () => Act(controller.PickFolder()));
            loadFolder.tooltip = "A folder holding one PBR set. material.txt (title= author= origin= license=) and preview.png in it are used too.";
            loadRow.Add(loadFolder);
            page.Add(loadRow);
            sourceLabel = DimLabel("");
            page.Add(sourceLabel);

            page.Add(TfWidgets.SectionLabel("Maps"));
            VisualElement fillRow = TfWidgets.Row();
            Button fill = MakeButton("Make Missing Maps", () => Act(controller.MakeMissing()));
            fill.tooltip = "Builds every EMPTY Normal / Rough / AO / Height / Metal map from the Color map, with the PhotoPBR engine. Maps the set already has are kept. A Height the set has drives the made Normal and AO.";
            fillRow.Add(fill);
            page.Add(fillRow);

            // how strong the made Normal map is: the slider and its readout
            VisualElement bumpRow = TfWidgets.Row();
            bumpRow.style.marginTop = 4f;
            bumpRow.tooltip = "How strong the made Normal map is (1 = the PhotoPBR default). Let go of the bar and a made Normal is re-made at once. A Normal that came with the set is never touched.";
            Label bumpLabel = new Label("Bump");
            bumpLabel.style.color = TfWidgets.TextMid;
            bumpLabel.style.fontSize = 11f;
            bumpLabel.style.width = 70f;
            bumpLabel.style.flexShrink = 0f;
            bumpRow.Add(bumpLabel);
            // The strength runs from 0.25 to 5, and the last argument is the slider's page size.
            bumpSlider = new Slider(0.25f, 5f, SliderDirection.Horizontal, 0f);
            bumpSlider.style.flexGrow = 1f;
            // Setting the starting value without a notify keeps the value-changed callback from
            // firing during Build.
            bumpSlider.SetValueWithoutNotify(controller.bumpStrength);
            // While the bar moves, only the readout changes. The rebuild in SetBump waits for
            // pointer release or a key up: a drag from 1.00 to 2.50 updates the text the whole way
            // but calls SetBump(2.5) just once.
            bumpSlider.RegisterValueChangedCallback(e =>
            {
                if (bumpValue != null) bumpValue.text = e.newValue.ToString("0.00") + "x";
            });
            bumpSlider.RegisterCallback<PointerCaptureOutEvent>(e => Act(controller.SetBump(bumpSlider.value)));
            bumpSlider.RegisterCallback<KeyUpEvent>(e => Act(controller.SetBump(bumpSlider.value)));
            bumpRow.Add(bumpSlider);
            bumpValue = new Label(controller.bumpStrength.ToString("0.00") + "x");
            bumpValue.style.color = TfWidgets.Text;
            bumpValue.style.fontSize = 11f;
            bumpValue.style.width = 44f;
            bumpValue.style.unityTextAlign = TextAnchor.MiddleRight;
            bumpRow.Add(bumpValue);
            page.Add(bumpRow);

            // Tags and Labels are read with the same index, so Labels needs at least as many
            // entries as Tags. Each pair becomes one row, in array order.
            for (int i = 0; i < ModularPbrFactoryController.Tags.Length; i++)
            {
                page.Add(BuildSlotRow(ModularPbrFactoryController.Tags[i], ModularPbrFactoryController.Labels[i]));
            }

            page.Add(TfWidgets.SectionLabel("Pack details"));
            // Each lambda writes the typed text into one controller field. Refresh writes these
            // fields back into the boxes.
            nameField = AddField(page, "Name", "What the material is called inside the pack.", v => controller.setName = v);
            authorField = AddField(page, "Author", "Who made it. Kept from set to set.", v => controller.author = v);
            licenseField = AddField(page, "License", "CC0, CC-BY 4.0, your own terms ... Kept from set to set.", v => controller.license = v);
            originField = AddField(page, "Origin", "Where the material came from (a web address, a scan session ...).", v => controller.origin = v);

            page.Add(TfWidgets.SectionLabel("Color stored as"));
            colorSeg = new SegmentedControl(theme);
            // Only the controller flag and the status text change here; nothing is redrawn,
            // because no widget depends on this choice.
            colorSeg.onChange = v =>
            {
                controller.colorAsJpeg = v == "jpeg";
                Status(controller.colorAsJpeg
                    ? "Color goes in as JPEG (quality 100, no chroma averaging): much smaller, nearly invisible. Data maps stay PNG."
                    : "Color goes in as PNG (lossless), or as its own JPEG when it came as one.");
            };
            VisualElement colorRow = colorSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "png", label = "PNG", tooltip = "Lossless. A JPEG source goes in as it is." },
                new SegmentedControl.Option { value = "jpeg", label = "JPEG", tooltip = "Quality 100, no chroma averaging. Data maps are always PNG." }
            }, controller.colorAsJpeg ? "jpeg" : "png");
            colorRow.style.marginTop = 2f;
            page.Add(colorRow);

            page.Add(TfWidgets.SectionLabel("Make the pack"));
            VisualElement saveRow = TfWidgets.Row();
            Button save = MakeButton("Save .mpbr...", () => Act(controller.Save()));
            save.tooltip = "Write every filled map, the preview and the details into one .mpbr file.";
            saveRow.Add(save);
            Button batchR = MakeButton("Batch a Folder...", () => Act(controller.PickBatchFolder()));
            batchR.tooltip = "Pick a folder of set folders: each set becomes [name].mpbr in that folder. Author and License above go into every pack.";
            saveRow.Add(batchR);
            Button revealR = MakeButton("Show Saved", () => Act(controller.RevealSaved()));
            revealR.tooltip = "Open the folder of the last pack saved.";
            saveRow.Add(revealR);
            page.Add(saveRow);

            // the other route: into the user's own library, no file to find
            VisualElement stockRow = TfWidgets.Row();
            Button stockSave = MakeButton("Save to My Library", () => Act(controller.SaveToLibrary()));
            stockSave.tooltip = "Pack it and keep it in your Personal Library as a Material. It shows in the Library tab under PBR Materials; click it there to put it on the model.";
            stockRow.Add(stockSave);
            Button stockUse = MakeButton("Use on Model", () => Act(controller.UseOnModel()));
            stockUse.tooltip = "Put this material on the model now (the same as dropping an .mpbr on the window).";
            stockRow.Add(stockUse);
            page.Add(stockRow);
        }

        /// one slot: thumbnail, name, the file behind it and its buttons
        VisualElement BuildSlotRow(string tag, string label)
        {
            // Each row holds a thumbnail, a title and file column that shrinks, and fixed-width
            // buttons on the right.
            VisualElement row = TfWidgets.Row();
            row.style.marginTop = 4f;
            row.style.minHeight = 46f;
            Image thumb = new Image();
            thumb.scaleMode = ScaleMode.ScaleAndCrop;
            thumb.style.width = 42f;
            thumb.style.height = 42f;
            thumb.style.flexShrink = 0f;
            thumb.style.marginRight = 8f;
            thumb.style.backgroundColor = TfWidgets.Raised;
            TfWidgets.SetBorder(thumb, 1f, TfWidgets.Line);
            TfWidgets.Round(thumb, 4f);
            row.Add(thumb);
            // The widgets are stored under the slot's tag. If a tag came twice, the later row
            // would replace the earlier one here, and only the later row would be updated.
            thumbs[tag] = thumb;
            VisualElement textCol = new VisualElement();
            textCol.style.flexGrow = 1f;
            textCol.style.flexShrink = 1f;
            textCol.style.minWidth = 0f;
            Label title = new Label(label);
            title.style.color = TfWidgets.Text;
            title.style.fontSize = 12f;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            textCol.Add(title);
            Label file = DimLabel("none");
            file.style.overflow = Overflow.Hidden;
            file.style.textOverflow = TextOverflow.Ellipsis;
            file.style.whiteSpace = WhiteSpace.NoWrap;
            textCol.Add(file);
            fileLabels[tag] = file;
            row.Add(textCol);
            string t = tag;
            // Make: build this one map from the Color map
            if (ModularPbrMapMaker.CanMake(tag))
            {
                Button make = MakeButton("Make", () => Act(controller.MakeSlot(t)));
                make.style.flexGrow = 0f;
                make.style.width = 56f;
                make.tooltip = "Make the " + label + " map from the Color map (replaces what is in this row).";
                row.Add(make);
            }
            Button replace = MakeButton("Replace...", () => Act(controller.PickSlot(t)));
            replace.style.flexGrow = 0f;
            replace.style.width = 84f;
            replace.tooltip = "Pick the " + label + " map by hand. A packed ORM / MRA picked for Metal, Rough or AO gives just that channel.";
            row.Add(replace);
            Button clear = MakeButton("Clear", () => Act(controller.ClearSlot(t)));
            clear.style.flexGrow = 0f;
            clear.style.width = 56f;
            clear.tooltip = "Leave " + label + " out of the pack.";
            row.Add(clear);
            // Kept so Refresh can disable Clear while the slot is empty.
            clearButtons[tag] = clear;
            return row;
        }

        void BuildRight(VisualElement parent)
        {
            // This local row belongs to the preview pane. It is not the window's title bar held in
            // the header field.
            VisualElement header = TfWidgets.Row();
            header.style.marginBottom = 6f;
            Label headerLabel = new Label("Preview (goes in the pack)");
            headerLabel.style.color = TfWidgets.TextMid;
            headerLabel.style.flexGrow = 1f;
            header.Add(headerLabel);
            previewSeg = new SegmentedControl(theme);
            previewSeg.onChange = v =>
            {
                // Picking Image opens the controller's picker right away. If it returns an empty
                // message and the controller still has no preview file, the control goes back to
                // Sphere.
                if (v == "image")
                {
                    string got = controller.PickPreviewImage();
                    if (got.Length == 0 && controller.previewFile.Length == 0)
                        previewSeg.SetValue("sphere");
                    // Act's Refresh also sets the segment from controller.previewFile, so the
                    // control ends up showing whichever preview the controller actually holds.
                    Act(got);
                }
                else Act(controller.UseSpherePreview());
            };
            VisualElement previewRow = previewSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "sphere", label = "Sphere", tooltip = "The material on a lit sphere, drawn from Color, Normal, Rough, Metal and AO." },
                new SegmentedControl.Option { value = "image", label = "Image...", tooltip = "Use a picture of your own as the preview." }
            }, "sphere");
            previewRow.style.width = 170f;
            previewRow.style.flexShrink = 0f;
            header.Add(previewRow);
            parent.Add(header);

            VisualElement previewFrame = new VisualElement();
            previewFrame.style.flexGrow = 1f;
            TfWidgets.SetBorder(previewFrame, 1f, TfWidgets.Line);
            previewImage = new Image();
            previewImage.scaleMode = ScaleMode.ScaleToFit;
            previewImage.style.flexGrow = 1f;
            previewFrame.Add(previewImage);
            parent.Add(previewFrame);
            previewCaption = DimLabel("");
            previewCaption.style.marginTop = 6f;
            parent.Add(previewCaption);
        }

        /// redraw from the controller's slots
        public void Refresh()
        {
            // Without both a controller and a built window there is nothing to redraw from or
            // into.
            if (controller == null || root == null) return;
            // The slots are made ready before the loop below reads controller.slots.
            controller.EnsureSlots();
            foreach (ModularPbrSlot slot in controller.slots)
            {
                if (thumbs.TryGetValue(slot.tag, out Image thumb)) thumb.image = slot.tex;
                if (fileLabels.TryGetValue(slot.tag, out Label fileLabel))
                {
                    // Each row label takes one of three forms. An empty slot reads "none - not in
                    // the pack". A map made here has no source path, so it shows its note or "made
                    // here", e.g. "made here  1024 x 1024". A loaded file shows its name, e.g.
                    // "Rock_Normal.png  2048 x 2048", followed by any note in brackets.
                    if (!slot.Filled)
                    {
                        fileLabel.text = "none - not in the pack";
                    }
                    else if (string.IsNullOrEmpty(slot.sourcePath))
                    {
                        fileLabel.text = (slot.note.Length > 0 ? slot.note : "made here") + "  " + slot.tex.width + " x " + slot.tex.height;
                    }
                    else
                    {
                        string who = Path.GetFileName(slot.sourcePath);
                        fileLabel.text = who + "  " + slot.tex.width + " x " + slot.tex.height + (slot.note.Length > 0 ? "  (" + slot.note + ")" : "");
                    }
                    // The full source path goes into the tooltip, since the label shows only the
                    // file name and may be cut off with an ellipsis.
                    fileLabel.tooltip = slot.Filled ? slot.sourcePath : "";
                }
                // Clear is enabled only when the slot has a map in it.
                if (clearButtons.TryGetValue(slot.tag, out Button clear)) clear.SetEnabled(slot.Filled);
            }
            sourceLabel.text = string.IsNullOrEmpty(controller.sourceDescription) ? "No set loaded." : "From " + controller.sourceDescription + ".";

            // Null controller strings are shown as empty boxes.
            nameField.SetValueWithoutNotify(controller.setName ?? "");
            authorField.SetValueWithoutNotify(controller.author ?? "");
            licenseField.SetValueWithoutNotify(controller.license ?? "");
            originField.SetValueWithoutNotify(controller.origin ?? "");

            previewImage.image = controller.preview;
            // Keeps the segment in step with the controller, even when the preview changed by
            // another route, such as a folder load bringing in preview.png.
            previewSeg.SetValue(controller.previewFile.Length > 0 ? "image" : "sphere");
            // No caption is shown without a preview. Otherwise it names the source and size, e.g.
            // "Lit sphere, 512 x 512 JPEG in the pack.".
            previewCaption.text = controller.preview == null
                ? ""
                : (controller.previewFile.Length > 0 ? Path.GetFileName(controller.previewFile) : "Lit sphere") + ", " + controller.preview.width + " x " + controller.preview.height + " JPEG in the pack.";
        }

        /// <summary>
        /// Lets code outside the window report a result message the same way the window's own
        /// buttons do.
        /// </summary>
        public void ShowResult(string msg)
        {
            Act(msg);
        }

        void Act(string msg)
        {
            // The window is redrawn before the message is shown, so the status and the rows both
            // show the state after the action. An empty message leaves the previous status in
            // place.
            Refresh();
            if (!string.IsNullOrEmpty(msg)) Status(msg);
        }

        void Status(string msg)
        {
            // A null or empty message is ignored, so the footer always keeps the last message it
            // was given.
            if (statusLabel != null && !string.IsNullOrEmpty(msg)) statusLabel.text = msg;
        }

        // -- small builders ---------------------------------------------------

        Button MakeButton(string text, Action onClick)
        {
            // The same lazy lookup as in Build, so a button gets the theme whichever builder runs
            // first.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            return TfWidgets.Button(text, onClick, theme);
        }

        static Label DimLabel(string text)
        {
            // A small, dim, wrapping label used for secondary text such as the source line, file
            // names and the preview caption.
            return new Label(text)
            {
                style =
                {
                    color = TfWidgets.TextDim,
                    fontSize = 11f,
                    whiteSpace = WhiteSpace.Normal
                }
            };
        }

        TextField AddField(VisualElement page, string label, string hint, Action<string> onChanged)
        {
            // The hint becomes the whole line's tooltip, so it shows over both the label and the
            // box.
            VisualElement line = TfWidgets.Row();
            line.style.marginTop = 3f;
            line.tooltip = hint;
            Label lab = new Label(label);
            lab.style.color = TfWidgets.TextMid;
            lab.style.width = 70f;
            lab.style.flexShrink = 0f;
            lab.style.fontSize = 11f;
            line.Add(lab);
            TextField field = new TextField();
            ToolbarNumberField.Apply(field);
            field.style.flexGrow = 1f;
            // Every edit is sent to onChanged as it happens; a null callback is skipped.
            field.RegisterValueChangedCallback(e => { if (onChanged != null) onChanged(e.newValue); });
            line.Add(field);
            page.Add(line);
            return field;
        }

        public void ApplyLayout()
        {
            // The layout is written as inline styles. Nothing here keeps the window inside the
            // host, so it can be dragged partly out of view.
            if (root == null) return;
            root.style.left = posX;
            root.style.top = posY;
            root.style.width = width;
            root.style.height = height;
        }

        void OnHeaderDown(PointerDownEvent e)
        {
            // Presses on a button, or on an element whose direct parent is a button, are left to
            // that button, so clicking close does not start a drag.
            if (e.target is Button || e.target is VisualElement te && te.parent is Button) return;
            moving = true;
            grabStartPanel = e.position;
            grabStartX = posX;
            grabStartY = posY;
            // Capturing the pointer keeps move events coming to the header when the pointer leaves
            // it during a fast drag.
            header.CapturePointer(e.pointerId);
            root.BringToFront();
            e.StopPropagation();
        }

        void OnHeaderMove(PointerMoveEvent e)
        {
            if (!moving) return;
            // Pressed at (100, 50) with posX 200 and posY 80, a pointer now at (130, 40) gives
            // posX 230 and posY 70.
            Vector2 move = (Vector2)e.position - grabStartPanel;
            posX = grabStartX + move.x;
            posY = grabStartY + move.y;
            ApplyLayout();
            e.StopPropagation();
        }

        void OnHeaderUp(PointerUpEvent e)
        {
            if (!moving) return;
            moving = false;
            // Releases the pointer captured in OnHeaderDown, so other elements get pointer events
            // again.
            header.ReleasePointer(e.pointerId);
            e.StopPropagation();
        }

        void OnResizeDown(PointerDownEvent e)
        {
            // The grip has no child buttons, so every press on it starts a resize.
            resizing = true;
            grabStartPanel = e.position;
            grabStartW = width;
            grabStartH = height;
            resizeGrip.CapturePointer(e.pointerId);
            e.StopPropagation();
        }

        void OnResizeMove(PointerMoveEvent e)
        {
            if (!resizing) return;
            Vector2 move = (Vector2)e.position - grabStartPanel;
            // Only a lower limit applies: starting at width 910, a drag of -300 gives 610, which
            // is raised to minWidth 700. There is no upper limit.
            width = Mathf.Max(minWidth, grabStartW + move.x);
            height = Mathf.Max(minHeight, grabStartH + move.y);
            ApplyLayout();
            e.StopPropagation();
        }

        void OnResizeUp(PointerUpEvent e)
        {
            if (!resizing) return;
            resizing = false;
            // Releases the pointer captured in OnResizeDown. The final size stays in width and
            // height, and the next drag starts from it.
            resizeGrip.ReleasePointer(e.pointerId);
            e.StopPropagation();
        }
    }
}
