// Part of the Gaussian-splat package stand-in: reads positions, alphas and colours of a gzipped SPZ splat file (versions 2 and 3).
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace GaussianSplattingTorsavan.Runtime.Utils
{
    internal static class SplatSpzReader
    {
        const uint kMagic = 0x5053474E;
        const float kColorScale = 0.15f;

        /// <summary>
        /// After the 16-byte header (magic, version, count, SH degree, fractional bits, flags, reserved):
        /// positions as 24-bit signed fixed point, then one alpha byte and three colour bytes a splat.
        /// </summary>
        public static void Read(byte[] file, out Vector3[] positions, out Color[] colors)
        {
            byte[] bytes;
            using (var gz = new GZipStream(new MemoryStream(file), CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                gz.CopyTo(ms);
                bytes = ms.ToArray();
            }
            if (bytes.Length < 16 || BitConverter.ToUInt32(bytes, 0) != kMagic)
            {
                throw new InvalidDataException("not an SPZ file");
            }
            uint version = BitConverter.ToUInt32(bytes, 4);
            if (version < 2 || version > 3)
            {
                throw new InvalidDataException("SPZ version " + version + " is not read");
            }
            int n = checked((int)BitConverter.ToUInt32(bytes, 8));
            int fractBits = bytes[13];
            int posAt = 16, alphaAt = posAt + n * 9, colorAt = alphaAt + n;
            if (colorAt + n * 3 > bytes.Length)
            {
                throw new InvalidDataException("the file ends early");
            }

            float scale = 1f / (1 << fractBits);
            positions = new Vector3[n];
            colors = new Color[n];
            for (int i = 0; i < n; i++)
            {
                int p = posAt + i * 9;
                positions[i] = new Vector3(Fixed24(bytes, p) * scale, Fixed24(bytes, p + 3) * scale, Fixed24(bytes, p + 6) * scale);
                int c = colorAt + i * 3;
                colors[i] = new Color(Channel(bytes[c]), Channel(bytes[c + 1]), Channel(bytes[c + 2]), bytes[alphaAt + i] / 255f);
            }
        }

        static int Fixed24(byte[] b, int at)
        {
            int v = b[at] | b[at + 1] << 8 | b[at + 2] << 16;
            return (v & 0x800000) != 0 ? v - 0x1000000 : v;
        }

        // The byte holds dc * (0.15 * 255) + 127.5; the colour is 0.5 + SH_C0 * dc.
        static float Channel(byte b)
        {
            float dc = (b - 127.5f) / (kColorScale * 255f);
            return 0.5f + SplatPlyReader.SH_C0 * dc;
        }
    }
}
