// The project's Pattern Maker: turns a picture into a seamless tile (offset and heal, or mirror) in a small window and saves it as a PNG.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.PatternMaker
{
    /// <summary>
    /// The window takes a source image, resamples it to a square tile of <see cref="tileSize"/>,
    /// runs the chosen method (<see cref="OffsetHealSeamMaker"/> or <see cref="MirrorTileMaker"/>) and
    /// shows the result; Save writes the tile as a PNG.
    /// </summary>
    public class PatternMakerController : MonoBehaviour
    {
        public UIDocument uiDocument;
        public StatusBarController statusBar;
        /// <summary>
        /// Clamped to 64..4096 in Generate.
        /// </summary>
        public int tileSize = 1024;
        public PatternMethod method = PatternMethod.OffsetHeal;

        /// <summary>
        /// Built on the first OpenWindow and kept afterwards; it is hidden, not destroyed, on
        /// close.
        /// </summary>
        private VisualElement overlay;
        private VisualElement preview;
        private Label info;
        /// <summary>
        /// Owned here: it is destroyed when a new picture replaces it and in OnDestroy.
        /// </summary>
        private Texture2D source;
        /// <summary>
        /// Reused while the tile size stays the same, and recreated when it changes.
        /// </summary>
        private Texture2D result;

        void Start()
        {
            if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
            // Looks up the dock button by name; without it the window opens only through
            // OpenWindow.
            Button dockBtn = uiDocument != null ? uiDocument.rootVisualElement.Q<Button>("patternfactory-dock-btn") : null;
            if (dockBtn != null) dockBtn.clicked += OpenWindow;
        }

        public void OpenWindow()
        {
            // If Build finds no UIDocument, overlay stays null and the window can't open.
            if (overlay == null) Build();
            if (overlay == null) return;
            overlay.style.display = DisplayStyle.Flex;
            overlay.BringToFront();
        }

        public void CloseWindow()
        {
            if (overlay != null) overlay.style.display = DisplayStyle.None;
        }

        private void Build()
        {
            if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
            if (uiDocument == null || uiDocument.rootVisualElement == null) return;
            overlay = new VisualElement();
            overlay.name = "pattern-maker-window";
            overlay.style.position = Position.Absolute;
            overlay.style.left = 120f;
            overlay.style.top = 80f;
            overlay.style.width = 360f;
            overlay.style.backgroundColor = new Color(0.141f, 0.153f, 0.18f, 0.98f);
            overlay.style.paddingLeft = overlay.style.paddingRight = 10f;
            overlay.style.paddingTop = overlay.style.paddingBottom = 8f;
            overlay.Add(new Label("Pattern Maker") { style = { unityFontStyleAndWeight = FontStyle.Bold } });
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.Add(new Button(PickSource) { text = "Choose Image..." });
            DarkDropdown methodDrop = new DarkDropdown();
            methodDrop.SetChoices(new List<string> { "Offset + Heal", "Mirror Tile" });
            // Index 0 is Offset + Heal, index 1 is Mirror Tile, which is the same mapping the
            // handler below uses.
            methodDrop.SetIndex(method == PatternMethod.MirrorTile ? 1 : 0);
            // A method change regenerates at once; Generate returns without doing anything until a
            // picture is chosen.
            methodDrop.onIndexChanged += i => { method = i == 1 ? PatternMethod.MirrorTile : PatternMethod.OffsetHeal; Generate(); };
            row.Add(methodDrop);
            overlay.Add(row);
            preview = new VisualElement();
            preview.style.width = 340f;
            preview.style.height = 340f;
            preview.style.marginTop = 6f;
            preview.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f, 1f);
            overlay.Add(preview);
            info = new Label("Choose a picture to make a seamless tile from.");
            info.style.whiteSpace = WhiteSpace.Normal;
            overlay.Add(info);
            VisualElement bottom = new VisualElement();
            bottom.style.flexDirection = FlexDirection.Row;
            bottom.style.justifyContent = Justify.FlexEnd;
            bottom.Add(new Button(Save) { text = "Save PNG..." });
            bottom.Add(new Button(CloseWindow) { text = "Close" });
            overlay.Add(bottom);
            // Built hidden; OpenWindow shows it.
            overlay.style.display = DisplayStyle.None;
            uiDocument.rootVisualElement.Add(overlay);
        }

        private void PickSource()
        {
            IList<TriLibCore.SFB.ItemWithStream> picks = NativeDialogs.OpenFilePanel("Choose a Picture", "",
                new[] { new TriLibCore.SFB.ExtensionFilter("Images", "png", "jpg", "jpeg", "tga", "bmp", "psd") }, false);
            // A cancelled or empty pick returns early and leaves the current picture and tile
            // unchanged.
            if (picks == null || picks.Count == 0 || picks[0] == null || string.IsNullOrEmpty(picks[0].Name)) return;
            Texture2D tex = ImageFileLoader.Load(picks[0].Name, false, false);
            if (tex == null)
            {
                Say("Could not read that picture: " + ImageFileLoader.LastError);
                return;
            }
            // The old picture is destroyed only after the new one loaded, so a failed load keeps
            // the previous one.
            if (source != null) Destroy(source);
            source = tex;
            Generate();
        }

        private void Generate()
        {
            if (source == null) return;
            // For example, a tileSize of 8192 gives 4096, and 10 gives 64.
            int n = Mathf.Clamp(tileSize, 64, 4096);
            Color32[] square = Resample(source, n);
            Color32[] tile;
            if (method == PatternMethod.MirrorTile)
            {
                MirrorTileMaker m = GetComponent<MirrorTileMaker>();
                // The maker component is added on first use and reused after that.
                if (m == null) m = gameObject.AddComponent<MirrorTileMaker>();
                tile = m.Generate(square, n);
            }
            else
            {
                OffsetHealSeamMaker h = GetComponent<OffsetHealSeamMaker>();
                if (h == null) h = gameObject.AddComponent<OffsetHealSeamMaker>();
                tile = h.Generate(square, n);
            }
            // On failure the previous tile and preview stay as they were.
            if (tile == null) { Say("The pattern could not be made."); return; }
            // Tiles are always square, so checking the width alone decides whether the texture's
            // size changed.
            if (result == null || result.width != n) { if (result != null) Destroy(result); result = new Texture2D(n, n, TextureFormat.RGBA32, false); }
            result.SetPixels32(tile);
            result.Apply(false);
            if (preview != null) preview.style.backgroundImage = new StyleBackground(result);
            if (info != null) info.text = "Seamless " + n + " x " + n + " tile (" + (method == PatternMethod.MirrorTile ? "mirrored" : "offset and healed") + ").";
        }

        private void Save()
        {
            if (result == null) { Say("Make a pattern first."); return; }
            TriLibCore.SFB.ItemWithStream pick = NativeDialogs.SaveFilePanel("Save Pattern", "", "pattern", "png");
            if (pick == null || string.IsNullOrEmpty(pick.Name)) return;
            // A name with no extension gets ".png"; a name with any other extension is kept as
            // given.
            string path = string.IsNullOrEmpty(Path.GetExtension(pick.Name)) ? pick.Name + ".png" : pick.Name;
            File.WriteAllBytes(path, result.EncodeToPNG());
            Say("Saved the pattern to " + path + ".");
        }

        /// <summary>A square, centre-cropped, nearest-sampled copy of the picture.</summary>
        private static Color32[] Resample(Texture2D tex, int n)
        {
            // GetPixels32 requires a CPU-readable texture, and its rows are bottom-up. The same
            // row order is kept in the output.
            Color32[] src = tex.GetPixels32();
            int w = tex.width, h = tex.height, side = Mathf.Min(w, h);
            // The crop is the largest centred square. For 1920x1080, side is 1080, ox is 420 and
            // oy is 0.
            int ox = (w - side) / 2, oy = (h - side) / 2;
            Color32[] dst = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                int sy = oy + Mathf.Min(side - 1, (int)((y + 0.5f) * side / n));
                for (int x = 0; x < n; x++)
                {
                    // Picks the source pixel under each target pixel's centre. With n = 1024 and
                    // side = 1080, x = 0 reads column 420 and x = 1023 reads column 1499.
                    int sx = ox + Mathf.Min(side - 1, (int)((x + 0.5f) * side / n));
                    dst[y * n + x] = src[sy * w + sx];
                }
            }
            return dst;
        }

        private void Say(string message)
        {
            // The message goes to both the window and the status bar, whichever of them exists.
            if (info != null) info.text = message;
            if (statusBar != null) statusBar.SetStatus(message);
        }

        private void OnDestroy()
        {
            // Frees the two textures this window owns.
            if (source != null) Destroy(source);
            if (result != null) Destroy(result);
        }
    }
}
