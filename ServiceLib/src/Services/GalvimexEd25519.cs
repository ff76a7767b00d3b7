/*
 * Checks Ed25519 signatures with BigInteger arithmetic modulo the field prime P. Verify decodes
 * the public key and the signature's R point, rejects an S outside the group order, hashes R, key
 * and message with SHA-512, and tests whether S times the base point equals R plus the hash times
 * the key. Points are kept in extended coordinates so that Add needs no inversion. The static
 * fields depend on each other in declaration order: D and Base read P, and Base also reads D and
 * SqrtM1, so moving a field above one it uses would leave it computed from zeros.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace ServiceLib.Services;

// RFC 8032 Ed25519 verification. Client-side only verifies; it never signs.
public static class GalvimexEd25519
{
    /// <summary>
    /// P is the field prime 2^255 - 19, and L is the order of the base point's subgroup that S must
    /// stay below.
    /// </summary>
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    private static readonly BigInteger D = Mod(-121665 * ModInv(121666));
    /// <summary>
    /// This is a square root of -1 mod P, which RecoverX uses to correct a candidate root whose
    /// square came out as the negation.
    /// </summary>
    private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);

    /// <summary>
    /// The point (x, y) is stored as x = X/Z, y = Y/Z with T = X*Y/Z, so Z = 1 for freshly decoded
    /// points.
    /// </summary>
    private readonly record struct Pt(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);
    private static readonly Pt Base = MakeBase();

    /// <summary>
    /// C# % keeps the dividend's sign, so a negative remainder is shifted into 0..P-1; for example,
    /// -3 becomes P - 3.
    /// </summary>
    private static BigInteger Mod(BigInteger a)
    {
        BigInteger r = a % P;
        return r.Sign < 0 ? r + P : r;
    }

    /// <summary>
    /// This is a Fermat inverse, a^(P-2) mod P; an input of 0 yields 0 instead of throwing.
    /// </summary>
    private static BigInteger ModInv(BigInteger a) => BigInteger.ModPow(Mod(a), P - 2, P);

    private static Pt MakeBase()
    {
        BigInteger by = Mod(4 * ModInv(5));
        BigInteger bx = RecoverX(by, 0) ?? throw new InvalidOperationException("ed25519 base point");
        return new Pt(bx, by, BigInteger.One, Mod(bx * by));
    }

    /// <summary>
    /// Solves x^2 = (y^2 - 1) / (d*y^2 + 1) and returns the root whose low bit equals sign. It
    /// returns null when y is not below P, when no square root exists, or when x is 0 but an odd
    /// sign was requested.
    /// </summary>
    private static BigInteger? RecoverX(BigInteger y, int sign)
    {
        if (y >= P)
        {
            return null;
        }

        BigInteger ysq = Mod(y * y);
        BigInteger xsq = Mod((ysq - 1) * ModInv(D * ysq + 1));
        if (xsq.IsZero)
        {
            return sign == 0 ? BigInteger.Zero : null;
        }

        // Because P is 5 mod 8, raising to (P+3)/8 gives either a root of xsq or a root of -xsq.
        // The second case is fixed by multiplying by sqrt(-1), and the second check rejects a
        // non-square.
        BigInteger x = BigInteger.ModPow(xsq, (P + 3) / 8, P);
        if (Mod(x * x - xsq) != 0)
        {
            x = Mod(x * SqrtM1);
        }

        if (Mod(x * x - xsq) != 0)
        {
            return null;
        }

        if ((int)(x & 1) != sign)
        {
            x = P - x;
        }

        return x;
    }

    /// <summary>
    /// Unified addition in extended coordinates, which also works when p equals q, so Mul doubles
    /// with Add(p, p).
    /// </summary>
    private static Pt Add(Pt p, Pt q)
    {
        BigInteger a = Mod((p.Y - p.X) * (q.Y - q.X));
        BigInteger b = Mod((p.Y + p.X) * (q.Y + q.X));
        BigInteger c = Mod(2 * D * p.T * q.T);
        BigInteger dd = Mod(2 * p.Z * q.Z);
        BigInteger e = b - a;
        BigInteger f = dd - c;
        BigInteger g = dd + c;
        BigInteger h = b + a;
        return new Pt(Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h));
    }

    /// <summary>
    /// Double-and-add from the low bit, starting at the identity (0, 1, 1, 0). For s = 5 (binary
    /// 101), p is added, then 4p is added, giving 5p. For s = 0 the identity is returned.
    /// </summary>
    private static Pt Mul(BigInteger s, Pt p)
    {
        Pt q = new(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);
        while (s.Sign > 0)
        {
            if (!s.IsEven)
            {
                q = Add(q, p);
            }

            p = Add(p, p);
            s >>= 1;
        }

        return q;
    }

    /// <summary>
    /// Compares affine coordinates by cross-multiplying, which avoids inverting Z.
    /// </summary>
    private static bool Equal(Pt p, Pt q) =>
        Mod(p.X * q.Z - q.X * p.Z) == 0 && Mod(p.Y * q.Z - q.Y * p.Z) == 0;

    private static Pt? Decode(ReadOnlySpan<byte> s)
    {
        if (s.Length != 32)
        {
            return null;
        }

        // A 32-byte little-endian value whose top bit carries the sign of x and whose low 255 bits
        // are y.
        BigInteger y = new(s, isUnsigned: true, isBigEndian: false);
        int sign = (int)((y >> 255) & 1);
        y &= (BigInteger.One << 255) - 1;
        BigInteger? x = RecoverX(y, sign);
        return x is { } xv ? new Pt(xv, y, BigInteger.One, Mod(xv * y)) : null;
    }

    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        try
        {
            if (publicKey.Length != 32 || signature.Length != 64)
            {
                return false;
            }

            Pt? a = Decode(publicKey);
            Pt? r = Decode(signature[..32]);
            if (a is null || r is null)
            {
                return false;
            }

            BigInteger s = new(signature[32..], isUnsigned: true, isBigEndian: false);
            if (s >= L)
            {
                return false;
            }

            // The challenge hash covers R, then the public key, then the message, and is reduced
            // mod L before use.
            byte[] toHash = new byte[64 + message.Length];
            signature[..32].CopyTo(toHash);
            publicKey.CopyTo(toHash.AsSpan(32));
            message.CopyTo(toHash.AsSpan(64));
            BigInteger h = new(SHA512.HashData(toHash), isUnsigned: true, isBigEndian: false);
            h %= L;

            // Accepts when [S]B equals R + [h]A.
            Pt left = Mul(s, Base);
            Pt right = Add(r.Value, Mul(h, a.Value));
            return Equal(left, right);
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException or InvalidOperationException)
        {
            return false;
        }
    }
}
