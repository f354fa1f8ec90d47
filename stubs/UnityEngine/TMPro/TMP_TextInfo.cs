// Stand-in for TMPro.TMP_TextInfo and TMP_LineInfo (TextMeshPro package, not available here).
namespace TMPro
{
    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
    }

    public struct TMP_LineInfo
    {
        public float ascender;
        public float descender;
    }
}
