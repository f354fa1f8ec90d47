namespace JalnoNor.PBR.Mpbr
{
    /// <summary>One payload handed to <see cref="MpbrWriter"/>: its tag, codec, colour space,
    /// bitmap size (0 when not a bitmap) and the encoded bytes, stored as they are.</summary>
    public class MpbrWriteEntry
    {
        public string tag = "";
        public string codec = "";
        public int colorSpace;
        public bool required;
        public int width;
        public int height;
        public byte[] data;
    }
}
