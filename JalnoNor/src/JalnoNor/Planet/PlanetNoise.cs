/*
 * Holds two unrelated pieces. PlanetNoise is a set of static, stateless helpers: Hash3 maps an
 * integer lattice point and seed to 0..1, Value3 blends the eight hashed corners around a point
 * into smooth -1..1 noise, Fbm sums several Value3 octaves, and Smoothstep eases between two
 * edges. PlanetOptionBar is a MonoBehaviour that builds its UI Toolkit bar lazily the first time
 * it is shown with a document and settings present. It then writes user choices into
 * PlanetSettings, routes every change through Changed, and asks the controller for a live height
 * update or a rebuild. Each frame while visible, it ticks the chip popup and watches the sidebar
 * panel for open or close changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
namespace JalnoNor.Planet
{
    /// <summary>Small deterministic noise helpers (3D value noise and fractal brownian motion): the same seed always gives the same shape.</summary>
    public static class PlanetNoise
    {
        /// <summary>Cheap integer hash to 0..1 (avalanche-ish on all three coordinates).</summary>
        public static float Hash3(int i, int j, int k, int seed)
        {
            // The integer coordinates and seed are each multiplied by their own constant and XORed
            // together. The shift/multiply/shift steps that follow mix the high bits back into the
            // low bits.
            uint h = (uint)(i * 374761393 ^ j * 668265263 ^ k * 1274126177 ^ seed * 1442695041);
            h = (h ^ (h >> 13)) * 1274126177u;
            unchecked { h ^= h >> 16; }
            // Dividing by the largest uint maps the full range onto 0..1 inclusive at both ends.
            return (float)(h / 4294967295.0);
        }

        /// <summary>3D smooth value noise, -1..1 (trilinear with smoothstep easing).</summary>
        public static float Value3(float x, float y, float z, int seed)
        {
            // FloorToInt, not a cast, so negative inputs land in the lower cell. For example, x =
            // -0.5 gives ix = -1 and fx = 0.5.
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y), iz = Mathf.FloorToInt(z);
            float fx = x - ix, fy = y - iy, fz = z - iz;
            // The easing f*f*(3-2f) has zero slope at 0 and 1, so neighbouring cells meet without
            // creases. For example, fx = 0.25 gives ux = 0.0625 * 2.5 = 0.15625.
            float ux = fx * fx * (3f - 2f * fx), uy = fy * fy * (3f - 2f * fy), uz = fz * fz * (3f - 2f * fz);
            float c000 = Hash3(ix, iy, iz, seed), c100 = Hash3(ix + 1, iy, iz, seed);
            float c010 = Hash3(ix, iy + 1, iz, seed), c110 = Hash3(ix + 1, iy + 1, iz, seed);
            float c001 = Hash3(ix, iy, iz + 1, seed), c101 = Hash3(ix + 1, iy, iz + 1, seed);
            float c011 = Hash3(ix, iy + 1, iz + 1, seed), c111 = Hash3(ix + 1, iy + 1, iz + 1, seed);
            // Trilinear blend: first along x on the four cube edges, then along y, then along z.
            float x00 = c000 + (c100 - c000) * ux, x10 = c010 + (c110 - c010) * ux;
            float x01 = c001 + (c101 - c001) * ux, x11 = c011 + (c111 - c011) * ux;
            float y0 = x00 + (x10 - x00) * uy, y1 = x01 + (x11 - x01) * uy;
            // The blend stays within 0..1 because every corner hash does; the final step remaps
            // that to -1..1.
            return (y0 + (y1 - y0) * uz) * 2f - 1f;
        }

        /// <summary>Fractal brownian motion: noise built up over octaves (each finer and fainter), in -1..1 roughly. Same octaves+seed+freq = same pattern.</summary>
        public static float Fbm(Vector3 p, float freq, int octaves, int seed)
        {
            // amp starts at 0.5 and halves each octave, and norm collects the amplitudes. For 3
            // octaves that is 0.5 + 0.25 + 0.125 = 0.875.
            float sum = 0f, amp = 0.5f, f = freq, norm = 0f;
            for (int o = 0; o < octaves; o++)
            {
                // The fixed offsets shift the sample point, and seed + o*31 gives each octave its
                // own hash field, so the octaves are not scaled copies of one another.
                sum += amp * Value3(p.x * f + 11.7f, p.y * f + 3.1f, p.z * f + 7.9f, seed + o * 31);
                norm += amp; amp *= 0.5f; f *= 2.03f;
            }
            // Dividing by norm keeps the result in Value3's range for any octave count. With zero
            // octaves, both sum and norm stay 0, so at least one octave is needed for a number.
            return sum / norm;
        }

        /// <summary>Smooth 0..1 between a and b (for soft crater and shape boundaries).</summary>
        public static float Smoothstep(float a, float b, float x)
        {
            // The position of x between a and b, clamped to 0..1, is then eased. For example, a =
            // 0.2, b = 0.6, x = 0.4 gives t = 0.5, which returns 0.5.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
    }

    /// <summary>The generate/build bar for the planet generator, under the viewport: the Look dropdown, the Craters and Depth chips,
    /// Rebuild, and More, which toggles the sidebar panel (PlanetOptionsPanel) holding every other planet setting. The model is
    /// PlanetSettings, the work is PlanetController: the bar only talks to the settings and the controller.</summary>
    public class PlanetOptionBar : MonoBehaviour
    {
        public UnityEngine.UIElements.UIDocument uiDocument;
        public UIThemeController theme;
        public PlanetTool tool;
        public PlanetController controller;
        public PlanetSettings settings;
        public PlanetOptionsPanel optionsPanel;

        private UnityEngine.UIElements.VisualElement barRoot;
        private PopupChipBar chipBar;
        private DarkDropdown lookDrop;
        private UnityEngine.UIElements.Button moreBtn;
        /// <summary>
        /// Set by SetVisible; Update does nothing while it is false.
        /// </summary>
        private bool visible;
        /// <summary>
        /// The panel's open state as seen on the previous frame, so Update reacts only when it
        /// changes.
        /// </summary>
        private bool lastOpen;

        /// <summary>
        /// Shared by every instance, so the fallback icon is drawn at most once per run.
        /// </summary>
        private static Texture2D iconCache;

        public void SetVisible(bool on)
        {
            visible = on;
            // EnsureBar runs first because it leaves a new bar hidden; the display line after it
            // then shows it. If EnsureBar could not build yet, barRoot stays null and a later call
            // retries.
            if (on) { EnsureBar(); }
            if (barRoot != null) { barRoot.style.display = on ? UnityEngine.UIElements.DisplayStyle.Flex : UnityEngine.UIElements.DisplayStyle.None; }
            if (!on)
            {
                // Leaving the tool closes whatever was open so nothing stays floating over the viewport.
                if (chipBar != null) { chipBar.ClosePopup(); }
                if (lookDrop != null) { lookDrop.ClosePopup(); }
            }
            else
            {
                SyncFromTool();
            }
        }

        /// <summary>Pulls the look dropdown back in line with PlanetSettings.</summary>
        public void SyncFromTool()
        {
            if (settings == null) { return; }
            // The index is set only when it differs from the saved look.
            if (lookDrop != null && lookDrop.GetIndex() != settings.look) { lookDrop.SetIndex(settings.look); }
            if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        }

        private void Update()
        {
            if (!visible) { return; }
            // Tick receives the bar root on each visible frame, which keeps the shared value popup
            // working.
            if (chipBar != null && barRoot != null) { chipBar.Tick(barRoot); }
            bool open = optionsPanel != null && optionsPanel.IsOpen();
            if (open != lastOpen)
            {
                lastOpen = open;
                // The More button is cleared back to its stylesheet look both when the panel opens
                // and when it closes.
                SyncToggle(moreBtn, false);                      // a panel that closes itself gets the button rule back
                if (open) { optionsPanel.Refresh(); }             // pull it in line on every open
            }
        }

        // Every settings change goes through here: PlanetTool.SettingsChanged handles it. Standalone (no tool) it just saves.
        private void Changed()
        {
            if (tool != null) { tool.SettingsChanged(); }
            else if (settings != null) { settings.Save(); }
        }

        private void EnsureBar()
        {
            // Idempotent: once built, the bar is reused, and later calls only toggle its display.
            if (barRoot != null) { return; }
            if (uiDocument == null || uiDocument.rootVisualElement == null || settings == null) { return; }
            if (theme == null) { theme = FindObjectOfType<UIThemeController>(true); }
            UnityEngine.UIElements.VisualElement root = uiDocument.rootVisualElement;
            // Falls back through the named containers and finally to the document root, so the bar
            // always has a parent.
            UnityEngine.UIElements.VisualElement parent = root.Q("central-tool-settings") ?? root.Q("viewport-overlay")
                                                         ?? root.Q("app") ?? root;
            barRoot = new UnityEngine.UIElements.VisualElement();
            barRoot.name = "planet-options";
            // Ignore keeps the full-width row from taking pointer events itself, so only the inner
            // panel and its controls catch clicks.
            barRoot.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
            barRoot.style.flexDirection = UnityEngine.UIElements.FlexDirection.Row;
            barRoot.style.justifyContent = UnityEngine.UIElements.Justify.Center;
            barRoot.style.alignItems = UnityEngine.UIElements.Align.Center;

            UnityEngine.UIElements.VisualElement bar = MakePanel(0.92f);
            bar.style.height = 48f;
            chipBar = new PopupChipBar(uiDocument, theme);
            chipBar.chipWidth = 120f;
            chipBar.useValueBar = true;
            chipBar.compactChip = true;

            List<string> lookLabels = new List<string>();
            List<string> lookTips = new List<string>();
            for (int i = 0; i < PlanetLooks.Count; i++)
            {
                lookLabels.Add(PlanetLooks.Get(i).name);
                lookTips.Add(PlanetLooks.Get(i).tip);
            }
            lookDrop = new DarkDropdown();
            lookDrop.name = "planet-look-dropdown";
            lookDrop.theme = theme;
            lookDrop.valuePrefix = "Look: ";
            lookDrop.SetChoices(lookLabels);
            lookDrop.SetRowTooltips(lookTips);
            lookDrop.SetIndex(settings.look);
            lookDrop.style.width = 150f;
            lookDrop.style.flexShrink = 0f;
            lookDrop.tooltip = "Look: what kind of world it is (Moon, Mercury, Mars, Planetoid, Asteroid, Ice Moon). Needs Rebuild.";
            lookDrop.onIndexChanged += (i) =>
            {
                // Clamped so a dropdown index outside the look table never reaches the settings.
                settings.look = PlanetLooks.Clamp(i);
                settings.atmosphere = -1f;                        // each look has its own default: fall back to it instead of keeping the last look's tint
                Changed();
            };
            bar.Add(lookDrop);

            bar.Add(MakeDivider());
            // Both chips span 0..3 and show the value as a percent; for example, 1.5 reads "150%".
            // Craters only saves the value, leaving the change to a rebuild.
            bar.Add(chipBar.BuildChip("Craters", 0f, 3f,
                () => settings.craterAmount, (v) => { settings.craterAmount = v; Changed(); },
                (v) => Mathf.RoundToInt(v * 100f) + "%", "Craters: how many, against the look's own count. Needs Rebuild."));
            bar.Add(chipBar.BuildChip("Depth", 0f, 3f,
                () => settings.craterDepth, (v) => { settings.craterDepth = v; Changed(); if (controller != null) { controller.LiveHeight(); } },
                (v) => Mathf.RoundToInt(v * 100f) + "%", "Depth: how deep the craters and their rims are, against the look's own. Changes the planet right away."));

            bar.Add(MakeDivider());
            UnityEngine.UIElements.Button rebuildBtn = MakeButton("Rebuild", "The same planet (same layout) with the current look and settings applied. " + "Makes a new mesh and REPLACES the paint. New Planet (a new random layout) is in More...");
            rebuildBtn.clicked += () => { if (controller != null) { controller.Rebuild(); } };
            bar.Add(rebuildBtn);
            moreBtn = MakeButton("More...", "Every planet setting (detail, crater size and rays, lumpiness, hills, dark basins, " + "atmosphere, Rebuild This Planet) in the right sidebar.");
            moreBtn.clicked += () => { if (optionsPanel != null) { optionsPanel.Toggle(); } };
            bar.Add(moreBtn);

            chipBar.EnsurePopup();   // mount the shared value popup now
            barRoot.Add(bar);
            parent.Add(barRoot);
            // The bar is created hidden; SetVisible sets it to Flex.
            barRoot.style.display = UnityEngine.UIElements.DisplayStyle.None;
        }

        private void SyncToggle(UnityEngine.UIElements.Button b, bool on)
        {
            if (b == null) { return; }
            if (theme == null) { theme = FindObjectOfType<UIThemeController>(true); }
            if (on)
            {
                // Turning on uses both the accent classes and inline theme colours, when a theme
                // is found.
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
                // Resetting the inline colours to StyleKeyword.Null lets the stylesheet rules
                // decide again; removing the classes alone would leave the inline colours in
                // place.
                b.style.backgroundColor = StyleKeyword.Null;
                b.style.color = StyleKeyword.Null;
            }
        }

        private static UnityEngine.UIElements.VisualElement MakePanel(float alpha)
        {
            UnityEngine.UIElements.VisualElement p = new UnityEngine.UIElements.VisualElement();
            UnityEngine.UIElements.IStyle st = p.style;
            st.flexDirection = UnityEngine.UIElements.FlexDirection.Row;
            st.alignItems = UnityEngine.UIElements.Align.Center;
            st.paddingLeft = 8f; st.paddingRight = 8f; st.paddingTop = 5f; st.paddingBottom = 5f;
            // Near-black fill with the given alpha, plus a faint white 1px border on all four
            // sides and 10px rounded corners.
            st.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
            st.borderTopLeftRadius = 10f; st.borderTopRightRadius = 10f;
            st.borderBottomLeftRadius = 10f; st.borderBottomRightRadius = 10f;
            Color border = new Color(1f, 1f, 1f, 0.14f);
            st.borderTopWidth = 1f; st.borderBottomWidth = 1f; st.borderLeftWidth = 1f; st.borderRightWidth = 1f;
            st.borderTopColor = border; st.borderBottomColor = border; st.borderLeftColor = border; st.borderRightColor = border;
            return p;
        }

        private static UnityEngine.UIElements.Button MakeButton(string label, string tooltip)
        {
            UnityEngine.UIElements.Button b = new UnityEngine.UIElements.Button();
            b.text = label;
            b.tooltip = tooltip;
            b.AddToClassList("tbtn");
            // Edged style, same as the other tools' buttons.
            b.AddToClassList("tbtn-edged");
            UnityEngine.UIElements.IStyle st = b.style;
            st.height = 28f;
            st.marginLeft = 0f; st.marginRight = 6f; st.marginTop = 0f; st.marginBottom = 0f;
            return b;
        }

        private static UnityEngine.UIElements.VisualElement MakeDivider()
        {
            // A thin 1x22 vertical line that ignores picking, used between groups of controls.
            return new UnityEngine.UIElements.VisualElement
            {
                pickingMode = UnityEngine.UIElements.PickingMode.Ignore,
                style =
                {
                    width = 1f, height = 22f, marginLeft = 8f, marginRight = 8f,
                    backgroundColor = new Color(1f, 1f, 1f, 0.16f)
                }
            };
        }

        public void RefreshTheme()
        {
            if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
            SyncToggle(moreBtn, false);
        }

        /// <summary>A globe with a ring around it, in the tool-icon style (white shapes on transparent). Loaded
        /// from Resources/Icons/planet; when the file is missing it is drawn here, so the tool never shows an empty tab.</summary>
        public static Texture2D PlanetIcon()
        {
            // The Resources asset is looked up first on every call, and it wins over the drawn
            // cache whenever it loads.
            Texture2D loaded = Resources.Load<Texture2D>("Icons/planet");
            if (loaded != null) { return loaded; }
            if (iconCache != null) { return iconCache; }
            iconCache = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[64 * 64];
            Color32 white = new Color32(255, 255, 255, 255);
            // 31.5 is the centre between the middle pixels of a 64-wide grid, so the drawing is
            // symmetric.
            float c = 31.5f;                          // globe centre
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = x - c, dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // The globe is an outline: the pixels between radius 17 and 20.
                    bool globe = d >= 17f && d <= 20f;
                    // Ring: an ellipse tilted about 20 degrees, stroked, hidden inside the globe on its back half
                    float t1 = dx * 0.94f + dy * 0.34f, t2 = -dx * 0.34f + dy * 0.94f;
                    // The ellipse has semi-axes sqrt(841) = 29 and sqrt(64) = 8 along its tilted
                    // axes. An e value between 0.9 and 1.08 gives a stroke band around e = 1.
                    float e = Mathf.Sqrt(t1 * t1 / 841f + t2 * t2 / 64f);
                    // Inside the globe disc (d <= 20), only the half with t2 < 0 is drawn, so the
                    // ring passes behind the globe there.
                    bool ring = e >= 0.9f && e <= 1.08f && (d > 20f || t2 < 0f);
                    // Two small craters
                    float c1 = Mathf.Sqrt((dx + 5f) * (dx + 5f) + (dy - 6f) * (dy - 6f));
                    float c2 = Mathf.Sqrt((dx - 7f) * (dx - 7f) + (dy + 3f) * (dy + 3f));
                    bool crater = (c1 >= 3f && c1 <= 4.6f) || (c2 >= 2f && c2 <= 3.4f);
                    // Pixels that are not set keep their default all-zero value, which is fully
                    // transparent.
                    if (globe || ring || crater) { px[y * 64 + x] = white; }
                }
            }
            iconCache.SetPixels32(px);
            // Apply uploads the pixel array to the GPU texture; without it, the texture would not
            // show the drawing.
            iconCache.Apply();
            return iconCache;
        }

        private void OnDestroy()
        {
            if (lookDrop != null) { lookDrop.ClosePopup(); }
            // Removes the bar from whichever container EnsureBar attached it to, so no orphan UI
            // stays behind.
            if (barRoot != null && barRoot.parent != null) { barRoot.parent.Remove(barRoot); }
        }
    }
}
