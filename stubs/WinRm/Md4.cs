// Part of the stubs/WinRm stand-in (a Windows host over WinRM): MD4 (RFC 1320), which NTLM's NT hash needs and
// .NET does not offer.
using System.Buffers.Binary;

namespace WinRm;

/// <summary>
/// Computes the 16-byte MD4 digest as RFC 1320 defines it: pads the input with 0x80 and its bit
/// length to whole 64-byte blocks, runs three rounds over each block, and writes the four words out
/// little-endian.
/// </summary>
internal static class Md4
{
    public static byte[] Hash(ReadOnlySpan<byte> datos)
    {
        var largo = datos.Length;
        var relleno = new byte[((largo + 8) / 64 + 1) * 64];
        datos.CopyTo(relleno);
        relleno[largo] = 0x80;
        BinaryPrimitives.WriteUInt64LittleEndian(relleno.AsSpan(relleno.Length - 8), (ulong)largo * 8);

        uint a = 0x67452301, b = 0xefcdab89, c = 0x98badcfe, d = 0x10325476;
        var x = new uint[16];
        for (var bloque = 0; bloque < relleno.Length; bloque += 64)
        {
            for (var i = 0; i < 16; i++) x[i] = BinaryPrimitives.ReadUInt32LittleEndian(relleno.AsSpan(bloque + i * 4));
            uint aa = a, bb = b, cc = c, dd = d;
            foreach (var i in new[] { 0, 4, 8, 12 })
            {
                a = Rot(a + F(b, c, d) + x[i], 3); d = Rot(d + F(a, b, c) + x[i + 1], 7);
                c = Rot(c + F(d, a, b) + x[i + 2], 11); b = Rot(b + F(c, d, a) + x[i + 3], 19);
            }
            foreach (var i in new[] { 0, 1, 2, 3 })
            {
                a = Rot(a + G(b, c, d) + x[i] + 0x5a827999, 3); d = Rot(d + G(a, b, c) + x[i + 4] + 0x5a827999, 5);
                c = Rot(c + G(d, a, b) + x[i + 8] + 0x5a827999, 9); b = Rot(b + G(c, d, a) + x[i + 12] + 0x5a827999, 13);
            }
            foreach (var i in new[] { 0, 2, 1, 3 })
            {
                a = Rot(a + H(b, c, d) + x[i] + 0x6ed9eba1, 3); d = Rot(d + H(a, b, c) + x[i + 8] + 0x6ed9eba1, 9);
                c = Rot(c + H(d, a, b) + x[i + 4] + 0x6ed9eba1, 11); b = Rot(b + H(c, d, a) + x[i + 12] + 0x6ed9eba1, 15);
            }
            a += aa; b += bb; c += cc; d += dd;
        }

        var hash = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(0), a);
        BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(4), b);
        BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(8), c);
        BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(12), d);
        return hash;
    }

    private static uint F(uint x, uint y, uint z) => (x & y) | (~x & z);
    private static uint G(uint x, uint y, uint z) => (x & y) | (x & z) | (y & z);
    private static uint H(uint x, uint y, uint z) => x ^ y ^ z;
    private static uint Rot(uint v, int s) => (v << s) | (v >> (32 - s));
}
