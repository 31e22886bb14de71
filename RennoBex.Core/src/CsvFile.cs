/*
 * Inspects the start of a CSV or TSV source once and fixes how the rest is read: encoding, BOM
 * length, delimiter, quoting, newline style and header names. Probe reads up to HeadSize bytes
 * through the Open factory and detects or applies the encoding. It then converts the sample to
 * ASCII-compatible work bytes and finds the first row with CsvBytes.FindRowEnd. The delimiter is
 * guessed from that row unless one is given, and the header names are split and unquoted with
 * CsvBytes. Open is stored so later readers can reopen the same content.
 */
using System.Buffers;

namespace RennoBex.Core;

/// <summary>CSV・TSV のファイル1つぶん。コードや 開きかたは ここでしか きめない。</summary>
public sealed class CsvFile
{
    /// <summary>しらべのために 先頭から読む バイト数。</summary>
    public const int HeadSize = 4 * 1024 * 1024;

    /// <summary>ファイルの なまえ。</summary>
    public required string Path { get; init; }
    /// <summary>中身を読みに開く人。なんど 開いても 同じ中身。</summary>
    public Func<Stream> Open { get; private init; } = null!;

    /// <summary>中身の コード（指定がなければ しらべた結果）。</summary>
    public FileEncoding Encoding { get; private set; }
    /// <summary>先頭の BOM のながさ。0 なら なし。</summary>
    public int BomLength { get; private set; }
    /// <summary>列を区切る 1 バイト。</summary>
    public byte Delimiter { get; private set; }
    /// <summary>外し記号（"）がある書式か。</summary>
    public bool Quotes { get; private set; }
    /// <summary>ファイルの長さ（表示・目安につかう）。</summary>
    public long Length { get; private set; }
    /// <summary>表示用の 区切りの なまえ（「タブ」「カンマ」または 1 つの 記号）。</summary>
    public string DelimiterName => Delimiter switch { (byte)'\t' => "タブ", (byte)',' => "カンマ", _ => ((char)Delimiter).ToString() };

    /// <summary>見出しの 列名。</summary>
    public string[] Header { get; private set; } = Array.Empty<string>();

    /// <summary>列を指定する名前を 番号に直す。見出しの中からみつからず、"#3" の 形なら その 列（1から）。
    /// それ以外は ArgumentException。</summary>
    public int FindColumn(string name)
    {
        // An exact header name wins over the #n form, so a column literally named "#3" is found by
        // its name. Otherwise "#3" in a file with three or more columns gives index 2, while #0 or
        // a number past the column count throws.
        int i = Array.IndexOf(Header, name);
        if (i >= 0) return i;
        if (name.StartsWith('#') && int.TryParse(name.AsSpan(1), out int n) && n >= 1 && n <= Header.Length)
            return n - 1;
        throw new ArgumentException($"列「{name}」が見出しにありません: {Path}（見出し: {string.Join(", ", Header)}）");
    }

    /// <summary>改行のしるし（見出し行の おわりから きめる。書き出しはこれをつかう）。</summary>
    public byte[] NewLine { get; private set; } = "\n"u8.ToArray();

    /// <summary>見る。<paramref name="encoding"/>＝null なら しらべてきめる。</summary>
    /// <param name="delimiter">指定がなければ 拡張子と 見出し行から しらべる。</param>
    /// <param name="noHeader">見出しのないファイル。仮想の見出し「行」だけをおいて、中身はすべて データの行にする。</param>
    public static CsvFile Probe(string path, FileEncoding? encoding, byte? delimiter, bool quotes,
                                 bool noHeader = false, Func<Stream>? open = null, long length = 0)
    {
        // Without a supplied factory, the file itself is opened for shared, sequential reading.
        open ??= () => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        var c = new CsvFile { Path = path, Open = open };
        using var head = open();
        var buf = new byte[HeadSize];
        int n = 0;
        // Read may return fewer bytes than requested, so this loops until the buffer is full or
        // the stream ends.
        while (n < buf.Length)
        {
            int r = head.Read(buf, n, buf.Length - n);
            if (r == 0) break;
            n += r;
        }
        // True only when the stream ended before HeadSize bytes; a source of exactly HeadSize
        // bytes counts as incomplete.
        bool sampleComplete = n < buf.Length;
        // A caller-supplied length wins. For a stream that cannot seek, the length is only the
        // number of bytes sampled.
        c.Length = length > 0 ? length : (head.CanSeek ? head.Length : n);
        FileEncoding detected = TextEncodings.Detect(buf.AsSpan(0, n), sampleComplete, out int bom);
        c.Encoding = encoding ?? detected;
        // When the given encoding differs from the detected one, the detected BOM may not apply.
        // The BOM is therefore recomputed by checking whether the sample starts with the given
        // encoding's signature, and no match means no bytes are skipped.
        if (encoding is { } explicitEncoding && explicitEncoding != detected)
        {
            byte[] sig = TextEncodings.Bom(c.Encoding, 1);
            bom = sig is { Length: > 0 } && buf.AsSpan(0, n).StartsWith(sig) ? sig.Length : 0;
        }
        c.BomLength = bom;
        c.Quotes = quotes;

        // Encodings that are not ASCII-compatible are converted to UTF-8 here so that byte
        // searches for quotes, LF and the delimiter work.
        var work = WorkBytes(buf.AsSpan(bom, n - bom), c.Encoding);
        int end = CsvBytes.FindRowEnd(work, 0, quotes);
        if (end < 0) end = work.Length; // 改行がなかった：ぜんぶが 見出し。
        var line = work.AsSpan(0, end);
        // A CR before the first LF marks the file as CRLF, and that choice is kept in NewLine for
        // output.
        if (line.Length > 0 && line[^1] == (byte)'\r')
        {
            line = line[..^1];
            c.NewLine = "\r\n"u8.ToArray(); // 書き出しを CRLF に。
        }
        c.Delimiter = delimiter ?? GuessDelimiter(path, line, quotes);

        // With noHeader, the first row is not parsed as names and the header is the single virtual
        // column.
        if (noHeader) { c.Header = new[] { "行" }; return c; }
        var list = new List<CsvBytes.Field>();
        CsvBytes.Split(line, c.Delimiter, list, quotes);
        // Names are decoded with the file's own encoding only when the work bytes are still in it;
        // otherwise WorkBytes produced UTF-8.
        var enc = TextEncodings.IsAsciiCompatible(c.Encoding) ? TextEncodings.Get(c.Encoding) : new System.Text.UTF8Encoding(false);
        var names = new string[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            var f = list[i];
            var tmp = new byte[f.Length];
            int l = CsvBytes.Unquote(line[f.Start..(f.Start + f.Length)], f.Quoted, tmp);
            names[i] = enc.GetString(tmp, 0, l);
        }
        c.Header = names;
        return c;
    }

    /// <summary>作業用の バイト列。ASCII 互換でない コードは UTF-8 に直す。</summary>
    private static byte[] WorkBytes(ReadOnlySpan<byte> s, FileEncoding e)
    {
        if (TextEncodings.IsAsciiCompatible(e)) return s.ToArray();
        var dec = TextEncodings.Get(e).GetDecoder();
        // flush is false, so a character cut off at the end of the sample is held back instead of
        // being decoded.
        var chars = new char[dec.GetCharCount(s, false)];
        int cn = dec.GetChars(s, chars, false);
        return new System.Text.UTF8Encoding(false).GetBytes(chars, 0, cn);
    }

    /// <summary>拡張子（.tsv・.tab はタブ、.csv はカンマ）から、なければ 見出し行の 引用符の外の
    /// タブとカンマの数から 区切り文字を しらべる。同じ数なら カンマ。</summary>
    private static byte GuessDelimiter(string path, ReadOnlySpan<byte> header, bool quotes)
    {
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".tsv" or ".tab") return (byte)'\t';
        if (ext is ".csv") return (byte)',';
        // The extension is checked first and decides on its own. Otherwise only bytes outside
        // quotes are counted; for a<TAB>b,c the counts tie at one each, so comma is chosen.
        int tab = 0, comma = 0;
        bool inQuote = false;
        foreach (byte b in header)
        {
            if (quotes && b == CsvBytes.Quote) inQuote = !inQuote;
            else if (!inQuote && b == (byte)'\t') tab++;
            else if (!inQuote && b == (byte)',') comma++;
        }
        return tab > comma ? (byte)'\t' : (byte)',';
    }
}
