/*
 * Splits delimited rows into byte ranges and converts field values between their quoted on-disk
 * form and plain bytes, working on raw bytes without decoding text. Split and TryGetField share
 * one scanning rule: a field that opens with a quote runs to its closing quote, skipping doubled
 * quotes, and then on to the next delimiter. FindRowEnd marks where one row ends so callers can
 * pass single rows to those scanners. The Field ranges they return go to Unquote or ValueEquals
 * against the same row, while NeedsQuote and WriteField do the reverse for output.
 */
using System.Buffers;

namespace RennoBex.Core;

/// <summary>CSV 行分解器。引用符つき列（"," と "" をこみ）をきちんと読む。</summary>
public static class CsvBytes
{
    /// <summary>引用符のバイト（ASCII）。二重なら 1 つに。</summary>
    public const byte Quote = (byte)'"';

    /// <summary>1行を区切って、元のバイト列のなかの場所（Field）にして作業用の表へ入れる。
    /// 引用符の中の区切りで 2 つに割れることがない。</summary>
    /// <remarks>quotes = false なら、どの列も Quoted = false になる。</remarks>
    public static void Split(ReadOnlySpan<byte> row, byte delim, List<Field> fields, bool quotes = true)
    {
        // The list is reused between calls, so clearing it leaves only this row's fields. An empty
        // row still yields one empty field, and a row ending in the delimiter yields an empty last
        // field, so k delimiters outside quotes give k+1 fields.
        fields.Clear();
        int i = 0, n = row.Length;
        while (true)
        {
            int start = i;
            // Example: x,"a,b",y gives (0,1,false), (2,5,true) and (8,1,false); the comma inside
            // the quotes does not split the field.
            if (quotes && i < n && row[i] == Quote)
            {
                i++;                                    // 前の Quote
                while (i < n)
                {
                    if (row[i] == Quote)
                    {
                        // A doubled quote is an escaped quote, not the end of the field. If no
                        // closing quote is found, i stops at n and the field runs to the end of
                        // the row.
                        if (i + 1 < n && row[i + 1] == Quote) { i += 2; continue; } // ""
                        i++;                         // 後ろの Quote
                        break;
                    }
                    i++;
                }
                // あとは引用符の外。ユルい CSV の れい "TOKYO"x は 1 列と数える。
                int rest = row[i..].IndexOf(delim);
                int end = rest < 0 ? n : i + rest;
                // The range keeps both quotes and any bytes after the closing quote; Unquote
                // removes the quotes when the value is needed.
                fields.Add(new Field(start, end - start, true));
                if (rest < 0) break;
                i = end + 1;
            }
            else
            {
                int rest = row[i..].IndexOf(delim);
                int end = rest < 0 ? n : i + rest;
                fields.Add(new Field(start, end - start, false));
                if (rest < 0) break;
                i = end + 1;
            }
        }
    }

    /// <summary>その行で 数えて index 番目（0 から）の列場所だけをとる。
    /// <see cref="Split"/> とおなじ数え方を、列数ぶんの表を作らない1回の走査でする。
    /// 行の列数より後の番号は false。</summary>
    public static bool TryGetField(ReadOnlySpan<byte> row, byte delim, int index, out Field field, bool quotes = true)
    {
        // Repeats Split's scan field by field but stops at the wanted column. A negative index
        // never matches, so it ends with false after the last field.
        int i = 0, n = row.Length, col = 0;
        while (true)
        {
            int start = i;
            int end;
            bool quoted = false;
            if (quotes && i < n && row[i] == Quote)
            {
                quoted = true;
                i++;
                while (i < n)
                {
                    if (row[i] == Quote)
                    {
                        if (i + 1 < n && row[i + 1] == Quote) { i += 2; continue; }
                        i++;
                        break;
                    }
                    i++;
                }
            }
            int rest = row[i..].IndexOf(delim);
            end = rest < 0 ? n : i + rest;
            if (col == index)
            {
                field = new Field(start, end - start, quoted);
                return true;
            }
            if (rest < 0) { field = default; return false; }
            i = end + 1;
            col++;
        }
    }

    /// <summary>引用符つきの列なら 前後の引用符を外し、"" を 1 つにして <paramref name="dest"/> に書く。
    /// 書いた長さを返す。</summary>
    public static int Unquote(ReadOnlySpan<byte> raw, bool quoted, Span<byte> dest)
    {
        // Unquoted bytes are copied unchanged. dest must hold at least raw.Length bytes, which
        // also covers the quoted case because the output never grows.
        if (!quoted)
        {
            raw.CopyTo(dest);
            return raw.Length;
        }
        // Example: "a""b" (6 bytes) writes a"b and returns 3. With no closing quote, everything
        // after the opening quote is copied.
        int i = 1, d = 0, n = raw.Length;
        while (i < n) // 1 つめの 外し記号 = raw[0]
        {
            byte c = raw[i];
            if (c == Quote)
            {
                if (i + 1 < n && raw[i + 1] == Quote) { dest[d++] = Quote; i += 2; continue; }
                // 引用符で始まるユルい列。外しから あとは そのまま（ユルい CSV の れい "TOKYO"x → TOKYOx）。
                i++;
                while (i < n) dest[d++] = raw[i++];
                break;
            }
            dest[d++] = c;
            i++;
        }
        return d;
    }

    /// <summary>1 行の おわり（LF）を さがす。引用符の中の LF は 行の おわりにしない。</summary>
    public static int FindRowEnd(ReadOnlySpan<byte> s, int from, bool quotes = true)
    {
        if (!quotes)
        {
            int p0 = s[from..].IndexOf((byte)'\n');
            return p0 < 0 ? -1 : from + p0;
        }
        // Every quote flips the state, so a doubled quote flips it twice and leaves it unchanged.
        // The index of the LF itself is returned, any CR before it stays in the row, and -1 means
        // no row end from 'from' onward.
        bool inQuote = false;
        int i = from;
        while (i < s.Length)
        {
            // 引用符の中は引用符だけを、外では引用符と LF を見る。
            int p = inQuote ? s[i..].IndexOf(Quote) : s[i..].IndexOfAny(Quote, (byte)'\n');
            if (p < 0) break;
            i += p;
            if (s[i] == Quote) { inQuote = !inQuote; i++; }
            else return i;
        }
        return -1;
    }

    /// <summary>値は 記号を 2 つ にして 前後をつける必要があるか。</summary>
    public static bool NeedsQuote(ReadOnlySpan<byte> v, byte delim)
        => v.IndexOfAny(Quote, delim, (byte)'\n') >= 0
           || v.IndexOf((byte)'\r') >= 0;

    /// <summary>書き出しさきの「前後に 外し記号をつける＋記号を 2 つ」に合わせて 値を写す。</summary>
    public static void WriteField(IBufferWriter<byte> w, ReadOnlySpan<byte> v, byte delim, bool force = false)
    {
        // force quotes the value even when it has no quote, delimiter, CR or LF.
        if (!force && !NeedsQuote(v, delim)) { w.Write(v); return; }
        w.Write("\""u8);
        int i = 0;
        // Each chunk up to and including a quote is followed by one more quote, so a"b is written
        // as "a""b".
        while (i < v.Length)
        {
            int p = v[i..].IndexOf(Quote);
            if (p < 0) { w.Write(v[i..]); break; }
            w.Write(v.Slice(i, p + 1));
            w.Write("\""u8); // 記号をもう 1 つ
            i += p + 1;
        }
        w.Write("\""u8);
    }

    /// <summary>外し記号をはずしたとき おなじに見える値は おなじか。</summary>
    public static bool ValueEquals(ReadOnlySpan<byte> a, bool aq, ReadOnlySpan<byte> b, bool bq)
    {
        // Two unquoted values compare byte for byte. Otherwise both are unquoted into pooled
        // buffers, so a quoted "abc" equals an unquoted abc; the rented size is enough because
        // Unquote never writes more than its input length.
        if (!aq && !bq) return a.SequenceEqual(b);
        byte[] r1 = ArrayPool<byte>.Shared.Rent(a.Length), r2 = ArrayPool<byte>.Shared.Rent(b.Length);
        try
        {
            int la = Unquote(a, aq, r1), lb = Unquote(b, bq, r2);
            return r1.AsSpan(0, la).SequenceEqual(r2.AsSpan(0, lb));
        }
        finally { ArrayPool<byte>.Shared.Return(r1); ArrayPool<byte>.Shared.Return(r2); }
    }

    /// <summary>1 列の 行の中での場所。</summary>
    /// <param name="Start">その行のバイト列の中の 始まりの場所。</param>
    /// <param name="Length">長さ（引用符もこみ）。</param>
    /// <param name="Quoted">引用符で始まる列か。</param>
    public readonly record struct Field(int Start, int Length, bool Quoted);
}
