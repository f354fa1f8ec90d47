/*
 * Builds and drives a collapsible sidebar page of texturize settings inside a UI Toolkit document.
 * The page is built lazily on the first Toggle call, and only once the document root and the
 * settings object exist. Each slider and checkbox reads through a getter and writes the settings
 * object through a setter lambda, which then calls Saved. Saved notifies the tool or, when there
 * is no tool, saves the settings directly. Slider handles, toggles and toggle getters are kept in
 * lists so Refresh can pull values back in after the settings change elsewhere. Opening and
 * closing go through a mode controller that is looked up on first use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class TexturizeOptionsPanel:MonoBehaviour {
        public UIDocument uiDocument;
        public UIThemeController theme;
        public TexturizeTool tool;
        public TexturizeSettings settings;
        public ModeController modeController;

        /// <summary>
        /// page stays null until EnsureBuilt succeeds, and both EnsureBuilt and Refresh treat that
        /// as the "not built" flag; body is the section that Slider, Tick and Note currently add
        /// to, and it is reassigned before each section.
        /// </summary>
        VisualElement page, body;
        readonly List<SidebarSliderRow.Handle> sliders = new();
        readonly List<Toggle> toggles = new();
        /// <summary>
        /// Parallel to toggles by index, since Tick appends to both lists together and Refresh
        /// pairs toggles[i] with toggleGets[i].
        /// </summary>
        readonly List<Func<bool>> toggleGets = new();

        /// <summary>
        /// Cached lookup that also finds inactive objects; if none exists it returns null and every
        /// caller skips its mode call.
        /// </summary>
        ModeController MC() {
            if(modeController == null) modeController = FindObjectOfType<ModeController>(true);
            return modeController;
        }

        public bool IsOpen() => ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.TexturizeOptions);

        /// <summary>
        /// Builds first so Refresh has controls to update, then refreshes after the tab click so
        /// the page opens showing current values; if the build could not happen, Refresh returns at
        /// once.
        /// </summary>
        public void Toggle() {
            EnsureBuilt();
            var mode = MC();
            if(mode != null) mode.OnTabClicked(ModeController.UIMode.TexturizeOptions);
            Refresh();
        }

        public void Close() {
            var mode = MC();
            if(mode != null) mode.CloseTexturizeOptions();
        }

        /// <summary>Re-read the slider and toggle values, so a change made from outside
        /// the page shows up here.</summary>
        public void Refresh() {
            // Nothing to sync before the first successful build.
            if(page == null) return;
            SidebarSliderRow.RefreshAll(sliders);
            for(int i = 0;i < toggles.Count;i++) {
                var v = toggleGets[i]();
                // Only toggles whose value differs are touched, and SetValueWithoutNotify keeps
                // the change callback from firing, so Refresh never writes the settings or calls
                // Saved.
                if(toggles[i].value != v) {
                    toggles[i].SetValueWithoutNotify(v);
                    CheckboxToggle.Refresh(toggles[i], theme);
                }
            }
        }

        /// <summary>
        /// Prefers tool.SettingsChanged, and settings.Save runs only when there is no tool; with
        /// neither, the change stays in memory.
        /// </summary>
        void Saved() {
            if(tool != null) tool.SettingsChanged();
            else if(settings != null) settings.Save();
        }

        // ---- build ----

        void EnsureBuilt() {
            // Makes the build run once; later calls return here.
            if(page != null) return;
            // The lambdas below need settings, and returning with page still null lets a later
            // Toggle try again.
            if(uiDocument == null || uiDocument.rootVisualElement == null || settings == null)
                return;
            // theme may still be null after this and is passed on as is.
            if(theme == null) theme = FindObjectOfType<UIThemeController>(true);

            page = ToolOptionsSidebarPage.BuildCollapsible(uiDocument.rootVisualElement,
                "texturize-options-sidebar", "texturize-options-body");
            // A null page leaves the panel unbuilt, so the next Toggle retries.
            if(page == null) return;

            // The lambdas capture this local, so assigning a different settings object later does
            // not rebind the built controls.
            var s = settings;

            body = ToolOptionsSidebarPage.AddSection(page, "Height Map").Content;
            Note("Light = raised, dark = sunk. A seamless (tiling) image looks best. Every setting here takes effect on the next click on the model; clicking a part you just textured REPLACES its texture.");
            body.Add(MakeButton("Choose Image...",
                "Pick a grayscale image from disk as the height map (PNG, JPG, TGA, TIFF, PSD, EXR, HDR, BMP). The built-in patterns are in the top bar's Height list.",
                () => { if(tool != null) tool.ChooseImage(); }));
            // Stored as a whole number, and the label shows "off" at 0, e.g. 3.6 becomes blurPx 4
            // and reads "4 px".
            Slider("Blur", 0f, 16f, () => s.blurPx, v => { s.blurPx = Mathf.RoundToInt(v); Saved(); },
                v => Mathf.RoundToInt(v) == 0 ? "off" : Mathf.RoundToInt(v) + " px",
                "Softens the height map before it is laid on: rounder bumps, no jagged steps from a noisy or low-bit image.");
            Tick("Invert", "Swap light and dark: what was raised is sunk.",
                () => s.invert, v => { s.invert = v; Saved(); });
            Tick("Symmetric", "50% gray stays on the surface; white stands out, black sinks in (half the Depth each way). Keeps the part about the same size.",
                () => s.symmetric, v => { s.symmetric = v; Saved(); });

            body = ToolOptionsSidebarPage.AddSection(page, "Placement").Content;
            // The range comes from the settings object's own limits, so the slider follows
            // whatever bounds it declares.
            Slider("Repeats", s.minRepeats, s.maxRepeats, () => s.repeats, v => { s.repeats = v; Saved(); },
                v => Times(v), "How many times the map repeats across the model's largest side (every projection except UV). More = smaller bumps.");
            Slider("UV Repeats", s.minRepeats, s.maxRepeats, () => s.uvRepeats, v => { s.uvRepeats = v; Saved(); },
                v => Times(v), "UV projection only: how many times the map repeats across one UV square.");
            // Snapped to whole degrees before storing, e.g. 44.6 becomes 45.
            Slider("Rotation", 0f, 360f, () => s.rotationDeg, v => { s.rotationDeg = Mathf.Round(v); Saved(); },
                v => Mathf.RoundToInt(v) + " deg", "Turns the map on the surface. On Cylinder and Sphere any angle but 0 / 90 / 180 / 270 can show a seam where the wrap closes.");
            // Offsets span 0..1 of one repeat and are shown as percent, e.g. 0.25 reads "25%".
            Slider("Offset Across", 0f, 1f, () => s.offsetU, v => { s.offsetU = v; Saved(); }, v => Pct(v),
                "Slides the map sideways by a share of one repeat.");
            Slider("Offset Up", 0f, 1f, () => s.offsetV, v => { s.offsetV = v; Saved(); }, v => Pct(v),
                "Slides the map up / down by a share of one repeat.");
            Slider("Blend", 1f, 16f, () => s.blendPower, v => { s.blendPower = v; Saved(); },
                v => v.ToString("0.0"), "Triplanar only: how soft the change is where one side's projection meets the next. Low = wide soft blend, high = a quick switch (Box is the hardest).");
            Slider("Cap Angle", 10f, 89f, () => s.capAngleDeg, v => { s.capAngleDeg = Mathf.Round(v); Saved(); },
                v => Mathf.RoundToInt(v) + " deg", "Cylinder only: faces tipped more than this from the side (toward straight up / down) take a flat top projection instead of the wrap.");

            body = ToolOptionsSidebarPage.AddSection(page, "Keep Flat").Content;
            Note("For printing: faces that point (nearly) straight up or down get no texture and stay exactly flat, edges included. Bottom Angle 5 deg keeps the face that sits on the print bed flat. 0 = off. Up is the viewport's up (use the Level tool first if the model is tilted).");
            Slider("Top Angle", 0f, 90f, () => s.topAngleDeg, v => { s.topAngleDeg = Mathf.Round(v); Saved(); },
                v => Deg(v), "Faces within this angle of facing straight UP stay smooth.");
            Slider("Bottom Angle", 0f, 90f, () => s.bottomAngleDeg, v => { s.bottomAngleDeg = Mathf.Round(v); Saved(); },
                v => Deg(v), "Faces within this angle of facing straight DOWN stay smooth.");

            body = ToolOptionsSidebarPage.AddSection(page, "Detail").Content;
            // Values under 0.1 get three decimals so small depths stay readable, e.g. 0.05 reads
            // "0.050%" and 0.5 reads "0.50%".
            Slider("Depth", s.minDepthPct, s.maxDepthPct, () => s.depthPct, v => { s.depthPct = v; Saved(); },
                v => (v < 0.1f ? v.ToString("0.000") : v.ToString("0.00")) + "%",
                "How far white stands out, as a share of the model's largest side.");
            Slider("Detail", s.minDetailPct, s.maxDetailPct, () => s.detailPct, v => { s.detailPct = v; Saved(); },
                v => v.ToString("0.00") + "%", "The longest edge after subdividing, as a share of the model's largest side. Half the Detail = four times the triangles.");
            // Stored in steps of 50k, e.g. 1234 becomes round(24.68) * 50 = 1250; labels switch to
            // millions at 1000, so 2500 reads "2.5M" and 800 reads "800k".
            Slider("Max Triangles", s.minTrisK, s.maxTrisKLimit, () => s.maxTrisK,
                v => { s.maxTrisK = Mathf.Round(v / 50f) * 50f; Saved(); },
                v => v >= 1000f ? (v / 1000f).ToString("0.##") + "M" : Mathf.RoundToInt(v) + "k",
                "The most triangles one part may end with. If Detail would make more, the longest edges are split first and the rest stay coarser (the status bar says so). Big numbers take memory and time; most slicers handle 2-5 million.");

            // Pulls the current settings into every control once all sections exist.
            Refresh();
        }

        /// <summary>
        /// 0.256 becomes "26%".
        /// </summary>
        static string Pct(float v) => Mathf.RoundToInt(v * 100f) + "%";
        /// <summary>
        /// Rounds first, so anything below 0.5 reads "off".
        /// </summary>
        static string Deg(float v) => Mathf.RoundToInt(v) == 0 ? "off" : Mathf.RoundToInt(v) + " deg";
        /// <summary>
        /// Two decimals below 10 and one from 10 up, e.g. 2.345 reads "2.35x" and 12.34 reads
        /// "12.3x".
        /// </summary>
        static string Times(float v) => v.ToString(v < 10f ? "0.##" : "0.#") + "x";

        /// <summary>
        /// Adds the row to the current body and keeps its handle in sliders so Refresh can reach
        /// it.
        /// </summary>
        void Slider(string label, float min, float max, Func<float> get, Action<float> set, Func<float, string> format, string explanation)
            => sliders.Add(SidebarSliderRow.Build(body, label, min, max, get, set, format, explanation));

        void Tick(string label, string tooltip, Func<bool> get, Action<bool> set) {
            var t = new Toggle(label) { tooltip = tooltip };
            t.style.marginTop = 6;
            // Sets the starting value without notify so building the page does not call set and
            // Saved.
            t.SetValueWithoutNotify(get());
            CheckboxToggle.Attach(t, theme);
            // Each user change goes to set, which in every use above writes the settings and calls
            // Saved.
            t.RegisterValueChangedCallback(e => set(e.newValue));
            body.Add(t);
            toggles.Add(t);
            toggleGets.Add(get);
        }

        void Note(string text) {
            var l = new Label(text);
            l.AddToClassList("tint-note");
            l.style.whiteSpace = WhiteSpace.Normal;
            body.Add(l);
        }

        Button MakeButton(string text, string tooltip, Action onClick) {
            var b = new Button(onClick) { text = text, tooltip = tooltip };
            b.AddToClassList("tbtn");
            b.style.height = 28;
            b.style.marginTop = 6;
            // AttachAll takes an array, so the single button is wrapped in one.
            AccentHoverButton.AttachAll(theme, new[] { b });
            return b;
        }
}
