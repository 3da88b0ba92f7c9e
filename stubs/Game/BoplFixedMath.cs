// Stand-in for the game's deterministic maths: the fixed-point number BoplFixedMath.Fix and the vector Vec2.
using System;
using System.Globalization;

namespace BoplFixedMath
{
    // Signed 64-bit fixed point with 32 fractional bits: the value is raw / 2^32.
    public struct Fix : IEquatable<Fix>, IComparable<Fix>
    {
        public readonly long raw;

        private const int FractionBits = 32;
        private const long OneRaw = 1L << FractionBits;
        private const double OneDouble = 4294967296.0;

        private Fix(long raw)
        {
            this.raw = raw;
        }

        public static Fix FromRaw(long raw) => new Fix(raw);

        public static readonly Fix Zero = FromRaw(0);
        public static readonly Fix One = FromRaw(OneRaw);
        public static readonly Fix MaxValue = FromRaw(long.MaxValue);
        public static readonly Fix MinValue = FromRaw(long.MinValue);
        public static readonly Fix Pi = (Fix)Math.PI;
        public static readonly Fix PiOver2 = (Fix)(Math.PI / 2.0);
        public static readonly Fix PiTimes2 = (Fix)(Math.PI * 2.0);

        // Conversions into Fix are explicit only, so a mixed expression like fix * 2f stays a float product.
        public static explicit operator Fix(int v) => FromRaw((long)v << FractionBits);
        public static explicit operator Fix(long v) => FromRaw(v << FractionBits);
        public static explicit operator Fix(double v) => FromRaw(Saturate(Math.Round(v * OneDouble)));
        public static explicit operator Fix(float v) => (Fix)(double)v;

        // To integers: truncation toward zero.
        public static explicit operator int(Fix f) => (int)(f.raw / OneRaw);
        public static explicit operator long(Fix f) => f.raw / OneRaw;
        public static explicit operator double(Fix f) => f.raw / OneDouble;
        // Implicit for the look code that hands a Fix to a float (it also serves (float)fix).
        public static implicit operator float(Fix f) => (float)(f.raw / OneDouble);

        public static Fix operator +(Fix a, Fix b) => FromRaw(a.raw + b.raw);
        public static Fix operator -(Fix a, Fix b) => FromRaw(a.raw - b.raw);
        public static Fix operator -(Fix a) => FromRaw(-a.raw);
        public static Fix operator *(Fix a, Fix b) => FromRaw(Saturate(((Int128)a.raw * b.raw) >> FractionBits));

        public static Fix operator /(Fix a, Fix b)
        {
            if (b.raw == 0) throw new DivideByZeroException("Fix division by zero");
            return FromRaw(Saturate(((Int128)a.raw << FractionBits) / b.raw));
        }

        // C# remainder: the result keeps the sign of the dividend.
        public static Fix operator %(Fix a, Fix b) => FromRaw(a.raw % b.raw);

        public static bool operator ==(Fix a, Fix b) => a.raw == b.raw;
        public static bool operator !=(Fix a, Fix b) => a.raw != b.raw;
        public static bool operator <(Fix a, Fix b) => a.raw < b.raw;
        public static bool operator >(Fix a, Fix b) => a.raw > b.raw;
        public static bool operator <=(Fix a, Fix b) => a.raw <= b.raw;
        public static bool operator >=(Fix a, Fix b) => a.raw >= b.raw;

        // Modulo with a result in [0, |b|) whatever the sign of a.
        public static Fix SlowMod(Fix a, Fix b)
        {
            long m = a.raw % b.raw;
            if (m < 0) m += Math.Abs(b.raw);
            return FromRaw(m);
        }

        public static Fix Abs(Fix a) => a.raw < 0 ? FromRaw(-a.raw) : a;
        public static Fix Min(Fix a, Fix b) => a.raw <= b.raw ? a : b;
        public static Fix Max(Fix a, Fix b) => a.raw >= b.raw ? a : b;
        public static Fix Clamp(Fix v, Fix lo, Fix hi) => v.raw < lo.raw ? lo : v.raw > hi.raw ? hi : v;
        public static Fix Clamp01(Fix v) => Clamp(v, Zero, One);
        public static int Sign(Fix a) => a.raw > 0 ? 1 : a.raw < 0 ? -1 : 0;

        // Nearest integer; halves go up.
        public static Fix Round(Fix a) => FromRaw((a.raw + OneRaw / 2) & ~(OneRaw - 1));

        // Exact integer square root of raw * 2^32 (a double guess, then corrected); negative input gives zero.
        public static Fix Sqrt(Fix a)
        {
            if (a.raw <= 0) return Zero;
            UInt128 n = (UInt128)(ulong)a.raw << FractionBits;
            UInt128 x = (UInt128)Math.Sqrt((double)n);
            while (x * x > n) x--;
            while ((x + 1) * (x + 1) <= n) x++;
            return FromRaw((long)x);
        }

        // Trigonometry in radians, computed through double and rounded back the same way every time.
        public static Fix Sin(Fix a) => (Fix)Math.Sin((double)a);
        public static Fix Cos(Fix a) => (Fix)Math.Cos((double)a);
        public static Fix Atan2(Fix y, Fix x) => (Fix)Math.Atan2((double)y, (double)x);

        private static long Saturate(Int128 v) => v > long.MaxValue ? long.MaxValue : v < long.MinValue ? long.MinValue : (long)v;

        private static long Saturate(double v) => v >= 9.2233720368547758e18 ? long.MaxValue : v <= -9.2233720368547758e18 ? long.MinValue : (long)v;

        public bool Equals(Fix other) => raw == other.raw;
        public override bool Equals(object obj) => obj is Fix f && f.raw == raw;
        public override int GetHashCode() => raw.GetHashCode();
        public int CompareTo(Fix other) => raw.CompareTo(other.raw);
        public override string ToString() => ((double)this).ToString("0.######", CultureInfo.InvariantCulture);
    }
}

// The game's deterministic 2D vector (global namespace).
public struct Vec2 : IEquatable<Vec2>
{
    public BoplFixedMath.Fix x, y;

    public Vec2(BoplFixedMath.Fix x, BoplFixedMath.Fix y)
    {
        this.x = x;
        this.y = y;
    }

    // Unit vector at an angle in radians: (cos, sin).
    public Vec2(BoplFixedMath.Fix angle)
    {
        x = BoplFixedMath.Fix.Cos(angle);
        y = BoplFixedMath.Fix.Sin(angle);
    }

    public static readonly Vec2 zero = new Vec2(BoplFixedMath.Fix.Zero, BoplFixedMath.Fix.Zero);
    public static readonly Vec2 up = new Vec2(BoplFixedMath.Fix.Zero, BoplFixedMath.Fix.One);
    public static readonly Vec2 down = new Vec2(BoplFixedMath.Fix.Zero, -BoplFixedMath.Fix.One);
    public static readonly Vec2 right = new Vec2(BoplFixedMath.Fix.One, BoplFixedMath.Fix.Zero);

    public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
    public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
    public static Vec2 operator *(Vec2 a, BoplFixedMath.Fix s) => new Vec2(a.x * s, a.y * s);
    public static Vec2 operator *(BoplFixedMath.Fix s, Vec2 a) => new Vec2(a.x * s, a.y * s);
    public static Vec2 operator /(Vec2 a, BoplFixedMath.Fix s) => new Vec2(a.x / s, a.y / s);
    public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

    public static implicit operator UnityEngine.Vector2(Vec2 v) => new UnityEngine.Vector2((float)v.x, (float)v.y);
    public static explicit operator Vec2(UnityEngine.Vector2 v) => new Vec2((BoplFixedMath.Fix)v.x, (BoplFixedMath.Fix)v.y);

    public static BoplFixedMath.Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
    public static BoplFixedMath.Fix Cross(Vec2 a, Vec2 b) => a.x * b.y - a.y * b.x;
    public static BoplFixedMath.Fix SqrMagnitude(Vec2 v) => v.x * v.x + v.y * v.y;
    public static BoplFixedMath.Fix Magnitude(Vec2 v) => BoplFixedMath.Fix.Sqrt(SqrMagnitude(v));
    public static BoplFixedMath.Fix Distance(Vec2 a, Vec2 b) => Magnitude(a - b);

    // Complex product: rotates a by b's angle and scales by b's length.
    public static Vec2 ComplexMul(Vec2 a, Vec2 b) => new Vec2(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x);
    // Rotation by +90 degrees.
    public static Vec2 MulByI(Vec2 v) => new Vec2(-v.y, v.x);
    // Rotation by -90 degrees.
    public static Vec2 MulByNegI(Vec2 v) => new Vec2(v.y, -v.x);

    // Unit vector along v, or zero when v has no length.
    public static Vec2 NormalizedSafe(Vec2 v)
    {
        BoplFixedMath.Fix m = Magnitude(v);
        return m == BoplFixedMath.Fix.Zero ? zero : v / m;
    }

    // Angle of a unit vector, atan2(y, x) in (-pi, pi].
    public static BoplFixedMath.Fix NormalizedVectorAngle(Vec2 v) => BoplFixedMath.Fix.Atan2(v.y, v.x);

    public bool Equals(Vec2 other) => this == other;
    public override bool Equals(object obj) => obj is Vec2 v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}
