using UnityEngine;

// ModularPBR plugin - folder mapping: one PBR channel slot.

namespace JalnoNor.ModularPbrFactory
{
    public class ModularPbrSlot
    {
        public string tag = "";         // color | normal | rough | metal | ao | height | opacity | emissive
        public string label = "";
        public Texture2D tex;
        /// <summary>
        /// Decides the decode colour space in the reader, so it must be set before a file is
        /// assigned.
        /// </summary>
        public bool linear = true;      // color space as decoded: sRGB color = false, everything else = true

        // Byte presence next to the texture, for the save path's convert decision.
        public string sourcePath = "";  // file the bytes came from, "" if none
        /// <summary>
        /// rawCodec and rawBytes are always set and cleared together; a null rawBytes means the
        /// save path re-encodes.
        /// </summary>
        public string rawCodec = "";    // "png" or "jpeg", set only while rawBytes valid
        public byte[] rawBytes;         // verbatim bytes - the PNG rides its container as-is
        public string note = "";        // transform / re-encode note for display

        public bool Filled { get { return tex != null; } }

        public void Clear()
        {
            // The slot owns its texture: Clear destroys it, so nothing else may keep using it
            // afterwards.
            if (tex != null) Object.Destroy(tex);
            tex = null;
            sourcePath = "";
            rawBytes = null;
            rawCodec = "";
            note = "";
        }
    }
}
