using System;
using System.Globalization;
using ProtoBuf;

namespace Thea2.Common
{
    /// <summary>
    /// Fixed-point number used for every gameplay value that client and server must agree on
    /// (attributes, health, damage, experience, delays). The value is kept as a whole number of
    /// thousandths in storage, so 1.5 is stored as 1500 and all arithmetic on it is integer
    /// arithmetic, identical on every machine.
    /// Only storage is serialized (protobuf member 1); the default value has storage 0, which is
    /// zero.
    /// Conversions: int and float convert implicitly (a float is rounded to the nearest
    /// thousandth), FInt to float only explicitly or through ToFloat.
    /// Multiplication and division round the result to the nearest thousandth (halves away from
    /// zero); dividing by zero gives MAX for a positive dividend, -MAX for a negative one and ZERO
    /// for zero, instead of throwing.
    /// </summary>
    [ProtoContract]
    public struct FInt : IComparable<FInt>, IEquatable<FInt>
    {
        /// <summary>
        /// Number of storage units in 1.0.
        /// </summary>
        public const long SCALE = 1000;

        /// <summary>
        /// The value times SCALE. For example, 2.25 is 2250 and -0.5 is -500.
        /// </summary>
        [ProtoMember(1)]
        public long storage;

        public static readonly FInt ZERO = FromStorage(0);
        public static readonly FInt ONE = FromStorage(SCALE);
        /// <summary>
        /// The largest value whose ToInt still fits in an int (int.MaxValue). Conversions from
        /// float and divisions by zero saturate here.
        /// </summary>
        public static readonly FInt MAX = FromStorage((long)int.MaxValue * SCALE);

        public FInt(int value)
        {
            storage = (long)value * SCALE;
        }

        /// <summary>
        /// Rounds to the nearest thousandth, so 0.95f (stored by float as 0.9499999) becomes
        /// exactly 0.95. NaN becomes zero, and values beyond MAX are clamped to MAX or -MAX.
        /// </summary>
        public FInt(float value)
        {
            storage = StorageFromDouble((double)value * SCALE);
        }

        public static FInt FromStorage(long storage)
        {
            FInt result;
            result.storage = storage;
            return result;
        }

        #region Conversions

        public int ToInt()
        {
            // Truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
            return (int)(storage / SCALE);
        }

        /// <summary>
        /// The value times ten, truncated toward zero: 1.25 gives 12.
        /// </summary>
        public int ToIntX10()
        {
            return (int)(storage / (SCALE / 10));
        }

        public float ToFloat()
        {
            return (float)((double)storage / SCALE);
        }

        /// <summary>
        /// Drops the fractional part in place. With round true the value is rounded to the nearest
        /// whole number instead (halves away from zero): 2.5 gives 3, while without it 2.5 gives 2.
        /// </summary>
        public void CutToInt(bool round = false)
        {
            if (round)
            {
                storage = RoundDiv(storage, SCALE) * SCALE;
            }
            else
            {
                storage = (storage / SCALE) * SCALE;
            }
        }

        public static implicit operator FInt(int value)
        {
            return new FInt(value);
        }

        public static implicit operator FInt(float value)
        {
            return new FInt(value);
        }

        public static explicit operator float(FInt value)
        {
            return value.ToFloat();
        }

        #endregion

        #region Statics

        public static FInt Max(FInt a, FInt b)
        {
            return a.storage >= b.storage ? a : b;
        }

        public static FInt Min(FInt a, FInt b)
        {
            return a.storage <= b.storage ? a : b;
        }

        /// <summary>
        /// Like Mathf.Lerp, t is clamped to 0..1: t 0 gives from, t 1 gives to.
        /// </summary>
        public static FInt Lerp(FInt from, FInt to, float t)
        {
            if (t <= 0f)
            {
                return from;
            }
            if (t >= 1f)
            {
                return to;
            }
            return from + (to - from) * t;
        }

        #endregion

        #region Arithmetic

        public static FInt operator -(FInt a)
        {
            return FromStorage(-a.storage);
        }

        public static FInt operator +(FInt a, FInt b)
        {
            return FromStorage(a.storage + b.storage);
        }

        public static FInt operator -(FInt a, FInt b)
        {
            return FromStorage(a.storage - b.storage);
        }

        public static FInt operator *(FInt a, FInt b)
        {
            return FromStorage(MulDiv(a.storage, b.storage, SCALE));
        }

        public static FInt operator /(FInt a, FInt b)
        {
            return FromStorage(Divide(a.storage, SCALE, b.storage));
        }

        public static FInt operator +(FInt a, int b)
        {
            return FromStorage(a.storage + (long)b * SCALE);
        }

        public static FInt operator -(FInt a, int b)
        {
            return FromStorage(a.storage - (long)b * SCALE);
        }

        public static FInt operator *(FInt a, int b)
        {
            return FromStorage(MulDiv(a.storage, b, 1));
        }

        public static FInt operator /(FInt a, int b)
        {
            return FromStorage(Divide(a.storage, 1, b));
        }

        public static FInt operator +(int a, FInt b)
        {
            return FromStorage((long)a * SCALE + b.storage);
        }

        public static FInt operator -(int a, FInt b)
        {
            return FromStorage((long)a * SCALE - b.storage);
        }

        public static FInt operator *(int a, FInt b)
        {
            return FromStorage(MulDiv(b.storage, a, 1));
        }

        public static FInt operator /(int a, FInt b)
        {
            return FromStorage(Divide((long)a * SCALE, SCALE, b.storage));
        }

        public static FInt operator +(FInt a, float b)
        {
            return a + new FInt(b);
        }

        public static FInt operator -(FInt a, float b)
        {
            return a - new FInt(b);
        }

        /// <summary>
        /// Multiplies by the float itself rather than by its rounded FInt form, so 10 * 0.45f is
        /// exactly 4.5.
        /// </summary>
        public static FInt operator *(FInt a, float b)
        {
            return FromStorage(StorageFromDouble(a.storage * (double)b));
        }

        public static FInt operator /(FInt a, float b)
        {
            if (b == 0f)
            {
                return FromStorage(Divide(a.storage, 1, 0));
            }
            return FromStorage(StorageFromDouble(a.storage / (double)b));
        }

        public static FInt operator +(float a, FInt b)
        {
            return new FInt(a) + b;
        }

        public static FInt operator -(float a, FInt b)
        {
            return new FInt(a) - b;
        }

        public static FInt operator *(float a, FInt b)
        {
            return b * a;
        }

        #endregion

        #region Comparison

        public static bool operator ==(FInt a, FInt b) { return a.storage == b.storage; }
        public static bool operator !=(FInt a, FInt b) { return a.storage != b.storage; }
        public static bool operator <(FInt a, FInt b) { return a.storage < b.storage; }
        public static bool operator >(FInt a, FInt b) { return a.storage > b.storage; }
        public static bool operator <=(FInt a, FInt b) { return a.storage <= b.storage; }
        public static bool operator >=(FInt a, FInt b) { return a.storage >= b.storage; }

        public static bool operator ==(FInt a, int b) { return a.storage == (long)b * SCALE; }
        public static bool operator !=(FInt a, int b) { return a.storage != (long)b * SCALE; }
        public static bool operator <(FInt a, int b) { return a.storage < (long)b * SCALE; }
        public static bool operator >(FInt a, int b) { return a.storage > (long)b * SCALE; }
        public static bool operator <=(FInt a, int b) { return a.storage <= (long)b * SCALE; }
        public static bool operator >=(FInt a, int b) { return a.storage >= (long)b * SCALE; }

        public static bool operator ==(int a, FInt b) { return (long)a * SCALE == b.storage; }
        public static bool operator !=(int a, FInt b) { return (long)a * SCALE != b.storage; }
        public static bool operator <(int a, FInt b) { return (long)a * SCALE < b.storage; }
        public static bool operator >(int a, FInt b) { return (long)a * SCALE > b.storage; }
        public static bool operator <=(int a, FInt b) { return (long)a * SCALE <= b.storage; }
        public static bool operator >=(int a, FInt b) { return (long)a * SCALE >= b.storage; }

        // A float is compared in its rounded FInt form, so FInt 0.95 equals 0.95f.
        public static bool operator ==(FInt a, float b) { return a.storage == new FInt(b).storage; }
        public static bool operator !=(FInt a, float b) { return a.storage != new FInt(b).storage; }
        public static bool operator <(FInt a, float b) { return a.storage < new FInt(b).storage; }
        public static bool operator >(FInt a, float b) { return a.storage > new FInt(b).storage; }
        public static bool operator <=(FInt a, float b) { return a.storage <= new FInt(b).storage; }
        public static bool operator >=(FInt a, float b) { return a.storage >= new FInt(b).storage; }

        public int CompareTo(FInt other)
        {
            return storage.CompareTo(other.storage);
        }

        public bool Equals(FInt other)
        {
            return storage == other.storage;
        }

        public override bool Equals(object obj)
        {
            return obj is FInt && ((FInt)obj).storage == storage;
        }

        public override int GetHashCode()
        {
            return storage.GetHashCode();
        }

        #endregion

        #region Text

        /// <summary>
        /// The value with up to three decimals and no trailing zeros, invariant culture: "12",
        /// "2.5", "-0.125".
        /// </summary>
        public override string ToString()
        {
            return ToString(true);
        }

        /// <summary>
        /// With showFraction false only the whole part is written, as ToInt gives it ("2" for 2.9);
        /// with true it is the same as ToString().
        /// </summary>
        public string ToString(bool showFraction)
        {
            if (!showFraction)
            {
                return ToInt().ToString(CultureInfo.InvariantCulture);
            }
            return ((decimal)storage / SCALE).ToString("0.###", CultureInfo.InvariantCulture);
        }

        #endregion

        #region Helpers

        static long StorageFromDouble(double value)
        {
            if (double.IsNaN(value))
            {
                return 0;
            }
            if (value >= MAX.storage)
            {
                return MAX.storage;
            }
            if (value <= -MAX.storage)
            {
                return -MAX.storage;
            }
            return (long)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// a / b rounded to the nearest whole number, halves away from zero. b must be positive.
        /// </summary>
        static long RoundDiv(long a, long b)
        {
            long q = a / b;
            long r = a % b;
            if (2 * Math.Abs(r) >= b)
            {
                q += a < 0 ? -1 : 1;
            }
            return q;
        }

        /// <summary>
        /// a * b / c rounded to the nearest, for c positive. Falls back to decimal arithmetic when
        /// the product does not fit in a long.
        /// </summary>
        static long MulDiv(long a, long b, long c)
        {
            long product;
            try
            {
                product = checked(a * b);
            }
            catch (OverflowException)
            {
                decimal d = Math.Round((decimal)a * b / c, MidpointRounding.AwayFromZero);
                if (d > long.MaxValue) return long.MaxValue;
                if (d < long.MinValue) return long.MinValue;
                return (long)d;
            }
            return RoundDiv(product, c);
        }

        /// <summary>
        /// a * scale / b rounded to the nearest, with the sign rules for b == 0 given on the type.
        /// </summary>
        static long Divide(long a, long scale, long b)
        {
            if (b == 0)
            {
                if (a > 0) return MAX.storage;
                if (a < 0) return -MAX.storage;
                return 0;
            }
            if (b < 0)
            {
                a = -a;
                b = -b;
            }
            return MulDiv(a, scale, b);
        }

        #endregion
    }
}
