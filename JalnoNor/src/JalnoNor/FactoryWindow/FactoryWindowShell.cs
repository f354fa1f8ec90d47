using System;
using System.Collections.Generic;
using JalnoNor.TextureFactory;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.FactoryWindow
{
    // The reusable window frame shared by the factory windows. It has a header with a close button, a
    // title and a preview toggle. Below it is a body with a left column (pages and parameters) and a
    // right pane holding the texture preview. A Generate dock sits on the bottom edge.
    //
    // A window is passive: it builds chrome and holds a left pane and a right pane. What the pages hold
    // and what textures the preview shows is the host's business.
    //
    // ONE PREVIEW AT A TIME. SetPreviewModes() puts a control in the pane that switches between the
    // host's modes. A lone option draws no control at all. Whichever mode is showing, EVERY thumbnail on
    // the pane renders that view.
    public class FactoryWindowShell : MonoBehaviour
    {
        // identity and metrics -----------------------------------------------------------

        public VisualElement host;
        public UIThemeController theme;
        public string title = "Factory";

        public float width = 980f;
        public float height = 690f;
        public float minWidth = 720f;
        public float minHeight = 520f;
        public float leftPaneWidth = 372f;

        // position of the top left corner, panel space.
        public float posX;
        public float posY;

        public bool hidden;

        // pages ---------------------------------------------------------------------------

        // A page is a body content holder: the shell draws the SegmentedControl, the host supplies the
        // content. AddPage returns the holder.
        public string activePage = "";
        public List<string> pageOrder = new List<string>();
        private readonly List<SegmentedControl.Option> pageOptions = new List<SegmentedControl.Option>();
        private readonly Dictionary<string, VisualElement> pages = new Dictionary<string, VisualElement>();
        private SegmentedControl pageSeg;

        // right pane ----------------------------------------------------------------------

        // Tiles per axis in the tiled preview grid, so seams show with a second copy of the tile in
        // every direction.
        public int previewTiles = 3;

        // preview modes --------------------------------------------------------------------

        // The mode this window's preview is currently in. previewModeSeg is the control that switches
        // between the host's modes; null until a host passes more than one mode.
        public string previewMode = "color";
        private SegmentedControl previewModeSeg;
        private VisualElement previewModeHolder;
        private readonly List<Image> gridCells = new List<Image>();
        private Image singleImage;

        // Show/hide of the Texture Preview card. Hiding it DISPLAY:NONEs the whole right pane (header
        // included), so only the left column and the title bar remain, and the window drops to just
        // that width.
        public bool previewShown = true;
        // The width with the preview shown, so toggling back restores it.
        public float widthWithPreview = 980f;

        // ---------------------------------------------------------------- events

        public Action onClose;
        // Fires with the page id after a tab click.
        public Action<string> onPageChanged;

        // Fires with the mode id after the user picks another. The host repaints its thumbnails, since the
        // shell only carries already rendered textures and never renders one itself.
        public Action<string> onPreviewModeChanged;
        // Fires after the user shows or hides the Texture Preview.
        public Action<bool> onPreviewShownChanged;

        // ---------------------------------------------------------------- tree

        public VisualElement root;
        public VisualElement header;
        public Label titleLabel;
        public Button closeButton;
        public Button previewButton;

        public VisualElement body;       // left col | right pane
        public VisualElement leftCol;
        public ScrollView pageScroll;
        public VisualElement rightPane;

        public FactoryGenerateDock dock;
        public WindowResizeGrip grip;

        // ---------------------------------------------------------------- chrome

        public void Build(VisualElement hostElement, UIThemeController th, string windowTitle,
                string rootName, Action close)
        {
            host = hostElement;
            // With no controller passed, an inactive one in the scene is found too; this may still
            // yield null, and the theme then goes on to every widget built below.
            theme = th != null ? th : UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
            title = windowTitle;
            onClose = close;

            // Before the host has had a layout pass its resolved size can be zero or NaN; NaN
            // is caught on its own, since it fails the < 1f test. NaN or a value under 1 falls
            // back to 1000x700.
            float hostW = host.resolvedStyle.width;
            if (float.IsNaN(hostW) || hostW < 1f) hostW = 1000f;
            float hostH = host.resolvedStyle.height;
            if (float.IsNaN(hostH) || hostH < 1f) hostH = 700f;

            // The window is kept 20px smaller than the host on each axis, so a 980 wide window in
            // a 900 wide host becomes 880 wide.
            width = Mathf.Min(width, hostW - 20f);
            height = Mathf.Min(height, hostH - 20f);
            // The starting width is taken as the width with the preview shown, so the first hide
            // and show comes back to it.
            widthWithPreview = width;

            // Centred horizontally and placed a third of the way down, never closer than 10px to
            // the top left; a 1000x700 host and a 980x680 window give (10, 10).
            posX = Mathf.Max(10f, (hostW - width) * 0.5f);
            posY = Mathf.Max(10f, (hostH - height) * 0.35f);

            root = new VisualElement();
            root.name = rootName;
            root.style.position = Position.Absolute;
            root.style.flexDirection = FlexDirection.Column;
            root.style.backgroundColor = TfWidgets.Panel;
            TfWidgets.Round(root, 10f);
            TfWidgets.SetBorder(root, 1f, TfWidgets.LineStrong);
            root.style.overflow = Overflow.Hidden;

            header = new VisualElement();
            WindowTitleBar.StyleHeader(header);
            // Move and up reach the header while it holds the pointer, so a drag keeps working
            // after the cursor leaves the title bar.
            header.RegisterCallback<PointerDownEvent>(OnHeaderPointerDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderPointerMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderPointerUp);
            // Losing capture by any route ends the drag, so no later move event can shift the
            // window.
            header.RegisterCallback<PointerCaptureOutEvent>(e => moving = false);
            root.Add(header);

            // The lambda reads onClose when it is clicked, so a handler assigned after Build is
            // still the one called.
            closeButton = WindowChromeButtons.CreateCloseButton(() => onClose?.Invoke(), "Close " + title);
            header.Add(closeButton);

            titleLabel = WindowTitleBar.CreateTitle(title);
            titleLabel.style.flexGrow = 1f;
            header.Add(titleLabel);

            // Show/hide the Texture Preview card, on the right of the header after the growing title.
            // Starts "Hide Preview" to match the shown card.
            previewButton = TfWidgets.Button("Hide Preview", TogglePreview, theme);
            previewButton.style.flexGrow = 0f;
            previewButton.style.width = 108f;
            previewButton.style.height = 22f;
            previewButton.style.marginTop = 0f;
            previewButton.style.marginRight = 3f;
            previewButton.tooltip = "Show or hide the Texture Preview. Hidden, the window is just the controls "
                + "and the Generate On Model button.";
            header.Add(previewButton);

            body = new VisualElement();
            body.style.flexDirection = FlexDirection.Row;
            body.style.flexGrow = 1f;
            // A zero minimum height lets the body shrink below its content, so the page scroll
            // view scrolls instead of stretching the window.
            body.style.minHeight = 0f;
            root.Add(body);

            leftCol = new VisualElement();
            leftCol.style.width = leftPaneWidth;
            // The left column keeps its fixed width; only the right pane gives up space when the
            // window narrows.
            leftCol.style.flexShrink = 0f;
            leftCol.style.flexDirection = FlexDirection.Column;
            leftCol.style.backgroundColor = TfWidgets.Panel2;
            body.Add(leftCol);

            VisualElement leftInner = new VisualElement();
            leftInner.style.flexGrow = 1f;
            leftInner.style.minHeight = 0f;
            leftInner.style.paddingLeft = 14f;
            leftInner.style.paddingRight = 6f;
            leftCol.Add(leftInner);

            pageScroll = new ScrollView(ScrollViewMode.Vertical);
            pageScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            pageScroll.style.flexGrow = 1f;
            pageScroll.style.minHeight = 120f;
            leftInner.Add(pageScroll);

            // The right pane is part of the window and always the full height of it.
            rightPane = new VisualElement();
            rightPane.style.flexGrow = 1f;
            rightPane.style.minWidth = 0f;
            rightPane.style.paddingLeft = 12f;
            rightPane.style.paddingRight = 12f;
            rightPane.style.paddingTop = 8f;
            rightPane.style.paddingBottom = 10f;
            body.Add(rightPane);

            BuildPreviewPane(rightPane);

            // An existing dock component on this GameObject is reused, so only one is ever added.
            dock = GetComponent<FactoryGenerateDock>();
            if (dock == null) dock = gameObject.AddComponent<FactoryGenerateDock>();

            ApplyLayout();
        }

        // The preview pane:
        //
        //  * A header row carries the "Texture Preview" label and, on its right, a holder for the mode
        //    segmented control. The segment is added later, when the host calls SetPreviewModes with
        //    more than one mode.
        //  * A single-texture image card on the left.
        //  * A tiled grid beside it -- previewTiles x previewTiles, a column of rows of cell Images --
        //    where every cell shows the same texture.
        private void BuildPreviewPane(VisualElement parent)
        {
            // Header row -----------------------------------------------------------
            VisualElement headerRow = new VisualElement();
            headerRow.style.flexDirection = FlexDirection.Row;
            headerRow.style.alignItems = Align.Center;
            headerRow.style.marginBottom = 6f;
            headerRow.style.flexShrink = 0f;

            Label previewLabel = new Label("Texture Preview");
            previewLabel.style.color = TfWidgets.TextMid;
            previewLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            previewLabel.style.fontSize = 12f;
            previewLabel.style.flexGrow = 1f;
            previewLabel.style.flexShrink = 1f;
            headerRow.Add(previewLabel);

            // Mode segment lives on the right of the header row. Empty until a host turns one on.
            previewModeHolder = new VisualElement();
            previewModeHolder.style.flexShrink = 0f;
            headerRow.Add(previewModeHolder);

            parent.Add(headerRow);

            // Preview container ----------------------------------------------------
            VisualElement previewContainer = new VisualElement();
            previewContainer.style.flexDirection = FlexDirection.Row;
            previewContainer.style.flexGrow = 1f;
            previewContainer.style.minHeight = 0f;
            parent.Add(previewContainer);

            // Single texture card --------------------------------------------------
            VisualElement singleCard = new VisualElement();
            singleCard.style.flexGrow = 1f;
            // With a zero basis the single card and the grid split the row evenly by flexGrow,
            // whatever their content.
            singleCard.style.flexBasis = 0f;
            singleCard.style.marginRight = 10f;
            TfWidgets.SetBorder(singleCard, 1f, TfWidgets.Line);

            singleImage = new Image();
            singleImage.scaleMode = ScaleMode.ScaleToFit;
            singleImage.style.flexGrow = 1f;
            singleCard.Add(singleImage);
            previewContainer.Add(singleCard);

            // Tiled grid -----------------------------------------------------------
            VisualElement gridCard = new VisualElement();
            gridCard.style.flexGrow = 1f;
            gridCard.style.flexBasis = 0f;
            gridCard.style.flexDirection = FlexDirection.Column;
            // The tooltip takes previewTiles as it stands here; a later change to previewTiles
            // alters neither the tooltip nor the grid.
            gridCard.tooltip = previewTiles.ToString() + " x " + previewTiles.ToString()
                + " copies of the tile, so a seam has somewhere to show itself.";
            TfWidgets.SetBorder(gridCard, 1f, TfWidgets.Line);
            previewContainer.Add(gridCard);

            // Clearing first keeps gridCells equal to the cells of this grid alone, previewTiles
            // squared of them, 9 at the default 3.
            gridCells.Clear();
            for (int r = 0; r < previewTiles; r++)
            {
                VisualElement row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.flexGrow = 1f;

                for (int c = 0; c < previewTiles; c++)
                {
                    Image cell = new Image();
                    // Cells stretch to fill so neighbouring copies meet edge to edge; a fitted
                    // image would leave gaps that hide the seam.
                    cell.scaleMode = ScaleMode.StretchToFill;
                    cell.style.flexGrow = 1f;

                    row.Add(cell);
                    gridCells.Add(cell);
                }

                gridCard.Add(row);
            }
        }

        // Dock under the body, plus the resize grip.
        public FactoryGenerateDock AddDock(string label, Action generate, Action cancel)
        {
            // Needs Build to have run first: dock and root are both set there.
            VisualElement dockEl = dock.Build(theme, label, generate, cancel);
            root.Add(dockEl);

            // The grip takes the current minWidth; SetPreviewShown updates the grip's own copy
            // when the preview is toggled.
            grip = WindowResizeGrip.Attach(root, minWidth, minHeight, OnGripResized);
            return dock;
        }

        public void Mount()
        {
            // Adding the root again to the same host moves it rather than duplicating it;
            // BringToFront puts it above the host's other windows.
            host.Add(root);
            root.BringToFront();
        }

        // pages ------------------------------------------------------------------------

        public VisualElement AddPage(string id, string label, string tooltip)
        {
            VisualElement holder = new VisualElement();
            holder.name = "factory-page-" + id;
            // Every page starts hidden; ShowPage decides which one becomes visible.
            holder.style.display = DisplayStyle.None;
            holder.style.paddingTop = 2f;
            holder.style.paddingRight = 8f;
            holder.style.paddingBottom = 24f;

            pageScroll.Add(holder);
            // A repeated id replaces the holder in the map, but the old holder stays in the scroll
            // view and the id and its option are listed twice.
            pages[id] = holder;
            pageOrder.Add(id);
            pageOptions.Add(new SegmentedControl.Option { value = id, label = label, tooltip = tooltip });
            return holder;
        }

        public VisualElement Page(string id)
        {
            VisualElement v;
            return pages.TryGetValue(id, out v) ? v : null;
        }

        // Call once every AddPage is done, with the page that should open showing.
        public void FinishPages(string initial)
        {
            // Pages added after this call have no tab, since the options were read when the
            // control was built.
            pageSeg = new SegmentedControl(theme);
            pageSeg.onChange = v => { ShowPage(v); onPageChanged?.Invoke(activePage); };

            string first = pageOrder.Count > 0 ? pageOrder[0] : "";
            // The control is built on the first page, and ShowPage then moves it to the page asked
            // for.
            VisualElement seg = pageSeg.Build(pageOptions, first);
            seg.style.marginLeft = 8f;
            seg.style.marginRight = 8f;
            seg.style.marginTop = 8f;
            seg.style.marginBottom = 6f;
            seg.style.flexShrink = 0f;
            // Index 0 puts the tabs above the scrolling page area in the left column.
            leftCol.Insert(0, seg);

            ShowPage(initial);
        }

        public void ShowPage(string id)
        {
            // A null, empty or unknown id falls back to the first page, and with no pages to the
            // empty string, which hides every page.
            if (string.IsNullOrEmpty(id) || !pages.ContainsKey(id))
                id = pageOrder.Count > 0 ? pageOrder[0] : "";
            activePage = id;

            foreach (KeyValuePair<string, VisualElement> kv in pages)
                kv.Value.style.display = kv.Key == id ? DisplayStyle.Flex : DisplayStyle.None;

            if (pageSeg != null) pageSeg.SetValue(id);
            // A page always opens at the top instead of at the previous page's scroll offset.
            if (pageScroll != null) pageScroll.scrollOffset = Vector2.zero;
        }

        // preview modes ------------------------------------------------------------------

        // Put the mode control into the preview card's header, or take it away. A lone mode gets no
        // control. Calling this again replaces the control.
        public void SetPreviewModes(List<SegmentedControl.Option> modes, string current)
        {
            // Clearing drops any earlier control from the header; previewModeSeg itself is left as
            // it was.
            previewModeHolder.Clear();
            // Remember the mode even with no control.
            previewMode = current;
            // Fewer than two modes return here with no control, but previewMode still takes
            // current.
            if (modes == null || modes.Count < 2) return;

            previewModeSeg = new SegmentedControl(theme);
            previewModeSeg.onChange = v =>
            {
                previewMode = v;
                if (onPreviewModeChanged != null) onPreviewModeChanged(v);
            };

            // Sized to its number of options, 66px a cell, rather than stretched. The header label
            // flexes and shrinks instead.
            VisualElement el = previewModeSeg.Build(modes, current);
            // The width grows with the option count: three modes give a 198px control.
            el.style.width = 66f * modes.Count;
            previewModeHolder.Add(el);
        }

        // One rendered view of the preview, to EVERY thumbnail on the pane at once: the single card
        // and every cell of the tiled grid take the same texture.
        public void SetPreviewTexture(Texture2D tex)
        {
            // Passing null clears both the card and the grid.
            if (singleImage != null) singleImage.image = tex;

            for (int i = 0; i < gridCells.Count; i++)
                gridCells[i].image = tex;
        }

        // Show or hide the Texture Preview card. DISPLAY:NONEs the WHOLE right pane, so only the left
        // column and the title bar remain, and the window drops to just its left-column width. Show
        // restores the card, the 720 width minimum and the width the window had with the preview.
        public void TogglePreview()
        {
            SetPreviewShown(!previewShown);
            if (onPreviewShownChanged != null) onPreviewShownChanged(previewShown);
        }

        public void SetPreviewShown(bool on)
        {
            previewShown = on;
            if (rightPane != null) rightPane.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (previewButton != null) previewButton.text = on ? "Hide Preview" : "Show Preview";
            if (on)
            {
                // This min width of 720 ignores any other minWidth set before.
                minWidth = 720f;
                // Showing restores the remembered width, but never less than 720.
                width = Mathf.Max(widthWithPreview, minWidth);
            }
            else
            {
                // A width that is already close to the collapsed one is not remembered, so a
                // second hide cannot overwrite the real preview width with the narrow one.
                if (width > leftPaneWidth + 40f) widthWithPreview = width;
                // The 2 extra pixels leave room for the 1px border on each side of the left
                // column.
                minWidth = leftPaneWidth + 2f;
                width = minWidth;
            }
            // The grip keeps a copy of the minimum, so it has to be updated here or it would
            // resize to the old bound.
            if (grip != null) grip.minWidth = minWidth;
            ApplyLayout();
        }

        // dock + visibility ----------------------------------------------------------

        public void Status(string msg)
        {
            if (dock != null) dock.Status(msg);
        }

        public void Show()
        {
            hidden = false;
            if (root != null)
            {
                root.style.display = DisplayStyle.Flex;
                root.BringToFront();
            }
        }

        public void Hide()
        {
            hidden = true;
            if (root != null) root.style.display = DisplayStyle.None;
        }

        public void ApplyLayout()
        {
            if (root == null) return;
            root.style.left = posX;
            root.style.top = posY;
            root.style.width = width;
            root.style.height = height;
        }

        // Pull the geometry back after a grip resize so posX/posY/width/height never go stale --
        // otherwise the next ApplyLayout would snap the window back. With the preview hidden the
        // width stays pinned to the left-column minimum.
        private void OnGripResized()
        {
            if (root == null) return;
            // resolvedStyle still holds values from the last layout pass, so these are the size
            // and position the grip set.
            width = root.resolvedStyle.width;
            height = root.resolvedStyle.height;
            posX = root.resolvedStyle.left;
            posY = root.resolvedStyle.top;
            if (!previewShown)
            {
                // With the preview hidden the grip may only resize vertically; any horizontal drag
                // is undone here.
                width = minWidth;
                root.style.width = width;
                return;
            }
            // Only a resize with the preview showing updates the width that showing it again
            // restores.
            widthWithPreview = width;
        }

        // drag -----------------------------------------------------------------------

        private bool moving;
        private Vector2 grabStartPanel;
        private float grabStartX, grabStartY;

        private void OnHeaderPointerDown(PointerDownEvent e)
        {
            VisualElement ve = e.target as VisualElement;
            // Presses on a button or on a direct child of one, such as its label, are left to that
            // button and do not start a drag.
            if (ve is Button || (ve != null && ve.parent is Button)) return;

            moving = true;
            grabStartPanel = e.position;
            grabStartX = posX;
            grabStartY = posY;
            // Capture keeps move and up events coming to the header even when the pointer leaves
            // it.
            PointerCaptureHelper.CapturePointer(header, e.pointerId);
            root.BringToFront();
            e.StopPropagation();
        }

        private void OnHeaderPointerMove(PointerMoveEvent e)
        {
            if (!moving) return;
            // The offset is taken from the grab point and the start position, not added up from
            // each move, so the window cannot drift from rounding.
            Vector2 delta = (Vector2)e.position - grabStartPanel;
            posX = grabStartX + delta.x;
            posY = grabStartY + delta.y;
            // Only the position is written; the size styles keep the values from the last
            // ApplyLayout.
            root.style.left = posX;
            root.style.top = posY;
            e.StopPropagation();
        }

        private void OnHeaderPointerUp(PointerUpEvent e)
        {
            if (!moving) return;
            moving = false;
            // Capture is released only while this pointer still holds it, since it may already
            // have gone elsewhere.
            if (PointerCaptureHelper.HasPointerCapture(header, e.pointerId))
                PointerCaptureHelper.ReleasePointer(header, e.pointerId);
            e.StopPropagation();
        }
    }
}
