// Stand-in part of TriLib's FBX reader (not available here): decodes base64 split over several values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TriLibCore.Fbx
{
    public static class FBXBase64Chunks
    {
        /// <summary>
        /// The chunks joined are one base64 text; when they were padded one by one, each is decoded
        /// on its own and the bytes are joined.
        /// </summary>
        public static byte[] Decode(List<string> pieces)
        {
            var joined = new StringBuilder();
            foreach (var piece in pieces)
            {
                joined.Append(piece);
            }
            try
            {
                return Convert.FromBase64String(joined.ToString());
            }
            catch (FormatException)
            {
                var bytes = new MemoryStream();
                foreach (var piece in pieces)
                {
                    var part = Convert.FromBase64String(piece ?? "");
                    bytes.Write(part, 0, part.Length);
                }
                return bytes.ToArray();
            }
        }
    }
}
