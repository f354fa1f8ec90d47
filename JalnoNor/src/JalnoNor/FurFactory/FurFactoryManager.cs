/*
 * Holds the fur strand generator and its saved settings, and turns them into textures. BuildParams
 * snapshots the settings. RenderPixels runs the generator and maps its scalar field to colours
 * through invert, brightness and a palette. NormalPixels packs an optional normal field into RGB.
 * Both pixel paths produce rows top first, and PixelsToTexture flips them when creating the
 * texture. EnsureReady supplies the generator, presets and settings when they are missing, and
 * nearly every public method calls it first, so the manager works even before Awake has run.
 */
using System;
using System.Collections.Generic;
using JalnoNor.TextureFactory;
using UnityEngine;

namespace JalnoNor.FurFactory
{
    /// <summary>
    /// The Fur Factory's model: its strand generator, settings and coat presets, and the renders
    /// (colour tile, normal tile) made from them. Pixels come top row first; PixelsToTexture flips
    /// them into a texture.
    /// </summary>
    public class FurFactoryManager : MonoBehaviour
    {
        public FurStrandGenerator generator;
        public FurFactorySettings settings;
        /// <summary>
        /// Side length in pixels of the square tiles that the controller requests.
        /// </summary>
        public int outputSize = 1024;
        public List<string> paletteIds = new List<string>
        {
            "hide_tan", "hide_deer", "hide_fawn", "hide_chital", "hide_agouti", "hide_sable", "hide_grey",
            "hide_leopard", "hide_holstein", "fawn", "sable", "silver", "none"
        };
        /// <summary>
        /// The initializer builds a fresh list for each instance; EnsureReady rebuilds it if the
        /// list is emptied or set to null.
        /// </summary>
        public List<FurPreset> presets = BuildPresets();

        public static List<FurPreset> BuildPresets()
        {
            return new List<FurPreset>
            {
                new FurPreset("Short tan coat", "sleek and short, lying diagonally", "sleek", "short", "diagonal", "none", "hide_tan"),
                new FurPreset("Deer", "agouti tips, down the body", "agouti", "medium", "swirl", "none", "hide_deer"),
                new FurPreset("Fawn", "soft, spotted", "sleek", "short", "swirl", "spots", "hide_fawn"),
                new FurPreset("Axis deer", "spots with a dark back line", "sleek", "medium", "swirl", "backline", "hide_chital"),
                new FurPreset("Gray-brown deer", "banded agouti hair", "agouti", "medium", "down", "none", "hide_agouti"),
                new FurPreset("Sable", "dark, long and sleek", "sleek", "long", "down", "none", "hide_sable"),
                new FurPreset("Wolf", "gray, bristly, long", "bristly", "long", "swirl", "none", "hide_grey"),
                new FurPreset("Big cat", "short, flat, tawny", "sleek", "short", "down", "none", "hide_leopard"),
                new FurPreset("Pinto", "short cattle hair", "sleek", "short", "across", "none", "hide_holstein"),
                new FurPreset("Boar", "stiff standing bristles", "bristly", "medium", "parting", "none", "hide_agouti"),
                new FurPreset("Silver fox", "long silver fur", "agouti", "long", "swirl", "none", "silver"),
            };
        }

        private void Awake()
        {
            EnsureReady();
        }

        /// <summary>Fills whatever is missing: the generator, the presets, the saved settings.</summary>
        public void EnsureReady()
        {
            if (generator == null) generator = GetComponent<FurStrandGenerator>();
            // A generator is added to this GameObject when none exists, so after this line
            // generator is never null.
            if (generator == null) generator = gameObject.AddComponent<FurStrandGenerator>();
            if (presets == null || presets.Count == 0) presets = BuildPresets();
            // Settings are loaded only once; later calls keep the same instance, along with any
            // unsaved edits.
            if (settings == null && generator != null) settings = FurFactorySettings.Load(generator);
        }

        public bool CanGenerate()
        {
            EnsureReady();
            return generator != null && settings != null;
        }

        public void Save()
        {
            if (settings != null) settings.Save();
        }

        public void RollSeed()
        {
            EnsureReady();
            // The int overload's maximum is exclusive, so the seed falls in 1 to int.MaxValue - 1
            // and stays positive through the uint cast in BuildParams.
            settings.seed = UnityEngine.Random.Range(1, int.MaxValue);
        }

        /// <summary>Sets the coat, length, flow, markings and palette of preset index; tone and scale stay.</summary>
        public void ApplyPreset(int index)
        {
            EnsureReady();
            // An out-of-range index or missing settings leaves everything unchanged.
            if (settings == null || index < 0 || index >= presets.Count) return;
            FurPreset p = presets[index];
            settings.options["coat"] = p.coat;
            settings.options["length"] = p.length;
            settings.options["flow"] = p.flow;
            settings.options["markings"] = p.markings;
            settings.paletteId = p.paletteId;
        }

        public TfParams BuildParams()
        {
            EnsureReady();
            // Options are copied into a new dictionary, so later edits to either the params or the
            // settings do not affect the other.
            return new TfParams
            {
                seed = (uint)settings.seed,
                contrast = settings.contrast,
                midpoint = settings.midpoint,
                grain = settings.grain,
                options = new Dictionary<string, string>(settings.options),
            };
        }

        /// <summary>
        /// The coat as colour pixels, top row first. With a normal field the strands also write
        /// their normals into it. Invert runs before brightness.
        /// </summary>
        public Color32[] RenderPixels(int size, TfParams p, bool invert, double brightness, string paletteId, FurNormalField normals = null)
        {
            if (generator == null) return null;
            // Returns null if the generator yields no field; otherwise the field holds size by
            // size scalar values for the palette to colour.
            float[] field = generator.Generate(size, size, p, normals);
            if (field == null) return null;
            // Both steps change the field in place before the colour mapping.
            if (invert) TfField.InvertInPlace(field);
            TfField.ApplyBrightness(field, brightness);
            return TfColorMap.FieldToPixels(field, size, size, TfPalettes.Find(paletteId));
        }

        /// <summary>
        /// The normal field as a tangent-space normal map, top row first. The field's y grows down
        /// the rows, so green is flipped to point up the image.
        /// </summary>
        public Color32[] NormalPixels(FurNormalField field, double strength)
        {
            if (field == null) return null;
            int n = field.width * field.height;
            Color32[] px = new Color32[n];
            for (int i = 0; i < n; i++)
            {
                // ToByte maps -1..1 onto 0..255. A component of 0 gives 128, 1 gives 255, -1 gives
                // 0, and anything outside that range is clamped.
                field.Get(i, strength, out double x, out double y, out double z);
                px[i] = new Color32(ToByte(x), ToByte(-y), ToByte(z), 255);
            }
            return px;
        }

        public Texture2D PixelsToTexture(Color32[] topDown, int size, string name)
        {
            if (topDown == null) return null;
            // Texture rows start at the bottom, so the top-first pixels are flipped before the
            // texture is built.
            return TfField.MakeTexture(TfColorMap.FlipRows(topDown, size, size), size, size, name);
        }

        public Texture2D Generate(int size)
        {
            if (!CanGenerate()) return null;
            // Renders with the saved invert, brightness and palette, and names the texture
            // "FurFactoryTile".
            return PixelsToTexture(RenderPixels(size, BuildParams(), settings.invert, settings.brightness, settings.paletteId), size, "FurFactoryTile");
        }

        public Texture2D GenerateNormal(int size)
        {
            if (!CanGenerate()) return null;
            FurNormalField field = new FurNormalField(size, size);
            // The colour field this returns is discarded; the call is made only so that the
            // strands write into the normal field.
            generator.Generate(size, size, BuildParams(), field);
            // settings.normalStrength scales the normals before they are packed into bytes.
            return PixelsToTexture(NormalPixels(field, settings.normalStrength), size, "FurFactoryNormal");
        }

        /// <summary>The matching preset's label, else the coat's name, followed by "fur".</summary>
        public string OutputName()
        {
            EnsureReady();
            // The first preset that matches coat, length, flow, markings and palette all at once
            // wins. For example, agouti, medium, down and none with hide_agouti gives "Gray-brown
            // deer fur".
            for (int i = 0; i < presets.Count; i++)
            {
                FurPreset p = presets[i];
                if (p.coat == Opt("coat") && p.length == Opt("length") && p.flow == Opt("flow")
                    && p.markings == Opt("markings") && p.paletteId == settings.paletteId)
                    return p.label + " fur";
            }
            string coat = Opt("coat");
            if (string.IsNullOrEmpty(coat)) return "Fur";
            // The fallback capitalises the coat option, so "bristly" becomes "Bristly fur"; an
            // empty or missing coat gives plain "Fur".
            return char.ToUpperInvariant(coat[0]) + coat.Substring(1) + " fur";
        }

        private string Opt(string key)
        {
            // Missing settings or a missing key read as the empty string, which no preset built in
            // BuildPresets matches.
            return settings != null && settings.options.TryGetValue(key, out string v) ? v : "";
        }

        /// <summary>
        /// v*0.5+0.5 moves -1..1 onto 0..1; the result is then scaled to 255, rounded and clamped.
        /// </summary>
        private static byte ToByte(double v)
        {
            return (byte)Math.Max(0, Math.Min(255, Math.Round((v * 0.5 + 0.5) * 255.0)));
        }
    }
}
