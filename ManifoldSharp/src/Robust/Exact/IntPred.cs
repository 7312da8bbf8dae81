using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using ManifoldSharp.Linalg;

namespace ManifoldSharp.Robust.Exact;

/// <summary>
/// Exact integer geometric predicates: decompose each double into integer mantissa × 2^exp,
/// rescale to a common exponent, evaluate the determinant exactly in <see cref="long"/>,
/// <see cref="Int128"/> or <see cref="BigInteger"/>, and return its sign.
/// </summary>
public static class IntPred
{
    // ---------------- decomposition ----------------

    /// <summary>
    /// Splits finite double <paramref name="v"/> into mantissa × 2^exp with an odd mantissa
    /// (trailing zeros stripped).
    /// Zero decomposes to (0, 0).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static (long m, int e) Decomp(double v)
    {
        if (v == 0.0) return (0L, 0);
        long bits = BitConverter.DoubleToInt64Bits(v);
        // 1075 is the bias 1023 plus the 52 fraction bits, so the value equals mag × 2^exp with an
        // integer mag. Subnormals have no implicit bit and use the fixed exponent −1074.
        int expBits = (int)((bits >>> 52) & 0x7FF);
        ulong man = (ulong)(bits & 0xFFFFFFFFFFFFFL);
        ulong mag;
        int exp;
        if (expBits == 0) { mag = man; exp = -1074; }                 // subnormal
        else { mag = man | (1UL << 52); exp = expBits - 1075; }       // normal
        // Stripping trailing zeros keeps mantissas as short as possible. For example, 6.0 becomes
        // 3 × 2^1, which maximises the chance of fitting the narrow tiers.
        int tz = BitOperations.TrailingZeroCount(mag);
        mag >>= tz;
        exp += tz;
        // mag has at most 53 bits, so both the negation and the cast stay in range for long.
        long m = v < 0 ? unchecked((long)(0UL - mag)) : (long)mag;
        return (m, exp);
    }

    private static int MinExponent(ReadOnlySpan<long> ms, ReadOnlySpan<int> es)
    {
        // Zero entries carry exponent 0 and are skipped so they do not drag the common exponent
        // down. If all entries are zero, the result is 0.
        int amin = 0;
        bool found = false;
        for (int i = 0; i < ms.Length; i++)
        {
            if (ms[i] == 0) continue;
            if (!found || es[i] < amin) { amin = es[i]; found = true; }
        }
        return amin;
    }

    /// <summary>
    /// Rescale <paramref name="vs"/> to a common exponent (the min over nonzero entries) and
    /// store each as <see cref="Int128"/>. Returns false (leaving <paramref name="result"/>
    /// partially written) iff some nonzero entry needs more than <paramref name="budget"/>
    /// significant bits above the common exponent.
    /// </summary>
    private static bool ScaledI128(ReadOnlySpan<double> vs, uint budget, Span<Int128> result)
    {
        int n = vs.Length;
        Span<long> ms = stackalloc long[n];
        Span<int> es = stackalloc int[n];
        for (int i = 0; i < n; i++) (ms[i], es[i]) = Decomp(vs[i]);
        int amin = MinExponent(ms, es);
        for (int i = 0; i < n; i++)
        {
            result[i] = 0;
            long m = ms[i];
            if (m == 0) continue;
            // es[i] ≥ amin for every nonzero entry, so r is non-negative.
            uint r = (uint)(es[i] - amin);
            // The bit length plus the shift is checked before shifting, so a passing entry
            // occupies at most budget bits. For example, m = 5 (3 bits) with r = 10 needs 13 bits.
            if (64 - BitOperations.LeadingZeroCount(UnsignedAbs(m)) + r > budget) return false;
            result[i] = (Int128)m << (int)r;
        }
        return true;
    }

    /// <summary>Like <see cref="ScaledI128"/> but stores <see cref="long"/>; the budget must guarantee no wrap.</summary>
    internal static bool ScaledI64(ReadOnlySpan<double> vs, uint budget, Span<long> result)
    {
        int n = vs.Length;
        Span<long> ms = stackalloc long[n];
        Span<int> es = stackalloc int[n];
        for (int i = 0; i < n; i++) (ms[i], es[i]) = Decomp(vs[i]);
        int amin = MinExponent(ms, es);
        for (int i = 0; i < n; i++)
        {
            result[i] = 0;
            long m = ms[i];
            if (m == 0) continue;
            uint r = (uint)(es[i] - amin);
            if (64 - BitOperations.LeadingZeroCount(UnsignedAbs(m)) + r > budget) return false;
            // Unlike the Int128 variant, the shift is done in 64 bits. A budget of 63 or less is
            // what keeps it from wrapping.
            result[i] = m << (int)r;
        }
        return true;
    }

    /// <summary>Like <see cref="ScaledI128"/> but stores decomposed values as <see cref="BigInteger"/>.</summary>
    public static BigInteger[] ScaledBig(ReadOnlySpan<double> vs)
    {
        int n = vs.Length;
        Span<long> ms = stackalloc long[n];
        Span<int> es = stackalloc int[n];
        for (int i = 0; i < n; i++) (ms[i], es[i]) = Decomp(vs[i]);
        int amin = MinExponent(ms, es);
        var res = new BigInteger[n];
        for (int i = 0; i < n; i++)
            res[i] = ms[i] == 0 ? BigInteger.Zero : (BigInteger)ms[i] << (es[i] - amin);
        return res;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ulong UnsignedAbs(long v) => v >= 0 ? (ulong)v : unchecked((ulong)-v);

    // ---------------- narrowing ----------------

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Fits(Int128 v, uint bits)
    {
        UInt128 a = v < 0 ? (UInt128)(-v) : (UInt128)v;
        // Testing the magnitude against 2^bits keeps the later cast to long exact whenever bits ≤
        // 63.
        return a < (UInt128)1 << (int)bits;
    }

    /// <summary>
    /// If |<paramref name="vs"/>[i]| <![CDATA[<]]> 2^<paramref name="bits"/> for all three
    /// entries, writes each as a <see cref="long"/> and returns true. Returns false if out of range.
    /// </summary>
    internal static bool Narrow3(ReadOnlySpan<Int128> vs, uint bits, Span<long> result)
    {
        if (Fits(vs[0], bits) && Fits(vs[1], bits) && Fits(vs[2], bits))
        {
            result[0] = (long)vs[0]; result[1] = (long)vs[1]; result[2] = (long)vs[2];
            return true;
        }
        return false;
    }

    // ---------------- sign ----------------

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Sign SignI64(long v) => v < 0 ? Sign.Neg : (v == 0 ? Sign.Zero : Sign.Pos);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Sign SignI128(Int128 v) => v < 0 ? Sign.Neg : (v == 0 ? Sign.Zero : Sign.Pos);

    private static Sign SignBig(in BigInteger v) =>
        v.IsZero ? Sign.Zero : (v.Sign < 0 ? Sign.Neg : Sign.Pos);

    // ---------------- predicates ----------------

    /// <summary>
    /// Six times the signed volume of tetrahedron (<paramref name="a"/>, <paramref name="b"/>,
    /// <paramref name="c"/>, <paramref name="d"/>), with the convention that it is positive when
    /// <paramref name="d"/> lies on the side of the plane through <paramref name="a"/>,
    /// <paramref name="b"/>, <paramref name="c"/> toward
    /// (<paramref name="b"/> − <paramref name="a"/>) × (<paramref name="c"/> − <paramref name="a"/>) —
    /// i.e. the determinant det[b−a; c−a; d−a]. The sign is exact: zero iff
    /// the four points are coplanar.
    /// </summary>
    /// <remarks>
    /// Each axis's four coordinates are rescaled to a common exponent. When every coordinate fits
    /// in 40 significant bits, the difference rows are formed in <see cref="Int128"/>; if every
    /// row entry is below 2^20 in magnitude the determinant is evaluated in <see cref="long"/>,
    /// otherwise in <see cref="Int128"/>. Larger inputs fall back to <see cref="BigInteger"/>.
    /// </remarks>
    public static unsafe Sign Orient3dI(Vec3 a, Vec3 b, Vec3 c, Vec3 d)
    {
        Span<Int128> xs = stackalloc Int128[4];
        Span<Int128> ys = stackalloc Int128[4];
        Span<Int128> zs = stackalloc Int128[4];
        // Each axis is scaled by its own power of two. That multiplies one row of the determinant
        // by a positive factor, so the sign is unchanged. A 40-bit budget keeps every scaled
        // coordinate below 2^40 in magnitude.
        bool small = ScaledI128(stackalloc double[] { a.X, b.X, c.X, d.X }, 40u, xs);
        if (small) small = ScaledI128(stackalloc double[] { a.Y, b.Y, c.Y, d.Y }, 40u, ys);
        if (small) small = ScaledI128(stackalloc double[] { a.Z, b.Z, c.Z, d.Z }, 40u, zs);
        if (small)
        {
            // Subtracting in Int128 is exact, so the translation to a as origin loses nothing.
            Int128 bax = xs[1] - xs[0], bay = ys[1] - ys[0], baz = zs[1] - zs[0];
            Int128 cax = xs[2] - xs[0], cay = ys[2] - ys[0], caz = zs[2] - zs[0];
            Int128 dax = xs[3] - xs[0], day = ys[3] - ys[0], daz = zs[3] - zs[0];
            Span<long> rb = stackalloc long[3];
            Span<long> rc = stackalloc long[3];
            Span<long> rd = stackalloc long[3];
            // Any row that fails leaves the decision to the Int128 path. The partially written
            // spans are then ignored.
            bool narrow = Narrow3(stackalloc Int128[] { bax, bay, baz }, 20u, rb);
            if (narrow)
                narrow = Narrow3(stackalloc Int128[] { cax, cay, caz }, 20u, rc);
            if (narrow)
                narrow = Narrow3(stackalloc Int128[] { dax, day, daz }, 20u, rd);
            if (narrow)
            {
                // Entries are below 2^20, so each triple product is below 2^60. Six such terms sum
                // to less than 6·2^60 < 2^63, so the long arithmetic cannot wrap.
                long det = rb[0] * (rc[1] * rd[2] - rc[2] * rd[1]) + rb[1] * (rc[2] * rd[0] - rc[0] * rd[2]) + rb[2] * (rc[0] * rd[1] - rc[1] * rd[0]);
                TierStats.NoteI64();
                return SignI64(det);
            }
            // Int128 path
            return SignI128(bax * (cay * daz - caz * day) + bay * (caz * dax - cax * daz) + baz * (cax * day - cay * dax));
        }
        // BigInteger fallback
        BigInteger[] px = ScaledBig(stackalloc double[] { a.X, b.X, c.X, d.X });
        BigInteger[] py = ScaledBig(stackalloc double[] { a.Y, b.Y, c.Y, d.Y });
        BigInteger[] pz = ScaledBig(stackalloc double[] { a.Z, b.Z, c.Z, d.Z });
        BigInteger p1 = px[1] - px[0], p2 = px[2] - px[0], p3 = px[3] - px[0];
        BigInteger q1 = py[1] - py[0], q2 = py[2] - py[0], q3 = py[3] - py[0];
        BigInteger r1 = pz[1] - pz[0], r2 = pz[2] - pz[0], r3 = pz[3] - pz[0];
        // The p, q and r values hold the x, y and z columns, so this is the transpose of det[b−a;
        // c−a; d−a] and has the same sign.
        BigInteger det2 = p1 * (q2 * r3 - q3 * r2) + p2 * (q3 * r1 - q1 * r3) + p3 * (q1 * r2 - q2 * r1);
        return SignBig(in det2);
    }
}
