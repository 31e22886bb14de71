/*
 * Streams a CSV row by row out of a 1 MiB buffer that doubles up to 256 MiB, handing back each row
 * and its line break as spans into that buffer. OpenWork prepares the stream: it skips the BOM and
 * converts text in an encoding that is not ASCII-compatible to UTF-8, so row ends can be found by
 * single bytes.
 */
using System.Text;

namespace RennoBex.Core;

/// <summary>
/// CSV を 1 行ずつ流す。行の中身といっしょに、その行末の改行も返す。
/// </summary>
public sealed class RowReader(Stream s, bool quotes)
{
    private const int MaxRow = 256 << 20;
    private byte[] _buf = new byte[1 << 20];
    private int _start, _end;
    private bool _eof;

    public static Stream OpenWork(CsvFile f)
    {
        var s = f.Open();
        // Stops early without error if the stream is shorter than the BOM.
        Skip(s, f.BomLength);
        return TextEncodings.IsAsciiCompatible(f.Encoding) ? s
            : Encoding.CreateTranscodingStream(s, TextEncodings.Get(f.Encoding), new UTF8Encoding(false));
    }

    public static void Skip(Stream s, int n)
    {
        Span<byte> tmp = stackalloc byte[16];
        while (n > 0)
        {
            int r = s.Read(tmp[..Math.Min(n, tmp.Length)]);
            if (r == 0) return;
            n -= r;
        }
    }

    /// <summary>row は改行を除いた中身、newline はその改行（CRLF なら 2 バイト）。最終行に改行がなければ空。</summary>
    public bool Next(out ReadOnlySpan<byte> row, out ReadOnlySpan<byte> newline)
    {
        // The spans returned below point into _buf and stay valid only until the next call,
        // because Fill shifts the bytes and may replace the buffer.
        while (true)
        {
            int nl = CsvBytes.FindRowEnd(_buf.AsSpan(0, _end), _start, quotes);
            if (nl >= 0)
            {
                int len = nl - _start;
                bool cr = len > 0 && _buf[nl - 1] == (byte)'\r';
                row = _buf.AsSpan(_start, cr ? len - 1 : len);
                // For "a,b\r\n", row covers "a,b" and newline covers CR LF. An empty line is
                // returned as an empty row with its line break, not skipped.
                newline = _buf.AsSpan(cr ? nl - 1 : nl, cr ? 2 : 1);
                _start = nl + 1;
                return true;
            }
            if (_eof)
            {
                if (_start >= _end) { row = default; newline = default; return false; }
                row = _buf.AsSpan(_start, _end - _start);
                newline = default;
                _start = _end;
                return true;
            }
            Fill();
        }
    }

    private void Fill()
    {
        if (_start > 0)
        {
            Buffer.BlockCopy(_buf, _start, _buf, 0, _end - _start);
            _end -= _start;
            _start = 0;
        }
        if (_end == _buf.Length)
        {
            // Reached only when one unfinished row fills the whole buffer.
            if (_buf.Length >= MaxRow)
                throw new InvalidDataException($"1 行が {MaxRow >> 20}MB を超えています。引用符の閉じ忘れなら -quote off を試してください");
            Array.Resize(ref _buf, _buf.Length * 2);
        }
        int r = s.Read(_buf, _end, _buf.Length - _end);
        if (r == 0) _eof = true;
        _end += r;
    }
}
