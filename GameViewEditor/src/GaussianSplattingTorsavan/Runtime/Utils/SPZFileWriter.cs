using System;
using System.IO;
using System.IO.Compression;
using Unity.Mathematics;

namespace GaussianSplattingTorsavan.Runtime.Utils
{
    /// <summary>
    /// SPZ serializer (v2 / v3).
    ///
    /// File = GZip(16-byte header ‖ positions ‖ alphas ‖ colors ‖ scales ‖ rot ‖ sh).
    ///   positions: 9 bytes/point, 3 bytes per component, 12-bit fixed point x*(1<<12)
    ///   alphas   : 1 byte/point, linear alpha * 255                   (Sigmoid(opacity) * 0xff)
    ///   colors   : 3 bytes/point, dc0 * (0.15 * 0xff) + 127.5         (0.15 is SPZ's color scale)
    ///   scales   : 3 bytes/point, (log(scale) + 10) * 16
    ///   rot      : 4 bytes/point (v3) smallest-three, 3 bytes/point (v2) first-three
    ///   sh       : 45 bytes/point (15 coeffs * 3 channels), interleaved per coeff (k * 128 + 128)
    /// </summary>
    public static class SPZFileWriter
    {
        const uint kMagic = 0x5053474E; // "NGSP" in file byte order

        // SPZ fixed-point position scale: 1 << 12 = 4096.
        const int kFractBits = 12;
        const float kColorScale = 0.15f; // SPZ color scale
        const float kSqrt1_2 = 0.70710677f;

        /// <param name="version">3 = smallest-three quaternion (default, 4 bytes per rotation);
        /// 2 = first-three quaternion (3 bytes per rotation).</param>
        public static int WriteFile(string filePath, InputSplatData[] data, uint[] deleted, int version = 3)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("filePath");
            if (data == null) throw new ArgumentNullException("data");

            // deleted is a bitmask, 32 splats per word.
            int aliveCount = CountAlive(data, deleted);

            int shDegree = 3;  // wire byte 3
            int shCoeffs = 15;
            bool v3 = version >= 3;
            int rotBytes = v3 ? 4 : 3;

            var positions = new byte[aliveCount * 9];
            var alphas = new byte[aliveCount];
            var colors = new byte[aliveCount * 3];
            var scales = new byte[aliveCount * 3];
            var rotations = new byte[aliveCount * rotBytes];
            var sh = new byte[aliveCount * shCoeffs * 3];

            int k = 0;
            float fixedScale = (1 << kFractBits);
            for (int i = 0; i < data.Length; i++)
            {
                // i walks the input and k walks the packed output. They diverge once a splat is
                // skipped.
                if (IsSkipped(data, deleted, i)) continue;
                InputSplatData s = data[i];

                // positions: 12-bit fixed point, 3 bytes per component
                PackFixed24(positions, k * 9 + 0, s.pos.x * fixedScale);
                PackFixed24(positions, k * 9 + 3, s.pos.y * fixedScale);
                PackFixed24(positions, k * 9 + 6, s.pos.z * fixedScale);

                // alpha: linear, 255-scaled
                alphas[k] = ToU8(Sigmoid(s.opacity) * 255f);

                // SH0: SPZ's color scale (0.15*255) + 127.5
                colors[k * 3 + 0] = ToU8(s.dc0.x * (kColorScale * 255f) + 127.5f);
                colors[k * 3 + 1] = ToU8(s.dc0.y * (kColorScale * 255f) + 127.5f);
                colors[k * 3 + 2] = ToU8(s.dc0.z * (kColorScale * 255f) + 127.5f);

                // scale: log offset -10, step 16
                scales[k * 3 + 0] = ToU8((s.scale.x + 10f) * 16f);
                scales[k * 3 + 1] = ToU8((s.scale.y + 10f) * 16f);
                scales[k * 3 + 2] = ToU8((s.scale.z + 10f) * 16f);

                // rotation: v3 smallest-three (default) or v2 first-three.
                // rot holds w first; swizzle to xyzw.
                float4 qRaw = new float4(s.rot.x, s.rot.y, s.rot.z, s.rot.w);
                // rot.x holds w, hence the yzwx swizzle. A zero-length quaternion falls back to
                // identity.
                float4 qXyzw = math.normalizesafe(qRaw.yzwx, new float4(0, 0, 0, 1));
                if (v3) PackSmallestThree(rotations, k * 4, qXyzw);
                else PackFirstThree(rotations, k * 3, qXyzw);

                // SH bands 1..3: read planar (R block, G block, B block), written interleaved per coeff.
                PackPlanarShInterleaved(s, sh, k * shCoeffs * 3);
                k++;
            }

            // Create overwrites any existing file. Disposing the writers in reverse order finishes
            // the GZip stream before the file closes.
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            using (var gz = new GZipStream(fs, CompressionLevel.Optimal))
            using (var bw = new BinaryWriter(gz))
            {
                // Four uint32 values, written little-endian, form the 16-byte header. The section
                // order below must match the reader's.
                bw.Write(kMagic);
                bw.Write((uint)version);
                bw.Write((uint)aliveCount);
                // The low byte holds the SH degree and the next byte the fractional bits. For
                // example, 3 | (12 << 8) = 0x0C03, and the upper bytes are zero.
                uint flags = (uint)(shDegree & 0xFF) | (uint)(kFractBits << 8) | 0u;
                bw.Write(flags);
                bw.Write(positions);
                bw.Write(alphas);
                bw.Write(colors);
                bw.Write(scales);
                bw.Write(rotations);
                bw.Write(sh);
                bw.Flush();
            }

            // This can be less than data.Length when splats are skipped.
            return aliveCount;
        }

        static int CountAlive(InputSplatData[] data, uint[] deleted)
        {
            int n = 0;
            for (int i = 0; i < data.Length; i++)
                if (!IsSkipped(data, deleted, i)) n++;
            return n;
        }

        static bool IsSkipped(InputSplatData[] data, uint[] deleted, int i)
        {
            // A nonzero nor marks the splat as skipped.
            if (data[i].nor.sqrMagnitude > 0.0f) return true;
            if (deleted == null || deleted.Length == 0) return false;
            int w = i >> 5;
            int bit = i & 31;
            // Indices past the end of the mask count as not deleted.
            if ((uint)w >= (uint)deleted.Length) return false;
            return (deleted[w] & (1u << bit)) != 0;
        }

        static void PackFixed24(byte[] dst, int offset, float scaled)
        {
            // Only the low 24 bits are kept, in two's complement, so positions must lie within
            // ±2048 units (2^23 / 4096). For example, x = 1.5 gives 6144, stored as bytes 00 18
            // 00.
            int v = (int)math.round(scaled);
            dst[offset + 0] = (byte)(v & 0xFF);
            dst[offset + 1] = (byte)((v >> 8) & 0xFF);
            dst[offset + 2] = (byte)((v >> 16) & 0xFF);
        }

        /// <summary>SPZ v2: make w non-negative, pack x,y,z as bytes.</summary>
        static void PackFirstThree(byte[] dst, int offset, float4 q)
        {
            // v2 stores only x, y and z, so the reader assumes w ≥ 0. Negating keeps the same
            // rotation.
            if (q.w < 0f) q = -q;
            dst[offset + 0] = ToU8(q.x * 127.5f + 127.5f);
            dst[offset + 1] = ToU8(q.y * 127.5f + 127.5f);
            dst[offset + 2] = ToU8(q.z * 127.5f + 127.5f);
        }

        /// <summary>
        /// SPZ v3 "smallest three" packing: drop the largest-magnitude component,
        /// encode the other three as 10-bit fields (sign bit + 9-bit magnitude) with the drop index in the top 2 bits.
        /// </summary>
        static void PackSmallestThree(byte[] dst, int offset, float4 q)
        {
            // 1. find the largest-magnitude component
            int maxComp = 0;
            float maxAbs = math.abs(q.x);
            if (math.abs(q.y) > maxAbs) { maxComp = 1; maxAbs = math.abs(q.y); }
            if (math.abs(q.z) > maxAbs) { maxComp = 2; maxAbs = math.abs(q.z); }
            if (math.abs(q.w) > maxAbs) { maxComp = 3; }

            // 2. negate the whole quaternion if the dropped component is negative
            uint negate = q[maxComp] < 0f ? 1u : 0u;
            uint bits = (uint)maxComp;

            // 3. encode the three kept components in increasing component order
            for (int i = 0; i < 4; i++)
            {
                if (i == maxComp) continue;
                // The sign bit is flipped when the whole quaternion was negated. q and -q are the
                // same rotation, so the dropped component can be treated as positive.
                uint mag = (uint)((q[i] < 0f ? 1u : 0u) ^ negate);        // post-negation sign
                // The dropped component is the largest, so each kept one has magnitude at most
                // 1/√2 and maps to 0..511. For example, 0.5 / 0.7071 × 511 rounds to 361.
                uint mant = (uint)math.round(511f * (math.abs(q[i]) / kSqrt1_2));
                // This stops rounding near 1/√2 from overflowing the 9-bit field.
                if (mant > 511u) mant = 511u;
                // After three shifts of 10, the drop index sits in bits 31..30 and the first kept
                // component in bits 29..20.
                bits = (bits << 10) | (mag << 9) | mant;
            }

            // The 32-bit value is stored little-endian.
            dst[offset + 0] = (byte)(bits & 0xFFu);
            dst[offset + 1] = (byte)((bits >> 8) & 0xFFu);
            dst[offset + 2] = (byte)((bits >> 16) & 0xFFu);
            dst[offset + 3] = (byte)((bits >> 24) & 0xFFu);
        }

        unsafe static void PackPlanarShInterleaved(InputSplatData s, byte[] dst, int offset)
        {
            // This assumes the 45 SH floats follow sh1 contiguously: 15 red, then 15 green, then
            // 15 blue.
            float* rest = (float*)&s.sh1;
            for (int i = 0; i < 15; i++)
            {
                float r = rest[i];
                float g = rest[i + 15];
                float b = rest[i + 30];
                // A coefficient of 0 maps to 128. Values outside about -1..0.99 are clamped.
                dst[offset + i * 3 + 0] = ToU8(r * 128f + 128f);
                dst[offset + i * 3 + 1] = ToU8(g * 128f + 128f);
                dst[offset + i * 3 + 2] = ToU8(b * 128f + 128f);
            }
        }

        static byte ToU8(float x)
        {
            // Out-of-range values clamp to 0..255 rather than wrapping.
            int v = (int)math.round(x);
            if (v < 0) v = 0; else if (v > 255) v = 255;
            return (byte)v;
        }

        static float Sigmoid(float x) { return 1f / (1f + math.exp(-x)); }
    }
}
