// The project's reading of one texture file name: which PBR slot it fills and how.
namespace JalnoNor.PBR
{
    /// <summary>
    /// What <see cref="PbrSetNaming.Classify"/> read from a file name. <see cref="stem"/> is the
    /// lower-case name without extension; <see cref="token"/> the slot word as it occurs in the stem.
    /// </summary>
    public class PbrSetMatch
    {
        public string file = "";
        public string stem = "";
        public string token = "";
        public PbrSetSlot slot = PbrSetSlot.None;
        public PbrPackedLayout layout = PbrPackedLayout.None;
        /// <summary>A normal map in the DirectX (Y down) convention.</summary>
        public bool normalIsDirectX;
        /// <summary>A gloss/smoothness map that must be inverted to give roughness.</summary>
        public bool invertToRoughness;

        public bool Recognized { get { return slot != PbrSetSlot.None; } }

        public override string ToString()
        {
            string s = slot.ToString();
            if (slot == PbrSetSlot.Packed) s += "/" + layout;
            if (normalIsDirectX) s += " dx";
            if (invertToRoughness) s += " inv";
            return s + (token.Length > 0 ? " [" + token + "]" : "");
        }
    }
}
