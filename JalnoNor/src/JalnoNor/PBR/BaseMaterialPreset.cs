/*
 * Maps each preset kind to fixed metalness and roughness values written onto a BaseMaterialValues,
 * and gives the button name and tooltip text for each kind.
 */
namespace JalnoNor.PBR
{
    /// <summary>
    /// The one-click base materials: each sets metalness and roughness and leaves AO, height and
    /// the albedo tint as they are.
    /// </summary>
    public static class BaseMaterialPreset
    {
        public enum Kind
        {
            AllPlastic,
            AllMetal,
            Matte,
            Polished
        }

        public static void Apply(BaseMaterialValues values, Kind kind)
        {
            // A null target is ignored rather than raising.
            if (values == null) return;
            switch (kind)
            {
                case Kind.AllMetal:
                    values.metallic = 1f;
                    values.rough = 0.35f;
                    break;
                case Kind.Matte:
                    values.metallic = 0f;
                    values.rough = 0.9f;
                    break;
                case Kind.Polished:
                    values.metallic = 0f;
                    values.rough = 0.1f;
                    break;
                // AllPlastic lands here, as does any value not listed; DisplayName and Description
                // also report such values as plastic.
                default:
                    values.metallic = 0f;
                    values.rough = 0.5f;
                    break;
            }
            values.Clamp();
        }

        /// <summary>
        /// Short label for the preset's button; AllPlastic shows as Plastic and AllMetal as Metal.
        /// </summary>
        public static string DisplayName(Kind kind)
        {
            switch (kind)
            {
                case Kind.AllMetal: return "Metal";
                case Kind.Matte: return "Matte";
                case Kind.Polished: return "Polished";
                default: return "Plastic";
            }
        }

        /// <summary>
        /// Each text repeats the numbers Apply sets, so changing a preset in Apply means editing
        /// its text here too.
        /// </summary>
        public static string Description(Kind kind)
        {
            switch (kind)
            {
                case Kind.AllMetal: return "Fully metallic with a satin sheen (metal 1, rough 0.35).";
                case Kind.Matte: return "Non-metal with a dull, chalky finish (metal 0, rough 0.9).";
                case Kind.Polished: return "Non-metal with a glossy, lacquered finish (metal 0, rough 0.1).";
                default: return "Non-metal with a plain plastic finish (metal 0, rough 0.5).";
            }
        }
    }
}
