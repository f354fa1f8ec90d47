/*
 * Holds a fixed table of ten cloth presets (name, tooltip hint, smoothness, weight, stiffness,
 * wrinkle, weave pattern, thread size and weave strength), built on the first call to All and
 * cached in a static list. Later calls to All return that same list. Get looks a preset up by
 * index, Names lists the preset names in the same order, and DefaultFor maps a kind to one of the
 * index constants. The constants, Get's indices and Names' positions all depend on the order in
 * which All adds the presets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// What the cloth is MADE of, as distinct from what it is doing.
    /// </summary>
    public class FabricMaterialPreset
    {
        public string name;
        public string hint;     // for a tooltip
        public float smoothness;
        public float weight;
        public float stiffness;   // 0 limp .. 1 stiff
        public float wrinkle;     // how readily it creases
        // the pattern of the weave
        public FabricWeaveType weave;
        public float threadMm;    // the real size of a thread, in millimetres
        public float weaveStrength;
        /// <summary>
        /// These are positions in All's list, in the order the presets are added there. Inserting,
        /// removing or reordering a preset without changing these makes DefaultFor and any stored
        /// index pick a different cloth.
        /// </summary>
        public const int Cotton = 0, Linen = 1, Wool = 2, Silk = 3, Polyester = 4, Nylon = 5, Canvas = 6, Velvet = 7, RugPile = 8, Flatweave = 9;

        /// <summary>
        /// Null until the first call to All, then shared by every caller.
        /// </summary>
        static List<FabricMaterialPreset> all;

        public FabricMaterialPreset(string name, string hint, float smoothness, float weight, float stiffness,
            float wrinkle, FabricWeaveType weave, float threadMm, float weaveStrength)
        {
            this.name = name; this.hint = hint; this.smoothness = smoothness; this.weight = weight;
            this.stiffness = stiffness; this.wrinkle = wrinkle; this.weave = weave;
            this.threadMm = threadMm; this.weaveStrength = weaveStrength;
        }

        public static List<FabricMaterialPreset> All()
        {
            // Every call after the first returns this same list instance, so a change a caller
            // makes to it is seen by every other caller.
            if (all != null) return all;
            all = new List<FabricMaterialPreset>();

            // Positional arguments follow the constructor: smoothness, weight, stiffness, wrinkle,
            // then weave. For Cotton that is smoothness 0.18, weight 0.45, stiffness 0.45 and
            // wrinkle 0.35.
            all.Add(new FabricMaterialPreset("Cotton", "matte, medium weight, plain weave",
                0.18f, 0.45f, 0.45f, 0.35f, FabricWeaveType.Plain, threadMm: 0.9f, weaveStrength: 0.55f));
            all.Add(new FabricMaterialPreset("Linen", "dry and matte, slubby plain weave, creases easily",
                0.14f, 0.50f, 0.50f, 0.60f, FabricWeaveType.Plain, threadMm: 1.5f, weaveStrength: 0.8f));
            all.Add(new FabricMaterialPreset("Wool", "soft, heavy, diagonal twill",
                0.08f, 0.75f, 0.60f, 0.25f, FabricWeaveType.Twill, threadMm: 2.0f, weaveStrength: 0.7f));
            all.Add(new FabricMaterialPreset("Silk", "light and glossy, ripples fast",
                0.62f, 0.12f, 0.20f, 0.30f, FabricWeaveType.Satin, threadMm: 0.35f, weaveStrength: 0.25f));
            all.Add(new FabricMaterialPreset("Polyester", "smooth, slight sheen, light",
                0.34f, 0.30f, 0.40f, 0.30f, FabricWeaveType.Plain, threadMm: 0.6f, weaveStrength: 0.35f));
            all.Add(new FabricMaterialPreset("Nylon (flag)", "the usual outdoor flag cloth: light, a little shine",
                0.42f, 0.18f, 0.30f, 0.20f, FabricWeaveType.Plain, threadMm: 0.5f, weaveStrength: 0.35f));
            all.Add(new FabricMaterialPreset("Canvas", "stiff, heavy, coarse plain weave",
                0.12f, 0.85f, 0.85f, 0.20f, FabricWeaveType.Plain, threadMm: 2.4f, weaveStrength: 0.9f));
            all.Add(new FabricMaterialPreset("Velvet", "deep and soft, almost no shine",
                0.05f, 0.7f, 0.45f, 0.30f, FabricWeaveType.Pile, threadMm: 0.5f, weaveStrength: 0.45f));
            all.Add(new FabricMaterialPreset("Rug pile", "thick cut pile, heavy, lies flat",
                0.04f, 1.0f, 0.90f, 0.20f, FabricWeaveType.Pile, threadMm: 3.0f, weaveStrength: 0.85f));
            all.Add(new FabricMaterialPreset("Flatweave (kilim)", "woven rug, no pile, tight twill",
                0.10f, 0.85f, 0.75f, 0.35f, FabricWeaveType.Twill, threadMm: 3.0f, weaveStrength: 0.75f));
            return all;
        }

        public static FabricMaterialPreset Get(int index)
        {
            List<FabricMaterialPreset> a = All();
            // An index out of range falls back to Cotton instead of throwing, so Get(-1) and
            // Get(10) both return Cotton.
            if (index < 0 || index >= a.Count) index = 0;
            return a[index];
        }

        public static List<string> Names()
        {
            List<string> n = new List<string>();
            List<FabricMaterialPreset> a = All();
            // Names are added in All's order, so a name's position here is the index that Get
            // expects.
            for (int i = 0; i < a.Count; i++) n.Add(a[i].name);
            return n;
        }

        /// <summary>A sensible default for each kind - the panel shows it, and it can be changed.</summary>
        public static int DefaultFor(FabricKind kind)
        {
            // rugs default to rug pile, a flag to nylon, anything else to linen
            switch (kind)
            {
                // The round rug uses the same pile preset as the square rug.
                case FabricKind.Rug:      return FabricMaterialPreset.RugPile;
                case FabricKind.RoundRug: return FabricMaterialPreset.RugPile;
                case FabricKind.Flag:     return FabricMaterialPreset.Nylon;
                default:                  return FabricMaterialPreset.Linen;
            }
        }
    }
}
