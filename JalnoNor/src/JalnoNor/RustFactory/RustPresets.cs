// The project's rust factory presets: named looks that set the knobs, grouped for the presets page.
using System.Collections.Generic;
using JalnoNor.LabFactory;

namespace JalnoNor.RustFactory
{
    public static class RustPresets
    {
        /// <summary>
        /// These group keys are the same strings as the first argument of each LabPreset in Build.
        /// </summary>
        public static List<LabChoice> Groups()
        {
            return new List<LabChoice> { new LabChoice("bare", "Bare metal"), new LabChoice("painted", "Painted") };
        }

        public static List<LabPreset> Build()
        {
            // Each preset sets only the knobs it chains through B, T and N. The T values are keys
            // looked up by RustMaps: base in Metals, palette in Rust and paintColor in Paints.
            // Every key used here exists in its table, so none of them hits Find's fallback. Bare
            // presets switch paint off; painted presets pick paintColor and leave base unset.
            return new List<LabPreset>
            {
                new LabPreset("bare", "Flash rust", "A thin orange bloom on clean steel, days old.")
                    .B("paint", false).T("base", "steel").T("palette", "ochre").N("coverage", 0.35).N("haze", 0.7).N("crust", 0.1).N("age", 0.0),
                new LabPreset("bare", "Weathered steel", "Even, settled rust over the whole plate.")
                    .B("paint", false).T("base", "steel").T("palette", "iron").N("coverage", 0.8).N("crust", 0.5).N("age", 0.5).N("streaks", 0.3),
                new LabPreset("bare", "Heavy scale", "Old, flaking, pitted iron.")
                    .B("paint", false).T("base", "iron").T("palette", "dark").N("coverage", 0.9).N("crust", 0.9).N("pits", 0.6)
                    .N("flakes", 0.5).N("tubercles", 0.3).N("age", 0.9),
                new LabPreset("bare", "Verdigris copper", "Green patina on copper.")
                    .B("paint", false).T("base", "copper").T("palette", "verdigris").N("coverage", 0.55).N("crust", 0.3).N("streaks", 0.4),
                new LabPreset("painted", "Chipped paint", "Paint chipped back to metal, rust starting in the chips.")
                    .B("paint", true).T("paintColor", "olive").T("palette", "iron").N("coverage", 0.3).N("chip", 0.7).N("fade", 0.3),
                new LabPreset("painted", "Rust bleed", "Painted panel with rust running from its seams.")
                    .B("paint", true).T("paintColor", "grey").T("palette", "red").T("streakSource", "seam").N("coverage", 0.25)
                    .N("streaks", 0.8).N("streakLength", 0.6),
                new LabPreset("painted", "Blistered hull", "Paint lifted into blisters over rusting steel.")
                    .B("paint", true).T("paintColor", "navy").T("palette", "dark").N("coverage", 0.45).N("blisters", 0.7).N("fade", 0.5)
            };
        }
    }
}
