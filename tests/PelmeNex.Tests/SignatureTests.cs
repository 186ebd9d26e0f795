/*
 * Tests the project's own Ed25519.Verify: it must accept the published vectors and reject a
 * changed message, a one-bit change in either half of the signature, and an s raised by L. The
 * 64-byte signature is R in bytes 0 to 31 and s in bytes 32 to 63.
 */
using System.Numerics;
using Xunit;

namespace PelmeNex.Tests;

public class SignatureTests
{
    // RFC 8032, section 7.1, tests 1 and 2.
    const string Pub1 = "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a";
    const string Sig1 = "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b";
    const string Pub2 = "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c";
    const string Sig2 = "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00";

    static byte[] B(string hex) => Convert.FromHexString(hex);

    [Fact]
    public void AcceptsTheRfcVectors()
    {
        Assert.True(Ed25519.Verify(B(Pub1), [], B(Sig1)));
        // The first vector signs an empty message, the second the single byte 0x72.
        Assert.True(Ed25519.Verify(B(Pub2), [0x72], B(Sig2)));
    }

    [Fact]
    public void RejectsAChangedMessageOrSignature()
    {
        // Same signature and key, message 0x72 changed to 0x73.
        Assert.False(Ed25519.Verify(B(Pub2), [0x73], B(Sig2)));
        var sig = B(Sig2);
        // Byte 5 lies in R.
        sig[5] ^= 1;
        Assert.False(Ed25519.Verify(B(Pub2), [0x72], sig));
        sig = B(Sig2);
        // Byte 40 lies in s.
        sig[40] ^= 1;
        Assert.False(Ed25519.Verify(B(Pub2), [0x72], sig));
    }

    [Fact]
    public void RejectsAnSOfLOrMore()
    {
        // s + L gives the same point, so only the range check can refuse it.
        var l = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        var sig = B(Sig1);
        // The extra zero byte makes BigInteger read the little-endian s as unsigned.
        var s = new BigInteger([.. sig.Skip(32), 0]) + l;
        var bytes = s.ToByteArray();
        Array.Clear(sig, 32, 32);
        // s + L still fits in 32 bytes; Min drops a sign byte when ToByteArray gives 33, and the
        // clear zero-fills any shorter result.
        Array.Copy(bytes, 0, sig, 32, Math.Min(32, bytes.Length));
        Assert.False(Ed25519.Verify(B(Pub1), [], sig));
    }
}
