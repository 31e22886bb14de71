/*
 * Maps the five supported encodings to .NET Encoding objects, display names, BOM bytes and
 * command-line spellings, and guesses an encoding from a file's first bytes. Detect tries these
 * checks in order: a BOM, the NUL pattern of BOM-less UTF-16, strict UTF-8 validity, and then a
 * comparison of how many bytes fail as EUC-JP and as CP932. A tie goes to CP932 only if a lead
 * byte that EUC-JP does not use appears. The static constructor registers the code-page provider
 * before any member runs, which code pages 932 and 51932 need.
 */
using System.Text;
using System.Text.Unicode;

namespace RennoBex.Core;

/// <summary>
/// CP932・EUC-JP は CodePages のプロバイダを登録して使う。
/// 符号化の自動判定もここでする。
/// </summary>
public static class TextEncodings
{
    static TextEncodings() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// The UTF-8 and UTF-16 objects are created without a BOM preamble.
    /// </summary>
    public static Encoding Get(FileEncoding e) => e switch
    {
        FileEncoding.Utf8 => new UTF8Encoding(false),
        FileEncoding.Cp932 => Encoding.GetEncoding(932),
        FileEncoding.EucJp => Encoding.GetEncoding(51932),
        FileEncoding.Utf16Le => new UnicodeEncoding(false, false),
        FileEncoding.Utf16Be => new UnicodeEncoding(true, false),
        _ => throw new ArgumentOutOfRangeException(nameof(e)),
    };

    public static string Name(FileEncoding e) => e switch
    {
        FileEncoding.Utf8 => "UTF-8",
        FileEncoding.Cp932 => "CP932",
        FileEncoding.EucJp => "EUC-JP",
        FileEncoding.Utf16Le => "UTF-16LE",
        FileEncoding.Utf16Be => "UTF-16BE",
        _ => e.ToString(),
    };

    /// <summary>1 バイト CSV で探して良い値か。UTF-16 は ASCII の 2 バイトを全部誤認する。</summary>
    public static bool IsAsciiCompatible(FileEncoding e) =>
        e is FileEncoding.Utf8 or FileEncoding.Cp932 or FileEncoding.EucJp;

    /// <summary>
    /// bomLength が 0 なら空。そうでなければその符号化の BOM のバイト列（CP932・EUC-JP は空）。
    /// </summary>
    public static byte[] Bom(FileEncoding e, int bomLength)
    {
        if (bomLength == 0) return [];
        return e switch
        {
            FileEncoding.Utf8 => [0xEF, 0xBB, 0xBF],
            FileEncoding.Utf16Le => [0xFF, 0xFE],
            FileEncoding.Utf16Be => [0xFE, 0xFF],
            _ => [],
        };
    }

    /// <summary>
    /// Underscores become hyphens first, so "shift_jis" matches "shift-jis". "auto" gives null,
    /// which asks for detection, and plain "utf16" means little-endian.
    /// </summary>
    public static FileEncoding? Parse(string s) => s.ToLowerInvariant().Replace("_", "-") switch
    {
        "auto" => null,
        "utf8" or "utf-8" => FileEncoding.Utf8,
        "sjis" or "cp932" or "shift-jis" or "shiftjis" => FileEncoding.Cp932,
        "eucjp" or "euc-jp" or "euc" => FileEncoding.EucJp,
        "utf16" or "utf-16le" or "utf-16" or "utf16le" => FileEncoding.Utf16Le,
        "utf-16be" or "utf16be" => FileEncoding.Utf16Be,
        _ => throw new ArgumentException("文字コードは auto・utf8・cp932・eucjp・utf16le・utf16be のどれか: " + s),
    };

    public static FileEncoding Detect(ReadOnlySpan<byte> head, bool isWholeFile, out int bomLength)
    {
        bomLength = 0;
        if (head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
        { bomLength = 3; return FileEncoding.Utf8; }
        if (head.Length >= 2 && head[0] == 0xFF && head[1] == 0xFE)
        { bomLength = 2; return FileEncoding.Utf16Le; }
        if (head.Length >= 2 && head[0] == 0xFE && head[1] == 0xFF)
        { bomLength = 2; return FileEncoding.Utf16Be; }
        if (DetectUtf16NoBom(head) is { } u16) return u16;

        var span = head;
        if (!isWholeFile)
        {
            // ファイルの先頭だけを見る時は、末尾で切れた多バイト文字を UTF-8 の判定に入れない
            int trunc = 0;
            // Example: a head ending in E3 81 sees 0x81 as a continuation byte, then 0xE3 as a
            // lead byte, and drops both.
            for (int back = 1; back <= 3 && back <= span.Length; back++)
            {
                byte b = span[^back];
                if ((b & 0b1100_0000) != 0b1000_0000) // 続きのバイトではない
                {
                    if (b >= 0b1100_0000) trunc = back;
                    break;
                }
            }
            span = span[..(span.Length - trunc)];
        }

        if (Utf8.IsValid(span)) return FileEncoding.Utf8;

        // Both counts use the untrimmed head; isWholeFile decides whether a character cut off at
        // the end counts as an error.
        int e = CountEucErrors(head, isWholeFile);
        int s = CountCp932Errors(head, isWholeFile);
        if (e != s)
            return e < s ? FileEncoding.EucJp : FileEncoding.Cp932;

        // 誤りの数で決まらなければ、CP932 にしか出ない先頭バイトがあるかで決める
        return HasCp932LowLead(head) ? FileEncoding.Cp932 : FileEncoding.EucJp;
    }

    /// <summary>0x81–0x9F の先頭バイト（0x8E・0x8F を除く）は CP932 にしか出ない。</summary>
    private static bool HasCp932LowLead(ReadOnlySpan<byte> s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            byte b = s[i];
            // Any other byte is taken as a two-byte lead, so the byte after it is skipped and
            // never tested as a lead.
            if (b < 0x80 || (b >= 0xA1 && b <= 0xDF)) continue;
            if (b >= 0x81 && b <= 0x9F && b != 0x8E && b != 0x8F) return true;
            i++; // 2 文字目
        }
        return false;
    }

    /// <summary>
    /// BOM のない UTF-16 を NUL の偏りで当てる。最初の 64 KB を見る。
    /// 確信が持てない時は null。
    /// </summary>
    private static FileEncoding? DetectUtf16NoBom(ReadOnlySpan<byte> head)
    {
        // Capped at 64 KB and rounded down to an even length, so the bytes pair into 16-bit units.
        int len = Math.Min(head.Length, 1 << 16) & ~1;
        if (len < 4) return null;
        int even = 0, odd = 0;
        for (int i = 0; i < len; i += 2)
        {
            if (head[i] == 0) even++;
            if (head[i + 1] == 0) odd++;
        }
        int n = len / 2;
        // Little-endian needs NUL in at least 30% of the odd positions and in under 5% of the even
        // ones. For ASCII "AB" stored as 41 00 42 00, odd is 2 of 2 and even is 0.
        if (odd * 10 >= n * 3 && even * 20 < n) return FileEncoding.Utf16Le;
        if (even * 10 >= n * 3 && odd * 20 < n) return FileEncoding.Utf16Be;
        return null;
    }

    /// <summary>CP932 として読めないバイトの数。</summary>
    private static int CountCp932Errors(ReadOnlySpan<byte> s, bool whole)
    {
        int err = 0;
        for (int i = 0; i < s.Length; i++)
        {
            byte b = s[i];
            if (b < 0x80 || (b >= 0xA1 && b <= 0xDF)) continue;
            // A lead byte followed by a valid trail byte is consumed as a pair. Otherwise only the
            // lead is counted, and the next byte is checked again on its own.
            if ((b >= 0x81 && b <= 0x9F) || (b >= 0xE0 && b <= 0xFC))
            {
                if (i + 1 >= s.Length)
                { if (whole) err++; break; }
                byte b2 = s[i + 1];
                if ((b2 >= 0x40 && b2 <= 0x7E) || (b2 >= 0x80 && b2 <= 0xFC)) { i++; continue; }
            }
            // Reached for 0x80, 0xA0 and 0xFD–0xFF, and for a lead byte whose next byte is outside
            // the trail ranges.
            err++;
        }
        return err;
    }

    /// <summary>EUC-JP として読めないバイトの数。</summary>
    private static int CountEucErrors(ReadOnlySpan<byte> s, bool whole)
    {
        int err = 0;
        for (int i = 0; i < s.Length; i++)
        {
            byte b = s[i];
            if (b < 0x80) continue;
            // 0x8F starts a three-byte sequence, so two bytes must follow it; 0x8E and A1–FE start
            // two-byte ones.
            int extra = b == 0x8F ? 2 : 1;
            if (!(b == 0x8E || b == 0x8F || b is >= 0xA1 and <= 0xFE))
                { err++; continue; }
            if (i + extra >= s.Length)
            { if (whole) err++; break; }
            bool ok = true;
            // After 0x8E the next byte must be A1–DF; after any other lead, each following byte
            // must be A1–FE. On failure only the first byte is counted, and scanning resumes at
            // the byte after it.
            for (int k = 1; k <= extra; k++)
                if (b == 0x8E ? s[i + k] < 0xA1 || s[i + k] > 0xDF
                              : s[i + k] < 0xA1 || s[i + k] > 0xFE) ok = false;
            if (ok) i += extra; else err++;
        }
        return err;
    }
}
