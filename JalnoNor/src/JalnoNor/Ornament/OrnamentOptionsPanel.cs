/*
 * Builds a sidebar page of ornament settings and keeps its widgets matched to the shared settings
 * object. The UI is built only on first Toggle or Open, in three sections (Ornament, Light Shell,
 * Print). The row helpers all append to the current `body`, so each section sets `body` before
 * adding its rows. Each control writes into settings and then calls Saved, which goes through the
 * tool if one is assigned and otherwise saves the settings directly. Rebuild and shell actions go
 * to the controller, and showing or hiding the page is handed to the mode controller, which is
 * found on demand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.Ornament
{
    /// Ornament settings in the tool sidebar. Style rebuilds the ornament at once;
    /// most other settings apply when you press Rebuild.
    public class OrnamentOptionsPanel : MonoBehaviour
    {
        public UIDocument uiDocument;
        public UIThemeController theme;
        public OrnamentController controller;
        public OrnamentSettings settings;
        public ModeController modeController;
        public ToolsPanel toolsPanel;
        public OrnamentTool tool;

        /// <summary>
        /// Returns the assigned mode controller, or on first need searches the scene (inactive
        /// objects included) and caches the result; it can still be null, so every caller checks.
        /// </summary>
        private ModeController MC()
        {
            if (modeController == null)
                modeController = FindObjectOfType<ModeController>(true);
            return modeController;
        }

        public bool IsOpen()
        {
            // Whether the page is open is decided by the mode controller and the shared sidebar
            // page helper, not by any flag on this component.
            return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.OrnamentOptions);
        }

        /// Header button: open/close this sidebar.
        public void Toggle()
        {
            // Builds before the mode switch so the page exists when it is shown; Refresh
            // afterwards pulls the current settings into the widgets.
            EnsureBuilt();
            ModeController mc = MC();
            // The open/close decision is left to the mode controller's tab-click handling.
            if (mc != null)
                mc.OnTabClicked(ModeController.UIMode.OrnamentOptions);
            Refresh();
        }

        /// The close button.
        public void Close()
        {
            ModeController mc = MC();
            if (mc != null)
                mc.CloseOrnamentOptions();
        }

        /// Menu entry: open this sidebar.
        public void Open()
        {
            EnsureBuilt();
            // When already open this only refreshes, so a second Open never calls SetMode again.
            if (IsOpen())
            {
                Refresh();
                return;
            }
            ModeController mc = MC();
            if (mc != null)
                mc.SetMode(ModeController.UIMode.OrnamentOptions);
            Refresh();
        }

        /// <summary>
        /// Copies settings into every widget using silent setters, so it can run at any time
        /// without writing values back or calling Saved. It does nothing until EnsureBuilt has
        /// created the page.
        /// </summary>
        public void Refresh()
        {
            if (page == null || settings == null)
                return;
            SidebarSliderRow.RefreshAll(sliders);
            // Tick fills toggles and toggleGets together, so index i in each list refers to the
            // same checkbox.
            for (int i = 0; i < toggles.Count; i++)
            {
                bool got = toggleGets[i]();
                // Only changed toggles are touched; CheckboxToggle.Refresh redraws them because
                // the silent set raises no change event.
                if (toggles[i].value != got)
                {
                    toggles[i].SetValueWithoutNotify(got);
                    CheckboxToggle.Refresh(toggles[i], theme);
                }
            }
            if (styleDrop != null && styleDrop.GetIndex() != settings.style)
                styleDrop.SetIndex(settings.style);
            if (colorDrop != null && colorDrop.GetIndex() != settings.baseColor)
                colorDrop.SetIndex(settings.baseColor);
            if (textureDrop != null && textureDrop.GetIndex() != TextureIndex())
                textureDrop.SetIndex(TextureIndex());
            // Relief is stored as a bool: index 0 is inside and 1 is outside, matching the choice
            // order used in EnsureBuilt.
            if (reliefDrop != null && reliefDrop.GetIndex() != (settings.reliefInside ? 0 : 1))
                reliefDrop.SetIndex(settings.reliefInside ? 0 : 1);
            if (shellDetailDrop != null && shellDetailDrop.GetIndex() != settings.ShellDetailIndex())
                shellDetailDrop.SetIndex(settings.ShellDetailIndex());
        }

        private void Saved()
        {
            // With a tool assigned, persistence goes through its SettingsChanged. Otherwise
            // settings save themselves. If both are null, nothing happens.
            if (tool != null)
                tool.SettingsChanged();
            else if (settings != null)
                settings.Save();
        }

        /// <summary>
        /// Maps texture size to dropdown order (1024, 2048, 4096 give 0, 1, 2). A missing settings
        /// object or any other size falls back to index 1, so 512 would show as 2048.
        /// </summary>
        private int TextureIndex()
        {
            if (settings == null)
                return 1;
            int t = settings.Texture();
            if (t == 4096)
                return 2;
            if (t == 1024)
                return 0;
            return 1;
        }

        /// <summary>
        /// Handles kept so Refresh can update every slider at once.
        /// </summary>
        private readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
        private readonly List<Toggle> toggles = new List<Toggle>();
        /// <summary>
        /// Getter for each toggle, parallel to toggles, read back by Refresh.
        /// </summary>
        private readonly List<Func<bool>> toggleGets = new List<Func<bool>>();
        /// <summary>
        /// A non-null page marks the UI as built; EnsureBuilt returns at once after that.
        /// </summary>
        private VisualElement page;
        /// <summary>
        /// Every row helper appends here, so reassigning it starts filling the next section.
        /// </summary>
        private VisualElement body;          // current section content
        private DarkDropdown styleDrop;
        private DarkDropdown colorDrop;
        private DarkDropdown textureDrop;
        private DarkDropdown reliefDrop;
        private DarkDropdown shellDetailDrop;

        /// <summary>
        /// Builds only once. It exits quietly if the document, its root or the settings are
        /// missing, leaving page null so a later call can try again.
        /// </summary>
        private void EnsureBuilt()
        {
            if (page != null)
                return;
            if (uiDocument == null || uiDocument.rootVisualElement == null || settings == null)
                return;
            if (theme == null)
                theme = FindObjectOfType<UIThemeController>(true);

            // If the helper returns null, nothing is built and page stays null.
            page = ToolOptionsSidebarPage.BuildCollapsible(
                uiDocument.rootVisualElement, "ornament-options-sidebar", "ornament-options-body");
            if (page == null)
                return;

            // ---- Ornament ----
            List<string> styles = new List<string>();
            List<string> styleTips = new List<string>();
            // Names and tips are collected in style index order, so dropdown index i is style i.
            for (int i = 0; i < OrnamentStyles.Count; i++)
            {
                styles.Add(OrnamentStyles.Get(i).name);
                styleTips.Add(OrnamentStyles.Get(i).tip);
            }
            body = ToolOptionsSidebarPage.AddSection(page, "Ornament").Content;
            Note("Pick the Brush to paint. Style rebuilds the ornament at once; the other "
                 + "settings here apply when you press Rebuild Ornament. Your paint is "
                 + "carried over every time (flattened into one layer).");
            // With a controller, the style change goes through it. Without one, the index is only
            // clamped, stored and saved.
            styleDrop = Dropdown("Style", styles, styleTips, settings.style, delegate(int i)
            {
                if (controller != null)
                    controller.SetStyle(i);
                else
                {
                    settings.style = OrnamentStyles.Clamp(i);
                    Saved();
                }
            });
            colorDrop = Dropdown(
                "Base Color",
                new List<string>(OrnamentColors.Names),
                new List<string>(OrnamentColors.Tips),
                settings.baseColor,
                delegate(int i) { settings.baseColor = OrnamentColors.Clamp(i); Saved(); });
            Note("The glass and cap color of an ornament with no paint on it yet "
                 + "(New Blank Ornament, or Rebuild before you paint).");
            // The range comes from settings, and the stored value is rounded to whole millimeters.
            Slider("Size", settings.sizeMinMm, settings.sizeMaxMm,
                delegate { return settings.sizeMm; },
                delegate(float v) { settings.sizeMm = Mathf.Round(v); Saved(); },
                delegate(float v) { return Mathf.RoundToInt(v) + " mm"; },
                "How wide the body is, in millimeters. The mesh is real size: an STL export "
                + "prints this big. Needs Rebuild.");
            Slider("Neck Width", 8f, 40f,
                delegate { return settings.neckWidthMm; },
                delegate(float v) { settings.neckWidthMm = Mathf.Round(v * 2f) * 0.5f; Saved(); },
                delegate(float v) { return v.ToString("0.0") + " mm"; },
                "Outside width of the neck the cap sits on. About 15 mm fits the metal caps sold "
                + "for craft ornaments; make it wide enough for your light on a Light Shell. "
                + "Needs Rebuild.");
            Slider("Neck Height", 3f, 25f,
                delegate { return settings.neckHeightMm; },
                delegate(float v) { settings.neckHeightMm = Mathf.Round(v * 2f) * 0.5f; Saved(); },
                delegate(float v) { return v.ToString("0.0") + " mm"; },
                "How tall the neck is. Needs Rebuild.");
            Tick("Cap", "The metal cap on the neck (its own strip along the bottom of the texture). Needs Rebuild.",
                delegate { return settings.cap; },
                delegate(bool v) { settings.cap = v; Saved(); });
            Tick("Hanger Loop", "The wire loop on top of the cap. Needs Rebuild.",
                delegate { return settings.loop; },
                delegate(bool v) { settings.loop = v; Saved(); });
            Slider("Detail", settings.detailMin, settings.detailMax,
                delegate { return settings.detail; },
                delegate(float v) { settings.detail = Mathf.RoundToInt(v / 24f) * 24; Saved(); },
                delegate(float v) { return (Mathf.RoundToInt(v / 24f) * 24) + " round"; },
                "How many points go round the ornament you paint. Needs Rebuild.");
            textureDrop = Dropdown(
                "Texture",
                new List<string> { "1024 x 1024", "2048 x 2048", "4096 x 4096" },
                new List<string>
                {
                    "Fast, small files.",
                    "Good for most ornaments.",
                    "Sharp close-ups and the finest Light Shell picture, 4x the memory of 2048."
                },
                TextureIndex(),
                delegate(int i)
                {
                    // The inverse of TextureIndex: 0 gives 1024, 2 gives 4096 and anything else
                    // gives 2048.
                    settings.textureSize = i == 2 ? 4096 : (i == 0 ? 1024 : 2048);
                    Saved();
                });
            Note("The paint texture size. Needs Rebuild.");
            // Action buttons only call the controller and do nothing when it is unassigned.
            body.Add(MakeButton("Rebuild Ornament",
                "The ornament again with these settings. Your paint is carried over.",
                delegate { if (controller != null) controller.Rebuild(); }));
            body.Add(MakeButton("New Blank Ornament",
                "A fresh ornament in the Base Color. The paint is NOT kept.",
                delegate { if (controller != null) controller.NewBlank(); }));

            // ---- Light Shell ----
            body = ToolOptionsSidebarPage.AddSection(page, "Light Shell").Content;
            Note("Turns the painted ornament into a hollow print whose wall is THIN where "
                 + "the picture is bright and THICK where it is dark. Put a light inside and "
                 + "the picture shows with depth. Use a grayscale photo with good contrast; "
                 + "start from Base Color White so bare glass is the thinnest wall. Print in "
                 + "white or natural filament.");
            Slider("Thinnest Wall", 0.3f, 2f,
                delegate { return settings.thinMm; },
                delegate(float v) { settings.thinMm = Mathf.Round(v * 20f) / 20f; Saved(); },
                delegate(float v) { return v.ToString("0.00") + " mm"; },
                "The wall where the picture is white. 0.6 mm (about 3 layers) is a safe start; "
                + "thinner glows more and is weaker.");
            Slider("Thickest Wall", 1f, 6f,
                delegate { return settings.thickMm; },
                delegate(float v) { settings.thickMm = Mathf.Round(v * 10f) / 10f; Saved(); },
                delegate(float v) { return v.ToString("0.0") + " mm"; },
                "The wall where the picture is black. About 3 mm blocks most light in white filament.");
            reliefDrop = Dropdown(
                "Relief",
                new List<string> { "Inside (smooth outside)", "Outside" },
                new List<string>
                {
                    "The outside stays the smooth ornament; the picture is carved into the inside wall.",
                    "The inside stays smooth; the picture stands out on the outside, where you can feel it."
                },
                settings.reliefInside ? 0 : 1,
                delegate(int i) { settings.reliefInside = i == 0; Saved(); });
            Tick("Invert", "Bright = THICK instead. For a shell lit from the front, or when your picture is a negative.",
                delegate { return settings.invert; },
                delegate(bool v) { settings.invert = v; Saved(); });
            Slider("Contrast", 0.4f, 2.5f,
                delegate { return settings.gamma; },
                delegate(float v) { settings.gamma = Mathf.Round(v * 20f) / 20f; Saved(); },
                delegate(float v) { return v.ToString("0.00"); },
                "Bends the mid tones: above 1 keeps more of the wall thick (a darker, punchier "
                + "picture), below 1 thinner (brighter).");
            Slider("Soften", 0f, 6f,
                delegate { return settings.soften; },
                delegate(float v) { settings.soften = Mathf.RoundToInt(v); Saved(); },
                delegate(float v) { return Mathf.RoundToInt(v).ToString(); },
                "Blurs the picture a little before it becomes wall, so single texels do not "
                + "print as pimples. 0 = off.");
            List<string> shellRounds = new List<string>();
            List<string> shellTips = new List<string>();
            // Makes one choice per entry of ShellDetails. Each tip's spacing uses sizeMm at build
            // time and is not rebuilt later. For 60 mm and 720 round: π·60/720 gives "0.26".
            for (int i = 0; i < OrnamentSettings.ShellDetails.Length; i++)
            {
                int seg = OrnamentSettings.ShellDetails[i];
                shellRounds.Add(seg + " round");
                shellTips.Add("About " + ShellTris(seg) + " triangles. One point every "
                    + (Mathf.PI * settings.sizeMm / seg).ToString("0.00") + " mm round an ornament this size.");
            }
            shellDetailDrop = Dropdown("Detail", shellRounds, shellTips, settings.ShellDetailIndex(),
                delegate(int i)
                {
                    // Clamps the picked index into the array range before the lookup, so an
                    // out-of-range pick takes the nearest end.
                    settings.shellDetail = OrnamentSettings.ShellDetails[
                        Mathf.Clamp(i, 0, OrnamentSettings.ShellDetails.Length - 1)];
                    Saved();
                });
            Note("How fine the shell's mesh is. The picture is IN the mesh, so this is its "
                 + "resolution: 720 round is right for a 0.4 mm nozzle on a 60 mm ornament.");
            body.Add(MakeButton("Make Light Shell",
                "Builds the Light Shell from the paint as it is now and these settings. "
                + "On a shell: rebuilds it.",
                delegate { if (controller != null) controller.MakeShell(); }));
            Tick("Light Preview",
                "Shows the shell lit from inside (thin wall glows). Turn off to see and paint the shell itself.",
                delegate { return settings.lightPreview; },
                delegate(bool v)
                {
                    // Goes through the controller when there is one; otherwise the flag is only
                    // stored and saved.
                    if (controller != null) controller.SetLightPreview(v);
                    else { settings.lightPreview = v; Saved(); }
                });
            body.Add(MakeButton("Back To Ornament",
                "From the Light Shell back to the ornament you paint. Your paint is carried over.",
                delegate { if (controller != null) controller.BackToOrnament(); }));

            // ---- Print ----
            body = ToolOptionsSidebarPage.AddSection(page, "Print").Content;
            Note("A Light Shell prints best cut in two (front / back) with each half lying on "
                 + "its cut face: no supports inside. Print Slice does the cut and the lay "
                 + "flat; glue the halves after.");
            body.Add(MakeButton("Print Slice",
                "Picks the Print Slice tool: cut the model into pieces and lay them flat on the bed.",
                delegate
                {
                    // Looks up the tools panel on the first click and caches it.
                    if (toolsPanel == null)
                        toolsPanel = FindObjectOfType<ToolsPanel>(true);
                    if (toolsPanel != null)
                        toolsPanel.SelectPrintSlice();
                }));
            body.Add(MakeButton("Export STL...",
                "The Export window with STL picked (millimeters, real size).",
                delegate
                {
                    // Searched on each click, inactive objects included; the click does nothing if
                    // no window exists. The plan is set before Open, so the window shows with STL
                    // picked and texture export off.
                    ExportWindow win = FindObjectOfType<ExportWindow>(true);
                    if (win == null)
                        return;
                    win.plan.meshFormat = Export.MeshExportFormat.Stl;
                    win.plan.exportTextures = false;   // a print has no paint
                    win.Open();
                }));

            // Syncs every widget once, now that all rows exist.
            Refresh();
        }

        /// <summary>
        /// Estimates the triangle count as segments × segments/2 × 4. 720 gives 1,036,800, shown as
        /// "1.0M"; 360 gives 259,200, shown as "259k".
        /// </summary>
        private static string ShellTris(int segments)
        {
            float tris = segments * (segments * 0.5f) * 4f;
            if (tris >= 1000000f)
                return (tris / 1000000f).ToString("0.0") + "M";
            return Mathf.RoundToInt(tris / 1000f) + "k";
        }

        private static string Mm0(float v)
        {
            return Mathf.RoundToInt(v) + " mm";
        }

        private static string Mm1(float v)
        {
            return v.ToString("0.0") + " mm";
        }

        private static string Mm2(float v)
        {
            return v.ToString("0.00") + " mm";
        }

        private void Slider(string label, float min, float max, Func<float> get,
            Action<float> set, Func<float, string> format, string explanation)
        {
            // Builds the row into the current body and keeps its handle for Refresh.
            sliders.Add(SidebarSliderRow.Build(body, label, min, max, get, set, format, explanation));
        }

        private void Tick(string label, string tooltip, Func<bool> get, Action<bool> set)
        {
            // The initial value is set silently, so building the row never runs set or Saved. The
            // getter is stored for Refresh.
            Toggle t = new Toggle(label);
            t.tooltip = tooltip;
            t.style.marginTop = 6f;
            t.SetValueWithoutNotify(get());
            CheckboxToggle.Attach(t, theme);
            t.RegisterValueChangedCallback(delegate(ChangeEvent<bool> e) { set(e.newValue); });
            body.Add(t);
            toggles.Add(t);
            toggleGets.Add(get);
        }

        /// <summary>
        /// Builds a labelled row using the same classes as slider rows. The initial index is set
        /// before onIndexChanged is subscribed, so that first SetIndex cannot call onPick.
        /// </summary>
        private DarkDropdown Dropdown(string label, List<string> choices, List<string> tips,
            int index, Action<int> onPick)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("slider-row");
            VisualElement head = new VisualElement();
            head.AddToClassList("slider-head");
            Label l = new Label(label);
            l.AddToClassList("slider-label");
            head.Add(l);
            row.Add(head);
            DarkDropdown drop = new DarkDropdown();
            drop.theme = theme;
            drop.SetChoices(choices);
            if (tips != null)
                drop.SetRowTooltips(tips);
            drop.SetIndex(index);
            drop.onIndexChanged += delegate(int i) { onPick(i); };
            row.Add(drop);
            body.Add(row);
            return drop;
        }

        private void Note(string text)
        {
            // Wraps long text instead of clipping it to one line.
            Label l = new Label(text);
            l.AddToClassList("tint-note");
            l.style.whiteSpace = WhiteSpace.Normal;
            body.Add(l);
        }

        /// <summary>
        /// Returns the button without adding it; callers add it to body themselves.
        /// </summary>
        private Button MakeButton(string text, string tooltip, Action onClick)
        {
            Button b = new Button();
            b.text = text;
            b.tooltip = tooltip;
            b.AddToClassList("tbtn");
            b.style.height = 28f;
            b.style.marginTop = 6f;
            b.clicked += onClick;
            AccentHoverButton.AttachAll(theme, b);
            return b;
        }
    }
}
