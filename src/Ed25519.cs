/*
 * Checks Ed25519 signatures with plain BigInteger arithmetic modulo 2^255 - 19. Points are kept as
 * extended coordinates [X, Y, Z, T] with x = X/Z, y = Y/Z and T = XY/Z; Decompress turns 32-byte
 * encodings into points, Mul and Add do the group arithmetic, and Verify compares s·G against R +
 * h·A. Malformed keys or signatures give false rather than an exception.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace PelmeNex;

/// <summary>Verifies Ed25519 signatures.</summary>
static class Ed25519
{
    static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    /// <summary>
    /// Order of the base point's subgroup; Verify rejects any s at or above it.
    /// </summary>
    static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    static readonly BigInteger D = Mod(-121665 * Inv(121666));
    /// <summary>
    /// A square root of -1 modulo P, used by RecoverX when the first candidate root squares to -x²
    /// instead of x².
    /// </summary>
    static readonly BigInteger I = BigInteger.ModPow(2, (P - 1) / 4, P);
    static readonly BigInteger[] G = MakeG();

    /// <summary>
    /// BigInteger % keeps the dividend's sign, so -3 % P yields -3; adding P brings every result
    /// into [0, P).
    /// </summary>
    static BigInteger Mod(BigInteger x) { x %= P; return x.Sign < 0 ? x + P : x; }
    /// <summary>
    /// Inverse by Fermat's little theorem, x^(P-2); an input of 0 yields 0.
    /// </summary>
    static BigInteger Inv(BigInteger x) => BigInteger.ModPow(Mod(x), P - 2, P);

    static BigInteger[] MakeG()
    {
        var gy = Mod(4 * Inv(5));
        var gx = RecoverX(gy, 0) ?? throw new InvalidOperationException();
        return [gx, gy, BigInteger.One, Mod(gx * gy)];
    }

    /// <summary>
    /// Solves x² = (y² - 1)/(d·y² + 1) and returns the root whose low bit equals sign, or null if y
    /// ≥ P, no root exists, or x is 0 but sign is 1.
    /// </summary>
    static BigInteger? RecoverX(BigInteger y, int sign)
    {
        if (y >= P) return null;
        var x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
        if (x2.IsZero) return sign == 0 ? BigInteger.Zero : null;
        var x = BigInteger.ModPow(x2, (P + 3) / 8, P);
        if (!Mod(x * x - x2).IsZero) x = Mod(x * I);
        if (!Mod(x * x - x2).IsZero) return null;
        if ((int)(x & 1) != sign) x = P - x;
        return x;
    }

    /// <summary>
    /// Unified addition, so the same formula also doubles a point, as Mul does with Add(p, p).
    /// </summary>
    static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
    {
        var a = Mod((p[1] - p[0]) * (q[1] - q[0]));
        var b = Mod((p[1] + p[0]) * (q[1] + q[0]));
        var c = Mod(p[3] * 2 * D * q[3]);
        var e = Mod(p[2] * 2 * q[2]);
        var f = b - a; var g = e - c; var h = e + c; var i = b + a;
        return [Mod(f * g), Mod(h * i), Mod(g * h), Mod(f * i)];
    }

    /// <summary>
    /// Double-and-add from the low bit, starting at the identity (0, 1, 1, 0); for s = 5 (binary
    /// 101) it adds p and 4p, and s = 0 returns the identity.
    /// </summary>
    static BigInteger[] Mul(BigInteger s, BigInteger[] p)
    {
        var q = new[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
        for (; s > 0; s >>= 1)
        {
            if (!s.IsEven) q = Add(q, p);
            p = Add(p, p);
        }
        return q;
    }

    /// <summary>
    /// Cross-multiplies by Z so the same affine point with different Z values still compares equal.
    /// </summary>
    static bool Equal(BigInteger[] p, BigInteger[] q) =>
        Mod(p[0] * q[2] - q[0] * p[2]).IsZero && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;

    // Little-endian bytes; the zero byte keeps the value positive.
    static BigInteger Le(ReadOnlySpan<byte> b) => new([.. b, 0]);

    /// <summary>
    /// Bit 255 carries the sign of x and the lower 255 bits are y.
    /// </summary>
    static BigInteger[]? Decompress(ReadOnlySpan<byte> s)
    {
        if (s.Length != 32) return null;
        var y = Le(s);
        var sign = (int)(y >> 255);
        y &= (BigInteger.One << 255) - 1;
        var x = RecoverX(y, sign);
        return x is null ? null : [(BigInteger)x, y, BigInteger.One, Mod((BigInteger)x * y)];
    }

    /// <summary>
    /// Hashes R, the public key and the message with SHA-512, reduces the digest modulo L to h,
    /// then accepts only when s·G equals R + h·A.
    /// </summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        if (publicKey.Length != 32 || signature.Length != 64) return false;
        var a = Decompress(publicKey);
        if (a is null) return false;
        var rBytes = signature.AsSpan(0, 32);
        var r = Decompress(rBytes);
        if (r is null) return false;
        var s = Le(signature.AsSpan(32, 32));
        if (s >= L) return false;

        var input = new byte[64 + message.Length];
        rBytes.CopyTo(input);
        publicKey.CopyTo(input, 32);
        message.CopyTo(input, 64);
        var h = Le(SHA512.HashData(input)) % L;

        return Equal(Mul(s, G), Add(r, Mul(h, a)));
    }
}
