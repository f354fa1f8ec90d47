/*
 * Builds and runs a collapsible sidebar page of planet options, made of sections of sliders,
 * dropdowns, notes and buttons. Each control reads and writes the shared settings object through
 * getter and setter lambdas. EnsureBuilt creates the page lazily on the first Toggle or Open, and
 * only once the UI document, its root and the settings all exist. Each setter writes its value,
 * then Saved either hands off to the tool or saves directly; a few setters also push a live change
 * to the controller. Refresh copies the settings back into the controls without firing their
 * callbacks, so changes made elsewhere show up.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.Planet
{
    public class PlanetOptionsPanel : MonoBehaviour
    {
        public UIDocument uiDocument;
        public UIThemeController theme;
        public PlanetController controller;
        public PlanetSettings settings;
        public ModeController modeController;
        public PlanetTool tool;

        /// <summary>
        /// One handle per slider, kept so RefreshAll can re-read each slider's getter and update
        /// what it shows.
        /// </summary>
        readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
        /// <summary>
        /// toggles and toggleGets are parallel lists, so index i in one matches index i in the
        /// other; Tick always appends to both together, and Refresh relies on that pairing.
        /// </summary>
        readonly List<Toggle> toggles = new List<Toggle>();
        readonly List<System.Func<bool>> toggleGets = new List<System.Func<bool>>();

        /// <summary>
        /// A null page means the UI is not built yet; Refresh and EnsureBuilt both test it. body is
        /// the content of the current section, and every widget helper adds to whatever body points
        /// at when it is called.
        /// </summary>
        VisualElement page, body;
        DarkDropdown lookDrop, textureDrop;

        ModeController MC()
        {
            // The lookup includes inactive objects and is cached, so it only searches again while
            // no ModeController has been found.
            if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
            return modeController;
        }

        // ---------- open / close ----------
        public bool IsOpen() { return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.PlanetOptions); }

        public void Toggle()
        {
            // Builds the page before the mode switch so there is a page for the tab to show, then
            // syncs its values.
            EnsureBuilt();
            var mc = MC();
            if (mc != null) mc.OnTabClicked(ModeController.UIMode.PlanetOptions);
            Refresh();
        }

        public void Close()
        {
            var mc = MC(); if (mc != null) mc.ClosePlanetOptions();
        }

        public void Open()
        {
            EnsureBuilt();
            // If the page is already open, this only refreshes it rather than setting the mode
            // again.
            if (IsOpen()) { Refresh(); return; }
            var mc = MC(); if (mc != null) mc.SetMode(ModeController.UIMode.PlanetOptions);
            Refresh();
        }

        public void Refresh()
        {
            // Before the page is built there are no controls to update.
            if (page == null) return;
            SidebarSliderRow.RefreshAll(sliders);
            for (int i = 0; i < toggles.Count; i++)
            {
                bool v = toggleGets[i]();
                // Only a toggle whose value differs is touched, and SetValueWithoutNotify keeps
                // its set callback from firing and saving again.
                if (toggles[i].value != v)
                {
                    toggles[i].SetValueWithoutNotify(v);
                    CheckboxToggle.Refresh(toggles[i], theme);
                }
            }
            // Dropdowns are reset only when their index is out of step with the settings.
            if (settings != null && lookDrop != null && lookDrop.GetIndex() != settings.look)
                lookDrop.SetIndex(settings.look);
            if (textureDrop != null && textureDrop.GetIndex() != TextureIndex())
                textureDrop.SetIndex(TextureIndex());
        }

        // Settings changed: the tool saves them and syncs its bar; without a tool they are saved here.
        void Saved()
        {
            if (tool != null) tool.SettingsChanged();
            else if (settings != null) settings.Save();
        }

        /// <summary>
        /// Maps the snapped texture size to a dropdown row: 1024 gives 0, 4096 gives 2, and
        /// anything else, including missing settings, gives 1. For example, a textureSize of 3000
        /// snaps to 2048 in Texture() and so gives row 1.
        /// </summary>
        int TextureIndex()
        {
            if (settings == null) return 1;
            switch (settings.Texture())
            {
                case 1024: return 0;
                case 4096: return 2;
                default: return 1;
            }
        }

        // right away, not at rebuild time: the visible planet follows the sliders.
        void Live() { if (controller != null) controller.LiveHeight(); }

        /// <summary>
        /// Air is saved and the atmosphere is rebuilt at once, so the glow follows the slider
        /// without a planet rebuild.
        /// </summary>
        void AirChanged() { Saved(); if (controller != null) controller.BuildAtmosphere(); }

        void EnsureBuilt()
        {
            if (page != null) return;
            // Returning here leaves page null, so a later Toggle or Open tries to build again.
            if (uiDocument == null || uiDocument.rootVisualElement == null || settings == null) return;
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

            page = ToolOptionsSidebarPage.BuildCollapsible(uiDocument.rootVisualElement,
                "planet-options-sidebar", "planet-options-body");
            if (page == null) return;
            var s = settings;

            var looks = new List<string>();
            var looksTips = new List<string>();
            // The names and tips lists are filled in look order, so a dropdown row index is also a
            // look index.
            for (int i = 0; i < PlanetLooks.Count; i++)
            {
                looks.Add(PlanetLooks.Get(i).name);
                looksTips.Add(PlanetLooks.Get(i).tip);
            }

            // body is reassigned at the start of each section, and the widgets that follow go into
            // that section.
            body = ToolOptionsSidebarPage.AddSection(page, "Planet").Content;
            Note("Crater Depth, Lumpiness, Hills and Air change the planet right away. Settings marked Needs Rebuild take effect on Rebuild This Planet (bottom of this page) or New Planet; both make a new mesh and REPLACE the paint.");
            lookDrop = Dropdown("Look", looks, looksTips, s.look, i =>
            {
                s.look = PlanetLooks.Clamp(i);
                s.atmosphere = -1f;   // the planet you just picked shows its own air, not the last one's override
                Saved();
            });
            Note("What kind of world it is. Needs Rebuild.");
            body.Add(MakeButton("New Planet", "A new planet in this look with these settings (a new random layout). Replaces the current planet and its paint.",
                () => { if (controller != null) controller.NewPlanet(s.look); }));

            textureDrop = Dropdown("Texture", new List<string> { "1024 x 1024", "2048 x 2048", "4096 x 4096" },
                new List<string> { "Fast, small files.", "Good for most planets.", "Sharp close-ups, 4x the memory of 2048." },
                TextureIndex(), i =>
                {
                    // This is the inverse of TextureIndex: row 0 stores 1024, row 2 stores 4096
                    // and any other row stores 2048.
                    s.textureSize = i == 0 ? 1024 : (i == 2 ? 4096 : 2048);
                    Saved();
                });
            Note("The paint texture size. Needs Rebuild.");
            // The slider runs from the settings' own pointsMin to pointsMax and stores a rounded
            // whole number; its label shows the resulting vertex count instead of the raw value.
            Slider("Detail", s.pointsMin, s.pointsMax, () => s.pointsPerFace, v => { s.pointsPerFace = Mathf.RoundToInt(v); Saved(); },
                v => VertText(Mathf.RoundToInt(v)),
                "How fine the mesh is. More detail = sharper small craters, a bigger file and a slower build. Needs Rebuild.");

            body = ToolOptionsSidebarPage.AddSection(page, "Craters").Content;
            Slider("Amount", 0f, 3f, () => s.craterAmount, v => { s.craterAmount = v; Saved(); }, Pct,
                "How many craters, against the look's own count. Needs Rebuild.");
            // Depth, Lumpiness and Hills call Live after saving so the visible mesh changes at
            // once; the other knobs only store their value until a rebuild.
            Slider("Depth", 0f, 3f, () => s.craterDepth, v => { s.craterDepth = v; Saved(); Live(); }, Pct,
                "How deep the craters and their rims are, against the look's own. Changes right away.");
            Slider("Size", 0.25f, 2.5f, () => s.craterSize, v => { s.craterSize = v; Saved(); }, Pct,
                "How big the craters run, smallest to biggest, against the look's own. Needs Rebuild.");
            Slider("Terraces", 0f, 1f, () => s.terraces, v => { s.terraces = v; Saved(); }, Pct,
                "Slumped steps on the inner walls of the biggest craters (like Copernicus on the Moon). 0 = smooth walls. Needs Rebuild.");
            Slider("Rays", 0f, 3f, () => s.rays, v => { s.rays = v; Saved(); }, Pct,
                "How many young craters keep bright rays of thrown-out dust. Needs Rebuild.");

            body = ToolOptionsSidebarPage.AddSection(page, "Shape").Content;
            Slider("Lumpiness", 0f, 4f, () => s.lumpiness, v => { s.lumpiness = v; Saved(); Live(); }, Pct,
                "How far the ball is pushed out of round. High = a potato-shaped asteroid. Changes right away.");
            Slider("Hills", 0f, 4f, () => s.hills, v => { s.hills = v; Saved(); Live(); }, Pct,
                "Rolling hills between the craters. Changes right away.");
            Slider("Dark Basins", 0f, 2.5f, () => s.basins, v => { s.basins = v; Saved(); }, Pct,
                "Dark smooth lowlands like the Moon's maria. They keep few small craters. Needs Rebuild.");

            body = ToolOptionsSidebarPage.AddSection(page, "Atmosphere").Content;
            Note("A glow of air around the rim, lit by the sun: blue by day, warm at the edge of night. Seen from space only. Changes right away.");
            // While atmosphere holds the -1 sentinel, the slider shows the look's own air
            // strength, so it never shows a negative value. Moving it stores an explicit override
            // in place of the sentinel.
            Slider("Air", 0f, 2f, () => s.atmosphere < 0f ? PlanetLooks.Get(s.look).atmosphere : s.atmosphere,
                v => { s.atmosphere = v; AirChanged(); }, Pct,
                "How strong the air glow is. 0 = none, 100% = Earth-like.");
            body.Add(MakeButton("Use The Look's Air", "Back to the look's own air: Mars has thin air, the Moon and the others have none.",
                () => { s.atmosphere = -1f; AirChanged(); Refresh(); }));

            // The rebuild button is added to the page rather than to a section body, so it sits
            // below all the sections.
            var rebuild = MakeButton("Rebuild This Planet", "The same planet (same layout) with every setting marked Needs Rebuild applied. Makes a new mesh and REPLACES the paint.",
                () => { if (controller != null) controller.Rebuild(); });
            var green = new Color(0.25f, 0.85f, 0.4f, 1f);
            rebuild.style.borderTopWidth = rebuild.style.borderBottomWidth = rebuild.style.borderLeftWidth = rebuild.style.borderRightWidth = 2f;
            rebuild.style.borderTopColor = rebuild.style.borderBottomColor = rebuild.style.borderLeftColor = rebuild.style.borderRightColor = green;
            rebuild.style.borderTopLeftRadius = rebuild.style.borderTopRightRadius = rebuild.style.borderBottomLeftRadius = rebuild.style.borderBottomRightRadius = 6f;
            rebuild.style.height = 32f;
            rebuild.style.marginTop = rebuild.style.marginLeft = rebuild.style.marginRight = rebuild.style.marginBottom = 12f;
            page.Add(rebuild);

            // Syncs every new control with the current settings once building is done.
            Refresh();
        }

        // ---------- widgets ----------
        string VertText(int n)
        {
            // Six cube faces of n by n points each. For example, n = 193 gives 193 × 193 × 6 =
            // 223494, shown as "223k verts"; the default maximum of 385 gives 889350, shown as
            // "889k verts".
            int verts = n * n * 6;
            if (verts < 1000000) return Mathf.RoundToInt(verts / 1000f).ToString() + "k verts";
            return (verts / 1000000f).ToString("0.0") + "M verts";
        }
        /// <summary>
        /// A multiplier shown as a whole percent, for example 1.35 becomes "135%".
        /// </summary>
        static string Pct(float v) { return Mathf.RoundToInt(v * 100f).ToString() + "%"; }

        void Slider(string label, float min, float max, System.Func<float> get, System.Action<float> set,
                    System.Func<float, string> format, string explanation)
        {
            // The handle is kept so Refresh can update the slider later.
            sliders.Add(SidebarSliderRow.Build(body, label, min, max, get, set, format, explanation));
        }

        void Tick(string label, string tooltip, System.Func<bool> get, System.Action<bool> set)
        {
            var toggle = new Toggle(label);
            toggle.tooltip = tooltip;
            toggle.style.marginTop = 6f;
            // The initial value is set without notify, so building the page does not trigger a
            // save.
            toggle.SetValueWithoutNotify(get());
            CheckboxToggle.Attach(toggle, theme);
            // Only changes made by the user reach the setter, because Refresh updates toggles
            // without notify.
            toggle.RegisterValueChangedCallback(e => set(e.newValue));
            body.Add(toggle);
            toggles.Add(toggle);
            toggleGets.Add(get);
        }

        DarkDropdown Dropdown(string label, List<string> choices, List<string> tips,
                              int index, System.Action<int> onPick)
        {
            var row = new VisualElement();
            // The row reuses the slider row's classes so the dropdown lines up with the sliders
            // around it.
            row.AddToClassList("slider-row");

            var head = new VisualElement();
            head.AddToClassList("slider-head");
            var lab = new Label(label);
            lab.AddToClassList("slider-label");
            head.Add(lab);
            row.Add(head);

            var drop = new DarkDropdown();
            drop.theme = theme;
            drop.SetChoices(choices);
            if (tips != null) drop.SetRowTooltips(tips);
            drop.SetIndex(index);
            // onPick receives the row index that was chosen; the callers map it to a look or a
            // texture size.
            drop.onIndexChanged += i => onPick(i);
            row.Add(drop);
            body.Add(row);
            return drop;
        }

        void Note(string text)
        {
            var note = new Label(text);
            note.AddToClassList("tint-note");
            note.style.whiteSpace = WhiteSpace.Normal;
            body.Add(note);
        }

        Button MakeButton(string text, string tooltip, System.Action onClick)
        {
            var button = new Button();
            button.text = text;
            button.tooltip = tooltip;
            button.AddToClassList("tbtn");
            button.style.height = 28f;
            button.style.marginTop = 6f;
            button.clicked += onClick;
            // Gives the button the theme's hover accent, as the other sidebar buttons have.
            AccentHoverButton.AttachAll(theme, button);
            return button;
        }
    }
}
