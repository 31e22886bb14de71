/*
 * Builds a row index for a comma-separated file in one sequential pass: it stores each data row's
 * absolute byte offset and length and the decoded text of its first field, and decodes the header
 * row in full. Row, RawRow and OpenRaw later seek back into the file by those offsets, so the file
 * must not change after Build. Only ASCII-compatible encodings are accepted, because rows and
 * fields are found by scanning single bytes.
 */
namespace RennoBex.Core;

/// <summary>
/// CSV の各行の位置と、左端の値（種別）だけを覚える索引。
/// 全行を文字列にはしない。
/// </summary>
public sealed class CsvRowIndex
{
    private readonly string _path;
    /// <summary>
    /// Offsets are absolute in the file, BOM included, so they can be assigned straight to a
    /// stream's Position. Index 0 is the first row after the header.
    /// </summary>
    private readonly long[] _starts;   // 各行の開始バイト位置
    /// <summary>
    /// Lengths leave out the line break and any trailing carriage return, so a read at the offset
    /// yields only the row's own bytes.
    /// </summary>
    private readonly int[] _lengths;
    private readonly System.Text.Encoding _enc;

    public string[] Header { get; }
    /// <summary>各行の左端（種別）の文字列。</summary>
    public string[] Kinds { get; }
    public int Count => _starts.Length;

    private CsvRowIndex(string path, long[] starts, int[] lengths,
                        string[] header, string[] kinds, System.Text.Encoding enc)
    {
        _path = path; _starts = starts; _lengths = lengths;
        Header = header; Kinds = kinds;
        _enc = enc;
    }

    public static CsvRowIndex Build(string path)
    {
        var probe = CsvFile.Probe(path, null, (byte)',', true);
        if (!TextEncodings.IsAsciiCompatible(probe.Encoding))
            throw new NotSupportedException("UTF-16 の CSV は画面に出せません: " + path);
        var enc = TextEncodings.Get(probe.Encoding);

        var starts = new List<long>();
        var lengths = new List<int>();
        var kinds = new List<string>();
        var pool = new Dictionary<string, string>(); // 値の種類は少ない。同じ文字列は 1 個だけ持つ
        var fields = new List<CsvBytes.Field>();
        // Scratch buffer for unquoting first fields. Decode swaps in a larger one when a field
        // does not fit, and the larger one is kept for later rows.
        var tmp = new byte[256];

        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                                      1 << 16, FileOptions.SequentialScan);
        // Starts at 4 MiB and doubles only when one unfinished row fills all of it.
        var buf = new byte[4 << 20];
        int n = 0, pos = 0;
        // File offset of buf[0]. It moves forward each time consumed bytes are shifted out, so
        // baseOffset + s is the row's position in the file.
        long baseOffset = 0;
        bool eof = false;
        bool first = true;
        string[]? header = null;

        void Record(int s, int len)
        {
            // Trimming the carriage return here gives CRLF rows the same stored length as LF rows.
            // A row that is empty after trimming gets no entry and cannot become the header.
            if (len > 0 && buf[s + len - 1] == (byte)'\r') len--;
            if (len == 0) return;
            if (first)
            {
                // 先頭の行は見出し。行番号は付けない
                first = false;
                header = ParseRow(buf.AsSpan(s, len), fields, enc);
                return;
            }
            starts.Add(baseOffset + s);
            lengths.Add(len);

            // 種別に使うのは先頭フィールドだけ。全部を読むと遅く、メモリも食う
            var row = buf.AsSpan(s, len);
            string kind = CsvBytes.TryGetField(row, (byte)',', 0, out var f, true)
                ? Decode(row.Slice(f.Start, f.Length), f.Quoted, ref tmp, enc)
                : "";
            // Interns the kind: a million rows split between two kinds keep only two string
            // objects.
            if (!pool.TryGetValue(kind, out var k)) pool[kind] = k = kind;
            kinds.Add(k);
        }

        // Reading starts after the BOM, and baseOffset starts there too, so stored offsets stay
        // absolute.
        fs.Position = probe.BomLength;
        baseOffset = probe.BomLength;

        while (true)
        {
            int end = CsvBytes.FindRowEnd(buf.AsSpan(0, n), pos, true);
            if (end < 0)
            {
                if (eof)
                {
                    // A final row with no line break is only seen once a read has returned zero
                    // bytes.
                    if (pos < n) Record(pos, n - pos);
                    break;
                }
                if (pos > 0) // 行の途中。捨てずに持ち越す
                {
                    Buffer.BlockCopy(buf, pos, buf, 0, n - pos);
                    baseOffset += pos;
                    n -= pos;
                    pos = 0;
                }
                // Grows only when the carried-over partial row fills the whole buffer; a 5 MiB row
                // makes the 4 MiB buffer double to 8 MiB.
                if (n == buf.Length) Array.Resize(ref buf, buf.Length * 2);
                int r = fs.Read(buf, n, buf.Length - n);
                if (r == 0) eof = true;
                n += r;
                continue;
            }
            Record(pos, end - pos);
            // Steps past the byte at end, which Record treats as the line break.
            pos = end + 1;
        }
        return new CsvRowIndex(path, starts.ToArray(), lengths.ToArray(),
                               header ?? Array.Empty<string>(), kinds.ToArray(), enc);
    }

    private static string Decode(ReadOnlySpan<byte> raw, bool quoted, ref byte[] tmp,
                                 System.Text.Encoding enc)
    {
        // Grows to twice the field's length: a 300-byte field turns the 256-byte buffer into a
        // 600-byte one.
        if (tmp.Length < raw.Length) tmp = new byte[raw.Length * 2];
        return enc.GetString(tmp, 0, CsvBytes.Unquote(raw, quoted, tmp));
    }

    private static string[] ParseRow(ReadOnlySpan<byte> row, List<CsvBytes.Field> fields,
                                     System.Text.Encoding enc)
    {
        CsvBytes.Split(row, (byte)',', fields, true);
        var result = new string[fields.Count];
        var tmp = new byte[256];
        for (int i = 0; i < fields.Count; i++)
            result[i] = Decode(row.Slice(fields[i].Start, fields[i].Length), fields[i].Quoted, ref tmp, enc);
        return result;
    }

    /// <summary>i 行目をその都度ファイルを開いて読み、フィールドに分ける。</summary>
    public string[] Row(int i)
    {
        // Opens a new handle on every call; OpenRaw with RawRow reads many rows through one handle
        // instead.
        using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read,
                                      FileShare.ReadWrite, 1);
        fs.Position = _starts[i];
        // ReadExactly throws if the file has become shorter than the stored offset plus length.
        var buf = new byte[_lengths[i]];
        fs.ReadExactly(buf);
        return ParseRow(buf, new List<CsvBytes.Field>(), _enc);
    }

    /// <summary>開いた 1 本に位置決めする版。見終わるまで開きっぱなしにできる。</summary>
    public byte[] RawRow(FileStream fs, int i)
    {
        // The caller owns fs and keeps it open across calls. The bytes come back undecoded and
        // without the line break.
        fs.Position = _starts[i];
        var buf = new byte[_lengths[i]];
        fs.ReadExactly(buf);
        return buf;
    }

    /// <summary>見終わるまで開きっぱなしにして、RawRow で読む。表示専用の窓口。</summary>
    public FileStream OpenRaw() => new(_path, FileMode.Open, FileAccess.Read,
                                       FileShare.ReadWrite, 1 << 16);
}
