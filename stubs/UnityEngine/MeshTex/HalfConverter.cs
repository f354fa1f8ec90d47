// Half-precision float conversion used by the Unity stand-in's mesh and texture formats.
using System;

namespace UnityEngine
{
    internal static class HalfConverter
    {
        public static float ToFloat(ushort h)
        {
            int sign = (h >> 15) & 1;
            int exp = (h >> 10) & 0x1f;
            int mant = h & 0x3ff;
            float v;
            if (exp == 0)
            {
                v = mant * (1f / 16777216f);
            }
            else if (exp == 31)
            {
                v = mant == 0 ? float.PositiveInfinity : float.NaN;
            }
            else
            {
                v = (float)((1.0 + mant / 1024.0) * Math.Pow(2, exp - 15));
            }
            return sign == 1 ? -v : v;
        }

        public static ushort FromFloat(float f)
        {
            int bits = BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
            int sign = (bits >> 16) & 0x8000;
            int exp = ((bits >> 23) & 0xff) - 127 + 15;
            int mant = bits & 0x7fffff;
            if (float.IsNaN(f))
            {
                return (ushort)(sign | 0x7e00);
            }
            if (exp >= 31)
            {
                return (ushort)(sign | 0x7c00);
            }
            if (exp <= 0)
            {
                if (exp < -10)
                {
                    return (ushort)sign;
                }
                mant |= 0x800000;
                int shift = 14 - exp;
                int half = mant >> shift;
                if (((mant >> (shift - 1)) & 1) != 0)
                {
                    half++;
                }
                return (ushort)(sign | half);
            }
            int result = sign | (exp << 10) | (mant >> 13);
            if ((mant & 0x1000) != 0)
            {
                result++;
            }
            return (ushort)result;
        }
    }
}
