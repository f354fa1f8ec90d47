/*
 * Plugs the feather generator into the shared lab framework. Declare fills the inherited title,
 * knob, page, preset and map-kind fields and makes sure a FeatherTileGenerator sits on the same
 * GameObject. Render hands the settings to that generator, and Map, Swatch and Describe then read
 * the job it returned. Map only accepts a FeatherJob and sends each map kind to FeatherMaps.
 */
using System.Collections.Generic;
using UnityEngine;
using JalnoNor.LabFactory;
using JalnoNor.TextureFactory;

namespace JalnoNor.FeatherFactory
{
    /// <summary>
    /// Feather Factory. A seamless tile of overlapping feathers of one kind - body contour,
    /// wing covert, flight, hackle, loose plume or fluffy down - rendered into colour,
    /// normal, height and sheen maps.
    /// </summary>
    public class FeatherFactoryManager : LabFactoryManager
    {
        public FeatherTileGenerator generator;

        protected override void Declare()
        {
            title = "Feather Factory";
            shortName = "Feathers";
            prefsPrefix = "smp.featherfactory.";
            knobs = FeatherKnobTable.Build();
            pages = FeatherKnobTable.Pages();
            presets = FeatherPresets.Build();
            presetGroups = FeatherPresets.Groups();
            mapKinds = new List<LabChoice> { new LabChoice("color", "Color"), new LabChoice("normal", "Normal"),
                new LabChoice("height", "Height"), new LabChoice("sheen", "Sheen") };
            // None of these keys is read by FeatherContext.From or FeatherLattice.Build.
            remapOnly = new System.Collections.Generic.HashSet<string> { "palette", "contrast", "brightness", "invert",
                "normalStrength", "sheenBake", "sheenHue", "tileScale" };
            keepOnPreset = new List<string> { "normalStrength", "tileScale" };
            modelPage = "Model";
            // Reuses a component already on the object and adds one only when none is found, so
            // calling Declare again does not stack generators.
            if (generator == null) generator = GetComponent<FeatherTileGenerator>();
            if (generator == null) generator = gameObject.AddComponent<FeatherTileGenerator>();
        }

        public override LabJob Render(LabSettings s, int size)
        {
            // Without a generator there is no job, and null is returned.
            return generator != null ? generator.Render(s, size) : null;
        }

        public override Color32[] Map(LabJob job, string kind)
        {
            var j = job as FeatherJob;
            if (j == null) return null;
            if (kind == "normal") return FeatherMaps.Normal(j);
            if (kind == "height") return FeatherMaps.Height(j);
            if (kind == "sheen") return FeatherMaps.Sheen(j);
            // Any other kind, "color" included, gets the colour map.
            return FeatherMaps.Color(j);
        }

        public override List<Color32> Swatch(string knobKey, string value)
        {
            if (knobKey != "palette") return null;
            FeatherPalette p = FeatherPalettes.Get(value);
            var list = new List<Color32>();
            for (int i = 0; i < p.rgb.Length; i++)
                list.Add(new Color32((byte)p.rgb[i][0], (byte)p.rgb[i][1], (byte)p.rgb[i][2], 255));
            return list;
        }

        public override string Describe(LabJob job)
        {
            LabSettings s = job.s;
            string type = FeatherStyles.Get(s.Text("type")).name;
            // With default settings this reads the style name, then ", 8 across, seed 1".
            return type + ", " + s.Text("size") + " across, seed " + s.Int("seed");
        }
    }
}
