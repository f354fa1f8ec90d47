/*
 * Plugs the rust generator into the shared lab framework. Declare fills the base-class fields with
 * this factory's knobs, pages, presets and map kinds, and makes sure a generator component exists.
 * Render hands the settings to that generator, and Map turns the resulting job into one colour
 * array per map kind. Swatch gives palette previews for the UI, and Describe gives a one-line
 * summary.
 */
using System.Collections.Generic;
using JalnoNor.LabFactory;
using UnityEngine;

namespace JalnoNor.RustFactory
{
    // The rust factory: declares its knobs, pages, presets and maps, and renders through
    // the tile generator.
    public class RustFactoryManager : LabFactoryManager
    {
        public RustTileGenerator generator;

        protected override void Declare()
        {
            title = "Rust Factory";
            shortName = "Rust";
            prefsPrefix = "smp.rustfactory.";
            presetsNote = "Every type is the same layer stack with different amounts, so mix " +
                "them freely on the other pages. A preset only sets the controls.";
            knobs = RustKnobTable.Build();
            pages = RustKnobTable.Pages();
            presets = RustPresets.Build();
            presetGroups = RustPresets.Groups();
            mapKinds = new List<LabChoice>
            {
                new LabChoice("color", "Color"), new LabChoice("normal", "Normal"),
                new LabChoice("height", "Height"), new LabChoice("rough", "Rough"),
                new LabChoice("metal", "Metal")
            };
            // All listed keys are colour, paint-look or model settings; none of the knobs
            // RustContext.From reads is among them.
            remapOnly = new HashSet<string> { "palette", "age", "variation", "base", "paintColor",
                "fade", "normalStrength", "tileScale", "onSurface" };
            keepOnPreset = new List<string> { "normalStrength", "tileScale", "onSurface" };
            modelPage = "Model";
            // Uses the assigned generator, else one on this GameObject, else adds a new one.
            if (generator == null) generator = GetComponent<RustTileGenerator>();
            if (generator == null) generator = gameObject.AddComponent<RustTileGenerator>();
        }

        public override LabJob Render(LabSettings s, int size)
        {
            return generator != null ? generator.Render(s, size) : null;
        }

        public override Color32[] Map(LabJob job, string kind)
        {
            // Jobs not produced by this factory give null; color, rough and metal all go through
            // Surface with the kind string.
            RustJob j = job as RustJob;
            if (j == null) return null;
            if (kind == "normal") return RustMaps.Normal(j);
            if (kind == "height") return RustMaps.Height(j);
            return RustMaps.Surface(j, kind);
        }

        public override List<Color32> Swatch(string knobKey, string value)
        {
            if (knobKey != "palette") return null;
            RustRamp r = RustPalettes.Find(RustPalettes.Rust, value);
            List<Color32> list = new List<Color32>();
            // Stops are read last to first, each as RGB with alpha 1.
            for (int i = r.stops.Length - 1; i >= 0; i--) list.Add(new Color(r.stops[i][0], r.stops[i][1], r.stops[i][2], 1f));
            return list;
        }

        public override string Describe(LabJob job)
        {
            LabSettings s = job.s;
            // For example: "Seed 7, coverage 0.45, painted".
            return "Seed " + s.Int("seed") + ", coverage " + s.Get("coverage").ToString("0.00") +
                   (s.Bool("paint") ? ", painted" : ", bare " + RustPalettes.Find(RustPalettes.Metals, s.Text("base")).name.ToLowerInvariant());
        }
    }
}
