// Stand-in for TMPro.TMP_Text (TextMeshPro package, not available here): keeps text and style; no glyphs are laid out, so the text info stays empty.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        string content = "";
        readonly TMP_TextInfo info = new TMP_TextInfo();

        public virtual string text
        {
            get => content;
            set => content = value ?? "";
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public TMP_TextInfo textInfo => info;
        public Bounds textBounds => new Bounds(Vector3.zero, Vector3.zero);

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
