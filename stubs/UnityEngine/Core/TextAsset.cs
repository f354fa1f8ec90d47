// Stand-in for UnityEngine.TextAsset (Unity engine, not available here).
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset() : this("")
        {
        }

        public TextAsset(string text)
        {
            data = Encoding.UTF8.GetBytes(text ?? "");
        }

        /// <summary>
        /// The array is kept as given, not copied, so later changes to it show in text and bytes.
        /// </summary>
        internal TextAsset(byte[] bytes)
        {
            data = bytes;
        }

        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }

        public byte[] bytes
        {
            get { return (byte[])data.Clone(); }
        }

        public long dataSize
        {
            get { return data.Length; }
        }

        public override string ToString()
        {
            return text;
        }
    }
}
