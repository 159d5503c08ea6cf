// Replacement of System.Half for net48 (which lacks it): IEEE 754 binary16, with bit-exact conversions from
// and to float (round to nearest, ties to even), GetBits/ToHalf of the raw bits, and IEEE equality.
using System.Runtime.InteropServices;

namespace System
{
    [Serializable]
    public struct Half : IEquatable<Half>
    {
        private readonly ushort _bits;

        private Half(ushort bits)
        {
            _bits = bits;
        }

        /// <summary>The raw binary16 bits.</summary>
        public static ushort GetBits(Half value) => value._bits;

        /// <summary>The half whose binary16 bits are given.</summary>
        public static Half ToHalf(ushort bits) => new Half(bits);

        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)] public float Float;
            [FieldOffset(0)] public uint Bits;
        }

        public static explicit operator Half(float value)
        {
            var f = new FloatBits { Float = value }.Bits;
            var sign = (ushort)((f >> 16) & 0x8000);
            var exponent = (int)((f >> 23) & 0xFF);
            var mantissa = f & 0x7FFFFF;
            if (exponent == 0xFF)
            {
                // Infinity stays infinity; NaN stays a (quiet) NaN with the top payload bits.
                return new Half((ushort)((uint)sign | 0x7C00u | (mantissa == 0 ? 0u : 0x200u | (mantissa >> 13))));
            }
            var e = exponent - 127 + 15;
            if (e >= 31)
            {
                return new Half((ushort)(sign | 0x7C00));
            }
            if (e <= 0)
            {
                // Subnormal half (or zero): value / 2^-24, rounded.
                if (e < -10)
                {
                    return new Half(sign);
                }
                return new Half((ushort)(sign | RoundShift(mantissa | 0x800000, 14 - e)));
            }
            // A rounding carry runs into the exponent, up to infinity, as it should.
            return new Half((ushort)(sign | RoundShift(((uint)e << 23) | mantissa, 13)));
        }

        /// <summary>value >> shift, rounded to nearest, ties to even.</summary>
        private static uint RoundShift(uint value, int shift)
        {
            var result = value >> shift;
            var rest = value & ((1u << shift) - 1);
            var half = 1u << (shift - 1);
            if (rest > half || (rest == half && (result & 1) != 0))
            {
                result++;
            }
            return result;
        }

        public static implicit operator float(Half value)
        {
            var h = (uint)value._bits;
            var sign = (h & 0x8000) << 16;
            var exponent = (h >> 10) & 0x1F;
            var mantissa = h & 0x3FF;
            uint f;
            if (exponent == 0x1F)
            {
                f = sign | 0x7F800000 | (mantissa << 13);
            }
            else if (exponent == 0)
            {
                // Zero or subnormal: mantissa * 2^-24 is exact in float.
                f = sign | new FloatBits { Float = mantissa * (1f / 16777216f) }.Bits;
            }
            else
            {
                f = sign | ((exponent - 15 + 127) << 23) | (mantissa << 13);
            }
            return new FloatBits { Bits = f }.Float;
        }

        public static bool operator ==(Half a, Half b) => (float)a == (float)b;

        public static bool operator !=(Half a, Half b) => !(a == b);

        public bool Equals(Half other) => this == other || (float.IsNaN(this) && float.IsNaN(other));

        public override bool Equals(object obj) => obj is Half other && Equals(other);

        public override int GetHashCode() => ((float)this).GetHashCode();

        public override string ToString() => ((float)this).ToString();
    }
}
