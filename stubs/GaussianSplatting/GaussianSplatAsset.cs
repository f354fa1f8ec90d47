// Stand-in for GaussianSplattingTorsavan.Runtime.GaussianSplatAsset (Gaussian-splat package, not available here): keeps the splats it is given, their bounds and chunk boxes; no GPU data.
using System;
using UnityEngine;

namespace GaussianSplattingTorsavan.Runtime
{
    public class GaussianSplatAsset : ScriptableObject
    {
        public enum VectorFormat
        {
            Norm11
        }

        public enum ColorFormat
        {
            Norm8x4
        }

        public enum SHFormat
        {
            Norm6
        }

        // Splats per chunk record; each record is 64 bytes with the chunk's position range as six floats from byte 16.
        const int kChunkSize = 256;
        const int kChunkBytes = 64;

        public int splatCount;
        public Vector3 boundsMin;
        public Vector3 boundsMax;
        public VectorFormat posFormat;
        public VectorFormat scaleFormat;
        public ColorFormat colorFormat;
        public SHFormat shFormat;
        public TextAsset chunkData;
        public byte[] rawChunkData;

        internal Vector3[] positions;
        internal Color[] colors;
        internal byte[] rawPosData;
        internal byte[] rawOtherData;
        internal byte[] rawColorData;
        internal byte[] rawSHData;

        public bool hasValidData
        {
            get { return splatCount > 0; }
        }

        /// <summary>
        /// Keeps the splats in Morton order of their positions, as chunks of neighbours, and works out
        /// the bounds and one chunk record per 256 splats.
        /// </summary>
        internal void SetSplats(Vector3[] pos, Color[] col)
        {
            int n = pos.Length;
            Vector3 min = n > 0 ? pos[0] : Vector3.zero;
            Vector3 max = min;
            for (int i = 1; i < n; i++)
            {
                min = Vector3.Min(min, pos[i]);
                max = Vector3.Max(max, pos[i]);
            }

            var keys = new ulong[n];
            var order = new int[n];
            Vector3 size = max - min;
            for (int i = 0; i < n; i++)
            {
                keys[i] = Morton(Cell(pos[i].x, min.x, size.x), Cell(pos[i].y, min.y, size.y), Cell(pos[i].z, min.z, size.z));
                order[i] = i;
            }
            Array.Sort(keys, order);

            positions = new Vector3[n];
            colors = new Color[n];
            for (int i = 0; i < n; i++)
            {
                positions[i] = pos[order[i]];
                colors[i] = col != null ? col[order[i]] : Color.white;
            }
            splatCount = n;
            boundsMin = min;
            boundsMax = max;
            rawChunkData = ChunkRecords(positions);
        }

        /// <summary>Keeps the five compiled layers as read; the position range comes from the chunk records.</summary>
        internal void SetLayers(byte[] pos, byte[] other, byte[] col, byte[] sh, byte[] chunks, int count)
        {
            rawPosData = pos;
            rawOtherData = other;
            rawColorData = col;
            rawSHData = sh;
            rawChunkData = chunks;
            splatCount = count;
            int records = chunks != null ? chunks.Length / kChunkBytes : 0;
            for (int c = 0; c < records; c++)
            {
                int off = c * kChunkBytes + 16;
                var lo = new Vector3(BitConverter.ToSingle(chunks, off), BitConverter.ToSingle(chunks, off + 8), BitConverter.ToSingle(chunks, off + 16));
                var hi = new Vector3(BitConverter.ToSingle(chunks, off + 4), BitConverter.ToSingle(chunks, off + 12), BitConverter.ToSingle(chunks, off + 20));
                boundsMin = c == 0 ? lo : Vector3.Min(boundsMin, lo);
                boundsMax = c == 0 ? hi : Vector3.Max(boundsMax, hi);
            }
        }

        static uint Cell(float v, float min, float size)
        {
            if (size <= 0f)
            {
                return 0;
            }
            return (uint)Mathf.Clamp((v - min) / size * 1023f, 0f, 1023f);
        }

        static ulong Morton(uint x, uint y, uint z)
        {
            ulong key = 0;
            for (int b = 0; b < 10; b++)
            {
                key |= (ulong)((x >> b) & 1) << (3 * b) | (ulong)((y >> b) & 1) << (3 * b + 1) | (ulong)((z >> b) & 1) << (3 * b + 2);
            }
            return key;
        }

        /// <summary>Only the position ranges are filled: colour, scale and SH ranges belong to GPU packing, which is not done here.</summary>
        static byte[] ChunkRecords(Vector3[] pos)
        {
            int count = (pos.Length + kChunkSize - 1) / kChunkSize;
            var bytes = new byte[count * kChunkBytes];
            for (int c = 0; c < count; c++)
            {
                int start = c * kChunkSize;
                int end = Math.Min(start + kChunkSize, pos.Length);
                Vector3 lo = pos[start];
                Vector3 hi = lo;
                for (int i = start + 1; i < end; i++)
                {
                    lo = Vector3.Min(lo, pos[i]);
                    hi = Vector3.Max(hi, pos[i]);
                }
                float[] range = { lo.x, hi.x, lo.y, hi.y, lo.z, hi.z };
                Buffer.BlockCopy(range, 0, bytes, c * kChunkBytes + 16, range.Length * 4);
            }
            return bytes;
        }
    }
}
