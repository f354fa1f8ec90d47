using System;
using System.IO;
using System.Text;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// Wraps glTF JSON and its binary buffer into a GLB file: the 12-byte header ("glTF", version 2,
    /// total length), a JSON chunk padded with spaces and a BIN chunk padded with zeros, each to 4 bytes.
    /// </summary>
    public static class GlbContainerWriter
    {
        private const uint Magic = 0x46546C67;
        private const uint JsonChunk = 0x4E4F534A;
        private const uint BinChunk = 0x004E4942;

        public static byte[] Build(string json, byte[] bin)
        {
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json ?? "{}");
            int jsonLen = Pad4(jsonBytes.Length);
            int binLen = bin != null && bin.Length > 0 ? Pad4(bin.Length) : 0;
            int total = 12 + 8 + jsonLen + (binLen > 0 ? 8 + binLen : 0);

            using (MemoryStream ms = new MemoryStream(total))
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                w.Write(2u);
                w.Write((uint)total);
                w.Write((uint)jsonLen);
                w.Write(JsonChunk);
                w.Write(jsonBytes);
                for (int i = jsonBytes.Length; i < jsonLen; i++) w.Write((byte)0x20);
                if (binLen > 0)
                {
                    w.Write((uint)binLen);
                    w.Write(BinChunk);
                    w.Write(bin);
                    for (int i = bin.Length; i < binLen; i++) w.Write((byte)0);
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        private static int Pad4(int n)
        {
            return (n + 3) & ~3;
        }
    }
}
