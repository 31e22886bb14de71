/*
 * Computes a seeded 64-bit hash of a byte span. It folds 16-byte blocks, then one 8-byte block,
 * then the last 1 to 7 bytes through Mix, and finishes with shift-and-multiply steps.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RennoBex.Core;

/// <summary>行やキーの ハッシュ。秘匿ではなく 衝突しにくさと 速さのため。</summary>
public static class Hashing
{
    private const ulong P1 = 11400714785074694791UL;
    private const ulong P2 = 14029467366897019727UL;
    private const ulong P3 = 0x165667b19e3779f9UL;

    /// <summary>2 つの 64 ビット値の 128 ビット積を 64 ビットに折る。</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ulong Mix(ulong a, ulong b)
    {
        var m = (UInt128)a * b;
        return (ulong)m ^ (ulong)(m >> 64);
    }

    /// <summary>バイト列の ハッシュ。同じ列・同じ種なら 同じ値。</summary>
    public static ulong Hash(ReadOnlySpan<byte> s, ulong seed = 0)
    {
        // The length is mixed into the start value, and again in the 8-byte and tail steps.
        // Example: 21 bytes take one 16-byte block and a 5-byte tail, while 13 bytes take the
        // 8-byte step and a 5-byte tail.
        ulong a = seed ^ (ulong)s.Length * P1;
        int i = 0, n = s.Length;
        ref byte r = ref MemoryMarshal.GetReference(s);
        for (; n - i >= 16; i += 16)
        {
            var x = Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref r, i));
            var y = Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref r, i + 8));
            a = Mix(x ^ P2 ^ a, y ^ P3);
        }
        if (n - i >= 8) { a = Mix(Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref r, i)) ^ P2 ^ a, P3 ^ (ulong)n); i += 8; }
        if (i < n)
        {
            ulong tail = 0;
            int sh = 0;
            while (i < n) { tail |= (ulong)Unsafe.Add(ref r, i) << sh; i++; sh += 8; }
            a = Mix(tail ^ P1 ^ a, P2 ^ (ulong)n);
        }
        a ^= a >> 33; a *= P2; a ^= a >> 29; a *= P3; a ^= a >> 32;
        return a;
    }
}
